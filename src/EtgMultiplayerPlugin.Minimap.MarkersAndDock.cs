/*
 * Draws a coloured marker on the game minimap for each tracked co-op partner, and for the local
 * player while downed, and adds drag-and-drop of passive items out of the keyboard-and-mouse
 * minimap dock. On each tick, TickMinimapMarkers either tears every marker down or does three
 * things: it gets a marker per tracked slot through EnsureMinimapMarker, places and colours it
 * with ApplyMinimapMarker, and records the slot as live so that leftover slots can be released at
 * the end. The dock half is installed once as Harmony patches on MinimapUIController, which reach
 * private members through reflection handles cached at install time. The Update prefix drives a
 * drag state machine kept in static fields, other postfixes reset that state or re-lay the dock,
 * and a one-shot flag reports that a drag release consumed the click.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Dungeonator;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Marker objects keyed by player slot and parented under the minimap. An entry can hold an
        /// object Unity has already destroyed; EnsureMinimapMarker removes such an entry and builds
        /// a new marker.
        /// </summary>
        readonly Dictionary<int, GameObject> minimapMarkers = new Dictionary<int, GameObject>();
        /// <summary>
        /// Per-slot icon prefabs that MinimapIconPrefabFor checks first; a slot with no live entry
        /// here falls back to the local player's icon.
        /// </summary>
        readonly Dictionary<int, GameObject> ghostMinimapIcons = new Dictionary<int, GameObject>();
        /// <summary>
        /// Slots that received a marker during the current tick; it is cleared and refilled every
        /// tick instead of being reallocated.
        /// </summary>
        readonly List<int> scratchMinimapLive = new List<int>();
        /// <summary>
        /// Slot keys to release, gathered first because removing from minimapMarkers while
        /// enumerating it would throw.
        /// </summary>
        readonly List<int> scratchMinimapStale = new List<int>();
        /// <summary>
        /// When set, ReleaseAbandonedBossIntroMinimap writes bossSavedPreventMinimap back into this
        /// minimap's TemporarilyPreventMinimap and then clears the reference.
        /// </summary>
        Minimap bossIntroMinimap;
        bool bossSavedPreventMinimap;
        /// <summary>
        /// Diagnostic counters that are only incremented in this file: markers built and released,
        /// remote marker updates shown or hidden, and failed builds (no prefab, or Instantiate
        /// threw).
        /// </summary>
        long minimapMarkersBuilt;
        long minimapMarkersReleased;
        long minimapMarkerFrames;
        long minimapMarkerHiddenFrames;
        long minimapMarkerNoIcon;
        /// <summary>
        /// Per-tick marker update; the dt argument is not read in this method.
        /// </summary>
        void TickMinimapMarkers(float dt)
        {
            // The boss-intro restore check runs before the early return, so it still runs on ticks
            // where no markers are drawn.
            ReleaseAbandonedBossIntroMinimap();
            // Outside an active in-dungeon session (not started, loading, foyer, game over,
            // settlement pending or finalized), every marker is destroyed; ReleaseMinimapMarkers
            // also empties the party-explored room queues.
            if (!sessionStarted || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel
                || GameManager.Instance.IsFoyer || gameOverRequested
                || settlementPending || settlementFinalized)
            {
                ReleaseMinimapMarkers();
                return;
            }
            Minimap minimap = null;
            // An exception while reading Minimap.Instance is treated the same as having no
            // minimap.
            try { minimap = Minimap.Instance; } catch (Exception) { }
            if (minimap == null) { ReleaseMinimapMarkers(); return; }

            scratchMinimapLive.Clear();
            // The host always uses slot 0; a client uses its assigned slot.
            int localSlot = IsClient ? mySlot : 0;

            // The local player only gets a marker while downed, and only on the host or on a
            // client whose slot is above 0.
            if (localDowned && (!IsClient || mySlot > 0))
            {
                PlayerController primary = GameManager.Instance.PrimaryPlayer;
                if (primary != null)
                {
                    GameObject localMarker = EnsureMinimapMarker(localSlot, minimap);
                    if (localMarker != null)
                    {
                        // The local marker is shown only while the player's sprite is actually
                        // rendering and the current room allows minimap updates.
                        bool visible = primary.sprite != null && primary.sprite.renderer != null
                            && primary.sprite.renderer.enabled && primary.CurrentRoom != null
                            && !primary.CurrentRoom.PreventMinimapUpdates;
                        ApplyMinimapMarker(localMarker, minimap, primary.transform.position,
                            DimMinimapSlotColor(localSlot), visible);
                        // Recording the slot as live keeps the cleanup at the end of the tick from
                        // destroying this marker.
                        scratchMinimapLive.Add(localSlot);
                    }
                }
            }

            // The local floor is the client's own floor or, on the host, hostFloorCounter; each
            // peer's floor is compared against it.
            int localFloor = IsClient ? myFloor : hostFloorCounter;
            Dungeon dungeon = GameManager.Instance.Dungeon;
            foreach (KeyValuePair<int, Peer> entry in remotePlayers)
            {
                Peer peer = entry.Value;
                GameObject ghost;
                // A peer with no ghost object is skipped, so its slot is not live and any existing
                // marker for it is released at the end of the tick.
                if (!ghosts.TryGetValue(entry.Key, out ghost) || ghost == null) continue;
                bool sameFloor = peer.floor == localFloor;
                // The floor check tolerates a short mismatch: the seconds of mismatch and a 0.4
                // threshold are both passed to MinimapCoopRules, which decides whether to keep
                // tracking.
                float mismatch = PeerFloorMismatchSeconds(peer, sameFloor);
                if (!MinimapCoopRules.ShouldTrackRemoteMinimapOnFloor(sameFloor, mismatch, 0.4f))
                    continue;

                RemotePresentation presentation = PresentationFor(peer.assignedSlot);
                // The room the peer reported is preferred. Failing that, the room is looked up
                // from the ghost's position, but only when dungeon data exists. If the lookup
                // throws, the room stays null and minimap updates count as allowed.
                RoomHandler remoteRoom = peer.remoteOccupiedRoom;
                if (remoteRoom == null && dungeon != null && dungeon.data != null)
                {
                    try { remoteRoom = ((Vector2)ghost.transform.position).GetAbsoluteRoom(); }
                    catch (Exception) { }
                }
                bool preventMinimapUpdates = remoteRoom != null && remoteRoom.PreventMinimapUpdates;
                bool visible = MinimapCoopRules.ShouldShowRemoteMinimapMarker(
                    presentation != null && presentation.visible, preventMinimapUpdates);
                CoopLife lifeState;
                // A slot is treated as downed only when it has a CoopLife entry whose phase
                // LifeIsDown accepts; no entry means full colour.
                bool downed = coopLives.TryGetValue(peer.assignedSlot, out lifeState) && LifeIsDown(lifeState.phase);
                GameObject marker = EnsureMinimapMarker(peer.assignedSlot, minimap);
                // With no icon prefab available the slot is not marked live; EnsureMinimapMarker
                // tries again on the next tick.
                if (marker == null) continue;
                ApplyMinimapMarker(marker, minimap, (Vector2)ghost.transform.position,
                    downed ? DimMinimapSlotColor(peer.assignedSlot) : SlotColor(peer.assignedSlot),
                    visible);
                if (visible) minimapMarkerFrames++;
                else minimapMarkerHiddenFrames++;
                scratchMinimapLive.Add(peer.assignedSlot);
            }

            // Every live slot was just stored by EnsureMinimapMarker, so the counts differ only
            // when stale slots may remain; equal counts skip the scan on a tick where nothing
            // changed.
            if (minimapMarkers.Count != scratchMinimapLive.Count)
                ReleaseMinimapMarkersExceptLive();
        }

        /// <summary>
        /// The first argument to the rule is true because a minimap is held here. A missing
        /// GameManager counts as loading. If the restore throws, the reference is still cleared, so
        /// the restore is attempted only once.
        /// </summary>
        void ReleaseAbandonedBossIntroMinimap()
        {
            if (bossIntroMinimap == null) return;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (!MinimapCoopRules.ShouldReleaseAbandonedBossIntroMinimap(true, clientBossIntro,
                sessionStarted, manager == null || manager.IsLoadingLevel, manager != null && manager.IsFoyer))
                return;
            try { bossIntroMinimap.TemporarilyPreventMinimap = bossSavedPreventMinimap; }
            catch (Exception) { }
            bossIntroMinimap = null;
        }

        /// <summary>
        /// Snaps x and y to a 1/16-unit grid and leaves z alone. For example, 0.1 / 0.0625 = 1.6
        /// rounds to 2, giving 0.125, and 0.03 gives 0.48, which rounds to 0.
        /// </summary>
        static Vector3 QuantiseMinimapOffset(Vector3 offset)
        {
            return new Vector3(
                Mathf.Round(offset.x / 0.0625f) * 0.0625f,
                Mathf.Round(offset.y / 0.0625f) * 0.0625f,
                offset.z);
        }

        static tk2dBaseSprite MarkerSprite(GameObject marker)
        {
            return marker == null ? null : marker.GetComponent<tk2dBaseSprite>();
        }

        /// <summary>
        /// The marker sits at the minimap origin plus the world position scaled by
        /// MinimapWorldScale, snapped to the grid, with a z of -1 relative to the minimap.
        /// Reparenting, the renderer toggle and the colour are written only when they differ from
        /// the current values. A marker without a sprite is still moved.
        /// </summary>
        static void ApplyMinimapMarker(GameObject marker, Minimap minimap, Vector2 world, Color color, bool visible)
        {
            if (marker.transform.parent != minimap.transform)
                marker.transform.parent = minimap.transform;
            marker.transform.position = minimap.transform.position + QuantiseMinimapOffset(
                new Vector3(world.x * MinimapWorldScale, world.y * MinimapWorldScale, -1f));
            tk2dBaseSprite sprite = MarkerSprite(marker);
            if (sprite == null)
                return;
            if (sprite.renderer != null && sprite.renderer.enabled != visible)
                sprite.renderer.enabled = visible;
            if (sprite.color != color)
                sprite.color = color;
        }

        /// <summary>Downed markers dim their slot colour and keep its alpha.</summary>
        static Color DimMinimapSlotColor(int slot)
        {
            // For example, a slot colour of (1, 0.5, 0, 1) becomes (0.55, 0.275, 0, 1).
            Color full = SlotColor(slot);
            return new Color(full.r * 0.55f, full.g * 0.55f, full.b * 0.55f, full.a);
        }

        /// <summary>Each remote player's own minimap sprite, falling back to the local player's.</summary>
        GameObject MinimapIconPrefabFor(int slot)
        {
            // A dedicated prefab wins only if the stored object is still alive. Otherwise the
            // primary player's minimapIconPrefab is used, with any exception on that path giving
            // null.
            GameObject dedicated;
            if (ghostMinimapIcons.TryGetValue(slot, out dedicated) && dedicated != null)
                return dedicated;
            try
            {
                PlayerController primary = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
                if (primary != null && primary.minimapIconPrefab != null) return primary.minimapIconPrefab;
            }
            catch (Exception) { }
            return null;
        }

        GameObject EnsureMinimapMarker(int slot, Minimap minimap)
        {
            GameObject marker;
            // A destroyed Unity object compares equal to null, so a cached entry whose marker was
            // destroyed elsewhere falls through to a rebuild here.
            if (minimapMarkers.TryGetValue(slot, out marker))
            {
                if (marker != null) return marker;
                minimapMarkers.Remove(slot);   /* destroyed elsewhere — rebuild below */
            }

            GameObject prefab = MinimapIconPrefabFor(slot);
            // Null is returned without caching anything, and the attempt is counted in
            // minimapMarkerNoIcon.
            if (prefab == null) { minimapMarkerNoIcon++; return null; }
            try
            {
                marker = UnityEngine.Object.Instantiate(prefab, minimap.transform.position, Quaternion.identity);
            }
            catch (Exception ex)
            {
                minimapMarkerNoIcon++;
                LogBoth("minimap marker for slot " + slot + " could not be created: " + ex.Message);
                return null;
            }
            // The new marker is named for its slot, parented under the minimap, put on the
            // Foreground sorting layer and given the full slot colour. ApplyMinimapMarker then
            // repositions it and may dim it.
            marker.name = MinimapMarkerName(slot);
            marker.transform.parent = minimap.transform;
            tk2dBaseSprite sprite = MarkerSprite(marker);
            if (sprite != null)
            {
                if (sprite.renderer != null) sprite.renderer.sortingLayerName = "Foreground";
                sprite.color = SlotColor(slot);
            }
            minimapMarkers[slot] = marker;
            minimapMarkersBuilt++;
            GameObject dedicated;
            // Only the log line depends on this check; it records which prefab source
            // MinimapIconPrefabFor used for this build.
            bool isOwnIcon = ghostMinimapIcons.TryGetValue(slot, out dedicated) && dedicated != null;
            LogBoth("Minimap marker for slot " + slot + " built from " + (isOwnIcon
                ? "that character's own icon prefab" : "the local player's icon prefab"));
            return marker;
        }

        /// <summary>
        /// Does nothing for an unknown slot. An entry whose object is already destroyed is still
        /// removed and counted, but Destroy is skipped for it.
        /// </summary>
        void ReleaseMinimapMarker(int slot)
        {
            GameObject marker;
            if (!minimapMarkers.TryGetValue(slot, out marker)) return;
            minimapMarkers.Remove(slot);
            if (marker != null) UnityEngine.Object.Destroy(marker);
            minimapMarkersReleased++;
        }

        void ReleaseMinimapMarkersExceptLive()
        {
            scratchMinimapStale.Clear();
            // Any cached slot that was not marked live during this tick is queued and then
            // released.
            foreach (KeyValuePair<int, GameObject> entry in minimapMarkers)
                if (!scratchMinimapLive.Contains(entry.Key)) scratchMinimapStale.Add(entry.Key);
            for (int i = 0; i < scratchMinimapStale.Count; i++) ReleaseMinimapMarker(scratchMinimapStale[i]);
        }

        /// <summary>
        /// The party-explored queues are cleared and the boss-intro check runs before the
        /// empty-dictionary return, so both happen even when there are no markers.
        /// </summary>
        void ReleaseMinimapMarkers()
        {
            pendingPartyExploredMinimapRooms.Clear();
            scratchPartyExploredRooms.Clear();
            ReleaseAbandonedBossIntroMinimap();
            if (minimapMarkers.Count == 0) return;
            scratchMinimapStale.Clear();
            foreach (KeyValuePair<int, GameObject> entry in minimapMarkers)
                scratchMinimapStale.Add(entry.Key);
            for (int i = 0; i < scratchMinimapStale.Count; i++) ReleaseMinimapMarker(scratchMinimapStale[i]);
        }

        /// <summary>
        /// Set even when patching threw, so a failed install is not retried.
        /// </summary>
        bool minimapDockDropHooksInstalled;
        /// <summary>
        /// Reflection handles into MinimapUIController. Any of them can be null if lookup fails,
        /// and each use below checks for that.
        /// </summary>
        static FieldInfo minimapUiActiveField;
        static FieldInfo minimapUiIsPanningField;
        static FieldInfo minimapUiSelectedIndexField;
        static FieldInfo minimapUiDockItemsField;
        static MethodInfo minimapUiDeselectMethod;
        static MethodInfo minimapUiArrangeMethod;
        /// <summary>
        /// Drag state shared by the static Harmony patches. minimapDockDragController records which
        /// controller owns the current drag.
        /// </summary>
        static bool minimapDockDragging;
        static bool minimapDockDragMoved;
        static bool minimapDockSuppressTeleport;
        static PassiveItem minimapDockDraggedItem;
        static tk2dSprite minimapDockDraggedSprite;
        static Vector2 minimapDockDragStartMouse;
        static Vector3 minimapDockDragOriginLocal;
        static float minimapDockDragWorldZ;
        static MinimapUIController minimapDockDragController;

        void InstallMinimapDockDropHooks(Harmony harmony)
        {
            // Each of the five patches is applied only if its target method is found; the log
            // reports how many of the five were patched.
            if (minimapDockDropHooksInstalled || harmony == null) return;
            try
            {
                Type uiType = typeof(MinimapUIController);
                minimapUiActiveField = AccessTools.Field(uiType, "m_active");
                minimapUiIsPanningField = AccessTools.Field(uiType, "m_isPanning");
                minimapUiSelectedIndexField = AccessTools.Field(uiType, "m_selectedDockItemIndex");
                minimapUiDockItemsField = AccessTools.Field(uiType, "dockItems");
                minimapUiDeselectMethod = AccessTools.Method(uiType, "DeselectDockItem");
                // The exact ArrangeDockItems overload taking the item list, the dock sprite and an
                // int, which ArrangeDockItemsAfterDrop invokes.
                minimapUiArrangeMethod = uiType.GetMethod("ArrangeDockItems",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(List<Tuple<tk2dSprite, PassiveItem>>), typeof(dfSprite), typeof(int) },
                    null);

                int patched = 0;
                MethodInfo panelVisibility = uiType.GetMethod("HandlePanelVisibility",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (panelVisibility != null)
                {
                    harmony.Patch(panelVisibility, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("MinimapHandlePanelVisibilityPostfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    patched++;
                }
                MethodInfo selectDock = uiType.GetMethod("SelectDockItem",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (selectDock != null)
                {
                    harmony.Patch(selectDock, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("MinimapSelectDockItemPostfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    patched++;
                }
                MethodInfo update = uiType.GetMethod("Update",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (update != null)
                {
                    harmony.Patch(update, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("MinimapUpdateDockDragPrefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    patched++;
                }
                MethodInfo deactivate = uiType.GetMethod("Deactivate",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (deactivate != null)
                {
                    harmony.Patch(deactivate, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("MinimapDeactivateDockDragPostfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    patched++;
                }
                MethodInfo dropSelected = uiType.GetMethod("DropSelectedItem",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (dropSelected != null)
                {
                    harmony.Patch(dropSelected, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin)
                        .GetMethod("MinimapDropSelectedItemPostfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    patched++;
                }
                LogBoth("Minimap dock drop hooks installed (" + patched + "/5 methods).");
            }
            catch (Exception ex)
            {
                LogBoth("Minimap dock drop hooks failed: " + ex.Message);
            }
            minimapDockDropHooksInstalled = true;
        }

        /// <summary>
        /// Returns true at most once per release that set the flag, and clears it. The Update
        /// prefix clears the flag on any frame without a left-button release, so it can only be
        /// consumed on the frame where the button came up.
        /// </summary>
        static bool ConsumeMinimapDockTeleportSuppression()
        {
            if (!minimapDockSuppressTeleport) return false;
            minimapDockSuppressTeleport = false;
            return true;
        }

        /// <summary>
        /// Resets every drag field except the suppression flag. When asked, it first moves the
        /// dragged sprite back to the local position recorded when the drag began.
        /// </summary>
        static void ClearMinimapDockDragState(bool restoreSpritePosition)
        {
            if (restoreSpritePosition && minimapDockDraggedSprite != null)
                minimapDockDraggedSprite.transform.localPosition = minimapDockDragOriginLocal;
            minimapDockDragging = false;
            minimapDockDragMoved = false;
            minimapDockDraggedItem = null;
            minimapDockDraggedSprite = null;
            minimapDockDragController = null;
        }

        /// <summary>
        /// Compares items by reference against the PassiveItem half of each dock entry; a null list
        /// or target gives false.
        /// </summary>
        static bool ContainDockItem(List<Tuple<tk2dSprite, PassiveItem>> items, PassiveItem target)
        {
            if (items == null || target == null) return false;
            for (int i = 0; i < items.Count; i++)
            {
                Tuple<tk2dSprite, PassiveItem> entry = items[i];
                if (entry != null && entry.Second == target) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the highest screen-space y of the dock sprite's corners as seen by the minimap
        /// camera. Because top starts at 0, corners below the screen bottom never raise it, and
        /// missing parts or an exception also give 0.
        /// </summary>
        static float DockTopScreenY(MinimapUIController controller)
        {
            if (controller == null || controller.DockSprite == null || controller.minimapCamera == null) return 0f;
            try
            {
                Vector3[] corners = controller.DockSprite.GetCorners();
                if (corners == null || corners.Length == 0) return 0f;
                float top = 0f;
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector3 screen = controller.minimapCamera.WorldToScreenPoint(corners[i]);
                    if (screen.y > top) top = screen.y;
                }
                return top;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        static void ArrangeDockItemsAfterDrop(MinimapUIController controller)
        {
            if (controller == null || minimapUiArrangeMethod == null || minimapUiDockItemsField == null
                || controller.DockSprite == null)
                return;
            // Nothing is arranged in two-player co-op.
            if (!GameManager.HasInstance || GameManager.Instance == null
                || GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER)
                return;

            List<Tuple<tk2dSprite, PassiveItem>> items = minimapUiDockItemsField.GetValue(controller)
                as List<Tuple<tk2dSprite, PassiveItem>>;
            if (items == null) return;
            // An empty dock hides the dock panel and both item panels instead of being arranged.
            if (items.Count == 0)
            {
                SetControlGroupVisibility(controller.DockPanel, false);
                SetControlGroupVisibility(controller.ItemPanel_PC, false);
                SetControlGroupVisibility(controller.ItemPanel_PC_Foreign, false);
                return;
            }
            // Re-lays the remaining items, passing 0 as the overload's int argument.
            minimapUiArrangeMethod.Invoke(controller, new object[] { items, controller.DockSprite, 0 });
        }

        static void SetControlGroupVisibility(dfControl control, bool visible)
        {
            if (control != null) control.IsVisible = visible;
        }

        static void MinimapHandlePanelVisibilityPostfix(MinimapUIController __instance)
        {
            // Acts only while the minimap is held open and the rules allow PC panels for the
            // current input device.
            if (__instance == null || !Minimap.HasInstance || Minimap.Instance == null) return;
            if (!Minimap.Instance.HeldOpen) return;
            BraveInput input = BraveInput.PrimaryPlayerInstance;
            if (input == null) return;
            if (!MinimapDockDragRules.ShouldShowPcMinimapPanels(false, true, input.IsKeyboardAndMouse()))
                return;

            List<Tuple<tk2dSprite, PassiveItem>> items = minimapUiDockItemsField != null
                ? minimapUiDockItemsField.GetValue(__instance) as List<Tuple<tk2dSprite, PassiveItem>>
                : null;
            // Falls back to -1 when the field handle is missing, which leaves hasSelection false.
            int selectedIndex = minimapUiSelectedIndexField != null
                ? (int)minimapUiSelectedIndexField.GetValue(__instance)
                : -1;
            bool hasItems = items != null && items.Count > 0;
            bool hasSelection = hasItems && selectedIndex != -1;

            SetControlGroupVisibility(__instance.GrabbyPanel, true);
            bool englishLanguage = GameManager.Options != null
                && GameManager.Options.CurrentLanguage == StringTableManager.GungeonSupportedLanguages.ENGLISH;
            // The language chooses which PC item panel is used. That panel is shown only when a
            // dock item is selected, and its parent is made interactive; the other panel is hidden
            // and its parent made non-interactive.
            if (englishLanguage)
            {
                SetControlGroupVisibility(__instance.ItemPanel_PC, hasSelection);
                SetControlGroupVisibility(__instance.ItemPanel_PC_Foreign, false);
                if (__instance.ItemPanel_PC != null && __instance.ItemPanel_PC.Parent != null)
                    __instance.ItemPanel_PC.Parent.IsInteractive = true;
                if (__instance.ItemPanel_PC_Foreign != null && __instance.ItemPanel_PC_Foreign.Parent != null)
                    __instance.ItemPanel_PC_Foreign.Parent.IsInteractive = false;
            }
            else
            {
                SetControlGroupVisibility(__instance.ItemPanel_PC_Foreign, hasSelection);
                SetControlGroupVisibility(__instance.ItemPanel_PC, false);
                if (__instance.ItemPanel_PC != null && __instance.ItemPanel_PC.Parent != null)
                    __instance.ItemPanel_PC.Parent.IsInteractive = false;
                if (__instance.ItemPanel_PC_Foreign != null && __instance.ItemPanel_PC_Foreign.Parent != null)
                    __instance.ItemPanel_PC_Foreign.Parent.IsInteractive = true;
            }
            // Outside two-player co-op, the co-op dock panels are hidden and the single dock is
            // shown only when it holds items.
            if (GameManager.HasInstance && GameManager.Instance != null
                && GameManager.Instance.CurrentGameType != GameManager.GameType.COOP_2_PLAYER)
            {
                SetControlGroupVisibility(__instance.CoopDockPanelLeft, false);
                SetControlGroupVisibility(__instance.CoopDockPanelRight, false);
                SetControlGroupVisibility(__instance.DockPanel, hasItems);
            }
            SetControlGroupVisibility(__instance.SonyControlsPanel01, false);
            SetControlGroupVisibility(__instance.SonyControlsPanel02, false);
            SetControlGroupVisibility(__instance.SonyControlsPanel01Foreign, false);
            SetControlGroupVisibility(__instance.SonyControlsPanel02Foreign, false);
        }

        static void MinimapSelectDockItemPostfix(MinimapUIController __instance)
        {
            if (__instance == null || __instance.DropItemButton == null || __instance.DropItemButtonForeign == null)
                return;
            // Copies the enabled state of the English drop button onto the foreign-language one so
            // the two stay in step.
            __instance.DropItemButtonForeign.IsEnabled = __instance.DropItemButton.IsEnabled;
        }

        static void MinimapUpdateDockDragPrefix(MinimapUIController __instance)
        {
            // Runs before every MinimapUIController.Update.
            if (!Input.GetMouseButtonUp(0)) minimapDockSuppressTeleport = false;
            // Any missing handle, no fullscreen minimap or no primary player ends a drag and puts
            // the sprite back.
            if (__instance == null || minimapUiActiveField == null || minimapUiDockItemsField == null
                || !Minimap.HasInstance || Minimap.Instance == null || !Minimap.Instance.IsFullscreen
                || !GameManager.HasInstance || GameManager.Instance == null
                || GameManager.Instance.PrimaryPlayer == null)
            {
                ClearMinimapDockDragState(true);
                return;
            }
            if (!(bool)minimapUiActiveField.GetValue(__instance))
            {
                ClearMinimapDockDragState(true);
                return;
            }
            BraveInput input = BraveInput.PrimaryPlayerInstance;
            bool holdingKeyboardPanel = input != null && input.ActiveActions != null
                && input.ActiveActions.MapAction.IsPressed;
            bool keyboardMouse = input != null && input.IsKeyboardAndMouse();
            if (!MinimapDockDragRules.ShouldShowPcMinimapPanels(holdingKeyboardPanel,
                Minimap.Instance.HeldOpen, keyboardMouse))
            {
                ClearMinimapDockDragState(true);
                return;
            }

            List<Tuple<tk2dSprite, PassiveItem>> dockItems = minimapUiDockItemsField.GetValue(__instance)
                as List<Tuple<tk2dSprite, PassiveItem>>;
            // An empty dock clears the drag without moving a sprite back.
            if (dockItems == null || dockItems.Count == 0)
            {
                ClearMinimapDockDragState(false);
                return;
            }

            if (!minimapDockDragging)
            {
                // A drag can only start on a left-button press. The hit radius is 20 *
                // CurrentTileScale / 2 * PixelsToUnits; for example, a tile scale of 3 and 0.01
                // units per pixel give 0.3 world units.
                if (!Input.GetMouseButtonDown(0) || __instance.minimapCamera == null
                    || __instance.DockPanel == null || !Pixelator.HasInstance || Pixelator.Instance == null)
                    return;

                float clickRadius = 20f * Pixelator.Instance.CurrentTileScale / 2f
                    * __instance.DockPanel.PixelsToUnits();
                Vector2 mouseWorld = __instance.minimapCamera.ScreenToWorldPoint(Input.mousePosition).XY();
                // The first dock entry whose centre lies strictly within the radius of the mouse
                // starts the drag. Its item, sprite, start mouse position, local origin, world z
                // and controller are recorded.
                for (int i = 0; i < dockItems.Count; i++)
                {
                    Tuple<tk2dSprite, PassiveItem> entry = dockItems[i];
                    if (entry == null || entry.First == null || entry.Second == null) continue;
                    if (Vector2.Distance(entry.First.WorldCenter, mouseWorld) >= clickRadius) continue;
                    minimapDockDragging = true;
                    minimapDockDragMoved = false;
                    minimapDockDraggedItem = entry.Second;
                    minimapDockDraggedSprite = entry.First;
                    minimapDockDragStartMouse = Input.mousePosition;
                    minimapDockDragOriginLocal = entry.First.transform.localPosition;
                    minimapDockDragWorldZ = entry.First.transform.position.z;
                    minimapDockDragController = __instance;
                    return;
                }
                return;
            }

            // The drag is abandoned if another controller is updating or the dragged item has left
            // the dock.
            if (minimapDockDragController != __instance || minimapDockDraggedItem == null
                || minimapDockDraggedSprite == null || !ContainDockItem(dockItems, minimapDockDraggedItem))
            {
                ClearMinimapDockDragState(false);
                return;
            }

            Vector2 mouse = Input.mousePosition;
            // While the button is held, panning is forced off every frame. The drag counts as
            // moved once HasEnteredDrag accepts the mouse delta for this screen height; after that
            // the sprite follows the mouse at its original z, and before that it stays put.
            if (Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0))
            {
                if (minimapUiIsPanningField != null) minimapUiIsPanningField.SetValue(__instance, false);
                if (!minimapDockDragMoved
                    && MinimapDockDragRules.HasEnteredDrag(mouse.x - minimapDockDragStartMouse.x,
                        mouse.y - minimapDockDragStartMouse.y, Screen.height))
                {
                    minimapDockDragMoved = true;
                }
                if (minimapDockDragMoved && __instance.minimapCamera != null)
                {
                    Vector3 world = __instance.minimapCamera.ScreenToWorldPoint(new Vector3(mouse.x, mouse.y, 0f));
                    minimapDockDraggedSprite.transform.position = new Vector3(world.x, world.y, minimapDockDragWorldZ);
                }
                return;
            }

            // Release path. Dropping is blocked while the game is paused, the local player is
            // downed or personally paused, or the primary player is a ghost or has overridden
            // input.
            float topY = DockTopScreenY(__instance);
            PlayerController primary = GameManager.Instance.PrimaryPlayer;
            PlayerController owner = minimapDockDraggedItem.Owner ?? primary;
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            bool blocksDrop = GameManager.Instance.IsPaused
                || (plugin != null && (plugin.localDowned || plugin.personalPauseActive))
                || (primary != null && (primary.IsGhost || primary.IsInputOverridden));
            // A drop also needs the primary player to still hold the item and the item to accept
            // being dropped by its owner, or by the primary player when it has no owner.
            bool ownerRoomCanDrop = !blocksDrop && primary != null && primary.passiveItems != null
                && primary.passiveItems.Contains(minimapDockDraggedItem)
                && minimapDockDraggedItem.CanActuallyBeDropped(owner);
            MinimapDockDragRules.DragReleaseAction release = MinimapDockDragRules.ResolveDragRelease(true,
                minimapDockDragMoved, minimapDockDragStartMouse.y, mouse.y, topY, Screen.height, ownerRoomCanDrop);
            // The item is captured before clearing the state, which nulls it. The sprite returns
            // to its dock slot whatever the outcome.
            PassiveItem draggedItem = minimapDockDraggedItem;
            ClearMinimapDockDragState(true);
            // Any release outcome other than None arms the one-shot flag read by
            // ConsumeMinimapDockTeleportSuppression.
            if (release != MinimapDockDragRules.DragReleaseAction.None)
                minimapDockSuppressTeleport = true;
            if (release == MinimapDockDragRules.DragReleaseAction.Drop)
            {
                // Drop the item captured when the drag started, not the current selection.
                primary.DropPassiveItem(draggedItem);
                // Only when the item has really left passiveItems is the selection cleared and the
                // dock re-laid; a drop that did not happen leaves the dock as it was.
                if (!primary.passiveItems.Contains(draggedItem))
                {
                    if (minimapUiDeselectMethod != null) minimapUiDeselectMethod.Invoke(__instance, null);
                    ArrangeDockItemsAfterDrop(__instance);
                }
            }
        }

        static void MinimapDeactivateDockDragPostfix(MinimapUIController __instance)
        {
            // Closing the minimap drops any drag, puts its sprite back and disarms the suppression
            // flag.
            ClearMinimapDockDragState(true);
            minimapDockSuppressTeleport = false;
        }

        static void MinimapDropSelectedItemPostfix(MinimapUIController __instance)
        {
            // After the game's own drop button acts, the dock is re-laid, but only while the
            // controller is active.
            if (__instance == null || minimapUiActiveField == null) return;
            if (!(bool)minimapUiActiveField.GetValue(__instance)) return;
            ArrangeDockItemsAfterDrop(__instance);
        }
    }
}
