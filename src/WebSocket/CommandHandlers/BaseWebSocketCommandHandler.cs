/*
 * Provides the shared base for WebSocket command handlers. Each handler implements the abstract
 * Handle method, and the two protected helpers run an operation-service call with a single retry.
 * If the given service throws RemotingException, the same action is run again against
 * PluginContext.Operations.
 */
using System;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public abstract class BaseWebSocketCommandHandler : IWebSocketCommandHandler
    {
        private readonly PluginLogger _logger = new PluginLogger(nameof(BaseWebSocketCommandHandler));
        
        public abstract Task<CommandHandleResult> Handle(WebSocketRequest request);

        /// <summary>
        /// Retries only on RemotingException, and only once, with PluginContext.Operations. An
        /// exception from the retry, or of any other type, reaches the caller. The action can run
        /// twice, and nothing undoes effects of the first attempt.
        /// </summary>
        protected T TryExecuteOperationWithIOperationServiceFallback<T>(Guid orderId, IOperationService operationService, Func<IOperationService, T> action)
        {
            try
            {
                return action(operationService);
            }
            catch (RemotingException ex)
            {
                _logger.Warn($"Remoting error for order: {orderId}", ex);
                return action(PluginContext.Operations);
            }
        }

        /// <summary>
        /// This is the void counterpart of the generic overload, with the same single retry on
        /// RemotingException and the same rule that other exceptions propagate.
        /// </summary>
        protected void TryExecuteOperationWithIOperationServiceFallback(Guid orderId, IOperationService operationService, Action<IOperationService> action)
        {
            try
            {
                action(operationService);
            }
            catch (RemotingException ex)
            {
                _logger.Warn($"Remoting error for order: {orderId}", ex);
                action(PluginContext.Operations);
            }
        }
        
    }
}
