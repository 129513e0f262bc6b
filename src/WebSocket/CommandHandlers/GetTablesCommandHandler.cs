/*
 * Returns every table of every restaurant section as one flat list for a WebSocket request,
 * without reading anything from the request. Each entry carries the table's name, number, id and
 * seating capacity, plus the name of the section it was found in. An exception while walking the
 * sections becomes UNKNOWN_ERROR with needAnswer set.
 */
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.WebSocket.CommandHandlers
{
    public class GetTablesCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("GetTablesCommandHandler");
        private readonly string crmId;
        public GetTablesCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public async override Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                _logger.InfoCallerOnly();
                // Entries are anonymous objects, so the list holds object, and readers of
                // result.data see only their property names and values.
                var tables = new List<object>();
                // The outer section stays in scope so that its Name can be stamped on each table
                // as hallName. A section with no tables adds nothing, and having no sections at
                // all still answers success with an empty list.
                foreach (IRestaurantSection iikoRestaurantSection in PluginContext.Operations.GetRestaurantSections())
                {
                    foreach (ITable iikoTable in iikoRestaurantSection.Tables)
                    {
                        tables.Add(new
                        {
                            name = iikoTable.Name,
                            number = iikoTable.Number,
                            id = iikoTable.Id,
                            maxGuests = iikoTable.SeatingCapacity,
                            hallName = iikoRestaurantSection.Name
                        });
                    }
                }
                result.success = true;
                result.description = "Success";
                result.data = new { tables = tables };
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
