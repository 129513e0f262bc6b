/*
 * Bit flags for log request kinds that can be combined; for example, Plugin | Api equals 5.
 */
using System;

namespace Brarovo.Front.Api.MiriZo.LogSender.Enums
{
    [Flags]
    public enum LogRequestTypes
    {
        None = 0,
        Plugin = 1,
        CashServer = 2,
        Api = 4,
        Error = 8
    }
}
