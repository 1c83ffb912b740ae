/*
 * Checks that query entries built from the HTTP query models reach the right MongoDB operators. It
 * renders the filters QueryHelpers builds and reads the operator out of the rendered document.
 * Each test converts an HTTP query object to its store entry, builds the filter, asserts that no
 * error came back, and looks up the field the filter targets.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.FileIngestion.Store;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// The HTTP query operators reach the Mongo filters they name, though the HTTP side and the
    /// store spell some operators differently.
    /// </summary>
    public class QueryRuleTests
    {
        /// <summary>
        /// Renders with the serializer registered for the model, so field names and values appear
        /// as the driver would send them to the server.
        /// </summary>
        private static BsonDocument Render(FilterDefinition<FileIngestionMetadataModel> filter)
        {
            return filter.Render(BsonSerializer.LookupSerializer<FileIngestionMetadataModel>(), BsonSerializer.SerializerRegistry);
        }

        [Theory]
        [InlineData(DateQuery.OperationEnum.Equal, "$eq")]
        [InlineData(DateQuery.OperationEnum.NotEqual, "$ne")]
        [InlineData(DateQuery.OperationEnum.GreaterThan, "$gt")]
        [InlineData(DateQuery.OperationEnum.GreaterThanOrEqual, "$gte")]
        [InlineData(DateQuery.OperationEnum.LessThan, "$lt")]
        [InlineData(DateQuery.OperationEnum.LessThanOrEqual, "$lte")]
        public void CreatedQueryOperatorReachesItsComparison(DateQuery.OperationEnum operation, string mongoOperator)
        {
            // A BSON date keeps UTC milliseconds, so a UTC value with whole seconds survives the
            // round trip unchanged and the comparison in the last line can be exact.
            var value = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
            var entry = new DateQuery { Operation = operation, Value = value }.ToDateQueryEntry();

            var filter = QueryHelpers.GenerateCreatedQuery(entry, out var error);

            Assert.Null(error);
            var created = Render(filter)["created"];
            // An equality filter can render as the bare value instead of a document with $eq.
            // Wrapping the bare value keeps the lookup by operator working for the Equal case as
            // well.
            var comparison = created.IsBsonDocument ? created.AsBsonDocument : new BsonDocument("$eq", created);
            Assert.Equal(value, comparison[mongoOperator].ToUniversalTime());
        }

        [Fact]
        public void PropertyNotContainsReachesNegatedMatch()
        {
            var entry = new PropertyQuery { Key = "Name", Operation = PropertyQuery.OperationEnum.NotContains, Value = "abc" }.ToStringQueryEntry();

            var filter = QueryHelpers.GeneratePropertiesQuery(new List<StringQueryEntry> { entry }, out var error);

            Assert.Null(error);
            var name = Render(filter)["properties.Name"].AsBsonDocument;
            // The value has no regex special characters, so the pattern is "abc" whether or not
            // the value is escaped.
            Assert.Equal("abc", name["$not"].AsBsonRegularExpression.Pattern);
        }
    }
}
