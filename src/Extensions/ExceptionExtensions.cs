/*
 * GetInnerException follows InnerException links down to the deepest exception and returns it. An
 * exception with no inner one is returned as is, and a null receiver throws.
 */
using System;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class ExceptionExtensions
    {
        public static Exception GetInnerException(this Exception ex)
        {
            var inner = ex;
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
            }
            return inner;
        }
    }
}
