/*
 * Base contract for log senders, which expose only a Name.
 */
namespace Brarovo.Front.Api.MiriZo.LogSender
{
    internal interface ILogSender
    {
        string Name { get; }
    }
}
