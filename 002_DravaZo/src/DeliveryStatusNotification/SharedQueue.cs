using System.Collections.Generic;

/// <summary>
/// Process wide queue of delivery status notifications
/// </summary>
internal class SharedQueue
{
    /// <summary>
    /// Single instance of the queue
    /// </summary>
    private static SharedQueue Instance
    {
        get
        {
            // Checked again inside the lock so that two threads racing on first access create only
            // one instance.
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                        _instance = new SharedQueue();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Adds an item to the queue
    /// </summary>
    public static void Enqueue(DsnContext context)
    {
        // This is the same lock used for instance creation; Instance locks again inside, which
        // Monitor allows on the owning thread.
        lock (_syncRoot)
        {
            Instance._queue.Enqueue(context);
        }
    }

    /// <summary>
    /// Takes the next item from the queue, or null if it is empty
    /// </summary>
    public static DsnContext Dequeue()
    {
        lock (_syncRoot)
        {
            return Instance._queue.Count > 0 ? Instance._queue.Dequeue() : null;
        }
    }

    private Queue<DsnContext> _queue = new Queue<DsnContext>();

    public SharedQueue()
    {
    }

    private static readonly object _syncRoot = new object();
    private static SharedQueue _instance = null;
}
