/*
 * An exception that carries a string error code next to its message; the code can be set only
 * through the constructor.
 */
using System;

namespace Brarovo.Front.Api.MiriZo.Exceptions
{
    public class ErrorCodeException : Exception
    {
        public string errorCode { get; private set; }

        public ErrorCodeException(string message, string code) : base(message)
        {
            errorCode = code;
        }
    }
}
