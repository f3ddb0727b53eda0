/*
 * Tests the service's background workers end to end against directories. The constructor writes a
 * default configuration under a temp folder, with one rule that moves junk for the x.test domain,
 * notifies the recipient and adds the job to the administrator's daily digest. It also lays out
 * Inbox, Junk Email and Sent Items for a user and an admin, points MAILBOX_STORE at them and drops
 * message m1. Each test starts a worker on a background thread with the config as its argument,
 * feeds it event JSON through the queue directory, and polls until the expected files appear, move
 * or vanish. Dispose stops any started service, aborts the worker threads and removes the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using MicrosoftEWSIntegration;
using QuavaNia;
using RalviTor;
using Xunit;

namespace ELDADEX.Tests
{
    [Collection("MailboxStore")]
    public class ServiceTests : IDisposable
    {
        private const string User = "user@x.test", Admin = "admin@x.test";
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eldadex-svc-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly BaseConfig _config = new BaseConfig();
        /// <summary>
        /// Keeps every thread started by Start so Dispose can abort them. They are background
        /// threads, so they also won't keep the test process alive.
        /// </summary>
        private readonly List<Thread> _threads = new List<Thread>();
        /// <summary>
        /// Only the MainService test sets this. Dispose halts the service if that test fails before
        /// reaching its own Halt.
        /// </summary>
        private TestService _service;
        private string Store => Path.Combine(_dir, "store");

        /// <summary>
        /// Makes the service's OnStart and OnStop callable from the test, so the whole service runs
        /// in-process.
        /// </summary>
        private class TestService : MainService
        {
            public void Start() => OnStart(null);
            public void Halt() => OnStop();
        }

        public ServiceTests()
        {
            // The config's directory properties used below, such as QueuePath, RetryPath, DataPath
            // and DigestPath, must exist before any worker touches them.
            _config.CreateDirectories(Path.Combine(_dir, "data"));
            _config.DefaultConfig(_config.ConfigFileName);
            var c = _config.ELDADEXConfiguration;
            c.NotificationMailAddress = Admin;
            c.OrphanedFileCheckInterval = 3600;
            c.DravotecWebService.Url = "ws://127.0.0.1:1/siem";
            c.ExchangeServer = new ExchangeConnection { Version = ExchangeVersion.Exchange2013_SP1, Url = "https://localhost/EWS/Exchange.asmx", Credential = new Credential { DecryptedId = Admin, DecryptedSecret = "secret" } };
            c.Rules = new[] { new Rule { Id = "junk", ValidForAllMailRecipients = false, MailRecipients = new[] { "@x.test" }, Action = Actions.MoveToWellKnownFolder,
                Notification = Notifications.NotifyRecipient | Notifications.NotifyAdministrator, AdminNotificationType = NotificationTypes.DailyDigest, AdminNotificationAddress = Admin } };
            // Persisted so that MainService, given only the data path, and the config monitor see
            // these settings on disk.
            _config.Write();
            foreach (string box in new[] { User, Admin })
                foreach (string folder in new[] { "Inbox", "Junk Email", "Sent Items" })
                    Directory.CreateDirectory(Path.Combine(Store, box, folder));
            Environment.SetEnvironmentVariable("MAILBOX_STORE", Store);
            // m1 is the message that every queued event names by default.
            Message("m1");
        }

        public void Dispose()
        {
            _service?.Halt();
            _threads.ForEach(t => t.Abort());
            Environment.SetEnvironmentVariable("MAILBOX_STORE", null);
            Directory.Delete(_dir, true);
        }

        private void Message(string id) => File.WriteAllText(Path.Combine(Store, User, "Inbox", id + ".eml"),
            $"Message-ID: <{id}@evil.test>\r\nSubject: Invoice {id}\r\nFrom: eve@evil.test\r\nTo: {User}\r\nDate: Mon, 01 Jan 2024 10:00:00 GMT\r\n\r\nHi\r\n");

        // Written beside the queue and moved in, so the watcher never sees a half-written file.
        private void Queue(string name, string recipient, string mimeId = "<m1@evil.test>")
        {
            // A null recipient writes invalid JSON, used for the event that must end up in the
            // error directory.
            File.WriteAllText(Path.Combine(_dir, name), recipient == null ? "{ broken" :
                $"{{\"recipient\":\"{recipient}\",\"sender\":\"eve@evil.test\",\"mimeId\":\"{mimeId}\",\"rmxId\":\"r\",\"metaData\":{{\"threatType\":\"URL\"}}}}");
            File.Move(Path.Combine(_dir, name), Path.Combine(_config.QueuePath, name));
            Thread.Sleep(20);
        }

        private void Templates()
        {
            // Copies the templates shipped beside the test binaries into TemplatePath, which
            // sending notifications needs. The MainService test skips this because the service
            // must supply its own three templates.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates")))
                File.Copy(file, Path.Combine(Directory.CreateDirectory(_config.TemplatePath).FullName, Path.GetFileName(file)));
        }

        private void Start(ParameterizedThreadStart run)
        {
            // Each worker's Run receives the config object as its thread parameter.
            var thread = new Thread(run) { IsBackground = true };
            _threads.Add(thread);
            thread.Start(_config);
        }

        /// <summary>
        /// Returns file names only, sorted, so arrays compare in a fixed order. The path segments
        /// are joined with Path.Combine.
        /// </summary>
        private static string[] Files(params string[] path) => Directory.GetFiles(Path.Combine(path)).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        private static bool WaitFor(Func<bool> done, int seconds = 20)
        {
            // Polls every 200 ms until done returns true or the time runs out. A false return
            // fails the surrounding Assert.True instead of hanging the test.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (done()) return true;
            return false;
        }

        /// <summary>
        /// Builds a job for m1 whose event file is _dir/recipient.json. dataPath decides where the
        /// job's data file is written, which lets the digest test seed a digest directory directly.
        /// </summary>
        private ELDADEXJob Job(string recipient, Rule rule, string dataPath)
        {
            var ev = new ELDADEXEvent { Recipient = recipient, MimeId = "<m1@evil.test>" };
            ev.JobData.FileName = Path.Combine(_dir, recipient + ".json");
            return new ELDADEXJob(ev, rule, dataPath);
        }

        [Fact]
        public void QueuedEventIsActedOnNotifiedCollectedAndDeleted()
        {
            Templates();
            Queue("e1.json", User);
            Start(new ProcessForensicSIEMFiles().Run);

            // The pass is finished when the notice has replaced m1 as the only Inbox file and the
            // queue is empty.
            Assert.True(WaitFor(() => Files(Store, User, "Inbox").Length == 1 && Files(_config.QueuePath).Length == 0));
            Assert.Equal(new[] { "m1.eml" }, Files(Store, User, "Junk Email"));
            string notice = File.ReadAllText(Directory.GetFiles(Path.Combine(Store, User, "Inbox")).Single());
            Assert.Contains("Subject: A dangerous message in your mailbox was handled", notice);
            Assert.Contains("Invoice m1", notice);
            // The job's data file name starts with the event file name followed by @@. The same
            // name must appear under DigestPath/junk/admin.
            string job = Files(_config.DataPath).Single();
            Assert.StartsWith("e1@@", job);
            Assert.Equal(new[] { job }, Files(_config.DigestPath, "junk", Admin));
            Assert.Equal(ELDADEXJob.JobStatus.DoneOK, new ELDADEXJob(Path.Combine(_config.DataPath, job)).Status);
        }

        [Fact]
        public void FailedEventsGoAsideAndThePassGoesOn()
        {
            // a.json names a message that does not exist. b.json is broken JSON, c.json has a
            // recipient outside the rule, and d.json is valid but collides with an existing
            // d.json.pzds directory.
            Queue("a.json", User, "<gone@evil.test>");
            Queue("b.json", null);
            Queue("c.json", "bob@other.test");
            Queue("d.json", User);
            Directory.CreateDirectory(Path.Combine(_config.QueuePath, "d.json.pzds"));
            Start(new ProcessForensicSIEMFiles().Run);

            // No message found deletes a.json; the files after it are still handled in that one pass.
            Assert.True(WaitFor(() => Directory.GetFiles(_config.QueuePath, "*.json").Length == 0));
            // The colliding event is not lost: it stays in the queue as d.json.pzds.conflict.
            Assert.Equal(new[] { "d.json.pzds.conflict" }, Files(_config.QueuePath));
            // Invalid JSON goes to ErrorPath with .err appended. A missing rule goes to RetryPath
            // under its own name, with the return code saved inside the event.
            Assert.Equal(new[] { "b.json.err" }, Files(_config.ErrorPath));
            Assert.Equal(new[] { "c.json" }, Files(_config.RetryPath));
            Assert.Equal(ResultSet.ReturnCodes.ProcessingErrorMissingRule, new ELDADEXEvent(Path.Combine(_config.RetryPath, "c.json"), Encoding.UTF8).JobData.LastResult.ReturnCode);

            // Pointing the store at a directory that does not exist makes the mailbox lookup fail.
            // e.json is therefore retried with ProcessingError rather than dropped as a missing
            // message.
            Environment.SetEnvironmentVariable("MAILBOX_STORE", Path.Combine(_dir, "gone"));
            Queue("e.json", User);
            // Retry now holds c.json and e.json, so two files.
            Assert.True(WaitFor(() => Files(_config.RetryPath).Length == 2));
            var failed = new ELDADEXEvent(Path.Combine(_config.RetryPath, "e.json"), Encoding.UTF8);
            Assert.Equal(ResultSet.ReturnCodes.ProcessingError, failed.JobData.LastResult.ReturnCode);
        }

        [Fact]
        public void NotificationMailsRecipientAndAdministratorAndSurvivesAFailingMailSystem()
        {
            Templates();
            // No AdminNotificationType is set, so the administrator gets an immediate mail and
            // nothing goes to the digest.
            var rule = new Rule { Id = "single", Notification = Notifications.NotifyRecipient | Notifications.NotifyAdministrator };
            var ews = new EWS(_config, "test");
            Notification.Notify(_config, Job(User, rule, _config.DataPath), ews);

            // The user's Inbox holds two files: m1 and the notice.
            Assert.True(WaitFor(() => Files(Store, User, "Inbox").Length == 2 && Files(Store, Admin, "Inbox").Length == 1));
            Assert.Contains("Subject: Real-Time Response: message handled", File.ReadAllText(Directory.GetFiles(Path.Combine(Store, Admin, "Inbox")).Single()));
            Assert.Empty(Directory.GetDirectories(_config.DigestPath));

            // A job notified again, as a retried job is, keeps one place in the digest.
            var digest = Job(User, new Rule { Id = "digest", Notification = Notifications.NotifyAdministrator, AdminNotificationType = NotificationTypes.DailyDigest, AdminNotificationAddress = Admin }, _config.DataPath);
            Notification.Notify(_config, digest, ews);
            Notification.Notify(_config, digest, ews);
            Assert.Single(Files(_config.DigestPath, "digest", Admin));

            // With the store gone, SendMailAsync reports false. Notify is then called to show it
            // returns without throwing.
            Environment.SetEnvironmentVariable("MAILBOX_STORE", Path.Combine(_dir, "gone"));
            var job = Job(User, rule, _config.DataPath);
            Assert.False(new NotificationBuilder(ews, _config, job, MessageTypes.Users).SendMailAsync().Result);
            Notification.Notify(_config, job, ews);
        }

        [Fact]
        public void DailyDigestMailsTheCollectedJobsAndOldFilesArePurged()
        {
            Templates();
            // Digests are laid out as DigestPath/ruleId/admin address. The two jobs built next
            // write their data files straight into this directory.
            string digest = Directory.CreateDirectory(Path.Combine(_config.DigestPath, "junk", Admin)).FullName;
            Job("a@x.test", _config.ELDADEXConfiguration.Rules[0], digest);
            Job("b@x.test", _config.ELDADEXConfiguration.Rules[0], digest);
            // An unreadable job file must neither stop the digest nor be removed with the sent
            // jobs.
            File.WriteAllText(Path.Combine(digest, "unreadable.json"), "{");
            string oldLog = Path.Combine(_config.LogPath, "old.log"), oldData = Path.Combine(_config.DataPath, "old.json"), newData = Path.Combine(_config.DataPath, "new.json");
            foreach (string file in new[] { oldLog, oldData, newData })
                File.WriteAllText(file, "{}");
            // Both old files are dated 31 days back while newData keeps the current time, so only
            // the old ones are expected to be purged.
            File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-31));
            File.SetLastWriteTimeUtc(oldData, DateTime.UtcNow.AddDays(-31));
            var worker = new ProcessDailyDigest();
            // Sets the worker's private last-digest time to yesterday so that a digest is due as
            // soon as it runs.
            typeof(ProcessDailyDigest).GetField("_lastDailyDigest", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(worker, (DateTime?)DateTime.Today.AddDays(-1));
            Start(worker.Run);

            // Done when the admin has one mail and only the unreadable file remains in the digest
            // directory.
            Assert.True(WaitFor(() => Files(Store, Admin, "Inbox").Length == 1 && Files(digest).Length == 1));
            string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(Store, Admin, "Inbox")).Single());
            Assert.Contains("<td>a@x.test</td>", mail);
            Assert.Contains("<td>b@x.test</td>", mail);
            // No unfilled template placeholders may remain in the mail.
            Assert.DoesNotContain("{{", mail);
            Assert.Equal(new[] { "unreadable.json" }, Files(digest));
            Assert.True(WaitFor(() => !File.Exists(oldLog) && !File.Exists(oldData)));
            Assert.True(File.Exists(newData));
        }

        [Fact]
        public void ConfigFileMonitorReportsOneChangeUntilRestart()
        {
            int changes = 0;
            var monitor = new ConfigFileMonitor();
            monitor.ConfigChanged += (s, e) => Interlocked.Increment(ref changes);
            Start(monitor.Run);
            // Waits for the watcher to exist, then gives it time to settle before the writes
            // begin.
            Assert.True(WaitFor(() => monitor.FileMonitor != null));
            Thread.Sleep(500);

            // A write to another file in the same directory must not count as a change.
            File.WriteAllText(Path.Combine(_config.AppDataPath, "other.xml"), "x");
            File.AppendAllText(_config.ConfigFileName, " ");
            Assert.True(WaitFor(() => changes == 1));
            // A second edit is not reported until Restart is called, so the count stays at 1.
            File.AppendAllText(_config.ConfigFileName, " ");
            Thread.Sleep(1000);
            Assert.Equal(1, changes);
            monitor.Restart();
            File.AppendAllText(_config.ConfigFileName, " ");
            Assert.True(WaitFor(() => changes == 2));
        }

        [Fact]
        public void MainServiceRunsTheWorkersAndReloadsThemOnAConfigEdit()
        {
            // The service receives only the data path and loads the config written there.
            _service = new TestService { DataPath = _config.AppDataPath };
            _service.Start();
            // Starting the service puts three templates in place without calling Templates().
            Assert.Equal(3, Files(_config.TemplatePath).Length);
            Queue("e1.json", User);
            Assert.True(WaitFor(() => Files(Store, User, "Junk Email").Length == 1 && Files(_config.QueuePath).Length == 0));

            // Switching the rule to LogOnly on disk must reach the running workers. After that, m2
            // stays in Inbox and its event goes to retry.
            _config.ELDADEXConfiguration.Rules[0].LogOnly = true;
            _config.Write();
            // Gives the monitor time to see the edit and reload the workers before the next event
            // is queued.
            Thread.Sleep(1000);
            Message("m2");
            Queue("e2.json", User, "<m2@evil.test>");
            Assert.True(WaitFor(() => Files(_config.RetryPath).Length == 1, 40));
            Assert.Equal(new[] { "m2.eml" }, Files(Store, User, "Inbox").Where(n => n.StartsWith("m")).ToArray());

            DateTime stopping = DateTime.Now;
            _service.Halt();
            _service = null;
            // Halt must return within 15 seconds.
            Assert.True(DateTime.Now - stopping < TimeSpan.FromSeconds(15));
        }
    }
}
