// Stand-in for Steam: the local "Steam network" behind the Steamworks.NET calls.
// Each process is one user (ETGM_STEAM_ID / ETGM_STEAM_NAME, defaults from the process id), every user
// is every other's friend and plays this app. Users, lobbies and invites are files in one folder
// (ETGM_STEAM_DIR, default ./steam under the working folder); legacy P2P packets go over UDP on
// 127.0.0.1, each user's port published in its user file. A user is online while its user file exists
// (SteamAPI.Shutdown removes it and leaves the user's lobbies).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Steamworks
{
    internal sealed class LobbyRecord
    {
        internal ulong Id;
        internal ulong Owner;
        internal ELobbyType Type;
        internal int Limit;
        internal bool Joinable;
        internal List<ulong> Members = new List<ulong>();
        internal SortedDictionary<string, string> Data = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    internal sealed class UserRecord
    {
        internal ulong Id;
        internal string Name = "";
        internal int Port;
        internal ulong Lobby;
        internal SortedDictionary<string, string> RichPresence = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    internal static class LocalSteam
    {
        internal const int MaxPacketBytes = 1200;
        private const ulong UserIdBase = 76561190000000000UL;
        private const ulong LobbyIdBase = 109770000000000000UL;
        private const int PollMilliseconds = 100;

        internal static readonly object Sync = new object();
        internal static bool Initialized;
        internal static UserRecord Self;
        private static int pid;
        internal static readonly AppId_t App = new AppId_t(1);

        private static string folder;
        private static Socket socket;
        private static readonly byte[] receiveBuffer = new byte[65536];
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static long lastPoll = -PollMilliseconds;
        private static int nextLobby;

        private static readonly Dictionary<ulong, List<ulong>> joined = new Dictionary<ulong, List<ulong>>();

        // Lobby list request: filters gathered before RequestLobbyList, results read by GetLobbyByIndex.
        internal static readonly List<KeyValuePair<string, string>> ListEqualFilters = new List<KeyValuePair<string, string>>();
        internal static int ListSlotsFilter = -1;
        internal static int ListCountFilter = 50;
        internal static List<ulong> ListResult = new List<ulong>();

        private const long RequestRepeatMilliseconds = 1000;

        private sealed class Session
        {
            internal bool Accepted;
            internal long RequestRaisedAt = -RequestRepeatMilliseconds;
            internal int Port;
            internal readonly List<KeyValuePair<int, byte[]>> Held = new List<KeyValuePair<int, byte[]>>();
        }

        private static readonly Dictionary<ulong, Session> sessions = new Dictionary<ulong, Session>();
        private static readonly Dictionary<int, Queue<KeyValuePair<ulong, byte[]>>> channels = new Dictionary<int, Queue<KeyValuePair<ulong, byte[]>>>();

        internal static bool Init()
        {
            lock (Sync)
            {
                if (Initialized) return true;
                pid = Process.GetCurrentProcess().Id;
                ulong id;
                string idText = Environment.GetEnvironmentVariable("ETGM_STEAM_ID");
                if (string.IsNullOrEmpty(idText) || !ulong.TryParse(idText, NumberStyles.None, CultureInfo.InvariantCulture, out id))
                    id = UserIdBase + (ulong)pid;
                string name = Environment.GetEnvironmentVariable("ETGM_STEAM_NAME");
                Self = new UserRecord { Id = id, Name = string.IsNullOrEmpty(name) ? "Player" + pid : name };
                folder = Environment.GetEnvironmentVariable("ETGM_STEAM_DIR");
                if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Environment.CurrentDirectory, "steam");
                folder = Path.GetFullPath(folder);
                Directory.CreateDirectory(folder);
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.ReceiveBufferSize = 4 << 20;
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                socket.Blocking = false;
                Self.Port = ((IPEndPoint)socket.LocalEndPoint).Port;
                WriteUser();
                Initialized = true;
                // This always succeeds once the folder and socket are set up, while SteamAPI.Init
                // returns false when the Steam client is not running.
                return true;
            }
        }

        internal static void Shutdown()
        {
            lock (Sync)
            {
                if (!Initialized) return;
                foreach (ulong lobby in new List<ulong>(joined.Keys)) LeaveLobby(lobby);
                try { File.Delete(UserPath(Self.Id)); } catch (Exception) { }
                try { socket.Close(); } catch (Exception) { }
                sessions.Clear();
                channels.Clear();
                Initialized = false;
            }
        }

        internal static void Require()
        {
            if (!Initialized) throw new InvalidOperationException("Steamworks is not initialized.");
        }

        // Called by SteamAPI.RunCallbacks: turns what other processes changed into callbacks.
        internal static void Poll()
        {
            lock (Sync)
            {
                if (!Initialized || clock.ElapsedMilliseconds - lastPoll < PollMilliseconds) return;
                lastPoll = clock.ElapsedMilliseconds;
                foreach (ulong lobby in new List<ulong>(joined.Keys)) PollLobby(lobby);
                foreach (string path in Directory.GetFiles(folder, "invite-" + Self.Id + "-*.txt"))
                {
                    ulong lobby;
                    string name = Path.GetFileNameWithoutExtension(path);
                    if (ulong.TryParse(name.Substring(name.LastIndexOf('-') + 1), NumberStyles.None, CultureInfo.InvariantCulture, out lobby))
                        CallbackQueue.Raise(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby) });
                    try { File.Delete(path); } catch (Exception) { }
                }
                Drain();
            }
        }

        // Members that entered or left since the last poll raise LobbyChatUpdate_t.
        private static void PollLobby(ulong id)
        {
            LobbyRecord lobby = ReadLobby(id);
            if (lobby == null || !lobby.Members.Contains(Self.Id))
            {
                joined.Remove(id);
                return;
            }
            // Only membership is compared, so a change to lobby data raises no LobbyDataUpdate_t,
            // as it would with Steam.
            List<ulong> before = joined[id];
            foreach (ulong member in lobby.Members)
                if (!before.Contains(member)) RaiseChatUpdate(id, member, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
            foreach (ulong member in before)
                if (!lobby.Members.Contains(member)) RaiseChatUpdate(id, member, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
            joined[id] = lobby.Members;
        }

        private static void RaiseChatUpdate(ulong lobby, ulong member, EChatMemberStateChange change)
        {
            // m_ulSteamIDMakingChange stays zero here, while Steam fills it with the user who made
            // the change.
            CallbackQueue.Raise(new LobbyChatUpdate_t { m_ulSteamIDLobby = lobby, m_ulSteamIDUserChanged = member, m_rgfChatMemberStateChange = (uint)change });
        }

        // ---- users ----

        private static string UserPath(ulong id) { return Path.Combine(folder, "user-" + id.ToString(CultureInfo.InvariantCulture) + ".txt"); }

        internal static void WriteUser()
        {
            StringBuilder text = new StringBuilder();
            text.Append("name=").Append(Escape(Self.Name)).Append('\n');
            text.Append("port=").Append(Self.Port.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("lobby=").Append(Self.Lobby.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (KeyValuePair<string, string> pair in Self.RichPresence)
                text.Append("rp.").Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value)).Append('\n');
            WriteAtomic(UserPath(Self.Id), text.ToString());
        }

        internal static UserRecord ReadUser(ulong id)
        {
            if (Self != null && id == Self.Id) return Self;
            Dictionary<string, string> values = ReadValues(UserPath(id));
            if (values == null) return null;
            UserRecord user = new UserRecord { Id = id };
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (pair.Key == "name") user.Name = pair.Value;
                else if (pair.Key == "port") int.TryParse(pair.Value, NumberStyles.None, CultureInfo.InvariantCulture, out user.Port);
                else if (pair.Key == "lobby") ulong.TryParse(pair.Value, NumberStyles.None, CultureInfo.InvariantCulture, out user.Lobby);
                else if (pair.Key.StartsWith("rp.", StringComparison.Ordinal)) user.RichPresence[pair.Key.Substring(3)] = pair.Value;
            }
            return user;
        }

        internal static List<UserRecord> Friends()
        {
            List<UserRecord> friends = new List<UserRecord>();
            // Only users whose file exists are listed, so a user who has shut down drops out of
            // the friends list. Steam keeps offline friends in the list.
            foreach (string path in Directory.GetFiles(folder, "user-*.txt"))
            {
                ulong id;
                string name = Path.GetFileNameWithoutExtension(path);
                if (!ulong.TryParse(name.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out id) || id == Self.Id) continue;
                UserRecord user = ReadUser(id);
                if (user != null) friends.Add(user);
            }
            friends.Sort((a, b) => a.Id.CompareTo(b.Id));
            return friends;
        }

        internal static void Invite(ulong lobby, ulong friend)
        {
            WriteAtomic(Path.Combine(folder, "invite-" + friend.ToString(CultureInfo.InvariantCulture) + "-" + lobby.ToString(CultureInfo.InvariantCulture) + ".txt"),
                Self.Id.ToString(CultureInfo.InvariantCulture) + "\n");
        }

        // ---- lobbies ----

        private static string LobbyPath(ulong id) { return Path.Combine(folder, "lobby-" + id.ToString(CultureInfo.InvariantCulture) + ".txt"); }

        internal static IEnumerable<ulong> AllLobbies()
        {
            List<ulong> ids = new List<ulong>();
            foreach (string path in Directory.GetFiles(folder, "lobby-*.txt"))
            {
                ulong id;
                string name = Path.GetFileNameWithoutExtension(path);
                if (ulong.TryParse(name.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out id)) ids.Add(id);
            }
            ids.Sort();
            return ids;
        }

        internal static LobbyRecord ReadLobby(ulong id)
        {
            if (id == 0) return null;
            Dictionary<string, string> values = ReadValues(LobbyPath(id));
            if (values == null) return null;
            LobbyRecord lobby = new LobbyRecord { Id = id };
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (pair.Key == "owner") ulong.TryParse(pair.Value, NumberStyles.None, CultureInfo.InvariantCulture, out lobby.Owner);
                else if (pair.Key == "type") lobby.Type = (ELobbyType)int.Parse(pair.Value, CultureInfo.InvariantCulture);
                else if (pair.Key == "limit") lobby.Limit = int.Parse(pair.Value, CultureInfo.InvariantCulture);
                else if (pair.Key == "joinable") lobby.Joinable = pair.Value == "1";
                else if (pair.Key == "members")
                {
                    foreach (string member in pair.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        lobby.Members.Add(ulong.Parse(member, CultureInfo.InvariantCulture));
                }
                else if (pair.Key.StartsWith("d.", StringComparison.Ordinal)) lobby.Data[pair.Key.Substring(2)] = pair.Value;
            }
            return lobby;
        }

        internal static ulong CreateLobby(ELobbyType type, int limit)
        {
            ulong id;
            do id = LobbyIdBase + ((ulong)pid << 20) + (ulong)Interlocked.Increment(ref nextLobby);
            while (File.Exists(LobbyPath(id)));
            LobbyRecord lobby = new LobbyRecord { Id = id, Owner = Self.Id, Type = type, Limit = limit, Joinable = true };
            lobby.Members.Add(Self.Id);
            WithLock(LobbyPath(id), () => WriteAtomic(LobbyPath(id), LobbyText(lobby)));
            Joined(id, lobby.Members);
            return id;
        }

        internal static EChatRoomEnterResponse JoinLobby(ulong id)
        {
            EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            List<ulong> members = null;
            ModifyLobby(id, lobby =>
            {
                members = lobby.Members;
                if (lobby.Members.Contains(Self.Id)) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                else if (!lobby.Joinable) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseNotAllowed;
                else if (lobby.Members.Count >= lobby.Limit) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                else
                {
                    lobby.Members.Add(Self.Id);
                    response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
                }
                return true;
            });
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) Joined(id, members);
            return response;
        }

        private static void Joined(ulong id, List<ulong> members)
        {
            joined[id] = new List<ulong>(members);
            if (Self.Lobby == 0)
            {
                Self.Lobby = id;
                WriteUser();
            }
        }

        internal static void LeaveLobby(ulong id)
        {
            ModifyLobby(id, lobby =>
            {
                if (!lobby.Members.Remove(Self.Id)) return false;
                if (lobby.Owner == Self.Id) lobby.Owner = lobby.Members.Count > 0 ? lobby.Members[0] : 0;
                return true;
            });
            joined.Remove(id);
            if (Self.Lobby == id)
            {
                Self.Lobby = 0;
                foreach (ulong other in joined.Keys) { Self.Lobby = other; break; }
                WriteUser();
            }
        }

        // Runs change on the lobby under its lock; the lobby is written when change returns true
        // (and removed once it has no members). False when the lobby does not exist.
        internal static bool ModifyLobby(ulong id, Func<LobbyRecord, bool> change)
        {
            bool found = false;
            WithLock(LobbyPath(id), () =>
            {
                LobbyRecord lobby = ReadLobby(id);
                if (lobby == null) return;
                found = true;
                if (!change(lobby)) return;
                if (lobby.Members.Count == 0) File.Delete(LobbyPath(id));
                else WriteAtomic(LobbyPath(id), LobbyText(lobby));
            });
            return found;
        }

        // Changes that only the owner may make.
        internal static bool ModifyOwnLobby(ulong id, Action<LobbyRecord> change)
        {
            bool owner = false;
            ModifyLobby(id, lobby =>
            {
                owner = lobby.Owner == Self.Id;
                if (owner) change(lobby);
                return owner;
            });
            return owner;
        }

        private static string LobbyText(LobbyRecord lobby)
        {
            StringBuilder text = new StringBuilder();
            text.Append("owner=").Append(lobby.Owner.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("type=").Append(((int)lobby.Type).ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("limit=").Append(lobby.Limit.ToString(CultureInfo.InvariantCulture)).Append('\n');
            text.Append("joinable=").Append(lobby.Joinable ? "1" : "0").Append('\n');
            text.Append("members=");
            for (int i = 0; i < lobby.Members.Count; i++)
                text.Append(i == 0 ? "" : ",").Append(lobby.Members[i].ToString(CultureInfo.InvariantCulture));
            text.Append('\n');
            foreach (KeyValuePair<string, string> pair in lobby.Data)
                text.Append("d.").Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value)).Append('\n');
            return text.ToString();
        }

        // ---- P2P ----

        internal static bool Send(ulong remote, byte[] data, uint size, int channel)
        {
            // Every packet is capped at MaxPacketBytes, while Steam allows up to 1 MB per packet
            // for reliable sends and keeps the 1200-byte limit only for unreliable ones.
            if (data == null || size > data.Length || size > MaxPacketBytes || remote == 0) return false;
            Session session = SessionWith(remote);
            session.Accepted = true;
            if (session.Port == 0)
            {
                UserRecord user = ReadUser(remote);
                if (user == null || user.Port == 0)
                {
                    sessions.Remove(remote);
                    CallbackQueue.Raise(new P2PSessionConnectFail_t { m_steamIDRemote = new CSteamID(remote), m_eP2PSessionError = 1 });
                    return true;
                }
                session.Port = user.Port;
            }
            byte[] packet = new byte[12 + size];
            Buffer.BlockCopy(BitConverter.GetBytes(Self.Id), 0, packet, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(channel), 0, packet, 8, 4);
            Buffer.BlockCopy(data, 0, packet, 12, (int)size);
            try
            {
                // Each datagram is sent once over loopback, with no acknowledgement or resend.
                // Steam's reliable send types guarantee delivery and order, which nothing here
                // provides.
                socket.SendTo(packet, new IPEndPoint(IPAddress.Loopback, session.Port));
                return true;
            }
            catch (SocketException)
            {
                session.Port = 0;
                return false;
            }
        }

        // Reads every datagram that has arrived into the channel queues (or holds it until its sender is accepted).
        internal static void Drain()
        {
            while (true)
            {
                int count;
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    if (socket.Available <= 0) return;
                    count = socket.ReceiveFrom(receiveBuffer, ref from);
                }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                if (count < 12) continue;
                ulong sender = BitConverter.ToUInt64(receiveBuffer, 0);
                int channel = BitConverter.ToInt32(receiveBuffer, 8);
                byte[] payload = new byte[count - 12];
                Buffer.BlockCopy(receiveBuffer, 12, payload, 0, payload.Length);
                Session session = SessionWith(sender);
                if (session.Accepted)
                {
                    Channel(channel).Enqueue(new KeyValuePair<ulong, byte[]>(sender, payload));
                    continue;
                }
                session.Held.Add(new KeyValuePair<int, byte[]>(channel, payload));
                // As in Steam, the request is posted again (at most once a second) while the sender keeps sending.
                if (clock.ElapsedMilliseconds - session.RequestRaisedAt >= RequestRepeatMilliseconds)
                {
                    session.RequestRaisedAt = clock.ElapsedMilliseconds;
                    CallbackQueue.Raise(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(sender) });
                }
            }
        }

        internal static Queue<KeyValuePair<ulong, byte[]>> Channel(int channel)
        {
            Queue<KeyValuePair<ulong, byte[]>> queue;
            if (!channels.TryGetValue(channel, out queue)) channels[channel] = queue = new Queue<KeyValuePair<ulong, byte[]>>();
            return queue;
        }

        private static Session SessionWith(ulong remote)
        {
            Session session;
            if (!sessions.TryGetValue(remote, out session)) sessions[remote] = session = new Session();
            return session;
        }

        internal static bool Accept(ulong remote)
        {
            Session session = SessionWith(remote);
            session.Accepted = true;
            foreach (KeyValuePair<int, byte[]> held in session.Held)
                Channel(held.Key).Enqueue(new KeyValuePair<ulong, byte[]>(remote, held.Value));
            session.Held.Clear();
            return true;
        }

        internal static bool Close(ulong remote)
        {
            if (!sessions.Remove(remote)) return false;
            foreach (int channel in new List<int>(channels.Keys))
                channels[channel] = new Queue<KeyValuePair<ulong, byte[]>>(
                    new List<KeyValuePair<ulong, byte[]>>(channels[channel]).FindAll(packet => packet.Key != remote));
            return true;
        }

        internal static bool SessionState(ulong remote, out P2PSessionState_t state)
        {
            // The session error, relay flag and send-queue sizes are left at zero, while Steam
            // fills them from the live connection.
            state = new P2PSessionState_t();
            Session session;
            if (!sessions.TryGetValue(remote, out session)) return false;
            state.m_bConnectionActive = (byte)(session.Accepted && session.Port != 0 ? 1 : 0);
            state.m_bConnecting = (byte)(session.Accepted && session.Port == 0 ? 1 : 0);
            state.m_nRemoteIP = 0x7F000001;
            state.m_nRemotePort = (ushort)session.Port;
            return true;
        }

        // ---- files ----

        private static string Escape(string value) { return Uri.EscapeDataString(value ?? ""); }

        private static Dictionary<string, string> ReadValues(string path)
        {
            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in text.Split('\n'))
            {
                int split = line.IndexOf('=');
                if (split > 0) values[Uri.UnescapeDataString(line.Substring(0, split))] = Uri.UnescapeDataString(line.Substring(split + 1));
            }
            return values;
        }

        // Readers never see half a file: it is written beside and renamed over the old one.
        private static void WriteAtomic(string path, string text)
        {
            string temporary = path + "." + pid.ToString(CultureInfo.InvariantCulture) + ".tmp";
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        // One writer at a time per lobby, across processes: a lock file created exclusively.
        private static void WithLock(string path, Action action)
        {
            string lockPath = path + ".lock";
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                    break;
                }
                catch (IOException)
                {
                    if (waited.ElapsedMilliseconds > 2000)
                    {
                        try { File.Delete(lockPath); } catch (Exception) { }
                        waited.Reset();
                        waited.Start();
                    }
                    Thread.Sleep(1);
                }
            }
            try { action(); }
            finally { try { File.Delete(lockPath); } catch (Exception) { } }
        }
    }
}
