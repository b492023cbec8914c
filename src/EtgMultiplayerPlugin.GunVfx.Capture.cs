/*
 * Captures the local player's gun visual effects through Harmony hooks and packs them into a
 * one-byte operation flag set for each snapshot, and attributes replayed remote gun effects to
 * per-slot leases. A postfix on VFXPool.SpawnAtPosition classifies the pool and queues an event,
 * keeping at most 16. Reload-scene prefixes set pending bits instead. DrainGunVfxEvents takes up
 * to four queued events for the gun in hand, builds the flags, advances localOperationId for new
 * operations and folds in the pending reload-scene bits. On the receiving side, ReplayRemoteGunVfx
 * compares each owner's remote flags against what its lease last replayed, while the SpawnVFX
 * postfix and the despawn prefixes record which spawned objects belong to that lease.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Advanced for each new fire drain outside phase 2 and for each reload-scene effect
        /// captured while the gun is not reloading. On wrap it skips 0, so 0 never names a live
        /// operation, which the remote reload check relies on.
        /// </summary>
        ushort localOperationId;
        /// <summary>
        /// Cleared at the start of every drain and then holds the override address of the fire run
        /// taken in that drain, or 0 when there is none.
        /// </summary>
        uint gunVfxOverrideAddress;
        long gunVfxCaptured, gunVfxDropped, gunVfxOverCap;
        Gun reloadScenePendingGun;
        /// <summary>
        /// Bit 1 is spawn-on-reload and bit 2 is shovel dig. When shipped they are shifted into
        /// flag bits 6 and 7, the same bits that carry the fire segment count.
        /// </summary>
        byte reloadScenePendingBits;
        long reloadSceneCaptured, reloadSceneDeferred, reloadSceneCoalesced;
        long reloadScenePendingDropped, reloadSceneDropped, reloadSceneLogs;
        /// <summary>
        /// Both delegates are bound in InstallGunPresentationHooks before any patch is applied.
        /// </summary>
        Action<int> remoteGunVfxReplay;
        Action<int> remoteGunVfxRetire;
        /// <summary>
        /// When this is null, GuardRailgunChargeDespawn lets the native OnDespawned run without
        /// pruning.
        /// </summary>
        static readonly FieldInfo RailgunChildLinesField;

        /// <summary>
        /// Per thread: while set, CaptureGunPoolCall ignores pool calls and CaptureGunVfxSpawned
        /// assigns spawned objects to the lease of scope.slot.
        /// </summary>
        [ThreadStatic] static GunVfxSpawnScope gunVfxSpawnScope;
        readonly Dictionary<int, RemoteGunOperation> remoteGunOperations = new Dictionary<int, RemoteGunOperation>();
        readonly Queue<GunVfxEvent> gunVfxEvents = new Queue<GunVfxEvent>();
        readonly Dictionary<int, RemoteGunVfxLease> remoteGunVfxLeases = new Dictionary<int, RemoteGunVfxLease>();
        /// <summary>
        /// A reverse index from spawned object to its lease, so the despawn prefixes can find the
        /// lease in one lookup. It is kept in step with each lease's spawned list.
        /// </summary>
        readonly Dictionary<GameObject, RemoteGunVfxLease> remoteGunVfxOwners = new Dictionary<GameObject, RemoteGunVfxLease>();

        /// <summary>
        /// Builds a diagnostic suffix for a slot. rel is the fraction of the reload that has
        /// elapsed: if it started at 10.0 with a duration of 2.0 and has not ended, then at time
        /// 10.5 it reads (10.5-10.0)/2.0 = 0.25. "at" is milliseconds since ingestion, or -1 when
        /// no ingestion was recorded.
        /// </summary>
        string DescribeRemoteGunOperation(int slot)
        {
            RemoteGunOperation o;
            if (!remoteGunOperations.TryGetValue(slot, out o) || o == null) return " opstate=none";
            float rel = 0f;
            if (o.reloadStartedAt > 0f)
            {
                // An end time earlier than the start means the reload is still running, so the
                // current time is used.
                float end = o.reloadEndedAt >= o.reloadStartedAt ? o.reloadEndedAt : Time.unscaledTime;
                rel = o.reloadDuration > 0f
                    ? Mathf.Clamp01((end - o.reloadStartedAt) / o.reloadDuration)
                    : 0f;
            }
            return " opstate=seg" + o.segments +
                ":op" + o.operationId +
                ":phase" + o.phase +
                ":flags" + o.flags +
                ":rld" + o.reloads +
                ":" + rel.ToString("F2", CultureInfo.InvariantCulture) +
                ":fire" + (o.firePending ? 1 : 0) +
                ":empty" + o.emptyGuarded +
                ":stale" + o.staleDrops +
                ":at" + (o.ingestedAt > 0f
                    ? Mathf.RoundToInt((Time.unscaledTime - o.ingestedAt) * 1000f)
                    : -1);
        }

        /// <summary>
        /// Consumes queued events for gunInHand and returns the packed flags. It takes at most four
        /// events per call, and events held back are put back in the queue in their original order
        /// for the next call. Phase 1 holds back deferred-fire events and reload-scene bits, and
        /// phase 2 does not advance the operation id.
        /// </summary>
        byte DrainGunVfxEvents(Gun gunInHand, byte phase)
        {
            byte operationFlags = 0;
            gunVfxOverrideAddress = 0;
            // With no gun in hand, every queued event and any pending reload-scene effect is
            // discarded and counted as dropped.
            if (gunInHand == null)
            {
                if (gunVfxEvents.Count > 0)
                {
                    gunVfxDropped += gunVfxEvents.Count;
                    gunVfxEvents.Clear();
                }
                if (reloadScenePendingBits != 0)
                {
                    gunVfxDropped++;
                    reloadScenePendingGun = null;
                    reloadScenePendingBits = 0;
                }
                return 0;
            }
            int fireSegments = 0, reloadSegments = 0, finishedSegments = 0;
            bool finalBank = false, criticalBank = false, deferredFire = false, hasFireEvent = false;
            byte runKind = 0;
            bool blockTerminal = false;
            // Pre-scan of the whole queue, beyond the four-event bound: any pending fire event for
            // this gun holds back every deferred-fire event (kind 6) in this drain.
            foreach (GunVfxEvent scanned in gunVfxEvents)
            {
                if (!ReferenceEquals(scanned.gun, gunInHand)) continue;
                if (scanned.kind == 1 || scanned.kind == 2
                    || scanned.kind == 3
                    || scanned.kind == 8)
                {
                    hasFireEvent = true;
                    break;
                }
            }
            int boundedEvents = 0;
            // The count is taken up front so that events put back at the tail are not seen again
            // in this call.
            int eventCount = gunVfxEvents.Count;
            while (eventCount-- > 0)
            {
                GunVfxEvent gunVfxEvent = gunVfxEvents.Dequeue();
                // Events queued for a gun no longer in hand are discarded, not kept.
                if (!ReferenceEquals(gunVfxEvent.gun, gunInHand))
                {
                    gunVfxDropped++;
                    continue;
                }
                bool fireEvent = gunVfxEvent.kind == 1
                    || gunVfxEvent.kind == 2
                    || gunVfxEvent.kind == 3
                    || gunVfxEvent.kind == 8;
                // Puts an event back if four have already been taken, if it is kind 6 and phase is
                // 1 or fire is pending or a kind 6 was already taken, or if it is a fire event and
                // the fire run is blocked or it differs in kind or override address from the run.
                // For a queue of [1,1,2], both kind 1 events form the run and kind 2 is put back,
                // giving two fire segments.
                if (boundedEvents >= 4
                    || (gunVfxEvent.kind == 6
                        && (phase == 1
                            || hasFireEvent || deferredFire))
                    || (fireEvent
                        && (blockTerminal
                            || fireSegments > 0
                            && (gunVfxEvent.kind != runKind
                                || gunVfxEvent.overrideAddress != gunVfxOverrideAddress))))
                {
                    // Once one fire event is held back, all later fire events are held back too,
                    // so fire events are never sent out of order.
                    if (fireEvent) blockTerminal = true;
                    gunVfxEvents.Enqueue(gunVfxEvent);
                    continue;
                }
                boundedEvents++;
                if (fireEvent)
                {
                    // The first fire event taken fixes the kind and override address that later
                    // fire events in this drain must match.
                    runKind = gunVfxEvent.kind;
                    gunVfxOverrideAddress = gunVfxEvent.overrideAddress;
                }
                switch (gunVfxEvent.kind)
                {
                case 1:
                    fireSegments++;
                    break;
                case 2:
                    fireSegments++;
                    finalBank = true;
                    break;
                case 3:
                    fireSegments++;
                    criticalBank = true;
                    break;
                case 8:
                    fireSegments++;
                    finalBank = true;
                    criticalBank = true;
                    break;
                case 4:
                    reloadSegments++;
                    break;
                case 5:
                    reloadSegments++;
                    finishedSegments++;
                    break;
                case 6:
                    deferredFire = true;
                    break;
                default:
                    break;
                }
            }
            // Flag layout: 4 fire, 8 final shot, 16 critical, 32 reload finished, 128 deferred
            // fire, and bits 6 and 7 hold the fire segment count minus one.
            if (deferredFire) operationFlags |= 128;
            if (fireSegments > 0)
            {
                operationFlags |= 4;
                if (finalBank) operationFlags |= 8;
                if (criticalBank) operationFlags |= 16;
                // At most four events are taken per drain, so the count fits in two bits. For
                // example, 2 segments gives ((2-1)&3)<<6 = 64, and 4 segments gives 192.
                int boundedFireSegments = fireSegments > 4
                    ? 4 : fireSegments;
                operationFlags |= (byte)(((boundedFireSegments - 1) & 3) << 6);
                // In phase 2 the same operation id is reused, and the receiver tells repeated fire
                // apart by pose sequence.
                if (phase != 2)
                {
                    localOperationId++;
                    if (localOperationId == 0) localOperationId = 1;
                }
            }
            // Set only when every reload event in this drain was an empty-reload event (kind 5).
            // For example, [4,5] gives 2 reload segments and 1 finished, so 32 stays clear.
            if (reloadSegments > 0 && finishedSegments == reloadSegments)
            {
                operationFlags |= 32;
            }
            // Reload Scene Effects are independent presentation capabilities,
            // not GunVFX terminal consequences. Bank them here and ship them in
            // the same active-operation overlay.
            if (reloadScenePendingBits != 0)
            {
                // Pending bits captured for a different gun are discarded.
                if (!ReferenceEquals(reloadScenePendingGun, gunInHand))
                {
                    gunVfxDropped++;
                    reloadScenePendingGun = null;
                    reloadScenePendingBits = 0;
                }
                else if (phase == 1 || fireSegments > 0)
                {
                    reloadSceneDeferred++;
                }
                else
                {
                    // Bit 1 becomes 64 and bit 2 becomes 128. The pending state is then cleared,
                    // so each effect is shipped once.
                    operationFlags |= (byte)(reloadScenePendingBits << 6);
                    reloadScenePendingGun = null;
                    reloadScenePendingBits = 0;
                }
            }
            return operationFlags;
        }

        /// <summary>
        /// Applies the capture and lease patches. Each patch except the Despawn and DespawnInstance
        /// ones is wrapped so that a failure is logged and the next patch is still attempted. A
        /// missing target is logged where the code checks for null.
        /// </summary>
        void InstallGunPresentationHooks(Harmony harmony)
        {
            if (harmony == null) return;
            remoteGunVfxReplay = ReplayRemoteGunVfx;
            remoteGunVfxRetire = RetireRemoteGunVfx;
            try
            {
                MethodInfo pool = AccessTools.Method(typeof(VFXPool), "SpawnAtPosition",
                    new Type[] { typeof(Vector3), typeof(float), typeof(Transform),
                                 typeof(Vector2?), typeof(Vector2?), typeof(float?),
                                 typeof(bool), typeof(VFXComplex.SpawnMethod),
                                 typeof(tk2dBaseSprite), typeof(bool) }, null);
                if (pool != null)
                    harmony.Patch((MethodBase)pool, postfix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin), "CaptureGunPoolCall"));
                else LogBoth("gun presentation: VFXPool.SpawnAtPosition(Vector3) not found");
            }
            catch (Exception e) { LogBoth("gun presentation: pool capture patch failed: " + e); }
            try
            {
                MethodInfo spawn = AccessTools.Method(typeof(SpawnManager), "SpawnVFX",
                    new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) }, null);
                if (spawn != null)
                    harmony.Patch((MethodBase)spawn, postfix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin), "CaptureGunVfxSpawned"));
                else LogBoth("gun presentation: SpawnManager.SpawnVFX not found");
            }
            catch (Exception e) { LogBoth("gun presentation: spawned-VFX capture patch failed: " + e); }
            // Both Despawn overloads get the same prefix, so either despawn path removes the
            // object from its lease.
            Type[][] despawnSignatures = new Type[][] {
                new Type[] { typeof(GameObject) },
                new Type[] { typeof(GameObject), typeof(PathologicalGames.PrefabPool) }
            };
            for (int i = 0; i < despawnSignatures.Length; i++)
            {
                Type[] signature = despawnSignatures[i];
                harmony.Patch((MethodBase)AccessTools.Method(
                        typeof(SpawnManager), "Despawn", signature, null),
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EndGunVfxLease"));
            }
            // Objects returned straight to a pool through DespawnInstance also end their lease.
            harmony.Patch((MethodBase)AccessTools.Method(
                    typeof(PathologicalGames.PrefabPool), "DespawnInstance",
                    new Type[] { typeof(Transform), typeof(bool) }, null),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GunVfxPooledDespawned"));
            try
            {
                MethodInfo charge = AccessTools.Method(
                    typeof(RailgunChargeEffectController), "OnDespawned", Type.EmptyTypes, null);
                if (charge != null)
                {
                    harmony.Patch((MethodBase)charge, prefix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin), "GuardRailgunChargeDespawn"));
                }
            }
            catch (Exception guardError)
            {
                LogBoth("gun presentation: RailgunChargeEffectController.OnDespawned guard failed: " + guardError);
            }
            try
            {
                MethodInfo scene = AccessTools.Method(typeof(SpawnObjectOnReloadPressed),
                    "DoSpawn", new Type[] { typeof(PlayerController), typeof(float) }, null);
                if (scene != null)
                    harmony.Patch((MethodBase)scene, prefix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin), "CaptureReloadSceneDoSpawn"));
                else LogBoth("reload scene: SpawnObjectOnReloadPressed.DoSpawn not found");
            }
            catch (Exception e) { LogBoth("reload scene: DoSpawn capture patch failed: " + e); }
            try
            {
                MethodInfo dig = AccessTools.Method(typeof(ShovelGunModifier), "HandleDig",
                    new Type[] { typeof(Gun) }, null);
                if (dig != null)
                    harmony.Patch((MethodBase)dig, prefix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin), "CaptureReloadSceneDig"));
                else LogBoth("reload scene: ShovelGunModifier.HandleDig not found");
            }
            catch (Exception e) { LogBoth("reload scene: HandleDig capture patch failed: " + e); }
        }

        /// <summary>
        /// Returning false skips the native OnDespawned. A null instance skips it. A null list
        /// stops the component's coroutines and skips it. Otherwise, entries whose sprite or game
        /// object is gone are removed, walking from the end so the remaining indices stay valid,
        /// and the native method then runs.
        /// </summary>
        static bool GuardRailgunChargeDespawn(RailgunChargeEffectController __instance)
        {
            if (__instance == null) return false;
            if (RailgunChildLinesField == null) return true;
            var leakedLines = RailgunChildLinesField.GetValue(__instance) as IList;
            if (leakedLines == null)
            {
                __instance.StopAllCoroutines();
                return false;
            }
            for (int i = leakedLines.Count - 1; i >= 0; i--)
            {
                var line = leakedLines[i] as tk2dTiledSprite;
                if (line == null || line.gameObject == null)
                    leakedLines.RemoveAt(i);
            }
            return true;
        }

        /// <summary>
        /// Postfix for pool spawns. Only pools of the local primary player's current gun are
        /// queued. Calls made inside a spawn scope are ignored, so replayed remote effects are not
        /// captured as local ones.
        /// </summary>
        static void CaptureGunPoolCall(VFXPool __instance)
        {
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null || !plugin.sessionStarted || __instance == null
                    || gunVfxSpawnScope != null)
                {
                    return;
                }
                GameManager gameManager = GameManager.Instance;
                PlayerController player = gameManager != null ? gameManager.PrimaryPlayer : null;
                Gun gunInHand = player != null ? player.CurrentGun : null;
                if (gunInHand == null) return;
                byte kind = ClassifyGunVfxPool(gunInHand, __instance);
                if (kind == 0) return;
                uint overrideAddress = 0;
                // A charge override muzzle is shipped only with an address the receiver can
                // resolve. If none is found, the event is counted as dropped.
                if (kind == 8
                    && !plugin.TryGunVfxOverrideAddress(gunInHand, __instance, out overrideAddress))
                {
                    plugin.gunVfxDropped++;
                    return;
                }
                plugin.QueueGunVfxEvent(gunInHand, kind, overrideAddress);
            }
            catch (Exception)
            {
                // The gun fire still happens, just without the mirrored VFX.
                // Never let the hook break gunplay.
            }
        }

        /// <summary>
        /// Returns 1 muzzle, 2 final muzzle, 3 critical muzzle, 4 reload, 5 empty reload, 8 charge
        /// override muzzle, or 0 to ignore. Checks run in this order, so a pool shared by two
        /// fields takes the first match. A continuous beam muzzle flash returns 0.
        /// </summary>
        static byte ClassifyGunVfxPool(Gun gun, VFXPool pool)
        {
            if (gun == null || pool == null || pool.type == 0) return 0;
            if (pool.effects == null || pool.effects.Length == 0) return 0;
            if (ReferenceEquals(pool, gun.muzzleFlashEffects))
            {
                bool continuousMuzzle = false;
                // An exception while reading the module is treated as a non-continuous muzzle.
                try
                {
                    continuousMuzzle = gun.usesContinuousMuzzleFlash
                        && gun.DefaultModule != null
                        && gun.DefaultModule.shootStyle == ProjectileModule.ShootStyle.Beam;
                }
                catch (Exception) {}
                return continuousMuzzle ? (byte)0 : (byte)1;
            }
            if (ReferenceEquals(pool, gun.finalMuzzleFlashEffects)) return 2;
            if (ReferenceEquals(pool, gun.CriticalMuzzleFlashEffects)) return 3;
            if (ReferenceEquals(pool, gun.reloadEffects)) return 4;
            if (ReferenceEquals(pool, gun.emptyReloadEffects)) return 5;
            // A charge projectile's override muzzle pool is admitted by identity.
            if (GunVfxChargeMuzzlePool(gun, pool)) return 8;
            return 0;
        }
        /// <summary>
        /// When the gun has a volley, only the volley's modules are searched and DefaultModule is
        /// not.
        /// </summary>
        static bool GunVfxChargeMuzzlePool(Gun gun, VFXPool pool)
        {
            if (gun.Volley != null && gun.Volley.projectiles != null)
            {
                for (int i = 0; i < gun.Volley.projectiles.Count; i++)
                    if (GunVfxChargeModulePool(gun.Volley.projectiles[i], pool)) return true;
                return false;
            }
            return GunVfxChargeModulePool(gun.DefaultModule, pool);
        }

        static bool GunVfxChargeModulePool(ProjectileModule module, VFXPool pool)
        {
            if (module == null || module.chargeProjectiles == null) return false;
            for (int i = 0; i < module.chargeProjectiles.Count; i++)
            {
                ProjectileModule.ChargeProjectile charge = module.chargeProjectiles[i];
                if (charge != null && charge.UsesOverrideMuzzleFlashVfxPool
                    && ReferenceEquals(charge.OverrideMuzzleFlashVfxPool, pool))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the gun's database entry, then each duct-taped merged gun in order, for a
        /// charge projectile whose override pool matches this pool by configuration. The first
        /// match wins. Module indices run until TryGunShotModule fails or 255 is passed. Guns whose
        /// wire id equals TrapOwnerFamily or that are not in the database are skipped.
        /// </summary>
        bool TryGunVfxOverrideAddress(Gun gun, VFXPool pool, out uint address)
        {
            address = 0;
            System.Collections.Generic.List<int> mergedIds = gun.DuctTapeMergedGunIDs;
            int guns = 1 + (mergedIds != null ? mergedIds.Count : 0);
            for (int gunIndex = 0; gunIndex < guns; gunIndex++)
            {
                int gunId = gunIndex == 0 ? gun.PickupObjectId
                    : mergedIds[gunIndex - 1];
                ushort ownerPrefix = ToWireGunId(gunId);
                if (ownerPrefix == TrapOwnerFamily) continue;
                Gun source = PickupObjectDatabase.GetById(gunId) as Gun;
                if (source == null) continue;
                for (int capability = 0; capability <= 255; capability++)
                {
                    ProjectileModule module;
                    if (!TryGunShotModule(source, capability, out module)) break;
                    if (module == null || module.chargeProjectiles == null) continue;
                    for (int charge = 0;
                        charge < module.chargeProjectiles.Count && charge <= 255;
                        charge++)
                    {
                        ProjectileModule.ChargeProjectile candidate =
                            module.chargeProjectiles[charge];
                        if (candidate != null && candidate.UsesOverrideMuzzleFlashVfxPool
                            && GunVfxPoolConfigurationEqual(pool, candidate.OverrideMuzzleFlashVfxPool))
                        {
                            // The low 16 bits hold the wire gun id, bits 16 to 23 the module
                            // index, and bits 24 to 31 the charge index. For example, id 0x0123
                            // with module 2 and charge 1 gives 0x01020123.
                            address = (uint)(ownerPrefix | (capability << 16) | (charge << 24));
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pools are equal when they share a type and have effect arrays of the same shape whose
        /// VFXObjects match field by field. Null arrays match only other null arrays.
        /// </summary>
        static bool GunVfxPoolConfigurationEqual(VFXPool first, VFXPool second)
        {
            if (ReferenceEquals(first, second)) return true;
            if (first == null || second == null || first.type != second.type) return false;
            if (first.effects == null || second.effects == null)
                return first.effects == second.effects;
            if (first.effects.Length != second.effects.Length) return false;
            for (int i = 0; i < first.effects.Length; i++)
            {
                VFXComplex a = first.effects[i];
                VFXComplex b = second.effects[i];
                if (ReferenceEquals(a, b)) continue;
                if (a == null || b == null) return false;
                if (a.effects == null || b.effects == null)
                {
                    if (a.effects != b.effects) return false;
                    continue;
                }
                if (a.effects.Length != b.effects.Length) return false;
                for (int effectIndex = 0; effectIndex < a.effects.Length; effectIndex++)
                {
                    VFXObject x = a.effects[effectIndex];
                    VFXObject y = b.effects[effectIndex];
                    if (ReferenceEquals(x, y)) continue;
                    if (x == null || y == null || x.effect != y.effect
                        || x.orphaned != y.orphaned || x.attached != y.attached
                        || x.persistsOnDeath != y.persistsOnDeath || x.usesZHeight != y.usesZHeight
                        || x.zHeight != y.zHeight || x.alignment != y.alignment
                        || x.destructible != y.destructible)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps at most 16 events: the oldest are discarded to make room, and each is counted both
        /// as dropped and as over the cap. A null gun or kind 0 is ignored.
        /// </summary>
        void QueueGunVfxEvent(Gun gun, byte kind, uint overrideAddress = 0u)
        {
            if (gun == null || kind == 0) return;
            while (gunVfxEvents.Count >= 16)
            {
                gunVfxEvents.Dequeue();
                gunVfxDropped++;
                gunVfxOverCap++;
            }
            gunVfxEvents.Enqueue(new GunVfxEvent { gun = gun, kind = kind, overrideAddress = overrideAddress });
            gunVfxCaptured++;
        }

        /// <summary>
        /// Maps gun ids to case labels used only in the reload-scene log line.
        /// </summary>
        static string ReloadSceneCaseFor(int gunId)
        {
            switch (gunId)
            {
            case 196: return "reload-fossil";
            case 550: return "reload-shovel";
            case 149: case 380: case 702: case 737: return "reload-object";
            default: return "reload-unknown";
            }
        }

        /// <summary>
        /// Prefix on DoSpawn that records pending bit 1. Capture errors are counted, and logging
        /// stops after 512 lines, a limit shared with every reload-scene log.
        /// </summary>
        static void CaptureReloadSceneDoSpawn(SpawnObjectOnReloadPressed __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            try
            {
                plugin.QueueReloadSceneEvent(__instance.GetComponent<Gun>(),
                    1, "spawn-on-reload");
            }
            catch (Exception error)
            {
                plugin.reloadSceneDropped++;
                if (plugin.reloadSceneLogs++ < 512)
                    plugin.LogBoth("RELOADSCENE capture-failed kind=spawn-on-reload error=" + error.Message);
            }
        }

        /// <summary>
        /// Prefix on HandleDig that records pending bit 2.
        /// </summary>
        static void CaptureReloadSceneDig(ShovelGunModifier __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            try
            {
                plugin.QueueReloadSceneEvent(__instance.GetComponent<Gun>(),
                    2, "shovel-dig");
            }
            catch (Exception error)
            {
                plugin.reloadSceneDropped++;
                if (plugin.reloadSceneLogs++ < 512)
                    plugin.LogBoth("RELOADSCENE capture-failed kind=shovel-dig error=" + error.Message);
            }
        }

        /// <summary>
        /// Only the primary player's current gun is recorded. Effects from its secondary gun are
        /// counted as dropped, and effects from any other gun are ignored without counting. A
        /// repeat of a bit that is already pending is coalesced rather than recorded twice.
        /// </summary>
        void QueueReloadSceneEvent(Gun gun, byte pendingBit, string kind)
        {
            if (!sessionStarted || gun == null) return;
            GameManager game = GameManager.Instance;
            PlayerController player = game != null ? game.PrimaryPlayer : null;
            if (player == null) return;
            if (!ReferenceEquals(gun, player.CurrentGun))
            {
                // Secondary-gun effects stay native; count them but do not
                // project them through the primary snapshot.
                if (ReferenceEquals(gun, player.CurrentSecondaryGun)) reloadSceneDropped++;
                return;
            }
            // During a reload the effect joins the reload's operation, so no new id is taken.
            if (!gun.IsReloading)
            {
                // Not reloading: the effect stands on its own, so start a new operation.
                localOperationId++;
                if (localOperationId == 0) localOperationId = 1;
            }
            // A different gun replaces the pending effect.
            if (reloadScenePendingGun != null && !ReferenceEquals(reloadScenePendingGun, gun))
            {
                reloadScenePendingDropped++;
                reloadScenePendingGun = null;
                reloadScenePendingBits = 0;
            }
            if ((reloadScenePendingBits & pendingBit) != 0)
            {
                reloadSceneCoalesced++;
            }
            else
            {
                reloadScenePendingBits |= pendingBit;
                reloadScenePendingGun = gun;
                reloadSceneCaptured++;
            }
            if (reloadSceneLogs++ < 512)
                LogBoth("RELOADSCENE side=sender utcTicks=" + DateTime.UtcNow.Ticks +
                    " t=" + Time.unscaledTime.ToString("F3", CultureInfo.InvariantCulture) +
                    " case=" + ReloadSceneCaseFor(gun.PickupObjectId) +
                    " gun=" + gun.PickupObjectId + " kind=" + kind +
                    " reloading=" + gun.IsReloading +
                    " anchor=native opId=" + localOperationId +
                    " pending=" + reloadScenePendingBits);
        }

        /// <summary>
        /// Postfix on SpawnVFX. An object is attributed only while a spawn scope is active, only
        /// when the spawned prefab belongs to the scope's pool, and only when the slot already has
        /// a lease.
        /// </summary>
        static void CaptureGunVfxSpawned(GameObject prefab, GameObject __result)
        {
            GunVfxSpawnScope scope = gunVfxSpawnScope;
            if (scope == null || prefab == null || __result == null) return;
            if (!GunVfxPoolHasPrefab(scope.pool, prefab)) return;
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null) return;
                RemoteGunVfxLease lease;
                if (!plugin.remoteGunVfxLeases.TryGetValue(scope.slot, out lease) || lease == null) return;
                // Destroyed or inactive entries are pruned first, so the cap below counts only
                // live objects.
                for (int i = lease.spawned.Count - 1; i >= 0; i--)
                {
                    GameObject existing = lease.spawned[i];
                    if (existing == null || !existing.activeInHierarchy)
                    {
                        plugin.remoteGunVfxOwners.Remove(existing);
                        lease.spawned.RemoveAt(i);
                    }
                }
                // A lease keeps at most 64 objects. The oldest are despawned to make room, and
                // each is counted as over the cap.
                while (lease.spawned.Count >= 64)
                {
                    GameObject superseded = lease.spawned[0];
                    lease.spawned.RemoveAt(0);
                    plugin.remoteGunVfxOwners.Remove(superseded);
                    plugin.DespawnGunVfx(superseded);
                    plugin.gunVfxOverCap++;
                }
                lease.spawned.Add(__result);
                plugin.remoteGunVfxOwners[__result] = lease;
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Prefix on the despawn paths. It removes an object from both the owner index and its
        /// lease's list, and ignores objects that no lease owns.
        /// </summary>
        static void EndGunVfxLease(GameObject instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            RemoteGunVfxLease lease;
            if (plugin == null || instance == null
                || !plugin.remoteGunVfxOwners.TryGetValue(instance, out lease))
            {
                return;
            }
            plugin.remoteGunVfxOwners.Remove(instance);
            lease.spawned.Remove(instance);
        }

        static void GunVfxPooledDespawned(Transform xform)
        {
            EndGunVfxLease(xform.gameObject);
        }
        /// <summary>
        /// Matches the prefab by reference against every VFXObject in every complex of the pool.
        /// </summary>
        static bool GunVfxPoolHasPrefab(VFXPool pool, GameObject prefab)
        {
            if (pool == null || pool.effects == null || prefab == null) return false;
            for (int effectIndex = 0; effectIndex < pool.effects.Length; effectIndex++)
            {
                VFXComplex complex = pool.effects[effectIndex];
                if (complex == null || complex.effects == null) continue;
                for (int objectIndex = 0; objectIndex < complex.effects.Length; objectIndex++)
                {
                    VFXObject effect = complex.effects[objectIndex];
                    if (effect != null && ReferenceEquals(effect.effect, prefab)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when the pool has a non-zero type and at least one effect complex.
        /// </summary>
        static bool GunVfxPoolUsable(VFXPool pool)
        {
            return pool != null && pool.type != 0 && pool.effects != null && pool.effects.Length > 0;
        }

        /// <summary>
        /// Runs once per remote slot. It requires a live session, an owner and a visual with both
        /// go and body. Fire and reload effects are replayed only when the owner's operation state
        /// differs from what the lease last recorded, so repeated calls with the same snapshot do
        /// not replay them again.
        /// </summary>
        void ReplayRemoteGunVfx(int slot)
        {
            try
            {
                if (!sessionStarted) return;
                Peer owner = WeaponOwnerForSlot(slot);
                if (owner == null) return;
                RemoteGunVisual visual;
                if (!remoteGunVisuals.TryGetValue(slot, out visual) || visual.go == null || visual.body == null)
                    return;
                // Child presentation errors are logged on their own, so they do not stop the
                // effect replay.
                try { TickRemoteGunChildPresentation(slot); }
                catch (Exception childError) { LogGunVfxFailure("child", childError); }
                RemoteGunVfxLease lease = RemoteGunVfxLeaseFor(slot, visual.go);
                if (lease == null) return;
                // Converts the 16-bit aim angle to degrees: 16384 gives about 90.0.
                float degrees = visual.aimAngle * 360f / 65535f;
                byte flags = owner.remoteOperationFlags;
                // Mask 220 keeps bits 2, 3, 4, 6 and 7 and drops the reload-finished bit and bits
                // 0 and 1.
                byte fireFlags = (byte)(flags & 220);
                // Replay fire once per new operation, flag set, override address
                // or, in phase 2, new pose sequence.
                if ((flags & 4) != 0
                    && (owner.remoteOperationId != lease.lastFireOperationId
                        || fireFlags != lease.lastFireFlags
                        || owner.remoteMuzzleOverrideAddress != lease.lastFireOverrideAddress
                        || owner.remotePhase == 2
                            && owner.poseGate.Watermark.PoseSeq != visual.lastFirePoseSequence))
                {
                    // Records what was fired, and stores the visual back into remoteGunVisuals, so
                    // the same snapshot does not fire again on the next call.
                    lease.lastFireOperationId = owner.remoteOperationId;
                    lease.lastFireFlags = fireFlags;
                    lease.lastFireOverrideAddress = owner.remoteMuzzleOverrideAddress;
                    visual.lastFirePoseSequence = owner.poseGate.Watermark.PoseSeq;
                    remoteGunVisuals[slot] = visual;
                    ReplayRemoteGunFire(owner, lease, slot, degrees, visual.mirrored, fireFlags);
                }
                // The reload is replayed once per operation id in phase 2. Id 0 never triggers it.
                if (owner.remotePhase == 2
                    && owner.remoteOperationId != 0
                    && owner.remoteOperationId != lease.lastReloadOperationId)
                {
                    lease.lastReloadOperationId = owner.remoteOperationId;
                    ReplayRemoteGunReload(owner, lease, slot, degrees, visual.mirrored, flags);
                }
                // These two run on every call, whether or not fire or reload was replayed.
                ReplayRemoteReloadScene(owner, lease, slot, visual, flags);
                ReplayRemoteLifeOrb(slot, owner, visual);
            }
            catch (Exception e)
            {
                LogGunVfxFailure("replay", e);
            }
        }

        /// <summary>
        /// A negative slot encodes a secondary gun as its bitwise complement: -1 maps to slot 0 and
        /// -3 to slot 2.
        /// </summary>
        void ReplayRemoteHandGunVfx(int slot)
        {
            if (slot < 0)
            {
                ReplayRemoteSecondaryGunVfx(~slot);
                return;
            }
            ReplayRemoteGunVfx(slot);
        }
    }
}
