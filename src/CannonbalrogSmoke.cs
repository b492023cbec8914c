/*
 * Reads the three smoke particle systems of one specific enemy actor and checks that their
 * hierarchy, components and settings match a fixed layout. It samples their live particles into
 * double-buffered snapshots and queues encoded frames per enemy, sending each frame in chunks to
 * up to three peers under byte, datagram and age limits. It then replays received frames onto
 * cloned particle systems whose own simulation is switched off. CannonbalrogSmokeResources serves
 * the validated systems by index 0 to 2 to both the sampler and the visual. Frame.Systems carries
 * sampler snapshots into the visual. The sender accepts frames only after SetPeers has registered
 * at least one peer, and Pump must not be re-entered from its own send callback.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Accepts only an actor with the expected EnemyGuid and exact smoke layout. Any deviation
    /// throws InvalidOperationException, so a caller either gets exactly three validated systems or
    /// none.
    /// </summary>
    public sealed class CannonbalrogSmokeResources
    {
        public const string Guid = "5e0af7f7d9de4755a68d2fd3bbc15df4";
        /// <summary>
        /// Index 0 is the "Smoke Particles" node, 1 the nested "Trail ParticleSystem", 2 "Room
        /// Smoke Particles"; every per-kind array in this document is sized by this count.
        /// </summary>
        public const int SystemCount = 3;
        readonly UnityEngine.ParticleSystem[] systems;

        public CannonbalrogSmokeResources(AIActor actor)
        {
            if (actor == null || actor.EnemyGuid != Guid) throw new InvalidOperationException("Cannonbalrog smoke actor mismatch");
            // Child throws when the name is absent or appears twice under the same parent, so each
            // lookup is unambiguous.
            UnityEngine.Transform roots = Child(actor.transform, "Smoke Particles");
            UnityEngine.Transform trails = Child(roots, "Trail Particles");
            UnityEngine.Transform outer = Child(trails, "Trail ParticleSystem");
            UnityEngine.Transform room = Child(actor.transform, "Room Smoke Particles");
            // Fixed child counts at every level mean no extra emitter can sit under these nodes
            // unseen.
            if (roots.childCount != 1 || trails.childCount != 1 || outer.childCount != 0 || room.childCount != 0)
                throw new InvalidOperationException("Cannonbalrog smoke hierarchy changed");
            // With particle false, the intermediate "Trail Particles" node may carry nothing but
            // its Transform.
            ValidateComponents(trails, null, null, false);
            // Kind 0 passes the trails node as the expected RotationChild of its controller; kinds
            // 1 and 2 pass null.
            systems = new UnityEngine.ParticleSystem[]
            {
                System(roots, actor, trails, 0),
                System(outer, actor, null, 1),
                System(room, actor, null, 2)
            };
            // The true argument includes inactive objects, so a disabled extra system is still
            // caught; exactly three must exist and each must be one already validated.
            UnityEngine.ParticleSystem[] all = actor.GetComponentsInChildren<UnityEngine.ParticleSystem>(true);
            if (all.Length != 3) throw new InvalidOperationException("Cannonbalrog smoke system set changed");
            foreach (UnityEngine.ParticleSystem value in all)
                if (value != systems[0] && value != systems[1] && value != systems[2])
                    throw new InvalidOperationException("Cannonbalrog smoke system not represented");
        }

        /// <summary>
        /// The returned instance can later compare equal to null in Unity if the actor is
        /// destroyed, which Sample checks on every call.
        /// </summary>
        public UnityEngine.ParticleSystem GetSystem(int kind)
        {
            if (kind < 0 || kind >= SystemCount) throw new ArgumentOutOfRangeException("kind");
            return systems[kind];
        }

        /// <summary>
        /// Kind 1 gives 1000 and kinds 0 and 2 give 5000; the 5000-element scratch arrays in the
        /// sampler and visual rely on 5000 being the largest.
        /// </summary>
        public static int Capacity(int kind)
        {
            if (kind < 0 || kind >= SystemCount) throw new ArgumentOutOfRangeException("kind");
            return kind == 1 ? 1000 : 5000;
        }

        /// <summary>
        /// Scans direct children only and matches names exactly.
        /// </summary>
        static UnityEngine.Transform Child(UnityEngine.Transform parent, string name)
        {
            UnityEngine.Transform found = null;
            for (int index = 0; index < parent.childCount; index++)
            {
                UnityEngine.Transform child = parent.GetChild(index);
                if (child.name != name) continue;
                if (found != null) throw new InvalidOperationException("Cannonbalrog smoke child ambiguous");
                found = child;
            }
            if (found == null) throw new InvalidOperationException("Cannonbalrog smoke child missing: " + name);
            return found;
        }

        /// <summary>
        /// Checks that the live system matches what the sampler captures and the visual rebuilds:
        /// world space, uniform size and rotation, view-aligned billboards, no sub-emitters,
        /// collision, trails or lights, and maxParticles equal to Capacity(kind).
        /// </summary>
        static UnityEngine.ParticleSystem System(
            UnityEngine.Transform node,
            AIActor actor,
            UnityEngine.Transform rotation,
            int kind)
        {
            ValidateComponents(node, actor, rotation, true);
            UnityEngine.ParticleSystem value = node.GetComponent<UnityEngine.ParticleSystem>();
            UnityEngine.ParticleSystemRenderer renderer = node.GetComponent<UnityEngine.ParticleSystemRenderer>();
            PowderSkullParticleController controller = node.GetComponent<PowderSkullParticleController>();
            // Kinds 0 and 1 must have a matching controller and kind 2 must not; for example, kind
            // 2 with a controller makes both sides true and throws.
            if ((kind == 2) == (controller != null))
                throw new InvalidOperationException("Cannonbalrog smoke controller set changed");
            if (value == null || renderer == null || renderer.sharedMaterial == null)
                throw new InvalidOperationException("Cannonbalrog smoke renderer missing");
            if (value.main.maxParticles != Capacity(kind) ||
                value.main.simulationSpace != UnityEngine.ParticleSystemSimulationSpace.World ||
                value.main.startSize3D || value.main.startRotation3D ||
                renderer.renderMode != UnityEngine.ParticleSystemRenderMode.Billboard ||
                renderer.alignment != UnityEngine.ParticleSystemRenderSpace.View ||
                value.subEmitters.enabled || value.collision.enabled || value.trails.enabled || value.lights.enabled)
                throw new InvalidOperationException("Cannonbalrog smoke representation changed");
            return value;
        }

        /// <summary>
        /// Every component except the Transform must be counted or the method throws. A controller
        /// counts only if its ParentAnimator is the actor's aiAnimator and its RotationChild equals
        /// rotation. With particle false, any other component throws.
        /// </summary>
        static void ValidateComponents(UnityEngine.Transform node, AIActor actor, UnityEngine.Transform rotation, bool particle)
        {
            int particleCount = 0, rendererCount = 0, controllerCount = 0;
            foreach (UnityEngine.Component component in node.GetComponents<UnityEngine.Component>())
            {
                if (component is UnityEngine.Transform) continue;
                if (particle && component is UnityEngine.ParticleSystem) { particleCount++; continue; }
                if (particle && component is UnityEngine.ParticleSystemRenderer) { rendererCount++; continue; }
                PowderSkullParticleController controller = component as PowderSkullParticleController;
                if (particle && controller != null && actor != null && actor.aiAnimator != null &&
                    controller.ParentAnimator == actor.aiAnimator && controller.RotationChild == rotation) { controllerCount++; continue; }
                throw new InvalidOperationException("Cannonbalrog smoke component not represented");
            }
            // When particle is true there must be exactly one system and one renderer. Zero
            // controllers pass here, and System then enforces presence per kind.
            if (particleCount != (particle ? 1 : 0) || rendererCount != (particle ? 1 : 0) || controllerCount > 1)
                throw new InvalidOperationException("Cannonbalrog smoke components ambiguous");
        }
    }

    /// <summary>
    /// Sample fills the pending snapshots and swaps them into current only after all three systems
    /// pass, so a throw mid-sample leaves GetSnapshot returning the previous complete sample. The
    /// buffers are reused: an object obtained from GetSnapshot is overwritten by the second Sample
    /// after it.
    /// </summary>
    public sealed class CannonbalrogSmokeSampler
    {
        /// <summary>
        /// Size and Color hold the values evaluated at the particle's current age, not its start
        /// values.
        /// </summary>
        public struct Particle
        {
            public UnityEngine.Vector3 Position;
            public float Size;
            public float Rotation;
            public float StartLifetime;
            public float RemainingLifetime;
            public UnityEngine.Color32 Color;
            public uint Seed;
        }

        /// <summary>
        /// Particles is allocated once at Capacity(kind); only the first Count entries belong to
        /// this sample, and later entries may hold data from earlier samples.
        /// </summary>
        public sealed class SystemSnapshot
        {
            public bool Visible;
            public UnityEngine.Vector3 Position, Euler, Scale;
            public int Count;
            public readonly Particle[] Particles;
            internal SystemSnapshot(int capacity)
            {
                Particles = new Particle[capacity];
            }
        }

        readonly CannonbalrogSmokeResources resources;
        /// <summary>
        /// Sized to the largest capacity so GetParticles can return every particle of any kind
        /// without allocating.
        /// </summary>
        readonly UnityEngine.ParticleSystem.Particle[] native = new UnityEngine.ParticleSystem.Particle[5000];
        /// <summary>
        /// Until the first Sample, current holds zeroed snapshots with Visible false and Count 0.
        /// </summary>
        SystemSnapshot[] current = Buffers();
        SystemSnapshot[] pending = Buffers();

        public CannonbalrogSmokeSampler(CannonbalrogSmokeResources resources)
        {
            if (resources == null) throw new ArgumentNullException("resources");
            this.resources = resources;
        }

        public SystemSnapshot GetSnapshot(int kind)
        {
            if (kind < 0 || kind >= CannonbalrogSmokeResources.SystemCount) throw new ArgumentOutOfRangeException("kind");
            return current[kind];
        }

        public void Sample()
        {
            for (int kind = 0; kind < CannonbalrogSmokeResources.SystemCount; kind++)
            {
                UnityEngine.ParticleSystem system = resources.GetSystem(kind);
                if (system == null) throw new InvalidOperationException("Cannonbalrog smoke source gone");
                UnityEngine.ParticleSystemRenderer renderer = system.GetComponent<UnityEngine.ParticleSystemRenderer>();
                if (renderer == null) throw new InvalidOperationException("Cannonbalrog smoke renderer gone");
                SystemSnapshot output = pending[kind];
                // Visible requires an active hierarchy and an enabled renderer. An invisible
                // system still records its pose but stores zero particles.
                output.Visible = system.gameObject.activeInHierarchy && renderer.enabled;
                output.Position = system.transform.position;
                output.Euler = system.transform.eulerAngles;
                output.Scale = system.transform.lossyScale;
                if (!Finite(output.Position) || !Finite(output.Euler) || !Finite(output.Scale))
                    throw new InvalidOperationException("Cannonbalrog smoke pose invalid");
                int capacity = CannonbalrogSmokeResources.Capacity(kind);
                // The live system is re-checked on every sample because its settings can change
                // after the constructor validated them.
                if (system.main.maxParticles != capacity || system.main.simulationSpace != UnityEngine.ParticleSystemSimulationSpace.World ||
                    system.particleCount < 0 || system.particleCount > capacity)
                    throw new InvalidOperationException("Cannonbalrog smoke source capacity or space changed");
                // The captured count must equal particleCount, so a partial capture throws instead
                // of reaching current.
                output.Count = output.Visible ? system.GetParticles(native) : 0;
                if (output.Count < 0 || output.Count > capacity || (output.Visible && output.Count != system.particleCount))
                    throw new InvalidOperationException("Cannonbalrog smoke particle capture truncated");
                for (int index = 0; index < output.Count; index++)
                {
                    UnityEngine.ParticleSystem.Particle value = native[index];
                    // GetCurrentSize and GetCurrentColor bake in the size and color modules, which
                    // the visual disables and therefore shows as start values.
                    Particle stored = new Particle
                    {
                        Position = value.position, Size = value.GetCurrentSize(system), Rotation = value.rotation,
                        Color = value.GetCurrentColor(system), Seed = value.randomSeed,
                        StartLifetime = value.startLifetime, RemainingLifetime = value.remainingLifetime
                    };
                    // Rejects NaN or infinity anywhere and requires size >= 0, start lifetime > 0
                    // and 0 <= remaining <= start lifetime.
                    if (!Finite(stored.Position) || !Finite(stored.Size) || stored.Size < 0f || !Finite(stored.Rotation) ||
                        !Finite(stored.StartLifetime) || stored.StartLifetime <= 0f ||
                        !Finite(stored.RemainingLifetime) || stored.RemainingLifetime < 0f || stored.RemainingLifetime > stored.StartLifetime)
                        throw new InvalidOperationException("Cannonbalrog smoke particle invalid");
                    output.Particles[index] = stored;
                }
            }
            // The swap publishes the newly filled buffers and recycles the old ones as the next
            // pending set.
            SystemSnapshot[] exchange = current;
            current = pending;
            pending = exchange;
        }

        static SystemSnapshot[] Buffers()
        {
            SystemSnapshot[] result = new SystemSnapshot[CannonbalrogSmokeResources.SystemCount];
            for (int index = 0; index < result.Length; index++)
                result[index] = new SystemSnapshot(CannonbalrogSmokeResources.Capacity(index));
            return result;
        }

        static bool Finite(float value)
        {
            // Finite means neither NaN nor positive or negative infinity.
            return !(float.IsNaN(value) || float.IsInfinity(value));
        }

        static bool Finite(UnityEngine.Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }
    }

    /// <summary>
    /// Keeps only the newest prepared frame per enemy (an Owner's Latest Blob). Each peer gets a
    /// Flight that sends that blob chunk by chunk, one datagram per send. A blob is
    /// reference-counted by Latest and by each Flight holding it, and its Charge stays in bytes
    /// while any reference remains. Built but unaccepted packets are charged as well. Frames and
    /// flights older than SendSeconds from capture are dropped.
    /// </summary>
    public sealed class CannonbalrogSmokeSender
    {
        public const int MaxOwners = 32;
        public const int MaxPeers = 3;
        /// <summary>
        /// Pump stops building new packets once bytes would exceed this limit less 1164.
        /// </summary>
        public const int MaxBytes = 8 * 1024 * 1024;
        public const int MaxDatagramsPerPump = 32;
        public const float SendSeconds = 0.2f;
        const int BlobOverhead = 256;
        /// <summary>
        /// bytes starts from BaseBytes and Clear restores it, so every budget check includes this
        /// fixed baseline.
        /// </summary>
        const int BaseBytes = 1221920;
        readonly CannonbalrogSmokeCodec codec = new CannonbalrogSmokeCodec();
        readonly List<Owner> owners = new List<Owner>();
        readonly PeerHandle[] peers = new PeerHandle[MaxPeers];
        readonly bool[] peerKept = new bool[MaxPeers];
        readonly bool[] blocked = new bool[MaxPeers];
        int bytes = BaseBytes;
        /// <summary>
        /// Round-robin position over owner-by-peer pairs, kept across Pump calls so each search
        /// resumes after the last pair served.
        /// </summary>
        int cursor;
        /// <summary>
        /// Last accepted time; Advance refuses any time earlier than this.
        /// </summary>
        float clock;
        /// <summary>
        /// True only inside Pump. During the send callback, SetPeers, Expire, Queue and Pump refuse
        /// to act, and Clear throws.
        /// </summary>
        bool pumping;

        public int Count { get { return owners.Count; } }
        public int RetainedBytes { get { return bytes; } }
        public bool HasPending
        {
            get
            {
                // Pending means a valid peer has a flight in progress or has not yet started the
                // owner's current sequence.
                foreach (Owner owner in owners)
                    for (int peer = 0; peer < MaxPeers; peer++)
                        if (peers[peer].IsValid && (owner.Flights[peer] != null || owner.Latest != null && owner.Used[peer] != owner.Sequence))
                            return true;
                return false;
            }
        }
        public long AcceptedDatagrams { get; private set; }
        public long AbortedFlights { get; private set; }
        public long ExpiredBlobs { get; private set; }
        public long BudgetRejects { get; private set; }
        public long QueuedFrames { get; private set; }
        public long QueuedEncodedBytes { get; private set; }
        public int PeakEncodedBytes { get; private set; }
        public int PeakChunks { get; private set; }
        public long AcceptedBytes { get; private set; }
        public long AdapterCompletedFlights { get; private set; }

        bool Advance(float now)
        {
            // Rejects non-finite times and times going backwards; a repeated equal time is
            // accepted.
            if (!CannonbalrogSmokeWire.Finite(now) || now < clock) return false;
            clock = now;
            return true;
        }

        /// <summary>
        /// The charge is added on the first reference and removed when the last one is released;
        /// Release ignores null.
        /// </summary>
        void Retain(Blob blob) { if (blob.References++ == 0) bytes += blob.Charge; }
        void Release(Blob blob) { if (blob != null && --blob.References == 0) bytes -= blob.Charge; }
        /// <summary>
        /// Removes the unsent packet's bytes and the flight's blob reference; a peer without a
        /// flight is left untouched.
        /// </summary>
        void DropFlight(Owner owner, int peer)
        {
            Flight flight = owner.Flights[peer];
            if (flight == null) return;
            if (flight.Packet != null) bytes -= flight.Packet.Length;
            Release(flight.Blob);
            owner.Flights[peer] = null;
        }

        /// <summary>
        /// The whole list is checked first (valid handles, no duplicates, at most three), so a
        /// rejected list changes nothing. Kept peers stay in their slots and continue their
        /// flights. For example, slots [A,B,C] with current [B,D] clear slots 0 and 2, and D then
        /// takes slot 0.
        /// </summary>
        public bool SetPeers(IList<PeerHandle> current)
        {
            if (pumping || current == null || current.Count > MaxPeers) return false;
            for (int index = 0; index < current.Count; index++)
            {
                if (!current[index].IsValid) return false;
                for (int earlier = 0; earlier < index; earlier++) if (current[index].Equals(current[earlier])) return false;
            }
            Array.Clear(peerKept, 0, peerKept.Length);
            for (int old = 0; old < MaxPeers; old++)
            {
                for (int index = 0; index < current.Count; index++) if (peers[old].Equals(current[index])) peerKept[old] = true;
                if (peerKept[old]) continue;
                foreach (Owner owner in owners)
                {
                    DropFlight(owner, old);
                    // Queue rejects sequence 0, so resetting Used to 0 makes a later peer in this
                    // slot receive the latest blob afresh.
                    owner.Used[old] = 0;
                }
                peers[old] = new PeerHandle();
            }
            for (int index = 0; index < current.Count; index++)
            {
                bool present = false;
                for (int old = 0; old < MaxPeers; old++) if (peers[old].Equals(current[index])) present = true;
                if (present) continue;
                for (int empty = 0; empty < MaxPeers; empty++)
                    if (!peers[empty].IsValid) { peers[empty] = current[index]; break; }
            }
            return true;
        }

        public void Expire(float now)
        {
            if (pumping || !Advance(now)) return;
            ExpireCore(now);
        }

        /// <summary>
        /// Flights age from their blob's capture time, not from when they started. For example,
        /// capture at 1.0 and now 1.25 gives 0.25 &gt;= 0.2, so the flight is dropped.
        /// </summary>
        void ExpireCore(float now)
        {
            foreach (Owner owner in owners)
            {
                for (int peer = 0; peer < MaxPeers; peer++)
                {
                    Flight flight = owner.Flights[peer];
                    if (flight == null || now - flight.Blob.Queued < SendSeconds) continue;
                    DropFlight(owner, peer);
                    AbortedFlights++;
                }
                // An owner whose Latest expired stays listed with its Sequence, so older frames
                // for that enemy remain rejected.
                if (owner.Latest != null && now - owner.Latest.Queued >= SendSeconds)
                {
                    Release(owner.Latest);
                    owner.Latest = null;
                    ExpiredBlobs++;
                }
            }
        }

        public bool Queue(CannonbalrogSmokeCodec.Frame frame, float now)
        {
            return Queue(frame, now, now);
        }

        public bool Queue(CannonbalrogSmokeCodec.Frame frame, float now, float capturedAt)
        {
            // The capture time must lie in [now - SendSeconds, now) measured by age. For example,
            // now 1.0 with capturedAt 0.75 is 0.25 old and is rejected.
            if (!CannonbalrogSmokeWire.Finite(capturedAt) || capturedAt < 0f || capturedAt > now || now - capturedAt >= SendSeconds) return false;
            if (pumping || !Advance(now) || frame == null || frame.Sequence == 0) return false;
            // Expiry runs first so that stale blobs release their bytes before the budget check
            // below.
            ExpireCore(now);
            bool anyPeer = false;
            for (int index = 0; index < MaxPeers; index++) anyPeer |= peers[index].IsValid;
            if (!anyPeer) return false;
            Owner owner = null;
            foreach (Owner candidate in owners) if (candidate.Id == frame.EnemyId) owner = candidate;
            // Casting the unsigned difference to int tolerates wraparound: from 0xFFFFFFFF,
            // sequence 1 gives a difference of 1 and is accepted. A Closed owner rejects every
            // later frame until Clear.
            if (owner != null && (owner.Closed || (int)(frame.Sequence - owner.Sequence) <= 0)) return false;
            if (owner == null && owners.Count >= MaxOwners) return false;
            if (bytes > 7992208) { BudgetRejects++; return false; }
            CannonbalrogSmokeWire.Prepared prepared;
            // A failed TryPrepare returns before any owner is created, so a bad frame leaves no
            // empty owner behind.
            if (!CannonbalrogSmokeWire.TryPrepare(codec, frame, out prepared)) return false;
            if (owner == null)
            {
                owner = new Owner { Id = frame.EnemyId };
                owners.Add(owner);
            }
            // An ending frame cancels unfinished transfers so that peers receive only the final
            // frame next.
            if (frame.Ended) for (int peer = 0; peer < MaxPeers; peer++) DropFlight(owner, peer);
            // Flights already under way keep their own reference to the older blob and may finish
            // it.
            Release(owner.Latest);
            owner.Latest = new Blob { Data = prepared, Queued = capturedAt };
            Retain(owner.Latest);
            owner.Sequence = frame.Sequence;
            owner.Closed = frame.Ended;
            QueuedFrames++;
            QueuedEncodedBytes += prepared.EncodedBytes;
            PeakEncodedBytes = Math.Max(PeakEncodedBytes, prepared.EncodedBytes);
            PeakChunks = Math.Max(PeakChunks, prepared.Chunks);
            return true;
        }

        public int Pump(float now, byte revision, int datagramBudget, int byteBudget, Func<PeerHandle, byte[], SendResult> send)
        {
            // Nothing starts unless at least 1164 bytes of budget remain, and the loop keeps that
            // same floor; datagramBudget is further capped at 32.
            if (pumping || send == null || datagramBudget <= 0 || byteBudget < 1164 || !Advance(now)) return 0;
            ExpireCore(now);
            int sent = 0;
            // A peer that reports WouldBlock or NotConnected is skipped only for the rest of this
            // call.
            Array.Clear(blocked, 0, blocked.Length);
            pumping = true;
            try
            {
                datagramBudget = Math.Min(datagramBudget, MaxDatagramsPerPump);
                while (sent < datagramBudget && byteBudget >= 1164)
                {
                    Owner selected = null;
                    Flight flight = null;
                    int peer = 0;
                    // Each search visits every pair at most once, starting from cursor. With no
                    // owners, pairs is 0, the loop body never runs, and the search ends with
                    // nothing selected.
                    int pairs = owners.Count * MaxPeers;
                    for (int checked_ = 0; checked_ < pairs; checked_++)
                    {
                        // For example, with 2 owners there are 6 pairs, and cursor 5 selects owner
                        // 1, peer 2, then wraps cursor to 0.
                        int pair = cursor++ % pairs; if (cursor >= pairs) cursor = 0;
                        Owner owner = owners[pair / MaxPeers]; peer = pair % MaxPeers;
                        if (!peers[peer].IsValid || blocked[peer]) continue;
                        flight = owner.Flights[peer];
                        // Used is marked when a flight starts, so a flight that expires or fails
                        // is never restarted for the same sequence.
                        if (flight == null && owner.Latest != null && owner.Used[peer] != owner.Sequence)
                        {
                            flight = new Flight { Blob = owner.Latest, Revision = revision };
                            Retain(flight.Blob);
                            owner.Flights[peer] = flight;
                            owner.Used[peer] = owner.Sequence;
                        }
                        if (flight == null) continue;
                        selected = owner;
                        break;
                    }
                    if (selected == null) break;
                    // A flight begun under another revision is dropped rather than continued under
                    // this one.
                    if (flight.Revision != revision) { DropFlight(selected, peer); AbortedFlights++; continue; }
                    // The packet is built lazily and kept after WouldBlock, so the same datagram
                    // is retried on a later call.
                    if (flight.Packet == null)
                    {
                        if (bytes > MaxBytes - 1164) { BudgetRejects++; break; }
                        flight.Packet = flight.Blob.Data.Packet(flight.Chunk, revision);
                        bytes += flight.Packet.Length;
                    }
                    // Every attempt counts against both budgets, including ones that block or
                    // fail.
                    sent++; byteBudget -= flight.Packet.Length;
                    SendResult result;
                    try { result = send(peers[peer], flight.Packet); }
                    catch { DropFlight(selected, peer); AbortedFlights++; throw; }
                    if (result == SendResult.Accepted)
                    {
                        AcceptedDatagrams++;
                        AcceptedBytes += flight.Packet.Length;
                        bytes -= flight.Packet.Length;
                        flight.Packet = null;
                        flight.Chunk++;
                        // The flight finishes after its last chunk is accepted and releases its
                        // blob reference.
                        if (flight.Chunk == flight.Blob.Data.Chunks) { AdapterCompletedFlights++; DropFlight(selected, peer); }
                    }
                    else if (result == SendResult.WouldBlock || result == SendResult.NotConnected)
                    {
                        blocked[peer] = true;
                    }
                    else
                    {
                        DropFlight(selected, peer); AbortedFlights++;
                    }
                }
            }
            finally { pumping = false; }
            return sent;
        }

        public void Clear()
        {
            if (pumping) throw new InvalidOperationException("Smoke sender cannot clear during a send callback");
            foreach (Owner owner in owners) { for (int peer = 0; peer < MaxPeers; peer++) DropFlight(owner, peer); Release(owner.Latest); }
            owners.Clear(); Array.Clear(peers, 0, peers.Length);
            // Resetting clock to 0 lets any non-negative time be accepted again.
            bytes = BaseBytes; cursor = 0; clock = 0f;
            AcceptedDatagrams = AbortedFlights = ExpiredBlobs = BudgetRejects = 0;
            QueuedFrames = QueuedEncodedBytes = AcceptedBytes = AdapterCompletedFlights = 0;
            PeakEncodedBytes = PeakChunks = 0;
        }

        sealed class Blob
        {
            public CannonbalrogSmokeWire.Prepared Data;
            public float Queued;
            public int References;
            /// <summary>
            /// The charge is the blob's encoded size plus a fixed per-blob overhead.
            /// </summary>
            public int Charge { get { return Data.EncodedBytes + BlobOverhead; } }
        }

        /// <summary>
        /// Chunk is the index of the next chunk to send; Packet is the built datagram not yet
        /// accepted by send.
        /// </summary>
        sealed class Flight
        {
            public Blob Blob;
            public byte Revision;
            public int Chunk;
            public byte[] Packet;
        }

        sealed class Owner
        {
            public ushort Id;
            public uint Sequence;
            public bool Closed;
            public Blob Latest;
            public readonly Flight[] Flights = new Flight[MaxPeers];
            /// <summary>
            /// Used[peer] is the owner sequence most recently started for that peer slot; 0 means
            /// none.
            /// </summary>
            public readonly uint[] Used = new uint[MaxPeers];
        }
    }

    /// <summary>
    /// Clones the template's three systems under one hidden root and strips their behaviours and
    /// children. It switches off all self-driven simulation, so particles change only when Apply
    /// overwrites them from a frame.
    /// </summary>
    public sealed class CannonbalrogSmokeVisual : IDisposable
    {
        readonly ushort enemy;
        readonly UnityEngine.GameObject root;
        readonly UnityEngine.ParticleSystem[] systems = new UnityEngine.ParticleSystem[CannonbalrogSmokeResources.SystemCount];
        readonly UnityEngine.ParticleSystemRenderer[] renderers = new UnityEngine.ParticleSystemRenderer[CannonbalrogSmokeResources.SystemCount];
        readonly UnityEngine.ParticleSystem.Particle[] particles = new UnityEngine.ParticleSystem.Particle[5000];
        uint sequence;
        bool disposed, ended;

        public CannonbalrogSmokeVisual(ushort enemy, AIActor template)
        {
            // Validating the template first means a mismatched actor throws before any GameObject
            // exists.
            CannonbalrogSmokeResources resources = new CannonbalrogSmokeResources(template);
            this.enemy = enemy;
            root = new UnityEngine.GameObject("EtgmCannonbalrogSmoke_" + enemy);
            // The root stays inactive while it is built, so the clones cannot awake and play
            // before Configure runs.
            root.SetActive(false);
            try
            {
                for (int kind = 0; kind < CannonbalrogSmokeResources.SystemCount; kind++)
                {
                    UnityEngine.ParticleSystem source = resources.GetSystem(kind);
                    UnityEngine.GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, root.transform);
                    // Removes every script, including the controller, so nothing but Apply moves
                    // the clones.
                    foreach (UnityEngine.MonoBehaviour behaviour in copy.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                        UnityEngine.Object.DestroyImmediate(behaviour);
                    // Destroying the children removes, among others, kind 0's nested copy of the
                    // trail system, which kind 1 clones on its own.
                    while (copy.transform.childCount != 0)
                        UnityEngine.Object.DestroyImmediate(copy.transform.GetChild(0).gameObject);
                    UnityEngine.ParticleSystem clone = copy.GetComponent<UnityEngine.ParticleSystem>();
                    UnityEngine.ParticleSystemRenderer renderer = copy.GetComponent<UnityEngine.ParticleSystemRenderer>();
                    if (clone == null || renderer == null) throw new InvalidOperationException("Cannonbalrog smoke clone incomplete");
                    systems[kind] = clone; renderers[kind] = renderer;
                    // Each renderer stays off until a frame sets Visible.
                    renderer.enabled = false;
                    Configure(clone);
                    copy.SetActive(true);
                }
                root.SetActive(true);
            }
            catch
            {
                // A partially built root is destroyed before the exception propagates.
                Dispose(); throw;
            }
        }

        /// <summary>
        /// Turns off emission and every module that alters particles over time, fixes the random
        /// seed, then stops, clears and pauses the system so it holds only particles given by
        /// SetParticles.
        /// </summary>
        static void Configure(UnityEngine.ParticleSystem system)
        {
            UnityEngine.ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            system.useAutoRandomSeed = false;
            UnityEngine.ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
            UnityEngine.ParticleSystem.ShapeModule shape = system.shape; shape.enabled = false;
            UnityEngine.ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime; velocity.enabled = false;
            UnityEngine.ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime; limit.enabled = false;
            UnityEngine.ParticleSystem.InheritVelocityModule inherit = system.inheritVelocity; inherit.enabled = false;
            UnityEngine.ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime; force.enabled = false;
            UnityEngine.ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime; color.enabled = false;
            UnityEngine.ParticleSystem.ColorBySpeedModule colorSpeed = system.colorBySpeed; colorSpeed.enabled = false;
            UnityEngine.ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime; size.enabled = false;
            UnityEngine.ParticleSystem.SizeBySpeedModule sizeSpeed = system.sizeBySpeed; sizeSpeed.enabled = false;
            UnityEngine.ParticleSystem.RotationOverLifetimeModule rotation = system.rotationOverLifetime; rotation.enabled = false;
            UnityEngine.ParticleSystem.RotationBySpeedModule rotationSpeed = system.rotationBySpeed; rotationSpeed.enabled = false;
            UnityEngine.ParticleSystem.ExternalForcesModule external = system.externalForces; external.enabled = false;
            UnityEngine.ParticleSystem.NoiseModule noise = system.noise; noise.enabled = false;
            UnityEngine.ParticleSystem.CollisionModule collision = system.collision; collision.enabled = false;
            UnityEngine.ParticleSystem.TriggerModule trigger = system.trigger; trigger.enabled = false;
            UnityEngine.ParticleSystem.SubEmittersModule sub = system.subEmitters; sub.enabled = false;
            UnityEngine.ParticleSystem.LightsModule lights = system.lights; lights.enabled = false;
            UnityEngine.ParticleSystem.TrailModule trails = system.trails; trails.enabled = false;
            system.Stop(false);
            system.Clear(false);
            system.Pause(false);
        }

        public bool Apply(CannonbalrogSmokeCodec.Frame frame)
        {
            int reason;
            // Only frames for this enemy with a nonzero, increasing sequence (wraparound allowed)
            // that pass ValidFrame are applied; a rejected frame changes nothing. Any nonzero
            // sequence is accepted first.
            if (disposed || ended || frame == null || frame.EnemyId != enemy || frame.Sequence == 0 ||
                sequence != 0 && (int)(frame.Sequence - sequence) <= 0 || !CannonbalrogSmokeCodec.ValidFrame(frame, out reason)) return false;
            // An ending frame hides everything and permanently refuses further frames.
            if (frame.Ended) { sequence = frame.Sequence; ended = true; Hide(); return true; }
            // A clone destroyed outside this class disposes the whole visual.
            for (int index = 0; index < CannonbalrogSmokeResources.SystemCount; index++)
                if (systems[index] == null || renderers[index] == null) { Dispose(); return false; }
            try
            {
                for (int kind = 0; kind < CannonbalrogSmokeResources.SystemCount; kind++)
                {
                    CannonbalrogSmokeSampler.SystemSnapshot value = frame.Systems[kind];
                    UnityEngine.ParticleSystem system = systems[kind];
                    system.transform.position = value.Position;
                    system.transform.rotation = UnityEngine.Quaternion.Euler(value.Euler);
                    // The root keeps its default origin, identity rotation and unit scale, so
                    // setting the sampled lossyScale as localScale reproduces the world scale.
                    system.transform.localScale = value.Scale;
                    // Particles are copied into the shared scratch array, and only the first Count
                    // entries are handed to SetParticles.
                    for (int index = 0; index < value.Count; index++)
                    {
                        CannonbalrogSmokeSampler.Particle source = value.Particles[index];
                        particles[index] = new UnityEngine.ParticleSystem.Particle
                        { position = source.Position, startSize = source.Size, rotation = source.Rotation, startLifetime = source.StartLifetime,
                          remainingLifetime = source.RemainingLifetime, startColor = source.Color, randomSeed = source.Seed };
                    }
                    // SetParticles replaces every particle, and Pause keeps them frozen until the
                    // next Apply.
                    system.SetParticles(particles, value.Count);
                    system.Pause(false);
                    // A hidden system still receives its pose and particles; only its renderer is
                    // turned off.
                    renderers[kind].enabled = value.Visible;
                }
                sequence = frame.Sequence;
                return true;
            }
            catch
            {
                Dispose(); throw;
            }
        }

        /// <summary>
        /// Unlike an ending frame, Hide leaves the visual able to show a later frame.
        /// </summary>
        public void Hide()
        {
            if (disposed) return;
            for (int index = 0; index < CannonbalrogSmokeResources.SystemCount; index++)
            {
                if (renderers[index] != null) renderers[index].enabled = false;
                if (systems[index] != null) systems[index].Clear(false);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // The root is deactivated at once because Destroy only takes effect later.
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        }
    }
}
