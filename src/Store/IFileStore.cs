using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Model;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// This interface describes the expected interactions in the FileStore.
    /// </summary>
    public interface IFileStore
    {
        /// <summary>
        /// Creates a file path to be used when storing a file.
        /// </summary>
        /// <param name="fileId">Id of the file.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="relativePath">Path may have any segments specified in virtual filesystem path form (using '/') between two levels
        /// of information in the directory hierarchy.</param>
        /// <param name="workspaceName">Name of the workspace where the file was uploaded.</param>
        /// <returns>Full Path of the file.</returns>
        string CreateFilePath(string fileId, string fileName, string relativePath, string workspaceName);

        /// <summary>
        /// Checks whether a file is present at the specified path (uses the full path to the file).
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>Returns true if the file was found at the specified path.</returns>
        ResultTuple<bool> IsFilePresent(string filePath);

        /// <summary>
        /// Uploads the file to the underlying storage provider.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        /// <param name="serviceGroup">Service group for which the file is being uploaded.</param>
        /// <param name="stream">Filestream.</param>
        /// <param name="mode">FileMode - Append or CreateNew.</param>
        /// <param name="metadata">File metadata.</param>
        /// <param name="entity">Uploader entity.</param>
        /// <returns>Zero if the upload was successful otherwise an error.</returns>
        ResultTuple<long> UploadFile(string filePath, string serviceGroup, Stream stream, FileMode mode,
            FileIngestionMetadata metadata, Entity entity);

        /// <summary>
        /// Stores the metadata externally.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        /// <param name="metadata">Metadata for the file to store.</param>
        /// <returns>Null error if the files were deleted or an error if the operation failed.</returns>
        Error StoreExternalMetadata(string filePath, FileIngestionMetadata metadata);

        /// <summary>
        /// Downloads the file from the underlying storage provider.
        /// </summary>
        /// <param name="id">ID of the file to be downloaded.</param>
        /// <param name="authResult">Authorization information for the user/entity if any.</param>
        /// <param name="filePath">Path of the file to be downloaded.</param>
        /// <returns>The FileStream to the file, otherwise an error.</returns>
        ResultTuple<Stream> DownloadFile(string id, AuthResult authResult, string filePath);

        /// <summary>
        /// Deletes the specified files.
        /// </summary>
        /// <param name="filesToDelete">Files to be deleted.</param>
        /// <param name="force">Force the file to be deleted.</param>
        /// <param name="entity">Entity calling this method.</param>
        /// <param name="filesDeleted">Returns the list of file that were deleted.</param>
        /// <returns>Null error if the files were deleted or an error if the operation failed.
        /// Can be a list of errors if one of the files could not be deleted.</returns>
        IEnumerable<Error> DeleteFiles(ICollection<FileIngestionMetadataModel> filesToDelete, bool force,
            Entity entity, out IEnumerable<string> filesDeleted);
    }
}
