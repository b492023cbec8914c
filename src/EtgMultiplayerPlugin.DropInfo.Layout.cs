/*
 * Lays out and draws an item info panel with Unity's immediate-mode GUI: a wrapped row of header
 * badges, then stacked sections for summary, stats, synergies, full entry text and notes, inside a
 * scrollable viewport. Layout and drawing are split. SyncDropInfoHeader and
 * BuildDropInfoVisualLayout compute every offset and height once for a given width and scale. The
 * Draw methods replay those numbers each frame. DropInfoLayoutDetails caches the current and
 * previous layouts so that switching between two content widths does not rebuild every time. The
 * padding constants in the layout code are repeated in the draw code and must be changed together.
 * Several draw methods recolor shared GUIStyle fields for one label and then set the color back.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Dungeonator;
using Pathfinding;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const float HurtFlashSeconds = 0.14f;

        /// <summary>
        /// Layout that was current before the last switch, kept so that alternating between two
        /// widths can reuse it. DrawDropInfoDescription produces two widths, with and without the
        /// 14*scale scrollbar reserve.
        /// </summary>
        private EtgMultiplayerPlugin.DropInfoVisualLayout dropInfoPreviousLayout;
        /// <summary>
        /// These styles are shared across the panel, and some draw methods temporarily rewrite
        /// their normal.textColor, so code that reads these colors must not assume they stay fixed
        /// during a draw.
        /// </summary>
        private GUIStyle dropInfoSectionStyle;
        private GUIStyle dropInfoSummaryStyle;
        private GUIStyle dropInfoStatLabelStyle;
        private GUIStyle dropInfoStatValueStyle;
        private GUIStyle dropInfoStatPrimaryValueStyle;
        private GUIStyle dropInfoSynergyNameStyle;
        private GUIStyle dropInfoSynergyNeedsStyle;
        private GUIStyle dropInfoSynergyActiveNameStyle;
        private GUIStyle dropInfoSynergyActiveNeedsStyle;
        private GUIStyle dropInfoOwnerNoteStyle;
        private GUIStyle dropInfoScrollTrackStyle;
        /// <summary>
        /// Badge width, name width and scale from the last header layout; SyncDropInfoHeader
        /// compares new arguments against these and skips recomputation when they are within
        /// tolerance.
        /// </summary>
        private float dropInfoHeaderWidth;
        private float dropInfoHeaderScale;
        private float dropInfoHeaderNameWidth;

        /// <summary>
        /// Maps a pedestal to its networked pickup, so that DropInfoShareHintText can turn a
        /// highlighted pedestal into the NetPickup it holds.
        /// </summary>
        private readonly Dictionary<RewardPedestal, EtgMultiplayerPlugin.NetPickup> pedestalPickups = new Dictionary<RewardPedestal, EtgMultiplayerPlugin.NetPickup>();
        /// <summary>
        /// Zero-based index into pickupHighlightCandidates, where a negative value means nothing is
        /// selected; DropInfoSelectionText shows it one-based.
        /// </summary>
        private int pickupHighlightSelection;

        /// <summary>
        /// Recomputes the header's fitted name and a left-to-right flow of badge rectangles
        /// relative to the header origin, which DrawDropInfoHeaderBadges later offsets by its start
        /// position. The visual model is built lazily on first use.
        /// </summary>
        private void SyncDropInfoHeader(float badgeMaxWidth, float nameWidth, float scale)
        {
            if (this.dropInfoRow == null) return;
            if (this.dropInfoVisual == null) this.dropInfoVisual = BuildDropInfoVisual(this.dropInfoRow);
            // Widths are compared to half a pixel and scale to 0.001, so sub-pixel jitter in the
            // caller's measurements does not trigger a full relayout every frame.
            if (Mathf.Abs(this.dropInfoHeaderWidth - badgeMaxWidth) < 0.5f
                && Mathf.Abs(this.dropInfoHeaderNameWidth - nameWidth) < 0.5f
                && Mathf.Abs(this.dropInfoHeaderScale - scale) < 0.001f)
            {
                return;
            }
            this.dropInfoHeaderWidth = badgeMaxWidth;
            this.dropInfoHeaderNameWidth = nameWidth;
            this.dropInfoHeaderScale = scale;
            this.dropInfoRow.nameWidth = nameWidth;
            this.dropInfoRow.name = FitDropInfoText(this.dropInfoRow.fullName, nameWidth, 16f * scale);
            // Allows the display name at most two badge-free name lines plus 2*scale of slack;
            // FitDropInfoMultiline truncates with an ellipsis to meet this height.
            float maxNameHeight = DropInfoLineHeight(this.dropInfoNameStyle) * 2f + 2f * scale;
            this.dropInfoHeaderDisplayName = FitDropInfoMultiline(this.dropInfoRow.fullName, nameWidth, maxNameHeight);
            this.dropInfoHeaderNameHeight = DropInfoTextHeight(this.dropInfoNameStyle, this.dropInfoHeaderDisplayName, nameWidth);

            // The badge list is rebuilt from scratch, so stale rectangles from a previous width
            // never survive.
            this.dropInfoHeaderBadges.Clear();
            float padX = 6f * scale;
            float gapX = 4f * scale;
            float gapY = 3f * scale;
            float rowHeight = DropInfoLineHeight(this.dropInfoBadgeStyle) + 2f * scale;
            float x = 0f;
            float y = 0f;
            for (int i = 0; i < this.dropInfoVisual.badges.Count; i++)
            {
                DropInfoBadge badge = this.dropInfoVisual.badges[i];
                // Each badge is its text width plus 6*scale padding on both sides, capped at
                // badgeMaxWidth so a single very long badge still fits one row.
                float w = Mathf.Min(badgeMaxWidth, MeasureDropInfoWidth(this.dropInfoBadgeStyle, badge.text) + padX * 2f);
                // Wraps only when the row already holds a badge, so the first badge of a row is
                // always placed. Example with badgeMaxWidth 100, gapX 4 and widths 40, 40, 30: the
                // badges land at x 0 and 44, and the third would end at 118, so it wraps to x 0
                // one rowHeight+gapY lower.
                if (x > 0f && x + w > badgeMaxWidth + 0.5f)
                {
                    x = 0f;
                    y += rowHeight + gapY;
                }
                EtgMultiplayerPlugin.DropInfoHeaderBadgeRect hdr = new EtgMultiplayerPlugin.DropInfoHeaderBadgeRect();
                hdr.x = x;
                hdr.y = y;
                hdr.width = w;
                hdr.height = rowHeight;
                hdr.badge = badge;
                this.dropInfoHeaderBadges.Add(hdr);
                x += w + gapX;
            }
            // Total block height is the last row's top plus one row height, and zero when there
            // are no badges, so callers can stack content directly below.
            this.dropInfoHeaderBadgesHeight = this.dropInfoHeaderBadges.Count > 0 ? y + rowHeight : 0f;
        }

        /// <summary>
        /// Returns the text unchanged when it fits. Otherwise it binary-searches the longest prefix
        /// that, with the ellipsis appended, stays within maxHeight. The search assumes height
        /// never shrinks as the prefix grows. The midpoint rounds up so the loop ends when low
        /// reaches mid. If even an empty prefix overflows, the result is just the ellipsis. Height
        /// is always measured with dropInfoNameStyle, whatever style the caller draws with.
        /// </summary>
        private string FitDropInfoMultiline(string text, float width, float maxHeight)
        {
            if (string.IsNullOrEmpty(text)) return "";
            if (DropInfoTextHeight(this.dropInfoNameStyle, text, width) <= maxHeight + 0.5f) return text;
            string ellipsis = DropInfoTextEllipsis();
            int low = 0;
            int high = text.Length;
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                string candidate = text.Substring(0, mid) + ellipsis;
                if (DropInfoTextHeight(this.dropInfoNameStyle, candidate, width) <= maxHeight + 0.5f) low = mid;
                else high = mid - 1;
            }
            return text.Substring(0, low) + ellipsis;
        }

        /// <summary>
        /// Draws the rectangles SyncDropInfoHeader produced, so that method must have run for the
        /// current row and width first.
        /// </summary>
        private void DrawDropInfoHeaderBadges(float startX, float startY, float unit, float scale)
        {
            if (this.dropInfoRow == null) return;
            for (int i = 0; i < this.dropInfoHeaderBadges.Count; i++)
            {
                EtgMultiplayerPlugin.DropInfoHeaderBadgeRect hdr = this.dropInfoHeaderBadges[i];
                Rect badgeRect = new Rect(startX + hdr.x, startY + hdr.y, hdr.width, hdr.height);
                Color fill, border, ink;
                DropInfoBadgeColors(hdr.badge.tone, this.dropInfoRow.qualityColor, out fill, out border, out ink);
                UiTheme.Fill(badgeRect, fill);
                UiTheme.Frame(badgeRect, border, unit);
                // The shared badge style is recolored per badge and reset to BrassBright after the
                // loop, which other badge drawing relies on as its resting color.
                this.dropInfoBadgeStyle.normal.textColor = ink;
                UiSkin.ShadowLabel(badgeRect, hdr.badge.text, this.dropInfoBadgeStyle);
            }
            this.dropInfoBadgeStyle.normal.textColor = UiTheme.BrassBright;
        }

        /// <summary>
        /// Chooses fill, border and text colors per badge tone. Only the Quality tone depends on
        /// the item's quality color, and any tone not listed falls back to the neutral
        /// raised-surface scheme.
        /// </summary>
        private static void DropInfoBadgeColors(DropInfoBadgeTone tone, Color qualityColor, out Color fill, out Color border, out Color ink)
        {
            switch (tone)
            {
                case DropInfoBadgeTone.Quality:
                    fill = Color.Lerp(UiTheme.Backdrop, qualityColor, 0.22f);
                    border = UiTheme.WithAlpha(qualityColor, 0.85f);
                    ink = qualityColor;
                    break;
                case DropInfoBadgeTone.Accent:
                    fill = Color.Lerp(UiTheme.Backdrop, UiTheme.Sky, 0.16f);
                    border = UiTheme.WithAlpha(UiTheme.Sky, 0.65f);
                    ink = UiTheme.Sky;
                    break;
                case DropInfoBadgeTone.Gold:
                    fill = UiTheme.BrassDeep;
                    border = UiTheme.Brass;
                    ink = UiTheme.BrassBright;
                    break;
                case DropInfoBadgeTone.Muted:
                    fill = UiTheme.Band;
                    border = UiTheme.Border;
                    ink = UiTheme.Muted;
                    break;
                default:
                    fill = UiTheme.SurfaceRaised;
                    border = UiTheme.Line;
                    ink = UiTheme.Ink;
                    break;
            }
        }

        /// <summary>
        /// Keeps two layouts. If the current one Fits the request nothing happens; otherwise the
        /// previous one is reused if it Fits, or a new one is built, and the old current becomes
        /// the previous. For example, building at width A then width B leaves A as previous, so
        /// returning to A swaps it back without a rebuild.
        /// </summary>
        private void DropInfoLayoutDetails(float contentWidth, float scale)
        {
            if (this.dropInfoRow == null) return;
            if (this.dropInfoVisual == null) this.dropInfoVisual = BuildDropInfoVisual(this.dropInfoRow);
            if (this.dropInfoVisualLayout != null && this.dropInfoVisualLayout.Fits(contentWidth, scale)) return;
            EtgMultiplayerPlugin.DropInfoVisualLayout next = this.dropInfoPreviousLayout;
            if (next == null || !next.Fits(contentWidth, scale))
            {
                next = BuildDropInfoVisualLayout(this.dropInfoVisual, contentWidth, scale);
            }
            this.dropInfoPreviousLayout = this.dropInfoVisualLayout;
            this.dropInfoVisualLayout = next;
        }

        /// <summary>
        /// Stacks the sections vertically from y = 0 and records each section's top and height for
        /// DrawDropInfoVisualBody. A section gets a leading gap only when something was placed
        /// above it. Sections that are absent leave their fields unset, and the draw code tests
        /// those heights before drawing. The final y becomes totalHeight, which drives the scroll
        /// decision.
        /// </summary>
        private EtgMultiplayerPlugin.DropInfoVisualLayout BuildDropInfoVisualLayout(DropInfoVisualModel visual, float width, float scale)
        {
            EtgMultiplayerPlugin.DropInfoVisualLayout layout = new EtgMultiplayerPlugin.DropInfoVisualLayout();
            layout.width = width;
            layout.scale = scale;
            float y = 0f;
            float sectionGap = 10f * scale;
            float sectionHeaderHeight = DropInfoLineHeight(this.dropInfoSectionStyle);
            float sectionHeaderGap = 4f * scale;

            if (!string.IsNullOrEmpty(visual.summaryText))
            {
                float padding = 8f * scale;
                float vPad = 5f * scale;
                // Summary text spans the width minus 8*scale left padding and 6*scale right
                // margin, with a floor of 20; DrawDropInfoVisualBody uses the same expression so
                // the measured height matches the drawn rect.
                float textWidth = Mathf.Max(20f, width - padding - 6f * scale);
                float textHeight = DropInfoTextHeight(this.dropInfoSummaryStyle, visual.summaryText, textWidth);
                layout.summaryY = y;
                layout.summaryTextHeight = textHeight;
                layout.summaryHeight = textHeight + vPad * 2f;
                y += layout.summaryHeight;
            }

            if (visual.HasStats)
            {
                // The section gap is added only when content already sits above, so the first
                // visible section starts flush at the top.
                if (y > 0f) y += sectionGap;
                layout.statsSectionY = y;
                layout.statsHeaderHeight = sectionHeaderHeight;
                y += sectionHeaderHeight + sectionHeaderGap;
                if (visual.primaryStats.Count > 0)
                {
                    float cardPadding = 8f * scale;
                    float cardPadV = 6f * scale;
                    float rowHeight = Mathf.Max(DropInfoLineHeight(this.dropInfoStatLabelStyle), DropInfoLineHeight(this.dropInfoStatPrimaryValueStyle));
                    float rowGap = 3f * scale;
                    // Two columns share the card's inner width around a 14*scale gutter. For
                    // example, at width 300 and scale 1 the inner width is 284 and each column is
                    // 135; DrawDropInfoStatGrid recomputes the same column width, so pairing
                    // decisions made here hold when drawing.
                    float innerWidth = Mathf.Max(40f, width - cardPadding * 2f);
                    float mid = 14f * scale;
                    float colWidth = Mathf.Max(20f, (innerWidth - mid) * 0.5f);
                    float gridHeight = PopulateStatRows(layout.primaryRows, visual.primaryStats, innerWidth, colWidth,
                        rowHeight, rowGap, this.dropInfoStatLabelStyle, this.dropInfoStatPrimaryValueStyle, scale);
                    layout.primaryCardY = y;
                    // The card height wraps the stat grid with 6*scale of padding above and below;
                    // the draw code offsets the grid by the same 6*scale.
                    layout.primaryCardHeight = gridHeight + cardPadV * 2f;
                    y += layout.primaryCardHeight;
                }
                if (visual.secondaryStats.Count > 0)
                {
                    // 5*scale of spacing separates the secondary grid from the primary card, and
                    // it is added only when the card exists.
                    if (visual.primaryStats.Count > 0) y += 5f * scale;
                    float padX = 4f * scale;
                    float rowHeight = Mathf.Max(DropInfoLineHeight(this.dropInfoStatLabelStyle), DropInfoLineHeight(this.dropInfoStatValueStyle));
                    float rowGap = 2f * scale;
                    float innerWidth = Mathf.Max(40f, width - padX * 2f);
                    float mid = 14f * scale;
                    float colWidth = Mathf.Max(20f, (innerWidth - mid) * 0.5f);
                    float gridHeight = PopulateStatRows(layout.secondaryRows, visual.secondaryStats, innerWidth, colWidth,
                        rowHeight, rowGap, this.dropInfoStatLabelStyle, this.dropInfoStatValueStyle, scale);
                    layout.secondaryGridY = y;
                    layout.secondaryGridHeight = gridHeight;
                    y += layout.secondaryGridHeight;
                }
            }

            if (visual.HasSynergies)
            {
                if (y > 0f) y += sectionGap;
                layout.synergySectionY = y;
                layout.synergyHeaderHeight = sectionHeaderHeight;
                y += sectionHeaderHeight + sectionHeaderGap;
                float rowGap = 4f * scale;
                for (int i = 0; i < visual.synergies.Count; i++)
                {
                    DropInfoSynergyItem syn = visual.synergies[i];
                    // Active synergy rows get wider padding and an "active" badge. These paddings
                    // are repeated in the draw loop and must stay identical there.
                    float hPad = syn.active ? 8f * scale : 2f * scale;
                    float hPadR = syn.active ? 6f * scale : 2f * scale;
                    float vPad = syn.active ? 4f * scale : 1f * scale;
                    float rowInnerWidth = Mathf.Max(30f, width - hPad - hPadR);
                    string badgeText = syn.active ? DropInfoTextSynergyActive() : "";
                    // Badge width here includes 10*scale inner padding plus 6*scale gap before the
                    // name. The draw loop measures the badge without the gap and subtracts the
                    // 6*scale separately, so both arrive at the same name width.
                    float badgeWidth = badgeText.Length > 0 ? MeasureDropInfoWidth(this.dropInfoBadgeStyle, badgeText) + 10f * scale + 6f * scale : 0f;
                    float nameWidth = Mathf.Max(24f, rowInnerWidth - badgeWidth);
                    GUIStyle nameStyle = syn.active ? this.dropInfoSynergyActiveNameStyle : this.dropInfoSynergyNameStyle;
                    GUIStyle needsStyle = syn.active ? this.dropInfoSynergyActiveNeedsStyle : this.dropInfoSynergyNeedsStyle;
                    // When a synergy has no name, its needs text is shown in the name slot and the
                    // separate needs line is dropped, so nothing is printed twice.
                    string name = syn.name.Length > 0 ? syn.name : syn.needs;
                    string needs = syn.name.Length > 0 ? syn.needs : "";
                    float nameHeight = name.Length > 0 ? DropInfoTextHeight(nameStyle, name, nameWidth) : 0f;
                    if (syn.active)
                    {
                        // An active row's name area is at least as tall as the badge, so the badge
                        // drawn at the row's top never overhangs a one-line name.
                        float badgeMin = DropInfoLineHeight(this.dropInfoBadgeStyle) + 1f * scale;
                        if (nameHeight < badgeMin) nameHeight = badgeMin;
                    }
                    float needsHeight = needs.Length > 0 ? DropInfoTextHeight(needsStyle, needs, rowInnerWidth) : 0f;
                    // Row height is the vertical padding on both sides plus the name, plus 1*scale
                    // and the needs height when there is a needs line. For example, an inactive
                    // row at scale 1 with name 20 and needs 16 is 2+20+1+16 = 39.
                    float rowHeight = vPad * 2f + nameHeight + (needsHeight > 0f ? 1f * scale + needsHeight : 0f);
                    EtgMultiplayerPlugin.DropInfoSynergyRowLayout rowLayout = new EtgMultiplayerPlugin.DropInfoSynergyRowLayout();
                    rowLayout.y = y;
                    rowLayout.height = rowHeight;
                    rowLayout.nameHeight = nameHeight;
                    rowLayout.needsHeight = needsHeight;
                    rowLayout.item = syn;
                    layout.synergyRows.Add(rowLayout);
                    y += rowHeight + rowGap;
                }
                // Removes the gap added after the last row, so the section ends at the last row's
                // bottom.
                if (layout.synergyRows.Count > 0) y -= rowGap;
                if (!string.IsNullOrEmpty(visual.synergyMoreText))
                {
                    // The "more" line gets 3*scale of spacing only when rows precede it.
                    if (layout.synergyRows.Count > 0) y += 3f * scale;
                    layout.synergyMoreY = y;
                    layout.synergyMoreHeight = DropInfoTextHeight(this.dropInfoHintStyle, visual.synergyMoreText, width);
                    y += layout.synergyMoreHeight;
                }
            }

            if (!string.IsNullOrEmpty(visual.fullEntryText))
            {
                if (y > 0f) y += sectionGap;
                layout.fullEntrySectionY = y;
                layout.fullEntryHeaderHeight = sectionHeaderHeight;
                y += sectionHeaderHeight + sectionHeaderGap;
                layout.fullEntryTextY = y;
                layout.fullEntryTextHeight = DropInfoTextHeight(this.dropInfoSubStyle, visual.fullEntryText, width);
                y += layout.fullEntryTextHeight;
            }

            if (!string.IsNullOrEmpty(visual.ownerNote) || !string.IsNullOrEmpty(visual.itemNote))
            {
                if (y > 0f) y += sectionGap;
                layout.notesY = y;
                // Reserves 6*scale for the divider line drawn at notesY and the space under it;
                // the draw code steps down by the same amount before the first note.
                y += 6f * scale;
                if (!string.IsNullOrEmpty(visual.ownerNote))
                {
                    layout.ownerNoteHeight = DropInfoTextHeight(this.dropInfoOwnerNoteStyle, visual.ownerNote, width);
                    y += layout.ownerNoteHeight;
                }
                if (!string.IsNullOrEmpty(visual.itemNote))
                {
                    // 3*scale separates the two notes only when an owner note was placed, matching
                    // the draw code's step after the owner note.
                    if (layout.ownerNoteHeight > 0f) y += 3f * scale;
                    layout.itemNoteHeight = DropInfoTextHeight(this.dropInfoHintStyle, visual.itemNote, width);
                    y += layout.itemNoteHeight;
                }
            }

            layout.totalHeight = y;
            return layout;
        }

        /// <summary>
        /// Appends stat rows to the given list and returns the grid height. Two consecutive items
        /// share a row only when neither item's label width plus value width plus 8*scale exceeds
        /// colWidth. A long left item, a long right item's partner, or a trailing odd item takes a
        /// full-span row. Example with A fitting, B long and C fitting: A goes full-span because B
        /// is long, then B full-span, then C full-span as the last item. An empty list returns 0.
        /// </summary>
        private static float PopulateStatRows(
            List<EtgMultiplayerPlugin.DropInfoStatRowLayout> rows,
            List<DropInfoStatItem> items,
            float innerWidth,
            float colWidth,
            float rowHeight,
            float rowGap,
            GUIStyle labelStyle,
            GUIStyle valueStyle,
            float scale)
        {
            float y = 0f;
            float cellGap = 8f * scale;
            int i = 0;
            while (i < items.Count)
            {
                DropInfoStatItem left = items[i];
                bool leftLong = MeasureDropInfoWidth(labelStyle, left.label) + MeasureDropInfoWidth(valueStyle, left.value) + cellGap > colWidth;
                if (leftLong || i + 1 >= items.Count)
                {
                    rows.Add(new EtgMultiplayerPlugin.DropInfoStatRowLayout { y = y, height = rowHeight, fullSpan = true, left = left });
                    i += 1;
                }
                else
                {
                    DropInfoStatItem right = items[i + 1];
                    bool rightLong = MeasureDropInfoWidth(labelStyle, right.label) + MeasureDropInfoWidth(valueStyle, right.value) + cellGap > colWidth;
                    // When only the right item is too long, the left one is placed alone and the
                    // right one is reconsidered as the next row's left item rather than skipped.
                    if (rightLong)
                    {
                        rows.Add(new EtgMultiplayerPlugin.DropInfoStatRowLayout { y = y, height = rowHeight, fullSpan = true, left = left });
                        i += 1;
                    }
                    else
                    {
                        rows.Add(new EtgMultiplayerPlugin.DropInfoStatRowLayout { y = y, height = rowHeight, fullSpan = false, left = left, right = right });
                        i += 2;
                    }
                }
                y += rowHeight + rowGap;
            }
            // Drops the gap after the final row, so the returned height ends at the last row's
            // bottom.
            if (rows.Count > 0) y -= rowGap;
            return y;
        }

        /// <summary>
        /// Decides whether a scrollbar is needed from the layout currently cached, before relaying
        /// out, so the content width can reserve 14*scale for it. It then re-tests scrollability
        /// against the refreshed layout and draws the body inside a scroll view.
        /// </summary>
        private void DrawDropInfoDescription(Rect viewport, float scale)
        {
            float contentHeightEstimate = this.dropInfoVisualLayout != null ? this.dropInfoVisualLayout.totalHeight : 0f;
            bool needScroll = contentHeightEstimate > viewport.height + 1f;
            float scrollbar = 14f * scale;
            float contentWidth = Mathf.Max(1f, viewport.width - (needScroll ? scrollbar : 0f));
            DropInfoLayoutDetails(contentWidth, scale);
            EtgMultiplayerPlugin.DropInfoVisualLayout layout = this.dropInfoVisualLayout;
            DropInfoVisualModel visual = this.dropInfoVisual;
            float contentHeight = layout != null ? layout.totalHeight : 0f;
            bool scrollable = contentHeight > viewport.height + 1f;
            // Scroll position is reset whenever the content fits, so content that later grows
            // starts from the top.
            if (!scrollable) this.dropInfoScroll = Vector2.zero;
            if (scrollable)
            {
                float scrollbarWidth = 8f * scale;
                Rect trackRect = new Rect(viewport.xMax - scrollbarWidth, viewport.y, scrollbarWidth, viewport.height);
                // Mouse-wheel input over the viewport scrolls by 1.8 line heights per unit of
                // delta and consumes the event, so other controls under the cursor don't also
                // react to it.
                if (Event.current.type == EventType.ScrollWheel && viewport.Contains(Event.current.mousePosition))
                {
                    this.dropInfoScroll.y += Event.current.delta.y * DropInfoLineHeight(this.dropInfoSubStyle) * 1.8f;
                    Event.current.Use();
                }
                // GUI.VerticalScrollbar supplies the drag behaviour with the track style, and
                // DrawDropInfoScrollbarVisual then paints the visible thumb over it.
                this.dropInfoScroll.y = GUI.VerticalScrollbar(trackRect, this.dropInfoScroll.y, viewport.height,
                    0f, contentHeight, this.dropInfoScrollTrackStyle);
                // The upper bound contentHeight - viewport.height is positive here because this
                // branch runs only when content exceeds the viewport.
                this.dropInfoScroll.y = Mathf.Clamp(this.dropInfoScroll.y, 0f, contentHeight - viewport.height);
                DrawDropInfoScrollbarVisual(trackRect, this.dropInfoScroll.y, viewport.height, contentHeight, scale);
            }

            // Both scrollbar styles are GUIStyle.none, so the scroll view only clips and offsets,
            // and the scrollbar drawn above is the only one visible.
            GUI.BeginScrollView(viewport, this.dropInfoScroll, new Rect(0f, 0f, contentWidth, contentHeight), GUIStyle.none, GUIStyle.none);
            if (layout != null && visual != null)
            {
                DrawDropInfoVisualBody(visual, layout, scale);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Paints the scrollbar: a thumb proportional to the visible fraction, at least 18*scale
        /// tall and never taller than the track. Example with a 200-tall view and track, 800 of
        /// content, scrollY 300 and unit 1: the usable track is 198, the thumb is 49.5, and pos is
        /// 300/600 = 0.5, so the thumb top sits 1 + 74.25 below the track top.
        /// </summary>
        private static void DrawDropInfoScrollbarVisual(Rect trackRect, float scrollY, float viewHeight, float contentHeight, float scale)
        {
            if (contentHeight <= viewHeight || trackRect.height <= 4f) return;
            float unit = Mathf.Max(1f, Mathf.Round(scale));
            UiTheme.Fill(trackRect, UiTheme.WithAlpha(UiTheme.Band, 0.92f));
            UiTheme.Frame(trackRect, UiTheme.Line, unit);
            float thumbInset = unit;
            float trackY = trackRect.y + thumbInset;
            float trackHeight = Mathf.Max(4f, trackRect.height - thumbInset * 2f);
            float ratio = Mathf.Clamp01(viewHeight / contentHeight);
            float thumbHeight = Mathf.Min(trackHeight, Mathf.Max(18f * scale, trackHeight * ratio));
            float maxScroll = Mathf.Max(1f, contentHeight - viewHeight);
            float pos = Mathf.Clamp01(scrollY / maxScroll);
            float thumbY = trackY + (trackHeight - thumbHeight) * pos;
            Rect thumbRect = new Rect(trackRect.x + thumbInset, thumbY, Mathf.Max(2f, trackRect.width - thumbInset * 2f), thumbHeight);
            // The thumb is brass while the pointer is over the track, which marks it as draggable.
            bool hover = Event.current != null && trackRect.Contains(Event.current.mousePosition);
            UiTheme.Fill(thumbRect, hover ? UiTheme.Brass : UiTheme.Border);
        }

        /// <summary>
        /// Draws the sections at the offsets recorded by BuildDropInfoVisualLayout, in
        /// scroll-view-local coordinates. It repeats the layout's padding values, so any padding
        /// change must be made in both places.
        /// </summary>
        private void DrawDropInfoVisualBody(DropInfoVisualModel visual, EtgMultiplayerPlugin.DropInfoVisualLayout layout, float scale)
        {
            float width = layout.width;
            float unit = Mathf.Max(1f, Mathf.Round(scale));

            if (layout.summaryHeight > 0f)
            {
                Rect summaryRect = new Rect(0f, layout.summaryY, width, layout.summaryHeight);
                UiTheme.Fill(summaryRect, UiTheme.WithAlpha(UiTheme.Band, 0.95f));
                // A 2-unit brass strip marks the summary block's left edge.
                UiTheme.Fill(new Rect(summaryRect.x, summaryRect.y, 2f * unit, summaryRect.height), UiTheme.Brass);
                float padding = 8f * scale;
                float vPad = 5f * scale;
                UiSkin.ShadowLabel(new Rect(padding, summaryRect.y + vPad, Mathf.Max(20f, width - padding - 6f * scale), layout.summaryTextHeight), visual.summaryText, this.dropInfoSummaryStyle);
            }

            if (visual.HasStats)
            {
                // MenuText picks one of its two strings; the title gains the estimated suffix only
                // when the model carries an estimated DPS value.
                string statsTitle = visual.hasEstimatedDps
                    ? MenuText("Stats · ", "属性 · ") + DropInfoTextEstimated()
                    : MenuText("Stats", "属性");
                this.DrawDropInfoSectionHeader(layout.statsSectionY, width, layout.statsHeaderHeight, statsTitle, unit, scale);
                if (layout.primaryCardHeight > 0f && layout.primaryRows.Count > 0)
                {
                    Rect cardRect = new Rect(0f, layout.primaryCardY, width, layout.primaryCardHeight);
                    UiTheme.Fill(cardRect, UiTheme.WithAlpha(UiTheme.Band, 0.95f));
                    UiTheme.Frame(cardRect, UiTheme.Line, unit);
                    // The 8*scale and 6*scale offsets and 16*scale width reduction mirror
                    // cardPadding and cardPadV from the layout, so the grid lands exactly where
                    // its rows were measured.
                    this.DrawDropInfoStatGrid(cardRect.x + 8f * scale, cardRect.y + 6f * scale,
                        Mathf.Max(40f, cardRect.width - 16f * scale), layout.primaryRows,
                        this.dropInfoStatPrimaryValueStyle, false, unit, scale);
                }
                if (layout.secondaryGridHeight > 0f && layout.secondaryRows.Count > 0)
                {
                    // The secondary grid is drawn without a card and with zebra striping, offset
                    // by the same 4*scale padX used when it was laid out.
                    this.DrawDropInfoStatGrid(4f * scale, layout.secondaryGridY, Mathf.Max(40f, width - 8f * scale),
                        layout.secondaryRows, this.dropInfoStatValueStyle, true, unit, scale);
                }
            }

            if (visual.HasSynergies)
            {
                this.DrawDropInfoSectionHeader(layout.synergySectionY, width, layout.synergyHeaderHeight, DropInfoTextSynergy(), unit, scale);
                for (int i = 0; i < layout.synergyRows.Count; i++)
                {
                    EtgMultiplayerPlugin.DropInfoSynergyRowLayout row = layout.synergyRows[i];
                    DropInfoSynergyItem syn = row.item;
                    float hPad = syn.active ? 8f * scale : 2f * scale;
                    float hPadR = syn.active ? 6f * scale : 2f * scale;
                    float vPad = syn.active ? 4f * scale : 1f * scale;
                    float rowInnerWidth = Mathf.Max(30f, width - hPad - hPadR);
                    Rect rowRect;
                    if (syn.active)
                    {
                        rowRect = new Rect(0f, row.y, width, row.height);
                        UiTheme.Fill(rowRect, Color.Lerp(UiTheme.Band, UiTheme.Mint, 0.14f));
                        UiTheme.Fill(new Rect(rowRect.x, rowRect.y, 2f * unit, rowRect.height), UiTheme.Mint);
                    }
                    string badgeText = syn.active ? DropInfoTextSynergyActive() : "";
                    // The badge width here omits the 6*scale name gap that the layout folded in,
                    // and the name width subtracts that gap separately.
                    float badgeWidth = badgeText.Length > 0 ? MeasureDropInfoWidth(this.dropInfoBadgeStyle, badgeText) + 10f * scale : 0f;
                    if (syn.active && badgeWidth > 0f)
                    {
                        float badgeRowHeight = DropInfoLineHeight(this.dropInfoBadgeStyle) + 1f * scale;
                        Rect badgeRect = new Rect(width - hPadR - badgeWidth, row.y + vPad, badgeWidth, badgeRowHeight);
                        UiTheme.Fill(badgeRect, Color.Lerp(UiTheme.Backdrop, UiTheme.Mint, 0.25f));
                        UiTheme.Frame(badgeRect, UiTheme.WithAlpha(UiTheme.Mint, 0.85f), unit);
                        this.dropInfoBadgeStyle.normal.textColor = UiTheme.Mint;
                        UiSkin.ShadowLabel(badgeRect, badgeText, this.dropInfoBadgeStyle);
                        // The shared badge style is restored to its resting BrassBright color
                        // after drawing the mint badge.
                        this.dropInfoBadgeStyle.normal.textColor = UiTheme.BrassBright;
                    }
                    GUIStyle nameStyle = syn.active ? this.dropInfoSynergyActiveNameStyle : this.dropInfoSynergyNameStyle;
                    GUIStyle needsStyle = syn.active ? this.dropInfoSynergyActiveNeedsStyle : this.dropInfoSynergyNeedsStyle;
                    string name = syn.name.Length > 0 ? syn.name : syn.needs;
                    string needs = syn.name.Length > 0 ? syn.needs : "";
                    float nameWidth = badgeWidth > 0f ? Mathf.Max(24f, rowInnerWidth - badgeWidth - 6f * scale) : rowInnerWidth;
                    if (name.Length > 0)
                    {
                        UiSkin.ShadowLabel(new Rect(hPad, row.y + vPad, nameWidth, row.nameHeight), name, nameStyle);
                    }
                    if (needs.Length > 0 && row.needsHeight > 0f)
                    {
                        UiSkin.ShadowLabel(new Rect(hPad, row.y + vPad + row.nameHeight + 1f * scale, rowInnerWidth, row.needsHeight), needs, needsStyle);
                    }
                }
                if (!string.IsNullOrEmpty(visual.synergyMoreText) && layout.synergyMoreHeight > 0f)
                {
                    // dropInfoHintStyle is recolored before each use because both the "more" line
                    // and the item note draw with it in different colors.
                    this.dropInfoHintStyle.normal.textColor = UiTheme.Faint;
                    UiSkin.ShadowLabel(new Rect(2f * scale, layout.synergyMoreY, width - 4f * scale, layout.synergyMoreHeight), visual.synergyMoreText, this.dropInfoHintStyle);
                }
            }

            if (!string.IsNullOrEmpty(visual.fullEntryText))
            {
                // Falls back to the localized Description label when the model carries no title of
                // its own.
                string sectionHeader = !string.IsNullOrEmpty(visual.fullEntryTitle) ? visual.fullEntryTitle : DropInfoTextLabel(DropInfoLabel.Description);
                this.DrawDropInfoSectionHeader(layout.fullEntrySectionY, width, layout.fullEntryHeaderHeight, sectionHeader, unit, scale);
                UiSkin.ShadowLabel(new Rect(0f, layout.fullEntryTextY, width, layout.fullEntryTextHeight), visual.fullEntryText, this.dropInfoSubStyle);
            }

            if (layout.ownerNoteHeight > 0f || layout.itemNoteHeight > 0f)
            {
                // One-unit divider at the top of the notes block, inside the 6*scale the layout
                // reserved.
                UiTheme.Fill(new Rect(0f, layout.notesY, width, unit), UiTheme.Line);
                float notes = layout.notesY + 6f * scale;
                if (layout.ownerNoteHeight > 0f)
                {
                    UiSkin.ShadowLabel(new Rect(0f, notes, width, layout.ownerNoteHeight), visual.ownerNote, this.dropInfoOwnerNoteStyle);
                    notes += layout.ownerNoteHeight + 3f * scale;
                }
                if (layout.itemNoteHeight > 0f)
                {
                    this.dropInfoHintStyle.normal.textColor = UiTheme.Brass;
                    UiSkin.ShadowLabel(new Rect(0f, notes, width, layout.itemNoteHeight), visual.itemNote, this.dropInfoHintStyle);
                }
            }
        }

        /// <summary>
        /// Draws the title and, when at least 12*scale of space remains past the title plus an
        /// 8*scale gap, a horizontal rule at the title's vertical middle running to the right edge.
        /// </summary>
        private void DrawDropInfoSectionHeader(float y, float width, float height, string title, float unit, float scale)
        {
            UiSkin.ShadowLabel(new Rect(0f, y, width, height), title, this.dropInfoSectionStyle);
            float titleWidth = MeasureDropInfoWidth(this.dropInfoSectionStyle, title);
            float lineStart = titleWidth + 8f * scale;
            if (lineStart + 12f * scale < width)
            {
                float lineY = Mathf.Round(y + height * 0.5f);
                UiTheme.Fill(new Rect(lineStart, lineY, width - lineStart, unit), UiTheme.Line);
            }
        }

        /// <summary>
        /// Draws rows produced by PopulateStatRows. colWidth is recomputed with the same 14*scale
        /// gutter, and the callers pass the same inner width the layout used, so paired rows fit
        /// their columns.
        /// </summary>
        private void DrawDropInfoStatGrid(
            float startX,
            float startY,
            float innerWidth,
            List<EtgMultiplayerPlugin.DropInfoStatRowLayout> rows,
            GUIStyle valueStyle,
            bool zebra,
            float unit,
            float scale)
        {
            float gap = 14f * scale;
            float colWidth = Mathf.Max(20f, (innerWidth - gap) * 0.5f);
            for (int ri = 0; ri < rows.Count; ri++)
            {
                EtgMultiplayerPlugin.DropInfoStatRowLayout row = rows[ri];
                float y = startY + row.y;
                // Zebra shading falls on even rows and extends 2*scale past both sides and 1*scale
                // above the row.
                if (zebra && ri % 2 == 0)
                {
                    UiTheme.Fill(new Rect(startX - 2f * scale, y - 1f * scale, innerWidth + 4f * scale, row.height + 1f * scale), UiTheme.WithAlpha(UiTheme.Band, 0.55f));
                }
                if (row.fullSpan)
                {
                    this.DrawDropInfoStatCell(startX, y, innerWidth, row.height, row.left, valueStyle);
                }
                else
                {
                    this.DrawDropInfoStatCell(startX, y, colWidth, row.height, row.left, valueStyle);
                    if (row.right != null)
                    {
                        float rightX = startX + colWidth + gap;
                        // The separator sits in the middle of the gutter, inset 2*scale from the
                        // row's top and bottom.
                        float sepX = startX + colWidth + gap * 0.5f;
                        UiTheme.Fill(new Rect(sepX, y + 2f * scale, unit, Mathf.Max(4f, row.height - 4f * scale)),
                            UiTheme.WithAlpha(UiTheme.Line, 0.55f));
                        this.DrawDropInfoStatCell(rightX, y, colWidth, row.height, row.right, valueStyle);
                    }
                }
            }
        }

        /// <summary>
        /// Label and value are drawn into the same rect. The value style's color is switched to the
        /// tone color only for this label and then restored, since the style is shared by every
        /// cell.
        /// </summary>
        private void DrawDropInfoStatCell(float x, float y, float width, float height, DropInfoStatItem item, GUIStyle valueStyle)
        {
            if (item == null) return;
            UiSkin.ShadowLabel(new Rect(x, y, width, height), item.label, this.dropInfoStatLabelStyle);
            if (string.IsNullOrEmpty(item.value)) return;
            Color valueColor = valueStyle.normal.textColor;
            valueStyle.normal.textColor = DropInfoStatToneColor(item.tone);
            UiSkin.ShadowLabel(new Rect(x, y, width, height), item.value, valueStyle);
            valueStyle.normal.textColor = valueColor;
        }

        /// <summary>
        /// Emphasis and any unlisted tone both map to Ink, so only Gold and Muted change the value
        /// color.
        /// </summary>
        private static Color DropInfoStatToneColor(DropInfoStatTone tone)
        {
            switch (tone)
            {
                case DropInfoStatTone.Gold: return UiTheme.BrassBright;
                case DropInfoStatTone.Muted: return UiTheme.Muted;
                case DropInfoStatTone.Emphasis: return UiTheme.Ink;
                default: return UiTheme.Ink;
            }
        }

        /// <summary>
        /// Uses the style's lineHeight, replacing it with fontSize+4 when it is 1 or less (16 for a
        /// null style), raises it to at least fontSize+6, then rounds up and adds 1. Example with
        /// lineHeight 0 and fontSize 14: 18, raised to 20, result 21.
        /// </summary>
        private static float DropInfoLineHeight(GUIStyle style)
        {
            float h = style != null ? style.lineHeight : 0f;
            if (h <= 1f) h = (style != null ? style.fontSize : 12f) + 4f;
            if (style != null) h = Mathf.Max(h, style.fontSize + 6f);
            return Mathf.Ceil(h) + 1f;
        }

        /// <summary>
        /// Returns the owner note when the pickup is the one PrivatePickupToShare picks, or when
        /// the selected highlight is a pedestal mapped to that same NetPickup; otherwise it returns
        /// an empty string. pendingShare chooses note variant 1 instead of 2.
        /// </summary>
        private string DropInfoShareHintText(PickupObject pickup)
        {
            if (pickup == null) return "";
            EtgMultiplayerPlugin.NetPickup target = PrivatePickupToShare();
            if (target == null) return "";
            if (target.pickup == pickup) return DropInfoTextOwnerNote(target.pendingShare ? 1 : 2, ShareKeyName());
            EtgMultiplayerPlugin.PickupHighlightCandidate selected;
            EtgMultiplayerPlugin.NetPickup selectedPickup;
            if (TryGetSelectedPickupHighlight(out selected) && selected.native is RewardPedestal
                && this.pedestalPickups.TryGetValue((RewardPedestal)selected.native, out selectedPickup) && selectedPickup == target)
            {
                return DropInfoTextOwnerNote(target.pendingShare ? 1 : 2, ShareKeyName());
            }
            return "";
        }

        /// <summary>
        /// Formats the selection as "current/total" with a one-based current: a selection index of
        /// 2 among 5 candidates gives "3/5", and no selection gives "0/5".
        /// </summary>
        private string DropInfoSelectionText()
        {
            int total = this.pickupHighlightCandidates.Count;
            int cur = this.pickupHighlightSelection >= 0 ? this.pickupHighlightSelection + 1 : 0;
            return cur + "/" + total;
        }
    }
}
