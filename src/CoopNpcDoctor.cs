/*
 * Declares the phases of a doctor NPC sequence, with Active as the zero default, and its sprite
 * visual record.
 */
using System;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    internal enum NpcDoctorPhase : byte { Active, Complete, Interrupted }

    internal struct NpcDoctorVisual
    {
        internal int Sprite;
        internal byte Flags;
        internal float X, Y, Z, Height, ScaleX, ScaleY;
    }
}
