/*
 * Adds a plugins-menu button that clears the assembly chart cache through the given reset
 * interface and then shows the operator a confirmation popup. A null cache registers nothing and
 * returns null.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Registers the operator-facing plugins-menu action that drops every cached assembly chart at once.
    /// </summary>
    internal static class AssemblyChartCacheMenu
    {
        internal static IDisposable Register(IAssemblyChartCacheReset cache)
        {
            if (cache == null)
            {
                return null;
            }

            return PluginContext.Operations.AddButtonToPluginsMenu(
                Brarovo.Front.Api.WebKDS.Resources.PluginLocalResources.ResetAssemblyChartCacheButtonCaption,
                context =>
                {
                    // The reset runs before the popup, so the confirmation is shown only after the
                    // cache is cleared.
                    cache.ResetCache();
                    context.Item1.ShowOkPopup(
                        Brarovo.Front.Api.WebKDS.Resources.PluginLocalResources.KitchenScreenTitle,
                        Brarovo.Front.Api.WebKDS.Resources.PluginLocalResources.AssemblyChartCacheResetConfirmation,
                        null);
                });
        }
    }
}
