/*
 * Holds the shapes that terminal settings take when read from JSON with Newtonsoft.Json. A
 * KdsSettingsData carries the terminal, its screens, and roles, queues, queue types and queue
 * groups keyed by Guid. Roles and screens arrive as raw code/value property lists, and an
 * OnDeserialized hook on each turns its list into a typed Display object right after reading.
 * Display therefore shows Properties only as they were at deserialization. Unknown codes are
 * logged and skipped, and a value that fails to convert is logged and leaves its default in place.
 * Extension methods then copy the dictionaries into lists, build a queue code lookup and project
 * the screens into a list response.
 */
namespace Brarovo.Front.Api.WebKDS.Models {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Brarovo.Front.Api.WebKDS;


    /// <summary>Новая модель очереди из API (queues).</summary>
    public sealed class KdsQueueDto {
        public Guid Guid { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        [JsonProperty("isActive")]
        public bool IsActive { get; set; }
        [JsonProperty("typeGuid")]
        public Guid QueueTypeGuid { get; set; }
        [JsonProperty("groupGuid")]
        public Guid QueueGroupGuid { get; set; }
        [JsonProperty("excludedCookingPlaces")]
        public List<string> ExcludedPlaceIds { get; set; } = new List<string>();
        [JsonProperty("balancingStartStatus")]
        public int BalancingStartStatus { get; set; } = 1;
        [JsonProperty("balancingEndStatus")]
        public int BalancingEndStatus { get; set; } = 7;
        public QueuePropertiesBlock Properties { get; set; }
    }

    public sealed class QueuePropertiesBlock {
        public string Code { get; set; } = "";
        public object Value { get; set; }
    }

    /// <summary>Тип очереди (кухонное место) из API.</summary>
    public sealed class KdsQueueTypeDto {
        public Guid Guid { get; set; }
        public string Name { get; set; } = "";
        /// <summary>Кухонные места (Code из iiko), для которых работает очередь.</summary>
        public List<string> CookingPlaces { get; set; } = new List<string>();
        public string Code { get; set; } = "";
        public List<string> PlaceIds { get; set; } = new List<string>();
        public bool AllPlaces { get; set; }
    }

    /// <summary>Группа очередей из API.</summary>
    public sealed class KdsQueueGroupDto {
        public Guid Guid { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        [JsonProperty("queuesGuid")]
        public List<Guid> QueuesGuid { get; set; } = new List<Guid>();
        public int Priority { get; set; }
        public string RoutingAlgorithm { get; set; } = "";
    }

    /// <summary>Настройки отображения роли (Role.properties).</summary>
    public sealed class RoleDisplaySettings {
        public bool ShowComment { get; set; } = true;
        public bool ShowOrderComment { get; set; } = true;
        public bool ShowPaymentStatus { get; set; } = true;
        public bool ShowExternalNumber { get; set; } = true;
        public bool ShowOriginName { get; set; } = true;
        public bool ShowGuestInfo { get; set; } = true;
        public bool AutoMultiplyModifiers { get; set; } = false;
        public bool RelativeModifierAmount { get; set; } = false;
        public bool ShowVisualChanges { get; set; } = false;
        public int ShowTableNumber { get; set; } = 1;
        public int ShowWaiter { get; set; } = 1;
        public string SortDishOrderMode { get; set; } = "";
        public string SortOrderMode { get; set; } = "";
        public bool ChangeQueueStatus { get; set; } = false;
        public bool DisplayCancelledOrders { get; set; } = false;
        public object SoundSettings { get; set; }
        public int ShowGuestsCount { get; set; } = 2;
        public bool ShowDishGuest { get; set; } = true;

