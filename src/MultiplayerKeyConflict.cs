/*
 * Decides whether an InControl key combo would respond to a given Unity KeyCode. A table built
 * once by matching names maps InControl Key values to KeyCode values, and modifier keys match
 * either side. An excluded key takes precedence over an included one.
 */
using System;
using System.Collections.Generic;
using InControl;
using UnityEngine;

namespace EtgMultiplayer
{
    // Pure key-overlap rules for InControl combos.
    internal static class MultiplayerKeyConflict
    {
        private static Dictionary<Key, KeyCode> BuildNamedKeys()
        {
            var map = new Dictionary<Key, KeyCode>();
            foreach (Key native in Enum.GetValues(typeof(Key)))
            {
                string name = native.ToString();
                // Four-letter names starting with Key get the Alpha prefix, and names starting
                // with Pad get Keypad; only names that KeyCode defines are kept.
                if (name.Length == 4 && name.StartsWith("Key")) name = "Alpha" + name.Substring(3);
                else if (name.StartsWith("Pad")) name = "Keypad" + name.Substring(3);
                if (Enum.IsDefined(typeof(KeyCode), name)) map[native] = (KeyCode)Enum.Parse(typeof(KeyCode), name);
            }
            // Set by hand because the two enum names differ in casing.
            map[Key.Backquote] = KeyCode.BackQuote;
            return map;
        }

        private static readonly Dictionary<Key, KeyCode> NamedKeys = BuildNamedKeys();

        internal static bool Matches(Key native, KeyCode key)
        {
            // None on either side never matches.
            if (key == KeyCode.None || native == Key.None) return false;
            if (native == Key.Control) return key == KeyCode.RightControl || key == KeyCode.LeftControl;
            if (native == Key.Alt) return key == KeyCode.RightAlt || key == KeyCode.LeftAlt;
            if (native == Key.Shift) return key == KeyCode.RightShift || key == KeyCode.LeftShift;
            if (native == Key.Command) return key == KeyCode.RightCommand || key == KeyCode.LeftCommand;
            KeyCode named;
            return NamedKeys.TryGetValue(native, out named) && named == key;
        }

        internal static bool Overlaps(KeyCombo combo, KeyCode key)
        {
            // An exclude match wins even if the same key is also included.
            for (int i = 0; i < combo.ExcludeCount; i++)
                if (Matches(combo.GetExclude(i), key)) return false;
            for (int i = 0; i < combo.IncludeCount; i++)
                if (Matches(combo.GetInclude(i), key)) return true;
            return false;
        }
    }
}
