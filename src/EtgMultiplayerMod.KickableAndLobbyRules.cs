/*
 * Builds and checks fixed-layout byte packets for several multiplayer messages: kickable object
 * events, batched kick audio records, lobby frames, map teleport requests and verdicts, and curse
 * pulse and state packets. It also holds pure rules that decide when a lobby may start, commit and
 * begin gameplay. Every packet starts with a four-byte magic value, a message byte at offset 4 and
 * a revision byte at offset 7. Each reader rejects frames whose length, header or reserved zero
 * bytes differ from what the matching builder writes. Multi-byte fields go through BitConverter,
 * so both ends must share the machine's byte order.
 */
using System;

namespace EtgMultiplayer
{

/// <summary>
/// A 40-byte kickable packet. Byte 24 tells a request (6) from an event (5), byte 25 holds the
/// kind, and the id, sequence and coordinates sit at fixed offsets from 8.
/// </summary>
public static class KickableWire
{
  public const byte EnvironmentKind = 10;
  public const byte Rolling = 1;
  public const byte Broken = 2;
  public const byte Fusing = 4;
  public const int Size = 40;

  /// <summary>
  /// Bytes 5, 27 and 36 to 39 are left at their zero default, and TryRead demands exactly that.
  /// </summary>
  public static byte[] Build(uint magic, byte revision, bool request,
                             KickableEvent value)
  {
    var p = new byte[Size];
    Array.Copy(BitConverter.GetBytes(magic), p, 4);
    p[4] = 125; p[6] = (byte)value.Slot; p[7] = revision;
    Array.Copy(BitConverter.GetBytes(value.Id), 0, p, 8, 4);
    Array.Copy(BitConverter.GetBytes(value.Sequence), 0, p, 12, 4);
    Array.Copy(BitConverter.GetBytes(value.X), 0, p, 16, 4);
    Array.Copy(BitConverter.GetBytes(value.Y), 0, p, 20, 4);
    p[24] = request ? (byte)6 : (byte)5;
    p[25] = EnvironmentKind;
    p[26] = value.Flags;
    Array.Copy(BitConverter.GetBytes(value.Z), 0, p, 28, 4);
    Array.Copy(BitConverter.GetBytes(value.Sprite), 0, p, 32, 4);
    return p;
  }

  /// <summary>
  /// Requests must name a slot from 1 to 3 and carry zero flags, sprite and Z. Events must carry
  /// slot 0. On any rejection the output may still hold the decoded fields, so callers must check
  /// the result.
  /// </summary>
  public static bool TryRead(byte[] packet, uint magic, byte revision,
                             bool request, out KickableEvent value)
  {
    value = default(KickableEvent);
    if(packet == null || packet.Length != Size
       || BitConverter.ToUInt32(packet, 0) != magic
       || packet[4] != 125 || packet[5] != 0 || packet[7] != revision
       || packet[24] != (request ? (byte)6 : (byte)5)
       || packet[25] != EnvironmentKind || packet[27] != 0
       || BitConverter.ToUInt32(packet, 36) != 0
       || (request ? packet[6] < 1 || packet[6] > 3 : packet[6] != 0)) return false;
    value = new KickableEvent {
      Id = BitConverter.ToInt32(packet, 8),
      Sequence = BitConverter.ToUInt32(packet, 12),
      Slot = packet[6],
      X = BitConverter.ToSingle(packet, 16),
      Y = BitConverter.ToSingle(packet, 20),
      Flags = packet[26],
      Z = BitConverter.ToSingle(packet, 28),
      Sprite = BitConverter.ToInt32(packet, 32)
    };
    // Flags <= 6 (Broken|Fusing) still lets 3 (Rolling|Broken) through, so the bit test is what
    // excludes it. For example, 5 (Rolling|Fusing) passes, while 3 and 7 fail.
    return value.Id > 0 && value.Sequence != 0 && Finite(value.X)
      && Finite(value.Y) && Finite(value.Z) &&
      (request ? value.Flags == 0 && value.Sprite == 0 && value.Z == 0
       : value.Flags <= (Broken | Fusing) &&
       ((value.Flags & (Rolling | Broken)) !=
        (Rolling | Broken)) && value.Sprite >= 0);
  }

