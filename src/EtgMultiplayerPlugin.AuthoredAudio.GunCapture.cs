/*
 * Captures Wwise audio posts so that gun sounds of the local primary player, and the game
 * manager's volume-duck events, become sequenced observations that can be checked again later.
 * Harmony prefixes on event posts and on switch changes filter the calls and pass them to the
 * observe methods. A transpiler reroutes a patched method's single native PostEvent call through
 * PostAuthoredAudio, which also feeds the gun path. Each observation needs a tenure (a token for
 * one gun held by the primary player) and an origin that ties it to the current session epoch,
 * floor and wire id. Each observation takes a sequence number, may be reserved and then completed
 * or cancelled in the journal, and is stored in a 256-slot ring kept sorted by sequence.
 * authoredAudioNativePlaybackDepth and authoredAudioPostsInFlight stop the plugin's own native
 * posts from being observed twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using Dungeonator;
using FullInspector;
using Pathfinding;
using Brave.BulletScript;
using InControl;
using BepInEx.Bootstrap;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stopwatch ticks and call count added up across PostAuthoredAudio calls, including
        /// fast-path calls.
        /// </summary>
        internal long aaHookTicks;
        internal int aaHookCalls;
        /// <summary>
        /// Only switch changes in this group reach AuthoredAudioObserveGunSwitch.
        /// </summary>
        private const string AuthoredAudioSwitchGroup = "WPN_Guns";
        /// <summary>
        /// The native post method that AuthoredAudioSiteTranspiler must find exactly once in a
        /// patched method.
        /// </summary>
        private static readonly MethodInfo AuthoredAudioNativePost;
        /// <summary>
        /// Ring buffer of up to 256 observations in ascending sequence order, starting at the head
        /// index and holding count entries.
        /// </summary>
        private AuthoredAudioObservation[] authoredAudioObservations;
        private int authoredAudioObservationHead;
        private int authoredAudioObservationCount;
        /// <summary>
        /// Non-zero while PostAuthoredAudio is inside its native post; both gun prefixes ignore
        /// calls while it is set.
        /// </summary>
        private int authoredAudioPostsInFlight;
        /// <summary>
        /// Last sequence handed out; 0 marks no sequence and is refused by validation.
        /// </summary>
        private ulong authoredAudioSequence;
        private long authoredAudioObserved;
        private long authoredAudioReplaced;
        private long authoredAudioRefused;
        /// <summary>
        /// Epoch, floor and wire of the last origin capture; a change to any of them clears capture
        /// state first.
        /// </summary>
        private uint authoredAudioCaptureEpoch;
        private int authoredAudioCaptureFloor;
        private bool authoredAudioCaptureReady;
        /// <summary>
        /// Source of tenure tokens; each new tenure takes the next value, so tokens never repeat
        /// within one plugin instance.
        /// </summary>
        private long authoredAudioGunTenureCounter;
        /// <summary>
        /// Tenure recorded by the last duck play event, consumed by the following duck stop.
        /// </summary>
        private AuthoredAudioGunTenure authoredAudioDuckLowerTenure;
        private static bool authoredAudioGunHooksReady;
        private static bool authoredAudioGunEventReady;
        private static bool authoredAudioGunSwitchReady;
        private static bool authoredAudioDuckReady;
        /// <summary>
        /// Maps OpCode.Value to its OpCode; two-byte opcodes are keyed by their full 0xFExx value
        /// cast to short, which matches how the IL scanner builds its keys.
        /// </summary>
        private static readonly Dictionary<short, OpCode> AuthoredAudioOpcodes;
        private bool sessionStarted;
        private AuthoredAudioJournal<AuthoredAudioObservation> authoredAudioJournal;
        /// <summary>
        /// Keyed by the gun object; a gun has at most one tenure, and replacing it makes older
        /// sources stale.
        /// </summary>
        private readonly Dictionary<UnityEngine.Object, AuthoredAudioGunTenure> authoredAudioGunTenures = new Dictionary<UnityEngine.Object, AuthoredAudioGunTenure>();

        private static Dictionary<short, OpCode> AuthoredAudioBuildOpcodes()
        {
            Dictionary<short, OpCode> table = new Dictionary<short, OpCode>();
            // Reads every public static OpCode field so the scanner can recognise any opcode
            // defined by System.Reflection.Emit.
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                OpCode opcode = (OpCode)field.GetValue(null);
                table[opcode.Value] = opcode;
            }
            return table;
        }

        // Scans a method's IL for a Ldstr of the given literal; unknown opcodes fail closed.
        private static bool AuthoredAudioMethodContainsString(MethodInfo method, string literal)
        {
            try
            {
                MethodBody body = method.GetMethodBody();
                if (body == null) return false;
                byte[] il = body.GetILAsByteArray();
                if (il == null) return false;
                int offset = 0;
                while (offset < il.Length)
                {
                    // A 0xFE byte starts a two-byte opcode: for example, bytes FE 01 become key
                    // 0xFE01 and the offset moves past both bytes before the operand is sized.
                    short opcodeValue = il[offset];
                    if (opcodeValue == (short)0xFE && offset + 1 < il.Length)
                    {
                        opcodeValue = (short)(0xFE00 | il[offset + 1]);
                        offset += 2;
                    }
                    else
                    {
                        offset += 1;
                    }
                    OpCode opcode;
                    // An unknown opcode means the rest of the stream cannot be parsed, so the scan
                    // answers false.
                    if (!AuthoredAudioOpcodes.TryGetValue(opcodeValue, out opcode)) return false;
                    int operandSize = AuthoredAudioOperandSize(opcode, il, offset);
                    // Ldstr carries a 4-byte metadata string token, resolved against the method's
                    // own module; a resolve failure only skips this candidate.
                    if (opcode == OpCodes.Ldstr && operandSize == 4)
                    {
                        int token = BitConverter.ToInt32(il, offset);
                        string resolved = null;
                        try { resolved = method.Module.ResolveString(token); }
                        catch (Exception) { resolved = null; }
                        if (resolved == literal) return true;
                    }
                    // A negative size comes from an unknown operand type or a truncated switch
                    // table, so parsing stops with false.
                    if (operandSize < 0) return false;
                    offset += operandSize;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int AuthoredAudioOperandSize(OpCode opcode, byte[] il, int index)
        {
            switch (opcode.OperandType)
            {
                case OperandType.InlineNone: return 0;
                case OperandType.ShortInlineVar: return 1;
                case OperandType.InlineVar: return 2;
                case OperandType.ShortInlineBrTarget:
                // Short branch targets and short integer operands are both a single byte.
                case OperandType.ShortInlineI: return 1;
                case OperandType.ShortInlineR: return 4;
                case OperandType.InlineSwitch:
                    if (index + 4 > il.Length) return -1;
                    // A switch operand is a 4-byte count followed by that many 4-byte targets; a
                    // count of 3 gives 4 + 12 = 16 bytes.
                    return 4 + 4 * BitConverter.ToInt32(il, index);
                case OperandType.InlineBrTarget:
                case OperandType.InlineField:
                case OperandType.InlineI:
                case OperandType.InlineMethod:
                case OperandType.InlineSig:
                case OperandType.InlineString:
                case OperandType.InlineTok:
                case OperandType.InlineType: return 4;
                case OperandType.InlineI8:
                case OperandType.InlineR: return 8;
                default: return -1;
            }
        }

        /// <summary>
        /// Harmony passes positional arguments as __0 and __1: the event name and the emitter
        /// object.
        /// </summary>
        private static void AuthoredAudioGunPostPrefix(string __0, GameObject __1)
        {
            // A non-zero depth means the plugin itself is posting natively, so the call is not
            // observed again.
            if (authoredAudioNativePlaybackDepth != 0) return;
            EtgMultiplayerPlugin plugin = Instance;
            // PostAuthoredAudio observes its own gun posts after the native call, so prefix calls
            // made during that call are skipped.
            if (plugin == null || !authoredAudioGunHooksReady || plugin.authoredAudioPostsInFlight != 0) return;
            string eventName = __0;
            GameObject emitter = __1;
            if (string.IsNullOrEmpty(eventName) || emitter == null || eventName.Length > 256) return;
            plugin.AuthoredAudioObserveGunPost(eventName, emitter);
        }

        private static void AuthoredAudioGunSwitchPrefix(string __0, string __1, GameObject __2)
        {
            if (authoredAudioNativePlaybackDepth != 0) return;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !authoredAudioGunHooksReady || plugin.authoredAudioPostsInFlight != 0) return;
            string group = __0;
            string state = __1;
            GameObject emitter = __2;
            // Only WPN_Guns switch states up to 256 characters on a real emitter pass.
            if (group != AuthoredAudioSwitchGroup || string.IsNullOrEmpty(state) || state.Length > 256 || emitter == null) return;
            plugin.AuthoredAudioObserveGunSwitch(state, emitter);
        }

        private void AuthoredAudioObserveGunPost(string eventName, GameObject emitter)
        {
            // Weapon events are matched by ordinal prefix and need a gun on the emitter owned by
            // the primary player; they are published as site 5.
            if (eventName.StartsWith("Play_WPN_", StringComparison.Ordinal) || eventName.StartsWith("Stop_WPN_", StringComparison.Ordinal))
            {
                if (!authoredAudioGunEventReady) return;
                AuthoredAudioOrigin origin;
                AuthoredAudioGunTenure tenure = AuthoredAudioTenureForEmitter(emitter, out origin);
                if (tenure == null) return;
                AuthoredAudioPublishGunEvent(tenure, origin, eventName, emitter, 5, 1, false);
                return;
            }
            // Apart from weapon events, only the two volume-lower events are kept, and only when
            // posted on the game manager's own object; they are published as site 6.
            if (eventName != "play_state_volume_lower_01" && eventName != "stop_state_volume_lower_01") return;
            if (!authoredAudioDuckReady) return;
            GameObject gameManagerObject = AuthoredAudioGameManagerObject();
            if (!ReferenceEquals(emitter, gameManagerObject)) return;
            AuthoredAudioOrigin duckOrigin;
            AuthoredAudioGunTenure duckTenure = AuthoredAudioDuckTenure(eventName, out duckOrigin);
            if (duckTenure == null) return;
            AuthoredAudioPublishGunEvent(duckTenure, duckOrigin, eventName, emitter, 6, 1, false);
        }

        private void AuthoredAudioObserveGunSwitch(string state, GameObject emitter)
        {
            AuthoredAudioOrigin origin;
            AuthoredAudioGunTenure tenure = AuthoredAudioTenureForEmitter(emitter, out origin);
            // A tenure republishes a switch only when the state differs from the last one seen; a
            // new tenure starts with no state, so its first switch is always sent.
            if (tenure == null || tenure.lastSwitch == state) return;
            tenure.lastSwitch = state;
            AuthoredAudioPublishGunEvent(tenure, origin, state, emitter, 5, 5, true);
        }

        private void AuthoredAudioPublishGunEvent(AuthoredAudioGunTenure tenure, AuthoredAudioOrigin origin, string eventName, GameObject emitter, int site, byte frameKind, bool usesStateAsName)
        {
            if (origin.plugin == null) return;
            // The position comes from the gun's transform, not from the emitter; without a
            // readable position nothing is published.
            GameObject gun = AuthoredAudioGunObject(tenure.gun);
            if (gun == null) return;
            float x = 0f, y = 0f, z = 0f;
            bool positionKnown = false;
            try
            {
                Vector3 position = gun.transform.position;
                x = position.x;
                y = position.y;
                z = position.z;
                positionKnown = true;
            }
            catch (Exception) { positionKnown = false; }
            if (!positionKnown) return;
            // Pre-increments the counter; once it reaches ulong.MaxValue every later event gets 0,
            // which validation refuses.
            ulong sequence = authoredAudioSequence != ulong.MaxValue ? authoredAudioSequence += 1UL : 0UL;
            AuthoredAudioGunSource gunSource = AuthoredAudioGunSourceOf(tenure);
            // A journal slot is reserved only when the source has both a gun and an emitter lease;
            // without one, the observation is still published but has no journal entry.
            bool reserved = gunSource.gun != null && gunSource.emitterLease != null && sequence != 0UL;
            if (reserved) authoredAudioJournal.Reserve(sequence);
            // sourceKind 2 marks duck events (site 6) and 1 marks gun events; createdMs is the
            // tick count cast to uint, so it wraps.
            AuthoredAudioObservation observation = new AuthoredAudioObservation
            {
                sequence = sequence,
                site = (byte)site,
                playingId = 0U,
                epoch = origin.epoch,
                floor = origin.floor,
                wire = origin.wire,
                eventName = eventName,
                source = null,
                emitter = emitter,
                owner = default(AuthoredAudioEnemyOwner),
                emitterOwner = new AuthoredAudioEmitterOwner { emitter = emitter, tracker = null, lease = tenure.emitterLeaseKey },
                createdMs = (uint)Environment.TickCount,
                x = x,
                y = y,
                z = z,
                positionKnown = positionKnown,
                sourceKind = site == 6 ? (byte)2 : (byte)1,
                frameKind = frameKind,
                gunSource = gunSource
            };
            // A refused observation releases its reservation so the journal does not wait for a
            // sequence that will never complete.
            if (!AuthoredAudioGunObservationValid(observation, emitter, eventName, sequence, usesStateAsName))
            {
                if (reserved) authoredAudioJournal.Cancel(sequence);
                authoredAudioRefused++;
                return;
            }
            if (reserved) authoredAudioJournal.Complete(sequence, observation);
            PublishAuthoredAudioObservation(observation);
        }

        private static AuthoredAudioGunSource AuthoredAudioGunSourceOf(AuthoredAudioGunTenure tenure)
        {
            return new AuthoredAudioGunSource
            {
                slot = tenure.slot,
                gunId = tenure.gunId,
                tenureToken = tenure.token,
                player = tenure.player,
                gun = tenure.gun,
                ownerLease = tenure.ownerLeaseKey,
                emitterLease = tenure.emitterLeaseKey,
                guid = tenure.guid
            };
        }

        private static Gun AuthoredAudioLocalPlayerGun()
        {
            PlayerController player = AuthoredAudioPrimaryPlayer();
            return player != null ? player.CurrentGun : null;
        }

        // A stop keeps the tenure of its own play while that tenure is still current;
        // otherwise it falls back to the primary player's current gun.
        private AuthoredAudioGunTenure AuthoredAudioDuckTenure(string eventName, out AuthoredAudioOrigin origin)
        {
            origin = default(AuthoredAudioOrigin);
            if (eventName == "play_state_volume_lower_01")
            {
                AuthoredAudioGunTenure tenure = AuthoredAudioTenureForGun(AuthoredAudioLocalPlayerGun(), out origin);
                authoredAudioDuckLowerTenure = tenure;
                return tenure;
            }
            AuthoredAudioGunTenure lower = authoredAudioDuckLowerTenure;
            authoredAudioDuckLowerTenure = null;
            // The tenure is checked again after CaptureAuthoredAudioOrigin, because that capture
            // can call ClearAuthoredAudioCapture before returning.
            if (lower != null && AuthoredAudioGunSourceCurrent(AuthoredAudioGunSourceOf(lower)))
            {
                origin = CaptureAuthoredAudioOrigin();
                if (origin.plugin == null) return null;
                if (AuthoredAudioGunSourceCurrent(AuthoredAudioGunSourceOf(lower))) return lower;
            }
            return AuthoredAudioTenureForGun(AuthoredAudioLocalPlayerGun(), out origin);
        }

        private static void AuthoredAudioGunDiagnostic(string message)
        {
            AuthoredAudioGunLog("AUDIO-HOOK " + message);
        }

        private static void AuthoredAudioEmitGunCapabilities(bool gun, bool switchReady, bool duck)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Logs one line, for example "AUDIO-CAPS role=host gun=1 switch=0 duck=1"; the role
            // reads client only when an instance exists and IsClient is true.
            AuthoredAudioGunLog("AUDIO-CAPS role=" + (plugin != null && plugin.IsClient ? "client" : "host")
                + " gun=" + (gun ? 1 : 0) + " switch=" + (switchReady ? 1 : 0) + " duck=" + (duck ? 1 : 0));
        }

        private static void AuthoredAudioGunLog(string message)
        {
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null) return;
                // LogBoth is looked up by reflection each time; any failure, or having no
                // instance, drops the message silently.
                MethodInfo log = typeof(EtgMultiplayerPlugin).GetMethod("LogBoth", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                if (log != null) log.Invoke(plugin, new object[] { message });
            }
            catch (Exception) { }
        }

        private bool AuthoredAudioGunObservationValid(AuthoredAudioObservation observation, GameObject emitter, string eventName, ulong sequence, bool usesStateAsName)
        {
            // Sequence 0, an empty or over-long name, or a plugin that is no longer the active
            // instance rejects the event.
            if (!ReferenceEquals(Instance, this) || !sessionStarted || sequence == 0UL || emitter == null || string.IsNullOrEmpty(eventName) || eventName.Length > 256) return false;
            if (observation.site != 5 && observation.site != 6) return false;
            // The origin's epoch, floor and wire must still equal the live session values, and the
            // gun source must still hold its current tenure token.
            if (observation.epoch != sessionEpoch || observation.floor != AuthoredAudioOriginFloor() || observation.wire != wireSessionId) return false;
            if (!AuthoredAudioGunSourceCurrent(observation.gunSource)) return false;
            if (!usesStateAsName && observation.site == 6 && observation.eventName != "play_state_volume_lower_01" && observation.eventName != "stop_state_volume_lower_01") return false;
            return true;
        }

        private void PublishAuthoredAudioObservation(AuthoredAudioObservation observation)
        {
            // Inserts by sequence: for head 10 and count 3 with sequences 4, 7, 9 in slots 10 to
            // 12, sequence 8 shifts 9 into slot 13, stops at 7, and lands in slot 12.
            if (authoredAudioObservations == null) authoredAudioObservations = new AuthoredAudioObservation[256];
            authoredAudioObserved++;
            ulong sequence = observation.sequence;
            // When the ring is full, the replaced counter rises even if the new entry is then
            // dropped for being older than the oldest stored sequence; otherwise the oldest entry
            // is evicted.
            if (authoredAudioObservationCount == 256)
            {
                authoredAudioReplaced++;
                if (sequence < authoredAudioObservations[authoredAudioObservationHead].sequence) return;
                authoredAudioObservationHead = (authoredAudioObservationHead + 1) % 256;
                authoredAudioObservationCount--;
            }
            int index = authoredAudioObservationCount;
            while (index > 0)
            {
                int previous = (authoredAudioObservationHead + index - 1) % 256;
                // The shift stops at the first smaller sequence; an equal sequence is shifted, so
                // the new entry goes before it.
                if (authoredAudioObservations[previous].sequence < sequence) break;
                authoredAudioObservations[(authoredAudioObservationHead + index) % 256] = authoredAudioObservations[previous];
                index--;
            }
            int target = (authoredAudioObservationHead + index) % 256;
            authoredAudioObservations[target] = observation;
            authoredAudioObservationCount++;
        }

        private static GameObject AuthoredAudioGunObject(UnityEngine.Object gun)
        {
            // Unity's overloaded null check also treats destroyed components as null.
            Component component = gun as Component;
            return component != null ? component.gameObject : null;
        }

        private AuthoredAudioGunTenure AuthoredAudioTenureForEmitter(GameObject emitter, out AuthoredAudioOrigin origin)
        {
            return AuthoredAudioTenureForGun(emitter.GetComponent<Gun>(), out origin);
        }

        /// <summary>
        /// Only a gun whose current owner is the primary player gets a tenure; a host uses slot 0,
        /// while a client must have a slot from 1 to 3.
        /// </summary>
        private AuthoredAudioGunTenure AuthoredAudioTenureForGun(Gun gun, out AuthoredAudioOrigin origin)
        {
            origin = default(AuthoredAudioOrigin);
            if (gun == null) return null;
            PlayerController player = gun.CurrentOwner as PlayerController;
            if (player == null || !ReferenceEquals(player, AuthoredAudioPrimaryPlayer())) return null;
            int slot = IsClient ? mySlot : 0;
            if (IsClient && (slot <= 0 || slot > 3)) return null;
            int gunId = gun.PickupObjectId;
            // The pickup id must lie from 0 to TrapOwnerFamily, which also keeps the ushort cast
            // below in range.
            if (gunId < 0 || gunId > TrapOwnerFamily) return null;
            // The origin is captured before the lookup, so an invalid session returns null even
            // when a tenure already exists.
            origin = CaptureAuthoredAudioOrigin();
            if (origin.plugin == null) return null;
            AuthoredAudioGunTenure tenure;
            // Reuses the stored tenure only if slot, gun, player and id all still match; otherwise
            // a new token replaces it.
            if (authoredAudioGunTenures.TryGetValue(gun, out tenure) && tenure.slot == slot && ReferenceEquals(tenure.gun, gun) && ReferenceEquals(tenure.player, player) && tenure.gunId == gunId)
            {
                return tenure;
            }
            // For slot 2, gun id 15 and token 7, the guid is "s2:g15:t7".
            long token = authoredAudioGunTenureCounter += 1L;
            tenure = new AuthoredAudioGunTenure
            {
                slot = slot,
                gunId = (ushort)gunId,
                token = token,
                player = player,
                gun = gun,
                guid = "s" + slot + ":g" + gunId + ":t" + token
            };
            authoredAudioGunTenures[gun] = tenure;
            return tenure;
        }

        private static PlayerController AuthoredAudioPrimaryPlayer()
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            return manager != null ? manager.PrimaryPlayer : null;
        }

        private static GameObject AuthoredAudioGameManagerObject()
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            return manager != null ? manager.gameObject : null;
        }

        private static int AuthoredAudioPluginLocalSlot()
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null ? plugin.mySlot : 0;
        }

        private int AuthoredAudioOriginFloor()
        {
            // Clients use their own floor counter and the host uses hostFloorCounter; the origin,
            // validation and capture key all read it here.
            return IsClient ? myFloor : hostFloorCounter;
        }

        /// <summary>
        /// A source stays current only while its token and identity fields equal the tenure stored
        /// now for its gun, so any replacement makes it stale.
        /// </summary>
        private bool AuthoredAudioGunSourceCurrent(AuthoredAudioGunSource source)
        {
            if (source.gun == null || source.player == null) return false;
            AuthoredAudioGunTenure tenure;
            if (!authoredAudioGunTenures.TryGetValue(source.gun, out tenure)) return false;
            return tenure.slot == source.slot && tenure.token == source.tenureToken && tenure.gunId == source.gunId
                && ReferenceEquals(tenure.gun, source.gun) && ReferenceEquals(tenure.player, source.player);
        }

        // sound-only: drops tenures whose gun was destroyed or whose ownership changed off the
        // primary player.
        private void AuthoredAudioValidateGunTenures()
        {
            // Drops tenures whose gun was destroyed, whose owner is no longer the primary player,
            // or that belong to another player object.
            if (authoredAudioGunTenures.Count == 0) return;
            PlayerController expectedOwner = AuthoredAudioPrimaryPlayer();
            List<UnityEngine.Object> remove = null;
            foreach (KeyValuePair<UnityEngine.Object, AuthoredAudioGunTenure> pair in authoredAudioGunTenures)
            {
                Gun gun = pair.Value.gun as Gun;
                if (gun == null
                    || expectedOwner == null
                    || !ReferenceEquals(gun.CurrentOwner, expectedOwner)
                    || !ReferenceEquals(expectedOwner, pair.Value.player))
                {
                    // Keys are collected first because a Dictionary cannot be changed while it is
                    // being enumerated.
                    if (remove == null) remove = new List<UnityEngine.Object>();
                    remove.Add(pair.Key);
                }
            }
            if (remove == null) return;
            foreach (UnityEngine.Object key in remove) authoredAudioGunTenures.Remove(key);
            // The pending duck tenure is cleared if its tenure was just removed, so a later stop
            // falls back to the current gun.
            if (authoredAudioDuckLowerTenure != null
                && !authoredAudioGunTenures.ContainsValue(authoredAudioDuckLowerTenure))
                authoredAudioDuckLowerTenure = null;
        }

        private bool AuthoredAudioObservationAdmitted(AuthoredAudioObservation observation)
        {
            // sourceKind 0 comes from the enemy-owned path and needs an owner state plus an
            // emitter lease; gun kinds need a gun and an emitter lease.
            if (observation.sourceKind == 0) return observation.owner.state != null && observation.emitterOwner.lease != null;
            return observation.gunSource.gun != null && observation.gunSource.emitterLease != null;
        }

        private bool AuthoredAudioObservationCurrent(AuthoredAudioObservation observation)
        {
            if (observation.sourceKind == 0)
            {
                // An owner that was terminal at capture is checked only by floor and by lease
                // identity; otherwise the full enemy-owner check runs, and the emitter owner must
                // match in both cases.
                return (observation.terminalAtCapture
                        ? observation.owner.floor == hostFloorCounter && ReferenceEquals(observation.owner.state.authoredAudioLease, observation.owner.lease)
                        : AuthoredAudioEnemyOwnerCurrent(observation.owner, observation.source, observation.site))
                    && AuthoredAudioEmitterOwnerCurrent(observation.emitterOwner, observation.emitter);
            }
            if (observation.sourceKind != 1 && observation.sourceKind != 2) return false;
            if (!AuthoredAudioGunSourceCurrent(observation.gunSource)) return false;
            return observation.site == 5 || observation.site == 6;
        }

        private static bool AuthoredAudioNativeSetSwitch(string group, string state, GameObject emitter)
        {
            // The depth is raised around the call so this switch change does not return through
            // the switch prefix, and it is restored in finally even on exceptions.
            if (!authoredAudioGunSwitchReady || emitter == null) return false;
            int oldDepth = authoredAudioNativePlaybackDepth;
            authoredAudioNativePlaybackDepth = oldDepth + 1;
            try { return AkSoundEngine.SetSwitch(group, state, emitter) == AKRESULT.AK_Success; }
            catch (Exception) { return false; }
            finally { authoredAudioNativePlaybackDepth = oldDepth; }
        }

        private static void AuthoredAudioBeginNativePlayback()
        {
            authoredAudioNativePlaybackDepth++;
        }

        private static void AuthoredAudioEndNativePlayback()
        {
            if (authoredAudioNativePlaybackDepth > 0) authoredAudioNativePlaybackDepth--;
        }

        public static IEnumerable<CodeInstruction> AuthoredAudioSiteTranspiler(IEnumerable<CodeInstruction> original, MethodBase __originalMethod)
        {
            // The patched method is matched against sites 1 to 4; if several match, the last one
            // wins, and no match throws so the patch fails.
            byte site = 0;
            for (byte candidate = 1; candidate <= 4; candidate++)
                if (Equals(__originalMethod, AuthoredAudioSite(candidate))) site = candidate;
            if (site == 0) throw new InvalidOperationException("Unrecognized authored audio callsite");
            List<CodeInstruction> instructions = new List<CodeInstruction>();
            int posts = 0;
            foreach (CodeInstruction instruction in original)
            {
                // Instructions are copied so the rewrite does not change Harmony's input list.
                instructions.Add(new CodeInstruction(instruction));
                if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, AuthoredAudioNativePost)) posts++;
            }
            if (posts != 1) throw new InvalidOperationException("Authored audio requires exactly one native PostEvent call");
            for (int index = 0; index < instructions.Count; index++)
            {
                CodeInstruction instruction = instructions[index];
                if (instruction.opcode != OpCodes.Call || !Equals(instruction.operand, AuthoredAudioNativePost)) continue;
                // After the two arguments already pushed for the native post, argument 0 and the
                // site number are pushed, fitting PostAuthoredAudio(eventName, emitter, source,
                // site).
                CodeInstruction emitter = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception-block starts move to the new first instruction so branches
                // and try regions begin before the added loads; end-of-block markers stay on the
                // call.
                emitter.labels.AddRange(instruction.labels); instruction.labels.Clear();
                for (int block = instruction.blocks.Count - 1; block >= 0; block--)
                    if (instruction.blocks[block].blockType != ExceptionBlockType.EndExceptionBlock)
                    { emitter.blocks.Insert(0, instruction.blocks[block]); instruction.blocks.RemoveAt(block); }
                instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "PostAuthoredAudio");
                instructions.Insert(index, emitter);
                instructions.Insert(index + 1, new CodeInstruction(OpCodes.Ldc_I4, (int)site));
                break;
            }
            return instructions;
        }

        private AuthoredAudioOrigin CaptureAuthoredAudioOrigin()
        {
            // Capture needs a started session owned by this instance, a non-zero epoch and a set
            // wire id; any failed check returns a default origin whose plugin is null.
            if (!authoredAudioCaptureReady || !sessionStarted || !ReferenceEquals(Instance, this) || sessionEpoch == 0 || wireSessionId == Guid.Empty) return default(AuthoredAudioOrigin);
            // A peer that is neither a client nor hosting captures nothing, and a client also
            // needs a local slot above 0.
            if (!IsClient && !hosting) return default(AuthoredAudioOrigin);
            int floor = AuthoredAudioOriginFloor();
            if (floor <= 0) return default(AuthoredAudioOrigin);
            if (IsClient && AuthoredAudioPluginLocalSlot() <= 0) return default(AuthoredAudioOrigin);
            // The first capture after an epoch, floor or wire change clears earlier capture state
            // before recording the new key.
            if (authoredAudioCaptureEpoch != sessionEpoch || authoredAudioCaptureFloor != floor || authoredAudioCaptureWire != wireSessionId)
            {
                ClearAuthoredAudioCapture();
                authoredAudioCaptureEpoch = sessionEpoch;
                authoredAudioCaptureFloor = floor;
                authoredAudioCaptureWire = wireSessionId;
            }
            return new AuthoredAudioOrigin { plugin = this, lease = authoredAudioCaptureLease, epoch = sessionEpoch, floor = floor, wire = wireSessionId };
        }

        public static uint PostAuthoredAudio(string eventName, GameObject emitter, UnityEngine.Object source, int site)
        {
            long start = Stopwatch.GetTimestamp();
            EtgMultiplayerPlugin plugin = Instance;
            // On a client, sources under a NativeEnemyQuarantine object are silenced: nothing is
            // posted and 0 is returned.
            if (plugin != null && plugin.IsClient && IsQuarantinedAuthoredAudioSource(source)) return 0;
            // GetEnvironmentVariable returns null when the variable is unset, so clients take this
            // path unless ETGM_AUDIO_FAST is exactly "0"; it posts directly and only records
            // timing.
            if (plugin != null && plugin.IsClient && Environment.GetEnvironmentVariable("ETGM_AUDIO_FAST") != "0")
            {
                uint fastPlaying = AkSoundEngine.PostEvent(eventName, emitter);
                plugin.aaHookTicks += Stopwatch.GetTimestamp() - start;
                plugin.aaHookCalls++;
                return fastPlaying;
            }
            AuthoredAudioOrigin origin = plugin == null ? default(AuthoredAudioOrigin) : plugin.CaptureAuthoredAudioOrigin();
            // Each capture depends on the one before it: no origin gives no enemy owner, and no
            // owner gives no emitter owner or position.
            AuthoredAudioEnemyOwner owner = origin.plugin == null ? default(AuthoredAudioEnemyOwner) : plugin.CaptureAuthoredAudioEnemyOwner(source, site);
            AuthoredAudioEmitterOwner emitterOwner = owner.state == null ? default(AuthoredAudioEmitterOwner) : CaptureAuthoredAudioEmitterOwner(emitter);
            origin.createdMs = (uint)Environment.TickCount;
            if (emitterOwner.lease != null)
            {
                try
                {
                    Vector3 position = emitter.transform.position;
                    origin.x = position.x;
                    origin.y = position.y;
                    origin.z = position.z;
                    origin.positionKnown = true;
                }
                catch (Exception) { origin.positionKnown = false; }
            }
            ulong sequence = origin.plugin != null && plugin.authoredAudioSequence != ulong.MaxValue ? plugin.authoredAudioSequence += 1UL : 0UL;
            AuthoredAudioJournal<AuthoredAudioObservation> journal = origin.plugin == null ? null : plugin.authoredAudioJournal;
            // Reserves only for enemy-owned posts that also have an emitter lease.
            if (journal != null && owner.state != null && emitterOwner.lease != null) journal.Reserve(sequence);
            // Raised before the native post so the gun prefixes ignore this call while it runs.
            if (origin.plugin != null) origin.plugin.authoredAudioPostsInFlight++;
            uint playing;
            try
            {
                AuthoredAudioBeginNativePlayback();
                try { playing = AkSoundEngine.PostEvent(eventName, emitter); }
                finally { AuthoredAudioEndNativePlayback(); }
                if (origin.plugin != null) origin.plugin.ObserveAuthoredAudio(origin, eventName, emitter, source, site, playing, owner, emitterOwner, sequence, 1);
            }
            finally
            {
                // Runs even if the post or the observation throws, so the in-flight count and
                // timing stay balanced.
                if (origin.plugin != null) origin.plugin.authoredAudioPostsInFlight--;
                if (journal != null) journal.Cancel(sequence);
                if (plugin != null) { plugin.aaHookTicks += Stopwatch.GetTimestamp() - start; plugin.aaHookCalls++; }
            }
            // Posts without an enemy owner go to the gun path here, because the gun prefix skipped
            // them while the post was in flight.
            if (plugin != null && owner.state == null && authoredAudioNativePlaybackDepth == 0 && authoredAudioGunHooksReady
                && plugin.authoredAudioPostsInFlight == 0 && !string.IsNullOrEmpty(eventName) && emitter != null && eventName.Length <= 256)
                plugin.AuthoredAudioObserveGunPost(eventName, emitter);
            return playing;
        }

        private static bool IsQuarantinedAuthoredAudioSource(UnityEngine.Object source)
        {
            Component component = source as Component;
            if (component == null) return false;
            // Walks up from the source through every parent to the root; a quarantine component
            // anywhere on that path matches.
            for (Transform node = component.transform; node != null; node = node.parent)
            {
                if (node.GetComponent<NativeEnemyQuarantine>() != null) return true;
            }
            return false;
        }

    }
}
