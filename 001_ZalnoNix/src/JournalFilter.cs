/*
 * Holds search criteria for journal records and turns the sender, recipient, message id and
 * journal type into an OData $filter query string. Each non-empty criterion becomes one equality
 * clause, and the clauses are joined with "and". OrderBy, Start and Count are only stored here;
 * ToFilter does not read them.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace DravaZo.Log
{
    /// <summary>
    /// Represent journal filter.
    /// </summary>
    public class JournalFilter
    {
        /// <summary>
        /// Gets or sets journal type.
        /// </summary>
        public JournalType RequestedType {
            get { return this.requestedType; }
            set { this.requestedType = value; }
        }

        /// <summary>
        /// Gets or sets sender e-mail address.
        /// </summary>
        public string Sender {
            get { return this.sender; }
            set { this.sender = value; }
        }

        /// <summary>
        /// Gets or sets recipient e-mail address.
        /// </summary>
        public string Recipient {
            get { return this.recipient; }
            set { this.recipient = value; }
        }

        /// <summary>
        /// Gets or sets message-id e-mail address.
        /// </summary>
        public string MessageId {
            get { return this.messageId; }
            set { this.messageId = value; }
        }

        /// <summary>
        /// Gets or sets query order by expression.
        /// </summary>
        public string OrderBy {
            get { return this.orderBy; }
            set { this.orderBy = value; }
        }

        /// <summary>
        /// Gets or sets start position.
        /// </summary>
        public int Start {
            get { return this.start; }
            set { this.start = value; }
        }

        /// <summary>
        /// Gets or sets result count.
        /// </summary>
        public int Count {
            get { return this.count; }
            set { this.count = value; }
        }

        /// <summary>
        /// Converts filter data to OData query filter.
        /// </summary>
        public string ToFilter() {
            List<string> queries = new List<string>();

            if (!string.IsNullOrEmpty(this.Sender)) {
                // A value without '@' is taken as a domain and matched on sender_domain. The
                // exception is a value equal to OutboundProcessor.UnknownSender, which is matched
                // against the full sender field like an address.
                if (this.Sender.IndexOf('@') == -1 && string.Compare(this.Sender, Outbound.OutboundProcessor.UnknownSender) != 0) {
                    // Single quotes are doubled, the OData escape for a quote inside a string
                    // literal, so o'neil.com becomes 'o''neil.com'.
                    queries.Add(string.Format("sender_domain eq '{0}'", this.Sender.Replace("'", "''")));
                }
                else {
                    queries.Add(string.Format("sender eq '{0}'", this.Sender.Replace("'", "''")));
                }
            }

            if (!string.IsNullOrEmpty(this.Recipient)) {
                // Same domain-or-address rule as for Sender, and the recipient is also compared
                // with UnknownSender.
                if (this.Recipient.IndexOf('@') == -1 && string.Compare(this.Recipient, Outbound.OutboundProcessor.UnknownSender) != 0) {
                    queries.Add(string.Format("recipient_domain eq '{0}'", this.Recipient.Replace("'", "''")));
                }
                else {
                    queries.Add(string.Format("recipient eq '{0}'", this.Recipient.Replace("'", "''")));
                }
            }

            if (!string.IsNullOrEmpty(this.MessageId)) {
                queries.Add(string.Format("msgid eq '{0}'", this.MessageId.Replace("'", "''")));
            }

            if (this.RequestedType != JournalType.Unknown) {
                // The enum's integer value is shifted down by one and written as a quoted string,
                // so a type whose value is 3 filters on act eq '2'.
                queries.Add(string.Format("act eq '{0}'", (int)this.RequestedType - 1));
            }

            // With no criteria the result is empty, without the $filter= prefix.
            if (queries.Count == 0) {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder();
            result.Append("$filter=");

            // Clauses keep the order sender, recipient, msgid, act. For example, Sender
            // "example.com" with MessageId "abc" gives $filter=sender_domain eq 'example.com' and
            // msgid eq 'abc'.
            for (int i = 0; i < queries.Count; i++) {
                result.Append(queries[i]);

                if (i < queries.Count - 1) {
                    result.Append(" and ");
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Starts at the enum's default value. The act clause is added only when it differs from
        /// JournalType.Unknown.
        /// </summary>
        private JournalType requestedType;
        private string sender = string.Empty;
        private string recipient = string.Empty;
        private string messageId = string.Empty;
        private string orderBy = string.Empty;
        private int start;
        private int count;
    }
}
