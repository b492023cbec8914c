/*
 * Runs the Punch-Out minigame for a co-op session in two ways: a shared match whose host drives
 * the game, or a parallel mode where each peer plays its own local match. Harmony hooks on the
 * game's punchout controller start host authority on Init, replay the controlling client's buttons
 * through the raw input check, record the first win, lose or escape fade, and send a terminal
 * packet at teardown. Each frame TickMinigameAuthority sends the controller's button masks, hands
 * control over when the controller drops, and broadcasts snapshots, throttled except when forced.
 * Clients apply state and terminal packets in HandleMinigameAuthority. The host takes action and
 * parallel-report packets in HandleMinigameAction, and settles the parallel match through
 * parallelPunchoutState once every participant is done.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const float EnemyStatusFastInterval = 0.033f;
        /// <summary>
        /// Set on a client once a terminal packet reports a real result; the won flag is set only
        /// on a win.
        /// </summary>
        private const GungeonFlags PunchoutCompletedFlag = (GungeonFlags)171003;
        private const GungeonFlags PunchoutWonFlag = (GungeonFlags)20121;

        private PunchoutController minigamePunchout;
        private PunchoutAIActor minigameOpponent;
        private dfLabel minigameResultLabel;
        private float minigameResultTimer;
        /// <summary>
        /// Wire form of the opponent phase, which is the observed phase plus one, so no opponent
        /// (-1) becomes 0.
        /// </summary>
        private byte minigameOpponentPhase;
        /// <summary>
        /// Last opponent phase the host acted on; the tick compares against it to notice phase
        /// changes.
        /// </summary>
        private int minigameObservedPhase;
        /// <summary>
        /// Slot and round of the last action packet the host accepted; buffered presses are
        /// replayed only while both still match the authority.
        /// </summary>
        private byte minigameActionSlot;
        private byte minigameActionRound;
        /// <summary>
        /// One counter for every outgoing minigame packet, incremented before each use.
        /// </summary>
        private uint minigameSequence;
        private float minigameStateTimer;
        /// <summary>
        /// Ensures at most one terminal packet per match, whichever of teardown or the tick's abort
        /// path comes first.
        /// </summary>
        private bool minigameTerminalSent;
        private byte minigameTerminalOutcome;
        private byte minigameTerminalKeys;
        private int[] minigameTerminalRewards;
        private bool minigameHooksInstalled;
        /// <summary>
        /// The controller running this peer's own parallel match; hooks compare instances against
        /// it to tell local parallel events from the shared match.
        /// </summary>
        private PunchoutController parallelPunchoutLocal;
        private byte parallelPunchoutActiveSessionId;
        private bool parallelPunchoutPitfallHeld;
        /// <summary>
        /// While set, the PlaceNPC and PlaceNote prefixes let the originals run even during a
        /// parallel match.
        /// </summary>
        private bool parallelPunchoutSpawningOutcome;
        private bool parallelPunchoutClientFinished;
        private bool parallelPunchoutHasLastTerminal;
        private ParallelPunchoutTerminal parallelPunchoutLastTerminal;
        /// <summary>
        /// Reused buffer for ConnectedMinigameSlots, so each call fills it again and copies it to a
        /// new array.
        /// </summary>
        private readonly List<byte> minigameConnected = new List<byte>();
        /// <summary>
        /// Host-side press buffer indexed by button 0 to 6; entries are set from action packets and
        /// cleared as the input postfix reads them.
        /// </summary>
        private readonly bool[] minigamePressed = new bool[7];
        private bool parallelPunchoutMode;
        private readonly ParallelPunchoutState parallelPunchoutState = new ParallelPunchoutState();

        private void InstallMinigameAuthorityHooks(Harmony harmony)
        {
            // Guarded so a second call does not patch the same methods twice.
            if (minigameHooksInstalled) return;

            MethodInfo init = AccessTools.Method(typeof(PunchoutController), "Init");
            MethodInfo buttonRaw = typeof(PunchoutPlayerController).GetMethod("WasPressedRaw", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo win = AccessTools.Method(typeof(PunchoutController), "DoWinFade");
            MethodInfo lose = AccessTools.Method(typeof(PunchoutController), "DoLoseFade");
            MethodInfo pit = AccessTools.Method(typeof(PunchoutController), "DoBombFade");
            MethodInfo teardown = AccessTools.Method(typeof(PunchoutController), "TeardownPunchout");
            // Init, input, the three fades and teardown are all needed; a missing one stops the
            // install with an exception. PlaceNPC and PlaceNote are patched only when found.
            if (init == null || buttonRaw == null || win == null || lose == null || pit == null || teardown == null)
                throw new MissingMemberException("minigame authority hooks");

            // Handlers are looked up by name with Type.GetMethod, which finds only public methods,
            // so they must stay public static and keep these names.
            harmony.Patch(init, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutInitPostfix")));
            harmony.Patch(buttonRaw, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutInputPostfix")));
            harmony.Patch(win, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutWinPostfix")));
            harmony.Patch(lose, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutLosePostfix")));
            harmony.Patch(pit, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutEscapePostfix")));
            harmony.Patch(teardown, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutTeardownPrefix")),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutTeardownPostfix")));
            MethodInfo placeNpc = AccessTools.Method(typeof(PunchoutController), "PlaceNPC");
            if (placeNpc != null)
                harmony.Patch(placeNpc, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutPlaceNpcPrefix")));
            MethodInfo placeNote = AccessTools.Method(typeof(PunchoutController), "PlaceNote");
            if (placeNote != null)
                harmony.Patch(placeNote, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MinigamePunchoutPlaceNotePrefix")));
            minigameHooksInstalled = true;
        }

        public bool IsParallelPunchoutActive()
        {
            // Any leftover piece of parallel state counts as active, including a client that has
            // finished but is not yet cleared, so hooks keep steering away from the shared path.
            return parallelPunchoutActiveSessionId != 0 || parallelPunchoutState.IsActive || parallelPunchoutLocal != null || parallelPunchoutClientFinished;
        }

        public bool IsParallelPunchoutPitfallHeld()
        {
            return parallelPunchoutPitfallHeld;
        }

        private byte[] ConnectedMinigameSlots()
        {
            minigameConnected.Clear();
            // Slots are added in ascending order, so the first element is always the lowest
            // connected slot, which callers pick as controller.
            for (byte s = 0; s <= 3; s++)
                if (CoopSlotConnected(s)) minigameConnected.Add(s);
            return minigameConnected.ToArray();
        }

        public static void MinigamePunchoutInitPostfix(PunchoutController __instance)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance != null) instance.HandlePunchoutInit(__instance);
        }

        private void HandlePunchoutInit(PunchoutController instance)
        {
            // Only a hosting, started session with a real controller takes authority; clients
            // follow the host's packets.
            if (IsClient || !hosting || !sessionStarted || instance == null) return;
            if (parallelPunchoutMode)
            {
                // The host's own parallel match also runs Init, so it is skipped here to avoid
                // starting a second parallel session.
                if (ReferenceEquals(instance, parallelPunchoutLocal)) return;
                StartHostParallelPunchout(instance);
                return;
            }
            byte[] slots = ConnectedMinigameSlots();
            // All connected slots take part, and the lowest one controls first; if the authority
            // refuses to begin, no state is stored.
            if (slots.Length == 0 || !minigameAuthority.BeginPunchout(slots, slots.Length, slots[0])) return;

            minigamePunchout = instance;
            minigameOpponent = instance.Opponent;
            minigameObservedPhase = minigameOpponent == null ? -1 : minigameOpponent.Phase;
            // Example: opponent phase 0 gives byte 1, and no opponent (-1) gives 0; unchecked lets
            // a phase of 255 wrap to 0.
            minigameOpponentPhase = unchecked((byte)(minigameObservedPhase + 1));
            minigameAuthority.ApplyPhase(minigameOpponentPhase);
            minigameTerminalSent = false;
            minigamePendingOutcome = MinigameOutcome.None;
            minigameStateTimer = 0f;
            // Forced, so the first snapshot goes out even before both sprites can be sampled.
            BroadcastMinigameState(true);
        }

        public static void MinigamePunchoutInputPostfix(PunchoutPlayerController __instance, object[] __args, ref bool __result)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null || !instance.sessionStarted) return;
            // Parallel matches use purely local input, so the shared-match override is skipped for
            // them.
            if (instance.parallelPunchoutMode || instance.parallelPunchoutLocal != null) return;
            if (instance.minigameAuthority.Kind != MinigameKind.Punchout) return;
            // The first argument is the button index; anything outside 0 to 6 falls outside the
            // press buffer and is left to the game.
            int button = __args != null && __args.Length > 0 ? Convert.ToInt32(__args[0]) : -1;
            if (button < 0 || button >= 7) return;

            bool result = false;
            // The controller keeps its real input; every other peer gets false unless a buffered
            // press from the current controller and round is waiting, which mutes spectators' own
            // keys.
            if (instance.minigameAuthority.IsController(instance.mySlot)) result = __result;
            else if (instance.minigameAuthority.IsController(instance.minigameActionSlot) &&
                     instance.minigameActionRound == instance.minigameAuthority.Round)
            {
                result = instance.minigamePressed[button];
                // A buffered press fires once and is then consumed, so it counts as a single
                // press.
                if (result) instance.minigamePressed[button] = false;
            }
            __result = result;
        }

        private void HandlePunchoutPhase(PunchoutAIActor opponent)
        {
            if (IsClient || !hosting || opponent == null || opponent != minigameOpponent || minigameAuthority.Kind != MinigameKind.Punchout)
                return;
            // Only a phase increase hands control on; equal or lower values are ignored.
            if (opponent.Phase <= minigameObservedPhase) return;
            byte[] slots = ConnectedMinigameSlots();
            if (slots.Length == 0) return;
            // If the authority refuses the advance, the observed phase stays unchanged, so the
            // tick retries on the next frame.
            if (!minigameAuthority.AdvanceController(slots, slots.Length, unchecked((byte)(opponent.Phase + 1)))) return;
            minigameObservedPhase = opponent.Phase;
            minigameOpponentPhase = minigameAuthority.Phase;
            // Presses buffered for the previous controller are dropped so they cannot act for the
            // new one.
            ClearMinigamePressed();
            minigameActionRound = minigameAuthority.Round;
            BroadcastMinigameState(true);
        }

        public static void MinigamePunchoutWinPostfix(PunchoutController __instance)
        { MinigameTerminalPending(MinigameOutcome.PunchoutWin, __instance); }

        public static void MinigamePunchoutLosePostfix(PunchoutController __instance)
        { MinigameTerminalPending(MinigameOutcome.PunchoutLose, __instance); }

        public static void MinigamePunchoutEscapePostfix(PunchoutController __instance)
        { MinigameTerminalPending(MinigameOutcome.PunchoutEscape, __instance); }

        /// <summary>
        /// Routes a fade result either to the local parallel match or to the host's shared match;
        /// in both, only the first outcome is kept, so a later fade cannot overwrite it.
        /// </summary>
        private static void MinigameTerminalPending(MinigameOutcome outcome, PunchoutController punchout)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null) return;
            if (instance.parallelPunchoutLocal != null && ReferenceEquals(instance.parallelPunchoutLocal, punchout))
            {
                if (instance.parallelPunchoutPendingOutcome == MinigameOutcome.None) instance.parallelPunchoutPendingOutcome = outcome;
                return;
            }
            if (instance.IsClient || !instance.minigameAuthority.IsActive || instance.minigameAuthority.Kind != MinigameKind.Punchout)
                return;
            // If Init was not seen, the first controller to report is adopted; any other instance
            // is then ignored.
            if (instance.minigamePunchout == null) instance.minigamePunchout = punchout;
            if (instance.minigamePunchout != punchout) return;
            if (instance.minigamePendingOutcome == MinigameOutcome.None) instance.minigamePendingOutcome = outcome;
        }

        /// <summary>
        /// Returning false skips the game's PlaceNPC. That happens during a parallel match for a
        /// null controller or the local parallel one, unless an outcome is being spawned.
        /// </summary>
        public static bool MinigamePunchoutPlaceNpcPrefix(PunchoutController __instance)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null || instance.parallelPunchoutSpawningOutcome) return true;
            if (instance.IsParallelPunchoutActive())
            {
                if (__instance == null || ReferenceEquals(__instance, instance.parallelPunchoutLocal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Same rule as the PlaceNPC prefix, applied to PlaceNote.
        /// </summary>
        public static bool MinigamePunchoutPlaceNotePrefix(PunchoutController __instance)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null || instance.parallelPunchoutSpawningOutcome) return true;
            if (instance.IsParallelPunchoutActive())
            {
                if (__instance == null || ReferenceEquals(__instance, instance.parallelPunchoutLocal)) return false;
            }
            return true;
        }

        /// <summary>
        /// Runs before teardown so the local parallel match's result is read while the controller
        /// still holds it.
        /// </summary>
        public static void MinigamePunchoutTeardownPrefix(PunchoutController __instance)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null || __instance == null) return;
            if (instance.parallelPunchoutLocal != null && ReferenceEquals(instance.parallelPunchoutLocal, __instance))
                instance.CaptureParallelLocalTeardown(__instance);
        }

        public static void MinigamePunchoutTeardownPostfix(PunchoutController __instance)
        {
            EtgMultiplayerPlugin instance = Instance;
            // The local parallel reference is cleared first; the host then settles at once if
            // every report is already in.
            if (instance != null && instance.parallelPunchoutLocal != null && ReferenceEquals(instance.parallelPunchoutLocal, __instance))
            {
                instance.parallelPunchoutLocal = null;
                if (!instance.IsClient && instance.hosting && instance.parallelPunchoutState.AllDone) instance.SettleHostParallelPunchout();
                return;
            }
            MinigameTerminal(__instance);
        }

        /// <summary>
        /// Teardown ends the shared match on the host, using the outcome stored by the fade hooks.
        /// </summary>
        private static void MinigameTerminal(PunchoutController punchout)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null || instance.IsClient || !instance.minigameAuthority.IsActive ||
                instance.minigameAuthority.Kind != MinigameKind.Punchout) return;
            if (instance.minigamePunchout == null) instance.minigamePunchout = punchout;
            if (instance.minigamePunchout != punchout) return;
            instance.CapturePunchoutTerminal(instance.minigamePendingOutcome);
        }

        private void CapturePunchoutTerminal(MinigameOutcome outcome)
        {
            if (minigameTerminalSent) return;
            // A teardown with no fade recorded is sent as Aborted.
            if (outcome == MinigameOutcome.None) outcome = MinigameOutcome.Aborted;
            // 255 stands for no winner. A slot is named only on a win.
            byte winner = outcome == MinigameOutcome.PunchoutWin ? minigameAuthority.ControllerSlot : (byte)255;
            int[] rewards = null;
            byte keys = 0;
            if (minigamePunchout != null && minigamePunchout.Opponent != null)
            {
                // Keys dropped are clamped into 0 to 255 to fit one byte.
                keys = (byte)Math.Min(255, Math.Max(0, minigamePunchout.Opponent.NumKeysDropped));
                rewards = CopyPunchoutRewards(minigamePunchout.Opponent.DroppedRewardIds, 4, true);
            }
            minigameTerminalSent = true;
            // Built before the authority is cleared, because it reads the controller slot and
            // spectator mask from it.
            byte[] packet = MinigameAuthorityWire.BuildTerminal(++minigameSequence, WireRevision, MinigameKind.Punchout,
                outcome, winner, minigameAuthority.ControllerSlot, minigameAuthority.SpectatorMask, keys, rewards);
            BroadcastWorldPacket(packet);
            minigamePunchout = null;
            minigameOpponent = null;
            minigamePendingOutcome = MinigameOutcome.None;
            ClearMinigamePressed();
            minigameStateTimer = 0f;
            minigameAuthority.Clear();
            DestroyPunchoutView();
            UnlockMinigamePlayers();
        }

        private void SendMinigameActions()
        {
            // Only a connected client (slot above 0) that currently controls the shared match
            // sends buttons.
            if (!IsClient || mySlot <= 0 || minigameAuthority.Kind != MinigameKind.Punchout || !minigameAuthority.IsController(mySlot)) return;
            BraveInput input = BraveInput.GetInstanceForPlayer(0);
            GungeonActions actions = input == null ? null : input.ActiveActions;
            if (actions == null) return;
            // One bit per action, for example block plus right punch gives 4 | 32 = 36; frames
            // with no press send nothing.
            byte buttons = 0;
            if (actions.PunchoutDodgeLeft.WasPressed) buttons |= 1 << 0;
            if (actions.PunchoutDodgeRight.WasPressed) buttons |= 1 << 1;
            if (actions.PunchoutBlock.WasPressed) buttons |= 1 << 2;
            if (actions.PunchoutDuck.WasPressed) buttons |= 1 << 3;
            if (actions.PunchoutPunchLeft.WasPressed) buttons |= 1 << 4;
            if (actions.PunchoutPunchRight.WasPressed) buttons |= 1 << 5;
            if (actions.PunchoutSuper.WasPressed) buttons |= 1 << 6;
            if (buttons == 0) return;
            // The current round goes along so the host can reject presses meant for an earlier
            // controller.
            SendWorldPacket(MinigameAuthorityWire.BuildAction(++minigameSequence, WireRevision, MinigameKind.Punchout, mySlot, buttons, minigameAuthority.Round), manualPeer);
        }

        public void TickMinigameAuthority(float dt)
        {
            // The result banner counts down even outside a session, so it disappears after one
            // ends.
            if (minigameResultLabel != null)
            {
                minigameResultTimer -= dt;
                if (minigameResultTimer <= 0f) ClearMinigameResult();
            }
            if (!sessionStarted) return;
            if (parallelPunchoutMode || IsParallelPunchoutActive()) TickParallelPunchout(dt);
            if (!minigameAuthority.IsActive) return;
            SendMinigameActions();
            if (IsClient) return;
            // If the host stops hosting or loses its controller, an abort is broadcast unless a
            // terminal already went out, and the authority is cleared.
            if (!hosting || minigamePunchout == null)
            {
                if (!minigameTerminalSent) BroadcastWorldPacket(MinigameAuthorityWire.BuildTerminal(++minigameSequence, WireRevision,
                    MinigameKind.Punchout, MinigameOutcome.Aborted, 255, minigameAuthority.ControllerSlot, minigameAuthority.SpectatorMask, 0, null));
                ClearMinigameAuthority(true);
                return;
            }
            // Phase changes are polled here, since no hook reports them directly.
            if (minigameOpponent != null && minigameOpponent.Phase != minigameObservedPhase) HandlePunchoutPhase(minigameOpponent);
            // When the controller disconnects, control passes to the lowest connected slot; with
            // nobody left, the match is aborted.
            if (minigameAuthority.Kind == MinigameKind.Punchout && !CoopSlotConnected(minigameAuthority.ControllerSlot))
            {
                byte[] alive = ConnectedMinigameSlots();
                if (alive.Length == 0)
                {
                    BroadcastWorldPacket(MinigameAuthorityWire.BuildTerminal(++minigameSequence, WireRevision,
                        MinigameKind.Punchout, MinigameOutcome.Aborted, 255, minigameAuthority.ControllerSlot, minigameAuthority.SpectatorMask, 0, null));
                    ClearMinigameAuthority(true);
                    return;
                }
                // Handover happens only when the chosen slot does not already control; it clears
                // old presses, takes the new round and rebuilds the spectator mask before a forced
                // send.
                if (!minigameAuthority.IsController(alive[0]))
                {
                    ClearMinigamePressed();
                    minigameAuthority.AdvanceTo(alive[0]);
                    minigameActionRound = minigameAuthority.Round;
                    RebuildMinigameSpectatorMask(alive);
                    BroadcastMinigameState(true);
                }
            }
            minigameStateTimer -= dt;
            if (minigameStateTimer > 0f) return;
            // Full state goes out at most once per 0.033 s (about 30 per second). Phase changes and
            // handovers bypass this by forcing a send.
            minigameStateTimer = 0.033f;
            BroadcastMinigameState();
        }

        private void BroadcastMinigameState() { BroadcastMinigameState(false); }

        private void BroadcastMinigameState(bool force)
        {
            if (!sessionStarted || !minigameAuthority.IsActive) return;
            MinigamePunchoutSnapshot view = SamplePunchoutSnapshot();
            // An unforced send is skipped when either sprite could not be sampled, which shows as
            // a collection key of 0.
            if (!force && (view.Player.Collection == 0 || view.Opponent.Collection == 0)) return;
            float playerHealth = view.PlayerHealth;
            float opponentHealth = view.OpponentHealth;
            float timer = view.Timer;
            byte bx = 0, by = 0; ushort width = 0, height = 0;
            if (minigamePunchout != null && minigamePunchout.Player != null)
            {
                RoomHandler room = minigamePunchout.Player.transform.position.GetAbsoluteRoom();
                if (room != null)
                {
                    // Only the low 8 bits of the room base are sent, for example x = 300 becomes
                    // 44. Sizes are clamped to non-negative values first.
                    bx = unchecked((byte)(room.area.basePosition.x & 0xFF)); by = unchecked((byte)(room.area.basePosition.y & 0xFF));
                    width = unchecked((ushort)Math.Max(0, room.area.dimensions.x)); height = unchecked((ushort)Math.Max(0, room.area.dimensions.y));
                }
            }
            BroadcastWorldPacket(MinigameAuthorityWire.BuildState(++minigameSequence, WireRevision,
                minigameAuthority.Kind, minigameAuthority.Phase, minigameAuthority.ControllerSlot,
                minigameAuthority.SpectatorMask, minigameAuthority.Round, minigameAuthority.ConnectedMask,
                bx, by, width, height, playerHealth, opponentHealth, timer, view));
        }

        private MinigamePunchoutSnapshot SamplePunchoutSnapshot()
        {
            MinigamePunchoutSnapshot view = new MinigamePunchoutSnapshot();
            // With no controller, an all-default snapshot is returned.
            if (minigamePunchout == null) return view;
            view.Player = SamplePunchoutPart(minigamePunchout.Player);
            view.Opponent = SamplePunchoutPart(minigamePunchout.Opponent);
            if (minigamePunchout.Player != null)
            {
                var player = minigamePunchout.Player;
                view.PlayerId = (byte)Math.Max(0, Math.Min(255, player.PlayerID));
                // Stars are clamped to 0 to 3 and the player id to 0 to 255 so each fits its byte.
                view.PlayerStars = (byte)Math.Max(0, Math.Min(3, player.Stars));
                view.PlayerVisible = player.gameObject.activeInHierarchy ? (byte)1 : (byte)0;
                view.PlayerHealth = player.Health;
            }
            if (minigamePunchout.Opponent != null)
            {
                view.OpponentPhase = (byte)Math.Max(0, Math.Min(255, minigamePunchout.Opponent.Phase));
                view.OpponentVisible = minigamePunchout.Opponent.gameObject.activeInHierarchy ? (byte)1 : (byte)0;
                view.OpponentHealth = minigamePunchout.Opponent.Health;
            }
            view.Timer = minigamePunchout.Timer;
            // Seconds are rounded up, then split into clock digits, for example 125.2 becomes 126
            // s, which is 2 min 6 s and digits 0,2,0,6. A negative timer shows 0, and minutes over
            // 99 lose their hundreds through the modulo.
            int totalSeconds = Math.Max(0, (int)Math.Ceiling(minigamePunchout.Timer));
            int minutes = totalSeconds / 60;
            totalSeconds -= minutes * 60;
            view.TimerMinuteTens = (byte)((minutes / 10) % 10);
            view.TimerMinuteOnes = (byte)(minutes % 10);
            view.TimerSecondTens = (byte)((totalSeconds / 10) % 10);
            view.TimerSecondOnes = (byte)(totalSeconds % 10);
            view.HideUi = Math.Max(0f, Math.Min(1f, minigamePunchout.HideUiAmount));
            view.HideControls = Math.Max(0f, Math.Min(1f, minigamePunchout.HideControlsUiAmount));
            // The HUD counts as visible until the hide amount reaches 0.99.
            view.HudVisible = view.HideUi < 0.99f ? (byte)1 : (byte)0;
            return view;
        }

        /// <summary>
        /// Returns a default part, which has collection key 0, when the actor, sprite, collection
        /// or renderer is missing or the sprite id is negative.
        /// </summary>
        private static MinigamePunchoutPart SamplePunchoutPart(PunchoutGameActor actor)
        {
            MinigamePunchoutPart part = new MinigamePunchoutPart();
            if (actor == null || actor.sprite == null || actor.sprite.Collection == null || actor.sprite.renderer == null || actor.sprite.spriteId < 0) return part;
            tk2dBaseSprite sprite = actor.sprite;
            part.Collection = BossChildrenWire.Key(sprite.Collection.name);
            // The sprite id is capped at TrapOwnerFamily before narrowing to ushort.
            part.Sprite = unchecked((ushort)Math.Min(TrapOwnerFamily, sprite.spriteId));
            // Bit 0 means visible, bit 1 flipped on X, bit 2 flipped on Y; for example a visible
            // sprite flipped on X gives 3.
            part.Flags = (byte)((sprite.renderer.enabled && sprite.gameObject.activeInHierarchy ? 1 : 0) |
                                (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0));
            Vector3 position = sprite.transform.position; Vector3 scale = sprite.transform.lossyScale;
            part.X = position.x; part.Y = position.y; part.Z = position.z; part.Angle = sprite.transform.eulerAngles.z;
            part.ScaleX = scale.x; part.ScaleY = scale.y; part.Height = sprite.HeightOffGround;
            part.ClipTime = actor.spriteAnimator != null ? Math.Max(0f, actor.spriteAnimator.clipTime) : 0f;
            return part;
        }

        public void HandleMinigameAuthority(byte[] data)
        {
            if (!IsClient || !MinigameAuthorityWire.Valid(data, WireRevision)) return;
            // Byte 13 selects the message: 4, 6 and 7 are parallel start, status and terminal, 1
            // is shared state and 3 is shared terminal; other values are ignored here.
            byte phase = data[13];
            if (phase == 4)
            {
                HandleParallelPunchoutStart(data);
                return;
            }
            if (phase == 6)
            {
                HandleParallelPunchoutStatus(data);
                return;
            }
            if (phase == 7)
            {
                HandleParallelPunchoutTerminal(data);
                return;
            }
            if (phase == 1)
            {
                ClearMinigameResult();
                ApplyMinigameState(data);
                ApplyPunchoutSnapshot(data);
            }
            else if (phase == 3)
            {
                int[] rewards = MinigameAuthorityWire.ReadRewards(data, data[21]);
                // If the rewards cannot be mapped to local ids, the whole terminal is dropped and
                // the authority stays active.
                if (!TryLocalizePunchoutRewards(rewards)) return;
                minigameTerminalOutcome = data[16]; minigameTerminalWinner = data[17]; minigameTerminalKeys = data[20]; minigameTerminalRewards = rewards;
                LogBoth("MINIGAME-TERMINAL outcome=" + minigameTerminalOutcome + " winnerSlot=" + minigameTerminalWinner + " keys=" + minigameTerminalKeys + " rewards=" + (minigameTerminalRewards == null ? 0 : minigameTerminalRewards.Length));
                // Progress flags are set only when the kind byte is 1 and the outcome is a real
                // result rather than Aborted or None.
                if (data[12] == 1 && minigameTerminalOutcome != (byte)MinigameOutcome.Aborted && minigameTerminalOutcome != (byte)MinigameOutcome.None)
                {
                    if (GameStatsManager.HasInstance)
                    {
                        GameStatsManager.Instance.SetFlag(PunchoutCompletedFlag, true);
                        if (minigameTerminalOutcome == (byte)MinigameOutcome.PunchoutWin) GameStatsManager.Instance.SetFlag(PunchoutWonFlag, true);
                    }
                    if (minigameTerminalOutcome == (byte)MinigameOutcome.PunchoutWin) PickupObject.RatBeatenAtPunchout = true;
                }
                // Authority is cleared before the banner is shown, so the banner reflects the
                // stored terminal values.
                ClearMinigameAuthority(false);
                ShowMinigameResult();
            }
        }

        public void HandleMinigameAction(byte[] data, int assignedSlot)
        {
            if (!hosting || !MinigameAuthorityWire.Valid(data, WireRevision)) return;
            // Byte 13 value 5 is a parallel report; its slot byte must match the sender's assigned
            // slot, so a peer can report only for itself.
            if (data[13] == 5)
            {
                if (data[17] != assignedSlot) return;
                ParallelPunchoutReport report = MinigameAuthorityWire.ReadParallelReport(data);
                // With no parallel match active, a late report from the last session gets that
                // session's terminal resent. This needs a matching session id, the slot among its
                // participants, and at least 0.5 s since the last resend to that slot.
                if (!parallelPunchoutState.IsActive)
                {
                    if (!sessionStarted || assignedSlot <= 0 || !parallelPunchoutHasLastTerminal ||
                        report.SessionId != parallelPunchoutLastTerminal.SessionId ||
                        (parallelPunchoutLastTerminal.ParticipantsMask & (1 << assignedSlot)) == 0 ||
                        Time.unscaledTime < parallelPunchoutTerminalRetryAt[assignedSlot] ||
                        !TryLocalizePunchoutRewards(report.Rewards)) return;
                    foreach (Peer peer in peers.Values)
                    {
                        // The terminal goes to the first peer holding that slot that is not in
                        // transport recovery.
                        if (peer.assignedSlot != assignedSlot || peer.transportRecoveryPending) continue;
                        parallelPunchoutTerminalRetryAt[assignedSlot] = Time.unscaledTime + 0.5f;
                        SendWorldPacket(MinigameAuthorityWire.BuildParallelTerminal(++minigameSequence, WireRevision, parallelPunchoutLastTerminal), peer.handle);
                        break;
                    }
                    return;
                }
                if (!TryLocalizePunchoutRewards(report.Rewards)) return;
                // Flag bit 0 marks the report as finished and bit 1 marks the pitfall as held.
                bool finished = (report.Flags & 1) != 0;
                bool pitfallHeld = (report.Flags & 2) != 0;
                // Status is broadcast only when ApplyReport returns true, and the match settles
                // once every participant is done.
                if (parallelPunchoutState.ApplyReport(report.Slot, report.SessionId, finished, pitfallHeld, report.Outcome, report.Phase,
                    report.HealthPct, report.KeysDropped, report.Rewards))
                {
                    BroadcastParallelPunchoutStatus();
                    if (parallelPunchoutState.AllDone) SettleHostParallelPunchout();
                }
                return;
            }
            // An action packet is accepted only from its own slot and only when the authority
            // accepts that slot, button mask and round.
            if (data[13] != 2 || data[16] != assignedSlot || !minigameAuthority.AcceptAction(data[16], data[17], data[18])) return;
            minigameActionSlot = data[16]; byte buttons = data[17];
            // Presses are OR'd into the buffer, so several packets arriving before the game reads
            // input add up instead of replacing each other.
            for (int i = 0; i < 7; i++) if ((buttons & (1 << i)) != 0) minigamePressed[i] = true;
            minigameActionRound = data[18];
        }

        private void ApplyMinigameState(byte[] data)
        {
            minigameAuthority.Apply((MinigameKind)data[12], data[16], data[17], data[18], data[21], data[6]);
            // After the state is applied, the local player is locked so it stays still while the
            // minigame runs.
            LockMinigameLocalPlayer();
        }
    }
}
