using System;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Storage.Contracts.Entities
{
    /// <summary>
    /// Pairs a Guid identifier and a 64-bit revision number with a KdsSettingsData payload.
    /// </summary>
    public sealed class TerminalSetting
    {
        public Guid Id { get; set; }
        public Int64 Revision { get; set; }
        public KdsSettingsData Data { get; set; }
    }
}
