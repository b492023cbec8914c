/*
 * Splits one validated coin payload into 1024-byte chunks, each behind a 64-byte header, and
 * reassembles them on the receiving side. Snapshot copies the payload, hashes it with SHA-256 and
 * builds any chunk packet on request. Receiver.Accept takes packets one at a time and keeps one
 * transfer per wire, epoch and floor context. It returns Complete with the payload only after
 * every chunk has arrived, the bytes pass ValidPayload and their hash matches the header digest.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;

namespace EtgMultiplayer
{
    // Reliable-transfer wrapper for one coin payload, split into fixed-size
    // chunks and reassembled by the receiver.
    internal static class CoinBaselineWire
    {
        internal const int Header = 64;
        internal const int Chunk = 1024;
        /// <summary>
        /// The largest payload ValidPayload accepts. 4096 entries end at 44 + 4096 * 9 = 36908, and
        /// 2 + 1024 * 36 + 8 more bytes bring it to 73782.
        /// </summary>
        internal const int MaxBytes = 73782;
        internal const byte Message = 75;

        internal static bool ValidPayload(byte[] data)
        {
            // Payload layout: marker, message byte, 0xff, a u16 entry count at 42, that many
            // 9-byte entries from 44, a u16 radial count, 36-byte radial entries, then a non-zero
            // 8-byte trailer. With both counts zero it is 44 + 2 + 8 = 54 bytes.
            if (data == null || data.Length < 54 || data.Length > MaxBytes || BitConverter.ToUInt32(data, 0) != 0x4D475445u || data[4] != Message || data[5] != 0xff) return false;
            int count = BitConverter.ToUInt16(data, 42);
            int countOffset = 44 + count * 9;
            if (count > 4096 || countOffset + 2 > data.Length) return false;
            int radial = BitConverter.ToUInt16(data, countOffset);
            // The length must match exactly; with count 2 and radial 1 the radial count sits at 62
            // and the payload must be 62 + 2 + 36 + 8 = 108 bytes.
            return radial <= Chunk && countOffset + 2 + radial * 36 + 8 == data.Length && BitConverter.ToUInt64(data, data.Length - 8) != 0;
        }

        internal static bool Validate(byte[] packet)
        {
            return ValidateSlice(new PacketSlice(packet));
        }

        internal static bool ValidateSlice(PacketSlice packet)
        {
            // Header: marker, message, 0xff, two zero bytes, a non-zero sequence at 8, total
            // length at 16, chunk offset at 20, generation at 24, frontier at 28 and a 32-byte
            // digest at 32.
            if (packet.Length < Header || packet.Length > 1164 || packet.ReadUInt32(0) != 0x4D475445u || packet[4] != Message || packet[5] != 0xff || packet[6] != 0 || packet[7] != 0 || packet.ReadUInt64(8) == 0) return false;
            int total = packet.ReadInt32(16), offset = packet.ReadInt32(20), generation = packet.ReadInt32(24);
            // The body must be exactly the slice this offset covers; for a total of 2500 the chunk
            // at offset 2048 carries 452 bytes, so its packet is 516 bytes long.
            return total >= 54 && total <= MaxBytes && offset >= 0 && offset < total && offset % Chunk == 0 && generation >= 1 && generation <= 65535 && packet.Length == Header + Math.Min(Chunk, total - offset);
        }

        internal enum Result { Ignored, Pending, Complete, Rejected }

        internal sealed class Snapshot
        {
            internal readonly byte[] bytes;
            internal readonly byte[] digest;
            internal readonly ulong sequence;
            internal readonly int floor;
            internal readonly uint frontier;

            /// <summary>
            /// Chunk count rounded up; a 2500-byte payload needs 3 packets.
            /// </summary>
            internal int Count { get { return (bytes.Length + Chunk - 1) / Chunk; } }

            internal Snapshot(byte[] payload, ulong id, int generation, uint revision)
            {
                if (!ValidPayload(payload) || id == 0 || generation < 1 || generation > 65535) throw new ArgumentException("Invalid coin snapshot");
                bytes = (byte[])payload.Clone(); sequence = id; floor = generation; frontier = revision;
                using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(bytes);
            }

            internal byte[] Packet(int index)
            {
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
                int offset = index * Chunk, length = Math.Min(Chunk, bytes.Length - offset);
                byte[] packet = new byte[Header + length];
                // Bytes 6 and 7 stay zero from the allocation, as ValidateSlice requires.
                Buffer.BlockCopy(BitConverter.GetBytes(0x4D475445u), 0, packet, 0, 4);
                packet[4] = Message; packet[5] = 0xff;
                Buffer.BlockCopy(BitConverter.GetBytes(sequence), 0, packet, 8, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, packet, 16, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(offset), 0, packet, 20, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(floor), 0, packet, 24, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(frontier), 0, packet, 28, 4);
                Buffer.BlockCopy(digest, 0, packet, 32, 32);
                Buffer.BlockCopy(bytes, offset, packet, Header, length);
                return packet;
            }
        }

        internal sealed class Receiver
        {
            /// <summary>
            /// One transfer's state; bytes and chunks are null once a sequence has completed or
            /// been rejected.
            /// </summary>
            private Guid wire; private uint epoch; private int floor;
            private ulong newest; private byte[] bytes, digest;
            private bool[] chunks; private int received;
            private bool finished;
            internal uint Frontier { get; private set; }

            internal Result Accept(byte[] packet, Guid currentWire, uint currentEpoch, int currentFloor, out byte[] payload)
            {
                payload = null;
                if (!Validate(packet) || currentWire == Guid.Empty || currentEpoch == 0) return Result.Rejected;
                bool resetRequired = wire != currentWire || epoch != currentEpoch || floor != currentFloor;
                int packetFloor = BitConverter.ToInt32(packet, 24);
                // The floor test runs before the reset, so a stale packet can never wipe the
                // transfer in progress.
                if (packetFloor != currentFloor)
                {
                    // Packets from an older floor are ignored while the current
                    // state is kept; anything else is rejected.
                    return !resetRequired && packetFloor < currentFloor ? Result.Ignored : Result.Rejected;
                }
                // After a reset, newest is 0 and Validate has already refused sequence 0, so the
                // newer-sequence branch below always runs and allocates fresh buffers and
                // counters.
                if (resetRequired) { wire = currentWire; epoch = currentEpoch; floor = currentFloor; newest = 0; bytes = null; chunks = null; finished = false; }
                ulong sequence = BitConverter.ToUInt64(packet, 8);
                // A finished sequence, completed or rejected, ignores its remaining packets until
                // a newer one starts.
                if (sequence < newest || (sequence == newest && finished)) return Result.Ignored;
                int total = BitConverter.ToInt32(packet, 16), offset = BitConverter.ToInt32(packet, 20);
                uint frontier = BitConverter.ToUInt32(packet, 28);
                if (sequence > newest)
                {
                    newest = sequence; Frontier = frontier; received = 0; finished = false;
                    // The first packet seen of a newer sequence fixes the length, frontier and
                    // digest that every other chunk of it must repeat.
                    bytes = new byte[total]; chunks = new bool[(total + Chunk - 1) / Chunk];
                    digest = new byte[32]; Buffer.BlockCopy(packet, 32, digest, 0, 32);
                }
                bool mismatch = total != bytes.Length || frontier != Frontier;
                for (int i = 0; i < 32; i++) mismatch |= digest[i] != packet[32 + i];
                int index = offset / Chunk, length = packet.Length - Header;
                // A repeated chunk is accepted only if its bytes equal the copy already stored.
                if (!mismatch && chunks[index]) for (int i = 0; i < length; i++) mismatch |= bytes[offset + i] != packet[Header + i];
                // Any disagreement abandons the whole sequence; marking it finished turns its
                // later packets into Ignored.
                if (mismatch) { finished = true; bytes = null; chunks = null; return Result.Rejected; }
                if (!chunks[index]) { Buffer.BlockCopy(packet, Header, bytes, offset, length); chunks[index] = true; received++; }
                if (received != chunks.Length) return Result.Pending;
                finished = true;
                bool ok = ValidPayload(bytes);
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(bytes);
                    for (int i = 0; i < 32; i++) ok &= hash[i] == digest[i];
                }
                // The receiver drops its reference next, so the caller alone holds the returned
                // payload.
                if (ok) payload = bytes;
                bytes = null; chunks = null;
                return ok ? Result.Complete : Result.Rejected;
            }
        }
    }
}
