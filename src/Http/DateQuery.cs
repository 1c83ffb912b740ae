using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Query objects with date values
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class DateQuery
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DateQuery" /> class.
        /// </summary>
        public DateQuery()
        {
        }

        /// <summary>
        /// Defines DateQuery.Operation
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum OperationEnum
        {
            /// <summary>
            /// Enum EQUAL for value: EQUAL
            /// </summary>
            [EnumMember(Value = "EQUAL")]
            Equal = 0,

            /// <summary>
            /// Enum GREATERTHAN for value: GREATER_THAN
            /// </summary>
            [EnumMember(Value = "GREATER_THAN")]
            GreaterThan = 1,

            /// <summary>
            /// Enum GREATERTHANOREQUAL for value: GREATER_THAN_OR_EQUAL
            /// </summary>
            [EnumMember(Value = "GREATER_THAN_OR_EQUAL")]
            GreaterThanOrEqual = 2,

            /// <summary>
            /// Enum LESSTHAN for value: LESS_THAN
            /// </summary>
            [EnumMember(Value = "LESS_THAN")]
            LessThan = 3,

            /// <summary>
            /// Enum LESSTHANOREQUAL for value: LESS_THAN_OR_EQUAL
            /// </summary>
            [EnumMember(Value = "LESS_THAN_OR_EQUAL")]
            LessThanOrEqual = 4,

            /// <summary>
            /// Enum NOTEQUAL for value: NOT_EQUAL
            /// </summary>
            [EnumMember(Value = "NOT_EQUAL")]
            NotEqual = 5        }

        /// <summary>
        /// Equality comparator(\"EQUAL\") or \"NOT_EQUAL\", \"LESS_THAN\", \"GREATER_THAN\", \"LESS_THAN_OR_EQUAL\", \"GREATER_THAN_OR_EQUAL\"
        /// </summary>
        /// <value>Equality comparator(\"EQUAL\") or \"NOT_EQUAL\", \"LESS_THAN\", \"GREATER_THAN\", \"LESS_THAN_OR_EQUAL\", \"GREATER_THAN_OR_EQUAL\"</value>
        [JsonProperty(PropertyName = "operation", Required = Required.Always)]
        public DateQuery.OperationEnum Operation { get; set; }

        /// <summary>
        /// Test value.
        /// </summary>
        /// <value>Test value.</value>
        [JsonProperty(PropertyName = "value", Required = Required.Always)]
        public DateTime Value { get; set; }

        /// <summary>
        /// Converts the date query to a DateQueryEntry object
        /// </summary>
        /// <returns>DateQueryEntry object</returns>
        public FileIngestionMessages.DateQueryEntry ToDateQueryEntry()
        {
            FileIngestionMessages.QueryOperator localOperation;
            switch (this.Operation)
            {
                case DateQuery.OperationEnum.Equal:
                    localOperation = FileIngestionMessages.QueryOperator.Equal;
                    break;
                case DateQuery.OperationEnum.GreaterThan:
                    localOperation = FileIngestionMessages.QueryOperator.GreaterThan;
                    break;
                case DateQuery.OperationEnum.GreaterThanOrEqual:
                    localOperation = FileIngestionMessages.QueryOperator.GreaterThanOrEqual;
                    break;
                case DateQuery.OperationEnum.LessThan:
                    localOperation = FileIngestionMessages.QueryOperator.LessThan;
                    break;
                case DateQuery.OperationEnum.LessThanOrEqual:
                    localOperation = FileIngestionMessages.QueryOperator.LessThanOrEqual;
                    break;
                case DateQuery.OperationEnum.NotEqual:
                    localOperation = FileIngestionMessages.QueryOperator.NotEqual;
                    break;
                default:
                    throw new SkylineException("Unsupported operator " + this.Operation, ErrorCodes.FileIngestionUnsupportedQueryOperator);
            }
            return new FileIngestionMessages.DateQueryEntry()
            {
                Operation = localOperation,
                Value = this.Value
            };
        }
    }
}
