using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.MiriZo.Http
{
    public static class QueryBuilder
    {
        /// <summary>
        /// Escaped "name=value" pairs joined by "&amp;", without the leading "?". A null value gives
        /// an empty one.
        /// </summary>
        public static string BuildQuery(Dictionary<string, string> parameters)
        {
            return string.Join("&", parameters.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? "")));
        }
    }
}
