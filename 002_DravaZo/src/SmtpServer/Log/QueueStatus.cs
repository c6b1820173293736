/*
 * Carries one queue count reading: an address space, a 64-bit count and the time it was updated.
 * Updated holds DateTime.MinValue until it is set.
 */
namespace DravaZo.Log
{
    public class QueueStatus
    {
        private string _addressSpace;
        private long _count;
        private System.DateTime _updated;

        public QueueStatus()
        {
        }

        public string AddressSpace
        {
            get { return _addressSpace; }
            set { _addressSpace = value; }
        }

        public long Count
        {
            get { return _count; }
            set { _count = value; }
        }

        public System.DateTime Updated
        {
            get { return _updated; }
            set { _updated = value; }
        }
    }
}
