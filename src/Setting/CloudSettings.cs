namespace Brarovo.Front.Api.MiriZo.Setting
{
    /// <summary>
    /// Settings served by the cloud; a null address means "keep the stored one".
    /// </summary>
    public class CloudSettings
    {
        public string websocket_server { get; set; }
    }
}
