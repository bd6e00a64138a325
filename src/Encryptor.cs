using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

namespace PasswordClipper
{
    /// <summary>
    /// Turns the fields of an entry into the bytes stored in its registry value, and back.
    /// </summary>
    public interface IEncryptor
    {
        /// <summary>
        /// When set, each entry keeps (date, password) pairs after its four fields.
        /// </summary>
        bool KeepHistory { get; }

        /// <summary>
        /// The stored fields in order; their defaults fill an entry that is missing or unreadable.
        /// </summary>
        Field[] Fields { get; }

        byte[] Encrypt(object[] data);

        /// <summary>
        /// Throws on null or bad bytes.
        /// </summary>
        object[] Decrypt(byte[] data);
    }

    /// <summary>
    /// One stored field of an entry.
    /// </summary>
    public class Field
    {
        private object m_defaultvalue;

        public Field(object defaultValue)
        {
            m_defaultvalue = defaultValue;
        }

        public object DefaultValue
        {
            get
            {
                return m_defaultvalue;
            }
        }
    }

    /// <summary>
    /// Serializes the fields with BinaryFormatter and protects the bytes for the current user with
    /// ProtectedData; the fields are system, user, password and comment, each empty by default.
    /// </summary>
    public class ProtectedDataEncryptor : IEncryptor
    {
        private bool m_keephistory;
        private Field[] m_fields = { new Field(""), new Field(""), new Field(""), new Field("") };

        public ProtectedDataEncryptor(bool keepHistory)
        {
            m_keephistory = keepHistory;
        }

        public bool KeepHistory
        {
            get
            {
                return m_keephistory;
            }
        }

        public Field[] Fields
        {
            get
            {
                return m_fields;
            }
        }

        public byte[] Encrypt(object[] data)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, data);
            return ProtectedData.Protect(stream.ToArray(), null, DataProtectionScope.CurrentUser);
        }

        public object[] Decrypt(byte[] data)
        {
            byte[] plain = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            return (object[])new BinaryFormatter().Deserialize(new MemoryStream(plain));
        }
    }
}