        /// <summary>
        /// Starts from an object holding every default and overwrites only the fields whose codes
        /// appear. A null list therefore yields all defaults, and when a code repeats, the last
        /// entry wins.
        /// </summary>
        public static RoleDisplaySettings FromProperties(List<PropertyDto> properties) {
            var result = new RoleDisplaySettings();
            if (properties == null) return result;

            foreach (var prop in properties) {
                // Null entries and null values are skipped, so an explicit JSON null keeps the
                // default rather than clearing the field.
                if (prop?.Value == null) continue;
                try {
                    // Objects and arrays already arrive as JToken. Primitives arrive as plain
                    // boxed values, so they are wrapped in a JValue and every case can use the
                    // same ToObject conversion.
                    var jval = prop.Value is JToken t ? t : new JValue(prop.Value);
                    // Matching is case-sensitive, so "ShowComment" with a capital letter falls to
                    // the default branch and is only logged.
                    switch (prop.Code) {
                        case "showComment":                result.ShowComment = jval.ToObject<bool>(); break;
                        case "showOrderComment":           result.ShowOrderComment = jval.ToObject<bool>(); break;
                        case "showPaymentStatus":          result.ShowPaymentStatus = jval.ToObject<bool>(); break;
                        case "showExternalNumber":         result.ShowExternalNumber = jval.ToObject<bool>(); break;
                        case "showOriginName":             result.ShowOriginName = jval.ToObject<bool>(); break;
                        case "showGuestInfo":              result.ShowGuestInfo = jval.ToObject<bool>(); break;
                        case "autoMultiplyModifiers":      result.AutoMultiplyModifiers = jval.ToObject<bool>(); break;
                        case "relativeModifierAmount":     result.RelativeModifierAmount = jval.ToObject<bool>(); break;
                        case "showVisualChanges":          result.ShowVisualChanges = jval.ToObject<bool>(); break;
                        case "showTableNumber":            result.ShowTableNumber = jval.ToObject<int>(); break;
                        case "showWaiter":                 result.ShowWaiter = jval.ToObject<int>(); break;
                        // For a JSON string, JValue.ToString returns the bare text without quotes.
                        // For a number it returns its text form, such as "3".
                        case "sortDishOrderMode":          result.SortDishOrderMode = jval.ToString(); break;
                        case "sortOrderMode":              result.SortOrderMode = jval.ToString(); break;
                        case "changeQueueStatus":          result.ChangeQueueStatus = jval.ToObject<bool>(); break;
                        case "displayCancelledOrders":      result.DisplayCancelledOrders = jval.ToObject<bool>(); break;
                        // The raw value is passed rather than jval, so an object or array stays as
                        // the JToken Newtonsoft produced.
                        case "soundSettings":              result.SoundSettings = NormalizeSoundSettings(prop.Value); break;
                        case "showGuestsCount":
                            var gc = jval.ToObject<int>();
                            // Anything outside 1..3 resets to 2, not to the nearest bound. For
                            // example, 5 gives 2, 0 gives 2 and 3 stays 3.
                            result.ShowGuestsCount = gc >= 1 && gc <= 3 ? gc : 2;
                            break;
                        case "showDishGuest":              result.ShowDishGuest = jval.ToObject<bool>(); break;
                        default:
                            PluginContext.Log.Warn($"RoleDisplaySettings: unknown property '{prop.Code}'");
                            break;
                    }
                }
                catch (Exception ex) {
                    // A failure affects only this one property. The field keeps whatever it held
                    // before, and the loop carries on with the next entry.
                    PluginContext.Log.Warn($"RoleDisplaySettings: failed to parse property '{prop.Code}': {ex.Message}");
                }
            }
            return result;
        }

        /// <summary>Нормализует soundSettings: для пустой коллекции возвращаем null.</summary>
        private static object NormalizeSoundSettings(object value) {
            // An empty array or object becomes null, because JToken enumerates its children and
            // Any() is false. For example, [] and {} both give null, while a non-empty object is
            // returned unchanged.
            if (value == null) return null;
            // Strings are excluded because a string is IEnumerable of char, so an empty string
            // would otherwise turn into null.
            if (value is IEnumerable enumerable && value is not string) {
                return enumerable.Cast<object>().Any() ? value : null;
            }
            return value;
        }
    }

