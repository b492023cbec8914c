/*
 * Harmony hooks that tie explosions, instant projectile effects and item effects on the local
 * primary player to the network session. Transpilers reroute calls to Exploder.Explode through
 * helpers that set a thread-static pending source. The HandleExplosion postfix takes that source
 * and wraps the explosion iterator so activePlayerExplosionSource is set while it runs. Damage and
 * freeze helpers read that source: a client sends hits through BeforeEnemyDamage, or holds freeze
 * hits until the MoveNext finalizer sends them. A host applies the hit with its attribution slot
 * set to 0. A separate postfix records item poof effects played on the primary player into a
 * bounded queue of wire records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Each thread has its own copy. It carries the source from the Explode wrapper to the
    /// HandleExplosion postfix, which reads it and resets it to null, so only the first
    /// HandleExplosion call after a wrapper gets it.
    /// </summary>
    [ThreadStatic]
    private static PlayerExplosionSource pendingPlayerExplosionSource;
    /// <summary>
    /// Keyed by pickup id, not by type: the public GameObject fields of that item whose names are
    /// listed for its type in playerItemPoofSources.
    /// </summary>
    private static readonly Dictionary<int, KeyValuePair<string, FieldInfo>[]> playerItemPoofFields;
    /// <summary>
    /// Successful (itemId, field) to prefab lookups from PlayerItemPoofPrefab.
    /// </summary>
    private static readonly Dictionary<KeyValuePair<int, string>, GameObject> playerItemPoofPrefabs;
    /// <summary>
    /// Failed (itemId, field) lookups with a short reason. They are not retried until
    /// InstallPlayerItemPoofHooks clears this.
    /// </summary>
    private static readonly Dictionary<KeyValuePair<int, string>, string> playerItemPoofLookupFailure;
    /// <summary>
    /// Incremented before validation, so a rejected record still uses up a number: if seq 7 is
    /// rejected, the next queued record gets 8.
    /// </summary>
    private uint playerItemPoofNextSeq;
    /// <summary>
    /// Counters for records queued, effects no listed item field matched or failed validation, and
    /// oldest records dropped when the queue was full.
    /// </summary>
    private long playerItemPoofCaptured;
    private long playerItemPoofUnidentified;
    private long playerItemPoofQueueFull;
    private static bool playerItemPoofHooksReady;
    private static MethodInfo playerItemPoofEffectMethod;
    /// <summary>
    /// Maps an item type to the field names that may hold an effect prefab. Types missing from this
    /// map are never matched.
    /// </summary>
    private static readonly Dictionary<Type, string[]> playerItemPoofSources;
    /// <summary>
    /// Holds at most 32 records. CapturePlayerItemPoof drops the oldest one to make room.
    /// </summary>
    private readonly Queue<PlayerItemPoofWire.Record> playerItemPoofQueue = new Queue<PlayerItemPoofWire.Record>();

/// <summary>
/// Each source method is patched on its own, so one that can't be found doesn't stop the others or
/// the iterator hook.
/// </summary>
private void InstallPlayerExplosionDamageHooks(Harmony harmony)
{
    PatchPlayerExplosionSource(harmony, typeof(ExplosiveModifier), "Explode");
    PatchPlayerExplosionSource(harmony, typeof(MatterAntimatterProjectileModifier), "OnPreCollision");
    PatchPlayerExplosionSource(harmony, typeof(CerebralBoreProjectile), "HandleBoring");
    PatchPlayerExplosionSource(harmony, typeof(CerebralBoreProjectile), "OnDestroy");
    try
    {
        MethodInfo handleExplosion = AccessTools.Method(typeof(Exploder), "HandleExplosion");
        // The iterator's MoveNext holds the explosion body. If the helper can't resolve it, the
        // compiler-named inner class is tried instead.
        MethodInfo moveNext = handleExplosion == null ? null : AccessTools.EnumeratorMoveNext(handleExplosion);
        if (moveNext == null)
            moveNext = AccessTools.Method(AccessTools.Inner(typeof(Exploder), "<HandleExplosion>c__Iterator4"), "MoveNext");
        if (handleExplosion == null || moveNext == null)
            throw new MissingMethodException("Exploder.HandleExplosion.MoveNext");
        // The transpiler rewrites the damage calls inside MoveNext. The finalizer flushes freeze
        // hits held during that step, even if the step throws.
        harmony.Patch(moveNext,
            transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerExplosionDamageTranspiler"),
            finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerExplosionMoveNextFinalizer"));
        // The postfix runs when the iterator object is created, before any MoveNext, so the
        // wrapper is in place before the first step.
        harmony.Patch(handleExplosion, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerExplosionIteratorPostfix"));
    }
    catch (Exception e)
    {
        // Any failure here, including the MissingMethodException above, is only logged, and
        // explosions then run unhooked.
        LogBoth("Player explosion iterator hook failed: " + e.Message);
    }
}

private void PatchPlayerExplosionSource(Harmony harmony, Type owner, string name)
{
    try
    {
        bool antimatter = owner == typeof(MatterAntimatterProjectileModifier);
        // The antimatter method is picked by its exact four-argument collision signature. Other
        // targets are found by name alone.
        MethodInfo target = antimatter
            ? AccessTools.Method(owner, name, new Type[] { typeof(SpeculativeRigidbody), typeof(PixelCollider), typeof(SpeculativeRigidbody), typeof(PixelCollider) })
            : AccessTools.Method(owner, name);
        if (target == null) throw new MissingMethodException(owner.Name, name);
        // Only the antimatter target gets the MatterAntimatterScope prefix and finalizer around
        // the rewritten body.
        harmony.Patch(target,
            prefix: antimatter ? new HarmonyMethod(typeof(MatterAntimatterScope), "Prefix") : null,
            transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerExplosionSourceTranspiler"),
            finalizer: antimatter ? new HarmonyMethod(typeof(MatterAntimatterScope), "Finalizer") : null);
    }
    catch (Exception e)
    {
        LogBoth("Player explosion source hook failed: " + owner.Name + "." + name + " " + e.Message);
    }
}

/// <summary>
/// Replaces each static Exploder.Explode call with a helper that takes the same seven arguments
/// plus one more. The seven are already on the stack, so only the extra argument is pushed.
/// ExplosiveModifier passes this.projectile, the other methods pass this itself, and antimatter
/// calls the captured variant.
/// </summary>
public static IEnumerable<CodeInstruction> PlayerExplosionSourceTranspiler(
    IEnumerable<CodeInstruction> original, MethodBase __originalMethod)
{
    MethodInfo explode = AccessTools.Method(typeof(Exploder), "Explode");
    MethodInfo projectile = AccessTools.PropertyGetter(typeof(BraveBehaviour), "projectile");
    MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "ExplodeLocalPlayerProjectile");
    MethodInfo captured = AccessTools.Method(typeof(EtgMultiplayerPlugin), "ExplodeCapturedPlayerProjectile");
    bool antimatter = __originalMethod.DeclaringType == typeof(MatterAntimatterProjectileModifier);
    foreach (CodeInstruction instruction in original)
    {
        if (!instruction.Calls(explode)) { yield return instruction; continue; }
        CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
        // The call's labels and exception blocks move to the new first instruction, so branches
        // that jumped to the call now run the added load first.
        self.labels.AddRange(instruction.labels); self.blocks.AddRange(instruction.blocks); yield return self;
        if (__originalMethod.DeclaringType == typeof(ExplosiveModifier)) yield return new CodeInstruction(OpCodes.Call, projectile);
        yield return new CodeInstruction(OpCodes.Call, antimatter ? captured : replacement);
    }
}

/// <summary>
/// Saves and restores the pending source around the call, so a nested call can't leave a stale
/// source behind. The HandleExplosion postfix normally consumes it before Explode returns.
/// </summary>
public static void ExplodeLocalPlayerProjectile(Vector3 position, ExplosionData data, Vector2 sourceNormal,
    Action onExplosionBegin, bool ignoreQueues, CoreDamageTypes damageTypes, bool ignoreDamageCaps, Projectile projectile)
{
    PlayerExplosionSource saved = pendingPlayerExplosionSource;
    pendingPlayerExplosionSource = CapturePlayerExplosionSource(projectile);
    try { Exploder.Explode(position, data, sourceNormal, onExplosionBegin, ignoreQueues, damageTypes, ignoreDamageCaps); }
    finally { pendingPlayerExplosionSource = saved; }
}

/// <summary>
/// Leaves any pending source as it is when Explode starts, and clears it afterwards whether Explode
/// succeeds or throws. The source argument itself is not read.
/// </summary>
public static void ExplodeCapturedPlayerProjectile(Vector3 position, ExplosionData data, Vector2 sourceNormal,
    Action onExplosionBegin, bool ignoreQueues, CoreDamageTypes damageTypes, bool ignoreDamageCaps, object source)
{
    try { Exploder.Explode(position, data, sourceNormal, onExplosionBegin, ignoreQueues, damageTypes, ignoreDamageCaps); }
    finally { pendingPlayerExplosionSource = null; }
}

/// <summary>
/// Returns null unless a client or host session has started and the projectile is owned by the
/// primary player. That is, only this machine's own shots are attributed. The floor recorded is
/// myFloor on a client and hostFloorCounter on a host.
/// </summary>
private static PlayerExplosionSource CapturePlayerExplosionSource(Projectile projectile)
{
    EtgMultiplayerPlugin instance = Instance;
    if (instance != null && (instance.IsClient || instance.hosting) && instance.sessionStarted && projectile != null
        && GameManager.HasInstance && projectile.Owner is PlayerController
        && projectile.Owner == GameManager.Instance.PrimaryPlayer)
    {
        return new PlayerExplosionSource {
            player = (PlayerController)projectile.Owner, session = instance.wireSessionId, epoch = instance.sessionEpoch,
            floor = instance.IsClient ? instance.myFloor : instance.hostFloorCounter };
    }
    return null;
}

/// <summary>
/// Reads the pending source and then clears it. Freeze is noted when the data is a freeze explosion
/// or the damage types include Ice. It also wraps when only an outer activePlayerExplosionSource
/// exists, handing the wrapper a null source along with the getter and setter for that field.
/// </summary>
private static void PlayerExplosionIteratorPostfix(ExplosionData data, CoreDamageTypes damageTypes, ref IEnumerator __result)
{
    PlayerExplosionSource source = pendingPlayerExplosionSource;
    pendingPlayerExplosionSource = null;
    if (source == null && activePlayerExplosionSource == null) return;
    if (source != null) source.capturesFreeze = data.isFreezeExplosion || (damageTypes & CoreDamageTypes.Ice) != 0;
    __result = new ScopedNativeIterator<PlayerExplosionSource>(__result, source,
        () => activePlayerExplosionSource,
        value => { activePlayerExplosionSource = value; },
        null);
}

/// <summary>
/// A source is stale if the session id, epoch or floor has changed since capture, or if the primary
/// player is a different object. The hooks below then act on a stale source as if there were none.
/// </summary>
private bool PlayerExplosionSourceCurrent(PlayerExplosionSource source)
{
    return source != null && (IsClient || hosting) && sessionStarted && source.session == wireSessionId
        && source.epoch == sessionEpoch && source.floor == (IsClient ? myFloor : hostFloorCounter)
        && source.player != null && GameManager.HasInstance && object.ReferenceEquals(source.player, GameManager.Instance.PrimaryPlayer);
}

/// <summary>
/// On a client with a current source, the first NetworkEnemyReplica found walking up from the actor
/// gives the engaged state. If no replica is found, or the case doesn't apply, the local
/// HasBeenEngaged flag is used.
/// </summary>
public static bool PlayerExplosionEnemyEngaged(AIActor actor)
{
    EtgMultiplayerPlugin instance = Instance;
    if (instance != null && instance.IsClient && instance.PlayerExplosionSourceCurrent(activePlayerExplosionSource))
    {
        // Layered controllers map back to their replica through the parent chain.
        for (Transform cursor = actor.transform; cursor != null; cursor = cursor.parent)
        {
            NetworkEnemyReplica replica = cursor.GetComponent<NetworkEnemyReplica>();
            if (replica != null) return replica.engaged;
        }
    }
    return actor.HasBeenEngaged;
}

public static void ApplyPlayerExplosionDamage(HealthHaver health, float damage, Vector2 direction,
    string sourceName, CoreDamageTypes damageTypes, DamageCategory damageCategory,
    bool ignoreInvulnerabilityFrames, PixelCollider hitPixelCollider, bool ignoreDamageCaps)
{
    EtgMultiplayerPlugin instance = Instance;
    object pendingEffect = null;
    // A client passes the hit to BeforeEnemyDamage with hit kind 4. If that returns false, the
    // damage is not applied here. If it returns true, the hit falls through to a plain ApplyDamage
    // below.
    if (instance != null && instance.IsClient && instance.PlayerExplosionSourceCurrent(activePlayerExplosionSource))
    {
        if (!instance.BeforeEnemyDamage(health, damage, direction, sourceName, damageTypes,
                damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps,
                (byte)4, ref pendingEffect, 0f)) return;
    }
    // On the host, the attribution slot is 0 while damage applies, matching the host slot in
    // LocalPlayerItemPoofSlot. It is restored afterwards, even if ApplyDamage throws.
    if (instance != null && instance.hosting && instance.PlayerExplosionSourceCurrent(activePlayerExplosionSource))
    {
        int savedSlot = instance.applyingEffectAttributionSlot;
        instance.applyingEffectAttributionSlot = 0;
        try { health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps); }
        finally { instance.applyingEffectAttributionSlot = savedSlot; }
    }
    else
    {
        health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps);
    }
}

/// <summary>
/// Holds a hit only when the packet's byte 6 is 4 with its two low bits ignored, and the active
/// source involves freeze. For example, 5 &amp; 252 = 4 is held, while 8 is not. A held hit is
/// added to source.hits for the finalizer to send, and true tells the caller it has been taken.
/// </summary>
private bool HoldPlayerExplosionHit(int id, byte[] packet, PendingEnemyHit pending)
{
    PlayerExplosionSource source = activePlayerExplosionSource;
    if ((packet[6] & 252) != 4 || source == null || !source.capturesFreeze) return false;
    if (source.hits == null) source.hits = new List<DevolverHit>();
    source.hits.Add(new DevolverHit { id = id, packet = packet, pending = pending });
    return true;
}

/// <summary>
/// Runs after every MoveNext step of the explosion iterator. It takes the held hits off the source
/// before sending, so each hit is sent only once. Hits that got freeze effects have their packet
/// rebuilt first.
/// </summary>
public static Exception PlayerExplosionMoveNextFinalizer(Exception __exception)
{
    PlayerExplosionSource source = activePlayerExplosionSource;
    if (source == null || source.hits == null) return __exception;
    List<DevolverHit> hits = source.hits;
    source.hits = null;
    EtgMultiplayerPlugin instance = Instance;
    if (instance == null) return __exception;
    try
    {
        foreach (DevolverHit hit in hits)
        {
            if (hit.effects != null) hit.pending.packet = instance.WrapWorldPacket(BuildFreezeHitPacket(hit, 4), false);
            instance.SendTo(hit.pending.packet, instance.manualPeer);
        }
    }
    catch (Exception) { if (__exception == null) throw; }
    return __exception;
}

/// <summary>
/// The special handling applies only to freeze effects on an AIActor under a current source.
/// Anything else is applied normally.
/// </summary>
public static void ApplyPlayerExplosionFreeze(GameActor actor, GameActorEffect effect,
    float sourcePartialAmount, Projectile sourceProjectile)
{
    EtgMultiplayerPlugin instance = Instance;
    GameActorFreezeEffect freeze = effect as GameActorFreezeEffect;
    if (instance == null || freeze == null || !(actor is AIActor)
        || !instance.PlayerExplosionSourceCurrent(activePlayerExplosionSource))
    { actor.ApplyEffect(effect, sourcePartialAmount, sourceProjectile); return; }
    // On the host, the freeze is applied with applyingFreezeHitSlot set to 0, the same slot scheme
    // used for damage.
    if (!instance.IsClient)
    {
        int savedSlot = instance.applyingFreezeHitSlot;
        instance.applyingFreezeHitSlot = 0;
        try { actor.ApplyEffect(effect, sourcePartialAmount, sourceProjectile); }
        finally { instance.applyingFreezeHitSlot = savedSlot; }
        return;
    }
    int enemyId; EnemyState state;
    // An enemy that isn't tracked, or is tracked on another floor, is frozen locally as usual.
    if (!instance.TryFindEnemy(actor.healthHaver, out enemyId, out state) || state.floor != instance.myFloor)
    { actor.ApplyEffect(effect, sourcePartialAmount, sourceProjectile); return; }
    FreezeEffectSource source;
    // If the freeze can't be described for the wire, it is logged and dropped. It is neither
    // applied nor sent.
    if (!TryDescribeFreezeEffect(freeze, out source))
    { instance.LogBoth("Explosion freeze source unresolved: " + freeze.effectIdentifier); return; }
    PlayerExplosionSource owner = activePlayerExplosionSource;
    DevolverHit hit = null;
    // Searches from the newest hit for one already held for this enemy that has no effects yet, so
    // the freeze joins the hit its damage created.
    if (owner.hits != null)
        for (int i = owner.hits.Count - 1; i >= 0; --i)
            if (owner.hits[i].id == enemyId && owner.hits[i].effects == null) { hit = owner.hits[i]; break; }
    if (hit == null)
    {
        int before = owner.hits == null ? 0 : owner.hits.Count;
        // With no such hit, a zero-damage kind-4 hit is queued. A new entry in owner.hits shows
        // HoldPlayerExplosionHit kept it. If nothing was added, the freeze is dropped.
        instance.QueueEnemyHit(enemyId, state, 0f, Vector2.zero, (CoreDamageTypes)0, (DamageCategory)0,
            false, null, false, 4, 0f);
        if (owner.hits == null || owner.hits.Count == before) return;
        hit = owner.hits[before];
    }
    // On this client path the freeze is not applied locally. It travels as kind 1 in the held
    // hit's packet, which the finalizer sends.
    hit.effects = new List<FreezeHitAction> { new FreezeHitAction {
        kind = 1, source = source, amount = freeze.FreezeAmount, @partial = sourcePartialAmount } };
}

private void InstallPlayerInstantEffectDamageHooks(Harmony harmony)
{
    // The ApplyActionToNearbyEnemies callbacks are separate methods loaded with ldftn, so they
    // have to be patched alongside MoveNext.
    MethodInfo moveNext = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(InstantProjectileEffectModifier), "Start"));
    HarmonyMethod transpiler = new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerInstantEffectTranspiler");
    // The compiler's synthesized closure names are not a stable public contract; match by signature.
    foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(moveNext))
    {
        if (instruction.opcode != OpCodes.Ldftn) continue;
        MethodInfo nested = instruction.operand as MethodInfo;
        // Only (AIActor, float) targets match the callback type passed to
        // ApplyActionToNearbyEnemies. Other ldftn targets are skipped.
        ParameterInfo[] parameters = nested.GetParameters();
        if (parameters.Length == 2 && parameters[0].ParameterType == typeof(AIActor)
            && parameters[1].ParameterType == typeof(float)) harmony.Patch(nested, transpiler: transpiler);
    }
    harmony.Patch(moveNext, transpiler: transpiler);
}

/// <summary>
/// Instance calls to ApplyActionToNearbyEnemies and ApplyDamage become static helper calls. The
/// receiver and arguments already on the stack become the helper's first parameters, and the
/// modifier is pushed last.
/// </summary>
public static IEnumerable<CodeInstruction> PlayerInstantEffectTranspiler(
    IEnumerable<CodeInstruction> original, MethodBase __originalMethod)
{
    MethodInfo query = AccessTools.Method(typeof(RoomHandler), "ApplyActionToNearbyEnemies",
        new Type[] { typeof(Vector2), typeof(float), typeof(Action<AIActor, float>) });
    MethodInfo damage = AccessTools.Method(typeof(HealthHaver), "ApplyDamage",
        new Type[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes),
            typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) });
    FieldInfo modifier = null;
    // Inside a callback or iterator class, this is not the modifier, so the field of that type is
    // loaded from this. If several match, the last one wins.
    if (__originalMethod.DeclaringType != typeof(InstantProjectileEffectModifier))
        foreach (FieldInfo field in __originalMethod.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (field.FieldType == typeof(InstantProjectileEffectModifier)) modifier = field;
    foreach (CodeInstruction instruction in original)
    {
        string helper = !instruction.Calls(query) ? (!instruction.Calls(damage) ? null : "ApplyPlayerInstantEffectDamage")
            : "PlayerInstantEffectEnemyAction";
        if (helper == null) { yield return instruction; continue; }
        CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
        self.labels.AddRange(instruction.labels); self.blocks.AddRange(instruction.blocks); yield return self;
        if (modifier != null) yield return new CodeInstruction(OpCodes.Ldfld, modifier);
        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), helper));
    }
}

/// <summary>
/// Without an owning projectile, the original room query runs, or nothing runs if the room is null.
/// </summary>
public static void PlayerInstantEffectEnemyAction(RoomHandler room, Vector2 position, float radius,
    Action<AIActor, float> action, InstantProjectileEffectModifier modifier)
{
    Projectile projectile = modifier == null ? null : modifier.projectile;
    if (projectile == null) { if (room != null) room.ApplyActionToNearbyEnemies(position, radius, action); return; }
    PlayerProjectileNearbyEnemyAction(room, position, radius, action, projectile);
}

/// <summary>
/// Works like ApplyPlayerExplosionDamage but uses hit kind 32. It checks ownership straight on the
/// modifier's projectile, with no captured source, session, epoch or floor check.
/// </summary>
public static void ApplyPlayerInstantEffectDamage(HealthHaver health, float damage, Vector2 direction,
    string sourceName, CoreDamageTypes damageTypes, DamageCategory damageCategory,
    bool ignoreInvulnerabilityFrames, PixelCollider hitPixelCollider, bool ignoreDamageCaps,
    InstantProjectileEffectModifier modifier)
{
    EtgMultiplayerPlugin instance = Instance;
    Projectile projectile = modifier == null ? null : modifier.projectile;
    object pendingEffect = null;
    if (instance != null && instance.IsClient && instance.sessionStarted && projectile != null
        && GameManager.HasInstance && projectile.Owner is PlayerController
        && projectile.Owner == GameManager.Instance.PrimaryPlayer)
    {
        if (!instance.BeforeEnemyDamage(health, damage, direction, sourceName, damageTypes,
                damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps,
                (byte)32, ref pendingEffect, 0f)) return;
    }
    if (instance != null && instance.hosting && instance.sessionStarted && projectile != null
        && GameManager.HasInstance && projectile.Owner is PlayerController
        && projectile.Owner == GameManager.Instance.PrimaryPlayer)
    {
        int savedSlot = instance.applyingEffectAttributionSlot;
        instance.applyingEffectAttributionSlot = 0;
        try { health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps); }
        finally { instance.applyingEffectAttributionSlot = savedSlot; }
    }
    else
    {
        health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps);
    }
}

/// <summary>
/// Clearing the caches and the ready flag first means a reinstall starts fresh. The flag is set
/// again only after the patch succeeds, and a missing target throws to the caller.
/// </summary>
private void InstallPlayerItemPoofHooks(Harmony harmony)
{
    playerItemPoofHooksReady = false;
    playerItemPoofFields.Clear();
    playerItemPoofPrefabs.Clear();
    playerItemPoofLookupFailure.Clear();
    MethodInfo target = AccessTools.Method(typeof(GameActor), "PlayEffectOnActor",
        new Type[] { typeof(GameObject), typeof(Vector3), typeof(bool), typeof(bool), typeof(bool) });
    if (target == null) throw new MissingMemberException("GameActor.PlayEffectOnActor(GameObject,Vector3,bool,bool,bool)");
    playerItemPoofEffectMethod = target;
    harmony.Patch(target, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerItemPoofPostfix"));
    playerItemPoofHooksReady = true;
    LogBoth("[item-poof] hooks ready target=" + target.Name);
}

/// <summary>
/// Only detached, non-hitbox effects on the primary player are recorded, and only by a host or a
/// client with a slot above 0. The position comes from the spawned instance, and any failure is
/// logged instead of thrown.
/// </summary>
public static void PlayerItemPoofPostfix(GameActor __instance, GameObject effect, bool attached, bool useHitbox, GameObject __result)
{
    if (attached || useHitbox) return;
    EtgMultiplayerPlugin instance = Instance;
    if (instance == null || !playerItemPoofHooksReady || !instance.sessionStarted) return;
    if (!instance.hosting && !instance.IsClient) return;
    if (instance.IsClient && instance.mySlot <= 0) return;
    GameManager manager = GameManager.Instance;
    if (manager == null || manager.PrimaryPlayer == null || !object.ReferenceEquals(manager.PrimaryPlayer, __instance)) return;
    try { instance.CapturePlayerItemPoof(__instance, effect, __result.transform.position); }
    catch (Exception e) { instance.PlayerItemPoofLog("capture failed: " + e.Message); }
}

/// <summary>
/// The item id and field are checked before the queue is trimmed, so effects that match no item
/// never push out queued records.
/// </summary>
private void CapturePlayerItemPoof(GameActor actor, GameObject effect, Vector3 position)
{
    PlayerController player = actor as PlayerController;
    if (player == null || effect == null) return;
    int itemId; string field;
    if (!PlayerItemPoofIdentify(player, effect, out itemId, out field)) { playerItemPoofUnidentified++; return; }
    if (playerItemPoofQueue.Count >= 32) { playerItemPoofQueue.Dequeue(); playerItemPoofQueueFull++; }
    PlayerItemPoofWire.Record record = new PlayerItemPoofWire.Record();
    record.itemId = (uint)itemId;
    record.eventSeq = ++playerItemPoofNextSeq;
    record.field = field;
    record.x = position.x;
    record.y = position.y;
    record.z = position.z;
    if (!PlayerItemPoofWire.ValidRecord(record)) { playerItemPoofUnidentified++; return; }
    playerItemPoofQueue.Enqueue(record);
    playerItemPoofCaptured++;
    PlayerItemPoofLog("capture item=" + itemId + " field=" + field + " seq=" + record.eventSeq
        + " at=" + record.x.ToString("0.000") + "," + record.y.ToString("0.000"));
}

/// <summary>
/// Passive items are checked before active ones, and the first item whose listed field holds this
/// exact effect object wins.
/// </summary>
private static bool PlayerItemPoofIdentify(PlayerController player, GameObject effect, out int itemId, out string field)
{
    itemId = 0;
    field = null;
    if (player.passiveItems != null)
        for (int i = 0; i < player.passiveItems.Count; i++)
        {
            PassiveItem item = player.passiveItems[i];
            if (item != null && PlayerItemPoofMatch(item, effect, out field)) { itemId = PlayerItemPoofId(item); return itemId > 0; }
        }
    if (player.activeItems != null)
        for (int i = 0; i < player.activeItems.Count; i++)
        {
            PlayerItem item = player.activeItems[i];
            if (item != null && PlayerItemPoofMatch(item, effect, out field)) { itemId = PlayerItemPoofId(item); return itemId > 0; }
        }
    field = null;
    return false;
}

private static int PlayerItemPoofId(PickupObject item)
{
    return item.PickupObjectId <= 0 ? 0 : item.PickupObjectId;
}

/// <summary>
/// The field list is built once per item id from reflection and then reused. Matching is by object
/// reference, so an effect copied from the prefab would not match.
/// </summary>
private static bool PlayerItemPoofMatch(PickupObject item, GameObject effect, out string field)
{
    field = null;
    string[] names;
    if (!playerItemPoofSources.TryGetValue(item.GetType(), out names)) return false;
    int itemId = PlayerItemPoofId(item);
    if (itemId <= 0) return false;
    KeyValuePair<string, FieldInfo>[] fields;
    if (!playerItemPoofFields.TryGetValue(itemId, out fields))
    {
        List<KeyValuePair<string, FieldInfo>> found = new List<KeyValuePair<string, FieldInfo>>();
        foreach (FieldInfo candidate in item.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (candidate.FieldType == typeof(GameObject) && Array.IndexOf(names, candidate.Name) >= 0)
                found.Add(new KeyValuePair<string, FieldInfo>(candidate.Name, candidate));
        fields = found.ToArray();
        playerItemPoofFields[itemId] = fields;
    }
    for (int i = 0; i < fields.Length; i++)
    {
        GameObject value;
        try { value = fields[i].Value.GetValue(item) as GameObject; }
        catch (Exception) { continue; }
        if (value != null && object.ReferenceEquals(value, effect)) { field = fields[i].Key; return true; }
    }
    return false;
}

/// <summary>
/// Finds the prefab behind an (itemId, field) pair from the pickup database. It accepts only fields
/// listed for that item's type, and caches both hits and misses. An empty field counts as a miss.
/// </summary>
private static GameObject PlayerItemPoofPrefab(int itemId, string field)
{
    KeyValuePair<int, string> key = new KeyValuePair<int, string>(itemId, field);
    GameObject prefab;
    if (playerItemPoofPrefabs.TryGetValue(key, out prefab)) return prefab;
    if (playerItemPoofLookupFailure.ContainsKey(key)) return null;
    GameObject found = null;
    try
    {
        PickupObject item = PickupObjectDatabase.GetById(itemId);
        string[] names;
        if (item != null && playerItemPoofSources.TryGetValue(item.GetType(), out names) && Array.IndexOf(names, field) >= 0)
        {
            FieldInfo info = item.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
            if (info != null && info.FieldType == typeof(GameObject)) found = info.GetValue(item) as GameObject;
        }
    }
    catch (Exception e)
    {
        playerItemPoofLookupFailure[key] = e.GetType().Name;
        return null;
    }
    if (found == null) { playerItemPoofLookupFailure[key] = "field " + field + " empty"; return null; }
    playerItemPoofPrefabs[key] = found;
    return found;
}

/// <summary>
/// The host always counts as slot 0, and a client uses its own assigned slot.
/// </summary>
private int LocalPlayerItemPoofSlot()
{
    return IsClient ? mySlot : 0;
}
}
}
