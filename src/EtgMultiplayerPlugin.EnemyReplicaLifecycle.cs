/*
 * Keeps enemy laser sights in step between host and clients, scales enemy projectile speed by
 * co-op players' reported stats, and installs Harmony hooks so that network replica enemies skip
 * game logic the host owns. The host samples laser candidates on a timer and drops records whose
 * enemy id has left enemyStates. Clients replay received laser frames and destroy views that go
 * unused. Enemy bodies are named by identity strings (a GUID, a statue part, the advanced dragun,
 * or an orbital item), and the resolve and find methods turn those strings back into prefabs. The
 * audio hooks route authored audio posts through PostAuthoredAudio with a source actor added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Called with the frame delta. The host path and the client path share the
        /// enemyLaserExpired scratch list, which each path clears before use.
        /// </summary>
        private void TickEnemyLaserSights(float dt)
        {
            // With no session or no dummies allowed, every view is hidden but kept, and the method
            // returns before sampling or diagnostics.
            if (!sessionStarted || !CanCreateEnemyDummies())
            {
                foreach (int id in enemyLaserViews.Keys)
                    HideEnemyLaser(id);
                return;
            }
            // Unscaled time keeps the client timeouts independent of the game's time scale.
            float realtime = Time.unscaledTime;
            // A process that is neither client nor host does nothing more, not even diagnostics.
            if (!IsClient)
            {
                if (!hosting)
                    return;
                // Accumulates toward a 0.05 s sample. At dt 0.016 the total is 0.048 after three
                // frames, so the sample fires on the fourth at 0.064. The reset to zero discards
                // the 0.014 overshoot.
                enemyLaserSampleTimer += dt;
                if (enemyLaserSampleTimer < 0.05f)
                    return;
                enemyLaserSampleTimer = 0f;
                // Stale candidates are collected first and removed after the loop, because
                // removing from the dictionary during foreach would break the enumerator.
                enemyLaserCandidateExpired.Clear();
                foreach (KeyValuePair<AIActor, int> candidate in hostEnemyLaserCandidates)
                {
                    EnemyState state;
                    // A candidate is stale when its id is gone from enemyStates, or when the id
                    // now maps to a different actor object.
                    if (!enemyStates.TryGetValue(candidate.Value, out state)
                        || !object.ReferenceEquals(state.actor, candidate.Key))
                    {
                        enemyLaserCandidateExpired.Add(candidate.Key);
                        continue;
                    }
                    AIActor actor = state.actor;
                    // The gun is null when the actor has no shooter. CaptureEnemyLaser is still
                    // called in that case.
                    Gun actorGun = actor != null && actor.aiShooter != null
                        ? actor.aiShooter.CurrentGun : null;
                    CaptureEnemyLaser(candidate.Value, actor, actorGun);
                }
                foreach (AIActor actor in enemyLaserCandidateExpired)
                    hostEnemyLaserCandidates.Remove(actor);
                // Second pass: any host laser whose enemy id has left enemyStates is dropped,
                // together with its replay entry and its view.
                enemyLaserExpired.Clear();
                foreach (int id in hostEnemyLasers.Keys)
                {
                    if (!enemyStates.ContainsKey(id))
                        enemyLaserExpired.Add(id);
                }
                foreach (int id in enemyLaserExpired)
                    DropEnemyLaser(id);
            }
            else
            {
                // Client: each received replay entry is either drawn on the local copy of its
                // enemy or hidden.
                foreach (KeyValuePair<ushort, EnemyLaserWire.Replay.Entry> replay
                         in enemyLaserReplay.Entries)
                {
                    EnemyState state;
                    // The enemy counts as live only if its mirrored actor exists on this client's
                    // floor, is active in the hierarchy, is not dead, and is not gone.
                    bool hostActorLive = enemyStates.TryGetValue(replay.Key, out state)
                        && state.actor != null && state.floor == myFloor
                        && state.actor.gameObject.activeInHierarchy
                        && state.actor.healthHaver != null
                        && !state.actor.healthHaver.IsDead
                        && !state.actor.IsGone;
                    // Visibility and gunHidden are read only behind hostActorLive, which
                    // guarantees the lookup succeeded and state is filled.
                    if (EnemyLaserWire.CanDraw(replay.Value.Frame,
                            replay.Value.ReceivedAt, realtime,
                            hostActorLive,
                            IsEnemyTombstoned(replay.Key),
                            hostActorLive && state.visible && !state.gunHidden))
                        DrawEnemyLaser(replay.Value.Frame, state.actor);
                    else
                        HideEnemyLaser(replay.Key);
                }
                // Views whose usedAt is more than 2 s of real time old are destroyed. This also
                // removes views whose replay entry no longer exists.
                enemyLaserExpired.Clear();
                foreach (KeyValuePair<int, EnemyLaserView> view in enemyLaserViews)
                {
                    if (realtime - view.Value.usedAt > 2f)
                        enemyLaserExpired.Add(view.Key);
                }
                foreach (int id in enemyLaserExpired)
                    DestroyEnemyLaserView(id);
            }
            // Prints a counter summary at most every 10 s, and only when verbose logging is on and
            // some lasers were sent or received.
            if (verboseLogs && realtime - enemyLaserDiagAt > 10f
                && (enemyLaserSent != 0 || enemyLaserReceived != 0))
            {
                enemyLaserDiagAt = realtime;
                LogBoth("Enemy laser sync tx=" + enemyLaserSent
                    + " rx=" + enemyLaserReceived
                    + " rejected=" + enemyLaserRejected
                    + " created=" + enemyLaserCreated
                    + " views=" + enemyLaserViews.Count
                    + " resources=" + enemyLaserResourceMisses);
            }
        }

        /// <summary>
        /// Removes every trace of one laser: the host record, the gun reverse index, the replay
        /// entry, and the view. ReferenceEquals tests for a true null instead of Unity's
        /// destroyed-object equality, so the key of a destroyed gun is still removed.
        /// </summary>
        private void DropEnemyLaser(int id)
        {
            HostEnemyLaser laser;
            if (hostEnemyLasers.TryGetValue(id, out laser))
            {
                if (!ReferenceEquals(laser.gun, null))
                    hostEnemyLaserGuns.Remove(laser.gun);
                hostEnemyLasers.Remove(id);
            }
            // The range check stops the ushort cast from wrapping. For example, id -1 would
            // otherwise become 65535.
            if (id >= 0 && id <= TrapOwnerFamily)
                enemyLaserReplay.Remove((ushort)id);
            DestroyEnemyLaserView(id);
        }

        /// <summary>
        /// Resets all laser state on both roles, including the sequence counter and the sample
        /// timer.
        /// </summary>
        private void ClearEnemyLaserSights()
        {
            foreach (EnemyLaserView view in enemyLaserViews.Values)
            {
                if (view.sprite != null)
                {
                    // Destroy only takes effect at the end of the frame, so the renderer is turned
                    // off first to stop the sprite drawing for the rest of this frame.
                    view.sprite.renderer.enabled = false;
                    UnityEngine.Object.Destroy(view.sprite.gameObject);
                }
            }
            enemyLaserViews.Clear();
            enemyLaserReplay.Clear();
            hostEnemyLasers.Clear();
            hostEnemyLaserGuns.Clear();
            enemyLaserTemplates.Clear();
            hostEnemyLaserCandidates.Clear();
            enemyLaserCandidateExpired.Clear();
            enemyLaserExpired.Clear();
            enemyLaserSequence = 0;
            enemyLaserSampleTimer = 0f;
        }

        /// <summary>
        /// Adds a postfix to PlayerStats.GetTotalEnemyProjectileSpeedMultiplier.
        /// </summary>
        private void InstallEnemyProjectileSpeedHooks(Harmony harmony)
        {
            MethodInfo original = AccessTools.Method(
                typeof(PlayerStats), "GetTotalEnemyProjectileSpeedMultiplier");
            MethodInfo post = AccessTools.Method(
                typeof(EtgMultiplayerPlugin), "EnemyProjectileSpeedPostfix");
            harmony.Patch(original, null, new HarmonyMethod(post));
        }

        /// <summary>
        /// On the host only, multiplies the game's result by stat 20 of each connected co-op slot
        /// from 1 to 3, with 1 as the default. Example: slots 1 and 2 report 1.1 and 0.9, so a
        /// result of 1.0 becomes 0.99. A slot counts only if its stats report owner is the peer now
        /// in that slot, so a report left by a departed peer is ignored.
        /// </summary>
        public static void EnemyProjectileSpeedPostfix(ref float __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.hosting
                || plugin.IsClient)
                return;
            plugin.RefreshPlayerStatsFloor();
            for (int slot = 1; slot <= 3; slot++)
            {
                Peer owner;
                if (!plugin.CoopSlotConnected(slot)
                    || !plugin.statsReportOwners.TryGetValue(slot, out owner)
                    || owner != plugin.FindPeerBySlot(slot))
                    continue;
                __result *= plugin.statsTable.ValueFor(slot, 20, 1f);
            }
        }

        /// <summary>
        /// Checks the component's own transform and every ancestor, so a child part of a replica
        /// body also counts as a replica.
        /// </summary>
        internal static bool IsNetworkEnemyReplica(Component component)
        {
            if (component == null) return false;
            for (Transform t = component.transform; t != null; t = t.parent)
                if (t.GetComponent<NetworkEnemyReplica>() != null)
                    return true;
            return false;
        }

        /// <summary>
        /// Each prefix returns false to skip the game method. ForceDeath and HandleRewards share
        /// the same death-authority prefix.
        /// </summary>
        private void InstallEnemyReplicaLifecycleHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), "GetDeltaTime"),
                new HarmonyMethod(GetType(), "ReplicaRootDeltaTimePrefix"));

            harmony.Patch(AccessTools.Method(
                    typeof(BossStatueDeathController), "OnDestroy"), null, null,
                new HarmonyMethod(GetType(), "ReplicaStatueDestroyTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(DraGunController), "BlockPitTiles"),
                new HarmonyMethod(GetType(), "ReplicaDragunPitPrefix"),
                new HarmonyMethod(GetType(), "HostDragunPitTilesPostfix"));
            harmony.Patch(AccessTools.Method(typeof(MegalichIntroDoer), "BlockPitTiles"),
                new HarmonyMethod(GetType(), "ReplicaMegalichPitPrefix"));

            foreach (string name in new string[] { "ForceDeath", "HandleRewards" })
                harmony.Patch(AccessTools.Method(typeof(AIActor), name),
                    new HarmonyMethod(GetType(), "ReplicaDeathAuthorityPrefix"));
        }

        /// <summary>
        /// When ReplicaRootPlayback supplies a delta time, it is written to __result and the game's
        /// GetDeltaTime is skipped. Otherwise the game method runs as usual.
        /// </summary>
        public static bool ReplicaRootDeltaTimePrefix(tk2dSpriteAnimator __instance,
            ref float __result)
        {
            return !ReplicaRootPlayback.TryGetDeltaTime(__instance, out __result);
        }

        /// <summary>
        /// Replicas never run ForceDeath or HandleRewards on their own, which leaves deaths and
        /// rewards to the host.
        /// </summary>
        public static bool ReplicaDeathAuthorityPrefix(AIActor __instance)
        {
            return !IsNetworkEnemyReplica(__instance);
        }

        public static bool ReplicaDragunPitPrefix(DraGunController __instance)
        {
            return !IsNetworkEnemyReplica(__instance);
        }

        /// <summary>
        /// Skips the game method for replicas. It also skips it when any room, area, GameManager or
        /// dungeon data object the method reads is missing.
        /// </summary>
        public static bool ReplicaMegalichPitPrefix(MegalichIntroDoer __instance)
        {
            if (__instance == null || IsNetworkEnemyReplica(__instance))
                return false;
            if (__instance.aiActor == null
                || __instance.aiActor.ParentRoom == null
                || __instance.aiActor.ParentRoom.area == null
                || !GameManager.HasInstance
                || GameManager.Instance.Dungeon == null
                || GameManager.Instance.Dungeon.data == null)
                return false;
            return true;
        }

        /// <summary>
        /// Runs after DraGunController.BlockPitTiles on the host. It records the boss room's base
        /// position and a blocked flag while pits are blocked, and clears the flag on unblock. When
        /// value is true but the actor or room is missing, nothing changes.
        /// </summary>
        public static void HostDragunPitTilesPostfix(DraGunController __instance, bool value)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient
                || !plugin.hosting || __instance == null)
                return;
            if (value)
            {
                if (__instance.aiActor != null && __instance.aiActor.ParentRoom != null)
                {
                    plugin.hostBossPitTilesRoom = __instance.aiActor.ParentRoom.area.basePosition;
                    plugin.hostBossPitTilesBlocked = true;
                }
            }
            else
            {
                plugin.hostBossPitTilesBlocked = false;
            }
        }

        /// <summary>
        /// Called by the rewritten OnDestroy in place of transform.parent.gameObject. It returns
        /// null for a replica statue that has no parent.
        /// </summary>
        public static GameObject ReplicaStatueDestroyTarget(BossStatueDeathController owner)
        {
            Transform parent = owner.transform.parent;
            if (parent == null && IsNetworkEnemyReplica(owner))
                return null;
            return parent.gameObject;
        }

        /// <summary>
        /// Finds the single sequence ldarg.0, transform getter, parent getter, gameObject getter.
        /// It turns the transform call into a call to ReplicaStatueDestroyTarget and nops the other
        /// two. The helper consumes the owner pushed by ldarg.0 and pushes a GameObject, so the
        /// stack matches the replaced chain.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplicaStatueDestroyTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            MethodInfo transformGet = AccessTools.PropertyGetter(
                typeof(BraveBehaviour), "transform");
            MethodInfo parentGet = AccessTools.PropertyGetter(typeof(Transform), "parent");
            MethodInfo gameObjectGet = AccessTools.PropertyGetter(
                typeof(Component), "gameObject");
            MethodInfo helper = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                "ReplicaStatueDestroyTarget");
            List<CodeInstruction> result = new List<CodeInstruction>(original);
            int rewritten = 0;
            // Starting at 1 keeps i-1 valid, and the bound keeps i+2 inside the list.
            for (int i = 1; i + 2 < result.Count; i++)
            {
                if (result[i - 1].opcode != OpCodes.Ldarg_0
                    || !object.Equals(result[i].operand, transformGet)
                    || !object.Equals(result[i + 1].operand, parentGet)
                    || !object.Equals(result[i + 2].operand, gameObjectGet))
                    continue;
                // A label or exception block on the rewritten instructions would mean some branch
                // enters the chain partway. The patch is refused in that case instead of applied.
                for (int j = i; j <= i + 2; j++)
                    if (result[j].labels.Count != 0 || result[j].blocks.Count != 0)
                        throw new InvalidOperationException(
                            "Unexpected replica statue destroy branch.");
                result[i].opcode = OpCodes.Call;
                result[i].operand = helper;
                result[i + 1].opcode = result[i + 2].opcode = OpCodes.Nop;
                result[i + 1].operand = result[i + 2].operand = null;
                rewritten++;
            }
            // Zero matches or several matches both throw, so the patch fails outright rather than
            // rewriting the wrong site.
            if (rewritten != 1)
                throw new InvalidOperationException("Unexpected replica statue destroy IL.");
            return result;
        }

        private static bool IsStatuePartName(string name)
        {
            return name == "AK47" || name == "Shotgun"
                || name == "Uzi" || name == "DesertEagle";
        }

        /// <summary>
        /// Returns the only direct child named partName, and that child must carry both AIActor and
        /// BossStatueController. It returns null if the root lacks BossStatuesController, the name
        /// is unknown, there are more than 64 children, a matching child lacks either component, or
        /// the name appears twice.
        /// </summary>
        private static AIActor FindStatueResourcePart(GameObject root, string partName)
        {
            if (root == null || root.GetComponent<BossStatuesController>() == null
                || !IsStatuePartName(partName) || root.transform.childCount > 64)
                return null;
            AIActor match = null;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                Transform child = root.transform.GetChild(i);
                if (child.name != partName)
                    continue;
                AIActor actor = child.GetComponent<AIActor>();
                if (actor == null || child.GetComponent<BossStatueController>() == null)
                    return null;
                if (match != null)
                    return null;
                match = actor;
            }
            return match;
        }

        private static bool IsAdvancedDragunActor(AIActor actor)
        {
            if (actor == null)
                return false;
            DraGunController dragun = actor.GetComponent<DraGunController>();
            return dragun != null && dragun.isAdvanced;
        }

        /// <summary>
        /// Example: wire id 42 gives OrbitalItemResourcePrefix followed by "42". The result is null
        /// when there is no wire map or the item has no wire id.
        /// </summary>
        internal static string OrbitalItemResourceIdentity(int itemId)
        {
            int wireId = Instance != null && Instance.pickupWireMap != null
                ? Instance.pickupWireMap.ToWirePickupId(itemId, false) : -1;
            return wireId >= 0 ? OrbitalItemResourcePrefix + wireId : null;
        }

        /// <summary>
        /// The advanced dragun check comes first, so it wins even when the actor has a GUID. The
        /// statue form is used only for a GUID-less actor that is the unique matching part of its
        /// parent.
        /// </summary>
        private static string EnemyResourceIdentity(AIActor actor)
        {
            if (actor == null)
                return null;
            if (IsAdvancedDragunActor(actor))
                return AdvancedDragunResourcePrefix;
            if (!string.IsNullOrEmpty(actor.EnemyGuid))
                return actor.EnemyGuid;
            Transform parent = actor.transform.parent;
            if (parent == null || FindStatueResourcePart(parent.gameObject, actor.name) != actor)
                return null;
            return StatueResourcePrefix + actor.name;
        }

        /// <summary>
        /// Turns an identity from EnemyResourceIdentity or OrbitalItemResourceIdentity back into a
        /// prefab, and may load through EnemyDatabase.
        /// </summary>
        private static AIActor ResolveEnemyResourcePrefab(string identity)
        {
            if (string.IsNullOrEmpty(identity))
                return null;
            AIActor prefab;
            if (!identity.StartsWith(StatueResourcePrefix, StringComparison.Ordinal))
            {
                if (identity == AdvancedDragunResourcePrefix)
                    return ResolveAdvancedDragunPrefab();
                if (identity.StartsWith(OrbitalItemResourcePrefix, StringComparison.Ordinal))
                    return ResolveOrbitalItemPrefab(identity.Substring(
                        OrbitalItemResourcePrefix.Length));
                if (enemyPrefabsByGuid.TryGetValue(identity, out prefab))
                {
                    // A cached prefab that Unity has destroyed compares equal to null, so its
                    // entry is removed and the prefab is loaded again.
                    if (prefab != null)
                        return prefab;
                    enemyPrefabsByGuid.Remove(identity);
                }
                prefab = EnemyDatabase.GetOrLoadByGuid(identity);
                if (prefab != null)
                    enemyPrefabsByGuid.Add(identity, prefab);
                return prefab;
            }
            string partName = identity.Substring(StatueResourcePrefix.Length);
            if (!IsStatuePartName(partName))
                return null;
            // Statue parts live inside the statues dummy, so that dummy is resolved by its GUID
            // and its realPrefab is searched.
            AIActorDummy dummy = ResolveEnemyResourcePrefab(StatueDatabaseGuid) as AIActorDummy;
            return dummy == null ? null : FindStatueResourcePart(dummy.realPrefab, partName);
        }

        /// <summary>
        /// Like ResolveEnemyResourcePrefab, but it never loads anything. It uses only the
        /// already-resolved advanced dragun, the cache, or an EnemyDatabase entry's loadedPrefab,
        /// and always returns null for orbitals.
        /// </summary>
        private static AIActor FindLoadedEnemyRoomClearPrefab(string identity)
        {
            if (identity == AdvancedDragunResourcePrefix)
                return advancedDragunPrefabResolved;
            if (identity.StartsWith(OrbitalItemResourcePrefix, StringComparison.Ordinal))
                return null;
            if (identity.StartsWith(StatueResourcePrefix, StringComparison.Ordinal))
            {
                AIActorDummy dummy = FindLoadedEnemyRoomClearPrefab(StatueDatabaseGuid)
                    as AIActorDummy;
                return dummy == null ? null : FindStatueResourcePart(
                    dummy.realPrefab, identity.Substring(StatueResourcePrefix.Length));
            }
            AIActor prefab;
            if (enemyPrefabsByGuid.TryGetValue(identity, out prefab) && prefab != null)
                return prefab;
            EnemyDatabaseEntry entry = EnemyDatabase.HasInstance
                ? EnemyDatabase.GetEntry(identity) : null;
            prefab = entry == null ? null : entry.loadedPrefab as AIActor;
            if (prefab != null)
                enemyPrefabsByGuid[identity] = prefab;
            return prefab;
        }

        /// <summary>
        /// Prefers an AIActor on the prefab root, then searches its children, including inactive
        /// ones.
        /// </summary>
        private static AIActor FindEnemyDummyRealBody(AIActorDummy dummy)
        {
            GameObject realPrefab = dummy.realPrefab;
            if (realPrefab == null)
                return null;
            AIActor real = realPrefab.GetComponent<AIActor>();
            return real != null ? real : realPrefab.GetComponentInChildren<AIActor>(true);
        }

        /// <summary>
        /// Caches the first success. It first looks through live non-advanced DraGunControllers,
        /// then through every EnemyDatabase entry, where an exception from a single entry is
        /// swallowed. The attempt counter grows only on uncached calls, and only the first three
        /// misses are logged.
        /// </summary>
        private static AIActor ResolveAdvancedDragunPrefab()
        {
            if (advancedDragunPrefabResolved != null)
                return advancedDragunPrefabResolved;
            advancedDragunResolveAttempts++;
            try
            {
                DraGunController[] liveDragons = UnityEngine.Object.FindObjectsOfType<DraGunController>();
                foreach (DraGunController dragon in liveDragons)
                {
                    if (dragon == null || dragon.isAdvanced || dragon.AdvancedDraGunPrefab == null)
                        continue;
                    advancedDragunPrefabResolved = dragon.AdvancedDraGunPrefab;
                    LogAdvancedDragunResolve("advanced dragun prefab resolved from live body "
                        + dragon.gameObject.name + " (attempt " + advancedDragunResolveAttempts + ")");
                    return advancedDragunPrefabResolved;
                }

                if (EnemyDatabase.HasInstance)
                {
                    List<EnemyDatabaseEntry> entries =
                        ((AssetBundleDatabase<AIActor, EnemyDatabaseEntry>)EnemyDatabase.Instance).Entries;
                    for (int i = 0; entries != null && i < entries.Count; i++)
                    {
                        AIActor prefab = null;
                        try { prefab = entries[i] == null ? null : entries[i].GetPrefab<AIActor>(); }
                        catch { prefab = null; }
                        if (prefab == null)
                            continue;
                        DraGunController dragon = prefab.GetComponent<DraGunController>();
                        if (dragon == null || dragon.isAdvanced || dragon.AdvancedDraGunPrefab == null)
                            continue;
                        advancedDragunPrefabResolved = dragon.AdvancedDraGunPrefab;
                        LogAdvancedDragunResolve("advanced dragun prefab resolved from EnemyDatabase entry "
                            + entries[i].name + " (attempt " + advancedDragunResolveAttempts + ")");
                        return advancedDragunPrefabResolved;
                    }
                }
            }
            catch (Exception ex)
            {
                LogAdvancedDragunResolve("advanced dragun prefab resolve failed: " + ex.Message);
            }

            advancedDragunResolveMisses++;
            if (advancedDragunResolveMisses <= 3)
                LogAdvancedDragunResolve("advanced dragun prefab unresolved (attempt "
                    + advancedDragunResolveAttempts + " misses " + advancedDragunResolveMisses + ")");
            return null;
        }

        private static void LogAdvancedDragunResolve(string message)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
                return;
            plugin.LogBoth(message);
        }

        /// <summary>
        /// On the host, once an advanced dragun exists, every other tracked non-advanced dragun id
        /// is added to silentRetiredEnemyIds. Ids already in the set are skipped, so counts are not
        /// inflated on repeat calls.
        /// </summary>
        private void MarkReplacedDragunBodiesSilentRetired(AIActor advanced)
        {
            if (advanced == null || IsClient)
                return;

            int marked = 0;
            foreach (KeyValuePair<int, EnemyState> entry in enemyStates)
            {
                AIActor actor = entry.Value.actor;
                if (actor == null || actor == advanced)
                    continue;
                DraGunController dragon = actor.GetComponent<DraGunController>();
                if (dragon == null || dragon.isAdvanced)
                    continue;
                if (silentRetiredEnemyIds.Contains(entry.Key))
                    continue;

                silentRetiredEnemyIds.Add(entry.Key);
                replacedDragunBodiesSilenced++;
                marked++;
            }

            if (marked > 0)
                LogBoth("BP93-GOLD: replaced dragun body marked silent retire ids=" + marked
                    + " (total " + replacedDragunBodiesSilenced + ")");
        }

        /// <summary>
        /// Reverses OrbitalItemResourceIdentity. It maps the wire id back to a local pickup id,
        /// then returns an AIActor from that orbital item's prefab root or its children.
        /// </summary>
        private static AIActor ResolveOrbitalItemPrefab(string itemText)
        {
            int wireId;
            if (!int.TryParse(itemText, out wireId) || Instance == null
                || Instance.pickupWireMap == null)
                return null;
            int localId = Instance.pickupWireMap.FromWirePickupId(wireId, false);
            if (localId < 0)
                return null;
            PlayerOrbitalItem item = PickupObjectDatabase.GetById(localId) as PlayerOrbitalItem;
            if (item == null || item.OrbitalPrefab == null)
                return null;
            GameObject root = item.OrbitalPrefab.gameObject;
            AIActor actor = root.GetComponent<AIActor>();
            return actor != null ? actor : root.GetComponentInChildren<AIActor>(true);
        }

        /// <summary>
        /// Nothing is patched when AuthoredAudioNativePost is missing. Only the first hook's result
        /// is stored. Prefix hooks pass true and transpiler hooks pass false.
        /// </summary>
        private void InstallEnemyScriptAudio(Harmony harmony)
        {
            if (AuthoredAudioNativePost == null)
                return;
            enemyScriptAudioHookInstalled = PatchEnemyScriptAudio(harmony,
                "EnemyScriptAudioPrefix", true, delegate { return AuthoredAudioNativePost; });
            PatchEnemyScriptAudio(harmony, "EnemyScriptAudioZeldaPrefix", true,
                delegate { return AccessTools.Method(typeof(ZeldaChargeBehavior), "BeginState"); });
            PatchEnemyScriptAudio(harmony, "EnemyDashAudioTranspiler", false,
                delegate { return AccessTools.Method(typeof(DashBehavior), "BeginState"); });
            PatchEnemyScriptAudio(harmony, "CharmEffectAudioTranspiler", false,
                delegate { return AccessTools.Method(typeof(GameActorCharmEffect), "OnEffectApplied",
                    new[] { typeof(GameActor), typeof(RuntimeGameActorEffectData), typeof(float) }); });
            PatchEnemyScriptAudio(harmony, "FreezeDeathAudioTranspiler", false,
                delegate { return AccessTools.Method(AccessTools.Inner(
                    typeof(GameActorFreezeEffect), "<OnEffectApplied>c__AnonStorey0"), "<>m__1"); });
        }

        /// <summary>
        /// Each call to AuthoredAudioNativePost is replaced by pushing this.m_aiActor and the
        /// constant 3, then calling PostAuthoredAudio. The audio arguments already on the stack
        /// stay below these two values.
        /// </summary>
        public static IEnumerable<CodeInstruction> EnemyDashAudioTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.opcode == OpCodes.Call && Equals(instruction.operand,
                        AuthoredAudioNativePost))
                {
                    CodeInstruction source = new CodeInstruction(OpCodes.Ldarg_0);
                    // The labels and blocks move to the first inserted instruction, so branches
                    // that targeted the replaced call land at the start of the new sequence.
                    source.labels.AddRange(instruction.labels);
                    source.blocks.AddRange(instruction.blocks);
                    yield return source;
                    yield return new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(
                        typeof(BehaviorBase), "m_aiActor"));
                    yield return new CodeInstruction(OpCodes.Ldc_I4_3);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                        typeof(EtgMultiplayerPlugin), "PostAuthoredAudio"));
                }
                else
                    yield return instruction;
            }
        }

        /// <summary>
        /// Each instruction is copied. Before a call to AuthoredAudioNativePost, the GameActor
        /// argument (ldarg.1) and the constant 3 are inserted, and the copied call is redirected to
        /// PostAuthoredAudio.
        /// </summary>
        public static IEnumerable<CodeInstruction> CharmEffectAudioTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            foreach (CodeInstruction stock in original)
            {
                CodeInstruction instruction = new CodeInstruction(stock);
                if (instruction.opcode == OpCodes.Call
                    && Equals(instruction.operand, AuthoredAudioNativePost))
                {
                    CodeInstruction source = new CodeInstruction(OpCodes.Ldarg_1);
                    // The labels move to the inserted load and are cleared from the call, so a
                    // jump runs the added pushes before the call.
                    source.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return source;
                    yield return new CodeInstruction(OpCodes.Ldc_I4_3);
                    instruction.operand = AccessTools.Method(
                        typeof(EtgMultiplayerPlugin), "PostAuthoredAudio");
                }
                yield return instruction;
            }
        }
    }
}
