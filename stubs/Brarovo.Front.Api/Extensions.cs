// Stands in for the host's plug-in API: helpers over the operation service.
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>Changes the order's comment in an edit session of its own.</summary>
        public static void ChangeOrderComment(this IOperationService operations, string comment, IOrder order, ICredentials credentials)
        {
            var session = operations.CreateEditSession();
            session.ChangeOrderComment(comment, order);
            operations.SubmitChanges(session, credentials);
        }
    }
}
