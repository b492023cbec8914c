/*
 * Loads the player-editable text shown in the drop info panel from a JSON file, and falls back to
 * built-in English or Chinese tables, chosen by an AppDomain flag. TickDropInfoText polls the file
 * about once a second, or at once when the language flips. It compares a stamp made from write
 * time and size, writes a default template when the file is missing, and rewrites a file that
 * still equals the other language's untouched template. BindDropInfoText turns the chosen document
 * into lookup dictionaries layered over the built-ins and bumps a generation counter; the label,
 * quality, style, class, currency, owner and note getters read those tables with per-field
 * fallbacks. The rest throttles a diagnostic log line, persists the panel on/off switch to config
 * and draws a brief on-screen notice after toggling.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Type = System.Type;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only runs with verbose logging, and at most once per 10 seconds of unscaled time; rows
        /// reports 1 only when a row exists and the measured rect has positive width.
        /// </summary>
        private void EmitDropInfoLine()
        {
            if (!verboseLogs) return;
            float now = Time.unscaledTime;
            // A deadline of zero or less never blocks, so the first call after startup logs at
            // once and then arms the 10-second window.
            if (dropInfoLogAt > 0f && now < dropInfoLogAt) return;
            dropInfoLogAt = now + 10f;
            LogBoth("DROP-INFO win=" + 10f.ToString("F0") + "s rows=" + ((dropInfoRow != null && dropInfoRectW > 0) ? 1 : 0) +
                " name=" + (dropInfoRow != null ? dropInfoRow.name : "-") +
                " dist=" + (dropInfoRow != null ? dropInfoRow.distance.ToString("F2") : "-") +
                " sel=" + DropInfoSelectionText() +
                " mode=" + (pickupHighlightManual ? "manual" : "auto") +
                " rect=" + dropInfoRectX + "," + dropInfoRectY + "," + dropInfoRectW + "x" + dropInfoRectH +
                " screen=" + dropInfoScreenW + "x" + dropInfoScreenH +
                " scale=" + dropInfoRectScale.ToString("F3") +
                " builds=" + dropInfoBuilds +
                " draws=" + dropInfoDraws +
                " iconMiss=" + dropInfoIconMissing +
                " text=" + DropInfoTextSource() +
                " textFail=" + DropInfoTextFailures);
        }

        /// <summary>
        /// Any non-null value in the "ETGM_UI_EN" AppDomain slot selects English; the value itself
        /// is never inspected, and an empty slot means Chinese.
        /// </summary>
        private static bool DropInfoIsEnglish()
        {
            return AppDomain.CurrentDomain.GetData("ETGM_UI_EN") != null;
        }

        private static DropInfoTextDocument DropInfoTextBuiltin()
        {
            return DropInfoIsEnglish() ? DropInfoTextBuiltinEnglish() : DropInfoTextBuiltinChinese();
        }

        /// <summary>
        /// Built once and cached in a static field, so every later call returns the same instance.
        /// </summary>
        private static DropInfoTextDocument DropInfoTextBuiltinChinese()
        {
            if (dropInfoTextBuiltin != null) return dropInfoTextBuiltin;
            DropInfoTextDocument doc = new DropInfoTextDocument();
            doc.version = 1;
            doc.title = "掉落物";
            doc.qualityLabel = "品质";
            doc.styleLabel = "风格";
            doc.styleSeparator = " · ";
            doc.cycleHint = "{0} 切换 · 循环回自动";
            doc.ellipsis = "…";
            // Key and text arrays are parallel: entry i of the texts belongs to key i. Keys are
            // compared against the enum's ToString() name, so they must match those names exactly.
            doc.qualityKeys = new[] { "EXCLUDED", "SPECIAL", "COMMON", "D", "C", "B", "A", "S" };
            doc.qualityTexts = new[] { "不列入掉落", "特殊", "普通", "D级", "C级", "B级", "A级", "S级" };
            doc.styleKeys = new[] { "Automatic", "Beam", "Burst", "Charged", "SemiAutomatic" };
            doc.styleTexts = new[] { "全自动的", "光束", "点射", "蓄力", "半自动的" };
            doc.ownerPendingShare = "共享中";
            doc.ownerMineShared = "{0} 共享";
            doc.ownerSharedAnyone = "已共享 · 任何人都能捡";
            doc.ownerTeammate = "队友掉落物";
            doc.ownerMine = "我的掉落物";
            // Indexed by the numeric value of DropInfoLabel in DropInfoTextLabel, so the order
            // here must follow that enum. Both built-in languages list the same 37 entries.
            doc.labels = new[] {
                "类型", "枪械", "主动", "被动", "拾取物", "简介", "图鉴", "基础估算", "伤害", "爆炸", "/秒", "弹匣", "弹药上限",
                "换弹", "射速间隔", "连射", "弹间隔", "蓄力", "弹速", "射程", "击退", "散布", "射击模块",
                "无限", "买价", "售价", "不可出售", "使用次数", "房间冷却", "时间冷却", "所需伤害",
                "滚轮 / 拖动查看完整图鉴", "摘要", "协同", "任选", "更多协同", "已激活"
            };
            // Fourteen class keys, matched by GunClass enum name; two keys share the same display
            // text here.
            doc.classKeys = new[] { "NONE", "PISTOL", "SHOTGUN", "FULLAUTO", "RIFLE", "BEAM", "POISON", "FIRE", "ICE", "CHARM", "EXPLOSIVE", "SILLY", "SHITTY", "CHARGE" };
            doc.classTexts = new[] { "类别 其他", "类别 手枪", "类别 霰弹", "类别 全自动", "类别 步枪", "类别 光束", "类别 毒", "类别 火", "类别 冰", "类别 魅惑", "类别 爆炸", "类别 特殊", "类别 特殊", "类别 蓄力" };
            doc.currencyKeys = new[] { "COINS", "META_CURRENCY", "KEYS", "BLANKS" };
            doc.currencyTexts = new[] { "金币", "霸权币", "钥匙", "空响弹" };
            dropInfoTextBuiltin = doc;
            return doc;
        }

        private static DropInfoTextDocument DropInfoTextBuiltinEnglish()
        {
            if (dropInfoTextBuiltinEn != null) return dropInfoTextBuiltinEn;
            DropInfoTextDocument doc = new DropInfoTextDocument();
            doc.version = 1;
            doc.title = "Drop";
            doc.qualityLabel = "Tier";
            doc.styleLabel = "Style";
            doc.styleSeparator = " · ";
            doc.cycleHint = "{0} Cycle · Auto";
            doc.ellipsis = "…";
            doc.qualityKeys = new[] { "EXCLUDED", "SPECIAL", "COMMON", "D", "C", "B", "A", "S" };
            doc.qualityTexts = new[] { "Excluded", "Special", "Common", "D", "C", "B", "A", "S" };
            doc.styleKeys = new[] { "Automatic", "Beam", "Burst", "Charged", "SemiAutomatic" };
            doc.styleTexts = new[] { "Automatic", "Beam", "Burst", "Charged", "Semi-Auto" };
            doc.ownerPendingShare = "Sharing";
            doc.ownerMineShared = "{0} Share";
            doc.ownerSharedAnyone = "Shared · Anyone can pick up";
            doc.ownerTeammate = "Teammate's Drop";
            doc.ownerMine = "My Drop";
            doc.labels = new[] {
                "Type", "Gun", "Active", "Passive", "Pickup", "Summary", "Ammonomicon", "Estimated", "Damage", "Explosion", "/s", "Magazine", "Max Ammo",
                "Reload", "Fire Rate", "Burst", "Burst Delay", "Charge", "Shot Speed", "Range", "Knockback", "Spread", "Module",
                "Infinite", "Price", "Sell", "Unsellable", "Uses", "Room Cooldown", "Time Cooldown", "Damage Cooldown",
                "Scroll / Drag for Full Entry", "Overview", "Synergy", "Any", "More Synergies", "Active"
            };
            doc.classKeys = new[] { "NONE", "PISTOL", "SHOTGUN", "FULLAUTO", "RIFLE", "BEAM", "POISON", "FIRE", "ICE", "CHARM", "EXPLOSIVE", "SILLY", "SHITTY", "CHARGE" };
            doc.classTexts = new[] { "Class Other", "Class Pistol", "Class Shotgun", "Class Full-Auto", "Class Rifle", "Class Beam", "Class Poison", "Class Fire", "Class Ice", "Class Charm", "Class Explosive", "Class Silly", "Class Shitty", "Class Charge" };
            doc.currencyKeys = new[] { "COINS", "META_CURRENCY", "KEYS", "BLANKS" };
            // Looked up by ShopCurrencyType name in BindDropInfoText's currency table, where user
            // entries can override these.
            doc.currencyTexts = new[] { "Shells", "Hegemony Credits", "Keys", "Blanks" };
            dropInfoTextBuiltinEn = doc;
            return doc;
        }

        /// <summary>
        /// True when the document still looks like the untouched built-in template for the given
        /// language. It needs version 1, no notes, the same six scalar strings and an identical
        /// label list. Fields it does not compare (quality, style, class and currency tables,
        /// ownerMineShared, ownerTeammate, ownerMine, styleSeparator, ellipsis) have no effect on
        /// the result.
        /// </summary>
        private static bool MatchesUnmodifiedDropInfoTemplate(DropInfoTextDocument doc, bool english)
        {
            if (doc == null || doc.version != 1) return false;
            if ((doc.noteKeys != null && doc.noteKeys.Length > 0) || (doc.noteTexts != null && doc.noteTexts.Length > 0)) return false;
            DropInfoTextDocument builtin = english ? DropInfoTextBuiltinEnglish() : DropInfoTextBuiltinChinese();
            if (doc.title != builtin.title || doc.qualityLabel != builtin.qualityLabel || doc.styleLabel != builtin.styleLabel ||
                doc.cycleHint != builtin.cycleHint || doc.ownerPendingShare != builtin.ownerPendingShare ||
                doc.ownerSharedAnyone != builtin.ownerSharedAnyone) return false;
            // A label list of a different length counts as edited even if every shared entry
            // matches.
            if (doc.labels == null || doc.labels.Length != builtin.labels.Length) return false;
            for (int i = 0; i < builtin.labels.Length; i++)
            {
                if (doc.labels[i] != builtin.labels[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Defaults to the file inside a folder under BepInEx's config path. Any
        /// "-etgm-dropinfo-file &lt;path&gt;" pair on the command line overrides it, and the last
        /// such pair wins because the loop keeps overwriting. The i + 1 bound ignores a trailing
        /// flag with no value.
        /// </summary>
        private static string ResolveDropInfoTextPath()
        {
            string path = Path.Combine(Path.Combine(Paths.ConfigPath, DropInfoTextDirectoryName), DropInfoTextFileName);
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-etgm-dropinfo-file") path = args[i + 1];
            // If the path cannot be made absolute, the raw value is kept instead of failing.
            try { return Path.GetFullPath(path); }
            catch (Exception) { return path; }
        }

        /// <summary>
        /// Polled repeatedly; it decides whether to reload, writes or rewrites the template when
        /// needed, and binds the result or the built-in fallback.
        /// </summary>
        private void TickDropInfoText()
        {
            float now = Time.unscaledTime;
            bool english = DropInfoIsEnglish();
            // A language change only counts once an earlier tick has recorded the language, so the
            // very first tick is never treated as a change.
            bool languageChanged = dropInfoTextLanguageKnown && english != dropInfoTextLastEnglish;
            // The one-second poll throttle is skipped when the language flipped, so the text
            // switches at once.
            if (dropInfoTextPollAt > 0f && now < dropInfoTextPollAt && !languageChanged) return;
            dropInfoTextPollAt = now + 1f;
            dropInfoTextLanguageKnown = true;
            dropInfoTextLastEnglish = english;
            // Resolved once and cached; later command-line or config changes are not picked up.
            if (dropInfoTextPath == null) dropInfoTextPath = ResolveDropInfoTextPath();
            string path = dropInfoTextPath;
            // With no custom document active, rebinding null rebuilds the tables from the
            // built-ins of the new language.
            if (languageChanged && dropInfoTextActive == null) BindDropInfoText(null);
            long stamp = DropInfoTextStampOf(path);
            // An unchanged stamp means the file was not touched since the last read, so it is not
            // parsed again.
            if (dropInfoTextStampKnown && stamp == dropInfoTextStamp && !languageChanged) return;
            dropInfoTextStampKnown = true;
            // A stamp below zero means the file is missing or unreadable. After one failed
            // template write, the stamp stays -1, so later polls stop at the stamp check until the
            // file appears.
            if (stamp < 0L)
            {
                WriteDropInfoTextTemplate(path);
                stamp = DropInfoTextStampOf(path);
                if (stamp < 0L) { dropInfoTextStamp = -1L; BindDropInfoText(null); return; }
            }
            else
            {
                // Counts a reload only when a real file had been seen before and the change did
                // not come from a language switch.
                if (dropInfoTextStamp >= 0L && !languageChanged) dropInfoTextReloads++;
            }
            dropInfoTextStamp = stamp;
            DropInfoTextDocument doc; string error;
            if (TryReadDropInfoText(path, out doc, out error))
            {
                // Passing !english tests against the other language's template. A file nobody
                // edited is replaced with the current language's template, so it follows the
                // language switch, while edited files are left alone.
                if (MatchesUnmodifiedDropInfoTemplate(doc, !english))
                {
                    WriteDropInfoTextTemplate(path);
                    // Re-stamping after the rewrite keeps the next poll from treating this
                    // plugin's own write as a user change.
                    long rewrittenStamp = DropInfoTextStampOf(path);
                    if (rewrittenStamp >= 0L) dropInfoTextStamp = rewrittenStamp;
                    DropInfoTextDocument rewrittenDoc; string rewriteError;
                    // If the rewritten file can't be read back, null is bound, which means the
                    // built-in tables are used.
                    if (TryReadDropInfoText(path, out rewrittenDoc, out rewriteError)) doc = rewrittenDoc;
                    else doc = null;
                }
                BindDropInfoText(doc);
                // Counted even when the rewrite path ended with a null document.
                dropInfoTextLoads++;
                NoteDropInfoText("loaded path=" + path +
                    " title=" + (doc != null ? doc.title : "builtin") +
                    (doc != null ? " quality=" + DropInfoTextPairCount(doc.qualityKeys, doc.qualityTexts) +
                        " style=" + DropInfoTextPairCount(doc.styleKeys, doc.styleTexts) +
                        " version=" + doc.version : "") +
                    " loads=" + dropInfoTextLoads +
                    " reloads=" + dropInfoTextReloads);
            }
            else
            {
                // The failing file's stamp is already stored, so the same broken file is not
                // parsed again until it changes.
                dropInfoTextFailures++;
                BindDropInfoText(null);
                NoteDropInfoText("fail path=" + path + " reason=" + error + " using=builtin failures=" + dropInfoTextFailures);
            }
        }

        /// <summary>
        /// Folds the last write time and file length into one number, so a change in either
        /// normally changes the stamp. Missing files and any exception both give -1.
        /// </summary>
        private static long DropInfoTextStampOf(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) return -1L;
                return info.LastWriteTimeUtc.Ticks * 31L + info.Length;
            }
            catch (Exception) { return -1L; }
        }

        /// <summary>
        /// Rejects missing, zero-length and over-64 KiB (65536 bytes) files before reading. Any
        /// exception is reported as "TypeName:message" with a false result instead of being thrown.
        /// </summary>
        private static bool TryReadDropInfoText(string path, out DropInfoTextDocument document, out string error)
        {
            document = null; error = "";
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists) { error = "missing"; return false; }
                if (info.Length <= 0L) { error = "empty"; return false; }
                if (info.Length > 65536L) { error = "too-large:" + info.Length; return false; }
                string json = File.ReadAllText(path);
                // Unity's JsonUtility fills only the fields present in the JSON, so omitted fields
                // keep their defaults and the getters fall back to the built-ins for them.
                DropInfoTextDocument parsed = JsonUtility.FromJson<DropInfoTextDocument>(json);
                if (parsed == null) { error = "parse-null"; return false; }
                document = parsed;
                return true;
            }
            catch (Exception e) { error = e.GetType().Name + ":" + e.Message; return false; }
        }

        /// <summary>
        /// Serialises the built-in document for the current language as indented JSON and writes it
        /// as UTF-8 without a BOM, plus a trailing newline, creating the folder first. Failures are
        /// counted and noted, never thrown.
        /// </summary>
        private void WriteDropInfoTextTemplate(string path)
        {
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                DropInfoTextDocument template = DropInfoTextBuiltin();
                string json = JsonUtility.ToJson(template, true);
                File.WriteAllText(path, json + Environment.NewLine, new UTF8Encoding(false));
                NoteDropInfoText("wrote default template path=" + path + " bytes=" + json.Length);
            }
            catch (Exception e)
            {
                dropInfoTextFailures++;
                NoteDropInfoText("template failed path=" + path + " err=" + e.Message);
            }
        }

        /// <summary>
        /// Stores the document and rebuilds every lookup table. Quality, class and currency layer
        /// the document over the built-ins; style and per-item notes come only from the document,
        /// and style falls back separately through DropInfoTextStyleFallback.
        /// </summary>
        private void BindDropInfoText(DropInfoTextDocument document)
        {
            dropInfoTextActive = document;
            DropInfoTextDocument builtin = DropInfoTextBuiltin();
            string[] qualityKeys = document != null ? document.qualityKeys : null;
            string[] qualityTexts = document != null ? document.qualityTexts : null;
            string[] styleKeys = document != null ? document.styleKeys : null;
            string[] styleTexts = document != null ? document.styleTexts : null;
            dropInfoTextQualityText = MergeDropInfoTextEntries(
                builtin.qualityKeys,
                builtin.qualityTexts,
                qualityKeys,
                qualityTexts);
            dropInfoTextStyleText = MergeDropInfoTextEntries(null, null, styleKeys, styleTexts);
            dropInfoTextClassText = MergeDropInfoTextEntries(
                builtin.classKeys,
                builtin.classTexts,
                document != null ? document.classKeys : null,
                document != null ? document.classTexts : null);
            dropInfoTextCurrencyText = MergeDropInfoTextEntries(
                builtin.currencyKeys,
                builtin.currencyTexts,
                document != null ? document.currencyKeys : null,
                document != null ? document.currencyTexts : null);
            dropInfoTextItemNote = MergeDropInfoTextEntries(
                null,
                null,
                document != null ? document.noteKeys : null,
                document != null ? document.noteTexts : null);
            // Clearing the cached cycle hint forces DropInfoTextCycleHint to rebuild it from the
            // new text.
            dropInfoTextCycleHintText = null;
            // Consumers can compare this counter with a saved value to tell that the text tables
            // were rebound.
            dropInfoTextGeneration++;
        }

        /// <summary>
        /// The overlay wins on equal keys, and keys are compared ordinally, so case matters. For
        /// example, built-in "S"→"S级" plus a document pair "S"→"Top" gives "Top", while a document
        /// "D" with empty text leaves the built-in "D级".
        /// </summary>
        private static Dictionary<string, string> MergeDropInfoTextEntries(
            string[] baselineKeys, string[] baselineTexts, string[] overlayKeys, string[] overlayTexts)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            AddDropInfoTextEntries(map, baselineKeys, baselineTexts);
            AddDropInfoTextEntries(map, overlayKeys, overlayTexts);
            return map;
        }

        /// <summary>
        /// Pairs only up to the shorter array and skips pairs whose key or text is empty. When a
        /// key repeats, the later entry wins.
        /// </summary>
        private static void AddDropInfoTextEntries(Dictionary<string, string> map, string[] keys, string[] texts)
        {
            if (keys == null || texts == null) return;
            int count = Math.Min(keys.Length, texts.Length);
            for (int i = 0; i < count; i++)
            {
                string key = keys[i], text = texts[i];
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(text)) map[key] = text;
            }
        }

        /// <summary>
        /// Used only in the load log; it reports how many key/text pairs are usable, the shorter
        /// array's length.
        /// </summary>
        private static int DropInfoTextPairCount(string[] keys, string[] texts)
        {
            if (keys == null || texts == null) return 0;
            return Math.Min(keys.Length, texts.Length);
        }

        /// <summary>
        /// At most six text-loading messages are ever logged, because this counter is not reset
        /// here.
        /// </summary>
        private void NoteDropInfoText(string message)
        {
            if (dropInfoTextLogs >= 6L) return;
            dropInfoTextLogs++;
            LogBoth("DROP-INFO-TEXT " + message);
        }

        private DropInfoTextDocument DropInfoTextCurrent() { return dropInfoTextActive != null ? dropInfoTextActive : DropInfoTextBuiltin(); }

        private static string DropInfoTextOr(string custom, string fallback)
        {
            return string.IsNullOrEmpty(custom) ? fallback : custom;
        }

        /// <summary>
        /// Falls back when the map is null, the key is absent or the stored text is empty.
        /// </summary>
        private string DropInfoTextTableValue(Dictionary<string, string> map, string key, string fallback)
        {
            string text;
            return map != null && map.TryGetValue(key, out text) && !string.IsNullOrEmpty(text) ? text : fallback;
        }

        internal string DropInfoTextTitle() { return DropInfoTextOr(DropInfoTextCurrent().title, DropInfoTextBuiltin().title); }
        internal string DropInfoTextQualityLabel() { return DropInfoTextOr(DropInfoTextCurrent().qualityLabel, DropInfoTextBuiltin().qualityLabel); }
        internal string DropInfoTextEllipsis() { return DropInfoTextOr(DropInfoTextCurrent().ellipsis, DropInfoTextBuiltin().ellipsis); }
        /// <summary>
        /// Caches the hint and rebuilds it only after a rebind or when the cycle key changed. For
        /// example, "{0} Cycle · Auto" with KeyCode.Tab becomes "Tab Cycle · Auto".
        /// </summary>
        internal string DropInfoTextCycleHint()
        {
            KeyCode cycleKey = PickupCycleKey;
            if (dropInfoTextCycleHintText == null || cycleKey != dropInfoTextCycleHintKey)
            {
                string hint = DropInfoTextOr(DropInfoTextCurrent().cycleHint, DropInfoTextBuiltin().cycleHint);
                dropInfoTextCycleHintText = hint.Replace("{0}", cycleKey.ToString());
                dropInfoTextCycleHintKey = cycleKey;
            }
            return dropInfoTextCycleHintText;
        }
        /// <summary>
        /// Resolution order: merged table, then the built-in table, then the raw enum name.
        /// </summary>
        internal string DropInfoTextQuality(PickupObject.ItemQuality quality)
        {
            string key = quality.ToString();
            return DropInfoTextTableValue(dropInfoTextQualityText, key, BuiltinDropInfoQualityText(quality));
        }

        private static string BuiltinDropInfoQualityText(PickupObject.ItemQuality quality)
        {
            string value;
            return BuiltinDropInfoTextTable(
                DropInfoTextBuiltin().qualityKeys,
                DropInfoTextBuiltin().qualityTexts,
                quality.ToString(),
                out value) ? value : quality.ToString();
        }

        /// <summary>
        /// Returns "" when the document has no text for this style, leaving the caller to pick the
        /// fallback.
        /// </summary>
        internal string DropInfoTextStyleOverride(ProjectileModule.ShootStyle style)
        {
            string value;
            return DropInfoTextTextMap(dropInfoTextStyleText, style.ToString(), out value) ? value : "";
        }

        internal string DropInfoTextStyleFallback(ProjectileModule.ShootStyle style)
        {
            string value;
            return BuiltinDropInfoTextTable(
                DropInfoTextBuiltin().styleKeys,
                DropInfoTextBuiltin().styleTexts,
                style.ToString(),
                out value) ? value : "";
        }

        private static bool DropInfoTextTextMap(Dictionary<string, string> map, string key, out string text)
        {
            text = "";
            return map != null && map.TryGetValue(key, out text) && !string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// Linear search that returns the first key match whose text is not empty.
        /// </summary>
        private static bool BuiltinDropInfoTextTable(string[] keys, string[] texts, string key, out string text)
        {
            text = "";
            if (keys == null || texts == null) return false;
            int count = Math.Min(keys.Length, texts.Length);
            for (int i = 0; i < count; i++)
                if (keys[i] == key && !string.IsNullOrEmpty(texts[i])) { text = texts[i]; return true; }
            return false;
        }

        /// <summary>
        /// Buckets 1 to 4 choose the owner phrase; every other bucket yields "". ownerMine is not
        /// reachable from here.
        /// </summary>
        internal string DropInfoTextOwnerNote(int bucket, string shareKey)
        {
            DropInfoTextDocument doc = DropInfoTextCurrent();
            DropInfoTextDocument builtin = DropInfoTextBuiltin();
            switch (bucket)
            {
                case 1: return DropInfoTextOwnerRow(DropInfoTextOr(doc.ownerPendingShare, builtin.ownerPendingShare), shareKey);
                case 2: return DropInfoTextOwnerRow(DropInfoTextOr(doc.ownerMineShared, builtin.ownerMineShared), shareKey);
                case 3: return DropInfoTextOwnerRow(DropInfoTextOr(doc.ownerSharedAnyone, builtin.ownerSharedAnyone), shareKey);
                case 4: return DropInfoTextOwnerRow(DropInfoTextOr(doc.ownerTeammate, builtin.ownerTeammate), shareKey);
                default: return "";
            }
        }

        /// <summary>
        /// Substitutes the share key for "{0}", e.g. "{0} Share" with key "F" gives "F Share".
        /// Templates without the placeholder, and null or empty ones, are returned unchanged.
        /// </summary>
        private static string DropInfoTextOwnerRow(string template, string shareKey)
        {
            if (string.IsNullOrEmpty(template) || template.IndexOf("{0}") < 0)
            {
                return template;
            }
            return template.Replace("{0}", shareKey);
        }
        internal string DropInfoTextSource() { return dropInfoTextActive != null ? "json" : "builtin"; }
        internal long DropInfoTextFailures { get { return dropInfoTextFailures; } }
        internal int DropInfoTextGeneration { get { return dropInfoTextGeneration; } }
        /// <summary>
        /// A custom label is used only when the document's array reaches this index and the entry
        /// is not empty. The built-in lookup assumes the enum value is below 37.
        /// </summary>
        private string DropInfoTextLabel(DropInfoLabel label)
        {
            int index = (int)label;
            string[] labels = DropInfoTextCurrent().labels;
            string custom = labels != null && index < labels.Length ? labels[index] : "";
            return DropInfoTextOr(custom, DropInfoTextBuiltin().labels[index]);
        }
        internal string DropInfoTextTypeLabel() { return DropInfoTextLabel(DropInfoLabel.TypeLabel); }
        internal string DropInfoTextTypeGun() { return DropInfoTextLabel(DropInfoLabel.TypeGun); }
        internal string DropInfoTextTypeActive() { return DropInfoTextLabel(DropInfoLabel.TypeActive); }
        internal string DropInfoTextTypePassive() { return DropInfoTextLabel(DropInfoLabel.TypePassive); }
        internal string DropInfoTextTypePickup() { return DropInfoTextLabel(DropInfoLabel.TypePickup); }
        internal string DropInfoTextEstimated() { return DropInfoTextLabel(DropInfoLabel.Estimated); }
        internal string DropInfoTextDamage() { return DropInfoTextLabel(DropInfoLabel.Damage); }
        internal string DropInfoTextExplosion() { return DropInfoTextLabel(DropInfoLabel.Explosion); }
        internal string DropInfoTextPerSecond() { return DropInfoTextLabel(DropInfoLabel.PerSecond); }
        internal string DropInfoTextMagazine() { return DropInfoTextLabel(DropInfoLabel.Magazine); }
        internal string DropInfoTextReserveAmmo() { return DropInfoTextLabel(DropInfoLabel.ReserveAmmo); }
        internal string DropInfoTextReload() { return DropInfoTextLabel(DropInfoLabel.Reload); }
        internal string DropInfoTextFireInterval() { return DropInfoTextLabel(DropInfoLabel.FireInterval); }
        internal string DropInfoTextBurst() { return DropInfoTextLabel(DropInfoLabel.Burst); }
        internal string DropInfoTextBurstInterval() { return DropInfoTextLabel(DropInfoLabel.BurstInterval); }
        internal string DropInfoTextCharge() { return DropInfoTextLabel(DropInfoLabel.Charge); }
        internal string DropInfoTextProjectileSpeed() { return DropInfoTextLabel(DropInfoLabel.ProjectileSpeed); }
        internal string DropInfoTextRange() { return DropInfoTextLabel(DropInfoLabel.Range); }
        internal string DropInfoTextKnockback() { return DropInfoTextLabel(DropInfoLabel.Knockback); }
        internal string DropInfoTextSpread() { return DropInfoTextLabel(DropInfoLabel.Spread); }
        internal string DropInfoTextModules() { return DropInfoTextLabel(DropInfoLabel.Modules); }
        internal string DropInfoTextInfinite() { return DropInfoTextLabel(DropInfoLabel.Infinite); }
        internal string DropInfoTextPrice() { return DropInfoTextLabel(DropInfoLabel.Price); }
        internal string DropInfoTextSale() { return DropInfoTextLabel(DropInfoLabel.Sale); }
        internal string DropInfoTextUnsellable() { return DropInfoTextLabel(DropInfoLabel.Unsellable); }
        internal string DropInfoTextUses() { return DropInfoTextLabel(DropInfoLabel.Uses); }
        internal string DropInfoTextRoomCooldown() { return DropInfoTextLabel(DropInfoLabel.RoomCooldown); }
        internal string DropInfoTextTimeCooldown() { return DropInfoTextLabel(DropInfoLabel.TimeCooldown); }
        internal string DropInfoTextDamageCooldown() { return DropInfoTextLabel(DropInfoLabel.DamageCooldown); }
        internal string DropInfoTextGunSummary() { return DropInfoTextLabel(DropInfoLabel.GunSummary); }
        internal string DropInfoTextSynergy() { return DropInfoTextLabel(DropInfoLabel.Synergy); }
        internal string DropInfoTextSynergyAny() { return DropInfoTextLabel(DropInfoLabel.SynergyAny); }
        internal string DropInfoTextSynergyMore() { return DropInfoTextLabel(DropInfoLabel.SynergyMore); }
        internal string DropInfoTextSynergyActive() { return DropInfoTextLabel(DropInfoLabel.SynergyActive); }
        /// <summary>
        /// Notes are keyed by the pickup id written in invariant decimal, e.g. 123 → "123", and
        /// come only from the JSON file, so without one the result is "".
        /// </summary>
        internal string DropInfoTextItemNote(int pickupId)
        {
            string key = pickupId.ToString(CultureInfo.InvariantCulture);
            string value;
            return DropInfoTextTextMap(dropInfoTextItemNote, key, out value) ? value : "";
        }

        /// <summary>
        /// The built-in text, or "" if the class is absent, becomes the fallback when the merged
        /// table has no usable entry.
        /// </summary>
        internal string DropInfoTextGunClass(GunClass gunClass)
        {
            string builtin;
            BuiltinDropInfoTextTable(
                DropInfoTextBuiltin().classKeys,
                DropInfoTextBuiltin().classTexts,
                gunClass.ToString(),
                out builtin);
            return DropInfoTextTableValue(dropInfoTextClassText, gunClass.ToString(), builtin);
        }

        /// <summary>
        /// With no custom or built-in text, the enum name itself is shown.
        /// </summary>
        internal string DropInfoTextCurrency(ShopItemController.ShopCurrencyType currency)
        {
            return DropInfoTextTableValue(
                dropInfoTextCurrencyText,
                currency.ToString(),
                currency.ToString());
        }

        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        private bool DropInfoEnabled { get { return cfgDropInfoEnabled == null || cfgDropInfoEnabled.Value; } }

        /// <summary>
        /// F8 is used when no config entry is bound.
        /// </summary>
        private KeyCode DropInfoToggleKey
        {
            get
            {
                return cfgDropInfoToggleKey == null ? KeyCode.F8 : cfgDropInfoToggleKey.Value;
            }
        }

        /// <summary>
        /// KeyCode.None disables the hint text entirely.
        /// </summary>
        private string DropInfoHideHintText()
        {
            KeyCode key = DropInfoToggleKey;
            if (key == KeyCode.None) return "";
            return MenuText("[" + key + "] Hide Info", "[" + key + "] 隐藏图鉴");
        }

        private void ToggleDropInfoPanelEnabled()
        {
            SetDropInfoPanelEnabled(!DropInfoEnabled);
        }

        /// <summary>
        /// Writes the setting and saves the config at once; a failed save is only logged. It then
        /// shows a notice for 1.8 seconds that names the current toggle key.
        /// </summary>
        private void SetDropInfoPanelEnabled(bool enabled)
        {
            if (cfgDropInfoEnabled != null) cfgDropInfoEnabled.Value = enabled;
            try { Config.Save(); }
            catch (Exception e) { LogBoth("保存左侧图鉴开关失败: " + e.Message); }
            KeyCode key = DropInfoToggleKey;
            dropInfoToggleNoticeText = enabled
                ? MenuText("Left Info Panel: ON (" + key + ")", "左侧图鉴：已开启（按 " + key + " 隐藏）")
                : MenuText("Left Info Panel: OFF (Press " + key + " to show)", "左侧图鉴：已关闭（按 " + key + " 重新开启）");
            dropInfoToggleNoticeUntil = Time.unscaledTime + 1.80f;
            LogBoth("DROP-INFO toggle enabled=" + enabled);
        }

        /// <summary>
        /// The style is created lazily from GUI.skin, so this must run during Unity's OnGUI. The
        /// font size is never below 13. The width is capped at the screen width minus 24, the
        /// height is at least 34·scale, and the box is centred horizontally 18·scale below the top.
        /// </summary>
        private void DrawDropInfoToggleNotice()
        {
            if (string.IsNullOrEmpty(dropInfoToggleNoticeText) || Time.unscaledTime >= dropInfoToggleNoticeUntil) return;
            if (dropInfoToggleNoticeStyle == null)
            {
                dropInfoToggleNoticeStyle = new GUIStyle(GUI.skin.box);
                dropInfoToggleNoticeStyle.alignment = TextAnchor.MiddleCenter;
                dropInfoToggleNoticeStyle.wordWrap = true;
                dropInfoToggleNoticeStyle.normal.textColor = UiTheme.BrassBright;
            }
            float s = HudScale();
            dropInfoToggleNoticeStyle.fontSize = Mathf.Max(13, Mathf.RoundToInt(14f * s));
            float width = Mathf.Min(420f * s, Screen.width - 24f);
            float height = Mathf.Max(34f * s, dropInfoToggleNoticeStyle.CalcHeight(new GUIContent(dropInfoToggleNoticeText), width) + 12f);
            GUI.Box(new Rect((Screen.width - width) * 0.5f, 18f * s, width, height), dropInfoToggleNoticeText, dropInfoToggleNoticeStyle);
        }
    }
}
