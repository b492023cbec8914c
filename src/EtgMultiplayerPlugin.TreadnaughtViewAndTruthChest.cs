/*
 * Mirrors the Treadnaught boss's exhaust particles and extra sprites from host to clients, and
 * routes truth-chest unsealing through the host. On the host, each tick samples every current
 * owner into a numbered frame and broadcasts it. On the client, received frames pass through a
 * replay store and are drawn only once the local particle layout matches the host's by path hash,
 * slot and resource. Client views are tied to an actor, a floor and a generation object, and are
 * destroyed whenever any of these stops matching. Truth-chest opening is intercepted by a Harmony
 * prefix and turned into a host-side unseal that is then published as environment state.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflected field holding the controller's own exhaust ParticleSystem array; when null,
        /// particle mapping fails on both host and client.
        /// </summary>
        private static readonly FieldInfo TreadnaughtExhaust;
        /// <summary>
        /// Frame counter shared by all owners; it skips zero when it wraps.
        /// </summary>
        private uint treadnaughtSequence;
        /// <summary>
        /// Next unscaled time at which the verbose counter line may be logged again, keeping that
        /// log to at most once per second.
        /// </summary>
        private float treadnaughtLogAt;
        /// <summary>
        /// Running counters printed by the verbose log; apply, flyer, pop and particles grow only
        /// once per new frame sequence, not on redraws.
        /// </summary>
        private int treadnaughtTx;
        private int treadnaughtRx;
        private int treadnaughtApply;
        private int treadnaughtStale;
        private int treadnaughtFlyer;
        private int treadnaughtPop;
        private int treadnaughtParticles;
        /// <summary>
        /// Client views keyed by enemy id, each holding the particle systems and spawned sprites
        /// last drawn for that enemy.
        /// </summary>
        private readonly Dictionary<int, TreadnaughtView> treadnaughtViews = new Dictionary<int, TreadnaughtView>();
        /// <summary>
        /// Scratch copy of dictionary keys, so the loops can remove entries from the dictionaries
        /// while iterating.
        /// </summary>
        private readonly List<int> treadnaughtIds = new List<int>();
        private readonly TreadnaughtPresentationWire.Replay treadnaughtReplay = new TreadnaughtPresentationWire.Replay();

        /// <summary>
        /// Builds the same particle list on host and client, so the two can be compared by slot.
        /// Each system is keyed by its hashed path under the controller plus its index among the
        /// ParticleSystems on its GameObject, giving the slot key &lt;&lt; 16 | component. For
        /// example, key 0x1234 with component 2 gives slot 0x12340002. Flag bits are 1 for emission
        /// enabled, 2 for renderer enabled and 4 for active in hierarchy. Any null system, zero key
        /// or resource, hash collision, duplicate slot or more than 24 systems fails the whole map.
        /// </summary>
        private static bool TreadnaughtMapParticles(TankTreaderController controller, bool native, out List<TreadnaughtParticle> map)
        {
            map = new List<TreadnaughtParticle>();
            if (controller == null || TreadnaughtExhaust == null) return false;
            ParticleSystem[] systems = TreadnaughtExhaust.GetValue(controller) as ParticleSystem[];
            // Only the client, with native false, falls back to every child system when the
            // reflected array is empty.
            if (systems == null && !native) systems = controller.GetComponentsInChildren<ParticleSystem>(true);
            if (systems == null || systems.Length > 24) return false;
            HashSet<ulong> slots = new HashSet<ulong>(); Dictionary<uint, string> paths = new Dictionary<uint, string>(); Dictionary<uint, Transform> transforms = new Dictionary<uint, Transform>();
            foreach (ParticleSystem system in systems)
            {
                if (system == null) return false;
                string path = TreadnaughtPath(controller.transform, system.transform); uint key = TreadnaughtPresentationWire.Key(path); uint resource = TreadnaughtParticleResource(system);
                string knownPath; Transform knownTransform;
                // The two lookups catch a path hash shared by a different path or transform, which
                // would make slots ambiguous on the client.
                if (key == 0 || resource == 0 || (paths.TryGetValue(key, out knownPath) && knownPath != path) || (transforms.TryGetValue(key, out knownTransform) && knownTransform != system.transform)) return false;
                paths[key] = path; transforms[key] = system.transform;
                int component = Array.IndexOf(system.GetComponents<ParticleSystem>(), system);
                if (component < 0 || component >= 24 || !slots.Add((ulong)key << 16 | (ushort)component)) return false;
                Renderer renderer = system.GetComponent<Renderer>();
                map.Add(new TreadnaughtParticle { system = system, part = new TreadnaughtPresentationWire.Particle { Path = key, Component = (ushort)component, Resource = resource, Flags = (byte)((system.emission.enabled ? 1 : 0) | (renderer.enabled ? 2 : 0) | (system.gameObject.activeInHierarchy ? 4 : 0)) } });
            }
            return true;
        }

        /// <summary>
        /// Host side: samples one owner at most every 0.05 s of unscaled time, which is about 20
        /// frames a second. Any rejected sprite aborts the whole frame, so no partial frame is
        /// sent.
        /// </summary>
        private void SampleTreadnaught(TreadnaughtOwner owner)
        {
            if (!TreadnaughtCurrent(owner) || Time.unscaledTime - owner.sentAt < 0.05f) return;
            // An actor that is not yet engaged and has no tracked sprites sends nothing.
            if (owner.actor == null || !owner.actor.HasBeenEngaged && owner.sources.Count == 0) return;
            List<TreadnaughtParticle> mapped;
            if (!TreadnaughtMapParticles(owner.controller, true, out mapped)) { TreadnaughtRejected("host-particle-map"); return; }
            List<TreadnaughtPresentationWire.Particle> particles = new List<TreadnaughtPresentationWire.Particle>();
            bool alive = owner.actor != null && owner.actor.healthHaver != null && !owner.actor.healthHaver.IsDead;
            bool present = alive && !owner.actor.IsGone;
            // A dead boss still sends its full particle layout so the client's path hash matches,
            // but every flag is zeroed, which stops all emission and rendering on the client.
            foreach (TreadnaughtParticle particle in mapped) { if (!alive) particle.part.Flags = 0; particles.Add(particle.part); }
            // Sources whose sprite is destroyed or inactive are pruned for good, not just skipped
            // this frame.
            owner.sources.RemoveAll(source => source.sprite == null || !source.sprite.gameObject.activeInHierarchy);
            List<TreadnaughtPresentationWire.Sprite> sprites = new List<TreadnaughtPresentationWire.Sprite>();
            if (present)
            {
                foreach (TreadnaughtSource source in owner.sources)
                {
                    tk2dSprite sprite = source.sprite;
                    if (sprite.renderer == null || !sprite.renderer.enabled) continue;
                    // The frame id must fit the wire's ushort Frame field and the TrapOwnerFamily
                    // bound.
                    if (sprite.spriteId < 0 || sprite.spriteId > TrapOwnerFamily) { TreadnaughtRejected("host-frame-range"); return; }
                    Vector3 position = sprite.transform.position; Vector3 scale = sprite.transform.lossyScale; Color32 color = sprite.color;
                    TreadnaughtPresentationWire.Sprite wire = new TreadnaughtPresentationWire.Sprite
                    {
                        Id = source.id, Kind = source.kind, Collection = TreadnaughtCollectionKey(sprite.Collection, sprite.spriteId), Material = TreadnaughtMaterialKey(sprite.renderer.sharedMaterial),
                        Frame = (ushort)sprite.spriteId, Layer = (byte)sprite.gameObject.layer,
                        Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0) | (sprite.IsPerpendicular ? 4 : 0) | (sprite.usesOverrideMaterial ? 8 : 0)),
                        X = position.x, Y = position.y, Z = position.z, Angle = sprite.transform.eulerAngles.z, ScaleX = scale.x, ScaleY = scale.y, Height = sprite.HeightOffGround,
                        R = color.r, G = color.g, B = color.b, A = color.a
                    };
                    tk2dSprite resolved; tk2dSpriteCollectionData collection; Material material;
                    // The host resolves its own wire entry the way a client will, and rejects the
                    // frame unless it resolves back to the very collection in use.
                    if (!TreadnaughtResolveSprite(owner.controller, wire, out resolved, out collection, out material) || !ReferenceEquals(collection, sprite.Collection)) { TreadnaughtRejected("host-sprite-resource"); return; }
                    sprites.Add(wire);
                }
            }
            // Zero is skipped, so a wrapped sequence never takes that value.
            if (++treadnaughtSequence == 0) treadnaughtSequence++;
            TreadnaughtPresentationWire.Frame frame = new TreadnaughtPresentationWire.Frame { Enemy = (ushort)owner.id, Sequence = treadnaughtSequence, Particles = particles.ToArray(), Sprites = sprites.ToArray(), PathCount = (ushort)particles.Count };
            frame.PathHash = TreadnaughtPresentationWire.PathsHash(frame.Particles);
            byte[] packet = TreadnaughtPresentationWire.Encode(frame, WireRevision);
            if (packet == null) { TreadnaughtRejected("host-invalid-frame"); return; }
            // sentAt and the tx counter move only on a successful broadcast, so a failed send is
            // retried on the next tick instead of waiting 0.05 s.
            if (BroadcastWorldPacket(packet)) { owner.sentAt = Time.unscaledTime; treadnaughtTx++; }
        }

        /// <summary>
        /// Client receive path: it only stores the frame and makes sure a view exists, and drawing
        /// happens later in TickTreadnaughtPresentation. Frames for unknown, tombstoned or
        /// other-floor enemies are counted as rejected, while frames refused by the replay store
        /// are dropped silently.
        /// </summary>
        private void HandleTreadnaughtPresentation(byte[] packet)
        {
            if (!IsClient || !sessionStarted || !CanCreateEnemyDummies()) return;
            TreadnaughtPresentationWire.Frame frame; EnemyState enemy;
            if (!TreadnaughtPresentationWire.TryRead(packet, WireRevision, out frame) || IsEnemyTombstoned(frame.Enemy) || !enemyStates.TryGetValue(frame.Enemy, out enemy) || enemy.actor == null || enemy.floor != myFloor)
            { TreadnaughtRejected("receive-owner-or-wire"); return; }
            if (!treadnaughtReplay.Accept(frame, Time.unscaledTime, false)) return;
            treadnaughtRx++;
            TreadnaughtView view;
            // A view bound to an older actor under the same id is torn down so that no sprites
            // from a previous boss remain.
            if (!treadnaughtViews.TryGetValue(frame.Enemy, out view) || view.actor != enemy.actor)
            {
                DestroyTreadnaughtView(frame.Enemy);
                treadnaughtViews[frame.Enemy] = new TreadnaughtView { actor = enemy.actor, floor = enemy.floor, generation = treadnaughtGeneration };
            }
        }

        /// <summary>
        /// Applies one frame to a client view and returns false after hiding everything if
        /// validation fails. All particle and sprite checks run before any sprite is changed, so a
        /// rejected frame never leaves sprites half updated.
        /// </summary>
        private bool DrawTreadnaught(int id, TreadnaughtView view, TreadnaughtPresentationWire.Frame frame)
        {
            TankTreaderController controller = view.actor.GetComponent<TankTreaderController>();
            List<TreadnaughtParticle> mapped;
            if (!TreadnaughtMapParticles(controller, false, out mapped)) { HideTreadnaught(view); TreadnaughtRejected("client-particle-map"); return false; }
            // Systems no longer found by the local map are stopped and dropped, and newly found
            // ones are added, so HideTreadnaught can reach them even if a later check fails.
            for (int index = view.particles.Count - 1; index >= 0; index--)
            {
                ParticleSystem previous = view.particles[index];
                if (previous != null && mapped.Exists(item => item.system == previous)) continue;
                StopTreadnaughtParticle(previous); view.particles.RemoveAt(index);
            }
            foreach (TreadnaughtParticle particle in mapped) if (!view.particles.Contains(particle.system)) view.particles.Add(particle.system);
            // The count and path-hash checks confirm the client found exactly the host's set of
            // paths, in the same order.
            if (mapped.Count != frame.PathCount) { HideTreadnaught(view); TreadnaughtRejected("client-particle-count"); return false; }
            Dictionary<ulong, TreadnaughtParticle> bySlot = new Dictionary<ulong, TreadnaughtParticle>(); List<TreadnaughtPresentationWire.Particle> localParts = new List<TreadnaughtPresentationWire.Particle>();
            foreach (TreadnaughtParticle particle in mapped) { bySlot[(ulong)particle.part.Path << 16 | particle.part.Component] = particle; localParts.Add(particle.part); }
            if (TreadnaughtPresentationWire.PathsHash(localParts.ToArray()) != frame.PathHash) { HideTreadnaught(view); TreadnaughtRejected("client-path-hash"); return false; }
            foreach (TreadnaughtPresentationWire.Particle part in frame.Particles)
            {
                TreadnaughtParticle local;
                // A host slot marked active (bit 4) requires the local GameObject to be active as
                // well, since toggling flags on an inactive object would not show.
                if (!bySlot.TryGetValue((ulong)part.Path << 16 | part.Component, out local) || local.part.Resource != part.Resource || (part.Flags & 4) != 0 && !local.system.gameObject.activeInHierarchy)
                { HideTreadnaught(view); TreadnaughtRejected("client-particle-resource"); return false; }
            }
            Dictionary<uint, tk2dSprite> templates = new Dictionary<uint, tk2dSprite>(); Dictionary<uint, tk2dSpriteCollectionData> collections = new Dictionary<uint, tk2dSpriteCollectionData>(); Dictionary<uint, Material> materials = new Dictionary<uint, Material>();
            foreach (TreadnaughtPresentationWire.Sprite wire in frame.Sprites)
            {
                tk2dSprite template; tk2dSpriteCollectionData collection; Material material;
                if (!TreadnaughtResolveSprite(controller, wire, out template, out collection, out material)) { HideTreadnaught(view); TreadnaughtRejected("client-sprite-resource"); return false; }
                templates[wire.Id] = template; collections[wire.Id] = collection; materials[wire.Id] = material;
            }
            foreach (ParticleSystem previous in view.particles)
            {
                if (previous != null && !mapped.Exists(item => item.system == previous))
                { ParticleSystem.EmissionModule emission = previous.emission; emission.enabled = false; previous.GetComponent<Renderer>().enabled = false; }
            }
            // The view's list is rebuilt in frame order from the validated slots.
            view.particles.Clear();
            foreach (TreadnaughtPresentationWire.Particle part in frame.Particles)
            {
                ParticleSystem system = bySlot[(ulong)part.Path << 16 | part.Component].system; bool active = (part.Flags & 4) != 0;
                // Emission and renderer follow bits 1 and 2 only while bit 4 (active) is set; a
                // dead-boss frame with all flags zero turns both off.
                ParticleSystem.EmissionModule emission = system.emission; emission.enabled = active && (part.Flags & 1) != 0;
                system.GetComponent<Renderer>().enabled = active && (part.Flags & 2) != 0; view.particles.Add(system);
            }
            foreach (TreadnaughtPresentationWire.Sprite wire in frame.Sprites)
            {
                tk2dSprite sprite;
                if (!view.sprites.TryGetValue(wire.Id, out sprite) || sprite == null)
                {
                    // Sprites are created on first sight of an id and start hidden, until every
                    // property below is set.
                    GameObject holder = new GameObject("EtgmTreadnaught_" + id + "_" + wire.Kind + "_" + wire.Id); holder.layer = wire.Layer;
                    sprite = holder.AddComponent<tk2dSprite>(); sprite.renderer.enabled = false; view.sprites[wire.Id] = sprite;
                }
                sprite.SetSprite(collections[wire.Id], wire.Frame);
                sprite.usesOverrideMaterial = (wire.Flags & 8) != 0;
                // With the override bit set, the material resolved from the wire is used;
                // otherwise the frame's own material instance is used.
                sprite.renderer.sharedMaterial = sprite.usesOverrideMaterial ? materials[wire.Id] : sprite.CurrentSprite.materialInst;
                sprite.gameObject.layer = wire.Layer;
                sprite.ignoresTiltworldDepth = templates[wire.Id].ignoresTiltworldDepth;
                sprite.transform.position = new Vector3(wire.X, wire.Y, wire.Z);
                sprite.transform.rotation = Quaternion.Euler(0f, 0f, wire.Angle);
                // Kind 1 sprites copy ScaleX into z, while all other kinds keep a z scale of 1.
                sprite.transform.localScale = new Vector3(wire.ScaleX, wire.ScaleY, wire.Kind == 1 ? wire.ScaleX : 1f);
                sprite.HeightOffGround = wire.Height;
                sprite.FlipX = (wire.Flags & 1) != 0; sprite.FlipY = (wire.Flags & 2) != 0;
                ReplaySpriteMesh.For<uint>(view.meshes, wire.Id).Apply(sprite, (wire.Flags & 4) != 0);
                sprite.color = new Color32(wire.R, wire.G, wire.B, wire.A);
                // Depth uses Z plus the height off ground, matching how the host's sprite was
                // placed.
                sprite.UpdateZDepthAttached(wire.Z + wire.Height, wire.Y, sprite.IsPerpendicular);
                sprite.renderer.enabled = true;
            }
            // Template keys are exactly the ids in this frame, so any sprite whose id has gone is
            // destroyed along with its mesh state.
            foreach (uint key in new List<uint>(view.sprites.Keys))
                if (!templates.ContainsKey(key)) { DestroyTreadnaughtSprite(view.sprites[key]); view.sprites.Remove(key); view.meshes.Remove(key); }
            // Redrawing the same sequence after being stale updates visuals but does not count it
            // again.
            if (view.sequence != frame.Sequence)
            {
                treadnaughtApply++; treadnaughtParticles += frame.Particles.Length;
                foreach (TreadnaughtPresentationWire.Sprite wire in frame.Sprites) { if (wire.Kind == 1) treadnaughtFlyer++; else treadnaughtPop++; }
                view.sequence = frame.Sequence;
            }
            view.stale = false; return true;
        }

        private static void StopTreadnaughtParticle(ParticleSystem system)
        {
            if (system == null) return;
            ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
            Renderer renderer = system.GetComponent<Renderer>(); if (renderer != null) renderer.enabled = false;
        }

        /// <summary>
        /// Besides the view's tracked systems, it stops every child system on a Treadnaught actor,
        /// catching systems the map did not return. Sprites are only hidden, not destroyed.
        /// </summary>
        private static void HideTreadnaught(TreadnaughtView view)
        {
            foreach (ParticleSystem system in view.particles) StopTreadnaughtParticle(system);
            if (view.actor != null && view.actor.GetComponent<TankTreaderController>() != null)
                foreach (ParticleSystem system in view.actor.GetComponentsInChildren<ParticleSystem>(true)) StopTreadnaughtParticle(system);
            foreach (tk2dSprite sprite in view.sprites.Values) if (sprite != null) sprite.renderer.enabled = false;
        }

        private static void DestroyTreadnaughtSprite(tk2dSprite sprite)
        {
            if (sprite == null) return;
            sprite.renderer.enabled = false; UnityEngine.Object.Destroy(sprite.gameObject);
        }

        private void DestroyTreadnaughtView(int id)
        {
            TreadnaughtView view;
            if (treadnaughtViews.TryGetValue(id, out view)) { HideTreadnaught(view); foreach (tk2dSprite sprite in view.sprites.Values) DestroyTreadnaughtSprite(sprite); }
            treadnaughtViews.Remove(id);
        }

        /// <summary>
        /// Runs every tick on host and client. Losing the session, or being unable to create enemy
        /// dummies, clears all state at once.
        /// </summary>
        private void TickTreadnaughtPresentation(float dt)
        {
            if (!sessionStarted || !CanCreateEnemyDummies()) { ClearTreadnaughtPresentation(); return; }
            if (!IsClient)
            {
                if (!hosting) { ClearTreadnaughtPresentation(); return; }
                if (!HasLiveBosses && treadnaughtOwners.Count == 0) return;
                foreach (KeyValuePair<int, EnemyState> candidate in hostBossCandidates)
                {
                    // Each candidate and owner runs in its own try block, so one failure becomes a
                    // rejection reason and does not stop the rest.
                    try { TrackTreadnaught(candidate.Key, candidate.Value); }
                    catch (Exception ex) { TreadnaughtRejected("track-" + ex.Message); }
                }
                // Owner ids are copied first because DropTreadnaughtPresentation removes entries
                // from treadnaughtOwners.
                treadnaughtIds.Clear(); treadnaughtIds.AddRange(treadnaughtOwners.Keys);
                foreach (int id in treadnaughtIds)
                {
                    TreadnaughtOwner owner = treadnaughtOwners[id];
                    if (!TreadnaughtCurrent(owner)) DropTreadnaughtPresentation(id);
                    else
                    {
                        try { SampleTreadnaught(owner); }
                        catch (Exception ex) { TreadnaughtRejected("sample-" + ex.Message); }
                    }
                }
            }
            else
            {
                // Only enemies with a stored frame are visited; a view with no replay entry is
                // neither drawn nor checked here.
                foreach (KeyValuePair<ushort, TreadnaughtPresentationWire.Replay.Entry> entry in treadnaughtReplay.Entries)
                {
                    TreadnaughtView view; EnemyState enemy;
                    if (!treadnaughtViews.TryGetValue(entry.Key, out view)) continue;
                    // A changed generation, a floor change, a tombstone or a replaced actor all
                    // destroy the view, and HandleTreadnaughtPresentation creates a new one on the
                    // next frame.
                    if (view.generation != treadnaughtGeneration || view.floor != myFloor || IsEnemyTombstoned(entry.Key) || !enemyStates.TryGetValue(entry.Key, out enemy) || enemy.actor != view.actor || enemy.floor != myFloor)
                    { DestroyTreadnaughtView(entry.Key); continue; }
                    bool visible = enemy.visible && enemy.actor != null && enemy.actor.gameObject.activeInHierarchy && !enemy.actor.IsGone && enemy.actor.healthHaver != null && !enemy.actor.healthHaver.IsDead;
                    if (!visible || !TreadnaughtPresentationWire.Fresh(entry.Value.At, Time.unscaledTime))
                    {
                        HideTreadnaught(view);
                        // stale marks the hidden state, so the stale counter increases once per
                        // transition and the next fresh frame forces a redraw.
                        if (!view.stale) { view.stale = true; treadnaughtStale++; }
                    }
                    else if (view.stale || view.sequence != entry.Value.Frame.Sequence)
                    {
                        try { DrawTreadnaught(entry.Key, view, entry.Value.Frame); }
                        catch (Exception ex) { HideTreadnaught(view); TreadnaughtRejected("draw-" + ex.Message); }
                    }
                }
            }
            if (verboseLogs && Time.unscaledTime >= treadnaughtLogAt && treadnaughtTx + treadnaughtRx + treadnaughtMissing > 0)
            {
                treadnaughtLogAt = Time.unscaledTime + 1f;
                LogBoth("TREADNAUGHT-VISUAL tx=" + treadnaughtTx + " rx=" + treadnaughtRx + " apply=" + treadnaughtApply + " missing=" + treadnaughtMissing + " stale=" + treadnaughtStale + " flyer=" + treadnaughtFlyer + " pop=" + treadnaughtPop + " particles=" + treadnaughtParticles);
            }
        }

        /// <summary>
        /// Removes host ownership, the client view and the stored frame for one id. The replay
        /// entry is removed only for ids that fit its ushort key range up to TrapOwnerFamily.
        /// </summary>
        private void DropTreadnaughtPresentation(int id)
        {
            TreadnaughtOwner owner;
            if (treadnaughtOwners.TryGetValue(id, out owner)) owner.sources.Clear();
            treadnaughtOwners.Remove(id); DestroyTreadnaughtView(id);
            if (id >= 0 && id <= TrapOwnerFamily) treadnaughtReplay.Remove((ushort)id);
        }

        private void ClearTreadnaughtPresentation()
        {
            treadnaughtIds.Clear(); treadnaughtIds.AddRange(treadnaughtViews.Keys);
            foreach (int id in treadnaughtIds) DestroyTreadnaughtView(id);
            foreach (TreadnaughtOwner owner in treadnaughtOwners.Values) owner.sources.Clear();
            // A new generation object makes any view that still carries the old one fail the
            // generation check in the tick loop.
            treadnaughtOwners.Clear(); treadnaughtReplay.Clear(); treadnaughtGeneration = new object();
        }

        private void InstallTruthChestHooks(Harmony harmony)
        {
            // The prefix replaces chest opening during a session, and the postfix reports broken
            // truth chests.
            harmony.Patch(AccessTools.Method(typeof(HutongGames.PlayMaker.Actions.OpenTruthChest), "OpenChest"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TruthChestOpenPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Chest), "OnBroken"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TruthChestBrokenPostfix)));
        }

        /// <summary>
        /// Returns true, so the original OpenChest runs, only when no session is active. In a
        /// session it returns false every time and sets m_opened, so the original never runs and a
        /// second call does nothing. Every truth chest in the owner's room is handled: the client
        /// sends a request per chest, and the host unseals it at once.
        /// </summary>
        public static bool TruthChestOpenPrefix(HutongGames.PlayMaker.Actions.OpenTruthChest __instance, ref bool ___m_opened)
        {
            EtgMultiplayerPlugin plugin = Instance; if (plugin == null || !plugin.sessionStarted) return true; if (___m_opened) return false;
            Dungeonator.RoomHandler room = GameManager.Instance.Dungeon.GetRoomFromPosition(__instance.Owner.transform.position.IntXY());
            foreach (Chest chest in room.GetComponentsInRoom<Chest>())
            {
                if (!chest.IsTruthChest) continue; int id = EnvironmentId(5, chest);
                if (plugin.IsClient)
                {
                    // Without a ready transport and peer the client skips that chest, and m_opened
                    // is still set below.
                    if (!plugin.TransportReady || !plugin.HasManualPeer) continue;
                    // Request numbers skip zero when the counter wraps.
                    uint request = ++plugin.environmentRequestCounter; if (request == 0) request = ++plugin.environmentRequestCounter;
                    byte[] packet = plugin.BuildEnvironmentRequestPacket(id, 5, 0, chest.transform.position, request, default(Vector2), false, false, false);
                    packet[24] = 8;
                    plugin.DispatchEnvironmentRequest(packet, id, request);
                }
                else plugin.ApplyTruthChestRequest(id);
            }
            ___m_opened = true; return false;
        }

        /// <summary>
        /// Linear scan over all chests; the id is the same kind-5 environment id used in requests
        /// and published state.
        /// </summary>
        private static Chest FindTruthChest(int id)
        {
            foreach (Chest chest in StaticReferenceManager.AllChests)
                if (chest != null && chest.IsTruthChest && EnvironmentId(5, chest) == id) return chest;
            return null;
        }

        /// <summary>
        /// Host handler for an unseal request. Returns 1 when it unsealed, 2 when the chest was
        /// already in a final state (the known state is republished), and 4 when no matching chest
        /// exists.
        /// </summary>
        private byte ApplyTruthChestRequest(int id)
        {
            EnvironmentState state;
            // A stored state that is destroyed or has status 3 or 7 wins over the live chest and
            // is simply sent again.
            if (environmentStates.TryGetValue(id, out state) && (state.destroyed || state.lastStatus == 3 || state.lastStatus == 7))
            { PublishEnvironmentState(state, state.lastStatus, 0); return 2; }
            Chest chest = FindTruthChest(id); if (chest == null) return 4;
            if (chest.IsBroken || chest.IsOpen) { PublishTruthChestState(chest, chest.IsBroken ? (byte)1 : (byte)3); return 2; }
            ApplyTruthChestUnseal(chest); PublishTruthChestState(chest, 8); return 1;
        }

        /// <summary>
        /// Creates or updates the kind-5 environment state and publishes it with the given status.
        /// A state whose last status is 7 is left alone and not republished.
        /// </summary>
        private void PublishTruthChestState(Chest chest, byte status)
        {
            int id = EnvironmentId(5, chest); EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state)) { state = new EnvironmentState { id = id, kind = 5, position = chest.transform.position }; environmentStates[id] = state; }
            if (state.lastStatus == 7) return;
            state.truthChest = true; state.destroyed = status == 1;
            // Reads the private open-animation override so clients can tell a co-op chest apart.
            state.coopChest = (string)AccessTools.Field(typeof(Chest), "overrideOpenAnimName").GetValue(chest) == "coop_chest_open";
            // Revision goes up when the status differs from the last one, or when it is still 0,
            // skipping 0 on wrap; for example, a first publish of status 8 gives revision 1.
            if (state.lastStatus != status || state.revision == 0) { state.revision++; if (state.revision == 0) state.revision = 1; }
            PublishEnvironmentState(state, status, 0);
        }

        /// <summary>
        /// Host only: publishes status 1 (destroyed) after a truth chest breaks.
        /// </summary>
        public static void TruthChestBrokenPostfix(Chest __instance)
        {
            EtgMultiplayerPlugin plugin = Instance; if (plugin == null || !plugin.sessionStarted || plugin.IsClient || !__instance.IsTruthChest || !__instance.IsBroken) return;
            plugin.PublishTruthChestState(__instance, 1);
        }

        /// <summary>
        /// Clearing the lock and seal flags is idempotent, and the lock animation plays only when
        /// the chest was locked or sealed, so a repeated call does not replay it.
        /// </summary>
        private static void ApplyTruthChestUnseal(Chest chest)
        {
            bool wasSealed = chest.IsLocked || chest.IsSealed; chest.IsLocked = false; chest.IsSealed = false; if (!wasSealed) return;
            Transform lockSlot = chest.transform.Find("lock"); tk2dSpriteAnimator locks = lockSlot != null ? lockSlot.GetComponentInChildren<tk2dSpriteAnimator>() : null;
            if (locks == null) return; locks.StopAndResetFrame(); locks.PlayAndDestroyObject("truth_lock_open", null);
        }

        /// <summary>
        /// Client-side replay of the unseal: returns true when there is nothing more to do, either
        /// because the source is terminal or because the unseal was applied. A broken chest is left
        /// as it is, and false means the chest could not be found.
        /// </summary>
        private bool TryReplayTruthChestUnseal(int id)
        {
            if (IsChestCarrySourceTerminal(id)) return true;
            Chest chest = FindTruthChest(id); if (chest == null) return false;
            if (!chest.IsBroken) ApplyTruthChestUnseal(chest); return true;
        }
    }
}
