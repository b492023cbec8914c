/*
 * Builds the per-player item and resource data shown on the settlement cards, and the icons for
 * those items. On the host, RefreshCardData fills the local slot from the player's current
 * inventory, trying a local read, then the game's player list, then the host checkpoint record. It
 * packs the results into comma-separated item ids and a pipe-separated resource string on
 * PlayerRunStats; BuildCardStats and SettlementResourcesText later unpack them into a
 * SettlementViewRow. Sort, tab and selected-slot fields hold the settlement view's navigation
 * state. Icons come from rendering a tk2d sprite offscreen to a RenderTexture, with a plain
 * atlas-region fallback when that render fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        int settlementTab; // 0 overview, 1 progress path, 2 combat, 3 resources/items
        int settlementSort; // 0 slot order, otherwise the selected column in descending order
        bool settlementSortDescending;
        /// <summary>
        /// Counts how many times RefreshCardData found a slot's items or resources changed.
        /// </summary>
        long statsCardRefreshUpdates;
        int settlementSelectedSlot;
        /// <summary>
        /// Reset and refilled on each RefreshCardData call with entries like "0:3/local
        /// 1:0/report/cache" (slot, item count, source).
        /// </summary>
        readonly StringBuilder cardRefreshDiag = new StringBuilder();

        // Rebuilds the local slot's card item list and resources from its current
        // inventory; other slots keep the values they reported. The source priority is:
        // the local player, the live native inventory from the game's own structures,
        // then the accumulated checkpoint recovery record.
        void RefreshCardData()
        {
            // Cleared before the early return, so a client or a host before session start is left
            // with an empty diagnostic string.
            cardRefreshDiag.Length = 0;
            // Only a hosting, non-client, started session rebuilds card data; clients keep
            // whatever they hold.
            if (!hosting || IsClient || !sessionStarted) return;
            for (int slot = 0; slot <= 3; slot++)
            {
                PlayerRunStats existing;
                // Slots with no stats record or an empty participant id are skipped, so unused
                // slots produce no diagnostic entry.
                if (!runStats.TryGetValue(slot, out existing) || existing == null || existing.participantId == Guid.Empty) continue;
                // Clients have already returned, so this evaluates to slot 0 being the local slot.
                bool localSlot = slot == (IsClient ? mySlot : 0);
                // Only the local slot is read fresh; every other slot keeps the item text and
                // resources it already has.
                string items = localSlot ? CardItemsText(CheckpointCardItems(slot)) : existing.cardItemsText ?? "";
                string resources = localSlot ? CheckpointCardResources(slot) : existing.cardResources;
                if (cardRefreshDiag.Length > 0) cardRefreshDiag.Append(' ');
                cardRefreshDiag.Append(slot).Append(':')
                    .Append(items.Length == 0 ? "0" : items.Split(',').Length.ToString(CultureInfo.InvariantCulture))
                    .Append('/').Append(localSlot ? CardItemsSourceOf(slot) : "report/cache");
                // For non-local slots the values are their own, so a change is seen only when a
                // null field becomes "" through the null-coalescing.
                bool changed = existing.cardItemsText != (items ?? "") || existing.cardResources != (resources ?? "");
                if (changed)
                {
                    existing.cardResources = resources ?? "";
                    ApplyCardItemsText(existing, items ?? "");
                    // Both revision and the refresh counter rise once per changed slot, not once
                    // per changed field.
                    existing.revision++;
                    statsCardRefreshUpdates++;
                }
            }
        }
        /// <summary>
        /// Stores the text and rebuilds the parsed id list; unparseable, zero, negative and
        /// repeated ids are dropped, so "12,0,12,abc,7" becomes [12, 7].
        /// </summary>
        static void ApplyCardItemsText(PlayerRunStats stats, string items)
        {
            if (stats == null) return;
            if (items == null) items = "";
            // equipmentRevision moves only when the text really differs, so reapplying the same
            // list leaves it unchanged.
            if (stats.cardItemsText != items) stats.equipmentRevision++;
            stats.cardItemsText = items;
            stats.cardItems.Clear();
            if (items.Length == 0) return;
            foreach (string raw in items.Split(','))
            {
                int id;
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id)
                    && id > 0 && !stats.cardItems.Contains(id))
                    stats.cardItems.Add(id);
            }
        }
        /// <summary>
        /// Labels which source CheckpointCardItems would use for this slot, for the diagnostic
        /// string; it repeats the same order of reads.
        /// </summary>
        string CardItemsSourceOf(int slot)
        {
            try
            {
                List<int> local = LocalPlayerItems(slot);
                if (local != null && local.Count > 0) return "local";
                List<int> native = NativePlayerItems(slot);
                if (native != null && native.Count > 0) return "native";
                HostCheckpointBarrier h = hostCheckpointBarrier;
                CheckpointPlayer inv;
                if (h != null && h.players.TryGetValue(slot, out inv) && inv != null && inv.inventory != null) return "checkpoint";
                // Reached with no non-empty list and no checkpoint inventory: "no-player" when the
                // game read found no player, "empty-bag" when that player had nothing.
                return native == null ? "no-player" : "empty-bag";
            }
            catch (Exception) { return "error"; }
        }
        /// <summary>
        /// Joins positive ids with commas in list order; [5, -1, 9] gives "5,9", and null or empty
        /// gives "".
        /// </summary>
        static string CardItemsText(List<int> items)
        {
            if (items == null || items.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < items.Count; i++)
                if (items[i] > 0) { if (sb.Length > 0) sb.Append(','); sb.Append(items[i].ToString(CultureInfo.InvariantCulture)); }
            return sb.ToString();
        }
        /// <summary>
        /// The first non-empty list wins; when none has items and no checkpoint inventory exists,
        /// the result is the game read's null or empty list.
        /// </summary>
        List<int> CheckpointCardItems(int slot)
        {
            // Local scan first, then the native game structures, then the checkpoint
            // recovery record. An empty list is also a real answer.
            List<int> native = LocalPlayerItems(slot);
            if (native != null && native.Count > 0) return native;
            native = NativePlayerItems(slot);
            if (native != null && native.Count > 0) return native;
            HostCheckpointBarrier host = hostCheckpointBarrier;
            CheckpointPlayer inventory;
            // Existence of a checkpoint inventory is enough here, even if it converts to an empty
            // list.
            if (host != null && host.players.TryGetValue(slot, out inventory) && inventory != null && inventory.inventory != null) return RecoveryInventoryItems(inventory.inventory);
            return native;
        }
        List<int> NativePlayerItems(int slot)
        {
            // Reads a running player's inventory straight off the game. Returns null when
            // no matching player is found; an empty list is a real answer.
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return null;
                PlayerController target = null;
                PlayerController[] players = gm.AllPlayers;
                if (players == null) return null;
                // Clients never reach this through RefreshCardData, so on the host the local slot
                // is 0.
                int localSlot = IsClient ? mySlot : 0;
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerController player = players[i];
                    if (player == null) continue;
                    // The local slot is always the primary player, so its match needs no identity
                    // check.
                    if (slot == localSlot && player.IsPrimaryPlayer) { target = player; break; }
                    // Other slots are matched by comparing the player's character identity byte
                    // with the identity that slot's remote peer reported.
                    byte playerIdentity = (byte)player.characterIdentity;
                    // Only the iteration with j equal to slot can match, so the loop acts as one
                    // lookup of that slot's peer; the primary player is never taken for a remote
                    // slot.
                    for (int j = 0; j <= 3; j++)
                    {
                        Peer identified;
                        if (j == slot && remotePlayers.TryGetValue(j, out identified) && identified != null
                            && identified.hasIdentity && identified.charIdentity == playerIdentity && !player.IsPrimaryPlayer)
                            target = player;
                    }
                    // Stops at the first match in AllPlayers order, so if two players share a
                    // character identity the earlier one is used.
                    if (target != null) break;
                }
                if (target == null || target.inventory == null) return null;
                List<int> items = new List<int>();
                // Ids are collected guns first, then active items, then passive items, with each
                // id kept once.
                for (int i = 0; i < target.inventory.AllGuns.Count; i++)
                {
                    Gun gun = target.inventory.AllGuns[i];
                    if (gun == null || gun.PickupObjectId <= 0 || items.Contains(gun.PickupObjectId)) continue;
                    items.Add(gun.PickupObjectId);
                }
                for (int i = 0; i < target.activeItems.Count; i++)
                    if (target.activeItems[i] != null && target.activeItems[i].PickupObjectId > 0 && !items.Contains(target.activeItems[i].PickupObjectId)) items.Add(target.activeItems[i].PickupObjectId);
                for (int i = 0; i < target.passiveItems.Count; i++)
                    if (target.passiveItems[i] != null && target.passiveItems[i].PickupObjectId > 0 && !items.Contains(target.passiveItems[i].PickupObjectId)) items.Add(target.passiveItems[i].PickupObjectId);
                return items;
            }
            catch (Exception)
            {
                // Any exception during the read is treated as no player found.
                return null;
            }
        }
        /// <summary>
        /// Collects ids in the order guns, passives, actives; AddRecoveryItem drops null entries,
        /// non-positive ids and repeats.
        /// </summary>
        static List<int> RecoveryInventoryItems(RecoveryInventory inventory)
        {
            // Checkpoint-only filler, used after the local and native reads. Distinct item ids.
            List<int> items = new List<int>();
            for (int i = 0; i < inventory.guns.Count; i++) AddRecoveryItem(items, inventory.guns[i]);
            for (int i = 0; i < inventory.passives.Count; i++) AddRecoveryItem(items, inventory.passives[i]);
            for (int i = 0; i < inventory.actives.Count; i++) AddRecoveryItem(items, inventory.actives[i]);
            return items;
        }
        static void AddRecoveryItem(List<int> items, RecoveryEquipment equipment)
        {
            if (equipment == null || equipment.state == null || equipment.state.pickupId <= 0) return;
            if (!items.Contains(equipment.state.pickupId)) items.Add(equipment.state.pickupId);
        }
        List<int> LocalPlayerItems(int slot)
        {
            // Returns null for every slot except 0 and this peer's own slot, letting the caller
            // fall through to the game's player list.
            if (slot != 0 && slot != (IsClient ? mySlot : 0)) return null;
            GameManager gm = GameManager.Instance;
            // Always reads the primary player, whichever of the two allowed slots was asked.
            PlayerController player = gm == null ? null : gm.PrimaryPlayer;
            if (player == null || player.inventory == null) return null;
            List<int> items = new List<int>();
            for (int i = 0; i < player.inventory.AllGuns.Count; i++)
            {
                Gun gun = player.inventory.AllGuns[i];
                if (gun == null || gun.PickupObjectId <= 0 || items.Contains(gun.PickupObjectId)) continue;
                items.Add(gun.PickupObjectId);
            }
            // Unlike the game-list read, passives come before actives here, so the same inventory
            // can list in a different order.
            for (int i = 0; i < player.passiveItems.Count; i++)
                if (player.passiveItems[i] != null && player.passiveItems[i].PickupObjectId > 0 && !items.Contains(player.passiveItems[i].PickupObjectId)) items.Add(player.passiveItems[i].PickupObjectId);
            for (int i = 0; i < player.activeItems.Count; i++)
                if (player.activeItems[i] != null && player.activeItems[i].PickupObjectId > 0 && !items.Contains(player.activeItems[i].PickupObjectId)) items.Add(player.activeItems[i].PickupObjectId);
            return items;
        }
        /// <summary>
        /// Produces "health|armor|keys|currency|blanks" with "?" for unknown fields; e.g. no
        /// checkpoint but reported vitals of health 3.5 and armor 2 gives "3.5|2|?|?|?".
        /// </summary>
        string CheckpointCardResources(int slot)
        {
            PlayerVitals vitals = null;
            RecoveryInventory inventory = null;
            HostCheckpointBarrier host = hostCheckpointBarrier;
            CheckpointPlayer cp;
            if (host != null && host.players.TryGetValue(slot, out cp) && cp != null)
            {
                vitals = cp.vitals;
                inventory = cp.inventory;
            }
            PlayerVitals reported;
            // Reported vitals are used only when the checkpoint entry has none.
            if (vitals == null && playerVitals.TryGetValue(slot, out reported)) vitals = reported;
            return (vitals == null ? "?" : vitals.health.ToString("0.#", CultureInfo.InvariantCulture)) + "|" +
                (inventory == null && vitals == null ? "?" : inventory != null ? inventory.armor.ToString("0.#", CultureInfo.InvariantCulture) : (vitals == null ? "?" : vitals.armor.ToString("0.#", CultureInfo.InvariantCulture))) + "|" +
                (inventory == null ? "?" : inventory.keys.ToString(CultureInfo.InvariantCulture)) + "|" +
                (inventory == null ? "?" : inventory.currency.ToString(CultureInfo.InvariantCulture)) + "|" +
                (inventory == null ? "?" : inventory.blanks.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Counts ledger entries with at least one boss, not the number of bosses.
        /// </summary>
        static int CountBossRooms(Dictionary<string, RoomLedgerEntry> table)
        {
            int result = 0;
            foreach (KeyValuePair<string, RoomLedgerEntry> pair in table)
                if (pair.Value != null && pair.Value.bosses > 0) result++;
            return result;
        }
        void BuildCardStats(SettlementViewRow row, PlayerRunStats stats, int slot)
        {
            // The stat lists are cleared, but row.items is only appended to further down.
            row.statLabels.Clear(); row.statValues.Clear(); row.statNumbers.Clear();
            if (stats == null) { row.badge = "-"; return; }
            // Badge text is built from the menu-text pair and the stats kill count, formatted with
            // the invariant culture.
            row.badge = MenuText("Kills ", "击杀 ") + stats.kills.ToString(CultureInfo.InvariantCulture);
            double bossDamage = 0; int bossRooms = 0;
            for (int i = 0; i < stats.rooms.Count; i++)
            {
                RoomLedgerShare row2 = stats.rooms[i];
                if (row2 == null) continue;
                // Boss damage and boss counts are summed over every room share of this player.
                bossDamage += row2.bossDamage; bossRooms += row2.bosses;
            }
            row.bossDamage = bossDamage > 0 ? SettlementNumber(bossDamage) : "-";
            // Shown as boss kills, this is the summed boss count of the rooms the player took part
            // in.
            row.bossKills = bossRooms.ToString(CultureInfo.InvariantCulture);
            // The six stats fill three parallel lists at the same index: label, display text
            // already held on the row, and the raw number from stats.
            row.statLabels.Add(MenuText("Damage Dealt", "造成伤害")); row.statValues.Add(row.damage); row.statNumbers.Add(stats.damageDealt);
            row.statLabels.Add(MenuText("Damage Taken", "承受伤害")); row.statValues.Add(row.taken); row.statNumbers.Add(stats.damageTaken);
            // NaN marks absent boss damage numerically, matching the "-" display text.
            row.statLabels.Add(MenuText("Boss Damage", "对首领伤害")); row.statValues.Add(row.bossDamage); row.statNumbers.Add(bossDamage > 0 ? bossDamage : Double.NaN);
            row.statLabels.Add(MenuText("Kills", "击杀魔物")); row.statValues.Add(row.kills); row.statNumbers.Add(stats.kills);
            row.statLabels.Add(MenuText("Downs", "倒地次数")); row.statValues.Add(row.deaths); row.statNumbers.Add(stats.deaths);
            row.statLabels.Add(MenuText("Revives", "救援次数")); row.statValues.Add(row.revives); row.statNumbers.Add(stats.revives);
            for (int i = 0; i < stats.cardItems.Count; i++) row.items.Add(stats.cardItems[i]);
            row.hasResources = SettlementResourcesText(stats, row);
        }

        /// <summary>
        /// Splits the pipe-separated resources from CheckpointCardResources into the row's five
        /// lines, with "?" becoming "".
        /// </summary>
        bool SettlementResourcesText(PlayerRunStats stats, SettlementViewRow row)
        {
            if (stats == null) return false;
            string cardResources = stats.cardResources;
            if (String.IsNullOrEmpty(cardResources)) return false;
            string[] split = cardResources.Split('|');
            // Fewer than five parts leaves the row's resource lines untouched and reports no
            // resources.
            if (split.Length < 5) return false;
            row.healthLine = split[0] == "?" ? "" : split[0];
            row.armorLine = split[1] == "?" ? "" : split[1];
            row.keysLine = split[2] == "?" ? "" : split[2];
            row.currencyLine = split[3] == "?" ? "" : split[3];
            row.blanksLine = split[4] == "?" ? "" : split[4];
            // True when at least one of the five values is known.
            return row.healthLine.Length > 0 || row.armorLine.Length > 0 || row.keysLine.Length > 0 || row.currencyLine.Length > 0 || row.blanksLine.Length > 0;
        }

        /// <summary>
        /// Compares in ascending order of the chosen column, breaking ties by slot; the descending
        /// flag is kept apart in settlementSortDescending.
        /// </summary>
        int SettlementRowCompare(SettlementViewRow a, SettlementViewRow b)
        {
            int c = a.slot.CompareTo(b.slot);
            int d;
            switch (settlementSort)
            {
                case 1: d = a.damageValue.CompareTo(b.damageValue); return d == 0 ? c : d;
                // Kills, taken, downs and revives are compared by parsing their display text, so
                // "-" or other non-numbers sort as -1, below any real count.
                case 2: double ak = NumericOr(a.kills), bk = NumericOr(b.kills); d = ak.CompareTo(bk); return d == 0 ? c : d;
                case 3: double ah = NumericOr(a.taken), bh = NumericOr(b.taken); d = ah.CompareTo(bh); return d == 0 ? c : d;
                case 4: double ad = NumericOr(a.deaths), bd = NumericOr(b.deaths); d = ad.CompareTo(bd); return d == 0 ? c : d;
                case 5: double ar = NumericOr(a.revives), br = NumericOr(b.revives); d = ar.CompareTo(br); return d == 0 ? c : d;
            }
            return c;
        }
        /// <summary>
        /// Any text that doesn't parse as an invariant-culture number, including null, becomes -1.
        /// </summary>
        static double NumericOr(string text)
        {
            double number;
            return Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : -1;
        }

        void SettlementCycleSort()
        {
            // Steps through slot order and columns 1 to 5, wrapping from 5 back to slot order.
            settlementSort = (settlementSort + 1) % 6;
            // Every column sort is descending; only slot order is ascending.
            settlementSortDescending = settlementSort != 0;
        }
        void SettlementRestoreSlotOrder()
        {
            settlementSort = 0; settlementSortDescending = false;
        }

        void SettlementCycleTab()
        {
            settlementTab = (settlementTab + 1) % 4;
        }

        /// <summary>
        /// Moves the selection by delta rows with wrap-around; with 3 rows, the selected slot at
        /// index 0 and delta -1, (0 - 1 + 3) % 3 selects index 2.
        /// </summary>
        void SettlementSelectSlot(int delta)
        {
            SettlementEnsureView();
            if (settlementView == null || settlementView.rows.Count == 0) return;
            int at = 0;
            // If the selected slot is not among the rows, the search leaves index 0 as the start.
            for (int i = 0; i < settlementView.rows.Count; i++) if (settlementView.rows[i].slot == settlementSelectedSlot) at = i;
            // Adding the row count keeps the result non-negative for any delta down to minus that
            // count.
            at = (at + delta + settlementView.rows.Count) % settlementView.rows.Count;
            settlementSelectedSlot = settlementView.rows[at].slot;
        }

        /// <summary>
        /// Below 100000 one decimal at most is shown, e.g. 1234.56 as "1234.6"; larger values use
        /// scientific form, e.g. 123456 as "1.23e+5".
        /// </summary>
        static string SettlementNumber(double value)
        {
            if (value < 100000d) return value.ToString("0.#", CultureInfo.InvariantCulture);
            return value.ToString("0.##e+0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// texture is what gets drawn and uv the region of it; renderedTexture is set only for a
        /// RenderTexture this code created and must destroy, while atlas textures are left unset.
        /// </summary>
        sealed class SettlementIcon
        {
            public Texture texture;
            public Texture renderedTexture;
            public Rect uv;
            public float aspect;
            public bool rotateClockwise;
        }

        /// <summary>
        /// Both icon caches and the missing set are emptied only together, by
        /// ClearSettlementIconCache.
        /// </summary>
        readonly Dictionary<int, SettlementIcon> settlementIcons = new Dictionary<int, SettlementIcon>();
        readonly Dictionary<int, SettlementIcon> settlementRuntimeWeaponIcons = new Dictionary<int, SettlementIcon>();
        readonly HashSet<int> settlementIconMissing = new HashSet<int>();
        GameObject settlementIconStage;
        Camera settlementIconCamera;
        Material settlementIconDisplayMaterial;
        /// <summary>
        /// Diagnostic counters for offscreen renders, failed renders or setups, and material
        /// replacements.
        /// </summary>
        long settlementIconNativeRenders;
        long settlementIconNativeRenderFailures;
        long settlementIconMaterialNormalizations;

        /// <summary>
        /// Frees only the icon's own rendered texture and clears the reference, so a second call on
        /// the same icon does nothing.
        /// </summary>
        static void DestroySettlementTexture(SettlementIcon icon)
        {
            if (icon == null || icon.renderedTexture == null) return;
            UnityEngine.Object.Destroy(icon.renderedTexture);
            icon.renderedTexture = null;
        }

        /// <summary>
        /// Releases every owned icon texture, empties the caches, and destroys the offscreen
        /// camera, sprite stage and display material so the next render rebuilds them.
        /// </summary>
        void ClearSettlementIconCache()
        {
            ClearDropInfoIcon();
            foreach (SettlementIcon icon in settlementIcons.Values) DestroySettlementTexture(icon);
            // Icons also held in settlementIcons were released by the first loop and are skipped
            // here.
            foreach (SettlementIcon icon in settlementRuntimeWeaponIcons.Values)
                if (!settlementIcons.ContainsValue(icon)) DestroySettlementTexture(icon);
            settlementIcons.Clear();
            settlementRuntimeWeaponIcons.Clear();
            settlementIconMissing.Clear();
            if (settlementIconStage != null) UnityEngine.Object.Destroy(settlementIconStage);
            if (settlementIconCamera != null) UnityEngine.Object.Destroy(settlementIconCamera.gameObject);
            if (settlementIconDisplayMaterial != null) UnityEngine.Object.Destroy(settlementIconDisplayMaterial);
            settlementIconStage = null;
            settlementIconCamera = null;
            settlementIconDisplayMaterial = null;
        }

        /// <summary>
        /// Uses the gun's sprite collection with its DefaultSpriteID, after checking the id lies
        /// inside that collection; any exception gives null.
        /// </summary>
        SettlementIcon ResolveRuntimeGunIcon(Gun gun)
        {
            if (gun == null) return null;
            try
            {
                tk2dBaseSprite sprite = gun.GetSprite();
                if (sprite == null || sprite.Collection == null) return null;
                int spriteId = gun.DefaultSpriteID;
                if (spriteId < 0 || spriteId >= sprite.Collection.spriteDefinitions.Length) return null;
                return ResolveCollectionIcon(sprite.Collection, spriteId);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Creates the offscreen camera and sprite stage on first use and keeps them; returns
        /// false, after counting and logging, if creation throws.
        /// </summary>
        bool EnsureSettlementIconRenderer()
        {
            try
            {
                if (settlementIconCamera == null)
                {
                    GameObject cameraObject = new GameObject("EtgmSettlementIconCamera");
                    // HideAndDontSave keeps these helper objects out of the hierarchy and out of
                    // saved scenes.
                    cameraObject.hideFlags = HideFlags.HideAndDontSave;
                    settlementIconCamera = cameraObject.AddComponent<Camera>();
                    // Disabled so it never draws on its own; RenderNativeSettlementIcon calls
                    // Render on it once per icon.
                    settlementIconCamera.enabled = false;
                    settlementIconCamera.orthographic = true;
                    settlementIconCamera.clearFlags = CameraClearFlags.Color;
                    // Clearing to fully transparent black leaves only the sprite's pixels opaque
                    // in the icon.
                    settlementIconCamera.backgroundColor = new Color(0, 0, 0, 0);
                    settlementIconCamera.cullingMask = JammedNoInstanceKey;
                    settlementIconCamera.useOcclusionCulling = false;
                    settlementIconCamera.allowHDR = false;
                    settlementIconCamera.allowMSAA = false;
                    // Sits at z = -10 looking down +z at the stage on the z = 0 plane.
                    cameraObject.transform.position = new Vector3(0, 0, -10);
                    cameraObject.transform.rotation = Quaternion.identity;
                }
                if (settlementIconStage == null)
                {
                    settlementIconStage = new GameObject("EtgmSettlementIconSprite");
                    settlementIconStage.hideFlags = HideFlags.HideAndDontSave;
                    // The stage lives on layer 31 for the icon camera's culling mask.
                    settlementIconStage.layer = 31;
                }
                return true;
            }
            catch (Exception e)
            {
                settlementIconNativeRenderFailures++;
                LogBoth("Settlement native icon renderer setup failed: " + e.GetType().Name + " " + e.Message);
                return false;
            }
        }

        void NormalizeSettlementIconMaterial(MeshRenderer renderer)
        {
            if (renderer == null) return;
            try
            {
                Material material = renderer.sharedMaterial;
                if (material == null) return;
                // Vanilla inventory/gungeoneer sprites can have a material whose Color/
                // Saturation/emission state renders a different object. Replace the
                // instance with a neutral sprite material copying only the atlas texture.
                Shader shader = Shader.Find("Sprites/Default");
                // With Sprites/Default available, a fresh material replaces the renderer's; the
                // previous display material is destroyed first so only one is kept.
                if (shader != null)
                {
                    Material corrected = new Material(shader);
                    corrected.name = "EtgmSettlementIconDisplay";
                    corrected.mainTexture = material.mainTexture;
                    corrected.color = Color.white;
                    if (settlementIconDisplayMaterial != null) UnityEngine.Object.Destroy(settlementIconDisplayMaterial);
                    renderer.material = corrected;
                    settlementIconDisplayMaterial = corrected;
                    settlementIconMaterialNormalizations++;
                    return;
                }

                // Fallback when the shader isn't found: renderer.material gives this renderer its
                // own material instance, whose tint, saturation and emission properties are then
                // reset where present.
                material = renderer.material;
                // A different earlier display material is destroyed, but never the one just taken.
                if (settlementIconDisplayMaterial != null && settlementIconDisplayMaterial != material)
                    UnityEngine.Object.Destroy(settlementIconDisplayMaterial);
                settlementIconDisplayMaterial = material;
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
                if (material.HasProperty("_Saturation")) material.SetFloat("_Saturation", 1f);
                if (material.HasProperty("_Desaturation")) material.SetFloat("_Desaturation", 0f);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
                if (material.HasProperty("_EmissivePower")) material.SetFloat("_EmissivePower", 0f);
                settlementIconMaterialNormalizations++;
            }
            catch (Exception e)
            {
                LogBoth("Settlement icon material normalization failed: " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Renders one sprite of the collection offscreen into a new RenderTexture sized to its
        /// aspect; returns null on a bad id, zero-size bounds or any exception.
        /// </summary>
        SettlementIcon RenderNativeSettlementIcon(tk2dSpriteCollectionData collection, int spriteId)
        {
            if (collection == null || collection.spriteDefinitions == null || spriteId < 0 || spriteId >= collection.spriteDefinitions.Length)
                return null;
            RenderTexture target = null;
            SettlementIcon result = null;
            try
            {
                if (!EnsureSettlementIconRenderer()) return null;
                // The stage keeps a single clipped sprite component, added once and then pointed
                // at each new collection and id.
                tk2dClippedSprite sprite = settlementIconStage.GetComponent<tk2dClippedSprite>();
                if (sprite == null)
                    sprite = tk2dBaseSprite.AddComponent<tk2dClippedSprite>(settlementIconStage, collection, spriteId);
                else
                {
                    sprite.SetSprite(collection, spriteId);
                    sprite.scale = Vector3.one;
                    sprite.Build();
                }
                // Layer, scale and rotation are reset each time so the bounds and camera framing
                // below match the sprite as authored.
                settlementIconStage.layer = 31;
                settlementIconStage.transform.localScale = Vector3.one;
                settlementIconStage.transform.localRotation = Quaternion.identity;
                sprite.color = Color.white;
                sprite.ignoresTiltworldDepth = true;

                MeshRenderer meshRenderer = settlementIconStage.GetComponent<MeshRenderer>();
                if (meshRenderer == null) return null;
                meshRenderer.enabled = true;
                // Applied before the render so tint or effect state from the sprite's own material
                // doesn't reach the icon.
                NormalizeSettlementIconMaterial(meshRenderer);
                // Untrimmed bounds keep the sprite's full authored frame, not just its opaque
                // pixels.
                Bounds bounds = sprite.GetUntrimmedBounds();
                float width = Mathf.Abs(bounds.size.x);
                float height = Mathf.Abs(bounds.size.y);
                if (width < 0.0001f || height < 0.0001f) return null;
                float aspect = width / height;
                int renderWidth = 128;
                int renderHeight = 128;
                // The longer side gets 128 pixels; bounds of 2 by 1 give 128x64, and 1 by 2 give
                // 64x128.
                if (aspect >= 1f) renderHeight = Mathf.Max(1, Mathf.RoundToInt(renderWidth / aspect));
                else renderWidth = Mathf.Max(1, Mathf.RoundToInt(renderHeight * aspect));
                target = new RenderTexture(renderWidth, renderHeight, 24, RenderTextureFormat.ARGB32);
                // Point filtering keeps pixel-art edges sharp when the icon is scaled.
                target.filterMode = FilterMode.Point;
                target.wrapMode = TextureWrapMode.Clamp;
                target.Create();

                // Moving the stage by the negative bounds centre puts the sprite's centre in front
                // of the camera at the origin.
                settlementIconStage.transform.position = new Vector3(-bounds.center.x, -bounds.center.y, 0);
                settlementIconCamera.aspect = (float)renderWidth / (float)renderHeight;
                // Half the sprite's height plus an 8% margin, so bounds 1 unit tall give an
                // orthographic size of 0.54.
                settlementIconCamera.orthographicSize = height * 0.5f * 1.08f;
                settlementIconCamera.targetTexture = target;
                settlementIconCamera.Render();

                result = new SettlementIcon();
                result.texture = target;
                // The same RenderTexture is both shown and owned, so DestroySettlementTexture will
                // free it.
                result.renderedTexture = target;
                result.uv = new Rect(0, 0, 1, 1);
                result.aspect = aspect;
                result.rotateClockwise = false;
                settlementIconNativeRenders++;
                return result;
            }
            catch (Exception e)
            {
                settlementIconNativeRenderFailures++;
                LogBoth("Settlement native icon render failed: " + e.GetType().Name + " " + e.Message);
                return null;
            }
            finally
            {
                // The camera is always detached from the target so a later render can't write into
                // a kept or destroyed texture.
                if (settlementIconCamera != null) settlementIconCamera.targetTexture = null;
                // On any failed path the texture created here is destroyed; on success the icon
                // owns it.
                if (result == null && target != null) UnityEngine.Object.Destroy(target);
            }
        }

        /// <summary>
        /// Draws the sprite straight from its atlas texture using the bounding rectangle of its
        /// four UV corners, without rendering.
        /// </summary>
        SettlementIcon ResolveCollectionIconFallback(tk2dSpriteCollectionData collection, int spriteId)
        {
            if (collection == null || collection.spriteDefinitions == null || spriteId < 0 || spriteId >= collection.spriteDefinitions.Length) return null;
            tk2dSpriteDefinition definition = collection.spriteDefinitions[spriteId];
            if (definition == null || definition.uvs == null || definition.uvs.Length < 4) return null;
            // Flipped definitions are rejected, since an axis-aligned UV rectangle with no
            // rotation can't show them correctly.
            if (definition.flipped != tk2dSpriteDefinition.FlipMode.None) return null;
            Material material = definition.materialInst != null ? definition.materialInst : definition.material;
            // materialInst is preferred over material; either must carry a main texture.
            if (material == null || material.mainTexture == null) return null;
            SettlementIcon icon = new SettlementIcon();
            icon.texture = material.mainTexture;
            // untrimmedBoundsDataExtents is the authored untrimmed source geometry.
            Vector3 ext = definition.untrimmedBoundsDataExtents;
            // With a near-zero extent height the aspect stays at its default of 0.
            if (Mathf.Abs(ext.y) > 0.0001f) icon.aspect = Mathf.Abs(ext.x / ext.y);
            float minX = 1, maxX = 0, minY = 1, maxY = 0;
            for (int i = 0; i < 4; i++)
            {
                minX = Mathf.Min(minX, definition.uvs[i].x); maxX = Mathf.Max(maxX, definition.uvs[i].x);
                minY = Mathf.Min(minY, definition.uvs[i].y); maxY = Mathf.Max(maxY, definition.uvs[i].y);
            }
            // UVs spanning x 0.25 to 0.5 and y 0.1 to 0.2 give Rect(0.25, 0.1, 0.25, 0.1); each
            // size is at least 0.0001.
            icon.uv = new Rect(minX, minY, Mathf.Max(0.0001f, maxX - minX), Mathf.Max(0.0001f, maxY - minY));
            icon.rotateClockwise = false;
            return icon;
        }

        /// <summary>
        /// Tries the offscreen render first and uses the atlas-region icon only when that returns
        /// null.
        /// </summary>
        SettlementIcon ResolveCollectionIcon(tk2dSpriteCollectionData collection, int spriteId)
        {
            SettlementIcon rendered = RenderNativeSettlementIcon(collection, spriteId);
            return rendered != null ? rendered : ResolveCollectionIconFallback(collection, spriteId);
        }
    }
}
