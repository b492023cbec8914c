/*
 * Keeps a timed slow-down of one enemy in step across the multiplayer session, and draws a HUD
 * panel describing the nearest interactable object. The host applies its own slows and relays
 * validated client slows through BroadcastInstantSlow. Sends that do not go out are queued and
 * retried by TickInstantSlow. A client resends its own requests to the host until the host's echo
 * retires them. Frames from other players whose identity is not yet admitted are deferred until it
 * is. ApplyInstantSlow drops stale sequences per binding and enemy, then runs a coroutine that
 * ramps the enemy's LocalTimeScale down, holds it, and ramps it back up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Last sequence handed out by NextInstantSlowSequence. Zero means none has been issued
        /// yet, and ClearInstantSlow resets it to that.
        /// </summary>
        private uint instantSlowSequence;
        /// <summary>
        /// Diagnostic counters for the apply, relay, duplicate and expiry paths. ClearInstantSlow
        /// zeroes them together with instantSlowInvalid.
        /// </summary>
        private long instantSlowHostApplied;
        private long instantSlowClientApplied;
        private long instantSlowRelayed;
        private long instantSlowDuplicates;
        private long instantSlowRejectedClient;
        /// <summary>
        /// Instance id, state and language of the object whose text is cached below.
        /// RefreshNearestInteractableInfo compares them to skip recopying unchanged text.
        /// </summary>
        private int interactableInfoLastId;
        private int interactableInfoLastState;
        private bool interactableInfoLastEnglish;
        /// <summary>
        /// Unscaled time at which the next nearest-interactable scan is due, so scans run at most
        /// every 0.1 s.
        /// </summary>
        private float interactableInfoScanAt;
        /// <summary>
        /// Key holds the binding in the high 32 bits and the enemy id in the low 32 bits. The value
        /// is the highest sequence applied for that pair.
        /// </summary>
        private readonly Dictionary<ulong, uint> instantSlowHighest = new Dictionary<ulong, uint>();
        /// <summary>
        /// Host-side retry queue of packets not yet delivered. Each entry is one target peer,
        /// binding and sequence, plus a snapshot of the session state it was built under.
        /// </summary>
        private readonly List<InstantSlowDelivery> instantSlowDeliveries = new List<InstantSlowDelivery>();
        /// <summary>
        /// Client-side frames from other slots that wait until RemoteIdentityAdmitted accepts their
        /// binding.
        /// </summary>
        private readonly List<InstantSlowDeferred> deferredInstantSlow = new List<InstantSlowDeferred>();
        /// <summary>
        /// An empty title means no panel is shown.
        /// </summary>
        private string interactableInfoTitle;
        private string interactableInfoCategory;
        private string interactableInfoSummary;

        /// <summary>
        /// Runs three passes: the host retry queue, the client's deferred frames, and the client's
        /// own pending requests. Each pass first drops entries whose captured session state no
        /// longer matches the current one.
        /// </summary>
        private void TickInstantSlow()
        {
            for (int index = 0; index < instantSlowDeliveries.Count; index++)
            {
                InstantSlowDelivery delivery = instantSlowDeliveries[index];
                // Slot 0 is the host's own slot, so its expected binding comes from
                // LocalOriginBinding rather than from a peer.
                Peer shooter = delivery.slot == 0 ? null : PlayerShotPeer(delivery.slot);
                Peer target;
                // A change to the wire session, epoch, floor, shooter binding, target peer object,
                // target binding or connection generation makes the queued packet stale. The entry
                // is also dropped once the target's lastRx reaches 8 or the 4 s expiry set when it
                // was queued passes.
                if (!hosting
                    || IsClient
                    || !sessionStarted
                    || delivery.wire != wireSessionId
                    || delivery.epoch != sessionEpoch
                    || delivery.floor != hostFloorCounter
                    || delivery.binding != (delivery.slot == 0 ? LocalOriginBinding() : shooter == null ? 0u : shooter.originBinding)
                    || !peers.TryGetValue(delivery.target.handle, out target)
                    || !ReferenceEquals(target, delivery.target)
                    || target.originBinding != delivery.targetBinding
                    || target.connectionGeneration != delivery.generation
                    || target.lastRx >= 8f
                    || Time.unscaledTime >= delivery.expires)
                {
                    // Decrementing index keeps the loop from skipping the element that shifts into
                    // this position after removal.
                    instantSlowDeliveries.RemoveAt(index--);
                }
                else if (Time.unscaledTime >= delivery.nextSend)
                {
                    // Only the earliest queued entry for the same target and binding may send.
                    // Later frames from that shooter wait behind it, so a peer receives them in
                    // queue order.
                    int earlier = 0;
                    for (; earlier < index; earlier++)
                    {
                        if (ReferenceEquals(instantSlowDeliveries[earlier].target, delivery.target)
                            && instantSlowDeliveries[earlier].binding == delivery.binding)
                        {
                            break;
                        }
                    }
                    if (earlier == index)
                    {
                        // While gunSoulReset has a started world whose frame.phase is below 3,
                        // sends are held back as WouldBlock and retried later.
                        SendResult result = gunSoulReset != null && gunSoulReset.worldStarted && gunSoulReset.frame.phase < 3
                            ? SendResult.WouldBlock
                            : SendTo(delivery.packet, target.handle);
                        // Sent and BufferConsumed both count as delivered. Any other result
                        // reschedules the entry 0.15 s later, within its 4 s lifetime.
                        if (result == SendResult.Sent || result == SendResult.BufferConsumed)
                        {
                            instantSlowDeliveries.RemoveAt(index--);
                        }
                        else
                        {
                            delivery.nextSend = Time.unscaledTime + 0.15f;
                        }
                    }
                }
            }

            // Client only. A deferred frame stays valid only while the session, floor, local slot
            // and binding, and the same host connection are unchanged and no transport recovery is
            // pending. It is also dropped once its binding has been retired.
            for (int index = 0; index < deferredInstantSlow.Count; index++)
            {
                InstantSlowDeferred deferred = deferredInstantSlow[index];
                Peer host;
                if (!IsClient
                    || !sessionStarted
                    || deferred.wire != wireSessionId
                    || deferred.epoch != sessionEpoch
                    || deferred.frame.Floor != myFloor
                    || deferred.localSlot != mySlot
                    || deferred.localBinding != LocalOriginBinding()
                    || !deferred.host.handle.Equals(manualPeer)
                    || !peers.TryGetValue(manualPeer, out host)
                    || !ReferenceEquals(host, deferred.host)
                    || host.originBinding != deferred.hostBinding
                    || host.connectionGeneration != deferred.generation
                    || host.transportRecoveryPending
                    || Time.unscaledTime >= deferred.expires
                    || InstantSlowBindingRetired(deferred.frame.Slot, deferred.binding))
                {
                    deferredInstantSlow.RemoveAt(index--);
                }
                else
                {
                    Peer shooter = PlayerShotPeer(deferred.frame.Slot);
                    // When the shooter's identity is admitted, the frame is applied with the
                    // binding taken from its envelope when it arrived, on the current floor.
                    if (RemoteIdentityAdmitted(deferred.frame.Slot, deferred.binding, shooter))
                    {
                        deferredInstantSlow.RemoveAt(index--);
                        ApplyInstantSlow(deferred.frame, myFloor, deferred.binding);
                    }
                }
            }

            // Pending entries are this client's own requests keyed by sequence. They are resent to
            // manualPeer every 0.15 s until the host's echo removes them or they expire.
            if (pendingInstantSlow.Count == 0)
            {
                return;
            }
            // Keys are collected and removed after the foreach so the collection is not modified
            // while it is being enumerated.
            List<uint> expired = null;
            foreach (KeyValuePair<uint, InstantSlowPending> entry in pendingInstantSlow)
            {
                InstantSlowPending pending = entry.Value;
                if (!sessionStarted
                    || pending.epoch != sessionEpoch
                    || pending.floor != myFloor
                    || pending.binding != LocalOriginBinding()
                    || Time.unscaledTime >= pending.expires)
                {
                    if (expired == null)
                    {
                        expired = new List<uint>();
                    }
                    expired.Add(entry.Key);
                    // Only expiry counts as a rejection. Entries dropped because the session,
                    // floor or binding changed are discarded without counting.
                    if (Time.unscaledTime >= pending.expires)
                    {
                        instantSlowRejectedClient++;
                    }
                }
                else if (Time.unscaledTime >= pending.nextSend)
                {
                    // The send result is ignored here; the entry is resent on schedule until
                    // something retires it.
                    SendTo(pending.packet, manualPeer);
                    pending.nextSend = Time.unscaledTime + 0.15f;
                }
            }
            if (expired != null)
            {
                foreach (uint sequence in expired)
                {
                    pendingInstantSlow.Remove(sequence);
                }
            }
        }

        /// <summary>
        /// Pre-increment wraps in the default unchecked context, and zero is skipped. For example,
        /// after 4294967295 the next sequence returned is 1.
        /// </summary>
        private uint NextInstantSlowSequence()
        {
            uint sequence = ++instantSlowSequence;
            if (sequence == 0u)
            {
                sequence = ++instantSlowSequence;
            }
            return sequence;
        }

        /// <summary>
        /// A binding of 0 marks the host's own slow: it is wrapped by WrapWorldPacket and tracked
        /// under LocalOriginBinding. A nonzero binding marks a relayed client frame, enveloped with
        /// that client's binding so receivers can match it to the shooter.
        /// </summary>
        private void BroadcastInstantSlow(byte slot, uint sequence, int enemyId, int floor, float inTime, float holdTime, float outTime, float modifier, uint binding = 0u)
        {
            byte[] payload = InstantSlowWire.Build(slot, sequence, enemyId, floor, inTime, holdTime, outTime, modifier, WireRevision);
            if (payload == null)
            {
                instantSlowInvalid++;
                return;
            }
            byte[] packet = binding == 0u
                ? WrapWorldPacket(payload, false)
                : EnvelopeCodec.Write(payload, 2, (ushort)floor, sessionEpoch, wireSessionId, binding);
            if (packet == null)
            {
                instantSlowInvalid++;
                return;
            }
            if (binding == 0u)
            {
                binding = LocalOriginBinding();
            }
            foreach (Peer target in peers.Values)
            {
                // Peers without an assigned slot, or whose lastRx has reached 8, get nothing.
                if (target.assignedSlot <= 0 || target.lastRx >= 8f)
                {
                    continue;
                }
                // The same target, binding and sequence already queued means this frame is already
                // on its way to that peer, so it is not queued twice.
                if (instantSlowDeliveries.Exists(delivery =>
                    ReferenceEquals(delivery.target, target) && delivery.binding == binding && delivery.sequence == sequence))
                {
                    continue;
                }
                // If an earlier frame with this binding is still queued for the target, this one
                // is queued behind it instead of sent directly, which keeps ordering per shooter.
                bool queuedForTarget = instantSlowDeliveries.Exists(delivery =>
                    ReferenceEquals(delivery.target, target) && delivery.binding == binding);
                SendResult result = queuedForTarget || gunSoulReset != null && gunSoulReset.worldStarted && gunSoulReset.frame.phase < 3
                    ? SendResult.WouldBlock
                    : SendTo(packet, target.handle);
                if (result == SendResult.Sent || result == SendResult.BufferConsumed)
                {
                    continue;
                }
                // The snapshot of session, floor, target binding and connection generation lets
                // TickInstantSlow discard the entry once any of them changes. It is retried every
                // 0.15 s for up to 4 s.
                instantSlowDeliveries.Add(new InstantSlowDelivery
                {
                    packet = packet,
                    target = target,
                    wire = wireSessionId,
                    epoch = sessionEpoch,
                    binding = binding,
                    sequence = sequence,
                    slot = slot,
                    floor = floor,
                    targetBinding = target.originBinding,
                    generation = target.connectionGeneration,
                    nextSend = Time.unscaledTime + 0.15f,
                    expires = Time.unscaledTime + 4f,
                });
            }
        }

        /// <summary>
        /// Returns false whenever the identity announcement data belongs to another wire session,
        /// so tables from that session never reject frames.
        /// </summary>
        private bool InstantSlowBindingRetired(int slot, uint binding)
        {
            if (identityAnnouncementWire != wireSessionId)
            {
                return false;
            }
            IdentityAnnouncementCursor cursor = identityAnnouncements[slot];
            // A binding is retired if it is at or below the slot's retired binding, or below a
            // pending announcement cursor's binding. For example, with retired 5 and cursor 8,
            // bindings 5 and 7 are retired and 8 is not.
            return binding <= retiredIdentityBindings[slot] || cursor != null && binding < cursor.binding;
        }

        /// <summary>
        /// Every rejection path increments instantSlowInvalid. Clients check floor and shooter
        /// identity, then apply or defer. The host checks the sender against the frame's slot,
        /// applies, and relays.
        /// </summary>
        private void HandleInstantSlow(byte[] packet, PeerHandle source)
        {
            InstantSlowFrame frame;
            if (!InstantSlowWire.Valid(packet, WireRevision))
            {
                instantSlowInvalid++;
                return;
            }
            if (!InstantSlowWire.Read(packet, out frame))
            {
                instantSlowInvalid++;
                return;
            }
            if (IsClient)
            {
                // A client accepts only frames for the floor it is on now.
                if (frame.Floor != myFloor)
                {
                    instantSlowInvalid++;
                    return;
                }
                Peer shooter = PlayerShotPeer(frame.Slot);
                // The expected binding is the local binding for the client's own slot, or the
                // shooter peer's binding otherwise. It is 0 when no shooter peer is known, which
                // rejects the frame below.
                uint expectedBinding = frame.Slot == mySlot ? LocalOriginBinding() : shooter == null ? 0u : shooter.originBinding;
                if (frame.Slot != mySlot)
                {
                    // A frame from another slot is deferred rather than applied if its identity is
                    // not admitted yet. It is also deferred if frames with the same binding are
                    // already deferred, so it cannot overtake them.
                    bool admitted = RemoteIdentityAdmitted(frame.Slot, currentEnvelopeBinding, shooter)
                        && !deferredInstantSlow.Exists(deferred => deferred.binding == currentEnvelopeBinding);
                    if (!admitted)
                    {
                        Peer host;
                        // Deferral needs a nonzero, unretired binding, and the packet must come
                        // from manualPeer while that peer has no transport recovery pending.
                        // Anything else is counted invalid.
                        if (currentEnvelopeBinding == 0u
                            || InstantSlowBindingRetired(frame.Slot, currentEnvelopeBinding)
                            || !source.Equals(manualPeer)
                            || !peers.TryGetValue(source, out host)
                            || host.transportRecoveryPending)
                        {
                            instantSlowInvalid++;
                            return;
                        }
                        // Deferred frames are deduplicated by binding, sequence and slot, so a
                        // resent copy does not queue twice.
                        if (!deferredInstantSlow.Exists(deferred =>
                            deferred.binding == currentEnvelopeBinding
                            && deferred.frame.Sequence == frame.Sequence
                            && deferred.frame.Slot == frame.Slot))
                        {
                            deferredInstantSlow.Add(new InstantSlowDeferred
                            {
                                frame = frame,
                                binding = currentEnvelopeBinding,
                                host = host,
                                wire = wireSessionId,
                                epoch = sessionEpoch,
                                localBinding = LocalOriginBinding(),
                                localSlot = mySlot,
                                hostBinding = host.originBinding,
                                generation = host.connectionGeneration,
                                expires = Time.unscaledTime + 4f,
                            });
                        }
                        return;
                    }
                }
                // Once admitted, the frame's envelope binding must equal the binding expected for
                // its slot.
                if (expectedBinding == 0u || currentEnvelopeBinding != expectedBinding)
                {
                    instantSlowInvalid++;
                    return;
                }
                // An echo of this client's own request clears its pending resend entry before the
                // slow is applied.
                RetireInstantSlowRequest(frame);
                ApplyInstantSlow(frame, myFloor, expectedBinding);
                return;
            }
            // Host path. The sender must be the peer holding the frame's slot, that slot must not
            // be the host's slot 0, and the sender's binding must be nonzero and match the
            // envelope. The frame must be for the current floor.
            Peer sender;
            if (!peers.TryGetValue(source, out sender)
                || sender.assignedSlot != frame.Slot
                || frame.Slot == 0
                || sender.originBinding == 0u
                || currentEnvelopeBinding != sender.originBinding
                || frame.Floor != hostFloorCounter)
            {
                instantSlowInvalid++;
                return;
            }
            if (!InstantSlowTargetValid(frame, hostFloorCounter))
            {
                instantSlowInvalid++;
                return;
            }
            // After applying locally, the host relays the frame under the sender's binding to
            // every peer with an assigned slot, the sender included. That echo is what lets the
            // sender retire its pending request.
            ApplyInstantSlow(frame, hostFloorCounter, sender.originBinding);
            instantSlowRelayed++;
            BroadcastInstantSlow(frame.Slot, frame.Sequence, frame.EnemyId, frame.Floor, frame.InTime, frame.HoldTime, frame.OutTime, frame.Modifier, sender.originBinding);
        }

        /// <summary>
        /// Removes the pending entry only when the frame is for this client's slot and both the
        /// binding and enemy id match the stored request.
        /// </summary>
        private void RetireInstantSlowRequest(InstantSlowFrame frame)
        {
            InstantSlowPending pending;
            if (frame.Slot == mySlot
                && pendingInstantSlow.TryGetValue(frame.Sequence, out pending)
                && pending.binding == currentEnvelopeBinding
                && pending.enemyId == frame.EnemyId)
            {
                pendingInstantSlow.Remove(frame.Sequence);
            }
        }

        /// <summary>
        /// Returns false when the target is invalid or the sequence is not newer than the last one
        /// applied for this binding and enemy. Otherwise it records the sequence and starts the
        /// slow.
        /// </summary>
        private bool ApplyInstantSlow(InstantSlowFrame frame, int expectedFloor, uint binding)
        {
            if (!InstantSlowTargetValid(frame, expectedFloor))
            {
                instantSlowInvalid++;
                return false;
            }
            // Example: binding 3 and enemy 17 give key (3 << 32) | 17. A negative enemy id keeps
            // its bit pattern in the low half.
            ulong key = (ulong)binding << 32 | (uint)frame.EnemyId;
            uint highest;
            // The wrapping difference read as int decides which sequence is newer. Example:
            // highest 4294967295 and new 2 give a difference of 3, which is greater than 0, so 2
            // is accepted as newer. An equal or older sequence is counted as a duplicate.
            if (instantSlowHighest.TryGetValue(key, out highest) && unchecked((int)(frame.Sequence - highest)) <= 0)
            {
                instantSlowDuplicates++;
                return false;
            }
            instantSlowHighest[key] = frame.Sequence;
            AIActor actor = enemyStates[frame.EnemyId].actor;
            StartCoroutine(ComposeRadialSlow(actor, RadialSlowProgram(actor, frame.InTime, frame.HoldTime, frame.OutTime, frame.Modifier)));
            // Frames from slot 0 count as host-applied; all others count as client-applied.
            if (frame.Slot == 0)
            {
                instantSlowHostApplied++;
            }
            else
            {
                instantSlowClientApplied++;
            }
            return true;
        }

        /// <summary>
        /// The frame's floor and the enemy's recorded floor must both equal the expected floor. The
        /// actor must exist, be alive and be a normal enemy.
        /// </summary>
        private bool InstantSlowTargetValid(InstantSlowFrame frame, int expectedFloor)
        {
            EnemyState state;
            if (frame.Floor != expectedFloor
                || !enemyStates.TryGetValue(frame.EnemyId, out state)
                || state == null
                || state.floor != expectedFloor
                || state.actor == null
                || state.actor.healthHaver == null
                || !state.actor.healthHaver.IsAlive
                || !state.actor.IsNormalEnemy)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs three phases: ramp from 1 to modifier over inTime, hold at modifier for holdTime,
        /// then ramp back to 1 over outTime. A phase with a non-positive duration is skipped, and
        /// each phase ends early once the target dies. Example: inTime 0.5, modifier 0.3 and
        /// elapsed 0.25 give a scale of 0.65.
        /// </summary>
        private IEnumerator RadialSlowProgram(AIActor target, float inTime, float holdTime, float outTime, float modifier)
        {
            float elapsed = 0f;
            if (inTime > 0f)
            {
                while (elapsed < inTime && SlowTargetAlive(target))
                {
                    // Elapsed grows before the Lerp, so the first frame is already past 1.
                    // Mathf.Lerp clamps t, so an overshoot on the last frame lands exactly on the
                    // end value.
                    elapsed += BraveTime.DeltaTime;
                    target.LocalTimeScale = Mathf.Lerp(1f, modifier, elapsed / inTime);
                    yield return null;
                }
            }
            elapsed = 0f;
            if (holdTime > 0f)
            {
                while (elapsed < holdTime && SlowTargetAlive(target))
                {
                    elapsed += BraveTime.DeltaTime;
                    target.LocalTimeScale = modifier;
                    yield return null;
                }
            }
            elapsed = 0f;
            if (outTime > 0f)
            {
                while (elapsed < outTime && SlowTargetAlive(target))
                {
                    elapsed += BraveTime.DeltaTime;
                    target.LocalTimeScale = Mathf.Lerp(modifier, 1f, elapsed / outTime);
                    yield return null;
                }
            }
            // The scale is restored to 1 at the end, even after an early stop, unless the actor
            // has been destroyed.
            if (target != null)
            {
                target.LocalTimeScale = 1f;
            }
        }

        /// <summary>
        /// Uses Unity's overloaded null check, so a destroyed actor or health component also counts
        /// as not alive.
        /// </summary>
        private static bool SlowTargetAlive(AIActor target)
        {
            return target != null && target.healthHaver != null && !target.healthHaver.IsDead;
        }

        /// <summary>
        /// Resets all instant-slow state and counters, and the sequence, so the next request is
        /// numbered 1 again.
        /// </summary>
        private void ClearInstantSlow()
        {
            instantSlowHighest.Clear();
            pendingInstantSlow.Clear();
            instantSlowDeliveries.Clear();
            deferredInstantSlow.Clear();
            instantSlowSequence = 0u;
            instantSlowHostApplied = instantSlowClientApplied = 0L;
            instantSlowRelayed = instantSlowDuplicates = instantSlowInvalid = 0L;
            instantSlowRejectedClient = 0L;
        }

        /// <summary>
        /// Returns false when nothing is drawn: no primary player, no room, a ghost player, no
        /// cached title, or too little screen space. The nearest interactable is rescanned at most
        /// every 0.1 s of unscaled time.
        /// </summary>
        private bool DrawInteractableInfoPanel(float scale)
        {
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = gameManager != null ? gameManager.PrimaryPlayer : null;
            if (player == null || player.CurrentRoom == null || player.IsGhost)
            {
                return false;
            }
            float now = Time.unscaledTime;
            if (now >= interactableInfoScanAt)
            {
                interactableInfoScanAt = now + 0.1f;
                RefreshNearestInteractableInfo(player);
            }
            if (string.IsNullOrEmpty(interactableInfoTitle))
            {
                return false;
            }
            float padding = 10f * scale;
            float border = Mathf.Max(1f, Mathf.Round(scale));
            Vector2 origin = HudOrigin();
            float left = origin.x + padding;
            float top = origin.y + DropInfoPanelTopOffset * scale;
            float vitalsBottom = TeamVitalsBottom();
            // When team vitals report a positive bottom, the panel sits 8 scaled pixels below them
            // instead of at the fixed offset.
            if (vitalsBottom > 0f)
            {
                top = origin.y + vitalsBottom + 8f * scale;
            }
            float availableHeight = Mathf.Max(0f, Screen.height - padding - top);
            float width = Mathf.Min(DropInfoPanelMaxWidth * scale, Mathf.Max(0f, Screen.width - left - padding));
            // A panel narrower than 180 or shorter than 72 scaled pixels is not drawn.
            if (width < 180f * scale || availableHeight < 72f * scale)
            {
                return false;
            }
            float contentWidth = Mathf.Max(40f, width - padding * 2f);
            float nameLineHeight = DropInfoLineHeight(dropInfoNameStyle);
            float badgeWidth = !string.IsNullOrEmpty(interactableInfoCategory)
                ? MeasureDropInfoWidth(dropInfoBadgeStyle, interactableInfoCategory) + 12f * scale
                : 0f;
            // The title width leaves room for the category badge plus a 6 px gap, and never drops
            // below 40.
            float titleWidth = Mathf.Max(40f, contentWidth - badgeWidth - 6f * scale);
            string title = FitDropInfoMultiline(interactableInfoTitle, titleWidth, nameLineHeight);
            float summaryHeight = DropInfoTextHeight(dropInfoSummaryStyle, interactableInfoSummary, contentWidth);
            float headerHeight = padding + nameLineHeight + 6f * scale;
            string hint = DropInfoHideHintText();
            float hintLineHeight = !string.IsNullOrEmpty(hint) ? DropInfoLineHeight(dropInfoHintStyle) : 0f;
            float hintBlock = hintLineHeight > 0f ? hintLineHeight + 8f * scale : 0f;
            // Height is capped by the space left on screen, so a long summary is clipped to
            // summaryAreaHeight.
            float height = Mathf.Min(availableHeight, headerHeight + 6f * scale + summaryHeight + hintBlock + padding);
            Rect rect = new Rect(left, top, width, height);
            UiTheme.Panel(rect, UiTheme.WithAlpha(UiTheme.Surface, 0.94f), UiTheme.Border, border);
            UiTheme.Fill(new Rect(rect.x + border, rect.y + border, rect.width - border * 2f, headerHeight - border), UiTheme.WithAlpha(UiTheme.Band, 0.96f));
            UiTheme.Fill(new Rect(rect.x + border, rect.y + headerHeight, rect.width - border * 2f, border), UiTheme.WithAlpha(UiTheme.Brass, 0.72f));
            // The name style's color is set only for this label and restored afterward, so the
            // change does not stay in the style.
            Color previousNameColor = dropInfoNameStyle.normal.textColor;
            dropInfoNameStyle.normal.textColor = UiTheme.BrassBright;
            UiSkin.ShadowLabel(new Rect(rect.x + padding, rect.y + padding * 0.85f, titleWidth, nameLineHeight), title, dropInfoNameStyle);
            dropInfoNameStyle.normal.textColor = previousNameColor;
            if (badgeWidth > 0f)
            {
                Rect badgeRect = new Rect(rect.xMax - padding - badgeWidth, rect.y + padding * 0.85f, badgeWidth, DropInfoLineHeight(dropInfoBadgeStyle) + 2f * scale);
                UiTheme.Fill(badgeRect, UiTheme.WithAlpha(UiTheme.Brass, 0.25f));
                UiSkin.ShadowLabel(new Rect(badgeRect.x + 6f * scale, badgeRect.y + 1f * scale, badgeWidth - 12f * scale, badgeRect.height), interactableInfoCategory, dropInfoBadgeStyle);
            }
            float summaryAreaHeight = Mathf.Max(0f, height - headerHeight - 6f * scale - hintBlock - padding * 0.5f);
            UiSkin.ShadowLabel(new Rect(rect.x + padding, rect.y + headerHeight + 6f * scale, contentWidth, summaryAreaHeight), interactableInfoSummary, dropInfoSummaryStyle);
            if (hintBlock > 0f)
            {
                float hintTop = rect.yMax - hintBlock;
                UiTheme.Fill(new Rect(rect.x + padding, hintTop, contentWidth, border), UiTheme.Line);
                dropInfoHintStyle.normal.textColor = UiTheme.Muted;
                UiSkin.ShadowLabel(new Rect(rect.x + padding, hintTop + 4f * scale, contentWidth, hintLineHeight), hint, dropInfoHintStyle);
            }
            // Records the drawn panel rectangle in whole pixels along with the scale.
            RecordDropInfoRect(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), Mathf.RoundToInt(rect.width), Mathf.RoundToInt(rect.height), scale);
            return true;
        }

        /// <summary>
        /// Skips null items, a fixed set of excluded interactable types, inactive objects, and
        /// heart dispensers whose renderer is missing or disabled. A candidate wins only if its
        /// distance is non-negative and strictly less than the current best, so ties keep the
        /// earlier one. It must also get a non-empty title from ResolveInteractableInfo.
        /// </summary>
        private void ConsiderInteractableCandidate(IPlayerInteractable item, Vector2 pos, ref float bestDist, ref MonoBehaviour bestMb, ref int bestState, ref string bestTitle, ref string bestCategory, ref string bestSummary)
        {
            if (item == null
                || item is PickupObject
                || item is ShopItemController
                || item is RewardPedestal
                || item is FlippableCover
                || item is KickableObject
                || item is DungeonDoorController
                || item is DungeonDoorSubsidiaryBlocker
                || item is TeleporterController
                || item is NoteDoer
                || item is BrazierController
                || item is InteractableLock)
            {
                return;
            }
            MonoBehaviour behaviour = item as MonoBehaviour;
            if (behaviour == null || behaviour.gameObject == null || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            HeartDispenser dispenser = behaviour as HeartDispenser ?? behaviour.GetComponent<HeartDispenser>();
            if (dispenser != null)
            {
                if (dispenser.renderer == null || !dispenser.renderer.enabled)
                {
                    return;
                }
            }
            float distance = item.GetDistanceToPoint(pos);
            if (distance < 0f || distance >= bestDist)
            {
                return;
            }
            string title, category, summary;
            int state;
            ResolveInteractableInfo(behaviour, out title, out category, out summary, out state);
            if (string.IsNullOrEmpty(title))
            {
                return;
            }
            bestDist = distance;
            bestMb = behaviour;
            bestState = state;
            bestTitle = title;
            bestCategory = category;
            bestSummary = summary;
        }

        /// <summary>
        /// Starting bestDist at 2.8 means only objects closer than that are shown. Room
        /// interactables are checked first, then the unassigned list.
        /// </summary>
        private void RefreshNearestInteractableInfo(PlayerController player)
        {
            MonoBehaviour best = null;
            float bestDist = 2.8f;
            int bestState = 0;
            string bestTitle = "";
            string bestCategory = "";
            string bestSummary = "";
            try
            {
                Vector2 center = player.CenterPosition;
                RoomHandler room = player.CurrentRoom;
                if (room != null)
                {
                    ReadOnlyCollection<IPlayerInteractable> interactables = room.GetRoomInteractables();
                    if (interactables != null)
                    {
                        for (int index = 0; index < interactables.Count; index++)
                        {
                            ConsiderInteractableCandidate(interactables[index], center, ref bestDist, ref best, ref bestState, ref bestTitle, ref bestCategory, ref bestSummary);
                        }
                    }
                }
                List<IPlayerInteractable> unassigned = RoomHandler.unassignedInteractableObjects;
                if (unassigned != null)
                {
                    for (int index = 0; index < unassigned.Count; index++)
                    {
                        ConsiderInteractableCandidate(unassigned[index], center, ref bestDist, ref best, ref bestState, ref bestTitle, ref bestCategory, ref bestSummary);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception during the scan discards the candidate, which clears the cached
                // text and hides the panel.
                best = null;
            }
            if (best == null)
            {
                interactableInfoLastId = 0;
                interactableInfoLastState = 0;
                interactableInfoTitle = "";
                interactableInfoCategory = "";
                interactableInfoSummary = "";
                return;
            }
            int id = best.GetInstanceID();
            bool english = !UiLanguageIsChinese();
            // The same object in the same state and language, with text already cached, keeps the
            // existing strings. A state or language change recopies them.
            if (id == interactableInfoLastId
                && bestState == interactableInfoLastState
                && english == interactableInfoLastEnglish
                && !string.IsNullOrEmpty(interactableInfoTitle))
            {
                return;
            }
            interactableInfoLastId = id;
            interactableInfoLastState = bestState;
            interactableInfoLastEnglish = english;
            interactableInfoTitle = bestTitle;
            interactableInfoCategory = bestCategory;
            interactableInfoSummary = bestSummary;
        }

        /// <summary>
        /// Maps each handled ShrineKind to a fixed key string; any other kind returns null.
        /// </summary>
        private static string ShrineKeyForKind(ShrineKind kind)
        {
            switch (kind)
            {
                case ShrineKind.Ammo:
                    return "shrine_ammo";
                case ShrineKind.Blood:
                    return "shrine_blood";
                case ShrineKind.Cleanse:
                    return "shrine_cleanse";
                case ShrineKind.Dice:
                    return "shrine_dice";
                case ShrineKind.YV:
                    return "shrine_yv";
                case ShrineKind.Peace:
                    return "shrine_peace";
                case ShrineKind.Junk:
                    return "shrine_junk";
                case ShrineKind.Companion:
                    return "shrine_companion";
                case ShrineKind.Glass:
                    return "shrine_glass";
                case ShrineKind.Hero:
                    return "shrine_hero";
                case ShrineKind.Blank:
                    return "shrine_blank";
                case ShrineKind.Challenge:
                    return "shrine_challenge";
                case ShrineKind.FallenAngel:
                    return "shrine_angel";
                case ShrineKind.AlternateGun:
                    return "shrine_altgun";
                case ShrineKind.Beholster:
                    return "shrine_beholster";
                default:
                    return null;
            }
        }
    }
}
