using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Per-session local-id/wire-id translation keyed by PickupObject.PickupObjectId.
    /// Declared stock ids keep their own number; named external pickups are numbered
    /// from FirstExternal upward in key order.
    /// </summary>
    internal sealed class CompatPickupWireMap
    {
        internal const int FirstExternal = 824;
        internal const byte GroundExternalIdFlag = 128;
        internal const byte GroundExternalGunLinkFlag = 64;

        internal EtgMultiplayerPlugin.RecoveryPickupRefs RecoveryWriter;

        private readonly Dictionary<int, Gun> shadowGuns = new Dictionary<int, Gun>();
        private readonly Dictionary<int, int> toWire = new Dictionary<int, int>();
        private readonly Dictionary<int, int> fromWire = new Dictionary<int, int>();
        private readonly HashSet<int> localGuns = new HashSet<int>();

        internal Gun ShadowGun(int localId)
        {
            Gun g; return shadowGuns.TryGetValue(localId, out g) ? g : null;
        }

        /// <summary>
        /// Reads the maps filled by Build, so it runs after Build, and it adds to LayoutStamp.
        /// </summary>
        internal void BindShadowGuns(List<PickupObject> items, Gun[] stock,
                                     CompatPickupCatalog catalog, HashSet<int> declarations)
        {
            // Stock wires below 824 can have gaps, so missing ids there are skipped. External
            // wires run without gaps from 824, so the first missing one at or above 824 ends the
            // loop. With three externals it visits 824 to 826 and stops at 827.
            for (int wire = 0; ; wire++)
            {
                int local;
                if (!fromWire.TryGetValue(wire, out local))
                {
                    if (wire >= FirstExternal) break;
                    continue;
                }
                // Only guns are bound, so the cast below only ever sees Gun entries.
                if (!localGuns.Contains(local)) continue;
                Gun gun = (Gun)items[local];

                string key;
                bool isExternal = catalog.TryGetKey(local, out key)
                                  && !key.StartsWith("journal:", StringComparison.Ordinal);
                // A stock wire counts as stock only if the local stock array holds this same gun
                // object.
                bool isStock = wire < FirstExternal && stock != null && local < stock.Length
                               && stock[local] == gun;
                // Shadow guns are stock guns, or named non-journal externals listed in
                // declarations.
                if (isStock || (isExternal && declarations.Contains(local)))
                    shadowGuns.Add(local, gun);

                if (wire < FirstExternal && !isStock)
                    HasExternal = true;
                if (!isStock)
                {
                    LayoutStamp = CompatCatalogHello.Mix(LayoutStamp, wire);
                    LayoutStamp = CompatCatalogHello.Mix(LayoutStamp, shadowGuns.ContainsKey(local) ? 1 : 0);
                    // Key content (not ordinal) is the join criterion; fold it so prefab drift
                    // that leaves the numeric id intact cannot agree and then corrupt.
                    if (isExternal && wire < FirstExternal)
                        LayoutStamp = CompatCatalogHello.AddKey(LayoutStamp, key);
                }
            }
        }

        internal bool HasExternal { get; private set; }

        internal bool HasUnnamedExternal { get; private set; }

        // A local id past ushort, or 65535 on a gun, cannot travel as a wire pickup id.
        internal bool HasWideLocalIds { get; private set; }

        /// <summary>Fold of the declared stock ids, the external count and each external key and gun flag.</summary>
        internal ulong CatalogStamp { get; private set; }

        /// <summary>
        /// Fold of what gameplay bytes depend on: the online kind of every declared pickup
        /// and, for each non-stock gun wire, its wire id, whether it is a shadow and its key.
        /// </summary>
        internal ulong LayoutStamp { get; private set; }

        internal static CompatPickupWireMap Build(
            List<PickupObject> items,
            CompatPickupCatalog catalog)
        {
            CompatPickupWireMap m = new CompatPickupWireMap();
            ulong catalogFold = 0xCBF29CE484222325UL;
            m.LayoutStamp = 0xCBF29CE484222325UL;

            // Declared stock ids keep their number; other named pickups are collected by
            // key and unnamed ones are flagged.
            SortedDictionary<string, int> external = new SortedDictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < items.Count; i++)
            {
                PickupObject it = items[i];
                // Null slots and items whose PickupObjectId differs from their index get no wire
                // id.
                if (it == null || it.PickupObjectId != i) continue;
                // For example, local id 70000, or a gun at 65535.
                if (i > 65535 || (i == 65535 && it is Gun)) m.HasWideLocalIds = true;
                if (it is Gun) m.localGuns.Add(i);
                // i >> 3 picks the byte and i & 7 the bit, so id 11 reads bit 3 of byte 1.
                if (i < FirstExternal
                    && (StockSlots[i >> 3] & (1 << (i & 7))) != 0)
                {
                    // Only declared stock gets a wire number: see StockSlots.
                    m.toWire[i] = i;
                    m.fromWire[i] = i;
                    catalogFold = CompatCatalogHello.Mix(catalogFold, i);
                    m.LayoutStamp = CompatCatalogHello.Mix(m.LayoutStamp, OnlineKind(it));
                }
                else if (catalog.TryGetKey(i, out string key))
                {
                    // Keys must be unique; a duplicate key makes Add throw.
                    external.Add(key, i);
                }
                else
                {
                    m.HasUnnamedExternal = true;
                }
            }
            // Caps the last external wire at 65535. At most 65535 - 824 = 64711 externals fit;
            // more returns null.
            if (external.Count > 65535 - FirstExternal)
                return null;
            m.HasExternal = m.toWire.Count != 688 || external.Count != 0 || m.HasUnnamedExternal;
            // The external count is folded in before any key.
            m.CatalogStamp = CompatCatalogHello.Mix(catalogFold, external.Count);
            int next = FirstExternal;
            // Ordinal key order numbers externals the same way on every peer with the same key
            // set, whatever their local ids. Key "a" at local 900 and key "b" at local 850 get
            // wires 824 and 825.
            foreach (KeyValuePair<string, int> kv in external)
            {
                m.CatalogStamp = CompatCatalogHello.AddKey(m.CatalogStamp, kv.Key);
                PickupObject ext = items[kv.Value];
                // Each external's gun flag follows its key.
                m.CatalogStamp = CompatCatalogHello.Mix(m.CatalogStamp, ext is Gun ? 1 : 0);
                m.LayoutStamp = CompatCatalogHello.Mix(m.LayoutStamp, OnlineKind(ext));
                m.toWire[kv.Value] = next;
                m.fromWire[next++] = kv.Value;
            }
            return m;
        }

        // Pickup family folded into LayoutStamp:
        //   0 = other                  1 = PlayerItem               2 = PassiveItem
        //   3 = non-meta CurrencyPickup                              4 = meta CurrencyPickup
        //   5 = HealthPickup           6 = AmmoPickup               7 = KeyBulletPickup
        //   8 = SilencerItem           9 = NPCCellKeyItem          10 = Gun
        private static int OnlineKind(PickupObject item)
        {
            // The tests run in this order and the first match wins, so reordering changes the
            // value for any type that passes more than one test.
            CurrencyPickup currency = item as CurrencyPickup;
            if (currency != null) return currency.IsMetaCurrency ? 4 : 3;
            if (item is HealthPickup) return 5;
            if (item is AmmoPickup) return 6;
            if (item is KeyBulletPickup) return 7;
            if (item is SilencerItem) return 8;
            if (item is NPCCellKeyItem) return 9;
            if (item is Gun) return 10;
            if (item is PlayerItem) return 1;
            if (item is PassiveItem) return 2;
            return 0;
        }

        /// <summary>
        /// Returns -1 when the id has no wire number, or when gunOnly is set and the local id is
        /// not a gun.
        /// </summary>
        internal int ToWirePickupId(int localId, bool gunOnly = false)
        {
            int w;
            return toWire.TryGetValue(localId, out w) && (!gunOnly || localGuns.Contains(localId)) ? w : -1;
        }

        /// <summary>
        /// The same -1 rule applies, with the gun test made on the mapped local id.
        /// </summary>
        internal int FromWirePickupId(int wireId, bool gunOnly = false)
        {
            int l;
            return fromWire.TryGetValue(wireId, out l) && (!gunOnly || localGuns.Contains(l)) ? l : -1;
        }

        // One bit per stock id below FirstExternal; a set bit declares that id as stock on the wire.
        private static readonly byte[] StockSlots = new byte[] {
            0xFF, 0xF7, 0xFF, 0xFF, 0xFB, 0xAF, 0xFE, 0xFF,
            0xFF, 0xF7, 0xFF, 0xFF, 0x5F, 0xFF, 0xDF, 0xFF,
            0xFF, 0xD7, 0xFE, 0xFF, 0xFF, 0xF7, 0xFF, 0xCD,
            0xF2, 0xFF, 0x77, 0xE9, 0xFB, 0xA5, 0xFF, 0xFF,
            0xDD, 0xE9, 0xFF, 0xF3, 0xFF, 0xBF, 0xFF, 0x5F,
            0xEF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFD, 0xF7, 0xFF,
            0x4B, 0xFF, 0xDF, 0xFE, 0xE7, 0xAF, 0xFF, 0xBF,
            0x7F, 0xF7, 0xFF, 0xFF, 0xFF, 0xFF, 0xFA, 0xDF,
            0xFF, 0xFB, 0xBF, 0xFF, 0xC7, 0x40, 0xFC, 0xFF,
            0x1F, 0x00, 0xFE, 0xBF, 0xFF, 0xFF, 0xCF, 0x77,
            0xBB, 0xDF, 0xFF, 0xDF, 0xFF, 0xFF, 0xFF, 0xFF,
            0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFB,
            0xFF, 0x0F, 0x00, 0x00, 0x00, 0x00, 0xC0, 0xFF,
            0xFF,
        };

    }
}
