/*
 * Replicates the glow on boss statues from host to clients, in two independent paths. Eye glow
 * frames come in through HandleStatueEye into statueEyeReplay, and DrawStatueEye rebuilds their
 * tk2d sprites from a template of collections taken from the room's statue intro. For trails, the
 * host's TickStatueTrailHost samples each statue about every 0.05 s, and SampleStatueTrail encodes
 * the frame into chunks and broadcasts them. On the client, HandleStatueTrail reassembles the
 * chunks into statueTrailReplay, and TickStatueTrailClient draws each fresh entry with
 * LineRenderers built by AdmitStatueTrailResource. ClearStatueEyeGlow resets the eye state and
 * then calls ClearStatueTrailGlow.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
  public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
  {

    float statueEyeAt = 0f;
    /// <summary>
    /// Received and drawn counters exist only to cap diagnostic logging at the first 24 events of
    /// each kind.
    /// </summary>
    int statueEyeDrawn = 0, statueEyeReceived = 0;
    float statueTrailAt = 0f;
    uint statueTrailSequence = 0;
    /// <summary>
    /// statueTrailErrors caps failure logs at 8, and the other three counters cap their logs at 24
    /// each.
    /// </summary>
    int statueTrailErrors = 0, statueTrailSent = 0, statueTrailDrawn = 0, statueTrailReceived = 0;

    private readonly Dictionary<int, StatueEyeOwner> statueEyeOwners = new Dictionary<int, StatueEyeOwner>();
    private readonly Dictionary<int, StatueEyeView> statueEyeViews = new Dictionary<int, StatueEyeView>();
    private readonly List<int> statueEyeIds = new List<int>();
    private readonly BeholsterChargeWire.Replay statueEyeReplay = new BeholsterChargeWire.Replay();
    private readonly Dictionary<int, StatueTrailOwner> statueTrailOwners = new Dictionary<int, StatueTrailOwner>();
    private readonly Dictionary<int, StatueTrailView> statueTrailViews = new Dictionary<int, StatueTrailView>();
    private readonly List<int> statueTrailIds = new List<int>();
    /// <summary>
    /// Partial chunk sets keyed by enemy id, each waiting for its last chunk. At most 32 enemies
    /// are tracked at once, and stale or tombstoned sets are pruned on each client tick.
    /// </summary>
    private readonly Dictionary<ushort, StatueTrailAssembler> statueTrailPending = new Dictionary<ushort, StatueTrailAssembler>();
    /// <summary>
    /// Latest fully assembled trail frame per enemy. This is what TickStatueTrailClient draws.
    /// Entries are only replaced by a frame with a newer sequence, and the map holds at most 32
    /// enemies.
    /// </summary>
    private readonly Dictionary<ushort, StatueTrailWire.Replay.Entry> statueTrailReplay = new Dictionary<ushort, StatueTrailWire.Replay.Entry>();

    private void HandleStatueEye(byte[] packet)
    {
      if (!IsClient || !sessionStarted) return;
      // Trail frames share this packet entry point and are told apart by variant 1, so they are
      // forwarded before the eye parser runs.
      if (StatueEyeWire.Variant(packet) == 1)
      { HandleStatueTrail(packet); return; }
      BeholsterChargeWire.Frame frame;
      if (StatueEyeWire.TryRead(packet, WireRevision, out frame))
      {
        // The tombstone flag is passed into the replay, so frames for enemies already marked gone
        // can be rejected there.
        bool accepted = statueEyeReplay.Accept(frame, Time.unscaledTime, IsEnemyTombstoned(frame.Enemy));
        if (++statueEyeReceived <= 24)
          LogBoth("STATUE EYE rx enemy=" + frame.Enemy + " seq=" + frame.Sequence + " sprites=" + frame.Sprites.Length + " accepted=" + accepted);
      }
    }

    static ChargeTemplate StatueEyeTemplate(RoomHandler room)
    {
      ChargeTemplate t = new ChargeTemplate();
      BossStatuesIntroDoer intro = StatueEyeIntro(room);
      VFXPool pool = intro == null ? null : intro.eyeVfx;
      // Accepts only one exact shape: exactly one effect group holding exactly one effect object.
      // Any other shape marks the template invalid, and DrawStatueEye then rejects every frame.
      if (pool == null || pool.effects == null || pool.effects.Length != 1 ||
          pool.effects[0] == null || pool.effects[0].effects == null || pool.effects[0].effects.Length != 1 ||
          pool.effects[0].effects[0] == null || pool.effects[0].effects[0].effect == null) { t.valid = false; return t; }
      // The inactive-inclusive search must find exactly one tk2dSprite with a renderer. Its layer
      // and material become the model for every replica sprite.
      tk2dBaseSprite[] sprites = pool.effects[0].effects[0].effect.GetComponentsInChildren<tk2dBaseSprite>(true);
      if (sprites.Length != 1 || !(sprites[0] is tk2dSprite) || sprites[0].renderer == null) { t.valid = false; return t; }
      t.source = (tk2dSprite)sprites[0];
      AddChargeCollection(t, t.source.Collection);
      tk2dSpriteAnimator animator = t.source.GetComponent<tk2dSpriteAnimator>();
      // Collections referenced by any animation frame are registered too. This lets a frame the
      // host captured mid-animation resolve, even when it names a collection other than the source
      // sprite's own.
      if (animator != null && animator.Library != null && animator.Library.clips != null)
        foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
          if (clip != null && clip.frames != null)
            foreach (tk2dSpriteAnimationFrame frame in clip.frames)
              if (frame != null) AddChargeCollection(t, frame.spriteCollection);
      return t;
    }

    private void DrawStatueEye(int id, AIActor actor, BeholsterChargeWire.Frame frame, RoomHandler room)
    {
      StatueEyeView view;
      // A view belongs to one actor instance. If the enemy id now maps to a different actor, the
      // old sprites are destroyed and the template is rebuilt for the current room.
      if (!statueEyeViews.TryGetValue(id, out view) || view.actor != actor)
      {
        DestroyStatueEyeView(id);
        view = new StatueEyeView { actor = actor, template = StatueEyeTemplate(room) };
        statueEyeViews[id] = view;
      }
      // A frame already drawn is skipped, so ticking repeatedly on the same replay frame costs
      // nothing.
      if (view.sequence == frame.Sequence) return;
      ChargeTemplate template = view.template;
      // Validation runs over every sprite before any sprite is touched. A bad collection, an
      // out-of-range frame index, or a definition that would create a collider throws with nothing
      // partly drawn.
      foreach (BeholsterChargeWire.Sprite rendered in frame.Sprites)
      {
        tk2dSpriteCollectionData collection;
        if (!template.valid || !template.collections.TryGetValue(rendered.Collection, out collection) || collection == null ||
            collection.spriteDefinitions == null || rendered.Frame >= collection.spriteDefinitions.Length ||
            collection.spriteDefinitions[rendered.Frame] == null ||
            ChargeCreatesCollider(collection.spriteDefinitions[rendered.Frame]))
          throw new InvalidOperationException("Statue eye resource rejected enemy=" + id);
      }
      HashSet<uint> live = new HashSet<uint>();
      foreach (BeholsterChargeWire.Sprite rendered in frame.Sprites)
      {
        live.Add(rendered.Id);
        tk2dSprite sprite;
        if (!view.sprites.TryGetValue(rendered.Id, out sprite) || sprite == null)
        {
          GameObject host = new GameObject("EtgmStatueEye_" + id + "_" + rendered.Id);
          host.layer = template.source.gameObject.layer;
          sprite = host.AddComponent<tk2dSprite>();
          // New sprites start hidden and are only shown at the end of their update, once position,
          // flip, mesh and colour have been applied.
          sprite.renderer.enabled = false;
          sprite.SetSprite(template.collections[rendered.Collection], (int)rendered.Frame);
          sprite.usesOverrideMaterial = template.source.usesOverrideMaterial;
          if (sprite.usesOverrideMaterial) sprite.renderer.sharedMaterial = template.source.renderer.sharedMaterial;
          sprite.ignoresTiltworldDepth = true;
          view.sprites[rendered.Id] = sprite;
        }
        sprite.SetSprite(template.collections[rendered.Collection], (int)rendered.Frame);
        sprite.transform.position = new Vector3(rendered.X, rendered.Y, rendered.Z);
        sprite.transform.rotation = Quaternion.Euler(0f, 0f, rendered.Angle);
        sprite.transform.localScale = new Vector3(rendered.ScaleX, rendered.ScaleY, 1f);
        sprite.HeightOffGround = rendered.Height;
        // Flag bits: 1 flips X, 2 flips Y, and 4 is passed to the per-sprite replay mesh. For
        // example, Flags = 5 means FlipX plus the mesh option, with no FlipY.
        sprite.FlipX = (rendered.Flags & 1) != 0;
        sprite.FlipY = (rendered.Flags & 2) != 0;
        ReplaySpriteMesh.For<uint>(view.meshes, rendered.Id).Apply(sprite, (rendered.Flags & 4) != 0);
        sprite.color = new Color32(rendered.R, rendered.G, rendered.B, rendered.A);
        // Depth is computed from Z plus height off ground at the sprite's Y, matching how the
        // sprite is sorted in the tilted world.
        sprite.UpdateZDepthAttached(rendered.Z + rendered.Height, rendered.Y, sprite.IsPerpendicular);
        sprite.renderer.enabled = true;
      }
      // Keys are copied first because entries are removed inside the loop. Sprites absent from
      // this frame are destroyed and their cached meshes dropped.
      foreach (uint rendered in new List<uint>(view.sprites.Keys))
        if (!live.Contains(rendered))
        {
          DestroyChargeSprite(view.sprites[rendered]);
          view.sprites.Remove(rendered);
          view.meshes.Remove(rendered);
        }
      // The sequence is recorded only after the whole frame succeeds, so a frame that threw is not
      // marked as drawn.
      view.sequence = frame.Sequence;
      if (++statueEyeDrawn <= 24) LogBoth("STATUE EYE draw enemy=" + id + " seq=" + frame.Sequence + " sprites=" + frame.Sprites.Length);
    }

    private void DestroyStatueEyeView(int id)
    {
      StatueEyeView view;
      if (statueEyeViews.TryGetValue(id, out view))
        foreach (tk2dSprite sprite in view.sprites.Values) DestroyChargeSprite(sprite);
      statueEyeViews.Remove(id);
    }

    private void ClearStatueEyeGlow()
    {
      statueEyeIds.Clear();
      // Ids are copied into a reusable list because DestroyStatueEyeView removes entries from
      // statueEyeViews, and removing while enumerating the dictionary would throw.
      statueEyeIds.AddRange(statueEyeViews.Keys);
      foreach (int id in statueEyeIds) DestroyStatueEyeView(id);
      statueEyeOwners.Clear();
      statueEyeReplay.Clear();
      statueEyeAt = 0f;
      ClearStatueTrailGlow();
    }

    void StatueTrailFailed(Exception error)
    { if (++statueTrailErrors <= 8) LogBoth("Statue trail observation/render failed: " + error); }

    void TickStatueTrailGlow(float now, RoomHandler room)
    {
      if (IsClient) TickStatueTrailClient(now, room);
      else TickStatueTrailHost(now, room);
    }

    void TickStatueTrailClient(float now, RoomHandler room)
    {
      if (statueTrailPending.Count > 0)
      {
        // Assemblies are dropped when their enemy is tombstoned or when StatueTrailWire.Fresh
        // rejects their start time, so incomplete chunk sets do not linger.
        foreach (ushort id in new List<ushort>(statueTrailPending.Keys))
          if (IsEnemyTombstoned(id) || !StatueTrailWire.Fresh(statueTrailPending[id].startedAt, now))
            statueTrailPending.Remove(id);
      }
      foreach (KeyValuePair<ushort, StatueTrailWire.Replay.Entry> entry in statueTrailReplay)
      {
        // Stale or tombstoned entries have only their view destroyed here. The replay entry itself
        // stays in the map.
        if (IsEnemyTombstoned(entry.Key) || !StatueTrailWire.Fresh(entry.Value.At, now)) { DestroyStatueTrailView(entry.Key); continue; }
        EnemyState state;
        AIActor actor = null;
        // Drawing needs a local replica that is on this floor, active in the hierarchy and inside
        // the current room. Otherwise the view is torn down.
        bool live = enemyStates.TryGetValue(entry.Key, out state) && state.floor == myFloor &&
            state.actor != null && state.actor.gameObject.activeInHierarchy && StatueEyeReplicaInRoom(state, room);
        if (live) actor = state.actor;
        if (live && actor.healthHaver != null && !actor.healthHaver.IsDead)
        {
          // A drawing failure destroys only this enemy's view and is logged. Other statues keep
          // rendering.
          try { DrawStatueTrail(entry.Key, state.actor, entry.Value.Frame); }
          catch (Exception error) { DestroyStatueTrailView(entry.Key); StatueTrailFailed(error); }
        }
        else DestroyStatueTrailView(entry.Key);
      }
    }

    void TickStatueTrailHost(float now, RoomHandler room)
    {
      // Sampling is throttled to at most one pass every 0.05 s of the caller's clock, which is
      // about 20 frames per second per statue.
      if (now < statueTrailAt) return;
      statueTrailAt = now + 0.05f;
      foreach (KeyValuePair<int, EnemyState> candidate in hostBossCandidates)
      {
        AIActor actor = candidate.Value.actor;
        // Only candidates from the current host floor that sit in the room being ticked, and that
        // carry a BossStatueController, are sampled.
        if (actor == null || candidate.Value.floor != hostFloorCounter || actor.ParentRoom != room) continue;
        BossStatueController statue = actor.GetComponent<BossStatueController>();
        if (statue == null) continue;
        StatueTrailOwner owner;
        if (!statueTrailOwners.TryGetValue(candidate.Key, out owner) || owner.actor != actor)
        {
          // New owners stop being added once 32 are tracked. An owner whose id now points at a
          // different actor is replaced.
          if (statueTrailOwners.Count >= 32) continue;
          owner = new StatueTrailOwner { actor = actor, statue = statue };
          statueTrailOwners[candidate.Key] = owner;
        }
        try { SampleStatueTrail(candidate.Key, owner, now); }
        catch (Exception error) { StatueTrailFailed(error); }
      }
      statueTrailIds.Clear();
      foreach (KeyValuePair<int, StatueTrailOwner> owner in statueTrailOwners)
        if (!enemyStates.ContainsKey(owner.Key) || owner.Value.actor == null) statueTrailIds.Add(owner.Key);
      foreach (int id in statueTrailIds) statueTrailOwners.Remove(id);
    }

    void SampleStatueTrail(int id, StatueTrailOwner owner, float now)
    {
      bool alive = owner.actor.healthHaver != null && !owner.actor.healthHaver.IsDead;
      int liveLevel = StatueTrailResources.LevelOf(owner.statue);
      StatueTrailResources.Node[] sampled = null;
      bool mirrorChange = false;
      // A frame carries trails only when the actor is alive, the statue reports a level of 0 or
      // more, and sampling returns at least one node.
      bool emit = alive && liveLevel >= 0 &&
          StatueTrailResources.Sample(owner.statue, out sampled, out mirrorChange) && sampled.Length > 0;
      if (emit)
      {
        GameObject levelPrefab = StatueTrailResources.PrefabForLevel(owner.statue, liveLevel);
        int levelRenderers = levelPrefab == null ? 0 : levelPrefab.GetComponentsInChildren<TrailRenderer>(true).Length;
        // The sampled node count must equal the TrailRenderer count of the live level's prefab
        // before that level is adopted. Otherwise the last shown level is tried, and if that also
        // mismatches, the frame is sent with no trails.
        if (levelRenderers > 0 && sampled.Length == levelRenderers)
        {
          owner.level = (byte)liveLevel;
          owner.visibleAt = now;
        }
        else
        {
          GameObject shownPrefab = StatueTrailResources.PrefabForLevel(owner.statue, owner.level);
          int shownRenderers = shownPrefab == null ? 0 : shownPrefab.GetComponentsInChildren<TrailRenderer>(true).Length;
          if (shownRenderers > 0 && sampled.Length == shownRenderers) owner.visibleAt = now;
          else emit = false;
        }
      }
      else if (now - owner.visibleAt > 0.75f && owner.level == 0) return;
      // The sequence is shared by all statues. It skips 0 when the counter wraps, so 0 is never
      // sent.
      if (++statueTrailSequence == 0) statueTrailSequence++;
      StatueTrailWire.Frame frame = BuildStatueTrailFrame(id, owner, emit ? sampled : null, mirrorChange);
      byte[][] chunks = StatueTrailWire.Encode(frame, WireRevision);
      if (chunks == null) throw new InvalidOperationException("Statue trail frame rejected");
      bool delivered = true;
      // The non-short-circuit &= still broadcasts every chunk after one fails. The success log
      // counts only frames where every chunk was delivered.
      for (int i = 0; i < chunks.Length; i++) delivered &= BroadcastWorldPacket(chunks[i]);
      if (delivered && ++statueTrailSent <= 24)
        LogBoth("STATUE TRAIL emit enemy=" + id + " seq=" + statueTrailSequence + " level=" + frame.Level +
            " trails=" + frame.Trails.Length + " chunks=" + chunks.Length + " visible=" + frame.Visible);
    }

    StatueTrailWire.Frame BuildStatueTrailFrame(int id, StatueTrailOwner owner, StatueTrailResources.Node[] nodes, bool visible)
    {
      List<StatueTrailWire.TrailNode> rendered = new List<StatueTrailWire.TrailNode>();
      List<string> materials = new List<string>();
      // A null node array yields a frame with no trails, and Visible is then forced false.
      if (nodes != null) for (int i = 0; i < nodes.Length; i++)
      {
        StatueTrailResources.Node node = nodes[i];
        if (node == null || node.Id == 0) throw new InvalidOperationException("Statue trail sampled node unavailable");
        uint material = 0;
        if (!string.IsNullOrEmpty(node.MaterialKey))
        {
          // Material keys are interned into a table of at most four names, and each node stores a
          // 1-based index with 0 meaning none. For example, keys A, B, A give indices 1, 2, 1 and
          // Materials = [A, B].
          int index = materials.IndexOf(node.MaterialKey);
          if (index < 0)
          {
            if (materials.Count >= 4) throw new InvalidOperationException("Statue trail material table overflow");
            materials.Add(node.MaterialKey);
            index = materials.Count - 1;
          }
          material = (uint)(index + 1);
        }
        rendered.Add(new StatueTrailWire.TrailNode
        {
          Id = node.Id, WorldPoints = node.WorldPoints, MaterialIndex = material, Enabled = node.Enabled,
          StartWidth = node.StartWidth, EndWidth = node.EndWidth, WidthMultiplier = node.WidthMultiplier,
          NumCornerVertices = node.NumCornerVertices, NumCapVertices = node.NumCapVertices,
          Alignment = node.Alignment, TextureMode = node.TextureMode
        });
      }
      return new StatueTrailWire.Frame
      {
        Level = owner.level, Enemy = (ushort)id, Sequence = statueTrailSequence, Visible = visible && rendered.Count > 0,
        Trails = rendered.ToArray(), Materials = materials.ToArray()
      };
    }

    static string MaterialNameOf(StatueTrailWire.Frame frame, uint index)
    { return frame.Materials == null || index == 0 || index > frame.Materials.Length ? null : frame.Materials[index - 1]; }

    void HandleStatueTrail(byte[] packet)
    {
      if (!IsClient || !sessionStarted) return;
      StatueTrailWire.Frame chunk;
      byte index, expected;
      string[] materials;
      if (!StatueTrailWire.TryReadChunk(packet, (byte)WireRevision, out chunk, out index, out expected, out materials)) return;
      if (IsEnemyTombstoned(chunk.Enemy)) return;
      StatueTrailWire.Replay.Entry committed;
      if (statueTrailReplay.TryGetValue(chunk.Enemy, out committed))
      {
        // Chunks no newer than the frame already committed for this enemy are dropped before any
        // assembly work. A new enemy is refused once 32 are committed.
        if (!BossChildrenWire.IsNewer(chunk.Sequence, committed.Sequence)) return;
      }
      else if (statueTrailReplay.Count >= 32) return;
      // The total trail count is read straight from the 16-bit field at byte offset 6 of the raw
      // packet. It is checked against the assembled trail count at the end.
      int total = BitConverter.ToUInt16(packet, 6);
      StatueTrailAssembler pending;
      // A newer sequence discards an older partial assembly for the same enemy. The 32-enemy cap
      // applies only when no assembly exists yet.
      if (!statueTrailPending.TryGetValue(chunk.Enemy, out pending) || BossChildrenWire.IsNewer(chunk.Sequence, pending.sequence))
      {
        if (pending == null && statueTrailPending.Count >= 32) return;
        pending = new StatueTrailAssembler { sequence = chunk.Sequence, expected = expected, total = total,
            level = chunk.Level, visible = chunk.Visible, startedAt = Time.unscaledTime, chunks = new byte[expected][] };
        statueTrailPending[chunk.Enemy] = pending;
      }
      // Late chunks belonging to a superseded sequence are ignored.
      if (pending.sequence != chunk.Sequence) return;
      // Every chunk of one sequence must agree on chunk count, total, level and visibility. Any
      // disagreement throws away the whole assembly.
      if (pending.expected != expected || pending.total != total || pending.level != chunk.Level || pending.visible != chunk.Visible)
      { statueTrailPending.Remove(chunk.Enemy); return; }
      // A duplicate chunk index is ignored, so the first copy wins.
      if (pending.chunks[index] != null) return;
      pending.chunks[index] = packet;
      if (!pending.Complete) return;
      // The assembly is removed before parsing, so any rejection below drops the set rather than
      // retrying it.
      statueTrailPending.Remove(chunk.Enemy);
      List<StatueTrailWire.TrailNode> trails = new List<StatueTrailWire.TrailNode>();
      HashSet<uint> ids = new HashSet<uint>();
      for (int i = 0; i < pending.chunks.Length; i++)
      {
        StatueTrailWire.Frame part;
        byte fragmentIndex, fragmentExpected;
        string[] partMaterials;
        // Each stored chunk is parsed again and must match the sequence and enemy. The material
        // table is taken from chunk 0 only.
        if (!StatueTrailWire.TryReadChunk(pending.chunks[i], (byte)WireRevision, out part, out fragmentIndex, out fragmentExpected, out partMaterials)
            || part.Sequence != pending.sequence || part.Enemy != chunk.Enemy) return;
        if (i == 0) materials = partMaterials;
        for (int j = 0; j < part.Trails.Length; j++)
        {
          // A trail id repeated across chunks rejects the whole frame.
          if (!ids.Add(part.Trails[j].Id)) return;
          trails.Add(part.Trails[j]);
        }
      }
      StatueTrailWire.Frame assembled = new StatueTrailWire.Frame
      { Level = chunk.Level, Enemy = chunk.Enemy, Sequence = chunk.Sequence, Visible = chunk.Visible,
        Trails = trails.ToArray(), Materials = materials == null ? new string[0] : materials };
      if (trails.Count != pending.total || !StatueTrailWire.ValidFrame(assembled, (byte)WireRevision, false)) return;
      AcceptStatueTrail(assembled);
      if (++statueTrailReceived <= 24)
        LogBoth("STATUE TRAIL rx enemy=" + assembled.Enemy + " seq=" + assembled.Sequence + " level=" + assembled.Level + " trails=" + assembled.Trails.Length);
    }

    void AcceptStatueTrail(StatueTrailWire.Frame frame)
    {
      if (IsEnemyTombstoned(frame.Enemy)) return;
      StatueTrailWire.Replay.Entry committed;
      if (statueTrailReplay.TryGetValue(frame.Enemy, out committed))
      { if ((int)(frame.Sequence - committed.Sequence) <= 0) return; }
      else if (statueTrailReplay.Count >= 32) return;
      statueTrailReplay[frame.Enemy] = new StatueTrailWire.Replay.Entry { Sequence = frame.Sequence, At = Time.unscaledTime, Frame = frame };
    }

    void DrawStatueTrail(int id, AIActor actor, StatueTrailWire.Frame frame)
    {
      StatueTrailView view;
      if (!statueTrailViews.TryGetValue(id, out view) || view.actor != actor)
      { DestroyStatueTrailView(id); view = new StatueTrailView { actor = actor, level = frame.Level }; statueTrailViews[id] = view; }
      if (view.sequence == frame.Sequence) return;
      // An empty frame hides the staging object but keeps the built LineRenderers for later
      // frames.
      if (frame.Trails.Length == 0)
      {
        SetStatueTrailVisible(view, false);
        view.sequence = frame.Sequence;
        return;
      }
      // Renderers are rebuilt from the statue's prefab whenever the level changes. After that, the
      // frame must carry exactly one node per built renderer.
      if (view.resource == null || view.level != frame.Level) AdmitStatueTrailResource(view, frame.Level);
      if (frame.Trails.Length != view.trails.Count) throw new InvalidOperationException("Statue trail authored node count mismatch enemy=" + id);
      HashSet<uint> live = new HashSet<uint>();
      foreach (StatueTrailWire.TrailNode node in frame.Trails)
      {
        LineRenderer renderer;
        if (!view.trails.TryGetValue(node.Id, out renderer) || renderer == null)
          throw new InvalidOperationException("Statue trail node has no authored view enemy=" + id);
        live.Add(node.Id);
        float startWidth, endWidth;
        bool widthsOk = StatueTrailGeometry.Widths(node.StartWidth, node.EndWidth, out startWidth, out endWidth);
        bool capsOk = StatueTrailGeometry.CapsOk(node.NumCornerVertices, node.NumCapVertices);
        bool enumsOk = StatueTrailGeometry.AlignmentOk(node.Alignment) && StatueTrailGeometry.TextureModeOk(node.TextureMode);
        bool materialOk = true;
        if (node.MaterialIndex != 0)
        {
          string expected = MaterialNameOf(frame, node.MaterialIndex);
          // A node naming a material is drawn only if the local renderer's material key equals the
          // name the host sent.
          materialOk = expected != null && StatueTrailResources.MaterialKey(renderer) == expected;
        }
        if (!widthsOk || !capsOk || !enumsOk || !materialOk)
          throw new InvalidOperationException("Statue trail node parameters rejected enemy=" + id);
        int count = node.PointCount;
        Vector3[] points = new Vector3[count];
        // WorldPoints is a flat x, y, z array, so point i reads entries 3i to 3i+2. For example,
        // point 2 reads indices 6, 7 and 8, and each point is mapped into replica space.
        for (int i = 0; i < count; i++)
        {
          StatueTrailGeometry.Point point = StatueTrailGeometry.WorldToReplica(node.WorldPoints[i * 3], node.WorldPoints[i * 3 + 1], node.WorldPoints[i * 3 + 2]);
          points[i] = new Vector3(point.x, point.y, point.z);
        }
        renderer.positionCount = count;
        renderer.SetPositions(points);
        renderer.useWorldSpace = true;
        renderer.startWidth = startWidth;
        renderer.endWidth = endWidth;
        renderer.widthMultiplier = node.WidthMultiplier;
        renderer.numCornerVertices = (int)node.NumCornerVertices;
        renderer.numCapVertices = (int)node.NumCapVertices;
        renderer.alignment = (LineAlignment)(int)node.Alignment;
        renderer.textureMode = (LineTextureMode)(int)node.TextureMode;
        renderer.sortingLayerName = "Foreground";
        renderer.enabled = node.Enabled;
      }
      // Renderers missing from this frame are only disabled, not destroyed.
      foreach (uint node in new List<uint>(view.trails.Keys))
        if (!live.Contains(node)) view.trails[node].enabled = false;
      // Visibility is applied by activating or deactivating the shared staging object, not the
      // individual renderers.
      SetStatueTrailVisible(view, frame.Visible);
      view.sequence = frame.Sequence;
      if (++statueTrailDrawn <= 24) LogBoth("STATUE TRAIL draw enemy=" + id + " seq=" + frame.Sequence + " level=" + frame.Level + " trails=" + frame.Trails.Length);
    }

    void AdmitStatueTrailResource(StatueTrailView view, byte level)
    {
      BossStatueController owner = view.actor.GetComponent<BossStatueController>();
      GameObject prefab = StatueTrailResources.PrefabForLevel(owner, level);
      if (prefab == null) throw new InvalidOperationException("Statue trail resource unavailable level=" + level);
      // The prefab is checked first, and the staging object is built while inactive under the
      // actor, so a half-built set is never shown.
      StatueTrailResources.AssertPureTrailTree(prefab);
      GameObject staging = null;
      try
      {
        staging = new GameObject("EtgmStatueTrail_L" + level);
        staging.SetActive(false);
        staging.transform.parent = view.actor.transform;
        staging.transform.localPosition = Vector3.zero;
        staging.transform.localRotation = Quaternion.identity;
        Dictionary<uint, LineRenderer> rendered = new Dictionary<uint, LineRenderer>();
        HashSet<uint> identities = new HashSet<uint>();
        TrailRenderer[] templates = prefab.GetComponentsInChildren<TrailRenderer>(true);
        // Between one and four TrailRenderers are required, matching the four-entry limit on the
        // host's material table.
        if (templates.Length == 0 || templates.Length > 4) throw new InvalidOperationException("Statue trail renderer count out of range level=" + level);
        for (int i = 0; i < templates.Length; i++)
        {
          TrailRenderer template = templates[i];
          if (template == null || template.sharedMaterial == null) throw new InvalidOperationException("Statue trail renderer missing material");
          string path = PathInPrefab(prefab.transform, template.transform);
          // Node ids come from each renderer's path relative to the prefab root. Host and client
          // derive the same id from the same prefab, and a zero or repeated id aborts the build.
          uint nodeId = StatueTrailResources.StableId(path);
          if (nodeId == 0 || !identities.Add(nodeId)) throw new InvalidOperationException("Statue trail renderer identity collision level=" + level);
          GameObject host = new GameObject("EtgmStatueTrailNode_" + nodeId);
          host.transform.parent = staging.transform;
          host.transform.localPosition = Vector3.zero;
          LineRenderer line = host.AddComponent<LineRenderer>();
          line.sharedMaterial = template.sharedMaterial;
          line.widthCurve = template.widthCurve;
          line.colorGradient = template.colorGradient;
          line.alignment = template.alignment;
          line.textureMode = template.textureMode;
          line.numCornerVertices = template.numCornerVertices;
          line.numCapVertices = template.numCapVertices;
          line.widthMultiplier = template.widthMultiplier;
          line.useWorldSpace = true;
          line.positionCount = 0;
          line.enabled = false;
          rendered.Add(nodeId, line);
        }
        // The view is switched to the new staging only after every node has been built. The new
        // staging is activated before the old one is destroyed.
        GameObject oldStaging = view.staging;
        view.staging = staging;
        view.resource = prefab;
        view.level = level;
        view.trails.Clear();
        foreach (KeyValuePair<uint, LineRenderer> pair in rendered) view.trails[pair.Key] = pair.Value;
        staging.SetActive(true);
        if (oldStaging != null && oldStaging != staging) DestroyStatueTrailGameObject(oldStaging);
      }
      catch { if (staging != null) UnityEngine.Object.Destroy(staging); throw; }
    }

    static string PathInPrefab(Transform root, Transform child)
    {
      // The path excludes the root's own name. For example, root → Trails → Left gives
      // "Trails/Left". A null input, or the root itself, gives null.
      if (root == null || child == null || object.ReferenceEquals(root, child)) return null;
      string path = child.gameObject.name;
      Transform cursor = child.parent;
      while (cursor != null && !object.ReferenceEquals(cursor, root)) { path = cursor.gameObject.name + "/" + path; cursor = cursor.parent; }
      return path;
    }

    static void DestroyStatueTrailGameObject(GameObject staging)
    {
      // Unity destroys objects only at the end of the frame, so positions are cleared and
      // renderers disabled first to hide the trail immediately.
      foreach (LineRenderer line in staging.GetComponentsInChildren<LineRenderer>(true))
        if (line != null) { line.positionCount = 0; line.enabled = false; }
      UnityEngine.Object.Destroy(staging);
    }

    static void SetStatueTrailVisible(StatueTrailView view, bool visible)
    { if (view.staging != null && view.staging.activeSelf != visible) view.staging.SetActive(visible); }
  }
}
