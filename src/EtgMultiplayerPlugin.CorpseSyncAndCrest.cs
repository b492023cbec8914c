/*
 * Keeps dead-enemy bodies in step between peers and takes over the crest door conversation and its
 * offering requests while a session runs. Corpse packets come in three kinds: position records
 * (type 135) broadcast and applied to local followers, removal ids (type 136) that despawn
 * followers, and velocity reports (type 137) sent by a client to its peer and applied to locally
 * owned debris. The crest half installs Harmony patches that substitute the shrine conversation
 * coroutine, wrap the options routine, and suppress the cathedral transition on clients. A
 * generation counter decides which conversation bar a scope owns, so cleanup never closes a newer
 * bar.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-packet record limits are computed once from NetworkResources; every scratch array
        /// below is sized from them.
        /// </summary>
        private static readonly int CorpseStateSendLimit = NetworkResources.CorpseStateRecordsPerPacket((PlayerCapabilityState[])null);
        private static readonly int CorpseRemovalSendLimit = NetworkResources.RemovalIdsPerPacket((PlayerCapabilityState[])null);
        /// <summary>
        /// Diagnostic counters only; they are incremented here and printed by DescribeCorpseSync.
        /// </summary>
        private long corpseClaimsBound, corpseSamplesSent, corpseRecordsSent, corpseRecordsReceived, corpseFollowersMoved,
                     corpseFollowMissing, corpseSamplesSkipped, corpseRemovalsSent, corpseRemovalsReceived,
                     corpseFollowersRemoved, corpseRemovalsResent;
        // Corpse velocity reporting and validated application diagnostics.
        private long corpseKicksReported, corpseKicksReceived, corpseKicksApplied, corpseKicksDeduped, corpseDyingSamplesApplied;

        /// <summary>
        /// InstallCrestConversationHooks refuses to patch if any of these eight reflection handles
        /// is null, so the patched methods may use them without null checks.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CrestTextBoxes;
        private static readonly System.Reflection.FieldInfo CrestOptionsVisible;
        private static readonly System.Reflection.FieldInfo CrestOptionSelected;
        private static readonly System.Reflection.FieldInfo CrestSelectedResponse;
        private static readonly System.Reflection.FieldInfo CrestCryo;
        private static readonly System.Reflection.PropertyInfo CrestCryoValue;
        private static readonly System.Reflection.FieldInfo CrestTransitionTime;
        private static readonly System.Reflection.FieldInfo CrestPreviousTransitionTime;
        /// <summary>
        /// The single active crest conversation scope; CrestConversationValid fails for any scope
        /// that is no longer this one.
        /// </summary>
        private CrestConversation crestConversation;
        /// <summary>
        /// Bumped each time a conversation options bar opens while none is displayed. Zero means a
        /// scope owns no bar, and cleanup runs only while a scope's generation is still the latest.
        /// </summary>
        private long conversationBarGeneration;
        /// <summary>
        /// Limits cleanup logging to the first eight failures; it is never reset here.
        /// </summary>
        private int crestConversationErrors;
        private bool crestConversationHooksReady;
        /// <summary>
        /// environmentRequestCounter supplies request ids; RequestCrestOffering skips zero when it
        /// wraps.
        /// </summary>
        private uint crestOfferingEpoch, environmentRequestCounter;
        private bool localDowned;

        private bool HasManualPeer;

        /// <summary>
        /// Full-size state packet with its header prewritten; callers fill records at offset 8 +
        /// 6*i before calling SendCorpseStatePacket.
        /// </summary>
        private readonly byte[] corpseStateScratch = NewCorpseStatePacket();
        /// <summary>
        /// Indexed by record count, hence the +1, so a count equal to the limit has a slot; each
        /// entry is an exact-size buffer created on first use.
        /// </summary>
        private readonly byte[][] corpseStatePacketScratch = new byte[CorpseStateSendLimit + 1][];
        /// <summary>
        /// Removal packets cached by id count; header and count byte are written once, only the ids
        /// are rewritten per send.
        /// </summary>
        private readonly byte[][] corpseRemovalPacketScratch = new byte[CorpseRemovalSendLimit + 1][];
        /// <summary>
        /// Bodies this side mirrors, keyed by the 16-bit entity id carried in state, removal and
        /// kick records.
        /// </summary>
        private readonly Dictionary<int, CorpseFollower> corpseFollowers = new Dictionary<int, CorpseFollower>();
        /// <summary>
        /// Locally owned bodies that received kick velocities are applied to.
        /// </summary>
        private readonly Dictionary<int, GameObject> corpseObjectByEntity = new Dictionary<int, GameObject>();
        /// <summary>
        /// Last position and time a state record placed each follower; TickCorpseKickReports uses
        /// them to ignore snap motion and to measure drift.
        /// </summary>
        private readonly Dictionary<int, Vector2> corpseFollowerAligned = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, float> corpseFollowerAlignedAt = new Dictionary<int, float>();
        private readonly Dictionary<int, float> corpseFollowerReportedAt = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector2> corpseFollowerLastPos = new Dictionary<int, Vector2>();
        /// <summary>
        /// Highest speed seen during a kick and the time its 0.25 s window ends.
        /// </summary>
        private readonly Dictionary<int, Vector2> corpseKickPeak = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, float> corpseKickPeakUntil = new Dictionary<int, float>();
        /// <summary>
        /// Last velocity applied per owned body, used to drop near-duplicate kick reports within
        /// 0.5 s.
        /// </summary>
        private readonly Dictionary<int, Vector2> corpseKickLastApplied = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, float> corpseKickLastAppliedAt = new Dictionary<int, float>();
        private readonly Dictionary<Guid, CrestOfferingTransaction> crestOfferings = new Dictionary<Guid, CrestOfferingTransaction>();
        /// <summary>
        /// Maps an opaque token to a passive item instance so offering frames can name the item
        /// without sending the object.
        /// </summary>
        private Dictionary<Guid, PassiveItem> crestOfferingItems = new Dictionary<Guid, PassiveItem>();

        /// <summary>
        /// Splits ids into chunks of at most CorpseRemovalSendLimit. With a limit L and 2L+1 ids it
        /// sends L, L and 1, and returns 2L+1 whatever the broadcast reports.
        /// </summary>
        private int SendCorpseRemovalIds(List<ushort> ids)
        {
            int sent = 0;
            for (int offset = 0; offset < ids.Count; )
            {
                int count = Math.Min(CorpseRemovalSendLimit, ids.Count - offset);
                byte[] packet = corpseRemovalPacketScratch[count];
                // The cached buffer for a count already holds magic, type 136, that count and the
                // revision, so only new sizes write a header.
                if (packet == null)
                {
                    packet = corpseRemovalPacketScratch[count] = new byte[8 + 2 * count];
                    ProjectileWire.WriteUInt32(packet, 0, Magic);
                    packet[4] = 136;
                    packet[6] = (byte)count;
                    packet[7] = WireRevision;
                }
                for (int i = 0; i < count; i++) ProjectileWire.WriteUInt16(packet, 8 + 2 * i, ids[offset + i]);
                BroadcastWorldPacket(packet);
                sent += count;
                offset += count;
            }
            return sent;
        }
        private readonly List<CorpseRemoval> corpseRemovalJournal = new List<CorpseRemoval>();
        /// <summary>
        /// Reads the count from byte 6 and stops at the first record the packet is too short to
        /// hold.
        /// </summary>
        private void HandleCorpseRemove(byte[] data)
        {
            int count = data[6];
            for (int i = 0; i < count; i++)
            {
                int off = 8 + 2 * i;
                if (off + 2 > data.Length) break;
                int id = BitConverter.ToUInt16(data, off);
                corpseRemovalsReceived++;
                CorpseFollower f;
                if (corpseFollowers.TryGetValue(id, out f))
                {
                    GameObject b = f.body;
                    // The entry is dropped even when its body is already gone, so a later state
                    // record for this id counts as missing.
                    corpseFollowers.Remove(id);
                    if (b != null)
                    {
                        // Removes the body from the global corpse list, then despawns it through
                        // the pool; a false Despawn result or an exception falls back to Destroy.
                        try { StaticReferenceManager.AllCorpses.Remove(b); if (!SpawnManager.Despawn(b)) UnityEngine.Object.Destroy(b); corpseFollowersRemoved++; }
                        catch (Exception) { UnityEngine.Object.Destroy(b); }
                    }
                }
            }
        }
        /// <summary>
        /// Each record is six bytes: id, x and y, each 16 bits. The count byte is left for
        /// SendCorpseStatePacket.
        /// </summary>
        private static byte[] NewCorpseStatePacket()
        {
            var packet = new byte[8 + CorpseStateSendLimit * 6];
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 135;
            packet[7] = WireRevision;
            return packet;
        }
        private readonly List<int> corpseKickScratch = new List<int>();
        /// <summary>
        /// A full batch goes out as the scratch buffer itself. A shorter batch copies just its
        /// prefix into an exact-size buffer, so receivers never see stale trailing records; count 3
        /// sends 8 + 18 = 26 bytes.
        /// </summary>
        private void SendCorpseStatePacket(int count)
        {
            var packet = corpseStateScratch;
            packet[6] = (byte)count;
            if (count != CorpseStateSendLimit)
            {
                var partial = corpseStatePacketScratch[count];
                if (partial == null) partial = corpseStatePacketScratch[count] = new byte[8 + count * 6];
                Buffer.BlockCopy(packet, 0, partial, 0, partial.Length);
                packet = partial;
            }
            // Records are counted only when the broadcast reports success.
            if (BroadcastWorldPacket(packet)) corpseRecordsSent += count;
        }
        /// <summary>
        /// Scales by 100 for 0.01 resolution; the clamp keeps results within short range, so 400 or
        /// more saturates at 32000.
        /// </summary>
        private static short QuantiseCorpseDirection(float value)
        {
            int q = Mathf.RoundToInt(value * 100f);
            return (short)Mathf.Clamp(q, -32000, 32000);
        }
        /// <summary>
        /// Scales by 10 for 0.1-unit resolution, matching the /10 in HandleCorpseState. 12.34
        /// becomes 123 and decodes as 12.3; anything beyond ±3200 units clamps.
        /// </summary>
        private static short QuantiseCorpsePosition(float value)
        {
            int q = Mathf.RoundToInt(value * 10f);
            return (short)Mathf.Clamp(q, -32000, 32000);
        }
        private void HandleCorpseState(byte[] data)
        {
            int count = data[6];
            for (int i = 0; i < count; i++)
            {
                int off = 8 + i * 6;
                if (off + 6 > data.Length) break;
                int id = BitConverter.ToUInt16(data, off);
                float x = BitConverter.ToInt16(data, off + 2) / 10f;
                float y = BitConverter.ToInt16(data, off + 4) / 10f;
                corpseRecordsReceived++;
                CorpseFollower f;
                // With no live follower, the position goes to a still-dying body for the same id
                // if one exists. Otherwise the record is only counted as missing.
                if (!corpseFollowers.TryGetValue(id, out f) || f.body == null)
                {
                    var dying = EnemyVfxDyingBodyFor((ushort)id);
                    if (dying != null && dying.transform != null)
                    {
                        try
                        {
                            dying.transform.position = new Vector3(x, y, dying.transform.position.z);
                            corpseDyingSamplesApplied++;
                        }
                        catch (Exception) { }
                    }
                    else corpseFollowMissing++;
                    continue;
                }
                try
                {
                    var b = f.body;
                    var np = new Vector3(x, y, b.transform.position.z);
                    // Moves the body only when it is more than 0.001 units away (squared 1e-6), so
                    // identical samples leave the transform untouched.
                    if ((b.transform.position - np).sqrMagnitude > 0.000001f) { b.transform.position = np; corpseFollowersMoved++; }
                    var d = f.debris;
                    if (d != null)
                    {
                        var u = d.UnadjustedDebrisPosition;
                        // Keeps the debris' unadjusted height and offsets y by it. It clears
                        // velocity and reinitialises the rigidbody so local physics does not carry
                        // the body off the received spot.
                        d.m_currentPosition = new Vector3(x, y - u.z, u.z);
                        d.ClearVelocity();
                        if (d.specRigidbody != null) d.specRigidbody.Reinitialize();
                    }
                }
                catch (Exception) { }
                // Alignment is recorded even if applying it threw; it starts the 0.35 s quiet
                // window in TickCorpseKickReports.
                corpseFollowerAligned[id] = new Vector2(x, y);
                corpseFollowerAlignedAt[id] = Time.unscaledTime;
            }
        }
        /// <summary>
        /// Runs per frame for followers only, and only with a peer to report to. It turns local
        /// movement of mirrored bodies into velocity reports, then prunes followers whose bodies
        /// are gone.
        /// </summary>
        private void TickCorpseKickReports(float dt)
        {
            if (corpseFollowers.Count == 0 || !HasManualPeer) return;
            float now = Time.unscaledTime;
            // 0.0001 is used here only as a floor on dt, so a zero-length frame cannot
            // divide by zero below.
            float safeDt = Mathf.Max(dt, 0.0001f);
            corpseKickScratch.Clear();
            foreach (var kv in corpseFollowers)
            {
                // Null bodies are gathered and removed after the loop, because the dictionary
                // cannot change while it is enumerated.
                if (kv.Value.body == null) { corpseKickScratch.Add(kv.Key); continue; }
                Vector2 pos = kv.Value.body.transform.position;
                Vector2 old;
                bool hasOld = corpseFollowerLastPos.TryGetValue(kv.Key, out old);
                corpseFollowerLastPos[kv.Key] = pos;
                float alignedAt;
                if (!hasOld || !corpseFollowerAlignedAt.TryGetValue(kv.Key, out alignedAt)) continue;
                // Motion within 0.35 s of a received position is treated as the snap itself, not a
                // kick.
                bool wellAfterSnap = now - alignedAt >= 0.35f;
                Vector2 liveVelocity = (pos - old) / safeDt;
                // At 1.5 units/s or more, the highest velocity is held for a 0.25 s window. For
                // example, 0.05 units in a 0.016 s frame is 3.125 units/s and opens a window. A
                // lower speed inside an open window is ignored.
                if (wellAfterSnap && liveVelocity.magnitude >= 1.5f)
                {
                    Vector2 seenVelocity;
                    float peakEndsAt;
                    corpseKickPeak.TryGetValue(kv.Key, out seenVelocity);
                    corpseKickPeakUntil.TryGetValue(kv.Key, out peakEndsAt);
                    if (now >= peakEndsAt || liveVelocity.sqrMagnitude > seenVelocity.sqrMagnitude)
                    {
                        corpseKickPeak[kv.Key] = liveVelocity;
                        corpseKickPeakUntil[kv.Key] = now + 0.25f;
                    }
                    continue;
                }
                Vector2 peak;
                float peakUntil;
                corpseKickPeak.TryGetValue(kv.Key, out peak);
                corpseKickPeakUntil.TryGetValue(kv.Key, out peakUntil);
                // The peak is sent on the first slower frame after its window ends. While speed
                // stays high, an expired window is simply replaced, so nothing is sent until the
                // body slows.
                if (peak.sqrMagnitude > 0f && now >= peakUntil)
                {
                    corpseKickPeak.Remove(kv.Key);
                    corpseKickPeakUntil.Remove(kv.Key);
                    corpseFollowerReportedAt[kv.Key] = now;
                    if (SendCorpseKick(kv.Key, peak)) corpseKicksReported++;
                    continue;
                }
                if (!wellAfterSnap) continue;
                // Fallback: if a low-speed contact leaves the reported body away from its last aligned
                // position, a rate-limited displacement report closes the position gap.
                Vector2 aligned;
                if (!corpseFollowerAligned.TryGetValue(kv.Key, out aligned)) continue;
                Vector2 displaced = pos - aligned;
                // Fallback needs at least 0.35 units of drift (0.1225 squared) and 0.5 s since the
                // last report. Its velocity is drift over time since alignment, floored at 0.05 s;
                // 0.5 units after 1 s reports 0.5 units/s.
                if (displaced.sqrMagnitude < 0.122499995f) continue;
                float lastReport;
                if (corpseFollowerReportedAt.TryGetValue(kv.Key, out lastReport) && now - lastReport < 0.5f) continue;
                corpseFollowerReportedAt[kv.Key] = now;
                if (SendCorpseKick(kv.Key, displaced * (1f / Mathf.Max(0.05f, now - alignedAt))))
                    corpseKicksReported++;
            }
            // Clears every per-follower table for pruned ids.
            for (int i = 0; i < corpseKickScratch.Count; i++)
            {
                int id = corpseKickScratch[i];
                corpseFollowers.Remove(id);
                corpseFollowerAligned.Remove(id);
                corpseFollowerAlignedAt.Remove(id);
                corpseFollowerReportedAt.Remove(id);
                corpseFollowerLastPos.Remove(id);
                corpseKickPeak.Remove(id);
                corpseKickPeakUntil.Remove(id);
            }
        }
        private readonly byte[] corpseKickPacketScratch = new byte[8 + 6];
        /// <summary>
        /// Drops velocities under 0.05 and scales anything above 60 down to 60 before quantising.
        /// It is sent only to manualPeer, with this side's slot in byte 5 and a record count of 1.
        /// </summary>
        private bool SendCorpseKick(int entityId, Vector2 velocity)
        {
            float mag = velocity.magnitude;
            if (mag < 0.05f) return false;
            if (mag > 60f) velocity *= 60f / mag;
            var packet = corpseKickPacketScratch;
            try
            {
                ProjectileWire.WriteUInt32(packet, 0, Magic);
                packet[4] = 137;
                packet[5] = mySlot;
                packet[6] = 1;
                packet[7] = WireRevision;
                ProjectileWire.WriteUInt16(packet, 8, (ushort)entityId);
                ProjectileWire.WriteUInt16(packet, 10, (ushort)QuantiseCorpseVelocity(velocity.x));
                ProjectileWire.WriteUInt16(packet, 12, (ushort)QuantiseCorpseVelocity(velocity.y));
                // A null result from WrapWorldPacket means nothing was sent, and the caller does
                // not count the report.
                var world = WrapWorldPacket(packet, false);
                if (world != null)
                {
                    SendTo(world, manualPeer);
                    return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Decodes velocity at 0.1 resolution, matching QuantiseCorpseVelocity. Like the sender, it
        /// discards magnitudes under 0.05 (squared 0.0025) and caps at 60.
        /// </summary>
        private void HandleCorpseKick(byte[] data)
        {
            int count = data[6];
            for (int i = 0; i < count; i++)
            {
                int off = 8 + i * 6;
                if (off + 6 > data.Length) break;
                int id = BitConverter.ToUInt16(data, off);
                Vector2 v = new Vector2(BitConverter.ToInt16(data, off + 2) / 10f,
                                         BitConverter.ToInt16(data, off + 4) / 10f);
                corpseKicksReceived++;
                if (!IsFinite(v.x) || !IsFinite(v.y) || v.sqrMagnitude < 0.0025f) continue;
                float mag = v.magnitude;
                if (mag > 60f) v *= 60f / mag;
                GameObject obj;
                // Kicks apply only to bodies this side owns, not to followers.
                if (!corpseObjectByEntity.TryGetValue(id, out obj) || obj == null) continue;
                Vector2 prevKick;
                float prevKickAt;
                // A report within 0.5 s of the last applied kick and within 0.5 units/s of it
                // (0.25 squared) is counted as a duplicate and skipped.
                if (corpseKickLastApplied.TryGetValue(id, out prevKick) &&
                    corpseKickLastAppliedAt.TryGetValue(id, out prevKickAt) &&
                    Time.unscaledTime - prevKickAt < 0.5f &&
                    (prevKick - v).sqrMagnitude < 0.25f)
                { corpseKicksDeduped++; continue; }
                DebrisObject d = obj.GetComponent<DebrisObject>();
                if (d == null) continue;
                // Last-applied state is recorded only after ApplyVelocity succeeds, so a failed
                // attempt does not suppress a retry.
                try { d.ApplyVelocity(v); corpseKickLastApplied[id] = v; corpseKickLastAppliedAt[id] = Time.unscaledTime; corpseKicksApplied++; }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Same ×10 scale as positions; the 60 cap at the sender keeps values at or below 600, well
        /// inside the clamp.
        /// </summary>
        private static short QuantiseCorpseVelocity(float value)
        {
            int q = Mathf.RoundToInt(value * 10f);
            return (short)Mathf.Clamp(q, -32000, 32000);
        }
        /// <summary>
        /// Builds a one-line counter summary; rmOpen is the current size of the removal journal.
        /// </summary>
        private string DescribeCorpseSync()
        {
            return "corpse[claims=" + corpseClaimsBound + ":samples=" + corpseSamplesSent +
                   ":sent=" + corpseRecordsSent + ":got=" + corpseRecordsReceived +
                   ":moved=" + corpseFollowersMoved + ":missing=" + corpseFollowMissing +
                   ":still=" + corpseSamplesSkipped + ":rmSent=" + corpseRemovalsSent +
                   ":rmGot=" + corpseRemovalsReceived + ":rmDone=" + corpseFollowersRemoved +
                   ":rmResent=" + corpseRemovalsResent + ":rmOpen=" + corpseRemovalJournal.Count +
                   ":kickSent=" + corpseKicksReported + ":kickGot=" + corpseKicksReceived +
                   ":kickDone=" + corpseKicksApplied + ":kickDup=" + corpseKicksDeduped + "]";
        }

        /// <summary>
        /// Resolves all targets and checks every reflection handle before patching anything,
        /// throwing MissingMemberException if one is missing or the cryo property is not a readable
        /// bool. crestConversationHooksReady is set only after all four patches succeed.
        /// </summary>
        private void InstallCrestConversationHooks(Harmony harmony)
        {
            var crestTalk = AccessTools.Method(typeof(CrestDoorController), "HandleShrineConversation");
            var crestOptions = AccessTools.Method(typeof(GameUIRoot), "DisplayPlayerConversationOptions", new Type[] { typeof(PlayerController), typeof(string[]) });
            var crestChoose = AccessTools.Method(typeof(GameUIRoot), "HandlePlayerConversationResponse");
            var crestTransition = AccessTools.Method(typeof(CrestDoorController), "HandleGoToCathedral", new Type[] { typeof(SpeculativeRigidbody), typeof(SpeculativeRigidbody), typeof(CollisionData) });
            if (crestTalk == null || crestOptions == null || crestChoose == null || CrestTextBoxes == null ||
                CrestOptionsVisible == null || CrestOptionSelected == null || CrestSelectedResponse == null || CrestIsOpen == null ||
                CrestCryo == null || CrestOpen == null || crestTransition == null || CrestTransitionTime == null ||
                CrestPreviousTransitionTime == null || CrestCryoValue == null || CrestCryoValue.PropertyType != typeof(bool) || !CrestCryoValue.CanRead)
                throw new MissingMemberException("Crest conversation ownership hooks");
            harmony.Patch(crestTransition, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CrestTransitionPrefix)));
            harmony.Patch(crestOptions, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CrestOptionsOpeningPrefix)));
            harmony.Patch(crestChoose, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CrestOptionsRoutinePostfix)));
            harmony.Patch(crestTalk, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(CrestConversationPrefix)));
            crestConversationHooksReady = true;
        }
        /// <summary>
        /// Hosts and sessionless play run the original. On a client it runs only when the cryo
        /// object's bool property is true. Otherwise both transition timers are zeroed and the
        /// original is skipped, including after an exception.
        /// </summary>
        public static bool CrestTransitionPrefix(CrestDoorController __instance, SpeculativeRigidbody __0)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) return true;
            try
            {
                var cryo = __instance != null ? CrestCryo.GetValue(__instance) : null;
                if (cryo != null && (bool)CrestCryoValue.GetValue(cryo, null)) return true;
                if (__instance != null)
                {
                    CrestTransitionTime.SetValue(__instance, 0f);
                    CrestPreviousTransitionTime.SetValue(__instance, 0f);
                }
            }
            catch (Exception error) { plugin.ReportNpcInteractionError(error); }
            return false;
        }
        /// <summary>
        /// While a session runs, the shrine conversation coroutine is replaced with
        /// RunCrestConversation for host and client alike.
        /// </summary>
        public static bool CrestConversationPrefix(CrestDoorController __instance, PlayerController interactor, ref IEnumerator __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.crestConversationHooksReady) return true;
            __result = plugin.RunCrestConversation(__instance, interactor);
            return false;
        }
        /// <summary>
        /// Opens a new generation only when no bar is already displayed. The active crest scope
        /// takes it only if it is opening options on this UI, and the other observers get the same
        /// number.
        /// </summary>
        public static void CrestOptionsOpeningPrefix(GameUIRoot __instance)
        {
            var plugin = Instance;
            if (plugin == null || __instance.DisplayingConversationBar) return;
            long generation = plugin.conversationBarGeneration = plugin.conversationBarGeneration + 1;
            var active = plugin.crestConversation;
            if (active != null && active.openingOptions && active.ui == __instance) active.barGeneration = generation;
            plugin.ObserveNpcResponseBarOpening(__instance, generation);
            plugin.ObserveNpcCoopBarOpening(__instance, generation);
        }
        /// <summary>
        /// Wraps the options routine only if no other bar opened after this scope's. The possibly
        /// wrapped routine then passes through the other observers, so the crest wrapper sits
        /// innermost.
        /// </summary>
        public static void CrestOptionsRoutinePostfix(GameUIRoot __instance, ref IEnumerator __result)
        {
            var plugin = Instance;
            var active = plugin != null ? plugin.crestConversation : null;
            if (active != null && active.openingOptions && active.ui == __instance && active.barGeneration == plugin.conversationBarGeneration)
            {
                __result = new CrestOptionsEnumerator(plugin, active, __result);
                active.optionsRoutine = __result;
            }
            if (plugin != null)
            {
                var inner = __result;
                plugin.ObserveNpcResponseRoutine(__instance, ref inner);
                plugin.ObserveNpcCoopBarRoutine(__instance, ref inner);
                __result = inner;
            }
        }
        private bool CrestConversationValid(CrestConversation scope)
        {
            // Any change of session, epoch, floor (the client's floor or the host counter),
            // dungeon, door, player, UI instance, downed state, settlement or recovery block ends
            // the scope.
            if (scope.closed || crestConversation != scope || !sessionStarted || scope.epoch != sessionEpoch || scope.floor != (IsClient ? myFloor : hostFloorCounter) ||
                !GameManager.HasInstance || scope.dungeon == null || scope.door == null || !scope.door.isActiveAndEnabled ||
                scope.player == null || scope.talkPoint == null || scope.ui == null || !GameUIRoot.HasInstance || GameUIRoot.Instance != scope.ui ||
                localDowned || settlementPending || settlementFinalized || ClientRecoveryBlocked || CheckpointLocalBlocked) return false;
            var manager = GameManager.Instance;
            return manager.Dungeon == scope.dungeon && !manager.IsLoadingLevel &&
                manager.PrimaryPlayer == scope.player && scope.player.healthHaver != null &&
                !scope.player.healthHaver.IsDead && !scope.player.IsGhost;
        }
        /// <summary>
        /// Reads the static text box dictionary by reflection; it returns null when the talk point
        /// has no box.
        /// </summary>
        private static object CrestTextBoxAt(Transform point)
        {
            var dictionary = CrestTextBoxes.GetValue(null) as System.Collections.IDictionary;
            if (dictionary == null || !dictionary.Contains(point)) return null;
            return dictionary[point];
        }
        /// <summary>
        /// Holds only if the first passive with this pickup id is this exact instance and the
        /// primary player still has a crest.
        /// </summary>
        private static bool CrestConversationOfferingCurrent(PlayerController player, CathedralCrestItem item)
        {
            return player != null && item != null && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer == player &&
                player.healthHaver != null && player.healthHaver.HasCrest && player.passiveItems != null &&
                ReferenceEquals(player.passiveItems.Find(candidate => candidate != null && candidate.PickupObjectId == item.PickupObjectId), item);
        }
        /// <summary>
        /// Swallows any failure so one cleanup step cannot stop the rest.
        /// </summary>
        private void CrestCleanup(Action action)
        {
            try { action(); }
            catch (Exception error)
            {
                if (crestConversationErrors++ < 8)
                {
                    try { LogBoth("CREST conversation cleanup failed: " + error); } catch { }
                }
            }
        }
        /// <summary>
        /// The closed flag makes repeat calls no-ops. The text box is cleared only if the talk
        /// point still shows this scope's box, so a newer box survives.
        /// </summary>
        private void CloseCrestConversation(CrestConversation scope)
        {
            if (scope == null || scope.closed) return;
            scope.closed = true;
            if (crestConversation == scope) crestConversation = null;
            if (scope.inputHeld) CrestCleanup(() => { if (scope.player != null) scope.player.ClearInputOverride(scope.inputKey); });
            CrestCleanup(() =>
            {
                if (scope.talkPoint != null && scope.textBox != null && ReferenceEquals(CrestTextBoxAt(scope.talkPoint), scope.textBox))
                    TextBoxManager.ClearTextBox(scope.talkPoint);
            });
            CloseOwnedConversationBar(scope.ui, scope.barGeneration, scope.optionsRoutine);
        }
        /// <summary>
        /// Does nothing unless this generation is still current. Each step rechecks it, so if a
        /// step opens a new bar, the remaining steps leave that bar alone.
        /// </summary>
        private void CloseOwnedConversationBar(GameUIRoot ui, long generation, IEnumerator routine)
        {
            if (ui == null || generation == 0 || generation != conversationBarGeneration) return;
            if (routine != null) CrestBarCleanup(ui, generation, () => ui.CoreUI.OnDisplayConversationOptions(routine));
            CrestBarCleanup(ui, generation, () => ui.CoreUI.OnDisplayConversation(false));
            CrestBarCleanup(ui, generation, () => ui.CoreUI.ClearQuestTrackers(false));
            CrestBarCleanup(ui, generation, () => ui.CoreUI.ClearLoreTrackers(false));
            if (ui.itemControllers != null)
                foreach (GameUIItemController item in ui.itemControllers)
                {
                    CrestBarCleanup(ui, generation, () => item.OnDisplayConversation(false));
                    CrestBarCleanup(ui, generation, () => item.OnDisplayTextPrompt(false));
                }
            if (ui.ammoControllers != null)
                foreach (GameUIAmmoController ammo in ui.ammoControllers)
                {
                    CrestBarCleanup(ui, generation, () => ammo.OnDisplayConversation(false));
                    CrestBarCleanup(ui, generation, () => ammo.OnDisplayTextPrompt(false));
                }
            CrestBarCleanup(ui, generation, () => ui.CoreUI.RefreshItemHighlights());
            CrestBarCleanup(ui, generation, () => ui.CoreUI.OnMajorUIShown());
        }
        private void CrestBarCleanup(GameUIRoot ui, long generation, Action action)
        {
            CrestCleanup(() => { if (ui != null && generation == conversationBarGeneration) action(); });
        }
        /// <summary>
        /// Closes the scope when it becomes invalid or another bar has opened since its own; a
        /// barGeneration of 0 means no bar yet and skips the second test.
        /// </summary>
        private void TickCrestConversation()
        {
            var active = crestConversation;
            if (active != null && (!CrestConversationValid(active) || (active.barGeneration != 0 && active.barGeneration != conversationBarGeneration)))
                CloseCrestConversation(active);
        }
        /// <summary>
        /// Looks up by reference identity and issues a new Guid the first time an item is seen;
        /// tokens are not removed here, so an item keeps its token.
        /// </summary>
        private Guid CrestItemToken(PassiveItem item)
        {
            foreach (var pair in crestOfferingItems) if (object.ReferenceEquals(pair.Value, item)) return pair.Key;
            var token = Guid.NewGuid();
            crestOfferingItems.Add(token, item);
            return token;
        }
        /// <summary>
        /// Returns Guid.Empty when the primary player holds no current crest item.
        /// </summary>
        private Guid CurrentCrestToken()
        {
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            var item = player == null || player.passiveItems == null ? null : player.passiveItems.Find(value => value is CathedralCrestItem) as CathedralCrestItem;
            if (!CrestConversationOfferingCurrent(player, item)) return Guid.Empty;
            return CrestItemToken(item);
        }
        /// <summary>
        /// Clients need a ready transport and a peer. The request id skips zero on wrap, so
        /// uint.MaxValue + 1 yields 1.
        /// </summary>
        private bool RequestCrestOffering(CrestDoorBinding binding, PlayerController player, CathedralCrestItem item)
        {
            if (!recoveryRuntimeEnabled || currentFloorDescriptor == null) return false;
            if (IsClient && (!TransportReady || !HasManualPeer)) return false;
            uint request = environmentRequestCounter = unchecked(environmentRequestCounter + 1);
            if (request == 0) request = environmentRequestCounter = unchecked(environmentRequestCounter + 1);
            var door = binding.door.transform.position;
            var frame = new CrestOfferingFrame
            {
                command = CrestOfferingCommand.Request,
                operation = Guid.NewGuid(),
                requester = participantId,
                token = CrestItemToken(item),
                epoch = sessionEpoch,
                floor = IsClient ? myFloor : hostFloorCounter,
                door = EnvironmentId(RoomEnvironmentObjectKind.CathedralCrest, binding.door),
                request = request,
                slot = IsClient ? mySlot : (byte)0u,
                x = door.x,
                y = door.y
            };
            // The transaction expires after 5 s and is pending only on clients. It and the binding
            // are registered before sending, so a reply can find them.
            var pending = new CrestOfferingTransaction { frame = frame, binding = binding, pendingRequest = IsClient, expiresAt = Time.unscaledTime + 5f };
            crestOfferingEpoch = sessionEpoch;
            crestOfferings.Add(frame.operation, pending);
            binding.requestPending = true; binding.requestOperation = frame.operation;
            if (IsClient)
            {
                // The client persists its contribution state before sending and rejects the
                // offering if that fails. A host starts it at once, and either path may cancel it.
                if (!PersistNpcContributionState()) { RejectCrestOffering(pending); return false; }
                SendRunPacket(CrestOfferingWire.Build(frame), manualPeer);
            }
            else BeginCrestOffering(pending, 0);
            return !pending.cancelled;
        }
        /// <summary>
        /// Incoming offering packets are queued with recovery traffic instead of being handled
        /// immediately.
        /// </summary>
        private void HandleCrestOfferingPacket(byte[] packet, PeerHandle source)
        {
            QueueRecoveryReceive(packet, source);
        }
    }
}
