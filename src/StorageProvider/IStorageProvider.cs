using System;
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;

namespace NationalInstruments.Skyline.FileIngestion.StorageProvider
{
    /// <summary>
    /// IStorageProvider interface.
    /// </summary>
    public interface IStorageProvider : IDisposable
    {
        /// <summary>
        /// Gets the name of the protocol, e.g. "Local", "AzureBlob" or "S3".
        /// </summary>
        string ProviderProtocol { get; }

        /// <summary>
        /// Creates a file path to be used when storing a file based on the input parameters.
        /// </summary>
        /// <param name="fileId">Id of the file.</param>
        /// <param name="fileName">Name of the file name. The supported characters [-a-zA-Z0-9_.+%$&#]. For local file
        /// provider it is limited to 1024 characters, max filename is 255, but we reserve more space in case workspace
        /// file name (not Guid) is used in the path.</param>
        /// <param name="relativePath">Relative path where the file is. It can be empty.
        /// For Windows, is './' and subdirectories are seperated by '\', for Linux './' and '/'.</param>
        /// <param name="workspaceName">Name of the workspace where the file was uploaded.</param>
        /// <returns>Full path of the file.</returns>
        string CreateFilePath(string fileId, string fileName, string relativePath, string workspaceName);

        /// <summary>
        /// Checks whether a file is present at the specified path (uses the full path to the file).
        /// </summary>
        /// <param name="filePath">Path to the file with '/' separation character. We convert it to the specific OS needs.
        /// It has to be relative to a root path defined in FileStoreSettings.config.</param>
        /// <returns>Returns true if the file was found at the specified path.</returns>
        ResultTuple<bool> IsFilePresent(string filePath);

        /// <summary>
        /// Stores a file and it's metadata.
        /// </summary>
        /// <param name="filePath">Path to the file with '/' separation character. We convert it to the specific OS needs.
        /// It has to be relative to a root path defined in FileStoreSettings.config.</param>
        /// <param name="stream">File stream.</param>
        /// <param name="mode">FileMode - Open, OpenOrCreate, Append or CreateNew.</param>
        /// <param name="metadata">File metadata.</param>
        /// <returns>Zero if the upload was successful otherwise an error.</returns>
        ResultTuple<long> StoreFile(string filePath, Stream stream, FileMode mode, FileIngestionMetadata metadata);

        /// <summary>
        /// Stores the metadata externally.
        /// </summary>
        /// <param name="filePath">Path to the file with '/' separation character. We convert it to the specific OS needs.
        /// It has to be relative to a root path defined in FileStoreSettings.config.</param>
        /// <param name="metadata">Metadata for the file to store.</param>
        /// <returns>Null error if the files were deleted or an error if the operation failed.</returns>
        Error StoreExternalMetadata(string filePath, FileIngestionMetadata metadata);

        /// <summary>
        /// Deletes the file at the specified path.
        /// </summary>
        /// <param name="filePath">Path to the file with '/' separation character. We convert it to the specific OS needs.
        /// It has to be relative to a root path defined in FileStoreSettings.config.</param>
        /// <param name="fileId">Id of the file.</param>
        /// <returns>Error if the operation fails, or null if success.</returns>
        Error DeleteFile(string filePath, string fileId);

        /// <summary>
        /// Gets the file size (64bit) of the the specified file or an error.
        /// </summary>
        /// <param name="filePath">Path to the file with '/' separation character. We convert it to the specific OS needs.
        /// It has to be relative to a root path defined in FileStoreSettings.config.</param>
        /// <returns>ResultTuple of long with an error if the operation fails, null otherwise.</returns>
        ResultTuple<long> GetFileSize(string filePath);

        /// <summary>
        /// Gets the stream for the specified file.
        /// </summary>
        /// <param name="filePath">Path to the file with '/' separation character. We convert it to the specific OS needs.
        /// It has to be relative to a root path defined in FileStoreSettings.config.</param>
        /// <returns>The FileStream to the specified file, otherwise an error.</returns>
        ResultTuple<Stream> GetFileStream(string filePath);
    }
}
