namespace Brarovo.Front.Api.MiriZo.LogSender.Enums
{
    public enum TelegramLogLoadTypes
    {
        Archive = 0,

        FileList = 1,
    }
}