  static bool Finite(float value)
  {
    return !float.IsNaN(value) && !float.IsInfinity(value);
  }

  // Sequences are 1-based. Once Broken arrives, it is terminal; a stale Rolling
  // packet with a valid sequence cannot restart the dead kickable.
  public static bool Supersedes(KickableEvent previous, KickableEvent next)
  {
    // The sequence test uses wrapping subtraction. With previous 0xFFFFFFFF and next 1, the
    // difference casts to +2, so next still supersedes. A difference above 2^31 counts as older.
    return previous.Id == next.Id
      && unchecked((int)(next.Sequence - previous.Sequence)) > 0
      && ((previous.Flags & Broken) == 0 ||
          ((next.Flags & Broken) != 0));
  }
}

/// <summary>
/// A batch of kick audio records: an 8-byte header with the count at byte 5 and the owner slot at
/// byte 6, followed by 16-byte records. Each record holds kickId, eventSeq and the requester slot
/// at byte 8.
/// </summary>
public static class KickableKickAudioWire
{
  public const byte Message = 218;
  public const int HeaderSize = 8, RecordSize = 16, MaxRecords = 72,
    MaxOwnerSlot = 3;
  public const string EventName = "Play_OBJ_table_flip_01";
  public struct Record { public uint kickId, eventSeq; public byte requesterSlot; }
  /// <summary>
  /// Zero ids or zero sequences are invalid, and slots above 3 are invalid.
  /// </summary>
  public static bool ValidRecord(Record record)
  {
    return record.kickId != 0 && record.eventSeq != 0 &&
      record.requesterSlot <= MaxOwnerSlot;
  }
  /// <summary>
  /// Returns null for a bad range, a bad owner slot or any invalid record. Writing the bound as
  /// start &gt; Length - count avoids overflow from start + count. With 72 records, start 70 and
  /// count 5, 70 &gt; 67 gives null.
  /// </summary>
  public static byte[] Build(byte ownerSlot, Record[] records, int start,
                             int count, byte revision)
  {
    if(records == null || count <= 0 || count > MaxRecords || start < 0 ||
       start > records.Length - count || ownerSlot > MaxOwnerSlot)
      return null;
    var packet = new byte[HeaderSize + RecordSize * count];
    Array.Copy(BitConverter.GetBytes(1296520261u), 0, packet, 0, 4);
    packet[4] = Message; packet[5] = (byte)count; packet[6] = ownerSlot;
    packet[7] = revision;
    for (var index = 0; index < count; index++)
    {
      var record = records[start + index];
      if (!ValidRecord(record)) return null;
      var at = HeaderSize + index * RecordSize;
      Array.Copy(BitConverter.GetBytes(record.kickId), 0, packet, at, 4);
      Array.Copy(BitConverter.GetBytes(record.eventSeq), 0, packet, at + 4, 4);
      packet[at + 8] = record.requesterSlot;
      // The reader requires bytes 9 to 11 to be zero. Bytes 12 to 15 stay zero from allocation.
      packet[at + 9] = packet[at + 10] = packet[at + 11] = 0;
    }
    return packet;
  }
  public static bool Validate(byte[] data, byte revision)
  {
    return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
  }
  /// <summary>
  /// Runs the full parse and discards the decoded owner and records.
  /// </summary>
  internal static bool ValidateRange(byte[] data, int packetOffset,
                                     int packetLength, byte revision)
  {
    byte ignored; Record[] ignoredRecords;
    return TryReadRange(data, packetOffset, packetLength, revision,
                        out ignored, out ignoredRecords);
  }
  public static bool TryRead(byte[] data, byte revision, out byte ownerSlot,
                             out Record[] records)
  {
    return TryReadRange(data, 0, data == null ? 0 : data.Length, revision,
                        out ownerSlot, out records);
  }
  static bool TryReadRange(byte[] data, int packetOffset, int packetLength,
                           byte revision, out byte ownerSlot,
                           out Record[] records)
  {
    ownerSlot = 0; records = null;
    // A valid frame needs at least one record, so 24 bytes is the minimum.
    if(data == null || packetLength < HeaderSize + RecordSize ||
       BitConverter.ToUInt32(data, packetOffset) != 1296520261u ||
       data[packetOffset + 4] != Message || data[packetOffset + 7] != revision ||
       data[packetOffset + 6] > MaxOwnerSlot) return false;
    var count = data[packetOffset + 5];
    // The length must match the count exactly. A count of 3 needs 8 + 48 = 56 bytes.
    if(count < 1 || count > MaxRecords || packetLength !=
       HeaderSize + RecordSize * count) return false;
    var batch = new Record[count];
    for(var index = 0; index < count; index++)
    {
      // Here at is relative to the packet start, so every read adds packetOffset.
      var at = HeaderSize + index * RecordSize;
      if(data[packetOffset + at + 9] != 0 || data[packetOffset + at + 10] != 0 ||
         data[packetOffset + at + 11] != 0) return false;
      var candidate = new Record {
        kickId = BitConverter.ToUInt32(data, packetOffset + at),
        eventSeq = BitConverter.ToUInt32(data, packetOffset + at + 4),
        requesterSlot = data[packetOffset + at + 8]
      };
      if(!ValidRecord(candidate)) return false;
      batch[index] = candidate;
    }
    // Outputs are set only after every record passes, so a failed read leaves slot 0 and null
    // records.
    ownerSlot = data[packetOffset + 6]; records = batch; return true;
  }
}

/// <summary>
/// Member and ready masks use one bit per slot for slots 0 to 3.
/// </summary>
public static class FoyerLobbyRules
{
  public const byte RuleSameCharacter = 1 << 0;
  public const byte DefaultRules = RuleSameCharacter;

