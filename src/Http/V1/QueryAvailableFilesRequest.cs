using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class QueryAvailableFilesRequest 
    {
        /// <summary>
        /// Gets or Sets IdsQuery
        /// </summary>
        [JsonProperty("idsQuery")]
        public IdsQuery IdsQuery { get; set; }

        /// <summary>
        /// Gets or Sets IdQuery
        /// </summary>
        [JsonProperty("idQuery")]
        public StringQuery IdQuery { get; set; }

        /// <summary>
        /// Gets or Sets ExtensionQuery
        /// </summary>
        [JsonProperty("extensionQuery")]
        public StringQuery ExtensionQuery { get; set; }

        /// <summary>
        /// Gets or Sets SizeMaxQuery
        /// </summary>
        [JsonProperty("sizeMaxQuery")]
        public IntegerQuery SizeMaxQuery { get; set; }

        /// <summary>
        /// Gets or Sets SizeMinQuery
        /// </summary>
        [JsonProperty("sizeMinQuery")]
        public IntegerQuery SizeMinQuery { get; set; }

        /// <summary>
        /// Gets or Sets CreatedQuery
        /// </summary>
        [JsonProperty("createdQuery")]
        public DateQuery CreatedQuery { get; set; }

        /// <summary>
        /// Gets or Sets PropertiesQuery
        /// </summary>
        [JsonProperty("propertiesQuery")]
        public List<PropertyQuery> PropertiesQuery { get; set; }
    }
}
