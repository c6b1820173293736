/*
 * Counts incoming connections and received messages. The three On methods and Reset update the
 * counters together under one lock, so each event is applied as a whole. The properties themselves
 * read and write the fields without that lock. StartTime marks the first connection after
 * construction or Reset, and UpdateTime marks the most recent event.
 */
namespace DravaZo.Statistic
{
    using System;
    using System.Net;

    public class InStatistic
    {
        private object m_LockHelper = new object();

        private int m_TotalConnections;

        private int m_ConConnections;

        /// <summary>
        /// The highest ConConnections value seen since the last Reset.
        /// </summary>
        private int m_MaxConConnections;

        private string m_MaxConnectionIP = "-";

        private int m_MessageReceived;

        private int m_RecipientReceived;

        private long m_MessageKbReceived;

        private DateTime m_StarTime = DateTime.UtcNow;

        private DateTime m_UpdateTime = DateTime.UtcNow;

        /// <summary>
        /// False until the first connection after construction or Reset, so StartTime is moved
        /// again to that connection.
        /// </summary>
        private bool m_HasConnection;

        /// <summary>
        /// 获取总连接数
        /// </summary>
        public int TotalConnections
        {
            get { return m_TotalConnections; }
            set { m_TotalConnections = value; }
        }

        /// <summary>
        /// 获取当前连接数
        /// </summary>
        public int ConConnections
        {
            get { return m_ConConnections; }
            set { m_ConConnections = value; }
        }

        /// <summary>
        /// 获取最大连接数
        /// </summary>
        public int MaxConConnections
        {
            get { return m_MaxConConnections; }
            set { m_MaxConConnections = value; }
        }

        /// <summary>
        /// 获取最大连接的IP地址
        /// </summary>
        public string MaxConnectionIP
        {
            get { return m_MaxConnectionIP; }
            set { m_MaxConnectionIP = value; }
        }

        /// <summary>
        /// 获取接收的邮件数
        /// </summary>
        public int MessageReceived
        {
            get { return m_MessageReceived; }
            set { m_MessageReceived = value; }
        }

        /// <summary>
        /// 获取接收的邮件的收件人数
        /// </summary>
        public int RecipientReceived
        {
            get { return m_RecipientReceived; }
            set { m_RecipientReceived = value; }
        }

        /// <summary>
        /// 获取接收邮件的千字节数
        /// </summary>
        public long MessageKbReceived
        {
            get { return m_MessageKbReceived; }
            set { m_MessageKbReceived = value; }
        }

        /// <summary>
        /// 获取统计开始时间
        /// </summary>
        public DateTime StartTime
        {
            get { return m_StarTime; }
            set { m_StarTime = value; }
        }

        /// <summary>
        /// 获取最后更新时间
        /// </summary>
        public DateTime UpdateTime
        {
            get { return m_UpdateTime; }
            set { m_UpdateTime = value; }
        }

        /// <summary>
        /// 重置统计计数器
        /// </summary>
        public void Reset()
        {
            // ConConnections is left alone, so connections still open stay counted and later
            // OnDisconnected calls decrement from the right number. MaxConConnections then rises
            // again from the next connection.
            lock (m_LockHelper)
            {
                this.TotalConnections = 0;
                this.MaxConConnections = 0;
                this.MessageReceived = 0;
                this.RecipientReceived = 0;
                this.MessageKbReceived = 0;
                this.StartTime = DateTime.UtcNow;
                this.UpdateTime = DateTime.UtcNow;
                m_HasConnection = false;
            }
        }

        /// <summary>
        /// 设置新的连接事件
        /// </summary>
        /// <param name="remoteIp"></param>
        public void OnConnected(IPEndPoint remoteIp)
        {
            lock (m_LockHelper)
            {
                if (!m_HasConnection)
                {
                    m_HasConnection = true;
                    this.StartTime = DateTime.UtcNow;
                }

                this.TotalConnections++;
                this.ConConnections++;
                // With 2 open and a maximum of 2, a third connect makes both 3.
                if (this.ConConnections > this.MaxConConnections)
                {
                    this.MaxConConnections = this.ConConnections;
                }

                this.UpdateTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// 设置连接断开事件
        /// </summary>
        /// <param name="remoteIp"></param>
        public void OnDisconnected(IPEndPoint remoteIp)
        {
            lock (m_LockHelper)
            {
                // There is no lower bound; the count relies on each disconnect matching an earlier
                // connect.
                this.ConConnections--;
                UpdateTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// 设置接收邮件事件
        /// </summary>
        /// <param name="size">邮件大小</param>
        /// <param name="recipients">邮件收件人数</param>
        public void OnMessageReceived(long size, int recipients)
        {
            lock (m_LockHelper)
            {
                this.MessageReceived++;
                this.RecipientReceived += recipients;
                // Each message is rounded up to whole kilobytes on its own: 1500 bytes adds 2,
                // 1024 adds 1 and 0 adds 0, so two 100-byte messages add 2.
                this.MessageKbReceived += (int) Math.Ceiling(size/1024.0);
                UpdateTime = DateTime.UtcNow;
            }
        }
    }
}
