/*
 * Tests the Graph-based message handler against a mailbox laid out as directories. Each test's
 * constructor builds a fresh temp tree with one user's folders and one .eml message, then points
 * the MAILBOX_STORE variable at it. Dispose clears the variable and deletes the tree. Process
 * builds a rule and a job for that message and runs them through a handler set up with one
 * GraphApi connection, blocking until it finishes. The assertions then read back where the .eml
 * file lies and what the job recorded.
 */
using System;
using System.IO;
using System.Linq;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using Microsoft.Graph;
using MicrosoftGraphIntegration;
using QuavaNia;
using Xunit;
using static QuavaNia.ResultSet;

namespace ELDADEX.Tests
{
    // MAILBOX_STORE is process-wide: every class using the mailbox store shares this collection.
    [Collection("MailboxStore")]
    public class GraphTests : IDisposable
    {
        /// <summary>
        /// Mailbox directories are named by these addresses. Admin gets only a Sent Items folder,
        /// which the mail test checks as the sender's box.
        /// </summary>
        private const string User = "bob@example.test", Admin = "admin@example.test";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named tree and
        /// never sees another test's files.
        /// </summary>
        private readonly string _store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "graph-" + Guid.NewGuid().ToString("N"))).FullName;

        public GraphTests()
        {
            // Set before any handler is built, so the handler resolves mailboxes under this test's
            // tree.
            Environment.SetEnvironmentVariable("MAILBOX_STORE", _store);
            // Deleted Items/Quarantine creates both levels, giving the subfolder tests an existing
            // target. Junk Email is the fallback destination those tests check.
            foreach (string folder in new[] { "Inbox", "Deleted Items/Quarantine", "Drafts", "Junk Email", "Sent Items", "Archive" })
                Directory.CreateDirectory(Path.Combine(_store, User, folder));
            Directory.CreateDirectory(Path.Combine(_store, Admin, "Sent Items"));
            // The one message starts unread, with no X-Read header, in Inbox. Its Message-ID
            // matches the MimeId that every job in Process asks for.
            File.WriteAllText(Path.Combine(_store, User, "Inbox", "m1.eml"), "Message-ID: <m1@evil.test>\r\nSubject: Bad\r\nFrom: eve@evil.test\r\nTo: bob@example.test\r\n\r\nbody");
        }

        public void Dispose() { Environment.SetEnvironmentVariable("MAILBOX_STORE", null); Directory.Delete(_store, true); }

        /// <summary>
        /// Passing a null sender leaves NotificationSenderMailAddress unset, which is the case
        /// SendMailNeedsSenderAddress expects to fail. The credential id is a new GUID on each
        /// call.
        /// </summary>
        private static MessageHandler Handler(string sender = null)
        {
            var config = new BaseConfig();
            config.ELDADEXConfiguration.NotificationSenderMailAddress = sender;
            config.ELDADEXConfiguration.ExchangeServers = new[] { new ExchangeConnection { Version = ExchangeVersion.GraphApi, Tenant = "example.test", Credential = new Credential { DecryptedId = Guid.NewGuid().ToString(), DecryptedSecret = "secret" } } };
            return new MessageHandler(config, "GraphTests");
        }

        /// <summary>
        /// The defaults give a junk-folder rule for the default recipient with no flags. Blocking
        /// with .Result wraps any thrown exception in an AggregateException, which the
        /// missing-mailbox check relies on. The job is returned too, because the tests read its
        /// ActionResult, Status, RuleData and MessageInformation afterwards.
        /// </summary>
        private (ResultSet, ELDADEXJob) Process(Actions action, ExchangeWellKnownFolderName folder = ExchangeWellKnownFolderName.JunkEmail, string userFolder = null, bool logOnly = false, MailFlags flags = 0, string recipient = User)
        {
            var rule = new Rule { Action = action, UserWellKnownFolder = folder, UserFolder = userFolder, LogOnly = logOnly, MailSettings = flags };
            var job = new ELDADEXJob(new ELDADEXEvent { Recipient = recipient, MimeId = "<m1@evil.test>" }, rule, _store);
            return (Handler().ProcessMessagesAsync(job).Result, job);
        }

        // The folder the one message is in, or null when it is gone.
        private string Where()
        {
            string mailbox = Path.Combine(_store, User);
            // SingleOrDefault throws if more than one .eml exists, so this helper only suits tests
            // that leave a single message in the mailbox.
            string file = Directory.GetFiles(mailbox, "*.eml", SearchOption.AllDirectories).SingleOrDefault();
            // Strips the mailbox prefix and its separator and turns backslashes into slashes. A
            // message in the subfolder then reads "Deleted Items/Quarantine" on any platform.
            return file == null ? null : Path.GetDirectoryName(file).Substring(mailbox.Length + 1).Replace('\\', '/');
        }

        /// <summary>
        /// The read state is carried by an X-Read: true header in the file. Single throws unless
        /// exactly one message exists.
        /// </summary>
        private bool IsRead() => File.ReadAllText(Directory.GetFiles(Path.Combine(_store, User), "*.eml", SearchOption.AllDirectories).Single()).Contains("X-Read: true");

        [Fact]
        public void DeleteRemovesTheMessageAndRecordsWhatWasFound()
        {
            // Delete is expected to remove the file outright (MessageDeletedHard), not move it to
            // Deleted Items. It must still record the subject, unread state and source folder
            // taken before the removal.
            var (result, job) = Process(Actions.Delete);
            Assert.Equal(ReturnCodes.OK, result.ReturnCode);
            Assert.Null(Where());
            Assert.Equal(ELDADEXJob.ActionResults.MessageDeletedHard, job.ActionResult);
            Assert.Equal("Bad", job.MessageInformation.MessageSubject);
            Assert.True(job.MessageInformation.MessageWasUnRead);
            Assert.Equal("Inbox", job.MessageInformation.MessageFoundInFolder);
            Assert.False(string.IsNullOrEmpty(job.MessageInformation.MessageFoundInFolderId));
        }

        [Fact]
        public void MarkReadThenMoveToWellKnownFolder()
        {
            // UserFolder "Ignored" checks that a well-known-folder move disregards it. SetReadFlag
            // adds MessageFlagsChanged next to MessageMoved.
            var (result, job) = Process(Actions.MoveToWellKnownFolder, ExchangeWellKnownFolderName.Drafts, "Ignored", flags: MailFlags.SetReadFlag);
            Assert.Equal(ReturnCodes.OK, result.ReturnCode);
            Assert.Equal("Drafts", Where());
            Assert.True(IsRead());
            Assert.Equal(ELDADEXJob.ActionResults.MessageFlagsChanged | ELDADEXJob.ActionResults.MessageMoved, job.ActionResult);
        }

        // The fallback codes (FolderDoesNotExist...) lie in the OK range, which GetResultValuesOnError
        // does not take over: the job's action flags tell the fallback. Ten folders before Quarantine
        // push it onto the second page of child folders.
        [Theory]
        [InlineData("Quarantine", false, "Deleted Items/Quarantine", ELDADEXJob.ActionResults.MessageMoved)]
        [InlineData("Quarantine", false, "Deleted Items/Quarantine", ELDADEXJob.ActionResults.MessageMoved, 10)]
        [InlineData("Missing", false, "Junk Email", ELDADEXJob.ActionResults.DestinationFolderDoesNotExist | ELDADEXJob.ActionResults.MessageMovedToJunkFolder)]
        [InlineData("Quarantine/Missing", true, null, ELDADEXJob.ActionResults.DestinationFolderDoesNotExist | ELDADEXJob.ActionResults.MessageDeletedHard)]
        public void SubfolderMoveFallsBackToJunkThenHardDelete(string subFolder, bool noJunkFolder, string expectedFolder, ELDADEXJob.ActionResults expected, int foldersBefore = 0)
        {
            // Folder0 to Folder9 sort ahead of Quarantine, so with 10 of them Quarantine becomes
            // the eleventh child.
            for (int i = 0; i < foldersBefore; i++) Directory.CreateDirectory(Path.Combine(_store, User, "Deleted Items", "Folder" + i));
            // Removing Junk Email takes away the first fallback, so the last row expects the
            // message to be gone with MessageDeletedHard.
            if (noJunkFolder) Directory.Delete(Path.Combine(_store, User, "Junk Email"));
            var (result, job) = Process(Actions.MoveToWellKnownFolderSubfolder, ExchangeWellKnownFolderName.DeletedItems, subFolder);
            Assert.Equal(ReturnCodes.OK, result.ReturnCode);
            Assert.Equal(expectedFolder, Where());
            Assert.Equal(expected, job.ActionResult);
        }

        [Fact]
        public void LogOnlyRuleChangesNothing()
        {
            // LogOnly must override both the delete and the read flag. The result is
            // ProcessedWithLogOnly, and the file stays untouched and unread in Inbox.
            var (result, job) = Process(Actions.Delete, logOnly: true, flags: MailFlags.SetReadFlag);
            Assert.Equal(ReturnCodes.ProcessedWithLogOnly, result.ReturnCode);
            Assert.Equal(ELDADEXJob.JobStatus.LogOnly, job.Status);
            Assert.Equal("Inbox", Where());
            Assert.False(IsRead());
        }

        [Fact]
        public void AdminActionIsRewrittenToRootFolderMoveWithWarning()
        {
            // The admin-folder action is not carried out as given. The job's rule is rewritten to
            // MoveToFolder, Archive is found at mailbox root, and UnsupportedAction is set
            // together with a warning return code.
            var (result, job) = Process(Actions.MoveToWellKnownAdminFolder, userFolder: "Archive");
            Assert.Equal(ReturnCodes.ProcessedWithWarning, result.ReturnCode);
            Assert.Equal(Actions.MoveToFolder, job.RuleData.Action);
            Assert.Equal("Archive", Where());
            Assert.True(job.ActionResult.HasFlag(ELDADEXJob.ActionResults.UnsupportedAction));
        }

        [Fact]
        public void MissingMessageWarnsAndMissingMailboxThrows()
        {
            // With its only message gone, the handler finds nothing and warns instead of failing.
            File.Delete(Path.Combine(_store, User, "Inbox", "m1.eml"));
            var (result, job) = Process(Actions.Delete);
            Assert.Equal(ReturnCodes.ProcessingWarningNoMessages, result.ReturnCode);
            Assert.Equal(ELDADEXJob.JobStatus.DoneWithWarning, job.Status);
            // A recipient with no mailbox directory surfaces as a Graph ServiceException with
            // status 404. It is thrown, not returned, so .Result raises it inside an
            // AggregateException.
            var error = Assert.Throws<AggregateException>(() => Process(Actions.Delete, recipient: "nobody@example.test"));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, Assert.IsType<ServiceException>(error.InnerException).StatusCode);
        }

        [Fact]
        public void SendMailNeedsSenderAddress()
        {
            // Without a sender address, sending reports false and nothing reaches the admin's Sent
            // Items.
            Assert.False(Handler().SendMailAsync(User, "Notice", "<b>hi</b>").Result);
            Assert.Empty(Directory.GetFiles(Path.Combine(_store, Admin, "Sent Items")));
            // The list includes a blank recipient. The send still succeeds: one copy lands in the
            // sender's Sent Items and a new message lands in the user's Inbox beside m1.eml.
            Assert.True(Handler(Admin).SendMailAsync(new[] { User, " " }, "Notice", "<b>hi</b>").Result);
            Assert.Single(Directory.GetFiles(Path.Combine(_store, Admin, "Sent Items")));
            Assert.Contains("Subject: Notice", File.ReadAllText(Directory.GetFiles(Path.Combine(_store, User, "Inbox")).Single(f => !f.EndsWith("m1.eml"))));
        }
    }
}
