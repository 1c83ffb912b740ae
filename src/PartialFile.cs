/*
 * Tracks one file while it is received in packets. It holds the file's id and metadata, the
 * packets keyed by number, the first and last packet numbers, byte counters, timing, and the
 * source to reply to.
 */
using MongoDB.Bson;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileIngestion
{
    public class PartialFile : IDisposable
    {
        internal readonly BsonObjectId Id;
        internal readonly FileIngestionMetadata Metadata;
        internal readonly SendRequester SendRequester;
        internal Dictionary<int, FilePacketRoutedMessage> Packets;
        internal int LastPacket;
        internal int FirstPacket;
        internal string FilePath;
        internal long BytesWritten;
        internal long BytesAvailable;
        internal readonly DateTime StartTime;
        internal DateTime LastPacketTime;
        internal AuthResult AuthResult;
        private bool _disposed;

        /// <summary>
        /// LastPacket is -1 from construction until it is set, so this stays false until then.
        /// </summary>
        public bool ReceivedLastPacket => LastPacket != -1;

        public PartialFile(BsonObjectId fileId, FileIngestionMetadata metadata, RequestMessage request)
        {
            Id = fileId;
            Metadata = metadata;
            // With a null request, SendRequester and AuthResult stay null.
            if (request != null)
            {
                SendRequester = new SendRequester(request);
                AuthResult = request.AuthResult;
            }

            Packets = new Dictionary<int, FilePacketRoutedMessage>();
            LastPacket = -1;
            FirstPacket = 0;
            BytesWritten = 0;
            BytesAvailable = 0;
            // StartTime and LastPacketTime share one local-time reading.
            LastPacketTime = StartTime = DateTime.Now;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first disposing call drops the packet dictionary; later calls do nothing.
            if (disposing && !_disposed)
            {
                Packets = null;
                _disposed = true;
            }
        }
    }
}
