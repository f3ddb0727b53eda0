/*
 * Tests the SIEM client against a separate SiemService.exe process run with mono on a loopback
 * port. Start writes the given events as numbered JSON files and finds a free port. It then
 * launches the process with that port, the token it accepts and the events folder, and waits for
 * one line of its output. Finally it runs the client on a background thread with a config aimed at
 * that port. Tests poll the queue directory for what the client wrote and drive the server through
 * its standard input. Dispose kills the process if it is still running and removes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ELDADEXRealTimeResponseData.Config;
using RalviTor;
using Xunit;

namespace ELDADEX.Tests
{
    // The SIEM stand-in runs as its own process on a free loopback port.
    [Collection("MailboxStore")]
    public class SiemTests : IDisposable
    {
        private const string Admin = "admin@x.test";
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eldadex-siem-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly BaseConfig _config = new BaseConfig();
        private Process _siem;

        public SiemTests()
        {
            // Every config directory, including QueuePath, lives under _dir. The config file
            // itself is written only by the abort test.
            _config.CreateDirectories(_dir);
            _config.DefaultConfig();
            _config.ELDADEXConfiguration.NotificationMailAddress = Admin;
            _config.ELDADEXConfiguration.ExchangeServer = new ExchangeConnection
            {
                Version = ExchangeVersion.Exchange2013_SP1,
                Credential = new Credential { DecryptedId = Admin, DecryptedSecret = "secret" }
            };
            // Only the admin mailbox exists, and failure notices are expected in its Inbox.
            foreach (string folder in new[] { "Inbox", "Sent Items" })
                Directory.CreateDirectory(Path.Combine(_dir, "store", Admin, folder));
            Environment.SetEnvironmentVariable("MAILBOX_STORE", Path.Combine(_dir, "store"));
        }

        public void Dispose()
        {
            if (_siem != null && !_siem.HasExited) _siem.Kill();
            Environment.SetEnvironmentVariable("MAILBOX_STORE", null);
            Directory.Delete(_dir, true);
        }

        private DravotecForensicSIEMIntegration Start(string serverToken, params string[] events)
        {
            string folder = Directory.CreateDirectory(Path.Combine(_dir, "events")).FullName;
            for (int i = 0; i < events.Length; i++)
                File.WriteAllText(Path.Combine(folder, $"{i}.json"), events[i]);
            // Binding to port 0 makes the OS choose a free port. It is read back, then released so
            // the server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SiemService.exe");
            _siem = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} {serverToken} \"{folder}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true });
            // Blocks until the server prints its first line, so the client starts only after that.
            _siem.StandardOutput.ReadLine();

            _config.ELDADEXConfiguration.DravotecWebService.Url = $"ws://127.0.0.1:{port}/siem";
            // The client always sends "token", so a server started with any other serverToken
            // refuses it.
            _config.ELDADEXConfiguration.DravotecWebService.Credential.DecryptedSecret = "token";
            var siem = new DravotecForensicSIEMIntegration();
            new Thread(siem.Run) { IsBackground = true }.Start(_config);
            return siem;
        }

        private static bool WaitFor(Func<bool> done, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (done()) return true;
            return false;
        }

        [Fact]
        public void ReceivedEventsAreQueuedUnderTheirRmxIdsAndAClosedConnectionIsOpenedAgain()
        {
            // A 9000-character field checks that a large event arrives whole in its queue file.
            string large = new string('x', 9000);
            // There are five events: two share rmxId rmx/1, one has no rmxId, and one is not JSON.
            // Only four queue files are expected, so the non-JSON one is dropped.
            var siem = Start("token",
                "{\"rmxId\":\"rmx/1\",\"recipient\":\"a@x.test\"}",
                "{\"rmxId\":\"rmx/1\",\"recipient\":\"b@x.test\"}",
                "{\"recipient\":\"c@x.test\"}",
                "this is no event",
                "{\"rmxId\":\"big\",\"recipient\":\"d@x.test\",\"metaData\":{\"details\":\"" + large + "\"}}");

            Assert.True(WaitFor(() => Directory.GetFiles(_config.QueuePath).Length == 4, 20));
            Assert.True(siem.Connected);
            // The slash in rmx/1 becomes an underscore, and a second event with the same id gets "
            // (1)". An event without an id gives missing_rmxid.json.
            Assert.Equal(new[] { "big.json", "missing_rmxid.json", "rmx_1 (1).json", "rmx_1.json" },
                Directory.GetFiles(_config.QueuePath).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            Assert.Contains("b@x.test", File.ReadAllText(Path.Combine(_config.QueuePath, "rmx_1 (1).json")));
            Assert.Contains(large, File.ReadAllText(Path.Combine(_config.QueuePath, "big.json")));

            // The server ends the session: the client connects again and gets the events anew.
            _siem.StandardInput.WriteLine("close");
            // After reconnecting, the client receives the events again and writes four more files.
            // Reaching 8 shows that the first four were not overwritten.
            Assert.True(WaitFor(() => Directory.GetFiles(_config.QueuePath).Length == 8, 20));
            siem.KeepAlive = false;
        }

        [Fact]
        public void TenFailedConnectionsMailTheAdministratorAndAbort()
        {
            // Two clients must abort. One faces a server that refuses its token, and the other has
            // the URL "siem", with no scheme or host.
            int aborted = 0;
            var refused = Start("another-token");
            // Written to disk so badUrl can load a copy from the file and change only the URL.
            _config.Write();
            var badUrl = new BaseConfig(_config.ConfigFileName);
            badUrl.ELDADEXConfiguration.DravotecWebService.Url = "siem";
            var noUrl = new DravotecForensicSIEMIntegration();
            refused.Aborted += (s, e) => Interlocked.Increment(ref aborted);
            noUrl.Aborted += (s, e) => Interlocked.Increment(ref aborted);
            new Thread(noUrl.Run) { IsBackground = true }.Start(badUrl);

            // The long limit leaves room for the ten failed attempts each client makes before
            // aborting.
            Assert.True(WaitFor(() => aborted == 2, 200));
            Assert.True(refused.IsAborted && noUrl.IsAborted);
            // Each abort mails the administrator once, so the admin Inbox ends with two notices.
            Assert.True(WaitFor(() => Directory.GetFiles(Path.Combine(_dir, "store", Admin, "Inbox")).Length == 2, 20));
            Assert.All(Directory.GetFiles(Path.Combine(_dir, "store", Admin, "Inbox")), mail => Assert.Contains("Possible SIEM connection failure", File.ReadAllText(mail)));
            Assert.Empty(Directory.GetFiles(_config.QueuePath));
        }
    }
}
