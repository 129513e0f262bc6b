using System;
using Brarovo.Front.Api.MiriZo.LogSender.Enums;

namespace Brarovo.Front.Api.MiriZo.LogSender.Models
{
    /// <summary>
    /// Data of a GET_LOG request: which logs, of which day (today when absent), and whether they go
    /// as one zip archive or as the files themselves.
    /// </summary>
    public class GetLogFilesFromPluginRequestData
    {
        public LogRequestTypes logTypes { get; set; } = LogRequestTypes.Plugin;
        public DateTime? date { get; set; }
        public TelegramLogLoadTypes loadType { get; set; } = TelegramLogLoadTypes.Archive;
    }
}
