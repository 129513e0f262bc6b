using System.ComponentModel;

namespace Brarovo.Front.Api.MiriZo.Troubles.Enums
{
    public enum PluginTroubleType
    {
        /// <summary>
        /// The Description text is the message shown for the trouble type.
        /// </summary>
        [Description("Неизвестная ошибка")]
        Unknown,

        [Description("Разрыв соединения по веб-сокету")]
        WebSocketDisconnected,
    }
}
