/*
 * Describes one mail-handling rule: which events it matches (URL or virus related, all or listed
 * recipients), the action to take, the user and admin target folders, and who is notified and how.
 * Properties raise change events through the DataObject base and persist as XML attributes or
 * elements. Helper properties marked XmlIgnore present the recipient list and notification flags
 * in other shapes. Clear sets the baseline values, ToThis copies another rule through the setters,
 * Clone copies the fields directly, and GetDefaultRule builds the presets that new rules start
 * from.
 */
using QuavaNia;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ELDADEXRealTimeResponseData.Config
{
	[Serializable]
	[DataContract]
	public class Rule : DataObject
	{
		private string _id = null;
		private string _description = null;
		private bool _isActive = false;
		private bool _logOnly = false;
		private bool _urlRelated = false;
		private bool _virusRelated = false;
		private bool _validForAllMailRecipients = false;
		private string[] _mailRecipients = null;
		/// <summary>
		/// Action, MailSettings and Notification start at enum value 0 here and after Clear;
		/// Notification is used as a bit set by NotifyRecipient and NotifyAdministrator.
		/// </summary>
		private Actions _action = 0;
		private MailFlags _mailSettings = 0;
		private Notifications _notification = 0;
		private NotificationTypes _adminNotificationType = NotificationTypes.SingleMailForEveryEvent;
		private string _userFolder = null;
		/// <summary>
		/// No initializer: both well-known folders hold the enum default only until the
		/// constructor's Clear sets them to JunkEmail.
		/// </summary>
		private ExchangeWellKnownFolderName _userWellKnownFolder;
		private string _adminFolder = null;
		private ExchangeWellKnownFolderName _adminWellKnownFolder;
		private string _adminNotificationAddress = null;
		private string _adminMailboxName = null;
		private SearchOptions _searchOption = SearchOptions.BrowseAllFolders;
		private bool _isNewRule = false;

		/// <summary>
		/// True only for a rule built with a non-blank id. Clear resets it, and it is neither
		/// serialized nor carried by Clone or ToThis.
		/// </summary>
		[XmlIgnore]
		public bool IsNewRule { get { return _isNewRule; } }

		/// <summary>
		/// -1 means no index assigned; not persisted, but carried over by Clone and ToThis.
		/// </summary>
		private int _ruleIndex = -1;
		[XmlIgnore]
		public int RuleIndex { get { return _ruleIndex; } set { _ruleIndex = value; } }

		[DataMember(Name = "ruleId")]
		[XmlAttribute]
		public string Id
		{
			get { return _id; }
			// The notifying setters all follow this pattern: compare, raise OnContentChanged, then
			// store, so assigning the same value again raises nothing.
			set { if (_id != value) OnContentChanged(new HasChangedEventArgs(this)); _id = value; }
		}

		[DataMember(Name = "isActive")]
		[XmlAttribute]
		public bool IsActive
		{
			get { return _isActive; }
			set { if (_isActive != value) OnContentChanged(new HasChangedEventArgs(this)); _isActive = value; }
		}

		[DataMember(Name = "description")]
		[XmlAttribute]
		public string Description
		{
			get { return _description; }
			set { if (_description != value) OnContentChanged(new HasChangedEventArgs(this)); _description = value; }
		}

		[DataMember(Name = "logOnly")]
		[XmlAttribute]
		public bool LogOnly
		{
			get { return _logOnly; }
			set { if (_logOnly != value) OnContentChanged(new HasChangedEventArgs(this)); _logOnly = value; }
		}

		[DataMember(Name = "validForAllMailRecipients")]
		[XmlAttribute]
		public bool ValidForAllMailRecipients
		{
			get { return _validForAllMailRecipients; }
			set { if (_validForAllMailRecipients != value) OnContentChanged(new HasChangedEventArgs(this)); _validForAllMailRecipients = value; }
		}

		[DataMember(Name = "mailRecipients")]
		[XmlElement()]
		public string[] MailRecipients
		{
			get { return _mailRecipients; }
			// Arrays compare by reference here, so assigning a new array with the same entries
			// still raises the change event.
			set { if (_mailRecipients != value) OnContentChanged(new HasChangedEventArgs(this)); _mailRecipients = value; }
		}

		[XmlIgnore]
		public string MailRecipientsStream
		{
			get
			{
				// Joins with Environment.NewLine; a null list gives an empty string.
				return MailRecipients != null ? string.Join(Environment.NewLine, MailRecipients) : "";
			}
			// Splits on each character of Environment.NewLine and drops empty entries, so on
			// Windows "a\r\n\r\nb" gives a and b. Lines holding only spaces are kept, and a null
			// value throws NullReferenceException.
			set { MailRecipients = value.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries); }
		}


		[DataMember(Name = "action")]
		[XmlAttribute]
		public Actions Action
		{
			get { return _action; }
			set { if (_action != value) OnContentChanged(new HasChangedEventArgs(this)); _action = value; }
		}

		[DataMember(Name = "mailSettings")]
		[XmlAttribute]
		public MailFlags MailSettings
		{
			get { return _mailSettings; }
			set { if (_mailSettings != value) OnContentChanged(new HasChangedEventArgs(this)); _mailSettings = value; }
		}

		[DataMember(Name = "notification")]
		[XmlAttribute]
		public Notifications Notification
		{
			get { return _notification; }
			set { if (_notification != value) OnContentChanged(new HasChangedEventArgs(this)); _notification = value; }
		}

		[XmlIgnore]
		public bool NotifyRecipient
		{
			get { return (Notification & Notifications.NotifyRecipient) == Notifications.NotifyRecipient; }
			// Sets or clears only its own bit through the Notification setter, so other flags stay
			// and the change event still fires; e.g. with both flags set, NotifyRecipient = false
			// leaves NotifyAdministrator.
			set { if (value) Notification |= Notifications.NotifyRecipient; else Notification &= ~Notifications.NotifyRecipient; }
		}

		[XmlIgnore]
		public bool NotifyAdministrator
		{
			get { return (Notification & Notifications.NotifyAdministrator) == Notifications.NotifyAdministrator; }
			set { if (value) Notification |= Notifications.NotifyAdministrator; else Notification &= ~Notifications.NotifyAdministrator; }
		}

		[DataMember(Name = "adminNotificationType")]
		[XmlAttribute]
		public NotificationTypes AdminNotificationType
		{
			get { return _adminNotificationType; }
			set { if (_adminNotificationType != value) OnContentChanged(new HasChangedEventArgs(this)); _adminNotificationType = value; }
		}

		[XmlIgnore]
		public bool SingleMailForEveryEvent
		{
			get { return AdminNotificationType == NotificationTypes.SingleMailForEveryEvent; }
			// Assigning false does nothing. SingleMailForEveryEvent and DailyDigest act as a pair:
			// only setting one of them to true switches AdminNotificationType.
			set { if (value) AdminNotificationType = NotificationTypes.SingleMailForEveryEvent; }
		}


		[XmlIgnore]
		public bool DailyDigest
		{
			get { return AdminNotificationType == NotificationTypes.DailyDigest; }
			set { if (value) AdminNotificationType = NotificationTypes.DailyDigest; }
		}


		[DataMember(Name = "urlRelated")]
		[XmlAttribute]
		public bool UrlRelated
		{
			get { return _urlRelated; }
			set { if (_urlRelated != value) OnContentChanged(new HasChangedEventArgs(this)); _urlRelated = value; }
		}

		[DataMember(Name = "virusRelated")]
		[XmlAttribute]
		public bool VirusRelated
		{
			get { return _virusRelated; }
			set { if (_virusRelated != value) OnContentChanged(new HasChangedEventArgs(this)); _virusRelated = value; }
		}

		[DataMember(Name = "userFolder")]
		[XmlAttribute]
		public string UserFolder
		{
			get { return _userFolder; }
			set { if (_userFolder != value) OnContentChanged(new HasChangedEventArgs(this)); _userFolder = value; }
		}

		[DataMember(Name = "wellKnownUserFolder")]
		[XmlAttribute]
		public ExchangeWellKnownFolderName UserWellKnownFolder
		{
			get { return _userWellKnownFolder; }
			set { if (_userWellKnownFolder != value) OnContentChanged(new HasChangedEventArgs(this)); _userWellKnownFolder = value; }
		}

		[DataMember(Name = "adminFolder")]
		[XmlAttribute]
		public string AdminFolder
		{
			get { return _adminFolder; }
			set { if (_adminFolder != value) OnContentChanged(new HasChangedEventArgs(this)); _adminFolder = value; }
		}

		[DataMember(Name = "wellKnownAdminFolder")]
		[XmlAttribute]
		public ExchangeWellKnownFolderName AdminWellKnownFolder
		{
			get { return _adminWellKnownFolder; }
			set { if (_adminWellKnownFolder != value) OnContentChanged(new HasChangedEventArgs(this)); _adminWellKnownFolder = value; }
		}

		[DataMember(Name = "adminNotificationAddress")]
		[XmlAttribute]
		public string AdminNotificationAddress
		{
			get { return _adminNotificationAddress; }
			set { if (_adminNotificationAddress != value) OnContentChanged(new HasChangedEventArgs(this)); _adminNotificationAddress = value; }
		}

		[DataMember(Name = "adminMailboxName")]
		[XmlAttribute]
		public string AdminMailboxName
		{
			get { return _adminMailboxName; }
			set { if (_adminMailboxName != value) OnContentChanged(new HasChangedEventArgs(this)); _adminMailboxName = value; }
		}

		[DataMember(Name = "searchOption")]
		[XmlAttribute]
		public SearchOptions SearchOption
		{
			get { return _searchOption; }
			// Unlike most setters this one raises no change event.
			set { _searchOption = value; }
		}

		[XmlIgnore]
		public Rule DefaultRule
		{
			// Builds a new move-to-junk preset on every read; it does not return or alter this
			// rule.
			get { return GetDefaultRule(DefaultRuleTypes.MoveMessagesToRecipientsJunkFolder); }
		}

		public Rule() : this(null) { }
		/// <summary>
		/// A blank id gives just the cleared baseline. Otherwise the chosen preset is copied in,
		/// which leaves HasChanged true from ToThis. The id is then stored through the field,
		/// replacing the preset's Id without another change event. GetDefaultRule calls the
		/// parameterless constructor, which takes the blank path, so there is no recursion.
		/// </summary>
		public Rule(string newRuleId, DefaultRuleTypes defaultRuleType = DefaultRuleTypes.MoveMessagesToRecipientsJunkFolder)
		{
			Clear();
			if (!string.IsNullOrWhiteSpace(newRuleId))
			{
				ToThis(Rule.GetDefaultRule(defaultRuleType));
				_isNewRule = true;
				_id = newRuleId;
			}
		}

		/// <summary>
		/// The field initializers are overridden here, so a new rule starts active, URL and virus
		/// related and valid for all recipients. HasChanged is reset after the setters run, so a
		/// cleared rule counts as unchanged.
		/// </summary>
		public void Clear()
		{
			Id = null;
			IsActive = true;
			Description = null;
			LogOnly = false;
			UrlRelated = true;
			VirusRelated = true;
			ValidForAllMailRecipients = true;
			MailRecipients = null;
			Action = 0;
			MailSettings = 0;
			Notification = 0;
			AdminNotificationType = NotificationTypes.SingleMailForEveryEvent;
			UserFolder = null;
			UserWellKnownFolder = ExchangeWellKnownFolderName.JunkEmail;
			AdminFolder = null;
			AdminWellKnownFolder = ExchangeWellKnownFolderName.JunkEmail;
			AdminNotificationAddress = null;
			AdminMailboxName = null;
			SearchOption = SearchOptions.BrowseAllFolders;
			_isNewRule = false;
			HasChanged = false;
			RuleIndex = -1;
		}

		/// <summary>
		/// Copies fields directly, bypassing the setters, and ends with HasChanged false and
		/// IsNewRule false. MailRecipients is the same array instance in both rules, so editing its
		/// entries affects the source too.
		/// </summary>
		public Rule Clone()
		{
			Rule retVal = new Rule();
			retVal.Clear();
			retVal._id = _id;
			retVal._isActive = _isActive;
			retVal._description = _description;
			retVal._logOnly = _logOnly;
			retVal._urlRelated = _urlRelated;
			retVal._virusRelated = _virusRelated;
			retVal._validForAllMailRecipients = _validForAllMailRecipients;
			retVal._mailRecipients = _mailRecipients;
			retVal._action = _action;
			retVal._mailSettings = _mailSettings;
			retVal._notification = _notification;
			retVal._adminNotificationType = _adminNotificationType;
			retVal._userFolder = _userFolder;
			retVal._userWellKnownFolder = _userWellKnownFolder;
			retVal._adminFolder = _adminFolder;
			retVal._adminWellKnownFolder = _adminWellKnownFolder;
			retVal._adminNotificationAddress = _adminNotificationAddress;
			retVal._adminMailboxName = _adminMailboxName;
			retVal._searchOption = _searchOption;
			retVal.HasChanged = false;
			retVal.RuleIndex = _ruleIndex;
			return retVal;
		}

		/// <summary>
		/// Clears first, so a null source leaves the baseline with HasChanged false. Otherwise the
		/// values pass through the setters and HasChanged ends true. MailRecipients is shared by
		/// reference, as in Clone.
		/// </summary>
		public void ToThis(Rule rule)
		{
			Clear();
			if (rule == null) return;
			Id = rule.Id;
			IsActive = rule.IsActive;
			Description = rule.Description;
			LogOnly = rule.LogOnly;
			UrlRelated = rule.UrlRelated;
			VirusRelated = rule.VirusRelated;
			ValidForAllMailRecipients = rule.ValidForAllMailRecipients;
			MailRecipients = rule.MailRecipients;
			Action = rule.Action;
			MailSettings = rule.MailSettings;
			Notification = rule.Notification;
			AdminNotificationType = rule.AdminNotificationType;
			UserFolder = rule.UserFolder;
			UserWellKnownFolder = rule.UserWellKnownFolder;
			AdminFolder = rule.AdminFolder;
			AdminWellKnownFolder = rule.AdminWellKnownFolder;
			AdminNotificationAddress = rule.AdminNotificationAddress;
			AdminMailboxName = rule.AdminMailboxName;
			SearchOption = rule.SearchOption;
			HasChanged = true;
			RuleIndex = rule.RuleIndex;
		}

		/// <summary>
		/// The presets differ only in action, move target, description and Id. An unrecognized type
		/// returns the cleared baseline with Action 0 and Notification 0. The Id is a fixed text,
		/// so every preset of one type shares the same Id.
		/// </summary>
		public static Rule GetDefaultRule(DefaultRuleTypes defaultRuleType = DefaultRuleTypes.MoveMessagesToRecipientsJunkFolder)
		{
			Rule rule = new Rule();
			switch (defaultRuleType)
			{
				case DefaultRuleTypes.MoveMessagesToRecipientsJunkFolder:
					rule.Action = Actions.MoveToWellKnownFolder;
					rule.UserWellKnownFolder = ExchangeWellKnownFolderName.JunkEmail;
					rule.IsActive = true;
					rule.AdminNotificationType = NotificationTypes.SingleMailForEveryEvent;
					rule.Description = "Move all infected emails to the recipient's Junk folder.";
					rule.Id = "Move all messages";
					rule.LogOnly = false;
					rule.MailRecipients = Array.Empty<string>();
					rule.ValidForAllMailRecipients = true;
					rule.Notification = Notifications.NotifyRecipient;
					rule.UrlRelated = true;
					rule.VirusRelated = true;
					rule.SearchOption = SearchOptions.BrowseAllFolders;
					break;
				case DefaultRuleTypes.DeleteMessages:
					rule.Action = Actions.Delete;
					rule.IsActive = true;
					rule.AdminNotificationType = NotificationTypes.SingleMailForEveryEvent;
					rule.Description = "Delete all infected emails.";
					rule.Id = "Delete all messages";
					rule.LogOnly = false;
					rule.MailRecipients = Array.Empty<string>();
					rule.ValidForAllMailRecipients = true;
					rule.Notification = Notifications.NotifyRecipient;
					rule.UrlRelated = true;
					rule.VirusRelated = true;
					rule.SearchOption = SearchOptions.BrowseAllFolders;
					break;
			}
			return rule;
		}
	}
}
