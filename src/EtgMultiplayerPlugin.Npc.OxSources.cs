/*
 * Coordinates where each participant's NPC-OX sources, the RobotArmItem and RobotArmBalloonsItem
 * pickups, appear during a multiplayer session. Each peer builds an NpcOxProgress from its save
 * flags and stats, records which sources level generation asked for, and reports it every 0.35
 * seconds. The host merges those reports per participant in npcOxOwners, hands queued sources to
 * living enemies through the game's allocator, turns a carrier's death into a floor position, and
 * sends each owner its merged state back. A peer applies only a reply whose Revision equals its
 * own, then spawns the floor pickup and a carrier balloon locally, so Revision is what discards
 * stale reports and replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        /// <summary>
        /// True only while AssignNpcOxCarriers is inside the game's allocator call;
        /// NpcOxAttachPrefix reads it to suppress the patched attachment during that call.
        /// </summary>
        private bool npcOxAllocating;
        /// <summary>
        /// Locally spawned floor pickups. Once one is picked up or destroyed, the field is set to
        /// null so the same object is never destroyed twice or spawned again.
        /// </summary>
        private PickupObject npcOxArmDrop, npcOxBalloonDrop;
        private BalloonAttachmentDoer npcOxCarrierBalloon;
        private AIActor npcOxShownCarrier;
        /// <summary>
        /// Host-side merged state per participant id, each entry carrying the carrier actors and
        /// pending drops that only the host uses.
        /// </summary>
        private readonly Dictionary<Guid, NpcOxOwner> npcOxOwners = new Dictionary<Guid, NpcOxOwner>();
        /// <summary>
        /// Process identity that the host reports for itself, so its own reports pass the same
        /// stale-revision check as client reports.
        /// </summary>
        private readonly Guid connectionProcessId = Guid.NewGuid();


        /// <summary>
        /// Rebuilds stage and flags from GameStatsManager and increments Revision only when either
        /// one differs. The first call creates npcOxLocal, and every other method here relies on it
        /// existing after this call.
        /// </summary>
        private void RefreshNpcOxProgress()
        {
            GameStatsManager stats = GameStatsManager.Instance;
            byte flags = (byte)((stats.m_flags.Contains((GungeonFlags)40500)
                                 ? 1 : 0) |
                                (stats.m_flags.Contains((GungeonFlags)40501)
                                 ? 2 : 0) |
                                (stats.m_flags.Contains((GungeonFlags)40502) ? 4 : 0) |
                                (NpcOxPersonalStat(stats, (TrackedStats)69) > 0f ? 8 : 0));
            // The stage is clamped to 0..5 so that it stays within the range NpcOxTileset maps.
            byte stage = (byte)Mathf.Clamp(stats.CurrentRobotArmFloor, 0, 5);
            if (npcOxLocal == null)
            {
                npcOxLocal = new NpcOxProgress { Stage = stage, Flags = flags };
                return;
            }
            // Bits 8 and 16 (mask 24) are sticky: once set locally, they survive a recompute that
            // would clear them. For example, a stored 16 combined with a freshly computed 1 gives
            // 17.
            flags |= (byte)(npcOxLocal.Flags & 24);
            if (npcOxLocal.Stage == stage && npcOxLocal.Flags == flags)
                return;
            npcOxLocal.Stage = stage;
            npcOxLocal.Flags = flags;
            npcOxLocal.Revision++;
        }

        // Local-authority hook around NPC-OX source selection. Outside a session
        // vanilla distributes the items; inside one, only the requested sources
        // are recorded and reported to the host.
        public static void DistributeNpcOxSources(DungeonData data, List<PickupObject> required, RoomHandler room,
                                                  bool preferSignatureEnemies, float preferBossesChance)
        {
            EtgMultiplayerPlugin p = Instance;
            // Outside a session, or in the foyer, the call falls through to the game's own
            // distribution, so single-player placement is unchanged.
            if (p == null || !p.sessionStarted || GameManager.Instance.IsFoyer)
            {
                data.DistributeComplexSecretPuzzleItems(required, room,
                                                        preferSignatureEnemies,
                                                        preferBossesChance);
                return;
            }
            // Called first so npcOxLocal is non-null before Requested is read.
            p.RefreshNpcOxProgress();
            byte requested = p.npcOxLocal.Requested;
            foreach (PickupObject item in required)
                requested |= (byte)(item is RobotArmItem ? 1 :
                                    item is RobotArmBalloonsItem ? 2 : 0);
            if (requested != p.npcOxLocal.Requested)
            {
                p.npcOxLocal.Requested = requested;
                p.npcOxLocal.Revision++;
            }
            // Zeroing the timer makes the next TickNpcOxSources send the report at once instead of
            // waiting up to 0.35 seconds.
            p.npcOxSendTimer = 0f;
        }

        public static void NpcOxSetupFinished()
        {
            if (Instance != null && Instance.sessionStarted && !GameManager.Instance.IsFoyer)
            {
                Instance.RefreshNpcOxProgress();
                Instance.RetireNpcOxTakenSources();
            }
        }

        /// <summary>
        /// Harmony prefix. Outside a session the pickup runs normally. In a session, only the
        /// primary player may pick up, and not while client recovery is blocked; returning false
        /// skips the pickup. __state records whether the item's picked value was false beforehand,
        /// so the postfix reacts only to a first pickup.
        /// </summary>
        public static bool NpcOxPickupPrefix(PickupObject __instance,
                                             PlayerController player,
                                             ref bool __state)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted) return true;
            if (player != GameManager.Instance.PrimaryPlayer ||
                p.ClientRecoveryBlocked)
                return false;
            __state = !(bool)(__instance is RobotArmItem ? NpcOxArmPicked
                                                         : NpcOxBalloonsPicked)
                .GetValue(__instance);
            return true;
        }

        public static void NpcOxPickupPostfix(PickupObject __instance,
                                              bool __state)
        {
            EtgMultiplayerPlugin p = Instance;
            // Runs only when the prefix saw an item not picked before, so repeated pickups of the
            // same object add nothing.
            if (!__state || p == null || !p.sessionStarted) return;
            p.RefreshNpcOxProgress();
            byte bit = (byte)(__instance is RobotArmItem ? 1 : 2);
            // The source counts as taken only if CaptureNpcOxItems reports the matching item (64
            // for the arm, 128 for the balloons) or flag 16 is already set; otherwise nothing
            // changes.
            if ((CaptureNpcOxItems(GameManager.Instance.PrimaryPlayer) &
                 (bit == 1 ? 64 : 128)) == 0 &&
                (p.npcOxLocal.Flags & 16) == 0)
                return;
            p.npcOxLocal.Taken |= bit;
            // The reference is cleared without destroying the object, so the pickup the player now
            // holds is never destroyed by ShowNpcOxSources or ClearNpcOxSources.
            if (bit == 1) p.npcOxArmDrop = null; else p.npcOxBalloonDrop = null;
            p.npcOxLocal.Revision++;
            p.npcOxSendTimer = 0f;
            p.PersistClientRecovery();
        }

        /// <summary>
        /// Sets flag 16 and marks both sources taken (Taken = 3), then resets both sources to fresh
        /// values. The state is reported immediately and persisted for recovery.
        /// </summary>
        public static void NpcOxCombinedPostfix()
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted) return;
            p.RefreshNpcOxProgress();
            p.npcOxLocal.Flags |= 16;
            p.npcOxLocal.Taken = 3;
            p.npcOxArmDrop = p.npcOxBalloonDrop = null;
            p.npcOxLocal.Arm = new NpcOxSource();
            p.npcOxLocal.Balloons = new NpcOxSource();
            p.npcOxLocal.Revision++;
            p.npcOxSendTimer = 0f;
            p.PersistClientRecovery();
        }

        /// <summary>
        /// As a Harmony prefix, it returns false only while the host's carrier allocation is
        /// running, which skips the patched method for that call.
        /// </summary>
        public static bool NpcOxAttachPrefix()
        {
            return Instance == null || !Instance.npcOxAllocating;
        }


        /// <summary>
        /// Host merge of one owner's report. A new owner starts from a copy of the report but with
        /// fresh sources, so source state comes only from the host's own decisions or a terminal
        /// state 4. A report from the same process with a lower Revision is dropped. A report from
        /// a different process is accepted whatever its Revision.
        /// </summary>
        private void AcceptNpcOxReport(Guid owner, Guid process,
                                       NpcOxProgress report)
        {
            NpcOxOwner slot;
            if (!npcOxOwners.TryGetValue(owner, out slot))
            {
                slot = new NpcOxOwner { Progress = report.Copy() };
                slot.Progress.Arm = new NpcOxSource();
                slot.Progress.Balloons = new NpcOxSource();
                npcOxOwners.Add(owner, slot);
            }
            if (slot.Process == process && report.Revision < slot.LastReport)
                return;
            slot.Process = process;
            slot.LastReport = report.Revision;
            slot.Progress.Revision = report.Revision;
            // Stage takes the minimum of the two, while Flags, Requested and Taken are OR-ed, so
            // these bits never clear on the host.
            slot.Progress.Stage = Math.Min(slot.Progress.Stage, report.Stage);
            slot.Progress.Flags |= report.Flags;
            slot.Progress.Requested |= report.Requested;
            slot.Progress.Taken |= report.Taken;

            // A source is live only when none of flags 2, 4 or 16 (mask 22) is set, flag 8 is set,
            // and the loaded tileset is the stage's tileset. For example, stage 3 with Flags 8 on
            // the MINEGEON floor is live, while Flags 10 is not.
            bool currentStage = (slot.Progress.Flags & 22) == 0 &&
                                (slot.Progress.Flags & 8) != 0 &&
                                GameManager.Instance.Dungeon.tileIndices.tilesetId ==
                                NpcOxTileset(slot.Progress.Stage);
            foreach (byte bit in new byte[] { 1, 2 })
            {
                NpcOxSource local = bit == 1
                    ? slot.Progress.Arm : slot.Progress.Balloons;
                NpcOxSource reported = bit == 1
                    ? report.Arm : report.Balloons;
                // State 4 is kept once either side has it. The carrier and any pending drop are
                // dropped so nothing reassigns or drops that source again.
                if (local.State == 4 ||
                    reported.State == 4)
                {
                    local.State = 4;
                    if (bit == 1)
                    {
                        slot.ArmCarrier = null;
                        slot.PendingArmDrop = new PendingNpcOxDrop();
                    }
                    else
                    {
                        slot.BalloonCarrier = null;
                        slot.PendingBalloonDrop = new PendingNpcOxDrop();
                    }
                    continue;
                }
                // On a level that isn't live, or once taken, the source goes back to 0 and loses
                // its carrier and pending drop.
                if (!currentStage ||
                    (slot.Progress.Taken & bit) != 0)
                {
                    local.State = 0;
                    if (bit == 1)
                    {
                        slot.ArmCarrier = null;
                        slot.PendingArmDrop = new PendingNpcOxDrop();
                    }
                    else
                    {
                        slot.BalloonCarrier = null;
                        slot.PendingBalloonDrop = new PendingNpcOxDrop();
                    }
                }
                else if ((slot.Progress.Requested & bit) != 0 &&
                         local.State == 0)
                {
                    local.State = 1;
                }
            }
        }

        private static GlobalDungeonData.ValidTilesets
        NpcOxTileset(byte stage)
        {
            // Stages 1 through 5 each map to one tileset. Of the values RefreshNpcOxProgress
            // produces, only stage 0 reaches the default branch.
            switch (stage)
            {
                case 5: return GlobalDungeonData.ValidTilesets.FORGEGEON;
                case 4: return GlobalDungeonData.ValidTilesets.CATACOMBGEON;
                case 3: return GlobalDungeonData.ValidTilesets.MINEGEON;
                case 2: return GlobalDungeonData.ValidTilesets.GUNGEON;
                case 1: return GlobalDungeonData.ValidTilesets.CASTLEGEON;
                default:
                    return (GlobalDungeonData.ValidTilesets)unchecked((int)0xffffffffU);
            }
        }

        // Host-only authority for the current level. Each available source is
        // handed to a living normal enemy through vanilla's room-null allocator;
        // while no eligible enemy exists, the same queue waits for a later tick.
        private void AssignNpcOxCarriers(NpcOxOwner owner)
        {
            // An assigned source whose carrier is gone or transmogrified drops back to 1 so it is
            // requeued in this same call.
            if (owner.Progress.Arm.State == 2 &&
                (owner.ArmCarrier == null || owner.ArmCarrier.IsTransmogrified))
                owner.Progress.Arm.State = 1;
            if (owner.Progress.Balloons.State == 2 &&
                (owner.BalloonCarrier == null ||
                 owner.BalloonCarrier.IsTransmogrified))
                owner.Progress.Balloons.State = 1;

            var required = new List<PickupObject>();
            // A queued source that still waits on a pending floor drop is left out, so it never
            // gets a second carrier.
            if (owner.Progress.Arm.State == 1 &&
                !owner.PendingArmDrop.Pending)
                required.Add(PickupObjectDatabase.GetById(
                    GlobalItemIds.RobotArm));
            if (owner.Progress.Balloons.State == 1 &&
                !owner.PendingBalloonDrop.Pending)
                required.Add(PickupObjectDatabase.GetById(
                    GlobalItemIds.RobotBalloons));
            if (required.Count == 0) return;

            // Each enemy's drop count is recorded before allocation, so entries the allocator
            // appends can be told apart from existing drops afterwards.
            var before = new Dictionary<AIActor, int>();
            foreach (AIActor enemy in StaticReferenceManager.AllEnemies)
                if (enemy != null) before[enemy] = enemy.AdditionalSimpleItemDrops.Count;
            bool directlyHostable = false;
            foreach (AIActor enemy in before.Keys)
                if (enemy.IsNormalEnemy && !enemy.IsHarmlessEnemy &&
                    !enemy.IsInReinforcementLayer &&
                    enemy.healthHaver != null && !enemy.healthHaver.IsBoss &&
                    !enemy.healthHaver.IsDead && EnemyIdForActor(enemy) >= 0)
                    directlyHostable = true;
            // The allocator is called only when at least one alive, non-boss, non-harmless normal
            // enemy with an enemy id exists; otherwise the states stay 1 and the next tick tries
            // again.
            if (!directlyHostable) return;  // replay the same queue after a host exists
            npcOxAllocating = true;
            try
            {
                // A null room with boss chance 0 lets the game's allocator choose among the
                // level's enemies. The finally block clears npcOxAllocating even if the allocator
                // throws.
                GameManager.Instance.Dungeon.data.DistributeComplexSecretPuzzleItems(
                    required, null, true, 0f);
            } finally { npcOxAllocating = false; }
            foreach (KeyValuePair<AIActor, int> old in before)
            {
                AIActor enemy = old.Key;
                // The loop walks backwards over only the appended entries, so RemoveAt does not
                // shift indexes still to be visited.
                for (int i = enemy.AdditionalSimpleItemDrops.Count - 1; i >= old.Value; i--)
                {
                    PickupObject item = enemy.AdditionalSimpleItemDrops[i];
                    if (!required.Contains(item)) continue;
                    // The appended drop is always removed, so the enemy never drops the item
                    // through the game's own path; the host tracks it instead.
                    enemy.AdditionalSimpleItemDrops.RemoveAt(i);
                    int enemyId = EnemyIdForActor(enemy);
                    // If the enemy has no id or is already dead, the entry is still removed, but
                    // the source stays 1 and is requeued on a later tick.
                    if (enemyId >= 0 && !enemy.healthHaver.IsDead)
                    {
                        NpcOxSource slot = item is RobotArmItem ? owner.Progress.Arm
                                                                : owner.Progress.Balloons;
                        slot.State = 2;
                        slot.Enemy = (ushort)enemyId;
                        slot.X = enemy.transform.position.x; slot.Y = enemy.transform.position.y;
                        if (item is RobotArmItem) owner.ArmCarrier = enemy;
                        else owner.BalloonCarrier = enemy;
                    }
                }
            }
        }

        // When an assigned carrier dies, the host resolves a floor position for
        // its drop or holds the drop pending until a floor cell resolves.
        public static void NpcOxDeathPostfix(AIActor __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            // Only the host resolves drops. Clients learn of the result through the next snapshot.
            if (p == null || !p.sessionStarted || p.IsClient) return;
            Vector3 death = __instance.specRigidbody != null ?
                            __instance.specRigidbody.UnitCenter.ToVector3ZUp(
                                __instance.transform.position.z) :
                            __instance.transform.position;
            foreach (NpcOxOwner owner in p.npcOxOwners.Values)
                foreach (byte bit in new byte[] { 1, 2 })
                {
                    NpcOxSource state = bit == 1
                        ? owner.Progress.Arm : owner.Progress.Balloons;
                    if (state.State != 2) continue;
                    AIActor assigned = bit == 1
                        ? owner.ArmCarrier : owner.BalloonCarrier;
                    if (assigned != __instance) continue;
                    PickupObject item = PickupObjectDatabase.GetById(
                        bit == 1 ? GlobalItemIds.RobotArm
                                 : GlobalItemIds.RobotBalloons);
                    // X is shifted left by the item sprite's bounds center, so the sprite ends up
                    // centered on the death point.
                    var origin = new Vector2(death.x - item.sprite.GetBounds().center.x,
                                             death.y);
                    Vector2 destination;
                    if (GroundDropPosition.TryResolve(__instance.ParentRoom,
                                                      origin, true, out destination))
                    {
                        // State 3 means a resolved floor position. The carrier reference is left
                        // set, but nothing further matches it because the state is no longer 2.
                        state.State = 3;
                        state.X = destination.x; state.Y = destination.y;
                        if (bit == 1) owner.PendingArmDrop = new PendingNpcOxDrop();
                        else owner.PendingBalloonDrop = new PendingNpcOxDrop();
                    }
                    else
                    {
                        // With no floor cell, the source returns to 1 and holds a pending drop.
                        // The pending drop keeps AssignNpcOxCarriers from giving the source a new
                        // carrier while ResolvePendingNpcOxDrops retries.
                        state.State = 1;
                        if (bit == 1)
                        {
                            owner.ArmCarrier = null;
                            owner.PendingArmDrop = new PendingNpcOxDrop {
                                Pending = true, Room = __instance.ParentRoom,
                                Requested = origin,
                                ExpiresAt = Time.unscaledTime + 30f };
                        }
                        else
                        {
                            owner.BalloonCarrier = null;
                            owner.PendingBalloonDrop = new PendingNpcOxDrop {
                                Pending = true, Room = __instance.ParentRoom,
                                Requested = origin,
                                ExpiresAt = Time.unscaledTime + 30f };
                        }
                        p.LogBoth("NPC-OX-DROP-UNRESOLVED: no floor cell; " +
                                  "holding drop pending until floor resolves");
                    }
                }
            p.npcOxSendTimer = 0f;
        }

        /// <summary>
        /// Retries each pending drop on every host send tick. A resolved position moves the source
        /// to 3. Only a pending drop with a null room expires, turning the source to 4 after 30
        /// seconds of unscaled time; one with a room keeps retrying.
        /// </summary>
        private static void ResolvePendingNpcOxDrops(NpcOxOwner owner)
        {
            if (owner.PendingArmDrop.Pending)
            {
                Vector2 destination;
                if (GroundDropPosition.TryResolve(owner.PendingArmDrop.Room,
                                                  owner.PendingArmDrop.Requested,
                                                  true, out destination))
                {
                    owner.Progress.Arm.State = 3;
                    owner.Progress.Arm.X = destination.x;
                    owner.Progress.Arm.Y = destination.y;
                    owner.PendingArmDrop = new PendingNpcOxDrop();
                }
                else if (owner.PendingArmDrop.Room == null &&
                         Time.unscaledTime >= owner.PendingArmDrop.ExpiresAt)
                {
                    owner.Progress.Arm.State = 4;
                    owner.PendingArmDrop = new PendingNpcOxDrop();
                    Instance.LogBoth(
                        "NPC-OX-DROP-ABANDONED: arm room-null timeout after " +
                        "30s without floor cell");
                }
            }
            if (owner.PendingBalloonDrop.Pending)
            {
                Vector2 destination;
                if (GroundDropPosition.TryResolve(owner.PendingBalloonDrop.Room,
                                                  owner.PendingBalloonDrop.Requested,
                                                  true, out destination))
                {
                    owner.Progress.Balloons.State = 3;
                    owner.Progress.Balloons.X = destination.x;
                    owner.Progress.Balloons.Y = destination.y;
                    owner.PendingBalloonDrop = new PendingNpcOxDrop();
                }
                else if (owner.PendingBalloonDrop.Room == null &&
                         Time.unscaledTime >= owner.PendingBalloonDrop.ExpiresAt)
                {
                    owner.Progress.Balloons.State = 4;
                    owner.PendingBalloonDrop = new PendingNpcOxDrop();
                    Instance.LogBoth(
                        "NPC-OX-DROP-ABANDONED: balloons room-null timeout " +
                        "after 30s without floor cell");
                }
            }
        }

        private void HandleClientNpcOxSource(byte[] packet, Peer connection)
        {
            // Only client reports (kind 1) are accepted, and only from the envelope binding the
            // peer connected on.
            if (packet[5] != 1 || currentEnvelopeBinding != connection.originBinding)
                return;
            AcceptNpcOxReport(connection.participantId, connection.processIdentity,
                              NpcOxSourceWire.Read(packet));
            // The host's next tick replies without waiting out the send interval.
            npcOxSendTimer = 0f;
        }

        private void HandleNpcOxSource(byte[] packet)
        {
            // Client-side receipt does not apply the packet directly; it is queued through the
            // recovery path and reaches ProcessReceivedNpcOxSource later.
            QueueRecoveryReceive(packet, manualPeer);
        }

        private void ProcessReceivedNpcOxSource(byte[] packet)
        {
            // Only host snapshots (kind 2) apply, and only after local progress exists.
            if (packet[5] != 2 || npcOxLocal == null) return;
            NpcOxProgress snapshot = NpcOxSourceWire.Read(packet);
            // A later owner advertisement supersedes a delayed authoritative reply
            // without clearing its wait. A stale revision is dropped without
            // projecting against the newer owner state.
            if (snapshot.Revision != npcOxLocal.Revision) return;
            npcOxAwaitingSnapshot = false;
            // The result is computed before merging. A state change on a source counts as changed
            // only when the snapshot carries state 4.
            bool changed = npcOxLocal.Stage != snapshot.Stage ||
                           npcOxLocal.Flags != snapshot.Flags ||
                           npcOxLocal.Taken != snapshot.Taken ||
                           (snapshot.Arm.State == 4
                            && npcOxLocal.Arm.State != snapshot.Arm.State) ||
                           (snapshot.Balloons.State == 4
                            && npcOxLocal.Balloons.State != snapshot.Balloons.State);
            npcOxLocal.Stage = snapshot.Stage;
            npcOxLocal.Flags |= snapshot.Flags;
            npcOxLocal.Taken |= snapshot.Taken;
            npcOxLocal.Requested |= snapshot.Requested;
            // A source is replaced only by an equal or higher state, so a lower host state leaves
            // the local one in place.
            if (snapshot.Arm.State >= npcOxLocal.Arm.State)
                npcOxLocal.Arm = snapshot.Arm;
            if (snapshot.Balloons.State >= npcOxLocal.Balloons.State)
                npcOxLocal.Balloons = snapshot.Balloons;
            if (changed)
            {
                ApplyNpcOxPersonalProgress(npcOxLocal);
                RetireNpcOxTakenSources();
                // The Revision is incremented after a merge that changed something, so the next
                // report carries new state and older replies no longer match.
                npcOxLocal.Revision++;
                PersistClientRecovery();
            }
            if (!ClientRecoveryBlocked && !CheckpointLocalBlocked &&
                CanCreateEnemyDummies())
                ShowNpcOxSources();
        }

        /// <summary>
        /// Detects a floor pickup destroyed by something other than this code: the C# reference is
        /// still set, but Unity's overloaded == reports it as destroyed. Such a source is marked 4
        /// and reported at once.
        /// </summary>
        private bool ObserveNpcOxSourceLoss()
        {
            bool changed = false;
            foreach (byte bit in new byte[] { 1, 2 })
            {
                NpcOxSource state = bit == 1
                    ? npcOxLocal.Arm : npcOxLocal.Balloons;
                PickupObject drop = bit == 1
                    ? npcOxArmDrop : npcOxBalloonDrop;
                if (state.State == 3 &&
                    (npcOxLocal.Taken & bit) == 0 && !ReferenceEquals(drop, null) &&
                    drop == null)
                {
                    state.State = 4;
                    if (bit == 1) npcOxArmDrop = null;
                    else npcOxBalloonDrop = null;
                    changed = true;
                }
            }
            if (changed)
            {
                npcOxLocal.Revision++;
                npcOxSendTimer = 0f;
            }
            return changed;
        }

        // Local materialization of the sources and the carrier balloon from the
        // latest snapshot.
        private void ShowNpcOxSources()
        {
            // Nothing is shown while a snapshot is awaited.
            if (npcOxAwaitingSnapshot) return;
            if (ObserveNpcOxSourceLoss()) PersistClientRecovery();
            foreach (byte bit in new byte[] { 1, 2 })
            {
                NpcOxSource state = bit == 1
                    ? npcOxLocal.Arm : npcOxLocal.Balloons;
                PickupObject drop = bit == 1
                    ? npcOxArmDrop : npcOxBalloonDrop;
                // Taken or state-4 sources lose any local floor pickup.
                if ((npcOxLocal.Taken & bit) != 0 ||
                    state.State == 4)
                {
                    if (drop != null) UnityEngine.Object.Destroy(
                        drop.gameObject);
                    if (bit == 1) npcOxArmDrop = null;
                    else npcOxBalloonDrop = null;
                    continue;
                }
                if (state.State != 3 ||
                    (npcOxLocal.Taken & bit) != 0 || drop != null) continue;
                PickupObject item = PickupObjectDatabase.GetById(
                    bit == 1 ? GlobalItemIds.RobotArm
                             : GlobalItemIds.RobotBalloons);
                // A state-3 source that isn't taken and has no live pickup is spawned at the
                // host-resolved position. The reference is kept so the pickup is neither
                // duplicated nor lost track of.
                DebrisObject placed = LootEngine.SpawnItem(item.gameObject,
                    new Vector3(state.X, state.Y, 0f), Vector2.zero, 0.5f, true,
                    true, false);
                if (bit == 1) npcOxArmDrop =
                    placed.GetComponent<PickupObject>();
                else npcOxBalloonDrop = placed.GetComponent<PickupObject>();
            }

            AIActor carrier = null;
            EnemyState need;
            // Only a carried balloons source gets a visible balloon, on the actor that enemyStates
            // maps to the snapshot's enemy id.
            if (npcOxLocal.Balloons.State == 2 &&
                (npcOxLocal.Taken & 2) == 0 &&
                enemyStates.TryGetValue(npcOxLocal.Balloons.Enemy, out need))
                carrier = need.actor;
            // The method returns early when nothing changed. A balloon destroyed elsewhere
            // compares as null, so one is recreated for the same carrier.
            if (carrier == npcOxShownCarrier &&
                (carrier == null || npcOxCarrierBalloon != null)) return;
            if (npcOxCarrierBalloon != null)
                UnityEngine.Object.Destroy(npcOxCarrierBalloon.gameObject);
            npcOxShownCarrier = carrier;
            npcOxCarrierBalloon = null;
            if (carrier == null) return;
            var balloons = (RobotArmBalloonsItem)PickupObjectDatabase.GetById(
                GlobalItemIds.RobotBalloons);
            GameObject dummy = UnityEngine.Object.Instantiate(
                balloons.BalloonAttachPrefab.gameObject);
            npcOxCarrierBalloon = dummy.GetComponent<BalloonAttachmentDoer>();
            npcOxCarrierBalloon.Initialize(carrier);
        }

        private void TickNpcOxSources(float dt)
        {
            // Ticks only in a live session off the foyer, when enemy dummies can be created and
            // neither recovery nor checkpoint blocking applies.
            if (!sessionStarted || !CanCreateEnemyDummies() ||
                GameManager.Instance.IsFoyer || ClientRecoveryBlocked ||
                CheckpointLocalBlocked) return;
            RefreshNpcOxProgress();
            ShowNpcOxSources();
            npcOxSendTimer -= dt;
            if (npcOxSendTimer > 0f) return;
            // At most one send every 0.35 seconds. Handlers that zero the timer cause a send on
            // the next tick.
            npcOxSendTimer = 0.35f;
            if (IsClient)
            {
                SendWorldPacket(NpcOxSourceWire.Write(npcOxLocal,
                    1, WireRevision), manualPeer);
                return;
            }
            // The host feeds its own progress through the same merge as client reports, then runs
            // pending-drop resolution before assignment for each owner.
            AcceptNpcOxReport(participantId, connectionProcessId, npcOxLocal);
            foreach (KeyValuePair<Guid, NpcOxOwner> slot in npcOxOwners)
            {
                ResolvePendingNpcOxDrops(slot.Value);
                AssignNpcOxCarriers(slot.Value);
                if (slot.Key == participantId)
                {
                    // The host's own sources are copied from the merged slot rather than waiting
                    // for a reply, and the host never sends a packet to itself.
                    npcOxLocal.Arm = slot.Value.Progress.Arm.Copy();
                    npcOxLocal.Balloons = slot.Value.Progress.Balloons.Copy();
                    ShowNpcOxSources();
                    continue;
                }
                // Snapshots go only to connections with an assigned slot that are not awaiting
                // recovery.
                foreach (Peer connection in peers.Values)
                    if (connection.participantId == slot.Key &&
                        connection.assignedSlot > 0 && !connection.recoveryRequired)
                        SendWorldPacket(NpcOxSourceWire.Write(slot.Value.Progress,
                            2, WireRevision), connection.handle);
            }
        }

        /// <summary>
        /// Resets all NPC-OX state and destroys every locally spawned pickup and balloon. The next
        /// RefreshNpcOxProgress then creates npcOxLocal anew.
        /// </summary>
        private void ClearNpcOxSources()
        {
            npcOxOwners.Clear();
            npcOxLocal = null;
            npcOxSendTimer = 0f;
            npcOxAwaitingSnapshot = false;
            if (npcOxArmDrop != null) UnityEngine.Object.Destroy(npcOxArmDrop.gameObject);
            if (npcOxBalloonDrop != null) UnityEngine.Object.Destroy(npcOxBalloonDrop.gameObject);
            npcOxArmDrop = npcOxBalloonDrop = null;
            npcOxShownCarrier = null;
            if (npcOxCarrierBalloon != null) UnityEngine.Object.Destroy(npcOxCarrierBalloon.gameObject);
            npcOxCarrierBalloon = null;
        }
    }
}
