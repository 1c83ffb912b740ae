using System.Collections.Generic;
using System.Linq;
using System.Text;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    [Collection("Service")]
    public class BusJobTests
    {
        private readonly ServiceFixture _fixture;

        public BusJobTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private BusClient Bus => _fixture.Bus;

        private string Queue => _fixture.Service.WorkQueue;

        /// <summary>
        /// Uploads the text as one packet and returns the new file's id.
        /// </summary>
        private string Upload(string name, string text, string workspace = "ws-default", Dictionary<string, string> properties = null)
        {
            properties ??= new Dictionary<string, string>();
            properties["Name"] = name;
            var response = Bus.Request(Queue, new FileSendRequest { Workspace = workspace, Properties = properties });
            Assert.Null(response.ErrorName);
            var id = (string)response.Body["Id"];
            var packet = new FilePacketRoutedMessage { Id = id, PacketNumber = 0, IsLastPacket = true, Body = Encoding.UTF8.GetBytes(text) };
            var correlationId = Bus.Send(response.ReplyTo, nameof(FilePacketRoutedMessage), packet);
            var reply = Bus.WaitFor(r => r.CorrelationId == correlationId);
            Assert.Null(reply.ErrorName);
            return id;
        }

        [Fact]
        public void ListFiles()
        {
            Assert.True(_fixture.Service.IsLive, _fixture.Service.Output);
            var id = Upload("list.txt", "hello");

            var response = Bus.Request(Queue, new FileListAvailableFilesRequest { Ids = new List<string> { id }, Take = 10 });

            Assert.Null(response.ErrorName);
            var file = Assert.Single(response.Body["AvailableFiles"]);
            Assert.Equal("list.txt", (string)file["Properties"]["Name"]);
            Assert.Equal(5L, (long)file["Size64"]);
        }
    }
}
