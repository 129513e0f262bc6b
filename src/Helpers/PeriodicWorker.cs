/*
 * Runs an action repeatedly on a thread-pool task, waiting between runs until cancelled. The
 * constructor stores the action and options and, by default, starts work at once.
 * StartPeriodicWork lets only one loop run, optionally invokes the action immediately, then
 * alternates delay and invoke. StopPeriodicWork and Dispose cancel the token source. When the loop
 * ends, its continuation disposes and clears the source and resets the running flag, so
 * StartPeriodicWork can later begin a fresh loop.
 */
using Brarovo.Front.Api.MiriZo.Logger;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.Helpers
{
    public class PeriodicWorker : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PeriodicWorker));
        public bool IsRunning => _running > 0;

        public int CheckInterval { get; private set; }
        /// <summary>
        /// The true initializer is always overwritten in the constructor, whose default is false,
        /// so the first run happens immediately unless the caller asks to wait.
        /// </summary>
        private bool _waitIntervalBeforeInvoke = true;
        /// <summary>
        /// 1 while a loop exists and 0 otherwise. It is changed only through Interlocked, so two
        /// concurrent starts cannot both pass.
        /// </summary>
        private int _running;

        private string _actionName;
        private Action _action;
        
        private CancellationTokenSource _tokenSource;
        private CancellationToken _token;

        /// <summary>
        /// checkInterval is in milliseconds and is handed to Task.Delay.
        /// </summary>
        public PeriodicWorker(Action action, int checkInterval, bool waitIntervalBeforeInvoke = false, bool runNow = true)
        {
            if(action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            _actionName = action.Method.Name;

            _logger.Info($"Action {_actionName}, interval {checkInterval} ms., waitIntervalBeforeInvoke {waitIntervalBeforeInvoke}, runNow {runNow}", ".ctor");

            _tokenSource = new CancellationTokenSource();
            _action = action;
            CheckInterval = checkInterval;
            _waitIntervalBeforeInvoke = waitIntervalBeforeInvoke;

            if (runNow)
            {
                StartPeriodicWork();
            }
        }

        public void StartPeriodicWork()
        {
            // Sets 1 only if the value was 0. A non-zero result means a loop already exists, so
            // the call returns.
            if (Interlocked.CompareExchange(ref _running, 1, 0) > 0)
            {
                _logger.Info("Action: " + _actionName + " already started!", nameof(StartPeriodicWork));
                return;
            }

            _logger.Info($"Action: {_actionName}, interval {CheckInterval} ms.", nameof(StartPeriodicWork));

            // The continuation leaves the source null after a loop finishes, so a restart needs a
            // new one.
            if (_tokenSource == null)
            {
                _tokenSource = new CancellationTokenSource();
            }
            _token = _tokenSource.Token;

            // If cancellation comes before the task starts, the body is skipped, but the
            // continuation still runs and resets state.
            Task.Run(async () =>
            {
                try
                {
                    // Action exceptions are logged as warnings and never stop the loop.
                    if (!_waitIntervalBeforeInvoke)
                    {
                        _action.Invoke();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("Action: " + _actionName + " exception", ex, nameof(StartPeriodicWork));
                }

                while (!_token.IsCancellationRequested)
                {
                    try
                    {
                        // CheckInterval is read on every pass, so ChangeInterval applies from the
                        // next wait. Cancellation throws out of the delay and ends the loop.
                        await Task.Delay(CheckInterval, _token);
                    }
                    catch (Exception)
                    {
                        _logger.Info("Action: " + _actionName + " cancel requested", nameof(StartPeriodicWork));
                        break;
                    }

                    try
                    {
                        _action.Invoke();
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Action: " + _actionName + " exception", e, nameof(StartPeriodicWork));
                    }
                }
                
            }, _token).ContinueWith(x =>
            {
                // The continuation has no options, so it runs on every outcome, including
                // cancellation and faults.
                _tokenSource?.Dispose();

                _logger.Info("Action: " + _actionName + " completed", nameof(StartPeriodicWork));

                _tokenSource = null;
                Interlocked.CompareExchange(ref _running, 0, 1);
            });
        }

        public void ChangeInterval(int interval)
        {
            _logger.Info($"Action: {_actionName}. Interval {interval} ms.", nameof(ChangeInterval));

            // A delay already in progress keeps its old length.
            CheckInterval = interval;
        }

        public void StopPeriodicWork()
        {
            _logger.Info("Action: " + _actionName, nameof(StopPeriodicWork));
            // This only requests cancellation. The loop exits at its next delay or check, and an
            // action already running is not interrupted.
            _tokenSource?.Cancel();
        }

        public void Dispose()
        {
            _logger.Info("Action: " + _actionName, nameof(Dispose));
            // Dispose only cancels; the source itself is disposed by the loop's continuation.
            StopPeriodicWork();
        }
    }
}