  public static int Count(byte members)
  {
    // Only the low four bits count: 0x1F yields 4.
    int count = 0; for(int slot=0;slot<4;slot++) if((members & (1<<slot))!=0) count++;
    return count;
  }
  public static bool SameCharacterAllowed(byte rules){return (rules & RuleSameCharacter)!=0;}
  public static byte ToggleSameCharacter(byte rules){return (byte)(rules ^ RuleSameCharacter);}
  /// <summary>
  /// Any bit other than bit 0 makes the rules byte invalid.
  /// </summary>
  public static bool RulesValid(byte rules){return (rules & ~RuleSameCharacter)==0;}

  /// <summary>
  /// Flags every later member whose nonzero character matches that of an earlier member; the first
  /// holder is never flagged. With members 0b0111 and characters [5,5,5] the result is 0b0110.
  /// Character 0 is ignored, and only the first four entries are read.
  /// </summary>
  public static byte CharacterConflictMask(byte members, byte[] characterOfSlot)
  {
    if(characterOfSlot==null) return 0; byte conflicts=0; int seats=characterOfSlot.Length<4?characterOfSlot.Length:4;
    for(int slot=0;slot<seats;slot++)
    {
      if((members&(1<<slot))==0 || characterOfSlot[slot]==0) continue;
      for(int earlier=0;earlier<slot;earlier++)
        if((members&(1<<earlier))!=0 && characterOfSlot[earlier]==characterOfSlot[slot]) {conflicts |= (byte)(1<<slot);break;}
    }
    return conflicts;
  }

  /// <summary>
  /// Requires the caller to be host, not in a run, foyer ready and at stage 0. Slot 0 must be a
  /// member, no bits above slot 3 may be set, at least two members must be present and every member
  /// must be ready.
  /// </summary>
  public static bool CanStart(bool host, bool inRun, bool foyerReady, byte stage,
                              byte members, byte ready)
    {return host && !inRun && foyerReady && stage == 0 &&
       (members & 1) != 0 && (members & 0xF0) == 0 &&
       Count(members) >= 2 && (ready & members) == members;}
  /// <summary>
  /// The frozen member set must still equal the current set, and every current member must be both
  /// ready and acknowledged. Extra bits in ready or acknowledged outside the member set are
  /// ignored.
  /// </summary>
  public static bool CanCommit(byte frozenMembers, byte currentMembers,
                               byte ready, byte acknowledged, bool foyerReady)
    {return foyerReady && Count(currentMembers)>=2 &&
       frozenMembers==currentMembers && (ready & currentMembers)==currentMembers &&
       (acknowledged & currentMembers)==currentMembers;}
  public static bool CanBeginGameplay(byte frozenMembers, byte currentMembers,
                                      byte loadedMembers, bool hostLoaded)
    {
    // Gameplay begins only when the host has loaded and every frozen member, with at least two and
    // unchanged since the freeze, is in the loaded mask.
    return hostLoaded && Count(frozenMembers) >= 2 &&
           frozenMembers == currentMembers &&
           (loadedMembers & frozenMembers) == frozenMembers;
  }

