/*
 * Keeps three kinds of enemy state in step between the host and its clients. On the client,
 * received health samples are checked for order and sanity, written to the enemy, and kept as a
 * mirror that can be written again later. On the host, each shared kill statistic goes to every
 * eligible peer as a numbered packet and is resent every 0.35 seconds until that peer acknowledges
 * it; the client applies each numbered event once but acknowledges every copy. Laser sights on
 * enemy guns are read on the host through Harmony postfixes and broadcast as throttled frames. The
 * client rebuilds them from sprite collections found in a cached template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Client-side application of one health sample. It checks sequence order first, then value
        /// sanity, then writes; the sequence and mirror are recorded only after WriteEnemyHealth
        /// succeeds, so a failed write leaves the earlier sequence in place and a resent sample can
        /// still be applied.
        /// </summary>
        private void ApplyEnemyHealth(int id, AIActor actor, byte mode,
                float current, float max, uint seq) {
            if (actor == null) return;
            var healthHaver = actor.healthHaver;
            if (healthHaver == null) { enemyHealthMissing++; return; }
            uint lastSeq;
            // An out-of-order sample is counted as stale, not failed, and never reaches the value
            // checks.
            if (enemyHealthSeqSeen.TryGetValue(id, out lastSeq)
                    && !IsEnemySampleNewer(seq, lastSeq)) {
                enemyHealthStale++;
                return;
            }
            // Zero passes; a negative value or one that Finite rejects is counted as a failure and
            // changes nothing.
            if (!EnemyHealthWire.Finite(current) || !EnemyHealthWire.Finite(max)
                    || current < 0f || max < 0f) { enemyHealthFailed++; return; }
            float beforeCurrent = healthHaver.GetCurrentHealth();
            float beforeMax = healthHaver.GetMaxHealth();
            if (!WriteEnemyHealth(healthHaver, current, max, id)) return;
            enemyHealthSeqSeen[id] = seq;
            EnemyHealthLast record;
            // The mirror keeps the last values that were written successfully, so
            // ReapplyEnemyHealthMirror can restore them after the enemy's own code changes its
            // health.
            if (!enemyHealthMirrored.TryGetValue(id, out record)) {
                record = new EnemyHealthLast();
                enemyHealthMirrored[id] = record;
            }
            record.current = current; record.max = max; record.seq = seq;
            enemyHealthApplied++;
            bool changed = beforeCurrent != current || beforeMax != max;
            // HashSet.Add returns true only the first time, so the first sample for an enemy id is
            // logged even when its values are unchanged; later identical samples are not.
            bool first = enemyHealthLoggedOnce.Add(id);
            if (!(changed || first)) return;
            LogEnemyHealthClient(id, mode, current, healthHaver);
        }
        /// <summary>
        /// Writes the last mirrored current and max again. Nothing happens for an id that has never
        /// had a sample applied, and the counter rises only when the write succeeds.
        /// </summary>
        private void ReapplyEnemyHealthMirror(int id, AIActor actor) {
            if (actor == null) return;
            EnemyHealthLast record;
            if (!enemyHealthMirrored.TryGetValue(id, out record)) return;
            if (WriteEnemyHealth(actor.healthHaver, record.current,
                    record.max, id)) enemyHealthReapplied++;
        }
        /// <summary>
        /// Clears every per-enemy collection and timer. The cumulative counters read by
        /// DescribeEnemyHealth are left alone, so their totals carry over across resets.
        /// </summary>
        private void ResetEnemyHealthState() {
            enemyHealthSent.Clear(); enemyHealthSpawnBatch.Clear();
            enemyHealthDeltaBatch.Clear(); enemyHealthSnapshotBatch.Clear();
            enemyHealthMirrored.Clear(); enemyHealthSeqSeen.Clear();
            enemyHealthPending.Clear(); enemyHealthPendingScratch.Clear();
            enemyHealthScratchIds.Clear(); enemyHealthLogAt.Clear();
            enemyHealthLoggedOnce.Clear(); enemyHealthTimer = 0f;
            enemyHealthSnapshotTimer = 0f; enemyHealthPendingTimer = 0f;
        }
        /// <summary>
        /// Every field is a running counter except pend, which is the live size of the pending map.
        /// The defer group shows deferred, deferred-applied and deferred-expired counts separated
        /// by slashes.
        /// </summary>
        private string DescribeEnemyHealth() {
            return "ehealth[tx=" + enemyHealthSentRecords + ":spawn"
                + enemyHealthSpawnRecords + ":delta" + enemyHealthDeltaRecords
                + ":snap" + enemyHealthSnapshotRecords + ":rx"
                + enemyHealthReceived + ":app" + enemyHealthApplied + ":re"
                + enemyHealthReapplied + ":stale" + enemyHealthStale + ":miss"
                + enemyHealthMissing + ":fail" + enemyHealthFailed + ":pend"
                + enemyHealthPending.Count + ":defer" + enemyHealthDeferred
                + "/" + enemyHealthDeferredApplied + "/"
                + enemyHealthDeferredExpired + ":log"
                + enemyHealthLogLines + "]";
        }
        /// <summary>
        /// A change of session id or epoch drops all pending and applied event ids and resets the
        /// counter, so ids start again at 1. Every kill-progress path calls this first, which keeps
        /// ids from an earlier run from being matched against the new one.
        /// </summary>
        private void RefreshEnemyKillProgressRun() {
            WireSessionKey sessionRun = new WireSessionKey(wireSessionId, sessionEpoch);
            if (enemyKillProgressRun.Equals(sessionRun)) return;
            pendingEnemyKillProgress.Clear();
            appliedEnemyKillProgress.Clear();
            enemyKillProgressEvent = 0;
            enemyKillProgressRun = sessionRun;
        }
        /// <summary>
        /// After each call to GameStats.IncrementStat, inserts a load of argument 1 followed by a
        /// call to EnemyKillStatRecorded. The original instruction is yielded first, so labels on
        /// it stay where they are and the hook runs after the increment. Argument 1 of the patched
        /// method must be a TrackedStats value.
        /// </summary>
        public static IEnumerable<CodeInstruction> EnemyKillStatTranspiler(IEnumerable<CodeInstruction> original) {
            MethodInfo increment = AccessTools.Method(typeof(GameStats), "IncrementStat");
            MethodInfo recorded = AccessTools.Method(typeof(EtgMultiplayerPlugin), "EnemyKillStatRecorded");
            foreach (CodeInstruction instruction in original) {
                yield return instruction;
                if (!instruction.Calls(increment)) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_1);  // the tracked stat argument
                yield return new CodeInstruction(OpCodes.Call, recorded);
            }
        }
        /// <summary>
        /// Host only. The event id is pre-incremented, so the first event after a reset is 1, which
        /// passes the receiver's non-zero id check. Each eligible peer gets its own packet, because
        /// bytes 12-15 carry that peer's origin binding.
        /// </summary>
        public static void EnemyKillStatRecorded(TrackedStats stat) {
            EtgMultiplayerPlugin p = Instance;
            if (!sharedKillProgressStats.Contains(stat) || p == null || !p.sessionStarted || p.IsClient) return;
            p.RefreshEnemyKillProgressRun();
            uint id = ++p.enemyKillProgressEvent;
            Dictionary<PeerHandle, EnemyKillProgressRecipient> pending = new Dictionary<PeerHandle, EnemyKillProgressRecipient>();
            foreach (KeyValuePair<PeerHandle, Peer> item in p.peers) {
                Peer connection = item.Value;
                // A peer is skipped when it has no assigned slot, when its lastRx is 8 or more, or
                // when PeerSendable refuses it.
                if (connection.assignedSlot <= 0 || connection.lastRx >= 8f || !p.PeerSendable(item.Key)) continue;
                // Layout: bytes 0-3 magic, 4 type 231, 5-6 zero, 7 wire revision, 8-11 event id,
                // 12-15 recipient binding, 16-19 stat. BitConverter writes in machine byte order.
                byte[] packet = new byte[20];
                Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
                packet[4] = 231;
                packet[7] = WireRevision;
                Array.Copy(BitConverter.GetBytes(id), 0, packet, 8, 4);
                Array.Copy(BitConverter.GetBytes(connection.originBinding), 0, packet, 12, 4);
                Array.Copy(BitConverter.GetBytes((int)stat), 0, packet, 16, 4);
                pending.Add(item.Key, new EnemyKillProgressRecipient { binding = connection.originBinding, packet = packet, nextSend = Time.unscaledTime + 0.35f });
                p.SendWorldPacket(packet, item.Key);
            }
            // An event with no eligible peer is not tracked at all, so it is never retried.
            if (pending.Count > 0) p.pendingEnemyKillProgress.Add(id, pending);
        }
        private static bool EnemyKillProgressPacketValid(byte[] data) {
            return EnemyKillProgressPacketValidSlice(new PacketSlice(data));
        }
        /// <summary>
        /// Bytes 5 and 6 must be zero and the revision must match. An ack (type 232) must be
        /// exactly 12 bytes with a non-zero id. Any other type byte is held to the 20-byte layout:
        /// non-zero id, non-zero binding, and a stat from the shared set.
        /// </summary>
        private static bool EnemyKillProgressPacketValidSlice(PacketSlice data) {
            if (data[7] != WireRevision || data[5] != 0 || data[6] != 0) return false;
            if (data[4] == 232) return data.Length == 12 && data.ReadUInt32(8) != 0;
            return data.Length == 20 && data.ReadUInt32(8) != 0 && data.ReadUInt32(12) != 0 && sharedKillProgressStats.Contains((TrackedStats)data.ReadInt32(16));
        }
        /// <summary>
        /// Client receive. A packet addressed to another binding is dropped without an ack. A known
        /// id is not applied again, but it is still acknowledged, so the host's retries stop even
        /// when an earlier ack was lost.
        /// </summary>
        private void HandleEnemyKillProgress(byte[] packet) {
            RefreshEnemyKillProgressRun();
            if (BitConverter.ToUInt32(packet, 12) != localOriginBinding) return;
            uint id = BitConverter.ToUInt32(packet, 8);
            if (!appliedEnemyKillProgress.Contains(id)) {
                TrackedStats stat = (TrackedStats)BitConverter.ToInt32(packet, 16);
                GameStatsManager.Instance.RegisterStatChange(stat, 1f);
                if (GameStatsManager.Instance.m_flags.Contains(GungeonFlags.ENCOUNTERED_BEETLE_MERCHANT)) {  // Beetle Merchant's native descent-chance accrual
                    // The added chance grows with the stat, from 0.20 for ENEMIES_KILLED up to 1
                    // for ENEMIES_KILLED_ANTIARMOR; other stats add nothing.
                    switch (stat) {
                        case TrackedStats.ENEMIES_KILLED: GameStatsManager.Instance.AccumulatedBeetleMerchantChance += 0.20f; break;
                        case TrackedStats.ENEMIES_KILLED_ANTIKNIGHT: GameStatsManager.Instance.AccumulatedBeetleMerchantChance += 0.40f; break;
                        case TrackedStats.ENEMIES_KILLED_ANTILICH: GameStatsManager.Instance.AccumulatedBeetleMerchantChance += 0.60f; break;
                        case TrackedStats.ENEMIES_KILLED_ANTIMAZE: GameStatsManager.Instance.AccumulatedBeetleMerchantChance += 0.80f; break;
                        case TrackedStats.ENEMIES_KILLED_ANTIARMOR: GameStatsManager.Instance.AccumulatedBeetleMerchantChance += 1f; break;
                    }
                }
                if (stat == TrackedStats.TIMES_KILLED_BLOBULON) GameManager.Instance.PrimaryPlayer.MasteryTokensCollectedThisRun++;
                if (stat == TrackedStats.ENEMIES_KILLED_ANTIARMOR && GameManager.Instance.PrimaryPlayer.CharacterUsesRandomGuns) GameManager.Instance.platformInterface.AchievementUnlock(Achievement.HARDCODED_RELOAD, 0);
                // The id is recorded only after its effects are applied, so a repeated packet does
                // nothing except trigger a new ack.
                appliedEnemyKillProgress.Add(id);
            }
            // The ack is the first 12 bytes (magic, type, zero bytes, revision, event id) with the
            // type changed to 232.
            byte[] ack = new byte[12];
            Array.Copy(packet, 0, ack, 0, 12);
            ack[4] = 232;
            SendWorldPacket(ack, manualPeer);
        }
        /// <summary>
        /// Host side. A recipient is removed only when the ack's envelope binding and the peer's
        /// current binding both match the binding that was sent, so an ack from a reconnected peer
        /// with a new binding does not clear the old entry. The event is dropped once no recipients
        /// remain.
        /// </summary>
        private void HandleEnemyKillProgressAck(byte[] packet, Peer connection) {
            RefreshEnemyKillProgressRun();
            uint id = BitConverter.ToUInt32(packet, 8);
            Dictionary<PeerHandle, EnemyKillProgressRecipient> pending;
            EnemyKillProgressRecipient recipient;
            if (!pendingEnemyKillProgress.TryGetValue(id, out pending) || !pending.TryGetValue(connection.handle, out recipient) || recipient.binding != currentEnvelopeBinding || recipient.binding != connection.originBinding) return;
            pending.Remove(connection.handle);
            if (pending.Count == 0) pendingEnemyKillProgress.Remove(id);
        }
        /// <summary>
        /// Resends each unacknowledged packet every 0.35 seconds. Recipients that have left, or
        /// whose binding has changed, are gathered in a reused scratch list and removed after the
        /// loop, because a Dictionary cannot be changed while it is being enumerated. Emptied
        /// events are removed the same way.
        /// </summary>
        private void TickEnemyKillProgress() {
            RefreshEnemyKillProgressRun();
            finishedEnemyKillProgress.Clear();
            foreach (KeyValuePair<uint, Dictionary<PeerHandle, EnemyKillProgressRecipient>> progress in pendingEnemyKillProgress) {
                departedEnemyKillRecipients.Clear();
                foreach (KeyValuePair<PeerHandle, EnemyKillProgressRecipient> recipient in progress.Value) {
                    Peer connection;
                    if (!peers.TryGetValue(recipient.Key, out connection) || connection.originBinding != recipient.Value.binding) { departedEnemyKillRecipients.Add(recipient.Key); continue; }
                    if (Time.unscaledTime < recipient.Value.nextSend) continue;
                    SendWorldPacket(recipient.Value.packet, recipient.Key);
                    // This assignment compiles only because EnemyKillProgressRecipient is a
                    // reference type, so it updates the object stored in the dictionary.
                    recipient.Value.nextSend = Time.unscaledTime + 0.35f;
                }
                foreach (PeerHandle handle in departedEnemyKillRecipients) progress.Value.Remove(handle);
                if (progress.Value.Count == 0) finishedEnemyKillProgress.Add(progress.Key);
            }
            foreach (uint id in finishedEnemyKillProgress) pendingEnemyKillProgress.Remove(id);
        }
        /// <summary>
        /// All three instance methods are looked up first, public or not, and the method throws
        /// before patching if any is missing, so no partial set of hooks is installed.
        /// </summary>
        private void InstallEnemyLaserHooks(Harmony harmony) {
            BindingFlags native = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo aim = typeof(Gun).GetMethod("HandleAimRotation", native);
            MethodInfo updateVisual = typeof(LaserSightController).GetMethod("UpdateCountdown", native);
            MethodInfo hideVisual = typeof(LaserSightController).GetMethod("ResetCountdown", native);
            if (aim == null || updateVisual == null || hideVisual == null)
                throw new MissingMethodException("Enemy laser sight native observation hooks");
            harmony.Patch(aim, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyGunLaserPostfix"));
            HarmonyMethod visual = new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyLaserVisualPostfix");
            // One postfix serves both the countdown update and the reset, so both showing and
            // hiding lead back to ObserveEnemyLaserGun.
            harmony.Patch(updateVisual, postfix: visual);
            harmony.Patch(hideVisual, postfix: visual);
        }
        /// <summary>
        /// Runs after every Gun.HandleAimRotation; it does nothing unless this instance is hosting
        /// a started session and is not a client.
        /// </summary>
        public static void EnemyGunLaserPostfix(Gun __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting ||
                    !plugin.sessionStarted) return;
            plugin.ObserveEnemyLaserGun(__instance);
        }
        public static void EnemyLaserVisualPostfix(LaserSightController __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting ||
                    !plugin.sessionStarted || __instance == null) return;
            // GetComponentInParent searches the controller's own object and then its ancestors for
            // the Gun.
            plugin.ObserveEnemyLaserGun(__instance.GetComponentInParent<Gun>());
        }
        /// <summary>
        /// Remembers the id of an actor whose current gun has a laser sight, so
        /// ObserveEnemyLaserGun can find it without searching.
        /// </summary>
        private void RegisterEnemyLaserCandidate(int id, EnemyState state) {
            AIActor actor = state.actor;
            Gun gun = actor.aiShooter != null ? actor.aiShooter.CurrentGun : null;
            if (gun != null && gun.LaserSight != null)
                hostEnemyLaserCandidates[actor] = id;
        }
        /// <summary>
        /// Resolves an enemy id for the gun's owner in three steps: the registration when it
        /// belongs to the same actor, then the candidate map, then TryFindEnemyActor, whose result
        /// is cached. Companions are ignored.
        /// </summary>
        private void ObserveEnemyLaserGun(Gun gun) {
            if (gun == null) return;
            HostEnemyLaser registered; bool hasRegistration = hostEnemyLaserGuns.TryGetValue(gun, out registered);
            tk2dBaseSprite laser = gun.LaserSight;
            if (!hasRegistration && laser == null) return;
            AIActor actor = gun.CurrentOwner as AIActor;
            if (actor == null || actor.CompanionOwner != null) return;
            int id;
            if (hasRegistration && registered.actor == actor) id = registered.id;
            else if (!hostEnemyLaserCandidates.TryGetValue(actor, out id)) {
                if (!TryFindEnemyActor(actor, out id)) return;
                hostEnemyLaserCandidates[actor] = id;
            }
            // An unregistered gun goes on only when its laser is drawn. A registered gun goes on
            // even when hidden, so the hide transition reaches clients.
            if (!hasRegistration &&
                    (laser.renderer == null || !laser.renderer.enabled)) return;
            if (CanCreateEnemyDummies()) CaptureEnemyLaser(id, actor, gun);
        }
        /// <summary>
        /// Host capture. The id must be in range 0..TrapOwnerFamily and its enemy state must hold
        /// this actor on the current host floor.
        /// </summary>
        private void CaptureEnemyLaser(int id, AIActor actor, Gun gun) {
            EnemyState state;
            if (IsClient || !hosting || !sessionStarted || id < 0 ||
                    id > TrapOwnerFamily ||
                    !enemyStates.TryGetValue(id, out state) ||
                    state.actor != actor ||
                    state.floor != hostFloorCounter) return;
            HostEnemyLaser record;
            bool known = hostEnemyLasers.TryGetValue(id, out record);
            bool owned = actor != null && actor.CompanionOwner == null &&
                !actor.IsGone && actor.healthHaver != null &&
                !actor.healthHaver.IsDead;
            tk2dTiledSprite sprite = owned && gun != null
                ? gun.LaserSight as tk2dTiledSprite : null;
            bool visible = sprite != null &&
                sprite.Collection != null &&
                sprite.renderer != null && sprite.renderer.enabled &&
                sprite.gameObject.activeInHierarchy &&
                sprite.spriteId >= 0 &&
                sprite.spriteId <= TrapOwnerFamily;
            if (!known) {
                // A record is created only for a visible laser, and at most 512 records are kept.
                if (!visible || hostEnemyLasers.Count >= 512) return;
                record = new HostEnemyLaser { id = id, actor = actor };
                hostEnemyLasers.Add(id, record);
            }
            if (record.gun != gun) {
                // ReferenceEquals bypasses Unity's overloaded null check, so the key for a
                // destroyed gun is still removed from the map.
                if (!ReferenceEquals(record.gun, null)) hostEnemyLaserGuns.Remove(record.gun);
                record.gun = gun;
                if (gun != null) hostEnemyLaserGuns[gun] = record;
            }
            record.actor = actor;
            float now = Time.unscaledTime;
            if (visible) record.visibleAt = now;
            // Bit 0 visible, 1 green, 2 FlipX, 3 FlipY, 4 perpendicular; a hidden laser sends 0.
            // For example, a visible green laser with FlipY gives 1|2|8 = 11.
            byte flags = visible ? (byte)((1 | (gun.LaserSightIsGreen ? 2 : 0)
                | (sprite.FlipX ? 4 : 0) | (sprite.FlipY ? 8 : 0)
                | (sprite.IsPerpendicular ? 16 : 0))) : (byte)0;
            bool geometryChanged = record.last == null || record.last.Flags != flags ||
                (visible && (record.source != sprite ||
                    record.last.SpriteId != sprite.spriteId));
            // When nothing changed, a frame goes out only after 0.05 seconds, and hidden frames
            // stop 0.75 seconds after the laser was last visible. For example, an unchanged
            // visible laser last sent 0.03 seconds ago is skipped, and at 0.06 seconds it is sent.
            if (!geometryChanged && (now - record.sentAt < 0.05f ||
                    (!visible && now - record.visibleAt > 0.75f))) return;
            EnemyLaserWire.Frame frame = new EnemyLaserWire.Frame {
                EnemyId = (ushort)id,
                Flags = flags
            };
            if (visible) {
                // The position is an offset from the actor, so the client places it relative to
                // its own copy of that actor.
                Vector3 offset = sprite.transform.position - actor.transform.position;
                Vector3 scale = sprite.transform.lossyScale;
                frame.X = offset.x; frame.Y = offset.y; frame.Z = offset.z;
                frame.Angle = sprite.transform.eulerAngles.z;
                frame.Length = sprite.dimensions.x;
                frame.Width = sprite.dimensions.y;
                frame.Height = sprite.HeightOffGround;
                frame.ScaleX = scale.x; frame.ScaleY = scale.y;
                frame.Collection = BossChildrenWire.Key(
                    sprite.Collection.name);
                frame.SpriteId = unchecked((ushort)sprite.spriteId);
                Color32 color = sprite.color;
                frame.R = color.r; frame.G = color.g;
                frame.B = color.b; frame.A = color.a;
            }
            // Sequence 0 is skipped when the counter wraps.
            if (++enemyLaserSequence == 0) enemyLaserSequence++;
            frame.Sequence = enemyLaserSequence;
            byte[] packet = EnemyLaserWire.Encode(frame, WireRevision);
            // If encoding or broadcasting fails, record.last stays as it was, so the same change
            // counts as new and is tried again on the next call.
            if (packet == null || !BroadcastWorldPacket(packet)) return;
            // Logs only changes from hidden to visible, and at most 24 of them.
            if (visible && (record.last == null || (record.last.Flags & 1) == 0) &&
                    ++enemyLaserBegins <= 24)
                LogBoth("Enemy laser begin id=" + id + " guid=" + actor.EnemyGuid +
                    " green=" + gun.LaserSightIsGreen + " length=" +
                    frame.Length);
            record.last = frame;
            record.source = sprite;
            record.sentAt = now;
            enemyLaserSent++;
        }
        /// <summary>
        /// Client only. Parse failures and frames refused by the replay buffer, which is told
        /// whether the enemy id is tombstoned, all count as rejections.
        /// </summary>
        private void HandleEnemyLaser(byte[] packet) {
            if (!IsClient || !sessionStarted) return;
            EnemyLaserWire.Frame frame;
            if (!EnemyLaserWire.TryRead(packet, WireRevision, out frame) ||
                    !enemyLaserReplay.Accept(frame, Time.unscaledTime,
                        IsEnemyTombstoned(frame.EnemyId))) { enemyLaserRejected++; return; }
            enemyLaserReceived++;
        }
        /// <summary>
        /// Collections are keyed by BossChildrenWire.Key of their name. A key of 0, or a key
        /// already held by a collection with a different name, marks the whole template invalid;
        /// the same name simply replaces the entry.
        /// </summary>
        private static void AddEnemyLaserCollection(
                EnemyLaserTemplate template, tk2dSpriteCollectionData collection) {
            if (collection == null) return;
            uint key = BossChildrenWire.Key(collection.name);
            tk2dSpriteCollectionData existing;
            if (key == 0 || (template.collections.TryGetValue(key, out existing) &&
                    existing.name != collection.name)) { template.valid = false; return; }
            template.collections[key] = collection;
        }
        /// <summary>
        /// One template is cached per colour, including failed ones, so a missing prefab is looked
        /// up only once. Collections from the sprite and from every animation frame are added, so
        /// any collection key the host sends can be resolved.
        /// </summary>
        private EnemyLaserTemplate GetEnemyLaserTemplate(bool green) {
            EnemyLaserTemplate resource;
            if (enemyLaserTemplates.TryGetValue(green, out resource)) return resource;
            resource = new EnemyLaserTemplate();
            enemyLaserTemplates[green] = resource;
            string path = MimicBeamTemplatePath + (green ? "_Green" : "");
            GameObject prefab = BraveResources.Load(path, ".prefab") as GameObject;
            resource.sprite = prefab != null ? prefab.GetComponent<tk2dTiledSprite>() : null;
            if (resource.sprite == null) { resource.valid = false; return resource; }
            AddEnemyLaserCollection(resource, resource.sprite.Collection);
            tk2dSpriteAnimator animator = prefab.GetComponent<tk2dSpriteAnimator>();
            if (animator != null && animator.Library != null && animator.Library.clips != null)
                foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
                    if (clip != null && clip.frames != null)
                        foreach (tk2dSpriteAnimationFrame frame in clip.frames)
                            if (frame != null)
                                AddEnemyLaserCollection(resource, frame.spriteCollection);
            return resource;
        }
        private bool DrawEnemyLaser(EnemyLaserWire.Frame frame, AIActor actor) {
            bool green = (frame.Flags & 2) != 0;  // bit 1
            EnemyLaserTemplate template = GetEnemyLaserTemplate(green);
            tk2dSpriteCollectionData collection;
            // A template that is invalid, a collection key that is unknown, or a sprite id out of
            // range hides any existing view, and the first 8 such misses are logged.
            if (!template.valid || !template.collections.TryGetValue(
                    frame.Collection, out collection) || collection == null ||
                    collection.spriteDefinitions == null ||
                    frame.SpriteId >= collection.spriteDefinitions.Length ||
                    collection.spriteDefinitions[frame.SpriteId] == null) {
                if (++enemyLaserResourceMisses <= 8)
                    LogBoth("Enemy laser resource rejected id=" + frame.EnemyId +
                        " green=" + green + " collection=" + frame.Collection +
                        " sprite=" + frame.SpriteId);
                HideEnemyLaser(frame.EnemyId);
                return false;
            }
            EnemyLaserView view;
            // The view is rebuilt when it is missing, when its sprite was destroyed, or when the
            // colour changed, since each colour uses its own template.
            if (!enemyLaserViews.TryGetValue(frame.EnemyId, out view) || view.sprite == null ||
                    view.green != green) {
                DestroyEnemyLaserView(frame.EnemyId);
                GameObject host = new GameObject("EtgmEnemyLaser_" + frame.EnemyId);
                host.layer = template.sprite.gameObject.layer;
                tk2dTiledSprite sprite = host.AddComponent<tk2dTiledSprite>();
                // The renderer stays off until the end of the method, after every field has been
                // set.
                sprite.renderer.enabled = false;
                sprite.CreateBoxCollider = false;
                sprite.SetSprite(collection, frame.SpriteId);
                sprite.anchor = template.sprite.anchor;
                sprite.usesOverrideMaterial = template.sprite.usesOverrideMaterial;
                if (sprite.usesOverrideMaterial && template.sprite.renderer != null)
                    sprite.renderer.sharedMaterial = template.sprite.renderer.sharedMaterial;
                view = new EnemyLaserView { sprite = sprite, green = green };
                enemyLaserViews[frame.EnemyId] = view;
                enemyLaserCreated++;
            }
            tk2dTiledSprite mimic = view.sprite;
            if (mimic.Collection != collection ||
                    mimic.spriteId != frame.SpriteId) mimic.SetSprite(collection,
                        frame.SpriteId);
            mimic.transform.position = actor.transform.position + new Vector3(
                frame.X, frame.Y, frame.Z);
            mimic.transform.rotation = Quaternion.Euler(0, 0, frame.Angle);
            mimic.transform.localScale = new Vector3(frame.ScaleX, frame.ScaleY, 1f);
            mimic.dimensions = new Vector2(frame.Length, frame.Width);
            mimic.FlipX = (frame.Flags & 4) != 0;
            mimic.FlipY = (frame.Flags & 8) != 0;
            view.mesh.Apply(mimic, (frame.Flags & 16) != 0);
            mimic.HeightOffGround = frame.Height;
            mimic.color = new Color32(frame.R, frame.G, frame.B, frame.A);
            // Called after position and HeightOffGround are set, so the depth is computed from the
            // new values.
            mimic.UpdateZDepth();
            mimic.renderer.enabled = true;
            view.usedAt = Time.unscaledTime;
            return true;
        }
        /// <summary>
        /// Only turns the renderer off; the object is kept so DrawEnemyLaser can reuse it.
        /// </summary>
        private void HideEnemyLaser(int id) {
            EnemyLaserView view;
            if (enemyLaserViews.TryGetValue(id, out view) && view.sprite != null &&
                    view.sprite.renderer != null) view.sprite.renderer.enabled = false;
        }
        /// <summary>
        /// The renderer is turned off before Destroy because Unity destroys objects only at the end
        /// of the frame.
        /// </summary>
        private void DestroyEnemyLaserView(int id) {
            EnemyLaserView view;
            if (!enemyLaserViews.TryGetValue(id, out view)) return;
            if (view.sprite != null) {
                view.sprite.renderer.enabled = false;
                UnityEngine.Object.Destroy(view.sprite.gameObject);
            }
            enemyLaserViews.Remove(id);
        }
    }
}
