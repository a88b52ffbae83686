using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// DTO ответа API транспортного сервера.
    /// Соответствует формату ответа каждого эндпоинта.
    /// </summary>
    public class TransportApiResponse
    {
        /// <summary>
        /// Ошибка (да/нет).
        /// </summary>
        [JsonProperty("error")]
        public bool Error { get; set; }

        /// <summary>
        /// Предупреждения (да/нет).
        /// </summary>
        [JsonProperty("warning")]
        public bool Warning { get; set; }

        /// <summary>
        /// Ревизия данных.
        /// </summary>
        [JsonProperty("revision")]
        public long Revision { get; set; }

        /// <summary>
        /// Ошибка валидации формы на экране входа
        /// </summary>
        [JsonProperty("formValidationError")]
        public bool FormValidationError { get; set; }

        /// <summary>
        /// Режим Cook — если активен, KDS автоматически включает переход блюд в «Готовится».
        /// </summary>
        [JsonProperty("cookModeEnabled")]
        public bool? CookModeEnabled { get; set; }

        /// <summary>
        /// Максимальное время готовки в минутах для алгоритма балансировки.
        /// </summary>
        [JsonProperty("balancerMaxOrderLifetimeMinutes")]
        public int? BalancerMaxOrderLifetimeMinutes { get; set; }

        /// <summary>
        /// Время хранения завершённых заказов в минутах — после «Положить» заказ
        /// остаётся в «Вынесенных» до истечения этого срока.
        /// </summary>
        [JsonProperty("balancerFinishedRetentionMinutes")]
        public int? BalancerFinishedRetentionMinutes { get; set; }

        /// <summary>
        /// Информация о терминале из ответа сервера.
        /// </summary>
        [JsonProperty("terminal")]
        public TerminalInfo Terminal { get; set; }

        /// <summary>
        /// Список экранов KDS.
        /// </summary>
        [JsonProperty("screens")]
        public List<KdsScreenDto> Screens { get; set; } = new List<KdsScreenDto>();

        /// <summary>
        /// Словарь ролей пользователей (Guid → KdsRoleDto).
        /// </summary>
        [JsonProperty("roles")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsRoleDto>))]
        public Dictionary<Guid, KdsRoleDto> Roles { get; set; } = new Dictionary<Guid, KdsRoleDto>();

        /// <summary>
        /// Словарь очередей (Guid → KdsQueueDto).
        /// </summary>
        [JsonProperty("queues")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueDto>))]
        public Dictionary<Guid, KdsQueueDto> Queues { get; set; } = new Dictionary<Guid, KdsQueueDto>();

        /// <summary>
        /// Словарь типов очередей (Guid → KdsQueueTypeDto).
        /// </summary>
        [JsonProperty("queueTypes")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueTypeDto>))]
        public Dictionary<Guid, KdsQueueTypeDto> QueueTypes { get; set; } = new Dictionary<Guid, KdsQueueTypeDto>();

        /// <summary>
        /// Словарь групп очередей (Guid → KdsQueueGroupDto).
        /// </summary>
        [JsonProperty("queueGroups")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueGroupDto>))]
        public Dictionary<Guid, KdsQueueGroupDto> QueueGroups { get; set; } = new Dictionary<Guid, KdsQueueGroupDto>();
    }
}
