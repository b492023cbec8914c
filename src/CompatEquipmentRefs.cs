/*
 * Converts equipment pickup ids between runtime and wire numbering, one at a time or as a
 * comma-separated list. MapText parses each decimal id, maps it with MapId, and rebuilds the
 * string only if some id actually changes. MapId accepts an id only when the map translates it and
 * the runtime item is a Gun, PlayerItem or PassiveItem. Any bad token in the list makes the whole
 * result null.
 */
using System.Globalization;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>Maps comma-separated equipment pickup ids between runtime and wire ids; any invalid entry yields null.</summary>
    internal static class CompatEquipmentRefs
    {
        internal static int MapId(CompatPickupWireMap map, int id, bool toWire)
        {
            if (map == null) return -1;
            // A negative result from the map means no translation, which is reported as -1 like
            // every other rejection here.
            int mapped = toWire ? map.ToWirePickupId(id, false) : map.FromWirePickupId(id, false);
            if (mapped < 0) return -1;
            // The database lookup always uses the runtime id: the input when sending, the mapped
            // value when receiving.
            PickupObject item = PickupObjectDatabase.GetById(toWire ? id : mapped);
            return item is Gun || item is PlayerItem || item is PassiveItem ? mapped : -1;
        }

        internal static string MapText(
            CompatPickupWireMap map, string text, bool toWire, bool stockOnly = false)
        {
            if (string.IsNullOrEmpty(text)) return text;
            StringBuilder result = null;
            int copied = 0;
            int cursor = 0;
            while (cursor < text.Length)
            {
                int start = cursor, id = 0;
                while (cursor < text.Length && text[cursor] != ',')
                {
                    // Casting to uint turns characters below '0' into large values, so a single
                    // test rejects every non-digit.
                    int digit = text[cursor++] - '0';
                    // The cap is checked after each digit, so the running value never exceeds
                    // 655359 and cannot overflow. Example: "65536" fails on its last digit.
                    if ((uint)digit > 9 || (id = id * 10 + digit) > 65535) return null;
                }
                // An empty token, as in ",5" or "1,,2", makes the whole list invalid.
                if (cursor == start) return null;
                int mapped = MapId(map, id, toWire);
                // In stock-only mode an id is refused if it is 824 or above, or if mapping would
                // change it.
                if (mapped < 0 || (stockOnly && (id >= 824 || id != mapped))) return null;
                // The builder is created only when an id changes, so an unchanged list returns the
                // original string instance. Leading zeros in unchanged ids are kept as they are.
                if (mapped != id)
                {
                    result = result ?? new StringBuilder(text.Length);
                    // Example: for "12,7" with 7 mapped to 900, the text "12," up to the token
                    // start is copied, then "900" is appended and copied moves past the token.
                    result.Append(text, copied, start - copied).Append(mapped.ToString(CultureInfo.InvariantCulture));
                    copied = cursor;
                }
                // This step moves past a comma, and a comma at the very end makes the list
                // invalid.
                if (cursor < text.Length && ++cursor == text.Length) return null;
            }
            return result == null ? text : result.Append(text, copied, text.Length - copied).ToString();
        }
    }
}
