namespace DravaZo.Throttling
{
    public class LimitSetting
    {
        readonly string _Identifier;
        /// <summary>
        /// Changing this after SetLimits has no effect, because the int was copied into the
        /// throttler.
        /// </summary>
        int _MaxValue;

        public string Identifier
        {
            get { return _Identifier; }
        }

        public int MaxValue
        {
            get { return _MaxValue; }
            set { _MaxValue = value; }
        }

        public LimitSetting(string identifer, int maxValue)
        {
            _Identifier = identifer;
            // Zero or negative means no per-identifier cap.
            MaxValue = maxValue;
        }
    }
}
