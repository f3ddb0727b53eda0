/*
 * Wraps one Rule for editing: the constructor copies the rule's values into backing fields through
 * the property setters, and SyncBack writes the edited values back onto the same Rule. Every
 * setter skips equal values, recomputes IsDirty by comparing all edited fields against the Rule,
 * and raises a change notification. Validation runs through the IDataErrorInfo indexer, which
 * re-runs every check in Validate on each query and publishes the combined result through
 * HasErrors and ErrorMessage. The view model also subscribes to the settings' Exchange version
 * change and rebuilds its list of offered actions when the version changes.
 */
using ELDADEXRealTimeResponseData.Config;
using QuavaNia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    /// <summary>
    /// Siblings share one collection of view models, so the uniqueness check can see every other
    /// rule being edited at the same time.
    /// </summary>
    public class RuleViewModel : BaseViewModel, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// This has a plain setter with no notification, so the version-change handler raises the
        /// change for it explicitly after rebuilding it.
        /// </summary>
        public List<RuleAction> RuleActions { get; set; }

        public string Id
        {
            get { return id; }
            set
            {
                // Returning early on an equal value keeps Sync and bindings from raising
                // notifications or recomputing IsDirty when nothing changed; every other setter
                // here follows the same pattern.
                if (id == value) return;
                id = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(Id));
            }
        }

        public string Description
        {
            get { return description; }
            set
            {
                if (description == value) return;
                description = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(Description));
            }
        }

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                if (isActive == value) return;
                isActive = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(IsActive));
            }
        }

        public bool LogOnly
        {
            get { return logOnly; }
            set
            {
                if (logOnly == value) return;
                logOnly = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(LogOnly));
            }
        }

        public bool UrlRelated
        {
            get { return urlRelated; }
            set
            {
                if (urlRelated == value) return;
                urlRelated = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(UrlRelated));
            }
        }

        public bool VirusRelated
        {
            get { return virusRelated; }
            set
            {
                if (virusRelated == value) return;
                virusRelated = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(VirusRelated));
            }
        }

        public bool ValidForAllMailRecipients
        {
            get { return validForAllMailRecipients; }
            set
            {
                if (validForAllMailRecipients == value) return;
                validForAllMailRecipients = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(ValidForAllMailRecipients));
            }
        }

        //NOTE: this helper for RadioButtonBoolBinding
        public bool AllRecipients
        {
            get
            {
                return ValidForAllMailRecipients;
            }
            set
            {
                // A radio pair writes false to the button being unchecked, so only the checked
                // button's true is acted on; otherwise unchecking one button would undo the
                // other's choice.
                if (!value) return;
                ValidForAllMailRecipients = value;
                // Raising the recipients text change makes bindings on that field read it again,
                // which re-queries its validation, because the required-address check depends on
                // SomeRecipients.
                OnPropertyChanged(nameof(MailRecipientsStream));
            }
        }

        //NOTE: this helper for RadioButtonBoolBinding
        public bool SomeRecipients
        {
            get
            {
                return !ValidForAllMailRecipients;
            }
            set
            {
                if (!value) return;
                // Choosing "some recipients" stores the opposite in the shared flag: value is true
                // here, so ValidForAllMailRecipients becomes false.
                ValidForAllMailRecipients = !value;
                OnPropertyChanged(nameof(MailRecipientsStream));
            }
        }

        /// <summary>
        /// IsDirty and SyncBack use MailRecipientsStream, not this array, so the array only carries
        /// the rule's original recipients; the equality test here compares array references, not
        /// contents.
        /// </summary>
        public string[] MailRecipients
        {
            get { return mailRecipients; }
            set
            {
                if (mailRecipients == value) return;
                mailRecipients = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(MailRecipients));
            }
        }

        public string Action
        {
            get { return action; }
            set
            {
                if (action == value) return;
                action = value;
                // Only a string that parses as an Actions name or number updates ActionFromModel;
                // an unparsable string is still stored, but the enum value stays as it was. For
                // example, "MoveToFolder" sets ActionFromModel to Actions.MoveToFolder through its
                // setter.
                if (Enum.TryParse(action, out Actions newAction))
                {
                    if (ActionFromModel != newAction) ActionFromModel = newAction;
                }
                UpdateIsDirty();
                OnPropertyChanged(nameof(Action));
                // The folder fields are re-announced because Validate makes a blank UserFolder or
                // AdminFolder an error only for the move actions, so a change of action can change
                // whether the folders are valid.
                OnPropertyChanged(nameof(UserFolder));
                OnPropertyChanged(nameof(AdminFolder));
            }
        }

        public Actions ActionFromModel
        {
            get { return actionFromModel; }
            set
            {
                // This setter does not update the action string; Sync assigns both, and the string
                // setter keeps them aligned by parsing.
                if (actionFromModel == value) return;
                actionFromModel = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(ActionFromModel));
                OnPropertyChanged(nameof(UserFolder));
                OnPropertyChanged(nameof(AdminFolder));
            }
        }

        public MailFlags MailSettings
        {
            get { return mailSettings; }
            set
            {
                if (mailSettings == value) return;
                mailSettings = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(MailSettings));
            }
        }

        public Notifications Notification
        {
            get { return notification; }
            set
            {
                if (notification == value) return;
                notification = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(Notification));
            }
        }

        public NotificationTypes AdminNotificationType
        {
            get { return adminNotificationType; }
            set
            {
                if (adminNotificationType == value) return;
                adminNotificationType = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(AdminNotificationType));
            }
        }

        public string UserFolder
        {
            get { return userFolder; }
            set
            {
                if (userFolder == value) return;
                userFolder = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(UserFolder));
            }
        }

        public ExchangeWellKnownFolderName UserWellKnownFolder
        {
            get { return userWellKnownFolder; }
            set
            {
                if (userWellKnownFolder == value) return;
                userWellKnownFolder = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(UserWellKnownFolder));
            }
        }

        public string AdminFolder
        {
            get { return adminFolder; }
            set
            {
                if (adminFolder == value) return;
                adminFolder = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(AdminFolder));
            }
        }

        public ExchangeWellKnownFolderName AdminWellKnownFolder
        {
            get { return adminWellKnownFolder; }
            set
            {
                if (adminWellKnownFolder == value) return;
                adminWellKnownFolder = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(AdminWellKnownFolder));
            }
        }

        public string AdminNotificationAddress
        {
            get { return adminNotificationAddress; }
            set
            {
                if (adminNotificationAddress == value) return;
                adminNotificationAddress = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(AdminNotificationAddress));
            }
        }

        public string AdminMailboxName
        {
            get { return adminMailboxName; }
            set
            {
                if (adminMailboxName == value) return;
                adminMailboxName = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(AdminMailboxName));
            }
        }

        public SearchOptions SearchOption
        {
            get { return searchOption; }
            set
            {
                if (searchOption == value) return;
                searchOption = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(SearchOption));
            }

        }

        public string MailRecipientsStream
        {
            get { return mailRecipientsStream; }
            set
            {
                if (mailRecipientsStream == value) return;
                mailRecipientsStream = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(MailRecipientsStream));
            }
        }

        public bool NotifyRecipient
        {
            // The checkbox state is read as one bit of Notification, so it reflects the flag even
            // when other bits are set.
            get { return (Notification & Notifications.NotifyRecipient) == Notifications.NotifyRecipient; }
            set
            {
                // Writes go through the Notification setter, so IsDirty and the Notification
                // change are raised there. If only NotifyAdministrator is set, setting this to
                // true leaves both bits set.
                if (value)
                    Notification |= Notifications.NotifyRecipient;
                else
                    Notification &= ~Notifications.NotifyRecipient;
            }
        }

        public bool NotifyAdministrator
        {
            get { return (Notification & Notifications.NotifyAdministrator) == Notifications.NotifyAdministrator; }
            set
            {
                if (value)
                    Notification |= Notifications.NotifyAdministrator;
                else
                    Notification &= ~Notifications.NotifyAdministrator;
            }

        }

        public bool SingleMailForEveryEvent
        {
            // SingleMailForEveryEvent and DailyDigest act as a radio pair over
            // AdminNotificationType.
            get { return AdminNotificationType == NotificationTypes.SingleMailForEveryEvent; }
            set
            {
                // A false write is ignored because the other button of the pair sets the new type.
                if (value)
                    AdminNotificationType = NotificationTypes.SingleMailForEveryEvent;
            }
        }

        public bool DailyDigest
        {
            get { return AdminNotificationType == NotificationTypes.DailyDigest; }
            set
            {
                if (value)
                    AdminNotificationType = NotificationTypes.DailyDigest;
            }
        }

        /// <summary>
        /// Edits stay in the view model's fields until SyncBack copies them onto this instance.
        /// </summary>
        public Rule Rule
        {
            get { return rule; }
        }

        private Rule rule;
        /// <summary>
        /// Supplies the e-mail validation level Validate uses.
        /// </summary>
        private Configuration config;

        /// <summary>
        /// Gives access to SettingsViewModel for the current Exchange version and its change event.
        /// </summary>
        readonly MasterViewModel masterViewModel;

        string id;
        string description;
        bool isActive;
        bool logOnly;
        bool urlRelated;
        bool virusRelated;
        bool validForAllMailRecipients;
        string[] mailRecipients;
        string action;
        Actions actionFromModel;
        MailFlags mailSettings;
        Notifications notification;
        NotificationTypes adminNotificationType;
        string userFolder;
        ExchangeWellKnownFolderName userWellKnownFolder;
        string adminFolder;
        ExchangeWellKnownFolderName adminWellKnownFolder;
        string adminNotificationAddress;
        string adminMailboxName;
        SearchOptions searchOption;
        string mailRecipientsStream;

        /// <summary>
        /// This is the shared sibling collection scanned by IsIdUnique; it may contain this
        /// instance, which uuid filters out.
        /// </summary>
        public ObservableCollection<RuleViewModel> rules;
        /// <summary>
        /// A fresh identity per instance, so IsIdUnique can skip itself without relying on Id,
        /// which is the value being compared.
        /// </summary>
        public Guid uuid;

        public string Error
        {
            get { return ErrorMessage; }
        }

        readonly SortedList<string, string> errorMessages = new SortedList<string, string>();

        /// <summary>
        /// The master view model must be assigned before RuleActions is built, because the current
        /// Exchange version is read through it.
        /// </summary>
        public RuleViewModel(Rule rule, ObservableCollection<RuleViewModel> ruleViewModels, Configuration config, MasterViewModel masterViewModel)
        {
            uuid = Guid.NewGuid();
            rules = ruleViewModels;
            this.rule = rule;
            this.config = config;
            this.masterViewModel = masterViewModel;
            RuleActions = RuleAction.CreateRuleActionList(this.masterViewModel.SettingsViewModel.Version != ExchangeVersion.GraphApi);
            // If every rule value already equals its field default, no setter runs during Sync, so
            // this false is the final dirty state.
            IsDirty = false;
            HasErrors = false;
            // Each setter called by Sync recomputes IsDirty over all fields, so the last setter
            // that actually changes a value leaves IsDirty describing the complete copied state.
            Sync();
            // The subscription comes after Sync, so the initial copy cannot trigger the
            // version-change handler; the event then keeps this instance reachable from
            // SettingsViewModel.
            this.masterViewModel.SettingsViewModel.ExchangeVersionHasChanged += SettingsViewModel_ExchangeVersionHasChanged;
        }

        public string this[string columnName]
        {
            get
            {
                // Every query re-validates the whole rule, so checks that span fields, such as the
                // folder depending on the action, stay current.
                Validate();
                HasErrors = ErrorHelper.HasErrors;
                ErrorMessage = ErrorHelper.GetFullMessage();
                // A property with any error receives the combined message for the entire rule, not
                // just its own. With an empty Id and a valid UserFolder, this["Id"] returns the
                // full message and this["UserFolder"] returns null.
                if (ErrorHelper.HasPropertyErrors(columnName))
                    return ErrorMessage;
                else
                    return null;
            }
        }

        public void Validate()
        {
            ErrorHelper.Check(string.IsNullOrWhiteSpace(Id), nameof(Id), 1, "Please enter a valid rule name.");
            // Errors are keyed by property name and a number, so one property can hold several
            // separate errors, such as empty, duplicate and illegal characters for Id.
            ErrorHelper.Check(!IsIdUnique(), nameof(Id), 2, "Rule name must be unique.");
            var invalidCharsString = ToolBox.GetInvalidFilenameCharacters(Id, " ");
            // A null result means Id contains no offending characters, so no error is recorded.
            ErrorHelper.Check(invalidCharsString != null, nameof(Id), 3, "Rule name contains illegal character(s) " + invalidCharsString);
            ErrorHelper.Check(string.IsNullOrWhiteSpace(UserFolder) && (ActionFromModel == Actions.MoveToFolder || ActionFromModel == Actions.MoveToWellKnownFolderSubfolder), nameof(UserFolder), 1, "Foldername must contain at least one valid character.");
            ErrorHelper.Check(string.IsNullOrWhiteSpace(AdminFolder) && (ActionFromModel == Actions.MoveToAdminFolder || ActionFromModel == Actions.MoveToWellKnownAdminFolderSubfolder), "AdminFolder", 1, "Foldername must contain at least one valid character.");
            ErrorHelper.Check(string.IsNullOrWhiteSpace(MailRecipientsStream) && SomeRecipients, nameof(MailRecipientsStream), 1, "Please select at least one e-mail address.");
            var atLeastOneWrongEmailAddress = false;
            // Addresses are checked only when validation is enabled, text is present and the rule
            // targets chosen recipients; blank text under SomeRecipients is already reported above
            // as error 1.
            if (config.EmailValidation > EmailValidationLevel.Off && !string.IsNullOrWhiteSpace(MailRecipientsStream) && SomeRecipients)
            {
                string[] addressesInString = MailRecipientsStream.Split(Environment.NewLine.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
                if (addressesInString != null && addressesInString.Length > 0)
                {
                    foreach (var eachAddress in addressesInString)
                    {
                        // An entry that starts with "@" is tried as a domain by prefixing "*", so
                        // "@x.com" is checked as "*@x.com". If that fails, or there is no "@"
                        // prefix, the entry is checked as an ordinary address.
                        if (!eachAddress.StartsWith("@") || !QuavaNia.ToolBox.ValidateEMailAddress("*" + eachAddress, config.EmailValidation))
                        {
                            if (!QuavaNia.ToolBox.ValidateEMailAddress(eachAddress, config.EmailValidation))
                            {
                                // The first invalid entry records error 2 and stops the loop, so
                                // only one address error is reported however many entries are
                                // wrong.
                                ErrorHelper.Check(true, "MailRecipientsStream", 2, "At least one e-mail address is not valid.");
                                atLeastOneWrongEmailAddress = true;
                                break;
                            }
                        }
                    }
                }
            }
            // Error 2 is recorded only on the failing path, so it must be cleared explicitly here
            // whenever the addresses pass or are not checked at all.
            if (atLeastOneWrongEmailAddress == false)
                ErrorHelper.ClearErrorMessage("MailRecipientsStream", 2);
            // The admin address is checked on every pass, whatever the notification flags say.
            ErrorHelper.Check(QuavaNia.ToolBox.ValidateEMailAddress(AdminNotificationAddress, config.EmailValidation) == false, "AdminNotificationAddress", 1, "Please enter a valid email address.");
        }

        void UpdateIsDirty()
        {
            // Edits are compared by value against the wrapped Rule, so undoing an edit clears
            // IsDirty again. The action is compared through ActionFromModel and the recipients
            // through the joined text.
            IsDirty = Id != Rule.Id ||
                      Description != Rule.Description ||
                      IsActive != Rule.IsActive ||
                      LogOnly != Rule.LogOnly ||
                      UrlRelated != Rule.UrlRelated ||
                      VirusRelated != Rule.VirusRelated ||
                      ValidForAllMailRecipients != Rule.ValidForAllMailRecipients ||
                      MailRecipientsStream != Rule.MailRecipientsStream ||
                      ActionFromModel != Rule.Action ||
                      MailSettings != Rule.MailSettings ||
                      Notification != Rule.Notification ||
                      AdminNotificationType != Rule.AdminNotificationType ||
                      UserFolder != Rule.UserFolder ||
                      UserWellKnownFolder != Rule.UserWellKnownFolder ||
                      AdminFolder != Rule.AdminFolder ||
                      AdminWellKnownFolder != Rule.AdminWellKnownFolder ||
                      AdminNotificationAddress != Rule.AdminNotificationAddress ||
                      AdminMailboxName != Rule.AdminMailboxName ||
                      SearchOption != Rule.SearchOption;
        }

        private void Sync()
        {
            Id = Rule.Id;
            Description = Rule.Description;
            IsActive = Rule.IsActive;
            LogOnly = Rule.LogOnly;
            UrlRelated = Rule.UrlRelated;
            VirusRelated = Rule.VirusRelated;
            ValidForAllMailRecipients = Rule.ValidForAllMailRecipients;
            MailRecipients = Rule.MailRecipients;
            // Recipients are joined with the same newline separator that Validate splits on; a
            // null array becomes an empty string so that text comparisons work.
            MailRecipientsStream = Rule.MailRecipients == null ? "" : string.Join(Environment.NewLine, Rule.MailRecipients);
            // The enum is set before the string, so the Action setter parses to the same value and
            // does not assign ActionFromModel again.
            ActionFromModel = Rule.Action;
            Action = ActionFromModel.ToString();
            MailSettings = Rule.MailSettings;
            Notification = Rule.Notification;
            AdminNotificationType = Rule.AdminNotificationType;
            UserFolder = Rule.UserFolder;
            UserWellKnownFolder = Rule.UserWellKnownFolder;
            AdminFolder = Rule.AdminFolder;
            AdminWellKnownFolder = Rule.AdminWellKnownFolder;
            AdminNotificationAddress = Rule.AdminNotificationAddress;
            AdminMailboxName = Rule.AdminMailboxName;
            SearchOption = Rule.SearchOption;
        }

        public void SyncBack()
        {
            Rule.Id = Id;
            Rule.Description = Description;
            Rule.IsActive = IsActive;
            Rule.LogOnly = LogOnly;
            Rule.UrlRelated = UrlRelated;
            Rule.VirusRelated = VirusRelated;
            Rule.ValidForAllMailRecipients = ValidForAllMailRecipients;
            // Recipients are written back only as the joined text; Rule.MailRecipients is not
            // assigned here.
            Rule.MailRecipientsStream = MailRecipientsStream;
            Rule.Action = ActionFromModel;
            Rule.MailSettings = MailSettings;
            Rule.Notification = Notification;
            Rule.AdminNotificationType = AdminNotificationType;
            Rule.UserFolder = UserFolder;
            Rule.UserWellKnownFolder = UserWellKnownFolder;
            Rule.AdminFolder = AdminFolder;
            Rule.AdminWellKnownFolder = AdminWellKnownFolder;
            Rule.AdminNotificationAddress = AdminNotificationAddress;
            Rule.AdminMailboxName = AdminMailboxName;
            Rule.SearchOption = SearchOption;
        }

        public bool IsIdUnique()
        {
            // Names are compared after trimming, with null or whitespace treated as "", so "Spam "
            // collides with "Spam" and two blank names also collide. An empty collection yields
            // true.
            foreach (var each in rules)
            {
                if (each.uuid == this.uuid) continue;
                string trimmedEachId = (string.IsNullOrWhiteSpace(each.Id)) ? "" : each.Id.Trim();
                string trimmedThisId = (string.IsNullOrWhiteSpace(Id)) ? "" : Id.Trim();
                if (trimmedEachId == trimmedThisId) return false;
            }
            return true;
        }

        /// <summary>
        /// The set of actions offered depends on whether the Exchange version is GraphApi. If the
        /// current action is still in the new list it is kept. If not, the second name declared in
        /// Actions is used and the user folder is reset to JunkEmail.
        /// </summary>
        internal void SettingsViewModel_ExchangeVersionHasChanged(object sender, ExchangeVersion e)
        {
            // The current action is captured before RuleActions is replaced, so it can be looked
            // up in the new list.
            string savedAction = Action;
            // The flag passed in is true for any version other than GraphApi, matching how the
            // constructor builds the list.
            RuleActions = RuleAction.CreateRuleActionList(e != ExchangeVersion.GraphApi);
            OnPropertyChanged(nameof(RuleActions));
            var savedItem = RuleActions.Find(x => x.Value == savedAction);
            if (savedItem != null)
                Action = savedAction;
            else
            {
                Action = Enum.GetNames(typeof(Actions))?[1];
                // Resetting the folder goes through its setter, so IsDirty and the change
                // notification follow the new default.
                this.UserWellKnownFolder = ExchangeWellKnownFolderName.JunkEmail;
            }
        }

    }
}
