/*
 * Counts inbound connections and messages, with every change made under one lock so concurrent
 * sessions can call the On methods. OnConnected and OnDisconnected track the number of open
 * connections and its peak. OnMessageReceived adds to the message, recipient and rounded-up
 * kilobyte totals, and each of these methods stamps UpdateTime. Reset zeroes the totals but leaves
 * ConConnections alone, because connections that are still open will disconnect later. The
 * property getters and setters take no lock.
 */
using System;
using System.Net;

namespace DravaZo.Statistic
{
    /// <summary>
    /// In bound server statistics
    /// </summary>
    public class InStatistic
    {
        private readonly object lockObject = new object();
        /// <summary>
        /// While this is false, the next OnConnected restarts StartTime. It starts false and Reset
        /// sets it back, so the counting window opens at the first connection rather than at
        /// construction or reset.
        /// </summary>
        private bool ResetFlag = false;

        /// <summary>
        /// Total statistic connection boards,It is not thread safe
        /// </summary>
        public int TotalConnections { get; set; } = 0;

        /// <summary>
        /// Current connections count
        /// </summary>
        public int ConConnections { get; set; } = 0;

        /// <summary>
        /// Max concurrent connections ever happened,It is not thead safe
        /// </summary>
        public int MaxConConnections { get; set; } = 0;

        public string MaxConnectionIP { get; set; } = "NA";

        public int MessageReceived { get; set; } = 0;

        public int RecipientReceived { get; set; } = 0;

        public long MessageKbReceived { get; set; } = 0;

        public DateTime StartTime { get; set; } = DateTime.UtcNow;

        public DateTime UpdateTime { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Reset
        /// </summary>
        public void Reset()
        {
            lock (lockObject)
            {
                TotalConnections = 0;
                MaxConConnections = 0;
                MessageReceived = 0;
                RecipientReceived = 0;
                MessageKbReceived = 0;
                StartTime = DateTime.UtcNow;
                UpdateTime = DateTime.UtcNow;
                ResetFlag = false;
            }
        }

        public void OnConnected(IPEndPoint remoteIp)
        {
            lock (lockObject)
            {
                if (ResetFlag == false)
                {
                    ResetFlag = true;
                    StartTime = DateTime.UtcNow;
                }

                TotalConnections++;
                ConConnections++;
                // For example, with 3 connections open and a peak of 5, a new connection makes 4
                // and the peak stays 5.
                if (ConConnections > MaxConConnections)
                {
                    MaxConConnections = ConConnections;
                }

                UpdateTime = DateTime.UtcNow;
            }
        }

        public void OnDisconnected(IPEndPoint remoteIp)
        {
            lock (lockObject)
            {
                ConConnections--;
                UpdateTime = DateTime.UtcNow;
            }
        }

        public void OnMessageReceived(long size, int recipients)
        {
            lock (lockObject)
            {
                MessageReceived++;
                RecipientReceived += recipients;
                // Each message is rounded up on its own: 1025 bytes adds 2, 1024 bytes adds 1 and
                // 0 bytes adds 0.
                MessageKbReceived += (int) Math.Ceiling(size / 1024.0);
                UpdateTime = DateTime.UtcNow;
            }
        }
    }
}
