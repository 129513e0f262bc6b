// Stands in for the host's plug-in API: the exceptions its operations throw.
using System;

namespace Brarovo.Front.Api.Exceptions
{
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, string details, string reason) : base(message)
        {
            Details = details;
            Reason = reason;
        }

        public string Details { get; }
        public string Reason { get; }
    }
}
