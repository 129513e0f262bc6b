using System;
using Brarovo.Front.Api.MiriZo.LogSender.Enums;

namespace Brarovo.Front.Api.MiriZo.LogSender.Models
{
    /// <summary>
    /// Data of a GET_LOG_TEXT request: which logs, of which day (today when absent).
    /// </summary>
    public class GetLogTextFromPluginRequestData
    {
        public LogRequestTypes logTypes { get; set; } = LogRequestTypes.Plugin;
        public DateTime? date { get; set; }
    }
}
