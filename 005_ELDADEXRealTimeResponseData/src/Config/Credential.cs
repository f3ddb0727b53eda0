/*
 * Stores a user id and a secret as Base64 text of their DES-encrypted UTF-16 bytes, and that text
 * is what gets serialized. The Decrypted properties convert to and from plain text on each access.
 * The setters of the stored values raise a content change only when the value differs, and a blank
 * plain value is stored as null.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ELDADEXRealTimeResponseData.Config
{
    [Serializable]
    [DataContract]
    public class Credential : DataObject
    {
        #region Data

        private const string key = "CHANGEME";
        /// <summary>
        /// Holds the Base64 cipher text, not the plain id.
        /// </summary>
        private string _id;
        private string _secret;

        #endregion Data

        #region Properties

        [DataMember(Name = "id")]
        [XmlAttribute]
        public string Id
        {
            get { return _id; }
            set
            {
                if (_id == value) return;

                _id = value;
                OnContentChanged(new HasChangedEventArgs(this));
            }
        }

        [XmlIgnore]
        public string DecryptedId
        {
            get
            {
                // The decrypted id is trimmed, while the secret below is returned untrimmed. Text
                // that is not valid Base64, or that does not decrypt, yields null.
                if (Id != null) return DecryptString(Id)?.Trim();
                return null;
            }
            set { Id = EncryptString(value); }
        }

        [DataMember(Name = "secret")]
        [XmlAttribute]
        public string Secret
        {
            get { return _secret; }
            set
            {
                if (_secret == value) return;

                _secret = value;
                OnContentChanged(new HasChangedEventArgs(this));
            }
        }

        [XmlIgnore]
        public string DecryptedSecret
        {
            get
            {
                if (Secret != null) return DecryptString(Secret);
                return null;
            }
            set { Secret = EncryptString(value); }
        }

        [XmlIgnore]
        public bool IsEmpty
        {
            // Tests the stored encrypted Id, so an id that was set from blank plain text counts as
            // empty.
            get { return string.IsNullOrWhiteSpace(Id); }
        }

        #endregion Properties

        #region Constructor/Destructor

        public Credential()
        {
            Clear();
        }

        #endregion Constructor/Destructor

        #region Methods

        /// <summary>  Leert dieses Objekt an. </summary>
        public void Clear()
        {
            Id = null;
            Secret = null;
        }

        public Credential Clone()
        {
            // Copies the encrypted strings unchanged, so the clone decrypts with the same key.
            return new Credential
            {
                Id = this.Id,
                Secret = this.Secret
            };
        }

        public string EncryptString(string value)
        {
            return EncryptString(value, key);
        }

        public string EncryptString(string value, string key)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            try
            {
                MemoryStream _memory = new MemoryStream();
                byte[] _source = Encoding.Unicode.GetBytes(value);
                // The ASCII bytes of key serve as both the DES key and the IV, and DES needs them
                // to be 8 bytes long. Any other length makes the provider throw, and the catch
                // then returns null.
                ICryptoTransform _transform = new DESCryptoServiceProvider() { Key = Encoding.ASCII.GetBytes(key), IV = Encoding.ASCII.GetBytes(key) }.CreateEncryptor();
                CryptoStream _cryptoStream = new CryptoStream(_memory, _transform, CryptoStreamMode.Write);
                _cryptoStream.Write(_source, 0, _source.Length);
                // Closing flushes the final padded block into the memory stream; calling ToArray
                // before this would lose that block.
                _cryptoStream.Close();
                return Convert.ToBase64String(_memory.ToArray());
            }
            catch
            { }
            return null;
        }

        public string DecryptString(string value)
        {
            return DecryptString(value, key);
        }

        public string DecryptString(string value, string key)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            try
            {
                MemoryStream _memory = new MemoryStream();
                byte[] source = Convert.FromBase64String(value);
                ICryptoTransform _transform = new DESCryptoServiceProvider() { Key = Encoding.ASCII.GetBytes(key), IV = Encoding.ASCII.GetBytes(key) }.CreateDecryptor();
                CryptoStream _cryptoStream = new CryptoStream(_memory, _transform, CryptoStreamMode.Write);
                _cryptoStream.Write(source, 0, source.Length);
                _cryptoStream.Close();

                // Decodes as UTF-16 to match the Encoding.Unicode used when encrypting.
                return Encoding.Unicode.GetString(_memory.ToArray());
            }
            catch
            { }
            return null;
        }

        #endregion Methods
    }
}
