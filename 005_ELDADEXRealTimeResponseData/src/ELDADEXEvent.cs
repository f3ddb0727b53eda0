/*
 * Holds an alert's fields and converts them to and from JSON with one shared
 * DataContractJsonSerializer, using the DataMember names. Every constructor starts from Clear and
 * may then Parse a string or Read a file. Read hands the file text to Parse, which deserializes a
 * separate instance and copies it into this one through ToThis. Write serializes the whole object,
 * job data included, back to the file last read or written. Parse stores its failures in
 * JobData.LastResult, so they are written with the event, while the public LastResult is set by
 * the constructors and by Write.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

using QuavaNia;

namespace ELDADEXRealTimeResponseData
{
    /// <summary>
    /// One alert of the SIEM, as received and as queued in an event file. The job data travels with
    /// the event: the file it was read from, and the job id and time stamp that, once given, stay.
    /// </summary>
    [DataContract]
    public class ELDADEXEvent : DataObject
    {
        #region Data

        /// <summary>
        /// This is a static instance, shared by every event for both ReadObject and WriteObject.
        /// </summary>
        private static readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ELDADEXEvent));

        private string _recipient;
        private string _sender;
        private string _sourceIp;
        private string _mimeId;
        private string _rmxId;
        private ELDADEXMetaData _metaData;
        private EventJobData _jobData;

        #endregion Data

        #region Nested types

        /// <summary>
        /// Everything here except FileName is written with the event under "jobData". FileName is
        /// set again by each Read and each successful Write.
        /// </summary>
        [DataContract]
        public class EventJobData
        {
            [DataMember(Name = "jobId")]
            public string JobId { get; set; }

            [DataMember(Name = "jobTimeStamp")]
            public DateTime? JobTimeStamp { get; set; }

            [DataMember(Name = "lastResult")]
            public ResultSet LastResult { get; set; }

            [IgnoreDataMember]
            public string FileName { get; set; }

            public EventJobData Clone()
            {
                // MemberwiseClone makes a shallow copy, so the clone shares the same LastResult
                // object as the original.
                return (EventJobData)MemberwiseClone();
            }
        }

        #endregion Nested types

        #region Properties

        [DataMember(Name = "recipient")]
        public string Recipient
        {
            get { return _recipient; }
            set
            {
                // The change is flagged only when the value differs. String != compares by value,
                // so assigning equal text leaves HasChanged as it was.
                if (_recipient != value) OnContentChanged(new HasChangedEventArgs(this));
                _recipient = value;
            }
        }

        [DataMember(Name = "sender")]
        public string Sender
        {
            get { return _sender; }
            set
            {
                if (_sender != value) OnContentChanged(new HasChangedEventArgs(this));
                _sender = value;
            }
        }

        [DataMember(Name = "sourceIp")]
        public string SourceIp
        {
            get { return _sourceIp; }
            set
            {
                if (_sourceIp != value) OnContentChanged(new HasChangedEventArgs(this));
                _sourceIp = value;
            }
        }

        [DataMember(Name = "mimeId")]
        public string MimeId
        {
            get { return _mimeId; }
            set
            {
                if (_mimeId != value) OnContentChanged(new HasChangedEventArgs(this));
                _mimeId = value;
            }
        }

        [DataMember(Name = "rmxId")]
        public string RMXId
        {
            get { return _rmxId; }
            set
            {
                if (_rmxId != value) OnContentChanged(new HasChangedEventArgs(this));
                _rmxId = value;
            }
        }

        [DataMember(Name = "metaData")]
        public ELDADEXMetaData MetaData
        {
            get { return _metaData; }
            set
            {
                // ELDADEXMetaData is a class, so != here is reference comparison unless that type
                // overloads the operator. Assigning an equal but separate object therefore counts
                // as a change.
                if (_metaData != value) OnContentChanged(new HasChangedEventArgs(this));
                _metaData = value;
            }
        }

        [DataMember(Name = "jobData")]
        public EventJobData JobData
        {
            get { return _jobData; }
            set
            {
                if (_jobData != value) OnContentChanged(new HasChangedEventArgs(this));
                _jobData = value;
            }
        }

        /// <summary>
        /// The result of the last parse, read or write.
        /// </summary>
        [IgnoreDataMember]
        public ResultSet LastResult { get; private set; }

        #endregion Properties

        #region Constructor/Destructor

        public ELDADEXEvent()
        {
            Clear();
        }

        public ELDADEXEvent(string value)
        {
            Clear();
            // A failed parse does not throw. The outcome is left in LastResult, and the fields
            // keep the values Clear gave them.
            LastResult = Parse(value);
        }

        /// <summary>
        /// Reads an event file; an event that has no job id and time stamp yet gets new ones.
        /// </summary>
        public ELDADEXEvent(string fileName, Encoding encoding)
          : this(fileName, encoding, ToolBox.CreateUniqueId(), DateTime.Now.ToUniversalTime())
        {
        }

        /// <summary>
        /// The given job id and time stamp fill only what the file does not hold already.
        /// </summary>
        public ELDADEXEvent(string fileName, Encoding encoding, string jobId, DateTime? jobTimeStamp)
        {
            Clear();
            // Read may fill JobData from the file. A file holding jobId "a1" keeps "a1" and the
            // given id is dropped. A file with no jobData, or a failed read, leaves a fresh
            // EventJobData, which then takes both given values. A blank JobId such as "  " is also
            // replaced.
            LastResult = Read(fileName, encoding);
            if (string.IsNullOrWhiteSpace(JobData.JobId)) JobData.JobId = jobId;
            if (!JobData.JobTimeStamp.HasValue) JobData.JobTimeStamp = jobTimeStamp;
        }

        #endregion Constructor/Destructor

        #region Methods

        /// <summary>
        /// Writes the fields directly, bypassing the setters, so HasChanged is not set. JobData
        /// becomes a new empty object rather than null, which Parse and Read rely on when they
        /// write JobData.LastResult and FileName.
        /// </summary>
        public void Clear()
        {
            _recipient = null;
            _sender = null;
            _sourceIp = null;
            _mimeId = null;
            _rmxId = null;
            _metaData = null;
            _jobData = new EventJobData();
            LastResult = null;
        }

        public ResultSet Parse(string value)
        {
            ResultSet _result = new ResultSet();

            // A blank string gives FileContentError and leaves the fields untouched.
            if (!string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    MemoryStream _memory = new MemoryStream(Encoding.UTF8.GetBytes(value));
                    // The serializer does not run the constructor, so JSON without jobData leaves
                    // the deserialized instance's _jobData null; ToThis then supplies a new one.
                    // If ReadObject throws, ToThis never runs and the fields stay as they were.
                    ToThis((ELDADEXEvent)_serializer.ReadObject(_memory));
                }
                catch (Exception _e)
                {
                    _result.ReturnCode = ResultSet.ReturnCodes.JSONDeserializationError;
                    _result.LastException = _e;
                }
            }
            else
                _result.ReturnCode = ResultSet.ReturnCodes.FileContentError;

            // Only failures are stored here, so a later Write puts the error into the event file.
            // After a successful parse, the lastResult the JSON held stays in JobData.
            if (!_result.IsOK) JobData.LastResult = _result;
            return _result;
        }

        /// <summary>
        /// A missing name gives FileNameError, a missing file FileNotFound, and an exception while
        /// reading FileReadError. Otherwise the result is Parse's.
        /// </summary>
        public ResultSet Read(string fileName, Encoding encoding)
        {
            ResultSet _result = new ResultSet();

            if (!string.IsNullOrEmpty(fileName))
            {
                if (File.Exists(fileName))
                {
                    try
                    {
                        _result = Parse(File.ReadAllText(fileName, encoding));
                    }
                    catch (Exception _e)
                    {
                        _result.ReturnCode = ResultSet.ReturnCodes.FileReadError;
                        _result.LastException = _e;
                    }
                }
                else
                    _result.ReturnCode = ResultSet.ReturnCodes.FileNotFound;
            }
            else
                _result.ReturnCode = ResultSet.ReturnCodes.FileNameError;

            // This must come after Parse: ToThis replaces JobData, and FileName is not serialized,
            // so the new JobData has none. It is set even after a failure, so a later Write()
            // targets the same path.
            JobData.FileName = fileName;
            return _result;
        }

        public ResultSet Write()
        {
            // An event that was never read or written has no FileName and gets FileNameError.
            return Write(JobData.FileName);
        }

        public ResultSet Write(string fileName)
        {
            ResultSet _result = new ResultSet();

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                try
                {
                    MemoryStream _memory = new MemoryStream();
                    // LastResult and JobData.FileName are IgnoreDataMember and are not written.
                    _serializer.WriteObject(_memory, this);
                    File.WriteAllBytes(fileName, _memory.ToArray());
                    _result.ReturnCode = ResultSet.ReturnCodes.OK;
                    // The stored path changes only after the bytes are on disk.
                    JobData.FileName = fileName;
                }
                catch (Exception _e)
                {
                    // IOException and its subclasses, and access errors, map to FileWriteError.
                    // Any other exception, for example from serialization, maps to
                    // JSONSerializationError.
                    _result.ReturnCode = _e is IOException || _e is UnauthorizedAccessException ? ResultSet.ReturnCodes.FileWriteError : ResultSet.ReturnCodes.JSONSerializationError;
                    _result.LastException = _e;
                }
            }
            else
                _result.ReturnCode = ResultSet.ReturnCodes.FileNameError;

            LastResult = _result;
            return _result;
        }

        /// <summary>
        /// Copies the fields without the setters, so HasChanged is untouched. MetaData and JobData
        /// are taken through their Clone methods rather than assigned; JobData's clone is shallow.
        /// </summary>
        private void ToThis(ELDADEXEvent data)
        {
            _recipient = data._recipient;
            _sender = data._sender;
            _sourceIp = data._sourceIp;
            _mimeId = data._mimeId;
            _rmxId = data._rmxId;
            _metaData = data._metaData?.Clone();
            _jobData = data._jobData?.Clone() ?? new EventJobData();
        }

        /// <summary>
        /// LastResult is outside ToThis and is copied by reference. HasChanged starts as false in
        /// the clone.
        /// </summary>
        public ELDADEXEvent Clone()
        {
            ELDADEXEvent _clone = new ELDADEXEvent();
            _clone.ToThis(this);
            _clone.LastResult = LastResult;
            return _clone;
        }

        #endregion Methods
    }
}
