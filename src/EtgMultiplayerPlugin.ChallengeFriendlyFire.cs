/*
 * Synchronizes friendly-fire hits from players' shots inside challenge rooms, with the host
 * deciding every outcome. An owner arms each shot (kind 1) and the host relays the arm. A
 * non-owner whose player is touched by a teammate's shot claims the hit (kind 2), and a stop
 * request arrives as kind 3. The host turns claims and stops into hit (4) or stop (5) results,
 * applies them itself and resends them every 0.35 s until each slotted peer acks with 6 or 7,
 * while clients resend their requests until a matching result arrives. Per-shot and per-hit
 * records make sure damage, effects and visuals happen once per hit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BepInEx.BaseUnityPlugin
    {
        const float GenAuthorityWaitSeconds = 90f;
        /// <summary>
        /// Armed shots keyed by PlayerShotKey of owner slot and shot id. Each record holds the
        /// contact data, the per-slot claim bitmask and the queued victims used by the host and by
        /// the local touch test.
        /// </summary>
        readonly Dictionary<ulong, ChallengeFriendlyFireArmedShot> challengeFriendlyFireArmed
            = new Dictionary<ulong, ChallengeFriendlyFireArmedShot>();
        /// <summary>
        /// Per-shot outcome, created on the first result for a shot. Once Stopped is set, later
        /// claims, hits and results for that shot are ignored.
        /// </summary>
        readonly Dictionary<ulong, ChallengeFriendlyFireShotResult> challengeFriendlyFireResults
            = new Dictionary<ulong, ChallengeFriendlyFireShotResult>();
        /// <summary>
        /// Client-side requests still waiting for a host result. The tick resends them to the host
        /// every 0.35 s.
        /// </summary>
        readonly List<ChallengeFriendlyFireRequest> challengeFriendlyFireRequests
            = new List<ChallengeFriendlyFireRequest>();
        /// <summary>
        /// Host-side results that some peer has not acked yet, kept in creation order. That order
        /// decides which result for a shot each peer receives first.
        /// </summary>
        readonly List<ChallengeFriendlyFireDelivery> challengeFriendlyFireDeliveries
            = new List<ChallengeFriendlyFireDelivery>();
        /// <summary>
        /// Scratch list of recipients found gone during a tick. They are removed after the
        /// dictionary foreach, because removing entries inside it would throw.
        /// </summary>
        readonly List<PeerHandle> challengeFriendlyFireDepartedRecipients = new List<PeerHandle>();
        /// <summary>
        /// Scratch snapshot of the armed keys, so the armed dictionary can change while the tick
        /// walks it.
        /// </summary>
        readonly List<ulong> challengeFriendlyFireTickKeys = new List<ulong>();
        /// <summary>
        /// Keyed by player slot. Its transform stands in as the impact target when no rigidbody is
        /// known for the victim.
        /// </summary>
        readonly Dictionary<int, GameObject> ghosts = new Dictionary<int, GameObject>();
        /// <summary>
        /// Teammates' live shots, keyed like the armed dictionary. The touch test and the knockback
        /// source read from it.
        /// </summary>
        readonly Dictionary<ulong, PlayerShot> teammateShots = new Dictionary<ulong, PlayerShot>();
        /// <summary>
        /// Rigidbodies of remote players keyed by slot, used as the impact target for hits on other
        /// players.
        /// </summary>
        readonly Dictionary<int, SpeculativeRigidbody> remoteTargetBodies
            = new Dictionary<int, SpeculativeRigidbody>();

        /// <summary>
        /// Client handler for packets from the host. Arms are kept only when a room group of the
        /// same generation is locally active, so stale arms are dropped. Results are applied first
        /// and then acked with the same identity fields and zero damage.
        /// </summary>
        void HandleChallengeFriendlyFirePacket(byte[] packet)
        {
            if (!IsClient || !sessionStarted) return;
            ChallengeFriendlyFireWire.Event value;
            if (!ChallengeFriendlyFireWire.TryRead(packet, out value)) return;
            if (value.Kind == 1)
            {
                // The client arms its own shots itself, so the host's relayed echo of its own arm
                // is ignored.
                if (value.OwnerSlot == mySlot) return;
                ChallengeRoomGroup group;
                if (!challengeRoomGroups.TryGetValue(value.Room, out group)
                    || group.Generation != value.Generation || !group.LocalActive)
                {
                    return;
                }
                ChallengeFriendlyFireRemember(value);
            }
            else if (value.Kind == 4 || value.Kind == 5)
            {
                // ApplyResult dedupes repeats, so a resent result is harmless here. The ack is
                // still sent each time, so the host can stop resending to this client.
                ChallengeFriendlyFireApplyResult(value);
                // The loop runs backwards so RemoveAt skips nothing. A request is retired when the
                // result stops the shot, when the shot is not piercing (flag bit 4 clear, so no
                // later hit can follow), or when it was our own claim and we are the named victim.
                // A piercing hit on another player leaves our claim pending.
                for (int i = challengeFriendlyFireRequests.Count - 1; i >= 0; i--)
                {
                    var request = challengeFriendlyFireRequests[i].Value;
                    if (request.OwnerSlot != value.OwnerSlot
                        || request.ShotId != value.ShotId
                        || request.Generation != value.Generation
                        || request.Room != value.Room)
                    {
                        continue;
                    }
                    if (value.Kind == 5
                        || (value.Flags & 4) == 0
                        || (request.Kind == 2 && value.VictimSlot == mySlot))
                    {
                        challengeFriendlyFireRequests.RemoveAt(i);
                    }
                }
                // Kind 4 maps to ack 6 and kind 5 maps to ack 7. The host matches acks by kind,
                // owner, shot id, room, generation and hit index.
                value.Kind = value.Kind == 4 ? (byte)6 : (byte)7;
                value.Damage = 0f;
                SendWorldPacket(ChallengeFriendlyFireWire.Build(
                    Magic, WireRevision, value), manualPeer);
            }
        }

        /// <summary>
        /// Host handler for a client connection that holds an assigned slot. It processes acks,
        /// owner arms, victim claims and stop requests.
        /// </summary>
        void HandleClientChallengeFriendlyFirePacket(byte[] packet, Peer connection)
        {
            if (IsClient || !hosting || connection == null || connection.assignedSlot <= 0) return;
            ChallengeFriendlyFireWire.Event value;
            if (!ChallengeFriendlyFireWire.TryRead(packet, out value)) return;
            if (value.Kind == 6 || value.Kind == 7)
            {
                // A matching delivery drops this connection only if the binding recorded when the
                // result was created equals the connection's current originBinding. An ack
                // therefore counts only for the connection that was bound at that time.
                byte resultKind = value.Kind == 6 ? (byte)4 : (byte)5;
                for (int i = challengeFriendlyFireDeliveries.Count - 1; i >= 0; i--)
                {
                    ChallengeFriendlyFireDelivery delivery = challengeFriendlyFireDeliveries[i];
                    var deliveredValue = delivery.Value;
                    uint binding;
                    if (deliveredValue.Kind == resultKind
                        && deliveredValue.OwnerSlot == value.OwnerSlot
                        && deliveredValue.ShotId == value.ShotId
                        && deliveredValue.Room == value.Room
                        && deliveredValue.Generation == value.Generation
                        && deliveredValue.HitIndex == value.HitIndex
                        && delivery.Recipients.TryGetValue(connection.handle, out binding)
                        && binding == connection.originBinding)
                    {
                        delivery.Recipients.Remove(connection.handle);
                        if (delivery.Recipients.Count == 0)
                        {
                            challengeFriendlyFireDeliveries.RemoveAt(i);
                        }
                    }
                }
            }
            else if (value.Kind == 1)
            {
                // An owner may arm only its own slot's shots, and only in an existing, not
                // force-stopped group of the same generation that lists it as a participant.
                if (value.OwnerSlot != connection.assignedSlot) return;
                ChallengeRoomGroup group;
                if (!challengeRoomGroups.TryGetValue(value.Room, out group)
                    || group.Generation != value.Generation || group.ForceStopped
                    || !group.Participants.Exists(member => member.Slot == value.OwnerSlot))
                {
                    return;
                }
                // Remember returns null when it refuses the arm. Otherwise the arm is relayed to
                // every peer.
                var armed = ChallengeFriendlyFireRemember(value);
                if (armed == null) return;
                BroadcastWorldPacket(packet);
                // A piercing hit sets HitPending and queues later claims. When an arm comes back
                // with no hit pending, one queued claim is accepted, using the contact data stored
                // with that claim.
                if (!armed.HitPending && armed.PendingVictims.Count > 0)
                {
                    var pendingVictim = armed.PendingVictims.Dequeue();
                    ChallengeFriendlyFireAcceptResult(
                        armed, 4,
                        pendingVictim.VictimSlot,
                        new Vector2(pendingVictim.ContactX, pendingVictim.ContactY),
                        new Vector3(
                            pendingVictim.ShotX, pendingVictim.ShotY,
                            pendingVictim.ShotZ),
                        new Vector2(pendingVictim.CenterX, pendingVictim.CenterY));
                }
            }
            else if (value.Kind == 2 || value.Kind == 3)
            {
                // Claims and stop requests need an armed record, a shot that is not yet stopped,
                // and a sender who participates in the shot's room group.
                ulong key = PlayerShotKey(value.OwnerSlot, value.ShotId);
                ChallengeFriendlyFireShotResult finishedResult;
                if (challengeFriendlyFireResults.TryGetValue(key, out finishedResult)
                    && finishedResult.Stopped)
                {
                    return;
                }
                ChallengeFriendlyFireArmedShot armed;
                if (!challengeFriendlyFireArmed.TryGetValue(key, out armed))
                {
                    return;
                }
                ChallengeRoomGroup group = ChallengeFriendlyFireGroup(
                    armed.RoomKey, armed.Generation);
                if (group == null || !group.Participants.Exists(
                    member => member.Slot == connection.assignedSlot))
                {
                    return;
                }
                if (value.Kind == 2)
                {
                    // An owner cannot hit itself. ClaimedVictims is a per-slot bitmask, so each
                    // slot claims a given shot once. For example, slot 2 sets bit value 4, and a
                    // second claim from slot 2 finds that bit and returns.
                    if (value.OwnerSlot == connection.assignedSlot
                        || (armed.ClaimedVictims & (1 << connection.assignedSlot)) != 0)
                    {
                        return;
                    }
                    armed.ClaimedVictims |= (byte)(1 << connection.assignedSlot);
                    // While an earlier piercing hit is waiting for the next arm, the claim is
                    // queued with the sender's slot stamped as the victim.
                    if (armed.HitPending)
                    {
                        value.VictimSlot = (byte)connection.assignedSlot;
                        armed.PendingVictims.Enqueue(value);
                    }
                    else
                    {
                        ChallengeFriendlyFireAcceptResult(
                            armed, 4,
                            connection.assignedSlot,
                            new Vector2(value.ContactX, value.ContactY),
                            new Vector3(value.ShotX, value.ShotY, value.ShotZ),
                            new Vector2(value.CenterX, value.CenterY));
                    }
                }
                else
                {
                    // A kind 3 request becomes a stop result with no victim and zero contact
                    // vectors.
                    ChallengeFriendlyFireAcceptResult(
                        armed, 5, 0);
                }
            }
        }

        void TickChallengeFriendlyFire(float dt)
        {
            if (!sessionStarted) return;
            // Client retries. Requests whose room group is gone are dropped. The rest go to the
            // host at most every 0.35 s of unscaled time, so slow motion or a zero time scale does
            // not stall them.
            for (int i = challengeFriendlyFireRequests.Count - 1; i >= 0; i--)
            {
                var request = challengeFriendlyFireRequests[i];
                if (ChallengeFriendlyFireGroup(request.Value.Room, request.Value.Generation) == null)
                {
                    challengeFriendlyFireRequests.RemoveAt(i);
                    continue;
                }
                if (Time.unscaledTime < request.NextSend) continue;
                SendWorldPacket(ChallengeFriendlyFireWire.Build(
                    Magic, WireRevision, request.Value), manualPeer);
                request.NextSend = Time.unscaledTime
                    + 0.35f;
            }
            // Host retries, tracked per recipient. A delivery whose room group is gone is dropped
            // entirely.
            for (int i = challengeFriendlyFireDeliveries.Count - 1; i >= 0; i--)
            {
                ChallengeFriendlyFireDelivery delivery = challengeFriendlyFireDeliveries[i];
                var deliveredValue = delivery.Value;
                if (ChallengeFriendlyFireGroup(deliveredValue.Room, deliveredValue.Generation) == null)
                {
                    challengeFriendlyFireDeliveries.RemoveAt(i);
                    continue;
                }
                challengeFriendlyFireDepartedRecipients.Clear();
                foreach (var recipient in delivery.Recipients)
                {
                    Peer connected;
                    // A recipient counts as departed when it has left peers, or when its binding
                    // changed because a different connection now holds the handle.
                    if (!peers.TryGetValue(recipient.Key, out connected)
                        || connected.originBinding != recipient.Value)
                    {
                        challengeFriendlyFireDepartedRecipients.Add(recipient.Key);
                        continue;
                    }
                    // All recipients of a delivery share one NextSend, which is rescheduled after
                    // this loop.
                    if (Time.unscaledTime < delivery.NextSend) continue;
                    // Earlier entries were created first. If an older delivery for the same shot
                    // still waits on this recipient, this one is held back, so each peer gets a
                    // shot's results in creation order. For example, a stop created after a hit is
                    // not sent to a peer until that peer acks the hit.
                    bool heldByHigherPriority = false;
                    for (int j = 0; j < i; j++)
                    {
                        ChallengeFriendlyFireDelivery other = challengeFriendlyFireDeliveries[j];
                        var otherValue = other.Value;
                        if (otherValue.OwnerSlot == deliveredValue.OwnerSlot
                            && otherValue.ShotId == deliveredValue.ShotId
                            && other.Recipients.ContainsKey(recipient.Key))
                        {
                            heldByHigherPriority = true;
                            break;
                        }
                    }
                    if (!heldByHigherPriority)
                    {
                        SendWorldPacket(ChallengeFriendlyFireWire.Build(
                            Magic, WireRevision, delivery.Value), recipient.Key);
                    }
                }
                foreach (PeerHandle departed in challengeFriendlyFireDepartedRecipients)
                {
                    delivery.Recipients.Remove(departed);
                }
                if (delivery.Recipients.Count == 0)
                {
                    challengeFriendlyFireDeliveries.RemoveAt(i);
                }
                else if (Time.unscaledTime >= delivery.NextSend)
                {
                    delivery.NextSend = Time.unscaledTime
                        + 0.35f;
                }
            }
            // The keys are copied first, because SendArm and AcceptResult run inside the loop. The
            // TryGetValue then skips any key removed meanwhile.
            challengeFriendlyFireTickKeys.Clear();
            foreach (var entry in challengeFriendlyFireArmed)
            {
                challengeFriendlyFireTickKeys.Add(entry.Key);
            }
            for (int entryIndex = 0; entryIndex < challengeFriendlyFireTickKeys.Count;
                entryIndex++)
            {
                ulong key = challengeFriendlyFireTickKeys[entryIndex];
                ChallengeFriendlyFireArmedShot armed;
                if (!challengeFriendlyFireArmed.TryGetValue(key, out armed)) continue;
                ChallengeRoomGroup group = ChallengeFriendlyFireGroup(
                    armed.RoomKey, armed.Generation);
                if (group == null)
                {
                    challengeFriendlyFireArmed.Remove(key);
                    continue;
                }
                // The host acts as slot 0, and clients use their assigned slot.
                int localSlot = IsClient ? mySlot : 0;
                // The owner side runs no touch test. It only re-arms whenever NextArmAt comes due,
                // until the shot's visual ends.
                if (armed.OwnerSlot == localSlot)
                {
                    if (!armed.VisualEnded && Time.unscaledTime >= armed.NextArmAt)
                    {
                        ChallengeFriendlyFireSendArm(armed);
                    }
                    continue;
                }
                // Each armed shot produces at most one local claim. It is skipped once a claim was
                // sent, once the local player was already hit by it, or once its visual is over.
                if (armed.VisualEnded || armed.ClaimSent || armed.VictimConsumed)
                {
                    continue;
                }
                PlayerController local = GameManager.Instance.PrimaryPlayer;
                if (!ChallengeFriendlyFireLocalPlayerEligible(local, group))
                {
                    continue;
                }
                PlayerShot shot;
                if (!teammateShots.TryGetValue(key, out shot)
                    || !ChallengeFriendlyFireShotTouchesPlayer(armed, shot, local))
                {
                    continue;
                }
                // ClaimSent is set before the request goes out, so the next tick does not raise
                // the same claim again.
                armed.ClaimSent = true;
                // A client asks the host. The host needs no request: it claims as slot 0 directly,
                // queueing behind a pending piercing hit just as a client's claim would.
                if (IsClient)
                {
                    SendChallengeFriendlyFireRequest(
                        armed, 2);
                }
                else if (armed.HitPending)
                {
                    armed.ClaimedVictims |= (byte)(1 << localSlot);
                    // The queued event carries only the victim and contact fields. On acceptance
                    // the shot's identity comes from the armed record.
                    armed.PendingVictims.Enqueue(new ChallengeFriendlyFireWire.Event
                    {
                        VictimSlot = (byte)localSlot,
                        ContactX = armed.Contact.x,
                        ContactY = armed.Contact.y,
                        ShotX = armed.HitPosition.x,
                        ShotY = armed.HitPosition.y,
                        ShotZ = armed.HitPosition.z,
                        CenterX = armed.HitCenter.x,
                        CenterY = armed.HitCenter.y
                    });
                }
                else
                {
                    ChallengeFriendlyFireAcceptResult(
                        armed, 4,
                        0, armed.Contact, armed.HitPosition, armed.HitCenter);
                }
            }
        }

        /// <summary>
        /// Tests the local player's hitbox against copies of the shot prefab's enabled pixel
        /// colliders, placed on the teammate shot's visual. The copies are built once per armed
        /// shot and cached in ContactColliders, then regenerated from the visual's current
        /// transform on every call. Missing hitbox, visual, prefab or colliders give false. The
        /// first copy that may collide and overlaps records Contact, HitPosition and HitCenter, and
        /// the method returns true.
        /// </summary>
        bool ChallengeFriendlyFireShotTouchesPlayer(
            ChallengeFriendlyFireArmedShot armed, PlayerShot shot, PlayerController local)
        {
            PixelCollider victim = local.specRigidbody.HitboxPixelCollider;
            if (victim == null || shot.visual == null) return false;
            Projectile template = ResolvePlayerShotPrefab(shot.frame);
            if (template == null || template.specRigidbody == null
                || template.specRigidbody.PixelColliders == null)
            {
                return false;
            }
            if (armed.ContactColliders == null)
            {
                armed.ContactColliders = new List<PixelCollider>();
                foreach (PixelCollider source in template.specRigidbody.PixelColliders)
                {
                    if (!source.Enabled) continue;
                    // Carry the whole contact frame verbatim.
                    armed.ContactColliders.Add(new PixelCollider
                    {
                        Enabled = source.Enabled,
                        CollisionLayer = source.CollisionLayer,
                        CollisionLayerCollidableOverride = source.CollisionLayerCollidableOverride,
                        CollisionLayerIgnoreOverride = source.CollisionLayerIgnoreOverride,
                        IsTrigger = source.IsTrigger,
                        ColliderGenerationMode = source.ColliderGenerationMode,
                        BagleUseFirstFrameOnly = source.BagleUseFirstFrameOnly,
                        SpecifyBagelFrame = source.SpecifyBagelFrame,
                        BagelColliderNumber = source.BagelColliderNumber,
                        ManualOffsetX = source.ManualOffsetX,
                        ManualOffsetY = source.ManualOffsetY,
                        ManualWidth = source.ManualWidth,
                        ManualHeight = source.ManualHeight,
                        ManualDiameter = source.ManualDiameter,
                        ManualLeftX = source.ManualLeftX,
                        ManualLeftY = source.ManualLeftY,
                        ManualRightX = source.ManualRightX,
                        ManualRightY = source.ManualRightY,
                        Sprite = shot.visual
                    });
                }
            }
            for (int i = 0; i < armed.ContactColliders.Count; i++)
            {
                PixelCollider projectileBox = armed.ContactColliders[i];
                projectileBox.Sprite = shot.visual;
                projectileBox.Regenerate(shot.visual.transform, true, true);
                if (!projectileBox.CanCollideWith(victim, false)
                    || !projectileBox.Overlaps(victim))
                {
                    continue;
                }
                // Contact is the middle of the overlap rectangle. A projectile box (1,1)-(3,3) and
                // a victim box (2,0)-(5,2) give bottom-left (2,1), top-right (3,2) and contact
                // (2.5,1.5).
                armed.Contact = (Vector2.Max(
                        projectileBox.UnitBottomLeft, victim.UnitBottomLeft)
                    + Vector2.Min(
                        projectileBox.UnitTopRight, victim.UnitTopRight)) * 0.5f;
                armed.HitPosition = shot.visual.transform.position;
                armed.HitCenter = projectileBox.UnitCenter;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every caller here runs on the host. Turns an accepted claim (kind 4) or stop (kind 5)
        /// into a result, applies it locally, then sends it and tracks acks for each slotted peer.
        /// Nothing happens once the shot is stopped. The optional vectors stay zero for stops.
        /// </summary>
        void ChallengeFriendlyFireAcceptResult(
            ChallengeFriendlyFireArmedShot armed,
            byte kind,
            int victimSlot,
            Vector2 contact = new Vector2(),
            Vector3 shotPosition = new Vector3(),
            Vector2 shotCenter = new Vector2())
        {
            ulong key = PlayerShotKey(armed.OwnerSlot, armed.ShotId);
            ChallengeFriendlyFireShotResult state;
            if (challengeFriendlyFireResults.TryGetValue(key, out state)
                && state.Stopped) return;
            // Flag bit 4 marks a piercing shot. A piercing hit sets HitPending, so further claims
            // wait in PendingVictims until the owner arms the next hit.
            bool piercing = (armed.Flags & 4) != 0;
            if (kind == 4 && piercing)
            {
                armed.HitPending = true;
            }
            var value = new ChallengeFriendlyFireWire.Event
            {
                OwnerSlot = (byte)armed.OwnerSlot,
                Kind = kind,
                Room = armed.RoomKey,
                Generation = armed.Generation,
                ShotId = armed.ShotId,
                Damage = kind == 4 ? armed.Damage : 0f,
                VictimSlot = (byte)victimSlot,
                Flags = armed.Flags,
                DamageTypes = armed.DamageTypes,
                HitIndex = armed.HitIndex,
                Source = armed.Source,
                ContactX = contact.x,
                ContactY = contact.y,
                ShotX = shotPosition.x,
                ShotY = shotPosition.y,
                ShotZ = shotPosition.z,
                CenterX = shotCenter.x,
                CenterY = shotCenter.y
            };
            // Status effects are rolled once here, so every peer applies the same outcome. Bit 1
            // survives only if the roll is below SpeedChance, and bit 2 only if it is below
            // FireChance. With SpeedChance 0.3, a roll of 0.7 clears bit 1 through mask 254, while
            // a roll of 0.1 keeps it.
            if (kind == 4)
            {
                if ((value.Source.Effects & 1) != 0
                    && UnityEngine.Random.value >= value.Source.SpeedChance)
                {
                    value.Source.Effects &= 254;
                }
                if ((value.Source.Effects & 2) != 0
                    && UnityEngine.Random.value >= value.Source.FireChance)
                {
                    value.Source.Effects &= 253;
                }
            }
            ChallengeFriendlyFireApplyResult(value);
            // The first send happens just below, so the first retry is scheduled 0.35 s out.
            var delivery = new ChallengeFriendlyFireDelivery
            {
                Value = value,
                NextSend = Time.unscaledTime + 0.35f
            };
            // Bind recipients to their current connection at result creation. A replacement handle can reuse the same room slot.
            foreach (var recipient in peers)
            {
                // Only peers with an assigned slot are tracked for acks. Each one is stored with
                // its originBinding at this moment.
                if (recipient.Value.assignedSlot > 0)
                {
                    delivery.Recipients.Add(recipient.Key, recipient.Value.originBinding);
                }
            }
            byte[] packet = ChallengeFriendlyFireWire.Build(
                Magic, WireRevision, value);
            // A retained result for the same shot goes first, so a new result must wait behind it.
            if (challengeFriendlyFireDeliveries.Exists(existing =>
                    existing.Value.OwnerSlot == value.OwnerSlot
                    && existing.Value.ShotId == value.ShotId))
            {
                // Recipients still owed an older result for this shot get nothing now. The tick
                // sends this result to them once the older one is acked or they drop.
                foreach (var waitingRecipient in delivery.Recipients)
                {
                    byte[] recipientPacket = packet;
                    KeyValuePair<PeerHandle, uint> recipient = waitingRecipient;
                    if (!challengeFriendlyFireDeliveries.Exists(
                            existing => existing.Value.OwnerSlot == value.OwnerSlot
                            && existing.Value.ShotId == value.ShotId
                            && existing.Recipients.ContainsKey(recipient.Key)))
                    {
                        SendWorldPacket(
                            recipientPacket, recipient.Key);
                    }
                }
            }
            else
            {
                BroadcastWorldPacket(packet);
            }
            // The delivery is kept only if some peer must ack it. It is added after the existence
            // check above, so it never blocks its own first send.
            if (delivery.Recipients.Count > 0)
            {
                challengeFriendlyFireDeliveries.Add(delivery);
            }
        }

        /// <summary>
        /// Applies a hit or stop result on any peer, the host included. The per-shot state and the
        /// per-hit-index record make each side effect happen at most once, even when the same
        /// result arrives many times. Those effects are stopping or advancing the owner's shot,
        /// local damage, and the impact presentation.
        /// </summary>
        void ChallengeFriendlyFireApplyResult(ChallengeFriendlyFireWire.Event value)
        {
            if (value.Kind != 4
                && value.Kind != 5) return;
            ulong key = PlayerShotKey(value.OwnerSlot, value.ShotId);
            ChallengeFriendlyFireShotResult state;
            if (!challengeFriendlyFireResults.TryGetValue(key, out state))
            {
                state = new ChallengeFriendlyFireShotResult();
                challengeFriendlyFireResults.Add(key, state);
            }
            int localSlot = IsClient ? mySlot : 0;
            if (value.Kind == 5)
            {
                // A stop is applied once, and only the owner's peer stops its live shot.
                if (state.Stopped) return;
                state.Stopped = true;
                if (value.OwnerSlot == localSlot && !state.LocalShotStopped)
                {
                    state.LocalShotStopped = true;
                    ChallengeFriendlyFireStopLocalShot(value.OwnerSlot, value.ShotId);
                }
                ChallengeFriendlyFireFinishShot(key);
                return;
            }
            if (state.Stopped) return;
            ChallengeFriendlyFireHitResult hitState;
            if (!state.Hits.TryGetValue(value.HitIndex, out hitState))
            {
                hitState = new ChallengeFriendlyFireHitResult { Value = value };
                state.Hits.Add(value.HitIndex, hitState);
            }
            else
            {
                // A repeated result reuses the first copy, which owns damage and sound.
                value = hitState.Value;
            }
            // Source.Kind packs an index behind a tag. When Kind >> 6 is 1 (64..127), the low six
            // bits are a projectile index. When Kind >> 4 is 1 (16..31), the low four bits are a
            // basis index. Otherwise both are 0. Kind 70 gives projectile 6 and basis 0, and Kind
            // 20 gives projectile 0 and basis 4.
            int derivedProjectile = (value.Source.Kind >> 6) == 1 ? (value.Source.Kind & 63) : 0;
            int derivedBasis = (value.Source.Kind >> 4) == 1 ? (value.Source.Kind & 15) : 0;
            PlayerShotVariantDefinition knownVariant = ResolvePlayerShotVariant(
                value.Source.VariantProfile, value.Source.VariantA, value.Source.VariantB, value.Source.VariantC,
                value.Source.VariantD, derivedProjectile, derivedBasis);
            Projectile prefab = ResolvePlayerShotPrefab(new NetworkProjectile
            {
                template = value.Source.Template,
                @module = value.Source.Module,
                variant = value.Source.Variant,
                kind = value.Source.Kind,
                variantDefinition = knownVariant
            });
            Vector2 velocity = new Vector2(value.Source.VelocityX, value.Source.VelocityY);
            // Only the named victim takes damage, once per hit index. Its own copy of the owner's
            // shot is marked consumed so it makes no further claim.
            if (value.VictimSlot == localSlot && !hitState.LocalDamageApplied)
            {
                hitState.LocalDamageApplied = true;
                ChallengeFriendlyFireArmedShot armedForLocalVisual;
                if (challengeFriendlyFireArmed.TryGetValue(key, out armedForLocalVisual))
                {
                    armedForLocalVisual.VictimConsumed = true;
                    // The victim sees the owner's shot locally. A separate echoed projectile would paint the bullet twice.
                    ChallengeFriendlyFireSuppressLocalShotVisual(value.OwnerSlot, value.ShotId);
                }
                ChallengeRoomGroup group = ChallengeFriendlyFireGroup(value.Room, value.Generation);
                PlayerController local = GameManager.Instance.PrimaryPlayer;
                // The damage source string embeds the owner slot. Flag bit 1 selects the BossStomp
                // category, and flag bit 2 feeds the final ApplyDamage argument.
                if (ChallengeFriendlyFireLocalPlayerEligible(local, group))
                {
                    PlayerShot shot;
                    teammateShots.TryGetValue(key, out shot);
                    local.healthHaver.ApplyDamage(
                        value.Damage, velocity,
                        "etgm-friendly-fire-" + value.OwnerSlot,
                        (CoreDamageTypes)value.DamageTypes,
                        (value.Flags & 1) != 0 ? DamageCategory.BossStomp : DamageCategory.Normal,
                        false, local.specRigidbody.HitboxPixelCollider,
                        (value.Flags & 2) != 0);
                    // No status effects are applied on a lethal hit. A resolved variant supplies
                    // its own hit effects. Otherwise the prefab's effects apply by effect bits 1
                    // (speed), 2 (fire) and 4 (the item effect fetched below).
                    bool lethal = local.healthHaver.IsDead;
                    if (!lethal && knownVariant != null)
                    {
                        ApplyPlayerShotHitEffectsToPlayer(
                            local, knownVariant, velocity.normalized);
                    }
                    else if (!lethal && prefab != null)
                    {
                        if ((value.Source.Effects & 1) != 0)
                        {
                            local.ApplyEffect(prefab.speedEffect);
                        }
                        if ((value.Source.Effects & 2) != 0)
                        {
                            GameActorFireEffect fire = prefab.fireEffect;
                            // FireSource 0 keeps the prefab's fire effect, 1 takes it from the
                            // prefab's synergy processor, and 2 takes it from the goop definition.
                            // A missing goop means no fire.
                            if (value.Source.FireSource == 1)
                            {
                                fire = prefab.GetComponent<ModifyProjectileSynergyProcessor>().FireEffect;
                            }
                            else if (value.Source.FireSource == 2)
                            {
                                GoopDefinition goop = ResolveGoopDefinition(value.Source.FireGoop, 0);
                                fire = goop == null ? null : goop.fireEffect;
                            }
                            if (fire != null) local.ApplyEffect(fire);
                        }
                        if ((value.Source.Effects & 4) != 0)
                        {
                            local.ApplyEffect(((BulletStatusEffectItem)PickupObjectDatabase.GetById(295)).FireModifierEffect);
                        }
                    }
                    SpeculativeRigidbody localBody = local.specRigidbody;
                    KnockbackDoer localKnockback = localBody.knockbackDoer;
                    if (localKnockback != null)
                    {
                        // Knockback is scaled by deathMultiplier when the hit was lethal. The
                        // teammate's shot visual is passed as the source when it still exists.
                        localKnockback.ApplySourcedKnockback(
                            new Vector2(value.Source.KnockbackX, value.Source.KnockbackY),
                            value.Source.Force * (lethal ? localKnockback.deathMultiplier : 1f),
                            shot != null && shot.visual != null ? shot.visual.gameObject : null,
                            false);
                    }
                }
            }
            // The impact presentation plays once per hit on every peer, whether or not that peer
            // was the victim.
            if (!hitState.ImpactPlayed)
            {
                hitState.ImpactPlayed = true;
                SpeculativeRigidbody target;
                if (value.VictimSlot == localSlot)
                {
                    target = GameManager.Instance.PrimaryPlayer.specRigidbody;
                }
                else
                {
                    remoteTargetBodies.TryGetValue(value.VictimSlot, out target);
                }
                if (prefab != null && !prefab.SuppressHitEffects && prefab.hitEffects != null)
                {
                    ProjectileImpactVFXPool pool = prefab.hitEffects;
                    Vector3 contactPoint = new Vector2(value.ContactX, value.ContactY).ToVector3ZUp(-1f);
                    Vector2 collisionOutwardDirection = (-velocity).normalized;
                    // The midair path spawns the pool's override VFX at the shot position, copying
                    // rotation, flip, height and motion as the pool's settings ask.
                    if (pool.alwaysUseMidair)
                    {
                        if (!pool.suppressMidairDeathVfx)
                        {
                            GameObject spawned = SpawnManager.SpawnVFX(
                                pool.overrideMidairDeathVFX,
                                new Vector3(value.ShotX, value.ShotY, value.ShotZ),
                                pool.midairInheritsRotation
                                    ? Quaternion.Euler(0f, 0f, value.Source.Angle) : Quaternion.identity);
                            var debrisForwarder = spawned.GetComponent<BraveBehaviour>();
                            if (pool.midairInheritsFlip)
                            {
                                debrisForwarder.sprite.FlipX = (value.Source.Flip & 1) != 0;
                                debrisForwarder.sprite.FlipY = (value.Source.Flip & 2) != 0;
                            }
                            if (pool.overrideMidairZHeight != -1)
                            {
                                debrisForwarder.sprite.HeightOffGround = pool.overrideMidairZHeight;
                            }
                            if (pool.midairInheritsVelocity)
                            {
                                Vector2 source = new Vector2(value.Source.MotionX, value.Source.MotionY);
                                if (debrisForwarder.debris != null)
                                {
                                    debrisForwarder.debris.Trigger(
                                        source.ToVector3ZUp(0.5f), 0.1f, 1f);
                                }
                                else
                                {
                                    SimpleMover mover = spawned.GetOrAddComponent<SimpleMover>();
                                    mover.velocity = source * 0.4f;
                                    if (debrisForwarder.spriteAnimator != null)
                                    {
                                        // duration is frames divided by fps, and the acceleration
                                        // brings the mover to rest as the clip ends. For example,
                                        // 8 frames at 16 fps last 0.5 s, so source motion (4,0)
                                        // gives velocity (1.6,0) and acceleration (-3.2,0).
                                        float duration = debrisForwarder.spriteAnimator.DefaultClip.frames.Length
                                            / debrisForwarder.spriteAnimator.DefaultClip.fps;
                                        mover.acceleration = -mover.velocity / duration;
                                    }
                                }
                            }
                            else if (debrisForwarder.debris != null)
                            {
                                debrisForwarder.debris.Trigger(
                                    new Vector3(
                                        UnityEngine.Random.value * 2f - 1f,
                                        UnityEngine.Random.value * 2f - 1f, 5f),
                                    0.1f, 1f);
                            }
                            if (debrisForwarder.particleSystem != null)
                            {
                                spawned.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                            }
                        }
                    }
                    else
                    {
                        // When no rigidbody is known for the victim, the ghost for that slot is
                        // used as the target if one exists.
                        Transform target2 = target != null ? target.transform : null;
                        if (target2 == null && ghosts.TryGetValue(value.VictimSlot, out var ghost))
                        {
                            target2 = ghost.transform;
                        }
                        // Damage was already applied above; this plays only the impact presentation.
                        pool.HandleEnemyImpact(
                            contactPoint, 0f, target2,
                            collisionOutwardDirection, velocity,
                            (value.Flags & 4) == 0);
                    }
                }
                // Projectile death VFX plays only for non-piercing shots. It is skipped on the
                // owner's peer while its own local shot still exists, since that is treated as a
                // duplicate effect.
                if ((value.Flags & 4) == 0 && prefab != null && prefab.hitEffects != null
                    && prefab.hitEffects.HasProjectileDeathVFX)
                {
                    bool duplicateLocalEffect = value.OwnerSlot == localSlot
                        && ChallengeFriendlyFireFindLocalShot(
                            value.OwnerSlot, value.ShotId) != null;
                    if (!duplicateLocalEffect)
                    {
                        prefab.hitEffects.HandleProjectileDeathVFX(
                            (prefab.hitEffects.CenterDeathVFXOnProjectile
                                ? new Vector2(value.CenterX, value.CenterY)
                                : new Vector2(value.ContactX, value.ContactY)),
                            0f, null, -velocity.normalized, velocity, false);
                    }
                }
            }
            // The owner's peer advances its live shot once per hit index.
            if (value.OwnerSlot == localSlot && !hitState.LocalShotAdvanced)
            {
                hitState.LocalShotAdvanced = true;
                ChallengeFriendlyFireAdvanceOwnerShot(key, value);
            }
            // A non-piercing hit ends the shot, and the shot's tracking is then finished here.
            if ((value.Flags & 4) == 0) state.Stopped = true;
            if (state.Stopped) ChallengeFriendlyFireFinishShot(key);
        }
    }
}
