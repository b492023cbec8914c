/*
 * An event carries a player slot, an attempt number, an enemy, an origin, a destination and a hit
 * point, and GripMasterBanishWire packs it into a fixed 32-byte packet and unpacks it with range
 * checks. GroundDropPosition picks a point in the dungeon to drop something: the requested cell if
 * it qualifies, otherwise the nearest free floor cell centre in the given room.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class GripMasterBanishEvent
    {
        internal readonly GripMasterBanishKind Kind;
        internal readonly byte Slot;
        internal readonly uint Attempt;
        internal readonly int Enemy;
        internal readonly int Origin;
        internal readonly int Destination;
        internal readonly float HitX;
        internal readonly float HitY;

        internal GripMasterBanishEvent(
            GripMasterBanishKind kind,
            byte slot,
            uint attempt,
            int enemy,
            int origin,
            int destination,
            float hitX,
            float hitY)
        {
            Kind = kind;
            Slot = slot;
            Attempt = attempt;
            Enemy = enemy;
            Origin = origin;
            Destination = destination;
            HitX = hitX;
            HitY = hitY;
        }

        /// <summary>
        /// Copies every field except the kind, so one attempt's data can be sent again under
        /// another kind.
        /// </summary>
        internal GripMasterBanishEvent WithKind(GripMasterBanishKind kind)
        {
            return new GripMasterBanishEvent(kind, Slot, Attempt, Enemy, Origin, Destination, HitX, HitY);
        }
    }

    internal static class GripMasterBanishWire
    {
        internal const byte Message = 224;
        internal const int Size = 32;

        /// <summary>
        /// Layout by offset: marker 0, message byte 4, slot 5, kind 6, revision 7, then attempt,
        /// enemy, origin, destination, hit x and hit y at four bytes each from 8 to 28, which fills
        /// exactly Size bytes. BitConverter uses the machine's byte order, so both ends must share
        /// it.
        /// </summary>
        internal static byte[] Build(byte revision, GripMasterBanishEvent message)
        {
            byte[] packet = new byte[Size];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = Message;
            packet[5] = message.Slot;
            packet[6] = (byte)message.Kind;
            packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(message.Attempt), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(message.Enemy), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(message.Origin), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(message.Destination), 0, packet, 20, 4);
            Array.Copy(BitConverter.GetBytes(message.HitX), 0, packet, 24, 4);
            Array.Copy(BitConverter.GetBytes(message.HitY), 0, packet, 28, 4);
            return packet;
        }

        /// <summary>
        /// Accepts only a packet of exactly Size bytes with the marker, message byte and revision,
        /// slot 1 to 3 and kind 1 to 7. Attempt 0, a negative enemy or a NaN or infinite hit
        /// coordinate also fails. Origin and destination are not checked.
        /// </summary>
        internal static bool TryRead(byte[] packet, byte revision, out GripMasterBanishEvent message)
        {
            message = null;
            if (packet == null || packet.Length != Size
                || BitConverter.ToUInt32(packet, 0) != 1296520261u
                || packet[4] != Message
                || packet[7] != revision
                || packet[5] < 1 || packet[5] > 3
                || packet[6] < 1 || packet[6] > 7)
            {
                return false;
            }
            uint attempt = BitConverter.ToUInt32(packet, 8);
            int enemy = BitConverter.ToInt32(packet, 12);
            float hitX = BitConverter.ToSingle(packet, 24);
            float hitY = BitConverter.ToSingle(packet, 28);
            if (attempt == 0 || enemy < 0
                || float.IsNaN(hitX) || float.IsInfinity(hitX)
                || float.IsNaN(hitY) || float.IsInfinity(hitY))
            {
                return false;
            }
            message = new GripMasterBanishEvent(
                (GripMasterBanishKind)packet[6], packet[5], attempt, enemy,
                BitConverter.ToInt32(packet, 16), BitConverter.ToInt32(packet, 20),
                hitX, hitY);
            return true;
        }
    }

    internal static class GroundDropPosition
    {
        /// <summary>
        /// Returns true with position set to the chosen point, or false with position still equal
        /// to requested; it also fails when no dungeon data exists.
        /// </summary>
        internal static bool TryResolve(
            Dungeonator.RoomHandler room, Vector2 requested, bool recorded, out Vector2 position)
        {
            position = requested;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeonator.Dungeon dungeon = manager != null ? manager.Dungeon : null;
            if (dungeon == null || dungeon.data == null)
                return false;
            Dungeonator.DungeonData data = dungeon.data;
            int exactX = Mathf.FloorToInt(requested.x);
            int exactY = Mathf.FloorToInt(requested.y);
            // A recorded drop keeps its exact cell as long as that cell is floor. A new drop also
            // needs the cell unoccupied, free of traps, not an exit, and belonging to room.
            if (data.CheckInBoundsAndValid(exactX, exactY))
            {
                Dungeonator.CellData exact = data[exactX, exactY];
                if (recorded && exact.type == Dungeonator.CellType.FLOOR)
                    return true;
                if (!recorded && exact.type == Dungeonator.CellType.FLOOR && !exact.isOccupied
                    && !exact.containsTrap && !exact.isExitCell && exact.parentRoom == room)
                    return true;
            }
            if (room == null)
                return false;
            float bestDistance = float.MaxValue;
            bool found = false;
            // Scans every cell in the room's area rectangle and compares squared distances from
            // requested to cell centres, which ranks like true distance. Example: from (3.2, 4.9),
            // cell (3,4) at centre (3.5,4.5) scores 0.09+0.16 = 0.25 and beats cell (3,5) at
            // 0.09+0.36 = 0.45.
            for (int x = room.area.basePosition.x;
                 x < room.area.basePosition.x + room.area.dimensions.x; x++)
            {
                for (int y = room.area.basePosition.y;
                     y < room.area.basePosition.y + room.area.dimensions.y; y++)
                {
                    if (!data.CheckInBoundsAndValid(x, y))
                        continue;
                    Dungeonator.CellData cell = data[x, y];
                    if (cell.type != Dungeonator.CellType.FLOOR || cell.isOccupied
                        || cell.containsTrap || cell.isExitCell || cell.parentRoom != room)
                        continue;
                    Vector2 candidate = new Vector2(x + 0.5f, y + 0.5f);
                    float distance = (candidate - requested).sqrMagnitude;
                    // Equal distances keep the earlier cell, which is the lowest x and then the
                    // lowest y, because x is the outer loop.
                    if (distance >= bestDistance)
                        continue;
                    bestDistance = distance;
                    position = candidate;
                    found = true;
                }
            }
            return found;
        }
    }
}
