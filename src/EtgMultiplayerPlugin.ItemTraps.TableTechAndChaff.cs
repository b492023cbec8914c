/*
 * Harmony hooks that make several items work in a host/client co-op session. On a client,
 * postfixes and prefixes either turn a local item effect into an environment trap request (a
 * direction byte plus a transform) or queue damage against replicated enemies. On the host, the
 * Apply*TrapPrefix hooks recognise their own byte, check the sender's slot, floor and position,
 * apply the effect to host enemies, and send an ack back to the source. Yellow Chamber charms and
 * aura damage keep per-floor state in instance dictionaries, which are cleared whenever the floor
 * counter they were recorded on changes.
 */
using HarmonyLib;
using BepInEx;
using Dungeonator;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflected handle used to start the prefab's delayed-destroy coroutine; when it is null,
        /// the tick erases the enemy at once instead.
        /// </summary>
        private static readonly MethodInfo YellowChamberDelayedDestroyMethod;
        /// <summary>
        /// Reflected range and damage multiplier getters on AuraItem; when either is null, the aura
        /// proxy treats that multiplier as 1.
        /// </summary>
        private static readonly MethodInfo AuraGetRangeMultiplierMethod;
        private static readonly MethodInfo AuraGetDamageMultiplierMethod;
        /// <summary>
        /// Lazily filled by ResolveBracketKeyPrefab; a failed lookup leaves it null, so the search
        /// runs again on the next call.
        /// </summary>
        private static DamageEnemiesInRadiusItem cachedBracketKeyPrefab;

        /// <summary>
        /// Host floor counter that remoteYellowChamberCharmed belongs to; a mismatch clears the map
        /// in both the apply prefix and the tick.
        /// </summary>
        private int remoteYellowChamberFloor;
        /// <summary>
        /// Remote player slot mapped to the enemy charmed for that slot, so each slot holds at most
        /// one live charmed enemy at a time.
        /// </summary>
        private readonly Dictionary<int, AIActor> remoteYellowChamberCharmed = new Dictionary<int, AIActor>();
        /// <summary>
        /// Reused copy of the dictionary keys, so the tick can remove entries from
        /// remoteYellowChamberCharmed while it iterates.
        /// </summary>
        private readonly List<int> remoteYellowChamberSlotsScratch = new List<int>();
        /// <summary>
        /// Local floor (myFloor) that the aura accumulators belong to; on a mismatch both aura
        /// dictionaries are emptied.
        /// </summary>
        private int clientAuraFloor;
        /// <summary>
        /// Aura damage per host enemy id that has built up over frames but has not yet been sent as
        /// a hit.
        /// </summary>
        private readonly Dictionary<int, float> clientAuraPendingDamage = new Dictionary<int, float>();
        /// <summary>
        /// Unscaled time of the last aura hit sent per host enemy id; it is set on first contact,
        /// so elapsed time starts at zero.
        /// </summary>
        private readonly Dictionary<int, float> clientAuraLastFlushAt = new Dictionary<int, float>();

        /// <summary>
        /// Host-side handler for a remote Yellow Chamber request. It returns true to let the
        /// original trap handling run whenever the request is not this kind. Otherwise it returns
        /// false after sending an ack.
        /// </summary>
        private static bool ApplyYellowChamberTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id,
            int slot,
            uint txn,
            PeerHandle source,
            Vector2 position,
            byte direction)
        {
            // The first argument means "acting as host": not a client and hosting is set.
            if (__instance == null || !MasteryHiddenFloorRules.IsYellowChamberTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 244))
            {
                return true;
            }
            // The sender must be up, known, have a position and be on the host's current floor;
            // otherwise the request is rejected with ack code 3 and nothing is charmed.
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out Peer peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // Drops charms recorded on an earlier floor before the per-slot check below reads the
            // map.
            if (__instance.remoteYellowChamberFloor != __instance.hostFloorCounter)
            {
                __instance.remoteYellowChamberFloor = __instance.hostFloorCounter;
                __instance.remoteYellowChamberCharmed.Clear();
            }
            // A slot whose earlier target is still alive gets a success ack without a second
            // charm, which keeps one charmed enemy per slot.
            if (__instance.remoteYellowChamberCharmed.TryGetValue(slot, out AIActor existingTarget)
                && existingTarget != null && existingTarget.healthHaver != null && existingTarget.healthHaver.IsAlive)
            {
                __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
                return false;
            }

            YellowChamberItem prefab = ResolveYellowChamberPrefab();
            RoomHandler room = RemoteRoomAt(peer, gameManager.Dungeon);
            if (prefab != null && prefab.CharmEffect != null && room != null)
            {
                List<AIActor> active = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (active != null)
                {
                    var targetable = new List<AIActor>();
                    for (int i = 0; i < active.Count; i++)
                    {
                        AIActor candidate = active[i];
                        // Bosses, harmless enemies and enemies already ignored for room clear are
                        // skipped; the last condition also keeps an already-charmed enemy from
                        // being picked again.
                        if (candidate == null || !candidate.IsNormalEnemy || candidate.healthHaver == null
                            || candidate.healthHaver.IsBoss || candidate.IsHarmlessEnemy || candidate.IgnoreForRoomClear)
                        {
                            continue;
                        }
                        targetable.Add(candidate);
                    }
                    // Needs at least two candidates; for example, a room with one eligible enemy
                    // charms nothing but is still acked with code 1 below.
                    if (targetable.Count > 1)
                    {
                        AIActor target = targetable[UnityEngine.Random.Range(0, targetable.Count)];
                        // The target is flagged before ResetEnemyHPPercentage is called, so the
                        // room's recomputed figure already sees the flag.
                        target.IgnoreForRoomClear = true;
                        if (target.ParentRoom != null)
                        {
                            target.ParentRoom.ResetEnemyHPPercentage();
                        }
                        target.ApplyEffect(prefab.CharmEffect, 1f, null);
                        // The recorded target is later consumed by TickRemoteYellowChamberCharmed.
                        __instance.remoteYellowChamberCharmed[slot] = target;
                    }
                }
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Per-frame host pass over the charmed targets that decides when each one is erased. It
        /// forgets dead targets, clears everything on a floor change, and defers the "eat" decision
        /// to MasteryHiddenFloorRules.
        /// </summary>
        private void TickRemoteYellowChamberCharmed()
        {
            // Cheap exit for the common case, so there is no key copy or prefab lookup when
            // nothing is charmed.
            if (remoteYellowChamberCharmed.Count == 0)
            {
                return;
            }

            if (remoteYellowChamberFloor != hostFloorCounter)
            {
                remoteYellowChamberFloor = hostFloorCounter;
                remoteYellowChamberCharmed.Clear();
                return;
            }

            // Keys are copied first because Remove is called inside the loop, and removing from a
            // dictionary while enumerating it would throw.
            remoteYellowChamberSlotsScratch.Clear();
            remoteYellowChamberSlotsScratch.AddRange(remoteYellowChamberCharmed.Keys);
            YellowChamberItem yellowChamberPrefab = ResolveYellowChamberPrefab();
            for (int i = 0; i < remoteYellowChamberSlotsScratch.Count; i++)
            {
                int slot = remoteYellowChamberSlotsScratch[i];
                // Guards against a key that is no longer present by the time it is reached.
                if (!remoteYellowChamberCharmed.TryGetValue(slot, out AIActor target))
                {
                    continue;
                }

                var targetAlive = target != null && target.healthHaver != null && target.healthHaver.IsAlive;
                // Dead or destroyed targets free their slot, so a later request from that slot can
                // charm a new enemy.
                if (!targetAlive)
                {
                    remoteYellowChamberCharmed.Remove(slot);
                    continue;
                }
                var targetInRoom = target.ParentRoom != null;
                // A target with no parent room passes a count of 0 to the rule.
                var roomEnemyCount = targetInRoom ? target.ParentRoom.GetActiveEnemiesCount(RoomHandler.ActiveEnemyType.RoomClear) : 0;
                if (!MasteryHiddenFloorRules.ShouldEatRemoteYellowChamberEnemy(targetAlive, targetInRoom, roomEnemyCount))
                {
                    continue;
                }

                // The entry is removed before erasure starts, so later ticks do not start the
                // erase sequence on the same enemy again.
                remoteYellowChamberCharmed.Remove(slot);
                if (target.behaviorSpeculator != null)
                {
                    target.behaviorSpeculator.Stun(1f, true);
                }
                if (target.knockbackDoer != null)
                {
                    target.knockbackDoer.SetImmobile(true, "YellowChamberItem");
                }
                // The erase VFX is played one unit below the actor; with no prefab or no VFX, the
                // animator below stays null.
                GameObject erasureVfx = yellowChamberPrefab != null && yellowChamberPrefab.EraseVFX != null
                    ? target.PlayEffectOnActor(yellowChamberPrefab.EraseVFX, new Vector3(0f, -1f, 0f))
                    : null;
                tk2dSpriteAnimator erasureAnimator = erasureVfx != null ? erasureVfx.GetComponent<tk2dSpriteAnimator>() : null;
                // The prefab's own delayed-destroy coroutine is invoked through reflection and
                // runs on the target, receiving the possibly null animator.
                if (yellowChamberPrefab != null && YellowChamberDelayedDestroyMethod != null)
                {
                    target.StartCoroutine((IEnumerator)YellowChamberDelayedDestroyMethod.Invoke(
                        yellowChamberPrefab, new object[] { target, erasureAnimator }));
                }
                else
                {
                    // Fallback when the prefab or the reflected method is missing: the enemy is
                    // removed at once, without the delayed sequence.
                    target.EraseFromExistence(false);
                }
            }
        }

        /// <summary>
        /// Runs after a passive item's damaged handler. On a client whose local player owns the
        /// item, it queues room damage against replicated enemies through
        /// QueueClientRoomReplicaDamage. The two float arguments of the hooked call are passed
        /// straight to the rule.
        /// </summary>
        private static void ClientOnDamagedPassivePostfix(OnDamagedPassiveItem __instance, float __0, float __1)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null)
            {
                return;
            }

            PlayerController owner = __instance.Owner;
            PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // Only the primary local player counts, so passives that belong to other players'
            // replicas do not send damage.
            bool attackedLocalRoom = owner != null
                && owner == localPlayer
                && owner.CurrentRoom != null;
            if (!MasteryHiddenFloorRules.ShouldSendClientOnDamagedRoomDamage(
                plugin.IsClient, plugin.sessionStarted, __instance.DoesDamageToEnemiesInRoom,
                __instance.DamageToEnemiesInRoom, __0, __1, __instance.DoesEffectOnArmorLoss, attackedLocalRoom))
            {
                return;
            }

            plugin.QueueClientRoomReplicaDamage(owner.CurrentRoom, owner.CenterPosition,
                100f, __instance.DamageToEnemiesInRoom, CoreDamageTypes.None, false, null);
        }

        /// <summary>
        /// Replaces the aura's per-frame damage on a client, returning true only outside a client
        /// session, so the original runs only there. Damage is computed per replicated enemy and
        /// buffered per host id, then sent as batched enemy hits.
        /// </summary>
        private static bool ClientAuraItemDoAuraPrefix(AuraItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null)
            {
                return true;
            }
            PlayerController owner = __instance.Owner;
            PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // Auras of players other than the local primary player do nothing on this client, so
            // the effect is not applied twice.
            if (owner == null || owner != localPlayer || owner.CurrentRoom == null)
            {
                return false;
            }

            if (plugin.clientAuraFloor != plugin.myFloor)
            {
                plugin.clientAuraFloor = plugin.myFloor;
                plugin.clientAuraPendingDamage.Clear();
                plugin.clientAuraLastFlushAt.Clear();
            }

            // Both multipliers come from reflected getters, for example a radius of 5 with a range
            // multiplier of 1.5 gives an effective radius of 7.5.
            float rangeMult = AuraGetRangeMultiplierMethod != null
                ? (float)AuraGetRangeMultiplierMethod.Invoke(__instance, null)
                : 1f;
            float damageMult = AuraGetDamageMultiplierMethod != null
                ? (float)AuraGetDamageMultiplierMethod.Invoke(__instance, null)
                : 1f;
            float radius = __instance.AuraRadius * rangeMult;
            float dps = __instance.DamagePerSecond * damageMult;
            float delta = BraveTime.DeltaTime;
            // The rule is given the radius, the damage per second and the frame delta; when it
            // declines, the frame is skipped and the original still does not run.
            if (!MasteryHiddenFloorRules.ShouldRunClientAuraProxy(
                plugin.IsClient, plugin.sessionStarted, true, radius, dps, delta))
            {
                return false;
            }
            List<AIActor> roomTargets = plugin.PlayerReplicaRoomTargets(owner.CurrentRoom, plugin.clientItemReplicaTargets);
            float sentAt = Time.unscaledTime;
            bool inflicted = false;
            for (int i = 0; i < roomTargets.Count; i++)
            {
                AIActor target = roomTargets[i];
                // Only enemies that map to a host id through TryFindEnemy and are recorded on this
                // floor receive damage.
                if (target == null || target.healthHaver == null || target.healthHaver.IsDead
                    || !plugin.TryFindEnemy(target.healthHaver, out int hostId, out EnemyState state)
                    || state.floor != plugin.myFloor)
                {
                    continue;
                }
                float distance = Vector2.Distance(target.CenterPosition, owner.CenterPosition);
                // The frame damage comes from the rule, using dps times delta and the distance
                // falloff; for example, a dps of 10 over a frame of 0.02 seconds gives at most 0.2
                // before any falloff.
                float damage = MasteryHiddenFloorRules.ComputeAuraFrameDamage(dps, delta, distance, radius, __instance.DamageFallsOffInRadius);
                if (damage <= 0f)
                {
                    continue;
                }
                inflicted = true;
                float pending;
                // A missing key leaves pending at 0, so the first frame starts from that frame's
                // damage alone.
                plugin.clientAuraPendingDamage.TryGetValue(hostId, out pending);
                pending += damage;
                float lastFlushAt;
                if (!plugin.clientAuraLastFlushAt.TryGetValue(hostId, out lastFlushAt))
                {
                    lastFlushAt = sentAt;
                    plugin.clientAuraLastFlushAt[hostId] = sentAt;
                }
                // The rule is given the accumulated damage and the time since the last send,
                // together with fixed thresholds, and decides whether to send now.
                if (MasteryHiddenFloorRules.ShouldFlushAuraAccumulatedDamage(
                    pending, sentAt - lastFlushAt, 1f, 0.2f, 0.05f))
                {
                    // The whole accumulated amount goes out as one hit, and both the accumulator
                    // and the timestamp are then reset.
                    plugin.QueueEnemyHit(hostId, state, pending, Vector2.zero,
                        __instance.damageTypes, DamageCategory.Normal, false, null, false, 32, 0f);
                    plugin.clientAuraPendingDamage[hostId] = 0f;
                    plugin.clientAuraLastFlushAt[hostId] = sentAt;
                }
                else
                {
                    // Damage that is not sent yet carries over to later frames; it is only
                    // discarded when the floor changes.
                    plugin.clientAuraPendingDamage[hostId] = pending;
                }
            }
            if (inflicted)
            {
                // Breaks the owner's stealth only on frames where at least one enemy took damage.
                owner.DidUnstealthyAction();
            }
            return false;
        }

        /// <summary>
        /// After a table flip on a client, sends the stun request with byte 243 at the owner's
        /// transform when the rule allows it. The host measures the stun radius from the sender's
        /// last known position rather than from this transform.
        /// </summary>
        private static void ClientTableTechStunPostfix(TableFlipItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null)
            {
                return;
            }
            PlayerController owner = __instance.Owner;
            PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localOwner = owner != null && owner == localPlayer && owner.CurrentRoom != null;
            if (!MasteryHiddenFloorRules.ShouldSendClientTableTechStunRequest(
                plugin.IsClient, plugin.sessionStarted, __instance.TableStunsEnemies, localOwner))
            {
                return;
            }
            plugin.SendEnvironmentTrapRequest(owner.transform, 243);
        }

        /// <summary>
        /// Host handler for table-flip stun requests. It uses the table-flip prefab's stun settings
        /// when available, and fixed defaults when the prefab cannot be resolved.
        /// </summary>
        private static bool ApplyTableTechStunTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id,
            int slot,
            uint txn,
            PeerHandle source,
            Vector2 position,
            byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsTableTechStunTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 243))
            {
                return true;
            }
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out Peer peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // Without a prefab the defaults are: stun chance 1, duration 4, radius 10, and a
            // room-wide stun.
            TableFlipItem prefab = ResolveTableFlipPrefab(true, false);
            float chance = prefab != null ? prefab.ChanceToStun : 1f;
            float duration = prefab != null ? prefab.StunDuration : 4f;
            float radius = prefab != null ? prefab.StunRadius : 10f;
            bool roomWide = prefab == null || prefab.StunsAllEnemiesInRoom;
            RoomHandler room = RemoteRoomAt(peer, gameManager.Dungeon);
            if (room != null)
            {
                List<AIActor> active = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (active != null)
                {
                    for (int i = 0; i < active.Count; i++)
                    {
                        AIActor enemy = active[i];
                        // The random roll happens before the range check, so each non-boss enemy
                        // with a behaviour speculator gets one independent roll against the
                        // chance.
                        if (enemy == null || enemy.healthHaver == null || enemy.healthHaver.IsBoss || enemy.behaviorSpeculator == null
                            || !(UnityEngine.Random.value < chance))
                        {
                            continue;
                        }
                        // Out of room-wide mode, distance is measured from peer.netPos; with a
                        // radius of 10, an enemy 12 units away is left alone.
                        if (roomWide || Vector2.Distance(enemy.CenterPosition, (Vector2)peer.netPos) < radius)
                        {
                            // The path is cleared and the current behaviour interrupted before the
                            // stun, so the enemy does not carry on a movement started earlier.
                            enemy.ClearPath();
                            enemy.behaviorSpeculator.Interrupt();
                            enemy.behaviorSpeculator.Stun(duration, true);
                        }
                    }
                }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// After a flipped table (__0) on a client, requests the heat effect at the table's
        /// transform when the local player owns the item. Byte 241 is sent when the owner has the
        /// EXALTATION synergy, and 242 otherwise.
        /// </summary>
        private static void ClientTableTechHeatPostfix(TableFlipItem __instance, FlippableCover __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null)
            {
                return;
            }
            PlayerController owner = __instance.Owner;
            PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (!MasteryHiddenFloorRules.ShouldSendClientTableTechHeatRequest(
                plugin.IsClient, plugin.sessionStarted, __instance.TableHeat,
                __0 != null && __0.transform != null, owner != null && owner == localPlayer))
            {
                return;
            }
            bool synergyTrap = owner.HasActiveBonusSynergy(CustomSynergyType.EXALTATION);
            plugin.SendEnvironmentTrapRequest(__0.transform, synergyTrap ? (byte)241 : (byte)242);
        }

        /// <summary>
        /// Host handler for table heat requests. The recognising rule also reports through its out
        /// parameter whether the synergy variant (241) was sent.
        /// </summary>
        private static bool ApplyTableTechHeatTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id,
            int slot,
            uint txn,
            PeerHandle source,
            Vector2 position,
            byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsTableTechHeatTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction,
                242, 241, out bool synergy))
            {
                return true;
            }
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            // Besides the usual peer checks, the reported position must lie within 64 units of the
            // sender's last known position, since 64 squared is 4096.
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out Peer peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter
                || ((Vector2)peer.netPos - position).sqrMagnitude > 4096f
                || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            TableFlipItem prefab = ResolveTableFlipPrefab(false, true);
            // The heat routine runs as a coroutine on the Dungeon object. The request is acked
            // with code 1 even when the prefab has neither effect and nothing starts.
            if (prefab != null && (prefab.TableHeatEffect != null || prefab.TableHeatSynergyEffect != null))
            {
                gameManager.Dungeon.StartCoroutine(__instance.HostTableTechHeatRoutine(gameManager.Dungeon, position, prefab, synergy, slot));
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Shared authority gate: it returns true, so the original runs, outside a client session,
        /// and false on a client during a session, so the client leaves the effect to the host.
        /// </summary>
        private static bool ClientItemAuthorityPrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.IsClient || !plugin.sessionStarted;
        }

        /// <summary>
        /// Blocks only the call that enables stealing with the chaff reason string on a client;
        /// disabling, or any other reason, always passes.
        /// </summary>
        private static bool ClientChaffShopStealingPrefix(bool __0, string __1)
        {
            return !__0 || __1 != "StunEnemiesInRoomItem" || ClientItemAuthorityPrefix();
        }

        /// <summary>
        /// When a chaff grenade lands on a client, sends request byte 240 at the grenade's
        /// transform, if the rule allows it.
        /// </summary>
        private static void ClientChaffGrenadeHitGroundPostfix(StunEnemiesInRoomItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !MasteryHiddenFloorRules.ShouldSendClientChaffGrenadeRequest(
                plugin.IsClient, plugin.sessionStarted, __instance != null && __instance.transform != null))
            {
                return;
            }
            plugin.SendEnvironmentTrapRequest(__instance.transform, 240);
        }

        /// <summary>
        /// Host handler for chaff grenade requests. It stuns every active enemy in the target room,
        /// with no boss filter, plays the chaff particles, and opens the room's shops to stealing
        /// for the stun duration.
        /// </summary>
        private static bool ApplyChaffGrenadeTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id,
            int slot,
            uint txn,
            PeerHandle source,
            Vector2 position,
            byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsChaffGrenadeTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 240))
            {
                return true;
            }
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            // The same 64-unit check between the request position and the sender's known position
            // applies here.
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out Peer peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter
                || ((Vector2)peer.netPos - position).sqrMagnitude > 4096f
                || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            StunEnemiesInRoomItem prefab = ResolveChaffGrenadePrefab();
            // The defaults without a prefab are a 5-second stun, particles on, and stealing
            // allowed.
            float duration = prefab != null ? prefab.StunDuration : 5f;
            bool particles = prefab == null || prefab.DoChaffParticles;
            bool allowStealing = prefab == null || prefab.AllowStealing;
            IntVector2 basePosition = position.ToIntVector2();
            // The room is taken from the request position's cell when that cell is in bounds and
            // valid; otherwise it is the sender's current room.
            RoomHandler room = gameManager.Dungeon.data.CheckInBoundsAndValid(basePosition.x, basePosition.y)
                ? gameManager.Dungeon.data.GetAbsoluteRoomFromPosition(basePosition)
                : RemoteRoomAt(peer, gameManager.Dungeon);
            if (room != null)
            {
                List<AIActor> active = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (active != null)
                {
                    for (int i = 0; i < active.Count; i++)
                    {
                        AIActor enemy = active[i];
                        if (enemy != null && enemy.behaviorSpeculator != null)
                        {
                            enemy.behaviorSpeculator.Stun(duration, true);
                        }
                    }
                }
                if (particles && room.area != null)
                {
                    // One burst of 100 floaty chaff sparks is spread over the room's bounding
                    // rectangle, from basePosition to basePosition plus dimensions, and lasts as
                    // long as the stun.
                    GlobalSparksDoer.DoRandomParticleBurst(100,
                        room.area.basePosition.ToVector3(),
                        room.area.basePosition.ToVector3() + room.area.dimensions.ToVector3(),
                        Vector3.up / 3f, 180f, 0f, 0.125f, duration, Color.yellow, GlobalSparksDoer.SparksType.FLOATY_CHAFF);
                }
                if (allowStealing && StaticReferenceManager.AllShops != null)
                {
                    List<BaseShopController> shops = StaticReferenceManager.AllShops;
                    for (int i = 0; i < shops.Count; i++)
                    {
                        if (shops[i] != null && shops[i].GetAbsoluteParentRoom() == room)
                        {
                            // Only shops whose absolute parent room is this room are affected, and
                            // they are marked with the same reason string that the client prefix
                            // filters on.
                            shops[i].SetCapableOfBeingStolenFrom(true, "StunEnemiesInRoomItem", duration);
                        }
                    }
                }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Turns a false CanBeUsed result into true on a client when the local player's soul bottle
        /// is in a room that holds a client replica, so the item can still be used there. A true
        /// result is never changed.
        /// </summary>
        private static void ClientEmptyBottleCanBeUsedPostfix(EmptyBottleItem __instance, PlayerController __0, ref bool __result)
        {
            if (__result || __instance == null || __0 == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || __0 != localPlayer || __0.CurrentRoom == null)
            {
                return;
            }
            if (MasteryHiddenFloorRules.ShouldAllowClientEmptyBottleSoulUse(
                plugin.IsClient, plugin.sessionStarted, __instance.Contents == EmptyBottleItem.EmptyBottleContents.SOULS,
                plugin.HasClientReplicaInRoom(__0.CurrentRoom)))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Same rule as the CanBeUsed postfix, applied to the bottle's full-consume check, so both
        /// gates agree.
        /// </summary>
        private static void ClientEmptyBottleFullCanBeConsumedPostfix(EmptyBottleItem __instance, PlayerController __0, ref bool __result)
        {
            if (__result || __instance == null || __0 == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || __0 != localPlayer || __0.CurrentRoom == null)
            {
                return;
            }
            if (MasteryHiddenFloorRules.ShouldAllowClientEmptyBottleSoulUse(
                plugin.IsClient, plugin.sessionStarted, __instance.Contents == EmptyBottleItem.EmptyBottleContents.SOULS,
                plugin.HasClientReplicaInRoom(__0.CurrentRoom)))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Queues soul damage against replicas in the local player's room, then returns true, so
        /// the original bottle effect still runs afterwards.
        /// </summary>
        private static bool ClientEmptyBottleDoEffectPrefix(EmptyBottleItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null || __0 == null)
            {
                return true;
            }
            PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localOwner = __0 == localPlayer && __0.CurrentRoom != null;
            if (MasteryHiddenFloorRules.ShouldSendClientEmptyBottleSoulDamage(
                plugin.IsClient, plugin.sessionStarted, __instance.Contents == EmptyBottleItem.EmptyBottleContents.SOULS,
                __instance.SoulDamage, localOwner))
            {
                plugin.QueueClientRoomReplicaDamage(__0.CurrentRoom, __0.transform.position.XY(),
                    100f, __instance.SoulDamage, CoreDamageTypes.None, true, __instance.OnBurstDamageVFX);
            }
            return true;
        }

        /// <summary>
        /// On a client, replaces Sense of Direction's arrow with one that points toward a boss room
        /// when the rule says the fallback applies; otherwise the original runs.
        /// </summary>
        private static bool ClientSenseOfDirectionDoEffectPrefix(SenseOfDirectionItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || __0 == null
                || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null || gameManager.Dungeon.data.rooms == null)
            {
                return true;
            }

            List<RoomHandler> rooms = gameManager.Dungeon.data.rooms;
            bool floorSecretLoaded = false;
            RoomHandler targetRoom = null;
            RoomHandler entranceFallback = null;
            for (int i = 0; i < rooms.Count; i++)
            {
                RoomHandler room = rooms[i];
                if (room == null || room.area == null)
                {
                    continue;
                }
                // Finding an EXIT room stops the scan at once, so boss rooms after it in the list
                // are not examined.
                if (room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.EXIT)
                {
                    floorSecretLoaded = true;
                    break;
                }
                // The first boss room seen becomes the fallback; the first one whose subcategory
                // is FLOOR_BOSS is preferred over it.
                if (room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
                {
                    if (entranceFallback == null)
                    {
                        entranceFallback = room;
                    }
                    if (targetRoom == null && room.area.PrototypeRoomBossSubcategory == PrototypeDungeonRoom.RoomBossSubCategory.FLOOR_BOSS)
                    {
                        targetRoom = room;
                    }
                }
            }
            bool pastSeedLoaded = false;
            // This scan only runs when no EXIT room was found; it looks for any enemy that carries
            // a LichDeathController.
            if (!floorSecretLoaded && StaticReferenceManager.AllEnemies != null)
            {
                List<AIActor> enemies = StaticReferenceManager.AllEnemies;
                for (int i = 0; i < enemies.Count; i++)
                {
                    if (enemies[i] != null && enemies[i].GetComponent<LichDeathController>() != null)
                    {
                        pastSeedLoaded = true;
                        break;
                    }
                }
            }
            // For example, with rooms listed as [mini-boss, floor boss], the floor boss is chosen;
            // with only the mini-boss, that room is used.
            RoomHandler bossFallback = targetRoom != null ? targetRoom : entranceFallback;
            if (!MasteryHiddenFloorRules.ShouldUseSenseOfDirectionBossFallback(
                plugin.IsClient, plugin.sessionStarted, floorSecretLoaded, pastSeedLoaded, bossFallback != null))
            {
                return true;
            }

            RoomHandler currentRoom = __0.CurrentRoom;
            // Starts at the player's own cell, so if no exit is found, the direction below is
            // zero.
            IntVector2 bottomCenter = __0.CenterPosition.ToIntVector2();
            if (currentRoom != null && bossFallback != currentRoom)
            {
                List<RoomHandler> path = SenseOfDirectionItem.FindPathBetweenNodes(currentRoom, bossFallback, rooms);
                // The path may or may not begin with the current room. For example, [current, A,
                // boss] gives A as the next room, and [A, boss] also gives A.
                if (path != null && path.Count > 0 && (path[0] != currentRoom || path.Count >= 2))
                {
                    RoomHandler nextRoom = path[0] != currentRoom ? path[0] : path[1];
                    RuntimeExitDefinition exit = currentRoom.GetExitDefinitionForConnectedRoom(nextRoom);
                    if (exit != null)
                    {
                        // The arrow aims at the upstream base of the exit toward the next room
                        // rather than at the boss room itself.
                        bottomCenter = exit.GetUpstreamBasePosition();
                    }
                }
                Vector2 direction = bottomCenter.ToCenterVector2() - __0.CenterPosition;
                if (__instance.arrowVFX != null)
                {
                    // The arrow is spawned one unit from the sprite's bottom centre along the
                    // direction, rotated to the direction's angle.
                    SpawnManager.SpawnVFX(__instance.arrowVFX,
                        __0.SpriteBottomCenter + direction.ToVector3ZUp().normalized,
                        Quaternion.Euler(0f, 0f, BraveMathCollege.Atan2Degrees(direction)));
                }
            }
            // Returns false even when the player already stands in the chosen room, so no arrow is
            // shown and the original is skipped.
            return false;
        }

        /// <summary>
        /// Returns the first DamageEnemiesInRadiusItem found, checking the pickup database before
        /// any loaded instance, and caches it in a static field. A null result is not cached, so
        /// the search repeats on each call until something is found.
        /// </summary>
        private static DamageEnemiesInRadiusItem ResolveBracketKeyPrefab()
        {
            if (cachedBracketKeyPrefab != null)
            {
                return cachedBracketKeyPrefab;
            }
            PickupObjectDatabase database = PickupObjectDatabase.Instance;
            if (database != null && database.Objects != null)
            {
                for (int i = 0; i < database.Objects.Count; i++)
                {
                    DamageEnemiesInRadiusItem candidate = database.Objects[i] as DamageEnemiesInRadiusItem;
                    if (candidate != null)
                    {
                        cachedBracketKeyPrefab = candidate;
                        return cachedBracketKeyPrefab;
                    }
                }
            }
            // Fallback for when the database holds no such item: searches all loaded objects of
            // the type, including ones not in a scene.
            DamageEnemiesInRadiusItem[] loaded = Resources.FindObjectsOfTypeAll<DamageEnemiesInRadiusItem>();
            for (int i = 0; i < loaded.Length; i++)
            {
                if (loaded[i] != null)
                {
                    cachedBracketKeyPrefab = loaded[i];
                    return cachedBracketKeyPrefab;
                }
            }
            return null;
        }
    }
}
