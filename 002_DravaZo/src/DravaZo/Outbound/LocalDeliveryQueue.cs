/*
 * Holds mail items bound for local delivery in one process-wide FIFO queue, which OutboundRouter
 * fills after categorizing local recipients and DequeueLocal drains. The same padlock guards both
 * the lazy singleton creation and every queue access, so producers and consumers on different
 * threads take turns.
 */
using System.Collections.Generic;
using DravaZo.Mime;

/// <summary>
/// 本地投递队列管理类
/// </summary>
class LocalDeliveryQueue
{
    /// <summary>
    /// 消息队列
    /// </summary>
    Queue<MailItem> deliveryQueue = new Queue<MailItem>();

    static readonly object padlock = new object();
    static LocalDeliveryQueue instance = null;

    static LocalDeliveryQueue Instance
    {
        get
        {
            if (instance == null)
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new LocalDeliveryQueue();
                    }
                }
            }
            return instance;
        }
    }

    public static void Initialize()
    {
    }

    /// <summary>
    /// 添加一个消息到队列
    /// </summary>
    /// <param name="mailItem">消息</param>
    public static void EnqueueLocal(MailItem mailItem)
    {
        // Null items are dropped rather than queued, so a null from DequeueLocal means the queue
        // is empty.
        if (mailItem == null)
        {
            return;
        }

        lock (padlock)
        {
            Instance.deliveryQueue.Enqueue(mailItem);
        }
    }

    /// <summary>
    /// 出列
    /// </summary>
    /// <returns></returns>
    public static MailItem DequeueLocal()
    {
        lock (padlock)
        {
            return Instance.deliveryQueue.Count > 0 ? Instance.deliveryQueue.Dequeue() : null;
        }
    }
}
