/*
 * Covers two areas: enemy visual-effect diagnostics (counters, trace toggles and text formatting)
 * and the exchange of each client's gameplay camera rectangle. A client builds a 44-byte viewport
 * packet on a 0.1-second timer, checks it with the same validator the host uses, and sends it. The
 * host checks slot, process identity and sequence before storing the viewport on the Peer. Stored
 * viewports that are still fresh and match the current epoch and floor then decide which enemies
 * are synced, and steer native enemy teleports toward a remote player's screen through Harmony
 * hooks. CollectEnemyScopeViewports must fill the shared enemyScopeViewports buffer before its
 * count is passed to ShouldSyncEnemy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using PathologicalGames;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        private void LogEnemyVfxSummary() {
            // Rate-limits the summary to one attempt every 10 seconds of unscaled time, so pausing
            // or slowing the game does not stall or flood it.
            if (Time.unscaledTime < enemyVfxSummaryAt) {
                return;
            }
            enemyVfxSummaryAt = Time.unscaledTime + 10f;
            // Clients and hosts track different counters, so the role picks which set goes into
            // the line. The pending count is read live from the queue, while the other values are
            // running totals.
            string text = IsClient
                ? "client rx=" + enemyVfxReceived
                    + " replayed=" + enemyVfxReplayed
                    + " queued=" + enemyVfxQueued
                    + " pending=" + enemyVfxPending.Count
                    + " unresolved=" + enemyVfxUnresolved
                    + " expired=" + enemyVfxExpired
                    + " gone=" + enemyVfxGone
                    + " failed=" + enemyVfxFailed
                    + " invalid=" + enemyVfxInvalid
                    + " killed=" + enemyVfxKilled
                    + " pendingOverflow=" + enemyVfxPendingOverflow
                    + " frameEvents=" + enemyVfxFrameEvents
                    + " suppressed=" + enemyVfxSuppressed
                    + " dyingNoted=" + enemyVfxDyingNoted
                    + " dyingReplays=" + enemyVfxDyingReplays
                : "host captured=" + enemyVfxCaptured
                    + " frame=" + enemyVfxCapturedFrame
                    + " dying=" + enemyVfxCapturedDying
                    + " sent=" + enemyVfxSent
                    + " batches=" + enemyVfxBatches
                    + " sendFailed=" + enemyVfxSendFailed
                    + " overflow=" + enemyVfxOverflow
                    + " skip(child=" + enemyVfxSkipChild
                    + " nested=" + enemyVfxSkipNested
                    + " excluded=" + enemyVfxSkipExcluded
                    + " noName=" + enemyVfxSkipNoName
                    + " unnetworked=" + enemyVfxSkipUnnetworked
                    + ") errors=" + enemyVfxCaptureErrors
                    + " frameEvents=" + enemyVfxFrameEvents;
            // Identical consecutive summaries are skipped, so an idle session logs its counters
            // once rather than every 10 seconds.
            if (text == enemyVfxLastSummary) {
                return;
            }
            enemyVfxLastSummary = text;
            LogBoth("[enemy-vfx] " + text);
        }
        private void EnemyVfxCaptureFailed(Exception e) {
            // Every failure is counted for the summary, but only the first three print a full
            // exception, which keeps a per-frame failure from filling the log.
            enemyVfxCaptureErrors++;
            if (enemyVfxCaptureErrors <= 3L) {
                LogBoth("[enemy-vfx] capture failed: " + e);
            }
        }
        private static bool EnemyVfxTraceAll() {
            // A negative mode means the environment has not been read yet. The lookup runs once
            // and its result is cached in the static field for every later call.
            if (enemyVfxTraceMode < 0) {
                string raw = null;
                try {
                    raw = Environment.GetEnvironmentVariable("ETGM_ENEMY_VFX_TRACE");
                } catch (Exception) {
                    raw = null;
                }
                // Only the exact value "1" turns tracing on. An unset variable, any other text, or
                // an exception while reading all leave it off.
                enemyVfxTraceMode = raw == "1" ? 1 : 0;
            }
            return enemyVfxTraceMode == 1;
        }
        private void EnemyVfxTrace(string line) {
            // The running line count lets the rest of the plugin see how much trace output has
            // been produced.
            enemyVfxTraceLines++;
            LogBoth("[enemy-vfx] " + line);
        }
        private static string EnemyVfxKindName(byte kind) {
            // Kinds 1 to 3 get readable names. Any other byte is printed with a "k" prefix, so
            // kind 7 becomes "k7" and the log line stays parseable.
            switch (kind) {
                case 1: return "play";
                case 2: return "stop";
                case 3: return "kill";
            }
            return "k" + kind;
        }
        // Names/suffixes follow wire text: keep the single-line grammar intact.
        private static string EnemyVfxToken(string value) {
            // Null and empty values both become "-", so every token in a trace line has at least
            // one character.
            if (value == null) {
                return "-";
            }
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++) {
                // Whitespace would split a token and '=' would look like a new key, so both are
                // replaced: "Fire Burst=2" becomes "Fire_Burst_2".
                if (char.IsWhiteSpace(chars[i]) || chars[i] == '=') {
                    chars[i] = '_';
                }
            }
            return chars.Length == 0 ? "-" : new string(chars);
        }
        private static string EnemyVfxNumber(float value) {
            // The invariant culture always uses '.' as the decimal separator, whatever the
            // machine's locale. The format keeps at most three decimals and drops trailing zeros,
            // so 1.23456 prints as "1.235" and 2f prints as "2".
            return value.ToString(
                "0.###",
                System.Globalization.CultureInfo.InvariantCulture);
        }
        private static string EnemyVfxVectorTrace(EnemyVfxWire.Record record) {
            // Each set bit in record.flags adds its own " key=x,y" pair, and a record with no
            // flags set yields an empty string.
            string text = "";
            if ((record.flags & 1) != 0) {
                text += " pos=" + EnemyVfxNumber(record.positionX)
                    + "," + EnemyVfxNumber(record.positionY);
            }
            // Bit 8 prints the same position fields as bit 1 but labels them as an offset, so the
            // flags decide how those fields are read.
            if ((record.flags & 8) != 0) {
                text += " off=" + EnemyVfxNumber(record.positionX)
                    + "," + EnemyVfxNumber(record.positionY);
            }
            if ((record.flags & 2) != 0) {
                text += " n=" + EnemyVfxNumber(record.normalX)
                    + "," + EnemyVfxNumber(record.normalY);
            }
            if ((record.flags & 4) != 0) {
                text += " v=" + EnemyVfxNumber(record.velocityX)
                    + "," + EnemyVfxNumber(record.velocityY);
            }
            return text;
        }
        // Replayed streams report live frames and their offset from the actor.
        private static string EnemyVfxPoolTrace(AIAnimator animator, string name) {
            // Only pools whose name matches exactly are counted. Pools with a null entry or a null
            // vfxPool are skipped entirely, and are not counted even as unanchored.
            int pools = 0;
            int anchored = 0;
            int live = 0;
            Vector3 newest = Vector3.zero;
            if (animator != null && animator.OtherVFX != null) {
                for (int p = 0; p < animator.OtherVFX.Count; p++) {
                    AIAnimator.NamedVFXPool pool = animator.OtherVFX[p];
                    if (pool == null || pool.name != name || pool.vfxPool == null) {
                        continue;
                    }
                    pools++;
                    if (pool.anchorTransform != null) {
                        anchored++;
                    }
                    if (pool.vfxPool.effects != null) {
                        // The delegate captures live and newest. After the loop, newest holds the
                        // position of the last active instance ForEach visited, not one chosen by
                        // age.
                        pool.vfxPool.ForEach(delegate(GameObject instance) {
                            if (instance == null || !instance.activeInHierarchy) {
                                return;
                            }
                            live++;
                            newest = instance.transform.position;
                        });
                    }
                }
            }
            string text = " pools=" + pools
                + " anchored=" + anchored
                + " live=" + live;
            // The relative offset is only reported when at least one instance is live, because
            // newest would otherwise still be the zero vector.
            if (live > 0 && animator != null) {
                Vector3 origin = animator.transform.position;
                text += " rel=" + EnemyVfxNumber(newest.x - origin.x)
                    + "," + EnemyVfxNumber(newest.y - origin.y);
            }
            return text;
        }
        public static long EnemyVfxCapturedCount {
            // These static accessors return zero when no plugin instance exists, so callers never
            // need a null check.
            get { return Instance != null ? Instance.enemyVfxCaptured : 0L; }
        }
        public static long EnemyVfxSentCount {
            get { return Instance != null ? Instance.enemyVfxSent : 0L; }
        }
        public static long EnemyVfxReceivedCount {
            get { return Instance != null ? Instance.enemyVfxReceived : 0L; }
        }
        public static long EnemyVfxReplayedCount {
            get { return Instance != null ? Instance.enemyVfxReplayed : 0L; }
        }
        public static long EnemyVfxSuppressedCount {
            get { return Instance != null ? Instance.enemyVfxSuppressed : 0L; }
        }
           private static byte[] BuildPlayerViewport(byte slot, Guid process, uint sequence,
                   Rect bounds) {
               // The array starts zeroed, so byte 6 stays 0 as the validator requires, without an
               // explicit write.
               byte[] packet = new byte[44];
               ProjectileWire.WriteUInt32(packet, 0, Magic);
               packet[4] = 123;
               packet[5] = slot;
               packet[7] = WireRevision;
               // Bytes 8 to 23 carry the sender's process GUID, which the host compares with the
               // identity it has on record for that peer.
               Array.Copy(process.ToByteArray(), 0, packet, 8, 16);
               ProjectileWire.WriteUInt32(packet, 24, sequence);
               ProjectileWire.WriteSingle(packet, 28, bounds.xMin);
               ProjectileWire.WriteSingle(packet, 32, bounds.yMin);
               ProjectileWire.WriteSingle(packet, 36, bounds.xMax);
               ProjectileWire.WriteSingle(packet, 40, bounds.yMax);
               return packet;
           }
           private static bool IsCompletePlayerViewport(byte[] packet) {
               return IsCompletePlayerViewportSlice(new PacketSlice(packet));
           }
           /// <summary>
           /// The PacketSlice overload lets a caller check a view of a larger buffer without
           /// copying it. The byte[] overload simply wraps the whole array.
           /// </summary>
           private static bool IsCompletePlayerViewportSlice(PacketSlice packet) {
               // Layout is 44 bytes: 0-3 magic, 4 type 123, 5 slot (1-3), 6 always zero, 7
               // WireRevision, 8-23 process GUID (not all zero), 24-27 sequence, 28-43
               // xMin, yMin, xMax, yMax.
               if (packet.Length != 44
                       || packet[5] == 0
                       || packet[5] > 3
                       || packet[6] != 0
                       || packet[7] != WireRevision
                       || packet.ReadUInt64(8) == 0
                           && packet.ReadUInt64(16) == 0) {
                   return false;
               }
               float minX = packet.ReadSingle(28);
               float minY = packet.ReadSingle(32);
               float maxX = packet.ReadSingle(36);
               float maxY = packet.ReadSingle(40);
               float width = maxX - minX;
               float height = maxY - minY;
               // Each corner must lie within a million units of the origin. The width and height
               // must each be between 1 and HandOffsetScale, so a camera collapsed to under one
               // unit, or an inverted rectangle with max below min, is refused.
               return Math.Abs(minX) <= 1e6f
                       && Math.Abs(minY) <= 1e6f
                       && Math.Abs(maxX) <= 1e6f
                       && Math.Abs(maxY) <= 1e6f
                       && width >= 1f && width <= HandOffsetScale
                       && height >= 1f && height <= HandOffsetScale;
           }

           private void TickPlayerViewport(float dt) {
               // The timer drops on every call, even when the gates below return early. Once all
               // the conditions hold again, the first send happens at once rather than after a
               // fresh delay.
               viewportSendTimer -= dt;
               GameManager manager = GameManager.Instance;
               // Only a client with an assigned slot, inside a started session, outside the foyer
               // and with a live main camera reports its viewport.
               if (viewportSendTimer > 0f || !IsClient || mySlot <= 0
                       || !sessionStarted || manager == null || manager.IsFoyer
                       || Camera.main == null || manager.MainCameraController == null) {
                   return;
               }
               // Resetting to 0.1 seconds caps sends at about ten per second.
               viewportSendTimer = 0.1f;
               // The Gameplay viewport corners (0,0) and (1,1) are mapped to world space, giving
               // the lower-left and upper-right of what this client can see.
               Vector2 lower = BraveUtility.ViewportToWorldpoint(Vector2.zero, ViewportType.Gameplay);
               Vector2 upper = BraveUtility.ViewportToWorldpoint(Vector2.one, ViewportType.Gameplay);
               // The sequence is pre-incremented, so the first packet carries 1. The host uses the
               // number to drop stale or repeated packets.
               byte[] packet = BuildPlayerViewport(mySlot, connectionProcessId,
                       ++localViewportSequence, Rect.MinMaxRect(lower.x, lower.y, upper.x, upper.y));
               // The client runs its own packet through the host's validator, so a degenerate
               // camera rectangle is never sent.
               if (IsCompletePlayerViewport(packet)) {
                   SendWorldPacket(packet, manualPeer);
               }
           }

           private void HandlePlayerViewport(byte[] packet, Peer peer) {
               // The checks run from cheapest to most specific: shape, then recovery state, then
               // slot, then process identity, each logging its own reason.
               if (!IsCompletePlayerViewport(packet)) {
                   ViewportRejected("malformed", peer, packet);
                   return;
               }
               // A peer still mid-recovery or waiting on host resume is ignored, so a viewport
               // from its previous state cannot take effect early.
               if (peer.recoveryRequired || peer.hostResumeRequired) {
                   ViewportRejected(peer.recoveryRequired
                           ? "recovery-pending" : "host-resume-pending", peer, packet);
                   return;
               }
               // The slot in the packet must equal the slot the host assigned to this connection,
               // so a peer cannot report a viewport for another player.
               if (packet[5] != peer.assignedSlot) {
                   ViewportRejected("slot packet=" + packet[5]
                           + " peer=" + peer.assignedSlot, peer, packet);
                   return;
               }
               if (ReadParticipantId(packet, 8) != peer.processIdentity) {
                   ViewportRejected("process-identity mismatch", peer, packet);
                   return;
               }
               uint sequence = BitConverter.ToUInt32(packet, 24);
               PlayerViewport current = peer.viewport;
               // The signed difference is wrap-safe: if current is 0xFFFFFFFF and the new sequence
               // is 1, the difference is 2 and the packet is accepted. An equal or older sequence
               // gives zero or a negative value and is dropped, but only while the stored viewport
               // belongs to the same process, epoch and floor.
               if (current.Matches(peer.processIdentity, sessionEpoch, hostFloorCounter)
                       && (int)(sequence - current.sequence) <= 0) {
                   return;
               }
               // The viewport is stamped with the host's current epoch and floor, so Matches will
               // refuse it after a floor change or a new session until a fresh packet arrives.
               peer.viewport = new PlayerViewport {
                   bounds = Rect.MinMaxRect(
                           BitConverter.ToSingle(packet, 28),
                           BitConverter.ToSingle(packet, 32),
                           BitConverter.ToSingle(packet, 36),
                           BitConverter.ToSingle(packet, 40)),
                   sequence = sequence,
                   process = peer.processIdentity,
                   epoch = sessionEpoch,
                   floor = hostFloorCounter,
                   receivedAt = Time.unscaledTime
               };
               playerViewportAccepted++;
           }

           private void ViewportRejected(string reason, Peer peer, byte[] packet) {
               // Each reason has its own 5-second log throttle. Slot mismatches build the slot
               // numbers into the reason, so each distinct pair is throttled separately.
               string key = "viewport:" + reason;
               float previous;
               if (viewportRejectLogAt.TryGetValue(key, out previous)
                       && Time.unscaledTime - previous < 5f) {
                   return;
               }
               viewportRejectLogAt[key] = Time.unscaledTime;
               LogBoth("Player viewport rejected (" + reason + "): slot="
                       + (packet != null && packet.Length > 5
                           ? (int)packet[5]
                           : (int)255)
                       + " peerSlot=" + (peer != null ? peer.assignedSlot : -1)
                       + " peerProcess=" + (peer != null ? peer.processIdentity.ToString() : "-"));
           }

           private void ViewportGateRejected(string stage, string detail) {
               // Works like ViewportRejected but keeps a separate timestamp table keyed by stage,
               // so the two kinds of message never suppress each other.
               string key = "viewport-gate:" + stage;
               float previous;
               if (viewportGateLogAt.TryGetValue(key, out previous)
                       && Time.unscaledTime - previous < 5f) {
                   return;
               }
               viewportGateLogAt[key] = Time.unscaledTime;
               LogBoth("Player viewport dropped at " + stage + " (" + detail + ")");
           }

           // A remote player's reported screen, while it remains fresh.
           private bool TryRemoteViewport(SpeculativeRigidbody target, out Rect bounds) {
               bounds = default(Rect);
               if (target == null) {
                   return false;
               }
               // remoteTargetBodies maps slot numbers to bodies. The entry whose body is the
               // target gives the slot, and the owning peer is then found by that slot.
               foreach (KeyValuePair<int, SpeculativeRigidbody> body in remoteTargetBodies) {
                   if (body.Value != target) {
                       continue;
                   }
                   foreach (Peer candidate in peers.Values) {
                       // The peer must have lastRx under 8 and must not be in recovery or awaiting
                       // host resume.
                       if (candidate.assignedSlot != body.Key
                               || candidate.lastRx >= 8f
                               || candidate.recoveryRequired || candidate.hostResumeRequired) {
                           continue;
                       }
                       PlayerViewport viewport = candidate.viewport;
                       // The stored viewport must belong to this peer's process, epoch and floor,
                       // and must have arrived within the last 1.5 seconds.
                       if (!viewport.Matches(candidate.processIdentity, sessionEpoch, hostFloorCounter)
                               || Time.unscaledTime - viewport.receivedAt
                                   > 1.5f) {
                           continue;
                       }
                       // The rectangle is widened by 2 units on every side for the containment
                       // test only; the caller receives the unwidened bounds. A target at x = 11
                       // beside a screen edge at x = 10 still counts.
                       Rect expanded = viewport.bounds;
                       expanded.xMin -= 2f;
                       expanded.yMin -= 2f;
                       expanded.xMax += 2f;
                       expanded.yMax += 2f;
                       if (expanded.Contains(target.UnitCenter)) {
                           bounds = viewport.bounds;
                           return true;
                       }
                   }
               }
               return false;
           }

           private bool ShouldSyncEnemy(EnemyState state, int viewportCount) {
               // Before the session starts, every enemy is synced without scoping.
               if (!sessionStarted) {
                   return true;
               }
               // Once the session has started, states from another floor are never sent, whatever
               // their position.
               if (state == null || state.floor != hostFloorCounter) {
                   return false;
               }
               return PublishedEnemyScope(state.actor, viewportCount);
           }
           private bool PublishedEnemyScope(AIActor actor, int viewportCount) {
               GameManager manager = GameManager.Instance;
               // Transient covers loading and dungeon generation, while stable means dungeon data
               // exists for room lookups. Both are passed on separately to ShouldSend.
               bool transient = manager == null || manager.IsLoadingLevel
                       || Dungeon.IsGenerating;
               bool stable = manager != null && manager.Dungeon != null && manager.Dungeon.data != null;
               float ex = 0f;
               float ey = 0f;
               bool positioned = false;
               if (actor != null && actor.gameObject != null) {
                   // The rigidbody center is preferred and the transform is the fallback. An
                   // exception while reading them leaves the enemy marked unpositioned rather than
                   // aborting the sync pass.
                   try {
                       SpeculativeRigidbody body = actor.specRigidbody;
                       Vector2 source = body != null ? body.UnitCenter : (Vector2)actor.transform.position;
                       ex = source.x;
                       ey = source.y;
                       positioned = true;
                   }
                   catch (Exception) {
                   }
               }
               bool resolved = false;
               bool awake = false;
               bool visible = false;
               // Room lookup is attempted only when dungeon data exists and a position was read.
               // Otherwise resolved, awake and visible all stay false.
               if (stable && positioned) {
                   ResolveScopeRoom(ex, ey, out resolved, out awake, out visible);
               }
               // Only the first viewportCount entries of the shared buffer are checked, so this
               // depends on CollectEnemyScopeViewports having filled it for the current pass.
               bool inViewport = positioned
                       && EnemyScopeConvergence.AnyViewportContains(
                           enemyScopeViewports, viewportCount, ex, ey);
               return EnemyScopeConvergence.ShouldSend(transient, enemyScopeRosterObserved,
                       positioned, inViewport, resolved, awake, visible);
           }
           private void ResolveScopeRoom(float x, float y, out bool resolved, out bool awake, out bool visible) {
               resolved = false;
               awake = false;
               visible = false;
               GameManager manager = GameManager.Instance;
               if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) {
                   return;
               }
               try {
                   // The world position is converted to a cell. Cells that are out of bounds or
                   // invalid leave the enemy unresolved instead of reaching the room lookup.
                   IntVector2 intVector = Vector2Extensions.ToIntVector2(new Vector2(x, y));
                   if (!manager.Dungeon.data.CheckInBoundsAndValid(intVector)) {
                       return;
                   }
                   RoomHandler roomHandler = manager.Dungeon.data.GetAbsoluteRoomFromPosition(intVector);
                   if (roomHandler == null) {
                       return;
                   }
                   resolved = true;
                   // Awake reflects whether the room is in awakeNetworkRooms. Visible reflects
                   // whether the room's visibility is CURRENT.
                   awake = awakeNetworkRooms.Contains(roomHandler);
                   visible = roomHandler.visibility
                       == RoomHandler.VisibilityStatus.CURRENT;
               }
               catch (Exception) {
               }
           }
           private int CollectEnemyScopeViewports() {
               // Refills the reusable enemyScopeViewports array from index 0 and returns how many
               // entries are valid. Entries past the count are stale leftovers from earlier
               // passes.
               int count = 0;
               foreach (KeyValuePair<PeerHandle, Peer> candidate in peers) {
                   Peer peer = candidate.Value;
                   // Remote viewports pass the same freshness filters as TryRemoteViewport, except
                   // that there is no containment test here.
                   if (peer == null || peer.lastRx >= 8f
                           || peer.recoveryRequired || peer.hostResumeRequired) {
                       continue;
                   }
                   PlayerViewport viewport = peer.viewport;
                   if (!viewport.Matches(peer.processIdentity, sessionEpoch, hostFloorCounter)
                           || Time.unscaledTime - viewport.receivedAt
                               > 1.5f) {
                       continue;
                   }
                   // The fixed buffer caps the total. Peers beyond capacity are skipped, and the
                   // host's own view is added only if a slot remains.
                   if (count >= enemyScopeViewports.Length) {
                       break;
                   }
                   Rect bounds = viewport.bounds;
                   enemyScopeViewports[count++] = new ScopeRect(
                           bounds.xMin, bounds.yMin, bounds.xMax, bounds.yMax);
               }
               Rect local;
               if (count < enemyScopeViewports.Length && LocalGameplayViewport(out local)) {
                   enemyScopeViewports[count++] = new ScopeRect(
                           local.xMin, local.yMin, local.xMax, local.yMax);
               }
               return count;
           }
           private bool LocalGameplayViewport(out Rect bounds) {
               // The camera rectangle is read at most once per frame and the cached result is
               // reused by later calls in the same frame, including its failure flag.
               if (localViewportFrame != Time.frameCount) {
                   localViewportFrame = Time.frameCount;
                   localViewportValid = ReadLocalGameplayViewport(out localViewportBounds);
               }
               bounds = localViewportBounds;
               return localViewportValid;
           }
           private bool ReadLocalGameplayViewport(out Rect bounds) {
               bounds = new Rect();
               try {
                   GameManager manager = GameManager.Instance;
                   // Without a primary player, a camera controller or a main camera, there is no
                   // local view, and the host contributes only remote viewports.
                   if (manager == null || manager.IsFoyer || manager.PrimaryPlayer == null
                           || manager.MainCameraController == null || Camera.main == null) {
                       return false;
                   }
                   Vector2 min = BraveUtility.ViewportToWorldpoint(
                           Vector2.zero, ViewportType.Gameplay);
                   Vector2 max = BraveUtility.ViewportToWorldpoint(
                           Vector2.one, ViewportType.Gameplay);
                   bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                   // A rectangle under one unit wide or tall counts as no viewport, matching the
                   // minimum size the packet validator requires.
                   return bounds.width >= 1f && bounds.height >= 1f;
               } catch (Exception) {
                   return false;
               }
           }

           private bool EnemyReplicaParked(EnemyState state, Rect local, bool hasViewport) {
               // Parking applies only to client-side replicas. The host's own enemies never park.
               if (!IsClient || state == null) {
                   return false;
               }
               // An enemy whose pose was updated within the last 1.2 seconds is still being driven
               // by the host and is never parked.
               if (Time.unscaledTime - state.lastPoseAt <= 1.2f) {
                   return false;
               }
               AIActor actor = state.actor;
               if (actor == null || actor.gameObject == null) {
                   return false;
               }
               GameManager manager = GameManager.Instance;
               if (manager == null || manager.PrimaryPlayer == null) {
                   return false;
               }
               Vector2 position;
               try {
                   position = actor.specRigidbody != null
                       ? (Vector2)actor.specRigidbody.UnitCenter
                       : (Vector2)actor.transform.position;
               } catch (Exception) {
                   return false;
               }
               // When the local view is known, any replica outside it is parked.
               if (hasViewport) {
                   // A two-unit margin absorbs packet-to-packet repair lag.
                   var viewport = new ScopeRect(
                           local.xMin, local.yMin, local.xMax, local.yMax);
                   return !viewport.Contains(position.x, position.y, 2f);
               }
               Vector2 anchor;
               try {
                   anchor = manager.PrimaryPlayer.specRigidbody != null
                       ? (Vector2)manager.PrimaryPlayer.specRigidbody.UnitCenter
                       : (Vector2)manager.PrimaryPlayer.transform.position;
               } catch (Exception) {
                   return false;
               }
               // Without a view, the distance to the local player decides instead: a squared
               // distance above 676 (26 units) parks the replica, so an offset of (20, 20), which
               // squares to 800, is parked.
               return (position - anchor).sqrMagnitude > 26f * 26f;
           }
           private void InstallEnemyViewportHooks(Harmony harmony) {
               // GetMethod with only a name finds public members alone, so each hook below must
               // stay public and static to be found.
               Type owner = typeof(EtgMultiplayerPlugin);
               // Every teleport family shares the same source patch.
               foreach (Type live in new[] {
                       typeof(TeleportBehavior),
                       typeof(SpectreTeleportBehavior),
                       typeof(ShelletonRespawnController),
                       typeof(SummonEnemyBehavior),
               }) {
                   // Shelleton respawns hook Reposition, summons hook PrepareSpawn, and the other
                   // teleport behaviours hook DoTeleport. Each gets the same prefix and finalizer
                   // pair.
                   harmony.Patch(AccessTools.Method(live,
                           live == typeof(ShelletonRespawnController) ? "Reposition"
                               : live == typeof(SummonEnemyBehavior) ? "PrepareSpawn"
                                   : "DoTeleport"),
                       prefix: new HarmonyMethod(owner.GetMethod("EnemyViewportPrefix")),
                       finalizer: new HarmonyMethod(owner.GetMethod("EnemyViewportFinalizer")));
               }
               // Keybullet fleeing gets the same prefix and finalizer on both Update and Flee, so
               // a flee started from either path sees the viewport scope.
               foreach (string methodName in new[] { "Update", "Flee" }) {
                   harmony.Patch(AccessTools.Method(typeof(KeybulletFleeBehavior),
                               methodName),
                           prefix: new HarmonyMethod(owner.GetMethod("EnemyViewportPrefix")),
                           finalizer: new HarmonyMethod(owner.GetMethod("EnemyViewportFinalizer")));
               }
               harmony.Patch(AccessTools.Method(typeof(KeybulletFleeBehavior), "GetFleePoint"),
                   transpiler: new HarmonyMethod(owner.GetMethod("EnemyTeleportBodyTranspiler")));
               harmony.Patch(AccessTools.Method(typeof(BraveUtility),
                       "ViewportToWorldpoint"),
                   prefix: new HarmonyMethod(owner.GetMethod("EnemyViewportQueryPrefix")));
               // The four-parameter overload of GetRandomAvailableCell is picked by its exact
               // parameter types, because the name alone would be ambiguous.
               harmony.Patch(AccessTools.Method(typeof(RoomHandler), "GetRandomAvailableCell",
                       new[] { typeof(IntVector2?), typeof(CellTypes?), typeof(bool), typeof(Pathfinding.CellValidator) }),
                   prefix: new HarmonyMethod(owner.GetMethod("EnemyTeleportRoomPrefix")));
               harmony.Patch(AccessTools.Method(typeof(TeleportBehavior), "IsReady"),
                   prefix: new HarmonyMethod(owner.GetMethod("RemoteTeleportReadyPrefix")));
               harmony.Patch(AccessTools.Method(typeof(ShelletonRespawnController), "Reposition"),
                   transpiler: new HarmonyMethod(owner.GetMethod("EnemyTeleportBodyTranspiler")));
               LogBoth("Remote gameplay viewport and scoped native enemy teleport hooks installed.");
           }
           public static void EnemyViewportPrefix(object __instance, ref object __state) {
               // The previous scope is stashed in Harmony's __state and the field is cleared, so a
               // nested patched call starts clean and the paired finalizer receives the earlier
               // value.
               __state = enemyViewportScope;
               enemyViewportScope = null;
               EtgMultiplayerPlugin plugin = Instance;
               // Scoping runs only on the host, once the game manager exists and local vitals are
               // ready. Otherwise the cleared scope stays null.
               if (plugin == null || plugin.IsClient || !GameManager.HasInstance
                       || !plugin.LocalVitalsReady()) {
                   return;
               }
               ShelletonRespawnController respawn =
                   __instance as ShelletonRespawnController;
               // Shelleton controllers expose aiActor directly. Every other patched behaviour has
               // its actor read through the NativeBehaviorActor reflection accessor.
               AIActor actor = respawn != null
                   ? respawn.aiActor
                   : (AIActor)NativeBehaviorActor.GetValue(__instance);
               if (actor == null) {
                   return;
               }
               // The actor's network target is refreshed first, so TargetRigidbody below reflects
               // the current remote target.
               plugin.UpdateNetworkEnemyTarget(actor);
               SpeculativeRigidbody target = actor.TargetRigidbody;
               TeleportBehavior teleportBehavior = __instance as TeleportBehavior;
               Rect bounds;
               bool hasViewport = plugin.TryRemoteViewport(target, out bounds);
               RoomHandler room = null;
               RoomHandler restrictedRoom = actor.ParentRoom;
               // Only cross-room teleports can leave the actor's room. Their allowed room defaults
               // to the best active player's room, and is replaced by the room under the remote
               // target when that target is on a reported screen.
               if (teleportBehavior != null
                       && teleportBehavior.AllowCrossRoomTeleportation) {
                   restrictedRoom = GameManager.Instance.BestActivePlayer.CurrentRoom;
                   if (hasViewport) {
                       room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
                           Vector2Extensions.ToIntVector2(target.UnitCenter));
                       if (room != null) {
                           restrictedRoom = room;
                       }
                   }
               }
               // Extra targets are gathered only for TeleportBehavior. Other hooked behaviours
               // rely on the viewport alone.
               List<SpeculativeRigidbody> additionalRemoteTargets = teleportBehavior == null
                   ? null
                   : plugin.RemoteTeleportAdditionalPlayers(actor, target, restrictedRoom);
               // With no viewport and no extra targets, nothing is published, and the native
               // behaviour runs unmodified.
               if (!hasViewport && additionalRemoteTargets == null) {
                   return;
               }
               enemyViewportScope = new EnemyViewportScope {
                   bounds = bounds,
                   target = target,
                   destination = room,
                   hasViewport = hasViewport,
                   teleportActor = additionalRemoteTargets == null ? null : actor,
                   additionalTargets = additionalRemoteTargets,
                   minimumDistanceSquared = teleportBehavior == null
                       || teleportBehavior.MinDistanceFromPlayer <= 0f
                           ? 0f
                           : teleportBehavior.MinDistanceFromPlayer
                               * teleportBehavior.MinDistanceFromPlayer,
                   maximumDistanceSquared = teleportBehavior == null
                       || teleportBehavior.MaxDistanceFromPlayer <= 0f
                           ? 0f
                           : teleportBehavior.MaxDistanceFromPlayer
                               * teleportBehavior.MaxDistanceFromPlayer,
               };
               // The counter tracks only scopes driven by a remote viewport, not scopes published
               // for extra targets alone.
               if (hasViewport) {
                   plugin.remoteEnemyViewportScopes++;
               }
           }
           private List<SpeculativeRigidbody> RemoteTeleportAdditionalPlayers(AIActor actor,
                   SpeculativeRigidbody target, RoomHandler room) {
               if (actor == null || target == null || room == null) {
                   return null;
               }
               // In two-player co-op, the other local player of the native target is excluded,
               // since the native teleport logic already handles that player.
               PlayerController nativeTarget = actor.PlayerTarget as PlayerController;
               PlayerController secondary = GameManager.Instance.CurrentGameType
                   == GameManager.GameType.COOP_2_PLAYER && nativeTarget != null
                   ? GameManager.Instance.GetOtherPlayer(nativeTarget) : null;
               List<SpeculativeRigidbody> targets = null;
               foreach (PlayerController player in GameManager.Instance.AllPlayers) {
                   // Local players count only if they are alive, not ghosts, in the given room,
                   // have a rigidbody, and are not the main target.
                   if (player == null || player.IsGhost
                           || player.healthHaver == null || !player.healthHaver.IsAlive
                           || player.CurrentRoom != room || player.specRigidbody == null
                           || player.specRigidbody == target || player == secondary) {
                       continue;
                   }
                   if (targets == null) {
                       targets = new List<SpeculativeRigidbody>();
                   }
                   targets.Add(player.specRigidbody);
               }
               foreach (KeyValuePair<int, SpeculativeRigidbody> body in remoteTargetBodies) {
                   // Remote bodies count only if their slot maps to a known peer whose resolved
                   // room is the given room, and the body is not the main target.
                   if (body.Value == null || body.Value == target
                           || !remotePlayers.TryGetValue(body.Key, out Peer peer)
                           || ResolveRemoteRoom(peer) != room) {
                       continue;
                   }
                   if (targets == null) {
                       targets = new List<SpeculativeRigidbody>();
                   }
                   targets.Add(body.Value);
               }
               // The list is created lazily and stays null when nobody qualifies. The prefix
               // relies on null to mean there are no extra targets.
               return targets;
           }
    }
}
