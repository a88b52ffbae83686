/*
 * Resolves sort settings from a role display. The sort mode is checked against four known mode
 * codes and otherwise falls back to noSort. The params string falls back to an empty JSON object,
 * and ParseDirection reads the direction from that JSON. Each fallback yields a usable value
 * instead of throwing, and unknown mode or direction values are logged as warnings.
 */
using System;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Services.Sorting
{
    public static class SortDefaults
    {
        public const string NoSort = "noSort";
        public const string ByOrderNumber = "byOrderNumber";
        public const string ByFirstPrintTime = "byFirstPrintTime";
        public const string ByStatusTime = "byStatusTime";
        public const string EmptyParams = "{}";

        public static string GetSortOrderMode(RoleDisplaySettings display)
        {
            if (display == null || string.IsNullOrWhiteSpace(display.SortOrderMode))
            {
                return NoSort;
            }

            var mode = display.SortOrderMode;
            // Matching is case-insensitive, but the mode is returned with its stored casing, so
            // BYSTATUSTIME comes back as BYSTATUSTIME.
            if (IsKnownMode(mode))
            {
                return mode;
            }

            PluginContext.Log.Warn("[SortDefaults] Unknown SortOrderMode '" + mode + "' in role display, falling back to noSort.");
            return NoSort;
        }

        public static string GetSortOrderParams(RoleDisplaySettings display)
        {
            if (display == null || string.IsNullOrWhiteSpace(display.SortOrderParams))
            {
                // In ParseDirection an empty object yields no direction token, which resolves to
                // ascending.
                return EmptyParams;
            }

            return display.SortOrderParams;
        }

        /// <summary>
        /// Reads <c>"direction"</c> from a sort params JSON object (typically <c>{"direction":"desc"}</c>).
        /// Missing values resolve to <see cref="SortDirection.Asc"/>; unknown values and parse errors also resolve to it with a warning.
        /// </summary>
        public static SortDirection ParseDirection(string sortOrderParams)
        {
            if (string.IsNullOrWhiteSpace(sortOrderParams))
            {
                return SortDirection.Asc;
            }

            try
            {
                // JObject.Parse throws for malformed JSON and for valid JSON that is not an
                // object, such as an array; both cases land in the catch below.
                var token = JObject.Parse(sortOrderParams)["direction"];
                if (token == null)
                {
                    return SortDirection.Asc;
                }

                // For a string token this is the plain value. A non-string value such as 1 becomes
                // its JSON text and is then treated as unknown.
                string raw = token.ToString();
                if (string.Equals(raw, "desc", StringComparison.OrdinalIgnoreCase))
                {
                    return SortDirection.Desc;
                }

                if (string.Equals(raw, "asc", StringComparison.OrdinalIgnoreCase))
                {
                    return SortDirection.Asc;
                }

                PluginContext.Log.Warn(
                    "[SortDefaults] Unknown sort direction '" + raw + "' in sortOrderParams, falling back to asc.");
                return SortDirection.Asc;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn(
                    "[SortDefaults] Failed to parse sortOrderParams for direction: " + ex.Message + ". Falling back to asc.");
                return SortDirection.Asc;
            }
        }

        private static bool IsKnownMode(string mode)
        {
            return string.Equals(mode, NoSort, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mode, ByOrderNumber, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mode, ByFirstPrintTime, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mode, ByStatusTime, StringComparison.OrdinalIgnoreCase);
        }
    }
}
