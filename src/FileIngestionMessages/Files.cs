/*
 * Request and response classes for working with stored files outside a transfer. They cover
 * listing by ids with paging and ordering, querying with the typed query entries, replacing or
 * merging properties with an optional expected revision, and looking up a file's server path.
 * Deletion is a routed message with no response class. Each response class has an error
 * constructor, which leaves its payload null or zero, and a success constructor, which fills the
 * payload. Both pass the originating request to the base.
 */
namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    using System.Collections.Generic;
    using NationalInstruments.Skyline.MessageBus;

    /// <summary>Lists files by id, paged and ordered.</summary>
    public class FileListAvailableFilesRequest : RequestMessage
    {
        public List<string> Ids { get; set; }

        /// <summary>
        /// Plain int, so an unset Skip or Take arrives as 0 and cannot be told apart from an
        /// explicit zero.
        /// </summary>
        public int Skip { get; set; }

        public int Take { get; set; }

        public string OrderBy { get; set; }

        public bool OrderByDescending { get; set; }
    }

    /// <summary>The answer to a FileListAvailableFilesRequest.</summary>
    public class FileListAvailableFilesResponse : ResponseMessage
    {
        public FileListAvailableFilesResponse()
        {
        }

        public FileListAvailableFilesResponse(FileListAvailableFilesRequest request, Error error)
            : base(request, error)
        {
        }

        /// <summary>
        /// Takes the page and TotalCount separately, so TotalCount may be larger than
        /// AvailableFiles.Count; for example, 10 listed files could come with a total of 250.
        /// </summary>
        public FileListAvailableFilesResponse(FileListAvailableFilesRequest request, List<FileIngestionMetadata> files, int totalCount)
            : base(request)
        {
            AvailableFiles = files;
            TotalCount = totalCount;
        }

        public List<FileIngestionMetadata> AvailableFiles { get; set; }

        public int TotalCount { get; set; }
    }

    /// <summary>Queries files by creation date, size, path, extension, id and properties.</summary>
    public class FileQueryAvailableFilesRequest : RequestMessage
    {
        /// <summary>
        /// Nullable, unlike Skip and Take of the list request, so null marks an unset value and
        /// stays distinct from 0.
        /// </summary>
        public int? Skip { get; set; }

        public int? Take { get; set; }

        public DateQueryEntry CreatedQuery { get; set; }

        public IntQueryEntry SizeMinQuery { get; set; }

        public IntQueryEntry SizeMaxQuery { get; set; }

        public StringQueryEntry PathQuery { get; set; }

        public StringQueryEntry ExtensionQuery { get; set; }

        public StringQueryEntry IdQuery { get; set; }

        /// <summary>
        /// A list of entries, each naming the property it tests in its Key.
        /// </summary>
        public List<StringQueryEntry> PropertiesQuery { get; set; }
    }

    /// <summary>The answer to a FileQueryAvailableFilesRequest.</summary>
    public class FileQueryAvailableFilesResponse : ResponseMessage
    {
        public FileQueryAvailableFilesResponse()
        {
        }

        public FileQueryAvailableFilesResponse(FileQueryAvailableFilesRequest request, Error error)
            : base(request, error)
        {
        }

        public FileQueryAvailableFilesResponse(FileQueryAvailableFilesRequest request, List<FileIngestionMetadata> files, int totalCount)
            : base(request)
        {
            AvailableFiles = files;
            TotalCount = totalCount;
        }

        public List<FileIngestionMetadata> AvailableFiles { get; set; }

        public int TotalCount { get; set; }
    }

    /// <summary>Merges into or replaces the properties of a file.</summary>
    public class FileUpdateMetadataPropertiesRequest : RequestMessage
    {
        public string Id { get; set; }

        /// <summary>
        /// Defaults to false, so a request that does not set it asks for the merge rather than the
        /// replace.
        /// </summary>
        public bool ReplaceExisting { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Nullable, so a request can leave the revision out entirely.
        /// </summary>
        public int? ExpectedRevision { get; set; }

        public string Workspace { get; set; }
    }

    /// <summary>The answer to a FileUpdateMetadataPropertiesRequest: the updated metadata, or an error.</summary>
    public class FileUpdateMetadataPropertiesResponse : ResponseMessage
    {
        public FileUpdateMetadataPropertiesResponse()
        {
        }

        public FileUpdateMetadataPropertiesResponse(FileUpdateMetadataPropertiesRequest request, Error error)
            : base(request, error)
        {
        }

        /// <summary>
        /// Success path: returns the metadata as it stands after the update, not the request's
        /// properties.
        /// </summary>
        public FileUpdateMetadataPropertiesResponse(FileUpdateMetadataPropertiesRequest request, FileIngestionMetadata metadata)
            : base(request)
        {
            Metadata = metadata;
        }

        public FileIngestionMetadata Metadata { get; set; }
    }

    /// <summary>Asks where a file is stored on the server.</summary>
    public class FileGetServerPathRequest : RequestMessage
    {
        public string Id { get; set; }
    }

    /// <summary>The answer to a FileGetServerPathRequest: the server path, or an error.</summary>
    public class FileGetServerPathResponse : ResponseMessage
    {
        public FileGetServerPathResponse()
        {
        }

        public FileGetServerPathResponse(FileGetServerPathRequest request, Error error)
            : base(request, error)
        {
        }

        public FileGetServerPathResponse(FileGetServerPathRequest request, string path)
            : base(request)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    /// <summary>Deletes the files with the given ids.</summary>
    public class FileDeleteRoutedMessage : RoutedMessage
    {
        /// <summary>
        /// Several files can go in one message, and because it is routed rather than a request, no
        /// response class answers it.
        /// </summary>
        public List<string> Ids { get; set; }
    }
}
