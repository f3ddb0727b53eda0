/*
 * Tests the data layer: configuration write, read and backup, rule matching, event and job files,
 * credentials and the logger. Each instance gets its own temporary folder, which Dispose deletes.
 * The logger and the root of the mailbox store are shared by the whole process, so the assembly
 * attribute runs the tests one at a time. EventJson is the sample event that several tests parse
 * from a file or from text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using Logger;
using QuavaNia;
using Xunit;

// The logger and the mailbox store's root are one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELDADEX.Tests
{
    public class FoundationTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eldadex-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>
        /// Keys are camel case. mimeId, recipient and threatType are what later asserts read back,
        /// and "VIRUS" must map to the internal threat type.
        /// </summary>
        private const string EventJson = "{\"recipient\":\"bob@example.org\",\"sender\":\"eve@evil.test\",\"sourceIp\":\"192.0.2.7\",\"mimeId\":\"<m1@evil.test>\",\"rmxId\":\"rmx-1\",\"metaData\":{\"threatType\":\"VIRUS\",\"hashFunction\":\"sha256\",\"checksum\":\"ab\",\"details\":\"x\"}}";

        /// <summary>
        /// Sets only what rule matching reads: the recipient and the internal threat type.
        /// </summary>
        private static ELDADEXEvent Event(string recipient, ELDADEXMetaData.ThreatTypes type)
        {
            return new ELDADEXEvent { Recipient = recipient, MetaData = new ELDADEXMetaData { InternalThreatType = type } };
        }

        [Fact]
        public void BaseConfigDefaultWriteReadRoundTripAndBrokenFile()
        {
            var config = new BaseConfig();
            config.CreateDirectories(_dir);
            Assert.True(Directory.Exists(config.QueuePath) && Directory.Exists(config.ErrorPath));
            // The defaults are expected to hold a single rule with MoveToWellKnownFolder and a
            // first server using GraphApi, as the asserts after the read show.
            config.DefaultConfig();
            config.ELDADEXConfiguration.NotificationMailAddress = "admin@example.org";
            Assert.True(config.Write().IsOK);

            // Reading through the constructor sets ValidConfigRead on success.
            var read = new BaseConfig(config.ConfigFileName);
            Assert.True(read.ValidConfigRead);
            Assert.Equal("admin@example.org", read.ELDADEXConfiguration.NotificationMailAddress);
            Assert.Equal(ExchangeVersion.GraphApi, read.ELDADEXConfiguration.ExchangeServers[0].Version);
            Assert.Equal(Actions.MoveToWellKnownFolder, read.ELDADEXConfiguration.Rules.Single().Action);

            File.WriteAllText(config.ConfigFileName, "<Configuration><broken");
            // A failed read on the same object returns XMLDeserializationError and also resets
            // ValidConfigRead to false.
            Assert.Equal(ResultSet.ReturnCodes.XMLDeserializationError, read.Read(config.ConfigFileName).ReturnCode);
            Assert.False(read.ValidConfigRead);
            // A missing file is reported through the return code, not thrown.
            Assert.Equal(ResultSet.ReturnCodes.FileNotFound, read.Read(Path.Combine(_dir, "none.xml")).ReturnCode);
        }

        [Fact]
        public void BackupConfigFileTakesCountedNameWhenTaken()
        {
            var config = new BaseConfig();
            config.CreateDirectories(_dir);
            config.DefaultConfig();
            config.Write();
            Assert.True(config.BackupConfigFile());
            // The second backup finds the name taken and adds " (1)" instead of overwriting.
            // Sorting the names keeps the assert independent of the order GetFiles returns.
            Assert.True(config.BackupConfigFile());
            Assert.Equal(new[] { "ELDADEXRealTimeResponseConfig (1).xml", "ELDADEXRealTimeResponseConfig.xml" },
                Directory.GetFiles(config.ConfigBackupPath).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void GetFirstMatchingRuleFollowsThreatTypeRecipientsAndActivity()
        {
            // Trace of the four lookups. The inactive rule is always skipped. bob gets "url"
            // through the "@Example.org" entry, so domain entries match regardless of case. alice
            // gets "url" by her exact address. carol is not listed by "url", and "virus" is not
            // URL-related, so her lookup gives null. A VIRUS threat skips "url", which is not
            // virus-related, and reaches "virus".
            var inactive = new Rule("inactive") { IsActive = false };
            var urlForDomain = new Rule("url") { VirusRelated = false, ValidForAllMailRecipients = false, MailRecipients = new[] { "alice@other.org", "@Example.org" } };
            var virusForAll = new Rule("virus") { UrlRelated = false };
            var configuration = new Configuration { Rules = new[] { inactive, urlForDomain, virusForAll } };

            Assert.Equal("url", configuration.GetFirstMatchingRule(Event("bob@example.org", ELDADEXMetaData.ThreatTypes.URL)).Id);
            Assert.Equal("url", configuration.GetFirstMatchingRule(Event("alice@other.org", ELDADEXMetaData.ThreatTypes.URL)).Id);
            Assert.Null(configuration.GetFirstMatchingRule(Event("carol@other.org", ELDADEXMetaData.ThreatTypes.URL)));
            Assert.Equal("virus", configuration.GetFirstMatchingRule(Event("bob@example.org", ELDADEXMetaData.ThreatTypes.VIRUS)).Id);
        }

        [Fact]
        public void ConfigurationWithoutRulesCountsMatchesAndChecksIds()
        {
            var configuration = new Configuration();
            // A configuration without rules counts zero and gives null from both lookups instead
            // of throwing.
            Assert.Equal(0, configuration.NumberOfActivatedRules);
            Assert.Null(configuration.GetFirstMatchingRule(Event("bob@example.org", ELDADEXMetaData.ThreatTypes.URL)));
            Assert.Null(configuration.GetLastMatchingRule(Event("bob@example.org", ELDADEXMetaData.ThreatTypes.VIRUS)));
            // With true, the id is handed back unchanged. Without it, the same id gives null.
            Assert.Equal("New rule", configuration.CheckRuleId("New rule", true));
            Assert.Null(configuration.CheckRuleId("New rule"));
        }

        [Fact]
        public void EventIsReadFromJsonFileAndWrittenBack()
        {
            string file = Path.Combine(_dir, "rmx-1.json");
            File.WriteAllText(file, EventJson);

            // Reading from a file records the path in JobData.FileName and assigns a job id.
            var ev = new ELDADEXEvent(file, Encoding.UTF8);
            Assert.True(ev.LastResult.IsOK);
            Assert.Equal("<m1@evil.test>", ev.MimeId);
            Assert.Equal(ELDADEXMetaData.ThreatTypes.VIRUS, ev.MetaData.InternalThreatType);
            Assert.Equal(file, ev.JobData.FileName);
            Assert.NotNull(ev.JobData.JobId);

            ev.JobData.LastResult = new ResultSet(ResultSet.ReturnCodes.ProcessedWithLogOnly);
            // Writing back stores the job data inside the event, so the second read recovers the
            // same job id and last result.
            Assert.True(ev.Write().IsOK);
            var again = new ELDADEXEvent(file, Encoding.UTF8, null, null);
            Assert.Equal(ev.JobData.JobId, again.JobData.JobId);
            Assert.Equal(ResultSet.ReturnCodes.ProcessedWithLogOnly, again.JobData.LastResult.ReturnCode);
            Assert.Equal("bob@example.org", again.Recipient);

            File.WriteAllText(file, "no json");
            var broken = new ELDADEXEvent(file, Encoding.UTF8);
            // An unparsable file still keeps its path in JobData.FileName.
            Assert.Equal(ResultSet.ReturnCodes.JSONDeserializationError, broken.LastResult.ReturnCode);
            Assert.Equal(file, broken.JobData.FileName);
            // The one-string constructor takes JSON text, not a path. Blank text gives
            // FileContentError.
            Assert.Equal(ResultSet.ReturnCodes.FileContentError, new ELDADEXEvent(" ").JobData.LastResult.ReturnCode);
        }

        [Fact]
        public void JobFromEventIsStoredUnderJobIdAndReadAgain()
        {
            string file = Path.Combine(_dir, "rmx-1.json");
            File.WriteAllText(file, EventJson);
            var ev = new ELDADEXEvent(file, Encoding.UTF8);

            var job = new ELDADEXJob(ev, Rule.GetDefaultRule(), _dir);
            Assert.True(job.LastResult.IsOK);
            Assert.Equal(ev.JobData.JobId, job.JobId);
            // The job file name is the event file's base name, then "@@", then the job id, in the
            // given data folder, for example "rmx-1@@" followed by the id and ".json".
            Assert.Equal(Path.Combine(_dir, "rmx-1@@" + ev.JobData.JobId + ".json"), job.FileName);

            job.AddToMessageInformation(new InternalMessageInformation { MessageSubject = "Invoice", MessageWasUnRead = true });
            job.Status = ELDADEXJob.JobStatus.DoneOK;
            job.Write();
            // The one-string job constructor reads a job file. Status, message information, the
            // nested event and the rule all survive the round trip.
            var read = new ELDADEXJob(job.FileName);
            Assert.True(read.LastResult.IsOK);
            Assert.Equal(ELDADEXJob.JobStatus.DoneOK, read.Status);
            Assert.Equal("Invoice", read.MessageInformation.MessageSubject);
            Assert.Equal("<m1@evil.test>", read.EventData.MimeId);
            Assert.Equal("Move all messages", read.RuleData.Id);
            // A missing job file is reported through LastResult; the constructor does not throw.
            Assert.Equal(ResultSet.ReturnCodes.FileNotFound, new ELDADEXJob(Path.Combine(_dir, "none.json")).LastResult.ReturnCode);
        }

        [Fact]
        public void JobFileWrittenAtCreationHoldsRuleAndTimeStamp()
        {
            var ev = new ELDADEXEvent(EventJson);
            ev.JobData.FileName = Path.Combine(_dir, "rmx-1.json");

            // The job is read back without an explicit Write, so creating a job must already write
            // its file, with the rule and a time stamp.
            var stored = new ELDADEXJob(new ELDADEXJob(ev, Rule.GetDefaultRule(), _dir).FileName);
            Assert.True(stored.LastResult.IsOK);
            Assert.Equal("Move all messages", stored.RuleData?.Id);
            Assert.True(stored.TimeStamp.HasValue);
        }

        [Fact]
        public void CredentialEncryptsAndDecrypts()
        {
            var credential = new Credential { DecryptedId = "svc@example.org", DecryptedSecret = "S3cret!" };
            // Setting DecryptedSecret stores only the encrypted form in Secret, and a clone can
            // still decrypt it.
            Assert.NotEqual("S3cret!", credential.Secret);
            Assert.Equal("svc@example.org", credential.DecryptedId);
            Assert.Equal("S3cret!", credential.Clone().DecryptedSecret);
        }

        [Fact]
        public void PlainCredentialIdAndMissingProxyCredentialsAreNoFault()
        {
            // An Id set directly as plain text cannot be decrypted: DecryptedId gives null instead
            // of throwing.
            Assert.Null(new Credential { Id = "svc@example.org" }.DecryptedId);
            // Two settings with no credential at all still compare as equal.
            Assert.True(new ProxySettings { Credential = null }.IsEqual(new ProxySettings { Credential = null }));
        }

        [Fact]
        public void LoggerWritesTabSeparatedLinesAboveLevelIntoRotatedFile()
        {
            // The logger is one for the whole run: its folder must outlive this test.
            string logDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ELDADEX.Tests")).FullName;
            string baseName = "Test" + Guid.NewGuid().ToString("N");
            // GetLog returns the process-wide logger. The properties below then redirect it to
            // this test's own file.
            var log = Logger.Logger.GetLog(logDir, "ELDADEX", "Test", "Test");
            log.LogPath = logDir;
            log.LogBaseFileName = baseName;
            log.LogRotation = LogRotationType.PerMonth;
            // At Warning level the Info line is dropped, so exactly two lines are expected. The
            // Fatal event log level keeps both lines out of the Windows event log.
            log.ApplicationLogLevel = Logger.LogLevel.Warning;
            log.WindowsEventLogLevel = Logger.LogLevel.Fatal;

            log.Info("job1", "not written", false, false);
            log.Warn("job2", "written", true);
            log.Error("job3", new InvalidOperationException("boom"), "failed", false);

            // With monthly rotation the name is the base name, an underscore, the UTC year and
            // month as yyyyMM, and ".log".
            string file = Path.Combine(logDir, $"{baseName}_{DateTime.Now.ToUniversalTime():yyyyMM}.log");
            Assert.Equal(file, log.LogFilePath);
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            // Skip(1) drops the leading time stamp column. The Warn line carries LOGONLY in the
            // next column, followed by level, job id and text.
            Assert.Equal(new[] { "LOGONLY", "WARN", "job2", "written" }, lines[0].Split('\t').Skip(1).ToArray());
            // Cutting at the first tab drops the time stamp. The Error line leaves the log-only
            // column empty and appends the exception's type and message after the text.
            Assert.StartsWith("\t\tERROR\tjob3\tfailed\tSystem.InvalidOperationException: boom", lines[1].Substring(lines[1].IndexOf('\t')));
        }

        [Fact]
        public void LoggerReportsMissingFolderInsteadOfRetryingForever()
        {
            var log = Logger.Logger.GetLog();
            string logPath = log.LogPath;
            log.LogPath = Path.Combine(_dir, "missing");
            try
            {
                // Run on a task so that a logger that keeps retrying blocks only the task, not the
                // test.
                var write = Task.Run(() => log.Fatal(null, "lost", true));
                // Waiting on the handle does not rethrow the task's fault, unlike Task.Wait, which
                // would throw an AggregateException here.
                Assert.True(((IAsyncResult)write).AsyncWaitHandle.WaitOne(5000), "the log call still retries");
                // Exception is the task's AggregateException, and its InnerException is the
                // logger's own error.
                Assert.IsType<DirectoryNotFoundException>(write.Exception.InnerException);
            }
            finally { log.LogPath = logPath; }
        }
    }
}
