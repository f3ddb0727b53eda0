/*
 * Wraps one event for display. The constructor stores the event and calls Sync, which copies the
 * recipient, the sender, the job data and the last-result fields into properties through their
 * setters. Each setter returns early when the value is unchanged. Otherwise it stores the value,
 * raises PropertyChanged and calls UpdateIsDirty, so a binding gets one notification per real
 * change. FileInfo is built lazily from FileName the first time it is read while that path names
 * an existing file.
 */
using ELDADEXRealTimeResponseData;
using static QuavaNia.ResultSet;
using System;
using System.IO;

namespace ELDADEXRealTimeResponseConsole.ViewModel
{
    /// <summary>
    /// Display wrapper for a ELDADEXEvent. Values are copied once in the constructor and never written
    /// back to the event.
    /// </summary>
    public class ELDADEXEventViewModel : BaseViewModel
    {
        /// <summary>
        /// Held only so Sync can read it from the constructor; no other member reads it.
        /// </summary>
        private ELDADEXEvent eldadexEvent;

        private string recipient;
        public string Recipient
        {
            get { return recipient; }
            set
            {
                // String == compares content, so assigning the same text again raises no
                // PropertyChanged and skips UpdateIsDirty.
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

        private FileInfo fileInfo;
        public FileInfo FileInfo
        {
            get
            {
                // Once created, the FileInfo is cached, so a later change to FileName does not
                // replace it. While FileName is blank or the file is missing, null is returned and
                // the check runs again on the next read. Example: a path whose file does not exist
                // yet gives null; after the file appears, the next read creates the FileInfo and
                // keeps it.
                if (fileInfo == null && !string.IsNullOrWhiteSpace(FileName) && File.Exists(FileName))
                {
                    fileInfo = new FileInfo(FileName);
                }
                return fileInfo;
            }
        }

        #region Sync Back Job Data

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
                // These job setters call UpdateIsDirty before raising PropertyChanged, the reverse
                // of the properties above. UpdateIsDirty has no statements, so the order makes no
                // difference here.
                UpdateIsDirty();
                OnPropertyChanged(nameof(JobId));
            }
        }

        private DateTime? jobTimeStamp;
        public DateTime? JobTimeStamp
        {
            get { return jobTimeStamp; }
            set
            {
                // Nullable == is true when both sides are null or both hold the same value, so
                // syncing a null over a null raises nothing.
                if (jobTimeStamp == value)
                {
                    return;
                }
                jobTimeStamp = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(JobTimeStamp));
            }
        }

        private ReturnCodes? jobReturnCode;
        public ReturnCodes? JobReturnCode
        {
            get { return jobReturnCode; }
            set
            {
                if (jobReturnCode == value)
                {
                    return;
                }
                jobReturnCode = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(JobReturnCode));
            }
        }

        private string message;
        public string Message
        {
            get { return message; }
            set
            {
                if (message == value)
                {
                    return;
                }
                message = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(Message));
            }
        }

        private string lastExceptionMessage;
        public string LastExceptionMessage
        {
            get { return lastExceptionMessage; }
            set
            {
                if (lastExceptionMessage == value)
                {
                    return;
                }
                lastExceptionMessage = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(LastExceptionMessage));
            }
        }

        private string lastInnerExceptionMessage;
        public string LastInnerExceptionMessage
        {
            get { return lastInnerExceptionMessage; }
            set
            {
                if (lastInnerExceptionMessage == value)
                {
                    return;
                }
                lastInnerExceptionMessage = value;
                UpdateIsDirty();
                OnPropertyChanged(nameof(LastInnerExceptionMessage));
            }
        }

        #endregion Sync Back Job Data

        public ELDADEXEventViewModel(ELDADEXEvent eldadexEvent)
        {
            this.eldadexEvent = eldadexEvent;
            // IsDirty is cleared before Sync, so the object counts as clean right after
            // construction. The setters that Sync calls go through UpdateIsDirty, which leaves
            // IsDirty as it is.
            IsDirty = false;
            Sync();
        }

        /// <summary>
        /// Called by every setter after a real change. It contains no statements, so no setter
        /// changes IsDirty.
        /// </summary>
        private void UpdateIsDirty()
        {
        }

        /// <summary>
        /// eldadexEvent must not be null, because Recipient and Sender read it directly. If JobData or
        /// LastResult is missing, the matching job fields stay null.
        /// </summary>
        private void Sync()
        {
            Recipient = eldadexEvent.Recipient;
            Sender = eldadexEvent.Sender;
            // Every value goes through its setter. Each non-null source value therefore raises
            // PropertyChanged once during construction. A null source raises nothing, because the
            // backing field already starts out null.
            FileName = eldadexEvent?.JobData?.FileName;
            JobId = eldadexEvent?.JobData?.JobId;
            JobTimeStamp = eldadexEvent?.JobData?.JobTimeStamp;
            // The ?. chain lifts ReturnCode to ReturnCodes?, so a missing JobData or LastResult
            // yields null here.
            JobReturnCode = eldadexEvent?.JobData?.LastResult?.ReturnCode;
            Message = eldadexEvent?.JobData?.LastResult?.Message;
            LastExceptionMessage = eldadexEvent?.JobData?.LastResult?.LastExceptionMessage;
            LastInnerExceptionMessage = eldadexEvent?.JobData?.LastResult?.LastInnerExceptionMessage;
        }
    }
}
