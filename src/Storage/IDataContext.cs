/*
 * Disposable store that saves and loads a single TerminalSetting.
 */
using System;
using Brarovo.Front.Api.WebKDS.Storage.Contracts.Entities;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public interface IDataContext : IDisposable
    {
        // Save settings
        void SaveSettings(TerminalSetting settings);

        // Get settings
        TerminalSetting GetSettings();
    }
}
