/*
 * Runs the native network menu: each tick it closes the menu outside the main menu, lays out its
 * Steam and address pages, and then picks either a status message or the moment to enter the
 * foyer. That choice depends on link, slot, team-entry and recovery state. It also reads the local
 * player's status meters into one bit byte, keeps peers' bytes in meterTable, and turns set fire
 * and rage bits into spark bursts at each remote ghost's hitbox, with counters that feed a
 * diagnostic string. A profiling section patches Update and LateUpdate methods with Harmony
 * prefix/postfix timers and records per-camera cull and render timestamps.
 * InstallAllocMethodTimers must run before AllocManagedMs and AllocTopMethods see any data,
 * because it builds the tick, call and name tables they read.
 */
using BepInEx;
using UnityEngine;
using HarmonyLib;
using System;
using System.Text;
using System.Reflection;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Called once per menu tick. The order matters: the menu is closed first if the main menu
        /// is gone, then layout and page refreshes run, then Steam entry and back input are
        /// handled, and only the Connecting view goes on to choose a status line or enter the
        /// foyer.
        /// </summary>
        void TickNativeNetworkMenu()
        {
            SyncUiLanguageState();
            // While a level loads or the main menu is not active, the menu is closed and nothing
            // below runs, so no page is laid out against a missing or changing scene.
            if (!Foyer.DoMainMenu || GameManager.Instance.IsLoadingLevel)
            {
                CloseNativeNetworkMenu(false);
                return;
            }

            // The GUI scale follows the pixelator's tile scale divided by 3; for example, a tile
            // scale of 6 gives a UI scale of 2.
            networkMainMenu.NewGameButton.GUIManager.UIScale = Pixelator.Instance.ScaleTileScale / 3f;
            LayoutNativeNetworkMenu();
            RefreshSteamRoomPage();
            TickSteamBoardPage();
            TickSteamBrowserPage();
            TickSteamCreatePage();
            LayoutSteamBoard();
            LayoutBrowser();
            networkLobbyNavigation.Refresh(networkMenu);
            TickAddressClipboardShortcuts();

            // A client that joined a Steam room waits in it until the host
            // grants team entry, then enters the foyer at once; the other
            // views use the short delay further below.
            if (networkMenuView == NetworkMenuView.Steam && IsClient && clientTeamEntryGranted
                && mySlot > 0 && link == LinkState.Connected)
            {
                foyerLobbyCollapsed = true;
                EnterFoyerFromNetworkMenu();
                return;
            }

            // Either the keyboard key cast from code 27 or the playerless cancel action leaves the
            // menu. The null checks let this run before any input instance or action set exists.
            if (Input.GetKeyDown((KeyCode)27) ||
                (BraveInput.PlayerlessInstance != null && BraveInput.PlayerlessInstance.ActiveActions != null &&
                 BraveInput.PlayerlessInstance.ActiveActions.CancelAction.WasPressed))
            {
                BackFromNetworkMenu();
                return;
            }

            // Everything below only shapes the Connecting view; the other views have already been
            // laid out and refreshed above.
            if (networkMenuView != NetworkMenuView.Connecting) return;

            if (steamJoining)
            {
                // While a Steam join has neither a slot nor a live link, the connect delay is
                // reset. Status then prefers the Steam error text, then a retry note while the
                // lobby is suspended or reconnecting, then a timeout after 20 seconds from
                // networkConnectStarted, and otherwise the general Steam status.
                if (mySlot <= 0 || link != LinkState.Connected)
                {
                    networkConnectedAt = -1f;
                    networkMenuStatus.Text = !string.IsNullOrEmpty(steamError) ? steamError :
                        ((steamLobby != null && (steamLobby.Phase == SteamLobbyPhase.Suspended || steamLobby.Phase == SteamLobbyPhase.Reconnecting))
                            ? MenuText("STEAM P2P CONNECTION FAILED - RETRYING (BACK TO CANCEL)", "Steam P2P 连接失败，正在重试（返回取消）")
                            : Time.unscaledTime - networkConnectStarted > 20f
                                ? MenuText("STEAM P2P CONNECTION TIMED OUT - GO BACK AND RETRY", "Steam P2P 连接超时，请返回重试")
                                : SteamStatusText());
                    return;
                }
            }
            if (mySlot > 0 && link == LinkState.Connected)
            {
                // Team/session state is authoritative from the host. Until
                // it grants entry, keep the client in this pre-game room.
                if (!clientTeamEntryGranted && !clientRecoveryRequired && !clientHostResumeRequired && !sessionStarted)
                {
                    ShowTeamRoom();
                    return;
                }
                // Host-resume needs the host's checkpoint before entering, so status holds until
                // clientHostCheckpoint arrives.
                if (clientHostResumeRequired && clientHostCheckpoint == null)
                {
                    networkConnectedAt = -1f;
                    networkMenuStatus.Text = MenuText("RECEIVING HOST CHECKPOINT", "正在接收主机检查点");
                    return;
                }
                // The recovery checks run in a fixed order and stop at the first match, so an
                // identity or slot mismatch is reported even while the session details are still
                // arriving.
                if (clientRecoveryRequired && !clientHostResumeRequired)
                {
                    // A Steam retry may open a new transport; try to match the
                    // saved client journal across it before checking it.
                    TryMatchCrossTransportClientJournal();
                    string recoveryStatus = null;
                    Guid expectedHost = ParticipantForSlot(0);
                    // With no pending journal, the status shows "verifying" only when an unended
                    // journal exists and the session, floor or host is not yet known; otherwise it
                    // demands a matching recovery file.
                    if (pendingClientJournal == null)
                    {
                        recoveryStatus = availableClientJournal != null && !availableClientJournal.ended &&
                            (!sessionStarted || currentFloorDescriptor == null || expectedHost == Guid.Empty)
                            ? MenuText("VERIFYING PREVIOUS RUN", "正在核对上一局")
                            : MenuText("MATCHING RECOVERY FILE REQUIRED", "缺少本局对应的恢复存档");
                    }
                    else if (pendingClientJournal.identity != participantId ||
                        pendingClientJournal.slot != mySlot)
                    {
                        recoveryStatus = MenuText("MATCHING RECOVERY FILE REQUIRED", "缺少本局对应的恢复存档");
                    }
                    else if (!sessionStarted || currentFloorDescriptor == null || expectedHost == Guid.Empty)
                    {
                        recoveryStatus = MenuText("VERIFYING PREVIOUS RUN", "正在核对上一局");
                    }
                    else if (pendingClientJournal.host != expectedHost)
                    {
                        recoveryStatus = MenuText("RECOVERY FILE BELONGS TO ANOTHER HOST", "恢复存档与当前主机不匹配");
                    }
                    else if (pendingClientJournal.epoch != sessionEpoch ||
                        pendingClientJournal.floor > myFloor)
                    {
                        recoveryStatus = MenuText("HOST RUN DOES NOT MATCH RECOVERY FILE", "主机对局与恢复存档不匹配");
                    }
                    // Any non-null status blocks entry and resets the connect delay, so the delay
                    // restarts once recovery is satisfied.
                    if (recoveryStatus != null)
                    {
                        networkConnectedAt = -1f;
                        networkMenuStatus.Text = recoveryStatus;
                        return;
                    }
                }
                networkMenuStatus.Text = MenuText("CONNECTED", "已连接");
                // The first CONNECTED tick stamps the time; entry waits until more than 0.35 s
                // have passed. Stamped at 10.00, it fires on the first tick after 10.35. Any
                // earlier block resets the stamp to -1.
                if (networkConnectedAt < 0f) networkConnectedAt = Time.unscaledTime;
                if (Time.unscaledTime - networkConnectedAt > 0.35f)
                {
                    foyerLobbyCollapsed = true;
                    EnterFoyerFromNetworkMenu();
                }
                return;
            }
            // Not connected yet, so any connect delay started earlier restarts.
            networkConnectedAt = -1f;
            // A non-empty Steam lobby id means the client is already in a room; LobbyReady means
            // it is waiting on the host, and any other phase means P2P is still connecting.
            if (activeTransportKind == TransportKind.Steam && steamLobby != null && steamLobby.CurrentLobbyId.Length > 0)
            {
                networkMenuStatus.Text = steamLobby.Phase == SteamLobbyPhase.LobbyReady
                    ? MenuText("IN THE ROOM - WAITING FOR THE HOST TO START", "已进入房间，等待主机开始游戏")
                    : MenuText("CONNECTING OVER STEAM P2P", "正在通过 Steam P2P 连接");
                return;
            }
            // For address joins, a link error is shown as-is except the exact full-session text,
            // which maps to a localized room-full line. With no error, "no response" appears after
            // 8 seconds, and before that the peer being dialed is named.
            networkMenuStatus.Text =
                !string.IsNullOrEmpty(linkError) ? (linkError == "Session full (4/4)." ? MenuText("ROOM FULL (4/4)", "房间已满 (4/4)") : linkError) :
                (Time.unscaledTime - networkConnectStarted > 8f ? MenuText("NO RESPONSE FROM HOST", "主机暂无响应") : MenuText("CONNECTING TO ", "正在连接 ") + manualPeer);
        }

        /// <summary>
        /// Tears the menu down so the next open rebuilds it from scratch. The menu is closed before
        /// its root object and input material are destroyed.
        /// </summary>
        void ClearNativeNetworkMenu()
        {
            CloseNativeNetworkMenu(false);
            if (networkMenu != null) Destroy(networkMenu.gameObject);
            if (networkInputMaterial != null) Destroy(networkInputMaterial);
            // Every cached control reference is dropped and steamBoardControlsBuilt is cleared, so
            // the Steam board controls are built again instead of touching destroyed objects.
            networkMenu = null; networkInputMaterial = null; networkMainMenu = null; steamBoardControlsBuilt = false; steamBoardSlotBg = null; steamBoardSlotIcon = null; steamBoardSlotName = null; steamBoardSlotRole = null; teamRoomNotice = null; networkSteamCopyButton = null; networkSteamRoomNameInput = null; networkSteamRoomRows = null; browserSearch = null; browserIcons = null; browserSearchIcon = browserStateIcon = null; browserJoin = browserPrevious = browserNext = browserJoinable = browserCompatible = null; browserDistance = null; browserDetails = null; menuBackdrop = menuTopBand = menuBottomBand = menuDivider = null; menuGate = null; menuSubtitle = menuFieldTitle = menuVisibilityTitle = menuFacts = null; menuGateCaption = null; menuIpTab = menuRoomIdButton = null;
            ClearBrowserPresentation();
        }


        /// <summary>
        /// Packs the local player's meters into one byte: 1 fire, 2 poison, 4 curse, 8 stone-gun
        /// timer and 16 rage, then applies MeterWire.Mask. For example, burning and cursed gives
        /// 1|4 = 5 before masking.
        /// </summary>
        byte CollectLocalMeterBits()
        {
            try
            {
                GameManager manager = GameManager.Instance;
                PlayerController player = manager == null ? null : manager.PrimaryPlayer;
                // With no primary player, or on any exception, the last good byte is returned and
                // the failure is counted, so peers keep seeing the previous state instead of a
                // cleared one.
                if (player == null) { meterCollectFailed++; return meterLastBits; }
                byte bits = 0;
                // Fire counts for the whole burn, not only while the fire
                // meter is above zero.
                if (player.IsOnFire || player.CurrentFireMeterValue > 0f) bits |= 1;
                if (player.CurrentPoisonMeterValue > 0f) bits |= 2;
                if (player.CurrentCurseMeterValue > 0f) bits |= 4;
                if (player.CurrentStoneGunTimer > 0f) bits |= 8;
                if (LocalRageActive(player)) bits |= 16;
                bits = MeterWire.Mask(bits);
                meterLastBits = bits;
                meterReads++;
                return bits;
            }
            catch (Exception) { meterCollectFailed++; return meterLastBits; }
        }

        // Read-only Rage passive state; never writes it.
        static bool LocalRageActive(PlayerController player)
        {
            try
            {
                if (player.passiveItems == null) return false;
                if (rageFlagField == null)
                    rageFlagField = typeof(RagePassiveItem).GetField("m_isRaged", BindingFlags.NonPublic | BindingFlags.Instance);
                // If the field cannot be found, rage reads as inactive instead of throwing on
                // every call.
                if (rageFlagField == null) return false;
                for (int i = 0; i < player.passiveItems.Count; i++)
                {
                    RagePassiveItem rage = player.passiveItems[i] as RagePassiveItem;
                    if (rage == null) continue;
                    object value = rageFlagField.GetValue(rage);
                    if (value is bool && (bool)value) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Stores a peer's meter byte for a slot; meterUpdates counts only the calls where
        /// meterTable.Set returns true.
        /// </summary>
        void NotePlayerMeters(int slot, byte bits)
        {
            if (meterTable.Set(slot, bits)) meterUpdates++;
        }


        /// <summary>
        /// Renders spark effects for every slot in meterTable. Each slot keeps a MeterSparkState
        /// whose fractional accumulators carry across frames, so low per-frame rates still produce
        /// whole particles over time.
        /// </summary>
        void TickMeterPresentation(float dt)
        {
            // A zero or negative dt would add nothing to the accumulators, and no meters are shown
            // before the session starts.
            if (dt <= 0f || !sessionStarted) return;
            meterPresentFrames++;
            // The reused scratch list takes a copy of the slots, so the loop does not walk the
            // table's own collection.
            meterSlotsScratch.Clear();
            meterTable.CopySlots(meterSlotsScratch);
            int qualityValue = ShaderQualityValue();
            // qualityOne is true only for quality value 2 and gates embers; qualityAboveZero is
            // true for every value except 0 and 3 and gates rage sparks.
            bool qualityOne = qualityValue == 2;
            bool qualityAboveZero = qualityValue != 0 && qualityValue != 3;
            for (int i = 0; i < meterSlotsScratch.Count; i++)
            {
                int slot = meterSlotsScratch[i];
                byte bits = meterTable.BitsFor(slot);
                // A slot with no bits drops its spark state, so its accumulators start again from
                // zero the next time a meter turns on.
                if (bits == 0) { meterSparks.Remove(slot); continue; }
                GameObject ghost; PlayerVitals vitals;
                if (!ghosts.TryGetValue(slot, out ghost) || ghost == null || !playerVitals.TryGetValue(slot, out vitals) || vitals == null)
                {
                    // The ghost/agent may not exist yet (spawn race): nothing
                    // is consumed, the next live frame renders normally.
                    meterSparks.Remove(slot); continue;
                }
                MeterSparkState state;
                // Spark state is created lazily the first time a slot with a ghost and vitals has
                // any bit set.
                if (!meterSparks.TryGetValue(slot, out state)) { state = new MeterSparkState(); meterSparks[slot] = state; }
                meterPresentSlots++;
                if ((bits & 1) != 0)
                    EmitBurningSparks(state, ghost.transform.position, vitals, dt, qualityOne);
                // Rage sparks only show while the slot is presented visible.
                if ((bits & 16) != 0 && PresentationFor(slot).visible)
                    EmitRageSparks(state, ghost.transform.position, vitals, dt, qualityAboveZero);
            }
        }

        /// <summary>
        /// Reads the shader-quality option as an int, giving 0 when options are missing or reading
        /// throws.
        /// </summary>
        static int ShaderQualityValue()
        {
            try { return GameManager.Options == null ? 0 : (int)GameManager.Options.ShaderQuality; }
            catch (Exception) { return 0; }
        }

        // Embers at 30 per second on high shader quality, plus flames from
        // the fire effect's density over the hitbox area at any quality.
        void EmitBurningSparks(MeterSparkState state, Vector3 position, PlayerVitals vitals, float dt, bool shaderHigh)
        {
            Vector2 center = (Vector2)position + vitals.hitboxOffset;
            Vector2 half = vitals.hitboxSize * 0.5f;
            Vector2 low = center - half, high = center + half;
            int count;
            if (shaderHigh)
            {
                state.embers += 30f * dt;
                if (state.embers > 1f)
                {
                    count = Mathf.FloorToInt(state.embers); state.embers -= count;
                    try
                    {
                        GlobalSparksDoer.DoRandomParticleBurst(count, low, high, new Vector3(1f, 1f, 0f), 120f, 0.75f, null, null, null, GlobalSparksDoer.SparksType.EMBERS_SWIRLING);
                        meterBursts++;
                    }
                    catch (Exception) { meterVfxMissing++; }
                }
            }
            GameActorFireEffect flame = null;
            // The fire status effect supplies flame density and the green-fire choice. Without it,
            // no flames are drawn and the miss is counted.
            try { flame = StatusEffectFor("fire") as GameActorFireEffect; }
            catch (Exception) { flame = null; }
            if (flame == null) { meterVfxMissing++; return; }
            // Flames per second are flameNumPerSquareUnit × 0.5 × the hitbox area capped at 30,
            // rounded. A density of 10 over a 1×2 hitbox gives 10 per second; a zero-area hitbox
            // gives 0 and never emits.
            int rate = Mathf.RoundToInt(flame.flameNumPerSquareUnit * 0.5f * Mathf.Min(30f, Mathf.Min(new float[] { vitals.hitboxSize.x * vitals.hitboxSize.y })));
            state.flames += dt * rate;
            if (state.flames <= 1f) return;
            count = Mathf.FloorToInt(state.flames); state.flames -= count;
            // Flames are inset from the hitbox edges and kept off the top.
            Vector2 material = low + Vector2.Min(half * 0.15f, new Vector2(0.25f, 0.25f));
            Vector2 materialHigh = high - Vector2.Min(half * 0.15f, new Vector2(0.25f, 0.25f));
            materialHigh.y -= Mathf.Min(half.y * 0.1f, 0.1f);
            try
            {
                GlobalSparksDoer.DoRandomParticleBurst(count, material, materialHigh, Vector3.zero, 0f, 0f, null, null, null, flame.IsGreenFire ? GlobalSparksDoer.SparksType.STRAIGHT_UP_GREEN_FIRE : GlobalSparksDoer.SparksType.STRAIGHT_UP_FIRE);
                meterBursts++;
            }
            catch (Exception) { meterVfxMissing++; }
        }

        // 40 sparks per second rising within the hitbox, skipped at the
        // lowest shader qualities.
        void EmitRageSparks(MeterSparkState state, Vector3 position, PlayerVitals vitals, float dt, bool shaderAboveVeryLow)
        {
            // At the low shader qualities the rage accumulator is not advanced at all, so no
            // backlog builds up to burst later.
            if (!shaderAboveVeryLow) return;
            // At 60 frames per second this adds about 0.667 per frame; the second frame reaches
            // 1.333, emits 1 and keeps 0.333.
            state.rage += dt * 40f;
            if (state.rage <= 1f) return;
            int count = Mathf.FloorToInt(state.rage); state.rage -= count;
            Vector2 center = (Vector2)position + vitals.hitboxOffset, half = vitals.hitboxSize * 0.5f;
            try
            {
                GlobalSparksDoer.DoRandomParticleBurst(count, center - half, center + half, Vector3.up, GenAuthorityWaitSeconds, 0.5f, null, null, null, GlobalSparksDoer.SparksType.BLACK_PHANTOM_SMOKE);
                meterBursts++;
            }
            catch (Exception) { meterVfxMissing++; }
        }

        /// <summary>
        /// Clears peer meter bytes, spark accumulators and the per-session counters;
        /// meterCollectFailed is not cleared here, so its readFail figure spans sessions.
        /// </summary>
        void ResetMeterSession()
        {
            meterTable.Clear();
            meterSparks.Clear();
            meterLastBits = 0;
            meterReads = meterUpdates = meterBursts = meterVfxMissing = 0;
            meterPresentFrames = meterPresentSlots = 0;
        }


        // Bench diagnostics.
        string DescribeMeterAuthority()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(meterTable.Describe());
            sb.Append(":upd").Append(meterUpdates)
              .Append(":read").Append(meterReads)
              .Append(":readFail").Append(meterCollectFailed)
              .Append(":burst").Append(meterBursts)
              .Append(":vfxMissing").Append(meterVfxMissing)
              .Append(":slots").Append(meterPresentSlots)
              .Append(":frames").Append(meterPresentFrames);
            sb.Append(":stealthSlots").Append(CountStealthedMeterPeers());
            return sb.ToString();
        }

        /// <summary>
        /// Counts remote peers flagged remoteStealthed, skipping null entries.
        /// </summary>
        int CountStealthedMeterPeers()
        {
            int n = 0;
            foreach (KeyValuePair<int, Peer> kv in remotePlayers)
                if (kv.Value != null && kv.Value.remoteStealthed) n++;
            return n;
        }

        /// <summary>
        /// Returns the table revision and reports faults as the sum of table rejections, failed
        /// local reads and missing VFX.
        /// </summary>
        int MeterDiagnosticState(out long faults, out int stealthSlots)
        {
            faults = meterTable.Rejections + meterCollectFailed + meterVfxMissing;
            stealthSlots = CountStealthedMeterPeers();
            return meterTable.Revision;
        }


        /// <summary>
        /// Feeds a raw report packet through the normal peer path. The meter byte is at index 11,
        /// so packets shorter than 12 bytes return an empty string and change nothing.
        /// </summary>
        public string MeterAuthorityForTest(int slot, byte[] reportPacket)
        {
            if (reportPacket == null || reportPacket.Length < 12) return "";
            byte bits = reportPacket[11];
            NotePlayerMeters(slot, bits);
            return DescribeMeterAuthority();
        }


        public string MeterAuthorityForTest()
        {
            return DescribeMeterAuthority();
        }


        /// <summary>
        /// True when MeterWire.BitAt gives a non-zero value for the given position.
        /// </summary>
        public bool MeterBitForTest(int position)
        {
            return MeterWire.BitAt(position) != 0;
        }

        // Patch every declared `void Update()` / `void LateUpdate()` on
        // MonoBehaviour subclasses found across the loaded assemblies,
        // skipping types that still contain open generic parameters.
        internal void InstallAllocMethodTimers()
        {
            if (allocMethodTimersInstalled) return;
            allocMethodTimersInstalled = true;
            HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("etgm.method.timers");
            // The tk2d sprite build/update paths are patched by name first.
            TryPatchNamed(harmony, typeof(tk2dSprite), "Build", "tk2dSprite.Build");
            TryPatchNamed(harmony, typeof(tk2dSprite), "Update", "tk2dSprite.Update");
            TryPatchNamed(harmony, typeof(tk2dBaseSprite), "Build", "tk2dBaseSprite.Build");
            TryPatchNamed(harmony, typeof(tk2dBaseSprite), "Update", "tk2dBaseSprite.Update");
            // Types are gathered from every assembly first and patched afterwards. Assemblies that
            // partly fail to load still give the types that did load, and at most three load
            // problems are kept.
            List<Type> types = new List<Type>();
            List<string> problems = new List<string>();
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = null;
                try { name = asm.GetName() == null ? null : asm.GetName().Name; } catch (Exception) { name = null; }
                if (string.IsNullOrEmpty(name)) { allocMethodSkipped++; continue; }
                // Skip runtime, engine, patching and loader assemblies.
                if (name.StartsWith("UnityEngine")
                    || name.StartsWith("System")
                    || name.StartsWith("mscorlib")
                    || name.StartsWith("Mono")
                    || name.StartsWith("Harmony")
                    || name.StartsWith("BepInEx")
                    || name.StartsWith("0Harmony")
                    || name.StartsWith("UniTask")
                    || name.StartsWith("netstandard")) { allocMethodSkipped++; continue; }
                LogBoth("PATCH-STAGE stage=asm-begin name=" + name);
                try { types.AddRange(asm.GetTypes()); }
                catch (System.Reflection.ReflectionTypeLoadException rtle)
                {
                    allocMethodSkipped++;
                    if (problems.Count < 3) problems.Add(name + ":" + rtle.GetType().Name + ":" + rtle.Message);
                    if (rtle.Types != null)
                        foreach (Type t in rtle.Types) if (t != null) types.Add(t);
                }
                catch (Exception e)
                {
                    allocMethodSkipped++;
                    if (problems.Count < 3) problems.Add(name + ":" + e.GetType().Name + ":" + e.Message);
                }
            }
            // Null and open generic types count as patch failures; types that are not
            // MonoBehaviour are passed over without counting.
            foreach (Type t in types)
            {
                if (t == null) { allocMethodPatchFailed++; continue; }
                if (t.ContainsGenericParameters) { allocMethodPatchFailed++; continue; }
                if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                // Only methods declared on the type itself are found, so each MonoBehaviour
                // without its own Update or LateUpdate adds to the failed count.
                TryPatchTimer(harmony, t, "Update");
                TryPatchTimer(harmony, t, "LateUpdate");
            }
            // Index 0 is reserved as an empty entry, so real methods start at 1 and the postfix
            // can treat 0 as "no method". The arrays get 8 spare entries beyond the list count.
            allocTimedMethods.Insert(0, null);
            allocMethodTicks = new long[allocTimedMethods.Count + 8];
            allocMethodCalls = new long[allocTimedMethods.Count + 8];
            allocMethodNames = new string[allocTimedMethods.Count + 8];
            allocTimedIndex = new Dictionary<System.Reflection.MethodBase, int>(allocTimedMethods.Count + 8);
            // Until this index is filled, the prefix finds no entry for a method and records
            // nothing.
            for (int i = 1; i < allocTimedMethods.Count; i++)
            {
                allocTimedIndex[allocTimedMethods[i]] = i;
                allocMethodNames[i] = allocTimedMethods[i].DeclaringType.Name + "." + allocTimedMethods[i].Name;
            }
            LogBoth("METHOD-PATCHES update=" + allocMethodsUpdate + " late=" + allocMethodsLate
                + " failed=" + allocMethodPatchFailed);
        }

        /// <summary>
        /// Patches one parameterless, non-generic, void method declared directly on the type with
        /// the timing pair, and counts it as an Update or LateUpdate patch. Every rejection counts
        /// as a failure.
        /// </summary>
        void TryPatchTimer(HarmonyLib.Harmony harmony, Type type, string name)
        {
            System.Reflection.MethodInfo mi;
            try { mi = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes); }
            catch (Exception) { allocMethodPatchFailed++; return; }
            if (mi == null) { allocMethodPatchFailed++; return; }
            if (mi.ReturnType != typeof(void)) { allocMethodPatchFailed++; return; }
            if (mi.ContainsGenericParameters) { allocMethodPatchFailed++; return; }
            try
            {
                // Timing lives in a prefix/postfix pair.
                harmony.Patch(mi,
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("AllocMethodPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("AllocMethodPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                allocTimedMethods.Add(mi);
                if (name == "Update") allocMethodsUpdate++; else allocMethodsLate++;
            }
            catch (Exception) { allocMethodPatchFailed++; }
        }

        /// <summary>
        /// Same timing patch as TryPatchTimer, but for one named method, logged under the given
        /// label. A method that is not found is logged as skipped and not counted as a failure.
        /// </summary>
        void TryPatchNamed(HarmonyLib.Harmony harmony, Type type, string name, string label)
        {
            System.Reflection.MethodInfo mi = null;
            try { mi = AccessTools.DeclaredMethod(type, name, Type.EmptyTypes); } catch (Exception) { }
            if (mi == null) { LogBoth("ALLOC-STOPWATCH " + label + "=skipped"); return; }
            try
            {
                harmony.Patch(mi,
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("AllocMethodPrefix", BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("AllocMethodPostfix", BindingFlags.Static | BindingFlags.NonPublic)));
                allocTimedMethods.Add(mi);
                LogBoth("ALLOC-STOPWATCH " + label + "=ok");
            }
            catch (Exception) { allocMethodPatchFailed++; LogBoth("ALLOC-STOPWATCH " + label + "=failed"); }
        }

        /// <summary>
        /// Harmony passes in the patched original method, which is mapped to its index. The index
        /// and a Stopwatch timestamp are pushed onto a fixed-depth stack, so nested timed calls
        /// each keep their own start time.
        /// </summary>
        static void AllocMethodPrefix(System.Reflection.MethodBase __originalMethod)
        {
            Dictionary<System.Reflection.MethodBase, int> idx = allocTimedIndex;
            if (idx == null) return;
            int v;
            if (!idx.TryGetValue(__originalMethod, out v)) return;
            int d = allocMethodDepth;
            // When the stack is full, the call is counted as an overflow and not timed.
            if (d >= allocMethodStackIdx.Length) { Instance.allocMethodOverflow++; return; }
            allocMethodStackIdx[d] = v;
            allocMethodStackTick[d] = System.Diagnostics.Stopwatch.GetTimestamp();
            allocMethodDepth = d + 1;
        }

        /// <summary>
        /// Pops the top stack entry and adds the elapsed Stopwatch ticks and one call to that
        /// index. Entries at 0 or outside the tick array are popped but not recorded.
        /// </summary>
        static void AllocMethodPostfix()
        {
            int d = allocMethodDepth;
            if (d <= 0) return;
            d--;
            allocMethodDepth = d;
            int v = allocMethodStackIdx[d];
            if (v <= 0 || v >= allocMethodTicks.Length) return;
            allocMethodTicks[v] += System.Diagnostics.Stopwatch.GetTimestamp() - allocMethodStackTick[d];
            allocMethodCalls[v]++;
        }

        // Camera pre-cull / pre-render / post-render are recorded onto one
        // timeline per camera.
        internal void AllocCameraTripleHook()
        {
            UnityEngine.Camera.onPreCull += AllocCamPreCull;
            UnityEngine.Camera.onPreRender += AllocCamPreRender;
            UnityEngine.Camera.onPostRender += AllocCamPostRender;
        }

        void AllocCamPreCull(UnityEngine.Camera camera) { TouchCamera(camera, UnityEngine.Time.realtimeSinceStartup, 0); }
        void AllocCamPreRender(UnityEngine.Camera camera) { TouchCamera(camera, UnityEngine.Time.realtimeSinceStartup, 1); }
        void AllocCamPostRender(UnityEngine.Camera camera) { TouchCamera(camera, UnityEngine.Time.realtimeSinceStartup, 2); }

        /// <summary>
        /// Cameras are found by instance id with a linear scan. A match is copied, updated through
        /// ref arguments by AllocRecorderPlan.CameraTouch for the current frame id, and stored back
        /// at the same index; an unseen camera gets a new entry.
        /// </summary>
        void TouchCamera(UnityEngine.Camera camera, float t, int phase)
        {
            if (camera == null) return;
            int id = camera.GetInstanceID();
            for (int i = 0; i < allocCameras.Count; i++)
            {
                if (allocCameras[i].id == id)
                {
                    CameraTiming ct = allocCameras[i];
                    AllocRecorderPlan.CameraTouch(ref ct.frameId, ref ct.cullT, ref ct.preT, ref ct.postT, allocCameraFrameId, phase, t);
                    allocCameras[i] = ct;
                    return;
                }
            }
            CameraTiming ctn = new CameraTiming { id = id, name = camera.name, cullT = 0f, preT = 0f, postT = 0f };
            AllocRecorderPlan.CameraTouch(ref ctn.frameId, ref ctn.cullT, ref ctn.preT, ref ctn.postT, allocCameraFrameId, phase, t);
            allocCameras.Add(ctn);
        }

        /// <summary>
        /// For each camera with any endpoint in the summary frame, cullMs is pre-render minus
        /// pre-cull. renderMs runs from the pre-cull time when havePre is set, otherwise from
        /// pre-render, up to post-render. With cull 1.000, pre 1.002 and post 1.010, that gives 2.0
        /// and 10.0 ms.
        /// </summary>
        internal string AllocCameraSummary()
        {
            if (allocCameras.Count == 0) return "cam none";
            StringBuilder sb = new StringBuilder(200);
            int emitted = 0;
            for (int i = 0; i < allocCameras.Count; i++)
            {
                CameraTiming ct = allocCameras[i];
                bool havePre, haveCull, haveRender;
                AllocRecorderPlan.CameraEndpoints(ct.frameId, allocCameraSummaryFrameId, ct.cullT, ct.preT, ct.postT,
                    out havePre, out haveCull, out haveRender);
                if (!havePre && !haveCull && !haveRender) continue;
                float startT = havePre ? ct.cullT : ct.preT;
                // A missing post-render time, or a start time still at 0, reports renderMs as n/a.
                float durMs = haveRender && startT > 0f ? (ct.postT - startT) * 1000f : -1f;
                sb.Append(" cam ").Append(ct.name)
                  .Append(" cullMs=").Append(havePre && haveCull ? ((ct.preT - ct.cullT) * 1000f).ToString("0.0") : "n/a")
                  .Append(" renderMs=").Append(durMs < 0 ? "n/a" : durMs.ToString("0.0"))
                  .Append(" postMs=").Append(haveRender ? "0.0" : "n/a");
                emitted++;
            }
            if (emitted == 0) return "cam none";
            return sb.ToString();
        }

        // Clears the per-method tick and call counters and the timing
        // stack depth.
        internal void AllocResetMethodCounters()
        {
            // The names and the method index are kept, so the timers carry on into the next
            // measuring window with zeroed totals.
            if (allocMethodTicks == null) return;
            Array.Clear(allocMethodTicks, 0, allocMethodTicks.Length);
            Array.Clear(allocMethodCalls, 0, allocMethodCalls.Length);
            allocMethodDepth = 0;
        }

        // Stopwatch ticks are converted to ms with double math.
        internal double AllocManagedMs()
        {
            // Sums ticks over all methods. A timed method running inside another is also inside
            // the outer span, so both totals include it. With a frequency of 10,000,000 ticks per
            // second, 25,000,000 ticks gives 2500 ms.
            if (allocMethodTicks == null) return 0d;
            long t = 0L;
            for (int i = 0; i < allocMethodTicks.Length; i++) t += allocMethodTicks[i];
            return (double)t * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        /// <summary>
        /// Picks up to max methods by repeated scans for the largest unpicked tick total, skipping
        /// slot 0 and methods never called. A tie keeps the lower index, and the loop stops early
        /// when nothing is left.
        /// </summary>
        internal string AllocTopMethods(int max)
        {
            if (allocMethodTicks == null) return "";
            StringBuilder sb = new StringBuilder(300);
            bool[] taken = new bool[allocMethodTicks.Length];
            for (int c = 0; c < max; c++)
            {
                int bi = -1;
                for (int i = 1; i < allocMethodTicks.Length; i++)
                {
                    if (taken[i] || allocMethodCalls[i] == 0) continue;
                    if (bi < 0 || allocMethodTicks[i] > allocMethodTicks[bi]) bi = i;
                }
                if (bi < 0) break;
                taken[bi] = true;
                sb.Append(" top ").Append(allocMethodNames[bi])
                  .Append(" ms=").Append((allocMethodTicks[bi] * 1000.0 / System.Diagnostics.Stopwatch.Frequency).ToString("0.0"))
                  .Append(" calls=").Append(allocMethodCalls[bi]);
            }
            return sb.ToString();
        }

        internal bool AllowMidRunJoin { get { return allowMidRunJoin; } }
        /// <summary>
        /// Refuses a mid-run join when the setting is off, no session has started, a host
        /// checkpoint barrier exists or a host continuation is pending. Otherwise it passes the
        /// floor scene, or an empty name without a descriptor, plus past, ending, time-tube,
        /// punchout, loading and settlement flags to MidRunJoinRules.
        /// </summary>
        internal bool MidRunJoinAllowedInCurrentScene()
        {
            if (!allowMidRunJoin || !sessionStarted) return false;
            if (hostCheckpointBarrier != null || hostContinuationPending) return false;
            string scene = currentFloorDescriptor != null ? currentFloorDescriptor.scene : "";
            bool past = !string.IsNullOrEmpty(scene) && IsPastScene(scene);
            bool pastArk = pastSceneArk != null;
            bool punchout = IsParallelPunchoutActive() || (minigameAuthority != null && minigameAuthority.IsActive);
            return !MidRunJoinRules.IsForbiddenMidRunScene(
                scene, past, pastArk, hostEndingWatchdogActive,
                TimeTubeCreditsController.IsTimeTubing, punchout,
                hostFloorLoading, settlementPending, settlementFinalized);
        }

    }
}