    /// <summary>Роль отображения KDS (Role из API).</summary>
    public sealed class KdsRoleDto {
        public Guid Guid { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        /// <summary>
        /// These are the raw pairs from JSON; Display is built from them once, in OnDeserialized.
        /// </summary>
        public List<PropertyDto> Properties { get; set; } = new List<PropertyDto>();

        /// <summary>Типизированные настройки, разобранные из Properties при десериализации.</summary>
        [JsonIgnore]
        public RoleDisplaySettings Display { get; private set; } = new RoleDisplaySettings();

        /// <summary>
        /// Вызывается Newtonsoft.Json после десериализации.
        /// Переносит поля из Properties в типизированный объект Display.
        /// </summary>
        #pragma warning disable IDE0051 // callback for Newtonsoft.Json, invoked via reflection
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context) {
            // Newtonsoft calls this after all members are filled, so Properties is complete here.
            // A role built in code, or a Properties list changed later, leaves Display at its
            // earlier value.
            Display = RoleDisplaySettings.FromProperties(this.Properties);
        }
        #pragma warning restore IDE0051
    }

    /// <summary>Настройки отображения конкретного экрана (KdsScreenDto.Properties).</summary>
    public sealed class ScreenDisplaySettings {
        /// <summary>Предикаты показа и перевода заказов по кухонному месту.</summary>
        public List<MainItemPredicate> MainItemPredicates { get; set; }
        /// <summary>Показ заказов по статусам на кухне.</summary>
        public List<OrderStatusPredicate> OrderStatusPredicates { get; set; }
        /// <summary>Настройки звуковых оповещений (JSON-объект из Properties).</summary>
        public object SoundSettings { get; set; }
        /// <summary>Разрешить смену статуса блюд.</summary>
        public bool ChangeQueueStatus { get; set; }
        /// <summary>
        /// FromProperties never fills this list, because the typeOrder and orderType codes are
        /// matched and ignored, so it stays empty after parsing.
        /// </summary>
        public List<string> TypeOrder { get; set; } = new List<string>();
        /// <summary>Статусы кухонных заказов (kitchenOrderStatus / kitchenOrderNextStatus).</summary>
        public List<string> KitchenOrderStatuses { get; set; } = new List<string>();
        /// <summary>Источники заказов.</summary>
        public List<string> OrderSources { get; set; } = new List<string>();
        /// <summary>
        /// Значение true — показывать пустые заказы, false — скрывать.
        /// </summary>
        public bool ShowEmptyOrders { get; set; }
        /// <summary>
        /// Сдвигать ещё не оплаченные заказы.
        /// </summary>
        public bool BumpUnpaidOrders { get; set; }
        /// <summary>Включает навигацию с клавиатуры для экрана.</summary>
        public bool KeyboardNavigationEnabled { get; set; }

        /// <summary>
        /// The null check is needed because OrderStatusPredicates has no initializer and stays null
        /// when the code is absent.
        /// </summary>
        public bool HasOrderStatusPredicates {
            get {
                return OrderStatusPredicates != null && OrderStatusPredicates.Count > 0;
            }
        }

