using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;

internal class DeliveryScheduler
{
    private readonly static object lockObj = new object();
    private static DeliveryScheduler _instance = null;

    List<Task> tskLs = new List<Task>();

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
        lock (lockObj)
        {
            try { Instance.StartThread(); }
            catch (System.Exception ex) { logger.LogError(ex); return; }
        }
    }

    private void StartThread()
    {
        var trd = new System.Threading.Thread(Run);
        trd.Start();
    }

    private void Run()
    {
        int maxRunQueue = 8;

        while (true)
        {
            RemoveCompletedTasks();
            if (tskLs.Count >= maxRunQueue)
            {
                System.Threading.Thread.Sleep(100);
                continue;
            }

            var result = SharedQueue.Dequeue();

            if (result == null)
            {
                if (tskLs.Count == 0)
                    System.Threading.Thread.Sleep(100);
                continue;
            }

            var task = ProcessDeliveryAsync(result);
            tskLs.Add(task);
        }
    }

    private void RemoveCompletedTasks()
    {
        var rls = new List<Task>();
        bool isrls = false;

        foreach (var task in tskLs)
        {
            if (task.IsCompleted == false)
                rls.Add(task);
            else isrls = true;
        }

        if (isrls)
            tskLs = rls;
    }

    private async Task ProcessDeliveryAsync(DsnContext rcm)
    {
        if (rcm is null)
            return;
        try
        {

            switch (rcm.NotifyType)
            {
                case DravaZo.Mime.DsnTypeRequested.Failure:
                    await NotifyFailureAsync(rcm);
                    break;
                case DravaZo.Mime.DsnTypeRequested.Success:
                    await NotifySuccessAsync(rcm);
                    break;
                case DravaZo.Mime.DsnTypeRequested.Delay:
                    await NotifyDelayAsync(rcm);
                    break;
                case DravaZo.Mime.DsnTypeRequested.Never:
                default:
                    // nothing to do
                    break;
            }


        }
        catch (System.Exception)
        {
        }

        if (rcm.NotifyType != DravaZo.Mime.DsnTypeRequested.Delay)
            JournalService.JournalRecipient(rcm.RecipientResult.Recipient);
        ThreadLogManager.RemoveThreadSession();
    }

    private async Task NotifySuccessAsync(DsnContext rcm) { await DsnReportBuilder.SendSuccessReportAsync(rcm); }
    private async Task NotifyDelayAsync(DsnContext rcm) { await DsnReportBuilder.SendDelayReportAsync(rcm); }
    private async Task NotifyFailureAsync(DsnContext rcm) { await DsnReportBuilder.SendFailureReportAsync(rcm); }
}
