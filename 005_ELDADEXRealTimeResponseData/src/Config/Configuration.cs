/*
 * Holds the settings that are serialized both as a data contract and as XML, and answers questions
 * against them. Events are matched to rules in GetMatchingRules, first by threat type and then by
 * recipient through IsMatchingRecipient. GetFirstMatchingRule and GetLastMatchingRule take the two
 * ends of that result, so the order of Rules decides which rule wins. CheckRuleId tests or
 * generates rule ids against the same array. GetProxy reads proxy settings from DravotecWebService
 * or from the first entry of ExchangeServers via GetProxySettings, then builds a WebProxy whose
 * credentials come from the decrypted Credential.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Data;

using QuavaNia;

namespace ELDADEXRealTimeResponseData.Config
{
    [Serializable]
    [DataContract]
    public class Configuration : BaseObject
    {
        #region Data

        private ServerConnection _dravotecWebService;
        /// <summary>
        /// ExchangeServer reads and writes element 0 of this array, and the MicrosoftProxy lookup
        /// goes through that element.
        /// </summary>
        private ExchangeConnection[] _exchangeServers;
        private Rule[] _rules;
        private LogLevel _applicationLogLevel;
        private LogLevel _windowsEventLogLevel;
        private int _logRetentionTime;
        private int _dataRetentionTime;
        private string _notificationMailAddress;
        private string _notificationSenderMailAddress;
        private int _digestDebugging;
        private EmailValidationLevel _emailValidation;
        private int _orphanedFileCheckInterval;

        #endregion Data

        #region Properties

        [DataMember(Name = "dravotecWebService")]
        [XmlElement]
        public ServerConnection DravotecWebService
        {
            get { return _dravotecWebService; }
            set { _dravotecWebService = value; }
        }

        [DataMember(Name = "exchangeServers")]
        [XmlArray]
        public ExchangeConnection[] ExchangeServers
        {
            get { return _exchangeServers; }
            set { _exchangeServers = value; }
        }

        [XmlIgnore]
        public ExchangeConnection ExchangeServer
        {
            // When no connection is configured, the getter returns a new, unattached
            // ExchangeConnection, so changes made to that instance are not kept in the
            // configuration.
            get
            {
                if (ExchangeServers != null && ExchangeServers.Length > 0)
                    return ExchangeServers[0];

                return new ExchangeConnection();
            }
            set
            {
                // Creates a one-element array when none exists, so that index 0 can be assigned.
                if (ExchangeServers == null) ExchangeServers = new ExchangeConnection[] { new ExchangeConnection() };
                ExchangeServers[0] = value;
            }
        }

        [DataMember(Name = "rules")]
        [XmlArray]
        public Rule[] Rules
        {
            get { return _rules; }
            set { _rules = value; }
        }

        [XmlIgnore]
        public int TotalNumberOfRules
        {
            get
            {
                if (Rules == null) return 0;
                return Rules.Length;
            }
        }

        [XmlIgnore]
        public int NumberOfActivatedRules
        {
            get
            {
                // Counts the rules with IsActive set; a null Rules array is replaced by an empty
                // one and counts as zero.
                Rule[] _hold = System.Array.FindAll<Rule>(Rules ?? new Rule[0], delegate(Rule _rule) { return _rule.IsActive; });
                if (_hold == null) return 0;
                return _hold.Length;
            }
        }

        [DataMember(Name = "applicationLogLevel")]
        [XmlAttribute]
        public LogLevel ApplicationLogLevel
        {
            get { return _applicationLogLevel; }
            set { _applicationLogLevel = value; }
        }

        [DataMember(Name = "windowsEventLogLevel")]
        [XmlAttribute]
        public LogLevel WindowsEventLogLevel
        {
            get { return _windowsEventLogLevel; }
            set { _windowsEventLogLevel = value; }
        }

        [DataMember(Name = "logRetentionTime")]
        [XmlAttribute]
        public int LogRetentionTime
        {
            get { return _logRetentionTime; }
            set { _logRetentionTime = value; }
        }

        [DataMember(Name = "dataRetentionTime")]
        [XmlAttribute]
        public int DataRetentionTime
        {
            get { return _dataRetentionTime; }
            set { _dataRetentionTime = value; }
        }

        [DataMember(Name = "notificationMailAddress")]
        [XmlAttribute]
        public string NotificationMailAddress
        {
            get { return _notificationMailAddress; }
            set { _notificationMailAddress = value; }
        }

        /// <summary>  Gets or sets the notification sender mail address. </summary>
        /// <value>  The notification sender mail address. </value>
        [DataMember(Name = "notificationSenderMailAddress")]
        [XmlAttribute]
        public string NotificationSenderMailAddress
        {
            get { return _notificationSenderMailAddress; }
            set { _notificationSenderMailAddress = value; }
        }

        /// <summary>  Gets or sets the digest debugging. </summary>
        /// <value>  The digest debugging. </value>
        [DataMember(Name = "digestDebugging")]
        [XmlAttribute]
        public int DigestDebugging
        {
            get { return _digestDebugging; }
            set { _digestDebugging = value; }
        }

        /// <summary>  Gets or sets the email validation. </summary>
        /// <value>  The email validation. </value>
        [DataMember(Name = "emailValidation")]
        [XmlAttribute]
        public EmailValidationLevel EmailValidation
        { 
            get { return EmailValidationLevel.Strict; } 
            set { _emailValidation = EmailValidationLevel.Strict; } 
        }

        /// <summary>  Gets value of the interval in seconds between the checks if orphaned files exists. </summary>
        /// <value>  Sets value of the interval in seconds between the checks if orphaned files exists.. </value>
        [DataMember(Name = "orphanedFileCheckInterval")]
        [XmlAttribute]
        public int OrphanedFileCheckInterval
        {
            get { return _orphanedFileCheckInterval; }
            set { _orphanedFileCheckInterval = value; }
        }
        #endregion Properties

        #region Constructor/Destructor

        /// <summary>  Initialisiert eine neue Instanz der Configuration-Klasse. </summary>
        public Configuration()
        {
            // Clear sets the starting state: Information and Warning log levels, no servers and no
            // rules.
            Clear();
        }

        #endregion Constructor/Destructor

        #region Methods

        /// <summary>  Leert dieses Objekt an. </summary>
        public void Clear()
        {
            this.DravotecWebService = null;
            this.ExchangeServers = null;
            this.Rules = null;
            this.ApplicationLogLevel = LogLevel.Information;
            this.WindowsEventLogLevel = LogLevel.Warning;
            this.LogRetentionTime = 0;
            this.DataRetentionTime = 0;
            this.NotificationMailAddress = null;
            this.EmailValidation = EmailValidationLevel.Off;
        }

        /// <summary>
        /// Returns the active rules whose type flag fits the event's threat type (UrlRelated for
        /// URL, VirusRelated for VIRUS) and whose recipients include the event's recipient, kept in
        /// Rules order. A null event, metadata or threat type makes both comparisons false, so the
        /// result is empty. A null Rules array also gives an empty array, never null.
        /// </summary>
        public Rule[] GetMatchingRules(ELDADEXEvent data)
        {
            return Array.FindAll<Rule>(this.Rules ?? new Rule[0], delegate(Rule _rule)
              {
                  if (_rule.IsActive && ((_rule.UrlRelated && data?.MetaData?.InternalThreatType == ELDADEXMetaData.ThreatTypes.URL) || (_rule.VirusRelated && data?.MetaData?.InternalThreatType == ELDADEXMetaData.ThreatTypes.VIRUS)))
                      return IsMatchingRecipient(data?.Recipient, _rule);
                  return false;
              });
        }

        /// <summary>
        /// Gives the first matching rule in Rules order, or null when none matches;
        /// GetLastMatchingRule below gives the last one the same way.
        /// </summary>
        public Rule GetFirstMatchingRule(ELDADEXEvent data)
        {
            Rule _result = null;
            Rule[] _hold = GetMatchingRules(data);
            if (_hold != null && _hold.Length > 0) _result = _hold[0];
            return _result;
        }

        public Rule GetLastMatchingRule(ELDADEXEvent data)
        {
            Rule _result = null;
            Rule[] _hold = GetMatchingRules(data);
            if (_hold != null && _hold.Length > 0) _result = _hold[_hold.Length - 1];
            return _result;
        }

        /// <summary>
        /// A rule valid for all recipients matches even a null recipient. Otherwise a rule with no
        /// recipient list never matches.
        /// </summary>
        public bool IsMatchingRecipient(string recipient, Rule rule)
        {
            if (rule.ValidForAllMailRecipients) return true;

            if (rule.MailRecipients == null || rule.MailRecipients.Length < 1) return false;

            if (recipient == null) return false;

            for (int _i = 0; _i < rule.MailRecipients.Length; _i++)
            {
                // Entries and the recipient are both compared trimmed and lower-cased, and blank
                // entries are skipped.
                string _entry = rule.MailRecipients[_i].Trim().ToLower();
                if (!string.IsNullOrWhiteSpace(_entry))
                {
                    if ((_entry.StartsWith("@") && recipient.Trim().ToLower().EndsWith(_entry)) || _entry == recipient.Trim().ToLower()) return true;
                }
            }
            return false;
        }

        public string CheckRuleId(string value)
        {
            return CheckRuleId(value, false);
        }

        public string CheckRuleId(string value, bool addCounter)
        {
            return CheckRuleId(value, addCounter, -1);
        }

        public string CheckRuleId(string value, int excludeIndex)
        {
            return CheckRuleId(value, false, excludeIndex);
        }

        /// <summary>
        /// With addCounter, returns value if no rule id equals it (trimmed, case-sensitive);
        /// otherwise it appends a counter until the id is free, so with ids 'Rule' and 'Rule 1'
        /// present, 'Rule' yields 'Rule 2'. Without addCounter, returns value when another rule
        /// already has this id (trimmed, case-insensitive) and null when the id is free. That check
        /// skips the rule whose RuleIndex equals a non-negative excludeIndex. Counter mode ignores
        /// excludeIndex.
        /// </summary>
        public string CheckRuleId(string value, bool addCounter, int excludeIndex)
        {
            string _result = value;

            if (addCounter)
            {
                int _i = 0;
                while (Array.Find<Rule>(this.Rules ?? new Rule[0], delegate(Rule _rule)
                  {
                      return _rule.Id.Trim() == _result.Trim();
                  }) != null)
                {
                    _i++;
                    if (_i > 0) _result = string.Format("{0} {1}", value, _i);
                }
            }
            else
            {
                if (Array.Find<Rule>(this.Rules ?? new Rule[0], delegate(Rule _rule)
                {
                    return _rule.Id.Trim().ToLower() == value.Trim().ToLower() && (excludeIndex < 0 || (excludeIndex != _rule.RuleIndex));
                }) == null)
                    _result = null;
            }
            return _result;
        }

        /// <summary>
        /// Whenever no usable proxy results, settings is set to null along with the return value,
        /// so settings is non-null exactly when a proxy is returned.
        /// </summary>
        public System.Net.WebProxy GetProxy(ProxyType proxyType, out ProxySettings settings)
        {
            settings = GetProxySettings(proxyType);

            // A MicrosoftProxy setting of UseTheOtherProxySettings takes the DravotecProxy
            // settings instead. This fallback is a single step and works only in this direction.
            if (settings != null && proxyType == ProxyType.MicrosoftProxy && settings.UseProxy == ProxyUsage.UseTheOtherProxySettings)
                settings = GetProxySettings(ProxyType.DravotecProxy);

            if (settings == null || settings.UseProxy == ProxyUsage.NoProxy)
            {
                settings = null;
                return null;
            }

            // A blank Url, or a port outside 1 to 65535, is treated like no proxy instead of being
            // passed to WebProxy.
            if (string.IsNullOrWhiteSpace(settings.Url) || settings.Port <= 0 || settings.Port > 65535)
            {
                settings = null;
                return null;
            }

            System.Net.WebProxy _result = new System.Net.WebProxy(settings.Url, settings.Port);
            _result.BypassProxyOnLocal = settings.SkipProxyOnLocalAddresses;
            // SkipAddresses is a semicolon-separated list with empty parts dropped, so 'a;;b;'
            // gives two bypass entries.
            if (!string.IsNullOrWhiteSpace(settings.SkipAddresses))
                _result.BypassList = settings.SkipAddresses.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Null when the proxy has no credential or the credential's Id is blank.
            _result.Credentials = GetCredential(settings);

            return _result;
        }

        public ProxySettings GetProxySettings(ProxyType proxyType)
        {
            switch (proxyType)
            {
                case ProxyType.DravotecProxy:
                    if (this.DravotecWebService != null && this.DravotecWebService.Proxy != null)
                        return this.DravotecWebService.Proxy;
                    break;

                case ProxyType.MicrosoftProxy:
                    // Reads the Proxy of element 0 of ExchangeServers, or of a fresh connection
                    // when none is configured.
                    if (this.ExchangeServer != null && this.ExchangeServer.Proxy != null)
                        return this.ExchangeServer.Proxy;
                    break;
            }
            return null;
        }

        public static System.Net.NetworkCredential GetCredential(ProxySettings settings)
        {
            if (settings == null) return null;
            return GetCredential(settings.Credential);
        }

        /// <summary>
        /// Decrypts Id and Secret through Credential; a credential whose stored Id is blank yields
        /// null.
        /// </summary>
        public static System.Net.NetworkCredential GetCredential(Credential credential)
        {
            if (credential == null || credential.IsEmpty) return null;
            return new System.Net.NetworkCredential(credential.DecryptedId, credential.DecryptedSecret);
        }

        #endregion Methods
    }
}
