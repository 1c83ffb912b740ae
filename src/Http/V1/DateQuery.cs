using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using System;
using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    /// <summary>
    /// A query filter for a date field.
    /// </summary>
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class DateQuery
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum OperationEnum
        {
            [EnumMember(Value = "EQUAL")]
            Equal= 0,
            [EnumMember(Value = "GREATER_THAN")]
            GreaterThan= 1,
            [EnumMember(Value = "GREATER_THAN_OR_EQUAL")]
            GreaterThanOrEqual= 2,
            [EnumMember(Value = "LESS_THAN")]
            LessThan= 3,
            [EnumMember(Value = "LESS_THAN_OR_EQUAL")]
            LessThanOrEqual= 4,
            [EnumMember(Value = "NOT_EQUAL")]
            NotEqual= 5
        }

        /// <summary>
        /// Gets or Sets Operation
        /// </summary>
        [JsonProperty("operation", Required = Required.Always)]
        public OperationEnum Operation { get; set; }

        /// <summary>
        /// The right-side value to compare against the given field.
        /// </summary>
        [JsonProperty("value", Required = Required.Always)]
        public DateTime Value { get; set; }

        public DateQueryEntry ToDateQueryEntry()
        {
            QueryOperator bsonOperator;
            switch (Operation)
            {
                case OperationEnum.Equal:
                    bsonOperator = QueryOperator.EqualBson;
                    break;
                case OperationEnum.GreaterThan:
                    bsonOperator = QueryOperator.GreaterThanBson;
                    break;
                case OperationEnum.GreaterThanOrEqual:
                    bsonOperator = QueryOperator.GreaterThanOrEqualBson;
                    break;
                case OperationEnum.LessThan:
                    bsonOperator = QueryOperator.LessThanBson;
                    break;
                case OperationEnum.LessThanOrEqual:
                    bsonOperator = QueryOperator.LessThanOrEqualBson;
                    break;
                case OperationEnum.NotEqual:
                    bsonOperator = QueryOperator.NotEqualBson;
                    break;
                default:
                    throw new SkylineException(
                        "Unsupported operator " + Operation.ToString(),
                        ErrorCodes.FileIngestionUnsupportedQueryOperator
                    );
            }

            return new DateQueryEntry
            {
                Operation = bsonOperator,
                Value = Value
            };
        }
    }
}
