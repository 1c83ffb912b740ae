using System.Collections.Generic;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// This interface describes the expected interactions with our metadata store.
    /// </summary>
    public interface IMetadataStore
    {
        /// <summary>
        /// Stores the metadata for a file.
        /// </summary>
        /// <param name="metadataModel">Metadata to store.</param>
        /// <param name="entity">Entity that is submitting the request for csv recording purpose. If null (UploadFiles.csv file).</param>
        /// <returns>Error if the operation fails.</returns>
        Error StoreMetadata(FileIngestionMetadataModel metadataModel, Entity entity);

        /// <summary>
        /// Updates the metadata.
        /// </summary>
        /// <param name="metadataModel">Metadata to update to.</param>
        /// <param name="replaceExisting">If true, clears out all  properties/tags
        /// and replaces them with these specified properties.</param>
        /// <param name="properties">Properties dictionary that can only include data values as string.</param>
        /// <param name="expectedRevision">Revision we expect to replace - if the stored value does not match, the
        /// update is rejected. Null means accept any.</param>
        /// <param name="workspace">ID of workspace to update If null, keep old one.</param>
        /// <param name="entity">Entity that is submitting the request for csv recording purpose.</param>
        /// <returns>Can change to just Error, but for now updated metadata (can be null) and optional error.</returns>
        ResultTuple<FileIngestionMetadata> UpdateMetadataProperties(
            FileIngestionMetadataModel metadataModel, bool replaceExisting, Dictionary<string, string> properties, 
            int? expectedRevision, string workspace,
            Entity entity);

        /// <summary>
        /// Lists the metadata for multiple files.
        /// </summary>
        /// <param name="ids">List of file IDs.</param>
        /// <param name="serviceGroup">Service group ID for the file.</param>
        /// <param name="skip">Number of records to skip.</param>
        /// <param name="take">Maximum records to take.</param>
        /// <param name="orderBy">The field name to order by.</param>
        /// <param name="orderByDescending">Specifies the sort order.</param>
        /// <param name="resourceIds">List of workspace ids accessible by the current authenticated client (User or Enity).</param>
        /// <param name="totalCount">Returns the total number of metadata records for the given set of file Ids.</param>
        /// <returns>Returns the list of file metadata (paginated) for multiples files or an error.</returns>
        ResultTuple<ICollection<FileIngestionMetadataModel>> ListFiles(List<string> ids, string serviceGroup, int skip,
            int take, string orderBy, bool orderByDescending,
            IEnumerable<ResourceId> resourceIds, out long totalCount);

        /// <summary>
        /// Queries the metadata for multiple files.
        /// </summary>
        /// <param name="serviceGroup">Service group ID for the file.</param>
        /// <param name="skip">Number of records to skip.</param>
        /// <param name="take">Maximum records to take.</param>
        /// <param name="workspace">Workspace ID to query.</param>
        /// <param name="idsQuery">Ids query parameter.</param>
        /// <param name="createdQuery">Created query parameter.</param>
        /// <param name="sizeMinQuery">SizeMin query parameter.</param>
        /// <param name="sizeMaxQuery">SizeMax query parameter.</param>
        /// <param name="pathQuery">Path query parameter.</param>
        /// <param name="extensionQuery">Extension query parameter.</param>
        /// <param name="idQuery">Legacy Id query parameter.</param>
        /// <param name="propertiesQuery">Properties query parameter.</param>
        /// <param name="resourceIds">List of resource Ids accessible by the current authenticated client (User or Enity).</param>
        /// <param name="totalCount">Returns the total number of metadata records for the given query.</param>
        /// <returns>Returns the list of file metadata (paginated) for the query or an error.</returns>
        ResultTuple<ICollection<FileIngestionMetadataModel>> QueryFiles(string serviceGroup, int? skip, int? take,
            string workspace, IdsQuery idsQuery, DateQueryEntry createdQuery, IntQueryEntry sizeMinQuery,
            IntQueryEntry sizeMaxQuery, StringQueryEntry pathQuery, StringQueryEntry extensionQuery,
            StringQueryEntry idQuery, List<StringQueryEntry> propertiesQuery, IEnumerable<ResourceId> resourceIds,
            out long totalCount);

        /// <summary>
        /// Deletes the metadata.
        /// </summary>
        /// <param name="ids">Ids for which metadata is to be deleted.</param>
        /// <returns>Error for the failed operation or null for success.</returns>
        Error DeleteMetadata(IEnumerable<string> ids);
    }
}
