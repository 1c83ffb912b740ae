using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Query objects with string values
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class StringQuery
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringQuery" /> class.
        /// </summary>
        public StringQuery()
        {
        }

        /// <summary>
        /// Defines StringQuery.Operation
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
            /// Enum NOTEQUAL for value: NOT_EQUAL
            /// </summary>
            [EnumMember(Value = "NOT_EQUAL")]
            NotEqual = 1        }

        /// <summary>
        /// Type of query operator(\"EQUAL\" or \"NOT_EQUAL\")
        /// </summary>
        /// <value>Type of query operator(\"EQUAL\" or \"NOT_EQUAL\")</value>
        [JsonProperty(PropertyName = "operation", Required = Required.Always)]
        public StringQuery.OperationEnum Operation { get; set; }

        /// <summary>
        /// Value to compare against the property
        /// </summary>
        /// <value>Value to compare against the property</value>
        [JsonProperty(PropertyName = "value", Required = Required.Always)]
        public string Value { get; set; }

        /// <summary>
        /// Converts the string query to a StringQueryEntry object
        /// </summary>
        /// <returns>StringQueryEntry object</returns>
        public FileIngestionMessages.StringQueryEntry ToStringQueryEntry()
        {
            FileIngestionMessages.QueryOperator localOperation;
            switch (this.Operation)
            {
                case StringQuery.OperationEnum.Equal:
                    localOperation = FileIngestionMessages.QueryOperator.Equal;
                    break;
                case StringQuery.OperationEnum.NotEqual:
                    localOperation = FileIngestionMessages.QueryOperator.NotEqual;
                    break;
                default:
                    throw new SkylineException("Unsupported operator " + this.Operation, ErrorCodes.FileIngestionUnsupportedQueryOperator);
            }
            return new FileIngestionMessages.StringQueryEntry()
            {
                Operation = localOperation,
                Value = this.Value
            };
        }
    }
}
