/*
 * A log sender for sets of files. Each file is given as a name plus a function returning its
 * stream, together with a crm id, request data and an optional request id.
 */
using Brarovo.Front.Api.MiriZo.LogSender.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.LogSender
{
    internal interface ILogFileSender : ILogSender
    {
        Task<LogSendResult> SendFiles(IEnumerable<(Func<Stream> stream, string fileName)> streams, string crmId, GetLogFilesFromPluginRequestData requestData, Guid? requestId = null);
    }
}
