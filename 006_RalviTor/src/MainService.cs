using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using ELDADEXRealTimeResponseData.Config;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ELDADEX.Tests")]

namespace RalviTor
{
    /// <summary>
    /// The service: reads the config of the data folder and runs the four workers on it, one
    /// thread each; a config edit restarts the three workers, an Aborted worker stops the service.
    /// </summary>
    public class MainService : ServiceBase
    {
        public const string EventLogName = "RalviTorsRegister";
        public const string EventSourceName = "DravotecForensicSIEMIntegration";
        private const int STOPWAIT = 10000;

        internal string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dravotec", "ELDADEXRealTimeResponse");
        private BaseConfig _config;

        private DravotecForensicSIEMIntegration _siem;
        private ProcessForensicSIEMFiles _files;
        private ProcessDailyDigest _digest;
        private readonly ConfigFileMonitor _monitor = new ConfigFileMonitor();
        private Thread[] _workers = new Thread[0];
        private Thread _monitorThread;

        public MainService()
        {
            ServiceName = "RalviTor";
            _monitor.ConfigChanged += Monitor_ConfigChanged;
        }

        protected override void OnStart(string[] args)
        {
            _config = new BaseConfig();
            _config.CreateDirectories(DataPath);
            _config.Read();
            Logger.Logger.GetLog(_config.LogPath, null, null, EventSourceName, EventLogName, null,
                (Logger.LogLevel)_config.ELDADEXConfiguration.ApplicationLogLevel, (Logger.LogLevel)_config.ELDADEXConfiguration.WindowsEventLogLevel);

            // Templates already in TemplatePath are kept, so edited ones survive an update.
            string templates = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MainService).Assembly.CodeBase).LocalPath), "Templates");
            Directory.CreateDirectory(_config.TemplatePath);
            if (Directory.Exists(templates))
                foreach (string file in Directory.GetFiles(templates))
                    if (!File.Exists(Path.Combine(_config.TemplatePath, Path.GetFileName(file))))
                        File.Copy(file, Path.Combine(_config.TemplatePath, Path.GetFileName(file)));

            _monitorThread = StartThread(_monitor.Run);
            StartWorkers();
        }

        protected override void OnStop()
        {
            lock (_monitor)
            {
                _monitor.KeepAlive = false;
                StopWorkers(_monitorThread);
            }
        }

        /// <summary>
        /// New workers each time, so nothing of a stopped run (a connection state, a digest time)
        /// carries over.
        /// </summary>
        private void StartWorkers()
        {
            _siem = new DravotecForensicSIEMIntegration();
            _files = new ProcessForensicSIEMFiles();
            _digest = new ProcessDailyDigest();
            _siem.Aborted += Worker_Aborted;
            _files.Aborted += Worker_Aborted;
            _digest.Aborted += Worker_Aborted;
            _workers = new[] { StartThread(_siem.Run), StartThread(_files.Run), StartThread(_digest.Run) };
        }

        private Thread StartThread(ParameterizedThreadStart run)
        {
            Thread thread = new Thread(run) { IsBackground = true };
            thread.Start(_config);
            return thread;
        }

        /// <summary>
        /// A thread blocked in a wait (a watcher, a sleep) is aborted after STOPWAIT; the workers
        /// catch the ThreadAbortException.
        /// </summary>
        private void StopWorkers(Thread monitorThread = null)
        {
            if (_siem != null)
            {
                _siem.KeepAlive = false;
                _files.KeepAlive = false;
                _digest.KeepAlive = false;
            }
            DateTime end = DateTime.Now.AddMilliseconds(STOPWAIT);
            foreach (Thread thread in _workers.Concat(new[] { monitorThread }))
            {
                if (thread != null && thread != Thread.CurrentThread && !thread.Join(end > DateTime.Now ? end - DateTime.Now : TimeSpan.Zero))
                    thread.Abort();
            }
        }

        /// <summary>
        /// One edit can raise several events at once, on several threads: the reloads run one
        /// after the other, and none once the service stops.
        /// </summary>
        private void Monitor_ConfigChanged(object sender, EventArgs e)
        {
            lock (_monitor)
            {
                if (!_monitor.KeepAlive)
                    return;
                Logger.Logger.GetLog().Info("Configuration changed: restarting the workers.");
                StopWorkers();
                _config.Read();
                StartWorkers();
                _monitor.Restart();
            }
        }

        private void Worker_Aborted(object sender, EventArgs e)
        {
            Logger.Logger.GetLog().Fatal(null, $"{sender.GetType().Name} aborted: stopping the service.");
            Stop();
        }
    }
}
