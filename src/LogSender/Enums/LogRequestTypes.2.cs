using System;

namespace Brarovo.Front.Api.MiriZo.LogSender.Enums
{
    /// <summary>
    /// Values are powers of two so they can be combined; Plugin | Error is 9.
    /// </summary>
    [Flags]
    public enum LogRequestTypes // не одиночный type потому что может быть флагами
    {
        /// <summary>
        /// Zero means no log type is selected.
        /// </summary>
        None = 0,

        Plugin = 1,

        CashServer = 2,

        Api = 4,

        Error = 8,
    }
}
