using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Query objects with multiple id values
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class IdsQuery
    {
        /// <summary>
        /// Defines Operation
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
        /// Gets or Sets Operation
        /// </summary>
        [JsonProperty(PropertyName = "operation", Required = Required.Always)]
        public IdsQuery.OperationEnum Operation { get; set; }

        /// <summary>
        /// Gets or Sets Ids
        /// </summary>
        [JsonProperty(PropertyName = "ids", Required = Required.Always)]
        public List<string> Ids { get; set; }

    }
}
