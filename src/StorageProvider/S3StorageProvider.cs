using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.FileIngestion.StorageProvider
{
    /// <summary>
    /// Provides storage in S3
    /// </summary>
    public class S3StorageProvider : IStorageProvider, IDisposable
    {
        public const string Protocol = "s3://";
        /// <summary>
        /// 2^20 bytes, or 1048576, is used to express the multipart threshold in mebibytes.
        /// </summary>
        private static readonly int MBSize = (int)Math.Pow(2, 20);

        private readonly ITraceLogger _traceLogger;
        private readonly TracePoint _s3TracePoint;
        /// <summary>
        /// Its token is passed to the TransferUtility stream and upload calls; the plain client
        /// calls use a default token instead.
        /// </summary>
        private readonly CancellationTokenSource _cancellation;
        private readonly IAmazonS3 _amazonS3Client;

        /// <summary>
        /// Bucket and folder names are templates that may contain "&lt;workspace&gt;", which is
        /// filled in per workspace when paths are created.
        /// </summary>
        private readonly string _s3BackEndBucketName;
        private readonly string _s3BackEndFolderName;

        //used to detect redundant calls to dispose
        private bool _disposed;

        /// <summary>
        /// Constructor with folder support
        /// </summary>
        /// <param name="traceLogger"></param>
        /// <param name="amazonClient"></param>
        /// <param name="s3BackEndBucketName"></param>
        /// <param name="s3BackEndFolderName"></param>
        public S3StorageProvider(
            ITraceLogger traceLogger,
            IAmazonS3 amazonClient,
            string s3BackEndBucketName,
            string s3BackEndFolderName)
        {
            _traceLogger = traceLogger;
            _s3TracePoint = _traceLogger.MakeTracePoint("S3StorageProvider");
            _traceLogger.Log(_s3TracePoint, "Initializing S3 storage provider.");

            // The client is disposed by this provider's Dispose, so the caller hands over its
            // lifetime.
            _amazonS3Client = amazonClient;
            _s3BackEndBucketName = s3BackEndBucketName;
            _s3BackEndFolderName = s3BackEndFolderName;

            _cancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Constructor w/o folders 
        /// </summary>
        /// <param name="traceLogger"></param>
        /// <param name="amazonClient"></param>
        /// <param name="s3BackEndBucketName">Bucket Name</param>
        public S3StorageProvider(
            ITraceLogger traceLogger,
            IAmazonS3 amazonClient,
            string s3BackEndBucketName)
            : this(traceLogger, amazonClient, s3BackEndBucketName, string.Empty)
        {
        }

        public string ProviderProtocol
        {
            get { return Protocol; }
        }

        public string CreateFilePath(string fileId, string fileName, string relativePath, string workspaceName)
        {
            string extension = null;

            // this should only thow if the name is empty or null, which
            // some versions of payload uploaders may do.
            try
            {
                // If this throws, extension stays null and the object key is just the id.
                extension = Path.GetExtension(fileName);
            }
            catch (System.ArgumentException)
            {   
            }

            return CreateStoragePath(workspaceName) + fileId + extension;
        }

        /// <summary>
        /// Asks S3 for the object's metadata. Success means the object is present, and a NotFound
        /// or MovedPermanently S3 error means it is absent. Any other failure is returned as an
        /// error carrying the path.
        /// </summary>
        public ResultTuple<bool> IsFilePresent(string filePath)
        {
            try
            {
                string key = GetS3Key(filePath);
                string bucketName = RetrieveBucketName(filePath);

                Task<GetObjectMetadataResponse> responseTask =
                    _amazonS3Client.GetObjectMetadataAsync(bucketName, key, default(CancellationToken));

                // Wait rethrows any task failure as an AggregateException, which is why the catch
                // unwraps InnerException.
                responseTask.Wait();

                // The metadata call succeeded, so the object exists; an absent one throws NotFound,
                // which the catch reports.
                bool isFilePresent = true;

                _traceLogger.Log(_s3TracePoint, $"File is present: {isFilePresent}");
                return new ResultTuple<bool>(isFilePresent);
            }
            catch (AggregateException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is AmazonS3Exception ex)
                    {
                        // These two codes mean "absent", not a failure, so they return false
                        // without logging an error.
                        if (ex.ErrorCode == "NotFound" || ex.ErrorCode == "MovedPermanently")
                        {
                            return new ResultTuple<bool>(false);
                        }
                    }
                }
                _traceLogger.Error("Error while checking if file exists on S3.", e);
                return new ResultTuple<bool>(new Error(ErrorCodes.FileIngestionErrorOpeningFile, filePath));
            }
        }

        /// <summary>
        /// No external metadata stored on S3
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public Error StoreExternalMetadata(string filePath, FileIngestionMetadata metadata)
        {
            return null;
        }

        /// <summary>
        /// Returns null on success; any failure, including a malformed path, becomes a deletion
        /// error carrying the file id rather than the path.
        /// </summary>
        public Error DeleteFile(string filePath, string fileId)
        {
            try
            {
                string key = GetS3Key(filePath);
                string bucketName = RetrieveBucketName(filePath);

                Task<DeleteObjectResponse> responseTask =
                    _amazonS3Client.DeleteObjectAsync(bucketName, key, default(CancellationToken));

                responseTask.Wait();
            }
            catch (Exception)
            {
                Error error = new Error(ErrorCodes.FileIngestionErrorDeletingFile, fileId);
                _traceLogger.Error(error);
                return error;
            }

            return null;
        }

        /// <summary>
        /// Returns the object's Content-Length from a metadata request; every failure maps to the
        /// metadata-access error code.
        /// </summary>
        public ResultTuple<long> GetFileSize(string filePath)
        {
            _traceLogger.Log(_s3TracePoint,
                $"Getting S3 object metadata.");

            try
            {
                string key = GetS3Key(filePath);
                string bucketName = RetrieveBucketName(filePath);

                Task<GetObjectMetadataResponse> responseTask =
                    _amazonS3Client.GetObjectMetadataAsync(bucketName, key, default(CancellationToken));

                responseTask.Wait();

                return new ResultTuple<long>(responseTask.Result.Headers.ContentLength);
            }
            catch (Exception ex)
            {
                _traceLogger.Error("Error accessing S3 object metadata.", ex);
                return new ResultTuple<long>(new Error(ErrorCodes.FileIngestionErrorAccessingMetadata));
            }
        }

        /// <summary>
        /// Opens a read stream on the object through TransferUtility; the caller owns and must
        /// dispose the returned stream.
        /// </summary>
        public ResultTuple<Stream> GetFileStream(string filePath)
        {
            try
            {
                string key = GetS3Key(filePath);
                var transferUtility = new TransferUtility(_amazonS3Client);
                string bucketName = RetrieveBucketName(filePath);

                Task<Stream> responseTask = transferUtility.OpenStreamAsync(bucketName, key, _cancellation.Token);
                responseTask.Wait();

                return new ResultTuple<Stream>(responseTask.Result);
            }
            catch (Exception e)
            {
                _traceLogger.Error("Error while getting file stream.", e);
                return new ResultTuple<Stream>(new Error(ErrorCodes.FileIngestionErrorOpeningFile));
            }
        }

        /// <summary>
        /// Uploads the stream as the object at the path, with the file's Name as the original name.
        /// The mode does not apply: an object is always written whole.
        /// </summary>
        public ResultTuple<long> StoreFile(string filePath, Stream stream, FileMode mode, FileIngestionMetadata metadata)
        {
            // Resolved outside the try, so a path without a '/' after the bucket throws straight
            // to the caller.
            string bucketName = RetrieveBucketName(filePath);
            try
            {
                string originalFileName = null;
                // With no metadata, no properties or no name entry, originalFileName stays null
                // and the object gets no tag.
                metadata?.Properties?.TryGetValue(FileIngestionService.FileNameProperty, out originalFileName);
                // Only failures wrapped as AmazonS3Exception are caught below; any other exception
                // propagates.
                UploadToS3(stream, GetS3Key(filePath), originalFileName, bucketName);
            }
            catch (AggregateException e) when (e.InnerException is AmazonS3Exception ex)
            {
                // Errors about the bucket also name the bucket.
                Error error = ex.ErrorCode != null && ex.ErrorCode.Contains("Bucket")
                    ? new Error(ErrorCodes.FileIngestionErrorAmazonS3UploadBucket, ex.ErrorCode, bucketName)
                    : new Error(ErrorCodes.FileIngestionErrorAmazonS3Upload, ex.ErrorCode);
                _traceLogger.Error(error);
                return new ResultTuple<long>(error);
            }

            // The size comes from a second request, so a failure there is reported with the
            // metadata-access code even though the upload succeeded.
            return GetFileSize(filePath);
        }

        /// <summary>
        /// Uploads in one request below 20 × 1048576 bytes (20 MiB), and in parts from there up. It
        /// tags the object with the cleaned original name when there is one. It blocks until the
        /// upload finishes, so the TransferUtility is disposed only after completion.
        /// </summary>
        private void UploadToS3(Stream stream, string key, string originalFileName, string bucketName)
        {
            var transferConfig = new TransferUtilityConfig
            {
                MinSizeBeforePartUpload = 20 * MBSize
            };

            var uploadRequest = new TransferUtilityUploadRequest
            {
                BucketName = bucketName,
                Key = key,
                InputStream = stream,
            };

            if (!string.IsNullOrEmpty(originalFileName))
            {
                uploadRequest.TagSet = new List<Tag>()
                {
                    new Tag()
                    {
                        Key = "FileName",
                        Value = ReplaceInvalidCharacters(originalFileName)
                    }
                };
            }

            using (var transferUtility = new TransferUtility(_amazonS3Client, transferConfig))
            {
                transferUtility.UploadAsync(uploadRequest, _cancellation.Token).Wait();
            }
        }

        /// <summary>
        /// Keeps letters, digits and the characters in validSpecialChars, and turns every other
        /// character into '_'. For example, "a#b(1).txt" becomes "a_b_1_.txt". The foreach walks
        /// the original string even though fileName is reassigned, and each Replace swaps all
        /// copies of that character at once.
        /// </summary>
        private string ReplaceInvalidCharacters(string fileName)
        {
            string validSpecialChars = "+-=._:@ ";
            foreach (char ch in fileName)
            {
                if (!char.IsLetterOrDigit(ch))
                {
                    if (!validSpecialChars.Contains(ch))
                    {
                        fileName = fileName.Replace(ch, '_');
                    }
                }
            }
            return fileName;
        }

        /// <summary>
        /// Create a storage path for the given workspace using the given bucket name in this
        /// providers config. Regex is used to handle placeholder substitution. 
        /// </summary>
        /// <param name="workspaceName"></param>
        /// <returns></returns>
        private string CreateStoragePath(string workspaceName)
        {
            string s3BucketName = GetBucketName(workspaceName);
            string s3FolderName = GetFolderName(workspaceName);
            // The path always ends with "/", so CreateFilePath can append the file id directly.
            string storagePath = $"{ProviderProtocol}{s3BucketName}/";
            if (!string.IsNullOrEmpty(s3FolderName))
            {
                storagePath += $"{s3FolderName}/";
            }

            return storagePath;
        }

        private string GetS3Key(string filePath)
        {
            string bucketAndKey = filePath.Split("//").Last();
            return bucketAndKey.Substring(bucketAndKey.IndexOf('/') + 1);
        }

        private string RetrieveBucketName(string filePath)
        {
            string bucketAndKey = filePath.Split("//").Last();
            return bucketAndKey.Substring(0, bucketAndKey.IndexOf('/'));
        }

        [SuppressMessage("Globalization", "CA1308:Normalize strings to uppercase",
            Justification = "Amazon bucket names need lower case names. So UPPER is not usable here")]
        private string GetBucketName(string workspaceName)
        {
            // Only the exact, case-sensitive name "Default" maps to "systemlink-default"; other
            // names are lowercased to fit S3 bucket naming.
            string substitution =
                workspaceName.Equals("Default") ?
                "systemlink-default" :
                workspaceName.ToLowerInvariant();

            return System.Text.RegularExpressions.Regex.Replace(
                _s3BackEndBucketName,
                "<workspace>",
                substitution,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Unlike the bucket, the folder receives the workspace name unchanged, with its case kept.
        /// </summary>
        private string GetFolderName(string workspaceName)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                _s3BackEndFolderName,
                "<workspace>",
                workspaceName,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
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
            // The cancellation source is disposed only together with a non-null client; _disposed
            // makes repeated calls do nothing.
            if (disposing && !_disposed)
            {
                if (_amazonS3Client != null)
                {
                    _amazonS3Client.Dispose();
                    _cancellation.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
