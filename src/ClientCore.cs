/*
 * Encodes five status-meter bits and keeps a per-slot table of them, and provides stateless
 * decision helpers for joining a run midway and for meta-coin pickups. MeterWire masks off unknown
 * bits and turns a value into a five-letter string. MeterTable stores masked bits per slot in a
 * dictionary, counting accepted changes and rejected slots, and folds all of this into one summary
 * string. MidRunJoinRules and MetaCoinRules share no state: each method maps booleans or a floor
 * number straight to a decision or to a fixed reward package.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace EtgMultiplayer
{
    public static class MeterWire
    {
        public const byte Fire = 1, Poison = 2, CurseAura = 4, Petrified = 8, Rage = 16;
        public const byte KnownMask = Fire | Poison | CurseAura | Petrified | Rage;
        /// <summary>
        /// The three high bits 32, 64 and 128 are left over once the five known bits (mask 31) are
        /// taken, so this mask is 0xE0.
        /// </summary>
        public const byte ReservedMask = unchecked((byte)~KnownMask);
        public const int BitCount = 5, StatusOffsetInCore = 3;
        private static readonly byte[] bits = { Fire, Poison, CurseAura, Petrified, Rage };
        private static readonly char[] letters = { 'F', 'P', 'C', 'S', 'R' };
        /// <summary>
        /// Positions 0 to 4 follow the order fire, poison, curse aura, petrified, rage; any other
        /// position yields 0 here and '?' from the two methods below.
        /// </summary>
        public static byte BitAt(int position) { return position >= 0 && position < BitCount ? bits[position] : (byte)0; }
        public static char LetterAt(int position) { return position >= 0 && position < BitCount ? letters[position] : '?'; }
        public static string BitNameAt(int position) { switch (position) { case 0: return "fire"; case 1: return "poison"; case 2: return "curseAura"; case 3: return "petrified"; case 4: return "rage"; default: return "?"; } }
        public static byte Mask(byte value) { return (byte)(value & KnownMask); }
        public static byte Read(byte raw) { return (byte)(raw & KnownMask); }
        public static bool Any(byte value, byte bit) { return (value & bit) != 0; }
        public static string Describe(byte value)
        {
            char[] text = new char[BitCount];
            // Each position prints its letter when set and '-' otherwise; for example value 5
            // (Fire plus CurseAura) gives "F-C--".
            for (int position = 0; position < BitCount; position++) text[position] = (value & bits[position]) != 0 ? letters[position] : '-';
            return new string(text);
        }
    }
    public sealed class MeterTable
    {
        private readonly int maxSlot; private readonly Dictionary<int, byte> bySlot = new Dictionary<int, byte>();
        /// <summary>
        /// A negative limit is clamped to 0, so slot 0 is always accepted.
        /// </summary>
        public MeterTable(int maxSlot) { this.maxSlot = maxSlot < 0 ? 0 : maxSlot; }
        public int Revision { get; private set; } public long Updates { get; private set; } public long Rejections { get; private set; }
        public int Count { get { return bySlot.Count; } }
        public bool Has(int slot) { return bySlot.ContainsKey(slot); }
        public byte BitsFor(int slot) { byte bits; return bySlot.TryGetValue(slot, out bits) ? bits : (byte)0; }
        /// <summary>
        /// A null list returns 0 and is left untouched; otherwise the list is replaced by the
        /// stored slots in ascending order.
        /// </summary>
        public int CopySlots(List<int> into)
        {
            if (into == null) return 0;
            into.Clear();
            foreach (KeyValuePair<int, byte> e in bySlot) into.Add(e.Key);
            into.Sort();
            return into.Count;
        }
        // False for an unchanged value as well as an invalid slot.
        public bool Set(int slot, byte rawBits)
        {
            // Slots outside 0 to maxSlot only bump Rejections and leave the table unchanged.
            if (slot < 0 || slot > maxSlot) { Rejections++; return false; }
            // Masking comes before the comparison, so raw 0x21 and 0x01 both store 1 and count as
            // the same value.
            byte value = MeterWire.Mask(rawBits), previous;
            // A missing slot always counts as a change, even when the value is 0, so setting 0
            // still creates an entry that Has reports.
            if (bySlot.TryGetValue(slot, out previous) && previous == value) return false;
            bySlot[slot] = value; Updates++; Revision++;
            return true;
        }
        /// <summary>
        /// Resets every counter along with the entries, so Revision restarts from 0.
        /// </summary>
        public void Clear() { bySlot.Clear(); Revision = 0; Updates = 0; Rejections = 0; }
        public string Describe()
        {
            StringBuilder text = new StringBuilder("mt=["); byte value;
            // Every slot from 0 to maxSlot gets one field. With maxSlot 2 and Fire set once on
            // slot 1, the result is "mt=[-,F----,-]:mtrev1:mtn1:mtrej0".
            for (int slot = 0; slot <= maxSlot; slot++) { if (slot > 0) text.Append(','); if (!bySlot.TryGetValue(slot, out value)) text.Append('-'); else text.Append(MeterWire.Describe(value)); }
            return text.Append("]:mtrev").Append(Revision).Append(":mtn").Append(bySlot.Count).Append(":mtrej").Append(Rejections).ToString();
        }
    }

    public struct MidRunCatchUpPackage
    {
        public int Guns, Passives, GunQualityIndex, PassiveQualityIndex, Shells, Keys;
        /// <summary>
        /// The quality indexes are ignored here, so a package with only quality values set has no
        /// rewards.
        /// </summary>
        public bool HasRewards { get { return Guns > 0 || Passives > 0 || Shells > 0 || Keys > 0; } }
    }
    public static class MidRunJoinRules
    {
        public static bool ShouldEnterGhostWait(bool roomSealed, bool hasActiveEnemies, bool inBossRoom)
        {
            return roomSealed || hasActiveEnemies || inBossRoom;
        }
        /// <summary>
        /// Unlike entering ghost wait, being in a boss room does not hold back the revive; only a
        /// sealed room or live enemies do.
        /// </summary>
        public static bool ShouldAutoReviveGhostWait(bool roomSealed, bool hasActiveEnemies)
        {
            return !roomSealed && !hasActiveEnemies;
        }
        public static bool IsForbiddenMidRunScene(string scene, bool isPastScene, bool inArk,
            bool endingWatchdog, bool isTimeTubing, bool punchoutActive, bool floorLoading,
            bool settlementPending, bool settlementFinalized)
        {
            // A null or empty scene name, or any of the blocking flags, forbids joining before the
            // scene name is checked.
            if (string.IsNullOrEmpty(scene) || isPastScene || inArk || endingWatchdog ||
                isTimeTubing || punchoutActive || floorLoading || settlementPending || settlementFinalized)
                return true;
            return string.Equals(scene, "tt_endtimes", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Floor 1 or below gets nothing, and floors 5 and up get the floor-4 table with one more
        /// passive. Shells are 0 on every floor. For example, floor 3 gives one gun at quality
        /// index 2, one passive at index 1 and one key.
        /// </summary>
        public static MidRunCatchUpPackage GetFloorCatchUp(int floorNumber)
        {
            if (floorNumber <= 1) return Make(0, 0, 0, 0, 0, 0);
            if (floorNumber == 2) return Make(1, 0, 1, 1, 0, 1);
            if (floorNumber == 3) return Make(1, 1, 2, 1, 0, 1);
            if (floorNumber == 4) return Make(1, 1, 3, 2, 0, 2);
            return Make(1, 2, 3, 2, 0, 2);
        }
        private static MidRunCatchUpPackage Make(int guns, int passives, int gunQuality, int passiveQuality, int shells, int keys)
        {
            MidRunCatchUpPackage package = new MidRunCatchUpPackage();
            package.Guns = guns; package.Passives = passives; package.GunQualityIndex = gunQuality;
            package.PassiveQualityIndex = passiveQuality; package.Shells = shells; package.Keys = keys;
            return package;
        }
    }

    internal static class MetaCoinRules
    {
        public static bool ShouldBlockMetaCollision(bool hasPlayer, bool isPrimaryPlayer,
            bool isFoyer, bool isLoadingLevel, bool isClientLoading)
        {
            // Without a player nothing is blocked; with one, only the primary player outside the
            // foyer and outside any loading may collide.
            if (!hasPlayer) return false;
            return !isPrimaryPlayer || isFoyer || isLoadingLevel || isClientLoading;
        }

        public static bool ShouldSkipHostExpiryScan(bool isMeta, bool localCollectedMeta)
        {
            return isMeta && localCollectedMeta;
        }

        public static bool ShouldAllowHostSpawnResend(bool isMeta, bool hasLivePickup)
        {
            return isMeta || hasLivePickup;
        }

        public static bool ShouldSuppressClientMetaReplica(bool alreadyCollectedLocally)
        {
            return alreadyCollectedLocally;
        }

        public static bool ShouldAttractMetaToRemote(bool isMeta)
        {
            return !isMeta;
        }
    }
}
