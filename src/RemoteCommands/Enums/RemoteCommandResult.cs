/*
 * Outcome of a remote command. Numbering starts at 1, so the default value 0 matches no member.
 */
namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Enums
{
    public enum RemoteCommandResult
    {
        Success = 1,
        Failed = 2,
        Delayed = 3
    }
}
