/*
 * Creates and finds PaymentData records that tie an order payment to an external request. Find
 * filters the order's payments to the given payment type and reads each card item's additional
 * data as JSON. It returns the first record that IsSameRequest matches, or null when the order,
 * its payments or the type is null, or nothing matches.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.MiriZo.Models;
using System;
using System.Linq;

namespace Brarovo.Front.Api.MiriZo.Helpers
{
    public static class PaymentDataHelper
    {
        public static PaymentData Create(Guid requestId, string pointOfSaleName, string drasarenPurchaseId)
        {
            return new PaymentData
            {
                id = requestId,
                name = pointOfSaleName,
                drasarenPurchaseId = drasarenPurchaseId
            };
        }

        public static PaymentData Find(IOrder order, IPaymentType paymentType, Guid requestId, string drasarenPurchaseId)
        {
            if(order?.Payments == null || paymentType == null)
            {
                return null;
            }

            var payments = order.Payments.Where(x => x.Type.Id == paymentType.Id);
            foreach (var p in payments)
            {
                var paymentData = Deserialize(p);
                if (IsSameRequest(paymentData, requestId, drasarenPurchaseId))
                {
                    return paymentData;
                }
            }

            return null;
        }

        public static bool IsSameRequest(PaymentData paymentData, Guid requestId, string drasarenPurchaseId)
        {
            if (paymentData == null)
            {
                return false;
            }

            // A request id match wins outright. The purchase id is compared only when the argument
            // is non-empty, so an empty one never matches by that route.
            if (paymentData.id == requestId)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(drasarenPurchaseId))
            {
                return paymentData.drasarenPurchaseId == drasarenPurchaseId;
            }

            return false;
        }

        private static PaymentData Deserialize(IPaymentItem payment)
        {
            // Only card payment items carry the record; any other item yields null, which
            // IsSameRequest rejects.
            if (!(payment?.AdditionalData is CardPaymentItemAdditionalData cardAdditionalData))
            {
                return null;
            }

            // CustomData is preferred, and CardNumber is read only when CustomData is null. An
            // empty CustomData is kept and therefore yields null.
            var rawData = cardAdditionalData.CustomData ?? cardAdditionalData.CardNumber;
            // Malformed JSON makes DeserializeObject throw, and the exception propagates out of
            // Find.
            return string.IsNullOrEmpty(rawData) ? null : JsonConvert.DeserializeObject<PaymentData>(rawData);
        }
    }
}
