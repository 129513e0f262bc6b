using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.LogSender.Enums;
using Brarovo.Front.Api.MiriZo.LogSender.Models;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Setting;

namespace Brarovo.Front.Api.MiriZo.LogSender
{
    /// <summary>
    /// Takes the requested log files of one day from the host's logs folder and hands them to the
    /// sender. A request without data asks for today's plug-in log; a failed send throws.
    /// </summary>
    public static class LogSenderProvider
    {
        /// <summary>
        /// A log file belongs to a kind when its name starts with the kind's prefix, and to a day
        /// when its name contains the day as yyyy-MM-dd.
        /// </summary>
        private static readonly Dictionary<LogRequestTypes, string> filePrefixes = new Dictionary<LogRequestTypes, string>
        {
            { LogRequestTypes.Plugin, "plugin" },
            { LogRequestTypes.CashServer, "cash-server" },
            { LogRequestTypes.Api, "api" },
            { LogRequestTypes.Error, "error" }
        };

        private static PaymentServiceLogSender sender;

        public static void Init(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            sender?.Dispose();
            sender = new PaymentServiceLogSender(serviceAddressProvider);
        }

        public static async Task SendLogFilesByRequest(WebSocketRequest request)
        {
            var data = request.data?.ToObject<GetLogFilesFromPluginRequestData>() ?? new GetLogFilesFromPluginRequestData();
            ThrowOnFailure(await SendLogFiles(data, request.id, PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString()));
        }

        public static async Task SendLogTextByRequest(WebSocketRequest request)
        {
            var data = request.data?.ToObject<GetLogTextFromPluginRequestData>() ?? new GetLogTextFromPluginRequestData();
            data.date ??= DateTime.Today;
            using var text = new MemoryStream();
            foreach (var path in GetLogFiles(data.logTypes, data.date.Value))
            {
                using var file = Open(path);
                file.CopyTo(text);
            }
            ThrowOnFailure(await sender.SendTextByRequest(text, request.id, data));
        }

        internal static Task<LogSendResult> SendLogFiles(GetLogFilesFromPluginRequestData data, Guid? requestId, string crmId)
        {
            data.date ??= DateTime.Today;
            var files = GetLogFiles(data.logTypes, data.date.Value)
                .Select(path => ((Func<Stream>)(() => Open(path)), Path.GetFileName(path)));
            return sender.SendFiles(files, crmId, data, requestId);
        }

        private static List<string> GetLogFiles(LogRequestTypes types, DateTime date)
        {
            var day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var prefixes = filePrefixes.Where(x => types.HasFlag(x.Key)).Select(x => x.Value).ToList();
            return Directory.GetFiles(PluginContext.Integration.GetLogsDirectoryPath())
                .Where(path =>
                {
                    var name = Path.GetFileName(path);
                    return name.Contains(day) && prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
                })
                .OrderBy(path => path)
                .ToList();
        }

        // The host may still be writing to its log file.
        private static Stream Open(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        private static void ThrowOnFailure(LogSendResult result)
        {
            if (!result.Success)
                throw new InvalidOperationException(result.Description);
        }
    }
}
