/*
 * Lists the orders attached to one table for a WebSocket request. It validates tableId as a Guid
 * and the optional withClosed flag as a bool. It then filters the orders from
 * PluginContext.Operations by status and table and projects each into an anonymous object with
 * amounts in hundredths. Validation failures return INVALID_PAYLOAD_FORMAT with the crmId in the
 * description, and any exception becomes UNKNOWN_ERROR with needAnswer set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class GetOrdersCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("GetOrdersCommandHandler");
        private readonly string crmId;
        public GetOrdersCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                _logger.InfoCallerOnly();
                var tableIdString = request.data.GetValue("tableId")?.ToString();
                // An absent withClosed falls back to "false", so only New and Bill orders are
                // returned unless the caller asks for more.
                var withClosedString = request.data.GetValue("withClosed")?.ToString() ?? "false";

                if (string.IsNullOrEmpty(tableIdString))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. TableId is not provided";
                    result.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return result;
                }

                if (!Guid.TryParse(tableIdString, out var tableId))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Invalid format tableId={tableIdString}. It must be Guid";
                    result.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return result;
                }

                // bool.TryParse accepts only true or false in any letter case, so a value such as
                // "1" or "yes" is rejected here.
                if (!bool.TryParse(withClosedString, out var withClosed))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Invalid format withClosed={withClosedString}. It must be bool";
                    result.data = new { errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT };
                    result.errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT;
                    return result;
                }

                // New and Bill orders always pass. When withClosed is true, every other status
                // except Deleted passes too, so a Closed order is included only then. The second
                // filter keeps an order if any of its tables matches, so an order spanning several
                // tables appears for each of them.
                var iikoOrders = PluginContext.Operations
                    .GetOrders(false)
                    .Where(x =>
                        x.Status == OrderStatus.New
                        || x.Status == OrderStatus.Bill
                        || (withClosed && x.Status != OrderStatus.Deleted)
                    )
                    .Where(x => x.Tables.Any(y => y.Id == tableId))
                    .ToList();
                result.success = true;
                result.description = "Success";
                // Amounts are multiplied by 100 and cast to int, which drops any remaining
                // fraction: ResultSum 12.34 with 5.00 already processed gives sum 1234 and unPaid
                // 734. openTime carries no time zone. duration is TimeSpan.Zero without a reserve
                // and null when a reserve id is set but GetReserveById returns null. isFinished is
                // true only for Closed.
                result.data = new
                {
                    orders = iikoOrders.Select(x => new
                    {
                        orderId = x.Id,
                        orderParentId = PluginContext.Operations.TryGetOrderExternalDataByKey(x, "parent"),
                        waiterId = x.Waiter?.Id.ToString(),
                        isFinished = x.Status == OrderStatus.Closed,
                        sum = (int)(x.ResultSum * 100),
                        unPaid = (int)((x.ResultSum - x.ProcessedPaymentsSum) * 100),
                        openTime = x.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                        isReserve = x.ReserveId.HasValue,
                        duration = x.ReserveId.HasValue ? PluginContext.Operations.GetReserveById(x.ReserveId.Value)?.Duration : TimeSpan.Zero,
                    }).ToList()
                };
                return result;
            }
            catch (Exception exception)
            {
                _logger.Error("Error while handling", exception);
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. {exception.Message}",
                    errorCode = PluginErrorCodes.UNKNOWN_ERROR,
                    data = new { errorCode = PluginErrorCodes.UNKNOWN_ERROR },
                    needAnswer = true
                };
            }
        }
    }
}
