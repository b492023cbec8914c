/*
 * Replicates uses of selected active items between a client and the host. Harmony prefixes and a
 * postfix catch item use by the local client player and check the item against a numbered profile.
 * They then either skip the native effect or let it run while a request is submitted.
 * SubmitActiveProfile queues a PendingActiveItemRequest under a fresh ordinal and sends a 28-byte
 * packet; TickActiveItemRequests retries it on a fast schedule, then every second, and holds
 * requests back in ordinal order while recovery or ordinal reservation blocks them. Receipts reuse
 * the request layout and are remembered per owner slot, and on the host the same tick resends
 * unconfirmed answers and retires settled ones.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Counters and last-value records; the methods here increment or overwrite them but never
        /// read them to make a decision.
        /// </summary>
        private long activeItemUseSent;
        private long activeItemUseInvalid;
        private long activeItemAnswerConfirmed;
        private long activeItemAnswerConfirmationsSent;
        private long activeItemAckReclaims;
        private long activeItemUseUnresolved;
        private long activeItemStrikeSuppressed;
        private long activeItemHealApplied;
        private float activeItemHealAmountLast;
        /// <summary>
        /// Holds the array most recently returned by BuildActiveItemRequest. Receipts patch that
        /// same array after building it, so after a receipt this field and the per-profile entry
        /// hold the receipt bytes rather than the plain request.
        /// </summary>
        private byte[] lastActiveItemRequestPacket;
        /// <summary>
        /// Keys from ActiveItemHealKey for heals already applied on this process, capped at 64 with
        /// the oldest dropped first; a key that has been evicted no longer blocks a repeat heal.
        /// </summary>
        private readonly List<ulong> activeItemHealAppliedKeys = new List<ulong>();
        private string activeItemUseLast = "";
        /// <summary>
        /// Last built packet per profile number, indexed by profile, so profiles 16 and above are
        /// never stored; only the test resend reads it.
        /// </summary>
        private readonly byte[][] lastActiveItemRequestByProfile = new byte[16][];
        /// <summary>
        /// Host-side answers grouped by a Guid and then by ordinal; the host tick resends the
        /// unconfirmed ones and marks settled ones as confirmed.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<uint, ActiveItemAnswer>> activeItemAnswers = new Dictionary<Guid, Dictionary<uint, ActiveItemAnswer>>();
        /// <summary>
        /// Receipt packets already sent, per owner slot and ordinal; together with the queue below
        /// it forms a per-owner window of 32 ordinals kept in insertion order.
        /// </summary>
        private readonly Dictionary<int, Dictionary<uint, byte[]>> activeItemAckPackets = new Dictionary<int, Dictionary<uint, byte[]>>();
        private readonly Dictionary<int, Queue<uint>> activeItemAckOrder = new Dictionary<int, Queue<uint>>();
        /// <summary>
        /// Entries are appended with increasing ordinals, so list order is ordinal order; the FIFO
        /// check in SendActiveItemRequest and the ordered pass in the tick rely on this.
        /// </summary>
        private readonly List<PendingActiveItemRequest> activeItemPending = new List<PendingActiveItemRequest>();
        /// <summary>
        /// Shield items whose activation was reported from the postfix, mapped to the ordinal that
        /// report received.
        /// </summary>
        private readonly Dictionary<ActiveShieldItem, uint> activeItemLocalShields = new Dictionary<ActiveShieldItem, uint>();
        /// <summary>
        /// Teleporter uses keyed by the ordinal returned from submission, which is 0 when
        /// submission was refused.
        /// </summary>
        private readonly Dictionary<uint, TeleporterUse> teleporterUses = new Dictionary<uint, TeleporterUse>();

        /// <summary>
        /// Harmony prefix: false skips the native use, true lets it run. For the local client's own
        /// item matching profile 4 (a RadialSlowItem with a positive radius and no timed effect),
        /// the native effect is replaced by a request centred on the player.
        /// </summary>
        public static bool ActiveItemRadialControlPrefix(
            AffectEnemiesInRadiusItem __instance, PlayerController user)
        {
            var plugin = Instance;
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner == null) return true;
            if (!plugin.IsManagedActiveProfile(__instance, 4)) return true;
            plugin.SubmitActiveProfile(__instance, 4, owner.CenterPosition);
            return false;
        }

        /// <summary>
        /// Runs after the native shield has started. Only an item that is now active and matches
        /// profile 5 is reported, with replacedLocalEffect false, and a nonzero ordinal is
        /// remembered for that shield instance.
        /// </summary>
        public static void ActiveItemShieldPostfix(ActiveShieldItem __instance, PlayerController user)
        {
            var plugin = Instance;
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner == null || !__instance.IsCurrentlyActive) return;
            if (!plugin.IsManagedActiveProfile(__instance, 5)) return;
            var ordinal = plugin.SubmitActiveProfile(
                __instance, 5, owner.CenterPosition, false);
            if (ordinal != 0) plugin.activeItemLocalShields[__instance] = ordinal;
        }

        /// <summary>
        /// In a started session, item 412 used by the primary player is taken over: a client
        /// submits profile 12, any other process runs the revival itself under slot 0, and the
        /// native use is skipped in both cases.
        /// </summary>
        public static bool ActiveItemHealPrefix(
            HealPlayerItem __instance, PlayerController user)
        {
            var plugin = Instance;
            if (plugin != null && plugin.sessionStarted
                && ((PickupObject)__instance).PickupObjectId == 412
                && user == GameManager.Instance.PrimaryPlayer)
            {
                if (plugin.IsClient)
                {
                    plugin.SubmitActiveProfile(__instance, 12, user.CenterPosition);
                }
                else plugin.ExecuteCookieRevival(user.CenterPosition, 0);
                return false;
            }
            // Host path for profile 6: the host answers its own use directly under slot 0, taking
            // the next ordinal by pre-incrementing the shared counter, and the native heal still
            // runs afterwards.
            if (plugin != null && plugin.sessionStarted && plugin.hosting && !plugin.IsClient
                && user == GameManager.Instance.PrimaryPlayer
                && plugin.IsManagedActiveProfile(__instance, 6))
            {
                var activeCarrier = plugin.EnsureLocalIncarnation();
                plugin.EnsureActiveItemAnswerRoom(activeCarrier,
                    plugin.ActiveItemAnswerTable(0, activeCarrier));
                plugin.AnswerActiveItemUse(0, activeCarrier,
                    ((PickupObject)__instance).PickupObjectId,
                    ++plugin.activeItemUseOrdinal,
                    6, 0, user.CenterPosition, user.CenterPosition, 1, 0);
            }
            // Client path: the use is reported without replacing the native heal, and its key is
            // marked at once, so a later ApplyHealOnThisProcess for this slot and ordinal returns
            // early instead of healing the body a second time.
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner != null && owner == user && plugin.IsManagedActiveProfile(__instance, 6))
            {
                var ordinal = plugin.SubmitActiveProfile(
                    __instance, 6, owner.CenterPosition, false);
                if (ordinal != 0) plugin.MarkActiveItemHealApplied(plugin.mySlot, ordinal);
            }
            return true;
        }

        public static bool ActiveItemEscapePrefix(
            TeleporterPrototypeItem __instance, PlayerController user)
        {
            var plugin = Instance;
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner == null || owner != user) return true;
            if (!plugin.IsManagedActiveProfile(__instance, 7)) return true;
            // Bit 1 records synergy 221 on the user and bit 2 records that the user is in combat
            // at the moment of use.
            byte teleFlags = 0;
            if (user.HasActiveBonusSynergy((CustomSynergyType)221, false)) teleFlags |= 1;
            if (user.IsInCombat) teleFlags |= 2;
            var ordinal = plugin.SubmitActiveProfile(
                __instance, 7, owner.CenterPosition, true, teleFlags);
            // The item is recorded under the returned ordinal, and the departure sound plays
            // locally at once even though the native teleport is skipped.
            plugin.teleporterUses[ordinal] = new TeleporterUse { Item = __instance };
            AkSoundEngine.PostEvent("Play_OBJ_teleport_depart_01",
                ((Component)__instance).gameObject);
            return false;
        }

        public static bool ActiveItemSummonPrefix(
            SpawnObjectPlayerItem __instance, PlayerController user)
        {
            var plugin = Instance;
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner == null || owner != user) return true;
            if (!plugin.IsManagedActiveProfile(__instance, 8)) return true;
            plugin.SubmitActiveProfile(__instance, 8, owner.CenterPosition);
            return false;
        }

        /// <summary>
        /// When the user's room has no corpse the native use runs unchanged; otherwise the blast is
        /// submitted as profile 11 with synergy bits and the native use is skipped.
        /// </summary>
        public static bool ActiveItemCorpseBlastPrefix(
            CorpseExplodeActiveItem __instance, PlayerController user)
        {
            var plugin = Instance;
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner == null || owner != user) return true;
            if (!plugin.IsManagedActiveProfile(__instance, 11)) return true;
            if (!plugin.AnyCorpseInUserRoom(user)) return true;
            byte flags = 0;
            // Bits 1 and 2 come from two synergy checks, logged as shoot and shield; if a check
            // throws, any bit set before the failure is kept and submission still goes ahead.
            try
            {
                if (user.HasActiveBonusSynergy((CustomSynergyType)28, false)) flags |= 1;
                if (user.HasActiveBonusSynergy((CustomSynergyType)191, false)) flags |= 2;
            }
            catch (Exception e)
            {
                plugin.LogBoth("Corpse blast synergy check failed: " + e.Message);
            }
            if (flags != 0)
                plugin.LogBoth("Corpse blast synergies on the initiator: shoot=" + ((flags & 1) != 0 ? 1 : 0) +
                    " shield=" + ((flags & 2) != 0 ? 1 : 0));
            plugin.SubmitActiveProfile(__instance, 11, owner.CenterPosition, true, flags);
            return false;
        }

        /// <summary>
        /// The table is submitted at one unit from the player toward the aim point, not at the
        /// player's centre.
        /// </summary>
        public static bool ActiveItemRoomObjectPrefix(
            FoldingTableItem __instance, PlayerController user)
        {
            var plugin = Instance;
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner == null || owner != user) return true;
            if (!plugin.IsManagedActiveProfile(__instance, 9)) return true;
            plugin.SubmitActiveProfile(__instance, 9, plugin.RoomObjectPlacementPoint(owner));
            return false;
        }

        /// <summary>
        /// Example: centre (10, 5) and aim point (13, 9) give aim (3, 4) of length 5, normalized
        /// (0.6, 0.8), so the point is (10.6, 5.8). An aim shorter than 0.01 units (squared length
        /// under 0.0001) returns the centre instead of normalizing a near-zero vector.
        /// </summary>
        private Vector2 RoomObjectPlacementPoint(PlayerController user)
        {
            var origin = user.CenterPosition;
            var aim = user.unadjustedAimPoint.XY() - origin;
            if (aim.sqrMagnitude < 0.0001f) return origin;
            return origin + aim.normalized;
        }

        public static bool ActiveItemEscapeRopePrefix(
            EscapeRopeItem __instance, PlayerController user)
        {
            var plugin = Instance;
            var owner = plugin == null ? null : plugin.LocalOwnerForActiveItem(__instance);
            if (owner == null || owner != user) return true;
            if (!plugin.IsManagedActiveProfile(__instance, 10)) return true;
            // A player in a minecart is first taken out of it, unless the room forbids leaving, in
            // which case the native use runs and nothing is submitted.
            if (user.IsInMinecart)
            {
                var userRoom = user.CurrentRoom;
                if (userRoom != null && userRoom.CompletelyPreventLeaving) return true;
                var mineCart = user.currentMineCart;
                if (mineCart != null) mineCart.EvacuateSpecificPlayer(user, true);
            }
            plugin.SubmitActiveProfile(__instance, 10, owner.CenterPosition);
            return false;
        }

        /// <summary>
        /// Returns the owner only on a client in a started session and only when that owner is the
        /// local primary player; an item with no LastOwner is attributed to the primary player. On
        /// the host it always returns null, so each prefix that depends on it lets the native use
        /// run there.
        /// </summary>
        private PlayerController LocalOwnerForActiveItem(PlayerItem item)
        {
            if (!sessionStarted || item == null) return null;
            if (!IsClient) return null;
            var owner = item.LastOwner;
            var localGameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (owner == null && localGameManager != null) owner = localGameManager.PrimaryPlayer;
            if (localGameManager == null || owner == null || localGameManager.PrimaryPlayer != owner) return null;
            return owner;
        }

        /// <summary>
        /// Maps each profile number to the item type and field values it accepts; any profile not
        /// listed, including 0, yields false. Profiles 1 and 2 share TargetedAttackPlayerItem and
        /// differ by explosion damage versus goop; profile 6 excludes heals with a synergy, revive
        /// or damage buff.
        /// </summary>
        private bool IsManagedActiveProfile(PlayerItem item, byte profile)
        {
            if (profile == 12)
                return item is HealPlayerItem && ((PickupObject)item).PickupObjectId == 412;
            if (profile == 13)
                return item is PaydayDrillItem;
            if (profile == 1 || profile == 2)
            {
                var attack = item as TargetedAttackPlayerItem;
                if (attack == null) return false;
                if (profile == 1)
                    return attack.strikeExplosionData != null && attack.strikeExplosionData.damage > 0f;
                return attack.doesGoop && attack.goopDefinition != null && attack.goopRadius > 0f;
            }
            if (profile == 3)
            {
                var attack = item as DirectionalAttackActiveItem;
                return attack != null && attack.doesGoop && attack.goopDefinition != null && attack.attackLength > 0f;
            }
            if (profile == 4)
            {
                var slow = item as RadialSlowItem;
                return slow != null && slow.EffectRadius > 0f && slow.EffectTime <= 0f;
            }
            if (profile == 5)
            {
                var shield = item as ActiveShieldItem;
                return shield != null && shield.MaxShieldTime > 0f;
            }
            if (profile == 7)
                return item is TeleporterPrototypeItem;
            if (profile == 6)
            {
                var heal = item as HealPlayerItem;
                return heal != null && heal.HealsBothPlayers && heal.healingAmount > 0f
                    && !heal.HasHealingSynergy && !heal.DoesRevive
                    && !heal.ProvidesTemporaryDamageBuff;
            }
            if (profile == 8)
            {
                var spawn = item as SpawnObjectPlayerItem;
                if (spawn == null) return false;
                if (spawn.IsCigarettes || spawn.IsKageBunshinItem || spawn.SpawnRadialCopies) return false;
                if (spawn.HasOverrideSynergyItem) return false;
                return SummonEntityPrefab(spawn) != null;
            }
            if (profile == 9)
            {
                var fold = item as FoldingTableItem;
                return fold != null && fold.TableToSpawn != null;
            }
            if (profile == 11)
            {
                return item is CorpseExplodeActiveItem && ((CorpseExplodeActiveItem)item).CorpseExplosionData != null;
            }
            return profile == 10 && item is EscapeRopeItem;
        }

        /// <summary>
        /// Prefers the enemy found by enemyGuidToSpawn and falls back to objectToSpawn when the
        /// guid is empty or the lookup throws or finds nothing. The result must carry an AIActor
        /// component, so an object without one yields null.
        /// </summary>
        private static GameObject SummonEntityPrefab(SpawnObjectPlayerItem spawn)
        {
            if (spawn == null) return null;
            GameObject prefab = null;
            if (!string.IsNullOrEmpty(spawn.enemyGuidToSpawn))
            {
                try
                {
                    AIActor enemy = EnemyDatabase.GetOrLoadByGuid(spawn.enemyGuidToSpawn);
                    if (enemy != null) prefab = enemy.gameObject;
                }
                catch (Exception)
                {
                    prefab = null;
                }
            }
            if (prefab == null) prefab = spawn.objectToSpawn;
            if (prefab == null) return null;
            if (prefab.GetComponent<AIActor>() == null) return null;
            return prefab;
        }

        /// <summary>
        /// Default: the native effect counts as replaced and no flags are sent.
        /// </summary>
        private uint SubmitActiveProfile(PlayerItem item, byte profile, Vector2 point)
        {
            return SubmitActiveProfile(item, profile, point, true, 0);
        }

        private uint SubmitActiveProfile(
            PlayerItem item, byte profile, Vector2 point, bool replacedLocalEffect)
        {
            return SubmitActiveProfile(item, profile, point, replacedLocalEffect, 0);
        }

        // True when at least one corpse sits in the user's current room.
        private bool AnyCorpseInUserRoom(PlayerController user)
        {
            // A corpse counts only if its position lies in the user's room and it has a tk2d
            // sprite; any exception during the scan yields false, so the corpse blast then runs
            // natively.
            if (user == null || user.CurrentRoom == null) return false;
            try
            {
                var corpses = StaticReferenceManager.AllCorpses;
                for (int i = 0; i < corpses.Count; i++)
                {
                    var corpse = corpses[i];
                    if (corpse == null) continue;
                    if (corpse.transform.position.GetAbsoluteRoom() != user.CurrentRoom) continue;
                    if (corpse.GetComponent<tk2dBaseSprite>() == null) continue;
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Queues a request and sends its first attempt at once, returning the new ordinal or 0
        /// when nothing was queued. The suppression counter is bumped before validation, so a
        /// refused request still counts. A returned ordinal can belong to a request that
        /// SendActiveItemRequest has already dropped for lack of a peer or wire ID.
        /// </summary>
        private uint SubmitActiveProfile(
            PlayerItem item, byte profile, Vector2 point, bool replacedLocalEffect, byte flags)
        {
            if (replacedLocalEffect) activeItemStrikeSuppressed++;
            int itemId = item.PickupObjectId;
            // NaN or infinite coordinates are refused before an ordinal is spent.
            if (!IsFinite(point.x) || !IsFinite(point.y))
            {
                activeItemUseInvalid++;
                LogBoth("Active-item profile " + profile + " for " + itemId +
                    " had a non-finite point; not replicated");
                return 0;
            }
            // Once the counter holds uint.MaxValue, no more ordinals are issued, so the counter
            // cannot wrap to 0. Callers read 0 as "nothing submitted".
            if (activeItemUseOrdinal == uint.MaxValue)
            {
                return 0;
            }
            activeItemUseOrdinal++;
            var pending = new PendingActiveItemRequest();
            pending.itemId = itemId;
            pending.ordinal = activeItemUseOrdinal;
            pending.profile = profile;
            pending.point = point;
            pending.flags = flags;
            pending.nextAttemptAt = 0;
            // Fast retry budget of six seconds on unscaled time, so slowing or pausing game time
            // does not stretch it.
            pending.deadline = Time.unscaledTime + 6f;
            activeItemPending.Add(pending);
            SendActiveItemRequest(pending);
            activeItemUseLast = "profile=" + profile + " item=" + itemId + " ordinal=" + pending.ordinal +
                " point=" + point;
            LogBoth("Active-item use " + (replacedLocalEffect
                ? "submitted (local effect replaced) " : "reported (owner keeps its native effect) ") +
                activeItemUseLast);
            return pending.ordinal;
        }

        /// <summary>
        /// Packs the slot into the high 32 bits and the ordinal into the low 32; slot 2 with
        /// ordinal 5 gives 0x0000000200000005, so distinct slot and ordinal pairs never share a
        /// key.
        /// </summary>
        private static ulong ActiveItemHealKey(int slot, uint ordinal)
        {
            return ((ulong)(uint)slot << 32) | ordinal;
        }

        /// <summary>
        /// Adds each key once; when the list passes 64 entries the oldest is removed, so keys are
        /// forgotten in insertion order.
        /// </summary>
        private void MarkActiveItemHealApplied(int slot, uint ordinal)
        {
            ulong key = ActiveItemHealKey(slot, ordinal);
            if (activeItemHealAppliedKeys.Contains(key)) return;
            activeItemHealAppliedKeys.Add(key);
            if (activeItemHealAppliedKeys.Count > 64) activeItemHealAppliedKeys.RemoveAt(0);
        }

        /// <summary>
        /// Returns true when the heal is already recorded, applied now, or has an amount of zero or
        /// less (recorded without healing); returns false and records nothing when the item is null
        /// or this process's primary player is missing or dead.
        /// </summary>
        private bool ApplyHealOnThisProcess(HealPlayerItem heal, int initiatorSlot, uint ordinal)
        {
            ulong key = ActiveItemHealKey(initiatorSlot, ordinal);
            if (activeItemHealAppliedKeys.Contains(key)) return true;
            if (heal == null) return false;
            float amount = heal.healingAmount;
            var gm = GameManager.HasInstance ? GameManager.Instance : null;
            var primary = gm != null ? gm.PrimaryPlayer : null;
            if (primary == null || primary.healthHaver == null || !primary.healthHaver.IsAlive)
                return false;
            if (amount > 0f)
            {
                // The extra point of maximum health is added only on the process that initiated
                // the use: a client compares the initiator with its own slot, the host with slot
                // 0.
                if (heal.IsOrange && initiatorSlot == (IsClient ? mySlot : 0))
                {
                    var plus = new StatModifier();
                    plus.amount = 1f;
                    plus.modifyType = StatModifier.ModifyMethod.ADDITIVE;
                    plus.statToBoost = PlayerStats.StatType.Health;
                    primary.ownerlessStatModifiers.Add(plus);
                    primary.stats.RecalculateStats(primary, false, false);
                }
                // Healing goes to this process's primary player, whichever slot initiated the use.
                primary.healthHaver.ApplyHealing(amount);
                MarkActiveItemHealApplied(initiatorSlot, ordinal);
                activeItemHealApplied++;
                activeItemHealAmountLast = amount;
                LogBoth("Authoritative heal " + heal.PickupObjectId + " from slot " + initiatorSlot +
                    " ordinal " + ordinal + " applied to this process's own body (+" + amount + ")");
            }
            else MarkActiveItemHealApplied(initiatorSlot, ordinal);
            return true;
        }

        /// <summary>
        /// Either holds the request back, drops it, or sends it and schedules the next attempt.
        /// firstAttempt stays true while a request waits, because waiting never increments
        /// attempts.
        /// </summary>
        private void SendActiveItemRequest(PendingActiveItemRequest pending)
        {
            bool firstAttempt = pending.attempts == 0 && !pending.deferred;
            // Recovery blocks only a first attempt, while an ordinal beyond the durable
            // reservation blocks every attempt.
            bool blockedByRecovery = recoveryRuntimeEnabled
                && ((firstAttempt && ClientRecoveryBlocked)
                    || pending.ordinal > DurableActiveItemOrdinal());
            // Later requests keep one FIFO by waiting behind any earlier
            // ordinal that is still held back.
            if (!blockedByRecovery && firstAttempt && !pending.waitingForOrdinal)
            {
                // Walks the entries ahead of this one in list order; an earlier entry that is
                // waiting with an ordinal not above this one blocks it. Example: while ordinal 7
                // waits, ordinal 8 is held on its first attempt even if recovery would allow it.
                foreach (PendingActiveItemRequest earlier in activeItemPending)
                {
                    if (ReferenceEquals(earlier, pending)) break;
                    if (earlier.waitingForOrdinal && earlier.ordinal <= pending.ordinal)
                    {
                        blockedByRecovery = true;
                        break;
                    }
                }
            }
            // A held request is retried after one second; the waiting flag and its log line are
            // set only the first time.
            if (blockedByRecovery)
            {
                if (firstAttempt && !pending.waitingForOrdinal)
                {
                    pending.waitingForOrdinal = true;
                    LogBoth("Active-item request waiting for recovery or a durable ordinal reservation: " +
                        "ordinal " + pending.ordinal);
                }
                pending.nextAttemptAt = Time.unscaledTime + 1f;
                return;
            }
            // Leaving the wait restarts the six-second budget, so time spent blocked does not
            // count against the fast retries.
            if (pending.waitingForOrdinal)
            {
                pending.waitingForOrdinal = false;
                pending.deadline = Time.unscaledTime + 6f;
            }
            // attempts counts real sends; the tick defers the request after 8 of them or once the
            // deadline passes.
            pending.attempts++;
            pending.nextAttemptAt = Time.unscaledTime + pending.retryInterval;
            activeItemUseSent++;
            // Without a host connection or a wire ID the request is removed and never retried.
            if (!HasManualPeer)
            {
                activeItemUseInvalid++;
                activeItemPending.Remove(pending);
                LogBoth("Active-item use profile=" + pending.profile + " item=" + pending.itemId +
                    " dropped: no host connection");
                return;
            }
            byte[] packet = BuildActiveItemRequest(pending);
            if (packet == null)
            {
                activeItemUseInvalid++;
                activeItemPending.Remove(pending);
                LogBoth("Active-item request dropped: no wire ID for local item " + pending.itemId);
                return;
            }
            SendWorldPacket(packet, manualPeer);
            if (pending.attempts == 1)
                LogBoth("Active-item request sent profile=" + pending.profile + " item=" + pending.itemId +
                    " ordinal=" + pending.ordinal + " point=" + pending.point);
        }

        public void ResendLastActiveItemRequestForTest(int copies)
        {
            ResendActiveItemRequestForTest(copies, 0);
        }

        /// <summary>
        /// Resends a stored packet copies times without issuing a new ordinal. Profile 0 picks the
        /// stored packet with the highest profile index, and a profile of 16 or more finds nothing.
        /// Nothing is sent off a client or without a peer, and a copies value of 0 or less still
        /// writes the log line.
        /// </summary>
        public void ResendActiveItemRequestForTest(int copies, byte profile)
        {
            if (!IsClient || !HasManualPeer) return;
            byte[] packet = null;
            if (profile == 0)
            {
                for (int i = lastActiveItemRequestByProfile.Length - 1; i >= 0; i--)
                {
                    if (lastActiveItemRequestByProfile[i] != null)
                    {
                        packet = lastActiveItemRequestByProfile[i];
                        break;
                    }
                }
            }
            else if (profile < lastActiveItemRequestByProfile.Length)
            {
                packet = lastActiveItemRequestByProfile[profile];
            }
            if (packet == null) return;
            for (int i = 0; i < copies; i++) SendWorldPacket(packet, manualPeer);
            LogBoth("Active-item request profile=" + profile + " retransmitted " + copies +
                " times for the exactly-once test");
        }

        /// <summary>
        /// Returns -1 when no wire map exists; otherwise the map's translation of the local pickup
        /// ID.
        /// </summary>
        private int ActiveItemWireId(int localId)
        {
            if (pickupWireMap == null) return -1;
            return pickupWireMap.ToWirePickupId(localId, false);
        }

        /// <summary>
        /// Reverse translation; yields null for an unmapped ID, a failed database lookup, or a
        /// pickup that is not a PlayerItem.
        /// </summary>
        private PlayerItem ReadActiveItem(int wireId)
        {
            int localId = pickupWireMap != null ? pickupWireMap.FromWirePickupId(wireId, false) : -1;
            if (localId < 0) return null;
            try { return PickupObjectDatabase.GetById(localId) as PlayerItem; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Layout of the 28 bytes: 0-3 Magic, 4 the value 91, 5 sender slot, 6 kind (0 for a
        /// request), 7 WireRevision, 8-11 wire item ID, 12-15 ordinal, 16-23 point x then y as
        /// floats, 24 profile, 25 left 0, 26 flags, 27 left 0. Returns null when the item has no
        /// wire ID.
        /// </summary>
        private byte[] BuildActiveItemRequest(PendingActiveItemRequest pending)
        {
            int wireId = ActiveItemWireId(pending.itemId);
            if (wireId < 0) return null;
            byte[] packet = new byte[28];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 91;
            packet[5] = mySlot;
            packet[6] = 0;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(wireId), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(pending.ordinal), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(pending.point.x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(pending.point.y), 0, packet, 20, 4);
            packet[24] = pending.profile;
            packet[26] = pending.flags;
            lastActiveItemRequestPacket = packet;
            if (pending.profile < lastActiveItemRequestByProfile.Length)
                lastActiveItemRequestByProfile[pending.profile] = packet;
            return packet;
        }

        /// <summary>
        /// A receipt is the request layout with the kind in byte 6, the 0x80 bit added to the flags
        /// in byte 26 and an owner slot in byte 25, here this client's own slot. It is sent only if
        /// no receipt for this slot and ordinal is remembered yet.
        /// </summary>
        private void SendActiveItemReceipt(PendingActiveItemRequest pending, byte kind)
        {
            if (!IsClient || !HasManualPeer) return;
            byte[] packet = BuildActiveItemRequest(pending);
            if (packet == null) return;
            packet[26] = (byte)(pending.flags | 0x80);
            packet[6] = kind;
            packet[25] = mySlot;
            if (!RememberActiveItemAck(mySlot, pending.ordinal, packet)) return;
            SendWorldPacket(packet, manualPeer);
            activeItemAnswerConfirmationsSent++;
        }

        /// <summary>
        /// Like the receipt above but for a request owned by another slot; that slot goes in byte
        /// 25 and keys the remembered receipt.
        /// </summary>
        private void SendActiveItemConsumerReceipt(PendingActiveItemRequest shared, int ownerSlot, byte kind)
        {
            if (!IsClient || !HasManualPeer) return;
            byte[] packet = BuildActiveItemRequest(shared);
            if (packet == null) return;
            packet[26] = (byte)(shared.flags | 0x80);
            packet[6] = kind;
            packet[25] = (byte)ownerSlot;
            if (!RememberActiveItemAck(ownerSlot, shared.ordinal, packet)) return;
            SendWorldPacket(packet, manualPeer);
            activeItemAnswerConfirmationsSent++;
        }

        // Bounded per-owner store of sent acknowledgement packets.
        private byte[] ActiveItemAckLookup(int ownerSlot, uint ordinal)
        {
            // Returns null for an unknown owner, an unknown ordinal, or an ordinal already evicted
            // from the 32-entry window.
            Dictionary<uint, byte[]> acks;
            if (!activeItemAckPackets.TryGetValue(ownerSlot, out acks)) return null;
            byte[] packet;
            return acks.TryGetValue(ordinal, out packet) ? packet : null;
        }

        /// <summary>
        /// Returns false and stores nothing when this owner already has a packet for the ordinal.
        /// Each owner keeps at most 32 ordinals: storing the 33rd evicts the oldest, which can then
        /// be remembered and sent again.
        /// </summary>
        private bool RememberActiveItemAck(int ownerSlot, uint ordinal, byte[] packet)
        {
            Dictionary<uint, byte[]> acks;
            if (!activeItemAckPackets.TryGetValue(ownerSlot, out acks))
            {
                acks = new Dictionary<uint, byte[]>();
                activeItemAckPackets[ownerSlot] = acks;
            }
            if (acks.ContainsKey(ordinal)) return false;
            acks[ordinal] = packet;
            Queue<uint> order;
            if (!activeItemAckOrder.TryGetValue(ownerSlot, out order))
            {
                order = new Queue<uint>();
                activeItemAckOrder[ownerSlot] = order;
            }
            order.Enqueue(ordinal);
            while (order.Count > 32)
            {
                uint oldest = order.Dequeue();
                acks.Remove(oldest);
                activeItemAckReclaims++;
            }
            return true;
        }

        private void TickActiveItemRequests(float dt)
        {
            // A process that is not a client discards client-side requests, and on the host the
            // answer tables are serviced instead.
            if (!IsClient)
            {
                if (activeItemPending.Count > 0) activeItemPending.Clear();
                // Host: re-send every unconfirmed answer, then retire answers
                // that are settled with no consumer left to confirm them.
                if (hosting)
                {
                    float now = Time.unscaledTime;
                    foreach (var perOwner in activeItemAnswers.Values)
                        ResendUnconfirmedActiveItemAnswers(perOwner, now);
                    // Retirement runs after the resend pass over the same tables; each answer is
                    // marked and counted once, because only unconfirmed answers are checked.
                    foreach (var perOwner in activeItemAnswers.Values)
                        foreach (var pair in perOwner)
                            if (!pair.Value.confirmed && IsActiveItemAnswerSettled(pair.Value))
                            {
                                pair.Value.confirmed = true;
                                activeItemAnswerConfirmed++;
                                LogBoth("Active-item result settled with no consumer left to confirm it: ordinal " + pair.Key);
                            }
                }
                return;
            }
            if (activeItemPending.Count == 0) return;
            float now2 = Time.unscaledTime;
            bool waitingForOrdinal = false;
            // Iterates backwards because SendActiveItemRequest can remove the current entry, which
            // leaves lower indices untouched. Waiting entries are left for the ordered pass below.
            for (int i = activeItemPending.Count - 1; i >= 0; i--)
            {
                var pending = activeItemPending[i];
                if (pending.waitingForOrdinal) { waitingForOrdinal = true; continue; }
                // The fast phase ends after 6 seconds or 8 sends. The deferred flag is never
                // cleared in this method, so each request moves to the one-second phase once and
                // keeps retrying; nothing here removes it.
                if (!pending.deferred && (now2 >= pending.deadline || pending.attempts >= 8))
                {
                    // Unresolved is not undone: the request stays pending with a
                    // slower retry interval.
                    pending.deferred = true;
                    pending.attempts = 0;
                    pending.retryInterval = 1f;
                    pending.nextAttemptAt = now2 + pending.retryInterval;
                    pending.deadline = now2 + 6f;
                    activeItemUseUnresolved++;
                    LogBoth("Active-item request is unresolved after the fast retry budget profile=" +
                        pending.profile +
                        " item=" + pending.itemId + " ordinal=" + pending.ordinal +
                        " (kept pending; the native consumption already happened)");
                    continue;
                }
                if (now2 >= pending.nextAttemptAt) SendActiveItemRequest(pending);
            }
            if (!waitingForOrdinal) return;
            // Ordered pass over waiting entries from the front; it stops at the first one whose
            // retry time has not come or that is still blocked, so no later waiting request is
            // tried before an earlier one.
            int j = 0;
            while (j < activeItemPending.Count)
            {
                var pending = activeItemPending[j];
                if (pending.waitingForOrdinal)
                {
                    if (now2 < pending.nextAttemptAt) break;
                    SendActiveItemRequest(pending);
                    if (pending.waitingForOrdinal) break;
                }
                // If the send removed the entry, the next one has shifted into index j, so j
                // advances only when the same object is still there.
                if (j < activeItemPending.Count && ReferenceEquals(activeItemPending[j], pending)) j++;
            }
        }
    }
}
