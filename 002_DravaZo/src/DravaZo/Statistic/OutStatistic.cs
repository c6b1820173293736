/*
 * Counts outbound connections and sent messages under one lock, so updates from several threads
 * stay consistent. Connected and Disconnected move the concurrent count and keep its peak,
 * OnMessageSent adds message, recipient and kilobyte totals, and Reset zeroes everything. Each of
 * these calls stamps UpdateTime.
 */
using System;

namespace DravaZo.Statistic
{
    public class OutStatistic
    {
        public int TotalConnections { get; set; } = 0;
        public int ConConnections { get; set; } = 0;
        public int MaxConConnections { get; set; } = 0;
        public int MessageSent { get; set; } = 0;
        public int RecipientSent { get; set; } = 0;
        public long MessageKbSent { get; set; } = 0;
        public DateTime StartTime { get; set; } = DateTime.UtcNow;
        public DateTime UpdateTime { get; set; } = DateTime.UtcNow;

        public void Reset()
        {
            lock (_lockObj)
            {
                TotalConnections = 0;
                ConConnections = 0;
                MaxConConnections = 0;
                MessageSent = 0;
                RecipientSent = 0;
                MessageKbSent = 0;
                StartTime = DateTime.UtcNow;
                UpdateTime = DateTime.UtcNow;
                _startFlag = false;
            }
        }

        public void Connected(string remoteServer)
        {
            lock (_lockObj)
            {
                // StartTime is set again only on the first connection after construction or Reset,
                // so the measured period begins with the first connection rather than with object
                // creation.
                if (_startFlag == false)
                {
                    _startFlag = true;
                    StartTime = DateTime.UtcNow;
                }

                TotalConnections++;
                ConConnections++;
                if (ConConnections > MaxConConnections)
                {
                    MaxConConnections = ConConnections;
                }

                UpdateTime = DateTime.UtcNow;
            }
        }

        public void Disconnected(string remoteServer)
        {
            lock (_lockObj)
            {
                ConConnections--;
                UpdateTime = DateTime.UtcNow;
            }
        }

        public void OnMessageSent(long size, int recipients)
        {
            lock (_lockObj)
            {
                MessageSent++;
                RecipientSent += recipients;
                // Each message is rounded up to whole kilobytes: 1500 bytes gives 1500 / 1024.0 ≈
                // 1.46, counted as 2, while 0 bytes adds 0.
                MessageKbSent += (int) Math.Ceiling(size / 1024.0);
                UpdateTime = DateTime.UtcNow;
            }
        }

        private readonly object _lockObj = new object();
        private bool _startFlag;
    }
}
