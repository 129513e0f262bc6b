namespace Brarovo.Front.Api.MiriZo.WebSocket
{
    /// <summary>
    /// The defaults describe a successful reply that gets answered, so failures must override
    /// description.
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
