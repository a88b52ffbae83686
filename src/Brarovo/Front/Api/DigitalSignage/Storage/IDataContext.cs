using System;

using Brarovo.Front.Api.DigitalSignage.Storage.Contracts.Entities;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    /// <summary>
    /// Data context.
    /// </summary>
    public interface IDataContext : IDisposable
    {
        /// <summary>
        /// Saves terminal settings settings.
        /// </summary>
        /// <param name="settings">Settings to save.</param>
        void SaveSettings(TerminalSetting settings);

        /// <summary>
        /// Gets terminal settings settings.
        /// </summary>
        /// <returns>Terminal settings.</returns>
        TerminalSetting GetSettings();
    }
}
