using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Query objects with string values for custom properties
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class PropertyQuery
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyQuery" /> class.
        /// </summary>
        public PropertyQuery()
        {
        }

        /// <summary>
        /// Defines PropertyQuery.Operation
        /// </summary>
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
            NotEqual = 3        }

        /// <summary>
        /// Name of the property
        /// </summary>
        /// <value>Name of the property</value>
        [JsonProperty(PropertyName = "key", Required = Required.Always)]
        public string Key { get; set; }

        /// <summary>
        /// Comparator to test the property against the target value(\"CONTAINS\", \"EQUAL\", \"NOT_CONTAINS\", \"NOT_EQUAL\")
        /// </summary>
        /// <value>Comparator to test the property against the target value(\"CONTAINS\", \"EQUAL\", \"NOT_CONTAINS\", \"NOT_EQUAL\")</value>
        [JsonProperty(PropertyName = "operation", Required = Required.Always)]
        public PropertyQuery.OperationEnum Operation { get; set; }

        /// <summary>
        /// Value to be tested against
        /// </summary>
        /// <value>Value to be tested against</value>
        [JsonProperty(PropertyName = "value", Required = Required.Always)]
        public string Value { get; set; }

        /// <summary>
        /// Converts the property query to a StringQueryEntry object
        /// </summary>
        /// <returns>StringQueryEntry object</returns>
        public FileIngestionMessages.StringQueryEntry ToStringQueryEntry()
        {
            FileIngestionMessages.QueryOperator localOperation;
            switch (Operation)
            {
                case PropertyQuery.OperationEnum.Contains:
                    localOperation = FileIngestionMessages.QueryOperator.Contains;
                    break;
                case PropertyQuery.OperationEnum.Equal:
                    localOperation = FileIngestionMessages.QueryOperator.Equal;
                    break;
                case PropertyQuery.OperationEnum.NotContains:
                    localOperation = FileIngestionMessages.QueryOperator.NotContains;
                    break;
                case PropertyQuery.OperationEnum.NotEqual:
                    localOperation = FileIngestionMessages.QueryOperator.NotEqual;
                    break;
                default:
                    throw new SkylineException("Unsupported operator " + Operation, ErrorCodes.FileIngestionUnsupportedQueryOperator);
            }
            return new FileIngestionMessages.StringQueryEntry()
            {
                Key = Key,
                Operation = localOperation,
                Value = Value
            };
        }

    }
}
