/*
 * Routes enemy damage through a network authority. The HealthHaver.ApplyDamage prefix decides
 * whether the local game may apply a hit, and the postfix credits whatever damage was actually
 * applied to a player's run stats. On a client, player-owned hits on tracked enemies are never
 * applied locally; they are encoded into a binary packet, kept in pendingEnemyHits for resending
 * and sent to the host. On the host, the prefix picks an attributing slot and stores a
 * DamageObservation, which the postfix compares with the health left afterwards. Deferred host
 * hits sit in per-connection queues that are drained round-robin, and the fields below are shared
 * state for these partial-class methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer {
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
    /// <summary>
    /// BeforeEnemyDamage compares the sourceName against this. A mine cart crush counts as
    /// player-owned only in multiplayer (on a client, or with more than one session player) and
    /// only when LocalCartCrushDamage also agrees.
    /// </summary>
    private const string MineCartCrushSource = "Minecart Damage";

    /// <summary>
    /// Counts client hits dropped because WrapWorldPacket returned null.
    /// </summary>
    private long pendingEnemyHitsDroppedNoSession;
    /// <summary>
    /// Incremented for each queued client hit and used as the pendingEnemyHits key. On wrap-around
    /// the zero value is skipped, so a sequence is never 0.
    /// </summary>
    private uint nextHitSequence;
    /// <summary>
    /// hostAttributionTotal, hostAttributionSlot and hostAttributionLast record host-side credit
    /// for diagnostics; only NetworkDamagePostfix writes them.
    /// </summary>
    private double hostAttributionTotal;
    /// <summary>
    /// The postfix counters separate calls that carried no DamageObservation from calls where
    /// health did not drop.
    /// </summary>
    private long damagePostfixCalls;
    private long damagePostfixNoState;
    private long damagePostfixZeroApplied;
    private double effectAttributedDamage;
    private long effectAttributedDamageEvents;
    /// <summary>
    /// Damage the host applied with an attributing slot below zero, meaning it was credited to no
    /// player.
    /// </summary>
    private double worldUnknownDamage;
    private long worldUnknownDamageEvents;
    private uint statsRevision;
    /// <summary>
    /// MarkStatsBroadcastDirty only ever lowers this value, to at most 0.25.
    /// </summary>
    private float statsTimer;
    private long enemyHitsReported;
    private int deferredHostHitCount;
    private int deferredHostHitCursor;
    /// <summary>
    /// When "Erasure" damage hits this health, the postfix records the death credit but skips the
    /// room hit and stats.
    /// </summary>
    private HealthHaver devolvingHealth;
    /// <summary>
    /// When set, this slot takes precedence over every other attribution source in
    /// BeforeEnemyDamage and marks the hit as not explicit.
    /// </summary>
    private int? healthEffectDamageSlot;
    private PunchoutGunController punchoutDamageController;
    /// <summary>
    /// While pending, the host accepts only hits that are being applied with applyingHitSlot set.
    /// Once finalized, both sides reject enemy damage and the postfix does nothing.
    /// </summary>
    private bool settlementPending;
    private bool settlementFinalized;
    /// <summary>
    /// A value of 0 or more means a relayed hit for that slot is being applied. This lets damage
    /// through during a pending settlement and while CheckpointLocalBlocked is set.
    /// </summary>
    private int applyingHitSlot;
    private int hostAttributionSlot;
    private string hostAttributionLast;
    private string damagePostfixLastSeen;
    private int applyingEffectSlot;
    /// <summary>
    /// Fallback attribution, used only while Time.unscaledTime is no later than effectCauseUntil
    /// and no stronger source set a slot.
    /// </summary>
    private int effectCauseSlot;
    private float effectCauseUntil;
    private readonly List<DeferredHostHitQueue> deferredHostHitQueues = new List<DeferredHostHitQueue>();
    private int hostHitBudget;
    /// <summary>
    /// Keyed by enemy wire id. ConfigureEnemyHitCollider treats any entry as meaning the enemy is
    /// already terminal.
    /// </summary>
    private readonly Dictionary<int, EnemyDeathDescriptor> pendingDeathDescriptors = new Dictionary<int, EnemyDeathDescriptor>();

    /// <summary>
    /// Each owner-tracking prefix is paired with a finalizer, so the context set on entry is
    /// cleared even if the native method throws. For the buffs, Initialize records the owner
    /// through a postfix, DoEffect enters it, and OnDestroy forgets it. ApplyModification,
    /// DelayedDamage and HandleExplosion get the Wrap method as a postfix.
    /// </summary>
    private static void InstallNativeCombatOwnerHooks(Harmony harmony) {
        harmony.Patch(
            AccessTools.Method(typeof(Gun), "DealSwordDamageToEnemy"),
            new HarmonyMethod(typeof(SwordCombatOwnerPatch), "Prefix"),
            null, null, new HarmonyMethod(typeof(SwordCombatOwnerPatch), "Finalizer"), null);
        HarmonyMethod pinballFinalizer = new HarmonyMethod(typeof(PinballCombatOwnerPatch), "Finalizer");
        harmony.Patch(
            AccessTools.Method(typeof(BilliardsStickItem), "HandleHitEnemyHitEnemy"),
            new HarmonyMethod(typeof(PinballCombatOwnerPatch), "BilliardsPrefix"), null, null,
            pinballFinalizer, null);
        harmony.Patch(
            AccessTools.Method(typeof(KilledEnemiesBecomeProjectileModifier), "HandleHitEnemyHitEnemy"),
            new HarmonyMethod(typeof(PinballCombatOwnerPatch), "ProjectilePrefix"), null, null,
            pinballFinalizer, null);
        HarmonyMethod orbitalFinalizer = new HarmonyMethod(typeof(OrbitalCombatOwnerPatch), "Finalizer");
        harmony.Patch(
            AccessTools.Method(typeof(PlayerOrbital), "HandleRigidbodyCollision"),
            new HarmonyMethod(typeof(OrbitalCombatOwnerPatch), "Prefix"), null, null, orbitalFinalizer, null);
        harmony.Patch(
            AccessTools.Method(typeof(PlayerOrbital), "HandleTriggerCollisionExplosion"),
            new HarmonyMethod(typeof(OrbitalCombatOwnerPatch), "Prefix"), null, null, orbitalFinalizer, null);
        HarmonyMethod delayedPrefix = new HarmonyMethod(typeof(DelayedCombatOwnerPatch), "Prefix");
        HarmonyMethod delayedFinalizer = new HarmonyMethod(typeof(DelayedCombatOwnerPatch), "Finalizer");
        HarmonyMethod delayedWrap = new HarmonyMethod(typeof(DelayedCombatOwnerPatch), "Wrap");
        harmony.Patch(
            AccessTools.Method(typeof(DelayedExplosiveBuff), "Initialize"),
            delayedPrefix, null, null, delayedFinalizer, null);
        harmony.Patch(
            AccessTools.Method(typeof(DelayedExplosiveBuff), "ApplyModification"),
            null, delayedWrap);
        harmony.Patch(
            AccessTools.Method(typeof(TetrisBuff), "Initialize"),
            delayedPrefix, null, null, delayedFinalizer, null);
        harmony.Patch(
            AccessTools.Method(typeof(TetrisBuff), "ApplyModification"),
            null, delayedWrap);
        harmony.Patch(
            AccessTools.Method(typeof(HealthModificationBuff), "Initialize"),
            delayedPrefix, null, null, delayedFinalizer, null);
        harmony.Patch(
            AccessTools.Method(typeof(HealthModificationBuff), "ApplyModification"),
            null, delayedWrap);
        harmony.Patch(
            AccessTools.Method(typeof(ThreeWishesBuff), "AddSelfToTarget"),
            new HarmonyMethod(typeof(DelayedCombatOwnerPatch), "SelfPrefix"), null, null,
            delayedFinalizer, null);
        harmony.Patch(
            AccessTools.Method(typeof(ThreeWishesBuff), "DelayedDamage"),
            null, delayedWrap);
        HarmonyMethod buffOwnerPostfix = new HarmonyMethod(typeof(DelayedCombatOwnerPatch), "RecordBuffOwnerPostfix");
        HarmonyMethod buffOwnerPrefix = new HarmonyMethod(typeof(DelayedCombatOwnerPatch), "EnterBuffOwnerPrefix");
        HarmonyMethod buffOwnerFinalizer = new HarmonyMethod(typeof(DelayedCombatOwnerPatch), "ForgetBuffOwnerPostfix");
        harmony.Patch(AccessTools.Method(typeof(StrafeBleedBuff), "Initialize"), null, buffOwnerPostfix);
        harmony.Patch(AccessTools.Method(typeof(StrafeBleedBuff), "DoEffect"), buffOwnerPrefix, null, null, delayedFinalizer, null);
        harmony.Patch(AccessTools.Method(typeof(StrafeBleedBuff), "OnDestroy"), null, null, null, buffOwnerFinalizer, null);
        harmony.Patch(AccessTools.Method(typeof(StickyGrenadeBuff), "Initialize"), null, buffOwnerPostfix);
        harmony.Patch(AccessTools.Method(typeof(StickyGrenadeBuff), "DoEffect"), buffOwnerPrefix, null, null, delayedFinalizer, null);
        harmony.Patch(AccessTools.Method(typeof(StickyGrenadeBuff), "OnDestroy"), null, null, null, buffOwnerFinalizer, null);
        harmony.Patch(
            AccessTools.Method(typeof(Exploder), "HandleExplosion"),
            null, delayedWrap);
    }

    /// <summary>
    /// Shortens the stats broadcast timer: a value of 2.0 becomes 0.25, while 0.1 is left alone.
    /// </summary>
    private void MarkStatsBroadcastDirty() {
        if (statsTimer > 0.25f) statsTimer = 0.25f;
    }

    /// <summary>
    /// Finds a queue by reference identity; the object casts skip any overloaded equality. If none
    /// exists, an empty queue is appended, so each connection gets exactly one queue.
    /// </summary>
    private DeferredHostHitQueue DeferredHitQueueFor(Peer connection) {
        for (int i = 0; i < deferredHostHitQueues.Count; i++)
            if ((object)deferredHostHitQueues[i].connection == (object)connection) return deferredHostHitQueues[i];
        DeferredHostHitQueue queue = new DeferredHostHitQueue();
        queue.connection = connection;
        deferredHostHitQueues.Add(queue);
        return queue;
    }

    /// <summary>
    /// Round-robin across connections, visiting at most the starting count plus one positions. An
    /// empty queue at the cursor is removed rather than skipped, which shifts the next queue into
    /// the cursor slot. Example: with [A empty, B with 2 hits] and the cursor at 0, A is removed,
    /// B's first hit is returned and the cursor wraps back to 0. Returns null when no queue has a
    /// hit.
    /// </summary>
    private DeferredHostHit DequeueFairHit() {
        for (int checked0 = 0, bound = deferredHostHitQueues.Count;
             deferredHostHitQueues.Count > 0 && checked0 <= bound; checked0++) {
            if (deferredHostHitCursor >= deferredHostHitQueues.Count) deferredHostHitCursor = 0;
            DeferredHostHitQueue queue = deferredHostHitQueues[deferredHostHitCursor];
            if (queue.hits.Count > 0) {
                DeferredHostHit hit = queue.hits.Dequeue();
                deferredHostHitCount--;
                deferredHostHitCursor++;
                if (deferredHostHitCursor >= deferredHostHitQueues.Count) deferredHostHitCursor = 0;
                return hit;
            }
            deferredHostHitQueues.RemoveAt(deferredHostHitCursor);
            if (deferredHostHitCursor >= deferredHostHitQueues.Count) deferredHostHitCursor = 0;
        }
        return null;
    }

    /// <summary>
    /// Little-endian: 0x1234 is written as bytes 0x34, 0x12.
    /// </summary>
    private static void WriteCombatUInt16(byte[] dst, int offset, ushort value) {
        dst[offset] = (byte)value;
        dst[offset + 1] = (byte)(value >> 8);
    }

    private static void WriteCombatUInt32(byte[] dst, int offset, uint value) {
        dst[offset] = (byte)value;
        dst[offset + 1] = (byte)(value >> 8);
        dst[offset + 2] = (byte)(value >> 16);
        dst[offset + 3] = (byte)(value >> 24);
    }

    /// <summary>
    /// Writes the float's bit pattern, as exposed by CombatFloatBits.Bits, in little-endian order
    /// through WriteCombatUInt32.
    /// </summary>
    private static void WriteCombatSingle(byte[] dst, int offset, float value) {
        CombatFloatBits bits = new CombatFloatBits();
        bits.Value = value;
        WriteCombatUInt32(dst, offset, bits.Bits);
    }

    /// <summary>
    /// Sets the host hit budget back to 8.
    /// </summary>
    private void ResetHostHitBudget() {
        hostHitBudget = 8;
    }

    private void InstallCombatHooks(Harmony harmony) {
        // Picks the eight-argument ApplyDamage overload by its exact parameter types.
        // NetworkDamagePrefix and NetworkDamagePostfix must stay public, because GetMethod looks
        // them up by name with default binding.
        MethodInfo target = typeof(HealthHaver).GetMethod("ApplyDamage", new Type[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes), typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) });
        harmony.Patch(target, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkDamagePrefix")), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkDamagePostfix")), null, null, null);
        LogBoth("HealthHaver damage authority hooks applied.");
        InstallPunchoutStarHooks(harmony);
        InstallRollDamageHooks(harmony);
        InstallDevolverHooks(harmony);
        InstallWolfHitHooks(harmony);
    }

    /// <summary>
    /// Returning false skips the native ApplyDamage. The checks run in order: shadow-player and
    /// trap-rescue suppression first, then player targets, which BeforePlayerDamage handles and
    /// lets through. Anything else goes down the enemy path. Slot 0 is relayed as native owner only
    /// when nativeCombatOwner.relayOnClient is set.
    /// </summary>
    public static bool NetworkDamagePrefix(HealthHaver __instance, float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes, DamageCategory damageCategory, bool ignoreInvulnerabilityFrames, PixelCollider hitPixelCollider, bool ignoreDamageCaps, ref object __state) {
        if (Instance == null) return true;
        if (ShadowPlayerSuppressesDamage(__instance, sourceName)) return false;
        if (Instance.ShouldSuppressTrapDamageForRescue(__instance, sourceName, damageCategory)) return false;
        if (Instance.BeforePlayerDamage(__instance, ref __state)) return true;
        int? nativeOwner = Instance.NativeCombatOwnerSlot();
        return Instance.BeforeEnemyDamage(
            __instance, damage, direction, sourceName, damageTypes, damageCategory,
            ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps,
            0, ref __state, 0f, nativeOwner,
            nativeOwner.HasValue && nativeOwner.Value == 0 && nativeCombatOwner.relayOnClient);
    }

    /// <summary>
    /// Runs after native damage. Player damage goes to AfterPlayerDamage. For enemies, the applied
    /// amount is the health drop: 100 before and 70 after gives 30, while a heal or no change gives
    /// 0 and only bumps the zero-applied counter.
    /// </summary>
    public static void NetworkDamagePostfix(HealthHaver __instance, object __state) {
        if (Instance == null || __instance == null || Instance.settlementFinalized) return;
        PlayerDamageObservation observation = __state as PlayerDamageObservation;
        if (observation != null) { Instance.AfterPlayerDamage(__instance, observation); return; }
        DamageObservation state = __state as DamageObservation;
        Instance.damagePostfixCalls++;
        if (state == null) { Instance.damagePostfixNoState++; return; }
        float applied = Mathf.Max(0f, state.healthBefore - __instance.GetCurrentHealth());
        Instance.damagePostfixLastSeen = "slot=" + state.slot +
            " before=" + state.healthBefore.ToString("0.##", CultureInfo.InvariantCulture) +
            " now=" + __instance.GetCurrentHealth().ToString("0.##", CultureInfo.InvariantCulture);
        if (applied <= 0f) { Instance.damagePostfixZeroApplied++; return; }
        // Death credit is noted before the erasure check, so devolver erasure still records the
        // death but is kept out of room hits and stats.
        Instance.NoteEnemyDeathCredit(__instance, state);
        if (state.devolverErasure) return;
        Instance.RecordRoomHit(__instance, applied, state.slot);
        if (state.slot < 0) { Instance.worldUnknownDamage += applied; Instance.worldUnknownDamageEvents++; return; }
        PlayerRunStats stats = Instance.GetRunStats(state.slot);
        Instance.hostAttributionSlot = state.slot;
        Instance.hostAttributionTotal += applied;
        Instance.hostAttributionLast = "slot=" + state.slot + " applied=" +
            applied.ToString("0.##", CultureInfo.InvariantCulture) +
            " explicit=" + (state.explicitCause ? 1 : 0);
        // The per-player revision and the global statsRevision both advance so the change gets
        // broadcast.
        stats.damageDealt += applied; stats.revision++;
        if (state.explicitCause) { Instance.effectAttributedDamage += applied; Instance.effectAttributedDamageEvents++; }
        Instance.statsRevision++;
        Instance.MarkStatsBroadcastDirty();
    }

    /// <summary>
    /// Returns true to let native damage run. Damage from ghosts and to untracked enemies passes
    /// through unchanged. The dodge-roll sources force the native flags to 12 or 36 before the
    /// ownership test.
    /// </summary>
    private bool BeforeEnemyDamage(HealthHaver health, float damage, Vector2 direction, string source, CoreDamageTypes damageTypes, DamageCategory category, bool ignoreFrames, PixelCollider collider, bool ignoreCaps, byte nativePlayerDamageFlags, ref object observation, float swordForce = 0f, int? nativeOwner = null, bool relayNativeOwner = false) {
        if (IsGhostDamage(health, source)) return true;
        int id; EnemyState enemy;
        if (!TryFindEnemy(health, out id, out enemy)) return true;
        if (source == "DODGEROLL") nativePlayerDamageFlags = 12;
        else if (source == "DODGEROLL OF AWESOME") nativePlayerDamageFlags = 36;
        bool playerOwned = nativePlayerDamageFlags != 0 ||
            relayNativeOwner || source == "primaryplayer" || source == "Player ID 0" ||
            source == "DODGEROLL" || source == "DODGEROLL OF AWESOME" ||
            (source == MineCartCrushSource && (IsClient || SessionPlayerCount() > 1) && LocalCartCrushDamage(health));
        // While checkpoint-blocked, player-owned damage is rejected unless a relayed hit is being
        // applied.
        if (CheckpointLocalBlocked && playerOwned && applyingHitSlot < 0) return false;
        // A client never applies enemy damage itself. It only queues qualifying hits for the host,
        // and zero damage qualifies only with flags 60.
        if (IsClient) {
            if (settlementPending || settlementFinalized) return false;
            if (sessionStarted && mySlot > 0 && enemy.floor == myFloor && playerOwned && IsFinite(damage) && (damage > 0f || (damage == 0f && nativePlayerDamageFlags == 60))) {
                // For player-source hits on a boss, damage is pre-scaled by the primary player's
                // DamageToBosses stat before sending. For example, 10 damage with a 1.2 stat is
                // sent as 12.
                if ((nativePlayerDamageFlags == 0 || nativePlayerDamageFlags == 128 || nativePlayerDamageFlags == 60) && (source == "primaryplayer" || source == "secondaryplayer") && health.IsBoss && GameManager.Instance != null && GameManager.Instance.PrimaryPlayer != null) damage *= GameManager.Instance.PrimaryPlayer.stats.GetStatValue(PlayerStats.StatType.DamageToBosses);
                QueueEnemyHit(id, enemy, damage, direction, damageTypes, category, ignoreFrames, collider, ignoreCaps, nativePlayerDamageFlags, swordForce);
            }
            return false;
        }
        if (settlementFinalized || (settlementPending && applyingHitSlot < 0)) return false;
        // Attribution precedence: health-effect slot, native owner, relayed hit slot, effect
        // attribution slot, then 0 for player-owned hits, otherwise -1.
        int slot = healthEffectDamageSlot.HasValue ? healthEffectDamageSlot.Value :
            nativeOwner.HasValue ? nativeOwner.Value :
            applyingHitSlot >= 0 ? applyingHitSlot :
            applyingEffectAttributionSlot >= 0 ? applyingEffectAttributionSlot :
            playerOwned ? 0 : -1;
        // A native owner marks the cause as explicit, but not when the health-effect slot overrode
        // it.
        bool explicitCause = (nativeOwner.HasValue && slot >= 0 && !healthEffectDamageSlot.HasValue);
        if (slot < 0 && !nativeOwner.HasValue && !healthEffectDamageSlot.HasValue && applyingEffectSlot >= 0) { slot = applyingEffectSlot; explicitCause = true; }
        if (slot < 0 && !nativeOwner.HasValue && !healthEffectDamageSlot.HasValue && effectCauseSlot >= 0 && Time.unscaledTime <= effectCauseUntil) { slot = effectCauseSlot; explicitCause = true; }
        // Only unowned damage that is still unattributed reaches the environment fallback.
        if (slot < 0 && !nativeOwner.HasValue && !healthEffectDamageSlot.HasValue) slot = EnvironmentAttributionSlot();
        // The observation is created only for enemies on the host's current floor during a
        // session; otherwise the postfix sees no state and credits nothing.
        if (hosting && sessionStarted && enemy.floor == hostFloorCounter) {
            DamageObservation damageObservation = new DamageObservation();
            damageObservation.slot = slot;
            // Only slots 0 to 3 map to a participant; any other slot gets Guid.Empty.
            damageObservation.participantId = (slot >= 0 && slot <= 3) ? ParticipantForSlot(slot) : Guid.Empty;
            damageObservation.enemy = enemy;
            damageObservation.healthBefore = health.GetCurrentHealth();
            damageObservation.wasDead = health.IsDead;
            damageObservation.devolverErasure = source == "Erasure" && health == devolvingHealth;
            damageObservation.explicitCause = explicitCause;
            observation = damageObservation;
        }
        return true;
    }

    private bool TryFindEnemy(HealthHaver health, out int id, out EnemyState enemy) {
        // Returns the first tracked enemy whose actor owns this health. Once a session has
        // started, the enemy must also be on the local floor: the client's myFloor or the host's
        // counter.
        foreach (KeyValuePair<int, EnemyState> pair in enemyStates) if (pair.Value.actor != null && pair.Value.actor.healthHaver == health && (!sessionStarted || pair.Value.floor == (IsClient ? myFloor : hostFloorCounter))) { id = pair.Key; enemy = pair.Value; return true; }
        id = -1; enemy = null; return false;
    }

    /// <summary>
    /// Enemies that are client-terminal or have a pending death descriptor are made terminal
    /// instead. Otherwise the replica body is re-enabled to collide with others as its hittable
    /// flag allows, never with the tile map, and its velocity is zeroed before reinitializing.
    /// </summary>
    private void ConfigureEnemyHitCollider(EnemyState state) {
        state.replica.wireId = state.wireId;
        if (state.clientTerminal || pendingDeathDescriptors.ContainsKey((int)state.wireId)) { ApplyEnemyTerminal(state, 0L); return; }
        if (state.actor == null || state.actor.specRigidbody == null) return;
        SpeculativeRigidbody body = state.actor.specRigidbody; body.enabled = true;
        body.CollideWithOthers = state.hittable; body.CollideWithTileMap = false;
        body.Velocity = Vector2.zero; body.Reinitialize();
        NeutralizeReplicaTouchDamage(state);
    }

    private void QueueEnemyHit(int id, EnemyState enemy, float damage, Vector2 direction, CoreDamageTypes damageTypes, DamageCategory category, bool ignoreFrames, PixelCollider collider, bool ignoreCaps, byte nativePlayerDamageFlags, float swordForce = 0f) {
        // Rejects a hit when 512 are already pending, when damage is non-finite or negative, when
        // direction is non-finite, or when damage is zero without one of the flag values 4, 40,
        // 44, 48, 52 or 60.
        if (pendingEnemyHits.Count >= 512 || !IsFinite(damage) || damage < 0f || (damage == 0f && nativePlayerDamageFlags != 40 && nativePlayerDamageFlags != 44 && nativePlayerDamageFlags != 4 && nativePlayerDamageFlags != 48 && nativePlayerDamageFlags != 52 && nativePlayerDamageFlags != 60 || !IsFinite(direction.x) || !IsFinite(direction.y))) return;
        uint sequence = ++nextHitSequence; if (sequence == 0) sequence = ++nextHitSequence;
        bool enemySwordForce = (nativePlayerDamageFlags & 128) != 0;
        bool compactTailPacket = enemySwordForce || nativePlayerDamageFlags == 60;
        // A hit packet is 32 bytes, with 4 more holding swordForce when flag bit 128 is set or the
        // flags equal 60.
        byte[] hit = new byte[compactTailPacket ? 36 : 32];
        WriteCombatUInt32(hit, 0, Magic); hit[4] = 32; hit[5] = mySlot;
        // Byte 6 ORs ignoreFrames into bit 0 and ignoreCaps into bit 1 together with the native
        // flags.
        hit[6] = (byte)((ignoreFrames ? 0x01 : 0x00) | (ignoreCaps ? 0x02 : 0x00) | nativePlayerDamageFlags); hit[7] = (byte)category;
        WriteCombatUInt16(hit, 8, (ushort)id);
        int colliderIndex = collider != null && enemy.actor.specRigidbody != null ? enemy.actor.specRigidbody.PixelColliders.IndexOf(collider) : -1;
        // A collider that is missing or not found on the enemy's body is sent as TrapOwnerFamily
        // in place of an index.
        WriteCombatUInt16(hit, 10, colliderIndex < 0 ? (ushort)TrapOwnerFamily : (ushort)colliderIndex); WriteCombatUInt32(hit, 12, sequence);
        WriteCombatSingle(hit, 16, damage); WriteCombatSingle(hit, 20, direction.x); WriteCombatSingle(hit, 24, direction.y);
        WriteCombatUInt32(hit, 28, (uint)damageTypes);
        if (compactTailPacket) WriteCombatSingle(hit, 32, swordForce);
        PendingEnemyHit pending = new PendingEnemyHit(); pending.packet = WrapWorldPacket(hit, false);
        if (pending.packet == null) { pendingEnemyHitsDroppedNoSession++; return; }
        // Resend checks start 0.15 seconds after queueing and the entry expires after 4 seconds.
        pending.epoch = sessionEpoch; pending.floor = myFloor; pending.retryInterval = 0.15f;
        pending.nextSend = Time.unscaledTime + 0.15f; pending.expires = Time.unscaledTime + 4f;
        // The punchout controller is attached only to hits without native flags.
        pending.punchoutController = nativePlayerDamageFlags == 0 ? punchoutDamageController : null;
        pendingEnemyHits[sequence] = pending;
        // The explosion, wolf or devolver handlers may hold the packet back; otherwise it is sent
        // at once. In both cases the hit stays in pendingEnemyHits and is counted as reported.
        if (!HoldPlayerExplosionHit(id, hit, pending) && !HoldWolfHit(id, hit, pending) && !HoldDevolverHit(id, hit, pending)) SendTo(pending.packet, manualPeer);
        enemyHitsReported++;
    }
}
}
