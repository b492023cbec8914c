/*
 * Keeps two kinds of hazard state in step between a host and its clients: which co-op slots are
 * standing on each curse pot, and where the vanilla dagger reticle lines of certain bosses are
 * drawn. For curse pots, each peer's pot update hook reports only its own presence. The host
 * merges these reports into one occupancy byte per pot, bumps a revision and publishes it, while
 * clients keep the newest revision they receive. For daggers, the host reads reticle sprites out
 * of patched boss scripts and broadcasts numbered frames of line geometry. Clients replay those
 * frames as locally built sprites. Queued enemy death visuals are drained each tick.
 */
using System;
using System.IO.Compression;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by every dagger owner and broadcast with each frame; the value zero is skipped on
        /// wrap, and a reset makes the next frame 1.
        /// </summary>
        private uint daggerSequence;
        /// <summary>
        /// Host-only accumulator that spaces periodic dagger sampling at least 0.05 s apart.
        /// </summary>
        private float daggerTimer;
        /// <summary>
        /// The first two counters cap log output at eight messages per kind of failure; the third
        /// caps reticle-begin logs at 32.
        /// </summary>
        private int daggerObservationErrors, daggerResourceErrors, daggerBegins;
        /// <summary>
        /// Reflected member of the curse pot controller holding the players currently on the pad; a
        /// non-empty list means the local player has arrived.
        /// </summary>
        private static readonly FieldInfo CursePotPlayersField;
        // Vanilla dagger scripts retain these authored reticle lines only until
        // their own cleanup blanks them.
        private static readonly Dictionary<Type, FieldInfo> DaggerLists;
        /// <summary>
        /// Keyed by environment id; entries are created lazily on first update or first packet and
        /// removed only by DropCursePotState.
        /// </summary>
        private readonly Dictionary<int, CursePotState> cursePotStates =
            new Dictionary<int, CursePotState>();
        /// <summary>
        /// One ledger per peer, so duplicate request numbers are judged per connection rather than
        /// globally.
        /// </summary>
        private readonly Dictionary<Peer, TransactionLedger> cursePotReportLedgers =
            new Dictionary<Peer, TransactionLedger>();
        /// <summary>
        /// Host-side record per enemy id of the reticle sprites being sampled, capped at 128
        /// enemies.
        /// </summary>
        private readonly Dictionary<int, DaggerOwner> daggerOwners =
            new Dictionary<int, DaggerOwner>();
        /// <summary>
        /// Client-side replica sprites per enemy id, rebuilt whenever the enemy's actor changes.
        /// </summary>
        private readonly Dictionary<int, DaggerView> daggerViews =
            new Dictionary<int, DaggerView>();
        private readonly DaggerReticleWire.Replay daggerReplay = new DaggerReticleWire.Replay();
        /// <summary>
        /// Scratch list that lets owners be removed after iterating daggerOwners, since the
        /// dictionary cannot change during its own enumeration.
        /// </summary>
        private readonly List<int> daggerExpired = new List<int>();
        private readonly Queue<PendingEnemyDeathVisual> pendingEnemyDeathVisuals =
            new Queue<PendingEnemyDeathVisual>();
        /// <summary>
        /// Serialized packets waiting to be sent; DropCursePotState filters them by the kind byte
        /// at offset 25 and the id at offset 8.
        /// </summary>
        private readonly List<byte[]> pendingEnvironmentSends = new List<byte[]>();
        // Host: local pot-pad residency is one bit in canonical slot order. A client sends
        // only its own occupancy edge.
        public static void CursePotUpdatePostfix(CursePotController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.EnvironmentSceneReady() ||
                __instance.minorBreakable.IsBroken) return;
            int pot = EnvironmentId(1, __instance.minorBreakable);
            Vector2 center = __instance.minorBreakable.transform.position;
            bool arrived = ((List<PlayerController>)CursePotPlayersField.GetValue(__instance)).Count > 0;
            CursePotState state = plugin.GetCursePotState(pot, center);
            if (!plugin.IsClient)
            {
                // The host always owns bit 0. For example, with occupancy 0b0100 (slot 2 present),
                // the host arriving gives 0b0101 and the host leaving gives 0b0100.
                byte desiredOccupancy = arrived
                    ? (byte)(state.occupiedSlots | 1)
                    : (byte)(state.occupiedSlots & ~1);
                plugin.SetCursePotOccupancy(pot, desiredOccupancy, center);
                return;
            }
            // Nothing to report: the player is off the pad, has no pending presence claim, and the
            // host's published byte does not list this slot.
            if (!arrived && !state.localActive && (state.occupiedSlots & (1 << plugin.mySlot)) == 0) return;
            // Do not resend the same occupancy while its last report is recent.
            if (state.reported && state.localActive == arrived &&
                Time.unscaledTime - state.reportAt < 0.75f)
                return;
            state.reported = true;
            state.localActive = arrived;
            state.reportAt = Time.unscaledTime;
            // Each report takes a fresh request number so the host's ledger treats it as a new
            // transaction instead of a duplicate.
            uint request = ++plugin.environmentRequestCounter;
            byte[] packet = plugin.BuildEnvironmentRequestPacket(pot, 13, 0f, center,
                request, default(Vector2), false, false, false);
            // The generic request builder is reused, so the transaction byte and the 0/1 presence
            // flag are written into the packet afterwards at offsets 24 and 26.
            packet[24] = (byte)EnvTransaction.CursePotOccupancy;
            packet[26] = (byte)(arrived ? 1 : 0);
            plugin.DispatchEnvironmentRequest(packet, pot, request);
        }
        private CursePotState GetCursePotState(int id, Vector2 position)
        {
            CursePotState state;
            // Kind 13 marks curse pot records on the wire; revision starts at 0, meaning nothing
            // has been published yet.
            if (!cursePotStates.TryGetValue(id, out state))
            {
                state = new CursePotState
                {
                    wire = new EnvironmentState { id = id, kind = 13, position = position }
                };
                cursePotStates[id] = state;
            }
            return state;
        }
        private void SetCursePotOccupancy(int id, byte occupied, Vector2 position)
        {
            CursePotState state = GetCursePotState(id, position);
            // An unchanged byte is not republished here; periodic republishing happens in
            // TickCursePotStates.
            if (state.occupiedSlots == occupied) return;
            state.occupiedSlots = occupied;
            state.wire.position = position;
            // Every real change gets a new revision so clients can discard older or repeated
            // states.
            ++state.wire.revision;
            PublishEnvironmentState(state.wire, 0, occupied);
        }
        private void HandleCursePotRequest(byte[] packet, Peer connection)
        {
            int id = BitConverter.ToInt32(packet, 8);
            uint request = BitConverter.ToUInt32(packet, 12);
            Vector2 position = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            byte occupied = packet[26];
            // Rejects malformed requests: a non-positive id, request number zero, the wrong
            // transaction, a presence flag other than 0 or 1, or a non-finite position.
            if (id <= 0 || request == 0 || packet[24] != (byte)EnvTransaction.CursePotOccupancy ||
                occupied > 1 || !IsFinite(position.x) || !IsFinite(position.y))
                return;
            // If the pot already answers without work, the requester receives the terminal state
            // instead of an acknowledgement.
            if (EnvironmentRequestAnswersWithoutWork(id, 1)) { ReplyEnvironmentTerminalState(id, request, connection.handle); return; }
            TransactionLedger ledger;
            if (!cursePotReportLedgers.TryGetValue(connection, out ledger))
            {
                ledger = new TransactionLedger();
                cursePotReportLedgers[connection] = ledger;
            }
            byte duplicate;
            // For a repeated request number, the stored status is sent again without reapplying,
            // so a retransmitted arrival cannot toggle state twice; an Unknown status is sent as
            // Unavailable.
            if (!ledger.IsNew(request))
            {
                duplicate = ledger.StatusOf(request);
                SendEnvironmentAck(connection.handle,
                    duplicate == TransactionLedger.Unknown ? (byte)EnvAck.Unavailable : duplicate, request, id, 0f);
                return;
            }
            ledger.Admit(request, 1);
            CursePotState state = GetCursePotState(id, position);
            // The sender's slot comes from the connection, not the packet, so a peer can only
            // change its own bit. For example, slot 3 gives bit 8.
            int bit = 1 << connection.assignedSlot;
            byte desiredOccupancy = occupied != 0
                ? (byte)(state.occupiedSlots | bit)
                : (byte)(state.occupiedSlots & ~bit);
            SetCursePotOccupancy(id, desiredOccupancy, position);
            SendEnvironmentAck(connection.handle, (byte)EnvAck.Applied, request, id, 0f);
        }
        private void HandleCursePotState(byte[] packet)
        {
            int id = BitConverter.ToInt32(packet, 8);
            uint revision = BitConverter.ToUInt32(packet, 12);
            Vector2 position = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            byte occupied = packet[26];
            // Rejects state packets with a nonzero transaction byte or occupancy above 15; only
            // bits for slots 0 to 3 are valid.
            if (id <= 0 || revision == 0 || packet[24] != 0 || occupied > 15 ||
                !IsFinite(position.x) || !IsFinite(position.y))
                return;
            if (EnvironmentRequestAnswersWithoutWork(id, 1)) return;
            CursePotState state = GetCursePotState(id, position);
            // Uses serial-number comparison so revisions survive wraparound. With stored 5 and
            // incoming 3, (int)(3-5) = -2 and the packet is dropped. With stored 0xFFFFFFFF and
            // incoming 1, the difference is 2 and the packet is accepted.
            if (state.wire.revision != 0 && (int)(revision - state.wire.revision) <= 0) return;
            state.wire.revision = revision;
            state.wire.position = position;
            state.occupiedSlots = occupied;
        }
        private void TickCursePotStates()
        {
            // Only the host prunes and republishes; clients just mirror what arrives.
            if (IsClient) return;
            foreach (KeyValuePair<int, CursePotState> entry in cursePotStates)
            {
                CursePotState state = entry.Value;
                byte desired = state.occupiedSlots;
                // Slots 1 to 3 are cleared when disconnected; slot 0, the host, is never cleared
                // here. A client that leaves while on the pad therefore stops holding it.
                for (int slot = 1; slot <= 3; ++slot)
                    if (!CoopSlotConnected(slot)) desired = (byte)(desired & ~(1 << slot));
                // A changed byte is published through SetCursePotOccupancy with a new revision.
                // Otherwise, known pots are republished unchanged every 0.75 s so late or lossy
                // clients catch up.
                if (desired != state.occupiedSlots) SetCursePotOccupancy(entry.Key, desired, state.wire.position);
                else if (state.wire.revision != 0 && Time.unscaledTime - state.wire.lastPublished >= 0.75f)
                    PublishEnvironmentState(state.wire, 0, desired);
            }
        }
        private void DropCursePotState(MinorBreakable minor)
        {
            int id = EnvironmentId(1, minor);
            // Pending requests and queued sends are cleared only for pots that had state. Queued
            // sends are matched by kind 13 at offset 25 and by the id at
            // offset 8.
            if (!cursePotStates.Remove(id)) return;
            ClearPendingEnvironmentRequestsForObject(id, 0);
            pendingEnvironmentSends.RemoveAll(p =>
                p[25] == 13 &&
                BitConverter.ToInt32(p, 8) == id);
        }

        // Observe the vanilla dagger scripts' reticles; the host samples
        // their sprites.
        private void InstallDaggerReticleHooks(Harmony harmony)
        {
            // Three bullet scripts are patched, and each stores its reticle lines in a field with
            // the same name.
            foreach (Type type in new[] { typeof(ResourcefulRatDaggers1), typeof(ResourcefulRatQuickDaggers1), typeof(DraGunKnifeDaggers1) })
            {
                FieldInfo lines = AccessTools.Field(type, "m_reticles");
                MethodInfo top = AccessTools.Method(type, "Top");
                MethodInfo cleanup = AccessTools.Method(type, "CleanupReticles");
                // A missing member throws instead of skipping, so installation fails loudly rather
                // than leaving one script unobserved.
                if (lines == null || top == null || cleanup == null)
                    throw new MissingMemberException("Dagger reticle observation: " + type.Name);
                DaggerLists[type] = lines;
                // The postfix on Top lets the enumerator be replaced; the postfix on
                // CleanupReticles takes a final sample when the script tears its lines down.
                harmony.Patch(top, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DaggerScriptPostfix"));
                harmony.Patch(cleanup, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DaggerEndedPostfix"));
            }
        }
        public static void DaggerScriptPostfix(Brave.BulletScript.Script __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Only a started host wraps the script's coroutine; clients and null results keep the
            // original enumerator.
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted ||
                __result == null) return;
            __result = plugin.ObserveDaggerRoutine(__instance, __result);
        }
        public static void DaggerEndedPostfix(Brave.BulletScript.Script __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.ObserveDaggerScript(__instance);
        }
        private void ObserveDaggerScript(Brave.BulletScript.Script script)
        {
            // Runs on the host both from the coroutine wrapper and after cleanup, so it must
            // tolerate repeated calls for the same script.
            if (IsClient || !hosting || !sessionStarted || !CanCreateEnemyDummies() || script == null) return;
            try
            {
                AIActor actor = script.BulletBank != null ? script.BulletBank.aiActor : null;
                int id;
                // Companion-owned actors are ignored, and the actor must map to a tracked enemy
                // id.
                if (actor == null || actor.CompanionOwner != null || !TryFindEnemyActor(actor, out id)) return;
                EnemyState state;
                // The tracked state must still point at this actor on the current host floor,
                // otherwise the id belongs to something else.
                if (!enemyStates.TryGetValue(id, out state) || state.actor != actor || state.floor != hostFloorCounter)
                    return;
                DaggerOwner owner;
                if (!daggerOwners.TryGetValue(id, out owner))
                {
                    if (daggerOwners.Count >= 128) return;
                    daggerOwners[id] = owner = new DaggerOwner { actor = actor };
                }
                // An id reused by a different actor is left alone until the old owner is dropped
                // by the tick.
                if (owner.actor != actor) return;
                owner.sources.RemoveAll(s => s.sprite == null || !s.sprite.gameObject.activeInHierarchy);
                FieldInfo field;
                if (!DaggerLists.TryGetValue(script.GetType(), out field)) return;
                IEnumerable lines = field.GetValue(script) as IEnumerable;
                if (lines == null) return;
                // Entries may be GameObjects or Components, so both are normalized to a GameObject
                // before looking for the sliced sprite.
                foreach (object item in lines)
                {
                    GameObject gameObject = item as GameObject;
                    Component component = item as Component;
                    if (gameObject == null && component != null) gameObject = component.gameObject;
                    tk2dSlicedSprite sprite = gameObject != null ? gameObject.GetComponent<tk2dSlicedSprite>() : null;
                    if (sprite == null || !gameObject.activeInHierarchy) continue;
                    bool known = false;
                    foreach (DaggerSource source in owner.sources) if (source.sprite == sprite) { known = true; break; }
                    if (known) continue;
                    // The throw is caught below and logged, so a script exceeding 20 live lines
                    // stops being observed for this pass.
                    if (owner.sources.Count >= 20) throw new InvalidOperationException("Dagger reticle source capacity");
                    // Line ids are per owner, start at 1 and skip 0 on wrap.
                    if (++owner.nextId == 0) ++owner.nextId;
                    owner.sources.Add(new DaggerSource { id = owner.nextId, sprite = sprite,
                        kind = script is DraGunKnifeDaggers1 ? (byte)2 : (byte)1 });
                    if (++daggerBegins <= 32)
                        LogBoth("Dagger reticle begin enemy=" + id + " line=" + owner.nextId +
                            " script=" + script.GetType().Name);
                }
                // Sampled as an edge, bypassing the 0.05 s throttle and the 0.75 s idle cutoff, so
                // a start or cleanup is broadcast at once. After cleanup, hidden sprites yield an
                // empty frame that clears the client view.
                SampleDaggerOwner(id, owner, true);
            }
            catch (Exception error) { if (++daggerObservationErrors <= 8) LogBoth("Dagger reticle observation failed: " + error.Message); }
        }
        private void SampleDaggerOwner(int id, DaggerOwner owner, bool edge)
        {
            EnemyState state;
            // The id range check keeps the later ushort cast of the enemy id lossless.
            if (IsClient || !hosting || !sessionStarted || id < 0 || id > TrapOwnerFamily ||
                !enemyStates.TryGetValue(id, out state) || state.actor != owner.actor || state.floor != hostFloorCounter)
                return;
            float now = Time.unscaledTime;
            if (!edge && now - owner.sentAt < 0.05f) return;
            List<DaggerReticleWire.Line> lines = new List<DaggerReticleWire.Line>();
            // When the actor is dead or gone, no source produces a line, so the frame is sent
            // empty.
            bool active = owner.actor != null && owner.actor.healthHaver != null &&
                !owner.actor.healthHaver.IsDead && !owner.actor.IsGone;
            foreach (DaggerSource source in owner.sources)
            {
                tk2dSlicedSprite sprite = source.sprite;
                // Hidden, disabled or unbound sprites are skipped for this frame but stay as
                // sources until they become inactive.
                if (!active || sprite == null || !sprite.gameObject.activeInHierarchy || sprite.renderer == null ||
                    !sprite.renderer.enabled || sprite.Collection == null ||
                    sprite.spriteId < 0 || sprite.spriteId > TrapOwnerFamily) continue;
                Vector3 position = sprite.transform.position;
                Vector3 scale = sprite.transform.lossyScale;
                Color32 color = sprite.color;
                lines.Add(new DaggerReticleWire.Line
                {
                    Id = source.id, Kind = source.kind,
                    Collection = BossChildrenWire.Key(sprite.Collection.name),
                    Sprite = (ushort)sprite.spriteId,
                    Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0) | (sprite.IsPerpendicular ? 4 : 0)),
                    X = position.x, Y = position.y, Z = position.z,
                    Angle = sprite.transform.eulerAngles.z, ScaleX = scale.x, ScaleY = scale.y,
                    Height = sprite.HeightOffGround, Length = sprite.dimensions.x, Width = sprite.dimensions.y,
                    R = color.r, G = color.g, B = color.b, A = color.a
                });
            }
            owner.sources.RemoveAll(s => s.sprite == null || !s.sprite.gameObject.activeInHierarchy);
            if (lines.Count > 0) owner.visibleAt = now;
            // Periodic empty frames keep going for 0.75 s after lines were last visible and then
            // stop. For example, lines visible until t=10.0 mean empty frames are sent until about
            // t=10.75.
            if (!edge && lines.Count == 0 && now - owner.visibleAt > 0.75f) return;
            if (++daggerSequence == 0) ++daggerSequence;
            byte[] packet = DaggerReticleWire.Encode(new DaggerReticleWire.Frame
            {
                Enemy = (ushort)id, Sequence = daggerSequence, Lines = lines.ToArray()
            }, WireRevision);
            // sentAt moves only on a successful broadcast, so a failed send is retried on the next
            // 0.05 s tick.
            if (packet != null && BroadcastWorldPacket(packet)) owner.sentAt = now;
        }
        private void HandleDaggerReticles(byte[] packet)
        {
            if (!IsClient || !sessionStarted) return;
            DaggerReticleWire.Frame frame;
            if (DaggerReticleWire.TryRead(packet, WireRevision, out frame))
                daggerReplay.Accept(frame, Time.unscaledTime, IsEnemyTombstoned(frame.Enemy));
        }
        private static void AddDaggerCollection(DaggerTemplate template, tk2dSpriteCollectionData collection)
        {
            if (collection == null) return;
            uint key = BossChildrenWire.Key(collection.name);
            tk2dSpriteCollectionData existing;
            // A zero key, or two differently named collections sharing a key, marks the template
            // invalid, since a wire key could not then pick one collection.
            if (key == 0 || (template.collections.TryGetValue(key, out existing) &&
                existing.name != collection.name))
                { template.valid = false; return; }
            template.collections[key] = collection;
        }
        // Collect the sprite collections of the actor's vanilla reticle quad
        // and its animation frames.
        private DaggerTemplate GetDaggerTemplate(DaggerView view, byte kind)
        {
            DaggerTemplate template;
            // Templates are cached per kind even when invalid, so a missing reticle quad is not
            // searched for again for this view.
            if (view.templates.TryGetValue(kind, out template)) return template;
            view.templates[kind] = template = new DaggerTemplate();
            GameObject owner = null;
            ResourcefulRatController rat = view.actor.GetComponent<ResourcefulRatController>();
            DraGunKnifeController dragun = view.actor.GetComponent<DraGunKnifeController>();
            if (kind == 1 && rat != null) owner = rat.ReticleQuad;
            if (kind == 2 && dragun != null) owner = dragun.ReticleQuad;
            template.source = owner != null ? owner.GetComponent<tk2dSlicedSprite>() : null;
            if (template.source == null) { template.valid = false; return template; }
            AddDaggerCollection(template, template.source.Collection);
            tk2dSpriteAnimator animator = owner.GetComponent<tk2dSpriteAnimator>();
            // Animation frames can use other collections than the quad's current one, so every
            // clip frame is registered to accept any sprite the host sends.
            if (animator != null && animator.Library != null && animator.Library.clips != null)
            foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
            if (clip != null && clip.frames != null)
            foreach (tk2dSpriteAnimationFrame frame in clip.frames)
            if (frame != null) AddDaggerCollection(template, frame.spriteCollection);
            return template;
        }
        private bool DrawDaggerFrame(int id, AIActor actor, DaggerReticleWire.Frame frame)
        {
            DaggerView view;
            // A view belonging to a different actor is destroyed and replaced, so no sprite
            // carries over between enemies sharing an id.
            if (!daggerViews.TryGetValue(id, out view) || view.actor != actor)
            { DestroyDaggerView(id); daggerViews[id] = view = new DaggerView { actor = actor }; }
            // A repeated sequence only re-enables renderers; a hidden view reappears without
            // rebuilding geometry.
            if (view.sequence == frame.Sequence)
            {
                foreach (tk2dSlicedSprite current in view.sprites.Values) if (current != null) current.renderer.enabled = true;
                return true;
            }
            // Resolve every replica resource before mutating retained children.
            foreach (DaggerReticleWire.Line line in frame.Lines)
            {
                DaggerTemplate lineTemplate = GetDaggerTemplate(view, line.Kind);
                tk2dSpriteCollectionData lineCollection;
                if (!lineTemplate.valid || !lineTemplate.collections.TryGetValue(line.Collection, out lineCollection) ||
                    lineCollection == null || lineCollection.spriteDefinitions == null ||
                    line.Sprite >= lineCollection.spriteDefinitions.Length ||
                    lineCollection.spriteDefinitions[line.Sprite] == null)
                {
                    HideDaggerView(id);
                    if (++daggerResourceErrors <= 8)
                        LogBoth("Dagger reticle resource rejected enemy=" + id);
                    return false;
                }
            }
            HashSet<uint> live = new HashSet<uint>();
            foreach (DaggerReticleWire.Line line in frame.Lines)
            {
                live.Add(line.Id);
                DaggerTemplate template = GetDaggerTemplate(view, line.Kind);
                tk2dSlicedSprite shown;
                if (!view.sprites.TryGetValue(line.Id, out shown) || shown == null)
                {
                    GameObject gameObject = new GameObject("EtgmDaggerReticle_" + id + "_" + line.Id);
                    gameObject.layer = template.source.gameObject.layer;
                    shown = gameObject.AddComponent<tk2dSlicedSprite>();
                    // New sprites start hidden and are enabled only after their transform, size
                    // and colour are set below.
                    shown.renderer.enabled = false;
                    shown.CreateBoxCollider = false;
                    shown.SetSprite(template.collections[line.Collection], (int)line.Sprite);
                    shown.anchor = template.source.anchor;
                    shown.anchorOffset = template.source.anchorOffset;
                    shown.BorderOnly = template.source.BorderOnly;
                    shown.TileStretchedSprites = template.source.TileStretchedSprites;
                    shown.borderTop = template.source.borderTop;
                    shown.borderBottom = template.source.borderBottom;
                    shown.borderLeft = template.source.borderLeft;
                    shown.borderRight = template.source.borderRight;
                    shown.borderCornerBottom = template.source.borderCornerBottom;
                    // An override material is copied from the source only when the source uses
                    // one; otherwise the collection's material applies.
                    shown.usesOverrideMaterial = template.source.usesOverrideMaterial;
                    if (shown.usesOverrideMaterial)
                        shown.renderer.sharedMaterial = template.source.renderer.sharedMaterial;
                    shown.ignoresTiltworldDepth = true;
                    view.sprites[line.Id] = shown;
                }
                shown.SetSprite(template.collections[line.Collection], (int)line.Sprite);
                shown.transform.position = new Vector3(line.X, line.Y, line.Z);
                shown.transform.rotation = Quaternion.Euler(0f, 0f, line.Angle);
                shown.transform.localScale = new Vector3(line.ScaleX, line.ScaleY, 1f);
                shown.dimensions = new Vector2(line.Length, line.Width);
                shown.HeightOffGround = line.Height;
                shown.FlipX = (line.Flags & 1) != 0;
                shown.FlipY = (line.Flags & 2) != 0;
                // Mesh state is kept per line id in view.meshes and receives the perpendicular
                // flag, bit 4.
                ReplaySpriteMesh.For(view.meshes, line.Id).Apply(shown, (line.Flags & 4) != 0);
                shown.color = new Color32(line.R, line.G, line.B, line.A);
                shown.UpdateZDepthAttached(line.Z + line.Height, line.Y, shown.IsPerpendicular);
                shown.renderer.enabled = true;
            }
            // Sprites whose ids are missing from this frame are destroyed along with their mesh
            // state; an empty frame removes them all.
            foreach (uint remove in new List<uint>(view.sprites.Keys))
                if (!live.Contains(remove)) { DestroyDaggerSprite(view.sprites[remove]); view.sprites.Remove(remove); view.meshes.Remove(remove); }
            view.sequence = frame.Sequence;
            return true;
        }
        private static void DestroyDaggerSprite(tk2dSlicedSprite sprite)
        {
            if (sprite == null) return;
            sprite.renderer.enabled = false;
            UnityEngine.Object.Destroy(sprite.gameObject);
        }
        private void HideDaggerView(int id)
        {
            DaggerView view;
            if (daggerViews.TryGetValue(id, out view))
                foreach (tk2dSlicedSprite current in view.sprites.Values)
                    if (current != null) current.renderer.enabled = false;
        }
        private void DestroyDaggerView(int id)
        {
            DaggerView view;
            if (daggerViews.TryGetValue(id, out view))
            {
                foreach (tk2dSlicedSprite current in view.sprites.Values) DestroyDaggerSprite(current);
                view.meshes.Clear();
            }
            daggerViews.Remove(id);
        }
        private void TickDaggerReticles(float dt)
        {
            if (!sessionStarted || !CanCreateEnemyDummies())
            {
                // Views are only hidden here, so they can reappear when the same sequence is drawn
                // again.
                foreach (int id in daggerViews.Keys) HideDaggerView(id);
                return;
            }
            if (!IsClient)
            {
                if (!hosting) return;
                daggerTimer += dt;
                // The timer is reset instead of reduced, so samples come no faster than every 0.05
                // s.
                if (daggerTimer < 0.05f) return;
                daggerTimer = 0f;
                daggerExpired.Clear();
                foreach (KeyValuePair<int, DaggerOwner> entry in daggerOwners)
                {
                    // Owners whose enemy is no longer tracked are collected and dropped after the
                    // loop.
                    if (!enemyStates.ContainsKey(entry.Key)) daggerExpired.Add(entry.Key);
                    else SampleDaggerOwner(entry.Key, entry.Value, false);
                }
                foreach (int id in daggerExpired) DropDaggerReticles(id);
                return;
            }
            foreach (KeyValuePair<ushort, DaggerReticleWire.Replay.Entry> item in daggerReplay.Entries)
            {
                EnemyState state;
                // A view is destroyed when its frame is stale, the enemy is tombstoned, untracked,
                // on another floor, invisible, inactive, gone or dead; otherwise the latest frame
                // is drawn.
                if (IsEnemyTombstoned(item.Key) || !DaggerReticleWire.Fresh(item.Value.At, Time.unscaledTime) ||
                    !enemyStates.TryGetValue(item.Key, out state) || state.floor != myFloor ||
                    !state.visible || state.actor == null || !state.actor.gameObject.activeInHierarchy ||
                    state.actor.IsGone || state.actor.healthHaver == null || state.actor.healthHaver.IsDead)
                    DestroyDaggerView(item.Key);
                else DrawDaggerFrame(item.Key, state.actor, item.Value.Frame);
            }
        }
        private void DropDaggerReticles(int id)
        {
            daggerOwners.Remove(id);
            // The replay table is keyed by ushort, so only ids in the sampled range are removed
            // there.
            if (id >= 0 && id <= TrapOwnerFamily) daggerReplay.Remove((ushort)id);
            DestroyDaggerView(id);
        }
        private void ClearDaggerReticles()
        {
            foreach (int id in new List<int>(daggerViews.Keys)) DestroyDaggerView(id);
            daggerOwners.Clear();
            daggerReplay.Clear();
            daggerExpired.Clear();
            // Resetting the sequence makes the next frame 1, skipping the reserved 0.
            daggerSequence = 0;
            daggerTimer = 0f;
        }
        private void QueueEnemyDeathVisuals(EnemyState state, Nullable<EnemyDeathDescriptor> descriptor)
        {
            // Visuals are deferred until the next TickEnemyDeathPresentations instead of being
            // played when queued.
            pendingEnemyDeathVisuals.Enqueue(new PendingEnemyDeathVisual { state = state, descriptor = descriptor });
        }
        private void TickEnemyDeathPresentations()
        {
            // Drains in arrival order, including anything queued while replaying, until the queue
            // is empty.
            while (pendingEnemyDeathVisuals.Count > 0)
            {
                PendingEnemyDeathVisual visual = pendingEnemyDeathVisuals.Dequeue();
                ReplayEnemyDeathVisuals(visual.state, visual.descriptor);
            }
        }
    }
}
