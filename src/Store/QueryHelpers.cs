/*
 * Turns the query entries of an incoming file query into MongoDB filter definitions over
 * FileIngestionMetadataModel. Most generators share one contract: the out error starts as null, a
 * valid entry returns a filter, and a null value or unsupported operator sets error and returns
 * null, so callers must check error before using the filter. GenerateAuthQuery instead throws on
 * bad input and wraps its filter in a ResultTuple. The caller combines the separate filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// Contains helper methods to generate Mongo queries from the query entries in the DTO models.
    /// </summary>
    internal static class QueryHelpers
    {
        /// <summary>
        /// Maps each comparison operator to a sign test on Created.CompareTo(Value); for example,
        /// GreaterThan keeps documents whose Created is later than the requested value.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GenerateCreatedQuery(DateQueryEntry createdQuery, out Error error)
        {
            error = null;
            // Operators that make no sense for dates, such as Contains, fall to the default
            // branch.
            switch (createdQuery.Operation)
            {
                case QueryOperator.Equal:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Created.CompareTo(createdQuery.Value) == 0);
                case QueryOperator.NotEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Created.CompareTo(createdQuery.Value) != 0);
                case QueryOperator.GreaterThan:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Created.CompareTo(createdQuery.Value) > 0);
                case QueryOperator.LessThan:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Created.CompareTo(createdQuery.Value) < 0);
                case QueryOperator.GreaterThanOrEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Created.CompareTo(createdQuery.Value) >= 0);
                case QueryOperator.LessThanOrEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Created.CompareTo(createdQuery.Value) <= 0);
                default:
                    // The operator name goes into the error so the response shows which operator
                    // was rejected.
                    error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, createdQuery.Operation.ToString());
                    break;
            }
            return null;
        }

        /// <summary>
        /// Builds a comparison filter on Size, using the same operator mapping as the date filter.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GenerateSizeMinQuery(IntQueryEntry sizeMinQuery, out Error error)
        {
            error = null;
            // Value64 wins only when positive; if it is zero or negative the 32-bit Value is used.
            // For example, Value64 = 0 and Value = 100 gives a bound of 100, while Value64 =
            // 5000000000 ignores Value.
            long value = (sizeMinQuery.Value64 > 0 ? sizeMinQuery.Value64 : sizeMinQuery.Value);
            switch (sizeMinQuery.Operation)
            {
                case QueryOperator.Equal:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) == 0);
                case QueryOperator.NotEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) != 0);
                case QueryOperator.GreaterThan:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) > 0);
                case QueryOperator.LessThan:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) < 0);
                case QueryOperator.GreaterThanOrEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) >= 0);
                case QueryOperator.LessThanOrEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) <= 0);
                default:
                    error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, sizeMinQuery.Operation.ToString());
                    break;
            }
            return null;
        }

        /// <summary>
        /// Builds the same Size comparison for the upper-bound entry; the operator, not the method,
        /// decides the direction of the comparison.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GenerateSizeMaxQuery(IntQueryEntry sizeMaxQuery, out Error error)
        {
            error = null;
            // As with the minimum bound, a non-positive Value64 falls back to Value.
            var value = (sizeMaxQuery.Value64 > 0 ? sizeMaxQuery.Value64 : sizeMaxQuery.Value);
            switch (sizeMaxQuery.Operation)
            {
                case QueryOperator.Equal:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) == 0);
                case QueryOperator.NotEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) != 0);
                case QueryOperator.GreaterThan:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) > 0);
                case QueryOperator.LessThan:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) < 0);
                case QueryOperator.GreaterThanOrEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) >= 0);
                case QueryOperator.LessThanOrEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Size.CompareTo(value) <= 0);
                default:
                    error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, sizeMaxQuery.Operation.ToString());
                    break;
            }
            return null;
        }

        /// <summary>
        /// Unlike the other generators, this one throws instead of reporting through an Error, so
        /// callers must make sure at least one resource id is present.
        /// </summary>
        internal static ResultTuple<FilterDefinition<FileIngestionMetadataModel>> GenerateAuthQuery(IEnumerable<ResourceId> resourceIds)
        {
            if ((resourceIds == null) || (!resourceIds.Any()))
            {
                throw new ArgumentException("must not be null or empty", nameof(resourceIds));
            }

            // The selectors tell AuthQuery which fields hold the file name property and the
            // workspace of each document.
            var authQuery = Builders<FileIngestionMetadataModel>.Filter.AuthQuery(
                resourceIds,
                q => q.Properties[FileIngestionService.FileNameProperty],
                q => q.Workspace);

            return new ResultTuple<FilterDefinition<FileIngestionMetadataModel>>(authQuery);
        }

        /// <summary>
        /// Filters on Path using exact comparison or substring matching; a null value is rejected
        /// before any filter is built.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GeneratePathQuery(StringQueryEntry pathQuery, out Error error)
        {
            error = null;
            if (pathQuery.Value == null)
            {
                error = new Error(ErrorCodes.FileIngestionQueryEntryValueCannotBeNull);
                return null;
            }

            // Only the equality and substring operators are supported for paths; ordering
            // operators such as GreaterThan are reported as unsupported.
            switch (pathQuery.Operation)
            {
                case QueryOperator.Equal:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Path == pathQuery.Value);
                case QueryOperator.NotEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Path != pathQuery.Value);
                case QueryOperator.Contains:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Path.Contains(pathQuery.Value));
                case QueryOperator.DoesNotContain:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => !q.Path.Contains(pathQuery.Value));
                default:
                    error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, pathQuery.Operation.ToString());
                    break;
            }
            return null;
        }

        /// <summary>
        /// Matches documents by a single id given as a string.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GenerateIdQuery(StringQueryEntry idQuery, out Error error)
        {
            error = null;
            if (idQuery.Value == null)
            {
                error = new Error(ErrorCodes.FileIngestionQueryEntryValueCannotBeNull);
                return null;
            }

            // Only a string that parses as an ObjectId goes into the list. An invalid id leaves
            // the list empty, so Equal then matches no documents and NotEqual matches all of them,
            // and no error is raised.
            var validIds = new List<string>();
            if (ObjectId.TryParse(idQuery.Value, out _))
            {
                validIds.Add(idQuery.Value);
            }

            // Only Equal and NotEqual are meaningful for ids.
            switch (idQuery.Operation)
            {
                case QueryOperator.Equal:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => validIds.Contains(q.Id));
                case QueryOperator.NotEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => !validIds.Contains(q.Id));
                default:
                    error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, idQuery.Operation.ToString());
                    break;
            }
            return null;
        }

        /// <summary>
        /// Works like the single-id filter but over a list, with its own operation enum.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GenerateIdsQuery(IdsQuery idsQuery, out Error error)
        {
            error = null;
            if (idsQuery.Ids == null)
            {
                error = new Error(ErrorCodes.FileIngestionQueryEntryValueCannotBeNull);
                return null;
            }

            // Ids that do not parse as ObjectIds are dropped without an error. For example,
            // ["5f1d7a1c2b3e4f5a6b7c8d9e", "abc"] keeps only the first entry; if none parse, Equal
            // matches nothing.
            var validIds = idsQuery.Ids.Where(id => ObjectId.TryParse(id, out _)).ToList();

            switch (idsQuery.Operation)
            {
                case IdsQuery.OperationEnum.Equal:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => validIds.Contains(q.Id));
                case IdsQuery.OperationEnum.NotEqual:
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => !validIds.Contains(q.Id));
                default:
                    error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, idsQuery.Operation.ToString());
                    break;
            }
            return null;
        }

        /// <summary>
        /// Matches files by the ending of their file name property, without regard to case.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GenerateExtensionQuery(StringQueryEntry extensionQuery, out Error error)
        {
            error = null;
            if (extensionQuery.Value == null)
            {
                error = new Error(ErrorCodes.FileIngestionQueryEntryValueCannotBeNull);
                return null;
            }

            // Accepts the extension with or without the dot, so "pdf" and ".pdf" both become
            // ".pdf" before upper-casing.
            if (!extensionQuery.Value.StartsWith(".", StringComparison.Ordinal))
            {
                extensionQuery.Value = "." + extensionQuery.Value;
            }
            // This step and the one before change the caller's entry in place, so the caller sees
            // ".PDF" afterwards. A second call leaves the value unchanged because it already
            // starts with a dot and is upper case.
            extensionQuery.Value = extensionQuery.Value.ToUpperInvariant();

            switch (extensionQuery.Operation)
            {
                case QueryOperator.Equal:
                    // Both sides are upper-cased, so ".PDF" matches a file named "Report.pdf".
                    // Documents without a file name property never match.
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Properties.ContainsKey(FileIngestionService.FileNameProperty) && q.Properties[FileIngestionService.FileNameProperty].ToUpperInvariant().EndsWith(extensionQuery.Value));
                case QueryOperator.NotEqual:
                    // NotEqual also requires the file name property, so documents that lack it are
                    // excluded from both results.
                    return Builders<FileIngestionMetadataModel>.Filter.Where(q => q.Properties.ContainsKey(FileIngestionService.FileNameProperty) && !q.Properties[FileIngestionService.FileNameProperty].ToUpperInvariant().EndsWith(extensionQuery.Value));
                default:
                    error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, extensionQuery.Operation.ToString());
                    break;
            }
            return null;
        }

        /// <summary>
        /// Builds one filter per property entry and joins them with AND, so a document must satisfy
        /// every entry.
        /// </summary>
        internal static FilterDefinition<FileIngestionMetadataModel> GeneratePropertiesQuery(List<StringQueryEntry> propertiesQuery, out Error error)
        {
            error = null;
            // Stays null if the list is empty; the method then returns null with a null error,
            // which means no property filter, not a failure.
            FilterDefinition<FileIngestionMetadataModel> combinedPropertiesFilter = null;
            // Entries are checked in order, and the first invalid one ends the loop with an error.
            // Any filters already built are discarded.
            foreach (var propertyQuery in propertiesQuery)
            {
                // A key is needed to index into Properties, so an empty key is rejected as well as
                // a null one.
                if (String.IsNullOrEmpty(propertyQuery.Key))
                {
                    error = new Error(ErrorCodes.FileIngestionQueryEntryKeyCannotBeNullOrEmpty);
                    return null;
                }

                if (propertyQuery.Value == null)
                {
                    error = new Error(ErrorCodes.FileIngestionQueryEntryValueCannotBeNull);
                    return null;
                }

                // Each operator indexes Properties by the entry's key and compares with its value;
                // Contains matches a substring of the stored value.
                FilterDefinition<FileIngestionMetadataModel> propertyQueryFilter = null;
                switch (propertyQuery.Operation)
                {
                    case QueryOperator.Equal:
                        propertyQueryFilter = Builders<FileIngestionMetadataModel>.Filter.Where(m => m.Properties[propertyQuery.Key] == propertyQuery.Value);
                        break;
                    case QueryOperator.NotEqual:
                        propertyQueryFilter = Builders<FileIngestionMetadataModel>.Filter.Where(m => m.Properties[propertyQuery.Key] != propertyQuery.Value);
                        break;
                    case QueryOperator.Contains:
                        propertyQueryFilter = Builders<FileIngestionMetadataModel>.Filter.Where(m => m.Properties[propertyQuery.Key].Contains(propertyQuery.Value));
                        break;
                    case QueryOperator.DoesNotContain:
                        propertyQueryFilter = Builders<FileIngestionMetadataModel>.Filter.Where(m => !m.Properties[propertyQuery.Key].Contains(propertyQuery.Value));
                        break;
                    // Returns at once rather than breaking, so an unsupported operator never
                    // reaches the combining step with a null filter.
                    default:
                        error = new Error(ErrorCodes.FileIngestionUnsupportedQueryOperator, propertyQuery.Operation.ToString());
                        return null;
                }

                // The first entry's filter is used as it is, and each later one is joined with &.
                // For example, entries A and B produce A & B.
                combinedPropertiesFilter = combinedPropertiesFilter == null ? propertyQueryFilter : combinedPropertiesFilter & propertyQueryFilter;
            }
            // The result is null only when the list had no entries.
            return combinedPropertiesFilter;
        }
    }
}
