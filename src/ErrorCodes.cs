/*
 * Registers the plugin's error codes and exposes each one as a public static field, so other code
 * can share a single ErrorCode instance per kind of failure. Each entry passes ErrorCode.Register
 * the same "FileIngestion" category, a name, a message template with numbered placeholders, the
 * HTTP status to report, and a negative numeric code. The field initializers run in declaration
 * order when the class is initialized, so every code is registered as a side effect of the first
 * use of the class.
 */
using System;
using System.Net;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileIngestion
{
    /// <summary>
    /// This class is used to create custom error codes endemic to your plugin
    /// </summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// Uses 409 Conflict rather than 400 because the id is well formed but already taken. The
        /// template's only slot is the file id, so an id of abc reads "File with id 'abc' already
        /// exists."
        /// </summary>
        public static readonly ErrorCode FileIngestionDuplicateId = 
            ErrorCode.Register("FileIngestion",
                               "DuplicateId",
                               "File with id '{0}' already exists.",
                               HttpStatusCode.Conflict,
                               -251606);

        /// <summary>
        /// Takes two arguments in a fixed order: the packet number fills {0} and the file id fills
        /// {1}. Packet 3 of file abc reads "Duplicate packet 3 for file id 'abc'."; swapping them
        /// garbles the text.
        /// </summary>
        public static readonly ErrorCode FileIngestionDuplicatePacket =
            ErrorCode.Register("FileIngestion",
                               "DuplicatePacket",
                               "Duplicate packet {0} for file id '{1}'.",
                               HttpStatusCode.BadRequest,
                               -251607);

        /// <summary>
        /// Reports 404 for an id that is well formed but unknown. A malformed id has its own code
        /// further down, with status 400.
        /// </summary>
        public static readonly ErrorCode FileIngestionIdNotFound =
            ErrorCode.Register("FileIngestion",
                               "IdNotFound",
                               "File with id '{0}' not found.",
                               HttpStatusCode.NotFound,
                               -251608);

        /// <summary>
        /// The slot receives the rejected id text as given and wraps it in quotes. The status is
        /// 400 because the caller supplied the bad value.
        /// </summary>
        public static readonly ErrorCode FileIngestionInvalidIdFormat =
            ErrorCode.Register("FileIngestion",
                               "InvalidIdFormat",
                               "Invalid id format: '{0}'.",
                               HttpStatusCode.BadRequest,
                               -251609);

        /// <summary>
        /// Unlike most templates here, the slot is not quoted, because it holds a packet number
        /// rather than a name or id.
        /// </summary>
        public static readonly ErrorCode FileIngestionMissingPacket =
            ErrorCode.Register("FileIngestion",
                               "MissingPacket",
                               "Missing packet: {0}.",
                               HttpStatusCode.BadRequest,
                               -251610);

        /// <summary>
        /// This code and the next one use 500 because they describe failures reading server-side
        /// storage, not bad input. This code covers the file contents, and the next one covers its
        /// metadata.
        /// </summary>
        public static readonly ErrorCode FileIngestionErrorOpeningFile =
            ErrorCode.Register("FileIngestion",
                               "ErrorOpeningFile",
                               "Error opening file: '{0}'.",
                               HttpStatusCode.InternalServerError,
                               -251611);

        public static readonly ErrorCode FileIngestionErrorAccessingMetadata =
            ErrorCode.Register("FileIngestion",
                               "ErrorAccessingMetadata",
                               "Error opening metadata for file: '{0}'.",
                               HttpStatusCode.InternalServerError,
                               -251612);

        /// <summary>
        /// Uses 404 rather than 500, unlike the opening error above, so a file that cannot be found
        /// is kept apart from one that fails to open.
        /// </summary>
        public static readonly ErrorCode FileIngestionCouldNotLocateFile =
            ErrorCode.Register("FileIngestion",
                               "CouldNotLocateFile",
                               "Could not locate file: '{0}'.",
                               HttpStatusCode.NotFound,
                               -251613);

        /// <summary>
        /// This code and the next one form a pair for deleting the file itself and deleting its
        /// metadata, and both report 500.
        /// </summary>
        public static readonly ErrorCode FileIngestionErrorDeletingFile =
            ErrorCode.Register("FileIngestion",
                               "ErrorDeletingFile",
                               "Error deleting file: '{0}'.",
                               HttpStatusCode.InternalServerError,
                               -251614);

        public static readonly ErrorCode FileIngestionErrorDeletingMetadata =
            ErrorCode.Register("FileIngestion",
                               "ErrorDeletingMetadata",
                               "Error deleting metadata for file: '{0}'.",
                               HttpStatusCode.InternalServerError,
                               -251615);

        /// <summary>
        /// Still registered, so its number stays taken, but any reference to the field is flagged
        /// as obsolete at build time and points to WebServicesErrorCodes.Unauthorized.
        /// </summary>
        [Obsolete("Please use WebServicesErrorCodes.Unauthorized instead.")]
        public static readonly ErrorCode FileIngestionUnauthorized =
            ErrorCode.Register("FileIngestion",
                               "Unauthorized",
                               "Unauthorized to access file: '{0}'.",
                               HttpStatusCode.Unauthorized,
                               -251616);

        /// <summary>
        /// The template has no placeholder, so no arguments are needed.
        /// </summary>
        public static readonly ErrorCode FileIngestionMalformedDatabaseEntry =
            ErrorCode.Register("FileIngestion",
                               "MalformedDatabaseEntry",
                               "Malformed database entry.",
                               HttpStatusCode.InternalServerError,
                               -251617);

        /// <summary>
        /// This code and the next one both abort a transmission. This one reports 408 when the
        /// requester goes silent, and the next one reports 400 when the requester answers with an
        /// error.
        /// </summary>
        public static readonly ErrorCode FileIngestionAbortingTransmissionNoResponse =
            ErrorCode.Register("FileIngestion",
                               "AbortingTransmissionNoResponse",
                               "Aborting transmission because the requester failed to respond.",
                               HttpStatusCode.RequestTimeout,
                               -251618);

        public static readonly ErrorCode FileIngestionAbortingTransmissionError =
            ErrorCode.Register("FileIngestion",
                               "AbortingTransmissionError",
                               "Aborting transmission because the requester responded with an error.",
                               HttpStatusCode.BadRequest,
                               -251619);

        /// <summary>
        /// A generic transmission failure with no placeholder, reported as 500.
        /// </summary>
        public static readonly ErrorCode FileIngestionErrorTransmittingFile =
            ErrorCode.Register("FileIngestion",
                               "ErrorTransmittingFile",
                               "Error transmitting file.",
                               HttpStatusCode.InternalServerError,
                               -251620);

        /// <summary>
        /// The file id fills {0} and a minute count fills {1}. File abc idle for 30 minutes reads
        /// "File 'abc' has made no progress in 30 minutes and is presumed abandoned."
        /// </summary>
        public static readonly ErrorCode FileIngestionPresumedAbandoned =
            ErrorCode.Register("FileIngestion",
                               "PresumedAbandoned",
                               "File '{0}' has made no progress in {1} minutes and is presumed abandoned.",
                               HttpStatusCode.RequestTimeout,
                               -251621);

        /// <summary>
        /// Maps to 413. The packet number fills {0} and the byte limit fills {1}, so packet 7 with
        /// a 1048576-byte limit reads "Packet 7 causes file to exceed maximum size of 1048576
        /// bytes."
        /// </summary>
        public static readonly ErrorCode FileIngestionMaxSizeExceeded =
            ErrorCode.Register("FileIngestion",
                               "MaxSizeExceeded",
                               "Packet {0} causes file to exceed maximum size of {1} bytes.",
                               HttpStatusCode.RequestEntityTooLarge,
                               -251622);

        /// <summary>
        /// The slot holds the rejected size value, unquoted, and the status is 400.
        /// </summary>
        public static readonly ErrorCode FileIngestionInvalidPacketSize =
            ErrorCode.Register("FileIngestion",
                               "InvalidPacketSize",
                               "Packet size invalid: {0}.",
                               HttpStatusCode.BadRequest,
                               -251623);

        /// <summary>
        /// Reported as 500 because the disagreement is between two server-side records, the file on
        /// disk and its metadata.
        /// </summary>
        public static readonly ErrorCode FileIngestionMismatchedFileSize =
            ErrorCode.Register("FileIngestion",
                               "MismatchedFileSize",
                               "Size of file '{0}' on disk does not match metadata.",
                               HttpStatusCode.InternalServerError,
                               -251624);

        /// <summary>
        /// The slot holds the operator that was not accepted, unquoted.
        /// </summary>
        public static readonly ErrorCode FileIngestionUnsupportedQueryOperator =
            ErrorCode.Register("FileIngestion",
                               "UnsupportedQueryOperator",
                               "Unsupported query operator: {0}.",
                               HttpStatusCode.BadRequest,
                               -251625);

        /// <summary>
        /// This code and the next one split query-entry validation by part. The key must be neither
        /// null nor empty, while the value must only be non-null.
        /// </summary>
        public static readonly ErrorCode FileIngestionQueryEntryKeyCannotBeNullOrEmpty =
            ErrorCode.Register("FileIngestion",
                               "QueryEntryKeyCannotBeNullOrEmpty",
                               "Query entry key cannot be null or empty.",
                               HttpStatusCode.BadRequest,
                               -251626);

        public static readonly ErrorCode FileIngestionQueryEntryValueCannotBeNull =
            ErrorCode.Register("FileIngestion",
                               "QueryEntryValueCannotBeNull",
                               "Query entry value cannot be null.",
                               HttpStatusCode.BadRequest,
                               -251627);

        /// <summary>
        /// The message names a file, FileIngestion.json in the Config directory, instead of taking
        /// an argument, and the status is 500.
        /// </summary>
        public static readonly ErrorCode FileIngestionInvalidConfiguration =
            ErrorCode.Register("FileIngestion",
                               "InvalidConfiguration",
                               "Please check FileIngestion.json in the Config directory.",
                               HttpStatusCode.InternalServerError,
                               -251628);

        /// <summary>
        /// Carries no placeholder, so the message does not say which value was negative.
        /// </summary>
        public static readonly ErrorCode FileIngestionValueCannotBeNegative =
            ErrorCode.Register("FileIngestion",
                               "ValueCannotBeNegative",
                               "The value cannot be negative.",
                               HttpStatusCode.BadRequest,
                               -251629);

        /// <summary>
        /// Another argument-free 400 code for input that is rejected as a whole.
        /// </summary>
        public static readonly ErrorCode FileIngestionInvalidMetadataPart =
            ErrorCode.Register("FileIngestion",
                               "InvalidMetadataPart",
                               "Invalid metadata part.",
                               HttpStatusCode.BadRequest,
                               -251630);

        /// <summary>
        /// Covers a request whose shape does not match the endpoint, rather than any single bad
        /// field.
        /// </summary>
        public static readonly ErrorCode FileIngestionMalformedRequest =
            ErrorCode.Register("FileIngestion",
                               "MalformedRequest",
                               "The HTTP request doesn't match the endpoint API.",
                               HttpStatusCode.BadRequest,
                               -251631);

        /// <summary>
        /// Uses 409 like the duplicate-id code. The slot receives the revision the caller expected,
        /// not the one on the server.
        /// </summary>
        public static readonly ErrorCode FileIngestionMetadataRevisionMismatch =
            ErrorCode.Register("FileIngestion",
                               "MetadataRevisionMismatch",
                               "The expected Metadata revision {0} doesn't match the revision on the server.",
                               HttpStatusCode.Conflict,
                               -251632);

        /// <summary>
        /// The slot is the file id, quoted in the same way as the other metadata messages.
        /// </summary>
        public static readonly ErrorCode FileIngestionErrorUpdatingMetadata =
            ErrorCode.Register("FileIngestion",
                               "ErrorUpdatingMetadata",
                               "Error updating metadata for file id '{0}'.",
                               HttpStatusCode.InternalServerError,
                               -251633);

        /// <summary>
        /// From here the numbers are not consecutive: -251634, -251636 and -251637 are not
        /// registered in this class. The slot carries the error code returned by Amazon S3.
        /// </summary>
        public static readonly ErrorCode FileIngestionErrorAmazonS3Upload =
            ErrorCode.Register("FileIngestion",
                               "AmazonS3UploadError",
                               "Could not upload file to Amazon S3. Amazon error code: '{0}'",
                               HttpStatusCode.BadRequest,
                               -251635);

        /// <summary>
        /// Extends the previous template with the bucket name in {1}, so both arguments must be
        /// passed, the Amazon S3 error code first.
        /// </summary>
        public static readonly ErrorCode FileIngestionErrorAmazonS3UploadBucket =
            ErrorCode.Register("FileIngestion",
                               "AmazonS3UploadBucketError",
                               "Could not upload file to Amazon S3. Amazon error code: '{0}' - Bucket name: {1}",
                               HttpStatusCode.BadRequest,
                               -251638);
    }
}
