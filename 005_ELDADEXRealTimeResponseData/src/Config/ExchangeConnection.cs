/*
 * Extends the base server connection with an Exchange version, a page size and a tenant, and each
 * of these raises a content change only when its value actually changes. Clear resets the
 * inherited fields before applying this class's defaults, and Clone copies the values of both
 * levels, giving the copy its own Credential.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace ELDADEXRealTimeResponseData.Config
{
    [Serializable]
    [DataContract]
    public class ExchangeConnection : ServerConnection
    {
        #region Data

        private ExchangeVersion _version;
        private int _pageSize;
        private string _tenant;

        #endregion Data

        #region Properties

        [DataMember(Name = "version")]
        [XmlAttribute]
        public ExchangeVersion Version
        {
            get { return _version; }
            set
            {
                if (_version != value)
                {
                    OnContentChanged(new HasChangedEventArgs(this));
                    _version = value;
                }
            }
        }

        [DataMember(Name = "pageSize")]
        [XmlAttribute]
        public int PageSize
        {
            get { return _pageSize; }
            set
            {
                if (_pageSize != value)
                {
                    OnContentChanged(new HasChangedEventArgs(this));
                    _pageSize = value;
                }
            }
        }

        [DataMember(Name = "tenant")]
        [XmlAttribute]
        public string Tenant
        {
            get { return _tenant; }
            set
            {
                if (_tenant != value)
                {
                    OnContentChanged(new HasChangedEventArgs(this));
                    _tenant = value;
                }
            }
        }

        #endregion Properties

        #region Constructor/Destructor

        public ExchangeConnection()
        {
            Clear();
        }

        #endregion Constructor/Destructor

        #region Methods

        /// <summary>
        /// After base.Clear, the defaults are Exchange2007_SP1, a page size of 0 and an empty
        /// tenant rather than null.
        /// </summary>
        public void Clear()
        {
            base.Clear();
            Version = ExchangeVersion.Exchange2007_SP1;
            PageSize = 0;
            Tenant = "";
        }

        /// <summary>
        /// The Credential is cloned, so changing it on the copy leaves the original untouched; the
        /// other members are copied as they are.
        /// </summary>
        public ExchangeConnection Clone()
        {
            return new ExchangeConnection
            {
                Version = this.Version,
                PageSize = this.PageSize,
                Tenant = this.Tenant,
                Key = this.Key,
                Url = this.Url,
                Port = this.Port,
                Credential = this.Credential.Clone(),
                SendBufferSize = this.SendBufferSize,
                ReceiveBufferSize = this.ReceiveBufferSize
            };
        }

        #endregion Methods
    } 
}
