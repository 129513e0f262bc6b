namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Enums
{
    public enum RemoteCommandResult
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no result.
        /// </summary>
        Success = 1,
        Failed = 2,
        Delayed = 3
    }
}
