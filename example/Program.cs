using System;

namespace PasswordClipper.Example
{
    /// <summary>
    /// Adds one entry from the arguments SYSTEM USER PASSWORD COMMENT to the store at
    /// HKEY_CURRENT_USER\Software\RegistryStoreExample, then lists the root folder.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            RegistryStore store = new RegistryStore("Software\\RegistryStoreExample", new ProtectedDataEncryptor(true), true, true);
            store.RootNode.NewItem(args);

            foreach (string name in store.RootNode.RegistryKey.GetValueNames())
            {
                RegistryStoreItem item = store.RootNode.Item(name);
                Console.WriteLine("{0}: system={1} user={2} password={3} comment={4} history={5}",
                    name, item.System, item.User, item.GetPassword(), item.Comment,
                    string.Join(",", item.PasswordHistory));
            }
            foreach (RegistryStoreNode node in store.RootNode.Nodes)
            {
                Console.WriteLine("folder: " + node.Text);
            }
        }
    }
}
