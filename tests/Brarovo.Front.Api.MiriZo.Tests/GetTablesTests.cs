/*
 * Checks that getTables answers with every table of every section, in the order they were added,
 * each with its number, guest limit and hall name.
 */
using System.Linq;
using Xunit;

namespace Brarovo.Front.Api.MiriZo.Tests
{
    public class GetTablesTests
    {
        [Fact]
        public void GetTablesListsEveryTableOfEverySection()
        {
            using var plugin = new PluginServices(host =>
            {
                var hall = host.AddSection("Hall");
                hall.AddTable(1, 2);
                hall.AddTable(2, 6);
                host.AddSection("Terrace").AddTable(10, 4);
            });

            var result = plugin.Run("getTables");

            Assert.True((bool)result["success"]);
            var tables = result["data"]["tables"].Select(t => ((int)t["number"], (int)t["maxGuests"], (string)t["hallName"])).ToList();
            Assert.Equal(new[] { (1, 2, "Hall"), (2, 6, "Hall"), (10, 4, "Terrace") }, tables);
        }
    }
}
