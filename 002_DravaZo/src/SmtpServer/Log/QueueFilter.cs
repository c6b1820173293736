/*
 * Builds an SQL-style WHERE clause for a queue query from the filter's settings. It returns an
 * empty string when there is nothing to filter on.
 */
using System.Collections.Generic;
using System.Text;

namespace DravaZo.Log
{
    public class QueueFilter
    {
        private string _addressSpace = string.Empty;
        private int _start = 0;
        private int _count = 0;

        public QueueFilter()
        {
        }

        public string AddressSpace
        {
            get { return _addressSpace; }
            set { _addressSpace = value; }
        }

        public int Start
        {
            get { return _start; }
            set { _start = value; }
        }

        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        public string ToFilter()
        {
            List<string> parameters = new List<string>();

            if (string.IsNullOrEmpty(AddressSpace) == false)
            {
                parameters.Add(string.Format("AddressSpace=@AddressSpace"));
            }

            // Returning early here avoids emitting a bare WHERE. Both null and empty AddressSpace
            // reach this point.
            if (parameters.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder filter = new StringBuilder();
            filter.Append(" WHERE ");
            for (int i = 0; i < parameters.Count; i++)
            {
                filter.Append(parameters[i]);
                // AND goes only between conditions, never after the last one, so a single
                // condition gets none.
                if (i < parameters.Count - 1)
                {
                    filter.Append(" AND ");
                }
            }

            return filter.ToString();
        }
    }
}
