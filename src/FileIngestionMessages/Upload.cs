namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    using System.Collections.Generic;
    using NationalInstruments.Skyline.MessageBus;
    using NationalInstruments.Skyline.MessageBus.Interfaces;

    /// <summary>Starts an upload; the response carries the id to send the packets with.</summary>
    public class FileSendRequest : RequestMessage
    {
        public string Id { get; set; }

        public string Workspace { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public bool NotifyComplete { get; set; }
    }

    /// <summary>The answer to a FileSendRequest: the upload id, or an error.</summary>
    public class FileSendResponse : ResponseMessage
    {
        public FileSendResponse()
        {
        }

        public FileSendResponse(FileSendRequest request, Error error)
            : base(request, error)
        {
        }

        public FileSendResponse(FileSendRequest request, string id)
            : base(request)
        {
            Id = id;
        }

        public string Id { get; set; }
    }

    /// <summary>One numbered packet of a file, uploaded or downloaded.</summary>
    public class FilePacketRoutedMessage : RoutedMessage
    {
        public FilePacketRoutedMessage()
        {
        }

        public FilePacketRoutedMessage(IRoutingSource routingSource, string id, int packetNumber, bool isLastPacket, byte[] body)
            : base(routingSource)
        {
            Id = id;
            PacketNumber = packetNumber;
            IsLastPacket = isLastPacket;
            Body = body;
        }

        public string Id { get; set; }

        public int PacketNumber { get; set; }

        public bool IsLastPacket { get; set; }

        public byte[] Body { get; set; }
    }

    /// <summary>Tells the uploader that a file is stored, or why it is not.</summary>
    public class FileCompleteRoutedMessage : RoutedMessage
    {
        public FileCompleteRoutedMessage()
        {
        }

        public FileCompleteRoutedMessage(IRoutingSource routingSource, string id, FileIngestionMetadata metadata, int packetNumber)
            : base(routingSource)
        {
            Id = id;
            Metadata = metadata;
            PacketNumber = packetNumber;
        }

        public string Id { get; set; }

        public FileIngestionMetadata Metadata { get; set; }

        public int PacketNumber { get; set; }

        public Error Error { get; set; }
    }

    /// <summary>Cancels the upload with the given id.</summary>
    public class FileCancelRoutedMessage : RoutedMessage
    {
        public string Id { get; set; }
    }
}
