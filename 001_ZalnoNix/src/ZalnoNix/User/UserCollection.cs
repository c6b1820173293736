using System.Collections.Generic;
using System.Collections;

using Newtonsoft.Json;
using ZalnoNix;
using DravaZo.Cmdlet;

namespace DravaZo.User
{
    public class UserCollection : IEnumerable<UserConfig>
    {
        ServerConnection cs = null;
        List<UserConfig> collections = new List<UserConfig>();

        public UserCollection(ServerConnection connection)
        {
            this.cs = connection;
        }

        public void ExecuteQuery(string filter, int offset, int count)
        {
            GetUser(filter, offset, count);
        }
         
        public int GetCount(string filter)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.GetUserCount,
                Parameters = new string[] { filter }
            };

            cs.Send(request);

            return int.Parse(cs.ReadResponse().ResponseBody);
        }

        void GetUser(string filter, int skip, int take)
        {
            int top = take;

            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.GetUserList,
                Parameters = new string[] { filter,  skip.ToString(), top.ToString() }
            };

            cs.Send(request);
            var rs = cs.ReadResponse().ResponseBody;
            UserConfig[] users = JsonConvert.DeserializeObject<UserConfig[]>(rs);
            collections.Clear();
            for (int i = 0; i < users.Length; i++)
            {
                UserConfig user = users[i];
                collections.Add(user);
            }
        }

        public void ChangePassword(string username, string password)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.ChangeUserPassword,
                Parameters = new string[] { username, password }
            };

            cs.Send(request);
            cs.ReadResponse();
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

            cs.Send(request);
            var rs = cs.ReadResponse().ResponseBody;
            return JsonConvert.DeserializeObject<UserConfig>(rs);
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

            cs.Send(request);
            cs.ReadResponse();
            RemoveOnLocal(user);
        }

        public UserConfig Create(UserConfig user)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.CreateUser,
                Parameters = new string[] { JsonConvert.SerializeObject(user) }
            };

            cs.Send(request);
            var rs = cs.ReadResponse().ResponseBody;
            return JsonConvert.DeserializeObject<UserConfig>(rs);
        }

        public UserConfig Set(UserConfig user)
        {
            CommandRequest request = new CommandRequest()
            {
                Command = CommandType.SetUser,
                Parameters = new string[] { JsonConvert.SerializeObject(user) }
            };

            cs.Send(request);
            var rs = cs.ReadResponse().ResponseBody;
            return JsonConvert.DeserializeObject<UserConfig>(rs);
        }

        int GetLocalIndex(string user)
        {
            for (int i = 0; i < collections.Count; i++)
            {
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
            return (IEnumerator<UserConfig>)collections.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (System.Collections.IEnumerator)collections.GetEnumerator();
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
