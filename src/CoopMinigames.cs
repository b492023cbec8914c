/*
 * Declares the wire vocabulary for shared minigames: the frame kinds, which minigame runs and how
 * it ended. It also declares a Punchout snapshot made of two sprite part records plus health,
 * timer and visibility bytes.
 */
using System;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Values start at 1, so a zero byte maps to no named frame.
    /// </summary>
    public enum MinigameFrame : byte
    { State = 1, Action = 2, Terminal = 3, ParallelStart = 4, ParallelReport = 5, ParallelStatus = 6, ParallelTerminal = 7 }

    public enum MinigameKind : byte
    {
        None,
        Punchout,
        CoopPast
    }

    public enum MinigameOutcome : byte
    {
        None,
        PunchoutWin,
        PunchoutLose,
        PunchoutEscape,
        /// <summary>
        /// Aborted is pinned to 5, leaving 4 without a name. A cast from 4 still yields an enum
        /// value, but it matches no member.
        /// </summary>
        Aborted = 5
    }

    public struct MinigamePunchoutPart
    {
        public uint Collection;
        public ushort Sprite;
        public byte Flags;
        public float X;
        public float Y;
        public float Z;
        public float Angle;
        public float ScaleX;
        public float ScaleY;
        public float Height;
        public float ClipTime;
    }

    public struct MinigamePunchoutSnapshot
    {
        public MinigamePunchoutPart Player;
        public MinigamePunchoutPart Opponent;
        public byte PlayerId;
        public byte PlayerStars;
        public byte PlayerVisible;
        public byte OpponentPhase;
        public byte OpponentVisible;
        public byte HudVisible;
        public float PlayerHealth;
        public float OpponentHealth;
        public float Timer;
        public byte TimerMinuteTens;
        public byte TimerMinuteOnes;
        public byte TimerSecondTens;
        public byte TimerSecondOnes;
        public float HideUi;
        public float HideControls;
    }
}
