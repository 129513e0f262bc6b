namespace Brarovo.Front.Api.MiriZo.Ping
{
    /// <summary>
    /// MiriZo declares a field of this type and neither creates nor calls it.
    /// </summary>
    public class PingManager
    {
    }
}
