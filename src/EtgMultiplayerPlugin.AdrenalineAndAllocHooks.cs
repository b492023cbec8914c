/*
 * Three separate jobs share this partial class. The first handles the end of an active shield
 * item: a local shield end queues a pending request, and the result packet retires it. The second
 * keeps the dodge-roll game-speed challenge in step across the network. The local roll prefix
 * counts rolls per room, and clients send cumulative attempt counts that the host applies as
 * deltas. The host then broadcasts a sequenced snapshot, and every peer, host included, applies
 * that snapshot through one shared time-scale source. The third measures allocations per frame.
 * Probes taken at frame begin (A), session (B), tail (C), late update, camera render and frame end
 * (D) are summed into windows that are logged on a timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net.Sockets;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looks up the handler at most once, whether or not the lookup succeeds. The resolved flag
        /// is set before the lookup, so a missing method or a reflection exception leaves null
        /// cached, and later calls return that null without trying again.
        /// </summary>
        private static MethodInfo LifeOrbDealtHandler()
        {
            if (lifeOrbDealtHandlerResolved)
                return lifeOrbDealtHandler;
            lifeOrbDealtHandlerResolved = true;
            try
            {
                lifeOrbDealtHandler = AccessTools.Method(
                    typeof(LifeOrbGunModifier),
                    "HandlePlayerDealtDamage",
                    new Type[] { typeof(PlayerController), typeof(float), typeof(bool), typeof(HealthHaver) },
                    null);
            }
            catch (Exception)
            {
                lifeOrbDealtHandler = null;
            }
            return lifeOrbDealtHandler;
        }

        /// <summary>
        /// Acts only for shields recorded in activeItemLocalShields, and drops the entry first so a
        /// second end call for the same item does nothing. The request keeps the shield's ordinal
        /// and carries profile 5 with flag 64, the same pair the request and result handlers test
        /// for. It stays in activeItemPending until a matching result removes it; the deadline is
        /// six unscaled seconds from now.
        /// </summary>
        public static void ActiveItemShieldEndPostfix(ActiveShieldItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            uint ordinal;
            if (plugin == null ||
                !plugin.activeItemLocalShields.TryGetValue(__instance, out ordinal))
                return;
            plugin.activeItemLocalShields.Remove(__instance);
            PendingActiveItemRequest request = new PendingActiveItemRequest();
            request.itemId = __instance.PickupObjectId;
            request.ordinal = ordinal;
            request.profile = 5;
            request.flags = 64;
            request.deadline = Time.unscaledTime + 6f;
            plugin.activeItemPending.Add(request);
            plugin.SendActiveItemRequest(request);
        }

        /// <summary>
        /// Keeps one window per slot, and a higher ordinal always wins. For example, with ordinal 3
        /// stored, ordinal 4 replaces it and ordinal 2 is ignored. Only the same ordinal with an
        /// until of zero takes the end branch.
        /// </summary>
        private void ApplyActiveItemShieldWindow(
            int slot,
            uint ordinal,
            float until)
        {
            ActiveItemShieldWindow current;
            if (!activeItemShieldUntil.TryGetValue(slot, out current) ||
                ordinal > current.ordinal)
            {
                activeItemShieldUntil[slot] = new ActiveItemShieldWindow
                {
                    ordinal = ordinal,
                    until = until
                };
            }
            else if (ordinal == current.ordinal && until == 0f)
            {
                current.until = 0f;
            }
        }

        /// <summary>
        /// Returns false when the packet is not a shield end, so the caller can try other handlers.
        /// True means the packet was consumed, including when it was rejected as invalid and
        /// counted in activeItemUseInvalid.
        /// </summary>
        private bool HandleActiveItemShieldEndRequest(
            int slot,
            PeerHandle source,
            PlayerItem item,
            uint ordinal,
            byte profile,
            byte flags,
            Vector2 point)
        {
            if (profile != 5 ||
                flags != 64)
                return false;
            if (!IsManagedActiveProfile(item, profile))
            {
                activeItemUseInvalid++;
                return true;
            }
            // Closes the slot's shield window before replying, so the host's own state ends even
            // when no reply packet can be built.
            ApplyActiveItemShieldWindow(slot, ordinal, 0f);
            byte[] result = BuildActiveItemUsedPacket(
                slot,
                item.PickupObjectId,
                ordinal,
                profile,
                point,
                1,
                0);
            if (result == null)
                return true;
            // Byte 26 of the used packet is set to the end flag so that
            // HandleActiveItemShieldEndResult can tell this reply apart from an ordinary use
            // result. The reply goes only to the requesting peer.
            result[26] = 64;
            SendWorldPacket(result, source);
            return true;
        }

        private bool HandleActiveItemShieldEndResult(
            byte[] packet,
            int itemId,
            uint ordinal,
            byte profile)
        {
            // A false return here means this is not a shield-end result and passes it on. Anything
            // past this test counts as handled.
            if (profile != 5 ||
                packet[26] != 64)
                return false;
            // On the host, for another slot, or when byte 5 is not 1, the packet is still consumed
            // but left unapplied.
            if (!IsClient ||
                packet[25] != mySlot ||
                packet[5] != 1)
                return true;
            // Walks backwards so that RemoveAt does not shift entries that have not been checked
            // yet. Every pending entry matching item, ordinal, profile and the end flag is
            // removed, not just the first.
            for (int i = activeItemPending.Count - 1; i >= 0; i--)
            {
                PendingActiveItemRequest pending = activeItemPending[i];
                if (pending.itemId == itemId &&
                    pending.ordinal == ordinal &&
                    pending.profile == profile &&
                    pending.flags == 64)
                    activeItemPending.RemoveAt(i);
            }
            return true;
        }

        /// <summary>
        /// The roll prefix takes over the modifier's own speed-up. The destroy transpiler sends the
        /// modifier's multiplier clear through NetworkAdrenalineClearOriginalSource so it can be
        /// skipped while a session runs.
        /// </summary>
        private void InstallNetworkAdrenalineHooks(Harmony harmony)
        {
            Type container = typeof(EtgMultiplayerPlugin);
            harmony.Patch(
                AccessTools.Method(typeof(DodgeRollGameSpeedChallengeModifier), "OnDodgeRoll"),
                prefix: new HarmonyMethod(
                    container,
                    nameof(NetworkAdrenalineRollPrefix)));
            harmony.Patch(
                AccessTools.Method(typeof(DodgeRollGameSpeedChallengeModifier), "OnDestroy"),
                transpiler: new HarmonyMethod(
                    container,
                    nameof(NetworkAdrenalineDestroyTranspiler)));
        }

        /// <summary>
        /// Returns null when no dodge-roll speed modifier is among the group's active challenges;
        /// the first one found is used. State is keyed by the room's base-position key. It is
        /// rebuilt when the group's generation changes or a different modifier instance is active,
        /// which drops the old state's accumulated counters. Boss rooms take the modifier's boss
        /// gain and cap.
        /// </summary>
        private AdrenalineRoomState AdrenalineRoomFor(ChallengeRoomGroup group)
        {
            DodgeRollGameSpeedChallengeModifier modifier = null;
            foreach (ChallengeModifier active in group.Manager.ActiveChallenges)
            {
                modifier = active as DodgeRollGameSpeedChallengeModifier;
                if (modifier != null)
                    break;
            }
            if (modifier == null)
                return null;
            int key = NetworkRoomKey(group.Room.area.basePosition);
            AdrenalineRoomState state;
            if (!adrenalineRooms.TryGetValue(key, out state) ||
                state.Generation != group.Generation ||
                !ReferenceEquals(state.Modifier, modifier))
            {
                bool boss = group.Room.area.PrototypeRoomCategory
                    == PrototypeDungeonRoom.RoomCategory.BOSS;
                state = new AdrenalineRoomState
                {
                    Generation = group.Generation,
                    Modifier = modifier,
                    Gain = boss ? modifier.BossSpeedGain : modifier.SpeedGain,
                    Cap = boss ? modifier.BossSpeedMax : modifier.SpeedMax
                };
                adrenalineRooms[key] = state;
                // Marks the room set as changed so the next host tick broadcasts a snapshot even
                // before the timer runs out.
                adrenalineRoomsChanged = true;
            }
            return state;
        }

        /// <summary>
        /// Outside a session the original roll handler runs unchanged. Inside a session this prefix
        /// always returns false, so the modifier never applies a speed change by itself. Rolls made
        /// outside the group's room, or while the group is not locally active, are dropped.
        /// </summary>
        public static bool NetworkAdrenalineRollPrefix(
            DodgeRollGameSpeedChallengeModifier __instance,
            PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
                return true;
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            if (group == null || !group.LocalActive ||
                __0.CurrentRoom != group.Room)
                return false;
            int key = NetworkRoomKey(group.Room.area.basePosition);
            AdrenalineAttempt attempt;
            // Attempts are kept per room key and restart when the group's generation changes.
            // Sequence is a running count of local rolls, not a per-roll id.
            if (!plugin.localAdrenalineAttempts.TryGetValue(key, out attempt) ||
                attempt.Generation != group.Generation)
                attempt = new AdrenalineAttempt
                {
                    RoomKey = key,
                    Generation = group.Generation
                };
            attempt.Sequence++;
            plugin.localAdrenalineAttempts[key] = attempt;
            // The client sends its cumulative count. If a packet is lost, the next one still
            // carries the full total, and the host applies only the difference.
            if (plugin.IsClient)
                plugin.SendWorldPacket(
                    AdrenalineWire.BuildAttempt(WireRevision, plugin.mySlot, attempt),
                    plugin.manualPeer);
            else
            {
                AdrenalineRoomState state = plugin.AdrenalineRoomFor(group);
                // The host applies only the rolls not yet counted. For example, Sequence 3 against
                // LocalAttempts 1 advances the room by 2.
                uint count = attempt.Sequence - state.LocalAttempts;
                state.LocalAttempts = attempt.Sequence;
                plugin.AdvanceAdrenaline(state, count);
            }
            return false;
        }

        /// <summary>
        /// Gain is in percent per roll. For example, a multiplier of 1.0 with Gain 5 and count 2
        /// becomes 1.0 + 5 × 0.01 × 2 = 1.10, clamped to the range 1 to Cap. Every advance
        /// broadcasts a snapshot at once rather than waiting for the tick.
        /// </summary>
        private void AdvanceAdrenaline(
            AdrenalineRoomState state,
            uint count)
        {
            state.Multiplier = Mathf.Clamp(
                state.Multiplier + state.Gain * .01f * count,
                1f,
                state.Cap);
            BroadcastAdrenalineSnapshot();
        }

        /// <summary>
        /// Host side. Byte 6 equal to 0 marks an attempt packet. The attempt is applied only if the
        /// sender's slot has a remote player, the room group exists with the same generation, and
        /// that player is resolved to be in the group's room.
        /// </summary>
        private void HandleClientAdrenalinePacket(
            byte[] packet,
            PeerHandle source)
        {
            if (packet[6] != 0)
                return;
            AdrenalineAttempt attempt = AdrenalineWire.ReadAttempt(packet);
            Peer peer = peers[source];
            Peer remote;
            ChallengeRoomGroup group;
            if (!remotePlayers.TryGetValue(peer.assignedSlot, out remote) ||
                !challengeRoomGroups.TryGetValue(attempt.RoomKey, out group) ||
                group.Generation != attempt.Generation ||
                ResolveRemoteRoom(remote) != group.Room)
                return;
            AdrenalineRoomState state = AdrenalineRoomFor(group);
            if (state == null)
                return;
            uint previous;
            // A missing entry leaves previous at 0. Counts are tracked per peer origin binding, so
            // resent or reordered packets with the same or a lower sequence are ignored. For
            // example, stored 4 and incoming 7 advance the room by 3 and store 7.
            state.RemoteAttempts.TryGetValue(peer.originBinding, out previous);
            if (attempt.Sequence <= previous)
                return;
            state.RemoteAttempts[peer.originBinding] = attempt.Sequence;
            AdvanceAdrenaline(state, attempt.Sequence - previous);
        }

        /// <summary>
        /// Byte 6 equal to 1 marks a snapshot. Snapshots whose sequence is not above the last one
        /// applied are discarded, so an older snapshot arriving late cannot undo a newer one.
        /// </summary>
        private void HandleAdrenalinePacket(byte[] packet)
        {
            if (packet[6] != 1)
                return;
            AdrenalineSnapshot snapshot = AdrenalineWire.ReadSnapshot(packet);
            if (snapshot.Sequence <= adrenalineReceivedSequence)
                return;
            adrenalineReceivedSequence = snapshot.Sequence;
            ApplyAdrenalineMirror(snapshot.RoomCount, snapshot.Multiplier);
        }

        /// <summary>
        /// The applied speed is the product of all tracked rooms' multipliers. For example, two
        /// rooms at 1.2 and 1.5 give 1.8. The host applies the value locally before sending.
        /// Resetting the timer to 0.35 s makes the tick resend at that interval while nothing
        /// changes.
        /// </summary>
        private void BroadcastAdrenalineSnapshot()
        {
            float multiplier = 1f;
            foreach (AdrenalineRoomState state in adrenalineRooms.Values)
                multiplier *= state.Multiplier;
            ApplyAdrenalineMirror(adrenalineRooms.Count, multiplier);
            BroadcastWorldPacket(AdrenalineWire.BuildSnapshot(
                (byte)WireRevision,
                new AdrenalineSnapshot
                {
                    Sequence = ++adrenalineSnapshotSequence,
                    RoomCount = adrenalineRooms.Count,
                    Multiplier = multiplier
                }));
            adrenalineRoomsChanged = false;
            adrenalineBroadcastTimer = .35f;
        }

        /// <summary>
        /// A room count of zero removes the mirror's multiplier instead of setting it to 1. One
        /// GameObject, created on first use and kept until ClearNetworkAdrenaline, serves as the
        /// source for every multiplier this mirror sets.
        /// </summary>
        private void ApplyAdrenalineMirror(int roomCount, float multiplier)
        {
            if (roomCount == 0)
            {
                if (adrenalineMirrorSource != null)
                    BraveTime.ClearMultiplier(adrenalineMirrorSource);
                return;
            }
            if (adrenalineMirrorSource == null)
                adrenalineMirrorSource = new GameObject("EtgmAdrenalineClock");
            BraveTime.SetTimeScaleMultiplier(multiplier, adrenalineMirrorSource);
        }

        /// <summary>
        /// The countdown is shared by both roles. On the client it paces resends of attempt counts;
        /// on the host it paces snapshot rebroadcasts.
        /// </summary>
        private void TickNetworkAdrenaline(float dt)
        {
            if (!sessionStarted)
                return;
            adrenalineBroadcastTimer -= dt;
            if (IsClient)
            {
                if (adrenalineBroadcastTimer > 0f)
                    return;
                // Every 0.35 s the client resends the cumulative count for each room that is still
                // active at the same generation. The host keeps the highest count per peer, so
                // these repeats never add rolls twice.
                foreach (AdrenalineAttempt attempt in localAdrenalineAttempts.Values)
                {
                    ChallengeRoomGroup group;
                    if (challengeRoomGroups.TryGetValue(attempt.RoomKey, out group) &&
                        group.Generation == attempt.Generation &&
                        group.LocalActive)
                        SendWorldPacket(
                            AdrenalineWire.BuildAttempt(
                                WireRevision,
                                mySlot,
                                attempt),
                            manualPeer);
                }
                adrenalineBroadcastTimer = .35f;
                return;
            }
            // Keys to drop are gathered first and removed in a second loop, because a dictionary
            // cannot be changed while it is being enumerated. A room is dropped when its group is
            // gone, its generation changed, or its modifier is no longer an active challenge.
            finishedAdrenalineRooms.Clear();
            foreach (KeyValuePair<int, AdrenalineRoomState> pair in adrenalineRooms)
            {
                ChallengeRoomGroup group;
                if (!challengeRoomGroups.TryGetValue(pair.Key, out group) ||
                    group.Generation != pair.Value.Generation ||
                    !group.Manager.ActiveChallenges.Contains(
                        pair.Value.Modifier))
                    finishedAdrenalineRooms.Add(pair.Key);
            }
            foreach (int key in finishedAdrenalineRooms)
            {
                adrenalineRooms.Remove(key);
                adrenalineRoomsChanged = true;
            }
            // Creates or refreshes state for any group whose modifier has become active since the
            // last tick.
            foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
                AdrenalineRoomFor(group);
            if (adrenalineRoomsChanged || adrenalineBroadcastTimer <= 0f)
                BroadcastAdrenalineSnapshot();
        }

        /// <summary>
        /// Only direct call instructions whose operand is BraveTime.ClearMultiplier are redirected;
        /// every other instruction passes through unchanged. The replacement is a static method
        /// taking the same GameObject argument, so the stack layout at the call site still fits.
        /// </summary>
        public static IEnumerable<CodeInstruction>
            NetworkAdrenalineDestroyTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo clear = AccessTools.Method(
                typeof(BraveTime),
                "ClearMultiplier");
            MethodInfo replacement = AccessTools.Method(
                typeof(EtgMultiplayerPlugin),
                nameof(NetworkAdrenalineClearOriginalSource));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call &&
                    object.Equals(instruction.operand, clear))
                    instruction.operand = replacement;
                yield return instruction;
            }
        }

        public static void NetworkAdrenalineClearOriginalSource(
            GameObject source)
        {
            // During a session the networked mirror is the only writer of
            // the slowdown; the original clear runs only outside a session.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
                BraveTime.ClearMultiplier(source);
        }

        /// <summary>
        /// Sending and receiving sequences both restart at zero, so the first snapshot of a new
        /// session (sequence 1) passes the stale-snapshot check. The mirror's multiplier is cleared
        /// before its GameObject is destroyed.
        /// </summary>
        private void ClearNetworkAdrenaline()
        {
            adrenalineRooms.Clear();
            localAdrenalineAttempts.Clear();
            finishedAdrenalineRooms.Clear();
            adrenalineSnapshotSequence = 0;
            adrenalineReceivedSequence = 0;
            adrenalineBroadcastTimer = 0f;
            adrenalineRoomsChanged = false;
            if (adrenalineMirrorSource == null)
                return;
            BraveTime.ClearMultiplier(adrenalineMirrorSource);
            UnityEngine.Object.Destroy(adrenalineMirrorSource);
            adrenalineMirrorSource = null;
        }

        /// <summary>
        /// Reads the report window length in seconds from the environment. Values outside 0.5 to
        /// 60, text that does not parse with the invariant culture, or an unset variable all fall
        /// back to 10; for example "0.2" or "abc" both give 10.
        /// </summary>
        private static float ReadAllocReportInterval()
        {
            string raw = Environment.GetEnvironmentVariable(
                "ETGM_ALLOC_INTERVAL");
            float value;
            if (!string.IsNullOrEmpty(raw) &&
                float.TryParse(raw, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value) &&
                value >= .5f && value <= 60f)
                return value;
            return 10f;
        }

        /// <summary>
        /// Passing false means no collection is forced, so the difference between two probes is
        /// bytes allocated minus whatever a collection freed in between. A collection can therefore
        /// make a difference negative.
        /// </summary>
        private static long AllocNow()
        {
            return GC.GetTotalMemory(false);
        }

        /// <summary>
        /// Runs once per plugin instance. The sink comparison makes use of the summed results so
        /// the 200 timed calls are not treated as unused. Stopwatch ticks are converted to
        /// nanoseconds per call: (t1 − t0) × 10^9 / Frequency / 200.
        /// </summary>
        private void AllocSelfTest()
        {
            if (allocSelfTested)
                return;
            allocSelfTested = true;
            // Measure the probe's own cost so the direct-total overhead can be
            // stated rather than assumed. 4 GetTotalMemory calls / frame.
            long t0 = Stopwatch.GetTimestamp();
            long sink = 0;
            for (int i = 0; i < 200; i++)
                sink += AllocNow();
            long t1 = Stopwatch.GetTimestamp();
            if (sink == long.MinValue)
                AllocNow();
            allocProbeNs = (t1 - t0) * 1000000000L /
                Stopwatch.Frequency / 200;
            LogBoth("ALLOC-ATTR probe self-test: nsPerCall=" + allocProbeNs
                    + " callsPerFrame=4 costUsPerFrame="
                    + (allocProbeNs * 4 / 1000.0).ToString(
                        "0.00", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Mark A opens the frame. Per-frame hook counters are zeroed here, and FrameEnd adds them
        /// into the audio-hook window.
        /// </summary>
        private void AllocFrameBegin()
        {
            AllocSelfTest();
            AllocHookCamera();
            aaFrameStartRealtime = Time.realtimeSinceStartup;
            aaHookTicks = 0;
            aaHookCalls = 0;
            AllocRecorderFrameBegin(Time.realtimeSinceStartup);
            allocT0 = Time.realtimeSinceStartup;
            allocMarkA = AllocNow();
        }

        private void AllocHookCamera()
        {
            if (allocCameraHooked)
                return;
            allocCameraHooked = true;
            Camera.onPreRender += AllocCameraPreRender;
            Camera.onPostRender += AllocCameraPostRender;
        }

        /// <summary>
        /// The pre-render mark is reset to −1 at each frame end, so only the first camera to render
        /// in a frame sets it.
        /// </summary>
        private void AllocCameraPreRender(Camera camera)
        {
            if (allocMarkPreRender < 0)
            {
                allocTPre = Time.realtimeSinceStartup;
                allocMarkPreRender = AllocNow();
            }
        }
        /// <summary>
        /// Every camera overwrites the post-render mark and time, so the last camera to render in a
        /// frame wins. The first post-render time is kept only until FrameEnd resets it.
        /// </summary>
        private void AllocCameraPostRender(Camera camera)
        {
            float now = Time.realtimeSinceStartup;
            allocRenderCamera = camera;
            if (allocTPostFirst < 0f)
                allocTPostFirst = now;
            allocTPostLast = now;
            allocTPost = now;
            allocMarkPostRender = AllocNow();
        }

        /// <summary>
        /// When an end mark D exists, any growth from D to this late probe is added to the
        /// post-update sum. A drop, as after a collection, is ignored.
        /// </summary>
        private void AllocLateProbe()
        {
            allocTLate = Time.realtimeSinceStartup;
            allocMarkLate = AllocNow();
            if (allocMarkD >= 0)
            {
                long lateDelta = allocMarkLate - allocMarkD;
                if (lateDelta > 0)
                    allocLateSum += lateDelta;
            }
        }

        private void AllocMarkSession()
        {
            allocTB = Time.realtimeSinceStartup;
            allocMarkB = AllocNow();
        }

        private void AllocMarkTail()
        {
            allocTC = Time.realtimeSinceStartup;
            allocMarkC = AllocNow();
        }

        /// <summary>
        /// Spans between marks: total is A→D, pre is A→B, mid is B→C, tail is C→D, and other is the
        /// previous D→A. For example, A=1000, B=1200, C=1500, D=1600 gives pre 200, mid 300, tail
        /// 100 and total 600. Negative spans are clamped to zero; negative total and other also
        /// count toward negFrames.
        /// </summary>
        private void AllocFrameEnd()
        {
            allocTDprev = allocTD;
            allocTD = Time.realtimeSinceStartup;
            long prevD = allocPrevD;
            allocMarkD = AllocNow();
            long total = allocMarkD - allocMarkA;
            if (allocPrevD >= 0)
            {
                long other = allocMarkA - allocPrevD;
                if (other < 0) { allocNegativeFrames++; other = 0; }
                allocOtherSum += other;
            }
            // These spans run from the late and render marks forward to this frame's A, so they
            // measure what was allocated between the end of one frame's update work and the begin
            // of the next.
            long late = 0;
            if (allocMarkLate >= 0)
            {
                late = allocMarkA - allocMarkLate;
                if (late > 0)
                    allocRenderSum += late;
            }
            long preOwnedLate = 0;
            if (allocMarkLate >= 0 && allocMarkPreRender >= 0)
            {
                preOwnedLate = allocMarkPreRender - allocMarkLate;
                if (preOwnedLate > 0)
                    allocPreRenderSum += preOwnedLate;
            }
            long preRenderToPost = 0;
            if (allocMarkPreRender >= 0 && allocMarkPostRender >= 0)
            {
                preRenderToPost = allocMarkPostRender - allocMarkPreRender;
                if (preRenderToPost > 0)
                    allocInRenderSum += preRenderToPost;
            }
            if (allocMarkPostRender >= 0)
            {
                long postToNext = allocMarkA - allocMarkPostRender;
                if (postToNext > 0)
                    allocPostRenderSum += postToNext;
            }
            allocTPostFirst = -1f;
            allocTPostLast = -1f;
            // Stores D for the next frame's other span. prevD was captured before this, so the
            // recorder receives the earlier value.
            allocPrevD = allocMarkD;
            if (total < 0) { allocNegativeFrames++; total = 0; }
            long pre = allocMarkB - allocMarkA;
            if (pre < 0) pre = 0;
            long mid = allocMarkC - allocMarkB;
            if (mid < 0) mid = 0;
            long tail = allocMarkD - allocMarkC;
            if (tail < 0) tail = 0;
            allocModSum += total;
            allocPreSum += pre;
            allocMidSum += mid;
            allocTailSum += tail;
            allocFrames++;

            // Counts gen-0 collections since the last frame end. The first frame, while
            // allocGcPrev is still negative, reports 0.
            int gcAfter = GC.CollectionCount(0);
            int gcRun = allocGcPrev >= 0 && gcAfter > allocGcPrev
                ? gcAfter - allocGcPrev : 0;
            if (gcRun > 0)
                allocGcCount += gcRun;   // count only; byte reclaim per frame is
                                         // not derivable (GetTotalMemory is
                                         // monitored-usage, not heap size)
            allocGcPrev = gcAfter;

            // Frame wall time is measured from AllocFrameBegin in milliseconds. The worst frame of
            // the audio-hook window keeps its own hook time and call count for the report.
            float worldT = Time.unscaledTime;
            float frameWall = (Time.realtimeSinceStartup
                               - aaFrameStartRealtime) * 1000f;
            double hookMs = aaHookTicks * 1000.0
                            / Stopwatch.Frequency;
            aaWinCalls += aaHookCalls;
            aaWinTicks += aaHookTicks;
            if (frameWall > aaWinWorstFrameMs)
            {
                aaWinWorstFrameMs = frameWall;
                aaWinWorstHookMs = (float)hookMs;
                aaWinWorstCalls = aaHookCalls;
            }
            AllocRecorderFrameEnd(prevD,
                                  total,
                                  pre,
                                  mid,
                                  tail,
                                  Time.unscaledDeltaTime * 1000f,
                                  gcRun,
                                  worldT);
            // Reset so the next frame's first camera sets a fresh pre-render mark and stale render
            // marks are not reused.
            allocMarkPreRender = -1;
            allocMarkPostRender = -1;
            if (AllocRecHeavy)
            {
                GapMark(0, null);
            }
            // The audio-hook report runs on a fixed 10-second window, separate from the
            // configurable allocation window.
            if (worldT - aaReportAt >= 10f)
            {
                AaReport(worldT);
            }
            if (worldT - allocReportAt >= allocReportIntervalSeconds)
            {
                AllocReport(worldT);
                // A failing census is logged and swallowed so the end-of-frame bookkeeping is not
                // interrupted.
                try { LogCacheCensus(); }
                catch (Exception censusError)
                {
                    LogBoth("cache census failed: " + censusError.Message);
                }
            }
        }

        /// <summary>
        /// Per-frame figures divide by allocFrames, the frame count since the last AllocReport,
        /// with a floor of 1 to avoid dividing by zero. The window counters below are reset whether
        /// or not a line was logged.
        /// </summary>
        private void AaReport(float now)
        {
            if (verboseLogs || perfReportAlways ||
                aaWinCalls != 0 || now >= aaNextIdleReportAt)
            {
                double frames = allocFrames > 0
                    ? (double)allocFrames : 1.0;
                double winHookMs = aaWinTicks * 1000.0
                                   / Stopwatch.Frequency;
                LogBoth("AUDIO-HOOK role="
                    + (IsClient ? "client" : "host")
                    + " t=" + now.ToString("0.0", CultureInfo.InvariantCulture)
                    + " calls=" + aaWinCalls
                    + " perFrame=" + (aaWinCalls / frames).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " hookMsTotal=" + winHookMs.ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " worstFrameMs=" + aaWinWorstFrameMs.ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " worstFrameHookMs=" + aaWinWorstHookMs.ToString(
                        "0.00", CultureInfo.InvariantCulture)
                    + " worstFrameCalls=" + aaWinWorstCalls);
                // A window with no hook calls pushes the next idle report 120 seconds
                // ahead. Any call makes the next report due at once.
                aaNextIdleReportAt = aaWinCalls == 0
                    ? now + 120f
                    : now;
            }
            aaReportAt = now;
            aaWinCalls = 0;
            aaWinTicks = 0;
            aaWinWorstFrameMs = 0f;
            aaWinWorstHookMs = 0f;
            aaWinWorstCalls = 0;
        }

        /// <summary>
        /// With no frames recorded, the window start is simply moved forward. Otherwise each sum is
        /// shown in KB per frame; for example, a mod sum of 614400 bytes over 600 frames prints
        /// 1.0. probeNs is a constant from the self-test and is not reset.
        /// </summary>
        private void AllocReport(float now)
        {
            if (allocFrames <= 0)
            {
                allocReportAt = now;
                return;
            }
            double f = allocFrames;
            double kb = 1d / 1024d;
            LogBoth("ALLOC-ATTR role=" + (IsClient ? "client" : "host")
                    + " t=" + now.ToString("0.0", CultureInfo.InvariantCulture)
                    + " win=" + (now - allocReportAt).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + "s frames=" + allocFrames
                    + " modKB/f=" + (allocModSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " otherKB/f=" + (allocOtherSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " preKB/f=" + (allocPreSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " midKB/f=" + (allocMidSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " tailKB/f=" + (allocTailSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " postUpdKB/f=" + (allocLateSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " renderKB/f=" + (allocRenderSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " preRenderKB/f=" + (allocPreRenderSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " inRenderKB/f=" + (allocInRenderSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " postRenderKB/f=" + (allocPostRenderSum * kb / f).ToString(
                        "0.0", CultureInfo.InvariantCulture)
                    + " gc=" + allocGcCount
                    + " negFrames=" + allocNegativeFrames
                    + " probeNs=" + allocProbeNs
                    + DescribeAllocHooks(f));
            allocReportAt = now;
            allocFrames = 0;
            allocModSum = allocOtherSum = allocPreSum = allocMidSum = allocTailSum = 0;
            allocLateSum = allocRenderSum = 0;
            allocPreRenderSum = allocInRenderSum = allocPostRenderSum = 0;
            allocNegativeFrames = 0;
            allocGcCount = 0;
        }

        /// <summary>
        /// Does nothing unless ETGM_ALLOC_HOOKS is exactly "1". Each target is patched only if
        /// reflection finds it, and the log line records which of the two were installed.
        /// </summary>
        private void InstallAllocHooks(Harmony harmony)
        {
            if (Environment.GetEnvironmentVariable(
                    "ETGM_ALLOC_HOOKS") != "1")
                return;
            allocHooksEnabled = true;
            int installed = 0;
            MethodInfo projectileUpdate = AccessTools.Method(
                typeof(Projectile), "Update", Type.EmptyTypes);
            if (projectileUpdate != null)
            {
                harmony.Patch(projectileUpdate,
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("AllocHookProjectilePrefix")),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("AllocHookProjectilePostfix")));
                installed++;
            }
            MethodInfo animLate = AccessTools.Method(
                typeof(tk2dSpriteAnimator), "LateUpdate", Type.EmptyTypes);
            if (animLate != null)
            {
                harmony.Patch(animLate,
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("AllocHookAnimatorPrefix")),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("AllocHookAnimatorPostfix")));
                installed++;
            }
            LogBoth("ALLOC-HOOK installed=" + installed
                    + " projectileUpdate=" + (projectileUpdate != null)
                    + " animatorLateUpdate=" + (animLate != null));
        }

        /// <summary>
        /// Tag 1 stands for projectile updates and tag 2 for animator late updates. AllocHookExit
        /// uses the tag recorded at the outermost enter to pick which counters receive the delta.
        /// </summary>
        public static void AllocHookProjectilePrefix() { AllocHookEnter(1); }
        public static void AllocHookProjectilePostfix() { AllocHookExit(1); }
        public static void AllocHookAnimatorPrefix() { AllocHookEnter(2); }
        public static void AllocHookAnimatorPostfix() { AllocHookExit(2); }

        // Depth-guard so a hook that happens to invoke another of its own
        // patched hooks (different methods here, but cheap insurance) never
        // double-counts; only the OUTERMOST enter/exit pair is measured.
        private static void AllocHookEnter(int tag)
        {
            // The flag is set only by InstallAllocHooks, so these probes cost one check when hooks
            // are off.
            if (!allocHooksEnabled)
                return;
            if (allocHookDepth == 0)
            {
                allocHookMark = GC.GetTotalMemory(false);
                allocHookTag = tag;
            }
            allocHookDepth++;
        }

        private static void AllocHookExit(int tag)
        {
            if (!allocHooksEnabled)
                return;
            // A call is counted even when the delta is negative, but only positive deltas add to
            // the byte sums.
            allocHookDepth--;
            if (allocHookDepth != 0)
                return;
            long delta = GC.GetTotalMemory(false) - allocHookMark;
            if (allocHookTag == 1)
            {
                hookProjectileCalls++;
                if (delta > 0) hookProjectileSum += delta;
            }
            else if (allocHookTag == 2)
            {
                hookAnimatorCalls++;
                if (delta > 0) hookAnimatorSum += delta;
            }
            allocHookTag = 0;
        }

        /// <summary>
        /// Returns an empty string when hooks are off. Otherwise it formats per-frame averages and
        /// resets the hook counters, so each report covers only its own window.
        /// </summary>
        private string DescribeAllocHooks(double frames)
        {
            if (!allocHooksEnabled)
                return "";
            double d = frames > 0 ? frames : 1.0;
            string line = " hookProjKB/f=" + (hookProjectileSum / 1024.0 / d)
                .ToString("0.0", CultureInfo.InvariantCulture)
                + " hookProjCalls/f=" + (hookProjectileCalls / d)
                .ToString("0.0", CultureInfo.InvariantCulture)
                + " hookAnimKB/f=" + (hookAnimatorSum / 1024.0 / d)
                .ToString("0.0", CultureInfo.InvariantCulture)
                + " hookAnimCalls/f=" + (hookAnimatorCalls / d)
                .ToString("0.0", CultureInfo.InvariantCulture);
            hookProjectileSum = hookAnimatorSum = 0;
            hookProjectileCalls = hookAnimatorCalls = 0;
            return line;
        }

        private static bool AllocRecHeavy => allocRecMode.Heavy;

        /// <summary>
        /// Returns the sum of the Win32 kernel and user times for the current thread, in
        /// 100-nanosecond units. It returns −1 when the call fails or throws, for example when the
        /// native entry point cannot be loaded.
        /// </summary>
        private static long ThreadCpuTicks()
        {
            try
            {
                long created, exited, kernel, user;
                if (!GetThreadTimes(GetCurrentThread(),
                        out created, out exited, out kernel, out user))
                    return -1;
                return kernel + user;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Reports loading while the level loads, and for 2 seconds after loading is first seen to
        /// be over. For example, if the clear is first noticed at t=50, this returns true until
        /// t=52. A new load resets the clear time.
        /// </summary>
        private bool AllocRecorderLoadingNow()
        {
            GameManager gm = GameManager.HasInstance
                ? GameManager.Instance : null;
            if (gm == null)
                return false;
            if (gm.IsLoadingLevel)
            {
                allocLoadingClearAt = 0f;
                return true;
            }
            if (allocLoadingClearAt <= 0f)
                allocLoadingClearAt = Time.realtimeSinceStartup;
            return Time.realtimeSinceStartup - allocLoadingClearAt <= 2f;
        }
    }
}
