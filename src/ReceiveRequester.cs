/*
 * Holds the state of one file receive request. Reply routing is copied from the
 * FileReceiveRequest, along with the file path, metadata and a fresh ReceiveId. Callers update the
 * progress fields while packets go out: packet number, offset, stream, body, acknowledgment time
 * and stop flag.
 */
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace NationalInstruments.Skyline.FileIngestion
{
    public class ReceiveRequester : IRoutingSource
    {
        public string CorrelationId { get; private set; }

        public string ReplyTo { get; private set; }

        public string Id { get; private set; }

        public int MaxPacketSize { get; private set; }

        public string ReceiveId { get; private set; }

        public FileIngestionMetadata Metadata { get; private set; }

        public int CurrentPacket { get; set; }

        public long Offset { get; set; }

        public string Path { get; private set; }

        public Stream Stream { get; set; }

        [SuppressMessage("Performance", "CA1819:Properties should not return arrays", Justification = "Byte arrays in data transfer objects are appropriate.")]
        public byte[] Body { get; set; }

        public DateTime? AcknowledgmentRequested { get; set; }

        public bool StopSendingPackets { get; set; }

        public AuthResult AuthResult { get; set; }

        public ReceiveRequester(FileReceiveRequest request, string path, FileIngestionMetadata metadata)
        {
            CorrelationId = request.CorrelationId;
            ReplyTo = request.ReplyTo;
            Id = request.Id;
            Path = path;
            MaxPacketSize = request.MaxPacketSize;
            // A new GUID is made for each instance, so two requesters built from the same request
            // still get distinct ReceiveIds.
            ReceiveId = Guid.NewGuid().ToString();
            Metadata = metadata;
            // Progress starts at packet 0 and offset 0. Stream, Body and AcknowledgmentRequested
            // stay null until set.
            CurrentPacket = 0;
            Offset = 0;
            AuthResult = request.AuthResult;
        }
    }
}
