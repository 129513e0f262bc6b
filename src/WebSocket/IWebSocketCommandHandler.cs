using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;

namespace Brarovo.Front.Api.MiriZo.WebSocket
{
    /// <summary>
    /// Обработчик команды по веб-сокету
    /// </summary>
    public interface IWebSocketCommandHandler
    {
        /// <summary>
        /// Обработать команду
        /// </summary>
        /// <param name="request">Запрос</param>
        Task<CommandHandleResult> Handle(WebSocketRequest request);
    }
}
