/*
 * Converts file metadata between three forms: the FileIngestionMetadata message, this class as a
 * BSON document with a stored path, and the HTTP V1 FileMetadata response. The constructor takes a
 * message plus a path, and the two To… methods build the message and HTTP forms from the stored
 * fields. Size is held as a 64-bit value, and each outgoing form gets both a 32-bit and a 64-bit
 * size.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileIngestion.Model
{
    public class FileIngestionMetadataModel
    {
        /// <summary>
        /// The serializer stores this string as a BSON ObjectId, so it must hold a valid ObjectId
        /// string when the document is written.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        [BsonElement("path")]
        public string Path { get; set; }

        [BsonElement("size")]
        public long Size { get; set; }

        [BsonElement("created")]
        public DateTime Created { get; set; }

        [BsonElement("serviceGroup")]
        public string ServiceGroup { get; set; }

        [BsonElement("workspace")]
        public string Workspace { get; set; }

        [BsonElement("properties")]
        public Dictionary<string, string> Properties { get; set; }

        [BsonElement("metaDataRevision")]
        public int MetaDataRevision { get; set; }

        [BsonElement("lastUpdatedTimestamp")]
        public DateTime LastUpdatedTimestamp { get; set; }

        public FileIngestionMetadataModel(string path, FileIngestionMetadata metadata)
        {
            Id = metadata.Id;
            Path = path;
            // Size64 is used only when it is positive; otherwise the 32-bit Size is used. For
            // example, Size64 = 0 and Size = 512 stores 512, while Size64 = 5,000,000,000 stores
            // that value whatever Size holds.
            Size = metadata.Size64 > 0 ? metadata.Size64 : metadata.Size;
            Created = metadata.Created;
            LastUpdatedTimestamp = metadata.LastUpdatedTimestamp;
            ServiceGroup = metadata.ServiceGroup;
            Workspace = metadata.Workspace;
            Properties = metadata.Properties;
            MetaDataRevision = metadata.MetaDataRevision;
        }

        public FileIngestionMetadata ToFileIngestionMetadata()
        {
            // The 32-bit Size is set to -1 when the stored size is outside the int range, and
            // Size64 always keeps the full value. For example, 3,000,000,000 exceeds
            // 2,147,483,647, so it gives Size = -1 and Size64 = 3,000,000,000.
            return new FileIngestionMetadata()
            {
                Id = Id,
                Size = Size >= Int32.MinValue && Size <= Int32.MaxValue ? (int)Size : -1,
                Created = Created,
                LastUpdatedTimestamp = LastUpdatedTimestamp,
                ServiceGroup = ServiceGroup,
                Workspace = Workspace,
                Properties = Properties,
                Size64 = Size,
                MetaDataRevision = MetaDataRevision 
            };
        }

        public Http.V1.FileMetadata ToFileMetadata(MessageBus.Auth.AuthResult authResult)
        {
            // ServiceGroup and Id are passed to the constructor along with authResult, and they
            // are also set again by the initializer. Size uses the same -1 rule as the message
            // form.
            return new Http.V1.FileMetadata(authResult, ServiceGroup, Id)
            {
                Created = Created,
                LastUpdatedTimestamp = LastUpdatedTimestamp,
                Path = Path,
                Id = Id,
                Properties = Properties,
                ServiceGroup = ServiceGroup,
                Size = Size >= Int32.MinValue && Size <= Int32.MaxValue ? (int)Size : -1,
                Size64 = Size,
                MetaDataRevision = MetaDataRevision,
                Workspace = Workspace
            };
        }
    }
}
