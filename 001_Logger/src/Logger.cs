using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Logger
{
    /// <summary>
    /// Singleton file logger. All callers share one instance and its settings, including the stamp
    /// that decides the current file name.
    /// </summary>
    public sealed class Logger
    {
        // SingleTon - Instance
        private static readonly Logger _logger = new Logger();

        private bool _initialised;
        /// <summary>
        /// Holds the time of the last entry written. LogFileName uses it to pick the rotation
        /// period.
        /// </summary>
        private DateTime? _lastTimeStamp;

        /// <summary>
        /// Get the Description from the Enum for ReadableText Purpose
        /// </summary>
        /// <param name="value">Enum</param>
        /// <returns>Description in String</returns>
        private string GetEnumDescription(Enum value)
        {
            // Reads the Description attribute of the enum member. Members without one fall back to
            // their name.
            var fi = value.GetType().GetField(value.ToString());

            var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes.Length > 0)
            {
                return attributes[0].Description;
            }
            return value.ToString();
        }

        public string LogPath { get; set; }

        public string LogBaseFileName { get; set; } // Application

        public string LogBaseFileExtension { get; set; } // log

        public string WindowsEventSource { get; set; }

        public string WindowsEventLogName { get; set; } // Log

        public LogRotationType LogRotation { get; set; }

        public LogLevel ApplicationLogLevel { get; set; }

        public LogLevel WindowsEventLogLevel { get; set; }

        public string LogFileName
        {
            get
            {
                string timestamp = "";

                // Before the first entry is written there is no stamp yet, so the name is built
                // from local time. After that, every call uses the UTC stamp of the most recent
                // entry.
                if (_lastTimeStamp == null)
                    _lastTimeStamp = DateTime.Now;

                switch (LogRotation)
                {
                    case LogRotationType.PerYearDay:
                        // Day of year is padded to three digits; for example, day 45 gives the
                        // "J045" part, so names sort in order within a year.
                        timestamp = string.Format("{0:yyyy}J{1:000}", _lastTimeStamp.Value, _lastTimeStamp.Value.DayOfYear);
                        break;

                    case LogRotationType.PerWeek:
                        var culture = System.Globalization.CultureInfo.CurrentCulture;
                        var calendar = culture.Calendar;
                        // The week number follows the current culture's week rule and first day of
                        // week. The same day can therefore get a different W number on machines
                        // with different cultures. The year comes from the date itself, not from
                        // the week.
                        timestamp = string.Format("{0:yyyy}W{1:00}", _lastTimeStamp.Value, calendar.GetWeekOfYear(_lastTimeStamp.Value, culture.DateTimeFormat.CalendarWeekRule, culture.DateTimeFormat.FirstDayOfWeek));
                        break;

                    case LogRotationType.PerMonth:
                        timestamp = string.Format("{0:yyyyMM}", _lastTimeStamp.Value);
                        break;

                    default:
                        // PerMonthDay and any unmatched value both produce yyyyMMdd names, for
                        // example Application_yyyyMMdd.log.
                        timestamp = string.Format("{0:yyyyMMdd}", _lastTimeStamp.Value);
                        break;
                }

                // The name is base, underscore, timestamp, dot, extension. A null base or
                // extension leaves that part empty.
                return string.Format("{0}_{1}.{2}", LogBaseFileName, timestamp, LogBaseFileExtension);
            }
        }

        public string LogFilePath
        {
            get { return Path.Combine(LogPath, LogFileName); }
        }

        public bool Initialised
        {
            get { return _initialised; }
        }

        // Singleton
        private Logger()
        { }

        /// <summary>
        /// Default Get Log
        /// </summary>
        /// <returns></returns>
        public static Logger GetLog()
        {
            return GetLog(null, null, null);
        }

        /// <summary>
        /// Simple Get Log
        /// </summary>
        /// <param name="logPath"></param>
        /// <param name="windowsEventSource"></param>
        /// <param name="windowsEventLogName"></param>
        /// <returns></returns>
        public static Logger GetLog(string logPath, string windowsEventSource, string windowsEventLogName)
        {
            return GetLog(logPath, null, windowsEventSource, windowsEventLogName);
        }

        /// <summary>
        /// Simple Get Log
        /// </summary>
        /// <param name="logPath"></param>
        /// <param name="logBaseFileName"></param>
        /// <param name="windowsEventSource"></param>
        /// <param name="windowsEventLogName"></param>
        /// <returns></returns>
        public static Logger GetLog(string logPath, string logBaseFileName, string windowsEventSource, string windowsEventLogName)
        {
            return GetLog(logPath, logBaseFileName, null, windowsEventSource, windowsEventLogName);
        }

        /// <summary>
        /// Simple Get Log
        /// </summary>
        /// <param name="logPath"></param>
        /// <param name="logBaseFileName"></param>
        /// <param name="logBaseFileExtension"></param>
        /// <param name="windowsEventSource"></param>
        /// <param name="windowsEventLogName"></param>
        /// <returns></returns>
        public static Logger GetLog(string logPath, string logBaseFileName, string logBaseFileExtension, string windowsEventSource, string windowsEventLogName)
        {
            return GetLog(logPath, logBaseFileName, logBaseFileExtension, windowsEventSource, windowsEventLogName, null);
        }

        /// <summary>
        /// Simple Get Log
        /// </summary>
        /// <param name="logPath"></param>
        /// <param name="logBaseFileName"></param>
        /// <param name="logBaseFileExtension"></param>
        /// <param name="windowsEventSource"></param>
        /// <param name="windowsEventLogName"></param>
        /// <param name="logRotation"></param>
        /// <returns></returns>
        public static Logger GetLog(string logPath, string logBaseFileName, string logBaseFileExtension, string windowsEventSource, string windowsEventLogName, LogRotationType? logRotation)
        {
            return GetLog(logPath, logBaseFileName, logBaseFileExtension, windowsEventSource, windowsEventLogName, logRotation, null, null);
        }

        /// <summary>
        /// Simple Get Log
        /// </summary>
        /// <param name="logPath"></param>
        /// <param name="logBaseFileName"></param>
        /// <param name="logBaseFileExtension"></param>
        /// <param name="windowsEventSource"></param>
        /// <param name="windowsEventLogName"></param>
        /// <param name="logRotation"></param>
        /// <param name="applicationLogLevel"></param>
        /// <returns></returns>
        public static Logger GetLog(string logPath, string logBaseFileName, string logBaseFileExtension, string windowsEventSource, string windowsEventLogName, LogRotationType? logRotation, LogLevel? applicationLogLevel)
        {
            return GetLog(logPath, logBaseFileName, logBaseFileExtension, windowsEventSource, windowsEventLogName, logRotation, applicationLogLevel, null);
        }

        /// <summary>
        /// Simple Get Log
        /// </summary>
        /// <param name="logPath"></param>
        /// <param name="logBaseFileName"></param>
        /// <param name="logBaseFileExtension"></param>
        /// <param name="windowsEventSource"></param>
        /// <param name="windowsEventLogName"></param>
        /// <param name="logRotation"></param>
        /// <param name="applicationLogLevel"></param>
        /// <param name="windowsEventLogLevel"></param>
        /// <returns></returns>
        public static Logger GetLog(string logPath, string logBaseFileName, string logBaseFileExtension, string windowsEventSource, string windowsEventLogName, LogRotationType? logRotation, LogLevel? applicationLogLevel, LogLevel? windowsEventLogLevel)
        {
            // Only the first GetLog call applies its arguments. Later calls return the same
            // instance and ignore what they pass in. Init runs first, so a null or blank argument
            // keeps its default. The lock makes concurrent first calls wait until it is applied.
            lock (_logger)
            if (!_logger.Initialised)
            {
                _logger.Init();

                if (!string.IsNullOrWhiteSpace(logPath))
                    _logger.LogPath = logPath;

                if (!string.IsNullOrWhiteSpace(logBaseFileName))
                    _logger.LogBaseFileName = logBaseFileName;

                if (!string.IsNullOrWhiteSpace(logBaseFileExtension))
                    _logger.LogBaseFileExtension = logBaseFileExtension;

                // Zero is not a LogRotationType member, so a value of 0 is treated as "not given"
                // and PerMonthDay stays.
                if (logRotation != null && logRotation.Value > 0)
                    _logger.LogRotation = logRotation.Value;

                if (applicationLogLevel != null)
                    _logger.ApplicationLogLevel = applicationLogLevel.Value;

                if (windowsEventLogLevel != null)
                    _logger.WindowsEventLogLevel = windowsEventLogLevel.Value;

                if (!string.IsNullOrWhiteSpace(windowsEventSource))
                    _logger.WindowsEventSource = windowsEventSource;

                if (!string.IsNullOrWhiteSpace(windowsEventLogName))
                    _logger.WindowsEventLogName = windowsEventLogName;

                // The directory is only created here, on first initialisation. Assigning LogPath
                // later does not create the folder.
                if (!string.IsNullOrWhiteSpace(_logger.LogPath))
                {
                    if (!Directory.Exists(_logger.LogPath))
                        Directory.CreateDirectory(_logger.LogPath);
                }
            }

            return _logger;
        }

        public void Init()
        {
            Clear();

            // Default folder is "LogLibrary" under the user's roaming application data folder.
            LogPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LogLibrary");

            LogBaseFileName = "Application";

            LogBaseFileExtension = "log";

            LogRotation = LogRotationType.PerMonthDay;

            WindowsEventSource = "Logger";

            WindowsEventLogName = "Log";

            ApplicationLogLevel = LogLevel.Information;

            WindowsEventLogLevel = LogLevel.Error;

            _initialised = true;
        }

        /// <summary>
        /// Clear sets LogRotation to 0, which matches no case in LogFileName, so naming falls back
        /// to the yyyyMMdd form. Clear does not reset _initialised, so GetLog will not call Init
        /// again.
        /// </summary>
        public void Clear()
        {
            LogPath = null;

            LogBaseFileName = null;

            LogBaseFileExtension = null;

            // 0 is not a named rotation. LogFileName handles it through its default branch.
            LogRotation = 0;

            // With both levels set to NoLogging, every entry passes the thresholds until new
            // levels are set.
            ApplicationLogLevel = LogLevel.NoLogging;

            WindowsEventLogLevel = LogLevel.NoLogging;
        }

        #region Log Methods

        /// <summary>
        /// Log Trace Method
        /// </summary>
        /// <param name="info"></param>
        public void Trace(string info)
        {
            Trace(null, info);
        }

        /// <summary>
        /// Log Trace Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        public void Trace(string jobid, string info)
        {
            Trace(jobid, info, false);
        }

        /// <summary>
        /// Log Trace Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Trace(string jobid, string info, bool logOnlyFlag)
        {
            Trace(jobid, info, logOnlyFlag, null);
        }

        /// <summary>
        /// Log Trace Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        /// <param name="writeEventLog"></param>
        public void Trace(string jobid, string info, bool logOnlyFlag, bool? writeEventLog)
        {
            Log(jobid, LogLevel.Trace, info, null, writeEventLog, logOnlyFlag);
        }

        /// <summary>
        /// Log Debug Method
        /// </summary>
        /// <param name="info"></param>
        public void Debug(string info)
        {
            Debug(null, info);
        }

        /// <summary>
        /// Log Debug Method
        /// </summary>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Debug(string info, bool logOnlyFlag)
        {
            Debug(null, info, logOnlyFlag);
        }

        /// <summary>
        /// Log Debug Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        public void Debug(string jobid, string info)
        {
            Debug(jobid, info, false);
        }

        /// <summary>
        /// Log Debug Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Debug(string jobid, string info, bool logOnlyFlag)
        {
            Debug(jobid, info, logOnlyFlag, null);
        }

        /// <summary>
        /// Log Debug Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        /// <param name="writeEventLog"></param>
        public void Debug(string jobid, string info, bool logOnlyFlag, bool? writeEventLog)
        {
            Log(jobid, LogLevel.Debug, info, null, writeEventLog, logOnlyFlag);
        }

        /// <summary>
        /// Log Info Method
        /// </summary>
        /// <param name="info"></param>
        public void Info(string info)
        {
            Info(null, info);
        }

        /// <summary>
        /// Log Info Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        public void Info(string jobid, string info)
        {
            Info(jobid, info, false);
        }

        /// <summary>
        /// Log Info Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Info(string jobid, string info, bool logOnlyFlag)
        {
            Info(jobid, info, logOnlyFlag, null);
        }

        /// <summary>
        /// Log Info Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        /// <param name="writeEventLog"></param>
        public void Info(string jobid, string info, bool logOnlyFlag, bool? writeEventLog)
        {
            Log(jobid, LogLevel.Information, info, null, writeEventLog, logOnlyFlag);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="ex"></param>
        public void Warn(Exception ex)
        {
            Warn(null, ex);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        public void Warn(Exception ex, string info)
        {
            Warn(null, ex, info);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="info"></param>
        public void Warn(string info)
        {
            // The cast selects the (jobid, info) overload. Without it, null would be ambiguous
            // between the string and Exception parameters.
            Warn((string)null, info);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        public void Warn(string jobid, Exception ex)
        {
            Warn(jobid, ex, null);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        public void Warn(string jobid, string info)
        {
            Warn(jobid, null, info);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        public void Warn(string jobid, Exception ex, string info)
        {
            Warn(jobid, ex, info, null);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        /// <param name="writeEventLog"></param>
        public void Warn(string jobid, Exception ex, string info, bool? writeEventLog)
        {
            Warn(jobid, ex, info, writeEventLog, false);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Warn(string jobid, string info, bool logOnlyFlag)
        {
            Warn(jobid, null, info, null, logOnlyFlag);
        }

        /// <summary>
        /// Log Warn Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        /// <param name="writeEventLog"></param>
        /// <param name="logOnlyFlag"></param>
        public void Warn(string jobid, Exception ex, string info, bool? writeEventLog, bool logOnlyFlag)
        {
            Log(jobid, LogLevel.Warning, info, ex, writeEventLog, logOnlyFlag);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="info"></param>
        public void Error(string info)
        {
            // The cast picks the (jobid, info) overload instead of the one taking an Exception.
            Error((string)null, info);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Error(string info, bool logOnlyFlag)
        {
            // Passes false for writeEventLog, so this overload never writes to the event log. It
            // differs from Error(string), which passes null.
            Error(null, null, info, false, logOnlyFlag);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="ex"></param>
        public void Error(Exception ex)
        {
            Error(null, ex);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        public void Error(Exception ex, string info)
        {
            Error(null, ex, info);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        public void Error(string jobid, Exception ex)
        {
            Error(jobid, ex, null);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="logOnlyFlag"></param>
        public void Error(string jobid, Exception ex, bool logOnlyFlag)
        {
            // Passes false for writeEventLog, so this overload skips the event log.
            Error(jobid, ex, null, false, logOnlyFlag);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        public void Error(string jobid, string info)
        {
            Error(jobid, null, info);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Error(string jobid, string info, bool logOnlyFlag)
        {
            // Passes false for writeEventLog, so this overload skips the event log.
            Error(jobid, null, info, false, logOnlyFlag);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        public void Error(string jobid, Exception ex, string info)
        {
            Error(jobid, ex, info, null);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        /// <param name="writeEventLog"></param>
        public void Error(string jobid, Exception ex, string info, bool? writeEventLog)
        {
            Error(jobid, ex, info, writeEventLog, false);
        }

        /// <summary>
        /// Log Error Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        /// <param name="writeEventLog"></param>
        /// <param name="logOnlyFlag"></param>
        public void Error(string jobid, Exception ex, string info, bool? writeEventLog, bool logOnlyFlag)
        {
            Log(jobid, LogLevel.Error, info, ex, writeEventLog, logOnlyFlag);
        }

        /// <summary>
        /// Log Fatal Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        public void Fatal(string jobid, Exception ex)
        {
            Fatal(jobid, ex, false);
        }

        /// <summary>
        /// Log Fatal Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        public void Fatal(string jobid, Exception ex, bool logOnlyFlag)
        {
            // Fatal overloads without a writeEventLog argument pass true, so the event log is
            // requested. The WindowsEventLogLevel threshold still applies.
            Fatal(jobid, ex, null, true, logOnlyFlag);
        }

        /// <summary>
        /// Log Fatal Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        public void Fatal(string jobid, string info)
        {
            Fatal(jobid, info, false);
        }

        /// <summary>
        /// Log Fatal Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Fatal(string jobid, string info, bool logOnlyFlag)
        {
            Fatal(jobid, null, info, true, logOnlyFlag);
        }

        /// <summary>
        /// Log Fatal Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        public void Fatal(string jobid, Exception ex, string info)
        {
            Fatal(jobid, ex, info, null);
        }

        /// <summary>
        /// Log Fatal Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        /// <param name="writeEventLog"></param>
        public void Fatal(string jobid, Exception ex, string info, bool? writeEventLog)
        {
            Fatal(jobid, ex, info, writeEventLog, false);
        }

        /// <summary>
        /// Log Fatal Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="ex"></param>
        /// <param name="info"></param>
        /// <param name="writeEventLog"></param>
        /// <param name="logOnlyFlag"></param>
        public void Fatal(string jobid, Exception ex, string info, bool? writeEventLog, bool logOnlyFlag)
        {
            Log(jobid, LogLevel.Fatal, info, ex, writeEventLog, logOnlyFlag);
        }

        /// <summary>
        /// Log Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="level"></param>
        /// <param name="info"></param>
        /// <param name="logOnlyFlag"></param>
        public void Log(string jobid, LogLevel level, string info, bool logOnlyFlag)
        {
            // The cast picks the overload taking an Exception rather than the one taking bool?.
            Log(jobid, level, info, (Exception)null, logOnlyFlag);
        }

        /// <summary>
        /// Log Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="level"></param>
        /// <param name="info"></param>
        /// <param name="ex"></param>
        /// <param name="logOnlyFlag"></param>
        public void Log(string jobid, LogLevel level, string info, Exception ex, bool logOnlyFlag)
        {
            Log(jobid, level, info, ex, null, logOnlyFlag);
        }

        /// <summary>
        /// Log Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="level"></param>
        /// <param name="info"></param>
        /// <param name="writeEventLog"></param>
        /// <param name="logOnlyFlag"></param>
        public void Log(string jobid, LogLevel level, string info, bool? writeEventLog, bool logOnlyFlag)
        {
            Log(jobid, level, info, null, writeEventLog, logOnlyFlag);
        }

        /// <summary>
        /// Log Method
        /// </summary>
        /// <param name="jobid"></param>
        /// <param name="level"></param>
        /// <param name="info"></param>
        /// <param name="ex"></param>
        /// <param name="writeEventLog"></param>
        /// <param name="logOnlyFlag"></param>
        public void Log(string jobid, LogLevel level, string info, Exception ex, bool? writeEventLog, bool logOnlyFlag)
        {
            // Levels are compared by their numeric values. With ApplicationLogLevel set to
            // NoLogging (0), every level passes, including Trace (3). The lock keeps the shared
            // stamp of one entry until its file path is built and the entry is written.
            lock (_logger)
            if (level >= ApplicationLogLevel)
            {
                // The stamp is stored in UTC before the file path is built, so LogFileName names
                // the file after the UTC date of this entry, not the local date. Near midnight,
                // entries can land in the next or previous day's file compared with local time.
                _lastTimeStamp = System.DateTime.Now.ToUniversalTime();
                string logOnlyMarker = (logOnlyFlag) ? "LOGONLY" : "";

                // An entry with blank info and no exception writes nothing, neither to the file
                // nor to the event log.
                if (!string.IsNullOrWhiteSpace(info) || ex != null)
                {
                    var logContent = new List<string>();
                    // The columns are tab separated: UTC time in "u" format, the LOGONLY marker or
                    // empty, the level description, the job id (empty when null), then info and/or
                    // the exception. The marker always holds its column, so column positions stay
                    // the same for every line.
                    if (ex != null && !string.IsNullOrWhiteSpace(info))
                        logContent.Add(string.Format("{0:u}\t{5}\t{1}\t{2}\t{3}\t{4}", _lastTimeStamp, GetEnumDescription(level), jobid, info, ex, logOnlyMarker));
                    else if (ex != null)
                        logContent.Add(string.Format("{0:u}\t{4}\t{1}\t{2}\t{3}", _lastTimeStamp, GetEnumDescription(level), jobid, ex, logOnlyMarker));
                    else
                        logContent.Add(string.Format("{0:u}\t{4}\t{1}\t{2}\t{3}", _lastTimeStamp, GetEnumDescription(level), jobid, info, logOnlyMarker));

                    // The inner exception gets its own line with the same prefix. Only the direct
                    // inner exception gets this line; deeper ones appear only inside the outer
                    // exception's text.
                    if (ex != null && ex.InnerException != null)
                        logContent.Add(string.Format("{0:u}\t{4}\t{1}\t{2}\t InnerException {3}", _lastTimeStamp, GetEnumDescription(level), jobid, ex.InnerException, logOnlyMarker));

                    bool retry = true;

                    // Keeps retrying every 500 ms while the file cannot be opened, for example
                    // while another process holds it locked. A missing folder, a file that may not
                    // be written or a bad path does not pass by waiting: its exception goes to
                    // the caller.
                    do
                    {
                        try
                        {
                            // LogFilePath is evaluated on each attempt. Under the lock the stamp
                            // stays this entry's, so retries keep to its period's file.
                            System.IO.File.AppendAllLines(LogFilePath, logContent, System.Text.Encoding.UTF8);
                            retry = false;
                        }
                        catch (IOException e) when (!(e is DirectoryNotFoundException) && !(e is PathTooLongException))
                        {
                            retry = true;
                            Thread.Sleep(500); //- sleep 500ms          
                        }

                    } while (retry);

                    // A null writeEventLog counts as yes; only an explicit false skips the event
                    // log. Even then, LogToEventLog still filters by WindowsEventLogLevel, so a
                    // null or true value does not force an entry below that level.
                    if ((writeEventLog == null || writeEventLog.Value))
                        LogToEventLog(level, logContent);
                }
            }
        }

        /// <summary>
        /// Log To Eventlog Method
        /// </summary>
        /// <param name="level"></param>
        /// <param name="content"></param>
        public void LogToEventLog(LogLevel level, List<string> content)
        {
            // This check is separate from ApplicationLogLevel. Only entries that already passed
            // the file threshold in Log reach this method.
            if (level >= WindowsEventLogLevel)
            {
                EventLogEntryType eventType = 0;

                // Trace, Debug, Information and NoLogging all map to Information.
                switch (level)
                {
                    case LogLevel.Warning:
                        eventType = EventLogEntryType.Warning;
                        break;

                    case LogLevel.Error:
                    case LogLevel.Fatal:
                        eventType = EventLogEntryType.Error;
                        break;

                    default:
                        eventType = EventLogEntryType.Information;
                        break;
                }

                // The log name and source come from the current properties on every call.
                // WriteEntry may need to register the source, which on Windows usually requires
                // administrative rights.
                using (var elog = new EventLog(WindowsEventLogName))
                {
                    try
                    {
                        elog.Source = WindowsEventSource;
                        elog.WriteEntry(string.Join(Environment.NewLine, content.ToArray()), eventType);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion Log Methods
    }

    /// <summary>
    /// The numeric order decides the threshold checks, so new levels must keep increasing severity.
    /// The gaps (0, 3, 5) are not referenced by the code.
    /// </summary>
    public enum LogLevel
    {
        [Description("No Logging")]
        NoLogging = 0,

        [Description("TRACE")]
        Trace = 3,

        [Description("DEBUG")]
        Debug = 5,

        [Description("INFO")]
        Information = 6,

        [Description("WARN")]
        Warning = 7,

        [Description("ERROR")]
        Error = 8,

        [Description("FATAL")]
        Fatal = 9
    }

    /// <summary>
    /// Values start at 1 so that 0 can mean "not set" in GetLog and Clear.
    /// </summary>
    public enum LogRotationType
    {
        PerYearDay = 1,
        PerMonthDay = 2,
        PerWeek = 3,
        PerMonth = 4
    }
}
