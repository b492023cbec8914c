/*
 * Builds the gun-stat and synergy text for the hovered-pickup info card and draws that card on the
 * HUD. The damage helpers produce both the per-shot damage text and the DPS estimate.
 * AppendDropInfoGunStats combines those with magazine, ammo, reload, timing and averaged
 * projectile values. The synergy helpers scan the game's synergy database for entries naming the
 * pickup and list each entry's other components, marking ones a player already owns.
 * DrawDropInfoPanel runs on each draw: it checks the gate, syncs the row, builds the visual model
 * from the row when none exists, then lays out header, detail area, cycle hint and share band
 * below the team vitals and records the resulting rect. Shared state covers the current row, its
 * parsed model, header measurements, scroll position, cached styles, the candidate list and capped
 * log counters.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Width cap before scaling; DrawDropInfoPanel multiplies it by the HUD scale and also
        /// clamps it to the screen width left after the panel's x and right padding.
        /// </summary>
        private const float DropInfoPanelMaxWidth = 400f;
        /// <summary>
        /// Height cap before scaling; DrawDropInfoPanel also limits the panel to the screen space
        /// below its top and above the share band.
        /// </summary>
        private const float DropInfoPanelMaxHeight = 560f;
        /// <summary>
        /// Default distance from the HUD origin to the panel top, used only while TeamVitalsBottom
        /// reports zero or less.
        /// </summary>
        private const float DropInfoPanelTopOffset = 288f;
        private const float GoopCutStarvationMs = 150f;
        private const float HurtBlinkSeconds = 0.85f;

        /// <summary>
        /// Pickup row the card currently describes; while it is null after syncing,
        /// DrawDropInfoPanel hands the space to the interactable info panel instead.
        /// </summary>
        private DropInfoRow dropInfoRow;
        /// <summary>
        /// Parsed section model of dropInfoRow; DrawDropInfoPanel builds it from the row only when
        /// this field is null.
        /// </summary>
        private DropInfoVisualModel dropInfoVisual;
        /// <summary>
        /// Result of DropInfoLayoutDetails for the last measured width; its totalHeight decides
        /// whether the detail area must scroll.
        /// </summary>
        private DropInfoVisualLayout dropInfoVisualLayout;
        /// <summary>
        /// Header measurements filled by SyncDropInfoHeader; name height plus the badge gap plus
        /// badges height gives the header text block height.
        /// </summary>
        private float dropInfoHeaderNameHeight;
        private float dropInfoHeaderBadgesHeight;

        /// <summary>
        /// Scroll offset of the detail area; here only y is read, compared with the maximum scroll
        /// to choose the scroll cue text.
        /// </summary>
        private Vector2 dropInfoScroll;
        private GUIStyle dropInfoNameStyle;
        private GUIStyle dropInfoSubStyle;
        private GUIStyle dropInfoHintStyle;
        private GUIStyle dropInfoBadgeStyle;
        private GUIStyle dropInfoScrollCueStyle;
        private GUIStyle dropInfoShareStyle;
        /// <summary>
        /// Incremented once per draw that reaches the full card layout with a row.
        /// </summary>
        private long dropInfoDraws;
        /// <summary>
        /// Whether the card was shown on the previous draw; the on and off log lines are written
        /// only when this flag flips.
        /// </summary>
        private bool dropInfoVisible;
        /// <summary>
        /// Transition log caps: each counter allows at most 8 lines of its kind.
        /// </summary>
        private long dropInfoAppearLogs;
        private long dropInfoDisappearLogs;
        /// <summary>
        /// Any of these set elsewhere hides the card through DropInfoPanelGate;
        /// pickupHighlightManual only picks the mode word in the appear log.
        /// </summary>
        private bool panelOpen;
        private bool personalPauseActive;
        private bool pickupHighlightManual;
        /// <summary>
        /// A non-empty list adds a 4-unit scaled gap between the display name and the badge row in
        /// the header.
        /// </summary>
        private readonly List<DropInfoHeaderBadgeRect> dropInfoHeaderBadges = new List<DropInfoHeaderBadgeRect>();
        private string dropInfoHeaderDisplayName;
        /// <summary>
        /// Pickups the selection can cycle through; two or more turn on the bottom cycle hint band
        /// and the position suffix in the header tag.
        /// </summary>
        private readonly List<PickupHighlightCandidate> pickupHighlightCandidates = new List<PickupHighlightCandidate>();

        /// <summary>
        /// Per-module gun damage text ("11+7.7" per shot, "…/s" appended for
        /// beam shooting, explosion appended as "爆炸 20"); total returned as the
        /// sum with the explosion.
        /// </summary>
        private string DropInfoGunDamageText(ProjectileModule module, out float damagePerShot)
        {
            // Fresh builder per call, so the helper's first damage number never gets a leading
            // separator.
            StringBuilder text = new StringBuilder();
            float explosion;
            // The helper writes the damage numbers into text and returns damage plus explosion; a
            // 10-damage shot with a 20 explosion gives damagePerShot 30 while the text shows 10
            // and then the explosion 20.
            damagePerShot = DropInfoModuleDamagePerShot(module, text, out explosion);
            // Beam damage carries the per-second suffix; DropInfoEstimatedDps uses the same figure
            // as DPS without multiplying by a shot rate.
            if (module.shootStyle == ProjectileModule.ShootStyle.Beam)
            {
                text.Append(DropInfoTextPerSecond());
            }
            // The explosion part is shown only when positive, so guns without one keep the short
            // form.
            if (explosion > 0f)
            {
                text.Append(' ').Append(DropInfoTextExplosion()).Append(' ').Append(DropInfoNumber(explosion));
            }
            return text.ToString();
        }

        /// <summary>
        /// The per-shot raw and explosion damage of one module (charge
        /// thresholds listed individually).
        /// </summary>
        private static float DropInfoModuleDamagePerShot(ProjectileModule module, StringBuilder text,
            out float explosion)
        {
            // Assigned first so the out parameter is set on both return paths.
            explosion = 0f;
            int i;
            // Charged modules list every charge level's damage joined by '/', but the returned
            // total uses only the full-charge projectile: levels 5, 12 and 30 show "5/12/30" and
            // return 30 plus that projectile's explosion.
            if (module.shootStyle == ProjectileModule.ShootStyle.Charged)
            {
                for (i = 0; i < module.chargeProjectiles.Count; i++)
                {
                    Projectile projectile = module.chargeProjectiles[i].Projectile;
                    // Levels without a projectile or base data are skipped entirely, adding
                    // neither a number nor a separator.
                    if (projectile == null || projectile.baseData == null)
                    {
                        continue;
                    }
                    if (text.Length > 0)
                    {
                        text.Append('/');
                    }
                    text.Append(DropInfoNumber(projectile.baseData.damage));
                }
                Projectile strongest = DropInfoFullChargeProjectile(module);
                explosion = DropInfoProjectileExplosion(strongest);
                return DropInfoProjectileDamage(strongest) + explosion;
            }
            // Other shoot styles take the damage and explosion helpers over the whole projectile
            // list and return their sum.
            float damage = DropInfoAverageProjectileDamage(module.projectiles, text);
            explosion = DropInfoAverageProjectileExplosion(module.projectiles);
            return damage + explosion;
        }

        /// <summary>
        /// Multi-module guns show the sum of every module's per-shot damage.
        /// </summary>
        private string DropInfoGunDamageValues(Gun gun, ProjectileModule defaultModule)
        {
            float damage;
            // Single-module path: no volley, a tiered volley, or at most one module shows the
            // default module's full text, charge breakdown and explosion included.
            if (gun.Volley == null || gun.Volley.ModulesAreTiers ||
                gun.Volley.projectiles.Count <= 1)
            {
                return DropInfoGunDamageText(defaultModule, out damage);
            }
            // Multi-module path shows only the summed number; each module's breakdown text is
            // built and then discarded. Modules of 6 and 4 show "10", and one beam module among
            // them adds the per-second suffix to the whole sum.
            float total = 0f;
            bool perSecond = false;
            for (int i = 0; i < gun.Volley.projectiles.Count; i++)
            {
                ProjectileModule module = gun.Volley.projectiles[i];
                if (module == null)
                {
                    // Null modules add nothing to the total.
                    continue;
                }
                float moduleDamage;
                DropInfoGunDamageText(module, out moduleDamage);
                total += moduleDamage;
                if (module.shootStyle == ProjectileModule.ShootStyle.Beam)
                {
                    perSecond = true;
                }
            }
            return DropInfoNumber(total) + (perSecond ? DropInfoTextPerSecond() : "");
        }

        /// <summary>
        /// Appends the gun stat block as newline-separated lines: class, DPS and damage; magazine,
        /// reserve ammo and reload; fire interval with burst or charge data and projectile speed;
        /// range, knockback and spread; and a module count line for multi-module volleys.
        /// </summary>
        private void AppendDropInfoGunStats(StringBuilder stats, Gun gun)
        {
            ProjectileModule module = gun.DefaultModule;
            if (module == null)
            {
                // Without a default module nothing is appended and stats is left as given.
                return;
            }
            stats.Append(DropInfoTextGunClass(gun.gunClass)).Append(" | DPS ")
                 .Append(DropInfoNumber(DropInfoEstimatedDps(gun))).Append(" (")
                 .Append(DropInfoTextEstimated()).Append(')')
                 .Append(" | ").Append(DropInfoTextDamage()).Append(' ')
                 .Append(DropInfoGunDamageValues(gun, module));
            stats.Append('\n');
            // Clip size is computed for the gun's current owner; zero or less omits the magazine
            // segment, so that line opens with reserve ammo.
            int magazine = module.GetModNumberOfShotsInClip(gun.CurrentOwner);
            if (magazine > 0)
            {
                stats.Append(DropInfoTextMagazine()).Append(' ').Append(magazine).Append(" | ");
            }
            // Infinite ammo shows the infinite label instead of AdjustedMaxAmmo.
            stats.Append(DropInfoTextReserveAmmo()).Append(' ')
                 .Append(gun.InfiniteAmmo ? DropInfoTextInfinite() : DropInfoNumber(gun.AdjustedMaxAmmo))
                 .Append(" | ").Append(DropInfoTextReload()).Append(' ')
                 .Append(DropInfoNumber(gun.AdjustedReloadTime)).Append('s');
            // These stay zero when no usable projectile is found, and then display as zero.
            float speed = 0f;
            float range = 0f;
            float knockback = 0f;
            int projectileCount = 0;
            // Charged modules describe a single stats projectile rather than averaging every
            // charge level.
            if (module.shootStyle == ProjectileModule.ShootStyle.Charged)
            {
                Projectile fullCharge = DropInfoStatsProjectile(module);
                if (fullCharge != null && fullCharge.baseData != null)
                {
                    speed = fullCharge.baseData.speed;
                    range = fullCharge.baseData.range;
                    knockback = fullCharge.baseData.force;
                    projectileCount = 1;
                }
            }
            else
            {
                // Other styles sum over projectiles that have base data and divide afterwards:
                // speeds 20 and 30 give 25.
                for (int projectileIndex = 0; projectileIndex < module.projectiles.Count; projectileIndex++)
                {
                    Projectile item = module.projectiles[projectileIndex];
                    if (item == null || item.baseData == null)
                    {
                        continue;
                    }
                    speed += item.baseData.speed;
                    range += item.baseData.range;
                    knockback += item.baseData.force;
                    projectileCount++;
                }
            }
            // The guard avoids dividing by zero when the list is empty or every entry was skipped.
            if (projectileCount > 0)
            {
                float projectileDivisor = projectileCount;
                speed /= projectileDivisor;
                range /= projectileDivisor;
                knockback /= projectileDivisor;
            }
            // cooldownTime is shown raw, with a seconds suffix.
            stats.Append('\n').Append(DropInfoTextFireInterval()).Append(' ')
                 .Append(DropInfoNumber(module.cooldownTime)).Append('s');
            if (module.shootStyle == ProjectileModule.ShootStyle.Burst)
            {
                stats.Append(" | ").Append(DropInfoTextBurst()).Append(' ')
                     .Append(module.burstShotCount).Append(" | ").Append(DropInfoTextBurstInterval())
                     .Append(' ').Append(DropInfoNumber(module.burstCooldownTime)).Append('s');
            }
            if (module.shootStyle == ProjectileModule.ShootStyle.Charged)
            {
                // Charge time is the module's longest charge, matching the value added to the
                // interval in DropInfoModuleShotsPerSecond.
                stats.Append(" | ").Append(DropInfoTextCharge()).Append(' ')
                     .Append(DropInfoNumber(module.LongestChargeTime)).Append('s');
            }
            stats.Append(" | ").Append(DropInfoTextProjectileSpeed()).Append(' ').Append(DropInfoNumber(speed));
            stats.Append('\n').Append(DropInfoTextRange()).Append(' ').Append(DropInfoNumber(range));
            stats.Append(" | ").Append(DropInfoTextKnockback()).Append(' ').Append(DropInfoNumber(knockback));
            stats.Append(" | ").Append(DropInfoTextSpread()).Append(' ')
                 .Append(DropInfoNumber(module.angleVariance));
            // The module count line appears for any volley with more than one module, tiered ones
            // included, unlike the damage sum which skips tiered volleys.
            if (gun.Volley != null && gun.Volley.projectiles.Count > 1)
            {
                stats.Append('\n').Append(DropInfoTextModules()).Append(' ').Append(gun.Volley.projectiles.Count);
            }
        }

        /// <summary>
        /// Estimated shots per second including charge time: for charged
        /// modules the longest charge time is added to each shot's interval.
        /// </summary>
        private static float DropInfoModuleShotsPerSecond(ProjectileModule module, float reloadTime)
        {
            // Baseline rate from the game's own estimate, given the gun's adjusted reload time.
            float rateOnly = module.GetEstimatedShotsPerSecond(reloadTime);
            if (module.shootStyle != ProjectileModule.ShootStyle.Charged)
            {
                return rateOnly;
            }
            // Modules with no positive charge time keep the baseline rate.
            float chargeTime = module.LongestChargeTime;
            if (chargeTime <= 0f)
            {
                return rateOnly;
            }
            // Charge time is added to the seconds per shot before inverting: 2 shots/s (0.5 s)
            // with a 1.5 s charge gives 1/(0.5+1.5) = 0.5 shots/s. A non-positive baseline returns
            // 0 instead of dividing by it.
            return rateOnly > 0f ? 1f / (1f / rateOnly + chargeTime) : 0f;
        }

        /// <summary>
        /// Estimated DPS of a gun: beam modules count their damage directly,
        /// other modules multiply per-shot damage by the estimated shot rate;
        /// non-tier volleys sum every module.
        /// </summary>
        private float DropInfoEstimatedDps(Gun gun)
        {
            ProjectileModule module = gun.DefaultModule;
            if (module == null)
            {
                // Without a default module the DPS line shows 0.
                return 0f;
            }
            // No volley or a tiered volley uses only the default module; any other volley, even
            // one with a single module, goes through the summing loop.
            if (gun.Volley == null || gun.Volley.ModulesAreTiers)
            {
                float damage;
                DropInfoGunDamageText(module, out damage);
                if (module.shootStyle == ProjectileModule.ShootStyle.Beam)
                {
                    return damage;
                }
                return damage * DropInfoModuleShotsPerSecond(module, gun.AdjustedReloadTime);
            }
            // Each module contributes beam damage as-is or per-shot damage times its shot rate: a
            // 10-damage module at 2 shots/s plus a beam of 15 gives 35.
            float dps = 0f;
            for (int i = 0; i < gun.Volley.projectiles.Count; i++)
            {
                ProjectileModule volleyModule = gun.Volley.projectiles[i];
                if (volleyModule == null)
                {
                    continue;
                }
                float damage;
                DropInfoGunDamageText(volleyModule, out damage);
                dps += volleyModule.shootStyle == ProjectileModule.ShootStyle.Beam
                    ? damage
                    : damage * DropInfoModuleShotsPerSecond(volleyModule, gun.AdjustedReloadTime);
            }
            return dps;
        }

        /// <summary>
        /// The hovered pickup's synergies from the SynergyManager: each entry
        /// shows its name and the other pickups it needs, marked when active
        /// for the local player. Up to 6 entries, the rest folded into a
        /// count line so long lists stay readable.
        /// </summary>
        private string DropInfoSynergyText(PickupObject pickup)
        {
            // Each lookup tolerates a missing manager, database or synergy array, and the method
            // then returns an empty string.
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            AdvancedSynergyDatabase database = manager != null ? manager.SynergyManager : null;
            AdvancedSynergyEntry[] synergies = database != null ? database.synergies : null;
            if (synergies == null || pickup == null)
            {
                return "";
            }
            PlayerController primary = manager.PrimaryPlayer;
            PlayerController secondary = manager.SecondaryPlayer;
            // Active synergy indices come from the primary player only; without one, no entry is
            // marked active.
            List<int> active = primary != null ? primary.ActiveExtraSynergies : null;
            StringBuilder text = new StringBuilder();
            int shown = 0;
            int overflow = 0;
            for (int i = 0; i < synergies.Length; i++)
            {
                AdvancedSynergyEntry entry = synergies[i];
                // Skips null, inactive and demoted entries, and entries whose four id lists never
                // mention the pickup.
                if (entry == null ||
                    entry.ActivationStatus == SynergyEntry.SynergyActivation.INACTIVE ||
                    entry.ActivationStatus == SynergyEntry.SynergyActivation.DEMOTED ||
                    !DropInfoSynergyContains(entry, pickup.PickupObjectId))
                {
                    continue;
                }
                string name = DropInfoSynergyName(entry);
                string needs = DropInfoSynergyNeeds(entry, pickup.PickupObjectId);
                // An entry with neither a resolved name nor any nameable other component adds
                // nothing and is not counted.
                if (name.Length == 0 && needs.Length == 0)
                {
                    continue;
                }
                // After six shown entries the rest only raise overflow: nine matches give six
                // lines and a final line with the count 3.
                if (shown >= 6)
                {
                    overflow++;
                    continue;
                }
                if (shown > 0)
                {
                    text.Append('\n');
                }
                text.Append(DropInfoTextSynergy()).Append(' ');
                if (name.Length > 0)
                {
                    text.Append(name);
                }
                if (needs.Length > 0)
                {
                    if (name.Length > 0)
                    {
                        text.Append(' ');
                    }
                    text.Append('(').Append(needs).Append(')');
                }
                // The array index i is passed because ActiveExtraSynergies holds indices into this
                // synergies array.
                if (DropInfoSynergyActive(entry, i, active, primary, secondary))
                {
                    text.Append(' ').Append(DropInfoTextSynergyActive());
                }
                shown++;
            }
            if (overflow > 0)
            {
                text.Append('\n').Append(DropInfoTextSynergyMore()).Append(' ').Append(overflow);
            }
            return text.ToString();
        }

        /// <summary>
        /// Whether the synergy is listed in the ActiveExtraSynergies index
        /// list and also passes the runtime check on primary/secondary.
        /// </summary>
        private static bool DropInfoSynergyActive(AdvancedSynergyEntry entry, int index,
            List<int> active, PlayerController primary, PlayerController secondary)
        {
            // Both checks must pass: the index is in the active list and SynergyIsActive agrees;
            // an exception from that check counts as inactive so drawing carries on.
            if (active == null || !active.Contains(index))
            {
                return false;
            }
            try
            {
                return entry.SynergyIsActive(primary, secondary);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A pickup counts as part of a synergy if its id is in any mandatory or optional gun or
        /// item list; null lists count as not containing it.
        /// </summary>
        private static bool DropInfoSynergyContains(AdvancedSynergyEntry entry, int pickupId)
        {
            return DropInfoSynergyListContains(entry.MandatoryGunIDs, pickupId) ||
                   DropInfoSynergyListContains(entry.MandatoryItemIDs, pickupId) ||
                   DropInfoSynergyListContains(entry.OptionalGunIDs, pickupId) ||
                   DropInfoSynergyListContains(entry.OptionalItemIDs, pickupId);
        }

        private static bool DropInfoSynergyListContains(List<int> ids, int pickupId)
        {
            return ids != null && ids.Contains(pickupId);
        }

        private static string DropInfoSynergyName(AdvancedSynergyEntry entry)
        {
            // Entries without a name key yield an empty name, which callers combine with the needs
            // text to decide whether to show the entry.
            if (string.IsNullOrEmpty(entry.NameKey))
            {
                return "";
            }
            try
            {
                // Results that are empty or start with '#' are treated as unresolved and give an
                // empty name, as does any exception from the lookup.
                string name = StringTableManager.GetSynergyString(entry.NameKey, 0);
                if (!string.IsNullOrEmpty(name) && name[0] != '#')
                {
                    return name;
                }
            }
            catch (Exception)
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// Mandatory/optional pickup names besides the hovered item itself.
        /// </summary>
        private string DropInfoSynergyNeeds(AdvancedSynergyEntry entry, int ownId)
        {
            // Gun and item ids merge into one deduplicated list per kind, excluding the hovered
            // pickup's own id: mandatory ids {own, 12, 34} leave {12, 34}.
            List<int> mandatory = new List<int>();
            DropInfoSynergyAddIds(mandatory, entry.MandatoryGunIDs, ownId);
            DropInfoSynergyAddIds(mandatory, entry.MandatoryItemIDs, ownId);
            List<int> optional = new List<int>();
            DropInfoSynergyAddIds(optional, entry.OptionalGunIDs, ownId);
            DropInfoSynergyAddIds(optional, entry.OptionalItemIDs, ownId);
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController primary = manager != null ? manager.PrimaryPlayer : null;
            PlayerController secondary = manager != null ? manager.SecondaryPlayer : null;
            StringBuilder text = new StringBuilder();
            // Mandatory names are joined with " + "; optional names follow the any-label and are
            // joined with " / ".
            DropInfoSynergyAppendNames(text, mandatory, " + ", primary, secondary);
            if (optional.Count > 0)
            {
                // The " | " separator is written only when mandatory names were written before it.
                if (text.Length > 0)
                {
                    text.Append(" | ");
                }
                text.Append(DropInfoTextSynergyAny()).Append(' ');
                DropInfoSynergyAppendNames(text, optional, " / ", primary, secondary);
            }
            return text.ToString();
        }

        /// <summary>
        /// Appends at most three resolved names; ids whose name resolves to empty are skipped
        /// without counting, and a fourth resolved name writes " …" and stops. Returns how many
        /// names were written.
        /// </summary>
        private static int DropInfoSynergyAppendNames(StringBuilder into, List<int> ids, string separator,
            PlayerController primary, PlayerController secondary)
        {
            int shown = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                string name = DropInfoSynergyPickupName(ids[i]);
                if (name.Length == 0)
                {
                    continue;
                }
                if (shown >= 3)
                {
                    into.Append(" …");
                    break;
                }
                if (shown > 0)
                {
                    into.Append(separator);
                }
                into.Append(name);
                // Either player owning the component adds the owned tag right after its name.
                if (DropInfoPlayerOwnsPickup(primary, ids[i]) || DropInfoPlayerOwnsPickup(secondary, ids[i]))
                {
                    // Any non-null value stored under this app-domain key selects the English tag;
                    // otherwise the Chinese tag is used.
                    var ownedUi = System.AppDomain.CurrentDomain.GetData("ETGM_UI_EN");
                    into.Append(ownedUi != null ? "[Owned]" : "[已有]");
                }
                shown++;
            }
            return shown;
        }

        /// <summary>
        /// Whether a synergy component is one the player already owns.
        /// </summary>
        private static bool DropInfoPlayerOwnsPickup(PlayerController player, int pickupId)
        {
            // A null player or negative id never counts as owned.
            if (player == null || pickupId < 0)
            {
                return false;
            }
            // Searches guns, then passive items, then active items, returning true on the first
            // PickupObjectId match and skipping null slots.
            if (player.inventory != null && player.inventory.AllGuns != null)
            {
                var guns = player.inventory.AllGuns;
                for (int i = 0; i < guns.Count; i++)
                {
                    if (guns[i] != null && guns[i].PickupObjectId == pickupId)
                    {
                        return true;
                    }
                }
            }
            if (player.passiveItems != null)
            {
                for (int i = 0; i < player.passiveItems.Count; i++)
                {
                    if (player.passiveItems[i] != null && player.passiveItems[i].PickupObjectId == pickupId)
                    {
                        return true;
                    }
                }
            }
            if (player.activeItems != null)
            {
                for (int i = 0; i < player.activeItems.Count; i++)
                {
                    if (player.activeItems[i] != null && player.activeItems[i].PickupObjectId == pickupId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Appends each id that is not ownId and not yet present, keeping first-seen order; a null
        /// source list adds nothing.
        /// </summary>
        private static void DropInfoSynergyAddIds(List<int> into, List<int> ids, int ownId)
        {
            if (ids == null)
            {
                return;
            }
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] != ownId && !into.Contains(ids[i]))
                {
                    into.Add(ids[i]);
                }
            }
        }

        private static string DropInfoSynergyPickupName(int pickupId)
        {
            try
            {
                // A missing pickup or any exception from the database lookup gives an empty name,
                // which callers treat as skip this id.
                PickupObject pickup = PickupObjectDatabase.GetById(pickupId);
                return pickup != null ? DropInfoName(pickup) : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Hash of the equipped gun's stat inputs, so the card refreshes when
        /// magazine size, reserve ammo, reload, gun class, price, fire mode or
        /// volley modules change. Price is left out for special and excluded
        /// quality pickups.
        /// </summary>
        private int DropInfoGunStatsSignature(Gun gun)
        {
            // A null gun and a gun without a default module both yield 0.
            if (gun == null)
            {
                return 0;
            }
            ProjectileModule module = gun.DefaultModule;
            if (module == null)
            {
                return 0;
            }
            // Each input is folded in as signature * 31 + value; float inputs go through
            // GetHashCode, so any change in their bit pattern changes that term.
            int signature = module.GetHashCode();
            signature = signature * 31 + gun.ClipCapacity;
            signature = signature * 31 + gun.AdjustedMaxAmmo;
            signature = signature * 31 + gun.AdjustedReloadTime.GetHashCode();
            signature = signature * 31 + (int)gun.gunClass;
            // Price joins the hash only for qualities other than EXCLUDED and SPECIAL.
            if (gun.quality != PickupObject.ItemQuality.EXCLUDED &&
                gun.quality != PickupObject.ItemQuality.SPECIAL)
            {
                signature = signature * 31 + gun.PurchasePrice;
            }
            signature = signature * 31 + (int)module.shootStyle;
            // Projectile and charge list counts are included so that adding or removing entries
            // moves the value.
            signature = signature * 31 + module.projectiles.Count;
            signature = signature * 31 + module.chargeProjectiles.Count;
            signature = signature * 31 +
                        (gun.Volley != null ? gun.Volley.GetHashCode() : 0);
            signature = signature * 31 + (gun.Volley != null ? gun.Volley.projectiles.Count : 0);
            signature = signature * 31 + (gun.InfiniteAmmo ? 1 : 0);
            if (gun.Volley != null)
            {
                // Each non-null volley module adds its cooldown time and its own hash code; null
                // modules are skipped.
                for (int i = 0; i < gun.Volley.projectiles.Count; i++)
                {
                    ProjectileModule volleyModule = gun.Volley.projectiles[i];
                    if (volleyModule == null)
                    {
                        continue;
                    }
                    signature = signature * 31 + volleyModule.cooldownTime.GetHashCode();
                    signature = signature * 31 + volleyModule.GetHashCode();
                }
            }
            return signature;
        }

        /// <summary>
        /// Each exit path ends with EmitDropInfoLine, and each path that draws no card records an
        /// all-zero rect, except when the interactable panel drew in its place.
        /// </summary>
        private void DrawDropInfoPanel()
        {
            float scale = HudScale();
            // Gate closed: the icon is cleared and the visible flag reset without an off log line.
            if (!DropInfoPanelGate())
            {
                ClearDropInfoIcon();
                dropInfoVisible = false;
                RecordDropInfoRect(0, 0, 0, 0, scale);
                EmitDropInfoLine();
                return;
            }
            // Styles must exist before syncing the row and measuring text with them.
            EnsureDropInfoStyles(scale);
            SyncDropInfoRow(scale);
            // No row: log the off transition (capped at 8), then let the interactable panel use
            // the space.
            if (dropInfoRow == null)
            {
                ClearDropInfoIcon();
                if (dropInfoVisible)
                {
                    dropInfoVisible = false;
                    if (dropInfoDisappearLogs < 8)
                    {
                        dropInfoDisappearLogs++;
                        LogBoth("DROP-INFO off reason=no-candidate");
                    }
                }
                if (!DrawInteractableInfoPanel(scale))
                {
                    RecordDropInfoRect(0, 0, 0, 0, scale);
                }
                EmitDropInfoLine();
                return;
            }
            if (dropInfoVisual == null)
            {
                // The visual model is parsed from the row only when none is cached.
                dropInfoVisual = BuildDropInfoVisual(dropInfoRow);
            }
            dropInfoDraws++;
            // All sizes are scaled by the HUD scale; bar is the rounded scale, at least 1: scale
            // 1.6 gives 2-pixel lines.
            float pad = 10f * scale;
            float bar = Mathf.Max(1f, Mathf.Round(scale));
            Vector2 origin = HudOrigin();
            float x = origin.x + pad;
            // The panel top defaults to 288 * scale below the HUD origin; when the team vitals
            // report a bottom, it sits 8 * scale under that instead.
            float y = origin.y + DropInfoPanelTopOffset * scale;
            float vitalsBottom = TeamVitalsBottom();
            if (vitalsBottom > 0f)
            {
                y = origin.y + vitalsBottom + 8f * scale;
            }
            // availableHeight is the screen left below the top minus bottom padding; width is the
            // smaller of 400 * scale and the space right of x. At scale 1 on a 1920-wide screen
            // with x 10 that gives 400.
            float availableHeight = Mathf.Max(0f, Screen.height - pad - y);
            float width = Mathf.Min(DropInfoPanelMaxWidth * scale,
                Mathf.Max(0f, Screen.width - x - pad));
            // Under 180 * scale wide or 90 * scale tall, no card is drawn.
            if (width < 180f * scale || availableHeight < 90f * scale)
            {
                ClearDropInfoIcon();
                RecordDropInfoRect(0, 0, 0, 0, scale);
                EmitDropInfoLine();
                return;
            }
            float icon = 40f * scale;
            float iconGap = 10f * scale;
            // The header text column is the width minus both paddings, the icon and its gap, but
            // never below 40.
            float textWidth = Mathf.Max(40f, width - pad * 2f - icon - iconGap);
            string badgeText = DropInfoHeaderTag();
            // The badge gets 12 * scale of padding; the name keeps a 6 * scale gap to the badge
            // but never shrinks below 48 * scale.
            float badgeWidth = badgeText.Length > 0
                ? MeasureDropInfoWidth(dropInfoBadgeStyle, badgeText) + 12f * scale : 0f;
            float badgeHeight = badgeText.Length > 0
                ? DropInfoLineHeight(dropInfoBadgeStyle) + 2f * scale : 0f;
            float nameWidth = badgeWidth > 0f
                ? Mathf.Max(48f * scale, textWidth - badgeWidth - 6f * scale) : textWidth;
            // Fills the header name and badge heights and the badge list read just below.
            SyncDropInfoHeader(textWidth, nameWidth, scale);
            float gapHeight = dropInfoHeaderBadges.Count > 0 ? 4f * scale : 0f;
            float textHeight = dropInfoHeaderNameHeight + gapHeight + dropInfoHeaderBadgesHeight;
            // Header height is the larger of the icon and the stacked text; panelTop marks where
            // the header band ends and its separator line is drawn.
            float headerHeight = Mathf.Max(icon, textHeight);
            float headerTop = 8f * scale;
            float panelTop = pad + headerHeight + headerTop;
            float hintHeight = DropInfoLineHeight(dropInfoHintStyle);
            float scrollCueHeight = DropInfoLineHeight(dropInfoScrollCueStyle) + 6f * scale;
            bool cyclableList = pickupHighlightCandidates.Count >= 2;
            string unitsShareText = dropInfoRow.pickup != null
                ? DropInfoShareHintText(dropInfoRow.pickup) : "";
            // On a short safe band the cycle hint and the share line are dropped.
            if (availableHeight < 150f * scale)
            {
                cyclableList = false;
                unitsShareText = "";
            }
            // Share text width leaves out both paddings and the accent stripe beside it.
            float shareInner = width - pad * 2f - 4f * bar;
            float shareExtra = unitsShareText.Length > 0 ? 8f * scale : 0f;
            float shareHeight = unitsShareText.Length > 0
                ? DropInfoTextHeight(dropInfoShareStyle, unitsShareText, shareInner) +
                  pad * 1.4f
                : 0f;
            float cycleBandExtra = cyclableList ? hintHeight + 10f * scale : 0f;
            // contentFrame is the vertical space outside the detail area: header, separator, gap,
            // and either the cycle band or bottom padding.
            float contentTop = panelTop + bar + headerTop;
            float contentFrame = contentTop + (cyclableList ? cycleBandExtra : pad);
            float moduleCap = DropInfoPanelMaxHeight * scale;
            // The panel may only grow into the height left after the share band, and never beyond
            // 560 * scale.
            float visualMax = Mathf.Min(availableHeight - shareExtra - shareHeight, moduleCap);
            float visualContentWidth = Mathf.Max(40f, width - pad * 2f);
            // Layout is measured at full width first; if it overflows, it is measured again at the
            // narrower width that reserves 14 * scale for scrolling, since narrower wrapping can
            // be taller.
            DropInfoLayoutDetails(visualContentWidth, scale);
            float visualFullHeight = dropInfoVisualLayout != null
                ? dropInfoVisualLayout.totalHeight : 0f;
            float scrollWidthReserve = 14f * scale;
            // The detail area scrolls once the content exceeds the room left inside the frame,
            // with 1 unit of tolerance.
            bool scrollable = visualFullHeight >
                visualMax - contentFrame - 1f;
            float contentWidth = scrollable
                ? Mathf.Max(40f, visualContentWidth - scrollWidthReserve)
                : visualContentWidth;
            if (scrollable)
            {
                DropInfoLayoutDetails(contentWidth, scale);
                visualFullHeight = dropInfoVisualLayout != null
                    ? dropInfoVisualLayout.totalHeight : 0f;
            }
            else
            {
                scrollCueHeight = 0f;
            }
            // The minimum card is the frame, the scroll cue and two sub-style lines; if even that
            // does not fit, nothing is drawn.
            float panelInnerHeight = DropInfoLineHeight(dropInfoSubStyle) * 2f;
            if (visualMax < contentFrame + scrollCueHeight + panelInnerHeight)
            {
                // The card cannot fit in the safe band at this HUD scale:
                // skip the frame entirely.
                ClearDropInfoIcon();
                RecordDropInfoRect(0, 0, 0, 0, scale);
                EmitDropInfoLine();
                return;
            }
            // Clamp to the safe band.
            float panelHeight = Mathf.Min(visualMax,
                contentFrame + scrollCueHeight + visualFullHeight + 2f * scale);
            Rect panelRect = new Rect(x, y, width, panelHeight);
            // The rect is recorded in rounded pixels before any drawing.
            RecordDropInfoRect(Mathf.RoundToInt(panelRect.x), Mathf.RoundToInt(panelRect.y),
                Mathf.RoundToInt(panelRect.width), Mathf.RoundToInt(panelRect.height), scale);
            UiTheme.Panel(panelRect, UiTheme.WithAlpha(UiTheme.Surface, 0.96f),
                UiTheme.Brass, scale);
            // The header band is inset by two bar widths on each side and ends at panelTop.
            Rect topBar = new Rect(panelRect.x + bar * 2f, panelRect.y + bar * 2f,
                panelRect.width - bar * 4f, Mathf.Max(0f, panelTop - bar * 2f));
            UiTheme.Fill(topBar, UiTheme.WithAlpha(UiTheme.Band, 0.94f));
            UiTheme.Fill(new Rect(panelRect.x + bar * 2f, panelRect.y + panelTop,
                panelRect.width - bar * 4f, bar), UiTheme.Line);
            // Icon and text block are each centered vertically within the header height.
            float iconTop = panelRect.y + pad + Mathf.Max(0f, (headerHeight - icon) * 0.5f);
            Rect iconRect = new Rect(panelRect.x + pad, iconTop, icon, icon);
            UiTheme.Fill(iconRect, UiTheme.Backdrop);
            UiTheme.Frame(iconRect, UiTheme.WithAlpha(dropInfoRow.qualityColor, 0.85f), bar);
            float iconInset = 3f * scale;
            DrawDropInfoIcon(dropInfoRow, new Rect(iconRect.x + iconInset, iconRect.y + iconInset,
                Mathf.Max(4f, iconRect.width - iconInset * 2f),
                Mathf.Max(4f, iconRect.height - iconInset * 2f)));
            float textLeft = iconRect.xMax + iconGap;
            float textTop = panelRect.y + pad +
                            Mathf.Max(0f, (headerHeight - textHeight) * 0.5f);
            if (badgeText.Length > 0)
            {
                // The badge is right-aligned at the panel's inner padding and top-aligned with the
                // header text.
                Rect badgeRect = new Rect(panelRect.xMax - pad - badgeWidth, textTop,
                    badgeWidth, badgeHeight);
                UiTheme.Fill(badgeRect, UiTheme.SurfaceRaised);
                UiTheme.Frame(badgeRect, UiTheme.Border, bar);
                UiSkin.ShadowLabel(badgeRect, badgeText, dropInfoBadgeStyle);
            }
            // The name style is shared, so its color is set from the row's quality on every draw.
            dropInfoNameStyle.normal.textColor = dropInfoRow.qualityColor;
            UiSkin.ShadowLabel(new Rect(textLeft, textTop, nameWidth, dropInfoHeaderNameHeight),
                dropInfoHeaderDisplayName, dropInfoNameStyle);
            DrawDropInfoHeaderBadges(textLeft,
                textTop + dropInfoHeaderNameHeight + gapHeight, bar, scale);
            float contentY = panelRect.y + contentTop;
            // The cycle band occupies the bottom of the panel, the scroll cue sits directly above
            // it, and scrolled content stops 2 * scale above the cue.
            float cycleBandTop = panelRect.yMax - (cyclableList ? cycleBandExtra : pad);
            float cueY = cycleBandTop - scrollCueHeight;
            float contentHeight = Mathf.Max(0f, (scrollable ? cueY - 2f * scale : cycleBandTop) - contentY);
            Rect detailRect = new Rect(panelRect.x + pad, contentY, visualContentWidth, contentHeight);
            DrawDropInfoDescription(detailRect, scale);
            if (scrollable && scrollCueHeight > 0f)
            {
                Rect cueRect = new Rect(panelRect.x + pad, cueY, visualContentWidth, scrollCueHeight);
                UiTheme.Fill(cueRect, UiTheme.WithAlpha(UiTheme.Band, 0.85f));
                // The down-arrow cue stays until the offset is within 2 units of the maximum
                // scroll, after which the end text shows in the faint color.
                float maxScroll = Mathf.Max(0f, visualFullHeight - contentHeight);
                bool remaining = dropInfoScroll.y < maxScroll - 2f;
                string scrollCue = remaining
                    ? "▼ " + DropInfoTextLabel(DropInfoLabel.Scroll)
                    : MenuText("▲ End of Entry", "▲ 已到底部");
                dropInfoScrollCueStyle.normal.textColor = remaining
                    ? UiTheme.Brass : UiTheme.Faint;
                UiSkin.ShadowLabel(cueRect, scrollCue, dropInfoScrollCueStyle);
            }
            // Cycle hint line at the bottom of the panel, then the share line below it.
            string hideHint = DropInfoHideHintText();
            // The hint band draws a separator line, then the cycle hint, joined with " · " to the
            // hide hint when one exists.
            if (cyclableList)
            {
                UiTheme.Fill(new Rect(panelRect.x + pad, cycleBandTop, visualContentWidth, bar),
                    UiTheme.Line);
                Rect hintRect = new Rect(panelRect.x + pad, cycleBandTop + 4f * scale,
                    visualContentWidth, hintHeight);
                dropInfoHintStyle.normal.textColor = UiTheme.Muted;
                string hintToken = !string.IsNullOrEmpty(hideHint)
                    ? DropInfoTextCycleHint() + " · " + hideHint
                    : DropInfoTextCycleHint();
                UiSkin.ShadowLabel(hintRect, hintToken, dropInfoHintStyle);
            }
            if (unitsShareText.Length > 0)
            {
                // The share band is drawn below the panel, shareExtra lower; its height was
                // already subtracted from visualMax, so it fits in the available height.
                Rect shareRect = new Rect(panelRect.x, panelRect.yMax + shareExtra,
                    panelRect.width, shareHeight);
                UiTheme.Panel(shareRect, UiTheme.WithAlpha(UiTheme.SurfaceRaised, 0.96f),
                    UiTheme.BrassBright, scale);
                UiTheme.Fill(new Rect(shareRect.x + bar * 4f, shareRect.y + bar * 4f,
                    bar * 2f, shareRect.height - bar * 8f), UiTheme.BrassBright);
                UiSkin.ShadowLabel(new Rect(shareRect.x + pad + bar * 4f,
                    shareRect.y + pad * 0.7f, shareInner,
                    shareRect.height - pad * 1.4f), unitsShareText, dropInfoShareStyle);
            }
            // The on log is written once per transition from hidden, at most 8 times.
            if (!dropInfoVisible)
            {
                dropInfoVisible = true;
                if (dropInfoAppearLogs < 8)
                {
                    dropInfoAppearLogs++;
                    LogBoth("DROP-INFO on name=" + dropInfoRow.name +
                        " id=" + dropInfoRow.pickupId +
                        " dist=" + dropInfoRow.distance.ToString("F2") +
                        " sel=" + DropInfoSelectionText() +
                        " mode=" + (pickupHighlightManual ? "manual" : "auto"));
                }
            }
            EmitDropInfoLine();
        }

        private bool DropInfoPanelGate()
        {
            // The card is hidden while disabled, without a game manager, while loading or paused,
            // with the fullscreen minimap, during a personal pause, while the Ammonomicon is open
            // or opening, while a panel is open, or once settlement is pending or finalized.
            if (!DropInfoEnabled)
            {
                return false;
            }
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.IsLoadingLevel || manager.IsPaused)
            {
                return false;
            }
            if (Minimap.HasInstance && Minimap.Instance != null && Minimap.Instance.IsFullscreen)
            {
                return false;
            }
            if (personalPauseActive)
            {
                return false;
            }
            if (AmmonomiconController.HasInstance && AmmonomiconController.Instance != null)
            {
                if (AmmonomiconController.Instance.IsOpen || AmmonomiconController.Instance.IsOpening)
                {
                    return false;
                }
            }
            return !panelOpen && !settlementPending && !settlementFinalized;
        }

        /// <summary>
        /// Header badge text: the panel title (unless it is the plain default
        /// title) plus the cycle position while 2+ candidates are alive.
        /// </summary>
        private string DropInfoHeaderTag()
        {
            // A title counts only when non-empty and not one of the two plain default titles, one
            // per language.
            string title = DropInfoTextTitle();
            bool hasTitle = !string.IsNullOrEmpty(title) && title != "掉落物" && title != "Drop";
            // The suffix is added only when two or more candidates can be cycled; the tag is title
            // and suffix joined by " · ", either one alone, or empty.
            string suffix = pickupHighlightCandidates.Count >= 2 ? DropInfoSelectionText() : "";
            if (hasTitle && suffix.Length > 0)
            {
                return title + " · " + suffix;
            }
            if (hasTitle)
            {
                return title;
            }
            return suffix;
        }

        /// <summary>
        /// Parses the row's field set into section/row draw data with the
        /// localized labels.
        /// </summary>
        private DropInfoVisualModel BuildDropInfoVisual(DropInfoRow row)
        {
            // Labels are read when the model is built, so the model keeps the texts current at
            // that moment.
            DropInfoVisualLabels labels = new DropInfoVisualLabels();
            labels.typeLabel = DropInfoTextTypeLabel();
            labels.qualityLabel = DropInfoTextQualityLabel();
            labels.summaryLabel = DropInfoTextLabel(DropInfoLabel.Summary);
            labels.gunSummaryLabel = DropInfoTextGunSummary();
            labels.descriptionLabel = DropInfoTextLabel(DropInfoLabel.Description);
            labels.estimatedLabel = DropInfoTextEstimated();
            labels.damageLabel = DropInfoTextDamage();
            labels.magazineLabel = DropInfoTextMagazine();
            labels.reserveAmmoLabel = DropInfoTextReserveAmmo();
            labels.reloadLabel = DropInfoTextReload();
            labels.fireIntervalLabel = DropInfoTextFireInterval();
            labels.burstLabel = DropInfoTextBurst();
            labels.burstIntervalLabel = DropInfoTextBurstInterval();
            labels.chargeLabel = DropInfoTextCharge();
            labels.projectileSpeedLabel = DropInfoTextProjectileSpeed();
            labels.rangeLabel = DropInfoTextRange();
            labels.knockbackLabel = DropInfoTextKnockback();
            labels.spreadLabel = DropInfoTextSpread();
            labels.modulesLabel = DropInfoTextModules();
            labels.priceLabel = DropInfoTextPrice();
            labels.saleLabel = DropInfoTextSale();
            labels.unsellableLabel = DropInfoTextUnsellable();
            labels.usesLabel = DropInfoTextUses();
            labels.roomCooldownLabel = DropInfoTextRoomCooldown();
            labels.timeCooldownLabel = DropInfoTextTimeCooldown();
            labels.damageCooldownLabel = DropInfoTextDamageCooldown();
            labels.synergyLabel = DropInfoTextSynergy();
            labels.synergyMoreLabel = DropInfoTextSynergyMore();
            labels.synergyActiveLabel = DropInfoTextSynergyActive();
            // The parser gets the row's quality, type, stats, synergy, description and notes along
            // with the labels.
            return DropInfoVisualParser.Parse(row.quality, row.type, row.stats, row.synergy,
                row.description, row.note, row.itemNote, labels);
        }
    }
}
