/*
 * Checks the console's list reading and its enum markup helper without starting any window. Each
 * test gets a fresh temporary folder, which Dispose deletes. The first test writes an event into
 * the retry folder and a job built from it into the data folder, then checks that the listing, the
 * view model and the job file name agree, and that a folder that does not exist lists nothing. The
 * second test checks that the enumeration extension unwraps a nullable enum type.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ELDADEXRealTimeResponseConsole.Data;
using ELDADEXRealTimeResponseConsole.View;
using ELDADEXRealTimeResponseConsole.ViewModel;
using ELDADEXRealTimeResponseData;
using ELDADEXRealTimeResponseData.Config;
using Xunit;

namespace ELDADEX.Tests
{
    // Only the console's list reading loads without WPF; its windows and commands do not run here.
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder and no
        /// files are shared.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "eldadex-console-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(_dir, true); }

        [Fact]
        public void RetryListShowsEventWithTheIdOfItsJobFile()
        {
            var config = new BaseConfig();
            config.CreateDirectories(_dir);
            var retried = new ELDADEXEvent { Recipient = "bob@example.org" };
            retried.JobData.JobId = "job1";
            retried.Write(Path.Combine(config.RetryPath, "event.json"));
            // The job is built from a fresh read of the event file, so it carries the stored job
            // id "job1" and no rule.
            var job = new ELDADEXJob(new ELDADEXEvent(retried.JobData.FileName, Encoding.UTF8), null, config.DataPath);

            // Single fails unless the retry folder yields exactly one event.
            var listed = Files.GetELDADEXEvents(config.RetryPath, "*.json").Select(e => new ELDADEXEventViewModel(e)).Single();
            Assert.Equal("bob@example.org", listed.Recipient);
            Assert.Equal(retried.JobData.FileName, listed.FileName);
            // The retry delete looks for the job file as event name + "@@" + job id in the data folder.
            Assert.Equal(Path.Combine(config.DataPath, "event@@" + listed.JobId + ".json"), job.FileName);
            // Only the job file is expected here, because the event file sits in the retry folder.
            Assert.Equal(new[] { job.FileName }, Files.GetELDADEXJobFiles(config.DataPath, "*.json"));
            // A folder that does not exist gives an empty list instead of an exception.
            Assert.Empty(Files.GetELDADEXEvents(Path.Combine(_dir, "missing"), "*.json"));
        }

        [Fact]
        public void EnumerationListsTheMembersOfANullableEnum()
        {
            // ProvideValue gets no service provider. Passing ExchangeVersion? checks that the
            // nullable wrapper is stripped, so the members are exactly those of ExchangeVersion,
            // in the order Enum.GetValues gives.
            var members = (EnumerationExtension.EnumerationMember[])new EnumerationExtension(typeof(ExchangeVersion?)).ProvideValue(null);
            Assert.Equal(Enum.GetValues(typeof(ExchangeVersion)).Cast<object>(), members.Select(m => m.Value));
            // The description is expected to differ from the member name GraphApi.
            Assert.Equal("Microsoft 365 Exchange Online", members.Single(m => ExchangeVersion.GraphApi.Equals(m.Value)).Description);
        }
    }
}
