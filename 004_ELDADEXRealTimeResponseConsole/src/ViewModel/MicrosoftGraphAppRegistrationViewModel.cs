/*
 * Drives a three-step dialog that registers a new application through Microsoft Graph and writes
 * its id, secret and tenant into the settings view model. OkCommand sets IsUpdating, which
 * disables both commands through their CanExecute checks, and then awaits RegisterApp. RegisterApp
 * signs the user in through MSAL, creates the application, adds a client secret, opens the admin
 * consent page and asks the user to confirm. Only a Yes answer copies the values into
 * MasterViewModel.SettingsViewModel and raises RequestClose; any other result, or an exception,
 * re-enables the commands. The Step properties turn on as each stage is reached and are never
 * turned off.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using ELDADEXRealTimeResponseConsole.Command;
using ELDADEXRealTimeResponseConsole.Properties;
using PrilaVio;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Application = Microsoft.Graph.Application;

namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    internal sealed class MicrosoftGraphAppRegistrationViewModel : BaseViewModel, IRequestCloseViewModel
    {
        /// <summary>
        /// Supplies the settings view model that SyncBack writes into, so it must be non-null by
        /// the time a registration returns Yes.
        /// </summary>
        public MasterViewModel MasterViewModel { get; }

        private string applicationId;
        /// <summary>
        /// Raised by ExecuteCancel, and by ExecuteOk after a Yes result. In the Yes case,
        /// IsUpdating is left true.
        /// </summary>
        public event EventHandler RequestClose;

        public string ApplicationId
        {
            get { return applicationId; }
            set
            {
                if (applicationId == value)
                {
                    return;
                }
                // RegisterApp sets this right after the application is created, so a later failure
                // leaves it filled. ExecuteOk relies on that to tell the user that an app already
                // exists.
                applicationId = value;
                OnPropertyChanged(nameof(ApplicationId));
            }
        }

        private string applicationSecret;
        public string ApplicationSecret
        {
            get { return applicationSecret; }
            set
            {
                if (applicationSecret == value)
                {
                    return;
                }
                applicationSecret = value;
                OnPropertyChanged(nameof(ApplicationSecret));
            }
        }

        private string tenant;
        public string Tenant
        {
            get { return tenant; }
            set
            {
                if (tenant == value)
                {
                    return;
                }
                tenant = value;
                OnPropertyChanged(nameof(Tenant));
            }
        }

        private bool step01Visible;
        public bool Step01Visible
        {
            get { return step01Visible; }
            set
            {
                if (step01Visible == value)
                {
                    return;
                }
                step01Visible = value;
                OnPropertyChanged(nameof(Step01Visible));
            }
        }

        private bool step02Visible;
        public bool Step02Visible
        {
            get { return step02Visible; }
            set
            {
                if (step02Visible == value)
                {
                    return;
                }
                step02Visible = value;
                OnPropertyChanged(nameof(Step02Visible));
            }
        }

        private bool step03Visible;
        public bool Step03Visible
        {
            get { return step03Visible; }
            set
            {
                if (step03Visible == value)
                {
                    return;
                }
                step03Visible = value;
                OnPropertyChanged(nameof(Step03Visible));
            }
        }

        public MicrosoftGraphAppRegistrationViewModel(MasterViewModel masterViewModel)
        {
            MasterViewModel = masterViewModel;

            // Only the first step is visible at the start. RegisterApp turns on steps two and
            // three as it progresses.
            Step01Visible = true;
        }

        #region OkCommand

        private DelegateCommand okCommand;
        public DelegateCommand OkCommand
        {
            get
            {
                if (okCommand == null)
                {
                    // Created on first read and cached. This way the RaiseCanExecuteChanged calls
                    // in ExecuteOk reach the same instance the view bound to.
                    okCommand = new DelegateCommand(ExecuteOk, CanExecuteOk);
                }
                return okCommand;
            }
        }

        private bool CanExecuteOk(object obj)
        {
            // Shares IsUpdating with CanExecuteCancel, so both commands switch between enabled and
            // disabled together.
            return !IsUpdating;
        }

        /// <summary>
        /// Both commands are disabled during registration. Any exception from RegisterApp is shown
        /// to the user, with the id of an app already created, and counts as Cancel, so the dialog
        /// stays open and the commands are enabled again.
        /// </summary>
        private async void ExecuteOk(object obj)
        {
            IsUpdating = true;
            // A command's CanExecute is only re-queried after RaiseCanExecuteChanged, so both
            // commands are notified right after IsUpdating changes.
            OkCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            MessageBoxResult? registrationResult = MessageBoxResult.Cancel;
            try
            {
                registrationResult = await RegisterApp();
            }
            catch (Exception ex)
            {
                registrationResult = MessageBoxResult.Cancel;
                PrilaVio.Controls.MessageBox.Show("The app registration failed: " + ex.Message
                    + (string.IsNullOrEmpty(ApplicationId) ? "" : "\r\n\r\nThe app with the id " + ApplicationId + " was already created and stays registered."),
                    "App registration failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // RegisterApp loops while the answer is No, so it never returns No. This check
            // separates Yes from Cancel or a failure.
            if (registrationResult == MessageBoxResult.Yes)
            {
                // SyncBack runs before RequestClose, so the settings already hold the new values
                // when listeners react. IsUpdating stays true on this path.
                SyncBack();
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            }
            IsUpdating = false;
            OkCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }

        #endregion OkCommand

        #region CancelCommand

        private DelegateCommand cancelCommand;
        public DelegateCommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new DelegateCommand(ExecuteCancel, CanExecuteCancel);
                }
                return cancelCommand;
            }
        }

        private bool CanExecuteCancel(object obj)
        {
            return !IsUpdating;
        }

        private void ExecuteCancel(object obj)
        {
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        #endregion CancelCommand

        private void SyncBack()
        {
            // UserAccount receives the application id and Password the client secret. Tenant is
            // the tenant id captured from the token result during sign-in.
            MasterViewModel.SettingsViewModel.UserAccount = ApplicationId;
            MasterViewModel.SettingsViewModel.Password = ApplicationSecret;
            MasterViewModel.SettingsViewModel.Tenant = Tenant;
        }

        private async Task<MessageBoxResult?> RegisterApp()
        {
            MessageBoxResult? messageBoxResult = MessageBoxResult.Cancel;

            // The delay is in milliseconds, as Thread.Sleep expects, and is waited before the
            // consent page opens. A setting of zero or less falls back to 100. Example: 0 gives
            // 100, while 2500 stays 2500.
            int delay = Settings.Default.ExecuteAdminConsentLinkDelay > 0 ? Settings.Default.ExecuteAdminConsentLinkDelay : 100;
            string[] scopes = new string[] { "Application.ReadWrite.All" };
            string authority = "https://login.microsoftonline.com/organizations";
            // Public client for the configured registration app id. The second WithAuthority
            // argument, true, turns on authority validation.
            IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create(Settings.Default.RegistrationAppId)
                .WithAuthority(authority, true)
                .WithDefaultRedirectUri()
                .Build();
            // Runs for each Graph request. It first tries a cached token for the first account and
            // falls back to interactive sign-in only when MSAL throws MsalUiRequiredException. Any
            // other exception propagates out of the Graph call and is caught in ExecuteOk.
            DelegateAuthenticationProvider auth = new DelegateAuthenticationProvider(
                async (request) =>
                {
                    var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
                    var firstAccount = accounts.FirstOrDefault();

                    AuthenticationResult result;
                    try
                    {
                        result = await publicClientApplication.AcquireTokenSilent(scopes, firstAccount).ExecuteAsync();
                    }
                    catch (MsalUiRequiredException)
                    {
                        result = await publicClientApplication.AcquireTokenInteractive(scopes).ExecuteAsync().ConfigureAwait(false);
                    }

                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
                    // Set from every token result, so Tenant holds the tenant of the account used
                    // for the most recent request.
                    Tenant = result.TenantId;
                });
            GraphServiceClient graphClient = new GraphServiceClient(auth, null);
            // The requested permissions are app roles (Type "Role") on a single resource.
            // SignInAudience limits sign-in to the home tenant, and the redirect list includes the
            // configured redirect URI.
            Application application = new Application
            {
                DisplayName = Settings.Default.ApplicationDisplayName,
                SignInAudience = "AzureADMyOrg",
                RequiredResourceAccess = new System.Collections.Generic.List<RequiredResourceAccess>()
                {
                    new RequiredResourceAccess()
                    {
                        ResourceAppId = "00000003-0000-0000-c000-000000000000",
                        ResourceAccess = new System.Collections.Generic.List<ResourceAccess>()
                        {
                            new ResourceAccess() { Id = new Guid("e2a3a72e-5f79-4c64-b1b1-878b674786c9"), Type = "Role" },
                            new ResourceAccess() { Id = new Guid("b633e1c5-b582-4048-a93e-9f11b44c7e96"), Type = "Role" },
                        }
                    }
                },
                PublicClient = new Microsoft.Graph.PublicClientApplication()
                {
                    RedirectUris = new System.Collections.Generic.List<string>()
                    {
                        "https://login.microsoftonline.com/common/oauth2/nativeclient",
                        Settings.Default.MicrosoftGraphAPIRedirectURI
                    }
                },
            };
            try
            {
                // Create the application, POST https://graph.microsoft.com/v1.0/applications
                Application registeredApplication = await graphClient.Applications.Request().AddAsync(application);
                // Turned on as soon as the application exists and before the secret is added. A
                // failure in AddPassword therefore still leaves step two visible.
                Step02Visible = true;

                // Set the application values
                ApplicationId = registeredApplication.AppId;

                // Create new client secret
                PasswordCredential passwordCredential = new PasswordCredential
                {
                    DisplayName = ""
                };

                // POST https://graph.microsoft.com/v1.0/applications(registeredApplication.id)/addPassword
                var passwordCred = await graphClient.Applications["{" + registeredApplication.Id + "}"].AddPassword(passwordCredential).Request().PostAsync();
                // The secret text is taken straight from the addPassword response into
                // ApplicationSecret, and SyncBack later copies it to the settings.
                ApplicationSecret = passwordCred.SecretText;

                // Built from AppId, the client id, whereas the addPassword call above addresses
                // the application by its object Id.
                string adminConsentLink = "https://login.microsoftonline.com/common/adminconsent?client_id={" + registeredApplication.AppId + "}";

                Step03Visible = true;

                // Give the Web service some time.
                Thread.Sleep(delay);
                // Each No answer opens the consent page again in the default browser and repeats
                // the question. Yes or Cancel ends the loop, and that answer is returned to
                // ExecuteOk.
                do
                {
                    // Consent to the app.
                    System.Diagnostics.Process.Start(adminConsentLink);

                    messageBoxResult = PrilaVio.Controls.MessageBox.Show(
                        "A separate browser window has been opened to the Microsoft website requesting your admin consent for the \"Dravotec ELDADEX Real-Time Response\" app.\r\n\r\nAs soon as you have confirmed/granted the permission there, please click on \"Yes\" below.\r\n\r\nYes - will store the retrieved information in the ELDADEX Real-Time Response settings.\r\nNo - will execute the URL again to repeat the process (in case granting the admin access failed).\r\nCancel - will cancel this operation and return to the ELDADEX Real-Time Response settings.",
                        "Admin Consent",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Exclamation);
                }
                while (messageBoxResult == MessageBoxResult.No);
            }
            catch (Exception)
            {
                throw;
            }
            // Stays Cancel unless the consent prompt was reached and answered with Yes.
            return messageBoxResult;
        }
    }
}
