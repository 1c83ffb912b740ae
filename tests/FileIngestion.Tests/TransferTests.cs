/*
 * Runs the file ingestion service end to end over the message bus, through the shared fixture's
 * bus client and service process. An upload starts with a FileSendRequest on the work queue, whose
 * reply gives an id and an instance queue (ReplyTo) that then takes numbered packets, a cancel, or
 * both. Downloads run either as one stream of packets answering a FileReceiveRoutedMessage, or
 * paced by a FileReceiveRequest whose packets wait for acknowledgments. The TransferSteps helpers
 * send packets, match replies by correlation id and find the stored file on disk, so assertions
 * cover both the bus replies and the bytes the service wrote. One test starts its own service with
 * a temporary API key file to switch authorization on or off.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using NationalInstruments.Skyline.MessageBus;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// The tests share one ServiceFixture, and xUnit does not run tests of the same collection in
    /// parallel with one another.
    /// </summary>
    [Collection("Service")]
    public class TransferTests
    {
        /// <summary>
        /// Used both as the packet size and to reach the service's 10 MiB write threshold in the
        /// large upload and cancel tests.
        /// </summary>
        private const int MiB = 1024 * 1024;

        private readonly ServiceFixture _fixture;

        public TransferTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// These read through the fixture on each use, so every test talks to the fixture's current
        /// bus and service.
        /// </summary>
        private BusClient Bus => _fixture.Bus;

        private ServiceProcess Service => _fixture.Service;

        private string Queue => Service.WorkQueue;

        [Fact]
        public void UploadOutOfOrderStoresFileAndAnswersLastPacketOnceStored()
        {
            Assert.True(Service.IsLive, Service.Output);
            var id = ObjectId.GenerateNewId().ToString();
            var data = TransferSteps.RandomBytes(2500);
            var response = Bus.Request(Queue, new FileSendRequest
            {
                Id = id,
                Workspace = "ws-lab",
                Properties = new Dictionary<string, string> { ["Name"] = "run.csv", ["Operator"] = "ann" }
            });
            Assert.Null(response.ErrorName);
            Assert.Equal(id, (string)response.Body["Id"]);
            // Packets and cancels go to this instance queue, named as the work queue plus a dot
            // and a suffix, not to the work queue itself.
            Assert.StartsWith(Queue + ".", response.ReplyTo);

            // Packet 2 is the last one and carries bytes 2000-2499, and it goes out before packet
            // 0, so the service must accept packets in any order.
            var last = Bus.SendPacket(response.ReplyTo, id, 2, true, data.Skip(2000).ToArray());
            var first = Bus.SendPacket(response.ReplyTo, id, 0, false, data.Take(1000).ToArray());
            Assert.Null(Bus.ReplyFor(first).ErrorName);
            // ReceivedSoFar only looks at what has already arrived, so this shows the last
            // packet's reply is held back while packet 1 is still missing.
            Assert.Empty(Bus.ReceivedSoFar(r => r.CorrelationId == last));
            var middle = Bus.SendPacket(response.ReplyTo, id, 1, false, data.Skip(1000).Take(1000).ToArray());

            Assert.Null(Bus.ReplyFor(middle).ErrorName);
            Assert.Null(Bus.ReplyFor(last).ErrorName);
            // StoredFile matches on the id prefix and skips the .metadata file; the .csv extension
            // comes from the Name property.
            var path = Service.StoredFile(id);
            Assert.EndsWith(".csv", path);
            Assert.Equal(data, File.ReadAllBytes(path));
            // Size64 is the total of the three packets: 1000 + 1000 + 500 = 2500 bytes.
            var listed = Bus.Request(Queue, new FileListAvailableFilesRequest { Ids = new List<string> { id }, Take = 1 });
            var file = Assert.Single(listed.Body["AvailableFiles"]);
            Assert.Equal(2500L, (long)file["Size64"]);
            Assert.Equal("ws-lab", (string)file["Workspace"]);
            Assert.Equal("run.csv", (string)file["Properties"]["Name"]);
            Assert.Equal("ann", (string)file["Properties"]["Operator"]);
        }

        [Fact]
        public void UploadWithNotifyCompleteAnswersEveryPacketThenCompletes()
        {
            var data = TransferSteps.RandomBytes(1500);
            // No Id is given here, so the service must generate one, checked below to parse as an
            // ObjectId.
            var response = Bus.Request(Queue, new FileSendRequest
            {
                NotifyComplete = true,
                Properties = new Dictionary<string, string> { ["Name"] = "notify.txt" }
            });
            Assert.Null(response.ErrorName);
            var id = (string)response.Body["Id"];
            Assert.True(ObjectId.TryParse(id, out _));

            var first = Bus.SendPacket(response.ReplyTo, id, 0, false, data.Take(1000).ToArray());
            var last = Bus.SendPacket(response.ReplyTo, id, 1, true, data.Skip(1000).ToArray());

            Assert.Null(Bus.ReplyFor(first).ErrorName);
            Assert.Null(Bus.ReplyFor(last).ErrorName);
            // With NotifyComplete an extra FileCompleteRoutedMessage arrives on the original
            // request's correlation id, after every packet has already had its own reply.
            var complete = Bus.ReplyFor(response.CorrelationId, nameof(FileCompleteRoutedMessage));
            Assert.Null(complete.ErrorName);
            Assert.Equal(id, (string)complete.Body["Id"]);
            // The completion carries the number of the last packet; two packets numbered 0 and 1
            // give 1.
            Assert.Equal(1, (int)complete.Body["PacketNumber"]);
            // The request named no workspace, so this checks the default workspace was used.
            Assert.Equal("ws-default", (string)complete.Body["Metadata"]["Workspace"]);
            Assert.Equal(1500L, (long)complete.Body["Metadata"]["Size64"]);
            Assert.Equal(data, File.ReadAllBytes(Service.StoredFile(id)));
        }

        /// <summary>
        /// 1 MiB packets 0-4 and 6-10 reach the 10 MiB threshold: the run before the gap is
        /// written then; packet 5 and the last one complete the file.
        /// </summary>
        [Fact]
        public void UploadPastFlushThresholdIsWrittenAsItArrives()
        {
            var data = TransferSteps.RandomBytes(12 * MiB);
            var response = Bus.Request(Queue, new FileSendRequest
            {
                Workspace = "ws-default",
                Properties = new Dictionary<string, string> { ["Name"] = "big.bin" }
            });
            var id = (string)response.Body["Id"];
            // Packet i covers bytes i*MiB to (i+1)*MiB of the 12 MiB data; none of these packets
            // is marked last.
            var sent = new[] { 0, 1, 2, 3, 4, 6, 7, 8, 9, 10 }
                .Select(i => Bus.SendPacket(response.ReplyTo, id, i, false, data.Skip(i * MiB).Take(MiB).ToArray()))
                .ToList();
            Assert.All(sent, c => Assert.Null(Bus.ReplyFor(c).ErrorName));

            // Only packets 0-4 (5 MiB) can be on disk, because packet 5 is still missing and
            // packets 6-10 cannot be written past that gap.
            Assert.Equal(data.Take(5 * MiB), File.ReadAllBytes(Service.StoredFile(id)));
            Assert.Null(Bus.ReplyFor(Bus.SendPacket(response.ReplyTo, id, 5, false, data.Skip(5 * MiB).Take(MiB).ToArray())).ErrorName);
            // Skip(11 * MiB) leaves exactly the final 1 MiB, which is sent as the last packet.
            Assert.Null(Bus.ReplyFor(Bus.SendPacket(response.ReplyTo, id, 11, true, data.Skip(11 * MiB).ToArray())).ErrorName);
            Assert.Equal(data, File.ReadAllBytes(Service.StoredFile(id)));
        }

        [Theory]
        [InlineData("not-an-object-id", "FileIngestion.InvalidIdFormat")]
        [InlineData("5f1a2b3c4d5e6f7a8b9c0d1f", "FileIngestion.DuplicateId")]
        public void UploadRequestRejectsBadOrDuplicateId(string id, string error)
        {
            var request = new FileSendRequest { Id = id, Workspace = "ws-default", Properties = new Dictionary<string, string>() };
            // The first request sets the case up: an invalid id fails both times, while a valid id
            // is registered here so the second request repeats it. This id differs from the one
            // the unknown-packet test uses.
            Bus.Request(Queue, request);

            var response = Bus.Request(Queue, request);

            // An error still comes back as a FileSendResponse, with only ErrorName set.
            Assert.Equal(nameof(FileSendResponse), response.Type);
            Assert.Equal(error, response.ErrorName);
        }

        [Theory]
        [InlineData("not-an-object-id")]
        [InlineData("5f1a2b3c4d5e6f7a8b9c0d1e")]
        public void PacketForUnknownUploadIsNotFound(string id)
        {
            // The request only opens an instance queue; the packet then names an id the service
            // has no upload for, whether malformed or well-formed.
            var response = Bus.Request(Queue, new FileSendRequest { Workspace = "ws-default", Properties = new Dictionary<string, string>() });

            var packet = Bus.SendPacket(response.ReplyTo, id, 0, true, new byte[] { 1 });

            Assert.Equal("FileIngestion.IdNotFound", Bus.ReplyFor(packet).ErrorName);
        }

        /// <summary>
        /// Packets as "number" or "numberL" for a last packet; the last one listed is refused and
        /// the upload dropped. With NotifyComplete the error comes as the completion message.
        /// </summary>
        [Theory]
        [InlineData("0 1 1", false)]
        [InlineData("0 1 1", true)]
        [InlineData("0 2L 1L", false)]
        public void RepeatedPacketDropsUpload(string packets, bool notifyComplete)
        {
            var response = Bus.Request(Queue, new FileSendRequest
            {
                Workspace = "ws-default",
                NotifyComplete = notifyComplete,
                Properties = new Dictionary<string, string>()
            });
            var id = (string)response.Body["Id"];

            // Each entry is parsed as a packet number with an optional trailing L marking it last,
            // so "0 2L 1L" sends two last packets and the second of them is the one refused.
            var sent = packets.Split(' ')
                .Select(p => Bus.SendPacket(response.ReplyTo, id, int.Parse(p.TrimEnd('L')), p.EndsWith("L"), new byte[] { 7 }))
                .ToList();

            // Without NotifyComplete the error arrives on the refused packet's correlation id;
            // with it, the error arrives as the completion message on the request's correlation
            // id.
            var error = notifyComplete
                ? Bus.ReplyFor(response.CorrelationId, nameof(FileCompleteRoutedMessage))
                : Bus.WaitFor(r => r.CorrelationId == sent.Last() && r.ErrorName != null);
            Assert.Equal("FileIngestion.DuplicatePacket", error.ErrorName);
            // A further packet after the error gets IdNotFound, showing the whole upload was
            // removed, not just the one packet refused.
            var late = Bus.SendPacket(response.ReplyTo, id, 3, true, new byte[] { 7 });
            Assert.Equal("FileIngestion.IdNotFound", Bus.ReplyFor(late).ErrorName);
        }

        [Theory]
        [InlineData("true", "Skyline.Unauthorized", null)]
        [InlineData("false", null, "ws-default")]
        public void UploadWithoutAnyWorkspaceNeedsAuthOff(string useAuth, string error, string workspace)
        {
            // A temporary key file in JSON with one workspace and two users; the finally block
            // deletes it.
            var keys = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(keys, @"{ ""globalDefaultWorkspace"": ""ws-default"",
                ""workspaces"": [ { ""id"": ""ws-default"", ""name"": ""Default"", ""enabled"": true } ],
                ""users"": [ { ""apiKey"": ""service-key"", ""workspaces"": [ ""ws-default"" ] },
                             { ""apiKey"": ""full-access-key"", ""workspaces"": [ ""ws-default"" ],
                               ""policies"": [ { ""statements"": [ { ""actions"": [ ""*"" ], ""resources"": [ ""*"" ], ""workspace"": ""*"" } ] } ] } ] }");
            try
            {
                // This starts a separate service with its own environment; the using declaration
                // disposes it at the end of the try block, before the finally deletes the key
                // file.
                using var service = _fixture.StartService(environment: new Dictionary<string, string>
                {
                    ["SKYLINE_API_KEYS_FILE"] = keys,
                    ["FileIngestionUseAuth"] = useAuth
                });

                // The request goes to this service's own work queue and names no workspace, which
                // is what decides the outcome here.
                var response = Bus.Request(service.WorkQueue, new FileSendRequest { NotifyComplete = true, Properties = new Dictionary<string, string>() });

                Assert.Equal(error, response.ErrorName);
                // The upload is only accepted with auth off; one last packet then completes it,
                // and the completion's metadata shows the workspace used.
                if (workspace != null)
                {
                    Bus.SendPacket(response.ReplyTo, (string)response.Body["Id"], 0, true, new byte[] { 7 });
                    var complete = Bus.ReplyFor(response.CorrelationId, nameof(FileCompleteRoutedMessage));
                    Assert.Equal(workspace, (string)complete.Body["Metadata"]["Workspace"]);
                }
            }
            finally
            {
                File.Delete(keys);
            }
        }

        [Fact]
        public void CancelRemovesUploadAndItsPartialData()
        {
            var response = Bus.Request(Queue, new FileSendRequest { Workspace = "ws-default", Properties = new Dictionary<string, string>() });
            var id = (string)response.Body["Id"];
            var packet = TransferSteps.RandomBytes(MiB);
            // Waiting for each reply before sending the next keeps the packets in order; ten 1 MiB
            // packets reach the write threshold.
            for (var i = 0; i < 10; i++)
            {
                Bus.ReplyFor(Bus.SendPacket(response.ReplyTo, id, i, false, packet));
            }

            // Part of the upload is already on disk before the cancel is sent.
            Assert.NotNull(Service.StoredFile(id));

            // The cancel goes to the instance queue, and its reply comes back on the cancel
            // message's correlation id.
            var cancel = Bus.Send(response.ReplyTo, nameof(FileCancelRoutedMessage), new FileCancelRoutedMessage { Id = id });

            Assert.Null(Bus.ReplyFor(cancel).ErrorName);
            // Cancelling deletes the partial file as well as the upload.
            Assert.Null(Service.StoredFile(id));
            var late = Bus.SendPacket(response.ReplyTo, id, 10, true, packet);
            Assert.Equal("FileIngestion.IdNotFound", Bus.ReplyFor(late).ErrorName);
        }

        [Fact]
        public void CancelOfUnknownUploadIsNotFound()
        {
            var response = Bus.Request(Queue, new FileSendRequest { Workspace = "ws-default", Properties = new Dictionary<string, string>() });

            // The request only opens an instance queue; the freshly generated id was never
            // uploaded.
            var cancel = Bus.Send(response.ReplyTo, nameof(FileCancelRoutedMessage), new FileCancelRoutedMessage { Id = ObjectId.GenerateNewId().ToString() });

            Assert.Equal("FileIngestion.IdNotFound", Bus.ReplyFor(cancel).ErrorName);
        }

        [Fact]
        public void DownloadAsOneStreamSendsTheFileInPackets()
        {
            var data = TransferSteps.RandomBytes(5000);
            var id = Bus.Upload(Queue, data);

            // 5000 bytes at 2048 per packet make three packets of 2048, 2048 and 904 bytes.
            var request = Bus.Send(Queue, nameof(FileReceiveRoutedMessage), new FileReceiveRoutedMessage { Id = id, MaxPacketSize = 2048 });

            Assert.Null(Bus.ReplyFor(request).ErrorName);
            // Counted once the reply has arrived, so all packets sharing the request's correlation
            // id are expected to be here by then.
            var packets = Bus.ReceivedSoFar(r => r.CorrelationId == request && r.Type == nameof(FilePacketRoutedMessage));
            Assert.Equal(3, packets.Count);
            Assert.Equal(new[] { false, false, true }, packets.Select(p => (bool)p.Body["IsLastPacket"]));
            Assert.Equal(data, TransferSteps.Join(packets));
        }

        [Theory]
        [InlineData(false, 100, "FileIngestion.InvalidPacketSize")]
        [InlineData(true, 1024, "FileIngestion.IdNotFound")]
        public void DownloadAsOneStreamReportsErrors(bool unknownId, int packetSize, string error)
        {
            // A 100-byte packet size is refused even for a stored file, and an unknown id fails
            // even at 1024; neither case sends any packets.
            var id = unknownId ? ObjectId.GenerateNewId().ToString() : Bus.Upload(Queue, new byte[] { 1, 2, 3 });

            var request = Bus.Send(Queue, nameof(FileReceiveRoutedMessage), new FileReceiveRoutedMessage { Id = id, MaxPacketSize = packetSize });

            Assert.Equal(error, Bus.ReplyFor(request).ErrorName);
            Assert.Empty(Bus.ReceivedSoFar(r => r.CorrelationId == request && r.Type == nameof(FilePacketRoutedMessage)));
        }

        [Fact]
        public void DownloadWithFlowControlWaitsForAcknowledgments()
        {
            var data = TransferSteps.RandomBytes(25 * 1024);
            // 25 KiB are stored from 4096-byte upload packets, then downloaded at 1024 bytes,
            // giving 25 packets numbered 0-24.
            var id = Bus.Upload(Queue, data, 4096);

            var response = Bus.Request(Queue, new FileReceiveRequest { Id = id, MaxPacketSize = 1024 });

            Assert.Null(response.ErrorName);
            var receiveId = (string)response.Body["ReceiveId"];
            Assert.Equal(25 * 1024L, (long)response.Body["Metadata"]["Size64"]);
            // The service asks for an acknowledgment at packets 9 and 19, every tenth packet.
            foreach (var acknowledged in new[] { 9, 19 })
            {
                var asking = Bus.WaitFor(r => TransferSteps.IsPacket(r, receiveId) && (int)r.Body["PacketNumber"] == acknowledged);
                Assert.True((bool)asking.Body["RequestAcknowledgment"]);
                Thread.Sleep(300);
                // After 300 ms no later packet may have arrived, which shows sending is paused
                // until the acknowledgment; the nullable cast leaves out messages that have no
                // packet number.
                Assert.Empty(Bus.ReceivedSoFar(r => (string)r.Body["ReceiveId"] == receiveId && (int?)r.Body["PacketNumber"] > acknowledged));
                // The acknowledgment goes to the queue named in the asking packet's ReplyTo.
                Bus.Send(asking.ReplyTo, nameof(FileReceivePacketAcknowledgmentRoutedMessage),
                    new FileReceivePacketAcknowledgmentRoutedMessage { ReceiveId = receiveId });
            }

            var complete = Bus.WaitFor(r => r.Type == nameof(FileReceiveCompleteRoutedMessage) && (string)r.Body["ReceiveId"] == receiveId);
            Assert.Null(complete.ErrorName);
            var packets = Bus.ReceivedSoFar(r => TransferSteps.IsPacket(r, receiveId));
            Assert.Equal(25, packets.Count);
            // Only packets 9 and 19 asked for an acknowledgment; packet 24, the last, did not.
            Assert.Equal(new[] { 9, 19 }, packets.Where(p => (bool)p.Body["RequestAcknowledgment"]).Select(p => (int)p.Body["PacketNumber"]));
            Assert.Equal(data, TransferSteps.Join(packets));
        }

        [Fact]
        public void AcknowledgmentAskingToStopAbortsDownload()
        {
            // 20 KiB at 1024 bytes per packet would be 20 packets in all.
            var id = Bus.Upload(Queue, TransferSteps.RandomBytes(20 * 1024), 4096);
            var response = Bus.Request(Queue, new FileReceiveRequest { Id = id, MaxPacketSize = 1024 });
            var receiveId = (string)response.Body["ReceiveId"];
            var asking = Bus.WaitFor(r => TransferSteps.IsPacket(r, receiveId) && (bool)r.Body["RequestAcknowledgment"]);

            Bus.Send(asking.ReplyTo, nameof(FileReceivePacketAcknowledgmentRoutedMessage),
                new FileReceivePacketAcknowledgmentRoutedMessage { ReceiveId = receiveId, StopSendingPackets = true });

            var complete = Bus.WaitFor(r => r.Type == nameof(FileReceiveCompleteRoutedMessage) && (string)r.Body["ReceiveId"] == receiveId);
            Assert.Equal("FileIngestion.AbortingTransmissionError", complete.ErrorName);
            var packets = Bus.ReceivedSoFar(r => TransferSteps.IsPacket(r, receiveId));
            // Counted once the abort completion arrives, so only 11 of the 20 packets were sent.
            Assert.Equal(11, packets.Count);
        }

        [Theory]
        [InlineData("missing file", 1024, "FileIngestion.CouldNotLocateFile")]
        [InlineData("unknown id", 1024, "FileIngestion.IdNotFound")]
        [InlineData("stored", 1023, "FileIngestion.InvalidPacketSize")]
        public void DownloadWithFlowControlReportsErrors(string file, int packetSize, string error)
        {
            // For "missing file" the data file is deleted but the service still knows the id,
            // which gives CouldNotLocateFile instead of IdNotFound.
            var id = file == "unknown id" ? ObjectId.GenerateNewId().ToString() : Bus.Upload(Queue, new byte[] { 1, 2, 3 });
            if (file == "missing file")
            {
                File.Delete(Service.StoredFile(id));
            }

            var response = Bus.Request(Queue, new FileReceiveRequest { Id = id, MaxPacketSize = packetSize });

            // A packet size of 1023 is refused while 1024 works in the other tests; errors still
            // come back as a FileReceiveResponse with no ReceiveId.
            Assert.Equal(nameof(FileReceiveResponse), response.Type);
            Assert.Equal(error, response.ErrorName);
            Assert.Null((string)response.Body["ReceiveId"]);
        }
    }
}
