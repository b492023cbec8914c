/*
 * Replays a remote player's gun effects on this client and routes the local player's
 * wolf-companion hits through the session. Remote visuals keep per-slot state in three
 * dictionaries: leases that track spawned gun VFX and their muzzle and reload anchors,
 * reload-scene entries, and life-orb state that shows, bursts and retires an overhead effect from
 * pose samples. A Harmony prefix, transpiler and finalizer wrap the wolf attack's
 * EndContinuousUpdate: the prefix opens a scope, the rewritten damage and effect calls hold hits
 * in it, and the finalizer sends the held packets once the original method ends. Envelope buffer
 * borrowing and corpse-grace bookkeeping sit alongside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Drops one entry from the slot's list and releases its holder. Pooled holders go back
        /// through DespawnGunVfx and others are destroyed. Errors are swallowed, and the retired
        /// counter still rises when the holder existed, even if releasing it threw.
        /// </summary>
        private void RetireRemoteReloadSceneEntry(int slot, RemoteReloadSceneEntry entry)
        {
            if (entry == null) return;
            List<RemoteReloadSceneEntry> bag;
            if (remoteReloadScenes.TryGetValue(slot, out bag) && bag != null) bag.Remove(entry);
            if (entry.holder != null)
            {
                try
                {
                    if (entry.pooled) DespawnGunVfx(entry.holder);
                    else UnityEngine.Object.Destroy(entry.holder);
                }
                catch (Exception) { }
                reloadSceneRetired++;
            }
            entry.holder = null;
        }
        /// <summary>
        /// Returns the first placed entry in list order that has a live holder and matching shield
        /// flag. A gunId of 0 matches any gun, so with two placed non-shield entries for guns 7 and
        /// 9, asking for gun 0 returns the gun 7 entry.
        /// </summary>
        private RemoteReloadSceneEntry FindRemoteReloadScenePlaced(int slot, int gunId, bool shield)
        {
            List<RemoteReloadSceneEntry> bag;
            if (!remoteReloadScenes.TryGetValue(slot, out bag) || bag == null) return null;
            for (int i = 0; i < bag.Count; i++)
            {
                RemoteReloadSceneEntry e = bag[i];
                if (e == null || !e.placed || e.holder == null) continue;
                if (shield != e.shield) continue;
                if (gunId == 0 || e.gunId == gunId) return e;
            }
            return null;
        }
        /// <summary>
        /// Retires only the entries that are not placed, keeping placed ones for
        /// FindRemoteReloadScenePlaced.
        /// </summary>
        private void RetireRemoteReloadSceneTransient(int slot)
        {
            List<RemoteReloadSceneEntry> bag;
            if (!remoteReloadScenes.TryGetValue(slot, out bag) || bag == null) return;
            // Walks backwards because RetireRemoteReloadSceneEntry removes the entry from this
            // same list.
            for (int i = bag.Count - 1; i >= 0; i--)
            {
                RemoteReloadSceneEntry e = bag[i];
                if (e == null || e.placed) continue;
                RetireRemoteReloadSceneEntry(slot, e);
            }
        }
        private void LogReloadScene(string side, int slot, int gunId, string kind, string anchor,
            GameObject prefab)
        {
            // The counter keeps rising past the cap, so after 512 calls nothing more is logged for
            // the life of the process.
            if (Interlocked.Increment(ref reloadSceneLogs) > 512) return;
            LogBoth("RELOADSCENE side=" + side
                + " utcTicks=" + DateTime.UtcNow.Ticks
                + " t=" + Time.unscaledTime.ToString("F3", CultureInfo.InvariantCulture)
                + " slot=" + slot
                + " case=" + ReloadSceneCaseFor(gunId)
                + " gun=" + gunId
                + " kind=" + kind
                + " anchor=" + anchor
                + " prefab=" + (prefab != null ? prefab.name : "<none>"));
        }

        /// <summary>
        /// Resolves the peer's current remote gun id to its native Gun. Any failure during lookup
        /// yields null rather than an exception.
        /// </summary>
        private Gun GunTemplateFor(Peer peer)
        {
            if (peer == null) return null;
            try
            {
                GunVisualResource r = ResolveGunVisual(peer.remoteGunId);
                return r != null ? r.nativeGun : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds or reuses one child transform under the lease's object that copies the template's
        /// muzzle offset, falling back to the barrel offset. Mirroring negates local y, so a source
        /// at (0.5, 0.25, 0) becomes (0.5, -0.25, 0).
        /// </summary>
        private Transform RemoteGunVfxMuzzleAnchor(RemoteGunVfxLease lease, Gun template,
            bool mirrored)
        {
            Transform source = template.muzzleOffset != null ? template.muzzleOffset : template.barrelOffset;
            if (source == null) return null;
            Transform anchor = lease.muzzleAnchor;
            if (anchor == null)
            {
                GameObject go = new GameObject("EtgmRemoteGunMuzzle");
                anchor = go.transform;
                anchor.parent = lease.go.transform;
                lease.muzzleAnchor = anchor;
            }
            Vector3 position = source.localPosition;
            if (mirrored) position.y = -position.y;
            anchor.localPosition = position;
            anchor.localRotation = source.localRotation;
            anchor.localScale = source.localScale;
            return anchor;
        }

        /// <summary>
        /// Same pattern as the muzzle anchor, but scale is forced to one instead of copied from the
        /// template.
        /// </summary>
        private Transform RemoteGunVfxReloadAnchor(RemoteGunVfxLease lease,
            Transform templateAnchor, bool mirrored)
        {
            Transform anchor = lease.reloadAnchor;
            if (anchor == null)
            {
                GameObject go = new GameObject("EtgmRemoteGunReload");
                anchor = go.transform;
                anchor.parent = lease.go.transform;
                lease.reloadAnchor = anchor;
            }
            Vector3 position = templateAnchor.localPosition;
            if (mirrored) position.y = -position.y;
            anchor.localPosition = position;
            anchor.localRotation = templateAnchor.localRotation;
            anchor.localScale = Vector3.one;
            return anchor;
        }

        /// <summary>
        /// Returns the slot's lease if it still points at the same GameObject. A lease for a
        /// different object is retired first and then overwritten below.
        /// </summary>
        private RemoteGunVfxLease RemoteGunVfxLeaseFor(int slot, GameObject go)
        {
            RemoteGunVfxLease lease;
            if (remoteGunVfxLeases.TryGetValue(slot, out lease) && lease != null)
            {
                if (object.ReferenceEquals(lease.go, go)) return lease;
                RetireGunVfxLease(lease);
            }
            // Once 128 leases exist, every lease is retired and the table emptied before adding
            // the new one. Non-negative keys also lose their transient reload scenes.
            if (remoteGunVfxLeases.Count >= 128)
            {
                foreach (KeyValuePair<int, RemoteGunVfxLease> stale in remoteGunVfxLeases)
                {
                    if (stale.Key >= 0) RetireRemoteReloadSceneTransient(stale.Key);
                    RetireGunVfxLease(stale.Value);
                }
                remoteGunVfxLeases.Clear();
            }
            lease = new RemoteGunVfxLease { go = go };
            remoteGunVfxLeases[slot] = lease;
            return lease;
        }

        /// <summary>
        /// Negative slots skip the per-slot child, reload-scene and life-orb cleanup but still drop
        /// any lease stored under that key.
        /// </summary>
        private void RetireRemoteGunVfx(int slot)
        {
            if (slot >= 0)
            {
                RetireRemoteGunChildPresentation(slot);
                RetireRemoteReloadSceneTransient(slot);
                RetireRemoteLifeOrb(slot);
            }
            RemoteGunVfxLease lease;
            if (!remoteGunVfxLeases.TryGetValue(slot, out lease)) return;
            remoteGunVfxLeases.Remove(slot);
            RetireGunVfxLease(lease);
        }

        /// <summary>
        /// Unregisters each spawned instance from the owner map and despawns only those still
        /// active in the hierarchy. Anchor references are dropped, but the anchor objects remain
        /// children of the old GameObject.
        /// </summary>
        private void RetireGunVfxLease(RemoteGunVfxLease lease)
        {
            if (lease == null) return;
            for (int i = lease.spawned.Count - 1; i >= 0; i--)
            {
                GameObject instance = lease.spawned[i];
                lease.spawned.RemoveAt(i);
                remoteGunVfxOwners.Remove(instance);
                if (instance != null && instance.activeInHierarchy) DespawnGunVfx(instance);
            }
            lease.spawned.Clear();
            lease.muzzleAnchor = null;
            lease.reloadAnchor = null;
            lease.go = null;
        }

        private void DespawnGunVfx(GameObject instance)
        {
            if (instance == null) return;
            try
            {
                // Moving the instance under the spawn manager's VFX root first keeps it from
                // staying parented to the remote visual after it returns to the pool.
                if (SpawnManager.Instance != null) instance.transform.parent = SpawnManager.Instance.VFX;
                SpawnManager.Despawn(instance);
                // Counts only when Despawn returned without throwing.
                gunVfxRetired++;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Every failure is counted, but only the first 12 are logged.
        /// </summary>
        private void LogGunVfxFailure(string where, Exception error)
        {
            gunVfxDropped++;
            if (++gunVfxLogs > 12) return;
            LogBoth("gun vfx " + where + " failed: " + (error != null ? error.Message : "unknown"));
        }

        /// <summary>
        /// The life-orb behaviour is read as a component on the native gun template, so a gun
        /// without that component gives null.
        /// </summary>
        private LifeOrbGunModifier LifeOrbTemplateFor(Peer peer)
        {
            Gun template = GunTemplateFor(peer);
            if (template == null) return null;
            try { return template.GetComponent<LifeOrbGunModifier>(); }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Creates state on first use per slot. When more than three states already exist and the
        /// slot is new, all of them are retired and removed first. For example, with slots 0 to 3
        /// present, asking for slot 5 clears those four and leaves only slot 5.
        /// </summary>
        private RemoteLifeOrbState LifeOrbStateFor(int slot)
        {
            RemoteLifeOrbState state;
            if (remoteLifeOrbStates.TryGetValue(slot, out state) && state != null) return state;
            if (remoteLifeOrbStates.Count > 3)
            {
                List<int> stale = new List<int>(remoteLifeOrbStates.Keys);
                for (int i = 0; i < stale.Count; i++)
                {
                    RemoteLifeOrbState old;
                    if (!remoteLifeOrbStates.TryGetValue(stale[i], out old)) continue;
                    RetireLifeOrbState(old);
                    remoteLifeOrbStates.Remove(stale[i]);
                }
            }
            state = new RemoteLifeOrbState();
            remoteLifeOrbStates[slot] = state;
            return state;
        }
        /// <summary>
        /// Runs per pose sample and only for gun id 595 with a live visual and body. Bit 64 of the
        /// gun state decides whether the overhead orb should be visible.
        /// </summary>
        private void ReplayRemoteLifeOrb(int slot, Peer peer, RemoteGunVisual visual)
        {
            if (peer == null || peer.remoteGunId != 595
                || visual.go == null || visual.body == null) return;
            RemoteLifeOrbState state = LifeOrbStateFor(slot);
            bool wanted = (peer.remoteGunState & 64) != 0;
            // A release needs phase other than 1, operation flag 4 clear, flag 128 set and a pose
            // sequence. The last-release check makes each pose sequence trigger at most one burst:
            // seq 10 releases once, a repeat of seq 10 is skipped, and seq 11 releases again.
            bool release = peer.remotePhase != 1
                && (peer.remoteOperationFlags & 4) == 0
                && (peer.remoteOperationFlags & 128) != 0
                && peer.poseGate.Watermark.HasPoseSeq
                && (!peer.hasLifeOrbReleasePose
                    || peer.lastLifeOrbReleasePose != peer.poseGate.Watermark.PoseSeq);
            state.samples++;
            lifeOrbSamples++;
            // The release runs before the visibility check and removes the overhead. If bit 64 is
            // still set, the orb is shown again in this same call.
            if (release)
            {
                peer.hasLifeOrbReleasePose = true;
                peer.lastLifeOrbReleasePose = peer.poseGate.Watermark.PoseSeq;
                ReleaseRemoteLifeOrb(slot, peer, visual, state);
            }
            if (wanted && state.overhead == null) ShowRemoteLifeOrb(slot, peer, visual, state);
            else if (!wanted && state.overhead != null)
            {
                RetireLifeOrbOverhead(state);
                LogLifeOrb("retire", slot, state);
            }
            state.level = wanted;
        }
        /// <summary>
        /// Spawns the overhead VFX from the template, places its centre one unit above the body
        /// sprite's world centre, and parents it to the body. Every bail-out counts a miss both on
        /// the slot and globally.
        /// </summary>
        private void ShowRemoteLifeOrb(int slot, Peer peer, RemoteGunVisual visual, RemoteLifeOrbState state)
        {
            LifeOrbGunModifier template = LifeOrbTemplateFor(peer);
            if (template == null || template.OverheadVFX == null)
            {
                state.missed++;
                lifeOrbMissed++;
                // The missing-template message is logged once per process, not per slot.
                if (!lifeOrbTemplateMissingLogged)
                {
                    lifeOrbTemplateMissingLogged = true;
                    LogBoth("lifeorb template unavailable: gun=" + peer.remoteGunId
                        + " modifier=" + (template != null)
                        + " (template prefab/modifier not resolved on this process)");
                }
                return;
            }
            tk2dBaseSprite body = BodySpriteFor(slot, visual.body);
            if (body == null)
            {
                state.missed++;
                lifeOrbMissed++;
                return;
            }
            GameObject instance = null;
            try
            {
                instance = SpawnManager.SpawnVFX(template.OverheadVFX, false);
                if (instance == null)
                {
                    state.missed++;
                    lifeOrbMissed++;
                    return;
                }
                tk2dBaseSprite sprite = instance.GetComponent<tk2dBaseSprite>();
                Vector3 point = Vector2Extensions.ToVector3ZUp(body.WorldCenter, 0f)
                    + Vector3.up;
                if (sprite != null) sprite.PlaceAtPositionByAnchor(
                    point, tk2dBaseSprite.Anchor.MiddleCenter);
                else instance.transform.position = point;
                // Parenting happens after world placement, so the sprite keeps the position
                // computed above relative to the body.
                instance.transform.parent = visual.body.transform;
                if (sprite != null) sprite.HeightOffGround = 0.2f;
                // Attaching the renderer to the body sprite ties the orb's drawing to the body.
                // RetireLifeOrbOverhead detaches it before despawning.
                if (sprite != null) body.AttachRenderer(sprite);
                // Snaps the local position with QuantizeFloor using a 0.0625 step after parenting.
                instance.transform.localPosition = instance.transform.localPosition
                    .QuantizeFloor(0.0625f);
                state.overhead = instance;
                state.overheadSprite = sprite;
                state.shown++;
                lifeOrbShown++;
                LogLifeOrb("show", slot, state);
            }
            catch (Exception error)
            {
                // Partly set-up instances are despawned so a failure leaves no orphan VFX under
                // the body.
                if (instance != null) DespawnLifeOrbVfx(instance);
                state.missed++;
                lifeOrbMissed++;
                if (Interlocked.Increment(ref lifeOrbLogs) <= 20)
                    LogBoth("lifeorb show failed: " + (error != null ? error.Message : "unknown"));
            }
        }
        /// <summary>
        /// Fires the template's burst effect at the barrel anchor's world position when one exists.
        /// The burst instance is not tracked afterwards. Whether or not the burst spawned, the
        /// overhead is retired and the release is logged.
        /// </summary>
        private void ReleaseRemoteLifeOrb(int slot, Peer peer, RemoteGunVisual visual, RemoteLifeOrbState state)
        {
            LifeOrbGunModifier template = LifeOrbTemplateFor(peer);
            if (template != null && template.OnBurstGunVFX != null)
            {
                Gun gun = GunTemplateFor(peer);
                Transform anchor = RemoteLifeOrbBarrelAnchor(state, visual, gun);
                if (anchor == null)
                {
                    state.missed++; lifeOrbMissed++;
                }
                else
                {
                    try
                    {
                        SpawnManager.SpawnVFX(template.OnBurstGunVFX, anchor.position,
                            Quaternion.identity);
                        state.released++;
                        lifeOrbReleased++;
                    }
                    catch (Exception error)
                    {
                        state.missed++; lifeOrbMissed++;
                        if (Interlocked.Increment(ref lifeOrbLogs) <= 20)
                            LogBoth("lifeorb burst failed: " + (error != null ? error.Message : "unknown"));
                    }
                }
            }
            RetireLifeOrbOverhead(state);
            LogLifeOrb("release", slot, state);
        }
        /// <summary>
        /// Uses the barrel offset only, not the muzzle offset. The anchor is rebuilt when it is
        /// missing or has lost its parent, then re-posed on every call with y negated when
        /// mirrored.
        /// </summary>
        private Transform RemoteLifeOrbBarrelAnchor(RemoteLifeOrbState state, RemoteGunVisual visual, Gun template)
        {
            if (state == null || visual.go == null || template == null
                || template.barrelOffset == null) return null;
            try
            {
                Transform anchor = state.barrelAnchor;
                if (anchor == null || anchor.parent == null)
                {
                    GameObject go = new GameObject("EtgmRemoteGunBarrel");
                    anchor = go.transform;
                    anchor.parent = visual.go.transform;
                    state.barrelAnchor = anchor;
                }
                Vector3 position = template.barrelOffset.localPosition;
                if (visual.mirrored) position.y = -position.y;
                anchor.localPosition = position;
                anchor.localRotation = template.barrelOffset.localRotation;
                anchor.localScale = template.barrelOffset.localScale;
                return anchor;
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Removes the slot's state and clears it. Its counters are discarded along with it.
        /// </summary>
        private void RetireRemoteLifeOrb(int slot)
        {
            RemoteLifeOrbState state;
            if (!remoteLifeOrbStates.TryGetValue(slot, out state)) return;
            remoteLifeOrbStates.Remove(slot);
            RetireLifeOrbState(state);
        }
        /// <summary>
        /// Drops only the barrel-anchor reference, leaving the anchor object under the visual, and
        /// resets the level flag.
        /// </summary>
        private void RetireLifeOrbState(RemoteLifeOrbState state)
        {
            if (state == null) return;
            RetireLifeOrbOverhead(state);
            state.barrelAnchor = null;
            state.level = false;
        }
        /// <summary>
        /// Detaches the sprite from the renderer it was attached to before despawning. Detach
        /// errors are ignored so the despawn still happens.
        /// </summary>
        private void RetireLifeOrbOverhead(RemoteLifeOrbState state)
        {
            if (state == null) return;
            if (state.overhead != null)
            {
                try
                {
                    tk2dBaseSprite sprite = state.overheadSprite;
                    if (sprite != null && sprite.attachParent != null)
                        sprite.attachParent.DetachRenderer(sprite);
                }
                catch (Exception) { }
                DespawnLifeOrbVfx(state.overhead);
                state.retired++; lifeOrbRetired++;
            }
            state.overhead = null;
            state.overheadSprite = null;
        }
        /// <summary>
        /// Unlike DespawnGunVfx, this falls back to Destroy when Despawn returns false or throws.
        /// </summary>
        private void DespawnLifeOrbVfx(GameObject instance)
        {
            if (instance == null) return;
            try
            {
                if (SpawnManager.Instance != null) instance.transform.parent = SpawnManager.Instance.VFX;
                if (!SpawnManager.Despawn(instance)) UnityEngine.Object.Destroy(instance);
            }
            catch (Exception) { try { UnityEngine.Object.Destroy(instance); } catch (Exception) { } }
        }
        /// <summary>
        /// Shares lifeOrbLogs with the show and burst failure messages. Those stop at 20 and these
        /// at 40, so heavy traffic through either kind silences the other sooner.
        /// </summary>
        private void LogLifeOrb(string what, int slot, RemoteLifeOrbState state)
        {
            if (Interlocked.Increment(ref lifeOrbLogs) > 40) return;
            LogBoth("lifeorb slot=" + slot + " level=" + (state != null && state.level ? 1 : 0)
                + " show=" + (state != null ? state.shown : 0L)
                + " release=" + (state != null ? state.released : 0L)
                + " retire=" + (state != null ? state.retired : 0L)
                + " miss=" + (state != null ? state.missed : 0L)
                + " sample=" + (state != null ? state.samples : 0L)
                + " what=" + what);
        }
        /// <summary>
        /// Returns a fragment with a leading space, meant to be appended to a longer status line,
        /// using the process-wide counters and the current state count.
        /// </summary>
        private string DescribeLifeOrb()
        {
            return " lifeorb=show" + lifeOrbShown + ":rel" + lifeOrbReleased
                + ":ret" + lifeOrbRetired + ":miss" + lifeOrbMissed + ":smp"
                + lifeOrbSamples + ":st" + remoteLifeOrbStates.Count;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original method throws, so a scope opened by the
        /// prefix is always closed.
        /// </summary>
        private void InstallWolfHitHooks(HarmonyLib.Harmony harmony)
        {
            harmony.Patch(HarmonyLib.AccessTools.Method(
                    typeof(WolfCompanionAttackBehavior), "EndContinuousUpdate"),
                prefix: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "WolfHitPrefix"),
                transpiler: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "WolfHitTranspiler"),
                finalizer: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "WolfHitFinalizer"));
        }

        /// <summary>
        /// Opens a scope only on a client in a started session that is neither settling nor
        /// checkpoint-blocked, and only for a wolf owned by the local primary player. Scopes chain
        /// through previous so nested calls restore the outer one. When any check fails, __state
        /// stays null and the finalizer does nothing.
        /// </summary>
        private static void WolfHitPrefix(AIActor ___m_aiActor, ref object __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted
                || plugin.settlementPending
                || plugin.settlementFinalized || plugin.CheckpointLocalBlocked
                || ___m_aiActor.CompanionOwner == null
                || ___m_aiActor.CompanionOwner != GameManager.Instance.PrimaryPlayer) return;
            WolfHitScope scope = new WolfHitScope { actor = ___m_aiActor,
                previous = plugin.wolfHitScope };
            plugin.wolfHitScope = scope;
            __state = scope;
        }

        /// <summary>
        /// Replaces each call to HealthHaver.ApplyDamage and GameActor.ApplyEffect with a call to a
        /// static wrapper. The original instance and arguments stay on the stack, and ldarg.0 plus
        /// ldfld m_aiActor push the wolf as one extra last argument, so each wrapper's parameters
        /// must match the original call plus a trailing AIActor.
        /// </summary>
        private static IEnumerable<CodeInstruction> WolfHitTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            System.Reflection.MethodInfo damage = HarmonyLib.AccessTools.Method(
                typeof(HealthHaver), "ApplyDamage");
            System.Reflection.MethodInfo effect = HarmonyLib.AccessTools.Method(
                typeof(GameActor), "ApplyEffect");
            foreach (CodeInstruction instruction in instructions)
            {
                bool damageCall = instruction.Calls(damage);
                if (!damageCall && !instruction.Calls(effect)) { yield return instruction; continue; }
                // Labels and exception blocks move to the new first instruction so branches that
                // targeted the dropped call still land on its replacement.
                CodeInstruction source = new CodeInstruction(OpCodes.Ldarg_0);
                source.labels.AddRange(instruction.labels);
                source.blocks.AddRange(instruction.blocks);
                yield return source;
                yield return new CodeInstruction(OpCodes.Ldfld,
                    HarmonyLib.AccessTools.Field(typeof(BehaviorBase), "m_aiActor"));
                yield return new CodeInstruction(OpCodes.Call,
                    HarmonyLib.AccessTools.Method(typeof(EtgMultiplayerPlugin),
                        damageCall ? "ApplyWolfDamage" : "ApplyWolfDebuff"));
            }
        }

        /// <summary>
        /// On a client inside this wolf's scope, damage first goes through BeforeEnemyDamage with
        /// tag 48. A false result suppresses the local damage, while true lets control fall through
        /// to the branches below.
        /// </summary>
        private static void ApplyWolfDamage(HealthHaver health, float damage, Vector2 direction,
            string sourceName, CoreDamageTypes damageTypes, DamageCategory damageCategory,
            bool ignoreInvulnerabilityFrames, PixelCollider hitPixelCollider,
            bool ignoreDamageCaps, AIActor wolf)
        {
            EtgMultiplayerPlugin plugin = Instance;
            object handle = null;
            if (plugin != null && plugin.IsClient && plugin.wolfHitScope != null
                && object.ReferenceEquals(plugin.wolfHitScope.actor, wolf)
                && wolf.CompanionOwner != null
                && wolf.CompanionOwner == GameManager.Instance.PrimaryPlayer)
            {
                if (!plugin.BeforeEnemyDamage(health, damage, direction, sourceName,
                    damageTypes, damageCategory, ignoreInvulnerabilityFrames,
                    hitPixelCollider, ignoreDamageCaps,
                    48, ref handle, 0f, null, false)) return;
            }
            if (plugin != null && plugin.hosting && plugin.sessionStarted
                && wolf.CompanionOwner != null
                && wolf.CompanionOwner == GameManager.Instance.PrimaryPlayer)
            {
                // On the host, attribution is forced to slot 0 for this call. The finally block
                // restores the previous value even if ApplyDamage throws.
                int saved = plugin.applyingEffectAttributionSlot;
                plugin.applyingEffectAttributionSlot = 0;
                try { health.ApplyDamage(damage, direction, sourceName, damageTypes,
                    damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider,
                    ignoreDamageCaps); }
                finally { plugin.applyingEffectAttributionSlot = saved; }
                return;
            }
            health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory,
                ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps);
        }

        /// <summary>
        /// The effect is dropped entirely when a locally owned wolf applies it on a client outside
        /// any scope.
        /// </summary>
        private static void ApplyWolfDebuff(GameActor actor, GameActorEffect effect,
            float partial, Projectile sourceProjectile, AIActor wolf)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.IsClient && plugin.sessionStarted && wolf != null
                && wolf.CompanionOwner != null
                && wolf.CompanionOwner == GameManager.Instance.PrimaryPlayer
                && plugin.wolfHitScope == null) return;
            int wolfId; EnemyState wolfState;
            // Inside this wolf's scope, a target found by TryFindEnemy on this floor gets its
            // effect attached to a held hit instead of being applied locally.
            if (plugin != null && plugin.IsClient && plugin.wolfHitScope != null
                && object.ReferenceEquals(plugin.wolfHitScope.actor, wolf)
                && wolf.CompanionOwner != null
                && wolf.CompanionOwner == GameManager.Instance.PrimaryPlayer
                && plugin.TryFindEnemy(actor.healthHaver, out wolfId, out wolfState)
                && wolfState.floor == plugin.myFloor)
            {
                EtgMultiplayerPlugin.DevolverHit action = null;
                // Searching backwards picks the most recently held hit for this enemy id.
                for (int i = plugin.wolfHitScope.hits.Count - 1; i >= 0; i--)
                {
                    if (plugin.wolfHitScope.hits[i].id != wolfId) continue;
                    action = plugin.wolfHitScope.hits[i];
                    break;
                }
                // With no held hit yet, a zero-damage hit is queued with the same tag 48. It
                // counts as held only if the scope's list grew, otherwise the effect is dropped.
                if (action == null)
                {
                    int before = plugin.wolfHitScope.hits.Count;
                    plugin.QueueEnemyHit(wolfId, wolfState, 0f, Vector2.zero,
                        (CoreDamageTypes)0, (DamageCategory)0, false, null, false,
                        48, 0f);
                    if (plugin.wolfHitScope.hits.Count == before) return;
                    action = plugin.wolfHitScope.hits[before];
                }
                // Replaces any earlier effect list with a single kind-8 action targeting the
                // wolf's own enemy GUID, which the finalizer uses to rebuild the packet.
                action.effects = new List<EtgMultiplayerPlugin.FreezeHitAction>
                    { new EtgMultiplayerPlugin.FreezeHitAction { kind = 8,
                        target = new Guid(wolf.EnemyGuid) } };
                return;
            }
            actor.ApplyEffect(effect, partial, sourceProjectile);
        }

        /// <summary>
        /// Holds a hit packet only while a scope is open and byte 6 with its low two bits cleared
        /// equals 48. For example, 49 &amp; 252 gives 48 and is held, while 52 stays 52 and is not.
        /// A true result tells the caller the scope now owns the packet.
        /// </summary>
        private bool HoldWolfHit(int id, byte[] packet, PendingEnemyHit pending)
        {
            if (wolfHitScope == null
                || (packet[6] & 252) != 48) return false;
            wolfHitScope.hits.Add(new DevolverHit { id = id, packet = packet,
                pending = pending });
            return true;
        }

        /// <summary>
        /// Pops the scope back to the outer one before sending, so sends made here are not caught
        /// by this scope.
        /// </summary>
        private static void WolfHitFinalizer(object __state)
        {
            WolfHitScope scope = __state as WolfHitScope;
            if (scope == null) return;
            EtgMultiplayerPlugin plugin = Instance;
            plugin.wolfHitScope = scope.previous;
            foreach (DevolverHit action in scope.hits)
            {
                // Damage without debuff is deliberately not a companion freeze.
                if (action.effects != null)
                    action.pending.packet = plugin.WrapWorldPacket(
                        BuildFreezeHitPacket(action, 48), false);
                // Each held hit is sent to the manual peer, either as its original packet or as
                // the freeze-hit packet built above.
                plugin.SendTo(action.pending.packet, plugin.manualPeer);
            }
        }

        /// <summary>
        /// Loads the companion's enemy template by the GUID's 32-digit "N" form and returns the
        /// debuff of the first wolf attack behaviour. It returns null when the template, its
        /// speculator or such a behaviour is absent.
        /// </summary>
        private static AIActorDebuffEffect ResolveWolfDebuff(Guid companionGuid)
        {
            AIActor template = EnemyDatabase.GetOrLoadByGuid(
                companionGuid.ToString("N"));
            if (template == null || template.behaviorSpeculator == null) return null;
            foreach (AttackBehaviorBase behavior in template.behaviorSpeculator.AttackBehaviors)
            {
                WolfCompanionAttackBehavior wolf = behavior as WolfCompanionAttackBehavior;
                if (wolf != null) return wolf.EnemyDebuff;
            }
            return null;
        }

        /// <summary>
        /// A fixed membership test over inner type bytes, including the TickSlotGoopBaselineInstall
        /// constant.
        /// </summary>
        private static bool CanBorrowEnvelopeInner(byte innerType)
        {
            return innerType == 48
                || innerType == 119
                || innerType == 16
                || innerType == 49
                || innerType == 52
                || innerType == 53
                || innerType == 112
                || innerType == 116
                || innerType == 129
                || innerType == 34
                || innerType == 194
                || innerType == 135
                || innerType == 136
                || innerType == 137
                || innerType == 138
                || innerType == 254
                || innerType == 217
                || innerType == 33
                || innerType == 120
                || innerType == 123
                || innerType == 125
                || innerType == 139
                || innerType == 212
                || innerType == 209
                || innerType == 195
                || innerType == 196
                || innerType == 210
                || innerType == TickSlotGoopBaselineInstall
                || innerType == 198;
        }

        /// <summary>
        /// Keeps one cached array per length below the table size. The same array comes back for
        /// every request of that length, so a caller must finish with it before the next borrow of
        /// that length. Lengths beyond the table get a fresh array each time.
        /// </summary>
        private byte[] BorrowEnvelopeInnerBuffer(int length)
        {
            if (length < 0 || length >= envelopeBorrowBuffers.Length)
                return new byte[length];
            byte[] buffer = envelopeBorrowBuffers[length];
            if (buffer == null)
            {
                buffer = new byte[length];
                envelopeBorrowBuffers[length] = buffer;
            }
            return buffer;
        }
        /// <summary>
        /// Only a non-null entry counts as an open grace.
        /// </summary>
        private bool HasCorpseGrace(int id)
        {
            PendingCorpseGrace grace;
            return corpseGraces.TryGetValue(id, out grace) && grace != null;
        }
        /// <summary>
        /// Records a deadline 1.5 seconds of unscaled time from now. A second call for the same id
        /// replaces the earlier grace and counts as another opening.
        /// </summary>
        private void BeginCorpseGrace(int id, EnemyState state)
        {
            if (state == null) return;
            PendingCorpseGrace grace = new PendingCorpseGrace();
            grace.state = state;
            grace.deadline = Time.unscaledTime
                + 1.5f;
            corpseGraces[id] = grace;
            corpseGraceOpened++;
        }
        /// <summary>
        /// Always removes the grace. When the stored state or its actor is gone, it counts as
        /// expired and returns null, otherwise it counts as resolved.
        /// </summary>
        private EnemyState TakeCorpseGrace(int id)
        {
            PendingCorpseGrace grace;
            if (!corpseGraces.TryGetValue(id, out grace) || grace == null)
                return null;
            corpseGraces.Remove(id);
            EnemyState state = grace.state;
            if (state == null || state.actor == null)
            {
                corpseGraceExpired++;
                return null;
            }
            corpseGraceResolved++;
            return state;
        }
    }
}
