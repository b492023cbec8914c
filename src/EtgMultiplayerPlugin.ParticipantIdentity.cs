/*
 * Manages who a participant is on the wire and how a host admits one. A stable participant Guid
 * comes from the command line or config, and may be rehashed per port. Wire-session and
 * per-connection incarnation Guids are MD5-hashed from string material, and each peer's
 * participant/incarnation pair is turned into a numeric origin binding, with 0 meaning unbound. A
 * client repeatedly sends an 80-byte hello carrying its identity, process id, lazily built content
 * fingerprint and catalog stamps. The host checks it, seats the client and answers with a 68-byte
 * slot assignment. Identity announcements are 56-byte packets, ordered per slot within the current
 * wire-session namespace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resends each queued hunt-progress packet to each recipient at most every 0.35 s of
        /// unscaled time. A recipient is dropped once its peer is gone or its origin binding
        /// differs from the one stored with the packet, and a packet whose recipient set empties is
        /// removed. Removals are collected in departedHuntRecipients and finishedHuntProgress first
        /// because the dictionaries cannot be modified while they are being enumerated.
        /// </summary>
        private void TickHuntProgress()
        {
            RefreshHuntProgressRun();
            finishedHuntProgress.Clear();
            foreach (KeyValuePair<uint, Dictionary<PeerHandle, HuntProgressRecipient>> entry in pendingHuntProgress)
            {
                departedHuntRecipients.Clear();
                foreach (KeyValuePair<PeerHandle, HuntProgressRecipient> recipient in entry.Value)
                {
                    Peer current;
                    // A peer whose binding changed was released and rebound by
                    // ReleasePeerOrigin/BindPeerOrigin after the packet was queued, so the stale
                    // entry is dropped rather than resent to the new binding.
                    if (!peers.TryGetValue(recipient.Key, out current) ||
                        current.originBinding != recipient.Value.binding)
                        departedHuntRecipients.Add(recipient.Key);
                    else if (Time.unscaledTime >= recipient.Value.nextSend)
                    {
                        SendWorldPacket(recipient.Value.packet, recipient.Key);
                        // Example: a send at unscaled time 10.0 schedules the next at 10.35.
                        // Sending does not remove the recipient; this loop only removes recipients
                        // that have departed.
                        recipient.Value.nextSend = Time.unscaledTime + 0.35f;
                    }
                }
                foreach (PeerHandle departed in departedHuntRecipients) entry.Value.Remove(departed);
                if (entry.Value.Count == 0) finishedHuntProgress.Add(entry.Key);
            }
            foreach (uint key in finishedHuntProgress) pendingHuntProgress.Remove(key);
        }

        /// <summary>
        /// An MD5 digest is 16 bytes, exactly what the Guid(byte[]) constructor takes, so identical
        /// material gives an identical Guid. Any exception yields Guid.Empty, which every caller in
        /// this file checks and replaces with a random Guid.
        /// </summary>
        internal static Guid DeriveGuid(string material)
        {
            try
            {
                byte[] hash = new MD5CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(material));
                return new Guid(hash);
            }
            catch (Exception) { return Guid.Empty; }
        }

        private void BeginWireSession()
        {
            // The pre-incremented wireSessionHolders counter and the current UTC ticks make the
            // material differ between sessions opened by the same participant on the same port, so
            // each opened session gets its own id.
            wireSessionId = DeriveGuid("etgm-wire-session|" + participantId.ToString("N") + "|" +
                boundPort + "|" + ++wireSessionHolders + "|" + DateTime.UtcNow.Ticks);
            if (wireSessionId == Guid.Empty) wireSessionId = Guid.NewGuid();
            // Origin bindings, the local incarnation and the nonce belong to the previous session.
            // Clearing them makes EnsureLocalIncarnation and BindPeerOrigin rebuild them under the
            // new id.
            originBindings.Clear(); localIncarnationId = Guid.Empty; connectionNonce = 0;
            LogBoth("Wire session " + WireSessionKey.ShortId(wireSessionId) + " opened");
        }
        private void EnsureWireSession()
        {
            // Opens a session only when none exists, so repeated calls keep the current id.
            if (wireSessionId == Guid.Empty) BeginWireSession();
        }
        private bool AcceptWireSession(Guid candidate)
        {
            // Empty or already-current candidates return false and leave all state untouched, so
            // receiving the current id again is a no-op. Otherwise the same per-session state as
            // in BeginWireSession is reset.
            if (candidate == Guid.Empty || candidate.Equals(wireSessionId)) return false;
            wireSessionId = candidate;
            originBindings.Clear(); localIncarnationId = Guid.Empty; connectionNonce = 0;
            return true;
        }
        private Guid EnsureLocalIncarnation()
        {
            // The incarnation is cached until something clears it. The material mixes the role,
            // participant, wire session and connectionNonce, so changing any of them gives a
            // different id. Example: the same participant and session with nonce 0 and then nonce
            // 1 produce two distinct incarnations.
            if (localIncarnationId != Guid.Empty) return localIncarnationId;
            string material = "etgm-incarnation|" + (IsClient ? "client|" : "host|") +
                participantId.ToString("N") + "|" + wireSessionId.ToString("N") + "|" + connectionNonce;
            localIncarnationId = DeriveGuid(material);
            if (localIncarnationId == Guid.Empty) localIncarnationId = Guid.NewGuid();
            return localIncarnationId;
        }
        private void RotateLocalIncarnation(string reason)
        {
            localAdrenalineAttempts.Clear();
            // The nonce must change and the cache must be cleared before EnsureLocalIncarnation
            // runs. Otherwise it would return the old cached id or rehash identical material.
            connectionNonce++; localIncarnationId = Guid.Empty; EnsureLocalIncarnation();
            LogBoth("Local incarnation rotated (" + reason + ") -> " + WireSessionKey.ShortId(localIncarnationId));
        }
        private uint LocalOriginBinding()
        {
            // A client uses the localOriginBinding it holds. A host binds its own participant and
            // incarnation through originBindings, like any peer.
            return IsClient ? localOriginBinding : originBindings.Bind(participantId, EnsureLocalIncarnation());
        }
        /// <summary>
        /// Returns 0, the "unbound" value used throughout this file, for a null peer or one without
        /// an identity. An existing binding is reused. A peer lacking an incarnation gets a random
        /// one before binding, and a new binding discards any vitalsEquipment entry held for the
        /// peer's slot.
        /// </summary>
        private uint BindPeerOrigin(Peer peer)
        {
            if (peer == null || peer.participantId == Guid.Empty) return 0;
            if (peer.originBinding != 0) return peer.originBinding;
            if (peer.incarnationId == Guid.Empty) peer.incarnationId = Guid.NewGuid();
            peer.originBinding = originBindings.Bind(peer.participantId, peer.incarnationId);
            vitalsEquipment.Remove(peer.assignedSlot);
            return peer.originBinding;
        }
        private void ReleasePeerOrigin(Peer peer)
        {
            if (peer == null || peer.originBinding == 0) return;
            // Attempts are keyed by the binding, so they must be removed from every room before
            // the binding is released and zeroed.
            foreach (AdrenalineRoomState room in adrenalineRooms.Values)
                room.RemoteAttempts.Remove(peer.originBinding);
            originBindings.Release(peer.originBinding);
            peer.originBinding = 0;
            // Per-binding sequence counters and item flags go back to zero so a later binding
            // starts from a clean state.
            peer.spiceStage = 0;
            peer.spiceSequence = 0;
            peer.hasClover = peer.hasChestFriendship = peer.hasBankBag = false;
            peer.cloverSequence = 0;
            // This call needs the old incarnation, so it has to come before incarnationId is
            // cleared on the next line.
            if (peer.participantId != Guid.Empty) RetireCoinAnnounceWindow(peer.participantId, peer.incarnationId);
            peer.incarnationId = Guid.Empty;
            peer.superhot = new SuperhotSample();
            peer.superhotSequence = 0;
            peer.superhotFloor = 0;
            RetirePlayerShotPeer(peer);
        }

        /// <summary>A stable participant name, distinct from transport address and process incarnation.</summary>
        private void InitializeParticipantIdentity()
        {
            string fromArgument = null;
            string[] arguments = Environment.GetCommandLineArgs();
            // The bound stops one short of the end so arguments[i + 1] always exists. Later
            // occurrences overwrite earlier ones: "-etgm-client-id A -etgm-client-id B" yields B.
            for (int i = 0; i + 1 < arguments.Length; i++)
                if (arguments[i] == "-etgm-client-id") fromArgument = arguments[i + 1];
            if (fromArgument == null)
                fromArgument = Config.Bind("Network", "ParticipantId", Guid.NewGuid().ToString("N"),
                    "Stable participant identity. Each installation must use a different value.").Value;
            else explicitParticipantId = true;

            Guid parsed;
            // Unparsable text and an all-zero Guid both end up Empty and take the random fallback
            // below. This branch does not write that temporary value back to config.
            participantId = Guid.TryParse(fromArgument, out parsed) ? parsed : Guid.Empty;
            if (participantId == Guid.Empty)
            {
                participantId = Guid.NewGuid();
                LogBoth("Invalid ParticipantId; using a temporary identity for this process.");
            }
        }

        private void ApplyPortScopedIdentity()
        {
            // Only config-sourced identities are rescoped, and only after a positive port is
            // bound. Hashing in the machine name and port gives processes sharing one config
            // distinct ids, for example ports 7777 and 7778. On an exception participantId keeps
            // its previous value.
            if (explicitParticipantId || boundPort <= 0 || participantId == Guid.Empty) return;
            try
            {
                string material = participantId.ToString("N") + "|" +
                    Environment.MachineName + "|" + boundPort;
                byte[] hash = new MD5CryptoServiceProvider()
                    .ComputeHash(Encoding.UTF8.GetBytes(material));
                participantId = new Guid(hash);
                LogBoth("Participant identity derived for port " + boundPort + ": " +
                    participantId.ToString("N"));
            }
            catch (Exception ex) { LogBoth("Port-scoped identity derivation failed: " + ex.Message); }
        }
        private static Guid ReadParticipantId(byte[] packet, int offset)
        {
            return EnvelopeCodec.ReadGuid(packet, offset);
        }
        private byte[] BuildIdentityPacket(int slot, byte character, Guid identity)
        {
            // Rejects slots outside 0–3, character 255, an empty identity, and the case where no
            // wire session exists yet, since EnsureIdentityAnnouncementNamespace returns false
            // without one.
            if (slot < 0 || slot > 3 || character > 254 ||
                identity == Guid.Empty || !EnsureIdentityAnnouncementNamespace()) return null;
            uint binding = 0;
            // The local announcement: a client for its own positive slot, or a hosting process for
            // slot 0. It must carry this process's own participantId.
            if (IsClient ? slot == mySlot && mySlot > 0 : hosting && slot == 0)
            {
                if (identity != participantId) return null;
                binding = LocalOriginBinding();
            }
            else if (IsClient || !hosting || slot == 0)
            {
                // Reached by a client naming any slot but its own positive one, or by a process
                // that is not hosting. Only a host announces other participants.
                return null;
            }
            else
            {
                Peer peer = FindPeerBySlot(slot);
                // The host announces a remote slot only for a content-verified peer whose
                // participant id matches the one given.
                if (peer == null || !peer.contentVerified || peer.participantId != identity) return null;
                binding = peer.originBinding;
            }
            if (binding == 0) return null;
            // Layout: the first 24 bytes come from BuildPacket, but identity overwrites bytes
            // 8–23, leaving the header's type, slot and character at bytes 4–6. Then come binding
            // at 24–27, wire session at 28–43, epoch at 44–47 (0 before the session starts),
            // sequence at 48–51 and roster revision at 52–55. IsCompleteIdentityPacket checks
            // these same offsets.
            byte[] packet = new byte[56];
            Array.Copy(BuildPacket(6, (byte)slot, Vector3.zero,
                character, 0, 0), packet, 24);
            packet[7] = WireRevision;
            Array.Copy(identity.ToByteArray(), 0, packet, 8, 16);
            Array.Copy(BitConverter.GetBytes(binding), 0, packet, 24, 4);
            Array.Copy(wireSessionId.ToByteArray(), 0, packet, 28, 16);
            Array.Copy(BitConverter.GetBytes((uint)(sessionStarted ? sessionEpoch : 0u)), 0, packet, 44, 4);
            identityAnnouncementSequence++;
            // Skips 0 on wraparound because IsCompleteIdentityPacket rejects a zero sequence:
            // uint.MaxValue + 1 becomes 0, then 1.
            if (identityAnnouncementSequence == 0) identityAnnouncementSequence++;
            Array.Copy(BitConverter.GetBytes(identityAnnouncementSequence), 0, packet, 48, 4);
            // A client reports the last roster revision it received; a host reports its own.
            Array.Copy(BitConverter.GetBytes(IsClient ? lastRosterRevision : rosterRevision), 0, packet, 52, 4);
            return packet;
        }

        private void TickParticipantHello(float dt)
        {
            // Runs only on a client with a ready transport.
            if (!IsClient || !TransportReady) return;
            if (link == LinkState.Connecting && sinceLastRx >= 8f)
            {
                connectionRetryTimer -= dt;
                if (connectionRetryTimer <= 0f)
                {
                    connectionRetryCount++;
                    // Backoff after 8 s of silence while connecting: retries 1, 2, 3, 4 and later
                    // wait 1, 2, 4, 8 and 8 s. Zeroing helloTimer sends a hello immediately on
                    // retry.
                    connectionRetryTimer = Mathf.Min(8f,
                        0.5f * (float)Math.Pow(2, Math.Min(connectionRetryCount, 4)));
                    helloTimer = 0f;
                    LogBoth("Connection retry " + connectionRetryCount + " to " + manualPeer);
                }
            }
            if (!PeerSendable(manualPeer)) return;
            helloTimer -= dt;
            if (helloTimer > 0f) return;
            helloTimer = 0.5f;
            uint fingerprint = LocalContentFingerprint();
            // A zero fingerprint means the content manifest is not ready. The hello is retried
            // every 0.25 s, and the deferral counter rises only once per held stretch because of
            // contentHelloHeld.
            if (fingerprint == 0)
            {
                helloTimer = 0.25f;
                if (!contentHelloHeld)
                {
                    contentHelloHeld = true;
                    contentManifestHeldBack++;
                    NoteContentDeferral("client");
                }
                return;
            }
            if (contentHelloHeld)
            {
                contentHelloHeld = false;
                LogBoth("Hello released: content manifest 0x" + fingerprint.ToString("X8"));
            }
            // Layout: the WireRevision argument lands at byte 6, where HandleParticipantHello
            // compares it. Byte 7 sets flag bits 1, 2 and 4, which the host reads as
            // checkpointDeflate, playerShotShell and stablePoof. Then come participant at 8–23,
            // process at 24–39, fingerprint at 40–43, admission attempt at 44–59, compatibility
            // revision at 60–63 and catalog stamps from 64.
            byte[] hello = new byte[80];
            Array.Copy(BuildPacket(9, mySlot, Vector3.zero, WireRevision, 0, 0), hello, 24);
            hello[7] = 7;
            Array.Copy(participantId.ToByteArray(), 0, hello, 8, 16);
            Array.Copy(connectionProcessId.ToByteArray(), 0, hello, 24, 16);
            Array.Copy(BitConverter.GetBytes(fingerprint), 0, hello, 40, 4);
            Array.Copy(admissionAttemptId.ToByteArray(), 0, hello, 44, 16);
            Array.Copy(BitConverter.GetBytes(WireProtocol.CompatibilityRevision), 0, hello, 60, 4);
            CompatCatalogHello.Write(hello, 64, pickupWireMap.CatalogStamp, pickupWireMap.LayoutStamp);
            SendTo(hello, manualPeer);
        }
        private void NoteContentDeferral(string side)
        {
            float now = Time.realtimeSinceStartup;
            // Throttles only the log line, to one per 2 s of real time. Callers update their
            // counters on every deferral.
            if (now - contentDeferralLogTimer < 2f) return;
            contentDeferralLogTimer = now;
            LogBoth("Hello deferred (" + side + "): content manifest not ready, " + contentFingerprintDetail);
        }

        private uint LocalContentFingerprint()
        {
            // Once ready, the cached field is returned without touching the databases again.
            if (contentFingerprintReady) return contentFingerprint;
            List<string> enemies = new List<string>();
            List<int> guns = new List<int>();
            try
            {
                EnemyDatabase enemyDatabase = EnemyDatabase.Instance;
                if (enemyDatabase != null && enemyDatabase.Entries != null)
                    foreach (EnemyDatabaseEntry entry in enemyDatabase.Entries)
                        if (entry != null && !string.IsNullOrEmpty(entry.myGuid)) enemies.Add(entry.myGuid);
                PickupObjectDatabase pickupDatabase = PickupObjectDatabase.Instance;
                if (pickupDatabase != null && pickupDatabase.Objects != null)
                {
                    for (int i = 0; i < pickupDatabase.Objects.Count; i++)
                    {
                        PickupObject candidate = pickupDatabase.Objects[i];
                        // Keeps only guns whose PickupObjectId equals their list index, so each
                        // collected index is also the gun's id.
                        if (!(candidate is Gun) || candidate.PickupObjectId != i) continue;
                        guns.Add(i);
                    }
                    if (enemies.Count != 0 && guns.Count != 0)
                    {
                        CompatPickupCatalog pickups = CompatPickupDiscovery.Build(
                            pickupDatabase.Objects, CompatApi.Pickups);
                        pickupWireMap = CompatPickupWireMap.Build(pickupDatabase.Objects, pickups);
                        // An unusable wire map sets contentFingerprintReady and returns 0. Later
                        // calls then return the cached contentFingerprint field without
                        // rebuilding.
                        if (pickupWireMap == null || pickupWireMap.HasUnnamedExternal || pickupWireMap.HasWideLocalIds)
                        {
                            contentFingerprintDetail = pickupWireMap == null ?
                                "pickup table exceeds wire ID range" :
                                pickupWireMap.HasWideLocalIds ?
                                "local pickup ID exceeds the recovery range or collides with the empty-gun sentinel" :
                                "external pickup has no unique stable key; register it before content discovery";
                            contentFingerprintReady = true; return 0;
                        }
                        // Converts gun indices in place to wire ids, so the fingerprint below is
                        // computed over wire ids rather than local indices.
                        for (int i = 0; i < guns.Count; i++) guns[i] = pickupWireMap.ToWirePickupId(guns[i], true);
                        pickupWireMap.BindShadowGuns(pickupDatabase.Objects, stockShadowGuns, pickups, CompatApi.ShadowSafeGunIds);
                        CompatApi.InstalledPickups = pickups;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception leaves the lists partly filled. The message goes into the detail
                // text, and since ready is not set, the next call rebuilds.
                contentFingerprintError = ex.Message;
            }
            // Missing databases or an exception leave a count at 0. The result stays unready and
            // is retried on the next call.
            if (enemies.Count == 0 || guns.Count == 0 || pickupWireMap == null)
            {
                contentFingerprintDetail = "enemies=" + enemies.Count + " guns=" + guns.Count +
                    (string.IsNullOrEmpty(contentFingerprintError) ? "" : " error=" + contentFingerprintError);
                return 0;
            }
            contentFingerprintDetail = "enemies=" + enemies.Count + " guns=" + guns.Count;
            contentFingerprint = ContentManifest.Fingerprint(enemies, guns);
            contentFingerprintReady = true;
            LogBoth("Content manifest ready: 0x" + contentFingerprint.ToString("X8") + " (" +
                contentFingerprintDetail + ")");
            return contentFingerprint;
        }

        /// <summary>Builds the content databases before a wire advertisement requests them.</summary>
        private void TickContentPrewarm()
        {
            // Stops once the fingerprint is ready or while no GameManager exists. After the first
            // run it retries every ContentPrewarmRetrySeconds.
            if (contentFingerprintReady || !GameManager.HasInstance) return;
            float now = Time.realtimeSinceStartup;
            if (contentPrewarmRan && now - contentPrewarmTimer < ContentPrewarmRetrySeconds) return;
            contentPrewarmRan = true;
            contentPrewarmTimer = now;
            long start = Stopwatch.GetTimestamp();
            uint fingerprint = LocalContentFingerprint();
            // Converts Stopwatch ticks to milliseconds: ticks × 1000 / Frequency.
            double elapsedMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            string duration = elapsedMs.ToString("F2", CultureInfo.InvariantCulture);
            if (fingerprint != 0)
                LogBoth("CONTENT-PREWARM ready=1 value=0x" + fingerprint.ToString("X8") +
                    " ms=" + duration + " detail=" + contentFingerprintDetail);
            else if (!contentPrewarmFailureLogged)
            {
                contentPrewarmFailureLogged = true;
                LogBoth("CONTENT-PREWARM ready=0 ms=" + duration + " detail=" + contentFingerprintDetail);
            }
        }
        /// <summary>
        /// Host-side admission, with checks in this order: protocol and size, which are answered
        /// with code 4, and the content manifest, which is answered with code 2. Then come empty
        /// ids, lobby removals and seating gates (code 3), conflicts with a live connection
        /// (ignored), a full run (code 1) and Steam roster binding (code 2). Only then is the peer
        /// attached and sent its slot assignment.
        /// </summary>
        private void HandleParticipantHello(byte[] packet, PeerHandle endpoint)
        {
            if (IsClient || !hosting) return;
            if (packet[6] != WireRevision ||
                packet.Length != 80 ||
                BitConverter.ToInt32(packet, 60) != WireProtocol.CompatibilityRevision)
            {
                protocolMismatchRejects++;
                SendTo(BuildPacket(8, 0, Vector3.zero, 4, 0, 0), endpoint); return;
            }
            uint fingerprint = LocalContentFingerprint();
            // When the host's own manifest is not ready, no reply is sent. The client keeps
            // resending every 0.5 s and is admitted once the host's fingerprint exists.
            if (fingerprint == 0) { contentManifestDeferred++; NoteContentDeferral("host"); return; }
            if (!contentGateReadyLogged)
            {
                contentGateReadyLogged = true;
                LogBoth("Content gate active: local manifest 0x" + fingerprint.ToString("X8"));
            }
            uint clientFingerprint = BitConverter.ToUInt32(packet, 40);
            if (clientFingerprint != fingerprint ||
                !CompatCatalogHello.Matches(packet, 64, pickupWireMap.CatalogStamp, pickupWireMap.LayoutStamp))
            { contentManifestRejections++;
                SendTo(BuildPacket(8, 0, Vector3.zero, 2, 0, 0), endpoint);
                LogBoth("Hello refused: content manifest mismatch from " + endpoint + " peer=0x" +
                    clientFingerprint.ToString("X8") + " local=0x" + LocalContentFingerprint().ToString("X8"));
                return;
            }
            contentManifestMatches++;

            Guid identity = ReadParticipantId(packet, 8);
            Guid process = ReadParticipantId(packet, 24);
            Guid admissionAttempt = ReadParticipantId(packet, 44);
            // Dropped silently: empty ids, or an identity equal to the host's own participantId.
            if (identity == Guid.Empty || identity == participantId || process == Guid.Empty ||
                admissionAttempt == Guid.Empty) return;
            if (lobbyRemovedIdentities.Contains(identity) ||
                (IsSteamPeerHandle(endpoint) && lobbyRemovedSteamIds.Contains(SteamIdOfPeer(endpoint))))
            {
                QueueLobbyRemoval(identity, admissionAttempt, endpoint, 0, true);
                return;
            }

            Peer existingAtEndpoint, existingIdentity;
            peers.TryGetValue(endpoint, out existingAtEndpoint);
            participants.TryGetValue(identity, out existingIdentity);
            // True when this hello would need a fresh seat. That means the endpoint has no peer or
            // one at slot 0, and the identity has no peer seated in 1–3.
            bool requestsImplicitHost =
                (existingAtEndpoint == null || existingAtEndpoint.assignedSlot == 0) &&
                (existingIdentity == null || existingIdentity.assignedSlot <= 0 ||
                 existingIdentity.assignedSlot > 3);
            if (lobbyStage != 0 || lobbyReturning)
            {
                // During a lobby stage or return, newcomers are refused with code 3 only before
                // the session starts. After the start, the mid-run check below decides.
                if (!sessionStarted && requestsImplicitHost)
                {
                    SendTo(BuildPacket(8, 0, Vector3.zero, 3, 0, 0), endpoint); return;
                }
            }
            if (sessionStarted)
            {
                // After the session starts, newcomers need mid-run joining allowed in this scene,
                // and are refused while a lobby load is in progress before gameplay begins.
                if (requestsImplicitHost && (!MidRunJoinAllowedInCurrentScene() ||
                    (lobbyLoadMembers != 0 && !lobbyGameplayBegun)))
                { SendTo(BuildPacket(8, 0, Vector3.zero, 3, 0, 0), endpoint); return; }
            }
            // The same identity arriving with a different process id than the one recorded.
            bool knownRestart = existingIdentity != null && existingIdentity.processIdentity != Guid.Empty &&
                existingIdentity.processIdentity != process;
            // While the old connection was heard from within 8 s, a restarted process's hello is
            // ignored. It is accepted once the old link has gone quiet.
            if (knownRestart && existingIdentity.handle.IsValid && peers.ContainsKey(existingIdentity.handle) &&
                existingIdentity.lastRx < 8f)
                return;
            // An endpoint already owned by a different identity is never reassigned by a hello.
            if (existingAtEndpoint != null && existingAtEndpoint.participantId != Guid.Empty &&
                existingAtEndpoint.participantId != identity)
                return;
            Peer current;
            // An identity still live on another endpoint is ignored here. After 8 s of silence the
            // new endpoint takes over, and the old one is removed further down.
            if (existingIdentity != null && existingIdentity.handle.IsValid &&
                !existingIdentity.handle.Equals(endpoint) &&
                peers.TryGetValue(existingIdentity.handle, out current) &&
                current.lastRx < 8f)
                return;

            // Prefers the identity's existing peer, then the endpoint's, then a new one.
            // changedParticipant is set when the chosen peer is not the one registered at this
            // endpoint.
            Peer peer = existingIdentity ?? existingAtEndpoint ?? new Peer();
            bool changedParticipant = !ReferenceEquals(existingAtEndpoint, peer);
            int requested = peer.assignedSlot;
            // Unseated peers get a slot from NextFreeSlot, where 0 means no slot is free.
            if (requested == 0)
            {
                requested = NextFreeSlot();
                if (requested == 0)
                {
                    sessionFullRejections++;
                    LogBoth("Hello refused: every seat is held for its participant (new identity " +
                        identity.ToString("N") + " on a full run).");
                    SendTo(BuildPacket(8, 0, Vector3.zero, 1, 0, 0), endpoint);
                    return;
                }
                changedParticipant = true;
            }
            // Steam endpoints must bind to the lobby roster at the requested slot. A known
            // identity arriving over another transport has any Steam binding released instead.
            if (IsSteamPeerHandle(endpoint) && !BindSteamParticipant(endpoint, identity, requested))
            {
                steamUnexpectedPeers++;
                SendTo(BuildPacket(8, 0, Vector3.zero, 2, 0, 0), endpoint);
                LogBoth("Steam hello refused: sender is not bound to the lobby roster.");
                return;
            }
            if (!IsSteamPeerHandle(endpoint) && existingIdentity != null)
                ReleaseSteamParticipant(identity);
            if (sessionStarted && requestsImplicitHost)
                NoteMidRunJoinAdmitted(requested);
            // The identity's previous endpoint is removed. When the hybrid host transport is
            // active, it is told to forget that handle first.
            if (existingIdentity != null && existingIdentity.handle.IsValid &&
                !existingIdentity.handle.Equals(endpoint)) { if (hybridHostTransport != null && activeTransport == hybridHostTransport) hybridHostTransport.ForgetPeer(existingIdentity.handle); RemovePeerAndRetire(existingIdentity.handle); }
            // A new admission attempt resets drill-room replay progress and the loaded floor. A
            // resent hello carrying the same attempt id keeps them.
            if (peer.admissionAttempt != admissionAttempt)
            {
                CaptureDrillParticipantPosition(peer);
                peer.drillRoomReplayCursor = 0;
                peer.drillRoomAcknowledgedCursor = 0;
                peer.drillRoomRetryAt = 0f;
                peer.drillRoomReplayCut = 0; peer.drillRoomReplayStarted = false; peer.loadedFloor = 0;
            }
            peer.assignedSlot = requested;
            peer.contentVerified = true;
            // Flag bits are read from byte 7 of the hello, as set by TickParticipantHello.
            peer.playerShotShell = (packet[7] & 2) != 0;
            peer.stablePoof = (packet[7] & 4) != 0;
            bool checkpointDeflate = (packet[7] & 1) != 0;
            // hostResumeSender is cleared whenever the checkpointDeflate flag flips.
            if (peer.checkpointDeflate != checkpointDeflate)
            {
                peer.hostResumeSender = null;
                peer.checkpointDeflate = checkpointDeflate;
            }
            bool movedEndpoint = ReferenceEquals(existingAtEndpoint, peer) && peer.handle.IsValid &&
                !peer.handle.Equals(endpoint);
            string oldEndpoint = peer.handle.IsValid ? peer.handle.ToString() : "-";
            peer.handle = endpoint;
            peer.participantId = identity;
            peer.processIdentity = process;
            // A restart seen during a started session marks the peer for recovery, which
            // BuildSlotAssignment encodes as state byte 1.
            if (knownRestart && sessionStarted) peer.recoveryRequired = true;
            peer.lastRx = 0f;
            // Both maps point at the same Peer object, so changes made through either lookup are
            // visible in both.
            peers[endpoint] = peer; participants[identity] = peer;
            if (movedEndpoint)
            {
                LogBoth("Participant endpoint moved: " + identity.ToString("N") + " slot=" +
                    peer.assignedSlot + " from=" + oldEndpoint + " to=" + endpoint);
            }
            if (changedParticipant)
            {
                // A newly attached participant drops any remote player object left in its slot,
                // bumps the roster revision and has its lobby hold cleared and resent.
                peer.loadedFloor = 0; RemoveRemotePlayer(peer.assignedSlot);
                rosterRevision++;
                LogBoth("Participant attached: " + identity.ToString("N") + " slot=" +
                    peer.assignedSlot + " endpoint=" + endpoint);
                ClearLobbyHoldAndResend(peer.assignedSlot);
            }
            peer.admissionAttempt = admissionAttempt;
            byte[] assignment = BuildSlotAssignment(peer);
            PlayerShotProductionTarget playerShotTarget = CapturePlayerShotTarget(peer);
            PlayerShotProductionTarget acceptedPlayerShotTarget =
                playerShotAcceptedRecipients[requested - 1];
            if (acceptedPlayerShotTarget == null || !SamePlayerShotTarget(acceptedPlayerShotTarget, playerShotTarget))
                playerShotAcceptedRecipients[requested - 1] = playerShotTarget;
            // The assignment is sent on every accepted hello, including repeats, so a client whose
            // assignment was lost receives it on its next hello. The roster broadcast follows only
            // for a changed participant.
            SendTo(assignment, endpoint);
            if (changedParticipant) BroadcastRoster();
        }

        private byte[] BuildSlotAssignment(Peer peer)
        {
            // Must run before BindPeerOrigin: opening a session clears originBindings, which would
            // discard a binding made earlier.
            EnsureWireSession();
            byte[] packet = new byte[68];
            CompatCatalogHello.Write(packet, 52,
                pickupWireMap.CatalogStamp, pickupWireMap.LayoutStamp);
            // Byte 6 carries the resume state: 2 if hostResumeRequired, else 1 if
            // recoveryRequired, else 0. The participant id then overwrites header bytes 8–23.
            Array.Copy(BuildPacket(3, (byte)peer.assignedSlot, Vector3.zero,
                peer.hostResumeRequired ? (byte)2 : (peer.recoveryRequired ? (byte)1 : (byte)0),
                0, 0), packet, 24);
            Array.Copy(peer.participantId.ToByteArray(), 0, packet, 8, 16);
            uint binding = BindPeerOrigin(peer);
            // Layout after the header: wire session at 24–39, binding at 40–43, flag bytes at
            // 44–47, compatibility revision at 48–51 and catalog stamps from 52.
            Array.Copy(wireSessionId.ToByteArray(), 0, packet, 24, 16);
            Array.Copy(BitConverter.GetBytes(binding), 0,
                packet, 40, 4);
            packet[7] = WireRevision;
            // 1 when team entry is committed or the main menu is not in use.
            packet[44] = teamEntryCommitted || !Foyer.DoMainMenu ? (byte)1 : (byte)0;
            packet[45] = peer.checkpointDeflate ? (byte)1 : (byte)0;
            packet[46] = peer.playerShotShell ? (byte)1 : (byte)0;
            packet[47] = peer.stablePoof ? (byte)1 : (byte)0;
            Array.Copy(BitConverter.GetBytes(WireProtocol.CompatibilityRevision), 0, packet, 48, 4);
            return packet;
        }
        private bool ParticipantSlotReserved(int slot)
        {
            // Only during a started session. Any participant entry holding the slot reserves it,
            // whether or not that participant is connected.
            if (!sessionStarted) return false;
            foreach (Peer participant in participants.Values)
                if (participant.assignedSlot == slot) return true;
            return false;
        }
        private int OccupiedRunSeats()
        {
            // Bit 0, the host seat, is always counted. Bits 1–3 mark seats held by connected
            // peers, reserved participants or lobby holds. Example: a peer in slot 2 and a lobby
            // hold on slot 3 give mask 0b1101, a count of 3.
            int mask = 1;
            foreach (Peer peer in peers.Values)
                if (peer != null && peer.assignedSlot > 0 && peer.assignedSlot <= 3)
                    mask |= 1 << peer.assignedSlot;
            for (int seat = 1; seat <= 3; seat++)
                if (ParticipantSlotReserved(seat) || LobbySeatHeld(seat)) mask |= 1 << seat;
            int count = 0;
            for (int slot = 0; slot <= 3; slot++) if ((mask & (1 << slot)) != 0) count++;
            return count;
        }
        private Guid ParticipantForSlot(int slot)
        {
            // The local slot maps to this process's own id. A host searches its participants, and
            // every other case falls back to remotePlayers, with Guid.Empty when nothing matches.
            if (slot == (IsClient ? mySlot : 0)) return participantId;
            if (!IsClient)
                foreach (Peer peer in participants.Values)
                    if (peer.assignedSlot == slot) return peer.participantId;
            Peer remote;
            return remotePlayers.TryGetValue(slot, out remote) ? remote.participantId : Guid.Empty;
        }
        private string ParticipantSlots()
        {
            // Produces a comma-separated list such as "0,2", or "none" when no slot has a
            // participant.
            string result = string.Empty;
            for (int slot = 0; slot <= 3; slot++)
                if (ParticipantForSlot(slot) != Guid.Empty)
                    result += (result.Length == 0 ? "" : ",") + slot;
            return result.Length == 0 ? "none" : result;
        }
        private void ResetParticipantRun()
        {
            // Host only. Clears continuation state and rebuilds participants from connected,
            // seated peers that have an identity. Entries for departed participants are dropped,
            // so their seats stop being reserved.
            if (IsClient) return;
            continuingHostCheckpoint = null;
            hostContinuationPending = hostContinuationPrepared = false;
            participants.Clear();
            foreach (Peer peer in peers.Values)
            {
                peer.loadedFloor = 0;
                peer.recoveryRequired = false;
                peer.hostResumeRequired = false;
                peer.hostResumeSender = null;
                peer.lastDropOperation = 0;
                if (peer.assignedSlot > 0 && peer.participantId != Guid.Empty)
                    participants[peer.participantId] = peer;
            }
        }
        private void ResetIdentityAnnouncements()
        {
            identityAnnouncementWire = Guid.Empty;
            Array.Clear(identityAnnouncements, 0, identityAnnouncements.Length);
            Array.Clear(retiredIdentityBindings, 0, retiredIdentityBindings.Length);
            identityAnnouncementSequence = 0;
            identityRosterMask = 0; identityRosterLease = null; hasRosterRevision = false;
        }
        private bool EnsureIdentityAnnouncementNamespace()
        {
            // Without a wire session there is no namespace, and BuildIdentityPacket returns null.
            // When the session id changes, all announcement cursors, retired bindings, the
            // sequence and roster state are reset, exactly as ResetIdentityAnnouncements does.
            if (wireSessionId == Guid.Empty) return false;
            if (identityAnnouncementWire == wireSessionId) return true;
            identityAnnouncementWire = wireSessionId;
            Array.Clear(identityAnnouncements, 0, identityAnnouncements.Length);
            Array.Clear(retiredIdentityBindings, 0, retiredIdentityBindings.Length);
            identityAnnouncementSequence = 0;
            identityRosterMask = 0; identityRosterLease = null; hasRosterRevision = false;
            return true;
        }
        private static bool IsCompleteIdentityPacket(byte[] packet)
        {
            // Mirrors BuildIdentityPacket's layout. It requires exactly 56 bytes, type 6 at byte
            // 4, slot 0–3, character up to 254, the current wire revision, non-empty ids, and a
            // non-zero binding and sequence.
            return packet != null && packet.Length == 56 &&
                BitConverter.ToUInt32(packet, 0) == Magic &&
                packet[4] == 6 && packet[5] <= 3 &&
                packet[6] <= 254 &&
                packet[7] == WireRevision &&
                ReadParticipantId(packet, 8) != Guid.Empty &&
                BitConverter.ToUInt32(packet, 24) != 0 &&
                ReadParticipantId(packet, 28) != Guid.Empty &&
                BitConverter.ToUInt32(packet, 48) != 0;
        }
        private bool IdentityAnnouncementContextCurrent(IdentityAnnouncementCursor cursor)
        {
            // A cursor is stale if the wire session, epoch, role or local slot has changed since
            // it was recorded. On a client it is also stale if the host endpoint or local binding
            // has changed.
            if (cursor == null || cursor.wire != wireSessionId ||
                cursor.epoch != (sessionStarted ? sessionEpoch : 0u) || cursor.client != IsClient ||
                cursor.localSlot != mySlot || (IsClient && (!cursor.host.Equals(manualPeer) ||
                cursor.localBinding != localOriginBinding))) return false;
            Peer peer;
            // The source must still be the exact Peer object registered at its handle and must not
            // be in transport recovery.
            if (cursor.source == null || !peers.TryGetValue(cursor.source.handle, out peer) ||
                !ReferenceEquals(peer, cursor.source) || peer.transportRecoveryPending) return false;
            if (IsClient)
                return mySlot > 0 && localOriginBinding != 0 &&
                    peer.handle.Equals(manualPeer) && hasRosterRevision &&
                    lastRosterEpoch == cursor.epoch && (identityRosterMask & (1 << cursor.slot)) != 0;
            // A host needs the peer still verified, not awaiting recovery, and holding the same
            // slot, binding and participant as the cursor.
            return hosting && peer.contentVerified && !peer.recoveryRequired &&
                peer.assignedSlot == cursor.slot && peer.originBinding == cursor.binding &&
                peer.participantId == cursor.participant;
        }
        private bool IdentityAnnouncementNewer(IdentityAnnouncementCursor candidate)
        {
            // Bindings at or below the slot's retired value are rejected. Otherwise a higher
            // binding wins, a lower one loses, and an equal binding must carry the same
            // participant.
            if (candidate.binding <= retiredIdentityBindings[candidate.slot]) return false;
            IdentityAnnouncementCursor active = identityAnnouncements[candidate.slot];
            if (active == null) return true;
            if (candidate.binding < active.binding) return false;
            if (candidate.binding != active.binding) return true;
            if (candidate.participant != active.participant) return false;
            // Within one binding, a different epoch or a later sequence wins. The sequence
            // comparison is wrap-aware: candidate 1 against active 4294967295 gives (int)2 > 0, so
            // the candidate is newer.
            return candidate.epoch != active.epoch || (int)(candidate.sequence - active.sequence) > 0;
        }
    }
}
