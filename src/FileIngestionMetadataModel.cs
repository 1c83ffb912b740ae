using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;

namespace NationalInstruments.Skyline.FileIngestion
{
    /// <summary>
    /// The file metadata model used to persist metadata in the database.
    /// </summary>
    public class FileIngestionMetadataModel
    {
        /// <summary>
        /// The file id, stored in the database as an ObjectId.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// The file path.
        /// </summary>
        [BsonElement("path")]
        public string Path
        {
            get;
            set;
        }

        /// <summary>
        /// The file size.
        /// </summary>
        [BsonElement("size")]
        public long Size
        {
            get;
            set;
        }

        /// <summary>
        /// The file creation date and time (UTC).
        /// </summary>
        [BsonElement("created")]
        public DateTime Created
        {
            get;
            set;
        }

        /// <summary>
        /// The service group that was used to upload the file.
        /// </summary>
        [BsonElement("serviceGroup")]
        public string ServiceGroup
        {
            get;
            set;
        }

        /// <summary>
        /// The file properties.
        /// </summary>
        [BsonElement("properties")]
        public Dictionary<string, string> Properties
        {
            get;
            set;
        }

        /// <summary>
        /// Constructor of FileIngestionMetadataModel.
        /// </summary>
        /// <param name="path">
        /// The file path.
        /// </param>
        /// <param name="serviceGroup">
        /// The service group that was used to upload the file.
        /// </param>
        /// <param name="metadata">
        /// The metadata received by the File Ingestion microservice.
        /// </param>
        public FileIngestionMetadataModel(string path, string serviceGroup, FileIngestionMetadata metadata)
        {
            // The id is copied as given; it is stored as an ObjectId, so it must be a valid
            // ObjectId string or serialization fails.
            Id = metadata.Id;
            Path = path;
            // Size64 wins whenever it is positive; a zero or negative Size64 falls back to the
            // 32-bit Size, so a zero-byte file stores whatever Size holds.
            Size = (metadata.Size64 > 0) ? metadata.Size64 : metadata.Size;
            Created = metadata.Created;
            ServiceGroup = serviceGroup;
            // The dictionary reference is kept, not copied, so later changes to the message's
            // properties show up in this record.
            Properties = metadata.Properties;
        }

        /// <summary>
        /// Converts the metadata read from the database to the message class used by File Ingestion.
        /// </summary>
        /// <returns>
        /// FileIngestionMetadata message class.
        /// </returns>
        public FileIngestionMetadata ToFileIngestionMetadata()
        {
            #pragma warning disable CS0618
            // Size is clamped for the legacy 32-bit field: 3000000000 bytes gives Size -1 and
            // Size64 3000000000, while 1024 gives 1024 in both.
            return new FileIngestionMetadata()
            {
                Id = Id,
                Size = (Size < Int32.MinValue || Size > Int32.MaxValue) ? -1 : (int)Size,
                Created = Created,
                ServiceGroup = ServiceGroup,
                Properties = Properties,
                Size64 = Size
            };
            #pragma warning restore CS0618
        }
    }
}
