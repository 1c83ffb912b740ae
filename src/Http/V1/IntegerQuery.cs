using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using System.CodeDom.Compiler;
using NationalInstruments.Skyline;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class IntegerQuery
    {
        /// <summary>
        /// Query Integer Operation
        /// </summary>
        /// <value>Query Integer Operation</value>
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
            NotEqual = 5
        }

        /// <summary>
        /// Query Integer Operation
        /// </summary>
        /// <value>Query Integer Operation</value>
        [JsonProperty("operation", Required=Required.Always)]
        public OperationEnum Operation { get; set; }

        /// <summary>
        /// Gets or Sets Value
        /// </summary>
        [JsonProperty("value", Required=Required.Always)]
        public int Value { get; set; }

        /// <summary>
        /// Converts to FileIngestionMessages.IntQueryEntry
        /// </summary>
        public FileIngestionMessages.IntQueryEntry ToIntQueryEntry()
        {
            FileIngestionMessages.QueryOperator msgOperation;
            switch(Operation)
            {
                case OperationEnum.Equal:
                    msgOperation = FileIngestionMessages.QueryOperator.Equal;
                    break;

                case OperationEnum.GreaterThan:
                    msgOperation = FileIngestionMessages.QueryOperator.GreaterThan;
                    break;

                case OperationEnum.GreaterThanOrEqual:
                    msgOperation = FileIngestionMessages.QueryOperator.GreaterThanOrEqual;
                    break;

                case OperationEnum.LessThan:
                    msgOperation = FileIngestionMessages.QueryOperator.LessThan;
                    break;

                case OperationEnum.LessThanOrEqual:
                    msgOperation = FileIngestionMessages.QueryOperator.LessThanOrEqual;
                    break;

                case OperationEnum.NotEqual:
                    msgOperation = FileIngestionMessages.QueryOperator.NotEqual;
                    break;

                default:
                    throw new SkylineException("Unsupported operator " + Operation, ErrorCodes.FileIngestionUnsupportedQueryOperator);
            }

            return new FileIngestionMessages.IntQueryEntry()
            {
                Operation = msgOperation,
                Value = Value
            };
        }
    }
}
