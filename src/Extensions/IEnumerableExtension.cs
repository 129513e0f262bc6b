/*
 * Emptiness checks that accept null. IsAny is false for null and otherwise reports whether an
 * element exists, and IsNullOrEmpty is its negation. A lazy sequence is enumerated up to its first
 * element.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class IEnumerableExtension
    {
        public static bool IsAny<T>(this IEnumerable<T> collection)
        {
            if (collection == null)
            {
                return false;
            }
            return collection.Any();
        }
        
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            return !collection.IsAny();
        }
    }
}
