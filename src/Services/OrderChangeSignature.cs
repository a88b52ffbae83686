/*
 * Builds a change signature for an order as a sequence of name=value; pairs written in a fixed
 * order, so equal field values always produce the same string. Values are formatted with the
 * invariant culture and escaped, so separators inside a value cannot shift pair boundaries, and
 * null has its own marker. Collections contribute only their element count. Any exception while
 * reading the order yields null instead of a partial string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Builds a deterministic textual signature of an order from the fields that can change over its lifetime.
    /// Two snapshots of the same order produce the same signature unless some of those fields changed.
    /// </summary>
    internal static class OrderChangeSignature
    {
        /// <summary>
        /// The marker is two characters, a backslash and a zero. A real backslash-zero value is
        /// escaped to two backslashes and a zero, so it never equals the marker.
        /// </summary>
        private const string NullMarker = "\\0";

        /// <summary>
        /// Returns the signature of the order, or null when the order is null or its data cannot be read.
        /// </summary>
        public static string Build(IOrder order)
        {
            if (order == null)
            {
                return null;
            }

            try
            {
                var sb = new StringBuilder(160);
                Append(sb, "status", order.Status);
                Append(sb, "number", order.Number);
                Append(sb, "result", order.ResultSum);
                // Stored as a flag, so the signature changes when the paid state flips. Payments
                // that fall short of the total by no more than the tolerance count as paid.
                Append(sb, "isPaid", order.ProcessedPaymentsSum >= order.ResultSum - OrderPaymentConstants.PaidAmountTolerance);
                Append(sb, "external", order.ExternalNumber);
                Append(sb, "tab", order.TabName);
                Append(sb, "comment", order.Comment);
                Append(sb, "origin", order.OriginName);
                Append(sb, "type", order.OrderType?.Id);
                Append(sb, "waiter", order.Waiter?.Name);
                Append(sb, "open", order.OpenTime);
                Append(sb, "topPriority", order.IsTopCookingPriority);
                Append(sb, "priority", order.CookingPriority);
                Append(sb, "items", Count(order.Items));
                Append(sb, "tables", Count(order.Tables));
                Append(sb, "guests", Count(order.Guests));

                if (order is IDeliveryOrder delivery)
                {
                    // Only available on delivery orders.
                    Append(sb, "deliveryClient", delivery.ClientName);
                    Append(sb, "deliveryExpected", delivery.ExpectedDeliverTime);
                }

                return sb.ToString();
            }
            catch (Exception error)
            {
                TryLogWarn($"[OrderChangeSignature] Failed to build signature for order {order.Id}: {error.Message}");
                return null;
            }
        }

        private static int Count<T>(IEnumerable<T> source)
        {
            if (source == null)
            {
                return 0;
            }

            // Uses the collection's Count when it is exposed and enumerates only otherwise; a null
            // source counts as zero.
            return source is ICollection<T> collection
                ? collection.Count
                : source is IReadOnlyCollection<T> readOnlyCollection
                    ? readOnlyCollection.Count
                    : System.Linq.Enumerable.Count(source);
        }

        private static void Append(StringBuilder sb, string name, object value)
        {
            sb.Append(name).Append('=').Append(Format(value)).Append(';');
        }

        private static string Format(object value)
        {
            if (value == null)
            {
                return NullMarker;
            }

            // IFormattable values such as numbers, dates and enums use the invariant culture, so
            // the result does not depend on the current thread's culture.
            string formatted = value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value.ToString();
            if (formatted == null)
            {
                return NullMarker;
            }

            if (formatted.IndexOf(';') < 0 && formatted.IndexOf('=') < 0 && formatted.IndexOf('\\') < 0)
            {
                return formatted;
            }

            // The backslash is escaped first so that the backslashes added for ; and = are not
            // doubled again; for example, a;b becomes a\;b.
            return formatted.Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=");
        }

        private static void TryLogWarn(string message)
        {
            try
            {
                PluginContext.Log.Warn(message);
            }
            catch
            {
            }
        }
    }
}
