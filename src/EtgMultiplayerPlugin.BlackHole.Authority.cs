/*
 * Mirrors two kinds of weapon presentation across a networked session: enemy-sprite frames that a
 * peer sends for a suction visual, and black hole fields owned by another player. Incoming sprite
 * frames are checked against the sender's slot and floor, applied to local sprite copies keyed by
 * slot and shot id, and only then handed to QueueBigShotgunVisual. Harmony patches on
 * BlackHoleDoer redirect its pull center to a received frame, filter which bodies a field may
 * pull, hide its planet count so the nova is decided across peers, and route nova damage through
 * attribution. A per-frame tick builds a disabled local BlackHoleDoer for each live remote view
 * and drives its velocity adjustments by hand. The field applyingEffectAttributionSlot is shared
 * state that is set around damage and restored afterward.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        private const float EnemyShardBurstForceUnits = 100f;

        /// <summary>
        /// Counts frames rejected because the sprite id falls outside the collection's definitions,
        /// or because an existing copy has no usable collection.
        /// </summary>
        private long bigShotgunInvalidSpriteId;
        /// <summary>
        /// Reflected BlackHoleDoer fields that the tick writes onto locally built fields from the
        /// received frame.
        /// </summary>
        private static readonly FieldInfo blackHoleRadiusSquared;
        /// <summary>
        /// Read to get a field's own planet count, and matched by BlackHoleCenterTranspiler to find
        /// the native nova check.
        /// </summary>
        private static readonly FieldInfo blackHolePlanetsEaten;
        private static readonly FieldInfo blackHoleOuterLimits;
        /// <summary>
        /// Bound once in InstallBlackHoleAuthorityHooks so the tick can call the velocity adjusters
        /// on every body and debris each frame without a reflective invoke per call.
        /// </summary>
        private static Func<BlackHoleDoer, SpeculativeRigidbody, bool>
            blackHoleAdjustBody;
        private static Func<BlackHoleDoer, DebrisObject, bool>
            blackHoleAdjustDebris;
        /// <summary>
        /// Incremented for each planet report this machine sends.
        /// </summary>
        private uint blackHoleSequence;
        private readonly Dictionary<Transform, LocalBigShotgunVisual>
            localBigShotgunVisuals =
            new Dictionary<Transform, LocalBigShotgunVisual>();
        /// <summary>
        /// Keyed by PlayerShotKey(slot, id); an entry stays after an end frame so later frames for
        /// the same key are rejected.
        /// </summary>
        private readonly
            Dictionary<ulong, RemoteBigShotgunVisual> remoteBigShotgunCopies =
            new Dictionary<ulong, RemoteBigShotgunVisual>();
        private readonly Dictionary<ulong, BigShotgunVisualSend>
            bigShotgunVisualSends =
            new Dictionary<ulong, BigShotgunVisualSend>();
        private readonly List<Transform> retiredLocalBigShotgunVisuals =
            new List<Transform>();
        private readonly List<ulong> retiredRemoteBigShotgunVisuals =
            new List<ulong>();
        private readonly List<ulong> retiredBigShotgunVisualSends =
            new List<ulong>();
        private readonly
            Dictionary<BlackHoleDoer, BlackHoleView> blackHoleNativeFields =
            new Dictionary<BlackHoleDoer, BlackHoleView>();
        /// <summary>
        /// Local black holes with per-binding planet counts reported by peers and a flag that keeps
        /// the nova to one trigger.
        /// </summary>
        private readonly
            Dictionary<BlackHoleDoer, BlackHoleSource> blackHoleSources =
            new Dictionary<BlackHoleDoer, BlackHoleSource>();
        private readonly Dictionary<ulong, BlackHoleView> blackHoleViews =
            new Dictionary<ulong, BlackHoleView>();
        /// <summary>
        /// Slot credited for damage done while a black hole acts; saved and restored around each
        /// pull and each nova hit so nested effects see the right owner.
        /// </summary>
        private int applyingEffectAttributionSlot;
        /// <summary>
        /// Reused buffer that PlayerReplicaRoomTargets fills for the client-side nova.
        /// </summary>
        private readonly List<AIActor> playerProjectileTargets =
            new List<AIActor>();

        /// <summary>
        /// Drops a frame unless it parses, comes from a known peer whose assigned slot equals the
        /// frame's slot, and resolves to a current owner lease for that slot and floor while the
        /// captured target is still current; e.g. a frame claiming slot 2 from a peer assigned slot
        /// 1 is ignored.
        /// </summary>
        private void RelayBigShotgunVisual(
            byte[] packet, PeerHandle source)
        {
            BigShotgunFrame frame = BigShotgunWire.ReadValidated(packet);
            if (frame == null)
                return;
            Peer sender;
            if (!peers.TryGetValue(source, out sender) ||
                frame.Slot != sender.assignedSlot)
            {
                return;
            }
            PlayerShotOwnerLease lease;
            // Captured before the lease check so the identity test compares against the target as
            // it was when the frame arrived.
            PlayerShotProductionTarget target =
                CapturePlayerShotTarget(sender);
            if (!TryPlayerShotOwner(
                    (int)frame.Slot, frame.Floor,
                    currentEnvelopeBinding, out lease) ||
                !PlayerShotTargetIdentityCurrent(target))
                return;
            // Only frames that changed local state are queued, so stale or duplicate frames are
            // not passed on.
            if (!ApplyBigShotgunVisual(frame, lease, target))
                return;
            QueueBigShotgunVisual(frame, lease, false, sender);
        }

        /// <summary>
        /// Returns true when the frame was accepted, including an end frame; false for stale frames
        /// or unusable sprite data.
        /// </summary>
        private bool ApplyBigShotgunVisual(
            BigShotgunFrame frame, PlayerShotOwnerLease lease,
            PlayerShotProductionTarget origin)
        {
            ulong key = PlayerShotKey(frame.Slot, frame.Id);
            RemoteBigShotgunVisual remote;
            if (remoteBigShotgunCopies.TryGetValue(key, out remote))
            {
                // A copy made under another lease, origin peer or floor is discarded and rebuilt,
                // and a pending send under the current lease for the same key is dropped with it.
                if (!ReferenceEquals(remote.Owner, lease) ||
                    !ReferenceEquals(remote.Origin.peer, origin.peer) ||
                    remote.Floor != frame.Floor)
                {
                    DestroyBigShotgunVisual(remote);
                    remoteBigShotgunCopies.Remove(key);
                    remote = null;
                    BigShotgunVisualSend ownerQueue;
                    if (bigShotgunVisualSends.TryGetValue(
                            key, out ownerQueue) &&
                        ReferenceEquals(ownerQueue.Owner, lease))
                    {
                        bigShotgunVisualSends.Remove(key);
                    }
                }
            }
            // Compares sequences by signed wrapped difference so counters can roll over: with
            // stored 0xFFFFFFFF and incoming 1 the difference is 2 and the frame is newer, while
            // equal or older frames and anything after an end are refused.
            if (remote != null && (remote.End ||
                    unchecked((int)(frame.Sequence - remote.Sequence))
                        <= 0))
            {
                return false;
            }
            if (remote == null)
            {
                // Enemy id is kept in the 32-digit form without hyphens that is passed to
                // EnemyDatabase.GetOrLoadByGuid when the sprite is built.
                remote = new RemoteBigShotgunVisual
                {
                    Owner = lease,
                    Origin = origin,
                    Enemy = frame.Enemy.ToString("N")
                };
                remoteBigShotgunCopies.Add(key, remote);
            }
            // Records the end sequence and keeps the entry with End set, so the copy's objects are
            // destroyed but later frames for this key are still refused.
            if (frame.End)
            {
                remote.Sequence = frame.Sequence;
                remote.Floor = frame.Floor;
                remote.End = true;
                DestroyBigShotgunVisual(remote);
                return true;
            }
            // Builds the sprite on first use from the enemy prototype's collection; on failure the
            // entry is removed so a later frame can try again.
            if (remote.Root == null)
            {
                AIActor prototype = EnemyDatabase.GetOrLoadByGuid(
                    remote.Enemy);
                tk2dSpriteCollectionData spriteCollection =
                    prototype == null ||
                    prototype.sprite == null ?
                    null : prototype.sprite.Collection;
                if (spriteCollection == null)
                {
                    remoteBigShotgunCopies.Remove(key);
                    return false;
                }
                if (spriteCollection.spriteDefinitions == null ||
                    frame.SpriteId < 0 ||
                    frame.SpriteId >=
                        spriteCollection.spriteDefinitions.Length)
                {
                    bigShotgunInvalidSpriteId++;
                    remoteBigShotgunCopies.Remove(key);
                    return false;
                }
                // The root carries position, rotation and scale while the child sprite carries the
                // frame's offset, so both transforms apply independently.
                remote.Root = new GameObject(
                    "EtgmBigShotgun_" + frame.Slot + "_" + frame.Id);
                GameObject spriteObject = new GameObject("suck image");
                spriteObject.transform.parent = remote.Root.transform;
                remote.Sprite =
                    spriteObject.AddComponent<tk2dSprite>();
                // Depth is not managed automatically because HeightOffGround is set from each
                // frame.
                remote.Sprite.automaticallyManagesDepth = false;
                remote.Sprite.SetSprite(
                    spriteCollection, frame.SpriteId);
                // renderer.material yields a material owned by this copy with the enemy palette
                // applied; it is kept so it can be reapplied after sprite changes and destroyed
                // with the copy.
                if (prototype.optionalPalette != null)
                {
                    remote.Palette = remote.Sprite.renderer.material;
                    remote.Palette.SetTexture(
                        "_PaletteTex",
                        prototype.optionalPalette);
                }
            }
            else
            {
                // An existing copy checks the sprite id against the collection it was built with.
                tk2dSpriteCollectionData spriteCollection =
                    remote.Sprite == null ? null :
                    remote.Sprite.Collection;
                if (spriteCollection == null ||
                    spriteCollection.spriteDefinitions == null ||
                    frame.SpriteId < 0 ||
                    frame.SpriteId >=
                        spriteCollection.spriteDefinitions.Length)
                {
                    bigShotgunInvalidSpriteId++;
                    return false;
                }
            }
            remote.Sequence = frame.Sequence;
            remote.Floor = frame.Floor;
            if (remote.Sprite.spriteId != frame.SpriteId)
            {
                // Changing the sprite can reset the renderer's material, so the palette material
                // is reassigned afterward.
                remote.Sprite.SetSprite(frame.SpriteId);
                if (remote.Palette != null)
                {
                    remote.Sprite.renderer.sharedMaterial =
                        remote.Palette;
                }
            }
            remote.Root.transform.position = new Vector3(
                frame.X, frame.Y, frame.Z);
            remote.Root.transform.rotation = Quaternion.Euler(
                0, 0, frame.Rotation);
            remote.Root.transform.localScale = new Vector3(
                frame.ScaleX, frame.ScaleY, frame.ScaleZ);
            remote.Sprite.transform.localPosition = new Vector3(
                frame.OffsetX, frame.OffsetY, frame.OffsetZ);
            remote.Sprite.HeightOffGround = frame.Height;
            remote.Sprite.gameObject.layer = frame.Layer;
            return true;
        }

        /// <summary>
        /// Clears references after destroying so a null Root marks the copy as having no objects.
        /// </summary>
        private static void DestroyBigShotgunVisual(
            RemoteBigShotgunVisual remote)
        {
            if (remote.Root != null)
                UnityEngine.Object.Destroy(remote.Root);
            if (remote.Palette != null)
                UnityEngine.Object.Destroy(remote.Palette);
            remote.Root = null;
            remote.Sprite = null;
            remote.Palette = null;
        }

        /// <summary>
        /// Destroys every local and remote copy with its palette material and drops all pending
        /// sends and retirement lists.
        /// </summary>
        private void ClearBigShotgunPresentation()
        {
            foreach (KeyValuePair<Transform, LocalBigShotgunVisual> entry
                     in localBigShotgunVisuals)
            {
                if (entry.Key != null)
                {
                    UnityEngine.Object.Destroy(entry.Key.gameObject);
                }
                if (entry.Value.Palette != null)
                    UnityEngine.Object.Destroy(entry.Value.Palette);
            }
            localBigShotgunVisuals.Clear();
            foreach (RemoteBigShotgunVisual remote
                     in remoteBigShotgunCopies.Values)
                DestroyBigShotgunVisual(remote);
            remoteBigShotgunCopies.Clear();
            bigShotgunVisualSends.Clear();
            retiredLocalBigShotgunVisuals.Clear();
            retiredRemoteBigShotgunVisuals.Clear();
            retiredBigShotgunVisualSends.Clear();
        }

        private void InstallBlackHoleAuthorityHooks(Harmony harmony)
        {
            // Each of these methods reads the field's center through specRigidbody.UnitCenter,
            // which the transpiler swaps for the replicated center.
            string[] hooks =
            {
                "GetFrameAccelerationForRigidbody",
                "AdjustRigidbodyVelocity",
                "AdjustDebrisVelocity"
            };
            foreach (string hook in hooks)
            {
                harmony.Patch(
                    AccessTools.Method(typeof(BlackHoleDoer), hook),
                    transpiler: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin),
                        "BlackHoleCenterTranspiler"));
            }
            // The prefix stores the current attribution slot in __state and the finalizer restores
            // it even when the method throws.
            MethodInfo body = AccessTools.Method(
                typeof(BlackHoleDoer), "AdjustRigidbodyVelocity");
            harmony.Patch(
                body,
                prefix: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    "BlackHoleBodyPrefix"),
                finalizer: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    "BlackHoleBodyFinalizer"));
            harmony.Patch(
                AccessTools.Method(
                    typeof(BlackHoleDoer), "OuterLimitsProcessEnemy"),
                transpiler: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    "BlackHoleNovaDamageTranspiler"));
            // Created from the patched methods' MethodInfo for the manual calls in
            // TickBlackHoleAuthority.
            blackHoleAdjustBody =
                (Func<BlackHoleDoer, SpeculativeRigidbody, bool>)
                Delegate.CreateDelegate(
                    typeof(Func<BlackHoleDoer, SpeculativeRigidbody, bool>),
                    body);
            blackHoleAdjustDebris =
                (Func<BlackHoleDoer, DebrisObject, bool>)
                Delegate.CreateDelegate(
                    typeof(Func<BlackHoleDoer, DebrisObject, bool>),
                    AccessTools.Method(
                        typeof(BlackHoleDoer), "AdjustDebrisVelocity"));
        }

        /// <summary>
        /// Makes two rewrites with matching stack shapes: a planet-count ldfld followed by ldc.i4.2
        /// becomes a call to BlackHoleNativeNovaCount, which takes the same instance and returns an
        /// int; a specRigidbody getter followed by UnitCenter becomes one call to
        /// BlackHolePhysicsCenter, which takes the instance and returns a Vector2. Labels and
        /// exception blocks from the skipped getter move onto the call so branches into it still
        /// land.
        /// </summary>
        public static IEnumerable<CodeInstruction> BlackHoleCenterTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            List<CodeInstruction> instructions = new List<CodeInstruction>(
                original);
            MethodInfo body = AccessTools.PropertyGetter(
                typeof(BraveBehaviour), "specRigidbody");
            MethodInfo center = AccessTools.PropertyGetter(
                typeof(SpeculativeRigidbody), "UnitCenter");
            MethodInfo replacement = AccessTools.Method(
                typeof(EtgMultiplayerPlugin), "BlackHolePhysicsCenter");
            MethodInfo planets = AccessTools.Method(
                typeof(EtgMultiplayerPlugin), "BlackHoleNativeNovaCount");
            for (int index = 0; index < instructions.Count; index++)
            {
                CodeInstruction instruction = instructions[index];
                if (instruction.opcode == OpCodes.Ldfld &&
                    object.Equals(instruction.operand, blackHolePlanetsEaten) &&
                    index + 1 < instructions.Count &&
                    instructions[index + 1].opcode == OpCodes.Ldc_I4_2)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = planets;
                }
                if (instruction.Calls(body) && index + 1 < instructions.Count &&
                    instructions[index + 1].Calls(center))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    instruction.labels.AddRange(
                        instructions[index + 1].labels);
                    instruction.blocks.AddRange(
                        instructions[index + 1].blocks);
                    // Skips the UnitCenter getter, which is now folded into the replacement call.
                    index++;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Replicated fields pull toward the center from the received frame; all other fields keep
        /// their own rigidbody center.
        /// </summary>
        public static Vector2 BlackHolePhysicsCenter(
            BlackHoleDoer source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            BlackHoleView view;
            if (plugin == null ||
                !plugin.blackHoleNativeFields.TryGetValue(source, out view))
            {
                return source.specRigidbody.UnitCenter;
            }
            return view.Frame.PhysicsCenter;
        }

        /// <summary>
        /// Returns false to stop a field from pulling a body. Outside a session, and for local
        /// fields not owned by the local primary player, native behavior runs. A client never pulls
        /// enemies or projectiles that mirror remote ones, and a replicated field there pulls only
        /// the local primary player's own projectiles. On the host the attribution slot becomes the
        /// view's slot for a replicated field, or 0 for its own.
        /// </summary>
        public static bool BlackHoleBodyPrefix(
            BlackHoleDoer __instance, SpeculativeRigidbody other,
            out int __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Stores -1 when there is no plugin so the finalizer has a value to restore.
            __state = plugin == null ?
                -1 : plugin.applyingEffectAttributionSlot;
            if (plugin == null || !plugin.sessionStarted)
                return true;
            BlackHoleView view;
            bool readOnly = plugin.blackHoleNativeFields.TryGetValue(
                __instance, out view);
            PlayerController owner = __instance.projectile == null ?
                __instance.SpawningPlayer :
                __instance.projectile.Owner as PlayerController;
            if (!readOnly &&
                (owner == null ||
                 owner != GameManager.Instance.PrimaryPlayer))
            {
                return true;
            }
            if (plugin.IsClient)
            {
                Projectile projectile = other.projectile;
                if (other.aiActor != null ||
                    (projectile != null &&
                     plugin.remoteProjectileIds.ContainsKey(projectile)) ||
                    (readOnly &&
                     (projectile == null ||
                      projectile.Owner !=
                          GameManager.Instance.PrimaryPlayer)))
                    return false;
            }
            else plugin.applyingEffectAttributionSlot =
                readOnly ? view.Frame.Slot : 0;
            return true;
        }

        /// <summary>
        /// Restores the slot saved by BlackHoleBodyPrefix after each pull, ending the attribution
        /// window.
        /// </summary>
        public static void BlackHoleBodyFinalizer(int __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
                plugin.applyingEffectAttributionSlot = __state;
        }

        /// <summary>
        /// Replaces the count the native nova check reads; returning 0 keeps the native check from
        /// firing so the nova is decided elsewhere. A replicated field reports any growth to the
        /// owner, a locally owned field runs CheckBlackHoleNova across all peers, and fields of
        /// other owners keep their real count.
        /// </summary>
        public static int BlackHoleNativeNovaCount(
            BlackHoleDoer source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            int count = (int)blackHolePlanetsEaten.GetValue(source);
            if (plugin == null || !plugin.sessionStarted)
                return count;
            BlackHoleView view;
            if (plugin.blackHoleNativeFields.TryGetValue(
                    source, out view))
            {
                if (count > view.Planets)
                {
                    view.Planets = count;
                    plugin.ReportBlackHolePlanets(view);
                }
                return 0;
            }
            PlayerController owner = source.projectile == null ?
                source.SpawningPlayer :
                source.projectile.Owner as PlayerController;
            if (owner == null ||
                owner != GameManager.Instance.PrimaryPlayer)
                return count;
            plugin.CheckBlackHoleNova(source);
            return 0;
        }

        /// <summary>
        /// A client sends to the host through manualPeer, and the host sends straight to the
        /// owner's peer. The report carries the reporter's slot, with 0 for the host, and schedules
        /// the next periodic resend one second later.
        /// </summary>
        private void ReportBlackHolePlanets(BlackHoleView view)
        {
            BlackHolePresentationWire.Frame frame =
                new BlackHolePresentationWire.Frame
                {
                    Slot = IsClient ? mySlot : (byte)0,
                    Instance = view.Frame.Instance,
                    Sequence = ++blackHoleSequence,
                    PlanetReport = true,
                    OwnerSlot = view.Frame.Slot,
                    OwnerBinding = view.Binding,
                    Planets = (uint)view.Planets
                };
            byte[] packet = BlackHolePresentationWire.Encode(
                frame, WireRevision);
            if (IsClient)
                SendWorldPacket(packet, manualPeer);
            else
            {
                Peer owner = PlayerShotPeer(frame.OwnerSlot);
                if (owner != null)
                    SendWorldPacket(packet, owner.handle);
            }
            view.NextPlanetReport =
                UnityEngine.Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Accepts a report only if it is addressed to this machine's slot and origin binding and
        /// the sender is known under the current binding. Counts per binding only grow: with 2
        /// stored, a report of 2 is refused and a report of 3 is stored and rechecked.
        /// </summary>
        private bool ReceiveBlackHolePlanetReport(
            BlackHolePresentationWire.Frame report)
        {
            Peer sender = PlayerShotPeer(report.Slot);
            if (report.OwnerSlot !=
                    (IsClient ? mySlot : (byte)0) ||
                report.OwnerBinding !=
                    LocalOriginBinding() ||
                sender == null ||
                sender.originBinding != currentEnvelopeBinding)
                return false;
            BlackHoleDoer field = null;
            foreach (KeyValuePair<BlackHoleDoer, BlackHoleSource> entry
                     in blackHoleSources)
            {
                if (entry.Value.Instance != report.Instance)
                    continue;
                uint current;
                if (entry.Value.RemotePlanets.TryGetValue(
                        currentEnvelopeBinding, out current) &&
                    current >= report.Planets)
                    return false;
                entry.Value.RemotePlanets[currentEnvelopeBinding] =
                    report.Planets;
                field = entry.Key;
                break;
            }
            if (field == null)
                return false;
            CheckBlackHoleNova(field);
            return true;
        }

        /// <summary>
        /// Adds the field's own count to every remote count in a long so the sum cannot overflow;
        /// above 2 the nova fires once. For example own 1 plus remote 1 and 1 gives 3, which
        /// triggers; own 2 alone does not.
        /// </summary>
        private void CheckBlackHoleNova(BlackHoleDoer source)
        {
            BlackHoleSource owner;
            if (!blackHoleSources.TryGetValue(source, out owner) ||
                owner.NovaTriggered)
                return;
            long planets = (int)blackHolePlanetsEaten.GetValue(
                source);
            foreach (uint remote in owner.RemotePlanets.Values)
                planets += remote;
            if (planets <= 2)
                return;
            owner.NovaTriggered = true;
            if (source.OuterLimitsVFX != null)
            {
                GameObject vfx = SpawnManager.SpawnVFX(
                    source.OuterLimitsVFX, false);
                vfx.GetComponent<tk2dBaseSprite>()
                    .PlaceAtPositionByAnchor(
                        source.transform.position.XY(),
                        tk2dBaseSprite.Anchor.MiddleCenter);
            }
            Dungeonator.RoomHandler room =
                source.transform.position.GetAbsoluteRoom();
            // A client damages only its replica targets in the room within 100 units; the host
            // uses the room's own nearby-enemy query with the same radius.
            if (IsClient)
            {
                // A client damages only its replica targets in the room within
                // 100 units; the host uses the room's own nearby-enemy query with
                // the same radius.
                foreach (AIActor enemy in PlayerReplicaRoomTargets(
                             room, playerProjectileTargets))
                {
                    float distance =
                        (enemy.CenterPosition -
                         source.transform.position.XY()).magnitude;
                    if (distance < 100f)
                    {
                        source.OuterLimitsProcessEnemy(
                            enemy, distance);
                    }
                }
            }
            else
            {
                room.ApplyActionToNearbyEnemies(
                    source.transform.position.XY(),
                    100f,
                    source.OuterLimitsProcessEnemy);
            }
            AkSoundEngine.PostEvent(
                "Stop_SND_OBJ", source.gameObject);
            AkSoundEngine.PostEvent(
                "Play_WPN_blackhole_impact_01",
                source.gameObject);
            AkSoundEngine.PostEvent(
                "Play_OBJ_lightning_flash_01",
                source.gameObject);
            // Destroying the object ends the field after the nova.
            UnityEngine.Object.Destroy(source.gameObject);
        }

        /// <summary>
        /// Replaces each eight-argument ApplyDamage call with ldarg.0 and a call to
        /// BlackHoleNovaDamage, so the original arguments plus the BlackHoleDoer instance flow into
        /// the helper with the receiver as its first parameter. The instruction's labels and blocks
        /// move to the new load.
        /// </summary>
        public static IEnumerable<CodeInstruction>
            BlackHoleNovaDamageTranspiler(
                IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo damage = AccessTools.Method(
                typeof(HealthHaver), "ApplyDamage",
                new Type[]
                {
                    typeof(float), typeof(Vector2), typeof(string),
                    typeof(CoreDamageTypes), typeof(DamageCategory),
                    typeof(bool), typeof(PixelCollider), typeof(bool)
                });
            MethodInfo replacement = AccessTools.Method(
                typeof(EtgMultiplayerPlugin),
                "BlackHoleNovaDamage");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(damage))
                {
                    CodeInstruction load = new CodeInstruction(
                        OpCodes.Ldarg_0);
                    load.labels.AddRange(instruction.labels);
                    load.blocks.AddRange(instruction.blocks);
                    yield return load;
                    yield return new CodeInstruction(
                        OpCodes.Call, replacement);
                    continue;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Outside a session, or when the local primary player does not own the field, damage is
        /// applied natively. Otherwise a client first passes the hit through BeforeEnemyDamage,
        /// which can cancel it, and the damage runs with attribution slot 0, restored afterward
        /// even if it throws.
        /// </summary>
        public static void BlackHoleNovaDamage(
            HealthHaver health, float damage, Vector2 direction,
            string sourceName, CoreDamageTypes types,
            DamageCategory category, bool ignoreFrames,
            PixelCollider collider, bool ignoreCaps,
            BlackHoleDoer source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController owner = source.projectile == null ?
                source.SpawningPlayer :
                source.projectile.Owner as PlayerController;
            if (plugin == null || !plugin.sessionStarted ||
                owner != GameManager.Instance.PrimaryPlayer)
            {
                health.ApplyDamage(
                    damage, direction, sourceName, types, category,
                    ignoreFrames, collider, ignoreCaps);
                return;
            }
            object lootState = null;
            if (plugin.IsClient && !plugin.BeforeEnemyDamage(
                    health, damage, direction, sourceName, types,
                    category, ignoreFrames, collider, ignoreCaps,
                    (byte)56, ref lootState))
            {
                return;
            }
            int previous = plugin.applyingEffectAttributionSlot;
            plugin.applyingEffectAttributionSlot = 0;
            try
            {
                health.ApplyDamage(
                    damage, direction, sourceName, types, category,
                    ignoreFrames, collider, ignoreCaps);
            }
            finally
            {
                plugin.applyingEffectAttributionSlot = previous;
            }
        }

        /// <summary>
        /// Runs each frame for every remote view. It skips ended views, views silent for more than
        /// 0.75 seconds, and views whose owner peer is missing, has another binding, or is on
        /// another floor. It resends planet reports when due, and while the core is active it
        /// drives a local field built from the frame through every active rigidbody and all debris.
        /// </summary>
        private void TickBlackHoleAuthority()
        {
            if (!sessionStarted || ClientRecoveryBlocked ||
                GameManager.Instance.IsLoadingLevel)
            {
                return;
            }
            foreach (BlackHoleView view in blackHoleViews.Values)
            {
                BlackHolePresentationWire.Frame frame = view.Frame;
                if (view.Ended ||
                    UnityEngine.Time.unscaledTime -
                        view.LastReceived >
                    0.75f)
                {
                    continue;
                }
                Peer owner = PlayerShotPeer(frame.Slot);
                if (owner == null ||
                    owner.originBinding != view.Binding ||
                    owner.floor !=
                        (IsClient ? myFloor : hostFloorCounter))
                {
                    continue;
                }
                if (view.Planets > 0 &&
                    UnityEngine.Time.unscaledTime >=
                        view.NextPlanetReport)
                {
                    ReportBlackHolePlanets(view);
                }
                if (!frame.CoreActive)
                    continue;
                BlackHoleDoer field = view.NativeField;
                bool firstActivation = field == null;
                if (firstActivation)
                {
                    GameObject fieldObject = new GameObject(
                        "EtgmBlackHoleField_" + frame.Slot + "_" +
                        frame.Instance);
                    field = fieldObject.AddComponent<BlackHoleDoer>();
                    // Disabled so Unity does not run its own update callbacks; the loops below
                    // apply its pull instead.
                    field.enabled = false;
                    view.NativeField = field;
                    blackHoleNativeFields.Add(field, view);
                    // Seeds the count from the view so later growth seen by
                    // BlackHoleNativeNovaCount is measured from what is already known.
                    blackHolePlanetsEaten.SetValue(field, view.Planets);
                }
                // Field parameters are written only on creation or when a newer frame has arrived.
                if (firstActivation ||
                    view.AppliedPhysicsSequence != view.Sequence)
                {
                    field.transform.position = frame.PhysicsCenter
                        .ToVector3ZUp(0f);
                    field.radius = frame.Radius;
                    field.damageRadius = frame.DamageRadius;
                    field.gravitationalForce = frame.Gravity;
                    field.gravitationalForceActors = frame.ActorGravity;
                    field.damageToEnemiesPerSecond = frame.EnemyDps;
                    field.destroysBullets = frame.DestroysBullets;
                    blackHoleRadiusSquared.SetValue(
                        field, frame.RadiusSquared);
                    blackHoleOuterLimits.SetValue(
                        field, frame.OuterLimits);
                    view.AppliedPhysicsSequence = view.Sequence;
                }
                for (int index = 0;
                     index < PhysicsEngine.Instance.AllRigidbodies.Count;
                     index++)
                {
                    SpeculativeRigidbody body =
                        PhysicsEngine.Instance.AllRigidbodies[index];
                    // Inactive or disabled bodies are skipped; the call goes through the patched
                    // method, so BlackHoleBodyPrefix still filters each body.
                    if (body.gameObject.activeSelf &&
                        body.enabled)
                        blackHoleAdjustBody(field, body);
                }
                for (int index = 0;
                     index < StaticReferenceManager.AllDebris.Count;
                     index++)
                {
                    blackHoleAdjustDebris(
                        field, StaticReferenceManager.AllDebris[index]);
                }
            }
        }

        /// <summary>
        /// Removes the native field from the lookup before destroying it so the patches stop
        /// treating it as replicated.
        /// </summary>
        private void ClearBlackHoleView(BlackHoleView view)
        {
            view.Visual.Clear();
            if (view.NativeField != null)
            {
                blackHoleNativeFields.Remove(view.NativeField);
                UnityEngine.Object.Destroy(
                    view.NativeField.gameObject);
                view.NativeField = null;
            }
        }

        /// <summary>
        /// Patches LateUpdate, OnDestroy and Pixelator.OnRenderImage for presentation, then
        /// installs the physics and nova hooks.
        /// </summary>
        private void InstallBlackHolePresentationHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(BlackHoleDoer), "LateUpdate"),
                prefix: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    "BlackHoleLateUpdatePrefix"),
                postfix: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    "BlackHoleLateUpdatePostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(BlackHoleDoer), "OnDestroy"),
                prefix: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    "BlackHoleDestroyedPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(Pixelator), "OnRenderImage"),
                prefix: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin),
                    "BlackHoleBeforeRender"));
            InstallBlackHoleAuthorityHooks(harmony);
        }

        /// <summary>
        /// Harmony injects the private phase fields; the result tells the postfix whether phase 1
        /// had started with time remaining when LateUpdate began.
        /// </summary>
        public static void BlackHoleLateUpdatePrefix(
            int ___m_currentPhase, bool ___m_currentPhaseInitiated,
            float ___m_currentPhaseTimer, out bool __state)
        {
            __state = ___m_currentPhase == 1 &&
                ___m_currentPhaseInitiated &&
                ___m_currentPhaseTimer > 0f;
        }
    }
}
