/*
 * Chooses the header row layout for a role's order card, separately for regular and delivery
 * tiles. A role without a header Guid gets null. An unknown Guid, or a header without usable rows,
 * gets a built-in layout. A found header gets a copy of its rows. In the last two cases each cell
 * object gets fontStyle and fontWeight set to "normal" when they are missing or null.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Models
{
    public static class OrderHeaderResolver
    {
        // Дефолтные плашки в формате шапки (массив строк, не массив плашек).
        private const string DefaultRegularJson =
            "[[{\"code\":\"orderNumber\",\"widthPct\":40,\"align\":\"left\",\"order\":0,\"fontSize\":16},{\"code\":\"time\",\"widthPct\":30,\"align\":\"center\",\"order\":1,\"fontSize\":14},{\"code\":\"statusButton\",\"widthPct\":30,\"align\":\"right\",\"order\":2,\"fontSize\":14}]]";

        private const string DefaultDeliveryJson =
            "[[{\"code\":\"deliveryTime\",\"widthPct\":40,\"align\":\"left\",\"order\":0,\"fontSize\":14},{\"code\":\"clientName\",\"widthPct\":30,\"align\":\"center\",\"order\":1,\"fontSize\":14},{\"code\":\"statusButton\",\"widthPct\":30,\"align\":\"right\",\"order\":2,\"fontSize\":14}],[{\"code\":\"comment\",\"widthPct\":100,\"align\":\"left\",\"order\":0,\"fontSize\":16}]]";

        public static JToken ResolveRegular(KdsSettingsData settings, KdsRoleDto role) =>
            Resolve(settings, role?.HeaderRegularGuid, DefaultRegularJson);

        public static JToken ResolveDelivery(KdsSettingsData settings, KdsRoleDto role) =>
            Resolve(settings, role?.HeaderDeliveryGuid, DefaultDeliveryJson);

        /// <summary>
        /// Example: if HeaderDeliveryGuid points to a header whose Rows is [[]], the parsed
        /// delivery default is returned, because IsEmpty treats a list of only empty rows as empty.
        /// </summary>
        private static JToken Resolve(KdsSettingsData settings, Guid? headerGuid, string defaultRowsJson)
        {
            if (!headerGuid.HasValue || headerGuid.Value == Guid.Empty)
            {
                return null; // у роли шапка не выбрана → JS использует свой дефолт
            }

            KdsHeaderDto header = settings?.Headers?.FirstOrDefault(h => h != null && h.Guid == headerGuid.Value);

            // Шапка не найдена или Rows пустой
            // → возвращаемся к встроенным дефолтам того же Resolve* типа, чтобы тайл не оказывался пустым.
            if (header == null || IsEmpty(header.Rows))
            {
                return WithDefaultTextAppearance(JToken.Parse(defaultRowsJson));
            }

            // Отсутствующие или пустые fontStyle и fontWeight заполняются значением «normal».
            return WithDefaultTextAppearance(header.Rows);
        }

        /// <summary>
        /// Works on a deep clone, so the header stored in settings and the parsed default are never
        /// changed. The JArray cast holds because rows here are either confirmed arrays from
        /// IsEmpty or the default text. Non-array rows and non-object cells are left as they are.
        /// </summary>
        private static JToken WithDefaultTextAppearance(JToken rows)
        {
            JToken clone = rows.DeepClone();
            foreach (JToken row in (JArray)clone)
            {
                if (!(row is JArray cells))
                {
                    continue;
                }

                foreach (JObject cell in cells.OfType<JObject>())
                {
                    if (cell["fontStyle"] == null || cell["fontStyle"].Type == JTokenType.Null)
                    {
                        cell["fontStyle"] = "normal";
                    }
                    if (cell["fontWeight"] == null || cell["fontWeight"].Type == JTokenType.Null)
                    {
                        cell["fontWeight"] = "normal";
                    }
                }
            }
            return clone;
        }

        /// <summary>
        /// Non-array rows count as empty, so [[], 5] is empty while [[], [{...}]] is not.
        /// </summary>
        private static bool IsEmpty(JToken rows)
        {
            if (rows == null || rows.Type == JTokenType.Null)
            {
                return true;
            }
            if (!(rows is JArray rowsArray) || rowsArray.Count == 0)
            {
                return true;
            }
            // все строки пустые?
            return rowsArray.All(row => !(row is JArray cells) || cells.Count == 0);
        }
    }
}
