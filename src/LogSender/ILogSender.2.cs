using Brarovo.Front.Api.MiriZo.LogSender.Models;

namespace Brarovo.Front.Api.MiriZo.LogSender
{
    interface ILogSender
    {
        /// <summary>
        /// Identifies the sender.
        /// </summary>
        string Name { get; }
    }
}
