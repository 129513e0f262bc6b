namespace Brarovo.Front.Api.MiriZo.Helpers
{
    public static class TimeConvertConsts
    {
        public const int SEC_TO_MS = 1000;
        /// <summary>
        /// 60 × 1000 = 60000 ms.
        /// </summary>
        public const int MIN_TO_MS = SEC_TO_MS * 60;
    }
}
