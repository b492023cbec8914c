/*
 * Encodes, validates, splits and reassembles boss-children frames. A frame is a 16-byte header, up
 * to 64 fixed 72-byte records, and an optional 16-byte colour block. Split cuts a whole frame into
 * chunks of at most 15 records that meet the per-chunk rules of ValidRange. Assembler gathers
 * those chunks and rebuilds the frame once every chunk of a sequence has arrived, and ValidPayload
 * checks a rebuilt frame. Sequences are ordered with IsNewer.
 */
using System;

namespace EtgMultiplayer {
 public static class BossChildrenWire {
  public const byte MsgBossChildren = 173;
  /// <summary>
  /// Header bytes used below: 5 is the total record count, 6 the records in this packet, 8..11 the
  /// sequence, 14 the chunk index and 15 the chunk count. 64 records at 15 per chunk need at most
  /// five chunks, which matches PendingFrame's five slots.
  /// </summary>
  public const int HeaderSize = 16, RecordSize = 72, PartsPerPacket = 15, MaxParts = 64, OverrideColorSize = 16; public const byte CrackMaterial = 1;
  /// <summary>
  /// 32-bit FNV-1a over each UTF-16 code unit, low byte then high byte, so characters above 0xFF
  /// still change the key.
  /// </summary>
  public static uint Key(string value) { uint hash = 2166136261; foreach (char c in value) { hash = (hash ^ (byte)c) * 16777619; hash = (hash ^ (byte)(c >> 8)) * 16777619; } return hash; }
  /// <summary>
  /// Zero is never newer, and a zero previous means nothing has been seen yet. The signed
  /// difference survives wraparound: incoming 1 after 0xFFFFFFFF gives a difference of 2, so it
  /// counts as newer.
  /// </summary>
  public static bool IsNewer(uint incoming, uint previous) { return incoming != 0 && (previous == 0 || unchecked((int)(incoming - previous)) > 0); }
  public static bool Valid(byte[] data, byte revision) { return ValidRange(data, 0, data == null ? 0 : data.Length, revision); }
  internal static bool ValidRange(byte[] data, int packetOffset, int packetLength, byte revision) {
   return data != null && packetLength <= 1164 && ValidPayloadRange(data, packetOffset, packetLength, revision, false);
  }
  public static bool ValidPayload(byte[] data, byte revision) { return ValidPayload(data, revision, true); }
  private static bool ValidPayload(byte[] data, byte revision, bool complete) {
   return ValidPayloadRange(data, 0, data == null ? 0 : data.Length, revision, complete);
  }
  private static bool ValidPayloadRange(byte[] data, int packetOffset, int packetLength, byte revision, bool complete) {
   if (data == null || packetLength < HeaderSize || BitConverter.ToUInt32(data, packetOffset) != 0x4D475445 || data[packetOffset + 4] != MsgBossChildren || data[packetOffset + 5] > MaxParts || data[packetOffset + 6] > (complete ? MaxParts : PartsPerPacket) || data[packetOffset + 7] != revision || BitConverter.ToUInt32(data, packetOffset + 8) == 0) return false;
   if (complete) {
    if (data[packetOffset + 5] != data[packetOffset + 6]) {
     return false;
    }
   } else if (data[packetOffset + 15] != Math.Max(1, (data[packetOffset + 5] + PartsPerPacket - 1) / PartsPerPacket) || data[packetOffset + 14] >= data[packetOffset + 15] || data[packetOffset + 6] != Math.Min(PartsPerPacket, data[packetOffset + 5] - data[packetOffset + 14] * PartsPerPacket)) {
    return false;
   }
   int recordsEnd = HeaderSize + data[packetOffset + 6] * RecordSize;
   // Only two lengths pass: records alone, or records plus 16 bytes of four floats each in 0..1.
   // In a chunk, that colour block may appear only on the last index.
   if (packetLength == recordsEnd + OverrideColorSize) {
    if (!complete && data[packetOffset + 14] != data[packetOffset + 15] - 1) return false;
    for (int offset = recordsEnd; offset < packetLength; offset += 4) {
     float component = BitConverter.ToSingle(data, packetOffset + offset);
     if (float.IsNaN(component) || float.IsInfinity(component) || component < 0f || component > 1f) return false;
    }
   } else if (packetLength != recordsEnd) return false;
   // The key at offset 0 must not repeat within this packet. Byte 10 may use only its low four
   // bits and byte 11 only the crack flag. The floats at 12..36 must be finite and within ±10000.
   for (int part = 0; part < data[packetOffset + 6]; part++) {
    int record = HeaderSize + part * RecordSize;
    uint key = BitConverter.ToUInt32(data, packetOffset + record);
    for (int seen = HeaderSize; seen < record; seen += RecordSize) {
     if (BitConverter.ToUInt32(data, packetOffset + seen) == key) return false;
    }
    if ((data[packetOffset + record + 10] & ~0x0F) != 0 || (data[packetOffset + record + 11] & ~CrackMaterial) != 0) return false;
    for (int field = 12; field <= 36; field += 4) {
     float value = BitConverter.ToSingle(data, packetOffset + record + field);
     if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 10000.0f) return false;
    }
    // Without the crack flag, bytes 44..71 must be zero. With it, the floats at 48..68 must be
    // non-negative; the first is at most 1 and the rest at most 50000.
    if ((data[packetOffset + record + 11] & CrackMaterial) == 0) {
     for (int field = 44; field < RecordSize; field++) if (data[packetOffset + record + field] != 0) return false;
     continue;
    }
    for (int field = 48; field <= 68; field += 4) {
     float value = BitConverter.ToSingle(data, packetOffset + record + field);
     float maximum = field == 48 ? 1.0f : 50000.0f;
     if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.0f || value > maximum) return false;
    }
   }
   return true;
  }
  public static byte[][] Split(byte[] frame) { return Split(frame, frame.Length); }
  /// <summary>
  /// The total comes from byte 6, and the colour block is found by exact length and goes only into
  /// the last chunk. Each chunk copies the header with bytes 5, 6, 14 and 15 rewritten. A total of
  /// zero gives one header-only chunk.
  /// </summary>
  internal static byte[][] Split(byte[] frame, int length) { int total = frame[6]; if (total > MaxParts) throw new ArgumentException("too many children"); if (total == 0 && length != HeaderSize) throw new ArgumentException("empty child frame"); int count = Math.Max(1, (total + PartsPerPacket - 1) / PartsPerPacket); bool hasOverride = total > 0 && length == HeaderSize + total * RecordSize + OverrideColorSize; var chunks = new byte[count][]; for (int index = 0; index < count; index++) { int payload = Math.Min(PartsPerPacket, total - index * PartsPerPacket); byte[] chunk = new byte[HeaderSize + payload * RecordSize + (hasOverride && index == count - 1 ? OverrideColorSize : 0)]; Array.Copy(frame, chunk, HeaderSize); chunk[5] = (byte)total; chunk[6] = (byte)payload; chunk[14] = (byte)index; chunk[15] = (byte)count; Array.Copy(frame, HeaderSize + index * PartsPerPacket * RecordSize, chunk, HeaderSize, payload * RecordSize); if (hasOverride && index == count - 1) Array.Copy(frame, HeaderSize + total * RecordSize, chunk, HeaderSize + payload * RecordSize, OverrideColorSize); chunks[index] = chunk; } return chunks; }
  public sealed class Assembler {
   private sealed class PendingFrame { public readonly byte[][] Chunks = new byte[5][]; public uint Sequence; public int Total; public int ChunkCount; public int Remaining; public void Begin(uint sequence, byte[] packet) { Release(); Sequence = sequence; Total = packet[5]; ChunkCount = Remaining = packet[15]; } public void Release() { Array.Clear(Chunks, 0, Chunks.Length); } }
   /// <summary>
   /// applied is the last sequence emitted. newest and older are the sequences being gathered, held
   /// in two reusable slots. AvailableSlot returns a slot that neither of them holds.
   /// </summary>
   private uint applied; private PendingFrame newest, older, firstSlot, secondSlot; private uint[] keyScratch; private PendingFrame AvailableSlot() { if (firstSlot == null) firstSlot = new PendingFrame(); if (!ReferenceEquals(firstSlot, newest) && !ReferenceEquals(firstSlot, older)) return firstSlot; if (secondSlot == null) secondSlot = new PendingFrame(); return secondSlot; }
   public byte[] Accept(byte[] packet, byte revision) {
    if (!Valid(packet, revision)) return null;
    return AcceptValidated(packet);
   }
   internal byte[] AcceptValidated(byte[] packet) {
    uint sequence = BitConverter.ToUInt32(packet, 8);
    if (!IsNewer(sequence, applied)) return null;
    PendingFrame slot;
    if (newest != null && sequence == newest.Sequence) slot = newest;
    else if (older != null && sequence == older.Sequence) slot = older;
    else if (newest == null || IsNewer(sequence, newest.Sequence)) {
     slot = older ?? AvailableSlot();
     older = newest;
     newest = slot;
     slot.Begin(sequence, packet);
    } else if (older == null || IsNewer(sequence, older.Sequence)) {
     slot = older ?? (older = AvailableSlot());
     slot.Begin(sequence, packet);
    } else return null;
    int total = slot.Total, chunkCount = slot.ChunkCount;
    byte[][] chunks = slot.Chunks;
    // Chunks whose total or count disagree with the sequence's first chunk are ignored, as are
    // repeated indices, so Remaining counts only distinct valid chunks.
    if (total != packet[5] || chunkCount != packet[15]) return null;
    int index = packet[14];
    if (chunks[index] != null) return null;
    chunks[index] = packet;
    if (--slot.Remaining > 0) return null;
    // Each chunk was checked alone for duplicate keys. Across chunks, the keys are sorted in a
    // shared scratch array and adjacent pairs compared, and any duplicate means no frame is
    // emitted.
    if (chunkCount > 1) {
     if (keyScratch == null) keyScratch = new uint[MaxParts];
     int keyCount = 0;
     for (int chunk = 0; chunk < chunkCount; chunk++) {
      byte[] part = chunks[chunk];
      for (int record = 0; record < part[6]; record++) keyScratch[keyCount++] = BitConverter.ToUInt32(part, HeaderSize + record * RecordSize);
     }
     Array.Sort(keyScratch, 0, keyCount);
     for (int i = 1; i < keyCount; i++) if (keyScratch[i - 1] == keyScratch[i]) return null;
    }
    byte[] finalChunk = chunks[chunkCount - 1];
    int finalPayload = HeaderSize + finalChunk[6] * RecordSize;
    // The colour block is present only if the last chunk is exactly 16 bytes longer than its
    // records. The header comes from the completing chunk, with byte 6 set to the total so that
    // bytes 5 and 6 agree.
    bool hasOverride = total > 0 && finalChunk.Length == finalPayload + OverrideColorSize;
    var frame = new byte[HeaderSize + total * RecordSize + (hasOverride ? OverrideColorSize : 0)];
    Array.Copy(packet, frame, HeaderSize);
    frame[6] = (byte)total;
    for (int chunk = 0; chunk < chunkCount; chunk++) {
     byte[] part = chunks[chunk];
     Array.Copy(part, HeaderSize, frame, HeaderSize + chunk * PartsPerPacket * RecordSize, part[6] * RecordSize);
    }
    if (hasOverride) Array.Copy(finalChunk, finalPayload, frame, HeaderSize + total * RecordSize, OverrideColorSize);
    // Pending sequences that are not newer than the emitted one can never be emitted, so their
    // slots are cleared.
    applied = sequence;
    if (older != null && !IsNewer(older.Sequence, applied)) { older.Release(); older = null; }
    if (newest != null && !IsNewer(newest.Sequence, applied)) { newest.Release(); newest = null; }
    return frame;
   }
  }
 }
}
