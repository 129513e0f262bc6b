namespace Brarovo.Front.Api.MiriZo.RemoteCommands.Enums
{
    enum RemoteCommandType
    {
        GetLog,
    }
}
