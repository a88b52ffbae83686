using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Одно распределение позиции в конкретную очередь.
    /// </summary>
    public class BalanceAssignment
    {
        /// <summary>Идентификатор KDS-элемента заказа, который назначен в очередь</summary>
        public Guid ItemId { get; set; }

        /// <summary>Идентификатор кухонной точки, для которой была распределена позиция заказа</summary>
        public Guid CookingPlaceId { get; set; }

        /// <summary>Идентификатор типа очереди, на основании которого выполнен выбор очереди</summary>
        public string QueueTypeId { get; set; }

        /// <summary>Код очереди, в которую новый KDS node-заказ получил соответствующую позицию</summary>
        public string QueueCode { get; set; }

        /// <summary>Человекочитаемое имя очереди</summary>
        public string QueueName { get; set; }

        /// <summary>Id очереди</summary>
        public string QueueId { get; set; }

        /// <summary>Признак завершённого распределения позиции, не исполнено ли блюдо на кухонной точке, выбранной по очереди</summary>
        public bool IsFinished { get; set; }

        /// <summary>Кэш вычисления IsActive: item не удалён и блюдо не готово</summary>
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Снимок конфигурации балансировки из настроек KDS.
    /// Строится один раз при веб-сессии на основе <see cref="KdsSettingsData"/>.
    /// Является источником правды о связях между очередными типами, кухонными точками и очередями,
    /// «подсоединяет» нужные индексы на время жизни веб-сессии (до следующего обновления настроек).
    /// </summary>
    public class BalanceData
    {
        /// <summary>Список очередных типов, у которых отмечена галочка «Все кухонные точки»</summary>
        public List<string> QueueTypesWithAllCookingPlaces { get; set; } = new List<string>();

        /// <summary>Список кухонных точек, как отдельных групп очередных типов</summary>
        public Dictionary<string, List<string>> QueueTypesByCookingPlace { get; set; }
            = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Список очередей, как отдельных групп очередных типов</summary>
        public Dictionary<string, List<QueueInfo>> QueuesByQueueType { get; set; }
            = new Dictionary<string, List<QueueInfo>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Список очередей, как отдельных групп более сложной структуры данных в сравнении с кухинными точками и очередными типами</summary>
        public Dictionary<string, QueueInfo> QueuesByCode { get; set; }
            = new Dictionary<string, QueueInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Создаёт балансировочные данные из ответа кухонного сервера (GET /api/settings).
        /// Вызывать один раз при открытии сессии; результат не меняется до следующего переконнекта.
        /// </summary>
        public static BalanceData Create(KdsSettingsData settings)
        {
            // A null settings object yields an empty snapshot rather than null, so callers can
            // query it without checks.
            var data = new BalanceData();
            if (settings == null)
                return data;

            // Очередные типы: Guid → QueueTypeDto
            if (settings.QueueTypes != null)
            {
                foreach (var kvp in settings.QueueTypes)
                {
                    var qt = kvp.Value;
                    // Null entries in the dictionary are skipped instead of failing the whole
                    // build.
                    if (qt == null) continue;

                    var typeId = qt.Guid.ToString();

                    // Types marked for all cooking places go into their own list and are also
                    // still indexed by any place listed below.
                    if (qt.AllPlaces)
                    {
                        data.QueueTypesWithAllCookingPlaces.Add(typeId);
                    }

                    // Добавляем тип ко всем кухонным точкам этого типа.
                    // CookingPlaces / PlaceIds — Guid-строки кухонных точек.
                    var places = qt.PlaceIds ?? new List<string>();
                    var cookingPlaces = qt.CookingPlaces ?? new List<string>();

                    // PlaceIds and CookingPlaces are merged case-insensitively, so a place given
                    // in both lists, or in different letter case, is indexed only once.
                    var allPlaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in places) allPlaces.Add(p);
                    foreach (var p in cookingPlaces) allPlaces.Add(p);

                    foreach (var placeId in allPlaces)
                    {
                        // Empty place ids cannot be looked up later, so they are not indexed.
                        if (string.IsNullOrEmpty(placeId)) continue;
                        if (!data.QueueTypesByCookingPlace.TryGetValue(placeId, out var typeList))
                        {
                            typeList = new List<string>();
                            data.QueueTypesByCookingPlace[placeId] = typeList;
                        }
                        // Contains keeps each type listed once per place even when several type
                        // entries share a Guid.
                        if (!typeList.Contains(typeId))
                            typeList.Add(typeId);
                    }
                }
            }

            // Очереди: Guid queue → KdsQueueDto { Code, Name, QueueTypeGuid: Guid, ExcludedPlaceIds: List<string> }
            if (settings.Queues != null)
            {
                foreach (var kvp in settings.Queues)
                {
                    var queueDto = kvp.Value;
                    // Inactive queues are left out of both indexes, so they never become balancing
                    // candidates.
                    if (queueDto == null || !queueDto.IsActive) continue;

                    var typeId = queueDto.QueueTypeGuid.ToString();

                    var qi = new QueueInfo
                    {
                        Id = queueDto.Guid.ToString(),
                        Code = queueDto.Code ?? "",
                        Name = queueDto.Name ?? "",
                        TypeId = typeId,
                        ExcludedCookingPlaces = new HashSet<string>(
                            queueDto.ExcludedPlaceIds ?? new List<string>(),
                            StringComparer.OrdinalIgnoreCase),
                        BalancingStartStatus = queueDto.BalancingStartStatus,
                        BalancingEndStatus = queueDto.BalancingEndStatus,
                    };

                    // Queues are grouped by their type Guid string, which matches the type ids
                    // built above, since both come from Guid.ToString().
                    if (!data.QueuesByQueueType.TryGetValue(typeId, out var list))
                    {
                        list = new List<QueueInfo>();
                        data.QueuesByQueueType[typeId] = list;
                    }
                    list.Add(qi);

                    var code = qi.Code;
                    // Queues without a code appear only in QueuesByQueueType; for a repeated code
                    // the last queue wins in QueuesByCode.
                    if (!string.IsNullOrEmpty(code))
                        data.QueuesByCode[code] = qi;
                }
            }

            return data;
        }

        /// <summary>
        /// Возвращает список ID очередных типов, применимых для данной кухонной точки.
        /// Включает типы с AllPlaces=true и типы, явно связанные с кухонной точкой.
        /// </summary>
        public List<string> GetApplicableQueueTypeIds(string cookingPlaceId)
        {
            // Copied so that adding place-specific types never alters
            // QueueTypesWithAllCookingPlaces. All-places types come first, then place types not
            // already present.
            var result = new List<string>(QueueTypesWithAllCookingPlaces);

            // A null or empty place id gets only the all-places types.
            if (!string.IsNullOrEmpty(cookingPlaceId) &&
                QueueTypesByCookingPlace.TryGetValue(cookingPlaceId, out var placeTypes))
            {
                foreach (var typeId in placeTypes)
                {
                    if (!result.Contains(typeId))
                        result.Add(typeId);
                }
            }

            return result;
        }

        /// <summary>
        /// Возвращает список очередей для данного типа, исключая те очереди,
        /// для которых данная кухонная точка указана как исключённая.
        /// </summary>
        public List<QueueInfo> GetCandidateQueues(string queueTypeId, string cookingPlaceId)
        {
            // An unknown type id gives an empty list rather than throwing.
            if (!QueuesByQueueType.TryGetValue(queueTypeId, out var queues))
                return new List<QueueInfo>();

            // A null place id is compared as "", so it excludes only queues that list an empty
            // place id.
            return queues.Where(q => !q.ExcludedCookingPlaces.Contains(cookingPlaceId ?? "")).ToList();
        }
    }
}
