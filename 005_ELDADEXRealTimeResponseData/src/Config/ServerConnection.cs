/*
 * Holds the settings for one remote server connection: key, URL, port, credential, send and
 * receive buffer sizes, an optional proxy and a certificate validation switch. Key, Url, Port and
 * Credential raise change events when their value differs; the other setters just store. Clear
 * resets to empty values and Clone copies them.
 */
using QuavaNia;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ELDADEXRealTimeResponseData.Config
{
	[Serializable]
	[DataContract]
	public class ServerConnection : DataObject
	{
		private string _key = null;
		private string _url = null;
		private int _port = 0;
		private Credential _credential = null;
		private int _sendBufferSize = 0;
		private int _receiveBufferSize = 0;
		private ProxySettings _proxy = null;
		private bool _disableCertificateValidation = false;

		[DataMember(Name = "key")]
		[XmlAttribute]
		public string Key
		{
			get { return _key; }
			set { if (_key != value) OnContentChanged(new HasChangedEventArgs(this)); _key = value; }
		}

		[DataMember(Name = "url")]
		[XmlAttribute]
		public string Url
		{
			get { return _url; }
			set { if (_url != value) OnContentChanged(new HasChangedEventArgs(this)); _url = value; }
		}

		[DataMember(Name = "port")]
		[XmlAttribute]
		public int Port
		{
			get { return _port; }
			set { if (_port != value) OnContentChanged(new HasChangedEventArgs(this)); _port = value; }
		}

		[DataMember(Name = "credential")]
		[XmlElement()]
		public Credential Credential
		{
			get { return _credential; }
			set { if (_credential != value) OnContentChanged(new HasChangedEventArgs(this)); _credential = value; }
		}

		[DataMember(Name = "sendBufferSize")]
		[XmlAttribute()]
		public int SendBufferSize
		{
			get { return _sendBufferSize; }
			set { _sendBufferSize = value; }
		}

		[DataMember(Name = "receiveBufferSize")]
		[XmlAttribute()]
		public int ReceiveBufferSize
		{
			get { return _receiveBufferSize; }
			set { _receiveBufferSize = value; }
		}

		[DataMember(Name = "proxy")]
		[XmlElement()]
		public ProxySettings Proxy
		{
			get { return _proxy; }
			set { _proxy = value; }
		}

		[DataMember(Name = "disableCertificateValidation")]
		[XmlElement]
		public bool DisableCertificateValidation
		{
			get { return _disableCertificateValidation; }
			set { _disableCertificateValidation = value; }
		}

		public ServerConnection()
		{
			Clear();
		}

		public void Clear()
		{
			Key = null;
			Url = null;
			Port = 0;
			// Unlike ProxySettings.Clear, the credential and proxy are reset to null, so a new
			// connection has neither until one is assigned.
			Credential = null;
			SendBufferSize = 0;
			ReceiveBufferSize = 0;
			Proxy = null;
		}

		public ServerConnection Clone()
		{
			ServerConnection retVal = new ServerConnection();
			retVal.Key = Key;
			retVal.Url = Url;
			retVal.Port = Port;
			retVal.SendBufferSize = SendBufferSize;
			retVal.ReceiveBufferSize = ReceiveBufferSize;
			// Each non-null credential or proxy is replaced by its own Clone() result; a null one
			// stays null from the copy's constructor.
			if (Credential != null) retVal.Credential = Credential.Clone();
			if (Proxy != null) retVal.Proxy = Proxy.Clone();
			return retVal;
		}
	}
}
