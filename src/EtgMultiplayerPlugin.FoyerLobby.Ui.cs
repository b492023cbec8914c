/*
 * Runs the pre-run foyer lobby and records status effects caused by client hits on enemies. On the
 * host, TickFoyerLobby tracks connected members, foyer presence, readiness and character
 * conflicts. It also drives the depart handshake: RequestLobbyStart opens stage 1 (prepare acks),
 * the tick advances to a stage 2 countdown, and then it either commits to StartSession or calls
 * CancelLobbyStart. Clients instead resend their name, foyer readiness and ready requests on
 * timers, and leave if the host link stays in Connecting too long. The Harmony hooks share
 * freezeHitOwners, devolverScope and the attribution slots to tie freeze effects to player slots.
 * CaptureProjectileEffect turns client-side status effects into actions on queued enemy hits,
 * which are packed into and read back from 20-byte records after a 32-byte header.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host-only request to begin departing. Every readiness condition is folded into one bool
        /// and passed to FoyerLobbyRules.CanStart together with the stage, member and ready masks.
        /// A refusal leaves all lobby state unchanged.
        /// </summary>
        private void RequestLobbyStart()
        {
            if (!FoyerLobbyRules.CanStart(hosting && !IsClient, sessionStarted,
                LocalFoyerReady() && LobbyAdmissionsClear() && LobbyCharactersKnown() &&
                (lobbyFoyerMask & lobbyMembers) == lobbyMembers && LobbyExclusiveWorkClear() &&
                FoyerAssemblyMask() == lobbyMembers, lobbyStage, lobbyMembers, lobbyReady))
            {
                // Refusal and member-change logs share lobbyStartDiagnosticAt, so at most one of
                // them is written per second of unscaled time while the request keeps failing.
                if (Time.unscaledTime >= lobbyStartDiagnosticAt) { lobbyStartDiagnosticAt = Time.unscaledTime + 1f;
                    LogBoth("Lobby depart refused: host=" + (hosting && !IsClient) +
                        " session=" + sessionStarted + " local=" + LocalFoyerReady() +
                        " admissions=" + LobbyAdmissionsClear() + " chars=" + LobbyCharactersKnown() +
                        " foyer=" + lobbyFoyerMask + " members=" + lobbyMembers +
                        " epoch=" + lobbyEpoch + " stage=" + lobbyStage +
                        " ready=" + lobbyReady + " work=" + LobbyExclusiveWorkClear()); }
                return;
            }
            // The live connection mask is compared with the cached lobbyMembers, which
            // TickFoyerLobby refreshes. If a player joined or left since the last tick, the start
            // waits until the cache has caught up.
            byte observed = ConnectedLobbyMembers();
            if (observed != lobbyMembers) {
                if (Time.unscaledTime >= lobbyStartDiagnosticAt) { lobbyStartDiagnosticAt = Time.unscaledTime + 1f;
                    LogBoth("Lobby depart members changed: observed=" + observed + " current=" +
                        lobbyMembers + " epoch=" + lobbyEpoch + " stage=" + lobbyStage + " ready=" + lobbyReady); }
                return;
            }
            // On a Steam lobby the room is made unjoinable before any state changes. If that call
            // fails, the start aborts with nothing modified.
            if (SteamHasLobby && !SetSteamRoomJoinable(false, "starting")) return;
            FreezeFoyerRushEntry();
            // Stage 1 is the prepare phase. lobbyAcks starts as bit 0, the host's own slot, so
            // only clients still need to acknowledge.
            lobbyStage = 1;
            lobbyAcks = 1;
            lobbyStartId++;
            // Zero is skipped when the id wraps, so a live start id is never 0.
            if (lobbyStartId == 0) lobbyStartId++;
            // Starts the 5-second prepare timeout that TickFoyerLobby checks.
            lobbyPrepareAt = Time.unscaledTime;
            lobbyRevision++;
            NoteLobbyEvent(MenuText("Depart requested", "已发起出发"));
            SendLobbyState();
        }

        private static int CountLobbyMembers(byte mask)
        {
            return FoyerLobbyRules.Count(mask);
        }

        /// <summary>
        /// False while any return, recovery, continuation, journal, checkpoint or client floor load
        /// is pending, or while the game is loading a level. A missing GameManager counts as clear.
        /// </summary>
        private bool LobbyExclusiveWorkClear()
        {
            if (lobbyReturning) return false;
            if (clientRecoveryRequired || clientHostResumeRequired || hostContinuationPending) return false;
            if (pendingClientJournal != null || continuingHostCheckpoint != null ||
                clientHostCheckpoint != null || clientLoadingFloor != null) return false;
            GameManager game = GameManager.Instance;
            return game == null || !game.IsLoadingLevel;
        }

        /// <summary>
        /// Checks only peers whose assigned slot is 1 or higher and whose bit is in lobbyMembers.
        /// Such a peer fails if its handle is invalid, lastRx has reached 8, or it needs recovery.
        /// A Steam peer must also be an expected Steam member. Any other peer with a participant id
        /// must bind to a non-zero origin.
        /// </summary>
        private bool LobbyBindingsValid()
        {
            foreach (Peer peer in peers.Values)
            {
                if (peer.assignedSlot < 1 || (lobbyMembers & (1 << peer.assignedSlot)) == 0) continue;
                if (!peer.handle.IsValid || peer.lastRx >= 8f || peer.recoveryRequired) return false;
                if (IsSteamPeerHandle(peer.handle))
                {
                    if (!IsExpectedSteamMember(SteamIdOfPeer(peer.handle))) return false;
                }
                else if (peer.participantId != Guid.Empty && BindPeerOrigin(peer) == 0u) return false;
            }
            return true;
        }

        /// <summary>
        /// Names slots that are in lobbyMembers but missing from mask. Example: lobbyMembers 0b0111
        /// and mask 0b0011 give " (P3)". The result is an empty string when nothing is missing.
        /// </summary>
        private string LobbyMissingMembers(byte mask)
        {
            string names = "";
            for (int slot = 0; slot <= 3; slot++)
                if ((lobbyMembers & (1 << slot)) != 0 && (mask & (1 << slot)) == 0)
                    names += (names.Length == 0 ? "" : ",") + "P" + (slot + 1);
            return names.Length == 0 ? "" : " (" + names + ")";
        }

        /// <summary>
        /// Per-frame lobby driver. On the host it reconciles membership, conflicts and readiness,
        /// then advances the stage 1 → 2 → session handshake and broadcasts state. On a client it
        /// sends periodic updates and watches for host loss.
        /// </summary>
        private void TickFoyerLobby(float dt)
        {
            TickCultistFoyerOnlineState(); TickTeamRoom();
            // Pausing on the host cancels any depart already in progress.
            if (hosting && !IsClient && lobbyStage != 0 && GameManager.Instance != null && GameManager.Instance.IsPaused)
                CancelLobbyStart();
            bool eligible = (hosting || IsClient) && !sessionStarted && !Foyer.DoMainMenu && LocalFoyerReady();
            // When not eligible the tick returns here, so the client timers and host-loss check
            // below do not run either.
            if (!eligible) { HideFoyerLobby(); return; }
            byte character = (byte)GameManager.Instance.PrimaryPlayer.characterIdentity;
            if (lobbyLocalCharacter != character) {
                // Changing character clears this player's ready bit (slot 0 on the host), except
                // while the stored character still holds 255.
                if (lobbyLocalCharacter != 255 &&
                    (lobbyReady & (1 << (IsClient ? mySlot : 0))) != 0) SetOwnLobbyReady(false);
                lobbyLocalCharacter = character;
            }
            if (hosting && !IsClient) {
                UpdateLobbyHolds();
                // The epoch is created lazily from the tick count. It avoids 0 and the retired
                // epoch, and a wrap to 0 becomes 1. A new epoch restarts the revision at 1 and the
                // foyer mask at the host bit alone.
                if (lobbyEpoch == 0) { lobbyEpoch = unchecked((uint)Environment.TickCount);
                    if (lobbyEpoch == 0 || lobbyEpoch == lobbyRetiredEpoch) lobbyEpoch++;
                    if (lobbyEpoch == 0) lobbyEpoch = 1;
                    lobbyRevision = 1;
                    lobbyFoyerMask = 1; }
                // The host's own foyer bit is kept set on every tick, even if an incoming update
                // cleared it.
                lobbyFoyerMask |= 1;
                byte observed = ConnectedLobbyMembers();
                // On a membership change, departed players drop out of the foyer mask and all
                // readiness is reset.
                if (observed != lobbyMembers) {
                    NoteMemberMaskChange(lobbyMembers, observed);
                    lobbyMembers = observed; lobbyFoyerMask &= observed; ResetLobbyReadiness(); }
                // Under the no-duplicate-character rule, the conflict mask is recomputed each
                // tick, but an event is logged only when it changes. Conflicting players lose
                // their ready bits; for example, conflicts 0b0100 and ready 0b0111 leave ready
                // 0b0011.
                if (!FoyerLobbyRules.SameCharacterAllowed(lobbyRules)) {
                    CollectLobbyCharacterMask();
                    byte nextConflicts = FoyerLobbyRules.CharacterConflictMask(lobbyMembers, lobbyCharacterMask);
                    if (nextConflicts != lobbyConflictMask) {
                        lobbyConflictMask = nextConflicts;
                        if (nextConflicts != 0) NoteLobbyEvent(MenuText("Same-character rule: P",
                            "同角色策略：P") + (FirstConflictSlot(nextConflicts) + 1) +
                            MenuText(" must change character", " 需要更换角色"));
                    }
                    // Setting lobbyBroadcastAt to 0 forces SendLobbyState later in this same tick.
                    if ((nextConflicts & lobbyReady) != 0) { lobbyReady &= (byte)~nextConflicts; lobbyRevision++; lobbyBroadcastAt = 0f; }
                } else lobbyConflictMask = 0;
                lobbyRules = 1;
                byte assemblyReady = FoyerAssemblyMask();
                // Readiness always mirrors FoyerAssemblyMask. Any difference replaces lobbyReady,
                // bumps the revision and forces a broadcast.
                if (lobbyReady != assemblyReady) { lobbyReady = assemblyReady; lobbyRevision++; lobbyBroadcastAt = 0f; }
                // A return to the lobby finishes only once every connected member is back in the
                // foyer and, on Steam, the room has been reopened to joins.
                if (lobbyReturning && (lobbyFoyerMask & observed) == observed &&
                    (!SteamHasLobby || SetSteamRoomJoinable(true, "lobby"))) {
                    lobbyReturning = false; lobbyRevision++; }
                // During stages 1 and 2, a lost ready bit, a missing foyer member, a stale binding
                // or pending exclusive work cancels the depart.
                if (lobbyStage != 0 && ((lobbyReady & observed) != observed || !LocalFoyerReady() ||
                    !LobbyAdmissionsClear() || !LobbyCharactersKnown() || (lobbyFoyerMask & observed) != observed ||
                    !LobbyBindingsValid() || !LobbyExclusiveWorkClear())) CancelLobbyStart();
                // Stage 1 either times out after 5 seconds, naming members with no ack, or moves
                // to stage 2 with a 3-second countdown once every connected member has acked.
                if (lobbyStage == 1) { if (Time.unscaledTime - lobbyPrepareAt > 5f) {
                    NoteLobbyEvent(MenuText("Prepare timed out", "准备确认超时") + LobbyMissingMembers(lobbyAcks)); CancelLobbyStart(); }
                    else if ((lobbyAcks & observed) == observed) { lobbyStage = 2; lobbyCountdownAt = Time.unscaledTime + 3f; lobbyRevision++; SendLobbyState(); } }
                // When the countdown ends, all conditions are checked again through CanCommit. On
                // success the Steam room is marked in-run, the session starts, a frozen boss-rush
                // choice triggers the elevator shortcut, and the session state is broadcast.
                if (lobbyStage == 2 && Time.unscaledTime >= lobbyCountdownAt) {
                    if (FoyerLobbyRules.CanCommit(lobbyMembers, ConnectedLobbyMembers(), lobbyReady, lobbyAcks,
                        LocalFoyerReady() && LobbyAdmissionsClear() && LobbyCharactersKnown() &&
                        LobbyBindingsValid() && LobbyExclusiveWorkClear() &&
                        (lobbyFoyerMask & lobbyMembers) == lobbyMembers &&
                        FoyerAssemblyMask() == lobbyMembers)) {
                        if (SteamHasLobby) SetSteamRoomJoinable(false, "in_run");
                        StartSession(false);
                        if (foyerRushFrozen && (foyerRushSelection.Value.IsBossRush || foyerRushSelection.Value.IsSuperBossRush))
                            foyerRushElevator.StartCoroutine(foyerRushElevator.TriggerShortcut());
                        BroadcastSessionState();
                    } else CancelLobbyStart();
                }
                if (Time.unscaledTime >= lobbyBroadcastAt) SendLobbyState();
            } else if (lobbyReadyPending && Time.unscaledTime >= lobbyRequestAt) SendLobbyReadyRequest();
            // lobbyHostLostAt set to -1 means no timer is running. It starts the first tick the
            // link is Connecting. After 30 seconds in that state the client leaves to the main
            // menu, and any other link state clears the timer.
            if (IsClient && !sessionStarted && lobbyEpoch != 0) {
                if (link == LinkState.Connecting) {
                    if (lobbyHostLostAt < 0f) lobbyHostLostAt = Time.unscaledTime;
                    else if (Time.unscaledTime - lobbyHostLostAt > 30f) { lobbyHostLostAt = -1f; linkError = MenuText("Host connection lost; leaving the room.", "房主连接中断，已离开房间。"); LeaveMultiplayerToMainMenu(); return; }
                }
                else lobbyHostLostAt = -1f;
            }
            // Clients resend their name every 2 seconds and their foyer readiness every 0.5
            // seconds, using unscaled time.
            if (IsClient && Time.unscaledTime >= lobbyNameAt) { SendOwnLobbyName(); lobbyNameAt = Time.unscaledTime + 2f; }
            if (IsClient && Time.unscaledTime >= lobbyFoyerAt) { SendOwnFoyerReady(); lobbyFoyerAt = Time.unscaledTime + 0.5f; }
            // Each eligible tick ends with the panel hidden and the input override released.
            HideFoyerLobby();
        }

        private void HideFoyerLobby()
        {
            ReleaseFoyerLobbyInput();
            if (foyerLobbyPanel != null) foyerLobbyPanel.IsVisible = false;
        }

        /// <summary>
        /// A collapsed panel releases input instead. Otherwise the selected character flag's
        /// overhead element is hidden. The flag is remembered for restoring only if that element
        /// was visible, which is read from a private field by reflection. The override is then
        /// installed on the primary player.
        /// </summary>
        private void HoldFoyerLobbyInput()
        {
            if (foyerLobbyCollapsed)
            {
                ReleaseFoyerLobbyInput();
                return;
            }
            PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (player != null && Foyer.Instance != null)
            {
                FoyerCharacterSelectFlag flag = Foyer.Instance.CurrentSelectedCharacterFlag;
                if (flag != null)
                {
                    dfControl extant = AccessTools.Field(typeof(FoyerCharacterSelectFlag), "m_extantOverheadUIElement").GetValue(flag) as dfControl;
                    if (extant != null && extant.IsVisible) foyerLobbyHiddenHint = flag;
                    flag.ToggleOverheadElementVisibility(false);
                }
            }
            // Calling this again for the same player does nothing more. If the primary player
            // changed, the override moves from the old player to the new one.
            if (player == null || foyerLobbyInputPlayer == player) return;
            if (foyerLobbyInputPlayer != null)
                foyerLobbyInputPlayer.ClearInputOverride(FoyerLobbyInput);
            player.SetInputOverride(FoyerLobbyInput);
            foyerLobbyInputPlayer = player;
        }

        /// <summary>
        /// The hidden overhead element is shown again only if its flag is still the selected one.
        /// The remembered flag is cleared in either case.
        /// </summary>
        private void ReleaseFoyerLobbyInput()
        {
            if (foyerLobbyInputPlayer != null)
                foyerLobbyInputPlayer.ClearInputOverride(FoyerLobbyInput);
            foyerLobbyInputPlayer = null;
            if (foyerLobbyHiddenHint != null && Foyer.Instance != null &&
                Foyer.Instance.CurrentSelectedCharacterFlag == foyerLobbyHiddenHint)
                foyerLobbyHiddenHint.ToggleOverheadElementVisibility(true);
            foyerLobbyHiddenHint = null;
        }

        internal void SetFoyerLobbyCollapsed(bool collapsed)
        {
            foyerLobbyCollapsed = collapsed;
        }

        internal bool FoyerLobbyInputHeld()
        {
            return foyerLobbyInputPlayer != null;
        }

        /// <summary>
        /// Destroys the panel object, the button material and every cached texture, skipping cache
        /// entries that hold null, then empties the cache.
        /// </summary>
        private void DisposeFoyerLobbyUi()
        {
            if (foyerLobbyPanel != null) UnityEngine.Object.Destroy(foyerLobbyPanel.gameObject);
            foyerLobbyPanel = null;
            if (foyerLobbyButtonMaterial != null) UnityEngine.Object.Destroy(foyerLobbyButtonMaterial);
            foyerLobbyButtonMaterial = null;
            foreach (Texture2D texture in foyerLobbyTextures.Values)
                if (texture != null) UnityEngine.Object.Destroy(texture);
            foyerLobbyTextures.Clear();
        }

        /// <summary>
        /// Runs at most once, since the flag is set before the lookup, so a failure is not retried.
        /// It collects distinct non-loopback IPv4 addresses from the host name lookup. If that
        /// throws, it falls back to the unicast addresses of network interfaces that are Up. A
        /// second failure logs only the exception type.
        /// </summary>
        private void ScanFoyerLanAddresses()
        {
            if (foyerLanScanned) return;
            foyerLanScanned = true;
            try
            {
                foreach (System.Net.IPAddress address in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !System.Net.IPAddress.IsLoopback(address) && !foyerLanAddresses.Contains(address.ToString()))
                        foyerLanAddresses.Add(address.ToString());
            }
            catch (Exception)
            {
                try
                {
                    foreach (System.Net.NetworkInformation.NetworkInterface adapter in
                        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                        if (adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                            foreach (System.Net.NetworkInformation.UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses) {
                                System.Net.IPAddress value = address.Address;
                                if (value != null && value.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                                    !System.Net.IPAddress.IsLoopback(value) && !foyerLanAddresses.Contains(value.ToString())) foyerLanAddresses.Add(value.ToString()); }
                }
                catch (Exception error) { LogBoth("Local network address enumeration failed: " + error.GetType().Name); }
            }
        }

        /// <summary>
        /// Loads a PNG embedded in the assembly under "EtgmSprites." plus "browser-sprites." or
        /// "sprites." and the name, and caches it under a prefixed key.
        /// </summary>
        private Texture2D LobbySprite(string name, bool browser)
        {
            string key = (browser ? "browser_" : "lobby_") + name;
            Texture2D cached;
            if (foyerLobbyTextures.TryGetValue(key, out cached)) return cached;
            // Null is cached before loading, so a missing or unreadable sprite is attempted once
            // and later calls return the cached null.
            foyerLobbyTextures[key] = null;
            try
            {
                string group = browser ? "browser-sprites." : "sprites.";
                using (System.IO.Stream stream = GetType().Assembly.GetManifestResourceStream("EtgmSprites." + group + name + ".png"))
                {
                    if (stream == null) return null;
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full. A short read returns null.
                    while (read < bytes.Length)
                    {
                        int step = stream.Read(bytes, read, bytes.Length - read);
                        if (step <= 0) break;
                        read += step;
                    }
                    if (read != bytes.Length) return null;
                    // LoadImage resizes this 2x2 texture to the PNG's size. Point filtering and
                    // clamping keep the pixel art sharp and stop edges bleeding.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    if (!ImageConversion.LoadImage(texture, bytes)) { UnityEngine.Object.Destroy(texture); return null; }
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    foyerLobbyTextures[key] = texture;
                    return texture;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The finalizers run even when the patched method throws, so the scope and attribution
        /// state set in the prefixes is always handed back.
        /// </summary>
        private void InstallFreezeHitHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(GameActor), "ApplyEffect"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeHitEffectPrefix"));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "HandleDamage"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeHitDamagePrefix"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DevolverScopeFinalizer"));
            harmony.Patch(AccessTools.Method(typeof(GameActorFreezeEffect), "OnEffectApplied"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeHitAppliedPostfix"));
            harmony.Patch(AccessTools.Method(typeof(GameActorFreezeEffect), "OnEffectRemoved"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeHitRemovedPrefix"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeHitRemovedFinalizer"));
            harmony.Patch(AccessTools.Method(typeof(GameActor), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeHitActorDestroyedPrefix"));
            harmony.Patch(AccessTools.Method(typeof(AIActor), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeHitActorDestroyedPrefix"));
        }

        /// <summary>
        /// Patched onto OnDestroy for both GameActor and AIActor. Owner entries for effects on the
        /// destroyed actor are gathered first and removed afterwards, because a dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        public static void FreezeHitActorDestroyedPrefix(GameActor __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.freezeHitOwners.Count == 0) return;
            List<RuntimeGameActorEffectData> orphaned = new List<RuntimeGameActorEffectData>();
            foreach (RuntimeGameActorEffectData key in plugin.freezeHitOwners.Keys)
                if (key.actor == __instance) orphaned.Add(key);
            foreach (RuntimeGameActorEffectData key in orphaned) plugin.freezeHitOwners.Remove(key);
        }

        /// <summary>
        /// Records ownership only on the host after the session starts. The slot is
        /// applyingFreezeHitSlot when set, slot 0 while a devolver scope is open, and otherwise
        /// nothing is recorded.
        /// </summary>
        public static void FreezeHitAppliedPostfix(RuntimeGameActorEffectData effectData)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || !plugin.sessionStarted) return;
            int slot = plugin.applyingFreezeHitSlot >= 0 ? plugin.applyingFreezeHitSlot :
                (plugin.devolverScope != null ? 0 : -1);
            if (slot >= 0) plugin.freezeHitOwners.Add(effectData, new FreezeHitOwner { slot = slot });
        }

        /// <summary>
        /// While OnEffectRemoved runs, the freeze's owner slot becomes the attribution slot and the
        /// previous value is kept in __state. If no owner is known, __state stays null and the
        /// finalizer leaves the slot alone.
        /// </summary>
        public static void FreezeHitRemovedPrefix(RuntimeGameActorEffectData effectData, ref object __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            FreezeHitOwner owner;
            if (plugin == null || !plugin.freezeHitOwners.TryGetValue(effectData, out owner))
                return;
            __state = plugin.applyingEffectAttributionSlot;
            plugin.applyingEffectAttributionSlot = owner.slot;
            plugin.freezeHitOwners.Remove(effectData);
        }

        public static void FreezeHitRemovedFinalizer(object __state)
        {
            if (__state != null) Instance.applyingEffectAttributionSlot = (int)__state;
        }

        /// <summary>
        /// Opens a devolver scope for this projectile unless one is already open for it. The
        /// returned scope is passed through __state to DevolverScopeFinalizer.
        /// </summary>
        public static void FreezeHitDamagePrefix(Projectile __instance, ref object __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && (plugin.devolverScope == null ||
                plugin.devolverScope.projectile != __instance))
                __state = plugin.BeginDevolverScope(__instance, false, false);
        }

        /// <summary>
        /// Returning false skips GameActor.ApplyEffect, so an effect captured into a hit is not
        /// applied locally.
        /// </summary>
        public static bool FreezeHitEffectPrefix(GameActor __instance, GameActorEffect effect, float sourcePartialAmount)
        {
            return CaptureProjectileEffect(__instance, effect, sourcePartialAmount, null);
        }

        public static void ApplyDirectGunStatus(GameActor actor, GameActorEffect effect, float partial,
            Projectile sourceProjectile, Projectile shot)
        {
            // The effect is applied directly only when CaptureProjectileEffect lets it through.
            if (CaptureProjectileEffect(actor, effect, partial, shot)) actor.ApplyEffect(effect, partial, sourceProjectile);
        }

        /// <summary>
        /// Returns true to let the effect apply normally. Returns false when the effect was
        /// recorded on the scope's hit, or was dropped. Capture happens only on a client inside a
        /// devolver scope hitting an AIActor that is tracked on the client's floor. A direct shot
        /// must also be the scope's projectile and not a beam.
        /// </summary>
        private static bool CaptureProjectileEffect(GameActor target, GameActorEffect effect, float sourcePartialAmount, Projectile directShot)
        {
            EtgMultiplayerPlugin plugin = Instance;
            GameActorFreezeEffect freeze = effect as GameActorFreezeEffect;
            GameActorHealthEffect health = effect as GameActorHealthEffect;
            // The exact type is compared, so subclasses of the health effect other than fire are
            // not treated as fixed.
            bool fixedHealthEffect = health != null && (health.GetType() == typeof(GameActorHealthEffect) || health.GetType() == typeof(GameActorFireEffect));
            AIActor enemy = target as AIActor;
            if (plugin == null || !plugin.IsClient || plugin.devolverScope == null || enemy == null) return true;
            if (directShot != null && (plugin.devolverScope.beam ||
                plugin.devolverScope.projectile != directShot)) return true;
            if (freeze == null && !fixedHealthEffect && directShot == null) return true;
            int networkId;
            EnemyState state;
            if (!plugin.TryFindEnemy(enemy.healthHaver, out networkId, out state) || state.floor != plugin.myFloor) return true;
            FreezeEffectSource source;
            if (directShot != null) { if (!TryDescribeDirectGunStatus(directShot, effect, out source)) return true; }
            else if (!(freeze != null ? TryDescribeFreezeEffect(freeze, out source) : TryDescribeHealthEffect(health, out source))) {
                plugin.LogBoth("Status hit source unresolved: " + effect.effectIdentifier);
                return false;
            }
            DevolverHit hit = null;
            // The newest hit already queued for this enemy is reused. Otherwise a zero-damage hit
            // is queued, and if the queue did not grow the effect is dropped.
            for (int i = plugin.devolverScope.hits.Count - 1; i >= 0; i--) if (plugin.devolverScope.hits[i].id == networkId) { hit = plugin.devolverScope.hits[i]; break; }
            if (hit == null) { int before = plugin.devolverScope.hits.Count; plugin.QueueEnemyHit(networkId, state, 0f, Vector2.zero, CoreDamageTypes.None, DamageCategory.Normal, false, null, false, 40); if (plugin.devolverScope.hits.Count == before) return false; hit = plugin.devolverScope.hits[before]; }
            // The first time effects are added, an existing target list is converted into kind-0
            // actions carrying those ids, so both are sent in one effect list.
            if (hit.effects == null) { hit.effects = new List<FreezeHitAction>(); if (hit.targets != null) { foreach (Guid targetId in hit.targets) hit.effects.Add(new FreezeHitAction { target = targetId }); hit.targets = null; } }
            // Kind codes: 9 is a direct shot, 1 a freeze and 2 a beam freeze. Health is 4, fire 5,
            // and a beam adds 2 to either, giving 6 and 7.
            byte kind = directShot != null ? (byte)9 : freeze != null ?
                (plugin.devolverScope.beam ? (byte)2 : (byte)1) :
                (byte)((health is GameActorFireEffect ? 5 : 4) + (plugin.devolverScope.beam ? 2 : 0));
            hit.effects.Add(new FreezeHitAction { kind = kind, source = source,
                amount = freeze != null ? freeze.FreezeAmount : 0f, partial = sourcePartialAmount });
            return false;
        }

        /// <summary>
        /// Copies the hit's 32-byte header and appends one 20-byte record per action, so 3 actions
        /// make 92 bytes. Byte 6 keeps its low two bits and takes hitKind in the upper six.
        /// </summary>
        private static byte[] BuildFreezeHitPacket(DevolverHit hit, byte hitKind = 44)
        {
            byte[] packet = new byte[32 + hit.effects.Count * 20];
            Array.Copy(hit.packet, packet, 32);
            packet[6] = (byte)((packet[6] & 0x03) | hitKind);
            for (int i = 0; i < hit.effects.Count; i++) {
                FreezeHitAction action = hit.effects[i]; int o = 32 + i * 20; packet[o] = action.kind;
                // Kinds 0 and 8 carry a Guid in bytes 4–19. Kind 3 carries stun flags in byte 1
                // and a duration at byte 8. The rest carry the pickup id, source bytes 3–7, the
                // amount at 8 and the partial at 12.
                if (action.kind == 0 || action.kind == 8) {
                    Array.Copy(action.target.ToByteArray(), 0, packet, o + 4, 16);
                } else if (action.kind == 3) {
                    packet[o + 1] = action.stunFlags; ProjectileWire.WriteSingle(packet, o + 8, action.stunDuration);
                } else {
                    // Without a pickup map the id is -1, which the ushort cast writes as 65535.
                    int pickupId = Instance.pickupWireMap != null ? Instance.pickupWireMap.ToWirePickupId(action.source.pickup, false) : -1; ProjectileWire.WriteUInt16(packet, o + 1, (ushort)pickupId);
                    packet[o + 3] = action.source.kind; packet[o + 4] = action.source.projectileKind;
                    packet[o + 5] = action.source.module; packet[o + 6] = action.source.variant; packet[o + 7] = action.source.component;
                    ProjectileWire.WriteSingle(packet, o + 8, action.amount); ProjectileWire.WriteSingle(packet, o + 12, action.partial);
                }
            }
            return packet;
        }

        /// <summary>
        /// The start offset lets a record be checked inside a larger buffer. The length must be 32
        /// plus a multiple of 20, between 52 and 1164, which allows 1 to 56 actions (52 to 1152
        /// bytes).
        /// </summary>
        private static bool FreezeHitPacketValid(byte[] packet, int start = 0,
            int packetLength = -1)
        {
            if (packetLength < 0) packetLength = packet == null ? 0 : packet.Length;
            if (packetLength < 52 || packetLength > 1164 || (packetLength - 32) % 20 != 0) return false;
            for (int o = 32; o < packetLength; o += 20) {
                // Only kinds 0–7 and 9 are accepted. Kind 0 needs bytes 1–3 to be zero. Kind 3
                // allows only the two low flag bits and a finite duration, with every other byte
                // zero.
                if (packet[start + o] > 7 && packet[start + o] != 9) return false;
                if (packet[start + o] == 0) {
                    if (packet[start + o + 1] != 0 || packet[start + o + 2] != 0 || packet[start + o + 3] != 0) return false;
                } else if (packet[start + o] == 3) {
                    if ((packet[start + o + 1] & ~3) != 0 ||
                        BitConverter.ToUInt16(packet, start + o + 2) != 0 ||
                        BitConverter.ToUInt32(packet, start + o + 4) != 0 ||
                        !IsFinite(BitConverter.ToSingle(packet, start + o + 8)) ||
                        BitConverter.ToUInt32(packet, start + o + 12) != 0 ||
                        BitConverter.ToUInt32(packet, start + o + 16) != 0) return false;
                } else if (packet[start + o + 3] > 6 || !IsFinite(BitConverter.ToSingle(packet, start + o + 8)) || !IsFinite(BitConverter.ToSingle(packet, start + o + 12)) ||
                    (packet[start + o] >= 4 && BitConverter.ToSingle(packet, start + o + 8) != 0f) || BitConverter.ToUInt32(packet, start + o + 16) != 0) return false;
            }
            return true;
        }

        private static FreezeHitAction[] ReadFreezeHitActions(byte[] packet)
        {
            // The variant is the upper six bits of byte 6. 44 and 48 are accepted, and 4 only as a
            // single-action 52-byte packet; anything else returns null.
            int variant = packet[6] & 252;
            if (variant != 44 && variant != 48 &&
                (variant != 4 || packet.Length != 52)) return null;
            // The action count is (length − 32) / 20, matching the layout FreezeHitPacketValid
            // checks.
            FreezeHitAction[] actions = new FreezeHitAction[(packet.Length - 32) / 20];
            for (int i = 0; i < actions.Length; i++)
            {
                int o = 32 + i * 20; FreezeHitAction action = new FreezeHitAction { kind = packet[o] };
                if (action.kind == 0 || action.kind == 8) {
                    byte[] bytes = new byte[16]; Array.Copy(packet, o + 4, bytes, 0, 16);
                    action.target = new Guid(bytes);
                } else if (action.kind == 3) {
                    action.stunFlags = packet[o + 1];
                    action.stunDuration = BitConverter.ToSingle(packet, o + 8);
                } else {
                    int unsafePickupId = BitConverter.ToUInt16(packet, o + 1);
                    // The wire pickup id is mapped back through the pickup map. Without a map it
                    // becomes -1.
                    int pickupId = Instance.pickupWireMap != null ? Instance.pickupWireMap.FromWirePickupId(unsafePickupId, false) : -1;
                    action.source = new FreezeEffectSource { pickup = pickupId,
                        kind = packet[o + 3], projectileKind = packet[o + 4], module = packet[o + 5],
                        variant = packet[o + 6], component = packet[o + 7] };
                    action.amount = BitConverter.ToSingle(packet, o + 8);
                    action.partial = BitConverter.ToSingle(packet, o + 12);
                }
                actions[i] = action;
            }
            return actions;
        }
    }
}
