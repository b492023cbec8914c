/*
 * Wraps outgoing world, run and pose packets in a session envelope, and checks each incoming
 * envelope against the local session epoch, wire session id, floor and sender before passing the
 * inner packet to the client or host world handler. Sends check sessionStarted, sessionEpoch and
 * wireSessionId first, then try coalescing, then wrap into a rented buffer that is handed back to
 * EnvelopeCodec in a finally block. Receives go HandleWorldEnvelope, then TryPrepareWorldEnvelope,
 * then DispatchWorldEnvelope; the dispatcher stores the envelope's origin binding, and
 * TryGetClientWorldSender reads it later in the same call. The file also keeps capped enemy
 * bookkeeping: timed and exact tombstones for removed enemy ids, remembered guids of dead enemies,
 * delayed corpse cleanup, and a once-per-second sweep of pending enemy poses and spawns.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        const int EnemySnapshotChunkSize = 115;

        /// <summary>
        /// Lifetime of a timed tombstone in removedEnemyIds, in unscaled seconds.
        /// MaintainEnemyCaches drops older entries; exactDeadEnemyIds is not aged by it.
        /// </summary>
        const float EnemyTombstoneSeconds = 600f;
        /// <summary>
        /// Counts envelopes whose epoch matched but whose wire session id differed from
        /// wireSessionId.
        /// </summary>
        long wireSessionRejects;
        long envSrcMismatch;
        long envSrcMismatchChunk;
        long envFloorRejectsChunk;
        long envChunkToDispatch;
        /// <summary>
        /// The ...Ever counters split the epoch, wire-session and floor rejections in
        /// DispatchWorldEnvelope by inner type 78, 77 and 79, and for epoch also by 26 and 17. They
        /// are diagnostics and gate nothing.
        /// </summary>
        long envChunkEpochRejectsEver;
        long envBeginEpochRejectsEver;
        long envEndEpochRejectsEver;
        long envChunkWireRejectsEver;
        long envBeginWireRejectsEver;
        long envEndWireRejectsEver;
        long envChunkFloorRejectsEver;
        long envBeginFloorRejectsEver;
        long envEndFloorRejectsEver;
        long envDeathEpochRejectsEver;
        long envRemoveEpochRejectsEver;
        long envelopeSessionRejects;
        long envelopeFloorRejects;
        long envSessionGoopOpRejects;
        long envFloorGoopOpRejects;
        /// <summary>
        /// These three, plus enemyPoseRejects and enemyMissingClears, are summed into cacheTotal to
        /// decide whether the cache summary is worth logging.
        /// </summary>
        long enemyPoseExpiries, enemySpawnEvictions, enemyTombstoneEvictions;
        /// <summary>
        /// Unscaled-time stamps that throttle MaintainEnemyCaches to one pass per second and its
        /// log line to one every 10 seconds. Both start at 0, so the first call runs at once.
        /// </summary>
        float enemyCacheMaintainAt, enemyCacheLogAt;
        long lastEnemyCacheLogTotal;
        long enemyReplicasDiscarded, corpseGraceExpired;
        /// <summary>
        /// Incremented together with enemyTombstoneEvictions in BuryEnemyId, so both track capacity
        /// evictions of timed tombstones.
        /// </summary>
        int evictedEnemyTombstoneCount;
        long deadEnemyGuidEvictions;
        long worldPacketsDroppedNoSession;
        /// <summary>
        /// Scratch array sized for the largest coalesced batch. TryPrepareWorldEnvelope fills it
        /// for each incoming envelope, so its slices stay valid only until the next envelope is
        /// prepared.
        /// </summary>
        readonly StateFrameCoalesceWire.CoalescedSubPacket[] coalescedUnpackScratch
            = new StateFrameCoalesceWire.CoalescedSubPacket[StateFrameCoalesceWire.MaxCount];
        /// <summary>
        /// Enemy id mapped to the unscaled time it was buried. It is capped at 8192 entries and
        /// aged out after EnemyTombstoneSeconds.
        /// </summary>
        readonly Dictionary<int, float> removedEnemyIds = new Dictionary<int, float>();
        /// <summary>
        /// Collects keys to remove after enumeration ends, because a Dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        readonly List<int> scratchEnemyIds = new List<int>();
        readonly Dictionary<int, PendingCorpseGrace> corpseGraces = new Dictionary<int, PendingCorpseGrace>();
        readonly List<int> scratchGraceIds = new List<int>();
        /// <summary>
        /// Tombstones added by BuryEnemyId and never aged by MaintainEnemyCaches, so
        /// IsEnemyTombstoned can still report an id after its timed entry in removedEnemyIds has
        /// expired.
        /// </summary>
        readonly TombstoneLedger exactDeadEnemyIds = new TombstoneLedger();
        /// <summary>
        /// Capped at 256 ids. deadEnemyGuidOrder holds ids in first-insertion order so
        /// RememberDeadEnemyGuid can evict the oldest.
        /// </summary>
        readonly Dictionary<int, string> deadEnemyGuids = new Dictionary<int, string>();
        readonly Queue<int> deadEnemyGuidOrder = new Queue<int>();
        /// <summary>
        /// Reusable send buffer for local poses. The 36 matches the envelope room SendLocalPose
        /// adds to each inner pose.
        /// </summary>
        readonly PoseBufferSlot poseSendBuffer = new PoseBufferSlot(36 + 96);

        /// <summary>
        /// Destroys the game object of every actor still held by a pending grace, then empties the
        /// map and its scratch list. Unity's overloaded null check skips actors already destroyed.
        /// </summary>
        void ClearCorpseGraces() {
            foreach (PendingCorpseGrace pending in corpseGraces.Values) {
                AIActor actor = pending.state != null ? pending.state.actor : null;
                if (actor != null) UnityEngine.Object.Destroy(actor.gameObject);
            }
            corpseGraces.Clear();
            scratchGraceIds.Clear();
        }

        /// <summary>
        /// Expires graces whose deadline has passed in unscaled time. For example, a deadline of
        /// 12.0 expires at now = 12.0 because the test is &gt;=. Expired ids are collected first
        /// and removed in a second loop, so the dictionary is never changed during enumeration.
        /// </summary>
        void ExpireCorpseGraces() {
            if (corpseGraces.Count == 0) return;
            float now = Time.unscaledTime;
            scratchGraceIds.Clear();
            foreach (KeyValuePair<int, PendingCorpseGrace> kvp in corpseGraces)
                if (now >= kvp.Value.deadline) scratchGraceIds.Add(kvp.Key);
            for (int i = 0; i < scratchGraceIds.Count; i++) {
                int id = scratchGraceIds[i];
                // Guards against the id having left corpseGraces between collection and removal.
                if (!corpseGraces.TryGetValue(id, out PendingCorpseGrace pending)) continue;
                corpseGraces.Remove(id);
                corpseGraceExpired++;
                EnemyState state = pending.state;
                // Only a replica whose actor and game object still exist gets death visuals queued
                // and is counted as discarded. The grace entry is removed either way.
                if (state != null && state.actor != null && state.actor.gameObject != null) {
                    QueueEnemyDeathVisuals(state, null);
                    enemyReplicasDiscarded++;
                }
            }
        }

        /// <summary>
        /// Empty or null guids are ignored. A repeat id overwrites its guid but keeps its original
        /// queue position. When a 257th distinct id arrives, ids are dequeued until one still
        /// present in the map is found, and that one is removed.
        /// </summary>
        void RememberDeadEnemyGuid(int id, string guid) {
            if (string.IsNullOrEmpty(guid))
                return;
            if (!deadEnemyGuids.ContainsKey(id)) deadEnemyGuidOrder.Enqueue(id);
            deadEnemyGuids[id] = guid;
            if (deadEnemyGuids.Count <= 256)
                return;
            int oldest = 0;
            while (deadEnemyGuidOrder.Count > 0) {
                oldest = deadEnemyGuidOrder.Dequeue();
                if (deadEnemyGuids.ContainsKey(oldest)) break;
            }
            deadEnemyGuids.Remove(oldest);
            deadEnemyGuidEvictions++;
        }

        /// <summary>
        /// Returns null for an id with no remembered guid, including ids evicted by the 256 cap.
        /// </summary>
        string DeadEnemyGuid(int id) {
            string guid; return deadEnemyGuids.TryGetValue(id, out guid) ? guid : null;
        }

        /// <summary>
        /// True if the id has a timed tombstone or an entry in the exact ledger.
        /// </summary>
        bool IsEnemyTombstoned(int id) {
            return removedEnemyIds.ContainsKey(id) || exactDeadEnemyIds.Contains(id);
        }

        /// <summary>
        /// Re-burying an id refreshes its timestamp. Past 8192 entries a linear scan evicts the
        /// single entry with the smallest timestamp, so the map returns to 8192. The ledger entry
        /// for that id is kept.
        /// </summary>
        void BuryEnemyId(int id) {
            exactDeadEnemyIds.Add(id);
            removedEnemyIds[id] = Time.unscaledTime;
            if (removedEnemyIds.Count <= 8192) return;
            int oldest = 0;
            float oldestAt = float.MaxValue;
            foreach (KeyValuePair<int, float> kv in removedEnemyIds)
                if (kv.Value < oldestAt) { oldestAt = kv.Value; oldest = kv.Key; }
            removedEnemyIds.Remove(oldest);
            evictedEnemyTombstoneCount++;
            enemyTombstoneEvictions++;
        }

        /// <summary>
        /// Runs at most once per unscaled second. It ages out poses and spawns older than 15 s and
        /// timed tombstones older than EnemyTombstoneSeconds, then enforces caps. Poses and spawns
        /// are trimmed oldest-first by repeated linear scans; missing ids are cleared wholesale.
        /// </summary>
        void MaintainEnemyCaches() {
            float now = Time.unscaledTime;
            if (now - enemyCacheMaintainAt < 1f) return;
            enemyCacheMaintainAt = now;
            scratchEnemyIds.Clear();
            foreach (KeyValuePair<int, PendingEnemyPose> kv in pendingEnemyPoses)
                if (now - kv.Value.receivedAt > 15f) scratchEnemyIds.Add(kv.Key);
            for (int i = 0; i < scratchEnemyIds.Count; i++) { pendingEnemyPoses.Remove(scratchEnemyIds[i]); enemyPoseExpiries++; }
            scratchEnemyIds.Clear();
            // Spawn age is read from pendingEnemySpawnAt, and each expired id is removed from
            // pendingEnemySpawns, pendingToadieEvents and pendingEnemySpawnAt together, with
            // NoteClientRoomClearTerminal told first.
            foreach (KeyValuePair<int, float> kv in pendingEnemySpawnAt)
                if (now - kv.Value > 15f) scratchEnemyIds.Add(kv.Key);
            for (int i = 0; i < scratchEnemyIds.Count; i++) {
                pendingEnemySpawns.Remove(scratchEnemyIds[i]);
                NoteClientRoomClearTerminal(scratchEnemyIds[i], true);
                pendingToadieEvents.Remove(scratchEnemyIds[i]);
                pendingEnemySpawnAt.Remove(scratchEnemyIds[i]); enemySpawnEvictions++;
            }
            scratchEnemyIds.Clear();
            foreach (KeyValuePair<int, float> kv in removedEnemyIds)
                if (now - kv.Value > EnemyTombstoneSeconds) scratchEnemyIds.Add(kv.Key);
            for (int i = 0; i < scratchEnemyIds.Count; i++) removedEnemyIds.Remove(scratchEnemyIds[i]);
            // Each pass evicts the pose with the smallest receivedAt. For example, 4098 entries
            // take two full scans.
            while (pendingEnemyPoses.Count > 4096) {
                int oldest = 0; float oldestAt = float.MaxValue;
                foreach (KeyValuePair<int, PendingEnemyPose> kv in pendingEnemyPoses)
                    if (kv.Value.receivedAt < oldestAt) { oldestAt = kv.Value.receivedAt; oldest = kv.Key; }
                pendingEnemyPoses.Remove(oldest); enemyPoseExpiries++;
            }
            // The loop is bounded by the spawn map's size, but the oldest entry is chosen by its
            // timestamp in pendingEnemySpawnAt.
            while (pendingEnemySpawns.Count > 512) {
                int oldest = 0; float oldestAt = float.MaxValue;
                foreach (KeyValuePair<int, float> kv in pendingEnemySpawnAt)
                    if (kv.Value < oldestAt) { oldestAt = kv.Value; oldest = kv.Key; }
                pendingEnemySpawns.Remove(oldest);
                NoteClientRoomClearTerminal(oldest, true);
                pendingToadieEvents.Remove(oldest);
                pendingEnemySpawnAt.Remove(oldest); enemySpawnEvictions++;
            }
            // Above 1024 the whole set is cleared rather than trimmed.
            if (missingEnemyIds.Count > 1024) { missingEnemyIds.Clear(); enemyMissingClears++; }
            // Every term is a counter that only rises, so a larger total means at least one
            // expiry, reject, eviction or clear since the last log line.
            long cacheTotal = enemyPoseExpiries + enemyPoseRejects + enemySpawnEvictions + enemyTombstoneEvictions + enemyMissingClears;
            if (cacheTotal > lastEnemyCacheLogTotal && now - enemyCacheLogAt > 10f) {
                lastEnemyCacheLogTotal = cacheTotal; enemyCacheLogAt = now;
                LogBoth("enemy cache: poses=" + pendingEnemyPoses.Count
                    + " spawns=" + pendingEnemySpawns.Count + " tombstones=" + removedEnemyIds.Count + " missing=" + missingEnemyIds.Count
                    + " expiredPoses=" + enemyPoseExpiries + " rejectedPoses=" + enemyPoseRejects
                    + " evictedSpawns=" + enemySpawnEvictions + " evictedTombstones=" + enemyTombstoneEvictions
                    + " evictedRemembered=" + evictedEnemyTombstoneCount + " exactDead=" + exactDeadEnemyIds.Count + " missingClears=" + enemyMissingClears);
            }
        }

        /// <summary>
        /// Fixed allow-list of inner type bytes that may travel inside a world envelope. Type 1 is
        /// not listed; TryReadWorldPayload accepts it separately. A new world opcode that is not
        /// added here makes its envelopes fail preparation and be counted as rejects.
        /// </summary>
        static bool IsWorldPayload(byte type) {
            return type == 229
                || type == 230
                || type == 231
                || type == 232
                || type == 233
                || type == 234
                || type == 16
                || type == 19
                || type == 17
                || type == 26
                || type == 164
                || type == 18
                || type == 20
                || type == 32
                || type == 21
                || type == 23
                || type == 22
                || type == 33
                || type == 34
                || type == 48
                || type == 49
                || type == 50
                || type == 51
                || type == 103
                || type == 52
                || type == 53
                || type == 254
                || type == 217
                || type == 235
                || type == 92
                || type == 80
                || type == 81
                || type == 93
                || type == 100
                || type == 82
                || type == 83
                || type == 84
                || type == 85
                || type == 86
                || type == 87
                || type == 179
                || type == 180
                || type == 108
                || type == 90
                || type == 96
                || type == 97
                || type == 240
                || type == 241
                || type == 242
                || type == 98
                || type == 99
                || type == 112
                || type == 214
                || type == 172
                || type == 173
                || type == 249
                || type == 202
                || type == 203
                || type == 204
                || type == 205
                || type == 175
                || type == 245
                || type == 250
                || type == 207
                || type == 176
                || type == 208
                || type == 252
                || type == 209
                || type == 253
                || type == 210
                || type == 177
                || type == 213
                || type == 178
                || type == 181
                || type == 61
                || type == 182
                || type == 243
                || type == 244
                || type == 111
                || type == 183
                || type == 184
                || type == 185
                || type == 186
                || type == 187
                || type == 188
                || type == 189
                || type == 190
                || type == 247
                || type == 127
                || type == 191
                || type == 192
                || type == 201
                || type == 55
                || type == 30
                || type == 215
                || type == 216
                || type == 59
                || type == 63
                || type == 220
                || type == 218
                || type == 219
                || type == 101
                || type == 102
                || type == 60
                || type == 104
                || type == 105
                || type == 200
                || type == 36
                || type == 39
                || type == 62
                || type == 38
                || type == 40
                || type == 41
                || type == 42
                || type == 43
                || type == 44
                || type == 45
                || type == 46
                || type == 47
                || type == 54
                || type == 199
                || type == 225
                || type == 193
                || type == 113
                || type == 114
                || type == 115
                || type == 116
                || type == 248
                || type == 117
                || type == 118
                || type == 246
                || type == 88
                || type == 89
                || type == 119
                || type == 120
                || type == 121
                || type == 122
                || type == 110
                || type == 35
                || type == 251
                || type == 123
                || type == 124
                || type == 125
                || type == 174
                || type == 135
                || type == 136
                || type == 137
                || type == 138
                || type == 139
                || type == 194
                || type == 196
                || type == 195
                || type == 206
                || type == 198
                || type == 29
                || type == 27
                || type == 31
                || type == 211
                || type == 212
                || type == 222
                || type == 236
                || type == 106
                || type == 237
                || type == 238
                || type == 239
                || type == 221
                || type == 224
                || type == 223
                || type == 107
                || type == 109
                || type == 226
                || type == 227
                || type == 228
                || type == 142
                || type == 143
                || type == 144
                || type == 145
                || type == 147
                || type == 146
                || type == 148
                || type == 149
                || type == 155
                || type == 156
                || type == 157
                || type == 162
                || type == 163
                || type == 158
                || type == 159
                || type == 37
                || type == 160
                || type == 161
                || type == 150
                || type == 151
                || type == 152
                || type == 153
                || type == 154
                || type == 128
                || type == 132
                || type == 133
                || type == 91
                || type == 94
                || type == 95
                || type == 24
                || type == 25
                || type == 140
                || type == 141
                || type == 129
                || type == 130
                || type == 64
                || type == 65
                || type == 67
                || type == 70
                || type == 71
                || type == 74
                || type == 66
                || type == 68
                || type == 69
                || type == 75
                || type == 28
                || type == 72
                || type == 73
                || type == 76
                || type == 77
                || type == 78
                || type == 79
                || type == 134;
        }

        /// <summary>
        /// Uses scope value 1, the same value WrapRunPacket stamps and DispatchWorldEnvelope treats
        /// as exempt from the floor check.
        /// </summary>
        static bool IsRunPayload(byte type) {
            return WireProtocol.ScopeOf(type) == 1;
        }

        /// <summary>
        /// Null-safe check of a whole array as one envelope.
        /// </summary>
        static bool IsCompleteWorldEnvelope(byte[] data) {
            return data != null && IsCompleteWorldEnvelopeRange(data, 0, data.Length);
        }

        /// <summary>
        /// Checks the header and world type first. Packed shot records are judged by
        /// ShotRecordLayout. Anything else must be judged by TryValidatePacketRange: if that cannot
        /// decide, the result is false here, whereas TryPrepareWorldEnvelope falls back to copying
        /// and IsCompletePacket.
        /// </summary>
        static bool IsCompleteWorldEnvelopeRange(byte[] data, int offset, int length) {
            WireEnvelope envelope;
            byte innerType;
            if (!TryReadWorldPayload(data, offset, length, out envelope, out innerType)) return false;
            int innerOffset = envelope.InnerOffset;
            int innerLength = envelope.InnerLength;
            if (ShotRecordLayout.IsPackedAt(data, innerOffset, innerLength, innerType))
                return ShotRecordLayout.IsCompleteAt(data, innerOffset, innerLength, innerType);
            bool ok;
            if (TryValidatePacketRange(data, innerOffset, innerLength, out ok)) return ok;
            return false;
        }

        /// <summary>
        /// The type byte sits 4 bytes into the inner packet, the same position WrapWorldPacket
        /// reads as inner[4]. Allow-listed world types and type 1 pass.
        /// </summary>
        static bool TryReadWorldPayload(byte[] data, int offset, int length, out WireEnvelope envelope, out byte innerType) {
            innerType = 0;
            string err;
            if (!EnvelopeCodec.TryRead(data, offset, length, out envelope, out err)) return false;
            innerType = data[envelope.InnerOffset + 4];
            return IsWorldPayload(innerType) || innerType == 1;
        }

        /// <summary>
        /// Returns true when the inner packet is usable. A packed shot record leaves ownedInner
        /// null. Type 44 with a slice array fills slices and sets batchCount. A range that
        /// validates in place also leaves ownedInner null. Only the final fallback sets ownedInner
        /// to a copy. A null slice array sends type 44 through normal validation.
        /// </summary>
        static bool TryPrepareWorldEnvelope(byte[] data, int offset, int length, StateFrameCoalesceWire.CoalescedSubPacket[] slices,
            out WireEnvelope envelope, out byte[] ownedInner, out int batchCount) {
            ownedInner = null;
            batchCount = 0;
            byte innerType;
            if (!TryReadWorldPayload(data, offset, length, out envelope, out innerType)) return false;
            int innerOffset = envelope.InnerOffset;
            int innerLength = envelope.InnerLength;
            if (ShotRecordLayout.IsPackedAt(data, innerOffset, innerLength, innerType))
                return ShotRecordLayout.IsCompleteAt(data, innerOffset, innerLength, innerType);
            if (innerType == 44 && slices != null)
                return StateFrameCoalesceWire.TryUnpackSlices(data, innerOffset, innerLength, slices, out batchCount);
            bool ok;
            if (TryValidatePacketRange(data, innerOffset, innerLength, out ok)) return ok;
            ownedInner = CopyPacket(data, innerOffset, innerLength);
            return IsCompletePacket(ownedInner);
        }

        byte[] WrapWithScope(byte[] inner, ushort floor, byte scope) {
            // A dormant endpoint (nobody ever started a world) still wraps with own id+epoch so an
            // active peer pre-transition can reject it as wire-foreign instead of it arriving unwrapped
            // and applying.
            EnsureWireSession();
            // Allocates a new array each call and stamps the local origin binding.
            return EnvelopeCodec.Write(inner, scope, floor, sessionEpoch, wireSessionId, LocalOriginBinding());
        }

        byte[] WrapWorldPacket(byte[] inner, bool synchronous = false) {
            // Returns null without a started session, a nonzero epoch and a wire id. Callers count
            // that as a drop.
            if (!sessionStarted || sessionEpoch == 0 || wireSessionId == Guid.Empty) return null;
            // Scope comes from the inner type byte. For example, a type whose ScopeOf is 0 is
            // forced to 2 by the next line, so it is floor-checked on receipt.
            byte scope = WireProtocol.ScopeOf(inner.Length > 4 ? inner[4] : (byte)0);
            if (scope != 1 && scope != 2) scope = 2;
            // The client stamps its own floor and the host stamps hostFloorCounter; the receiver
            // compares against the same pair.
            ushort floor = (ushort)(IsClient ? myFloor : hostFloorCounter);
            // The synchronous path rents a buffer that must go back through
            // EnvelopeCodec.ReturnAfterSend once sent.
            return synchronous
                ? EnvelopeCodec.RentForSend(inner, scope, floor, sessionEpoch, wireSessionId, LocalOriginBinding())
                : WrapWithScope(inner, floor, scope);
        }

        byte[] WrapPosePacket(byte[] inner, ushort floor) {
            // Without a wire session the pose goes out unwrapped, in the same shape SendLocalPose
            // uses.
            return wireSessionId == Guid.Empty ? inner : WrapWithScope(inner, floor, 2);
        }

        void SendLocalPose(byte[] inner, ushort floor) {
            // Without a wire session each target gets the raw pose.
            if (wireSessionId == Guid.Empty) {
                for (int i = 0; i < sendTargets.Count; i++) SendTo(inner, sendTargets[i]);
                return;
            }
            // One rented buffer holds 36 envelope bytes plus the pose. Every target is sent the
            // same bytes, and the buffer is returned in finally even if a send throws.
            byte[] wrapped = poseSendBuffer.Rent(36 + inner.Length);
            try {
                EnvelopeCodec.WriteInto(wrapped, inner, 2, floor, sessionEpoch, wireSessionId,
                    LocalOriginBinding(), -1);
                for (int i = 0; i < sendTargets.Count; i++) SendTo(wrapped, sendTargets[i]);
            } finally {
                poseSendBuffer.Return(wrapped);
            }
        }

        byte[] WrapPoseForOrigin(byte[] inner, ushort floor, uint binding) {
            // Stamps the given binding instead of LocalOriginBinding(), always with scope 2.
            return EnvelopeCodec.Write(inner, 2, floor, sessionEpoch, wireSessionId, binding);
        }

        bool BroadcastWorldPacket(byte[] packet) {
            // On the host, while gunSoulReset has a started world below phase 3, every packet
            // except types 240 and 241 is queued as a clone rather than sent. The method still
            // returns true, and the clone keeps the queued bytes apart from the caller's array.
            if (!IsClient && gunSoulReset != null && gunSoulReset.worldStarted && gunSoulReset.frame.phase < 3
                && packet[4] != 240 && packet[4] != 241) {
                gunSoulReset.worldPackets.Add((byte[])packet.Clone());
                return true;
            }
            if (!sessionStarted || sessionEpoch == 0 || wireSessionId == Guid.Empty) { worldPacketsDroppedNoSession++; return false; }
            // A packet taken by the coalescer is reported as sent without being wrapped here.
            if (TryCoalesceWorldBroadcast(packet)) return true;
            byte[] wrapped = WrapWorldPacket(packet, true);
            if (wrapped == null) { worldPacketsDroppedNoSession++; return false; }
            try {
                BroadcastPacket(wrapped);
            } finally {
                // Returned in finally so the rented buffer goes back even if BroadcastPacket
                // throws.
                EnvelopeCodec.ReturnAfterSend(wrapped);
            }
            return true;
        }

        void SendWorldPacket(byte[] packet, PeerHandle target) {
            // Same gating, coalescing and rent/return steps as BroadcastWorldPacket, for one
            // target and without the reset buffering.
            if (!sessionStarted || sessionEpoch == 0 || wireSessionId == Guid.Empty) { worldPacketsDroppedNoSession++; return; }
            if (TryCoalesceWorldSend(packet, target)) return;
            byte[] wrapped = WrapWorldPacket(packet, true);
            if (wrapped == null) { worldPacketsDroppedNoSession++; return; }
            try {
                SendTo(wrapped, target);
            } finally {
                EnvelopeCodec.ReturnAfterSend(wrapped);
            }
        }

        // Unicast world send whose accepted-vs-refused result reaches the caller.
        SendResult TrySendWorldPacketToPeer(byte[] packet, PeerHandle target) {
            // Skips coalescing, so the transport's own result from TrySendTo reaches the caller. A
            // missing session maps to SendResult.NotConnected.
            byte[] wrapped = WrapWorldPacket(packet, true);
            if (wrapped == null) {
                worldPacketsDroppedNoSession++;
                return SendResult.NotConnected;
            }
            try {
                return TrySendTo(wrapped, target);
            } finally {
                EnvelopeCodec.ReturnAfterSend(wrapped);
            }
        }

        // Run-scoped: persistent per run, not per floor. Unwrapped runs keep the
        // pre-envelope byte shape and skip the floor gate.
        byte[] WrapRunPacket(byte[] inner) {
            // Run packets are stamped with floor 0 and scope 1, so receivers skip the floor check.
            // Without a session they go out unwrapped.
            return !sessionStarted || sessionEpoch == 0 || wireSessionId == Guid.Empty
                ? inner
                : WrapWithScope(inner, 0, 1);
        }

        void SendRunPacket(byte[] packet, PeerHandle target) {
            // No drop counter here: an unwrapped run packet is still sent.
            SendTo(WrapRunPacket(packet), target);
        }

        void BroadcastRunPacket(byte[] packet) {
            BroadcastPacket(WrapRunPacket(packet));
        }

        void HandleWorldEnvelope(byte[] packet, PeerHandle source) {
            WireEnvelope envelope;
            byte[] ownedInner;
            int batchCount;
            // Shares coalescedUnpackScratch, so batch slices from one envelope are consumed before
            // the next is prepared. Failures count in envelopeRejects and are profiled with code
            // 15.
            if (!TryPrepareWorldEnvelope(packet, 0, packet.Length, coalescedUnpackScratch,
                    out envelope, out ownedInner, out batchCount)) {
                envelopeRejects++; ProfileInvalidPacket(15); return;
            }
            DispatchWorldEnvelope(packet, source, envelope, ownedInner, batchCount);
        }

        /// <summary>
        /// Gates run in order: epoch, wire session, floor, then sender. A pose or run-scoped inner
        /// type only waives the sessionStarted requirement; its epoch must still match. The floor
        /// gate uses the envelope's scope, not the inner type. For example, a client on myFloor 3
        /// that receives scope 2 with floor 2 rejects it.
        /// </summary>
        void DispatchWorldEnvelope(byte[] packet, PeerHandle source, WireEnvelope envelope, byte[] ownedInner, int batchCount) {
            int innerOffset = envelope.InnerOffset;
            byte innerType = packet[innerOffset + 4];
            bool pose = innerType == 1;
            bool runScoped = pose || WireProtocol.IsRunScopedType(innerType);
            if (envelope.SessionEpoch != sessionEpoch || (!runScoped && !sessionStarted)) {
                TraceFloorTransitionPacket(innerType, FloorPacketTraceGate.Epoch);
                envelopeSessionRejects++;
                if (innerType == 78) envChunkEpochRejectsEver++;
                else if (innerType == 77) envBeginEpochRejectsEver++;
                else if (innerType == 79) envEndEpochRejectsEver++;
                else if (innerType == 26) envDeathEpochRejectsEver++;
                else if (innerType == 17) envRemoveEpochRejectsEver++;
                if (innerType == 72) envSessionGoopOpRejects++;
                if (innerType == 123) ViewportGateRejected("world-envelope session/epoch", "epoch=" + envelope.SessionEpoch);
                return;
            }
            if (!envelope.WireSessionId.Equals(wireSessionId)) {
                TraceFloorTransitionPacket(innerType, FloorPacketTraceGate.Wire);
                wireSessionRejects++;
                if (innerType == 78) envChunkWireRejectsEver++;
                if (innerType == 77) envBeginWireRejectsEver++;
                if (innerType == 79) envEndWireRejectsEver++;
                if (innerType == 123) ViewportGateRejected("world-envelope wire-session", "wire=" + WireSessionKey.ShortId(envelope.WireSessionId));
                return;
            }
            bool runScopedEnvelope = envelope.Scope == 1;
            int floor = envelope.Floor;
            if (!runScopedEnvelope && floor != (IsClient ? myFloor : hostFloorCounter)) {
                TraceFloorTransitionPacket(innerType, FloorPacketTraceGate.Floor);
                envelopeFloorRejects++;
                if (innerType == 78) envFloorRejectsChunk++;
                if (innerType == 78) envChunkFloorRejectsEver++;
                if (innerType == 77) envBeginFloorRejectsEver++;
                if (innerType == 79) envEndFloorRejectsEver++;
                if (innerType == 72) envFloorGoopOpRejects++;
                if (innerType == 123) ViewportGateRejected("world-envelope floor", "floor=" + floor + " local=" + (IsClient ? myFloor : hostFloorCounter));
                return;
            }
            // Set before any routing, because TryGetClientWorldSender compares it against the
            // peer's binding for type 91 within this same call.
            currentEnvelopeBinding = envelope.OriginBindingId;
            if (pose) {
                TraceFloorTransitionPacket(innerType, FloorPacketTraceGate.PoseRoute);
                ApplyEnvelopedRemotePose(packet, source, envelope);
                return;
            }
            if (IsClient) {
                // A client only accepts non-pose world packets from manualPeer; any other source
                // is counted and dropped.
                if (!source.Equals(manualPeer)) {
                    TraceFloorTransitionPacket(innerType, FloorPacketTraceGate.Source);
                    envSrcMismatch++;
                    if (innerType == 78) envSrcMismatchChunk++;
                    return;
                }
                if (innerType == 78) envChunkToDispatch++;
                TraceFloorTransitionPacket(innerType, FloorPacketTraceGate.Dispatch);
            }
            Peer sender;
            // A coalesced batch is dispatched whole. The client dispatches unconditionally; the
            // host first requires a known peer with an assigned slot.
            if (batchCount != 0) {
                if (IsClient || TryGetClientWorldSender(source, innerType, out sender))
                    DispatchStateCoalescedBatch(packet, source, IsClient, batchCount);
                return;
            }
            // Materializes the inner packet when TryPrepareWorldEnvelope did not copy it. Packed
            // shot records are expanded into a borrowed buffer of the expanded length, types
            // allowed by CanBorrowEnvelopeInner are copied into a borrowed buffer, and all others
            // get a fresh copy.
            byte[] inner = ownedInner;
            if (inner == null) {
                if (ShotRecordLayout.IsPackedAt(packet, innerOffset, envelope.InnerLength, innerType)) {
                    int expanded = ShotRecordLayout.ExpandedLengthAt(packet, innerOffset, innerType);
                    inner = BorrowEnvelopeInnerBuffer(expanded);
                    ShotRecordLayout.ExpandIntoAt(packet, innerOffset, envelope.InnerLength, innerType, inner);
                } else if (CanBorrowEnvelopeInner(innerType)) {
                    inner = BorrowEnvelopeInnerBuffer(envelope.InnerLength);
                    Buffer.BlockCopy(packet, innerOffset, inner, 0, inner.Length);
                } else inner = CopyPacket(packet, innerOffset, envelope.InnerLength);
            }
            // The client routes to HandleWorldPacket and the host to HandleClientWorldPacket.
            if (IsClient) HandleWorldPacket(inner, source);
            else HandleClientWorldPacket(inner, source);
        }

        /// <summary>
        /// Succeeds only while hosting and for a known peer with assignedSlot above 0. Opcode 123
        /// logs the lookup failure for the viewport gate.
        /// </summary>
        bool TryGetClientWorldSender(PeerHandle source, byte opcode, out Peer connection) {
            connection = null;
            if (!hosting || !peers.TryGetValue(source, out connection) || connection.assignedSlot <= 0) {
                if (opcode == 123) ViewportGateRejected("host peer lookup", "hosting=" + hosting + " known=" + peers.ContainsKey(source));
                return false;
            }
            if (opcode == 91) {
                // For opcode 91 the envelope's origin binding must also be nonzero and equal to
                // the peer's, using currentEnvelopeBinding set by DispatchWorldEnvelope.
                if (connection.originBinding == 0 || currentEnvelopeBinding != connection.originBinding) return false;
            }
            // Only an accepted packet resets the peer's lastRx to 0.
            connection.lastRx = 0f;
            return true;
        }
    }
}
