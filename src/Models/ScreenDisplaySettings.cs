/*
 * Builds display settings for one screen from a list of coded properties. FromProperties walks the
 * properties in order, skips null entries and null values, and dispatches on each code to fill
 * typed lists, predicate lists, boolean flags and the view mode. Each property is parsed inside
 * its own try block, so a bad value leaves only that field at its default while the other
 * properties still apply. The helpers normalize values that arrive as JTokens, strings, sequences
 * or other objects. Order status predicates pass through a licensing check and are dropped with a
 * warning when that check fails.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.WebKDS.Models {
	/// <summary>
	/// Ограничения отображения экрана, собранные из его свойств.
	/// Все ограничения опциональны: экран без них показывает всё.
	/// </summary>
	public sealed class ScreenDisplaySettings {
		/// <summary>
		/// Module id passed to the licensing check for order status predicates.
		/// </summary>
		private const int OrderStatusesLicenseModule = 21131101;

		public List<string> TypeOrder { get; set; } = new List<string>();
		public List<string> KitchenOrderStatuses { get; set; } = new List<string>();
		/// <summary>
		/// Unlike the string lists, both predicate lists stay null until their property appears.
		/// </summary>
		public List<MainItemPredicate> MainItemPredicates { get; set; }
		public List<OrderStatusPredicate> OrderStatusPredicates { get; set; }
		public List<string> OrderSources { get; set; } = new List<string>();
		public object SoundSettings { get; set; }
		public ScreenViewMode ViewMode { get; set; }
		public bool ShowEmptyOrders { get; set; }
		public bool BumpUnpaidOrders { get; set; }
		public bool KeyboardNavigationEnabled { get; set; }
		public bool MultiWorkshopOverride { get; set; }
		/// <summary>
		/// Null and empty lists both give false; true needs at least one predicate.
		/// </summary>
		public bool HasOrderStatusPredicates => OrderStatusPredicates != null && OrderStatusPredicates.Count > 0;

		public static ScreenDisplaySettings FromProperties(List<PropertyDto> properties) {
			var result = new ScreenDisplaySettings();
			if(properties == null) {
				return result;
			}
			foreach(var p in properties) {
				// A property whose value is null therefore cannot clear a field that an earlier
				// property set.
				if(p?.Value == null) {
					continue;
				}
				try {
					switch(p.Code) {
						case "mainItemPredicates":
							// A repeated code overwrites the earlier list, whereas orderType and
							// the kitchen status codes append with AddRange, so kitchenOrderStatus
							// and kitchenOrderNextStatus accumulate into one list.
							result.MainItemPredicates = ToObject<List<MainItemPredicate>>(p.Value);
							break;
						case "orderStatusPredicates": {
							// Ограничения по статусам заказа входят в платный модуль "Статусы заказа".
							var statuses = ToObject<List<OrderStatusPredicate>>(p.Value);
							// Only a non-empty list triggers the check; a null or empty list is
							// assigned without it.
							if(statuses?.Count > 0 && !PluginContext.Licensing.IsEnabled(OrderStatusesLicenseModule)) {
								PluginContext.Log.Warn("ScreenDisplaySettings: ignoring 'orderStatusPredicates': license module 'Order statuses' is not enabled.");
								// Leaving here keeps OrderStatusPredicates at its previous value,
								// null unless an earlier entry set it.
								break;
							}
							result.OrderStatusPredicates = statuses;
							break;
						}
						case "soundSettings":
							result.SoundSettings = p.Value;
							break;
						case "orderType":
							result.TypeOrder.AddRange(CollectOrderTypeNames(p.Value));
							break;
						case "kitchenOrderStatus":
						case "kitchenOrderNextStatus":
							result.KitchenOrderStatuses.AddRange(CollectStrings(p.Value));
							break;
						case "displayEmptyOrder":
						case "showEmptyOrders":
							// A real bool is used as is, and any other value goes through
							// bool.TryParse on its text, which ignores case: "True" gives true,
							// while "yes" or "1" fail to parse and give false.
							result.ShowEmptyOrders = p.Value is bool showEmpty ? showEmpty : bool.TryParse(p.Value.ToString(), out var parsedShowEmpty) && parsedShowEmpty;
							break;
						case "orderSources":
						case "orderSource":
							// Assignment rather than AddRange, so when both orderSources and
							// orderSource appear, the later one wins.
							result.OrderSources = CollectStrings(p.Value);
							break;
						case "bumpUnpaidOrders":
							result.BumpUnpaidOrders = p.Value is bool bumpUnpaid ? bumpUnpaid : bool.TryParse(p.Value.ToString(), out var parsedBumpUnpaid) && parsedBumpUnpaid;
							break;
						case "keyboardNavigationEnabled":
							result.KeyboardNavigationEnabled = p.Value is bool keyboardNavigation ? keyboardNavigation : bool.TryParse(p.Value.ToString(), out var parsedKeyboardNavigation) && parsedKeyboardNavigation;
							break;
						case "viewMode":
							result.ViewMode = ParseViewMode(p.Value);
							break;
						case "multiWorkshopOverride":
							result.MultiWorkshopOverride = p.Value is bool multiWorkshopOverride ? multiWorkshopOverride : bool.TryParse(p.Value.ToString(), out var parsedMultiWorkshopOverride) && parsedMultiWorkshopOverride;
							break;
						default:
							// Unknown codes change nothing and are only logged.
							PluginContext.Log.Warn($"ScreenDisplaySettings: unknown property '{p.Code}'");
							break;
					}
				} catch(Exception ex) {
					// Неразбираемое ограничение не должно ломать отдачу экрана: экран просто
					// покажет всё, а ошибка попадёт в лог для разбора.
					PluginContext.Log.Warn($"ScreenDisplaySettings: failed to parse property '{p.Code}': {ex.Message}");
				}
			}
			return result;
		}

		/// <summary>
		/// A JToken converts directly; any other object makes a round trip through JSON text to
		/// reach type T.
		/// </summary>
		private static T ToObject<T>(object value) where T : class {
			if(value == null) {
				return null;
			}
			if(value is JToken token) {
				return token.ToObject<T>();
			}
			return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(value));
		}

		private static List<string> CollectOrderTypeNames(object value) {
			return CollectStrings(value);
		}

		/// <summary>
		/// A non-empty string becomes a one-item list, the items of a JArray or an object sequence
		/// are turned into text, and any other value becomes its own ToString; empty and null texts
		/// are dropped throughout.
		/// </summary>
		private static List<string> CollectStrings(object value) {
			var result = new List<string>();
			if(value == null) {
				return result;
			}
			if(value is string single) {
				if(single.Length > 0) {
					result.Add(single);
				}
				return result;
			}
			if(value is JArray jArray) {
				foreach(var item in jArray) {
					var text = item?.ToString();
					if(!string.IsNullOrEmpty(text)) {
						result.Add(text);
					}
				}
			} else if(value is IEnumerable<object> sequence) {
				foreach(var item in sequence) {
					var text = item?.ToString();
					if(!string.IsNullOrEmpty(text)) {
						result.Add(text);
					}
				}
			} else {
				// Scalar fallback: the number 5, for example, yields the list ["5"].
				var text = value.ToString();
				if(!string.IsNullOrEmpty(text)) {
					result.Add(text);
				}
			}
			return result;
		}

		/// <summary>
		/// Splits each collected string on commas, semicolons and spaces and returns the first part
		/// that names a ScreenViewMode member, ignoring case. The name comparison rejects numeric
		/// text such as "1" that Enum.TryParse alone would accept, and splitting keeps a list like
		/// "foo;orders" from being read as a combined value: "foo" fails and "orders" yields
		/// Orders.
		/// </summary>
		internal static bool TryParseViewMode(object value, out ScreenViewMode viewMode) {
			foreach(var raw in CollectStrings(value)) {
				foreach(var part in raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
					var normalized = part.Trim();
					if(Enum.TryParse<ScreenViewMode>(normalized, true, out var parsed)
							&& string.Equals(normalized, parsed.ToString(), StringComparison.OrdinalIgnoreCase)) {
						viewMode = parsed;
						return true;
					}
				}
			}
			// When no part matches, the result is Orders with a false return.
			viewMode = ScreenViewMode.Orders;
			return false;
		}

		private static ScreenViewMode ParseViewMode(object value) {
			// Discards the success flag, so unreadable input quietly becomes Orders.
			return TryParseViewMode(value, out var viewMode) ? viewMode : ScreenViewMode.Orders;
		}
	}
}
