using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.Logging;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;

namespace NationalInstruments.Skyline.FileIngestion.Amqp
{
    /// <summary>
    /// Extension methods for broadcasting events in the File Ingestion Service.
    /// </summary>
    internal static class IAmqpServiceCommunicatorExtensions
    {
        /// <summary>
        /// Publishes a a file send complete routed message (error response), mapping to the appropriate return address.
        /// </summary>
        public static void PublishErrorResponse(this IAmqpServiceCommunicator amqpServiceCommunicator,
            IRoutingSource requester, FilePacketRoutedMessage packet, Error error)
        {
            // With no requester, the error goes back through the generic response path of the
            // packet rather than as a routed FileSendCompleteError.
            if (requester != null)
            {
                amqpServiceCommunicator.PublishRouted(new FileSendCompleteError(requester, error, packet.Id, packet.PacketNumber));
            }
            else
            {
                amqpServiceCommunicator.PublishGenericResponse(packet, error);
            }
        }

        /// <summary>
        /// Publishes a notification on the event broadcast port, mapping to the appropriate event broadcast type.
        /// </summary>
        public static void NotifyEventOccurred(this IAmqpServiceCommunicator amqpServiceCommunicator, Entity entity,
            FileIngestionMetadata metadata, FileIngestionService.AuditMessageFileIngestionSubTypes subType)
        {
            // Any subtype other than the three handled here leaves broadcast null, and that null
            // is still passed to PublishBroadcast.
            BroadcastMessage broadcast = null;
            switch (subType)
            {
                case FileIngestionService.AuditMessageFileIngestionSubTypes.Added:
                    broadcast = new FileAvailableBroadcast(entity, metadata);
                    break;
                case FileIngestionService.AuditMessageFileIngestionSubTypes.Deleted:
                    broadcast = new FileDeletedBroadcast(entity, metadata);
                    break;
                case FileIngestionService.AuditMessageFileIngestionSubTypes.MetadataModified:
                    broadcast = new FileUpdatedBroadcast(entity, metadata);
                    break;
            }
            amqpServiceCommunicator.PublishBroadcast(broadcast);
            // The audit entry is written only after the broadcast is published. If the publish
            // throws, no audit entry is recorded.
            amqpServiceCommunicator.AddToAuditTrail(entity, metadata, subType);
        }

        public static void AddToAuditTrail(this IAmqpServiceCommunicator amqpServiceCommunicator,
            Entity entity, FileIngestionMetadata metadata, FileIngestionService.AuditMessageFileIngestionSubTypes subType)
        {
            var auditEntry = BuildAuditEntry(entity, metadata, subType);
            amqpServiceCommunicator.PublishRouted(new AuditAddRoutedMessage(
                new List<AuditEntry>(new[] { auditEntry })));
        }

        /// <summary>
        /// Converts a 64 bit long to two 32 bit ints, because audit trial does not
        /// currently work well with 64 bit numbers, so data is being coming in new
        /// Audit trial with "0"s.
        /// </summary>
        /// <param name="value">Value to be converted in two 32 bit numbers.</param>
        /// <returns>The first element holds the low 32 bits, the second the high 32 bits of the original 64 bit value.</returns>
        private static int[] LongTo2Ints(long value)
        {
            // Masking keeps the low 32 bits, and the int cast reinterprets them, so values of 2^31
            // or more come out negative. For example, 0x1_8000_0000 gives low = int.MinValue and
            // high = 1.
            var lower32Bits = (int)(value & 0xFFFFFFFF);
            // The shift is arithmetic, so a negative size keeps its sign in the high half.
            // Recombine as ((long)high << 32) | (uint)low.
            var upper32Bits = (int)(value >> 32);
            return new int[2] { lower32Bits, upper32Bits };
        }

        private static AuditEntry BuildAuditEntry(Entity entity, FileIngestionMetadata metadata,
            FileIngestionService.AuditMessageFileIngestionSubTypes subType)
        {
            // Int2 and Int3 must be read together, low half first, to rebuild Size64.
            var sizes = LongTo2Ints(metadata.Size64);
            return new AuditEntry(DateTime.UtcNow, FileIngestionService.AuditMessageFileIngestionType, subType.ToString())
            {
                Originator = entity?.Id,
                UserName = entity?.Name,
                Detail = JsonConvert.SerializeObject(metadata.Properties),
                Str1 = metadata.Id,
                Str2 = JsonConvert.SerializeObject(metadata.Created.ToUniversalTime())
                    .Trim(new char[] { '\"' }),
                Str3 = metadata.ServiceGroup,
                Str4 = metadata.Workspace,
                Int1 = metadata.MetaDataRevision,
                Int2 = sizes[0],
                Int3 = sizes[1]
            };
        }
    }
}
