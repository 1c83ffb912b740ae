using System;
using Newtonsoft.Json;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Query objects with integer values
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class IntegerQuery
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IntegerQuery" /> class.
        /// </summary>
        public IntegerQuery()
        {
        }

        /// <summary>
        /// Defines IntegerQuery.Operation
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
        public IntegerQuery.OperationEnum Operation { get; set; }

        /// <summary>
        /// Gets or Sets Value
        /// </summary>
        [JsonProperty(PropertyName = "value", Required = Required.Always)]
        public int Value { get; set; }

        /// <summary>
        /// Converts the integer query to an IntQueryEntry object
        /// </summary>
        /// <returns>IntQueryEntry object</returns>
        public FileIngestionMessages.IntQueryEntry ToIntQueryEntry()
        {
            FileIngestionMessages.QueryOperator localOperation;
            switch (Operation)
            {
                case IntegerQuery.OperationEnum.Equal:
                    localOperation = FileIngestionMessages.QueryOperator.Equal;
                    break;
                case IntegerQuery.OperationEnum.GreaterThan:
                    localOperation = FileIngestionMessages.QueryOperator.GreaterThan;
                    break;
                case IntegerQuery.OperationEnum.GreaterThanOrEqual:
                    localOperation = FileIngestionMessages.QueryOperator.GreaterThanOrEqual;
                    break;
                case IntegerQuery.OperationEnum.LessThan:
                    localOperation = FileIngestionMessages.QueryOperator.LessThan;
                    break;
                case IntegerQuery.OperationEnum.LessThanOrEqual:
                    localOperation = FileIngestionMessages.QueryOperator.LessThanOrEqual;
                    break;
                case IntegerQuery.OperationEnum.NotEqual:
                    localOperation = FileIngestionMessages.QueryOperator.NotEqual;
                    break;
                default:
                    throw new SkylineException("Unsupported operator " + Operation, ErrorCodes.FileIngestionUnsupportedQueryOperator);
            }
            return new FileIngestionMessages.IntQueryEntry()
            {
                Operation = localOperation,
                Value = Value
            };
        }
    }
}
