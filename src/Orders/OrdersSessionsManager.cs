/*
 * Holds an order open for editing by running a continuous operation whose session waits on a
 * per-order semaphore until it is released or a deadline passes. Three dictionaries keyed by order
 * id hold the semaphore, the operation session, and the deadline. BlockOrder starts the hold,
 * RefreshOrderBlock moves the deadline, and UnblockOrder releases it. Other code fetches the held
 * session through GetOrderSession to edit inside that operation. The waiting operation clears
 * entries only if its own semaphore is still registered, so a newer block for the same order
 * survives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;

namespace Brarovo.Front.Api.MiriZo.Orders
{
	public class OrdersSessionsManager : IDisposable
	{
		private static readonly PluginLogger _logger = new PluginLogger(nameof(OrdersSessionsManager));

		private ConcurrentDictionary<Guid, Semaphore> semaphores;
		private ConcurrentDictionary<Guid, IOperationService> sessions;

		/// <summary>
		/// Новое время блокировки заказа в моменте.
		/// Значение используется в блокирующей операции, и отмечает новое время, до которого необходимо ждать.
		/// </summary>
		private ConcurrentDictionary<Guid, DateTime> refreshTimes;

		private readonly string crmId;

		public OrdersSessionsManager()
		{
			semaphores = new ConcurrentDictionary<Guid, Semaphore>();
			sessions = new ConcurrentDictionary<Guid, IOperationService>();
			refreshTimes = new ConcurrentDictionary<Guid, DateTime>();
			crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
		}


		public void Dispose()
		{
			foreach (var semaphore in semaphores)
			{
				semaphore.Value?.Dispose();
			}
		}

		public IOperationService GetOrderSession(IOrder order)
		{
			// Returns null when no block is active. It also returns null until the operation
			// callback has registered the session, so a call right after BlockOrder can still see
			// null.
			return sessions.TryGetValue(order.Id, out var operationService) ? operationService : null;
		}

		public IOperationService GetOrderSession(Guid orderId)
		{
			return sessions.TryGetValue(orderId, out var operationService) ? operationService : null;
		}

		/// <summary>
		/// Блокировка заказа для редактирования
		/// </summary>
		/// <param name="order"></param>
		/// <param name="seconds"></param>
		public void BlockOrder(IOrder order, int seconds)
		{
			// Any earlier block of the same order is released first, so the new block replaces it
			// rather than failing TryAdd.
			UnblockOrderInternal(order.Id);
			// Initial count 0 and maximum 1: the waiter stays blocked until a single Release.
			var sm = new Semaphore(0, 1);
			semaphores.TryAdd(order.Id, sm);
			refreshTimes.TryAdd(order.Id, DateTime.UtcNow.AddSeconds(seconds));
			_logger.InfoOrder($"Order blocked for {seconds} seconds", order, nameof(BlockOrder));
			PluginContext.Operations.ExecuteContinuousOperation((os) =>
			{
				os.ChangeOrderComment("Order editing by DrasarenRest...", os.GetOrderById(order.Id),
					CredentialsHelper.GetCredentials());
				// The session is published only inside the operation, so GetOrderSession returns
				// the live session while the wait below is running.
				sessions.AddOrUpdate(order.Id, os, (old, o) => os);
				bool operationCompleted = WaitForReleaseOrTimeout(order.Id, sm);
				_logger.InfoOrder(
					operationCompleted
						? "Order editing operation completed: semaphore released"
						: "Order editing operation completed: semaphore wait timed out", order,
					nameof(BlockOrder));
				// Removes the entry only if it still maps to this semaphore. If
				// UnblockOrderInternal or a newer BlockOrder has already replaced it, the removal
				// fails and the newer entries are left intact.
				if (((ICollection<KeyValuePair<Guid, Semaphore>>) semaphores).Remove(
					new KeyValuePair<Guid, Semaphore>(order.Id, sm)))
				{
					sm.Dispose();
					refreshTimes.TryRemove(order.Id, out _);
					sessions.TryRemove(order.Id, out _);
				}
			});
		}

		/// <summary>
		/// Разблокировка сессии редактирования заказа
		/// </summary>
		/// <param name="id"></param>
		public void UnblockOrder(Guid id)
		{
			if (UnblockOrderInternal(id))
			{
				_logger.Info($"Order {id} unblocked", nameof(UnblockOrder));
			}
		}

		/// <summary>
		/// Обновляет время блокировки заказа
		/// </summary>
		/// <param name="orderId"></param>
		/// <param name="seconds"></param>
		public void RefreshOrderBlock(Guid orderId, int seconds)
		{
			if (!semaphores.ContainsKey(orderId))
			{
				_logger.InfoOrder($"Cannot refresh order block: no active block", orderId,
					nameof(RefreshOrderBlock));
				return;
			}

			// Overwrites the deadline that the waiter loop rereads every second at most. A value
			// of 0 seconds makes the waiter time out at its next check.
			refreshTimes[orderId] = DateTime.UtcNow.AddSeconds(seconds);
			_logger.InfoOrder($"Order block refreshed for {seconds} seconds", orderId, nameof(RefreshOrderBlock));
		}

		private bool WaitForReleaseOrTimeout(Guid orderId, Semaphore sm)
		{
			// The loop also ends, returning false, when the deadline entry has been removed by an
			// unblock.
			while (refreshTimes.TryGetValue(orderId, out var refreshTime))
			{
				TimeSpan delta = refreshTime - DateTime.UtcNow;
				if (delta <= TimeSpan.Zero)
				{
					return false;
				}

				// Waits at most one second so refreshed deadlines are noticed. For example, a 45 s
				// remainder waits 1 s, and a 0.3 s remainder waits 0.3 s.
				var sleepTime = TimeSpan.FromSeconds(Math.Min(1, delta.TotalSeconds));
				try
				{
					if (sm.WaitOne(sleepTime))
					{
						return true;
					}
				}
				catch (ObjectDisposedException)
				{
					// UnblockOrderInternal, or a newer block of the same order, released and
					// disposed this semaphore between two waits.
					return true;
				}
			}

			return false;
		}

		private bool UnblockOrderInternal(Guid id)
		{
			// The deadline is removed before the semaphore, so a waiter that wakes on timeout
			// finds no deadline and stops looping.
			refreshTimes.TryRemove(id, out _);
			var removed = semaphores.TryRemove(id, out var semaphore);
			if (removed)
			{
				try
				{
					// Release wakes the waiting operation. Because Dispose follows at once, the
					// waiter may instead get ObjectDisposedException, which it also treats as
					// released.
					semaphore?.Release();
					_logger.InfoOrder("Order semaphore released, operation completed", id,
						nameof(UnblockOrderInternal));
				}
				catch (Exception ex)
				{
					_logger.ErrorOrder($"Error while releasing order semaphore", id, ex,
						nameof(UnblockOrderInternal));
				}
				finally
				{
					semaphore?.Dispose();
					// The session is dropped here too; the waiter's own cleanup then finds its
					// pair gone and skips.
					sessions.TryRemove(id, out _);
				}
			}

			return removed;
		}
	}
}
