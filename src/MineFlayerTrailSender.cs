/*
 * Queues trail frames per projectile, encodes each into packets once, and sends them to up to
 * three peers under per-call budgets. Queue stores the newest encoded Blob for a projectile. Pump
 * walks the (active owner, peer) pairs round-robin, starting a Flight over the Blob for each peer
 * that has not begun that sequence, and sends one packet per chosen pair. Blobs are reference
 * counted by the owner's Latest slot and by each flight, and their charge counts toward
 * RetainedBytes only while referenced. A pumping flag keeps SetPeers, Queue, Expire, Clear and
 * nested Pump from changing state while the send callback runs.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Peers share one encoded packet array per revision/snapshot.
    public sealed class MineFlayerTrailSender
    {
        /// <summary>
        /// MaxPeers fixes the size of every per-peer array. MaxActive limits owners with something
        /// to send, and MaxOwners limits the owner table, whose records persist until Clear.
        /// </summary>
        public const int MaxOwners = 4096, MaxActive = 256, MaxPeers = 3;
        public const int MaxBytes = 4 * 1024 * 1024;
        public const int MaxDatagramsPerPump = 32;
        public const float SendSeconds = .2f;
        /// <summary>
        /// One encoded frame shared by all peers. Charge is added to bytes when References goes
        /// from 0 to 1 and removed when it returns to 0.
        /// </summary>
        private sealed class Blob { public byte[][] Packets; public uint Sequence; public byte Revision; public float Captured; public int Charge, References; }
        /// <summary>
        /// A peer's progress through a Blob; Chunk is the index of the next packet.
        /// </summary>
        private sealed class Flight { public Blob Blob; public int Chunk; }
        private sealed class Owner
        {
            public uint Sequence;
            public ushort Resource, Template;
            public bool Closed, Active;
            public Blob Latest;
            public readonly Flight[] Flights = new Flight[MaxPeers];
            /// <summary>
            /// Sequence last started for each peer, so a given Latest is started at most once per
            /// peer, even if its flight is later aborted.
            /// </summary>
            public readonly uint[] Used = new uint[MaxPeers];
        }
        /// <summary>
        /// Flat charge added to bytes when an owner record is created.
        /// </summary>
        private const int OwnerBytes = 384;
        private readonly Dictionary<uint, Owner> owners = new Dictionary<uint, Owner>();
        /// <summary>
        /// Owners holding a Latest blob or an open flight; Pump and expiry iterate only these.
        /// </summary>
        private readonly List<Owner> active = new List<Owner>();
        private readonly PeerHandle[] peers = new PeerHandle[MaxPeers];
        /// <summary>
        /// Peers that would block or were not connected during the current Pump; cleared at the
        /// start of each Pump.
        /// </summary>
        private readonly bool[] blocked = new bool[MaxPeers];
        /// <summary>
        /// cursor carries the round-robin position from one Pump call to the next.
        /// </summary>
        private int bytes, cursor;
        private float clock;
        private bool pumping;
        public int Count { get { return owners.Count; } }
        public int ActiveCount { get { return active.Count; } }
        public int RetainedBytes { get { return bytes; } }
        /// <summary>
        /// Reports work a valid peer could still receive: an unfinished flight, or a Latest whose
        /// sequence that peer has not started.
        /// </summary>
        public bool HasPending
        {
            get
            {
                foreach (Owner owner in active)
                    for (int peer = 0; peer < MaxPeers; peer++)
                        if (peers[peer].IsValid && (owner.Flights[peer] != null || owner.Latest != null && owner.Used[peer] != owner.Sequence)) return true;
                return false;
            }
        }
        public long AcceptedDatagrams { get; private set; }
        public long AbortedFlights { get; private set; }
        public long BudgetRejects { get; private set; }
        private bool Advance(float now)
        {
            if (!MineFlayerTrailWire.Finite(now) || now < clock) return false;
            clock = now; return true;
        }
        private void Retain(Blob blob)
        {
            if (blob.References++ == 0) bytes += blob.Charge;
        }
        private void Release(Blob blob)
        {
            if (blob != null && --blob.References == 0) bytes -= blob.Charge;
        }
        private void Drop(Owner owner, int peer)
        {
            if (owner.Flights[peer] == null) return;
            Release(owner.Flights[peer].Blob); owner.Flights[peer] = null;
        }
        /// <summary>
        /// All validation happens before any change, so a rejected list leaves the table untouched.
        /// Kept peers stay in their slots. A removed peer's flights are dropped and its Used
        /// entries reset to 0, so a newcomer in that slot is eligible for each owner's current
        /// Latest. Newcomers take the first free slots.
        /// </summary>
        public bool SetPeers(IList<PeerHandle> current)
        {
            if (pumping || current == null || current.Count > MaxPeers) return false;
            for (int i = 0; i < current.Count; i++)
            {
                PeerHandle peer = current[i];
                if (!peer.IsValid) return false;
                for (int j = 0; j < i; j++)
                    if (current[i].Equals(current[j])) return false;
            }
            for (int i = 0; i < MaxPeers; i++)
            {
                bool kept = false;
                for (int j = 0; j < current.Count; j++) kept |= peers[i].Equals(current[j]);
                if (!kept && peers[i].IsValid)
                {
                    foreach (Owner owner in owners.Values) { Drop(owner, i); owner.Used[i] = 0; }
                    peers[i] = default(PeerHandle);
                }
            }
            for (int i = 0; i < current.Count; i++)
            {
                bool known = false;
                for (int j = 0; j < MaxPeers; j++) known |= peers[j].Equals(current[i]);
                if (known) continue;
                for (int j = 0; j < MaxPeers; j++)
                    if (!peers[j].IsValid) { peers[j] = current[i]; break; }
            }
            return true;
        }
        public void Expire(float now)
        {
            // Callback re-entry cannot mutate peers or tear down an owner from
            // underneath an in-progress send pump.
            if (!pumping && Advance(now)) ExpireCore(now);
        }
        private void ExpireCore(float now)
        {
            // Iterating backward means RemoveAt never skips the next owner.
            for (int index = active.Count - 1; index >= 0; index--)
            {
                Owner owner = active[index]; bool live = false;
                for (int peer = 0; peer < MaxPeers; peer++)
                {
                    Flight flight = owner.Flights[peer];
                    // Age is measured from the blob's capture time, not from when sending began.
                    if (flight != null && now - flight.Blob.Captured >= SendSeconds) { Drop(owner, peer); AbortedFlights++; }
                    live |= owner.Flights[peer] != null;
                }
                if (owner.Latest != null && now - owner.Latest.Captured >= SendSeconds)
                { Release(owner.Latest); owner.Latest = null; }
                // An owner with nothing left leaves active but stays in owners, keeping its
                // sequence and closed state.
                if (owner.Latest == null && !live)
                { owner.Active = false; active.RemoveAt(index); }
            }
        }
        /// <summary>
        /// Rejects a capture time that is not finite, is negative, falls after now or is
        /// SendSeconds old. Also rejects a backward clock, a null frame, or a zero id or sequence.
        /// </summary>
        public bool Queue(MineFlayerTrailWire.Frame frame, byte revision, float now, float capturedAt)
        {
            // A pump can call the transport before every packet is accepted.
            // Re-entrant captures must never mutate owner tables in between.
            if (pumping || !MineFlayerTrailWire.Finite(capturedAt) || capturedAt < 0 || capturedAt > now ||
                now - capturedAt >= SendSeconds || !Advance(now) || frame == null || frame.ProjectileId == 0 || frame.Sequence == 0) return false;
            ExpireCore(now);
            bool reachable = false;
            // Nothing is queued while no peer is valid.
            for (int i = 0; i < MaxPeers; i++) reachable |= peers[i].IsValid;
            if (!reachable) return false;
            Owner owner;
            // The sequence check below uses the signed difference, so a wrap from 0xFFFFFFFF to 1
            // still counts as newer.
            owners.TryGetValue(frame.ProjectileId, out owner);
            // A known owner only accepts a newer sequence for the same resources.
            if (owner != null && (owner.Closed || owner.Resource != frame.Owner || owner.Template != frame.Template ||
                (int)(frame.Sequence - owner.Sequence) <= 0)) return false;
            // A brand-new owner needs a free owner slot, and an inactive owner needs a free active
            // slot.
            if ((owner == null && owners.Count >= MaxOwners) || ((owner == null || !owner.Active) && active.Count >= MaxActive)) return false;
            // An ended frame is charged as zero vertices; a non-ended frame without a mesh is
            // refused.
            int count = frame.Ended ? 0 : frame.Mesh == null ? -1 : frame.Mesh.Count;
            if (count < 0 || count > MineFlayerTrailSampler.MaxVertices) return false;
            // If ChunkCount(100) were 4, a 100-vertex frame would be charged 3600 + 384 + 256 =
            // 4240 bytes.
            int charge = count * 36 + MineFlayerTrailWire.ChunkCount(count) * 96 + MaxActive;
            // The check subtracts from MaxBytes and includes a new owner's record charge. Encoding
            // runs only after it passes.
            if (bytes > MaxBytes - charge - (owner == null ? OwnerBytes : 0)) { BudgetRejects++; return false; }
            byte[][] packets;
            if (!MineFlayerTrailWire.TryEncode(frame, revision, out packets)) return false;
            if (owner == null) { owner = new Owner { Resource = frame.Owner, Template = frame.Template }; owners.Add(frame.ProjectileId, owner); bytes += OwnerBytes; }
            if (!owner.Active) { owner.Active = true; active.Add(owner); }
            // Ending a projectile abandons every in-progress flight for it. Closed then refuses
            // later frames for this id.
            if (frame.Ended) for (int peer = 0; peer < MaxPeers; peer++) Drop(owner, peer);
            // The previous Latest loses the owner's reference; its bytes stay counted while any
            // flight still uses it.
            Release(owner.Latest);
            owner.Latest = new Blob { Packets = packets, Sequence = frame.Sequence, Revision = revision, Captured = capturedAt, Charge = charge };
            Retain(owner.Latest);
            owner.Sequence = frame.Sequence; owner.Closed = frame.Ended;
            return true;
        }
        public int Pump(float now, byte revision, int datagramBudget, int byteBudget, Func<PeerHandle, byte[], SendResult> send)
        {
            // A byteBudget below 1164 sends nothing.
            if (pumping || send == null || datagramBudget <= 0 || byteBudget < 1164 || !Advance(now)) return 0;
            // Expired work is removed first, and every peer starts unblocked.
            ExpireCore(now); Array.Clear(blocked, 0, MaxPeers);
            // At most 32 datagrams are sent per call, whatever datagramBudget allows.
            int sent = 0; int limit = Math.Min(datagramBudget, MaxDatagramsPerPump);
            pumping = true;
            try
            {
                while (sent < limit && byteBudget >= 1164)
                {
                    Owner chosen = null; Flight flight = null; int chosenPeer = 0;
                    int total = active.Count * MaxPeers;
                    for (int scan = 0; scan < total; scan++)
                    {
                        // With 2 active owners, total is 6: cursor 5 picks owner 1, peer 2, and
                        // the cursor then wraps to 0. The modulo also copes with a cursor left
                        // over from a larger active list.
                        int combined = cursor++ % total;
                        if (cursor >= total) cursor = 0;
                        int owner = combined / MaxPeers, peer = combined % MaxPeers;
                        Owner candidate = active[owner];
                        chosenPeer = peer;
                        if (!peers[peer].IsValid || blocked[peer]) continue;
                        flight = candidate.Flights[peer];
                        if (flight == null && candidate.Latest != null && candidate.Used[peer] != candidate.Sequence)
                        {
                            // A Latest encoded under another revision is skipped without marking
                            // Used, so it can still start in a later Pump with a matching
                            // revision.
                            if (candidate.Latest.Revision != revision) continue;
                            // Intentional nonblocking fanout: do not retain a
                            // strong copy for every currently unreachable peer.
                            candidate.Used[peer] = candidate.Sequence;
                            flight = new Flight { Blob = candidate.Latest };
                            Retain(flight.Blob); candidate.Flights[peer] = flight;
                        }
                        if (flight != null) { chosen = candidate; break; }
                    }
                    // A full scan with no eligible pair, including when no owner is active, ends
                    // the pump.
                    if (chosen == null) break;
                    // A flight started under a different revision is abandoned instead of sent.
                    if (flight.Blob.Revision != revision) { Drop(chosen, chosenPeer); AbortedFlights++; continue; }
                    byte[] packet = flight.Blob.Packets[flight.Chunk];
                    // Both budgets are spent before the send, whatever its outcome.
                    sent++; byteBudget -= packet.Length;
                    // An exception from the callback aborts this flight and propagates; finally
                    // still clears pumping.
                    SendResult result; try { result = send(peers[chosenPeer], packet); }
                    catch { Drop(chosen, chosenPeer); AbortedFlights++; throw; }
                    // A sent packet advances the chunk, and the flight is released after the last
                    // one. A would-block or not-connected peer is skipped for the rest of this
                    // pump but keeps its flight position; any other result aborts the flight.
                    if (result == SendResult.Sent) { AcceptedDatagrams++; if (++flight.Chunk == flight.Blob.Packets.Length) Drop(chosen, chosenPeer); }
                    else if (result == SendResult.WouldBlock || result == SendResult.NotConnected) blocked[chosenPeer] = true;
                    else { Drop(chosen, chosenPeer); AbortedFlights++; }
                }
            }
            finally { pumping = false; }
            return sent;
        }
        public void Clear()
        {
            if (pumping) throw new InvalidOperationException("Trail sender cannot clear during send callback");
            // bytes is reset directly, so blobs are dropped without individual Release calls.
            owners.Clear(); active.Clear(); Array.Clear(peers, 0, MaxPeers);
            bytes = cursor = 0; clock = 0; AcceptedDatagrams = AbortedFlights = BudgetRejects = 0;
        }
    }
}
