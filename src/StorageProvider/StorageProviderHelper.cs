using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileIngestion.StorageProvider
{
    /// <summary>
    /// Helper methods for generating the object prefix to be used by an S3 client. 
    /// </summary>
    public static class StorageProviderHelper
    {
        /// <summary>
        /// Returns a collection of strings of length "chunkSize" where the first character of each string
        /// starts chunkSize spaces after the beginning of the previous string.
        /// </summary>
        /// <param name="str">The string to chunk</param>
        /// <param name="chunkSize">The size of each chunk</param>
        /// <returns>A collection of strings</returns>
        public static IEnumerable<string> Chunk(string str, int chunkSize)
        {
            // Chunk needs a non-empty string. With an empty input the path would have no segments.
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentException("must not be null or empty", nameof(str));
            }
            if (chunkSize < 1)
            {
                throw new ArgumentException("must be equal or greater than 0", nameof(chunkSize));
            }
            // Full chunks come first. For example, "abcdefg" with size 3 gives "abc", "def".
            var chunks = Enumerable.Range(0, str.Length / chunkSize).Select(i => str.Substring(i * chunkSize, chunkSize));
            // Any leftover characters form a final shorter chunk: "g" in the example above, giving
            // "abc", "def", "g".
            var remainder = str.Length % chunkSize;
            if (remainder != 0)
            {
                chunks = chunks.Concat(new[] { str.Substring(str.Length - remainder, remainder) });
            }
            return chunks;
        }

        /// <summary>
        /// Provides the object prefix to be used by an S3 client.  The value generated is intended to avoid
        /// filling a single container/bucket with millions of files. 
        /// </summary>
        /// <param name="fileId"> The id of the file, typically the name + the extension</param>
        /// <param name="chunkSize"> The size of each chunk</param>
        /// <param name="skipAtEnd"> Skips the n item at the end of the chunks</param>
        public static string GenerateSubPath(string fileId, int chunkSize, int skipAtEnd = 0)
        {
            // The file id is split into fixed-size pieces that become nested folder names. This
            // keeps the number of objects under any single prefix small.
            var chunks = Chunk(fileId, chunkSize);
            // Counting the chunks forces the lazy sequence to be enumerated once before it is
            // enumerated again below.
            var total = chunks.Count();
            // Drops the last skipAtEnd chunks. For example, "abcdefg" with size 3 and skipAtEnd 1
            // gives "abc" and "def". If skipAtEnd is at least the chunk count, no chunks remain.
            chunks = chunks.TakeWhile((v, i) => i < total - skipAtEnd);
            // Combines the pieces with the platform directory separator, for example "abc\def" on
            // Windows.
            return System.IO.Path.Combine(chunks.ToArray());
        }
    }
}
