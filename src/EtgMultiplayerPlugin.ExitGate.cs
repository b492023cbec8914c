/*
 * Holds the elevator exit until every counted player stands on the platform, and routes fireplace
 * puzzle interactions through the host. A Harmony prefix on DoDeparture lets the native departure
 * run only on the host and only when EvaluateExitGate passes. TickExitGate rescans placed
 * elevators every two seconds, wakes or arrives them as players approach, and calls DoDeparture
 * itself once the gate opens. Slot observations from ExitObserveSlot feed the gate check, a change
 * signature, receipt logging and the on-screen hint. Fireplace hooks bind each fireplace to its
 * puzzle doors once its Start coroutine finishes, and on clients they turn interactions into
 * requests instead of local toggles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Private arrival state read by reflection; it is null when the field is not found, and
        /// every reader checks for that before use. A Tribool value of 1 is treated as arrived and
        /// 0 as not yet arrived.
        /// </summary>
        private static readonly FieldInfo ElevatorArrivalState =
            typeof(ElevatorDepartureController).GetField("m_arrivalState", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Dungeon the controller list was last scanned for; a different current dungeon forces a
        /// rescan.
        /// </summary>
        private Dungeon exitScanDungeon;
        /// <summary>
        /// Seconds until the next scan; at zero or below the next tick scans, then resets it to 2.
        /// </summary>
        private float exitScanTimer;
        /// <summary>
        /// Set after the first empty scan is logged, so an empty result is logged once and the same
        /// dungeon is not rescanned every two seconds while it stays empty.
        /// </summary>
        private bool exitScanDiagnosed;
        /// <summary>
        /// Fireplaces whose puzzle doors were resolved, capped at 64 entries; being static, it is
        /// shared by every plugin instance.
        /// </summary>
        private static readonly List<FireplaceBinding> fireplaceBindings;
        private static readonly FieldInfo fireplaceFlippedField;
        private static readonly FieldInfo fireplaceActionField;
        private static readonly MethodInfo fireplaceExtinguishMethod;
        /// <summary>
        /// True while a fireplace action is being replayed, which lets the client's extinguish and
        /// interact hooks run the native code.
        /// </summary>
        private bool replayingFireplace;
        private readonly List<ElevatorDepartureController> exitControllers = new List<ElevatorDepartureController>();
        /// <summary>
        /// Last verdict token per elevator instance ID, used to suppress repeated tick receipts.
        /// </summary>
        private readonly Dictionary<int, string> exitGateLastVerdict = new Dictionary<int, string>();
        /// <summary>
        /// Last change signature per elevator instance ID; a receipt is built only when it differs.
        /// </summary>
        private readonly Dictionary<int, int> exitGateLastTickSig = new Dictionary<int, int>();
        /// <summary>
        /// Elevator instances whose client skip has already been logged.
        /// </summary>
        private readonly Dictionary<int, bool> exitGateClientSkipLogged = new Dictionary<int, bool>();
        /// <summary>
        /// Reused by every gate evaluation for slots 0 to 3, so the check allocates nothing.
        /// </summary>
        private readonly Vector2[] exitObservedScratch = new Vector2[4];
        private readonly bool[] exitBlockingScratch = new bool[4];

        /// <summary>
        /// Patches DoDeparture with the gate prefix; if either method cannot be found it logs an
        /// error and installs nothing, while a missing ConfigureOnPlacement only drops the
        /// placement log.
        /// </summary>
        private void InstallExitGateHooks(Harmony harmony)
        {
            MethodInfo departure = typeof(ElevatorDepartureController).GetMethod(
                "DoDeparture", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo pre = typeof(EtgMultiplayerPlugin).GetMethod(
                "ExitDeparturePrefix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (departure == null || pre == null)
            {
                Log.LogError("Exit gate hook target missing: " + (departure == null ? "ElevatorDepartureController.DoDeparture" : "ExitDeparturePrefix"));
                return;
            }
            MethodInfo config = typeof(ElevatorDepartureController).GetMethod(
                "ConfigureOnPlacement", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            harmony.Patch(departure, prefix: new HarmonyMethod(pre));
            if (config != null)
            {
                harmony.Patch(config, postfix: new HarmonyMethod(
                    typeof(EtgMultiplayerPlugin).GetMethod("ElevatorConfiguredPostfix",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)));
            }
            LogBoth("Exit gate hooks applied (elevator departs only when every player is on the platform).");
        }

        /// <summary>
        /// Postfix that logs each elevator placement during a session, with its spawn point or
        /// null.
        /// </summary>
        public static void ElevatorConfiguredPostfix(ElevatorDepartureController __instance)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted) return;
            mod.LogBoth("Elevator placed: " + __instance.name + " at " +
                        (__instance.spawnTransform != null ? __instance.spawnTransform.position.ToString() : "null"));
        }

        /// <summary>
        /// Returning false makes Harmony skip the native DoDeparture. Outside a session the game
        /// runs unchanged; a client never departs on its own, and the host departs only when the
        /// gate passes. TickExitGate's own DoDeparture call also passes through here, so the gate
        /// is evaluated and logged again with source prefix.
        /// </summary>
        public static bool ExitDeparturePrefix(ElevatorDepartureController __instance)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted) return true;
            mod.LogExitGateClientSkip(__instance);
            if (mod.IsClient) return false;
            bool open = mod.EvaluateExitGate(__instance);
            mod.LogExitGateDecision(__instance, open, "prefix");
            return open;
        }

        /// <summary>
        /// Every blocking slot must have a finite position within radius of the platform, and at
        /// least one slot must be blocking. Non-blocking slots are ignored even when their position
        /// is infinite. Example with platform (10,10) and radius 2.5: a player at (11,12) gives
        /// 1+4=5, within 6.25; one at (12,12) gives 8, which fails the whole gate. Mismatched
        /// arrays, a non-finite platform or a non-positive radius fail closed.
        /// </summary>
        private static bool ExitGateSatisfied(Vector2 platform, Vector2[] observed, bool[] blocking, float radius)
        {
            if (observed == null || blocking == null || observed.Length != blocking.Length) return false;
            if (!IsFinite(platform.x) || !IsFinite(platform.y) || !IsFinite(radius) || radius <= 0f) return false;
            float radiusSq = radius * radius;
            bool anyBlocking = false;
            for (int i = 0; i < observed.Length; i++)
            {
                if (!blocking[i]) continue;
                anyBlocking = true;
                if (!IsFinite(observed[i].x) || !IsFinite(observed[i].y)) return false;
                if ((observed[i] - platform).sqrMagnitude > radiusSq) return false;
            }
            return anyBlocking;
        }

        /// <summary>
        /// Fails closed on the same conditions CaptureExitGateInput reports as early reasons, then
        /// observes the four slots into the scratch arrays and applies the 2.5-unit platform
        /// radius.
        /// </summary>
        private bool EvaluateExitGate(ElevatorDepartureController elevator)
        {
            GameManager gm = GameManager.Instance;
            if (elevator == null || gm == null || gm.IsLoadingLevel || gm.IsFoyer || gm.PrimaryPlayer == null ||
                settlementPending || settlementFinalized || HostResumeRosterPending) return false;
            // Falls back to the controller's own position when no spawn transform is set.
            Vector2 platform = elevator.spawnTransform != null
                ? (Vector2)elevator.spawnTransform.position
                : (Vector2)elevator.transform.position;
            Vector2[] observed = exitObservedScratch;
            bool[] blocking = exitBlockingScratch;
            for (int slot = 0; slot <= 3; slot++)
            {
                bool connected;
                ExitObserveSlot(slot, out observed[slot], out blocking[slot], out connected);
                if (!connected) blocking[slot] = false;
            }
            return ExitGateSatisfied(platform, observed, blocking, 2.5f);
        }

        /// <summary>
        /// Builds a receipt from a fresh capture and logs the eval line plus any blocked line. Tick
        /// receipts are dropped when the verdict token matches the last one stored for this
        /// elevator, but prefix receipts are always logged and still update the stored token. An
        /// open gate is passed to Classify as 0 and a closed one as 1. Any exception becomes a
        /// warning naming only its type.
        /// </summary>
        private void LogExitGateDecision(ElevatorDepartureController elevator, bool gateOpen, string source)
        {
            if (!sessionStarted) return;
            try
            {
                ExitGateReceipt.Input input = CaptureExitGateInput(elevator);
                int instance = elevator != null ? elevator.GetInstanceID() : 0;
                ExitGateReceipt.Verdict verdict = ExitGateReceipt.Classify(input, gateOpen ? 0 : 1, source);
                string previousVerdict;
                if (source == "tick" && exitGateLastVerdict.TryGetValue(instance, out previousVerdict) &&
                    string.Equals(previousVerdict, verdict.VerdictToken, StringComparison.Ordinal)) return;
                exitGateLastVerdict[instance] = verdict.VerdictToken;
                LogBoth(verdict.EvalLine);
                if (verdict.BlockedLine != null) LogBoth(verdict.BlockedLine);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Exit gate receipt unavailable: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// On clients, logs the skipped departure once per elevator instance until ClearExitState
        /// empties the set.
        /// </summary>
        private void LogExitGateClientSkip(ElevatorDepartureController elevator)
        {
            if (!IsClient || elevator == null) return;
            try
            {
                int instance = elevator.GetInstanceID();
                if (exitGateClientSkipLogged.ContainsKey(instance)) return;
                exitGateClientSkipLogged[instance] = true;
                LogBoth("Exit gate skip: role=client instance=" + elevator.name + "#" +
                        instance.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Log.LogWarning("Exit gate skip receipt unavailable: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Snapshots the gate inputs for the receipt. Early reasons are checked in the same order
        /// as EvaluateExitGate, and the first failing one is returned with only Instance and
        /// Arrived filled in. Past those checks, each of the four slots records connection,
        /// blocking, and either a finite position or a cause label for why it has none.
        /// </summary>
        private ExitGateReceipt.Input CaptureExitGateInput(ElevatorDepartureController elevator)
        {
            ExitGateReceipt.Input source = new ExitGateReceipt.Input();
            // Arrived stays 0 when the elevator is missing.
            source.Arrived = 0;
            if (elevator == null)
            {
                source.EarlyReason = "gate-unavailable:elevator-missing";
                return source;
            }
            source.Instance = elevator.name + "#" + elevator.GetInstanceID().ToString(CultureInfo.InvariantCulture);
            source.Arrived = ExitGateArrivedState(elevator);
            GameManager game = GameManager.Instance;
            if (game == null)
            {
                source.EarlyReason = "gate-unavailable:game-missing";
                return source;
            }
            if (game.IsLoadingLevel)
            {
                source.EarlyReason = "gate-unavailable:loading";
                return source;
            }
            if (game.IsFoyer)
            {
                source.EarlyReason = "gate-unavailable:foyer";
                return source;
            }
            if (game.PrimaryPlayer == null)
            {
                source.EarlyReason = "gate-unavailable:no-primary-player";
                return source;
            }
            if (settlementPending)
            {
                source.EarlyReason = "gate-unavailable:settlement-pending";
                return source;
            }
            if (settlementFinalized)
            {
                source.EarlyReason = "gate-unavailable:settlement-finalized";
                return source;
            }
            if (HostResumeRosterPending)
            {
                source.EarlyReason = "gate-unavailable:host-resume-pending";
                return source;
            }
            Vector2 platformPoint;
            if (elevator.spawnTransform != null)
            {
                platformPoint = elevator.spawnTransform.position;
                source.PlatformKnown = true;
            }
            else if (elevator.transform != null)
            {
                platformPoint = elevator.transform.position;
                source.PlatformKnown = true;
            }
            else
            {
                // Neither transform exists, so the platform is reported as unknown at the origin.
                platformPoint = Vector2.zero;
                source.PlatformKnown = false;
            }
            source.PlatformX = platformPoint.x;
            source.PlatformY = platformPoint.y;
            source.RadiusKnown = true;
            source.Radius = 2.5f;
            int capacity = 4;
            source.SlotCount = capacity;
            source.RosterKnown = true;
            source.Connected = new bool[capacity];
            source.Blocking = new bool[capacity];
            source.PositionKnown = new bool[capacity];
            source.PositionX = new float[capacity];
            source.PositionY = new float[capacity];
            source.PositionCause = new string[capacity];
            // Slot 0 is the host's slot, matching the local slot used by ExitGatePositionCause on
            // the host.
            source.HostSlot = 0;
            for (int slot = 0; slot <= 3; slot++)
            {
                Vector2 point;
                bool blocking;
                bool connected;
                ExitObserveSlot(slot, out point, out blocking, out connected);
                source.Connected[slot] = connected;
                source.Blocking[slot] = blocking;
                bool finitePoint = IsFinite(point.x) && IsFinite(point.y);
                source.PositionKnown[slot] = finitePoint;
                if (finitePoint)
                {
                    source.PositionX[slot] = point.x;
                    source.PositionY[slot] = point.y;
                }
                else
                {
                    // The cause is null for slots that are disconnected or not blocking, so only a
                    // counted slot gets a label.
                    source.PositionCause[slot] = ExitGatePositionCause(slot, connected, blocking);
                }
            }
            return source;
        }

        /// <summary>
        /// Maps the arrival field to 0 when it cannot be read, 1 when its value is 1 and 2 for any
        /// other value; a read or cast exception also gives 0.
        /// </summary>
        private static int ExitGateArrivedState(ElevatorDepartureController elevator)
        {
            if (elevator == null || ElevatorArrivalState == null) return 0;
            try
            {
                object raw = ElevatorArrivalState.GetValue(elevator);
                if (raw == null) return 0;
                Tribool state = (Tribool)raw;
                return state.value == 1 ? 1 : 2;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Labels why a counted slot lacks a position. The local slot is 0 on the host and mySlot
        /// on a client, and is checked against the primary player and its rigidbody. Remote slots
        /// are checked in order: no peer entry, no position yet, a floor other than the local floor
        /// counter, then more than 1.5 unscaled seconds since the last packet. Null means none of
        /// these applied.
        /// </summary>
        private string ExitGatePositionCause(int slot, bool connected, bool blocking)
        {
            if (!connected || !blocking) return null;
            bool host = !IsClient;
            int localSlot = host ? 0 : mySlot;
            if (slot == localSlot)
            {
                var local = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
                if (local == null) return "no-player";
                return local.specRigidbody == null ? "no-rigidbody" : null;
            }
            Peer peer;
            if (!remotePlayers.TryGetValue(slot, out peer) || peer == null) return "no-entry";
            if (!peer.hasPos) return "no-pos";
            int localFloor = IsClient ? myFloor : hostFloorCounter;
            if (peer.floor != localFloor) return "floor-mismatch";
            if (Time.unscaledTime - peer.lastPacketTime > 1.5f) return "stale";
            return null;
        }

        /// <summary>
        /// Common slot reader for the gate, the signature, the wake checks and the hint. A slot
        /// blocks only when connected and not down. A missing position becomes positive infinity,
        /// which fails the finite check in the gate and makes every distance comparison fail.
        /// </summary>
        private void ExitObserveSlot(int slot, out Vector2 point, out bool blocking, out bool connected)
        {
            connected = CoopSlotConnected(slot);
            blocking = connected && !IsCoopDown(slot);
            if (!TryCoopPosition(slot, out point)) point = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        }

        /// <summary>
        /// Ready means the elevator floor object, if assigned, is active and the arrival value is
        /// 1; when the arrival field is unavailable only the floor check applies.
        /// </summary>
        private static bool ElevatorReady(ElevatorDepartureController elevator)
        {
            if (elevator == null || (elevator.elevatorFloor != null && !elevator.elevatorFloor.activeSelf)) return false;
            if (ElevatorArrivalState == null) return true;
            return ((Tribool)ElevatorArrivalState.GetValue(elevator)).value == 1;
        }

        /// <summary>
        /// Packs the gate's inputs into one int so TickExitGate logs only on change. Bit 0 is the
        /// gate result, bit 1 a missing GameManager (returned at once), bits 2 to 7 the game and
        /// settlement conditions, and bit 8 the host slot lying more than 12 units from the
        /// platform. Each slot then takes four bits from 9 + slot*4: connected 1, blocking 2, no
        /// position 4, outside 2.5 units 8. Example: slot 1 connected, blocking and off the
        /// platform adds 11 &lt;&lt; 13.
        /// </summary>
        private int ComputeExitTickSignature(ElevatorDepartureController elevator, bool gateOpen)
        {
            int s = gateOpen ? 1 : 0;
            GameManager gm = GameManager.Instance;
            if (gm == null) return s | 2;
            if (gm.IsLoadingLevel) s |= 4;
            if (gm.IsFoyer) s |= 8;
            if (gm.PrimaryPlayer == null) s |= 16;
            if (settlementPending) s |= 32;
            if (settlementFinalized) s |= 64;
            if (HostResumeRosterPending) s |= 128;
            Vector2 platform = elevator.spawnTransform != null
                ? (Vector2)elevator.spawnTransform.position
                : (Vector2)elevator.transform.position;
            float hostNear = 144f;
            float radiusSq = 2.5f * 2.5f;
            for (int slot = 0; slot <= 3; slot++)
            {
                Vector2 point;
                bool blocking;
                bool connected;
                ExitObserveSlot(slot, out point, out blocking, out connected);
                int bits = connected ? 1 : 0;
                if (blocking) bits |= 2;
                if (blocking)
                {
                    bool finite = IsFinite(point.x) && IsFinite(point.y);
                    if (!finite) bits |= 4;
                    else
                    {
                        float distSq = (point - platform).sqrMagnitude;
                        if (distSq > radiusSq) bits |= 8;
                        if (slot == 0 && distSq > hostNear) s |= 256;
                    }
                }
                s |= bits << (9 + slot * 4);
            }
            return s;
        }

        /// <summary>
        /// Runs every frame with elapsed seconds. The scan part runs on both roles; waking, arrival
        /// and departure run on an active host alone.
        /// </summary>
        private void TickExitGate(float dt)
        {
            if (!sessionStarted) return;
            exitScanTimer -= dt;
            if (exitScanTimer <= 0f)
            {
                exitScanTimer = 2f;
                GameManager gm = GameManager.Instance;
                // Outside a dungeon level the list is emptied and the scanned dungeon forgotten,
                // so the next level is scanned fresh.
                if (gm == null || gm.IsFoyer || gm.IsLoadingLevel || gm.Dungeon == null || gm.Dungeon.data == null)
                {
                    exitControllers.Clear();
                    exitScanDungeon = null;
                }
                else if (gm.Dungeon != exitScanDungeon || (exitControllers.Count == 0 && !exitScanDiagnosed))
                {
                    exitControllers.Clear();
                    foreach (ElevatorDepartureController elevator in Resources.FindObjectsOfTypeAll<ElevatorDepartureController>())
                    {
                        // FindObjectsOfTypeAll also returns prefabs and other assets; requiring a
                        // valid scene keeps placed instances, and controllers without a spawn
                        // transform are skipped.
                        if (elevator == null || !elevator.gameObject.scene.IsValid() || elevator.spawnTransform == null) continue;
                        exitControllers.Add(elevator);
                    }
                    exitScanDungeon = gm.Dungeon;
                    if (exitControllers.Count == 0 && !exitScanDiagnosed)
                    {
                        exitScanDiagnosed = true;
                        LogBoth("Exit scan found no placed departure controllers; grid=" + gm.Dungeon.data.Width + "x" + gm.Dungeon.data.Height);
                    }
                }
            }
            if (IsClient || !hosting) return;
            for (int i = 0; i < exitControllers.Count; i++)
            {
                ElevatorDepartureController elevator = exitControllers[i];
                if (elevator == null || elevator.spawnTransform == null) continue;
                // An inactive elevator cannot be evaluated, so a blocking player within 6.5 units
                // wakes its room and ancestors, and it is checked again on a later tick.
                if (!elevator.gameObject.activeInHierarchy)
                {
                    if (AnyBlockingPlayerNear(elevator.spawnTransform.position, 6.5f))
                        WakeElevatorRoom(elevator);
                    continue;
                }
                // Arrival value 0 means the elevator has not arrived; it is made to arrive once a
                // blocking player comes within 8 units.
                if (ElevatorArrivalState != null)
                {
                    var arrival = (Tribool)ElevatorArrivalState.GetValue(elevator);
                    if (arrival.value == 0)
                    {
                        Vector2 arrivalPoint = elevator.spawnTransform != null
                            ? (Vector2)elevator.spawnTransform.position
                            : (Vector2)elevator.transform.position;
                        if (AnyBlockingPlayerNear(arrivalPoint, 8f))
                            elevator.DoArrival();
                    }
                }
                if (!ElevatorReady(elevator)) continue;
                bool satisfied = EvaluateExitGate(elevator);
                int instance = elevator.GetInstanceID();
                int sig = ComputeExitTickSignature(elevator, satisfied);
                int prevSig;
                // Receipts are logged only when this instance's signature changes, keeping
                // per-frame checks out of the log.
                if (!exitGateLastTickSig.TryGetValue(instance, out prevSig) || prevSig != sig)
                {
                    exitGateLastTickSig[instance] = sig;
                    LogExitGateDecision(elevator, satisfied, "tick");
                }
                // One elevator departs per tick; the loop stops after the call.
                if (satisfied)
                {
                    LogBoth("Exit gate open: every player is on the platform at " + elevator.spawnTransform.position + "; departing.");
                    elevator.DoDeparture();
                    break;
                }
            }
        }

        /// <summary>
        /// True when any blocking slot lies within radius; slots without a position never match
        /// because their point is infinite.
        /// </summary>
        private bool AnyBlockingPlayerNear(Vector2 platform, float radius)
        {
            float radiusSq = radius * radius;
            for (int slot = 0; slot <= 3; slot++)
            {
                Vector2 point;
                bool blocking;
                bool connected;
                ExitObserveSlot(slot, out point, out blocking, out connected);
                if (!blocking) continue;
                if ((point - platform).sqrMagnitude <= radiusSq) return true;
            }
            return false;
        }

        /// <summary>
        /// Activates the room containing the spawn point's floored cell when that cell is in
        /// bounds, and logs only when SetRoomActive returns true.
        /// </summary>
        private void WakeElevatorRoom(ElevatorDepartureController elevator)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null || elevator.spawnTransform == null) return;
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(elevator.spawnTransform.position.x), Mathf.FloorToInt(elevator.spawnTransform.position.y));
            RoomHandler room = gm.Dungeon.data.CheckInBoundsAndValid(cell.x, cell.y) ? gm.Dungeon.data.GetAbsoluteRoomFromPosition(cell) : null;
            if (room != null && room.SetRoomActive(true)) LogBoth("Woke sleeping elevator room " + room.GetRoomName() + " for departure checks.");
            // Activating only the elevator would leave it inactive in the hierarchy under an
            // inactive parent. This climbs to the root and activates every ancestor that is
            // switched off.
            for (Transform current = elevator.transform; current != null; current = current.parent)
                if (!current.gameObject.activeSelf) current.gameObject.SetActive(true);
        }

        /// <summary>
        /// Draws one tip above the first elevator within 12 units (144 squared) of the local player
        /// whose platform lacks some blocking players. Blocking slots within 2.5 units (6.25
        /// squared) are counted against all blocking slots, so three blocking players with two on
        /// the platform shows 2/3. Nothing is drawn when no slot is blocking or all are already
        /// there.
        /// </summary>
        private void DrawExitGateHint()
        {
            if (!sessionStarted || exitControllers.Count == 0) return;
            float s = HudScale();
            GameManager gm = GameManager.Instance;
            PlayerController local = gm != null ? gm.PrimaryPlayer : null;
            if (gm == null || local == null || gm.IsLoadingLevel || gm.IsFoyer) return;
            Vector2 localPos = local.specRigidbody != null ? local.specRigidbody.GetUnitCenter(ColliderType.HitBox) : (Vector2)local.transform.position;
            for (int i = 0; i < exitControllers.Count; i++)
            {
                ElevatorDepartureController elevator = exitControllers[i];
                if (elevator == null || elevator.spawnTransform == null) continue;
                Vector2 platform = elevator.spawnTransform.position;
                if ((platform - localPos).sqrMagnitude > 144f) continue;
                int total = 0;
                int blockingCount = 0;
                for (int slot = 0; slot <= 3; slot++)
                {
                    Vector2 point;
                    bool blocking;
                    bool connected;
                    ExitObserveSlot(slot, out point, out blocking, out connected);
                    if (!blocking) continue;
                    blockingCount++;
                    if ((point - platform).sqrMagnitude <= 6.25f) total++;
                }
                if (blockingCount == 0 || total >= blockingCount) continue;
                Vector3 screen = gm.MainCameraController.Camera.WorldToScreenPoint(platform);
                // Skips points behind the camera or off screen. GUI coordinates start at the top,
                // so the screen y is flipped and the 112-wide box sits centred above the platform.
                if (screen.z < 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) continue;
                Rect r = new Rect(screen.x - 56f * s, Screen.height - screen.y - 46f * s, 112f * s, 22f * s);
                string key = "ELEVATOR " + total + "/" + blockingCount;
                string text = MenuText(key, "电梯待全员就位 " + total + "/" + blockingCount);
                // Font size scales with the HUD but never drops below 11.
                UiSkin.DrawTip(r, text, Mathf.Max(11, Mathf.RoundToInt(11f * s)));
                break;
            }
        }

        /// <summary>
        /// Resetting the timer to zero makes the next tick scan at once, and clearing the diagnosis
        /// flag allows the empty-scan log again.
        /// </summary>
        private void ClearExitState()
        {
            exitControllers.Clear();
            exitScanDungeon = null;
            exitScanTimer = 0f;
            exitScanDiagnosed = false;
            exitGateLastVerdict.Clear();
            exitGateLastTickSig.Clear();
            exitGateClientSkipLogged.Clear();
        }

        /// <summary>
        /// Hooks Start to learn puzzle bindings, the extinguish method to keep clients from acting
        /// locally, and Interact to route client presses to the host.
        /// </summary>
        private void InstallFireplaceHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(FireplaceController), "Start"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FireplaceStartPostfix"));
            harmony.Patch(fireplaceExtinguishMethod, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FireplaceExtinguishPrefix"));
            harmony.Patch(AccessTools.Method(typeof(FireplaceController), "Interact"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FireplaceInteractPrefix"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FireplaceInteractPostfix"));
        }

        /// <summary>
        /// Start is a coroutine, so the postfix replaces the returned enumerator with a wrapper.
        /// The dungeon is captured now so no binding is registered if the level changed before
        /// Start finished.
        /// </summary>
        public static void FireplaceStartPostfix(FireplaceController __instance, ref System.Collections.IEnumerator __result)
        {
            if (__instance == null || __result == null) return;
            Dungeon dungeon = GameManager.Instance == null ? null : GameManager.Instance.Dungeon;
            __result = ObserveFireplaceStart(__instance, dungeon, __result);
        }

        /// <summary>
        /// Yields every step of the original unchanged and registers only after it completes. The
        /// finally block disposes the original when this iterator finishes or is disposed early.
        /// </summary>
        private static System.Collections.IEnumerator ObserveFireplaceStart(FireplaceController fireplace, Dungeon dungeon, System.Collections.IEnumerator original)
        {
            try
            {
                while (original.MoveNext()) yield return original.Current;
                RegisterFireplaceBinding(fireplace, dungeon);
            }
            finally
            {
                IDisposable disposable = original as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }

        /// <summary>
        /// Records which secret-room doors a fireplace opens. Every subscriber of the extinguish
        /// action must be a fireplace-puzzle SecretRoomManager owned by a room of this dungeon; any
        /// other subscriber means no binding at all. The fireplace must also sit in a room of this
        /// same, still current dungeon.
        /// </summary>
        private static void RegisterFireplaceBinding(FireplaceController fireplace, Dungeon dungeon)
        {
            if (fireplace == null || dungeon == null || GameManager.Instance == null || GameManager.Instance.Dungeon != dungeon || dungeon.data == null) return;
            RoomHandler room = fireplace.transform.position.GetAbsoluteRoom();
            if (room == null || !dungeon.data.rooms.Contains(room)) return;
            Action extinguish = fireplaceActionField.GetValue(fireplace) as Action;
            if (extinguish == null) return;
            List<SecretRoomManager> doors = new List<SecretRoomManager>();
            foreach (Delegate invocation in extinguish.GetInvocationList())
            {
                SecretRoomManager door = invocation.Target as SecretRoomManager;
                if (door == null || door.revealStyle != SecretRoomManager.SecretRoomRevealStyle.FireplacePuzzle) return;
                bool owned = false;
                foreach (RoomHandler ownedRoom in dungeon.data.rooms) if (ownedRoom.secretRoomManager == door) { owned = true; break; }
                if (!owned) return;
                doors.Add(door);
            }
            // Walks backwards so RemoveAt skips no entries; it stops on an existing binding for
            // this fireplace and prunes destroyed fireplaces on the way. Once 64 bindings are
            // held, new ones are dropped.
            for (int i = fireplaceBindings.Count - 1; i >= 0; i--)
            {
                if (fireplaceBindings[i].fireplace == fireplace) return;
                if (fireplaceBindings[i].fireplace == null || fireplaceBindings[i].dungeon == null) fireplaceBindings.RemoveAt(i);
            }
            if (fireplaceBindings.Count < 64)
                fireplaceBindings.Add(new FireplaceBinding { fireplace = fireplace, dungeon = dungeon, room = room, doors = doors.ToArray() });
        }

        /// <summary>
        /// A binding is usable only while its fireplace is active, its dungeon is the current one
        /// and its room still belongs to that dungeon.
        /// </summary>
        private static bool FireplaceBindingInWorld(FireplaceBinding binding)
        {
            GameManager gm = GameManager.Instance;
            return binding != null && binding.fireplace != null && binding.fireplace.gameObject.activeInHierarchy &&
                gm != null && gm.Dungeon == binding.dungeon && binding.dungeon != null && binding.dungeon.data != null &&
                binding.dungeon.data.rooms.Contains(binding.room);
        }

        /// <summary>
        /// Lookup by controller, returning the first usable binding or null.
        /// </summary>
        private static FireplaceBinding FindFireplaceBinding(FireplaceController fireplace)
        {
            foreach (FireplaceBinding binding in fireplaceBindings)
                if (binding.fireplace == fireplace && FireplaceBindingInWorld(binding)) return binding;
            return null;
        }

        /// <summary>
        /// Lookup for an incoming event: the id must match and the fireplace must lie within 0.0625
        /// units of the event's X and Y. If two usable bindings match, null is returned rather than
        /// picking one.
        /// </summary>
        private static FireplaceBinding FindFireplaceBinding(FireplaceEvent value)
        {
            FireplaceBinding found = null;
            foreach (FireplaceBinding binding in fireplaceBindings)
            {
                if (!FireplaceBindingInWorld(binding) || EnvironmentId(9, binding.fireplace) != value.Id) continue;
                Vector3 point = binding.fireplace.transform.position;
                if (Math.Abs(point.x - value.X) > 0.0625f || Math.Abs(point.y - value.Y) > 0.0625f) continue;
                if (found != null) return null;
                found = binding;
            }
            return found;
        }

        /// <summary>
        /// Bit 1 is set when the fire object is inactive and the grate rigidbody disabled. Bit 2
        /// needs the flipped flag and every bound door open; a binding with no doors never gets it,
        /// and with two doors and one closed it stays clear.
        /// </summary>
        private static byte FireplaceNativeFlags(FireplaceBinding binding)
        {
            byte flags = 0;
            FireplaceController fireplace = binding.fireplace;
            if (fireplace.FireObject != null && !fireplace.FireObject.activeSelf && fireplace.GrateRigidbody != null && !fireplace.GrateRigidbody.enabled) flags |= 1;
            bool flipped = (bool)fireplaceFlippedField.GetValue(fireplace);
            if (flipped)
            {
                bool open = binding.doors.Length > 0;
                for (int i = 0; i < binding.doors.Length; i++) if (binding.doors[i] == null || !binding.doors[i].IsOpen) open = false;
                if (open) flags |= 2;
            }
            return flags;
        }

        /// <summary>
        /// Lets the native extinguish run except on a client in a session that is not replaying.
        /// </summary>
        public static bool FireplaceExtinguishPrefix()
        {
            EtgMultiplayerPlugin mod = Instance;
            return mod == null || !mod.sessionStarted || !mod.IsClient || mod.replayingFireplace;
        }

        /// <summary>
        /// During a session an interaction is dropped, even on the host, until the environment
        /// scene is ready and the fireplace has a usable binding. The host and replays run the
        /// native code. A client never does: it only sends a request when the local primary player
        /// is alive, not downed, not a ghost, free of input overrides, not falling, within 1 unit,
        /// and the fireplace is not yet flipped. Harmony's __0 is the first argument, the
        /// interacting player.
        /// </summary>
        public static bool FireplaceInteractPrefix(FireplaceController __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted) return true;
            if (!mod.EnvironmentSceneReady() || FindFireplaceBinding(__instance) == null) return false;
            if (!mod.IsClient || mod.replayingFireplace) return true;
            GameManager game = GameManager.Instance;
            bool local = game != null && __0 == game.PrimaryPlayer;
            bool toggles = local && !mod.localDowned && __0 != null && __0.healthHaver != null && !__0.healthHaver.IsDead &&
                !__0.IsGhost && !__0.IsInputOverridden && !__0.IsFalling &&
                __instance.GetDistanceToPoint(__0.CenterPosition) < 1f && !(bool)fireplaceFlippedField.GetValue(__instance);
            if (toggles) mod.SendFireplaceRequest(__instance);
            return false;
        }
    }
}
