using System;

namespace DravaZo.Throttling
{
    public class RateCounter
    {
        private int _Rate = 0;
        int _MaxRate = 0;
        bool _IsChanged;
        int _HoldRate;
        string _Identifier = string.Empty;
        int _ExpirationSeconds = 60;

        DateTime _StartTime = DateTime.UtcNow; // 计时起始时间
        DateTime _UpdateTime = DateTime.UtcNow; // 计数最后一次更新的时间
        public string Identifier
        {
            get { return _Identifier; }
            set { _Identifier = value; }
        }
        public int Rate
        {
            get { SetDefault(); return _Rate + _HoldRate; }
            set { _Rate = value; }
        }
        public int MaxRate
        {
            get { return _MaxRate; }
            set { _MaxRate = value; }
        }
        public int ExpirationSeconds
        {
            get { return _ExpirationSeconds; }
            set { _ExpirationSeconds = value; }
        }
        public DateTime StartTime
        {
            get { return _StartTime; }
            set { _StartTime = value; }
        }
        public DateTime UpdateTime
        {
            get { return _UpdateTime; }
            set { _UpdateTime = value; }
        }
        public bool IsChanged
        {
            get { return _IsChanged; }
            set { _IsChanged = value; }
        }
        public RateCounter(string identifier, int maxRate)
        {
            Identifier = identifier;
            MaxRate = maxRate;
        }

        public bool ReachMax()
        {
            return MaxRate > 0 && Rate >= MaxRate;
        }

        public void BeginHold()
        {
            _HoldRate++;
        }
        public void CancelHold()
        {
            if ( _HoldRate > 0)
            {
                _HoldRate--;
            }
        }
        public void CommitHold()
        {
            if (_HoldRate > 0)
            {
                _HoldRate--;
            }
            Increase();
        }

        public int Increase()
        {
            return IncrementRate();
        }

        public void Refresh()
        {
            SetDefault();
        }
        private int IncrementRate()
        {
            SetDefault(); // 确保在一个时间段内

            if (_Rate == 0)
            {
                StartTime = DateTime.UtcNow;
            }
            _Rate++;
            IsChanged = true;
            return _Rate;
        }

        private void SetDefault()
        {
            if (DateTime.UtcNow.Subtract(StartTime).TotalSeconds > ExpirationSeconds)
            {
                StartTime = DateTime.UtcNow;
                _Rate = 0;
                IsChanged = true;
            }

            UpdateTime = DateTime.UtcNow;
        }
    }
}
