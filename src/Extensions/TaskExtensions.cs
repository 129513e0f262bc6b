/*
 * LogExceptions attaches a continuation that runs only when the task faults; it flattens nested
 * AggregateExceptions and logs each inner exception separately. When the task succeeds or is
 * canceled, the returned continuation ends canceled, so awaiting it throws TaskCanceledException.
 */
using Brarovo.Front.Api.MiriZo.Logger;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.Extensions
{
    public static class TaskExtensions
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TaskExtensions));
        public static Task LogExceptions(this Task task)
        {
            return task.ContinueWith(
                t =>
                {
                    foreach (var e in t.Exception.Flatten().InnerExceptions)
                    {
                        _logger.Error("Catch error in task", e, nameof(LogExceptions));
                    }
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
