/*
 * Models the Steam lobby and session lifecycle as pure state. SteamLobbySession runs a phase
 * machine through hosting or joining, handshake, baseline, play, suspension and reconnect. It
 * guards each asynchronous SDK result with an operation generation, so results from superseded
 * requests are dropped. Adapters feed it SDK facts such as lobby results, member lists, owner
 * changes and packet sizes, then act on the decisions and admission results it returns.
 * SteamParticipantBindings layers a Guid identity over the slot admission, ClipboardText and
 * SanitizeDisplayName clean untrusted text, and SteamRejoinRules decides from published metadata
 * whether a lobby, recovery or mid-run join is allowed.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Deterministic logic for the Steam session layer. No Steamworks calls live
    /// here: the transport and lobby adapters translate SDK results into these
    /// pure decisions. IPv4 remains usable when Steam is unavailable.
    /// </summary>
    public sealed class SteamLobbySession
    {
        /// <summary>
        /// Four seats in total: the host plus MaxClients clients. AdmitPeer only accepts claimed
        /// slots 0 to 3, and SetLobbyMembers keeps at most this many member IDs.
        /// </summary>
        public const int Capacity = 4;
        public const int MaxClients = 3;
        /// <summary>
        /// Read through MaxDatagramBytes as the largest application datagram NoteIncomingPacket
        /// will accept.
        /// </summary>
        public const int PacketSizeBegin = 1200;
        /// <summary>
        /// With these values BeginReconnect waits 0.5, 1, 2, 4, 8 and 8 seconds for attempts one to
        /// six. The sixth would be 16 but is capped at ReconnectCapSeconds, and the seventh call
        /// gives up.
        /// </summary>
        public const int MaxReconnectAttempts = 6;
        public const double ReconnectBaseSeconds = 0.5;
        public const double ReconnectCapSeconds = 8.0;
        /// <summary>
        /// Bounds for the two FIFO buffers: past these counts the reject log and the invite queue
        /// each evict their oldest entry.
        /// </summary>
        public const int MaxRejectLog = 16;
        public const int MaxPendingInvites = 8;

        /// <summary>
        /// Every Note and Handle method checks this first, so a call arriving in the wrong phase is
        /// ignored or rejected rather than pushing the machine ahead.
        /// </summary>
        public SteamLobbyPhase Phase { get; private set; }

        public bool Available { get; private set; }

        /// <summary>
        /// Bumped by each BeginCreateLobby, BeginJoinLobby and Leave. A callback that carries an
        /// older value is counted as stale and changes nothing.
        /// </summary>
        public int OperationGeneration
        {
            get { return operationGeneration; }
        }

        public string CurrentLobbyId
        {
            get { return currentLobbyId; }
        }

        public string HostSteamId
        {
            get { return hostSteamId; }
        }

        public string LastReason
        {
            get { return lastReason; }
        }

        public int PendingInviteCount
        {
            get { return pendingInvites.Count; }
        }

        public int ReconnectAttempts
        {
            get { return reconnectAttempts; }
        }

        /// <summary>
        /// True once six attempts are used. NoteBaselineInstalled and Leave reset the count to
        /// zero.
        /// </summary>
        public bool ReconnectBudgetExhausted
        {
            get { return reconnectAttempts >= MaxReconnectAttempts; }
        }

        /// <summary>
        /// IPv4 entry is deliberately available regardless of Steam state.
        /// </summary>
        public bool IpEntryAvailable
        {
            get { return true; }
        }

        public bool SteamEntryAvailable
        {
            get { return Available; }
        }

        public int MaxDatagramBytes
        {
            get { return PacketSizeBegin; }
        }

        /// <summary>
        /// Maps SteamID to claimed slot, and slotOwner is the reverse map. AdmitPeer and ForgetPeer
        /// update both together and Leave clears both, so they stay in step.
        /// </summary>
        readonly Dictionary<string, int> admitted = new Dictionary<string, int>();
        readonly Dictionary<int, string> slotOwner = new Dictionary<int, string>();
        /// <summary>
        /// FIFO of invited lobby IDs, kept free of duplicates and capped at MaxPendingInvites.
        /// </summary>
        readonly List<string> pendingInvites = new List<string>();
        /// <summary>
        /// Recent rejection reasons, oldest first, held to MaxRejectLog entries by PushReject.
        /// </summary>
        readonly List<string> rejectLog = new List<string>();

        string currentLobbyId = "";
        /// <summary>
        /// Set by BeginCreateLobby or BeginJoinLobby and not cleared by Leave. The admission checks
        /// treat any value other than "host" as the client side.
        /// </summary>
        string role = ""; // "host" or "client"
        string hostSteamId = "";
        /// <summary>
        /// Kept apart from hostSteamId: NoteLobbyOwnerChanged writes only this field, so packet
        /// authentication keeps following the host recorded at create or join time.
        /// </summary>
        string lobbyOwnerSteamId = "";
        string lastReason = "init";

        /// <summary>
        /// Last member set reported through SetLobbyMembers. On the host, ExpectedLobbyMember
        /// accepts only senders found here.
        /// </summary>
        readonly HashSet<string> lobbyMembers = new HashSet<string>();
        /// <summary>
        /// Scratch list for SetLobbyMembers, so peers are forgotten after the enumeration of
        /// admitted ends rather than during it.
        /// </summary>
        readonly List<string> retiredLobbyMembers = new List<string>(3);

        /// <summary>
        /// Evicts the oldest reason before appending, so the log keeps the latest 16.
        /// </summary>
        void PushReject(string reason)
        {
            if (rejectLog.Count >= MaxRejectLog)
            {
                rejectLog.RemoveAt(0);
            }
            rejectLog.Add(reason);
        }

        /// <summary>
        /// Available is assigned only here. An unavailable session therefore keeps refusing create,
        /// join and invite requests, while IPv4 entry stays open.
        /// </summary>
        public SteamLobbySession(bool steamAvailable)
        {
            Available = steamAvailable;
            Phase = steamAvailable ? SteamLobbyPhase.Idle : SteamLobbyPhase.Unavailable;
            lastReason = steamAvailable ? "idle" : "steam-unavailable";
        }

        /// <summary>
        /// Explicit names give stable text for Diagnostics and decision reasons. An undefined enum
        /// value prints "?".
        /// </summary>
        public static string PhaseName(SteamLobbyPhase phase)
        {
            switch (phase)
            {
                case SteamLobbyPhase.Unavailable: return "Unavailable";
                case SteamLobbyPhase.Idle: return "Idle";
                case SteamLobbyPhase.CreatingLobby: return "CreatingLobby";
                case SteamLobbyPhase.LobbyReady: return "LobbyReady";
                case SteamLobbyPhase.JoiningLobby: return "JoiningLobby";
                case SteamLobbyPhase.ValidatingMetadata: return "ValidatingMetadata";
                case SteamLobbyPhase.OpeningTransport: return "OpeningTransport";
                case SteamLobbyPhase.SessionHandshake: return "SessionHandshake";
                case SteamLobbyPhase.BaselineSync: return "BaselineSync";
                case SteamLobbyPhase.Playing: return "Playing";
                case SteamLobbyPhase.Suspended: return "Suspended";
                case SteamLobbyPhase.Reconnecting: return "Reconnecting";
                case SteamLobbyPhase.Leaving: return "Leaving";
                default: return "?";
            }
        }

        /// <summary>
        /// Builds a single colon-separated status line. The host field packs create requests,
        /// successes and failures, so "host=2/1/1" means two requests, one lobby created and one
        /// failure.
        /// </summary>
        public string Diagnostics()
        {
            return "st=" + PhaseName(Phase)
                + ":gen=" + operationGeneration
                + ":avail=" + (Available ? 1 : 0)
                + ":host=" + StartHostRequests + "/" + LobbyCreatedOk + "/" + LobbyCreatedFailed
                + ":join=" + JoinRequests
                + ":mrej=" + MetadataRejected
                + ":full=" + LobbyFullRejects
                + ":admit=" + Admits
                + ":rej=" + Rejects
                + ":own=" + OwnerChanges
                + ":big=" + OversizePackets
                + ":stale=" + StaleCallbacks
                + ":cancel=" + Cancels
                + ":rel=" + Releases
                + ":inv=" + InviteQueued
                + ":invref=" + InviteRefusedInSession
                + ":sessfail=" + SessionStartFailures
                + ":susp=" + Suspends
                + ":recon=" + Reconnects
                + ":giveup=" + ReconnectGivesUp;
        }

        // ------------------------------------------------------------------
        // Create / host
        // ------------------------------------------------------------------

        /// <summary>
        /// Begin hosting.
        /// </summary>
        public int BeginCreateLobby(string hostId)
        {
            // The generation moves even when the request is refused below, so a callback from any
            // earlier create or join is now stale.
            operationGeneration++;
            if (!Available)
            {
                lastReason = "steam-unavailable";
                Phase = SteamLobbyPhase.Unavailable;
                return operationGeneration;
            }
            // The host ID must be 1 to 20 ASCII digits. A refused ID leaves the session Idle with
            // no lobby request outstanding.
            if (!IsDecimalId(hostId))
            {
                lastReason = "bad-host-id";
                Phase = SteamLobbyPhase.Idle;
                return operationGeneration;
            }

            hostSteamId = hostId;
            ulong parsedHost;
            // NumberStyles.None accepts only the digits IsDecimalId already required. A 20-digit
            // value above the ulong range fails to parse and leaves HostSteamIdValue at 0.
            ulong.TryParse(hostId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parsedHost);
            HostSteamIdValue = parsedHost;
            // The creator starts out as both session host and lobby owner.
            lobbyOwnerSteamId = hostId;
            role = "host";
            StartHostRequests++;
            Phase = SteamLobbyPhase.CreatingLobby;
            lastReason = "creating-lobby";
            return operationGeneration;
        }

        /// <summary>
        /// Completes a BeginCreateLobby only when the generation equals the token that call
        /// returned. Success needs ok plus a non-empty lobby ID and moves to LobbyReady; failure
        /// counts a release and returns to Idle.
        /// </summary>
        public bool HandleLobbyCreated(int generation, bool ok, string lobbyId)
        {
            if (generation != operationGeneration)
            {
                StaleCallbacks++;
                lastReason = "stale-lobby-created";
                return false;
            }
            if (!Available)
            {
                Releases++;
                Phase = SteamLobbyPhase.Unavailable;
                lastReason = "lobby-created-without-steam";
                return false;
            }
            if (!ok || string.IsNullOrEmpty(lobbyId))
            {
                LobbyCreatedFailed++;
                Releases++;
                lastReason = "lobby-create-failed";
                Phase = SteamLobbyPhase.Idle;
                return false;
            }
            LobbyCreatedOk++;
            currentLobbyId = lobbyId;
            Phase = SteamLobbyPhase.LobbyReady;
            lastReason = "lobby-ready";
            return true;
        }

        /// <summary>
        /// After LobbyReady, host may start the transport and publish metadata.
        /// </summary>
        public SteamLobbyDecision LobbyReadyDecision()
        {
            SteamLobbyDecision decision = new SteamLobbyDecision();
            // Only LobbyReady yields StartHostSession. Any other phase gives a reason such as
            // "phase-Idle", so the caller can log why nothing started.
            if (Phase == SteamLobbyPhase.LobbyReady)
            {
                decision.StartHostSession = true;
                decision.Reason = "lobby-created";
            }
            else
            {
                decision.Reason = "phase-" + PhaseName(Phase);
            }
            return decision;
        }

        /// <summary>
        /// Called once the host transport is up. It moves LobbyReady to SessionHandshake, the first
        /// phase in which AdmitPeer accepts clients, and returns false from any other phase.
        /// </summary>
        public bool NoteHostSessionStarted()
        {
            if (Phase != SteamLobbyPhase.LobbyReady) return false;
            Phase = SteamLobbyPhase.SessionHandshake;
            lastReason = "host-awaiting-hello";
            return true;
        }

        // ------------------------------------------------------------------
        // Join / client
        // ------------------------------------------------------------------

        public int BeginJoinLobby(string lobbyId)
        {
            // Same token rule as BeginCreateLobby: the value returned here must come back with
            // HandleLobbyEnter, and even a refused request makes older callbacks stale.
            operationGeneration++;
            if (!Available)
            {
                lastReason = "steam-unavailable";
                Phase = SteamLobbyPhase.Unavailable;
                return operationGeneration;
            }
            // Only emptiness is checked: unlike host IDs, the lobby ID gets no digit check.
            if (string.IsNullOrEmpty(lobbyId))
            {
                lastReason = "bad-lobby-id";
                Phase = SteamLobbyPhase.Idle;
                return operationGeneration;
            }
            // From here on, the client role means only the host named in lobby metadata can pass
            // ExpectedPeer.
            role = "client";
            currentLobbyId = lobbyId;
            JoinRequests++;
            Phase = SteamLobbyPhase.JoiningLobby;
            lastReason = "joining-lobby";
            return operationGeneration;
        }

        /// <summary>
        /// Handle Steam's join result: validate presence, metadata, protocol.
        /// </summary>
        public SteamLobbyDecision HandleLobbyEnter(
            int generation,
            bool ok,
            string lobbyId,
            string metadataText,
            int memberCount,
            int protocol,
            int recovery,
            string contentHash,
            string expectedTransport,
            bool recoveringMember = false,
            bool midRunJoin = false)
        {
            // Checks run in a fixed order and the first failure wins: stale token, SDK failure,
            // member count, metadata parse, transport, capabilities, then joinability. Every
            // rejection after the stale check sets ReleaseHalfBuilt, so the caller leaves the
            // half-entered lobby, and the session ends Idle.
            SteamLobbyDecision decision = new SteamLobbyDecision();
            // A stale result changes no phase and releases nothing, because it belongs to a
            // request this session no longer tracks.
            if (generation != operationGeneration)
            {
                StaleCallbacks++;
                decision.Reason = "stale-lobby-enter";
                lastReason = decision.Reason;
                return decision;
            }
            if (!ok)
            {
                decision.ReleaseHalfBuilt = true;
                Releases++;
                Phase = SteamLobbyPhase.Idle;
                decision.Reason = "lobby-enter-failed";
                lastReason = decision.Reason;
                return decision;
            }

            currentLobbyId = lobbyId;
            Phase = SteamLobbyPhase.ValidatingMetadata;

            // More than four members means the seats are overfilled: memberCount 5 is rejected as
            // "lobby-full", while 4 continues.
            if (memberCount > 4)
            {
                LobbyFullRejects++;
                decision.ReleaseHalfBuilt = true;
                Releases++;
                Phase = SteamLobbyPhase.Leaving;
                decision.Reason = "lobby-full";
                lastReason = decision.Reason;
                Phase = SteamLobbyPhase.Idle;
                return decision;
            }

            SteamLobbyMetadata metadata;
            string parseError;
            // The parser's error text is carried into the reason after "metadata:", so the
            // specific parse failure reaches LastReason.
            if (!SteamLobbyMetadata.TryParse(metadataText, out metadata, out parseError))
            {
                MetadataRejected++;
                decision.ReleaseHalfBuilt = true;
                Releases++;
                Phase = SteamLobbyPhase.Idle;
                decision.Reason = "metadata:" + parseError;
                lastReason = decision.Reason;
                return decision;
            }
            // The transport is tested on its own first, so a wrong transport reports
            // "metadata-transport" rather than the broader "metadata-mismatch".
            if (!metadata.MatchesTransport(expectedTransport))
            {
                MetadataRejected++;
                decision.ReleaseHalfBuilt = true;
                Releases++;
                Phase = SteamLobbyPhase.Idle;
                decision.Reason = "metadata-transport";
                lastReason = decision.Reason;
                return decision;
            }
            if (!metadata.MatchesCapabilities(protocol, recovery, contentHash, expectedTransport))
            {
                MetadataRejected++;
                decision.ReleaseHalfBuilt = true;
                Releases++;
                Phase = SteamLobbyPhase.Idle;
                decision.Reason = "metadata-mismatch";
                lastReason = decision.Reason;
                return decision;
            }
            // A lobby that advertises not-joinable is still entered by a returning roster member
            // or an explicit mid-run join. Everyone else is turned away.
            if (!metadata.Joinable && !recoveringMember && !midRunJoin)
            {
                MetadataRejected++;
                decision.ReleaseHalfBuilt = true;
                Releases++;
                Phase = SteamLobbyPhase.Idle;
                decision.Reason = "lobby-not-joinable";
                lastReason = decision.Reason;
                return decision;
            }

            // The host identity comes from metadata, not from the lobby owner. It becomes the only
            // sender this client's ExpectedLobbyMember accepts.
            hostSteamId = metadata.HostSteamId;
            ulong parsed;
            ulong.TryParse(hostSteamId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parsed);
            HostSteamIdValue = parsed;
            Phase = SteamLobbyPhase.OpeningTransport;
            decision.OpenTransport = true;
            decision.Reason = "metadata-ok";
            lastReason = decision.Reason;
            return decision;
        }

        /// <summary>
        /// Advances OpeningTransport to SessionHandshake. A failure counts a session-start failure
        /// and returns to Idle with the given reason appended. Calls in any other phase are
        /// ignored.
        /// </summary>
        public void NoteTransportOpened(bool ok, string reason)
        {
            if (Phase != SteamLobbyPhase.OpeningTransport) return;
            if (!ok)
            {
                SessionStartFailures++;
                Phase = SteamLobbyPhase.Idle;
                lastReason = "transport-open-failed:" + reason;
                return;
            }
            Phase = SteamLobbyPhase.SessionHandshake;
            lastReason = "awaiting-hello";
        }

        /// <summary>
        /// Moves only from SessionHandshake to BaselineSync. Play begins later, through
        /// NoteBaselineInstalled.
        /// </summary>
        public void NoteSessionEstablished()
        {
            if (Phase != SteamLobbyPhase.SessionHandshake) return;
            Phase = SteamLobbyPhase.BaselineSync;
            lastReason = "baseline";
        }

        /// <summary>
        /// Also accepted from Reconnecting, so a reconnect that installs a baseline directly
        /// returns to Playing. Reaching Playing restores the full reconnect budget.
        /// </summary>
        public void NoteBaselineInstalled()
        {
            if (Phase != SteamLobbyPhase.BaselineSync && Phase != SteamLobbyPhase.Reconnecting) return;
            reconnectAttempts = 0;
            Phase = SteamLobbyPhase.Playing;
            lastReason = "playing";
        }

        // ------------------------------------------------------------------
        // Peer admission (transport ↔ session binding)
        // ------------------------------------------------------------------

        /// <summary>
        /// Steam identity must determine the sender first. Slot ownership is
        /// enforced after that binding. Zero or malformed SteamIDs fail closed.
        /// </summary>
        public SteamAdmission AdmitPeer(string senderSteamId, int claimedSlot, bool senderIsHost)
        {
            // Checks run in order: identity and membership through ExpectedPeer, then phase, role,
            // slot range and slot ownership. A sender failing ExpectedPeer returns without
            // touching counters or the reject log; each later refusal increments Rejects and logs
            // a reason.
            if (!ExpectedPeer(senderSteamId, senderIsHost))
            {
                return SteamAdmission.RejectedUnknownPeer;
            }
            // OpeningTransport and Reconnecting pass ExpectedPeer but are refused here, so a peer
            // can be recognised before it is allowed to claim a slot.
            if (Phase != SteamLobbyPhase.SessionHandshake
                && Phase != SteamLobbyPhase.BaselineSync
                && Phase != SteamLobbyPhase.Playing
                && Phase != SteamLobbyPhase.Suspended)
            {
                Rejects++;
                PushReject("not-in-session:" + senderSteamId);
                return SteamAdmission.RejectedNotInSession;
            }
            if (!IsDecimalId(senderSteamId))
            {
                Rejects++;
                PushReject("unknown-peer:" + senderSteamId);
                return SteamAdmission.RejectedUnknownPeer;
            }
            // A host takes only non-host senders, up to MaxClients distinct IDs. An ID that is
            // already admitted never counts against that limit.
            if (role == "host")
            {
                if (senderIsHost)
                {
                    Rejects++;
                    PushReject("second-host:" + senderSteamId);
                    return SteamAdmission.RejectedNotExpectedRole;
                }
                if (admitted.Count >= MaxClients && !admitted.ContainsKey(senderSteamId))
                {
                    Rejects++;
                    PushReject("too-many:" + senderSteamId);
                    return SteamAdmission.RejectedTooManyClients;
                }
            }
            else
            {
                // A client accepts traffic from the host alone.
                if (!senderIsHost)
                {
                    Rejects++;
                    PushReject("non-host:" + senderSteamId);
                    return SteamAdmission.RejectedNotExpectedRole;
                }
            }
            // Valid slots are 0 to Capacity-1: 3 passes, while 4 or -1 is rejected.
            if (claimedSlot < 0 || claimedSlot >= Capacity)
            {
                Rejects++;
                PushReject("slot-range:" + claimedSlot);
                return SteamAdmission.RejectedSlotOutOfRange;
            }

            int existing;
            // Repeating the same claim returns RejectedDuplicate without counting a reject, and
            // TryBind treats that as success. Claiming a different slot is refused, so a peer
            // cannot change seats until it has been forgotten.
            if (admitted.TryGetValue(senderSteamId, out existing))
            {
                if (existing != claimedSlot)
                {
                    Rejects++;
                    PushReject("slot-taken:" + claimedSlot + "->" + existing);
                    return SteamAdmission.RejectedSlotTaken;
                }
                return SteamAdmission.RejectedDuplicate;
            }
            string owner;
            // Refuses a slot held by a different ID, even though this sender has no admission of
            // its own yet.
            if (slotOwner.TryGetValue(claimedSlot, out owner) && owner != senderSteamId)
            {
                Rejects++;
                PushReject("slot-owned:" + claimedSlot);
                return SteamAdmission.RejectedSlotTaken;
            }

            // Writes both maps together, keeping the SteamID to slot and slot to SteamID views
            // consistent.
            admitted[senderSteamId] = claimedSlot;
            slotOwner[claimedSlot] = senderSteamId;
            Admits++;
            return SteamAdmission.Accepted;
        }

        /// <summary>
        /// Returns -1 for an ID that holds no slot.
        /// </summary>
        public int SlotOf(string steamId)
        {
            int slot;
            return admitted.TryGetValue(steamId, out slot) ? slot : -1;
        }

        /// <summary>
        /// Packet authentication gate. The host accepts only current lobby
        /// members, and a client accepts only Steam's reported host. Keeping
        /// this as an explicit predicate lets deterministic tests exercise every
        /// hostile identity combination independently of the Steam SDK.
        /// </summary>
        public bool ExpectedPeer(string senderSteamId, bool senderIsHost)
        {
            // A malformed ID fails before any phase or role test.
            if (!IsDecimalId(senderSteamId)) return false;
            return ExpectedLobbyMember(senderSteamId, senderIsHost);
        }

        /// <summary>
        /// Accepts a wider phase set than AdmitPeer: it includes OpeningTransport and Reconnecting,
        /// so known peers are recognised while the transport opens or reconnects.
        /// </summary>
        internal bool ExpectedLobbyMember(string senderSteamId, bool senderIsHost)
        {
            if (Phase != SteamLobbyPhase.SessionHandshake
                && Phase != SteamLobbyPhase.BaselineSync
                && Phase != SteamLobbyPhase.Playing
                && Phase != SteamLobbyPhase.Suspended
                && Phase != SteamLobbyPhase.OpeningTransport
                && Phase != SteamLobbyPhase.Reconnecting)
            {
                return false;
            }
            if (role == "host")
            {
                if (senderIsHost) return false;
                // Accept only current lobby members, and only while they already
                // hold a slot or a client slot is still free.
                return lobbyMembers.Contains(senderSteamId)
                    && (admitted.ContainsKey(senderSteamId) || admitted.Count < MaxClients);
            }
            // Client side: the sender must claim to be host and equal the recorded host ID. While
            // hostSteamId is empty, every sender fails.
            return senderIsHost
                && hostSteamId.Length > 0
                && senderSteamId == hostSteamId;
        }

        /// <summary>
        /// Bumped whenever the member set is rebuilt or ForgetPeer removes a member, so a reader
        /// holding an older value can tell the roster changed.
        /// </summary>
        internal int LobbyMembersVersion { get; private set; }

        /// <summary>
        /// Example: with admitted {A:1, B:2} and new members {A, C}, A keeps slot 1, B is forgotten
        /// and slot 2 is freed, and C may then claim a slot through AdmitPeer.
        /// </summary>
        public void SetLobbyMembers(IEnumerable<string> members)
        {
            // An unchanged host roster touches nothing in the common steady
            // state. Otherwise the set is cleared and replaced, skipping invalid IDs.
            if (role == "host" && members != null && lobbyMembers.SetEquals(members))
            {
                return;
            }

            // In the client role the early return never applies, so every call rebuilds the set
            // and bumps the version, even when the contents repeat.
            lobbyMembers.Clear();
            ++LobbyMembersVersion;
            if (members != null)
            {
                foreach (string member in members)
                {
                    // Invalid IDs are skipped, duplicates collapse because this is a set, and
                    // growth stops at four. A null list leaves the set empty, so every admitted
                    // peer is forgotten below.
                    if (IsDecimalId(member) && lobbyMembers.Count < Capacity)
                    {
                        lobbyMembers.Add(member);
                    }
                }
            }
            // A disappeared member is a Steam fact that supersedes our local
            // reconnect grace. Remove its transport slot reservation now.
            foreach (string admittedId in admitted.Keys)
            {
                if (!lobbyMembers.Contains(admittedId))
                {
                    retiredLobbyMembers.Add(admittedId);
                }
            }
            // ForgetPeer removes entries from admitted, so retired IDs are collected in the loop
            // above and forgotten in this second pass. Removing them during the first loop would
            // change the dictionary under its enumerator.
            foreach (string retired in retiredLobbyMembers)
            {
                ForgetPeer(retired);
            }
            retiredLobbyMembers.Clear();
        }

        /// <summary>
        /// Frees the slot owned by the ID, its admission and its membership. An unknown ID changes
        /// nothing, and the version moves only when a member was actually removed.
        /// </summary>
        public void ForgetPeer(string id)
        {
            int slot;
            if (admitted.TryGetValue(id, out slot))
            {
                slotOwner.Remove(slot);
            }
            admitted.Remove(id);
            if (lobbyMembers.Remove(id))
            {
                ++LobbyMembersVersion;
            }
        }

        public int AdmittedCount
        {
            get { return admitted.Count; }
        }

        public IList<string> RejectLog
        {
            get { return rejectLog; }
        }

        /// <summary>
        /// Validate that an application datagram is small enough to decode and
        /// has already been admitted.
        /// </summary>
        public bool NoteIncomingPacket(string senderSteamId, int length, out string error)
        {
            // Size is checked before admission, so an oversize datagram counts as oversize even
            // from an unknown sender. 1201 bytes fails with "oversize-datagram", while 1200 passes
            // on to the admission check.
            error = "";
            if (length > MaxDatagramBytes)
            {
                OversizePackets++;
                error = "oversize-datagram";
                return false;
            }
            if (!admitted.ContainsKey(senderSteamId))
            {
                Rejects++;
                PushReject("packet-unadmitted:" + senderSteamId);
                error = "unadmitted-sender";
                return false;
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Invites / game overlay
        // ------------------------------------------------------------------

        /// <summary>
        /// GameLobbyJoinRequested carries the lobby. Only Idle or Unavailable may
        /// queue the invite; in any other phase an explicit leave is required.
        /// </summary>
        public SteamJoinDecision HandleJoinRequested(string lobbyId, bool runtimeReady)
        {
            if (Phase != SteamLobbyPhase.Idle && Phase != SteamLobbyPhase.Unavailable)
            {
                InviteRefusedInSession++;
                lastReason = "invite-requires-explicit-leave";
                return SteamJoinDecision.RequiresExplicitLeave;
            }
            // The Unavailable phase gets past the first check but lands here, because that phase
            // is only ever set while Available is false.
            if (!Available)
            {
                lastReason = "invite-steam-unavailable";
                return SteamJoinDecision.RefusedUnavailable;
            }
            // A repeat invite for a queued lobby keeps its place in the queue but is still
            // counted. A new invite beyond eight evicts the oldest one.
            if (!pendingInvites.Contains(lobbyId))
            {
                if (pendingInvites.Count >= MaxPendingInvites)
                {
                    pendingInvites.RemoveAt(0);
                }
                pendingInvites.Add(lobbyId);
            }
            InviteQueued++;
            // runtimeReady changes only the reason text; the invite is queued the same way either
            // way.
            lastReason = runtimeReady ? "invite-queued-real" : "invite-queued-cold";
            return SteamJoinDecision.QueuedPendingInvite;
        }

        /// <summary>
        /// Consume one queued invite when the runtime is ready (real run /
        /// resumed snapshot). Caller then runs BeginJoinLobby(lobbyId).
        /// </summary>
        public bool TryConsumePendingInvite(bool runtimeReady, out string lobbyId)
        {
            lobbyId = "";
            // Requires Idle specifically, so an Unavailable session never drains the queue.
            // Invites are consumed oldest first.
            if (!runtimeReady || Phase != SteamLobbyPhase.Idle)
            {
                return false;
            }
            if (pendingInvites.Count == 0)
            {
                return false;
            }
            lobbyId = pendingInvites[0];
            pendingInvites.RemoveAt(0);
            lastReason = "pending-invite-consumed";
            return true;
        }

        // ------------------------------------------------------------------
        // Reconnect / lifecycle
        // ------------------------------------------------------------------

        public void NoteSessionFailure(string reason)
        {
            // Ignored when no session exists. Any other phase, including CreatingLobby or
            // JoiningLobby, becomes Suspended.
            if (Phase == SteamLobbyPhase.Idle || Phase == SteamLobbyPhase.Unavailable || Phase == SteamLobbyPhase.Leaving) return;
            Suspends++;
            Phase = SteamLobbyPhase.Suspended;
            lastReason = "suspended:" + reason;
        }

        /// <summary>
        /// Advance reconnect with bounded exponential backoff. Returns false when
        /// the budget is exhausted (caller should terminal-give-up).
        /// </summary>
        public bool BeginReconnect(double now, out double delaySeconds)
        {
            delaySeconds = 0.0;
            // Only Suspended or Reconnecting may schedule an attempt. Other phases return false
            // without spending budget.
            if (Phase != SteamLobbyPhase.Suspended && Phase != SteamLobbyPhase.Reconnecting)
            {
                return false;
            }
            if (reconnectAttempts >= MaxReconnectAttempts)
            {
                ReconnectGivesUp++;
                Phase = SteamLobbyPhase.Leaving;
                lastReason = "reconnect-gave-up";
                return false;
            }
            // Example: with reconnectAttempts at 3 the delay is 0.5 × 8 = 4 seconds; at 5 it would
            // be 16 and is capped to 8.
            double delay = ReconnectBaseSeconds * Math.Pow(2.0, reconnectAttempts);
            if (delay > ReconnectCapSeconds) delay = ReconnectCapSeconds;
            reconnectAttempts++;
            Reconnects++;
            // Stores an absolute due time on the caller's clock, which ReconnectDue compares
            // against the same kind of value.
            nextReconnectAt = now + delay;
            Phase = SteamLobbyPhase.Reconnecting;
            delaySeconds = delay;
            lastReason = "reconnecting:" + reconnectAttempts;
            return true;
        }

        /// <summary>
        /// True once the caller's clock reaches the time set by the latest BeginReconnect, and only
        /// while the phase is Reconnecting.
        /// </summary>
        public bool ReconnectDue(double now)
        {
            return Phase == SteamLobbyPhase.Reconnecting && now >= nextReconnectAt;
        }

        /// <summary>
        /// A restored connection re-syncs a baseline before play, so it goes to BaselineSync rather
        /// than straight to Playing.
        /// </summary>
        public void NoteReconnectEstablished()
        {
            if (Phase != SteamLobbyPhase.Reconnecting) return;
            Phase = SteamLobbyPhase.BaselineSync;
            lastReason = "reconnected-baseline";
        }

        /// <summary>
        /// Resets everything tied to the current lobby, including queued invites and the reconnect
        /// budget. The role, counters and reject log are kept.
        /// </summary>
        public void Leave(string reason)
        {
            Cancels++;
            pendingInvites.Clear();
            admitted.Clear();
            lobbyMembers.Clear();
            slotOwner.Clear();
            reconnectAttempts = 0;
            Phase = SteamLobbyPhase.Idle;
            currentLobbyId = "";
            hostSteamId = "";
            HostSteamIdValue = 0UL;
            lobbyOwnerSteamId = "";
            lastReason = "leave:" + reason;
            // Invalidate anything in flight once the caller has fully left.
            operationGeneration++;
        }

        /// <summary>
        /// Counts the change and records the new owner. hostSteamId is not touched, so the
        /// comparison with its prior value is true and authority stays with the recorded host.
        /// </summary>
        public bool NoteLobbyOwnerChanged(string newOwnerSteamId)
        {
            OwnerChanges++;
            string prior = hostSteamId;
            lobbyOwnerSteamId = newOwnerSteamId;
            // Ownership is mutable; session authority is the Steam actor, not
            // whoever happens to be lobby owner mid-run.
            lastReason = "owner-changed";
            return hostSteamId == prior;
        }

        public string LobbyOwnerSteamId
        {
            get { return lobbyOwnerSteamId; }
        }

        // ------------------------------------------------------------------
        // Input sanitization (metadata / player names)
        // ------------------------------------------------------------------

        public static string SanitizeDisplayName(string raw)
        {
            // Null or empty input gives an empty name.
            if (string.IsNullOrEmpty(raw)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                // Control characters and markup characters are dropped before counting, so they
                // never use up the 32-character cap.
                if (char.IsControl(c)) continue;
                // metadata key/value grammar stays intact
                if (c == '[' || c == ']' || c == '{' || c == '}' || c == '\\' || c == '<' || c == '>') continue;
                sb.Append(c);
                // Stops at 32 characters. If the last character appended is a high surrogate it is
                // removed, leaving 31 and no half pair.
                if (sb.Length >= 32)
                {
                    if (char.IsHighSurrogate(c)) sb.Length -= 1;
                    break;
                }
            }
            // Trimming runs after the cap and can shorten the name further. The loop collapses
            // runs of spaces: "a    b" becomes "a  b", then "a b".
            string cleaned = sb.ToString().Trim();
            while (cleaned.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                cleaned = cleaned.Replace("  ", " ");
            }
            return cleaned;
        }

        /// <summary>
        /// Accepts 1 to 20 ASCII digits. No range or zero test is made here, so "0" passes.
        /// </summary>
        static bool IsDecimalId(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 20) return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] < '0' || value[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Numeric form of hostSteamId. It is 0 when parsing failed and after Leave.
        /// </summary>
        internal ulong HostSteamIdValue { get; private set; }
        /// <summary>
        /// Event counters, most of them shown by Diagnostics. Leave resets none of them.
        /// </summary>
        public long StartHostRequests;
        public long LobbyCreatedOk;
        public long LobbyCreatedFailed;
        public long JoinRequests;
        public long MetadataRejected;
        public long LobbyFullRejects;
        public long Admits;
        public long Rejects;
        public long OwnerChanges;
        public long OversizePackets;
        public long StaleCallbacks;
        public long Cancels;
        public long Releases;
        public long InviteQueued;
        public long InviteRefusedInSession;
        public long SessionStartFailures;
        public long Suspends;
        public long Reconnects;
        public long ReconnectGivesUp;
        public long SanitizedNames;

        /// <summary>
        /// Starts at 0, so the first Begin call hands out token 1.
        /// </summary>
        int operationGeneration;
        int reconnectAttempts;
        double nextReconnectAt;
    }

    /// <summary>
    /// Clipboard paste cleanup for manual Steam entry. Text is untrusted.
    /// </summary>
    public static class ClipboardText
    {
        /// <summary>
        /// Character cap applied after control characters are dropped.
        /// </summary>
        public const int MaxPasteLength = 96;

        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // The output is never longer than the input, so a buffer of raw.Length is enough.
            char[] buffer = new char[raw.Length];
            int used = 0;
            for (int i = 0; i < raw.Length && used < MaxPasteLength; i++)
            {
                char c = raw[i];
                // Drops C0 controls, including tab and newline, and DEL. Every other character,
                // non-ASCII included, is kept.
                if (c < 0x20 || c == 0x7f) continue;
                // Do not split a surrogate pair exactly at the paste cap.
                if (used == MaxPasteLength - 1 && char.IsSurrogatePair(raw, i)) break;
                buffer[used++] = c;
            }
            // Trimming happens after the cap, so the result may be shorter than 96 characters.
            string cleaned = new string(buffer, 0, used).Trim();
            if (cleaned.Length <= MaxPasteLength)
            {
                return cleaned;
            }
            return cleaned.Substring(0, MaxPasteLength);
        }
    }

    /// <summary>
    /// Maps a stable, bounded participant identity to its Steam roster entry.
    /// The identity — not the roster slot and not Steam's slot advertisement — is
    /// identity. A participant keeps its slot while structurally reserved, and a
    /// replacement reusing the count/slot cannot claim an already bound Steam ID.
    /// </summary>
    public sealed class SteamParticipantBindings
    {
        public int Count { get { return identities.Count; } }
        public bool Contains(string sender) { return sender != null && identities.ContainsKey(sender); }

        /// <summary>
        /// Sorted ordinally and joined with bare commas, which is the layout
        /// SteamRejoinRules.Contains expects.
        /// </summary>
        public string RecoveryMembers
        {
            get
            {
                List<string> ids = new List<string>(identities.Keys);
                ids.Sort(StringComparer.Ordinal);
                return string.Join(",", ids.ToArray());
            }
        }

        /// <summary>
        /// Binds only if the sender is not bound to another Guid, there is room under MaxClients,
        /// no other sender holds this Guid, and AdmitPeer accepts the sender as non-host. Because
        /// senderIsHost is false, admission succeeds only while the session's role is host.
        /// </summary>
        public bool TryBind(SteamLobbySession lobby, string sender, Guid identity, int slot)
        {
            if (lobby == null || string.IsNullOrEmpty(sender) || identity == Guid.Empty) return false;
            Guid existing;
            bool present = identities.TryGetValue(sender, out existing);
            if (present && existing != identity) return false;
            if (!present && identities.Count >= SteamLobbySession.MaxClients) return false;
            foreach (KeyValuePair<string, Guid> pair in identities)
            {
                if (pair.Key != sender && pair.Value == identity) return false;
            }
            // RejectedDuplicate counts as success, so repeating a bind with the same slot is
            // idempotent and keeps the Guid recorded.
            switch (lobby.AdmitPeer(sender, slot, false))
            {
                case SteamAdmission.Accepted:
                case SteamAdmission.RejectedDuplicate:
                    identities[sender] = identity;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Finds the sender bound to the Guid, removes it, and calls ForgetPeer to free its slot
        /// and membership. Returns the released sender, or an empty string when the Guid is empty
        /// or unbound.
        /// </summary>
        public string Release(SteamLobbySession lobby, Guid identity)
        {
            if (identity == Guid.Empty) return "";
            string released = "";
            foreach (KeyValuePair<string, Guid> pair in identities)
            {
                if (pair.Value == identity) { released = pair.Key; break; }
            }
            if (released.Length == 0) return "";
            identities.Remove(released);
            if (lobby != null) lobby.ForgetPeer(released);
            return released;
        }

        /// <summary>
        /// Clears only the Guid bindings; admissions held by the session remain.
        /// </summary>
        public void Clear() { identities.Clear(); }

        /// <summary>
        /// Maps sender SteamID to Guid. TryBind keeps at most MaxClients entries, and no Guid
        /// appears under two senders.
        /// </summary>
        readonly Dictionary<string, Guid> identities = new Dictionary<string, Guid>();
    }

    /// <summary>
    /// Lobby metadata keys used for same-build rejoin recovery.
    ///
    /// Decisions live here, in the pure core, so the authorisation rule is proved
    /// by the same test binary as everything else. The IO layer only supplies the
    /// live facts (run live, member list, own SteamID) and maps the decision onto
    /// SDK calls.
    ///
    /// The rule, restated because it decides whether a stranger can walk into a
    /// room: a roster recovery member may return through a published lobby, but only
    /// after it exists in Steam's current member list. Fresh compatible players use
    /// the explicit mid-run flag below and never enter the recovery roster, so a
    /// disconnected client cannot fill a full lobby before its own return.
    /// </summary>
    public static class SteamRejoinRules
    {
        public const string MetadataKey = "etgm_rejoin";
        public const string MidRunJoinMetadataKey = "etgm_midjoin";

        /// <summary>Phases from which a paused room can be resumed.</summary>
        public static bool IsRecoveryPhase(string phase)
        {
            // Only these two exact phase strings count as resumable.
            return phase == "in_run" || phase == "returning";
        }

        /// <summary>
        /// Authoritative roster parse: exactly the current canonical host-stamped
        /// list (no whitespace, decimal, non-zero, no duplicates, at most the three
        /// client identities, including this account).
        /// </summary>
        public static bool Contains(string members, string ownId)
        {
            // Example: a list of two distinct non-zero IDs of 15 to 20 digits, one equal to ownId,
            // returns true. An empty segment from a trailing comma fails the length test.
            if (string.IsNullOrEmpty(members) || string.IsNullOrEmpty(ownId)) return false;
            // 63 characters fits three 20-digit IDs plus two commas.
            if (members.Length > 63) return false;
            string[] ids = members.Split(',');
            if (ids.Length > 3) return false;
            bool own = false;
            for (int index = 0; index < ids.Length; ++index)
            {
                ulong value;
                // Each entry must be 15 to 20 characters of digits only and non-zero.
                // NumberStyles.None rejects signs and whitespace.
                if (ids[index].Length < 15 || ids[index].Length > 20
                    || !ulong.TryParse(ids[index], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out value) || value == 0UL)
                {
                    return false;
                }
                for (int previous = 0; previous < index; ++previous)
                {
                    if (ids[previous] == ids[index]) return false;
                }
                // ownId is compared as an exact string, so padding or leading zeros would not
                // match.
                if (ids[index] == ownId) own = true;
            }
            return own;
        }

        /// <summary>
        /// Advisory health only. A stranger can read these values; admission proves
        /// structural ownership after Steam presence. Keep the original signature for
        /// existing tests and callers: no mid-run join and the normal four seats.
        /// </summary>
        public static bool CanJoin(bool joinable, string phase, string members, string ownId)
        {
            // Delegates with mid-run joining off, zero members and four seats, so the mid-run
            // route can never apply.
            return CanJoin(joinable, phase, members, ownId, false, 0, 4);
        }

        /// <summary>CanJoin with explicit midgame-join intent and capacity.</summary>
        public static bool CanJoin(bool joinable, string phase, string members, string ownId,
            bool allowMidRunJoin, int memberCount, int capacity)
        {
            // Three routes admit a join: an open pre-run lobby, a recovery phase whose roster
            // lists this account, or an in-run mid-run join with a free seat (3 of 4 passes, 4 of
            // 4 fails). The lobby route ignores member count here.
            if (joinable && phase == "lobby") return true;
            if (IsRecoveryPhase(phase) && Contains(members, ownId)) return true;
            if (phase == "in_run" && allowMidRunJoin && capacity > 0 && memberCount < capacity) return true;
            return false;
        }

        /// <summary>SDK advertisement preserves room while a roster held by the structure.</summary>
        public static bool SdkJoinable(bool joinable, string phase, int retainedClients)
        {
            // Delegates with mid-run joining off, zero members and four seats.
            return SdkJoinable(joinable, phase, retainedClients, false, 0, 4);
        }

        /// <summary>SDK advertisement with explicit in-run flag and capacity.</summary>
        public static bool SdkJoinable(bool joinable, string phase, int retainedClients,
            bool allowMidRunJoin, int memberCount, int capacity)
        {
            // A pre-run lobby is advertised only below capacity. A capacity of 0 or less removes
            // the limit, while 4 members of 4 stops advertising.
            if (joinable && phase == "lobby") return capacity <= 0 || memberCount < capacity;
            // During recovery the lobby stays advertised while the structure retains one to three
            // clients, whatever the joinable flag says.
            if (IsRecoveryPhase(phase) && retainedClients > 0 && retainedClients <= 3) return true;
            if (phase == "in_run" && allowMidRunJoin && capacity > 0 && memberCount < capacity) return true;
            return false;
        }
    }
}