  // Validates the shape of lobby frames only.
  public static bool ValidateShape(byte[] data, byte revision)
  {
    // Byte 4 selects the frame type. Unknown types are rejected.
    if(data==null || data.Length<8 || data[7]!=revision) return false;
    switch(data[4])
    {
    case 165: return data.Length==24 && data[5]>=1 && data[5]<=3 &&
      data[6]<=1 && BitConverter.ToUInt32(data,8)!=0 && BitConverter.ToUInt32(data,12)!=0;
    case 166:
      // A 148-byte state frame. Byte 6 is the member mask and must include slot 0. Bytes 16, 19,
      // 140 and 145 must be subsets of it, and bytes 141 to 143 may not exceed 30.
      if(data.Length!=148 || data[5]!=0 || (data[6]&1)==0 || (data[6]&0xF0)!=0 ||
         (data[16]&~data[6])!=0 || data[17]>2 || data[18]>3 || (data[19]&~data[6])!=0 ||
         (data[140]&~data[6])!=0 || data[141]>30 || data[142]>30 || data[143]>30 ||
         !RulesValid(data[144]) || (data[145]&0xF0)!=0 || (data[145]&~data[6])!=0 ||
         data[146]!=0 || data[147]!=0 || BitConverter.ToUInt32(data,8)==0) return false;
      // Four 25-byte seat blocks start at 24, 49, 74 and 99. The first byte of each block is
      // capped at 24.
      for(int seat=0;seat<4;seat++)
        if(data[24+25*seat] > 24) return false;
      return true;
    case 167: return data.Length==24 && data[5]>=1 && data[5]<=3 &&
      BitConverter.ToUInt32(data,8)!=0 && BitConverter.ToUInt32(data,12)!=0;
    // A variable-length frame of 8 + data[6] bytes. Length >= 9 forces at least one byte, so
    // data[6] = 10 needs 18 bytes.
    case 168: return data.Length>=9 && data.Length==8+data[6] && data[6]<=24 && data[5]>=1 && data[5]<=3;
    case 169: return data.Length==24 &&
      data[5]>=1 && data[5]<=3 && data[6]==0 && BitConverter.ToUInt32(data,8)!=0;
    // The int at offset 12 must be exactly 1.
    case 170: return data.Length==24 && data[5]==0 && data[6]==0 &&
      BitConverter.ToUInt32(data,8)!=0 && BitConverter.ToInt32(data,12)==1;
    case 171:
      // A 40-byte frame whose 16 bytes at offset 24 form a Guid, which must not be empty.
      if(data.Length!=40 || data[5]!=0 || data[6]>1 || data[12]>3) return false;
      var id=new byte[16]; Array.Copy(data, 24, id, 0, 16);
      return new Guid(id) != Guid.Empty;
    default: return false;
    }
  }
}

/// <summary>
/// Teleport requests are 32 bytes and verdicts are 16 bytes, linked by a transaction id at offset
/// 8. Both builders write 255 as the revision byte, so their output passes IsRequest or IsVerdict
/// only when 255 is passed as the revision.
/// </summary>
public static class MapTeleportWire
{
  public const byte MsgMapTeleportRequest = 162;
  public const byte MsgMapTeleportVerdict = 163;
  public const int RequestSize = 32, RequestTxnOffset = 8,
    RequestRoomXOffset = 12, RequestRoomYOffset = 16;
  public const int VerdictSize = 16, VerdictValueOffset = 6,
    VerdictTxnOffset = 8, VerdictReasonOffset = 12;
  public const byte VerdictReject = 0, VerdictGrant = 1;
  public const byte ReasonNone = 0, ReasonUnknownRoom = 1, ReasonMalformed = 2;

