/*
 * ToShortString keeps the first and last showCharsCount characters around ".." for logging. Null
 * or empty input is returned unchanged, as is a zero or negative count. With the default 8, a
 * string needs at least 18 characters to be shortened.
 */
namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class StringExtension
    {
        public static string ToShortString(this string str, int showCharsCount = 8)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }
            if (showCharsCount >= str.Length / 2 || showCharsCount <= 0)
            {
                return str;
            }
            return str.Substring(0, showCharsCount) + ".." + str.Substring(str.Length - showCharsCount, showCharsCount);
        }
    }
}
