/*
 * Builds and checks fixed-size binary packets for a corpse message and for presentation messages
 * (state, event, projectile, animation), and provides an address text box whose deletes and pastes
 * never split a UTF-16 surrogate pair. Every packet starts with a 4-byte magic value, a type byte,
 * two zero bytes and a revision byte. The validators also require the exact length, zero padding,
 * and floats that are finite and inside fixed bounds. Each public Valid method passes the whole
 * array to a Range variant that checks a span given by offset and length. The text box runs its
 * own held-key repeat in Update and routes every backspace or delete through ApplyEditKey, which
 * applies a key at most once per frame. It also offers clipboard shortcuts to the plugin before
 * falling back to the base dfTextbox handling.
 */
using System;
using System.Text;
using UnityEngine;
using UInput = UnityEngine.Input;
namespace EtgMultiplayer
{
    public static class MeduziCorpseWire
    {
        public const byte Message = 199;
        public const int Size = 12;
        public static byte[] Build(byte revision, ushort id)
        {
            byte[] data = new byte[Size];
            // The magic is written with BitConverter in host byte order, and the validators read
            // it back the same way.
            Array.Copy(BitConverter.GetBytes(MeduziPresentationWire.Magic), data, 4);
            data[4] = Message;
            // Layout: magic in bytes 0 to 3, type in byte 4, revision in byte 7, id in bytes 8 and
            // 9; bytes 5, 6, 10 and 11 stay zero from the fresh array.
            data[7] = revision;
            Array.Copy(BitConverter.GetBytes(id), 0, data, 8, 2);
            return data;
        }
        public static bool Valid(byte[] packet, byte revision)
        {
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }
        internal static bool ValidRange(byte[] packet, int packetOffset, int packetLength, byte revision)
        {
            // Any nonzero padding byte, or any length other than 12, fails the check even when the
            // magic, type and revision match.
            return packet != null && packetLength == Size
                && BitConverter.ToUInt32(packet, packetOffset) == MeduziPresentationWire.Magic
                && packet[packetOffset + 4] == Message && packet[packetOffset + 7] == revision
                && packet[packetOffset + 5] == 0 && packet[packetOffset + 6] == 0
                && packet[packetOffset + 10] == 0 && packet[packetOffset + 11] == 0;
        }
    }
    public static class MeduziPresentationWire
    {
        public const byte StateMessage = 202, EventMessage = 203, ProjectileMessage = 204, AnimationMessage = 205;
        public const uint Magic = 0x4D475445;
        public const int StateSize = 32, EventSize = 40, ProjectileSize = 56, AnimationSize = 24;
        /// <summary>
        /// The six state flag bits combine into StateFlags, which ValidStateRange uses to reject
        /// unknown bits in byte 14.
        /// </summary>
        public const byte GunHand = 1, Transparency = 2, Outline = 4, Shadow = 8, Crawl = 16, CrawlSprite = 32, StateFlags = GunHand | Transparency | Outline | Shadow | Crawl | CrawlSprite;
        public const byte StoneDistortion = 1; public const byte ProjectileUv = 1, ProjectileArc = 2;
        public const byte UnderwaterDisappear = 1, UnderwaterReappear = 2, UnityAnimation = 3;
        public const byte BodyCancelled = 4, BodyFinished = 5, BodyEnd = 6, BodyFacing = 7, BodyIdleOverride = 8, BodyMoveOverride = 9, VfxPlay = 10, VfxStop = 11;
        private static uint U32(byte[] data, int at) { return BitConverter.ToUInt32(data, at); }
        private static float F32(byte[] data, int at) { return BitConverter.ToSingle(data, at); }
        /// <summary>
        /// Rejects NaN, either infinity, and any magnitude above the given bound.
        /// </summary>
        private static bool Finite(float value, float bound) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= bound; }
        private static bool Header(byte[] data, int size, byte type, byte revision) { return HeaderRange(data, 0, data == null ? 0 : data.Length, size, type, revision); }
        /// <summary>
        /// Besides magic, type, zero padding and revision, the 32-bit value at offset 8 must be
        /// nonzero, so a packet with a zero id there is refused by every presentation validator.
        /// </summary>
        private static bool HeaderRange(byte[] data, int packetOffset, int packetLength, int size, byte type, byte revision)
        { return data != null && packetLength == size && U32(data, packetOffset) == Magic && data[packetOffset + 4] == type && data[packetOffset + 5] == 0 && data[packetOffset + 6] == 0 && data[packetOffset + 7] == revision && U32(data, packetOffset + 8) != 0; }
        public static bool ValidState(byte[] data, byte revision) { return ValidStateRange(data, 0, data == null ? 0 : data.Length, revision); }
        internal static bool ValidStateRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            if (!HeaderRange(data, packetOffset, packetLength, StateSize, StateMessage, revision)) return false;
            // Byte 14 may hold only the known state flags, and byte 15 must be 0 to 3.
            if ((data[packetOffset + 14] & ~StateFlags) != 0 || data[packetOffset + 15] > 3 || data[packetOffset + 5] != 0 || data[packetOffset + 6] != 0) return false;
            int gun = BitConverter.ToInt32(data, packetOffset + 20);
            // Because && binds tighter than ||, this rejects a gun below -1, or a gun of -1 when
            // the CrawlSprite flag is set.
            if (gun < -1 || (data[packetOffset + 14] & CrawlSprite) != 0 && gun < 0) return false;
            // The float at 16 must lie in 0 to 1, the float at 24 within ±10000, and bytes 28 to
            // 31 must be zero.
            return Finite(F32(data, packetOffset + 16), 1f) && F32(data, packetOffset + 16) >= 0f
                && Finite(F32(data, packetOffset + 24), 10000f) && U32(data, packetOffset + 28) == 0;
        }
        public static bool ValidProjectile(byte[] data, byte revision) { return ValidProjectileRange(data, 0, data == null ? 0 : data.Length, revision); }
        internal static bool ValidProjectileRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            // Projectiles also need a nonzero 32-bit value at offset 12.
            if (!HeaderRange(data, packetOffset, packetLength, ProjectileSize, ProjectileMessage, revision)
                || U32(data, packetOffset + 12) == 0) return false;
            // Byte 16 selects UV or arc mode, byte 17 is 0 or 1, and bytes 18, 19 and 52 to 55
            // must be zero.
            if ((data[packetOffset + 16] != ProjectileUv && data[packetOffset + 16] != ProjectileArc)
                || (data[packetOffset + 17] > 1 || data[packetOffset + 18] != 0 || data[packetOffset + 19] != 0 || U32(data, packetOffset + 52) != 0)) return false;
            // All eight floats at offsets 20 to 48 must be finite and within ±10000 before any
            // mode-specific check runs.
            for (int at = 20; at < 52; at += 4) if (!Finite(F32(data, packetOffset + at), 10000f)) return false;
            if (data[packetOffset + 16] == ProjectileUv) return F32(data, packetOffset + 20) >= -10000f;
            // In arc mode the float at 28 must lie in (0, 256], the float at 44 must not be
            // negative, and the float at 48 must lie in 0 to 3600.
            return F32(data, packetOffset + 28) > 0f && F32(data, packetOffset + 28) <= 256f
                && F32(data, packetOffset + 44) >= 0f && F32(data, packetOffset + 48) >= 0f && F32(data, packetOffset + 48) <= 3600f;
        }
        public static bool ValidAnimation(byte[] data, byte revision) { return ValidAnimationRange(data, 0, data == null ? 0 : data.Length, revision); }
        /// <summary>
        /// The animation message type accepts only the UnityAnimation kind; every other kind must
        /// travel as a 24-byte event message.
        /// </summary>
        internal static bool ValidAnimationRange(byte[] data, int packetOffset, int packetLength, byte revision)
        { return HeaderRange(data, packetOffset, packetLength, AnimationSize, AnimationMessage, revision) && data[packetOffset + 14] == UnityAnimation && ValidAnimationFieldsRange(data, packetOffset, packetLength); }
        public static bool ValidAnimationCommand(byte[] data, byte revision) { return ValidAnimationCommandRange(data, 0, data == null ? 0 : data.Length, revision); }
        private static bool ValidAnimationCommandRange(byte[] data, int packetOffset, int packetLength, byte revision)
        { return HeaderRange(data, packetOffset, packetLength, AnimationSize, EventMessage, revision) && data[packetOffset + 14] != UnityAnimation && ValidAnimationFieldsRange(data, packetOffset, packetLength); }
        private static bool ValidAnimationFields(byte[] data) { return ValidAnimationFieldsRange(data, 0, data == null ? 0 : data.Length); }
        private static bool ValidAnimationFieldsRange(byte[] data, int packetOffset, int packetLength)
        {
            // The kind in byte 14 must be 1 to 11, byte 15 must be at most 3, and the float at 16
            // must lie within ±10000.
            if (data[packetOffset + 14] < UnderwaterDisappear || data[packetOffset + 14] > VfxStop || data[packetOffset + 15] > 3 || !Finite(F32(data, packetOffset + 16), 10000f)) return false;
            // Kinds 1 to 3 need a zero value at offset 20 and a float from 0 to 120;
            // UnityAnimation also needs byte 15 of at least 1, so kind 3 with byte 15 equal to 0
            // fails.
            if (data[packetOffset + 14] <= UnityAnimation) return U32(data, packetOffset + 20) == 0 && F32(data, packetOffset + 16) >= 0f && F32(data, packetOffset + 16) <= 120f && (data[packetOffset + 14] != UnityAnimation || data[packetOffset + 15] >= 1);
            // Body cancelled and body finished need a nonzero value at 20, byte 15 at most 2, and
            // a zero float.
            if (data[packetOffset + 14] == BodyCancelled || data[packetOffset + 14] == BodyFinished) return U32(data, packetOffset + 20) != 0 && data[packetOffset + 15] <= 2 && F32(data, packetOffset + 16) == 0;
            if (data[packetOffset + 14] == BodyEnd) return data[packetOffset + 15] == 0 && F32(data, packetOffset + 16) == 0;
            // Body facing leaves the float free within its bound but needs byte 15 of 0 or 1 and a
            // zero value at 20.
            if (data[packetOffset + 14] == BodyFacing) return data[packetOffset + 15] <= 1 && U32(data, packetOffset + 20) == 0;
            if (data[packetOffset + 14] == VfxPlay || data[packetOffset + 14] == VfxStop) return data[packetOffset + 15] == 0 && F32(data, packetOffset + 16) == 0 && U32(data, packetOffset + 20) != 0;
            // The idle and move override kinds need byte 15 and the float both zero.
            return data[packetOffset + 15] == 0 && F32(data, packetOffset + 16) == 0;
        }
        public static bool ValidEvent(byte[] data, byte revision) { return ValidEventRange(data, 0, data == null ? 0 : data.Length, revision); }
        internal static bool ValidEventRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            // Event messages come in two sizes: exactly 24 bytes is checked as an animation
            // command, and anything else must be the 40-byte stone distortion event.
            if (data != null && packetLength == AnimationSize) return ValidAnimationCommandRange(data, packetOffset, packetLength, revision);
            if (!HeaderRange(data, packetOffset, packetLength, EventSize, EventMessage, revision) || data[packetOffset + 14] != StoneDistortion || data[packetOffset + 15] != 0) return false;
            for (int at = 16; at < EventSize; at += 4) if (!Finite(F32(data, packetOffset + at), 10000f)) return false;
            // The float at 16 must lie in (0, 30], at 28 in 0 to 1, at 32 in (0, 1], and at 36 in
            // (0, 128]; the floats at 20 and 24 are only bounded by ±10000.
            return F32(data, packetOffset + 16) > 0f && F32(data, packetOffset + 16) <= 30f && F32(data, packetOffset + 28) >= 0f
                && F32(data, packetOffset + 28) <= 1f && F32(data, packetOffset + 32) > 0f && F32(data, packetOffset + 32) <= 1f
                && F32(data, packetOffset + 36) > 0f && F32(data, packetOffset + 36) <= 128f;
        }
    }
    public sealed class NetworkAddressTextbox : dfTextbox, IDFMultiRender
    {
        /// <summary>
        /// The frame number and key of the last applied edit, so Update and OnKeyDown cannot both
        /// delete for the same key in one frame.
        /// </summary>
        private int editFrame = -1;
        private KeyCode editKey, heldEditKey;
        private float nextEditRepeat;
        public override void Update()
        {
            base.Update();
            // Clearing the held key when the box is not the live, editable control makes the next
            // press count as a first press.
            if (dfGUIManager.ActiveControl != this || !IsVisible || !IsEnabled || ReadOnly)
            {
                heldEditKey = KeyCode.None;
                return;
            }
            // A '\b' in the frame's typed input counts as backspace even when the key state does
            // not report it.
            bool legacyBackspace = UInput.inputString.IndexOf('\b') >= 0;
            // Backspace takes priority when both keys are held.
            KeyCode key = UInput.GetKey(KeyCode.Backspace) || legacyBackspace ? KeyCode.Backspace
                : UInput.GetKey(KeyCode.Delete) ? KeyCode.Delete : KeyCode.None;
            if (key == KeyCode.None)
            {
                heldEditKey = key;
                return;
            }
            bool firstPress = heldEditKey != key;
            // The first press acts at once, then waits 0.4 s and repeats every 0.05 s on unscaled
            // time. For example, a press at t=1.0 deletes at 1.0, 1.4, 1.45 and so on; a legacy
            // '\b' acts on every frame it appears.
            if (firstPress || legacyBackspace || Time.unscaledTime >= nextEditRepeat)
            {
                ApplyEditKey(key, UInput.GetKey(KeyCode.LeftControl) || UInput.GetKey(KeyCode.RightControl));
                nextEditRepeat = Time.unscaledTime + (firstPress ? 0.4f : 0.05f);
            }
            heldEditKey = key;
        }
        internal bool ApplyEditKey(KeyCode key, bool control)
        {
            switch (key)
            {
                case KeyCode.Backspace:
                case KeyCode.Delete:
                    // Returns false only for a read-only or disabled box; keys other than
                    // backspace and delete fall through to the false below.
                    if (ReadOnly || !IsEnabled) return false;
                    // A repeat of the same key within one frame still reports success, so the
                    // caller consumes the event without deleting twice.
                    if (editFrame == Time.frameCount && editKey == key) return true;
                    editFrame = Time.frameCount;
                    editKey = key;
                    if (SelectionLength > 0)
                    {
                        ExpandSelection(SelectionStart, SelectionEnd);
                        DeleteSelection();
                    }
                    else
                    {
                        // Without Control, the one-character range behind (backspace) or ahead of
                        // (delete) the cursor is widened if it cuts a pair and then deleted as a
                        // selection. For example, in "a" plus a two-char emoji with the cursor at
                        // 3, backspace turns 2..3 into 1..3.
                        int cursor = CursorIndex;
                        if (control)
                        {
                            // When the cursor sits between the two halves of a pair, it first
                            // steps past the pair (right for backspace, left for delete) so the
                            // word deletion never starts inside it.
                            if (cursor > 0 && cursor < text.Length && char.IsSurrogatePair(text, cursor - 1)) CursorIndex += key == KeyCode.Backspace ? 1 : -1;
                            if (key == KeyCode.Backspace) DeletePreviousWord(); else DeleteNextWord();
                        }
                        else if (ExpandSelection(key == KeyCode.Backspace ? Math.Max(0, cursor - 1) : cursor,
                            key == KeyCode.Delete ? Math.Min(text.Length, cursor + 1) : cursor))
                            DeleteSelection();
                        else if (key == KeyCode.Backspace) DeletePreviousChar(); else DeleteNextChar();
                    }
                    return true;
            }
            return false;
        }
        private bool ExpandSelection(int start, int end)
        {
            int oldStart = start, oldEnd = end;
            ExpandSurrogatePairSelection(text, ref start, ref end);
            // Returns false and leaves the selection alone when neither end moved.
            if (start == oldStart && end == oldEnd) return false;
            SelectionEnd = end;
            SelectionStart = start;
            return true;
        }
        private static void ExpandSurrogatePairSelection(string value, ref int start, ref int end)
        {
            // An end that falls between the halves of a pair moves outward: the start goes left,
            // the end goes right.
            if (start > 0 && start < value.Length && char.IsSurrogatePair(value, start - 1)) start--;
            if (end > 0 && end < value.Length && char.IsSurrogatePair(value, end - 1)) end++;
        }
        /// <summary>
        /// Before typed text goes in, a selection is widened to whole pairs, or a cursor between
        /// halves moves left onto the pair's start.
        /// </summary>
        internal void PrepareInsertion()
        {
            if (SelectionLength > 0)
            {
                ExpandSelection(SelectionStart, SelectionEnd);
            }
            else if (CursorIndex > 0 && CursorIndex < text.Length && char.IsSurrogatePair(text, CursorIndex - 1))
            {
                CursorIndex--;
            }
        }
        internal string SelectedTextWithSurrogatePairs()
        {
            int start = SelectionStart, end = SelectionEnd;
            ExpandSurrogatePairSelection(text, ref start, ref end);
            return text.Substring(start, end - start);
        }
        public void PasteAtCursor(string value)
        {
            PrepareInsertion();
            // Text and insertion without surrogates use the base paste unchanged.
            if (!HasSurrogate(text) && !HasSurrogate(value))
            {
                base.PasteAtCursor(value);
                return;
            }
            DeleteSelection();
            int cursor = CursorIndex;
            StringBuilder filtered = new StringBuilder();
            // Characters below space are dropped from the inserted text.
            foreach (char character in value) if (character >= ' ') filtered.Append(character);
            string candidate = text.Substring(0, cursor) + filtered.ToString() + text.Substring(cursor);
            int limit = Math.Min(MaxLength, candidate.Length);
            // Truncating to MaxLength never leaves a lone high surrogate at the end. For example,
            // MaxLength 4 and "abc" plus a pair (length 5) keeps only "abc".
            if (limit > 0 && char.IsHighSurrogate(candidate[limit - 1])) limit--;
            text = candidate.Substring(0, limit);
            CursorIndex = cursor + filtered.Length;
            // Raises the change notification and redraws, since the text was assigned directly
            // rather than through the base paste.
            OnTextChanged();
            Invalidate();
        }

        private static bool HasSurrogate(string value)
        {
            foreach (char character in value)
                if (char.IsSurrogate(character)) return true;
            return false;
        }

        public dfList<dfRenderData> RenderMultiple()
        {
            dfList<dfRenderData> adopted = base.RenderMultiple();
            if (adopted != null && adopted.Count > 1 && Font != null)
            {
                // With at least two render batches and a font set, the second batch is drawn with
                // the font's material.
                adopted[1].Material = Font.Material;
            }
            return adopted;
        }

        public override void OnKeyPress(dfKeyEventArgs args)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            // The plugin gets the typed character first, and if it handles it as a clipboard
            // shortcut the key press is consumed.
            if (args != null && plugin != null && plugin.AddressClipboardShortcut(this, args.Character))
            {
                args.Use();
                return;
            }
            // Only printable characters on an editable box adjust the cursor or selection before
            // insertion.
            if (args != null && !args.Used && !ReadOnly && !char.IsControl(args.Character))
                PrepareInsertion();
            base.OnKeyPress(args);
        }

        public override void OnKeyDown(dfKeyEventArgs args)
        {
            // Backspace and delete are handled here before the base control sees them.
            if (args != null && ApplyEditKey(args.KeyCode, args.Control))
            {
                args.Use();
                return;
            }
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (args != null && !ReadOnly && plugin != null)
            {
                // Ctrl+V, A, C and X become the ASCII control codes those combinations produce,
                // and Shift+Insert becomes the paste code; '\0' means the key is not a shortcut.
                char command = args.Control
                    ? args.KeyCode == KeyCode.V ? '\u0016' : args.KeyCode == KeyCode.A ? '\u0001' : args.KeyCode == KeyCode.C ? '\u0003' : args.KeyCode == KeyCode.X ? '\u0018' : '\0'
                    : args.Shift && args.KeyCode == KeyCode.Insert ? '\u0016' : '\0';
                if (command != '\0' && plugin.AddressClipboardShortcut(this, command))
                {
                    args.Use();
                    return;
                }
            }
            base.OnKeyDown(args);
        }
    }
}
