/*
 * Holds one journal row: a numeric id and update time around a message and its status. Both
 * objects start null because no initializer creates them.
 */
using System;

namespace DravaZo.Log{
    public class JournalItem{
        private long id;
        private DateTime updated;
        private JournalMessage message;
        private JournalMessageStatus status;
        public long Id { get { return id; } set { id = value; } }
        public DateTime Updated { get { return updated; } set { updated = value; } }
        public JournalMessage Message { get { return message; } set { message = value; } }
        public JournalMessageStatus Status { get { return status; } set { status = value; } }
    }
}
