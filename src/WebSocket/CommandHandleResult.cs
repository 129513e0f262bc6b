namespace Brarovo.Front.Api.MiriZo.WebSocket
{
    /// <summary>
    /// description defaults to "Success" and needAnswer to true, so failures must override
    /// description; success defaults to false and must be set.
    /// </summary>
    public class CommandHandleResult
    {
        public bool success { get; set; }

        public object data { get; set; }

        public string description { get; set; } = "Success";

        public string errorCode { get; set; }
        
        public bool needCache { get; set; }

        public bool needAnswer { get; set; } = true;
    }
}
