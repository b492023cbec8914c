/*
 * Synchronizes black-hole visuals and blank (silencer) effects across a multiplayer session. The
 * local player's black holes are sampled after each LateUpdate and sent as frames, either to the
 * host or broadcast by it; the host checks and relays uplinks. Receivers keep one view per slot
 * and instance, and a per-tick pass retires these views when the peer, binding or floor changes or
 * frames stop arriving. Blank transactions use reliable stream namespaces keyed by origin binding
 * and floor: a floor change drops the old namespaces and pending replays, and a relay-gap watchdog
 * abandons a missing head. Harmony hooks reroute ammo refill, reflection ownership, blank skip
 * rules and radial damage through plugin helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony fills the triple-underscore parameters from the private fields of the same name,
        /// and __state from a matching prefix; here __state is used as the core-active flag. A
        /// frame goes out when that flag changes, or at most once per 0.05 s of unscaled time,
        /// which is about every third frame at 60 fps.
        /// </summary>
        public static void BlackHoleLateUpdatePostfix(
            BlackHoleDoer __instance,
            Material ___m_distortMaterial,
            float ___m_radiusSquared,
            bool ___m_cachedOuterLimitsSynergy,
            bool __state)
        {
            var plugin = Instance;
            // The distortion material is required because its shader floats are read into the
            // frame below.
            if (plugin == null || !plugin.sessionStarted
                || plugin.ClientRecoveryBlocked || GameManager.Instance.IsLoadingLevel
                || !__instance.gameObject.activeInHierarchy || ___m_distortMaterial == null) return;

            // A projectile-borne hole belongs to the projectile's owner; otherwise it belongs to
            // the spawning player. Only the primary player's holes are reported, so each machine
            // sends only its own.
            var owner = __instance.projectile != null
                ? __instance.projectile.Owner as PlayerController
                : __instance.SpawningPlayer;
            if (owner == null || owner != GameManager.Instance.PrimaryPlayer) return;
            // The first time a hole is seen it gets the next value of a plugin-wide counter,
            // starting at 1, so receivers can tell holes from the same slot apart.
            if (!plugin.blackHoleSources.TryGetValue(__instance, out var source))
            {
                source = new BlackHoleSource {
                    Instance = ++plugin.blackHoleInstance
                };
                plugin.blackHoleSources.Add(__instance, source);
            }
            // A change in core state skips the rate limit, so toggles are sent at once instead of
            // waiting for the next sample.
            if (__state == source.CoreActive
                && Time.unscaledTime < source.NextSample) return;

            // The host always reports as slot 0. Sequence is shared by all holes and increases
            // with every frame, which lets receivers drop frames that are stale or repeated.
            var frame = new BlackHolePresentationWire.Frame {
                Slot = plugin.IsClient ? plugin.mySlot : (byte)0,
                Instance = source.Instance,
                Sequence = ++plugin.blackHoleSequence,
                Center = __instance.sprite.WorldCenter,
                Strength = ___m_distortMaterial.GetFloat("_Strength"),
                TimePulse = ___m_distortMaterial.GetFloat("_TimePulse"),
                RadiusFactor = ___m_distortMaterial.GetFloat("_RadiusFactor"),
                CoreActive = __state,
                PhysicsCenter = __instance.specRigidbody.UnitCenter,
                Radius = __instance.radius,
                RadiusSquared = ___m_radiusSquared,
                Gravity = __instance.gravitationalForce,
                ActorGravity = __instance.gravitationalForceActors,
                DamageRadius = __instance.damageRadius,
                EnemyDps = __instance.damageToEnemiesPerSecond,
                DestroysBullets = __instance.destroysBullets,
                OuterLimits = ___m_cachedOuterLimitsSynergy
            };
            // A client sends only to its manual peer; the host broadcasts to everyone.
            byte[] packet = BlackHolePresentationWire.Encode(frame, WireRevision);
            if (plugin.IsClient)
                plugin.SendWorldPacket(packet, plugin.manualPeer);
            else
                plugin.BroadcastWorldPacket(packet);
            source.NextSample = Time.unscaledTime + 0.05f;
            source.CoreActive = __state;
        }

        /// <summary>
        /// Runs before destruction so the Ended frame is sent while the tracked entry still exists.
        /// </summary>
        public static void BlackHoleDestroyedPrefix(
            BlackHoleDoer __instance)
        {
            var plugin = Instance;
            if (plugin != null)
                plugin.EndBlackHoleSource(__instance);
        }

        /// <summary>
        /// Untracked sources send nothing, and the entry is removed after sending, so calling this
        /// twice for the same hole (destroy hook plus tick) sends only one Ended frame.
        /// </summary>
        private void EndBlackHoleSource(BlackHoleDoer source)
        {
            if (!blackHoleSources.TryGetValue(source, out var retained))
                return;
            var frame = new BlackHolePresentationWire.Frame {
                Slot = IsClient ? mySlot : (byte)0,
                Instance = retained.Instance,
                Sequence = ++blackHoleSequence,
                Ended = true
            };
            byte[] packet = BlackHolePresentationWire.Encode(frame, WireRevision);
            if (IsClient)
                SendWorldPacket(packet, manualPeer);
            else
                BroadcastWorldPacket(packet);
            blackHoleSources.Remove(source);
        }

        /// <summary>
        /// Host side. A packet is dropped if byte 5 does not match the sender's assigned slot or if
        /// the current envelope binding differs from the connection's origin binding.
        /// </summary>
        private void HandleBlackHoleUplink(byte[] packet, Peer connection)
        {
            if (packet[5] != connection.assignedSlot
                || currentEnvelopeBinding != connection.originBinding) return;
            // When byte 4 is 47 and byte 7 is 1, the packet is a report with an owner slot. Owner
            // slot 0 is handled here; any other owner receives it only if that peer's binding
            // still equals the reported binding. It is never broadcast.
            if (packet[4] == 47 && packet[7] == 1)
            {
                var report = BlackHolePresentationWire.ReadValidated(packet);
                if (report.OwnerSlot == 0)
                {
                    ReceiveBlackHolePlanetReport(report);
                    return;
                }
                var owner = PlayerShotPeer(report.OwnerSlot);
                if (owner != null && owner.originBinding == report.OwnerBinding)
                    SendTo(WrapPoseForOrigin(packet,
                        (ushort)hostFloorCounter,
                        connection.originBinding),
                        owner.handle);
                return;
            }
            // Other frames are applied locally first and relayed only if accepted, so stale or
            // duplicate frames are not fanned out. Relay skips the sender and any peer in slot 0.
            if (!ReceiveBlackHole(packet)) return;
            var relay = WrapPoseForOrigin(packet,
                (ushort)hostFloorCounter,
                connection.originBinding);
            foreach (var peer in peers.Values)
            {
                if (peer != connection && peer.assignedSlot > 0)
                    SendTo(relay, peer.handle);
            }
        }

        /// <summary>
        /// Returns true only when the frame changed a view. The key packs the slot so that key
        /// &gt;&gt; 32 gives it back, which is how the tick and the slot clear find a view's owner.
        /// </summary>
        private bool ReceiveBlackHole(byte[] packet)
        {
            var frame = BlackHolePresentationWire.ReadValidated(packet);
            if (frame.PlanetReport)
                return ReceiveBlackHolePlanetReport(frame);
            var source = PlayerShotPeer(frame.Slot);
            // Frames for our own slot that come back through the relay are ignored.
            if (frame.Slot == (IsClient ? mySlot : 0)
                || source == null || source.originBinding != currentEnvelopeBinding)
                return false;
            ulong key = PlayerShotKey(frame.Slot, frame.Instance);
            // A missing view, or one from an older binding, is replaced. The old view is cleared
            // first, and the first frame under a new binding is accepted whatever its sequence.
            if (!blackHoleViews.TryGetValue(key, out var view)
                || view.Binding != currentEnvelopeBinding)
            {
                if (view != null) ClearBlackHoleView(view);
                view = new BlackHoleView { Binding = currentEnvelopeBinding };
                blackHoleViews[key] = view;
            }
            else if (view.Ended || (int)(frame.Sequence - view.Sequence) <= 0)
            {
                // The difference is cast to int so ordering survives wraparound: last 4294967295
                // and new 2 gives 3, which is accepted. Equal or older sequences are rejected, and
                // so is everything after an Ended frame.
                return false;
            }
            view.Sequence = frame.Sequence;
            view.Ended = frame.Ended;
            view.LastReceived = Time.unscaledTime;
            view.Frame = frame;
            // An Ended view has its visuals cleared but stays in the map marked Ended, so late
            // frames for that instance are refused by the check above.
            if (frame.Ended)
                ClearBlackHoleView(view);
            view.Visual.Apply(frame);
            return true;
        }

        /// <summary>
        /// Re-centers every remote visual just before rendering; no network state changes here.
        /// </summary>
        public static void BlackHoleBeforeRender()
        {
            var plugin = Instance;
            if (plugin == null) return;
            foreach (var view in plugin.blackHoleViews.Values)
                view.Visual.RefreshCenter();
        }

        /// <summary>
        /// Each tick, everything is cleared outside an active session or during a level load.
        /// </summary>
        private void TickBlackHolePresentation()
        {
            if (!sessionStarted || ClientRecoveryBlocked
                || GameManager.Instance.IsLoadingLevel)
            {
                ClearBlackHolePresentation();
                return;
            }
            // Dead sources are gathered first because EndBlackHoleSource removes from
            // blackHoleSources, which cannot change while it is being enumerated.
            blackHoleRetiredSources.Clear();
            foreach (var pair in blackHoleSources)
            {
                // Unity's overloaded == makes destroyed components compare equal to null, so those
                // holes are ended here too.
                if (pair.Key == null || !pair.Key.enabled
                    || !pair.Key.gameObject.activeInHierarchy)
                    blackHoleRetiredSources.Add(pair.Key);
            }
            foreach (var dead in blackHoleRetiredSources)
                EndBlackHoleSource(dead);
            blackHoleRetiredViews.Clear();
            foreach (var pair in blackHoleViews)
            {
                var remote = PlayerShotPeer((int)(pair.Key >> 32));
                var view = pair.Value;
                // If the peer is gone or rebound, the view is cleared and removed. A floor
                // mismatch, or 0.75 s of silence on a view that has not ended, only clears the
                // visuals; the view is kept so its sequence still filters older frames.
                if (remote == null || remote.originBinding != view.Binding)
                {
                    ClearBlackHoleView(view);
                    blackHoleRetiredViews.Add(pair.Key);
                }
                else if (remote.floor != (IsClient
                        ? myFloor
                        : hostFloorCounter)
                    || (!view.Ended && Time.unscaledTime - view.LastReceived > 0.75f))
                {
                    ClearBlackHoleView(view);
                }
            }
            foreach (var key in blackHoleRetiredViews)
                blackHoleViews.Remove(key);
        }

        /// <summary>
        /// Removes every view whose key carries this slot, for example when that slot is vacated.
        /// </summary>
        private void ClearBlackHolePresentationSlot(int slot)
        {
            blackHoleRetiredViews.Clear();
            foreach (var pair in blackHoleViews)
            {
                if ((int)(pair.Key >> 32) != slot) continue;
                ClearBlackHoleView(pair.Value);
                blackHoleRetiredViews.Add(pair.Key);
            }
            foreach (var key in blackHoleRetiredViews)
                blackHoleViews.Remove(key);
        }

        /// <summary>
        /// Full reset: views, tracked sources, scratch lists and the native field cache.
        /// </summary>
        private void ClearBlackHolePresentation()
        {
            foreach (var view in blackHoleViews.Values)
                ClearBlackHoleView(view);
            blackHoleViews.Clear();
            blackHoleSources.Clear();
            blackHoleRetiredSources.Clear();
            blackHoleRetiredViews.Clear();
            blackHoleNativeFields.Clear();
        }

        public void MarkRemoteTableFlip()
        {
            // Sets a window ending 1.5 s of unscaled time from now; calling again moves the end
            // later rather than stacking.
            remoteTableFlipUntil = Time.unscaledTime + 1.5f;
        }

        /// <summary>
        /// Computed once from the participant id (in "N" format, hex with no dashes), the seed
        /// cache and the epoch, then cached. If derivation gives Guid.Empty, a random Guid is used
        /// so the cached value is never Guid.Empty.
        /// </summary>
        private Guid CurrentBranchId()
        {
            if (runBranchId == Guid.Empty)
                runBranchId = DeriveGuid("etgm-branch|" + participantId.ToString("N") + "|" + sessionSeedCache + "|" + sessionEpoch);
            if (runBranchId == Guid.Empty) runBranchId = Guid.NewGuid();
            return runBranchId;
        }

        /// <summary>
        /// The trailing 1 matches the one passed to DropWhere, so floor drops hit exactly these
        /// blank namespaces.
        /// </summary>
        private ReliableStreamRegistry.NamespaceKey BlankNamespace(uint binding, ushort floor)
        {
            return new ReliableStreamRegistry.NamespaceKey(
                wireSessionId, WireProtocol.OriginKey(binding), floor, 1);
        }

        private ReliableTransactionReceiver BlankReceiverFor(Peer connection)
        {
            // No connection means binding 0. An unbound connection is bound first so it does not
            // fall into binding 0, which is the relay namespace.
            uint binding = (uint)(connection != null ? connection.originBinding : 0);
            if (binding == 0 && connection != null) binding = BindPeerOrigin(connection);
            return blankStreams.ReceiverFor(BlankNamespace(binding, NormalizedBlankFloor()));
        }

        /// <summary>
        /// The argument is ignored; the relay namespace always uses binding 0.
        /// </summary>
        private ReliableTransactionReceiver BlankRelayReceiver(uint ignoredBinding)
        {
            return blankStreams.ReceiverFor(BlankNamespace(0, NormalizedBlankFloor()));
        }

        /// <summary>
        /// Floors at or below 0 map to 0; the floor comes from the client's view or from the host
        /// counter.
        /// </summary>
        private ushort NormalizedBlankFloor()
        {
            int floor = IsClient ? myFloor : hostFloorCounter;
            return floor > 0 ? (ushort)floor : (ushort)0;
        }

        private void DropBlankFloorNamespaces(ushort floor)
        {
            // Floor 0 is never dropped. The count and log only change when something was actually
            // removed.
            if (floor == 0) return;
            int dropped = blankStreams.DropWhere(wireSessionId, Guid.Empty, floor, 1);
            if (dropped > 0)
            {
                blankFloorNamespacesDropped += dropped;
                LogBoth("Blank namespaces dropped for floor " + floor + ": " + dropped);
            }
        }

        /// <summary>
        /// Client-only watchdog. It tracks TerminalPrefix as the oldest outstanding relay sequence
        /// and resets when nothing is tracked or that sequence is no longer Missing.
        /// </summary>
        private void TickBlankRelayGap()
        {
            if (!IsClient) return;
            var relay = BlankRelayReceiver(0);
            if (relay.TrackedCount == 0) { blankRelayGapSince = -1f; return; }
            ulong oldestFloor = relay.TerminalPrefix;
            if (relay.StateOfSequence(oldestFloor) != ReliableReceiverState.Missing)
            {
                blankRelayGapSince = -1f;
                return;
            }
            // The first time a missing sequence is seen, only the time is recorded, so abandoning
            // it takes at least two ticks.
            if (blankRelayGapSeq != oldestFloor)
            {
                blankRelayGapSeq = oldestFloor;
                blankRelayGapSince = Time.unscaledTime;
                return;
            }
            // -1 means no timing is running. Example: sequence 7 missing from t=10.0 and still
            // missing at t=11.3 exceeds 1.2 s, so it is abandoned and the stream can move on.
            if (blankRelayGapSince > 0 && Time.unscaledTime - blankRelayGapSince > 1.2f)
            {
                if (relay.AbandonMissingHead(oldestFloor, 1))
                {
                    blankRelayGapsAbandoned++;
                    LogBoth("Blank relay sequence " + oldestFloor + " never arrived; abandoned so the stream continues.");
                }
                blankRelayGapSince = -1f;
            }
        }

        /// <summary>
        /// Order matters: old namespaces are dropped before the send counter is reset, so the
        /// restarted numbering cannot collide with old receivers.
        /// </summary>
        private void BeginBlankFloorNamespace(int oldFloor, int newFloor)
        {
            if (oldFloor == newFloor) return;
            MarkFrameEvent("floor " + oldFloor + "->" + newFloor);
            DropBlankFloorNamespaces(oldFloor > 0 ? (ushort)oldFloor : (ushort)0);
            blankTransactionCounter = 0;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = pendingBlankReplays.Count - 1; i >= 0; i--)
                if (pendingBlankReplays[i].floor == oldFloor) pendingBlankReplays.RemoveAt(i);
            blankPendingRequests.Clear();
            LogBoth("Blank namespace for floor " + newFloor + " opened (send counter restarts at 1).");
        }

        /// <summary>
        /// Host replays use the target peer's binding, and null means that peer is gone. All other
        /// replays use the binding-0 relay namespace.
        /// </summary>
        private ReliableTransactionReceiver BlankReceiverForPending(
            PendingBlankReplay pending)
        {
            if (pending.hostReplay)
            {
                Peer target = FindPeerBySlot(pending.slot);
                if (target == null) return null;
                return blankStreams.ReceiverFor(BlankNamespace(
                    target.originBinding, pending.namespaceFloor));
            }
            return blankStreams.ReceiverFor(BlankNamespace(0, pending.namespaceFloor));
        }

        /// <summary>
        /// True only when this transaction is the receiver's ready head. A missing receiver returns
        /// true so a replay for a departed peer does not stall. Diagnostics are limited to once per
        /// second.
        /// </summary>
        private bool BlankIsCausalHead(PendingBlankReplay pending)
        {
            var receiver = BlankReceiverForPending(pending);
            if (receiver == null) return true;
            if (!receiver.TryDequeueReady(out ulong head, out _))
            {
                if (Time.unscaledTime - blankCausalDiagAt > 1.0f)
                {
                    blankCausalDiagAt = Time.unscaledTime;
                    LogBoth("BLANK-HEAD txn=" + pending.txn + " ns=" + pending.originBinding + "/" + pending.namespaceFloor
                        + " no-head " + receiver.Describe());
                }
                return false;
            }
            if (head != pending.txn && Time.unscaledTime - blankCausalDiagAt > 1.0f)
            {
                blankCausalDiagAt = Time.unscaledTime;
                LogBoth("BLANK-HEAD txn=" + pending.txn + " ns=" + pending.originBinding + "/" + pending.namespaceFloor
                    + " head=" + head + " " + receiver.Describe());
            }
            return head == pending.txn;
        }

        private void AbortBlankTxn(PendingBlankReplay pending, string reason)
        {
            // With no raw packet the hash is 1, the same value BlankPayloadHash uses in place of
            // 0.
            var receiver = BlankReceiverForPending(pending);
            if (receiver == null) return;
            uint hash = pending.rawPacket != null ? BlankPayloadHash(pending.rawPacket) : 1;
            receiver.Abort(pending.txn, hash);
            LogBoth("Blank txn=" + pending.txn + " aborted (" + reason + ")");
        }

        /// <summary>
        /// 32-bit FNV-1a over bytes 6–23. For packets of at least 52 bytes it also covers byte 5
        /// when bit 8 of byte 6 is set, bytes 28–32, and byte 32's count of 4-byte entries from
        /// offset 36, clamped to the length: a length of 52 with count 10 hashes 4 entries. 0 is
        /// mapped to 1.
        /// </summary>
        private static uint BlankPayloadHash(byte[] packet)
        {
            unchecked
            {
                uint hash = 2166136261;
                for (int i = 6; i < 24 && i < packet.Length; i++)
                    hash = (hash ^ packet[i]) * 16777619;
                if (packet.Length >= 52)
                {
                    if ((packet[6] & 8) != 0)
                        hash = (hash ^ packet[5]) * 16777619;
                    for (int i = 28; i <= 32; i++) hash = (hash ^ packet[i]) * 16777619;
                    int count = Math.Min((int)packet[32], (packet.Length - 36) / 4);
                    for (int i = 36; i < 36 + count * 4; i++) hash = (hash ^ packet[i]) * 16777619;
                }
                return hash == 0 ? 1u : hash;
            }
        }
        /// <summary>
        /// Targets found by name through AccessTools; the iterator, ForceBlank and
        /// InternalForceBlank are patched only if present, while the rest are patched
        /// unconditionally.
        /// </summary>
        private void InstallBlankHooks(Harmony harmony)
        {
            var additional = AccessTools.Method(typeof(SilencerInstance), "ProcessBlankModificationItemAdditionalEffects");
            harmony.Patch(additional, transpiler: new HarmonyMethod(
                typeof(EtgMultiplayerPlugin), nameof(BlankAdditionalAmmoTranspiler)));
            blankAdditionalEffects = (Action<SilencerInstance, BlankModificationItem, Vector2, PlayerController>)
                Delegate.CreateDelegate(typeof(Action<SilencerInstance, BlankModificationItem, Vector2, PlayerController>), additional);

            harmony.Patch(AccessTools.Method(typeof(SilencerInstance), "HandleSilence"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(BlankReflectionPrefix)));
            // Nested enumerator type of HandleSilence; its $this field gives the silencer being
            // run.
            var handleIterator = AccessTools.Inner(typeof(SilencerInstance), "<HandleSilence>c__Iterator0");
            if (handleIterator != null)
            {
                handleSilenceThisField = AccessTools.Field(handleIterator, "$this");
                var handleMove = AccessTools.Method(handleIterator, "MoveNext");
                if (handleMove != null)
                    harmony.Patch(handleMove,
                        prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                            nameof(HandleSilenceMoveNextPrefix)),
                        finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                            nameof(HandleSilenceMoveNextFinalizer)));
            }
            harmony.Patch(AccessTools.Method(typeof(PassiveReflectItem), "ReflectBullet"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(BlankReflectionOwnerTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(SilencerInstance), "DestroyBulletsInRange"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(CoopPastDuelBlankRangePostfix)),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(BlankRangeTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(StaticReferenceManager), nameof(StaticReferenceManager.RemoveProjectile)),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ForgetBlankReflection)));
            harmony.Patch(AccessTools.Method(typeof(StaticReferenceManager), nameof(StaticReferenceManager.ForceClearAllStaticMemory)),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(ClearBlankReflections)));
            harmony.Patch(AccessTools.Method(typeof(SilencerInstance), "TriggerSilencer"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(BlankNativeAttributionPrefix)),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(BlankNativeDamageTranspiler)),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(BlankNativeAttributionFinalizer)));

            var forceBlank = AccessTools.Method(typeof(PlayerController), "ForceBlank");
            if (forceBlank != null) harmony.Patch(forceBlank, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(BlankExecutedPostfix))));
            var internalBlank = AccessTools.Method(typeof(TableFlipItem), "InternalForceBlank");
            if (internalBlank != null) harmony.Patch(internalBlank, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(nameof(TableBlankPostfix))));
            LogBoth("Blank synchronization hooks applied (ForceBlank" + (internalBlank != null ? " + TableFlipItem.InternalForceBlank" : "") + ").");
        }

        /// <summary>
        /// Each DoRadialDamage call is replaced by ldarg.0 plus a call to ApplyBlankRadialDamage.
        /// The original arguments stay on the stack, so that helper must accept them followed by
        /// the silencer. Labels and blocks move over so branches still land correctly.
        /// </summary>
        public static IEnumerable<CodeInstruction> BlankNativeDamageTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var radialDamage = AccessTools.Method(typeof(Exploder), "DoRadialDamage");
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(radialDamage))
                {
                    yield return instruction;
                    continue;
                }
                var silencer = new CodeInstruction(OpCodes.Ldarg_0);
                silencer.labels.AddRange(instruction.labels);
                silencer.blocks.AddRange(instruction.blocks);
                yield return silencer;
                yield return new CodeInstruction(
                    OpCodes.Call,
                    AccessTools.Method(
                        typeof(EtgMultiplayerPlugin),
                        nameof(ApplyBlankRadialDamage)));
            }
        }

        /// <summary>
        /// The item reference is already on the stack when the RegainAmmoFraction load is reached.
        /// ldarg.3 then adds the PlayerController argument (arg 0 is the instance), and
        /// BlankAmmoFraction consumes both values.
        /// </summary>
        public static IEnumerable<CodeInstruction> BlankAdditionalAmmoTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var ammo = AccessTools.Field(typeof(BlankModificationItem), "RegainAmmoFraction");
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, ammo))
                {
                    var user = new CodeInstruction(OpCodes.Ldarg_3);
                    user.labels.AddRange(instruction.labels);
                    user.blocks.AddRange(instruction.blocks);
                    yield return user;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BlankAmmoFraction)));
                }
                else
                    yield return instruction;
            }
        }

        /// <summary>
        /// A null user gets no ammo back.
        /// </summary>
        private static float BlankAmmoFraction(BlankModificationItem item, PlayerController user)
        {
            return user != null ? item.RegainAmmoFraction : 0f;
        }

        /// <summary>
        /// Only the silencer tagged for blank damage with a capability set has its reflect flag
        /// overridden.
        /// </summary>
        public static void BlankReflectionPrefix(
            SilencerInstance __instance, ref bool shouldReflectInstead)
        {
            if (ReferenceEquals(__instance, blankDamageSilencer)
                && blankDamageCapability != null)
                shouldReflectInstead = blankDamageCapability.reflectsEnemyBullets;
        }

        /// <summary>
        /// Saves the previous active silencer in __state and marks this enumerator's silencer as
        /// active while MoveNext runs; nested runs restore the outer value.
        /// </summary>
        public static void HandleSilenceMoveNextPrefix(
            object __instance, out SilencerInstance __state)
        {
            __state = activeHandleSilenceInstance;
            activeHandleSilenceInstance = __instance != null
                && handleSilenceThisField != null
                ? handleSilenceThisField.GetValue(__instance) as SilencerInstance : null;
        }

        /// <summary>
        /// Restores the outer silencer. When the enumerator finishes or throws, its silencer leaves
        /// duelBlankerSlots. Returning the exception unchanged lets it keep propagating.
        /// </summary>
        public static Exception HandleSilenceMoveNextFinalizer(
            bool __result, SilencerInstance __state, Exception __exception)
        {
            var ending = activeHandleSilenceInstance;
            activeHandleSilenceInstance = __state;
            if (!__result || __exception != null)
            {
                if (ending != null && Instance != null)
                    Instance.duelBlankerSlots.Remove(ending);
            }
            return __exception;
        }

        /// <summary>
        /// Only a specRigidbody getter that comes right after ldarg.2 is swapped. It is replaced
        /// with a static call, so a null owner yields a null body.
        /// </summary>
        public static IEnumerable<CodeInstruction> BlankReflectionOwnerTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var body = AccessTools.PropertyGetter(typeof(BraveBehaviour), "specRigidbody");
            bool ownerLoaded = false;
            foreach (var instruction in instructions)
            {
                if (ownerLoaded && instruction.Calls(body))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(
                        typeof(EtgMultiplayerPlugin), nameof(BlankReflectionShooter));
                }
                ownerLoaded = instruction.IsLdarg(2);
                yield return instruction;
            }
        }

        /// <summary>
        /// The stack shape is unchanged: the static BlankSkipsProjectile takes the projectile that
        /// the getter consumed, and ReflectBlankProjectile matches ReflectBullet's parameters.
        /// </summary>
        private static IEnumerable<CodeInstruction> BlankRangeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var immunity = AccessTools.PropertyGetter(typeof(Projectile), "ImmuneToBlanks");
            var reflect = AccessTools.Method(typeof(PassiveReflectItem), "ReflectBullet");
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(immunity))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BlankSkipsProjectile));
                }
                else if (instruction.Calls(reflect))
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(ReflectBlankProjectile));
                yield return instruction;
            }
        }

        private static void ReflectBlankProjectile(Projectile projectile, bool retarget, GameActor owner, float speed, float scale, float damage, float spread)
        {
            PassiveReflectItem.ReflectBullet(projectile, retarget, owner, speed, scale, damage, spread);
            // On a host in session, an ownerless reflection that now hits only enemies is
            // remembered, so a later blank skips it.
            if (owner == null && Instance != null && Instance.hosting && Instance.sessionStarted
                    && projectile.Owner == null && !projectile.collidesWithPlayer && projectile.collidesWithEnemies)
                remoteBlankReflections.Add(projectile);
        }

        /// <summary>
        /// Immune projectiles are always skipped. Enemy-only projectiles are also skipped if they
        /// are host-recorded ownerless reflections, or, on a non-hosting client, if they are
        /// tracked in remoteProjectileIds.
        /// </summary>
        private static bool BlankSkipsProjectile(Projectile projectile)
        {
            if (projectile.ImmuneToBlanks) return true;
            if (!projectile.collidesWithPlayer && projectile.collidesWithEnemies)
            {
                if (remoteBlankReflections.Count > 0 && projectile.Owner == null
                    && remoteBlankReflections.Contains(projectile))
                    return true;
                var plugin = Instance;
                if (plugin != null && plugin.IsClient && !plugin.hosting
                    && plugin.remoteProjectileIds.ContainsKey(projectile))
                    return true;
            }
            return false;
        }

        private static void ForgetBlankReflection(Projectile __0)
        {
            // __0 is RemoveProjectile's first argument; dropping it keeps the set from holding
            // removed projectiles.
            if (remoteBlankReflections.Count > 0) remoteBlankReflections.Remove(__0);
        }

        private static void ClearBlankReflections()
        {
            remoteBlankReflections.Clear();
        }

        /// <summary>
        /// Returns null for a null owner where the original getter call would have thrown.
        /// </summary>
        private static SpeculativeRigidbody BlankReflectionShooter(BraveBehaviour newOwner)
        {
            return newOwner != null ? newOwner.specRigidbody : null;
        }
    }
}