        /// <summary>
        /// Unlike the role parser, the value is not wrapped in a JToken. Each case handles a raw
        /// CLR value or a JToken itself, and a failing case is logged without stopping the loop.
        /// </summary>
        public static ScreenDisplaySettings FromProperties(List<PropertyDto> properties) {
            var result = new ScreenDisplaySettings();
            if (properties == null) return result;

            foreach (var prop in properties) {
                if (prop?.Value == null) continue;
                try {
                    switch (prop.Code) {
                        case "mainItemPredicates":
                            // An absent code leaves MainItemPredicates null, not empty, so callers
                            // through the KdsScreenDto shortcuts must handle null.
                            result.MainItemPredicates = ToObject<List<MainItemPredicate>>(prop.Value);
                            break;
                        case "orderStatusPredicates":
                            result.OrderStatusPredicates = ToObject<List<OrderStatusPredicate>>(prop.Value);
                            break;
                        case "soundSettings":
                            result.SoundSettings = prop.Value;
                            break;
                        case "changeQueueStatus":
                            // A flag accepts a real bool or any string bool.TryParse accepts,
                            // ignoring case. Any other value, such as the number 1, gives false
                            // without raising an error.
                            result.ChangeQueueStatus = prop.Value is bool bCcs ? bCcs : (bool.TryParse(prop.Value.ToString(), out var bbCcs) && bbCcs);
                            break;
                        case "kitchenOrderStatus":
                        case "kitchenOrderNextStatus":
                            // Both codes append to the same list, so statuses from both
                            // accumulate, and a repeated code adds its items again.
                            result.KitchenOrderStatuses.AddRange(CollectStrings(prop.Value));
                            break;
                        case "displayEmptyOrder":
                        case "showEmptyOrders":
                            // The two codes are aliases for one field, and whichever comes later
                            // in the list decides the value.
                            result.ShowEmptyOrders = prop.Value is bool bSeo ? bSeo
                                : bool.TryParse(prop.Value.ToString(), out var bbSeo) && bbSeo;
                            break;
                        // These codes, like viewModes and code, are recognised only so they do not
                        // reach the default branch and log a warning.
                        case "typeOrder":
                            break;
                        case "orderType":
                            break;
                        case "orderSources":
                        case "orderSource":
                            // Unlike the status codes, this assignment replaces the list, so with
                            // both orderSources and orderSource present only the later one counts.
                            result.OrderSources = CollectStrings(prop.Value);
                            break;
                        case "viewModes":
                            break;
                        case "bumpUnpaidOrders":
                            result.BumpUnpaidOrders = prop.Value is bool b ? b
                                : (bool.TryParse(prop.Value.ToString(), out var bv) && bv);
                            break;
                        case "keyboardNavigationEnabled":
                            result.KeyboardNavigationEnabled = prop.Value is bool keyNav ? keyNav
                                : (bool.TryParse(prop.Value.ToString(), out var keyNavValue) && keyNavValue);
                            break;
                        case "code":
                            break; // handled at screen level
                        default:
                            PluginContext.Log.Warn($"ScreenDisplaySettings: unknown property '{prop.Code}'");
                            break;
                    }
                }
                catch (Exception ex) {
                    PluginContext.Log.Warn($"ScreenDisplaySettings: failed to parse property '{prop.Code}': {ex.Message}");
                }
            }
            return result;
        }

        /// <summary>
        /// A JToken converts directly. Any other value goes through a serialize-then-deserialize
        /// round trip; for example, a list of dictionaries becomes JSON text and is then read as T.
        /// </summary>
        private static T ToObject<T>(object value) where T : class {
            if (value == null) return null;
            if (value is JToken jt) return jt.ToObject<T>();
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Turns one value or many into a list of non-empty strings. For example, ["new", "", null]
        /// gives ["new"], and a bare "" gives an empty list.
        /// </summary>
        private static List<string> CollectStrings(object value) {
            var result = new List<string>();
            if (value == null) return result;
            // This check must come before the enumerable branch, because a string would otherwise
            // be split into characters.
            if (value is string single) {
                if (single.Length > 0) result.Add(single);
                return result;
            }
            // A JSON null item has empty text and is dropped, and a string item yields its bare
            // text.
            if (value is JArray jarr) {
                foreach (var item in jarr) {
                    var s = item?.ToString();
                    if (!string.IsNullOrEmpty(s)) result.Add(s);
                }
                return result;
            }
            // Plain CLR collections are covered here through covariance of IEnumerable<T>.
            if (value is System.Collections.Generic.IEnumerable<object> enumerable) {
                foreach (var item in enumerable) {
                    var s = item?.ToString();
                    if (!string.IsNullOrEmpty(s)) result.Add(s);
                }
                return result;
            }
            // Any other scalar becomes a one-item list of its text, so the number 3 gives ["3"].
            var str = value.ToString();
            if (!string.IsNullOrEmpty(str)) result.Add(str);
            return result;
        }
    }

