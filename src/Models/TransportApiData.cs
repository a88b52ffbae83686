using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Полные данные для передачи клиентам
    /// </summary>
    public class TransportApiData
    {
        /// <summary>
        /// Информация о терминале/заведении
        /// </summary>
        [JsonProperty("terminal")]
        public TerminalInfo Terminal { get; set; }

        /// <summary>
        /// Список экранов
        /// </summary>
        [JsonProperty("screens")]
        public List<KdsScreenDto> Screens { get; set; } = new List<KdsScreenDto>();

        /// <summary>
        /// Словарь ролей по Id
        /// </summary>
        [JsonProperty("roles")]
        public Dictionary<Guid, KdsRoleDto> Roles { get; set; } = new Dictionary<Guid, KdsRoleDto>();

        /// <summary>
        /// Словарь очередей по Id
        /// </summary>
        [JsonProperty("queues")]
        public Dictionary<Guid, KdsQueueDto> Queues { get; set; } = new Dictionary<Guid, KdsQueueDto>();

        /// <summary>
        /// Словарь типов очередей по Id
        /// </summary>
        [JsonProperty("queueTypes")]
        public Dictionary<Guid, KdsQueueTypeDto> QueueTypes { get; set; } = new Dictionary<Guid, KdsQueueTypeDto>();

        /// <summary>
        /// Словарь групп очередей по Id
        /// </summary>
        [JsonProperty("queueGroups")]
        public Dictionary<Guid, KdsQueueGroupDto> QueueGroups { get; set; } = new Dictionary<Guid, KdsQueueGroupDto>();
    }
}
