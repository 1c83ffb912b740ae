/*
 * Extension methods that turn a received GenericMessage into a concrete message type from these
 * files. Each method is a single call to ToMessage<T> with its target type. There are eleven of
 * them, covering the upload, download, list, query, delete, cancel, metadata-update and
 * server-path messages. No conversion is given for any response or broadcast, nor for
 * FileReceivePacketRoutedMessage, FileReceiveCompleteRoutedMessage or FileCompleteRoutedMessage.
 */
namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    using NationalInstruments.Skyline.MessageBus;

    /// <summary>Typed views of a received GenericMessage.</summary>
    public static class GenericMessageExtensions
    {
        /// <summary>
        /// Every method here has the same one-line shape, so supporting another message type needs
        /// only one more such method.
        /// </summary>
        public static FilePacketRoutedMessage ToFilePacketRoutedMessage(this GenericMessage message) =>
            message.ToMessage<FilePacketRoutedMessage>();

        public static FileSendRequest ToFileSendRequest(this GenericMessage message) =>
            message.ToMessage<FileSendRequest>();

        public static FileReceiveRoutedMessage ToFileReceiveRoutedMessage(this GenericMessage message) =>
            message.ToMessage<FileReceiveRoutedMessage>();

        public static FileReceiveRequest ToFileReceiveRequest(this GenericMessage message) =>
            message.ToMessage<FileReceiveRequest>();

        public static FileReceivePacketAcknowledgmentRoutedMessage ToFileReceivePacketAcknowledgmentRoutedMessage(this GenericMessage message) =>
            message.ToMessage<FileReceivePacketAcknowledgmentRoutedMessage>();

        public static FileListAvailableFilesRequest ToFileListAvailableFilesRequest(this GenericMessage message) =>
            message.ToMessage<FileListAvailableFilesRequest>();

        public static FileQueryAvailableFilesRequest ToFileQueryAvailableFilesRequest(this GenericMessage message) =>
            message.ToMessage<FileQueryAvailableFilesRequest>();

        public static FileDeleteRoutedMessage ToFileDeleteRoutedMessage(this GenericMessage message) =>
            message.ToMessage<FileDeleteRoutedMessage>();

        public static FileCancelRoutedMessage ToFileCancelRoutedMessage(this GenericMessage message) =>
            message.ToMessage<FileCancelRoutedMessage>();

        public static FileUpdateMetadataPropertiesRequest ToFileUpdateMetadataPropertiesRequest(this GenericMessage message) =>
            message.ToMessage<FileUpdateMetadataPropertiesRequest>();

        public static FileGetServerPathRequest ToFileGetServerPathRequest(this GenericMessage message) =>
            message.ToMessage<FileGetServerPathRequest>();
    }
}
