using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Модель настроек терминала
    /// </summary>
    public class TerminalInfo
    {
        /// <summary>
        /// Идентификатор терминала
        /// </summary>
        [JsonProperty("guid")]
        public System.Guid Guid { get; set; }

        [JsonProperty("organizationGuid")]
        public System.Guid OrganizationGuid { get; set; }

        /// <summary>
        /// Имя устройства
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        /// <inheritdoc cref="Models.KdsSettingsData.Screens"/>
        [JsonProperty("screensGuids")]
        public System.Collections.Generic.List<System.Guid> ScreensGuids { get; set; } = new System.Collections.Generic.List<System.Guid>();
        
        [JsonProperty("revision")]
        public long Revision { get; set; }

        [JsonProperty("cookModeEnabled")]
        public bool CookModeEnabled { get; set; }
    }

    /// <summary>
    /// Data may be null, in which case ToScreenListResponse returns an empty screen list with this
    /// Revision.
    /// </summary>
    public class TerminalSettings
    {
        /// <summary>
        /// KdsSettingsData — тот же формат, что в SPA: screens, roles, queues, queueTypes, multiWorkshop* и т.д.
        /// </summary>
        public KdsSettingsData Data { get; set; }

        /// <summary>
        /// Номер ревизии загружаемого документа. -2, чтобы учитывать что первоначально может загужаться например -1.
        /// </summary>
        public long Revision { get; set; } = -2;
    }

}
