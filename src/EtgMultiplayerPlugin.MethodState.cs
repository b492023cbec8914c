using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // The lobby tag ("etgm_mod") that marks this mod's Steam rooms in the browser filter.
        private const string DiscoveryMod = PluginGuid;

        // Test hook: RecordRoomVisibility calls it (when set) inside its guard.
        internal static Action RoomVisibilityRecordFault;

        // Projectile-reflection inbound handlers and retries, bound by
        // BindProjectileReflectionInboundHandlers and called per transport peer (EtgMultiplayerPlugin.ProjectileReflection.TransportAndPools.cs).
        private Func<ReflectionTransportPeer, ProjectileReflectionMessage, bool> inboundProjectileReflectionAuthority;
        private Func<ReflectionTransportPeer, ProjectileReflectionMessage, bool> inboundProjectileReflectionGrant;
        private Action<ReflectionTransportPeer, float> retryProjectileReflectionReports;
        private Action<ReflectionTransportPeer> retryProjectileReflectionGrants;

        private readonly SettlementViewKeyCache settlementViewKeys = new SettlementViewKeyCache();
        // A packed player-shot batch: at most the 24-byte header and 20 records of 52 bytes.
        private readonly byte[] playerShotPackedBuffer = new byte[24 + 20 * 52];
        // Environment ids whose failed lookup was already logged on this floor.
        private readonly HashSet<int> environmentMissLoggedIds = new HashSet<int>();

        /// <summary>The last damage-credit step (1 recorded on the host, 2 sent, 3 applied).</summary>
        private string ActiveItemDamageCreditLast
        {
            get
            {
                DamageCreditDiagnostic d = damageCreditDiagnostic;
                return "stage=" + d.stage + " slot=" + d.slot + " generation=" + d.generation + " sequence=" + d.sequence +
                    " events=" + d.events + " total=" + d.total.ToString("0.###") + " delta=" + d.delta.ToString("0.###") +
                    (d.fatal ? " fatal" : "");
            }
        }

        /// <summary>Unity log listener (bound with the file log): errors the game logs while a floor
        /// loads natively are counted and written to the file log (the first 8 of each load).</summary>
        private void CaptureNativeFloorError(string condition, string stackTrace, LogType type)
        {
            // Errors (0), asserts (1) and exceptions count; warnings (2) and plain logs do not.
            if ((int)type > 1 && type != LogType.Exception) return;
            if (clientLoadingFloor == null && !hostFloorLoading) return;
            clientNativeLoadErrors++;
            if (clientNativeLoadErrors > 8) return;
            try
            {
                WriteFileLog("FLOOR-NATIVE-ERROR #" + clientNativeLoadErrors + " " + type + ": " + condition +
                    (string.IsNullOrEmpty(stackTrace) ? "" : " | " + stackTrace.Replace('\n', ' ')), false);
            }
            catch (Exception) { }
        }

        // Replay protection for relayed world-point VFX records (ReplayCompatWorldPointVfxBatch): per owner slot,
        // the newest event sequence and a 64-wide window below it.
        private readonly WorldPointVfxDedup compatWorldPointVfxDedup = new WorldPointVfxDedup();

        private sealed class WorldPointVfxDedup
        {
            private readonly uint[] newest = new uint[CompatWorldPointVfxWire.MaxOwnerSlot + 1];
            private readonly ulong[] window = new ulong[CompatWorldPointVfxWire.MaxOwnerSlot + 1];
            private readonly bool[] seen = new bool[CompatWorldPointVfxWire.MaxOwnerSlot + 1];

            /// <summary>True once per (slot, sequence); sequence 0, an unknown slot, a repeat or a
            /// sequence 64 or more below the newest is refused. Bit n of the window is newest - n.</summary>
            public bool TryAccept(int slot, uint sequence)
            {
                if (slot < 0 || slot >= newest.Length || sequence == 0) return false;
                if (!seen[slot]) { seen[slot] = true; newest[slot] = sequence; window[slot] = 1UL; return true; }
                int ahead = unchecked((int)(sequence - newest[slot]));
                if (ahead > 0)
                {
                    window[slot] = ahead >= 64 ? 1UL : (window[slot] << ahead) | 1UL;
                    newest[slot] = sequence;
                    return true;
                }
                int behind = -ahead;
                if (behind >= 64 || (window[slot] & (1UL << behind)) != 0) return false;
                window[slot] |= 1UL << behind;
                return true;
            }

            public void Reset()
            {
                Array.Clear(newest, 0, newest.Length);
                Array.Clear(window, 0, window.Length);
                Array.Clear(seen, 0, seen.Length);
            }
        }
    }
}
