/*
 * Mirrors the boss's converted baby dragon from the host to clients, and relays authored audio
 * frames from one player's uplink to the other connected players. On the host,
 * CaptureConvertedBabyDragun and RegisterConvertedBabyDragun run as a pair around a conversion:
 * the first stores a BabyDragunCapture and the second consumes it, broadcasts a birth packet, and
 * starts the pose stream that TickBabyDragun keeps sending until EndBabyDragunHost sends a
 * terminal packet. On clients, HandleBabyDragun builds a sprite-only BabyDragunView from the birth
 * packet, applies strictly newer poses to it, and retires it on a terminal packet. Birth, pose and
 * terminal packets share one per-host sequence counter, which clients use to drop stale packets.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Relays one frame from a player's uplink to every other eligible peer, swapping the
        /// sender's leases for host-issued ones. Returning false means nothing was enqueued and the
        /// frame was not relayed. True with relayed set means it was delivered, had no recipients,
        /// or was dropped as invalid.
        /// </summary>
        private bool TryRelayAuthoredAudioFrame(AuthoredAudioUplinkEndpoint endpoint,
            AuthoredAudioDeliveryWire.Frame frame, out bool relayed)
        {
            relayed = false;
            AuthoredAudioRelayKey key = new AuthoredAudioRelayKey
            {
                slot = endpoint.slot,
                owner = frame.OwnerLease,
                emitter = frame.EmitterLease
            };
            AuthoredAudioRelayIdentity identity;
            authoredAudioRelayLeases.TryGetValue(key, out identity);
            // Kinds 3 and 4 continue or end an emitter, so they only go to peers that already
            // track the relayed emitter.
            bool active = frame.Kind == 3 || frame.Kind == 4;
            List<AuthoredAudioPeerDelivery> destinations = authoredAudioDestinations;
            destinations.Clear();
            foreach (KeyValuePair<PeerHandle, AuthoredAudioPeerDelivery> pair in authoredAudioPeers)
            {
                Peer destination;
                // A peer is skipped if it is the sender, has no live connection, holds a slot
                // outside 1 to 3, has been silent for more than 8 seconds, or is out of audible
                // range of the frame.
                if (pair.Key.Equals(endpoint.handle) || !peers.TryGetValue(pair.Key, out destination) ||
                    !ReferenceEquals(destination, pair.Value.connection) ||
                    destination.assignedSlot < 1 || destination.assignedSlot > 3 ||
                    destination.lastRx > 8f ||
                    active && (identity == null ||
                        !pair.Value.emitters.ContainsKey(identity.emitterLease)) ||
                    OutsideAuthoredAudioRange(destination, frame.Site, frame.Kind,
                        frame.Name, frame.X, frame.Y))
                    continue;
                destinations.Add(pair.Value);
            }
            // With no recipients the frame still counts as handled; an end frame (kind 4) also
            // drops its lease so the key can start fresh later.
            if (destinations.Count == 0)
            {
                relayed = true;
                if (frame.Kind == 4) authoredAudioRelayLeases.Remove(key);
                return true;
            }
            if (identity == null)
            {
                // Each new identity uses two leases, so the counter must be at most MaxValue minus
                // 2. For example, from MaxValue minus 2 it yields MaxValue minus 1 and MaxValue.
                // The table is capped at 2048 identities.
                if (authoredAudioRelayLeases.Count >= 2048 || authoredAudioNextLease > UInt64.MaxValue - 2UL)
                    return false;
                // Leases come from one counter in sequence: with authoredAudioNextLease at 10, the
                // owner lease becomes 11, the emitter lease 12, and the counter ends at 12.
                identity = new AuthoredAudioRelayIdentity
                {
                    ownerLease = ++authoredAudioNextLease,
                    emitterLease = ++authoredAudioNextLease,
                    frame = frame
                };
                authoredAudioRelayLeases.Add(key, identity);
            }
            AuthoredAudioDeliveryWire.Frame outbound = frame;
            outbound.OwnerSlot = (byte)endpoint.slot;
            outbound.OwnerLease = identity.ownerLease;
            outbound.EmitterLease = identity.emitterLease;
            // A frame that fails validation after rewriting is dropped as handled, and
            // authoredAudioDeliveryNeedsBaseline is flagged instead.
            if (!AuthoredAudioDeliveryWire.ValidEvent(outbound))
            {
                authoredAudioDeliveryNeedsBaseline = true;
                relayed = true;
                return true;
            }
            // Checks every destination before anything is sent, so one full queue or a 128-emitter
            // limit aborts the whole relay and no peer gets a partial delivery.
            foreach (AuthoredAudioPeerDelivery destination in destinations)
            {
                if (!destination.sender.CanEnqueue ||
                    !destination.emitters.ContainsKey(outbound.EmitterLease) &&
                    destination.emitters.Count >= 128)
                    return false;
            }
            List<byte[]> packets = authoredAudioPackets;
            packets.Clear();
            // Encodes every packet before enqueuing any, using each peer's own stream and
            // sequence, so an encode failure also leaves all peers untouched.
            for (int i = 0; i < destinations.Count; i++)
            {
                AuthoredAudioPeerDelivery destination = destinations[i];
                outbound.Stream = destination.sender.Stream;
                outbound.Sequence = destination.sender.NextSequence;
                byte[] packet = AuthoredAudioDeliveryWire.Encode(outbound, WireRevision);
                if (packet == null) return false;
                packets.Add(packet);
            }
            for (int i = 0; i < destinations.Count; i++)
            {
                AuthoredAudioPeerDelivery destination = destinations[i];
                // The earlier CanEnqueue checks mean this should not fail; if it does, the
                // exception stops the loop with some peers already sent to.
                if (!destination.sender.EnqueueOwned(packets[i]))
                    throw new InvalidOperationException("Authored audio uplink relay invariant");
                if (!destination.emitters.ContainsKey(outbound.EmitterLease))
                    destination.emitters.Add(outbound.EmitterLease, new AuthoredAudioTrackedEmitter
                    {
                        frame = outbound,
                        relayed = true,
                        sourceSlot = (byte)endpoint.slot,
                        sourceKind = frame.Site == 6 ? (byte)2 : (byte)1
                    });
                else
                    destination.emitters[outbound.EmitterLease].frame = outbound;
                if (frame.Kind == 4) destination.emitters.Remove(outbound.EmitterLease);
            }
            // The last outbound frame is kept so SendAuthoredAudioRelayEnd can build a matching
            // end frame later.
            identity.frame = outbound;
            relayed = true;
            if (frame.Kind == 4) authoredAudioRelayLeases.Remove(key);
            return true;
        }
        /// <summary>
        /// Sends an end frame (kind 4) for a relayed emitter to each peer that still tracks it,
        /// reusing the last relayed frame's fields with the host-issued leases.
        /// </summary>
        private void SendAuthoredAudioRelayEnd(AuthoredAudioRelayKey key)
        {
            AuthoredAudioRelayIdentity identity;
            if (!authoredAudioRelayLeases.TryGetValue(key, out identity)) return;
            AuthoredAudioDeliveryWire.Frame terminal = identity.frame;
            terminal.Kind = 4;
            terminal.OwnerSlot = (byte)key.slot;
            terminal.OwnerLease = identity.ownerLease;
            terminal.EmitterLease = identity.emitterLease;
            foreach (AuthoredAudioPeerDelivery peer in authoredAudioPeers.Values)
            {
                AuthoredAudioTrackedEmitter tracked;
                if (!peer.emitters.TryGetValue(identity.emitterLease, out tracked)) continue;
                // A peer whose queue is full keeps the terminal frame on its tracked emitter and
                // gets the lease queued in its lifecycle list, leaving the end to be delivered
                // later.
                if (!peer.sender.CanEnqueue)
                {
                    tracked.frame = terminal;
                    peer.lifecycle.Enqueue(identity.emitterLease);
                    continue;
                }
                terminal.Stream = peer.sender.Stream;
                terminal.Sequence = peer.sender.NextSequence;
                byte[] packet = AuthoredAudioDeliveryWire.Encode(terminal, WireRevision);
                if (packet != null)
                {
                    // The emitter stops being tracked only when the end packet was encoded; on an
                    // encode failure the peer keeps it.
                    peer.sender.EnqueueOwned(packet);
                    peer.emitters.Remove(identity.emitterLease);
                }
            }
        }

        /// <summary>
        /// Host-side first half of a conversion: records who owns the baby dragon's orbital so
        /// RegisterConvertedBabyDragun can use it. It clears any earlier capture first, so a
        /// skipped capture never leaves stale data.
        /// </summary>
        private void CaptureConvertedBabyDragun(BabyDragunController baby)
        {
            babyDragunCapture = null;
            if (IsClient || !hosting || baby == null) return;
            BabyDragunCapture capture = new BabyDragunCapture();
            capture.orbital = baby.GetComponent<PlayerOrbital>();
            if (capture.orbital == null)
            {
                // The shared counter limits these skip messages to the first three occurrences.
                if (babyDragunMissingIdentity++ < 3)
                    LogBoth("BABY613 capture skipped: no PlayerOrbital");
                return;
            }
            capture.owner = capture.orbital != null ? capture.orbital.Owner : null;
            // If the converting orbital is a remote player's companion proxy, its slot and key
            // come from the proxy table.
            foreach (KeyValuePair<int, Dictionary<uint, CompanionProxy>> owner in companionProxies)
                foreach (CompanionProxy proxy in owner.Value.Values)
                    if (proxy.go == baby.gameObject)
                    {
                        capture.remoteProxy = proxy;
                        capture.ownerSlot = (byte)owner.Key;
                        capture.companionKey = proxy.key;
                        capture.itemId = proxy.itemId;
                        // The orbital's owner is set through a reflected field to the host's own
                        // player while the conversion runs; RegisterConvertedBabyDragun puts the
                        // recorded owner back.
                        babyDragunOrbitalOwnerField.SetValue(capture.orbital, GameManager.Instance.PrimaryPlayer);
                        babyDragunCapture = capture;
                        return;
                    }
            // For a host-owned orbital, the item id comes from the source item and is then
            // overridden by a matching live local companion, which also supplies the key. A
            // companion key of 0 means no match, and registration later rejects it.
            if (capture.orbital != null && capture.orbital.SourceItem != null)
                capture.itemId = capture.orbital.SourceItem.PickupObjectId;
            capture.ownerSlot = (byte)CompanionOwnerSlot();
            capture.companionKey = 0;
            for (int i = 0; i < companionLocalLive.Count; i++)
            {
                LocalCompanion local = companionLocalLive[i];
                if (local.target != capture.orbital) continue;
                capture.itemId = local.itemId;
                capture.companionKey = local.key;
                break;
            }
            babyDragunCapture = capture;
        }

        /// <summary>
        /// Host-side second half of a conversion: turns the capture into a BabyDragunHost and
        /// announces it with a birth packet followed by a first pose.
        /// </summary>
        private void RegisterConvertedBabyDragun(BabyDragunController baby)
        {
            BabyDragunCapture capture = babyDragunCapture;
            babyDragunCapture = null;
            // The borrowed owner is restored before any early return, so the orbital never keeps
            // the host's player as its owner.
            if (capture != null && capture.remoteProxy != null)
                babyDragunOrbitalOwnerField.SetValue(capture.orbital, capture.owner);
            if (IsClient || !hosting || baby == null || capture == null) return;
            if (!sessionStarted || hostFloorCounter <= 0)
            {
                if (babyDragunMissingIdentity++ < 3) LogBoth("BABY613 capture skipped: session=" + sessionStarted + " floor=" + hostFloorCounter);
                return;
            }
            int wirePickup = pickupWireMap != null ? pickupWireMap.ToWirePickupId(capture.itemId, false) : -1;
            // The wire item must map to a positive id and the owner slot must be 0 to 3. The
            // segment count must be 1 to 20, the same range SendBabyDragunPose accepts, so the
            // host head plus segments fit in 21 parts.
            if (wirePickup <= 0 || capture.companionKey == 0 || capture.ownerSlot > 3 ||
                baby.Segments == null || baby.Segments.Count < 1 || baby.Segments.Count > 20)
            {
                if (babyDragunMissingIdentity++ < 3) LogBoth("BABY613 capture skipped: item=" + capture.itemId + " companion=" + capture.companionKey + " owner=" + capture.ownerSlot + " segments=" + (baby.Segments == null ? 0 : baby.Segments.Count));
                return;
            }
            DraGunController parent = baby.Parent;
            if (parent == null || parent.aiActor == null || parent.aiActor.ParentRoom == null || capture.orbital == null)
                return;
            // For a remote proxy, the animators that PrepareRemoteBabyDragun disabled are turned
            // back on and the proxy is made visible. The proxy entry is then destroyed so it stops
            // being driven as a companion.
            if (capture.remoteProxy != null)
            {
                foreach (MonoBehaviour animation in capture.remoteProxy.babyAnimations)
                    animation.enabled = true;
                SetCompanionProxyVisible(capture.remoteProxy, true);
                RetireBabyDragunProxy(capture.ownerSlot, capture.companionKey);
            }
            // Local companion entries for this orbital go back to the pool, and their keys are
            // marked as removed.
            for (int i = companionLocalLive.Count - 1; i >= 0; i--)
            {
                LocalCompanion local = companionLocalLive[i];
                if (local.key != capture.companionKey || local.target != capture.orbital) continue;
                companionLocalLive.RemoveAt(i);
                companionLocalPool.Add(local);
                if (!companionRemovedKeys.Contains(local.key)) companionRemovedKeys.Add(local.key);
            }
            // Ends any earlier host instance, which broadcasts its terminal packet before the new
            // birth is sent.
            RetireBabyDragunHost("replaced");
            BabyDragunHost host = new BabyDragunHost();
            host.controller = baby;
            host.instanceKey = ++babyDragunNextInstance;
            host.companionKey = capture.companionKey;
            host.itemId = capture.itemId;
            host.ownerSlot = capture.ownerSlot;
            host.floor = hostFloorCounter;
            // The DraGun's room base position travels in the birth packet; clients show the view
            // only while their player is in that room.
            host.roomX = parent.aiActor.ParentRoom.area.basePosition.x;
            host.roomY = parent.aiActor.ParentRoom.area.basePosition.y;
            babyDragunHost = host;
            byte[] birth = BabyDragunWire.BuildBirth(++host.sequence, host.instanceKey,
                host.companionKey, wirePickup, baby.Segments.Count, host.roomX, host.roomY,
                host.ownerSlot, WireRevision);
            // If the birth cannot be built or broadcast, the host is cleared without a terminal
            // packet, since no client was told of this instance.
            if (birth == null || !BroadcastWorldPacket(birth))
            {
                babyDragunHost = null;
                return;
            }
            SendBabyDragunPose(host);
            LogBoth("BABY613 converted host instance=" + host.instanceKey + " companion=" + host.companionKey + " item=" + host.itemId + " segments=" + baby.Segments.Count);
        }

        /// <summary>
        /// Runs each tick. On a client it keeps the view's room visibility up to date. On the host
        /// it ends the instance when the session, hosting or floor changes or the controller is
        /// destroyed, and otherwise sends poses on a timer.
        /// </summary>
        private void TickBabyDragun()
        {
            if (IsClient)
            {
                BabyDragunView view = babyDragunView;
                if (!sessionStarted || view == null) return;
                if (view.root == null) { RetireBabyDragunView("view lost"); return; }
                UpdateBabyDragunViewRoom(view);
                return;
            }
            BabyDragunHost host = babyDragunHost;
            if (host == null) return;
            if (!sessionStarted || !hosting || host.floor != hostFloorCounter)
            {
                EndBabyDragunHost(host, "session or floor");
                return;
            }
            if (host.controller == null) { EndBabyDragunHost(host, "destroyed"); return; }
            if (Time.unscaledTime >= host.nextPoseAt) SendBabyDragunPose(host);
        }

        /// <summary>
        /// Host-side step that swaps one remote player's sine-moving companion dummy for a real
        /// baby dragon prefab. This happens only when an engaged basic DraGun without a converted
        /// baby is in the companion's room, so the native conversion can find it.
        /// </summary>
        private void PrepareRemoteBabyDragun()
        {
            if (IsClient || !hosting || !sessionStarted || babyDragunHost != null) return;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return;
            foreach (Dictionary<uint, CompanionProxy> owner in companionProxies.Values)
            foreach (CompanionProxy proxy in owner.Values)
            {
                if (!proxy.sineMotion || proxy.go == null) continue;
                // A proxy with babyAnimations set has already been swapped, and this stops the
                // whole scan.
                if (proxy.babyAnimations != null) return;
                Vector2 anchor;
                if (!TryCompanionAnchor(proxy.slot, out anchor)) continue;
                RoomHandler room = manager.Dungeon.data.GetAbsoluteRoomFromPosition(((Vector3)anchor).IntXY(VectorConversions.Round));
                if (room == null) continue;
                List<AIActor> enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (enemies == null) continue;
                bool engagedNative = false;
                for (int i = 0; i < enemies.Count; i++)
                {
                    AIActor enemy = enemies[i];
                    if (enemy == null) continue;
                    DraGunController native = enemy.GetComponent<DraGunController>();
                    // Advanced DraGuns, ones that already converted a baby, and ones the player
                    // has not engaged do not qualify.
                    if (native == null || native.isAdvanced || native.HasConvertedBaby || !enemy.HasBeenEngaged) continue;
                    engagedNative = true;
                    break;
                }
                if (!engagedNative) continue;
                GameObject source;
                if (!TryResolveCompanionPrefab(proxy.kind, proxy.guid, proxy.itemId, proxy.variant, out source)) continue;
                if (!IsBabyDragunPrefab(source)) continue;
                // Reuses the cached native baby while it is still active, otherwise searches the
                // scene. If one exists, nothing is spawned.
                if (existingNativeBabyDragun == null || !existingNativeBabyDragun.gameObject.activeInHierarchy)
                    existingNativeBabyDragun = FindObjectOfType<BabyDragunController>();
                if (existingNativeBabyDragun != null) return;
                GameObject dummy = proxy.go;
                bool previousSpawnGuard = spawningDummy;
                GameObject replacement;
                // spawningDummy is raised only while the prefab is instantiated and is restored in
                // finally, even if instantiation throws.
                spawningDummy = true;
                try { replacement = Instantiate(source, dummy.transform.position, dummy.transform.rotation); }
                finally { spawningDummy = previousSpawnGuard; }
                replacement.name = dummy.name;
                replacement.transform.localScale = dummy.transform.localScale;
                proxy.babyAnimations = new List<MonoBehaviour>();
                MonoBehaviour[] behaviours = replacement.GetComponentsInChildren<MonoBehaviour>(true);
                // Enabled animators are turned off and remembered, so the proxy keeps setting
                // frames itself until RegisterConvertedBabyDragun turns them back on.
                for (int i = 0; i < behaviours.Length; i++)
                {
                    MonoBehaviour behaviour = behaviours[i];
                    if (!(behaviour is AIAnimator) && !(behaviour is tk2dSpriteAnimator)) continue;
                    if (behaviour.enabled) { proxy.babyAnimations.Add(behaviour); behaviour.enabled = false; }
                }
                SpeculativeRigidbody[] bodies = replacement.GetComponentsInChildren<SpeculativeRigidbody>(true);
                // Collision is turned off on every body so the replacement cannot collide with
                // others.
                for (int i = 0; i < bodies.Length; i++) bodies[i].CollideWithOthers = false;
                dummy.SetActive(false); UnityEngine.Object.Destroy(dummy);
                proxy.go = replacement;
                proxy.sprite = replacement.GetComponentInChildren<tk2dBaseSprite>(true);
                // appliedFrame is set to -1 to clear the record of the frame shown on the old
                // dummy before ApplyCompanionFrame runs on the replacement.
                proxy.appliedFrame = -1;
                ApplyCompanionFrame(proxy);
                SetCompanionProxyVisible(proxy, proxy.visible);
                return;
            }
        }

        /// <summary>
        /// Shows the client view only while the local player's current room has the same base
        /// position as the room in the birth packet. SetActive is called only when that state
        /// changes.
        /// </summary>
        private void UpdateBabyDragunViewRoom(BabyDragunView view)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null ||
                manager.PrimaryPlayer == null || manager.PrimaryPlayer.CurrentRoom == null || view.root == null) return;
            IntVector2 current = manager.PrimaryPlayer.CurrentRoom.area.basePosition;
            bool hidden = current.x != view.roomX || current.y != view.roomY;
            if (hidden == view.hidden) return;
            view.hidden = hidden;
            view.root.SetActive(!hidden);
        }

        /// <summary>
        /// Samples the head into part 0 and each segment into parts 1 to count, then broadcasts
        /// them as one pose. For example, 6 segments give 7 parts.
        /// </summary>
        private void SendBabyDragunPose(BabyDragunHost host)
        {
            if (host == null || host.controller == null) return;
            tk2dBaseSprite head = host.controller.HeadAnimator != null ? host.controller.HeadAnimator.sprite : null;
            int count = host.controller.Segments != null ? host.controller.Segments.Count : 0;
            if (head == null || count < 1 || count > 20) return;
            int total = count + 1;
            SampleBabyDragunPart(head, 0, ref host.parts[0]);
            for (int i = 0; i < count; i++)
            {
                Transform sourceSegment = host.controller.Segments[i];
                tk2dBaseSprite segment = sourceSegment != null ? sourceSegment.GetComponent<tk2dBaseSprite>() : null;
                // A segment without a sprite aborts the pose before nextPoseAt moves, so the next
                // tick tries again.
                if (segment == null) return;
                SampleBabyDragunPart(segment, i + 1, ref host.parts[i + 1]);
            }
            byte[] pose = BabyDragunWire.BuildPose(++host.sequence, host.instanceKey,
                host.companionKey, host.parts, total, host.ownerSlot, WireRevision);
            if (pose != null) BroadcastWorldPacket(pose);
            // Poses are spaced 0.075 seconds apart in unscaled time, about 13 per second.
            host.nextPoseAt = Time.unscaledTime + 0.075f;
        }

        /// <summary>
        /// Fills one pose part from a sprite's world transform. Flag bit 0x01 means the part is
        /// rendered and active, 0x02 means flipped on X, and 0x04 means flipped on Y.
        /// </summary>
        private static void SampleBabyDragunPart(tk2dBaseSprite sprite, int index, ref BabyDragunPart part)
        {
            Transform transform = sprite.transform;
            Vector3 position = transform.position;
            Vector3 lossyScale = transform.lossyScale;
            part.Index = (byte)index;
            part.Flags = 0;
            if (sprite.renderer != null && sprite.renderer.enabled && sprite.gameObject.activeInHierarchy)
                part.Flags |= 0x01;
            if (sprite.FlipX) part.Flags |= 0x02;
            if (sprite.FlipY) part.Flags |= 0x04;
            // unchecked keeps only the low 16 bits of the sprite id.
            part.SpriteId = unchecked((ushort)sprite.spriteId);
            part.X = position.x; part.Y = position.y; part.Z = position.z;
            part.Angle = transform.eulerAngles.z;
            part.ScaleX = lossyScale.x; part.ScaleY = lossyScale.y;
            part.HeightOffGround = sprite.HeightOffGround;
        }

        /// <summary>
        /// Client packet handler. Byte 5 holds the kind, and the header holds the sequence at
        /// offset 8, the instance at 12, the companion key at 16 and the owner slot at byte 20.
        /// </summary>
        private void HandleBabyDragun(byte[] data)
        {
            if (!IsClient || !BabyDragunWire.Valid(data, WireRevision)) return;
            uint instance = BitConverter.ToUInt32(data, 12);
            uint companion = BitConverter.ToUInt32(data, 16);
            uint sequence = BitConverter.ToUInt32(data, 8);
            // Kind 3 is the terminal. The view is retired only if it matches the instance and
            // owner and the terminal is newer, but the companion proxy is removed in every case.
            if (data[5] == 3)
            {
                if (babyDragunView != null && babyDragunView.instanceKey == instance &&
                    babyDragunView.ownerSlot == data[20] && babyDragunView.sequence < sequence)
                    RetireBabyDragunView("terminal");
                RetireBabyDragunProxy(data[20], companion);
                return;
            }
            // Kind 1 is a birth. A repeated birth for the current instance is ignored, and a new
            // view replaces the old one only after it was built.
            if (data[5] == 1)
            {
                if (babyDragunView != null && babyDragunView.instanceKey == instance) return;
                BabyDragunView view = BuildBabyDragunView(data);
                if (view == null) return;
                RetireBabyDragunView("replaced");
                babyDragunView = view;
                // If this client owns the companion, its local orbital is decoupled from the baby
                // dragon and destroyed, so only the mirrored view remains.
                if (data[20] == mySlot)
                    foreach (LocalCompanion local in companionLocalLive)
                    {
                        if (local.key != companion) continue;
                        PlayerOrbital orbital = local.target as PlayerOrbital;
                        if (orbital == null) continue;
                        GameObject surrogate = orbital.gameObject;
                        orbital.DecoupleBabyDragun();
                        UnityEngine.Object.Destroy(surrogate);
                        break;
                    }
                RetireBabyDragunProxy(data[20], companion);
                return;
            }
            // Any other kind is treated as a pose, and it must match the current view and carry a
            // strictly newer sequence. With view sequence 5, a pose with 5 is dropped and one with
            // 6 is applied.
            if (babyDragunView == null || babyDragunView.instanceKey != instance ||
                babyDragunView.companionKey != companion || babyDragunView.ownerSlot != data[20] ||
                babyDragunView.sequence >= sequence) return;
            if (!ApplyBabyDragunPose(babyDragunView, data)) return;
            // The sequence advances only after the pose applied, so a rejected pose does not block
            // a later valid one.
            babyDragunView.sequence = sequence;
        }

        /// <summary>
        /// Builds a sprite-only copy of the baby dragon from the prefab of the item named in the
        /// birth packet. The prefab's segment count must match the packet's count.
        /// </summary>
        private BabyDragunView BuildBabyDragunView(byte[] birth)
        {
            int item = pickupWireMap != null
                ? pickupWireMap.FromWirePickupId(BabyDragunWire.ReadItemId(birth), false) : -1;
            int count = BabyDragunWire.ReadSegmentCount(birth);
            int roomX = BitConverter.ToInt32(birth, 28);
            int roomY = BitConverter.ToInt32(birth, 32);
            PickupObject pickup = item > 0 ? PickupObjectDatabase.GetById(item) : null;
            PlayerOrbitalItem orbitalItem = pickup as PlayerOrbitalItem;
            if (orbitalItem == null || orbitalItem.OrbitalPrefab == null)
            {
                if (++babyDragunBuildRejected <= 8) LogBoth("BABY613 client source rejected item=" + item);
                return null;
            }
            PlayerOrbital orbital = orbitalItem.OrbitalPrefab;
            BabyDragunController source = orbital.GetComponent<BabyDragunController>();
            if (source == null || source.Segments == null || source.HeadAnimator == null ||
                source.HeadAnimator.sprite == null || source.Segments.Count != count)
            {
                if (++babyDragunBuildRejected <= 8) LogBoth("BABY613 client prefab mismatch item=" + item);
                return null;
            }
            // The view root is a new GameObject with a default transform, so the world transforms
            // set from poses are not offset by a parent.
            GameObject root = new GameObject("EtgmBabyDragun_" + BitConverter.ToUInt32(birth, 12));
            tk2dSprite[] sprites = new tk2dSprite[count + 1];
            sprites[0] = CreateBabyDragunSprite(source.HeadAnimator.sprite, "head");
            if (sprites[0] != null) { sprites[0].transform.SetParent(root.transform, true); sprites[0].automaticallyManagesDepth = false; }
            for (int i = 0; i < count; i++)
            {
                tk2dBaseSprite template = source.Segments[i] != null ? source.Segments[i].GetComponent<tk2dBaseSprite>() : null;
                // A missing segment template destroys the partly built root and rejects the whole
                // view.
                if (template == null) { UnityEngine.Object.Destroy(root); if (++babyDragunBuildRejected <= 8) LogBoth("BABY613 client segment source missing"); return null; }
                sprites[i + 1] = CreateBabyDragunSprite(template, "segment_" + i);
                if (sprites[i + 1] != null) { sprites[i + 1].transform.SetParent(root.transform, true); sprites[i + 1].automaticallyManagesDepth = false; }
            }
            BabyDragunView view = new BabyDragunView();
            view.instanceKey = BitConverter.ToUInt32(birth, 12); view.companionKey = BitConverter.ToUInt32(birth, 16);
            view.sequence = BitConverter.ToUInt32(birth, 8); view.ownerSlot = birth[20];
            view.segmentCount = count; view.roomX = roomX; view.roomY = roomY;
            // The view starts inactive and hidden, and its sequence starts at the birth's, so only
            // later poses apply. The first accepted pose runs the room check that can show it.
            view.root = root; view.sprites = sprites; root.SetActive(false); view.hidden = true;
            return view;
        }

        /// <summary>
        /// Creates a standalone sprite with the source's collection, sprite id, depth and tilt
        /// settings, color and sorting. The shared material is copied only when the source uses an
        /// override material.
        /// </summary>
        private static tk2dSprite CreateBabyDragunSprite(tk2dBaseSprite source, string name)
        {
            GameObject go = new GameObject(name);
            go.layer = source.gameObject.layer;
            tk2dSprite sprite = tk2dSprite.AddComponent(go, source.Collection, source.spriteId);
            sprite.IsPerpendicular = source.IsPerpendicular;
            sprite.independentOrientation = source.independentOrientation;
            sprite.ignoresTiltworldDepth = source.ignoresTiltworldDepth;
            sprite.depthUsesTrimmedBounds = source.depthUsesTrimmedBounds;
            sprite.AdditionalFlatForwardPercentage = source.AdditionalFlatForwardPercentage;
            sprite.AdditionalPerpForwardPercentage = source.AdditionalPerpForwardPercentage;
            sprite.HeightOffGround = source.HeightOffGround;
            sprite.color = source.color;
            sprite.renderer.sortingLayerID = source.renderer.sortingLayerID;
            sprite.renderer.sortingOrder = source.renderer.sortingOrder;
            if (source.usesOverrideMaterial)
            {
                sprite.usesOverrideMaterial = true;
                sprite.renderer.sharedMaterial = source.renderer.sharedMaterial;
            }
            return sprite;
        }

        /// <summary>
        /// Applies a pose only if it carries exactly one part per view sprite. Every part is
        /// checked before any sprite changes, so a bad part leaves the whole view as it was.
        /// </summary>
        private bool ApplyBabyDragunPose(BabyDragunView view, byte[] packet)
        {
            int count = BabyDragunWire.ReadPartCount(packet);
            if (view == null || view.sprites == null || count != view.sprites.Length) return false;
            BabyDragunPart[] parts = new BabyDragunPart[count];
            // Parts are placed by their Index field rather than their order in the packet.
            for (int i = 0; i < count; i++) { BabyDragunPart part = BabyDragunWire.ReadPart(packet, i); parts[part.Index] = part; }
            for (int i = 0; i < count; i++)
            {
                tk2dSprite sprite = view.sprites[i]; BabyDragunPart part = parts[i];
                // A sprite id beyond the view sprite's collection rejects the pose, since
                // SetSprite needs a valid definition.
                if (sprite == null || part.SpriteId >= sprite.Collection.spriteDefinitions.Length) return false;
            }
            for (int i = 0; i < count; i++)
            {
                tk2dSprite sprite = view.sprites[i]; BabyDragunPart part = parts[i];
                if (sprite.spriteId != part.SpriteId) sprite.SetSprite(part.SpriteId);
                sprite.transform.position = new Vector3(part.X, part.Y, part.Z);
                sprite.transform.rotation = Quaternion.Euler(0.0f, 0.0f, part.Angle);
                // The host's world scale is applied as local scale, which matches because the root
                // keeps a default transform.
                sprite.transform.localScale = new Vector3(part.ScaleX, part.ScaleY, 1.0f);
                sprite.HeightOffGround = part.HeightOffGround;
                sprite.FlipX = (part.Flags & 0x02) != 0;
                sprite.FlipY = (part.Flags & 0x04) != 0;
                sprite.renderer.enabled = (part.Flags & 0x01) != 0;
            }
            // A pose can change what is shown, so the room visibility is checked again.
            UpdateBabyDragunViewRoom(view);
            return true;
        }

        /// <summary>
        /// Destroys the companion proxy for this slot and key if present, and removes the slot's
        /// table once it is empty.
        /// </summary>
        private void RetireBabyDragunProxy(byte slot, uint companionKey)
        {
            Dictionary<uint, CompanionProxy> owner;
            if (!companionProxies.TryGetValue(slot, out owner)) return;
            CompanionProxy proxy;
            if (owner.TryGetValue(companionKey, out proxy)) DestroyCompanionProxy(owner, companionKey, proxy, "baby converted");
            if (owner.Count == 0) companionProxies.Remove(slot);
        }

        /// <summary>
        /// Broadcasts a terminal packet with the next sequence so clients accept it as newer than
        /// the last pose. babyDragunHost is cleared only if it still refers to this host.
        /// </summary>
        private void EndBabyDragunHost(BabyDragunHost host, string reason)
        {
            if (host == null) return;
            byte[] terminal = BabyDragunWire.BuildTerminal(++host.sequence, host.instanceKey,
                host.companionKey, host.ownerSlot, WireRevision);
            if (terminal != null) BroadcastWorldPacket(terminal);
            if (ReferenceEquals(babyDragunHost, host)) babyDragunHost = null;
            LogBoth("BABY613 host ended instance=" + host.instanceKey + " reason=" + reason);
        }

        private void RetireBabyDragunHost(string reason)
        {
            BabyDragunHost host = babyDragunHost;
            if (host != null) EndBabyDragunHost(host, reason);
        }
    }
}
