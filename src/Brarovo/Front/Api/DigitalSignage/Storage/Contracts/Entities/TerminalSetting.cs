using System;
using Brarovo.Front.Api.DigitalSignage.Models;

namespace Brarovo.Front.Api.DigitalSignage.Storage.Contracts.Entities
{
    /// <summary>
    /// Настройки терминала.
    /// </summary>
    public sealed class TerminalSetting
    {
        /// <summary>
        /// Идентификатор.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Версия данных.
        /// </summary>
        public long Revision { get; set; }

        /// <summary>
        /// Данные настроек.
        /// </summary>
        public KdsSettingsData Data { get; set; }
    }
}
