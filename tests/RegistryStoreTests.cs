/*
 * Runs RegistryStore, its nodes and its items against the real current-user registry with xUnit,
 * one fact per job. Each test instance gets its own key name from a GUID, and Open builds a
 * writable store over that key with a ProtectedDataEncryptor. Dispose deletes the whole tree
 * afterwards, so no test sees another test's data. Many facts reopen the store or read raw
 * registry values, which shows that changes reached the registry and not only the in-memory
 * objects.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace PasswordClipper.Tests
{
    /// <summary>
    /// One test a job of the store, each on a fresh key under HKEY_CURRENT_USER\Software, deleted
    /// afterwards.
    /// </summary>
    public class RegistryStoreTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the name forms one clean key
        /// segment for this instance.
        /// </summary>
        private string m_key = "Software\\RegistryStoreTests" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // The false argument keeps the call from throwing when a test never created the key,
            // so cleanup cannot hide a test's own failure.
            Registry.CurrentUser.DeleteSubKeyTree(m_key, false);
        }

        /// <summary>
        /// The two-argument constructor in the first fact gives a root with a null RegistryKey that
        /// refuses NewItem, so these two true flags are what make the store writable.
        /// </summary>
        private RegistryStore Open(bool keepHistory)
        {
            return new RegistryStore(m_key, new ProtectedDataEncryptor(keepHistory), true, true);
        }

        private static object[] Entry(string system)
        {
            return new object[] { system, "user", "password", "comment" };
        }

        private static string[] Names(RegistryStoreNode node)
        {
            // Lower-casing before sorting keeps the comparisons stable, because registry names are
            // case-insensitive.
            return node.Nodes.Cast<RegistryStoreNode>().Select(n => n.Text.ToLowerInvariant()).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void OpenCreatesKeyAndMirrorsSubkeysReadOnlyOpenIsNotOurs()
        {
            // The nested path checks that missing parent keys are created and that the root's Text
            // is only the last path segment.
            string key = m_key + "\\Outer\\Store";
            IEncryptor encryptor = new ProtectedDataEncryptor(false);
            Assert.Equal("Store", new RegistryStore(key, encryptor, true, true).RootNode.Text);
            // These writes go straight through the registry API, so the second store must find
            // subkeys and values that it did not create.
            Registry.CurrentUser.OpenSubKey(key, true).CreateSubKey("a\\b");
            Registry.CurrentUser.OpenSubKey(key, true).SetValue("1", encryptor.Encrypt(Entry("s")));

            RegistryStoreNode root = new RegistryStore(key, encryptor, true, true).RootNode;
            Assert.Equal(new[] { "a" }, Names(root));
            Assert.Equal(new[] { "b" }, Names((RegistryStoreNode)root.Nodes[0]));
            Assert.Single(root.Data);

            // Opened without the flags, the store exposes no key, returns null from NewItem and
            // shows no data, even though value "1" exists.
            RegistryStoreNode readOnly = new RegistryStore(key, encryptor).RootNode;
            Assert.Null(readOnly.NewItem(Entry("s")));
            Assert.Empty(readOnly.Data);
            Assert.Null(readOnly.RegistryKey);
        }

        [Fact]
        public void NewItemTakesOnePastHighestIntegerName()
        {
            RegistryStoreNode root = Open(false).RootNode;
            root.NewItem(Entry("one"));
            root.NewItem(Entry("two"));
            root.NewItem(Entry("three"));
            // After entries 1, 2 and 3 are made and 2 is removed, the highest integer name is 3.
            // "x9" is not an integer and "99999999999" is beyond int range, so both are skipped
            // and the next entries become 4 and 5.
            root.Item("2").Remove();
            Registry.CurrentUser.OpenSubKey(m_key, true).SetValue("x9", "not an entry");
            Registry.CurrentUser.OpenSubKey(m_key, true).SetValue("99999999999", "too big");

            root.NewItem(Entry("four"));
            // With no arguments, NewItem stores the encryptor's default fields, which are all
            // empty strings.
            RegistryStoreItem blank = root.NewItem();

            RegistryStoreItem four = root.Item("4");
            Assert.Equal(new[] { "four", "user", "password", "comment" },
                new[] { four.System, four.User, four.GetPassword(), four.Comment });
            Assert.Equal(new object[] { "", "", "", "" }, root.Read("5"));
            Assert.Equal("", blank.System);
            // The freed name "2" is not reused.
            Assert.DoesNotContain("2", root.RegistryKey.GetValueNames());
        }

        [Fact]
        public void ItemReadsFieldsMissingOrUnreadableGiveDefaults()
        {
            RegistryStoreNode root = Open(false).RootNode;
            root.NewItem(new object[] { "sys", "usr", "pw", "note" });
            // Three bytes cannot be unprotected, so "2" stands for an unreadable entry and "7" for
            // a missing one; both read as defaults.
            Registry.CurrentUser.OpenSubKey(m_key, true).SetValue("2", new byte[] { 1, 2, 3 });

            RegistryStoreItem item = Open(false).RootNode.Item("1");
            Assert.Equal(new[] { "sys", "usr", "pw", "note" },
                new[] { item.System, item.User, item.GetPassword(), item.Comment });
            foreach (string name in new[] { "2", "7" })
            {
                RegistryStoreItem missing = root.Item(name);
                Assert.Equal(new[] { "", "", "", "" },
                    new[] { missing.System, missing.User, missing.GetPassword(), missing.Comment });
            }
            // A setter on an unreadable entry throws instead of overwriting it, and the raw bytes
            // stay unchanged.
            Assert.Throws<InvalidOperationException>(() => root.Item("2").Comment = "edited");
            Assert.Equal(new byte[] { 1, 2, 3 }, Registry.CurrentUser.OpenSubKey(m_key).GetValue("2"));
        }

        [Fact]
        public void SettingFieldsWritesBackAndKeepsPassword()
        {
            RegistryStoreItem item = Open(false).RootNode.NewItem(Entry("sys"));
            item.System = "new system";
            item.User = "new user";
            item.Comment = "new comment";

            // A fresh store reads the value from the registry, which shows that each setter writes
            // through at once and leaves the password as it was.
            Assert.Equal(new object[] { "new system", "new user", "password", "new comment" },
                Open(false).RootNode.Read("1"));
        }

        [Fact]
        public void SetPasswordRecordsHistoryOnlyOnChange()
        {
            RegistryStoreItem item = Open(true).RootNode.NewItem(Entry("sys"));
            // History pairs are the local short date string followed by the password, and creating
            // an entry records its first password.
            string today = DateTime.Now.ToShortDateString();
            Assert.Equal(new[] { today, "password" }, item.PasswordHistory);

            item.SetPassword("second");
            // Setting the same password again, or editing the comment, adds no pair, so the
            // history ends with exactly two pairs.
            item.SetPassword("second");
            item.Comment = "edited";
            Assert.Equal("second", item.GetPassword());
            Assert.Equal(new[] { today, "password", today, "second" }, item.PasswordHistory);

            // Without history, the stored array holds only the four fields and PasswordHistory is
            // null.
            RegistryStoreItem plain = Open(false).RootNode.NewItem(Entry("sys"));
            plain.SetPassword("changed");
            Assert.Null(plain.PasswordHistory);
            Assert.Equal(new object[] { "sys", "user", "changed", "comment" }, plain.Data);
        }

        [Fact]
        public void DataListsIntegerNamedValuesOnly()
        {
            RegistryStoreNode root = Open(false).RootNode;
            root.NewItem(Entry("one"));
            root.NewItem(Entry("two"));
            // A string value with a non-integer name is not listed, because only integer-named
            // values count as entries.
            Registry.CurrentUser.OpenSubKey(m_key, true).SetValue("name", "other value");

            Assert.Equal(new[] { "one", "two" },
                root.Data.Cast<RegistryStoreItem>().Select(i => i.System).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void RemoveDeletesTheEntry()
        {
            RegistryStoreNode root = Open(false).RootNode;
            root.NewItem(Entry("one"));
            root.NewItem(Entry("two")).Remove();

            Assert.Equal("one", ((RegistryStoreItem)Assert.Single(root.Data)).System);
        }

        [Fact]
        public void CreateSubNodeNumbersNewFolders()
        {
            RegistryStoreNode root = Open(false).RootNode;
            // Names run "New Folder", then "New Folder (n)" counting from 1. Each call also
            // creates a real subkey, and the new node accepts entries.
            string[] made = { root.CreateSubNode().Text, root.CreateSubNode().Text, root.CreateSubNode().Text };

            Assert.Equal(new[] { "New Folder", "New Folder (1)", "New Folder (2)" }, made);
            Assert.Equal(3, root.Nodes.Count);
            Assert.Equal(3, root.RegistryKey.GetSubKeyNames().Length);
            Assert.NotNull(((RegistryStoreNode)root.Nodes[2]).NewItem(Entry("inside")));
        }

        [Fact]
        public void RenameMovesTheFolder()
        {
            RegistryStoreNode root = Open(false).RootNode;
            RegistryStoreNode folder = root.CreateSubNode();
            folder.NewItem(Entry("kept"));
            folder.CreateSubNode();

            // Rename moves the key together with its values and subkeys and returns the new name.
            // The same node object still reads the contents afterwards.
            Assert.Equal("Renamed", folder.Rename("Renamed"));
            Assert.Equal(new[] { "renamed" }, Names(Open(false).RootNode));
            Assert.Equal("kept", ((RegistryStoreItem)Assert.Single(folder.Data)).System);
            Assert.Single(folder.Nodes);
        }

        [Fact]
        public void RenameToSameCancelledOrRefusedNameKeepsTheFolder()
        {
            RegistryStoreNode folder = Open(false).RootNode.CreateSubNode();
            folder.NewItem(Entry("kept"));

            // A name equal in any case, null, or 300 characters all return the old name. The
            // registry limits key names to 255 characters, so the long name is refused.
            foreach (string name in new[] { "New Folder", "NEW FOLDER", null, new string('x', 300) })
            {
                Assert.Equal("New Folder", folder.Rename(name));
            }
            RegistryStoreNode reopened = (RegistryStoreNode)Assert.Single(Open(false).RootNode.Nodes);
            Assert.Equal("kept", ((RegistryStoreItem)Assert.Single(reopened.Data)).System);
        }

        [Fact]
        public void DeleteSubKeyTreeRemovesFolderAndRefreshes()
        {
            RegistryStoreNode root = Open(false).RootNode;
            RegistryStoreNode folder = root.CreateSubNode();
            folder.CreateSubNode();
            folder.NewItem(Entry("gone"));
            root.CreateSubNode();

            // Deleting by name removes the folder with its subfolder and entry, and the root's
            // Nodes reflect this without reopening.
            root.DeleteSubKeyTree("New Folder");

            Assert.Equal(new[] { "new folder (1)" }, Names(root));
            Assert.Null(root.RegistryKey.OpenSubKey("New Folder"));
        }

        [Fact]
        public void ValueIsEncryptedBinary()
        {
            Open(true).RootNode.NewItem(new object[] { "plainsystem", "plainuser", "plainpassword", "plaincomment" });
            object value = Registry.CurrentUser.OpenSubKey(m_key).GetValue("1");

            Assert.Equal(RegistryValueKind.Binary, Registry.CurrentUser.OpenSubKey(m_key).GetValueKind("1"));
            // Decoding the bytes as both UTF-8 and UTF-16 would catch plain text in either
            // encoding. Finding no "plain" in either shows the value is protected, while a
            // reopened store still decrypts it.
            string raw = Encoding.UTF8.GetString((byte[])value) + Encoding.Unicode.GetString((byte[])value);
            Assert.DoesNotContain("plain", raw);
            Assert.Equal("plainpassword", Open(true).RootNode.Item("1").GetPassword());
        }
    }
}
