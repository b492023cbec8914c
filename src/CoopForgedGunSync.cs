/*
 * Declares a hammer animation record of clip, frame, sprite, flags and height, and the byte-sized
 * phases of one hammer cycle.
 */
using System;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    internal struct ForgeHammerAnimation
    {
        internal ushort Clip; internal ushort Frame; internal ushort Sprite;
        internal byte Flags; internal float Height;
    }

    internal enum ForgeHammerPhase : byte { InitialDelay, PreSwing, Swing, Grounded, UpSwing, Gone }
}
