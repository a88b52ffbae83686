using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.WebKDS.Models
{
    /// <summary>
    /// Header (template) used in Order screen. Each header can have its own column layout and logic.
    /// Compatible with old formats: camelCase + Guid string + Rows.
    /// </summary>
    public sealed class KdsHeaderDto
    {
        /// <summary>
        /// Serialized as a Guid string under camelCase names to stay compatible with older settings
        /// JSON.
        /// </summary>
        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        /// <summary>Header name (may be empty for no heading).</summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary>Header type: e.g. "Order" or "" (free layout).</summary>
        [JsonProperty("type")]
        public string Type { get; set; } = "";

        /// <summary>
        /// Kept as raw JToken so unknown cell properties survive a round trip; expected shape is an
        /// array of rows, each an array of cell objects.
        /// </summary>
        [JsonProperty("rows")]
        public JToken Rows { get; set; }
    }

    /// <summary>
    /// Resolves effective Order-screen header rows for a role and normalizes legacy JSON on load
    /// (e.g. null default fontStyle → normal, widget order preserved from JSON / API).
    /// </summary>
    public static class OrderHeaderResolver
    {
        /// <summary>
        /// Fallback single-row layout; widths 40+30+30 fill 100 percent of the card header.
        /// </summary>
        private const string DefaultRegularJson =
            "[[{\"code\":\"orderNumber\",\"widthPct\":40,\"align\":\"left\",\"order\":0,\"fontSize\":16},"
            + "{\"code\":\"time\",\"widthPct\":30,\"align\":\"center\",\"order\":1,\"fontSize\":14},"
            + "{\"code\":\"statusButton\",\"widthPct\":30,\"align\":\"right\",\"order\":2,\"fontSize\":14}]]";

        /// <summary>
        /// Fallback two-row delivery layout: three cells totalling 100 percent, then a full-width
        /// comment row.
        /// </summary>
        private const string DefaultDeliveryJson =
            "[[{\"code\":\"deliveryTime\",\"widthPct\":40,\"align\":\"left\",\"order\":0,\"fontSize\":14},"
            + "{\"code\":\"clientName\",\"widthPct\":30,\"align\":\"center\",\"order\":1,\"fontSize\":14},"
            + "{\"code\":\"statusButton\",\"widthPct\":30,\"align\":\"right\",\"order\":2,\"fontSize\":14}],"
            + "[{\"code\":\"comment\",\"widthPct\":100,\"align\":\"left\",\"order\":0,\"fontSize\":16}]]";

        public static JToken ResolveRegular(KdsSettingsData settings, KdsRoleDto role)
        {
            return Resolve(settings, role?.HeaderRegularGuid, DefaultRegularJson);
        }

        public static JToken ResolveDelivery(KdsSettingsData settings, KdsRoleDto role)
        {
            return Resolve(settings, role?.HeaderDeliveryGuid, DefaultDeliveryJson);
        }

        private static JToken Resolve(KdsSettingsData settings, Guid? headerGuid, string defaultRowsJson)
        {
            // No header assigned (null or Guid.Empty) yields null, meaning no header at all rather
            // than the default layout.
            if (!headerGuid.HasValue || headerGuid.Value == Guid.Empty)
            {
                return null;
            }

            // Null settings, null header list or null entries are tolerated; the first header with
            // a matching Guid wins.
            var hdr = settings?.Headers?.FirstOrDefault(h => h != null && h.Guid == headerGuid.Value);
            if (hdr == null || IsEmpty(hdr.Rows))
            {
                // An assigned but missing or empty header falls back to the built-in default
                // layout.
                return WithDefaultTextAppearance(JToken.Parse(defaultRowsJson));
            }

            return WithDefaultTextAppearance(hdr.Rows);
        }

        /// <summary>
        /// Ensures every surfaced cell override has concrete italic/bold defaults.
        /// Unset cells continue to inherit from their column and mode defaults.
        /// </summary>
        private static JToken WithDefaultTextAppearance(JToken rows)
        {
            // Works on a deep clone so the stored settings token is never mutated by the defaults
            // added below.
            var normalized = rows.DeepClone();
            // The cast throws if the rows token is not an array; IsEmpty only screens the stored
            // rows, so a non-array there reaches the default instead.
            foreach (JToken row in (JArray)normalized)
            {
                // Non-array rows are skipped rather than rejected.
                if (!(row is JArray rowArray))
                {
                    continue;
                }

                foreach (var column in rowArray.OfType<JObject>())
                {
                    // Both a missing key and an explicit JSON null become "normal".
                    if (column["fontStyle"] == null || column["fontStyle"].Type == JTokenType.Null)
                    {
                        column["fontStyle"] = "normal";
                    }

                    if (column["fontWeight"] == null || column["fontWeight"].Type == JTokenType.Null)
                    {
                        column["fontWeight"] = "normal";
                    }
                }
            }

            return normalized;
        }

        private static bool IsEmpty(JToken rows)
        {
            if (rows == null || rows.Type == JTokenType.Null)
            {
                return true;
            }

            if (!(rows is JArray outer) || outer.Count == 0)
            {
                return true;
            }

            // Rows count as empty only if every row is a non-array or an empty array; one
            // non-empty row makes the whole header usable.
            return outer.All(row => !(row is JArray inner) || inner.Count == 0);
        }
    }
}
