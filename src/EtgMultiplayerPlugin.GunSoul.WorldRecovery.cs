/*
 * Static GunSoulReset methods each wrap one game call (armor, unpause, input, fall spawn, fade)
 * and skip, defer or redirect it while a reset runs. World recovery keeps a host history of frames
 * numbered from 1: completed reset plans plus batches of object retirements. The host answers each
 * client request with a summary frame and up to four 32-step parts of one history entry. The
 * client collects parts per history number and re-requests missing ones every 0.35 s. It replays
 * entries strictly in order once their rooms exist, then handles a live plan and sends a release.
 * Online recovery then applies the newest revival or relocation result meant for this slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// During a running reset, armor is set only when the frame's selected slot is this side's
        /// own: mySlot on a client, 0 on the host. A host with slot 2 selected skips the write.
        /// </summary>
        public static void GunSoulResetArmor(HealthHaver health, float armor)
        {
            var plugin = Instance; if (plugin != null && plugin.gunSoulReset != null && plugin.gunSoulReset.running && plugin.gunSoulReset.frame.selected != (plugin.IsClient ? plugin.mySlot : 0)) return; health.Armor = armor;
        }
        /// <summary>
        /// Unpausing, and the input change below, happen only when no reset is running.
        /// </summary>
        public static void GunSoulResetUnpause(GameManager manager) { if (Instance == null || Instance.gunSoulReset == null || !Instance.gunSoulReset.running) manager.ForceUnpause(); }
        public static void GunSoulResetInput(PlayerController player, PlayerInputState state) { if (Instance == null || Instance.gunSoulReset == null || !Instance.gunSoulReset.running) player.CurrentInputState = state; }
        /// <summary>
        /// On a client during a reset, only the selected slot's player falls in. It invokes the
        /// private HandleFallSpawn by reflection and wraps the iterator in a
        /// GunSoulRecoveryNativeIterator stored as revival.landing. Every other case runs the
        /// native fall spawn unless a reset is running with a nonzero selected slot.
        /// </summary>
        public static void GunSoulResetFallSpawn(PlayerController player, float delay) { var plugin = Instance; if (plugin != null && plugin.IsClient && plugin.gunSoulReset != null && plugin.gunSoulReset.running) {
                if (plugin.gunSoulReset.frame.selected != plugin.mySlot) return;
                var revival=plugin.gunSoulRecoveryRevival; var iterator=(IEnumerator)AccessTools.Method(typeof(PlayerController),"HandleFallSpawn").Invoke(player,new object[]{delay});
                revival.landing=new GunSoulRecoveryNativeIterator(plugin,revival,iterator); player.StartCoroutine(revival.landing); return; }
            if (plugin == null || plugin.gunSoulReset == null || !plugin.gunSoulReset.running || plugin.gunSoulReset.frame.selected == 0) player.DoInitialFallSpawn(delay); }
        /// <summary>
        /// A reverse fade during a running reset is recorded as duration and hold instead of being
        /// played; a forward fade always plays.
        /// </summary>
        public static void GunSoulResetFade(Pixelator pixelator, float duration, bool reverse, float hold) {
            var plugin = Instance; if (plugin != null && plugin.gunSoulReset != null && plugin.gunSoulReset.running && reverse) { plugin.gunSoulReset.fadeDuration = duration; plugin.gunSoulReset.fadeHold = hold; return; }
            pixelator.FadeToBlack(duration, reverse, hold); }
        /// <summary>
        /// Capture and Restore let a caller roll the personal sequence back; Commit writes the same
        /// field once a revival is accepted.
        /// </summary>
        private uint CaptureGunSoulPersonalSequence() { return gunSoulPersonalSequence; }
        private void RestoreGunSoulPersonalSequence(uint sequence) { gunSoulPersonalSequence=sequence; }
        private void CommitGunSoulRecoveryRevival(uint sequence) { gunSoulPersonalSequence=sequence; }

        /// <summary>
        /// True when no recovery is in progress, or when the one in progress has reached ready.
        /// </summary>
        private bool GunSoulWorldRecoveryReady { get { return !gunSoulWorldRecovering || gunSoulWorldRecoveryReady; } }
        /// <summary>
        /// Equals the number of history entries applied on this client.
        /// </summary>
        private uint GunSoulWorldRecoveryRevision { get { return gunSoulWorldHistoryApplied; } }
        /// <summary>
        /// Null until a summary frame has been received.
        /// </summary>
        private uint? GunSoulWorldRecoveryTopologyCut { get { return gunSoulWorldEnd != null ? (uint?)gunSoulWorldEnd.topologyCut : null; } }
        /// <summary>
        /// The floor readiness check applies only when no reset is active.
        /// </summary>
        private bool GunSoulLivePlayerReady() { var manager = GameManager.HasInstance ? GameManager.Instance : null;
            return !gunSoulWorldRecovering && !clientRecoveryRequired && !clientHostResumeRequired && mySlot != 0 && manager != null && manager.PrimaryPlayer != null && !manager.IsLoadingLevel && (gunSoulReset != null || NativeFloorReady(currentFloorDescriptor)); }
        /// <summary>
        /// Client only, and does nothing while recovering. It records the completed sequence as the
        /// start point for online results and stops the current reset coroutine. A reset that was
        /// running is dropped: input goes back only if this client was its participant, and the
        /// game is unpaused, allowed to pause again and faded back in.
        /// </summary>
        private void BeginGunSoulWorldRecovery() {
            if (!IsClient || gunSoulWorldRecovering) return;
            gunSoulWorldRecovering=true; gunSoulWorldRecoveryReady=false; gunSoulWorldEnd=null; gunSoulWorldRequestAt=0f; gunSoulWorldOnlineStartSequence=gunSoulCompletedSequence;
            gunSoulOnlineRevival=null; ProtectForRecovery();
            // The field is cleared before stopping. Dispose runs any pending finally blocks of the
            // iterator.
            if (gunSoulRoutine != null) { var routine=gunSoulRoutine; gunSoulRoutine=null; StopCoroutine(routine); ((IDisposable)routine).Dispose(); }
            if (gunSoulReset == null) return;
            // A plan whose local part already finished is marked as applied, so the live replay in
            // TickGunSoulWorldRecovery does not apply it again.
            if (gunSoulReset.localDone) gunSoulWorldAppliedPlans.Add(gunSoulReset.frame.sequence);
            bool participant=gunSoulReset.frame.participant == participantId; gunSoulReset=null;
            if (GameManager.HasInstance) { var player=GameManager.Instance.PrimaryPlayer; if (participant && player != null) player.CurrentInputState=PlayerInputState.AllInput;
                GameManager.Instance.ForceUnpause(); GameManager.Instance.PreventPausing=false; Pixelator.Instance.FadeToBlack(.5f,true);
            }
        }
        /// <summary>
        /// Copies only header fields. Steps, part and parts are left empty for each caller to fill.
        /// </summary>
        private static GunSoulResetWire.Frame CopyGunSoulFrame(GunSoulResetWire.Frame source) { return new GunSoulResetWire.Frame {
            sequence=source.sequence, phase=source.phase, selected=source.selected, members=source.members, targetX=source.targetX, targetY=source.targetY, cellX=source.cellX, cellY=source.cellY, mode=source.mode, history=source.history,
            participant=source.participant, deaths=source.deaths, topologyCut=source.topologyCut }; }
        /// <summary>
        /// The history number is Count+1 before the add, so entry n sits at index n-1. Phase 3 with
        /// mode 1 marks a completed plan, and the number is written back onto the plan's frame.
        /// </summary>
        private void RememberGunSoulWorldPlan(GunSoulResetPlan plan) { var frame=CopyGunSoulFrame(plan.frame); frame.phase=3; frame.mode=1; frame.history=(uint)(gunSoulWorldHistory.Count+1); frame.steps.AddRange(plan.steps); gunSoulWorldHistory.Add(frame); plan.frame.history=frame.history; }
        /// <summary>
        /// The host allocates the next id, while a client keeps the id carried in the step. Both
        /// sides map the same id to their own object, and the recorded activeSelf is the baseline
        /// for spotting changes.
        /// </summary>
        private void TrackGunSoulWorldObject(GunSoulResetWire.Step step,GameObject value,RoomHandler room) {
            if (!IsClient) step.objectId=++gunSoulWorldObjectSequence;
            gunSoulWorldObjects[step.objectId]=new GunSoulWorldObject {value=value,room=room,active=value.activeSelf };
        }
        /// <summary>
        /// Host only, once history exists and no reset is still in a phase below 3. A destroyed
        /// object becomes a kind 4 step with spawnKind 0 and leaves tracking. An object whose
        /// active state changed becomes a kind 4 step with spawnKind 2 if now active, or 1 if
        /// inactive.
        /// </summary>
        private void CaptureGunSoulWorldRetirements() {
            if (IsClient || gunSoulWorldHistory.Count == 0 || (gunSoulReset != null && gunSoulReset.frame.phase < 3)) return;
            var steps=new List<GunSoulResetWire.Step>(); var dead=new List<uint>();
            foreach (var item in gunSoulWorldObjects) { var record=item.Value; if (record.value == null) { steps.Add(new GunSoulResetWire.Step { kind=4,objectId=item.Key }); dead.Add(item.Key); }
                else if (record.active != record.value.activeSelf) { record.active=record.value.activeSelf; steps.Add(new GunSoulResetWire.Step { kind=4,objectId=item.Key,spawnKind=record.active ? (byte)2 : (byte)1 }); } }
            // Removal waits until the scan is over, because the dictionary cannot change while it
            // is being enumerated.
            foreach (uint key in dead) gunSoulWorldObjects.Remove(key);
            // Steps are batched 32 to a mode 2 entry, each with its own history number: 70 steps
            // give entries of 32, 32 and 6.
            for (int first=0;first<steps.Count;first+=32) { var frame=new GunSoulResetWire.Frame {
                mode=2,phase=3,selected=0,members=1,history=(uint)(gunSoulWorldHistory.Count + 1)
            }; frame.steps.AddRange(steps.GetRange(first,Math.Min(32,steps.Count-first))); gunSoulWorldHistory.Add(frame); }
        }
        private void SendGunSoulWorldParts(GunSoulResetWire.Frame frame,List<GunSoulResetWire.Step> steps,PeerHandle target,int firstPart,int budget) {
            // Parts is the step count divided by 32 and rounded up, but at least 1, so an empty
            // list still sends one frame. With 70 steps, firstPart 1 and budget 4, parts is 3 and
            // parts 1 and 2 are sent.
            int parts=Math.Max(1,(steps.Count + 32 - 1) / 32);
            for (int index=firstPart;index<parts && index<firstPart + budget;index++) { var part=CopyGunSoulFrame(frame); part.part=(ushort)index; part.parts=(ushort)parts;
                part.steps.AddRange(steps.GetRange(index * 32,Math.Min(32,steps.Count - index * 32))); SendWorldPacket(GunSoulResetWire.Encode(part,WireRevision),target); }
        }
        /// <summary>
        /// Byte 5 is the request kind (1 request, 2 and 3 releases), byte 6 holds the first wanted
        /// part in its low seven bits, and bytes 8 to 11 hold the history number. Peers whose
        /// origin binding differs from the current envelope binding are ignored.
        /// </summary>
        private void HandleGunSoulWorldRequest(byte[] packet,int slot) {
            var peer=FindPeerBySlot(slot); if (peer == null || currentEnvelopeBinding != peer.originBinding) return; CaptureGunSoulWorldRetirements();
            gunSoulWorldReceipts.TryGetValue(peer,out var receipt);
            // A release is already settled when the receipt is from the same admission attempt, is
            // completed, and its history matches both the packet and the host's count, with the
            // same sequence. Then only a kind 3 release is echoed back. Otherwise a fresh,
            // uncompleted receipt replaces the old one, and a kind 3 release from a ready peer
            // starts the drill room replay and is echoed.
            if (packet[5]>=2) { bool ok=receipt != null && receipt.attempt == peer.admissionAttempt && receipt.completed && receipt.history == BitConverter.ToUInt32(packet,8) && receipt.history == gunSoulWorldHistory.Count && receipt.sequence == gunSoulSequence;
                if (ok) { if (packet[5]==3) SendWorldPacket(packet,peer.handle); return; }
                gunSoulWorldReceipts[peer]=receipt=new GunSoulWorldReceipt { attempt=peer.admissionAttempt,history=BitConverter.ToUInt32(packet,8) };
                if (packet[5]==3 && !peer.recoveryRequired && !peer.hostResumeRequired && GunSoulPeerWorldRecoveryReady(peer)) { BeginDrillRoomReplay(peer); SendWorldPacket(packet,peer.handle); }
                return; }
            // A request from a peer without a current completed receipt restarts drill room
            // recovery for that peer.
            bool retained = receipt != null && receipt.attempt == peer.admissionAttempt && receipt.completed && receipt.history == gunSoulWorldHistory.Count && receipt.sequence == gunSoulSequence;
            if (!retained) BeginDrillRoomRecovery(peer);
            // The summary is a copy of the running reset's frame, or a bare phase 3 frame. Its
            // topology cut comes from the receipt when retained, otherwise from the peer's drill
            // room replay cut.
            var summary=gunSoulReset != null ? CopyGunSoulFrame(gunSoulReset.frame) : new GunSoulResetWire.Frame { sequence=gunSoulSequence,phase=3,members=1 };
            summary.mode=3; summary.history=(uint)gunSoulWorldHistory.Count; summary.topologyCut=retained ? receipt.topologyCut : peer.drillRoomReplayCut;
            SendWorldPacket(GunSoulResetWire.Encode(summary,WireRevision),peer.handle);
            uint history=BitConverter.ToUInt32(packet,8); int first=packet[6] & 127;
            // History 1 to Count sends that stored entry. Count+1 with a reset running sends the
            // live plan, whose steps go out only in phase 2; before that it is a single empty
            // part.
            if (history > 0 && history <= gunSoulWorldHistory.Count) { var transfer=gunSoulWorldHistory[(int)history - 1]; SendGunSoulWorldParts(transfer,transfer.steps,peer.handle,first,4); }
            else if (history == gunSoulWorldHistory.Count + 1 && gunSoulReset != null) { var steps=gunSoulReset.frame.phase == 2 ? gunSoulReset.steps : new List<GunSoulResetWire.Step>(); SendGunSoulWorldParts(gunSoulReset.frame,steps,peer.handle,first,4); }
        }
        private void ReceiveGunSoulWorldFrame(GunSoulResetWire.Frame frame) {
            // A summary replaces the held one only if it is newer, comparing history, then
            // sequence, then phase, then topology cut. Held (5,9,3,40) is replaced by (5,9,3,42)
            // but not by (4,10,3,99). Readiness is cleared whenever the summary reaches past what
            // has been applied.
            if (frame.mode == 3) { if (gunSoulWorldEnd == null || frame.history > gunSoulWorldEnd.history || (frame.history == gunSoulWorldEnd.history && (frame.sequence > gunSoulWorldEnd.sequence || (frame.sequence == gunSoulWorldEnd.sequence && (frame.phase > gunSoulWorldEnd.phase || frame.phase == gunSoulWorldEnd.phase && frame.topologyCut >= gunSoulWorldEnd.topologyCut))))) gunSoulWorldEnd=frame;
                if (frame.history > gunSoulWorldHistoryApplied || frame.phase < 3 || frame.topologyCut > drillRoomAppliedSequence) gunSoulWorldRecoveryReady = false; return; }
            GunSoulWorldTransfer transfer;
            // Mode 0 is the live plan. A newer sequence starts a new transfer, frames that differ
            // in sequence, participant, deaths or members are dropped, and parts are collected
            // only once phase 2 arrives.
            if (frame.mode == 0) {
                if (gunSoulWorldPendingLive == null || frame.sequence > gunSoulWorldPendingLive.frame.sequence) gunSoulWorldPendingLive=new GunSoulWorldTransfer{ frame=frame };
                transfer=gunSoulWorldPendingLive;
                if (frame.sequence != transfer.frame.sequence || frame.participant != transfer.frame.participant || frame.deaths != transfer.frame.deaths || frame.members != transfer.frame.members) return;
                if (frame.phase >= transfer.frame.phase) transfer.frame=frame;
                if (frame.sequence > gunSoulCompletedSequence) gunSoulWorldRecoveryReady=false;
                if (frame.phase != 2) return;
            } else {
                // Entries already applied are ignored. The first frame for a history number
                // creates its transfer, and later frames must agree with it in mode, sequence,
                // participant and deaths.
                if (frame.history <= gunSoulWorldHistoryApplied) return;
                if (!gunSoulWorldPending.TryGetValue(frame.history,out transfer)) gunSoulWorldPending.Add(frame.history,transfer=new GunSoulWorldTransfer { frame=frame });
                if (frame.mode != transfer.frame.mode || frame.sequence != transfer.frame.sequence || frame.participant != transfer.frame.participant || frame.deaths != transfer.frame.deaths) return;
            }
            // The part array is sized from the first part. A differing part count, or a part that
            // has already arrived, is dropped, and each new part clears readiness so the tick
            // re-checks it.
            if (frame.parts == 0 || frame.part >= frame.parts) return;
            if (transfer.parts == null) transfer.parts=new List<GunSoulResetWire.Step>[frame.parts];
            if (transfer.parts.Length != frame.parts || transfer.parts[frame.part] != null) return;
            transfer.parts[frame.part]=frame.steps; transfer.received++; gunSoulWorldRecoveryReady=false;
        }
        private bool GunSoulWorldRoomsReady(GunSoulResetWire.Frame frame,List<GunSoulResetWire.Step> steps) {
            var levelData=GameManager.Instance.Dungeon.data;
            // Frames other than retirement batches need an in-bounds cell and a room at the target
            // position.
            if (frame.mode != 2 && (!levelData.CheckInBoundsAndValid(frame.cellX,frame.cellY) || levelData.GetAbsoluteRoomFromPosition(new IntVector2(frame.targetX,frame.targetY)) == null)) return false;
            // Every step other than a retirement must sit exactly on a room's base position. Kind
            // 3 steps also need a valid layer, where a negative layer means the base placed
            // objects, plus a valid object index and either a valid variant (spawnKind 1) or a
            // non-enemy behaviour.
            foreach (var step in steps) if (step.kind!=4) { var room=levelData.GetAbsoluteRoomFromPosition(new IntVector2(step.x,step.y)); if (room==null || room.area.basePosition!=new IntVector2(step.x,step.y)) return false;
                if (step.kind==3) { var data=room.area.runtimePrototypeData; if (data==null || step.layer>=data.additionalObjectLayers.Count) return false;
                    var objects=step.layer<0 ? data.placedObjects : data.additionalObjectLayers[step.layer].placedObjects; if (step.objectIndex>=objects.Count) return false; var placed=objects[step.objectIndex];
                    if (step.spawnKind==1 ? placed.placeableContents==null || step.variant<0 || step.variant>=placed.placeableContents.variantTiers.Count : placed.nonenemyBehaviour==null) return false; } }
            return true;
        }
        /// <summary>
        /// Unknown ids are ignored. A nonzero spawnKind only toggles the object, 2 on and 1 off,
        /// and keeps it tracked. Zero unregisters its interactables and event triggers from the
        /// room, destroys it and forgets its id, and the id is forgotten even if the object is
        /// already gone.
        /// </summary>
        private void ApplyGunSoulWorldRetirement(GunSoulResetWire.Step step) {
            if (!gunSoulWorldObjects.TryGetValue(step.objectId,out var record)) return;
            if (record.value != null) {
                if (step.spawnKind != 0) { record.value.SetActive(step.spawnKind == 2); return; }
                foreach (var interactable in record.value.GetInterfacesInChildren<IPlayerInteractable>()) { record.room.DeregisterInteractable(interactable); RoomHandler.unassignedInteractableObjects.Remove(interactable); }
                if (GunSoulTriggerMap.GetValue(record.room) is Dictionary<int,RoomEventTriggerArea> triggers) foreach (var trigger in record.value.GetInterfacesInChildren<IEventTriggerable>()) foreach (var area in triggers.Values) area.events.Remove(trigger);
                // It is deactivated first so it disappears at once, because Unity runs Destroy
                // only at the end of the frame.
                record.value.SetActive(false); UnityEngine.Object.Destroy(record.value);
            }
            gunSoulWorldObjects.Remove(step.objectId);
        }
        private void TickGunSoulWorldRecovery(bool personalReady,bool topologyReady) {
            if (!IsClient || !gunSoulWorldRecovering || mySlot==0 || !sessionStarted) return;
            bool resend=Time.unscaledTime>=gunSoulWorldRequestAt;
            // On each resend tick, a 12-byte request asks for the next history number, with byte
            // 6's high bit set plus the first missing part. Past the summary's history it uses the
            // live transfer. The next request is due 0.35 s later.
            if (resend) { uint history=gunSoulWorldHistoryApplied + 1;
                gunSoulWorldPending.TryGetValue(history,out var transfer); if (transfer == null && gunSoulWorldEnd != null && history > gunSoulWorldEnd.history) transfer=gunSoulWorldPendingLive;
                var p=new byte[12]; Array.Copy(BitConverter.GetBytes(Magic),p,4); p[4]=241; p[5]=1; p[6]=(byte)(128 | (transfer != null ? transfer.MissingPart() : 0)); p[7]=WireRevision;
                Array.Copy(BitConverter.GetBytes(history),0,p,8,4); SendWorldPacket(p,manualPeer); gunSoulWorldRequestAt=Time.unscaledTime + .35f; }
            // Replay waits for personal and topology readiness, a summary, no running replay,
            // drill room progress up to the summary's cut, and a loaded level.
            if (!personalReady || !topologyReady || gunSoulWorldEnd == null || gunSoulWorldRecoveryRoutine != null || drillRoomAppliedSequence < gunSoulWorldEnd.topologyCut || !GameManager.HasInstance || GameManager.Instance.Dungeon == null || GameManager.Instance.IsLoadingLevel) return;
            // The next numbered entry replays only when every part has arrived and its rooms
            // exist. The routine check above keeps replays running one at a time.
            if (gunSoulWorldPending.TryGetValue(gunSoulWorldHistoryApplied + 1,out var next)) { if (next.parts == null || next.received != next.parts.Length || !GunSoulWorldRoomsReady(next.frame,next.Steps())) return;
                gunSoulWorldRecoveryRoutine=ReplayGunSoulWorldHistory(next,true); StartCoroutine(gunSoulWorldRecoveryRoutine); return; }
            if (gunSoulWorldHistoryApplied != gunSoulWorldEnd.history) return;
            // A live plan newer than the summary means the summary is stale, so the client waits
            // for the next one.
            if (gunSoulWorldPendingLive != null && gunSoulWorldPendingLive.frame.sequence > gunSoulWorldEnd.sequence) return;
            // A summary with a participant and a phase below 3 means a reset is under way. Only
            // the matching live plan at phase 2 or later, fully received, not already applied and
            // with its rooms present is replayed, and readiness stays unset either way.
            if (gunSoulWorldEnd.participant != Guid.Empty && gunSoulWorldEnd.phase < 3) { if (gunSoulWorldPendingLive == null || gunSoulWorldPendingLive.frame.sequence != gunSoulWorldEnd.sequence) return;
                if (gunSoulWorldPendingLive.frame.phase >= 2 && !gunSoulWorldAppliedPlans.Contains(gunSoulWorldPendingLive.frame.sequence) && gunSoulWorldPendingLive.parts!=null && gunSoulWorldPendingLive.received==gunSoulWorldPendingLive.parts.Length && GunSoulWorldRoomsReady(gunSoulWorldPendingLive.frame,gunSoulWorldPendingLive.Steps())) { gunSoulWorldRecoveryRoutine=ReplayGunSoulWorldHistory(gunSoulWorldPendingLive,false);
                    StartCoroutine(gunSoulWorldRecoveryRoutine); } return; }
            // Once ready, a kind 2 release goes out only on a resend tick, and only while client
            // recovery or host resume is required.
            gunSoulWorldRecoveryReady=true; if (!resend || (!clientRecoveryRequired && !clientHostResumeRequired)) return;
            var release=new byte[12]; Array.Copy(BitConverter.GetBytes(Magic),release,4); release[4]=241; release[5]=2; release[6]=128; release[7]=WireRevision;
            Array.Copy(BitConverter.GetBytes(gunSoulWorldHistoryApplied),0,release,8,4); SendWorldPacket(release,manualPeer);
        }
        private void TickGunSoulOnlineRecovery() {
            // Runs only when neither client recovery nor host resume is required; those cases go
            // through the release path inside TickGunSoulWorldRecovery.
            if (!IsClient || !gunSoulWorldRecovering || clientRecoveryRequired || clientHostResumeRequired || mySlot==0 || !sessionStarted || !GameManager.HasInstance || GameManager.Instance.PrimaryPlayer==null || GameManager.Instance.IsLoadingLevel) return;
            ProtectForRecovery();
            bool resend=Time.unscaledTime>=gunSoulWorldRequestAt;
            TickGunSoulWorldRecovery(NativeFloorReady(currentFloorDescriptor),GunSoulWorldRecoveryTopologyCut.HasValue && drillRoomAppliedSequence >= GunSoulWorldRecoveryTopologyCut.Value);
            if (!gunSoulWorldRecoveryReady) return;
            var player=GameManager.Instance.PrimaryPlayer;
            GunSoulResetWire.Frame realiteration=null,personal=null;
            // A result counts only if it is newer than the online start sequence and includes this
            // slot's bit, so slot 2 tests bit value 4. The newest such result is realiteration.
            // Personal is the newest one for this participant at the current death count and
            // beyond the personal sequence.
            foreach (var result in gunSoulRecoveryResults) if (result.sequence>gunSoulWorldOnlineStartSequence && (result.members&(1<<mySlot))!=0) { if (realiteration==null || result.sequence>realiteration.sequence) realiteration=result;
                if (result.participant==participantId && result.deaths==localVitals.deaths && result.sequence>gunSoulPersonalSequence && (personal==null || result.sequence>personal.sequence)) personal=result; }
            uint personalSequence=0; Vector3 personalPosition=Vector3.zero;
            // The revival target is the cell's center, x+0.5 and y+0.5, at z -0.1. The revival
            // object is created once and reused on later ticks until its preparation succeeds.
            if (personal != null) { if (gunSoulOnlineRevivalFailed) return; personalSequence=personal.sequence; personalPosition=new Vector3(personal.cellX + .5f,personal.cellY + .5f,-.1f);
                var revival=gunSoulOnlineRevival;
                if (revival==null) revival=gunSoulOnlineRevival=new GunSoulRecovery { waiting=true,pendingCursedMaximum=localGunSoulCursedMaximum,hollow=player.IsDarkSoulsHollow,cursedMaximum=player.healthHaver.CursedMaximum,personalSequence=gunSoulPersonalSequence };
                if (gunSoulRecoveryRevival != null && gunSoulRecoveryRevival.failed) { gunSoulOnlineRevivalFailed=true; return; }
                uint revivalSequence;
                // On false, the same revival is tried again next tick.
                if (!PrepareGunSoulRecoveryRevival(revival,localVitals.deaths,myFloor,personalSequence,personalPosition,out revivalSequence)) return;
                // On success the downed, waiting and protection state is cleared, the ghost corpse
                // is released and the vitals are read again. The sequence is bumped and the send
                // timer zeroed so the update goes out at once, and the life phase moves to 5.
                gunSoulOnlineRevival=null; localGunSoulWaiting=false; if (coopProtectedPlayer==player && coopProtectedPlayerId==player.GetInstanceID()) recoverySavedPreventDamage=coopSavedPreventDamage; coopProtectedPlayer=null; coopProtectedPlayerId=0; localDowned=false;
                localCloneWaiting=false; localHeroEligible=false; ReleaseGhostCorpse(mySlot);
                localVitals.health=player.healthHaver.GetCurrentHealth(); localVitals.maximum=player.healthHaver.GetMaxHealth();localVitals.armor=player.healthHaver.Armor;
                localVitals.flags=(byte)(player.IsFalling==true?2:0);localVitals.sequence++; vitalsSendTimer=0; localLifePhase=5; localRecoveryStart=Time.unscaledTime; ProtectForRecovery(); }
            if (realiteration != null) {
                // A newest result that is not the personal revival only relocates the player:
                // position, room, camera and downing state, then a fade in. Advancing the start
                // sequence stops the same results from being applied again.
                if (!ReferenceEquals(realiteration,personal)) { player.transform.position=new Vector3(realiteration.cellX + .5f,realiteration.cellY + .5f,-.1f); player.Reinitialize(); player.ForceChangeRoom(player.transform.position.GetAbsoluteRoom()); GameManager.Instance.MainCameraController.ForceToPlayerPosition(player); if (localDowned) ApplyCoopDowningNative(player,null); Pixelator.Instance.FadeToBlack(.5f,true); }
                gunSoulWorldOnlineStartSequence=realiteration.sequence; }
            gunSoulWorldOnlineResultApplied=true;
            // resend was read before TickGunSoulWorldRecovery reset the timer, so kind 3 releases
            // keep the 0.35 s request pace.
            if (!resend) return;
            var release=new byte[12]; Array.Copy(BitConverter.GetBytes(Magic),release,4); release[4]=241; release[5]=3; release[6]=128; release[7]=WireRevision;
            Array.Copy(BitConverter.GetBytes(gunSoulWorldHistoryApplied),0,release,8,4); SendWorldPacket(release,manualPeer);
        }
        private bool GunSoulPeerWorldRecoveryReady(Peer peer) {
            CaptureGunSoulWorldRetirements();
            // Ready only with no reset, or one at phase 3, and a receipt from this admission
            // attempt at the current history count. A completed receipt at the current sequence
            // needs the acknowledged drill room cursor to reach its own cut; otherwise it must
            // reach the last sent drill room sequence.
            if ((gunSoulReset == null || gunSoulReset.frame.phase == 3) && gunSoulWorldReceipts.TryGetValue(peer,out var receipt) && receipt.attempt == peer.admissionAttempt && receipt.history == gunSoulWorldHistory.Count)
                return peer.drillRoomAcknowledgedCursor >= (long)(receipt.completed && receipt.sequence == gunSoulSequence ? receipt.topologyCut : drillRoomSentSequence);
            return false;
        }
        /// <summary>
        /// Completion stores the current sequence and the sent drill room sequence, which the
        /// retained and readiness checks later compare against.
        /// </summary>
        private void CompleteGunSoulPeerWorldRecovery(Peer peer) { var receipt=gunSoulWorldReceipts[peer]; receipt.completed=true; receipt.sequence=gunSoulSequence; receipt.topologyCut=drillRoomSentSequence; }
        /// <summary>
        /// Resets only the flags and the pending live plan and summary; the history, pending
        /// entries and applied count remain.
        /// </summary>
        private void CompleteGunSoulWorldRecovery() { gunSoulWorldRecovering=false; gunSoulWorldRecoveryReady=false; gunSoulWorldOnlineResultApplied=false; gunSoulOnlineRevivalFailed=false;
            gunSoulWorldPendingLive=null; gunSoulWorldEnd=null; gunSoulOnlineRevival=null; }
        /// <summary>
        /// Stops any replay, then destroys every tracked object through a copied list, because the
        /// retirement removes entries as it goes. All history is cleared and the counters zeroed.
        /// </summary>
        private void ClearGunSoulWorldRecovery() { if (gunSoulWorldRecoveryRoutine != null) { StopCoroutine(gunSoulWorldRecoveryRoutine); ((IDisposable)gunSoulWorldRecoveryRoutine).Dispose(); gunSoulWorldRecoveryRoutine=null; }
            foreach (var record in new List<KeyValuePair<uint,GunSoulWorldObject>>(gunSoulWorldObjects)) ApplyGunSoulWorldRetirement(new GunSoulResetWire.Step { kind=4,objectId=record.Key });
            gunSoulWorldHistory.Clear();gunSoulWorldPending.Clear();gunSoulWorldAppliedPlans.Clear();gunSoulWorldReceipts.Clear();gunSoulRecoveryResults.Clear();
            gunSoulWorldObjectSequence=gunSoulWorldHistoryApplied=gunSoulPersonalSequence=0u; gunSoulOnlineRevival=null;
            gunSoulOnlineRevivalFailed=false; CompleteGunSoulWorldRecovery(); }
    }
}
