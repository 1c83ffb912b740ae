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
    public class PropertyQuery
    {
        /// <summary>
        /// Query Property Operations
        /// </summary>
        /// <value>Query Property Operations</value>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum OperationEnum
        {
            /// <summary>
            /// Enum CONTAINS for value: CONTAINS
            /// </summary>
            [EnumMember(Value = "CONTAINS")]
            Contains = 0,
            /// <summary>
            /// Enum EQUAL for value: EQUAL
            /// </summary>
            [EnumMember(Value = "EQUAL")]
            Equal = 1,
            /// <summary>
            /// Enum NOTCONTAINS for value: NOT_CONTAINS
            /// </summary>
            [EnumMember(Value = "NOT_CONTAINS")]
            NotContains = 2,
            /// <summary>
            /// Enum NOTEQUAL for value: NOT_EQUAL
            /// </summary>
            [EnumMember(Value = "NOT_EQUAL")]
            NotEqual = 3
        }

        /// <summary>
        /// Gets or Sets Key
        /// </summary>
        [JsonProperty("key", Required=Required.Always)]
        public string Key { get; set; }

        /// <summary>
        /// Query Property Operations
        /// </summary>
        /// <value>Query Property Operations</value>
        [JsonProperty("operation", Required=Required.Always)]
        public OperationEnum Operation { get; set; }

        /// <summary>
        /// Gets or Sets Value
        /// </summary>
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
                case OperationEnum.Contains:
                    msgOperation = FileIngestionMessages.QueryOperator.Contains;
                    break;

                case OperationEnum.Equal:
                    msgOperation = FileIngestionMessages.QueryOperator.Equal;
                    break;

                case OperationEnum.NotContains:
                    msgOperation = FileIngestionMessages.QueryOperator.NotContains;
                    break;

                case OperationEnum.NotEqual:
                    msgOperation = FileIngestionMessages.QueryOperator.NotEqual;
                    break;

                default:
                    throw new SkylineException("Unsupported operator " + Operation, ErrorCodes.FileIngestionUnsupportedQueryOperator);
            }

            return new FileIngestionMessages.StringQueryEntry()
            {
                Key = Key,
                Operation = msgOperation,
                Value = Value
            };
        }
    }
}
