/*
 * Runs the EWS integration against a mailbox store on disk. The root of the store is taken from
 * MAILBOX_STORE, each mailbox is a folder and each message is an .eml file. The constructor builds
 * the same folder tree for a user mailbox and an admin mailbox and puts one message into the
 * user's Inbox/Sub. Run wraps a rule and an event into a job and calls ProcessMessagesAsync
 * synchronously, and Where then shows which folders still hold messages. The tests cover moves,
 * hard and soft deletes, log-only runs, unknown ids, a store that vanishes mid-search, certificate
 * checks, sending mail and unknown users.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using Microsoft.Exchange.WebServices.Data;
using MicrosoftEWSIntegration;
using QuavaNia;
using Xunit;
using RC = QuavaNia.ResultSet.ReturnCodes;
using AR = ELDADEXRealTimeResponseData.ELDADEXJob.ActionResults;

namespace ELDADEX.Tests
{
    // MAILBOX_STORE is process-wide: every test class using the store joins this collection.
    [Collection("MailboxStore")]
    public class EwsTests : IDisposable
    {
        /// <summary>
        /// MimeId is the Message-ID header that Put writes, so the default event finds that
        /// message.
        /// </summary>
        private const string User = "user@x.test", Admin = "admin@x.test", MimeId = "<m1@x.test>";
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eldadex-ews-" + Guid.NewGuid().ToString("N"))).FullName;
        private string Store => Path.Combine(_dir, "store");

        public EwsTests()
        {
            // Both mailboxes get every folder the theory rows move into, including the Quarantine
            // and 2024 subfolders.
            foreach (string box in new[] { User, Admin })
                foreach (string f in new[] { "Inbox/Sub", "Deleted Items", "Drafts", "Junk Email/Quarantine", "Sent Items", "Archive/2024" })
                    Directory.CreateDirectory(Path.Combine(Store, box, f));
            // This is set before any EWS object is built. Dispose clears it again so that a later
            // class cannot reach a deleted store.
            Environment.SetEnvironmentVariable("MAILBOX_STORE", Store);
            Put("Inbox/Sub");
        }

        public void Dispose() { Environment.SetEnvironmentVariable("MAILBOX_STORE", null); Directory.Delete(_dir, true); }

        /// <summary>
        /// The file name is always m1.eml, so putting into a second folder adds a second copy
        /// unless the first is removed, as the inbox-only test does.
        /// </summary>
        private void Put(string folder) => File.WriteAllText(Path.Combine(Store, User, folder, "m1.eml"),
            $"Message-ID: {MimeId}\r\nSubject: Bad\r\nFrom: eve@evil.test\r\nTo: {User}\r\nDate: Mon, 01 Jan 2024 10:00:00 GMT\r\n\r\nHi\r\n");

        private string[] Where() => Directory.GetFiles(Store, "*.eml", SearchOption.AllDirectories)
            .Select(f => Path.GetDirectoryName(f).Substring(Store.Length + 1).Replace('\\', '/')).ToArray();

        /// <summary>
        /// Logs on as the admin by default. The credential is set in decrypted form, and an empty
        /// url is used by the FIFO test.
        /// </summary>
        private EWS Ews(string user = Admin, string url = "https://localhost/EWS/Exchange.asmx", bool noCertCheck = false)
        {
            var config = new BaseConfig();
            config.ELDADEXConfiguration.ExchangeServer = new ExchangeConnection
            {
                Version = ELDADEXRealTimeResponseData.Config.ExchangeVersion.Exchange2013_SP1, Url = url, DisableCertificateValidation = noCertCheck,
                Credential = new Credential { DecryptedId = user, DecryptedSecret = "secret" }
            };
            // The constructor already logs on: WrongUserOrMailboxFails expects it to throw
            // ServiceConnectionException for an unknown user.
            return new EWS(config, "test");
        }

        /// <summary>
        /// The event file path lies inside the temporary folder, so the job file is written there
        /// too. Result blocks the test and wraps any failure in an AggregateException.
        /// </summary>
        private (ResultSet, ELDADEXJob) Run(Rule rule, string recipient = User, string mimeId = MimeId, EWS ews = null)
        {
            var ev = new ELDADEXEvent { Recipient = recipient, MimeId = mimeId };
            ev.JobData.FileName = Path.Combine(_dir, "event.json");
            rule.Id = "rule";
            var job = new ELDADEXJob(ev, rule, _dir);
            return ((ews ?? Ews()).ProcessMessagesAsync(job).Result, job);
        }

        /// <summary>
        /// Each row gives the action, the folder argument and where the message must end. The
        /// lower-case "quarantine" row still lands in "Quarantine", so the subfolder lookup ignores
        /// case. The admin row moves the message out of the user's mailbox into the admin's one.
        /// </summary>
        [Theory]
        [InlineData(Actions.MoveToWellKnownFolder, null, User + "/Junk Email")]
        [InlineData(Actions.MoveToWellKnownFolderSubfolder, "quarantine", User + "/Junk Email/Quarantine")]
        [InlineData(Actions.MoveToFolder, "Archive/2024", User + "/Archive/2024")]
        [InlineData(Actions.MoveToWellKnownAdminFolderSubfolder, "Quarantine", Admin + "/Junk Email/Quarantine")]
        public void MessageFoundAnywhereIsMoved(Actions action, string folder, string expected)
        {
            var (result, job) = Run(new Rule { Action = action, UserFolder = folder, AdminFolder = folder, AdminMailboxName = Admin });
            Assert.Equal(RC.OK, result.ReturnCode);
            Assert.Equal(AR.MessageMoved, job.ActionResult);
            Assert.Equal(ELDADEXJob.JobStatus.DoneOK, job.Status);
            Assert.Equal(new[] { expected }, Where());
            // The folder where the message was found is recorded as a backslash path from the
            // mailbox root, not as a store path.
            Assert.Equal("\\Inbox\\Sub", job.MessageInformation.MessageFoundInFolder);
        }

        [Fact]
        public void HardDeleteRemovesMessage()
        {
            var (result, job) = Run(new Rule { Action = Actions.Delete });
            Assert.Equal(RC.OK, result.ReturnCode);
            Assert.Equal(AR.MessageDeletedHard, job.ActionResult);
            // A hard delete leaves no copy anywhere, not even in Deleted Items.
            Assert.Empty(Where());
        }

        [Fact]
        public void MarkReadThenMissingFolderSoftDeletes()
        {
            // The read flag is set first. The move then finds no "Archive/Nope" and falls back to
            // Deleted Items, so the action result combines all three outcome flags.
            var (result, job) = Run(new Rule { Action = Actions.MoveToFolder, UserFolder = "Archive/Nope", MailSettings = MailFlags.SetReadFlag });
            // The move's FolderDoesNotExistSoftdeletedInsteadOfMovedTo is a 2xx code, which GetResultValuesOnError does not take over.
            Assert.Equal(RC.OK, result.ReturnCode);
            Assert.Equal(AR.MessageFlagsChanged | AR.DestinationFolderDoesNotExist | AR.MessageMovedToDeletedItems, job.ActionResult);
            // This records the state before the flag change, since Put writes no read marker.
            Assert.True(job.MessageInformation.MessageWasUnRead);
            Assert.Equal(new[] { User + "/Deleted Items" }, Where());
            // The read flag is kept in the .eml file itself as an X-Read header.
            Assert.Contains("X-Read: true", File.ReadAllText(Directory.GetFiles(Path.Combine(Store, User, "Deleted Items"))[0]));
        }

        [Fact]
        public void LogOnlyChangesNothing()
        {
            // With LogOnly set, neither the delete nor the read-flag change may happen, even
            // though both are configured.
            var (result, job) = Run(new Rule { Action = Actions.Delete, LogOnly = true, MailSettings = MailFlags.SetReadFlag });
            Assert.Equal(RC.ProcessedWithLogOnly, result.ReturnCode);
            Assert.Equal(ELDADEXJob.JobStatus.LogOnly, job.Status);
            Assert.Equal(new[] { User + "/Inbox/Sub" }, Where());
            Assert.DoesNotContain("X-Read", File.ReadAllText(Path.Combine(Store, User, "Inbox/Sub/m1.eml")));
        }

        [Fact]
        public void UnknownOrNoMessageIdAndInboxOnlySearch()
        {
            var (result, job) = Run(new Rule { Action = Actions.Delete }, mimeId: "<other@x.test>");
            // A message that is not found counts as a warning, not an error.
            Assert.Equal(RC.ProcessingWarningNoMessages, result.ReturnCode);
            Assert.Equal(AR.MessageNotFound, job.ActionResult);
            Assert.Equal(ELDADEXJob.JobStatus.DoneWithWarning, job.Status);

            // An event without a message id finds nothing either.
            (result, job) = Run(new Rule { Action = Actions.Delete }, mimeId: null);
            Assert.Equal(RC.ProcessingWarningNoMessages, result.ReturnCode);
            Assert.Equal(new[] { User + "/Inbox/Sub" }, Where());

            // Inbox-only search covers the Inbox itself, not only its subfolders.
            File.Delete(Path.Combine(Store, User, "Inbox/Sub/m1.eml"));
            Put("Inbox");
            (result, job) = Run(new Rule { Action = Actions.Delete, SearchOption = SearchOptions.BrowseInboxOnly });
            Assert.Equal(AR.MessageDeletedHard, job.ActionResult);
            Assert.Empty(Where());
        }

        [Fact]
        public void RequestFailureMidSearchFindsEachMessageOnce()
        {
            // The store goes away while "Junk Email" is read (a FIFO holds the read), after Inbox/Sub was
            // searched, and is back during the reconnect's 10 s autodiscover wait (empty Url). The FIFO's
            // writer is another process: Mono refuses a second open of the file in this one.
            string fifo = Path.Combine(Store, User, "Junk Email", "x.eml"), away = Path.Combine(_dir, "away"), flip = Path.Combine(_dir, "flip.sh");
            // Needs the Unix mkfifo tool. A reader opening the FIFO blocks until the script opens
            // it for writing.
            Process.Start("mkfifo", $"\"{fifo}\"").WaitForExit();
            // The script's first line opens the FIFO as descriptor 3, moves the store away, feeds
            // the blocked reader a tiny message and closes the descriptor. Two seconds later it
            // removes the FIFO from the moved tree and moves the store back. The C# "\\n" reaches
            // the shell as \n.
            File.WriteAllText(flip, $"exec 3>'{fifo}'; mv '{Store}' '{away}'; printf 'Subject: x\\n\\n' >&3; exec 3>&-\n"
                + $"sleep 2; rm '{away}/{User}/Junk Email/x.eml'; mv '{away}' '{Store}'\n");
            // The EWS object is built before the script starts, so its logon still sees the store.
            EWS ews = Ews(url: "");
            Process writer = Process.Start("sh", flip);
            var (result, job) = Run(new Rule { Action = Actions.Delete }, ews: ews);
            // The script needs about two seconds once the reader has opened the FIFO. Five seconds
            // covers that, and the assert also fails if the script hangs.
            Assert.True(writer.WaitForExit(5000));
            // After the reconnect the Inbox/Sub message is handled once: the job ends OK with a
            // hard delete and an empty store.
            Assert.Equal(RC.OK, result.ReturnCode);
            Assert.Equal(AR.MessageDeletedHard, job.ActionResult);
            Assert.Empty(Where());
        }

        [Fact]
        public void RelaxedCertificateCheckStillRefusesNameMismatch()
        {
            // The validation callback is process-wide, so it is saved here and restored in finally
            // for the other tests.
            RemoteCertificateValidationCallback before = ServicePointManager.ServerCertificateValidationCallback;
            try
            {
                Ews(noCertCheck: true);
                // The last entry of the invocation list is taken because the callback may be a
                // multicast delegate with earlier handlers.
                var check = (RemoteCertificateValidationCallback)ServicePointManager.ServerCertificateValidationCallback.GetInvocationList().Last();
                Assert.True(check(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
                Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            }
            finally { ServicePointManager.ServerCertificateValidationCallback = before; }
        }

        [Fact]
        public void SendMailDeliversIntoStore()
        {
            // The call is expected to succeed even though one recipient has no mailbox in the
            // store.
            Assert.True(Ews().SendMailAsync(new[] { User, "outside@else.test" }, "Notice", "<b>moved</b>").Result);
            // GetFiles lists only files, and the original message sits in Inbox/Sub, so index 0 is
            // the delivered mail.
            var inbox = File.ReadAllText(Directory.GetFiles(Path.Combine(Store, User, "Inbox"))[0]);
            Assert.Contains("Subject: Notice", inbox);
            Assert.Contains("From: " + Admin, inbox);
            Assert.EndsWith("<b>moved</b>", inbox);
            // The sending admin also keeps a copy in its own Sent Items.
            Assert.Single(Directory.GetFiles(Path.Combine(Store, Admin, "Sent Items")));
        }

        [Fact]
        public void WrongUserOrMailboxFails()
        {
            // An unknown logon user fails while the object is built. An unknown recipient under a
            // valid admin logon fails later, inside processing, and returns the server's error
            // code as the message.
            Assert.Throws<ServiceConnectionException>(() => Ews("nobody@x.test"));
            var (result, job) = Run(new Rule { Action = Actions.Delete }, recipient: "nobody@x.test");
            Assert.Equal(RC.ServiceRequestExceptionEWS, result.ReturnCode);
            Assert.Equal("ErrorNonExistentMailbox", result.Message);
        }
    }
}
