/*
 * Coordinates shared mine-cart riding between the host and guests, and also tracks enemies whose
 * charge or mimic-intro effects are observed. A local Interact on a keyed cart is caught by a
 * Harmony prefix and turned into a board or leave. A guest sends that as a 40-byte request and
 * retries it until the host's state shows the result; the host runs its own and remote requests
 * through the same appliers. The host keeps per-cart rider lists, a driver and an authoritative
 * pose, keyed by a position-derived hash that every machine computes alike, and broadcasts a state
 * packet after each change. Cart lookups use a bounded handle cache that scans the floor at most
 * once per key every two seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the charge owner for a mimic-intro enemy, creating or refreshing it only on a
        /// hosting, started session. The enemy must be alive and not a companion, its id must lie
        /// in 0..TrapOwnerFamily and not be tombstoned, and its recorded state must hold this same
        /// actor on the current host floor; otherwise the result is null.
        /// </summary>
        private ChargeOwner TrackMimicIntroOwner(int id, AIActor actor)
        {
            EnemyState state;
            if (IsClient || !hosting || !sessionStarted || !CanCreateEnemyDummies() || !HasMimicIntro(actor) ||
                actor.CompanionOwner != null || actor.IsGone || actor.healthHaver == null || actor.healthHaver.IsDead ||
                id < 0 || id > TrapOwnerFamily || IsEnemyTombstoned(id) || !enemyStates.TryGetValue(id, out state) ||
                !object.ReferenceEquals(state.actor, actor) || state.floor != hostFloorCounter) return null;
            // The pool is re-read on every call, so an owner whose pool object changed is replaced
            // rather than reused.
            VFXPool pool = MimicIntroPool(actor);
            ChargeOwner existing; bool hadExisting = chargeOwners.TryGetValue(id, out existing);
            // Same actor and same pool means nothing changed, so the existing owner is returned
            // untouched.
            if (hadExisting && object.ReferenceEquals(existing.actor, actor) && object.ReferenceEquals(existing.mimicIntroPool, pool)) return existing;
            // A brand-new owner needs a pool and is refused once 32 owners exist; replacing an
            // existing entry is allowed even at the cap.
            if (!hadExisting && (pool == null || chargeOwners.Count >= 32)) return null;
            // A replacement keeps the old nextId and visibleAt so its numbering and timing
            // continue; a new owner starts at id 0 with visibleAt far in the past (-1000).
            uint nextId = hadExisting ? existing.nextId : 0; float visible = hadExisting ? existing.visibleAt : -1000f;
            ChargeOwner owner = new ChargeOwner { actor = actor, mimicIntroPool = pool, nextId = nextId, visibleAt = visible };
            chargeOwners[id] = owner;
            return owner;
        }

        /// <summary>
        /// Clears the owner's recorded sources before sampling, so the sample taken with the true
        /// flag starts from nothing.
        /// </summary>
        private void ObserveMimicIntro(int id, AIActor actor)
        {
            var owner = TrackMimicIntroOwner(id, actor);
            if (owner == null) return;
            owner.sources.Clear();
            SampleBeholsterCharge(id, owner, true);
        }

        /// <summary>
        /// Only enemies with the Cannonbalrog eye GUID or a mimic intro become charge candidates;
        /// TrackChargeCandidates later walks this set.
        /// </summary>
        private void RegisterChargeCandidate(int id, EnemyState state)
        {
            var actor = state.actor;
            if (actor.EnemyGuid == CannonbalrogEyeGuid || HasMimicIntro(actor)) chargeCandidates.Add(id);
        }

        /// <summary>
        /// Refreshes the owner of every candidate and drops the candidates whose enemy state or
        /// actor is gone.
        /// </summary>
        private void TrackChargeCandidates()
        {
            chargeIds.Clear();
            foreach (int id in chargeCandidates)
            {
                EnemyState state;
                // Stale ids are collected in chargeIds and removed after the loop, because
                // chargeCandidates is being enumerated here.
                if (!enemyStates.TryGetValue(id, out state) || state.actor == null) { chargeIds.Add(id); continue; }
                var actor = state.actor;
                // A throw for one candidate goes to ChargeObservationFailed, and the loop carries
                // on with the rest.
                try
                {
                    if (actor.EnemyGuid == CannonbalrogEyeGuid) TrackCannonbalrogEyeOwner(id, actor);
                    else TrackMimicIntroOwner(id, actor);
                }
                catch (Exception exception) { ChargeObservationFailed(exception); }
            }
            foreach (int id in chargeIds) chargeCandidates.Remove(id);
        }

        /// <summary>
        /// True only once a cart's rider list has stayed unchanged for at least half a second. The
        /// first call for a list, or any change to it, stores the new signature and time and
        /// returns false. Example: riders change at t=10, a call at 10.3 returns false, and a call
        /// at 10.5 returns true.
        /// </summary>
        private bool CartRidersSettled(int key, float now)
        {
            List<int> riders;
            if (!cartRiders.TryGetValue(key, out riders) || riders.Count == 0) return false;
            string signature = JoinSlots(riders);
            string previous;
            if (!cartRidersSignature.TryGetValue(key, out previous) || previous != signature)
            {
                cartRidersSignature[key] = signature;
                cartRidersChangedAt[key] = now;
                return false;
            }
            float changedAt;
            // A signature can exist without a timestamp if the two maps drift apart; that case is
            // treated as not settled.
            if (!cartRidersChangedAt.TryGetValue(key, out changedAt)) return false;
            return now - changedAt >= 0.5f;
        }

        /// <summary>
        /// Returns how many restate calls the cart made since the last call for this key, or -1 on
        /// the first call. The count is read by the cart's instance id and is 0 when nothing is
        /// recorded. Example: logged 5 and now 12 gives 7, and 12 becomes the new baseline.
        /// </summary>
        private int CartRestateCallDelta(int key, MineCartController cart)
        {
            int count;
            cartRestateCalls.TryGetValue(cart.GetInstanceID(), out count);
            int logged;
            bool hadLogged = cartRestateCallsAtLog.TryGetValue(key, out logged);
            cartRestateCallsAtLog[key] = count;
            return hadLogged ? count - logged : -1;
        }

        private bool HasCartRiders(int key)
        {
            List<int> riders;
            // Keys are never zero or negative for a real cart, so those are rejected before the
            // lookup.
            return key > 0 && cartRiders.TryGetValue(key, out riders) && riders.Count > 0;
        }

        /// <summary>
        /// The host always rides as slot 0; a guest uses its assigned slot.
        /// </summary>
        private int LocalCartSlot { get { return IsClient ? mySlot : 0; } }

        /// <summary>
        /// Both patches are looked up by name; a method that is not found is skipped, and the log
        /// line says which one was missing.
        /// </summary>
        private void InstallMineCartHooks(Harmony harmony)
        {
            MethodInfo interact = AccessTools.Method(typeof(MineCartController), "Interact", new Type[] { typeof(PlayerController) });
            if (interact != null) harmony.Patch(interact, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MineCartInteractPrefix")));
            MethodInfo late = AccessTools.Method(typeof(MineCartController), "LateUpdate");
            if (late != null) harmony.Patch(late, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("MineCartLateUpdatePrefix")));
            LogBoth("Mine cart hooks applied" + (interact == null ? " [Interact missing]" : "") + (late == null ? " [LateUpdate missing]" : "") + ": a cart carries 4 riders and the earliest rider drives.");
        }

        // Only the local player's Interact on a mine cart is intercepted; anything else passes through untouched.
        public static bool MineCartInteractPrefix(MineCartController __instance, PlayerController interactor)
        {
            // A Harmony prefix returning true lets the game's own Interact run, so every early
            // exit here leaves the game's behaviour unchanged.
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || interactor == null) return true;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            // Only the primary player counts as local; any other interactor falls through.
            if (manager == null || manager.PrimaryPlayer != interactor) return true;
            return plugin.TryLocalCartInteract(__instance, interactor);
        }

        // The prefix returns false to cancel Interact.  Returning false cancels only a boarding or leaving that is routed
        // through the session; every other path returns true and runs the original Interact.  A keyless cart has no
        // identity to ask about, so it stays manual.
        private bool TryLocalCartInteract(MineCartController cart, PlayerController player)
        {
            // A guest with no assigned slot yet cannot ask the host for anything.
            if (IsClient && mySlot <= 0) return true;
            if (cart.occupation == MineCartController.CartOccupationState.ENEMY ||
                cart.occupation == MineCartController.CartOccupationState.CARGO) return true;
            // The cart is registered before the rider checks, so a later FindMineCartHandle for
            // this key finds a verified entry without scanning.
            if (!IsMineCartKeyed(cart)) return true;
            int key = MineCartKey(cart);
            if (key <= 0) return true;
            RegisterKeyedCart(cart, key);
            // If the game already has this player in this cart, the game's own Interact handles
            // it.
            if (player.currentMineCart == cart) return true;
            // LocalCartKey reads the session's rider lists, not the game's cart field, so this
            // branch can run while currentMineCart still differs.
            if (LocalCartKey() == key)
            {
                // Interacting with the cart this player already rides announces leaving it.
                SendOrApplyCartLeave(key, cart);
                return false;
            }
            SendOrApplyCartBoard(cart, key, player);
            return false;
        }

        // The key travels over the wire, so it must be identical on every computer.
        private static int MineCartKey(MineCartController cart)
        {
            if (cart == null || cart.transform == null) return 0;
            // A cart outside any room hashes with room base (0,0).
            RoomHandler room = cart.transform.position.GetAbsoluteRoom();
            IntVector2 roomBase = room != null ? room.area.basePosition : IntVector2.Zero;
            // The cart's path start node is its authored identity; tile-quantised position is the fallback.
            IntVector2 node = IntVector2.Zero; bool hasNode = false;
            PathMover mover = cart.GetComponent<PathMover>();
            if (mover != null && mover.Path != null && mover.Path.nodes != null &&
                mover.PathStartNode >= 0 && mover.PathStartNode < mover.Path.nodes.Count)
            { node = mover.Path.nodes[mover.PathStartNode].position; hasNode = true; }
            if (!hasNode)
            {
                // The fallback snaps the position to a half-tile grid: x = 10.3 becomes
                // round(20.6) = 21, so small float differences between machines do not change the
                // key.
                node = new IntVector2(Mathf.RoundToInt(cart.transform.position.x * 2f),
                                      Mathf.RoundToInt(cart.transform.position.y * 2f));
            }
            unchecked
            {
                uint key = 2166136261u;
                key = (key ^ 199u) * 16777619u;
                key = (key ^ (uint)roomBase.x) * 16777619u;
                key = (key ^ (uint)roomBase.y) * 16777619u;
                key = (key ^ (uint)node.x) * 16777619u;
                key = (key ^ (uint)node.y) * 16777619u;
                // Masking the sign bit keeps the key non-negative; a hash that lands on 0 reads as
                // no key to every caller.
                return (int)(key & 0x7fffffff);
            }
        }

        /// <summary>
        /// Holds exactly when MineCartKey can use the path start node, so only authored carts take
        /// part in sessions.
        /// </summary>
        private static bool IsMineCartKeyed(MineCartController cart)
        {
            if (cart == null) return false;
            PathMover mover = cart.GetComponent<PathMover>();
            return mover != null && mover.Path != null && mover.Path.nodes != null &&
                   mover.PathStartNode >= 0 && mover.PathStartNode < mover.Path.nodes.Count;
        }

        /// <summary>
        /// Stores a verified handle and clears any recorded miss. A verified handle whose cart is
        /// still alive is kept as it is. At 64 entries the whole cache is dropped instead of
        /// evicting one entry.
        /// </summary>
        private void RegisterKeyedCart(MineCartController cart, int key)
        {
            MineCartHandle existing;
            if (mineCartHandles.TryGetValue(key, out existing) && existing.verified && existing.cart != null) return;
            if (mineCartHandles.Count >= 64) mineCartHandles.Clear();
            mineCartHandles[key] = new MineCartHandle { key = key, cart = cart, mover = cart.GetComponent<PathMover>(), seat = cart.attachTransform, verified = true };
            mineCartMissAt.Remove(key);
        }

        // Resolve the prefix key to a cart.  Verified entries are trusted outright; a stale or unknown key gets at most one
        // scan per key per retry window.
        private MineCartHandle FindMineCartHandle(int key, Vector2 position)
        {
            if (key <= 0) return null;
            MineCartHandle cached;
            if (mineCartHandles.TryGetValue(key, out cached) && cached.cart != null)
            {
                if (cached.verified) return cached;
                // An unverified guess is reused without rescanning while its last miss is under
                // two seconds old.
                float retryAt; if (mineCartMissAt.TryGetValue(key, out retryAt) && Time.unscaledTime - retryAt < 2f) return cached;
            }
            else mineCartHandles.Remove(key);
            // A key that missed less than two seconds ago returns null at once instead of scanning
            // again.
            float missedAt; if (mineCartMissAt.TryGetValue(key, out missedAt) && Time.unscaledTime - missedAt < 2f) return null;
            if (!EnvironmentScanAllowed()) return null;
            // Before a scan, all unverified guesses are dropped so the scan can replace them with
            // verified entries.
            mineCartUnverifiedScratch.Clear();
            foreach (var pair in mineCartHandles) if (!pair.Value.verified) mineCartUnverifiedScratch.Add(pair.Key);
            for (int i = 0; i < mineCartUnverifiedScratch.Count; i++) mineCartHandles.Remove(mineCartUnverifiedScratch[i]);
            if (mineCartHandles.Count >= 64) mineCartHandles.Clear();
            if (mineCartMissAt.Count >= 64) mineCartMissAt.Clear();
            bool finite = IsFinite(position.x) && IsFinite(position.y);
            // Starting bestSq at 1 means the nearest-cart fallback only accepts a cart within one
            // unit of the claimed position; <= lets a later cart at an equal distance win.
            float bestSq = 1f;
            MineCartController nearest = null;
            // Every keyed cart met during the scan is registered, so one scan also fills the cache
            // for other keys.
            foreach (var candidate in HiddenFloorCandidates<MineCartController>())
            {
                if (candidate == null || !candidate.gameObject.activeInHierarchy) continue;
                if (finite)
                {
                    float sq = ((Vector2)candidate.transform.position - position).sqrMagnitude;
                    if (sq <= bestSq) { bestSq = sq; nearest = candidate; }
                }
                if (!IsMineCartKeyed(candidate)) continue;
                int candidateKey = MineCartKey(candidate);
                if (candidateKey > 0) RegisterKeyedCart(candidate, candidateKey);
            }
            // The scan found the requested key, so the entry is verified and the miss record is
            // cleared.
            if (mineCartHandles.TryGetValue(key, out cached) && cached.cart != null) { mineCartMissAt.Remove(key); return cached; }
            // A miss is recorded even when a fallback is returned, so the two-second window limits
            // rescans for this key.
            mineCartMissAt[key] = Time.unscaledTime;
            // Without a finite position there is no nearest cart to fall back on.
            if (!finite) return null;
            if (nearest == null) { cartUnresolved++; MineCartLog("unresolved", "Mine cart: no cart matches key=" + key); return null; }
            // The fallback is stored unverified, and cartUnresolved is counted as well, since the
            // key itself still did not match.
            mineCartHandles[key] = new MineCartHandle { key = key, cart = nearest, mover = nearest.GetComponent<PathMover>(), seat = nearest.attachTransform, verified = false };
            cartUnresolved++;
            return mineCartHandles[key];
        }

        // Rate-limited per channel.
        private void MineCartLog(string channel, string message)
        {
            float last; if (mineCartLogLast.TryGetValue(channel, out last) && Time.unscaledTime - last < 1f) { mineCartLogSuppressed++; return; }
            mineCartLogLast[channel] = Time.unscaledTime;
            LogBoth(message + (mineCartLogSuppressed > 0 ? " (+" + mineCartLogSuppressed + " suppressed)" : ""));
            mineCartLogSuppressed = 0;
        }

        /// <summary>
        /// Returns the first cart whose rider list holds the local slot, or 0 when it rides none;
        /// AddCartRider's single-cart rule means there is at most one such cart.
        /// </summary>
        private int LocalCartKey()
        {
            int slot = LocalCartSlot;
            foreach (var pair in cartRiders) if (pair.Value.Contains(slot)) return pair.Key;
            return 0;
        }

        private bool IsRiderAnywhere(int slot)
        {
            foreach (var pair in cartRiders) if (pair.Value.Contains(slot)) return true;
            return false;
        }

        // The count cap that keeps the map bounded.  Every key added to cartRiders is also recorded in cartKeyOrder;
        // when a new cart would exceed the cap the oldest entry is forgotten first.
        private void EnsureCartKeyCapacity()
        {
            while (cartRiders.Count >= 64 && cartKeyOrder.Count > 0) ForgetCart(cartKeyOrder[0]);
        }

        /// <summary>
        /// Removes the key from every per-cart table, so a later boarding with the same key starts
        /// with no pose, timing or driver history.
        /// </summary>
        private void ForgetCart(int key)
        {
            cartRiders.Remove(key);
            cartDrivers.Remove(key);
            cartAuthoritativePose.Remove(key); cartPoseStep.Remove(key); cartPoseSampleAt.Remove(key);
            cartWheelClip.Remove(key); cartWheelFraction.Remove(key);
            cartRestateFrame.Remove(key); cartRestateCount.Remove(key);
            cartAppearanceLogAt.Remove(key);
            cartStateSentAt.Remove(key); cartStateAt.Remove(key); cartPoseSentAt.Remove(key);
            cartKeyOrder.Remove(key);
        }

        /// <summary>
        /// Creates the rider list on first use, making room first if the cap is reached and
        /// recording the key's age for eviction. A slot already listed is not added twice.
        /// </summary>
        private void AddCartRider(int key, int slot)
        {
            List<int> riders;
            if (!cartRiders.TryGetValue(key, out riders))
            {
                EnsureCartKeyCapacity();
                riders = new List<int>();
                cartRiders[key] = riders;
                cartKeyOrder.Add(key);
            }
            if (!riders.Contains(slot)) riders.Add(slot);
            int driver;
            // 255 marks no driver; the first rider on a cart with no driver becomes its driver.
            if (!cartDrivers.TryGetValue(key, out driver) || driver == 255) cartDrivers[key] = slot;
        }

        /// <summary>
        /// Does nothing if the slot was not aboard. When the last rider leaves, the empty list and
        /// driver entry stay for the caller to forget.
        /// </summary>
        private void RemoveCartRider(int key, int slot)
        {
            List<int> riders;
            if (!cartRiders.TryGetValue(key, out riders) || !riders.Remove(slot)) return;
            if (riders.Count == 0) return;
            int driver;
            // Lists keep insertion order, so riders[0] is the earliest rider still aboard.
            if (cartDrivers.TryGetValue(key, out driver) && driver == slot) cartDrivers[key] = riders[0];
        }

        // op: 1 board, 2 leave, 3 pose.
        private byte[] BuildMineCartRequest(byte op, int key, Vector2 cartPosition, Vector2 playerPosition)
        {
            // Layout: 0-3 Magic, 4 message type, 5 sender slot, 6 op, 7 WireRevision
            // marker, 8-11 key, 12-19 cart position, 20-27 player position, 28-39 zero.
            // BitConverter uses the machine's byte order on both ends.
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            // Message type 140 marks a guest cart request; host state replies use 141.
            packet[4] = 140;
            packet[5] = mySlot;
            packet[6] = op;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(key), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(cartPosition.x), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(cartPosition.y), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(playerPosition.x), 0, packet, 20, 4);
            Array.Copy(BitConverter.GetBytes(playerPosition.y), 0, packet, 24, 4);
            return packet;
        }

        /// <summary>
        /// Only a guest with a manual peer sends. Pose reports are fire-and-forget, while a board
        /// or leave becomes the single pending request; a newer one replaces an older one that is
        /// still unanswered.
        /// </summary>
        private void SendCartRequest(byte op, int key, Vector2 cartPosition, Vector2 playerPosition)
        {
            if (!IsClient || !HasManualPeer || key <= 0) return;
            byte[] packet = BuildMineCartRequest(op, key, cartPosition, playerPosition);
            SendWorldPacket(packet, manualPeer);
            if (op == 3) { cartPoseReports++; return; }
            pendingCartRequest = packet; pendingCartRequestKey = key; pendingCartRequestOp = op;
            pendingCartRequestFirstSentAt = Time.unscaledTime;
            // The first retry is due 0.35 s after the first send.
            pendingCartRequestNextRetryAt = pendingCartRequestFirstSentAt + 0.35f;
        }

        // A board is answered once this slot rides the cart under a current driver; a leave, once it does not.
        private bool CartRequestAnswered()
        {
            List<int> riders;
            bool aboard = cartRiders.TryGetValue(pendingCartRequestKey, out riders) && riders.Contains(LocalCartSlot);
            if (pendingCartRequestOp == 1)
            {
                int driver;
                bool drives = cartDrivers.TryGetValue(pendingCartRequestKey, out driver) && driver != 255;
                return aboard && drives;
            }
            return !aboard;
        }

        /// <summary>
        /// Clears the pending request once the host's broadcast state shows it took effect.
        /// Otherwise it resends at most every 0.35 s and gives up 5 s after the first send;
        /// example: sent at t=0, resends come at or after 0.35, 0.70 and so on, at most fourteen of
        /// them before 5 s.
        /// </summary>
        private void TickMineCartRequestRetry()
        {
            if (pendingCartRequest == null) return;
            if (CartRequestAnswered()) { pendingCartRequest = null; return; }
            float now = Time.unscaledTime;
            if (now - pendingCartRequestFirstSentAt >= 5f)
            { pendingCartRequest = null; cartRequestExpired++;
              LogBoth("Mine cart: " + (pendingCartRequestOp == 1 ? "board" : "leave") + " request gave up after " + 5f + "s key=" + pendingCartRequestKey);
              return; }
            // Checked after expiry, so a request past 5 s is dropped rather than sent once more.
            if (now < pendingCartRequestNextRetryAt) return;
            pendingCartRequestNextRetryAt = now + 0.35f;
            cartRequestRetries++;
            SendWorldPacket(pendingCartRequest, manualPeer);
        }

        private void SendOrApplyCartBoard(MineCartController cart, int key, PlayerController player)
        {
            // The cart and player positions are captured at interaction time; the host uses the
            // cart position to find the cart and checks range against its own view of the rider.
            Vector2 cartPosition = cart.transform.position;
            Vector2 playerPosition = player.CenterPosition;
            cartBoardRequests++;
            if (IsClient) { SendCartRequest(1, key, cartPosition, playerPosition); LogBoth("Mine cart: board request sent key=" + key); return; }
            // Revalidated through the same single applier a guest request uses, so the host's own board answers exactly like a remote one.
            ApplyCartBoard(LocalCartSlot, key, cartPosition, playerPosition);
        }

        private void SendOrApplyCartLeave(int key, MineCartController cart)
        {
            if (key <= 0) return;
            cartLeaveRequests++;
            // A leave sends a zero player position, since the host never checks position for a
            // leave.
            if (IsClient) { SendCartRequest(2, key, cart != null ? (Vector2)cart.transform.position : Vector2.zero, Vector2.zero); return; }
            ApplyCartLeave(LocalCartSlot, key);
        }

        // Report the cart's position so the host can carry every body.  Rate-limited.
        private void ReportCartPose(int key, MineCartController cart)
        {
            if (!IsClient) return;
            float now = Time.unscaledTime;
            float last;
            if (cartPoseSentAt.TryGetValue(key, out last) && now - last < 0.1f) return;
            cartPoseSentAt[key] = now;
            SendCartRequest(3, key, cart.transform.position, Vector2.zero);
        }

        // A request is a promise about what it says, not a command from its sender; every op is revalidated against the
        // host's own simulation, and the slot is always taken from the connection, never from the packet.
        // A board is refused unless the cart is known and the requester is within reach of that cart; a leave is never
        // refused on position, so a rejected request can never strand a rider aboard.
        private void HandleMineCartRequest(byte[] packet, Peer connection)
        {
            // Only the hosting side handles requests, and only from connections assigned slot 1 to
            // 3, since the host itself is slot 0.
            if (IsClient || !hosting || connection == null) return;
            int slot = connection.assignedSlot;
            if (slot <= 0 || slot > 3) return;
            // The exact 40-byte length and the matching revision marker are checked before any
            // field is read, so the fixed offsets below are always in range.
            if (packet.Length != 40 || packet[7] != WireRevision) return;
            byte op = packet[6];
            int key = BitConverter.ToInt32(packet, 8);
            // Key 0 or below never names a cart, so it is dropped before any op is applied.
            if (key <= 0) return;
            Vector2 cartPosition = new Vector2(BitConverter.ToSingle(packet, 12), BitConverter.ToSingle(packet, 16));
            Vector2 playerPosition = new Vector2(BitConverter.ToSingle(packet, 20), BitConverter.ToSingle(packet, 24));
            if (op == 1) { cartBoardRequests++; ApplyCartBoard(slot, key, cartPosition, playerPosition); return; }
            if (op == 2) { cartLeaveRequests++; ApplyCartLeave(slot, key); return; }
            if (op == 3)
            {
                int driver;
                // A pose is accepted only from the cart's driver and only with finite coordinates;
                // anything else just counts a reject.
                if (!cartDrivers.TryGetValue(key, out driver) || driver != slot) { cartPoseRejects++; return; }
                if (!IsFinite(cartPosition.x) || !IsFinite(cartPosition.y)) { cartPoseRejects++; return; }
                SetCartAuthoritativePose(key, cartPosition, true);
                cartPoseReports++;
            }
        }

        // The one applier for a board, whether the request came over the wire or from the host's own interact.
        // An unknown slot, a full cart, a rider already aboard somewhere, an unknown cart, an occupied cart (cargo or
        // enemy), a non-finite position, and a requester who is not beside the cart are all refused.
        private void ApplyCartBoard(int slot, int key, Vector2 cartPosition, Vector2 playerPosition)
        {
            // Cheap checks come first: slot range, finite cart position, the four-rider cap and
            // the one-cart-per-rider rule, all before any cart lookup.
            if (key <= 0 || slot < 0 || slot > 3) { cartBoardRejects++; return; }
            if (!IsFinite(cartPosition.x) || !IsFinite(cartPosition.y)) { cartBoardRejects++; return; }
            List<int> riders;
            if (cartRiders.TryGetValue(key, out riders) && riders.Count >= 4) { cartBoardRejects++;
                MineCartLog("full", "Mine cart: board refused, cart is full key=" + key); return; }
            if (IsRiderAnywhere(slot)) { cartBoardRejects++; return; }
            // The cart position here only locates the cart; it is never stored as the cart's pose.
            MineCartHandle handle = FindMineCartHandle(key, cartPosition);
            if (handle == null) { cartBoardRejects++; return; }
            MineCartController cart = handle.cart;
            if (cart.occupation == MineCartController.CartOccupationState.ENEMY ||
                cart.occupation == MineCartController.CartOccupationState.CARGO) { cartBoardRejects++;
                MineCartLog("occupied", "Mine cart: board refused, the cart is occupied by an enemy/cargo key=" + key); return; }
            Vector2 requesterSeat;
            // The host's own record of the rider's position wins, and the packet's player position
            // is used only when the host has none.
            if (!TryRiderPosition(slot, out requesterSeat)) requesterSeat = playerPosition;
            if (!IsFinite(requesterSeat.x) || !IsFinite(requesterSeat.y)) { cartBoardRejects++; return; }
            Vector2 hull = cart.specRigidbody != null ? cart.specRigidbody.UnitCenter : (Vector2)cart.transform.position;
            Vector2 offset = requesterSeat - hull;
            // sqMagnitude above 4 means more than 2 units from the cart's hull centre; example: an
            // offset of (1.5, 1.5) gives 4.5 and is refused, while (1.2, 1.2) gives 2.88 and is
            // accepted.
            if (offset.sqrMagnitude > 4f) { cartBoardRejects++; MineCartLog("range", "Mine cart: board refused, requester out of interact range key=" + key + " slot=" + slot); return; }
            AddCartRider(key, slot);
            // The starting pose comes from the host's own cart transform, and the false flag
            // passes through to SetCartAuthoritativePose.
            SetCartAuthoritativePose(key, cart.transform.position, false);
            cartBoardsApplied++;
            LogBoth("Mine cart: slot " + slot + " boarded key=" + key + " riders=" + cartRiders[key].Count + " driver=" + cartDrivers[key]);
            PublishCartChange(key);
        }

        /// <summary>
        /// A leave for a slot not aboard is ignored, so a repeated leave changes nothing.
        /// </summary>
        private void ApplyCartLeave(int slot, int key)
        {
            List<int> riders;
            if (!cartRiders.TryGetValue(key, out riders) || !riders.Remove(slot)) return;
            if (riders.Count == 0)
            {
                // The last rider leaving is announced at once and the cart is forgotten.
                SendCartEmptyState(key);
                ForgetCart(key);
                return;
            }
            int driver;
            // Only a leaving driver hands over; the new driver is riders[0], the earliest rider
            // still aboard.
            if (cartDrivers.TryGetValue(key, out driver) && driver == slot)
            {
                cartDrivers[key] = riders[0]; cartDriverTransfers++;
                LogBoth("Mine cart: driver left key=" + key + ", the earliest rider still aboard drives (slot " + riders[0] + ")");
            }
            PublishCartChange(key);
        }

        /// <summary>
        /// Host only. An empty or unknown cart broadcasts the empty state; otherwise the full state
        /// goes out at once, ignoring the 0.1 s limit.
        /// </summary>
        private void PublishCartChange(int key)
        {
            if (IsClient) return;
            List<int> riders;
            if (!cartRiders.TryGetValue(key, out riders) || riders.Count == 0) { SendCartEmptyState(key); return; }
            SendCartState(key, true);
        }

        /// <summary>
        /// Broadcasts key, pose, rider count, driver and rider slots, at most every 0.1 s per cart
        /// unless forced. Nothing is sent until the cart has a pose.
        /// </summary>
        private void SendCartState(int key, bool force)
        {
            if (IsClient || !sessionStarted) return;
            List<int> riders;
            if (!cartRiders.TryGetValue(key, out riders) || riders.Count == 0) return;
            Vector2 pose;
            if (!cartAuthoritativePose.TryGetValue(key, out pose)) return; // nothing measured yet: never invent a position to claim
            float now = Time.unscaledTime;
            float last;
            if (!force && cartStateSentAt.TryGetValue(key, out last) && now - last < 0.1f) return;
            cartStateSentAt[key] = now;
            int driver;
            if (!cartDrivers.TryGetValue(key, out driver)) driver = 255;
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = 141;
            packet[5] = mySlot;
            packet[6] = 4;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(key), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(pose.x), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(pose.y), 0, packet, 16, 4);
            // Bytes 20-25 hold the rider count, the driver (255 if none) and up to four rider
            // slots; the loop cap matches the four-rider limit in ApplyCartBoard.
            packet[20] = (byte)riders.Count;
            packet[21] = (byte)driver;
            for (int i = 0; i < riders.Count && i < 4; i++) packet[22 + i] = (byte)riders[i];
            BroadcastWorldPacket(packet);
            cartStatesSent++;
        }

        /// <summary>
        /// Same layout as SendCartState with zero pose bytes, zero riders and driver 255, telling
        /// guests that the cart is empty.
        /// </summary>
        private void SendCartEmptyState(int key)
        {
            if (IsClient || !sessionStarted) return;
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = 141;
            packet[5] = mySlot;
            packet[6] = 4;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(key), 0, packet, 8, 4);
            packet[20] = 0;
            packet[21] = 255;
            BroadcastWorldPacket(packet);
            cartStatesSent++;
        }

        // A rider who is down, whose position is unknown, or who is in another room or too far from the cart is taken back off.
        // A cart with no surviving rider is forgotten outright, so its key disappears and the next boarding starts clean.
        private void ValidateCartRiders(int key, MineCartController cart)
        {
            List<int> riders;
            if (!cartRiders.TryGetValue(key, out riders) || riders.Count == 0) return;
            // With no cart object, only the down check and the known-position check apply.
            RoomHandler cartRoom = cart != null ? cart.transform.position.GetAbsoluteRoom() : null;
            Vector2 hull = cart != null ? (cart.specRigidbody != null ? cart.specRigidbody.UnitCenter : (Vector2)cart.transform.position) : Vector2.zero;
            // Walks backwards because RemoveCartRider edits this same list object, so a forward
            // walk would skip the rider after each one removed.
            for (int i = riders.Count - 1; i >= 0; i--)
            {
                int slot = riders[i]; string reason = null;
                if (IsCoopDown(slot)) reason = "down";
                else
                {
                    Vector2 seat;
                    if (!TryRiderPosition(slot, out seat)) reason = "no authoritative position for this slot (peer position missing or silent > " + 3f + "s)";
                    else if (cart != null)
                    {
                        RoomHandler seatRoom = seat.GetAbsoluteRoom();
                        float offset = (seat - hull).magnitude;
                        // A room mismatch counts only when both rooms are known; a rider whose
                        // position lies in no room is judged by distance alone.
                        if (cartRoom != null && seatRoom != null && seatRoom != cartRoom)
                            reason = "rider room " + seatRoom.area.basePosition.x + "," + seatRoom.area.basePosition.y +
                                     " != cart room " + cartRoom.area.basePosition.x + "," + cartRoom.area.basePosition.y;
                        else if (offset > 4f)
                            reason = "distance " + offset.ToString("0.###", CultureInfo.InvariantCulture) + " > " + 4f + " (measured from " +
                                     seat.x.ToString("0.###", CultureInfo.InvariantCulture) + "," + seat.y.ToString("0.###", CultureInfo.InvariantCulture) + " to the cart centre)";
                    }
                }
                if (reason != null)
                {
                    // RemoveCartRider also hands the driver role to the earliest remaining rider
                    // when the driver is the one removed.
                    RemoveCartRider(key, slot); cartEvictions++; LogBoth("Mine cart: rider evicted key=" + key + " slot=" + slot + " (" + reason + ")");
                    int driver;
                    if (cartDrivers.TryGetValue(key, out driver) && driver == slot && riders.Count > 0)
                    { cartDrivers[key] = riders[0]; cartDriverTransfers++; LogBoth("Mine cart: driver evicted key=" + key + ", the earliest rider still aboard drives (slot " + riders[0] + ")"); }
                }
            }
            // When no rider survives, guests are told the cart is empty and all of its per-cart
            // state is forgotten.
            if (riders.Count == 0) { SendCartEmptyState(key); ForgetCart(key); }
        }
    }
}
