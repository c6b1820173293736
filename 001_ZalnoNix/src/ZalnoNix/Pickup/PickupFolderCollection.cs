/*
 * Keeps a client-side list of pickup folders held by a server reached through ServerConnection.
 * Every operation sends one CommandRequest and reads its response before returning, with folders
 * passed as JSON both ways. The list is filled on the first ExecuteQuery and reused until Refresh
 * clears the flag. Create and Delete also edit the list locally, so it follows the server without
 * a reload, while Set leaves it untouched and returns the server's copy. Get searches the list
 * once it is filled and otherwise asks the server for a single folder.
 */
namespace DravaZo.Pickup
{
    using System.Collections;
    using System.Collections.Generic;

    using ZalnoNix;

    using DravaZo.Cmdlet;

    using Newtonsoft.Json;

    /// <summary>
    /// Represents <see cref="PickupFolder"/> collection.
    /// </summary>
    public class PickupFolderCollection : IEnumerable<PickupFolder>
    {
        /// <summary>
        /// Set only after a full list has been deserialized. While it is false, Get goes to the
        /// server and enumeration shows only locally created folders.
        /// </summary>
        private bool m_IsFilled;

        private readonly List<PickupFolder> m_Items = new List<PickupFolder>();

        private ServerConnection m_Connection;

        /// <summary>
        /// Initializes a new instance of the <see cref="PickupFolderCollection"/> class.
        /// </summary>
        /// <param name="connection">EaSmtp服务器连接</param>
        public PickupFolderCollection(ServerConnection connection)
        {
            m_Connection = connection;
        }

        /// <summary>
        /// Refreshes the item list.
        /// </summary>
        public void Refresh()
        {
            // Clearing the flag first is what makes CreateItemList fetch again instead of
            // returning early.
            m_IsFilled = false;
            this.CreateItemList();
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        public void ExecuteQuery()
        {
            this.CreateItemList();
        }

        private void CreateItemList()
        {
            if (m_IsFilled)
            {
                return;
            }

            var req = new CommandRequest
                          {
                              Command = CommandType.GetPickupFolderList,
                              Parameters = new string[0],
                          };
            m_Connection.Send(req);
            // The flag is set before the old items are replaced. If the request or deserialization
            // throws, the flag stays false and the previous items remain.
            PickupFolder[] folders = JsonConvert.DeserializeObject<PickupFolder[]>(m_Connection.ReadResponse().ResponseBody);
            m_IsFilled = true;
            m_Items.Clear();
            foreach (PickupFolder folder in folders)
            {
                m_Items.Add(folder);
            }
        }

        /// <summary>
        /// Gets the <see cref="PickupFolder"/> the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        public PickupFolder Get(string path)
        {
            if (!m_IsFilled)
            {
                return GetByPath(path);
            }

            // Case-insensitive match on Path; returns null when no folder matches, without asking
            // the server.
            return m_Items.Find(a => string.Compare(a.Path, path, true) == 0);
        }

        private PickupFolder GetByPath(string path)
        {
            var req = new CommandRequest
                          {
                              Command = CommandType.GetPickupFolder,
                              Parameters = new[] {path},
                          };
            m_Connection.Send(req);
            PickupFolder[] folders = JsonConvert.DeserializeObject<PickupFolder[]>(m_Connection.ReadResponse().ResponseBody);
            // A null or empty array means the server has no such folder, which is reported as
            // null.
            if (folders != null && folders.Length > 0)
            {
                return folders[0];
            }

            return null;
        }

        /// <summary>
        /// Deletes the specified folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        public void Delete(PickupFolder folder)
        {
            Delete(folder.Path);
        }

        /// <summary>
        /// Deletes the folder with the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        public void Delete(string path)
        {
            CommandRequest cr = new CommandRequest
            {
                Command = CommandType.DeletePickupFolder,
                Parameters = new[] { path },
            };
            m_Connection.Send(cr);
            m_Connection.ReadResponse();
            // Removes only the first case-insensitive match, and does nothing if the path was
            // never in the list.
            this.RemoveFromList(path);
        }

        /// <summary>
        /// Creates the specified folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        public void Create(PickupFolder folder)
        {
            var req = new CommandRequest
                          {
                              Command = CommandType.CreatePickupFolder,
                              Parameters = new[] { JsonConvert.SerializeObject(folder) },
                          };
            m_Connection.Send(req);
            m_Connection.ReadResponse();
            // Added even if the list was never filled; a later Refresh replaces it with the
            // server's list.
            m_Items.Add(folder);
        }

        /// <summary>
        /// Sets the specified folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        public PickupFolder Set(PickupFolder folder)
        {
            string[] parameters = new[] { JsonConvert.SerializeObject(folder) };

            var req = new CommandRequest
                          {
                              Command = CommandType.SetPickupFolder,
                              Parameters = parameters,
                          };
            m_Connection.Send(req);
            // The cached list keeps its old object for this path; only the returned copy reflects
            // the server.
            return JsonConvert.DeserializeObject<PickupFolder>(m_Connection.ReadResponse().ResponseBody);
        }

        /// <summary>
        /// Linear search with the same case-insensitive rule as Get; returns -1 when absent.
        /// </summary>
        private int GetItemIndex(string path)
        {
            for (int i = 0; i < m_Items.Count; i++)
            {
                if (string.Compare(m_Items[i].Path, path, true) == 0)
                {
                    return i;
                }
            }

            return -1;
        }

        private void RemoveFromList(string path)
        {
            int index = this.GetItemIndex(path);
            if (index != -1)
            {
                m_Items.RemoveAt(index);
            }
        }


        #region IEnumerator Members

        public IEnumerator<PickupFolder> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }
       #endregion

       public int Count
       {
           get { return m_Items.Count; }
       }

       /// <summary>
       /// Positional access into the cached list, which is not filled on demand.
       /// </summary>
       public PickupFolder this[int index]
       {
           get { return m_Items[index]; }
       }
   }
}
