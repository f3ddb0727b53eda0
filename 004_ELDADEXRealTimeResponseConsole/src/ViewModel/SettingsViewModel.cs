/*
 * Turns a service Configuration object and a few local application settings into bindable,
 * validated properties for a settings screen. The constructor copies everything in through Sync
 * and then clears IsDirty. After that, each setter for a Configuration-backed value compares the
 * whole view model against configurationModel through UpdateIsDirty and raises PropertyChanged.
 * The IDataErrorInfo indexer runs Validate, which records rule results in ErrorHelper and
 * publishes HasErrors and ErrorMessage. SyncBack writes the edited values into the same
 * Configuration instance and returns it, and SyncBackLocalSettings writes the local values into
 * Properties.Settings.Default.
 */
using ELDADEXRealTimeResponseConsole.Command;
using ELDADEXRealTimeResponseData.Config;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using QuavaNia;

namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    /// <summary>
    /// Needs a Configuration whose DravotecWebService part is already populated. HasErrors,
    /// ErrorMessage, IsDirty, ErrorHelper and OnPropertyChanged are used here but not declared in
    /// this class.
    /// </summary>
    public class SettingsViewModel : BaseViewModel, IDataErrorInfo
    {
        #region attributes
        /// <summary>
        /// The Configuration instance passed to the constructor. Sync reads from it, UpdateIsDirty
        /// compares against it, and SyncBack writes into it. Once SyncBack has run, later dirty
        /// checks compare against the values just written.
        /// </summary>
        private ELDADEXRealTimeResponseData.Config.Configuration configurationModel;

        /// <summary>
        /// Backs Token. It is read from and written to the DecryptedSecret of
        /// DravotecWebService.Credential, not to a field of its own.
        /// </summary>
        private string token;
        private string siemUrl;
        private int port;

        /// <summary>
        /// Raised from the Version setter only, after the property-changed notice, with the new
        /// version as its argument.
        /// </summary>
        public event EventHandler<ExchangeVersion> ExchangeVersionHasChanged;
        private ExchangeVersion version;

        private string exchangeUrl;
        private string userAccount;
        private string password;
        private string tenant;

        /// <summary>
        /// The two log levels and two retention times map one to one onto top-level Configuration
        /// fields.
        /// </summary>
        private LogLevel applicationLogLevel;
        private LogLevel windowsEventLogLevel;
        private int logRetentionTime;
        private int dataRetentionTime;

        private string notificationMailAddress;
        private string notificationSenderMailAddress;
        private EmailValidationLevel emailValidation;

        // proxy settings for Dravotec communication
        private string dravotecProxySkipAddresses;
        private string dravotecProxyUrl;
        private int dravotecProxyPort;
        private string dravotecProxyCredentialId;
        private string dravotecProxyCredentialSecret;
        private bool dravotecProxySkipProxyOnLocalAddresses;
        private LimitedProxyUsage dravotecProxyUseProxy;
        // proxy settings for Microsoft communication
        private string microsoftProxySkipAddresses;
        private string microsoftProxyUrl;
        private int microsoftProxyPort;
        private string microsoftProxyCredentialId;
        private string microsoftProxyCredentialSecret;
        private bool microsoftProxySkipProxyOnLocalAddresses;
        private ProxyUsage microsoftProxyUseProxy;

        /// <summary>
        /// These five fields come from Properties.Settings.Default rather than from the
        /// Configuration. Their setters do not call UpdateIsDirty.
        /// </summary>
        private string serviceDataPath;
        private bool autoBackupConfigFile;
        private bool restartOnSave;
        private bool proxySettingsDravotecOpen;
        private bool proxySettingsMicrosoftOpen;

        /// <summary>
        /// Created in the constructor after Sync. Each command flips one of the two ...Open flags.
        /// </summary>
        private DelegateCommand proxySettingsDravotecOpenCommand;
        private DelegateCommand proxySettingsMicrosoftOpenCommand;
        #endregion attributes

        #region properties
        /// <summary>
        /// Stored in the configuration as DravotecWebService.Credential.DecryptedSecret. Validate
        /// requires it to be non-blank.
        /// </summary>
        public string Token
        {
            get { return token; }
            set
            {
                // String inequality compares contents. Assigning the same text raises no notice
                // and leaves IsDirty untouched, and so does null replacing null.
                if (token != value)
                {
                    token = value;
                    // IsDirty is updated before this property's own change notice, so a handler of
                    // that notice already sees the new dirty state.
                    UpdateIsDirty();
                    OnPropertyChanged("Token");
                }
            }
        }

        public string SiemUrl
        {
            get { return siemUrl; }
            set
            {
                if (siemUrl != value)
                {
                    siemUrl = value;
                    UpdateIsDirty();
                    OnPropertyChanged("SiemUrl");
                }
            }
        }

        /// <summary>
        /// Compared with and written to DravotecWebService.Port. Validate has no rule for it, so 0
        /// or a negative value is accepted.
        /// </summary>
        public int Port
        {
            get { return port; }
            set
            {
                if (port != value)
                {
                    port = value;
                    UpdateIsDirty();
                    OnPropertyChanged("Port");
                }
            }
        }

        /// <summary>
        /// Selects the ExchangeVersion. Several rules in Validate depend on it: GraphApi makes
        /// Tenant and the sender address required and changes the UserAccount and Password
        /// messages.
        /// </summary>
        public ExchangeVersion Version
        {
            get { return version; }
            set
            {
                if (version != value)
                {
                    version = value;
                    UpdateIsDirty();
                    OnPropertyChanged("Version");
                    // Handlers receive the value just stored, because Version reads back the field
                    // assigned above.
                    ExchangeVersionHasChanged?.Invoke(this, Version);
                    // Re-running the rules here updates the Version-dependent entries in
                    // ErrorHelper at once. HasErrors and ErrorMessage are not updated here; only
                    // the indexer updates them.
                    this.Validate();
                }
            }
        }

        public string ExchangeUrl
        {
            get { return exchangeUrl; }
            set
            {
                if (exchangeUrl != value)
                {
                    exchangeUrl = value;
                    UpdateIsDirty();
                    OnPropertyChanged("ExchangeUrl");
                }
            }
        }

        /// <summary>
        /// Stored as ExchangeServer.Credential.DecryptedId. With GraphApi its error text asks for
        /// an application identifier instead of a user account.
        /// </summary>
        public string UserAccount
        {
            get { return userAccount; }
            set
            {
                if (userAccount != value)
                {
                    userAccount = value;
                    UpdateIsDirty();
                    OnPropertyChanged("UserAccount");
                }
            }
        }

        /// <summary>
        /// Stored as ExchangeServer.Credential.DecryptedSecret. With GraphApi its error text asks
        /// for an application secret.
        /// </summary>
        public string Password
        {
            get { return password; }
            set
            {
                if (password != value)
                {
                    password = value;
                    UpdateIsDirty();
                    OnPropertyChanged("Password");
                }
            }
        }

        /// <summary>
        /// Only required when Version is GraphApi. For other versions it is still compared and
        /// written back, but blank is accepted.
        /// </summary>
        public string Tenant
        {
            get { return tenant; }
            set
            {
                if (tenant != value)
                {
                    tenant = value;
                    UpdateIsDirty();
                    OnPropertyChanged("Tenant");
                }
            }
        }

        public LogLevel ApplicationLogLevel
        {
            get { return applicationLogLevel; }
            set
            {
                if (applicationLogLevel != value)
                {
                    applicationLogLevel = value;
                    UpdateIsDirty();
                    OnPropertyChanged("ApplicationLogLevel");
                }
            }
        }

        public LogLevel WindowsEventLogLevel
        {
            get { return windowsEventLogLevel; }
            set
            {
                if (windowsEventLogLevel != value)
                {
                    windowsEventLogLevel = value;
                    UpdateIsDirty();
                    OnPropertyChanged("WindowsEventLogLevel");
                }
            }
        }

        /// <summary>
        /// Validate rejects any value of 0 or below. For example, 0 or -5 records an error and 1
        /// passes.
        /// </summary>
        public int LogRetentionTime
        {
            get { return logRetentionTime; }
            set
            {
                if (logRetentionTime != value)
                {
                    logRetentionTime = value;
                    UpdateIsDirty();
                    OnPropertyChanged("LogRetentionTime");
                }
            }
        }

        public int DataRetentionTime
        {
            get { return dataRetentionTime; }
            set
            {
                if (dataRetentionTime != value)
                {
                    dataRetentionTime = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DataRetentionTime");
                }
            }
        }

        public string NotificationMailAddress
        {
            get { return notificationMailAddress; }
            set
            {
                if (notificationMailAddress != value)
                {
                    notificationMailAddress = value;
                    UpdateIsDirty();
                    OnPropertyChanged("NotificationMailAddress");
                }
            }
        }

        public string NotificationSenderMailAddress
        {
            get { return notificationSenderMailAddress; }
            set
            {
                if (notificationSenderMailAddress != value)
                {
                    notificationSenderMailAddress = value;
                    UpdateIsDirty();
                    OnPropertyChanged("NotificationSenderMailAddress");
                }
            }
        }

        /// <summary>
        /// Chooses how strictly ToolBox.ValidateEMailAddress judges both mail addresses.
        /// </summary>
        public EmailValidationLevel EmailValidation
        {
            get { return emailValidation; }
            set
            {
                if (emailValidation != value)
                {
                    emailValidation = value;
                    UpdateIsDirty();
                    OnPropertyChanged("EmailValidation");
                    // A second notice for NotificationMailAddress makes a binding with
                    // ValidatesOnDataErrors query the indexer again, so the address is re-checked
                    // under the new level without being edited.
                    OnPropertyChanged("NotificationMailAddress");
                }
            }
        }

        /// <summary>
        /// The Dravotec* proxy properties mirror DravotecWebService.Proxy field by field.
        /// </summary>
        public string DravotecProxySkipAddresses
        {
            get { return dravotecProxySkipAddresses; }
            set
            {
                if (dravotecProxySkipAddresses != value)
                {
                    dravotecProxySkipAddresses = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DravotecProxySkipAddresses");
                }
            }
        }

        public string DravotecProxyUrl
        {
            get { return dravotecProxyUrl; }
            set
            {
                if (dravotecProxyUrl != value)
                {
                    dravotecProxyUrl = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DravotecProxyUrl");
                }
            }
        }

        public int DravotecProxyPort
        {
            get { return dravotecProxyPort; }
            set
            {
                if (dravotecProxyPort != value)
                {
                    dravotecProxyPort = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DravotecProxyPort");
                }
            }
        }

        public string DravotecProxyCredentialId
        {
            get { return dravotecProxyCredentialId; }
            set
            {
                if (dravotecProxyCredentialId != value)
                {
                    dravotecProxyCredentialId = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DravotecProxyCredentialId");
                }
            }
        }

        public string DravotecProxyCredentialSecret
        {
            get { return dravotecProxyCredentialSecret; }
            set
            {
                if (dravotecProxyCredentialSecret != value)
                {
                    dravotecProxyCredentialSecret = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DravotecProxyCredentialSecret");
                }
            }
        }

        public bool DravotecProxySkipProxyOnLocalAddresses
        {
            get { return dravotecProxySkipProxyOnLocalAddresses; }
            set
            {
                if (dravotecProxySkipProxyOnLocalAddresses != value)
                {
                    dravotecProxySkipProxyOnLocalAddresses = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DravotecProxySkipProxyOnLocalAddresses");
                }
            }
        }

        /// <summary>
        /// Uses LimitedProxyUsage while the configuration stores ProxyUsage. Sync, SyncBack and
        /// UpdateIsDirty convert with plain enum casts, so values map by their numbers and the two
        /// enums must keep matching numbers.
        /// </summary>
        public LimitedProxyUsage DravotecProxyUseProxy
        {
            get { return dravotecProxyUseProxy; }
            set
            {
                if (dravotecProxyUseProxy != value)
                {
                    dravotecProxyUseProxy = value;
                    UpdateIsDirty();
                    OnPropertyChanged("DravotecProxyUseProxy");
                }
            }
        }

        /// <summary>
        /// The Microsoft* proxy properties mirror ExchangeServer.Proxy field by field.
        /// </summary>
        public string MicrosoftProxySkipAddresses
        {
            get { return microsoftProxySkipAddresses; }
            set
            {
                if (microsoftProxySkipAddresses != value)
                {
                    microsoftProxySkipAddresses = value;
                    UpdateIsDirty();
                    OnPropertyChanged("MicrosoftProxySkipAddresses");
                }
            }
        }

        public string MicrosoftProxyUrl
        {
            get { return microsoftProxyUrl; }
            set
            {
                if (microsoftProxyUrl != value)
                {
                    microsoftProxyUrl = value;
                    UpdateIsDirty();
                    OnPropertyChanged("MicrosoftProxyUrl");
                }
            }
        }

        public int MicrosoftProxyPort
        {
            get { return microsoftProxyPort; }
            set
            {
                if (microsoftProxyPort != value)
                {
                    microsoftProxyPort = value;
                    UpdateIsDirty();
                    OnPropertyChanged("MicrosoftProxyPort");
                }
            }
        }

        public string MicrosoftProxyCredentialId
        {
            get { return microsoftProxyCredentialId; }
            set
            {
                if (microsoftProxyCredentialId != value)
                {
                    microsoftProxyCredentialId = value;
                    UpdateIsDirty();
                    OnPropertyChanged("MicrosoftProxyCredentialId");
                }
            }
        }

        public string MicrosoftProxyCredentialSecret
        {
            get { return microsoftProxyCredentialSecret; }
            set
            {
                if (microsoftProxyCredentialSecret != value)
                {
                    microsoftProxyCredentialSecret = value;
                    UpdateIsDirty();
                    OnPropertyChanged("MicrosoftProxyCredentialSecret");
                }
            }
        }

        public bool MicrosoftProxySkipProxyOnLocalAddresses
        {
            get { return microsoftProxySkipProxyOnLocalAddresses; }
            set
            {
                if (microsoftProxySkipProxyOnLocalAddresses != value)
                {
                    microsoftProxySkipProxyOnLocalAddresses = value;
                    UpdateIsDirty();
                    OnPropertyChanged("MicrosoftProxySkipProxyOnLocalAddresses");
                }
            }
        }

        /// <summary>
        /// Same enum type as the configuration, so no cast is needed here, unlike
        /// DravotecProxyUseProxy.
        /// </summary>
        public ProxyUsage MicrosoftProxyUseProxy
        {
            get { return microsoftProxyUseProxy; }
            set
            {
                if (microsoftProxyUseProxy != value)
                {
                    microsoftProxyUseProxy = value;
                    UpdateIsDirty();
                    OnPropertyChanged("MicrosoftProxyUseProxy");
                }
            }
        }

        /// <summary>
        /// Read from the first entry of Settings.Default.ServiceDirectories and written back there
        /// by SyncBackLocalSettings. Changing it never sets IsDirty.
        /// </summary>
        public string ServiceDataPath
        {
            get { return serviceDataPath; }
            set
            {
                if (serviceDataPath != value)
                {
                    serviceDataPath = value;
                    OnPropertyChanged("ServiceDataPath");
                }
            }
        }

        /// <summary>
        /// Mirrors Settings.Default.AutoBackupConfigurationFile. Like the other local settings, it
        /// does not affect IsDirty.
        /// </summary>
        public bool AutoBackupConfigFile
        {
            get { return autoBackupConfigFile; }
            set
            {
                if (autoBackupConfigFile != value)
                {
                    autoBackupConfigFile = value;
                    OnPropertyChanged("AutoBackupConfigFile");
                }
            }
        }

        /// <summary>
        /// Mirrors Settings.Default.RestartServiceWhenSaveConfigurationFile.
        /// </summary>
        public bool RestartOnSave
        {
            get { return restartOnSave; }
            set
            {
                if (restartOnSave != value)
                {
                    restartOnSave = value;
                    OnPropertyChanged("RestartOnSave");
                }
            }
        }

        /// <summary>
        /// Holds whether the Dravotec proxy section is shown as open, toggled by
        /// ProxySettingsDravotecOpenCommand and kept in local settings. It is not part of the dirty
        /// check.
        /// </summary>
        public bool ProxySettingsDravotecOpen
        {
            get { return proxySettingsDravotecOpen; }
            set
            {
                if (proxySettingsDravotecOpen != value)
                {
                    proxySettingsDravotecOpen = value;
                    OnPropertyChanged("ProxySettingsDravotecOpen");
                }
            }
        }
        /// <summary>
        /// Same as ProxySettingsDravotecOpen, for the Microsoft proxy section and its command.
        /// </summary>
        public bool ProxySettingsMicrosoftOpen
        {
            get { return proxySettingsMicrosoftOpen; }
            set
            {
                if (proxySettingsMicrosoftOpen != value)
                {
                    proxySettingsMicrosoftOpen = value;
                    OnPropertyChanged("ProxySettingsMicrosoftOpen");
                }
            }
        }

        #region IDataErrorInfo
        /// <summary>
        /// Returning null means there is no object-level error. All messages come through the
        /// per-property indexer.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// WPF calls this once for each bound property name when validation on data errors is
        /// enabled. A null result means that property is valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // run validation on global level
                this.Validate();
                // HasErrors reflects every rule, not only columnName, so any binding that queries
                // the indexer refreshes the overall state.
                HasErrors = ErrorHelper.HasErrors;
                // ErrorMessage is the combined text of all recorded errors, not just those for
                // this property.
                ErrorMessage = ErrorHelper.GetFullMessage();

                // A property that has errors gets the full combined message as its error text, so
                // its tooltip can show errors of other fields as well.
                return ErrorHelper.HasPropertyErrors(columnName) ? ErrorMessage : null;
            }
        }

        #endregion
        #endregion properties

        #region methods
        /// <summary>
        /// Every rule is re-evaluated on each call, so a rule that passes must clear its own entry
        /// through ErrorHelper.Check. Entries are keyed by property name and the number 1. The
        /// GraphApi branch decides whether the sender address is required at all.
        /// </summary>
        public void Validate()
        {
            // Blank means null, empty or whitespace only, so "   " fails the same way as null.
            ErrorHelper.Check(string.IsNullOrWhiteSpace(Token), "Token", 1, "Please enter a valid Dravotec SIEM token.");
            ErrorHelper.Check(string.IsNullOrWhiteSpace(SiemUrl), "SiemUrl", 1, "Please enter a valid URL to the Dravotec SIEM Service.");
            // The condition does not depend on Version, only the message does, so entry
            // UserAccount/1 is set or cleared on every run.
            ErrorHelper.Check(string.IsNullOrWhiteSpace(UserAccount), "UserAccount", 1,
                Version == ExchangeVersion.GraphApi ? "Please enter a valid application identifier." : "Please enter a valid administrative user account to login into your Microsoft Exchange environment.");
            ErrorHelper.Check(string.IsNullOrWhiteSpace(Password), "Password", 1,
                Version == ExchangeVersion.GraphApi ? "Please enter a valid application secret." : "Please enter a valid administrative password to login into your Microsoft Exchange environment.");
            // Tenant is required only for GraphApi; for other versions an empty tenant
            // passes.
            ErrorHelper.Check(string.IsNullOrWhiteSpace(Tenant) && Version == ExchangeVersion.GraphApi, "Tenant", 1, "Please enter a valid tenant name or identifier.");
            // Both retention rules count in days according to their messages. Any value of at
            // least 1 passes.
            ErrorHelper.Check(LogRetentionTime <= 0, "LogRetentionTime", 1, "Please enter at least one day retention time for the log files.");
            ErrorHelper.Check(DataRetentionTime <= 0, "DataRetentionTime", 1, "Please enter at least one day retention time for the data files.");
            // This rule applies for every Version, whatever the EmailValidation level is.
            ErrorHelper.Check(!ToolBox.ValidateEMailAddress(NotificationMailAddress, EmailValidation), "NotificationMailAddress", 1, "Please enter a valid email address.");
            // Outside GraphApi, the sender entry is removed explicitly because a stale entry from
            // an earlier GraphApi run would otherwise stay in ErrorHelper.
            if (Version == ExchangeVersion.GraphApi)
            {
                // in this case, we need a valid sender email address:
                ErrorHelper.Check(string.IsNullOrWhiteSpace(NotificationSenderMailAddress) || !ToolBox.ValidateEMailAddress(NotificationSenderMailAddress, EmailValidation), "NotificationSenderMailAddress", 1, "Please enter a valid sender email address.");
            }
            else
            {
                // not necessary any longer:
                ErrorHelper.ClearErrorMessage("NotificationSenderMailAddress", 1);
            }
        }
        #endregion methods

        SortedList<string, string> errorMessages = new SortedList<string, string>();

        #region constructors
        /// <summary>
        /// The configuration object is kept and later modified in place by SyncBack, so the
        /// caller's instance receives the edits.
        /// </summary>
        public SettingsViewModel(Configuration configuration)
        {
            this.configurationModel = configuration;
            // Sync assigns through the public setters, so each assignment raises notices and runs
            // UpdateIsDirty, and a change of Version also raises ExchangeVersionHasChanged and
            // runs Validate.
            Sync();

            // The commands are created after Sync and take no part in the synced state.
            proxySettingsDravotecOpenCommand = new DelegateCommand(ExecuteProxySettingsDravotecOpen, CanExecuteProxySettingsDravotecOpen);
            proxySettingsMicrosoftOpenCommand = new DelegateCommand(ExecuteProxySettingsMicrosoftOpen, CanExecuteProxySettingsMicrosoftOpen);
            this.ProxySettingsDravotecOpenCommand.RaiseCanExecuteChanged();
            this.ProxySettingsDravotecOpenCommand.RaiseCanExecuteChanged();

            // Needed because UpdateIsDirty turns true during Sync. For example, once Token is
            // assigned, siemUrl is still null while the configuration Url holds text, so the
            // comparison differs and the flag, which never clears itself, stays true.
            this.IsDirty = false;
        }
        #endregion constructors

        /// <summary>
        /// Compares every Configuration-backed property with its stored counterpart. Local settings
        /// and the ...Open flags are not compared.
        /// </summary>
        private void UpdateIsDirty()
        {
            // The leading IsDirty makes the flag sticky. If Port goes from 443 to 8443 the flag
            // becomes true, and setting 443 again leaves it true, because the chain short-circuits
            // on the first operand.
            this.IsDirty = IsDirty || Token != configurationModel.DravotecWebService.Credential.DecryptedSecret ||
                           SiemUrl != configurationModel.DravotecWebService.Url ||
                           Port != configurationModel.DravotecWebService.Port ||
                           Version != configurationModel.ExchangeServer.Version ||
                           ExchangeUrl != configurationModel.ExchangeServer.Url ||
                           UserAccount != configurationModel.ExchangeServer.Credential.DecryptedId ||
                           Password != configurationModel.ExchangeServer.Credential.DecryptedSecret ||
                           Tenant != configurationModel.ExchangeServer.Tenant ||
                           ApplicationLogLevel != configurationModel.ApplicationLogLevel ||
                           WindowsEventLogLevel != configurationModel.WindowsEventLogLevel ||
                           LogRetentionTime != configurationModel.LogRetentionTime ||
                           DataRetentionTime != configurationModel.DataRetentionTime ||
                           NotificationMailAddress != configurationModel.NotificationMailAddress ||
                           NotificationSenderMailAddress != configurationModel.NotificationSenderMailAddress ||
                           EmailValidation != configurationModel.EmailValidation ||
                           DravotecProxySkipAddresses != configurationModel.DravotecWebService.Proxy.SkipAddresses ||
                           DravotecProxyUrl != configurationModel.DravotecWebService.Proxy.Url ||
                           DravotecProxyPort != configurationModel.DravotecWebService.Proxy.Port ||
                           DravotecProxyCredentialId != configurationModel.DravotecWebService.Proxy.Credential.DecryptedId ||
                           DravotecProxyCredentialSecret != configurationModel.DravotecWebService.Proxy.Credential.DecryptedSecret ||
                           DravotecProxySkipProxyOnLocalAddresses != configurationModel.DravotecWebService.Proxy.SkipProxyOnLocalAddresses ||
                           DravotecProxyUseProxy != (LimitedProxyUsage)configurationModel.DravotecWebService.Proxy.UseProxy ||
                           MicrosoftProxySkipAddresses != configurationModel.ExchangeServer.Proxy.SkipAddresses ||
                           MicrosoftProxyUrl != configurationModel.ExchangeServer.Proxy.Url ||
                           MicrosoftProxyPort != configurationModel.ExchangeServer.Proxy.Port ||
                           MicrosoftProxyCredentialId != configurationModel.ExchangeServer.Proxy.Credential.DecryptedId ||
                           MicrosoftProxyCredentialSecret != configurationModel.ExchangeServer.Proxy.Credential.DecryptedSecret ||
                           MicrosoftProxySkipProxyOnLocalAddresses != configurationModel.ExchangeServer.Proxy.SkipProxyOnLocalAddresses ||
                           MicrosoftProxyUseProxy != configurationModel.ExchangeServer.Proxy.UseProxy;
        }

        #region Sync
        /// <summary>
        /// Copies the service configuration and local settings into the view model. Missing
        /// sub-objects are created first so the reads below do not throw on null.
        /// DravotecWebService and its Credential are not guarded here and must already exist.
        /// </summary>
        private void Sync()
        {
            if (this.configurationModel.ExchangeServer == null)
            {
                this.configurationModel.ExchangeServer = new ExchangeConnection();
            }
            if (this.configurationModel.ExchangeServer.Credential == null)
            {
                this.configurationModel.ExchangeServer.Credential = new Credential();
            }
            if (this.configurationModel.ExchangeServer.Proxy == null)
            {
                this.configurationModel.ExchangeServer.Proxy = new ProxySettings();
            }
            if (this.configurationModel.DravotecWebService.Proxy == null)
            {
                this.configurationModel.DravotecWebService.Proxy = new ProxySettings();
            }

            // sync local to server settings
            this.Token = configurationModel.DravotecWebService.Credential.DecryptedSecret;
            // The target sub-objects exist by now, so these reads go straight into the setters.
            this.SiemUrl = configurationModel.DravotecWebService.Url;
            this.Port = configurationModel.DravotecWebService.Port;
            // Setting Version runs its setter logic when the stored version differs from the
            // current field, including ExchangeVersionHasChanged and Validate.
            this.Version = configurationModel.ExchangeServer.Version;
            this.ExchangeUrl = configurationModel.ExchangeServer.Url;
            this.UserAccount = configurationModel.ExchangeServer.Credential.DecryptedId;
            this.Password = configurationModel.ExchangeServer.Credential.DecryptedSecret;
            this.Tenant = configurationModel.ExchangeServer.Tenant;
            this.ApplicationLogLevel = configurationModel.ApplicationLogLevel;
            this.WindowsEventLogLevel = configurationModel.WindowsEventLogLevel;
            // Copied as stored. A stored 0 is only reported once validation runs.
            this.LogRetentionTime = configurationModel.LogRetentionTime;
            this.DataRetentionTime = configurationModel.DataRetentionTime;
            this.NotificationMailAddress = configurationModel.NotificationMailAddress;
            this.NotificationSenderMailAddress = configurationModel.NotificationSenderMailAddress;
            this.EmailValidation = configurationModel.EmailValidation;
            this.DravotecProxySkipAddresses = configurationModel.DravotecWebService.Proxy.SkipAddresses;
            this.DravotecProxyUrl = configurationModel.DravotecWebService.Proxy.Url;
            this.DravotecProxyPort = configurationModel.DravotecWebService.Proxy.Port;
            this.DravotecProxyCredentialId = configurationModel.DravotecWebService.Proxy.Credential.DecryptedId;
            this.DravotecProxyCredentialSecret = configurationModel.DravotecWebService.Proxy.Credential.DecryptedSecret;
            this.DravotecProxySkipProxyOnLocalAddresses = configurationModel.DravotecWebService.Proxy.SkipProxyOnLocalAddresses;
            // Converts by underlying number from ProxyUsage to LimitedProxyUsage.
            this.DravotecProxyUseProxy = (LimitedProxyUsage)configurationModel.DravotecWebService.Proxy.UseProxy;
            this.MicrosoftProxySkipAddresses = configurationModel.ExchangeServer.Proxy.SkipAddresses;
            this.MicrosoftProxyUrl = configurationModel.ExchangeServer.Proxy.Url;
            this.MicrosoftProxyPort = configurationModel.ExchangeServer.Proxy.Port;
            this.MicrosoftProxyCredentialId = configurationModel.ExchangeServer.Proxy.Credential.DecryptedId;
            this.MicrosoftProxyCredentialSecret = configurationModel.ExchangeServer.Proxy.Credential.DecryptedSecret;
            this.MicrosoftProxySkipProxyOnLocalAddresses = configurationModel.ExchangeServer.Proxy.SkipProxyOnLocalAddresses;
            this.MicrosoftProxyUseProxy = configurationModel.ExchangeServer.Proxy.UseProxy;

            // sync local settings to view model: service data path, auto backup setting and restart after save
            if ((Properties.Settings.Default.ServiceDirectories != null && Properties.Settings.Default.ServiceDirectories.Count > 0) && !string.IsNullOrWhiteSpace(Properties.Settings.Default.ServiceDirectories[0]))
            {
                // The first directory is used only when the list exists, is non-empty and its
                // first entry is non-blank.
                this.ServiceDataPath = Properties.Settings.Default.ServiceDirectories[0];
            }
            else
            {
                // A missing list, an empty list or a blank first entry all produce an empty path
                // instead of null.
                this.ServiceDataPath = "";
            }

            // The remaining local values are copied without any checks.
            this.AutoBackupConfigFile = Properties.Settings.Default.AutoBackupConfigurationFile;
            this.RestartOnSave = Properties.Settings.Default.RestartServiceWhenSaveConfigurationFile;
            this.ProxySettingsDravotecOpen = Properties.Settings.Default.ProxySettingsDravotecOpen;
            this.ProxySettingsMicrosoftOpen = Properties.Settings.Default.ProxySettingsMicrosoftOpen;
        }

        /// <summary>
        /// Repeats the null guards from Sync in case the sub-objects were removed meanwhile, then
        /// copies every Configuration-backed property back. It does not reset IsDirty and does not
        /// run Validate.
        /// </summary>
        public Configuration SyncBack()
        {
            if (this.configurationModel.ExchangeServer == null)
            {
                this.configurationModel.ExchangeServer = new ExchangeConnection();
            }
            if (this.configurationModel.ExchangeServer.Credential == null)
            {
                this.configurationModel.ExchangeServer.Credential = new Credential();
            }
            if (this.configurationModel.DravotecWebService.Proxy == null)
            {
                this.configurationModel.DravotecWebService.Proxy = new ProxySettings();
            }
            if (this.configurationModel.ExchangeServer.Proxy == null)
            {
                this.configurationModel.ExchangeServer.Proxy = new ProxySettings();
            }

            // sync view model to local settings
            this.configurationModel.DravotecWebService.Credential.DecryptedSecret = this.Token;
            // Each assignment mirrors the matching read in Sync, so a field added to one method
            // also needs adding to the other and to UpdateIsDirty.
            this.configurationModel.DravotecWebService.Url = this.SiemUrl;
            this.configurationModel.DravotecWebService.Port = this.Port;
            this.configurationModel.ExchangeServer.Version = this.Version;
            this.configurationModel.ExchangeServer.Url = this.ExchangeUrl;
            this.configurationModel.ExchangeServer.Credential.DecryptedId = this.UserAccount;
            this.configurationModel.ExchangeServer.Credential.DecryptedSecret = this.Password;
            this.configurationModel.ExchangeServer.Tenant = this.Tenant;
            this.configurationModel.ApplicationLogLevel = this.ApplicationLogLevel;
            this.configurationModel.WindowsEventLogLevel = this.WindowsEventLogLevel;
            this.configurationModel.LogRetentionTime = this.LogRetentionTime;
            this.configurationModel.DataRetentionTime = this.DataRetentionTime;
            this.configurationModel.NotificationMailAddress = this.NotificationMailAddress;
            this.configurationModel.NotificationSenderMailAddress = this.NotificationSenderMailAddress;
            this.configurationModel.EmailValidation = this.EmailValidation;
            this.configurationModel.DravotecWebService.Proxy.SkipAddresses = this.DravotecProxySkipAddresses;
            this.configurationModel.DravotecWebService.Proxy.Url = this.DravotecProxyUrl;
            this.configurationModel.DravotecWebService.Proxy.Port = this.DravotecProxyPort;
            this.configurationModel.DravotecWebService.Proxy.Credential.DecryptedId = this.DravotecProxyCredentialId;
            this.configurationModel.DravotecWebService.Proxy.Credential.DecryptedSecret = this.DravotecProxyCredentialSecret;
            this.configurationModel.DravotecWebService.Proxy.SkipProxyOnLocalAddresses = this.DravotecProxySkipProxyOnLocalAddresses;
            // The reverse cast from LimitedProxyUsage to ProxyUsage, again by underlying number.
            this.configurationModel.DravotecWebService.Proxy.UseProxy = (ProxyUsage)this.DravotecProxyUseProxy;
            this.configurationModel.ExchangeServer.Proxy.SkipAddresses = this.MicrosoftProxySkipAddresses;
            this.configurationModel.ExchangeServer.Proxy.Url = this.MicrosoftProxyUrl;
            this.configurationModel.ExchangeServer.Proxy.Port = this.MicrosoftProxyPort;
            this.configurationModel.ExchangeServer.Proxy.Credential.DecryptedId = this.MicrosoftProxyCredentialId;
            this.configurationModel.ExchangeServer.Proxy.Credential.DecryptedSecret = this.MicrosoftProxyCredentialSecret;
            this.configurationModel.ExchangeServer.Proxy.SkipProxyOnLocalAddresses = this.MicrosoftProxySkipProxyOnLocalAddresses;
            this.configurationModel.ExchangeServer.Proxy.UseProxy = this.MicrosoftProxyUseProxy;

            // This is the same instance passed to the constructor, not a copy, so later dirty
            // checks compare against these new values.
            return configurationModel;
        }

        /// <summary>
        /// Only assigns values on Properties.Settings.Default. Nothing here calls Save, so writing
        /// the settings to disk is left to the caller.
        /// </summary>
        public void SyncBackLocalSettings()
        {
            // sync view model to local settings
            if (Properties.Settings.Default.ServiceDirectories != null && Properties.Settings.Default.ServiceDirectories.Count > 0)
            {
                // The first entry is replaced even when ServiceDataPath is empty, and any further
                // entries are kept.
                Properties.Settings.Default.ServiceDirectories[0] = this.ServiceDataPath;
            }
            else
            {
                // This branch is also taken when ServiceDirectories is null; a new list is
                // created then, as MainWindow does.
                Properties.Settings.Default.ServiceDirectories ??= new();
                // With a missing or empty list, the path becomes the single first entry, which
                // Sync reads back next time.
                Properties.Settings.Default.ServiceDirectories.Add(this.ServiceDataPath);
            }
            // The ...Open flags are stored as well, so the open or closed state of both proxy
            // sections is restored on the next Sync.
            Properties.Settings.Default.AutoBackupConfigurationFile = this.AutoBackupConfigFile;
            Properties.Settings.Default.RestartServiceWhenSaveConfigurationFile = this.RestartOnSave;
            Properties.Settings.Default.ProxySettingsDravotecOpen = this.ProxySettingsDravotecOpen;
            Properties.Settings.Default.ProxySettingsMicrosoftOpen = this.ProxySettingsMicrosoftOpen;
        }
        #endregion Sync

        #region ProxySettingsDravotecOpenCommand
        /// <summary>
        /// Bound from the view. Each execution flips ProxySettingsDravotecOpen.
        /// </summary>
        public DelegateCommand ProxySettingsDravotecOpenCommand { get { return proxySettingsDravotecOpenCommand; } }
        /// <summary>
        /// Always allowed, so the command can run at any time.
        /// </summary>
        private bool CanExecuteProxySettingsDravotecOpen(object obj)
        {
            return true;
        }
        /// <summary>
        /// The parameter is ignored. Toggling goes through the property so the view gets a change
        /// notice.
        /// </summary>
        private void ExecuteProxySettingsDravotecOpen(object obj)
        {
            ProxySettingsDravotecOpen = !ProxySettingsDravotecOpen;
        }
        #endregion

        #region ProxySettingsMicrosoftOpenCommand
        /// <summary>
        /// Bound from the view. Each execution flips ProxySettingsMicrosoftOpen.
        /// </summary>
        public DelegateCommand ProxySettingsMicrosoftOpenCommand { get { return proxySettingsMicrosoftOpenCommand; } }
        private bool CanExecuteProxySettingsMicrosoftOpen(object obj)
        {
            return true;
        }
        /// <summary>
        /// The parameter is ignored. As with the Dravotec command, toggling does not mark the view
        /// model dirty.
        /// </summary>
        private void ExecuteProxySettingsMicrosoftOpen(object obj)
        {
            ProxySettingsMicrosoftOpen = !ProxySettingsMicrosoftOpen;
        }
        #endregion
    }
}
