/*
 * Drives a WPF console that edits a service's configuration and shows the contents of that
 * service's working folders. It holds the BaseConfig whose paths and configuration all other parts
 * read. It wraps the settings and each rule in child view models, and loads jobs, queued events,
 * retry events, log files and error files into observable collections exposed through their
 * default collection views. Commands act on those lists: saving writes the configuration and may
 * leave a temporary file to publish later, rule commands reorder, add and delete rules, and retry
 * and delete commands move or remove event files and then reload. The constructor must create the
 * command objects before filling the lists, because the loaders re-evaluate commands.
 */
using Microsoft.Win32;
using ELDADEXRealTimeResponseConsole.Command;
using ELDADEXRealTimeResponseConsole.Data;
using ELDADEXRealTimeResponseConsole.Properties;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using PrilaVio.Controls;
using QuavaNia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    /// <summary>
    /// IsDirty, IsUpdating, HasErrors and OnPropertyChanged are not declared in this class, so they
    /// come from BaseViewModel; IsDirty covers changes made here (rule order, added or deleted
    /// rules), while each child view model keeps its own flag.
    /// </summary>
    public class MasterViewModel : BaseViewModel
    {


        #region ' Private members '

        /// <summary>
        /// Each collection is paired with the default view obtained from that same instance in the
        /// constructor. The loaders therefore Clear and refill the collection instead of replacing
        /// it, so the view and every control bound to it keep tracking the data.
        /// </summary>
        private ObservableCollection<RuleViewModel> ruleViewModels;
        private ICollectionView rulesListView;

        private ObservableCollection<ELDADEXJobViewModel> jobViewModels;
        private ICollectionView jobListView;

        private ObservableCollection<ELDADEXEventViewModel> queueViewModels;
        private ICollectionView queueListView;

        private ObservableCollection<ELDADEXEventViewModel> retryViewModels;
        private ICollectionView retryListView;

        private ObservableCollection<FileViewModel> logViewModels;
        private ICollectionView logListView;

        private ObservableCollection<FileViewModel> errorViewModels;
        private ICollectionView errorListView;

        /// <summary>
        /// Holds only the bare file name until the constructor combines it with the executable's
        /// folder; from then on it is a full path checked on each CanExecute call.
        /// </summary>
        private string documentationFile = "EN_Admin_Docu_ELDADEX_Real-Time_Response.pdf";

        #region for GUI

        #region for BaseConfig

        public BaseConfig BaseConfig { get; set; }

        #endregion for BaseConfig

        #region for ELDADEXConfiguration

        /// <summary>
        /// Recomputed on every read from the current Windows identity, so it reports the rights of
        /// the running process; being static, it can be read without a MasterViewModel instance.
        /// </summary>
        public static bool RunsAsAdministrator
        {
            get
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }


        #region Properties
        public SettingsViewModel SettingsViewModel { get; set; }
        #endregion Properties

        #endregion for ELDADEXConfiguration

        #region Services

        #region Properties

        public ICollectionView RulesListView { get { return rulesListView; } }

        public ICollectionView JobListView { get { return jobListView; } }

        public ICollectionView QueueListView { get { return queueListView; } }

        public ICollectionView RetryListView { get { return retryListView; } }

        public ICollectionView LogListView { get { return logListView; } }

        public ICollectionView ErrorListView { get { return errorListView; } }

        public string ApplicationVersion
        {
            get
            {
                return string.Format("Version {0}.{1}.{2} (Build {3})",
                                     System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major,
                                     System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor,
                                     System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision,
                                     System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build);
            }
        }

        public ServiceControl ServiceControl { get; set; }
        #endregion Properties

        #endregion Services

        #endregion for GUI

        #endregion private fields

        #region Properties

        /// <summary>
        /// An auto-property without change notification, so each assignment in GetData is followed
        /// by an explicit OnPropertyChanged call for the UI to refresh.
        /// </summary>
        public string EventDataInformationText { get; set; } = "No event data...";

        private bool needToPublish;
        /// <summary>
        /// Set by Save when the configuration went to the temporary file, cleared by Publish.
        /// </summary>
        public bool NeedToPublish { get { return needToPublish; } set { needToPublish = value; OnPropertyChanged(nameof(NeedToPublish)); } }

        /// <summary>
        /// Always set and cleared together with NeedToPublish in ExecuteSave and
        /// ExecutePublishConfigFile; both must be true, with RestartOnSave off, for Publish to be
        /// enabled.
        /// </summary>
        private bool isNotPublished;
        public bool IsNotPublished { get { return isNotPublished; } set { isNotPublished = value; OnPropertyChanged(nameof(IsNotPublished)); } }

        #endregion Properties


        #region ' Constructors '

        /// <summary>
        /// Order matters here: commands are created first because GetLogs, GetErrors, GetRetries
        /// and GetData call RaiseCanExecuteChanged on them, and BaseConfig is assigned before any
        /// loader runs because every loader reads its folder paths.
        /// </summary>
        public MasterViewModel(BaseConfig baseConfig)
        {
            // Service name and status refresh interval both come from the application settings
            // rather than from BaseConfig.
            ServiceControl = new ServiceControl(Settings.Default.ServiceControllerServiceName,
                                                Settings.Default.ServiceControllerServiceStatusRefreshInterval);

            // Publishes the initial "No event data..." text to any binding before the background
            // job load replaces it.
            OnPropertyChanged(nameof(EventDataInformationText));

            #region Initialize command objects

            // Each DelegateCommand pairs an execute action with a predicate; the predicates read
            // the current list and flag state afresh each time RaiseCanExecuteChanged is called,
            // so every state change below is followed by such calls.
            saveCommand = new DelegateCommand(new Action<object>(ExecuteSave),
                                              new Predicate<object>(CanExecuteSave));

            ruleUpCommand = new DelegateCommand(new Action<object>(ExecuteRuleUp),
                                                new Predicate<object>(CanExecuteRuleUp));
            ruleDownCommand = new DelegateCommand(new Action<object>(ExecuteRuleDown),
                                                  new Predicate<object>(CanExecuteRuleDown));
            addNewRuleCommand = new DelegateCommand(new Action<object>(ExecuteAddNewRule),
                                                    new Predicate<object>(CanExecuteAddNewRule));
            deleteRuleCommand = new DelegateCommand(new Action<object>(ExecuteDeleteRule),
                                                    new Predicate<object>(CanExecuteDeleteRule));

            selectFolderCommand = new DelegateCommand(new Action<object>(ExecuteSelectFolder),
                                                      new Predicate<object>(CanExecuteSelectFolder));

            refreshCommand = new DelegateCommand(new Action<object>(ExecuteRefresh),
                                                 new Predicate<object>(CanExecuteRefresh));

            retryEventCommand = new DelegateCommand(new Action<object>(ExecuteRetryEvent),
                                                    new Predicate<object>(CanExecuteRetryEvent));

            logFileOpenCommand = new DelegateCommand(new Action<object>(ExecuteLogFileOpen),
                                                     new Predicate<object>(CanExecuteLogFileOpen));

            openDocumentationCommand = new DelegateCommand(new Action<Object>(ExecuteOpenDocumentation),
                                                           new Predicate<object>(CanExecuteOpenDocumentation));

            openDataFileCommand = new DelegateCommand(new Action<object>(ExecuteOpenDataFile),
                                                      new Predicate<object>(CanExecuteOpenDataFile));

            retryQueueDeleteCommand = new DelegateCommand(new Action<object>(ExecuteRetryQueueDelete),
                                                          new Predicate<object>(CanExecuteRetryQueueDelete));

            publishConfigFileCommand = new DelegateCommand(new Action<object>(ExecutePublishConfigFile),
                                                           new Predicate<object>(CanExecutePublishConfigFile));

            errorFileOpenCommand = new DelegateCommand(new Action<object>(ExecuteErrorFileOpen),
                                                     new Predicate<object>(CanExecuteErrorFileOpen));
            #endregion command objects

            this.BaseConfig = baseConfig;

            // The settings view model is built from the configuration object held at this moment;
            // ExecuteSave later swaps in the object returned by its SyncBack.
            this.SettingsViewModel = new SettingsViewModel(baseConfig.ELDADEXConfiguration);
            // Any settings property change re-evaluates Save and Publish, so editing a field
            // enables the Save button.
            this.SettingsViewModel.PropertyChanged += SettingsViewModel_PropertyChanged;

            #region Initialize rule list
            ruleViewModels = new ObservableCollection<RuleViewModel>();

            foreach (Rule rule in baseConfig.ELDADEXConfiguration.Rules)
            {
                // Each rule view model receives the shared collection, the configuration and this
                // master, and its property changes re-evaluate Save and Publish through the
                // handler attached next.
                RuleViewModel ruleViewModel = new RuleViewModel(rule, ruleViewModels, baseConfig.ELDADEXConfiguration, this);
                ruleViewModel.PropertyChanged += RuleViewModel_PropertyChanged;
                ruleViewModels.Add(ruleViewModel);
            }

            // CurrentChanged re-evaluates Up, Down, Add, Delete, Save and Publish, since those
            // depend on which rule is current.
            rulesListView = CollectionViewSource.GetDefaultView(ruleViewModels);
            rulesListView.CurrentChanged += RulesListView_CurrentChanged;
            #endregion Initialize rule list

            #region Initialize jpb list
            jobViewModels = new ObservableCollection<ELDADEXJobViewModel>();
            // Jobs are read from disk on a thread-pool task so the window is not held up; GetData
            // hands the finished list to the UI thread itself.
            Task.Run(() => { GetData(); });

            jobListView = CollectionViewSource.GetDefaultView(jobViewModels);
            jobListView.CurrentChanged += JobListView_CurrentChanged;

            #endregion Initialize jpb list

            #region Initialize queue list
            queueViewModels = new ObservableCollection<ELDADEXEventViewModel>();
            // Loaded before queueListView exists; GetQueue only touches the collection, so that
            // order is harmless.
            GetQueue();

            queueListView = CollectionViewSource.GetDefaultView(queueViewModels);
            queueListView.CurrentChanged += QueueListView_CurrentChanged;
            #endregion Initialize queue list

            #region Initialize retry list
            retryViewModels = new ObservableCollection<ELDADEXEventViewModel>();
            GetRetries();


            retryListView = CollectionViewSource.GetDefaultView(retryViewModels);
            retryListView.CurrentChanged += RetryListView_CurrentChanged;
            #endregion Initialize retry list

            #region Initialize error list
            errorViewModels = new ObservableCollection<FileViewModel>();
            // On this first call errorListView is still null, so GetErrors skips
            // MoveCurrentToFirst; later refreshes move the current item back to the first file.
            GetErrors();


            errorListView = CollectionViewSource.GetDefaultView(errorViewModels);
            errorListView.CurrentChanged += ErrorListView_CurrentChanged;
            #endregion Initialize error list

            #region Initialize log list
            logViewModels = new ObservableCollection<FileViewModel>();
            // As with the error list, logListView is still null here, so the move to the first
            // file only happens on later refreshes.
            GetLogs();

            logListView = CollectionViewSource.GetDefaultView(logViewModels);
            logListView.CurrentChanged += LogListView_CurrentChanged;
            #endregion Initialize log list

            // The documentation is expected beside the running executable: with the executable in
            // folder F, documentationFile becomes F combined with the PDF name.
            FileInfo fiHost = new FileInfo(Process.GetCurrentProcess().MainModule.FileName);

            documentationFile = Path.Combine(fiHost.DirectoryName, documentationFile);

            // The configuration has just been loaded, so the console starts clean and Save stays
            // disabled until an edit; afterwards every command's enablement is recomputed once.
            IsDirty = false;
            this.SaveCommand.RaiseCanExecuteChanged();
            this.RuleUpCommand.RaiseCanExecuteChanged();
            this.RuleDownCommand.RaiseCanExecuteChanged();
            this.AddNewRuleCommand.RaiseCanExecuteChanged();
            this.DeleteRuleCommand.RaiseCanExecuteChanged();
            this.SelectFolderCommand.RaiseCanExecuteChanged();
            this.RefreshCommand.RaiseCanExecuteChanged();
            this.RetryEventCommand.RaiseCanExecuteChanged();
            this.LogFileOpenCommand.RaiseCanExecuteChanged();
            this.OpenDocumentationCommand.RaiseCanExecuteChanged();
            this.OpenDataFileCommand.RaiseCanExecuteChanged();
            this.RetryQueueDeleteCommand.RaiseCanExecuteChanged();
            this.PublishConfigFileCommand.RaiseCanExecuteChanged();
            // AppRegistrationCommand and OpenApplicationDataFolderCommand are created lazily in
            // their getters, so these two calls are what first create them.
            this.AppRegistrationCommand.RaiseCanExecuteChanged();
            this.OpenApplicationDataFolderCommand.RaiseCanExecuteChanged();
            this.ErrorFileOpenCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Rebuilds the log list from the files matching *.log in BaseConfig.LogPath and then
        /// re-evaluates the open command, since the list may have gone empty or filled.
        /// </summary>
        private void GetLogs()
        {
            #region Initialize log view
            logViewModels.Clear();
            foreach (FileInfo logFileInfo in Files.GetTextFiles(BaseConfig.LogPath, "*.log"))
            {
                logViewModels.Add(new FileViewModel(logFileInfo));
            }

            // Placing the view on the first file gives CanExecuteLogFileOpen a current item to
            // mark as selected.
            if (logListView != null) logListView.MoveCurrentToFirst();

            LogFileOpenCommand.RaiseCanExecuteChanged();
            #endregion Initialize log view
        }

        /// <summary>
        /// Same procedure as GetLogs, but for files matching *.err in BaseConfig.ErrorPath.
        /// </summary>
        private void GetErrors()
        {
            #region Initialize error view
            errorViewModels.Clear();
            foreach (FileInfo errorFileInfo in Files.GetTextFiles(BaseConfig.ErrorPath, "*.err"))
            {
                errorViewModels.Add(new FileViewModel(errorFileInfo));
            }

            if (errorListView != null) errorListView.MoveCurrentToFirst();

            ErrorFileOpenCommand.RaiseCanExecuteChanged();
            #endregion Initialize error view
        }

        /// <summary>
        /// Runs either on a thread-pool task (constructor, Refresh) or directly (after deleting
        /// retry events). The whole job list is read into a local list first, so the bound
        /// collection changes only in one block, and the information text shows "Loading data..."
        /// meanwhile.
        /// </summary>
        private void GetData()
        {
            EventDataInformationText = "Loading data...";
            OnPropertyChanged(nameof(EventDataInformationText));

            List<ELDADEXJobViewModel> jobs = new List<ELDADEXJobViewModel>();
            foreach (string fileName in Files.GetELDADEXJobFiles(BaseConfig.DataPath, "*.json"))
            {
                // Each job file under DataPath matching *.json is read as UTF-8 and wrapped in a
                // job view model.
                jobs.Add(new ELDADEXJobViewModel(new ELDADEXJob(fileName, System.Text.Encoding.UTF8)));
            }

            // Collections bound to WPF views must be changed on the dispatcher thread; Invoke
            // blocks until the UI thread has replaced the contents, so the text reset below
            // happens only after the list is filled.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                jobViewModels.Clear();
                foreach (ELDADEXJobViewModel job in jobs)
                {
                    jobViewModels.Add(job);
                }
                OpenDataFileCommand.RaiseCanExecuteChanged();
            }));

            EventDataInformationText = "No event data...";
            OnPropertyChanged(nameof(EventDataInformationText));
        }

        /// <summary>
        /// Rebuilds the queued-event list from *.json files in BaseConfig.QueuePath; no command
        /// depends on this list, so nothing is re-evaluated.
        /// </summary>
        private void GetQueue()
        {
            #region Initialize queue view
            queueViewModels.Clear();
            foreach (ELDADEXEvent eldadexEvent in Files.GetELDADEXEvents(BaseConfig.QueuePath, "*.json"))
            {
                queueViewModels.Add(new ELDADEXEventViewModel(eldadexEvent));
            }
            #endregion Initialize queue view
        }

        /// <summary>
        /// Rebuilds the retry list from *.json files in BaseConfig.RetryPath. Each reload creates
        /// new event view models, so earlier selection and error marks are lost.
        /// </summary>
        private void GetRetries()
        {
            #region Initialize retry view
            retryViewModels.Clear();
            foreach (ELDADEXEvent eldadexEvent in Files.GetELDADEXEvents(BaseConfig.RetryPath, "*.json"))
            {
                retryViewModels.Add(new ELDADEXEventViewModel(eldadexEvent));
            }

            // The first retry event is preselected so Retry and Delete are enabled as soon as the
            // list has any entry; these commands read IsSelected flags, not the view's current
            // item.
            if (retryViewModels.Count > 0)
            {
                retryViewModels[0].IsSelected = true;
            }

            RetryEventCommand.RaiseCanExecuteChanged();
            RetryQueueDeleteCommand.RaiseCanExecuteChanged();

            #endregion Initialize retry view
        }


        #endregion ' Constructors '

        #region ' Properties '

        #region Commands

        #region LogFileOpenCommand


        private DelegateCommand logFileOpenCommand;
        public DelegateCommand LogFileOpenCommand
        {
            get { return logFileOpenCommand; }
        }

        /// <summary>
        /// Beyond checking, this predicate marks the view's current log file as selected, so
        /// selection follows the list cursor. It only ever sets the flag to true; the loop then
        /// enables the command if any file is flagged.
        /// </summary>
        private bool CanExecuteLogFileOpen(object obj)
        {
            if (logViewModels == null || logViewModels.Count == 0) return false;

            if (logListView.CurrentItem != null)
            {
                ((FileViewModel)logListView.CurrentItem).IsSelected = true;
            }

            foreach (FileViewModel logFileViewModel in logViewModels)
            {
                if (logFileViewModel.IsSelected) return true;
            }
            return false;
        }

        /// <summary>
        /// Opens every flagged log file, one call per file, passing ".txt" along with each file.
        /// </summary>
        private void ExecuteLogFileOpen(object obj)
        {
            if (logViewModels == null || logViewModels.Count == 0) return;

            foreach (FileViewModel logFileViewModel in logViewModels)
            {
                if (logFileViewModel.IsSelected)
                {
                    ToolBox.OpenFileWithAssociatedApplication(logFileViewModel.FileInfo, ".txt");
                }
            }
        }
        #endregion LogFileOpenCommand

        #region ErrorFileOpenCommand


        private DelegateCommand errorFileOpenCommand;
        public DelegateCommand ErrorFileOpenCommand
        {
            get { return errorFileOpenCommand; }
        }

        /// <summary>
        /// Same pattern as CanExecuteLogFileOpen: the error view's current file is flagged selected
        /// before any flagged file is looked for.
        /// </summary>
        private bool CanExecuteErrorFileOpen(object obj)
        {
            if (errorViewModels == null || errorViewModels.Count == 0) return false;

            if (errorListView.CurrentItem != null)
            {
                ((FileViewModel)errorListView.CurrentItem).IsSelected = true;
            }

            foreach (FileViewModel errorFileViewModel in errorViewModels)
            {
                if (errorFileViewModel.IsSelected) return true;
            }
            return false;
        }

        /// <summary>
        /// Opens every flagged error file in turn, each with ".txt" passed along.
        /// </summary>
        private void ExecuteErrorFileOpen(object obj)
        {
            if (errorViewModels == null || errorViewModels.Count == 0) return;

            foreach (FileViewModel errorFileViewModel in errorViewModels)
            {
                if (errorFileViewModel.IsSelected)
                {
                    ToolBox.OpenFileWithAssociatedApplication(errorFileViewModel.FileInfo, ".txt");
                }
            }
        }
        #endregion ErrorFileOpenCommand

        #region RetryEventCommand


        private DelegateCommand retryEventCommand;
        public DelegateCommand RetryEventCommand
        {
            get { return retryEventCommand; }
        }

        /// <summary>
        /// Enabled only when at least one retry event carries IsSelected; an empty list disables it
        /// at once.
        /// </summary>
        private bool CanExecuteRetryEvent(object obj)
        {
            if (retryViewModels == null || retryViewModels.Count == 0) return false;

            foreach (ELDADEXEventViewModel eldadexEventViewModel in retryViewModels)
            {
                if (eldadexEventViewModel.IsSelected) return true;
            }
            return false;
        }

        /// <summary>
        /// A retry moves each selected event file back into the queue folder under the same name,
        /// for the service to pick up again. A failed move does not stop the loop. Both lists are
        /// reloaded afterwards, so the moved events show up under the queue, and each event whose
        /// move failed is marked with the error in the reloaded retry list.
        /// </summary>
        private void ExecuteRetryEvent(object obj)
        {
            if (retryViewModels == null || retryViewModels.Count == 0) return;

            List<string> failedFileNames = new List<string>();
            foreach (ELDADEXEventViewModel eldadexEventViewModel in retryViewModels)
            {
                if (eldadexEventViewModel.IsSelected)
                {
                    // The event keeps its file name and only changes folder: for a retry file
                    // named a.json the target is a.json inside BaseConfig.QueuePath.
                    FileInfo eventFileInfo = new FileInfo(eldadexEventViewModel.FileName);
                    string queueFileName = Path.Combine(BaseConfig.QueuePath, eventFileInfo.Name);

                    try
                    {
                        // File.Move throws when the target already exists or the source is gone;
                        // the catch records the event so the loop goes on with the others.
                        File.Move(eventFileInfo.FullName, queueFileName);
                    }
                    catch
                    {
                        failedFileNames.Add(eldadexEventViewModel.FileName);
                    }

                }
            }
            // The queue is reloaded before the retry list so moved events appear there, and the
            // error marks are set after GetRetries because the reload replaces the view models;
            // they are matched again by FileName.
            GetQueue();
            GetRetries();
            foreach (ELDADEXEventViewModel eldadexEventViewModel in retryViewModels.Where(e => failedFileNames.Contains(e.FileName)))
            {
                eldadexEventViewModel.HasErrors = true;
                eldadexEventViewModel.ErrorMessage = "File moving error.";
            }
        }
        #endregion RetryEventCommand

        #region RetryQueueDeleteCommand


        private DelegateCommand retryQueueDeleteCommand;
        public DelegateCommand RetryQueueDeleteCommand
        {
            get { return retryQueueDeleteCommand; }
        }

        /// <summary>
        /// Same condition as CanExecuteRetryEvent: at least one retry event must carry IsSelected.
        /// </summary>
        private bool CanExecuteRetryQueueDelete(object obj)
        {
            if (retryViewModels == null || retryViewModels.Count == 0) return false;

            foreach (ELDADEXEventViewModel eldadexEventViewModel in retryViewModels)
            {
                if (eldadexEventViewModel.IsSelected) return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing is deleted unless the operator confirms. For each selected event, the retry file
        /// is removed. If the matching job file exists in the data folder, it is marked
        /// JobDeletedManually. Each event whose deletion failed is marked with the error in the
        /// reloaded retry list.
        /// </summary>
        private void ExecuteRetryQueueDelete(object obj)
        {
            if (retryViewModels == null || retryViewModels.Count == 0) return;

            // The confirmation dialog comes from the PrilaVio.Controls library rather than WPF,
            // but it uses the WPF button and image enums.
            var result = PrilaVio.Controls.MessageBox.Show("Delete selected ELDADEX Events?",
                                             "Delete Events...",
                                             MessageBoxButton.YesNo,
                                             MessageBoxImage.Exclamation);

            if (result != MessageBoxResult.Yes) return;

            List<string> failedFileNames = new List<string>();
            foreach (ELDADEXEventViewModel eldadexEventViewModel in retryViewModels)
            {
                if (eldadexEventViewModel.IsSelected)
                {
                    FileInfo eventFileInfo = new FileInfo(eldadexEventViewModel.FileName);

                    try
                    {
                        // The event file is deleted first; if the job update after it throws, the
                        // event is still listed as failed, but as its file is gone it no longer
                        // appears in the reloaded list to carry the mark.
                        File.Delete(eventFileInfo.FullName);
                        // The job file name is the result of ToolBox.RemoveFileExtension on the
                        // event name, then "@@", the job id and the event's extension; if that
                        // yields e1 for event e1.json with job id 42, the path is e1@@42.json in
                        // BaseConfig.DataPath.
                        string jobFileName = Path.Combine(BaseConfig.DataPath, 
                            ToolBox.RemoveFileExtension(eventFileInfo.Name, eventFileInfo.Extension) + "@@" + eldadexEventViewModel.JobId + eventFileInfo.Extension);
                        if (File.Exists(jobFileName))
                        {
                            // A job object is built from that path, its ActionResult set to
                            // JobDeletedManually, and written back to disk.
                            new ELDADEXJob(jobFileName) { ActionResult = ELDADEXJob.ActionResults.JobDeletedManually}.Write();
                        }
                    }
                    catch
                    {
                        failedFileNames.Add(eldadexEventViewModel.FileName);
                    }
                }
            }
            // Called directly, not through Task.Run, so the job list with the changed results is
            // rebuilt before the retry list is reloaded and marked.
            GetData();
            GetRetries();
            foreach (ELDADEXEventViewModel eldadexEventViewModel in retryViewModels.Where(e => failedFileNames.Contains(e.FileName)))
            {
                eldadexEventViewModel.HasErrors = true;
                eldadexEventViewModel.ErrorMessage = "File deletion error.";
            }
        }
        #endregion RetryQueueDeleteCommand

        #region RefreshCommand

        private DelegateCommand refreshCommand;
        public DelegateCommand RefreshCommand
        {
            get { return refreshCommand; }
        }

        private bool CanExecuteRefresh(object obj)
        {
            return true;
        }

        /// <summary>
        /// Service status is refreshed before and after the reloads. Queue, retries, logs and
        /// errors are reloaded on the calling thread; only the job data goes to a background task,
        /// so it may still be loading when this method returns.
        /// </summary>
        private void ExecuteRefresh(object obj)
        {
            ServiceControl.RefreshAllMembers();

            GetQueue();
            GetRetries();
            GetLogs();
            GetErrors();
            Task.Run(() => { GetData(); });

            ServiceControl.RefreshAllMembers();
        }
        #endregion RefreshCommand

        #region OpenDocumentationCommand

        private DelegateCommand openDocumentationCommand;
        public DelegateCommand OpenDocumentationCommand
        {
            get { return openDocumentationCommand; }
        }


        /// <summary>
        /// Enabled only while the PDF exists at the path built in the constructor.
        /// </summary>
        private bool CanExecuteOpenDocumentation(object obj)
        {
            return File.Exists(documentationFile);
        }

        /// <summary>
        /// The existence check is repeated because the file may have vanished since enablement was
        /// computed; any exception from starting it is swallowed, and the command is re-evaluated
        /// so a missing file disables the button.
        /// </summary>
        private void ExecuteOpenDocumentation(object obj)
        {
            try
            {
                if (File.Exists(documentationFile))
                {
                    Process.Start(documentationFile);
                }
            }
            catch { }

            OpenDocumentationCommand.RaiseCanExecuteChanged();
        }

        #endregion OpenDocumentationCommand

        #region OpenApplicationDataFolderCommand

        private DelegateCommand openApplicationDataFolderCommand;
        public DelegateCommand OpenApplicationDataFolderCommand
        {
            get
            {
                #region Initialize command (if necessary)
                // Created on first read of the property; the constructor's RaiseCanExecuteChanged
                // call is that first read.
                if (openApplicationDataFolderCommand == null)
                {
                    openApplicationDataFolderCommand = new DelegateCommand(
                            new Action<object>(ExecuteOpenApplicationDataFolder),
                            new Predicate<object>(CanExecuteOpenApplicationDataFolder));
                }
                #endregion Initialize command (if necessary)
                return openApplicationDataFolderCommand;
            }
        }

        /// <summary>
        /// The folder must exist now; the check is repeated on every re-evaluation.
        /// </summary>
        private bool CanExecuteOpenApplicationDataFolder(object obj)
        {
            return Directory.Exists(BaseConfig.AppDataPath);
        }

        private void ExecuteOpenApplicationDataFolder(object obj)
        {
            // Starts Explorer with BaseConfig.AppDataPath as its argument so the folder opens in a
            // new window.
            Process.Start("explorer.exe", BaseConfig.AppDataPath);
        }
        #endregion OpenApplicationDataFolderCommand

        #region OpenDataFileCommand


        private DelegateCommand openDataFileCommand;
        public DelegateCommand OpenDataFileCommand
        {
            get { return openDataFileCommand; }
        }

        /// <summary>
        /// Like the log predicate, it flags the job view's current item as selected before checking
        /// whether any job is flagged.
        /// </summary>
        private bool CanExecuteOpenDataFile(object obj)
        {
            if (jobViewModels == null || jobViewModels.Count == 0) return false;

            if (jobListView.CurrentItem != null)
            {
                ((ELDADEXJobViewModel)jobListView.CurrentItem).IsSelected = true;
            }

            foreach (ELDADEXJobViewModel jobViewModel in jobViewModels)
            {
                if (jobViewModel.IsSelected) return true;
            }
            return false;
        }
        /// <summary>
        /// Each flagged job file is started on its own and any exception is swallowed per file, so
        /// one failure does not stop the rest.
        /// </summary>
        private void ExecuteOpenDataFile(object obj)
        {
            if (jobViewModels == null || jobViewModels.Count == 0) return;

            foreach (ELDADEXJobViewModel jobViewModel in jobViewModels)
            {
                if (jobViewModel.IsSelected)
                {
                    try
                    {
                        if (File.Exists(jobViewModel.FileInfo.FullName)) Process.Start(jobViewModel.FileInfo.FullName);
                    }
                    catch { }
                }
            }
        }
        #endregion OpenDataFileCommand

        #region AppRegistrationCommand


        private DelegateCommand appRegistrationCommand;
        public DelegateCommand AppRegistrationCommand
        {
            get
            {
                #region Initialize command (if necessary)
                if (appRegistrationCommand == null)
                {
                    appRegistrationCommand = new DelegateCommand(
                            new Action<object>(ExecuteAppRegistration),
                            new Predicate<object>(CanExecuteAppRegistration));
                }
                #endregion Initialize command (if necessary)
                return appRegistrationCommand;
            }
        }

        /// <summary>
        /// Always enabled; the registration dialog can be opened at any time.
        /// </summary>
        private bool CanExecuteAppRegistration(object obj)
        {
            return true;
        }
        /// <summary>
        /// The dialog's view model is given this master as its context, and ShowDialog blocks until
        /// the modal window is closed.
        /// </summary>
        private void ExecuteAppRegistration(object obj)
        {
            MicrosoftGraphAppRegistrationViewModel appRegistrationViewModel = new MicrosoftGraphAppRegistrationViewModel(this);
            View.MicrosoftGraphAppRegistrationWindow window = new View.MicrosoftGraphAppRegistrationWindow();
            window.DataContext = appRegistrationViewModel;
            window.ShowDialog();
        }
        #endregion AppRegistrationCommand

        #region SelectFolderCommand


        private DelegateCommand selectFolderCommand;
        public DelegateCommand SelectFolderCommand
        {
            get { return selectFolderCommand; }
        }

        private bool CanExecuteSelectFolder(object obj)
        {
            return true;
        }

        /// <summary>
        /// The dialog starts at the current ServiceDataPath; a cancelled or blank choice leaves the
        /// setting unchanged, because GetFolder returns null then.
        /// </summary>
        private void ExecuteSelectFolder(object obj)
        {
            string folderName = GetFolder(SettingsViewModel.ServiceDataPath,
                "Please select the folder in which the Dravotec ELDADEX Service data is stored.");
            if (!String.IsNullOrWhiteSpace(folderName))
            {
                SettingsViewModel.ServiceDataPath = folderName;
            }
        }


        /// <summary>
        /// Uses the Windows Forms folder browser, disposed by the using block; only an OK result
        /// returns the chosen path, every other result returns null.
        /// </summary>
        private string GetFolder(string folder, string description = "Please select a folder...")
        {

            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.SelectedPath = folder;
                fbd.Description = description;
                System.Windows.Forms.DialogResult results = fbd.ShowDialog();

                if (results == System.Windows.Forms.DialogResult.OK)
                {
                    return fbd.SelectedPath;
                }
            }
            return null;
        }
        #endregion SelectFolderCommand

        #region SaveCommand

        public static bool ConfigIsBeingUpdated = false;

        /// <summary>
        /// The parameter decides whether errors block saving: with null or false, any error in
        /// rules, settings or this view model disables Save; with true or any other object that
        /// check is skipped. Example: obj true and settings with errors gives true, since HasErrors
        /// then counts as a change.
        /// </summary>
        public bool CanExecuteSave(object obj)
        {
            #region Check for errors in all viewmodels
            // The inner if belongs to the outer condition, so ConfigHasErrors runs only for a null
            // or false parameter.
            if (obj == null || (obj.GetType() == typeof(bool) && !(bool)obj)) if (ConfigHasErrors()) return false;
            #endregion Check for errors in all viewmodels

            #region Don't allow to save if currently the writing of these data is occurring
            // While ExecuteSave is writing, IsUpdating is true, so Save cannot start a second
            // write.
            if(IsUpdating) return false;
            #endregion Don't allow to save if currently the writing of these data is occurring

            #region if any viewmodel is in "dirty" state, allow saving
            if (IsDirty) return true;

            if (SettingsViewModel != null)
            {
                if (SettingsViewModel.IsDirty || SettingsViewModel.HasErrors) return true;
            }

            if (ruleViewModels != null)
            {
                foreach (RuleViewModel ruleViewModel in ruleViewModels)
                {
                    if (ruleViewModel.IsDirty) return true;
                }
            }
            #endregion if any viewmodel is in "dirty" state, allow saving

            return false;
        }

        /// <summary>
        /// Sets IsUpdating and re-evaluates first, so Save and Publish show disabled during the
        /// write.
        /// </summary>
        private void ExecuteSave(object obj)
        {
            IsUpdating = true;

            SaveCommand.RaiseCanExecuteChanged();
            PublishConfigFileCommand.RaiseCanExecuteChanged();

            // Changes in Serviceconfiguration?
            if (SettingsViewModel.IsDirty)
            {
                // SyncBack returns a configuration object that replaces the one in BaseConfig;
                // this must happen before the rules are assigned below, or the rules would be set
                // on the discarded object.
                BaseConfig.ELDADEXConfiguration = SettingsViewModel.SyncBack();
                SettingsViewModel.IsDirty = false;
            }

            // Changes in Rulesets?
            List<Rule> rules = new List<Rule>();
            // All rules are collected, dirty or not, in the collection's current order, so moves,
            // additions and deletions are written too; only dirty rules are synced back first.
            foreach (RuleViewModel ruleViewModel in ruleViewModels)
            {
                if (ruleViewModel.IsDirty)
                {
                    ruleViewModel.SyncBack();
                    ruleViewModel.IsDirty = false;
                }
                rules.Add(ruleViewModel.Rule);
            }
            BaseConfig.ELDADEXConfiguration.Rules = rules.ToArray();
            // RestartOnSave decides the argument passed to Write; the check below then tells from
            // the temporary file whether publishing is pending.
            BaseConfig.Write(!SettingsViewModel.RestartOnSave);

            // With RestartOnSave off and a temporary file present, the change waits for Publish;
            // in every other case the publish flags are cleared.
            if(!SettingsViewModel.RestartOnSave && File.Exists(BaseConfig.BuildTempFileName(BaseConfig.ConfigFileName)))
            {
                NeedToPublish = true;
                IsNotPublished = true;
            }
            else
            {
                NeedToPublish = false;
                IsNotPublished = false;
            }

            IsDirty = false;
            IsUpdating = false;

            this.SaveCommand.RaiseCanExecuteChanged();
            this.PublishConfigFileCommand.RaiseCanExecuteChanged();
        }
        #endregion SaveCommand

        #region PublishConfigFileCommand

        private DelegateCommand saveCommand;
        public DelegateCommand SaveCommand
        {
            get { return saveCommand; }
        }


        private DelegateCommand publishConfigFileCommand;
        public DelegateCommand PublishConfigFileCommand
        {
            get { return publishConfigFileCommand; }
        }

        /// <summary>
        /// Publish needs all three: RestartOnSave off, a save that left a temporary file, and no
        /// publish done since.
        /// </summary>
        private bool CanExecutePublishConfigFile(object obj)
        {
            return (!SettingsViewModel.RestartOnSave && NeedToPublish && IsNotPublished);
        }

        /// <summary>
        /// The temporary file overwrites the configuration file and is then deleted. If it no
        /// longer exists, nothing changes and both flags stay set.
        /// </summary>
        private void ExecutePublishConfigFile(object obj)
        {
            string tempFileName = BaseConfig.BuildTempFileName(BaseConfig.ConfigFileName);
            if (File.Exists(tempFileName))
            {
                File.Copy(tempFileName, BaseConfig.ConfigFileName, true);
                File.Delete(tempFileName);
                NeedToPublish = false;
                IsNotPublished = false;
                PublishConfigFileCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion PublishConfigFileCommand

        /// <summary>
        /// True when any rule, the settings or this view model reports errors; CanExecuteSave uses
        /// it to block saving.
        /// </summary>
        public bool ConfigHasErrors()
        {
            //check rules for errors
            return ruleViewModels.Any(rule => rule.HasErrors) || SettingsViewModel.HasErrors || HasErrors;
        }

        #region RuleUpCommand


        private DelegateCommand ruleUpCommand;
        public DelegateCommand RuleUpCommand
        {
            get { return ruleUpCommand; }
        }

        /// <summary>
        /// False for the first rule (position 0) and when no rule is current (position -1).
        /// </summary>
        private bool CanExecuteRuleUp(object obj)
        {
            return (ruleViewModels != null && ruleViewModels.Count > 0 && rulesListView.CurrentPosition > 0);
        }
        /// <summary>
        /// Swaps the current rule with the one above it: with the current rule at position 2, it
        /// moves to 1. The handler is then called directly so every rule command is re-evaluated
        /// for the new order.
        /// </summary>
        private void ExecuteRuleUp(object obj)
        {
            if (ruleViewModels != null && ruleViewModels.Count > 0 && rulesListView.CurrentPosition > 0)
            {
                ruleViewModels.Move(rulesListView.CurrentPosition, rulesListView.CurrentPosition - 1);
                IsDirty = true;
            }
            RulesListView_CurrentChanged(null, null);
        }
        #endregion RuleUpCommand

        #region RuleDownCommand


        private DelegateCommand ruleDownCommand;
        public DelegateCommand RuleDownCommand
        {
            get { return ruleDownCommand; }
        }

        /// <summary>
        /// False when the current rule is the last one: with three rules, position 2 is not below
        /// 2.
        /// </summary>
        private bool CanExecuteRuleDown(object obj)
        {
            return (ruleViewModels != null && ruleViewModels.Count > 0 && rulesListView.CurrentPosition < ruleViewModels.Count - 1);
        }

        /// <summary>
        /// Moves the current rule one place down, marks the order as changed and re-evaluates the
        /// rule commands through the handler.
        /// </summary>
        private void ExecuteRuleDown(object obj)
        {
            if (ruleViewModels != null && ruleViewModels.Count > 0 && rulesListView.CurrentPosition < ruleViewModels.Count - 1)
            {
                ruleViewModels.Move(rulesListView.CurrentPosition, rulesListView.CurrentPosition + 1);
                IsDirty = true;
            }
            RulesListView_CurrentChanged(null, null);
        }
        #endregion RuleDownCommand

        #region AddNewRuleCommand


        private DelegateCommand addNewRuleCommand;
        public DelegateCommand AddNewRuleCommand
        {
            get { return addNewRuleCommand; }
        }

        private bool CanExecuteAddNewRule(object obj)
        {
            return true;
        }

        /// <summary>
        /// The new rule gets the first free "New rule n" name and the junk-folder default type, and
        /// is inserted right after the current rule: with the current rule at p it lands at p + 1
        /// and becomes current.
        /// </summary>
        private void ExecuteAddNewRule(object obj)
        {
            RuleViewModel ruleViewModel = new RuleViewModel(new Rule(GetNewRuleName(), DefaultRuleTypes.MoveMessagesToRecipientsJunkFolder), ruleViewModels, BaseConfig.ELDADEXConfiguration, this);
            ruleViewModel.PropertyChanged += RuleViewModel_PropertyChanged;
            ruleViewModels.Insert(rulesListView.CurrentPosition + 1, ruleViewModel);
            rulesListView.MoveCurrentToPosition(rulesListView.CurrentPosition + 1);

            IsDirty = true;
            RulesListView_CurrentChanged(null, null);
        }
        #endregion AddNewRuleCommand

        #region DeleteRuleCommand


        private DelegateCommand deleteRuleCommand;
        public DelegateCommand DeleteRuleCommand
        {
            get { return deleteRuleCommand; }
        }

        /// <summary>
        /// Enabled whenever some rule is current; the removal uses that position.
        /// </summary>
        private bool CanExecuteDeleteRule(object obj)
        {
            return (ruleViewModels != null && ruleViewModels.Count > 0 && rulesListView.CurrentPosition >= 0);
        }

        private void ExecuteDeleteRule(object obj)
        {
            if (ruleViewModels != null && ruleViewModels.Count > 0 && rulesListView.CurrentPosition >= 0)
            {
                // The handlers are detached before removal, so the removed rule can no longer
                // re-enable Save or follow version changes, and is not kept alive by the settings.
                ruleViewModels[rulesListView.CurrentPosition].PropertyChanged -= RuleViewModel_PropertyChanged;
                // The rule's handler is taken from the same position before RemoveAt, so it
                // belongs to the rule being removed.
                SettingsViewModel.ExchangeVersionHasChanged -= ruleViewModels[rulesListView.CurrentPosition].SettingsViewModel_ExchangeVersionHasChanged;
                ruleViewModels.RemoveAt(rulesListView.CurrentPosition);
                IsDirty = true;
            }
            RulesListView_CurrentChanged(null, null);
        }
        #endregion DeleteRuleCommand

        #endregion Commands
        #region Events

        /// <summary>
        /// Also called directly with null arguments after each rule command, since the arguments
        /// are not used.
        /// </summary>
        void RulesListView_CurrentChanged(object sender, EventArgs e)
        {
            #region redetermine actions to check for enablement / disablement of option buttons
            this.RuleUpCommand.RaiseCanExecuteChanged();
            this.RuleDownCommand.RaiseCanExecuteChanged();
            this.AddNewRuleCommand.RaiseCanExecuteChanged();
            this.DeleteRuleCommand.RaiseCanExecuteChanged();
            this.SaveCommand.RaiseCanExecuteChanged();
            this.PublishConfigFileCommand.RaiseCanExecuteChanged();
            #endregion redetermine actions to check for enablement / disablement of option buttons
        }

        #region RuleViewModel_PropertyChanged

        /// <summary>
        /// Any change inside a rule may make it dirty or erroneous, so Save and Publish are
        /// re-evaluated.
        /// </summary>
        void RuleViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SaveCommand.RaiseCanExecuteChanged();
            PublishConfigFileCommand.RaiseCanExecuteChanged();
        }

        #endregion RuleViewModel_PropertyChanged

        #endregion Events

        #region Methods

        /// <summary>
        /// Method to find out a not used rule name
        /// </summary>
        /// <returns>Non existing rule name</returns>
        public string GetNewRuleName()
        {
            // Counts up from 1 until a name is free: with "New rule 1" and "New rule 2" present,
            // the loop tests 1 and 2 and returns "New rule 3".
            string nameBase = "New rule ";
            int nameIndex = 1;
            while (RuleNameExists(nameBase + nameIndex.ToString()))
            {
                nameIndex += 1;
            }
            return nameBase + nameIndex.ToString();
        }

        /// <summary>
        /// A rule's Id serves as its name. Both sides are trimmed and compared case-sensitively;
        /// blank values become "", so a blank name matches any rule with a blank Id, and " New rule
        /// 1 " matches "New rule 1".
        /// </summary>
        public bool RuleNameExists(string name)
        {
            foreach (RuleViewModel ruleViewModel in ruleViewModels)
            {
                string ruleName = String.IsNullOrWhiteSpace(ruleViewModel.Id) ? "" : ruleViewModel.Id.Trim();
                string wantedName = String.IsNullOrWhiteSpace(name) ? "" : name.Trim();
                if (ruleName == wantedName) return true;
            }
            return false;
        }
        #endregion Methods


        #endregion ' Properties '

        #region Events

        /// <summary>
        /// Settings edits may make the settings dirty or erroneous, so Save and Publish are
        /// re-evaluated.
        /// </summary>
        void SettingsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            SaveCommand.RaiseCanExecuteChanged();
            PublishConfigFileCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// A change of the current retry row re-evaluates the Retry command.
        /// </summary>
        void RetryListView_CurrentChanged(object sender, EventArgs e)
        {
            retryEventCommand.RaiseCanExecuteChanged();
        }

        private void QueueListView_CurrentChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The predicate run here also flags the newly current job as selected.
        /// </summary>
        void JobListView_CurrentChanged(object sender, EventArgs e)
        {
            OpenDataFileCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Through CanExecuteLogFileOpen, the newly current log file is flagged selected and the
        /// open command re-evaluated.
        /// </summary>
        void LogListView_CurrentChanged(object sender, EventArgs e)
        {
            LogFileOpenCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Same as for logs: the newly current error file is flagged selected when the predicate
        /// runs.
        /// </summary>
        void ErrorListView_CurrentChanged(object sender, EventArgs e)
        {
            ErrorFileOpenCommand.RaiseCanExecuteChanged();
        }

        #endregion Events
    }
}
