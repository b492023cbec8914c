/*
 * Renders a punchout minigame on this client from snapshots that arrive as byte arrays, without
 * running the game's own punchout logic. ApplyPunchoutSnapshot decodes each snapshot and builds or
 * updates proxy sprites for the player and opponent. It then places a stripped copy of the source
 * arena, steers the main camera and fills a HUD cloned from the source prefab. Sprite collections
 * are found by numeric key, trying a cache first, then the punchout prefab's own sprites, then a
 * scan of all loaded collections limited to once per second. The view, the collection cache and
 * the flags for UI hiding and camera ownership are shared state, so UI hiding and camera takeover
 * each happen once per view.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const float ShrineInteractRangeSq = 25f;
        /// <summary>
        /// Holds every proxy object, HUD control and flag for the current session; null until the
        /// first active snapshot, and reset to null by DestroyPunchoutView when a snapshot is
        /// inactive.
        /// </summary>
        private PunchoutView minigameView;
        /// <summary>
        /// Unscaled time before which ResolveMinigameCollection will not repeat its full scan of
        /// loaded collections.
        /// </summary>
        private float minigameCollectionRefresh;
        /// <summary>
        /// Set once the punchout prefab's collections have been gathered, so
        /// CollectMinigameSourceCollections does not walk the prefab again while the cache is
        /// non-empty.
        /// </summary>
        private bool minigameSourceCollected;
        /// <summary>
        /// Punchout prefab taken from the death controller of an enemy loaded by GUID; it supplies
        /// collections, the arena, actor offsets and the HUD panel.
        /// </summary>
        private GameObject minigameSourcePrefab;
        /// <summary>
        /// Supplies the controller slot and the IsController check used to write the role label.
        /// </summary>
        private readonly MinigameAuthorityState minigameAuthority = new MinigameAuthorityState();
        private readonly List<tk2dSpriteCollectionData> minigameCollections = new List<tk2dSpriteCollectionData>();
        /// <summary>
        /// Maps each collection name key to its collection; filled lazily by both the lookup and
        /// the cache methods, while the list keeps order for linear scans.
        /// </summary>
        private readonly Dictionary<uint, tk2dSpriteCollectionData> minigameCollectionMap = new Dictionary<uint, tk2dSpriteCollectionData>();

        private void ApplyPunchoutSnapshot(byte[] data)
        {
            // Index 12 acts as the active flag: any value other than 1 tears the whole view down.
            // Data shorter than 13 bytes cannot be read here.
            if (data[12] != 1)
            {
                DestroyPunchoutView();
                return;
            }
            var snapshot = MinigameAuthorityWire.ReadSnapshot(data);
            if (minigameView == null)
                minigameView = new PunchoutView();
            // When both actors are hidden the view is kept but its sprites, arena and HUD are
            // hidden, so a later visible snapshot can reuse the proxies without rebuilding them.
            if (snapshot.PlayerVisible == 0 && snapshot.OpponentVisible == 0)
            {
                if (minigameView.player.sprite != null)
                    minigameView.player.sprite.renderer.enabled = false;
                if (minigameView.opponent.sprite != null)
                    minigameView.opponent.sprite.renderer.enabled = false;
                if (minigameView.arena != null)
                    minigameView.arena.SetActive(false);
                HideMinigameHud();
                return;
            }
            // Renderers are switched off first; ApplyPunchoutPart turns each one back on only if
            // bit 1 of that part's flags is set.
            if (minigameView.player.sprite != null)
                minigameView.player.sprite.renderer.enabled = false;
            if (minigameView.opponent.sprite != null)
                minigameView.opponent.sprite.renderer.enabled = false;
            // Root is null on the first snapshot, because ResolveMinigamePart creates it, so
            // positioning is skipped once and done by ApplyPunchoutPart instead.
            if (minigameView.player.root != null)
            {
                minigameView.player.root.SetActive(true);
                minigameView.player.root.transform.position = new Vector3(
                    snapshot.Player.X,
                    snapshot.Player.Y,
                    snapshot.Player.Z);
                // Root and sprite share one GameObject, so this visibility flag governs the whole
                // proxy, whatever the renderer flag says.
                minigameView.player.root.SetActive(snapshot.PlayerVisible != 0);
            }
            if (minigameView.opponent.root != null)
            {
                minigameView.opponent.root.SetActive(true);
                minigameView.opponent.root.transform.position = new Vector3(
                    snapshot.Opponent.X,
                    snapshot.Opponent.Y,
                    snapshot.Opponent.Z);
                minigameView.opponent.root.SetActive(snapshot.OpponentVisible != 0);
            }
            // Parts come before the arena and camera; the names given here are used only when a
            // proxy is first created.
            ResolveMinigamePart(ref minigameView.player, snapshot.Player, "EtgmPunchoutPlayer");
            ResolveMinigamePart(ref minigameView.opponent, snapshot.Opponent, "EtgmPunchoutOpponent");
            ApplyPunchoutArenaAndCamera(snapshot);
            ApplyPunchoutHud(snapshot);
        }

        /// <summary>
        /// Places a single proxy arena around the actors and points the camera at its centre.
        /// Placement is recomputed only when the anchor is missing or has drifted.
        /// </summary>
        private void ApplyPunchoutArenaAndCamera(MinigamePunchoutSnapshot snapshot)
        {
            if (minigameView == null)
                return;

            var source = PunchoutSource();
            var opponentPosition = new Vector3(snapshot.Opponent.X, snapshot.Opponent.Y, snapshot.Opponent.Z);
            var playerPosition = new Vector3(snapshot.Player.X, snapshot.Player.Y, snapshot.Player.Z);
            // The opponent is the focus whenever visible; otherwise the player is. Without a
            // source the arena origin sits at focus minus (15, 8.125), e.g. focus (40, 20) gives
            // (25, 11.875).
            var sourceFocus = snapshot.OpponentVisible != 0 ? opponentPosition : playerPosition;
            var sourceArenaPosition = sourceFocus - new Vector3(15f, 8.125f, 0f);
            // Without a source the camera centre is the midpoint of the two actors when both are
            // visible, e.g. (30, 20) and (40, 20) give (35, 20, 0).
            var sourceCenter = snapshot.PlayerVisible != 0 && snapshot.OpponentVisible != 0
                ? new Vector3((playerPosition.x + opponentPosition.x) * 0.5f, (playerPosition.y + opponentPosition.y) * 0.5f, 0f)
                : sourceFocus;
            var sourceArena = source == null ? null : source.transform.Find("arena");
            if (source != null)
            {
                var sourceOpponent = source.Opponent == null
                    ? null
                    : (source.Opponent.sprite != null
                        ? source.Opponent.sprite.transform
                        : source.Opponent.transform);
                var sourcePlayer = source.Player == null
                    ? null
                    : (source.Player.sprite != null
                        ? source.Player.sprite.transform
                        : source.Player.transform);
                // Picks the source actor that matches the focused side, falling back to the other
                // one, so the prefab offset used is for the actor actually shown.
                var visibleSource = snapshot.OpponentVisible == 0
                    ? (sourcePlayer ?? sourceOpponent)
                    : (sourceOpponent ?? sourcePlayer);
                if (visibleSource != null)
                    sourceArenaPosition = sourceFocus - (visibleSource.position - source.transform.position);
                // With a source, the camera centre becomes the origin plus the fixed offset and
                // replaces the midpoint; in the example above it is (40, 20.125).
                sourceCenter = sourceArenaPosition + new Vector3(15f, 8.125f, 0f);
                sourceArena = source.transform.Find("arena");
            }
            // The arena is cloned only once per view. Clearing hasAnchor makes the block below
            // place the new clone at once.
            if (sourceArena != null && minigameView.arena == null)
            {
                var proxyArena = UnityEngine.Object.Instantiate(sourceArena.gameObject);
                proxyArena.name = "EtgmPunchoutArena";
                proxyArena.SetActive(true);
                // Components are stripped from the clone before it does any work, so only its
                // visuals remain.
                StripNonVisualArenaComponents(proxyArena);
                var arenaSprites = proxyArena.GetComponentsInChildren<tk2dBaseSprite>(true);
                for (int index = 0; index < arenaSprites.Length; index++)
                {
                    // Z depth is recomputed for each sprite in the clone so the arena sorts
                    // correctly at its new position.
                    if (arenaSprites[index] != null)
                        arenaSprites[index].UpdateZDepth();
                }
                minigameView.arena = proxyArena;
                minigameView.hasAnchor = false;
            }
            // Re-anchors when the focus is more than 5 units from the anchor. From (40, 20), a
            // move to (43, 24) gives 25 and keeps the anchor, while (44, 24) gives 32 and
            // re-anchors.
            if (!minigameView.hasAnchor ||
                (sourceFocus - minigameView.arenaAnchor).sqrMagnitude > 25f ||
                (source == null && minigameView.arena == null))
            {
                minigameView.hasAnchor = true;
                minigameView.arenaAnchor = sourceFocus;
                minigameView.cameraCenter = sourceCenter;
                // sourceArena is non-null only when a source exists, so source is safe to use
                // here. The arena child's offset inside the prefab is added back.
                if (minigameView.arena != null && sourceArena != null)
                    minigameView.arena.transform.position = sourceArenaPosition + (sourceArena.position - source.transform.position);
            }

            if (minigameView.arena != null)
                minigameView.arena.SetActive(true);
            // Called on each snapshot, but the uiHidden flag makes the actual hiding happen only
            // once.
            SetPunchoutClientUiHidden(true);
            var camera = GameManager.HasInstance && GameManager.Instance != null ? GameManager.Instance.MainCameraController : null;
            if (camera != null)
            {
                // The camera position is overridden on every snapshot, but it changes only when
                // the anchor block above set a new centre.
                camera.OverridePosition = minigameView.cameraCenter;
                // Manual control, room lock and 1.6 zoom are applied once; cameraOwned records it
                // so ReleasePunchoutCamera undoes it exactly once.
                if (!minigameView.cameraOwned)
                {
                    camera.SetManualControl(true);
                    camera.LockToRoom = true;
                    camera.SetZoomScaleImmediate(1.6f);
                    minigameView.cameraOwned = true;
                }
            }
        }

        /// <summary>
        /// Removes behaviour from a cloned arena and keeps its transforms, renderers, sprites and
        /// animators. Other components survive unless their type or name matches the list below.
        /// </summary>
        private static void StripNonVisualArenaComponents(GameObject arena)
        {
            if (arena == null)
                return;
            var components = arena.GetComponentsInChildren<Component>(true);
            for (int index = 0; index < components.Length; index++)
            {
                var component = components[index];
                // The keep list is checked first, so a renderer or sprite is never destroyed even
                // if its type name contains a matching word.
                if (component == null ||
                    component is Transform ||
                    component is Renderer ||
                    component is tk2dBaseSprite ||
                    component is tk2dSpriteAnimator)
                    continue;
                // Matching is by substring of the type name, so any type whose name includes a
                // listed word is removed.
                var typeName = component.GetType().Name;
                if (component is PunchoutController ||
                    component is PunchoutGameActor ||
                    typeName.Contains("Collider") ||
                    typeName.Contains("Rigidbody") ||
                    typeName.Contains("SpeculativeRigidbody") ||
                    typeName.Contains("Audio") ||
                    typeName.Contains("Punchout") ||
                    typeName.Contains("AIActor") ||
                    typeName.Contains("AIAnimator"))
                    UnityEngine.Object.Destroy(component);
            }
        }

        /// <summary>
        /// Toggles the minimap and core UI once per direction; uiHidden makes repeated calls with
        /// the same value do nothing.
        /// </summary>
        private void SetPunchoutClientUiHidden(bool hidden)
        {
            if (minigameView == null)
                return;
            if (hidden)
            {
                if (minigameView.uiHidden)
                    return;
                if (Minimap.HasInstance && Minimap.Instance != null)
                    Minimap.Instance.TemporarilyPreventMinimap = true;
                if (GameUIRoot.HasInstance && GameUIRoot.Instance != null)
                {
                    // The same tag is passed to ShowCoreUI on restore, so the hide and show calls
                    // pair up.
                    GameUIRoot.Instance.HideCoreUI("etgm-punchout");
                    GameUIRoot.Instance.ToggleLowerPanels(false);
                }
                minigameView.uiHidden = true;
                return;
            }
            if (!minigameView.uiHidden)
                return;
            // The flag is cleared before the UI singletons are checked, so a missing UI root still
            // counts as restored.
            minigameView.uiHidden = false;
            if (Minimap.HasInstance && Minimap.Instance != null)
                Minimap.Instance.TemporarilyPreventMinimap = false;
            if (GameUIRoot.HasInstance && GameUIRoot.Instance != null)
            {
                GameUIRoot.Instance.ShowCoreUI("etgm-punchout");
                GameUIRoot.Instance.ShowCoreUI(string.Empty);
                GameUIRoot.Instance.ToggleLowerPanels(true);
            }
        }

        /// <summary>
        /// Undoes the camera takeover from ApplyPunchoutArenaAndCamera, returning zoom to 1 and
        /// releasing the room lock.
        /// </summary>
        private void ReleasePunchoutCamera()
        {
            if (minigameView == null || !minigameView.cameraOwned)
                return;
            // Ownership is dropped even when the camera no longer exists, so a later call will not
            // try again.
            minigameView.cameraOwned = false;
            var camera = GameManager.HasInstance && GameManager.Instance != null ? GameManager.Instance.MainCameraController : null;
            if (camera == null)
                return;
            camera.SetManualControl(false);
            camera.LockToRoom = false;
            camera.SetZoomScaleImmediate(1f);
        }

        /// <summary>
        /// Builds the proxy for one actor on first use and then copies the part's sprite and
        /// transform onto it. Nothing is built or updated while the collection is unknown or the
        /// sprite index is out of range.
        /// </summary>
        private void ResolveMinigamePart(ref PunchoutPart view, MinigamePunchoutPart part, string name)
        {
            // Collection key 0 means the part has no sprite, so no proxy is made.
            if (part.Collection == 0)
                return;
            var collection = ResolveMinigameCollection(part.Collection);
            if (collection == null || collection.spriteDefinitions == null || part.Sprite >= collection.spriteDefinitions.Length)
                return;
            if (view.sprite == null)
            {
                // Root and sprite are the same new GameObject; the animator is added disabled so
                // clipTime is only stored, not advanced locally.
                var proxy = new GameObject(name);
                view.root = proxy;
                view.sprite = tk2dSprite.AddComponent(proxy, collection, (int)part.Sprite);
                view.spriteAnimator = proxy.AddComponent<tk2dSpriteAnimator>();
                view.spriteAnimator.enabled = false;
            }
            ApplyPunchoutPart(ref view, part, collection);
        }

        /// <summary>
        /// Flag bits: 1 enables the renderer, 2 flips X, 4 flips Y. Example: Flags 5 shows the
        /// sprite flipped on Y only.
        /// </summary>
        private static void ApplyPunchoutPart(ref PunchoutPart view, MinigamePunchoutPart part, tk2dSpriteCollectionData collection)
        {
            if (view == null || view.sprite == null || collection == null)
                return;
            // The collection is passed only when it or the sprite id differs from the current
            // ones; otherwise the id is set within the current collection.
            if (view.sprite.Collection != collection || view.sprite.spriteId != part.Sprite)
                view.sprite.SetSprite(collection, (int)part.Sprite);
            else
                view.sprite.SetSprite((int)part.Sprite);
            view.sprite.renderer.enabled = (part.Flags & 1) != 0;
            view.sprite.FlipX = (part.Flags & 2) != 0;
            view.sprite.FlipY = (part.Flags & 4) != 0;
            view.sprite.transform.position = new Vector3(part.X, part.Y, part.Z);
            view.sprite.transform.rotation = Quaternion.Euler(0f, 0f, part.Angle);
            view.sprite.transform.localScale = new Vector3(part.ScaleX, part.ScaleY, 1f);
            view.sprite.HeightOffGround = part.Height;
            // Z depth is refreshed after position and height change so sorting follows the new
            // values.
            view.sprite.UpdateZDepth();
            if (view.spriteAnimator != null)
                view.spriteAnimator.clipTime = Math.Max(0f, part.ClipTime);
        }

        /// <summary>
        /// Returns the collection for a name key from the map, or else from a linear scan of the
        /// list that fills the map on the way. It returns null when neither has it.
        /// </summary>
        private tk2dSpriteCollectionData LookupCachedMinigameCollection(uint key)
        {
            tk2dSpriteCollectionData collection;
            // A mapped entry that compares equal to null, such as a destroyed Unity object, is
            // treated as a miss.
            if (minigameCollectionMap.TryGetValue(key, out collection) && collection != null)
                return collection;
            for (int index = 0; index < minigameCollections.Count; index++)
            {
                var candidate = minigameCollections[index];
                if (candidate == null || string.IsNullOrEmpty(candidate.name))
                    continue;
                uint candidateKey = BossChildrenWire.Key(candidate.name);
                // With duplicate keys the first collection in the list stays mapped.
                if (!minigameCollectionMap.ContainsKey(candidateKey))
                    minigameCollectionMap[candidateKey] = candidate;
                if (candidateKey == key)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Adds a collection under its name key unless a live entry already holds that key; a dead
        /// entry is replaced and the collection is appended again.
        /// </summary>
        private void CacheMinigameCollection(tk2dSpriteCollectionData collection)
        {
            if (collection == null || string.IsNullOrEmpty(collection.name))
                return;
            uint key = BossChildrenWire.Key(collection.name);
            if (minigameCollectionMap.ContainsKey(key) && minigameCollectionMap[key] != null)
                return;
            minigameCollectionMap[key] = collection;
            minigameCollections.Add(collection);
        }

        /// <summary>
        /// Tries three tiers in order: the cache, then the punchout prefab's collections, then a
        /// global scan of loaded collections at most once per second. Example: a miss at 10.2 s
        /// scans and blocks further scans until 11.2 s.
        /// </summary>
        private tk2dSpriteCollectionData ResolveMinigameCollection(uint key)
        {
            // Key 0 is the "no collection" value and is never looked up.
            if (key == 0)
                return null;
            var cached = LookupCachedMinigameCollection(key);
            if (cached != null)
                return cached;
            CollectMinigameSourceCollections();
            cached = LookupCachedMinigameCollection(key);
            if (cached != null)
                return cached;
            // During the wait only the two cheap tiers run, so an unknown key returns null without
            // the costly search.
            if (UnityEngine.Time.unscaledTime < minigameCollectionRefresh)
                return null;
            minigameCollectionRefresh = UnityEngine.Time.unscaledTime + 1f;
            var objects = Resources.FindObjectsOfTypeAll(typeof(tk2dSpriteCollectionData));
            for (int index = 0; index < objects.Length; index++)
            {
                var candidate = objects[index] as tk2dSpriteCollectionData;
                if (candidate != null && candidate.spriteDefinitions != null && !string.IsNullOrEmpty(candidate.name))
                    CacheMinigameCollection(candidate);
            }
            return LookupCachedMinigameCollection(key);
        }

        /// <summary>
        /// Finds the punchout prefab through the enemy's death controller once, then caches the
        /// collection of every sprite in it, including inactive ones.
        /// </summary>
        private void CollectMinigameSourceCollections()
        {
            var source = minigameSourcePrefab;
            if (source == null)
            {
                var ratActor = EnemyDatabase.GetOrLoadByGuid("4d164ba3f62648809a4a82c90fc22cae");
                var controller = ratActor == null ? null : ratActor.GetComponent<MetalGearRatDeathController>();
                if (controller != null)
                    minigameSourcePrefab = controller.PunchoutMinigamePrefab;
                source = minigameSourcePrefab;
            }
            if (source == null)
                return;
            // Skips a second walk once collected, but walks again if the cache list is empty.
            if (minigameSourceCollected && minigameCollections.Count > 0)
                return;
            var sprites = source.GetComponentsInChildren<tk2dBaseSprite>(true);
            for (int index = 0; index < sprites.Length; index++)
            {
                if (sprites[index] != null && sprites[index].Collection != null)
                    CacheMinigameCollection(sprites[index].Collection);
            }
            minigameSourceCollected = true;
        }

        /// <summary>
        /// Creates the HUD on first use, cloning the source panel when one exists, then writes
        /// health, portraits, timer, phase, stars and role from the snapshot on each call.
        /// </summary>
        private void ApplyPunchoutHud(MinigamePunchoutSnapshot snapshot)
        {
            if (snapshot.HudVisible == 0)
            {
                HideMinigameHud();
                return;
            }
            if (minigameView == null)
                minigameView = new PunchoutView();
            if (minigameView.hud == null && GameUIRoot.HasInstance)
            {
                var manager = GameUIRoot.Instance.Manager;
                if (manager != null)
                {
                    var source = PunchoutSource();
                    var sourcePanel = source == null ? null : source.UiPanel;
                    var sourceRoot = sourcePanel == null ? null : sourcePanel.transform;
                    // With a source the panel is cloned and reparented under the UI manager;
                    // without one an empty panel is added, which has no sprites to find.
                    minigameView.hud = source != null && source.UiPanel != null
                        ? UnityEngine.Object.Instantiate(source.UiPanel.gameObject).GetComponent<dfPanel>()
                        : manager.AddControl<dfPanel>();
                    if (source != null && source.UiPanel != null)
                        minigameView.hud.transform.SetParent(manager.transform, false);
                    minigameView.hud.name = "EtgmPunchoutHud";
                    minigameView.hud.gameObject.SetActive(true);
                    // The panel stays invisible while it is being filled and is shown further
                    // down.
                    minigameView.hud.IsVisible = false;
                    minigameView.playerHealth = FindPunchoutHudSprite(
                        minigameView.hud,
                        sourceRoot,
                        source == null || source.Player == null ? null : source.Player.HealthBarUI,
                        source == null ? null : source.PlayerHealthBarBase);
                    minigameView.ratHealth = FindPunchoutHudSprite(
                        minigameView.hud,
                        sourceRoot,
                        source == null || source.Opponent == null ? null : source.Opponent.HealthBarUI,
                        source == null ? null : source.RatHealthBarBase);
                    minigameView.playerPortrait = FindPunchoutHudSprite(
                        minigameView.hud,
                        sourceRoot,
                        source == null || source.Player == null ? null : source.Player.PlayerUiSprite);
                    minigameView.ratPortrait = FindPunchoutHudSprite(
                        minigameView.hud,
                        sourceRoot,
                        source == null || source.Opponent == null ? null : source.Opponent.RatUiSprite);
                    // Extra labels are hidden before the stars and role labels are created, so the
                    // new ones stay visible.
                    HidePunchoutHudExtras(minigameView.hud);
                    minigameView.timer = FindPunchoutHudLabel(minigameView.hud, "Timer");
                    minigameView.phase = FindPunchoutHudLabel(minigameView.hud, "Phase");
                    minigameView.stars = CreatePunchoutHudLabel(minigameView.hud, manager, "EtgmPunchoutStars", 32f);
                    minigameView.role = CreatePunchoutHudLabel(minigameView.hud, manager, "EtgmPunchoutRole", 52f);
                }
            }
            if (minigameView.hud == null)
                return;
            var montageManager = GameUIRoot.HasInstance ? GameUIRoot.Instance.Manager : null;
            // Any label that could not be found or created above is added to the HUD here, so the
            // update code below always has a label.
            if (minigameView.timer == null)
                minigameView.timer = minigameView.hud.AddControl<dfLabel>();
            if (minigameView.phase == null)
                minigameView.phase = minigameView.hud.AddControl<dfLabel>();
            if (minigameView.stars == null)
                minigameView.stars = CreatePunchoutHudLabel(minigameView.hud, montageManager, "EtgmPunchoutStars", 32f);
            if (minigameView.role == null)
                minigameView.role = CreatePunchoutHudLabel(minigameView.hud, montageManager, "EtgmPunchoutRole", 52f);
            minigameView.hud.IsVisible = true;
            // HideUi is clamped to 0–1 and slides the whole HUD down by up to 60 units at the end.
            float hideFactor = Math.Max(0f, Math.Min(1f, snapshot.HideUi));
            if (minigameView.playerHealth != null)
                minigameView.playerHealth.FillAmount = Math.Max(0f, Math.Min(1f, snapshot.PlayerHealth / 100f));
            if (minigameView.ratHealth != null)
                minigameView.ratHealth.FillAmount = Math.Max(0f, Math.Min(1f, snapshot.OpponentHealth / 100f));
            if (minigameView.playerPortrait != null)
            {
                // PlayerId is clamped to 0–6 to index the name table. Example: id 2 at health 70
                // gives "punch_player_health_marine_001", and at health 50 gives "..._002".
                int playerId = Math.Max(0, Math.Min(6, (int)snapshot.PlayerId));
                string[] names = { "convict", "hunter", "marine", "pilot", "bullet", "robot", "slinger" };
                string state = snapshot.PlayerHealth > 66f ? "1" : (snapshot.PlayerHealth > 33f ? "2" : "3");
                minigameView.playerPortrait.SpriteName = "punch_player_health_" + names[playerId] + "_00" + state;
            }
            if (minigameView.ratPortrait != null)
            {
                // Opponent phase is clamped to 0–2; phases 0, 1 and 2 pick portrait suffixes 001,
                // 002 and 003.
                int phase = Math.Max(0, Math.Min(2, (int)snapshot.OpponentPhase));
                string suffix = phase == 1 ? "002" : (phase == 0 ? "001" : "003");
                minigameView.ratPortrait.SpriteName = "punch_boss_health_rat_" + suffix;
            }
            if (minigameView.ratHealth != null)
            {
                int phase = Math.Max(0, Math.Min(2, (int)snapshot.OpponentPhase));
                // The same clamped phase picks the bar colour: green for 0, yellow for 1, and the
                // plain bar for 2.
                minigameView.ratHealth.SpriteName = phase == 1
                    ? "punch_health_bar_yellow_001"
                    : (phase == 0 ? "punch_health_bar_green_001" : "punch_health_bar_001");
            }
            if (minigameView.timer != null)
                minigameView.timer.Text = snapshot.TimerMinuteTens.ToString() + snapshot.TimerMinuteOnes +
                    ":" + snapshot.TimerSecondTens + snapshot.TimerSecondOnes;
            if (minigameView.phase != null)
                minigameView.phase.Text = "PHASE " + snapshot.OpponentPhase;
            if (minigameView.stars != null)
            {
                minigameView.stars.IsVisible = true;
                minigameView.stars.Text = "STARS " + snapshot.PlayerStars + "/3";
            }
            if (minigameView.role != null)
            {
                minigameView.role.IsVisible = true;
                // Slots count from 0 and are shown from 1, so controller slot 0 reads as P1.
                int controllerPlayer = minigameAuthority.ControllerSlot + 1;
                minigameView.role.Text = minigameAuthority.IsController(mySlot)
                    ? "YOUR TURN (P" + controllerPlayer + ")"
                    : "SPECTATING P" + controllerPlayer;
            }
            minigameView.hud.RelativePosition = new Vector3(0f, 60f * hideFactor, 0f);
        }

        /// <summary>
        /// Adds an auto-sized label at x 16 and the given y offset inside the HUD panel.
        /// </summary>
        private static dfLabel CreatePunchoutHudLabel(dfPanel hud, dfGUIManager manager, string name, float yOffset)
        {
            var label = hud.AddControl<dfLabel>();
            label.name = name;
            label.AutoSize = true;
            label.RelativePosition = new Vector3(16f, yOffset);
            label.IsVisible = true;
            return label;
        }

        /// <summary>
        /// Returns the prefab's punchout controller, loading the prefab first if needed. It returns
        /// null when the controller has no UI panel, so arena placement then uses its no-source
        /// path too.
        /// </summary>
        private PunchoutController PunchoutSource()
        {
            if (minigameSourcePrefab == null)
                CollectMinigameSourceCollections();
            if (minigameSourcePrefab == null)
                return null;
            var source = minigameSourcePrefab.GetComponent<PunchoutController>();
            return source == null || source.UiPanel == null ? null : source;
        }

        /// <summary>
        /// Finds the clone's counterpart of a source sprite. It tries the same relative path first,
        /// then the source sprite's name, then each alternative's name in order; the first match
        /// wins.
        /// </summary>
        private static dfSprite FindPunchoutHudSprite(dfPanel parent, Transform sourceRoot, dfSprite sourceSprite, params dfSprite[] alternatives)
        {
            // Portrait calls pass no alternatives and so get an empty array; with no source sprite
            // such a call returns null.
            if (parent == null || (sourceSprite == null && (alternatives == null || alternatives.Length == 0)))
                return null;
            var candidates = parent.GetComponentsInChildren<dfSprite>(true);
            if (sourceSprite != null && sourceRoot != null)
            {
                // The clone keeps the prefab hierarchy, so a sprite at Bars/PlayerBar under the
                // source panel should sit at Bars/PlayerBar under the clone.
                string targetPath = PathFrom(sourceRoot, sourceSprite.transform);
                if (targetPath != null)
                {
                    for (int index = 0; index < candidates.Length; index++)
                    {
                        if (candidates[index] != null &&
                            PathFrom(parent.transform, candidates[index].transform) == targetPath)
                            return candidates[index];
                    }
                }
            }
            if (sourceSprite != null)
            {
                string name = sourceSprite.transform.name;
                for (int index = 0; index < candidates.Length; index++)
                {
                    if (candidates[index] != null && candidates[index].transform.name == name)
                        return candidates[index];
                }
            }
            for (int alternativeIndex = 0; alternatives != null && alternativeIndex < alternatives.Length; alternativeIndex++)
            {
                var alternative = alternatives[alternativeIndex];
                if (alternative == null)
                    continue;
                string name = alternative.transform.name;
                for (int index = 0; index < candidates.Length; index++)
                {
                    if (candidates[index] != null && candidates[index].transform.name == name)
                        return candidates[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a slash-joined name path from just below root down to child. It returns an empty
        /// string when child is root and null when child is not under root; e.g. root → Bars → Bar
        /// gives "Bars/Bar".
        /// </summary>
        private static string PathFrom(Transform root, Transform child)
        {
            if (root == null || child == null)
                return null;
            if (child == root)
                return string.Empty;
            string path = child.name;
            var parent = child.parent;
            while (parent != null && parent != root)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return parent == root ? path : null;
        }

        private static dfLabel FindPunchoutHudLabel(dfPanel parent, string name)
        {
            // Includes inactive labels and returns the first exact name match.
            var labels = parent.GetComponentsInChildren<dfLabel>(true);
            for (int index = 0; index < labels.Length; index++)
            {
                if (labels[index] != null && labels[index].name == name)
                    return labels[index];
            }
            return null;
        }

        /// <summary>
        /// Hides every label in the panel except the ones named Timer and Phase, which the HUD
        /// update fills.
        /// </summary>
        private static void HidePunchoutHudExtras(dfPanel panel)
        {
            if (panel == null)
                return;
            var labels = panel.GetComponentsInChildren<dfLabel>(true);
            for (int index = 0; index < labels.Length; index++)
            {
                if (labels[index] == null ||
                    labels[index].name == "Timer" ||
                    labels[index].name == "Phase")
                {
                    continue;
                }
                labels[index].IsVisible = false;
            }
        }

        /// <summary>
        /// Only hides the HUD; the panel and its controls are kept for reuse.
        /// </summary>
        private void HideMinigameHud()
        {
            if (minigameView != null && minigameView.hud != null)
                minigameView.hud.IsVisible = false;
        }

        /// <summary>
        /// Replaces any previous result label with a new one at y 80 and sets the result timer to
        /// 5.
        /// </summary>
        private void ShowMinigameResult()
        {
            ClearMinigameResult();
            if (!GameUIRoot.HasInstance)
                return;
            var manager = GameUIRoot.Instance.Manager;
            if (manager == null)
                return;
            var label = manager.AddControl<dfLabel>();
            label.name = "EtgmPunchoutResult";
            label.AutoSize = true;
            label.TextScale = 1.2f;
            label.RelativePosition = new Vector3(0, 80, 0);
            label.Text = MinigameResultText();
            label.IsVisible = true;
            minigameResultLabel = label;
            minigameResultTimer = 5f;
        }

        /// <summary>
        /// Builds the result line from the stored terminal outcome, winner, keys and rewards.
        /// Example: a win with winner 1, 2 keys and 3 rewards gives "PUNCHOUT WIN WINNER SLOT 1
        /// KEYS 2 REWARDS 3".
        /// </summary>
        private string MinigameResultText()
        {
            string text;
            var outcome = (MinigameOutcome)minigameTerminalOutcome;
            if (outcome == MinigameOutcome.PunchoutWin)
                text = "PUNCHOUT WIN";
            else if (outcome == MinigameOutcome.PunchoutLose)
                text = "PUNCHOUT LOSE";
            else if (outcome == MinigameOutcome.PunchoutEscape)
                text = "PUNCHOUT ESCAPE";
            else
                text = "PUNCHOUT ABORTED";
            // Winner values of 4 or more are shown as NONE.
            string winner = minigameTerminalWinner < 4
                ? " WINNER SLOT " + minigameTerminalWinner
                : " WINNER NONE";
            string rewards = minigameTerminalRewards == null || minigameTerminalRewards.Length == 0
                ? " REWARDS 0"
                : " REWARDS " + minigameTerminalRewards.Length;
            return text + winner + " KEYS " + minigameTerminalKeys + rewards;
        }
    }
}
