/*
 * Sets the limits and the 16-byte seal packet for member batches sent as one group, and tracks the
 * batch being built. BirthBatchPlan collects unique frame-certain ids and gives each new batch a
 * key newer than the last one. It also reports how many chunks of 22 records the batch spans. Its
 * WriteSealPacket emits the seal through BirthGroupPolicy using that key. BirthCommitSample picks
 * a sampling mode from whether the clock is seeded and how display time compares with the newest
 * sample.
 */
using System.Collections.Generic;

namespace EtgMultiplayer
{
    internal static class BirthGroupPolicy
    {
        internal const byte MessageTypeProjectile = 48;
        internal const uint SealMagic = 0x4D475445u;
        internal const int SealPacketSize = 16;
        internal const int RecordsPerPacket = 22;
        /// <summary>
        /// 22 records of 52 bytes fill 1144 bytes per chunk.
        /// </summary>
        internal const int ProjectileRecordSize = 52;
        internal const int MaxGroupMembers = 512;
        internal const int MaxGroups = 16;
        internal const int CommitWindowPerFrame = 128;
        internal const float SealDeadline = 0.25f;
        internal const string OffEnvironmentVariable = "ETGM_BIRTH_GROUP_OFF";

        internal static bool IsOff(string rawValue)
        {
            // Only the exact string "1" turns the feature off; "true", " 1" or null leave it on.
            return rawValue == "1";
        }

        internal static bool IsNewer(uint incoming, uint previous)
        {
            // Serial comparison modulo 2^32: incoming 2 after 0xFFFFFFFF gives 3 and is newer;
            // equal values give 0 and are not; a gap of exactly 2^31 gives int.MinValue and is not
            // newer.
            return unchecked((int)(incoming - previous)) > 0;
        }

        internal static void WriteU32(byte[] dst, int offset, uint value)
        {
            // Bytes are written least significant first by hand, so the layout does not depend on
            // the machine's byte order.
            dst[offset] = (byte)value;
            dst[offset + 1] = (byte)(value >> 8);
            dst[offset + 2] = (byte)(value >> 16);
            dst[offset + 3] = (byte)(value >> 24);
        }

        internal static uint ReadU32(byte[] src, int offset)
        {
            return (uint)src[offset]
                 | ((uint)src[offset + 1] << 8)
                 | ((uint)src[offset + 2] << 16)
                 | ((uint)src[offset + 3] << 24);
        }

        /// <summary>
        /// Returns the bytes written, 16, or 0 when the buffer is too small or the member count is
        /// outside 1-512.
        /// </summary>
        internal static int WriteSealPacket(byte[] packet, byte protocolRevision, uint groupKey, int totalMembers)
        {
            if (packet == null || packet.Length < SealPacketSize)
            {
                return 0;
            }
            if (totalMembers < 1 || totalMembers > MaxGroupMembers)
            {
                return 0;
            }
            WriteU32(packet, 0, SealMagic);
            packet[4] = MessageTypeProjectile;
            // Unlike the other headers here, the revision sits at byte 5, and bytes 6-7 are
            // reserved as zero.
            packet[5] = protocolRevision;
            packet[6] = 0;
            packet[7] = 0;
            WriteU32(packet, 8, (uint)totalMembers);
            WriteU32(packet, 12, groupKey);
            return SealPacketSize;
        }

        internal static bool TryDecodeSeal(byte[] packet, byte protocolRevision, out uint groupKey, out int totalMembers)
        {
            groupKey = 0;
            totalMembers = 0;
            // Decoding demands an exact length, while writing only needs a buffer of at least 16
            // bytes.
            if (packet == null || packet.Length != SealPacketSize)
            {
                return false;
            }
            if (ReadU32(packet, 0) != SealMagic)
            {
                return false;
            }
            if (packet[4] != MessageTypeProjectile)
            {
                return false;
            }
            if (packet[5] != protocolRevision)
            {
                return false;
            }
            if (packet[6] != 0 || packet[7] != 0)
            {
                return false;
            }
            uint rawTotal = ReadU32(packet, 8);
            // The range is checked on the unsigned value before the cast, so a huge value cannot
            // become negative.
            if (rawTotal < 1 || rawTotal > MaxGroupMembers)
            {
                return false;
            }
            groupKey = ReadU32(packet, 12);
            totalMembers = (int)rawTotal;
            return true;
        }
    }

