/*
 * Replays networked projectile-impact events through the firing gun's impact pool, and records
 * which gun and module produced each local player shot using IL inserted into the game's pickup
 * database load and gun firing code. It also relays the default item poof as a world-point VFX. A
 * Harmony postfix captures the poof into a 32-entry ring queue. TickCompatWorldPointVfx sends up
 * to 16 entries per call. The host checks each client uplink batch, replays it and rebroadcasts
 * it, and clients replay it after dedup. Health and ammo pickup effects are relayed with wrapping
 * sequence numbers, and a foyer timer resets the per-player coin HUD. The poof postfix does
 * nothing until InstallCompatWorldPointVfxHooks has patched its target and set the ready flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Dungeonator;
using SpawnMethod = VFXComplex.SpawnMethod;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The receiver limiter runs first and is keyed on clock time, gun, kind and position, so
        /// an event it refuses spawns nothing and touches no state. A gun with no resolvable pool
        /// is also dropped before any counters change.
        /// </summary>
        private void PlayCompatProjectileImpactVfxVisual(ref CompatProjectileImpactVfxEvent ev)
        {
            if (!compatProjectileImpactReceiverLimiter.Allow(
                    ImpactVfxNowSeconds(), ev.WireGunId, ev.Kind, ev.PosX, ev.PosY))
                return;
            ProjectileImpactVFXPool pool = ResolveCompatImpactVfxPool(ev.WireGunId);
            if (pool == null)
                return;
            // Depth is derived from height, one unit below y: PosY 10 gives z 9.
            Vector3 position = new Vector3(ev.PosX, ev.PosY, ev.PosY - 1f);
            Vector2 normal = new Vector2(ev.NormalX, ev.NormalY);
            Vector2 velocity = new Vector2(ev.VelX, ev.VelY);
            // Bit value 1 of Flags says whether the sent velocity should be used by the pool's
            // handlers.
            bool hasVelocity = (ev.Flags & 1) != 0;
            // The pool's offscreen suppression is turned off only for this replay and restored in
            // the finally block, so an exception from a handler still leaves the pool's own
            // setting unchanged.
            bool savedSuppress = pool.suppressHitEffectsIfOffscreen;
            pool.suppressHitEffectsIfOffscreen = false;
            // Both depths stay raised for the whole switch. shadowEffectDepth above zero makes the
            // world-point capture paths below suppress capture, so effects spawned by this replay
            // are not queued and sent again.
            compatProjectileImpactReplayDepth++;
            shadowEffectDepth++;
            try
            {
                switch (ev.Kind)
                {
                    // Kind 1 is a horizontal tile-map hit. Pools flagged alwaysUseMidair take the
                    // midair path for kinds 1 to 4 instead of their usual handler.
                    case 1:
                        if (pool.alwaysUseMidair)
                            ReplayCompatMidairPoolVfx(pool, position, ref ev, false);
                        else
                            pool.HandleTileMapImpactHorizontal(
                                position,
                                ev.RotationDeg,
                                normal,
                                velocity,
                                hasVelocity,
                                (Transform)null,
                                (SpawnMethod)null,
                                (SpawnMethod)null);
                        break;
                    // Kind 2 is a vertical tile-map hit. The height argument depends on the
                    // normal: normal (0,-1) has y below -0.1 and gives 0.5, while normal (0,1)
                    // gives -0.25.
                    case 2:
                        if (pool.alwaysUseMidair)
                            ReplayCompatMidairPoolVfx(pool, position, ref ev, false);
                        else
                            pool.HandleTileMapImpactVertical(
                                position,
                                normal.y < -0.1f ? 0.5f : -0.25f,
                                ev.RotationDeg,
                                normal,
                                velocity,
                                hasVelocity,
                                (Transform)null,
                                (SpawnMethod)null,
                                (SpawnMethod)null);
                        break;
                    // Kind 3 is an enemy hit, replayed with zero height and no parent transform.
                    // The final argument is passed as false.
                    case 3:
                        if (pool.alwaysUseMidair)
                            ReplayCompatMidairPoolVfx(pool, position, ref ev, false);
                        else
                            pool.HandleEnemyImpact(
                                position,
                                0f,
                                (Transform)null,
                                normal,
                                velocity,
                                hasVelocity,
                                false);
                        break;
                    // Kind 4 chooses the axis from the larger normal component. Normal (0.8,0.3)
                    // goes horizontal, and (0.3,0.8) goes vertical with zero height. An exact tie
                    // also goes vertical.
                    case 4:
                        if (pool.alwaysUseMidair)
                            ReplayCompatMidairPoolVfx(pool, position, ref ev, false);
                        else if (Mathf.Abs(normal.x) > Mathf.Abs(normal.y))
                            pool.HandleTileMapImpactHorizontal(
                                position,
                                ev.RotationDeg,
                                normal,
                                velocity,
                                hasVelocity,
                                (Transform)null,
                                (SpawnMethod)null,
                                (SpawnMethod)null);
                        else
                            pool.HandleTileMapImpactVertical(
                                position,
                                0f,
                                ev.RotationDeg,
                                normal,
                                velocity,
                                hasVelocity,
                                (Transform)null,
                                (SpawnMethod)null,
                                (SpawnMethod)null);
                        break;
                    // Kind 5 is a midair death and kind 6 an early death. These two always use the
                    // midair path, whatever alwaysUseMidair says.
                    case 5:
                        ReplayCompatMidairPoolVfx(pool, position, ref ev, false);
                        break;
                    case 6:
                        ReplayCompatMidairPoolVfx(pool, position, ref ev, true);
                        break;
                    // Kind 7 spawns death VFX only when the pool has some, and passes a zero
                    // normal. Any kind outside 1 to 7 matches no case, so nothing spawns, but the
                    // finally block still restores state.
                    case 7:
                        if (pool.HasProjectileDeathVFX)
                            pool.HandleProjectileDeathVFX(
                                position,
                                0f,
                                (Transform)null,
                                Vector2.zero,
                                velocity,
                                false);
                        break;
                }
            }
            finally
            {
                // Both decrements stop at zero, because ClearCompatProjectileImpactVfx can zero
                // the replay depth while a replay is running.
                if (shadowEffectDepth > 0)
                    shadowEffectDepth--;
                if (compatProjectileImpactReplayDepth > 0)
                    compatProjectileImpactReplayDepth--;
                pool.suppressHitEffectsIfOffscreen = savedSuppress;
            }
        }

        /// <summary>
        /// The checks run in a fixed order. An early death with an override spawns only that
        /// override. Next, suppressMidairDeathVfx stops everything. Then a midair override is
        /// spawned with the flags applied. A pool with alwaysUseMidair but no override spawns
        /// nothing. Only when none of these apply does it fall back to a vertical tile-map impact.
        /// </summary>
        private static void ReplayCompatMidairPoolVfx(
            ProjectileImpactVFXPool pool,
            Vector3 position,
            ref CompatProjectileImpactVfxEvent ev,
            bool killedEarly)
        {
            if (killedEarly && pool.overrideEarlyDeathVfx != null)
            {
                SpawnManager.SpawnVFX(
                    pool.overrideEarlyDeathVfx,
                    position,
                    Quaternion.identity);
                return;
            }
            if (pool.suppressMidairDeathVfx)
                return;
            if (pool.overrideMidairDeathVFX != null || pool.alwaysUseMidair)
            {
                if (pool.overrideMidairDeathVFX == null)
                    return;
                // Flag bit values follow a fixed layout: 2 applies RotationDeg about z, 4 flips X
                // and 8 flips Y. Flips are copied only when the pool says its midair effect
                // inherits flip.
                Quaternion rotation = (ev.Flags & 2) != 0
                    ? Quaternion.Euler(0f, 0f, ev.RotationDeg)
                    : Quaternion.identity;
                GameObject spawned = SpawnManager.SpawnVFX(
                    pool.overrideMidairDeathVFX,
                    position,
                    rotation);
                BraveBehaviour behaviour = spawned != null
                    ? spawned.GetComponent<BraveBehaviour>()
                    : null;
                if (behaviour != null && behaviour.sprite != null)
                {
                    if (pool.midairInheritsFlip)
                    {
                        behaviour.sprite.FlipX = (ev.Flags & 4) != 0;
                        behaviour.sprite.FlipY = (ev.Flags & 8) != 0;
                    }
                    // A value of -1 means no height override, so the spawned sprite keeps its own
                    // HeightOffGround.
                    if (pool.overrideMidairZHeight != -1)
                        behaviour.sprite.HeightOffGround =
                            (float)pool.overrideMidairZHeight;
                }
                return;
            }
            // This fallback uses zero height, zero rotation and a zero normal, and passes velocity
            // with hasVelocity set to false.
            pool.HandleTileMapImpactVertical(
                position,
                0f,
                0f,
                Vector2.zero,
                new Vector2(ev.VelX, ev.VelY),
                false,
                (Transform)null,
                (SpawnMethod)null,
                (SpawnMethod)null);
        }
        /// <summary>
        /// Drops the receiver's per-slot state for one slot only. Limiters and the other slots are
        /// left untouched.
        /// </summary>
        private void ClearCompatProjectileImpactVfxSlot(int slot)
        {
            compatProjectileImpactReceiver.ClearSlot(slot);
        }

        /// <summary>
        /// Reads the monotonic Stopwatch clock, converted to seconds, so limiter timing does not
        /// depend on Unity's time scale or frame timing.
        /// </summary>
        private static float ImpactVfxNowSeconds()
        {
            return (float)(Stopwatch.GetTimestamp()
                / (double)Stopwatch.Frequency);
        }

        /// <summary>
        /// Wipes both directions and both limiters, and forces the replay depth back to zero. The
        /// finally block in the replay method is written to tolerate this reset.
        /// </summary>
        private void ClearCompatProjectileImpactVfx()
        {
            compatProjectileImpactSender.Clear();
            compatProjectileImpactReceiver.Clear();
            compatProjectileImpactSenderLimiter.Clear();
            compatProjectileImpactReceiverLimiter.Clear();
            compatProjectileImpactReplayDepth = 0;
        }

        /// <summary>
        /// Each store into PickupObjectDatabase.m_instance is followed by a reload of that field
        /// and a static call. The call consumes the loaded value and returns nothing, so the
        /// evaluation stack stays balanced. The snapshot is taken as soon as the instance is
        /// assigned.
        /// </summary>
        public static IEnumerable<CodeInstruction> ObserveStockPickupLoad(
            IEnumerable<CodeInstruction> input)
        {
            var instance = AccessTools.Field(
                typeof(PickupObjectDatabase), "m_instance");
            foreach (CodeInstruction instruction in input)
            {
                yield return instruction;
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Stsfld
                    && Equals(instruction.operand, instance))
                {
                    yield return new CodeInstruction(
                        System.Reflection.Emit.OpCodes.Ldsfld,
                        instance);
                    yield return new CodeInstruction(
                        System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(
                            typeof(EtgMultiplayerPlugin),
                            "RememberStockShadowGuns"));
                }
            }
        }

        /// <summary>
        /// Takes at most the first 824 entries. Entries that are not Gun become null. The array is
        /// rebuilt on every call, and a null database or object list leaves the previous array in
        /// place.
        /// </summary>
        private static void RememberStockShadowGuns(
            PickupObjectDatabase db)
        {
            if (db == null || db.Objects == null)
                return;
            int count = Math.Min(824, db.Objects.Count);
            stockShadowGuns = new Gun[count];
            for (int i = 0; i < count; i++)
                stockShadowGuns[i] = db.Objects[i] as Gun;
        }
        /// <summary>
        /// Injected right after every call to the LastProjectile setter. The patched method's this
        /// and its first argument are loaded, and RememberFiredShot receives them as the gun and
        /// the module. That way the projectile just assigned can be read back.
        /// </summary>
        public static IEnumerable<CodeInstruction> ObserveGunShotModule(
            IEnumerable<CodeInstruction> input)
        {
            var setter = AccessTools.PropertySetter(
                typeof(Gun), "LastProjectile");
            foreach (CodeInstruction instruction in input)
            {
                yield return instruction;
                if ((instruction.opcode == System.Reflection.Emit.OpCodes.Call
                        || instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt)
                    && Equals(instruction.operand, setter))
                {
                    yield return new CodeInstruction(
                        System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(
                        System.Reflection.Emit.OpCodes.Ldarg_1);
                    yield return new CodeInstruction(
                        System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin),
                            "RememberFiredShot"));
                }
            }
        }

        /// <summary>
        /// Only shots from the primary player during a started session are recorded. The map entry
        /// is written before the filters below, so shots that fail them still get a source id.
        /// </summary>
        public static void RememberFiredShot(
            Gun gun, ProjectileModule module)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
                return;
            PlayerController owner = gun.CurrentOwner as PlayerController;
            if (owner == null || owner != GameManager.Instance.PrimaryPlayer)
                return;
            // Duct-tape and externally added modules get -1 rather than the gun's pickup id.
            int sourceId = module.IsDuctTapeModule || module.isExternalAddedModule
                ? -1
                : ((PickupObject)gun).PickupObjectId;
            plugin.firedShotSources[gun.LastProjectile] = sourceId;
            // A shot is noted only when it has a non-negative source, a wire map and a shadow gun
            // for that id. It must also be fired in semi-automatic or automatic style by a gun
            // with no charged or beam style.
            if (sourceId < 0
                || plugin.pickupWireMap == null
                || plugin.pickupWireMap.ShadowGun(sourceId) == null
                || ((module.shootStyle != ProjectileModule.ShootStyle.SemiAutomatic
                        && module.shootStyle != ProjectileModule.ShootStyle.Automatic)
                    || (gun.HasShootStyle(ProjectileModule.ShootStyle.Charged)
                        || gun.HasShootStyle(ProjectileModule.ShootStyle.Beam))))
                return;
            // The note goes to the tracker of whichever hand holds the gun. A gun in neither hand
            // is recorded in the map but noted nowhere.
            if (gun == ((GameActor)owner).CurrentGun)
                plugin.primaryShot.Note(gun);
            else if (gun == owner.CurrentSecondaryGun)
                plugin.secondaryShot.Note(gun);
        }

        /// <summary>
        /// The __instance parameter follows Harmony's naming, so this runs as a patch on
        /// Projectile. Removing the entry keeps the map from holding projectiles after this call.
        /// </summary>
        public static void ForgetFiredShot(Projectile __instance)
        {
            if (Instance != null)
                Instance.firedShotSources.Remove(__instance);
        }

        /// <summary>
        /// Projectiles never recorded by RememberFiredShot resolve to -1, the same value used for
        /// duct-tape and external modules.
        /// </summary>
        private int PlayerShotSourceId(Projectile projectile)
        {
            int source;
            return firedShotSources.TryGetValue(projectile, out source) ? source : -1;
        }

        /// <summary>
        /// All conditions must hold: the option is on, the player is not a spaceship controller,
        /// and the recorded source maps to a shadow gun. The shot must also not need an
        /// authoritative relay.
        /// </summary>
        private bool ShadowDrawsPlayerShot(
            PlayerController player, Projectile projectile)
        {
            return ShadowPlayerGunsEnabled
                && player != null
                && !(player is PlayerSpaceshipController)
                && pickupWireMap != null
                && pickupWireMap.ShadowGun(PlayerShotSourceId(projectile)) != null
                && !ShadowShotRequiresAuthoritativeRelay(projectile);
        }
        /// <summary>
        /// Both flags are cleared first, so a throw from the lookup or from Patch leaves the
        /// postfix inactive. The ready flag is set only after the patch succeeds.
        /// </summary>
        private void InstallCompatWorldPointVfxHooks(Harmony harmony)
        {
            compatWorldPointVfxHooksReady = false;
            compatWorldPointVfxDefaultRegistered = false;
            MethodInfo target = AccessTools.Method(
                typeof(LootEngine),
                "DoDefaultItemPoof",
                new Type[] { typeof(Vector2), typeof(bool), typeof(bool) });
            if (target == null)
                throw new MissingMemberException(
                    "LootEngine.DoDefaultItemPoof(Vector2,bool,bool)");
            compatWorldPointVfxTargetMethod = target;
            harmony.Patch(
                target,
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "CompatWorldPointVfxDoDefaultItemPoofPostfix"));
            compatWorldPointVfxHooksReady = true;
            LogBoth("[compat-world-vfx] hooks ready target=LootEngine.DoDefaultItemPoof opcode=0x3F");
        }

        /// <summary>
        /// Registration is lazy and idempotent. A key that already resolves, perhaps registered
        /// elsewhere, just sets the flag. If the vanilla resource cannot be loaded, the flag stays
        /// false and the next call tries again.
        /// </summary>
        private void EnsureDefaultCompatWorldPointVfxRegistered()
        {
            if (compatWorldPointVfxDefaultRegistered)
                return;
            GameObject registered;
            if (CompatApi.WorldPointVfxResolver.TryResolvePrefab(
                    "vanilla:vfx/loot_default_item_poof",
                    out registered))
            {
                compatWorldPointVfxDefaultRegistered = true;
                return;
            }
            GameObject vanilla = ResourceCache.Acquire(
                "Global VFX/VFX_Item_Pickup") as GameObject;
            if (vanilla != null)
            {
                CompatApi.RegisterWorldPointVfx(
                    "vanilla:vfx/loot_default_item_poof",
                    vanilla);
                compatWorldPointVfxDefaultRegistered = true;
            }
        }

        /// <summary>
        /// Runs after every default item poof. The suppression check happens before registration,
        /// so poofs spawned during a shadow action, a shadow effect, a replay or a native explosion
        /// are counted and dropped without registering anything.
        /// </summary>
        public static void CompatWorldPointVfxDoDefaultItemPoofPostfix(
            Vector2 worldPosition, bool ignoreTimeScale, bool muteAudio)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !compatWorldPointVfxHooksReady || !plugin.sessionStarted)
                return;
            if (CompatWorldPointVfxGuard.ShouldSuppressCapture(
                    shadowActionDepth > 0 || shadowEffectDepth > 0,
                    nativeExplosionScope != null))
            {
                plugin.compatWorldPointVfxSuppressed++;
                return;
            }
            plugin.EnsureDefaultCompatWorldPointVfxRegistered();
            // The y value is passed as both y and z, matching how the game sorts depth by height.
            plugin.CaptureCompatWorldPointVfx(
                "vanilla:vfx/loot_default_item_poof",
                worldPosition.x,
                worldPosition.y,
                worldPosition.y,
                0f);
        }

        /// <summary>
        /// Each rejection reason has its own counter. Queueing requires a started session, a
        /// hosting or client role, and, for a client, an assigned slot above zero. The key must
        /// also resolve and the record must pass wire validation.
        /// </summary>
        internal bool CaptureCompatWorldPointVfx(
            string stableKey, float x, float y, float z, float rotZ)
        {
            if (!sessionStarted)
                return false;
            if (!hosting && !IsClient)
                return false;
            if (IsClient && mySlot <= 0)
                return false;
            if (CompatWorldPointVfxGuard.ShouldSuppressCapture(
                    shadowActionDepth > 0 || shadowEffectDepth > 0,
                    nativeExplosionScope != null))
            {
                compatWorldPointVfxSuppressed++;
                return false;
            }
            GameObject resolved;
            if (!CompatApi.WorldPointVfxResolver.TryResolvePrefab(stableKey, out resolved))
            {
                compatWorldPointVfxUnregistered++;
                return false;
            }
            CompatWorldPointVfxWire.Record record = default(CompatWorldPointVfxWire.Record);
            // Sequence 0 is skipped when the counter wraps. If the counter sits at its maximum,
            // the first increment gives 0 and the second gives 1, so eventSeq is never 0.
            record.eventSeq = ++compatWorldPointVfxNextSeq;
            if (record.eventSeq == 0u)
                record.eventSeq = ++compatWorldPointVfxNextSeq;
            record.x = x;
            record.y = y;
            record.z = z;
            record.rotZ = rotZ;
            record.stableKey = stableKey;
            if (!CompatWorldPointVfxWire.ValidRecord(record))
            {
                compatWorldPointVfxRejected++;
                return false;
            }
            // When full, the oldest record is dropped by moving the head. With head 5 and count
            // 32, the head becomes 6 and the count 31, so the tail is (6+31)%32 = 5 and the new
            // record overwrites the dropped slot.
            if (compatWorldPointVfxQueueCount >= 32)
            {
                compatWorldPointVfxQueueHead = (compatWorldPointVfxQueueHead + 1)
                    % 32;
                compatWorldPointVfxQueueCount--;
                compatWorldPointVfxQueueFull++;
            }
            int tail = (compatWorldPointVfxQueueHead + compatWorldPointVfxQueueCount)
                % 32;
            compatWorldPointVfxQueue[tail] = record;
            compatWorldPointVfxQueueCount++;
            compatWorldPointVfxCaptured++;
            return true;
        }

        /// <summary>
        /// The host always sends as slot 0, and a client sends as its assigned slot.
        /// </summary>
        private int LocalCompatWorldPointVfxSlot()
        {
            return IsClient ? mySlot : 0;
        }

        /// <summary>
        /// Drains oldest first. If the session, epoch, wire id or client peer is missing, the whole
        /// queue is discarded and counted as not connected, rather than held until a link appears.
        /// </summary>
        private void TickCompatWorldPointVfx()
        {
            if (compatWorldPointVfxQueueCount == 0)
                return;
            if (!sessionStarted
                || sessionEpoch == 0
                || wireSessionId == Guid.Empty
                || (IsClient && (mySlot <= 0 || !HasManualPeer)))
            {
                compatWorldPointVfxSendNotConnected += compatWorldPointVfxQueueCount;
                compatWorldPointVfxQueueHead = 0;
                compatWorldPointVfxQueueCount = 0;
                return;
            }
            // At most 16 records per call. With 20 queued, 16 go out this tick and 4 stay for the
            // next one.
            int take = compatWorldPointVfxQueueCount < 16
                ? compatWorldPointVfxQueueCount
                : 16;
            for (int i = 0; i < take; i++)
            {
                // Records are dequeued before the packet is built, so a failed build or send loses
                // them and only adds to the counters.
                compatWorldPointVfxSendScratch[i] = compatWorldPointVfxQueue[compatWorldPointVfxQueueHead];
                compatWorldPointVfxQueue[compatWorldPointVfxQueueHead] = default(CompatWorldPointVfxWire.Record);
                compatWorldPointVfxQueueHead = (compatWorldPointVfxQueueHead + 1)
                    % 32;
                compatWorldPointVfxQueueCount--;
            }
            byte[] packet = CompatWorldPointVfxWire.Build(
                (byte)LocalCompatWorldPointVfxSlot(),
                compatWorldPointVfxSendScratch,
                0,
                take,
                WireRevision);
            if (packet == null)
            {
                compatWorldPointVfxSendFailed += take;
                return;
            }
            if (IsClient)
            {
                // For a client, both Sent and BufferConsumed count as success. The host broadcasts
                // instead, and a failed broadcast counts as not connected.
                SendResult r = TrySendWorldPacketToPeer(packet, manualPeer);
                if (r != SendResult.Sent && r != SendResult.BufferConsumed)
                {
                    compatWorldPointVfxSendFailed += take;
                    return;
                }
            }
            else if (!BroadcastWorldPacket(packet))
            {
                compatWorldPointVfxSendNotConnected += take;
                return;
            }
            compatWorldPointVfxSent += take;
        }

        /// <summary>
        /// Client path for host broadcasts. Batches that fail to read are counted as rejected, and
        /// batches owned by this client's own slot are counted and not replayed.
        /// </summary>
        private void HandleCompatWorldPointVfx(byte[] data)
        {
            if (!IsClient)
                return;
            byte owner;
            int count;
            if (!CompatWorldPointVfxWire.TryReadInto(
                    data, WireRevision, compatWorldPointVfxRecvScratch,
                    out owner, out count))
            {
                compatWorldPointVfxRejected++;
                return;
            }
            if (owner == mySlot)
            {
                compatWorldPointVfxOwnSlot += count;
                return;
            }
            ReplayCompatWorldPointVfxBatch(compatWorldPointVfxRecvScratch, count, owner);
        }

        /// <summary>
        /// Host path for client uplinks. The owner byte must equal the sending connection's
        /// assigned slot. The original bytes are rebroadcast unchanged, and only if at least one
        /// record actually spawned here, so a batch that is entirely duplicate is not forwarded.
        /// </summary>
        private void HandleCompatWorldPointVfxUplink(byte[] data, Peer connection)
        {
            if (!hosting || IsClient || connection == null)
                return;
            byte owner;
            int count;
            if (!CompatWorldPointVfxWire.TryReadInto(
                    data, WireRevision, compatWorldPointVfxRecvScratch,
                    out owner, out count))
            {
                compatWorldPointVfxRejected++;
                return;
            }
            if (owner != connection.assignedSlot)
            {
                compatWorldPointVfxRejected++;
                return;
            }
            int replayed = ReplayCompatWorldPointVfxBatch(
                compatWorldPointVfxRecvScratch, count, owner);
            if (replayed > 0 && !BroadcastWorldPacket(data))
                compatWorldPointVfxSendNotConnected += replayed;
        }

        /// <summary>
        /// Each record is checked against dedup by owner slot and eventSeq before its key is
        /// resolved. Every spawn is wrapped in BeginReplay and EndReplay, and a thrown spawn is
        /// counted without stopping the loop. The return value counts only records that actually
        /// spawned.
        /// </summary>
        internal int ReplayCompatWorldPointVfxBatch(
            CompatWorldPointVfxWire.Record[] records, int count, byte ownerSlot)
        {
            if (records == null || count <= 0)
                return 0;
            // Registers the default poof key before resolving, so a receiver that has not yet
            // played a poof itself can still resolve it.
            EnsureDefaultCompatWorldPointVfxRegistered();
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                CompatWorldPointVfxWire.Record record = records[i];
                compatWorldPointVfxReceived++;
                if (!compatWorldPointVfxDedup.TryAccept(ownerSlot, record.eventSeq))
                {
                    compatWorldPointVfxDuplicate++;
                    continue;
                }
                GameObject resolved;
                if (!CompatApi.WorldPointVfxResolver.TryResolvePrefab(
                        record.stableKey, out resolved))
                {
                    compatWorldPointVfxUnregistered++;
                    continue;
                }
                CompatWorldPointVfxGuard.BeginReplay();
                try
                {
                    SpawnManager.SpawnVFX(
                        resolved,
                        new Vector3(record.x, record.y, record.z),
                        Quaternion.Euler(0f, 0f, record.rotZ));
                    compatWorldPointVfxReplayed++;
                    spawned++;
                }
                catch (Exception)
                {
                    compatWorldPointVfxReplayFailures++;
                }
                finally
                {
                    CompatWorldPointVfxGuard.EndReplay();
                }
            }
            return spawned;
        }

        /// <summary>
        /// Records still queued are counted as not connected, and every slot is cleared so no stale
        /// record remains. Dedup history survives unless clearDedup is true.
        /// </summary>
        private void ResetCompatWorldPointVfxState(bool clearDedup)
        {
            if (clearDedup)
                compatWorldPointVfxDedup.Reset();
            compatWorldPointVfxSendNotConnected += compatWorldPointVfxQueueCount;
            for (int i = 0; i < 32; i++)
                compatWorldPointVfxQueue[i] = default(CompatWorldPointVfxWire.Record);
            compatWorldPointVfxQueueHead = 0;
            compatWorldPointVfxQueueCount = 0;
        }

        /// <summary>
        /// Both pickup types get the same transpiler, so their calls to PlayEffectOnActor go
        /// through PlayConsumablePickupVfx.
        /// </summary>
        private void InstallConsumablePickupVfxHooks(Harmony harmony)
        {
            var transpiler = new HarmonyMethod(
                typeof(EtgMultiplayerPlugin),
                nameof(ConsumablePickupVfxTranspiler));
            harmony.Patch(
                AccessTools.Method(typeof(HealthPickup), "Pickup",
                    new[] { typeof(PlayerController) }),
                transpiler: transpiler);
            harmony.Patch(
                AccessTools.Method(typeof(AmmoPickup), "Pickup",
                    new[] { typeof(PlayerController) }),
                transpiler: transpiler);
        }

        /// <summary>
        /// The actor call keeps its arguments in place, and an inserted Ldarg_0 adds the pickup as
        /// a trailing argument. The call becomes a static Call to the replacement. The call's
        /// labels move onto the inserted load, so jumps that targeted the call still run that load
        /// first.
        /// </summary>
        public static IEnumerable<CodeInstruction> ConsumablePickupVfxTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(GameActor), nameof(GameActor.PlayEffectOnActor),
                new[] { typeof(GameObject), typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) });
            var replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(PlayConsumablePickupVfx));
            foreach (var instruction in instructions)
            {
                if ((instruction.opcode == System.Reflection.Emit.OpCodes.Call ||
                     instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                    Equals(instruction.operand, original))
                {
                    var loadPickup = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    loadPickup.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return loadPickup;
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// The original effect is always played first and returned, so local visuals are unchanged.
        /// Relaying happens only for the primary player once local vitals are ready.
        /// </summary>
        public static GameObject PlayConsumablePickupVfx(
            GameActor actor,
            GameObject effect,
            Vector3 offset,
            bool attached,
            bool alreadyMiddleCenter,
            bool useHitbox,
            PickupObject pickup)
        {
            GameObject spawned = actor.PlayEffectOnActor(
                effect,
                offset,
                attached,
                alreadyMiddleCenter,
                useHitbox);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.LocalVitalsReady() ||
                actor != GameManager.Instance.PrimaryPlayer)
                return spawned;
            ConsumablePickupVfxKind kind;
            HealthPickup health = pickup as HealthPickup;
            AmmoPickup ammo = pickup as AmmoPickup;
            // Only the listed pickup ids are relayed, and only when the effect passed in is that
            // pickup's own heal, armor or ammo VFX. Any other effect returns before a sequence
            // number is used.
            if (health != null && (pickup.PickupObjectId == 73 ||
                pickup.PickupObjectId == 85 ||
                pickup.PickupObjectId == 120))
            {
                if (effect == health.healVFX)
                    kind = ConsumablePickupVfxKind.Healing;
                else if (effect == health.armorVFX)
                    kind = ConsumablePickupVfxKind.Armor;
                else
                    return spawned;
            }
            else if (ammo != null && (pickup.PickupObjectId == 78 ||
                pickup.PickupObjectId == 600) && effect == ammo.pickupVFX)
            {
                kind = ConsumablePickupVfxKind.Ammo;
            }
            else
            {
                return spawned;
            }
            // The local sequence skips 0 on wrap, the same way world-point eventSeq does.
            if (++plugin.consumablePickupVfxSequence == 0)
                ++plugin.consumablePickupVfxSequence;
            ConsumablePickupVfxEvent value = new ConsumablePickupVfxEvent
            {
                Slot = plugin.IsClient ? plugin.mySlot : (byte)0,
                Kind = kind,
                PickupId = (ushort)pickup.PickupObjectId,
                Sequence = plugin.consumablePickupVfxSequence
            };
            byte[] packet = ConsumablePickupVfxWire.Build(value, WireRevision);
            if (plugin.IsClient)
                plugin.SendWorldPacket(packet, plugin.manualPeer);
            else
                plugin.BroadcastWorldPacket(packet);
            return spawned;
        }

        /// <summary>
        /// The host accepts an uplink only from the matching slot, and only when the sequence is
        /// newer than the last one from that connection, using a wrapping signed difference. If the
        /// last was 10, then 10 or 9 is refused and 11 is accepted. The event is re-stamped with
        /// the host's own sequence before broadcast and local replay.
        /// </summary>
        private void HandleConsumablePickupVfxUplink(byte[] packet, Peer connection)
        {
            ConsumablePickupVfxEvent value = ConsumablePickupVfxWire.Read(packet);
            if (value.Slot != connection.assignedSlot || (connection.hasConsumablePickupVfxSequence
                && unchecked((int)(value.Sequence - connection.consumablePickupVfxSequence)) <= 0))
                return;
            connection.hasConsumablePickupVfxSequence = true;
            connection.consumablePickupVfxSequence = value.Sequence;
            if (++consumablePickupVfxSequence == 0)
                ++consumablePickupVfxSequence;
            value.Sequence = consumablePickupVfxSequence;
            BroadcastWorldPacket(ConsumablePickupVfxWire.Build(
                value, WireRevision));
            ReplayConsumablePickupVfx(value);
        }

        /// <summary>
        /// Clients compare against the last host sequence they saw, with the same wrapping rule.
        /// The sequence is recorded even for this client's own slot, whose event is not replayed
        /// because it already played locally.
        /// </summary>
        private void HandleConsumablePickupVfx(byte[] packet)
        {
            ConsumablePickupVfxEvent value = ConsumablePickupVfxWire.Read(packet);
            if (hasConsumablePickupVfxSeen
                && unchecked((int)(value.Sequence - consumablePickupVfxSeen)) <= 0)
                return;
            hasConsumablePickupVfxSeen = true;
            consumablePickupVfxSeen = value.Sequence;
            if (value.Slot != mySlot)
                ReplayConsumablePickupVfx(value);
        }

        /// <summary>
        /// The slot is mapped to a remote player id and that player's ghost render root. If no
        /// remote player has the slot, the root stays null and nothing spawns.
        /// </summary>
        private void ReplayConsumablePickupVfx(ConsumablePickupVfxEvent value)
        {
            GameObject renderRoot = null;
            int playerId = 0;
            foreach (KeyValuePair<int, Peer> pair in remotePlayers)
            {
                if (pair.Value.assignedSlot == value.Slot)
                {
                    playerId = pair.Key;
                    ghosts.TryGetValue(playerId, out renderRoot);
                    break;
                }
            }
            tk2dBaseSprite body = BodySpriteFor(playerId, renderRoot);
            if (body == null || renderRoot == null)
                return;
            // The effect is looked up again from the pickup database by id, so both ends must
            // agree on the pickup's VFX fields. A kind that is not Ammo is treated as health, with
            // Armor used for anything other than Healing.
            PickupObject pickup = PickupObjectDatabase.GetById(value.PickupId);
            GameObject effect = null;
            if (value.Kind == ConsumablePickupVfxKind.Ammo)
            {
                AmmoPickup ammo = pickup as AmmoPickup;
                if (ammo != null)
                    effect = ammo.pickupVFX;
            }
            else
            {
                HealthPickup health = pickup as HealthPickup;
                if (health != null)
                    effect = value.Kind == ConsumablePickupVfxKind.Healing
                        ? health.healVFX
                        : health.armorVFX;
            }
            if (effect == null)
                return;
            GameObject spawned = SpawnManager.SpawnVFX(effect, true);
            if (spawned == null)
                return;
            tk2dBaseSprite sprite = spawned.GetComponent<tk2dBaseSprite>();
            if (sprite == null)
                return;
            // The effect is centered on the ghost body and then parented to the ghost. After
            // attaching it to the body renderer, its local position is floored to a 0.0625 grid.
            sprite.PlaceAtPositionByAnchor(
                body.WorldCenter.ToVector3ZUp(0f),
                tk2dBaseSprite.Anchor.MiddleCenter);
            spawned.transform.parent = renderRoot.transform;
            sprite.HeightOffGround = 0.2f;
            body.AttachRenderer(sprite);
            spawned.transform.localPosition =
                spawned.transform.localPosition.QuantizeFloor(0.0625f);
        }

        /// <summary>
        /// When UpdatePlayerConsumables cannot be found, no patch is applied but the message is
        /// still logged.
        /// </summary>
        private void InstallConsumablesHudHooks(Harmony harmony)
        {
            MethodInfo update = AccessTools.Method(
                typeof(GameUIRoot), "UpdatePlayerConsumables");
            if (update != null)
            {
                harmony.Patch(
                    update,
                    postfix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin).
                            GetMethod(nameof(ConsumablesHudPostfix))));
            }
            LogBoth("Coin counter visibility hook applied (per-player wallet display).");
        }

        /// <summary>
        /// Shown only inside a loaded dungeon that is not the foyer, with a primary player that has
        /// a health component.
        /// </summary>
        private bool ConsumablesHudShouldShow()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Dungeon == null || gm.IsLoadingLevel)
                return false;
            if (gm.IsFoyer
                || gm.CurrentLevelOverrideState
                    == GameManager.LevelOverrideState.FOYER)
                return false;
            PlayerController primary = gm.PrimaryPlayer;
            if (primary == null || primary.healthHaver == null)
                return false;
            return true;
        }

        /// <summary>
        /// The HUD session is reset once the foyer has been shown continuously for 0.5 s of
        /// unscaled time, and only if something is cached. Whenever the HUD should show, the timer
        /// clears. States that are neither showing nor foyer, such as loading, leave the timer
        /// unchanged.
        /// </summary>
        private void TickConsumablesHudScope()
        {
            GameManager gm = GameManager.Instance;
            bool wantShow = ConsumablesHudShouldShow();
            if (wantShow)
            {
                consumablesHudFoyerSince = -1f;
                return;
            }
            if (gm == null
                || (!gm.IsFoyer
                    && gm.CurrentLevelOverrideState
                        != GameManager.LevelOverrideState.FOYER))
                return;
            if (consumablesHudFoyerSince < 0f)
                consumablesHudFoyerSince = Time.unscaledTime;
            if (Time.unscaledTime - consumablesHudFoyerSince
                < 0.5f)
                return;
            if (consumablesHudCached)
                ResetConsumablesHudSession();
        }
    }
}
