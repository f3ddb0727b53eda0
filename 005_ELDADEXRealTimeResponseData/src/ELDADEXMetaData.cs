/*
 * Describes the threat attached to an event: a hash function name, a checksum, details and a
 * threat type. The threat type is kept as an enum but serialized by name through the ThreatType
 * string property. InternalThreatType exposes the enum itself for code such as rule matching. Both
 * properties set the same field and raise a content change only on an actual change.
 */
using System;

using System.Runtime.Serialization;
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData
{
    [DataContract]
    public class ELDADEXMetaData : DataObject
    {
        #region Data

        private string _hashFunction;
        private ThreatTypes _threatType;
        private string _checksum;
        private string _details;

        #endregion Data

        #region Nested types

        /// <summary>
        /// 0 is used to mean that no threat type is set.
        /// </summary>
        public enum ThreatTypes
        {
            URL = 0x0001,
            VIRUS = 0x0002
        }

        #endregion Nested types

        #region Properties

        [DataMember(Name = "hashFunction")]
        public string HashFunction
        {
            get { return _hashFunction; }
            set
            {
                if (_hashFunction != value) OnContentChanged(new HasChangedEventArgs(this));
                _hashFunction = value;
            }
        }

        [DataMember(Name = "threatType")]
        public string ThreatType
        {
            get
            {
                // An unset value (0) becomes an empty string, so it serializes as blank rather
                // than '0'.
                if (_threatType != 0)
                    return _threatType.ToString();

                return "";
            }
            set
            {
                ThreatTypes _old = this._threatType;

                // Null or blank text resets the type to 0. Any other text goes to Enum.Parse,
                // which is case-sensitive here and throws ArgumentException for an unknown name
                // such as 'url'.
                if (string.IsNullOrWhiteSpace(value))
                    this._threatType = 0;
                else
                    this._threatType = (ThreatTypes)Enum.Parse(typeof(ThreatTypes), value);

                // The change check compares the old and new enum values, so setting 'URL' twice
                // raises only one change.
                if (_old != this._threatType) OnContentChanged(new HasChangedEventArgs(this));
            }
        }

        /// <summary>
        /// Has no DataMember attribute, so the threat type is persisted only through ThreatType.
        /// </summary>
        public ThreatTypes InternalThreatType
        {
            get { return _threatType; }
            set
            {
                if (_threatType != value) OnContentChanged(new HasChangedEventArgs(this));
                _threatType = value;
            }
        }

        [DataMember(Name = "checksum")]
        public string Checksum
        {
            get { return _checksum; }
            set
            {
                if (_checksum != value) OnContentChanged(new HasChangedEventArgs(this));
                _checksum = value;
            }
        }

        [DataMember(Name = "details")]
        public string Details
        {
            get { return _details; }
            set
            {
                if (_details != value) OnContentChanged(new HasChangedEventArgs(this));
                _details = value;
            }
        }

        #endregion Properties

        #region Constructor/Destructor

        public ELDADEXMetaData()
        {
            Clear();
        }

        #endregion Constructor/Destructor

        #region Methods

        public void Clear()
        {
            this.HashFunction = null;
            // Null takes the blank branch of the setter and sets the type to 0.
            this.ThreatType = null;
            this.Checksum = null;
            this.Details = null;
        }

        public ELDADEXMetaData Clone()
        {
            // ThreatType is copied through its string form, which round-trips because the getter
            // emits the enum name.
            return new ELDADEXMetaData
            { 
                  HashFunction = this.HashFunction
                , ThreatType = this.ThreatType
                , Checksum = this.Checksum
                , Details = this.Details
            };
        }

        #endregion Methods
    }
}
