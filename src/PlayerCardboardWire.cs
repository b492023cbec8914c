/*
 * Encodes a frame of up to 16 box states as a 16-byte header followed by 70-byte records. The
 * header holds a fixed constant, message byte, slot, box count, revision, sequence and source
 * tick. Encode writes through ProjectileWire helpers, and ValidRange and ReadValidated read
 * through BitConverter at the same offsets. ValidRange is the only gate on incoming data;
 * ReadValidated trusts it and reads from index 0.
 */
using System;

namespace EtgMultiplayer
{
    // Owner-side Card Castle snapshot. An empty frame is a lifecycle close.
    internal static class PlayerCardboardWire
    {
        internal const byte Message = (byte)'f';
        internal const int ItemId = 216;
        internal const int HeaderSize = 16;
        internal const int RecordSize = 70;
        internal const int MaxRecords = 16;
        /// <summary>
        /// Value carried in State.Clip; the codec passes it through unchanged.
        /// </summary>
        internal const ushort NoClip = ushort.MaxValue;
        /// <summary>
        /// Five flag bits whose union is 31; ValidRange rejects any flags byte with a bit outside
        /// that mask.
        /// </summary>
        internal const byte Visible = 1, FlipX = 2, FlipY = 4, Perpendicular = 8, Attached = 16;
        /// <summary>
        /// Record layout: Instance 0, Flags 4, Clip 5, AnimationFrame 7, Sprite 9, Layer 11, Color
        /// 12, SortingLayer 16, SortingOrder 20, eleven floats from 24 to 64, and Material at 68.
        /// </summary>
        internal struct State
        {
            internal uint Instance, Color;
            internal byte Flags, Layer;
            internal ushort Clip, AnimationFrame, Sprite, Material;
            internal int SortingLayer, SortingOrder;
            internal float X, Y, Z, Rotation;
            internal float ScaleX, ScaleY, ScaleZ, Height;
            internal float SpriteScaleX, SpriteScaleY, SpriteScaleZ;
        }
        internal struct Frame
        {
            internal byte Slot;
            internal uint Sequence, SourceTick;
            internal State[] Boxes;
        }
        /// <summary>
        /// Encode checks nothing; slot, sequence, instance and count limits are enforced only by
        /// ValidRange on receipt. Example: 17 boxes encode to 16 + 17·70 = 1206 bytes and then fail
        /// the 16-record limit. A null Boxes array throws.
        /// </summary>
        internal static byte[] Encode(Frame frame, byte revision)
        {
            byte[] packet = new byte[HeaderSize + frame.Boxes.Length * RecordSize];
            ProjectileWire.WriteUInt32(packet, 0, 1296520261u);
            packet[4] = Message;
            packet[5] = frame.Slot;
            // Zero boxes produce a 16-byte packet that is only a header.
            packet[6] = (byte)frame.Boxes.Length;
            packet[7] = revision;
            ProjectileWire.WriteUInt32(packet, 8, frame.Sequence);
            ProjectileWire.WriteUInt32(packet, 12, frame.SourceTick);
            for (int i = 0; i < frame.Boxes.Length; i++)
            {
                State value = frame.Boxes[i];
                int o = HeaderSize + i * RecordSize;
                ProjectileWire.WriteUInt32(packet, o, value.Instance);
                packet[o + 4] = value.Flags;
                ProjectileWire.WriteUInt16(packet, o + 5, value.Clip);
                ProjectileWire.WriteUInt16(packet, o + 7, value.AnimationFrame);
                ProjectileWire.WriteUInt16(packet, o + 9, value.Sprite);
                packet[o + 11] = value.Layer;
                ProjectileWire.WriteUInt32(packet, o + 12, value.Color);
                // The signed sorting values are written as raw 32-bit patterns and read back with
                // ToInt32, so negative orders survive.
                ProjectileWire.WriteUInt32(packet, o + 16, (uint)value.SortingLayer);
                ProjectileWire.WriteUInt32(packet, o + 20, (uint)value.SortingOrder);
                ProjectileWire.WriteSingle(packet, o + 24, value.X);
                ProjectileWire.WriteSingle(packet, o + 28, value.Y);
                ProjectileWire.WriteSingle(packet, o + 32, value.Z);
                ProjectileWire.WriteSingle(packet, o + 36, value.Rotation);
                ProjectileWire.WriteSingle(packet, o + 40, value.ScaleX);
                ProjectileWire.WriteSingle(packet, o + 44, value.ScaleY);
                ProjectileWire.WriteSingle(packet, o + 48, value.ScaleZ);
                ProjectileWire.WriteSingle(packet, o + 52, value.Height);
                ProjectileWire.WriteSingle(packet, o + 56, value.SpriteScaleX);
                ProjectileWire.WriteSingle(packet, o + 60, value.SpriteScaleY);
                ProjectileWire.WriteSingle(packet, o + 64, value.SpriteScaleZ);
                // Material occupies the last two bytes (68–69) of each 70-byte record.
                ProjectileWire.WriteUInt16(packet, o + 68, value.Material);
            }
            return packet;
        }
        internal static bool Valid(byte[] data, byte revision)
        { return ValidRange(data, 0, data == null ? 0 : data.Length, revision); }

