/*
 * Mirrors two enemy visuals from the host to clients. On the host, a Harmony postfix on the
 * Beholster laser charge registers a per-enemy owner. A 0.05-second tick then samples every active
 * tk2dSprite in that owner's VFX pools and broadcasts them as sequenced frames. On the client,
 * received frames enter a replay buffer, and each tick draws the latest frame per enemy as
 * standalone sprite objects, destroying them when the enemy is tombstoned, hidden, dead, on
 * another floor, or the frame goes stale. Separately, the client admits a Bashellisk death stream
 * per head-controlled enemy and hides and destroys the live actor, so the replayed death owns its
 * appearance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Client-side Bashellisk death streams keyed by enemy id; TryBeginBashelliskDeathView
        /// refuses new entries once 32 exist.
        /// </summary>
        private readonly Dictionary<ushort, BashelliskDeathStream> bashelliskDeathStreams = new Dictionary<ushort, BashelliskDeathStream>();
        /// <summary>
        /// Host-side record per enemy id of the controller, actor, tracked sprite sources and send
        /// timestamps; the patch postfix refuses brand-new ids once 32 exist.
        /// </summary>
        private readonly Dictionary<int, ChargeOwner> chargeOwners = new Dictionary<int, ChargeOwner>();
        /// <summary>
        /// Client-side drawn sprite objects per enemy id, rebuilt whenever the enemy's actor
        /// reference changes.
        /// </summary>
        private readonly Dictionary<int, ChargeView> chargeViews = new Dictionary<int, ChargeView>();
        private readonly HashSet<int> chargeCandidates = new HashSet<int>();
        /// <summary>
        /// Scratch list that snapshots dictionary keys, so entries can be removed while looping.
        /// </summary>
        private readonly List<int> chargeIds = new List<int>();
        /// <summary>
        /// Client buffer of received frames per enemy, read each tick by TickBeholsterCharge.
        /// </summary>
        private readonly BeholsterChargeWire.Replay chargeReplay = new BeholsterChargeWire.Replay();
        /// <summary>
        /// Frame counter shared by all enemies; it skips 0 when it wraps, so every sent frame
        /// carries a nonzero sequence.
        /// </summary>
        private uint chargeSequence;
        /// <summary>
        /// Accumulates host tick time; sampling runs once it reaches 0.05 seconds, and then it
        /// resets.
        /// </summary>
        private float chargeTimer;
        /// <summary>
        /// Count of host observation failures; only the first 8 are logged.
        /// </summary>
        private int chargeErrors;
        /// <summary>
        /// Count of client frames rejected by the resource preflight; only the first 8 are logged.
        /// </summary>
        private int chargeResourceErrors;
        private ManualLogSource Log;

        /// <summary>
        /// Accepts a Bashellisk head's death on the client. It verifies the actor, its enemy state
        /// and its room, then finds or creates the death stream. While the stream is open and
        /// unexpired, it builds the replay visual, and it then freezes, hides and destroys the live
        /// actor. It returns true when the death is admitted, including on repeat calls after
        /// admission; refusals go through BashelliskViewRefused.
        /// </summary>
        private bool TryBeginBashelliskDeathView(int id, AIActor actor)
        {
            if (!IsClient || !sessionStarted ||
                id < 0 || id > TrapOwnerFamily || actor == null)
                return false;
            // Only actors with a head controller qualify; the skip is logged only when a stream
            // already exists for the id, so ordinary enemies produce no log.
            if (actor.GetComponent<BashelliskHeadController>() == null)
            {
                if (bashelliskDeathStreams.ContainsKey((ushort)id))
                    LogBoth("Bashellisk death view skipped id=" + id + " object=" +
                        actor.name + " guid=" + actor.EnemyGuid + " reason=no-head-controller");
                return false;
            }
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsLoadingLevel || gm.Dungeon == null ||
                gm.Dungeon.data == null)
                return BashelliskViewRefused(id, "game-manager-or-dungeon");
            EnemyState state;
            // The state must point at this exact actor; if the id's state belongs to a different
            // actor object, the call is refused.
            if (!enemyStates.TryGetValue(id, out state) || !ReferenceEquals(state.actor, actor))
                return BashelliskViewRefused(id, "enemy-state-mismatch");
            // The room lookup uses the networked position floored to a cell; for example, (12.7,
            // -0.3) becomes cell (12, -1).
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(state.net.x),
                Mathf.FloorToInt(state.net.y));
            if (!gm.Dungeon.data.CheckInBoundsAndValid(cell))
                return BashelliskViewRefused(id, "cell-out-of-bounds " + cell);
            RoomHandler room = gm.Dungeon.data.GetAbsoluteRoomFromPosition(cell);
            if (room == null) return BashelliskViewRefused(id, "no-room-at " + cell);
            BashelliskDeathStream stream;
            // A new stream gets an assembler for this id and an 8-second window in scaled time.
            if (!bashelliskDeathStreams.TryGetValue((ushort)id, out stream))
            {
                if (bashelliskDeathStreams.Count >= 32)
                    return BashelliskViewRefused(id, "capacity");
                stream = new BashelliskDeathStream()
                {
                    assembler = new BashelliskDeathWire.Assembler((ushort)id),
                    expiresAt = BraveTime.ScaledTimeSinceStartup + 8f
                };
                bashelliskDeathStreams.Add((ushort)id, stream);
            }
            // Once terminal, further calls return true without touching the actor again.
            if (stream.terminalReceived) return true;
            try
            {
                AIActor prefab = ResolveEnemyResourcePrefab(actor.EnemyGuid);
                // Resources and the visual are built only while the stream is open and before
                // expiresAt; past that, the actor is still hidden and destroyed, but no view is
                // created.
                if (!stream.closed && BraveTime.ScaledTimeSinceStartup < stream.expiresAt)
                {
                    stream.resources = new BashelliskDeathResources(prefab);
                    stream.view = new BashelliskDeathVisual((ushort)id, stream.resources);
                }
                stream.room = room;
                stream.dungeon = gm.Dungeon;
                stream.terminalReceived = true;
                // The replay owns appearance from this accepted edge.
                foreach (SpeculativeRigidbody body in actor.GetComponentsInChildren<SpeculativeRigidbody>(true))
                {
                    // Velocity and both collision flags are cleared before the body is disabled,
                    // so the doomed actor neither moves nor collides while it waits for
                    // destruction.
                    body.Velocity = Vector2.zero;
                    body.CollideWithOthers = false;
                    body.CollideWithTileMap = false;
                    body.enabled = false;
                }
                // Renderers, including those on inactive children, are hidden now because Unity's
                // Destroy below only takes effect after the current frame.
                foreach (Renderer renderer in actor.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
                // The live actor is removed entirely; from here, only the stream's view represents
                // it.
                UnityEngine.Object.Destroy(actor.gameObject);
                if (stream.view != null)
                    LogBoth("Bashellisk death view created id=" + id +
                        " packets=" + bashelliskDeathPackets +
                        " invalid=" + bashelliskDeathInvalid +
                        " frames=" + bashelliskDeathFrames +
                        " hasFrame=" + (stream.frame != null) +
                        " closed=" + stream.closed);
                return true;
            }
            catch (Exception e)
            {
                // On failure, the stream is closed and stripped of its frame and assembler so no
                // further data is assembled, and any partially built view is disposed.
                stream.closed = true;
                stream.frame = null;
                stream.assembler = null;
                DisposeBashelliskView(stream);
                LogBoth("Bashellisk death admission failed: " + e);
                return false;
            }
        }
        /// <summary>
        /// Registers the host sampling hook as a postfix on BeholsterController.ChargeFiringLaser,
        /// so each charge call triggers an immediate edge sample.
        /// </summary>
        private void InstallBeholsterChargeHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(BeholsterController), "ChargeFiringLaser"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BeholsterChargePostfix"));
        }

        /// <summary>
        /// Runs after each ChargeFiringLaser call. It observes only in a hosting, started session
        /// that may create enemy dummies. It takes only live, non-companion enemies with an id in
        /// 0..TrapOwnerFamily whose state is on the current host floor and not tombstoned.
        /// </summary>
        public static void BeholsterChargePostfix(BeholsterController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted ||
                !plugin.CanCreateEnemyDummies() || __instance == null)
                return;
            try
            {
                AIActor actor = __instance.aiActor;
                int id;
                if (actor == null || actor.CompanionOwner != null || actor.IsGone ||
                    actor.healthHaver == null || actor.healthHaver.IsDead ||
                    !plugin.TryFindEnemyActor(actor, out id) || id < 0 || id > TrapOwnerFamily)
                    return;
                EnemyState state;
                if (!plugin.enemyStates.TryGetValue(id, out state) ||
                    state.floor != plugin.hostFloorCounter || plugin.IsEnemyTombstoned(id))
                    return;
                ChargeOwner owner;
                bool found = plugin.chargeOwners.TryGetValue(id, out owner);
                // The owner is replaced when it is missing, or when its actor or controller no
                // longer match this call, for example after the id is reused by another Beholster.
                if (!found || owner.actor != actor ||
                    !ReferenceEquals(owner.controller, __instance))
                {
                    // Replacing an existing id is always allowed; only a brand-new id is refused
                    // once 32 owners exist.
                    if (!found && plugin.chargeOwners.Count >= 32)
                        return;
                    // Preserve monotonic source identity across owner recreation.
                    uint nextId = found ? owner.nextId : 0;
                    owner = new ChargeOwner()
                    {
                        controller = __instance,
                        actor = actor,
                        nextId = nextId
                    };
                    // The replacement starts with an empty source list and fresh timestamps; only
                    // nextId carries over.
                    plugin.chargeOwners[id] = owner;
                }
                // Edge samples bypass the 0.05-second throttle, so clients see the charge start
                // immediately.
                if (owner.actor == actor)
                    plugin.SampleBeholsterCharge(id, owner, true);
            }
            catch (Exception e) { plugin.ChargeObservationFailed(e); }
        }

        private void ChargeObservationFailed(Exception e)
        {
            // The pre-increment means the first 8 failures are logged and later ones are only
            // counted.
            if (++chargeErrors <= 8)
                LogBoth("Beholster charge observation failed: " + e.Message);
        }

        /// <summary>
        /// Returns the next nonzero source id not held by any current source. Count+1 attempts
        /// cover every case. For example, with three sources holding 5, 6 and 7 and nextId at 4,
        /// the tries are 5, 6, 7 and then 8, which is free.
        /// </summary>
        private static uint NextChargeSourceId(ChargeOwner owner)
        {
            for (int attempt = 0; attempt <= owner.sources.Count; attempt++)
            {
                // Wrapping past uint.MaxValue lands on 0, which is skipped, so ids restart at 1.
                if (++owner.nextId == 0) owner.nextId++;
                bool collides = false;
                for (int index = 0; index < owner.sources.Count; index++)
                    if (owner.sources[index].id == owner.nextId) { collides = true; break; }
                if (!collides) return owner.nextId;
            }
            throw new InvalidOperationException("Beholster charge identity capacity");
        }

        /// <summary>
        /// Registers each untracked, non-outline tk2dSprite under the pool's active effect objects
        /// as a source tagged with kind. Sprites on inactive children of an active effect are
        /// included. It throws once 16 sources exist, and both callers' catch blocks turn that into
        /// a counted failure.
        /// </summary>
        private static void DiscoverChargeSources(ChargeOwner owner, VFXPool pool, byte kind)
        {
            if (pool == null || pool.effects == null) return;
            pool.ForEach(delegate(GameObject go)
            {
                if (go == null || !go.activeInHierarchy) return;
                tk2dSprite[] sprites = go.GetComponentsInChildren<tk2dSprite>(true);
                foreach (tk2dSprite sprite in sprites)
                {
                    if (sprite == null || sprite.IsOutlineSprite) continue;
                    bool known = false;
                    // Identity is the sprite object itself, so a pooled effect reused across
                    // charges keeps its id.
                    foreach (ChargeSource existing in owner.sources)
                        if (existing.sprite == sprite) { known = true; break; }
                    if (!known)
                    {
                        if (owner.sources.Count >= 16)
                            throw new InvalidOperationException("Beholster charge source capacity");
                        owner.sources.Add(new ChargeSource()
                        {
                            id = NextChargeSourceId(owner),
                            kind = kind,
                            sprite = sprite
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Builds and broadcasts one frame for an enemy. It prunes sources whose sprites are gone
        /// or inactive, discovers new ones from the controller's charge pools and any extra pools,
        /// then packs every visible source. The edge flag marks a call from the charge hook and
        /// skips both the throttle and the empty-frame cutoff.
        /// </summary>
        private void SampleBeholsterCharge(int id, ChargeOwner owner, bool edge)
        {
            if (IsClient || !hosting || !sessionStarted || !CanCreateEnemyDummies() ||
                id < 0 || id > TrapOwnerFamily || IsEnemyTombstoned(id))
                return;
            EnemyState state;
            // The owner must still belong to the actor that the enemy state holds on the current
            // host floor.
            if (!enemyStates.TryGetValue(id, out state) || state.actor != owner.actor ||
                state.floor != hostFloorCounter)
                return;
            float now = Time.unscaledTime;
            // The throttle counts from the last successful broadcast; for example, a sample 0.03
            // seconds after sentAt is skipped.
            if (!edge && now - owner.sentAt < 0.05f)
                return;

            // Drops sources whose sprite was destroyed or deactivated, so their ids vanish from
            // the next frame and the client removes them.
            owner.sources.RemoveAll(delegate(ChargeSource source)
            {
                return source.sprite == null || !source.sprite.gameObject.activeInHierarchy;
            });
            // Alive also requires at least one controller or pool to sample; when not alive, no
            // source is packed and the frame goes out empty, clearing the client's sprites.
            bool alive = owner.actor != null && owner.actor.healthHaver != null &&
                         !owner.actor.healthHaver.IsDead && !owner.actor.IsGone &&
                         (owner.controller != null || owner.meduziPool != null ||
                          owner.cannonEyeFlashPool != null ||
                          owner.cannonEyeLoopPool != null ||
                          owner.mimicIntroPool != null);
            if (alive && owner.controller != null)
            {
                // The kind tags which pool a sprite came from: 1 for charge-up, 2 for charge-down,
                // 4 and 5 for the cannon eye flash and loop pools, and 6 for the mimic intro pool.
                // The client uses the kind to find its own matching pool.
                DiscoverChargeSources(owner, owner.controller.chargeUpVfx, 1);
                DiscoverChargeSources(owner, owner.controller.chargeDownVfx, 2);
            }
            if (alive)
            {
                DiscoverChargeSources(owner, owner.cannonEyeFlashPool, 4);
                DiscoverChargeSources(owner, owner.cannonEyeLoopPool, 5);
                DiscoverChargeSources(owner, owner.mimicIntroPool, 6);
            }

            List<BeholsterChargeWire.Sprite> sprites = new List<BeholsterChargeWire.Sprite>();
            foreach (ChargeSource source in owner.sources)
            {
                tk2dSprite sprite = source.sprite;
                // Pending sources are not sent.
                if (source.pending) continue;
                // Each sprite must be active, rendered and have a collection, with a frame index
                // in 0..TrapOwnerFamily, before it is packed.
                if (!alive || sprite == null || !sprite.gameObject.activeInHierarchy ||
                    sprite.renderer == null || !sprite.renderer.enabled ||
                    sprite.Collection == null || sprite.spriteId < 0 ||
                    sprite.spriteId > TrapOwnerFamily)
                    continue;
                Vector3 position = sprite.transform.position;
                Vector3 scale = sprite.transform.lossyScale;
                Color32 color = sprite.color;
                // Flags pack FlipX as bit 0, FlipY as bit 1 and IsPerpendicular as bit 2; for
                // example, a horizontally flipped perpendicular sprite sends 5. The collection is
                // sent as BossChildrenWire.Key of its name, which the client resolves through its
                // template.
                sprites.Add(new BeholsterChargeWire.Sprite()
                {
                    Id = source.id,
                    Kind = source.kind,
                    Collection = BossChildrenWire.Key(sprite.Collection.name),
                    Frame = (ushort)sprite.spriteId,
                    Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0) |
                        (sprite.IsPerpendicular ? 4 : 0)),
                    X = position.x, Y = position.y, Z = position.z,
                    Angle = sprite.transform.eulerAngles.z,
                    ScaleX = scale.x, ScaleY = scale.y, Height = sprite.HeightOffGround,
                    R = color.r, G = color.g, B = color.b, A = color.a
                });
            }
            // With visibleAt at 10.0, non-edge empty samples still go out until 10.75, after which
            // empty frames stop.
            if (sprites.Count != 0) owner.visibleAt = now;
            // Empty frames are only sent for a short while after the last visible sprite.
            if (!edge && sprites.Count == 0 && now - owner.visibleAt > 0.75f) return;

            // The shared sequence skips 0 on wrap.
            if (++chargeSequence == 0) chargeSequence++;
            byte[] packet = BeholsterChargeWire.Encode(new BeholsterChargeWire.Frame()
            {
                Enemy = (ushort)id,
                Sequence = chargeSequence,
                Sprites = sprites.ToArray()
            }, WireRevision);
            // sentAt advances only on a successful broadcast, so a failed send is retried on the
            // next tick instead of waiting out the throttle.
            if (packet != null && BroadcastWorldPacket(packet))
                owner.sentAt = now;
            // Log only when the sprite count changes.
            if (owner.meduziPool != null && sprites.Count != owner.meduziLastSprites)
            {
                owner.meduziLastSprites = sprites.Count;
                LogBoth("meduzi muzzle host id=" + id + " sprites=" + sprites.Count +
                    " sequence=" + chargeSequence);
            }
        }

        /// <summary>
        /// Client entry for a charge packet. A frame that decodes under the current WireRevision is
        /// handed to the replay with its receive time and whether its enemy is tombstoned; packets
        /// that fail to decode are dropped.
        /// </summary>
        private void HandleBeholsterCharge(byte[] packet)
        {
            if (!IsClient || !sessionStarted) return;
            BeholsterChargeWire.Frame frame;
            if (BeholsterChargeWire.TryRead(packet, WireRevision, out frame))
                chargeReplay.Accept(frame, Time.unscaledTime,
                    IsEnemyTombstoned(frame.Enemy));
        }

        // Collections are keyed by name; a conflicting mapping invalidates the template.
        private static void AddChargeCollection(ChargeTemplate template,
            tk2dSpriteCollectionData collection)
        {
            // A null collection is ignored without affecting validity.
            if (collection == null) return;
            uint key = BossChildrenWire.Key(collection.name);
            tk2dSpriteCollectionData existing;
            // A zero key, or a key already mapped to a different collection object, marks the
            // template invalid because a frame's key could not be resolved to one collection.
            // Re-adding the same object has no effect.
            if (key == 0 || (template.collections.TryGetValue(key, out existing) &&
                !ReferenceEquals(existing, collection)))
            {
                template.valid = false;
                return;
            }
            template.collections[key] = collection;
        }

        private static GameObject SingleChargePrefab(VFXPool pool)
        {
            // Only a pool with exactly one effect set holding one effect is usable.
            if (pool == null || pool.effects == null || pool.effects.Length != 1 ||
                pool.effects[0] == null || pool.effects[0].effects == null ||
                pool.effects[0].effects.Length != 1 || pool.effects[0].effects[0] == null)
                return null;
            // The effect itself may still be null; GetChargeTemplate checks that separately.
            return pool.effects[0].effects[0].effect;
        }

        /// <summary>
        /// Finds the client's local pool for a kind and caches, per view and kind, a template for
        /// that pool's single effect prefab. The template holds the one tk2dSprite used as the
        /// style source, plus every sprite collection that sprite or its animation clips reference.
        /// Kind 1 maps to charge-up, 4 and 5 to CannonbalrogEyePool, 3 to no pool, 6 to
        /// MimicIntroPool, and any other kind to charge-down.
        /// </summary>
        private ChargeTemplate GetChargeTemplate(ChargeView view, byte kind)
        {
            BeholsterController controller =
                view.actor.GetComponent<BeholsterController>();
            VFXPool pool = kind == 1 ? (controller == null ? null : controller.chargeUpVfx) :
                kind == 4 || kind == 5 ?
                    CannonbalrogEyePool(view.actor, kind) :
                kind == 3 ? null :
                kind == 6 ? MimicIntroPool(view.actor) :
                (controller == null ? null : controller.chargeDownVfx);
            GameObject prefab = SingleChargePrefab(pool);
            ChargeTemplate template;
            // A cached template is reused only while both its pool and its prefab are the same
            // objects; otherwise it is rebuilt, so pool changes on the actor are picked up.
            if (view.templates.TryGetValue(kind, out template) &&
                ReferenceEquals(template.pool, pool) && ReferenceEquals(template.prefab, prefab))
                return template;
            template = new ChargeTemplate() { pool = pool, prefab = prefab };
            view.templates[kind] = template;
            // A kind with no pool, or a pool that is not exactly one effect set holding one
            // effect, yields an invalid template, and DrawBeholsterCharge then rejects any frame
            // holding that kind.
            if (pool == null || pool.effects == null || pool.effects.Length != 1 ||
                pool.effects[0] == null || pool.effects[0].effects == null ||
                pool.effects[0].effects.Length != 1 || pool.effects[0].effects[0] == null ||
                pool.effects[0].effects[0].effect == null)
            {
                template.valid = false;
                return template;
            }
            // Refuse prefabs that do not hold exactly one sprite.
            tk2dBaseSprite[] sprites = prefab.GetComponentsInChildren<tk2dBaseSprite>(true);
            if (sprites.Length != 1 || !(sprites[0] is tk2dSprite) ||
                sprites[0].renderer == null)
            {
                template.valid = false;
                return template;
            }
            // The source sprite supplies the layer, override material and depth setting copied
            // onto created children.
            template.source = (tk2dSprite)sprites[0];
            AddChargeCollection(template, template.source.Collection);
            tk2dSpriteAnimator animator =
                template.source.GetComponent<tk2dSpriteAnimator>();
            // Collections from every animation frame are registered, because the host sends
            // whichever collection the sampled sprite currently uses.
            if (animator != null && animator.Library != null && animator.Library.clips != null)
                foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
                    if (clip != null && clip.frames != null)
                        foreach (tk2dSpriteAnimationFrame frame in clip.frames)
                            if (frame != null)
                                AddChargeCollection(template, frame.spriteCollection);
            return template;
        }

        // Charge objects must not bring colliders.
        private static bool ChargeCreatesCollider(tk2dSpriteDefinition definition)
        {
            // Only the Physics2D engine combined with a box collider counts as creating a
            // collider; other engine or collider types pass.
            return definition.physicsEngine ==
                    tk2dSpriteDefinition.PhysicsEngine.Physics2D &&
                   definition.colliderType == tk2dSpriteDefinition.ColliderType.Box;
        }

        /// <summary>
        /// Draws one received frame as standalone sprites for an enemy on the client. It returns
        /// false, with the view hidden, when any sprite's resources fail the preflight. Otherwise
        /// it creates, updates or destroys children until exactly the frame's source ids exist,
        /// then records the frame's sequence.
        /// </summary>
        private bool DrawBeholsterCharge(int id, AIActor actor, BeholsterChargeWire.Frame frame)
        {
            ChargeView view;
            // A view belongs to one actor object; if the id now points at another actor, the old
            // sprites are destroyed and a fresh view is started.
            if (!chargeViews.TryGetValue(id, out view) || view.actor != actor)
            {
                DestroyChargeView(id);
                chargeViews[id] = view = new ChargeView() { actor = actor };
            }
            // Redrawing the same sequence only re-enables renderers, undoing a HideChargeView from
            // the inactive-session branch of TickBeholsterCharge without rebuilding anything.
            if (view.sequence == frame.Sequence)
            {
                foreach (tk2dSprite sprite in new List<tk2dSprite>(view.sprites.Values))
                    if (sprite != null) sprite.renderer.enabled = true;
                return true;
            }

            // Preflight resources before mutating any existing child.
            foreach (BeholsterChargeWire.Sprite spriteData in frame.Sprites)
            {
                ChargeTemplate template = GetChargeTemplate(view, spriteData.Kind);
                tk2dSpriteCollectionData collection;
                // A frame is rejected if its template is invalid, its collection key is unknown to
                // the template, or its frame index is out of range or null. It is also rejected if
                // the definition would create a collider. Because view.sequence is not updated,
                // the same frame is preflighted again on the next tick.
                if (!template.valid ||
                    !template.collections.TryGetValue(spriteData.Collection, out collection) ||
                    collection == null || collection.spriteDefinitions == null ||
                    spriteData.Frame >= collection.spriteDefinitions.Length ||
                    collection.spriteDefinitions[spriteData.Frame] == null ||
                    ChargeCreatesCollider(collection.spriteDefinitions[spriteData.Frame]))
                {
                    HideChargeView(id);
                    if (++chargeResourceErrors <= 8)
                        LogBoth("Beholster charge resource rejected enemy=" + id);
                    return false;
                }
            }

            // Collects the ids in this frame; any existing child not listed is destroyed
            // afterwards.
            HashSet<uint> desired = new HashSet<uint>();
            foreach (BeholsterChargeWire.Sprite spriteData in frame.Sprites)
            {
                desired.Add(spriteData.Id);
                ChargeTemplate template = GetChargeTemplate(view, spriteData.Kind);
                tk2dSprite object2D;
                // Missing or destroyed children are rebuilt from scratch.
                if (!view.sprites.TryGetValue(spriteData.Id, out object2D) || object2D == null)
                {
                    // The name carries the enemy and source id; the object is not parented to the
                    // actor.
                    GameObject child = new GameObject("EtgmBeholsterCharge_" + id + "_" + spriteData.Id);
                    child.layer = template.source.gameObject.layer;
                    object2D = child.AddComponent<tk2dSprite>();
                    // Finish every material/flag/mesh field before this becomes visible.
                    object2D.renderer.enabled = false;
                    object2D.SetSprite(template.collections[spriteData.Collection], spriteData.Frame);
                    object2D.usesOverrideMaterial = template.source.usesOverrideMaterial;
                    if (object2D.usesOverrideMaterial)
                        object2D.renderer.sharedMaterial = template.source.renderer.sharedMaterial;
                    // These kinds keep the source's depth setting; all others ignore tiltworld depth.
                    object2D.ignoresTiltworldDepth = spriteData.Kind == 3 ||
                        spriteData.Kind == 4 ||
                        spriteData.Kind == 5 ||
                        spriteData.Kind == 6 ?
                        template.source.ignoresTiltworldDepth : true;
                    view.sprites[spriteData.Id] = object2D;
                }
                // Each frame reapplies the sprite, transform, flips and color from the packet, so
                // a reused child fully matches the host sample.
                object2D.SetSprite(template.collections[spriteData.Collection], spriteData.Frame);
                object2D.transform.position = new Vector3(spriteData.X, spriteData.Y, spriteData.Z);
                object2D.transform.rotation = Quaternion.Euler(0f, 0f, spriteData.Angle);
                // The host's lossy scale is applied as local scale; this matches because the child
                // has no parent.
                object2D.transform.localScale = new Vector3(spriteData.ScaleX, spriteData.ScaleY, 1f);
                object2D.HeightOffGround = spriteData.Height;
                object2D.FlipX = (spriteData.Flags & 1) != 0;
                object2D.FlipY = (spriteData.Flags & 2) != 0;
                // Perpendicular bit 2 goes through the per-id mesh helper rather than a sprite
                // property.
                ReplaySpriteMesh.For(view.meshes, spriteData.Id)
                    .Apply(object2D, (spriteData.Flags & 4) != 0);
                object2D.color = new Color32(spriteData.R, spriteData.G, spriteData.B, spriteData.A);
                // The 2.5D simulation only receives this height coefficient through
                // UpdateZDepthAttached.
                object2D.UpdateZDepthAttached(spriteData.Z + spriteData.Height,
                    spriteData.Y, object2D.IsPerpendicular);
                object2D.renderer.enabled = true;
            }
            // Keys are snapshot because entries are removed inside the loop; for example, with ids
            // 3 and 4 drawn and a frame carrying only 4, id 3 is destroyed along with its mesh
            // record.
            foreach (uint staleId in new List<uint>(view.sprites.Keys))
            {
                if (!desired.Contains(staleId))
                {
                    DestroyChargeSprite(view.sprites[staleId]);
                    view.sprites.Remove(staleId);
                    view.meshes.Remove(staleId);
                }
            }
            // Recorded last, only after every sprite in the frame has been applied.
            view.sequence = frame.Sequence;
            return true;
        }

        /// <summary>
        /// The renderer is disabled first because Destroy only takes effect at the end of the
        /// frame; already destroyed sprites are ignored.
        /// </summary>
        private static void DestroyChargeSprite(tk2dSprite sprite)
        {
            if (sprite == null) return;
            sprite.renderer.enabled = false;
            UnityEngine.Object.Destroy(sprite.gameObject);
        }

        /// <summary>
        /// Hides without destroying, so DrawBeholsterCharge can re-enable the same objects later.
        /// </summary>
        private void HideChargeView(int id)
        {
            ChargeView view;
            if (!chargeViews.TryGetValue(id, out view)) return;
            foreach (tk2dSprite sprite in view.sprites.Values)
                if (sprite != null) sprite.renderer.enabled = false;
        }

        /// <summary>
        /// Destroys all children and forgets the view; for ids without a view, only the removal
        /// runs.
        /// </summary>
        private void DestroyChargeView(int id)
        {
            ChargeView view;
            if (chargeViews.TryGetValue(id, out view))
                foreach (tk2dSprite sprite in view.sprites.Values) DestroyChargeSprite(sprite);
            chargeViews.Remove(id);
        }

        /// <summary>
        /// Per-frame driver. With no started session or no dummy permission, views are only hidden.
        /// On a client it draws or destroys each replayed enemy's view; on the host it samples
        /// every owner once per 0.05 seconds.
        /// </summary>
        private void TickBeholsterCharge(float dt)
        {
            if (!sessionStarted || !CanCreateEnemyDummies())
            {
                foreach (int id in chargeViews.Keys) HideChargeView(id);
                return;
            }
            if (IsClient)
            {
                foreach (KeyValuePair<ushort, BeholsterChargeWire.Replay.Entry> pair in chargeReplay.Entries)
                {
                    EnemyState state;
                    // A view is destroyed when its enemy is tombstoned or its frame fails
                    // BeholsterChargeWire.Fresh. It is also destroyed when the enemy is unknown,
                    // on another floor, not visible, inactive, gone or dead. Otherwise the stored
                    // frame is drawn. The replay entry itself is kept.
                    if (IsEnemyTombstoned(pair.Key) ||
                        !BeholsterChargeWire.Fresh(pair.Value.At, Time.unscaledTime) ||
                        !enemyStates.TryGetValue(pair.Key, out state) ||
                        state.floor != myFloor || !state.visible || state.actor == null ||
                        !state.actor.gameObject.activeInHierarchy || state.actor.IsGone ||
                        state.actor.healthHaver == null || state.actor.healthHaver.IsDead)
                        DestroyChargeView(pair.Key);
                    else
                        DrawBeholsterCharge(pair.Key, state.actor, pair.Value.Frame);
                }
                return;
            }
            if (!hosting) return;
            chargeTimer += dt;
            // The timer resets to 0 rather than subtracting, so sampling happens at most once per
            // tick regardless of how long a frame took.
            if (chargeTimer < 0.05f) return;
            chargeTimer = 0f;
            if (chargeCandidates.Count != 0) TrackChargeCandidates();
            if (chargeOwners.Count == 0) return;
            chargeIds.Clear();
            // Keys are snapshot because DropBeholsterCharge removes entries from chargeOwners.
            chargeIds.AddRange(chargeOwners.Keys);
            foreach (int id in chargeIds)
            {
                ChargeOwner owner = chargeOwners[id];
                EnemyState state;
                // Owners whose enemy state vanished, changed actor, left the host floor or was
                // tombstoned are dropped. Otherwise a throttled, non-edge sample is taken, and a
                // failure is counted without stopping the loop.
                if (!enemyStates.TryGetValue(id, out state) ||
                    state.actor != owner.actor ||
                    state.floor != hostFloorCounter || IsEnemyTombstoned(id))
                    DropBeholsterCharge(id);
                else
                    try { SampleBeholsterCharge(id, owner, false); }
                    catch (Exception e) { ChargeObservationFailed(e); }
            }
        }

        /// <summary>
        /// Forgets the host owner, the client replay entry for ids in 0..TrapOwnerFamily (the range
        /// that is cast to ushort), and the drawn view.
        /// </summary>
        private void DropBeholsterCharge(int id)
        {
            chargeOwners.Remove(id);
            if (id >= 0 && id <= TrapOwnerFamily)
                chargeReplay.Remove((ushort)id);
            DestroyChargeView(id);
        }

        /// <summary>
        /// Destroys every drawn view and empties candidates, owners and the replay; chargeSequence
        /// returns to 0, so the next frame sent is numbered 1.
        /// </summary>
        private void ClearBeholsterCharge()
        {
            chargeIds.Clear();
            chargeIds.AddRange(chargeViews.Keys);
            foreach (int id in chargeIds) DestroyChargeView(id);
            chargeCandidates.Clear();
            chargeOwners.Clear();
            chargeReplay.Clear();
            chargeSequence = 0;
            chargeTimer = 0f;
        }
        // Installs the child hooks before the first scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void BeholsterChildBootstrap()
        {
            // A failure is logged with installed=0 and swallowed, so start-up continues without
            // these hooks.
            try { InstallBeholsterChildHooks(); }
            catch (Exception e) { BeholsterChildLog("BEHOLSTER-CHILDREN installed=0 " + e.Message); }
        }

        /// <summary>
        /// Logs through the plugin instance once it exists, and through Unity's Debug.Log
        /// otherwise, because the bootstrap runs before the first scene loads; any logging
        /// exception is swallowed.
        /// </summary>
        private static void BeholsterChildLog(string message)
        {
            try
            {
                EtgMultiplayerPlugin i = Instance;
                if (i != null) i.LogBoth(message);
                else UnityEngine.Debug.Log(message);
            }
            catch (Exception) { }
        }
    }
}
