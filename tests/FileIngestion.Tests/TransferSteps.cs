using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using NationalInstruments.Skyline.MessageBus;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// The client's side of the bus transfers, step by step, and where the service stores a file.
    /// </summary>
    internal static class TransferSteps
    {
        public static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Sends one packet of an upload to the instance queue; returns its correlation id.
        /// </summary>
        public static string SendPacket(this BusClient bus, string instanceQueue, string id, int number, bool last, byte[] body)
        {
            var packet = new FilePacketRoutedMessage { Id = id, PacketNumber = number, IsLastPacket = last, Body = body };
            return bus.Send(instanceQueue, nameof(FilePacketRoutedMessage), packet);
        }

        /// <summary>
        /// The reply to the message with the correlation id.
        /// </summary>
        public static Received ReplyFor(this BusClient bus, string correlationId, string type = nameof(GenericResponse))
        {
            return bus.WaitFor(r => r.Source == "reply" && r.CorrelationId == correlationId && r.Type == type);
        }

        /// <summary>
        /// Uploads the data in packets of the given size, in order, and returns the new file's id
        /// once it is stored.
        /// </summary>
        public static string Upload(this BusClient bus, string workQueue, byte[] data, int packetSize = 1000, string name = "data.bin",
            string workspace = "ws-default", Dictionary<string, string> properties = null)
        {
            properties ??= new Dictionary<string, string>();
            properties["Name"] = name;
            var response = bus.Request(workQueue, new FileSendRequest { Workspace = workspace, Properties = properties });
            Assert.Null(response.ErrorName);
            var id = (string)response.Body["Id"];
            var count = Math.Max(1, (data.Length + packetSize - 1) / packetSize);
            var correlationIds = Enumerable.Range(0, count)
                .Select(i => bus.SendPacket(response.ReplyTo, id, i, i == count - 1, data.Skip(i * packetSize).Take(packetSize).ToArray()))
                .ToList();
            Assert.All(correlationIds, c => Assert.Null(bus.ReplyFor(c).ErrorName));
            return id;
        }

        /// <summary>
        /// The stored file with the id under the service's data folder; null when there is none.
        /// </summary>
        public static string StoredFile(this ServiceProcess service, string id)
        {
            return Directory.EnumerateFiles(service.DataFolder, id + "*", SearchOption.AllDirectories)
                .SingleOrDefault(path => !path.EndsWith(".metadata", StringComparison.Ordinal));
        }

        /// <summary>
        /// Whether the message is a packet of the paced download with the receive id.
        /// </summary>
        public static bool IsPacket(Received message, string receiveId)
        {
            return message.Type == nameof(FileReceivePacketRoutedMessage) && (string)message.Body["ReceiveId"] == receiveId;
        }

        /// <summary>
        /// The bodies of the packets, joined in packet number order.
        /// </summary>
        public static byte[] Join(IEnumerable<Received> packets)
        {
            return packets.OrderBy(p => (int)p.Body["PacketNumber"]).SelectMany(p => p.Body["Body"].ToObject<byte[]>()).ToArray();
        }
    }
}
