/*
 * Uploads plug-in log files or log text to the payment service as JSON through the shared client.
 * SendFiles either zips every stream into one archive or reads each stream into a file of its own,
 * then base64-encodes the bytes. SendTextByRequest sends the memory stream's bytes decoded as
 * UTF-8. Both run Send on a pool thread. Send builds the body there, posts it and turns any
 * exception into a failed result, so upload errors come back as results rather than as a faulted
 * task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.LogSender.Enums;
using Brarovo.Front.Api.MiriZo.LogSender.Models;
using Brarovo.Front.Api.MiriZo.Setting;

namespace Brarovo.Front.Api.MiriZo.LogSender
{
    /// <summary>
    /// Posts log files (name and base64 content) or log text to the payment service. A failure
    /// is logged and answered as an unsuccessful LogSendResult.
    /// </summary>
    internal class PaymentServiceLogSender : PaymentServiceClient, ILogFileSender, ILogTextSender
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PaymentServiceLogSender));
        private const string relativeFilesPath = "api/log/plugin/files";
        private const string relativeTextPath = "api/log/plugin/text";

        // The bodies carry whole log files, so the requests are not written to the log.
        public PaymentServiceLogSender(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "Log", false, new JsonSerializerSettings { Formatting = Formatting.None })
        {
        }

        public string Name => name;

        public Task<LogSendResult> SendFiles(IEnumerable<(Func<Stream> stream, string fileName)> streams, string crmId, GetLogFilesFromPluginRequestData requestData, Guid? requestId = null)
        {
            // The body lambda runs inside Send's try block, so errors while opening, reading or
            // zipping the streams are reported the same way as network errors.
            return Task.Run(() => Send(relativeFilesPath, () =>
            {
                // For an Archive request, the date is formatted as yyyy-MM-dd into the archive
                // name, giving one file however many streams there are. Any other load type keeps
                // one file per stream under that stream's own name.
                var files = requestData.loadType == TelegramLogLoadTypes.Archive
                    ? new[] { (name: $"logs-{requestData.date:yyyy-MM-dd}.zip", content: Zip(streams)) }
                    : streams.Select(x => (name: x.fileName, content: ReadAll(x.stream))).ToArray();
                return new
                {
                    requestId,
                    crmId,
                    requestData,
                    files = files.Select(x => new { x.name, content = Convert.ToBase64String(x.content) })
                };
            }));
        }

        public Task<LogSendResult> SendTextByRequest(MemoryStream text, Guid requestId, GetLogTextFromPluginRequestData requestData)
        {
            return Task.Run(() => Send(relativeTextPath, () => new
            {
                requestId,
                crmId,
                requestData,
                text = Encoding.UTF8.GetString(text.ToArray())
            }));
        }

        private LogSendResult Send(string relativePath, Func<object> body)
        {
            try
            {
                Post(UrlHelper.CombineUrl(serverAddress, relativePath), body());
                return new LogSendResult { Success = true };
            }
            catch (Exception e)
            {
                _logger.Error($"Error on send log to {relativePath}", e, nameof(Send));
                return new LogSendResult { Success = false, Description = e.Message };
            }
        }

        private static byte[] ReadAll(Func<Stream> open)
        {
            // Each Func opens its stream only when it is read, and the using closes it at once, so
            // only one log file is open at a time.
            using var stream = open();
            using var content = new MemoryStream();
            stream.CopyTo(content);
            return content.ToArray();
        }

        private static byte[] Zip(IEnumerable<(Func<Stream> stream, string fileName)> streams)
        {
            using var archive = new MemoryStream();
            // The memory stream is left open (true) because the ZipArchive must be disposed first
            // to write the central directory. Only after this block does ToArray hold a complete
            // zip.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
            {
                foreach (var file in streams)
                {
                    // Duplicate file names produce duplicate entries, because CreateEntry does not
                    // check names.
                    using var entry = zip.CreateEntry(file.fileName).Open();
                    using var stream = file.stream();
                    stream.CopyTo(entry);
                }
            }
            return archive.ToArray();
        }
    }
}
