/*
 * A log sender for log text held in a MemoryStream; it sends for a given request id and request
 * data, returning a LogSendResult.
 */
using Brarovo.Front.Api.MiriZo.LogSender.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.LogSender
{
    internal interface ILogTextSender : ILogSender
    {
        Task<LogSendResult> SendTextByRequest(MemoryStream text, Guid requestId, GetLogTextFromPluginRequestData requestData);
    }
}
