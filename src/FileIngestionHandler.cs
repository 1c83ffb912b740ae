using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.FileIngestion
{
    /// <summary>
    ///     Typed message for FileComplete
    /// </summary>
    public class FileSendCompleteError : FileCompleteRoutedMessage
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="routingSource">Routing source of the published message</param>
        /// <param name="error">Error, if any occurred while completing the file send</param>
        /// <param name="id">Id of the uploaded file</param>
        /// <param name="packetNumber">Packet number of the end-of-file packet</param>
        public FileSendCompleteError(IRoutingSource routingSource, Error error, string id, int packetNumber) :
            base(routingSource, id, null, packetNumber)
        {
            // Error is set after the base constructor, so it is the only outcome the receiver
            // gets.
            Error = error;
        }
    }

    /// <summary>
    ///     Typed message for FileReceiveComplete
    /// </summary>
    public class FileReceiveCompleteError : FileReceiveCompleteRoutedMessage
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="routingSource">Routing source of the published message</param>
        /// <param name="receiveId">ReceiveId from the MessageSource</param>
        /// <param name="error">Error, if any occurred while completing the file send</param>
        /// <param name="packetNumber">Packet number of the end-of-file packet</param>
        public FileReceiveCompleteError(IRoutingSource routingSource, string receiveId, Error error, int packetNumber) :
            base(routingSource, receiveId, null, packetNumber)
        {
            Error = error;
        }
    }
}
