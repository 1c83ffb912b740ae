using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.FileIngestion.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Drop null entries from an enumerable.
        /// </summary>
        public static IEnumerable<T> DropNulls<T>(this IEnumerable<T> enumerable)
        {
            // The filter is lazy, so it runs on each enumeration. A null source throws when this
            // method is called.
            return enumerable.Where(item => item != null);
        }
    }
}
