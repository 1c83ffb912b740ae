using System;

namespace NationalInstruments.Internal
{
    /// <summary>
    ///<para>
    /// Controls some information for the assembly like its version number and file version. 
    /// </para>
    /// </summary>
    internal class NIAssemblyInfo
    {
        /// <summary>
        /// Assembly version number.
        /// </summary>
        public const string Version    = "23.5.1.0";

        /// <summary>
        /// Human readable file version.
        /// </summary>
        public const string ReadableFileVersion = "23.5.1f35";

        /// <summary>
        /// File version number.
        /// </summary>
        public const string FileVersion = "23.5.1.49187";
    }
}
