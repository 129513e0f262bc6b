using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Logger;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// The continuation runs only when the task faulted, so t.Exception is never null inside
        /// it.
        /// </summary>
        public static Task LogExceptions(this Task task)
        {
            // The returned task is the continuation, not the original; awaiting it does not
            // rethrow the original fault.
            return task.ContinueWith(t =>
            {
                // Flatten unwraps nested AggregateExceptions so each real error is logged on its
                // own.
                foreach (var ex in t.Exception.Flatten().InnerExceptions)
                {
                    _logger.SignedError($"Catch error in task", ex);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private static readonly PluginLogger _logger = new PluginLogger(nameof(TaskExtensions));
    }
}
