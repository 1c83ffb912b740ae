/*
 * Stores ingested files as ordinary files under a local output directory and reads, sizes and
 * deletes them again by path. CreateFilePath resolves an optional relative path under that
 * directory, rejecting rooted paths and paths that escape it, then adds a sub path from
 * StorageProviderHelper and the file id. The other methods take the returned path as is: StoreFile
 * copies a stream into it, and StoreExternalMetadata writes an indented JSON sidecar beside it
 * when external metadata is enabled. DeleteFile removes both the file and that sidecar. Expected
 * file-system failures come back as Error values rather than exceptions.
 */
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace NationalInstruments.Skyline.FileIngestion.StorageProvider
{
    /// <summary>
    /// Local Provider Utilities for Blob operations
    /// </summary>
    internal class LocalStorageProvider : IStorageProvider, IDisposable
    {
        /// <summary>
        /// Provider protocol name
        /// </summary>
        public const string Protocol = "fis://";

        /// <summary>
        /// The path on the local machine where files will be written.
        /// </summary>
        private readonly string _outputDirectory;
        private readonly ITraceLogger _traceLogger;
        /// <summary>
        /// Created once in the constructor and attached to the progress logs; error logs go through
        /// _traceLogger.Error without it.
        /// </summary>
        private readonly TracePoint _localStorageTracePoint;
        /// <summary>
        /// When true, StoreExternalMetadata writes and DeleteFile removes a sidecar named after the
        /// stored file plus ".metadata"; when false, both skip it.
        /// </summary>
        private readonly bool _externalMetadata;

        //used to detect redundant calls to dispose
        private bool _disposed;

        public LocalStorageProvider(ITraceLogger traceLogger, string outputDirectory, bool externalMetadata)
        {
            _traceLogger = traceLogger;
            _localStorageTracePoint = _traceLogger.MakeTracePoint("LocalStorageProvider");
            _traceLogger.Log(_localStorageTracePoint, "Initializing local storage provider.");

            _outputDirectory = outputDirectory;
            // The output directory is created up front so CreateFilePath can nest subdirectories
            // under it.
            PathUtilities.CreateDirectory(_outputDirectory);

            _externalMetadata = externalMetadata;
        }

        public string ProviderProtocol
        {
            get { return Protocol; }
        }

        /// <summary>
        /// Builds the target path as output directory, optional relative path, helper sub path,
        /// then the file id plus the upload's extension. An unusable relative path is logged and
        /// dropped, falling back to the output directory rather than failing. workspaceName plays
        /// no part in the local layout.
        /// </summary>
        public string CreateFilePath(string fileId, string filename, string relativePath, string workspaceName)
        {
            string extension = null;

            // this should only thow if the name is empty or null, which
            // some versions of payload uploaders may do.
            try
            {
                // If this throws, extension stays null and the id is used without any extension.
                extension = Path.GetExtension(filename);
            }
            catch (ArgumentException)
            {
            }

            // Default root; it is replaced only by a relative path that passes every check below.
            string storePath = _outputDirectory;

            if (!string.IsNullOrEmpty(relativePath))
            {
                // Path.Combine would discard the output directory if given a rooted second part,
                // so rooted input is refused.
                if (Path.IsPathRooted(relativePath))
                {
                    _traceLogger.Error("Ignoring rooted path: " + relativePath);
                }
                else
                {
                    string path = Path.Combine(storePath, relativePath);
                    try
                    {
                        // Stops "..", as in "../other", from leading out of the output directory;
                        // GetFullPath or CreateDirectory may also throw on malformed paths, which
                        // the catch turns into a logged fallback.
                        if (!IsInsideDirectory(storePath, path))
                        {
                            _traceLogger.Error("Ignoring relative path outside output directory: " + relativePath);
                        }
                        else
                        {
                            // The subdirectory is created here, while the final sub path directory
                            // is left to StoreFile.
                            PathUtilities.CreateDirectory(path);
                            storePath = path;
                        }
                    }
                    catch (Exception e)
                    {
                        _traceLogger.Error("Ignoring invalid relative path " + path + " : " + e.Message);
                    }
                }
            }

            // The sub path depends only on the file id, so the same id always lands in the same
            // subdirectory under a given root.
            string subPath = StorageProviderHelper.GenerateSubPath(fileId, 3, 1);

            // For fileId "abc" and filename "data.csv", this gives storePath, then the sub path,
            // then "abc.csv".
            return Path.Combine(storePath, subPath, fileId + extension);
        }

        /// <summary>
        /// Normalizes both paths to full form with exactly one trailing separator before a prefix
        /// test. For base "/out" and path "/out/../x", the full forms are "/out/" and "/x/", so the
        /// result is false. The trailing separator keeps "/outside/" from matching "/out/". The
        /// base itself counts as inside, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(separators) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                .TrimEnd(separators) + Path.DirectorySeparatorChar;
            // OrdinalIgnoreCase compares raw characters without culture rules, apart from letter
            // case.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reports absence as false; only an IOException turns into an error, which carries the
        /// path.
        /// </summary>
        public ResultTuple<bool> IsFilePresent(string filePath)
        {
            _traceLogger.Log(_localStorageTracePoint,
                $"Checking if file at {filePath} is present.");

            try
            {
                // A null or empty path short-circuits to false without touching the disk.
                bool isFilePresent = !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
                _traceLogger.Log(_localStorageTracePoint, $"File is present: {isFilePresent}");
                return new ResultTuple<bool>(isFilePresent);
            }
            catch (IOException)
            {
                Error error = new Error(ErrorCodes.FileIngestionErrorOpeningFile, filePath);
                _traceLogger.Error(error);
                return new ResultTuple<bool>(error);
            }
        }

        /// <summary>
        /// Creates any missing parent directories, opens the target with the caller's FileMode and
        /// copies the stream in. It returns the file's length after the copy. The metadata argument
        /// is not used here.
        /// </summary>
        public ResultTuple<long> StoreFile(
            string filePath, Stream stream, FileMode mode, FileIngestionMetadata metadata)
        {
            _traceLogger.Log(_localStorageTracePoint,
                $"Storing local file to {filePath}.");
            try
            {
                // The sub path directory from CreateFilePath may not exist yet, so it is created
                // before opening.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                using (FileStream file = File.Open(filePath, mode))
                {
                    // Copying starts at the stream's current position.
                    stream.CopyTo(file);
                    // This is the whole file's length, so in an append mode it includes content
                    // that was already there.
                    long fileSize = file.Length;
                    _traceLogger.Log(_localStorageTracePoint, $"Stream size was {fileSize}.");
                    return new ResultTuple<long>(fileSize);
                }
            }
            catch (Exception ex) when (
                ex is ArgumentNullException ||
                ex is NotSupportedException ||
                ex is ObjectDisposedException ||
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is PathTooLongException ||
                ex is ArgumentException ||
                ex is DirectoryNotFoundException)
            {
                _traceLogger.Error("Error while storing file locally.", ex);
                // The returned error does not name the path; details go only to the log.
                return new ResultTuple<long>(new Error(ErrorCodes.FileIngestionErrorOpeningFile));
            }
        }

        /// <summary>
        /// Returns null both on success and when external metadata is disabled; otherwise it
        /// returns an error naming the metadata path.
        /// </summary>
        public Error StoreExternalMetadata(
            string filePath, FileIngestionMetadata metadata)
        {
            if (_externalMetadata)
            {
                _traceLogger.Log(_localStorageTracePoint,
                    $"Storing external metadata for local file {filePath}.");

                string metadataPath = filePath + ".metadata";

                try
                {
                    // FileMode.Create replaces any earlier sidecar for the same file.
                    using (FileStream stream = File.Open(metadataPath, FileMode.Create))
                    {
                        string metadataString = JsonConvert.SerializeObject(metadata, Formatting.Indented);
                        byte[] metadataBytes = Encoding.UTF8.GetBytes(metadataString);
                        stream.Write(
                            metadataBytes,
                            0,
                            metadataBytes.Length);
                        stream.Flush();
                    }
                }
                catch (Exception ex)
                {
                    _traceLogger.Error("Error opening file {0}: {1}", metadataPath, ex.Message);
                    // try to clean up metadata file if result can't be returned.
                    try
                    {
                        // Removes a partly written sidecar so it is not left looking valid; a
                        // failed delete is only logged.
                        File.Delete(metadataPath);
                    }
                    catch (Exception deleteException)
                    {
                        _traceLogger.Error("Error deleting file {0}: {1}", metadataPath, deleteException.Message);
                    }

                    return new Error(ErrorCodes.FileIngestionErrorOpeningFile, metadataPath);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the length from FileInfo; a missing file or other IO failure becomes an error
        /// result.
        /// </summary>
        public ResultTuple<long> GetFileSize(string filePath)
        {
            _traceLogger.Log(_localStorageTracePoint,
                $"Getting local metadata for file {filePath}.");

            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                _traceLogger.Log(_localStorageTracePoint, $"File size: {fileInfo.Length}.");
                return new ResultTuple<long>(fileInfo.Length);
            }
            catch (Exception ex) when (
                ex is IOException ||
                ex is FileNotFoundException)
            {
                _traceLogger.Error("Error while getting file size.", ex);
                return new ResultTuple<long>(new Error(ErrorCodes.FileIngestionErrorOpeningFile));
            }
        }

        /// <summary>
        /// Deletes the data file first, then the sidecar when enabled. A missing file is not an
        /// error. If the sidecar delete fails, the data file is already gone. Both errors carry the
        /// file id, not the path.
        /// </summary>
        public Error DeleteFile(string filePath, string fileId)
        {
            _traceLogger.Log(_localStorageTracePoint,
                $"Deleting local file {filePath}.");

            // The existence check makes deleting an absent file a quiet success.
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex) when (
                    ex is DirectoryNotFoundException ||
                    ex is IOException ||
                    ex is UnauthorizedAccessException)
                {
                    Error error = new Error(ErrorCodes.FileIngestionErrorDeletingFile, fileId);
                    _traceLogger.Error(error);
                    return error;
                }
            }

            // The sidecar is looked for on every delete while the flag is on, even if
            // StoreExternalMetadata never ran for this file.
            if (_externalMetadata)
            {
                string metadataPath = filePath + ".metadata";
                if (File.Exists(metadataPath))
                {
                    try
                    {
                        File.Delete(metadataPath);
                    }
                    catch (IOException)
                    {
                        Error error = new Error(ErrorCodes.FileIngestionErrorDeletingMetadata, fileId);
                        _traceLogger.Error(error);
                        return error;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Opens the file read-only with FileShare.Read, so other readers can still open it. The
        /// caller owns the returned stream and must dispose it.
        /// </summary>
        public ResultTuple<Stream> GetFileStream(string filePath)
        {
            _traceLogger.Log(_localStorageTracePoint,
                $"Getting stream for file {filePath}.");

            try
            {
                return new ResultTuple<Stream>(
                    File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
            catch (Exception ex) when (
                ex is ArgumentException ||
                ex is ArgumentNullException ||
                ex is PathTooLongException ||
                ex is DirectoryNotFoundException ||
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is ArgumentOutOfRangeException ||
                ex is FileNotFoundException ||
                ex is NotSupportedException)
            {
                _traceLogger.Error("Error while getting file stream: " + ex.Message);
                return new ResultTuple<Stream>(new Error(ErrorCodes.FileIngestionErrorOpeningFile));
            }
        }

        /// <summary>
        /// Dispose pattern implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern implementation
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The provider holds no unmanaged resources; this only records that disposal happened.
            if (disposing && !_disposed)
            {
                _disposed = true;
            }
        }
    }
}
