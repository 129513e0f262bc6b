/*
 * On the main terminal, watches order change notifications and, for orders registered through
 * AddOrder, posts the converted order as signed JSON to the configured callback URL. Request,
 * response and errors are logged. Init must be called after construction to subscribe. The
 * subscription is kept on a stack that Dispose empties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Http.Signature;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models;
using Brarovo.Front.Api.MiriZo.Properties;

namespace Brarovo.Front.Api.MiriZo.Orders
{
	public class OrderChangeNotificationManager : IDisposable
	{
		private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
		private static readonly PluginLogger _logger = new PluginLogger(nameof(OrderChangeNotificationManager));
		private CancellationTokenSource cts;
		private bool isMainTerminal;
		private HashSet<Guid> orders = new HashSet<Guid>();

		public OrderChangeNotificationManager()
		{
			// Read once at construction; Init relies on it to decide whether to subscribe at all.
			isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
			cts = new CancellationTokenSource();
		}

		public void Init()
		{
			if (isMainTerminal)
			{
				// Only the main terminal subscribes, so on other terminals AddOrder has no visible
				// effect.
				subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(c => OrderChanged(c)));
			}
		}

		private void OrderChanged(EntityChangedEventArgs<IOrder> args)
		{
			try
			{
				// Changes to orders that were never passed to AddOrder are ignored. AddOrder is
				// the only writer of this set.
				if (orders.Contains(args.Entity.Id))
				{
					var order = OrderConverter.ConvertToOrder(args.Entity);
					var url = Settings.Default.callback_url;
					using (var wc = new WebClient())
					{
						var jsonData = JsonConvert.SerializeObject(order);
						wc.Headers.Add("Content-Type", "application/json");
						// The signature is computed over the exact string that is uploaded, so the
						// body must not be re-serialized after this line.
						wc.Headers.Add("Signature", SignatureHelper.GenerateSignature(jsonData));
						wc.Encoding = Encoding.UTF8;
						try
						{
							_logger.InfoOrder("POST to URL: " + url, args.Entity, nameof(OrderChanged));
							_logger.InfoOrder("Request: " + jsonData, args.Entity, nameof(OrderChanged));
							// UploadString uses POST by default. A new WebClient is created for
							// each notified change.
							var response = wc.UploadString(url, jsonData);
							_logger.InfoOrder("Response: " + response, args.Entity, nameof(OrderChanged));
						}
						catch (WebException ex)
						{
							// An HTTP error status still carries the server's reply in
							// ex.Response, and its body is logged. When there is no response, such
							// as on a connection failure, only the exception is logged.
							using (var resp = ex.Response)
							{
								var stream = resp?.GetResponseStream();
								if (stream != null)
								{
									using (var sr = new StreamReader(stream))
									{
										_logger.ErrorOrder("WebException response: " + sr.ReadToEnd(), args.Entity, ex,
											nameof(OrderChanged));
									}
								}
								else
								{
									_logger.ErrorOrder("WebException on request", args.Entity, ex,
										nameof(OrderChanged));
								}
							}
						}
						catch (Exception ex)
						{
							_logger.ErrorOrder("Error on send request", args.Entity, ex, nameof(OrderChanged));
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Catches conversion and serialization failures as well, so the notification
				// handler itself does not throw.
				_logger.ErrorOrder("Error", args.Entity, ex, nameof(OrderChanged));
			}
		}

		public void AddOrder(Guid orderId)
		{
			this.orders.Add(orderId);
		}

		public void Dispose()
		{
			cts?.Cancel();
			cts?.Dispose();
			// Subscriptions are disposed in the reverse of the order in which they were added.
			while (subscriptions.Count > 0)
				subscriptions.Pop().Dispose();
		}
	}
}
