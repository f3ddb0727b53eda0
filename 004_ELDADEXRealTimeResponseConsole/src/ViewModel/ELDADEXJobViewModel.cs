/*
 * Wraps one job for display. The constructor stores the job and calls Sync, which copies the job's
 * own fields and its rule into properties. When the job has event data, Sync also copies the event
 * fields and, if metadata is present, the threat type. Each setter skips an unchanged value;
 * otherwise it raises PropertyChanged and then calls UpdateIsDirty. Rule is a plain auto-property
 * and raises no notification. FileInfo is created lazily from FileName and then cached.
 */
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using System;
using System.IO;

namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    /// <summary>
    /// Display wrapper for a ELDADEXJob. It flattens job fields, event data and rule into bindable
    /// properties, copied once in the constructor.
    /// </summary>
    public class ELDADEXJobViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept only so Sync can read it from the constructor. Later changes to the job object do
        /// not reach these properties.
        /// </summary>
        private ELDADEXJob eldadexJob;

        private string jobId;
        public string JobId
        {
            get { return jobId; }
            set
            {
                if (jobId == value)
                {
                    return;
                }
                jobId = value;
                OnPropertyChanged(nameof(JobId));
                UpdateIsDirty();
            }
        }

        private string recipient;
        public string Recipient
        {
            get { return recipient; }
            set
            {
                if (recipient == value)
                {
                    return;
                }
                recipient = value;
                OnPropertyChanged(nameof(Recipient));
                UpdateIsDirty();
            }
        }

        private string sender;
        public string Sender
        {
            get { return sender; }
            set
            {
                if (sender == value)
                {
                    return;
                }
                sender = value;
                OnPropertyChanged(nameof(Sender));
                UpdateIsDirty();
            }
        }

        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set
            {
                if (fileName == value)
                {
                    return;
                }
                fileName = value;
                OnPropertyChanged(nameof(FileName));
                UpdateIsDirty();
            }
        }

        /// <summary>
        /// JobStatus and JobResult are enums, so before Sync each holds the enum's zero value.
        /// Assigning a value equal to it raises no PropertyChanged.
        /// </summary>
        private ELDADEXJob.JobStatus jobStatus;
        public ELDADEXJob.JobStatus JobStatus
        {
            get { return jobStatus; }
            set
            {
                if (jobStatus == value)
                {
                    return;
                }
                jobStatus = value;
                OnPropertyChanged(nameof(JobStatus));
                UpdateIsDirty();
            }
        }

        private ELDADEXJob.ActionResults jobResult;
        public ELDADEXJob.ActionResults JobResult
        {
            get { return jobResult; }
            set
            {
                if (jobResult == value)
                {
                    return;
                }
                jobResult = value;
                OnPropertyChanged(nameof(JobResult));
                UpdateIsDirty();
            }
        }

        private DateTime? timeStamp;

        public DateTime? TimeStamp
        {
            get { return timeStamp; }
            set
            {
                if (timeStamp == value)
                {
                    return;
                }
                timeStamp = value;
                OnPropertyChanged(nameof(TimeStamp));
                UpdateIsDirty();
            }
        }

        private FileInfo fileInfo;
        public FileInfo FileInfo
        {
            get
            {
                // File.Exists is checked on every read until the file is found. After that, the
                // cached FileInfo is returned even if FileName changes.
                if (fileInfo == null && !string.IsNullOrWhiteSpace(FileName) && System.IO.File.Exists(FileName))
                {
                    fileInfo = new FileInfo(FileName);
                }
                return fileInfo;
            }
        }

        // Addition Event infos

        private string sourceIP;
        /// <summary>
        /// The event properties from here on stay null for a job without EventData, because Sync
        /// then never assigns them.
        /// </summary>
        public string SourceIP
        {
            get { return sourceIP; }
            set
            {
                if (sourceIP == value)
                {
                    return;
                }
                sourceIP = value;
                OnPropertyChanged(nameof(SourceIP));
                UpdateIsDirty();
            }
        }

        private string mimeId;
        public string MimeId
        {
            get { return mimeId; }
            set
            {
                if (mimeId == value)
                {
                    return;
                }
                mimeId = value;
                OnPropertyChanged(nameof(MimeId));
                UpdateIsDirty();
            }
        }

        private string rmxId;
        public string RMXId
        {
            get { return rmxId; }
            set
            {
                if (rmxId == value)
                {
                    return;
                }
                rmxId = value;
                OnPropertyChanged(nameof(RMXId));
                UpdateIsDirty();
            }
        }

        /// <summary>
        /// Stays at the enum's zero value when EventData or its MetaData is null.
        /// </summary>
        private ELDADEXMetaData.ThreatTypes threatType;
        public ELDADEXMetaData.ThreatTypes ThreatType
        {
            get { return threatType; }
            set
            {
                if (threatType == value)
                {
                    return;
                }
                threatType = value;
                OnPropertyChanged(nameof(ThreatType));
                UpdateIsDirty();
            }
        }

        // Addition Rule info

        public Rule Rule { get; set; }

        /// <summary>
        /// eldadexJob must not be null, because Sync reads its members directly. IsDirty is cleared
        /// first, and the empty UpdateIsDirty leaves it unchanged during Sync.
        /// </summary>
        public ELDADEXJobViewModel(ELDADEXJob eldadexJob)
        {
            this.eldadexJob = eldadexJob;
            IsDirty = false;
            Sync();
        }

        /// <summary>
        /// Runs after every real change. It has no statements, so IsDirty keeps the value set in
        /// the constructor.
        /// </summary>
        private void UpdateIsDirty()
        {
        }

        private void Sync()
        {
            // The job's own fields are copied without checks. A null string or TimeStamp source
            // leaves its property null and raises nothing, since the field already starts null.
            JobId = eldadexJob.JobId;
            JobStatus = eldadexJob.Status;
            JobResult = eldadexJob.ActionResult;
            TimeStamp = eldadexJob.TimeStamp;
            FileName = eldadexJob.FileName;
            // Rule is an auto-property, so bound views get no change notification for it. It is
            // set here, during construction, before any view can subscribe.
            Rule = eldadexJob.RuleData;

            // Without this guard, a job with no event data would throw on the member access. With
            // it, the five event properties and ThreatType keep their defaults.
            if (eldadexJob.EventData != null)
            {
                Recipient = eldadexJob.EventData.Recipient;
                Sender = eldadexJob.EventData.Sender;
                SourceIP = eldadexJob.EventData.SourceIp;
                MimeId = eldadexJob.EventData.MimeId;
                RMXId = eldadexJob.EventData.RMXId;
                // MetaData is checked separately, so a job with event data but no metadata still
                // fills Recipient through RMXId.
                if (eldadexJob.EventData.MetaData != null)
                {
                    ThreatType = eldadexJob.EventData.MetaData.InternalThreatType;
                }
            }
        }
    }
}
