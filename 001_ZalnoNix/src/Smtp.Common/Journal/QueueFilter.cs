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
            List<string> v = new List<string>();
            if(!string.IsNullOrEmpty(AddressSpace)){
                v.Add(string.Format("([ADDRSPACE] = '{0}')", AddressSpace.Replace("'", "''")));
            }

            if(v.Count == 0){return string.Empty;}

            StringBuilder sb = new StringBuilder();
            sb.Append(" WHERE ");
            for(int i = 0; i < v.Count; i++){
                sb.Append(v[i]);
                if(i < v.Count - 1){
                    sb.Append(" AND ");
                }
            }

            return sb.ToString();
        }
    }
}
