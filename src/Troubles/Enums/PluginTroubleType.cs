/*
 * Lists the kinds of plugin trouble, each with a display label in its Description attribute.
 */
using System.ComponentModel;

namespace Brarovo.Front.Api.MiriZo.Troubles.Enums
{
    /// <summary>
    /// Тип ошибки плагина
    /// </summary>
    public enum PluginTroubleType
    {
        /// <summary>
        /// Unknown is declared first, so it has the value zero and is the default.
        /// </summary>
        [Description("Неизвестная ошибка")]
        Unknown,

        [Description("Разрыв соединения по веб-сокету")]
        WebSocketDisconnected,
    }
}
