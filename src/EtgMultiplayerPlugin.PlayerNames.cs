using System;
using System.Collections.Generic;
using System.Text;
using Steamworks;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Player names (message 130, a world packet). Layout: 0-3 magic, 4 type 130, 5 slot (0-3),
        // 6 name length in bytes (1-24), 7 WireRevision, 8.. the name in UTF-8, cleaned
        // with SteamRoomText.Clean(name, 24). A client sends its own name to the host; the host
        // sends its own (slot 0) and every connected client's name to all.
        private const int PlayerNameMaxBytes = 24;
        private readonly Dictionary<int, string> playerNames = new Dictionary<int, string>();
        private float playerNameSendTimer;

        /// <summary>Called in Awake after StartListen, and again when SteamManager comes up if no
        /// name was found then: the Steam persona name when Steam answers. Without one no name is sent, and every side shows "Host" or "Player N" for
        /// this slot.</summary>
        private void InitializePlayerName()
        {
            localPlayerName = SteamPersonaName();
            LogBoth(localPlayerName.Length > 0 ? "Player name: " + localPlayerName : "Player name: none (no Steam persona yet)");
        }

        private string SteamPersonaName()
        {
            try
            {
                ulong own = OwnSteamIdValue();
                return own != 0 ? SteamRoomText.Clean(SteamFriends.GetFriendPersonaName(new CSteamID(own)), PlayerNameMaxBytes) : "";
            }
            catch (Exception) { return ""; }
        }

        private static byte[] BuildPlayerNamePacket(int slot, string name)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(SteamRoomText.Clean(name, PlayerNameMaxBytes));
            if (bytes.Length == 0) return null;
            byte[] packet = new byte[8 + bytes.Length];
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 130;
            packet[5] = (byte)slot;
            packet[6] = (byte)bytes.Length;
            packet[7] = WireRevision;
            Array.Copy(bytes, 0, packet, 8, bytes.Length);
            return packet;
        }

        private bool IsCompletePlayerNamePacket(byte[] packet)
        {
            return packet != null && IsCompletePlayerNamePacketSlice(new PacketSlice(packet));
        }

        private static bool IsCompletePlayerNamePacketSlice(PacketSlice packet)
        {
            if (packet.Length < 9 || packet.ReadUInt32(0) != Magic || packet[4] != 130 || packet[5] > 3
                || packet[7] != WireRevision || packet[6] == 0 || packet[6] > PlayerNameMaxBytes
                || packet.Length != 8 + packet[6]) return false;
            // The name must be what the sender's Clean would have produced: no control or markup
            // characters, no padding.
            byte[] bytes = new byte[packet[6]];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = packet[8 + i];
            string name;
            try { name = new UTF8Encoding(false, true).GetString(bytes); }
            catch (ArgumentException) { return false; }
            return name.Length > 0 && SteamRoomText.Clean(name, PlayerNameMaxBytes) == name;
        }

        private void HandlePlayerNamePacket(byte[] packet)
        {
            if (!IsCompletePlayerNamePacket(packet)) return;
            int slot = packet[5];
            int own = IsClient ? mySlot : 0;
            // Nobody renames this side's own slot; the host takes client slots only, and only
            // from a connected slot.
            if (slot == own || (!IsClient && (slot == 0 || !CoopSlotConnected(slot)))) return;
            string name = Encoding.UTF8.GetString(packet, 8, packet[6]);
            string current;
            if (playerNames.TryGetValue(slot, out current) && current == name) return;
            playerNames[slot] = name;
            LogBoth("Player name: slot " + slot + " = " + name);
            // The host passes a new name on at once instead of waiting for the next round.
            if (!IsClient) playerNameSendTimer = 0f;
        }

        /// <summary>Sends the names every 2 s of unscaled time while a session runs (message 130
        /// goes unreliable, so it is repeated).</summary>
        private void TickPlayerName(float dt)
        {
            playerNameSendTimer -= dt;
            if (playerNameSendTimer > 0f || !sessionStarted || !TransportReady) return;
            playerNameSendTimer = 2f;
            // Steam may come up after Awake; the persona name is looked for again until found.
            if (string.IsNullOrEmpty(localPlayerName))
            {
                localPlayerName = SteamPersonaName();
                if (localPlayerName.Length > 0) LogBoth("Player name: " + localPlayerName);
            }
            if (IsClient)
            {
                if (mySlot <= 0 || !HasManualPeer || string.IsNullOrEmpty(localPlayerName)) return;
                byte[] own = BuildPlayerNamePacket(mySlot, localPlayerName);
                if (own != null) SendWorldPacket(own, manualPeer);
                return;
            }
            if (!hosting) return;
            for (int slot = 0; slot <= 3; slot++)
            {
                string name;
                if (slot == 0) name = localPlayerName;
                else if (!CoopSlotConnected(slot) || !playerNames.TryGetValue(slot, out name)) continue;
                if (string.IsNullOrEmpty(name)) continue;
                byte[] packet = BuildPlayerNamePacket(slot, name);
                if (packet != null) BroadcastWorldPacket(packet);
            }
        }

        private void ClearPlayerNames()
        {
            playerNames.Clear();
            playerNameSendTimer = 0f;
        }

        /// <summary>The name shown for a slot: this side's own name, the name received for the
        /// slot, the lobby's name for it, else "Host" or "Player N".</summary>
        private string DisplayName(int slot)
        {
            string name;
            if (slot == (IsClient ? mySlot : 0) && !string.IsNullOrEmpty(localPlayerName)) return localPlayerName;
            if (playerNames.TryGetValue(slot, out name) && !string.IsNullOrEmpty(name)) return name;
            if (lobbyNames.TryGetValue(slot, out name) && !string.IsNullOrEmpty(name)) return name;
            return slot == 0 ? MenuText("Host", "房主") : MenuText("Player ", "队员 ") + (slot + 1);
        }
    }
}
