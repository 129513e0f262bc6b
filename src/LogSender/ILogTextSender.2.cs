using System;
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.LogSender.Models;

namespace Brarovo.Front.Api.MiriZo.LogSender
{
    interface ILogTextSender : ILogSender
    {
        /// <param name="text">Текст логов в потоке в памяти</param>
        /// <param name="requestId">Id запроса, не бывает пустым: если запрашивали с отчета - ReportTaskGuid, если нет - генерируем</param>
        /// <param name="requestData">Метаданные запроса. Не бывает пустыми</param>
        Task<LogSendResult> SendTextByRequest(MemoryStream text, Guid requestId, GetLogTextFromPluginRequestData requestData);
    }
}
