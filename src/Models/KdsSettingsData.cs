/*
 * Models the kitchen display settings document that Newtonsoft reads from JSON: screens, roles,
 * queues, queue types, queue groups, order-card headers, and balancer and multi-workshop options.
 * Deserialization callbacks adjust values after reading. Queues restore zeroed balancing statuses,
 * and roles and screens turn their raw code/value property lists into typed display settings. The
 * top-level object then copies each role's view mode onto the screens that reference that role.
 * Derived display objects are not serialized and are built only in these callbacks. Extension
 * methods return list copies and a queue code lookup.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.WebKDS.Models
{
    public sealed class KdsQueueDto
    {
        public Guid Guid { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        [JsonProperty("typeGuid")]
        public Guid QueueTypeGuid { get; set; }

        [JsonProperty("groupGuid")]
        public Guid QueueGroupGuid { get; set; }

        /// <summary>
        /// Activity toggle for queues list.
        /// </summary>
        [JsonProperty("active")]
        public bool IsActive { get; set; } = true;

        [JsonProperty("excludedCookingPlaces")]
        public List<string> ExcludedPlaceIds { get; set; } = new List<string>();

        /// <summary>
        /// The defaults 1 and 7 apply when the JSON omits the field, and, through OnDeserialized,
        /// also when it sends 0.
        /// </summary>
        [JsonProperty("balancingStartStatus")]
        public int BalancingStartStatus { get; set; } = 1;

        [JsonProperty("balancingEndStatus")]
        public int BalancingEndStatus { get; set; } = 7;

        public QueuePropertiesBlock Properties { get; set; }

        /// <summary>
        /// Newtonsoft calls this after populating the queue. An omitted field already keeps its
        /// initializer value, so this only matters for an explicit 0. For example,
        /// balancingStartStatus 0 becomes 1 and balancingEndStatus 0 becomes 7, so 0 never survives
        /// deserialization as a status. Queues built in code skip this callback.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Keep defaults when source status values are not provided.
            if (this.BalancingStartStatus == default(int))
            {
                this.BalancingStartStatus = 1;
            }

            if (this.BalancingEndStatus == default(int))
            {
                this.BalancingEndStatus = 7;
            }
        }
    }

    public sealed class QueuePropertiesBlock
    {
        public string Code { get; set; } = string.Empty;

        public object Value { get; set; }
    }

    public sealed class KdsQueueTypeDto
    {
        public Guid Guid { get; set; }

        public string Name { get; set; } = string.Empty;

        public List<string> CookingPlaces { get; set; } = new List<string>();

        public bool AllPlaces { get; set; }

        public string Code { get; set; } = string.Empty;

        public List<string> PlaceIds { get; set; } = new List<string>();

        /// <summary>
        /// Режим балансировки внутри очереди, по умолчанию "byOrder".
        /// </summary>
        [JsonProperty("balancingMode")]
        public string BalancingMode { get; set; } = "byOrder";
    }

    public sealed class KdsQueueGroupDto
    {
        public Guid Guid { get; set; }

        public string Name { get; set; } = string.Empty;

        [JsonProperty("queuesGuid")]
        public List<Guid> QueuesGuid { get; set; } = new List<Guid>();

        public string Code { get; set; } = string.Empty;

        public int Priority { get; set; }

        public string RoutingAlgorithm { get; set; } = string.Empty;
    }

    public sealed class KdsRoleDto
    {
        public Guid Guid { get; set; }

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public List<PropertyDto> Properties { get; set; } = new List<PropertyDto>();

        /// <summary>
        /// GUID элемента KDSOrdersHeader для шапки обычного тайла. Null = шаблонный JS использует свой дефолт.
        /// </summary>
        [JsonProperty("headerRegularGuid")]
        public Guid? HeaderRegularGuid { get; set; }

        /// <summary>
        /// GUID элемента KDSOrdersHeader для шапки тайла в стиле доставки.
        /// </summary>
        [JsonProperty("headerDeliveryGuid")]
        public Guid? HeaderDeliveryGuid { get; set; }

        /// <summary>
        /// Typed view of Properties that JSON ignores and only OnDeserialized rebuilds. Editing
        /// Properties afterwards does not refresh it, and a role created in code keeps the
        /// all-default settings from the initializer.
        /// </summary>
        [JsonIgnore]
        public RoleDisplaySettings Display { get; private set; } = new RoleDisplaySettings();

        /// <summary>
        /// Runs after Newtonsoft fills Properties, so FromProperties sees the final list. The
        /// ViewMode produced here is what KdsSettingsData's override step later reads.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            this.Display = RoleDisplaySettings.FromProperties(this.Properties);
        }
    }

    /// <summary>
    /// Initial values below are what a role keeps when its property code is absent, has a null
    /// value or fails to parse.
    /// </summary>
    public sealed class RoleDisplaySettings
    {
        public const string ShowCookIndicatorsPropertyCode = "showCookIndicators";

        public bool AutoMultiplyModifiers { get; set; }

        public bool RelativeModifierAmount { get; set; }

        public bool ShowVisualChanges { get; set; }

        // Показ отменённых заказов на данном экране
        public bool DisplayCancelledOrders { get; set; }

        // Настройки звука для роли.
        // Сложный объект; храним как object (чтобы не привязываться к точной схеме до отдельного мапинга в модель)
        public object SoundSettings { get; set; }

        // Показ цвета точки приготовления у каждого блюда
        public bool ShowCookingPlaceColor { get; set; }

        public bool ShowComment { get; set; } = true;
        public bool ShowOrderComment { get; set; } = true;
        public bool ShowPaymentStatus { get; set; } = true;
        public bool ShowExternalNumber { get; set; } = true;
        public bool ShowOriginName { get; set; } = true;

        /// <summary>
        /// Unlike the boolean flags, these are read with ToObject&lt;int&gt; and get no range
        /// check, unlike ShowGuestsCount.
        /// </summary>
        public int ShowTableNumber { get; set; } = 1;

        public int ShowWaiter { get; set; } = 1;

        /// <summary>
        /// Sort settings hold the raw text from token.ToString(). Empty means no property set them.
        /// </summary>
        public string SortDishOrderMode { get; set; } = string.Empty;

        public string SortOrderMode { get; set; } = string.Empty;

        public string SortOrderParams { get; set; } = string.Empty;

        // Допустимые значения 1..3, иначе 2.
        public int ShowGuestsCount { get; set; } = 2;

        public bool ShowDishGuest { get; set; } = true;

        public bool ShowDirectTimer { get; set; }

        // Режим отображения роли; если задан, перекрывает режим экрана.
        public ScreenViewMode? ViewMode { get; set; }

        public RoleDisplaySettings()
        {
        }

        public bool ShowCookIndicators { get; set; }

        public bool ShowOrderType { get; set; }

        public bool ShowDeliveryTime { get; set; }

        /// <summary>
        /// Makes one pass over the list and sets one field per recognised code. A code repeated in
        /// the list is applied each time, so the last parsable value wins. A null list returns a
        /// fresh default instance, and null entries or null values are skipped, leaving that field
        /// at its default.
        /// </summary>
        public static RoleDisplaySettings FromProperties(List<PropertyDto> properties)
        {
            RoleDisplaySettings display = new RoleDisplaySettings();
            if (properties == null)
            {
                return display;
            }

            foreach (PropertyDto prop in properties)
            {
                if (prop?.Value == null)
                {
                    continue;
                }

                // Each property is parsed in its own try. A bad value, such as "abc" for
                // showTableNumber, logs a warning and leaves only that field at its default, while
                // the remaining properties are still applied.
                try
                {
                    // After JSON deserialization Value is normally already a JToken. Any other
                    // object, such as one assigned in code, is wrapped in a JValue so every case
                    // converts through the same token.
                    JToken token = prop.Value as JToken ?? new JValue(prop.Value);
                    switch (prop.Code)
                    {
                        case "showComment":
                            display.ShowComment = token.ToObject<bool>();
                            break;
                        case "showOrderComment":
                            display.ShowOrderComment = token.ToObject<bool>();
                            break;
                        case "showPaymentStatus":
                            display.ShowPaymentStatus = token.ToObject<bool>();
                            break;
                        case "showExternalNumber":
                            display.ShowExternalNumber = token.ToObject<bool>();
                            break;
                        case "showOriginName":
                            display.ShowOriginName = token.ToObject<bool>();
                            break;
                        case "autoMultiplyModifiers":
                            display.AutoMultiplyModifiers = token.ToObject<bool>();
                            break;
                        case "relativeModifierAmount":
                            display.RelativeModifierAmount = token.ToObject<bool>();
                            break;
                        case "showVisualChanges":
                            display.ShowVisualChanges = token.ToObject<bool>();
                            break;
                        case "showTableNumber":
                            display.ShowTableNumber = token.ToObject<int>();
                            break;
                        case "showWaiter":
                            display.ShowWaiter = token.ToObject<int>();
                            break;
                        case "sortDishOrderMode":
                            // For a string token, ToString gives the bare text. An object or array
                            // token would give its JSON text instead.
                            display.SortDishOrderMode = token.ToString();
                            break;
                        case "sortOrderMode":
                            display.SortOrderMode = token.ToString();
                            break;
                        case "sortOrderParams":
                            display.SortOrderParams = token.ToString();
                            break;
                        case "displayCancelledOrders":
                            display.DisplayCancelledOrders = token.ToObject<bool>();
                            break;
                        case "soundSettings":
                            // Passes the raw Value rather than the token, so an empty collection
                            // is stored as null instead of an empty object.
                            display.SoundSettings = NormalizeSoundSettings(prop.Value);
                            break;
                        case "viewMode":
                            // Uses the screen-level parser, so roles and screens accept the same
                            // view mode values. When parsing fails ViewMode stays null, which
                            // means this role does not override the screen's mode.
                            if (ScreenDisplaySettings.TryParseViewMode(prop.Value, out var mode))
                            {
                                display.ViewMode = mode;
                            }
                            break;
                        case "showGuestsCount":
                            int showGuestsCount = token.ToObject<int>();
                            // Out-of-range values are replaced, not stored: 3 stays 3, while 0 or
                            // 5 become 2.
                            display.ShowGuestsCount = showGuestsCount >= 1 && showGuestsCount <= 3 ? showGuestsCount : 2;
                            break;
                        case "showDishGuest":
                            display.ShowDishGuest = token.ToObject<bool>();
                            break;
                        case "showCookingPlaceColor":
                            display.ShowCookingPlaceColor = token.ToObject<bool>();
                            break;
                        case ShowCookIndicatorsPropertyCode:
                            display.ShowCookIndicators = token.ToObject<bool>();
                            break;
                        case "showOrderType":
                            display.ShowOrderType = token.ToObject<bool>();
                            break;
                        case "showDeliveryTime":
                            display.ShowDeliveryTime = token.ToObject<bool>();
                            break;
                        case "showDirectTimer":
                            display.ShowDirectTimer = token.ToObject<bool>();
                            break;
                        // An unknown code is not an error; it is only logged when a logger is
                        // present.
                        default:
                            if (PluginContext.Log != null)
                            {
                                PluginContext.Log.Warn($"RoleDisplaySettings: unknown property '{prop.Code}'");
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // No failure escapes FromProperties; without a logger it passes silently, and
                    // the partially filled result is still returned.
                    if (PluginContext.Log != null)
                    {
                        PluginContext.Log.Warn($"RoleDisplaySettings: failed to parse property '{prop.Code}': {ex.Message}");
                    }
                }
            }

            return display;
        }

        /// <summary>
        /// Returns null for null input and for any non-string enumerable with no elements, such as
        /// an empty JArray or JObject. Everything else, including non-empty collections, is
        /// returned as the same object.
        /// </summary>
        private static object NormalizeSoundSettings(object value)
        {
            if (value == null)
            {
                return null;
            }

            // If it's a collection and it's empty, treat as null (use defaults)
            if (value is System.Collections.IEnumerable enumerable && !(value is string))
            {
                bool any = false;
                // Only the first element is pulled before breaking, so the emptiness check never
                // walks the whole collection.
                foreach (var item in enumerable.Cast<object>())
                {
                    any = true;
                    break;
                }
                return any ? value : null;
            }

            return value;
        }
    }

    /// <summary>
    /// The JSON-ignored members below read through to Display, so they show whatever Display holds,
    /// including a ViewMode replaced by the role override.
    /// </summary>
    public sealed class KdsScreenDto
    {
        public Guid Guid { get; set; }

        public Guid? RoleGuid { get; set; }

        [JsonIgnore]
        public bool MultiWorkshopOverride => this.Display.MultiWorkshopOverride;

        [JsonProperty("changeQueueStatus")]
        public bool ChangeQueueStatus { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        [JsonConverter(typeof(GuidListFromArrayOrObjectsConverter))]
        public List<Guid> QueuesGuids { get; set; } = new List<Guid>();

        public List<PropertyDto> Properties { get; set; } = new List<PropertyDto>();

        /// <summary>
        /// Built from Properties only in OnDeserialized; a screen made in code keeps default
        /// ScreenDisplaySettings.
        /// </summary>
        [JsonIgnore]
        public ScreenDisplaySettings Display { get; private set; } = new ScreenDisplaySettings();

        [JsonIgnore]
        public List<MainItemPredicate> MainItemPredicates => this.Display.MainItemPredicates;

        [JsonIgnore]
        public List<OrderStatusPredicate> OrderStatusPredicates => this.Display.OrderStatusPredicates;

        [JsonIgnore]
        public bool HasOrderStatusPredicates => this.Display.HasOrderStatusPredicates;

        [JsonIgnore]
        public object SoundSettings => this.Display.SoundSettings;

        [JsonIgnore]
        public bool BumpUnpaidOrders => this.Display.BumpUnpaidOrders;

        [JsonIgnore]
        public bool KeyboardNavigationEnabled => this.Display.KeyboardNavigationEnabled;

        [JsonIgnore]
        public ScreenViewMode ViewMode => this.Display.ViewMode;

        [JsonIgnore]
        public bool IsDishesView => this.Display.ViewMode == ScreenViewMode.Dishes;

        /// <summary>
        /// Runtime-only flag excluded from JSON, so it reads false after deserialization.
        /// </summary>
        [JsonIgnore]
        public bool Updating { get; set; }

        /// <summary>
        /// The parent's override step writes into the Display created here, so this must have run
        /// first. Rebuilding Display afterwards would undo that override.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            this.Display = ScreenDisplaySettings.FromProperties(this.Properties);
        }
    }

    public sealed class KdsSettingsData
    {
        [JsonProperty("screens")]
        public List<KdsScreenDto> Screens { get; set; } = new List<KdsScreenDto>();

        /// <summary>
        /// These collections are held as dictionaries keyed by Guid, so lookups such as a screen's
        /// role in ApplyRoleViewModeOverrides are direct.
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

        /// <summary>
        /// Шаблоны шапок карточки заказа, выбираются ролью отдельно для обычного тайла и тайла доставки.
        /// </summary>
        [JsonProperty("headers")]
        public List<KdsHeaderDto> Headers { get; set; } = new List<KdsHeaderDto>();

        /// <summary>
        /// Used when the JSON leaves them out: 720 minutes is twelve hours, 30 minutes is half an
        /// hour.
        /// </summary>
        [JsonProperty("balancerMaxOrderLifetimeMinutes")]
        public int BalancerMaxOrderLifetimeMinutes { get; set; } = 720;

        [JsonProperty("balancerFinishedRetentionMinutes")]
        public int BalancerFinishedRetentionMinutes { get; set; } = 30;

        /// <summary>
        /// These are nullable so that null marks an absent setting, distinct from a real place,
        /// status or count.
        /// </summary>
        [JsonProperty("multiWorkshopProductionPlace")]
        public Guid? MultiWorkshopProductionPlace { get; set; }

        [JsonProperty("multiWorkshopSourceStatus")]
        public WebKitchenStatus? MultiWorkshopSourceStatus { get; set; }

        [JsonProperty("multiWorkshopTargetStatus")]
        public WebKitchenStatus? MultiWorkshopTargetStatus { get; set; }

        [JsonProperty("multiWorkshopConfirmations")]
        public int? MultiWorkshopConfirmations { get; set; }

        [JsonProperty("multiWorkshopKeepVisibleAfterBump")]
        public bool MultiWorkshopKeepVisibleAfterBump { get; set; }

        [JsonProperty("terminal")]
        public TerminalInfo Terminal { get; set; }

        /// <summary>
        /// Overrides each screen's ViewMode with its role's `viewMode` when set — the role setting wins
        /// over the screen setting. Mutates this instance in place.
        /// </summary>
        public void ApplyRoleViewModeOverrides()
        {
            // Without both screens and roles there is nothing to map, and returning early also
            // avoids touching null collections.
            if (this.Screens == null || this.Screens.Count == 0 || this.Roles == null || this.Roles.Count == 0)
            {
                return;
            }

            foreach (KdsScreenDto screen in this.Screens)
            {
                // Each skip leaves the screen's own ViewMode as parsed: no role assigned, a role
                // Guid missing from Roles, or a role without a viewMode.
                if (screen == null || !screen.RoleGuid.HasValue)
                {
                    continue;
                }

                if (!this.Roles.TryGetValue(screen.RoleGuid.Value, out KdsRoleDto role))
                {
                    continue;
                }

                if (role == null || role.Display == null || !role.Display.ViewMode.HasValue)
                {
                    continue;
                }

                // The screen's parsed mode is overwritten and not kept elsewhere in this class.
                // Running the method again gives the same result, because the role value is simply
                // reapplied.
                screen.Display.ViewMode = role.Display.ViewMode.Value;
            }
        }

        /// <summary>
        /// Applies the role viewMode overrides right after deserialization.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context) => this.ApplyRoleViewModeOverrides();
    }

    /// <summary>
    /// These helpers never return null: null data, a null dictionary or an empty one all give an
    /// empty list.
    /// </summary>
    public static class KdsSettingsDataExtensions
    {
        public static IList<KdsRoleDto> GetRoles(this KdsSettingsData data)
        {
            if (data?.Roles == null || data.Roles.Count == 0)
            {
                return new List<KdsRoleDto>();
            }

            // Returns a new list, so callers can change it without touching Roles. Order follows
            // the dictionary's enumeration.
            return new List<KdsRoleDto>(data.Roles.Values);
        }

        public static IList<KdsQueueDto> GetQueues(this KdsSettingsData data)
        {
            if (data?.Queues == null || data.Queues.Count == 0)
            {
                return new List<KdsQueueDto>();
            }

            return new List<KdsQueueDto>(data.Queues.Values);
        }

        /// <summary>
        /// Queue Guid → on-screen Code (only entries with non-empty Guid and Code).
        /// </summary>
        public static Dictionary<Guid, string> BuildQueueCodeLookup(this KdsSettingsData data)
        {
            var dict = new Dictionary<Guid, string>();
            // Goes through GetQueues, so null data yields an empty lookup instead of throwing.
            foreach (var queue in data.GetQueues())
            {
                if (queue == null || queue.Guid == Guid.Empty || string.IsNullOrEmpty(queue.Code))
                {
                    continue;
                }

                // Keyed by the queue's own Guid property, not its dictionary key. Using the
                // indexer means a later queue with the same Guid replaces the earlier code instead
                // of throwing.
                dict[queue.Guid] = queue.Code;
            }

            return dict;
        }
    }
}
