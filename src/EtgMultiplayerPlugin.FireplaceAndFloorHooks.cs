/*
 * Keeps fireplaces, deferred floor loads, the Resourceful Rat maze and several Ark and Past
 * interactions consistent between a host and its clients. The host broadcasts each fireplace's
 * native flags whenever one is interacted with and every 0.75 s. Clients store the newest state
 * per fireplace and replay whatever native actions their own copy lacks. Clients may also ask the
 * host to interact on their behalf, and the host checks the request before acting. Floor-load
 * requests refused on a client are parked per kind and later consumed, dropped or rearmed by floor
 * generation. InstallFloorHooks wires the Harmony prefixes and postfixes defined here and in
 * sibling methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Floors with this scene name are the only ones whose maze solution is required by
        /// RequireRatSolution and replaced by ResourcefulRatSolutionPrefix.
        /// </summary>
        private const string ResourcefulRatScene = "ss_resourcefulrat";

        /// <summary>
        /// Client-side record of the newest host state per fireplace id. HandleFireplaceState caps
        /// it at 64 entries, and TickFireplaces walks it round-robin.
        /// </summary>
        private readonly List<FireplaceTerminal> fireplaceTerminals = new List<FireplaceTerminal>();
        /// <summary>
        /// Sum of the non-negative frame deltas since ClearFireplaces. Both the host publish
        /// schedule and each terminal's retryAt are measured against it.
        /// </summary>
        private float fireplaceClock;
        /// <summary>
        /// Clock time of the next periodic host broadcast, always set 0.75 s after the last one.
        /// </summary>
        private float fireplacePublishAt;
        /// <summary>
        /// Round-robin position into fireplaceTerminals. It is wrapped to 0 before indexing, so a
        /// shrunken list cannot be overrun.
        /// </summary>
        private int fireplaceCursor;
        /// <summary>
        /// Host publish counter. Zero is skipped on wrap, so a published sequence is never 0.
        /// </summary>
        private uint fireplaceSequence;
        /// <summary>
        /// Compared ordinally and case-sensitively by IsPastScene. It must be assigned before that
        /// method runs, because its Length is read without a null check.
        /// </summary>
        private static readonly string[] PastSceneNames;
        /// <summary>
        /// Counts Ark interactions refused on a client. Only the first three refusals are logged.
        /// </summary>
        private long pastDoorRefusals;
        // Bounded queue for native floor-load requests rejected before the party follows the host.
        // Each request is deferred to deferredFloorRequest[kind]; a newer request of the same kind
        // supersedes the older one and never grows the queue.
        private readonly DeferredFloorRequest[] deferredFloorRequest = new DeferredFloorRequest[3];
        // Queue accounting (see ConsumeDeferredFloorRequests / ClearDeferredFloorRequests).
        private long deferredFloorEnqueued;
        private long deferredFloorSuperseded;
        private long deferredFloorConsumed;
        /// <summary>
        /// Counts requests kept by ConsumeDeferredFloorRequests because their floor is still ahead
        /// of the loaded generation.
        /// </summary>
        private long deferredFloorRearm;
        private long deferredFloorCleared;
        /// <summary>
        /// Caps the enqueue and rearm log lines at eight in total. Consumed and cleared lines are
        /// always logged.
        /// </summary>
        private long deferredFloorLogs;

        /// <summary>
        /// Read by GuidePastDogGoingNutsPrefix. If this field info is null, the dog is treated as
        /// missing and the native coroutine is skipped.
        /// </summary>
        private static readonly FieldInfo GuidePastDogField;

        /// <summary>
        /// Set to true when ConsumeDeferredFloorRequests keeps a request for a later follow load.
        /// </summary>
        private bool pendingStartSeen;

        /// <summary>
        /// Host-only reaction to a fireplace interaction. It broadcasts the new state at once, so
        /// clients do not wait for the next 0.75 s tick. Clients, non-hosts, sessions not yet
        /// started and unready scenes do nothing.
        /// </summary>
        public static void FireplaceInteractPostfix(FireplaceController __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || p.IsClient || !p.hosting || !p.EnvironmentSceneReady()) return;
            FireplaceBinding b = FindFireplaceBinding(__instance); if (b != null) p.PublishFireplace(b);
        }
        /// <summary>
        /// Client side of a fireplace interaction. It sends one request per fireplace id at a time
        /// and returns silently without a transport or peer.
        /// </summary>
        private void SendFireplaceRequest(FireplaceController fireplace)
        {
            if (!TransportReady || !HasManualPeer) return;
            int id = EnvironmentId(9, fireplace);
            // Skips sending when a request for this id is already awaiting a reply.
            foreach (ClientEnvironmentRequest pending in pendingEnvironmentRequests.Values) if (pending.id == id) return;
            // Also skips when an identical id sits in the raw send queue; the id is the Int32 at
            // byte offset 8 of each queued packet.
            foreach (byte[] queued in pendingEnvironmentSends) if (BitConverter.ToInt32(queued, 8) == id) return;
            // Zero is skipped, so a sequence of 0 never goes out. Example: with the counter at
            // uint.MaxValue, the first increment wraps to 0 and the second gives 1.
            uint sequence = ++environmentRequestCounter; if (sequence == 0) sequence = ++environmentRequestCounter;
            Vector3 p = fireplace.transform.position;
            FireplaceEvent value = new FireplaceEvent{Id=id,Sequence=sequence,Slot=mySlot,X=p.x,Y=p.y};
            DispatchEnvironmentRequest(FireplaceWire.Build(Magic, WireRevision, true, value), id, sequence);
        }

        /// <summary>
        /// Host-side check of a client fireplace request. The checks run in a fixed order: wire,
        /// slot, downed state, position, binding, room, range. The result is 1 when applied, 3 when
        /// rejected or failed, and 4 when the player is out of range and waitForPosition is true,
        /// so the caller can retry once the position catches up.
        /// </summary>
        private byte ApplyFireplaceRequest(byte[] packet, int slot, bool waitForPosition = false)
        {
            FireplaceEvent value = default(FireplaceEvent);
            if (IsClient || !hosting || !EnvironmentSceneReady() || !FireplaceWire.TryRead(packet, Magic, WireRevision, true, out value))
                return RejectFireplaceRequest("context-or-wire", value, slot, null, null);
            // The slot written in the packet must match the slot the packet arrived from.
            if (value.Slot != slot) return RejectFireplaceRequest("slot", value, slot, null, null);
            if (IsCoopDown(slot)) return RejectFireplaceRequest("down", value, slot, null, null);
            Vector2 p; if (!TryCoopPosition(slot, out p)) return RejectFireplaceRequest("position-unavailable", value, slot, null, null);
            if (!IsFinite(p.x) || !IsFinite(p.y)) return RejectFireplaceRequest("position-nonfinite", value, slot, p, null);
            FireplaceBinding binding = FindFireplaceBinding(value); if (binding == null) return RejectFireplaceRequest("binding", value, slot, p, null);
            // The player must be standing in the same room as the fireplace, not merely near it.
            if (((Vector3)p).GetAbsoluteRoom() != binding.room) return RejectFireplaceRequest("room", value, slot, p, binding);
            // The player must be less than 1 world unit from the fireplace. Example: a distance of
            // 0.99 passes; 1.0 rejects, or returns 4 when waiting for position.
            if (binding.fireplace.GetDistanceToPoint(p) >= 1f) return waitForPosition ? (byte)4 : RejectFireplaceRequest("range", value, slot, p, binding);
            try
            {
                // The native interaction runs with the host's primary player as the interactor,
                // not the requesting client's player.
                binding.fireplace.Interact(GameManager.Instance.PrimaryPlayer);
                // The request counts as done only if bit 2 of the native flags is set after the
                // interaction.
                if ((FireplaceNativeFlags(binding) & 2) == 0) return RejectFireplaceRequest("native-incomplete", value, slot, p, binding);
                PublishFireplace(binding);
                return 1;
            }
            catch (Exception caught) { EnvironmentLogThrottled("fireplace-request", "Fireplace native request failed: " + caught.Message); return 3; }
        }

        /// <summary>
        /// Logs one rejection throttled under a per-reason key and always returns 3. Floats use the
        /// invariant "R" format so they round-trip. Any exception while formatting is swallowed, so
        /// logging cannot turn a rejection into a crash.
        /// </summary>
        private byte RejectFireplaceRequest(string reason, FireplaceEvent value, int slot, Vector2? position, FireplaceBinding binding)
        {
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                string p = position == null ? "none" : position.Value.x.ToString("R", inv) + "," + position.Value.y.ToString("R", inv);
                string dist = position == null || binding == null ? "none" : binding.fireplace.GetDistanceToPoint(position.Value).ToString("R", inv);
                string flags = binding == null ? "none" : FireplaceNativeFlags(binding).ToString(inv);
                EnvironmentLogThrottled("fireplace-reject-" + reason, "Fireplace request rejected reason=" + reason + " id=" + value.Id + " txn=" + value.Sequence + " slot=" + slot + " wireSlot=" + value.Slot + " object=" + value.X.ToString("R", inv) + "," + value.Y.ToString("R", inv) + " position=" + p + " distance=" + dist + " flags=" + flags + " registeredBindings=" + fireplaceBindings.Count);
            }
            catch (Exception) { }
            return 3;
        }
        /// <summary>
        /// Broadcasts the host's current native flags for one fireplace with a fresh non-zero
        /// sequence. Slot is left at its default because this is state, not a request.
        /// </summary>
        private void PublishFireplace(FireplaceBinding binding)
        {
            Vector3 p = binding.fireplace.transform.position; uint sequence = ++fireplaceSequence; if (sequence == 0) sequence = ++fireplaceSequence;
            FireplaceEvent value = new FireplaceEvent{Id=EnvironmentId(9, binding.fireplace),Sequence=sequence,X=p.x,Y=p.y,Flags=FireplaceNativeFlags(binding)};
            BroadcastWorldPacket(FireplaceWire.Build(Magic, WireRevision, false, value));
        }
        /// <summary>
        /// Client handler for host fireplace state. An existing terminal is replaced only when
        /// FireplaceWire.Supersedes accepts the newer value, which discards stale or reordered
        /// packets. Unknown ids are added until 64 are tracked and ignored after that. When the
        /// scene is ready and the fireplace is found, the state is replayed at once rather than
        /// waiting for TickFireplaces.
        /// </summary>
        private void HandleFireplaceState(byte[] packet)
        {
            FireplaceEvent value; if (!IsClient || !sessionStarted || !FireplaceWire.TryRead(packet, Magic, WireRevision, false, out value)) return;
            FireplaceTerminal terminal = null; foreach (FireplaceTerminal existing in fireplaceTerminals) if (existing.value.Id == value.Id) { if (FireplaceWire.Supersedes(existing.value, value)) existing.value = value; terminal = existing; break; }
            if (terminal == null && fireplaceTerminals.Count < 64) { terminal = new FireplaceTerminal{value=value}; fireplaceTerminals.Add(terminal); }
            if (terminal != null && EnvironmentSceneReady()) { FireplaceBinding binding = FindFireplaceBinding(terminal.value); if (binding != null) { try { ReplayFireplace(terminal, binding); } catch(Exception caught) { EnvironmentLogThrottled("fireplace-replay", "Fireplace native replay failed: " + caught.Message); } } }
        }
        /// <summary>
        /// Replays only the flag bits the host has and the local fireplace lacks. Example: host
        /// flags 3 and local flags 1 give 2, so only Interact runs. Bit 1 calls the extinguish
        /// method by reflection, and bit 2 calls Interact. replayingFireplace is restored in
        /// finally, so a nested or failing replay leaves the outer value intact.
        /// </summary>
        private void ReplayFireplace(FireplaceTerminal terminal, FireplaceBinding binding)
        {
            bool previous = replayingFireplace; replayingFireplace = true;
            try { byte flags = (byte)(terminal.value.Flags & ~FireplaceNativeFlags(binding)); if ((flags & 1) != 0) fireplaceExtinguishMethod.Invoke(binding.fireplace, null); if ((flags & 2) != 0) binding.fireplace.Interact(GameManager.Instance.PrimaryPlayer); }
            finally { replayingFireplace = previous; }
        }
        /// <summary>
        /// Does nothing outside a started session, in an unready scene, or on a peer that is
        /// neither client nor host.
        /// </summary>
        private void TickFireplaces(float dt)
        {
            if (!sessionStarted || !EnvironmentSceneReady() || (!IsClient && !hosting)) return;
            fireplaceClock += Math.Max(0f, dt);
            // The host rebroadcasts every fireplace binding still in the world every 0.75 s. This
            // lets late or lossy clients converge without any acknowledgement.
            if (!IsClient) { if (fireplaceClock < fireplacePublishAt) return; fireplacePublishAt = fireplaceClock + .75f; foreach (FireplaceBinding binding in fireplaceBindings) if (FireplaceBindingInWorld(binding)) PublishFireplace(binding); return; }
            // On a client, at most 8 due terminals are replayed per tick. count limits the loop to
            // one pass over the list. Example: with 20 terminals all due, one tick replays indices
            // 0–7 and leaves the cursor at 8; the next tick handles 8–15.
            int budget = 8, count = fireplaceTerminals.Count;
            while (count-- > 0 && budget > 0)
            {
                // Terminals not yet due are skipped without spending budget. Each replayed
                // terminal waits 0.75 s before its next attempt, even if its fireplace cannot be
                // found.
                if (fireplaceCursor >= fireplaceTerminals.Count) fireplaceCursor = 0; FireplaceTerminal terminal = fireplaceTerminals[fireplaceCursor++]; if (terminal.retryAt > fireplaceClock) continue; budget--; terminal.retryAt = fireplaceClock + .75f;
                FireplaceBinding binding = FindFireplaceBinding(terminal.value); if (binding == null) continue; try { ReplayFireplace(terminal, binding); } catch(Exception caught) { EnvironmentLogThrottled("fireplace-replay", "Fireplace native replay failed: " + caught.Message); }
            }
        }
        /// <summary>
        /// Resets all fireplace sync state, so the next host publish uses sequence 1 and the next
        /// periodic broadcast happens on the first tick.
        /// </summary>
        private void ClearFireplaces() { fireplaceTerminals.Clear(); fireplaceClock = fireplacePublishAt = 0f; fireplaceCursor = 0; fireplaceSequence = 0; replayingFireplace = false; }
        /// <summary>
        /// Kind 0 and 1 map to the delayed loaders, and any other value is reported as
        /// LoadCustomLevel.
        /// </summary>
        private string DeferredFloorKindName(byte kind)
        {
            return kind == 0 ? "DelayedLoadNextLevel" : (kind == 1 ? "DelayedLoadCustomLevel" : "LoadCustomLevel");
        }

        /// <summary>
        /// Number of occupied kind slots, from 0 to 3.
        /// </summary>
        private int DeferredFloorPending()
        {
            int n = 0;
            for (int i = 0; i < deferredFloorRequest.Length; i++)
                if (deferredFloorRequest[i] != null) n++;
            return n;
        }

        /// <summary>
        /// Parks one refused native floor load per kind, which must be 0–2 because it indexes the
        /// array. Only the session epoch and the client's current floor are stored. delay and
        /// custom appear only in the log. A second request of the same kind reuses the slot and
        /// counts as superseded, but every call still counts as enqueued.
        /// </summary>
        private void DeferNativeFloorRequest(byte kind, float delay, string custom)
        {
            DeferredFloorRequest req = deferredFloorRequest[kind];
            if (req == null)
            {
                req = new DeferredFloorRequest();
                deferredFloorRequest[kind] = req;
            }
            else
            {
                deferredFloorSuperseded++;
            }
            req.kind = kind;
            req.epoch = sessionEpoch;
            req.floor = myFloor;
            deferredFloorEnqueued++;
            if (deferredFloorLogs < 8)
            {
                deferredFloorLogs++;
                LogBoth("FLOOR-DEFERRED pending=" + DeferredFloorPending() + " kind=" + DeferredFloorKindName(kind) +
                    " reason=no-follow-window epoch=" + req.epoch + " floor=" + req.floor +
                    " delay=" + delay.ToString("0.00") + (string.IsNullOrEmpty(custom) ? "" : " scene=" + custom) +
                    " superseded=" + deferredFloorSuperseded + " consumed=" + deferredFloorConsumed + " enqueued=" + deferredFloorEnqueued);
            }
        }

        /// <summary>
        /// Settles each parked request after a load of loadedGeneration. Requests from another
        /// session epoch are dropped, and requests whose floor is at or below the loaded generation
        /// are consumed. Newer ones stay parked and rearm the follow timer. Example: a request
        /// stored at floor 5 is kept after generation 4 loads and consumed after generation 5.
        /// </summary>
        private void ConsumeDeferredFloorRequests(int loadedGeneration, string where)
        {
            if (deferredFloorRequest == null) return;
            for (int i = 0; i < deferredFloorRequest.Length; i++)
            {
                DeferredFloorRequest req = deferredFloorRequest[i];
                if (req == null) continue;
                if (req.epoch != sessionEpoch)
                {
                    deferredFloorRequest[i] = null;
                    deferredFloorCleared++;
                    LogBoth("FLOOR-DEFERRED-CLEARED pending=" + DeferredFloorPending() + " kind=" + DeferredFloorKindName(req.kind) +
                        " reason=cross-epoch epoch=" + req.epoch + " session=" + sessionEpoch + " at=" + where +
                        " cleared=" + deferredFloorCleared);
                    continue;
                }
                if (req.floor <= loadedGeneration)
                {
                    deferredFloorRequest[i] = null;
                    deferredFloorConsumed++;
                    LogBoth("FLOOR-DEFERRED-CONSUMED pending=" + DeferredFloorPending() + " kind=" + DeferredFloorKindName(req.kind) +
                        " floor=" + req.floor + " generation=" + loadedGeneration + " epoch=" + req.epoch + " at=" + where);
                    continue;
                }
                deferredFloorRearm++;
                // Resetting followLoadTimer and setting pendingStartSeen rearms the follow-load
                // path while the request remains parked.
                followLoadTimer = 0f;
                pendingStartSeen = true;
                if (deferredFloorLogs < 8)
                {
                    deferredFloorLogs++;
                    LogBoth("FLOOR-DEFERRED-REPLAY-ARMED pending=" + DeferredFloorPending() + " kind=" + DeferredFloorKindName(req.kind) +
                        " floor=" + req.floor + " generation=" + loadedGeneration + " epoch=" + req.epoch + " at=" + where +
                        " rearm=" + deferredFloorRearm + " (kept for the next host-authorized follow load)");
                }
            }
        }

        /// <summary>
        /// Drops every parked request. The count is taken before nulling so the cleared counter and
        /// the log reflect what was removed, and nothing is logged when the queue was already
        /// empty.
        /// </summary>
        private void ClearDeferredFloorRequests(string reason)
        {
            int n = DeferredFloorPending();
            for (int i = 0; i < deferredFloorRequest.Length; i++)
                deferredFloorRequest[i] = null;
            if (n == 0) return;
            deferredFloorCleared += n;
            LogBoth("FLOOR-DEFERRED-CLEARED pending=" + n + " reason=" + reason + " cleared=" + deferredFloorCleared);
        }

        /// <summary>
        /// Null or empty names are never Past scenes. Matching is exact and ordinal.
        /// </summary>
        internal static bool IsPastScene(string scene)
        {
            if (string.IsNullOrEmpty(scene)) return false;
            for (int i = 0; i < PastSceneNames.Length; i++)
                if (string.Equals(PastSceneNames[i], scene, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Accepts a floor descriptor only if pastMode is at most 3 and its Ark reset mode fits.
        /// arkReset 0 is accepted with any such pastMode. arkReset 1 needs an ordinary-loader boss
        /// rush mode and a Past scene. arkReset 2 needs an ordinary loader, the tt_bullethell scene
        /// and bit 2 of pastMode. Any other arkReset is refused.
        /// </summary>
        private static bool ValidPastRoute(FloorDescriptor floor)
        {
            return floor.pastMode <= 3 && (floor.arkReset == 0 ||
                (BossRushRoutes.UsesOrdinaryLoader(floor.bossRushMode) &&
                    ((floor.arkReset == 1 && IsPastScene(floor.scene)) ||
                     (floor.arkReset == 2 && floor.scene == "tt_bullethell" && (floor.pastMode & 2) != 0))));
        }
        /// <summary>
        /// Shortcut floors above 4 are refused. A descriptor marked as the first shortcut floor may
        /// not use shortcut 0, and boss rush is only allowed with shortcut 0. Example:
        /// shortcutFloor 2 with bossRushMode 1 fails.
        /// </summary>
        private static bool ValidShortcutRoute(FloorDescriptor floor)
        {
            return floor.shortcutFloor <= 4 && !(floor.firstShortcutFloor && floor.shortcutFloor == 0) && (floor.bossRushMode == 0 || floor.shortcutFloor == 0);
        }
        /// <summary>
        /// True only when both arrays exist, have exactly six entries and match element by element.
        /// Two null arrays do not match.
        /// </summary>
        private static bool RatSolutionMatches(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != 6 || b.Length != 6) return false;
            for (int i = 0; i < 6; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Throws for a Resourceful Rat floor whose maze solution is missing or invalid. A null
        /// descriptor and other scenes pass.
        /// </summary>
        private static void RequireRatSolution(FloorDescriptor floor)
        {
            if (floor != null && floor.scene == ResourcefulRatScene && !ValidRatSolution(floor.ratSolution))
                throw new InvalidOperationException("Resourceful Rat floor is missing its shared maze solution.");
        }

        /// <summary>
        /// A valid solution has exactly six steps, each 0, 2, 4 or 6, and its first step is not 6.
        /// </summary>
        private static bool ValidRatSolution(byte[] solution)
        {
            if (solution == null || solution.Length != 6) return false;
            for (int i = 0; i < solution.Length; i++)
                if (solution[i] != 0 && solution[i] != 2 && solution[i] != 4 && solution[i] != 6) return false;
            return solution[0] != 6;
        }

        /// <summary>
        /// Reads the game's solution and returns it as bytes, or null if its length or any value is
        /// outside the accepted set. Because GetResourcefulRatSolution is itself patched by
        /// ResourcefulRatSolutionPrefix, this returns the shared solution whenever that prefix
        /// applies.
        /// </summary>
        private static byte[] CaptureRatSolution()
        {
            Dungeonator.DungeonData.Direction[] raw = GameManager.GetResourcefulRatSolution();
            if (raw == null || raw.Length != 6) return null;
            byte[] solution = new byte[6];
            for (int i = 0; i < solution.Length; i++)
            {
                int value = (int)raw[i];
                if (value != 0 && value != 2 && value != 4 && value != 6) return null;
                solution[i] = (byte)value;
            }
            return ValidRatSolution(solution) ? solution : null;
        }

        /// <summary>
        /// Makes every peer use the shared maze. It replaces the native result only during a
        /// started session whose current descriptor is the rat scene, was built for the current
        /// generation (myFloor on a client, hostFloorCounter on the host) and carries a solution.
        /// In every other case it returns true so the native method runs. A new array is built on
        /// each call, so callers cannot alter the stored bytes.
        /// </summary>
        public static bool ResourcefulRatSolutionPrefix(ref Dungeonator.DungeonData.Direction[] __result)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || p.currentFloorDescriptor == null ||
                p.currentFloorDescriptor.scene != ResourcefulRatScene ||
                p.currentFloorDescriptor.generation != (p.IsClient ? p.myFloor : p.hostFloorCounter) ||
                p.currentFloorDescriptor.ratSolution == null) return true;
            Dungeonator.DungeonData.Direction[] solution = new Dungeonator.DungeonData.Direction[6];
            for (int i = 0; i < solution.Length; i++)
                solution[i] = (Dungeonator.DungeonData.Direction)p.currentFloorDescriptor.ratSolution[i];
            __result = solution;
            return false;
        }
        private void InstallFloorHooks(Harmony harmony)
        {
            InstallRatMazeHooks(harmony);
            InstallBossRushFloorHooks(harmony);
            InstallHiddenFloorEntryHooks(harmony);
            InstallGunslingerRelayHooks(harmony);
            // The transpiler rewrites the IsRainbowRun property getter itself, so every caller of
            // that property is affected.
            harmony.Patch(AccessTools.PropertyGetter(typeof(GameStatsManager), "IsRainbowRun"), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcRainbowModeTranspiler"));

            MethodInfo loaded = typeof(GameManager).GetMethod("LoadCustomLevel");
            // The finalizer runs even when LoadCustomLevel throws, alongside the prefix and
            // postfix.
            harmony.Patch(loaded,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("LoadCustomLevelHook")),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("LoadCustomLevelPostfix")),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NativeFloorLoadFinalizer"));
            harmony.Patch(typeof(GameManager).GetMethod("GetResourcefulRatSolution"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ResourcefulRatSolutionPrefix")));
            harmony.Patch(typeof(GameManager).GetMethod("DelayedLoadNextLevel"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ClientDelayedFloorNextGuard")));
            harmony.Patch(typeof(GameManager).GetMethod("DelayedLoadCustomLevel"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ClientDelayedFloorCustomGuard")));
            // Public and non-public instance methods are searched. A missing method is logged
            // instead of patched, so installation continues.
            MethodInfo ark = typeof(ArkController).GetMethod("Interact", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (ark != null) harmony.Patch(ark, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ArkInteractPrefix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)));
            else LogBoth("P5-18 Ark interact hook missing: ArkController.Interact not found");
            harmony.Patch(typeof(ArkController).GetMethod("OnEnteredRange"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ArkEnteredRangePostfix")));
            MethodInfo platformDestroy = typeof(MovingPlatform).GetMethod("OnDestroy", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (platformDestroy != null) harmony.Patch(platformDestroy, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MovingPlatformOnDestroyPrefix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)));
            else LogBoth("MovingPlatform.OnDestroy hook missing");
            harmony.Patch(AccessTools.Method(typeof(ArkController), "ResetPlayers"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ArkResetPlayersPrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ArkResetPlayersPostfix"));
            MethodInfo foyerDoor = AccessTools.Method(typeof(FoyerGungeonDoor), "OnTriggered");
            if (foyerDoor != null) harmony.Patch(foyerDoor, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FoyerGungeonDoorTriggeredPrefix"));
            // Only the parameterless overload is patched. It is skipped silently if that overload
            // does not exist.
            MethodInfo dogCo = AccessTools.Method(typeof(GuidePastController), "HandleDogGoingNuts", new Type[0]);
            if (dogCo != null) harmony.Patch(dogCo, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GuidePastDogGoingNutsPrefix"));
            InstallHostCheckpointHooks(harmony);
            InstallRecoveryChallengeHooks(harmony);
            LogBoth("Explicit native floor destination hooks applied.");
        }

        /// <summary>
        /// Removes platforms from one actor's supporting list: the removed platform, destroyed
        /// ones, or all of them when clearAll is set. The list is walked backwards so RemoveAt does
        /// not skip entries. The actor's rigidbody is deregistered only from platforms that are
        /// still alive, since destroyed ones are just dropped.
        /// </summary>
        private static void PruneActorSupportingPlatforms(GameActor actor, MovingPlatform removed, bool clearAll)
        {
            if (!actor) return;
            List<MovingPlatform> platforms = actor.SupportingPlatforms;
            if (platforms == null || platforms.Count == 0) return;
            SpeculativeRigidbody body = actor.specRigidbody;
            for (int i = platforms.Count - 1; i >= 0; i--)
            {
                MovingPlatform platform = platforms[i];
                // Unity's bool operator on objects reports destroyed objects as false, so a
                // destroyed platform counts as stale.
                bool stale = !platform;
                if (clearAll || stale || ReferenceEquals(platform, removed))
                {
                    if (!stale && body != null)
                    {
                        SpeculativeRigidbody platformBody = platform.specRigidbody;
                        if (platformBody != null) platformBody.DeregisterCarriedRigidbody(body);
                    }
                    platforms.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Prunes the player first, then each companion. A missing player or a null companion list
        /// ends early.
        /// </summary>
        private static void PrunePlayerAndCompanions(PlayerController player, MovingPlatform removed, bool clearAll)
        {
            if (!player) return;
            PruneActorSupportingPlatforms(player, removed, clearAll);
            List<AIActor> companions = player.companions;
            if (companions == null) return;
            for (int i = 0; i < companions.Count; i++)
                PruneActorSupportingPlatforms(companions[i], removed, clearAll);
        }

        /// <summary>
        /// Prunes every live player in AllPlayers. The primary player is pruned separately only if
        /// that array lacked it, so no player is handled twice.
        /// </summary>
        internal static void ClearStalePlayerSupportingPlatforms(GameManager gm, MovingPlatform removed, bool clearAll)
        {
            if (gm == null) return;
            PlayerController primary = gm.PrimaryPlayer;
            PlayerController[] players = gm.AllPlayers;
            bool primarySeen = false;
            if (players != null)
            {
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerController player = players[i];
                    if (!player) continue;
                    if (ReferenceEquals(player, primary)) primarySeen = true;
                    PrunePlayerAndCompanions(player, removed, clearAll);
                }
            }
            if (!primarySeen) PrunePlayerAndCompanions(primary, removed, clearAll);
        }

        /// <summary>
        /// Runs before a moving platform is destroyed. It removes that platform, and any already
        /// destroyed ones, from all players and companions, so none keeps a reference to a dead
        /// platform. Outside a session the native path is untouched.
        /// </summary>
        public static void MovingPlatformOnDestroyPrefix(MovingPlatform __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted) return;
            GameManager gm = GameManager.Instance; if (gm == null) return;
            ClearStalePlayerSupportingPlatforms(gm, __instance, false);
        }
        /// <summary>
        /// In the END_TIMES state, the native Ark interaction is allowed only for the host. The
        /// host must not be loading, and its primary player must be the interactor with this Ark as
        /// the nearest interactable within 1 unit. Then the sequential Past queue is prepared and
        /// the Ark scene begun before the native code runs. Every other interaction in that state
        /// is blocked. Outside END_TIMES the host proceeds normally and clients are always refused.
        /// </summary>
        public static bool ArkInteractPrefix(ArkController __instance, PlayerController interactor)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted) return true;

            GameManager gm = GameManager.Instance;
            if (gm != null && gm.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES)
            {
                if (!p.IsClient && p.hosting && !gm.IsLoadingLevel && __instance != null &&
                    interactor != null && interactor == gm.PrimaryPlayer &&
                    interactor.CurrentRoom != null &&
                    ReferenceEquals(interactor.CurrentRoom.GetNearestInteractable(interactor.CenterPosition, 1f, interactor), __instance))
                {
                    p.PrepareSequentialPastQueueOnArk();
                    p.BeginArkScene(__instance); return true;
                }
                return false;
            }

            if (!p.IsClient) return true;
            p.pastDoorRefusals++;
            if (p.pastDoorRefusals <= 3L)
                p.LogBoth("PAST-DOOR refused: the Ark decides the whole party's destination; only the host may start a Past (slot=" + p.mySlot + " refusals=" + p.pastDoorRefusals + ")");
            return false;
        }
        /// <summary>
        /// Shows a 5-second notice above the Ark. In END_TIMES the host counts Past bullet holders,
        /// while clients count 0 and so always see the host-only message. Outside END_TIMES only
        /// clients get a notice.
        /// </summary>
        public static void ArkEnteredRangePostfix(ArkController __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted) return;
            if (GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES)
            {
                int pastHolders = !p.IsClient ? p.BuildPastBulletHoldersSnapshot().Count : 0;
                string note = pastHolders > 1
                    ? MenuText(pastHolders + " teammates hold the Bullet That Can Kill The Past. Each Past will run sequentially before final settlement.", "检测到 " + pastHolders + " 位队友持有过去的子弹，将按顺序逐一挑战各位的过去，全部完成后统一结算。")
                    : MenuText("Only the host aims and enters the Aimless Void. Past holders will challenge their Pasts sequentially before settlement.", "由主机瞄准选择全队目的地，持有过去的子弹的队友将依次挑战过去，全部完成后结算。");
                TextBoxManager.ShowInfoBox(__instance.transform.position + new Vector3(0f, 2f, 0f),
                    __instance.transform, 5f, note, true, false);
            }
            else if (p.IsClient)
                TextBoxManager.ShowInfoBox(__instance.transform.position + new Vector3(0f, 2f, 0f),
                    __instance.transform, 5f,
                    MenuText("Only the host can enter the Aimless Void here.", "该入口只能由主机发起，客机不能自行进入。"), true, false);
        }

        // Empty coroutine returned by the skip prefix below.
        private static System.Collections.IEnumerator EmptyPastCoroutine()
        {
            yield break;
        }

        /// <summary>
        /// Skips the native dog coroutine when the dog field cannot be read, is null, is not a
        /// Unity object, or has been destroyed. In that case an empty coroutine is returned, so
        /// callers still get a valid enumerator. Outside a session, or with a live dog, the native
        /// coroutine runs.
        /// </summary>
        public static bool GuidePastDogGoingNutsPrefix(GuidePastController __instance, ref System.Collections.IEnumerator __result)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || __instance == null) return true;
            object dog = GuidePastDogField != null ? GuidePastDogField.GetValue(__instance) : null;
            if ((dog as UnityEngine.Object) == null)
            {
                __result = EmptyPastCoroutine();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Blocks the foyer door trigger while a co-op Past duel is active. Otherwise the native
        /// trigger runs.
        /// </summary>
        public static bool FoyerGungeonDoorTriggeredPrefix()
        {
            EtgMultiplayerPlugin p = Instance;
            if (p != null && p.sessionStarted && p.CoopPastDuelActive()) return false;
            return true;
        }
    }
}
