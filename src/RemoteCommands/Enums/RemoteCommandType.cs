namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Enums
{
    /// <summary>
    /// GetLog is 0, the default value, so an unset field reads as GetLog.
    /// </summary>
    internal enum RemoteCommandType
    {
        /// <summary>
        /// Get plugin log
        /// </summary>
        GetLog = 0
    }
}
