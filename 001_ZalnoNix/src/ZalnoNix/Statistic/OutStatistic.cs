/*
 * Counts outbound connections and sent mail for statistics. Connected and Disconnected track the
 * current number of open connections and its peak, OnMessageSent adds message, recipient and
 * kilobyte totals, and Reset clears everything. These four methods update the counters under one
 * shared lock, while the public property setters do not take it. The start time is restamped at
 * the first connection after construction or after Reset.
 */
namespace DravaZo.Statistic
{
    using System;

    public class OutStatistic
    {
        private object m_LockHelper = new object();

        private int m_TotalConnections;

        private int m_ConConnections;

        private int m_MaxConConnections;

        private int m_MessageSent;

        private int m_RecipientSent;

        private long m_MessageKbSent;

        private DateTime m_StarTime = DateTime.UtcNow;

        private DateTime m_UpdateTime = DateTime.UtcNow;

        /// <summary>
        /// False until the first Connected after construction or Reset; it lets that first call
        /// restart StartTime, so the period begins at real activity.
        /// </summary>
        private bool m_HasConnection;

        public int TotalConnections
        {
            get { return m_TotalConnections; }
            set { m_TotalConnections = value; }
        }

        public int ConConnections
        {
            get { return m_ConConnections; }
            set { m_ConConnections = value; }
        }

        public int MaxConConnections
        {
            get { return m_MaxConConnections; }
            set { m_MaxConConnections = value; }
        }
        
        public int MessageSent
        {
            get { return m_MessageSent; }
            set { m_MessageSent = value; }
        }

        public int RecipientSent
        {
            get { return m_RecipientSent; }
            set { m_RecipientSent = value; }
        }

        public long MessageKbSent
        {
            get { return m_MessageKbSent; }
            set { m_MessageKbSent = value; }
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

        public void Reset()
        {
            lock (m_LockHelper)
            {
                this.TotalConnections = 0;
                this.ConConnections = 0;
                this.MaxConConnections = 0;
                this.MessageSent = 0;
                this.RecipientSent = 0;
                this.MessageKbSent = 0;
                this.StartTime = DateTime.UtcNow;
                this.UpdateTime = DateTime.UtcNow;
                m_HasConnection = false;
            }
        }

        public void Connected(string remoteServer)
        {
            lock(m_LockHelper)
            {
                if (!m_HasConnection)
                {
                    m_HasConnection = true;
                    this.StartTime = DateTime.UtcNow;
                }

                this.TotalConnections++;
                this.ConConnections++;
                // Keeps the peak: with two open connections and a peak of 2, a third Connected
                // makes ConConnections 3 and lifts MaxConConnections to 3.
                if (this.ConConnections > this.MaxConConnections)
                {
                    this.MaxConConnections = this.ConConnections;
                }

                this.UpdateTime = DateTime.UtcNow;
            }
        }

        public void Disconnected(string remoteServer)
        {
            lock (m_LockHelper)
            {
                // Nothing keeps this at zero or above, so each call should pair with an earlier
                // Connected.
                this.ConConnections--;
                UpdateTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// 设置发送邮件事件
        /// </summary>
        /// <param name="size">邮件大小</param>
        /// <param name="recipients">邮件收件人数</param>
        public void OnMessageSent(long size, int recipients)
        {
            lock (m_LockHelper)
            {
                this.MessageSent++;
                this.RecipientSent += recipients;
                // Each message is rounded up to whole kilobytes before adding: 1500 bytes gives
                // 1.46, counted as 2; exactly 1024 gives 1; 0 gives 0.
                this.MessageKbSent += (int)Math.Ceiling(size /1024.0);
                UpdateTime = DateTime.UtcNow;
            }
        }
    }
}
