/*
 * Splits submitted mail items into two queues. Items with no DKIM signature, whose sender domain
 * has a DKIM configuration, go to a to-sign queue, and all others go straight to a ready queue. A
 * worker thread repeatedly starts asynchronous signing for up to 32 items at once and moves
 * finished jobs to the ready queue. It sleeps 100 ms whenever nothing is in flight. Consumers poll
 * TakeReady. Both queues share the same lock as singleton creation, while the in-flight job list
 * is used only by the worker thread.
 */
using DravaZo.Dkim;
using DravaZo.Mime;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal class DkimDispatcher
{
    #region singleton
    private static readonly object _syncRoot = new object();

    private static DkimDispatcher _instance = null;

    /// <summary>
    /// Lazy creation with a double check, so concurrent first calls still build only one instance.
    /// </summary>
    private static DkimDispatcher Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new DkimDispatcher();
                    }
                }
            }

            return _instance;
        }
    }
    #endregion

    /// <summary>
    /// Each call starts another worker thread. A failure during startup is logged to the calling
    /// thread's session rather than thrown.
    /// </summary>
    public static void StartWorker()
    {
        try
        {
            // startup
            Instance.dkimQueueServiceStartup();
        }
        catch (System.Exception e)
        {
            ThreadLogManager.CurrentSession.LogError(e);
        }
    }

    // startup & start a thread
    private void dkimQueueServiceStartup()
    {
        // The thread is a foreground thread by default, so it keeps running until the process is
        // forced to exit.
        Thread thread = new Thread(_dkimQueueService);
        thread.Start();
    }

    private Queue<MailItem> _readyMailItems = new Queue<MailItem>();
    private Queue<MailItem> _toSignMailItems = new Queue<MailItem>();

    public static void Submit(MailItem mailItem)
    {
        if (mailItem == null)
        {
            return;
        }

        // This is evaluated outside the lock. Inside the lock, the Instance getter may take the
        // same lock again, which the reentrant Monitor allows.
        bool needsSigning = string.IsNullOrEmpty(mailItem.DkimSignature) && DkimConfigProvider.ContainsDomain(mailItem.Sender.DomainPart);

        lock (_syncRoot)
        {
            if (needsSigning)
            {
                Instance._toSignMailItems.Enqueue(mailItem);
            }
            else
            {
                Instance._readyMailItems.Enqueue(mailItem);
            }
        }
    }

    /// <summary>
    /// Never blocks: it returns null when no item is ready.
    /// </summary>
    public static MailItem TakeReady()
    {
        lock (_syncRoot)
        {
            return Instance._readyMailItems.Count > 0 ? Instance._readyMailItems.Dequeue() : null;
        }
    }

    // local queue
    private void enqueueReady(MailItem item)
    {
        lock (_syncRoot)
        {
            _readyMailItems.Enqueue(item);
        }
    }

    // dequeue
    private MailItem dequeueToSign()
    {
        lock (_syncRoot)
        {
            return Instance._toSignMailItems.Count > 0 ? Instance._toSignMailItems.Dequeue() : null;
        }
    }

    private List<SigningJob> _processes = new List<SigningJob>();

    /// <summary>
    /// Fills free slots up to 32 in-flight jobs. For example, with 30 jobs pending at most 2 new
    /// items are taken. The pass stops early when the to-sign queue runs empty.
    /// </summary>
    private void dkimQueueServiceSender()
    {
        int length = 32 - _processes.Count;
        for (int i = 0; i < length; i++)
        {
            MailItem item = dequeueToSign();
            if (item == null)
            {
                break;
            }
            else
            {
                // get dkim configuration for the domain in mail item
                DkimConfig config = DkimConfigProvider.GetConfig(item.Sender.DomainPart);

                // A missing configuration sends the item to the ready queue unsigned and ends this
                // pass.
                if (config == null) // cannot came here! already checked on submit
                {
                    // enqueue this item
                    enqueueReady(item);

                    // finish
                    return;
                }

                // now we do the dkim signing
                Task task = DkimSigner2.SignMailItemAsync(config, item);

                SigningJob process = new SigningJob()
                {
                    SigningTask = task,
                    Mail = item
                };

                // add to list
                _processes.Add(process);
            }
        }
    }

    /// <summary>
    /// IsCompleted is also true for faulted or canceled tasks, so every finished job, successful or
    /// not, moves its item to the ready queue. Unfinished jobs are kept in their original order.
    /// </summary>
    private void dkimQueueServiceProcessChecker()
    {
        List<SigningJob> pending = new List<SigningJob>();

        for (int i = 0; i < _processes.Count; i++)
        {
            if (_processes[i].SigningTask.IsCompleted)
            {
                enqueueReady(_processes[i].Mail);
            }
            else
            {
                pending.Add(_processes[i]);
            }
        }

        _processes = pending;
    }

    /// <summary>
    /// The thread sleeps only when no job is in flight. While jobs are pending, the loop keeps
    /// polling their tasks without pausing.
    /// </summary>
    private void dkimQueueServiceWaiter()
    {
        if (_processes.Count == 0)
        {
            Thread.Sleep(100);
        }
    }

    private void _dkimQueueService()
    {
        while (true)
        {
            // tasks pending: send -> check -> send ....
            // no task: send -> check -> sleep -> send ....
            dkimQueueServiceSender();
            dkimQueueServiceProcessChecker();
            dkimQueueServiceWaiter();
        }
    }

    private class SigningJob
    {
        public Task SigningTask { get; set; }
        public MailItem Mail { get; set; }
    }
}
