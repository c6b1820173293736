/*
 * Runs delivery status notifications on a background thread. Start creates the single scheduler
 * and launches a thread. That thread's loop pulls contexts from SharedQueue and starts one
 * asynchronous notification task per context. At most eight tasks are kept in flight, and finished
 * ones are pruned from the task list before each dequeue. Each task sends the failure, success or
 * delay report the context asks for, logs any error, then removes the recipient from the journal
 * unless the report was a delay.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;

internal class DeliveryScheduler
{
    private readonly static object lockObj = new object();
    /// <summary>
    /// Created lazily by Instance; the second null check inside the lock stops two racing callers
    /// from both constructing it.
    /// </summary>
    private static DeliveryScheduler _instance = null;

    /// <summary>
    /// In-flight notification tasks, read and replaced by the loop in Run; their count enforces the
    /// cap of eight.
    /// </summary>
    List<Task> tasks = new List<Task>();

    private static DeliveryScheduler Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (lockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new DeliveryScheduler();
                    }
                }
            }
            return _instance;
        }
    }

    public static void Start()
    {
        var logger = ThreadLogManager.CurrentSession;
        // Every call launches another thread over the same instance and task list; a failure to
        // start is logged and swallowed.
        lock (lockObj)
        {
            try { Instance.StartThread(); }
            catch (System.Exception ex) { logger.LogError(ex); return; }
        }
    }

    private void StartThread()
    {
        var thread = new System.Threading.Thread(Run);
        thread.Start();
    }

    private void Run()
    {
        int maxRunQueue = 8;

        while (true)
        {
            RemoveCompletedTasks();
            // Cap reached: wait, then prune again rather than dequeue more work.
            if (tasks.Count >= maxRunQueue)
            {
                System.Threading.Thread.Sleep(100);
                continue;
            }

            var result = SharedQueue.Dequeue();

            // An empty dequeue sleeps only when no tasks are running; while work is in flight the
            // loop polls again at once.
            if (result == null)
            {
                if (tasks.Count == 0)
                    System.Threading.Thread.Sleep(100);
                continue;
            }

            var task = ProcessDeliveryAsync(result);
            tasks.Add(task);
        }
    }

    private void RemoveCompletedTasks()
    {
        var pending = new List<Task>();
        bool anyCompleted = false;

        foreach (var task in tasks)
        {
            if (task.IsCompleted == false)
                pending.Add(task);
            else anyCompleted = true;
        }

        // The list is swapped only when some task finished; otherwise the current list is left as
        // it is.
        if (anyCompleted)
            tasks = pending;
    }

    private async Task ProcessDeliveryAsync(DsnContext context)
    {
        if (context is null)
            return;
        try
        {

            switch (context.NotifyType)
            {
                case DravaZo.Mime.DsnTypeRequested.Failure:
                    await NotifyFailureAsync(context);
                    break;
                case DravaZo.Mime.DsnTypeRequested.Success:
                    await NotifySuccessAsync(context);
                    break;
                case DravaZo.Mime.DsnTypeRequested.Delay:
                    await NotifyDelayAsync(context);
                    break;
                // Never and unknown types send nothing but still reach the journal cleanup below.
                case DravaZo.Mime.DsnTypeRequested.Never:
                default:
                    // nothing to do
                    break;
            }


        }
        catch (System.Exception ex)
        {
            // Errors are logged, not rethrown, so the task completes normally and the cleanup
            // still runs.
            ThreadLogManager.CurrentSession.LogError(ex);
        }

        // Delay reports leave the recipient in the journal; every other type deletes it, even
        // after a failed send.
        if (context.NotifyType != DravaZo.Mime.DsnTypeRequested.Delay)
            JournalService.DeleteRecipient(context.RecipientResult.Recipient);
        ThreadLogManager.RemoveThreadSession();
    }

    private async Task NotifySuccessAsync(DsnContext context) { await DsnReportBuilder.SendSuccessReportAsync(context); }
    private async Task NotifyDelayAsync(DsnContext context) { await DsnReportBuilder.SendDelayReportAsync(context); }
    private async Task NotifyFailureAsync(DsnContext context) { await DsnReportBuilder.SendFailureReportAsync(context); }
}