    /// <summary>Экран KDS.</summary>
    public sealed class KdsScreenDto {
        public Guid Guid { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        /// <summary>Guid роли экрана.</summary>
        public Guid? RoleGuid { get; set; }
        [JsonConverter(typeof(GuidListFromArrayOrObjectsConverter))]
        public List<Guid> QueuesGuids { get; set; } = new List<Guid>();
        public List<PropertyDto> Properties { get; set; } = new List<PropertyDto>();

        /// <summary>Типизированные настройки отображения, разобранные из Properties.</summary>
        [JsonIgnore]
        public ScreenDisplaySettings Display { get; private set; } = new ScreenDisplaySettings();

        // Updating is server-side only and is not serialized.
        [JsonIgnore]
        public bool Updating { get; set; }

        // Shortcuts to Display.*.
        [JsonIgnore] public List<MainItemPredicate> MainItemPredicates   => Display.MainItemPredicates;
        /// <summary>
        /// These read Display on each access, so they change whenever Display is rebuilt, and the
        /// predicate lists can be null.
        /// </summary>
        [JsonIgnore] public List<OrderStatusPredicate> OrderStatusPredicates => Display.OrderStatusPredicates;
        [JsonIgnore] public bool HasOrderStatusPredicates                 => Display.HasOrderStatusPredicates;
        [JsonIgnore] public object SoundSettings                          => Display.SoundSettings;
        [JsonIgnore] public bool ChangeQueueStatus                        => Display.ChangeQueueStatus;
        [JsonIgnore] public bool BumpUnpaidOrders                         => Display.BumpUnpaidOrders;
        [JsonIgnore] public bool KeyboardNavigationEnabled                => Display.KeyboardNavigationEnabled;

        /// <summary>
        /// Rebuilt from Properties after Newtonsoft fills the screen, in the same way as the role's
        /// Display.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context) {
            Display = ScreenDisplaySettings.FromProperties(this.Properties);
        }
    }

    /// <summary>Предикат отображения заказов на кухне (Predicate из API).</summary>
    public class MainItemPredicate {
        public Guid ProductionPlace { get; set; }
        /// <summary>Статус для показа.</summary>
        public WebKitchenStatus ShowStatus { get; set; }
        /// <summary>Статус, в который переводить при сдвиге. Отсутствует в JSON — no bump.</summary>
        public WebKitchenStatus? BumpToStatus { get; set; }
        public string ShowStatusName { get; set; }
        public string BumpToStatusName { get; set; }
    }

    /// <summary>Предикат для показа заказов на кухне</summary>
    public class OrderStatusPredicate {
        /// <summary>Статус для показа</summary>
        public Brarovo.Front.Api.Data.Kitchen.KitchenOrderProcessingStatus ShowStatus { get; set; }
        public KDSOrderKitchenIndependentStatus? BumpToStatus { get; set; }
    }

    /// <summary>Информация о терминале (комбинированный объект)</summary>
    public class TerminalInfo {
        [JsonProperty("guid")]
        public Guid Guid { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        [JsonProperty("organizationGuid")]
        public Guid OrganizationGuid { get; set; }
        [JsonProperty("revision")]
        public long Revision { get; set; }
        [JsonProperty("cookModeEnabled")]
        public bool CookModeEnabled { get; set; }
        [JsonProperty("screensGuids")]
        public List<Guid> ScreensGuids { get; set; } = new List<Guid>();
    }

    public class TerminalSettings {
        /// <summary>
        /// ToScreenListResponse passes this through, so a new instance that never had its revision
        /// set reports -2, while a null settings object reports 0.
        /// </summary>
        public long Revision { get; set; } = -2;
        public KdsSettingsData Data { get; set; }
    }

    public sealed class PropertyDto {
        public string Code { get; set; } = "";
        /// <summary>
        /// Typed as object, so Newtonsoft leaves JSON objects and arrays as JToken and gives
        /// primitives as boxed long, double, bool or string.
        /// </summary>
        public object Value { get; set; }
    }

