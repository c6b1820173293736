/*
 * Records how many items one address space holds and when that count was taken. AddressSpace
 * starts null, Count at 0 and Updated at default DateTime.
 */
using System;

namespace DravaZo.Log{
    public class QueueStatus{
        private string addressSpace;
        private long count;
        private DateTime updated;
        public string AddressSpace { get { return addressSpace; } set { addressSpace = value; } }
        public long Count { get { return count; } set { count = value; } }
        public DateTime Updated { get { return updated; } set { updated = value; } }
    }
}
