using Brarovo.Front.Api.Data.Common;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo
{
    public static class Extensions
    {
        /// <summary>
        /// Attaches a fault-only continuation so unobserved task failures are logged rather than
        /// lost; the caller is not blocked.
        /// </summary>
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(t =>
            {
                // Flatten unwraps nested AggregateExceptions so each inner failure logs its own
                // message.
                foreach (var e in t.Exception.Flatten().InnerExceptions)
                    PluginContext.Log.Error(e.Message);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