        internal static bool ValidRange(
            byte[] data, int start, int packetLength, byte revision)
        {
            // Header rules: slot 0–3, matching revision, nonzero sequence, at most 16 records, and
            // an exact length. Example: count 3 needs 16 + 3·70 = 226 bytes.
            if (data == null || packetLength < HeaderSize ||
                BitConverter.ToUInt32(data, start) != 1296520261u ||
                data[start + 4] != Message || data[start + 5] > 3 ||
                data[start + 7] != revision || BitConverter.ToUInt32(data, start + 8) == 0 ||
                data[start + 6] > MaxRecords ||
                packetLength != HeaderSize + data[start + 6] * RecordSize)
                return false;
            // Each record needs a nonzero instance, flags within the five defined bits and a layer
            // of 0–31.
            for (int i = 0; i < data[start + 6]; i++)
            {
                int off = HeaderSize + i * RecordSize;
                uint instance = BitConverter.ToUInt32(data, start + off);
                if (instance == 0 || (data[start + off + 4] & ~31) != 0 ||
                    data[start + off + 11] > 31) return false;
                // Rejects an instance ID that repeats an earlier record's ID. This is a quadratic
                // scan, at most 120 comparisons for 16 records.
                for (int j = 0; j < i; j++)
                    if (BitConverter.ToUInt32(data, start + HeaderSize + j * RecordSize) == instance)
                        return false;
                // Checks the eleven floats at offsets 24 through 64; Material at 68 is an integer
                // and is not included.
                for (int o = 24; o < RecordSize - 2; o += 4)
                {
                    float v = BitConverter.ToSingle(data, start + off + o);
                    if (float.IsNaN(v) || float.IsInfinity(v)) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Reads from index 0 and ignores any start offset, so the packet must begin at the start
        /// of the array and must already have passed Valid.
        /// </summary>
        internal static Frame ReadValidated(byte[] data)
        {
            Frame frame = new Frame { Slot = data[5], Sequence = BitConverter.ToUInt32(data, 8),
                SourceTick = BitConverter.ToUInt32(data, 12), Boxes = new State[data[6]] };
            for (int i = 0; i < frame.Boxes.Length; i++)
            {
                int o = HeaderSize + i * RecordSize;
                frame.Boxes[i] = new State {
                    Instance = BitConverter.ToUInt32(data, o), Flags = data[o + 4],
                    Clip = BitConverter.ToUInt16(data, o + 5), AnimationFrame = BitConverter.ToUInt16(data, o + 7),
                    Sprite = BitConverter.ToUInt16(data, o + 9), Layer = data[o + 11],
                    Color = BitConverter.ToUInt32(data, o + 12),
                    SortingLayer = BitConverter.ToInt32(data, o + 16), SortingOrder = BitConverter.ToInt32(data, o + 20),
                    X = BitConverter.ToSingle(data, o + 24), Y = BitConverter.ToSingle(data, o + 28),
                    Z = BitConverter.ToSingle(data, o + 32), Rotation = BitConverter.ToSingle(data, o + 36),
                    ScaleX = BitConverter.ToSingle(data, o + 40), ScaleY = BitConverter.ToSingle(data, o + 44),
                    ScaleZ = BitConverter.ToSingle(data, o + 48), Height = BitConverter.ToSingle(data, o + 52),
                    SpriteScaleX = BitConverter.ToSingle(data, o + 56), SpriteScaleY = BitConverter.ToSingle(data, o + 60),
                    SpriteScaleZ = BitConverter.ToSingle(data, o + 64), Material = BitConverter.ToUInt16(data, o + 68)
                };
            }
            return frame;
        }
    }
}
