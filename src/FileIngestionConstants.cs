namespace NationalInstruments.Skyline.FileIngestion
{
    /// <summary>
    /// Holds names only; reading and interpreting the environment variables happens elsewhere, so
    /// renaming a constant changes which variable is looked up.
    /// </summary>
    internal class FileIngestionConstants
    {
        #region Public data
        /// <summary>
        /// Name of the environment variable indicating whether or not
        /// this plugin should be configured to expose an HTTP endpoint.
        /// </summary>
        public const string ExposeHttpEnvironmentVariable = "FileIngestionExposeHttp";

        /// <summary>
        /// Name of the environment variable indicating whether or not
        /// this plugin should use authentication.
        /// </summary>
        public const string UseAuthEnvironmentVariable = "FileIngestionUseAuth";
        #endregion
    }
}
