/*
 * Starts the FileIngestion service through the shared fixture with chosen environment settings and
 * checks whether it goes live. It also checks what the service sends on the bus, what it writes to
 * its output and data folder, and how it stops. The bus client from the fixture sends requests to
 * the service's work queue and collects what the service publishes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// Starting the service from its settings as the host does, and stopping it.
    /// </summary>
    [Collection("Service")]
    public class ServiceLifecycleTests
    {
        /// <summary>
        /// Shared by the tests of the Service collection, which xUnit does not run in parallel with
        /// each other.
        /// </summary>
        private readonly ServiceFixture _fixture;

        public ServiceLifecycleTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StartsFromSettingsAndStopsOnSignal()
        {
            // Started before the service, so the audit-type registration sent during start-up is
            // already being collected when WaitFor looks for it.
            _fixture.Bus.ConsumeAuditTrail();
            using var service = _fixture.StartService();

            // The service output is the failure message, so a start that does not go live shows
            // why.
            Assert.True(service.IsLive, service.Output);
            var auditType = _fixture.Bus.WaitFor(r => r.Source == "audit" && r.Type == "AuditTypeAddRoutedMessage");
            Assert.Equal("FileIngestion", (string)auditType.Body["Entry"]["ShortName"]);
            // With group Default this is <DataFolder>/Output/FileIngestion.Default.
            Assert.True(Directory.Exists(Path.Combine(service.DataFolder, "Output", "FileIngestion." + service.Group)));
            // Stop returns 0 for a clean stop, and the output must then hold the service's stop
            // message.
            Assert.Equal(0, service.Stop());
            Assert.Contains("Stopped.", service.Output);
        }

        [Fact]
        public void WithoutAuthChecksCallersMayDoWhatTheirPoliciesDoNotAllow()
        {
            // With FileIngestionUseAuth set to false, the restricted key's list and delete below
            // are both expected to succeed.
            using var service = _fixture.StartService(environment: new Dictionary<string, string> { ["FileIngestionUseAuth"] = "false" });
            var bus = _fixture.Bus;

            var id = bus.Upload(service.WorkQueue, Encoding.UTF8.GetBytes("x"), name: "secret.txt");
            var listed = bus.Request(service.WorkQueue, new FileListAvailableFilesRequest { Ids = new List<string> { id } }, BusClient.RestrictedKey);
            var deleted = bus.Request(service.WorkQueue, new FileDeleteRoutedMessage { Ids = new List<string> { id } }, BusClient.RestrictedKey);

            Assert.Single(listed.Body["AvailableFiles"]);
            Assert.Null(deleted.ErrorName);
        }

        /// <summary>
        /// The first settings file has no FileIngestion section. The second points at port 1 on the
        /// local host, where no server is expected, and caps server selection at 1000 ms instead of
        /// the driver's 30-second default, so the failed connection is reported quickly.
        /// </summary>
        [Theory]
        [InlineData("{}", "FileIngestion Configuration Missing")]
        [InlineData("{\"FileIngestion\": {\"Mongo.ConnectionString\": \"mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=1000\"}}", "Unable to authenticate connection to Mongo database.")]
        public void BadSettingsAreReportedAndTheServiceStaysOffline(string settings, string report)
        {
            // Each case gets a fresh random folder, named to the service by SKYLINE_CONFIG_DIR,
            // that holds only the FileIngestion.json under test.
            var configFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(Path.Combine(configFolder, "FileIngestion.json"), settings);

            using var service = _fixture.StartService(environment: new Dictionary<string, string> { ["SKYLINE_CONFIG_DIR"] = configFolder });

            Assert.False(service.IsLive);
            Assert.Contains(report, service.Output);
            Directory.Delete(configFolder, true);
        }
    }
}
