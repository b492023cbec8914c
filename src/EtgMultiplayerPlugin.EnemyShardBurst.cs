/*
 * Records enemy sound events and death-shard debris on the host, sends the shard debris to
 * clients, and replays it there. Harmony prefixes on an audio post and on ZeldaChargeBehavior
 * state changes both lead to CaptureEnemyScriptAudio. That method builds an observation, briefly
 * reserves a journal sequence and passes the observation to ObserveAuthoredAudio. For shards,
 * ShardSpawnPrefix and ShardSpawnPostfix must bracket one SpawnShards call, sharing
 * shardCaptureOwner, shardCaptureActive and shardCaptureBeforeIds to find the new debris. Each new
 * piece becomes a quantized record, batched into packets of up to 16. HandleEnemyShardBurst
 * validates arriving packets, replays each record from the enemy prefab, and parks records it
 * cannot resolve yet in a bounded pending list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rewrites the patched method's IL so that each call to AuthoredAudioNativePost becomes a
        /// call to PostAuthoredAudio. The arguments already pushed for the native call stay on the
        /// stack, and the instance's actor field and site 3 are pushed after them. The labels and
        /// exception blocks of the removed call move to the first new instruction, so branches that
        /// jumped to the old call land at the start of the replacement sequence. All other
        /// instructions pass through unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> FreezeDeathAudioTranspiler(
            IEnumerable<CodeInstruction> original,
            MethodBase __originalMethod)
        {
            // The field is looked up by name on the type that declares the patched method, and
            // ldarg_0 below loads that instance.
            FieldInfo actor = AccessTools.Field(__originalMethod.DeclaringType, "actor");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.opcode == OpCodes.Call &&
                    Equals(instruction.operand, AuthoredAudioNativePost))
                {
                    CodeInstruction closure = new CodeInstruction(OpCodes.Ldarg_0);
                    closure.labels.AddRange(instruction.labels);
                    closure.blocks.AddRange(instruction.blocks);
                    yield return closure;
                    yield return new CodeInstruction(OpCodes.Ldfld, actor);
                    yield return new CodeInstruction(OpCodes.Ldc_I4_3);
                    yield return new CodeInstruction(
                        OpCodes.Call,
                        AccessTools.Method(
                            typeof(EtgMultiplayerPlugin),
                            "PostAuthoredAudio"));
                    continue;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Installs one named static method of this class as a patch on the method returned by
        /// resolve. When prefix is true it goes in the prefix slot; otherwise it goes in the slot
        /// after the postfix, which Harmony uses for transpilers. A null target is turned into
        /// MissingMethodException so that it takes the same logged path as a Harmony failure. The
        /// method returns false instead of throwing, so one failed hook does not stop the others
        /// from being installed.
        /// </summary>
        private bool PatchEnemyScriptAudio(
            Harmony harmony,
            string hook,
            bool prefix,
            Func<MethodInfo> resolve)
        {
            try
            {
                MethodInfo target = resolve();
                if (target == null)
                {
                    throw new MissingMethodException(hook);
                }
                // hook is both the name of the static patch method on this class and the label
                // used in the failure log.
                HarmonyMethod patch = new HarmonyMethod(typeof(EtgMultiplayerPlugin), hook);
                harmony.Patch(
                    target,
                    prefix ? patch : null,
                    null,
                    prefix ? null : patch,
                    null,
                    null);
                return true;
            }
            catch (Exception ex)
            {
                LogBoth("Enemy script audio hook failed: " + hook + " " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Receives the behavior's state value as an object and turns it into its invariant-culture
        /// string, such as an enum member's name, so the state can be compared against plain text
        /// later.
        /// </summary>
        public static void EnemyScriptAudioZeldaPrefix(
            BasicAttackBehavior __instance,
            object state)
        {
            EnemyScriptAudioBehaviorEvent(
                __instance,
                Convert.ToString(state, CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Only the host captures these events, and only while the hook is installed. The behavior
        /// must have an actor that is not a companion, and the behavior-and-state pair must map to
        /// an event. The actor's own GameObject serves as the emitter because a state change has no
        /// separate sound source.
        /// </summary>
        private static void EnemyScriptAudioBehaviorEvent(
            BasicAttackBehavior behavior,
            string state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.enemyScriptAudioHookInstalled)
            {
                return;
            }
            if (!plugin.hosting || plugin.IsClient)
            {
                return;
            }
            if (behavior == null || state == null)
            {
                return;
            }
            AIActor actor = EnemyScriptAudioBehaviorActor(behavior);
            if (actor == null ||
                actor.CompanionOwner != null ||
                actor.gameObject == null)
            {
                return;
            }
            string eventName = EnemyScriptAudioBehaviorEventName(behavior, state);
            if (eventName == null)
            {
                return;
            }
            // The actor is the 3D emitter for the state transition.
            plugin.CaptureEnemyScriptAudio(eventName, actor, actor.gameObject);
        }
        /// <summary>
        /// Reads the private m_aiActor field declared on BehaviorBase and caches its FieldInfo in a
        /// static field. If the lookup fails, the cache stays null, null is returned, and the
        /// lookup is tried again on the next call.
        /// </summary>
        private static AIActor EnemyScriptAudioBehaviorActor(
            BasicAttackBehavior behavior)
        {
            if (behavior == null)
            {
                return null;
            }
            if (enemyScriptAudioActorField == null)
            {
                enemyScriptAudioActorField =
                    typeof(BehaviorBase).GetField(
                        "m_aiActor",
                        BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return enemyScriptAudioActorField == null
                ? null
                : enemyScriptAudioActorField.GetValue(behavior) as AIActor;
        }
        /// <summary>
        /// Only a ZeldaChargeBehavior entering the "Charging" state produces an event, the cube
        /// dash sound. Every other behavior or state returns null, which the caller treats as
        /// nothing to capture.
        /// </summary>
        private static string EnemyScriptAudioBehaviorEventName(
            BasicAttackBehavior behavior,
            string state)
        {
            if (behavior is ZeldaChargeBehavior)
            {
                return state == "Charging"
                    ? "Play_ENM_cube_dash_01"
                    : null;
            }
            return null;
        }
        /// <summary>
        /// A generic prefix that reads the audio post's arguments by position: index 0 must be the
        /// event name string and index 1 the emitter GameObject. Any post made while
        /// authoredAudioNativePlaybackDepth is nonzero is ignored.
        /// </summary>
        public static void EnemyScriptAudioPrefix(object[] __args)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.enemyScriptAudioHookInstalled)
            {
                return;
            }
            if (authoredAudioNativePlaybackDepth != 0)
            {
                return;
            }
            if (!plugin.hosting || plugin.IsClient)
            {
                return;
            }
            if (__args == null || __args.Length < 2)
            {
                return;
            }
            string eventName = __args[0] as string;
            GameObject emitter = __args[1] as GameObject;
            // Because && binds tighter than ||, each event-name test pairs with its own component
            // test. The Dragun thunder event is dropped only when the emitter has a
            // DraGunDeathController, and the lichB explode event only when it has a
            // GunonDeathController. Names that are empty or longer than 256 characters are always
            // dropped.
            if (string.IsNullOrEmpty(eventName) || emitter == null ||
                eventName.Length > 256 ||
                eventName == DragunThunderEvent &&
                emitter.GetComponent(typeof(DraGunDeathController)) != null ||
                eventName ==
                    "Play_BOSS_lichB_explode_01" &&
                emitter.GetComponent(typeof(GunonDeathController)) != null)
            {
                return;
            }
            AIActor actor = EnemyScriptAudioActor(emitter);
            if (actor == null || actor.CompanionOwner != null)
            {
                return;
            }
            plugin.CaptureEnemyScriptAudio(eventName, actor, emitter);
        }
        /// <summary>
        /// Finds the AIActor that owns an emitter. The emitter itself is checked first, then at
        /// most eight ancestors. Any Unity exception during the walk yields null, which the caller
        /// treats as not an enemy sound.
        /// </summary>
        private static AIActor EnemyScriptAudioActor(GameObject emitter)
        {
            if (emitter == null)
            {
                return null;
            }
            try
            {
                AIActor exact = EnemyScriptAudioComponent(emitter);
                if (exact != null)
                {
                    return exact;
                }
                // Walk up a tiny bounded parent chain only.
                Transform ancestor =
                    emitter.transform == null ? null : emitter.transform.parent;
                // For example, an emitter nested three levels below the actor is found at step 2
                // (parent, grandparent, great-grandparent). An actor nine or more levels up is
                // never reached.
                for (int step = 0;
                     ancestor != null && step < 8;
                     ancestor = ancestor.parent, step++)
                {
                    GameObject owner = ancestor.gameObject;
                    if (owner == null)
                    {
                        return null;
                    }
                    AIActor candidate = EnemyScriptAudioComponent(owner);
                    if (candidate != null)
                    {
                        return candidate;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        private static AIActor EnemyScriptAudioComponent(GameObject owner)
        {
            object value = owner.GetComponent(typeof(AIActor));
            return value as AIActor;
        }
        /// <summary>
        /// The prefix tests ignore case, so both "Play_MUS_x" and "mus_x" count as music, along
        /// with the exact name "VOL_MUS". Captured enemy sounds leave out music events.
        /// </summary>
        private static bool EnemyScriptAudioIsMusicEvent(string eventName)
        {
            return eventName.StartsWith(
                       "play_mus_",
                       StringComparison.OrdinalIgnoreCase) ||
                eventName.StartsWith(
                    "stop_mus_",
                    StringComparison.OrdinalIgnoreCase) ||
                eventName.StartsWith("mus_", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eventName, "VOL_MUS", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Turns one enemy sound into an AuthoredAudioObservation for site 3, frame kind 1. The
        /// method gives up without counting when the plugin is a client, the event is music, or no
        /// origin plugin is captured. A missing enemy owner state or an observation that fails
        /// admission increments enemyScriptAudioSkipped. Otherwise the observation is passed to
        /// ObserveAuthoredAudio and counted in enemyScriptAudioCaptured and in
        /// enemyScriptAudioPerId under the owner id.
        /// </summary>
        private void CaptureEnemyScriptAudio(
            string eventName,
            AIActor actor,
            GameObject emitter)
        {
            if (IsClient)
            {
                return;
            }
            if (EnemyScriptAudioIsMusicEvent(eventName))
            {
                return;
            }
            AuthoredAudioOrigin origin = CaptureAuthoredAudioOrigin();
            if (origin.plugin == null)
            {
                return;
            }
            AuthoredAudioEnemyOwner owner =
                CaptureAuthoredAudioEnemyOwner(actor, 3);
            if (owner.state == null)
            {
                enemyScriptAudioSkipped++;
                return;
            }
            AuthoredAudioEmitterOwner lifetime =
                CaptureAuthoredAudioEmitterOwner(emitter);
            // Environment.TickCount can be negative; the unchecked cast maps it onto the full uint
            // range, so createdMs wraps instead of throwing.
            origin.createdMs = unchecked((uint)Environment.TickCount);
            // Reading the transform can throw once the emitter is destroyed; in that case the
            // observation is still sent, marked as having no position.
            try
            {
                Vector3 world = emitter.transform.position;
                origin.x = world.x;
                origin.y = world.y;
                origin.z = world.z;
                origin.positionKnown = true;
            }
            catch (Exception)
            {
                origin.positionKnown = false;
            }
            // Sequences count up from the shared counter: if the counter holds 41, this capture
            // uses 42. At ulong.MaxValue the counter is not advanced and 0 is used instead.
            ulong sequence = authoredAudioSequence == ulong.MaxValue
                ? 0UL
                : ++authoredAudioSequence;
            AuthoredAudioJournal<AuthoredAudioObservation> journal =
                authoredAudioJournal;
            // A sequence is reserved only when the emitter lifetime carries a lease. It is
            // cancelled on both exit paths below once the observation has been handled or
            // rejected.
            if (journal != null && lifetime.lease != null)
            {
                journal.Reserve(sequence);
            }
            AuthoredAudioObservation observation = new AuthoredAudioObservation
            {
                sequence = sequence,
                site = 3,
                playingId = 0U,
                epoch = origin.epoch,
                floor = origin.floor,
                wire = origin.wire,
                eventName = eventName,
                source = actor,
                emitter = emitter,
                owner = owner,
                emitterOwner = lifetime,
                frameKind = 1,
                createdMs = origin.createdMs,
                x = origin.x,
                y = origin.y,
                z = origin.z,
                positionKnown = origin.positionKnown
            };
            if (!AuthoredAudioObservationAdmitted(observation))
            {
                enemyScriptAudioSkipped++;
                if (journal != null)
                {
                    journal.Cancel(sequence);
                }
                return;
            }
            // The in-flight counter is raised around ObserveAuthoredAudio, and the finally block
            // lowers it and cancels the reservation even if that call throws.
            authoredAudioPostsInFlight++;
            try
            {
                ObserveAuthoredAudio(
                    origin,
                    eventName,
                    emitter,
                    actor,
                    3,
                    0U,
                    owner,
                    lifetime,
                    sequence,
                    1);
            }
            finally
            {
                authoredAudioPostsInFlight--;
                if (journal != null)
                {
                    journal.Cancel(sequence);
                }
            }
            enemyScriptAudioCaptured++;
            RememberReinforcementAudio(actor, eventName, sequence);
            int perId;
            enemyScriptAudioPerId.TryGetValue(owner.id, out perId);
            enemyScriptAudioPerId[owner.id] = perId + 1;
            // Only the first eight captures are logged. From the ninth on, the method returns
            // before the log call.
            if (enemyScriptAudioCaptured > 8L)
            {
                return;
            }
            try
            {
                // LogBoth is found by reflection as the instance overload that takes one string;
                // any failure in lookup or invocation is swallowed so that logging cannot stop a
                // capture.
                MethodInfo log = typeof(EtgMultiplayerPlugin).GetMethod(
                    "LogBoth",
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(string) },
                    null);
                if (log != null)
                {
                    log.Invoke(
                        this,
                        new object[] {
                            "enemy script audio captured id=" + owner.id +
                            " event=" + eventName +
                            " captured=" + enemyScriptAudioCaptured +
                            " skipped=" + enemyScriptAudioSkipped
                        });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exposes the capture counter statically, reading 0 when no plugin instance exists.
        /// </summary>
        public static long EnemyScriptAudioCaptured
        {
            get
            {
                return Instance == null ? 0L : Instance.enemyScriptAudioCaptured;
            }
        }
        public static long EnemyScriptAudioSkipped
        {
            get
            {
                return Instance == null ? 0L : Instance.enemyScriptAudioSkipped;
            }
        }
        /// <summary>
        /// Formats the per-owner counts in ascending id order as "id:count" pairs joined by commas.
        /// For example, owners 7 (one sound) and 3 (two sounds) give "3:2,7:1". With no instance or
        /// no entries it returns "-".
        /// </summary>
        public static string EnemyScriptAudioPerId
        {
            get
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null || plugin.enemyScriptAudioPerId.Count == 0)
                {
                    return "-";
                }
                List<int> ids =
                    new List<int>(plugin.enemyScriptAudioPerId.Keys);
                ids.Sort();
                StringBuilder builder = new StringBuilder();
                for (int index = 0; index < ids.Count; index++)
                {
                    if (index > 0)
                    {
                        builder.Append(',');
                    }
                    builder
                        .Append(ids[index])
                        .Append(':')
                        .Append(plugin.enemyScriptAudioPerId[ids[index]]);
                }
                return builder.ToString();
            }
        }
        /// <summary>
        /// shardTraceMode below zero means the environment variable has not been read yet. It is
        /// read once, and only the exact value "1" turns tracing on. Trace output then stops after
        /// 4096 lines, because ShardTrace counts each line it writes.
        /// </summary>
        private bool CanTraceShard()
        {
            if (shardTraceMode < 0)
            {
                string raw = null;
                try { raw = Environment.GetEnvironmentVariable("ETGM_SHARD_TRACE"); }
                catch (Exception) { raw = null; }
                shardTraceMode = raw == "1" ? 1 : 0;
            }
            return shardTraceMode == 1 && shardTraceLines < 4096;
        }

        private void ShardTrace(string line)
        {
            shardTraceLines++;
            LogBoth("[shard] " + line);
        }

        /// <summary>
        /// Tick count as an unchecked uint, used only as a timestamp in trace lines.
        /// </summary>
        private static uint ShardClock()
        {
            return unchecked((uint)Environment.TickCount);
        }

        /// <summary>
        /// Prefers the GUID of a live enemy state, falls back to a recently dead enemy's GUID, and
        /// returns "-" when neither exists.
        /// </summary>
        private string ShardGuidFor(ushort wireId)
        {
            EnemyState state;
            if (enemyStates.TryGetValue(wireId, out state) &&
                state != null &&
                !string.IsNullOrEmpty(state.guid))
            {
                return state.guid;
            }
            string recentGuid = DeadEnemyGuid(wireId);
            return !string.IsNullOrEmpty(recentGuid) ? recentGuid : "-";
        }

        /// <summary>
        /// Scales the force by EnemyShardBurstForceUnits, rounds (Math.Round rounds halves to
        /// even), and clamps to ±32000 so the result fits a short. NaN becomes 0 and infinities
        /// clamp to the limits.
        /// </summary>
        private static short QuantizeShardForce(float value)
        {
            if (float.IsNaN(value)) return 0;
            return unchecked((short)Math.Max(
                -32000f,
                Math.Min(32000f, Math.Round(value * EnemyShardBurstForceUnits))));
        }
        /// <summary>
        /// Stores position in sixteenths of a unit. For example, 12.53 becomes round(200.48) = 200,
        /// which decodes to 12.5 on the client. The clamp limits positions to ±2000 units.
        /// </summary>
        private static short QuantizeShardSpawn(float value)
        {
            if (float.IsNaN(value)) return 0;
            return unchecked((short)Math.Max(
                -32000f,
                Math.Min(32000f, Math.Round(value * 16f))));
        }

        /// <summary>
        /// Serializes records[start..start+count) into one burst packet and returns null if the
        /// count, the range or any record is invalid. The record layout is: id at 0; cluster and
        /// object index at 2 and 3; forceX and forceY at 4 and 6; spawnX and spawnY at 8 and 10;
        /// hostFrame at 12; hostUtcMs at 16; forceZ at 20; height at 22; height boost at 24. Bytes
        /// 26–27 are left zero, and ValidateEnemyShardBurst requires them to be zero.
        /// </summary>
        private static byte[] BuildEnemyShardBurstPacket(
            byte revision,
            List<EnemyShardBurstRecord> records,
            int start,
            int count)
        {
            if (records == null)
            {
                return null;
            }
            if (count <= 0 || count > 41)
            {
                return null;
            }
            if (start < 0 || start + count > records.Count)
            {
                return null;
            }
            // Header is 8 bytes: u32 Magic, the tag 27, a zero byte, the
            // record count and the revision. Each record then takes 28 bytes, so the 41-record
            // maximum is 8 + 28 * 41 = 1156 bytes.
            byte[] packet = new byte[8 + 28 * count];
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 27;
            packet[5] = 0;
            packet[6] = unchecked((byte)count);
            packet[7] = revision;
            for (int index = 0; index < count; index++)
            {
                int o = 8 + index * 28;
                EnemyShardBurstRecord record = records[start + index];
                if (record == null)
                {
                    return null;
                }
                ProjectileWire.WriteUInt16(packet, o, record.id);
                packet[o + 2] = record.cluster;
                packet[o + 3] = record.objectIndex;
                ProjectileWire.WriteUInt16(packet, o + 4, unchecked((ushort)record.forceX));
                ProjectileWire.WriteUInt16(packet, o + 6, unchecked((ushort)record.forceY));
                ProjectileWire.WriteUInt16(packet, o + 8, unchecked((ushort)record.spawnX));
                ProjectileWire.WriteUInt16(packet, o + 10, unchecked((ushort)record.spawnY));
                ProjectileWire.WriteUInt32(packet, o + 12, record.hostFrame);
                ProjectileWire.WriteUInt32(packet, o + 16, record.hostUtcMs);
                ProjectileWire.WriteUInt16(packet, o + 20, unchecked((ushort)record.forceZ));
                ProjectileWire.WriteUInt16(packet, o + 22, record.height);
                ProjectileWire.WriteUInt16(
                    packet,
                    o + 24,
                    unchecked((ushort)record.additionalHeightBoost));
            }
            return packet;
        }

        /// <summary>
        /// Decodes the record at slot index into the given instance in place, overwriting every
        /// wire field, and returns false when the slot would run past the array. Slot 2, for
        /// example, spans bytes 64–91. The caller must keep index below the header's count, because
        /// this method checks only the array length.
        /// </summary>
        private static bool ReadEnemyShardBurstRecord(
            byte[] data,
            int index,
            EnemyShardBurstRecord record)
        {
            if (data == null || record == null || index < 0)
            {
                return false;
            }
            int o = 8 + index * 28;
            if (o + 28 > data.Length)
            {
                return false;
            }
            record.id = BitConverter.ToUInt16(data, o);
            record.cluster = data[o + 2];
            record.objectIndex = data[o + 3];
            record.forceX = BitConverter.ToInt16(data, o + 4);
            record.forceY = BitConverter.ToInt16(data, o + 6);
            record.forceZ = BitConverter.ToInt16(data, o + 20);
            record.height = BitConverter.ToUInt16(data, o + 22);
            record.additionalHeightBoost = BitConverter.ToInt16(data, o + 24);
            record.spawnX = BitConverter.ToInt16(data, o + 8);
            record.spawnY = BitConverter.ToInt16(data, o + 10);
            record.hostFrame = BitConverter.ToUInt32(data, o + 12);
            record.hostUtcMs = BitConverter.ToUInt32(data, o + 16);
            return true;
        }
        /// <summary>
        /// Checks the header and size of a packet that may begin at start inside a larger buffer.
        /// packetLength below zero means the whole array. The packet needs Magic, tag 27, a zero
        /// byte, a count from 1 to 41, the expected revision, a length of exactly 8 + 28·count (two
        /// records need 64), and zero reserved bytes in every record.
        /// </summary>
        private static bool ValidateEnemyShardBurst(
            byte[] data,
            byte revision,
            int start = 0,
            int packetLength = -1)
        {
            if (packetLength < 0)
            {
                packetLength = data == null ? 0 : data.Length;
            }
            if (data == null || packetLength < 8)
            {
                return false;
            }
            if (BitConverter.ToUInt32(data, start) != Magic)
            {
                return false;
            }
            if (data[start + 4] != 27)
            {
                return false;
            }
            if (data[start + 5] != 0)
            {
                return false;
            }
            int count = data[start + 6];
            if (count <= 0 || count > 41)
            {
                return false;
            }
            if (data[start + 7] != revision)
            {
                return false;
            }
            if (packetLength != 8 + 28 * count)
            {
                return false;
            }
            for (int index = 0; index < count; index++)
            {
                int o = 8 + index * 28;
                if (BitConverter.ToUInt16(data, start + o + 26) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Host-only map from a dying GameObject's instance id to its wire id, so the shard postfix
        /// can still find the id after the enemy has been retired. At 512 entries the whole map is
        /// cleared rather than trimmed, and lookups for cleared owners fall back to
        /// EnemyIdForActor.
        /// </summary>
        internal void NoteDeathShardOwner(int deathInstance, ushort wireId)
        {
            if (!hosting || deathInstance == 0)
            {
                return;
            }
            if (shardDeathWireIds.Count >= 512)
            {
                shardDeathWireIds.Clear();
            }
            shardDeathWireIds[deathInstance] = wireId;
        }

        /// <summary>
        /// Returns the owner's wire id, or -1 when the actor, its GameObject or a usable id cannot
        /// be found. An id recorded at death takes priority. Otherwise the id from EnemyIdForActor
        /// must lie between 0 and TrapOwnerFamily inclusive.
        /// </summary>
        private int ShardWireIdFor(SpawnShardsOnDeath owner)
        {
            if (owner == null)
            {
                return -1;
            }
            AIActor actor = null;
            try { actor = owner.aiActor; }
            catch (Exception) { actor = null; }
            if (actor == null || actor.gameObject == null)
            {
                return -1;
            }
            int instance = actor.gameObject.GetInstanceID();
            ushort known;
            if (shardDeathWireIds.TryGetValue(instance, out known))
            {
                // Already resolved at death; reuse it verbatim.
                return known;
            }
            int bounded = EnemyIdForActor(actor);
            if (bounded < 0 || bounded > TrapOwnerFamily)
            {
                return -1;
            }
            return bounded;
        }

        // Host-side snapshot of the debris present before SpawnShards runs.
        public static void ShardSpawnPrefix(SpawnShardsOnDeath __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || __instance == null)
            {
                return;
            }
            // The owner is recorded and the capture opened before the snapshot, so the postfix can
            // check that it is closing the same SpawnShardsOnDeath. Earlier snapshot ids are
            // cleared first so they cannot hide debris from this pass.
            plugin.shardCaptureOwner = __instance;
            plugin.shardCaptureActive = true;
            plugin.shardCaptureBeforeIds.Clear();
            // The instance ids of every existing debris object form the "before" set; anything the
            // postfix finds outside this set counts as created by SpawnShards.
            List<DebrisObject> before = StaticReferenceManager.AllDebris;
            if (before == null)
            {
                return;
            }
            for (int index = 0; index < before.Count; index++)
            {
                if (before[index] != null && before[index].gameObject != null)
                {
                    plugin.shardCaptureBeforeIds.Add(before[index].gameObject.GetInstanceID());
                }
            }
        }

        // Turns newly created debris into records and captures the applied
        // impulse after a completed SpawnShards pass.
        public static void ShardSpawnPostfix(SpawnShardsOnDeath __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.shardCaptureActive ||
                plugin.shardCaptureOwner == null)
            {
                return;
            }
            if (!object.ReferenceEquals(plugin.shardCaptureOwner, __instance))
            {
                // A different owner finished while the capture stayed open;
                // abandon it rather than transmit unrelated debris.
                plugin.shardCaptureActive = false;
                return;
            }
            // The capture closes before any early return below, so a failed id lookup never leaves
            // it open for a later owner.
            plugin.shardCaptureActive = false;
            int ownerWire = plugin.ShardWireIdFor(__instance);
            if (ownerWire < 0)
            {
                return;
            }
            int clusterCount = __instance.shardClusters == null ? 0 :
                __instance.shardClusters.Length;
            List<DebrisObject> after = StaticReferenceManager.AllDebris;
            if (after == null)
            {
                return;
            }
            // fresh counts every new debris piece that resolved to a slot, and consumed counts
            // those actually recorded, at most 16 per pass; pieces beyond the cap are only
            // counted.
            int consumed = 0;
            int fresh = 0;
            for (int index = 0; index < after.Count; index++)
            {
                DebrisObject debris = after[index];
                if (debris == null || debris.gameObject == null ||
                    plugin.shardCaptureBeforeIds.Contains(debris.gameObject.GetInstanceID()))
                {
                    continue;
                }
                byte clusterIndex;
                byte objectIndex;
                if (!plugin.ResolveShardSlot(
                        __instance,
                        debris,
                        clusterCount,
                        out clusterIndex,
                        out objectIndex))
                {
                    continue;
                }
                fresh++;
                if (consumed >= 16)
                {
                    continue;
                }
                // The impulse is read back from the debris after SpawnShards has triggered it, so
                // the client receives the force that was actually applied.
                Vector3 applied = plugin.ShardTriggerForce(debris);
                Vector3 spawn = debris.transform.position;
                EnemyShardBurstRecord record = new EnemyShardBurstRecord();
                record.id = unchecked((ushort)ownerWire);
                record.cluster = clusterIndex;
                record.objectIndex = objectIndex;
                record.forceX = QuantizeShardForce(applied.x);
                record.forceY = QuantizeShardForce(applied.y);
                record.forceZ = QuantizeShardForce(applied.z);
                // Height and boost use the death-drop quantizers, and ReplayShardRecord decodes
                // both values by dividing by 1000.
                record.height = EnemyDeathDropWire.QuantizeHeight(
                    StartingHeightOf(debris));
                record.additionalHeightBoost =
                    EnemyDeathDropWire.QuantizeAdditionalHeightBoost(
                        debris.additionalHeightBoost);
                record.spawnX = QuantizeShardSpawn(spawn.x);
                record.spawnY = QuantizeShardSpawn(spawn.y);
                record.hostFrame = unchecked((uint)Time.frameCount);
                // Milliseconds since the Unix epoch, truncated to 32 bits, so the value wraps
                // instead of overflowing.
                record.hostUtcMs = unchecked((uint)(
                    (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0,
                        DateTimeKind.Utc)).TotalMilliseconds));
                // Adding the record can flush the batch on its own once 16 records are waiting.
                plugin.CaptureShardRecord(record);
                plugin.shardBurstsCaptured++;
                consumed++;
            }
            // For example, 20 new pieces with 16 recorded add 4 to shardCapTruncated.
            if (fresh > consumed)
            {
                plugin.shardCapTruncated += fresh - consumed;
                if (plugin.CanTraceShard())
                {
                    plugin.ShardTrace(
                        "truncated id=" + ownerWire +
                        " guid=" + plugin.ShardGuidFor(unchecked((ushort)ownerWire)) +
                        " fresh=" + fresh + " captured=" + consumed +
                        " cap=" + 16 +
                        " tc=" + ShardClock());
                }
            }
            // Sends whatever is left of this pass at once instead of waiting for the batch to
            // fill.
            if (consumed > 0)
            {
                plugin.FlushShardBurstBatch();
            }
            plugin.LogShardCaptureOnce(consumed);
        }

        /// <summary>
        /// Appends one host record to the outgoing batch, writing a trace line first when tracing
        /// is on, and sends a packet as soon as 16 records are queued.
        /// </summary>
        private void CaptureShardRecord(EnemyShardBurstRecord record)
        {
            if (CanTraceShard())
            {
                ShardTrace(
                    "tx id=" + record.id +
                    " guid=" + ShardGuidFor(record.id) +
                    " cluster=" + record.cluster +
                    " object=" + record.objectIndex +
                    " hframe=" + record.hostFrame +
                    " tc=" + ShardClock());
            }
            shardBurstBatch.Add(record);
            if (shardBurstBatch.Count >= 16)
            {
                FlushShardBurstBatch();
            }
        }


        /// <summary>
        /// Sends the queued records in packets of at most 16 each, in order. For example, 20 queued
        /// records go out as 16 and then 4. A failed broadcast adds that packet's count to
        /// shardDropped and stops the loop. Only records that were sent are removed, so after a
        /// failed second packet the last 4 records stay queued for the next flush.
        /// </summary>
        private void FlushShardBurstBatch()
        {
            if (shardBurstBatch.Count == 0)
            {
                return;
            }
            int sent = 0;
            while (sent < shardBurstBatch.Count)
            {
                int count = Math.Min(
                    16,
                    shardBurstBatch.Count - sent);
                if (count > 41)
                {
                    count = 41;
                }
                // WireRevision is used as the revision byte, and HandleEnemyShardBurst
                // validates against the same value.
                byte[] packet = BuildEnemyShardBurstPacket(
                    WireRevision,
                    shardBurstBatch,
                    sent,
                    count);
                if (packet == null)
                {
                    break;
                }
                if (!BroadcastWorldPacket(packet))
                {
                    shardDropped += count;
                    break;
                }
                shardRecordsSent += count;
                sent += count;
            }
            if (sent > 0)
            {
                shardBurstBatch.RemoveRange(
                    0,
                    Math.Min(sent, shardBurstBatch.Count));
            }
        }

        /// <summary>
        /// Logs the first completed capture only. It reads shardCaptureOwner, which the postfix
        /// leaves set after closing the capture, and prints -1 for the cluster count when there are
        /// no clusters.
        /// </summary>
        private void LogShardCaptureOnce(int captured)
        {
            if (shardHookLogged)
            {
                return;
            }
            shardHookLogged = true;
            LogBoth(
                "SHARD-FX capture first wireId=" + ShardWireIdFor(shardCaptureOwner) +
                " newDebris=" + captured +
                " clusters=" + (shardCaptureOwner == null ||
                    shardCaptureOwner.shardClusters == null
                    ? - 1
                    : shardCaptureOwner.shardClusters.Length));
        }

        // Resolves a fresh debris to its nested (cluster, debrisIndex) by
        // matching the shard's own authoring name ("<name>(Clone)") against
        // the authored slots.
        private bool ResolveShardSlot(
            SpawnShardsOnDeath owner,
            DebrisObject debris,
            int clusterCount,
            out byte clusterIndex,
            out byte objectIndex)
        {
            // The out values are zeroed first, so a false return leaves slot (0, 0) behind, which
            // the caller ignores.
            clusterIndex = 0;
            objectIndex = 0;
            if (owner.shardClusters == null)
            {
                return false;
            }
            string actual = debris.gameObject.name;
            for (int c = 0; c < owner.shardClusters.Length; c++)
            {
                ShardCluster cluster = owner.shardClusters[c];
                if (cluster == null || cluster.clusterObjects == null)
                {
                    continue;
                }
                for (int o = 0; o < cluster.clusterObjects.Length; o++)
                {
                    DebrisObject pattern = cluster.clusterObjects[o];
                    if (pattern == null || pattern.gameObject == null)
                    {
                        continue;
                    }
                    // A debris object matches a pattern when its name equals "<name>(Clone)" or
                    // simply starts with the pattern's name. The first match in
                    // cluster-then-object order wins.
                    string expected = pattern.gameObject.name + "(Clone)";
                    if (!string.Equals(
                            expected,
                            actual,
                            StringComparison.Ordinal) &&
                        !actual.StartsWith(
                            pattern.gameObject.name,
                            StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Indices above 255 are not encoded. The search continues
                    // past such a match.
                    if (c <= 255 &&
                        o <= 255)
                    {
                        clusterIndex = unchecked((byte)c);
                        objectIndex = unchecked((byte)o);
                        return true;
                    }
                }
            }
            // With exactly one cluster holding one object, any remaining debris is assigned slot
            // (0, 0) even though its name did not match.
            if (clusterCount == 1 &&
                owner.shardClusters[0] != null &&
                owner.shardClusters[0].clusterObjects != null &&
                owner.shardClusters[0].clusterObjects.Length == 1)
            {
                // Unambiguous single authored debris (and tolerant of Unity's
                // own rename of the clone): no ordering inference is involved.
                clusterIndex = 0;
                objectIndex = 0;
                return true;
            }
            return false;
        }

        // The applied impulse: m_velocity * Mathf.Max(0.01f, inertialMass),
        // read after SpawnShards ran; zero when the private field cannot be read.
        private Vector3 ShardTriggerForce(DebrisObject debris)
        {
            // The private m_velocity field is looked up on each call; if the field is missing or
            // reading it throws, the force is zero. For example, a velocity of (2, 0, 0) with
            // inertialMass 0 gives (0.02, 0, 0), because mass is raised to at least 0.01.
            try
            {
                FieldInfo velocity =
                    AccessTools.Field(typeof (DebrisObject), "m_velocity");
                if (velocity == null)
                {
                    return Vector3.zero;
                }
                Vector3 v = (Vector3)velocity.GetValue(debris);
                return v * Mathf.Max(0.01f, debris.inertialMass);
            }
            catch (Exception)
            {
                return Vector3.zero;
            }
        }
        private void HandleEnemyShardBurst(byte[] data)
        {
            // Only the connected client consumes burst replay.
            if (!IsClient)
            {
                return;
            }
            // The packet is rejected as a whole when any header field or the length is wrong, and
            // shardInvalid counts one failure for it.
            if (!ValidateEnemyShardBurst(
                    data,
                    WireRevision,
                    0,
                    -1))
            {
                shardInvalid++;
                return;
            }
            // The header's count byte at offset 6 is safe to use here because validation has
            // already matched it to the packet length.
            int count = data[6];
            for (int index = 0; index < count; index++)
            {
                // Read each slot into a reusable scratch record; a bad slot
                // drops here and the batch continues.
                EnemyShardBurstRecord staged = shardBurstScratch;
                if (!ReadEnemyShardBurstRecord(data, index, staged))
                {
                    shardInvalid++;
                    continue;
                }
                shardRecordsReceived++;
                bool replayed = ReplayShardRecord(staged);
                if (CanTraceShard())
                {
                    ShardTrace(
                        "rx id=" + staged.id +
                        " guid=" + ShardGuidFor(staged.id) +
                        " cluster=" + staged.cluster +
                        " object=" + staged.objectIndex +
                        " hframe=" + staged.hostFrame +
                        " ok=" + (replayed ? 1 : 0) +
                        " pending=" + (replayed ? 0 : 1) +
                        " tc=" + ShardClock());
                }
                // A record that cannot be replayed yet is kept for six seconds of unscaled time. A
                // new scratch object is then allocated because the pending list now owns this one.
                // When the list already holds 256 records, the record is dropped and the scratch
                // is reused.
                if (!replayed)
                {
                    if (shardBurstPending.Count >= 256)
                    {
                        shardDropped++;
                        continue;
                    }
                    staged.expiresAt = Time.unscaledTime + 6.0f;
                    shardBurstPending.Add(staged);
                    shardBurstScratch = new EnemyShardBurstRecord();
                }
            }
        }
        private bool ReplayShardRecord(EnemyShardBurstRecord record)
        {
            // Live-arrival replay: an unresolved record counts as missing once
            // and becomes the pending tail.
            return ReplayShardRecord(record, true);
        }
        /// <summary>
        /// Rebuilds one shard on the client from the enemy prefab's SpawnShardsOnDeath authoring.
        /// The cluster and object indices pick the debris pattern, which is spawned at the decoded
        /// position and triggered with the decoded impulse. Every failure returns false and adds
        /// missingDelta to shardReplayMissing; with countMissing false nothing is added, but the
        /// result is the same.
        /// </summary>
        private bool ReplayShardRecord(
            EnemyShardBurstRecord record,
            bool countMissing)
        {
            // countMissing selects the accounting only.
            int missingDelta = countMissing ? 1 : 0;
            int frame0 = Time.frameCount;
            AIActor proto = ShardPrefabFor(record.id);
            if (proto == null)
            {
                shardReplayMissing += missingDelta;
                return false;
            }
            SpawnShardsOnDeath emitter = proto.GetComponent<SpawnShardsOnDeath>();
            if (emitter == null || emitter.shardClusters == null ||
                record.cluster >= emitter.shardClusters.Length)
            {
                shardReplayMissing += missingDelta;
                return false;
            }
            ShardCluster cluster = emitter.shardClusters[record.cluster];
            if (cluster == null || cluster.clusterObjects == null ||
                record.objectIndex >= cluster.clusterObjects.Length)
            {
                shardReplayMissing += missingDelta;
                return false;
            }
            DebrisObject pattern = cluster.clusterObjects[record.objectIndex];
            if (pattern == null || pattern.gameObject == null)
            {
                shardReplayMissing += missingDelta;
                return false;
            }
            // Positions decode from sixteenths: spawnX 200 gives x = 12.5. Depth is always set to
            // 0.
            Vector3 spawnAt = new Vector3(
                record.spawnX / 16.0f,
                record.spawnY / 16.0f,
                0.0f);
            Vector3 impulse = new Vector3(
                record.forceX / EnemyShardBurstForceUnits,
                record.forceY / EnemyShardBurstForceUnits,
                record.forceZ / EnemyShardBurstForceUnits);
            GameObject instance = SpawnManager.SpawnDebris(
                pattern.gameObject,
                spawnAt,
                Quaternion.identity);
            if (instance == null)
            {
                shardReplayMissing += missingDelta;
                return false;
            }
            DebrisObject debris = instance.GetComponent<DebrisObject>();
            if (debris == null)
            {
                shardReplayMissing += missingDelta;
                return false;
            }
            // Height and boost decode from thousandths: 1500 becomes 1.5. A cluster
            // rotationMultiplier of zero or less is replaced by 1.
            float height = record.height / 1000.0f;
            float rotation = cluster.rotationMultiplier > 0f ?
                cluster.rotationMultiplier : 1.0f;
            // The boost is assigned after Trigger, so the received value overrides whatever
            // Trigger leaves in that field.
            debris.Trigger(impulse, height, rotation);
            debris.additionalHeightBoost =
                record.additionalHeightBoost / 1000.0f;
            int elapsed = Time.frameCount - frame0;
            if (elapsed > shardReplayFrameMax)
            {
                shardReplayFrameMax = elapsed;
            }
            shardReplays++;
            return true;
        }
        /// <summary>
        /// Finds the enemy prefab for a wire id by GUID: first from the live enemy state, then from
        /// the dead-enemy record. It returns null when neither has a GUID or when loading throws,
        /// and the caller counts that as a missing record.
        /// </summary>
        private AIActor ShardPrefabFor(ushort wireId)
        {
            string guid = null;
            EnemyState state;
            if (enemyStates.TryGetValue((int)wireId, out state) && state != null)
            {
                guid = state.guid;
            }
            if (string.IsNullOrEmpty(guid))
            {
                // A burst can arrive after the death postfix already retired
                // this instance; fall back to the retired GUID.
                guid = DeadEnemyGuid(wireId);
            }
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }
            try
            {
                return EnemyDatabase.GetOrLoadByGuid(guid);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
