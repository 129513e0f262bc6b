/*
 * Classifies HTTP status codes by their numeric hundreds: 2xx means success, 4xx client error and
 * 5xx server error. Codes outside these ranges, such as 1xx or 3xx, make all three checks return
 * false. Because of the casts, any integer held in the enum is classified.
 */
using System.Net;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class HttpStatusCodeExtensions
    {
        public static bool IsServerError(this HttpStatusCode code)
        {
            var intCode = (int)code;
            return intCode >= 500 && intCode < 600;
        }
        
        public static bool IsClientError(this HttpStatusCode code)
        {
            var intCode = (int)code;
            return intCode >= 400 && intCode < 500;
        }
        
        public static bool IsSuccess(this HttpStatusCode code)
        {
            var intCode = (int)code;
            return intCode >= 200 && intCode < 300;
        }
    }
}
