/*
 * Handles the scarf mesh views and the host-side end-of-run settlement. Scarf mesh views are made
 * per owner slot from a material borrowed from pickup 436, kept in scarfMeshViews, and destroyed
 * with their mesh on release. Settlement has two phases. BeginSettlement does nothing on a client;
 * otherwise it marks the settlement pending and clears ready reports, and HandleFinalStatsReady
 * then records each peer's final vitals sequence. FreezeSettlement snapshots every slot's stats,
 * grades completeness as an integrity bitmask, and broadcasts a checksummed packet. The settlement
 * panel draws each card's portrait from the first source that resolves: WikiSettlementPortraits
 * art, native character textures found once by ResolveNativeSkin, bodies captured on the Results
 * page, live bodies, then a drawn placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        const float CoopPastDuelHitboxHalfHeight = 0.62f;
        /// <summary>
        /// Bytes before the first per-slot record in the settlement packet; the four 268-byte
        /// records follow, giving 88 + 4 × 268 = 1160 bytes.
        /// </summary>
        const int SettlementHeaderSize = 88;
        uint sessionTick;
        long appliedHitOrdinal;
        IdleBroadcastCadence scarfMeshBroadcast;
        /// <summary>
        /// Shared index list for every scarf mesh; each mesh gets its own clone, so changing one
        /// mesh's triangles cannot alter this template.
        /// </summary>
        static readonly int[] scarfMeshTriangles;
        Material scarfMeshMaterial;
        /// <summary>
        /// Counts ScarfMeshMaterial calls that found no material; a failed lookup is not cached, so
        /// each later call tries again and adds one.
        /// </summary>
        long scarfMeshMissingMaterial;
        long scarfMeshLogLines;
        Guid settlementId;
        Guid settlementBranch;
        uint settlementFreezeTick;
        long settlementCommitCut;
        long settlementBossesKilled;
        uint settlementMembershipRevision;
        /// <summary>
        /// Zero until FreezeSettlement runs, since SettlementIntegrityNow never returns zero;
        /// afterwards 1 for complete, or an OR of 2 (hit backlog), 4 (reserved slot missing) and 8
        /// (final vitals unconfirmed).
        /// </summary>
        byte settlementIntegrity;
        long settlementIncompleteBacklog;
        /// <summary>
        /// Bit n set means slot n was reserved but not connected at freeze; only bits 1 to 3 are
        /// ever set.
        /// </summary>
        byte settlementMissingSlots;
        /// <summary>
        /// Bit n set means slot n's final vitals were unconfirmed; bit 0 stands for the host's own
        /// missing vitals.
        /// </summary>
        byte settlementUnconfirmedSlots;
        long settlementUnconfirmedFreezes;
        long settlementIncompleteFreezes;
        /// <summary>
        /// Bit n set when slot n was connected at freeze time; written to packet byte 12.
        /// </summary>
        byte settlementConnectedMask;
        uint settlementRevision;
        uint settlementChecksum;
        bool nativeSkinResolved;
        readonly Dictionary<Peer, HitHistory> hitHistories = new Dictionary<Peer, HitHistory>();
        readonly Dictionary<int, ScarfMeshView> scarfMeshViews = new Dictionary<int, ScarfMeshView>();
        readonly Dictionary<int, uint> scarfMeshSeen = new Dictionary<int, uint>();
        float settlementDurationSeconds;
        float settlementDrainStarted;
        readonly Dictionary<int, PlayerRunStats> settlementStats = new Dictionary<int, PlayerRunStats>();
        readonly Dictionary<int, Guid> settlementIdentities = new Dictionary<int, Guid>();
        /// <summary>
        /// Maps a peer's slot to the vitals sequence it announced as final; cleared when settlement
        /// begins, so only announcements for the current settlement count.
        /// </summary>
        readonly Dictionary<int, uint> finalReadyVitals = new Dictionary<int, uint>();
        /// <summary>
        /// -1 means the stability wait is not running; reset when settlement begins and whenever a
        /// newer final-ready report arrives.
        /// </summary>
        float closingStableSince;
        float runStartUnscaled;
        /// <summary>
        /// Native character portraits keyed by PlayableCharacters value as int; nativePortraitUvs
        /// holds the matching sub-rectangle under the same key, and both are filled together.
        /// </summary>
        readonly Dictionary<int, Texture> nativePortraits = new Dictionary<int, Texture>();
        readonly Dictionary<int, Rect> nativePortraitUvs = new Dictionary<int, Rect>();
        /// <summary>
        /// Per-slot body portraits captured on the Results page, consulted before any live body.
        /// </summary>
        readonly Dictionary<int, SettlementPortrait> settlementPortraits = new Dictionary<int, SettlementPortrait>();
        int nativeFontSize;
        uint rosterRevision;

        /// <summary>
        /// Returns null and registers nothing when no scarf material can be found. The new view
        /// starts with its renderer disabled and a 20-vertex mesh whose vertices and UVs are all
        /// zero, so nothing shows until its vertices are written.
        /// </summary>
        ScarfMeshView CreateScarfMeshView(int ownerSlot)
        {
            Material material = ScarfMeshMaterial();
            if (material == null) return null;
            var view = new ScarfMeshView();
            view.root = new GameObject("EtgmScarf_slot" + ownerSlot);
            view.filter = view.root.AddComponent<MeshFilter>();
            view.renderer = view.root.AddComponent<MeshRenderer>();
            view.renderer.sharedMaterial = material;
            view.renderer.enabled = false;
            view.mesh = new Mesh();
            view.mesh.vertices = new Vector3[20];
            view.mesh.triangles = (int[])scarfMeshTriangles.Clone();
            view.mesh.uv = new Vector2[20];
            view.filter.sharedMesh = view.mesh;
            // Registering under the owner slot is what later lets DestroyScarfMeshView find and
            // free both the GameObject and the mesh.
            scarfMeshViews[ownerSlot] = view;
            ScarfMeshLog("view created slot=" + ownerSlot + " material=" + material.name);
            return view;
        }

        Material ScarfMeshMaterial()
        {
            // Caches the material after the first success; a null result is left uncached, so the
            // lookup and its failure counter run again on the next call.
            if (scarfMeshMaterial != null) return scarfMeshMaterial;
            // Reuse the scarf item's own material; its renderer is never reused or mutated.
            PickupObject blink = PickupObjectDatabase.GetById(436);
            var blinkPassive = blink as BlinkPassiveItem;
            if (blinkPassive != null && blinkPassive.ScarfPrefab != null)
                scarfMeshMaterial = blinkPassive.ScarfPrefab.ScarfMaterial;
            if (scarfMeshMaterial == null)
            {
                scarfMeshMissingMaterial++;
                ScarfMeshLog("template material unavailable item=436");
            }
            return scarfMeshMaterial;
        }

        /// <summary>
        /// Unlike DestroyScarfMeshView, this also forgets the slot's entry in scarfMeshSeen.
        /// </summary>
        void ReleaseScarfMesh(int ownerSlot)
        {
            DestroyScarfMeshView(ownerSlot);
            scarfMeshSeen.Remove(ownerSlot);
        }

        void DestroyScarfMeshView(int ownerSlot)
        {
            ScarfMeshView view;
            if (!scarfMeshViews.TryGetValue(ownerSlot, out view)) return;
            // The mesh is destroyed separately because it was made with new Mesh() and only
            // assigned as a shared mesh, so destroying the root alone would leave it allocated.
            if (view.root != null) UnityEngine.Object.Destroy(view.root);
            if (view.mesh != null) UnityEngine.Object.Destroy(view.mesh);
            scarfMeshViews.Remove(ownerSlot);
        }

        void ReleaseAllScarfMesh()
        {
            // The broadcast cadence is reset even when no views exist.
            scarfMeshBroadcast = default(IdleBroadcastCadence);
            if (scarfMeshViews.Count == 0)
            {
                scarfMeshSeen.Clear();
                return;
            }
            // Keys are copied first because ReleaseScarfMesh removes entries from scarfMeshViews,
            // which would break enumeration of the live key collection.
            var slots = new List<int>(scarfMeshViews.Keys);
            for (int i = 0; i < slots.Count; i++) ReleaseScarfMesh(slots[i]);
            // Cleared again so seen entries for slots that never had a view are also dropped.
            scarfMeshSeen.Clear();
        }

        void ScarfMeshLog(string line)
        {
            // Once the counter reaches 40, calls return without logging.
            if (scarfMeshLogLines >= 40) return;
            scarfMeshLogLines++;
            LogBoth("[scarf-mesh] " + line);
        }

        static string SettlementTabName(int tab)
        {
            // Tabs 0 to 2 have their own names; any other value, negatives included, yields the
            // Network label.
            switch (tab)
            {
                case 0: return MenuText("Overview", "总览");
                case 1: return MenuText("Bosses", "首领");
                case 2: return MenuText("Rooms", "房间");
                default: return MenuText("Network", "联机");
            }
        }
        float RunDurationSeconds()
        {
            // After freezing, the stored duration is returned so the figure stops growing; -1
            // means unknown. When runStartUnscaled is negative, the settlement drain start stands
            // in: with runStartUnscaled -1, drain start 120 and unscaled time 150, the result is
            // 30.
            if (settlementFinalized) return settlementDurationSeconds;
            if (!sessionStarted) return -1f;
            float start = runStartUnscaled;
            if (start < 0f && settlementDrainStarted > 0f) start = settlementDrainStarted;
            if (start >= 0f) return Mathf.Max(0f, Time.unscaledTime - start);
            return -1f;
        }

        /// <summary>
        /// Returns the resource name of a character's win picture; unlisted characters return null,
        /// which sends ResolveNativePortraits straight to atlas lookups.
        /// </summary>
        static string NativeWinPortraitName(PlayableCharacters character)
        {
            switch (character)
            {
                case PlayableCharacters.Pilot: return "Win_Pic_Pilot_001";
                case PlayableCharacters.Convict: return "Win_Pic_Convict_001";
                case PlayableCharacters.Soldier: return "Win_Pic_Marine_001";
                case PlayableCharacters.Guide: return "Win_Pic_Hunter_001";
                case PlayableCharacters.Robot: return "Win_Pic_Robot_001";
                case PlayableCharacters.Bullet: return "Win_Pic_Bullet_001";
                case PlayableCharacters.Gunslinger: return "Win_Pic_Slinger_001";
                case PlayableCharacters.Eevee: return "Win_Pic_Eevee_001";
                default: return null;
            }
        }

        /// <summary>
        /// Fills nativePortraits and nativePortraitUvs for indices 0 to 7, each cast to
        /// PlayableCharacters. For each one it tries, in order: the win picture loaded whole with
        /// full UVs, the talking-bar sprite in the given atlas, the death-summary sprite in that
        /// atlas, then the death-summary sprite in other GUI atlases. A character for which all of
        /// these fail gets no entry, so DrawCardPortrait falls back to body portraits for it.
        /// </summary>
        void ResolveNativePortraits(dfAtlas atlas)
        {
            for (int c = 0; c < 8; c++)
            {
                // Prefer the Win_Pic_*_001 textures; atlas sprites are only a fallback.
                string winName = NativeWinPortraitName((PlayableCharacters)c);
                Texture winTexture = string.IsNullOrEmpty(winName) ? null : BraveResources.Load(winName, ".png") as Texture;
                if (winTexture != null)
                {
                    nativePortraits[c] = winTexture;
                    nativePortraitUvs[c] = new Rect(0f, 0f, 1f, 1f);
                    continue;
                }
                string name = NativePortraitName((PlayableCharacters)c);
                string deathName = DeathSummaryPortrait((PlayableCharacters)c);
                Texture texture = null;
                Rect uv = new Rect(0f, 0f, 1f, 1f);
                // TryResolveAtlasSprite writes texture and uv only on success, so the same
                // variables can be passed down the chain without resetting between attempts.
                bool exact = !string.IsNullOrEmpty(name) && atlas != null
                    && TryResolveAtlasSprite(atlas, name, ref texture, ref uv);
                if (!exact && !string.IsNullOrEmpty(deathName) && atlas != null)
                    exact = TryResolveAtlasSprite(atlas, deathName, ref texture, ref uv);
                // This step also runs with a null atlas, as when ResolveNativeSkin found none.
                if (!exact && !string.IsNullOrEmpty(deathName))
                    exact = TryResolveDeathAtlasSprite(deathName, ref texture, ref uv);
                if (!exact)
                    continue;
                nativePortraits[c] = texture;
                nativePortraitUvs[c] = uv;
            }
        }

        /// <summary>
        /// Searches the Ammonomicon prefab's default atlas first, then the default atlas of each
        /// active GUI manager, stopping at the first match. Any exception along the way is
        /// swallowed and reported as no match.
        /// </summary>
        static bool TryResolveDeathAtlasSprite(string name, ref Texture texture, ref Rect uv)
        {
            try
            {
                AmmonomiconController ammonomicon = AmmonomiconController.Instance;
                if (ammonomicon != null && ammonomicon.AmmonomiconBasePrefab != null)
                {
                    dfGUIManager prefabManager = ammonomicon.AmmonomiconBasePrefab
                        .GetComponent<dfGUIManager>();
                    if (prefabManager != null && prefabManager.DefaultAtlas != null
                        && TryResolveAtlasSprite(prefabManager.DefaultAtlas, name,
                            ref texture, ref uv))
                        return true;
                }
                foreach (dfGUIManager manager in dfGUIManager.ActiveManagers)
                {
                    if (manager == null || manager.DefaultAtlas == null)
                        continue;
                    if (TryResolveAtlasSprite(manager.DefaultAtlas, name,
                        ref texture, ref uv))
                        return true;
                }
            }
            catch (Exception) {}
            return false;
        }

        /// <summary>
        /// Maps characters to talking-bar sprite names in the GUI atlas; unlisted characters return
        /// null and skip the first atlas step.
        /// </summary>
        static string NativePortraitName(PlayableCharacters character)
        {
            switch (character)
            {
                case PlayableCharacters.Pilot: return "talking_bar_character_window_convict_001";
                case PlayableCharacters.Convict: return "talking_bar_character_window_convict_003";
                case PlayableCharacters.Robot: return "talking_bar_character_window_rogue_003";
                case PlayableCharacters.Soldier: return "talking_bar_character_window_marine_001";
                case PlayableCharacters.Cosmonaut: return "talking_bar_character_window_marine_003";
                case PlayableCharacters.Guide: return "talking_bar_character_window_guide_001";
                case PlayableCharacters.Bullet: return "talking_bar_character_window_bullet_001";
                case PlayableCharacters.Gunslinger: return "talking_bar_character_window_slinger_003";
                default: return null;
            }
        }

        /// <summary>
        /// Builds a portrait from the sprite's current frame. The texture is the frame material's
        /// main texture, or the renderer's shared material when the definition has none, and the UV
        /// rect is the bounding box of the definition's first four UVs. Returns false, with a
        /// full-rect UV, for a missing sprite, an out-of-range sprite id, fewer than four UVs, no
        /// texture, or any exception.
        /// </summary>
        bool TryMakePortrait(tk2dBaseSprite body, out Texture texture, out Rect uv)
        {
            texture = null;
            uv = new Rect(0f, 0f, 1f, 1f);
            try
            {
                if (body == null || body.Collection == null || body.spriteId < 0 || body.spriteId >= body.Collection.spriteDefinitions.Length)
                    return false;
                tk2dSpriteDefinition definition = body.Collection.spriteDefinitions[body.spriteId];
                if (definition == null || definition.uvs == null || definition.uvs.Length < 4)
                    return false;
                Material material = definition.material;
                if (material == null && body.renderer != null)
                    material = body.renderer.sharedMaterial;
                if (material == null || material.mainTexture == null)
                    return false;
                texture = material.mainTexture;
                // Start values are inverted so the first UV replaces both bounds; UVs with x in
                // {0.25, 0.5} and y in {0.1, 0.3} end as the rect (0.25, 0.1, 0.25, 0.2).
                float minU = 1f, maxU = 0f, minV = 1f, maxV = 0f;
                for (int i = 0; i < 4; i++)
                {
                    minU = Mathf.Min(minU, definition.uvs[i].x);
                    maxU = Mathf.Max(maxU, definition.uvs[i].x);
                    minV = Mathf.Min(minV, definition.uvs[i].y);
                    maxV = Mathf.Max(maxV, definition.uvs[i].y);
                }
                // Width and height are floored at 0.0001 so a degenerate frame still yields a
                // non-empty rect.
                uv = new Rect(minU, minV, Mathf.Max(0.0001f, maxU - minU), Mathf.Max(0.0001f, maxV - minV));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Extracts this Results page's own body textures while its GameObjects
        /// still exist. Later world changes cannot break the settlement panel.
        /// </summary>
        void CaptureSettlementPortraits()
        {
            // Earlier captures are dropped first, so only slots with a body on this page have an
            // entry.
            settlementPortraits.Clear();
            for (int slot = 0; slot <= 3; slot++)
            {
                tk2dBaseSprite body = null;
                // Each slot is guarded on its own, so a failure for one slot still lets the rest
                // be captured.
                try
                {
                    GameManager gm = GameManager.Instance;
                    GameObject source;
                    // The local slot reads the primary player's sprite; other slots use their
                    // ghost object through BodySpriteFor.
                    if (slot == mySlot && gm != null && gm.PrimaryPlayer != null)
                        body = gm.PrimaryPlayer.sprite;
                    else if (ghosts.TryGetValue(slot, out source) && source != null)
                        body = BodySpriteFor(slot, source);
                    Texture texture;
                    Rect uv;
                    if (!TryMakePortrait(body, out texture, out uv)) continue;
                    settlementPortraits[slot] = new SettlementPortrait { texture = texture, uv = uv };
                }
                catch (Exception) {}
            }
            LogBoth("Settlement portraits captured: " + settlementPortraits.Count + "/4");
        }

        /// <summary>
        /// Prefers the portrait captured on the Results page, then falls back to the same live-body
        /// lookup CaptureSettlementPortraits uses, so a portrait can still appear for a slot the
        /// capture missed. A captured entry with a null texture counts as missing.
        /// </summary>
        bool TryResolveBodyPortrait(int slot, out Texture texture, out Rect uv)
        {
            texture = null; uv = new Rect(0f, 0f, 1f, 1f);
            SettlementPortrait captured;
            if (settlementPortraits.TryGetValue(slot, out captured)
                && captured != null && captured.texture != null)
            {
                texture = captured.texture;
                uv = captured.uv;
                return true;
            }
            try
            {
                tk2dBaseSprite body = null;
                GameManager gm = GameManager.Instance;
                if (slot == mySlot && gm != null && gm.PrimaryPlayer != null)
                    body = gm.PrimaryPlayer.sprite;
                else if (ghosts.TryGetValue(slot, out GameObject source)
                    && source != null)
                    body = BodySpriteFor(slot, source);
                return TryMakePortrait(body, out texture, out uv);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Draws the first portrait source that succeeds: WikiSettlementPortraits art for the row's
        /// character, the native character texture, the slot's body portrait, and finally a plain
        /// placeholder card. GUI.color is set to white while a texture is drawn, so the image is
        /// not tinted, and is restored afterward.
        /// </summary>
        void DrawCardPortrait(SettlementViewRow row, Rect area)
        {
            Texture texture;
            Rect uv;
            PlayerRunStats portraitStats = RowStatsOf(row);
            // A character value of 255 means no character, so the two
            // character lookups are skipped.
            if (portraitStats != null && portraitStats.character != 255
                && WikiSettlementPortraits.TryGet(portraitStats.character, out texture))
            {
                Color wikiTint = GUI.color;
                GUI.color = Color.white;
                // Drawing errors are swallowed so one bad texture does not break the rest of the
                // panel; the colour is still restored.
                try { GUI.DrawTextureWithTexCoords(area, texture, new Rect(0f, 0f, 1f, 1f), true); }
                catch (Exception) {}
                GUI.color = wikiTint;
                return;
            }
            if (portraitStats != null && portraitStats.character != 255
                && nativePortraits.TryGetValue((int)portraitStats.character, out texture)
                && texture != null
                && nativePortraitUvs.TryGetValue((int)portraitStats.character, out uv))
            {
                Color nativeTint = GUI.color;
                GUI.color = Color.white;
                try { GUI.DrawTextureWithTexCoords(area, texture, uv, true); }
                catch (Exception) {}
                GUI.color = nativeTint;
                return;
            }
            if (TryResolveBodyPortrait(row.slot, out texture, out uv))
            {
                Color bodyTint = GUI.color;
                GUI.color = Color.white;
                try { GUI.DrawTextureWithTexCoords(area, texture, uv, true); }
                catch (Exception) {}
                GUI.color = bodyTint;
                return;
            }
            // Placeholder: a filled card, warm-toned for the local slot and cool-toned for others,
            // with 2-pixel bars inset 2 pixels from top and bottom, plus a P1 to P4 label.
            Color previous = GUI.color;
            GUI.color = row.slot == mySlot
                ? new Color(0.30f, 0.17f, 0.08f, 1f)
                : new Color(0.15f, 0.13f, 0.18f, 1f);
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = row.slot == mySlot ? new Color(0.95f, 0.70f, 0.25f, 1f)
                : new Color(0.62f, 0.58f, 0.72f, 1f);
            GUI.DrawTexture(new Rect(area.x + 2f, area.y + 2f, area.width - 4f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(area.x + 2f, area.y + area.height - 4f,
                area.width - 4f, 2f), Texture2D.whiteTexture);
            // The label scale follows card width with a floor: a card 84 wide gives 84 / 42 = 2.0,
            // while one 21 wide gives 0.5, raised to 0.7.
            GUI.Label(area, "P" + (row.slot + 1).ToString(CultureInfo.InvariantCulture),
                CardCellStyle(Mathf.Max(0.7f, area.width / 42f), Color.white));
            GUI.color = previous;
        }

        /// <summary>
        /// Runs once: the flag is set before any work, so a failure is not retried. The font comes
        /// from the coin label, or else from the first active GUI manager with a default font.
        /// nativeFontSize is set only when that font has a textured material, using 16 when its
        /// size is not positive. The atlas comes from the coin label's GUI manager and may be null;
        /// portraits are resolved either way, and the outcome is logged as one line.
        /// </summary>
        void ResolveNativeSkin()
        {
            if (nativeSkinResolved) return;
            nativeSkinResolved = true;
            string diagnostic = "";
            try
            {
                dfFontBase font = null;
                GameUIRoot ui = GameUIRoot.Instance;
                if (ui != null && ui.p_playerCoinLabel != null)
                    font = ui.p_playerCoinLabel.Font;
                if (font == null)
                    foreach (dfGUIManager manager in dfGUIManager.ActiveManagers)
                        if (manager.DefaultFont != null)
                        {
                            font = manager.DefaultFont;
                            break;
                        }
                if (font != null && font.Material != null && font.Material.mainTexture != null)
                {
                    nativeFontSize = font.FontSize > 0 ? font.FontSize : 16;
                    diagnostic += "font=" + font.name + "(" + nativeFontSize + ")";
                }
                else
                    diagnostic += "font=none";
                dfAtlas atlas = null;
                if (ui != null && ui.p_playerCoinLabel != null && ui.p_playerCoinLabel.GUIManager != null)
                    atlas = ui.p_playerCoinLabel.GUIManager.DefaultAtlas;
                if (atlas != null)
                    diagnostic += " atlas=" + atlas.name;
                else
                    diagnostic += " atlas=none";
                ResolveNativePortraits(atlas);
            }
            catch (Exception error)
            {
                // An exception ends the lookup early, so portrait resolution may not have run;
                // only the exception type is logged.
                diagnostic += " error=" + error.GetType().Name;
            }
            LogBoth("Settlement native skin: " + diagnostic);
        }

        /// <summary>
        /// Looks up a sprite by name and returns the atlas texture with the sprite's region as UV.
        /// Fails without touching texture or uv when the sprite is missing, the atlas has no
        /// textured material, or the texture or region has no positive size; exceptions also give
        /// false.
        /// </summary>
        static bool TryResolveAtlasSprite(dfAtlas atlas, string name, ref Texture texture, ref Rect uv)
        {
            try
            {
                dfAtlas.ItemInfo item = atlas[name];
                if (item == null) return false;
                Material material = atlas.Material;
                Texture source = material == null ? null : material.mainTexture;
                if (source == null) return false;
                float width = source.width, height = source.height;
                if (width <= 0f || height <= 0f) return false;
                Rect region = item.region;
                if (region.width <= 0f || region.height <= 0f) return false;
                // dfAtlas.ItemInfo.region is already normalized over its atlas;
                // do not scale or flip.
                uv = region;
                texture = source;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// True only when at least one slot is connected and every connected slot has a coop life
        /// entry marked downed; a connected slot with no entry counts as alive. Always false before
        /// local vitals are ready or during an active past duel.
        /// </summary>
        bool RosterAllDead()
        {
            if (!LocalVitalsReady() || CoopPastDuelActive()) return false;
            bool sawPlayer = false;
            for (int s = 0; s <= 3; s++)
            {
                if (!CoopSlotConnected(s)) continue;
                sawPlayer = true;
                CoopLife life;
                if (!coopLives.TryGetValue(s, out life) || !life.downed) return false;
            }
            return sawPlayer;
        }

        /// <summary>
        /// Starts the host's wait before freezing; ignored on clients and when a settlement is
        /// already pending or final. Any open personal pause is ended first. Ready reports and
        /// rescue channels are cleared, a new settlement id is made, and the current run branch and
        /// roster revision are recorded. settlementDrainStarted also serves as a run start for
        /// RunDurationSeconds. Integrity returns to 0, marking the settlement as not yet frozen.
        /// </summary>
        void BeginSettlement(byte reason)
        {
            if (IsClient || settlementPending || settlementFinalized) return;
            if (personalPauseActive)
            {
                EndPersonalBook();
                HandoffPersonalPause();
            }
            settlementPending = true;
            // The panel stays hidden when the native death page owns the settlement.
            settlementVisible = !nativeDeathPageOwnsSettlement;
            panelOpen = false;
            settlementReason = reason;
            closingStableSince = -1f;
            finalReadyVitals.Clear();
            rescueChannels.Clear();
            settlementId = Guid.NewGuid();
            settlementBranch = runBranchId;
            settlementMembershipRevision = rosterRevision;
            settlementDrainStarted = Time.unscaledTime;
            settlementIntegrity = 0;
            settlementIncompleteBacklog = 0;
            LogBoth("Settlement begin: id=" + settlementId.ToString("N")
                + " branch=" + settlementBranch.ToString("N")
                + " membership=" + settlementMembershipRevision + " reason=" + reason);
            BroadcastCoopLife();
            LogBoth("Run ending: waiting for acknowledged hits and final native vitals.");
        }

        /// <summary>
        /// Counts hits not yet settled: the host's deferred hits plus the queued entries in the hit
        /// history of every peer holding a slot above 0.
        /// </summary>
        long SettlementPendingBacklog()
        {
            long backlog = deferredHostHitCount;
            foreach (KeyValuePair<Peer, HitHistory> item in hitHistories)
                if (item.Key != null && item.Key.assignedSlot > 0)
                    backlog += item.Value.queued.Count;
            return backlog;
        }

        /// <summary>
        /// Grades completeness as a bitmask and, as a side effect, records per-slot masks in
        /// settlementMissingSlots and settlementUnconfirmedSlots. For example, 3 queued hits and a
        /// reserved but disconnected slot 2 give backlog 3, integrity 2 | 4 = 6 and missing mask 4.
        /// With no problem the result is 1, so 0 stays free to mean not frozen.
        /// </summary>
        byte SettlementIntegrityNow(out long backlog)
        {
            backlog = SettlementPendingBacklog();
            byte integrity = 0;
            if (backlog > 0) integrity |= 2;
            settlementMissingSlots = 0;
            settlementUnconfirmedSlots = 0;
            for (int slot = 1; slot <= 3; slot++)
            {
                if (!ParticipantSlotReserved(slot) || CoopSlotConnected(slot))
                    continue;
                integrity |= 4;
                settlementMissingSlots |= (byte)(1 << slot);
            }
            // Same per-peer test as FinalReportsReady, but every failing peer is marked instead of
            // stopping at the first.
            foreach (Peer peer in peers.Values)
            {
                if (peer.assignedSlot <= 0
                    || peer.lastRx >= 8f || peer.recoveryRequired)
                    continue;
                uint ready;
                PlayerVitals vitals;
                // The difference is cast to int so the test survives wraparound: ready 4294967295
                // and sequence 2 differ by 3, so those vitals count as current even though 2 is
                // numerically smaller.
                if (!finalReadyVitals.TryGetValue(peer.assignedSlot, out ready)
                    || !playerVitals.TryGetValue(peer.assignedSlot, out vitals)
                    || (int)(vitals.sequence - ready) < 0)
                {
                    integrity |= 8;
                    settlementUnconfirmedSlots |=
                        (byte)(1 << peer.assignedSlot);
                }
            }
            // Slot 0's vitals are the host's own, tracked in bit 0 of the unconfirmed mask.
            if (!playerVitals.ContainsKey(0))
            {
                integrity |= 8;
                settlementUnconfirmedSlots |= 1;
            }
            return integrity == 0 ? (byte)1 : integrity;
        }

        /// <summary>
        /// True when every live peer with a slot above 0 has sent a final-ready sequence, its
        /// latest vitals are not behind that sequence, and the host's slot-0 vitals exist. Peers
        /// whose lastRx is 8 or more, or that need recovery, are skipped, so with no live peers
        /// only the host's vitals matter.
        /// </summary>
        bool FinalReportsReady()
        {
            foreach (Peer peer in peers.Values)
            {
                if (peer.assignedSlot <= 0
                    || peer.lastRx >= 8f || peer.recoveryRequired)
                    continue;
                uint ready;
                PlayerVitals vitals;
                if (!finalReadyVitals.TryGetValue(peer.assignedSlot, out ready)
                    || !playerVitals.TryGetValue(peer.assignedSlot, out vitals)
                    || (int)(vitals.sequence - ready) < 0)
                    return false;
            }
            return playerVitals.ContainsKey(0);
        }

        /// <summary>
        /// Records a peer's final-ready announcement; the uint at byte 8 is the vitals sequence the
        /// peer calls final. Ignored outside a pending settlement, for sequence 0, for unknown
        /// sources, and for peers without a slot above 0. Only a sequence newer than the stored
        /// one, by the same wraparound-safe comparison, replaces it, so duplicate or reordered
        /// packets change nothing. A change restarts the stability wait.
        /// </summary>
        void HandleFinalStatsReady(byte[] packet, PeerHandle source)
        {
            if (!settlementPending || settlementFinalized) return;
            uint player = BitConverter.ToUInt32(packet, 8);
            Peer peer;
            if (player == 0 || !peers.TryGetValue(source, out peer)
                || peer.assignedSlot <= 0) return;
            uint existing;
            if (finalReadyVitals.TryGetValue(peer.assignedSlot, out existing)
                && (int)(player - existing) <= 0) return;
            finalReadyVitals[peer.assignedSlot] = player;
            closingStableSince = -1f;
        }

        /// <summary>
        /// Snapshots the run once and broadcasts it. RefreshCardData runs before stats are read,
        /// and the duration is taken while settlementFinalized is still false, so it is computed
        /// live. Each slot's stats are written to a 268-byte record and read back, so the frozen
        /// stats hold what the record format carries; card item text is then copied over from the
        /// live stats. The packet is built only after the flags flip, and its checksum is kept in
        /// settlementChecksum.
        /// </summary>
        void FreezeSettlement()
        {
            if (settlementFinalized) return;
            RefreshCardData();
            settlementDurationSeconds = RunDurationSeconds();
            settlementFreezeTick = sessionTick;
            settlementCommitCut = appliedHitOrdinal;
            settlementIntegrity = SettlementIntegrityNow(out settlementIncompleteBacklog);
            // These counters keep how often freezing happened with unsettled hits or unconfirmed
            // vitals.
            if ((settlementIntegrity & 2) != 0) settlementIncompleteFreezes++;
            if ((settlementIntegrity & 8) != 0) settlementUnconfirmedFreezes++;
            // An id or branch that is still empty, because none was set yet, is filled in here.
            if (settlementId == Guid.Empty) settlementId = Guid.NewGuid();
            if (settlementBranch == Guid.Empty) settlementBranch = runBranchId;
            long queued = deferredHostHitCount;
            settlementStats.Clear();
            settlementIdentities.Clear();
            settlementConnectedMask = 0;
            for (int slot = 0; slot <= 3; slot++)
            {
                byte[] registeredStats = new byte[268];
                WriteRunStatsRecord(registeredStats, 0, slot, GetRunStats(slot), false, null, null);
                PlayerRunStats frozen = ReadRunStatsRecord(registeredStats, 0, false);
                if (frozen != null)
                    ApplyCardItemsText(frozen, GetRunStats(slot).cardItemsText);
                if (frozen != null) frozen.slot = slot;
                settlementStats[slot] = frozen;
                settlementIdentities[slot] = ParticipantForSlot(slot);
                if (CoopSlotConnected(slot)) settlementConnectedMask |= (byte)(1 << slot);
            }
            FreezeRoomLedger();
            settlementBossesKilled = bossesKilled;
            LogRunStatsShares();
            // The revision is one past statsRevision; a result of 0, as from wrapping, becomes 1,
            // so a frozen settlement never carries revision 0.
            settlementRevision = statsRevision + 1;
            if (settlementRevision == 0) settlementRevision = 1;
            settlementPending = false;
            settlementFinalized = true;
            settlementVisible = !nativeDeathPageOwnsSettlement;
            RecordLocalSettlementDeath();
            finalSettlementPacket = BuildSettlementPacket();
            settlementChecksum = SettlementChecksum(finalSettlementPacket);
            EndHostCheckpoint();
            SendSettlementWithEquipment(BroadcastRunPacket);
            BroadcastCoopLife();
            LogBoth("Final settlement frozen id=" + settlementId.ToString("N")
                + " revision=" + settlementRevision + " players=" + settlementStats.Count
                + " freezeTick=" + settlementFreezeTick + " commitCut=" + settlementCommitCut
                + " membership=" + settlementMembershipRevision
                + " integrity=" + settlementIntegrity
                + " missingSlots=" + settlementMissingSlots
                + " unconfirmedSlots=" + settlementUnconfirmedSlots
                + " backlog=" + settlementIncompleteBacklog
                + " queued=" + queued);
        }

        /// <summary>
        /// Lays out 1160 bytes: the 88-byte header, then one 268-byte record per slot 0 to 3. The
        /// header holds magic at 0, type byte 0x54 at 4, reason at 7, revision at 8, connected mask
        /// at 12, integrity at 14, checksum at 16, freeze tick at 20, the 8-byte commit cut at 24,
        /// membership revision at 32, settlement id at 36, branch at 52, and the unconfirmed mask
        /// at 72. Backlog, missing mask, bosses killed and duration go at their named offsets.
        /// </summary>
        byte[] BuildSettlementPacket()
        {
            byte[] packet = new byte[88 + 268 * 4];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 0x54;
            packet[6] = 4;
            packet[7] = settlementReason;
            Array.Copy(BitConverter.GetBytes(settlementRevision), 0, packet, 8, 4);
            packet[12] = settlementConnectedMask;
            packet[13] = 255;
            packet[14] = settlementIntegrity;
            Array.Copy(BitConverter.GetBytes(settlementFreezeTick), 0, packet, 20, 4);
            Array.Copy(BitConverter.GetBytes(settlementCommitCut), 0, packet, 24, 8);
            Array.Copy(BitConverter.GetBytes(settlementMembershipRevision), 0, packet, 32, 4);
            Array.Copy(settlementId.ToByteArray(), 0, packet, 36, 16);
            Array.Copy(settlementBranch.ToByteArray(), 0, packet, 52, 16);
            // The long backlog is clamped into a uint: zero or negative gives 0, and anything
            // above uint.MaxValue gives uint.MaxValue.
            uint backlog = settlementIncompleteBacklog <= 0 ? 0
                : settlementIncompleteBacklog > uint.MaxValue ? uint.MaxValue
                : (uint)settlementIncompleteBacklog;
            Array.Copy(BitConverter.GetBytes(backlog), 0, packet, SettlementBacklogOffset, 4);
            packet[SettlementMissingOffset] = settlementMissingSlots;
            packet[72] = settlementUnconfirmedSlots;
            Array.Copy(BitConverter.GetBytes(settlementBossesKilled), 0, packet, SettlementBossesOffset, 8);
            Array.Copy(BitConverter.GetBytes(settlementDurationSeconds), 0, packet, SettlementDurationOffset, 4);
            for (int slot = 0; slot <= 3; slot++)
            {
                int offset = SettlementHeaderSize + slot * 268;
                PlayerRunStats stats = settlementStats[slot];
                // A record lacking a participant id takes the one frozen for its slot; the id is
                // also written at record offset 36 after WriteRunStatsRecord, so a null record
                // still carries the slot's identity.
                if (stats != null && stats.participantId == Guid.Empty)
                    stats.participantId = settlementIdentities[slot];
                WriteRunStatsRecord(packet, offset, slot, stats, true, null, null);
                Guid recordId = stats != null ? stats.participantId : settlementIdentities[slot];
                Array.Copy(recordId.ToByteArray(), 0, packet, offset + 36, 16);
            }
            // The checksum is computed last, and SettlementChecksum skips bytes 16 to 19, so a
            // receiver recomputing over the finished packet gets the same value.
            Array.Copy(BitConverter.GetBytes(SettlementChecksum(packet)), 0, packet, 16, 4);
            return packet;
        }

        /// <summary>
        /// Hashes the first 1160 bytes, or fewer for a shorter array, starting from 2166136261 and,
        /// for each byte, XORing it into the state and multiplying by 16777619. Bytes 16 to 19 are
        /// skipped because they hold the checksum itself, and bytes past 1160 do not affect the
        /// result.
        /// </summary>
        static uint SettlementChecksum(byte[] packet)
        {
            uint h = 2166136261;
            const int total = 88 + 268 * 4;
            for (int i = 0; i < total && i < packet.Length; i++)
            {
                if (i >= 16 && i < 20) continue;
                h ^= packet[i]; h *= 16777619;
            }
            return h;
        }

    }
}
