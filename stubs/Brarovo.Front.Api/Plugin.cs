// Stand-in for the Front host's plug-in contract, plug-in attributes and UI service
// (Brarovo.Front.Api, .Attributes, .UI).
using System;

namespace Brarovo.Front.Api
{
    /// <summary>A plug-in the host loads; the host disposes it when it stops.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }
}

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>Names the licence module a plug-in belongs to.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.UI
{
    /// <summary>The host's dialogs. This stand-in has no screen: a dialog is written to the host log.</summary>
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }

    /// <summary>What a plug-ins menu button is pressed with, besides the view manager.</summary>
    public interface IPluginMenuContext
    {
        string Caption { get; }
    }
}
