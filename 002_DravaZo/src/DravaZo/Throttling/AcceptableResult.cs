namespace DravaZo.Throttling
{
    /// <summary>
    /// 接受的状态
    /// </summary>
    public class AcceptableResult
    {
        readonly bool _ReachGobalLimit;
        readonly bool _ReachIndividualLimit;

        public bool ReachGobalLimit
        {
            get { return _ReachGobalLimit; }
        }

        public bool ReachIndividualLimit
        {
            get { return _ReachIndividualLimit; }
        }

        /// <summary>
        /// Used for the global-limit rejection and for empty identifiers; ReachIndividualLimit
        /// stays false.
        /// </summary>
        public AcceptableResult(bool reachGobalLimit)
        {
            this._ReachGobalLimit = reachGobalLimit;
        }

        public AcceptableResult(bool reachGobalLimit, bool reachIndividualLimit)
        {
            this._ReachGobalLimit = reachGobalLimit;
            this._ReachIndividualLimit = reachIndividualLimit;
        }

        public bool Acceptable
        {
            get { return !ReachGobalLimit && !ReachIndividualLimit; }
        }

        /// <summary>
        /// Lets callers write if (throttler.TryAcquire(...)). A null result throws
        /// NullReferenceException here.
        /// </summary>
        public static implicit operator bool(AcceptableResult r)
        {
            return r.Acceptable;
        }
    }
}
