/*
 * Handles the end of the parallel punchout minigame and adds coop behaviour to the minimap. For
 * punchout, it drops deferred loot while recording each delivered item in a bitmask, applies the
 * team outcome to stats flags, and spawns one post-fight actor. It also holds or releases the rat
 * room's pitfalls, shows the waiting and result labels, replays the session to a single peer,
 * clears runtime state, and maps reward ids between local and wire form. For the minimap,
 * InstallMinimapCoopHooks caches three private Minimap fields by reflection and then patches three
 * methods. The reveal prefix queues obscured rooms the party has explored into
 * pendingPartyExploredMinimapRooms. The LateUpdate prefix drains that queue and paints each room's
 * floor and border tiles directly into the minimap tilemap.
 */
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Any slot of 4 or more, including this byte.MaxValue default, is shown as "BEST NONE" by
        /// ShowParallelMinigameResult.
        /// </summary>
        private byte minigameTerminalWinner = byte.MaxValue;

        /// <summary>
        /// Created on first use by UpdateParallelPunchoutWaitingHud and reused after that;
        /// HideParallelWaitingHud destroys it and sets it back to null, so the next update builds a
        /// new one.
        /// </summary>
        private dfLabel parallelWaitingLabel = null;
        /// <summary>
        /// While true, SetParallelPunchoutPitfallHeld still records the requested state but no
        /// longer looks up or changes the room controller.
        /// </summary>
        private bool applicationQuitting = false;

        /// <summary>
        /// Scratch drop positions that follow the delivered-mask layout: indices 0 to 5 are key
        /// slots and 6 to 13 are reward slots, so 14 = 6 keys + 8 rewards.
        /// </summary>
        private readonly Vector2[] parallelPunchoutLootPositions = new Vector2[14];

        /// <summary>
        /// Materializes one mask-guarded deferred loot drop at absolute authored RatRoom grid cells.
        /// Returns false while the loaded room is unavailable so resume/terminal overlap paths retry instead of
        /// consuming mask bits under the transferred room's coordinate mapping.
        /// </summary>
        private bool SpawnParallelPunchoutLootEntry(DeferredRewardEntry entry)
        {
            // Clamping to 6 keys and 8 rewards keeps every mask bit within 0..13 and every index
            // inside parallelPunchoutLootPositions.
            int teamKeys = Math.Min((int)entry.teamKeys, 6);
            int[] rewards = entry.rewardList;
            int rewardCount = rewards == null ? 0 : Math.Min(rewards.Length, 8);
            // An entry with nothing to drop counts as fully delivered.
            if (teamKeys == 0 && rewardCount == 0)
            {
                return true;
            }

            RoomHandler room;
            Vector3 origin;
            Vector2 fallback;
            // Returning here happens before any mask bit changes, so the caller can try the same
            // entry again later.
            if (!TryResolveParallelPunchoutAnchor(entry, out room, out origin, out fallback))
            {
                return false;
            }

            // Shared by ref across both placement loops, so the log below reports the total
            // fallbacks for keys and rewards together.
            int fallbackDrops = 0;
            // All undelivered positions are resolved before anything spawns, so a failure in
            // either loop returns without dropping any item or setting any bit.
            for (int slot = 0; slot < teamKeys; slot++)
            {
                if ((entry.deliveredMask & (1u << slot)) != 0)
                {
                    continue;
                }

                int column = slot % 3;
                // Keys 0 to 2 form the left column and keys 3 to 5 the right, with the middle key
                // pushed one cell outward. Slot 0 lands at x 14.25, y 17, slot 1 at 13.25, 14.5,
                // and slot 2 at 14.25, 12; slots 3 to 5 land at x 30.25, 31.25 and 30.25.
                float localX = slot < 3 ? (column == 1 ? 13.25f : 14.25f) : (column == 1 ? 31.25f : 30.25f);
                Vector2 absoluteCell = (Vector2)origin + new Vector2(localX, 17f - column * 2.5f);
                if (!ResolveParallelPunchoutDrop(room, absoluteCell, fallback, out parallelPunchoutLootPositions[slot], ref fallbackDrops))
                {
                    return false;
                }
            }

            for (int slot = 0; slot < rewardCount; slot++)
            {
                if ((entry.deliveredMask & (1u << (6 + slot))) != 0)
                {
                    continue;
                }
                // Even slots go on the right of the circle and odd slots on the left, and line is
                // the number of slots on this slot's side. With 5 rewards, the even slots 0, 2 and
                // 4 give (5+1)/2 = 3, and the odd slots 1 and 3 give 5/2 = 2.
                int line = (rewardCount + (slot % 2 == 0 ? 1 : 0)) / 2;
                double anchorAngle = line <= 1 ? 0.0 : (-Math.PI / 6d) + (slot / 2) * ((Math.PI / 3d) / (line - 1));
                double angle = (slot % 2 == 0 ? 0.0 : Math.PI) + anchorAngle;
                // Places the reward on a circle of radius 11 around (22.25, 14.5). Slot 0 of 5
                // rewards, at -30°, lands at about (31.78, 9.0) from the room origin.
                Vector2 absoluteCell = (Vector2)origin + new Vector2(22.25f + 11f * (float)Math.Cos(angle), 14.5f + 11f * (float)Math.Sin(angle));
                if (!ResolveParallelPunchoutDrop(room, absoluteCell, fallback, out parallelPunchoutLootPositions[6 + slot], ref fallbackDrops))
                {
                    return false;
                }
            }

            if (fallbackDrops > 0)
            {
                LogBoth("PARALLEL-PUNCHOUT-LOOT-FALLBACK: " + fallbackDrops + " drop(s) fell back to room center/player feet at (" + fallback.x + "," + fallback.y + ")");
            }

            if (teamKeys > 0)
            {
                // If the key prefab is missing, the key bits stay clear, so a later call on the
                // same entry would try those keys again.
                PickupObject keyPickup = PickupObjectDatabase.GetById(GlobalItemIds.RatKey);
                GameObject keyPrefab = keyPickup == null ? null : keyPickup.gameObject;
                if (keyPrefab != null)
                {
                    for (int slot = 0; slot < teamKeys; slot++)
                    {
                        uint bit = 1u << slot;
                        if ((entry.deliveredMask & bit) != 0)
                        {
                            continue;
                        }

                        LootEngine.SpawnItem(keyPrefab, parallelPunchoutLootPositions[slot], Vector2.zero, 0f, true, false, false);
                        // The bit is set right after each spawn, so items already dropped stay
                        // recorded even if a later spawn throws.
                        entry.deliveredMask |= bit;
                    }
                }
            }

            if (rewards != null && rewardCount > 0)
            {
                for (int slot = 0; slot < rewardCount; slot++)
                {
                    uint bit = 1u << (6 + slot);
                    if ((entry.deliveredMask & bit) != 0)
                    {
                        continue;
                    }

                    PickupObject rewardPickup = PickupObjectDatabase.GetById(rewards[slot]);
                    GameObject rewardPrefab = rewardPickup == null ? null : rewardPickup.gameObject;
                    // A reward id with no prefab is marked delivered without spawning, so it is
                    // not looked up again on later calls.
                    if (rewardPrefab == null)
                    {
                        entry.deliveredMask |= bit;
                        continue;
                    }

                    LootEngine.SpawnItem(rewardPrefab, parallelPunchoutLootPositions[6 + slot], Vector2.zero, 0f, true, false, false);
                    entry.deliveredMask |= bit;
                }
            }

            return true;
        }

        /// <summary>
        /// Any real outcome (anything other than Aborted or None) sets the rat-key stats flag, and
        /// a win also sets the punchout-won flag and the static RatBeatenAtPunchout. Then at most
        /// one post-fight actor spawns per runtime: flag bit 1 picks the won rat NPC and bit 2 the
        /// lost note, and the win prefab is preferred when both bits are set.
        /// </summary>
        private void ApplyParallelPunchoutTeamOutcome(ParallelPunchoutTerminal terminal)
        {
            if (terminal.TeamOutcome != MinigameOutcome.Aborted && terminal.TeamOutcome != MinigameOutcome.None)
            {
                if (GameStatsManager.HasInstance)
                {
                    GameStatsManager.Instance.SetFlag(GungeonFlags.RAT_RAT_KEY_GIVEN_TO_RAT, true);
                    if (terminal.TeamOutcome == MinigameOutcome.PunchoutWin)
                    {
                        GameStatsManager.Instance.SetFlag(PunchoutWonFlag, true);
                    }
                }
                if (terminal.TeamOutcome == MinigameOutcome.PunchoutWin)
                {
                    PickupObject.RatBeatenAtPunchout = true;
                }
            }

            // parallelPunchoutPostFightSpawned is reset only by ClearParallelPunchoutRuntime.
            if (parallelPunchoutPostFightSpawned)
            {
                return;
            }

            PunchoutController controller = PunchoutSource();
            if (controller == null)
            {
                return;
            }

            GameObject prefab = null;
            if ((terminal.Flags & 1) != 0 && controller.PlayerWonRatNPC != null)
            {
                prefab = controller.PlayerWonRatNPC.gameObject;
            }
            else if ((terminal.Flags & 2) != 0 && controller.PlayerLostNotePrefab != null)
            {
                prefab = controller.PlayerLostNotePrefab.gameObject;
            }
            if (prefab == null)
            {
                return;
            }

            // The flag is set before the spawn attempt, so an attempt that finds no room or no
            // clear spot is not repeated until the runtime is cleared.
            parallelPunchoutPostFightSpawned = true;
            parallelPunchoutSpawningOutcome = true;
            // try/finally makes sure parallelPunchoutSpawningOutcome is true only while the spawn
            // call runs, even if the call throws.
            try
            {
                SpawnParallelPunchoutPostFightActor(prefab);
            }
            finally
            {
                parallelPunchoutSpawningOutcome = false;
            }
        }

        /// <summary>
        /// Places the prefab at a centred, visible, clear 3x3 spot in the room of the best active
        /// player, falling back to the primary player. Nothing happens if there is no manager,
        /// player, room, prefab or spot.
        /// </summary>
        private static void SpawnParallelPunchoutPostFightActor(GameObject prefab)
        {
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = gameManager == null ? null : (gameManager.BestActivePlayer ?? gameManager.PrimaryPlayer);
            RoomHandler room = player == null ? null : player.CurrentRoom;
            if (room == null || prefab == null)
            {
                return;
            }

            bool found = false;
            IntVector2 cell = room.GetCenteredVisibleClearSpot(3, 3, ref found, true);
            // Converts the absolute cell to a room-relative one, plus one on each axis, for
            // InstantiateDungeonPlaceable. The result is only used once found is true.
            cell = cell - room.area.basePosition + IntVector2.One;
            if (!found)
            {
                return;
            }

            GameObject spawned = DungeonPlaceableUtility.InstantiateDungeonPlaceable(prefab, room, cell, false, AIActor.AwakenAnimationType.Default, false);
            if (spawned == null)
            {
                return;
            }
            // Each interactable found on the spawned object or its children is registered with the
            // room.
            IPlayerInteractable[] interactables = spawned.GetInterfacesInChildren<IPlayerInteractable>();
            for (int i = 0; interactables != null && i < interactables.Length; i++)
            {
                room.RegisterInteractable(interactables[i]);
            }
        }

        private void SetParallelPunchoutPitfallHeld(bool held)
        {
            // Skips only a repeated release. A repeated hold still reaches the controller and
            // disables pitfalls again.
            if (parallelPunchoutPitfallHeld == held && !held)
            {
                return;
            }

            // The flag is stored before the quit and loading checks, so it reflects the request
            // even when the controller cannot be reached.
            parallelPunchoutPitfallHeld = held;
            if (applicationQuitting)
            {
                return;
            }

            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (gameManager == null || gameManager.IsLoadingLevel)
            {
                return;
            }

            MetalGearRatRoomController controller = UnityEngine.Object.FindObjectOfType<MetalGearRatRoomController>();
            if (controller == null)
            {
                return;
            }

            if (held)
            {
                controller.EnablePitfalls(false);
            }
            else
            {
                controller.EnablePitfalls(true);
            }
        }

        /// <summary>
        /// Counts participants and finished players over slots 0 to 3 from the two status bitmasks.
        /// For example, ParticipantsMask 0b1011 with DoneMask 0b0010 gives total 3 and done 1, so
        /// the label reads "WAITING TEAMMATES 1/3 | BEST KEYS n/6".
        /// </summary>
        private void UpdateParallelPunchoutWaitingHud(ParallelPunchoutStatus status)
        {
            if (!GameUIRoot.HasInstance || GameUIRoot.Instance == null)
            {
                return;
            }

            dfGUIManager manager = GameUIRoot.Instance.Manager;
            if (manager == null)
            {
                return;
            }

            if (parallelWaitingLabel == null)
            {
                dfLabel label = manager.AddControl<dfLabel>();
                label.name = "EtgmPunchoutWaiting";
                label.AutoSize = true;
                label.TextScale = 1f;
                label.RelativePosition = new Vector3(16f, 80f, 0f);
                parallelWaitingLabel = label;
            }

            int done = 0;
            int total = 0;
            for (int slot = 0; slot < 4; slot++)
            {
                if ((status.ParticipantsMask & (1 << slot)) != 0)
                {
                    total++;
                    if ((status.DoneMask & (1 << slot)) != 0)
                    {
                        done++;
                    }
                }
            }

            // An empty participant mask shows the generic text with the key count fixed at 0.
            if (total == 0)
            {
                parallelWaitingLabel.Text = "WAITING FOR TEAMMATES... BEST KEYS 0/6";
            }
            else
            {
                parallelWaitingLabel.Text = "WAITING TEAMMATES " + done + "/" + total + " | BEST KEYS " + status.BestKeys + "/6";
            }
            parallelWaitingLabel.IsVisible = true;
        }

        private void HideParallelWaitingHud()
        {
            if (parallelWaitingLabel != null)
            {
                UnityEngine.Object.Destroy(parallelWaitingLabel.gameObject);
            }
            // The reference is cleared even when no label exists, so the next waiting update
            // always creates a fresh control.
            parallelWaitingLabel = null;
        }

        /// <summary>
        /// The terminal's outcome, winner, keys and rewards are stored before the UI checks, so the
        /// result fields are filled even when no GUI manager exists and no label is shown.
        /// </summary>
        private void ShowParallelMinigameResult(ParallelPunchoutTerminal terminal)
        {
            ClearMinigameResult();
            minigameTerminalOutcome = (byte)terminal.TeamOutcome;
            minigameTerminalWinner = terminal.WinnerSlot;
            minigameTerminalKeys = terminal.TeamKeys;
            minigameTerminalRewards = terminal.Rewards;

            if (!GameUIRoot.HasInstance || GameUIRoot.Instance == null)
            {
                return;
            }

            dfGUIManager manager = GameUIRoot.Instance.Manager;
            if (manager == null)
            {
                return;
            }

            dfLabel resultLabel = manager.AddControl<dfLabel>();
            resultLabel.name = "EtgmPunchoutResult";
            resultLabel.AutoSize = true;
            resultLabel.TextScale = 1.2f;
            resultLabel.RelativePosition = new Vector3(0f, 80f, 0f);

            string outcomeText;
            if (terminal.TeamOutcome == MinigameOutcome.PunchoutWin)
            {
                outcomeText = "TEAM WIN";
            }
            else if (terminal.TeamOutcome == MinigameOutcome.PunchoutLose)
            {
                outcomeText = "TEAM LOSE";
            }
            else if (terminal.TeamOutcome == MinigameOutcome.PunchoutEscape)
            {
                outcomeText = "TEAM ESCAPE";
            }
            else
            {
                // Every outcome other than win, lose or escape, None included, is shown as
                // aborted.
                outcomeText = "TEAM ABORTED";
            }

            int rewardCount = terminal.Rewards == null ? 0 : terminal.Rewards.Length;
            // Slots 0 to 3 show as P1 to P4; for example, WinnerSlot 2 gives " BEST P3".
            string winnerText = terminal.WinnerSlot < 4
                ? " BEST P" + (terminal.WinnerSlot + 1)
                : " BEST NONE";
            resultLabel.Text = outcomeText + winnerText + " | KEYS " + terminal.TeamKeys + "/6 | REWARDS " + rewardCount;
            resultLabel.IsVisible = true;
            minigameResultLabel = resultLabel;
            // minigameResultTimer is set to 5 here alongside the stored label.
            minigameResultTimer = 5f;
        }

        /// <summary>
        /// Runs only on a hosting, started, non-client session in parallel punchout mode, and sends
        /// only to the given peer. An active session is replayed as a start packet followed by the
        /// current status, otherwise the last terminal packet is sent if one exists. Each packet
        /// takes the next minigameSequence value.
        /// </summary>
        private void ReplayParallelPunchoutTo(PeerHandle target)
        {
            if (IsClient || !hosting || !sessionStarted || !parallelPunchoutMode)
            {
                return;
            }

            if (parallelPunchoutState.IsActive)
            {
                SendWorldPacket(MinigameAuthorityWire.BuildParallelStart(++minigameSequence, WireRevision, parallelPunchoutActiveSessionId, parallelPunchoutState.ParticipantMask, parallelPunchoutStartFlags), target);
                SendWorldPacket(MinigameAuthorityWire.BuildParallelStatus(++minigameSequence, WireRevision, parallelPunchoutState.BuildStatus()), target);
                return;
            }

            if (parallelPunchoutHasLastTerminal)
            {
                SendWorldPacket(MinigameAuthorityWire.BuildParallelTerminal(++minigameSequence, WireRevision, parallelPunchoutLastTerminal), target);
            }
        }

        /// <summary>
        /// With clearFloorTerminal false, the reward ledger, last wake room, settled session id and
        /// last terminal are kept, so ReplayParallelPunchoutTo can still send the finished result.
        /// </summary>
        private void ClearParallelPunchoutRuntime(bool clearFloorTerminal)
        {
            parallelPunchoutState.Reset();
            parallelPunchoutLocal = null;
            parallelPunchoutPendingOutcome = MinigameOutcome.None;
            parallelPunchoutActiveSessionId = 0;
            parallelPunchoutStartFlags = 0;
            parallelPunchoutStartResendTimer = 0f;
            parallelPunchoutSyncTimer = 0f;
            parallelPunchoutPitfallHeld = false;
            parallelPunchoutSpawningOutcome = false;
            parallelPunchoutPostFightSpawned = false;
            parallelPunchoutClientFinished = false;
            parallelPunchoutClientFinalReport = default(ParallelPunchoutReport);
            parallelPunchoutLastStatus = default(ParallelPunchoutStatus);
            HideParallelWaitingHud();
            if (clearFloorTerminal)
            {
                // The log delegate is built once and reused on later clears.
                if (parallelPunchoutLogDelegate == null)
                {
                    parallelPunchoutLogDelegate = LogParallelPunchoutDeferred;
                }
                parallelPunchoutRewardLedger.ClearAll("floor-or-runtime-reset", parallelPunchoutLogDelegate);
                parallelPunchoutLastWakeRoom = null;
                parallelPunchoutSettledSessionId = 0;
                parallelPunchoutHasLastTerminal = false;
                parallelPunchoutLastTerminal = default(ParallelPunchoutTerminal);
            }
        }

        /// <summary>
        /// Slots 0, 1 and 2 go to x 17.25, 27.5 and 20.5, and any other slot goes to 24. All of
        /// them sit at y 14.5 from the room origin.
        /// </summary>
        private static void WarpPlayerAroundRatRoom(PlayerController player, Vector3 roomOrigin, int slot)
        {
            if (player == null)
            {
                return;
            }

            float x = slot == 0 ? 17.25f : (slot == 1 ? 27.5f : (slot == 2 ? 20.5f : 24f));
            player.WarpToPoint(roomOrigin + new Vector3(x, 14.5f, 0f), false, false);
        }

        /// <summary>
        /// Limits phase to 0..2: negatives become 0 and 3 or more becomes 2.
        /// </summary>
        private static byte ClampPhase(int phase)
        {
            if (phase <= 0)
            {
                return 0;
            }
            if (phase >= 2)
            {
                return 2;
            }
            return (byte)phase;
        }

        /// <summary>
        /// NaN and values at or below zero give 0, values of 100 or more give 100, and the rest are
        /// rounded. Math.Round rounds halves to even by default, so 42.5 gives 42.
        /// </summary>
        private static byte ClampHealthPct(float health)
        {
            if (float.IsNaN(health) || health <= 0f)
            {
                return 0;
            }
            if (health >= 100f)
            {
                return 100;
            }
            return (byte)Math.Round(health);
        }

        /// <summary>
        /// Copies at most limit ids, translating each one to a wire id when toWire is set and
        /// dropping any id whose mapping is negative. The array is then shrunk to fit: for example,
        /// three ids with the middle one unmapped give a two-element array. Null comes back for
        /// null or empty input, or when toWire is set and no map exists.
        /// </summary>
        private int[] CopyPunchoutRewards(IList<int> localIds, int limit, bool toWire)
        {
            if (localIds == null || localIds.Count == 0 || (toWire && pickupWireMap == null))
            {
                return null;
            }

            int count = Math.Min(limit, localIds.Count);
            int[] result = new int[count];
            int written = 0;
            for (int i = 0; i < count; i++)
            {
                int id = localIds[i];
                if (toWire)
                {
                    id = pickupWireMap.ToWirePickupId(id, false);
                    if (id < 0)
                    {
                        continue;
                    }
                }
                result[written++] = id;
            }
            if (written != count)
            {
                Array.Resize(ref result, written);
            }
            return result;
        }

        /// <summary>
        /// Rewrites the array in place from wire ids to local ids; null input counts as success. It
        /// stops at the first id that does not map, and entries before that one have already been
        /// rewritten.
        /// </summary>
        private bool TryLocalizePunchoutRewards(int[] rewards)
        {
            if (rewards == null)
            {
                return true;
            }
            if (pickupWireMap == null)
            {
                return false;
            }
            for (int i = 0; i < rewards.Length; i++)
            {
                int localId = pickupWireMap.FromWirePickupId(rewards[i], false);
                if (localId < 0)
                {
                    return false;
                }
                rewards[i] = localId;
            }
            return true;
        }

        /// <summary>
        /// These three handles are set in InstallMinimapCoopHooks and are null when Minimap lacks
        /// the field, so every hook checks them before use.
        /// </summary>
        private static FieldInfo minimapPlayerMarkersField = null;
        private static FieldInfo minimapShouldBuildTilemapField = null;
        private static FieldInfo minimapRevealProcessedMapField = null;
        private bool minimapCoopHooksInstalled = false;
        /// <summary>
        /// Filled by MinimapRevealCoopPrefix and emptied by MinimapLateUpdatePartyFillPrefix. Being
        /// a set, it queues a room revealed several times in one frame only once.
        /// </summary>
        private readonly HashSet<RoomHandler> pendingPartyExploredMinimapRooms = new HashSet<RoomHandler>();
        /// <summary>
        /// Holds a snapshot of the queue so the set can be cleared before any painting starts.
        /// </summary>
        private readonly List<RoomHandler> scratchPartyExploredRooms = new List<RoomHandler>();

        /// <summary>
        /// Patches Minimap so rooms explored by the party show up on the local map and the camera base
        /// position falls back to a valid player position when it would otherwise be invalid.
        ///
        /// The hooks defer to MinimapCoopRules and the session state, so with no coop session in progress
        /// vanilla minimap behaviour is untouched.
        /// </summary>
        private void InstallMinimapCoopHooks(Harmony harmony)
        {
            // A null Harmony instance leaves the installed flag unset, so a later call with a real
            // instance can still patch.
            if (minimapCoopHooksInstalled || harmony == null)
            {
                return;
            }
            try
            {
                minimapPlayerMarkersField = AccessTools.Field(typeof(Minimap), "m_playerMarkers");
                minimapShouldBuildTilemapField = AccessTools.Field(typeof(Minimap), "m_shouldBuildTilemap");
                minimapRevealProcessedMapField = AccessTools.Field(typeof(Minimap), "m_revealProcessedMap");
                int installedCount = 0;

                // Each target is patched only if found, and installedCount reports how many of the
                // three were found.
                MethodInfo cameraBase = typeof(Minimap).GetMethod(
                    "GetCameraBasePosition",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (cameraBase != null)
                {
                    harmony.Patch(
                        cameraBase,
                        null,
                        new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                            "MinimapCameraBasePositionPostfix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    installedCount++;
                }

                // Matches the RevealMinimapRoom overload by its exact parameter list: a room
                // followed by three bools.
                MethodInfo revealRoom = typeof(Minimap).GetMethod(
                    "RevealMinimapRoom",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(RoomHandler), typeof(bool), typeof(bool), typeof(bool) },
                    null);
                if (revealRoom != null)
                {
                    harmony.Patch(
                        revealRoom,
                        new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                            "MinimapRevealCoopPrefix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    installedCount++;
                }

                MethodInfo lateUpdate = typeof(Minimap).GetMethod(
                    "LateUpdate",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (lateUpdate != null)
                {
                    harmony.Patch(
                        lateUpdate,
                        new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                            "MinimapLateUpdatePartyFillPrefix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    installedCount++;
                }
                LogBoth("Minimap coop hooks installed (" + installedCount + "/3 methods).");
            }
            catch (Exception ex)
            {
                LogBoth("Minimap coop hooks failed: " + ex.Message);
            }
            // Set even after an exception, so a failed install is not attempted a second time.
            minimapCoopHooksInstalled = true;
        }

        /// <summary>
        /// When MinimapCoopRules asks for a fallback, uses the first player marker's position, then the
        /// primary player's quantised position, and finally the minimap origin if the result was invalid.
        /// </summary>
        private static void MinimapCameraBasePositionPostfix(Minimap __instance, ref Vector3 __result)
        {
            if (__instance == null)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            // Only NaN components count as invalid here.
            bool finalInvalid = float.IsNaN(__result.x) || float.IsNaN(__result.y) || float.IsNaN(__result.z);
            bool sessionStarted = plugin != null && plugin.sessionStarted;
            bool localDowned = plugin != null && plugin.localDowned;
            if (!MinimapCoopRules.ShouldFallbackMinimapCameraBasePosition(sessionStarted, localDowned, finalInvalid))
            {
                return;
            }

            if (minimapPlayerMarkersField != null)
            {
                try
                {
                    List<Tuple<Transform, Renderer>> markers =
                        minimapPlayerMarkersField.GetValue(__instance) as List<Tuple<Transform, Renderer>>;
                    if (markers != null && markers.Count > 0 && markers[0] != null && markers[0].First != null)
                    {
                        Vector3 markerPosition = markers[0].First.position;
                        if (!float.IsNaN(markerPosition.x) && !float.IsNaN(markerPosition.y))
                        {
                            // The marker position is used with z forced to -5, the same depth as
                            // the other results below.
                            __result = markerPosition.WithZ(-5f);
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Reflection failure just falls through to the primary-player position below.
                }
            }

            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController primaryPlayer = gameManager != null ? gameManager.PrimaryPlayer : null;
            if (primaryPlayer != null)
            {
                Vector3 position = primaryPlayer.transform.position;
                // Scales the player's world position by MinimapWorldScale, quantises it, and
                // offsets it from the minimap's own transform.
                Vector3 offset = QuantiseMinimapOffset(
                    new Vector3(position.x * MinimapWorldScale, position.y * MinimapWorldScale, 0f));
                __result = (__instance.transform.position + offset).WithZ(-5f);
            }
            else if (finalInvalid)
            {
                __result = __instance.transform.position.WithZ(-5f);
            }
        }

        /// <summary>
        /// Lets MinimapCoopRules decide the current-room flag of a reveal request and queues obscured rooms
        /// the party has explored so the late-update hook can paint them.
        /// </summary>
        private static void MinimapRevealCoopPrefix(Minimap __instance, RoomHandler __0, ref bool __3)
        {
            // Harmony passes the room argument as __0 and the fourth argument by ref as __3. This
            // prefix returns void, so the original method always runs, using the rewritten __3.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null)
            {
                return;
            }

            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController localPlayer = gameManager != null ? gameManager.PrimaryPlayer : null;
            bool isRoomOfLocalPlayer = localPlayer != null && localPlayer.CurrentRoom == __0;
            __3 = MinimapCoopRules.ResolveRevealIsCurrentRoom(plugin.sessionStarted, __3, isRoomOfLocalPlayer);

            if (MinimapCoopRules.ShouldPaintPartyExploredObscuredRoom(
                    plugin.sessionStarted,
                    plugin.IsRoomExploredByParty(__0),
                    isRoomOfLocalPlayer,
                    __0.visibility == RoomHandler.VisibilityStatus.OBSCURED,
                    __0.IsSecretRoom))
            {
                // Rooms are only queued here; painting waits until the next LateUpdate that is
                // about to rebuild the tilemap.
                plugin.pendingPartyExploredMinimapRooms.Add(__0);
            }
        }

        /// <summary>
        /// Runs before Minimap.LateUpdate and acts only when rooms are queued and
        /// m_shouldBuildTilemap is true. If the dungeon data is missing, the queue is thrown away
        /// instead of being kept.
        /// </summary>
        private static void MinimapLateUpdatePartyFillPrefix(Minimap __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.pendingPartyExploredMinimapRooms.Count == 0)
            {
                return;
            }
            if (__instance == null || __instance.tilemap == null || minimapShouldBuildTilemapField == null)
            {
                return;
            }
            bool shouldBuildTilemap;
            try
            {
                shouldBuildTilemap = (bool)minimapShouldBuildTilemapField.GetValue(__instance);
            }
            catch (Exception)
            {
                return;
            }
            if (!shouldBuildTilemap)
            {
                return;
            }
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (gameManager == null || gameManager.Dungeon == null || (object)gameManager.Dungeon.data == null)
            {
                plugin.pendingPartyExploredMinimapRooms.Clear();
                return;
            }

            PlayerController localPlayer = gameManager.PrimaryPlayer;
            RoomHandler displayedRoom = localPlayer != null ? localPlayer.CurrentRoom : null;
            plugin.scratchPartyExploredRooms.Clear();
            foreach (RoomHandler pendingRoom in plugin.pendingPartyExploredMinimapRooms)
            {
                if (pendingRoom != null)
                {
                    plugin.scratchPartyExploredRooms.Add(pendingRoom);
                }
            }
            plugin.pendingPartyExploredMinimapRooms.Clear();
            for (int i = 0; i < plugin.scratchPartyExploredRooms.Count; i++)
            {
                RoomHandler room = plugin.scratchPartyExploredRooms[i];
                // Conditions are checked again at paint time because a room can be revealed,
                // entered or given an override tilemap after it was queued.
                if (room.visibility == RoomHandler.VisibilityStatus.OBSCURED
                    && !ReferenceEquals(room, displayedRoom)
                    && room.OverrideTilemap == null
                    && !room.IsSecretRoom)
                {
                    PaintPartyExploredObscuredRoom(__instance, gameManager.Dungeon.data, room);
                }
            }
            plugin.scratchPartyExploredRooms.Clear();
        }

        /// <summary>
        /// First pass: writes tile 49 on every cell of the room and its connected exits, except
        /// secret, wall-mimic and exit cells, and marks those cells as processed. Second pass:
        /// visits each wall-like neighbour once and writes a border tile chosen from its eight
        /// neighbours. Any exception stops painting without being reported.
        /// </summary>
        private static void PaintPartyExploredObscuredRoom(Minimap minimap, DungeonData data, RoomHandler room)
        {
            if (minimap == null || data == null || room == null || minimap.tilemap == null || minimap.indexGrid == null)
            {
                return;
            }
            try
            {
                // Reuses Minimap's own processed map when its size matches the dungeon; otherwise
                // a new map is allocated and written back. Either way it starts all false.
                bool[,] processed = minimapRevealProcessedMapField != null
                    ? minimapRevealProcessedMapField.GetValue(minimap) as bool[,]
                    : null;
                if (processed == null || processed.GetLength(0) != data.Width || processed.GetLength(1) != data.Height)
                {
                    processed = new bool[data.Width, data.Height];
                    if (minimapRevealProcessedMapField != null)
                    {
                        minimapRevealProcessedMapField.SetValue(minimap, processed);
                    }
                }
                else
                {
                    Array.Clear(processed, 0, processed.GetLength(0) * processed.GetLength(1));
                }

                HashSet<IntVector2> cells = room.GetCellsAndAllConnectedExitsSlow(false);
                if (cells == null)
                {
                    return;
                }
                foreach (IntVector2 position in cells)
                {
                    CellData cell = data[position];
                    if (cell == null || cell.isSecretRoomCell || cell.isWallMimicHideout || cell.isExitCell)
                    {
                        continue;
                    }
                    if (position.x >= 0 && position.y >= 0
                        && position.x < processed.GetLength(0) && position.y < processed.GetLength(1))
                    {
                        processed[position.x, position.y] = true;
                    }
                    minimap.tilemap.SetTile(position.x, position.y, 0, 49);
                }

                IntVector2[] directions = IntVector2.CardinalsAndOrdinals;
                int processedWidth = processed.GetLength(0);
                int processedHeight = processed.GetLength(1);
                // Cells painted in the first pass are already marked processed, so this pass never
                // overwrites them, and each neighbour is handled at most once.
                foreach (IntVector2 position in cells)
                {
                    for (int i = 0; i < directions.Length; i++)
                    {
                        IntVector2 neighborPosition = position + directions[i];
                        if (neighborPosition.x < 0 || neighborPosition.x >= processedWidth
                            || neighborPosition.y < 0 || neighborPosition.y >= processedHeight
                            || processed[neighborPosition.x, neighborPosition.y])
                        {
                            continue;
                        }
                        processed[neighborPosition.x, neighborPosition.y] = true;
                        CellData neighbor = data[neighborPosition];
                        if (neighbor == null || !(neighbor.isWallMimicHideout || neighbor.type == CellType.WALL
                            || neighbor.isExitCell || neighbor.isSecretRoomCell))
                        {
                            continue;
                        }
                        List<CellData> cellNeighbors = data.GetCellNeighbors(neighbor, true);
                        // Lists shorter than eight are skipped because the side lookup below reads
                        // indices 0 to 7.
                        if (cellNeighbors == null || cellNeighbors.Count < 8)
                        {
                            continue;
                        }
                        int index = minimap.indexGrid.GetIndexGivenSides(
                            IsMinimapFloorSide(cellNeighbors[0]),
                            IsMinimapFloorSide(cellNeighbors[1]),
                            IsMinimapFloorSide(cellNeighbors[2]),
                            IsMinimapFloorSide(cellNeighbors[3]),
                            IsMinimapFloorSide(cellNeighbors[4]),
                            IsMinimapFloorSide(cellNeighbors[5]),
                            IsMinimapFloorSide(cellNeighbors[6]),
                            IsMinimapFloorSide(cellNeighbors[7]));
                        bool hasRevealedRoomFloor = false;
                        for (int n = 0; n < 8; n++)
                        {
                            CellData tileNeighbor = cellNeighbors[n];
                            if (tileNeighbor != null && tileNeighbor.type == CellType.FLOOR
                                && !ReferenceEquals(tileNeighbor.parentRoom, room) && !tileNeighbor.isExitCell)
                            {
                                hasRevealedRoomFloor = true;
                                break;
                            }
                        }
                        // A wall that touches floor belonging to a different room (exit cells
                        // aside) is left untouched, so walls shared with other rooms are not
                        // redrawn.
                        if (!hasRevealedRoomFloor)
                        {
                            minimap.tilemap.SetTile(neighborPosition.x, neighborPosition.y, 0, index);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts as a floor side for border lookup any non-null cell that is not a wall, an exit
        /// or a wall-mimic hideout.
        /// </summary>
        private static bool IsMinimapFloorSide(CellData neighbor)
        {
            return neighbor != null && neighbor.type != CellType.WALL && !neighbor.isExitCell && !neighbor.isWallMimicHideout;
        }

        private static string MinimapMarkerName(int slot)
        {
            // Slot 2, for example, gives "etgm-minimap-slot2".
            return MinimapMarkerPrefix + slot;
        }

        private const string MinimapMarkerPrefix = "etgm-minimap-slot";
    }
}
