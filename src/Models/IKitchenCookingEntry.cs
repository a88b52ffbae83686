/*
 * Common read-only contract for kitchen order entries: a deletion flag, two kinds of status, and
 * nullable timestamps for printing, estimated start, four numbered processing stages and
 * completion.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Общий интерфейс для любой позиции кухонного заказа, имеющей служебные поля
    /// приготовления/статуса/времени.
    /// </summary>
    public interface IKitchenCookingEntry
    {
        bool Deleted { get; }
        /// <summary>
        /// Both statuses are exposed side by side; the first uses the KDS item kitchen status type.
        /// </summary>
        KDSItemKitchenStatus KitchenStatus { get; }
        /// <summary>
        /// The second status uses the web kitchen status type.
        /// </summary>
        WebKitchenStatus CookingStatus { get; }
        DateTime? PrintTime { get; }
        DateTime? EstimatedCookingBeginTime { get; }
        DateTime? Processing1BeginTime { get; }
        /// <summary>
        /// The four stage start times are separate properties, numbered 1 to 4.
        /// </summary>
        DateTime? Processing2BeginTime { get; }
        DateTime? Processing3BeginTime { get; }
        DateTime? Processing4BeginTime { get; }
        DateTime? ProcessingCompleteTime { get; }
    }
}