  public static byte[] BuildRequest(byte slot, uint txn, float roomX, float roomY)
  {
    var body = new byte[RequestSize];
    Array.Copy(BitConverter.GetBytes(1296520261u), 0, body, 0, 4);
    body[4] = MsgMapTeleportRequest; body[5] = slot; body[6] = 0; body[7] = 255;
    Array.Copy(BitConverter.GetBytes(txn), 0, body, 8, 4);
    Array.Copy(BitConverter.GetBytes(roomX), 0, body, 12, 4);
    Array.Copy(BitConverter.GetBytes(roomY), 0, body, 16, 4);
    return body;
  }
  public static bool IsRequest(byte[] data, byte revision)
  {
    return IsRequestSlice(new PacketSlice(data), revision);
  }
  internal static bool IsRequestSlice(PacketSlice data, byte revision)
  {
    // Byte 5 (slot) is not checked here.
    if(data.Length != RequestSize || data.ReadUInt32(0) != 1296520261u ||
       data[4] != MsgMapTeleportRequest || data[6] != 0 || data[7] != revision)
      return false;
    // Bytes 20 to 31 are reserved and must be zero.
    for(int i=20;i<RequestSize;i++) if(data[i]!=0) return false;
    return true;
  }
  public static bool ReadRequest(byte[] data, byte revision, out byte slot,
                                 out uint txn, out float roomX, out float roomY)
  {
    // Slot, txn and coordinates are assigned before the txn and finiteness checks, so a false
    // result can still leave decoded values in the outputs.
    slot=0; txn=0; roomX=0; roomY=0;
    if(!IsRequest(data, revision)) return false;
    slot=data[5]; txn=BitConverter.ToUInt32(data,RequestTxnOffset);
    roomX=BitConverter.ToSingle(data,RequestRoomXOffset);
    roomY=BitConverter.ToSingle(data,RequestRoomYOffset);
    if(txn==0) return false;
    if(float.IsNaN(roomX) || float.IsInfinity(roomX) ||
       float.IsNaN(roomY) || float.IsInfinity(roomY)) return false;
    return true;
  }
  /// <summary>
  /// The verdict byte is written as given, but readers accept only 0 or 1.
  /// </summary>
  public static byte[] BuildVerdict(uint txn, byte verdict, byte reason)
  {
    var body = new byte[VerdictSize];
    Array.Copy(BitConverter.GetBytes(1296520261u), 0, body, 0, 4);
    body[4]=MsgMapTeleportVerdict;
    body[5]=0; body[6]=verdict; body[7]=255;
    Array.Copy(BitConverter.GetBytes(txn), 0, body, 8, 4);
    body[12]=reason; body[13]=body[14]=body[15]=0;
    return body;
  }
  public static bool IsVerdict(byte[] data, byte revision)
  {
    return IsVerdictSlice(new PacketSlice(data), revision);
  }
  internal static bool IsVerdictSlice(PacketSlice data, byte revision)
  {
    if(data.Length != VerdictSize || data.ReadUInt32(0) != 1296520261u ||
       data[4] != MsgMapTeleportVerdict || data[7] != revision ||
       (data[6] != VerdictGrant && data[6] != VerdictReject)) return false;
    // Bytes 13 to 15 must be zero. The reason byte and byte 5 are not checked.
    for(int i=13;i<VerdictSize;i++) if(data[i]!=0) return false;
    return true;
  }
  public static bool ReadVerdict(byte[] data, byte revision, out uint txn,
                                 out byte verdict, out byte reason)
  {
    txn=0; verdict=0; reason=0;
    if(!IsVerdict(data, revision)) return false;
    txn=BitConverter.ToUInt32(data, VerdictTxnOffset);
    verdict=data[VerdictValueOffset]; reason=data[VerdictReasonOffset];
    return txn != 0;
  }

  // Test seams.
  public static byte[] RequestForTest(uint txn, float roomX, float roomY)
  {
    // Always uses slot 1.
    return BuildRequest(1, txn, roomX, roomY);
  }
  public static byte[] VerdictForTest(uint txn, byte verdict, byte reason)
  {
    return BuildVerdict(txn, verdict, reason);
  }
}

/// <summary>
/// Pulse packets carry an epoch, a clamped curse byte, a sequence and a ushort floor. State packets
/// reuse the same 16-byte layout with a revision in place of the sequence, then append the mean
/// curse as a float and a decisions count.
/// </summary>
public static class LordOfTheJammedRules
{
  public const byte MsgPulse = 146;
  public const byte MsgState = 147;
  public const int PulseSize = 16;
  public const int StateSize = 24;
  public const byte FlagPresent = 0x01, FlagAuthoritative = 0x02,
    FlagMask = 0x03;
  public const int CurseThreshold = 10;

