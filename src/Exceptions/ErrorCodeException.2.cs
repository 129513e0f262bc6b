using System;

namespace Brarovo.Front.Api.MiriZo.Exceptions
{
    public class ErrorCodeException : Exception
    {
        /// <summary>
        /// The code is kept apart from the message so callers can match on it.
        /// </summary>
        public ErrorCodeException(string message, string code) : base(message)
        {
            errorCode = code;
        }

        public string errorCode { get; private set; }
    }
}
