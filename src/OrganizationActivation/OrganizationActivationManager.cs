/*
 * Keeps the organization's activation status in plugin settings and keeps terminals in step. A
 * main terminal polls the server through OrganizationActivationClient on a PeriodicWorker,
 * starting after a random delay, with a growing interval, and stopping after ten runs; a plugin
 * menu button forces an immediate refresh. Each real status change is saved, raised as an event on
 * a thread-pool thread and, on a main terminal, pushed to secondary terminals through the
 * SetActivationStatus external operation. Secondary terminals pull the status from their main
 * terminal once at start and then accept pushes. Dispose sets a flag, cancels pending waits and
 * stops the updater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.MiriZo.Extensions;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.OrganizationActivation.Enum;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.MiriZo.OrganizationActivation
{
	public class OrganizationActivationManager : IDisposable
	{
		private const string SetActivationStatusOperationName = "SetActivationStatus";
		private const string GetActivationStatusOperationName = "GetActivationStatus";

		private readonly long crmId;
		private readonly string serviceName;
		private readonly int moduleId;

		private static readonly PluginLogger _logger = new PluginLogger(nameof(OrganizationActivationManager));

		public OrganizationActivationStatus Status
		{
			// Stored as an int in settings, so the value survives restarts and is reread on every
			// access.
			get => (OrganizationActivationStatus) Settings.Default.activationStatus;
			private set
			{
				OrganizationActivationStatus prevValue;
				OrganizationActivationStatus newValue;

				lock (statusChangeLock)
				{
					// The lock makes compare-and-set atomic between concurrent setters, so each
					// real change raises one event and setting an equal value raises none.
					if (value == Status)
					{
						// Не вызываем событие при идентичном значении
						return;
					}

					// prevValue and newValue are captured inside the lock so the background event
					// reports the pair that this setter actually changed.
					prevValue = Status;
					newValue = value;

					// установка и сохранение значения
					Settings.Default.activationStatus = (int) newValue;
					// сохранение изменений в настройках плагина
					SettingsSaver.SafeSaveSettings();

					// событие запускается в другом потоке
					Task.Run(() => RaiseStatusChangeEvent(prevValue, newValue));
				}
			}
		}

		private void RaiseStatusChangeEvent(
			OrganizationActivationStatus prevValue,
			OrganizationActivationStatus status)
		{
			_logger.Info($"Activation status changed: {prevValue} -> {status}", nameof(RaiseStatusChangeEvent));

			try
			{
				// If a handler throws, the push to secondary terminals below is skipped and only
				// the error is logged.
				OrganizationActivationStatusChanged?.Invoke(this, (prevValue, status));

				// Если вызывают с основного терминала, передаем статус на вторичные
				if (isMainTerminal)
				{
					SendActualStatusToSecondaryTerminals();
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error on raise status change event", ex, nameof(RaiseStatusChangeEvent));
			}
		}

		private object statusChangeLock = new object();
		private object syncTerminalStatusLock = new object();

		/// <summary>
		/// Класс операция активации выполняются только для основного терминалы, поэтому поле статик
		/// </summary>
		private static readonly Random random = new Random(Guid.NewGuid().GetHashCode());

		private readonly CompositeDisposable disposables = new CompositeDisposable();

		/// <summary>
		/// 30 minutes, which is 1,800,000 ms. It is the base for the growing polling interval.
		/// </summary>
		private readonly int minUpdateInterval = (int) TimeSpan.FromMinutes(30).TotalMilliseconds;

		/// <summary>
		/// Максимальный интервал запуска обновления статуса после запуска плагина
		/// </summary>
		private const int maxStartDelay = 60 * TimeConvertConsts.MIN_TO_MS;

		private readonly object updateStatusLock = new object();

		/// <summary>
		/// Отмена обращения к сервису при disposed плагина
		/// </summary>
		private readonly CancellationTokenSource disposeTokenSource = new CancellationTokenSource();

		/// <summary>
		/// Volatile so background tasks and the push loop see the flag set by Dispose.
		/// </summary>
		private volatile bool disposed;

		/// <summary>
		/// Интервал попытки обновить статус при ошибке сервера
		/// </summary>
		private const int minServerErrorUpdateInterval = TimeConvertConsts.MIN_TO_MS;

		/// <summary>
		/// Максимальное количество попыток при ошибке сервера
		/// </summary>
		private const int maxServerErrorRetryCount = 3;

		/// <summary>
		/// Максимальное количество попыток при получении статуса от сервера
		/// </summary>
		private const int maxRetryCount = 10;

		/// <summary>
		/// Фоновое обновленеи статуса
		/// </summary>
		private PeriodicWorker statusUpdater;

		/// <summary>
		/// Кол-во запусков фоновогово обновления статуса
		/// </summary>
		private int updateCount;

		private readonly OrganizationActivationClient client;
		private readonly bool isMainTerminal;

		public event EventHandler<(OrganizationActivationStatus oldStatus, OrganizationActivationStatus newStatus)>
			OrganizationActivationStatusChanged;

		public OrganizationActivationManager(IPaymentServiceAddressProvider serviceAddressProvider,
			int moduleId, string serviceName)
		{
			var crmIdValue = PluginContext.Operations.GetHostRestaurant().CrmId;
			this.serviceName = serviceName;
			this.moduleId = moduleId;
			if (!crmIdValue.HasValue)
			{
				_logger.Error($"CrmId is not defined. Set '{OrganizationActivationStatus.DEACTIVATE}' status",
					methodName: ".ctor");
				// This runs before isMainTerminal is assigned, so the change event fires but
				// pushes nothing. The early return also leaves the external operations
				// unregistered and no updater started.
				Status = OrganizationActivationStatus.DEACTIVATE;
				return;
			}

			isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
			disposables.Add(
				PluginContext.Operations.RegisterExternalOperation<string, string>(serviceName,
					SetActivationStatusOperationName, HandleSetActivationStatusExtOperation));
			disposables.Add(
				PluginContext.Operations.RegisterExternalOperation<string, string>(serviceName,
					GetActivationStatusOperationName, HandleGetActivationStatusExtOperation));
			crmId = crmIdValue.Value;
			//Запрашивать статус активации будут только основные терминалы
			//на дополнительных статус активации будет синхронизироваться с основного
			if (isMainTerminal)
			{
				// Pushes the saved status at startup so secondaries receive it before the first
				// server poll completes.
				SendActualStatusToSecondaryTerminals();
				client = new OrganizationActivationClient(serviceAddressProvider);
				updateCount = 0;
				StartStatusUpdater();
				// Доб. в кнопку плагина "Сбер.Чаевые" в верхнем меню
				disposables.Add(
					PluginContext.Operations.AddButtonToPluginsMenu("Сбер.Чаевые: статус активации",
						ForceUpdateActivationStatusByButton));
			}
			else
			{
				// Secondaries pull once. Later changes arrive only through the SetActivationStatus
				// operation that the main terminal calls.
				Task.Run(() => GetAndApplyStatusFromMainTerminal());
			}
		}

		private void ForceUpdateActivationStatusByButton(
			(IViewManager viewManager, IReceiptPrinter receiptPrinter) ctx)
		{
			try
			{
				// Takes the same lock as background polling, so the button may wait for an
				// in-progress poll, including its retry delays.
				var (success, status) = ForceUpdateActivationStatus();
				var statusStr = status == OrganizationActivationStatus.ACTIVATE
					? $"Активирована"
					: "Не активирована";
				var msg = success
					? "Статус активации обновлён: " + statusStr
					: "Не удалось получить статус с сервера. Текущий статус активации: " + statusStr;
				_logger.Info($"Force activation status update. Success: {success}, status: {status}",
					nameof(ForceUpdateActivationStatusByButton));
				ctx.viewManager.ShowOkPopup("Сбер.Чаевые", msg);
			}
			catch (Exception ex)
			{
				_logger.Error("Error on force update activation status", ex, nameof(ForceUpdateActivationStatusByButton));
				ctx.viewManager.ShowErrorPopup("Ошибка при обновлении статуса активации: " + ex.Message);
			}
		}

		private string HandleGetActivationStatusExtOperation((string, string, int, Guid) tuple)
		{
			// Returns the enum name, which the receiving terminal parses in
			// ApplyStatusFromMainTerminal.
			return Status.ToString();
		}

		public void GetAndApplyStatusFromMainTerminal()
		{
			_logger.InfoCallerOnly();

			var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup()?.MainTerminal;
			if (mainTerminal == null)
			{
				_logger.Warn("Main terminal is null", methodName: nameof(GetAndApplyStatusFromMainTerminal));
				return;
			}

			_logger.Info("Get status from terminal: " + mainTerminal.Name,
				methodName: nameof(GetAndApplyStatusFromMainTerminal));
			try
			{
				// No input is sent; the reply is the main terminal's status name.
				var responseStr =
					PluginContext.Operations.CallExternalOperation<string, string>(moduleId, serviceName,
						GetActivationStatusOperationName, null, mainTerminal);
				_logger.Info("GetActivationStatusResponse: " + responseStr,
					methodName: nameof(GetAndApplyStatusFromMainTerminal));
				ApplyStatusFromMainTerminal(responseStr);
			}
			catch (Exception ex)
			{
				_logger.Error("Error on get status from main terminal", ex,
					methodName: nameof(GetAndApplyStatusFromMainTerminal));
			}
		}

		private void ApplyStatusFromMainTerminal(string statusStr)
		{
			if (string.IsNullOrEmpty(statusStr))
				throw new ArgumentNullException(nameof(statusStr));

			// An unparsable string sets DEACTIVATE and then throws, so the caller's catch logs the
			// failure.
			if (!System.Enum.TryParse<OrganizationActivationStatus>(statusStr, out var status))
			{
				_logger.Warn("Unknown status: " + statusStr, methodName: nameof(ApplyStatusFromMainTerminal));
				Status = OrganizationActivationStatus.DEACTIVATE;
				throw new ArgumentException(nameof(statusStr));
			}

			_logger.Info($"Get status from main terminal: {status}",
				methodName: nameof(ApplyStatusFromMainTerminal));
			Status = status;
		}

		private Task SendActualStatusToSecondaryTerminals()
		{
			if (!isMainTerminal)
				return Task.CompletedTask;
			return Task.Run(() =>
			{
				try
				{
					// Status is read inside the lock, so a push that waited for an earlier one
					// sends the newest value.
					lock (syncTerminalStatusLock)
					{
						var status = Status.ToString();
						var terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
						// Ids of every group's main terminal; these are skipped below so only
						// non-main terminals of the host group receive the push.
						var terminalGroupMainTerminalIds = PluginContext.Operations
							.GetTerminalsGroups()
							.Select(g => g.MainTerminal?.Id)
							.Where(g => g.HasValue)
							.ToList();
						_logger.Info("Sync Status: " + JsonConvert.SerializeObject(terminalsGroup,
							new JsonSerializerSettings
							{
								ReferenceLoopHandling = ReferenceLoopHandling.Ignore
							}), methodName: nameof(SendActualStatusToSecondaryTerminals));
						foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(terminalsGroup))
						{
							// Stops sending partway through the terminal list once Dispose has
							// run.
							if (disposed)
								return;
							try
							{
								//Таким образом пропускаем малые основные терминалы, где основными выступают другие терминалы
								if (terminalGroupMainTerminalIds.Contains(terminal.Id))
									continue;
								_logger.Info("Sending status to " + terminal.Name + ": " + status,
									nameof(SendActualStatusToSecondaryTerminals));
								PluginContext.Operations.CallExternalOperation<string, string>(moduleId, serviceName,
									SetActivationStatusOperationName, status, terminal);
							}
							catch (Exception ex)
							{
								_logger.Error("Error on send activation status to terminal " + terminal.Name, ex, nameof(SendActualStatusToSecondaryTerminals));
							}
						}
					}
				}
				catch (Exception)
				{
					_logger.Error("Error on sync status to secondary terminals", methodName: nameof(SendActualStatusToSecondaryTerminals));
				}
			});
		}

		private string HandleSetActivationStatusExtOperation((string, string, int, Guid) tuple)
		{
			_logger.Info("Request: " + tuple.Item1, methodName: nameof(HandleSetActivationStatusExtOperation));

			ApplyStatusFromMainTerminal(tuple.Item1);
			return null;
		}

		private void StartStatusUpdater()
		{
			// A delay from 0 up to just under maxStartDelay milliseconds before the first poll.
			var startDelay = random.Next(maxStartDelay);
			_logger.Info(
				$"Schedule status updater start. Start delay: {TimeSpan.FromMilliseconds(startDelay)}, interval: {TimeSpan.FromMilliseconds(minUpdateInterval)}",
				methodName: nameof(StartStatusUpdater));

			Task.Run(async () =>
			{
				try
				{
					// Cancelled by Dispose through the token, which ends the task without creating
					// an updater.
					await Task.Delay(startDelay, disposeTokenSource.Token);
				}
				catch (OperationCanceledException)
				{
					_logger.Info("Status updater start cancelled", methodName: nameof(StartStatusUpdater));
					return;
				}

				if (disposed)
				{
					_logger.Info("Status updater start skipped: manager disposed",
						methodName: nameof(StartStatusUpdater));
					return;
				}

				var newUpdater = new PeriodicWorker(UpdateActivationStatusBackgroundProcess, minUpdateInterval);
				// Installs the worker only if none is set. A second start disposes its own worker
				// instead of replacing the running one.
				var prevUpdater = Interlocked.CompareExchange(ref statusUpdater, newUpdater, null);
				if (prevUpdater != null)
				{
					_logger.Info("Status updater already started", methodName: nameof(StartStatusUpdater));
					newUpdater.Dispose();
				}
			});
		}

		/// <summary>
		/// Вызывается в фоне.
		/// После неудачного запроса периодичность будет увеличена
		/// </summary>
		private void UpdateActivationStatusBackgroundProcess()
		{
			try
			{
				// Incremented outside the lock and before the attempt, so failed runs count toward
				// the limit too.
				updateCount++;
				lock (updateStatusLock)
				{
					if (disposed)
					{
						_logger.Info("UpdateStatusInternal skipped: manager disposed",
							methodName: nameof(UpdateActivationStatusBackgroundProcess));
						return;
					}

					UpdateActivationStatusInternal();
				}
			}
			catch (Exception)
			{
				_logger.Error("Error on get status from server",
					methodName: nameof(UpdateActivationStatusBackgroundProcess));
			}

			// Background polling stops after ten runs whatever their results; afterwards only the
			// menu button refreshes the status.
			if (updateCount >= maxRetryCount)
			{
				_logger.Info("Max update count reached. Stop background update",
					nameof(UpdateActivationStatusBackgroundProcess));
				StopStatusUpdater();
			}
			else
			{
				// After run n the interval becomes n × 30 minutes; for example, after the third
				// run the next poll comes 90 minutes later.
				_logger.Info($"Update count: {updateCount}/{maxRetryCount}",
					methodName: nameof(UpdateActivationStatusBackgroundProcess));
				// Интервал обновления статуса увеличивается линейно в зависимости от кол-ва запусков
				statusUpdater?.ChangeInterval(updateCount * minUpdateInterval);
			}
		}

		/// <summary>
		/// Вызывается по кнопке в меню плагинов
		/// </summary>
		private (bool success, OrganizationActivationStatus status) ForceUpdateActivationStatus()
		{
			lock (updateStatusLock)
			{
				if (disposed)
				{
					_logger.Info("ForceUpdateStatus skipped: manager disposed",
						methodName: nameof(ForceUpdateActivationStatus));
					return (false, Status);
				}

				// When the update fails, the status returned is the unchanged saved one.
				return (UpdateActivationStatusInternal(), Status);
			}
		}

		/// <summary>
		/// Получить статус активации с сервера
		/// Выполняется в блокировке!
		/// </summary>
		private bool UpdateActivationStatusInternal()
		{
			// Retry trace: attempt 1 fails and retryCount becomes 2 with a wait of 2 intervals;
			// attempt 2 fails, giving 3 and a wait of 3 intervals; attempt 3 fails and 4 exceeds
			// 3, returning false. A client error returns false at once, without retrying.
			var retryCount = 1;
			List<Models.OrganizationActivationStatus> statusResp = null;
			while (true)
			{
				statusResp = client.GetStatus(out HttpStatusCode code);
				if (code.IsClientError())
				{
					_logger.Error($"Client error on get status. StatusCode: {code}",
						methodName: nameof(UpdateActivationStatusInternal));
					return false;
				}

				// A null list is treated like a server error and retried, even when the status
				// code itself is not an error.
				if (!code.IsServerError() && statusResp != null)
				{
					break;
				}

				_logger.Warn(
					$"Server error on get status. StatusCode: {code}. RetryCount: {retryCount}/{maxServerErrorRetryCount}",
					methodName: nameof(UpdateActivationStatusInternal));
				retryCount++;
				if (retryCount > maxServerErrorRetryCount)
				{
					_logger.Error(
						$"Server error on get status. StatusCode: {code}. Retry count exceeded",
						methodName: nameof(UpdateActivationStatusInternal));
					return false;
				}

				try
				{
					// Dispose cancels this wait through the token; the resulting exception ends
					// the update with false.
					Task.Delay(retryCount * minServerErrorUpdateInterval, disposeTokenSource.Token).GetAwaiter()
						.GetResult();
				}
				catch (Exception ex)
				{
					_logger.Warn("Skip waiting on retry", ex, nameof(UpdateActivationStatusInternal));
					return false;
				}
			}

			// When no entry matches this crmId, the status falls back to DEACTIVATE. The setter
			// raises an event only if this differs from the saved value.
			var status = statusResp?.FirstOrDefault(o => o.CrmId == crmId);
			Status = status?.Status ?? OrganizationActivationStatus.DEACTIVATE;
			return true;
		}

		private void StopStatusUpdater()
		{
			// Exchange with null ensures only one caller disposes the worker, whether it is the
			// run limit or Dispose.
			Interlocked.Exchange(ref statusUpdater, null)?.Dispose();
		}

		public void Dispose()
		{
			// The flag is set first so running tasks bail out. Cancelling the token then wakes the
			// start delay and any retry wait.
			disposed = true;
			disposables.Dispose();
			disposeTokenSource.Cancel();
			StopStatusUpdater();
			disposeTokenSource.Dispose();
			updateCount = 0;
			client?.Dispose();
		}
	}
}
