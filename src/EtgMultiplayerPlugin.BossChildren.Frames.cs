/*
 * Mirrors a boss's child sprites from the host to clients. On the host, BroadcastBossChildren
 * samples each part of every live boss with mirrored children, and of every retiring boss, into
 * fixed 72-byte records. It encodes them into chunked packets and sends again only when the
 * sampled state changes, when a send failed, or after a half-second resend interval with a fresh
 * sequence. On the client, HandleBossChildren reassembles chunks into one frame per boss id, and
 * TickBossChildren checks each frame against the local part map before hiding the native sprites
 * and driving replica sprites from it. PruneBossChildren runs at the end of both passes and drops
 * entries whose retirement finished, whose actor is gone or replaced, or whose frame went stale;
 * DropBossChildren destroys the replicas and materials each entry owns.
 */
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Path prefix shared by every Beholster part; TickBossChildren matches it with ordinal
        /// StartsWith plus a suffix check to pick out body and gun parts.
        /// </summary>
        private const string BeholsterChildPathRoot = "$etgm-beholster/";
        /// <summary>
        /// Component type name looked up by HasManualDeathShow, alongside the inline names there.
        /// </summary>
        private const string BulletKingDeathControllerName = "BulletKingDeathController";
        /// <summary>
        /// Host-side scratch of 64 samples, filled by BroadcastBossChildrenFrame and read by
        /// EncodeBossChildren; the two must run back to back because they share it.
        /// </summary>
        private BossChildSample[] bossChildrenSampleScratch;
        /// <summary>
        /// Reused encode buffer of 4640 bytes, which is the 16-byte header plus 64 records of 72
        /// bytes plus the 16-byte color trailer.
        /// </summary>
        private byte[] bossChildrenEncodeScratch;
        /// <summary>
        /// Last sequence handed out; NextBossChildrenSequence pre-increments it, and
        /// ClearBossChildren resets it so the next one issued is 1.
        /// </summary>
        private uint bossChildrenSequence;
        /// <summary>
        /// Counts rejected client frames so that only the first 8 are logged for the whole session.
        /// </summary>
        private int bossChildrenRejectedLogs;
        /// <summary>
        /// Client-side reassembly state per boss id, holding the newest complete packet and when it
        /// arrived.
        /// </summary>
        private readonly Dictionary<int, BossChildrenFrame> bossChildrenFrames = new Dictionary<int, BossChildrenFrame>();
        /// <summary>
        /// Reusable list of ids to drop, collected first because DropBossChildren removes entries
        /// from the dictionaries being enumerated.
        /// </summary>
        private readonly List<int> bossChildrenExpired = new List<int>();
        private readonly RetiringVisualLedger retiringVisuals = new RetiringVisualLedger();

        /// <summary>
        /// Host tick. Live bosses that are not retiring get a normal frame. Each retiring boss gets
        /// a frame flagged as ended once its lifetime reports Ended, plus a death view, until its
        /// lifetime is finished.
        /// </summary>
        private void BroadcastBossChildren()
        {
            // Only a hosting, started, non-client session sends.
            if (IsClient || !hosting || !sessionStarted)
                return;
            if (HasLiveBosses)
            {
                foreach (var candidate in hostBossCandidates)
                {
                    var actor = candidate.Value.actor;
                    // A boss that already has a retirement entry is skipped here, so the
                    // retirement loop below is the only sender for it.
                    if (HasMirroredBossChildren(actor) &&
                        !bossChildrenRetirements.ContainsKey(candidate.Key))
                        BroadcastBossChildrenFrame(candidate.Key, actor, false);
                }
            }

            foreach (var entry in bossChildrenRetirements)
            {
                var retiring = entry.Value;
                // Feeds the retirement whether its actor still exists before asking whether it has
                // finished, so a destroyed actor can advance the lifetime this same tick.
                retiring.lifetime.ObserveSource(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup,
                    retiring.actor != null);
                if (retiring.lifetime.Finished(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup))
                    continue;
                BroadcastBossChildrenFrame(entry.Key, retiring.actor, retiring.lifetime.Ended);
                BroadcastBossDeathView(entry.Key, retiring);
            }
            PruneBossChildren();
        }

        /// <summary>
        /// Builds and sends one boss's frame. When ended is set, it sends zero records from the
        /// cached entry, which tells clients the children are gone. Otherwise it samples every part
        /// and compares the samples with the last sent copy to decide whether to re-encode.
        /// </summary>
        private void BroadcastBossChildrenFrame(int id, AIActor actor, bool ended)
        {
            BossChildren children;
            if (ended)
            {
                // An ended boss is never resampled; without a cached entry there is nothing left
                // to announce.
                if (!bossChildren.TryGetValue(id, out children)) return;
            }
            else
            {
                children = GetBossChildren(id, actor);
            }
            if (!children.valid) return;
            int count = ended ? 0 : children.parts.Count;
            if (bossChildrenSampleScratch == null)
                bossChildrenSampleScratch = new BossChildSample[64];
            // A first send, or a part count differing from byte 5 of the first stored chunk,
            // forces a re-encode even if each sample happens to match.
            bool changed = children.sendChunks == null ||
                children.sendChunks[0][5] != count;
            int index = 0;

            int roarDummyCount = 0;
            BossChildView persistentRoarDummy = null;
            if (!ended)
            {
                foreach (var part in children.parts.Values)
                {
                    var sample = new BossChildSample { key = part.key };
                    var sprite = part.source;
                    if (sprite != null && sprite.Collection != null &&
                        sprite.renderer != null)
                    {
                        // Collections travel as a key derived from the collection name, which
                        // TickBossChildren resolves through children.collections on the client.
                        sample.collection = BossChildrenWire.Key(sprite.Collection.name);
                        sample.sprite = (ushort)sprite.spriteId;
                        // Flag bits are 1 for visible (renderer enabled and active in hierarchy),
                        // 2 for FlipX, 4 for FlipY and 8 for perpendicular. For example, a visible
                        // sprite flipped on X gives 3.
                        sample.flags = (byte)((sprite.renderer.enabled && sprite.gameObject.activeInHierarchy ? 1 : 0) |
                            (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0));
                        // The offset is relative to the boss, so the client adds it to its own
                        // copy of the actor's position rather than using a world position.
                        sample.offset = sprite.transform.position - actor.transform.position;
                        sample.scale = sprite.transform.lossyScale;
                        sample.angle = sprite.transform.eulerAngles.z;
                        sample.height = sprite.HeightOffGround;
                        sample.tint = sprite.color;
                        // Roar dummy parts skip material sampling; they may instead supply the
                        // frame's shared override color below.
                        if (!part.roarDummy) SampleBossChildMaterial(sprite, ref sample);
                    }
                    if (part.roarDummy)
                    {
                        roarDummyCount++;
                        persistentRoarDummy = part;
                    }
                    // Once a difference is found, comparisons stop, but sampling continues so that
                    // the scratch holds the full frame for encoding.
                    if (!changed && !sample.SameAs(ref children.sentSamples[index])) changed = true;
                    bossChildrenSampleScratch[index++] = sample;
                }
            }
            // The color trailer is sent only when exactly one roar dummy exists. With zero or two
            // or more, hasColor is false and the color is default.
            bool hasColor = roarDummyCount == 1;
            Color color = hasColor ? SampleBossChildOverrideColor(persistentRoarDummy) : default(Color);
            changed = changed || hasColor != children.sentHasColor ||
                !SameBossChildColor(color, children.sentColor);

            float now = Time.unscaledTime;
            if (changed)
            {
                var chunks = EncodeBossChildren(id, count, hasColor, color, NextBossChildrenSequence());
                // If any chunk fails validation, the method returns before touching the sent
                // state, so the next tick retries the whole comparison.
                foreach (var c in chunks)
                    if (!BossChildrenWire.Valid(c, WireRevision)) return;
                if (count > 0)
                {
                    // sentSamples only grows. A smaller frame reuses the larger array, and only
                    // the first count entries are compared next time because index never passes
                    // count.
                    if (children.sentSamples == null || children.sentSamples.Length < count)
                        children.sentSamples = new BossChildSample[count];
                    Array.Copy(bossChildrenSampleScratch, children.sentSamples, count);
                }
                children.sentColor = color;
                children.sentHasColor = hasColor;
                children.sendChunks = chunks;
            }
            else if (!children.sendPending)
            {
                // An unchanged frame is resent at most every 0.5 s. Each resend copies the stored
                // chunks with a fresh sequence at offset 8, so clients can tell a resend apart
                // from an older frame.
                if (now < children.nextSendAt) return;
                uint sequence = NextBossChildrenSequence();
                var renewed = new byte[children.sendChunks.Length][];
                for (int chunkIndex = 0; chunkIndex < renewed.Length; chunkIndex++)
                {
                    byte[] packet = (byte[])children.sendChunks[chunkIndex].Clone();
                    ProjectileWire.WriteUInt32(packet, 8, sequence);
                    renewed[chunkIndex] = packet;
                }
                children.sendChunks = renewed;
            }

            // A pending send skips both branches above and resends the same chunks on the next
            // call; any chunk that fails to broadcast marks the frame pending again.
            children.sendPending = false;
            foreach (var chunk in children.sendChunks)
            {
                if (!BroadcastWorldPacket(chunk))
                    children.sendPending = true;
            }
            children.nextSendAt = now + 0.5f;
        }

        /// <summary>
        /// Sequence 0 is never issued: after 0xFFFFFFFF the counter wraps to 0 and is bumped again
        /// to 1.
        /// </summary>
        private uint NextBossChildrenSequence()
        {
            if (++bossChildrenSequence == 0u) ++bossChildrenSequence;
            return bossChildrenSequence;
        }

        /// <summary>
        /// Lays out the payload. The header holds Magic at 0, type byte 173 at 4, the count at both
        /// 5 and 6, WireRevision at 7, the sequence at 8 and the id as 16 bits at 12. It is
        /// followed by one 72-byte record per sample and an optional 16-byte color. For example, 3
        /// parts with a color give 16 + 3*72 + 16 = 248 bytes, which BossChildrenWire.Split turns
        /// into chunks.
        /// </summary>
        private byte[][] EncodeBossChildren(int id, int count, bool hasColor, Color color, uint sequence)
        {
            if (bossChildrenEncodeScratch == null)
                bossChildrenEncodeScratch = new byte[4640];
            byte[] payload = bossChildrenEncodeScratch;
            int bytes = 16 + count * 72 + (hasColor ? 16 : 0);
            // Only the bytes about to be used are cleared, so the unwritten gaps are zero rather
            // than left over from a larger earlier frame. Those gaps are header bytes 14 and 15
            // and record byte 11.
            Array.Clear(payload, 0, bytes);
            ProjectileWire.WriteUInt32(payload, 0, Magic);
            payload[4] = 173;
            payload[7] = WireRevision;
            payload[5] = payload[6] = (byte)count;
            ProjectileWire.WriteUInt32(payload, 8, sequence);
            // Ids above 65535 are truncated here, and the client reads the same 16 bits back.
            ProjectileWire.WriteUInt16(payload, 12, (ushort)id);
            int offset = 16;
            for (int index = 0; index < count; index++)
            {
                var sample = bossChildrenSampleScratch[index];
                ProjectileWire.WriteUInt32(payload, offset, sample.key);
                ProjectileWire.WriteUInt32(payload, offset + 4, sample.collection);
                ProjectileWire.WriteUInt16(payload, offset + 8, sample.sprite);
                payload[offset + 10] = sample.flags;
                ProjectileWire.WriteSingle(payload, offset + 12, sample.offset.x);
                ProjectileWire.WriteSingle(payload, offset + 16, sample.offset.y);
                ProjectileWire.WriteSingle(payload, offset + 20, sample.offset.z);
                ProjectileWire.WriteSingle(payload, offset + 24, sample.angle);
                ProjectileWire.WriteSingle(payload, offset + 28, sample.scale.x);
                ProjectileWire.WriteSingle(payload, offset + 32, sample.scale.y);
                ProjectileWire.WriteSingle(payload, offset + 36, sample.height);
                // Tint is stored as four bytes, which relies on sample.tint being byte-valued, as
                // with a Color32.
                payload[offset + 40] = sample.tint.r;
                payload[offset + 41] = sample.tint.g;
                payload[offset + 42] = sample.tint.b;
                payload[offset + 43] = sample.tint.a;
                // Material data gets the record's offset, so it shares the same 72-byte slot as
                // the fields written above.
                WriteBossChildMaterial(ref sample, payload, offset);
                offset += 72;
            }
            if (hasColor)
                WriteBossChildColor(color, payload, offset);
            return BossChildrenWire.Split(payload, bytes);
        }

        /// <summary>
        /// Client receive path for one chunk. It drops chunks for bosses whose retirement has
        /// finished, and for tombstoned bosses that are not retiring. It allows at most 32 boss ids
        /// to assemble at once and keeps only complete frames that the retirement lifetime accepts.
        /// </summary>
        private void HandleBossChildren(byte[] packet)
        {
            if (!IsClient) return;
            int id = BitConverter.ToUInt16(packet, 12);
            BossChildrenRetirement retiring;
            bool controlsObject = bossChildrenRetirements.TryGetValue(id, out retiring);
            if (controlsObject &&
                retiring.lifetime.Finished(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup))
                return;
            if (IsEnemyTombstoned(id) && !controlsObject) return;
            BossChildrenFrame frame;
            if (!bossChildrenFrames.TryGetValue(id, out frame))
            {
                // A 33rd id is ignored until pruning frees a slot; ids that already have an entry
                // keep assembling.
                if (bossChildrenFrames.Count >= 32) return;
                bossChildrenFrames[id] = frame = new BossChildrenFrame();
            }
            byte[] value = frame.assembler.AcceptValidated(packet);
            if (value == null)
            {
                // Stamping the first partial chunk lets PruneBossChildren time out a frame that
                // never completes, since its 10 s check reads receivedAt.
                if (frame.packet == null && frame.receivedAt == 0f)
                    frame.receivedAt = Time.unscaledTime;
                return;
            }
            // A retiring boss passes whether the frame still carries parts (count byte 6 is
            // nonzero) to its lifetime, which may refuse the frame.
            if (controlsObject &&
                !retiring.lifetime.AcceptFrame(Time.unscaledTime,
                    BraveTime.ScaledTimeSinceStartup, value[6] != 0)) return;
            frame.packet = value;
            frame.sequence = BitConverter.ToUInt32(value, 8);
            frame.receivedAt = Time.unscaledTime;
        }

        /// <summary>
        /// The child sprite list is cached per replica sprite and refetched only when the replica
        /// changes. Inactive children are included, and only outline sprites are toggled.
        /// </summary>
        private static void SetBossChildOutlineVisibility(BossChildView part, bool shown)
        {
            if (part.outlineOwner != part.sprite)
            {
                part.replicaOutlineChildren = part.sprite.GetComponentsInChildren<tk2dBaseSprite>(true);
                part.outlineOwner = part.sprite;
            }
            foreach (var child in part.replicaOutlineChildren)
                if (child != null && child.IsOutlineSprite) child.renderer.enabled = shown;
        }

        /// <summary>
        /// Applies each stored frame to its boss in two passes. The first checks every record and
        /// touches nothing. The second, reached only when all records match, hides the native
        /// sprites and positions the replicas. A frame that disagrees with the local part map is
        /// therefore skipped whole and never half-applied.
        /// </summary>
        private void TickBossChildren()
        {
            if (!IsClient) return;
            foreach (var entry in bossChildrenFrames)
            {
                AIActor actor;
                var packet = entry.Value.packet;
                if (packet == null || !TryGetBossChildrenActor(entry.Key, out actor) ||
                    !HasMirroredBossChildren(actor)) continue;
                var children = GetBossChildren(entry.Key, actor);
                if (!children.valid) continue;
                // The packet's part count must equal the local part count exactly, so a client
                // whose boss grew or lost parts rejects the frame.
                bool matched = packet[6] == children.parts.Count;
                int record = 16;
                int colorOffset = record + packet[6] * 72;
                for (int index = 0; matched && index < packet[6]; index++)
                {
                    matched = children.parts.ContainsKey(
                        BitConverter.ToUInt32(packet, record));
                    // Collection and sprite-range checks apply only to visible records, because
                    // hidden records never call SetSprite.
                    if ((packet[record + 10] & 1) != 0)
                    {
                        tk2dSpriteCollectionData collection;
                        matched = matched && children.collections.TryGetValue(
                            BitConverter.ToUInt32(packet, record + 4), out collection) &&
                            BitConverter.ToUInt16(packet, record + 8) <
                            collection.spriteDefinitions.Length;
                    }
                    // Material resolution runs only after the key check, since it indexes
                    // children.parts by that key.
                    if (matched)
                    {
                        Texture ignored;
                        matched = ResolveBossChildMaterial(children,
                            children.parts[BitConverter.ToUInt32(packet, record)],
                            packet, record, out ignored);
                    }
                    record += 72;
                }
                if (!matched)
                {
                    if (bossChildrenRejectedLogs++ < 8)
                        LogBoth("boss children rejected map id=" + entry.Key);
                    continue;
                }

                record = 16;
                for (int index = 0; index < packet[6]; index++)
                {
                    var part = children.parts[BitConverter.ToUInt32(packet, record)];
                    // A part is shown only if the host marked it visible and the local boss object
                    // is active.
                    bool wanted = (packet[record + 10] & 1) != 0 &&
                        actor.gameObject.activeInHierarchy;
                    // Native sprites and their outlines are hidden on every tick, so the replica
                    // is the only copy drawn even if game code turns the native one back on.
                    if (part.source != null) part.source.renderer.enabled = false;
                    if (part.outlines != null)
                        foreach (var outline in part.outlines)
                            if (outline != null) outline.renderer.enabled = false;
                    // Replicas are created lazily, the first time a part is wanted, and then
                    // reused until DropBossChildren destroys them.
                    if (wanted && part.sprite == null && part.source != null)
                    {
                        part.sprite = CreateRocketSprite(part.source,
                            "EtgmBossChild_" + entry.Key + "_" + part.key);
                        part.mesh = new ReplaySpriteMesh();
                        // The Beholster pupil and body replicas get their own override material
                        // seeded with the actor's current override color. They are listed in
                        // statusViews for later updates, and DropBossChildren destroys that
                        // material.
                        if (part.path == "$etgm-beholster/pupil/" ||
                            (part.path.StartsWith(BeholsterChildPathRoot, StringComparison.Ordinal) &&
                            part.path.EndsWith("/body/", StringComparison.Ordinal)))
                        {
                            part.sprite.usesOverrideMaterial = true;
                            part.statusMaterial = part.sprite.renderer.material;
                            part.statusMaterial.SetColor("_OverrideColor", actor.CurrentOverrideColor);
                            children.statusViews.Add(part);
                        }
                        // Only the four listed parts copy the native ignoresTiltworldDepth value;
                        // every other replica ignores tiltworld depth.
                        part.sprite.ignoresTiltworldDepth =
                            part.path == "$etgm-meduzi/crawl/" ||
                            part.path == "$etgm-mine-flayer/countdown/" ||
                            part.path == "$etgm-cannonbalrog/left-eye/" ||
                            part.path == "$etgm-cannonbalrog/right-eye/"
                            ? part.source.ignoresTiltworldDepth : true;
                        if (part.outlines != null && part.outlines.Length > 0 &&
                            part.outlines[0] != null)
                        {
                            var outline = part.outlines[0];
                            // Beholster gun outlines take their color from the outline material's
                            // _OverrideColor; other outlines use the outline sprite's color.
                            Color outlineTint = part.path.StartsWith(
                                BeholsterChildPathRoot, StringComparison.Ordinal) &&
                                part.path.EndsWith("/gun/", StringComparison.Ordinal)
                                ? outline.renderer.sharedMaterial.GetColor("_OverrideColor")
                                : outline.color;
                            SpriteOutlineManager.AddOutlineToSprite(part.sprite, outlineTint,
                                outline.transform.localPosition.z, 0f,
                                SpriteOutlineManager.OutlineType.NORMAL);
                        }
                    }
                    var sprite = part.sprite;
                    int nextRecord = record + 72;
                    // Both early exits advance record by 72 first; skipping that would misread
                    // every following record.
                    if (sprite == null) { record = nextRecord; continue; }
                    sprite.renderer.enabled = wanted;
                    SetBossChildOutlineVisibility(part, wanted);
                    if (!wanted) { record = nextRecord; continue; }
                    Texture texture;
                    ResolveBossChildMaterial(children, part, packet, record, out texture);
                    ApplyBossChildMaterial(part, texture, packet, record);
                    sprite.SetSprite(children.collections[BitConverter.ToUInt32(packet, record + 4)],
                        BitConverter.ToUInt16(packet, record + 8));
                    ApplyMeduziCrawlMaterial(part);
                    ApplyBossChildJammedMaterial(actor, part);
                    var position = actor.transform.position + new Vector3(
                        BitConverter.ToSingle(packet, record + 12),
                        BitConverter.ToSingle(packet, record + 16),
                        BitConverter.ToSingle(packet, record + 20));
                    sprite.transform.position = position;
                    // Only the z angle is sent, so replicas rotate in the sprite plane alone.
                    sprite.transform.rotation = Quaternion.Euler(0f,
                        0f, BitConverter.ToSingle(packet, record + 24));
                    // The host sent lossyScale, which is applied here as localScale with z fixed
                    // at 1.
                    sprite.transform.localScale = new Vector3(
                        BitConverter.ToSingle(packet, record + 28),
                        BitConverter.ToSingle(packet, record + 32), 1f);
                    sprite.HeightOffGround = BitConverter.ToSingle(packet, record + 36);
                    sprite.FlipX = (packet[record + 10] & 2) != 0;
                    sprite.FlipY = (packet[record + 10] & 4) != 0;
                    bool perpendicular = (packet[record + 10] & 8) != 0;
                    part.mesh.Apply(sprite, perpendicular);
                    sprite.color = new Color32(packet[record + 40], packet[record + 41],
                        packet[record + 42], packet[record + 43]);
                    // colorOffset points just past the last record, where the optional color
                    // trailer sits.
                    ApplyBossChildOverrideColor(part, packet, colorOffset);
                    ApplyEnemyFlashToBossChild(entry.Key, actor, part);
                    // Depth is recomputed after position and height are set, from the final z plus
                    // height and the y position.
                    sprite.UpdateZDepthAttached(position.z + sprite.HeightOffGround,
                        position.y, sprite.IsPerpendicular);
                    record = nextRecord;
                }
            }
            PruneBossChildren();
        }

        /// <summary>
        /// Three drop passes share bossChildrenExpired and clear it between them. The passes drop
        /// finished retirements, then non-retiring entries whose actor lookup fails or returns a
        /// different actor, then non-retiring frames that are tombstoned or whose enemy state has
        /// been missing for over 10 s since the last chunk.
        /// </summary>
        private void PruneBossChildren()
        {
            bossChildrenExpired.Clear();
            foreach (var entry in bossChildrenRetirements)
            {
                entry.Value.lifetime.ObserveSource(Time.unscaledTime,
                    BraveTime.ScaledTimeSinceStartup, entry.Value.actor != null);
                if (entry.Value.lifetime.Finished(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup))
                    bossChildrenExpired.Add(entry.Key);
            }
            foreach (int id in bossChildrenExpired)
                DropBossChildren(id, true);
            bossChildrenExpired.Clear();
            foreach (var entry in bossChildren)
            {
                if (bossChildrenRetirements.ContainsKey(entry.Key)) continue;
                AIActor actor;
                // Comparing actors also catches an id that now resolves to a different actor
                // object, so replicas built for the old one are discarded.
                if (!TryGetBossChildrenActor(entry.Key, out actor) || actor != entry.Value.actor)
                    bossChildrenExpired.Add(entry.Key);
            }
            foreach (int id in bossChildrenExpired)
                DropBossChildren(id, true);
            bossChildrenExpired.Clear();
            foreach (var entry in bossChildrenFrames)
            {
                if (bossChildrenRetirements.ContainsKey(entry.Key)) continue;
                if (IsEnemyTombstoned(entry.Key) ||
                    (!enemyStates.ContainsKey(entry.Key) && Time.unscaledTime - entry.Value.receivedAt > 10f))
                    bossChildrenExpired.Add(entry.Key);
            }
            foreach (int id in bossChildrenExpired)
                DropBossChildren(id, true);
        }

        /// <summary>
        /// Removes a retirement if present, destroying a replica actor and disposing its retiring
        /// visuals as Transition when the lifetime ended or Timeout otherwise. It then destroys
        /// each part's replica and owned materials, and removes the frame when dropFrame is set.
        /// </summary>
        private void DropBossChildren(int id, bool dropFrame)
        {
            BossChildrenRetirement retiring;
            if (bossChildrenRetirements.TryGetValue(id, out retiring))
            {
                bossChildrenRetirements.Remove(id);
                if (retiring.lifetime.IsReplica)
                {
                    if (retiring.actor != null) UnityEngine.Object.Destroy(retiring.actor.gameObject);
                    retiringVisuals.Dispose(retiring.token, retiring.lifetime.Ended
                        ? RetiringVisualReason.Transition : RetiringVisualReason.Timeout,
                        Time.unscaledTime);
                }
                LogBoth("boss children death released id=" + id +
                    " ended=" + retiring.lifetime.Ended);
            }
            BossChildren children;
            if (bossChildren.TryGetValue(id, out children))
            {
                foreach (var part in children.parts.Values)
                {
                    if (part.sprite != null)
                    {
                        // The baseline shared material is put back before the override material is
                        // destroyed below.
                        if (part.overrideColorMaterial != null &&
                            part.sprite.renderer.sharedMaterial == part.overrideColorMaterial)
                            part.sprite.renderer.sharedMaterial = part.overrideColorBaseline;
                        UnityEngine.Object.Destroy(part.sprite.gameObject);
                    }
                    if (part.statusMaterial != null) UnityEngine.Object.Destroy(part.statusMaterial);
                    if (part.material != null) UnityEngine.Object.Destroy(part.material);
                    if (part.phantomMaterial != null) UnityEngine.Object.Destroy(part.phantomMaterial);
                    if (part.overrideColorMaterial != null) UnityEngine.Object.Destroy(part.overrideColorMaterial);
                }
            }
            bossChildren.Remove(id);
            if (dropFrame) bossChildrenFrames.Remove(id);
        }

        /// <summary>
        /// Diagnostic string for one boss: total parts, parts counted as native body sprites, and
        /// parts holding a phantom material. A missing entry reports children=0.
        /// </summary>
        internal string BossChildrenJammedProbe(int id)
        {
            BossChildren children;
            if (!bossChildren.TryGetValue(id, out children) || children == null)
                return "children=0";
            AIActor actor = children.actor;
            int total = 0, eligible = 0, phantom = 0;
            foreach (var part in children.parts.Values)
            {
                total++;
                if (BossChildIsNativeBodySprite(actor, part))
                    eligible++;
                if (part.phantomMaterial != null)
                    phantom++;
            }
            return "children=" + total + " eligible=" + eligible + " phantom=" + phantom;
        }

        private void ClearBossChildren()
        {
            // Keys are copied because DropBossChildren removes from both dictionaries. The
            // retirement pass covers ids that have a retirement but no children entry.
            foreach (int id in new List<int>(bossChildren.Keys)) DropBossChildren(id, true);
            foreach (int id in new List<int>(bossChildrenRetirements.Keys)) DropBossChildren(id, true);
            bossChildrenFrames.Clear();
            bossChildrenSequence = 0u;
        }

        /// <summary>
        /// Decides whether a boss runs its own death sequence, by looking up components by type
        /// name. The final Convict and Robot controllers count even without ManualDeathHandling;
        /// every other listed controller counts only when ManualDeathHandling is set. A null actor
        /// or missing healthHaver gives false.
        /// </summary>
        private static bool HasManualDeathShow(AIActor actor)
        {
            if (actor == null || actor.healthHaver == null) return false;
            if (actor.GetComponent("BossFinalConvictDeathController") != null) return true;
            if (actor.GetComponent("BossFinalRobotDeathController") != null) return true;
            if (!actor.healthHaver.ManualDeathHandling) return false;
            return actor.GetComponent(BulletKingDeathControllerName) != null ||
                actor.GetComponent("BlobulordDeathController") != null ||
                actor.GetComponent("HelicopterDeathController") != null ||
                actor.GetComponent("TankTreaderDeathController") != null ||
                actor.GetComponent("BunkerBossDeathController") != null ||
                actor.GetComponent("GunonDeathController") != null ||
                actor.GetComponent("MeduziDeathController") != null ||
                actor.GetComponent("BossFinalGuideDeathController") != null ||
                actor.GetComponent("DemonWallDeathController") != null ||
                actor.GetComponent("GiantPowderSkullDeathController") != null ||
                actor.GetComponent("ResourcefulRatDeathController") != null ||
                actor.GetComponent("MetalGearRatDeathController") != null ||
                actor.GetComponent("InfinilichDeathController") != null ||
                actor.GetComponent("LichDeathController") != null ||
                actor.GetComponent("MegalichDeathController") != null ||
                actor.GetComponent("BossFinalRogueDeathController") != null ||
                actor.GetComponent("BossFinalMarineDeathController") != null ||
                actor.GetComponent("AgunimDeathController") != null;
        }
    }
}
