/*
 * Keeps password entries as encrypted registry values under the current user's hive and mirrors
 * the key hierarchy as a Windows Forms tree. RegistryStore holds the shared encryptor and builds a
 * root RegistryStoreNode, whose Refresh recursively creates one child node per subkey. Each node
 * encrypts and decrypts whole object arrays stored under numbered value names, and
 * RegistryStoreItem wraps one such value. Slots 0 to 3 hold system, user, password and comment;
 * when the encryptor keeps history, date and password pairs follow. Every item setter immediately
 * rewrites the whole entry, re-reading the stored array first.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PasswordClipper
{
    /// <summary>
    /// One entry, addressed by its node and value name. It caches system, user and comment, but the
    /// password is always fetched from the registry.
    /// </summary>
    public class RegistryStoreItem
    {
        private RegistryStoreNode m_node;
        private string m_name;
        private string m_system;
        private string m_user;
        private string m_comment;

        public RegistryStoreItem(RegistryStoreNode node, string name, string system, string user, string comment)
        {
            m_node = node;
            m_name = name;
            m_system = system;
            m_user = user;
            m_comment = comment;
        }

        /// <summary>
        /// Loads the cached fields from Data, which falls back to the encryptor's defaults when the
        /// value can't be decrypted. Slot 2, the password, is deliberately not cached.
        /// </summary>
        public RegistryStoreItem(RegistryStoreNode node, string name)
        {
            m_node = node;
            m_name = name;

            object[] data = this.Data;
            if (data != null)
            {
                m_system = (string)data[0];
                m_user = (string)data[1];
                m_comment = (string)data[3];
            }
        }

        /// <summary>
        /// Rewrites the currently stored password, so in effect this persists only the cached
        /// system, user and comment.
        /// </summary>
        public void Write()
        {
            this.Write(GetPassword());
        }

        /// <summary>
        /// With history on, the layout is four fixed slots followed by (date, password) pairs. A
        /// stored array of length 6 whose password changes becomes length 8: the old pair stays at
        /// 4–5 and the new pair goes at 6–7.
        /// </summary>
        public void Write(string password)
        {
            if (m_node.Encryptor.KeepHistory)
            {
                object[] data = this.Data;
                if (data.Length == 4 || password != (string)data[2])
                {
                    // if the password has changed, or this is the inital writeback of data entered in the dialog box, back up history
                    object[] newdata = new object[data.Length + 2];
                    newdata[0] = m_system;
                    newdata[1] = m_user;
                    newdata[2] = password;
                    newdata[3] = m_comment;
                    // Copies the existing history pairs unchanged, so earlier entries keep their
                    // positions.
                    for (int i = 4; i < data.Length; i++)
                    {
                        newdata[i] = data[i];
                    }
                    // The date is formatted in the current culture's short form and stored as a
                    // string.
                    newdata[newdata.Length - 2] = DateTime.Now.ToShortDateString();
                    newdata[newdata.Length - 1] = password;
                    m_node.Write(m_name, newdata);
                }
                else
                {
                    // otherwise just update the other fields and don't record history
                    data[0] = m_system;
                    data[1] = m_user;
                    data[3] = m_comment;
                    m_node.Write(m_name, data);
                }
            }
            else
            {
                // Without history the array is exactly four slots, so any history pairs already
                // stored are dropped by this write.
                object[] data = { m_system, m_user, password, m_comment };
                m_node.Write(m_name, data);
            }
        }

        /// <summary>
        /// Returns the flat slots from index 4 on, alternating date and password. For example, a
        /// stored length of 8 gives {date1, pw1, date2, pw2}. It returns null when history is off
        /// and an empty array when no pairs exist yet.
        /// </summary>
        public string[] PasswordHistory
        {
            get
            {
                if (!m_node.Encryptor.KeepHistory)
                {
                    return null;
                }
                else
                {
                    object[] data = this.Data;
                    string[] hist = new string[data.Length - 4];
                    for (int i = 4; i < data.Length; i++)
                    {
                        hist[i - 4] = (string)data[i];
                    }
                    return hist;
                }
            }
        }

        /// <summary>
        /// Each setter triggers a full registry write, so setting three properties writes three
        /// times.
        /// </summary>
        public string System
        {
            get
            {
                return m_system;
            }
            set
            {
                m_system = value;
                this.Write();
            }
        }

        public string User
        {
            get
            {
                return m_user;
            }
            set
            {
                m_user = value;
                this.Write();
            }
        }

        public string Comment
        {
            get
            {
                return m_comment;
            }
            set
            {
                m_comment = value;
                this.Write();
            }
        }

        /// <summary>
        /// Reads slot 2 fresh from the registry on every call rather than from a cached field.
        /// </summary>
        public string GetPassword()
        {
            object[] data = this.Data;
            if (data != null)
            {
                return (string)data[2];
            }

            return null;
        }
        public void SetPassword(string password)
        {
            this.Write(password);
        }

        public void Remove()
        {
            m_node.RemoveItem(m_name);
        }

        public object[] Data
        {
            get
            {
                // Read returns null when decryption throws, so an unreadable value reads as the
                // encryptor's field defaults; the node refuses to write over it.
                object[] data = m_node.Read(m_name);
                if (data == null)
                {
                    // The fallback array takes its length and contents from the encryptor's
                    // Fields, so the encryptor defines the entry layout.
                    data = new object[m_node.Encryptor.Fields.Length];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = m_node.Encryptor.Fields[i].DefaultValue;
                    }
                }
                return data;
            }
        }

    }

    /// <summary>
    /// Tree node for one key path relative to the current user's hive. m_key is the full path and
    /// Text shows only its last segment. m_ours gates creating items, listing items and exposing
    /// the RegistryKey.
    /// </summary>
    public class RegistryStoreNode : TreeNode
    {
        private RegistryStore m_head;
        private string m_key;
        private bool m_ours;

        public RegistryStoreNode(RegistryStore head, string key, bool ours)
        {
            m_ours = ours;
            m_key = key;
            Text = key.Substring(key.LastIndexOf('\\') + 1);
            m_head = head;
        }

        public RegistryStoreItem Item(string name)
        {
            return new RegistryStoreItem(this, name);
        }

        public void Write(string name, object[] data)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_key, true))
            {
                // A stored value that does not decrypt was read as the defaults; it is kept rather
                // than replaced by them.
                if (key.GetValue(name) != null && this.Read(name) == null)
                {
                    throw new InvalidOperationException("Entry " + name + " cannot be decrypted and is not overwritten.");
                }
                // The whole array is encrypted into a single registry value.
                key.SetValue(name, m_head.Encryptor.Encrypt(data));
            }
        }

        /// <summary>
        /// The cast to byte[] sits outside the try, so only exceptions from Decrypt turn into a
        /// null result.
        /// </summary>
        public Object[] Read(string name)
        {
            byte[] data;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_key))
            {
                data = (byte[])key.GetValue(name);
            }
            try
            {
                return m_head.Encryptor.Decrypt(data);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names the new value one higher than the largest numeric value name, ignoring names that
        /// don't parse. For example, names "1", "5" and "x" give "6", and an empty key gives "1".
        /// It returns null when the node isn't ours.
        /// </summary>
        public RegistryStoreItem NewItem(object[] data)
        {
            if (!m_ours)
            {
                return null;
            }
            
            String[] names = Registry.CurrentUser.OpenSubKey(m_key).GetValueNames();
            int lastkey = 0;

            foreach (String name in names)
            {
                try
                {
                    int keyno = Convert.ToInt32(name);
                    if (keyno > lastkey)
                    {
                        lastkey = keyno;
                    }
                }
                catch (OverflowException)
                {
                }
                catch (FormatException)
                {
                }
            }

            lastkey++;

            RegistryStoreItem item;

            if (data == null)
            {
                // The item starts from the encryptor defaults, and Write stores them along with
                // the default password.
                item = new RegistryStoreItem(this, lastkey.ToString());
                item.Write();
            }
            else
            {
                // Slots 0, 1 and 3 are cached and slot 2 is written as the password. Each slot
                // goes through ToString, so a null slot throws.
                item = new RegistryStoreItem(this, lastkey.ToString(), data[0].ToString(), data[1].ToString(), data[3].ToString());
                item.Write(data[2].ToString());
            }

            return item;
        }

        public RegistryStoreItem NewItem()
        {
            return this.NewItem(null);
        }

        public void RemoveItem(string name)
        {
            Registry.CurrentUser.OpenSubKey(m_key, true).DeleteValue(name);
        }

        /// <summary>
        /// Compares case-insensitively, because registry key names ignore case.
        /// </summary>
        private static bool IsIn(string needle, string[] haystack)
        {
            foreach (string item in haystack)
            {
                if (String.Equals(needle, item, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Refresh rebuilds the child nodes so the tree drops the deleted subtree.
        /// </summary>
        public void DeleteSubKeyTree(string subkey)
        {
            Registry.CurrentUser.OpenSubKey(m_key, true).DeleteSubKeyTree(subkey);
            this.Refresh();
        }

        /// <summary>
        /// Picks the first free name in the sequence "New Folder", "New Folder (1)", "New Folder
        /// (2)" and so on. For example, if "New Folder" and "new folder (1)" exist, the result is
        /// "New Folder (2)".
        /// </summary>
        public RegistryStoreNode CreateSubNode()
        {
            String newname = "New Folder";
            String[] names = Registry.CurrentUser.OpenSubKey(m_key).GetSubKeyNames();

            if (IsIn(newname, names))
            {
                int folderno = 1;
                while (true)
                {
                    string thisname = newname + " (" + folderno.ToString() + ")";
                    if (!IsIn(thisname, names))
                    {
                        newname = thisname;
                        break;
                    }
                    folderno++;
                }
            }

            Registry.CurrentUser.OpenSubKey(m_key, true).CreateSubKey(newname);

            RegistryStoreNode node = new RegistryStoreNode(m_head, m_key + "\\" + newname, m_ours);
            // The new key is empty, so the child is added without a Refresh.
            this.Nodes.Add(node);

            return node;
        }

        /// <summary>
        /// Deep copy: values first, then each subkey, recursing. Every opened subkey is closed by
        /// the using block.
        /// </summary>
        public void CopyRegistryKey(RegistryKey from, RegistryKey to)
        {
            foreach (String name in from.GetValueNames())
            {
                to.SetValue(name, from.GetValue(name));
            }
            
            foreach (String name in from.GetSubKeyNames())
            {
                using (RegistryKey fromsub = from.OpenSubKey(name), tosub = to.CreateSubKey(name))
                {
                    this.CopyRegistryKey(fromsub, tosub);
                }
            }
        }

        /// <summary>
        /// The registry has no rename, so this copies the tree to the new name and then deletes the
        /// old one. It returns the resulting name for the caller to display, because Text isn't
        /// changed here. For example, with m_key "Software\App\Old" and name "New", base_key is
        /// "Software\App" and old_name is "Old".
        /// </summary>
        public string Rename(String name)
        {
            String base_key = m_key.Substring(0, m_key.LastIndexOf('\\'));
            string old_name = m_key.Substring(m_key.LastIndexOf('\\') + 1);
            
            // Key names ignore case, so a case-only rename would copy the key onto itself, and the
            // following delete would then remove it.
            if (String.Equals(old_name, name, StringComparison.OrdinalIgnoreCase))
            {
                return old_name;
            }
            
            RegistryKey from = Registry.CurrentUser.OpenSubKey(m_key);

            RegistryKey to;

            try
            {
                to = Registry.CurrentUser.OpenSubKey(base_key, true).CreateSubKey(name);
            }
            catch(ArgumentException)
            {
                return old_name;
            }

            if (from == null || to == null)
            {
                return old_name;
            }

            this.CopyRegistryKey(from, to);
            // m_key is updated before the delete and the Refresh, so the children are rebuilt
            // under the new path.
            m_key = base_key + "\\" + name;
            Registry.CurrentUser.OpenSubKey(base_key, true).DeleteSubKeyTree(old_name);

            this.Refresh();
            
            return m_key.Substring(m_key.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Lists an item for each value whose name parses as an Int32, and only for nodes that are
        /// ours; other nodes give an empty list.
        /// </summary>
        public ArrayList Data
        {
            get
            {
                ArrayList items = new ArrayList();

                String[] names = Registry.CurrentUser.OpenSubKey(m_key).GetValueNames();

                foreach (String name in names)
                {
                    if (m_ours)
                    {
                        try
                        {
                            Convert.ToInt32(name);
                            items.Add(this.Item(name));
                        }
                        catch (FormatException)
                        {
                        }
                        catch (OverflowException)
                        {
                        }
                    }
                }

                return items;
            }
        }

        /// <summary>
        /// Discards the existing child nodes and rebuilds the whole subtree from the registry,
        /// recursing into every subkey.
        /// </summary>
        public void Refresh()
        {
            this.Nodes.Clear();
            
            String[] subs = Registry.CurrentUser.OpenSubKey(m_key).GetSubKeyNames();

            foreach (String sub in subs)
            {
                RegistryStoreNode node = new RegistryStoreNode(m_head, m_key + "\\" + sub, m_ours);
                this.Nodes.Add(node);
                node.Refresh();
            }
        }

        public IEncryptor Encryptor
        {
            get
            {
                return m_head.Encryptor;
            }
        }

        /// <summary>
        /// Returns a read-only key that the caller must close, or null for nodes that aren't ours.
        /// </summary>
        public RegistryKey RegistryKey
        {
            get
            {
                if (!m_ours)
                {
                    return null;
                }
                else
                {
                    return Registry.CurrentUser.OpenSubKey(m_key);
                }
            }
        }
    }

    /// <summary>
    /// Root of the store. Every node reaches the single encryptor through its m_head reference.
    /// </summary>
    public class RegistryStore
    {
        private RegistryStoreNode m_rootnode;
        private IEncryptor m_encryptor;

        public RegistryStore(string key, IEncryptor encryptor) : this(key, encryptor, false, false)
        {
        }

        /// <summary>
        /// The root node is built and refreshed here, so constructing a store loads the entire key
        /// tree.
        /// </summary>
        public RegistryStore(string key, IEncryptor encryptor, bool create, bool ours)
        {
            m_encryptor = encryptor;

            if (create)
            {
                // create key if not exist
                string[] keys = key.Split('\\');
                // Opening an empty subkey name yields a writable handle to the current user's hive
                // itself.
                RegistryKey basekey = Registry.CurrentUser.OpenSubKey("", true);
                // Creates each path segment in turn, closing the parent handles. For example,
                // "Software\A\B" creates or opens Software, then A, then B.
                foreach(string subkey in keys)
                {
                    RegistryKey parent = basekey;
                    basekey = basekey.CreateSubKey(subkey);
                    parent.Close();
                }
                basekey.Close();
            }

            m_rootnode = new RegistryStoreNode(this, key, ours);
            m_rootnode.Refresh();
        }

        public IEncryptor Encryptor
        {
            get
            {
                return m_encryptor;
            }
        }

        public RegistryStoreNode RootNode
        {
            get
            {
                return m_rootnode;
            }
        }
    }
}
