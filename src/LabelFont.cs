/*
 * LabelFont.Apply assigns a font to a dfLabel and, for bitmap fonts, the matching atlas.
 * LobbyMenuButton lets the base dfButton render everything except its text, then draws the text
 * itself into a separate glyph buffer: unwrapped, without markup, left-padded and vertically
 * centred. LichCosmicWire builds and validates a packet holding an id, a sequence, an active flag,
 * a keyword mask and two printable ASCII strings. Its Read helpers index the packet directly and
 * assume ValidSlice has already passed.
 */
using System;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer {
internal static class LabelFont
{
  internal static void Apply(dfLabel label, dfFontBase font)
  {
    if (label == null || font == null) return;
    label.Font = font;
    dfFont bitmap = font as dfFont;
    // Bitmap fonts draw from an atlas, so the label's atlas is switched to match. Dynamic fonts
    // leave the atlas unchanged.
    if (bitmap != null) label.Atlas = bitmap.Atlas;
  }
}

public sealed class LobbyMenuButton : dfButton, IDFMultiRender
{
  /// <summary>
  /// One list is reused across calls and returned each time, so callers must not keep it. It is
  /// released in OnDestroy.
  /// </summary>
  dfList<dfRenderData> lobbyBuffers = dfList<dfRenderData>.Obtain();
  dfRenderData glyphs;
  public dfList<dfRenderData> RenderMultiple()
  {
    // Captured before the base render runs, so the invalidated state from this pass decides
    // whether glyphs are rebuilt.
    bool rebuild = isControlInvalidated || glyphs == null;
    string native = text;
    // Blanks the text so the base control renders no text of its own. The finally block restores
    // it even if the base throws.
    text = "";
    dfList<dfRenderData> buffers;
    try { buffers = base.RenderMultiple(); }
    finally { text = native; }
    lobbyBuffers.Clear();
    if (buffers != null) foreach (var item in buffers) lobbyBuffers.Add(item);
    // With no text or no usable font, only the base buffers are returned, and any existing glyph
    // buffer is kept for later.
    if (string.IsNullOrEmpty(native) || Font == null || !Font.IsValid) return lobbyBuffers;
    if (glyphs == null) glyphs = dfRenderData.Obtain();
    // Glyphs are rebuilt only when invalidated. Otherwise only the transform below is refreshed.
    if (rebuild)
    {
      glyphs.Clear();
      glyphs.Material = Font.Material;
      using (var renderer = Font.ObtainRenderer())
      {
        float pixelRatio = PixelsToUnits();
        renderer.TextScale = TextScale;
        renderer.PixelRatio = pixelRatio;
        renderer.MaxSize = Size - new Vector2(Padding.horizontal, Padding.vertical);
        renderer.TextAlign = TextAlignment;
        renderer.ProcessMarkup = false;
        renderer.WordWrap = false;
        // Colour precedence is disabled, then pressed, then focused, then hovered, then normal.
        renderer.DefaultColor = !IsEnabled ? DisabledTextColor
          : state == dfButton.ButtonState.Pressed ? PressedTextColor
          : HasFocus ? FocusTextColor : ContainsMouse ? HoverTextColor : TextColor;
        renderer.Opacity = CalculateOpacity();
        float glyphHeight = renderer.MeasureString(native).y;
        // Centres the line vertically but never above the top padding. With height 40 and glyph
        // height 20 the offset is 10, and with Padding.top 12 it becomes 12.
        float verticalOffset = Mathf.Max(Padding.top, (Height - glyphHeight) * 0.5f);
        // The offset starts from the upper-left corner given by the pivot. Y is negated because it
        // grows downward, and the result is converted to units by pixelRatio.
        renderer.VectorOffset = (Pivot.TransformToUpperLeft(Size) +
          new Vector3(Padding.left, -verticalOffset, 0f)) * pixelRatio;
        renderer.Render(native, glyphs);
      }
    }
    glyphs.Transform = transform.localToWorldMatrix;
    lobbyBuffers.Add(glyphs);
    return lobbyBuffers;
  }
  public override void OnDestroy()
  {
    if (glyphs != null) glyphs.Release();
    glyphs = null;
    if (lobbyBuffers != null) lobbyBuffers.Release();
    lobbyBuffers = null;
    base.OnDestroy();
  }
}

/// <summary>
/// Layout after the 8-byte header: id (2 bytes), flags (1), sequence (4), shader length (1),
/// texture length (1), keyword mask (1), then the shader and texture ASCII bytes.
/// </summary>
public static class LichCosmicWire
{
  public const byte MsgLichCosmic = 252;
  public const byte Message = MsgLichCosmic;
  public const int HeaderSize = 8, MaxTextBytes = 96,
    FixedRecordBytes = 10;
  public const byte ActiveFlag = 0x01, BrightnessClampOff = 0x01,
    KeywordMask = 0x01;

  public static byte[] Build(ushort id, uint sequence, bool active,
                             string shader, string texture,
                             byte keywordMask, byte revision)
  {
    var shaderBytes = Text(shader);
    var textureBytes = Text(texture);
    // 10 fixed record bytes plus the 8-byte header. A 5-byte shader and a 7-byte texture give a
    // 30-byte packet.
    var body = new byte[10 + 8 + shaderBytes.Length + textureBytes.Length];
    Array.Copy(BitConverter.GetBytes(1296520261u), 0, body, 0, 4);
    body[4] = MsgLichCosmic; body[5] = 0; body[6] = BrightnessClampOff;
    body[7] = revision;
    const int R = 8;
    Array.Copy(BitConverter.GetBytes(id), 0, body, R, 2);
    body[R + 2] = active ? ActiveFlag
                         : (byte)0;
    Array.Copy(BitConverter.GetBytes(sequence), 0, body, R + 3, 4);
    // Lengths fit in a byte because Text caps each string at 96 bytes.
    body[R + 7] = (byte)shaderBytes.Length;
    body[R + 8] = (byte)textureBytes.Length; body[R + 9] = keywordMask;
    Array.Copy(shaderBytes, 0, body, R + FixedRecordBytes, shaderBytes.Length);
    Array.Copy(textureBytes, 0, body, R + FixedRecordBytes + shaderBytes.Length,
               textureBytes.Length);
    return body;
  }
  public static bool Valid(byte[] data, byte revision)
  {
    return ValidSlice(new PacketSlice(data), revision);
  }
  internal static bool ValidSlice(PacketSlice data, byte revision)
  {
    // 18 bytes is the header plus the fixed record with no text.
    if (data.Length < 18) return false;
    if (data.ReadUInt32(0) != 1296520261u || data[4] != MsgLichCosmic ||
        data[5] != 0 || data[6] != BrightnessClampOff || data[7] != revision)
      return false;
    const int R = 8;
    if ((data[R+2]&~ActiveFlag)!=0) return false;
    if (data.ReadUInt32(R+3)==0) return false;
    int shader = data[R + 7], texture = data[R + 8],
        length = 18 + shader + texture;
    if (data.Length != length) return false;
    bool active = (data[R+2]&ActiveFlag)!=0;
    // Active packets need both strings. Inactive packets must carry no strings and a zero keyword
    // mask.
    if (active) {
      if (shader == 0 || texture == 0) return false;
    } else if (shader != 0 || texture != 0 || data[R+9] != 0)
      return false;
    // Only keyword bit 0 may be set, and every text byte must be printable ASCII from 0x20 to
    // 0x7E.
    return (data[R+9]&~KeywordMask)==0 &&
      TextValid(data, R + FixedRecordBytes, shader) &&
      TextValid(data, R + FixedRecordBytes + shader, texture);
  }
  public static ushort ReadId(byte[] data)
  {
    return BitConverter.ToUInt16(data, 8);
  }
  public static bool IsActive(byte[] data)
  {
    return (data[8+2]&ActiveFlag)!=0;
  }
  public static uint ReadSequence(byte[] data)
  {
    return BitConverter.ToUInt32(data, 8 + 3);
  }
  public static string ReadShader(byte[] data)
  {
    return Encoding.ASCII.GetString(data, 18, data[8 + 7]);
  }
  public static string ReadTexture(byte[] data)
  {
    int start = 18 + data[8 + 7];
    return Encoding.ASCII.GetString(data, start, data[8 + 8]);
  }
  public static byte ReadKeywords(byte[] data)
  {
    // Offset 17 is the keyword byte, R + 9.
    return data[18 - 1];
  }
  static byte[] Text(string value)
  {
    // Empty or over-long strings become zero bytes, so an active packet built from one then fails
    // ValidSlice.
    if (string.IsNullOrEmpty(value)) return new byte[0];
    var bytes = Encoding.ASCII.GetBytes(value);
    return bytes.Length <= MaxTextBytes ? bytes : new byte[0];
  }
  static bool TextValid(PacketSlice data, int at, int length)
  {
    for (int i = 0; i < length; i++)
    {
      var value = data[at + i];
      if (value < 0x20 || value > 0x7E) return false;
    }
    return true;
  }
}
}
