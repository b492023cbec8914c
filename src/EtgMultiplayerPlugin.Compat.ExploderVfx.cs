/*
 * Mirrors explosion visuals, projectile impact effects and attached cosmetic visuals between the
 * host and clients of a multiplayer session. A Harmony postfix on the explosion routine builds a
 * compact frame, passes it through a gate and sends it. A client sends to the host, which checks
 * the slot, replays the frame locally and rebroadcasts the same bytes, while clients only replay.
 * Persistent visuals go through a lazily built controller: local attach and detach produce
 * payloads, the host relays peer uplinks to the other peers and can send a snapshot to one peer,
 * and a per-frame tick applies records owned by other slots. Projectile impacts are captured by
 * hooks on Projectile methods, filtered by a guard, a burst limiter and per-projectile sender
 * state, then relayed by the host and deduplicated by receiver state before they play.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Passed as the revision argument to every wire encode, read and snapshot call in this
        /// file, so the sending and receiving sides always use the same value.
        /// </summary>
        internal const int WireRevision = 255;

        /// <summary>
        /// Per-process explosion frame counter; it skips zero when it wraps, so a sent frame never
        /// carries sequence 0.
        /// </summary>
        private uint compatExploderVfxSequence = 0;
        /// <summary>
        /// Nesting depth of ReplayCompatExploderVisual, read by the capture gate so work done while
        /// a received frame is replayed can be told apart from local explosions.
        /// </summary>
        private static int compatExploderReplayDepth;
        /// <summary>
        /// Next slot of the eight-entry sound emitter ring, always kept in 0..7.
        /// </summary>
        private int compatExplosionSoundCursor;
        private UnityCompatPersistentVisualHost compatPersistentVisualHost;
        private CompatPersistentVisualController compatPersistentVisualController;
        /// <summary>
        /// Passed to the impact capture guard together with the shadow depths.
        /// </summary>
        private static int compatProjectileImpactReplayDepth;


        /// <summary>
        /// Non-null while a native explosion scope is open on this thread, and then reported to the
        /// capture gate as active.
        /// </summary>
        [ThreadStatic] private static NativeExplosionScope nativeExplosionScope;
        /// <summary>
        /// Source of the explosion now running; it takes precedence over
        /// pendingPlayerExplosionSource when the owning player is chosen.
        /// </summary>
        [ThreadStatic] private static PlayerExplosionSource activePlayerExplosionSource;

        private static readonly List<UnityEngine.Object> shadowEffectFrames;
        private readonly CompatExploderVfxGate compatExploderVfxGate = new
            CompatExploderVfxGate();
        /// <summary>
        /// Maps effect-name hashes to prefabs. It is filled only from explosions captured on this
        /// process, so a received hash resolves only if this side has already produced the same
        /// effect itself.
        /// </summary>
        private readonly Dictionary<uint, GameObject> compatExploderEffectPrefabs =
            new Dictionary<uint, GameObject>();
        /// <summary>
        /// Reusable sound emitter objects, so each blast sound does not create a new GameObject.
        /// </summary>
        private readonly GameObject[] compatExplosionSoundPool =
            new GameObject[8];
        /// <summary>
        /// Reused every tick to copy the active records. It starts with room for the controller's
        /// active cap, so a full set normally fits without growing.
        /// </summary>
        private readonly List<CompatPersistentVisualRecord>
            compatPersistentVisualTickScratch =
            new List<CompatPersistentVisualRecord>(
                CompatPersistentVisualState.ActiveCap);
        private readonly CompatProjectileImpactVfxSenderState
            compatProjectileImpactSender = new
                CompatProjectileImpactVfxSenderState();
        private readonly CompatProjectileImpactVfxReceiverState
            compatProjectileImpactReceiver = new
                CompatProjectileImpactVfxReceiverState();
        private readonly CompatProjectileImpactVfxBurstLimiter
            compatProjectileImpactSenderLimiter = new
                CompatProjectileImpactVfxBurstLimiter();

        /// <summary>
        /// Harmony postfix on the explosion routine. It only captures while a session runs on a
        /// host or on a client that already has a nonzero slot, and it lets the gate drop echoes,
        /// shadow-player effects and replays before any frame is built.
        /// </summary>
        public static void CompatExploderVfxPostfix(
            Vector3 position,
            ExplosionData data,
            Vector2 sourceNormal,
            CoreDamageTypes damageTypes)
        {
            if (data == null) return;
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return;
            if (!plugin.hosting && !plugin.IsClient) return;
            if (plugin.IsClient && plugin.mySlot == 0) return;
            var dungeonDefault =
                GameManager.HasInstance &&
                GameManager.Instance.Dungeon != null &&
                GameManager.Instance.Dungeon.sharedSettingsPrefab != null
                    ? GameManager.Instance.Dungeon.sharedSettingsPrefab.
                        DefaultExplosionData
                    : null;
            // An explosion flagged to use the default, but called with other data, is not
            // captured. Only the call whose data is the dungeon default object itself goes
            // through, and it is then flagged as that default.
            if (data.useDefaultExplosion && dungeonDefault != null &&
                !ReferenceEquals(data, dungeonDefault)) return;
            // The source player comes from the active explosion source, then from the pending one;
            // if neither is set it is null and is not treated as a shadow source.
            var source = activePlayerExplosionSource != null
                ? activePlayerExplosionSource.player
                : pendingPlayerExplosionSource != null
                    ? pendingPlayerExplosionSource.player
                    : null;
            bool shadowSource = source != null && IsShadowPlayer(source);
            bool shadowFrame = false;
            // A frame counts as shadow only when the innermost entry on the effect-frame stack is
            // a live Projectile that belongs to a shadow.
            if (shadowEffectFrames.Count > 0 &&
                shadowEffectFrames[shadowEffectFrames.Count - 1]
                    is Projectile frameProjectile &&
                frameProjectile != null &&
                IsShadowProjectile(frameProjectile))
                shadowFrame = true;
            bool nativeScopeActive = nativeExplosionScope != null;
            // Environment.TickCount wraps negative after about 24.8 days; the unchecked cast keeps
            // the bit pattern as an unsigned millisecond clock for the gate.
            uint nowMs = unchecked((uint)Environment.TickCount);
            if (plugin.compatExploderVfxGate.ShouldSuppressCapture(
                shadowSource,
                shadowFrame,
                shadowActionDepth,
                shadowEffectDepth,
                compatExploderReplayDepth,
                nativeScopeActive,
                0,
                nowMs,
                out CompatExploderSuppressReason ignored))
                return;
            plugin.CaptureCompatExploderVfx(
                position,
                data,
                sourceNormal,
                damageTypes,
                dungeonDefault,
                nowMs);
        }

        /// <summary>
        /// Turns an explosion into a wire frame. It caches the effect prefab by name hash, packs
        /// the ExplosionData options into flag bits, checks radius and shake values, takes the next
        /// sequence, asks the gate to accept the send, then encodes and sends it by role.
        /// </summary>
        private void CaptureCompatExploderVfx(
            Vector3 position,
            ExplosionData data,
            Vector2 sourceNormal,
            CoreDamageTypes damageTypes,
            ExplosionData defaultData,
            uint nowMs)
        {
            uint effectHash = 0;
            if (data.effect != null)
            {
                effectHash = CompatExploderVfxWire.HashEffectName(
                    data.effect.name);
                // Hash zero means no effect and is never cached. For a hash already present, the
                // first prefab stored stays in place.
                if (effectHash != 0 &&
                    !compatExploderEffectPrefabs.ContainsKey(effectHash))
                    compatExploderEffectPrefabs[effectHash] = data.effect;
            }
            byte flags = 0;
            if (data.playDefaultSFX) flags |= (byte)
                CompatExploderVfxWire.Flag.PlayDefaultSfx;
            if (data.rotateEffectToNormal) flags |= (byte)
                CompatExploderVfxWire.Flag.RotateEffectToNormal;
            if (data.doScreenShake) flags |= (byte)
                CompatExploderVfxWire.Flag.ShakeCamera;
            if (data.isFreezeExplosion ||
                (damageTypes & CoreDamageTypes.Ice) != 0) flags |=
                (byte)CompatExploderVfxWire.Flag.GeneratesIce;
            // A frame is marked as the dungeon default both when the default flag is set and when
            // the data object is the dungeon default itself.
            if (data.useDefaultExplosion ||
                (defaultData != null && ReferenceEquals(data, defaultData))) flags |=
                (byte)CompatExploderVfxWire.Flag.
                    SuppressDungeonDefaultDuplicate;
            float radius = data.damageRadius;
            // A radius that is NaN, infinite, negative or above 64 drops the whole frame instead
            // of being clamped.
            if (float.IsNaN(radius) || float.IsInfinity(radius) ||
                radius < 0f || radius > 64f) return;
            float shakeMagnitude = 0f;
            float shakeTime = 0f;
            // Shake values are clamped rather than rejected: a magnitude of 12 becomes 10, −1
            // becomes 0, and a time of 7 becomes 5. Both stay zero when shake is off or no shake
            // settings exist.
            if (data.doScreenShake && data.ss != null)
            {
                shakeMagnitude = data.ss.magnitude;
                shakeTime = data.ss.time;
                if (float.IsNaN(shakeMagnitude) ||
                    float.IsInfinity(shakeMagnitude) || shakeMagnitude < 0f)
                    shakeMagnitude = 0f;
                else if (shakeMagnitude > 10f)
                    shakeMagnitude = 10f;
                if (float.IsNaN(shakeTime) || float.IsInfinity(shakeTime) ||
                    shakeTime < 0f) shakeTime = 0f;
                else if (shakeTime > 5f)
                    shakeTime = 5f;
            }
            // At uint.MaxValue the increment yields 0, so it is incremented again and the next
            // frame gets 1.
            if (++compatExploderVfxSequence == 0)
                ++compatExploderVfxSequence;
            var frame = new CompatExploderVfxWire.Frame
            {
                OwnerSlot = IsClient ? mySlot : (byte)0,
                Flags = flags,
                Sequence = compatExploderVfxSequence,
                X = position.x, Y = position.y,
                NormalX = sourceNormal.x, NormalY = sourceNormal.y,
                Radius = radius,
                ShakeMagnitude = shakeMagnitude,
                ShakeTime = shakeTime,
                EffectHash = effectHash
            };
            // The gate may reject the frame, for example by rate or duplication. It takes the
            // frame by ref, so it may also change fields before encoding.
            if (!compatExploderVfxGate.TryAcceptSend(
                ref frame, 0, nowMs,
                out CompatExploderSuppressReason reason)) return;
            var payload = CompatExploderVfxWire.Encode(
                frame, WireRevision);
            if (payload == null) return;
            if (IsClient) TrySendWorldPacketToPeer(payload, manualPeer);
            else BroadcastWorldPacket(payload);
        }

        /// <summary>
        /// Host-side handler for explosion frames sent up by clients. The owner slot must equal the
        /// slot assigned to the sending connection, so a peer can only report its own explosions.
        /// Accepted frames play on the host and the unchanged bytes are broadcast.
        /// </summary>
        private void HandleCompatExploderVfxUplink(
            byte[] data, Peer connection)
        {
            if (!hosting || IsClient || !sessionStarted ||
                connection == null) return;
            if (!CompatExploderVfxWire.TryRead(
                data, WireRevision, out var frame)) return;
            if (frame.OwnerSlot != connection.assignedSlot) return;
            if (!compatExploderVfxGate.TryAcceptReceive(
                ref frame, 0, false,
                out CompatExploderSuppressReason ignored)) return;
            ReplayCompatExploderVisual(ref frame);
            BroadcastWorldPacket(data);
        }

        /// <summary>
        /// Client-side handler for frames broadcast by the host. The gate receives this client's
        /// slot and the from-host flag so it can judge the owner against the local player.
        /// </summary>
        private void HandleCompatExploderVfx(byte[] data)
        {
            if (!IsClient || !sessionStarted) return;
            if (!CompatExploderVfxWire.TryRead(
                data, WireRevision, out var frame)) return;
            if (!compatExploderVfxGate.TryAcceptReceive(
                ref frame, mySlot, true,
                out CompatExploderSuppressReason ignored)) return;
            ReplayCompatExploderVisual(ref frame);
        }

        /// <summary>
        /// Plays a received explosion frame: the cached prefab for its hash, or else the dungeon's
        /// default explosion effect, plus debris launches, scorch layering and an optional blast
        /// sound. The replay depth is raised for the whole body and lowered in finally, even if
        /// spawning throws.
        /// </summary>
        private void ReplayCompatExploderVisual(
            ref CompatExploderVfxWire.Frame frame)
        {
            ++compatExploderReplayDepth;
            try
            {
                GameObject effect = null;
                if (frame.EffectHash != 0)
                    compatExploderEffectPrefabs.TryGetValue(frame.EffectHash,
                        out effect);
                if (effect == null &&
                    GameManager.HasInstance &&
                    GameManager.Instance.Dungeon != null &&
                    GameManager.Instance.Dungeon.sharedSettingsPrefab != null &&
                    GameManager.Instance.Dungeon.sharedSettingsPrefab.
                        DefaultExplosionData != null)
                    effect = GameManager.Instance.Dungeon.
                        sharedSettingsPrefab.DefaultExplosionData.effect;
                var position = new Vector3(
                    frame.X, frame.Y, frame.Y);
                var normal = new Vector2(frame.NormalX, frame.NormalY);
                // The prefab has to pass ExplosionVisualPrefabSafe before it is spawned. When it
                // fails or no effect resolves, only the sound part can still play.
                if (effect != null && ExplosionVisualPrefabSafe(effect, 0))
                {
                    // The effect is rotated to the normal only when the flag is set and the normal
                    // is nonzero. A normal of (0,1) gives a Z rotation of 90 degrees.
                    var rotation = (frame.Flags &
                            (byte)CompatExploderVfxWire.Flag.
                                RotateEffectToNormal) != 0 &&
                        normal != Vector2.zero
                        ? Quaternion.Euler(0f, 0f, normal.ToAngle())
                        : Quaternion.identity;
                    var visual = SpawnManager.SpawnVFX(
                        effect, position, rotation);
                    if (visual != null)
                    {
                        var launchers = visual
                            .GetComponentsInChildren<
                                ExplosionDebrisLauncher>();
                        // Debris launchers fire in their default direction when the normal is
                        // zero, and along the normal otherwise.
                        for (int index = 0; index < launchers.Length; index++)
                        {
                            if (normal == Vector2.zero)
                                launchers[index].Launch();
                            else launchers[index].Launch(normal);
                        }
                        // A child named "scorch" is moved, with its children, to the BG_Critical
                        // layer.
                        var scorch = visual.transform.Find("scorch");
                        if (scorch != null)
                            scorch.gameObject.SetLayerRecursively(
                                LayerMask.NameToLayer("BG_Critical"));
                    }
                }
                if ((frame.Flags &
                    (byte)CompatExploderVfxWire.Flag.PlayDefaultSfx) != 0)
                {
                    // The blast event is posted on a pooled emitter placed at the explosion, so
                    // the sound plays at that spot.
                    var emitter = RentCompatExplosionSoundEmitter(position);
                    if (emitter != null)
                        AkSoundEngine.PostEvent(
                            "Play_WPN_grenade_blast_01", emitter);
                }
            }
            finally { --compatExploderReplayDepth; }
        }

        /// <summary>
        /// Hands out emitters round-robin from the eight-slot pool and creates one lazily when a
        /// slot is empty. With the cursor at 7, slot 7 is returned and the cursor goes back to 0,
        /// so a ninth sound in quick succession moves emitter 0 to the new position.
        /// </summary>
        private GameObject RentCompatExplosionSoundEmitter(Vector3 position)
        {
            int emitterIndex = compatExplosionSoundCursor;
            compatExplosionSoundCursor =
                (compatExplosionSoundCursor + 1) % 8;
            var emitter =
                compatExplosionSoundPool[emitterIndex];
            if (emitter == null)
            {
                emitter = new GameObject(
                    "EtgmCompatExplosionSound_" + emitterIndex);
                compatExplosionSoundPool[emitterIndex] = emitter;
            }
            emitter.transform.position = position;
            return emitter;
        }

        /// <summary>
        /// Resets the gate, destroys every pooled emitter and rewinds the cursor. The effect prefab
        /// cache is left as it is.
        /// </summary>
        private void ClearCompatExploderVfx()
        {
            compatExploderVfxGate.Clear();
            for (int index = 0; index < 8; index++)
            {
                if (compatExplosionSoundPool[index] != null)
                {
                    UnityEngine.Object.Destroy(
                        compatExplosionSoundPool[index], 0f);
                    compatExplosionSoundPool[index] = null;
                }
            }
            compatExplosionSoundCursor = 0;
        }

        /// <summary>
        /// Creates the visual host and controller on first use. Before that, it replaces the
        /// default visual asset resolver with the adapter, but only while the default one is still
        /// active.
        /// </summary>
        private CompatPersistentVisualController
            EnsureCompatPersistentVisualController()
        {
            if (ReferenceEquals(
                CompatApi.ActiveVisualAssetResolver,
                CompatApi.DefaultVisualAssets))
                CompatApi.SetVisualAssetResolver(
                    VisualAssetResolverAdapter.Instance);
            if (compatPersistentVisualController == null)
            {
                compatPersistentVisualHost =
                    new UnityCompatPersistentVisualHost(this);
                compatPersistentVisualController =
                    new CompatPersistentVisualController(
                        null, compatPersistentVisualHost);
            }
            return compatPersistentVisualController;
        }

        /// <summary>
        /// Publishes a locally owned attached visual. It returns false when no session is running,
        /// local vitals are not ready, or the controller refuses the record; otherwise the payload
        /// goes to the host from a client or to all peers from the host.
        /// </summary>
        internal bool PublishCompatPersistentVisualAttach(
            uint instanceId,
            string assetKey,
            Vector3 localOffset,
            Vector3 localScale,
            Color32 tint,
            bool visible,
            bool flipX,
            bool flipY,
            bool attachToBody,
            short sortingOrder)
        {
            if (!sessionStarted) return false;
            if (!LocalVitalsReady()) return false;
            var controller = EnsureCompatPersistentVisualController();
            var record = new CompatPersistentVisualRecord
            {
                Slot = IsClient ? mySlot : (byte)0,
                Flags = (byte)((visible ? 1 : 0) |
                    (flipX ? 2 : 0) | (flipY ? 4 : 0) |
                    (attachToBody ? 8 : 0)),
                InstanceId = instanceId,
                OffsetX = localOffset.x, OffsetY = localOffset.y,
                OffsetZ = localOffset.z,
                ScaleX = localScale.x, ScaleY = localScale.y,
                ScaleZ = localScale.z,
                ColorR = tint.r, ColorG = tint.g, ColorB = tint.b,
                ColorA = tint.a,
                SortingOrder = sortingOrder,
                AssetKey = assetKey
            };
            if (!controller.TryLocalAttach(
                ref record, WireRevision,
                out byte[] payload)) return false;
            if (IsClient) SendWorldPacket(payload, manualPeer);
            else BroadcastWorldPacket(payload);
            return true;
        }

        /// <summary>
        /// Detaches a visual this side published. Without a controller nothing can have been
        /// attached through it, so the call returns false without building one.
        /// </summary>
        internal bool PublishCompatPersistentVisualDetach(uint instanceId)
        {
            if (!sessionStarted) return false;
            if (!LocalVitalsReady()) return false;
            if (compatPersistentVisualController == null) return false;
            byte slot = IsClient ? mySlot : (byte)0;
            if (!compatPersistentVisualController.TryLocalDetach(
                slot, instanceId, WireRevision,
                out byte[] payload)) return false;
            if (IsClient) SendWorldPacket(payload, manualPeer);
            else BroadcastWorldPacket(payload);
            return true;
        }

        /// <summary>
        /// Host relay for attached-visual packets from clients. The packet's envelope binding must
        /// match the connection and the slot must be 1 to 3. Only packets the controller reports as
        /// published are rewrapped with the host floor counter and sent to every other peer that
        /// has a slot.
        /// </summary>
        private void HandleCompatPersistentVisualUplink(
            byte[] packet, Peer connection)
        {
            if (connection == null ||
                currentEnvelopeBinding != connection.originBinding) return;
            if (connection.assignedSlot < 1 ||
                connection.assignedSlot > 3) return;
            var controller = EnsureCompatPersistentVisualController();
            if (!controller.HandleHostUplink(
                packet, (byte)connection.assignedSlot,
                WireRevision,
                out bool published)) return;
            if (!published) return;
            var broadcast = WrapPoseForOrigin(
                packet, unchecked((ushort)hostFloorCounter),
                connection.originBinding);
            foreach (var peer in peers.Values)
                if (!ReferenceEquals(peer, connection) &&
                    peer.assignedSlot > 0)
                    SendTo(broadcast, peer.handle);
        }

        /// <summary>
        /// Clients apply host packets through the controller, passing their own slot; the host
        /// ignores this path.
        /// </summary>
        private void ReceiveCompatPersistentVisual(byte[] packet)
        {
            if (!IsClient) return;
            var controller = EnsureCompatPersistentVisualController();
            controller.ApplyFromHost(
                packet, mySlot, WireRevision);
        }

        /// <summary>
        /// Sends the host's current attached-visual state to a single peer, in one snapshot packet.
        /// Nothing is sent on clients, before the session starts, or before any controller exists.
        /// </summary>
        private void ReplayCompatPersistentVisualsTo(PeerHandle target)
        {
            if (IsClient || !sessionStarted ||
                compatPersistentVisualController == null) return;
            var snapshot =
                compatPersistentVisualController.BuildSnapshotPacket(
                    WireRevision);
            if (snapshot != null) SendWorldPacket(snapshot, target);
        }

        /// <summary>
        /// Per-frame sync of remote attached visuals. Leaving the session, a blocked client
        /// recovery, or a level load clears all of them. Otherwise the active records are copied so
        /// the host can be changed while the list is walked, and records owned by this side's own
        /// slot are skipped.
        /// </summary>
        private void TickCompatPersistentVisuals()
        {
            if (compatPersistentVisualController == null ||
                compatPersistentVisualController.ActiveCount == 0) return;
            if (!sessionStarted ||
                ClientRecoveryBlocked || GameManager.Instance.IsLoadingLevel)
            {
                ClearCompatPersistentVisuals();
                return;
            }
            byte ownSlot = IsClient ? mySlot : (byte)0;
            compatPersistentVisualController.CopyActiveRecords(
                compatPersistentVisualTickScratch);
            for (int index = 0; index <
                compatPersistentVisualTickScratch.Count; index++)
            {
                var record = compatPersistentVisualTickScratch[index];
                if (record.Slot == ownSlot) continue;
                // A record whose asset key does not resolve is skipped for this tick and is tried
                // again on the next.
                if (CompatApi.TryResolvePersistentVisualAsset(
                    record.AssetKey, out var asset) && asset != null)
                    compatPersistentVisualHost.AttachOrUpdateVisual(
                        record.Slot, record.InstanceId, asset, ref record);
            }
            // Emptied after use so the scratch list does not keep records alive between ticks.
            compatPersistentVisualTickScratch.Clear();
        }

        private void ClearCompatPersistentVisualSlot(int slot)
        {
            if (compatPersistentVisualController == null) return;
            // Slots outside 0..3 are ignored before the byte cast.
            if (slot < 0 || slot > 3) return;
            compatPersistentVisualController.ClearSlot((byte)slot);
        }

        private void ClearCompatPersistentVisuals()
        {
            if (compatPersistentVisualController == null) return;
            compatPersistentVisualController.ClearAll();
            compatPersistentVisualTickScratch.Clear();
        }

        /// <summary>
        /// Hooks Projectile's hit-effect, midair-death, destruction and lifecycle methods. Each
        /// patch is applied only when the method is found, so a missing method just leaves that
        /// impact kind unsynced. DieInAir is looked up by its four-bool signature.
        /// </summary>
        private void InstallCompatProjectileImpactVfxHooks(Harmony harmony)
        {
            var type = typeof(EtgMultiplayerPlugin);
            var tileMap = AccessTools.Method(
                typeof(Projectile), "HandleHitEffectsTileMap");
            if (tileMap != null)
                harmony.Patch(tileMap, postfix: new HarmonyMethod(
                    type, "CompatProjectileImpactTilePostfix"));
            var enemy = AccessTools.Method(
                typeof(Projectile), "HandleHitEffectsEnemy");
            if (enemy != null)
                harmony.Patch(enemy, postfix: new HarmonyMethod(
                    type, nameof(
                        CompatProjectileImpactEnemyPostfix)));
            var objectImpact = AccessTools.Method(
                typeof(Projectile), "HandleHitEffectsObject");
            if (objectImpact != null)
                harmony.Patch(objectImpact, postfix: new HarmonyMethod(
                    type, nameof(
                        CompatProjectileImpactObjectPostfix)));
            var dieInAir = AccessTools.Method(
                typeof(Projectile), "DieInAir",
                new[] { typeof(bool), typeof(bool), typeof(bool),
                    typeof(bool) });
            if (dieInAir != null)
                harmony.Patch(dieInAir, prefix: new HarmonyMethod(
                    type, nameof(
                        CompatProjectileDieInAirPrefix)));
            var destruction = AccessTools.Method(
                typeof(Projectile), "HandleDestruction");
            if (destruction != null)
                harmony.Patch(destruction, prefix: new HarmonyMethod(
                    type, nameof(
                        CompatProjectileDestructionPrefix)));
            // The same reset prefix runs on spawn, despawn and destroy, so sender state keyed by
            // the instance ID does not carry from one use of a projectile object to the next.
            foreach (var methodName in new[] {
                "OnSpawned", "OnDespawned", "OnDestroy" })
            {
                var method = AccessTools.Method(
                    typeof(Projectile), methodName);
                if (method != null)
                    harmony.Patch(method, prefix: new HarmonyMethod(
                        type, nameof(
                            CompatProjectileLifecycleResetPrefix)));
            }
        }

        public static void CompatProjectileLifecycleResetPrefix(
            Projectile __instance)
        {
            var plugin = Instance;
            if (plugin != null && __instance != null)
                plugin.compatProjectileImpactSender.ForgetProjectile(
                    __instance.GetInstanceID());
        }

        public static void CompatProjectileImpactEnemyPostfix(
            Projectile __instance,
            CollisionData lcr,
            bool playProjectileDeathVfx)
        {
            var plugin = Instance;
            if (plugin == null || __instance == null || lcr == null) return;
            byte flags = playProjectileDeathVfx
                ? (byte)CompatProjectileImpactVfxWire.Flag.PlayDeathVfx
                : (byte)0;
            plugin.CaptureCompatProjectileImpactVfx(
                __instance, (byte)CompatProjectileImpactVfxWire.
                    ImpactKind.Enemy, flags, lcr.Contact, lcr.Normal);
        }

        public static void CompatProjectileImpactObjectPostfix(
            Projectile __instance,
            CollisionData lcr,
            bool playProjectileDeathVfx)
        {
            var plugin = Instance;
            if (plugin == null || __instance == null || lcr == null) return;
            byte flags = playProjectileDeathVfx
                ? (byte)CompatProjectileImpactVfxWire.Flag.PlayDeathVfx
                : (byte)0;
            plugin.CaptureCompatProjectileImpactVfx(
                __instance, (byte)CompatProjectileImpactVfxWire.
                    ImpactKind.Object, flags, lcr.Contact, lcr.Normal);
        }

        /// <summary>
        /// Mirrors the midair-death effect checks before capture. An early kill is skipped only
        /// when there is no early-death override and midair VFX are suppressed; a normal midair
        /// death is skipped whenever they are suppressed. Rotation and flip come from the
        /// projectile's hit-effect settings and sprite.
        /// </summary>
        public static void CompatProjectileDieInAirPrefix(
            Projectile __instance,
            bool suppressInAirEffects,
            bool killedEarly)
        {
            var plugin = Instance;
            if (plugin == null || __instance == null ||
                suppressInAirEffects) return;
            if (__instance.hitEffects == null) return;
            if (killedEarly &&
                __instance.hitEffects.overrideEarlyDeathVfx == null &&
                __instance.hitEffects.suppressMidairDeathVfx) return;
            if (!killedEarly &&
                __instance.hitEffects.suppressMidairDeathVfx) return;
            var vfxKind = killedEarly
                ? CompatProjectileImpactVfxWire.ImpactKind.MidairEarlyKill
                : CompatProjectileImpactVfxWire.ImpactKind.MidairDeath;
            byte flags = 0;
            if (__instance.hitEffects.midairInheritsRotation) flags |=
                (byte)CompatProjectileImpactVfxWire.Flag.InheritRotation;
            if (__instance.hitEffects.midairInheritsFlip &&
                __instance.sprite != null)
            {
                if (__instance.sprite.FlipX) flags |=
                    (byte)CompatProjectileImpactVfxWire.Flag.InheritFlipX;
                if (__instance.sprite.FlipY) flags |=
                    (byte)CompatProjectileImpactVfxWire.Flag.InheritFlipY;
            }
            var transform = __instance.transform;
            var position = transform != null
                ? transform.position : Vector3.zero;
            // A midair death has no contact, so the transform position and a zero normal are sent;
            // the receiver then takes the angle from the projectile's rotation.
            plugin.CaptureCompatProjectileImpactVfx(
                __instance, (byte)vfxKind,
                flags,
                new Vector2(position.x, position.y), Vector2.zero);
        }

        /// <summary>
        /// Captures a self-destruction only for projectiles that have death VFX. The center comes
        /// from the rigidbody, then the transform, then the origin.
        /// </summary>
        public static void CompatProjectileDestructionPrefix(
            Projectile __instance)
        {
            var plugin = Instance;
            if (plugin == null || __instance == null) return;
            if (__instance.hitEffects == null ||
                !__instance.hitEffects.HasProjectileDeathVFX) return;
            var body = __instance.specRigidbody;
            var center =
                body != null
                    ? body.UnitCenter
                    : __instance.transform != null
                        ? new Vector2(__instance.transform.position.x,
                            __instance.transform.position.y)
                        : Vector2.zero;
            plugin.CaptureCompatProjectileImpactVfx(
                __instance, (byte)CompatProjectileImpactVfxWire.
                    ImpactKind.SelfDestruction, 0, center, Vector2.zero);
        }

        /// <summary>
        /// Common impact sender. Capture requires an active, unsettled, non-loading session, and
        /// the guard then sorts out shadow and replay cases. A gun ID is chosen, bursts are limited
        /// per gun, kind and position, and the sender state may reject a repeat for the same
        /// projectile before the event is built and sent by role.
        /// </summary>
        private void CaptureCompatProjectileImpactVfx(
            Projectile projectile,
            byte kind,
            byte flags,
            Vector2 position,
            Vector2 normal)
        {
            var manager = GameManager.HasInstance
                ? GameManager.Instance : null;
            var primary = manager != null ? manager.PrimaryPlayer : null;
            bool materialized =
                (IsClient || hosting) && sessionStarted &&
                !settlementPending && !settlementFinalized &&
                !CheckpointLocalBlocked && manager != null &&
                !manager.IsLoadingLevel;
            var owner = projectile.Owner;
            bool localTrueProjectile =
                primary != null && ReferenceEquals(owner, primary);
            bool shadowSource = IsShadowProjectile(projectile);
            bool shadowActor = IsShadowPlayer(owner);
            bool playerSprayVisual =
                localTrueProjectile &&
                ShadowDrawsPlayerShot(primary, projectile);
            if (!CompatProjectileImpactVfxGuard.ShouldCapture(
                materialized, localTrueProjectile, shadowSource, shadowActor,
                shadowActionDepth, shadowEffectDepth,
                compatProjectileImpactReplayDepth, playerSprayVisual,
                projectile.SuppressHitEffects)) return;
            if (projectile.hitEffects == null) return;
            // The gun comes from the shot-source lookup, then from PossibleSourceGun. When neither
            // gives an ID, the trap owner family stands in for it on the wire.
            int sourceGunPickupId = PlayerShotSourceId(projectile);
            if (sourceGunPickupId < 0 && projectile.PossibleSourceGun != null)
                sourceGunPickupId = projectile.PossibleSourceGun.PickupObjectId;
            ushort wireGun = sourceGunPickupId >= 0
                ? ToWireGunId(sourceGunPickupId)
                : (ushort)TrapOwnerFamily;
            if (!compatProjectileImpactSenderLimiter.Allow(
                ImpactVfxNowSeconds(), wireGun, kind, position.x, position.y))
                return;
            // Supplies the event key and sequence carried in the packet; a false result means this
            // projectile's event is not sent.
            if (!compatProjectileImpactSender.TryRecord(
                projectile.GetInstanceID(), kind,
                flags, out uint eventKey, out uint sequence)) return;
            var velocity =
                projectile.specRigidbody != null
                    ? projectile.specRigidbody.Velocity
                    : Vector2.zero;
            // With a contact normal the angle is its direction, so (−1,0) gives 180 degrees;
            // without one, the projectile's Z rotation is used.
            float angle = normal != Vector2.zero
                ? Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg
                : projectile.transform != null
                    ? projectile.transform.eulerAngles.z : 0f;
            var payload = new CompatProjectileImpactVfxEvent
            {
                Slot = IsClient ? mySlot : (byte)0,
                Kind = kind,
                Sequence = sequence,
                ProjectileEventKey = eventKey,
                WireGunId = wireGun,
                Flags = flags,
                PosX = position.x, PosY = position.y,
                NormalX = normal.x, NormalY = normal.y,
                VelX = velocity.x, VelY = velocity.y,
                RotationDeg = angle
            };
            var packet = CompatProjectileImpactVfxWire.Build(
                ref payload, WireRevision);
            if (packet == null) return;
            if (IsClient)
                SendWorldPacket(packet, manualPeer);
            else BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Host relay for client impact packets. The packet must be exactly 48 bytes, byte 5 must
        /// equal the connection's slot, and the envelope binding must match. The host plays the
        /// impact itself first and relays it only when the receiver accepts it.
        /// </summary>
        private void HandleCompatProjectileImpactVfxUplink(
            byte[] packet, Peer connection)
        {
            if (connection == null || packet == null ||
                packet.Length != 48)
                return;
            if (packet[5] != connection.assignedSlot ||
                currentEnvelopeBinding != connection.originBinding) return;
            if (!ReceiveCompatProjectileImpactVfx(packet)) return;
            var broadcast = WrapPoseForOrigin(
                packet, unchecked((ushort)hostFloorCounter),
                connection.originBinding);
            foreach (var peer in peers.Values)
                if (!ReferenceEquals(peer, connection) &&
                    peer.assignedSlot > 0) SendTo(broadcast, peer.handle);
        }

        /// <summary>
        /// Decodes an impact event and accepts it only if the shooter peer for its slot exists and
        /// belongs to the current envelope binding. The receiver state then filters repeats before
        /// the visual plays.
        /// </summary>
        private bool ReceiveCompatProjectileImpactVfx(byte[] packet)
        {
            if (!CompatProjectileImpactVfxWire.TryRead(
                packet, WireRevision, out var payload)) return false;
            byte ownSlot = IsClient ? mySlot : (byte)0;
            var actor = PlayerShotPeer(payload.Slot);
            if (actor == null ||
                actor.originBinding != currentEnvelopeBinding)
                return false;
            if (!compatProjectileImpactReceiver.TryAccept(
                ownSlot, currentEnvelopeBinding, ref payload))
                return false;
            PlayCompatProjectileImpactVfxVisual(ref payload);
            return true;
        }

        /// <summary>
        /// Finds the hit-effect pool of a wire gun: the default module's current projectile, or
        /// else the first volley projectile. It returns null for the trap family, for an unknown
        /// gun, or when no projectile is found.
        /// </summary>
        private ProjectileImpactVFXPool ResolveCompatImpactVfxPool(
            ushort wireGunId)
        {
            if (wireGunId == TrapOwnerFamily) return null;
            var gun = ResolveWireGun(wireGunId);
            if (gun == null) return null;
            var projectile =
                gun.DefaultModule != null
                    ? gun.DefaultModule.GetCurrentProjectile()
                    : null;
            if (projectile == null && gun.Volley != null &&
                gun.Volley.projectiles != null &&
                gun.Volley.projectiles.Count > 0 &&
                gun.Volley.projectiles[0] != null)
                projectile =
                    gun.Volley.projectiles[0].GetCurrentProjectile();
            return projectile != null
                ? projectile.hitEffects
                : null;
        }
    }
}
