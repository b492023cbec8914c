/*
 * Wraps a native networking bridge into a peer transport for Steam's Sockets API. It opens one P2P
 * listener or outbound connections, tracks each native connection in a PeerRecord keyed both by
 * native handle and by managed peer id, turns drained bridge events into queued SteamPeerEvents,
 * stages received messages into pooled packets, and submits sends in pinned batches. Each record
 * carries a token that the bridge stores as the connection's user data, and events, receives and
 * ownership checks compare against it before trusting a report. PumpEvents drives state changes;
 * receive, send and FlushFrame work from the record state it leaves behind. A fatal bridge
 * condition latches and makes pumping, receiving and sending refuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>
    /// The one production <see cref="ISteamPeerTransport"/>: Valve's Sockets API, reached only
    /// through the bridge. A record is released only after the datagrams still staged for it have
    /// been dropped, and every close is issued as <c>CloseConnectionChecked</c> with the record's
    /// token so a recycled handle cannot be closed by mistake.
    /// </summary>
    internal sealed class SteamSocketsTransport : ISteamPeerTransport, ITransport, IDisposable, IPeerConnectionProbe,
        IReadySendBatch, IPeerCongestionProbe, IPacketRecycler, IReceiveBacklogProbe
    {
        // EGM_ConnectionState is SDK-aligned: the in-progress states are positive, terminal
        // states negative or the closed/problem states.
        private const int StateNone = 0;
        /// <summary>
        /// In-progress states are 1 and 2 (IsConnectingState), Connected is 3, and IsTerminalState
        /// treats 4, 5 and -3 as terminal. FinWait and Linger fall in neither group, so
        /// CompleteTransition, RecomputeState and HasLivePeerForSteamId all pass over a record in
        /// those states.
        /// </summary>
        private const int StateConnecting = 1;
        private const int StateFindingRoute = 2;
        private const int StateConnected = 3;
        private const int StateClosedByPeer = 4;
        private const int StateProblemDetectedLocally = 5;
        private const int StateFinWait = -1;
        private const int StateLinger = -2;
        private const int StateDead = -3;

        // Game-defined end reasons handed to CloseConnection.
        private const int EndAppGeneric = 1000;
        /// <summary>
        /// EndReasonFor maps DisconnectReason.Timeout and ProtocolError to these two values and
        /// everything else to EndAppGeneric. A record that fails an ownership check is also
        /// reported with EndAppProtocolError.
        /// </summary>
        private const int EndAppProtocolError = 1001;
        private const int EndAppTimeout = 1002;

        /// <summary>
        /// Receive offers the bridge up to this many pinned slots per call, each backed by its own
        /// MaxDatagramBytes buffer. SetReceiveBatchLimit can lower the number actually offered.
        /// </summary>
        private const int ReceiveBatchSlots = 32;
        /// <summary>
        /// Sizes eventBuffer. PumpEvents asks the bridge for one event per call and writes it into
        /// the first element.
        /// </summary>
        private const int PumpBatchEvents = 32;
        /// <summary>
        /// Bounds the drain loop in PumpEvents. Events beyond 256 stay with the bridge until the
        /// next pump.
        /// </summary>
        private const int MaxEventsPerPump = 256;
        /// <summary>
        /// A connected, already-reported record is re-queried by reconciliation at most once per
        /// this interval. HandleEvent and ReconcileOwnedRecord push the next due time forward by
        /// it.
        /// </summary>
        private const double ConnectedReconcileIntervalSeconds = 1d;
        /// <summary>
        /// Example: a would-block at t=10.00 keeps IsPeerCongested true until t=10.25, unless a
        /// later sent message clears the streak first.
        /// </summary>
        private const double PeerCongestionHoldSeconds = 0.25;
        private const double PeerStatsIntervalSeconds = 1d;
        /// <summary>
        /// Hysteresis for QueueCongested. A sample above 100000 usec queue time or above 131072
        /// pending reliable bytes sets the flag. It clears only when both values drop below 50000
        /// and 65536. A sample of 70000 usec with 10000 bytes leaves the flag as it was.
        /// </summary>
        private const int PeerQueueTimePauseUsec = 100000;
        private const int PeerQueueTimeResumeUsec = 50000;
        private const long PeerPendingReliablePauseBytes = 131072L;
        private const long PeerPendingReliableResumeBytes = 65536L;
        /// <summary>
        /// Sizes the lane priority and weight arrays and the stats lane array. PollQueueStats
        /// clamps lanesReported to it.
        /// </summary>
        private const int StatsLaneCapacity = 8;
        /// <summary>
        /// When the queue holds this many events, Enqueue discards the oldest one before adding the
        /// new one.
        /// </summary>
        private const int EventQueueCapacity = 256;
        /// <summary>
        /// Equals long.MaxValue - 1. BeginListen refuses once the counter reaches it, so
        /// NextListenerTag's -value - 1 bottoms out at -long.MaxValue and cannot overflow.
        /// </summary>
        private const long MaxTag = 9223372036854775806L;
        /// <summary>
        /// TryAnchorReceiveClock rejects an anchor when the two managed clock reads around the
        /// native timestamp call are more than 0.25 s apart.
        /// </summary>
        private const double MaxReceiveClockSampleSeconds = 0.25;
        /// <summary>
        /// One past the byte range. Buckets 0 to 255 come from a header byte and 256 collects
        /// anything that fails parsing, which gives messageTraffic 257 rows.
        /// </summary>
        internal const int MalformedTrafficBucket = 256;
        internal const int DefaultMaxUnreliableStatePacketsPerFrame = 32;
        /// <summary>
        /// Compared with the remote identity type reported by the bridge. ClaimIncoming and
        /// TryGetOwnedInfo accept only this value.
        /// </summary>
        private const int IdentityTypeSteamId = 16;

        /// <summary>
        /// Sizes are computed once with Marshal.SizeOf and written into each struct's structSize
        /// field before a bridge call. SendEntrySize and SendResultEntrySize also offset the pinned
        /// array addresses in SendBatch.Submit.
        /// </summary>
        private static readonly int EventSize = Marshal.SizeOf(typeof(EgmNetEvent));
        private static readonly int SendEntrySize = Marshal.SizeOf(typeof(EgmNetSendEntry));
        private static readonly int SendRequestSize = Marshal.SizeOf(typeof(EgmNetSendRequest));
        private static readonly int SendResultEntrySize = Marshal.SizeOf(typeof(EgmNetSendResultEntry));
        private static readonly int SendResultSize = Marshal.SizeOf(typeof(EgmNetSendResult));
        private static readonly int ReceivedMessageSize = Marshal.SizeOf(typeof(EgmNetReceivedMessage));
        private static readonly int ReceiveRequestSize = Marshal.SizeOf(typeof(EgmNetReceiveRequest));
        private static readonly int ReceiveResultSize = Marshal.SizeOf(typeof(EgmNetReceiveResult));
        private static readonly int ListenRequestSize = Marshal.SizeOf(typeof(EgmNetListenRequest));
        private static readonly int ListenResultSize = Marshal.SizeOf(typeof(EgmNetListenResult));
        private static readonly int ConnectRequestSize = Marshal.SizeOf(typeof(EgmNetConnectRequest));
        private static readonly int ConnectResultSize = Marshal.SizeOf(typeof(EgmNetConnectResult));
        private static readonly int AcceptRequestSize = Marshal.SizeOf(typeof(EgmNetAcceptRequest));
        private static readonly int AcceptResultSize = Marshal.SizeOf(typeof(EgmNetAcceptResult));
        private static readonly int MessageCountersSize = Marshal.SizeOf(typeof(EgmNetMessageCounters));
        private static readonly int ConnectionInfoSize = Marshal.SizeOf(typeof(EgmNetConnectionInfo));
        private static readonly int ConnectionStatsSize = Marshal.SizeOf(typeof(EgmNetConnectionStats));

        /// <summary>
        /// contextToken is passed to every bridge call and must match an event's own token before
        /// HandleEvent uses it. clock returns seconds and is used for all timing here.
        /// </summary>
        private readonly EgmNetExports exports;
        private readonly ulong contextToken;
        private readonly Func<double> clock;

        /// <summary>
        /// Both maps point at the same PeerRecord objects. byNative serves events, receive and
        /// reconciliation, while byPeerId serves the PeerHandle-based API. Release removes an entry
        /// only if it still refers to the record being released.
        /// </summary>
        private readonly Dictionary<uint, PeerRecord> byNative = new Dictionary<uint, PeerRecord>();
        private readonly Dictionary<int, PeerRecord> byPeerId = new Dictionary<int, PeerRecord>();
        private readonly Queue<SteamPeerEvent> events = new Queue<SteamPeerEvent>();
        /// <summary>
        /// Packets copied out of the last receive batch and not yet handed out. Release and
        /// CloseAll release the ones that can no longer be delivered.
        /// </summary>
        private readonly Queue<ReceivedPacket> pendingPackets = new Queue<ReceivedPacket>();

        private readonly EgmNetEvent[] eventBuffer = new EgmNetEvent[PumpBatchEvents];
        /// <summary>
        /// Cached result of MessageTrafficDiagnostics and the clock time it was built at. It is
        /// rebuilt at most once per second.
        /// </summary>
        private string trafficDiagnostic;
        private double trafficDiagnosticAt;
        /// <summary>
        /// Per-bucket traffic totals. The envelope fields add the 36-byte wrapper size each time a
        /// wrapped inner message was recognised and counted under the inner bucket.
        /// </summary>
        internal struct MessageTraffic
        {
            public long BytesSent;
            public long BytesReceived;
            public long MessagesSent;
            public long MessagesReceived;
            public long EnvelopeBytesSent;
            public long EnvelopeBytesReceived;
        }
        /// <summary>
        /// One row per message bucket plus the malformed row at index 256.
        /// </summary>
        private readonly MessageTraffic[] messageTraffic = new MessageTraffic[MalformedTrafficBucket + 1];
        /// <summary>
        /// Scratch list of the six heaviest bucket indices, refilled on each diagnostics rebuild.
        /// -1 marks an empty rank.
        /// </summary>
        private readonly int[] trafficTop = new int[6];
        internal MessageTraffic GetMessageTraffic(int bucket)
        {
            // Valid buckets are 0 to 256. The struct is returned by value, so the caller's copy
            // does not follow later counts.
            if (bucket < 0 || bucket >= messageTraffic.Length) throw new ArgumentOutOfRangeException("bucket");
            return messageTraffic[bucket];
        }
        private static bool HasTrafficHeader(byte[] data, int offset, int count)
        {
            // Needs at least 8 bytes and a fixed 32-bit marker at the start, read in host byte
            // order by BitConverter.
            return count >= 8 &&
                BitConverter.ToUInt32(data, offset) == 0x4D475445u;
        }
        private void CountMessageTraffic(byte[] data, int offset, int count, bool sent)
        {
            // Traffic starts in the malformed bucket and moves out only if parsing succeeds. The
            // type byte at offset 4 picks the bucket.
            int bucket = MalformedTrafficBucket;
            int envelope = 0;
            if (HasTrafficHeader(data, offset, count))
            {
                bucket = data[offset + 4];
                // Type 15 wraps another message after a 36-byte prefix. The inner message is
                // counted only when the 16-bit length at offset 32 equals count - 36, the 16-bit
                // field at 34 is zero, byte 5 is a known scope, the payload has its own header and
                // the inner type is not 15 again. Example: count 100 gives payloadCount 64, which
                // must match the length field. The bucket then comes from the inner type byte and
                // 36 envelope bytes are added.
                if (bucket == 15)
                {
                    int payloadCount = count - 36;
                    int payload = offset + 36;
                    if (payloadCount >= 8 &&
                        BitConverter.ToUInt16(data, offset + 32) == payloadCount &&
                        BitConverter.ToUInt16(data, offset + 34) == 0 &&
                        WireProtocol.IsKnownScope(data[offset + 5]) &&
                        HasTrafficHeader(data, payload, payloadCount) &&
                        data[payload + 4] != 15)
                    {
                        bucket = data[payload + 4];
                        envelope = 36;
                    }
                    else bucket = MalformedTrafficBucket;
                }
            }
            // Direction only selects the column. Bucket and envelope logic are shared by sends and
            // receives.
            if (sent)
            {
                messageTraffic[bucket].BytesSent += count;
                messageTraffic[bucket].MessagesSent++;
                messageTraffic[bucket].EnvelopeBytesSent += envelope;
            }
            else
            {
                messageTraffic[bucket].BytesReceived += count;
                messageTraffic[bucket].MessagesReceived++;
                messageTraffic[bucket].EnvelopeBytesReceived += envelope;
            }
        }
        private double TrafficWeight(int bucket)
        {
            // Summed in double, so two very large long counts cannot overflow when ranking.
            return messageTraffic[bucket].BytesSent + (double)messageTraffic[bucket].BytesReceived;
        }
        private void AppendTraffic(StringBuilder text, string name, long received, long sent)
        {
            // Writes "name=received/sent," with received first. Each entry keeps its trailing
            // comma.
            text.Append(name).Append('=').Append(received.ToString(CultureInfo.InvariantCulture)).Append('/')
                .Append(sent.ToString(CultureInfo.InvariantCulture)).Append(',');
        }
        internal string MessageTrafficDiagnostics()
        {
            // A non-finite clock reading returns the last cached text, or "unavailable" if nothing
            // was cached yet.
            double now = clock();
            if (double.IsNaN(now) || double.IsInfinity(now)) return trafficDiagnostic ?? "unavailable";
            // The cache is reused only while now lies in [builtAt, builtAt + 1). A clock that
            // moved backwards forces a rebuild.
            if (trafficDiagnostic != null && now >= trafficDiagnosticAt &&
                now - trafficDiagnosticAt < 1d)
                return trafficDiagnostic;

            for (int i = 0; i < trafficTop.Length; i++) trafficTop[i] = -1;
            // Insertion into a descending top-six list. A bucket goes before the first empty rank
            // or the first rank with strictly smaller weight, later ranks shift down and the sixth
            // falls off. Ties keep the earlier bucket ahead. Example: weights A=50 then B=80 give
            // [B, A].
            for (int bucket = 0; bucket < MalformedTrafficBucket; bucket++)
            {
                double cost = TrafficWeight(bucket);
                if (cost <= 0) continue;
                for (int i = 0; i < trafficTop.Length; i++)
                {
                    // Buckets with zero weight were already skipped, so only buckets with traffic
                    // ever enter the list.
                    if (trafficTop[i] >= 0 && cost <= TrafficWeight(trafficTop[i])) continue;
                    for (int j = trafficTop.Length - 1; j > i; j--) trafficTop[j] = trafficTop[j - 1];
                    trafficTop[i] = bucket;
                    break;
                }
            }
            var text = new StringBuilder(768);
            long namedReceived = 0, namedSent = 0;
            for (int rank = 0; rank < trafficTop.Length; rank++)
            {
                int bucket = trafficTop[rank];
                // Ranks fill from the front, so the first -1 ends the list.
                if (bucket < 0) break;
                MessageTraffic row = messageTraffic[bucket];
                TransportOpcodePolicy policy;
                // Names come from the transport policy table, or MsgUnknown when the table has
                // none. The bucket is appended in two hex digits, so bucket 10 shows as "@0A".
                string label = EtgMultiplayerTransportPolicy.TryGet((byte)bucket, out policy)
                    ? policy.Name : "MsgUnknown";
                AppendTraffic(text, label + "@" + bucket.ToString("X2", CultureInfo.InvariantCulture),
                    row.BytesReceived, row.BytesSent);
                namedReceived += row.BytesReceived;
                namedSent += row.BytesSent;
            }
            MessageTraffic malformed = messageTraffic[MalformedTrafficBucket];
            AppendTraffic(text, "malformed", malformed.BytesReceived, malformed.BytesSent);
            // Transport-wide totals minus the listed buckets and the malformed row. This covers
            // every bucket outside the top six.
            AppendTraffic(text, "other", BytesReceived - namedReceived - malformed.BytesReceived,
                BytesSent - namedSent - malformed.BytesSent);
            trafficDiagnostic = text.ToString();
            trafficDiagnosticAt = now;
            return trafficDiagnostic;
        }
        /// <summary>
        /// Grown by ReconcileOwnedRecords when more records exist than it can hold. It is not
        /// shrunk.
        /// </summary>
        private uint[] reconciliationHandles = new uint[8];
        // Reused by PollQueueStats. Never handed out, so reuse is safe.
        private EgmNetConnectionStats statsScratch;
        /// <summary>
        /// Filled once in the constructor from the transport policy. The same arrays go into every
        /// connect and accept request as the lane configuration.
        /// </summary>
        private readonly int[] lanePriorities = new int[StatsLaneCapacity];
        private readonly ushort[] laneWeights = new ushort[StatsLaneCapacity];
        private int laneCount;

        /// <summary>
        /// The slot array is pinned as a whole and each buffer has its own pin, so the bridge can
        /// write into them by address. Dispose frees every pin.
        /// </summary>
        private readonly EgmNetReceivedMessage[] receiveSlots = new EgmNetReceivedMessage[ReceiveBatchSlots];
        private readonly byte[][] receiveBuffers = new byte[ReceiveBatchSlots][];
        private readonly GCHandle[] receiveBufferPins = new GCHandle[ReceiveBatchSlots];
        private readonly GCHandle slotsPin;
        /// <summary>
        /// Number of slots offered per receive call, kept between 0 and ReceiveBatchSlots by
        /// SetReceiveBatchLimit.
        /// </summary>
        private int receiveBatchLimit = ReceiveBatchSlots;
        private readonly ReceivedPacketPool packetPool = new ReceivedPacketPool();

        // One-packet wrapper over TrySendBatch. Cleared after every call, so nothing of a
        // packet stays pinned between calls.
        private readonly SteamSocketSend[] singleSend = new SteamSocketSend[1];

        /// <summary>
        /// Holds the pinned entry and result arrays reused by every send chunk.
        /// </summary>
        private readonly SendBatch sendBatch;

        private string lastError = "";
        private int maxUnreliableStatePacketsPerFrame = DefaultMaxUnreliableStatePacketsPerFrame;

        /// <summary>
        /// Native handles, where 0 means none. BeginListen opens the listener. EnsurePollGroup
        /// creates the poll group on the first listen or connect, and CloseAll closes both.
        /// </summary>
        private uint listener;
        private uint pollGroup;
        /// <summary>
        /// NextListenerTag yields -2, -3 and so on. ClaimIncoming accepts only a connection whose
        /// native user data is below -1, the range these tags occupy, while outbound and claimed
        /// connection tokens are positive.
        /// </summary>
        private long listenerTag;
        private long listenerTagCounter;
        /// <summary>
        /// Operation generation from the last BeginListen or BeginConnect call. Claimed incoming
        /// records inherit it and events report it.
        /// </summary>
        private long operation;
        private ulong eventSequence;
        /// <summary>
        /// Incremented for each send entry that reaches a bridge call, and used as that entry's
        /// tag.
        /// </summary>
        private long sendTag;
        private bool disposed;
        /// <summary>
        /// True only while CloseAll runs. Listen, connect and accept calls refuse during that time.
        /// </summary>
        private bool closingAll;
        /// <summary>
        /// Where the next bounded reconciliation slice starts in the handle snapshot.
        /// </summary>
        private int reconciliationCursor;
        /// <summary>
        /// Incremented at the start of each PumpEvents call. Records are stamped with it when their
        /// ownership is queried, and received packets with the value current when they were staged.
        /// </summary>
        private long pumpSerial;
        /// <summary>
        /// Set by SetTransportFatal and never cleared in this class. PumpEvents, Receive and sends
        /// refuse from then on.
        /// </summary>
        private bool transportFatal;
        private TransportState state;

        /// <summary>
        /// Maps native microsecond receive times onto the managed clock. It is set once by
        /// TryAnchorReceiveClock and never re-anchored.
        /// </summary>
        private bool receiveClockAnchored;
        private double receiveClockOffsetSeconds;

        /// <summary>
        /// Values stored by SetConnectionPolicy and copied into later listen and connect requests.
        /// </summary>
        private int minSendRate;
        private int maxSendRate;
        private bool allowOutboundIce;

        // Diagnostics; never consulted for policy.
        public long EventsPumped;
        public long EventsStale;
        /// <summary>Records whose queried native identity matched and whose state was applied.</summary>
        public long EventsReconciled;
        public long EventsContradicted;
        public long EventsWithoutUserData;
        /// <summary>Snapshot values that disagreed with native identity and were ignored.</summary>
        public long EventsSnapshotDiverged;
        /// <summary>
        /// Counts events discarded by Enqueue when the queue was full. GetStats reports it
        /// truncated to int.
        /// </summary>
        public long EventsDropped;
        public long IncomingObserved;
        public long AcceptCalls;
        public long AcceptFailures;
        public long SendsAttempted;
        public long SendsSent;
        public long SendsFailed;
        public long SendsNotConnected;
        public long SendsInvalidPackets;
        public long SendsWouldBlock;
        public long SendsDropped;
        public long SendsNotAttempted;
        public long StateRateCapDrops;
        public long LastSdkSendResult;
        public long ReceiveCalls;
        public long ReceiveMessagesReceived;
        public long ReceiveTruncated;
        public long ReceiveRefused;
        public long OwnershipMismatches;
        public long BridgeErrors;
        /// <summary>
        /// Clock time in milliseconds after the last DrainEvents call.
        /// </summary>
        public long LastCallbackPumpMs;
        public long MessagesSent;
        public long MessagesReceived;
        public long BytesSent;
        public long BytesReceived;
        public long MessagesDelivered;
        public long TimestampAnchors;
        public long TimestampMissing;
        public long TimestampFuture;
        public long TimestampWideSamples;
        /// <summary>Peer-stat polls attempted (at most one per peer per second).
        /// Diagnostics; never consulted for policy.</summary>
        public long PeerStatsPolls;
        public long PeerStatsFailures;
        public long PeerStatsCongestedSamples;

        internal SteamSocketsTransport(EgmNetExports exports, ulong contextToken, Func<double> clock)
        {
            // A zero context token is refused because every bridge call and event filter depends
            // on it.
            if (exports == null) throw new ArgumentNullException("exports");
            if (clock == null) throw new ArgumentNullException("clock");
            if (contextToken == 0) throw new ArgumentException("contextToken must be the bridge's context token", "contextToken");
            this.exports = exports;
            this.contextToken = contextToken;
            this.clock = clock;

            // FillLanes returns the number of lanes it filled. That count is sent with connect and
            // accept requests and bounds the lane numbers accepted in received messages.
            laneCount = EtgMultiplayerTransportPolicy.FillLanes(lanePriorities, laneWeights);
            // The stats scratch gets its arrays once, so PollQueueStats can reuse one struct for
            // every poll. lanesRequested tells the bridge how many lane entries to fill.
            statsScratch.lanes = new EgmNetLaneStats[StatsLaneCapacity];
            statsScratch.detail = new byte[512];
            statsScratch.lanesRequested = laneCount;

            for (int i = 0; i < ReceiveBatchSlots; i++)
            {
                // Each slot gets a buffer of MaxDatagramBytes (1200). The buffer is pinned for the
                // transport's lifetime, and Dispose frees the pin.
                receiveBuffers[i] = new byte[MaxDatagramBytes];
                receiveBufferPins[i] = GCHandle.Alloc(receiveBuffers[i], GCHandleType.Pinned);
            }
            slotsPin = GCHandle.Alloc(receiveSlots, GCHandleType.Pinned);
            sendBatch = new SendBatch();
        }

        public SteamBackendKind Backend
        {
            get { return SteamBackendKind.Sockets; }
        }

        public int MaxDatagramBytes
        {
            // The same 1200-byte limit bounds outgoing packets in RejectSend and received message
            // lengths in Receive.
            get { return 1200; }
        }

        public TransportState State
        {
            get { return state; }
        }

        public string LastError
        {
            get { return lastError; }
        }

        /// <summary>
        /// True once this instance's native slot or native result state is no longer trusted.
        /// </summary>
        internal bool HasFatalError
        {
            // Once true it stays true, since nothing in this class clears transportFatal.
            get { return transportFatal; }
        }

        /// <summary>Send-rate bounds and outbound ICE permission. Takes effect at the next
        /// listen or connect.</summary>
        internal void SetConnectionPolicy(int minBytesPerSecond, int maxBytesPerSecond, bool allowIce)
        {
            // Only affects later BeginListen and BeginConnect calls. allowIce applies to outbound
            // connects; accepts take their own allowIce argument.
            minSendRate = minBytesPerSecond;
            maxSendRate = maxBytesPerSecond;
            allowOutboundIce = allowIce;
        }

        // ISteamPeerTransport -------------------------------------------------

        public bool BeginListen(int virtualPort, long operation, out string error)
        {
            // Checks run in order: disposed, faulted, closing, already listening, tags exhausted.
            // Only the tag-exhaustion refusal also records lastError. The poll group is created
            // first so Receive has a source once the listener exists.
            error = "";
            if (disposed) { error = "transport is disposed"; return false; }
            if (transportFatal) { error = "the transport is faulted: " + lastError; return false; }
            if (closingAll) { error = "the transport is closing; no new listener is accepted"; return false; }
            if (listener != 0) { error = "a listener is already open on this transport"; return false; }
            if (listenerTagCounter >= MaxTag)
            {
                error = "listener tags are exhausted; the transport must not wrap around (plan 6.2)";
                lastError = error;
                return false;
            }
            if (!EnsurePollGroup(out error)) return false;

            this.operation = operation;
            // The tag is consumed even if the bridge call below fails, so each attempt uses a
            // fresh negative tag.
            listenerTag = NextListenerTag();

            var request = new EgmNetListenRequest();
            request.structSize = (uint)ListenRequestSize;
            // Every request in this class declares ABI version 5 and carries its struct size.
            request.abiVersion = 5u;
            request.contextToken = contextToken;
            request.virtualPort = virtualPort;
            request.listenerTag = listenerTag;
            request.minBytesPerSecond = minSendRate;
            request.maxBytesPerSecond = maxSendRate;

            var result = new EgmNetListenResult();
            result.structSize = (uint)ListenResultSize;

            int code = exports.EgmNet_CreateListenSocketP2P(ref request, ref result);
            // On failure listener stays 0, so the caller may try again. Describe also stores the
            // message in lastError.
            if (code != 0)
            {
                BridgeErrors++;
                error = Describe("CreateListenSocketP2P", code, result.detail);
                lastError = error;
                return false;
            }
            // A zero handle with a success code is treated as failure without counting a bridge
            // error.
            if (result.listener == 0)
            {
                error = "the bridge reported OK without a listener handle";
                lastError = error;
                return false;
            }

            listener = result.listener;
            // A nonzero listener makes RecomputeState report Listening regardless of connection
            // states.
            RecomputeState();
            return true;
        }

        public bool BeginConnect(ulong steamId, int virtualPort, long operation, long attempt,
            out PeerHandle peer, out string error)
        {
            // Allocates a fresh token before connecting. The token becomes the connection's native
            // user data and the record's identity for all later ownership checks.
            peer = default(PeerHandle);
            error = "";
            if (disposed) { error = "transport is disposed"; return false; }
            if (transportFatal) { error = "the transport is faulted: " + lastError; return false; }
            if (steamId == 0) { error = "a connect attempt needs a SteamID"; return false; }
            if (closingAll) { error = "the transport is closing; no new attempt is accepted"; return false; }
            if (!EnsurePollGroup(out error)) return false;

            ulong token = 0;
            int tokenCode = exports.EgmNet_AllocateConnectionToken(contextToken, ref token);
            // A zero token is refused like a bridge error, because zero means "no token" in
            // TryGetOwnedInfo.
            if (tokenCode != 0 || token == 0)
            {
                BridgeErrors++;
                error = Describe("AllocateConnectionToken", tokenCode, null);
                return false;
            }
            this.operation = operation;

            var request = new EgmNetConnectRequest();
            request.structSize = (uint)ConnectRequestSize;
            request.abiVersion = 5u;
            request.contextToken = contextToken;
            request.remoteSteamId = steamId;
            request.virtualPort = virtualPort;
            // checked conversion throws OverflowException if the token exceeds long.MaxValue.
            // Example: token 7 is sent as tag 7.
            request.connectionTag = checked((long)token);
            request.minBytesPerSecond = minSendRate;
            request.maxBytesPerSecond = maxSendRate;
            request.allowIce = allowOutboundIce ? (byte)1 : (byte)0;
            request.lanes.laneCount = laneCount;
            request.lanes.lanePriorities = lanePriorities;
            request.lanes.laneWeights = laneWeights;
            // Giving the poll group here lets Receive read this connection's messages through the
            // group.
            request.lanes.pollGroup = (int)pollGroup;

            var result = new EgmNetConnectResult();
            result.structSize = (uint)ConnectResultSize;

            int code = exports.EgmNet_ConnectP2P(ref request, ref result);
            // On failure no record is created, and the allocated token is simply not used.
            if (code != 0 || result.connection == 0)
            {
                BridgeErrors++;
                error = Describe("ConnectP2P", code, result.detail);
                lastError = error;
                return false;
            }

            // The record enters both maps with a new peer id and is marked Connecting locally. The
            // Connected event comes only when a pump sees the native state change.
            var record = NewRecord(result.connection, token, operation, attempt, steamId, outbound: true);
            record.Listener = 0;
            record.State = StateConnecting;
            peer = record.Peer;
            RecomputeState();
            return true;
        }

        /// <summary>
        /// Drains bridge events one at a time until none remain or 256 are handled, then updates
        /// queue stats, reconciles records and recomputes the state. A bridge error or an invalid
        /// count latches the fatal state and skips the remaining steps.
        /// </summary>
        public void PumpEvents()
        {
            if (disposed) return;
            if (transportFatal) return;
            pumpSerial++;

            int iterations = 0;
            while (iterations < MaxEventsPerPump)
            {
                // structSize is reset every iteration. endDebug is replaced if missing or not 128
                // bytes, so each call hands the bridge a buffer of the expected length.
                eventBuffer[0].structSize = (uint)EventSize;
                if (eventBuffer[0].endDebug == null || eventBuffer[0].endDebug.Length != 128)
                {
                    eventBuffer[0].endDebug = new byte[128];
                }

                int count = 0;
                int code = exports.EgmNet_DrainEvents(contextToken, ref eventBuffer[0], 1, ref count);
                // Example: a clock of 12.3456 s gives 12345 ms.
                LastCallbackPumpMs = (long)(clock() * 1000.0);
                if (code != 0)
                {
                    BridgeErrors++;
                    SetTransportFatal(Describe("DrainEvents", code, null));
                    return;
                }
                // Only 0 or 1 is valid when one event was requested. Any other count marks the
                // bridge results as untrusted and faults the transport.
                if (count < 0 || count > 1)
                {
                    BridgeErrors++;
                    SetTransportFatal("DrainEvents returned an invalid count: " + count);
                    return;
                }
                if (count == 0) break;

                HandleEvent(ref eventBuffer[0]);
                iterations++;
                EventsPumped++;
                // HandleEvent can fault the transport through a failed close, which ends the pump
                // at once.
                if (transportFatal) return;
            }

            // After events: sample peer queue stats, then retire records whose native handle
            // silently disappeared and apply state no event carried.
            RefreshPeerQueueStats();
            ReconcileOwnedRecords();
            RecomputeState();
        }

        public bool TryDequeueEvent(out SteamPeerEvent value)
        {
            // Events come out in the order Enqueue added them, minus any dropped by overflow.
            if (events.Count == 0)
            {
                value = default(SteamPeerEvent);
                return false;
            }
            value = events.Dequeue();
            return true;
        }

        public bool TryAcceptIncoming(PeerHandle peer, out string error)
        {
            return TryAcceptIncoming(peer, false, out error);
        }

        internal bool TryAcceptIncoming(PeerHandle peer, bool allowIce, out string error)
        {
            // An accept goes through only for an inbound record that is not yet accepted, not
            // closed, still owned and still connecting. The ownership refresh can itself release
            // the record and queue a Failed or Disconnected event.
            error = "";
            if (disposed || transportFatal) { error = "transport is unavailable"; return false; }
            if (closingAll) { error = "the transport is closing; no new inbound request is accepted"; return false; }
            PeerRecord record;
            if (!TryGetRecord(peer, out record)) { error = "no such peer"; return false; }
            if (record.Outbound) { error = "this peer is an outbound attempt, not an inbound request"; return false; }
            if (record.Accepted) { error = "this inbound request was already accepted"; return false; }
            if (record.CloseIssued || record.Released) { error = "this inbound request is already closed"; return false; }
            if (!RefreshOwnershipForOperation(record)) { error = "incoming connection ownership is no longer valid"; return false; }
            if (!IsConnectingState(record.State))
            {
                error = "the inbound request is not waiting for a decision (state=" + record.State + ")";
                return false;
            }

            AcceptCalls++;
            var request = new EgmNetAcceptRequest();
            request.structSize = (uint)AcceptRequestSize;
            request.abiVersion = 5u;
            request.contextToken = contextToken;
            request.connection = record.Native;
            request.allowIce = allowIce ? (byte)1 : (byte)0;
            // The record's token goes along as expectedToken, so the bridge can compare it with
            // the connection's registered token.
            request.expectedToken = record.Token;
            request.lanes.laneCount = laneCount;
            request.lanes.lanePriorities = lanePriorities;
            request.lanes.laneWeights = laneWeights;
            request.lanes.pollGroup = (int)pollGroup;

            var result = new EgmNetAcceptResult();
            result.structSize = (uint)AcceptResultSize;

            int code = exports.EgmNet_AcceptConnection(ref request, ref result);
            if (code != 0 || result.accepted == 0)
            {
                AcceptFailures++;
                BridgeErrors++;
                error = Describe("AcceptConnection", code, result.detail);
                lastError = error;
                return false;
            }
            // Accepted only marks the local decision. State stays connecting until a pump reports
            // Connected, which CompleteTransition then allows because Accepted is set.
            record.Accepted = true;
            return true;
        }

        public bool TryGetSteamId(PeerHandle peer, out ulong steamId)
        {
            steamId = 0;
            PeerRecord record;
            if (!TryGetRecord(peer, out record)) return false;
            // A SteamID of 0 means unknown, so the call returns false rather than a zero ID.
            if (record.SteamId == 0) return false;
            steamId = record.SteamId;
            return true;
        }

        public bool IsPeerConnected(PeerHandle peer)
        {
            PeerRecord record;
            if (!TryGetRecord(peer, out record)) return false;
            // Reads the cached state from the last pump or ownership refresh without querying the
            // bridge.
            return record.State == StateConnected;
        }

        /// <summary>
        /// True while the peer's queue-congestion flag is set, or while a would-block was
        /// seen within the hold window.
        /// </summary>
        public bool IsPeerCongested(PeerHandle peer)
        {
            // Example: the queue flag is clear, the streak is 3 and the last would-block came 0.1
            // s ago, so the peer reads as congested. At 0.3 s it would not.
            PeerRecord record;
            if (!TryGetRecord(peer, out record)) return false;
            if (record.QueueCongested) return true;
            if (record.WouldBlockStreak <= 0) return false;
            return clock() - record.LastWouldBlockSeconds < PeerCongestionHoldSeconds;
        }

        /// <summary>Per-peer cap of droppable unreliable state packets per outbound frame;
        /// 0 disables the cap.</summary>
        internal int MaxUnreliableStatePacketsPerFrame
        {
            get { return maxUnreliableStatePacketsPerFrame; }
            // Negative values are stored as 0, which turns the cap off.
            set { maxUnreliableStatePacketsPerFrame = value < 0 ? 0 : value; }
        }

        /// <summary>
        /// Unreliable state drop counters for a peer's last frame and lifetime.
        /// </summary>
        internal bool TryGetPeerStateDropStats(PeerHandle peer, out int lastFrameDrops,
            out long totalDrops)
        {
            // lastFrameDrops holds the counter moved aside by the most recent FlushFrame.
            // totalDrops counts all drops, including the current frame's.
            PeerRecord record;
            if (!TryGetRecord(peer, out record))
            {
                lastFrameDrops = 0;
                totalDrops = 0;
                return false;
            }
            lastFrameDrops = record.UnreliableStateDroppedLastFrame;
            totalDrops = record.UnreliableStateDroppedTotal;
            return true;
        }

        /// <summary>
        /// The peer's last native queue-time sample. Returns false until a sample at or after
        /// <paramref name="notBeforeSeconds"/> exists.
        /// </summary>
        internal bool TryGetPeerQueueStats(PeerHandle peer, out int queueTimeUsec,
            out long pendingReliableBytes, out long sentUnackedReliableBytes,
            double notBeforeSeconds = double.NegativeInfinity)
        {
            // Fails until a poll has succeeded, or when the last success predates
            // notBeforeSeconds. Example: notBefore 10.0 with the last success at 9.5 returns
            // false.
            queueTimeUsec = 0;
            pendingReliableBytes = 0;
            sentUnackedReliableBytes = 0;
            PeerRecord record;
            if (!TryGetRecord(peer, out record) ||
                !record.StatsValid || record.LastSuccessfulStatsSeconds < notBeforeSeconds) return false;
            queueTimeUsec = record.QueueTimeUsec;
            pendingReliableBytes = record.PendingReliableBytes;
            sentUnackedReliableBytes = record.SentUnackedReliableBytes;
            return true;
        }

        /// <summary>
        /// Samples each connection's queue stats at most once per second. Runs after event
        /// processing completes.
        /// </summary>
        private void RefreshPeerQueueStats()
        {
            // A new record starts with LastStatsSeconds at negative infinity, so it is polled on
            // its first pump. A failed poll still advances the time, so failures retry after one
            // second.
            double now = clock();
            foreach (PeerRecord record in byNative.Values)
            {
                if (now - record.LastStatsSeconds < PeerStatsIntervalSeconds) continue;
                PollQueueStats(record, now);
            }
        }

        private void PollQueueStats(PeerRecord record, double now)
        {
            // The poll time is recorded before the call, so a failing connection is not retried
            // within the interval.
            record.LastStatsSeconds = now;
            statsScratch.structSize = (uint)ConnectionStatsSize;
            statsScratch.contextToken = contextToken;
            statsScratch.connection = record.Native;
            int code = exports.EgmNet_GetConnectionStats(contextToken, record.Native, ref statsScratch);
            PeerStatsPolls++;
            // A sample counts only if the call succeeded, the connection exists and the realtime
            // stats were filled. Otherwise the previous values stay in place.
            if (code != 0 || statsScratch.exists == 0 || statsScratch.realtimeOk == 0)
            {
                PeerStatsFailures++;
                return;
            }

            // Clamped to 0..8 so a bad count from the bridge cannot index past the lane array.
            int lanesReported = statsScratch.lanesReported;
            if (lanesReported < 0) lanesReported = 0;
            if (lanesReported > StatsLaneCapacity) lanesReported = StatsLaneCapacity;
            // Uses the worst lane's queue time, or the connection-wide figure when no lanes are
            // reported. Example: lanes at 30000 and 120000 usec give 120000, which sets the
            // congestion flag.
            long queueTime = 0;
            for (int i = 0; i < lanesReported; i++)
            {
                if (statsScratch.lanes[i].queueTimeUsec > queueTime)
                    queueTime = statsScratch.lanes[i].queueTimeUsec;
            }
            if (lanesReported == 0) queueTime = statsScratch.queueTimeUsec;

            record.StatsValid = true;
            record.LastSuccessfulStatsSeconds = now;
            // Clamped so a very large native value cannot wrap when narrowed to int.
            record.QueueTimeUsec = queueTime > int.MaxValue ? int.MaxValue : (int)queueTime;
            record.PendingReliableBytes = statsScratch.pendingReliable;
            record.SentUnackedReliableBytes = statsScratch.sentUnackedReliable;
            if (record.QueueTimeUsec > PeerQueueTimePauseUsec ||
                record.PendingReliableBytes > PeerPendingReliablePauseBytes)
                record.QueueCongested = true;
            else if (record.QueueTimeUsec < PeerQueueTimeResumeUsec &&
                record.PendingReliableBytes < PeerPendingReliableResumeBytes)
                record.QueueCongested = false;
            // Counts samples taken while the flag is set, including ones where hysteresis kept it
            // set.
            if (record.QueueCongested) PeerStatsCongestedSamples++;
        }

        internal bool HasLivePeerForSteamId(ulong steamId, out PeerHandle existing)
        {
            return HasLivePeerForSteamId(steamId, default(PeerHandle), out existing);
        }

        /// <summary>Returns an existing live peer for the same SteamID, ignoring one excluded
        /// handle so the endpoint can reject a duplicate before enrolling that handle.</summary>
        internal bool HasLivePeerForSteamId(ulong steamId, PeerHandle excludedPeer,
            out PeerHandle existing)
        {
            // A live peer is one that is not released or closed, not the excluded handle, has the
            // same SteamID and is connected or connecting. A zero SteamID never matches.
            existing = default(PeerHandle);
            if (steamId == 0) return false;
            foreach (PeerRecord record in byNative.Values)
            {
                if (record.Released || record.CloseIssued || record.Peer.Equals(excludedPeer) ||
                    record.SteamId != steamId) continue;
                if (record.State != StateConnected && !IsConnectingState(record.State)) continue;
                existing = record.Peer;
                return true;
            }
            return false;
        }

        public void CloseAll(DisconnectReason reason)
        {
            // closingAll blocks new listen, connect and accept calls during the teardown below,
            // and the finally block clears it even if a step throws.
            if (disposed) return;
            closingAll = true;
            try
            {
                // Queued events are discarded before the records close. The closes here do not
                // enqueue new ones.
                events.Clear();

                // Copies the records first, because closing removes them from byNative while they
                // would otherwise be enumerated.
                var records = new List<PeerRecord>(byNative.Values);
                for (int i = 0; i < records.Count; i++) CloseRecord(records[i], reason);

                // Listener before poll group.
                if (listener != 0)
                {
                    // If the close fails the handle is kept and a bridge error is counted. A later
                    // CloseAll tries again.
                    int code = exports.EgmNet_CloseListenSocket(contextToken, listener);
                    if (code == 0) listener = 0;
                    else BridgeErrors++;
                }
                if (pollGroup != 0)
                {
                    int code = exports.EgmNet_DestroyPollGroup(contextToken, pollGroup);
                    if (code == 0) pollGroup = 0;
                    else BridgeErrors++;
                }
                while (pendingPackets.Count > 0) pendingPackets.Dequeue().Release();
            }
            finally
            {
                closingAll = false;
            }
            RecomputeState();
        }

        public SteamTransportStats GetStats()
        {
            // Builds a fresh snapshot per call. If the bridge counter query fails, the buffer
            // fields stay zero and a bridge error is counted.
            var stats = new SteamTransportStats();
            stats.Backend = SteamBackendKind.Sockets;
            stats.State = state;
            stats.Listening = listener != 0 ? 1 : 0;
            stats.Connections = CountRecords(StateConnected);
            stats.IncomingPending = CountIncomingPending();
            stats.EventsQueued = events.Count;
            stats.EventsDropped = (int)EventsDropped;
            stats.LastCallbackPumpMs = LastCallbackPumpMs;
            stats.MessagesSent = MessagesSent;
            stats.MessagesReceived = MessagesReceived;
            stats.BytesSent = BytesSent;
            stats.BytesReceived = BytesReceived;

            var counters = new EgmNetMessageCounters();
            counters.structSize = (uint)MessageCountersSize;
            int code = exports.EgmNet_GetMessageCounters(ref counters);
            if (code == 0)
            {
                stats.DoubleFreeCallbacks = (int)counters.doubleFreeDetected;
                stats.LiveBuffers = (int)counters.liveBuffers;
            }
            else
            {
                BridgeErrors++;
            }
            return stats;
        }

        public void Close(PeerHandle peer, DisconnectReason reason)
        {
            PeerRecord record;
            // Unknown or already released handles are ignored.
            if (!TryGetRecord(peer, out record)) return;
            CloseRecord(record, reason);
            RecomputeState();
        }

        // IReceiveSource --------------------------------------------------------

        internal int StagingCapacity
        {
            // The number of receive slots that exist, independent of the current batch limit.
            get { return ReceiveBatchSlots; }
        }

        internal int StagedCount
        {
            get { return pendingPackets.Count; }
        }

        public bool HasPendingReceive
        {
            get { return StagedCount > 0; }
        }
        internal int ReceiveBatchLimit
        {
            get { return receiveBatchLimit; }
        }
        internal void SetReceiveBatchLimit(int limit)
        {
            // Clamped to 0..ReceiveBatchSlots. At 0, Receive returns Empty without calling the
            // bridge once staging is empty.
            if (limit < 0) limit = 0;
            if (limit > ReceiveBatchSlots) limit = ReceiveBatchSlots;
            receiveBatchLimit = limit;
        }

        /// <summary>
        /// Hands out one received packet, staging a whole batch from the bridge when nothing is
        /// staged. Packets are pooled copies; the caller must release every packet it gets and
        /// must not hold it afterwards.
        /// </summary>
        public ReceiveResult Receive(out ReceivedPacket packet)
        {
            // Returns at most one packet per call. A staged packet is taken first; a fresh batch
            // is requested only when staging is empty, and the first packet staged from it is
            // returned.
            packet = null;
            if (disposed) { ReceiveRefused++; return ReceiveResult.Fatal; }
            if (transportFatal) { ReceiveRefused++; return ReceiveResult.Fatal; }

            // Packets staged by an earlier batch are judged against the current connection
            // set before they are handed over.
            ReceivedPacket staged;
            if (pendingPackets.Count > 0)
            {
                staged = pendingPackets.Dequeue();
                // A staged packet that is no longer current is released and reported as Rejected
                // rather than skipped, so the caller sees one result per call and calls again for
                // the next packet.
                if (IsCurrentReceivedPacket(staged))
                {
                    packet = staged;
                    MessagesDelivered++;
                    return ReceiveResult.Packet;
                }
                staged.Release();
                ReceiveRefused++;
                return transportFatal ? ReceiveResult.Fatal : ReceiveResult.Rejected;
            }
            if (receiveBatchLimit <= 0)
                return ReceiveResult.Empty;
            // Without a poll group there is nothing to read from, for example before any listen or
            // connect or after CloseAll, and the call reports Fatal.
            if (pollGroup == 0)
            {
                ReceiveRefused++;
                return ReceiveResult.Fatal;
            }
            // The clock is anchored before the call so the timestamps in this batch can be mapped.
            TryAnchorReceiveClock();

            ReceiveCalls++;
            var request = new EgmNetReceiveRequest();
            request.structSize = (uint)ReceiveRequestSize;
            request.abiVersion = 5u;
            request.contextToken = contextToken;
            // Connection 0 with a poll group asks for messages from every connection in the group.
            request.connection = 0;
            request.pollGroup = pollGroup;
            request.messages = slotsPin.AddrOfPinnedObject();
            int capacity = receiveBatchLimit;
            request.slotCount = capacity;
            // Only the slots being offered are reset, and each points at its own pinned buffer.
            for (int i = 0; i < capacity; i++)
            {
                receiveSlots[i].structSize = (uint)ReceivedMessageSize;
                receiveSlots[i].capacity = receiveBuffers[i].Length;
                receiveSlots[i].data = receiveBufferPins[i].AddrOfPinnedObject();
                receiveSlots[i].size = 0;
                receiveSlots[i].copied = 0;
                receiveSlots[i].truncated = 0;
                receiveSlots[i].connection = 0;
                receiveSlots[i].lane = 0;
                receiveSlots[i].flags = 0;
            }

            var result = new EgmNetReceiveResult();
            result.structSize = (uint)ReceiveResultSize;

            int code = exports.EgmNet_ReceiveMessages(ref request, ref result);
            if (code != 0)
            {
                BridgeErrors++;
                lastError = Describe("ReceiveMessages", code, result.detail);
                return ReceiveResult.Fatal;
            }

            // Every received message must also have been released by the bridge; a mismatch
            // is fatal.
            long received = result.messagesReceived;
            if (received > 0) ReceiveMessagesReceived += received;
            // The bridge must release exactly as many messages as it received. Any difference
            // faults the transport because message buffer ownership is no longer known.
            if (result.messagesReleased != result.messagesReceived)
            {
                OwnershipMismatches++;
                SetTransportFatal("ReceiveMessages released " + result.messagesReleased + " of "
                    + result.messagesReceived + " messages");
                return ReceiveResult.Fatal;
            }

            // Stage every deliverable message into pooled copies before any is handed out.
            int delivered = (int)received;
            // The reported count is clamped to 0..capacity before it indexes the slots.
            if (delivered > capacity) delivered = capacity;
            if (delivered < 0) delivered = 0;

            for (int i = 0; i < delivered; i++)
            {
                int length = receiveSlots[i].copied;
                PeerRecord record = null;
                bool laneValid = receiveSlots[i].lane >= 0 && receiveSlots[i].lane < laneCount;
                // A message is kept only if it was not truncated, its length is 1..1200 and equals
                // the full size, its lane is known, and its connection is a live, connected,
                // outbound or accepted record whose token matches the message's user data.
                // Example: 900 bytes copied of a 1400-byte message fails the length check and is
                // refused.
                bool deliver = receiveSlots[i].truncated == 0 &&
                    length > 0 &&
                    length <= MaxDatagramBytes &&
                    length == receiveSlots[i].size &&
                    laneValid &&
                    byNative.TryGetValue(receiveSlots[i].connection, out record) &&
                    !record.Released &&
                    !record.CloseIssued &&
                    record.State == StateConnected &&
                    (record.Outbound || record.Accepted) &&
                    receiveSlots[i].connectionUserData > 0 &&
                    receiveSlots[i].connectionUserData == unchecked((long)record.Token);
                if (!deliver)
                {
                    if (receiveSlots[i].truncated != 0) ReceiveTruncated++;
                    ReceiveRefused++;
                    continue;
                }

                // Copied into a pooled packet, because the pinned receive buffers are overwritten
                // by the next batch.
                ReceivedPacket stored = packetPool.Rent(length);
                byte[] storage = stored.buffer;
                Array.Copy(receiveBuffers[i], 0, storage, 0, length);
                stored.sender = null;
                stored.peer = record.Peer;
                stored.connectionToken = record.Token;
                // The pump serial lets IsCurrentReceivedPacket skip a native query for packets
                // staged in the current pump.
                stored.receivePumpSerial = pumpSerial;
                stored.lane = receiveSlots[i].lane;
                stored.synthetic = false;
                stored.receivedAt = ReceiveTimestamp(receiveSlots[i].timeReceivedUsec);
                stored.offset = 0;
                stored.count = length;

                pendingPackets.Enqueue(stored);
                MessagesReceived++;
                BytesReceived += length;
                // Traffic is counted when a message is staged, whether or not it is later handed
                // out.
                CountMessageTraffic(storage, 0, length, false);
            }

            if (pendingPackets.Count > 0)
            {
                // The first staged packet goes out now and the rest wait in pendingPackets for
                // later calls.
                packet = pendingPackets.Dequeue();
                MessagesDelivered++;
                return ReceiveResult.Packet;
            }
            // A batch whose every message was refused is distinguished from genuine emptiness.
            if (delivered > 0) return ReceiveResult.Rejected;
            return ReceiveResult.Empty;
        }

        internal bool IsCurrentReceivedPacket(ReceivedPacket packet)
        {
            // Checks the cached record first: still registered, not closed, connected, outbound or
            // accepted, same token.
            if (packet == null || disposed || transportFatal) return false;
            PeerRecord record;
            if (!TryGetRecord(packet.peer, out record)) return false;
            if (record.CloseIssued) return false;
            if (record.State != StateConnected) return false;
            if (!record.Outbound && !record.Accepted) return false;
            if (record.Token != packet.connectionToken) return false;
            // A packet staged in this pump is current once the cached checks pass.
            if (packet.receivePumpSerial == pumpSerial) return true;
            // Between pumps the connection must still be the one Steam reports.
            if (record.PumpSerial != pumpSerial)
            {
                ReconcileOwnedRecord(record, clock());
                if (record.Released || record.State != StateConnected) RecomputeState();
            }
            // Requires the latest ownership query to have returned Owned, and the record to still
            // be live and connected.
            return !transportFatal && record.PumpOwnershipConfirmed &&
                !record.Released && record.State == StateConnected;
        }

        private bool TryAnchorReceiveClock()
        {
            // Two managed clock reads bracket the native timestamp call, and the midpoint is taken
            // as the moment of the native reading. Example: before 100.00, after 100.02 and native
            // 5,000,000 usec give mid 100.01 and an offset of 95.01 s.
            if (receiveClockAnchored) return true;
            long native = 0;
            double before = clock();
            int result = exports.EgmNet_GetLocalTimestamp(contextToken, ref native);
            double after = clock();
            // A failed call, a non-positive timestamp or a clock that ran backwards leaves the
            // clock unanchored. Each later receive retries.
            if (result != 0 || native <= 0 || after < before) return false;
            if (after - before > MaxReceiveClockSampleSeconds)
            {
                TimestampWideSamples++;
                return false;
            }
            double mid = (before + after) * 0.5;
            receiveClockOffsetSeconds = mid - ((double)native / 1000000.0);
            receiveClockAnchored = true;
            TimestampAnchors++;
            return true;
        }

        private double ReceiveTimestamp(long usec)
        {
            // Without a native time or an anchor, the current clock is used and counted as
            // missing.
            if (usec <= 0 || !TryAnchorReceiveClock())
            {
                TimestampMissing++;
                return clock();
            }
            // Continuing the anchor example, 5,500,000 usec maps to 100.51 s. If now is 100.0,
            // that is more than 0.5 s ahead, so now is returned.
            double mapped = ((double)usec / 1000000.0) + receiveClockOffsetSeconds;
            double now = clock();
            if (mapped > now + 0.5)
            {
                TimestampFuture++;
                return now;
            }
            return mapped;
        }

        /// <summary>
        /// Maps one SDK send result to the endpoint's vocabulary. Exact values only; a number
        /// not listed here is Failed.
        /// </summary>
        internal static SendResult MapSdkSendResult(long value, DeliveryKind delivery)
        {
            // Positive values count as Sent. The listed negative codes map exactly as written, -41
            // becomes Dropped only for UnreliableNoDelay delivery, and 0 or any other value is
            // Failed.
            if (value > 0) return SendResult.Sent;
            if (value == 0) return SendResult.Failed;
            if (value == -25) return SendResult.WouldBlock;
            if (value == -3 || value == -11) return SendResult.NotConnected;
            if (value == -8) return SendResult.InvalidPacket;
            if (value == -41 && delivery == DeliveryKind.UnreliableNoDelay)
                return SendResult.Dropped;
            return SendResult.Failed;
        }

        public SendResult TrySend(PeerHandle peer, TransportSendPolicy policy, byte[] buffer,
            int offset, int count)
        {
            // Uses the shared one-element array. With one entry submitted, RecordSdkSend can never
            // return NotAttempted, so a zero SDK result maps to Failed.
            singleSend[0] = new SteamSocketSend
            {
                Peer = peer,
                Policy = policy,
                Buffer = buffer,
                Offset = offset,
                Count = count
            };
            try
            {
                TrySendBatch(singleSend, 1);
                return singleSend[0].Result;
            }
            finally
            {
                // Leaving the caller's array here would keep a packet alive after the call.
                singleSend[0] = default(SteamSocketSend);
            }
        }

        /// <summary>
        /// The frame end: resets each peer's per-frame state counters and flushes every
        /// connection that sent something this frame.
        /// </summary>
        internal void FlushFrame()
        {
            // Each record first moves its drop count to last-frame and resets the per-frame state
            // counters, even when it did not send. Only records that sent this frame and are still
            // connected and not closed get a native flush.
            if (disposed || transportFatal) return;
            foreach (PeerRecord record in byNative.Values)
            {
                // The drop counter moves to last-frame before the per-frame flags reset.
                record.UnreliableStateDroppedLastFrame = record.UnreliableStateDroppedThisFrame;
                record.UnreliableStateSentThisFrame = 0;
                record.UnreliableStateDroppedThisFrame = 0;
                record.UnreliableStateFrameCapped = false;

                // Only a record that sent this frame flushes.
                if (!record.SentThisFrame) continue;
                // The sent flag is cleared before the state checks, so a closed record does not
                // carry it into the next frame.
                record.SentThisFrame = false;
                if (record.CloseIssued || record.State != StateConnected) continue;
                int flushResult = 0;
                int code = exports.EgmNet_FlushMessagesOnConnection(
                    contextToken, record.Native, record.Token, ref flushResult);
                // Flush results 0 and 1 are accepted. Anything else is recorded in lastError and
                // counted as a bridge error, and the transport stays usable.
                if (code != 0 ||
                    (flushResult != 0 &&
                     flushResult != 1))
                {
                    BridgeErrors++;
                    lastError = "FlushMessagesOnConnection: bridge=" + code +
                        ", sdk=" + flushResult;
                }
            }
        }

        /// <summary>
        /// Sends a group of packets in chunks of one bridge call each, writing each entry's
        /// result back into it.
        /// </summary>
        public void TrySendBatch(SteamSocketSend[] entries, int count)
        {
            // Splits into chunks of at most 64 to match SendBatch.Capacity. Example: 150 entries
            // go as 64, 64 and 22. Each entry's Result is written in place.
            if (entries == null) throw new ArgumentNullException("entries");
            if (count < 0 || count > entries.Length) throw new ArgumentOutOfRangeException("count");

            int done = 0;
            while (done < count)
            {
                int chunk = Math.Min(count - done, 64);
                sendBatch.Send(this, entries, done, chunk);
                done += chunk;
            }
        }

        /// <summary>
        /// Layer pre-checks for the send path. Returns a terminal result when the packet should
        /// not reach the SDK at all; otherwise resolves the record and the exact send flags.
        /// </summary>
        private SendResult? RejectSend(ref SteamSocketSend item, out PeerRecord record, out int flags)
        {
            // Checks run in order: packet shape, transport availability, record state, a native
            // ownership refresh, delivery flags, then the per-frame state cap. Null means the
            // entry should go to the bridge. Shape is checked first, so a malformed packet reports
            // InvalidPacket even on a faulted transport.
            record = null;
            flags = 0;
            // Offset may equal the buffer length only with a count of 0. A zero-length packet
            // passes these checks.
            if (item.Buffer == null || item.Offset < 0 || item.Offset > item.Buffer.Length ||
                item.Count < 0 || item.Count > item.Buffer.Length - item.Offset ||
                item.Count > MaxDatagramBytes)
            {
                SendsInvalidPackets++;
                return SendResult.InvalidPacket;
            }
            if (disposed || transportFatal) { SendsNotConnected++; return SendResult.NotConnected; }
            if (!TryGetRecord(item.Peer, out record) || record.State != StateConnected)
            {
                SendsNotConnected++;
                return SendResult.NotConnected;
            }
            // This queries the bridge for each packet. A mismatch or vanished connection releases
            // the record and returns NotConnected.
            if (!RefreshOwnershipForOperation(record) || record.State != StateConnected)
            {
                SendsNotConnected++;
                return SendResult.NotConnected;
            }
            try
            {
                // An unknown delivery kind makes the flag lookup throw, and that is reported as
                // InvalidPacket.
                flags = SteamSocketsSendFlags.For(item.Policy.Delivery);
            }
            catch (ArgumentOutOfRangeException)
            {
                SendsInvalidPackets++;
                return SendResult.InvalidPacket;
            }
            // An unreliable state datagram that is not realtime state is dropped once this
            // peer's per-frame cap is reached or the frame was capped by a lingering drop.
            if (item.Policy.Channel == ChannelId.State && item.Policy.Delivery == DeliveryKind.UnreliableNoDelay &&
                !EtgMultiplayerTransportPolicy.ContainsRealtimeState(item.Buffer, item.Offset, item.Count) &&
                (record.UnreliableStateFrameCapped ||
                 (maxUnreliableStatePacketsPerFrame > 0 &&
                  record.UnreliableStateSentThisFrame >= maxUnreliableStatePacketsPerFrame)))
            {
                record.UnreliableStateDroppedThisFrame++;
                record.UnreliableStateDroppedTotal++;
                StateRateCapDrops++;
                SendsDropped++;
                return SendResult.Dropped;
            }
            return null;
        }

        /// <summary>
        /// Converts one SDK result into the endpoint's vocabulary and keeps the local counters.
        /// Would-block updates the observation window only, and a dropped message does not
        /// count as sent.
        /// </summary>
        private SendResult RecordSdkSend(ref SteamSocketSend item, PeerRecord record,
            EgmNetSendResultEntry slot, int submitted)
        {
            // An invariant breach is only counted, not fatal. The result is mapped and applied as
            // usual.
            long value = slot.messageNumberOrResult;
            LastSdkSendResult = value;
            // Bridge invariant: a positive result is queued and nothing else is, and a kept-back
            // entry must have been released by the bridge.
            bool invariantOk = (value > 0) == (slot.queued != 0) &&
                (slot.keptBack == 0 || slot.releasedByBridge != 0);
            if (!invariantOk) OwnershipMismatches++;

            // In a multi-entry submission, an entry that was neither attempted nor queued is
            // handed back untouched for the caller to resubmit.
            if (value == 0 && submitted > 1 && slot.attempted == 0 && slot.queued == 0)
            {
                SendsNotAttempted++;
                return SendResult.NotAttempted;
            }

            SendResult mapped = MapSdkSendResult(value, item.Policy.Delivery);
            // Only non-realtime unreliable state packets count toward the per-frame cap, matching
            // the test in RejectSend.
            bool cappedState = item.Policy.Channel == ChannelId.State &&
                item.Policy.Delivery == DeliveryKind.UnreliableNoDelay &&
                !EtgMultiplayerTransportPolicy.ContainsRealtimeState(item.Buffer, item.Offset, item.Count);

            switch (mapped)
            {
                case SendResult.Sent:
                    {
                    SendsSent++;
                    MessagesSent++;
                    BytesSent += item.Count;
                    CountMessageTraffic(item.Buffer, item.Offset, item.Count, true);
                    // Marks the record for the native flush in FlushFrame.
                    record.SentThisFrame = true;
                    // A sent message clears the consecutive-would-block streak.
                    record.WouldBlockStreak = 0;
                    if (cappedState) record.UnreliableStateSentThisFrame++;
                    break;
                    }
                case SendResult.WouldBlock:
                    SendsWouldBlock++;
                    record.WouldBlockStreak++;
                    // Each would-block extends the congestion hold window from this moment.
                    record.LastWouldBlockSeconds = clock();
                    break;
                case SendResult.NotConnected:
                    SendsNotConnected++;
                    break;
                case SendResult.InvalidPacket:
                    SendsInvalidPackets++;
                    break;
                case SendResult.Dropped:
                    // Never counted as delivered; a dropped state datagram caps the rest of
                    // this frame.
                    SendsDropped++;
                    if (cappedState)
                    {
                        record.UnreliableStateDroppedThisFrame++;
                        record.UnreliableStateDroppedTotal++;
                        record.UnreliableStateFrameCapped = true;
                    }
                    break;
                default:
                    SendsFailed++;
                    break;
            }
            return mapped;
        }

        /// <summary>
        /// A second call does nothing. The cleanup in finally runs even if CloseAll throws, and
        /// leaves the maps and queues empty, the pins freed and the state Closed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            try
            {
                CloseAll(DisconnectReason.LocalClose);
            }
            finally
            {
                disposed = true;
                byNative.Clear();
                byPeerId.Clear();
                events.Clear();
                packetPool.Close();
                while (pendingPackets.Count > 0) pendingPackets.Dequeue().Release();
                for (int i = 0; i < receiveBufferPins.Length; i++)
                {
                    if (receiveBufferPins[i].IsAllocated) receiveBufferPins[i].Free();
                }
                if (slotsPin.IsAllocated) slotsPin.Free();
                sendBatch.Dispose();
                state = TransportState.Closed;
            }
        }

        public void RecycleReceivedPacket(ReceivedPacket packet)
        {
            // Hands the packet back to the pool that Receive rents from.
            packetPool.RecycleReceivedPacket(packet);
        }

        // Event processing ----------------------------------------------------

        private void HandleEvent(ref EgmNetEvent ev)
        {
            // Only event type 1 is handled. Events are dropped as stale if they carry another
            // context token, name a released record, or have user data that does not match the
            // record's token. A handle with no record goes to ClaimIncoming.
            if (ev.eventType != 1)
            {
                // Unknown discriminants carry no fields with a known meaning.
                return;
            }
            if (ev.contextToken != contextToken)
            {
                EventsStale++;
                return;
            }
            eventSequence = ev.sequence;

            PeerRecord record;
            if (!byNative.TryGetValue(ev.connectionHandle, out record))
            {
                ClaimIncoming(ev.connectionHandle, ev.remoteSteamId, ev.userData);
                return;
            }

            if (record.Released)
            {
                EventsStale++;
                return;
            }
            // Example: a record with token 42 ignores an event whose user data is 41, 0 or
            // negative.
            if (ev.userData <= 0 || ev.userData != unchecked((long)record.Token))
            {
                // Anything not bound to this record's token is not this connection's report.
                EventsStale++;
                return;
            }

            EgmNetConnectionInfo info;
            // The event's own fields are not trusted for state. Ownership and the state applied
            // below come from a fresh native query.
            OwnershipVerdict verdict = QueryPumpOwnership(record, out info);
            if (verdict == OwnershipVerdict.NativeError) return;
            if (verdict == OwnershipVerdict.Mismatch)
            {
                FinishMismatchedRecord(record, NativeRegistrationIsStale(record, info));
                return;
            }
            if (verdict == OwnershipVerdict.Gone)
            {
                FinishGoneRecord(record);
                return;
            }
            // The queried native state wins over the event snapshot.
            if (ev.remoteSteamId != 0 && info.remoteSteamId != 0 && ev.remoteSteamId != info.remoteSteamId)
            {
                EventsSnapshotDiverged++;
            }
            EventsReconciled++;
            record.State = info.state;
            if (info.remoteSteamId != 0) record.SteamId = info.remoteSteamId;
            if (info.state == StateConnected)
                record.NextOwnershipReconcileAt = clock() + ConnectedReconcileIntervalSeconds;
            CompleteTransition(record, info.state, info.endReason, info.endDebug);
        }

        /// <summary>
        /// Adopts an unknown connection only when a listener is open and a query shows it exists on
        /// that listener, carries listener-range user data (below -1), has a SteamID identity with
        /// a nonzero ID, and is still connecting. The bridge claim then supplies the positive token
        /// that binds the new record.
        /// </summary>
        private void ClaimIncoming(uint handle, ulong snapshotSteamId, long snapshotUserData)
        {
            // A handle with no record is not automatically ours; only the queried native
            // identity can decide.
            EgmNetConnectionInfo info;
            if (listener == 0 || !QueryConnectionInfo(handle, out info))
            {
                EventsContradicted++;
                return;
            }
            if (info.listenSocket != listener || info.connectionUserData >= -1L ||
                info.remoteIdentityType != IdentityTypeSteamId || info.remoteSteamId == 0 ||
                !IsConnectingState(info.state))
            {
                EventsContradicted++;
                return;
            }

            // Claiming returns the token that binds the new record to this connection.
            ulong claimedToken = 0;
            int claimCode = exports.EgmNet_ClaimIncomingConnection(
                contextToken, handle, listener, info.connectionUserData,
                info.remoteSteamId, ref claimedToken);
            if (claimCode != 0 || claimedToken == 0)
            {
                BridgeErrors++;
                lastError = Describe("ClaimIncomingConnection", claimCode, null);
                EventsContradicted++;
                return;
            }

            if (snapshotUserData == 0) EventsWithoutUserData++;
            if (snapshotSteamId != 0 && snapshotSteamId != info.remoteSteamId)
                EventsSnapshotDiverged++;

            // Claimed records inherit the current operation with attempt 0, and the record is
            // stamped with this pump so reconciliation skips it for the rest of the pump.
            var record = NewRecord(handle, claimedToken, operation, 0, info.remoteSteamId, outbound: false);
            record.Listener = listener;
            record.State = info.state;
            record.PumpSerial = pumpSerial;
            IncomingObserved++;
            EventsReconciled++;
            if (!record.IncomingReported)
            {
                record.IncomingReported = true;
                Enqueue(SteamPeerEventKind.IncomingConnection, record, 0, null);
            }
        }

        /// <summary>
        /// The native connection no longer exists. An inbound connection this side did not close is
        /// reported as Disconnected; outbound or locally closed ones as Failed, with the generic
        /// end reason. The terminal event is sent at most once.
        /// </summary>
        private void FinishGoneRecord(PeerRecord record)
        {
            if (!record.TerminalReported)
            {
                record.TerminalReported = true;
                bool unintended = !record.CloseIssued && !record.Outbound;
                Enqueue(unintended ? SteamPeerEventKind.Disconnected : SteamPeerEventKind.Failed,
                    record, EndAppGeneric, null);
            }
            // CloseRecord issues the checked close unless one was already sent, then releases the
            // record.
            CloseRecord(record, DisconnectReason.RemoteClose);
        }

        /// <summary>
        /// Turns an applied native state into at most one event per stage. Connected is reported
        /// only for outbound or accepted records; an inbound record that connected without an
        /// accept counts as a contradiction and emits nothing.
        /// </summary>
        private void CompleteTransition(PeerRecord record, int newState, int endReason, byte[] endDebug)
        {
            if (record == null || record.Released) return;

            if (newState == StateConnected)
            {
                if (!record.Outbound && !record.Accepted)
                {
                    EventsContradicted++;
                    return;
                }
                if (!record.ConnectedReported)
                {
                    record.ConnectedReported = true;
                    record.State = newState;
                    Enqueue(SteamPeerEventKind.Connected, record, 0, null);
                }
                return;
            }

            if (IsTerminalState(newState))
            {
                if (!record.TerminalReported)
                {
                    record.TerminalReported = true;
                    // A connection this side never asked to close that ended in a local problem
                    // or dead state is reported as a disconnect; anything else as a failure.
                    bool unintended = !record.CloseIssued &&
                        (newState == StateProblemDetectedLocally || newState == StateDead);
                    Enqueue(unintended ? SteamPeerEventKind.Disconnected : SteamPeerEventKind.Failed,
                        record, endReason, endDebug);
                }
                // A terminal state releases the record even if the event was already reported.
                CloseRecord(record, DisconnectReason.RemoteClose);
                return;
            }

            if (IsConnectingState(newState) && !record.Outbound && !record.Accepted &&
                !record.IncomingReported)
            {
                // Defensive: an inbound connection that skipped the creating transition.
                record.IncomingReported = true;
                Enqueue(SteamPeerEventKind.IncomingConnection, record, 0, null);
            }
        }

        /// <summary>
        /// Pump-scoped reconciliation over a bounded round-robin slice of the records. A record
        /// already queried this pump is skipped, and a connected record is queried at most once
        /// per interval.
        /// </summary>
        private void ReconcileOwnedRecords()
        {
            // Snapshots the native handles, then examines at most 256 records starting at the
            // saved cursor and wrapping. Example: with 300 records and the cursor at 0, handles
            // 0..255 are examined and the next pump starts at 256. Records queried earlier in this
            // pump, and connected reported ones not yet due, are skipped.
            if (disposed || transportFatal) return;
            int count = byNative.Count;
            if (count == 0) return;
            if (reconciliationHandles.Length < count)
            {
                // Grows to the larger of the record count and double the current size, so repeated
                // growth stays rare.
                Array.Resize(ref reconciliationHandles, Math.Max(count, reconciliationHandles.Length * 2));
            }
            byNative.Keys.CopyTo(reconciliationHandles, 0);

            double now = clock();
            int examine = count < 256 ? count : 256;
            // The record count can shrink between pumps, so an out-of-range cursor restarts at 0.
            if (reconciliationCursor < 0 || reconciliationCursor >= count)
            {
                reconciliationCursor = 0;
            }
            int cursor = reconciliationCursor;
            for (int i = 0; i < examine; i++)
            {
                uint handle = reconciliationHandles[cursor];
                cursor = (cursor + 1) % count;
                PeerRecord record;
                // Records released during this loop leave byNative, so their handle lookups fail
                // and they are skipped.
                if (!byNative.TryGetValue(handle, out record) || record == null || record.Released) continue;

                if (record.PumpSerial == pumpSerial) continue;
                if (record.State == StateConnected && record.ConnectedReported &&
                    now < record.NextOwnershipReconcileAt)
                {
                    continue;
                }

                ReconcileOwnedRecord(record, now);
                if (transportFatal) return;
            }
            reconciliationCursor = cursor;
        }

        private void ReconcileOwnedRecord(PeerRecord record, double now)
        {
            // The next due time is set before the query, so even a failed query waits a full
            // interval before the next check.
            record.NextOwnershipReconcileAt = now + ConnectedReconcileIntervalSeconds;

            EgmNetConnectionInfo info;
            OwnershipVerdict verdict = QueryPumpOwnership(record, out info);
            if (verdict == OwnershipVerdict.NativeError) return;
            if (verdict == OwnershipVerdict.Mismatch)
            {
                FinishMismatchedRecord(record, NativeRegistrationIsStale(record, info));
                return;
            }
            if (verdict == OwnershipVerdict.Gone)
            {
                FinishGoneRecord(record);
                return;
            }

            EventsReconciled++;
            record.State = info.state;
            if (info.remoteSteamId != 0) record.SteamId = info.remoteSteamId;
            CompleteTransition(record, info.state, info.endReason, info.endDebug);
        }

        /// <summary>
        /// Queries ownership and marks the record as checked in this pump.
        /// </summary>
        private OwnershipVerdict QueryPumpOwnership(PeerRecord record, out EgmNetConnectionInfo info)
        {
            // Stamps the record with the current pump whatever the verdict. PumpOwnershipConfirmed
            // is true only for Owned, so a bridge error leaves the record unconfirmed for this
            // pump.
            OwnershipVerdict verdict = TryGetOwnedInfo(record, out info);
            record.PumpSerial = pumpSerial;
            record.PumpOwnershipConfirmed = verdict == OwnershipVerdict.Owned;
            return verdict;
        }

        private long NextListenerTag()
        {
            // Example: a counter of 0 gives value 1 and tag -2, and the next call gives -3.
            long value = listenerTagCounter + 1;
            listenerTagCounter = value;
            return -value - 1L;
        }


        private bool QueryConnectionInfo(uint connection, out EgmNetConnectionInfo info)
        {
            // Returns false on a bridge error (counted) or when the connection does not exist.
            // Unlike TryGetOwnedInfo, it does not store an error message.
            info = default(EgmNetConnectionInfo);
            info.structSize = (uint)ConnectionInfoSize;
            int queryCode = exports.EgmNet_GetConnectionInfo(contextToken, connection, ref info);
            if (queryCode != 0)
            {
                BridgeErrors++;
                return false;
            }
            return info.exists != 0;
        }

        private OwnershipVerdict TryGetOwnedInfo(PeerRecord record, out EgmNetConnectionInfo info)
        {
            // Verdict order: bridge error, connection gone, token unusable (0 or above
            // long.MaxValue, which cannot match signed user data), user data differs from the
            // token, identity or SteamID differs, and for inbound records a different listener.
            // Example: token 5 with native user data 9 is Mismatch.
            info = default(EgmNetConnectionInfo);
            info.structSize = (uint)ConnectionInfoSize;
            int queryCode = exports.EgmNet_GetConnectionInfo(contextToken, record.Native, ref info);
            if (queryCode != 0)
            {
                BridgeErrors++;
                lastError = Describe("GetConnectionInfo", queryCode, null);
                return OwnershipVerdict.NativeError;
            }
            // A handle Steam no longer knows is not an ownership contradiction: the connection
            // was destroyed underneath us.
            if (info.exists == 0) return OwnershipVerdict.Gone;
            if (record.Token == 0 || record.Token > (ulong)long.MaxValue)
                return OwnershipVerdict.Mismatch;
            if (info.connectionUserData != unchecked((long)record.Token)) return OwnershipVerdict.Mismatch;
            if (info.remoteIdentityType != IdentityTypeSteamId || info.remoteSteamId != record.SteamId)
                return OwnershipVerdict.Mismatch;
            if (!record.Outbound && info.listenSocket != record.Listener)
                return OwnershipVerdict.Mismatch;
            return OwnershipVerdict.Owned;
        }

        private static bool NativeRegistrationIsStale(PeerRecord record, EgmNetConnectionInfo info)
        {
            // Stale only when a usable token differs from the native user data. Identity or
            // listener mismatches return false, so no checked close follows them.
            if (record.Token == 0 || record.Token > (ulong)long.MaxValue) return false;
            return info.connectionUserData != unchecked((long)record.Token);
        }

        private void FinishMismatchedRecord(PeerRecord record, bool nativeRegistrationIsStale)
        {
            // Reports Failed with the protocol-error reason once, releases the record, and only
            // then sends the checked close. A failed close is recorded in lastError but neither
            // counted nor fatal.
            EventsContradicted++;
            if (!record.TerminalReported)
            {
                record.TerminalReported = true;
                Enqueue(SteamPeerEventKind.Failed, record, EndAppProtocolError, null);
            }
            Release(record);
            // A checked close naming the old token lets the bridge drop its stale registration
            // without touching a connection that now owns the handle.
            if (nativeRegistrationIsStale)
            {
                int closeCode = exports.EgmNet_CloseConnectionChecked(
                    contextToken, record.Native, record.Token,
                    EndReasonFor(DisconnectReason.ProtocolError), 0);
                if (closeCode != 0)
                {
                    lastError = Describe("CloseConnectionChecked", closeCode, null);
                }
            }
            RecomputeState();
        }

        private bool RefreshOwnershipForOperation(PeerRecord record)
        {
            EgmNetConnectionInfo info;
            OwnershipVerdict verdict = TryGetOwnedInfo(record, out info);
            if (verdict == OwnershipVerdict.Mismatch)
            {
                FinishMismatchedRecord(record, NativeRegistrationIsStale(record, info));
                return false;
            }
            if (verdict == OwnershipVerdict.Gone)
            {
                FinishGoneRecord(record);
                return false;
            }
            if (verdict != OwnershipVerdict.Owned) return false;
            record.State = info.state;
            // A terminal native state is reported and the record released here, so the caller's
            // operation is refused.
            if (IsTerminalState(info.state))
            {
                CompleteTransition(record, info.state, info.endReason, info.endDebug);
                RecomputeState();
                return false;
            }
            return true;
        }

        private void Enqueue(SteamPeerEventKind kind, PeerRecord record, int endReason, byte[] endDebug)
        {
            // Example: with 256 events queued, adding one drops the oldest and the count stays
            // 256.
            if (events.Count >= EventQueueCapacity)
            {
                events.Dequeue();
                EventsDropped++;
            }
            var item = new SteamPeerEvent();
            item.Kind = kind;
            item.Peer = record.Peer;
            item.ConnectionToken = record.Token;
            item.OperationGeneration = record.Operation;
            item.AttemptGeneration = record.Attempt;
            item.RemoteSteamId = record.SteamId;
            item.EndReason = endReason;
            // A managed copy, so the text outlives the native event buffer.
            item.EndDebug = SteamSocketsNativeText.Read(endDebug);
            events.Enqueue(item);
        }

        /// <summary>
        /// Registers a new record under its native handle and a freshly allocated peer id,
        /// replacing any existing entry for that handle. NextOwnershipReconcileAt starts at 0, so
        /// the first reconciliation examining it queries at once.
        /// </summary>
        private PeerRecord NewRecord(uint native, ulong token, long operation, long attempt,
            ulong steamId, bool outbound)
        {
            var record = new PeerRecord();
            record.Native = native;
            record.Token = token;
            record.Operation = operation;
            record.Attempt = attempt;
            record.SteamId = steamId;
            record.Outbound = outbound;
            record.State = StateNone;
            record.Peer = default(PeerHandle);
            record.LastStatsSeconds = double.NegativeInfinity;
            record.Peer.id = PeerHandleAllocator.Next();
            record.Peer.endpoint = null;
            byNative[native] = record;
            byPeerId[record.Peer.id] = record;
            return record;
        }

        private void Release(PeerRecord record)
        {
            // Repeat calls do nothing. The record is marked Dead and removed from a map only where
            // the map still holds this same object, so a newer record under a reused handle stays
            // registered.
            if (record == null || record.Released) return;
            record.Released = true;
            record.State = StateDead;
            PeerRecord current;
            if (byNative.TryGetValue(record.Native, out current) && ReferenceEquals(current, record))
                byNative.Remove(record.Native);
            if (byPeerId.TryGetValue(record.Peer.id, out current) && ReferenceEquals(current, record))
                byPeerId.Remove(record.Peer.id);
            // Only the packets still staged for this connection are dropped.
            int queued = pendingPackets.Count;
            for (int i = 0; i < queued; i++)
            {
                ReceivedPacket packet = pendingPackets.Dequeue();
                if (packet.peer.Equals(record.Peer)) packet.Release();
                else pendingPackets.Enqueue(packet);
            }
        }

        /// <summary>
        /// The checked close is issued at most once per record, with the record's token. A -14
        /// result counts as a contradiction and releases the record. Any other failure faults the
        /// transport and leaves the record registered. Success marks the close and releases the
        /// record.
        /// </summary>
        private void CloseRecord(PeerRecord record, DisconnectReason reason)
        {
            if (record == null || record.Released) return;
            if (!record.CloseIssued)
            {
                int closeCode = exports.EgmNet_CloseConnectionChecked(
                    contextToken, record.Native, record.Token, EndReasonFor(reason), 0);
                if (closeCode == -14)
                {
                    EventsContradicted++;
                    Release(record);
                    return;
                }
                if (closeCode != 0)
                {
                    BridgeErrors++;
                    SetTransportFatal(Describe("CloseConnectionChecked", closeCode, null));
                    return;
                }
                record.CloseIssued = true;
            }
            Release(record);
        }

        /// <summary>
        /// Translates the managed reason into the game-defined end codes passed to the native
        /// close.
        /// </summary>
        private static int EndReasonFor(DisconnectReason reason)
        {
            switch (reason)
            {
                case DisconnectReason.Timeout: return EndAppTimeout;
                case DisconnectReason.ProtocolError: return EndAppProtocolError;
                default: return EndAppGeneric;
            }
        }

        /// <summary>
        /// Creates the shared poll group lazily on the first listen or connect, and reuses it until
        /// CloseAll destroys it.
        /// </summary>
        private bool EnsurePollGroup(out string error)
        {
            error = "";
            if (pollGroup != 0) return true;
            uint group = 0;
            int groupCode = exports.EgmNet_CreatePollGroup(contextToken, ref group);
            if (groupCode != 0 || group == 0)
            {
                BridgeErrors++;
                error = "CreatePollGroup failed: " + SteamSocketsNative.DescribeResult(groupCode);
                lastError = error;
                return false;
            }
            pollGroup = group;
            return true;
        }

        private bool TryGetRecord(PeerHandle peer, out PeerRecord record)
        {
            record = null;
            // Invalid handles and released records both read as unknown.
            if (!peer.IsValid) return false;
            if (!byPeerId.TryGetValue(peer.id, out record)) return false;
            return record != null && !record.Released;
        }

        private int CountRecords(int wantedState)
        {
            int count = 0;
            // Counts by cached state only; GetStats uses it to count connected records.
            foreach (PeerRecord record in byNative.Values) if (record.State == wantedState) count++;
            return count;
        }

        private int CountIncomingPending()
        {
            int count = 0;
            foreach (PeerRecord record in byNative.Values)
            {
                // An inbound record still waiting for a decision: not outbound, not accepted,
                // still connecting.
                if (!record.Outbound && !record.Accepted && IsConnectingState(record.State)) count++;
            }
            return count;
        }

        /// <summary>
        /// Latches the fault and records the message. Callers return immediately after calling
        /// this.
        /// </summary>
        private void SetTransportFatal(string message)
        {
            transportFatal = true;
            lastError = message;
            state = TransportState.Failed;
        }

        /// <summary>
        /// Priority order: disposed, faulted, open listener, any connected record, any connecting
        /// record, otherwise Closed. The record loop runs before the listener check, but an open
        /// listener decides the result regardless.
        /// </summary>
        private void RecomputeState()
        {
            if (disposed) { state = TransportState.Closed; return; }
            if (transportFatal) { state = TransportState.Failed; return; }

            // A listener wins over client connections.
            bool hasConnected = false;
            bool hasConnecting = false;
            foreach (PeerRecord record in byNative.Values)
            {
                int value = record.State;
                if (value == StateConnected) hasConnected = true;
                else if (IsConnectingState(value)) hasConnecting = true;
            }
            if (listener != 0) { state = TransportState.Listening; return; }
            if (hasConnected) { state = TransportState.Connected; return; }
            if (hasConnecting) { state = TransportState.Connecting; return; }
            state = TransportState.Closed;
        }

        private static bool IsConnectingState(int value)
        {
            // Connecting and FindingRoute count as in progress for accepts, claims, pending counts
            // and liveness.
            return value == StateConnecting || value == StateFindingRoute;
        }

        private static bool IsTerminalState(int value)
        {
            // The states that end a record. FinWait and Linger are not included.
            return value == StateClosedByPeer || value == StateProblemDetectedLocally ||
                value == StateDead;
        }

        private string Describe(string call, int native, byte[] detail)
        {
            // Appends the native detail text when there is any. The composed message also goes
            // into lastError, so callers that return it leave the two equal.
            string text = detail != null ? SteamSocketsNativeText.Read(detail) : "";
            string message = call + " failed: " + SteamSocketsNative.DescribeResult(native);
            if (!string.IsNullOrEmpty(text)) message = message + ": " + text;
            lastError = message;
            return message;
        }

        /// <summary>
        /// Per-connection state. It holds the identity fields (handle, token, operation, attempt,
        /// SteamID, listener, direction), report-once flags for each event kind, close and release
        /// flags, pump ownership stamps, congestion samples, and per-frame unreliable state
        /// counters reset by FlushFrame.
        /// </summary>
        private sealed class PeerRecord
        {
            public PeerHandle Peer;
            public uint Native;
            public ulong Token;
            public long Operation;
            public long Attempt;
            public ulong SteamId;
            public int State;
            public uint Listener;
            public bool Outbound;
            public bool Accepted;
            public bool SentThisFrame;
            public bool IncomingReported;
            public bool ConnectedReported;
            public bool TerminalReported;
            public bool CloseIssued;
            public bool Released;
            public long PumpSerial;
            public bool PumpOwnershipConfirmed;
            public double NextOwnershipReconcileAt;
            public long WouldBlockStreak;
            public double LastWouldBlockSeconds;
            public double LastStatsSeconds;
            public double LastSuccessfulStatsSeconds;
            public bool StatsValid;
            public int QueueTimeUsec;
            public long PendingReliableBytes;
            public long SentUnackedReliableBytes;
            public bool QueueCongested;
            public int UnreliableStateSentThisFrame;
            public int UnreliableStateDroppedThisFrame;
            public int UnreliableStateDroppedLastFrame;
            public long UnreliableStateDroppedTotal;
            public bool UnreliableStateFrameCapped;
        }

        // Send path -------------------------------------------------------

        /// <summary>
        /// One bridge call's worth of outbound messages. Every buffer a message references is
        /// pinned for the whole call and unpinned before returning.
        /// </summary>
        private sealed class SendBatch : IDisposable
        {
            /// <summary>
            /// Must match the 64-entry chunk size in TrySendBatch. The entry and result arrays stay
            /// pinned until Dispose, while data buffers are pinned only during one Send call.
            /// </summary>
            private const int Capacity = 64;
            private readonly GCHandle entriesPin;
            private readonly GCHandle resultsPin;
            private readonly EgmNetSendEntry[] entries = new EgmNetSendEntry[Capacity];
            private readonly EgmNetSendResultEntry[] results = new EgmNetSendResultEntry[Capacity];
            private readonly int[] source = new int[Capacity];
            private readonly PeerRecord[] records = new PeerRecord[Capacity];
            private readonly GCHandle[] dataPins = new GCHandle[Capacity];

            internal SendBatch()
            {
                entriesPin = GCHandle.Alloc(entries, GCHandleType.Pinned);
                resultsPin = GCHandle.Alloc(results, GCHandleType.Pinned);
            }

            /// <summary>
            /// First prepares each item, writing local rejections straight into its Result and
            /// packing accepted ones into consecutive slots. It then submits the slots in one call.
            /// The finally block unpins every data buffer and clears the pointers and record
            /// references, even if a step throws.
            /// </summary>
            internal void Send(SteamSocketsTransport owner, SteamSocketSend[] items, int start, int count)
            {
                int prepared = 0;
                try
                {
                    for (int i = start; i < start + count; i++)
                    {
                        owner.SendsAttempted++;
                        PeerRecord record;
                        int flags;
                        SendResult? rejected = owner.RejectSend(ref items[i], out record, out flags);
                        if (rejected.HasValue)
                        {
                            items[i].Result = rejected.Value;
                            continue;
                        }
                        int slot = prepared++;
                        // source maps a compact slot back to the caller's item index, because
                        // rejected items leave gaps.
                        source[slot] = i;
                        records[slot] = record;
                        // Pinned from here through the bridge call, and freed in the finally block
                        // below.
                        dataPins[slot] = GCHandle.Alloc(items[i].Buffer, GCHandleType.Pinned);
                        entries[slot] = new EgmNetSendEntry
                        {
                            connection = record.Native,
                            lane = (int)EtgMultiplayerTransportPolicy.LaneOf(items[i].Policy.Channel),
                            flags = flags,
                            data = new IntPtr(dataPins[slot].AddrOfPinnedObject().ToInt64() + items[i].Offset),
                            size = items[i].Count,
                            tag = ++owner.sendTag
                        };
                    }
                    if (prepared == 0) return;

                    int code = Submit(owner, 0, prepared);
                    // A multi-entry call refused as a whole is retried one entry at a time.
                    bool retryEach = prepared > 1 && code == -14;
                    for (int slot = 0; slot < prepared; slot++)
                    {
                        int index = source[slot];
                        PeerRecord record = records[slot];
                        if (retryEach)
                        {
                            // Before its solo retry, each entry's ownership is checked again.
                            // Entries whose connection is no longer owned or connected report
                            // NotConnected without a resubmit.
                            if (record.State != StateConnected || !owner.RefreshOwnershipForOperation(record) ||
                                record.State != StateConnected)
                            {
                                owner.SendsNotConnected++;
                                items[index].Result = SendResult.NotConnected;
                                continue;
                            }
                            code = Submit(owner, slot, 1);
                        }
                        if (code == 0)
                        {
                            // Passing the submission size lets RecordSdkSend treat an untouched
                            // result as NotAttempted only when several entries went together.
                            items[index].Result = owner.RecordSdkSend(ref items[index], record, results[slot],
                                retryEach ? 1 : prepared);
                        }
                        else
                        {
                            // Any other bridge failure marks every entry of the submission as
                            // Failed.
                            owner.SendsFailed++;
                            items[index].Result = SendResult.Failed;
                        }
                    }
                }
                finally
                {
                    for (int slot = 0; slot < prepared; slot++)
                    {
                        entries[slot].data = IntPtr.Zero;
                        if (dataPins[slot].IsAllocated) dataPins[slot].Free();
                        records[slot] = null;
                    }
                }
            }

            /// <summary>
            /// Sends the slot range [start, start + count) by offsetting both pinned arrays.
            /// Example: start 3 points the bridge at entries[3] and results[3] via 3 × the entry
            /// size. The result entries are cleared first so stale values cannot be read back.
            /// </summary>
            private int Submit(SteamSocketsTransport owner, int start, int count)
            {
                Array.Clear(results, start, count);
                var request = new EgmNetSendRequest();
                request.structSize = (uint)SendRequestSize;
                request.abiVersion = 5u;
                request.contextToken = owner.contextToken;
                request.entries = new IntPtr(entriesPin.AddrOfPinnedObject().ToInt64() + start * SendEntrySize);
                request.entryCount = count;
                request.deleteFailedMessages = 0;
                request.allocateMode = 0;

                var result = new EgmNetSendResult();
                result.structSize = (uint)SendResultSize;
                result.entries = new IntPtr(resultsPin.AddrOfPinnedObject().ToInt64() + start * SendResultEntrySize);
                result.entriesCapacity = count;

                int code = owner.exports.EgmNet_SendMessages(ref request, ref result);
                if (code != 0)
                {
                    owner.BridgeErrors++;
                    owner.lastError = owner.Describe("SendMessages", code, result.detail);
                }
                return code;
            }

            public void Dispose()
            {
                // Frees the two array pins allocated in the constructor.
                entriesPin.Free();
                resultsPin.Free();
            }
        }

        /// <summary>
        /// Outcome of checking a record against queried native info. Gone and Mismatch lead to
        /// release, while NativeError leaves the record as it was.
        /// </summary>
        private enum OwnershipVerdict
        {
            Owned,
            Gone,
            Mismatch,
            NativeError,
        }
    }
}
