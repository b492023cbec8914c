/*
 * Keeps co-op state in step between a host and its clients. It covers three things: client
 * hanging-object interactions, which player slot owns damage-over-time effects on enemies, and a
 * per-slot heart storage table. The host holds the table as the authority, and each end mirrors
 * its own slot into the game's single static HeartDispenser value. Setter hooks catch native
 * writes to that static and turn the difference into deposits or withdraw requests, then write the
 * mirror back. Clients tag each request with a transaction number; the host skips repeats by
 * (slot, txn) and broadcasts slot state with a revision. Clients accept that state only when it is
 * newer, and resend unacknowledged requests on a timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using UnityEngine;
using Dungeonator;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// On a client in a started session, this prefix sends the interaction to the host and
        /// returns false so the local fall is skipped. Objects that have already fallen, or are
        /// subsidiary, return true and run natively. Input from a non-primary player, or when the
        /// scene, transport or peer is not ready, is dropped by returning false without sending
        /// anything.
        /// </summary>
        public static bool HangingObjectInteractPrefix(HangingObjectController __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin p = EtgMultiplayerPlugin.Instance;
            if (p == null || !p.sessionStarted || !p.IsClient) return true;
            if ((bool)NativeHangingHasFallen.GetValue(__instance) || (bool)NativeHangingSubsidiary.GetValue(__instance)) return true;
            if (__0 != GameManager.Instance.PrimaryPlayer || !p.EnvironmentSceneReady() || !p.TransportReady || !p.HasManualPeer) return false;
            // The nonce skips zero: if incrementing wraps the counter to 0, it increments again,
            // so a request never carries nonce 0.
            int id = EnvironmentId(EnvironmentKind.HangingObject, __instance); uint nonce = ++p.environmentRequestCounter; if (nonce == 0) nonce = ++p.environmentRequestCounter;
            // Reuses the trap request layout, then overwrites byte 24 with 9 before dispatch.
            byte[] packet = p.BuildEnvironmentTrapRequestPacket(id, __instance.transform.position, nonce, 0); packet[24] = 9;
            p.DispatchEnvironmentRequest(packet, id, nonce); return false;
        }
        /// <summary>
        /// Runs on the host for a client's hanging-object request and returns a status byte. It
        /// reads the id at offset 8 and the position floats at offsets 16 and 20. It returns 1 when
        /// the fall is triggered or was already triggered. It returns 3 when the object is not
        /// found, the requester's position is unknown or too far, or the fall call fails.
        /// </summary>
        private byte ApplyHangingInteractionRequest(byte[] packet, int slot)
        {
            int id = BitConverter.ToInt32(packet, 8); Vector2 p = new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            EnvironmentState state;
            // An id whose state is already terminal-triggered returns 1 without calling the fall
            // again, so a repeated request still counts as success.
            if (environmentStates.TryGetValue(id, out state) && state.terminalTrigger) return 1;
            HangingObjectController h = FindHanging(id, p); if (h == null) return 3;
            // The range check uses the requesting slot's co-op position; a distance of exactly 1
            // is rejected.
            Vector2 actor; if (!TryCoopPosition(slot, out actor) || h.GetDistanceToPoint(actor) >= 1f) return 3;
            if (!CallHangingFall(h)) return 3; return 1;
        }
        /// <summary>
        /// Transpilers on ApplyEffect and RemoveEffect(int, bool) reroute their inner effect
        /// callbacks through static wrappers. A prefix and finalizer bracket each health effect
        /// tick, and a prefix on AIActor.OnDestroy prunes the owner map.
        /// </summary>
        private void InstallHealthEffectHooks(HarmonyLib.Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(GameActor), "ApplyEffect"), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HealthEffectAppliedTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(GameActor), "RemoveEffect", new Type[] { typeof(int), typeof(bool) }), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HealthEffectRemovedTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(GameActorHealthEffect), "EffectTick"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HealthEffectTickPrefix"), finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HealthEffectTickFinalizer"));
            harmony.Patch(AccessTools.Method(typeof(AIActor), "OnDestroy"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HealthEffectActorDestroyedPrefix"));
        }
        /// <summary>
        /// Replaces every call to OnEffectApplied inside ApplyEffect with a static call to
        /// ApplyOwnedHealthEffect. The wrapper takes the effect as its first parameter, so the
        /// values already on the stack line up unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> HealthEffectAppliedTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo applied = AccessTools.Method(typeof(GameActorEffect), "OnEffectApplied");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(applied)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "ApplyOwnedHealthEffect"); }
                yield return instruction;
            }
        }
        private static void ApplyOwnedHealthEffect(GameActorEffect effect, GameActor actor, RuntimeGameActorEffectData effectData, float partialAmount)
        {
            EtgMultiplayerPlugin p = EtgMultiplayerPlugin.Instance;
            // Ownership is recorded only on the host, only for AIActor targets, and only for
            // exactly GameActorHealthEffect or GameActorFireEffect; the GetType equality excludes
            // subclasses.
            if (p != null && p.hosting && p.sessionStarted && actor is AIActor && (effect.GetType() == typeof(GameActorHealthEffect) || effect.GetType() == typeof(GameActorFireEffect)))
            {
                // The owner is picked by priority: the health hit slot, then the hit slot, then
                // the effect attribution slot, then the effect slot, each used only when it is 0
                // or more. If none apply but devolverScope is set, the owner is slot 0; otherwise
                // it is -1 and nothing is recorded. Example: applyingHealthHitSlot -1 and
                // applyingHitSlot 2 give owner 2.
                int owner = p.applyingHealthHitSlot >= 0 ? p.applyingHealthHitSlot : p.applyingHitSlot >= 0 ? p.applyingHitSlot : p.applyingEffectAttributionSlot >= 0 ? p.applyingEffectAttributionSlot : p.applyingEffectSlot >= 0 ? p.applyingEffectSlot : p.devolverScope != null ? 0 : -1;
                if (owner >= 0) p.healthEffectOwners.Add(effectData, owner);
            }
            // The native callback still runs after recording, so game behaviour is unchanged.
            effect.OnEffectApplied(actor, effectData, partialAmount);
        }
        /// <summary>
        /// Same rewrite as the applied transpiler, but it routes OnEffectRemoved inside
        /// RemoveEffect(int, bool) to RemoveOwnedHealthEffect.
        /// </summary>
        private static IEnumerable<CodeInstruction> HealthEffectRemovedTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo removed = AccessTools.Method(typeof(GameActorEffect), "OnEffectRemoved");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(removed)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "RemoveOwnedHealthEffect"); }
                yield return instruction;
            }
        }
        private static void RemoveOwnedHealthEffect(GameActorEffect effect, GameActor actor, RuntimeGameActorEffectData effectData)
        {
            // Drops the owner entry before the native removal runs, so a removed effect no longer
            // attributes damage.
            if (EtgMultiplayerPlugin.Instance != null) EtgMultiplayerPlugin.Instance.healthEffectOwners.Remove(effectData);
            effect.OnEffectRemoved(actor, effectData);
        }
        /// <summary>
        /// Saves the previous healthEffectDamageSlot in __state before changing anything, so the
        /// finalizer can restore it. For host-side AIActor ticks it sets the slot to the recorded
        /// owner, or -1 when the effect has none, so damage dealt during the tick can be credited
        /// to that slot.
        /// </summary>
        private static void HealthEffectTickPrefix(GameActor actor, RuntimeGameActorEffectData effectData, ref int? __state)
        {
            EtgMultiplayerPlugin p = EtgMultiplayerPlugin.Instance;
            if (p == null) return;
            __state = p.healthEffectDamageSlot;
            if (!p.hosting || !p.sessionStarted || !(actor is AIActor)) return;
            int slot; p.healthEffectDamageSlot = p.healthEffectOwners.TryGetValue(effectData, out slot) ? slot : -1;
        }
        /// <summary>
        /// The finalizer runs whether or not EffectTick threw. It puts back the saved slot, so
        /// attribution does not leak into damage dealt outside the tick.
        /// </summary>
        private static void HealthEffectTickFinalizer(int? __state) { if (EtgMultiplayerPlugin.Instance != null) EtgMultiplayerPlugin.Instance.healthEffectDamageSlot = __state; }
        /// <summary>
        /// Collects the dying actor's effect entries first and removes them afterwards, because
        /// removing keys while enumerating them would break the enumeration.
        /// </summary>
        private static void HealthEffectActorDestroyedPrefix(AIActor __instance)
        {
            EtgMultiplayerPlugin p = EtgMultiplayerPlugin.Instance; if (p == null || p.healthEffectOwners.Count == 0) return;
            List<RuntimeGameActorEffectData> dying = new List<RuntimeGameActorEffectData>();
            foreach (RuntimeGameActorEffectData data in p.healthEffectOwners.Keys) if (data.actor == __instance) dying.Add(data);
            foreach (RuntimeGameActorEffectData data in dying) p.healthEffectOwners.Remove(data);
        }
        /// <summary>
        /// The host is always slot 0; a client uses its assigned slot.
        /// </summary>
        private int LocalHeartSlot()
        {
            return IsClient ? (int)mySlot : 0;
        }

        /// <summary>
        /// A client takes part only once it holds slot 1 or higher; the host takes part whenever
        /// authority is enabled and the session has started.
        /// </summary>
        private bool HeartStorageOn()
        {
            return HeartStorageAuthorityEnabled && sessionStarted && (!IsClient || mySlot >= 1);
        }

        /// <summary>
        /// Each patch is installed only when its target method is found. ClearPerLevelData gets a
        /// prefix and finalizer, the CurrentHalfHeartsStored setter gets a prefix/postfix pair, and
        /// the drop hooks are installed afterwards.
        /// </summary>
        private void InstallHeartStorageHooks(HarmonyLib.Harmony harmony)
        {
            MethodInfo methodInfo = AccessTools.Method(typeof(HeartDispenser), "ClearPerLevelData", Type.EmptyTypes);
            if (methodInfo != null)
                harmony.Patch(methodInfo, new HarmonyMethod(typeof(HeartDispenserClearPatch).GetMethod("Prefix")), finalizer: new HarmonyMethod(typeof(HeartDispenserClearPatch).GetMethod("Finalizer")));
            MethodInfo methodInfo2 = AccessTools.Method(typeof(HeartDispenser), "set_CurrentHalfHeartsStored", new Type[] { typeof(int) });
            if (methodInfo2 != null)
                harmony.Patch(methodInfo2, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HeartStorageNativeSetPrefix")), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HeartStorageNativeSetPostfix")));
            InstallHeartStorageDropHooks(harmony);
            LogBoth("Heart storage hooks applied (authority=" + (HeartStorageAuthorityEnabled ? 1 : 0) + "): the dispenser table is host-authoritative; the native static is a per-end mirror.");
        }

        /// <summary>
        /// Captures the native value before a write. A value of -1 tells the postfix to ignore the
        /// write: storage is off, there is no instance, or the write is the mirror's own, flagged
        /// by heartWritingNative.
        /// </summary>
        public static void HeartStorageNativeSetPrefix(out int __state)
        {
            EtgMultiplayerPlugin p = Instance;
            __state = p != null && p.HeartStorageOn() && !p.heartWritingNative ? HeartDispenser.CurrentHalfHeartsStored : -1;
        }

        /// <summary>
        /// Sets heartMirrorWritten to the value from before the write, so reconciling sees the
        /// whole change that write made, then writes the authoritative value back. Example: the old
        /// value is 4 and the game sets 6, so reconciling sees a delta of +2.
        /// </summary>
        public static void HeartStorageNativeSetPostfix(int __state)
        {
            if (__state < 0) return;
            EtgMultiplayerPlugin p = Instance;
            p.heartMirrorWritten = __state; p.HeartStorageReconcileNative(); p.HeartStorageMirrorToNative();
        }

        /// <summary>
        /// A deposit applies only with a dispenser on the floor, for a pure heal pickup (no armor,
        /// positive heal), picked up by a player at full health.
        /// </summary>
        private bool HeartStorageDepositApplies(HealthPickup pickup, PlayerController player)
        {
            if (!HeartStorageOn() || pickup == null || player == null || !HeartDispenser.DispenserOnFloor) return false;
            return pickup.armorAmount <= 0f && pickup.healAmount > 0f && player.healthHaver != null && player.healthHaver.GetCurrentHealthPercentage() >= 1f;
        }

        /// <summary>
        /// The host applies the deposit straight to slot 0 and broadcasts it with txn 0. A client
        /// sends a deposit request under a new txn, counts it as attempt 1, and schedules a retry
        /// 0.35s later. With no transport or peer, the client returns without queuing anything.
        /// Pickups with no net id are only counted.
        /// </summary>
        private void RequestHeartDeposit(HealthPickup pickup, PlayerController player)
        {
            byte kind = EtgMultiplayerHeartStorageWire.HeartKindFor(pickup.healAmount); uint netId = HeartPickupNetId(pickup);
            if (netId == 0) { heartDepositsWithoutNetId++; return; }
            if (!IsClient) { ApplyHostHeartDeposit(0, netId); SendHeartStorageSlot(0, 0); return; }
            if (!TransportReady || !HasManualPeer) return;
            uint txn = NextHeartTxn();
            byte[] packet = EtgMultiplayerHeartStorageWire.BuildDeposit(WireRevision, mySlot, kind, txn, netId);
            PendingHeartRequest pending = new PendingHeartRequest { slot=mySlot, packet=packet, firstSentAt=Time.unscaledTime, nextRetryAt=Time.unscaledTime+0.35f, attempts=1 };
            pendingHeartRequests[txn] = pending; SendWorldPacket(packet, manualPeer); heartDepositsSent++;
            LogBoth("Heart deposit request kind=" + kind + " netId=" + netId + " txn=" + txn + " (native deposit suppressed)");
        }

        /// <summary>
        /// Returns 0 for "no network identity", which covers a null pickup, an untracked pickup, or
        /// a non-positive id.
        /// </summary>
        private uint HeartPickupNetId(PickupObject pickup)
        {
            if (pickup == null) return 0;
            NetPickup netPickup;
            if (!netPickupsByObject.TryGetValue(pickup.GetInstanceID(), out netPickup) || netPickup == null) return 0;
            return netPickup.netId > 0 ? (uint)netPickup.netId : 0;
        }

        /// <summary>
        /// Zero is reserved as "no transaction" by the seen checks and the ack matching, so it is
        /// skipped when the counter wraps.
        /// </summary>
        private uint NextHeartTxn()
        {
            heartRequestCounter++;
            if (heartRequestCounter == 0) heartRequestCounter++;
            return heartRequestCounter;
        }

        /// <summary>
        /// Only the host handles this, and only from a connection with an assigned slot above 0.
        /// The slot in the packet must match that connection's slot. A repeated txn is not applied
        /// again; the current slot state is re-broadcast with that txn so a client whose ack was
        /// lost can clear its pending request.
        /// </summary>
        private void HandleHeartDepositPacket(byte[] packet, Peer connection)
        {
            if (IsClient || !hosting || connection == null || connection.assignedSlot <= 0) return;
            if (!HeartStorageOn()) return;
            byte slot, kind; uint txn, netId;
            if (!EtgMultiplayerHeartStorageWire.ReadDeposit(packet, WireRevision, out slot, out kind, out txn, out netId)) return;
            if (slot != connection.assignedSlot) { heartDepositsRejected++; return; }
            if (HeartTxnSeen(slot, txn)) { heartRequestsDuplicate++; SendHeartStorageSlot(slot, txn); return; }
            HeartTxnRecord(slot, txn);
            ApplyHostHeartDeposit(slot, netId);
            SendHeartStorageSlot(slot, txn);
        }
        /// <summary>
        /// Rejects a slot of 4 or higher, a zero id, an unknown or already claimed pickup, or a
        /// pickup owned by a different participant. Then it requires a HealthPickup that heals
        /// without armor, a dispenser on the floor, and a slot value below 255.
        /// </summary>
        private void ApplyHostHeartDeposit(byte slot, uint pickupNetId)
        {
            NetPickup pickup;
            if (slot >= 4 || pickupNetId == 0 || !netPickupsById.TryGetValue((int)pickupNetId, out pickup) || pickup == null || pickup.claimed ||
                (pickup.owner != Guid.Empty && pickup.owner != ParticipantForSlot(slot))) { heartDepositsRejected++; return; }
            HealthPickup typedPickup = pickup.pickup as HealthPickup;
            if (typedPickup == null || typedPickup.armorAmount > 0 || !(typedPickup.healAmount > 0f) || !HeartDispenser.DispenserOnFloor) { heartDepositsRejected++; return; }
            byte kind = EtgMultiplayerHeartStorageWire.HeartKindFor(typedPickup.healAmount);
            if (heartHalfHearts[slot] >= 255) { heartDepositsRejected++; return; }
            // Exceptions from the commit are only logged. Success is judged by pickup.claimed
            // afterwards, so a commit that fails without claiming the pickup is rejected and not
            // credited.
            try { CommitHostPickup(pickup, 255); } catch (Exception ex) { LogBoth("Heart deposit removal failed: " + ex.Message); }
            if (!pickup.claimed) { heartDepositsRejected++; return; }
            // Credit happens only after the pickup has been claimed, so a heart cannot be both
            // kept on the ground and stored.
            CreditHostHeartStorage(slot, EtgMultiplayerHeartStorageWire.UnitsFor(kind));
            LogBoth("Heart deposit applied slot=" + slot + " kind=" + kind + " value=" + heartHalfHearts[slot] + " netId=" + pickupNetId);
        }

        /// <summary>
        /// If ClampAdd does not raise the value, because the slot is at its cap or units is not
        /// positive, the deposit counts as rejected, returns false, and leaves the revision alone.
        /// Otherwise it stores the new value and bumps the revision.
        /// </summary>
        private bool CreditHostHeartStorage(byte slot, int units)
        {
            int before = heartHalfHearts[slot];
            int after = EtgMultiplayerHeartStorageWire.ClampAdd(before, units);
            if (after <= before) { heartDepositsRejected++; return false; }
            heartHalfHearts[slot] = after; heartStorageRevision++; heartDepositsApplied++;
            return true;
        }

        /// <summary>
        /// Same gating and duplicate handling as deposits. A refused withdrawal from an empty slot
        /// still bumps the revision and broadcasts, so the client's txn is acknowledged either way.
        /// The paid-drop entry is keyed with the slot in the upper 32 bits and the txn in the
        /// lower: slot 2, txn 5 gives 0x0000000200000005. It holds -1 when a half heart was
        /// actually removed and 0 when refused.
        /// </summary>
        private void HandleHeartWithdrawPacket(byte[] packet, Peer connection)
        {
            if (IsClient || !hosting || connection == null || connection.assignedSlot <= 0) return;
            if (!HeartStorageOn()) return;
            byte slot; uint txn;
            if (!EtgMultiplayerHeartStorageWire.ReadWithdraw(packet, WireRevision, out slot, out txn)) return;
            if (slot != connection.assignedSlot) { heartWithdrawsRejected++; return; }
            if (HeartTxnSeen(slot, txn)) { heartRequestsDuplicate++; SendHeartStorageSlot(slot, txn); return; }
            HeartTxnRecord(slot, txn);
            int before = heartHalfHearts[slot];
            int after = EtgMultiplayerHeartStorageWire.ClampRemove(before);
            if (after == before) heartWithdrawsRejected++; else heartWithdrawsApplied++;
            heartHalfHearts[slot] = after;
            heartStorageRevision++;
            heartStoragePaidDrops[(ulong)slot << 32 | txn] = after < before ? -1 : 0;
            SendHeartStorageSlot(slot, txn);
            LogBoth("Heart withdraw slot=" + slot + " before=" + before + " after=" + after + " txn=" + txn + (after == before ? " (refused: empty)" : ""));
        }

        /// <summary>
        /// Broadcasts one slot's value with the global revision; a slot of 4 or higher sends 0. The
        /// txn echoes a request for the client's ack, and is 0 for unsolicited updates.
        /// </summary>
        private void SendHeartStorageSlot(byte slot, uint txn = 0)
        {
            if (IsClient || !hosting) return;
            int value = slot < 4 ? heartHalfHearts[slot] : 0;
            byte[] packet = EtgMultiplayerHeartStorageWire.BuildStorageSlot(WireRevision, heartStorageRevision, slot, value, txn);
            BroadcastWorldPacket(packet); heartStateBroadcasts++;
        }

        /// <summary>
        /// Copies every slot index and value into the scratch arrays and broadcasts them as one
        /// full-state packet.
        /// </summary>
        private void SendHeartStorageFull()
        {
            if (!HeartStorageOn() || IsClient || !hosting) return;
            for (int i = 0; i < heartScratchSlots.Length; i++) { heartScratchSlots[i] = i; heartScratchValues[i] = heartHalfHearts[i]; }
            byte[] packet = EtgMultiplayerHeartStorageWire.BuildStorage(WireRevision, heartStorageRevision, 4, heartScratchSlots, heartScratchValues, true);
            BroadcastWorldPacket(packet); heartStateBroadcasts++;
        }

        /// <summary>
        /// Runs on clients. The revision is read at offset 8, bit 0 of byte 5 marks a full update,
        /// byte 6 holds the entry count, and entries start at offset 12 as (slot, value) byte
        /// pairs. In a single-slot update, the first entry's slot byte also names the acknowledged
        /// slot, and the txn sits at offset 14.
        /// </summary>
        private void HandleHeartStoragePacket(byte[] data)
        {
            if (!IsClient || !HeartStorageOn()) return;
            if (!EtgMultiplayerHeartStorageWire.IsStorageShape(data, WireRevision)) { heartStateRejects++; return; }
            uint revision = BitConverter.ToUInt32(data, 8);
            bool full = (data[5] & 1) != 0;
            if (!full)
            {
                byte ackSlot = data[12]; uint txn = BitConverter.ToUInt32(data, 14);
                PendingHeartRequest pending;
                // An ack must match both the txn and the slot. It clears a live pending request,
                // or a cold withdrawal that was acknowledged late. Withdrawals (byte 4 equal to
                // 154, or any cold entry) also lower that slot's outstanding debt by one.
                if (txn != 0 && pendingHeartRequests.TryGetValue(txn, out pending) && pending.slot == ackSlot)
                {
                    pendingHeartRequests.Remove(txn);
                    if (pending.packet[4] == 154) heartWithdrawalDebt[ackSlot]--;
                }
                else if (txn != 0 && coldHeartWithdrawals.TryGetValue(txn, out pending) && pending.slot == ackSlot)
                {
                    coldHeartWithdrawals.Remove(txn);
                    heartWithdrawalDebt[ackSlot]--;
                }
            }
            // Each slot accepts a value only when the incoming revision is newer, by the signed
            // difference of unsigned revisions, so wraparound still orders correctly. Example:
            // stored 0xFFFFFFFF and incoming 1 give a difference of 2, so it is accepted. Stale
            // entries are ignored per slot.
            for (int count = data[6], i = 0; i < count; i++)
            {
                int offset = 12 + i * 2; int entrySlot = data[offset];
                if ((int)(revision - heartSlotRevisions[entrySlot]) > 0) { heartHalfHearts[entrySlot] = data[offset + 1]; heartSlotRevisions[entrySlot] = revision; }
            }
            if ((int)(revision - heartStorageRevision) > 0) heartStorageRevision = revision;
            // The && binds tighter than ||: this runs on a full update, or when the update is for
            // the local slot and cold withdrawals exist. With the local slot up to date, it
            // expires old pending requests (without resending) and retries cold withdrawals.
            if (full || data[12] == mySlot && coldHeartWithdrawals.Count > 0)
            {
                if ((int)(revision - heartSlotRevisions[mySlot]) >= 0) { HeartStorageRetryPending(false); RecoverColdHeartWithdrawals(); }
            }
            if (verboseLogs) LogBoth("Heart storage state rev=" + revision + " full=" + (full ? 1 : 0) + " | " + DescribeHeartStorage());
        }

        /// <summary>
        /// Packs the slot into the upper 32 bits and the txn into the lower. A txn of 0 or a slot
        /// of 4 or higher is never recorded or reported as seen.
        /// </summary>
        private bool HeartTxnSeen(byte slot, uint txn)
        {
            if (txn == 0 || slot >= 4) return false;
            return heartTransactions.Contains((ulong)slot << 32 | txn);
        }
        private void HeartTxnRecord(byte slot, uint txn)
        {
            if (txn == 0 || slot >= 4) return;
            heartTransactions.Add((ulong)slot << 32 | txn);
        }
        private void HeartTxnReset()
        {
            heartTransactions.Clear();
        }

        /// <summary>
        /// Turns a change in the native value into storage operations. The first observation, with
        /// heartMirrorWritten below 0, only adopts the value. For a drop, a client first covers it
        /// from locally banked halves, then sends one withdraw per remaining half heart. Example: 1
        /// local half and a delta of -3 cover 1 and send 2 withdraws. The host always withdraws.
        /// For a rise, a client banks the halves locally, while the host credits slot 0 when a
        /// dispenser is on the floor.
        /// </summary>
        private void HeartStorageReconcileNative()
        {
            int current=HeartDispenser.CurrentHalfHeartsStored; if(heartMirrorWritten<0){heartMirrorWritten=current;return;} int delta=current-heartMirrorWritten; if(delta==0)return;
            heartUnreportedDeltas++; heartMirrorWritten=current;
            if(delta<0){ heartLastNativeWithdrawTxn=0; int covered=IsClient?Math.Min(heartLocalHalfHearts,-delta):0; heartLocalHalfHearts-=covered; for(int amount=covered;amount<-delta;amount++)RequestHeartWithdraw(); return;}
            heartNativeObservedDeposits++;
            if(IsClient){heartLocalHalfHearts=EtgMultiplayerHeartStorageWire.ClampAdd(heartLocalHalfHearts,delta);return;}
            if(HeartDispenser.DispenserOnFloor&&CreditHostHeartStorage(0,delta))SendHeartStorageSlot(0,0);
        }

        /// <summary>
        /// On the host, the withdrawal applies to slot 0 at once, and its paid-drop key is the bare
        /// txn, which matches the slot-shifted key format for slot 0. On a client, the request is
        /// queued and counted as debt even when it cannot be sent yet, so the retry loop sends it
        /// later; attempts start at 0 and rise on each send.
        /// </summary>
        private void RequestHeartWithdraw()
        {
            uint txn=NextHeartTxn();heartLastNativeWithdrawTxn=txn;
            if(!IsClient){int before=heartHalfHearts[0];int after=EtgMultiplayerHeartStorageWire.ClampRemove(before);if(after==before)heartWithdrawsRejected++;else heartWithdrawsApplied++;heartHalfHearts[0]=after;heartStorageRevision++;heartStoragePaidDrops[txn]=after<before?-1:0;SendHeartStorageSlot(0,0);return;}
            // Once outstanding debt reaches 255, further withdraws are neither
            // recorded nor sent.
            if(heartWithdrawalDebt[mySlot]>=255)return;
            byte[] packet=EtgMultiplayerHeartStorageWire.BuildWithdraw(WireRevision,mySlot,txn);PendingHeartRequest pending=new PendingHeartRequest{slot=mySlot,packet=packet,firstSentAt=Time.unscaledTime,nextRetryAt=Time.unscaledTime+0.35f};pendingHeartRequests[txn]=pending;
            heartWithdrawalDebt[mySlot]++;
            if(TransportReady&&HasManualPeer){SendWorldPacket(packet,manualPeer);pending.attempts++;heartWithdrawsSent++;}
        }

        /// <summary>
        /// The native value is the clamped slot value, minus the client's outstanding debt, floored
        /// at 0, plus locally banked halves. Example: slot 6, debt 2 and local 1 give 5. Nothing is
        /// written when both the mirror and the native value already match. During the write the
        /// flag makes the setter hooks ignore it, and the earlier flag value is restored
        /// afterwards.
        /// </summary>
        private void HeartStorageMirrorToNative()
        {
            int slot=LocalHeartSlot();if(slot<0||slot>=4)return;
            int value=EtgMultiplayerHeartStorageWire.ClampSlot(heartHalfHearts[slot]);if(IsClient)value-=heartWithdrawalDebt[slot];
            value=EtgMultiplayerHeartStorageWire.ClampAdd(Math.Max(0,value),heartLocalHalfHearts);if(heartMirrorWritten==value&&HeartDispenser.CurrentHalfHeartsStored==value)return;
            bool wasWriting=heartWritingNative;heartWritingNative=true;
            try{HeartDispenser.CurrentHalfHeartsStored=value;}finally{heartWritingNative=wasWriting;}
            heartMirrorWritten=value;heartMirrorWrites++;
        }

        /// <summary>
        /// A floor clear only counts itself and re-mirrors the local slot into the native value.
        /// </summary>
        private void OnHeartFloorCleared()
        {
            heartFloorClears++;
            HeartStorageMirrorToNative();
        }

        /// <summary>
        /// Clears all per-floor heart state and destroys any pending heart storage drops still on
        /// the ground; pendingDrops is copied first so entries can be removed while looping. The
        /// revision restarts at 1 on the host and 0 on clients, so the host's first broadcast beats
        /// the clients' zeroed slot revisions (1 - 0 &gt; 0).
        /// </summary>
        private void ResetHeartStorageFloor()
        {
            heartMirrorWritten=0;heartLocalHalfHearts=0;pendingHeartRequests.Clear();coldHeartWithdrawals.Clear();Array.Clear(heartWithdrawalDebt,0,heartWithdrawalDebt.Length);
            HeartTxnReset();heartStoragePaidDrops.Clear();heartStorageDropSources.Clear();pendingHeartStorageDropSpawns.Clear();
            foreach(KeyValuePair<int,PendingDrop> drop in new List<KeyValuePair<int,PendingDrop>>(pendingDrops))if(IsHeartStorageDrop(drop.Value.state)){DestroyGroundPickup(drop.Value.escrow.pickup,"heart-floor-ended");pendingDrops.Remove(drop.Key);}
            for(int i=0;i<heartHalfHearts.Length;i++)heartHalfHearts[i]=0;
            Array.Clear(heartSlotRevisions,0,heartSlotRevisions.Length);heartStorageRevision=(uint)(IsClient?0:1);
            if(HeartStorageOn())HeartStorageMirrorToNative();
        }

        /// <summary>
        /// Only a session reset restarts the txn counter; a floor reset keeps it counting up.
        /// </summary>
        private void ResetHeartStorageSession()
        {
            ResetHeartStorageFloor();
            heartRequestCounter=0;
        }

        /// <summary>
        /// Zeroes one slot and drops its recorded transactions and paid drops, matching on the
        /// upper 32 bits of each key. It then bumps the revision and broadcasts the slot.
        /// </summary>
        private void ResetHeartStorageSlot(byte slot)
        {
            heartHalfHearts[slot]=0;
            heartTransactions.RemoveWhere(transaction=>(byte)(transaction>>32)==slot);
            foreach(ulong key in new List<ulong>(heartStoragePaidDrops.Keys))if((byte)(key>>32)==slot)heartStoragePaidDrops.Remove(key);
            heartStorageRevision++;
            if(HeartStorageOn())SendHeartStorageSlot(slot,0);
        }
        /// <summary>
        /// Retrying runs before the on check, so expiry continues while storage is off; resending
        /// itself still requires storage to be on. The ready line is logged once, when
        /// heartReadyLogged is still 0 or below.
        /// </summary>
        private void TickHeartStorage(float dt)
        {
            HeartStorageRetryPending(true);
            if (!HeartStorageOn()) return;
            HeartStorageMirrorToNative();
            if (heartReadyLogged <= 0f) { heartReadyLogged = Time.unscaledTime; LogBoth("Heart storage authority ready | " + DescribeHeartStorage()); }
        }

        /// <summary>
        /// Runs only on clients. A request 5s or more past its first send expires, and expired
        /// withdrawals move to the cold list with their debt still held. Other requests for the
        /// local slot are resent every 0.35s when resending is allowed. Expired keys are removed
        /// after the loop, because the map cannot change while it is being enumerated.
        /// </summary>
        private void HeartStorageRetryPending(bool resend = true)
        {
            if(!IsClient||pendingHeartRequests.Count==0)return;
            float now=Time.unscaledTime;bool wire=resend&&HeartStorageOn()&&TransportReady&&HasManualPeer;
            foreach(KeyValuePair<uint,PendingHeartRequest> pair in pendingHeartRequests){PendingHeartRequest pending=pair.Value;if(now-pending.firstSentAt>=5f){heartRequestExpired++;expiredHeartRequests.Add(pair.Key);if(pending.packet[4]==154)coldHeartWithdrawals.Add(pair.Key,pending);}else if(wire&&pending.slot==mySlot&&now>=pending.nextRetryAt){pending.nextRetryAt=now+0.35f;pending.attempts++;SendWorldPacket(pending.packet,manualPeer);}}
            foreach(uint key in expiredHeartRequests)pendingHeartRequests.Remove(key);expiredHeartRequests.Clear();
        }

        /// <summary>
        /// Each cold withdrawal for the local slot is resent at most twice, and stays listed until
        /// an ack clears it.
        /// </summary>
        private void RecoverColdHeartWithdrawals()
        {
            if(!TransportReady||!HasManualPeer)return;
            foreach(PendingHeartRequest pending in coldHeartWithdrawals.Values)if(pending.slot==mySlot&&pending.recoveryAttempts<2){pending.recoveryAttempts++;SendWorldPacket(pending.packet,manualPeer);}
        }

        /// <summary>
        /// Builds a one-line diagnostic of every heart counter, the queue sizes and the table with
        /// its revision.
        /// </summary>
        private string DescribeHeartStorage()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("heart[on=").Append(HeartStorageAuthorityEnabled ? 1 : 0)
              .Append(":dep=").Append(heartDepositsSent)
              .Append(":depOk=").Append(heartDepositsApplied)
              .Append(":depRej=").Append(heartDepositsRejected)
              .Append(":depNoNet=").Append(heartDepositsWithoutNetId)
              .Append(":wd=").Append(heartWithdrawsSent)
              .Append(":wdOk=").Append(heartWithdrawsApplied)
              .Append(":wdRej=").Append(heartWithdrawsRejected)
              .Append(":mirror=").Append(heartMirrorWrites)
              .Append(":delta=").Append(heartUnreportedDeltas)
              .Append(":nativeDep=").Append(heartNativeObservedDeposits)
              .Append(":dup=").Append(heartRequestsDuplicate)
              .Append(":clear=").Append(heartFloorClears)
              .Append(":cast=").Append(heartStateBroadcasts)
              .Append(":bad=").Append(heartStateRejects)
              .Append(":exp=").Append(heartRequestExpired)
              .Append(":pending=").Append(pendingHeartRequests.Count)
              .Append(":coldWithdraw=").Append(coldHeartWithdrawals.Count)
              .Append("]")
              .Append(EtgMultiplayerHeartStorageWire.Describe(heartHalfHearts, heartStorageRevision));
            return sb.ToString();
        }
    }
}
