using Newtonsoft.Json;

namespace Brarovo.Front.Api.MiriZo.Json
{
    public static class JsonExtensions
    {
        /// <summary>
        /// Loops back to an object already being written are skipped instead of throwing.
        /// </summary>
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
    }
}
