/*
 * Nested helper types for the multiplayer plugin. A resolver maps visual assets to string keys. A
 * host clones prefab visuals onto per-slot ghost objects, tracking each clone under a key built
 * from slot and instance id. A co-op HUD turns H and T key input into pings and phrase choices,
 * sent through the plugin's SendCoopPing and SendCoopPhrase. Its Draw pass reads received pings
 * and phrases back through TryGetCoopPing and TryGetCoopPhrase. The remaining types are mutable
 * state holders for duels, corpses and crest doors, plus two wrappers that forward to a native
 * enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class VisualAssetResolverAdapter : ICompatVisualAssetResolver
        {
            /// <summary>
            /// Shared instance; the adapter holds no fields, so one object serves every caller.
            /// </summary>
            internal static readonly VisualAssetResolverAdapter Instance = new VisualAssetResolverAdapter();

            /// <summary>
            /// Tries the CompatApi key registry for Unity objects first, then the default visual
            /// asset table. Non-Unity assets go straight to the fallback.
            /// </summary>
            public bool TryGetKey(object asset, out string key)
            {
                var unityAsset = asset as UnityEngine.Object;
                // Unity's overloaded null check also treats destroyed objects as null, so those
                // skip the registry lookup.
                if (unityAsset != null && CompatApi.TryGetVisualAssetKey(unityAsset, out key))
                    return true;
                return CompatApi.DefaultVisualAssets.TryGetKey(asset, out key);
            }
        }

        /// <summary>
        /// Per-slot visual clones attached to the plugin's ghost objects. Every clone is filed
        /// under the same composite key in both dictionaries, and the remove paths clear both
        /// together.
        /// </summary>
        private sealed class UnityCompatPersistentVisualHost : ICompatPersistentVisualHost
        {
            readonly EtgMultiplayerPlugin plugin;
            /// <summary>
            /// Composite key to live clone. An entry whose clone was destroyed by Unity stays until
            /// it is overwritten or removed.
            /// </summary>
            readonly Dictionary<ulong, GameObject> spawned = new Dictionary<ulong, GameObject>();
            /// <summary>
            /// Asset key each clone was built from; a record naming a different AssetKey forces the
            /// clone to be destroyed and rebuilt.
            /// </summary>
            readonly Dictionary<ulong, string> spawnedKey = new Dictionary<ulong, string>();
            /// <summary>
            /// Reused buffer for keys to delete, because removing from spawned while enumerating it
            /// would break the enumerator.
            /// </summary>
            readonly List<ulong> removeScratch = new List<ulong>();
            internal UnityCompatPersistentVisualHost(EtgMultiplayerPlugin plugin) { this.plugin = plugin; }

            /// <summary>
            /// Returns false only when the local asset is not a GameObject. It returns true even
            /// when no ghost exists yet; in that case an existing clone is hidden and nothing new
            /// is spawned.
            /// </summary>
            public bool AttachOrUpdateVisual(byte slot, uint instanceId, object localAsset, ref CompatPersistentVisualRecord record)
            {
                var prefab = localAsset as GameObject;
                if (prefab == null) return false;
                // Flag bit 8 asks for the body sprite as parent instead of the ghost root.
                Transform parent = ResolveAttachParent(slot, (record.Flags & 8) != 0);
                // Slot in the upper 32 bits, instance id in the lower; slot 2 with id 5 gives
                // 0x0000000200000005, so ids never collide across slots.
                ulong key = ((ulong)slot << 32) | instanceId;
                GameObject clone;
                string currentKey;
                // A clone destroyed outside this class compares equal to null and counts as
                // absent.
                bool exists = spawned.TryGetValue(key, out clone) && clone != null;
                // A missing recorded key also counts as a mismatch, so the clone is rebuilt rather
                // than reused.
                if (exists && (!spawnedKey.TryGetValue(key, out currentKey) || currentKey != record.AssetKey))
                {
                    UnityEngine.Object.Destroy(clone);
                    spawned.Remove(key);
                    spawnedKey.Remove(key);
                    exists = false;
                }
                // Without a parent the clone is kept but hidden. A later call after the ghost
                // appears reparents it and reapplies the enable flag.
                if (parent == null)
                {
                    if (exists) clone.SetActive(false);
                    return true;
                }
                if (!exists)
                {
                    // Instantiated without a parent; the SetParent below then makes the record's
                    // offsets local to the ghost.
                    clone = UnityEngine.Object.Instantiate(prefab);
                    clone.name = "EtgmCompatAura_" + slot + "_" + instanceId;
                    // Turns the copy into a visual only, so a cloned pickup or projectile does not
                    // act in the game.
                    NeutralizeGameplayComponents(clone);
                    spawned[key] = clone;
                    spawnedKey[key] = record.AssetKey;
                }
                // worldPositionStays is false so the clone takes the local position and scale set
                // next, not its prefab world pose.
                if (clone.transform.parent != parent) clone.transform.SetParent(parent, false);
                clone.transform.localPosition = new Vector3(
                    record.OffsetX, record.OffsetY, record.OffsetZ);
                // Bits 2 and 4 mirror by negating scale; ScaleX 1.5 with bit 2 set becomes -1.5. Z
                // is never mirrored.
                clone.transform.localScale = new Vector3(
                    (record.Flags & 2) != 0 ? -record.ScaleX : record.ScaleX,
                    (record.Flags & 4) != 0 ? -record.ScaleY : record.ScaleY,
                    record.ScaleZ);
                // Bit 1 is visibility; a cleared bit hides the clone without destroying it.
                bool enabled = (record.Flags & 1) != 0;
                if (clone.activeSelf != enabled) clone.SetActive(enabled);
                // Tint and sorting order are applied only to a tk2d sprite on the clone's root
                // object, not to child sprites.
                var sprite = clone.GetComponent<tk2dBaseSprite>();
                if (sprite != null)
                {
                    sprite.color = new Color32(record.ColorR, record.ColorG, record.ColorB, record.ColorA);
                    if (sprite.renderer != null) sprite.renderer.sortingOrder = (int)record.SortingOrder;
                }
                return true;
            }

            /// <summary>
            /// Unknown keys are a no-op. spawnedKey is cleared even when no clone was stored, so
            /// the two maps cannot drift apart.
            /// </summary>
            public void DetachVisual(byte slot, uint instanceId)
            {
                ulong key = ((ulong)slot << 32) | instanceId;
                GameObject clone;
                if (spawned.TryGetValue(key, out clone))
                {
                    if (clone != null) UnityEngine.Object.Destroy(clone);
                    spawned.Remove(key);
                }
                spawnedKey.Remove(key);
            }

            /// <summary>
            /// Matches entries by the slot stored in the key's upper bits. Keys are collected first
            /// and deleted from both maps after the scan.
            /// </summary>
            public void ClearSlotVisuals(byte slot)
            {
                removeScratch.Clear();
                foreach (var pair in spawned)
                {
                    // Shifting right 32 and truncating to a byte recovers the slot written by the
                    // key composition.
                    if ((byte)(pair.Key >> 32) != slot) continue;
                    if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value);
                    removeScratch.Add(pair.Key);
                }
                for (int i = 0; i < removeScratch.Count; i++)
                {
                    spawned.Remove(removeScratch[i]);
                    spawnedKey.Remove(removeScratch[i]);
                }
                removeScratch.Clear();
            }

            /// <summary>
            /// Destroys every live clone and empties all tracking state, for example when the whole
            /// session's visuals are torn down.
            /// </summary>
            public void ClearAllVisuals()
            {
                foreach (var clone in spawned.Values)
                    if (clone != null) UnityEngine.Object.Destroy(clone);
                spawned.Clear();
                spawnedKey.Clear();
                removeScratch.Clear();
            }

            /// <summary>
            /// Null when the slot has no ghost or the ghost was destroyed. A body-attach request
            /// falls back to the ghost root when no body sprite is found.
            /// </summary>
            Transform ResolveAttachParent(byte slot, bool attachToBody)
            {
                GameObject root;
                if (!plugin.ghosts.TryGetValue(slot, out root) || root == null) return null;
                if (attachToBody)
                {
                    tk2dBaseSprite body = plugin.BodySpriteFor(slot, root);
                    if (body != null) return body.transform;
                }
                return root.transform;
            }

            /// <summary>
            /// Searches inactive children too. Only pickup, projectile and rigidbody behaviours are
            /// disabled; every other component keeps running.
            /// </summary>
            static void NeutralizeGameplayComponents(GameObject root)
            {
                foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour == null) continue;
                    if (behaviour is PickupObject ||
                        behaviour is Projectile ||
                        behaviour is SpeculativeRigidbody) behaviour.enabled = false;
                }
            }
        }

        /// <summary>
        /// Mutable holder with no behaviour of its own. Every field starts at its default except
        /// the two player lists, which start empty and, being readonly, are never replaced.
        /// </summary>
        private sealed class ConvictEndingReplayLease
        {
            public ConvictPastController Controller;
            public Transform Anchor;
            public BossNativePresentationDriver Driver;
            public Coroutine Coroutine;
            public bool Finished;
            public bool NativeVictoryReached;
            public bool UnityResumed;
            public object ResumedInstruction;
            public bool CameraManual;
            public Vector3 CameraOverride;
            public bool CameraOwned;
            public bool FreezeSeen;
            public bool CreditsSeen;
            public bool PreventPausing;
            public readonly List<PlayerController> InputOwned = new List<PlayerController>();
            public readonly List<PlayerController> VisibilityOwned = new List<PlayerController>();
        }

        /// <summary>
        /// Per-frame co-op communication HUD. Tick handles input and Draw renders during OnGUI
        /// repaint; both call View so they agree on whether the HUD is active and which camera
        /// applies. Wheel state lives between frames in the instance fields.
        /// </summary>
        private sealed class CoopCommsHud
        {
            /// <summary>
            /// Badges already placed this frame. DrawBearing runs only for slots other than the
            /// local one, so at most three of the four slots add a badge.
            /// </summary>
            readonly Rect[] edgeBadges = new Rect[3];
            /// <summary>
            /// Filled once per world-view Draw, before the bearing checks read it.
            /// </summary>
            readonly Plane[] worldFrustum = new Plane[6];
            /// <summary>
            /// 16:9 ratio of the minimap texture, used to stretch viewport x when the screen aspect
            /// differs.
            /// </summary>
            const float MapTextureAspect = 1.7777778f;
            /// <summary>
            /// moved records that the cursor left the dead zone since T was pressed; until then
            /// nothing is selected.
            /// </summary>
            bool wheelOpen, moved;
            Vector2 openingMouse;
            int selected;
            /// <summary>
            /// Phrase tables are parallel by index. The byte sent for a phrase is an index into
            /// English, and Draw reads the Chinese entry at the same index when that language is
            /// active.
            /// </summary>
            static readonly string[] English = {
                "Group up", "Open this chest", "Need a key", "Enter boss room", "Help me", "Gear for you"
            };
            static readonly string[] Chinese = { "集合", "来开箱", "缺钥匙", "进Boss", "救我", "给你装备" };
            /// <summary>
            /// Eight arrows clockwise from up, matching Sector(offset, 8).
            /// </summary>
            static readonly string[] Arrows = { "↑", "↗", "→", "↘", "↓", "↙", "←", "↖" };
            /// <summary>
            /// Viewport region of the fullscreen map that accepts and shows pings.
            /// </summary>
            static readonly Rect MapSurface = Rect.MinMaxRect(0.17f, 0.12f, 0.825f, 0.88f);

            /// <summary>
            /// Gate shared by Tick and Draw. It rejects loading, settlement, pause, menus, text
            /// entry, boss intros and conversations, and a client that still has slot 0. It returns
            /// the map camera only when the minimap is fullscreen and allowed; otherwise it returns
            /// the main camera, and only while the player has full input.
            /// </summary>
            static bool View(EtgMultiplayerPlugin p, out Camera camera, out Minimap map)
            {
                camera = null; map = null;
                if (!p.sessionStarted || !GameManager.HasInstance || p.IsHostOrClientLoading() ||
                    p.gameOverRequested || p.settlementPending || p.settlementVisible ||
                    p.settlementFinalized || p.ClientRecoveryBlocked ||
                    (p.IsClient && p.mySlot == 0))
                    return false;
                GameManager g = GameManager.Instance;
                if (g.IsFoyer || g.IsPaused || p.personalPauseActive || GameManager.IsBossIntro ||
                    p.clientBossIntro || g.PrimaryPlayer == null || g.Dungeon == null ||
                    g.Dungeon.data == null || p.panelOpen || p.nativeRebindTarget >= 0 ||
                    dfGUIManager.ActiveControl is dfTextbox || (p.multiplayerOptionsMenu != null &&
                    p.multiplayerOptionsMenu.IsVisible) ||
                    (AmmonomiconController.HasInstance &&
                    (AmmonomiconController.Instance.IsOpen || AmmonomiconController.Instance.IsOpening)) ||
                    (GameUIRoot.Instance != null && (GameUIRoot.Instance.MetalGearActive ||
                    GameUIRoot.Instance.DisplayingConversationBar)))
                    return false;
                Minimap local = Minimap.HasInstance ? Minimap.Instance : null;
                if (local != null && local.IsFullscreen)
                {
                    RoomHandler room = g.PrimaryPlayer.CurrentRoom;
                    if (!Minimap.DoMinimap || local.TemporarilyPreventMinimap ||
                        g.CurrentLevelOverrideState == GameManager.LevelOverrideState.BOSS_RUSH ||
                        (room != null && room.PreventMinimapUpdates)) return false;
                    map = local; camera = map.cameraRef;
                }
                else
                {
                    if (g.PrimaryPlayer.CurrentInputState != PlayerInputState.AllInput) return false;
                    if (g.MainCameraController != null) camera = g.MainCameraController.Camera;
                }
                return camera != null;
            }

            internal void Tick(EtgMultiplayerPlugin p)
            {
                Camera camera;
                Minimap map;
                // Losing focus or failing the gate closes the wheel without sending anything.
                if (!Application.isFocused || !View(p, out camera, out map))
                {
                    wheelOpen = false;
                    return;
                }
                Vector2 mouse = Input.mousePosition;
                // The phrase wheel is world-view only; opening the fullscreen map closes it.
                if (map != null) wheelOpen = false;
                else if (Input.GetKeyDown(KeyCode.T))
                {
                    wheelOpen = true;
                    selected = -1;
                    moved = false;
                    openingMouse = mouse;
                }
                if (wheelOpen)
                {
                    float scale = p.HudScale();
                    // Dead zone of 4 HUD pixels (16 is 4 squared); at scale 2 the cursor must move
                    // 8 pixels before any selection happens.
                    if ((mouse - openingMouse).sqrMagnitude >= 16f * scale * scale) moved = true;
                    // Offset from the camera rect center, in screen coordinates with y pointing
                    // up.
                    Vector2 p1 = mouse - camera.pixelRect.center;
                    selected = -1;
                    if (moved)
                    {
                        // The y flip matches GUI space, where WheelCard builds its rects around a
                        // zero center.
                        Vector2 gui = new Vector2(p1.x, -p1.y);
                        // Within 24 scaled pixels of center the choice is cancel; otherwise the
                        // angular sector decides. A card under the cursor, the cancel card
                        // included, then overrides that choice.
                        selected = p1.sqrMagnitude <= 24f * 24f * scale * scale
                            ? -1 : Sector(p1, English.Length);
                        for (int i = -1; i < English.Length; i++)
                            if (WheelCard(i, Vector2.zero, scale).Contains(gui)) { selected = i; break; }
                    }
                    // Releasing T sends the selection. If T is found up without a release event,
                    // the wheel closes silently.
                    if (Input.GetKeyUp(KeyCode.T))
                    {
                        wheelOpen = false;
                        if (selected >= 0) p.SendCoopPhrase((byte)selected);
                    }
                    else if (!Input.GetKey(KeyCode.T)) wheelOpen = false;
                    // While the wheel is open, H pings are ignored.
                    return;
                }
                if (!Input.GetKeyDown(KeyCode.H)) return;
                Vector2 world;
                if (map != null)
                {
                    // Mouse to minimap viewport, rejected outside the map surface. Then x is
                    // rescaled by screen aspect over 16:9; on 4:3 the factor is 0.75, so x 0.9
                    // becomes 0.8.
                    Vector2 viewport = BraveUtility.GetMinimapViewportPosition(mouse);
                    if (!MapSurface.Contains(viewport)) return;
                    viewport.x = 0.5f + (viewport.x - 0.5f) *
                        (BraveCameraUtility.ASPECT / MapTextureAspect);
                    // Removes the minimap's own placement and scale to get dungeon world units;
                    // ProjectPing applies the exact inverse.
                    world = (Vector2)camera.ViewportPointToRay(viewport).origin - (Vector2)map.transform.position;
                    world /= EtgMultiplayerPlugin.MinimapWorldScale;
                    // Only points in cells of revealed or party-explored rooms can be pinged.
                    if (!MapPointVisible(p, world)) return;
                }
                else
                {
                    if (!camera.pixelRect.Contains(mouse)) return;
                    Ray ray = camera.ScreenPointToRay(mouse);
                    float hit;
                    // Intersects the mouse ray with a plane at the gun attach point's depth; a ray
                    // that misses sends nothing.
                    if (!new Plane(Vector3.forward,
                        GameManager.Instance.PrimaryPlayer.gunAttachPoint.position).Raycast(ray, out hit)) return;
                    world = (Vector2)ray.GetPoint(hit);
                }
                p.SendCoopPing(world.x, world.y);
            }

            /// <summary>
            /// True only for an in-bounds valid cell whose room allows minimap updates and is
            /// revealed or explored by the party. Tick and ProjectPing both use it, so a point that
            /// cannot be pinged is also never shown on the map.
            /// </summary>
            static bool MapPointVisible(EtgMultiplayerPlugin p, Vector2 world)
            {
                DungeonData data = GameManager.Instance.Dungeon.data;
                // Fractional world coordinates map to the containing cell.
                IntVector2 cell = world.ToIntVector2();
                if (!data.CheckInBoundsAndValid(cell)) return false;
                RoomHandler room = data[cell].parentRoom;
                return room != null && !room.PreventMinimapUpdates &&
                    (room.RevealedOnMap || p.IsRoomExploredByParty(room));
            }

            /// <summary>
            /// Angle measured clockwise from up because Atan2 takes (x, y). The +0.5 centers each
            /// sector on its card. With 6 sectors, straight down gives 0.5·6+0.5 = 3.5, so sector
            /// 3. Up-left gives -0.125·6+0.5 = -0.25, floored to -1, and (-1+6)%6 = 5.
            /// </summary>
            static int Sector(Vector2 direction, int count)
            {
                float angle = Mathf.Atan2(direction.x, direction.y) / (Mathf.PI * 2f);
                return (Mathf.FloorToInt(angle * count + 0.5f) + count) % count;
            }

            /// <summary>
            /// Draws only on Repaint so layout and input events do not draw twice. In map view the
            /// pixel rect comes from the normalized camera rect scaled to the screen size.
            /// </summary>
            internal void Draw(EtgMultiplayerPlugin p)
            {
                Camera camera;
                Minimap map;
                if (Event.current.type != EventType.Repaint || !View(p, out camera, out map)) return;
                float scale = p.HudScale();
                Rect pixels = camera.pixelRect;
                if (map != null)
                {
                    Rect view = BraveCameraUtility.GetRect();
                    pixels = new Rect(view.x * Screen.width, view.y * Screen.height,
                        view.width * Screen.width, view.height * Screen.height);
                }
                // Converts the bottom-origin screen rect to top-origin GUI coordinates.
                Rect hud = new Rect(pixels.x, Screen.height - pixels.yMax, pixels.width, pixels.height);
                bool zh = GameManager.Options.CurrentLanguage ==
                    StringTableManager.GungeonSupportedLanguages.CHINESE;
                string[] phrases = zh ? Chinese : English;
                int pointTextSize = Mathf.RoundToInt(14f * scale);
                // The host is always slot 0; a client uses its assigned slot.
                int own = p.IsClient ? p.mySlot : 0;
                int edgeCount = 0, toastCount = 0;
                if (map == null) GeometryUtility.CalculateFrustumPlanes(camera, worldFrustum);
                for (int slot = 0; slot < 4; slot++)
                {
                    if (map == null && slot != own) DrawBearing(p, camera, hud, scale, slot, ref edgeCount);
                    Color color = EtgMultiplayerPlugin.SlotColor(slot);
                    float worldX, worldY;
                    if (p.TryGetCoopPing(slot, out worldX, out worldY))
                    {
                        Vector2 world = new Vector2(worldX, worldY), projected;
                        if (ProjectPing(p, camera, map, pixels, world, out projected))
                        {
                            Vector2 guiPoint = new Vector2(projected.x, Screen.height - projected.y);
                            UiTheme.Frame(new Rect(guiPoint.x - 5f * scale, guiPoint.y - 5f * scale,
                                10f * scale, 10f * scale), color, 2f * scale);
                            // Even slots label to the right and odd to the left, slots 0–1 above
                            // and 2–3 below, so four pings on one point get four distinct labels.
                            // Labels are clamped inside the HUD.
                            float labelX = (slot & 1) == 0 ? guiPoint.x + 6f * scale :
                                guiPoint.x - 33f * scale;
                            float labelY = slot < 2 ? guiPoint.y - 20f * scale : guiPoint.y + 2f * scale;
                            UiTheme.Chip(new Rect(Mathf.Clamp(labelX, hud.xMin,
                                hud.xMax - 27f * scale), Mathf.Clamp(labelY, hud.yMin,
                                hud.yMax - 18f * scale), 27f * scale, 18f * scale),
                                EtgMultiplayerPlugin.slotLabels[slot], pointTextSize,
                                UiTheme.Band, color);
                        }
                    }
                    byte phrase;
                    if (p.TryGetCoopPhrase(slot, out phrase))
                    {
                        // Each active phrase stacks one 23-pixel row further down from the HUD's
                        // vertical center, along the right side.
                        Rect toast = new Rect(hud.xMax - 217f * scale, hud.center.y +
                            (toastCount++) * 23f * scale, 153f * scale, 21f * scale);
                        UiTheme.Chip(new Rect(toast.x, toast.y, 29f * scale, toast.height),
                            EtgMultiplayerPlugin.slotLabels[slot], pointTextSize, color, UiTheme.Band);
                        UiTheme.Chip(new Rect(toast.x + 29f * scale, toast.y,
                            toast.width - 29f * scale, toast.height),
                            phrases[phrase], pointTextSize, UiTheme.Band, UiTheme.Ink);
                    }
                }
                // The wheel is centered on the HUD, which Tick's offset from the camera center
                // mirrors.
                if (wheelOpen && map == null) DrawWheel(hud.center, scale, phrases, zh);
                string hint = map != null ? (zh ? "鼠标指向地图 · H 标点" :
                    "Point at the map · H to ping") :
                    wheelOpen ? (zh ? "移向短语，松 T 发送；移回中心松开取消" :
                    "Point to a phrase and release T · Center to cancel") :
                    (zh ? "H 标记鼠标位置 · 按住 T 打开短语轮盘" :
                    "H to ping cursor · Hold T for phrases");
                // Hint width is capped so narrow views do not overflow.
                float width = Mathf.Min(405f * scale, hud.width);
                UiTheme.ShadowedLabel(new Rect(hud.center.x - width / 2f, hud.yMax -
                    (map == null ? 30f * scale : hud.height * 0.16f), width, 21f * scale),
                    hint, pointTextSize, UiTheme.Ink, TextAnchor.MiddleCenter, false, scale);
            }

            /// <summary>
            /// World view projects directly and requires the point to be in front of the camera and
            /// inside the pixel rect. Map view reverses Tick's conversion and applies the same
            /// visibility and surface checks.
            /// </summary>
            static bool ProjectPing(EtgMultiplayerPlugin p, Camera camera, Minimap map, Rect pixels,
                Vector2 world, out Vector2 screen)
            {
                screen = Vector2.zero;
                if (map == null)
                {
                    Vector3 projected = camera.WorldToScreenPoint(world);
                    screen = projected;
                    return projected.z > 0f && pixels.Contains(screen);
                }
                if (!MapPointVisible(p, world)) return false;
                Vector3 viewport = camera.WorldToViewportPoint(map.transform.position +
                    (Vector3)(world * EtgMultiplayerPlugin.MinimapWorldScale));
                // Divides by the aspect factor that Tick multiplied by, returning to texture-space
                // viewport x.
                viewport.x = 0.5f + (viewport.x - 0.5f) / (BraveCameraUtility.ASPECT / MapTextureAspect);
                if (viewport.z <= 0f || !MapSurface.Contains(viewport)) return false;
                screen = new Vector2(pixels.x + viewport.x * pixels.width,
                    pixels.y + viewport.y * pixels.height);
                return true;
            }

            /// <summary>
            /// Shows an edge badge only for a connected, visible peer on the local floor whose body
            /// sprite is off screen and whose room allows minimap updates.
            /// </summary>
            void DrawBearing(EtgMultiplayerPlugin p, Camera camera, Rect hud, float scale,
                int slot, ref int count)
            {
                Peer peer;
                RemotePresentation presentation;
                GameObject ghost;
                if (!p.remotePlayers.TryGetValue(slot, out peer) || !peer.hasPos ||
                    peer.floor != (p.IsClient ? p.myFloor : p.hostFloorCounter) ||
                    !p.CoopSlotConnected(slot) ||
                    !p.remotePresentations.TryGetValue(slot, out presentation) || !presentation.visible ||
                    !p.ghosts.TryGetValue(slot, out ghost)) return;
                tk2dBaseSprite body = p.BodySpriteFor(slot, ghost);
                if (body == null || body.renderer == null || !body.renderer.enabled) return;
                Bounds bounds = body.renderer.bounds;
                // A body still inside the frustum needs no bearing badge.
                if (GeometryUtility.TestPlanesAABB(worldFrustum, bounds)) return;
                RoomHandler room = GameManager.Instance.PrimaryPlayer.CurrentRoom;
                // Prefers the room the peer reported, otherwise the room under its sprite's
                // center.
                RoomHandler actorRoom = peer.remoteOccupiedRoom ?? bounds.center.GetAbsoluteRoom();
                if ((room != null && room.PreventMinimapUpdates) ||
                    (actorRoom != null && actorRoom.PreventMinimapUpdates) ||
                    (Minimap.HasInstance && Minimap.Instance.TemporarilyPreventMinimap)) return;
                Vector3 viewport = camera.WorldToScreenPoint(bounds.center);
                if (viewport.z <= 0f) return;
                Vector2 offset = (Vector2)viewport - camera.pixelRect.center;
                float width = 50f * scale, height = 21f * scale;
                Vector2 radius = new Vector2((hud.width - width) / 2f - 4f * scale,
                    (hud.height - height) / 2f - 4f * scale);
                Vector2 guiDirection = new Vector2(offset.x, -offset.y);
                // Scales the direction so its larger normalized component reaches the inset
                // border. For an 800×600 HUD at scale 1 the radius is (371, 285.5); offset (400,
                // 100) divides by 1.078 to about (371, 93), on the right edge.
                Vector2 target = guiDirection / Mathf.Max(Mathf.Abs(guiDirection.x) / radius.x,
                    Mathf.Abs(guiDirection.y) / radius.y);
                Rect badge = new Rect(hud.center.x + target.x - width / 2f,
                    hud.center.y + target.y - height / 2f, width, height);
                // On overlap the badge moves one badge width plus gap toward center, and the scan
                // restarts so every earlier badge is checked again.
                for (int i = 0; i < count; i++)
                    if (edgeBadges[i].Overlaps(badge)) { badge.center -= guiDirection.normalized * (width + 6f * scale); i = -1; }
                edgeBadges[count++] = badge;
                Color color = EtgMultiplayerPlugin.SlotColor(slot);
                UiTheme.Fill(badge, UiTheme.Band);
                // The arrow comes from the screen-space offset in eight sectors, with Arrows[0]
                // meaning up.
                UiTheme.Label(new Rect(badge.x, badge.y, 23f * scale, height), Arrows[Sector(offset, 8)],
                    Mathf.RoundToInt(17f * scale), color, TextAnchor.MiddleCenter, true);
                UiTheme.Label(new Rect(badge.x + 23f * scale, badge.y, width - 23f * scale, height),
                    EtgMultiplayerPlugin.slotLabels[slot], Mathf.RoundToInt(14f * scale), color,
                    TextAnchor.MiddleCenter, true);
            }

            /// <summary>
            /// Index -1 is the central cancel card. Phrase cards sit on a 96-pixel circle with
            /// index 0 at the top, going clockwise in GUI space. Tick passes a zero center and Draw
            /// passes the HUD center, so both use the same layout.
            /// </summary>
            static Rect WheelCard(int index, Vector2 center, float scale)
            {
                if (index < 0) return new Rect(center.x - 29f * scale,
                    center.y - 12f * scale, 58f * scale, 24f * scale);
                float angle = index * (Mathf.PI * 2f / English.Length);
                Vector2 point = center + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * (96f * scale);
                return new Rect(point.x - 62f * scale, point.y - 14f * scale, 124f * scale, 28f * scale);
            }

            /// <summary>
            /// Highlights the current selection; a negative selection highlights the cancel card.
            /// </summary>
            void DrawWheel(Vector2 center, float scale, string[] phrases, bool zh)
            {
                int phraseTextSize = Mathf.RoundToInt(14f * scale);
                UiTheme.Chip(WheelCard(-1, center, scale), zh ? "取消" : "Cancel", phraseTextSize,
                    selected < 0 ? UiTheme.BrassDeep : UiTheme.Band, UiTheme.Ink);
                for (int i = 0; i < phrases.Length; i++)
                {
                    Rect card = WheelCard(i, center, scale);
                    UiTheme.Panel(card, selected == i ? UiTheme.BrassDeep : UiTheme.Surface,
                        selected == i ? UiTheme.BrassBright : UiTheme.Border, scale);
                    UiTheme.Label(card, phrases[i], phraseTextSize, UiTheme.Ink,
                        TextAnchor.MiddleCenter, true);
                }
            }
        }

        /// <summary>
        /// Per-shot duel bookkeeping. HitSlots is created per instance, so each projectile tracks
        /// its own hit slots.
        /// </summary>
        private sealed class DuelTrackedProjectile
        {
            public uint ShotId;
            public Projectile Projectile;
            public Vector2 PreviousPos;
            public bool HasPrevious;
            public int RemainingPierces;
            public int DuelHitsDealt;
            public float BaseDamage;
            public HashSet<int> HitSlots = new HashSet<int>();
        }
        private sealed class DuelRemoteShotState
        {
            public Vector2 PreviousPos;
            public bool HasPrevious;
            public HashSet<int> HitSlots = new HashSet<int>();
        }

        /// <summary>
        /// Removal record carrying the time it was first sent.
        /// </summary>
        private sealed class CorpseRemoval
        {
            public ushort entityId;
            public float firstSentAt;
        }

        /// <summary>
        /// Claim on an entity at a position, with an expiry time.
        /// </summary>
        private sealed class CorpseClaim
        {
            public ushort entityId;
            public Vector2 at;
            public float expireAt;
        }

        /// <summary>
        /// Mutable state for one crest door conversation; closed is what stops
        /// CrestOptionsEnumerator.
        /// </summary>
        private sealed class CrestConversation
        {
            public CrestDoorController door;
            public PlayerController player;
            public Dungeon dungeon;
            public GameUIRoot ui;
            public Transform talkPoint;
            public object textBox;
            public IEnumerator optionsRoutine;
            public uint epoch;
            public int floor;
            public long barGeneration;
            public string inputKey;
            public bool inputHeld;
            public bool openingOptions;
            public bool closed;
        }

        /// <summary>
        /// Forwards a native options routine but stops as soon as its conversation is closed. Any
        /// exception closes the conversation before being rethrown to the caller. Reset is
        /// unsupported.
        /// </summary>
        private sealed class CrestOptionsEnumerator : IEnumerator
        {
            readonly EtgMultiplayerPlugin plugin;
            readonly CrestConversation scope;
            readonly IEnumerator native;
            public CrestOptionsEnumerator(EtgMultiplayerPlugin plugin, CrestConversation scope, IEnumerator native)
            { this.plugin = plugin; this.scope = scope; this.native = native; }
            public object Current { get { return native.Current; } }
            public void Reset() { throw new NotSupportedException(); }
            public bool MoveNext()
            {
                // Checked before each step, so a closed conversation never advances the native
                // routine again.
                if (scope.closed) return false;
                try { return native.MoveNext(); }
                catch { plugin.CloseCrestConversation(scope); throw; }
            }
        }

        /// <summary>
        /// Transaction flags plus member and acknowledgement sets keyed by Guid; the readonly
        /// collections start empty and are never replaced.
        /// </summary>
        private sealed class CrestOfferingTransaction
        {
            public CrestOfferingFrame frame;
            public CrestDoorBinding binding;
            public bool queued;
            public bool prepared;
            public bool committed;
            public bool cancelled;
            public bool pendingRequest;
            public bool localApplied;
            public bool localPersisted;
            public float expiresAt;
            public float retryAt;
            public readonly Dictionary<Guid, int> members = new Dictionary<Guid, int>();
            public readonly HashSet<Guid> acknowledged = new HashSet<Guid>();
        }

        private sealed class CrestRecoverySnapshot
        {
            public readonly Dictionary<Guid, int> items = new Dictionary<Guid, int>();
            public readonly List<CrestOfferingFrame> transactions = new List<CrestOfferingFrame>();
        }

        /// <summary>
        /// Links a crest door to its dungeon, room, progress flags and any queued offering.
        /// </summary>
        private sealed class CrestDoorBinding
        {
            public CrestDoorController door;
            public Dungeon dungeon;
            public RoomHandler room;
            public bool started;
            public bool completed;
            public bool failed;
            public bool queued;
            public List<CrestDoorOffering> offering;
            public bool requestPending;
            public Guid requestOperation;
        }
        private sealed class CrestDoorOffering
        {
            public PlayerController player;
            public PassiveItem item;
            public int pickupId;
            public bool consumed;
        }
        private sealed class CrestDoorTerminal
        {
            public CrestDoorEvent value;
            public float retryAt;
            public List<CrestDoorOffering> offering;
        }
        private sealed partial class CrestDoorOpenObserver : IEnumerator, IDisposable
        {
            readonly CrestDoorBinding binding;
            readonly IEnumerator native;
            readonly EtgMultiplayerPlugin owner;
            readonly uint epoch, resetSerial;
            readonly int floor;
            List<CrestDoorOffering> offering;
            bool admitted, ended, disposed;
            /// <summary>
            /// Takes the session epoch, reset serial and floor as of construction; these copies do
            /// not follow later changes on the plugin. A queued binding's offering is captured,
            /// otherwise it stays null.
            /// </summary>
            public CrestDoorOpenObserver(EtgMultiplayerPlugin owner,
                CrestDoorBinding binding, IEnumerator native)
            {
                this.owner = owner; this.binding = binding; this.native = native;
                epoch = owner.sessionEpoch;
                resetSerial = owner.crestDoorResetSerial;
                floor = owner.IsClient ? owner.myFloor : owner.hostFloorCounter;
                offering = binding.queued ? binding.offering : null;
            }
            /// <summary>
            /// An exception from the native Current marks the binding failed before propagating.
            /// </summary>
            public object Current { get { try { return native.Current; } catch { binding.failed = true; throw; } } }
            /// <summary>
            /// Reset is passed through to the native enumerator, unlike CrestOptionsEnumerator.
            /// </summary>
            public void Reset() { native.Reset(); }
        }
    }
}
