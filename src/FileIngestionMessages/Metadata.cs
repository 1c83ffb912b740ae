namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    using System;
    using System.Collections.Generic;

    /// <summary>The user or service that caused a file event.</summary>
    public class Entity
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>The metadata of one stored file.</summary>
    public class FileIngestionMetadata
    {
        public string Id { get; set; }

        /// <summary>Legacy 32-bit size: -1 when the file is too big for an int.</summary>
        [Obsolete("Size is limited to 32 bits; use Size64.")]
        public int Size { get; set; }

        public long Size64 { get; set; }

        public DateTime Created { get; set; }

        public DateTime LastUpdatedTimestamp { get; set; }

        public string ServiceGroup { get; set; }

        public string Workspace { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public int MetaDataRevision { get; set; }
    }
}
