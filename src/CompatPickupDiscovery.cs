/*
 * Builds a new pickup catalog from a list indexed by pickup id. For each item whose PickupObjectId
 * matches its index, it copies any key reserved in registrations and derives a "journal:" key from
 * the item's EncounterGuid using URL-safe base64 without padding. Reserved keys are registered
 * during the scan. A journal key is registered only after the scan, and only if exactly one item
 * produced it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>Builds a pickup catalog from registered keys and unique EncounterGuid journal keys.</summary>
    internal static class CompatPickupDiscovery
    {
        internal static CompatPickupCatalog Build(List<PickupObject> items, CompatPickupCatalog registrations)
        {
            var catalog = new CompatPickupCatalog();
            var duplicates = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int id = 0; id < items.Count; id++)
            {
                PickupObject item = items[id];
                // Null entries and items whose id differs from their list index are skipped
                // entirely, reserved keys included.
                if (item == null || item.PickupObjectId != id) continue;
                if (registrations.TryGetKey(id, out string reservedKey)) catalog.Register(reservedKey, id);
                EncounterTrackable tracker = item.encounterTrackable;
                if (tracker == null) tracker = item.GetComponent<EncounterTrackable>();
                string guid = tracker == null ? null : tracker.EncounterGuid;
                // The 90-byte cap makes the encoded part at most 120 characters, so a journal key
                // is at most 128 characters including the 8-character prefix.
                if (string.IsNullOrEmpty(guid) || guid.Length > 90 || Encoding.UTF8.GetByteCount(guid) > 90) continue;
                byte[] guidBytes = Encoding.UTF8.GetBytes(guid);
                // A GUID whose UTF-8 encoding does not decode back to the same string, such as one
                // with an unpaired surrogate, is skipped.
                if (Encoding.UTF8.GetString(guidBytes, 0, guidBytes.Length) != guid) continue;
                // Example: bytes "ab" encode to "YWI=", which becomes "YWI" after trimming; '+'
                // and '/' become '-' and '_'.
                string key = "journal:" + Convert.ToBase64String(guidBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // The first item with a key stores its id, and any later item with that key sets
                // -1, which stays -1 for every further repeat.
                duplicates[key] = duplicates.TryGetValue(key, out int existing) ? -1 : id;
            }
            // Keys marked -1 are dropped, so an EncounterGuid shared by several items gets no
            // journal key at all.
            foreach (KeyValuePair<string, int> one in duplicates) if (one.Value >= 0) catalog.Register(one.Key, one.Value);
            return catalog;
        }
    }
}
