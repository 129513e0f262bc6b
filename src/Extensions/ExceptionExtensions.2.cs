using System;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Returns the innermost exception of the chain, or ex itself when it has no inner
        /// exception.
        /// </summary>
        public static Exception GetInnerException(this Exception ex)
        {
            var res = ex;
            while (res.InnerException != null)
            {
                res = res.InnerException;
            }
            return res;
        }
    }
}
