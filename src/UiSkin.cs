/*
 * Draws the banner, tip and button chrome of the game UI with Unity's immediate-mode GUI, and
 * gives source rectangles into a four-slot strip image. The textures are decoded from embedded
 * base64 images the first time Ready is read. If decoding fails, banners fall back to a plain GUI
 * box. Text styles are cached per font size and recoloured just before each draw. DrawButton keeps
 * the armed button's id between events, so a click counts only when the press and the release land
 * on the same rect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer {
    internal static partial class UiSkin {
        private static readonly Dictionary<int, GUIStyle> bannerStyles = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> tipStyles = new Dictionary<int, GUIStyle>();
        private static readonly int[] SlotFrameX = { 3, 152, 303, 452 };
        private static readonly Color32 Gold = new Color32(201, 160, 90, 255);
        private static readonly Color32 GoldBright = new Color32(232, 198, 122, 255);
        private static readonly Color32 PanelBg = new Color32(15, 16, 27, 235);
        private static readonly Color32 SlotBg = new Color32(11, 14, 25, 255);
        private static readonly Color32 Ink = new Color32(244, 240, 226, 255);

        public static Color GoldColor { get { return Gold; } }
        public static Color InkColor { get { return Ink; } }
        public static Color SlotBgColor { get { return SlotBg; } }

        public static bool Ready {
            get {
                // loadAttempted is set before decoding, so a failed load is not tried again here
                // and Ready stays false. Checking slotsStrip alone is enough, because Load clears
                // every texture when any decode throws.
                if (!loadAttempted) Load();
                return slotsStrip != null;
            }
        }

        private static void Load() {
            loadAttempted = true;
            try {
                bannerLeft = Decode(BannerLeftB64);
                bannerMid = Decode(BannerMidB64);
                bannerRight = Decode(BannerRightB64);
                slotsStrip = Decode(SlotsStripB64);
            } catch (Exception) {
                // All four are cleared together, so callers never see a mix of decoded and missing
                // pieces. A malformed base64 string reaches this point as a FormatException.
                slotsStrip = null;
                bannerRight = null;
                bannerMid = null;
                bannerLeft = null;
            }
        }

        private static Texture2D Decode(string b64) {
            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // image's own dimensions. Point filtering keeps the pixel art sharp when it is
            // stretched.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            if (!ImageConversion.LoadImage(texture, Convert.FromBase64String(b64)))
                throw new InvalidOperationException("ui asset decode failed");
            return texture;
        }

        public static Rect BannerRect(float centerX, float topY, float width, float height) {
            // Centres the rect on centerX; for example, centerX 400 and width 300 give x 250.
            return new Rect(centerX - width * 0.5f, topY, width, height);
        }

        public static void DrawBanner(Rect rect, string text, int fontSize) {
            try {
                if (!Ready) {
                    FallbackBox(rect, text, fontSize);
                    return;
                }
                // The art is scaled by height against a 198 px source. A 99 px rect gives scale
                // 0.5, so each cap is 98.5 px wide and the middle strip is 51 px tall, set 24 px
                // down so it sits centred. The middle width never drops below 8 px, even when the
                // rect is narrower than the two caps.
                float scale = rect.height / 198f;
                float capWidth = 197f * scale;
                float midHeight = 102f * scale;
                float midY = rect.y + (rect.height - midHeight) * 0.5f;
                Rect mid = new Rect(rect.x + capWidth, midY,
                    Mathf.Max(8f, rect.width - capWidth * 2f), midHeight);
                GUI.DrawTexture(new Rect(rect.x, rect.y, capWidth, rect.height), bannerLeft, ScaleMode.StretchToFill, true);
                GUI.DrawTexture(mid, bannerMid, ScaleMode.StretchToFill, true);
                GUI.DrawTexture(new Rect(rect.xMax - capWidth, rect.y, capWidth, rect.height), bannerRight, ScaleMode.StretchToFill, true);
                GUIStyle banner = BannerStyle(fontSize);
                // The text spans the middle strip less 10 px on each side, and the full rect
                // height plus 2 px above and below.
                ShadowLabel(new Rect(mid.x + 10f, rect.y - 2f,
                    mid.width - 20f, rect.height + 4f), text, banner);
            } catch (Exception) {
                FallbackBox(rect, text, fontSize);
            }
        }

        private static void FallbackBox(Rect rect, string text, int fontSize) {
            GUIStyle style = new GUIStyle(GUI.skin.box);
            style.fontSize = fontSize;
            style.alignment = TextAnchor.MiddleCenter;
            style.wordWrap = true;
            GUI.Box(rect, text, style);
        }

        // legibility for tips and labels drawn straight over the world
        public static void ShadowLabel(Rect rect, string text, GUIStyle style) {
            // The caller's style is tinted in place. A 70% black copy goes 1 px down and right
            // first, then the style's own colour is put back before the real label is drawn on
            // top.
            Color fill = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            style.normal.textColor = fill;
            GUI.Label(rect, text, style);
        }

        private static GUIStyle BannerStyle(int fontSize) {
            GUIStyle style;
            if (!bannerStyles.TryGetValue(fontSize, out style)) {
                style = new GUIStyle(GUI.skin.label);
                style.fontSize = fontSize;
                style.alignment = TextAnchor.MiddleCenter;
                style.wordWrap = true;
                style.fontStyle = FontStyle.Bold;
                style.normal.textColor = Ink;
                bannerStyles[fontSize] = style;
            }
            return style;
        }

        public static void DrawTip(Rect rect, string text, int fontSize, Color? color = null) {
            DrawTipBase(rect, false);
            GUIStyle style;
            if (!tipStyles.TryGetValue(fontSize, out style)) {
                style = new GUIStyle(GUI.skin.label);
                style.fontSize = fontSize;
                style.alignment = TextAnchor.MiddleCenter;
                style.wordWrap = true;
                tipStyles[fontSize] = style;
            }
            // The colour is set on every call because the cached style is shared by all tips of
            // this size, whatever their colour.
            style.normal.textColor = color ?? Ink;
            ShadowLabel(rect, text, style);
        }

        public static void DrawTipBase(Rect rect, bool hover) {
            // The whole rect is filled in gold, then all but a 1 px edge is covered in the panel
            // colour. GUI.color then goes back to white, not to the value it had before.
            GUI.color = hover ? GoldBright : Gold;
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
            GUI.color = PanelBg;
            Rect inner = new Rect(rect.x + 1f, rect.y + 1f, rect.width - 2f, rect.height - 2f);
            GUI.DrawTexture(inner, Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
        }

        // click-on-release button
        public static bool DrawButton(Rect rect, string text, int fontSize, bool selected = false) {
            // Equal rects hash alike, so two buttons drawn at the same spot share an id and share
            // the armed state.
            int id = rect.GetHashCode();
            Event current = Event.current;
            bool pointerOver = current != null && rect.Contains(current.mousePosition);
            bool hover = pointerOver || selected;
            bool clicked = false;
            if (current != null && current.type == EventType.MouseDown && current.button == 0 && pointerOver) {
                armedButton = id;
                current.Use();
            } else if (current != null && current.type == EventType.MouseUp && current.button == 0 && armedButton == id) {
                armedButton = 0;
                if (pointerOver) { clicked = true; current.Use(); }
            }
            // The highlight stays on while the button is armed, even after the pointer has been
            // dragged off.
            buttonHover = hover || armedButton == id;
            DrawTipBase(rect, buttonHover);
            // A single label style is shared by every button and is rebuilt only when the font
            // size changes.
            if (buttonText == null || buttonText.fontSize != fontSize) {
                buttonText = new GUIStyle(GUI.skin.label);
                buttonText.fontSize = fontSize;
                buttonText.alignment = TextAnchor.MiddleCenter;
            }
            buttonText.normal.textColor = buttonHover ? GoldBright : Ink;
            ShadowLabel(rect, text, buttonText);
            return clicked;
        }

        public static Texture2D SlotsStrip { get { return Ready ? slotsStrip : null; } }
        /// <summary>
        /// slot must be 0 to 3 to index SlotFrameX. Each frame is 133 by 233 strip pixels.
        /// </summary>
        public static Rect SlotSourceRect(int slot) { return new Rect(SlotFrameX[slot], 0f, 133f, 233f); }
        public static Rect SlotTextSourceRect(int slot) { return new Rect(SlotFrameX[slot] + 10f, 58f, 113f, 32f); }
        // strip px -> gui px, for DrawTexture source rects
        public static Rect ScaleSource(Rect stripRect, Rect source) {
            // The strip is 590 by 233 source pixels. Drawn 295 wide and 116.5 tall, sx and sy are
            // both 0.5, so slot 1's x of 152 maps to stripRect.x + 76.
            float sx = stripRect.width / 590f;
            float sy = stripRect.height / 233f;
            return new Rect(stripRect.x + source.x * sx, stripRect.y + source.y * sy,
                source.width * sx, source.height * sy);
        }
    }
}
