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
    public class StringQuery
    {
        /// <summary>
        /// String Operation, Case insensitive.
        /// </summary>
        /// <value>String Operation, Case insensitive.</value>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum OperationEnum
        {
            /// <summary>
            /// Enum EQUAL for value: EQUAL
            /// </summary>
            [EnumMember(Value = "EQUAL")]
            Equal = 0,
            /// <summary>
            /// Enum NOTEQUAL for value: NOT_EQUAL
            /// </summary>
            [EnumMember(Value = "NOT_EQUAL")]
            NotEqual = 1
        }

        /// <summary>
        /// String Operation, Case insensitive.
        /// </summary>
        /// <value>String Operation, Case insensitive.</value>
        [JsonProperty("operation", Required=Required.Always)]
        public OperationEnum Operation { get; set; }

        /// <summary>
        /// Query Value
        /// </summary>
        /// <value>Query Value</value>
        [JsonProperty("value", Required=Required.Always)]
        public string Value { get; set; }

        /// <summary>
        /// Converts to FileIngestionMessages.StringQueryEntry
        /// </summary>
        public FileIngestionMessages.StringQueryEntry ToStringQueryEntry()
        {
            FileIngestionMessages.QueryOperator msgOperation;
            switch (Operation)
            {
                case OperationEnum.Equal:
                    msgOperation = FileIngestionMessages.QueryOperator.Equal;
                    break;

                case OperationEnum.NotEqual:
                    msgOperation = FileIngestionMessages.QueryOperator.NotEqual;
                    break;

                default:
                    throw new SkylineException("Unsupported operator " + Operation, ErrorCodes.FileIngestionUnsupportedQueryOperator);
            }

            return new FileIngestionMessages.StringQueryEntry()
            {
                Operation = msgOperation,
                Value = Value
            };
        }
    }
}
