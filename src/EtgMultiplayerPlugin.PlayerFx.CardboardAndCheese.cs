/*
 * Mirrors the local player's cardboard-box sprites and cheese-wheel effect to other players as
 * ghost sprites, and adjusts chain-lightning damage for networked play. Each tick first refreshes
 * or retires the ghosts built from received frames. It then samples local sources at most every
 * 0.05 s into a frame carrying the sender's slot and a rising sequence. Clients send the frame to
 * manualPeer and the host broadcasts it; the host also validates client uplinks and relays them to
 * the other slotted peers. Harmony transpilers reroute the cheese coroutine's spawn and despawn
 * calls, and chain lightning's engagement and damage calls, through the static helpers here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Outgoing cardboard frame counter. Receivers compare sequences as a signed 32-bit
        /// difference, so it may wrap past uint.MaxValue.
        /// </summary>
        private uint cardboardSequence;
        /// <summary>
        /// After the last source is pruned, frames with an empty box list keep going out until this
        /// time, so receivers clear their sprites without waiting for the 0.75 s timeout.
        /// </summary>
        private float cardboardEndUntil;
        /// <summary>
        /// Filled lazily from pickup 216's attach prefab. Its library maps clip ids back to clips,
        /// and its collection is used for boxes sent without a clip.
        /// </summary>
        private tk2dSpriteAnimator cardboardTemplate;
        /// <summary>
        /// These four fields are set together by SpawnPlayerCheeseSource and cleared together by
        /// EndPlayerCheeseSource.
        /// </summary>
        private PlayerController cheeseOwner;
        private GameObject cheeseSource;
        private tk2dSprite cheeseSourceSprite;
        private tk2dSpriteAnimator cheeseSourceAnimator;
        /// <summary>
        /// Bumped on each captured cheese spawn, skipping 0, because a frame whose Instance is 0
        /// carries no cheese and receivers skip such views.
        /// </summary>
        private uint cheeseInstance;
        private uint cheeseSequence;
        private float cheeseNextSample;
        private float cheeseEndUntil;

        /// <summary>
        /// One receive-side view per remote player, indexed directly by the frame's slot.
        /// </summary>
        private readonly CardboardView[] cardboardViews = new CardboardView[256];
        private readonly CheeseView[] cheeseViews = new CheeseView[256];

        /// <summary>
        /// Receive side first: each view with boxes is either retired or redrawn. Send side second:
        /// dead local sources are pruned, then a throttled frame is built and sent.
        /// </summary>
        private void TickPlayerCardboard()
        {
            float now = Time.unscaledTime;
            if (this.sessionStarted && !this.ClientRecoveryBlocked)
            {
                for (int slot = 0; slot < this.cardboardViews.Length; slot++)
                {
                    CardboardView view = this.cardboardViews[slot];
                    if (view == null || view.Frame.Boxes == null)
                        continue;
                    // A view is retired when no frame has been accepted for 0.75 s, or when its
                    // session, epoch, floor, slot owner or owner binding no longer matches.
                    // Retiring keeps the view and its last sequence, so only a newer frame brings
                    // it back.
                    if (now - view.At >= 0.75f || view.Session != this.wireSessionId || view.Epoch != this.sessionEpoch || view.Floor != (this.IsClient ? this.myFloor : this.hostFloorCounter) || !object.ReferenceEquals(view.Owner, this.PlayerShotPeer(slot)) || view.Owner.originBinding != view.Binding)
                        this.RetirePlayerCardboardGhost(slot);
                    else
                        this.ApplyPlayerCardboard(view);
                }
            }
            else
                this.ClearPlayerCardboardGhosts();
            // Runs backwards so RemoveAt does not shift entries that are still to be visited. A
            // source is dropped when its object is gone or inactive, or when its owner is no
            // longer the primary player.
            for (int i = this.cardboardSources.Count - 1; i >= 0; i--)
            {
                CardboardSource source = this.cardboardSources[i];
                if (source.Object == null || !source.Object.activeInHierarchy || source.Owner == null || source.Owner != GameManager.Instance.PrimaryPlayer)
                {
                    this.cardboardSources.RemoveAt(i);
                    // Opens a 0.75 s trailing window so the shorter list, possibly empty, still
                    // reaches receivers.
                    this.cardboardEndUntil = now + 0.75f;
                    // Zeroing the throttle makes the changed list go out on this same tick.
                    this.cardboardNextSample = 0f;
                }
            }
            // && binds tighter than ||, so the method returns if there are no sources and the
            // trailing window has passed, if the 0.05 s throttle is pending, or if local vitals
            // are not ready. Example: the last source is pruned at t=10, so empty frames go out
            // roughly every 0.05 s until t=10.75.
            if (this.cardboardSources.Count == 0 && now >= this.cardboardEndUntil || now < this.cardboardNextSample || !this.LocalVitalsReady())
                return;
            // Caps sending at about 20 frames per second.
            this.cardboardNextSample = now + 0.05f;
            var boxes = new PlayerCardboardWire.State[this.cardboardSources.Count];
            for (int s = 0; s < this.cardboardSources.Count; s++)
            {
                CardboardSource source = this.cardboardSources[s];
                tk2dSprite sprite = source.Sprite;
                tk2dSpriteAnimator animator = source.Animator;
                tk2dSpriteAnimationClip clip = animator.CurrentClip;
                var t = source.Object.transform;
                // Marks whether the box hangs off the owner's body sprite. If it does, local
                // transform values are sent so the receiver can reattach the box to the ghost's
                // body.
                bool parented = t.parent == ((BraveBehaviour)source.Owner).sprite.transform;
                Vector3 localPosition = parented ? t.localPosition : t.position;
                Vector3 localAngles = parented ? t.localEulerAngles : t.eulerAngles;
                Vector3 localScale = t.localScale;
                Vector3 spriteScale = sprite.scale;
                Renderer renderer = sprite.renderer;
                Color32 color = sprite.color;
                // A missing clip is sent as the TrapOwnerFamily sentinel. The animation frame is
                // clamped to the clip's last index. Flag bits are 1 renderer enabled, 2 FlipX, 4
                // FlipY, 8 perpendicular and 16 parented. The color is packed r,g,b,a from the low
                // byte up. Z is always the world z. A material missing from the collection gives
                // IndexOf -1, which casts to 65535 and fails the receiver's bounds check.
                boxes[s] = new PlayerCardboardWire.State
                {
                    Instance = source.Instance, Clip = clip == null ? (ushort)TrapOwnerFamily : (ushort)animator.GetClipIdByName(clip.name),
                    AnimationFrame = clip == null ? (ushort)0 : (ushort)Mathf.Min(animator.CurrentFrame, clip.frames.Length - 1), Sprite = (ushort)sprite.spriteId,
                    Flags = (byte)((renderer.enabled ? 1 : 0) | (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0) | (parented ? 16 : 0)),
                    Color = color.r | ((uint)color.g << 8) | ((uint)color.b << 16) | ((uint)color.a << 24), Layer = (byte)source.Object.layer,
                    SortingLayer = renderer.sortingLayerID, SortingOrder = renderer.sortingOrder,
                    X = localPosition.x, Y = localPosition.y, Z = t.position.z, Rotation = localAngles.z, ScaleX = localScale.x, ScaleY = localScale.y, ScaleZ = localScale.z,
                    Height = sprite.HeightOffGround, SpriteScaleX = spriteScale.x, SpriteScaleY = spriteScale.y, SpriteScaleZ = spriteScale.z,
                    Material = (ushort)Array.IndexOf(sprite.Collection.inst.materialInsts, renderer.sharedMaterial)
                };
            }
            // The host always sends as slot 0. The sequence is pre-incremented, so the first frame
            // carries 1.
            var frame = new PlayerCardboardWire.Frame { Slot = this.IsClient ? this.mySlot : (byte)0, Sequence = ++this.cardboardSequence, SourceTick = (uint)Environment.TickCount, Boxes = boxes };
            byte[] packet = PlayerCardboardWire.Encode(frame, WireRevision);
            if (this.IsClient) this.SendWorldPacket(packet, this.manualPeer);
            else this.BroadcastWorldPacket(packet);
        }
        /// <summary>
        /// Host side. A client frame is relayed only if its slot equals the sender connection's
        /// assigned slot and the host accepted it, so duplicate or older frames are not forwarded.
        /// </summary>
        private void HandlePlayerCardboardUplink(byte[] packet, Peer connection)
        {
            PlayerCardboardWire.Frame frame = PlayerCardboardWire.ReadValidated(packet);
            if (frame.Slot != connection.assignedSlot || !this.AcceptPlayerCardboard(frame)) return;
            // The relayed copy is wrapped with the host's floor counter and the sender's origin
            // binding, and is sent to every other peer with a nonzero slot.
            byte[] wrapped = WrapPoseForOrigin(packet, (ushort)hostFloorCounter, connection.originBinding);
            foreach (Peer peer in peers.Values) if (!ReferenceEquals(peer, connection) && peer.assignedSlot > 0) SendTo(wrapped, peer.handle);
        }
        /// <summary>
        /// Stores a received frame in its slot's view. Returns false for the receiver's own slot,
        /// an unknown peer, a binding mismatch or an older sequence.
        /// </summary>
        private bool AcceptPlayerCardboard(PlayerCardboardWire.Frame frame)
        {
            byte localSlot = this.IsClient ? this.mySlot : (byte)0;
            if (frame.Slot == localSlot) return false;
            Peer peer = this.PlayerShotPeer(frame.Slot);
            // The envelope binding must be nonzero and must equal the binding of the peer now
            // holding that slot.
            if (peer == null || peer.originBinding != this.currentEnvelopeBinding || this.currentEnvelopeBinding == 0) return false;
            int floor = this.IsClient ? this.myFloor : this.hostFloorCounter;
            CardboardView view = this.cardboardViews[frame.Slot];
            // A missing view, or one whose owner, binding, session, epoch or floor changed, is
            // replaced without a sequence test. Otherwise the signed difference must be positive.
            // For example, a last sequence of 4294967295 and a new one of 2 give 3, so the frame
            // is accepted; an equal or older sequence is rejected.
            if (view == null || !ReferenceEquals(view.Owner, peer) || view.Binding != this.currentEnvelopeBinding || view.Session != this.wireSessionId || view.Epoch != this.sessionEpoch || view.Floor != floor) { this.RetirePlayerCardboardGhost(frame.Slot); view = new CardboardView { Owner = peer, Binding = this.currentEnvelopeBinding, Session = this.wireSessionId, Epoch = this.sessionEpoch, Floor = floor }; this.cardboardViews[frame.Slot] = view; }
            else if (unchecked((int)(frame.Sequence - view.Frame.Sequence)) <= 0) return false;
            // Instances absent from the new frame are collected first, because the dictionary
            // cannot be changed while it is being enumerated.
            var retirements = new List<uint>();
            foreach (uint instance in view.Sprites.Keys)
            {
                bool present = false;
                foreach (PlayerCardboardWire.State candidate in frame.Boxes) if (candidate.Instance == instance) { present = true; break; }
                if (!present) retirements.Add(instance);
            }
            foreach (uint instance in retirements)
            {
                tk2dSprite sprite = view.Sprites[instance];
                // The renderer is hidden before despawn so a pooled object does not keep showing
                // the box.
                if (sprite != null) { sprite.renderer.enabled = false; SpawnManager.Despawn(sprite.gameObject); }
                view.Sprites.Remove(instance);
            }
            // At is the stamp used by the 0.75 s staleness test in TickPlayerCardboard.
            view.Frame = frame; view.At = Time.unscaledTime;
            return true;
        }
        /// <summary>
        /// Draws nothing unless the slot has a ghost object and the owner peer is on the view's
        /// floor. Missing prerequisites just skip this tick and are tried again on the next one.
        /// </summary>
        private void ApplyPlayerCardboard(CardboardView view)
        {
            GameObject ghost;
            if (!this.ghosts.TryGetValue(view.Frame.Slot, out ghost) || ghost == null || view.Owner.floor != view.Floor) return;
            tk2dBaseSprite body = this.BodySpriteFor(view.Frame.Slot, ghost);
            if (body == null) return;
            if (cardboardTemplate == null)
            {
                CardboardBoxItem box = PickupObjectDatabase.GetById(216) as CardboardBoxItem;
                if (box == null || box.prefabToAttachToPlayer == null) return;
                cardboardTemplate = box.prefabToAttachToPlayer.GetComponent<tk2dSpriteAnimator>();
                if (cardboardTemplate == null) return;
            }
            // When the ghost object was replaced, sprites parented under the old one are despawned
            // and rebuilt under the new one.
            if (!ReferenceEquals(view.Ghost, ghost))
            {
                foreach (tk2dSprite stale in view.Sprites.Values)
                    if (stale != null) { stale.renderer.enabled = false; SpawnManager.Despawn(stale.gameObject); }
                view.Sprites.Clear();
                view.Ghost = ghost;
            }
            foreach (PlayerCardboardWire.State box in view.Frame.Boxes)
            {
                // Clip-less boxes use the template's own collection. Otherwise the clip and frame
                // indices are bounds-checked against the template library, and the collection of
                // that animation frame is used.
                var shared = cardboardTemplate.Sprite.Collection.inst;
                if (box.Clip != TrapOwnerFamily)
                {
                    var clips = cardboardTemplate.Library.clips;
                    if (box.Clip >= clips.Length || box.AnimationFrame >= clips[box.Clip].frames.Length) continue;
                    shared = clips[box.Clip].frames[box.AnimationFrame].spriteCollection.inst;
                }
                // A box with an out-of-range sprite id or material index is skipped for this
                // frame, not drawn wrongly.
                if (box.Sprite >= shared.spriteDefinitions.Length || box.Material >= shared.materialInsts.Length) continue;
                tk2dSprite sprite;
                // Sprites are created on demand and keyed by the sender's instance id, so each
                // remote box keeps the same local object across frames.
                if (!view.Sprites.TryGetValue(box.Instance, out sprite) || sprite == null)
                {
                    var go = new GameObject("EtgmCardboard_" + view.Frame.Slot + "_" + box.Instance);
                    sprite = go.AddComponent<tk2dSprite>();
                    sprite.ignoresTiltworldDepth = true;
                    view.Sprites[box.Instance] = sprite;
                }
                // Flag 16 attaches the sprite to the ghost body; otherwise it sits at the scene
                // root. SetParent with false keeps the local values, which are overwritten just
                // after.
                var want = (box.Flags & 16) != 0 ? body.transform : null;
                if (sprite.transform.parent != want) sprite.transform.SetParent(want, false);
                if (sprite.Collection != shared || sprite.spriteId != box.Sprite) sprite.SetSprite(shared, box.Sprite);
                sprite.transform.localPosition = new Vector3(box.X, box.Y, 0f);
                // After x and y are set locally, the world z is forced to the sent world z minus
                // 0.5, whatever the parent is.
                var position = sprite.transform.position; position.z = box.Z - 0.5f; sprite.transform.position = position;
                sprite.transform.localRotation = Quaternion.Euler(0f, 0f, box.Rotation);
                sprite.transform.localScale = new Vector3(box.ScaleX, box.ScaleY, box.ScaleZ);
                sprite.HeightOffGround = box.Height;
                sprite.scale = new Vector3(box.SpriteScaleX, box.SpriteScaleY, box.SpriteScaleZ);
                bool perpendicular = (box.Flags & 8) != 0;
                if (sprite.IsPerpendicular != perpendicular) sprite.IsPerpendicular = perpendicular;
                sprite.FlipX = (box.Flags & 2) != 0; sprite.FlipY = (box.Flags & 4) != 0;
                // Unpacks the color in the same byte order the sender packed it.
                var tint = new Color32((byte)box.Color, (byte)(box.Color >> 8), (byte)(box.Color >> 16), (byte)(box.Color >> 24));
                if (sprite.color != tint) sprite.color = tint;
                sprite.gameObject.layer = box.Layer;
                sprite.renderer.sortingLayerID = box.SortingLayer; sprite.renderer.sortingOrder = box.SortingOrder;
                // The complex override mode is set first, so the shared material assigned next is
                // the one the sprite renders with.
                sprite.OverrideMaterialMode = tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_COMPLEX;
                sprite.renderer.sharedMaterial = shared.materialInsts[box.Material];
                sprite.renderer.enabled = (box.Flags & 1) != 0;
                // Rebuilds after transform, flip and perpendicular changes so the rendered mesh
                // matches the new state.
                sprite.ForceRotationRebuild();
            }
        }
        /// <summary>
        /// Despawns every ghost sprite of the slot. Nulling Boxes makes the tick loop skip the view
        /// until AcceptPlayerCardboard stores a new frame; the stored sequence stays for ordering.
        /// </summary>
        private void RetirePlayerCardboardGhost(int slot)
        {
            if (slot < 0) return;
            CardboardView view = this.cardboardViews[slot];
            if (view == null) return;
            foreach (tk2dSprite sprite in view.Sprites.Values)
                if (sprite != null) { sprite.renderer.enabled = false; SpawnManager.Despawn(sprite.gameObject); }
            view.Sprites.Clear();
            view.Ghost = null;
            view.Frame.Boxes = null;
        }
        /// <summary>
        /// Retires every slot; used when the session is not running or client recovery is blocked.
        /// </summary>
        private void ClearPlayerCardboardGhosts() { for (int slot = 0; slot < this.cardboardViews.Length; slot++) this.RetirePlayerCardboardGhost(slot); }

        /// <summary>
        /// Rewrites ChainLightningModifier.ApplyLinearDamage with the transpiler below.
        /// </summary>
        private void InstallPlayerChainLightningDamageHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ChainLightningModifier), "ApplyLinearDamage", null, null), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerChainLightningDamageTranspiler"));
        }
        /// <summary>
        /// Only the code before the first load of DamagesPlayers is rewritten. There, the
        /// HasBeenEngaged getter and the eight-argument ApplyDamage call are swapped for static
        /// helpers. Each original call is dropped, and Ldarg_0 pushes the modifier as one extra
        /// last argument.
        /// </summary>
        public static IEnumerable<CodeInstruction> PlayerChainLightningDamageTranspiler(IEnumerable<CodeInstruction> original)
        {
            var damagesPlayers = AccessTools.Field(typeof(ChainLightningModifier), "DamagesPlayers");
            var engaged = AccessTools.PropertyGetter(typeof(AIActor), "HasBeenEngaged");
            var damage = AccessTools.Method(typeof(HealthHaver), "ApplyDamage", new[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes), typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) });
            var readEngaged = AccessTools.Method(typeof(EtgMultiplayerPlugin), "PlayerChainLightningEnemyEngaged");
            var applyDamage = AccessTools.Method(typeof(EtgMultiplayerPlugin), "ApplyPlayerChainLightningDamage");
            bool enemyBranch = true;
            foreach (CodeInstruction instruction in original)
            {
                // From this load onward every instruction passes through unchanged.
                if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, damagesPlayers)) enemyBranch = false;
                MethodInfo replacement = enemyBranch && instruction.Calls(engaged) ? readEngaged : enemyBranch && instruction.Calls(damage) ? applyDamage : null;
                if (replacement == null)
                {
                    yield return instruction;
                    continue;
                }
                var owner = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception blocks move to the inserted Ldarg_0, so branches that
                // targeted the removed call now land on its replacement sequence.
                owner.labels.AddRange(instruction.labels);
                owner.blocks.AddRange(instruction.blocks);
                yield return owner;
                // The arguments the original call had on the stack, receiver included, become the
                // helper's leading parameters.
                yield return new CodeInstruction(OpCodes.Call, replacement);
            }
        }
        /// <summary>
        /// For the local primary player's lightning on a session client, this walks up from the
        /// actor to the nearest NetworkEnemyReplica and uses its engaged flag. In every other case,
        /// or if no replica is found, the actor's own HasBeenEngaged is used.
        /// </summary>
        public static bool PlayerChainLightningEnemyEngaged(AIActor actor, ChainLightningModifier modifier)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            Projectile projectile = modifier.projectile;
            if (plugin != null && plugin.IsClient && plugin.sessionStarted && projectile != null && GameManager.HasInstance && projectile.Owner is PlayerController && projectile.Owner == GameManager.Instance.PrimaryPlayer)
                for (Transform node = actor.transform; node != null; node = node.parent)
                {
                    NetworkEnemyReplica replica = node.GetComponent<NetworkEnemyReplica>();
                    if (replica != null) return replica.engaged;
                }
            return actor.HasBeenEngaged;
        }
        public static void ApplyPlayerChainLightningDamage(HealthHaver health, float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes, DamageCategory damageCategory, bool ignoreInvulnerabilityFrames, PixelCollider hitPixelCollider, bool ignoreDamageCaps, ChainLightningModifier modifier)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            Projectile projectile = modifier.projectile;
            object staged = null;
            // On a client, BeforeEnemyDamage runs first, with staged passed by ref. If it returns
            // false the hit is dropped locally; if it returns true, control goes on to the checks
            // below.
            if (plugin != null && plugin.IsClient && plugin.sessionStarted && projectile != null && GameManager.HasInstance && projectile.Owner is PlayerController && projectile.Owner == GameManager.Instance.PrimaryPlayer && !plugin.BeforeEnemyDamage(health, damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps, 8, ref staged, 0f, null, false)) return;
            if (plugin != null && plugin.hosting && plugin.sessionStarted && projectile != null && GameManager.HasInstance && projectile.Owner is PlayerController && projectile.Owner == GameManager.Instance.PrimaryPlayer)
            {
                // On the host, for its own player's lightning, the attribution slot is 0 while the
                // damage is applied, matching the slot the host sends as. The finally block
                // restores the previous value even if ApplyDamage throws.
                int slot = plugin.applyingEffectAttributionSlot;
                plugin.applyingEffectAttributionSlot = 0;
                try { health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps); }
                finally { plugin.applyingEffectAttributionSlot = slot; }
                return;
            }
            // Every other case applies the damage exactly as the original call did.
            health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps);
        }

        /// <summary>
        /// HandleDuration is an iterator, so the patch goes on its generated MoveNext.
        /// </summary>
        private void InstallPlayerCheeseHooks(Harmony harmony)
        {
            MethodInfo handleDuration = AccessTools.Method(typeof(CheeseWheelItem), "HandleDuration", null, null);
            harmony.Patch(AccessTools.EnumeratorMoveNext(handleDuration), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerCheeseDurationTranspiler"));
        }

        public static IEnumerable<CodeInstruction> PlayerCheeseDurationTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var spawn = AccessTools.Method(typeof(GameActor), "PlayEffectOnActor", new[] { typeof(GameObject), typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) });
            var despawn = AccessTools.Method(typeof(SpawnManager), "Despawn", new[] { typeof(GameObject) });
            var capture = AccessTools.Method(typeof(EtgMultiplayerPlugin), "SpawnPlayerCheeseSource");
            var retire = AccessTools.Method(typeof(EtgMultiplayerPlugin), "DespawnPlayerCheeseSource");
            foreach (CodeInstruction instruction in instructions)
            {
                // Calls to the five-argument PlayEffectOnActor and to Despawn(GameObject) are
                // retargeted to static helpers taking the same stack. The opcode becomes Call
                // because the helpers are static. The instruction object is reused, so its labels
                // stay in place.
                if (instruction.Calls(spawn) || instruction.Calls(despawn)) { instruction.operand = instruction.Calls(spawn) ? capture : retire; instruction.opcode = OpCodes.Call; }
                yield return instruction;
            }
        }

        /// <summary>
        /// Spawns the effect as before, then records it when the owner is the primary player.
        /// </summary>
        public static GameObject SpawnPlayerCheeseSource(GameActor owner, GameObject prefab, Vector3 offset, bool attached, bool alreadyMiddleCenter, bool useHitbox)
        {
            GameObject source = owner.PlayEffectOnActor(prefab, offset, attached, alreadyMiddleCenter, useHitbox);
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin != null && source != null && owner == GameManager.Instance.PrimaryPlayer)
            {
                plugin.cheeseOwner = (PlayerController)owner;
                plugin.cheeseSource = source;
                plugin.cheeseSourceSprite = source.GetComponent<tk2dSprite>();
                plugin.cheeseSourceAnimator = source.GetComponent<tk2dSpriteAnimator>();
                // Skips 0 on wrap, because 0 means "no cheese" on the wire.
                if (++plugin.cheeseInstance == 0) plugin.cheeseInstance++;
                // Clears the throttle and any trailing window so the new cheese goes out on the
                // next tick.
                plugin.cheeseNextSample = 0f;
                plugin.cheeseEndUntil = 0f;
            }
            return source;
        }

        /// <summary>
        /// Despawns as before and returns the original result, so the patched coroutine sees the
        /// same value. The tracked source is ended only when it is the object being despawned.
        /// </summary>
        public static bool DespawnPlayerCheeseSource(GameObject source)
        {
            bool result = SpawnManager.Despawn(source);
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin != null && ReferenceEquals(plugin.cheeseSource, source)) plugin.EndPlayerCheeseSource();
            return result;
        }

        private void EndPlayerCheeseSource()
        {
            cheeseSource = null; cheeseOwner = null; cheeseSourceSprite = null; cheeseSourceAnimator = null;
            // Opens a 0.75 s trailing window of frames with Instance 0, and zeroes the throttle so
            // the first one goes out on the next tick.
            cheeseEndUntil = Time.unscaledTime + 0.75f; cheeseNextSample = 0f;
        }

        /// <summary>
        /// Same receive-then-send flow as TickPlayerCardboard, but for a single cheese effect per
        /// player.
        /// </summary>
        private void TickPlayerCheese()
        {
            float now = Time.unscaledTime;
            // Catches a source Unity has destroyed, where the reference is still set but the
            // overloaded == reports null, and also catches a lost owner.
            if (!ReferenceEquals(cheeseSource, null) && (cheeseSource == null || cheeseOwner == null))
                EndPlayerCheeseSource();
            if (this.sessionStarted && !this.ClientRecoveryBlocked)
            {
                for (int slot = 0; slot < this.cheeseViews.Length; slot++)
                {
                    CheeseView view = this.cheeseViews[slot];
                    // Views whose frame Instance is 0 have nothing to draw and are skipped.
                    if (view == null || view.Frame.Instance == 0)
                        continue;
                    if (now - view.At >= 0.75f || view.Session != this.wireSessionId || view.Epoch != this.sessionEpoch || view.Floor != (this.IsClient ? this.myFloor : this.hostFloorCounter) || !object.ReferenceEquals(view.Owner, this.PlayerShotPeer(slot)) || view.Owner.originBinding != view.Binding)
                        this.RetirePlayerCheeseGhost(slot);
                    else
                        this.ApplyPlayerCheese(view);
                }
            }
            else
                this.ClearPlayerCheeseGhosts();
            // Returns if there is no source and the trailing window has passed, if the 0.05 s
            // throttle is pending, or if local vitals are not ready.
            if (cheeseSource == null && now >= cheeseEndUntil || now < cheeseNextSample || !LocalVitalsReady())
                return;
            // If the primary player changed, the source is ended, so this frame goes out with no
            // cheese.
            if (cheeseSource != null && cheeseOwner != GameManager.Instance.PrimaryPlayer)
                EndPlayerCheeseSource();
            cheeseNextSample = now + 0.05f;
            // Skips 0 on wrap, as cheeseInstance does.
            if (++cheeseSequence == 0) cheeseSequence++;
            // When there is no source, Instance and the render fields keep their defaults, and the
            // frame tells receivers the cheese is gone.
            var frame = new PlayerCheeseWire.Frame { Slot = this.IsClient ? this.mySlot : (byte)0, Sequence = cheeseSequence, SourceTick = (uint)Environment.TickCount };
            if (cheeseSource != null)
            {
                var sprite = cheeseSourceSprite;
                var shared = sprite.Collection.inst;
                var animator = cheeseSourceAnimator;
                var clip = animator.CurrentClip;
                var t = cheeseSource.transform;
                // Unlike the cardboard code, the cheese always sends its local position, z
                // included, and has no parented flag.
                var position = t.localPosition;
                var scale = t.localScale;
                var spriteScale = sprite.scale;
                var renderer = sprite.renderer;
                var color = (Color32)sprite.color;
                frame.Instance = cheeseInstance;
                frame.Clip = clip == null ? (ushort)TrapOwnerFamily : (ushort)animator.GetClipIdByName(clip.name);
                frame.AnimationFrame = clip == null ? (ushort)0 : (ushort)Mathf.Min(animator.CurrentFrame, clip.frames.Length - 1);
                frame.Sprite = (ushort)sprite.spriteId;
                // Bit 1 also requires the object to be active in the hierarchy, not just an
                // enabled renderer.
                frame.Flags = (byte)(((renderer.enabled && cheeseSource.activeInHierarchy) ? 1 : 0) | (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0));
                frame.Color = color.r | ((uint)color.g << 8) | ((uint)color.b << 16) | ((uint)color.a << 24);
                frame.Layer = (byte)cheeseSource.layer; frame.SortingLayer = renderer.sortingLayerID; frame.SortingOrder = renderer.sortingOrder;
                frame.X = position.x; frame.Y = position.y; frame.Z = position.z; frame.Rotation = t.localEulerAngles.z;
                frame.ScaleX = scale.x; frame.ScaleY = scale.y; frame.ScaleZ = scale.z; frame.Height = sprite.HeightOffGround;
                frame.SpriteScaleX = spriteScale.x; frame.SpriteScaleY = spriteScale.y; frame.SpriteScaleZ = spriteScale.z;
                // If the material is not in the collection, IndexOf -1 is sent as 65535.
                frame.Material = (ushort)Array.IndexOf(shared.materialInsts, renderer.sharedMaterial);
            }
            byte[] packet = PlayerCheeseWire.Encode(frame, WireRevision);
            if (this.IsClient) this.SendWorldPacket(packet, this.manualPeer);
            else this.BroadcastWorldPacket(packet);
        }
        /// <summary>
        /// Host relay for cheese frames, using the same slot check, acceptance and wrapping as the
        /// cardboard relay.
        /// </summary>
        private void HandlePlayerCheeseUplink(byte[] packet, Peer connection)
        {
            PlayerCheeseWire.Frame frame = PlayerCheeseWire.ReadValidated(packet);
            if (frame.Slot != connection.assignedSlot || !this.AcceptPlayerCheese(frame)) return;
            byte[] wrapped = WrapPoseForOrigin(packet, (ushort)hostFloorCounter, connection.originBinding);
            foreach (Peer peer in peers.Values) if (!ReferenceEquals(peer, connection) && peer.assignedSlot > 0) SendTo(wrapped, peer.handle);
        }
        /// <summary>
        /// Same identity and sequence rules as AcceptPlayerCardboard, with one effect per view.
        /// </summary>
        private bool AcceptPlayerCheese(PlayerCheeseWire.Frame frame)
        {
            byte localSlot = this.IsClient ? this.mySlot : (byte)0;
            if (frame.Slot == localSlot) return false;
            Peer peer = this.PlayerShotPeer(frame.Slot);
            if (peer == null || peer.originBinding != this.currentEnvelopeBinding || this.currentEnvelopeBinding == 0) return false;
            int floor = this.IsClient ? this.myFloor : this.hostFloorCounter;
            CheeseView view = this.cheeseViews[frame.Slot];
            if (view == null || !ReferenceEquals(view.Owner, peer) || view.Binding != this.currentEnvelopeBinding || view.Session != this.wireSessionId || view.Epoch != this.sessionEpoch || view.Floor != floor)
            {
                this.RetirePlayerCheeseGhost(frame.Slot); view = new CheeseView { Owner = peer, Binding = this.currentEnvelopeBinding, Session = this.wireSessionId, Epoch = this.sessionEpoch, Floor = floor }; this.cheeseViews[frame.Slot] = view;
            }
            else if (unchecked((int)(frame.Sequence - view.Frame.Sequence)) <= 0) return false;
            // A different Instance, meaning a new cheese or 0 for none, retires the old ghost
            // before the frame is stored.
            if (view.Frame.Instance != frame.Instance) this.RetirePlayerCheeseGhost(frame.Slot);
            // At feeds the 0.75 s staleness test in TickPlayerCheese.
            view.Frame = frame; view.At = Time.unscaledTime;
            return true;
        }
    }
}
