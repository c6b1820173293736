/*
 * Queries a server for journal entries and journal settings over one ServerConnection. Each call
 * serialises its argument to JSON, sends one CommandRequest and then reads one response.
 * ExecuteQuery replaces the cached item list, which the enumerator, Count and indexer read, so
 * these reflect only the latest query. GetCount, GetConfig and SetConfig leave that list
 * untouched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalnoNix;
using DravaZo.Cmdlet;
using Newtonsoft.Json;

namespace DravaZo.Log{
    public class JournalCollection : IEnumerable<JournalItem>{
        private ServerConnection serverConnection;
        private List<JournalItem> items = new List<JournalItem>();
        public JournalCollection(ServerConnection connection){
            serverConnection = connection;
        }

        /// <summary>
        /// The list is cleared even when no request ends up being sent.
        /// </summary>
        public void ExecuteQuery(JournalFilter filter){
            Execute(filter);
        }
        public int GetCount(JournalFilter filter){
            string[] parameters = new string[] {
                JsonConvert.SerializeObject(filter)
            };
            CommandRequest request = new CommandRequest {
                Command = CommandType.GetJournalCount,
                Parameters = parameters
            };
            serverConnection.Send(request);

            string response = serverConnection.ReadResponse().ResponseBody;
            // The response body must be a plain integer, or int.Parse throws.
            return int.Parse(response);
        }
        private void Execute(JournalFilter filter){
            // Clearing first keeps results of an earlier query from mixing with the new ones.
            items.Clear();
            // A Count of zero or less sends nothing and leaves the collection empty.
            if(filter.Count <= 0){
                return;
            }
            string[] parameters = new string[] { 
                JsonConvert.SerializeObject(filter)
            };
            CommandRequest request = new CommandRequest {
                Command = CommandType.GetJournalList,
                Parameters = parameters
            };
            serverConnection.Send(request);

            string response = serverConnection.ReadResponse().ResponseBody;
            JournalItem[] result = JsonConvert.DeserializeObject<JournalItem[]>(response);

            // Items keep the order in which the server returned them.
            for(int i = 0; i < result.Length; i++){
                items.Add(result[i]);
            }
        }
        public JournalConfig GetConfig(){
            CommandRequest request = new CommandRequest {
                Command = CommandType.GetJournalConfig,
            };
            serverConnection.Send(request);
            string response = serverConnection.ReadResponse().ResponseBody;
            return JsonConvert.DeserializeObject<JournalConfig>(response);
        }
        public void SetConfig(JournalConfig config){
            string[] parameters = new string[] {
                JsonConvert.SerializeObject(config)
            };
            CommandRequest request = new CommandRequest {
                Command = CommandType.SetJournalConfig,
                Parameters = parameters
            };
            serverConnection.Send(request);
            // The reply is read, but its body is ignored, so no server-side result is checked
            // here.
            serverConnection.ReadResponse();
        }
        public IEnumerator<JournalItem> GetEnumerator(){
            return items.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator(){
            return items.GetEnumerator();
        }
        public int Count { get { return items.Count; } }
        /// <summary>
        /// Gives read-only access to the latest query's results; an index outside 0..Count-1 throws
        /// from the underlying List.
        /// </summary>
        public JournalItem this[int index] { get { return items[index]; } }
    }
}
