/*
 * Packs and checks the binary messages for host-owned challenge-room state: a variable-length
 * snapshot of up to four group records, and fixed 32-byte event messages. WriteSnapshot sizes the
 * buffer first, then writes a 12-byte header and, for each group, an 18-byte fixed part followed
 * by its modifiers and zone positions. ReadSnapshot walks the same layout back into GroupRecord
 * objects. Incoming bytes must pass IsValid or IsValidSlice first, because ReadSnapshot does no
 * bounds or range checking of its own.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Binary host-owned state for challenge rooms. Each group record carries its own room and
    /// generation, so several rooms can be described in one snapshot.
    /// </summary>
    internal static class ChallengeRoomWire
    {
        /// <summary>
        /// Message is the type byte at offset 4. The other constants go at offset 5, where 0 marks
        /// a snapshot and 1 to 4 are the event kinds the validator accepts.
        /// </summary>
        internal const byte Message = 236, Snapshot = 0, OwnerProfile = 1, Overheat = 2, BlobImpact = 3, StoneWave = 4;
        internal sealed class GroupRecord
        {
            internal int Room; internal uint Generation; internal byte Mode; internal ushort[] Modifiers;
            /// <summary>
            /// ZoneOccupied travels as a 16-bit mask with bit i for zone i, and it is read back
            /// with the same length as ZonePositions.
            /// </summary>
            internal float ZoneProgress; internal Vector2Record[] ZonePositions; internal bool[] ZoneOccupied;
        }
        internal struct Vector2Record { internal float X, Y; internal Vector2Record(float x,float y){X=x;Y=y;} }

        internal static byte[] WriteSnapshot(uint sequence, byte mode, IList<GroupRecord> groups)
        {
            // Each group adds 18 fixed bytes, 2 per modifier and 8 per zone position. For example,
            // 2 modifiers and 3 zones give 18+4+24=46 bytes, so a snapshot with one such group is
            // 58 bytes.
            int length = 12;
            foreach (var g in groups) length += 18 + g.Modifiers.Length * 2 + g.ZonePositions.Length * 8;
            var b = new byte[length];
            Array.Copy(BitConverter.GetBytes(1296520261u),b,4); b[4] = Message; b[5] = Snapshot;
            b[6] = (byte)groups.Count; b[7] = mode; Array.Copy(BitConverter.GetBytes(sequence),0,b,8,4);
            int o = 12;
            foreach (var g in groups)
            {
                Array.Copy(BitConverter.GetBytes(g.Room),0,b,o,4); Array.Copy(BitConverter.GetBytes(g.Generation),0,b,o+4,4);
                b[o+8]=g.Mode; b[o+9]=(byte)g.Modifiers.Length; b[o+10]=(byte)g.ZonePositions.Length;
                Array.Copy(BitConverter.GetBytes(g.ZoneProgress),0,b,o+12,4);
                ushort occupied=0;
                // If zones 0 and 2 are occupied, this builds the mask 0b101 = 5. Byte o+11 keeps
                // the zero of the new array, which the validator requires.
                for(int i=0;i<g.ZoneOccupied.Length;i++) if(g.ZoneOccupied[i]) occupied|=(ushort)(1<<i);
                Array.Copy(BitConverter.GetBytes(occupied),0,b,o+16,2);
                o+=18;
                foreach(var modifier in g.Modifiers){Array.Copy(BitConverter.GetBytes(modifier),0,b,o,2);o+=2;}
                foreach(var p in g.ZonePositions)
                {Array.Copy(BitConverter.GetBytes(p.X),0,b,o,4);Array.Copy(BitConverter.GetBytes(p.Y),0,b,o+4,4);o+=8;}
            }
            return b;
        }
        internal static List<GroupRecord> ReadSnapshot(byte[] packet)
        {
            // Counts are taken straight from bytes 6, o+9 and o+10. A packet that is too short
            // makes BitConverter throw.
            var groups = new List<GroupRecord>(packet[6]); int o=12;
            for(int i=0;i<packet[6];i++)
            {
                var g=new GroupRecord{Room=BitConverter.ToInt32(packet,o),Generation=BitConverter.ToUInt32(packet,o+4),
                    Mode=packet[o+8],Modifiers=new ushort[packet[o+9]],ZonePositions=new Vector2Record[packet[o+10]],
                    ZoneOccupied=new bool[packet[o+10]],ZoneProgress=BitConverter.ToSingle(packet,o+12)};
                ushort occupied=BitConverter.ToUInt16(packet,o+16);
                for(int z=0;z<g.ZoneOccupied.Length;z++) g.ZoneOccupied[z]=((occupied&(1<<z))!=0);
                o+=18; for(int j=0;j<g.Modifiers.Length;j++){g.Modifiers[j]=BitConverter.ToUInt16(packet,o);o+=2;}
                for(int j=0;j<g.ZonePositions.Length;j++){g.ZonePositions[j]=new Vector2Record(BitConverter.ToSingle(packet,o),BitConverter.ToSingle(packet,o+4));o+=8;}
                groups.Add(g);
            }
            return groups;
        }
        /// <summary>
        /// The layout is fixed at 32 bytes: kind at 5, modifier at 6, room at 8, generation at 12,
        /// sequence at 16, x and y floats at 20 and 24, and gunslingTarget at 28.
        /// </summary>
        internal static byte[] WriteEvent(byte kind, int room, uint generation, uint sequence, ushort modifier, float x, float y, int gunslingTarget=0)
        {
            var b=new byte[32]; Array.Copy(BitConverter.GetBytes(1296520261u),b,4); b[4]=Message; b[5]=kind;
            Array.Copy(BitConverter.GetBytes(modifier),0,b,6,2); Array.Copy(BitConverter.GetBytes(room),0,b,8,4);
            Array.Copy(BitConverter.GetBytes(generation),0,b,12,4); Array.Copy(BitConverter.GetBytes(sequence),0,b,16,4);
            Array.Copy(BitConverter.GetBytes(x),0,b,20,4); Array.Copy(BitConverter.GetBytes(y),0,b,24,4);
            Array.Copy(BitConverter.GetBytes(gunslingTarget),0,b,28,4); return b;
        }
        internal static bool IsValid(byte[] packet)
        {
            return IsValidSlice(new PacketSlice(packet));
        }
        internal static bool IsValidSlice(PacketSlice packet)
        {
            if (packet.Length < 12 || packet.Length > 1164 || packet.ReadUInt32(0)!=1296520261u || packet[4]!=Message) return false;
            // A non-snapshot packet must be exactly 32 bytes, with kind 1..4 and finite x and y.
            // Only OwnerProfile may carry a nonzero value at offset 28.
            if (packet[5]!=Snapshot)
                return packet.Length==32 && packet[5]<=StoneWave && packet[5]>=OwnerProfile && IsFinite(packet.ReadSingle(20)) && IsFinite(packet.ReadSingle(24)) &&
                    (packet[5]==OwnerProfile||packet.ReadUInt32(28)==0);
            // At most four groups and mode 0..3 are allowed. A nonempty snapshot needs a nonzero
            // mode, and an empty one must be just the 12-byte header.
            if(packet[6]>4 || packet[7]>3 || (packet[6]>0 && packet[7]==0)) return false;
            int o=12;
            for(int i=0;i<packet[6];i++)
            {
                // Each group's fixed part must fit, with nonzero generation, a mode equal to the
                // header mode, at most 26 modifiers and 11 zones, a zero padding byte, finite
                // progress, and no occupied bit at or above the zone count; for example, 3 zones
                // allow masks 0..7.
                if(o+18>packet.Length || packet.ReadUInt32(o+4)==0 || packet[o+8]!=packet[7] || packet[o+9]>26 ||
                    packet[o+10]>11 || packet[o+11]!=0 || !IsFinite(packet.ReadSingle(o+12)) ||
                    packet.ReadUInt16(o+16)>=(1<<packet[o+10])) return false;
                int room=packet.ReadInt32(o);
                // Steps through the earlier groups using their own counts, so that no room id
                // appears twice in one snapshot.
                for(int previous=12;previous<o;previous+=18+packet[previous+9]*2+packet[previous+10]*8)
                    if(packet.ReadInt32(previous)==room) return false;
                int modifierEnd=o+18+packet[o+9]*2, end=modifierEnd+packet[o+10]*8;
                if(end>packet.Length) return false;
                for(int p=modifierEnd;p<end;p+=4) if(!IsFinite(packet.ReadSingle(p))) return false;
                o=end;
            }
            // The last group must end exactly at the packet length, so trailing bytes cause a
            // rejection.
            return o==packet.Length;
        }
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
