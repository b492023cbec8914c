/*
 * Keeps the curse-driven reaper ("Lord of the Jammed") consistent across a multiplayer session,
 * with the host as the only authority. A Harmony hook asks LordOfTheJammedDecideNativeSpawn
 * whether the game may spawn it. The host decides from the cached mean curse, while a client
 * suppresses its own spawn and sends pulse packets asking the host to judge. The host broadcasts
 * epoch- and revision-stamped state packets, and clients mirror them by spawning or despawning a
 * local reaper. TickLordOfTheJammed drives broadcasts, pulse resends and spawn retries, and resets
 * all state when the session ends or its epoch changes.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Takes the patched Dungeon through Harmony's __instance parameter and records a spawn that
    /// has just happened. Any exception is logged rather than thrown back into the game's spawn
    /// path.
    /// </summary>
    public static void LordOfTheJammedSpawnPostfix(Dungeon __instance)
    {
        EtgMultiplayerPlugin owner = Instance;
        if (owner == null || __instance == null) return;
        try { owner.LordOfTheJammedNoteNativeSpawn(__instance); }
        catch (System.Exception ex) { owner.LogBoth("LOTJ spawn note failed: " + ex.Message); }
    }

    /// <summary>
    /// Returns whether the game's own reaper spawn may go ahead, and updates the trigger counters.
    /// Spawns started by LordOfTheJammedSpawnLocalReaper pass straight through. Outside a hosted or
    /// joined session the game behaves as normal.
    /// </summary>
    private bool LordOfTheJammedDecideNativeSpawn(Dungeon dungeon)
    {
        // Set only for the duration of LordOfTheJammedSpawnLocalReaper's SpawnCurseReaper call, so
        // spawns that this code commands are not vetoed by itself.
        if (lotjCommandedSpawn) return true;
        if (!sessionStarted || (!hosting && !IsClient)) { lotjVanillaTriggers++; return true; }
        lotjNativeTriggers++;
        if (IsClient)
        {
            // Clients never spawn natively: they ask the host to decide and
            // follow the host's state instead.
            int localTrigger = LordOfTheJammedLocalCurse();
            lotjClientSuppressed++;
            float now = Time.unscaledTime;
            // Sends no pulse when the host's mirrored state already shows the reaper present. It
            // also sends none when the last pulse went out under half a second ago with the same
            // curse value. For example, a repeat trigger 0.2 s later at unchanged curse is
            // dropped, but a changed curse is sent at once.
            if (lotjMirrorPresent || now < lotjNextClientTriggerAt
                && localTrigger == lotjLastClientTriggerCurse) return false;
            lotjNextClientTriggerAt = now + 0.5f;
            lotjLastClientTriggerCurse = localTrigger;
            LordOfTheJammedSendPulse(localTrigger);
            LordOfTheJammedDiagDecide("client-trigger", -1, localTrigger, false);
            return false;
        }
        // On the host, the decision uses the mean curse across players, not this player's own
        // value. The local value is only logged.
        int curseMean = LordOfTheJammedMeanCurse();
        int localCurse = LordOfTheJammedLocalCurse();
        bool allow = LordOfTheJammedRules.ShouldSummon(curseMean);
        lotjDecisions++;
        if (allow) lotjHostSummons++; else lotjDeniedByMean++;
        LordOfTheJammedDiagDecide("native", curseMean, localCurse, allow);
        return allow;
    }

    /// <summary>
    /// Runs after a game spawn and, on the host, turns an actual reaper appearance into shared
    /// state. It bumps the revision and broadcasts at once instead of waiting for the half-second
    /// timer.
    /// </summary>
    private void LordOfTheJammedNoteNativeSpawn(Dungeon dungeon)
    {
        if (!sessionStarted || (!hosting && !IsClient)) return;
        // Counts only spawns that actually left CurseReaperActive set.
        if (dungeon == null || !dungeon.CurseReaperActive) return;
        if (IsClient)
        {
            return;
        }
        lotjNativeSpawns++;
        // Presence is raised once per run. Later native spawns are counted but do not bump the
        // revision again.
        if (lotjPresent) return;
        lotjPresent = true;
        lotjPresentFloor = hostFloorCounter;
        lotjStateRevision++;
        LordOfTheJammedDiagState("native");
        BroadcastLordOfTheJammedState();
    }

    private Dungeon LordOfTheJammedDungeon()
    {
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        return gm != null ? gm.Dungeon : null;
    }

    private bool LordOfTheJammedLocalReaperActive()
    {
        Dungeon dungeon = LordOfTheJammedDungeon();
        return dungeon != null && dungeon.CurseReaperActive;
    }

    /// <summary>
    /// Spawns a reaper on this machine for a host command, a mirrored state, or a retry. Returns
    /// false without trying when there is no dungeon, best active player or current room, so the
    /// tick retries later.
    /// </summary>
    private bool LordOfTheJammedSpawnLocalReaper(string source)
    {
        Dungeon dungeon = LordOfTheJammedDungeon();
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        PlayerController player = gm != null ? gm.BestActivePlayer : null;
        if (dungeon == null || player == null || player.CurrentRoom == null)
        {
            lotjSpawnDeferrals++;
            return false;
        }
        lotjCommandedSpawn = true;
        try { dungeon.SpawnCurseReaper(); }
        catch (System.Exception ex) { lotjSpawnFailures++; LogBoth("LOTJ spawn failed (" + source + "): " + ex.Message); return false; }
        finally { lotjCommandedSpawn = false; }
        // The call can return without a reaper appearing, so success is judged by the dungeon flag
        // afterwards.
        if (!dungeon.CurseReaperActive) { lotjSpawnFailures++; return false; }
        lotjCommandedSpawns++;
        return true;
    }

    /// <summary>
    /// Removes the local reaper by destroying the SuperReaperController's object and clearing the
    /// dungeon flag. Returns false when neither exists.
    /// </summary>
    private bool LordOfTheJammedDespawnLocal(string source)
    {
        SuperReaperController controller = SuperReaperController.Instance;
        Dungeon dungeon = LordOfTheJammedDungeon();
        if (controller == null && (dungeon == null || !dungeon.CurseReaperActive)) return false;
        if (controller != null && controller.gameObject != null) UnityEngine.Object.Destroy(controller.gameObject);
        if (dungeon != null) dungeon.CurseReaperActive = false;
        lotjDespawns++;
        // lotjLogged is a shared budget for several log kinds, so at most 64 of these messages
        // appear per process.
        if (lotjLogged < 64) { lotjLogged++; LogBoth("LOTJ-DESPAWN: " + source + " slot=" + mySlot); }
        return true;
    }

    /// <summary>
    /// Caches AverageCurse and recomputes it only when curseRevision moves. Repeated judgements and
    /// diagnostics then cost nothing between curse changes.
    /// </summary>
    private int LordOfTheJammedMeanCurse()
    {
        if (lotjMeanCurseRevision != curseRevision)
        {
            lotjMeanCurseRevision = curseRevision;
            lotjMeanCurse = AverageCurse();
        }
        return lotjMeanCurse;
    }

    private int LordOfTheJammedLocalCurse()
    {
        // -1 marks a failed read and is sent and logged as is.
        try { return PlayerStats.GetTotalCurse(); } catch (System.Exception) { return -1; }
    }

    /// <summary>
    /// Sends this client's trigger to the host and queues the same packet for resending. The
    /// sequence number is incremented before building, so each pulse carries a fresh value.
    /// </summary>
    private void LordOfTheJammedSendPulse(int localCurse)
    {
        if (!IsClient || mySlot == 0 || !sessionStarted) { lotjPulseSkips++; return; }
        lotjPulseSeq++;
        byte[] packet = LordOfTheJammedRules.BuildPulsePacket(lotjAdoptedEpoch, lotjPulseSeq, localCurse, myFloor);
        SendWorldPacket(packet, manualPeer);
        lotjPulseSends++;
        while (lotjPulseOutbox.Count >= 16) lotjPulseOutbox.RemoveAt(0);
        PendingLotJPulse item = new PendingLotJPulse();
        item.packet = packet; item.at = Time.unscaledTime + 0.5f;
        // After the immediate send, the packet is resent up to 3 more times at 0.5 s intervals. If
        // sent at t, resends go at t+0.5, t+1.0 and t+1.5, and the entry is removed when it next
        // falls due at t+2.0.
        item.remaining = 3; lotjPulseOutbox.Add(item);
    }

    /// <summary>
    /// Resends due pulses from the client tick. Walking backwards keeps indices valid while entries
    /// are removed.
    /// </summary>
    private void LordOfTheJammedDrainPulses()
    {
        if (lotjPulseOutbox.Count == 0) return;
        float now = Time.unscaledTime;
        for (int i = lotjPulseOutbox.Count - 1; i >= 0; i--)
        {
            PendingLotJPulse item = lotjPulseOutbox[i];
            if (now < item.at) continue;
            // Spent entries, null packets and entries left after the session stopped are dropped
            // instead of sent.
            if (item.remaining <= 0 || item.packet == null || !sessionStarted)
            { lotjPulseOutbox.RemoveAt(i); continue; }
            item.at = now + 0.5f; item.remaining--;
            // The updated time and count are written back into the list slot.
            SendWorldPacket(item.packet, manualPeer); lotjPulseOutbox[i] = item; lotjPulseResends++;
        }
    }

    /// <summary>
    /// Host-side judgement on a client pulse, using the mean curse. When it allows, the host makes
    /// sure a reaper exists locally and marks presence once. A denial never clears presence that is
    /// already set.
    /// </summary>
    private void LordOfTheJammedHostJudge(string source)
    {
        int curse = LordOfTheJammedMeanCurse();
        bool allow = LordOfTheJammedRules.ShouldSummon(curse);
        lotjDecisions++; lotjDecisionsTotal++;
        if (allow)
        {
            lotjHostSummons++;
            if (!LordOfTheJammedLocalReaperActive())
                LordOfTheJammedSpawnLocalReaper("host-command");
            if (!lotjPresent) { lotjPresent = true; lotjPresentFloor = hostFloorCounter; lotjStateRevision++; LordOfTheJammedDiagState(source); }
        }
        else lotjDeniedByMean++;
        LordOfTheJammedDiagDecide(source, curse, -1, allow);
        // Broadcasts whether or not the summon was allowed, so the pulsing client always receives
        // current state to follow.
        BroadcastLordOfTheJammedState();
    }

    /// <summary>
    /// Packs the run epoch, revision, presence, mean curse, host floor and decision count into one
    /// state packet for all peers. The host tick also calls this every half second as a heartbeat.
    /// </summary>
    private void BroadcastLordOfTheJammedState()
    {
        if (IsClient || !sessionStarted) { lotjStateSkips++; return; }
        int curse = LordOfTheJammedMeanCurse();
        byte[] packet = LordOfTheJammedRules.BuildStatePacket(lotjRunEpoch, lotjStateRevision,
            lotjPresent, curse, hostFloorCounter, lotjDecisions);
        if (BroadcastWorldPacket(packet)) lotjStateSends++;

        else lotjStateSkips++;
    }

    /// <summary>
    /// Host receipt of a client pulse. Byte 5 is the client's adopted epoch, byte 6 its local
    /// curse, then a uint sequence at offset 8 and a ushort floor at offset 12.
    /// </summary>
    private void HandleLordOfTheJammedPulsePacket(int slot, byte[] data)
    {
        if (!hosting || slot <= 0) { lotjPulsesRejected++; return; }
        if (!LordOfTheJammedRules.IsPulseShape(data, WireRevision))
        { lotjPulsesRejected++; return; }
        byte epoch = data[5]; int localCurse = data[6];
        // Epoch 0 means the client has not adopted any epoch yet and is accepted. Any other
        // mismatch is rejected, and current state is rebroadcast so the client can catch up.
        if (epoch != 0 && epoch != lotjRunEpoch)
        { lotjPulsesRejected++; BroadcastLordOfTheJammedState(); return; }
        lotjPulsesReceived++;
        uint seq = System.BitConverter.ToUInt32(data, 8);
        int floor = System.BitConverter.ToUInt16(data, 12);
        LordOfTheJammedHostJudge("pulse slot=" + slot + " curse=" + localCurse + " seq=" + seq + " floor=" + floor);
    }

    /// <summary>
    /// Client receipt of host state. A packet must pass the shape check and have bit 2 of byte 6
    /// set. Stale, older-epoch and non-newer-revision packets are counted as rejects.
    /// </summary>
    private void AcceptLordOfTheJammedState(byte[] data)
    {
        if (!IsClient) return;
        if (!LordOfTheJammedRules.IsStateShape(data, WireRevision)
            || (data[6] & 2) == 0) { lotjStateRejects++; return; }
        byte epoch = data[5];
        if (lotjStaleEpochValid && epoch == lotjStaleEpoch)
        { lotjStateRejects++; return; }
        uint revision = System.BitConverter.ToUInt32(data, 8);
        // The epoch order is judged by wrapped signed byte difference. With adopted 3, epoch 2
        // gives (sbyte)(2-3) = -1 and is rejected. With adopted 255, epoch 1 gives (sbyte)(1-255)
        // = 2 and is accepted as newer, matching NextLordOfTheJammedEpoch's wrap to 1.
        if (lotjAdoptedEpoch != 0 && epoch != lotjAdoptedEpoch
            && unchecked((sbyte)(epoch - lotjAdoptedEpoch)) < 0)
        { lotjStateRejects++; return; }
        if (epoch != lotjAdoptedEpoch)
        {
            // Adopting a new epoch resets its revision fence.
            if (lotjAdoptedEpoch != 0 && lotjLogged < 64)
            { lotjLogged++; LogBoth("LOTJ epoch change " + lotjAdoptedEpoch + " -> " + epoch + " hint=" + lotjResetReason); }
            lotjAdoptedEpoch = epoch; lotjStaleEpochValid = false;
            lotjMirrorRevision = 0; lotjMirrorPresent = false;
            lotjMirrorWasPresent = false; lotjMirrorCurseMean = -1f; lotjMirrorFloor = myFloor;
        }
        else if (unchecked((int)(revision - lotjMirrorRevision)) <= 0)
        { lotjStateRejects++; return; }
        lotjMirrorRevision = revision; lotjStatesReceived++;
        // Bit 1 of byte 6 carries presence. The float mean is at offset 16, the uint decision
        // count at offset 20 and the host floor at offset 12.
        bool present = (data[6] & 1) != 0;
        bool changed = present != lotjMirrorPresent;
        lotjMirrorPresent = present;
        lotjMirrorCurseMean = System.BitConverter.ToSingle(data, 16);
        lotjMirrorDecisions = System.BitConverter.ToUInt32(data, 20);
        lotjMirrorReportedFloor = System.BitConverter.ToUInt16(data, 12);
        if (changed) lotjStateApplies++;
        // Unchanged packets still go through the mirror as heartbeats, which re-spawns a missing
        // local reaper without logging a state change.
        LordOfTheJammedApplyMirror(changed ? "host" : "host-heartbeat", changed);
    }

    /// <summary>
    /// Makes the local reaper match mirrored presence. It spawns when the host says present, and
    /// despawns only on a transition from present to absent. A reaper the client never mirrored as
    /// present is left alone.
    /// </summary>
    private void LordOfTheJammedApplyMirror(string source, bool announce)
    {
        if (lotjMirrorPresent)
        {
            if (!LordOfTheJammedLocalReaperActive()
                && LordOfTheJammedSpawnLocalReaper(source)) lotjReplaySpawns++;
        }
        else if (lotjMirrorWasPresent && LordOfTheJammedLocalReaperActive()
                 && LordOfTheJammedDespawnLocal(source))
            lotjReplayDespawns++;
        lotjMirrorWasPresent = lotjMirrorPresent;
        if (announce) LordOfTheJammedDiagState(source);
    }

    /// <summary>
    /// Per-frame entry point. The reset on session end runs once, because lotjRunActive is cleared
    /// by the reset and set again only while a session runs.
    /// </summary>
    private void TickLordOfTheJammed(float dt)
    {
        if (!sessionStarted)
        {
            if (lotjRunActive) ResetLordOfTheJammedState("session ended");
            return;
        }
        // A new session epoch starts a fresh run, so counters, outbox and revision fences from the
        // old one cannot leak into it.
        if (sessionEpoch != lotjSeenSessionEpoch)
        {
            lotjSeenSessionEpoch = sessionEpoch;
            ResetLordOfTheJammedState("session epoch changed");
        }
        lotjRunActive = true;
        if (IsClient) { LordOfTheJammedDrainPulses(); TickLordOfTheJammedClient(dt); }
        else TickLordOfTheJammedHost(dt);
    }

    /// <summary>
    /// Broadcasts state every 0.5 s of accumulated dt, then keeps a local reaper alive while
    /// presence is set. The timer is zeroed rather than reduced, so a long frame does not cause a
    /// burst of broadcasts.
    /// </summary>
    private void TickLordOfTheJammedHost(float dt)
    {
        lotjBroadcastTimer += dt;
        if (lotjBroadcastTimer >= 0.5f)
        {
            lotjBroadcastTimer = 0f;
            BroadcastLordOfTheJammedState();
        }
        if (lotjPresent && !LordOfTheJammedLocalReaperActive())
            LordOfTheJammedSpawnLocalReaper("host-retry");
        LordOfTheJammedProbeReaper();
    }

    /// <summary>
    /// A client floor change clears mirrored presence without despawning. The revision fence is
    /// kept, so the next newer host state decides presence for the new floor.
    /// </summary>
    private void TickLordOfTheJammedClient(float dt)
    {
        if (myFloor != lotjMirrorFloor)
        {
            lotjMirrorFloor = myFloor; lotjMirrorPresent = false;
            lotjMirrorWasPresent = false; lotjMirrorCurseMean = -1f;
        }
        if (lotjMirrorPresent && !LordOfTheJammedLocalReaperActive()
            && LordOfTheJammedSpawnLocalReaper("client-retry")) lotjReplaySpawns++;
        LordOfTheJammedProbeReaper();
    }

    /// <summary>
    /// Clears per-run state for both roles. Counters used by DescribeLordOfTheJammed are kept,
    /// except the decision count and revision.
    /// </summary>
    private void ResetLordOfTheJammedState(string reason)
    {
        lotjResetReason = reason;
        lotjNextClientTriggerAt = 0f;
        lotjLastClientTriggerCurse = JammedNoInstanceKey;
        lotjPulseOutbox.Clear();
        lotjStateRevision = 0;
        lotjDecisions = 0;
        lotjBroadcastTimer = 0f;
        lotjRunActive = false;
        if (IsClient)
        {
            // Preserve the just-retired epoch as stale until a newer host epoch
            // is observed.
            lotjStaleEpoch = lotjAdoptedEpoch;
            // Only a real adopted epoch is marked stale, because 0 already means none.
            lotjStaleEpochValid = lotjAdoptedEpoch != 0;
            lotjAdoptedEpoch = 0;
            lotjMirrorRevision = 0; lotjMirrorPresent = false;
            lotjMirrorWasPresent = false; lotjMirrorCurseMean = -1f;
            lotjMirrorDecisions = 0; lotjMirrorReportedFloor = 0; lotjMirrorFloor = myFloor;
        }
        else
        {
            lotjPresent = false;
            lotjPresentFloor = JammedNoInstanceKey;
            // The host moves to a new epoch so that clients discard states from the run that just
            // ended.
            lotjRunEpoch = NextLordOfTheJammedEpoch(lotjRunEpoch);
        }
        lotjRunsReset++;
        if (lotjLogged < 64) { lotjLogged++; LogBoth("LOTJ-RESET: " + reason + " role=" + (IsClient ? "client" : "host") + " epoch=" + lotjRunEpoch); }
    }

    /// <summary>
    /// For example, 7 becomes 8 and 255 becomes 1.
    /// </summary>
    private static byte NextLordOfTheJammedEpoch(byte current)
    {
        // Counts up to 255 and then wraps to 1, skipping 0, which clients treat
        // as no adopted epoch.
        return current < 255 ? (byte)(current + 1) : (byte)1;
    }

    /// <summary>
    /// Notes whether a reaper controller exists. For each new controller object it records once
    /// whether it carries an AIActor component. The instance id is 0 when the controller has no
    /// gameObject.
    /// </summary>
    private void LordOfTheJammedProbeReaper()
    {
        // One static SuperReaperController.Instance read, no FindObjectOfType.
        SuperReaperController controller = SuperReaperController.Instance;
        if (controller == null) { lotjLocalObjectSeen = false; return; }
        lotjLocalObjectSeen = true;
        int instanceId = controller.gameObject != null ? controller.gameObject.GetInstanceID() : 0;
        // The same object is probed only once, so the kind counters and the log line count
        // objects, not frames.
        if (lotjReaperKindKnown && lotjReaperKindInstance == instanceId) return;
        lotjReaperKindKnown = true; lotjReaperKindInstance = instanceId;
        bool hasAiActor = controller.GetComponent<AIActor>() != null;
        lotjReaperHasAiActor = hasAiActor;
        if (hasAiActor) lotjReaperAiActorProbes++; else lotjReaperPlainProbes++;
        LogBoth("LOTJ-PROBE: aiActor=" + (hasAiActor ? 1 : 0)
            + " slot=" + mySlot + " floor=" + (IsClient ? myFloor : hostFloorCounter)
            + " role=" + (IsClient ? "client" : "host"));
    }

    private void LordOfTheJammedDiagState(string source)
    {
        bool presentNow = IsClient ? lotjMirrorPresent : lotjPresent;
        LogBoth("LOTJ: state=" + (presentNow ? 1 : 0)
            + " curseMean=" + LordOfTheJammedDiagMean().ToString(CultureInfo.InvariantCulture)
            + " slot=" + mySlot + " floor=" + (IsClient ? myFloor : hostFloorCounter)
            + " role=" + (IsClient ? "client" : "host") + " src=" + source);
    }

    /// <summary>
    /// A client reports the mirrored host mean rounded to an int, and -1 when it has none. The host
    /// reports its own cached mean.
    /// </summary>
    private int LordOfTheJammedDiagMean()
    {
        return IsClient ? Mathf.RoundToInt(lotjMirrorCurseMean) : LordOfTheJammedMeanCurse();
    }

    private void LordOfTheJammedDiagDecide(string source, int curseMean, int localCurse, bool allow)
    {
        LogBoth("LOTJ-DECIDE: slot=" + mySlot + " mean=" + curseMean + " local=" + localCurse
            + " allow=" + (allow ? 1 : 0) + " floor=" + (IsClient ? myFloor : hostFloorCounter)
            + " role=" + (IsClient ? "client" : "host") + " src=" + source);
    }

    /// <summary>
    /// Builds a compact one-line status. Core counters always appear, and rarer ones only when
    /// nonzero. The pairs after tx and ns2 are state then pulse counts.
    /// </summary>
    private string DescribeLordOfTheJammed()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(IsClient ? (lotjMirrorPresent ? "on" : "off") : (lotjPresent ? "on" : "off"));
        sb.Append(":trig=").Append(lotjNativeTriggers);
        sb.Append(":sum=").Append(lotjHostSummons);
        sb.Append(":deny=").Append(lotjDeniedByMean);
        sb.Append(":ns=").Append(lotjNativeSpawns);
        sb.Append(":csup=").Append(lotjClientSuppressed);
        sb.Append(":cmd=").Append(lotjCommandedSpawns);
        sb.Append(":rsp=").Append(lotjReplaySpawns);
        if (lotjReplayDespawns > 0) sb.Append(":rdsp=").Append(lotjReplayDespawns);
        if (lotjDespawns > 0) sb.Append(":dsp=").Append(lotjDespawns);
        if (lotjSpawnDeferrals > 0) sb.Append(":def=").Append(lotjSpawnDeferrals);
        if (lotjSpawnFailures > 0) sb.Append(":fail=").Append(lotjSpawnFailures);
        if (lotjVanillaTriggers > 0) sb.Append(":van=").Append(lotjVanillaTriggers);
        sb.Append(":tx=").Append(lotjStateSends).Append('/').Append(lotjPulseSends);
        if (lotjPulseResends > 0) sb.Append(":re").Append(lotjPulseResends);
        if (lotjStateSkips > 0 || lotjPulseSkips > 0) sb.Append(":ns2=").Append(lotjStateSkips).Append('/').Append(lotjPulseSkips);
        if (IsClient)
            sb.Append(":rx=").Append(lotjStatesReceived).Append(":app=").Append(lotjStateApplies)
              .Append(":fl=").Append(lotjMirrorFloor).Append(":rf=").Append(lotjMirrorReportedFloor)
              .Append(":md=").Append(lotjMirrorDecisions);
        else if (lotjPulsesReceived > 0 || lotjPulsesRejected > 0)
            sb.Append(":rx=").Append(lotjPulsesReceived).Append(":rej=").Append(lotjPulsesRejected);
        if (lotjStateRejects > 0) sb.Append(":srej=").Append(lotjStateRejects);
        if (lotjActorHookSeen > 0) sb.Append(":hook=").Append(lotjActorHookSeen);
        sb.Append(":probe=").Append(lotjReaperPlainProbes).Append('/').Append(lotjReaperAiActorProbes);
        if (lotjReaperKindKnown) sb.Append(":aiactor=").Append(lotjReaperHasAiActor ? 1 : 0);
        sb.Append(":obj=").Append(lotjLocalObjectSeen ? 1 : 0);
        sb.Append(":avg").Append(IsClient ? LordOfTheJammedDiagMean() : LordOfTheJammedMeanCurse());
        sb.Append(":d=").Append(lotjDecisionsTotal);
        sb.Append(":e=").Append(lotjRunEpoch).Append(":rst=").Append(lotjRunsReset);
        if (lotjPresentFloor != JammedNoInstanceKey) sb.Append(":pf=").Append(lotjPresentFloor);
        if (!string.IsNullOrEmpty(lotjResetReason)) sb.Append(":why=").Append(lotjResetReason);
        return sb.ToString();
    }

    /// <summary>
    /// Called when a reaper actor is recognised. It re-probes so the controller kind is recorded
    /// even when the tick has not yet run.
    /// </summary>
    private void NoteLordOfTheJammedActor(AIActor actor)
    {
        lotjActorHookSeen++;
        LordOfTheJammedProbeReaper();
        if (lotjLogged < 64) { lotjLogged++; LogBoth("LOTJ-ENEMYHOOK: recognized local reaper actor (slot=" + mySlot + ")"); }
    }

    public bool LordOfTheJammedShouldSummonForTest(int curseMean)
    { return LordOfTheJammedRules.ShouldSummon(curseMean); }

    public int LordOfTheJammedMeanCurseForTest() { return LordOfTheJammedMeanCurse(); }
    /// <summary>
    /// Uses the next sequence and revision values without consuming them, so a built packet matches
    /// what the next real send would carry.
    /// </summary>
    public byte[] LordOfTheJammedPulsePacketForTest(int localCurse, int floor)
    { return LordOfTheJammedRules.BuildPulsePacket(lotjAdoptedEpoch, lotjPulseSeq + 1, localCurse, floor); }
    public byte[] LordOfTheJammedStatePacketForTest(bool present, float curseMean, int floor)
    { return LordOfTheJammedRules.BuildStatePacket(lotjRunEpoch, lotjStateRevision + 1, present, curseMean, floor, lotjDecisions); }
    public void LordOfTheJammedApplyPulseForTest(int slot, byte[] packet) { HandleLordOfTheJammedPulsePacket(slot, packet); }
    public void LordOfTheJammedApplyStateForTest(byte[] packet) { AcceptLordOfTheJammedState(packet); }
    public void LordOfTheJammedJudgeForTest() { LordOfTheJammedHostJudge("test"); }
    public int LordOfTheJammedPresentForTest() { return (IsClient ? lotjMirrorPresent : lotjPresent) ? 1 : 0; }
    // -1 unknown, 0 component-free SuperReaperController, 1 AIActor variant.
    public int LordOfTheJammedFlavorForTest() { return !lotjReaperKindKnown ? -1 : lotjReaperHasAiActor ? 1 : 0; }
    public void LordOfTheJammedTickForTest(float dt) { TickLordOfTheJammed(dt); }
    public void LordOfTheJammedResetForTest(string reason) { ResetLordOfTheJammedState(reason); }
    public string LordOfTheJammedDiagForTest() { return DescribeLordOfTheJammed(); }

    /// <summary>
    /// Checks the payload range of one message kind, selected by opcode. Returns true when the
    /// opcode is handled here, with valid holding the verdict, and false for any other opcode. Out
    /// values from the wire readers are discarded; only their success matters.
    /// </summary>
    private static bool TryValidateLowWorldRange(byte[] data, int offset, int length, byte opcode, out bool valid)
    {
        switch(opcode)
        {
        case 21:
            ushort definitionId; uint hash, encodedLength; ProjectileDescriptorWire.DescriptorError projectileError;
            valid = ProjectileDescriptorWire.ValidateTerminalDefinitionRange(data, offset, length,
                WireRevision, out definitionId, out hash, out encodedLength, out projectileError); return true;
        case 27: valid = ValidateEnemyShardBurst(data,WireRevision,offset,length); return true;
        case 29: valid = EnemyChildAnimationWire.ValidateRange(data,offset,length,WireRevision); return true;
        case 30: valid = ConsumablePickupVfxWire.ValidRange(data,offset,length,WireRevision); return true;
        case 31: valid = EnemyTransmogrifyWire.ValidateRange(data,offset,length,WireRevision); return true;
        case 32: valid = IsCompleteLowEnemyHit(data,offset,length); return true;
        case 35: valid = InstantSlowWire.ValidRange(data,offset,length,WireRevision); return true;
        case 36: valid = PlayerDownwellAfterImageWire.ValidRange(data,offset,length,WireRevision); return true;
        case 37: valid = CompanionPetWire.ValidRange(data,offset,length,WireRevision); return true;
        case 38: valid = PlayerBattleStandardWire.ValidRange(data,offset,length,WireRevision); return true;
        case 39: valid = PlayerCosmicWire.ValidRange(data,offset,length,WireRevision); return true;
        case 40:
        case 41: valid = PlayerRageFaceWire.ValidRange(data,offset,length,WireRevision); return true;
        case 42: valid = PlayerJetpackWire.ValidRange(data,offset,length,WireRevision); return true;
        case 43: valid = GunLightWire.ValidRange(data,offset,length,WireRevision); return true;
        case 45: valid = TalkingGunWire.ValidRange(data,offset,length,WireRevision); return true;
        case 46:
        case 47: valid = BlackHolePresentationWire.ValidRange(data,offset,length,WireRevision); return true;
        case 54: valid = InstantSingleVisualWire.ValidRange(data,offset,length,WireRevision); return true;
        case 55: valid = CoopSignalWire.ValidPayloadRange(data,offset,length); return true;
        case 59: valid = CompatAttachedVfxWire.ValidateRange(data,offset,length,WireRevision); return true;
        case 60: CompatProjectileImpactVfxEvent impact; valid = CompatProjectileImpactVfxWire.TryReadRange(data,offset,length,WireRevision,out impact); return true;
        case 61: CompatExploderVfxWire.Frame explosion; valid = CompatExploderVfxWire.TryReadRange(data,offset,length,WireRevision,out explosion); return true;
        case 62: valid = CompatPersistentVisualWire.ValidRange(data,offset,length,WireRevision); return true;
        case 63: valid = CompatWorldPointVfxWire.ValidateRange(data,offset,length,WireRevision); return true;
        case 72: GoopWireError goopProducer; valid = GoopWire.ValidateOpsRange(data, offset, length, (byte)WireRevision, null, out goopProducer); return true;
        case 73: GoopWireError goopRequest; valid = GoopWire.ValidateRequestRange(data, offset, length, WireRevision, out goopRequest); return true;
        case 77:
            uint baselineId, sessionGeneration; int baselineCount; GoopWireError baselineBegin;
            valid = GoopWire.ValidateBaselineBeginRange(data, offset, length, WireRevision,
                out baselineId, out sessionGeneration, out baselineCount, out baselineBegin); return true;
        case 79:
            PacketSlice baselineEndPacket = new PacketSlice(data, offset, length);
            GoopWireError baselineEndError;
            // The length must be exactly 14 before the two uints are read. Those uints at offsets
            // 6 and 10 are passed back in as the values to check against.
            valid = length == 14 && GoopWire.ValidateBaselineEndRange(data,
                offset, length,
                WireRevision,
                baselineEndPacket.ReadUInt32(6),
                baselineEndPacket.ReadUInt32(10), out baselineEndError); return true;
        case 84:
            PacketSlice fixedPacket = new PacketSlice(data, offset, length);
            // Fixed at 1160 bytes, with byte 6 equal to 4 and byte 13 equal to
            // WireRevision.
            valid = length == 1160 && fixedPacket[6] == 4 && fixedPacket[13] == WireRevision; return true;
        case 101: valid = PlayerCheeseWire.ValidRange(data,offset,length,WireRevision); return true;
        case 102: valid = PlayerCardboardWire.ValidRange(data, offset, length, WireRevision); return true;
        case 103: valid = ProjectileDestroyAudioWire.ValidRange(data, offset, length, WireRevision); return true;
        case 104:
        case 105: valid = PlayerCigaretteWire.ValidRange(data, offset, length, WireRevision); return true;
        case 106: valid = NpcOxSourceWire.IsValidRange(data, offset, length, WireRevision); return true;
        case 107: valid = NpcDoctorWire.ValidRange(data,offset,length,WireRevision); return true;
        case 108:
            // This kind is checked by length alone, from 81 to 209 bytes inclusive.
            valid = length >= 81 && length <= 209; return true;
        case 109:
            NpcTutorialKill tutorial;
            valid = NpcTutorialWire.TryReadRange(data, offset, length, WireRevision, out tutorial); return true;
        case 110: valid = BigShotgunWire.ValidRange(data,offset,length,WireRevision); return true;
        case 111: valid = BabyDragunWire.ValidRange(data, offset, length, WireRevision); return true;
        default:
            valid = false;
            return false;
        }
    }

    /// <summary>
    /// Checks that an enemy-hit payload is complete for its kind. The kind is byte 6 with its low
    /// two bits masked off; byte 0x3F, for example, selects case 60.
    /// </summary>
    private static bool IsCompleteLowEnemyHit(byte[] data, int offset, int length)
    {
        // No kind is accepted under 32 bytes.
        if (length < 32) return false;
        PacketSlice packet = new PacketSlice(data, offset, length);
        switch (packet[6] & 0xfc)
        {
        case 60:
            return length == 36 && IsFinite(packet.ReadSingle(32));
        case 52: case 56:
            return length == 32;
        case 48:
            // The 52-byte form requires bytes 32 to 35 to be exactly 8, 0, 0, 0.
            return length == 32 || (length == 52 && packet[32] == 8
                && packet[33] == 0 && packet[34] == 0 && packet[35] == 0);
        case 4:
            return length == 32 || (length == 52 && packet[32] == 1 && FreezeHitPacketValid(data, offset, length));
        case 44: return FreezeHitPacketValid(data, offset, length);
        case 40:
            // A 32-byte header is followed by 16-byte blocks. Lengths 48 to 1152 allow 1 to 70
            // blocks, so 80 bytes gives 3 blocks and 60 bytes fails.
            return length >= 48 && length <= 1164 && (length - 32) % 16 == 0;
        // Other kinds need at least 36 bytes when bit 128 of byte 6 is set.
        default: return (packet[6] & 128) == 0 || length >= 36;
        }
    }

    /// <summary>
    /// Adds only a positive, finite additionalModifier, and one more when quality is 4 or 5 and
    /// respectsHeartMagnificence is false. Quality 5, false, 0.5 gives 1.5; quality 2, true, NaN
    /// gives 0.
    /// </summary>
    private static float MagnificencePickupAmount(int quality, bool respectsHeartMagnificence, float additionalModifier)
    {
        float modifier = 0f;
        if (additionalModifier > 0f && !float.IsNaN(additionalModifier) && !float.IsInfinity(additionalModifier)) modifier += additionalModifier;
        if (!respectsHeartMagnificence && (quality == 4 || quality == 5)) modifier += 1f;
        return modifier;
    }
}
}
