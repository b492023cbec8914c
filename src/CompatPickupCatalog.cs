/*
 * Maps text keys to local integer pickup ids in both directions and resolves keys read from raw
 * bytes. Register enforces the key format and one-to-one pairing, and TryResolveField decodes
 * ASCII bytes and looks up an id that was registered earlier.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    internal sealed class CompatPickupCatalog
    {
        internal const int MaxKeyBytes = 128;

        private readonly Dictionary<string, int> byKey = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<int, string> byId = new Dictionary<int, string>();

        internal bool Register(string key, int localId)
        {
            // Any character outside the allowed set is rejected, including a second colon, so a
            // key has exactly one colon.
            if (localId < 0 || key == null || key.Length > MaxKeyBytes) return false;
            int separators = -1;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == ':' && separators < 0) separators = i;
                else if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9') && c != '.' && c != '-' && c != '_')
                    return false;
            }
            // The colon can be neither first nor last, so a null, empty or colon-free key fails. A
            // valid key therefore has at least 3 characters.
            if (separators <= 0 || separators == key.Length - 1) return false;
            int existing;
            // Re-registering the same pair returns true. A key already held by another id returns
            // false.
            if (byKey.TryGetValue(key, out existing)) return existing == localId;
            if (byId.ContainsKey(localId)) return false;
            byKey.Add(key, localId);
            byId.Add(localId, key);
            return true;
        }

        internal bool TryGetKey(int localId, out string key) { return byId.TryGetValue(localId, out key); }

        internal bool TryResolveField(byte[] data, int offset, int length, out int localId)
        {
            localId = -1;
            // The bytes are not format-checked. Only bounds and length are checked, so a malformed
            // key simply fails the lookup.
            if (data == null || length < 3 || length > MaxKeyBytes || offset < 0 || offset > data.Length - length) return false;
            string key = Encoding.ASCII.GetString(data, offset, length);
            int found;
            if (!byKey.TryGetValue(key, out found)) return false;
            localId = found;
            return true;
        }
    }
}
