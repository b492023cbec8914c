/*
 * Intercepts the game's native death, game-over, restart and victory-page paths through Harmony
 * patches so a cooperative session can down a player instead of ending the run. It also keeps
 * per-slot life records that decide whether the whole team is wiped. The host owns identity
 * assignment, the boss survivor check and restart; clients mostly suppress the native calls. A
 * local death first reaches CoopPlayerDeathPrefix. There CoopTeamWiped scans slots 0 to 3 through
 * CoopSlotConnected and the life table, and a game over is requested only when no other connected
 * slot is still up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{

public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Reflected method on the clone-effect iterator; PatchCoopIterator looks up its MoveNext to
    /// apply NetworkCloneTranspiler.
    /// </summary>
    private static readonly MethodInfo NativeCloneEffect;
    /// <summary>
    /// Replay lease whose NativeVictoryReached flag the client sets when the native victory page is
    /// requested during that replay.
    /// </summary>
    private ConvictEndingReplayLease convictEndingReplay;
    /// <summary>
    /// Non-zero while execution is inside the convict replay's MoveNext; CoopVictoryPagePrefix
    /// reads it to tell which replay reached victory.
    /// </summary>
    private int convictEndingMoveNextDepth;
    private GuideEndingReplayLease guideEndingReplay;
    private int guideEndingMoveNextDepth;
    /// <summary>
    /// Stays false if the HandlePlayerInput patch throws, because it is set true only after that
    /// patch returns.
    /// </summary>
    private bool coopInteractionHookInstalled;
    /// <summary>
    /// Invoked on a HealthHaver with no arguments to finish the native death without calling Die
    /// again.
    /// </summary>
    private static readonly MethodInfo NativeCoopFinalizeDeath;
    /// <summary>
    /// Counts wipes detected by CoopPlayerDeathPrefix, one per wiping death.
    /// </summary>
    private long coopWipeReleases;
    /// <summary>
    /// While true, CoopGameOverPrefix suppresses native game overs without downing the player
    /// again.
    /// </summary>
    private bool gameOverRequested;
    /// <summary>
    /// When true on a client, CoopVictoryPagePrefix lets the native Ammonomicon victory page open.
    /// </summary>
    private bool clientVictoryPageOpening;
    /// <summary>
    /// Life records keyed by slot, 0 to 3; created lazily by GetCoopLife.
    /// </summary>
    private readonly Dictionary<int, CoopLife> coopLives = new Dictionary<int, CoopLife>();
    /// <summary>
    /// Text summary of the last local death's wipe decision and the slot states.
    /// </summary>
    private string coopDeathVerdict;

    /// <summary>
    /// A missing Die(Vector2), OpenAmmonomicon(bool,bool) or BossHealthSanityCheck(float) throws
    /// and aborts the remaining installs. Iterator patches go through PatchCoopIterator, which logs
    /// failures instead.
    /// </summary>
    private void InstallLifecycleHooks(Harmony harmony)
    {
        this.InstallGhostEquipmentHooks(harmony);
        this.PatchCoopIterator(harmony, EtgMultiplayerPlugin.NativeHeroSacrifice, "<HandleDeath_CR>c__IteratorE", "HeroSacrificeTranspiler");
        this.InstallGunSoulResetHooks(harmony);
        this.InstallGunSoulRecoveryHooks(harmony);
        // The transpiler is passed as the fourth argument, so Harmony applies it as a transpiler,
        // not as a finalizer.
        harmony.Patch(AccessTools.Method(typeof(HealthHaver), "ApplyDamageDirectional"), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostFinalDamageTranspiler"));
        const BindingFlags instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        MethodInfo playerDie = typeof(PlayerController).GetMethod("Die", instance, null, new[] { typeof(Vector2) }, null);
        if (playerDie == null) throw new MissingMethodException("PlayerController.Die(Vector2)");
        HarmonyMethod coopPrefix = new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("CoopPlayerDeathPrefix"));
        harmony.Patch(playerDie, coopPrefix);
        // The spaceship form shares the same death prefix, so its death is also turned into a
        // down.
        harmony.Patch(AccessTools.Method(typeof(PlayerSpaceshipController), "Die"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CoopPlayerDeathPrefix"));
        harmony.Patch(AccessTools.Method(typeof(HealthHaver), "Die"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostDownSpeedPrefix"), null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CoopHealthDeathTranspiler"));
        harmony.Patch(typeof(GameManager).GetMethod("DoGameOver", instance), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("CoopGameOverPrefix")));
        harmony.Patch(typeof(GameManager).GetMethod("QuickRestart", instance), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("CoopQuickRestartPrefix")));
        harmony.Patch(typeof(GameManager).GetMethod("DelayedQuickRestart", instance), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("CoopQuickRestartPrefix")));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "HandleCloneItem"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NetworkClonePrefix"));
        this.PatchCoopIterator(harmony, EtgMultiplayerPlugin.NativeCloneEffect, "<HandleCloneEffect>c__Iterator6", "NetworkCloneTranspiler");
        MethodInfo openAllPages = AccessTools.Method(typeof(AmmonomiconController), "OpenAmmonomicon", new[] { typeof(bool), typeof(bool) });
        if (openAllPages == null) throw new MissingMethodException("AmmonomiconController.OpenAmmonomicon(bool,bool)");
        // Priority 800 is above Harmony's default of 400, so this prefix runs before
        // lower-priority prefixes on OpenAmmonomicon.
        harmony.Patch(openAllPages, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("CoopVictoryPagePrefix")) { priority = 800 });
        MethodInfo bossSanity = AccessTools.Method(typeof(HealthHaver), "BossHealthSanityCheck", new[] { typeof(float) });
        if (bossSanity == null) throw new MissingMethodException("HealthHaver.BossHealthSanityCheck(float)");
        harmony.Patch(bossSanity, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("CoopBossHealthSanityPostfix")));
        harmony.Patch(AccessTools.Method(typeof(PlayerStats), "RecalculateStatsInternal"), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NumberTwoStatsTranspiler"));
        // Both blank actions share GhostBlankPrefix.
        foreach (string ghostAction in new[] { "DoGhostBlank", "DoConsumableBlank" })
            harmony.Patch(AccessTools.Method(typeof(PlayerController), ghostAction), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostBlankPrefix"));
        harmony.Patch(AccessTools.Method(typeof(PlayerItem), "Use"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostActiveItemPrefix"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "UseItem"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostItemActionPrefix"));
        harmony.Patch(AccessTools.Method(typeof(PlayerSpaceshipController), "FireMissileVolley"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostItemActionPrefix"));
        this.coopInteractionHookInstalled = false;
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "HandlePlayerInput"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostItemInputPrefix"), null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CoopInteractionInputTranspiler"));
        this.coopInteractionHookInstalled = true;
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "HandleRoomProcessing"), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostRoomProcessingTranspiler"));
        harmony.Patch(AccessTools.Method(typeof(GameActor), "ApplyMovementModifiers"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostMovementPrefix"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "ChangeFlatColorOverride"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostFlatColorPrefix"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "ChangeSpecialShaderFlag"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostSpecialFlagPrefix"));
        harmony.Patch(AccessTools.Method(typeof(GameActor), "ToggleShadowVisiblity"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostShadowPrefix"));
        harmony.Patch(AccessTools.Method(typeof(GameActor), "OnOverrideColorsChanged"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostOverrideColorPrefix"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "GetBaseAnimationName"), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostAnimationTranspiler"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "HandleFlipping"), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostAnimationTranspiler"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "LateUpdate"), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostCameraTranspiler"));
        harmony.Patch(AccessTools.Method(typeof(PlayerSpaceshipController), "FireProjectiles"), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostShipFirePrefix"));
        this.PatchCoopIterator(harmony, AccessTools.Method(typeof(PlayerController), "PitRespawn", new Type[] { typeof(Vector2) }), "<PitRespawn>c__Iterator13", "GhostPitRespawnTranspiler");
        this.LogBoth("Cooperative downing, rescue, victory settlement and native restart hooks applied.");
    }
    private void PatchCoopIterator(Harmony harmony, MethodInfo iterator, string legacyType, string transpiler)
    {
        try
        {
            // Harmony resolves the compiler-generated MoveNext from the iterator method. If the
            // reflected method is null or has no enumerator, the nested PlayerController type
            // named by legacyType is tried instead.
            MethodInfo move = iterator == null ? null : AccessTools.EnumeratorMoveNext(iterator);
            if (move == null) move = AccessTools.Method(AccessTools.Inner(typeof(PlayerController), legacyType), "MoveNext");
            if (move == null) throw new MissingMethodException(legacyType, "MoveNext");
            harmony.Patch(move, transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), transpiler));
        }
        catch (Exception ex)
        {
            // Only logged, so a game build without the iterator still loads the other hooks.
            this.LogBoth("Coop iterator hook failed: " + transpiler + " " + ex.Message);
        }
    }
    /// <summary>
    /// Only ever turns a false result into true, and only for a boss whose room holds a qualifying
    /// living remote survivor.
    /// </summary>
    public static void CoopBossHealthSanityPostfix(HealthHaver __instance, ref bool __result)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (__result || plugin == null || __instance == null || !__instance.IsBoss || __instance.aiActor == null) return;
        RoomHandler room = __instance.aiActor.GetAbsoluteParentRoom();
        if (plugin.CoopBossHasLivingSurvivor(room)) __result = true;
    }
    /// <summary>
    /// Host only, and only while the local player is downed and dead, no settlement is pending or
    /// finished, and local vitals are ready. Each peer must pass every check below; the first one
    /// that does makes the result true.
    /// </summary>
    private bool CoopBossHasLivingSurvivor(RoomHandler room)
    {
        EtgMultiplayerPlugin plugin = this;
        // OWNER AUTHORITY: this backstop belongs only to the host lifecycle.
        // Never inspect peer-fed vitals/anchors in a client process.
        if (plugin.IsClient || !plugin.hosting || !plugin.LocalVitalsReady() ||
            plugin.settlementPending || plugin.settlementFinalized || !plugin.localDowned ||
            !GameManager.Instance.PrimaryPlayer.healthHaver.IsDead || room == null) return false;
        foreach (Peer candidate in plugin.peers.Values)
        {
            // Remote slots are 1 to 3; slot 0 is the host itself.
            int slot = candidate.assignedSlot;
            // Peers that have not been heard from for 8 seconds or more, or that need recovery,
            // are skipped. So are peers whose participant id is empty or does not match the slot's
            // current owner.
            if (slot <= 0 || slot > 3 || candidate.lastRx >= 8f || candidate.recoveryRequired ||
                candidate.participantId == Guid.Empty || plugin.ParticipantForSlot(slot) != candidate.participantId) continue;
            Peer player;
            if (!plugin.remotePlayers.TryGetValue(slot, out player) || player == null ||
                player.assignedSlot != slot || player.participantId != candidate.participantId ||
                !plugin.IsRemoteTargetEligible(slot, player)) continue;
            // Vitals must be at most 1.5 seconds old; a timestamp in the future is also rejected.
            // The life must belong to the same participant, not be down, and have every death
            // matched by a revival. For example, deaths 2 with revivedDeaths 1 is rejected.
            PlayerVitals v; CoopLife life;
            if (!plugin.playerVitals.TryGetValue(slot, out v) ||
                Time.unscaledTime - v.lastPacket < 0f || Time.unscaledTime - v.lastPacket > 1.5f ||
                !plugin.coopLives.TryGetValue(slot, out life) || life.identity != candidate.participantId ||
                life.downed || LifeIsDown(life.phase) || life.deaths > life.revivedDeaths) continue;
            // Reference comparison: the survivor's resolved room must be the exact RoomHandler the
            // boss is in.
            if (!ReferenceEquals(plugin.ResolveRemoteRoom(player), room)) continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// True only for the primary player during a started session outside the foyer, with both
    /// health and rigidbody present.
    /// </summary>
    private bool OwnsCoopPlayerDeath(PlayerController player)
    {
        GameManager gm = GameManager.Instance;
        return sessionStarted && gm != null && !gm.IsFoyer && player != null &&
               gm.PrimaryPlayer == player && player.healthHaver != null && player.specRigidbody != null;
    }
    /// <summary>
    /// Returns true to let the native Die body continue. Returns false after finishing the death
    /// through NativeCoopFinalizeDeath, which makes the transpiled Die return at once.
    /// </summary>
    public static bool CoopHealthDeathContinue(HealthHaver health)
    {
        EtgMultiplayerPlugin plugin = Instance;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (plugin == null || !plugin.OwnsCoopPlayerDeath(player) || player.healthHaver != health) return true;
        // Resume the native terminal transition directly instead of re-entering Die().
        NativeCoopFinalizeDeath.Invoke(health, null);
        return false;
    }
    /// <summary>
    /// After every call to the IsVulnerable setter in HealthHaver.Die, inserts a call to
    /// CoopHealthDeathContinue with the instance (ldarg_0). A false result returns from Die, and
    /// true jumps to a labelled nop that resumes the original code.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<CodeInstruction> CoopHealthDeathTranspiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> original, ILGenerator generator)
    {
        MethodInfo vulnerable = AccessTools.PropertySetter(typeof(HealthHaver), "IsVulnerable");
        foreach (CodeInstruction instruction in original)
        {
            // Each original instruction is emitted as a copy, so its labels and blocks stay on it
            // and branch targets still resolve.
            yield return new CodeInstruction(instruction);
            if (!instruction.Calls(vulnerable)) continue;
            Label continuation = generator.DefineLabel();
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "CoopHealthDeathContinue"));
            yield return new CodeInstruction(OpCodes.Brtrue, continuation);
            yield return new CodeInstruction(OpCodes.Ret);
            CodeInstruction resume = new CodeInstruction(OpCodes.Nop);
            resume.labels.Add(continuation);
            yield return resume;
        }
    }
    /// <summary>
    /// Returning false skips the native Die for the owned local player, so the player is downed
    /// rather than killed.
    /// </summary>
    public static bool CoopPlayerDeathPrefix(PlayerController __instance)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.OwnsCoopPlayerDeath(__instance)) return true;
        // A past duel that claims the death handles it entirely.
        if (plugin.CoopPastDuelClaimsDeath(__instance)) return false;
        plugin.localHeroEligible = false; plugin.localHeroFinished = false;
        // Sets the hero flag when any passive companion is a pig: by spawned object name, by
        // display name, or by a sack knight in pig form.
        foreach (PassiveItem ownedItem in __instance.passiveItems)
        {
            CompanionItem ownedCompanion = ownedItem as CompanionItem;
            if (ownedCompanion == null) continue;
            CompanionController companion = ownedCompanion.ExtantCompanion == null ? null : ownedCompanion.ExtantCompanion.GetComponent<CompanionController>();
            SackKnightController sack = ownedCompanion.ExtantCompanion == null ? null : ownedCompanion.ExtantCompanion.GetComponent<SackKnightController>();
            if ((companion != null && companion.name.StartsWith("Pig")) || ownedCompanion.DisplayName == "Pig" ||
                (sack != null && sack.CurrentForm == SackKnightController.SackKnightPhase.PIG)) plugin.localHeroEligible = true;
        }
        // The falling slot is mySlot on a client and 0 on the host. Without ready local vitals the
        // death is never treated as a wipe.
        int lf = plugin.IsClient ? plugin.mySlot : 0; bool wipe = plugin.LocalVitalsReady() && plugin.CoopTeamWiped(lf);
        plugin.coopDeathVerdict = "wiped=" + (wipe ? 1 : 0) + " slots=" + plugin.CoopSlotSummary();
        if (wipe)
        {
            // Order matters: the counter is bumped and the player is downed before the game over
            // is requested.
            plugin.coopWipeReleases++; plugin.DownLocalPlayer(__instance); plugin.RequestCoopGameOver(); return false;
        }
        plugin.DownLocalPlayer(__instance);
        return false;
    }
    /// <summary>
    /// Intercepts only the death-plus-victory page. Other page openings, or any opening outside a
    /// session, run natively.
    /// </summary>
    public static bool CoopVictoryPagePrefix(bool isDeath, bool isVictory)
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted || !isDeath || !isVictory) return true;
        if (plugin.IsClient)
        {
            if (plugin.clientVictoryPageOpening) return true;
            // Marks whichever ending replay is currently inside its MoveNext, then suppresses the
            // native page.
            if (plugin.guideEndingMoveNextDepth != 0 && plugin.guideEndingReplay != null)
                plugin.guideEndingReplay.NativeVictoryReached = true;
            if (plugin.convictEndingMoveNextDepth != 0 && plugin.convictEndingReplay != null)
                plugin.convictEndingReplay.NativeVictoryReached = true;
            return false;
        }
        // A queued past takes precedence over settlement. Otherwise the host publishes the victory
        // and starts settlement with the arguments 2 and false.
        if (plugin.TryAdvanceToNextQueuedPast()) return false;
        plugin.PublishHostVictoryOutcome();
        plugin.RequestVictorySettlement(2, false);
        return false;
    }
    /// <summary>
    /// Always suppresses the native game over during a session. At most it downs a dead primary
    /// player and releases a forced pause.
    /// </summary>
    public static bool CoopGameOverPrefix()
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted) return true;
        // During a past duel no downing happens here.
        if (plugin.CoopPastDuelActive()) return false;
        GameManager gm = GameManager.Instance;
        if (plugin.gameOverRequested) return false;
        if (gm != null && gm.PrimaryPlayer != null && gm.PrimaryPlayer.healthHaver.IsDead)
        {
            plugin.DownLocalPlayer(gm.PrimaryPlayer);
            if (gm.IsPaused) gm.ForceUnpause();
        }
        return false;
    }
    /// <summary>
    /// A coordinated restart passes through to the native method. Otherwise the host clears the
    /// past queue and returns to the foyer, and a client's request is dropped.
    /// </summary>
    public static bool CoopQuickRestartPrefix()
    {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.sessionStarted || plugin.coordinatedRestart) return true;
        if (!plugin.IsClient) { plugin.ResetSequentialPastQueue(); plugin.RestartToFoyer(); }
        return false;
    }

    private CoopLife GetCoopLife(int slot)
    {
        CoopLife life;
        if (!this.coopLives.TryGetValue(slot, out life)) { life = new CoopLife(); this.coopLives[slot] = life; }
        // On the host the identity is refreshed from the slot's current participant on every call;
        // clients keep whatever identity the record already holds.
        if (!IsClient) life.identity = ParticipantForSlot(slot);
        return life;
    }

    /// <summary>
    /// Maps the phase to a profile: 1 or 3 gives 1, 2 gives 2, 4 or 5 gives 3, and anything else
    /// gives 0. Example: phase 2 yields profile 2 and downed true. The revision increases on every
    /// call, even when the phase is unchanged.
    /// </summary>
    private static void SetLifePhase(CoopLife life, byte phase, byte reason)
    {
        if (life == null) return;
        life.phase = phase; life.reason = reason;
        life.profile = phase == 1 || phase == 3
            ? (byte)1
            : (phase == 2 ? (byte)2 : (phase == 4 || phase == 5 ? (byte)3 : (byte)0));
        life.downed = LifeIsDown(phase);
        life.lifeRevision++;
        // Entering phase 5 stamps the recovery start, and phase 0 clears the episode start.
        if (phase == 5) life.recoveryStart = Time.unscaledTime;
        if (phase == 0) life.episodeStart = 0f;
        // Reason 8 resets the revival kind to Ordinary.
        if (reason == 8) life.revival = CoopRevivalKind.Ordinary;
    }

    private static bool LifeIsDown(byte phase)
    {
        return phase == 1 || phase == 2 || phase == 3;
    }

    /// <summary>
    /// The local slot counts as connected whenever a primary player exists. The host requires a
    /// peer assigned to the slot that was heard from within 8 seconds and needs no recovery. A
    /// client only checks the remote entry's lastRx.
    /// </summary>
    private bool CoopSlotConnected(int slot)
    {
        if (slot == (IsClient ? this.mySlot : 0))
            return GameManager.Instance != null && GameManager.Instance.PrimaryPlayer != null;
        if (!IsClient)
        {
            foreach (Peer peer in this.peers.Values)
                if (peer.assignedSlot == slot && peer.lastRx < 8f && !peer.recoveryRequired) return true;
            return false;
        }
        Peer remote;
        return this.remotePlayers.TryGetValue(slot, out remote) && remote.lastRx < 8f;
    }

    /// <summary>
    /// For the local player, returns the hitbox centre. For a remote player, requires a known
    /// position on the current floor counter and a packet at most 1.5 seconds old, then adds the
    /// vitals hitbox offset when one is recorded.
    /// </summary>
    private bool TryCoopPosition(int slot, out Vector2 position)
    {
        position = Vector2.zero; if (!CoopSlotConnected(slot)) return false;
        if (slot == (IsClient ? this.mySlot : 0))
        {
            PlayerController pc = GameManager.Instance.PrimaryPlayer;
            if (pc.specRigidbody == null) return false;
            position = pc.specRigidbody.GetUnitCenter(ColliderType.HitBox); return true;
        }
        Peer peer; PlayerVitals v;
        if (!this.remotePlayers.TryGetValue(slot, out peer) || !peer.hasPos ||
            peer.floor != (IsClient ? this.myFloor : this.hostFloorCounter) ||
            Time.unscaledTime - peer.lastPacketTime > 1.5f) return false;
        position = peer.netPos;
        if (this.playerVitals.TryGetValue(slot, out v)) position += v.hitboxOffset;
        return true;
    }

    /// <summary>
    /// Succeeds only for a connected, downed life whose anchor was set on the current floor. A
    /// remote slot must also report that floor.
    /// </summary>
    private bool TryCoopAnchor(int slot, out Vector2 position)
    {
        position = Vector2.zero; CoopLife life;
        if (!CoopSlotConnected(slot) || !this.coopLives.TryGetValue(slot, out life) || !life.downed ||
            life.anchorFloor != (IsClient ? this.myFloor : this.hostFloorCounter)) return false;
        if (slot != (IsClient ? this.mySlot : 0))
        {
            Peer peer;
            if (!this.remotePlayers.TryGetValue(slot, out peer) || peer.floor != (IsClient ? this.myFloor : this.hostFloorCounter)) return false;
        }
        position = life.anchor; return true;
    }

    /// <summary>
    /// Every connected slot counts toward the total. Any other connected slot that is up with a
    /// Chest, ChestImmediate or Boss revival, or that IsCoopDown reports as not down, stops the
    /// wipe. Example: host falling at slot 0 with slot 1 connected and down gives true, while slot
    /// 1 up gives false. The falling slot itself is counted but never checked.
    /// </summary>
    private bool CoopTeamWiped(int fallingSlot)
    {
        int connected = 0;
        for (int i = 0; i <= 3; i++)
        {
            if (!CoopSlotConnected(i)) continue;
            connected++;
            if (i == fallingSlot) continue;
            CoopLife other;
            if (this.coopLives.TryGetValue(i, out other) &&
                !other.downed && (other.revival == CoopRevivalKind.Chest ||
                                  other.revival == CoopRevivalKind.ChestImmediate ||
                                  other.revival == CoopRevivalKind.Boss)) return false;
            if (!IsCoopDown(i)) return false;
        }
        // With no connected slots at all the team is not considered wiped.
        return connected > 0;
    }
}
}
