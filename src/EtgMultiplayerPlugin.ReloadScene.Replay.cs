/*
 * Replays a remote player's gun effects and the scene objects their reloads create, using sampled
 * wire state for the slot. Secondary gun samples pass through ReplayRemoteSecondaryGunVfx. It
 * gates fire and reload on wrap-around operation ids stored on a per-slot lease, then calls
 * ReplayRemoteGunFire or ReplayRemoteGunReload. Those pick a VFX pool and spawn it at an anchor
 * owned by the lease, inside a temporary gunVfxSpawnScope. ReplayRemoteReloadScene sends reload
 * flags to the spawn-on-reload, shovel-dig and placed-object paths, which deduplicate by pose
 * sequence or operation id, capture barrel snapshots and start coroutines. Placed objects are
 * inert visual copies, tracked per slot up to 32, driven each frame, and retired once the session,
 * floor, ghost or slot owner changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using HutongGames.PlayMaker;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Replays fire and reload effects of a remote peer's secondary gun from the latest
        /// secondary sample. It returns quietly when the session hasn't started, the slot has no
        /// weapon owner, or the visual or sample is missing or not present. Any exception is logged
        /// under "secondary-replay" and does not propagate.
        /// </summary>
        private void ReplayRemoteSecondaryGunVfx(int slot)
        {
            try
            {
                if (!sessionStarted) return;
                var attackingPeer = WeaponOwnerForSlot(slot);
                if (attackingPeer == null) return;
                RemoteGunVisual visual;
                if (!remoteSecondaryGunVisuals.TryGetValue(slot, out visual) ||
                    visual.go == null || visual.body == null) return;
                RemoteSecondarySample s;
                if (!remoteSecondarySamples.TryGetValue(slot, out s) || !s.present) return;
                // The bitwise complement turns any non-negative slot into a negative key, for
                // example slot 3 becomes -4.
                int vfxAttackingSlot = ~slot;
                // The secondary muzzle is keyed by the inverted slot; without a lease
                // there is nothing to replay.
                RemoteGunVfxLease lease = RemoteGunVfxLeaseFor(vfxAttackingSlot, visual.go);
                if (lease == null) return;
                // The wire angle is a 16-bit fraction of a full turn: aimAngle 16384 gives about
                // 90.0 degrees and 65535 gives 360.
                float secondaryAngle = visual.aimAngle * 360f / 65535f;
                // A TrapOwnerFamily gun id skips resolution and leaves the native gun null, so
                // fire and reload VFX below are counted as dropped.
                GunVisualResource secondaryRes = visual.gunId == TrapOwnerFamily
                    ? null : ResolveGunVisual(visual.gunId);
                Gun secondaryNativeGun = secondaryRes != null ? secondaryRes.nativeGun : null;

                // Secondary phase change invalidates the last-fire gate.
                if (s.phase != RemoteGunPhaseFire && lease.lastFireFlags != 0)
                {
                    lease.lastFireFlags = 0;
                    // Iterates backward so that RemoveAt doesn't shift entries still to be
                    // visited. Each object is unregistered from remoteGunVfxOwners, but only
                    // active ones are despawned.
                    for (int fr = lease.spawned.Count - 1; fr >= 0; fr--)
                    {
                        var go = lease.spawned[fr];
                        lease.spawned.RemoveAt(fr);
                        remoteGunVfxOwners.Remove(go);
                        if (go != null && go.activeInHierarchy) DespawnGunVfx(go);
                    }
                }

            // Fire replays once per new operation id (sustained fire counts as fire).
            bool secondaryFire = s.phase == RemoteGunPhaseFire ||
                (s.operationFlags & RemoteFireModeSustained) != 0;
            // The short cast compares ids with 16-bit wrap-around. With last 65535 and new 1 the
            // difference is 2, so the fire replays; with last 5 and new 3 it is -2, so the stale
            // sample is ignored. A last id of 0 means nothing has fired yet, and operation id 0
            // never replays.
            if (secondaryFire && s.operationId != 0 &&
                (lease.lastFireOperationId == 0 ||
                    (short)(s.operationId - lease.lastFireOperationId) > 0))
                {
                    // The id is stored before the gun check, so a sample that could not be
                    // replayed is not retried by later calls with the same id.
                    lease.lastFireOperationId = s.operationId;
                    if (secondaryNativeGun != null)
                    {
                        // Marking the lease for continuous flashes makes the phase-change block
                        // above clear these spawned flashes once the secondary leaves the fire
                        // phase.
                        if (secondaryNativeGun.usesContinuousMuzzleFlash)
                            lease.lastFireFlags = RemoteGunLeaseFireFlagsContinuous;
                        ReplayRemoteGunFire(attackingPeer, lease, vfxAttackingSlot, secondaryAngle,
                            visual.mirrored, s.operationFlags, secondaryNativeGun);
                    }
                    else gunVfxDropped++;
                }

                if (s.phase == RemoteGunPhaseReload)
                {
                    // Uses the same wrap-around gate as fire, but with its own
                    // lastReloadOperationId, so a fire and a reload with equal ids each replay
                    // once.
                    if (s.operationId != 0 &&
                        (lease.lastReloadOperationId == 0 ||
                            (short)(s.operationId - lease.lastReloadOperationId) > 0))
                    {
                        lease.lastReloadOperationId = s.operationId;
                        if (secondaryNativeGun != null)
                            ReplayRemoteGunReload(attackingPeer, lease, vfxAttackingSlot, secondaryAngle,
                                visual.mirrored, s.operationFlags, secondaryNativeGun);
                        else gunVfxDropped++;
                        // Casings start even when no native gun resolved. A throw here is counted
                        // in remoteReloadCancelSkips and logged, and the reload VFX already
                        // spawned stay in place.
                        try { StartRemoteReloadCasings(slot, attackingPeer, true,
                                visual.gunId, s.operationId); }
                        catch (Exception cex)
                        {
                            remoteReloadCancelSkips++;
                            RemoteReloadLog("reload cancel slot=" + slot + " op=" + s.operationId +
                                " gun=" + visual.gunId + " cancel=" + remoteReloadCancelSkips +
                                " cause=exception " + cex.Message);
                        }
                    }
                }
            }
            catch (Exception ex) { LogGunVfxFailure("secondary-replay", ex); }
        }

        // Remote replay of the gun's muzzle flash VFX, spawned just in front of the
        // remote barrel: p = muzzle.position - (0,0,0.1); pool.SpawnAtPosition(p, angle, muzzle).
        private void ReplayRemoteGunFire(Peer peer, RemoteGunVfxLease lease, int slot,
            float angle, bool mirrored, byte flags, Gun templateOverride = null)
        {
            // An explicit template wins over the peer's gun template.
            Gun gun = templateOverride != null ? templateOverride : GunTemplateFor(peer);
            // Without a template there is nothing to read pools from, so the event counts as
            // dropped.
            if (gun == null) { gunVfxDropped++; return; }
            bool normal = (flags & RemoteFireModeNormal) != 0;
            bool critical = (flags & RemoteFireCritical) != 0;
            // normal+critical without a template override → charge-projectile override pool;
            // critical only → critical pool; normal only → final pool; otherwise the muzzle pool.
            VFXPool pool = gun.muzzleFlashEffects;
            if (normal && critical && templateOverride == null)
            {
                // The override address carries the gun id, shot module index and charge
                // projectile index; an unresolvable target drops the VFX.
                uint wire = peer.remoteMuzzleOverrideAddress;
                // The wire splits into a low 16-bit gun id, a shot module byte in bits 16-23 and a
                // charge projectile index in bits 24-31. For example, 0x02010123 gives wire gun id
                // 0x0123, module 1 and index 2.
                Gun overrideGun = pickupWireMap != null ? pickupWireMap.ShadowGun(FromWireGunId((ushort)wire)) : null;
                byte overrideShot = (byte)(wire >> 16);
                // Shifting the uint by 24 keeps the index within 0..255, so only the upper bound
                // against the list count needs checking.
                int overrideIdx = (int)(wire >> 24);
                ProjectileModule overrideMod;
                if (overrideGun == null ||
                    !TryGunShotModule(overrideGun, overrideShot, out overrideMod) ||
                    overrideMod == null || overrideMod.chargeProjectiles == null ||
                    overrideIdx >= overrideMod.chargeProjectiles.Count)
                {
                    gunVfxDropped++;
                    return;
                }
                var overrideCp = overrideMod.chargeProjectiles[overrideIdx];
                if (overrideCp == null || !overrideCp.UsesOverrideMuzzleFlashVfxPool)
                {
                    gunVfxDropped++;
                    return;
                }
                pool = overrideCp.OverrideMuzzleFlashVfxPool;
            }
            else if (critical && GunVfxPoolUsable(gun.CriticalMuzzleFlashEffects))
                pool = gun.CriticalMuzzleFlashEffects;
            else if (!critical && normal && GunVfxPoolUsable(gun.finalMuzzleFlashEffects))
                pool = gun.finalMuzzleFlashEffects;
            // Whichever pool was chosen, including the default muzzle pool, must pass
            // GunVfxPoolUsable, or the replay counts as dropped.
            if (!GunVfxPoolUsable(pool)) { gunVfxDropped++; return; }
            Transform muzzle = RemoteGunVfxMuzzleAnchor(lease, gun, mirrored);
            if (muzzle == null) { gunVfxDropped++; return; }
            // Bits 6 and 7 of flags hold the extra spawn count: 0x40 gives 2 spawns and 0xC0 gives
            // 4. The clamp keeps the result between 1 and 4.
            int spawnCount = ((flags & 192) >> 6) + 1;
            if (spawnCount < 1) spawnCount = 1;
            if (spawnCount > 4) spawnCount = 4;
            // Angles above 180 move into the negative range, so 270 becomes -90. Guns with
            // preventRotation always spawn at 0 degrees.
            float baseAngle = angle > 180f ? angle - 360f : angle;
            float vfxAngle = gun.preventRotation ? 0f : baseAngle;
            // Z offset passed to the pool spawn.
            float vfxZ = -0.05f;
            // The scope tags every spawn in the loop with this slot and pool. It is restored in
            // finally even when a spawn throws.
            var prevScope = gunVfxSpawnScope;
            gunVfxSpawnScope = new GunVfxSpawnScope { slot = slot, pool = pool };
            try
            {
                for (int i = 0; i < spawnCount; i++)
                {
                    // Each spawn reads the muzzle position again and places the flash 0.1 lower on
                    // z than the muzzle.
                    Vector3 p = muzzle.position - new Vector3(0f, 0f, 0.1f);
                    pool.SpawnAtPosition(p, vfxAngle, muzzle,
                        Vector2.zero, Vector2.zero, vfxZ, true, null, null, false);

                    gunVfxSpawned++;
                    if (critical && !normal) gunVfxCriticalSpawned++;
                    else if (normal && !critical) gunVfxFinalSpawned++;
                }
                // Clears despawned entries from the pool after spawning. A failure here is
                // ignored, so the counters and the scope restore are unaffected.
                try { pool.RemoveDespawnedVfx(); } catch (Exception) { }
            }
            finally { gunVfxSpawnScope = prevScope; }
        }

        // Remote replay of the gun's reload VFX (empty reload pool vs reload pool).
        private void ReplayRemoteGunReload(Peer peer, RemoteGunVfxLease lease, int slot,
            float angle, bool mirrored, byte flags, Gun templateOverride = null)
        {
            Gun gun = templateOverride != null ? templateOverride : GunTemplateFor(peer);
            if (gun == null) { gunVfxDropped++; return; }
            // The empty-reload flag picks the empty reload pool only when that pool is usable.
            // Otherwise the normal reload pool stays selected.
            bool isEmptyReload = (flags & RemoteReloadEmptyFlag) != 0;
            VFXPool pool = gun.reloadEffects;
            if (isEmptyReload && GunVfxPoolUsable(gun.emptyReloadEffects))
                pool = gun.emptyReloadEffects;
            // Guns without a reload pool are a silent no-op, not a drop.
            if (pool == null || pool.type == VFXPoolType.None) return;
            if (!GunVfxPoolUsable(pool)) { gunVfxDropped++; return; }
            // Reload VFX need the template's reloadOffset, which RemoteGunVfxReloadAnchor maps
            // onto this lease's remote gun.
            Transform reloadSrc = gun.reloadOffset;
            if (reloadSrc == null) { gunVfxDropped++; return; }
            Transform reloadOffset = RemoteGunVfxReloadAnchor(lease, reloadSrc, mirrored);
            if (reloadOffset == null) { gunVfxDropped++; return; }
            // The reload angle adds the anchor's local z rotation; mirrored bodies flip
            // around 180 degrees. The result is normalized to (-180, 180].
            float reloadLocalZ = reloadSrc.localEulerAngles.z;
            float baseAngle = angle > 180f ? angle - 360f : angle;
            // Example: angle 90 with local z 30 gives 120 unmirrored and 90 - 180 - 30 = -120
            // mirrored. An input of 350 first becomes -10.
            float reloadVfxAngle = mirrored ? baseAngle - 180f - reloadLocalZ
                                            : baseAngle + reloadLocalZ;
            while (reloadVfxAngle > 180f) reloadVfxAngle -= 360f;
            while (reloadVfxAngle <= -180f) reloadVfxAngle += 360f;
            // Reset the anchor scale before spawning.
            reloadOffset.localScale = Vector3.one;
            var prevScope = gunVfxSpawnScope;
            gunVfxSpawnScope = new GunVfxSpawnScope { slot = slot, pool = pool };
            try
            {
                // Spawns at the anchor's world position with a z offset of 0.0375, parented to the
                // anchor.
                pool.SpawnAtPosition(reloadOffset.position, reloadVfxAngle, reloadOffset,
                    Vector2.zero, Vector2.zero, 0.0375f, true, null, null, false);
                // Mirrored bodies flip the anchor on X after spawning.
                if (mirrored) reloadOffset.localScale = new Vector3(-1f, 1f, 1f);

                // Every reload spawn counts toward gunVfxSpawned and gunVfxReloadSpawned; empty
                // reloads also count toward gunVfxEmptySpawned.
                gunVfxSpawned++;
                gunVfxReloadSpawned++;
                if (isEmptyReload) gunVfxEmptySpawned++;
                try { pool.RemoveDespawnedVfx(); } catch (Exception) { }
            }
            finally { gunVfxSpawnScope = prevScope; }
        }

        // Quantize to the placement grid.
        private static Vector3 ReloadSceneQuantize(Vector3 value, float grid)
        {
            // A grid of zero or less returns the value unchanged. With grid 0.0625 and x 1.03:
            // 1.03 / 0.0625 = 16.48, rounded to 16, gives 1.0.
            if (grid <= 0f) return value;
            return new Vector3(
                Mathf.Round(value.x / grid) * grid,
                Mathf.Round(value.y / grid) * grid,
                Mathf.Round(value.z / grid) * grid);
        }

        // sequence == last → redundant, dropped; any other sequence is accepted as fresh.
        private bool ReloadSceneEventFresh(ref uint? lastPoseSequence, uint poseSequence)
        {
            // A null last sequence never matches, so the first event is always accepted and
            // stored. Only an exact repeat counts in reloadSceneDedup; a lower sequence than the
            // last is still accepted.
            if (lastPoseSequence == poseSequence && lastPoseSequence.HasValue)
            {
                reloadSceneDedup++;
                return false;
            }
            lastPoseSequence = poseSequence;
            return true;
        }

        /// <summary>
        /// Sends reload-scene wire flags for a remote slot to three paths. Bit 6 (64) requests
        /// spawn-on-reload and bit 7 (128) requests a shovel dig; both need the peer outside the
        /// fire phase and without the sustained flag. The placed object depends only on the reload
        /// phase and the operation id.
        /// </summary>
        private void ReplayRemoteReloadScene(Peer peer, RemoteGunVfxLease lease, int slot, RemoteGunVisual visual, byte flags)
        {
            if (peer == null || lease == null || visual.go == null) return;
            // Gate: firing or sustained wires never spawn.
            bool spawnFresh = peer.remotePhase != RemoteGunPhaseFire && (flags & RemoteFireModeSustained) == 0;
            if (spawnFresh)
            {
                if ((flags & 64) != 0)
                    ReplayRemoteReloadSceneSpawn(peer, lease, slot, visual);
                // The dig path is skipped for remote gun id 595 even when bit 7 is set.
                if (peer.remoteGunId != 595 && (flags & 128) != 0)
                    ReplayRemoteReloadSceneDig(peer, lease, slot, visual);
            }
            // The placed object replays once per reload operation.
            if (peer.remotePhase == RemoteGunPhaseReload &&
                peer.remoteOperationId != 0 &&
                peer.remoteOperationId != lease.lastReloadScenePlacedOperationId)
            {
                // This gate compares by inequality only, with no wrap-around ordering, so any
                // change of operation id during a reload replays the placed object once.
                lease.lastReloadScenePlacedOperationId = peer.remoteOperationId;
                ReplayRemoteReloadScenePlacedObject(peer, slot, visual);
            }
        }

        /// <summary>
        /// Schedules a spawn-on-reload replay, which needs the gun's SpawnObjectOnReloadPressed to
        /// name a prefab. Projectile prefabs count as handoff, tossed spawns as dropped, and a
        /// missing barrel anchor as no reference, each with a log line.
        /// </summary>
        private void ReplayRemoteReloadSceneSpawn(Peer peer, RemoteGunVfxLease lease, int slot, RemoteGunVisual visual)
        {
            // Deduplicates by the peer's pose-sequence watermark, so repeated spawn requests
            // within one pose replay once.
            if (!ReloadSceneEventFresh(ref lease.lastReloadSceneSpawnPoseSequence, peer.poseGate.Watermark.PoseSeq)) return;
            reloadSceneRecv++;
            Gun gun = GunTemplateFor(peer);
            SpawnObjectOnReloadPressed spawner = gun != null ? gun.GetComponent<SpawnObjectOnReloadPressed>() : null;
            if (spawner == null || spawner.SpawnObject == null)
            {
                reloadSceneNoRef++;
                LogReloadScene("receiver", slot, gun != null ? gun.PickupObjectId : 0, "spawn-on-reload", "none", null);
                return;
            }
            GameObject prefab = spawner.SpawnObject;
            int gunId = gun.PickupObjectId;
            // Projectile-bearing spawn objects are handed off, not cloned here.
            if (prefab.GetComponent<Projectile>() != null)
            {
                reloadSceneHandoff++;
                LogReloadScene("receiver", slot, gunId, "spawn-on-reload", "handoff", prefab);
                return;
            }
            if (spawner.tossForce > 0f)
            {
                reloadSceneDropped++;
                LogReloadScene("receiver", slot, gunId, "spawn-on-reload", "unsupported-toss", prefab);
                return;
            }
            // The barrel pose is captured now and handed to the coroutine together with the
            // spawner's DelayTime and preventRotation.
            ReloadSceneSnapshot snapshot = CaptureReloadSceneSnapshot(lease, gun, visual);
            if (!snapshot.valid)
            {
                reloadSceneNoRef++;
                LogReloadScene("receiver", slot, gunId, "spawn-on-reload", "no-anchor", prefab);
                return;
            }
            StartCoroutine(ReplayRemoteReloadSceneSpawnRoutine(slot, (ushort)gunId, prefab, snapshot,
                visual.body, spawner.DelayTime, spawner.preventRotation));
            LogReloadScene("receiver", slot, gunId, "spawn-on-reload", "scheduled", prefab);
        }

        // Shovel dig: replays the modifier's hole VFX from a barrel snapshot.
        private void ReplayRemoteReloadSceneDig(Peer peer, RemoteGunVfxLease lease, int slot, RemoteGunVisual visual)
        {
            // Dig requests use their own pose-sequence field, so a spawn and a dig in the same
            // pose both replay.
            if (!ReloadSceneEventFresh(ref lease.lastReloadSceneDigPoseSequence, peer.poseGate.Watermark.PoseSeq)) return;
            reloadSceneRecv++;
            Gun gun = GunTemplateFor(peer);
            ShovelGunModifier shovel = gun != null ? gun.GetComponent<ShovelGunModifier>() : null;
            if (shovel == null || shovel.HoleVFX == null)
            {
                reloadSceneNoRef++;
                LogReloadScene("receiver", slot, gun != null ? gun.PickupObjectId : 0, "shovel-dig", "none", null);
                return;
            }
            ReloadSceneSnapshot barrelSnapshot = CaptureReloadSceneSnapshot(lease, gun, visual);
            StartCoroutine(ReplayRemoteReloadSceneDigRoutine(slot, (ushort)gun.PickupObjectId,
                shovel.HoleVFX, barrelSnapshot, visual.body));
            LogReloadScene("receiver", slot, gun.PickupObjectId, "shovel-dig", "scheduled", shovel.HoleVFX);
        }

        /// <summary>
        /// Returns a snapshot with valid false when the lease, its object or the template's barrel
        /// offset is missing. Otherwise it copies the local and world pose of the lease's barrel
        /// anchor. ghostRelative is set only when the visual has a body.
        /// </summary>
        private ReloadSceneSnapshot CaptureReloadSceneSnapshot(RemoteGunVfxLease lease, Gun template, RemoteGunVisual visual)
        {
            ReloadSceneSnapshot result = new ReloadSceneSnapshot();
            if (lease == null || lease.go == null || template == null || template.barrelOffset == null) return result;
            Transform offset = RemoteReloadSceneBarrelAnchor(lease, template.barrelOffset, visual.mirrored);
            if (offset == null) return result;

            result.valid = true;
            result.mirrored = visual.mirrored;
            result.localPosition = offset.localPosition;
            result.localRotation = offset.localRotation;
            result.localScale = offset.localScale;
            result.position = offset.position;
            result.rotation = offset.rotation;
            result.scale = offset.lossyScale;
            if (visual.body != null) result.ghostRelative = result.position - visual.body.transform.position;
            return result;
        }

        // Barrel anchor under the remote gun, copied from the template's barrel offset
        // (Y flipped when mirrored).
        private Transform RemoteReloadSceneBarrelAnchor(RemoteGunVfxLease lease, Transform templateAnchor, bool mirrored)
        {
            if (lease == null || lease.go == null || templateAnchor == null) return null;
            // The anchor is created once per lease, as a child of the lease object, and then
            // reused. Each call rewrites its local pose from the template, flipping Y when
            // mirrored, so local y 0.25 becomes -0.25.
            Transform anchor = lease.barrelAnchor;
            if (anchor == null)
            {
                GameObject anchorGo = new GameObject("EtgmRemoteGunReloadSceneBarrel");
                anchor = anchorGo.transform;
                anchor.parent = lease.go.transform;
                lease.barrelAnchor = anchor;
            }
            Vector3 localPosition = templateAnchor.localPosition;
            if (mirrored) localPosition.y = -localPosition.y;
            anchor.localPosition = localPosition;
            anchor.localRotation = templateAnchor.localRotation;
            anchor.localScale = templateAnchor.localScale;
            return anchor;
        }

        // Prefers the live barrel anchor of the same gun, then the snapshot relative to
        // the ghost, then the snapshot's world pose.
        private bool ResolveReloadSceneAnchor(int slot, ushort gunId, ReloadSceneSnapshot snapshot, GameObject ghost,
            out Vector3 position, out Quaternion rotation, out Vector3 scale, out string anchorKind)
        {
            // The outputs start as the snapshot's world pose, so the snapshot-world case needs no
            // further assignment.
            position = snapshot.position;
            rotation = snapshot.rotation;
            scale = snapshot.scale;
            anchorKind = "none";
            RemoteGunVisual visual;
            RemoteGunVfxLease lease;
            // The live anchor is used only when the slot's current visual still shows the same gun
            // and the lease object is that same visual object. The snapshot's local pose is
            // written back onto the anchor, so the result follows the gun's current world
            // transform.
            if (remoteGunVisuals.TryGetValue(slot, out visual) && visual.go != null && visual.gunId == gunId &&
                remoteGunVfxLeases.TryGetValue(slot, out lease) && lease != null && lease.go != null &&
                ReferenceEquals(lease.go, visual.go) && lease.barrelAnchor != null)
            {
                Transform anchor = lease.barrelAnchor;
                anchor.localPosition = snapshot.localPosition;
                anchor.localRotation = snapshot.localRotation;
                anchor.localScale = snapshot.localScale;
                position = anchor.position;
                rotation = anchor.rotation;
                scale = anchor.lossyScale;
                anchorKind = "live";
                return true;
            }
            // Without a live anchor, a valid snapshot is placed relative to the ghost's current
            // position, using the offset captured at snapshot time; rotation and scale stay as
            // captured.
            if (snapshot.valid && ghost != null)
            {
                position = ghost.transform.position + snapshot.ghostRelative;
                rotation = snapshot.rotation;
                scale = snapshot.scale;
                anchorKind = "snapshot-ghost";
                return true;
            }
            if (snapshot.valid)
            {
                anchorKind = "snapshot-world";
                return true;
            }
            // Returns false only when no live anchor matches and the snapshot is invalid;
            // anchorKind then stays "none".
            return false;
        }

        // Object placed on reload: a shield is kept while one exists for this slot and gun;
        // any other placed object replaces the previous one.
        private void ReplayRemoteReloadScenePlacedObject(Peer peer, int slot, RemoteGunVisual visual)
        {
            Gun gun = GunTemplateFor(peer);
            // A missing template counts as no reference, unlike a missing prefab, which is silent.
            if (gun == null) { reloadSceneNoRef++; return; }
            GameObject prefab = gun.ObjectToInstantiateOnReload;
            if (prefab == null) return; // Null is the default (no placed object), not an attempt.
            bool shield = prefab.GetComponent<BreakableShieldController>() != null;
            int gunId = gun.PickupObjectId;

            // When the shield lookup finds an entry for this slot and gun, it is kept and no clone
            // is made, so repeated reloads don't stack shields.
            if (shield && FindRemoteReloadScenePlaced(slot, gunId, true) != null)
            {
                reloadSceneKept++;
                LogReloadScene("receiver", slot, gunId, "placed-object", "kept", prefab);
                return;
            }

            // Otherwise the entry returned by the second lookup is retired before the new clone is
            // created.
            RemoteReloadSceneEntry replaced = FindRemoteReloadScenePlaced(slot, gunId, false);
            if (replaced != null)
            {
                RetireRemoteReloadSceneEntry(slot, replaced);
                reloadSceneReplaced++;
            }

            GameObject ghost = visual.body;
            Vector3 position = ReloadScenePlacedPosition(slot, ghost, shield);
            string introClip;
            string idleClip;
            GameObject holder = null;
            // A throwing clone counts as dropped. The log line is written only while
            // reloadSceneLogs is below 512, which caps log volume.
            try { holder = CreateRemoteReloadSceneClone(prefab, position, shield, out introClip, out idleClip); }
            catch (Exception ex)
            {
                reloadSceneDropped++;
                if (reloadSceneLogs++ < 512) LogBoth("RELOADSCENE clone-failed gun=" + gunId + " error=" + ex.Message);
                return;
            }
            if (holder == null) { reloadSceneDropped++; return; }

            // The entry records the wire session, epoch, floor and owner binding at creation, for
            // ReloadSceneIdentityCurrent to compare later. Floor is myFloor on clients and
            // hostFloorCounter on the host; a missing owner stores binding 0.
            Peer owner = WeaponOwnerForSlot(slot);
            var entry = new RemoteReloadSceneEntry();
            entry.slot                = slot;
            entry.placed              = true;
            entry.shield              = shield;
            entry.pooled              = false;
            entry.holder              = holder;
            entry.prefab              = prefab;
            entry.ghost               = ghost;
            entry.gunId               = (ushort)gunId;
            entry.wireSession         = wireSessionId;
            entry.epoch               = sessionEpoch;
            entry.floor               = IsClient ? myFloor : hostFloorCounter;
            entry.originBinding       = owner != null ? owner.originBinding : 0u;
            entry.introClip           = introClip;
            entry.idleClip            = idleClip;
            // Tracking may retire the oldest entries for this slot when 32 are already held.
            TrackRemoteReloadScene(slot, entry);

            // The holder is still inactive here; the coroutine activates it a frame later.
            StartCoroutine(DriveRemoteReloadScenePlaced(entry));
            reloadSceneSpawned++;
            LogReloadScene("receiver", slot, gunId, "placed-object", shield ? "shield" : "amp", prefab);
        }

        private Vector3 ReloadScenePlacedPosition(int slot, GameObject ghost, bool shield)
        {
            Vector3 ghostCenter = ReloadSceneGhostCenter(slot, ghost);
            if (shield)
            {
                // Shields snap the ghost center to the grid.
                return ReloadSceneQuantize(ghostCenter, 0.0625f);
            }
            // Other objects go to the best reward location of the room under the ghost.
            try
            {
                Dungeon dungeon = GameManager.Instance != null ? GameManager.Instance.Dungeon : null;
                if (dungeon != null)
                {
                    // The ghost center is rounded to a cell to find its room. The room's best
                    // reward location for a 1x1 object near that center is then snapped to the
                    // 0.0625 grid. Any exception falls through to the ghost center.
                    IntVector2 cell = new Vector2(ghostCenter.x, ghostCenter.y).ToIntVector2(VectorConversions.Round);
                    RoomHandler room = dungeon.GetRoomFromPosition(cell);
                    if (room != null)
                    {
                        IntVector2 reward = room.GetBestRewardLocation(IntVector2.One,
                            new Vector2(ghostCenter.x, ghostCenter.y), false);
                        return ReloadSceneQuantize(reward.ToVector3(), 0.0625f);
                    }
                }
            }
            catch (Exception) { }
            // Fallback: the ghost center on the same grid.
            return ReloadSceneQuantize(ghostCenter, 0.0625f);
        }

        // Center of the ghost's body sprite, or the ghost root when no sprite is found.
        private Vector3 ReloadSceneGhostCenter(int slot, GameObject ghost)
        {
            // A null ghost gives the world origin; a sprite lookup that throws or finds nothing
            // gives the ghost root position.
            if (ghost == null) return Vector3.zero;
            try
            {
                tk2dBaseSprite body = BodySpriteFor(slot, ghost);
                if (body != null) return body.WorldCenter;
            }
            catch (Exception) { }
            return ghost.transform.position;
        }

        // Drives a placed clone: plays the intro clip, then the idle clip, and retires the
        // entry once its session, floor, ghost or owner is no longer current.
        private IEnumerator DriveRemoteReloadScenePlaced(RemoteReloadSceneEntry entry)
        {
            // Object.Destroy is deferred, so this wait also lets components removed by
            // StripReloadSceneAuthority go away before the holder is activated.
            yield return null; // Let the frame settle before the first play.
            if (entry == null || entry.holder == null) yield break;
            // An entry that is already stale is retired before it is ever shown.
            if (!ReloadSceneIdentityCurrent(entry)) { RetireRemoteReloadSceneEntry(entry.slot, entry); yield break; }

            tk2dSpriteAnimator animator = null;
            bool introPending = false;
            try
            {
                // The intro plays when both an animator and an intro clip exist; failing that, the
                // idle clip plays. Exceptions leave the clone shown without animation.
                entry.holder.SetActive(true);
                animator = entry.holder.GetComponentInChildren<tk2dSpriteAnimator>(true);
                if (animator != null && !string.IsNullOrEmpty(entry.introClip))
                {
                    animator.Play(entry.introClip);
                    introPending = true;
                }
                else if (animator != null && !string.IsNullOrEmpty(entry.idleClip))
                    animator.Play(entry.idleClip);
            }
            catch (Exception) { }
            // Runs once per frame until the holder is destroyed or the identity check fails;
            // retirement happens only on a failed check.
            while (entry != null && entry.holder != null)
            {
                if (!ReloadSceneIdentityCurrent(entry))
                {
                    RetireRemoteReloadSceneEntry(entry.slot, entry);
                    yield break;
                }
                // The idle clip starts once, when the intro stops playing; clearing introPending
                // keeps it from restarting every frame.
                if (introPending && animator != null && !animator.IsPlaying(entry.introClip))
                {
                    introPending = false;
                    try { if (!string.IsNullOrEmpty(entry.idleClip)) animator.Play(entry.idleClip); }
                    catch (Exception) { }
                }
                yield return null;
            }
        }

        // True while the session, floor and slot owner captured by a routine still hold.
        private bool ReloadSceneRoutineCurrent(uint epoch, Guid wire, int floor, int slot, uint originBinding)
        {
            // Returns false when the session stopped, the epoch or wire id changed, the floor
            // changed, the slot has no weapon owner, or the owner's binding differs. A captured
            // binding of 0 skips the binding check.
            if (!sessionStarted || sessionEpoch != epoch || wireSessionId != wire) return false;
            if ((IsClient ? myFloor : hostFloorCounter) != floor) return false;
            Peer owner = WeaponOwnerForSlot(slot);
            if (owner == null) return false;
            if (originBinding != 0u && owner.originBinding != originBinding) return false;
            return true;
        }

        /// <summary>
        /// Runs the same checks as ReloadSceneRoutineCurrent, using the values stored on the entry,
        /// plus one more: a destroyed ghost ends the entry.
        /// </summary>
        private bool ReloadSceneIdentityCurrent(RemoteReloadSceneEntry entry)
        {
            if (entry == null) return false;
            if (!sessionStarted || sessionEpoch != entry.epoch || wireSessionId != entry.wireSession) return false;
            if ((IsClient ? myFloor : hostFloorCounter) != entry.floor) return false;
            if (entry.ghost == null) return false; // ghost destroyed ⇒ entry is dead
            Peer owner = WeaponOwnerForSlot(entry.slot);
            if (owner == null) return false;
            if (entry.originBinding != 0u && owner.originBinding != entry.originBinding) return false;
            return true;
        }

        // Inactive holder with an inert copy of the prefab; intro and idle clip names come
        // from the shield controller or the gunfire doer.
        private GameObject CreateRemoteReloadSceneClone(GameObject prefab, Vector3 position, bool shield, out string introClip, out string idleClip)
        {
            // The clip names stay null when neither component is present, and the driver then
            // plays nothing.
            introClip = null;
            idleClip = null;
            BreakableShieldController shieldController = prefab.GetComponent<BreakableShieldController>();
            ShootProjectileOnGunfireDoer amp = prefab.GetComponent<ShootProjectileOnGunfireDoer>();
            if (shield && shieldController != null) { introClip = shieldController.introAnimation; idleClip = shieldController.idleAnimation; }
            else if (amp != null) { introClip = amp.inAnimation; idleClip = amp.idleAnimation; }
            GameObject root = new GameObject("EtgmRemoteReloadScene_" + (shield ? "shield" : "amp"));
            // Deactivating the root before instantiating means the copy is created inactive in the
            // hierarchy. Its scripts therefore don't wake until the holder is activated, by which
            // time stripping has run.
            root.SetActive(false);
            root.transform.position = position;
            GameObject childClone = Instantiate(prefab, root.transform);
            // A null instantiation destroys the empty root and returns null, which the caller
            // counts as dropped.
            if (childClone == null) { Destroy(root); return null; }
            childClone.transform.localPosition = Vector3.zero;
            StripReloadSceneAuthority(childClone);
            return root;
        }

        // Components kept on the copy: transforms, rendering, particles and sprite animation.
        private static bool ReloadSceneComponentKept(Component component)
        {
            // Renderer covers sprite, mesh and particle renderers. Anything not listed, including
            // colliders and gameplay scripts, is removed from the copy.
            if (component == null) return false;
            if (component is Transform) return true;
            if (component is Renderer) return true;
            if (component is MeshFilter) return true;
            if (component is ParticleSystem) return true;
            if (component is tk2dSpriteAnimator) return true;
            if (component is tk2dBaseSprite) return true;
            if (component is tk2dSpriteAttachPoint) return true;
            return false;
        }

        // Makes the copy inert: every other component is disabled and destroyed.
        private static void StripReloadSceneAuthority(GameObject root)
        {
            if (root == null) return;
            // Inactive children must be included because the copy sits under an inactive root.
            Component[] components = root.GetComponentsInChildren<Component>(true);
            foreach (Component c in components)
            {
                if (c == null || ReloadSceneComponentKept(c)) continue;
                try
                {
                    // Colliders and behaviours are disabled first because Destroy only takes
                    // effect later in the frame. Exceptions per component are swallowed, so one
                    // failure doesn't stop the rest.
                    Collider col3 = c as Collider;
                    if (col3 != null) col3.enabled = false;
                    Collider2D col2 = c as Collider2D;
                    if (col2 != null) col2.enabled = false;
                    Behaviour b = c as Behaviour;
                    if (b != null) b.enabled = false;
                    UnityEngine.Object.Destroy(c);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Keeps at most 32 entries per slot, oldest first. When the list is full, entries at the
        /// front are removed and retired until there is room, then the new entry is appended; a
        /// null entry is ignored.
        /// </summary>
        private void TrackRemoteReloadScene(int slot, RemoteReloadSceneEntry entry)
        {
            if (entry == null) return;
            List<RemoteReloadSceneEntry> list;
            if (!remoteReloadScenes.TryGetValue(slot, out list) || list == null)
                remoteReloadScenes[slot] = list = new List<RemoteReloadSceneEntry>();
            while (list.Count >= 32)
            {
                RemoteReloadSceneEntry evicted = list[0];
                list.RemoveAt(0);
                RetireRemoteReloadSceneEntry(slot, evicted); // At the cap the oldest entry is retired.
            }
            list.Add(entry);
        }

        /// <summary>
        /// Only unlinks the entry from its slot list; the holder and its coroutine are not touched.
        /// </summary>
        private void RemoveRemoteReloadSceneEntry(int slot, RemoteReloadSceneEntry entry)
        {
            if (entry == null) return;
            List<RemoteReloadSceneEntry> list;
            if (remoteReloadScenes.TryGetValue(slot, out list) && list != null)
                list.Remove(entry);
        }
    }
}
