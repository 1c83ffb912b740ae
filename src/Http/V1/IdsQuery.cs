using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class IdsQuery
    {
        /// <summary>
        /// Query Ids Operation
        /// </summary>
        /// <value>Query Ids Operation</value>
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
        /// Query Ids Operation
        /// </summary>
        /// <value>Query Ids Operation</value>
        [JsonProperty("operation", Required=Required.Always)]
        public OperationEnum Operation { get; set; }

        /// <summary>
        /// Gets or Sets Ids
        /// </summary>
        [JsonProperty("ids", Required=Required.Always)]
        public List<string> Ids { get; set; }
    }
}
