using System;

namespace EtgMultiplayer
{
    // A bounded view over one packet's payload. Indices are relative to the
    // slice; a read that does not fit inside it throws instead of reaching
    // neighbouring bytes of the underlying buffer.
    internal struct PacketSlice
    {
        private readonly byte[] data;
        private readonly int offset;
        internal readonly int Length;

        /// <summary>
        /// A null array gives an empty slice on which every read throws.
        /// </summary>
        internal PacketSlice(byte[] data)
            : this(data, 0, data == null ? 0 : data.Length) { }

        /// <summary>
        /// offset + length must lie within data; reads are checked only against length.
        /// </summary>
        internal PacketSlice(byte[] data, int offset, int length)
        {
            this.data = data;
            this.offset = offset;
            Length = length;
        }

        internal byte this[int index] => data[AbsoluteIndex(index, 1)];

        internal ushort ReadUInt16(int index)
        {
            return BitConverter.ToUInt16(data, AbsoluteIndex(index, 2));
        }

        internal int ReadInt32(int index)
        {
            return BitConverter.ToInt32(data, AbsoluteIndex(index, 4));
        }

        internal uint ReadUInt32(int index)
        {
            return BitConverter.ToUInt32(data, AbsoluteIndex(index, 4));
        }

        internal ulong ReadUInt64(int index)
        {
            return BitConverter.ToUInt64(data, AbsoluteIndex(index, 8));
        }

        internal float ReadSingle(int index)
        {
            return BitConverter.ToSingle(data, AbsoluteIndex(index, 4));
        }

        private int AbsoluteIndex(int index, int width)
        {
            // Comparing with Length - width avoids the overflow index + width could hit. With
            // Length 6 and width 4, only indices 0 to 2 are accepted.
            if (index < 0 || index > Length - width)
            {
                throw new IndexOutOfRangeException();
            }
            return offset + index;
        }
    }
}