    internal sealed class BirthBatchPlan
    {
        private readonly List<uint> memberIds = new List<uint>();
        /// <summary>
        /// count always equals memberIds.Count, because TryAdd and both resets change them
        /// together.
        /// </summary>
        private int count;
        private uint batchKey;
        /// <summary>
        /// Survives ResetBatch so successive batch keys keep increasing; zero means no key has been
        /// issued yet.
        /// </summary>
        private uint lastBatchKey;

        internal int Count { get { return count; } }
        internal uint BatchKey { get { return batchKey; } }
        internal uint LastBatchKey { get { return lastBatchKey; } }
        internal bool IsEmpty { get { return count == 0; } }
        internal bool IsFull { get { return count >= BirthGroupPolicy.MaxGroupMembers; } }

        internal int SkippedNotFrameCertain { get; private set; }
        internal int DuplicateMembers { get; private set; }

        /// <summary>
        /// Full reset, including the key history and the skip and duplicate counters.
        /// </summary>
        internal void Reset()
        {
            count = 0;
            batchKey = 0;
            lastBatchKey = 0;
            memberIds.Clear();
            SkippedNotFrameCertain = 0;
            DuplicateMembers = 0;
        }

        /// <summary>
        /// Starts the next batch but keeps lastBatchKey and the counters.
        /// </summary>
        internal void ResetBatch()
        {
            count = 0;
            batchKey = 0;
            memberIds.Clear();
        }

        internal bool TryAdd(uint id, uint captureMillis, bool frameCertain)
        {
            // Ids without frame certainty are counted and never enter a batch.
            if (!frameCertain)
            {
                SkippedNotFrameCertain += 1;
                return false;
            }
            if (count >= BirthGroupPolicy.MaxGroupMembers)
            {
                return false;
            }
            // Linear scan, up to 512 comparisons per add at the member cap.
            for (int i = 0; i < memberIds.Count; i++)
            {
                if (memberIds[i] == id)
                {
                    DuplicateMembers += 1;
                    return false;
                }
            }
            // Only the first member sets the key; later members join under it.
            if (count == 0)
            {
                uint stamp = captureMillis;
                // Forces a strictly newer key: with last 1000, a capture of 990 gives 1001, while
                // a capture of 1005 is kept as it is.
                if (lastBatchKey != 0 && !BirthGroupPolicy.IsNewer(stamp, lastBatchKey))
                {
                    stamp = lastBatchKey + 1;
                }
                batchKey = stamp;
                lastBatchKey = stamp;
            }
            memberIds.Add(id);
            count += 1;
            return true;
        }

        internal int ChunkCount
        {
            get
            {
                if (count == 0)
                {
                    return 0;
                }
                // Ceiling division: 50 members give (50 + 21) / 22 = 3 chunks.
                return (count + BirthGroupPolicy.RecordsPerPacket - 1) / BirthGroupPolicy.RecordsPerPacket;
            }
        }

        internal int ChunkSize(int index)
        {
            int chunks = ChunkCount;
            if (index < 0 || index >= chunks)
            {
                return 0;
            }
            int start = index * BirthGroupPolicy.RecordsPerPacket;
            // The last chunk takes the remainder, e.g. chunk 2 of 50 members holds 50 - 44 = 6.
            int remaining = count - start;
            if (remaining <= BirthGroupPolicy.RecordsPerPacket)
            {
                return remaining;
            }
            return BirthGroupPolicy.RecordsPerPacket;
        }

        internal int WriteSealPacket(byte[] packet, byte protocolRevision, int totalMembers)
        {
            // A seal may not claim more members than the batch holds; counts below 1 are rejected
            // by BirthGroupPolicy.
            if (count <= 0 || totalMembers > count)
            {
                return 0;
            }
            return BirthGroupPolicy.WriteSealPacket(packet, protocolRevision, batchKey, totalMembers);
        }
    }

    internal static class BirthCommitSample
    {
        internal const byte ModeResampleLatest = 1;
        internal const byte ModeSeedAlign = 2;
        internal const byte ModeAdvance = 3;

        /// <summary>
        /// An unseeded clock overrides any time comparison; otherwise a display time past the
        /// newest sample selects ResampleLatest, and an equal or earlier one selects Advance.
        /// </summary>
        internal static byte Plan(bool clockSeeded, float displayTime, float newestSampleTime)
        {
            if (!clockSeeded)
            {
                return ModeSeedAlign;
            }
            if (displayTime > newestSampleTime)
            {
                return ModeResampleLatest;
            }
            return ModeAdvance;
        }

        internal static bool RequiresResample(byte mode)
        {
            // Both non-advance modes resample; only ModeAdvance does not.
            return mode == ModeResampleLatest || mode == ModeSeedAlign;
        }
    }
}
