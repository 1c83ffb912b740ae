using Newtonsoft.Json;
using System.CodeDom.Compiler;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Filters for querying available files.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class QueryAvailableFilesRequest
    {
        /// <summary>
        /// Query objects with multiple values for file Id
        /// </summary>
        /// <value>Query objects with multiple values for file Id</value>
        [JsonProperty(PropertyName = "idsQuery")]
        public IdsQuery IdsQuery { get; set; }

        /// <summary>
        /// Query objects with single values for file Id
        /// </summary>
        /// <value>Query objects with single values for file Id</value>
        [JsonProperty(PropertyName = "idQuery")]
        public StringQuery IdQuery { get; set; }

        /// <summary>
        /// Query objects with string values for file extensions
        /// </summary>
        /// <value>Query objects with string values for file extensions</value>
        [JsonProperty(PropertyName = "extensionQuery")]
        public StringQuery ExtensionQuery { get; set; }

        /// <summary>
        /// Query objects with integer values for file size limited to below the specified value
        /// </summary>
        /// <value>Query objects with integer values for file size limited to below the specified value</value>
        [JsonProperty(PropertyName = "sizeMaxQuery")]
        public IntegerQuery SizeMaxQuery { get; set; }

        /// <summary>
        /// Query objects with integer values for file size limited to above the specified value
        /// </summary>
        /// <value>Query objects with integer values for file size limited to above the specified value</value>
        [JsonProperty(PropertyName = "sizeMinQuery")]
        public IntegerQuery SizeMinQuery { get; set; }

        /// <summary>
        /// Query objects with date values for file creation time
        /// </summary>
        /// <value>Query objects with date values for file creation time</value>
        [JsonProperty(PropertyName = "createdQuery")]
        public DateQuery CreatedQuery { get; set; }

        /// <summary>
        /// Query objects with string values for custom properties
        /// </summary>
        /// <value>Query objects with string values for custom properties</value>
        [JsonProperty(PropertyName = "propertiesQuery")]
        public List<PropertyQuery> PropertiesQuery { get; set; }

    }
}
