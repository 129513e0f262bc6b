namespace Brarovo.Front.Api.MiriZo.Helpers
{
    /// <summary>
    /// Multipliers to milliseconds. For example, 5 * MIN_TO_MS is 300000. The constants are int, so
    /// products beyond about 24 days of milliseconds overflow.
    /// </summary>
    public static class TimeConvertConsts
    {
        /// <summary>
        /// Second to ms
        /// </summary>
        public const int SEC_TO_MS = 1000;
        
        /// <summary>
        /// Minute to ms
        /// </summary>
        public const int MIN_TO_MS = 1000 * 60;
    }
}
