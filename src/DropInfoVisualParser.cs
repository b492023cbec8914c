/*
 * Turns the pre-assembled text fields of a dropped item's info panel (quality, type, stats,
 * synergy, description and two notes) into one DropInfoVisualModel made of badges, primary and
 * secondary stat rows, synergy entries, and summary and full-entry text. Parse runs the section
 * parsers in a fixed order; each one writes its own parts of the model, except that the badge list
 * is filled both from quality/type and from stat tokens. Every configurable label comes from
 * DropInfoVisualLabels and is trimmed before use, and a label that trims to empty never matches.
 * All matching is ordinal and prefix-based, with '\n' separating lines and " | " separating
 * segments.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // 掉落物浮标信息面板的纯解析层
    // 负责把各来源拼装好的文本切分成结构化数据
    // 不调用 Unity、不访问 GUI、不读取 prefs，方便做可重复的单元测试
    // 不认识的片段全部落到兜底摘要，不丢信息
    internal static class DropInfoVisualParser
    {
        // 内置的品质标签与类别前缀是固定字面量，不随配置改变
        // 配置里的品质标签只有与内置标签不同时才作为品质徽章的前缀
        private const string BuiltinQualityLabel = "品质";
        /// <summary>
        /// The trailing space is part of the prefix, so a token must have text after the class word
        /// to be caught here.
        /// </summary>
        private const string BuiltinClassPrefix = "类别 ";

        /// <summary>
        /// Any text argument may be null or empty; SafeTrim turns those into "", so each section is
        /// then skipped or left at the model's defaults.
        /// </summary>
        internal static DropInfoVisualModel Parse(string quality, string type, string stats,
            string synergy, string description, string note, string itemNote,
            DropInfoVisualLabels labels)
        {
            // A null label set is replaced by a freshly constructed DropInfoVisualLabels, so no
            // parser below has to null-check l itself.
            DropInfoVisualLabels l = labels ?? new DropInfoVisualLabels();
            DropInfoVisualModel model = new DropInfoVisualModel();

            // Order matters: quality and type badges are appended before any badge produced while
            // parsing stats, since both append to model.badges.
            ParseBadges(model, quality, type, l);
            ParseStats(model, stats, l);
            ParseSynergies(model, synergy, l);
            ParseDescription(model, description, l);

            // 主人备注和单物品备注一律视为自由文本，去掉首尾空白后展示
            model.ownerNote = SafeTrim(note);
            model.itemNote = SafeTrim(itemNote);
            return model;
        }

        // 品质拼成「品质 S级」再整体当徽章，类型段跳过标签后按「 | 」拆成武器类型与交互提示
        private static void ParseBadges(DropInfoVisualModel model, string quality, string type,
            DropInfoVisualLabels l)
        {
            string q = SafeTrim(quality);
            if (q.Length > 0)
            {
                // Example: with quality "S", a label equal to BuiltinQualityLabel (or empty) gives
                // the badge "S", while a label "Tier" gives "Tier S".
                string leadQ = SafeTrim(l.qualityLabel);
                string qualityText = leadQ.Length > 0 && leadQ != BuiltinQualityLabel
                    ? leadQ + " " + q : q;
                AddBadge(model, qualityText, DropInfoBadgeTone.Quality);
            }
            string t = SafeTrim(type);
            if (t.Length == 0)
            {
                return;
            }
            // Example: typeLabel "Type" and type "Type Pistol | Press E" give an Accent badge
            // "Pistol" and a Muted badge "Press E"; Accent goes to raw segment 0 only, so an empty
            // first segment leaves no Accent badge.
            string body = StripLeadingLabel(t, l.typeLabel);
            string[] segments = body.Split(new[] { " | " }, StringSplitOptions.None);
            for (int i = 0; i < segments.Length; i++)
            {
                string seg = SafeTrim(segments[i]);
                if (seg.Length == 0)
                {
                    continue;
                }
                AddBadge(model, seg, i == 0 ? DropInfoBadgeTone.Accent : DropInfoBadgeTone.Muted);
            }
        }

        // 属性按换行切行，行内「 | 」切段，切好的段再逐段分类
        private static void ParseStats(DropInfoVisualModel model, string stats,
            DropInfoVisualLabels l)
        {
            if (string.IsNullOrEmpty(stats))
            {
                return;
            }
            // Only '\n' splits lines; a trailing '\r' is removed by SafeTrim. lineIndex counts
            // blank lines too, so the first-token badge rule in ParseStatToken applies only when
            // the very first raw line holds text.
            string[] lines = stats.Split('\n');
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                string line = SafeTrim(lines[lineIndex]);
                if (line.Length == 0)
                {
                    continue;
                }
                string[] tokens = line.Split(new[] { " | " }, StringSplitOptions.None);
                for (int tokenIndex = 0; tokenIndex < tokens.Length; tokenIndex++)
                {
                    string token = SafeTrim(tokens[tokenIndex]);
                    if (token.Length == 0)
                    {
                        continue;
                    }
                    ParseStatToken(model, token, lineIndex, tokenIndex, l);
                }
            }
        }

        // 单个属性段按固定顺序分类：类别前缀、DPS 字面量、花费、不可出售、伤害、其余已知标签
        // 都不命中才落到兜底摘要，绝不丢信息
        private static void ParseStatToken(DropInfoVisualModel model, string token,
            int lineIndex, int tokenIndex, DropInfoVisualLabels l)
        {
            // The class prefix is a fixed literal checked before every configurable label, so it
            // wins even if a configured label starts the same way.
            string builtinClassPrefix = BuiltinClassPrefix;
            if (token.StartsWith(builtinClassPrefix, StringComparison.Ordinal))
            {
                string cls = SafeTrim(token.Substring(builtinClassPrefix.Length));
                if (cls.Length > 0)
                {
                    AddBadge(model, cls, DropInfoBadgeTone.Muted);
                }
                return;
            }
            string value;
            // Example: with estimatedLabel "est", the token "DPS 12.5 (est)" yields value "12.5"
            // and sets hasEstimatedDps; a value without that exact suffix is kept unchanged and
            // the flag is left alone.
            if (MatchLabel(token, "DPS", out value))
            {
                string estimated = SafeTrim(l.estimatedLabel);
                if (estimated.Length > 0)
                {
                    string suffix = " (" + estimated + ")";
                    if (value.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        value = SafeTrim(value.Substring(0, value.Length - suffix.Length));
                        model.hasEstimatedDps = true;
                    }
                }
                model.primaryStats.Add(new DropInfoStatItem
                {
                    label = "DPS",
                    value = value,
                    tone = DropInfoStatTone.Gold
                });
                return;
            }
            // 值里带空格的花费升级为徽章，其它值保持行内
            if (MatchLabel(token, l.priceLabel, out value))
            {
                // Example: with priceLabel "Price", "Price 30" becomes an inline Gold stat, while
                // "Price 30 coins" becomes the whole badge "Price 30 coins".
                if (value.IndexOf(' ') >= 0)
                {
                    AddBadge(model, SafeTrim(l.priceLabel) + " " + value, DropInfoBadgeTone.Gold);
                    return;
                }
                model.primaryStats.Add(new DropInfoStatItem
                {
                    label = SafeTrim(l.priceLabel),
                    value = value,
                    tone = DropInfoStatTone.Gold
                });
                return;
            }
            // 不可出售段不带「标签 值」形状，单独按全等命中，绝不当成兜底摘要整段丢弃
            if (!string.IsNullOrEmpty(l.unsellableLabel)
                && token == SafeTrim(l.unsellableLabel))
            {
                // The row is titled with saleLabel and shows the unsellable text itself as its
                // value; this check runs before the saleLabel known-stat match further down.
                model.primaryStats.Add(new DropInfoStatItem
                {
                    label = SafeTrim(l.saleLabel),
                    value = token,
                    tone = DropInfoStatTone.Muted
                });
                return;
            }
            // The first label that matches wins, so when one label followed by a space begins
            // another label, the earlier check here takes the token.
            if (MatchLabel(token, l.damageLabel, out value))
            {
                model.primaryStats.Add(new DropInfoStatItem
                {
                    label = SafeTrim(l.damageLabel),
                    value = value,
                    tone = DropInfoStatTone.Emphasis
                });
                return;
            }
            // 其余已知标签必须在通用「标签 值」兜底之前命中
            if (TryAddKnownStat(model.primaryStats, token, l.magazineLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.primaryStats, token, l.reserveAmmoLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.primaryStats, token, l.reloadLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.primaryStats, token, l.usesLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.primaryStats, token, l.roomCooldownLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.primaryStats, token, l.timeCooldownLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.primaryStats, token, l.damageCooldownLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.primaryStats, token, l.saleLabel, DropInfoStatTone.Muted))
            {
                return;
            }
            // Tokens reach this second group only after every primary label has failed, and the
            // matches go to secondaryStats rather than primaryStats.
            if (TryAddKnownStat(model.secondaryStats, token, l.fireIntervalLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.burstLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.burstIntervalLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.chargeLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.projectileSpeedLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.rangeLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.knockbackLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.spreadLabel, DropInfoStatTone.Normal)
                || TryAddKnownStat(model.secondaryStats, token, l.modulesLabel, DropInfoStatTone.Normal))
            {
                return;
            }
            // 第一行第一段若不含数字就按徽章处理
            if (lineIndex == 0 && tokenIndex == 0 && !ContainsDigit(token))
            {
                // Example: a leading token "Semi-automatic" becomes a Muted badge, whereas "Rare
                // 2" contains a digit and drops to the split below.
                AddBadge(model, token, DropInfoBadgeTone.Muted);
                return;
            }
            // 兜底摘要保留为一条属性，按首个空格切成「标签 值」使标签与值垂直对齐
            // 第一个空格两侧都存在才算，否则整段按标签处理，绝不丢失
            int spaceIndex = token.IndexOf(' ');
            if (spaceIndex > 0 && spaceIndex + 1 < token.Length)
            {
                model.secondaryStats.Add(new DropInfoStatItem
                {
                    label = SafeTrim(token.Substring(0, spaceIndex)),
                    value = SafeTrim(token.Substring(spaceIndex + 1)),
                    tone = DropInfoStatTone.Normal
                });
            }
            else
            {
                model.secondaryStats.Add(new DropInfoStatItem
                {
                    label = token,
                    value = "",
                    tone = DropInfoStatTone.Muted
                });
            }
        }

        // 命中已知标签时按对应重要程度归入主属性或次要属性，返回值表示是否命中
        private static bool TryAddKnownStat(List<DropInfoStatItem> target,
            string token, string label, DropInfoStatTone tone)
        {
            // The row's label is the trimmed configured label, not the text taken from the token.
            string value;
            if (!MatchLabel(token, label, out value))
            {
                return false;
            }
            target.Add(new DropInfoStatItem
            {
                label = SafeTrim(label),
                value = value,
                tone = tone
            });
            return true;
        }

        // 「标签 值」形状要求标签之后紧跟一个空格且标签与值都非空
        private static bool MatchLabel(string token, string label, out string value)
        {
            value = "";
            string clean = SafeTrim(label);
            // Example: label "Ammo" matches "Ammo 12" with value "12"; "Ammo", "Ammo12" and "Ammo
            // " all fail, the last because the trimmed value is empty.
            if (clean.Length == 0 || token.Length <= clean.Length + 1)
            {
                return false;
            }
            if (!token.StartsWith(clean, StringComparison.Ordinal))
            {
                return false;
            }
            if (token[clean.Length] != ' ')
            {
                return false;
            }
            value = SafeTrim(token.Substring(clean.Length + 1));
            return value.Length > 0;
        }

        // 协同按换行切行，「{协同标签} 」前缀先剥，再识别末尾的「 生效」与括号括起来的条件
        // 「更多协同」总览行在剥前缀前整行单独识别，避免被当成协同名字
        private static void ParseSynergies(DropInfoVisualModel model, string synergy,
            DropInfoVisualLabels l)
        {
            if (string.IsNullOrEmpty(synergy))
            {
                return;
            }
            List<DropInfoSynergyItem> activeItems = new List<DropInfoSynergyItem>();
            List<DropInfoSynergyItem> inactiveItems = new List<DropInfoSynergyItem>();
            // The overview line is tested before the synergy label is stripped, so it is stored
            // whole in synergyMoreText and produces no item; if several such lines occur, the last
            // one wins.
            string moreLabel = SafeTrim(l.synergyMoreLabel);
            string activeToken = SafeTrim(l.synergyActiveLabel);
            string[] lines = synergy.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = SafeTrim(lines[i]);
                if (line.Length == 0)
                {
                    continue;
                }
                if (moreLabel.Length > 0
                    && (line == moreLabel || line.StartsWith(moreLabel + " ", StringComparison.Ordinal)))
                {
                    model.synergyMoreText = line;
                    continue;
                }
                line = StripLeadingLabel(line, l.synergyLabel);
                bool active = false;
                // Example: with synergyLabel "Synergy" and active token "ON", "Synergy Twin Guns
                // ON" is first stripped to "Twin Guns ON", then marked active and left as "Twin
                // Guns".
                if (activeToken.Length > 0)
                {
                    if (line == activeToken)
                    {
                        active = true;
                        // A line that is only the active token still yields an active item with an
                        // empty name.
                        line = "";
                    }
                    else if (line.EndsWith(" " + activeToken, StringComparison.Ordinal))
                    {
                        active = true;
                        line = SafeTrim(line.Substring(0, line.Length - activeToken.Length - 1));
                    }
                }
                DropInfoSynergyItem item = new DropInfoSynergyItem();
                item.active = active;
                // Example: "Twin Guns (needs X)" gives name "Twin Guns" and needs "needs X"; the
                // split uses the first '(' and needs a closing ')' at the very end, and the
                // substring length drops both parentheses.
                int lparen = line.IndexOf('(');
                if (lparen >= 0 && line.EndsWith(")", StringComparison.Ordinal))
                {
                    item.name = SafeTrim(line.Substring(0, lparen));
                    item.needs = SafeTrim(line.Substring(lparen + 1, line.Length - lparen - 2));
                }
                else
                {
                    item.name = line;
                }
                // Entries with no name, no condition and no active mark are dropped so they do not
                // render as blank rows.
                if (item.name.Length == 0 && item.needs.Length == 0 && !item.active)
                {
                    continue;
                }
                if (item.active)
                {
                    activeItems.Add(item);
                }
                else
                {
                    inactiveItems.Add(item);
                }
            }
            // 激活中的协同永远排在未激活的前面
            for (int i = 0; i < activeItems.Count; i++)
            {
                // Items keep their input order within each group; only active versus inactive
                // reorders them.
                model.synergies.Add(activeItems[i]);
            }
            for (int i = 0; i < inactiveItems.Count; i++)
            {
                model.synergies.Add(inactiveItems[i]);
            }
        }

        // 描述中出现「空行 + 说明标签 」时按此切片，前段作摘要，后段作完整说明
        // 未切片时依次尝试武器摘要、摘要、说明标签，最先命中的标签决定位置，都不命中整段作完整说明
        private static void ParseDescription(DropInfoVisualModel model, string description,
            DropInfoVisualLabels l)
        {
            string body = SafeTrim(description);
            if (body.Length == 0)
            {
                return;
            }
            string descriptionLabel = SafeTrim(l.descriptionLabel);
            string summary = "";
            string fullEntry = "";
            if (descriptionLabel.Length > 0)
            {
                // The marker needs a blank line, the label and a space. Example: "Summary Fast
                // gun\n\nDescription Long text" splits into summary "Summary Fast gun" and full
                // entry "Long text", with the full-entry title set to the label.
                string splitMarker = "\n\n" + descriptionLabel + " ";
                int split = body.IndexOf(splitMarker, StringComparison.Ordinal);
                if (split >= 0)
                {
                    summary = SafeTrim(body.Substring(0, split));
                    fullEntry = SafeTrim(body.Substring(split + splitMarker.Length));
                    model.fullEntryTitle = descriptionLabel;
                    model.fullEntryText = fullEntry;
                }
            }
            // The summary is non-empty exactly when the marker was found, because the trimmed body
            // cannot begin with the marker's blank line.
            if (summary.Length > 0)
            {
                AssignSummary(model, summary, l);
                return;
            }
            string text;
            // Without the split marker, the label found at the start decides where the whole
            // remaining body goes, so this path never fills both summary and full entry.
            if (MatchLabel(body, l.gunSummaryLabel, out text))
            {
                model.summaryTitle = SafeTrim(l.gunSummaryLabel);
                model.summaryText = text;
                return;
            }
            if (MatchLabel(body, l.summaryLabel, out text))
            {
                model.summaryTitle = SafeTrim(l.summaryLabel);
                model.summaryText = text;
                return;
            }
            if (MatchLabel(body, l.descriptionLabel, out text))
            {
                model.fullEntryTitle = descriptionLabel;
                model.fullEntryText = text;
                return;
            }
            // Fallback: the full body becomes the full entry, titled with the trimmed description
            // label, which may be empty.
            model.fullEntryTitle = descriptionLabel;
            model.fullEntryText = body;
        }

        // 摘要段自身可能带武器摘要或摘要标签的前缀，命中即剥掉并用对应抬头，都不命中用摘要抬头
        private static void AssignSummary(DropInfoVisualModel model, string summaryBlock,
            DropInfoVisualLabels l)
        {
            string text;
            if (MatchLabel(summaryBlock, l.gunSummaryLabel, out text))
            {
                model.summaryTitle = SafeTrim(l.gunSummaryLabel);
                model.summaryText = text;
                return;
            }
            if (MatchLabel(summaryBlock, l.summaryLabel, out text))
            {
                model.summaryTitle = SafeTrim(l.summaryLabel);
                model.summaryText = text;
                return;
            }
            // A summary block without a recognised prefix is kept whole but still titled with the
            // summary label.
            model.summaryTitle = SafeTrim(l.summaryLabel);
            model.summaryText = summaryBlock;
        }

        // 文本以「标签 」开头时剥掉该前缀，否则原样返回
        private static string StripLeadingLabel(string text, string label)
        {
            string clean = SafeTrim(label);
            // Example: label "Synergy" turns "Synergy Twin Guns" into "Twin Guns", while
            // "SynergyTwin" is returned unchanged; an empty label never strips anything.
            if (clean.Length > 0 && text.StartsWith(clean + " ", StringComparison.Ordinal))
            {
                return SafeTrim(text.Substring(clean.Length + 1));
            }
            return text;
        }

        private static void AddBadge(DropInfoVisualModel model, string text,
            DropInfoBadgeTone tone)
        {
            // Empty text never becomes a badge, so a caller may pass any result without checking
            // its length first.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            model.badges.Add(new DropInfoBadge { text = text, tone = tone });
        }

        /// <summary>
        /// Only ASCII digits 0 to 9 count; other numeric characters such as full-width digits do
        /// not.
        /// </summary>
        private static bool ContainsDigit(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= '0' && text[i] <= '9')
                {
                    return true;
                }
            }
            return false;
        }

        private static string SafeTrim(string value)
        {
            // Null and empty both map to "", so every value taken from here is non-null and can be
            // compared or have its Length read directly.
            return string.IsNullOrEmpty(value) ? "" : value.Trim();
        }
    }
}
