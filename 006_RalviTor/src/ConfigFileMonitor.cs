/*
 * Watches the configured app-data folder, without subfolders, and raises ConfigChanged when the
 * file matching the configured config name is changed or renamed away. Run blocks its calling
 * thread: it builds the FileSystemWatcher, wires the four handlers, then loops on WaitForChanged
 * until KeepAlive is cleared or an exception ends the loop, and then disposes the watcher. Changed
 * and Renamed share the running flag with Restart. The first match sets that flag and turns event
 * raising off, so ConfigChanged fires once until a subscriber calls Restart. Created and Deleted
 * only log.
 */
using System;
using System.IO;
using ELDADEXRealTimeResponseData.Config;
using Logger;

namespace RalviTor
{
    class ConfigFileMonitor
    {
        public event EventHandler<EventArgs> ConfigChanged;
        protected virtual void OnConfigChanged(EventArgs e)
        {
            EventHandler<EventArgs> handler = ConfigChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        public bool IsAborted { set; get; }

        public bool KeepAlive { get; set; }

        public bool Running { get { return running; } }

        public FileSystemWatcher FileMonitor { get; set; }

        Logger.Logger logger;
        bool running = false;
        BaseConfig config;

        internal void Run(
            Object configuration
            )
        {
            // The cast throws if the argument is not a BaseConfig, and it runs before the watcher
            // exists, so nothing is left to dispose.
            config = (BaseConfig)configuration;

            running = false;

            KeepAlive = true;

            logger = Logger.Logger.GetLog();

            logger.Info(string.Format("Starting ConfigFileMonitor for folder {0}", config.AppDataPath));
            logger.Debug(string.Format("Monitoring file {0}", config.ConfigFileName));

            FileMonitor = new FileSystemWatcher(config.AppDataPath);

            FileMonitor.IncludeSubdirectories = false;

            FileMonitor.Changed += ConfigFileMonitor_Changed;
            FileMonitor.Created += ConfigFileMonitor_Created;
            FileMonitor.Deleted += ConfigFileMonitor_Deleted;
            FileMonitor.Renamed += ConfigFileMonitor_Renamed;

            FileMonitor.EnableRaisingEvents = true;

            try
            {
                // KeepAlive is read only after WaitForChanged returns, and that call has no
                // timeout, so clearing KeepAlive takes effect only after the next change in the
                // folder.
                while (KeepAlive)
                {
                    FileMonitor.WaitForChanged(WatcherChangeTypes.All);
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch
            {
            }

            KeepAlive = false;

            FileMonitor.EnableRaisingEvents = false;

            FileMonitor.Dispose();
        }

        void ConfigFileMonitor_Renamed(object sender, RenamedEventArgs e)
        {
            // Matches on the old path, so it fires when the config file is renamed away from its
            // name; it does nothing while an earlier notification is still unacknowledged (running
            // is true).
            if (!ConfigFileDetected(e.OldFullPath) || running) return;

            logger.Info(string.Format("ConfigFileMonitor: Configuration file was renamed. Handle as a change."));
            logger.Trace("ConfigFileMonitor: old Filename " + e.OldFullPath + " | new Filename " + e.FullPath);

            FileMonitor.EnableRaisingEvents = false;

            running = true;

            OnConfigChanged(new EventArgs());
        }

        void ConfigFileMonitor_Deleted(object sender, FileSystemEventArgs e)
        {
            if (!ConfigFileDetected(e.FullPath)) return;

            logger.Info(string.Format("ConfigFileMonitor: Configuration file was deleted."));
        }

        void ConfigFileMonitor_Created(object sender, FileSystemEventArgs e)
        {
            if (!ConfigFileDetected(e.FullPath)) return;

            logger.Info(string.Format("ConfigFileMonitor: Configuration file was created."));
        }

        void ConfigFileMonitor_Changed(object sender, FileSystemEventArgs e)
        {
            if (!ConfigFileDetected(e.FullPath) || running) return;

            logger.Info(string.Format("ConfigFileMonitor: Configuration file was changed."));

            FileMonitor.EnableRaisingEvents = false;

            running = true;

            OnConfigChanged(new EventArgs());
        }

        bool ConfigFileDetected(string filename)
        {
            // Compares the event's full path with ConfigFileName, ignoring letter case, so the two
            // match only when ConfigFileName holds that same full path.
            return filename.ToLower() == config.ConfigFileName.ToLower();
        }

        /// <summary>
        /// Re-arms after a ConfigChanged notification by clearing running and turning events back
        /// on; FileMonitor is created in Run, so this must be called only after Run has started.
        /// </summary>
        public void Restart()
        {
            running = false;
            FileMonitor.EnableRaisingEvents = true;
        }
    }
}
