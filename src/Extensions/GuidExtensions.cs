/*
 * Shortens a Guid's 36-character string for logs. The default count of 4 gives the first four
 * characters, "..", and the last four.
 */
using System;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var orderStr = orderId.ToString();
            // The limit is 36 / 2 = 18, so counts from 1 to 17 shorten, while zero, negative
            // values or 18 and above return the full string.
            if (showCharsCount >= orderStr.Length / 2 || showCharsCount <= 0)
            {
                return orderStr;
            }
            return orderStr.Substring(0, showCharsCount) + ".." + orderStr.Substring(orderStr.Length - showCharsCount, showCharsCount);
        }
    }
}
