/*
 * Processes the event JSON files that arrive in the queue folder. For each file it parses an
 * ELDADEXEvent, finds the first matching rule and builds an ELDADEXJob. It renames the file to
 * .pzds while the job runs and hands the job to the mail system chosen at startup (GraphApi or
 * EWS). Then it deletes the file or moves it to the retry or error folder, and notifies on
 * success. Run sets up directories and the mail connection, does one pass, then starts a timer and
 * a FileSystemWatcher and blocks until KeepAlive is cleared. Passes start at startup, on timer
 * ticks and on watcher events, and Running, claimed under _passLock, lets only one run at a time.
 */
using Logger;
using MicrosoftEWSIntegration;
using MicrosoftGraphIntegration;

using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;

using QuavaNia;

using System;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RalviTor
{
    internal class ProcessForensicSIEMFiles
    {
        /// <summary>
        /// A name ending in .pzds no longer matches the *.json pattern, so neither a pass nor the
        /// watcher picks up a file that is still being worked on.
        /// </summary>
        private const string SERVICEFILEEXTENSION = ".pzds"; // file extension of files being currently processed
        /// <summary>
        /// Added to a file that can't be read or parsed, before it is moved into the error folder.
        /// </summary>
        private const string ERRORFILEEXTENSION = ".err";

        private Logger.Logger _logger;
        private BaseConfig _config;
        private IMicrosoftExchangeApi _exchange;
        private Timer _timer;
        /// <summary>
        /// Guards only the check and set of Running at the start of ProcessFiles; clearing the flag
        /// is done outside it.
        /// </summary>
        private readonly object _passLock = new object();

        public event EventHandler<EventArgs> Aborted;

        protected virtual void OnAborted(EventArgs e)
        {
            EventHandler<EventArgs> raiseEvent = Aborted;
            raiseEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Set when the watch loop in Run fails with an unexpected exception, just before Aborted
        /// is raised.
        /// </summary>
        public bool IsAborted { get; set; }
        /// <summary>
        /// Clearing it ends the watch loop in Run, stops a running pass before its next file, and
        /// keeps the timer from being restarted. WaitForChanged has no timeout here, so the loop
        /// sees the change only after the next file is created.
        /// </summary>
        public bool KeepAlive { get; set; }
        /// <summary>
        /// True while a pass runs. The timer and watcher handlers skip their call while it is set.
        /// </summary>
        public bool Running { get; private set; }

        internal void Run(object config)
        {
            Running = false;
            KeepAlive = true;


            _logger = Logger.Logger.GetLog();
            Thread.Sleep(1000);
            // The exact type must match, so an instance of a class derived from BaseConfig is
            // rejected.
            if (config != null && config.GetType() == typeof(BaseConfig))
            {
                _config = (BaseConfig)config;
                // Creates the folders used here, such as the queue, error and retry paths, before
                // the watcher and the passes rely on them.
                _config.CreateDirectories();
            }
            else
            {
                _logger.Error("Configuration is missing or has an incorrect format.");
                return;
            }

            _logger.Info("Start ELDADEX Event File Processing");

            // KeepAlive was set to true at the start of Run, so only another thread clearing it
            // could skip this block.
            if (KeepAlive)
            {
                // At least one entry in ExchangeServers is required, but the version is then read
                // from ExchangeServer. A failed connection only logs a warning, while an exception
                // during setup ends Run.
                if (_config.ELDADEXConfiguration.ExchangeServers != null &&
                    _config.ELDADEXConfiguration.ExchangeServers.Length > 0)
                {
                    try
                    {
                        if (_config.ELDADEXConfiguration.ExchangeServer.Version == ExchangeVersion.GraphApi)
                        {
                            _exchange = new MessageHandler(_config, "ProcessForensicSIEMFiles");
                        }
                        else
                        {
                            _exchange = new EWS(_config, "ProcessForensicSIEMFiles");
                        }
                        if (_exchange.ConnectionEstablished)
                        {
                            _logger.Info("Connection established.");
                        }
                        else
                        {
                            _logger.Warn("Connection failed.");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e);
                        return;
                    }
                }
                else
                {
                    _logger.Error("Missing Exchange Server connection configuration.");
                    return;
                }
            }

            if (!KeepAlive)
            {
                _logger.Info("aborted before start");
                return;
            }

            _logger.Info("startup check for orphaned files");
            // ProcessFiles is async void, so Run goes on when the pass reaches its first awaited
            // call. The timer then starts while Running is still set, so early ticks skip their
            // pass.
            ProcessFiles();

            // The setting is in seconds, and anything not above 0 falls back to 30. A value of 45
            // gives an interval of 45000 ms.
            var orphanedTimerInterval = (_config.ELDADEXConfiguration.OrphanedFileCheckInterval > 0 ? _config.ELDADEXConfiguration.OrphanedFileCheckInterval : 30); // every 30 seconds check is set as default value
            _timer = new Timer(orphanedTimerInterval * 1000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so ticks can overlap
            // with watcher events and with the startup pass.
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
            _logger.Info($"regular check for orphaned files started for every {orphanedTimerInterval} seconds");

            // running service logic
            FileSystemWatcher observer;
            // Only *.json files directly in the queue folder are watched. Renames to .pzds and
            // .conflict don't match.
            observer = new FileSystemWatcher(_config.QueuePath, "*.json");
            observer.IncludeSubdirectories = false;
            observer.EnableRaisingEvents = true;

            // Add event handlers.
            observer.Created += Observer_Created;

            try
            {
                while (KeepAlive)
                {
                    // The result is discarded; the blocking call only keeps the thread here, while
                    // the Created handler starts the passes.
                    observer.WaitForChanged(WatcherChangeTypes.Created);
                }
            }
            catch (ThreadAbortException)
            {
                _timer.Stop();
                observer.EnableRaisingEvents = false;
                KeepAlive = false;
            }
            catch (Exception e)
            {
                _timer.Stop();
                observer.EnableRaisingEvents = false;
                _logger.Error(e);
                IsAborted = true;
                OnAborted(new EventArgs());
            }
            finally
            {
                // Runs on every exit, including a normal one after KeepAlive is cleared.
                _timer.Stop();
                observer.Dispose();
            }

        }

        private void _timer_Elapsed(object sender,
          ElapsedEventArgs e)
        {
            // Reading the flag without the lock is only a quick skip, because ProcessFiles checks
            // it again under _passLock.
            if (!Running)
            {
                _logger.Info("regularly check for orphaned files");
                ProcessFiles();
            }
        }

        private void Observer_Created(object sender, FileSystemEventArgs e)
        {
            if (!Running)
            {
                ProcessFiles();
            }
        }

        /// <summary>
        /// Renames .pzds files left over from an interrupted pass back into the queue folder, with
        /// the extension removed by ToolBox.RemoveFileExtension and the name passed through
        /// GetFilenameWithCounter, so the same pass lists them again as event files.
        /// </summary>
        private void RenameOrphanedPZDSFile()
        {
            _logger.Debug("Function[ProcessFiles] Looking for orphaned files with .pzds extensions in the default processing queue. ");
            var eventFiles =
                ToolBox.GetFiles(_config.QueuePath, $"*{SERVICEFILEEXTENSION}");
            // A null or empty result means there is nothing to rename.
            if (eventFiles == null || eventFiles.Length == 0)
            {
                return;
            }

            _logger.Info($"Function[ProcessFiles] Found {eventFiles.Length} orphaned file(s) with {SERVICEFILEEXTENSION} extensions in the default processing queue. Going to rename it for automatic re-processing.");
            foreach (var file in eventFiles)
            {
                var oldName = file.FullName;
                // FileInfo.MoveTo updates the instance, so FullName in the next log entry shows
                // the new path.
                file.MoveTo(ToolBox.GetFilenameWithCounter(Path.Combine(_config.QueuePath, ToolBox.RemoveFileExtension(file.Name, SERVICEFILEEXTENSION))));
                _logger.Info($"Function[ProcessFiles] File renamed from {oldName} to {file.FullName}");
            }

        }

        /// <summary>
        /// Runs one pass over the queue. It is async void, so callers return at the first awaited
        /// processing call while the pass goes on.
        /// </summary>
        private async void ProcessFiles()
        {
            // Watcher events and timer ticks can come on several threads at once, so the pass is
            // claimed in one step.
            lock (_passLock)
            {
                if (Running) return;
                Running = true;
            }

            // Stopped so that no tick is raised during the pass; the lines after the try block
            // start it again. During the startup pass _timer is still null.
            if (_timer != null)
            {
                _timer.Stop();
                _logger.Debug("Function[ProcessFiles] OrphanedFileCheckTimer stopped");
            }

            try
            {
                RenameOrphanedPZDSFile();

                Running = true;


                // find all event files
                var eventFiles =
                        ToolBox.GetFiles(_config.QueuePath, "*.json");

                if (eventFiles != null && eventFiles.Length > 0)
                {
                    bool hasError = false;

                    foreach (var eventFile in eventFiles)
                    {
                        // A file that has disappeared since the listing is skipped, and once
                        // KeepAlive is cleared the remaining files are left for a later run.
                        if (KeepAlive && eventFile.Exists)
                        {
                            try
                            {
                                var eldadexEvent = new ELDADEXEvent(eventFile.FullName, Encoding.UTF8);
                                if (eldadexEvent == null || !eldadexEvent.LastResult.IsOK)
                                {
                                    // Two moves: "a.json" first becomes "a.json.err" and then
                                    // moves into ErrorPath under that name through
                                    // GetFilenameWithCounter, and JobData.FileName follows each
                                    // move.
                                    eventFile.MoveTo($"{eventFile.FullName}{ERRORFILEEXTENSION}");
                                    eldadexEvent.JobData.FileName = eventFile.FullName;
                                    _logger.Error($"Function[ProcessFiles] The file can neither be read nor parsed. File renamed to {eventFile.FullName}");

                                    eventFile.MoveTo(ToolBox.GetFilenameWithCounter(Path.Combine(_config.ErrorPath, eventFile.Name)));
                                    eldadexEvent.JobData.FileName = eventFile.FullName;
                                    _logger.Info($"Function[ProcessFiles] File moved to {eventFile.FullName} after processing error");

                                    continue;
                                }

                                // The rule may be null. With a null rule, rule?.LogOnly == false
                                // is false, so even an OK result sends the file to the retry
                                // folder instead of deleting it.
                                var rule = _config.ELDADEXConfiguration.GetFirstMatchingRule(eldadexEvent);
                                if (rule != null)
                                {
                                    _logger.Info(eldadexEvent.JobData.JobId, $"Function[ProcessFiles] Found matching rule: '{rule.Id}' for message with the id: {eldadexEvent.MimeId}", rule.LogOnly);

                                }

                                var job = new ELDADEXJob(eldadexEvent, rule, _config.DataPath);
                                _logger.Info(job.JobId, $"Function[ProcessFiles] Job Data stored for message id: {job.EventData.MimeId} in file{job.FileName}", rule?.LogOnly == true);

                                try
                                {
                                    // The rename marks the file as in progress. If the pass is cut
                                    // off, RenameOrphanedPZDSFile renames it back at the start of
                                    // a later pass.
                                    eventFile.MoveTo($"{eventFile.FullName}{SERVICEFILEEXTENSION}");
                                    eldadexEvent.JobData.FileName = eventFile.FullName;
                                    _logger.Debug(job.JobId, $"Function[ProcessFiles] File renamed to {eventFile.FullName}", rule?.LogOnly == true);
                                }
                                catch (IOException e)
                                {
                                    hasError = true;
                                    var newFileName = $"{eventFile.FullName}{SERVICEFILEEXTENSION}.conflict";
                                    eventFile.MoveTo(newFileName);
                                    eldadexEvent.JobData.FileName = eventFile.FullName;
                                    _logger.Error(job.JobId, e,
                                        $"Function[ProcessFiles] Possible file conflict with an existing '{SERVICEFILEEXTENSION}' file. File renamed to: {newFileName}", rule?.LogOnly == true);

                                    continue;
                                }

                                ResultSet result = null;
                                try
                                {
                                    // If the call throws, result stays null, and the catch block
                                    // below puts in a ProcessingError result so the following
                                    // checks always have one.
                                    eldadexEvent.JobData.LastResult = null;
                                    result = await _exchange.ProcessMessagesAsync(job);
                                    eldadexEvent.JobData.LastResult = result;
                                    hasError = !result.IsOK;
                                    job.Write();
                                }
                                catch (Exception e)
                                {
                                    hasError = true;
                                    _logger.Error(job.JobId, e, rule?.LogOnly == true);
                                    if (result == null)
                                    {
                                        result = new ResultSet(ResultSet.ReturnCodes.ProcessingError);
                                        result.LastException = e;
                                    }
                                    eldadexEvent.JobData.LastResult = result;
                                }

                                // The file is deleted only for OK or ProcessingWarningNoMessages
                                // with a rule whose LogOnly is false. Any other case, including a
                                // missing rule, moves it into RetryPath with .pzds removed.
                                if ((result.ReturnCode == ResultSet.ReturnCodes.OK
                                    || result.ReturnCode == ResultSet.ReturnCodes.ProcessingWarningNoMessages)
                                    && rule?.LogOnly == false)
                                {
                                    eventFile.Delete();
                                    _logger.Info(job.JobId, "Function[ProcessFiles] SIEM File deleted.", rule?.LogOnly == true);
                                }
                                else
                                {
                                    eventFile.MoveTo(ToolBox.GetFilenameWithCounter(Path.Combine(_config.RetryPath, ToolBox.RemoveFileExtension(eventFile.Name, SERVICEFILEEXTENSION))));
                                    eldadexEvent.JobData.FileName = eventFile.FullName;
                                    _logger.Info(job.JobId, $"Function[ProcessFiles] File moved to {eventFile.FullName} after processing error", rule?.LogOnly == true);
                                }

                                // A notification needs no error and a result other than
                                // ProcessedWithLogOnly. A log-only result is skipped with its own
                                // warning, whatever hasError holds.
                                if (!hasError && result.ReturnCode != ResultSet.ReturnCodes.ProcessedWithLogOnly)
                                {
                                    Notification.Notify(_config, job, _exchange);
                                }
                                else if (result.ReturnCode == ResultSet.ReturnCodes.ProcessedWithLogOnly)
                                {
                                    _logger.Warn(job.JobId, "Function[ProcessFiles] Notification skipped due to log-only-mode", rule?.LogOnly == true);
                                }
                                else
                                {
                                    _logger.Warn(job.JobId, "Function[ProcessFiles] Notification skipped after error", rule?.LogOnly == true);
                                }

                                // After a delete, JobData.FileName still holds the removed path,
                                // so the event is written only when the file was moved and still
                                // exists.
                                if (File.Exists(eldadexEvent?.JobData?.FileName))
                                {
                                    eldadexEvent.Write();
                                }

                                result = null;
                            }
                            catch (Exception e)
                            {
                                hasError = true;
                                _logger.Error(e);
                            }

                            // Catches files that failed outside the inner handlers. The path test
                            // keeps files already moved into the retry folder from being moved
                            // again, the exists test a file already deleted.
                            if (hasError && File.Exists(eventFile.FullName) && !eventFile.FullName.StartsWith(_config.RetryPath))
                            {
                                // The retry name is built the same way as in the move after
                                // processing: .pzds is removed and the name passed through
                                // GetFilenameWithCounter.
                                eventFile.MoveTo(ToolBox.GetFilenameWithCounter(Path.Combine(_config.RetryPath, ToolBox.RemoveFileExtension(eventFile.Name, SERVICEFILEEXTENSION))));
                                _logger.Debug($"Function[ProcessFiles] File moved to {eventFile.FullName} after error");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An error outside the per-file handlers, such as in the listing or the orphan
                // renames, ends the pass here.
                _logger.Error(e);
            }

            // Reached even after an exception, so the flag is cleared and the timer is re-armed
            // unless the worker is stopping.
            Running = false;
            if (_timer != null && KeepAlive)
            {
                _timer.Start();
                _logger.Debug("Function[ProcessFiles] OrphanedFileCheckTimer restarted");
            }

        }

    }
}
