/*
 * Counts events for one identifier inside a fixed time window and reports when a limit is reached.
 * Callers either count directly with Increase, or reserve a slot with BeginHold and later settle
 * it with CommitHold or CancelHold. Reserved slots count toward Rate before they are committed.
 * Each count and each Refresh first restarts the window if it has run longer than
 * ExpirationSeconds.
 */
using System;

namespace DravaZo.Throttling
{
    public class RateCounter
    {
        string _identifier = string.Empty;
        int _rate = 0;
        int _maxRate = 0;
        int _rateExpireSeconds = 60;
        DateTime _createTime = DateTime.UtcNow;
        DateTime _lastUpdateTime = DateTime.UtcNow;

        bool isChanged = false;
        int holdCount = 0;

        #region Properties
        public RateCounter(string identifier, int maxRate)
        {
            Identifier = identifier;
            MaxRate = maxRate;
        }

        public string Identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        public int Rate
        {
            // Held slots are added in, so with _rate 3 and two open holds Rate reads 5, and a
            // MaxRate of 5 is already reached.
            get { return _rate + holdCount; }
            set { _rate = value; }
        }
        public int MaxRate
        {
            get { return _maxRate; }
            set { _maxRate = value; }
        }

        public int ExpirationSeconds
        {
            get { return _rateExpireSeconds; }
            set { _rateExpireSeconds = value; }
        }
        
        public DateTime StartTime
        {
            get { return _createTime; }
            set { _createTime = value; }
        }

        public DateTime UpdateTime
        {
            get { return _lastUpdateTime; }
            set { _lastUpdateTime = value; }
        }

        public bool IsChanged
        {
            get { return isChanged; }
            set { isChanged = value; }
        }
        #endregion

        #region Functions

        public bool ReachMax()
        {
            // A MaxRate of zero or less turns the limit off.
            return MaxRate > 0 && Rate >= MaxRate ? true : false;
        }

        public void BeginHold()
        {
            holdCount++;
        }

        public void CancelHold()
        {
            if (holdCount > 0) {
                holdCount--;
            }
        }

        /// <summary>
        /// Moves one held slot into the committed count, so Rate stays the same unless the window
        /// has just expired.
        /// </summary>
        public void CommitHold()
        {
            if (holdCount > 0)
            {
                holdCount--;
            }
            Commit();
        }

        public int Increase()
        {
            return Commit();
        }

        public void Refresh()
        {
            CheckExpired();
        }

        int Commit()
        {
            CheckExpired();

            // A count of zero marks the first event of a window, so the window starts now rather
            // than at construction.
            if (_rate == 0)
            {
                StartTime = DateTime.UtcNow;
            }
            _rate++;
            IsChanged = true;
            return _rate;
        }

        void CheckExpired()
        {
            // Expiry resets only committed counts; open holds carry over into the new window.
            if (DateTime.UtcNow.Subtract(StartTime).TotalSeconds > this.ExpirationSeconds)
            {
                this.StartTime = DateTime.UtcNow;
                this._rate = 0;
                this.IsChanged = true;
            }
            this.UpdateTime = DateTime.UtcNow;
        }
        #endregion
    }
}
