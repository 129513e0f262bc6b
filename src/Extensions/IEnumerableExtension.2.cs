using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class IEnumerableExtension
    {
        /// <summary>
        /// Treats a null collection as empty instead of throwing.
        /// </summary>
        public static bool IsAny<T>(this IEnumerable<T> collection)
        {
            if (collection == null)
            {
                return false;
            }
            return collection.Any();
        }

        /// <summary>
        /// True for both null and empty collections.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            return collection.IsAny() == false;
        }
    }
}
