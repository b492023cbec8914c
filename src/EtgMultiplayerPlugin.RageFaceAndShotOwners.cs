/*
 * Mirrors the local player's rage-face overhead sprite to other players and decides which remote
 * owner, if any, may claim incoming teammate shot packets. Harmony postfixes register the primary
 * player's rage-face animator as a source, and each animator update samples it. Changes in flags
 * or clip go out as queued, retried events. Other samples go out once, at most every 0.05 s.
 * Receivers order frames by sequence, keep one view per sender slot and instance, and draw it over
 * that sender's ghost each tick. Shot owner leases capture session, epoch, floor, binding and
 * slot, so any change of that context makes shot state from a stale owner invalid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using UnityEngine;
using Dungeonator;
using HutongGames.PlayMaker;
using HarmonyLib;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {

        /// <summary>
        /// Postfix on RagePassiveItem that starts tracking the rage face. It acts only when a
        /// session is running, no level is loading, the item id is 353 and the owner is the primary
        /// player with a root object. Each animator is registered at most once. The
        /// PlayerRageFacePoolReference component is reused if present, and its Source links the
        /// root object back to the tracking record.
        /// </summary>
        public static void PlayerRageFaceDamagePostfix(RagePassiveItem __instance) {
            EtgMultiplayerPlugin self = Instance;
            if (self == null || !self.sessionStarted || GameManager.Instance.IsLoadingLevel ||
                __instance.PickupObjectId != 353) return;
            PlayerController owner = (PlayerController)rageFaceOwnerField.GetValue(__instance);
            GameObject root = (GameObject)rageFaceRootField.GetValue(__instance);
            if (owner != GameManager.Instance.PrimaryPlayer || root == null) return;
            tk2dSpriteAnimator animator = root.GetComponent<tk2dSpriteAnimator>();
            if (self.rageFaceSources.ContainsKey(animator)) return;
            PlayerRageFacePoolReference reference = root.GetComponent<PlayerRageFacePoolReference>();
            if (reference == null) reference = root.AddComponent<PlayerRageFacePoolReference>();
            // Instance comes from a counter that only grows, so each activation gets a distinct
            // id. Receivers combine it with the slot to key their views.
            RageFaceSource source = new RageFaceSource {
                Plugin = self, Owner = owner, Animator = animator, Reference = reference,
                Instance = ++self.rageFaceInstance
            };
            reference.Source = source;
            self.rageFaceSources.Add(animator, source);
        }

        /// <summary>
        /// Runs after every tk2dSpriteAnimator update in the game, so the dictionary lookup limits
        /// sampling to registered rage-face animators.
        /// </summary>
        public static void PlayerRageFaceAnimatorPostfix(tk2dSpriteAnimator __instance) {
            EtgMultiplayerPlugin self = Instance;
            RageFaceSource source;
            if (self != null && self.rageFaceSources.TryGetValue(__instance, out source))
                self.SamplePlayerRageFace(source);
        }

        /// <summary>
        /// A frame is observable on the first send or when its flags or clip changed; otherwise it
        /// is throttled to one every 0.05 s. End frames are always observable: either the source
        /// was never sent, or the stored flags still have bit 1 set while the end frame has it
        /// clear.
        /// </summary>
        internal void SamplePlayerRageFace(RageFaceSource source) {
            if (!sessionStarted || !LocalVitalsReady()) return;
            PlayerRageFaceWire.Frame frame = CapturePlayerRageFace(source);
            bool observable = !source.Sent || frame.Flags != source.Flags || frame.Clip != source.Clip;
            if (!observable && Time.unscaledTime < source.NextSample) return;
            // A client stamps its own slot; the host always uses slot 0. Every sent frame takes a
            // new sequence, whatever its type.
            frame.Slot = IsClient ? mySlot : (byte)0;
            frame.Sequence = ++rageFaceSequence;
            frame.SourceTick = unchecked((uint)Environment.TickCount);
            byte[] packet = PlayerRageFaceWire.Encode(frame, WireRevision, observable);
            // Observable frames go through the retried queue. Plain samples are sent once, to the
            // host from a client or to every peer from the host.
            if (observable) QueuePlayerRageFaceEvent(packet, null);
            else if (IsClient) SendWorldPacket(packet, manualPeer);
            else BroadcastWorldPacket(packet);
            source.Sent = true;
            source.Flags = frame.Flags;
            source.Clip = frame.Clip;
            source.NextSample = Time.unscaledTime + 0.05f;
            // Bit 1 clear means the source ended or lost its animator or owner. The end frame has
            // just been sent, so tracking stops here.
            if ((frame.Flags & 1) == 0) rageFaceSources.Remove(source.Animator);
        }

        /// <summary>
        /// Builds a retried send and its target list. The source slot is read from header byte 5 so
        /// that clearing a slot can drop its sends. With an origin, the host is relaying a client's
        /// event: the packet is wrapped with the host floor counter and the origin's binding and
        /// aimed at every other peer with a slot. A client's own event targets only the host. The
        /// host's own event targets every peer with a slot.
        /// </summary>
        private void QueuePlayerRageFaceEvent(byte[] packet, Peer origin) {
            RageFacePendingSend send = new RageFacePendingSend { Packet = packet, SourceSlot = packet[5] };
            if (origin != null) {
                send.Packet = WrapPoseForOrigin(packet, (ushort)hostFloorCounter, origin.originBinding);
                send.Wrapped = true;
                foreach (Peer peer in peers.Values) {
                    if (peer != origin && peer.assignedSlot > 0)
                        send.Targets.Add(new RageFaceSendTarget {
                            Peer = peer, Slot = peer.assignedSlot, Binding = peer.originBinding,
                            Handle = peer.handle
                        });
                }
            } else if (IsClient) {
                send.Targets.Add(new RageFaceSendTarget { Handle = manualPeer });
            } else {
                foreach (Peer peer in peers.Values)
                    if (peer.assignedSlot > 0)
                        send.Targets.Add(new RageFaceSendTarget {
                            Peer = peer, Slot = peer.assignedSlot, Binding = peer.originBinding,
                            Handle = peer.handle
                        });
            }
            // A send with no targets, for example a host with no slotted peers, is dropped instead
            // of queued.
            if (send.Targets.Count > 0) rageFaceSends.Add(send);
        }

        /// <summary>
        /// Sends are processed in queue order. Any peer with an unaccepted earlier send is added to
        /// the blocked set and skipped for later sends this tick, so events reach each peer in the
        /// order they were queued.
        /// </summary>
        private void TickPlayerRageFaceSends() {
            rageFaceBlockedPeers.Clear();
            for (int sendIndex = 0; sendIndex < rageFaceSends.Count;) {
                RageFacePendingSend pending = rageFaceSends[sendIndex];
                // A send still in its retry delay does nothing this tick, but its pending targets
                // block later sends to the same peers.
                if (Time.unscaledTime < pending.NextAttempt) {
                    foreach (RageFaceSendTarget target in pending.Targets)
                        if (!target.Accepted && !rageFaceBlockedPeers.Contains(target.Handle))
                            rageFaceBlockedPeers.Add(target.Handle);
                    sendIndex++;
                    continue;
                }
                bool complete = true;
                foreach (RageFaceSendTarget target in pending.Targets) {
                    if (target.Accepted) continue;
                    if (rageFaceBlockedPeers.Contains(target.Handle)) { complete = false; continue; }
                    Peer current;
                    // Client targets have no Peer and skip this check. A host target whose peer
                    // left, or was replaced, or changed slot or binding, is marked accepted and
                    // dropped, so the event never reaches a different connection under an old
                    // handle.
                    if (target.Peer != null && (!peers.TryGetValue(target.Handle, out current) ||
                        current != target.Peer || current.assignedSlot != target.Slot ||
                        current.originBinding != target.Binding)) { target.Accepted = true; continue; }
                    SendResult result = pending.Wrapped
                        ? TrySendTo(pending.Packet, target.Handle)
                        : TrySendWorldPacketToPeer(pending.Packet, target.Handle);
                    // Sent, BufferConsumed and PeerMissing count as done. Any other result retries
                    // after 0.15 s and blocks this peer for the rest of the tick.
                    if (result == SendResult.Sent || result == SendResult.BufferConsumed || result == SendResult.PeerMissing)
                        target.Accepted = true;
                    else { rageFaceBlockedPeers.Add(target.Handle); pending.NextAttempt = Time.unscaledTime + 0.15f; complete = false; }
                }
                // Removing at sendIndex without advancing keeps the loop on the next send.
                if (complete || pending.Targets.TrueForAll(target => target.Accepted))
                    rageFaceSends.RemoveAt(sendIndex);
                else sendIndex++;
            }
            rageFaceBlockedPeers.Clear();
        }

        /// <summary>
        /// With the source ended or missing its animator or owner, the frame keeps only Instance
        /// and has zero flags; this is the end frame. Otherwise bit 1 marks it live, and bits 2
        /// through 64 carry visible, flipX, flipY, perpendicular, parented to the owner, and
        /// playing.
        /// </summary>
        private static PlayerRageFaceWire.Frame CapturePlayerRageFace(RageFaceSource source) {
            PlayerRageFaceWire.Frame frame = new PlayerRageFaceWire.Frame { Instance = source.Instance };
            if (source.Ended || source.Animator == null || source.Owner == null) return frame;
            tk2dBaseSprite sprite = source.Animator.GetComponent<tk2dBaseSprite>();
            Transform spriteTransform = sprite.transform;
            Transform ownerTransform = source.Owner.transform;
            bool parented = spriteTransform.parent == ownerTransform;
            Vector3 scale = spriteTransform.lossyScale;
            Vector3 parentScale = parented ? ownerTransform.lossyScale : Vector3.one;
            Vector3 displacement = spriteTransform.position - source.Owner.sprite.transform.position;
            tk2dSpriteAnimationClip clip = source.Animator.CurrentClip;
            frame.Flags = (byte)(1 |
                (sprite.gameObject.activeInHierarchy && ((BraveBehaviour)sprite).renderer.enabled ?
                    2 : 0) |
                (sprite.FlipX ? 4 : 0) |
                (sprite.FlipY ? 8 : 0) |
                (sprite.IsPerpendicular ? 16 : 0) |
                (parented ? 32 : 0) |
                (source.Animator.Playing ? 64 : 0));
            frame.Sprite = (ushort)sprite.spriteId;
            frame.Clip = clip == null ? (ushort)TrapOwnerFamily : (ushort)source.Animator.GetClipIdByName(clip.name);
            frame.AnimationFrame = clip == null ? (ushort)0 : (ushort)source.Animator.CurrentFrame;
            // When the sprite is parented to the owner, position and rotation are taken relative
            // to the owner transform; otherwise world values are used.
            frame.Position = parented ? ownerTransform.InverseTransformPoint(spriteTransform.position)
                                      : spriteTransform.position;
            frame.Euler = (parented ? Quaternion.Inverse(ownerTransform.rotation) * spriteTransform.rotation
                                    : spriteTransform.rotation).eulerAngles;
            // Scale is lossy scale divided by the owner's lossy scale when parented. For example
            // (2,2,1) under an owner at (2,2,1) gives (1,1,1). Unparented, the divisor is one.
            frame.Scale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            frame.SpriteScale = sprite.scale;
            frame.Height = sprite.HeightOffGround;
            frame.Color = sprite.color;
            // Depth is the z offset from the owner's body sprite plus or minus its y offset,
            // depending on whether the owner's sprite is perpendicular. An offset of (0, 1.5, 0.2)
            // gives 1.7 when perpendicular and -1.3 otherwise.
            frame.Depth = displacement.z + (source.Owner.sprite.IsPerpendicular ? displacement.y : -displacement.y);
            frame.Layer = (byte)sprite.gameObject.layer;
            frame.SortingLayer = ((BraveBehaviour)sprite).renderer.sortingLayerID;
            frame.SortingOrder = ((BraveBehaviour)sprite).renderer.sortingOrder;
            return frame;
        }

        /// <summary>
        /// Host handling of a client's rage-face packet. The slot byte must match the connection's
        /// assigned slot and the envelope binding must match its binding. An event is relayed
        /// through the retried queue only when it was newly accepted. A sample accepted locally is
        /// forwarded once, wrapped, to every other slotted peer.
        /// </summary>
        private void HandlePlayerRageFaceUplink(byte[] packet, Peer connection) {
            if (packet[5] != connection.assignedSlot || currentEnvelopeBinding != connection.originBinding) return;
            bool relayEvent;
            bool received = ReceivePlayerRageFace(packet, out relayEvent);
            if (packet[4] == (byte)WorldMsg.PlayerRageFaceEvent) {
                if (relayEvent) QueuePlayerRageFaceEvent(packet, connection);
                return;
            }
            if (!received) return;
            byte[] wrapped = WrapPoseForOrigin(packet, (ushort)hostFloorCounter, connection.originBinding);
            foreach (Peer peer in peers.Values)
                if (peer != connection && peer.assignedSlot > 0) SendTo(wrapped, peer.handle);
        }

        /// <summary>
        /// Overload for callers that do not relay, so the relay flag is discarded.
        /// </summary>
        private bool ReceivePlayerRageFace(byte[] packet) {
            bool relayEvent;
            return ReceivePlayerRageFace(packet, out relayEvent);
        }

        /// <summary>
        /// Frames from this player's own slot, from an unknown sender, or under a different binding
        /// are rejected. A per-slot watermark holds the newest event sequence. Samples at or below
        /// it are dropped, so a stale sample cannot undo an event, but only events advance it. The
        /// comparisons use the signed difference, which survives wraparound: watermark 0xFFFFFFFE
        /// and sequence 1 differ by 3, so the frame is accepted.
        /// </summary>
        private bool ReceivePlayerRageFace(byte[] packet, out bool relayEvent) {
            relayEvent = false;
            PlayerRageFaceWire.Frame frame = PlayerRageFaceWire.ReadValidated(packet);
            Peer source = PlayerShotPeer(frame.Slot);
            if (frame.Slot == (IsClient ? mySlot : 0) || source == null ||
                source.originBinding != currentEnvelopeBinding) return false;
            bool textEvent = packet[4] == (byte)WorldMsg.PlayerRageFaceEvent;
            if (!textEvent && (int)(frame.Sequence - rageFaceEventWatermarks[frame.Slot]) <= 0) return false;
            if (textEvent) {
                if ((int)(frame.Sequence - rageFaceEventWatermarks[frame.Slot]) <= 0) return false;
                rageFaceEventWatermarks[frame.Slot] = frame.Sequence;
                relayEvent = true;
            }
            // The key is slot in the high 32 bits and instance in the low bits. Slot 2 with
            // instance 7 gives 0x0000000200000007.
            ulong shotKey = (ulong)frame.Slot << 32 | frame.Instance;
            RageFaceView view;
            // A view made under another binding is cleared and replaced, so state from an earlier
            // connection is never reused.
            if (!rageFaceViews.TryGetValue(shotKey, out view) || view.Binding != currentEnvelopeBinding) {
                if (view != null) view.Visual.Clear();
                view = new RageFaceView { Binding = currentEnvelopeBinding };
                rageFaceViews[shotKey] = view;
            }
            // Applied of zero means nothing has been applied yet; after that, frames at or below
            // the last applied sequence are ignored.
            if (view.Applied != 0 && (int)(frame.Sequence - view.Applied) <= 0) return false;
            view.Frame = frame;
            view.Applied = frame.Sequence;
            // An end frame removes the view at once, clearing its visual.
            if ((frame.Flags & 1) == 0) {
                view.Visual.Clear();
                rageFaceViews.Remove(shotKey);
            }
            return true;
        }

        /// <summary>
        /// Everything is cleared while no session runs, recovery blocks the client or a level is
        /// loading. Otherwise queued sends are processed first, then views are drawn.
        /// </summary>
        private void TickPlayerRageFace() {
            if (!sessionStarted || ClientRecoveryBlocked || GameManager.Instance.IsLoadingLevel) {
                ClearPlayerRageFace();
                return;
            }
            if (rageFaceSources.Count == 0 && rageFaceViews.Count == 0 && rageFaceSends.Count == 0) return;
            TickPlayerRageFaceSends();
            // Sources that ended or lost their animator or owner get no further animator postfix
            // calls, so they are sampled here to emit their end frame. The scratch copy is needed
            // because sampling removes entries from the dictionary.
            rageFaceSourcesScratch.Clear();
            rageFaceSourcesScratch.AddRange(rageFaceSources.Values);
            foreach (RageFaceSource source in rageFaceSourcesScratch)
                if (source.Ended || source.Animator == null || source.Owner == null)
                    SamplePlayerRageFace(source);
            rageFaceViewsScratch.Clear();
            foreach (KeyValuePair<ulong, RageFaceView> entry in rageFaceViews) {
                RageFaceView view = entry.Value;
                Peer source = PlayerShotPeer(view.Frame.Slot);
                // A view is removed when its sender is gone, rebound, or on a different floor than
                // this player.
                if (source == null || source.originBinding != view.Binding ||
                    source.floor != (IsClient ? myFloor : hostFloorCounter)) {
                    view.Visual.Clear(); rageFaceViewsScratch.Add(entry.Key); continue;
                }
                GameObject ghost;
                PlayerVitals vitals;
                // A missing ghost, vitals or body sprite only hides the visual; the view stays and
                // is drawn again once they exist.
                if (!ghosts.TryGetValue(view.Frame.Slot, out ghost) || ghost == null ||
                    !playerVitals.TryGetValue(view.Frame.Slot, out vitals) || vitals == null) {
                    view.Visual.Clear(); continue;
                }
                tk2dBaseSprite body = BodySpriteFor(view.Frame.Slot, ghost);
                if (body == null) { view.Visual.Clear(); continue; }
                if ((view.Frame.Flags & 1) == 0) continue;
                // The template is loaded once from pickup 353's overhead VFX and cached.
                if (rageFaceTemplate == null)
                    rageFaceTemplate = ((RagePassiveItem)PickupObjectDatabase.GetById(353))
                        .OverheadVFX.GetComponent<tk2dSprite>();
                view.Visual.Apply(view.Frame, ghost.transform, body, rageFaceTemplate);
            }
            // Removal waits until enumeration of the dictionary has finished.
            foreach (ulong key in rageFaceViewsScratch) rageFaceViews.Remove(key);
        }

        /// <summary>
        /// Drops all rage-face state tied to a slot: views whose key has that slot in the high
        /// bits, the slot's event watermark, and sends that came from that slot. Targets with that
        /// slot are also removed, and sends left with no targets are dropped. Client targets carry
        /// slot 0, so clearing slot 0 on a client drops them too. When the slot is this player's
        /// own, local sources are detached from their reference components and removed.
        /// </summary>
        private void ClearPlayerRageFaceSlot(int slot) {
            rageFaceViewsScratch.Clear();
            foreach (KeyValuePair<ulong, RageFaceView> entry in rageFaceViews)
                if ((int)(entry.Key >> 32) == slot) {
                    entry.Value.Visual.Clear();
                    rageFaceViewsScratch.Add(entry.Key);
                }
            foreach (ulong key in rageFaceViewsScratch) rageFaceViews.Remove(key);
            if (slot >= 0 && slot < rageFaceEventWatermarks.Length) rageFaceEventWatermarks[slot] = 0;
            for (int i = rageFaceSends.Count - 1; i >= 0; i--) {
                RageFacePendingSend pending = rageFaceSends[i];
                if (pending.SourceSlot == slot) { rageFaceSends.RemoveAt(i); continue; }
                pending.Targets.RemoveAll(target => target.Slot == slot);
                if (pending.Targets.Count == 0) rageFaceSends.RemoveAt(i);
            }
            rageFaceSourcesScratch.Clear();
            if ((IsClient ? mySlot : 0) == slot) {
                foreach (RageFaceSource source in rageFaceSources.Values) {
                    if (source.Reference != null) source.Reference.Source = null;
                    rageFaceSourcesScratch.Add(source);
                }
            }
            foreach (RageFaceSource source in rageFaceSourcesScratch) rageFaceSources.Remove(source.Animator);
        }

        /// <summary>
        /// Full reset of rage-face state. Detaching Reference.Source first leaves no component
        /// pointing at a discarded source.
        /// </summary>
        private void ClearPlayerRageFace() {
            foreach (RageFaceSource source in rageFaceSources.Values)
                if (source.Reference != null) source.Reference.Source = null;
            rageFaceSources.Clear();
            rageFaceSourcesScratch.Clear();
            rageFaceSends.Clear();
            rageFaceBlockedPeers.Clear();
            foreach (RageFaceView view in rageFaceViews.Values) view.Visual.Clear();
            rageFaceViews.Clear();
            Array.Clear(rageFaceEventWatermarks, 0, rageFaceEventWatermarks.Length);
        }

        /// <summary>
        /// Checks a shot packet header of 24 bytes starting at offset. The header holds the magic,
        /// type, slot of at most 3, a record count and the wire revision. Then come a nonzero
        /// sequence at 8, a non-negative floor at 12, a nonzero binding at 16 and source millis at
        /// 20. Counts run from 1 to 240 for ends and from 1 to 20 for pellets. Total length must
        /// match exactly: 3 pellet records of 52 bytes need 24 + 156 = 180. A negative length means
        /// the rest of the array.
        /// </summary>
        private static bool IsCompletePlayerShotPacket(byte[] data, bool ending, int offset = 0, int length = -1) {
            if (data == null) return false;
            if (length < 0) length = data.Length - offset;
            if (length < 24 || BitConverter.ToUInt32(data, offset) != Magic ||
                data[offset + 4] != (ending ? (byte)WorldMsg.PlayerShotEnds : (byte)WorldMsg.PlayerPelletShots) ||
                data[offset + 5] > 3 || data[offset + 6] == 0 ||
                data[offset + 6] > (ending ? 240 : 20) ||
                data[offset + 7] != WireRevision ||
                length != 24 + data[offset + 6] * (ending ? 4 : 52) ||
                BitConverter.ToUInt32(data, offset + 8) == 0 ||
                BitConverter.ToInt32(data, offset + 12) < 0 ||
                BitConverter.ToUInt32(data, offset + 16) == 0) return false;
            return true;
        }

        /// <summary>
        /// A client resolves a slot through remotePlayers; the host resolves it through
        /// FindPeerBySlot.
        /// </summary>
        private Peer PlayerShotPeer(int slot) {
            return IsClient
                ? (remotePlayers.TryGetValue(slot, out Peer owner) ? owner : null)
                : FindPeerBySlot(slot);
        }

        /// <summary>
        /// A lease holds only while every field it captured matches the live state. This includes
        /// the lifetime object by identity, the host handle on a client, and the floor. The owner
        /// must still be the same Peer instance with the same binding. Leases for this player's own
        /// slot, or with binding 0, never hold. The host also rejects owners needing recovery.
        /// </summary>
        private bool PlayerShotOwnerContextCurrent(PlayerShotOwnerLease lease) {
            if (lease == null || !sessionStarted || sessionEpoch == 0 ||
                !ReferenceEquals(lease.lifetime, playerShotLifetime) || lease.client != IsClient ||
                (IsClient && !lease.host.Equals(manualPeer)) ||
                lease.session != wireSessionId || lease.epoch != sessionEpoch ||
                lease.floor != (IsClient ? myFloor : hostFloorCounter) || lease.binding == 0 ||
                lease.slot == (IsClient ? mySlot : 0)) return false;
            Peer owner = PlayerShotPeer(lease.slot);
            return owner != null && ReferenceEquals(lease.owner, owner) &&
                   owner.originBinding == lease.binding &&
                   (IsClient ? !ClientRecoveryBlocked : !owner.recoveryRequired && !owner.transportRecoveryPending);
        }

        /// <summary>
        /// A lease must also still be the one registered for its slot, so a replaced lease fails
        /// even if its context still matches.
        /// </summary>
        private bool PlayerShotOwnerCurrent(PlayerShotOwnerLease lease) {
            PlayerShotOwnerLease active;
            return lease != null && playerShotOwners.TryGetValue(lease.slot, out active) &&
                   ReferenceEquals(active, lease) && PlayerShotOwnerContextCurrent(lease);
        }

        /// <summary>
        /// Reads slot, floor and binding from header bytes 5, 12 and 16.
        /// </summary>
        private bool TryPlayerShotOwner(byte[] packet, out PlayerShotOwnerLease lease) {
            return TryPlayerShotOwner(packet[5], BitConverter.ToInt32(packet, 12),
                                     BitConverter.ToUInt32(packet, 16), out lease);
        }

        /// <summary>
        /// Returns the registered lease when it is still current. Otherwise it retires the stale
        /// one and registers a new lease built from a snapshot of the current context. The checks
        /// up front reject stale floors, binding mismatches with the envelope, unknown owners and
        /// this player's own slot.
        /// </summary>
        private bool TryPlayerShotOwner(int slot, int floor, uint binding,
                                        out PlayerShotOwnerLease lease) {
            lease = null;
            Peer owner = PlayerShotPeer(slot);
            if (!sessionStarted || wireSessionId == Guid.Empty || sessionEpoch == 0 ||
                floor != (IsClient ? myFloor : hostFloorCounter) || binding == 0 ||
                currentEnvelopeBinding != binding || owner == null ||
                owner.originBinding != binding || slot == (IsClient ? mySlot : 0)) return false;
            Guid session = wireSessionId;
            uint epoch = sessionEpoch;
            object lifetime = playerShotLifetime;
            bool client = IsClient;
            PeerHandle host = manualPeer;
            PlayerShotOwnerLease current;
            if (playerShotOwners.TryGetValue(slot, out current) && PlayerShotOwnerCurrent(current)) {
                lease = current; return true;
            }
            if (current != null) RetirePlayerShotOwner(slot, current);
            lease = new PlayerShotOwnerLease {
                owner = owner, session = session, epoch = epoch, floor = floor, binding = binding,
                slot = slot, lifetime = lifetime, client = client, host = host
            };
            if (!PlayerShotOwnerContextCurrent(lease)) { lease = null; return false; }
            // If a current lease is registered by this point, it is returned instead of being
            // overwritten.
            if (playerShotOwners.TryGetValue(slot, out current) && PlayerShotOwnerCurrent(current)) {
                lease = current; return true;
            }
            playerShotOwners[slot] = lease;
            return true;
        }

        /// <summary>
        /// Does nothing unless expected is still the registered lease. Shots are removed from the
        /// dictionary and counted as ended before any visual is destroyed. The snapshot list keeps
        /// enumeration valid while entries are removed.
        /// </summary>
        private void RetirePlayerShotOwner(int slot, PlayerShotOwnerLease expected) {
            PlayerShotOwnerLease current;
            if (expected == null || !playerShotOwners.TryGetValue(slot, out current) ||
                !ReferenceEquals(current, expected)) return;
            playerShotOwners.Remove(slot);
            endedTeammateShots.RemoveWhere(key => (int)(key >> 32) == slot);
            lastCasingTime[slot] = 0;
            lastCasingPosition[slot] = Vector2.zero;
            if (slot >= 0 && slot < playerShotSourceOffset.Length) playerShotSourceOffset[slot].Reset();
            List<KeyValuePair<ulong, PlayerShot>> owned = new List<KeyValuePair<ulong, PlayerShot>>(teammateShots);
            foreach (KeyValuePair<ulong, PlayerShot> shot in owned)
                if (ReferenceEquals(shot.Value.ownerLease, expected)) {
                    teammateShots.Remove(shot.Key);
                    teammateShotsEnded++;
                }
            RetirePlayerMeshes(slot);
            foreach (KeyValuePair<ulong, PlayerShot> shot in owned)
                if (ReferenceEquals(shot.Value.ownerLease, expected)) DestroyPlayerShotVisual(shot.Value);
        }

        /// <summary>
        /// Retires the peer's slot lease only when that lease belongs to this exact Peer instance.
        /// </summary>
        private void RetirePlayerShotPeer(Peer peer) {
            if (peer == null) return;
            PlayerShotOwnerLease lease;
            if (playerShotOwners.TryGetValue(peer.assignedSlot, out lease) &&
                ReferenceEquals(lease.owner, peer))
                RetirePlayerShotOwner(peer.assignedSlot, lease);
        }

        /// <summary>
        /// A shot is drawn only while it is still the stored entry for its key and its owner lease
        /// is current.
        /// </summary>
        private bool PlayerShotRenderCurrent(ulong key, PlayerShot shot) {
            PlayerShot active;
            return shot != null && teammateShots.TryGetValue(key, out active) &&
                   ReferenceEquals(active, shot) && PlayerShotOwnerCurrent(shot.ownerLease);
        }

        /// <summary>
        /// Keeps the local lease while session, epoch, lifetime, role, host, floor, slot and
        /// binding are unchanged. Any change discards local shots, pending replays and pending
        /// ends, then starts a fresh lease and resets the shot timer. The host uses slot 0; a
        /// client needs a nonzero slot and no recovery block.
        /// </summary>
        private bool PrepareLocalPlayerShotOwner() {
            if (!sessionStarted || wireSessionId == Guid.Empty || sessionEpoch == 0) return false;
            uint binding = LocalOriginBinding();
            int floor = IsClient ? myFloor : hostFloorCounter;
            int slot = IsClient ? mySlot : 0;
            if (binding == 0 || floor < 0 || (IsClient && (slot == 0 || ClientRecoveryBlocked)))
                return false;
            PlayerShotOwnerLease current = localPlayerShotOwner;
            if (current != null && current.session == wireSessionId &&
                current.epoch == sessionEpoch && ReferenceEquals(current.lifetime, playerShotLifetime) &&
                current.client == IsClient && (!IsClient || current.host.Equals(manualPeer)) &&
                current.floor == floor && current.slot == slot && current.binding == binding)
                return true;
            localPlayerShots.Clear();
            pendingPlayerShotReplays.Clear();
            pendingPlayerShotEnds.Clear();
            localPlayerShotOwner = new PlayerShotOwnerLease {
                session = wireSessionId, epoch = sessionEpoch, floor = floor, slot = slot,
                binding = binding, lifetime = playerShotLifetime, client = IsClient, host = manualPeer
            };
            playerShotTimer = 0;
            return true;
        }

        private static uint SourceMillisNow() { return SourceClock.ToMillis(Time.unscaledTime); }

        /// <summary>
        /// Writes the header that IsCompletePlayerShotPacket accepts and returns null when the
        /// lease cannot be prepared or the count is out of range. A supplied buffer is reused and
        /// must already hold 24 + count * recordSize bytes. Both write paths produce the same field
        /// layout.
        /// </summary>
        private byte[] BuildPlayerShotHeader(byte type, int count, int recordSize,
                                             uint sourceMillis, byte[] packet = null) {
            if (!PrepareLocalPlayerShotOwner() || count <= 0 ||
                count > (type == (byte)WorldMsg.PlayerShotEnds ? 240 : 20)) return null;
            packet = packet ?? new byte[24 + count * recordSize];
            bool legacy = AllocA1Pilot.Legacy(16);
            if (legacy) Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            else ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = type;
            packet[5] = (byte)localPlayerShotOwner.slot;
            packet[6] = (byte)count;
            packet[7] = WireRevision;
            // The sequence skips zero when it wraps, because the validator rejects a zero
            // sequence.
            if (++playerShotSequence == 0) playerShotSequence = 1;
            if (legacy) Array.Copy(BitConverter.GetBytes(playerShotSequence), 0, packet, 8, 4);
            else ProjectileWire.WriteUInt32(packet, 8, playerShotSequence);
            if (legacy) Array.Copy(BitConverter.GetBytes(localPlayerShotOwner.floor), 0, packet, 12, 4);
            else ProjectileWire.WriteUInt32(packet, 12, (uint)localPlayerShotOwner.floor);
            if (legacy) Array.Copy(BitConverter.GetBytes(localPlayerShotOwner.binding), 0, packet, 16, 4);
            else ProjectileWire.WriteUInt32(packet, 16, localPlayerShotOwner.binding);
            if (legacy) Array.Copy(BitConverter.GetBytes(sourceMillis), 0, packet, 20, 4);
            else ProjectileWire.WriteUInt32(packet, 20, sourceMillis);
            return packet;
        }

        /// <summary>
        /// The lease is checked before and after the header is built, because building it may
        /// replace localPlayerShotOwner. Ends are then written as 4-byte ids after the header.
        /// </summary>
        private byte[] BuildPlayerShotEndsPacket(List<uint> ends, PlayerShotOwnerLease expected,
                                                 byte[] packet = null) {
            if (expected == null || !ReferenceEquals(expected, localPlayerShotOwner)) return null;
            packet = BuildPlayerShotHeader((byte)WorldMsg.PlayerShotEnds, ends.Count, 4,
                SourceMillisNow(), packet);
            if (packet == null || !ReferenceEquals(expected, localPlayerShotOwner)) return null;
            for (int i = 0; i < ends.Count; i++) ProjectileWire.WriteUInt32(packet, 24 + i * 4, ends[i]);
            return packet;
        }

        /// <summary>
        /// Trace rows go into a ring of 512 entries: the head wraps to 0, and the count stops at
        /// 512.
        /// </summary>
        private void SourceClockTraceRecord(byte channel, int slot, uint id, uint sourceMillis,
                                            float receivedAt, float displayTime, byte mode,
                                            byte flags) {
            if (!SourceClock.Trace) return;
            sourceClockTraceRows[sourceClockTraceHead] = new SourceClockTraceRow {
                channel = channel, slot = slot, id = id, sourceMillis = sourceMillis,
                receivedAt = receivedAt, displayTime = displayTime, mode = mode, flags = flags
            };
            if (++sourceClockTraceHead >= 512) sourceClockTraceHead = 0;
            if (sourceClockTraceCount < 512) sourceClockTraceCount++;
        }

        /// <summary>
        /// Counts frames for modes 1, 2 and 4 only; other modes are not counted.
        /// </summary>
        private void SourceClockCountMode(byte mode) {
            if (!SourceClock.Diag) return;
            if (mode == 1) sourceClockExtrapFrames++;
            else if (mode == 2) sourceClockHoldFrames++;
            else if (mode == 4) sourceClockRecoverFrames++;
        }

        /// <summary>
        /// Logs at most once per 5 seconds of unscaled time. The counters are cumulative and are
        /// not reset here.
        /// </summary>
        private void SourceClockDiagLog() {
            if (!SourceClock.Diag) return;
            float now = Time.unscaledTime;
            if (now - sourceClockDiagAt < 5f) return;
            sourceClockDiagAt = now;
            LogBoth("[source-clock] netGaps=" + sourceClockNetGaps +
                " sourceStalls=" + sourceClockSourceStalls +
                " anomalies=" + sourceClockAnomalies +
                " relocations=" + sourceClockRelocations +
                " extrapFrames=" + sourceClockExtrapFrames +
                " holdFrames=" + sourceClockHoldFrames +
                " recoverFrames=" + sourceClockRecoverFrames +
                " shapeRejected=" + projectileSnapshotShapeRejected +
                " legacy=" + (SourceClock.Legacy ? 1 : 0) +
                " offset=" + SourceClock.DiagOffset.ToString("F3", CultureInfo.InvariantCulture) +
                " offsetSeeded=" + (SourceClock.DiagSeeded ? 1 : 0) +
                " rejectedAge=" + SourceClock.DiagRejectedAges +
                " fallback=" + (SourceClock.DiagFallback ? 1 : 0) +
                " freezeFrames=" + SourceClock.FrozenFrames +
                " advanceFrames=" + SourceClock.AdvanceFrames +
                " freezeRatio=" + SourceClock.FrozenRatio().ToString("F3", CultureInfo.InvariantCulture));
        }
    }
}
