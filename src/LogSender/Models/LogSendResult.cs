/*
 * Outcome of a log upload. Description carries the error message when Success is false.
 */
namespace Brarovo.Front.Api.MiriZo.LogSender.Models
{
    public class LogSendResult
    {
        public bool Success { get; set; }
        public string Description { get; set; }
    }
}
