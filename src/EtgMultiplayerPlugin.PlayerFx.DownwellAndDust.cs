/*
 * Mirrors two local visual effects to the other players: the after-image shadows left by the
 * Downwell boots and the dust-up puffs made when running, landing or dodge-rolling. Downwell
 * sources are keyed by their native trail controller, and each tracked shadow is sent as a full
 * frame when its state changes, on each native frame while active, and once a second as a
 * restatement. A vanished sprite gets one final frame carrying flag 32. Receivers keep one view
 * per slot and shadow instance, drop frames that are not newer, and find the sprite collection
 * through cached prefab and item animation libraries. Dust spawns are rerouted by a Harmony
 * transpiler into wrappers that record captures for the primary player, and a postfix later turns
 * those captures into packets. The host renumbers uplinked dust into one ordered stream,
 * broadcasts it and replays it locally.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Reflection handles used with GetValue: the native controller's active and inactive
        /// shadow lists, which are enumerated in sampling, and each native shadow's remaining-time
        /// float, which is read into every full frame.
        /// </summary>
        private static readonly System.Reflection.FieldInfo downwellActiveField;
        private static readonly System.Reflection.FieldInfo downwellInactiveField;
        private static readonly System.Reflection.FieldInfo downwellTimerField;
        /// <summary>
        /// These three libraries are loaded lazily from the pickup database the first time a
        /// collection can't be found on the character prefab, and are kept for later lookups.
        /// </summary>
        private tk2dSpriteAnimation downwellMaskLibrary;
        private tk2dSpriteAnimation downwellKnightLibrary;
        private tk2dSpriteAnimation downwellRatLibrary;
        /// <summary>
        /// Primary player last seen by the tick; the boots are bound again only when this reference
        /// changes, and a clear resets it to null so that a rebind happens.
        /// </summary>
        private PlayerController downwellObservedPlayer;
        /// <summary>
        /// Outgoing Downwell frame counter, incremented before each send, so the first frame
        /// carries 1.
        /// </summary>
        private uint downwellSequence;
        /// <summary>
        /// Actor whose dust is being spawned inside a wrapped DustUpVFX call, which receives no
        /// owner argument of its own; it is saved and restored around each call so nested calls
        /// unwind correctly.
        /// </summary>
        private static GameActor playerDustOwner;
        /// <summary>
        /// Dust spawns matched to a known prefab that wait for CompletePlayerDust to read their
        /// final sprite state and send them.
        /// </summary>
        private static readonly List<PlayerDustCapture> playerDustCaptures;
        private uint playerDustSequence;
        /// <summary>
        /// Client side: last host dust sequence accepted; the flag next to it tells whether any has
        /// been seen yet.
        /// </summary>
        private uint playerDustSeen;
        private bool hasPlayerDustSeen;
        /// <summary>
        /// Live local sources keyed by the native trail controller; a source stays here after its
        /// controller ends until all of its shadows are gone.
        /// </summary>
        private readonly Dictionary<AfterImageTrailController, DownwellSource> downwellSources =
            new Dictionary<AfterImageTrailController, DownwellSource>();
        private readonly List<AfterImageTrailController> downwellRetiredSources =
            new List<AfterImageTrailController>();
        /// <summary>
        /// Remote views keyed by (slot &lt;&lt; 32) | instance; for example slot 2 and instance 5
        /// give 0x0000000200000005.
        /// </summary>
        private readonly Dictionary<ulong, DownwellView> downwellViews =
            new Dictionary<ulong, DownwellView>();
        /// <summary>
        /// Resolved sprite collections keyed by "character:ship:guid"; only successful lookups are
        /// stored, so a failed lookup is retried on the next frame.
        /// </summary>
        private readonly Dictionary<string, tk2dSpriteCollectionData> downwellCollections =
            new Dictionary<string, tk2dSpriteCollectionData>();

        /// <summary>
        /// Harmony postfix for a trail controller being destroyed. It marks the source ended and
        /// samples it once more, so surviving shadows are resent without the mounted bit and
        /// vanished ones get their terminal frame before the source is retired.
        /// </summary>
        public static void PlayerDownwellAfterImageDestroyPostfix(AfterImageTrailController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null ||
                !plugin.downwellSources.TryGetValue(__instance, out DownwellSource source))
                return;
            source.Ended = true;
            plugin.SamplePlayerDownwellAfterImage(source);
        }

        /// <summary>
        /// Refreshes which native shadows are active, then decides per shadow whether to send.
        /// nativeFrame is true by default, and the tick passes false, so the tick's off-frame
        /// samples don't force per-frame sends.
        /// </summary>
        private void SamplePlayerDownwellAfterImage(DownwellSource source, bool nativeFrame = true)
        {
            bool nativeAlive = !source.Ended && source.Controller != null;
            if (nativeAlive)
            {
                source.Lifetime = source.Controller.shadowLifetime;
                foreach (DownwellShadow shadow in source.Shadows.Values)
                    shadow.Active = false;
                foreach (object native in (IEnumerable)downwellActiveField.GetValue(source.Controller))
                    TrackPlayerDownwellShadow(source, native).Active = true;
                foreach (object native in (IEnumerable)downwellInactiveField.GetValue(source.Controller))
                    TrackPlayerDownwellShadow(source, native).Active = false;
            }
            // The refresh above always runs, but nothing is sent until the session is live and
            // local vitals are ready.
            if (!sessionStarted || !LocalVitalsReady()) return;
            List<object> destroyed = null;
            foreach (KeyValuePair<object, DownwellShadow> entry in source.Shadows)
            {
                DownwellShadow shadow = entry.Value;
                // A null sprite means the shadow's visual is gone. A shadow that was sent before
                // gets exactly one terminal frame; one that was never sent is dropped silently.
                if (shadow.Sprite == null)
                {
                    if (shadow.Sent && (shadow.SentFlags & 32) == 0)
                    {
                        // terminal is the same object as shadow.Last, so setting Flags to 32 here
                        // makes SentFlags become 32 after sending, and the guard above then blocks
                        // a repeat.
                        PlayerDownwellAfterImageWire.Frame terminal = shadow.Last;
                        terminal.Flags = 32;
                        SendPlayerDownwellAfterImage(source, shadow,
                            terminal.Flags, true, terminal);
                    }
                    // The entry is removed only once the native controller is gone, because a live
                    // controller may still hold the shadow; removal waits until after the loop
                    // because a dictionary can't change during enumeration.
                    if (!nativeAlive)
                    {
                        if (destroyed == null) destroyed = new List<object>();
                        destroyed.Add(entry.Key);
                    }
                    continue;
                }
                ushort flags = CurrentDownwellFlags(source, shadow);
                bool changed = !shadow.Sent || shadow.SentGeneration != shadow.Generation ||
                    shadow.SentFlags != flags;
                // Three triggers: a change of generation or flags, every native frame while the
                // shadow is active (this keeps movement smooth), or the one-second restatement
                // timer.
                if (changed ||
                    (nativeFrame && nativeAlive && shadow.Active) ||
                    Time.unscaledTime >= shadow.NextRestatement)
                    SendPlayerDownwellAfterImage(source, shadow, flags, changed);
            }
            if (destroyed != null)
                foreach (object nativeShadow in destroyed)
                    source.Shadows.Remove(nativeShadow);
        }

        /// <summary>
        /// Packs the shadow state into bits: 1 always, 2 visible, 4 active, 8 spawning shadows, 16
        /// mounted, 64 and 128 for flips, 256 for perpendicular; 32 is left for terminal frames.
        /// For example, a visible, active, mounted, spawning sprite with no flips gives 1|2|4|8|16
        /// = 31.
        /// </summary>
        private static ushort CurrentDownwellFlags(DownwellSource source, DownwellShadow shadow)
        {
            tk2dSprite sprite = shadow.Sprite;
            bool mounted = !source.Ended && source.Controller != null;
            return (ushort)(
                1 |
                (sprite.renderer.enabled && sprite.gameObject.activeInHierarchy ? 2 : 0) |
                (shadow.Active ? 4 : 0) |
                (mounted ? 16 : 0) |
                (mounted && source.Controller.spawnShadows ? 8 : 0) |
                (sprite.FlipX ? 64 : 0) |
                (sprite.FlipY ? 128 : 0) |
                (sprite.IsPerpendicular ? 256 : 0));
        }

        /// <summary>
        /// Builds a full frame from the live sprite and material unless a terminal frame is passed
        /// in, then stamps it, encodes it and sends it. The host broadcasts; a client sends to its
        /// manual peer. Shadow bookkeeping is updated only after a packet is produced.
        /// </summary>
        private void SendPlayerDownwellAfterImage(DownwellSource source,
            DownwellShadow shadow, ushort flags, bool lifecycle,
            PlayerDownwellAfterImageWire.Frame terminal = null)
        {
            PlayerDownwellAfterImageWire.Frame frame = terminal;
            if (frame == null)
            {
                tk2dSprite sprite = shadow.Sprite;
                Material material = sprite.renderer.sharedMaterial;
                tk2dSpriteCollectionData collection = sprite.Collection.inst;
                // The sprite definition's material can differ from the renderer's material, so
                // when their textures don't match, the collection's material instance with the
                // same main texture is searched instead. If none is found the index is -1 and
                // nothing is sent; the change then stays pending for the next sample.
                int materialIndex = collection.spriteDefinitions[sprite.spriteId].materialId;
                if (collection.materialInsts[materialIndex].mainTexture != material.mainTexture)
                    materialIndex = Array.FindIndex(collection.materialInsts, candidate =>
                        candidate != null && candidate.mainTexture == material.mainTexture);
                if (materialIndex < 0) return;
                frame = new PlayerDownwellAfterImageWire.Frame {
                    Source = source.Instance,
                    Instance = shadow.Instance,
                    Generation = shadow.Generation,
                    Character = shadow.Character,
                    Ship = shadow.Ship,
                    CollectionGuid = collection.spriteCollectionGUID,
                    Shader = material.shader.name,
                    Sprite = (ushort)sprite.spriteId,
                    Material = (ushort)materialIndex,
                    Flags = flags,
                    Position = sprite.transform.position,
                    Euler = sprite.transform.eulerAngles,
                    TransformScale = sprite.transform.lossyScale,
                    SpriteScale = sprite.scale,
                    Height = sprite.HeightOffGround,
                    Color = sprite.color,
                    DashColor = material.GetColor("_DashColor"),
                    OverrideColor = material.GetColor("_OverrideColor"),
                    Opacity = material.GetFloat("_Opacity"),
                    Emission = material.GetFloat("_EmissivePower"),
                    EmissiveColorPower = material.GetFloat("_EmissiveColorPower"),
                    PerpendicularValue = material.GetFloat("_Perpendicular"),
                    TextureScale = material.mainTextureScale,
                    TextureOffset = material.mainTextureOffset,
                    RenderQueue = material.renderQueue,
                    Layer = (byte)sprite.gameObject.layer,
                    SortingLayer = sprite.renderer.sortingLayerID,
                    SortingOrder = sprite.renderer.sortingOrder,
                    Remaining = (float)downwellTimerField.GetValue(shadow.Native),
                    Lifetime = source.Lifetime
                };
            }
            // Slot, sequence and tick are stamped on fresh and terminal frames alike, so a
            // terminal frame gets a newer sequence than the frame it copies.
            frame.Slot = IsClient ? mySlot : (byte)0;
            frame.Sequence = ++downwellSequence;
            frame.SourceTick = unchecked((uint)Environment.TickCount);
            byte[] packet = PlayerDownwellAfterImageWire.Encode(
                frame, WireRevision, lifecycle);
            // A null packet leaves Sent and the flags untouched, so the same change is tried again
            // later.
            if (packet == null) return;
            if (IsClient) SendWorldPacket(packet, manualPeer);
            else BroadcastWorldPacket(packet);
            shadow.Last = frame;
            shadow.Sent = true;
            shadow.SentFlags = frame.Flags;
            shadow.SentGeneration = frame.Generation;
            // Sets the next unprompted resend of an unchanged shadow for one second from now.
            shadow.NextRestatement = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Runs each frame: it clears everything outside a session or during level loads, rebinds
        /// the boots when the primary player changes, samples only sources whose controller is
        /// retired or inactive, and removes retired sources that have no shadows left.
        /// </summary>
        private void TickPlayerDownwellAfterImage()
        {
            if (!sessionStarted || GameManager.Instance.IsLoadingLevel)
            { ClearPlayerDownwellAfterImage(); return; }
            PlayerController current = GameManager.Instance.PrimaryPlayer;
            if (current != downwellObservedPlayer)
            {
                downwellObservedPlayer = current;
                if (current != null)
                    foreach (PassiveItem passive in current.passiveItems)
                        if (passive is DownwellBootsItem boots)
                            BindPlayerDownwellAfterImage(boots, current);
            }
            try
            {
                foreach (KeyValuePair<AfterImageTrailController, DownwellSource> entry in downwellSources)
                {
                    DownwellSource source = entry.Value;
                    bool retired = source.Ended || source.Controller == null;
                    // Active controllers are not sampled here, and nativeFrame is false, so only
                    // changes and restatements are sent.
                    if (retired || !source.Controller.isActiveAndEnabled)
                        SamplePlayerDownwellAfterImage(source, false);
                    if (retired && source.Shadows.Count == 0)
                        downwellRetiredSources.Add(entry.Key);
                }
                // Retired keys are collected during the loop and removed afterwards; the finally
                // block empties the shared scratch list even if sampling throws.
                foreach (AfterImageTrailController controller in downwellRetiredSources)
                    downwellSources.Remove(controller);
            }
            finally { downwellRetiredSources.Clear(); }
        }

        /// <summary>
        /// Finds the sprite collection whose GUID matches the frame. It searches the matching
        /// character or ship prefab first (body animator, alternate costume, timefall corpse,
        /// randomizer libraries), then three item libraries, and caches only a hit.
        /// </summary>
        private tk2dSpriteCollectionData ResolvePlayerDownwellCollection(
            PlayerDownwellAfterImageWire.Frame frame)
        {
            string key = frame.Character + ":" + frame.Ship + ":" + frame.CollectionGuid;
            if (downwellCollections.TryGetValue(key, out tk2dSpriteCollectionData collection))
                return collection;
            // Ship 0 means the character's own prefab; any other ship value picks the coop ship
            // prefab for the cultist and the rogue ship prefab for everyone else.
            string path = frame.Ship == 0
                ? CharacterSelectController.GetCharacterPathFromIdentity(
                    (PlayableCharacters)frame.Character)
                : frame.Character == (byte)PlayableCharacters.CoopCultist
                    ? "PlayerCoopShip"
                    : "PlayerRogueShip";
            UnityEngine.GameObject prefabObject = BraveResources.Load(path, ".prefab") as UnityEngine.GameObject;
            if (prefabObject != null)
            {
                PlayerController prefab = prefabObject.GetComponent<PlayerController>();
                tk2dSpriteAnimator animator = PrefabBodyAnimator(prefabObject);
                PlayerSpaceshipController ship = prefab as PlayerSpaceshipController;
                if (animator != null)
                    collection = FindPlayerDownwellCollection(animator.Library,
                        frame.CollectionGuid);
                if (collection == null && prefab != null)
                    collection = FindPlayerDownwellCollection(
                        prefab.AlternateCostumeLibrary, frame.CollectionGuid);
                if (collection == null && ship != null)
                    collection = FindPlayerDownwellCollection(
                        ship.TimefallCorpseLibrary, frame.CollectionGuid);
                CharacterAnimationRandomizer randomizer = prefabObject
                    .GetComponent<CharacterAnimationRandomizer>();
                if (collection == null && randomizer != null)
                    foreach (tk2dSpriteAnimation selected in randomizer.AnimationLibraries)
                    {
                        collection = FindPlayerDownwellCollection(selected,
                            frame.CollectionGuid);
                        if (collection != null) break;
                    }
            }
            if (collection == null)
            {
                // Fallback libraries from three pickup database entries, cast to their item types;
                // each is fetched once and then reused.
                if (downwellMaskLibrary == null)
                    downwellMaskLibrary = ((BankMaskItem)PickupObjectDatabase.GetById(607))
                        .OverrideAnimLib;
                if (downwellKnightLibrary == null)
                    downwellKnightLibrary = ((BulletArmorItem)PickupObjectDatabase.GetById(160))
                        .knightLibrary;
                if (downwellRatLibrary == null)
                    downwellRatLibrary = ((RatBootsItem)PickupObjectDatabase.GetById(667))
                        .RatAnimationLibrary;
                collection = FindPlayerDownwellCollection(downwellMaskLibrary,
                        frame.CollectionGuid) ??
                    FindPlayerDownwellCollection(downwellKnightLibrary,
                        frame.CollectionGuid) ??
                    FindPlayerDownwellCollection(downwellRatLibrary, frame.CollectionGuid);
            }
            if (collection != null) downwellCollections.Add(key, collection);
            return collection;
        }

        /// <summary>
        /// Linear scan over every clip frame of the library; it returns the first collection
        /// instance whose GUID matches, and null for a missing library or no match.
        /// </summary>
        private static tk2dSpriteCollectionData FindPlayerDownwellCollection(
            tk2dSpriteAnimation library, string guid)
        {
            if (library == null || library.clips == null) return null;
            foreach (tk2dSpriteAnimationClip clip in library.clips)
                foreach (tk2dSpriteAnimationFrame animationFrame in clip.frames)
                    if (animationFrame.spriteCollection != null &&
                        animationFrame.spriteCollection.inst.spriteCollectionGUID == guid)
                        return animationFrame.spriteCollection.inst;
            return null;
        }

        /// <summary>
        /// Host side of a client uplink. The byte at offset 5 must equal the sender's assigned slot
        /// and the envelope binding must match; the frame is then applied locally and rewrapped
        /// with the host floor counter for every other peer that holds a slot.
        /// </summary>
        private void HandlePlayerDownwellAfterImageUplink(byte[] packet, Peer connection)
        {
            if (packet[5] != connection.assignedSlot ||
                currentEnvelopeBinding != connection.originBinding) return;
            ReceivePlayerDownwellAfterImage(packet);
            byte[] relay = WrapPoseForOrigin(packet, (ushort)hostFloorCounter,
                connection.originBinding);
            foreach (Peer peer in peers.Values)
                if (!ReferenceEquals(peer, connection) && peer.assignedSlot > 0)
                    SendTo(relay, peer.handle);
        }

        /// <summary>
        /// Applies a remote frame to the view for its slot and instance. It ignores the local
        /// slot's own echoes and frames from owners whose binding no longer matches the current
        /// envelope.
        /// </summary>
        private void ReceivePlayerDownwellAfterImage(byte[] packet)
        {
            PlayerDownwellAfterImageWire.Frame frame =
                PlayerDownwellAfterImageWire.ReadValidated(packet);
            Peer owner = PlayerShotPeer(frame.Slot);
            if (frame.Slot == (IsClient ? mySlot : (byte)0) || owner == null ||
                owner.originBinding != currentEnvelopeBinding) return;
            ulong key = ((ulong)frame.Slot << 32) | frame.Instance;
            // A view whose owner or binding has changed is treated as stale: its visual is cleared
            // and a fresh view replaces it.
            if (!downwellViews.TryGetValue(key, out DownwellView view) ||
                !ReferenceEquals(view.Owner, owner) || view.Binding != currentEnvelopeBinding)
            {
                if (view != null) view.Visual.Clear();
                view = new DownwellView { Owner = owner, Binding = currentEnvelopeBinding };
                downwellViews[key] = view;
            }
            // Wrap-safe ordering, with 0 meaning nothing applied yet. For example, with Applied
            // 0xFFFFFFFF and an incoming sequence of 1, the int difference is 2, so the frame is
            // accepted; the same or an older sequence gives a difference of 0 or less and is
            // dropped.
            if (view.Applied != 0 && unchecked((int)(frame.Sequence - view.Applied)) <= 0)
                return;
            // Terminal frames need no collection and always count as applied.
            if ((frame.Flags & 32) != 0)
            {
                view.Visual.Apply(frame, null); view.Applied = frame.Sequence;
                return;
            }
            // Applied advances only when the visual accepts the frame; if the collection can't be
            // resolved, a later sequence is still accepted.
            if (view.Visual.Apply(frame, ResolvePlayerDownwellCollection(frame)))
                view.Applied = frame.Sequence;
        }

        /// <summary>
        /// Drops every view whose key's upper 32 bits equal the slot; keys are gathered first
        /// because the dictionary can't change during enumeration.
        /// </summary>
        private void ClearPlayerDownwellAfterImageSlot(int slot)
        {
            List<ulong> removed = new List<ulong>();
            foreach (var entry in downwellViews)
                if (unchecked((int)(entry.Key >> 32)) == slot)
                { entry.Value.Visual.Clear(); removed.Add(entry.Key); }
            foreach (ulong key in removed) downwellViews.Remove(key);
        }

        /// <summary>
        /// Full reset: it clears all remote visuals and all caches, and forgets the observed player
        /// so the next tick binds the boots again.
        /// </summary>
        private void ClearPlayerDownwellAfterImage()
        {
            foreach (DownwellView view in downwellViews.Values) view.Visual.Clear();
            downwellViews.Clear(); downwellSources.Clear();
            downwellCollections.Clear(); downwellObservedPlayer = null;
        }

        /// <summary>
        /// Installs the dust transpiler on the actor update paths and the two DustUpVFX spawners.
        /// CompletePlayerDust is added as a postfix on GameActor.Update and on
        /// PlayDodgeRollAnimation, so captures from those calls are flushed when they return.
        /// </summary>
        private void InstallPlayerDustHooks(Harmony harmony)
        {
            HarmonyMethod transpiler = new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                nameof(PlayerDustTranspiler));
            HarmonyMethod complete = new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                nameof(CompletePlayerDust));
            harmony.Patch(AccessTools.Method(typeof(GameActor), "Update"),
                postfix: complete, transpiler: transpiler);
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "Update"),
                transpiler: transpiler);
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "PlayDodgeRollAnimation"),
                postfix: complete, transpiler: transpiler);
            harmony.Patch(AccessTools.Method(typeof(DustUpVFX), "InstantiateLandDustup"),
                transpiler: transpiler);
            harmony.Patch(AccessTools.Method(typeof(DustUpVFX), "InstantiateDodgeDustup"),
                transpiler: transpiler);
        }

        /// <summary>
        /// Rewrites calls to SpawnManager.SpawnVFX and the two DustUpVFX spawners into the static
        /// wrappers below. In methods that don't belong to DustUpVFX the actor is passed too;
        /// inside DustUpVFX the scoped owner is used instead.
        /// </summary>
        public static IEnumerable<HarmonyLib.CodeInstruction> PlayerDustTranspiler(
            IEnumerable<HarmonyLib.CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                System.Reflection.MethodInfo original = instruction.operand
                    as System.Reflection.MethodInfo;
                string wrapper = null;
                bool owner = !ReferenceEquals(__originalMethod.DeclaringType, typeof(DustUpVFX));
                if ((instruction.opcode == System.Reflection.Emit.OpCodes.Call ||
                    instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                    original != null)
                {
                    if (ReferenceEquals(original.DeclaringType, typeof(SpawnManager)) &&
                        original.Name == "SpawnVFX")
                        wrapper = owner
                            ? (original.GetParameters().Length == 3
                                ? "SpawnPlayerDust" : "SpawnPlayerDustPooled")
                            : "SpawnScopedPlayerDust";
                    else if (ReferenceEquals(original.DeclaringType, typeof(DustUpVFX)) &&
                        original.Name == "InstantiateLandDustup")
                        wrapper = "LandPlayerDust";
                    else if (ReferenceEquals(original.DeclaringType, typeof(DustUpVFX)) &&
                        original.Name == "InstantiateDodgeDustup")
                        wrapper = "DodgePlayerDust";
                }
                if (wrapper != null)
                {
                    if (owner)
                    {
                        // ldarg_0 is emitted right before the call, after the original arguments
                        // are on the stack, so the actor becomes the wrapper's last parameter. The
                        // call's labels move onto it so that jumps to the call still run the load
                        // first.
                        HarmonyLib.CodeInstruction loadOwner =
                            new HarmonyLib.CodeInstruction(
                                System.Reflection.Emit.OpCodes.Ldarg_0);
                        loadOwner.labels.AddRange(instruction.labels);
                        instruction.labels.Clear();
                        yield return loadOwner;
                    }
                    // The wrappers are static, so callvirt becomes call; for the DustUpVFX methods
                    // the original instance becomes the wrapper's first parameter.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                        wrapper);
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Stands in for the three-parameter SpawnVFX; it spawns as before, then records the spawn
        /// against the owner.
        /// </summary>
        public static GameObject SpawnPlayerDust(GameObject prefab, Vector3 position,
            Quaternion rotation, GameActor owner)
        {
            GameObject spawned = SpawnManager.SpawnVFX(prefab, position, rotation);
            RecordPlayerDust(owner, prefab, spawned, false);
            return spawned;
        }

        public static GameObject SpawnPlayerDustPooled(GameObject prefab,
            Vector3 position, Quaternion rotation, bool ignoresPools, GameActor owner)
        {
            GameObject spawned = SpawnManager.SpawnVFX(prefab, position, rotation,
                ignoresPools);
            RecordPlayerDust(owner, prefab, spawned, ignoresPools);
            return spawned;
        }

        /// <summary>
        /// Used inside DustUpVFX, where no actor is on hand, so it takes the owner that
        /// LandPlayerDust or DodgePlayerDust has set.
        /// </summary>
        public static GameObject SpawnScopedPlayerDust(GameObject prefab,
            Vector3 position, Quaternion rotation)
        {
            return SpawnPlayerDust(prefab, position, rotation, playerDustOwner);
        }

        /// <summary>
        /// Scopes playerDustOwner to this actor for the nested spawn, restores the previous value,
        /// then flushes this actor's captures right away.
        /// </summary>
        public static void LandPlayerDust(DustUpVFX dust, Vector3 position,
            GameActor owner)
        {
            GameActor previous = playerDustOwner;
            playerDustOwner = owner;
            dust.InstantiateLandDustup(position);
            playerDustOwner = previous;
            CompletePlayerDust(owner);
        }

        public static void DodgePlayerDust(DustUpVFX dust, Vector2 velocity,
            Vector3 position, GameActor owner)
        {
            GameActor previous = playerDustOwner;
            playerDustOwner = owner;
            dust.InstantiateDodgeDustup(velocity, position);
            playerDustOwner = previous;
            CompletePlayerDust(owner);
        }

        /// <summary>
        /// Captures a spawn only for the primary player when local vitals are ready. It checks
        /// kinds from Run up to kind value 18 against the prefab the spawn should have used, and
        /// the first match is stored.
        /// </summary>
        private static void RecordPlayerDust(GameActor owner, GameObject prefab,
            GameObject spawned, bool ignoresPools)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.LocalVitalsReady() ||
                owner != GameManager.Instance.PrimaryPlayer || spawned == null) return;
            PlayerController player = (PlayerController)owner;
            for (PlayerDustKind kind = PlayerDustKind.Run;
                (byte)kind <= 18; kind++)
            {
                // Custom compares against the live player's own dodge-roll effect; every other
                // kind uses the dungeon or resource prefab that replay will use too.
                GameObject expected = kind == PlayerDustKind.Custom
                    ? player.CustomDodgeRollEffect
                    : PlayerDustPrefab(kind, (byte)player.characterIdentity);
                if (expected != prefab) continue;
                playerDustCaptures.Add(new PlayerDustCapture {
                    Owner = owner,
                    Sprite = spawned.GetComponent<tk2dBaseSprite>(),
                    Kind = kind,
                    IgnorePools = ignoresPools
                });
                return;
            }
        }

        /// <summary>
        /// Postfix and flush: it removes and sends each capture owned by this actor, reading the
        /// sprite's state after the spawning method has finished with it.
        /// </summary>
        public static void CompletePlayerDust(GameActor __instance)
        {
            for (int index = 0; index < playerDustCaptures.Count; index++)
            {
                PlayerDustCapture capture = playerDustCaptures[index];
                if (capture.Owner != __instance) continue;
                // index-- makes up for the removal so the next entry is not skipped.
                playerDustCaptures.RemoveAt(index--);
                EtgMultiplayerPlugin plugin = Instance;
                tk2dBaseSprite sprite = capture.Sprite;
                Vector3 position = sprite.transform.position;
                // Bits: 1 FlipX, 2 FlipY, 4 spawn ignoring pools; for water dust with a material,
                // 8 marks the override colour as present.
                byte flags = (byte)((sprite.FlipX ? 1 : 0) |
                    (sprite.FlipY ? 2 : 0) |
                    (capture.IgnorePools ? 4 : 0));
                Color tint = Color.clear;
                if (capture.Kind == PlayerDustKind.Water)
                {
                    Material material = sprite.renderer == null ? null : sprite.renderer.sharedMaterial;
                    if (material != null)
                    {
                        flags |= 8;
                        tint = material.GetColor("_OverrideColor");
                    }
                }
                // The sequence skips zero; for example, a wrap from 0xFFFFFFFF gives 0 and is
                // bumped to 1.
                if (++plugin.playerDustSequence == 0) plugin.playerDustSequence++;
                PlayerDustEvent value = new PlayerDustEvent {
                    Kind = capture.Kind,
                    Slot = plugin.IsClient ? plugin.mySlot : (byte)0,
                    Sequence = plugin.playerDustSequence,
                    Character = (byte)((PlayerController)__instance).characterIdentity,
                    Flags = flags,
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Height = sprite.HeightOffGround,
                    Red = tint.r,
                    Green = tint.g,
                    Blue = tint.b,
                    Alpha = tint.a
                };
                byte[] packet = PlayerDustWire.Build(value, WireRevision);
                if (plugin.IsClient) plugin.SendWorldPacket(packet, plugin.manualPeer);
                else plugin.BroadcastWorldPacket(packet);
            }
        }

        /// <summary>
        /// Maps a dust kind to the prefab used both for matching local spawns and for replay. It
        /// returns null without a dungeon or the relevant settings, and Custom loads the
        /// character's prefab for its dodge-roll effect.
        /// </summary>
        private static GameObject PlayerDustPrefab(PlayerDustKind kind, byte character)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeonator.Dungeon dungeon = manager == null ? null : manager.Dungeon;
            if (dungeon == null) return null;
            DustUpVFX library = dungeon.dungeonDustups;
            switch (kind)
            {
            case PlayerDustKind.Run: return library == null ? null : library.runDustup;
            case PlayerDustKind.Water: return library == null ? null : library.waterDustup;
            case PlayerDustKind.Ripple: return library == null ? null : library.additionalWaterDustup;
            case PlayerDustKind.Cheese: return dungeon.sharedSettingsPrefab == null ? null : dungeon.sharedSettingsPrefab.additionalCheeseDustup;
            case PlayerDustKind.Web: return dungeon.sharedSettingsPrefab == null ? null : dungeon.sharedSettingsPrefab.additionalWebDustup;
            case PlayerDustKind.Table: return dungeon.sharedSettingsPrefab == null ? null : dungeon.sharedSettingsPrefab.additionalTableDustup;
            case PlayerDustKind.Ghost: return ResourceCache.Acquire("Global VFX/GhostDustUp") as UnityEngine.GameObject;
            case PlayerDustKind.RatDoor: return ResourceCache.Acquire("Global VFX/VFX_RatDoor_DustUp") as UnityEngine.GameObject;
            case PlayerDustKind.Custom:
                UnityEngine.GameObject prefabObject = BraveResources.Load(
                    CharacterSelectController.GetCharacterPathFromIdentity((PlayableCharacters)character), ".prefab") as UnityEngine.GameObject;
                PlayerController prefab = prefabObject == null ? null : prefabObject.GetComponent<PlayerController>();
                return prefab == null ? null : prefab.CustomDodgeRollEffect;
            case PlayerDustKind.North: return library == null ? null : library.rollNorthDustup;
            case PlayerDustKind.NorthEast: return library == null ? null : library.rollNorthEastDustup;
            case PlayerDustKind.East: return library == null ? null : library.rollEastDustup;
            case PlayerDustKind.SouthEast: return library == null ? null : library.rollSouthEastDustup;
            case PlayerDustKind.South: return library == null ? null : library.rollSouthDustup;
            case PlayerDustKind.SouthWest: return library == null ? null : library.rollSouthWestDustup;
            case PlayerDustKind.West: return library == null ? null : library.rollWestDustup;
            case PlayerDustKind.NorthWest: return library == null ? null : library.rollNorthWestDustup;
            // Every kind without its own case, including the landing kind, resolves to the
            // roll-land dust.
            default: return library == null ? null : library.rollLandDustup;
            }
        }

        /// <summary>
        /// Host side: the event must carry the sender's slot and a sequence newer than the last one
        /// from that connection. Its sequence is then replaced with the host counter, so clients
        /// see one ordered stream, and the event is broadcast and replayed on the host.
        /// </summary>
        private void HandlePlayerDustUplink(byte[] packet, Peer connection)
        {
            PlayerDustEvent value = PlayerDustWire.Read(packet);
            if (value.Slot != connection.assignedSlot ||
                (connection.hasPlayerDustSequence &&
                    unchecked((int)(value.Sequence - connection.playerDustSequence)) <= 0))
                return;
            connection.hasPlayerDustSequence = true;
            connection.playerDustSequence = value.Sequence;
            if (++playerDustSequence == 0) playerDustSequence++;
            value.Sequence = playerDustSequence;
            byte[] relay = PlayerDustWire.Build(value, WireRevision);
            BroadcastWorldPacket(relay);
            ReplayPlayerDust(value);
        }

        /// <summary>
        /// Client side: it drops events that are not newer than the last host sequence seen, using
        /// the same wrap-safe difference. Events from its own slot still advance the counter but
        /// are not replayed, since they were already spawned locally.
        /// </summary>
        private void HandlePlayerDust(byte[] packet)
        {
            PlayerDustEvent value = PlayerDustWire.Read(packet);
            if (hasPlayerDustSeen &&
                unchecked((int)(value.Sequence - playerDustSeen)) <= 0) return;
            hasPlayerDustSeen = true; playerDustSeen = value.Sequence;
            if (value.Slot != mySlot) ReplayPlayerDust(value);
        }

        /// <summary>
        /// Respawns the dust at the sent position and applies the flip, pool and height values. The
        /// tint is painted only when bit 8 says the sender had an override colour.
        /// </summary>
        private void ReplayPlayerDust(PlayerDustEvent value)
        {
            GameObject prefab = PlayerDustPrefab(value.Kind, value.Character);
            if (prefab == null) return;
            GameObject spawned = SpawnManager.SpawnVFX(prefab,
                new Vector3(value.X, value.Y, value.Z), Quaternion.identity,
                (value.Flags & 4) != 0);
            if (spawned == null) return;
            tk2dBaseSprite sprite = spawned.GetComponent<tk2dBaseSprite>();
            if (sprite == null) return;
            sprite.FlipX = (value.Flags & 1) != 0;
            sprite.FlipY = (value.Flags & 2) != 0;
            sprite.HeightOffGround = value.Height;
            if ((value.Flags & 8) != 0 && sprite.renderer != null)
            {
                ScopedPresentationTint tint = ScopedPresentationTint.Begin(sprite.renderer, spawned, null);
                if (tint != null) tint.Paint(spawned, new Color(value.Red, value.Green,
                    value.Blue, value.Alpha));
            }
        }
    }
}
