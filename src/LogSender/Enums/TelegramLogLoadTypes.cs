/*
 * Selects between the Archive and FileList ways of loading logs.
 */
namespace Brarovo.Front.Api.MiriZo.LogSender.Enums
{
    public enum TelegramLogLoadTypes
    {
        Archive,
        FileList
    }
}
