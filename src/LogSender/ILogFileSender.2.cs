using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.LogSender.Models;

namespace Brarovo.Front.Api.MiriZo.LogSender
{
    interface ILogFileSender : ILogSender
    {
        /// <param name="requestData">Метаданные запроса. Не бывает пустыми</param>
        /// <param name="requestId">Id запроса, если он есть. Не бывает пустым: если запрашивали с отчета - берется ReportTaskGuid, если нет - генерируется</param>
        /// <param name="crmId">Id заявки, если есть. Не бывает пустым, если запрашивали с отчета</param>
        Task<LogSendResult> SendFiles(IEnumerable<(Func<Stream>, string)> streams, string crmId, GetLogFilesFromPluginRequestData requestData, Guid? requestId = null);
    }
}
