/*
 * Advertises the host's Steam lobby and runs a client-side room browser on top of Steam
 * matchmaking. On the host, a per-frame tick republishes the location marker every 15 seconds and
 * retries any pending publication. A publication closes the lobby, rewrites the "etgm" metadata
 * blob and the flat discovery tags, and then reopens the lobby only when the rejoin rules allow
 * it. A browser refresh either asks each friend's lobby for its data, with answers arriving
 * through LobbyDataUpdate callbacks, or runs one filtered lobby-list request. Both paths collect
 * listings into directoryIncoming and end in CompleteDirectory or FailDirectory, and a generation
 * counter discards late results. Joining a listed room first re-reads that room's data, and a
 * client that loses membership keeps rejoining the same lobby under a deadline.
 */
using BepInEx;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs two independent timers each frame. The marker republish every 15 seconds is
        /// host-only. The publication retry runs only once steamRoomPublicationAt has passed and a
        /// pending flag is still set from a failed SetSteamRoomJoinable.
        /// </summary>
        private void TickSteamRoomPublication()
        {
            if (SteamHasLobby && Time.unscaledTime >= directoryMarkerAt)
            {
                directoryMarkerAt = Time.unscaledTime + 15f;
                if (SteamIsHostSide()) directoryLocations.Publish(steamLobbyId, steamRoomVisibility == SteamRoomVisibility.Public, SteamSocketsBridgeRoot());
            }
            if (!steamRoomPublicationPending || Time.unscaledTime < steamRoomPublicationAt || !SteamHasLobby || !SteamIsHostSide()) return;
            // Priority decides the phase when several flags are set: a started session wins over
            // lobbyReturning, which wins over a nonzero lobbyStage. For example, sessionStarted
            // and lobbyReturning both true gives "in_run". Only the "lobby" phase asks for the
            // room to be reopened to joins.
            string phase = sessionStarted ? "in_run" : lobbyReturning ? "returning" : (lobbyStage != 0 ? "starting" : "lobby");
            SetSteamRoomJoinable(phase == "lobby", phase);
        }

        /// <summary>
        /// Leaves a lobby entered by a callback that arrived too late to be wanted. Zero, the
        /// current steamLobbyId and the session's CurrentLobbyId are all left alone. Steam
        /// exceptions are only logged, so cleanup never aborts the caller.
        /// </summary>
        private void ReleaseStaleSteamLobby(ulong value)
        {
            if (value == 0 || value == steamLobbyId.m_SteamID) return;
            if (steamLobby != null
                && steamLobby.CurrentLobbyId == value.ToString(CultureInfo.InvariantCulture)) return;
            try
            {
                SteamMatchmaking.LeaveLobby(new CSteamID(value));
            }
            catch (Exception ex)
            {
                LogBoth("Stale lobby cleanup: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the flat tags that the lobby-list filters and ReadDirectoryRoom read. It stops at
        /// the first SetLobbyData failure and returns false, so the tags written before that point
        /// stay as they were set.
        /// </summary>
        private bool PublishSteamDiscovery(string phase)
        {
            if (steamLobbyId.m_SteamID == 0) return false;
            // etgm_midjoin is "1" only when allowMidRunJoin is on and either no session has
            // started or the current scene permits mid-run joins. This is the same rule
            // TrySetSteamRoomJoinable applies to the SDK joinable flag.
            string[,] tags = {
                {"etgm_mod", DiscoveryMod}, {"etgm_discovery", "1"},
                {"etgm_proto", WireProtocol.CompatibilityRevision.ToString(CultureInfo.InvariantCulture)},
                {"etgm_name", SteamRoomText.Clean(steamRoomName, 64)}, {"etgm_phase", phase},
                {"etgm_mode", "standard"}, {"etgm_rejoin", steamParticipantBindings.RecoveryMembers},
                {"etgm_midjoin", allowMidRunJoin && (!sessionStarted || MidRunJoinAllowedInCurrentScene()) ? "1" : "0"},
                {"etgm_members", OccupiedRunSeats().ToString(CultureInfo.InvariantCulture)},
                {"etgm_visibility", steamRoomVisibility == SteamRoomVisibility.Public ? "public" : "friends"}
            };
            // GetLength(0) is the number of key/value rows, so every pair in the table is written
            // in order.
            for (int i = 0; i < tags.GetLength(0); i++)
                if (!SteamMatchmaking.SetLobbyData(steamLobbyId, tags[i, 0], tags[i, 1])) return false;
            return true;
        }

        /// <summary>
        /// With no lobby, or on the client side, it does nothing and reports success. On the host,
        /// a failure sets the pending flag so the tick retries after 1 second, and a success clears
        /// it. The roster is refreshed in both cases.
        /// </summary>
        private bool SetSteamRoomJoinable(bool joinable, string phase)
        {
            if (!SteamHasLobby || !SteamIsHostSide()) return true;
            bool ok = TrySetSteamRoomJoinable(joinable, phase);
            steamRoomPublicationPending = !ok;
            steamRoomPublicationAt = Time.unscaledTime + 1f;
            RefreshSteamRoster();
            return ok;
        }

        /// <summary>
        /// The lobby is closed before anything is written, so nobody can enter while the blob and
        /// the tags disagree. The blob's Joinable field is then updated and the tags are
        /// republished. Steam joins are reopened only if SdkJoinable allows it; otherwise the
        /// method still returns true and the room stays closed. Any failure or exception leaves the
        /// room closed and returns false, and exceptions are recorded in steamError.
        /// </summary>
        private bool TrySetSteamRoomJoinable(bool joinable, string phase)
        {
            try
            {
                if (!SteamMatchmaking.SetLobbyJoinable(steamLobbyId, false)) return false;
                SteamLobbyMetadata current;
                string _;
                // If the existing "etgm" blob cannot be parsed, nothing is rewritten and the lobby
                // stays closed.
                if (!SteamLobbyMetadata.TryParse(SteamMatchmaking.GetLobbyData(steamLobbyId, "etgm"), out current, out _)) return false;
                current.Joinable = joinable;
                int occupied = OccupiedRunSeats();
                bool allowMid = allowMidRunJoin && (phase != "in_run" || MidRunJoinAllowedInCurrentScene());
                return SteamMatchmaking.SetLobbyData(steamLobbyId, "etgm", current.Serialize())
                    && PublishSteamDiscovery(phase)
                    && (!SteamRejoinRules.SdkJoinable(joinable, phase, steamParticipantBindings.Count, allowMid, occupied, 4)
                        || SteamMatchmaking.SetLobbyJoinable(steamLobbyId, true));
            }
            catch (Exception ex) { steamError = ex.Message; return false; }
        }


        /// <summary>
        /// Refused unless this side is the host, still in the pre-run lobby, and
        /// SteamVisibilityChangeAvailable agrees. Legacy P2P cannot be made public. A Sockets room
        /// can go from public to friends-only, but not from friends-only to public.
        /// </summary>
        private bool ChangeSteamVisibility(SteamRoomVisibility next)
        {
            if (!SteamIsHostSide() || sessionStarted || next == SteamRoomVisibility.Unknown || !SteamVisibilityChangeAvailable()
                || lobbyStage != 0 || lobbyReturning) return false;
            if (next == SteamRoomVisibility.Public && SelectedSteamBackendKind() == SteamBackendKind.LegacyP2P)
            {
                steamError = MenuText("Legacy P2P supports friends-only rooms.",
                    "Legacy P2P 仅支持好友房。");
                return false;
            }
            if (next == SteamRoomVisibility.Public && steamRoomVisibility == SteamRoomVisibility.Friends && SelectedSteamBackendKind() == SteamBackendKind.Sockets)
            {
                steamError = MenuText("To make a public Sockets room, leave this friends-only room and create a new public room.",
                    "要开公开房，请退出当前 Sockets 好友房，再新建公开房。");
                return false;
            }
            steamError = "";
            try
            {
                // The room is closed while its type changes. If SetLobbyType fails, the room is
                // reopened as a "lobby" phase room before returning false. If even the first close
                // fails, it returns false with steamError left empty.
                if (!SteamMatchmaking.SetLobbyJoinable(steamLobbyId, false)) return false;
                ELobbyType type = next == SteamRoomVisibility.Public ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeFriendsOnly;
                if (!SteamMatchmaking.SetLobbyType(steamLobbyId, type))
                {
                    SetSteamRoomJoinable(true, "lobby");
                    return false;
                }
                // The new visibility is stored before publishing, so the directory marker and the
                // etgm_visibility tag both reflect it.
                steamRoomVisibility = next;
                directoryLocations.Publish(steamLobbyId, next == SteamRoomVisibility.Public, SteamSocketsBridgeRoot());
                if (SetSteamRoomJoinable(true, "lobby"))
                {
                    SetSteamNotice(next == SteamRoomVisibility.Public
                        ? MenuText("Room is now public.", "房间已设为公开。")
                        : MenuText("Room is now friends only. Teammates already in stay.", "房间已设为仅好友可见；已准入的队友保留。"), 4f);
                    return true;
                }
                // When republication fails, SetSteamRoomJoinable has already set the pending flag,
                // so the tick retries it after 1 second while the room stays closed.
                steamError = MenuText("Visibility changed, but publication failed. Room is closed to new joins.",
                    "可见性已更改，但发布失败，已暂停新成员加入。");
                return false;
            }
            catch (Exception ex) { steamError = ex.Message; return false; }
        }

        /// <summary>
        /// Adds further conditions to the state checks ChangeSteamVisibility makes: no committed
        /// team entry, the main menu foyer active, and the lobby session either ready or in its
        /// session handshake.
        /// </summary>
        private bool SteamVisibilityChangeAvailable()
        {
            return SteamIsHostSide() && !sessionStarted && !lobbyReturning && lobbyStage == 0 && !teamEntryCommitted
                && Foyer.DoMainMenu && steamLobby != null
                && (steamLobby.Phase == SteamLobbyPhase.LobbyReady || steamLobby.Phase == SteamLobbyPhase.SessionHandshake);
        }

        /// <summary>
        /// Client-side gate before entering or re-entering a lobby. It fails if the blob does not
        /// parse, if the local content fingerprint is zero, or if the protocol, fingerprint or
        /// transport capability differ. The recovering flag is set only when the phase is a
        /// recovery phase and our own Steam ID appears in the etgm_rejoin member list.
        /// </summary>
        private bool ValidateSteamRoomAuthority(CSteamID lobby, string text, out bool recovering)
        {
            recovering = false;
            SteamLobbyMetadata meta; string _;
            if (!SteamLobbyMetadata.TryParse(text, out meta, out _)) return false;
            uint contentFp = LocalContentFingerprint();
            if (contentFp == 0 || !meta.MatchesCapabilities(
                    WireProtocol.CompatibilityRevision, 10, contentFp.ToString("X8"),
                    ActiveSteamTransportCapability))
                return false;
            ulong ownerValue = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
            string owner = ownerValue.ToString(CultureInfo.InvariantCulture);
            string visibility = SteamMatchmaking.GetLobbyData(lobby, "etgm_visibility");
            string phase = SteamMatchmaking.GetLobbyData(lobby, "etgm_phase");
            string members = SteamMatchmaking.GetLobbyData(lobby, "etgm_rejoin");
            bool allowMid = SteamMatchmaking.GetLobbyData(lobby, "etgm_midjoin") == "1";
            int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
            int max = SteamMatchmaking.GetLobbyMemberLimit(lobby);
            // Counts only the members other than ourselves. For example, a lobby reporting 4
            // members that includes us gives 3, so a room we already sit in is not treated as full
            // by CanJoin.
            int outside = IsActualSteamMember(lobby, OwnSteamId()) && count > 0 ? count - 1 : count;
            // The lobby owner must match the host named in the metadata, must not be us, and must
            // actually be in the lobby. The mod and discovery tags must also carry the expected
            // values.
            if (owner != meta.HostSteamId || owner == OwnSteamId()
                || !IsActualSteamMember(lobby, owner)
                || SteamMatchmaking.GetLobbyData(lobby, "etgm_mod") != DiscoveryMod
                || SteamMatchmaking.GetLobbyData(lobby, "etgm_discovery") != "1"
                || !SteamRejoinRules.CanJoin(meta.Joinable, phase, members, OwnSteamId(), allowMid, outside, max)) return false;
            recovering = SteamRejoinRules.IsRecoveryPhase(phase) && SteamRejoinRules.Contains(members, OwnSteamId());
            if (!recovering)
            {
                // This only annotates steamLastEnterDetail with a mid-run marker; it does not
                // affect the return value.
                if (phase == "in_run" && allowMid && max > 0 && outside < max) steamLastEnterDetail += " midrun=1";
            }
            // The transport must support the room's visibility. A friends-only room also needs the
            // owner to be a Steam friend, unless this client is reclaiming a retained seat.
            return SteamTransportCapabilities.SupportsVisibility(meta.TransportCapability, visibility)
                && (visibility == "public" || recovering ||
                    (ulong.TryParse(owner, out ulong ownerId) && SteamFriends.GetFriendRelationship(new CSteamID(ownerId)) == EFriendRelationship.k_EFriendRelationshipFriend));
        }

        /// <summary>
        /// A single LobbyDataUpdate registration serves both the friends refresh and join
        /// verification. CancelSteamDirectory unregisters it and nulls the field, so the next call
        /// here recreates it.
        /// </summary>
        private void EnsureDirectoryCallback()
        {
            if (directoryDataUpdate == null) directoryDataUpdate = Callback<LobbyDataUpdate_t>.Create(OnDirectoryData);
        }

        /// <summary>
        /// Returns null for lobbies not advertised by this mod, for the "publishing" and "closing"
        /// phases, for non-public rooms outside friends mode, and for unparsable metadata. It also
        /// returns null for a zero or mismatched host, and for member counts outside 1 to 4.
        /// </summary>
        private SteamRoomListing ReadDirectoryRoom(ulong id)
        {
            CSteamID roomId = new CSteamID(id);
            if (SteamMatchmaking.GetLobbyData(roomId,"etgm_mod") != DiscoveryMod
                || SteamMatchmaking.GetLobbyData(roomId,"etgm_discovery") != "1") return null;
            string phase = SteamMatchmaking.GetLobbyData(roomId,"etgm_phase");
            string visibility = SteamMatchmaking.GetLobbyData(roomId,"etgm_visibility");
            if (phase == "publishing" || phase == "closing" || (!directoryFriends && visibility != "public")) return null;
            SteamLobbyMetadata meta; string _;
            if (!SteamLobbyMetadata.TryParse(SteamMatchmaking.GetLobbyData(roomId,"etgm"),out meta,out _)) return null;
            if (!ulong.TryParse(meta.HostSteamId,NumberStyles.None,CultureInfo.InvariantCulture,out ulong hostId) || hostId == 0) return null;
            CSteamID owner = SteamMatchmaking.GetLobbyOwner(roomId);
            // An owner of zero is not treated as a mismatch; the metadata host ID is used in its
            // place, so the host's persona name can still be looked up.
            if (owner.m_SteamID != 0 && owner.m_SteamID.ToString(CultureInfo.InvariantCulture) != meta.HostSteamId) return null;
            if (owner.m_SteamID == 0) owner = new CSteamID(hostId);
            int members = SteamMatchmaking.GetNumLobbyMembers(roomId);
            int capacity = SteamMatchmaking.GetLobbyMemberLimit(roomId);
            if (members < 1 || capacity != 4 || members > capacity) return null;
            // The advertised seat count is used only if it lies between the real member count and
            // the capacity. For example, with 2 members and capacity 4, a tag of "3" gives 3,
            // while "5" or "-1" falls back to 2. NumberStyles.None rejects signs and whitespace.
            int advertised; int count = int.TryParse(SteamMatchmaking.GetLobbyData(roomId,"etgm_members"),NumberStyles.None,CultureInfo.InvariantCulture,out advertised)
                && advertised >= members && advertised <= capacity ? advertised : members;
            uint fp = LocalContentFingerprint();
            bool compatible = fp != 0 && meta.MatchesCapabilities(WireProtocol.CompatibilityRevision, 10, fp.ToString("X8"), ActiveSteamTransportCapability);
            return new SteamRoomListing {
                Id = id.ToString(CultureInfo.InvariantCulture),
                Name = SteamRoomText.Clean(SteamMatchmaking.GetLobbyData(roomId,"etgm_name"),64),
                Host = SteamRoomText.Clean(SteamFriends.GetFriendPersonaName(owner),48),
                Members = count, Capacity = capacity, Phase = phase, Visibility = visibility,
                Proto = meta.Protocol, Recovery = meta.Recovery, Backend = meta.TransportCapability,
                PredictedMs = directoryLocations.Estimate(roomId, visibility),
                Mode = SteamRoomText.Clean(SteamMatchmaking.GetLobbyData(roomId,"etgm_mode"),16),
                Compatible = compatible,
                Joinable = compatible
                    && SteamTransportCapabilities.SupportsVisibility(meta.TransportCapability, visibility)
                    && SteamRejoinRules.CanJoin(
                        meta.Joinable, phase, SteamMatchmaking.GetLobbyData(roomId, "etgm_rejoin"),
                        OwnSteamId(), SteamMatchmaking.GetLobbyData(roomId, "etgm_midjoin") == "1",
                        (IsActualSteamMember(roomId, OwnSteamId()) && count > 0 ? count - 1 : count), capacity) && (count < capacity || IsActualSteamMember(roomId, OwnSteamId()))
            };
        }

        /// <summary>
        /// A forced refresh abandons any query in flight by bumping the generation and cancelling
        /// it. An unforced refresh is ignored while busy or within the click cooldown. Any refresh
        /// is ignored while a join verification is pending.
        /// </summary>
        private void RequestSteamDirectory(bool force)
        {
            InstallSteamBridge();
            if (directoryJoinTarget.Length > 0 || (!force && (directoryBusy || Time.unscaledTime < directoryNextClick))) return;
            if (force && directoryBusy) { directoryGeneration++; directoryPending.Clear(); directoryBusy=false; if (directoryQuery!=null) directoryQuery.Cancel(); }
            if (steamLobby == null || !steamLobby.SteamEntryAvailable) { directoryError = SteamAvailabilityDetail(); return; }
            EnsureDirectoryCallback();
            // The cooldown is 2 seconds, auto-refresh comes 15 seconds later, and an answer must
            // arrive within 10 seconds or TickSteamDirectory fails the query.
            directoryNextClick=Time.unscaledTime+2f;
            directoryRefreshAt=Time.unscaledTime+15f;
            directoryDeadline=Time.unscaledTime+10f;
            directoryBusy=true; directoryError=""; directoryIncoming.Clear(); directoryPending.Clear();
            // The callback captures this generation, so it can tell whether a newer refresh or a
            // cancel has replaced it.
            int generation = ++directoryGeneration;
            try
            {
                directoryLocations.BeginQuery(SteamSocketsBridgeRoot());
                if (directoryFriends)
                {
                    // Friends are capped at 500 and pending lobbies at 50.
                    // The set's Add skips lobbies shared by several friends, and a request that
                    // was not issued is removed so completion does not wait on it.
                    int count=Math.Min(SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate),500);
                    for(int i=0;i<count && directoryPending.Count<50;i++){
                        CSteamID friend=SteamFriends.GetFriendByIndex(i,EFriendFlags.k_EFriendFlagImmediate); FriendGameInfo_t info=new FriendGameInfo_t();
                        if(SteamFriends.GetFriendGamePlayed(friend,out info) && info.m_gameID.AppID()==SteamUtils.GetAppID() && info.m_steamIDLobby.m_SteamID!=0 && directoryPending.Add(info.m_steamIDLobby.m_SteamID) && !SteamMatchmaking.RequestLobbyData(info.m_steamIDLobby)) directoryPending.Remove(info.m_steamIDLobby.m_SteamID);
                    }
                    // Friends mode always returns here. It completes at once when no lobby request
                    // was issued; otherwise OnDirectoryData completes once the last pending lobby
                    // answers.
                    if (directoryPending.Count==0) CompleteDirectory(); return;
                }
                SteamMatchmaking.AddRequestLobbyListStringFilter("etgm_mod",DiscoveryMod,ELobbyComparison.k_ELobbyComparisonEqual);
                SteamMatchmaking.AddRequestLobbyListStringFilter("etgm_discovery","1",ELobbyComparison.k_ELobbyComparisonEqual);
                if(directoryOnlyCompatible)SteamMatchmaking.AddRequestLobbyListStringFilter("etgm_proto",WireProtocol.CompatibilityRevision.ToString(),ELobbyComparison.k_ELobbyComparisonEqual);
                // A minimum of zero open slots keeps full rooms in the results, so
                // ReadDirectoryRoom can still offer a rejoin to someone already seated.
                SteamMatchmaking.AddRequestLobbyListFilterSlotsAvailable(0);
                SteamMatchmaking.AddRequestLobbyListDistanceFilter(directoryNearby?ELobbyDistanceFilter.k_ELobbyDistanceFilterClose:ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
                SteamMatchmaking.AddRequestLobbyListResultCountFilter(50);
                if(directoryQuery==null)directoryQuery=CallResult<LobbyMatchList_t>.Create(null);
                directoryQuery.Set(SteamMatchmaking.RequestLobbyList(),(LobbyMatchList_t data,bool io)=>{
                    // Results from an older generation, or arriving after a failure or cancel has
                    // cleared directoryBusy, are dropped.
                    if(generation!=directoryGeneration||!directoryBusy)return;
                    try{
                        // The io flag signals a failed Steam call, so no lobby list is read.
                        if(io){FailDirectory(MenuText("Steam query failed. Please try again.","Steam 查询失败，请重试。"));return;}
                        // The loop is capped at 50, matching the result-count filter above.
                        for(int i=0;i<(long)data.m_nLobbiesMatching && i<50;i++){
                            SteamRoomListing room=ReadDirectoryRoom(SteamMatchmaking.GetLobbyByIndex(i).m_SteamID);
                            if(room!=null)directoryIncoming.Add(room);
                        }
                        CompleteDirectory();
                    }catch(Exception ex){FailDirectory(MenuText("Failed to read rooms: ","读取房间失败：")+ex.GetType().Name);}
                });
            }catch(Exception ex){FailDirectory(MenuText("Steam query failed: ","Steam 查询失败：")+ex.GetType().Name);}
        }

        /// <summary>
        /// Rooms are replaced only on success, sorted with SteamRoomListing.Compare. Success also
        /// clears the failure count, which resets the retry backoff, and increments
        /// directoryRevision.
        /// </summary>
        private void CompleteDirectory()
        {
            directoryRooms.Clear(); directoryIncoming.Sort(SteamRoomListing.Compare); directoryRooms.AddRange(directoryIncoming);
            directoryBusy=false; directoryError=""; directoryCompletedAt=Time.unscaledTime; directoryCompletedClock=DateTime.Now.ToString("HH:mm:ss",CultureInfo.InvariantCulture); directoryStale=false; directoryFailureCount=0; directoryRevision++;
        }

        /// <summary>
        /// The last good list is kept and marked stale. The retry delay is 2·2^min(failures,4)
        /// seconds, capped at 30: one failure gives 4 seconds, two give 8, three give 16, and four
        /// or more give 30 instead of 32. The generation bump voids any callbacks still
        /// outstanding.
        /// </summary>
        private void FailDirectory(string reason)
        {
            if(directoryQuery!=null)directoryQuery.Cancel();
            directoryBusy=false; directoryError=reason; directoryStale=directoryRooms.Count>0; directoryFailureCount++;
            float delay=Mathf.Min(30f,2f*(float)Math.Pow(2,Math.Min(directoryFailureCount,4)));
            directoryNextClick=Time.unscaledTime+delay; directoryPending.Clear(); directoryGeneration++;
        }

        /// <summary>
        /// The pending join verification is handled first. Every other update counts toward a
        /// friends-mode refresh only if that lobby is still pending in the current refresh.
        /// </summary>
        private void OnDirectoryData(LobbyDataUpdate_t data)
        {
            try{
                string id=data.m_ulSteamIDLobby.ToString(CultureInfo.InvariantCulture);
                if(id==directoryJoinTarget)
                {
                    directoryJoinTarget="";
                    if(data.m_bSuccess==0){directoryError=MenuText("Room closed or unreachable.","房间已关闭或无法访问。");return;}
                    SteamRoomListing room=ReadDirectoryRoom(data.m_ulSteamIDLobby);
                    if(room==null||!room.Joinable)
                    {
                        directoryError=MenuText("Room is full, seat not reserved, or incompatible.","房间已满、未保留你的席位或版本不兼容。");
                        return;
                    }
                    // On a failed start the error BeginSteamJoinLobby left in steamError is shown.
                    // On success the menu switches to the connecting view, with the connection
                    // timers reset.
                    if (!BeginSteamJoinLobby(id)) { directoryError = steamError; return; }
                    steamJoining=true; steamJoinLobbyTarget=id; connectionFromBrowser=true; networkConnectStarted=Time.unscaledTime; networkConnectedAt=-1f;
                    SetNetworkMenuView(NetworkMenuView.Connecting); return;
                }
                // Remove returns false for lobbies this refresh never requested, or has already
                // counted, so those updates are ignored.
                if(!directoryBusy || !directoryPending.Remove(data.m_ulSteamIDLobby)) return;
                if(data.m_bSuccess!=0){
                    SteamRoomListing room=ReadDirectoryRoom(data.m_ulSteamIDLobby);
                    if(room!=null)directoryIncoming.Add(room);
                }
                if(directoryPending.Count==0)CompleteDirectory();
            }catch(Exception ex){FailDirectory(MenuText("Failed to read rooms: ","读取房间失败：")+ex.GetType().Name);}
        }

        /// <summary>
        /// Only one verification runs at a time, and the id must parse as a ulong. The join itself
        /// happens in OnDirectoryData once fresh lobby data arrives, and it must arrive within the
        /// 10-second deadline checked by TickSteamDirectory.
        /// </summary>
        private void JoinDirectoryRoom(string id)
        {
            if(directoryJoinTarget.Length>0 || !ulong.TryParse(id,out ulong value))return;
            EnsureDirectoryCallback(); directoryJoinTarget=id; directoryJoinDeadline=Time.unscaledTime+10f;
            if(!SteamMatchmaking.RequestLobbyData(new CSteamID(value))) { directoryJoinTarget=""; directoryError=MenuText("Could not verify room. Refresh and retry.","无法验证房间，请刷新后重试。"); }
        }

        /// <summary>
        /// Checks both timeouts before the auto-refresh. The auto-refresh only starts when the
        /// browser is visible, idle and not verifying a join.
        /// </summary>
        private void TickSteamDirectory()
        {
            if(directoryBusy && Time.unscaledTime>=directoryDeadline)FailDirectory(MenuText("Steam query timed out; keeping last results.","Steam 查询超时，保留上次结果。"));
            if(directoryJoinTarget.Length>0 && Time.unscaledTime>=directoryJoinDeadline){directoryJoinTarget="";directoryError=MenuText("Room verification timed out. Please retry.","验证房间超时，请重试。");}
            if(directoryVisible && !directoryBusy && directoryJoinTarget.Length==0 && Time.unscaledTime>=directoryRefreshAt)RequestSteamDirectory(false);
        }

        /// <summary>
        /// Bumping the generation makes any query callback still queued return early. Both Steam
        /// handles are released and set to null.
        /// </summary>
        private void CancelSteamDirectory()
        {
            directoryVisible=directoryBusy=false; directoryGeneration++; directoryPending.Clear(); directoryJoinTarget="";
            if(directoryQuery!=null)directoryQuery.Cancel(); directoryQuery=null;
            if(directoryDataUpdate!=null)directoryDataUpdate.Unregister(); directoryDataUpdate=null;
        }

        /// <summary>
        /// Zeroing the timers makes the next tick republish the marker right away once a hosted
        /// lobby exists. A failure to clear presence is recorded in steamError rather than thrown.
        /// </summary>
        private void ClearSteamParticipantBindings()
        {
            steamParticipantBindings.Clear();
            steamRoomPublicationPending=false; steamRoomPublicationAt=directoryMarkerAt=0;
            try{steamRoomPresence.Clear();}catch(Exception ex){steamError=ex.Message;}
        }

        private void CancelSteamMembershipRecovery()
        {
            steamMembershipRecovery = null;
            steamMembershipRecoveryDeadline = 0f;
        }

        /// <summary>
        /// Clears the current attempt and asks the session for another reconnect. If BeginReconnect
        /// refuses, the lobby is left and the user is told the host must keep the seat.
        /// </summary>
        private void RetrySteamMembershipRecovery(string reason)
        {
            CancelSteamMembershipRecovery();
            steamError = reason;
            if (steamLobby == null) return;
            double _;
            if (!steamLobby.BeginReconnect(Time.realtimeSinceStartup, out _))
            {
                LeaveSteamLobby("membership-recovery-exhausted");
                steamError = MenuText("Could not recover room membership. The original host must keep your seat.",
                    "无法恢复房间成员关系，请确认原房主仍保留你的席位。");
            }
        }

        private void TickSteamMembershipRecovery()
        {
            if (steamMembershipRecovery != null && Time.unscaledTime >= steamMembershipRecoveryDeadline)
                RetrySteamMembershipRecovery(MenuText("Room membership recovery timed out; retrying.",
                    "恢复房间成员关系超时，正在重试。"));
        }

        /// <summary>
        /// Client-only, with at most one attempt at a time. With 4 or more joins pending it defers
        /// through the retry path. The target, session and generation are captured so the callback
        /// can tell whether it has outlived them.
        /// </summary>
        private void BeginSteamMembershipRecovery()
        {
            bool recovering;
            if (steamMembershipRecovery != null || steamLobby == null || !IsClient || steamLobbyId.m_SteamID == 0) return;
            if (steamPendingJoins.Count >= 4)
            {
                RetrySteamMembershipRecovery(MenuText("Waiting for pending Steam room requests.",
                    "正在等待之前的 Steam 房间请求结束。"));
                return;
            }
            CSteamID target = steamLobbyId;
            SteamLobbySession session = steamLobby;
            int generation = session.OperationGeneration;
            SteamLobbyCalls<LobbyEnter_t>.Slot call = null;
            try
            {
                // The data request is not awaited; the check below reads whatever lobby data is
                // already held locally.
                SteamMatchmaking.RequestLobbyData(target);
                if (!ValidateSteamRoomAuthority(target, SteamMatchmaking.GetLobbyData(target, "etgm"), out recovering)
                    || SteamMatchmaking.GetLobbyOwner(target).m_SteamID.ToString(CultureInfo.InvariantCulture) != session.HostSteamId)
                {
                    RetrySteamMembershipRecovery(MenuText("The room has not confirmed a retained seat.",
                        "房间尚未确认保留席位，正在重试。"));
                    return;
                }
                steamError = MenuText("Restoring membership in the original Steam room.",
                    "正在恢复原 Steam 房间成员关系。");
                // The callback is stale if another attempt has replaced this one, the session or
                // its generation changed, the lobby changed, or this side is no longer a client. A
                // stale callback leaves whatever lobby it entered, through ReleaseStaleSteamLobby.
                call = steamPendingJoins.Reserve((result, io) =>
                {
                    bool stale = !ReferenceEquals(steamMembershipRecovery, call)
                        || !ReferenceEquals(steamLobby, session) || session.OperationGeneration != generation
                        || steamLobbyId != target || !IsClient;
                    NoteSteamCallback("membership-recovery", stale);
                    if (stale) { ReleaseStaleSteamLobby(result.m_ulSteamIDLobby); return; }
                    steamMembershipRecovery = null;
                    steamMembershipRecoveryDeadline = 0f;
                    // After entering, everything is checked again: the enter response, the lobby
                    // id, authority, an unchanged host, and real membership. Any mismatch starts
                    // another retry.
                    if (io || result.m_ulSteamIDLobby != target.m_SteamID
                        || result.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess
                        || !ValidateSteamRoomAuthority(target,
                            SteamMatchmaking.GetLobbyData(target, "etgm"), out recovering)
                        || SteamMatchmaking.GetLobbyOwner(target).m_SteamID.ToString(
                            CultureInfo.InvariantCulture) != session.HostSteamId
                        || !IsActualSteamMember(target, OwnSteamId()))
                    {
                        RetrySteamMembershipRecovery(MenuText("Room membership recovery was refused; retrying.",
                            "恢复房间成员关系被拒绝，正在重试。"));
                        return;
                    }
                    RefreshSteamRoster();
                    steamError = "";
                    helloTimer = 0f;
                    LogBoth("Steam room membership restored; resuming the existing participant.");
                });
                // The attempt is recorded before JoinLobby is issued, so the callback's identity
                // check matches this call. The 10-second deadline is enforced by
                // TickSteamMembershipRecovery.
                steamMembershipRecovery = call;
                steamMembershipRecoveryDeadline = Time.unscaledTime + 10f;
                call.Set(SteamMatchmaking.JoinLobby(target));
            }
            catch (Exception ex)
            {
                // The reserved slot is released before retrying, so it no longer counts toward the
                // limit of 4 pending joins.
                if (call != null) call.Cancel();
                RetrySteamMembershipRecovery(ex.Message);
            }
        }

        /// <summary>
        /// Installs at most one transport for each backend. The Sockets backend needs the bridge to
        /// be ready; otherwise the reason is logged and the transport stays null.
        /// </summary>
        private void InstallSteamTransport()
        {
            if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
            {
                if (steamSocketsTransport != null) return;
                if (!SteamSocketsBackendReady)
                {
                    LogBoth("Steam sockets transport not installed: the bridge backend is not ready (" + (steamSocketsFailure.Length == 0 ? "not attempted" : steamSocketsFailure) + ").");
                    return;
                }
                steamSocketsTransport = new SteamSocketsTransport(
                    steamSocketsNative.Exports, steamSocketsContextToken, () => profileClock.Elapsed.TotalSeconds);
                LogBoth("Steam sockets transport installed: backend="
                        + TransportName(TransportKind.Steam)
                        + " capability=" + ActiveSteamTransportCapability
                        + " limit=" + steamSocketsTransport.MaxDatagramBytes
                        + "B lanes=" + 4
                        + " context=" + steamSocketsContextToken);
                return;
            }
            if (steamTransport != null) return;
            steamTransport = new SteamP2PTransport();
            LogBoth("Steam P2P transport installed: backend="
                    + TransportName(TransportKind.Steam)
                    + " capability=" + ActiveSteamTransportCapability
                    + " limit=" + 1200
                    + "B mode=per-policy channels=" + 4);
        }

        /// <summary>
        /// Returns null when the selected backend's transport has not been installed.
        /// </summary>
        private ITransport SelectedSteamTransportInstance()
        {
            return SelectedSteamBackendKind() == SteamBackendKind.Sockets ? (ITransport)steamSocketsTransport : steamTransport;
        }

        /// <summary>
        /// Returns an empty string when there is no Steam transport, when the handle is invalid, or
        /// when the mapping is unknown. A zero Steam ID from the sockets transport is also treated
        /// as unknown.
        /// </summary>
        private string SteamIdOfPeer(PeerHandle handle)
        {
            if (!UsesSteamTransport || !handle.IsValid) return "";
            if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
            {
                if (steamSocketsTransport == null) return "";
                ulong id;
                return steamSocketsTransport.TryGetSteamId(handle, out id) && id != 0
                    ? id.ToString(CultureInfo.InvariantCulture) : "";
            }
            return steamTransport != null ? steamTransport.SteamIdOf(handle) : "";
        }

        /// <summary>
        /// Closes any live sockets connection for this Steam ID and drops the P2P record. Each step
        /// is applied only when that transport exists, and a non-numeric ID skips the sockets step.
        /// </summary>
        private void ForgetSteamPeerRecord(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            ulong id;
            PeerHandle live;
            if (steamSocketsTransport != null && ulong.TryParse(steamId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                && steamSocketsTransport.HasLivePeerForSteamId(id, out live))
                steamSocketsTransport.Close(live, DisconnectReason.LocalClose);
            if (steamTransport != null) steamTransport.ForgetPeer(steamId);
        }

    }
}
