/*
 * Holds the slate, brass and accent palette, and builds all panel chrome by tinting Unity's white
 * texture through Fill, so frames, panels, gradients, ornaments and buttons are stacks of solid
 * rectangles. Scale arguments are rounded to whole pixels, with a floor of 1. Text styles come
 * from one cache keyed by size, anchor and weight, and are recoloured before each draw. PanelSkin
 * clones the active GUI skin once and repaints it with 3x3 bordered textures. It also fills
 * PanelDangerButton and PanelHeader, which stay null until its first call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer {
    internal static class UiTheme {
        // dark slate surfaces
        internal static readonly Color32 Backdrop = new Color32(12, 10, 17, 255);
        internal static readonly Color32 Band = new Color32(19, 15, 26, 255);
        internal static readonly Color32 Surface = new Color32(26, 20, 35, 255);
        internal static readonly Color32 SurfaceRaised = new Color32(35, 27, 47, 255);
        internal static readonly Color32 SurfaceHover = new Color32(48, 37, 63, 255);
        internal static readonly Color32 Line = new Color32(56, 44, 70, 255);
        internal static readonly Color32 Border = new Color32(98, 78, 58, 255);
        internal static readonly Color32 Shadow = new Color32(0, 0, 0, 140);

        internal static readonly Color32 Ink = new Color32(243, 234, 214, 255);
        internal static readonly Color32 Muted = new Color32(178, 165, 184, 255);
        internal static readonly Color32 Faint = new Color32(122, 110, 132, 255);

        // brass ramp for the warm accent
        internal static readonly Color32 Brass = new Color32(222, 176, 92, 255);
        internal static readonly Color32 BrassBright = new Color32(247, 214, 140, 255);
        internal static readonly Color32 BrassDeep = new Color32(104, 74, 38, 255);
        internal static readonly Color32 BrassHover = new Color32(134, 97, 50, 255);
        internal static readonly Color32 BrassPressed = new Color32(78, 55, 28, 255);
        internal static readonly Color32 Copper = new Color32(178, 108, 62, 255);

        // accentCrimson for danger/decline, accentMint for readiness/go, accentSky for info
        internal static readonly Color32 Crimson = new Color32(216, 84, 84, 255);
        internal static readonly Color32 CrimsonDeep = new Color32(92, 34, 40, 255);
        internal static readonly Color32 Mint = new Color32(126, 206, 150, 255);
        internal static readonly Color32 Sky = new Color32(122, 170, 224, 255);
        internal static readonly Color32 Disabled = new Color32(44, 37, 52, 255);

        /// <summary>
        /// Keyed by the packed value built in Text. The styles are shared, so a style's colour has
        /// to be set before each draw.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> textStyles = new Dictionary<int, GUIStyle>();
        private static readonly List<Texture2D> skinTextures = new List<Texture2D>();
        /// <summary>
        /// Built once by PanelSkin and returned on every later call.
        /// </summary>
        private static GUISkin panelSkin;

        internal static GUIStyle PanelDangerButton;
        internal static GUIStyle PanelHeader;

        /// <summary>
        /// Color is a struct, so only the returned copy gets the new alpha.
        /// </summary>
        internal static Color WithAlpha(Color color, float alpha) { color.a = alpha; return color; }

        internal static void Fill(Rect rect, Color color) {
            // Empty or negative sizes draw nothing. GUI.color is restored afterwards, so the tint
            // does not carry into later drawing.
            if (rect.width <= 0f || rect.height <= 0f) return;
            Color prior = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prior;
        }

        // inside border at physical pixel thickness
        internal static void Frame(Rect rect, Color color, float thickness) {
            // The side strips run only between the top and bottom strips, so no corner is painted
            // twice and translucent colours stay even. For example, a 10x10 rect with thickness 2
            // gets 10x2 top and bottom strips and 2x6 sides.
            float t = Mathf.Max(1f, thickness);
            Fill(new Rect(rect.x, rect.y, rect.width, t), color);
            Fill(new Rect(rect.x, rect.yMax - t, rect.width, t), color);
            Fill(new Rect(rect.x, rect.y + t, t, rect.height - 2f * t), color);
            Fill(new Rect(rect.xMax - t, rect.y + t, t, rect.height - 2f * t), color);
        }

        // drop-shadowed panel with a frame, a dark inner band and corner ticks
        internal static void Panel(Rect rect, Color fill, Color border, float scale) {
            float s = Mathf.Max(1f, Mathf.Round(scale));
            // The shadow is drawn first, offset 3s right and 4s down, so the fill hides all of it
            // except the right and bottom edges.
            Fill(new Rect(rect.x + 3f * s, rect.y + 4f * s, rect.width, rect.height), Shadow);
            Fill(rect, fill);
            Frame(rect, border, s);
            // inner dark band
            Frame(new Rect(rect.x + 2f * s, rect.y + 2f * s,
                rect.width - 4f * s, rect.height - 4f * s), WithAlpha(Backdrop, 0.55f), s);
            // corner ticks in the border colour
            float tick = 3f * s;
            // Each 3s tick square covers the matching corner of both the border and the inner
            // band.
            Fill(new Rect(rect.x, rect.y, tick, tick), border);
            Fill(new Rect(rect.xMax - tick, rect.y, tick, tick), border);
            Fill(new Rect(rect.x, rect.yMax - tick, tick, tick), border);
            Fill(new Rect(rect.xMax - tick, rect.yMax - tick, tick, tick), border);
        }

        // top-to-bottom gradient inside a rect
        internal static void VerticalGradient(Rect rect, Color top, Color bottom, int bands) {
            // At least two bands are drawn, so k runs from exactly 0 to exactly 1. With height 100
            // and 3 bands, h is about 33.3, and the bands start at 0, 33.3 and 66.7 with k at 0,
            // 0.5 and 1.
            int n = Mathf.Max(2, bands);
            float h = rect.height / n;
            for (int i = 0; i < n; i++) {
                float k = (float)i / (n - 1);
                // Each band is drawn ceil(h) + 1 tall and is overlapped by the next one, so
                // fractional heights leave no gaps.
                Fill(new Rect(rect.x, rect.y + i * h, rect.width, Mathf.Ceil(h) + 1f),
                    Color.Lerp(top, bottom, k));
            }
        }

        // horizontal rule capped with a lozenge
        internal static void Ornament(Rect line, Color color, float scale) {
            float s = Mathf.Max(1f, Mathf.Round(scale));
            // The rule is s thick, centred on the middle of the line rect and rounded to a whole
            // pixel.
            float y = Mathf.Round(line.y + line.height / 2f - s / 2f);
            Fill(new Rect(line.x, y, line.width, s), color);
            // Two crossed rectangles, 3s by 5s and 5s by 3s, form a stepped lozenge. Both are
            // centred at cx + s/2 horizontally and on the rule's mid-line vertically.
            float cx = Mathf.Round(line.xMax - 3f * s);
            Fill(new Rect(cx - s, y - 2f * s, 3f * s, 5f * s), color);
            Fill(new Rect(cx - 2f * s, y - s, 5f * s, 3f * s), color);
        }

        internal static GUIStyle Text(int pixels, TextAnchor anchor, bool bold) {
            // TextAnchor has nine values, so anchor*2 + bold stays below 64 and no two keys
            // collide. For example, size 14, MiddleCenter (4) and bold give 14*64 + 9 = 905.
            int size = Mathf.Clamp(pixels, 8, 96);
            int key = size * 64 + (int)anchor * 2 + (bold ? 1 : 0);
            GUIStyle style;
            // An entry that holds null is rebuilt, the same as a missing one.
            if (!textStyles.TryGetValue(key, out style) || style == null) {
                style = new GUIStyle(GUI.skin.label);
                style.fontSize = size;
                style.alignment = anchor;
                style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
                // With no wrapping, clipping at the rect and zero padding, the text fills exactly
                // the rect it is given.
                style.wordWrap = false;
                style.clipping = TextClipping.Clip;
                style.richText = false;
                style.padding = new RectOffset(0, 0, 0, 0);
                style.margin = new RectOffset(0, 0, 0, 0);
                textStyles[key] = style;
            }
            return style;
        }

        internal static void Label(Rect rect, string text, int pixels, Color color,
            TextAnchor anchor, bool bold) {
            if (string.IsNullOrEmpty(text)) return;
            GUIStyle style = Text(pixels, anchor, bold);
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
        }

        internal static void ShadowedLabel(Rect rect, string text, int pixels, Color color,
            TextAnchor anchor, bool bold, float scale) {
            // The shadow is offset down and right by the rounded scale, in 90% opaque Backdrop. It
            // is drawn first so the coloured text lands on top.
            float s = Mathf.Max(1f, Mathf.Round(scale));
            Label(new Rect(rect.x + s, rect.y + s, rect.width, rect.height), text, pixels, WithAlpha(Backdrop, 0.9f), anchor, bold);
            Label(rect, text, pixels, color, anchor, bold);
        }

        internal static void Chip(Rect rect, string text, int pixels, Color fill, Color ink) {
            Fill(rect, fill);
            Label(rect, text, pixels, ink, TextAnchor.MiddleCenter, true);
        }

        // brass, slate or crimson action surface; returns true on click
        internal static bool Button(Rect rect, string text, int pixels, bool enabled, UiButtonKind kind) {
            Event current = Event.current;
            // A button must be enabled to show hover. press is true only during the MouseDown
            // event, so the pressed shade shows only for that one event pass.
            bool hover = enabled && current != null && rect.Contains(current.mousePosition);
            bool press = hover && current != null && current.type == EventType.MouseDown;
            Color back, frame, ink;
            if (!enabled) {
                back = Disabled; frame = Line; ink = Faint;
            } else if (kind == UiButtonKind.Danger) {
                back = hover ? new Color32(122, 46, 52, 255) : CrimsonDeep; frame = Crimson; ink = Ink;
            } else if (kind == UiButtonKind.Secondary) {
                back = hover ? SurfaceHover : SurfaceRaised;
                frame = hover ? Brass : Border;
                ink = Ink;
            } else {
                // Any kind other than Danger or Secondary takes the brass look, but only Primary
                // also gets the highlight strip along the top.
                back = press ? BrassPressed : (hover ? BrassHover : BrassDeep);
                frame = hover ? BrassBright : Brass;
                ink = hover ? BrassBright : Ink;
            }
            // The line thickness follows the height: 48 px gives 1.2, which rounds to 1, and 80 px
            // gives 2. The shadow sits two lines lower.
            float line = Mathf.Max(1f, Mathf.Round(rect.height / 40f));
            Fill(new Rect(rect.x, rect.y + 2f * line, rect.width, rect.height), Shadow);
            Fill(rect, back);
            Frame(rect, frame, line);
            if (enabled && kind == UiButtonKind.Primary)
                Fill(new Rect(rect.x + line, rect.y + line, rect.width - 2f * line, line),
                    WithAlpha(BrassBright, 0.35f));
            Label(rect, text, pixels, ink, TextAnchor.MiddleCenter, true);
            // The visuals are already drawn, so the real GUI.Button is invisible and only catches
            // clicks. GUI.enabled is turned off for a disabled button so it cannot fire, then
            // restored for the caller.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && enabled;
            bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            GUI.enabled = wasEnabled;
            return clicked;
        }

        private static Texture2D NineSlice(Color32 fill, Color32 border) {
            // One fill pixel in the centre with eight border pixels around it. With a 1-pixel
            // style border, the GUI stretches the centre and keeps a 1 px frame at any size. Apply
            // with makeNoLongerReadable drops the CPU-side copy of the pixels.
            Texture2D texture = new Texture2D(3, 3, TextureFormat.ARGB32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[9];
            for (int i = 0; i < 9; i++) pixels[i] = (i == 4) ? fill : border;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            skinTextures.Add(texture);
            return texture;
        }

        private static void Paint(GUIStyleState state, Texture2D background, Color text) {
            state.background = background;
            state.textColor = text;
        }

        // panel-window skin: window, box, label, button, toggle, text-field,
        // text-area and scroll styles in the theme palette
        internal static GUISkin PanelSkin() {
            if (panelSkin != null) return panelSkin;
            // Instantiate works on a copy, so the skin being cloned is left unchanged. Whatever
            // skin is active on the first call stays the base from then on.
            GUISkin skin = (GUISkin)UnityEngine.Object.Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;
            // brass header chrome above the window's first line
            Texture2D chromeFill = NineSlice(Surface, Brass);
            Texture2D boxFill = NineSlice(Band, Line);
            Texture2D buttonFill = NineSlice(BrassDeep, Brass);
            Texture2D buttonHover = NineSlice(BrassHover, BrassBright);
            Texture2D buttonPressed = NineSlice(BrassPressed, BrassBright);
            Texture2D fieldFill = NineSlice(Backdrop, Border);
            Texture2D fieldFocused = NineSlice(Backdrop, Brass);
            Texture2D trackFill = NineSlice(Band, Band);
            Texture2D thumbFill = NineSlice(Border, Border);
            RectOffset border = new RectOffset(1, 1, 1, 1);

            skin.window.border = border;
            Paint(skin.window.normal, chromeFill, BrassBright);
            Paint(skin.window.onNormal, chromeFill, BrassBright);
            Paint(skin.window.focused, chromeFill, BrassBright);
            Paint(skin.window.onFocused, chromeFill, BrassBright);
            skin.window.fontSize = 14;
            skin.window.fontStyle = FontStyle.Bold;
            skin.window.alignment = TextAnchor.UpperLeft;
            // The 32 px top padding leaves room for the title, and the content offset moves the
            // title 12 px right and 24 px up into that space.
            skin.window.padding = new RectOffset(12, 12, 32, 10);
            skin.window.contentOffset = new Vector2(12f, -24f);

            skin.box.border = border;
            Paint(skin.box.normal, boxFill, Muted);

            skin.label.normal.textColor = Ink;
            skin.label.fontSize = 13;

            skin.button.border = border;
            Paint(skin.button.normal, buttonFill, Ink);
            Paint(skin.button.hover, buttonHover, BrassBright);
            Paint(skin.button.active, buttonPressed, BrassBright);
            Paint(skin.button.focused, buttonFill, Ink);
            Paint(skin.button.onNormal, buttonPressed, BrassBright);
            Paint(skin.button.onHover, buttonHover, BrassBright);
            Paint(skin.button.onActive, buttonPressed, BrassBright);
            skin.button.fontSize = 13;
            skin.button.fontStyle = FontStyle.Bold;

            // Toggles change only their text colours and keep the cloned skin's graphics.
            skin.toggle.normal.textColor = skin.toggle.hover.textColor = Ink;
            skin.toggle.onNormal.textColor = skin.toggle.onHover.textColor = BrassBright;
            skin.toggle.fontSize = 13;

            skin.textField.border = border;
            Paint(skin.textField.normal, fieldFill, Ink);
            Paint(skin.textField.hover, fieldFill, Ink);
            Paint(skin.textField.focused, fieldFocused, Ink);
            Paint(skin.textField.onNormal, fieldFill, Ink);
            Paint(skin.textField.onFocused, fieldFocused, Ink);

            skin.textArea.border = border;
            Paint(skin.textArea.normal, fieldFill, Ink);
            Paint(skin.textArea.focused, fieldFocused, Ink);

            skin.verticalScrollbar.border = border;
            Paint(skin.verticalScrollbar.normal, trackFill, Ink);
            skin.verticalScrollbar.fixedWidth = 8f;
            skin.verticalScrollbarThumb.border = border;
            Paint(skin.verticalScrollbarThumb.normal, thumbFill, Ink);
            skin.verticalScrollbarThumb.fixedWidth = 8f;
            skin.horizontalScrollbar.border = border;
            Paint(skin.horizontalScrollbar.normal, trackFill, Ink);
            skin.horizontalScrollbar.fixedHeight = 8f;
            skin.horizontalScrollbarThumb.border = border;
            Paint(skin.horizontalScrollbarThumb.normal, thumbFill, Ink);
            skin.horizontalScrollbarThumb.fixedHeight = 8f;

            // Copied from the finished button style, so it keeps the 1 px border, font size and
            // bold weight and swaps only these state textures. Pressed text turns Crimson.
            PanelDangerButton = new GUIStyle(skin.button);
            Texture2D dangerFill = NineSlice(CrimsonDeep, Crimson);
            Texture2D dangerHover = NineSlice(new Color32(122, 46, 52, 255), Crimson);
            Paint(PanelDangerButton.normal, dangerFill, Ink);
            Paint(PanelDangerButton.focused, dangerFill, Ink);
            Paint(PanelDangerButton.hover, dangerHover, Ink);
            Paint(PanelDangerButton.active, dangerFill, Crimson);

            // Starts from the themed label, which is Ink at 13 px, before taking its own colour
            // and margins.
            PanelHeader = new GUIStyle(skin.label);
            PanelHeader.fontSize = 13;
            PanelHeader.fontStyle = FontStyle.Bold;
            PanelHeader.normal.textColor = BrassBright;
            PanelHeader.margin = new RectOffset(4, 4, 8, 2);

            panelSkin = skin;
            return panelSkin;
        }
    }
}
