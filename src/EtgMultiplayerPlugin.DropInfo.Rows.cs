/*
 * Builds and caches the information panel for the pickup currently highlighted near the player,
 * then supplies the styles, text helpers and icon that draw it. SyncDropInfoRow runs with the
 * current UI scale and checks that the highlighted pickup is really visible. It then hashes
 * everything the panel shows: item identity, sprite, quality, network ownership, share key, gun
 * stats, both players' loadouts, shop price and text generation. It rebuilds the DropInfoRow and
 * its visual only when that hash or the scale changes. BuildDropInfoRow fills the row from the
 * name, quality, type, stats, price and description helpers. Styles and the icon texture are
 * cached separately in fields and invalidate the shared layout fields when they are recreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Decides whether the panel has a target and rebuilds the cached row only when needed.
        /// When there is no visible target, all cached row state is dropped. When the target and
        /// scale are unchanged, it returns at once. Otherwise it rebuilds the row and visual and
        /// clears the layout caches that were measured for the old row.
        /// </summary>
        private void SyncDropInfoRow(float scale)
        {
            PickupHighlightCandidate highlight;
            var hasHighlight = TryGetSelectedPickupHighlight(out highlight);
            // With no highlight the pickup is null, and that alone makes `active` false whatever
            // the sprite fields hold.
            var pickup = hasHighlight ? highlight.pickup : null;
            var sprite = highlight.sprite;
            // The sprite counts as visible only when its renderer exists and is enabled and its
            // alpha is above 0.01, so a fully faded sprite hides the panel.
            var spriteVisible = sprite != null
                && sprite.renderer != null
                && sprite.renderer.enabled
                && sprite.color.a > 0.01f;
            // True when there is no native target or the native target is the pickup itself; this
            // picks which transform is searched for drawn child renderers.
            var nativePrompt = highlight.native == null || highlight.native is PickupObject;
            // When HasDrawnChildRenderer reports true, the target counts as shown even if the
            // sprite's own renderer is disabled or transparent.
            var beast = pickup != null
                && sprite != null
                && HasDrawnChildRenderer(nativePrompt ? pickup.transform : sprite.transform, sprite.renderer);
            // Every condition must hold; an inactive GameObject hides the panel even if its
            // renderers are still flagged as drawn.
            var active = pickup != null
                && sprite != null
                && (spriteVisible || beast)
                && sprite.gameObject.activeInHierarchy;
            // Computed only when active, because ComputeDropInfoSignature dereferences the pickup
            // and sprite without null checks.
            var signature = active ? ComputeDropInfoSignature(highlight) : 0;
            // the widget is rebuilt only when the target or model state changes.
            if (!active)
            {
                // Clearing the row and zeroing the signature guarantees that the next visible
                // target fails the cache check below and is rebuilt.
                dropInfoRow = null;
                dropInfoVisual = null;
                dropInfoVisualLayout = dropInfoPreviousLayout = null;
                dropInfoHeaderWidth = -1f;
                dropInfoSignature = 0;
                dropInfoLayoutScale = scale;
                return;
            }

            // Cache hit: the same signature and a scale within 0.001 means nothing shown has
            // changed. The tolerance keeps tiny float differences from forcing a rebuild.
            if (dropInfoRow != null
                && dropInfoSignature == signature
                && Mathf.Abs(dropInfoLayoutScale - scale) < 0.001f)
            {
                return;
            }
            // The scroll position resets only when the content changes; a pure scale change keeps
            // the reader's place.
            if (dropInfoSignature != signature)
            {
                dropInfoScroll = Vector2.zero;
            }
            // These are recorded before the build. If the build fails, dropInfoRow is null, so the
            // check above cannot match and the build is attempted again on the next call.
            dropInfoSignature = signature;
            dropInfoLayoutScale = scale;
            try
            {
                // The text column is 330 units at scale 1; at scale 1.5 it is 495.
                var textWidth = 330f * scale;
                dropInfoRow = BuildDropInfoRow(highlight, textWidth, scale);
                dropInfoVisual = BuildDropInfoVisual(dropInfoRow);
                // The old layouts were measured for the previous row, so they are discarded. The
                // header width is reset to -1f, as on the inactive path.
                dropInfoVisualLayout = dropInfoPreviousLayout = null;
                dropInfoHeaderWidth = -1f;
                // Counts successful builds only; a throwing build skips this increment.
                dropInfoBuilds++;
            }
            catch (Exception ex)
            {
                // A failed build leaves no row, so nothing stale is drawn, and the exception type
                // and message are logged.
                dropInfoRow = null;
                dropInfoVisual = null;
                dropInfoVisualLayout = dropInfoPreviousLayout = null;
                LogBoth("DROP-INFO build failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Folds every input that affects the panel into one int using the 17/31 multiply-and-add
        /// pattern. C# int arithmetic is unchecked by default, so the products wrap instead of
        /// throwing. The first step gives 17*31 + instanceId = 527 + instanceId. Any changed input
        /// almost always changes the result, which is what triggers a rebuild.
        /// </summary>
        private int ComputeDropInfoSignature(PickupHighlightCandidate candidate)
        {
            var pickup = candidate.pickup;
            int signature = 17;
            // The instance id separates two copies of the same item id lying side by side.
            signature = signature * 31 + candidate.instanceId;
            signature = signature * 31 + pickup.PickupObjectId;
            // The collection and sprite id are included so a sprite swap rebuilds the row, which
            // carries them to the icon cache.
            var collection = candidate.sprite.Collection;
            signature = signature * 31 + (collection != null ? collection.GetInstanceID() : 0);
            signature = signature * 31 + candidate.sprite.spriteId;
            signature = signature * 31 + (int)pickup.quality;
            // The owner bucket (0 to 4) is included so that sharing or claiming the pickup
            // refreshes the owner note.
            signature = signature * 31 + DropInfoOwnerBucket(pickup);
            // Rebinding the share key changes this hash and so refreshes the text that names the
            // key.
            signature = signature * 31 + ShareKeyName().GetHashCode();
            Gun gun = pickup as Gun;
            if (gun != null)
            {
                // Gun stats are folded in only for guns; for other pickups the step is skipped
                // rather than adding a constant.
                signature = signature * 31 + DropInfoGunStatsSignature(gun);
            }
            // Synergy text depends on what both players carry, so loadout changes must also
            // trigger a rebuild.
            signature = signature * 31 + DropInfoSynergySignature();
            ShopItemController shopItemController = candidate.native as ShopItemController;
            if (shopItemController != null)
            {
                // Shop items add their current ModifiedPrice, so a price change rebuilds the price
                // line.
                signature = signature * 31 + shopItemController.ModifiedPrice;
            }
            // When JournalEntry.ReloadDataSemaphore changes, the hash changes and the description
            // text is rebuilt from the journal.
            signature = signature * 31 + JournalEntry.ReloadDataSemaphore;
            // DropInfoTextGeneration is included so that a change in the text generation rebuilds
            // the labels.
            signature = signature * 31 + DropInfoTextGeneration;
            return signature;
        }

        /// <summary>
        /// Hashes both players' equipped primary and secondary guns, the primary player's extra
        /// synergies, and both full inventories. It returns 0 when no GameManager exists.
        /// </summary>
        private int DropInfoSynergySignature()
        {
            GameManager instance = GameManager.HasInstance ? GameManager.Instance : null;
            if (instance == null)
            {
                return 0;
            }
            var primary = instance.PrimaryPlayer;
            var secondary = instance.SecondaryPlayer;
            // -1 marks an empty slot, so "no gun" hashes differently from a gun whose id is 0.
            int num = (primary != null && primary.CurrentGun != null) ? ((PickupObject)primary.CurrentGun).PickupObjectId : -1;
            num = num * 31 + ((primary != null && primary.CurrentSecondaryGun != null) ? ((PickupObject)primary.CurrentSecondaryGun).PickupObjectId : -1);
            num = num * 31 + ((secondary != null && secondary.CurrentGun != null) ? ((PickupObject)secondary.CurrentGun).PickupObjectId : -1);
            num = num * 31 + ((secondary != null && secondary.CurrentSecondaryGun != null) ? ((PickupObject)secondary.CurrentSecondaryGun).PickupObjectId : -1);
            // Only the primary player's ActiveExtraSynergies are read; the secondary player
            // contributes only equipped guns and inventory.
            List<int> activeExtraSynergies = (primary != null) ? primary.ActiveExtraSynergies : null;
            if (activeExtraSynergies != null)
            {
                // The count goes in before the elements, so lists of different lengths but similar
                // contents hash differently.
                num = num * 31 + activeExtraSynergies.Count;
                for (int i = 0; i < activeExtraSynergies.Count; i++)
                {
                    num = num * 31 + activeExtraSynergies[i];
                }
            }
            // Each call returns its input unchanged for a null player, so a missing second player
            // leaves the hash as it was.
            num = HashDropInfoPlayerInventory(num, primary);
            return HashDropInfoPlayerInventory(num, secondary);
        }

        /// <summary>
        /// Folds the count and then the ids of guns, passive items and active items. Null entries
        /// add nothing, but they still count toward the list length that was already folded in.
        /// </summary>
        private static int HashDropInfoPlayerInventory(int signature, PlayerController player)
        {
            if (player == null)
            {
                return signature;
            }
            if (player.inventory != null && player.inventory.AllGuns != null)
            {
                var guns = player.inventory.AllGuns;
                signature = signature * 31 + guns.Count;
                for (int i = 0; i < guns.Count; i++)
                {
                    if (guns[i] != null)
                    {
                        signature = signature * 31 + ((PickupObject)guns[i]).PickupObjectId;
                    }
                }
            }
            if (player.passiveItems != null)
            {
                signature = signature * 31 + player.passiveItems.Count;
                for (int i = 0; i < player.passiveItems.Count; i++)
                {
                    if (player.passiveItems[i] != null)
                    {
                        signature = signature * 31 + ((PickupObject)player.passiveItems[i]).PickupObjectId;
                    }
                }
            }
            if (player.activeItems != null)
            {
                signature = signature * 31 + player.activeItems.Count;
                for (int i = 0; i < player.activeItems.Count; i++)
                {
                    if (player.activeItems[i] != null)
                    {
                        signature = signature * 31 + ((PickupObject)player.activeItems[i]).PickupObjectId;
                    }
                }
            }
            return signature;
        }

        /// <summary>
        /// Assembles the display row for one candidate. The caller must pass a candidate with a
        /// non-null pickup and sprite, as SyncDropInfoRow ensures. Each text field is filled by a
        /// helper, and the multiline stats block is built here.
        /// </summary>
        private DropInfoRow BuildDropInfoRow(PickupHighlightCandidate candidate, float textWidth, float scale)
        {
            var pickup = candidate.pickup;
            var row = new DropInfoRow();
            row.pickupId = pickup.PickupObjectId;
            row.pickup = pickup;
            row.collection = candidate.sprite.Collection;
            row.spriteId = candidate.sprite.spriteId;
            // The candidate stores the squared distance, so the row takes the square root to get
            // the real distance.
            row.distance = Mathf.Sqrt(candidate.distanceSquared);
            row.fullName = DropInfoName(pickup);
            // fullName keeps the whole name. name is cut with an ellipsis to fit textWidth, using
            // the name style or the sub style.
            row.name = FitDropInfoText(row.fullName, textWidth, 12f * scale);
            row.quality = DropInfoQualityText(pickup.quality);
            row.qualityColor = DropInfoQualityColor(pickup.quality);
            var gun = pickup as Gun;
            // Non-guns get an empty style, so the " | " suffix below is skipped for them.
            string shootStyle = gun != null ? DropInfoShootStyle(gun) : "";
            row.type = DropInfoTextTypeLabel() + " " + DropInfoItemType(pickup);
            if (shootStyle.Length > 0)
            {
                row.type += " | " + shootStyle;
            }

            // Stats are separate lines joined by '\n'. Each section adds a newline only when
            // something is already in the builder.
            var stats = new StringBuilder();
            if (gun != null)
            {
                AppendDropInfoGunStats(stats, gun);
            }
            // A shop target shows its live ModifiedPrice and currency type instead of the
            // purchase/sale line below.
            var shop = candidate.native as ShopItemController;
            if (shop != null)
            {
                stats.Append(stats.Length > 0 ? "\n" : "")
                    .Append(DropInfoTextPrice()).Append(' ').Append(shop.ModifiedPrice)
                    .Append(' ').Append(DropInfoTextCurrency(shop.CurrencyType));
            }
            else
            {
                // These two quality values are treated as shop-only. They get no purchase-price
                // line and a fixed sale value of 3.
                var shopOnly = pickup.quality == (PickupObject.ItemQuality)(-50)
                    || pickup.quality == (PickupObject.ItemQuality)(-100);
                // Currency, key and health pickups are always shown as unsellable, even when
                // CanBeSold is set.
                bool sellable = pickup.CanBeSold && !(pickup is CurrencyPickup)
                    && !(pickup is KeyBulletPickup) && !(pickup is HealthPickup);
                if (stats.Length > 0)
                {
                    stats.Append('\n');
                }
                // The price ends with " | " so the sale or unsellable text follows on the same
                // line, giving for example "Price 45 | Sale 5".
                if (!shopOnly)
                {
                    var purchasePrice = pickup.PurchasePrice;
                    stats.Append(DropInfoTextPrice()).Append(' ').Append(purchasePrice).Append(" | ");
                }
                if (!sellable)
                {
                    stats.Append(DropInfoTextUnsellable());
                }
                else if (shopOnly)
                {
                    stats.Append(DropInfoTextSale()).Append(" 3");
                }
                else
                {
                    // Sale value is the ceiling of 10% of PurchasePrice, clamped to 0..200. A
                    // price of 45 gives 4.5, rounded up to 5. A price of 2500 gives 250, clamped
                    // to 200.
                    stats.Append(DropInfoTextSale()).Append(' ')
                        .Append(Mathf.Clamp(Mathf.CeilToInt(pickup.PurchasePrice * 0.1f), 0, 200));
                }
            }

            var activeItem = pickup as PlayerItem;
            if (activeItem != null)
            {
                // usageStart remembers where the active-item section begins. The first entry
                // starts a new line and later entries are joined with " | ". For example, 3 uses
                // and a room cooldown of 2 give "\nUses 3 | RoomCd 2".
                var usageStart = stats.Length;
                if (activeItem.consumable || activeItem.UsesNumberOfUsesBeforeCooldown)
                {
                    // The uses entry always opens with '\n', so when it is present the cooldown
                    // entries that follow it use " | ".
                    stats.Append('\n').Append(DropInfoTextUses()).Append(' ').Append(activeItem.numberOfUses);
                }
                if (activeItem.roomCooldown > 0)
                {
                    stats.Append(stats.Length == usageStart ? "\n" : " | ")
                        .Append(DropInfoTextRoomCooldown()).Append(' ').Append(activeItem.roomCooldown);
                }
                if (activeItem.timeCooldown > 0f)
                {
                    stats.Append(stats.Length == usageStart ? "\n" : " | ")
                        .Append(DropInfoTextTimeCooldown()).Append(' ')
                        .Append(DropInfoNumber(activeItem.timeCooldown)).Append('s');
                }
                if (activeItem.damageCooldown > 0f)
                {
                    stats.Append(stats.Length == usageStart ? "\n" : " | ")
                        .Append(DropInfoTextDamageCooldown()).Append(' ')
                        .Append(DropInfoNumber(activeItem.damageCooldown));
                }
            }
            // The remaining text fields come from their helpers. Each helper returns "" when it
            // has nothing to show.
            row.stats = stats.ToString();
            row.synergy = DropInfoSynergyText(pickup);
            row.description = DropInfoDescription(pickup, gun);
            row.note = DropInfoOwnerNote(pickup);
            row.itemNote = DropInfoItemNote(pickup);
            row.shareHint = DropInfoShareHintText(pickup);
            return row;
        }

        /// <summary>
        /// Returns 0 for a null style or empty text. If CalcSize throws, the width is estimated as
        /// the character count times fontSize times CoopPastDuelHitboxHalfHeight.
        /// </summary>
        private static float MeasureDropInfoWidth(GUIStyle style, string text)
        {
            if (style == null || string.IsNullOrEmpty(text))
            {
                return 0f;
            }
            try
            {
                return style.CalcSize(new GUIContent(text)).x;
            }
            catch (Exception)
            {
                return text.Length * (style.fontSize * CoopPastDuelHitboxHalfHeight);
            }
        }

        /// <summary>
        /// Prefers the encounter or display name. It falls back to the object name when that name
        /// is empty, still starts with '#' like an unresolved string key, or throws.
        /// </summary>
        private static string DropInfoName(PickupObject pickup)
        {
            try
            {
                var raw = pickup.EncounterNameOrDisplayName;
                if (!string.IsNullOrEmpty(raw) && raw[0] != '#')
                {
                    return StripDropInfoCloneSuffix(raw);
                }
                return StripDropInfoCloneSuffix(pickup.name);
            }
            catch (Exception)
            {
                return StripDropInfoCloneSuffix(pickup.name);
            }
        }

        /// <summary>
        /// Cuts everything from "(Clone)" onward (any case) and trims, so "Magnum (Clone)" becomes
        /// "Magnum". The check is index &gt; 0, so a name that starts with "(Clone)" is returned
        /// unchanged. Null or empty input gives "".
        /// </summary>
        private static string StripDropInfoCloneSuffix(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            var index = name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            return (index > 0) ? name.Substring(0, index).Trim() : name;
        }

        private string DropInfoQualityText(PickupObject.ItemQuality quality)
        {
            return DropInfoTextQuality(quality);
        }

        private static Color DropInfoQualityColor(PickupObject.ItemQuality quality)
        {
            // The raw int is switched on so that the two shop-only values can share a case.
            // Qualities 1 to 5 each get their own color, and any other value uses the ink color.
            switch ((int)quality)
            {
                case -100:
                case -50:
                    return UiSkin.GoldColor;
                case 1:
                    return new Color(0.9f, 0.9f, 0.9f);
                case 2:
                    return new Color(0.35f, 0.76f, 0.36f);
                case 3:
                    return new Color(0.31f, 0.66f, 0.91f);
                case 4:
                    return new Color(0.75f, 0.44f, 0.85f);
                case 5:
                    return new Color(0.94f, 0.71f, 0.16f);
            }
            return UiSkin.InkColor;
        }

        /// <summary>
        /// Resolves a label in three steps: the text override for the style, then the game's
        /// localized string for its native key, then the fallback text. Styles without a key return
        /// "".
        /// </summary>
        private string DropInfoShootStyle(Gun gun)
        {
            if (gun == null)
            {
                return "";
            }
            ProjectileModule.ShootStyle shootStyle;
            try
            {
                // Reading DefaultModule can throw on an unusual gun; in that case no style is
                // shown.
                shootStyle = gun.DefaultModule.shootStyle;
            }
            catch (Exception)
            {
                return "";
            }
            var overrideStyle = DropInfoTextStyleOverride(shootStyle);
            if (overrideStyle.Length > 0)
            {
                return overrideStyle;
            }
            // Preserve the native ETG tooltip keys.
            string key;
            switch (shootStyle)
            {
                case ProjectileModule.ShootStyle.Automatic:
                    key = "#SHOOTSTYLE_AUTOMATIC";
                    break;
                case ProjectileModule.ShootStyle.Beam:
                    key = "#SHOOTSTYLE_BEAM";
                    break;
                case ProjectileModule.ShootStyle.Burst:
                    key = "#SHOOTSTYLE_BURST";
                    break;
                case ProjectileModule.ShootStyle.Charged:
                    key = "#SHOOTSTYLE_CHARGE";
                    break;
                case ProjectileModule.ShootStyle.SemiAutomatic:
                    key = "#SHOOTSTYLE_SEMIAUTOMATIC";
                    break;
                default:
                    return "";
            }
            try
            {
                // The localized string is used only when it is non-empty and does not start with
                // '#'. A lookup that throws also falls through to the fallback.
                var localized = StringTableManager.GetItemsString(key, 0);
                if (!string.IsNullOrEmpty(localized) && localized[0] != '#')
                {
                    return localized;
                }
            }
            catch (Exception)
            {
            }
            return DropInfoTextStyleFallback(shootStyle);
        }

        /// <summary>
        /// Reads the journal entry from the pickup's EncounterTrackable and returns "" when there
        /// is none. The summary is dropped when it equals the full entry. Both parts are labeled
        /// and separated by a blank line.
        /// </summary>
        private string DropInfoDescription(PickupObject pickup, Gun gun)
        {
            var encounter = pickup.GetComponent<EncounterTrackable>();
            var journal = (encounter != null) ? encounter.journalData : null;
            if (journal == null)
            {
                return "";
            }

            var summary = CleanDropInfoText(journal.GetNotificationPanelDescription());
            // Both flags passed to GetAmmonomiconFullEntry are the gun's InfiniteAmmo value, and
            // they are false for non-guns.
            var full = CleanDropInfoText(journal.GetAmmonomiconFullEntry(
                gun != null && gun.InfiniteAmmo, gun != null && gun.InfiniteAmmo));
            if (summary == full)
            {
                summary = "";
            }
            var text = new StringBuilder();
            if (summary.Length > 0)
            {
                text.Append(pickup is Gun ? DropInfoTextGunSummary() : DropInfoTextLabel(DropInfoLabel.Summary))
                    .Append(' ').Append(summary);
            }
            if (full.Length > 0)
            {
                if (text.Length > 0)
                {
                    text.Append("\n\n");
                }
                text.Append(DropInfoTextLabel(DropInfoLabel.Description)).Append(' ').Append(full);
            }
            return text.ToString();
        }

        /// <summary>
        /// Removes bracketed markup, brackets included, and normalizes whitespace. It turns CRLF
        /// and lone CR into '\n' and tabs into spaces, drops leading and trailing whitespace, makes
        /// single breaks and space runs one space, and makes blank-line runs one '\n'. An unmatched
        /// '[' drops all remaining text.
        /// </summary>
        private static string CleanDropInfoText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            var r = new StringBuilder(text.Length);
            bool tag = false, pendingSpace = false;
            int pendingBreaks = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Native journal text can contain embedded color or name markup.
                var c = text[i];
                // Tag state does not nest: the first ']' ends skipping, and a stray ']' outside a
                // tag is simply dropped.
                if (c == '[') { tag = true; continue; }
                if (c == ']') { tag = false; continue; }
                if (tag)
                {
                    continue;
                }
                // Normalize CRLF and TAB, collapse blank-line runs, and trim trailing whitespace.
                if (c == '\r')
                {
                    if (i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        continue;
                    }
                    c = '\n';
                }
                if (c == '\t')
                {
                    c = ' ';
                }
                if (c == '\n')
                {
                    pendingBreaks++;
                }
                else if (c == ' ')
                {
                    // Spaces after a pending line break are ignored, so indentation after a
                    // newline does not add a second separator.
                    if (pendingBreaks == 0)
                    {
                        pendingSpace = true;
                    }
                }
                else
                {
                    // Separators are written only just before the next visible character and only
                    // after earlier output. Example: "Deals [color red]big[/color]
                    // damage\r\n\r\nfoo" becomes "Deals big damage\nfoo".
                    if (r.Length > 0)
                    {
                        // Two or more pending breaks collapse to one '\n'; one break or any spaces
                        // collapse to one space.
                        if (pendingBreaks >= 2)
                        {
                            r.Append('\n');
                        }
                        else if (pendingBreaks == 1 || pendingSpace)
                        {
                            r.Append(' ');
                        }
                    }
                    pendingBreaks = 0;
                    pendingSpace = false;
                    r.Append(c);
                }
            }
            return r.ToString();
        }

        /// <summary>
        /// Returns the text unchanged when it fits or when no style exists yet. Otherwise it
        /// binary-searches for the longest prefix whose width plus the ellipsis width fits
        /// maxWidth.
        /// </summary>
        private string FitDropInfoText(string text, float maxWidth, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            var style = (dropInfoNameStyle != null) ? dropInfoNameStyle : dropInfoSubStyle;
            if (style == null || MeasureDropInfoWidth(style, text) <= maxWidth)
            {
                return text;
            }
            string o = DropInfoTextEllipsis();
            float num = MeasureDropInfoWidth(style, o);
            // Find the longest prefix that still leaves room for the ellipsis.
            int i = 0;
            int num2 = text.Length;
            while (i < num2)
            {
                // The midpoint rounds up so the loop always moves forward. For 10 characters where
                // prefixes up to 6 fit, it tries 5 (fits), 8 (too wide), 6 (fits), then 7 (too
                // wide), and stops at 6.
                int num3 = (i + num2 + 1) / 2;
                if (MeasureDropInfoWidth(style, text.Substring(0, num3)) + num <= maxWidth)
                {
                    i = num3;
                }
                else
                {
                    num2 = num3 - 1;
                }
            }
            // If not even one character fits beside the ellipsis, i stays 0 and only the ellipsis
            // is returned.
            return text.Substring(0, i) + o;
        }

        private static float DropInfoTextHeight(GUIStyle style, string text, float width)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }
            // The height is at least one line, rounded up, plus one unit of slack; empty text
            // takes no height.
            float num = Mathf.Max(DropInfoLineHeight(style), style.CalcHeight(new GUIContent(text), width));
            return Mathf.Ceil(num) + 1f;
        }

        /// <summary>
        /// Returns "" for pickups that are not tracked as networked. Buckets 1 and 2 share the
        /// "mine" text, falling back to the built-in text. Buckets 3 and 4 get an owner note that
        /// names the share key.
        /// </summary>
        private string DropInfoOwnerNote(PickupObject pickup)
        {
            NetPickup net;
            if (pickup == null || !netPickupsByObject.TryGetValue(pickup.GetInstanceID(), out net) || net == null)
            {
                return "";
            }
            int bucket = DropInfoOwnerBucket(pickup);
            if (bucket <= 0)
            {
                return "";
            }
            if (bucket == 1 || bucket == 2)
            {
                return DropInfoTextOr(DropInfoTextCurrent().ownerMine, DropInfoTextBuiltin().ownerMine);
            }
            return DropInfoTextOwnerNote(bucket, ShareKeyName());
        }

        private string DropInfoItemNote(PickupObject pickup)
        {
            return pickup == null ? "" : DropInfoTextItemNote(pickup.PickupObjectId);
        }

        private string ShareKeyName()
        {
            // Uses F when the config entry is missing.
            var key = cfgShareKey != null ? cfgShareKey.Value : KeyCode.F;
            return key.ToString();
        }

        /// <summary>
        /// Maps network state to a small code: 0 not tracked, 1 share pending, 2 owned by this
        /// participant, 3 owner is Guid.Empty, 4 any other owner. pendingShare is checked first, so
        /// it wins over ownership.
        /// </summary>
        private int DropInfoOwnerBucket(PickupObject pickup)
        {
            NetPickup net;
            if (pickup == null
                || !netPickupsByObject.TryGetValue(pickup.GetInstanceID(), out net)
                || net == null)
            {
                return 0;
            }
            if (net.pendingShare)
            {
                return 1;
            }
            if (net.owner == participantId)
            {
                return 2;
            }
            if (net.owner == Guid.Empty)
            {
                return 3;
            }
            return 4;
        }

        /// <summary>
        /// Rebuilds every style only when they are missing, the scale changes by 0.001 or more, or
        /// the text generation changes. The header width and layouts are cleared because they were
        /// measured with the old styles.
        /// </summary>
        private void EnsureDropInfoStyles(float scale)
        {
            if (dropInfoTitleStyle != null && Mathf.Abs(dropInfoStyleScale - scale) < 0.001f
                && dropInfoTextStyleGeneration == DropInfoTextGeneration)
            {
                return;
            }
            dropInfoStyleScale = scale;
            dropInfoTextStyleGeneration = DropInfoTextGeneration;
            dropInfoHeaderWidth = -1f;
            dropInfoVisualLayout = dropInfoPreviousLayout = null;
            // GUI.skin may only be read during OnGUI, so this must run from GUI code.
            dropInfoTitleStyle = new GUIStyle(GUI.skin.label);
            dropInfoTitleStyle.clipping = TextClipping.Overflow;
            dropInfoTitleStyle.wordWrap = false;
            dropInfoTitleStyle.padding = new RectOffset(0, 0, 0, 0);
            dropInfoTitleStyle.margin = new RectOffset(0, 0, 0, 0);
            dropInfoTitleStyle.fontSize = Mathf.RoundToInt(14f * scale);
            dropInfoTitleStyle.fontStyle = FontStyle.Bold;
            dropInfoTitleStyle.normal.textColor = UiTheme.BrassBright;

            // Most styles copy one built earlier, so the order matters: a property set on a base
            // style after a copy is made does not reach that copy.
            dropInfoNameStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoNameStyle.fontSize = Mathf.RoundToInt(16f * scale);
            dropInfoNameStyle.fontStyle = FontStyle.Bold;
            dropInfoNameStyle.wordWrap = true;
            dropInfoNameStyle.alignment = TextAnchor.UpperLeft;
            dropInfoQualityStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoQualityStyle.fontSize = Mathf.RoundToInt(12f * scale);
            dropInfoQualityStyle.fontStyle = FontStyle.Normal;
            dropInfoQualityStyle.alignment = TextAnchor.UpperLeft;
            dropInfoBadgeStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoBadgeStyle.fontSize = Mathf.RoundToInt(11f * scale);
            dropInfoBadgeStyle.fontStyle = FontStyle.Bold;
            dropInfoBadgeStyle.alignment = TextAnchor.MiddleCenter;
            dropInfoBadgeStyle.normal.textColor = UiTheme.BrassBright;
            dropInfoSectionStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoSectionStyle.fontSize = Mathf.RoundToInt(11f * scale);
            dropInfoSectionStyle.fontStyle = FontStyle.Bold;
            dropInfoSectionStyle.alignment = TextAnchor.MiddleLeft;
            dropInfoSectionStyle.normal.textColor = UiTheme.Brass;
            dropInfoSummaryStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoSummaryStyle.fontSize = Mathf.RoundToInt(13f * scale);
            dropInfoSummaryStyle.fontStyle = FontStyle.Normal;
            dropInfoSummaryStyle.wordWrap = true;
            dropInfoSummaryStyle.alignment = TextAnchor.UpperLeft;
            dropInfoSummaryStyle.normal.textColor = UiTheme.Ink;
            dropInfoStatLabelStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoStatLabelStyle.fontSize = Mathf.RoundToInt(11.5f * scale);
            dropInfoStatLabelStyle.fontStyle = FontStyle.Normal;
            dropInfoStatLabelStyle.alignment = TextAnchor.MiddleLeft;
            dropInfoStatLabelStyle.normal.textColor = UiTheme.Muted;
            dropInfoStatValueStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoStatValueStyle.fontSize = Mathf.RoundToInt(12f * scale);
            dropInfoStatValueStyle.fontStyle = FontStyle.Bold;
            dropInfoStatValueStyle.alignment = TextAnchor.MiddleRight;
            dropInfoStatValueStyle.normal.textColor = UiTheme.Ink;
            // Font sizes are rounded to whole numbers. At scale 1.25, 13 becomes 16.25 and rounds
            // to 16.
            dropInfoStatPrimaryValueStyle = new GUIStyle(dropInfoStatValueStyle);
            dropInfoStatPrimaryValueStyle.fontSize = Mathf.RoundToInt(13f * scale);
            dropInfoSynergyNameStyle = new GUIStyle(dropInfoSummaryStyle);
            dropInfoSynergyNameStyle.fontSize = Mathf.RoundToInt(12.5f * scale);
            dropInfoSynergyNameStyle.fontStyle = FontStyle.Bold;
            dropInfoSynergyNameStyle.normal.textColor = UiTheme.Sky;
            dropInfoSynergyNeedsStyle = new GUIStyle(dropInfoSummaryStyle);
            dropInfoSynergyNeedsStyle.fontSize = Mathf.RoundToInt(11.5f * scale);
            dropInfoSynergyNeedsStyle.fontStyle = FontStyle.Normal;
            dropInfoSynergyNeedsStyle.normal.textColor = UiTheme.Muted;
            dropInfoSynergyActiveNameStyle = new GUIStyle(dropInfoSynergyNameStyle);
            dropInfoSynergyActiveNameStyle.normal.textColor = UiTheme.Mint;
            dropInfoSynergyActiveNeedsStyle = new GUIStyle(dropInfoSynergyNeedsStyle);
            dropInfoSynergyActiveNeedsStyle.normal.textColor = UiTheme.Ink;
            dropInfoSubStyle = new GUIStyle(dropInfoSummaryStyle);
            dropInfoSubStyle.fontSize = Mathf.RoundToInt(12.5f * scale);
            dropInfoSubStyle.normal.textColor = UiTheme.WithAlpha(UiTheme.Ink, 0.92f);
            dropInfoHintStyle = new GUIStyle(dropInfoSummaryStyle);
            dropInfoHintStyle.fontSize = Mathf.RoundToInt(11.5f * scale);
            dropInfoHintStyle.normal.textColor = UiTheme.Brass;
            dropInfoOwnerNoteStyle = new GUIStyle(dropInfoHintStyle);
            dropInfoOwnerNoteStyle.normal.textColor = UiTheme.Sky;
            dropInfoScrollCueStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoScrollCueStyle.fontSize = Mathf.RoundToInt(11f * scale);
            dropInfoScrollCueStyle.fontStyle = FontStyle.Bold;
            dropInfoScrollCueStyle.alignment = TextAnchor.MiddleCenter;
            dropInfoScrollCueStyle.normal.textColor = UiTheme.Brass;
            dropInfoShareStyle = new GUIStyle(dropInfoSummaryStyle);
            dropInfoShareStyle.fontSize = Mathf.RoundToInt(12f * scale);
            dropInfoShareStyle.fontStyle = FontStyle.Bold;
            dropInfoShareStyle.alignment = TextAnchor.MiddleLeft;
            dropInfoShareStyle.normal.textColor = UiTheme.BrassBright;
            dropInfoIconFallbackStyle = new GUIStyle(dropInfoTitleStyle);
            dropInfoIconFallbackStyle.fontSize = Mathf.RoundToInt(12f * scale);
            dropInfoIconFallbackStyle.alignment = TextAnchor.MiddleCenter;
            // The scroll track starts from an empty style rather than the skin, and only its name
            // and fixed width (8 units, scaled) are set.
            dropInfoScrollTrackStyle = new GUIStyle();
            dropInfoScrollTrackStyle.name = "etgDropInfoScroll";
            dropInfoScrollTrackStyle.fixedWidth = 8f * scale;
        }

        /// <summary>
        /// Draws the cached icon at its aspect ratio with GUI.color forced to white and then
        /// restored. If there is no icon or drawing throws, it fills the cell with a dark box and
        /// shows the name's first letter in the quality color.
        /// </summary>
        private void DrawDropInfoIcon(DropInfoRow row, Rect cell)
        {
            try
            {
                var icon = DropInfoIcon(row);
                if (icon != null && icon.texture != null)
                {
                    var full = FitDropInfoIcon(cell, icon);
                    var previous = GUI.color;
                    GUI.color = Color.white;
                    GUI.DrawTextureWithTexCoords(full, icon.texture, icon.uv, true);
                    GUI.color = previous;
                    return;
                }
            }
            catch (Exception) { }

            // Counts every fallback draw, including one reached through an exception.
            dropInfoIconMissing++;
            var oldColor = GUI.color;
            GUI.color = new Color(0.06f, 0.06f, 0.1f, 0.9f);
            GUI.DrawTexture(cell, Texture2D.whiteTexture);
            GUI.color = oldColor;
            if (row.name.Length > 0)
            {
                // The fallback style is shared, so its text color is restored after the label.
                var oldTextColor = dropInfoIconFallbackStyle.normal.textColor;
                dropInfoIconFallbackStyle.normal.textColor = row.qualityColor;
                GUI.Label(cell, row.name.Substring(0, 1), dropInfoIconFallbackStyle);
                dropInfoIconFallbackStyle.normal.textColor = oldTextColor;
            }
        }

        /// <summary>
        /// Caches one resolved icon keyed by collection and sprite id. A change of key destroys the
        /// previous texture. The resolved flag also caches a null result, so a failed lookup is not
        /// repeated every frame for the same sprite.
        /// </summary>
        private SettlementIcon DropInfoIcon(DropInfoRow row)
        {
            if (dropInfoIconCollection != row.collection
                || dropInfoIconSpriteId != row.spriteId)
            {
                ClearDropInfoIcon();
                dropInfoIconCollection = row.collection;
                dropInfoIconSpriteId = row.spriteId;
            }
            if (dropInfoIconResolved)
            {
                return dropInfoCurrentIcon;
            }

            dropInfoCurrentIcon = ResolveCollectionIcon(row.collection, row.spriteId);
            dropInfoIconResolved = true;
            return dropInfoCurrentIcon;
        }

        private void ClearDropInfoIcon()
        {
            // Resetting the sprite id to -1 and the collection to null means the next call with
            // any real sprite sees a key change.
            DestroySettlementTexture(dropInfoCurrentIcon);
            dropInfoCurrentIcon = null;
            dropInfoIconCollection = null;
            dropInfoIconSpriteId = -1;
            dropInfoIconResolved = false;
        }

        // Preserve the icon's aspect ratio inside the cell.
        private static Rect FitDropInfoIcon(Rect cell, SettlementIcon icon)
        {
            // A missing icon or an aspect of 0.01 or less uses the whole cell.
            if (icon == null || icon.aspect <= 0.01f)
            {
                return cell;
            }
            // The icon first fills the cell width; if the height that needs is too tall, it fills
            // the height instead. A 40x30 cell with aspect 2 gives 40x20 offset 5 down. Aspect 0.5
            // would need 80 height, so it becomes 15x30 offset 12.5 across.
            var width = cell.width;
            var height = width / icon.aspect;
            if (height > cell.height)
            {
                height = cell.height;
                width = height * icon.aspect;
            }
            return new Rect(cell.x + (cell.width - width) * 0.5f,
                cell.y + (cell.height - height) * 0.5f,
                width, height);
        }

        /// <summary>
        /// Stores the panel rectangle, the scale and the screen size at the moment of recording.
        /// </summary>
        private void RecordDropInfoRect(int x, int y, int w, int h, float scale)
        {
            dropInfoRectX = x;
            dropInfoRectY = y;
            dropInfoRectW = w;
            dropInfoRectH = h;
            dropInfoRectScale = scale;
            dropInfoScreenW = Screen.width;
            dropInfoScreenH = Screen.height;
        }
    }
}
