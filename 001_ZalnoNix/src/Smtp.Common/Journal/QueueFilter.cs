/*
 * Builds WHERE clause text from an optional address-space value; Start and Count are stored but
 * not used when building it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DravaZo.Log{
    public class QueueFilter{
        private string addressSpace = string.Empty;
        private int start;
        private int count;
        public string AddressSpace { get { return addressSpace; } set { addressSpace = value; } }
        public int Start { get { return start; } set { start = value; } }
        public int Count { get { return count; } set { count = value; } }
        public string ToFilter(){
            List<string> conditions = new List<string>();
            if(!string.IsNullOrEmpty(AddressSpace)){
                // Single quotes are doubled so the value stays inside its literal: a'b gives
                // ([ADDRSPACE] = 'a''b').
                conditions.Add(string.Format("([ADDRSPACE] = '{0}')", AddressSpace.Replace("'", "''")));
            }

            // With no conditions the result is an empty string, not a bare WHERE.
            if(conditions.Count == 0){return string.Empty;}

            StringBuilder sb = new StringBuilder();
            sb.Append(" WHERE ");
            for(int i = 0; i < conditions.Count; i++){
                sb.Append(conditions[i]);
                // Separators go only between conditions, never after the last.
                if(i < conditions.Count - 1){
                    sb.Append(" AND ");
                }
            }

            return sb.ToString();
        }
    }
}