  public static bool ShouldSummon(int curseMean)
  {
    // A mean of 9 gives false and a mean of 10 gives true.
    return curseMean >= CurseThreshold;
  }
  public static byte[] BuildPulsePacket(byte epoch, uint seq,
                                        int localCurse, int floor)
  {
    var packet = new byte[PulseSize];
    Array.Copy(BitConverter.GetBytes(1296520261u), 0, packet, 0, 4);
    packet[4] = MsgPulse; packet[5] = epoch;
    // Clamps to the byte range: -3 becomes 0 and 300 becomes 255.
    packet[6] = localCurse > 0 ? (localCurse >= 255 ? (byte)255
                                                    : (byte)localCurse) : (byte)0;
    packet[7] = 0xFF;
    Array.Copy(BitConverter.GetBytes(seq), 0, packet, 8, 4);
    // Clamps the floor into a ushort: 70000 becomes 65535.
    ushort promised = floor > 0 ? (floor >= 65535 ? (ushort)65535
                                                  : (ushort)floor) : (ushort)0;
    Array.Copy(BitConverter.GetBytes(promised), 0, packet, 12, 2);
    packet[14] = packet[15] = 0;
    return packet;
  }
  public static byte[] BuildStatePacket(byte epoch, uint revision, bool present,
                                        float curseMean, int floor,
                                        uint decisions)
  {
    var packet = new byte[StateSize];
    Array.Copy(BitConverter.GetBytes(1296520261u), 0, packet, 0, 4);
    packet[4] = MsgState; packet[5] = epoch;
    // State packets always carry FlagAuthoritative, and FlagPresent is added only when present is
    // true.
    var flags = FlagAuthoritative;
    if (present) flags |= FlagPresent;
    packet[6] = flags; packet[7] = 0xFF;
    Array.Copy(BitConverter.GetBytes(revision), 0, packet, 8, 4);
    ushort promised = floor > 0 ? (floor >= 65535 ? (ushort)65535
                                                  : (ushort)floor) : (ushort)0;
    Array.Copy(BitConverter.GetBytes(promised), 0, packet, 12, 2);
    packet[14] = packet[15] = 0;
    // Negative means are written as 0 because IsStateShape rejects negative values.
    Array.Copy(BitConverter.GetBytes(curseMean < 0f ? 0f : curseMean),
               0, packet, PulseSize, 4);
    Array.Copy(BitConverter.GetBytes(decisions), 0, packet,
               PulseSize + 4, 4);
    return packet;
  }
  public static bool IsPulseShape(byte[] data, byte protocolRevision)
  {
    return IsPulseShapeSlice(new PacketSlice(data), protocolRevision);
  }
  internal static bool IsPulseShapeSlice(PacketSlice data, byte protocolRevision)
  {
    // The epoch, curse byte and sequence are not checked for pulses.
    if (data.Length != PulseSize) return false;
    if (data.ReadUInt32(0) != 1296520261u) return false;
    if (data[4] != MsgPulse || data[7] != protocolRevision) return false;
    if (data[14] != 0 || data[15] != 0) return false;
    return true;
  }
  public static bool IsStateShape(byte[] data, byte protocolRevision)
  {
    return IsStateShapeSlice(new PacketSlice(data), protocolRevision);
  }
  internal static bool IsStateShapeSlice(PacketSlice data, byte protocolRevision)
  {
    if (data.Length != StateSize) return false;
    if (data.ReadUInt32(0) != 1296520261u) return false;
    if (data[4] != MsgState || data[7] != protocolRevision) return false;
    // State packets must have a nonzero epoch, and only the two defined flag bits may be set.
    if (data[5] == 0) return false;
    if ((data[6] & ~FlagMask) != 0) return false;
    if (data[14] != 0 || data[15] != 0) return false;
    var mean = data.ReadSingle(PulseSize);
    if (float.IsNaN(mean) || float.IsInfinity(mean) || mean < 0) return false;
    return true;
  }
}
}
