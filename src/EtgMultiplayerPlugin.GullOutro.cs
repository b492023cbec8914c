/*
 * Replicates the Gatling Gull death outro from host to clients, and manages render-only effect
 * clones attached to remote players' guns. The host waits until an outro doer's crow list exists,
 * then every 0.05 seconds samples the body, the shadow and the 100-entry crow list into frames and
 * broadcasts them. Clients turn off their own outro doer on the corpse, keep the latest
 * reassembled frame for each enemy id, and redraw the corpse by reusing its sprites and cloning
 * crow sprites, until a lifetime object ends it. FinishGullOutro removes an id from every map and
 * marks it finished, so later packets and registrations for it are ignored until ClearGullOutro
 * runs. Separately, each remote gun's template is classified as idle VFX, Gunderfury or particles,
 * with at most 8 presentation records, each attached under the remote gun visual.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const float CorpseRemovalTombstoneSeconds = 45f;
        /// <summary>
        /// Reflected field read on the host to get the outro doer's crow controller list; while it
        /// reads as null, the doer stays in the waiting map.
        /// </summary>
        private static readonly FieldInfo GullCrowsField;
        /// <summary>
        /// Host-wide frame counter; it wraps but skips zero, so a sent frame never carries sequence
        /// zero.
        /// </summary>
        private uint gullOutroSequence;
        /// <summary>
        /// Unscaled time of the next host sample, which limits sampling to about 20 rounds per
        /// second.
        /// </summary>
        private float gullOutroAt;
        /// <summary>
        /// Counts failures so that only the first 8 are logged.
        /// </summary>
        private int gullOutroErrors;
        /// <summary>
        /// Counts client draws so that only the first 8 non-empty frames are logged.
        /// </summary>
        private int gullOutroFrames;
        private long remoteGunChildAttached;
        private long remoteGunChildIneligible;
        private long remoteGunChildFailures;
        private long remoteGunChildTicks;
        /// <summary>
        /// Host outro doers keyed by enemy id whose crow list was not readable yet.
        /// </summary>
        private readonly Dictionary<int, GatlingGullOutroDoer> gullOutroWaiting = new Dictionary<int, GatlingGullOutroDoer>();
        /// <summary>
        /// Host outros being sampled and broadcast each round.
        /// </summary>
        private readonly Dictionary<int, GullOutroSource> gullOutroSources = new Dictionary<int, GullOutroSource>();
        /// <summary>
        /// Client corpses whose local outro is replaced by host frames.
        /// </summary>
        private readonly Dictionary<int, GullOutroReplica> gullOutroReplicas = new Dictionary<int, GullOutroReplica>();
        /// <summary>
        /// Client buffer of the newest complete frame per enemy id; it can exist before the replica
        /// is registered and holds at most 8 ids.
        /// </summary>
        private readonly Dictionary<int, GullOutroPending> gullOutroPending = new Dictionary<int, GullOutroPending>();
        /// <summary>
        /// Ids whose outro has ended; they block re-registration and incoming packets until
        /// ClearGullOutro.
        /// </summary>
        private readonly HashSet<int> gullOutroFinished = new HashSet<int>();
        /// <summary>
        /// Scratch key list, so entries can be finished or removed while their dictionary is being
        /// walked.
        /// </summary>
        private readonly List<int> gullOutroIds = new List<int>();
        private readonly Dictionary<int, RemoteGunChildPresentation> remoteGunChildPresentations = new Dictionary<int, RemoteGunChildPresentation>();
        private readonly Dictionary<int, RemoteGunVisual> remoteGunVisuals = new Dictionary<int, RemoteGunVisual>();

        /// <summary>
        /// Only a client sets up replicas. It turns off the local outro doer and clears the
        /// kill-cam reference to it, then captures sprite templates that DrawGullOutro later uses
        /// to validate incoming parts.
        /// </summary>
        private void RegisterGullOutroReplica(int id, GameObject corpse)
        {
            if (!IsClient || corpse == null || id < 0 || id > TrapOwnerFamily || gullOutroFinished.Contains(id)) { return; }
            var outro = corpse.GetComponent<GatlingGullOutroDoer>(); if (outro == null) { return; }
            // Turning off the doer comes before the duplicate check, so registering again still
            // keeps the local outro off.
            outro.enabled = false; if (BossKillCam.hackGatlingGullOutroDoer == outro) { BossKillCam.hackGatlingGullOutroDoer = null; }
            if (gullOutroReplicas.ContainsKey(id)) { return; }
            var r = new GullOutroReplica { corpse = corpse, body = corpse.GetComponent<tk2dSprite>(), shadow = GullShadow(corpse), registeredAt = Time.unscaledTime };
            gullOutroReplicas.Add(id, r);
            // A template failure finishes the id at once, so no frame is ever drawn against
            // missing templates.
            try { r.bodyTemplate = GullTemplate(r.body); r.shadowTemplate = GullTemplate(r.shadow); r.crow = GullTemplate(outro.CrowVFX == null ? null : outro.CrowVFX.GetComponent<tk2dSprite>()); }
            catch (Exception e) { FinishGullOutro(id); GullOutroFailed(e); }
        }
        private void GullOutroFailed(Exception error) { if (++gullOutroErrors <= 8) { LogBoth("GULL OUTRO failed: " + error); } }
        /// <summary>
        /// Appends one wire part for a sprite. Flag bits are 1 for visible (renderer on and active
        /// in hierarchy), 2 for FlipX, 4 for FlipY, 8 for perpendicular and 16 for override
        /// material. A sprite with no renderer or collection, or with an out-of-range sprite id, is
        /// skipped, so that part is absent from the frame.
        /// </summary>
        private static void SampleGullPart(List<GullOutroWire.Part> parts, byte id, tk2dBaseSprite sprite)
        {
            if (sprite == null || sprite.renderer == null || sprite.Collection == null || sprite.spriteId < 0 || sprite.spriteId > TrapOwnerFamily) { return; }
            // Position and scale are taken in world space (lossyScale), so the client can rebuild
            // them whatever the parent hierarchy.
            Vector3 p = sprite.transform.position, s = sprite.transform.lossyScale, ss = sprite.scale; var c = (Color32)sprite.color;
            parts.Add(new GullOutroWire.Part { Id = id, Flags = (byte)((sprite.renderer.enabled && sprite.gameObject.activeInHierarchy ? 1 : 0) | (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0) | (sprite.usesOverrideMaterial ? 16 : 0)), Sprite = (ushort)sprite.spriteId, Collection = BossChildrenWire.Key(sprite.Collection.name), X = p.x, Y = p.y, Z = p.z, Angle = sprite.transform.eulerAngles.z, ScaleX = s.x, ScaleY = s.y, SpriteScaleX = ss.x, SpriteScaleY = ss.y, Height = sprite.HeightOffGround, R = c.r, G = c.g, B = c.b, A = c.a });
        }
        /// <summary>
        /// Runs every frame. A client redraws its replicas from buffered frames and expires stale
        /// buffers. The host promotes waiting doers to sources, then samples and broadcasts each
        /// source. Any exception finishes only the id involved.
        /// </summary>
        private void TickGullOutro()
        {
            // When no session is running, all outro state is discarded, including the finished
            // set.
            if (!sessionStarted) { ClearGullOutro(); return; }
            float now = Time.unscaledTime;
            if (IsClient)
            {
                if (gullOutroReplicas.Count == 0 && gullOutroPending.Count == 0) { return; }
                gullOutroIds.Clear(); gullOutroIds.AddRange(gullOutroReplicas.Keys);
                foreach (int id in gullOutroIds)
                {
                    var r = gullOutroReplicas[id];
                    // A replica ends if its corpse is gone, if its lifetime says it is finished,
                    // or if no frame was drawn within 45 seconds of registration.
                    if (r.corpse == null || (r.lifetime != null && r.lifetime.Finished(now, BraveTime.ScaledTimeSinceStartup)) || (r.lifetime == null && now - r.registeredAt >= 45f)) { FinishGullOutro(id); continue; }
                    GullOutroPending p;
                    // Frames older than 3 seconds, and frames whose sequence was already drawn,
                    // are skipped and do not renew the replica.
                    if (!gullOutroPending.TryGetValue(id, out p) || p.frame == null || now - p.at >= 3f || p.frame.Sequence == r.sequence) { continue; }
                    try
                    {
                        // The lifetime is created on the first frame that will be drawn, so from
                        // then on it, not the 45-second timeout, decides when the replica ends.
                        if (r.lifetime == null) { r.lifetime = new BossPresentationLifetime(true, now, BraveTime.ScaledTimeSinceStartup); }
                        // AcceptFrame is told whether the frame has parts; the host sends empty
                        // frames once its source has ended.
                        if (!r.lifetime.AcceptFrame(now, BraveTime.ScaledTimeSinceStartup, p.frame.Parts.Length > 0)) { FinishGullOutro(id); continue; }
                        DrawGullOutro(id, r, p.frame);
                        if (r.lifetime.Finished(now, BraveTime.ScaledTimeSinceStartup)) { FinishGullOutro(id); }
                    }
                    catch (Exception e) { FinishGullOutro(id); GullOutroFailed(e); }
                }
                gullOutroIds.Clear();
                // Buffered frames that have no replica expire after 10 seconds, which gives a
                // corpse that time to register after its frames arrive.
                foreach (var p in gullOutroPending) { if (!gullOutroReplicas.ContainsKey(p.Key) && now - p.Value.at > 10f) { gullOutroIds.Add(p.Key); } }
                foreach (int id in gullOutroIds) { gullOutroPending.Remove(id); }
                return;
            }
            if (!hosting || now < gullOutroAt) { return; }
            gullOutroAt = now + 0.05f;
            if (gullOutroSources.Count == 0 && gullOutroWaiting.Count == 0) { return; }
            gullOutroIds.Clear(); gullOutroIds.AddRange(gullOutroWaiting.Keys);
            foreach (int id in gullOutroIds)
            {
                var outro = gullOutroWaiting[id];
                // A doer is dropped if the corpse map no longer maps this id to the doer's own
                // GameObject.
                if (outro == null || !corpseObjectByEntity.TryGetValue(id, out GameObject corpse) || corpse != outro.gameObject) { gullOutroWaiting.Remove(id); continue; }
                try
                {
                    var value = GullCrowsField.GetValue(outro) as List<GatlingGullCrowController>;
                    // The list is not readable yet, so the doer is kept and checked again next
                    // round.
                    if (value == null) { continue; }
                    gullOutroSources.Add(id, new GullOutroSource { corpse = corpse, outro = outro, crows = value, shadow = GullShadow(corpse), lifetime = new BossPresentationLifetime(false, now, BraveTime.ScaledTimeSinceStartup) });
                    gullOutroWaiting.Remove(id); LogBoth("GULL OUTRO source enemy=" + id + " crows=" + value.Count);
                }
                catch (Exception e) { FinishGullOutro(id); GullOutroFailed(e); }
            }
            gullOutroIds.Clear(); gullOutroIds.AddRange(gullOutroSources.Keys);
            foreach (int id in gullOutroIds)
            {
                var src = gullOutroSources[id];
                try
                {
                    var parts = new List<GullOutroWire.Part>();
                    if (!src.lifetime.Ended && src.corpse != null && src.outro != null)
                    {
                        // A crow list whose count is not exactly 100 throws, which finishes this
                        // source.
                        if (src.crows.Count != 100) { throw new InvalidOperationException("Gull native crow count"); }
                        // Part ids are 0 for the body, 1 for the shadow and i+2 for crow i, so
                        // crow ids run from 2 to 101.
                        SampleGullPart(parts, 0, src.outro.sprite); SampleGullPart(parts, 1, src.shadow);
                        for (int i = 0; i < src.crows.Count; ++i) { if (src.crows[i] != null) { SampleGullPart(parts, (byte)(i + 2), src.crows[i].sprite); } }
                    }
                    // Visibility is bit 1 of any sampled part; it feeds the lifetime, which
                    // decides when the source ends and finishes.
                    bool visible = parts.Exists(p => (p.Flags & 1) != 0);
                    src.lifetime.ObserveSource(now, BraveTime.ScaledTimeSinceStartup, visible);
                    if (src.lifetime.Finished(now, BraveTime.ScaledTimeSinceStartup)) { FinishGullOutro(id); continue; }
                    // After the lifetime ends but before it finishes, empty frames are still sent,
                    // telling clients that the outro has ended.
                    if (src.lifetime.Ended) { parts.Clear(); }
                    gullOutroSequence = unchecked(gullOutroSequence + 1u); if (gullOutroSequence == 0u) { ++gullOutroSequence; }
                    // Encode can return several packets for one frame; the client assembler joins
                    // them again by enemy and sequence.
                    var frames = GullOutroWire.Encode(new GullOutroWire.Frame { Enemy = (ushort)id, Sequence = gullOutroSequence, Parts = parts.ToArray() }, WireRevision);
                    if (frames == null) { throw new InvalidOperationException("Gull native frame rejected"); }
                    foreach (var p in frames) { BroadcastWorldPacket(p); }
                }
                catch (Exception e) { FinishGullOutro(id); GullOutroFailed(e); }
            }
        }
        /// <summary>
        /// Buffers incoming frame packets on the client. New ids are accepted only while fewer than
        /// 8 are pending, and a frame is stored only once the assembler has every packet of it.
        /// </summary>
        private void HandleGullOutro(byte[] packet)
        {
            if (!IsClient || !sessionStarted || !GullOutroWire.Valid(packet, WireRevision)) { return; }
            // The enemy id is read as a ushort at byte offset 12, only after Valid has accepted
            // the packet.
            int id = BitConverter.ToUInt16(packet, 12); if (gullOutroFinished.Contains(id)) { return; }
            GullOutroPending p;
            if (!gullOutroPending.TryGetValue(id, out p)) { if (gullOutroPending.Count >= 8) { return; } gullOutroPending.Add(id, p = new GullOutroPending { at = Time.unscaledTime }); }
            var f = p.assembler.Accept(packet, WireRevision); if (f == null) { return; }
            p.frame = f; p.at = Time.unscaledTime;
        }
        /// <summary>
        /// The first pass checks every part against the replica's templates before anything is
        /// changed, so a bad frame throws without being half-applied. Crow sprites whose definition
        /// would create a collider are rejected as well.
        /// </summary>
        private void DrawGullOutro(int id, GullOutroReplica replica, GullOutroWire.Frame frame)
        {
            foreach (var p in frame.Parts) { var template = p.Id == 0 ? replica.bodyTemplate : p.Id == 1 ? replica.shadowTemplate : replica.crow; tk2dSpriteCollectionData collection; if (template == null || !template.valid || !template.collections.TryGetValue(p.Collection, out collection) || collection == null || collection.spriteDefinitions == null || p.Sprite >= collection.spriteDefinitions.Length || collection.spriteDefinitions[p.Sprite] == null || (p.Id >= 2 && ChargeCreatesCollider(collection.spriteDefinitions[p.Sprite]))) { throw new InvalidOperationException("Gull resource rejected enemy=" + id + " part=" + p.Id); } }
            // The native body and shadow are hidden first; each is turned back on only if the
            // frame includes it with its visible bit set.
            if (replica.body != null) { replica.body.renderer.enabled = false; } if (replica.shadow != null) { replica.shadow.renderer.enabled = false; }
            var seen = new HashSet<byte>();
            foreach (var p in frame.Parts)
            {
                var template = p.Id == 0 ? replica.bodyTemplate : p.Id == 1 ? replica.shadowTemplate : replica.crow; var sprite = p.Id == 0 ? replica.body : p.Id == 1 ? replica.shadow : null;
                // Crow sprites are created on first use from the crow template's layer and
                // material settings, with sorting order 3. If setup throws, the new object is
                // destroyed before rethrowing, so no orphan is left.
                if (p.Id >= 2) { seen.Add(p.Id); if (!replica.birds.TryGetValue(p.Id, out sprite)) { var go = new GameObject("EtgmGullCrow_" + id + "_" + p.Id); try { go.layer = template.source.gameObject.layer; sprite = go.AddComponent<tk2dSprite>(); replica.birds.Add(p.Id, sprite); sprite.usesOverrideMaterial = template.source.usesOverrideMaterial; if (sprite.usesOverrideMaterial) { sprite.renderer.sharedMaterial = template.source.renderer.sharedMaterial; } sprite.ignoresTiltworldDepth = template.source.ignoresTiltworldDepth; sprite.SortingOrder = 3; } catch { UnityEngine.Object.Destroy(go); throw; } } }
                // Moving from the override material back to the normal one needs
                // ForceUpdateMaterial, or the old material would stay.
                bool materialChanged = sprite.usesOverrideMaterial != ((p.Flags & 16) != 0); sprite.usesOverrideMaterial = (p.Flags & 16) != 0; sprite.SetSprite(template.collections[p.Collection], p.Sprite); if (materialChanged && !sprite.usesOverrideMaterial) { sprite.ForceUpdateMaterial(); }
                // Local scale is host world scale divided by the parent's world scale; for
                // example, host scale 2 under a parent scaled 0.5 gives local scale 4. A parent
                // scale that is nearly zero throws rather than divide by it.
                sprite.transform.position = new Vector3(p.X, p.Y, p.Z); sprite.transform.rotation = Quaternion.Euler(0f, 0f, p.Angle); var pscale = sprite.transform.parent == null ? Vector3.one : sprite.transform.parent.lossyScale; if (Mathf.Abs(pscale.x) < 0.0001f || Mathf.Abs(pscale.y) < 0.0001f) { throw new InvalidOperationException("Gull parent scale is zero"); } sprite.transform.localScale = new Vector3(p.ScaleX / pscale.x, p.ScaleY / pscale.y, 1f);
                sprite.scale = new Vector3(p.SpriteScaleX, p.SpriteScaleY, 1f); sprite.HeightOffGround = p.Height; sprite.FlipX = (p.Flags & 2) != 0; sprite.FlipY = (p.Flags & 4) != 0; ReplaySpriteMesh.For(replica.meshes, p.Id).Apply(sprite, (p.Flags & 8) != 0); sprite.color = new Color32(p.R, p.G, p.B, p.A);
                sprite.UpdateZDepthAttached(p.Z + p.Height, p.Y, sprite.IsPerpendicular); sprite.renderer.enabled = (p.Flags & 1) != 0;
            }
            // Crows missing from this frame are destroyed, and their mesh state is dropped with
            // them.
            foreach (byte key in new List<byte>(replica.birds.Keys)) { if (!seen.Contains(key)) { DestroyChargeSprite(replica.birds[key]); replica.birds.Remove(key); replica.meshes.Remove(key); } }
            // The outro sound is posted once, on the first frame that has parts.
            replica.sequence = frame.Sequence; if (!replica.audioStarted && frame.Parts.Length != 0) { replica.audioStarted = true; AkSoundEngine.PostEvent("Play_ANM_Gull_Outro_01", replica.corpse); }
            if (++gullOutroFrames <= 8 || frame.Parts.Length == 0) { LogBoth("GULL OUTRO draw enemy=" + id + " seq=" + frame.Sequence + " parts=" + frame.Parts.Length); }
        }
        /// <summary>
        /// Ends an outro on both sides and records the id as finished. The native body and shadow
        /// are hidden only if a lifetime exists, that is, once host frames took over; otherwise the
        /// corpse keeps its own sprites.
        /// </summary>
        private void FinishGullOutro(int id)
        {
            if (gullOutroReplicas.TryGetValue(id, out GullOutroReplica r)) { foreach (var s in r.birds.Values) { DestroyChargeSprite(s); } if (r.lifetime != null) { if (r.body != null) { r.body.renderer.enabled = false; } if (r.shadow != null) { r.shadow.renderer.enabled = false; } } gullOutroReplicas.Remove(id); }
            gullOutroWaiting.Remove(id); gullOutroSources.Remove(id); gullOutroPending.Remove(id); gullOutroFinished.Add(id);
        }
        /// <summary>
        /// Reports the replica tied to an actor, falling back to the only replica when exactly one
        /// exists. It counts crow clones and visible ones, and gives the first visible sprite id.
        /// With no match, it returns found false and id -1.
        /// </summary>
        internal GullOutroCrowSnapshot SnapshotGullOutroCrowForActor(AIActor actor)
        {
            var s = new GullOutroCrowSnapshot { id = -1, firstSprite = -1 };
            int id = SnapshotBossIntroIdForActor(actor); if (id < 0 && gullOutroReplicas.Count == 1) { foreach (var only in gullOutroReplicas) { id = only.Key; break; } }
            GullOutroReplica r; if (id < 0 || !gullOutroReplicas.TryGetValue(id, out r)) { return s; }
            s.found = true; s.id = id; s.sequence = r.sequence;
            foreach (var kv in r.birds) { ++s.crows; var sprite = kv.Value; if (sprite != null && sprite.renderer != null && sprite.renderer.enabled) { ++s.visible; if (s.firstSprite < 0) { s.firstSprite = sprite.spriteId; } } }
            return s;
        }
        private void ClearGullOutro()
        {
            // Replicas are finished first so that their crow clones are destroyed before the maps
            // are cleared.
            gullOutroIds.Clear(); gullOutroIds.AddRange(gullOutroReplicas.Keys); foreach (int id in gullOutroIds) { FinishGullOutro(id); }
            gullOutroWaiting.Clear(); gullOutroSources.Clear(); gullOutroPending.Clear(); gullOutroFinished.Clear(); gullOutroAt = 0f;
        }
        /// <summary>
        /// Runs for one peer slot. It retires the slot's effect whenever the peer, its visual or
        /// its gun state rules it out, reuses the cached template classification while the gun id
        /// is the same, and rebuilds the attachment when the anchor, gun or kind changes. The
        /// effect is ticked only once its root exists and its stage is activated.
        /// </summary>
        private void TickRemoteGunChildPresentation(int slot)
        {
            try
            {
                if (!sessionStarted) { return; }
                // When every gun visual is gone, all leftover presentations are retired at once.
                if (remoteGunVisuals.Count == 0 && remoteGunChildPresentations.Count > 0) { RetireAllRemoteGunChildPresentations("visuals-gone"); return; }
                var peer = WeaponOwnerForSlot(slot);
                if (peer == null) { RetireRemoteGunChildPresentation(slot); return; }
                RemoteGunVisual record;
                if (!remoteGunVisuals.TryGetValue(slot, out record) || record.go == null || record.body == null)
                {
                    RetireRemoteGunChildPresentation(slot);
                    return;
                }
                if (peer.remoteGunId == TrapOwnerFamily || (peer.remoteGunState & 48) != 0 || peer.remotePhase == 5)
                {
                    RetireRemoteGunChildPresentation(slot);
                    return;
                }
                RemoteGunChildPresentation child;
                remoteGunChildPresentations.TryGetValue(slot, out child);
                Gun template;
                byte kind;
                bool classified;
                // Reusing the cached template while the gun id is unchanged avoids a template
                // lookup and component checks on every tick.
                if (child != null && child.templateKnown && child.templateGunId == peer.remoteGunId)
                {
                    template = child.template;
                    kind = child.kind;
                }
                else
                {
                    template = GunTemplateFor(peer);
                    if (template == null) { remoteGunChildIneligible++; RetireRemoteGunChildPresentation(slot); return; }
                    kind = RemoteGunChildKindFor(template, out classified);
                    if (kind == 0)
                    {
                        remoteGunChildIneligible++;
                        RetireRemoteGunChildPresentation(slot);
                        // A template that was checked and has none of the three components is
                        // cached with kind 0, so later ticks return early instead of checking
                        // again. A classification that threw is not cached and is tried again next
                        // tick.
                        if (classified)
                        {
                            child = RemoteGunChildRecord(slot);
                            if (child != null)
                            {
                                child.templateGunId = peer.remoteGunId;
                                child.templateKnown = true;
                                child.template = template;
                                child.kind = kind;
                            }
                        }
                        return;
                    }
                }
                if (kind == 0) { return; }
                // The effect is rebuilt when the visual object, the gun id or the kind differs
                // from what was attached.
                bool identityChanged = child == null
                    || child.anchor != record.go
                    || child.gunId != peer.remoteGunId
                    || child.kind != kind;
                if (identityChanged)
                {
                    RetireRemoteGunChildPresentation(slot);
                    child = RemoteGunChildRecord(slot);
                    if (child == null) { return; }
                    child.anchor = record.go;
                    child.gunId = peer.remoteGunId;
                    child.kind = kind;
                    child.templateGunId = peer.remoteGunId;
                    child.templateKnown = true;
                    child.template = template;
                    AttachRemoteGunChild(peer, record, template, child);
                }
                if (child == null || child.root == null) { return; }
                // The per-kind ticks below run only after this has activated the stage.
                EnsureRemoteGunChildActivated(child, record);
                if (child.root == null || !child.stageActivated) { return; }
                if (child.kind == 1)
                {
                    TickRemoteGunChildIdleVfx(child);
                }
                else if (child.kind == 2)
                {
                    TickRemoteGunChildGunderfury(child, template, record);
                }
                else if (child.kind == 3)
                {
                    TickRemoteGunChildParticles(child, peer);
                }
                ++child.ticks;
                ++remoteGunChildTicks;
            }
            catch (Exception e) { LogGunVfxFailure("child", e); }
        }
        /// <summary>
        /// Checks in fixed priority: idle VFX gives 1, Gunderfury gives 2, particle controller
        /// gives 3. classified is true only when every check ran and none matched.
        /// </summary>
        private static byte RemoteGunChildKindFor(Gun template, out bool classified)
        {
            classified = false;
            if (template == null) { return 0; }
            try
            {
                if (template.GetComponent<GunIdleVFX>() != null) { return 1; }
                if (template.GetComponent<GunderfuryController>() != null) { return 2; }
                if (template.GetComponent<GunParticleSystemController>() != null) { return 3; }
                classified = true;
            }
            catch (Exception) { }
            return 0;
        }
        /// <summary>
        /// Returns this slot's record or creates one, keeping at most 8 records. When full, it
        /// evicts the first slot with no gun visual, or else the first entry in enumeration order.
        /// </summary>
        private RemoteGunChildPresentation RemoteGunChildRecord(int slot)
        {
            RemoteGunChildPresentation child;
            if (remoteGunChildPresentations.TryGetValue(slot, out child) && child != null) { return child; }
            if (remoteGunChildPresentations.Count >= 8)
            {
                int evict = -1;
                foreach (var kv in remoteGunChildPresentations) { if (!remoteGunVisuals.ContainsKey(kv.Key)) { evict = kv.Key; break; } }
                if (evict < 0) { foreach (var kv in remoteGunChildPresentations) { evict = kv.Key; break; } }
                if (evict < 0) { return null; }
                RetireRemoteGunChildPresentation(evict);
            }
            child = new RemoteGunChildPresentation { slot = slot };
            remoteGunChildPresentations[slot] = child;
            return child;
        }
        /// <summary>
        /// Kinds 1 and 2 share the idle-clone path, and kind 3 takes the particle path. The stage
        /// is reset so that activation runs again; any exception counts as a failure and retires
        /// the record.
        /// </summary>
        private void AttachRemoteGunChild(Peer peer, RemoteGunVisual visual, Gun template, RemoteGunChildPresentation record)
        {
            record.attachFrame = Time.frameCount;
            record.stageActivated = false;
            try
            {
                if (record.kind == 1 || record.kind == 2) { AttachRemoteGunChildIdle(record, visual, template); }
                else if (record.kind == 3) { AttachRemoteGunChildParticles(record, peer, visual, template); }
            }
            catch (Exception)
            {
                remoteGunChildFailures++;
                record.failures++;
                RetireRemoteGunChildRecord(record, "attach-failed");
            }
        }
        /// <summary>
        /// Takes the idle animator from the Gunderfury controller for kind 2 and from GunIdleVFX
        /// otherwise. It clones it as a render-only child of the remote gun visual, and adds a
        /// follower that ties the clone to the gun sprite.
        /// </summary>
        private void AttachRemoteGunChildIdle(RemoteGunChildPresentation record, RemoteGunVisual visual, Gun template)
        {
            tk2dSpriteAnimator source = null;
            GunderfuryController gunderfury = null;
            try
            {
                if (record.kind == 2)
                {
                    gunderfury = template.GetComponent<GunderfuryController>();
                    if (gunderfury != null) { source = gunderfury.idleVFX; }
                }
                else
                {
                    var idle = template.GetComponent<GunIdleVFX>();
                    if (idle != null) { source = idle.idleVFX; }
                }
            }
            catch (Exception) { source = null; }
            if (source == null || source.gameObject == null)
            {
                remoteGunChildIneligible++;
                record.failures++;
                RetireRemoteGunChildRecord(record, "idle-source-missing");
                return;
            }
            GameObject root;
            int destroyed;
            // Failure here counts as an attach failure, while a missing source above counts as
            // ineligible.
            if (!TryCreateRenderOnlyChild(source.gameObject, visual.go.transform, "EtgmRemoteGunChild_" + record.slot, out root, out destroyed))
            {
                remoteGunChildFailures++;
                record.failures++;
                RetireRemoteGunChildRecord(record, "idle-clone-failed");
                return;
            }
            record.root = root;
            record.destroyedBehaviours = destroyed;
            record.idleAnimator = root.GetComponentInChildren<tk2dSpriteAnimator>(true);
            record.idleSprite = record.idleAnimator != null ? record.idleAnimator.sprite : null;
            // If the animator has no sprite, any sprite in the clone is used instead; the
            // attachment still needs both an animator and a sprite to go on.
            if (record.idleSprite == null) { record.idleSprite = root.GetComponentInChildren<tk2dBaseSprite>(true); }
            if (record.idleAnimator == null || record.idleSprite == null)
            {
                remoteGunChildFailures++;
                record.failures++;
                RetireRemoteGunChildRecord(record, "idle-clone-incomplete");
                return;
            }
            var follower = root.AddComponent<EtgmRemoteGunChildFollower>();
            follower.gunSprite = visual.sprite;
            follower.idleAnimator = record.idleAnimator;
            follower.idleSprite = record.idleSprite;
            follower.idleTransform = root.transform;
            // Follower mode is 2 for Gunderfury and 1 for plain idle VFX.
            follower.mode = record.kind == 2 ? (byte)2 : (byte)1;
            // Only Gunderfury gets a tier-to-sprite map, built from its controller and template.
            if (gunderfury != null) { record.tierSpriteMap = BuildGunderfuryTierSpriteMap(gunderfury, template, record); }
            remoteGunChildAttached++;
            LogRemoteGunChild(record, "attached");
        }
}
}
