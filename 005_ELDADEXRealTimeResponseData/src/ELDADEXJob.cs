/*
 * Represents one response job stored as a JSON file through DataContractJsonSerializer, and only
 * the DataMember properties are written. A job built from an event clones the event and the rule,
 * derives its file name under the data path, fills in a missing id and UTC timestamp, and writes
 * itself at once. A job built from a file name reads and parses that file. Read and Write report
 * their outcome as a ResultSet, which the constructors keep in LastResult, instead of throwing.
 * Parse deserializes into a temporary instance, and ToThis copies that instance's fields into the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

using ELDADEXRealTimeResponseData.Config;

using QuavaNia;

namespace ELDADEXRealTimeResponseData
{
    [DataContractAttribute]
    public class ELDADEXJob : DataObject
    {
        /// <summary>
        /// Separates the source file's base name from the job id in generated file names.
        /// </summary>
        private const string FILENAMESEPARATOR = "@@";


        #region Data

        private string _jobId;
        private JobStatus _status;
        private ActionResults _actionResult;
        private DateTime? _timeStamp;
        
        private ELDADEXEvent _eventData;
        private Rule _ruleData;
        private InternalMessageInformation[] _messageInformationList;
        private ResultSet _lastResult;


        private string _dataPath;
        private string _fileName;
        private string _sourceData;

        #endregion Data

        #region Nested types

        /// <summary>
        /// Flag values can be combined, so one result can report several outcomes, for example
        /// MessageMoved | AffectsRetryQueue.
        /// </summary>
        [Flags]
        public enum ActionResults
        {
            [Description("Connection failure")]
            ConnectionFailure = 0x00000001,
            [Description("Mailbox not found")]
            MailboxNotFound = 0x00000002,
            [Description("Message not found")]
            MessageNotFound = 0x00000004,
            [Description("Found message was empty")]
            EmptyMessageFound = 0x00000008,
            [Description("Message was moved")]
            MessageMoved = 0x00000010,
            [Description("Message was deleted, soft")]
            MessageDeleted = 0x00000020,
            [Description("Message was deleted, hard")]
            MessageDeletedHard = 0x00000040,
            [Description("Message flags are changed")]
            MessageFlagsChanged = 0x00000080,
            [Description("Destination folder does not exist")]
            DestinationFolderDoesNotExist = 0x00000100,
            [Description("Unsupported action")]
            UnsupportedAction = 0x00000200,
            [Description("Message was moved to deleted items")]
            MessageMovedToDeletedItems = 0x00000400,
            [Description("Message was moved to junk folder")]
            MessageMovedToJunkFolder = 0x00000800,
            [Description("Job was deleted manually")]
            JobDeletedManually = 0x00001000,

            [Description("Affected Queue: Retry Queue")]
            AffectsRetryQueue = 0x02000000
        }

        /// <summary>
        /// These are plain values, not flags: DoneWithError (3) is its own state, not DoneOK
        /// combined with DoneWithWarning.
        /// </summary>
        public enum JobStatus
        {
            [Description("Job is done")]
            DoneOK = 0x00000001,
            [Description("Job is done with warnings")]
            DoneWithWarning = 0x00000002,
            [Description("Job is done with errors")]
            DoneWithError = 0x00000003,
            [Description("Log only")]
            LogOnly = 0x00000004
        }

        #endregion Nested types

        #region Properties

        [DataMember(Name = "jobId")]
        public string JobId
        {
            get { return _jobId; }
            set
            {
                if (_jobId != value) OnContentChanged(new HasChangedEventArgs(this));
                _jobId = value;
            }
        }

        [DataMember(Name = "jobStatus")]
        public JobStatus Status
        {
            get { return _status; }
            set
            {
                if (_status != value) OnContentChanged(new HasChangedEventArgs(this));
                _status = value;
            }
        }

        [DataMember(Name = "actionResult")]
        public ActionResults ActionResult
        {
            get { return _actionResult; }
            set
            {
                if (_actionResult != value) OnContentChanged(new HasChangedEventArgs(this));
                _actionResult = value;
            }
        }

        [DataMember(Name = "timeStamp")]
        public DateTime? TimeStamp
        {
            get { return _timeStamp; }
            set
            {
                if (_timeStamp != value) OnContentChanged(new HasChangedEventArgs(this));
                _timeStamp = value;
            }
        }

        [DataMember(Name = "eldadexEvent")]
        public ELDADEXEvent EventData
        {
            get { return _eventData; }
            set
            {
                if (_eventData != value) OnContentChanged(new HasChangedEventArgs(this));
                _eventData = value;
            }
        }

        [DataMember(Name = "eldadexRule")]
        public Rule RuleData
        {
            get { return _ruleData; }
            set
            {
                if (_ruleData != value) OnContentChanged(new HasChangedEventArgs(this));
                _ruleData = value;
            }
        }

        [DataMember(Name = "messageInformation")]
        public InternalMessageInformation[] MessageInformationList
        {
            get { return _messageInformationList; }
            set
            {
                if (_messageInformationList != value) OnContentChanged(new HasChangedEventArgs(this));
                _messageInformationList = value;
            }
        }

        /// <summary>
        /// Not serialized; returns the first entry of MessageInformationList, or null when the list
        /// is null or empty.
        /// </summary>
        [IgnoreDataMember]
        public InternalMessageInformation MessageInformation
        {
            get
            {
                if (MessageInformationList != null && MessageInformationList.Length > 0)
                    return MessageInformationList[0];

                return null;
            }
        }

        /// <summary>
        /// LastResult, DataPath, FileName and SourceData have no DataMember attribute, so they are
        /// neither written to the JSON file nor restored from it.
        /// </summary>
        public ResultSet LastResult
        {
            get { return _lastResult; }
        }

        public string DataPath
        {
            get { return _dataPath; }
        }

        public string FileName
        {
            get { return _fileName; }
        }

        public string SourceData
        {
            get { return _sourceData; }
        }

        #endregion Properties

        #region Constructor/Destructor

        /// <summary>
        /// Each instance creates its own serializer. Instances produced by the serializer skip
        /// constructors and field initializers, which leaves this null in them, so Parse only
        /// copies their data through ToThis.
        /// </summary>
        private DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ELDADEXJob));


        public ELDADEXJob(
            ELDADEXEvent eventData
          , Rule ruleData
          , string dataPath
        )
        {
            // The fields below are assigned directly, so building the job raises no content
            // changes.
            Clear();
            if (eventData != null)
            {
                if (eventData.JobData != null)
                {
                    this._jobId = eventData.JobData.JobId;
                    this._timeStamp = eventData.JobData.JobTimeStamp;
                }
                this._eventData = eventData.Clone();
                // DataPath must be set before CreateJobFileName, which combines it with the
                // generated name.
                this._dataPath = dataPath;
                // Also assigns a unique JobId when JobData carried none, so the file name and the
                // job id agree. If there is no JobData file name, FileName stays null and the
                // Write below reports FileNameError.
                CreateJobFileName();
            }
            if (ruleData != null) this._ruleData = ruleData.Clone();
            if (!this._timeStamp.HasValue) this._timeStamp = DateTime.Now.ToUniversalTime();
            if (this._jobId == null) this._jobId = ToolBox.CreateUniqueId();
            // Writes the new job to disk immediately; failures land in LastResult rather than
            // being thrown.
            if (eventData != null) this._lastResult = Write();
        }

        /// <summary>
        /// this(null) binds to the single-string file-name constructor, so the result is an empty
        /// job whose LastResult holds FileNameError.
        /// </summary>
        public ELDADEXJob()
          : this(null)
        {
        }

        public ELDADEXJob(string fileName)
          : this(fileName, Encoding.UTF8)
        {
        }

        public ELDADEXJob(string fileName, Encoding encoding)
        {
            Clear();
            this._lastResult = Read(fileName, encoding);
        }

        #endregion Constructor/Destructor

        #region Methods

        public void Clear()
        {
            _jobId = null;
            // Status and action result become 0, which matches no defined member of either enum.
            _status = 0;
            _actionResult = 0;
            _timeStamp = null;
            _eventData = null;
            _ruleData = null;
            _messageInformationList = null;
            _lastResult = null;
            _dataPath = null;
            _fileName = null;
            _sourceData = null;
        }

        public ResultSet Parse(string value)
        {
            ResultSet _result = new ResultSet();

            // Blank text is reported as FileContentError and leaves the current data untouched.
            if (!string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    MemoryStream _memory = new MemoryStream(Encoding.UTF8.GetBytes(value));
                    ELDADEXJob _data = (ELDADEXJob)_serializer.ReadObject(_memory);
                    // Keeps the raw JSON text; ToThis then copies it into SourceData.
                    _data._sourceData = value;
                    ToThis(_data);
                }
                catch (Exception _e)
                {
                    _result.ReturnCode = ResultSet.ReturnCodes.JSONDeserializationError;
                    _result.LastException = _e;
                }
            }
            else
                _result.ReturnCode = ResultSet.ReturnCodes.FileContentError;

            return _result;
        }

        public ResultSet Read(string fileName)
        {
            return Read(fileName, Encoding.UTF8);
        }

        public ResultSet Read(string fileName, Encoding encoding)
        {
            ResultSet _result = new ResultSet();
            // Cleared first, so a failed read leaves no file name or source text from an earlier
            // read.
            this._fileName = null;
            this._sourceData = null;

            if (!string.IsNullOrEmpty(fileName))
            {
                if (File.Exists(fileName))
                {
                    try
                    {
                        // Parse catches its own errors, so this catch only covers reading the
                        // file. FileName is set whenever the text was read, even when Parse
                        // reported a JSON error.
                        _result = Parse(File.ReadAllText(fileName, encoding));
                        this._fileName = fileName;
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

            return _result;
        }

        public ResultSet Write()
        {
            // Writes to the file this job was created for, or last read from or written to;
            // without such a file the result is FileNameError.
            return Write(FileName);
        }

        public ResultSet Write(string fileName)
        {
            ResultSet _result = new ResultSet();

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                try
                {
                    MemoryStream _memory = new MemoryStream();
                    // File.WriteAllBytes replaces any existing file with the serialized bytes.
                    _serializer.WriteObject(_memory, this);
                    File.WriteAllBytes(fileName, _memory.ToArray());
                    _result.ReturnCode = ResultSet.ReturnCodes.OK;
                    this._fileName = fileName;
                }
                catch (Exception _e)
                {
                    // IO and access errors map to FileWriteError; any other exception is reported
                    // as a serialization failure.
                    _result.ReturnCode = _e is IOException || _e is UnauthorizedAccessException ? ResultSet.ReturnCodes.FileWriteError : ResultSet.ReturnCodes.JSONSerializationError;
                    _result.LastException = _e;
                }
            }
            else
                _result.ReturnCode = ResultSet.ReturnCodes.FileNameError;

            return _result;
        }

        /// <summary>
        /// Event and rule are cloned, but a null event or rule in data leaves the current ones in
        /// place, while a null message list clears this one. Message entries are added by
        /// reference, not cloned.
        /// </summary>
        public void ToThis(ELDADEXJob data)
        {
            this._jobId = data._jobId;
            this._status = data._status;
            this._timeStamp = data._timeStamp;
            if (data._eventData != null) this._eventData = data._eventData.Clone();
            if (data._ruleData != null) this._ruleData = data.RuleData.Clone();
            if (data._messageInformationList != null)
            {
                this._messageInformationList = null;
                foreach (InternalMessageInformation _info in data._messageInformationList)
                    AddToMessageInformation(_info);
            }
            else
                this._messageInformationList = null;
            this._actionResult = data._actionResult;
            // For a freshly deserialized data object, these copy null into LastResult and
            // FileName, because neither is serialized.
            this._lastResult = data._lastResult;
            this._fileName = data._fileName;
            this._sourceData = data._sourceData;
        }

        /// <summary>
        /// Builds a new array one element longer on each call. Only the first call, which creates
        /// the array through the property, raises a content change; later appends assign the field
        /// directly.
        /// </summary>
        public void AddToMessageInformation(InternalMessageInformation message)
        {
            if (MessageInformationList == null) MessageInformationList = new InternalMessageInformation[] { };
            List<InternalMessageInformation> _hold = new List<InternalMessageInformation>(MessageInformationList);
            _hold.Add(message);
            this._messageInformationList = _hold.ToArray();
        }

        private void CreateJobFileName()
        {
            if (EventData != null && EventData.JobData != null)
                if (!string.IsNullOrWhiteSpace(EventData.JobData.FileName))
                {
                    FileInfo _info = new FileInfo(EventData.JobData.FileName);
                    if (string.IsNullOrWhiteSpace(JobId)) this._jobId = ToolBox.CreateUniqueId();
                    // For a job id J and a JobData file 'alert.json', the name is
                    // RemoveFileExtension applied to 'alert.json', followed by '@@', J and
                    // '.json', and the path is placed in DataPath.
                    this._fileName = Path.Combine(DataPath, string.Format("{0}{1}{2}{3}"
                          , ToolBox.RemoveFileExtension(_info.Name, _info.Extension)
                          , FILENAMESEPARATOR
                          , JobId
                          , _info.Extension
                      ));
                }
        }

        /// <summary>
        /// Reads one job per path using UTF-8. A missing or unreadable file still yields a job
        /// whose LastResult holds the error, so there is one entry per path, and null or empty
        /// input gives an empty array.
        /// </summary>
        public static ELDADEXJob[] GetJobData(string[] pathNames)
        {
            List<ELDADEXJob> _hold = new List<ELDADEXJob>();

            if (pathNames != null && pathNames.Length > 0)
            {
                for (int _i = 0; _i < pathNames.Length; _i++)
                    _hold.Add(new ELDADEXJob(pathNames[_i], Encoding.UTF8));
            }

            return _hold.ToArray();
        }

        #endregion Methods
    }
}
