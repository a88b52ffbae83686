/*
 * Builds, in one pass over the KDS settings, the lookup tables that decide which queues can take a
 * dish from a given cooking place. Create reads queue types first, recording each type's balancing
 * mode and the places it covers, then reads active queues, grouping them by type id and indexing
 * them by code. Each queue copies the mode of its type. GetApplicableQueueTypeIds gives the type
 * ids for a place, and GetCandidateQueues turns one type id plus that place into the queues that
 * do not exclude the place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Models.Balancing
{
    /// <summary>
    /// Балансировочные данные из настроек KDS — кэшируемые структуры для быстрого матчинга.
    /// </summary>
    public class BalanceData
    {
        /// <summary>
        /// ID типов очередей, применимых ко всем цеховым местам
        /// (AllPlaces либо не задано ни одного места в PlaceIds и CookingPlaces).
        /// </summary>
        public List<string> QueueTypesWithAllCookingPlaces { get; set; } = new List<string>();

        /// <summary>
        /// Mapping cooking_place_id → list of queue type IDs (OrdinalIgnoreCase).
        /// </summary>
        public Dictionary<string, List<string>> QueueTypesByCookingPlace { get; set; }
            = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Очереди, сгруппированные по QueueTypeGuid (OrdinalIgnoreCase).
        /// Включены ТОЛЬКО активные очереди (IsActive).
        /// </summary>
        public Dictionary<string, List<QueueInfo>> QueuesByQueueType { get; set; }
            = new Dictionary<string, List<QueueInfo>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Очереди по коду.
        /// </summary>
        public Dictionary<string, QueueInfo> QueuesByCode { get; set; }
            = new Dictionary<string, QueueInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Factory: построить BalanceData из KdsSettingsData.
        /// </summary>
        public static BalanceData Create(KdsSettingsData settings)
        {
            var data = new BalanceData();
            // Null settings yield empty tables, so both lookup methods then return empty lists.
            if (settings == null) return data;

            // 1) Собрать словарь balancing mode для типов очередей
            var typeModeMap = new Dictionary<string, BalancingMode>(StringComparer.OrdinalIgnoreCase);
            // Types must be read before queues, because each QueueInfo takes its mode from
            // typeModeMap; a queue whose type is missing gets default(BalancingMode).
            if (settings.QueueTypes != null)
            {
                foreach (var kvp in settings.QueueTypes)
                {
                    var qt = kvp.Value;
                    if (qt == null) continue;
                    // Both this and QueueTypeGuid.ToString() below use the same default Guid
                    // format, and the dictionaries ignore case, so the two ids match.
                    var typeId = qt.Guid.ToString();
                    // If two entries share a Guid, the later one's mode wins.
                    typeModeMap[typeId] = BalancingModeParser.Parse(qt.BalancingMode);

                    var placeIds = qt.PlaceIds ?? new List<string>();
                    var cookingPlaces = qt.CookingPlaces ?? new List<string>();

                    // The union ignores case, e.g. PlaceIds ["p1"] and CookingPlaces ["P1","p2"]
                    // give {p1, p2}.
                    var allPlaces = new HashSet<string>(placeIds, StringComparer.OrdinalIgnoreCase);
                    foreach (var cp in cookingPlaces) allPlaces.Add(cp);

                    // A type with AllPlaces set is still listed under its explicit places too;
                    // GetApplicableQueueTypeIds removes the duplicate.
                    if (qt.AllPlaces || allPlaces.Count == 0)
                    {
                        if (!data.QueueTypesWithAllCookingPlaces.Contains(typeId))
                            data.QueueTypesWithAllCookingPlaces.Add(typeId);
                    }

                    foreach (var place in allPlaces)
                    {
                        // Null or empty names are skipped here but still counted above, so a type
                        // listing only "" is not treated as covering all places.
                        if (string.IsNullOrEmpty(place)) continue;
                        List<string> list;
                        if (!data.QueueTypesByCookingPlace.TryGetValue(place, out list))
                        {
                            list = new List<string>();
                            data.QueueTypesByCookingPlace[place] = list;
                        }
                        if (!list.Contains(typeId))
                            list.Add(typeId);
                    }
                }
            }

            // 2) Собрать очереди (только активные)
            if (settings.Queues != null)
            {
                foreach (var kvp in settings.Queues)
                {
                    var q = kvp.Value;
                    // Inactive queues are dropped completely, so neither the type lookup nor the
                    // code lookup can return them.
                    if (q == null || !q.IsActive) continue;
                    var typeId = q.QueueTypeGuid.ToString();

                    // Excluded places go into a case-insensitive set, which GetCandidateQueues
                    // checks against the requested place.
                    var qi = new QueueInfo
                    {
                        Id = q.Guid.ToString(),
                        Code = q.Code ?? "",
                        Name = q.Name ?? "",
                        TypeId = typeId,
                        ExcludedCookingPlaces = new HashSet<string>(
                            q.ExcludedPlaceIds ?? new List<string>(),
                            StringComparer.OrdinalIgnoreCase),
                        BalancingStartStatus = q.BalancingStartStatus,
                        BalancingEndStatus = q.BalancingEndStatus,
                        BalancingMode = typeModeMap.TryGetValue(typeId, out var mode) ? mode : default(BalancingMode)
                    };

                    List<QueueInfo> byType;
                    if (!data.QueuesByQueueType.TryGetValue(typeId, out byType))
                    {
                        byType = new List<QueueInfo>();
                        data.QueuesByQueueType[typeId] = byType;
                    }
                    byType.Add(qi);

                    // Queues without a code are left out of QueuesByCode; for a repeated code the
                    // later queue replaces the earlier one here, but both stay in
                    // QueuesByQueueType.
                    if (!string.IsNullOrEmpty(qi.Code))
                        data.QueuesByCode[qi.Code] = qi;
                }
            }

            return data;
        }

        /// <summary>
        /// Получить список типов очередей, применимых для данного цехового места.
        /// Порядок сначала — типы с AllCookingPlaces, затем — type-specific.
        /// </summary>
        public List<string> GetApplicableQueueTypeIds(string cookingPlaceId)
        {
            // Starts with a copy, so callers cannot change the cached list. Example: all-place
            // types [A] and place types [A, B] give [A, B].
            var result = new List<string>(QueueTypesWithAllCookingPlaces);
            // A null or empty place returns only the types that apply to all places.
            if (!string.IsNullOrEmpty(cookingPlaceId)
                && QueueTypesByCookingPlace.TryGetValue(cookingPlaceId, out var typeIds))
            {
                foreach (var id in typeIds)
                    if (!result.Contains(id)) result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Получить список кандидатов-очередей для типа, исключая очереди,
        /// в которых данное цеховое место указано как исключённое.
        /// </summary>
        public List<QueueInfo> GetCandidateQueues(string queueTypeId, string cookingPlaceId)
        {
            List<QueueInfo> queues;
            if (!QueuesByQueueType.TryGetValue(queueTypeId, out queues))
                return new List<QueueInfo>();

            var result = new List<QueueInfo>();
            foreach (var queue in queues)
            {
                // A null place is looked up as "", and the settings order of the queues is kept.
                if (queue.ExcludedCookingPlaces.Contains(cookingPlaceId ?? ""))
                    continue;
                result.Add(queue);
            }
            return result;
        }
    }

    /// <summary>
    /// Информация об очереди — кэшируемый вариант для матчинга.
    /// </summary>
    public class QueueInfo
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string TypeId { get; set; }
        public BalancingMode BalancingMode { get; set; }
        public HashSet<string> ExcludedCookingPlaces { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int BalancingStartStatus { get; set; } = 1;
        public int BalancingEndStatus { get; set; } = 7;

        /// <summary>Человеко-читаемое имя для логов.</summary>
        public string DisplayName => !string.IsNullOrEmpty(Name) ? Name : Code;
    }
}
