/*
 * Exception that carries an error code string alongside its message.
 */
using System;

namespace Brarovo.Front.Api.MiriZo
{
    public class CodeException : Exception
    {
        public CodeException(string message, string code) : base(message)
        {
            errorCode = code;
        }

        /// <summary>
        /// Set only by the constructor, never changed afterwards.
        /// </summary>
        public string errorCode { get; private set; }
    }
}
