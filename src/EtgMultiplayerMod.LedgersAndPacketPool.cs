/*
 * Gathers small helpers for the multiplayer layer. Fixed-layout packet validators check each
 * header byte before any field is read. Bounded ledgers remember recent protocol ids and
 * transactions without growing. HUD text caches rebuild strings only when their inputs change. A
 * pool recycles received datagrams: Rent hands out a packet, and Release returns it to the pool
 * that rented it.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace EtgMultiplayer
{
/// <summary>
/// Validates the 68-byte team assignment packet, which is AssignmentSize plus 16 bytes.
/// </summary>
public static class TeamEntryWire
{
    public const int CompatibilityOffset = 48;
    public const int AssignmentSize = 52;
    /// <summary>
    /// The packet must have exactly 68 bytes, byte 4 equal to 3, byte 5 in 1..3, byte 6 at most 2,
    /// and byte 7 equal to revision. The 16-byte fields at 8 and 24 must each have some nonzero
    /// half, and the value at 40 must be nonzero. Bytes 44–47 must each be 0 or 1, and the value at
    /// 48 must equal 392.
    /// </summary>
    public static bool Valid(byte[] packet, byte revision)
    {
        return packet != null && packet.Length == AssignmentSize + 16 && packet[4] == 3 && packet[5] >= 1 && packet[5] <= 3 && packet[6] <= 2 &&
            packet[7] == revision && (BitConverter.ToUInt64(packet, 8) | BitConverter.ToUInt64(packet, 16)) != 0UL &&
            (BitConverter.ToUInt64(packet, 24) | BitConverter.ToUInt64(packet, 32)) != 0UL && BitConverter.ToUInt32(packet, 40) != 0 &&
            packet[44] <= 1 && packet[45] <= 1 && packet[46] <= 1 && packet[47] <= 1 &&
            // Zero is not a compatibility witness: absent checks must not look like two modless clients agreeing.
            BitConverter.ToInt32(packet, CompatibilityOffset) == 392;
    }
}
/// <summary>
/// Caches the label and value strings, so repeated calls with unchanged inputs return the same
/// instance. As a struct, each copy keeps its own cache.
/// </summary>
internal struct TeamHudRowText
{
    private string lastName;
    private string label;
    private string value;
    private float lastHealth;
    private float lastMaximum;

    internal string Label(string prefix, string name)
    {
        // A null label forces the first build. For example, prefix "P2" with name "P2" gives just
        // "P2"; any other name is fitted to 9 and appended after a space.
        if (label == null || lastName != name)
        {
            lastName = name;
            label = name == prefix ? prefix : prefix + " " + EtgMultiplayerPlugin.FitHudLabel(name, 9);
        }
        return label;
    }
    internal string Value(float health, float maximum, bool connected, bool down)
    {
        // Down takes precedence over disconnected. The text is English only when app-domain data
        // "ETGM_UI_EN" is set. Neither result touches the cached value.
        if (down) return AppDomain.CurrentDomain.GetData("ETGM_UI_EN") == null ? "倒地" : "DOWN";
        if (!connected) return "--";
        // Uses exact float comparison. For example, health 12.5 with maximum 20 builds "12.5/20"
        // once and reuses it until either number changes.
        if (value == null || lastHealth != health || lastMaximum != maximum)
        {
            lastHealth = health;
            lastMaximum = maximum;
            value = health.ToString("0.#") + "/" + maximum.ToString("0.#");
        }
        return value;
    }
}

/// <summary>
/// Pure predicates over facts the caller has already gathered; no engine state is read here.
/// </summary>
internal static class TeleportOverlapRules
{
    private const int LayerLowObstacle = 5;
    private const int LayerHighObstacle = 6;
    private const int LayerPlayerBlocker = 10;

    /// <summary>
    /// Qualifies only when both colliders are enabled and solid (not triggers), the pair can
    /// collide, and they overlap.
    /// </summary>
    internal static bool ColliderPairQualifiesForOverlapCheck(
        bool obstacleColliderEnabled,
        bool obstacleIsTrigger,
        bool playerColliderEnabled,
        bool playerIsTrigger,
        bool canCollide,
        bool overlaps)
    {
        return obstacleColliderEnabled &&
            !obstacleIsTrigger &&
            playerColliderEnabled &&
            !playerIsTrigger &&
            canCollide &&
            overlaps;
    }

    internal static bool ShouldRegisterMutualGhostException(
        bool obstacleValid,
        bool obstacleEnabled,
        bool playerValid,
        bool playerEnabled,
        bool hasSolidColliderOverlap)
    {
        return obstacleValid && obstacleEnabled && playerValid && playerEnabled && hasSolidColliderOverlap;
    }

    /// <summary>
    /// Only layers 5, 6 and 10 count as blocking; every other layer returns false.
    /// </summary>
    internal static bool IsPlayerBlockingObstacleLayer(int collisionLayer)
    {
        return collisionLayer == LayerLowObstacle ||
            collisionLayer == LayerHighObstacle ||
            collisionLayer == LayerPlayerBlocker;
    }

    /// <summary>
    /// Both bodies must be valid, enabled and distinct, with an actual blocking overlap. Enemies,
    /// projectiles and other players never qualify as the obstacle.
    /// </summary>
    internal static bool ShouldRegisterPlayerObstacleGhostException(
        bool playerValid,
        bool playerEnabled,
        bool obstacleValid,
        bool obstacleEnabled,
        bool isSameBody,
        bool obstacleIsEnemy,
        bool obstacleIsProjectile,
        bool obstacleIsPlayer,
        bool hasBlockingObstacleOverlap)
    {
        return playerValid &&
            playerEnabled &&
            obstacleValid &&
            obstacleEnabled &&
            !isSameBody &&
            !obstacleIsEnemy &&
            !obstacleIsProjectile &&
            !obstacleIsPlayer &&
            hasBlockingObstacleOverlap;
    }
}

/// <summary>Allocation-bounded membership set for non-negative 32-bit protocol identities.</summary>
public sealed class TombstoneLedger
{
    /// <summary>
    /// 65536 ids give 1024 words of 64 bits, a fixed 8 KiB regardless of how many ids are added.
    /// </summary>
    public const int IdSpace = 65536;
    private readonly ulong[] words = new ulong[IdSpace / 64];
    private int count;
    public int Count { get { return count; } }

    public void Add(int id)
    {
        // Ids outside 0..65535 are silently ignored. For id 130, the word is 130>>6 = 2 and the
        // bit is 130&63 = 2.
        if (id < 0 || id >= IdSpace) return;
        ulong before = words[id >> 6];
        words[id >> 6] = before | (1UL << (id & 63));
        // Count grows only when the bit was newly set, so adding a duplicate leaves Count
        // unchanged.
        if (words[id >> 6] != before) count++;
    }

    public bool Contains(int id)
    {
        if (id < 0 || id >= IdSpace) return false;
        return (words[id >> 6] & (1UL << (id & 63))) != 0;
    }

    public void Clear()
    {
        Array.Clear(words, 0, words.Length);
        count = 0;
    }
}

/// <summary>Environment packets for torch hit requests and lit/doused state.</summary>
internal static class TorchWire
{
    internal const byte EnvironmentKind = 14;
    internal const byte HitRequest = 7;
    internal const byte Lit = 1;
    internal const byte Doused = 2;
    internal const int Size = 40;
    internal const int BeamHitFlag = unchecked((int)0x40000000);

    /// <summary>
    /// Layout: bytes 0–3 hold a fixed marker, 4 is 125, 5 the slot, 6 zero, 7 the revision, 8 the
    /// id, and 12 the event revision. Position sits at 16/20, the action at 24, the kind at 25,
    /// damage types at 26 and velocity at 30/34. Bytes 38–39 are zero.
    /// </summary>
    internal static byte[] Build(TorchEvent value, byte revision)
    {
        byte[] bytes = new byte[Size];
        Array.Copy(BitConverter.GetBytes(1296520261u), 0, bytes, 0, 4);
        bytes[4] = 125;
        bytes[5] = value.Slot;
        bytes[6] = 0;
        bytes[7] = revision;
        Array.Copy(BitConverter.GetBytes(value.Id), 0, bytes, 8, 4);
        Array.Copy(BitConverter.GetBytes(value.Revision), 0, bytes, 12, 4);
        Array.Copy(BitConverter.GetBytes(value.X), 0, bytes, 16, 4);
        Array.Copy(BitConverter.GetBytes(value.Y), 0, bytes, 20, 4);
        // Request wins over Lit: a request encodes 7, otherwise Lit gives 1 and anything else
        // gives 2.
        bytes[24] = value.Request ? HitRequest : (value.Lit ? Lit : Doused);
        bytes[25] = EnvironmentKind;
        Array.Copy(BitConverter.GetBytes(value.DamageTypes), 0, bytes, 26, 4);
        Array.Copy(BitConverter.GetBytes(value.VelocityX), 0, bytes, 30, 4);
        Array.Copy(BitConverter.GetBytes(value.VelocityY), 0, bytes, 34, 4);
        bytes[38] = bytes[39] = 0;
        return bytes;
    }

    internal static bool Valid(byte[] packet, byte revision)
    {
        return ValidSlice(new PacketSlice(packet), revision);
    }

    internal static bool ValidSlice(PacketSlice packet, byte revision)
    {
        // Rejects any length other than 40, a wrong marker, type or kind, nonzero padding, a
        // mismatched revision, a non-positive id or a zero event revision.
        if (packet.Length != Size || packet.ReadUInt32(0) != 1296520261u || packet[4] != 125 ||
            packet[6] != 0 || packet[7] != revision || packet[25] != EnvironmentKind ||
            packet[38] != 0 || packet[39] != 0 || packet.ReadInt32(8) <= 0 || packet.ReadUInt32(12) == 0)
            return false;
        // Hit requests need slot 1..3. Lit or doused states need slot 0 and zero damage types.
        if (packet[24] == HitRequest) { if (packet[5] < 1 || packet[5] > 3) return false; }
        else if ((packet[24] != Lit && packet[24] != Doused) || packet[5] != 0 || packet.ReadInt32(26) != 0) return false;
        // NaN or infinite position and velocity components are rejected.
        return Finite(packet.ReadSingle(16)) && Finite(packet.ReadSingle(20)) && Finite(packet.ReadSingle(30)) && Finite(packet.ReadSingle(34));
    }
    private static bool Finite(float number) { return !float.IsNaN(number) && !float.IsInfinity(number); }

    /// <summary>
    /// Re-checks nothing; callers must pass Valid first. Lit is false for every request, because
    /// byte 24 is then 7.
    /// </summary>
    internal static TorchEvent Read(byte[] packet)
    {
        return new TorchEvent
        {
            Id = BitConverter.ToInt32(packet, 8),
            Revision = BitConverter.ToUInt32(packet, 12),
            X = BitConverter.ToSingle(packet, 16),
            Y = BitConverter.ToSingle(packet, 20),
            DamageTypes = BitConverter.ToInt32(packet, 26),
            VelocityX = BitConverter.ToSingle(packet, 30),
            VelocityY = BitConverter.ToSingle(packet, 34),
            Slot = packet[5],
            Request = packet[24] == HitRequest,
            Lit = packet[24] == Lit
        };
    }
}

/// <summary>Accepted-transaction ledger for sequence-regardless housekeeping replies; highest is monotonic.</summary>
public sealed class TransactionLedger
{
    /// <summary>
    /// Holds at most 64 transactions, evicted in admission order.
    /// </summary>
    public const int RecentCapacity = 64;
    public static byte Unknown { get { return StatusNone; } }
    public static byte Accepted { get { return StatusAccepted; } }
    public static byte Executed { get { return StatusExecuted; } }
    private const byte StatusNone = 0;
    private const byte StatusAccepted = 1;
    private const byte StatusExecuted = 2;
    private readonly List<uint> order = new List<uint>();
    private readonly Dictionary<uint, byte> recent = new Dictionary<uint, byte>();
    private uint highest;
    private bool hasHighest;
    public int Count { get { return order.Count; } }
    public uint Highest { get { return highest; } }
    public bool HasHighest { get { return hasHighest; } }

    /// <summary>
    /// Serial-number comparison: the difference is read as signed 32-bit. With highest 0xFFFFFFFF,
    /// txn 2 gives 3 and counts as new, so wraparound continues. An equal txn gives 0 and is not
    /// new.
    /// </summary>
    public bool IsNew(uint txn) { return !hasHighest || unchecked((int)(txn - highest)) > 0; }
    public bool Contains(uint txn) { return recent.ContainsKey(txn); }
    public byte StatusOf(uint txn)
    {
        byte status;
        return recent.TryGetValue(txn, out status) ? status : StatusNone;
    }

    /// <summary>Call only after the guarded handler has accepted the transaction; reject/defer never admits.</summary>
    public void Admit(uint txn, byte status)
    {
        // Re-admitting a known txn only changes its status; its eviction position and highest stay
        // put.
        if (recent.ContainsKey(txn))
        {
            recent[txn] = status;
            return;
        }
        // Highest only moves forward. An older txn is still recorded but leaves highest unchanged.
        if (IsNew(txn)) { highest = txn; hasHighest = true; }
        recent[txn] = status;
        order.Add(txn);
        // Evicts by admission order, not txn value. At most one entry exceeds capacity per call.
        while (order.Count > RecentCapacity)
        {
            uint evicted = order[0];
            order.RemoveAt(0);
            recent.Remove(evicted);
        }
    }

    /// <summary>
    /// Never inserts; unknown transactions are ignored.
    /// </summary>
    public void Update(uint txn, byte status)
    {
        if (recent.ContainsKey(txn)) recent[txn] = status;
    }

    public void Clear()
    {
        highest = 0;
        hasHighest = false;
        order.Clear();
        recent.Clear();
    }

    public int CountWithStatus(byte status)
    {
        int count = 0;
        // Walks order, and every entry in order is also in recent, so this matches a count over
        // the stored statuses.
        for (int i = 0; i < order.Count; i++)
        {
            byte value;
            if (recent.TryGetValue(order[i], out value) && value == status) count++;
        }
        return count;
    }
}

/// <summary>Bounded ledger of recent environment transactions; evicts the one farthest behind the highest.</summary>
public sealed class EnvironmentTransactionLedger
{
    public const int RecentCapacity = 64;
    public static byte Unknown { get { return Accepted0; } }
    public static byte Accepted { get { return Accepted1; } }
    public static byte Executed { get { return Accepted2; } }
    private const byte Accepted0 = 0;
    private const byte Accepted1 = 1;
    private const byte Accepted2 = 2;
    private readonly Dictionary<uint, byte> recent = new Dictionary<uint, byte>();
    private uint highest;
    private bool hasHighest;
    public int Count { get { return recent.Count; } }
    public uint Highest { get { return highest; } }
    public bool HasHighest { get { return hasHighest; } }

    public bool IsNew(uint txn) { return !hasHighest || unchecked((int)(txn - highest)) > 0; }
    public bool Contains(uint txn) { return recent.ContainsKey(txn); }
    public byte StatusOf(uint txn) { byte status; return recent.TryGetValue(txn, out status) ? status : Unknown; }
    /// <summary>
    /// Duplicate handling and the highest update match TransactionLedger.
    /// </summary>
    public void Admit(uint txn, byte status)
    {
        if (recent.ContainsKey(txn))
        {
            recent[txn] = status;
            return;
        }
        if (IsNew(txn)) { highest = txn; hasHighest = true; }
        recent[txn] = status;
        // Evicts the key with the largest unsigned distance behind highest, which can be the txn
        // just admitted. For example, with highest 100 and keys 37..100 held, admitting 10 gives
        // it distance 90, so 10 is removed immediately.
        if (recent.Count > RecentCapacity)
        {
            uint oldest = txn;
            uint distance = 0;
            foreach (uint key in recent.Keys)
            {
                uint candidate = unchecked(highest - key);
                if (candidate > distance) { distance = candidate; oldest = key; }
            }
            recent.Remove(oldest);
        }
    }
    public void Update(uint txn, byte status) { if (recent.ContainsKey(txn)) recent[txn] = status; }
    public void Clear() { highest = 0; hasHighest = false; recent.Clear(); }
    public int CountWithStatus(byte status) { int count = 0; foreach (byte value in recent.Values) if (value == status) count++; return count; }
}


/// <summary>Pools ReceivedPacket objects and their input buffers by capacity class.</summary>
internal sealed class ReceivedPacketPool : IPacketRecycler
{
    /// <summary>
    /// Requests above 1200 bytes get an exact-size array that is never pooled.
    /// </summary>
    private static readonly int[] Capacities = new int[] { 64, 128, 256, 512, 1024, 1200 };
    private const int MaxPooledPackets = 64;
    private const int MaxPooledBuffersPerBucket = 32;
    private readonly Stack<ReceivedPacket> packets = new Stack<ReceivedPacket>();
    /// <summary>
    /// Bucket stacks are created lazily on first recycle; Rent treats a null stack as empty.
    /// </summary>
    private readonly Stack<byte[]>[] buffers = new Stack<byte[]>[Capacities.Length];
    private bool closed;
    internal bool IsClosed { get { return closed; } }

    internal ReceivedPacket Rent(int size)
    {
        // Rent ignores closed. After Close it still works, but it finds nothing pooled.
        ReceivedPacket packet = packets.Count > 0 ? packets.Pop() : new ReceivedPacket();
        packet.Owner = this;
        int bucket = BucketIndex(size);
        Stack<byte[]> stack = bucket < 0 ? null : buffers[bucket];
        // For example, size 300 picks the 512 bucket, so the buffer holds 512 bytes while count is
        // 300. Offset stays 0 from a fresh object or from recycle.
        packet.buffer = stack != null && stack.Count > 0 ? stack.Pop() : new byte[bucket < 0 ? size : Capacities[bucket]];
        packet.count = size;
        return packet;
    }

    private static int BucketIndex(int size)
    {
        // Returns the first capacity that fits, or -1 when size exceeds 1200.
        for (int i = 0; i < Capacities.Length; i++) if (size <= Capacities[i]) return i;
        return -1;
    }

    public void RecycleReceivedPacket(ReceivedPacket packet)
    {
        // Skips packets from another pool. Recycle clears Owner, so a second Release of the same
        // packet does nothing.
        if (packet == null || !ReferenceEquals(packet.Owner, this)) return;
        byte[] buffer = packet.buffer;
        packet.Owner = null;
        // Every field is reset before pooling, so a reused packet carries no sender, peer, token
        // or timing from its previous use.
        packet.buffer = null; packet.sender = null; packet.peer = default(PeerHandle);
        packet.synthetic = false; packet.receivedAt = 0; packet.offset = 0; packet.count = 0;
        packet.connectionToken = 0; packet.receivePumpSerial = 0; packet.lane = 0;
        // Once closed, packets are still reset but nothing is kept.
        if (closed) return;
        int bucket = buffer == null ? -1 : BucketIndex(buffer.Length);
        // Only buffers whose length exactly equals a capacity are kept. A 100-byte array maps to
        // the 128 bucket but fails the length test and is dropped.
        if (bucket >= 0 && buffer.Length == Capacities[bucket])
        {
            Stack<byte[]> stack = buffers[bucket];
            if (stack == null) { stack = new Stack<byte[]>(MaxPooledBuffersPerBucket); buffers[bucket] = stack; }
            if (stack.Count < MaxPooledBuffersPerBucket) stack.Push(buffer);
        }
        if (packets.Count < MaxPooledPackets) packets.Push(packet);
    }

    internal void Close()
    {
        // Setting closed stops later recycles from refilling the pool that Close just emptied.
        closed = true;
        packets.Clear();
        Array.Clear(buffers, 0, buffers.Length);
    }
}

/// <summary>
/// One received datagram. Only [<see cref="offset"/>, <see cref="offset"/> + <see cref="count"/>)
/// of <see cref="buffer"/> is valid for this packet.
/// </summary>
public sealed class ReceivedPacket
{
    /// <summary>
    /// Set by Rent and cleared by recycle; while it is null, Release does nothing.
    /// </summary>
    internal ReceivedPacketPool Owner;
    public IPEndPoint sender;
    public PeerHandle peer;
    public bool synthetic;
    public double receivedAt;
    public byte[] buffer;
    public int offset;
    public int count;
    public ulong connectionToken;
    internal long receivePumpSerial;
    public int lane;

    /// <summary>
    /// Reports the valid byte count, which can be smaller than buffer.Length.
    /// </summary>
    public int Length { get { return count; } }
    /// <summary>Returns this packet and its buffer to its owning pool.</summary>
    internal void Release() { if (Owner != null) Owner.RecycleReceivedPacket(this); }
}
}
