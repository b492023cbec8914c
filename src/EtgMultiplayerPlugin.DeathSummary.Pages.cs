/*
 * Fills the game's death-summary pages with per-slot multiplayer statistics and equipment, and
 * lets the viewer cycle between player slots with the arrow or A/D keys. Harmony hooks on the page
 * renderer and death-page initializer capture the equipment sprites, tag each sprite with a player
 * slot, and trigger an immediate tick. TickDeathSummary then binds the open pages and calls
 * ApplyDeathSummary. ApplyDeathSummary resolves the slot list and current slot, writes the left
 * page's labels and shows only the right-page sprites of the chosen slot. During page
 * initialization the game type can be switched to two-player co-op with a substitute second
 * player, and the postfix restores it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Maps a character to the portrait sprite name that is embedded in label markup; any
        /// character without a case, Cosmonaut included, gets the same sprite as the default.
        /// </summary>
        private static string DeathSummaryPortrait(PlayableCharacters identity)
        {
            switch (identity)
            {
                case PlayableCharacters.Convict: return "coop_page_death_jailbird_001";
                case PlayableCharacters.Cosmonaut: return "coop_page_death_cultist_001";
                case PlayableCharacters.Guide: return "coop_page_death_scholar_001";
                case PlayableCharacters.Ninja: return "coop_page_death_ninja_001";
                case PlayableCharacters.Pilot: return "coop_page_death_rogue_001";
                case PlayableCharacters.Robot: return "coop_page_death_robot_001";
                case PlayableCharacters.Soldier: return "coop_page_death_marine_001";
                case PlayableCharacters.Bullet: return "coop_page_death_bullet_001";
                case PlayableCharacters.Eevee: return "coop_page_death_eevee_001";
                case PlayableCharacters.Gunslinger: return "coop_page_death_slinger_001";
                default: return "coop_page_death_cultist_001";
            }
        }

        /// <summary>
        /// Returns a localization key for the character's short name; ShortNameOf resolves it and
        /// falls back to DeathSummaryChineseShortName when the key does not resolve.
        /// </summary>
        private static string DeathSummaryShortName(PlayableCharacters identity)
        {
            switch (identity)
            {
                case PlayableCharacters.Convict: return "#CHAR_CONVICT_SHORT";
                case PlayableCharacters.Guide: return "#CHAR_GUIDE_SHORT";
                case PlayableCharacters.Soldier: return "#CHAR_MARINE_SHORT";
                case PlayableCharacters.Pilot: return "#CHAR_ROGUE_SHORT";
                case PlayableCharacters.CoopCultist: return "#CHAR_CULTIST_SHORT";
                case PlayableCharacters.Robot: return "#CHAR_ROBOT_SHORT";
                case PlayableCharacters.Bullet: return "#CHAR_BULLET_SHORT";
                case PlayableCharacters.Eevee: return "#CHAR_PARADOX_SHORT";
                case PlayableCharacters.Gunslinger: return "#CHAR_GUNSLINGER_SHORT";
                default: return "#CHAR_CULTIST_SHORT";
            }
        }

        /// <summary>
        /// Per-tick driver: outside a hosted or client session it resets everything, otherwise it
        /// discovers and selects the death pages and reapplies the summary on every tick while they
        /// stay open; dt is not read.
        /// </summary>
        private void TickDeathSummary(float dt)
        {
            // Clearing the known pages and the seeded flag makes the next session run page
            // discovery again from scratch.
            if (!hosting && !IsClient)
            {
                RestoreDeathSummaryGameType();
                UnbindDeathSummary("no-session");
                deathSummaryKnownPages.Clear();
                deathSummaryDiscoverySeeded = false;
                return;
            }
            DiscoverDeathSummaryPages();
            if (!SelectDeathSummaryPages())
            {
                // Only the first three misses are logged, so a closed page does not flood the log
                // on every tick.
                if (deathSummaryNotFoundLogs < 3)
                {
                    deathSummaryNotFoundLogs++;
                    LogBoth("DSPAGE no AmmonomiconDeathPageController in scene (scan " + deathSummaryScanCount
                        + ", hosting=" + hosting + " client=" + IsClient + ", timeScale=" + Time.timeScale + ")");
                }
                RestoreDeathSummaryGameType();
                UnbindDeathSummary("not-open"); return;
            }
            deathSummaryPagesSeen++;
            if (deathSummaryPagesSeen > deathSummaryPagesSeenMax) deathSummaryPagesSeenMax = deathSummaryPagesSeen;
            if (!deathSummaryFoundLogged)
            {
                deathSummaryFoundLogged = true;
                LogBoth("DSPAGE found " + deathSummaryKnownPages.Count + " registered page(s) after "
                    + deathSummaryScanCount + " discovery scans");
            }
            // The first tick after binding counts one rebuild and records which pages are present,
            // e.g. "left+right" or "+right" when only the right page exists.
            if (!deathSummaryBound)
            {
                deathSummaryBound = true;
                deathSummaryRebuilds++;
                deathSummaryBoundPage = (deathSummaryLeftPage != null ? "left" : "")
                    + (deathSummaryRightPage != null ? "+right" : "");
            }
            ApplyDeathSummary();
        }

        /// <summary>
        /// Reads one key press per frame and turns it into a slot switch, but only while the bound
        /// page is active and the Ammonomicon is not opening, closing or handling queued unlocks.
        /// </summary>
        private void PollDeathSummarySwitchInput()
        {
            if (deathSummaryPage == null || !deathSummaryPage.gameObject.activeInHierarchy) return;
            if (AmmonomiconController.HasInstance
                && AmmonomiconController.Instance != null
                && (AmmonomiconController.Instance.IsOpening
                    || AmmonomiconController.Instance.IsClosing
                    || AmmonomiconController.Instance.HandlingQueuedUnlocks))
                return;

            // Left arrow or A steps back and right arrow or D steps forward; when both directions
            // are pressed in the same frame, the else-if lets the left direction win.
            if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A)) HandleDeathSummarySwitch(-1);
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D)) HandleDeathSummarySwitch(1);
        }

        /// <summary>
        /// Writes the currently chosen slot's data to whichever death pages are bound; failures are
        /// recorded in deathSummaryReport instead of being thrown.
        /// </summary>
        private void ApplyDeathSummary()
        {
            if (deathSummaryLeftPage == null && deathSummaryRightPage == null) return;
            // A new page binding starts again from the default slot.
            if (!ReferenceEquals(deathSummaryAppliedPage, deathSummaryPage))
            {
                deathSummaryAppliedPage = deathSummaryPage;
                deathSummarySlot = -1;
            }
            // The list returned here is the shared scratch list, so it is only valid until the
            // next DeathSummarySlots call.
            List<int> slots = DeathSummarySlots();
            deathSummarySlots = slots.Count;
            if (slots.Count == 0) {deathSummaryReport = "no-slots"; return;}

            // The slot is resolved before input is polled, so a switch from
            // PollDeathSummarySwitchInput starts from a valid current slot.
            int localSlot = SettlementFlowRules.ResolveLocalSlot(IsClient, mySlot);
            deathSummarySlot = SettlementFlowRules.ResolveDefaultSummarySlot(slots, deathSummarySlot, localSlot);
            // The polling flag stops re-entry: HandleDeathSummarySwitch calls ApplyDeathSummary
            // again, and polling inside that nested call would read the same GetKeyDown press,
            // which stays true for the whole frame, and switch a second time.
            if (!deathSummarySwitchPolling)
            {
                deathSummarySwitchPolling = true;
                try {PollDeathSummarySwitchInput();}
                finally {deathSummarySwitchPolling = false;}
            }
            // The slot is resolved again because polling may have changed deathSummarySlot; a
            // negative result leaves the pages untouched.
            int nextSlot = SettlementFlowRules.ResolveDefaultSummarySlot(slots, deathSummarySlot, localSlot);
            if (nextSlot < 0) return; deathSummarySlot = nextSlot;
            PlayerRunStats stats = DeathSummaryStats(nextSlot);
            if (stats == null) {deathSummaryReport = "no-stats slot=" + nextSlot; return;}
            // Both counter strings cover every listed slot, not only the selected one. Only the
            // portrait, name, time and damage follow the selected slot.
            string kills = BuildDeathSummaryCounters(slots, true), deaths = BuildDeathSummaryCounters(slots, false);
            string who = nextSlot.ToString(CultureInfo.InvariantCulture) + "/" + stats.character.ToString(CultureInfo.InvariantCulture);
            // who is the slot and the numeric character id, e.g. "2/5", and is used only in the
            // report text.
            try
            {
                if (deathSummaryLeftPage != null) ApplyDeathSummaryNumbersPage(deathSummaryLeftPage, stats, who, slots, kills, deaths);
                if (deathSummaryRightPage != null) ApplyDeathSummaryEquipmentPage(deathSummaryRightPage, stats, who, slots);
            }
            catch (Exception e) {deathSummaryReport = "apply-failed: " + e.GetType().Name + " " + e.Message;}
        }

        /// <summary>
        /// Repurposes the native left-page labels: the money label shows damage dealt, the time
        /// label shows participation time, and the kills and death labels show the all-slot counter
        /// strings.
        /// </summary>
        private void ApplyDeathSummaryNumbersPage(AmmonomiconDeathPageController page, PlayerRunStats stats,
            string who, List<int> slots, string kills, string deaths)
        {
            // The markup flag makes SetDeathSummaryLabel switch on markup processing, so the
            // [sprite "..."] tag renders as the character portrait before the short name.
            SetDeathSummaryLabel(page.gungeoneerLabel, "[sprite \"" + DeathSummaryPortrait((PlayableCharacters)stats.character) + "\"] "
                + ShortNameOf(stats.character), true, true);
            SetDeathSummaryLabel(page.areaLabel, FloorShortName(), false, true);
            SetDeathSummaryLabel(page.timeLabel, FormatDuration(stats.participation), false, true);
            // Damage is rounded to a whole number for display, e.g. 1234.6 becomes "1235", while
            // the report keeps up to two decimals.
            SetDeathSummaryLabel(page.moneyLabel, stats.damageDealt.ToString("0",
                CultureInfo.InvariantCulture), false, true);
            SetDeathSummaryLabel(page.killsLabel, kills, true, true);
            // The death labels get markup but no tape resize, unlike the labels above them.
            SetDeathSummaryLabel(page.deathNumberLabel, deaths, true);
            SetDeathSummaryLabel(page.coopDeathNumberLabel, deaths, true);
            CountDeathSummaryWrite();
            deathSummaryReport = "slot=" + who + " page=left stats="
                + stats.damageDealt.ToString("0.##", CultureInfo.InvariantCulture)
                + " kills=" + stats.kills + " deaths=" + stats.deaths
                + " time=" + FormatDuration(stats.participation)
                + " slots=" + slots.Count + " writes=" + deathSummaryWrites + " titles["
                + deathSummaryTitles + "]";
        }

        /// <summary>
        /// Shows only the equipment sprites tagged with the selected slot and hides all others;
        /// sprites are kept and toggled rather than rebuilt.
        /// </summary>
        private void ApplyDeathSummaryEquipmentPage(AmmonomiconDeathPageController page, PlayerRunStats stats,
            string who, List<int> slots)
        {
            // RefreshMissingTeammateEquipment runs first, so the loop below sees any teammate
            // cells it adds.
            RefreshMissingTeammateEquipment(page);
            int shown = 0, total = 0;
            for (int i = 0; i < deathSummaryEquipment.Count; i++)
            {
                DeathSummaryCell cell = deathSummaryEquipment[i];
                if (cell == null || cell.sprite == null) continue;
                total++;
                // A cell is visible exactly when its slot tag matches the selected slot; cells
                // with a null entry or null sprite are not counted in the total.
                bool onScreen = cell.slot == deathSummarySlot; if (onScreen) shown++;
                // SetActive is called only when the state differs, so repeated ticks do not touch
                // unchanged sprites.
                if (cell.sprite.gameObject.activeSelf != onScreen) cell.sprite.gameObject.SetActive(onScreen);
            }
            deathSummaryShownCells = shown;
            CountDeathSummaryWrite();
            deathSummaryReport = "slot=" + who + " page=right cells=" + total + " shown=" + shown
                + " captured=" + deathSummaryEquipmentCells + "/" + deathSummaryEquipmentCaptured
                + " slots=" + slots.Count + " writes=" + deathSummaryWrites
                + " skip=" + deathSummaryCaptureSkip;
        }

        /// <summary>
        /// Counts every page write and keeps the slot of the last write, which both page reports
        /// print.
        /// </summary>
        private void CountDeathSummaryWrite()
        {
            deathSummaryWrites++;
            deathSummaryTitles = "slot=" + deathSummarySlot;
        }

        /// <summary>
        /// Returns "&lt;null&gt;" for a missing label and "" for null text, so log output always
        /// has a value.
        /// </summary>
        private static string ReadDeathSummaryLabel(dfLabel label)
        {
            if (label == null) return "<null>";
            return label.Text ?? "";
        }

        /// <summary>
        /// Sets a label's text without letting localization override it, optionally turning on
        /// markup, and optionally resizes the parent panel ("tape") to fit; null label or null text
        /// is ignored.
        /// </summary>
        private void SetDeathSummaryLabel(dfLabel label, string text, bool markup = false, bool updateTape = false)
        {
            if (label == null || text == null) return;
            // Localization is turned off first; otherwise a localized label could replace the text
            // written below with its keyed value.
            try { if (label.IsLocalized) label.IsLocalized = false; } catch (Exception) { }
            bool format = false;
            // format records that markup settings were just changed, which forces a write and
            // layout even if the text is already identical.
            if (markup)
            {
                try
                {
                    if (!label.ProcessMarkup || !label.ColorizeSymbols)
                    { label.ProcessMarkup = true; label.ColorizeSymbols = true; format = true; }
                }
                catch (Exception) { }
            }
            // An unchanged text with unchanged settings returns early, so per-tick calls skip
            // layout and tape resizing.
            if (label.Text == text && !format) return;
            label.Text = text;
            try { label.PerformLayout(); } catch (Exception) { }
            // Tape width is the label width plus 32; e.g. a plain label 80 wide gives a tape of
            // 112, while markup labels use their autosize width passed through Quantize(4f).
            if (updateTape)
            {
                try
                {
                    dfPanel tape = label.Parent as dfPanel;
                    if (tape != null)
                    {
                        // Markup labels are measured by autosize width because sprite tags change
                        // the rendered length; a width of zero or less leaves the tape unchanged.
                        float w = markup ? label.GetAutosizeWidth() : label.Width;
                        if (w > 0f) tape.Width = (markup ? w.Quantize(4f) : w) + 32f;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds the ordered list of slots 0 to 3 to summarize, using the rules in
        /// SettlementFlowRules about connection, run stats and finalized settlement identity.
        /// </summary>
        private List<int> DeathSummarySlots()
        {
            deathSummarySlotScratch.Clear();
            // Slots are tested in ascending order, so the list is sorted and switching cycles in
            // slot order.
            for (int slot = 0; slot <= 3; slot++)
            {
                bool slotConnected = CoopSlotConnected(slot);
                bool hasStats = runStats.TryGetValue(slot, out PlayerRunStats stats) && stats != null;
                bool hasSummaryIdentity = settlementFinalized && settlementStats.TryGetValue(slot, out PlayerRunStats summaryStats)
                        && summaryStats != null && summaryStats.participantId != Guid.Empty;
                if (SettlementFlowRules.ShouldIncludeSummarySlot(slotConnected, hasStats,
                    settlementFinalized, hasSummaryIdentity))
                    deathSummarySlotScratch.Add(slot);
            }
            // With no slot selected, fall back to every identified run-stats slot.
            if (deathSummarySlotScratch.Count == 0)
                foreach (KeyValuePair<int, PlayerRunStats> pair in runStats)
                    if (pair.Key >= 0 && pair.Key <= 3 && pair.Value != null
                        && pair.Value.participantId != Guid.Empty) deathSummarySlotScratch.Add(pair.Key);
            // If no slot passed the rules, the fallback adds every runStats key from 0 to 3 with a
            // non-empty participant id.
            return deathSummarySlotScratch;
        }

        /// <summary>
        /// Converts slot numbers to strings for string.Join in the switch log.
        /// </summary>
        private static string[] SlotStrings(List<int> slots)
        { string[] result = new string[slots.Count]; for (int i = 0; i < slots.Count; i++) result[i] = slots[i].ToString(); return result; }

        /// <summary>
        /// Finalized settlement stats take priority over live run stats; a slot found in neither
        /// returns null.
        /// </summary>
        private PlayerRunStats DeathSummaryStats(int slot)
        {
            // A settled entry is returned even when its stored value is null, without falling
            // through to runStats.
            if (settlementFinalized && settlementStats.TryGetValue(slot, out PlayerRunStats settled)) return settled;
            if (!runStats.TryGetValue(slot, out PlayerRunStats stats)) return null;
            return stats;
        }

        /// <summary>
        /// Builds one tab-separated string of portrait and count pairs for the listed slots. For
        /// example, slots 0 and 2 with 5 and 3 kills give [sprite "a"]\t5\t[sprite "b"]\t3. Slots
        /// without stats are skipped.
        /// </summary>
        private string BuildDeathSummaryCounters(List<int> slots, bool kills)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < slots.Count; i++)
            {
                PlayerRunStats stats = DeathSummaryStats(slots[i]);
                if (stats == null) continue;
                // The separator goes only between pairs, so the string has no leading or trailing
                // tab.
                if (result.Length > 0) result.Append('\t');
                result.Append("[sprite \"").Append(DeathSummaryPortrait((PlayableCharacters)stats.character)).Append("\"]\t");
                result.Append(kills ? stats.kills.ToString(CultureInfo.InvariantCulture) : stats.deaths.ToString(CultureInfo.InvariantCulture));
            }
            return result.ToString();
        }

        /// <summary>
        /// Prefers the game's localized short name and uses the built-in text pair only when the
        /// localization lookup fails.
        /// </summary>
        private string ShortNameOf(byte character)
        {
            string resolved = LocalizedOrNull(DeathSummaryShortName((PlayableCharacters)character));
            return resolved ?? DeathSummaryChineseShortName((PlayableCharacters)character);
        }

        /// <summary>
        /// Fallback short names passed to MenuText as two text forms per character; unknown
        /// characters get the generic teammate pair.
        /// </summary>
        private static string DeathSummaryChineseShortName(PlayableCharacters identity)
        {
            switch (identity)
            {
                case PlayableCharacters.Convict: return MenuText("Convict", "囚犯");
                case PlayableCharacters.Guide: return MenuText("Hunter", "向导");
                case PlayableCharacters.Soldier: return MenuText("Marine", "陆战");
                case PlayableCharacters.Pilot: return MenuText("Pilot", "飞行员");
                case PlayableCharacters.CoopCultist: return MenuText("Cultist", "异教徒");
                case PlayableCharacters.Robot: return MenuText("Robot", "机器人");
                case PlayableCharacters.Bullet: return MenuText("Bullet", "子弹");
                case PlayableCharacters.Eevee: return MenuText("Paradox", "悖论");
                case PlayableCharacters.Gunslinger: return MenuText("Gunslinger", "枪手");
                default: return MenuText("Teammate", "队友");
            }
        }

        /// <summary>
        /// Looks up a key in the UI root's dfLanguageManager and returns null on an empty key, a
        /// missing root or manager, an empty value, a value containing "NOT_FOUND", or any
        /// exception.
        /// </summary>
        private static string LocalizedOrNull(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                GameUIRoot root = GameUIRoot.Instance; if (root == null) return null;
                dfLanguageManager manager = root.GetComponent<dfLanguageManager>(); if (manager == null) return null;
                string value = manager.GetValue(key);
                // Treating "NOT_FOUND" as a miss lets callers fall back instead of showing a
                // placeholder.
                if (string.IsNullOrEmpty(value) || value.IndexOf("NOT_FOUND", StringComparison.Ordinal) >= 0) return null;
                return value;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the current floor's short name, localized if possible, or "-" when there is no
        /// dungeon, no short name, or a lookup throws.
        /// </summary>
        private string FloorShortName()
        {
            try
            {
                Dungeonator.Dungeon dungeon = GameManager.Instance == null ? null : GameManager.Instance.Dungeon;
                if (dungeon != null && !string.IsNullOrEmpty(dungeon.DungeonShortName))
                {
                    string localized = LocalizedOrNull(dungeon.DungeonShortName);
                    if (localized != null) return localized;
                    string raw = dungeon.DungeonShortName;
                    // An unresolved key is shown raw with a leading '#' removed, e.g. "#X" becomes
                    // "X".
                    return raw[0] == '#' ? raw.Substring(1) : raw;
                }
            }
            catch (Exception) { }
            return "-";
        }

        /// <summary>
        /// Formats seconds as H:MM:SS, with negative values clamped to zero and fractions dropped;
        /// e.g. 3725.9 becomes 3725, which gives "1:02:05".
        /// </summary>
        private static string FormatDuration(float seconds)
        {
            if (seconds < 0f) seconds = 0f;
            int whole = Mathf.FloorToInt(seconds);
            // TimeSpan.Hours excludes whole days, so from 86400 seconds upward the hour field
            // starts over from zero.
            TimeSpan span = new TimeSpan(0, 0, whole);
            return span.Hours.ToString("0", CultureInfo.InvariantCulture) + ":"
                + span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":"
                + span.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Moves the selected slot one step in the given direction and redraws the pages
        /// immediately; it returns false when no page is bound, there are fewer than two slots, or
        /// no next slot resolves.
        /// </summary>
        private bool HandleDeathSummarySwitch(int direction)
        {
            LogBoth("DSLOT-ENTER dir=" + direction + " page=" + (deathSummaryPage == null ? "null" : "ok")
                + " slot=" + deathSummarySlot + " slots=" + deathSummarySlots);
            if (deathSummaryPage == null) return false;
            // With a single slot there is nothing to switch to, so the key press is ignored.
            List<int> slots = DeathSummarySlots(); if (slots.Count <= 1) return false;
            int was = deathSummarySlot;
            int next = SettlementFlowRules.ComputeNextSummarySlot(slots, deathSummarySlot, direction);
            if (next < 0) return false;
            deathSummarySlot = next;
            deathSummarySwitches++;
            LogBoth("DSLOT-SWITCH dir=" + direction + " slots=[" + string.Join(",", SlotStrings(slots))
                + "] was=" + was + " now=" + deathSummarySlot);
            // The previous flag value is restored rather than cleared, because this method can run
            // inside ApplyDeathSummary's own polling, where the flag must stay set.
            bool prev = deathSummarySwitchPolling; deathSummarySwitchPolling = true;
            try {ApplyDeathSummary();} finally {deathSummarySwitchPolling = prev;}
            LogBoth("DSLOT-AFTER now=" + deathSummarySlot + " report=" + deathSummaryReport);
            return true;
        }

        /// <summary>
        /// Patches the renderer's right and left death-page initializers and the page controller's
        /// DoInitialize. Hooks that cannot be found are skipped, and deathSummaryLifecycleHooked is
        /// true only when all three were found.
        /// </summary>
        private void InstallDeathSummaryHooks(Harmony harmony)
        {
            deathSummaryLifecycleHooked = false;
            try
            {
                MethodInfo right = typeof(AmmonomiconPageRenderer).GetMethod("InitializeDeathPageRight",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                // The handlers are found with GetMethod by name, which finds only public methods,
                // so those handlers must stay public static.
                if (right != null) harmony.Patch(right, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("DeathSummaryPagePostfix")));
                MethodInfo left = AccessTools.Method(typeof(AmmonomiconPageRenderer), "InitializeDeathPageLeft");
                if (left != null) harmony.Patch(left, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("DeathSummaryLeftPagePostfix")));
                MethodInfo init = typeof(AmmonomiconDeathPageController).GetMethod("DoInitialize");
                if (init != null) harmony.Patch(init, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("DeathSummaryInitPrefix")),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("DeathSummaryInitPostfix")),
                    finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("DeathSummaryInitFinalizer")));
                // The log reports which discovery mode applies: registered discovery when all
                // three hooks exist, scan fallback otherwise.
                deathSummaryLifecycleHooked = right != null && left != null && init != null;
                LogBoth("Death summary hooks applied (native death page equipment ownership"
                    + (right == null ? " [InitializeDeathPageRight missing]" : "")
                    + (init == null ? " [DoInitialize missing]" : "")
                    + (deathSummaryLifecycleHooked ? " [registered discovery]" : " [scan fallback]") + ").");
            }
            catch (Exception e) {LogBoth("Death summary hooks failed: " + e.Message);}
        }

        // While the native death page initializes, provide a temporary co-op second player;
        // the postfix restores the original game type.
        public static void DeathSummaryInitPrefix()
        {
            // The substitute player is provided only while hosting or acting as a client;
            // single-player runs keep the native page.
            if (Instance == null || (!Instance.hosting && !Instance.IsClient)) return;
            Instance.EnsureDeathSummarySecondPlayer();
        }

        /// <summary>
        /// Runs after DoInitialize: restores the saved game type, then registers the initialized
        /// page for discovery.
        /// </summary>
        public static void DeathSummaryInitPostfix(AmmonomiconDeathPageController __instance)
        {
            if (Instance == null) return;
            Instance.RestoreDeathSummaryGameType();
            Instance.RegisterDeathSummaryPage(__instance);
        }

        /// <summary>
        /// Saves the current game type, and when the game has no secondary player, installs a
        /// distinct second player and switches single-player to two-player co-op until the restore.
        /// </summary>
        private void EnsureDeathSummarySecondPlayer()
        {
            // deathSummarySecondarySet is set only after a successful assignment, so later calls
            // skip saving the game type again.
            if (deathSummarySecondarySet) return;
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return;
                deathSummarySavedGameType = gm.CurrentGameType;
                deathSummarySavedGameTypeSet = true;
                // A second player is installed only when the game has a primary player and no
                // secondary one, and only if the candidate differs from the primary.
                if (gm.SecondaryPlayer == null && gm.PrimaryPlayer != null)
                {
                    PlayerController second = DeathSummarySecondPlayer(gm);
                    if (second != null && second != gm.PrimaryPlayer)
                    {
                        if (NativeSecondaryPlayer != null) NativeSecondaryPlayer.SetValue(gm, second);
                        deathSummarySecondarySet = true;
                        deathSummarySecondPlayerAssigns++;
                        // Only SINGLE_PLAYER is changed; any other game type is left as it is.
                        if (gm.CurrentGameType == GameManager.GameType.SINGLE_PLAYER)
                            gm.CurrentGameType = GameManager.GameType.COOP_2_PLAYER;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// After the right page is built, the equipment sprites are captured first and a tick runs
        /// at once, so the slot filter applies before the page is drawn again.
        /// </summary>
        public static void DeathSummaryPagePostfix(AmmonomiconPageRenderer __instance)
        {
            if (Instance == null) return;
            Instance.CaptureDeathSummaryEquipment(__instance);
            Instance.TickDeathSummary(0f);
        }

        /// <summary>
        /// Finds the right page's item panel by a fixed path of child names, wraps each item sprite
        /// in a cell tagged with its owner's slot, then adds teammates' equipment. Any failed step
        /// stores a reason in deathSummaryCaptureSkip.
        /// </summary>
        private void CaptureDeathSummaryEquipment(AmmonomiconPageRenderer renderer)
        {
            // The reset comes before any lookup, so a failed capture leaves no cells or references
            // from an earlier page.
            deathSummaryEquipment.Clear(); deathSummarySlot = -1;
            deathSummaryRightRenderer = null; deathSummaryRightPageOwner = null;
            deathSummaryRightHost = null; deathSummaryRightPanel = null;
            deathSummaryRightSprites.Clear(); deathSummaryCaptureSkip = "none";
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || renderer == null) {deathSummaryCaptureSkip = "no-gm-or-renderer"; return;}
                PlayerController[] players = gm.AllPlayers;
                if (players == null || players.Length == 0) {deathSummaryCaptureSkip = "no-players"; return;}
                // The renderer's parent must carry dfGUIManager, and the death page controller is
                // read from that same object.
                dfGUIManager gui = renderer.transform.parent == null ? null : renderer.transform.parent.GetComponent<dfGUIManager>();
                if (gui == null) {deathSummaryCaptureSkip = "no-gui"; return;}
                AmmonomiconDeathPageController page = gui.GetComponent<AmmonomiconDeathPageController>();
                if (page == null) {deathSummaryCaptureSkip = "no-page"; return;}
                Transform scroll = page.transform.Find("Scroll Panel");
                if (scroll == null) {deathSummaryCaptureSkip = "no-scrollpanel"; return;}
                Transform footer = scroll.Find("Footer");
                if (footer == null) {deathSummaryCaptureSkip = "no-footer"; return;}
                Transform scrollPanel = footer.Find("ScrollItemsPanel");
                if (scrollPanel == null) {deathSummaryCaptureSkip = "no-scrollitemspanel"; return;}
                Transform host = scrollPanel.Find("AllItemsPanel");
                if (host == null) {deathSummaryCaptureSkip = "no-allitemspanel"; return;}
                dfPanel panel = host.GetComponent<dfPanel>();
                // Only direct children of AllItemsPanel that carry a tk2dBaseSprite are collected,
                // in child order.
                List<tk2dBaseSprite> all = new List<tk2dBaseSprite>();
                for (int i = 0; i < host.childCount; i++)
                {
                    tk2dBaseSprite sprite = host.GetChild(i).GetComponent<tk2dBaseSprite>();
                    if (sprite != null) all.Add(sprite);
                }
                // Assign contiguous sprite runs to each player by their gun, active and passive item counts.
                for (int sprite = 0, player = 0; player < players.Length && sprite < all.Count; player++)
                {
                    // Sprites are assumed to follow player order. E.g. if player 0 has 2 guns, 1
                    // active and 3 passive items, sprites 0 to 5 go to player 0 and the next
                    // player starts at sprite 6. A null player takes no sprites.
                    PlayerController pc = players[player]; if (pc == null) continue;
                    int itemCount = 0;
                    if (pc.inventory != null) itemCount += pc.inventory.AllGuns.Count;
                    itemCount += pc.activeItems.Count;
                    itemCount += pc.passiveItems.Count;
                    // Sprites beyond all players' item counts get no cell, so they are never
                    // toggled by slot.
                    int slot = SlotOfPlayer(pc);
                    for (int i = 0; i < itemCount && sprite < all.Count; i++, sprite++)
                    {
                        DeathSummaryCell entry = new DeathSummaryCell(); entry.slot = slot; entry.sprite = all[sprite]; deathSummaryEquipment.Add(entry);
                    }
                }
                // These references are stored only after the full path resolved, for later use by
                // the refresh step.
                deathSummaryRightRenderer = renderer; deathSummaryRightPageOwner = page; deathSummaryRightHost = host; deathSummaryRightPanel = panel;
                deathSummaryRightSprites.AddRange(all);
                // Teammate equipment is added after the native cells, so it can see which slots
                // already own sprites.
                AppendMissingTeammateEquipment(renderer, host, panel, all);
                deathSummaryEquipmentCells = deathSummaryEquipment.Count; deathSummaryEquipmentCaptured++;
            }
            catch (Exception e) {deathSummaryReport = "capture-failed: " + e.GetType().Name + " " + e.Message;}
        }
        /// <summary>
        /// Adds sprites from run stats card items for each slot 0 to 3 that has no equipment cells
        /// yet, then rearranges the whole item panel once if anything was added.
        /// </summary>
        private void AppendMissingTeammateEquipment(AmmonomiconPageRenderer renderer, Transform host,
            dfPanel panel, List<tk2dBaseSprite> nativeSprites)
        {
            if (renderer == null || host == null || panel == null) return;
            try
            {
                int localSlot = SettlementFlowRules.ResolveLocalSlot(IsClient, mySlot);
                // Cells whose owner slot resolved as negative are given the local player's slot,
                // so the local player's native items follow that slot.
                for (int i = 0; i < deathSummaryEquipment.Count; i++)
                    if (deathSummaryEquipment[i] != null && deathSummaryEquipment[i].slot < 0) deathSummaryEquipment[i].slot = localSlot;
                // The arrangement list holds native sprites and cell sprites once each, in order,
                // so existing items keep their order ahead of appended ones.
                List<tk2dBaseSprite> all = new List<tk2dBaseSprite>();
                for (int i = 0; i < nativeSprites.Count; i++) if (nativeSprites[i] != null && !all.Contains(nativeSprites[i])) all.Add(nativeSprites[i]);
                for (int i = 0; i < deathSummaryEquipment.Count; i++)
                {
                    DeathSummaryCell entry = deathSummaryEquipment[i];
                    if (entry != null && entry.sprite != null && !all.Contains(entry.sprite)) all.Add(entry.sprite);
                }

                int appended = 0;
                // Slots already owning cells are skipped, so a player's native items are never
                // duplicated from card items.
                for (int slot = 0; slot <= 3; slot++)
                {
                    if (HasEquipmentCells(slot)) continue;
                    PlayerRunStats stats = DeathSummaryStats(slot);
                    // A slot needs stats with a non-empty participant id and at least one card
                    // item before anything is appended.
                    if (stats == null || stats.participantId == Guid.Empty || stats.cardItems == null || stats.cardItems.Count == 0) continue;
                    for (int index = 0; index < stats.cardItems.Count; index++)
                    {
                        tk2dBaseSprite sprite = AppendTeammatePickup(renderer, host, panel, stats.cardItems[index]);
                        if (sprite == null) continue;
                        DeathSummaryCell entry = new DeathSummaryCell(); entry.slot = slot; entry.sprite = sprite; deathSummaryEquipment.Add(entry); all.Add(sprite); appended++;
                    }
                }
                // Arrange only after native cells and all teammate sprites have been collected, so
                // switching slots merely toggles fixed sprites instead of rebuilding this panel.
                if (appended == 0) return;
                List<tk2dBaseSprite> unusedArrayOutput = new List<tk2dBaseSprite>();
                // BoxArrangeItems lays out every collected sprite, hidden ones included, so
                // switching slots only toggles visibility; its list output is not read.
                renderer.BoxArrangeItems(panel, all, new Vector2(0f, 6f), new Vector2(6f, 3f), ref unusedArrayOutput);
                StartDeathItemsClipping(renderer, panel, all);
                deathSummaryTeammateCells += appended;
            }
            catch (Exception e) {LogBoth("Death page teammate equipment failed: " + e.GetType().Name + " " + e.Message);}
        }

        /// <summary>
        /// True when any cell is tagged with the slot; slots 0 to 3 are checked one by one in the
        /// loop above.
        /// </summary>
        private bool HasEquipmentCells(int slot)
        {
            for (int i = 0; i < deathSummaryEquipment.Count; i++)
                if (deathSummaryEquipment[i] != null && deathSummaryEquipment[i].slot == slot) return true;
            return false;
        }
    }
}
