/*
 * Holds the proxy settings of a server connection: bypass list, proxy URL and port, credential, a
 * local-address bypass flag and the usage mode. Clear supplies the defaults, Clone makes a copy
 * with its own credential, and IsEqual compares two settings field by field.
 */
using QuavaNia;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ELDADEXRealTimeResponseData.Config
{
	[Serializable]
	[DataContract]
	public class ProxySettings : DataObject
	{
		private string _skipAddresses = null;
		private string _url = null;
		private int _port = 0;
		private Credential _credential = null;
		private bool _skipProxyOnLocalAddresses = false;
		private ProxyUsage _useProxy = ProxyUsage.NoProxy;

		[DataMember(Name = "skipAddresses")]
		[XmlAttribute]
		public string SkipAddresses
		{
			get { return _skipAddresses; }
			// The change event fires only when the value differs and before the field is assigned;
			// the SkipProxyOnLocalAddresses and UseProxy setters raise no event.
			set { if (_skipAddresses != value) OnContentChanged(new HasChangedEventArgs(this)); _skipAddresses = value; }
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

		[DataMember(Name = "skipProxyOnLocalAddresses")]
		[XmlAttribute]
		public bool SkipProxyOnLocalAddresses
		{
			get { return _skipProxyOnLocalAddresses; }
			set { _skipProxyOnLocalAddresses = value; }
		}

		[DataMember(Name = "useProxy")]
		[XmlAttribute]
		public ProxyUsage UseProxy
		{
			get { return _useProxy; }
			set { _useProxy = value; }
		}

		public ProxySettings()
		{
			Clear();
		}

		public void Clear()
		{
			SkipAddresses = null;
			Url = null;
			Port = 0;
			// Clear gives a new empty Credential instead of null, so a freshly built instance
			// always has one.
			Credential = new Credential();
			SkipProxyOnLocalAddresses = false;
			UseProxy = ProxyUsage.NoProxy;
		}

		public ProxySettings Clone()
		{
			ProxySettings retVal = new ProxySettings();
			retVal.SkipAddresses = SkipAddresses;
			retVal.Url = Url;
			retVal.Port = Port;
			retVal.SkipProxyOnLocalAddresses = SkipProxyOnLocalAddresses;
			retVal.UseProxy = UseProxy;
			// With a null source credential the copy keeps the empty Credential from its
			// constructor, so IsEqual between the two then returns false.
			if (Credential != null) retVal.Credential = Credential.Clone();
			return retVal;
		}
		public bool IsEqual(ProxySettings data)
		{
			if (data == null) return false;
			if (SkipAddresses != data.SkipAddresses ||
				 Url != data.Url ||
				 Port != data.Port ||
				 SkipProxyOnLocalAddresses != data.SkipProxyOnLocalAddresses ||
				 UseProxy != data.UseProxy) return false;
			// Credential must be null on both sides or on neither; two null credentials are equal.
			if ( Credential == null && data.Credential != null || Credential != null && data.Credential == null) return false;
			// Credentials are compared by Id and Secret only.
			if (Credential?.Id != data.Credential?.Id || Credential?.Secret != data.Credential?.Secret ) return false;
			return true;
		}
	}
}