    public sealed class KdsSettingsData {
        [JsonProperty("terminal")]
        public TerminalInfo Terminal { get; set; }
        [JsonProperty("screens")]
        public List<KdsScreenDto> Screens { get; set; } = new List<KdsScreenDto>();
        /// <summary>
        /// These four collections are read through the converter attached to each property and
        /// exposed as dictionaries keyed by Guid.
        /// </summary>
        [JsonProperty("roles")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsRoleDto>))]
        public Dictionary<Guid, KdsRoleDto> Roles { get; set; } = new Dictionary<Guid, KdsRoleDto>();
        [JsonProperty("queues")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueDto>))]
        public Dictionary<Guid, KdsQueueDto> Queues { get; set; } = new Dictionary<Guid, KdsQueueDto>();
        [JsonProperty("queueTypes")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueTypeDto>))]
        public Dictionary<Guid, KdsQueueTypeDto> QueueTypes { get; set; } = new Dictionary<Guid, KdsQueueTypeDto>();
        [JsonProperty("queueGroups")]
        [JsonConverter(typeof(ArrayToDictionaryConverter<KdsQueueGroupDto>))]
        public Dictionary<Guid, KdsQueueGroupDto> QueueGroups { get; set; } = new Dictionary<Guid, KdsQueueGroupDto>();

        /// <summary>Время жизни заказа в балансировщике (минуты).</summary>
        [JsonProperty("balancerMaxOrderLifetimeMinutes")]
        public int BalancerMaxOrderLifetimeMinutes { get; set; } = 720;

        /// <summary>
        /// Время хранения завершённого (готового) заказа в балансировщике (минуты).
        /// </summary>
        [JsonProperty("balancerFinishedRetentionMinutes")]
        public int BalancerFinishedRetentionMinutes { get; set; } = 30;
    }

    public static class KdsSettingsDataExtensions {
        /// <summary>
        /// Accepts null as the receiver and returns a new list each time. Changing the result
        /// leaves the dictionary untouched, and the order follows the dictionary's enumeration
        /// order.
        /// </summary>
        public static IList<KdsRoleDto> GetRoles(this KdsSettingsData? data) {
            if (data?.Roles == null || data.Roles.Count == 0)
                return new List<KdsRoleDto>();
            return new List<KdsRoleDto>(data.Roles.Values);
        }

        public static IList<KdsQueueDto> GetQueues(this KdsSettingsData? data) {
            if (data?.Queues == null || data.Queues.Count == 0)
                return new List<KdsQueueDto>();
            return new List<KdsQueueDto>(data.Queues.Values);
        }

        /// <summary>
        /// Keys come from each queue's own Guid, not the dictionary key. Entries that are null,
        /// have an empty Guid or have an empty code are left out, and a repeated Guid keeps its
        /// last code.
        /// </summary>
        public static Dictionary<Guid, string> BuildQueueCodeLookup(this KdsSettingsData? data) {
            var result = new Dictionary<Guid, string>();
            foreach (var q in data.GetQueues()) {
                if (q != null && q.Guid != Guid.Empty && !string.IsNullOrEmpty(q.Code))
                    result[q.Guid] = q.Code;
            }
            return result;
        }
    }

    public static class TerminalSettingsExtensions {
        /// <summary>
        /// With null settings, or no Data or Screens, the result is an empty list with revision 0
        /// (or the stored revision when only Data or Screens is missing).
        /// </summary>
        public static ScreenListResponseDto ToScreenListResponse(this TerminalSettings settings) {
            var response = new ScreenListResponseDto {
                Revision = settings?.Revision ?? 0,
                Screens = new List<ScreenListItemDto>()
            };
            if (settings?.Data?.Screens == null)
                return response;
            foreach (var screen in settings.Data.Screens) {
                // Screens without a code are left out of the list.
                if (!string.IsNullOrEmpty(screen.Code)) {
                    response.Screens.Add(new ScreenListItemDto { Code = screen.Code, Name = screen.Name });
                }
            }
            return response;
        }
    }
}
