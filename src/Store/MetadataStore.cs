/*
 * Reads and writes file-ingestion metadata records in a MongoDB collection by turning request
 * parameters into driver filter, sort and update definitions. The two read paths, ListFiles and
 * QueryFiles, AND together a service-group filter, optional field filters and an authorization
 * filter built from the caller's resource ids. Each then sorts by creation time, counts all
 * matches and returns one page chosen by skip and take. StoreMetadata inserts a record, and
 * UpdateMetadataProperties changes one atomically with an optional revision check. Both send an
 * audit event through the AMQP communicator only after the database call succeeds, while
 * DeleteMetadata removes records by id. Most failures come back as Error values, and a null Error
 * means success.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.Amqp;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// Holds no per-request state. Every method builds its own filter, sort or update from its
    /// arguments, and the readonly fields hold only the collection, the AMQP communicator, the
    /// logger and a trace point.
    /// </summary>
    public class MetadataStore : IMetadataStore
    {
        /// <summary>
        /// Used only to send audit events: after a successful insert in StoreMetadata and after a
        /// successful update in UpdateMetadataProperties. Deletes send none.
        /// </summary>
        private readonly IAmqpServiceCommunicator _amqpServiceCommunicator;
        private readonly IMongoCollection<FileIngestionMetadataModel> _fileIngestionCollection;
        private readonly ITraceLogger _traceLogger;
        /// <summary>
        /// Created once in the constructor from the logger and passed to every Log call in
        /// QueryFiles, so those messages share one trace point.
        /// </summary>
        private readonly TracePoint _metadataStoreTracePoint;

        /// <summary>
        /// English collation at primary strength, which compares strings ignoring case and accents.
        /// It is shared by all instances and attached only to QueryFiles runs that include a
        /// properties filter.
        /// </summary>
        private static readonly Collation DefaultPropertyQueryCollation = new Collation("en", strength: CollationStrength.Primary);

        public MetadataStore(
            IAmqpServiceCommunicator amqpServiceCommunicator,
            IMongoCollection<FileIngestionMetadataModel> fileIngestionCollection,
            ITraceLogger traceLogger)
        {
            _amqpServiceCommunicator = amqpServiceCommunicator;
            _fileIngestionCollection = fileIngestionCollection;
            _traceLogger = traceLogger;
            _metadataStoreTracePoint = _traceLogger.MakeTracePoint("MetadataStore");
        }

        /// <summary>
        /// Returns one page of records in a service group, optionally limited to given ids and
        /// always limited by the authorization filter. totalCount receives the number of all
        /// matches before paging, or 0 on any error.
        /// </summary>
        public ResultTuple<ICollection<FileIngestionMetadataModel>> ListFiles(
            List<string> ids,
            string serviceGroup,
            int skip,
            int take,
            string orderBy,
            bool orderByDescending,
            IEnumerable<ResourceId> resourceIds,
            out long totalCount)
        {
            // Zero or a negative take means no explicit limit, so the page size falls back to
            // 10000. A positive take is used as given, with no upper clamp, unlike QueryFiles.
            if (take <= 0)
            {
                take = 10000; //hard limit
            }

            // The default service group also owns records whose ServiceGroup is null or empty, so
            // for that group the filter accepts those too. Any other group name must match
            // exactly, compared ordinally.
            var find = serviceGroup.Equals(SkylineEnvironmentConstants.DefaultServiceGroupName, StringComparison.Ordinal) ?
                Builders<FileIngestionMetadataModel>.Filter
                    .Where(r => string.IsNullOrEmpty(r.ServiceGroup) || serviceGroup == r.ServiceGroup) :
                Builders<FileIngestionMetadataModel>.Filter
                    .Where(r => serviceGroup == r.ServiceGroup);

            // A null ids list means no id restriction. An empty list still adds an In filter with
            // no values, which matches nothing.
            if (ids != null)
            {
                var idQueryValues = new List<BsonObjectId>();
                foreach (var idStr in ids)
                {
                    // Ids are stored as ObjectIds under _id, so each string must parse. The first
                    // one that does not parse aborts the request with that string in the error,
                    // and no query runs.
                    if (ObjectId.TryParse(idStr, out ObjectId oid))
                    {
                        idQueryValues.Add(new BsonObjectId(oid));
                    }
                    else
                    {
                        // totalCount is an out parameter and must be assigned on every return
                        // path.
                        totalCount = 0;
                        return new ResultTuple<ICollection<FileIngestionMetadataModel>>(
                            new Error(
                                ErrorCodes.FileIngestionInvalidIdFormat,
                                idStr));
                    }
                }

                // Keeps only records whose _id is one of the parsed ids, ANDed with the
                // service-group filter.
                find &= Builders<FileIngestionMetadataModel>.Filter
                        .In("_id", idQueryValues);
            }

            // The authorization filter comes from the caller's resource ids. If it cannot be
            // built, the listing fails with that error instead of running without it.
            var authQueryResult = QueryHelpers.GenerateAuthQuery(resourceIds);
            if (authQueryResult.HasError)
            {
                totalCount = 0;
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(authQueryResult.Error);
            }
            // Authorization is ANDed in last, so it narrows every other condition rather than
            // widening any of them.
            find = (find == null) ? authQueryResult.Result : find & authQueryResult.Result;

            SortDefinition<FileIngestionMetadataModel> sort = null;
            if (!string.IsNullOrEmpty(orderBy))
            {
                // Callers may say id, which is mapped to Mongo's _id field name. Any other orderBy
                // value is passed through as a raw field name.
                if (orderBy.EqualsIgnoringCase("id"))
                {
                    orderBy = "_id";
                }
                sort = orderByDescending
                    ? Builders<FileIngestionMetadataModel>.Sort.Descending(orderBy)
                    : Builders<FileIngestionMetadataModel>.Sort.Ascending(orderBy);
                // Unless the primary key is already created, Created descending is added as a
                // secondary key, so records that tie on the chosen field come newest first. For
                // example, orderBy name ascending sorts by name, then by Created descending.
                if (!orderBy.EqualsIgnoringCase("created"))
                {
                    sort = sort.Descending(model => model.Created); //for backwards compatibility
                }
            }
            else
            {
                sort = Builders<FileIngestionMetadataModel>.Sort.Descending(model => model.Created); //default for backwards compatibility
            }

            try
            {
                // Find and Sort only build the cursor definition. The database is queried by
                // CountDocuments and again by ToList.
                var data = _fileIngestionCollection.Find(find)
                                                   .Sort(sort);
                // Counted before Skip and Limit, so totalCount is the number of all matching
                // records, not the page size. With 25 matches, skip 20 and take 10, totalCount is
                // 25 and 5 records come back.
                totalCount = data.CountDocuments();
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(data.Skip(skip)
                                                                                    .Limit(take)
                                                                                    .ToList());
            }
            catch (FormatException e)
            {
                // The BSON serializer throws FormatException when a stored document cannot be read
                // into the model. That case is reported as a malformed entry instead of being
                // thrown to the caller.
                _traceLogger.Error("Malformed database entry: {0}", e);
                totalCount = 0;
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(new Error(ErrorCodes.FileIngestionMalformedDatabaseEntry));
            }
        }

        /// <summary>
        /// Query for metadata models
        /// </summary>
        /// <param name="serviceGroup">Service group to query within</param>
        /// <param name="skip">Skip parameter</param>
        /// <param name="take">Take parameter</param>
        /// <param name="workspace">Workspace value to filter by</param>
        /// <param name="idsQuery">Query for multiple ids</param>
        /// <param name="createdQuery">Created time query param</param>
        /// <param name="sizeMinQuery">Size parameter to get only files larger than a certain size</param>
        /// <param name="sizeMaxQuery">Size parameter to get only files smaller than a certain size</param>
        /// <param name="pathQuery">Path string to filter by path</param>
        /// <param name="extensionQuery">Extension string to filter by file extensions</param>
        /// <param name="idQuery">Only return files whose id starts with the param</param>
        /// <param name="propertiesQuery"> Only return files who have properties matching the given key value pairs</param>
        /// <param name="resourceIds">List of ResourceId entities to authorize against</param>
        /// <param name="totalCount">Total number of elements matching the query</param>
        /// <returns>Result tuple with ICollection of <see cref="FileIngestionMetadataModel">metadata models</see> or an error</returns>
        public ResultTuple<ICollection<FileIngestionMetadataModel>> QueryFiles(
            string serviceGroup,
            int? skip,
            int? take,
            string workspace,
            IdsQuery idsQuery,
            DateQueryEntry createdQuery,
            IntQueryEntry sizeMinQuery,
            IntQueryEntry sizeMaxQuery,
            StringQueryEntry pathQuery,
            StringQueryEntry extensionQuery,
            StringQueryEntry idQuery,
            List<StringQueryEntry> propertiesQuery,
            IEnumerable<ResourceId> resourceIds,
            out long totalCount)
        {
            // Logs every input, serialized to JSON, before any validation, so rejected requests
            // are traced as well.
            _traceLogger.Log(_metadataStoreTracePoint, $"Query -- " +
                $"serviceGroup: {serviceGroup}, " +
                $"skip: {skip}, " +
                $"take: {take}, " +
                $"idsQuery: {JsonConvert.SerializeObject(idsQuery)}, " +
                $"createdQuery: {JsonConvert.SerializeObject(createdQuery)}, " +
                $"sizeMinQuery: {JsonConvert.SerializeObject(sizeMinQuery)}, " +
                $"sizeMaxQuery: {JsonConvert.SerializeObject(sizeMaxQuery)}, " +
                $"pathQuery: {JsonConvert.SerializeObject(pathQuery)}, " +
                $"extensionQuery: {JsonConvert.SerializeObject(extensionQuery)}, " +
                $"idQuery: {JsonConvert.SerializeObject(idQuery)}, " +
                $"propertiesQuery: {JsonConvert.SerializeObject(propertiesQuery)}, " +
                $"resourceIds: {JsonConvert.SerializeObject(resourceIds)}");

            // Starts empty and is ANDed with each filter that applies. The authorization filter
            // added last makes sure it is non-null before it is rendered and used.
            FilterDefinition<FileIngestionMetadataModel> find = null;

            // Unlike ListFiles, a null service group is allowed here and means records from every
            // group.
            if (serviceGroup != null)
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying ServiceGroup filter.");
                var query = SkylineEnvironmentConstants.DefaultServiceGroupName.Equals(serviceGroup, StringComparison.Ordinal) ?
                    Builders<FileIngestionMetadataModel>.Filter
                        .Where(r => string.IsNullOrEmpty(r.ServiceGroup) || serviceGroup == r.ServiceGroup) :
                    Builders<FileIngestionMetadataModel>.Filter
                        .Where(r => serviceGroup == r.ServiceGroup);

                find = (find == null) ? query : find & query;
            }

            // Set before the first early return so that the out parameter holds 0 on every error
            // path below.
            totalCount = 0;
            // Records whether the properties filter was added, which decides below whether the
            // case-insensitive collation is used.
            bool hasPropertiesQuery = false;

            // Each optional filter below follows one pattern. A null argument skips it; otherwise
            // the helper either builds the filter or reports an error, and an error returns at
            // once without querying.
            if (createdQuery != null)
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying CreatedAt filter.");
                var query = QueryHelpers.GenerateCreatedQuery(createdQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
            }

            if (sizeMinQuery != null)
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying SizeMin filter.");
                var query = QueryHelpers.GenerateSizeMinQuery(sizeMinQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
            }

            if (sizeMaxQuery != null)
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying SizeMax filter.");
                var query = QueryHelpers.GenerateSizeMaxQuery(sizeMaxQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
            }

            if (pathQuery != null)
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying Path filter.");
                var query = QueryHelpers.GeneratePathQuery(pathQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
            }

            if (extensionQuery != null)
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying Extension filter.");
                var query = QueryHelpers.GenerateExtensionQuery(extensionQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
            }

            if (idQuery != null)
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying Id filter.");
                var query = QueryHelpers.GenerateIdQuery(idQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
            }

            // A null or empty Ids list is treated as no ids filter, so it widens the result rather
            // than emptying it.
            if (idsQuery != null && idsQuery.Ids != null && idsQuery.Ids.Any())
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying Ids filter.");
                var query = QueryHelpers.GenerateIdsQuery(idsQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
            }

            // Empty or * means any workspace. Otherwise the value is a comma-separated list, and a
            // record matches if its Workspace equals any entry; for example, a,b keeps records in
            // workspace a or b.
            if (!string.IsNullOrEmpty(workspace) && !workspace.Equals("*"))
            {
                var workspaces = workspace.Split(",");
                var query = Builders<FileIngestionMetadataModel>.Filter
                                                                .Where(q => workspaces.Contains(q.Workspace));
                find = (find == null) ? query : find & query;
            }

            // An empty properties list adds no filter, and the collation flag stays false.
            if (propertiesQuery != null && propertiesQuery.Any())
            {
                _traceLogger.Log(_metadataStoreTracePoint, "Applying Properties filter.");
                var query = QueryHelpers.GeneratePropertiesQuery(propertiesQuery, out var error);
                if (error != null)
                {
                    return new ResultTuple<ICollection<FileIngestionMetadataModel>>(error);
                }

                find = (find == null) ? query : find & query;
                hasPropertiesQuery = true;
            }

            // Built from the resource ids and always applied last. Unlike ListFiles, a failure
            // here is also written to the error log.
            var authQueryResult = QueryHelpers.GenerateAuthQuery(resourceIds);
            if (authQueryResult.HasError)
            {
                _traceLogger.Error(authQueryResult.Error);
                totalCount = 0;
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(authQueryResult.Error);
            }

            _traceLogger.Log(_metadataStoreTracePoint, "Applying Auth filter.");
            find = (find == null) ? authQueryResult.Result : find & authQueryResult.Result;

            // A null skip starts at the first record, and a negative skip is rejected. This check
            // comes after all filters are built, so filter errors are reported first.
            skip ??= 0;
            if (skip < 0)
            {
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(new Error(ErrorCodes.FileIngestionValueCannotBeNegative));
            }

            // Take is clamped to the range 1 to 1000. Null, 0 or a negative value becomes 1000, and
            // 5000 becomes 1000, so a page never holds more than 1000 matches.
            take = take ?? 1000;
            take = take > 1000 ? 1000 : take;
            take = take <= 0 ? 1000 : take;

            try
            {
                // Always newest first. QueryFiles takes no orderBy, unlike ListFiles.
                var sort = Builders<FileIngestionMetadataModel>.Sort
                                                               .Descending(model => model.Created); //default for backwards compatibility

                // The collation is set on the whole Find only when a properties filter exists. In
                // that case it also governs every other string comparison in the same query;
                // otherwise no collation is set.
                var findOptions = hasPropertiesQuery ? new FindOptions
                {
                    Collation = DefaultPropertyQueryCollation
                } : new FindOptions();

                // Rendering with the registered serializer turns the filter into the BSON sent to
                // the database, so the log shows the exact query, including the authorization
                // part.
                var serializerRegistry = BsonSerializer.SerializerRegistry;
                var serializer = serializerRegistry.GetSerializer<FileIngestionMetadataModel>();
                _traceLogger.Log(_metadataStoreTracePoint, $"Database filter: {find.Render(serializer, serializerRegistry)}");

                var data = _fileIngestionCollection.Find(find, findOptions)
                                                   .Sort(sort);
                // As in ListFiles, this counts all matches before paging, so it can exceed the
                // 1000-record page cap.
                totalCount = data.CountDocuments();
                var res = data.Skip(skip)
                              .Limit(take)
                              .ToList();

                _traceLogger.Log(_metadataStoreTracePoint, $"Query returned {totalCount} results.");

                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(res);
            }
            catch (FormatException e)
            {
                _traceLogger.Error("Malformed database entry: {0}", e);
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(new Error(ErrorCodes.FileIngestionMalformedDatabaseEntry));
            }
        }

        /// <summary>
        /// Inserts one new record, and a null return means success. Any exception from the insert
        /// is logged and returned with its message under the malformed-entry code, and in that case
        /// no audit event is sent.
        /// </summary>
        public Error StoreMetadata(FileIngestionMetadataModel metadataModel, Entity entity)
        {
            try
            {
                _fileIngestionCollection.InsertOne(metadataModel);
            }
            catch (Exception e)
            {
                _traceLogger.Error("Error inserting metadata in the database: {0}", e);
                return new Error(ErrorCodes.FileIngestionMalformedDatabaseEntry, e.Message);
            }

            //notify audit
            _amqpServiceCommunicator.NotifyEventOccurred(entity, metadataModel.ToFileIngestionMetadata(),
                FileIngestionService.AuditMessageFileIngestionSubTypes.Added);

            return null;
        }

        /// <summary>
        /// Updates the metadata properties for the asset
        /// </summary>
        /// <param name="metadataModel">alidated metadata model with the updated properties. Guaranteed to not be null.</param>
        /// <param name="replaceExisting">true to first reset the properties of the metadata to empty before adding the new properties</param>
        /// <param name="properties">properties to update in the metadata</param> 
        /// <param name="expectedRevision">expected revision of the metadata to update. valid values are natural numbers, 0 is acceptable to ignore revision number. pass null to always perform update without any checks</param>
        /// <param name="workspace">updated workspace to set on the asset</param>
        /// <param name="entity">Entity that is updating the metadata</param>
        /// <returns>metadata object updated</returns>
        public ResultTuple<FileIngestionMetadata> UpdateMetadataProperties(FileIngestionMetadataModel metadataModel, bool replaceExisting, Dictionary<string, string> properties, int? expectedRevision, string workspace, Entity entity)
        {
            // The record is looked up by its id. With an expectedRevision other than 0, the filter
            // also becomes a compare-and-swap on the revision.
            FilterDefinition<FileIngestionMetadataModel> filter
                = Builders<FileIngestionMetadataModel>.Filter
                                                      .Where(r =>
                                                             r.Id == metadataModel.Id);

            // Every update increments MetaDataRevision by 1 and stamps LastUpdatedTimestamp with
            // UTC now, even one that changes no property, so a stored revision 3 becomes 4.
            var updates = new List<UpdateDefinition<FileIngestionMetadataModel>>();
            updates.Add(Builders<FileIngestionMetadataModel>.Update
                                                            .Inc(r => r.MetaDataRevision, 1));
            updates.Add(Builders<FileIngestionMetadataModel>.Update
                                                            .Set(r => r.LastUpdatedTimestamp, DateTime.UtcNow));

            if (replaceExisting)
            {
                // A full replace would drop the file name, so if the caller's dictionary lacks it,
                // the value from the in-memory metadataModel is copied in. This writes into the
                // dictionary the caller passed.
                if (!properties.ContainsKey(FileIngestionService.FileNameProperty) && metadataModel.Properties.TryGetValue(FileIngestionService.FileNameProperty, out string value))
                {
                    properties[FileIngestionService.FileNameProperty] = value;
                }
                // Replacing sets the whole properties field: stored {a:1, b:2} with {b:3} becomes
                // {b:3}, plus the file name if the model had one.
                updates.Add(Builders<FileIngestionMetadataModel>.Update
                                                                .Set(r => r.Properties, properties));
            }
            else
            {
                // Merging sets each key separately by dotted path and leaves keys not named
                // untouched, so stored {a:1, b:2} with {b:3} becomes {a:1, b:3}. A null dictionary
                // adds only the revision and timestamp changes.
                if (properties != null)
                {
                    foreach (var kvp in properties)
                    {
                        // Each key goes through EncodeKeyForMongo before it becomes part of the
                        // field path under properties.
                        var fieldName = $"properties.{kvp.Key.EncodeKeyForMongo()}";
                        updates.Add(Builders<FileIngestionMetadataModel>.Update.Set(fieldName, kvp.Value));
                    }
                }
            }

            // A null or empty workspace leaves the stored workspace unchanged.
            if (!string.IsNullOrEmpty(workspace))
            {
                updates.Add(Builders<FileIngestionMetadataModel>.Update.Set(r => r.Workspace, workspace));
            }

            // A null or 0 expectedRevision skips the check entirely. Any other value must equal the
            // stored revision exactly for the update to happen.
            var checkRevision = expectedRevision != null && expectedRevision != 0;
            if (checkRevision)
            {
                // For example, an expectedRevision of 3 matches only while the stored revision is
                // 3. If a concurrent writer has already moved it to 4, this update matches
                // nothing.
                filter &= Builders<FileIngestionMetadataModel>.Filter.Where(r => r.MetaDataRevision == expectedRevision);
            }

            // Will be null only if filter wasn't satisfied, or if nothing happened.
            FileIngestionMetadataModel updatedMetadataModel = null;
            try
            {
                // Combine merges the increment, timestamp, property and workspace changes into one
                // update definition. FindOneAndUpdate then applies it to a single document as one
                // atomic operation.
                var updateDefinition = Builders<FileIngestionMetadataModel>.Update.Combine(updates);
                // ReturnDocument.After returns the document as it is after the update, so the
                // result carries the new revision and timestamp.
                updatedMetadataModel = _fileIngestionCollection.FindOneAndUpdate(filter, updateDefinition, new FindOneAndUpdateOptions<FileIngestionMetadataModel>
                {
                    ReturnDocument = ReturnDocument.After
                });

                // Null means no document matched. With a revision to check, this is reported as a
                // revision mismatch, even though a missing id would also end up here.
                if (updatedMetadataModel == null)
                {
                    if (checkRevision)
                    {
                        return new ResultTuple<FileIngestionMetadata>(new Error(ErrorCodes.FileIngestionMetadataRevisionMismatch, expectedRevision.ToString()));
                    }
                    else
                    {
                        return new ResultTuple<FileIngestionMetadata>(new Error(ErrorCodes.FileIngestionErrorUpdatingMetadata, metadataModel.Id));
                    }
                }
            }
            catch (Exception e) when (e is MongoException || e is TimeoutException)
            {
                // Only Mongo and timeout exceptions are mapped to an update error. Any other
                // exception propagates to the caller.
                return new ResultTuple<FileIngestionMetadata>(new Error(ErrorCodes.FileIngestionErrorUpdatingMetadata, metadataModel.Id));
            }

            // The audit event and the returned value are both built from the document read back
            // from the database, not from the input model.
            var updatedFileIngestionMetadata = updatedMetadataModel.ToFileIngestionMetadata();

            //notify audit
            _amqpServiceCommunicator.NotifyEventOccurred(entity, updatedFileIngestionMetadata,
                FileIngestionService.AuditMessageFileIngestionSubTypes.MetadataModified);

            return new ResultTuple<FileIngestionMetadata>(updatedFileIngestionMetadata);
        }

        /// <summary>
        /// Deletes the records with the given ids in one DeleteMany. All ids are parsed first, so a
        /// single invalid id rejects the whole request before anything is deleted.
        /// </summary>
        public Error DeleteMetadata(IEnumerable<string> ids)
        {
            var idQueryValues = new List<BsonObjectId>();
            foreach (var idStr in ids)
            {
                if (ObjectId.TryParse(idStr, out ObjectId oid))
                {
                    idQueryValues.Add(new BsonObjectId(oid));
                }
                else
                {
                    return new Error(
                        ErrorCodes.FileIngestionInvalidIdFormat,
                        idStr);
                }
            }

            // An empty ids sequence yields an In filter with no values, which deletes nothing and
            // returns success.
            FilterDefinition<FileIngestionMetadataModel> filter
                    = Builders<FileIngestionMetadataModel>.Filter
                                                          .In("_id", idQueryValues);

            try
            {
                var deleteResult = _fileIngestionCollection.DeleteMany(filter);
                // Fewer deletions than ids, for example when some records no longer exist, are
                // only logged, and the method still reports success.
                if (deleteResult.DeletedCount != ids.Count())
                {
                    _traceLogger.Error("Not all specified file ids in the request were deleted.");
                }
            }
            catch (Exception e)
            {
                // Any exception from the delete is logged and returned under the malformed-entry
                // code, without the exception message.
                _traceLogger.Error("Error while deleting file metadata from the database.", e);
                return new Error(ErrorCodes.FileIngestionMalformedDatabaseEntry);
            }

            // Null means success, including the partial-deletion case above.
            return null;
        }
    }
}
