/*
 * Acts as a client-side user store that forwards each operation to a server over a
 * ServerConnection and decodes the replies as JSON. Every method builds a CommandRequest, sends it
 * and reads one response before returning, so requests and replies stay paired in order. Only
 * ExecuteQuery fills the local list that enumeration, Count and the indexer read. Delete also
 * removes the matching entry from that list, while Create, Set and Get leave it untouched.
 */
using System.Collections.Generic;
using System.Collections;

using Newtonsoft.Json;
using ZalnoNix;
using DravaZo.Cmdlet;

namespace DravaZo.User
{
    /// <summary>
    /// Holds only the last fetched page of users, and it is not kept in sync with the server.
    /// </summary>
    public class UserCollection : IEnumerable<UserConfig>
    {
        ServerConnection connection = null;
        List<UserConfig> collections = new List<UserConfig>();

        public UserCollection(ServerConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Asks the server for count users after skipping offset of those matching filter and
        /// replaces the local list with them. For example, offset 20 and count 10 requests the
        /// third page of ten.
        /// </summary>
        public void ExecuteQuery(string filter, int offset, int count)
        {
            GetUsers(filter, offset, count);
        }
         
        public int GetCount(string filter)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.GetUserCount,
                Parameters = new string[] { filter }
            };

            connection.Send(request);

            // The reply body must be a plain integer, or int.Parse throws FormatException.
            return int.Parse(connection.ReadResponse().ResponseBody);
        }

        void GetUsers(string filter, int skip, int take)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.GetUserList,
                Parameters = new string[] { filter,  skip.ToString(), take.ToString() }
            };

            connection.Send(request);
            UserConfig[] users = JsonConvert.DeserializeObject<UserConfig[]>(connection.ReadResponse().ResponseBody);
            // The list is cleared only after the reply is decoded, so a failed send or parse keeps
            // the previous page.
            collections.Clear();
            for (int i = 0; i < users.Length; i++)
            {
                collections.Add(users[i]);
            }
        }

        public void ChangePassword(string username, string password)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.ChangeUserPassword,
                Parameters = new string[] { username, password }
            };

            connection.Send(request);
            // The reply is read and discarded so that this request's response is consumed before
            // another request is sent.
            connection.ReadResponse();
        }

        public UserConfig Get(string user)
        {
            return GetUserFromServer(user);
        }

        UserConfig GetUserFromServer(string user)
        {
            CommandRequest request = new CommandRequest() {
                Command = CommandType.GetUser,
                Parameters = new string[] { user }
            };

            connection.Send(request);
            return JsonConvert.DeserializeObject<UserConfig>(connection.ReadResponse().ResponseBody);
        }

        public void Delete(UserConfig user)
        {
            Delete(user.User);
        }

        public void Delete(string user)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.DeleteUser,
                Parameters = new string[] { user }
            };

            connection.Send(request);
            connection.ReadResponse();
            // This runs only after the server has replied, and a user who is not in the current
            // page is simply skipped locally.
            RemoveOnLocal(user);
        }

        public UserConfig Create(UserConfig user)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.CreateUser,
                Parameters = new string[] { JsonConvert.SerializeObject(user) }
            };

            connection.Send(request);
            return JsonConvert.DeserializeObject<UserConfig>(connection.ReadResponse().ResponseBody);
        }

        public UserConfig Set(UserConfig user)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.SetUser,
                Parameters = new string[] { JsonConvert.SerializeObject(user) }
            };

            connection.Send(request);
            return JsonConvert.DeserializeObject<UserConfig>(connection.ReadResponse().ResponseBody);
        }

        int GetLocalIndex(string user)
        {
            for (int i = 0; i < collections.Count; i++)
            {
                // The match ignores case, so "Admin" and "ADMIN" find the same entry, and the
                // first match wins.
                if (string.Compare(collections[i].User, user, true) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        void RemoveOnLocal(string user)
        {
            int index = GetLocalIndex(user);
            if (index != -1)
            {
                collections.RemoveAt(index);
            }
        }

        #region Interface
        
        public IEnumerator<UserConfig> GetEnumerator()
        {
            // If ExecuteQuery or Delete changes the list during enumeration, List's enumerator
            // throws InvalidOperationException.
            return collections.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return collections.GetEnumerator();
        }
        public int Count
        {
            get { return collections.Count; }
        }
        
        public UserConfig this[int index]
        {
            get { return collections[index]; }
        }

        #endregion
    }
}
