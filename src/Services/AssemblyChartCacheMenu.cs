/*
 * Adds a plugins-menu button that resets the given assembly chart cache and then confirms with an
 * OK popup.
 */
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Services;
using System;

namespace Brarovo.Front.Api.WebKDS.Services
{
    internal static class AssemblyChartCacheMenu
    {
        internal static IDisposable Register(IAssemblyChartCacheReset cache)
        {
            if (cache == null)
            {
                // With no cache there is nothing to reset, so no button is added and callers get
                // null instead of a disposable.
                return null;
            }

            return PluginContext.Operations.AddButtonToPluginsMenu(
                PluginLocalResources.ResetAssemblyChartCacheButtonCaption,
                context =>
                {
                    cache.ResetCache();
                    context.Item1.ShowOkPopup(
                        PluginLocalResources.KitchenScreenTitle,
                        PluginLocalResources.AssemblyChartCacheResetConfirmation);
                });
        }
    }
}
