/*
 * Contract exposing a concurrent string-keyed screen cache, per-order screen updates optionally
 * limited to one screen, and forced notifications for one screen.
 */
using Brarovo.Front.Api.WebKDS.Models;
using System;
using System.Collections.Concurrent;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public interface IScreenUpdateService
    {
        ConcurrentDictionary<string, WebKDSScreen> CachedOrders { get; }
        void UpdateScreen(string eventName, Guid kitchenOrderId, string screenCode = null);
        void ForceNotifyScreen(string eventName, string screenCode);
    }
}
