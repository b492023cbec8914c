/*
 * Defines the state-frame layout that packs several small state packets into one datagram. The
 * frame starts with an 8-byte header: magic, message 44, format version, sub-packet count and a
 * zero byte. Each sub-packet follows as a 2-byte little-endian length and its bytes. The sender
 * filters packets with IsEligible and writes the header with WriteHeader. The receiver calls
 * IsValidPacket or TryUnpackSlices, which share one scan that rejects the whole frame on any bad
 * length, opcode or trailing byte.
 */
namespace EtgMultiplayer {
// -----------------------------------------------------------------
// Pure C# state frame coalescing wire format (no Unity references).
// MSG_STATE_FRAME batches bounded sub-packets inside one state-channel datagram.
// -----------------------------------------------------------------
internal static class StateFrameCoalesceWire {
    public const byte Message = 44;
    public const byte FormatVersion = 1;
    public const int HeaderSize = 8;
    public const int LengthPrefixSize = 2;
    public const int MinSubPacketBytes = 8;
    public const int MaxInnerPayload = 1164;
    /// <summary>
    /// 1164 - 8 - 2 = 1154 bytes, the most one sub-packet can take after the frame header and its
    /// own length prefix.
    /// </summary>
    public const int MaxSubPacketBytes = MaxInnerPayload - HeaderSize - LengthPrefixSize;
    /// <summary>
    /// Packets of this size or larger are not coalesced.
    /// </summary>
    public const int CoalesceThresholdBytes = 576;
    public const int MaxSubPackets = 64;
    /// <summary>The sender's name for MaxSubPackets.</summary>
    public const int MaxCount = MaxSubPackets;

    private const byte MsgPlayerStateOpcode = 1;
    private const byte MsgProjectileSnapshotOpcode = 48;
    private const byte MsgPlayerShotsOpcode = 119;

    internal static bool IsEligible(byte[] inner, int offset, int length) {
        // Eligible packets are 8..575 bytes, carry the magic, have an allowed opcode and are not
        // projectile snapshots or player shots; the range test subtracts so offset + length cannot
        // overflow.
        if (inner == null || offset < 0 || length < MinSubPacketBytes || length >= CoalesceThresholdBytes) return false;
        if (offset > inner.Length - length) return false;
        if (!HasMagic(inner, offset)) return false;
        var opcode = inner[offset + 4];
        if (!IsAllowedSubOpcode(opcode)) return false;
        return opcode != MsgProjectileSnapshotOpcode && opcode != MsgPlayerShotsOpcode;
    }

    internal static bool IsAllowedSubOpcode(byte opcode) {
        // Excludes opcode 15, which the coalescer's outer envelope uses, the frame message itself
        // so frames never nest, and player state; every other opcode must be State channel,
        // unreliable no-delay and scope 2.
        if (opcode == 15
            || opcode == Message
            || opcode == MsgPlayerStateOpcode) return false;
        TransportOpcodePolicy policy;
        return EtgMultiplayerTransportPolicy.TryGet(opcode, out policy)
            && policy.Channel == ChannelId.State
            && policy.Delivery == DeliveryKind.UnreliableNoDelay
            && WireProtocol.ScopeOf(opcode) == 2;
    }

    internal static bool IsValidPacket(byte[] data, int offset, int length) {
        int count;
        return ValidateAndScan(data, offset, length, null, out count);
    }

    internal static bool TryUnpackSlices(byte[] data, int offset, int length,
                                         CoalescedSubPacket[] output, out int count) {
        count = 0;
        if (output == null || output.Length == 0) return false;
        return ValidateAndScan(data, offset, length, output, out count);
    }

    private static bool ValidateAndScan(byte[] data, int offset, int length,
                                         CoalescedSubPacket[] output, out int count) {
        count = 0;
        if (data == null || offset < 0 || length < HeaderSize || length > MaxInnerPayload) return false;
        if (offset > data.Length - length) return false;
        if (!HasMagic(data, offset)) return false;
        if (data[offset + 4] != Message) return false;
        if (data[offset + 5] != FormatVersion) return false;
        var subCount = (int)data[offset + 6];
        // A frame holds 2 to 64 sub-packets, must fit the output array when one is given, and its
        // byte 7 must be zero.
        if (subCount < 2 || subCount > MaxSubPackets) return false;
        if (output != null && subCount > output.Length) return false;
        if (data[offset + 7] != 0) return false;

        var end = offset + length;
        var pos = offset + HeaderSize;
        // Each sub-packet needs room for its prefix and body before end, must be 8..1154 bytes and
        // pass the opcode checks; projectile or shot packets with the high bit of their byte 6 set
        // are refused. Output offsets point at the body inside data.
        for (var i = 0; i < subCount; i++) {
            if (pos > end - LengthPrefixSize) return false;
            var subLen = (int)data[pos] | ((int)data[pos + 1] << 8);
            pos += LengthPrefixSize;
            if (subLen < MinSubPacketBytes || subLen > MaxSubPacketBytes || pos > end - subLen) return false;
            if (!HasMagic(data, pos)) return false;
            var opcode = data[pos + 4];
            if (!IsAllowedSubOpcode(opcode)) return false;
            if ((opcode == MsgProjectileSnapshotOpcode || opcode == MsgPlayerShotsOpcode)
                && (data[pos + 6] & 0x80) != 0) return false;
            if (output != null) {
                output[i].Offset = pos;
                output[i].Length = subLen;
                output[i].Opcode = opcode;
            }
            pos += subLen;
        }
        // Bytes left after the last sub-packet invalidate the frame.
        if (pos != end) return false;
        count = subCount;
        return true;
    }

    /// <summary>
    /// Reads four bytes with no bounds check; every caller has already confirmed at least 8 bytes
    /// remain.
    /// </summary>
    internal static bool HasMagic(byte[] data, int offset) {
        return data[offset] == (byte)'E' && data[offset + 1] == (byte)'T'
            && data[offset + 2] == (byte)'G' && data[offset + 3] == (byte)'M';
    }

    /// <summary>
    /// subCount is cast to a byte, so it must already be within 2..64 for a reader to accept the
    /// frame.
    /// </summary>
    internal static void WriteHeader(byte[] buffer, int offset, int subCount) {
        buffer[offset] = (byte)'E';
        buffer[offset + 1] = (byte)'T';
        buffer[offset + 2] = (byte)'G';
        buffer[offset + 3] = (byte)'M';
        buffer[offset + 4] = Message;
        buffer[offset + 5] = FormatVersion;
        buffer[offset + 6] = (byte)subCount;
        buffer[offset + 7] = 0;
    }

    internal struct CoalescedSubPacket {
        public int Offset;
        public int Length;
        public byte Opcode;
    }
}
}
