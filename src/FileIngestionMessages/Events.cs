/*
 * Three broadcast messages with the same shape: the Entity behind the event and the metadata of
 * the file it concerns. The two-argument constructor sets both together; the empty one leaves both
 * null.
 */
namespace NationalInstruments.Skyline.FileIngestion.FileIngestionMessages
{
    using NationalInstruments.Skyline.MessageBus;

    /// <summary>Announces a newly stored file.</summary>
    public class FileAvailableBroadcast : BroadcastMessage
    {
        public FileAvailableBroadcast()
        {
        }

        /// <summary>
        /// No routing source or request is passed, so the base BroadcastMessage is built with its
        /// parameterless constructor.
        /// </summary>
        public FileAvailableBroadcast(Entity entity, FileIngestionMetadata metadata)
        {
            Entity = entity;
            Metadata = metadata;
        }

        public Entity Entity { get; set; }

        public FileIngestionMetadata Metadata { get; set; }
    }

    /// <summary>Announces a deleted file.</summary>
    public class FileDeletedBroadcast : BroadcastMessage
    {
        public FileDeletedBroadcast()
        {
        }

        public FileDeletedBroadcast(Entity entity, FileIngestionMetadata metadata)
        {
            Entity = entity;
            Metadata = metadata;
        }

        public Entity Entity { get; set; }

        public FileIngestionMetadata Metadata { get; set; }
    }

    /// <summary>Announces changed file metadata.</summary>
    public class FileUpdatedBroadcast : BroadcastMessage
    {
        public FileUpdatedBroadcast()
        {
        }

        public FileUpdatedBroadcast(Entity entity, FileIngestionMetadata metadata)
        {
            Entity = entity;
            Metadata = metadata;
        }

        public Entity Entity { get; set; }

        public FileIngestionMetadata Metadata { get; set; }
    }
}
