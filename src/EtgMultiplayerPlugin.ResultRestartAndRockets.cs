/*
 * Coordinates the end-of-run screens and the quick restart during a multiplayer session, runs a
 * short timed log trace after a revival, and tracks the host's SkyRocket projectiles so that each
 * one's final state goes out as a single packet. The Harmony patches set up by
 * InstallResultRestartHooks and InstallRocketHooks send game calls into the static prefixes,
 * postfixes, transpilers and finalizer here, which reach the live plugin through Instance. The
 * rocket path shares two maps: a spawn adds an entry to hostRockets, keyed by Unity instance ID. A
 * landing or an in-air death then observes the rocket one last time, queues one end packet in
 * rocketEnds keyed by rocket id, and drops the hostRockets entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Set to true only in OnCustomVictorySettlementCleanup, after the UI cursor controller's clip
    /// has been turned off.
    /// </summary>
    private bool settlementCursorClipReleased;
    /// <summary>
    /// Revival trace state: the samples left, the next sample time and the hard deadline, all in
    /// unscaled seconds so that pausing does not stall the trace.
    /// </summary>
    private int revivalTraversalSamples;
    private float revivalTraversalNextAt, revivalTraversalUntil;

    /// <summary>
    /// The State, Timer and Marker handles are read by reflection on SkyRocket instances. Their
    /// values are cast to SkyRocketState, float and GameObject, so the fields they bind to must
    /// have exactly those types.
    /// </summary>
    static readonly FieldInfo RocketNativeState;
    static readonly FieldInfo RocketNativeTimer;
    /// <summary>
    /// Private m_target field, which ObserveRocketFrame unboxes as a Vector3.
    /// </summary>
    static readonly FieldInfo RocketNativeTarget = typeof(SkyRocket).GetField("m_target", BindingFlags.Instance|BindingFlags.NonPublic);
    static readonly FieldInfo RocketNativeMarker;
    /// <summary>
    /// Passed to SettlementFlowRules.ShouldApplyClientCoopPastDuelSettlement to decide whether the
    /// client takes the custom duel settlement.
    /// </summary>
    private byte settlementReason;
    /// <summary>
    /// Pairs an Ammonomicon instance with an extra card object shown on it;
    /// CloseAmmonomiconForFoyerExit destroys the cards tied to the current book and prunes entries
    /// whose card is already gone.
    /// </summary>
    readonly List<KeyValuePair<AmmonomiconController, GameObject>> personalBookCards = new List<KeyValuePair<AmmonomiconController, GameObject>>();
    /// <summary>
    /// Rockets being tracked on the host, keyed by the SkyRocket component's instance ID;
    /// NetworkRocketSpawnPostfix stops adding entries once 256 are held.
    /// </summary>
    readonly Dictionary<int, HostRocket> hostRockets = new Dictionary<int, HostRocket>();
    /// <summary>
    /// End packets keyed by rocket id; QueueRocketEnd checks this map, so a rocket id is never
    /// broadcast as ended twice.
    /// </summary>
    readonly Dictionary<int, RocketEnd> rocketEnds = new Dictionary<int, RocketEnd>();
    /// <summary>
    /// Post-incremented per tracked spawn, so the first rocket gets id 0.
    /// </summary>
    int nextRocketId;

    /// <summary>
    /// Prefix on the GameManager restart path. It does nothing unless the coordinated restart flag
    /// and the target level together count as a foyer restart. In that case it force-closes the
    /// book and switches SUPERBOSSRUSH back to NORMAL before the original method runs.
    /// </summary>
    public static void CoordinatedRestartBookCleanupPrefix(GameManager __instance){
        EtgMultiplayerPlugin plugin=Instance;
        if(plugin==null||!SettlementFlowRules.IsCoordinatedFoyerRestart(plugin.coordinatedRestart, __instance.TargetQuickRestartLevel))return;
        plugin.CloseAmmonomiconForFoyerExit();
        if(__instance.CurrentGameMode==GameManager.GameMode.SUPERBOSSRUSH)__instance.CurrentGameMode=GameManager.GameMode.NORMAL;
    }

    /// <summary>
    /// Tears down the book even mid-animation. The book, the Pixelator and the death summary are
    /// handled in separate steps, so an exception in the book teardown cannot skip the Pixelator
    /// reset or the death-summary unbind.
    /// </summary>
    void CloseAmmonomiconForFoyerExit(){
        try{
            if(AmmonomiconController.HasInstance){
                AmmonomiconController book=AmmonomiconController.ForceInstance;
                // Only a book that is open or between states is forced shut; an idle book skips
                // straight to the card cleanup below.
                if(book!=null&&(book.IsOpen||book.IsOpening||book.IsClosing)){
                    // Coroutines are stopped first so that the running open or close animation
                    // cannot touch the page renderers that are disposed further down.
                    book.StopAllCoroutines();
                    if(book.Ammonomicon!=null)book.Ammonomicon.StopAllCoroutines();
                    PersonalBookOpening.SetValue(book,false);
                    book.HandlingQueuedUnlocks=false;
                    PersonalBookQueued.SetValue(book,false);
                    PersonalBookStopClosing.Invoke(book,null);
                    AmmonomiconPageRenderer left=book.CurrentLeftPageRenderer,right=book.CurrentRightPageRenderer;
                    AmmonomiconPageRenderer[] pages=new[]{left,right,book.ImpendingLeftPageRenderer,book.ImpendingRightPageRenderer};
                    for(int i=0;i<pages.Length;i++){
                        AmmonomiconPageRenderer page=pages[i];
                        // Every non-null page material gets the named shader from ShaderCache,
                        // covering both the current and the impending pages.
                        if(page!=null && page.targetRenderer!=null && page.targetRenderer.sharedMaterial!=null)page.targetRenderer.sharedMaterial.shader=ShaderCache.Acquire("Custom/AmmonomiconPageShader");
                    }
                    // The private close routine is fetched by reflection with false and advanced
                    // exactly once, so only its code up to the first yield runs; the enumerator is
                    // then abandoned.
                    var close=PersonalBookClose.Invoke(book,new object[]{false}) as System.Collections.IEnumerator;
                    if(close!=null)close.MoveNext();
                    // The left and right renderers were captured before the close call, so they
                    // are disposed even if the close step replaced the book's references. The
                    // book's fields are then nulled so it holds no disposed renderer.
                    if(left!=null){left.Disable(false);left.Dispose();}
                    if(right!=null){right.Disable(false);right.Dispose();}
                    PersonalBookLeft.SetValue(book,null);PersonalBookRight.SetValue(book,null);
                    AkSoundEngine.PostEvent("Stop_UI_ammonomicon_open_01",book.gameObject);
                }
                // The loop runs backward so that RemoveAt does not skip the next entry. Cards
                // already destroyed compare equal to null and are dropped, cards of this book are
                // destroyed, and cards of any other book are kept.
                for(int i=personalBookCards.Count-1;i>=0;i--){
                    var card=personalBookCards[i];
                    if(card.Value==null)personalBookCards.RemoveAt(i);
                    else if(card.Key==book){card.Value.SetActive(false);UnityEngine.Object.Destroy(card.Value);personalBookCards.RemoveAt(i);}
                }
            }
        }catch(Exception){}
        try{
            if(Pixelator.HasInstance&&Pixelator.Instance!=null){
                Pixelator.Instance.ClearCachedFrame();
                Pixelator.Instance.DoFinalNonFadedLayer=false;
            }
        }catch(Exception){}
        // Runs outside both try blocks, so the death summary is unbound and its game type restored
        // even after a teardown failure.
        UnbindDeathSummary("foyer-exit");RestoreDeathSummaryGameType();
    }

    /// <summary>
    /// On a client allowed by SettlementFlowRules, marks the settlement as custom rather than
    /// native and sets the report text. The victorySettlementRequested flag makes the capture and
    /// freeze run once; it is set before the try, so a setup that throws is logged and not retried.
    /// </summary>
    void ApplyClientCoopPastDuelSettlement(){if(!SettlementFlowRules.ShouldApplyClientCoopPastDuelSettlement(IsClient,settlementReason))return;
        nativeDeathPageOwnsSettlement=false;deathSummaryOpenReport="custom-coop-past-duel";
        if(victorySettlementRequested)return;victorySettlementRequested=true;
        try{CaptureSettlementPortraits();CaptureRuntimeWeaponIcons();FreezeLocalRunControls();if(GameManager.HasInstance&&GameManager.Instance!=null)GameManager.Instance.PauseRaw(true);LogBoth("Client CoopPast duel entered custom multiplayer settlement (reason=3).");}
        catch(Exception ex){LogBoth("Client CoopPast duel settlement setup failed: "+ex.GetType().Name+" "+ex.Message);}}

    /// <summary>
    /// Clears the past-scene, boss-death and transition visuals, ends time-tube mode and resets the
    /// global _Tubiness value to 0. It then hides the completion and credit panels and hands the
    /// cursor back, with each risky UI step in its own try.
    /// </summary>
    private void OnCustomVictorySettlementCleanup() {
        ClearPastScene();
        ClearBossDeathView();
        ClearSequentialPastTransitionOverlay();
        TimeTubeCreditsController.IsTimeTubing = false;
        try { Shader.SetGlobalFloat("_Tubiness", 0.0f); } catch (Exception) {}
        try {
            if (GameUIRoot.HasInstance && GameUIRoot.Instance != null) {
                GameUIRoot.Instance.ToggleUICamera(true);
                Transform transform = GameUIRoot.Instance.Manager != null ? GameUIRoot.Instance.Manager.transform : null;
                if (transform != null) {
                    // Hides panels whose names match these exactly.
                    string[] panels = new[] { "PastGameCompletePanel", "StandardGameCompletePanel", "CreditsPanel", "CreditsTopBar", "CreditsBottomBar" };
                    for (int i = 0; i < panels.Length; i++) {
                        Transform panel = transform.Find(panels[i]);
                        if (panel != null) panel.gameObject.SetActive(false);
                    }
                    // Second pass for children whose names only start with a completion panel's
                    // name, such as an instantiated copy carrying a suffix.
                    for (int i = 0; i < transform.childCount; i++) {
                        Transform child = transform.GetChild(i);
                        if (child == null) continue;
                        var settlement = child.name;
                        if (settlement != null && (settlement.StartsWith("PastGameCompletePanel", StringComparison.Ordinal) || settlement.StartsWith("StandardGameCompletePanel", StringComparison.Ordinal))) child.gameObject.SetActive(false);
                    }
                }
                // Removes the "ark" cursor override; a throw here is swallowed so that the cursor
                // clip below is still released.
                try { GameCursorController.CursorOverride.RemoveOverride("ark"); } catch (Exception) {}
                GameCursorController cursor = GameUIRoot.Instance.GetComponent<GameCursorController>();
                if (cursor != null) { cursor.ToggleClip(false); settlementCursorClipReleased = true; }
            }
        } catch (Exception) {}
        // Clears the Pixelator's frozen and cached frames, turns off the final non-faded layer and
        // the extra render pass, and calls FadeToBlack with zero timing.
        try { if (Pixelator.HasInstance && Pixelator.Instance != null) { Pixelator.Instance.ClearFreezeFrame(); Pixelator.Instance.ClearCachedFrame(); Pixelator.Instance.DoFinalNonFadedLayer=false; Pixelator.Instance.AdditionalCoreStackRenderPass=null; Pixelator.Instance.FadeToBlack(0.0f, true, 0.0f); } } catch (Exception) {}
        // The OS cursor is unlocked and shown even if the UI root was missing above.
        try { Cursor.lockState=CursorLockMode.None; Cursor.visible=true; } catch (Exception) {}
    }

    /// <summary>
    /// The DoQuickRestart prefix can cancel the restart, while the two postfixes only relabel
    /// buttons. The transpiler rewrites the MoveNext of the HandleQuickRestart coroutine in both
    /// the pause menu and the death page, so both use MenuQuickRestartOptions.
    /// </summary>
    void InstallResultRestartHooks(Harmony harmony){
        harmony.Patch(AccessTools.Method(typeof(AmmonomiconDeathPageController),"DoQuickRestart"),prefix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),nameof(ResultQuickRestartPrefix)));
        harmony.Patch(AccessTools.Method(typeof(AmmonomiconDeathPageController),"InitializeLeftPage"),postfix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),nameof(ResultRestartLabelPostfix)));
        harmony.Patch(AccessTools.Method(typeof(PauseMenuController),"OnVisibilityChanged"),postfix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),nameof(PauseRestartLabelPostfix)));
        foreach(var owner in new[]{typeof(PauseMenuController),typeof(AmmonomiconDeathPageController)})harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(owner,"HandleQuickRestart")),transpiler:new HarmonyMethod(typeof(EtgMultiplayerPlugin),nameof(MenuRestartOptionsTranspiler)));
    }
    /// <summary>
    /// Returns true, meaning the original runs unchanged, when there is no plugin, no session, or a
    /// coordinated restart is active. Otherwise it relabels the button through SettlementFlowRules
    /// and returns false on clients. For example, a client's DoQuickRestart is skipped, while the
    /// host's runs with the host label.
    /// </summary>
    private static bool PrepareMenuQuickRestart(dfButton button)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted || plugin.coordinatedRestart) return true;
        button.Text = SettlementFlowRules.ResultQuickRestartLabel(plugin.IsClient);
        return !plugin.IsClient;
    }
    /// <summary>
    /// Harmony fills the parameter from the controller's private quickRestartButton field because
    /// of the triple underscore.
    /// </summary>
    public static bool ResultQuickRestartPrefix(dfButton ___quickRestartButton){return PrepareMenuQuickRestart(___quickRestartButton);}
    /// <summary>
    /// Postfixes cannot cancel anything, so only the relabel side effect matters here.
    /// </summary>
    public static void ResultRestartLabelPostfix(dfButton ___quickRestartButton){PrepareMenuQuickRestart(___quickRestartButton);}
    public static void PauseRestartLabelPostfix(PauseMenuController __instance, bool value)
    {
        // Relabels only when the menu is becoming visible.
        if (value) PrepareMenuQuickRestart(__instance.QuickRestartButton);
    }

    /// <summary>
    /// During an active session that is not a coordinated restart, returns default (zeroed)
    /// options. Otherwise it defers to the native count, so outside a session the menus behave as
    /// before.
    /// </summary>
    public static QuickRestartOptions MenuQuickRestartOptions()
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin != null && plugin.sessionStarted && !plugin.coordinatedRestart) return default(QuickRestartOptions);
        return AmmonomiconDeathPageController.GetNumMetasToQuickRestart();
    }

    /// <summary>
    /// Each instruction is copied and any call to GetNumMetasToQuickRestart is redirected to
    /// MenuQuickRestartOptions. Both are static, take no arguments and return QuickRestartOptions,
    /// so the evaluation stack is unchanged. If no call matches, the IL passes through as it was.
    /// </summary>
    public static IEnumerable<CodeInstruction> MenuRestartOptionsTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(AmmonomiconDeathPageController), "GetNumMetasToQuickRestart");
        var replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "MenuQuickRestartOptions");
        foreach (var instruction in instructions)
        {
            var rewritten = new CodeInstruction(instruction);
            if (rewritten.Calls(original)) rewritten.operand = replacement;
            yield return rewritten;
        }
    }

    /// <summary>
    /// Allows 20 samples 2 s apart, with the first one due at once. The 40 s deadline equals 20 ×
    /// 2, so the count and the deadline run out together unless the trace is cut short.
    /// </summary>
    void BeginRevivalTraversalTrace() {
        revivalTraversalSamples = 20;
        revivalTraversalNextAt = Time.unscaledTime;
        revivalTraversalUntil = Time.unscaledTime + 40f;
    }

    void ClearRevivalTraversalTrace() { revivalTraversalSamples=0; revivalTraversalNextAt=revivalTraversalUntil=0f; }

    void TickRevivalTraversalTrace()
    {
        // Returns at once when no trace is active.
        if (revivalTraversalSamples <= 0) return;
        GameManager gm = GameManager.Instance;
        float now = Time.unscaledTime;
        // Any of these ends the trace early and resets all three fields.
        if (!sessionStarted || localDowned || gm == null || gm.IsLoadingLevel || gm.IsFoyer || now >= revivalTraversalUntil) {
            ClearRevivalTraversalTrace();
            return;
        }
        if (now < revivalTraversalNextAt) return;
        // The next time is scheduled and a sample spent before logging, so a sample that throws or
        // lacks a player still uses up its slot.
        revivalTraversalNextAt = now + 2f; revivalTraversalSamples--;
        try {
            PlayerController player = gm.PrimaryPlayer;
            Dungeonator.RoomHandler room = player != null ? player.CurrentRoom : null;
            var line = new StringBuilder("REVIVE-TRAVERSAL");
            line.Append(" slot=").Append(mySlot).Append(" floor=").Append(myFloor)
                .Append(" client=").Append(IsClient).Append(" phase=").Append(localLifePhase)
                .Append(" paused=").Append(gm.IsPaused);
            if (player == null || room == null) {
                LogBoth(line.Append(" missingPlayerOrRoom=true").ToString());
                return;
            }
            NetworkRoom networkRoom;
            // Network rooms are keyed by room origin; when the room is unknown, the flag and enemy
            // fields log -1.
            bool hasNetworkRoom = networkRooms.TryGetValue(NetworkRoomKey(room.area.basePosition), out networkRoom);
            line.Append(" room=").Append(room.GetRoomName())
                .Append(" origin=").Append(room.area.basePosition)
                .Append(" position=").Append(player.transform.position)
                .Append(" ghost=").Append(player.IsGhost)
                .Append(" dead=").Append(player.healthHaver == null || player.healthHaver.IsDead)
                .Append(" input=").Append(player.CurrentInputState)
                .Append(" falling=").Append(player.IsFalling)
                .Append(" collideTileMap=").Append(player.specRigidbody != null ? player.specRigidbody.CollideWithTileMap : false)
                .Append(" rollState=").Append(player.CurrentRollState)
                .Append(" roomSealed=").Append(room.IsSealed)
                .Append(" nativeUnseal=").Append(room.UnsealConditionsMet())
                .Append(" localEnemies=").Append(room.GetActiveEnemiesCount(Dungeonator.RoomHandler.ActiveEnemyType.RoomClear))
                .Append(" netKnown=").Append(hasNetworkRoom).Append(" netFlags=").Append(hasNetworkRoom ? (int)networkRoom.flags : -1)
                .Append(" netEnemies=").Append(hasNetworkRoom ? networkRoom.enemies : -1)
                .Append(" assemblyHeld=").Append(BossAssemblyHolding(room));
            if (room.connectedDoors != null) {
                line.Append(" doorCount=").Append(room.connectedDoors.Count);
                // At most 16 doors are detailed, while doorCount still reports the full count.
                for (int i = 0; i < room.connectedDoors.Count && i < 16; i++) {
                    DungeonDoorController door = room.connectedDoors[i];
                    if (door == null) continue;
                    line.Append(" door[").Append(i).Append("]=").Append(door.transform.position).Append(",mode:").Append(door.Mode)
                        .Append(",sealed:").Append(door.IsSealed).Append(",locked:").Append(door.isLocked)
                        .Append(",keepBoss:").Append(door.KeepBossDoorSealed)
                        .Append(",subDoor:").Append(door.subsidiaryDoor != null && door.subsidiaryDoor.IsSealed)
                        .Append(",subBlocker:").Append(door.subsidiaryBlocker != null && door.subsidiaryBlocker.isSealed);
                    // Every boss assembly bound to this door adds its phase; clientProximityHeld
                    // always logs false on the host.
                    foreach (BossAssembly assembly in bossAssemblies.Values) if (assembly.door == door)
                        line.Append(",assemblyPhase:").Append(assembly.phase).Append(",clientProximityHeld:").Append(IsClient && ClientBossDoorProximityHeld(assembly));
                }
            }
            LogBoth(line.ToString());
        } catch (Exception ex) { LogBoth("REVIVE-TRAVERSAL unavailable: " + ex.Message); }
    }

    /// <summary>
    /// Update and DieInAir each get the marker transpiler and the failure finalizer;
    /// InstallRocketSyncHooks then adds the network postfixes to the same two methods.
    /// </summary>
    void InstallRocketHooks(Harmony harmony){
        var custom=typeof(EtgMultiplayerPlugin);
        foreach(string updateName in new[]{"Update","DieInAir"})harmony.Patch(typeof(SkyRocket).GetMethod(updateName),
            transpiler:new HarmonyMethod(custom.GetMethod(nameof(RocketMarkerTranspiler))),
            finalizer:new HarmonyMethod(custom.GetMethod(nameof(RocketFailureFinalizer))));
        InstallRocketSyncHooks(harmony);
        LogBoth("SkyRocket marker cleanup and terminal failure guards applied.");
    }
    /// <summary>
    /// Redirects the SpawnManager.Despawn(GameObject) call to DespawnRocketMarker. Each patched
    /// method must contain exactly one such call, otherwise the throw aborts that patch instead of
    /// rewriting unexpected IL.
    /// </summary>
    public static IEnumerable<CodeInstruction> RocketMarkerTranspiler(IEnumerable<CodeInstruction> original){
        MethodInfo nativeDespawn=typeof(SpawnManager).GetMethod("Despawn",new[]{typeof(GameObject)});
        MethodInfo liveDespawn=typeof(EtgMultiplayerPlugin).GetMethod(nameof(DespawnRocketMarker));
        List<CodeInstruction> instructions=new List<CodeInstruction>(original);int patched=0;
        foreach(CodeInstruction instruction in instructions)if(Equals(instruction.operand,nativeDespawn)){instruction.operand=liveDespawn;patched++;}
        if(patched!=1)throw new InvalidOperationException("Unexpected SkyRocket marker cleanup IL.");return instructions;
    }
    /// <summary>
    /// Has the same signature as the native Despawn, so the call site stays balanced; a null marker
    /// returns false without calling Despawn.
    /// </summary>
    public static bool DespawnRocketMarker(GameObject marker){return marker!=null&&SpawnManager.Despawn(marker);}
    /// <summary>
    /// When Update or DieInAir throws, this logs the rocket's private state and then disables and
    /// destroys the rocket's object. It returns the same exception, so Harmony still rethrows it.
    /// </summary>
    public static Exception RocketFailureFinalizer(SkyRocket __instance,Exception __exception){
        if(__exception!=null&&__instance!=null){
            if(Instance!=null)Instance.LogBoth("ROCKET-FAULT state="+RocketNativeState.GetValue(__instance)+" timer="+RocketNativeTimer.GetValue(__instance)+" target="+(__instance.Target==null?"none":__instance.Target.name)+" fixedTarget="+__instance.TargetVector2+" markerPrefab="+(__instance.LandingTargetSprite!=null)+" hostDown="+Instance.localDowned+" client="+Instance.IsClient);
            __instance.enabled=false;UnityEngine.Object.Destroy(__instance.gameObject);
        }
        return __exception;
    }
    void InstallRocketSyncHooks(Harmony harmony){
        var custom=typeof(EtgMultiplayerPlugin);
        harmony.Patch(typeof(SpawnManager).GetMethod("SpawnProjectile",new[]{typeof(GameObject),typeof(Vector3),typeof(Quaternion),typeof(bool)}),postfix:new HarmonyMethod(custom.GetMethod(nameof(NetworkRocketSpawnPostfix))));
        harmony.Patch(typeof(SkyRocket).GetMethod("Update"),postfix:new HarmonyMethod(custom.GetMethod(nameof(NetworkRocketUpdatePostfix))));
        harmony.Patch(typeof(SkyRocket).GetMethod("DieInAir"),postfix:new HarmonyMethod(custom.GetMethod(nameof(NetworkRocketDiePostfix))));
    }
    /// <summary>
    /// Runs on the hosting, non-client side only, and only for prefabs carrying SkyRocket while
    /// fewer than 256 rockets are tracked. The owner is the living enemy nearest by squared
    /// distance. For example, enemies at 9 and 4 give the second one as owner; with no living enemy
    /// the owner stays "".
    /// </summary>
    public static void NetworkRocketSpawnPostfix(GameObject prefab,GameObject __result){
        EtgMultiplayerPlugin plugin=Instance;if(plugin==null||!plugin.sessionStarted||plugin.IsClient||!plugin.hosting||prefab==null||__result==null)return;
        SkyRocket template=prefab.GetComponent<SkyRocket>(),instance=__result.GetComponent<SkyRocket>();if(template==null||instance==null||plugin.hostRockets.Count>=256)return;
        HostRocket entry=new HostRocket{rocket=instance,template=template,frame=new RocketFrame{id=plugin.nextRocketId++,template=prefab.name,ownerGuid=""}};
        float best=float.MaxValue;foreach(EnemyState state in plugin.enemyStates.Values){if(state.actor==null||state.actor.healthHaver==null||state.actor.healthHaver.IsDead)continue;float distance=(state.actor.transform.position-__result.transform.position).sqrMagnitude;if(distance<best){best=distance;entry.frame.ownerGuid=state.guid;}}plugin.hostRockets[instance.GetInstanceID()]=entry;
    }
    /// <summary>
    /// Treats a rocket as landed once its state is DONE and its timer has reached 0 or below.
    /// </summary>
    public static void NetworkRocketUpdatePostfix(SkyRocket __instance){
        EtgMultiplayerPlugin plugin=Instance;if(plugin==null||__instance==null||plugin.IsClient)return;
        if((SkyRocket.SkyRocketState)RocketNativeState.GetValue(__instance)==SkyRocket.SkyRocketState.DONE&&(float)RocketNativeTimer.GetValue(__instance)<=0f)plugin.CompleteHostRocket(__instance,true);
    }
    /// <summary>
    /// Reports an in-air death unless the state is DONE with a timer under 0.5. For example, DONE
    /// with a timer of 0.2 is left to the Update path, while any other state completes as not
    /// landed. Completing an untracked rocket does nothing, so a second path cannot send twice.
    /// </summary>
    public static void NetworkRocketDiePostfix(SkyRocket __instance){
        EtgMultiplayerPlugin plugin=Instance;if(plugin==null||__instance==null||plugin.IsClient)return;
        if((SkyRocket.SkyRocketState)RocketNativeState.GetValue(__instance)!=SkyRocket.SkyRocketState.DONE||(float)RocketNativeTimer.GetValue(__instance)>=0.5f)plugin.CompleteHostRocket(__instance,false);
    }
    /// <summary>
    /// Snapshots the rocket into its frame and increments the sequence on each call. Flag bits are
    /// 1 for a visible marker, 4 for an explosion, 8 for FlipX and 16 for FlipY; bit 2 is added by
    /// CompleteHostRocket for a landing. Default explosion data is swapped for the dungeon's shared
    /// defaults, damage is 0 when doDamage is off, and a negative delay becomes 0.
    /// </summary>
    static void ObserveRocketFrame(HostRocket entry){
        SkyRocket rocket=entry.rocket;if(rocket==null||rocket.sprite==null)return;
        RocketFrame frame=entry.frame;tk2dBaseSprite sprite=rocket.sprite;frame.sequence++;
        frame.phase=(byte)(SkyRocket.SkyRocketState)RocketNativeState.GetValue(rocket);frame.position=sprite.transform.position;
        frame.rotation=sprite.transform.eulerAngles.z;frame.scale=sprite.transform.lossyScale;frame.sprite=sprite.spriteId;frame.height=sprite.HeightOffGround;
        frame.target=(Vector3)RocketNativeTarget.GetValue(rocket);
        frame.flags=(byte)((rocket.DoExplosion?4:0)|(sprite.FlipX?8:0)|(sprite.FlipY?16:0));
        GameObject marker=(GameObject)RocketNativeMarker.GetValue(rocket);
        var markerSprite=marker==null?null:marker.GetComponentInChildren<tk2dSprite>();
        if(markerSprite!=null&&marker.activeInHierarchy&&markerSprite.renderer.enabled){frame.flags|=1;frame.markerSprite=markerSprite.spriteId;frame.markerHeight=markerSprite.HeightOffGround;}
        ExplosionData explosion=rocket.ExplosionData;if(explosion!=null&&explosion.useDefaultExplosion)explosion=GameManager.Instance.Dungeon.sharedSettingsPrefab.DefaultExplosionData;
        if(explosion!=null){frame.radius=explosion.GetDefinedDamageRadius();frame.damage=explosion.doDamage?explosion.damageToPlayer:0f;frame.delay=Mathf.Max(0f,explosion.explosionDelay);}
    }
    /// <summary>
    /// Takes a final snapshot, marks a landing and queues the end packet before removing the entry;
    /// an id already in rocketEnds is not rebuilt.
    /// </summary>
    void CompleteHostRocket(SkyRocket rocket,bool landed){
        HostRocket entry;if(!hostRockets.TryGetValue(rocket.GetInstanceID(),out entry))return;ObserveRocketFrame(entry);
        if(landed)entry.frame.flags|=2;QueueRocketEnd(entry.frame);hostRockets.Remove(rocket.GetInstanceID());
    }
    /// <summary>
    /// Builds the type-114 packet once, stores it with its frame and broadcasts it here.
    /// </summary>
    void QueueRocketEnd(RocketFrame frame){if(rocketEnds.ContainsKey(frame.id))return;RocketEnd end=new RocketEnd{frame=frame,packet=BuildRocketPacket(114,frame)};rocketEnds[frame.id]=end;BroadcastWorldPacket(end.packet);}
    /// <summary>
    /// The field order fixes the layout the validator reads. Byte 7 is the revision, which puts the
    /// first three fields ahead of it in bytes 0 to 6. The two length ushorts sit at 68 and 70, and
    /// the fixed part ends at 80 after markerHeight. The template name is UTF-8 and the owner GUID
    /// ASCII; only x and y of scale and target are sent.
    /// </summary>
    static byte[] BuildRocketPacket(byte type,RocketFrame frame){byte[] template=Encoding.UTF8.GetBytes(frame.template??""),owner=Encoding.ASCII.GetBytes(frame.ownerGuid??"");using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms)){w.Write(Magic);w.Write(type);w.Write(frame.phase);w.Write(frame.flags);w.Write((byte)WireRevision);
        w.Write(frame.id);w.Write(frame.sequence);w.Write(frame.position.x);w.Write(frame.position.y);w.Write(frame.position.z);w.Write(frame.rotation);w.Write(frame.scale.x);w.Write(frame.scale.y);w.Write(frame.sprite);
        w.Write(frame.target.x);w.Write(frame.target.y);w.Write(frame.markerSprite);w.Write(frame.radius);w.Write(frame.damage);w.Write(frame.delay);w.Write((ushort)template.Length);w.Write((ushort)owner.Length);w.Write(frame.height);w.Write(frame.markerHeight);w.Write(template);w.Write(owner);return ms.ToArray();}}}
    /// <summary>
    /// Wraps the array in a PacketSlice so that whole packets and slices share one check.
    /// </summary>
    static bool IsCompleteRocketPacket(byte[] packet){return IsCompleteRocketPacketSlice(new PacketSlice(packet));}
    /// <summary>
    /// The 80-byte header is the fixed part written by BuildRocketPacket, ending after
    /// markerHeight. The ushort at 68 is the template-name byte count,
    /// and the one at 70 is the owner-GUID byte count. A packet passes
    /// only if byte 7 is WireRevision, the template has 1 to 96 bytes, the owner has 0 or
    /// 32 bytes, and the total length is exact. For example, a 12-byte name and a 32-byte owner
    /// give 80+12+32=124.
    /// </summary>
    static bool IsCompleteRocketPacketSlice(PacketSlice packet){return packet.Length>=RocketHeaderSize&&packet[7]==WireRevision&&packet.ReadUInt16(68)>0&&packet.ReadUInt16(68)<=96&&(packet.ReadUInt16(70)==0||packet.ReadUInt16(70)==32)&&packet.Length==RocketHeaderSize+packet.ReadUInt16(68)+packet.ReadUInt16(70);}
}
}
