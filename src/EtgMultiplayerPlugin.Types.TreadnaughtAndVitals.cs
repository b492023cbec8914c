/*
 * Provides two packet transports behind ITransport, plus the small state records and game hooks
 * that replication code uses. The Steam peer-to-peer transport checks the peer, channel, size,
 * buffer bounds and delivery kind in turn before calling SteamNetworking, and records the outcome
 * in counters and LastError. The UDP transport binds the first free port in a range and copies
 * each received datagram into a pooled packet that carries a stable per-endpoint handle. It can
 * also delay or drop outbound datagrams according to environment variables, and those delayed
 * datagrams only leave when TickNetworkEmulation is called. TreadnaughtIterator wraps a coroutine
 * so that work done during each step is credited to one owner through shared static scope fields.
 * The Harmony-style hooks publish, for the length of a projectile collision with the primary
 * player, which known projectile id is touching.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Steamworks;
using UnityEngine;
using EtgMultiplayer;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private sealed partial class SteamP2PTransport : ITransport, IDisposable, IReceiveBacklogProbe
        {
            /// <summary>
            /// Strings start empty rather than null because Diagnostics reads LastError.Length
            /// without a null check; probe is a 1 MiB scratch buffer.
            /// </summary>
            public SteamP2PTransport()
            {
                handleIds = new Dictionary<ulong, int>();
                peersById = new Dictionary<int, PeerRecord>();
                failedPeers = new Dictionary<ulong, string>();
                probe = new byte[1024 * 1024];
                LastError = "";
                LastReceiveError = "";
            }

            /// <summary>
            /// Pairs a Steam ID with a text form of it for one registered peer.
            /// </summary>
            private sealed class PeerRecord
            {
                public CSteamID SteamId;
                public string Text;
            }

            /// <summary>
            /// handleIds maps a raw 64-bit Steam ID to a peer handle id and peersById maps back, so
            /// Close removes the entry from both.
            /// </summary>
            private readonly Dictionary<ulong, int> handleIds;
            private readonly Dictionary<int, PeerRecord> peersById;
            /// <summary>
            /// Failure reasons keyed by raw Steam ID; CloseAll empties it.
            /// </summary>
            private readonly Dictionary<ulong, string> failedPeers;
            private readonly byte[] probe;
            /// <summary>
            /// Replaceable time source, read as seconds since startup by default.
            /// </summary>
            public Func<double> Clock = () => (double)UnityEngine.Time.realtimeSinceStartup;
            public string LastError;
            public string LastReceiveError;

            /// <summary>
            /// Checks run in a fixed order: peer lookup, channel, size, buffer bounds, delivery
            /// mapping. Each rejection bumps exactly one counter and sets LastError, so the first
            /// failing check decides the reported cause.
            /// </summary>
            public SendResult TrySend(PeerHandle peer, TransportSendPolicy policy, byte[] buffer, int offset, int count)
            {
                SendsAttempted++;
                CSteamID remote;
                if (!TryPeerId(peer, out remote))
                {
                    SendsNotConnected++;
                    LastError = "unknown-peer:" + peer.id;
                    return SendResult.NotConnected;
                }
                string reason;
                if (!SteamTransportPolicy.AcceptChannel(policy.Channel, out reason))
                {
                    SendsInvalidPackets++;
                    LastError = reason;
                    return SendResult.InvalidPacket;
                }
                if (!SteamTransportPolicy.AcceptSendSize(count, out reason))
                {
                    SendsRefusedOversize++;
                    LastError = reason + ":" + count;
                    return SendResult.InvalidPacket;
                }
                // Written as offset > Length - count so a large offset plus count cannot overflow;
                // e.g. length 10, offset 4, count 7 gives 4 > 3 and is rejected.
                if (buffer == null || offset < 0 || count < 0 || offset > buffer.Length - count)
                {
                    SendsInvalidPackets++;
                    LastError = "bad-buffer";
                    return SendResult.InvalidPacket;
                }
                // With offset 0 the caller's array is passed as is and count limits how many bytes
                // Steam sends, so no copy is made.
                byte[] payload = buffer;
                if (offset != 0 || count > buffer.Length)
                {
                    payload = new byte[count];
                    Array.Copy(buffer, offset, payload, 0, count);
                }
                // Reliable maps to Steam's buffered reliable mode and ReliableNoNagle to plain
                // reliable; any unlisted enum value is refused before anything is sent.
                EP2PSend delivery;
                switch (policy.Delivery)
                {
                    case DeliveryKind.Unreliable: delivery = EP2PSend.k_EP2PSendUnreliable; break;
                    case DeliveryKind.UnreliableNoDelay: delivery = EP2PSend.k_EP2PSendUnreliableNoDelay; break;
                    case DeliveryKind.Reliable: delivery = EP2PSend.k_EP2PSendReliableWithBuffering; break;
                    case DeliveryKind.ReliableNoNagle: delivery = EP2PSend.k_EP2PSendReliable; break;
                    default:
                        SendsInvalidPackets++;
                        LastError = "bad-delivery";
                        return SendResult.InvalidPacket;
                }
                try
                {
                    // Steam takes the channel as an index, so the policy channel is translated
                    // here after AcceptChannel has vetted it.
                    if (!SteamNetworking.SendP2PPacket(remote, payload, (uint)count, delivery, SteamTransportPolicy.ChannelIndex(policy.Channel)))
                    {
                        SendsFailed++;
                        LastError = "send-refused";
                        return SendResult.Failed;
                    }
                }
                catch (Exception e)
                {
                    SendsFailed++;
                    LastError = "send-exception:" + e.Message;
                    return SendResult.Failed;
                }
                // A success clears LastError, so Diagnostics only shows an error that has not been
                // followed by a good send.
                SendsSent++;
                LastError = "";
                return SendResult.Sent;
            }

            /// <summary>
            /// Unknown handles are ignored. The maps are cleaned even when closing the Steam
            /// session throws. Losing the last peer drops Connected back to Listening.
            /// </summary>
            public void Close(PeerHandle peer, DisconnectReason reason)
            {
                CSteamID remote;
                if (!TryPeerId(peer, out remote)) return;
                try { SteamNetworking.CloseP2PSessionWithUser(remote); }
                catch (Exception e) { LastError = "close-exception:" + e.Message; }
                if (handleIds.ContainsKey(remote.m_SteamID)) handleIds.Remove(remote.m_SteamID);
                peersById.Remove(peer.id);
                if (peersById.Count == 0 && state == TransportState.Connected) state = TransportState.Listening;
            }

            public void CloseAll(DisconnectReason reason)
            {
                // Keys are copied first because Close removes entries from peersById, and removing
                // during a foreach over the dictionary would throw.
                List<int> ids = new List<int>(peersById.Keys);
                foreach (int id in ids)
                {
                    PeerHandle peer = new PeerHandle();
                    peer.id = id;
                    Close(peer, reason);
                }
                failedPeers.Clear();
                // Set after the loop, since each Close may have moved the state to Listening.
                state = TransportState.Closed;
            }

            public string Diagnostics()
            {
                // One-line counter summary; the last= part appears only while LastError is
                // non-empty.
                return "peers=" + peersById.Count + ":rx=" + PhysicalReceives + ":tx=" + SendsSent + "/" + SendsAttempted + ":txFail=" + SendsFailed + ":notConn=" + SendsNotConnected + ":badPkt=" + SendsInvalidPackets + ":oversize=" + SendsRefusedOversize + ":drained=" + OversizeDrained + ":unreadable=" + OversizeUnreadable + ":rxErr=" + ReceiveErrors + ":limit=" + MaxDatagramBytes + "B:mode=per-policy" + (LastError.Length == 0 ? "" : ":last=" + LastError);
            }

            public void Dispose()
            {
                // CloseAll already tears down every session; the clears below then empty both maps
                // explicitly.
                CloseAll(DisconnectReason.LocalClose);
                handleIds.Clear();
                peersById.Clear();
            }
        }

        /// <summary>
        /// Ties a TalkingGunModifier to its box object, an instance number, its text and the box
        /// offset.
        /// </summary>
        private sealed class TalkingGunSource
        {
            internal TalkingGunModifier Modifier;
            internal GameObject Box;
            internal uint Instance;
            internal string Text;
            internal Vector3 BoxOffset;
        }

        /// <summary>
        /// Receiver-side state for one talking gun: binding number, latest wire frame and a visual
        /// that is owned for the view's lifetime.
        /// </summary>
        private sealed class TalkingGunView
        {
            internal uint Binding;
            internal TalkingGunWire.Frame Frame;
            internal readonly TalkingGunVisual Visual = new TalkingGunVisual();
        }

        /// <summary>
        /// Tracks one teleporter use: the item, player, movement coroutine and progress flags.
        /// </summary>
        private sealed class TeleporterUse
        {
            public TeleporterPrototypeItem Item;
            public float DamageCooldown;
            public PlayerController Player;
            public IEnumerator Movement;
            public bool Moved;
            public bool ReceiptPending;
        }

        private sealed class TorchBinding
        {
            internal TorchController Torch;
            internal Dungeonator.Dungeon Dungeon;
            /// <summary>
            /// InitialLit is nullable, so an unset value stays distinct from false.
            /// </summary>
            internal int Id; internal bool? InitialLit; internal int Repeats; internal float ResendAt;
        }
        private sealed class TreadnaughtSource
        {
            public uint id;
            public byte kind;
            public tk2dSprite sprite;
            public GameObject instance;
        }
        /// <summary>
        /// The sources list is what TreadnaughtIterator snapshots before each step and trims if the
        /// step throws.
        /// </summary>
        private sealed class TreadnaughtOwner
        {
            public int id;
            public int floor;
            public object generation;
            public AIActor actor;
            public TankTreaderController controller;
            public uint nextId;
            public readonly List<TreadnaughtSource> sources = new List<TreadnaughtSource>();
            public float sentAt = -1000f;
        }
        /// <summary>
        /// Receiver-side mirror keyed by source id, holding meshes and sprites plus the particle
        /// systems it created.
        /// </summary>
        private sealed class TreadnaughtView
        {
            public AIActor actor;
            public int floor;
            public object generation;
            public uint sequence;
            public bool stale;
            public readonly Dictionary<uint, ReplaySpriteMesh> meshes = new Dictionary<uint, ReplaySpriteMesh>();
            public readonly Dictionary<uint, tk2dSprite> sprites = new Dictionary<uint, tk2dSprite>();
            public readonly List<ParticleSystem> particles = new List<ParticleSystem>();
        }
        private sealed class TreadnaughtParticle
        {
            public ParticleSystem system;
            public TreadnaughtPresentationWire.Particle part;
        }
        /// <summary>
        /// Wraps a coroutine so each MoveNext runs with treadnaughtScope set to this owner. The
        /// constructor finds the first instance field of type tk2dSprite whose name contains
        /// "flyingHatch", and flyerField stays null if there is none.
        /// </summary>
        private sealed class TreadnaughtIterator : IEnumerator, IDisposable
        {
            private readonly EtgMultiplayerPlugin plugin;
            private readonly TreadnaughtOwner owner;
            private readonly IEnumerator inner;
            private readonly FieldInfo flyerField;
            private bool first = true;
            private readonly List<TreadnaughtSource> saved = new List<TreadnaughtSource>();
            public TreadnaughtIterator(EtgMultiplayerPlugin plugin, TreadnaughtOwner owner, IEnumerator inner)
            { this.plugin = plugin; this.owner = owner; this.inner = inner; foreach (FieldInfo field in inner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                { if (field.FieldType == typeof(tk2dSprite) && field.Name.IndexOf("flyingHatch", StringComparison.Ordinal) >= 0) { flyerField = field; break; } } }
            public object Current { get { return inner.Current; } }
            public bool MoveNext()
            {
                // The outer scope values are saved so nested wrapped iterators restore each
                // other's scope on exit.
                TreadnaughtOwner outer = treadnaughtScope; bool outerPool = treadnaughtPoolScope;
                bool attributable = false;
                // If the owner check throws, the step still runs, but it is unattributed and the
                // error is reported.
                try { attributable = plugin.TreadnaughtCurrent(owner); } catch (Exception e) { plugin.TreadnaughtRejected("iterator-owner-" + e.Message); }
                // Snapshot used to undo sources added during a step that throws.
                saved.Clear(); saved.AddRange(owner.sources);
                // Pool scope is forced off for the step, and scope is only set when this owner is
                // current.
                treadnaughtScope = attributable ? owner : null; treadnaughtPoolScope = false;
                try
                {
                    bool moved = inner.MoveNext();
                    // The flyer sprite is captured once, after the first step, when the coroutine
                    // has had a chance to fill that field; ownership is re-checked because the
                    // step may have changed it.
                    if (first && attributable)
                    { try { if (plugin.TreadnaughtCurrent(owner)) plugin.CaptureTreadnaughtFlyer(owner, flyerField == null ? null : (tk2dSprite)flyerField.GetValue(inner)); }
                      catch (Exception e) { plugin.TreadnaughtRejected("flyer-" + e.Message); } }
                    return moved;
                }
                catch { owner.sources.RemoveAll(source => !saved.Contains(source)); throw; }
                finally { first = false; treadnaughtScope = outer; treadnaughtPoolScope = outerPool; }
            }
            public void Reset() { inner.Reset(); }
            /// <summary>
            /// Disposes the inner iterator only when it supports IDisposable.
            /// </summary>
            public void Dispose() { IDisposable d = inner as IDisposable; if (d != null) d.Dispose(); }
        }
        /// <summary>
        /// Latest vitals reported for one player: sequence number, health and armor, damage totals,
        /// hitbox, equipment paging state and status bits.
        /// </summary>
        private sealed class PlayerVitals
        {
            public uint sequence;
            public byte flags;
            public float health;
            public float maximum;
            public float armor;
            public double damageTaken;
            public double armorLost;
            public int deaths;
            public Vector2 hitboxOffset;
            public Vector2 hitboxSize;
            public uint equipmentRevision;
            public VitalsEquipmentWire.Page equipmentPage;
            public bool equipmentComplete;
            public string equipText = "";
            public byte curse;
            public byte statusBits;
            public float lastPacket;
        }

        /// <summary>
        /// Health, armor and projectile id observed together at one moment.
        /// </summary>
        private sealed class PlayerDamageObservation
        {
            public float health;
            public float armor;
            public uint projectile;
        }
        /// <summary>
        /// previous holds the contactProjectileId in effect before this contact, so Finalizer can
        /// put it back when contacts nest.
        /// </summary>
        private sealed class ProjectileContactObservation
        {
            public uint id;
            public uint previous;
        }
        /// <summary>
        /// A contact packet waiting to go to the host, with retry time nextSend and a give-up time
        /// expiresAt.
        /// </summary>
        private sealed class PendingProjectileContact
        {
            public byte[] packet;
            public PeerHandle host;
            public uint epoch;
            public uint binding;
            public int floor;
            public float nextSend;
            public float expiresAt;
        }
        /// <summary>
        /// UDP transport over one shared unconnected socket; peers are IP endpoints mapped to
        /// handle ids.
        /// </summary>
        private sealed class UdpTransport : ITransport, IDisposable, IPacketRecycler, IReceiveBacklogProbe
        {
            public UdpTransport()
            {
                // 65507 is the largest IPv4 UDP payload (65535 minus 20-byte IP and 8-byte UDP
                // headers); the 65536-byte receive buffer holds any datagram.
                maxDatagramBytes = 65507;
                receiveBuffer = new byte[65536];
                packetPool = new ReceivedPacketPool();
                Clock = () => (double)UnityEngine.Time.realtimeSinceStartup;
                handleIds = new Dictionary<IPEndPoint, int>();
                // A throw while reading the emulation settings leaves emulation off and queues a
                // bad-env startup line for TickNetworkEmulation to report.
                try
                {
                    ConfigureNetworkEmulation();
                }
                catch (Exception)
                {
                    networkEmulationEnabled = false;
                    networkEmulationQueue = null;
                    networkEmulationStartupLine = "NET-EMULATION disabled reason=bad-env";
                }
            }

            private UdpClient client;
            private TransportState state = TransportState.Closed;
            private int maxDatagramBytes;
            private readonly byte[] receiveBuffer;
            private readonly ReceivedPacketPool packetPool;
            public Func<double> Clock;
            private readonly Dictionary<IPEndPoint, int> handleIds;
            /// <summary>
            /// Counters only go up; Diagnostics-style callers read them directly.
            /// </summary>
            public long PhysicalReceives;
            public long DeferredDrains;
            public long ReceivesRefusedClosed;
            public long ReceivesConnectionReset;
            public long SendsAttempted;
            public long SendsSent;
            public long SendsFailed;
            public long SendsNotConnected;
            public long SendsInvalidPackets;

            // Optional outbound UDP network emulation configured from environment variables.
            // Latency plus a random jitter delays each datagram. Loss is an independent draw per
            // datagram. The queue and delayed-byte bounds cap what the emulation holds back.
            private const int NetworkEmulationMaxPending = 2048;
            /// <summary>
            /// Emulation holds back at most 2048 datagrams or 4 MiB; latency and jitter are each
            /// capped at 60000 ms, and stats are reported every 5 seconds.
            /// </summary>
            private const int NetworkEmulationMaxPendingBytes = 4 * 1024 * 1024;
            private const int NetworkEmulationMaxDelayMs = 60000;
            private const double NetworkEmulationStatsSeconds = 5.0;
            /// <summary>
            /// A private copy of a delayed send; dueAt is in seconds on networkEmulationClock.
            /// </summary>
            private struct EmulatedDatagram
            {
                public byte[] payload;
                public IPEndPoint endpoint;
                public double dueAt;
            }
            private bool networkEmulationEnabled;
            private string networkEmulationStartupLine;
            private int networkEmulationLatencyMs;
            private int networkEmulationJitterMs;
            private int networkEmulationLossPct;
            private int networkEmulationSeed;
            private System.Random networkEmulationRandom;
            private Stopwatch networkEmulationClock;
            private Queue<EmulatedDatagram> networkEmulationQueue;
            private int networkEmulationPendingBytes;
            /// <summary>
            /// Due time of the newest queued datagram, used to keep release order equal to
            /// submission order.
            /// </summary>
            private double networkEmulationLastDueAt;
            private double networkEmulationLastStatsAt;
            private long networkEmulationSubmitted;
            private long networkEmulationDroppedLost;
            private long networkEmulationDroppedFull;
            private long networkEmulationDelayed;
            private long networkEmulationReleased;
            private long networkEmulationReleaseFailed;
            private int networkEmulationPeakPending;

            public TransportState State { get { return state; } }
            public int MaxDatagramBytes { get { return maxDatagramBytes; } }
            public UdpClient Client { get { return client; } }
            /// <summary>
            /// Bytes the socket reports as waiting; 0 when there is no socket or the query throws.
            /// </summary>
            public int PendingBytes
            {
                get
                {
                    if (client == null) return 0;
                    try { return client.Available; } catch (Exception) { return 0; }
                }
            }
            public bool HasPendingReceive { get { return PendingBytes > 0; } }

            /// <summary>
            /// Tries basePort, basePort+1 and so on, for up to attempts ports and never above
            /// TrapOwnerFamily. The first success wins; e.g. base 7777 with 7777 busy binds 7778
            /// and logs one avoided port. If no port binds, state becomes Failed, and log and
            /// lastError describe the last attempt.
            /// </summary>
            public bool TryBind(int basePort, int attempts, out int boundPort, out SocketError lastError, out string log)
            {
                boundPort = 0;
                lastError = SocketError.Success;
                log = "";
                for (int i = 0; i < attempts && basePort + i <= TrapOwnerFamily; i++)
                {
                    int port = basePort + i;
                    try
                    {
                        // Mono's UdpClient(port) sets SO_REUSEADDR, which lets a second bind to a
                        // port in use succeed; the socket is bound without it, so that bind fails.
                        client = new UdpClient(AddressFamily.InterNetwork);
                        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                        client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                        // Buffer sizes are requests; ReceiveBufferBytes and SendBufferBytes read
                        // back whatever the socket reports.
                        client.Client.ReceiveBufferSize = 4 * 1024 * 1024;
                        client.Client.SendBufferSize = 1024 * 1024;
                        state = TransportState.Listening;
                        boundPort = port;
                        log = "UDP_READY requested=" + basePort + " bound=" + port + " pid=" + Process.GetCurrentProcess().Id +
                              (i > 0 ? " (auto-avoided " + i + " occupied port(s))" : "");
                        return true;
                    }
                    catch (SocketException se)
                    {
                        lastError = se.SocketErrorCode;
                        log = "UDP bind failed port=" + port + " error=" + se.SocketErrorCode;
                        // A half-built client is closed and cleared so the next attempt starts
                        // fresh and a failed bind leaves client null.
                        try { if (client != null) { client.Close(); client = null; } } catch { }
                    }
                }
                state = TransportState.Failed;
                return false;
            }
            public int ReceiveBufferBytes { get { return client == null ? 0 : client.Client.ReceiveBufferSize; } }
            public int SendBufferBytes { get { return client == null ? 0 : client.Client.SendBufferSize; } }

            /// <summary>
            /// Returns Fatal when the socket is gone or closed, Empty when nothing is waiting,
            /// Rejected on a receive error, and otherwise a pooled packet the caller must hand back
            /// through RecycleReceivedPacket.
            /// </summary>
            public ReceiveResult Receive(out ReceivedPacket packet)
            {
                packet = null;
                if (client == null || state == TransportState.Closed || state == TransportState.Failed) { ReceivesRefusedClosed++; return ReceiveResult.Fatal; }
                int available;
                try { available = client.Available; }
                catch (SocketException) { ReceivesRefusedClosed++; return ReceiveResult.Fatal; }
                catch (ObjectDisposedException) { ReceivesRefusedClosed++; return ReceiveResult.Fatal; }
                if (available <= 0) return ReceiveResult.Empty;
                // Placeholder endpoint; ReceiveFrom overwrites it with the sender.
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try { count = client.Client.ReceiveFrom(receiveBuffer, ref remote); }
                catch (SocketException se)
                {
                    // On connected/ICMP-capable platforms this is reported on the next operation.
                    // It is not proof of a new peer and must never allocate a peer handle.
                    if (se.SocketErrorCode == SocketError.ConnectionReset) { ReceivesConnectionReset++; return ReceiveResult.Rejected; }
                    ReceivesRefusedClosed++; return ReceiveResult.Rejected;
                }
                catch (ObjectDisposedException) { ReceivesRefusedClosed++; return ReceiveResult.Fatal; }
                // The shared receiveBuffer is reused on every call, so the bytes are copied into a
                // rented buffer before the next receive overwrites them.
                packet = packetPool.Rent(count);
                byte[] owned = packet.buffer;
                Buffer.BlockCopy(receiveBuffer, 0, owned, 0, count);
                IPEndPoint sender = (IPEndPoint)remote;
                PhysicalReceives++;
                packet.sender = sender;
                // A datagram from a new endpoint allocates a fresh handle id here.
                packet.peer = HandleFor(sender);
                packet.synthetic = false;
                // A null Clock yields a timestamp of 0 instead of throwing.
                packet.receivedAt = Clock == null ? 0.0 : (double)Clock();
                packet.offset = 0;
                packet.count = count;
                return ReceiveResult.Packet;
            }

            /// <summary>
            /// Bounds are checked before connectivity. With emulation on, every valid send is
            /// diverted to the delay queue.
            /// </summary>
            public SendResult TrySend(PeerHandle peer, TransportSendPolicy policy, byte[] buffer, int offset, int count)
            {
                SendsAttempted++;
                if (buffer == null || offset < 0 || count < 0 || offset > buffer.Length - count) { SendsInvalidPackets++; return SendResult.InvalidPacket; }
                if (client == null || peer.endpoint == null) { SendsNotConnected++; return SendResult.NotConnected; }
                if (networkEmulationEnabled)
                    return TrySendEmulated(peer.endpoint, buffer, offset, count);
                try
                {
                    byte[] payload = buffer;
                    // Only a non-zero offset forces a copy; Send is given count, so offset 0 sends
                    // just the first count bytes.
                    if (offset != 0)
                    {
                        payload = new byte[count];
                        Buffer.BlockCopy(buffer, offset, payload, 0, count);
                    }
                    client.Send(payload, count, peer.endpoint);
                    SendsSent++;
                    return SendResult.Sent;
                }
                catch (SocketException) { SendsFailed++; return SendResult.Failed; }
                catch (ObjectDisposedException) { SendsFailed++; return SendResult.Failed; }
            }

            /// <summary>
            /// With all four variables unset or empty, emulation stays off and nothing is logged.
            /// Any unparsable or out-of-range value disables it with a bad-env line. Zero latency,
            /// jitter and loss also leave it off even if a seed is given. For example, latency 100
            /// and jitter 20 delays each datagram 100 to 120 ms.
            /// </summary>
            private void ConfigureNetworkEmulation()
            {
                string latency = Environment.GetEnvironmentVariable("ETGM_NET_LATENCY_MS");
                string jitter = Environment.GetEnvironmentVariable("ETGM_NET_JITTER_MS");
                string loss = Environment.GetEnvironmentVariable("ETGM_NET_LOSS_PCT");
                string seed = Environment.GetEnvironmentVariable("ETGM_NET_SEED");
                if (string.IsNullOrEmpty(latency) && string.IsNullOrEmpty(jitter) && string.IsNullOrEmpty(loss) && string.IsNullOrEmpty(seed))
                    return;
                int latencyMs, jitterMs, lossPct, rngSeed;
                if (!TryParseNetworkEmulationInt(latency, 0, NetworkEmulationMaxDelayMs, out latencyMs) ||
                    !TryParseNetworkEmulationInt(jitter, 0, NetworkEmulationMaxDelayMs, out jitterMs) ||
                    !TryParseNetworkEmulationInt(loss, 0, 100, out lossPct) ||
                    !TryParseNetworkEmulationInt(seed, int.MinValue, int.MaxValue, out rngSeed))
                {
                    networkEmulationStartupLine = "NET-EMULATION disabled reason=bad-env";
                    return;
                }
                if (latencyMs == 0 && jitterMs == 0 && lossPct == 0)
                    return;
                networkEmulationEnabled = true;
                networkEmulationLatencyMs = latencyMs;
                networkEmulationJitterMs = jitterMs;
                networkEmulationLossPct = lossPct;
                networkEmulationSeed = rngSeed;
                // An unset seed becomes 0, so loss and jitter draws repeat run to run unless a
                // seed is chosen.
                networkEmulationRandom = new System.Random(rngSeed);
                networkEmulationClock = Stopwatch.StartNew();
                networkEmulationQueue = new Queue<EmulatedDatagram>();
                networkEmulationStartupLine = "NET-EMULATION enabled side=out latencyMs=" + latencyMs + " jitterMs=" + jitterMs +
                    " lossPct=" + lossPct + " seed=" + rngSeed + " queuePackets=" + NetworkEmulationMaxPending +
                    " queueBytes=" + NetworkEmulationMaxPendingBytes;
            }
            /// <summary>
            /// Empty or null counts as success with 0, so unset variables mean zero; bounds are
            /// inclusive.
            /// </summary>
            private static bool TryParseNetworkEmulationInt(string text, int minimum, int maximum, out int value)
            {
                value = 0;
                if (string.IsNullOrEmpty(text))
                    return true;
                int parsed;
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    return false;
                if (parsed < minimum || parsed > maximum)
                    return false;
                value = parsed;
                return true;
            }

            /// <summary>
            /// While disabled, returns the pending startup line once and null afterwards. While
            /// enabled, it releases due datagrams, then returns the startup line once, then a stats
            /// line at most every 5 seconds.
            /// </summary>
            public string TickNetworkEmulation()
            {
                if (!networkEmulationEnabled)
                {
                    string line = networkEmulationStartupLine;
                    networkEmulationStartupLine = null;
                    return line;
                }
                double now = networkEmulationClock.Elapsed.TotalSeconds;
                while (networkEmulationQueue.Count > 0)
                {
                    EmulatedDatagram head = networkEmulationQueue.Peek();
                    // dueAt never decreases along the queue, so the first datagram that is not yet
                    // due ends the scan.
                    if (head.dueAt > now)
                        break;
                    networkEmulationQueue.Dequeue();
                    networkEmulationPendingBytes -= head.payload.Length;
                    // Clamped so the byte total cannot go negative.
                    if (networkEmulationPendingBytes < 0)
                        networkEmulationPendingBytes = 0;
                    ReleaseEmulatedDatagram(head);
                }
                if (networkEmulationStartupLine != null)
                {
                    string line = networkEmulationStartupLine;
                    networkEmulationStartupLine = null;
                    return line;
                }
                if (now - networkEmulationLastStatsAt < NetworkEmulationStatsSeconds)
                    return null;
                networkEmulationLastStatsAt = now;
                return NetworkEmulationStatsLine();
            }
            /// <summary>
            /// A release is counted in SendsSent when it actually leaves, not when it was queued;
            /// failures count both as send failures and as emulation drops.
            /// </summary>
            private void ReleaseEmulatedDatagram(EmulatedDatagram datagram)
            {
                if (client == null)
                {
                    networkEmulationReleaseFailed++;
                    return;
                }
                try
                {
                    client.Send(datagram.payload, datagram.payload.Length, datagram.endpoint);
                    SendsSent++;
                    networkEmulationReleased++;
                }
                catch (SocketException) { SendsFailed++; networkEmulationReleaseFailed++; }
                catch (ObjectDisposedException) { SendsFailed++; networkEmulationReleaseFailed++; }
            }
            /// <summary>
            /// Lost and queue-full datagrams still return Sent, so callers see what they would see
            /// on a real network drop.
            /// </summary>
            private SendResult TrySendEmulated(IPEndPoint endpoint, byte[] buffer, int offset, int count)
            {
                networkEmulationSubmitted++;
                // Next(100) yields 0 to 99, so loss 5 drops about 5 in 100 and loss 100 drops
                // everything.
                if (networkEmulationLossPct > 0 && networkEmulationRandom.Next(100) < networkEmulationLossPct)
                {
                    networkEmulationDroppedLost++;
                    return SendResult.Sent;
                }
                int delayMs = networkEmulationLatencyMs;
                if (networkEmulationJitterMs > 0)
                    delayMs += networkEmulationRandom.Next(networkEmulationJitterMs + 1);
                if (delayMs <= 0)
                    return SendEmulatedNow(buffer, offset, count, endpoint);
                // The byte test subtracts from the cap instead of adding to the pending total,
                // which avoids overflow.
                if (networkEmulationQueue.Count >= NetworkEmulationMaxPending || networkEmulationPendingBytes > NetworkEmulationMaxPendingBytes - count)
                {
                    networkEmulationDroppedFull++;
                    return SendResult.Sent;
                }
                byte[] payload = new byte[count];
                Buffer.BlockCopy(buffer, offset, payload, 0, count);
                double due = networkEmulationClock.Elapsed.TotalSeconds + delayMs / 1000.0;
                // A fixed per-packet offset with jitter could invert order; ETG replication is not
                // an order-independent sequence stream.
                if (due < networkEmulationLastDueAt)
                    due = networkEmulationLastDueAt;
                networkEmulationLastDueAt = due;
                EmulatedDatagram datagram = new EmulatedDatagram();
                datagram.payload = payload;
                datagram.endpoint = endpoint;
                datagram.dueAt = due;
                networkEmulationQueue.Enqueue(datagram);
                networkEmulationPendingBytes += count;
                networkEmulationDelayed++;
                if (networkEmulationQueue.Count > networkEmulationPeakPending)
                    networkEmulationPeakPending = networkEmulationQueue.Count;
                return SendResult.Sent;
            }
            /// <summary>
            /// Same immediate send as the non-emulated path, used when the drawn delay is zero.
            /// </summary>
            private SendResult SendEmulatedNow(byte[] buffer, int offset, int count, IPEndPoint endpoint)
            {
                try
                {
                    byte[] payload = buffer;
                    if (offset != 0)
                    {
                        payload = new byte[count];
                        Buffer.BlockCopy(buffer, offset, payload, 0, count);
                    }
                    client.Send(payload, count, endpoint);
                    SendsSent++;
                    return SendResult.Sent;
                }
                catch (SocketException) { SendsFailed++; return SendResult.Failed; }
                catch (ObjectDisposedException) { SendsFailed++; return SendResult.Failed; }
            }
            /// <summary>
            /// dropped sums random loss, queue-full refusals and failed releases.
            /// </summary>
            private string NetworkEmulationStatsLine()
            {
                return "NET-EMULATION side=out latencyMs=" + networkEmulationLatencyMs +
                    " jitterMs=" + networkEmulationJitterMs + " lossPct=" + networkEmulationLossPct +
                    " seed=" + networkEmulationSeed + " sent=" + networkEmulationSubmitted +
                    " dropped=" + (networkEmulationDroppedLost + networkEmulationDroppedFull + networkEmulationReleaseFailed) +
                    " delayed=" + networkEmulationDelayed + " released=" + networkEmulationReleased +
                    " pending=" + networkEmulationQueue.Count + " peakPending=" + networkEmulationPeakPending;
            }

            public void Close(PeerHandle peer, DisconnectReason reason)
            {
                // Connectionless: closing a peer does not tear the shared socket. Forget its handle binding.
                if (peer.endpoint != null) { handleIds.Remove(peer.endpoint); }
            }

            /// <summary>
            /// A null endpoint yields a default handle without touching the map. Otherwise each
            /// endpoint keeps one id until Close or Dispose, since IPEndPoint compares by address
            /// and port.
            /// </summary>
            public PeerHandle HandleFor(IPEndPoint endpoint)
            {
                if (endpoint == null) return new PeerHandle();
                int id;
                if (!handleIds.TryGetValue(endpoint, out id)) { id = PeerHandleAllocator.Next(); handleIds[endpoint] = id; }
                return new PeerHandle { id = id, endpoint = endpoint };
            }

            public ITransport AsInterface() { return this; }

            /// <summary>
            /// Queued emulated datagrams are discarded, not flushed, once the socket is closed.
            /// </summary>
            public void Dispose()
            {
                state = TransportState.Closed;
                try { if (client != null) { client.Close(); client = null; } } catch { }
                handleIds.Clear();
                packetPool.Close();
                if (networkEmulationQueue != null)
                {
                    networkEmulationQueue.Clear();
                    networkEmulationPendingBytes = 0;
                }
            }

            public void RecycleReceivedPacket(ReceivedPacket packet)
            {
                packetPool.RecycleReceivedPacket(packet);
            }
        }

        private static class VitalsCollisionHooks
        {
            /// <summary>
            /// Acts only on hits on the primary player's rigidbody during a session, by a
            /// projectile that has an id in the side's own table (remote on a client, host on the
            /// host). Otherwise __state stays null and the postfix and finalizer do nothing.
            /// </summary>
            public static void PlayerProjectileContactPrefix(Projectile __instance, CollisionData rigidbodyCollision, ref object __state)
            {
                EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
                GameManager game = GameManager.Instance;
                if (plugin == null || !plugin.sessionStarted || game == null || game.PrimaryPlayer == null || rigidbodyCollision.OtherRigidbody != game.PrimaryPlayer.specRigidbody)
                    return;
                uint id;
                if (!(plugin.IsClient ? plugin.remoteProjectileIds : plugin.hostProjectileIds).TryGetValue(__instance, out id))
                    return;
                ProjectileContactObservation observation = new ProjectileContactObservation();
                observation.id = id;
                observation.previous = plugin.contactProjectileId;
                __state = observation;
                // The id is visible as contactProjectileId while the original collision code runs.
                plugin.contactProjectileId = id;
                if (plugin.IsClient)
                    plugin.localProjectileContacts.Add(id);
            }

            /// <summary>
            /// On a client, the contact is queued only if the projectile's entry left
            /// remoteProjectileIds during the original call.
            /// </summary>
            public static void PlayerProjectileContactPostfix(Projectile __instance, object __state)
            {
                EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
                ProjectileContactObservation observation = __state as ProjectileContactObservation;
                if (plugin == null || observation == null)
                    return;
                if (plugin.IsClient && !plugin.remoteProjectileIds.ContainsKey(__instance))
                    plugin.QueueProjectileContact(observation.id, false);
            }

            /// <summary>
            /// Runs whether or not the original threw, restores the previous contact id, and
            /// returns the exception unchanged.
            /// </summary>
            public static Exception Finalizer(object __state, Exception __exception)
            {
                ProjectileContactObservation observation = __state as ProjectileContactObservation;
                if (observation != null && EtgMultiplayerPlugin.Instance != null)
                    EtgMultiplayerPlugin.Instance.contactProjectileId = observation.previous;
                return __exception;
            }
        }
    }
}
