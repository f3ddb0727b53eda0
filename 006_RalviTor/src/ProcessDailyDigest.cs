/*
 * Runs a polling loop that collects job files parked per rule and recipient under DigestPath,
 * merges them into one templated mail per recipient folder, and sends it once per day or at a test
 * interval. The same loop also prunes old log and data files about every 15 minutes. Run checks
 * the configuration and opens a mail connection through the Graph-based or EWS handler. It then
 * alternates CreateDailyDigest and Caretaking with 5-second pauses until KeepAlive is cleared.
 * KeepAlive is also checked during the scan, so a stop request ends it between folders or files.
 * The _lastDailyDigest and _lastCleanUp timestamps carry the schedule between iterations.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuavaNia;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using MicrosoftEWSIntegration;
using MicrosoftGraphIntegration;
using Logger;

namespace RalviTor
{
    class ProcessDailyDigest
    {
        private Logger.Logger _logger;
        private IMicrosoftExchangeApi _exchange;
        /// <summary>
        /// Null until the first Caretaking call, so that first call cleans up at once.
        /// </summary>
        private DateTime? _lastCleanUp = null;
        /// <summary>
        /// Set on the first CreateDailyDigest call and after each digest pass. It holds midnight of
        /// a date when DigestDebugging is zero, and a full time otherwise.
        /// </summary>
        private DateTime? _lastDailyDigest = null;

        public event EventHandler<EventArgs> Aborted;
        protected virtual void OnAborted(EventArgs e)
        {
            EventHandler<EventArgs> handler = Aborted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public bool IsAborted { set; get; }
        public bool KeepAlive { get; set; }
        public bool Running { get { return _running; } }

        /// <summary>
        /// Replaced for each digest file read; this instance, with Job set, is what the per-file
        /// text replacement receives.
        /// </summary>
        public ELDADEXJob Job { get; set; }
        public BaseConfig Config { get; private set; }

        bool _running = false;


        internal void Run(
            Object config
            )
        {
            _running = false;

            KeepAlive = true;

            _logger = Logger.Logger.GetLog();

            // The 5-second delay gives another thread a window to clear KeepAlive before any work
            // starts, and the checks below honour that.
            Thread.Sleep(5000);

            // This is an exact type match, so a subclass of BaseConfig is rejected just like null
            // or another type.
            if (config != null && config.GetType() == typeof(BaseConfig))
            {
                Config = (BaseConfig)config;
                Config.CreateDirectories();
            }

            else
            {
                _logger.Error("Configuration is missing or has an incorrect format.");
                return;
            }
            
            _logger.Info("Start ELDADEX Daily Digest Processing");

            if (KeepAlive)
            {
                // Only a non-empty server list gets past here. The selected ExchangeServer's
                // Version then picks MessageHandler for GraphApi and EWS for anything else.
                if (Config.ELDADEXConfiguration.ExchangeServers != null && Config.ELDADEXConfiguration.ExchangeServers.Length > 0)
                {
                    try
                    {
                        if (Config.ELDADEXConfiguration.ExchangeServer.Version == ExchangeVersion.GraphApi)
                            _exchange = new MessageHandler(Config, "ProcessDailyDigest");
                        else
                            _exchange = new EWS(Config, "ProcessDailyDigest");

                        // A failed connection is only logged; the loop below still starts with
                        // this _exchange.
                        if (_exchange.ConnectionEstablished)
                        {
                            _logger.Info(
                                "Connection (DailyDigest) established."
                                );
                        }

                        else
                        {
                            _logger.Warn(
                                "Connection (DailyDigest) failed."
                                );
                        }
                    }

                    catch (Exception e)
                    {
                        // Construction failures end Run before _running is set, so Running stays
                        // false.
                        _logger.Error(e);

                        return;
                    }
                }

                else
                {
                    _logger.Error(
                        "Missing Exchange Server connection configuration."
                        );

                    return;
                }
            }

            if (!KeepAlive)
            {
                _logger.Info("aborted before start");
                return;
            }

            try
            {
                _running = true;

                while (KeepAlive)
                {                    
                    // Waits for the digest, so a slow send cannot overlap with the next call;
                    // _lastDailyDigest is set only in finally.
                    CreateDailyDigest().Wait();

                    Caretaking();

                    Thread.Sleep(5000);
                }
                
            }

            catch (ThreadAbortException)
            {
                // A thread abort clears KeepAlive. Any other exception also ends the loop
                // silently, and finally resets Running in every case.
                KeepAlive = false;
            }

            catch (Exception)
            {
            }

            finally
            {
                _running = false;
            }
        }

        /// <summary>
        /// Returns early while the interval has not elapsed, without touching the timestamp. Once
        /// past that check, the finally block always restamps _lastDailyDigest: after a send, when
        /// nothing was found, when the template is missing, on a KeepAlive stop, or on failure.
        /// Unsent files therefore wait for the next interval.
        /// </summary>
        private async Task CreateDailyDigest()
        {
            // The first call only stamps the start time, so no digest goes out on the day, or
            // within the interval, in which the service starts.
            if (_lastDailyDigest == null)
            {
                if (Config.ELDADEXConfiguration.DigestDebugging == 0)
                    _lastDailyDigest = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                else
                    _lastDailyDigest = DateTime.Now;
            }

            if (Config.ELDADEXConfiguration.DigestDebugging == 0)
            {
                // Daily mode compares midnight dates. If the service starts on day D, the stamp is
                // D 00:00. Any call on D gives D < D+1 and returns, and the first call on D+1
                // gives D+1 < D+1, which is false, so the pass runs.
                if (new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day) < ((DateTime)_lastDailyDigest).AddDays(1))
                    return;
            }

            else
            {
                // In test mode the absolute value is the interval in minutes, so 10 and -10 both
                // run 10 minutes after the last pass; the sign matters only for deleting files
                // after a send.
                if (DateTime.Now < ((DateTime)_lastDailyDigest).AddMinutes(Math.Abs(Config.ELDADEXConfiguration.DigestDebugging)))
                    return;
            }

            // Both stay null until the first readable job file. They are then reused for every
            // recipient folder in this pass, so the template is read at most once per pass.
            String _mailBody = null;
            String _mailLoop = null;


            _logger.Info(
                    "Function[ProcessDailyDigest] Checking digest folder..."
                    );

            _logger.Debug(
                    String.Format("Function[ProcessDailyDigest] Digest folder: {0}",
                        Config.DigestPath)
                    );

            try
            {
                // The rule-id folders; the address folders are one level below.
                String[] _ruleDirectories = Directory.GetDirectories(Config.DigestPath);

                // An empty digest root ends the pass here, and finally still restamps the time.
                if (_ruleDirectories == null || _ruleDirectories.Length == 0)
                {
                    _logger.Debug(
                            String.Format("Function[ProcessDailyDigest] No sub-folder found in: {0}",
                                Config.DigestPath)
                            );

                    return;
                }

                else
                {
                    _logger.Trace(
                            String.Format("Function[ProcessDailyDigest] {0} sub-folder found in {1}",
                                _ruleDirectories.Length,
                                Config.DigestPath)
                            );
                }

                foreach (String _ruleDirectory in _ruleDirectories)
                {
                    _logger.Debug(
                            String.Format("Function[ProcessDailyDigest] Busy with sub-folder: {0}",
                                _ruleDirectory)
                            );

                    // Returning here on a stop request still runs finally, so the timestamp
                    // advances even for a partial pass.
                    if (!KeepAlive)
                        return;

                    String[] _mailDirectories = Directory.GetDirectories(_ruleDirectory);

                    if (_mailDirectories == null || _mailDirectories.Length == 0)
                    {
                        _logger.Debug(
                                String.Format("Function[ProcessDailyDigest] No sub-folder found in: {0}",
                                    _ruleDirectory)
                                );

                        continue;
                    }

                    else
                    {
                        _logger.Trace(
                                String.Format("Function[ProcessDailyDigest] {0} sub-folder found in {1}",
                                    _mailDirectories.Length,
                                    _ruleDirectory)
                                );
                    }

                    foreach (String _mailDirectory in _mailDirectories)
                    {
                        if (!KeepAlive)
                            return;

                        // Only the recipient folder's *.json files are read, and each recipient
                        // folder yields at most one mail.
                        String[] _files = Directory.GetFiles(_mailDirectory, "*.json");

                        if (_files == null || _files.Length == 0)
                        {
                            _logger.Debug(
                                    String.Format("Function[ProcessDailyDigest] No files found in: {0}",
                                        _mailDirectory)
                                    );

                            continue;
                        }

                        else
                        {
                            _logger.Trace(
                                    String.Format("Function[ProcessDailyDigest] {0} files found in {1}",
                                        _files.Length,
                                        _mailDirectory)
                                    );
                        }

                        // Collects one filled-in loop segment per readable file, in the order
                        // GetFiles returned them.
                        String _mailLoopBody = "";

                        for (int i = 0; i < _files.Length; i++)
                        {
                            String _filename = _files[i];

                            _logger.Info(
                                    String.Format("Function[ProcessDailyDigest] Busy with job file: {0}",
                                        _filename)
                                    );

                            // Job is replaced for each file, so after the loop it refers to the
                            // last file read, which the "Nothing to report" warning uses.
                            Job = new ELDADEXJob(_filename);

                            if (Job.LastResult.IsOK)
                            {
                                _logger.Debug(
                                       String.Format("Function[ProcessDailyDigest] Read job file: {0}",
                                           _filename)
                                       );
                            }

                            else
                            {
                                _logger.Warn(
                                        Job.LastResult.LastException,
                                        String.Format("Function[ProcessDailyDigest] Error [{1}] while reading job file: {0}",
                                        _filename,
                                        Job.LastResult.GetResultInformation())
                                        );

                                // Blanking the entry keeps this unreadable file out of the delete
                                // loop, because File.Exists("") is false, so the file stays in the
                                // folder.
                                _files[i] = "";

                                continue;
                            }

                            if (!KeepAlive)
                                return;

                            if (_mailBody == null)
                            {
                                // A missing template, or one without both markers, ends the whole
                                // pass and leaves every file in place.
                                _mailBody = GetTemplateFile();

                                if (_mailBody == null)
                                    return;
                            }

                            if (_mailLoop == null)
                            {
                                // Cuts from the start of {{LOOP}} to the end of {{/LOOP}}; 9 is
                                // the length of {{/LOOP}}. For "a{{LOOP}}x{{/LOOP}}b" the indexes
                                // are 1 and 10, giving a length of 10 - 1 + 9 = 18, which is
                                // "{{LOOP}}x{{/LOOP}}" with both markers.
                                _mailLoop = _mailBody.Substring(
                                        _mailBody.IndexOf("{{LOOP}}"),
                                        _mailBody.IndexOf("{{/LOOP}}") - _mailBody.IndexOf("{{LOOP}}") + 9
                                        );
                            }

                            // The whole marked segment, markers included, is filled in once per
                            // file, and the results are concatenated.
                            _mailLoopBody += NotificationBuilder.DoTextReplacements(this, _mailLoop);
                        }

                        // Empty when every file in the folder failed to read; then no mail is sent
                        // for this folder and its files stay.
                        if (String.IsNullOrEmpty(_mailLoopBody))
                        {
                            _logger.Warn(
                                        Job.LastResult.LastException,
                                        String.Format("Function[ProcessDailyDigest] Nothing to report...")
                                        );

                            continue;
                        }

                        // The subject is taken from the template's title element. The body is the
                        // template with the marked segment replaced by the concatenated per-file
                        // text, and null is passed for the job.
                        NotificationBuilder mail = new NotificationBuilder(
                                _exchange,
                                Config,
                                null,
                                MessageTypes.AdminDigest,
                                "ProcessDailyDigest",
                                ToolBox.ParseHTMLElement(_mailBody, "title"),
                                _mailBody.Replace(
                                        _mailLoop,
                                        _mailLoopBody
                                        )
                                );

                        if (await mail.SendMailAsync())
                        {
                            _logger.Info(
                                    "Function[ProcessDailyDigest] Admin digest sent."
                                    );

                            _logger.Trace(
                                    String.Format("Function[ProcessDailyDigest] Admin digest sent to: {0}",
                                        Path.GetFileName(_mailDirectory))
                                    );

                            // Files are deleted only after a successful send and only when
                            // DigestDebugging is zero or positive. A negative test value keeps
                            // them, so the same files are sent again at every interval.
                            if (Config.ELDADEXConfiguration.DigestDebugging >= 0)
                            {

                                _logger.Info(
                                        "Function[ProcessDailyDigest] Delete digest files"
                                        );

                                foreach (String _filename in _files)
                                {
                                    if (File.Exists(_filename))
                                    {
                                        _logger.Debug(
                                                 String.Format("Function[ProcessDailyDigest] Delete job file: {0}",
                                                     _filename)
                                                 );

                                        File.Delete(_filename);

                                        _logger.Trace(
                                                String.Format("Function[ProcessDailyDigest] Job file deleted: {0}",
                                                    _filename)
                                                );
                                    }
                                }
                            }
                        }

                        else
                        {
                            // After a failed send the files are kept but the timestamp still
                            // advances, so they go out with the next interval's digest.
                            _logger.Warn(
                                    "Function[ProcessDailyDigest] Digest can't be sent to the Admin."
                                    );
                        }

                        if (!KeepAlive)
                            return;
                    }
                }

                return;
            }

            catch (Exception ex)
            {
                // Any I/O or send exception ends the whole pass, and folders not yet reached wait
                // for the next interval.
                _logger.Error(
                        ex,
                        "Function[ProcessDailyDigest] Error while processing daily digest"
                        );

                return;
            }

            finally
            {
                if (Config.ELDADEXConfiguration.DigestDebugging == 0)
                    _lastDailyDigest = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                else
                    _lastDailyDigest = DateTime.Now;
            }
        }

        /// <summary>
        /// Runs on the first call and then at most once per 15 minutes, measured from the end of
        /// the previous cleanup.
        /// </summary>
        private void Caretaking()
        {
            if (_lastCleanUp == null || ((DateTime)_lastCleanUp).AddMinutes(15) < DateTime.Now)
            {
                _logger.Info("Caretaking");
                _logger.Debug("Clean up started");

                // log
                _logger.Trace("Busy with log files");
                // Retention times are passed as days, which is how CleanUp applies them.
                CleanUp(Config.LogPath, "*.log", Config.ELDADEXConfiguration.LogRetentionTime);

                // data
                _logger.Trace("Busy with data files");
                CleanUp(Config.DataPath, "*.json", Config.ELDADEXConfiguration.DataRetentionTime);

                _lastCleanUp = DateTime.Now;

                _logger.Debug("Clean up finished");
            }
        }

        private void CleanUp(string path, string searchpattern, int age)
        {
            // The cutoff is in UTC to match LastWriteTimeUtc. With age 30, a file last written 30
            // or more days ago is deleted; with age 0, every matching file written up to now is
            // deleted.
            DateTime timeback = DateTime.Now.ToUniversalTime().AddDays(-age);

            FileInfo[] files = ToolBox.GetFiles(path, searchpattern);

            if (files != null && files.Length > 0)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo file = files[i];

                    if (file.LastWriteTimeUtc <= timeback)
                    {
                        try
                        {
                            // A failed delete is logged, and the loop continues with the next
                            // file.
                            File.Delete(file.FullName);
                            _logger.Info(String.Format("File deleted: {0}", file.FullName));

                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, String.Format("Can't delete file: {0}", file.FullName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the digest template from TemplatePath. It returns null with a warning if the file
        /// is missing or lacks either marker, and the caller ends the pass on null.
        /// </summary>
        private String GetTemplateFile()
        {
            String _mailBodyTemplate = Path.Combine(
                    this.Config.TemplatePath,
                    "ELDADEXRealTimeResponse_Admin_Digest.html"
                    );

            if (!File.Exists(_mailBodyTemplate))
            {
                _logger.Warn(
                        String.Format("Function[ProcessDailyDigest] Mail-Template file not found at: {0}",
                            _mailBodyTemplate)
                        );

                return null;
            }

            String _mailBody = File.ReadAllText(_mailBodyTemplate);

            // The doubled braces in the warning below are format escapes, so the logged text reads
            // {LOOP} {/LOOP}.
            if (!_mailBody.Contains("{{LOOP}}") || !_mailBody.Contains("{{/LOOP}}"))
            {
                _logger.Warn(
                        String.Format("Function[ProcessDailyDigest] Mail-Template does not contain a complete {{LOOP}} {{/LOOP}} segment")
                        );

                return null;
            }

            return _mailBody;
        }
    }
}
