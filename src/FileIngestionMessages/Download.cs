/*
 * Message classes for reading a stored file back in packets. A request (FileReceiveRequest, or the
 * routed FileReceiveRoutedMessage) names the file by Id together with a MaxPacketSize.
 * FileReceiveResponse returns a ReceiveId, and each packet, acknowledgment and completion message
 * carries that ReceiveId, which ties one download together. Packets also carry the file Id and a
 * PacketNumber. The acknowledgment can ask to stop, and the completion message closes the exchange
 * with an optional Error. The classes only hold data; any ordering comes from whoever sends them.
 */
namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    using NationalInstruments.Skyline.MessageBus;
    using NationalInstruments.Skyline.MessageBus.Interfaces;

    /// <summary>Starts a paced download; the response carries the receive id of the packets.</summary>
    public class FileReceiveRequest : RequestMessage
    {
        public string Id { get; set; }

        public int MaxPacketSize { get; set; }
    }

    /// <summary>The answer to a FileReceiveRequest: the receive id and metadata, or an error.</summary>
    public class FileReceiveResponse : ResponseMessage
    {
        public FileReceiveResponse()
        {
        }

        /// <summary>
        /// Failure path: only the request and the error reach the base, so ReceiveId and Metadata
        /// stay null.
        /// </summary>
        public FileReceiveResponse(FileReceiveRequest request, Error error)
            : base(request, error)
        {
        }

        /// <summary>
        /// Success path: built from a routing source rather than from the request, and sets the
        /// receive id that later packets and acknowledgments must repeat.
        /// </summary>
        public FileReceiveResponse(IRoutingSource routingSource, string receiveId, FileIngestionMetadata metadata)
            : base(routingSource)
        {
            ReceiveId = receiveId;
            Metadata = metadata;
        }

        public string ReceiveId { get; set; }

        public FileIngestionMetadata Metadata { get; set; }
    }

    /// <summary>Asks for a whole file as FilePacketRoutedMessages.</summary>
    public class FileReceiveRoutedMessage : RoutedMessage
    {
        public string Id { get; set; }

        public int MaxPacketSize { get; set; }
    }

    /// <summary>One numbered packet of a paced download.</summary>
    public class FileReceivePacketRoutedMessage : RoutedMessage
    {
        public FileReceivePacketRoutedMessage()
        {
        }

        /// <summary>
        /// Sets every property, so a packet carries both the ReceiveId of its download and the
        /// file's own Id.
        /// </summary>
        public FileReceivePacketRoutedMessage(IRoutingSource routingSource, string receiveId, string id, int packetNumber,
            bool isLastPacket, bool requestAcknowledgment, byte[] body)
            : base(routingSource)
        {
            ReceiveId = receiveId;
            Id = id;
            PacketNumber = packetNumber;
            IsLastPacket = isLastPacket;
            RequestAcknowledgment = requestAcknowledgment;
            Body = body;
        }

        public string ReceiveId { get; set; }

        public string Id { get; set; }

        public int PacketNumber { get; set; }

        public bool IsLastPacket { get; set; }

        public bool RequestAcknowledgment { get; set; }

        public byte[] Body { get; set; }
    }

    /// <summary>The downloader's acknowledgment of packets, optionally asking to stop.</summary>
    public class FileReceivePacketAcknowledgmentRoutedMessage : RoutedMessage
    {
        public string ReceiveId { get; set; }

        /// <summary>
        /// Defaults to false, so an acknowledgment that does not set it leaves packets flowing.
        /// </summary>
        public bool StopSendingPackets { get; set; }
    }

    /// <summary>Ends a paced download, with the error if it failed.</summary>
    public class FileReceiveCompleteRoutedMessage : RoutedMessage
    {
        public FileReceiveCompleteRoutedMessage()
        {
        }

        /// <summary>
        /// Leaves Error null, so a failed download must set Error after construction.
        /// </summary>
        public FileReceiveCompleteRoutedMessage(IRoutingSource routingSource, string receiveId, string id, int packetNumber)
            : base(routingSource)
        {
            ReceiveId = receiveId;
            Id = id;
            PacketNumber = packetNumber;
        }

        public string ReceiveId { get; set; }

        public string Id { get; set; }

        public int PacketNumber { get; set; }

        public Error Error { get; set; }
    }
}
