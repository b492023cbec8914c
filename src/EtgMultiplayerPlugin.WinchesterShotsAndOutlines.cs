/*
 * Holds several independent parts of the multiplayer plugin. NPC Winchester shots are recorded by
 * a Harmony postfix into the matching game record, snapshotted, written and read as fixed 45-byte
 * records, and restored on resync either by reusing live projectiles or by spawning new ones. The
 * Number Two companion bonus is rerouted through NumberTwoActive by a transpiler, and
 * TickNumberTwo recalculates stats when its answer changes. Old King death and retirement are
 * traced through counters keyed by the actor's instance id. Remote player outlines are created,
 * toggled and released per slot with CPU timing statistics, and packet completeness checks finish
 * the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Globalization;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {

    /// <summary>
    /// Enemy GUID compared with AIActor.EnemyGuid; every Old King observer and the death prefix
    /// ignore actors that do not match it.
    /// </summary>
    const string OldKingGuid = "5729c8b5ffa7415bb3d01205663a33ef";
    /// <summary>
    /// The three names below must all match the live actor's sprite collection, animation library
    /// and throne prefab for ObserveOldKingActor to mark the identity as bound.
    /// </summary>
    const string OldKingCollectionName = "Boss_Old_Bullet_King_Collection";
    const string OldKingAnimationName = "Boss_Old_Bullet_King_Animation";
    const string OldKingThroneName = "OldBulletKingThrone";

    /// <summary>
    /// Synergy that turns the Number Two bonus on by itself; NumberTwoActive tests it before any
    /// session or team-wipe logic.
    /// </summary>
    const CustomSynergyType NumberTwoSynergy = (CustomSynergyType)209;

    /// <summary>
    /// Last player and active state passed to RecalculateStats, so TickNumberTwo only recalculates
    /// when one of them changes.
    /// </summary>
    private PlayerController numberTwoPlayer;
    private bool numberTwoActive;

    /// <summary>
    /// Separate Harmony instance with a unique id, so a failed install can unpatch only its own
    /// patches; being non-null also marks the hooks as installed.
    /// </summary>
    private static Harmony oldKingHarmony;
    /// <summary>
    /// Static, so the cap of four bind logs holds across plugin instances.
    /// </summary>
    private static int oldKingBindLogs;
    internal int oldKingDeathEntries;
    internal int oldKingDeathRetirements;
    internal bool oldKingIdentityBound;
    /// <summary>
    /// GameObject instance id of the Old King seen at replay; zero means nothing is tracked, and a
    /// retirement clears it back to zero.
    /// </summary>
    internal int oldKingTrackedToken;
    internal int oldKingLedgerBegunAtDeath;
    internal int oldKingActiveAtRetire;
    internal int oldKingLedgerDisposedAtDeath;
    internal int oldKingLedgerDisposedAtRetire;
    internal int oldKingLedgerMismatchesAtRetire;
    internal bool oldKingRetireTokenMatched;
    internal string oldKingDeathLastPhase;
    internal string oldKingRetireReason;

    /// <summary>
    /// Keyed by player slot; at most one outline record per slot.
    /// </summary>
    private readonly Dictionary<int, RemoteOutline> remoteOutlines = new Dictionary<int, RemoteOutline>();
    /// <summary>
    /// Ring buffer of the last 512 warm-frame outline timings in milliseconds; outlineCpuCursor is
    /// the next write index and outlineCpuCount the number of filled entries.
    /// </summary>
    private readonly float[] outlineCpuMs = new float[512];
    private long outlineCreated;
    private long outlineReleased;
    private long outlineToggles;
    private long outlineForeignSkipped;
    private long outlineUnavailable;
    private long outlineRebinds;
    private long outlineMissingChild;
    private long outlineEeveeSkipped;
    private int outlineSpritesLive;
    private int outlineCpuCount;
    private int outlineCpuCursor;
    private int outlineCpuOver;
    private long outlineFrames;
    private long outlineCpuOverAll;
    private long outlineColdFrames;
    private float outlineCpuWorstMs;
    private float outlineCreateWorstMs;
    private bool outlineCreatedThisFrame;

    /// <summary>
    /// Adds a postfix to PostShootProjectileModifier.PostProcessProjectile(Projectile) so each
    /// projectile a modified gun fires passes through NpcWinchesterShotFired.
    /// </summary>
    void InstallNpcWinchesterShotHooks(Harmony harmony) {
        harmony.Patch(AccessTools.Method(typeof(PostShootProjectileModifier), "PostProcessProjectile",
                                          new[]{typeof(Projectile)}), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                                          "NpcWinchesterShotFired"));
    }

    /// <summary>
    /// Runs for every gun that has the modifier, so it returns unless the gun belongs to a tracked
    /// NPC Winchester game and a session is running.
    /// </summary>
    public static void NpcWinchesterShotFired(PostShootProjectileModifier __instance, Projectile obj) {
        EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
        Gun gun = __instance.GetComponent<Gun>();
        if (plugin == null || !plugin.sessionStarted || obj == null || gun == null) { return; }
        NpcWinchesterGame record = plugin.npcWinchesterGames.Find(delegate(NpcWinchesterGame candidate) {
            return candidate.gun != null && candidate.gun == gun;
        });
        if (record == null) { return; }
        // The last flag is true when the new projectile is the gun's LastProjectile at the moment
        // it is fired.
        record.shotsInFlight.Add(new NpcWinchesterShot { projectile = obj, last = obj == record.gun.LastProjectile,
                                                          position = obj.transform.position });
        record.lastProjectile = obj;
        obj.PossibleSourceGun = gun;
        // While client recovery is blocked the shot is still recorded but hidden, so it can be
        // restored or reused later without being shown.
        if (plugin.ClientRecoveryBlocked) { obj.gameObject.SetActive(false); }
    }

    /// <summary>
    /// Builds detached snapshots rather than returning the live records: destroyed projectiles are
    /// skipped, bounces default to 0 without a BounceProjModifier, and last is recomputed from
    /// game.lastProjectile instead of copying the stored flag.
    /// </summary>
    List<NpcWinchesterShot> CaptureNpcWinchesterShots(NpcWinchesterGame game) {
        List<NpcWinchesterShot> result = new List<NpcWinchesterShot>();
        foreach (NpcWinchesterShot shot in game.shotsInFlight) {
            Projectile projectile = shot.projectile;
            if (projectile == null) { continue; }
            BounceProjModifier bounce = projectile.GetComponent<BounceProjModifier>();
            NpcWinchesterShot snapshot = new NpcWinchesterShot {
                gunIndex = game.gunIndex,
                bounces = bounce == null ? 0 : bounce.numberOfBounces,
                last = game.lastProjectile == projectile,
                position = projectile.transform.position, direction = projectile.Direction,
                speed = projectile.Speed, distance = projectile.GetElapsedDistance(),
                rotation = projectile.transform.eulerAngles.z, range = projectile.baseData.range
            };
            result.Add(snapshot);
        }
        return result;
    }

    /// <summary>
    /// Writes a count, then 45 bytes per shot: two ints (8), a bool (1), position (12), direction
    /// (8) and four floats (16). The field order must match ReadNpcWinchesterShots exactly.
    /// </summary>
    static void WriteNpcWinchesterShots(BinaryWriter writer, List<NpcWinchesterShot> shots) {
        writer.Write(shots.Count);
        foreach (NpcWinchesterShot shot in shots) {
            writer.Write(shot.gunIndex); writer.Write(shot.bounces); writer.Write(shot.last);
            writer.Write(shot.position.x); writer.Write(shot.position.y); writer.Write(shot.position.z);
            writer.Write(shot.direction.x); writer.Write(shot.direction.y); writer.Write(shot.speed);
            writer.Write(shot.distance); writer.Write(shot.rotation); writer.Write(shot.range);
        }
    }

    static List<NpcWinchesterShot> ReadNpcWinchesterShots(BinaryReader reader) {
        List<NpcWinchesterShot> result = new List<NpcWinchesterShot>();
        int count = reader.ReadInt32();
        // The count must be between 0 and 251 and must fit in the bytes left at 45 per record;
        // with 100 bytes remaining, for example, at most 2 records are accepted, so a corrupt
        // count cannot drive a large allocation or read past the end.
        RequireRecovery(count >= 0 && count <= 251 && count <= (reader.BaseStream.Length - reader.BaseStream.Position) / 45L,
                        "Invalid Winchester shot count.");
        for (int i = 0; i < count; i++) {
            NpcWinchesterShot shot = new NpcWinchesterShot { gunIndex = reader.ReadInt32(), bounces = reader.ReadInt32(),
                last = reader.ReadBoolean(), position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                direction = new Vector2(reader.ReadSingle(), reader.ReadSingle()), speed = reader.ReadSingle(),
                distance = reader.ReadSingle(), rotation = reader.ReadSingle(), range = reader.ReadSingle() };
            // Each record must have gunIndex of at least -1, between 0 and 10 bounces, only finite
            // floats, non-negative speed and distance, and a positive range.
            RequireRecovery(shot.gunIndex >= -1 && shot.bounces >= 0 && shot.bounces <= 10 &&
                            IsFinite(shot.position.x) && IsFinite(shot.position.y) && IsFinite(shot.position.z) &&
                            IsFinite(shot.direction.x) && IsFinite(shot.direction.y) && IsFinite(shot.speed) && shot.speed >= 0f &&
                            IsFinite(shot.distance) && shot.distance >= 0f && IsFinite(shot.rotation) && IsFinite(shot.range) && shot.range > 0f,
                            "Invalid Winchester shot record.");
            result.Add(shot);
        }
        // At most one shot may carry the last flag, because RecreateNpcWinchesterShots makes the
        // flagged shot the gun's last projectile.
        RequireRecovery(result.FindAll(delegate(NpcWinchesterShot shot) { return shot.last; }).Count <= 1,
                        "Multiple Winchester last shots.");
        return result;
    }

    // Reuse the shots already alive when ready resyncs. Duplicating
    // a live projectile would double tracking, bounce ownership, and particles.
    static void RestoreNpcWinchesterShots(NpcWinchesterGame game, NpcWinchesterGame previous, ClientJournalRestore restore) {
        // Only previous shots whose projectile and GameObject are still alive can be reused.
        List<NpcWinchesterShot> reusable = new List<NpcWinchesterShot>();
        if (previous != null) {
            foreach (NpcWinchesterShot old in previous.shotsInFlight) {
                if (old.projectile != null && old.projectile.gameObject != null) { reusable.Add(old); }
            }
        }
        // The previous last projectile is carried over only if it still exists; otherwise it is
        // cleared, and recreation may set it again.
        game.lastProjectile = previous != null && previous.lastProjectile != null && previous.lastProjectile.gameObject != null ? previous.lastProjectile : null;
        // If any live shot remains, the whole received list is replaced by the live shots;
        // received snapshots are spawned only when nothing survived.
        if (reusable.Count == 0) {
            RecreateNpcWinchesterShots(game, restore);
        } else {
            game.shotsInFlight = reusable;
        }
        // Writes the chosen last projectile into the gun controller's field by reflection, so the
        // controller and the game record agree.
        if (game.gun != null) { NpcWinchesterLastProjectile.SetValue(game.gun.GetComponent<ArtfulDodgerGunController>(), game.lastProjectile); }
    }

    /// <summary>
    /// Private elapsed-distance field on Projectile; restored shots write the saved distance into
    /// it so they keep the range they have already used.
    /// </summary>
    private static readonly FieldInfo NpcWinchesterShotDistance = typeof(Projectile).GetField("m_distance", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo NpcWinchesterLastProjectile;

    /// <summary>
    /// Spawns one projectile from the gun's prefab per snapshot. Owner and Shooter come from
    /// restore.player before Start runs, and the saved bounces, range, speed, direction and
    /// distance are applied after it. Each clone is added to restore.created. Returns without
    /// changes if the game has no controller.
    /// </summary>
    static void RecreateNpcWinchesterShots(NpcWinchesterGame game, ClientJournalRestore restore) {
        if (game.controller == null) { return; }
        foreach (NpcWinchesterShot shot in game.shotsInFlight) {
            Projectile prefab = NpcWinchesterShotPrefab(game.gun);
            // A missing prefab or a failed spawn is passed to RequireRecovery as a false
            // condition, with a message naming which step failed.
            RequireRecovery(prefab != null && prefab.gameObject != null, "Winchester projectile prefab is unavailable.");
            GameObject clone = SpawnManager.SpawnProjectile(prefab.gameObject, shot.position,
                                                             Quaternion.Euler(0f, 0f, shot.rotation), true);
            Projectile projectile = clone == null ? null : clone.GetComponent<Projectile>();
            RequireRecovery(projectile != null, "Winchester projectile could not be created.");
            projectile.Owner = restore.player;
            projectile.Shooter = restore.player.specRigidbody;
            projectile.PossibleSourceGun = game.gun;
            projectile.Start();
            BounceProjModifier bounce = clone.GetComponent<BounceProjModifier>();
            if (bounce != null) { bounce.numberOfBounces = shot.bounces; }
            projectile.baseData.range = shot.range;
            projectile.Speed = shot.speed;
            projectile.SendInDirection(shot.direction, false, true);
            NpcWinchesterShotDistance.SetValue(projectile, shot.distance);
            // Clones stay inactive while client recovery is blocked, matching how
            // NpcWinchesterShotFired treats live shots.
            if (Instance != null && Instance.ClientRecoveryBlocked) { clone.SetActive(false); }
            shot.projectile = projectile;
            restore.created.Add(clone);
        }
        game.lastProjectile = null;
        // The reader allows at most one flagged shot, so at most one projectile becomes the last
        // one.
        foreach (NpcWinchesterShot shot in game.shotsInFlight) { if (shot.last) { game.lastProjectile = shot.projectile; } }
    }

    /// <summary>
    /// Falls back to the pickup with id 251 from PickupObjectDatabase when the given gun or its
    /// default module is missing; returns null if that lookup yields no gun or module.
    /// </summary>
    static Projectile NpcWinchesterShotPrefab(Gun gun) {
        if (gun == null || gun.DefaultModule == null) { gun = PickupObjectDatabase.GetById(251) as Gun; }
        ProjectileModule module = gun == null ? null : gun.DefaultModule;
        return module == null ? null : module.GetCurrentProjectile();
    }

    /// <summary>
    /// During a session, for the primary player on a client in slot above 0 or on the host: the
    /// synergy gives true, duel suppression gives false, and otherwise the result is whether that
    /// side's team is wiped. A client in slot 2 without the synergy and without suppression returns
    /// CoopTeamWiped(2); the host uses slot 0.
    /// </summary>
    public static bool NumberTwoActive(PlayerController owner) {
        GameManager gm = GameManager.Instance;
        EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
        if (plugin != null && plugin.sessionStarted && gm.PrimaryPlayer == owner &&
            (plugin.IsClient ? plugin.mySlot > 0 : plugin.hosting)) {
            if (owner.HasActiveBonusSynergy(NumberTwoSynergy, false)) { return true; }
            bool suppressed = false;
            plugin.CheckNumberTwoDuelSuppression(ref suppressed);
            if (suppressed) { return false; }
            return plugin.CoopTeamWiped(plugin.IsClient ? plugin.mySlot : 0);
        }
        // Outside that branch, including before a session starts, the result is true in single
        // player or when the primary player is dead, and otherwise depends on the synergy.
        if (gm.CurrentGameType == GameManager.GameType.SINGLE_PLAYER) { return true; }
        if (gm.PrimaryPlayer.healthHaver != null && gm.PrimaryPlayer.healthHaver.IsDead) { return true; }
        return owner.HasActiveBonusSynergy(NumberTwoSynergy, false);
    }

    /// <summary>
    /// Finds the first call to the CurrentGameType getter and the first
    /// HasActiveBonusSynergy(CustomSynergyType, bool) call after it. It removes everything from the
    /// instruction just before the getter through that call, and puts in its place ldarg.1 followed
    /// by a call to NumberTwoActive. Both calls must be present in that order, or the indices
    /// become negative and the list operations throw. Argument 1 of the patched method must be the
    /// player that the removed code tested.
    /// </summary>
    public static IEnumerable<CodeInstruction> NumberTwoStatsTranspiler(
            IEnumerable<CodeInstruction> original) {
        List<CodeInstruction> code = new List<CodeInstruction>(original);
        int branch = code.FindIndex(instruction =>
            instruction.Calls(AccessTools.PropertyGetter(typeof(GameManager), "CurrentGameType")));
        int synergy = code.FindIndex(branch, instruction =>
            instruction.Calls(AccessTools.Method(typeof(PlayerController), "HasActiveBonusSynergy",
                new[] { typeof(CustomSynergyType), typeof(bool) })));
        int start = branch - 1;
        // Copying the first removed instruction keeps its labels and exception blocks, so branches
        // that jumped to the start of the removed range now land on the new load.
        CodeInstruction load = new CodeInstruction(code[start]) { opcode = OpCodes.Ldarg_1, operand = null };
        code.RemoveRange(start, synergy - start + 1);
        code.InsertRange(start, new[] { load,
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "NumberTwoActive")) });
        return code;
    }

    /// <summary>
    /// Requires a CoopPassiveItem among the primary player's passives and otherwise forgets the
    /// cached player. With the item present, stats are recalculated only when the player or
    /// NumberTwoActive's answer differs from the cached values.
    /// </summary>
    void TickNumberTwo() {
        PlayerController player = GameManager.Instance.PrimaryPlayer;
        if (player == null || player.stats == null) { numberTwoPlayer = null; return; }
        bool has = false;
        foreach (PassiveItem item in player.passiveItems) {
            if (item is CoopPassiveItem) { has = true; break; }
        }
        if (!has) { numberTwoPlayer = null; return; }
        bool active = NumberTwoActive(player);
        if (numberTwoPlayer != player || numberTwoActive != active) {
            numberTwoPlayer = player;
            numberTwoActive = active;
            player.stats.RecalculateStats(player, false, false);
        }
    }

    /// <summary>
    /// Installs at most once. On any exception it unpatches whatever the private instance already
    /// applied and resets it to null, so a later call can try again. The count of installed patches
    /// and any missing or failed targets are logged.
    /// </summary>
    void EnsureOldKingPresentationHooks(Harmony harmony) {
        if (oldKingHarmony != null || harmony == null) { return; }
        try {
            StringBuilder detail = new StringBuilder();
            int installed = 0;
            oldKingHarmony = new Harmony("etgm.oldking.presentation." + Guid.NewGuid().ToString("N"));
            // A prefix only, so the death controller's own OnBossDeath still runs after the
            // counter and log.
            installed += InstallOldKingPatch(AccessTools.Method(typeof(BulletKingDeathController), "OnBossDeath", new[]{typeof(Vector2)}),
                                             OldKingStatic("OldKingDeathEntryPrefix"), null, "BulletKingDeathController.OnBossDeath", detail);
            LogBoth("OLDKING-HOOK installed=" + installed + " detail=" + detail);
        } catch (Exception e) {
            try { if (oldKingHarmony != null) { oldKingHarmony.UnpatchSelf(); } }
            catch (Exception) { }
            oldKingHarmony = null;
            LogBoth("OLDKING-HOOK installed=0 error=" + e.GetType().Name + ":" + e.Message);
        }
    }

    /// <summary>
    /// Client side only: records the Old King's instance id as the tracked token and snapshots the
    /// ledger's begun and disposed counts, so the retirement can later report how many visuals were
    /// disposed in between.
    /// </summary>
    void ObserveOldKingReplay(EnemyState st) {
        if (!IsClient || st == null || st.actor == null || st.actor.EnemyGuid != OldKingGuid) { return; }
        AIActor actor = st.actor;
        oldKingTrackedToken = actor.gameObject != null ? actor.gameObject.GetInstanceID() : 0;
        oldKingLedgerBegunAtDeath = (int)retiringVisuals.Begun;
        oldKingLedgerDisposedAtDeath = (int)retiringVisuals.Disposed;
        oldKingDeathLastPhase = "replay";
    }

    /// <summary>
    /// Only a retirement for the tracked token arms ObserveOldKingRetired; other tokens and the
    /// untracked state (zero) are ignored.
    /// </summary>
    void ObserveOldKingRetireEntry(int token) {
        if (oldKingTrackedToken == 0 || token != oldKingTrackedToken) { return; }
        oldKingRetireTokenMatched = true;
        oldKingActiveAtRetire = retiringVisuals.Active;
        oldKingDeathLastPhase = "retire-entry";
    }

    /// <summary>
    /// Looks up private static methods on this class; returns null when the name is missing, which
    /// InstallOldKingPatch reports as missing.
    /// </summary>
    static MethodInfo OldKingStatic(string name) {
        return typeof(EtgMultiplayerPlugin).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
    }

    /// <summary>
    /// Returns 1 or 0 so the caller can add up installed patches. A missing target or a missing
    /// hook adds a missing entry to detail, and a Harmony exception adds a fail entry with the
    /// exception type.
    /// </summary>
    static int InstallOldKingPatch(MethodInfo target, MethodInfo prefix, MethodInfo postfix, string label, StringBuilder detail) {
        if (target == null || (prefix == null && postfix == null)) {
            detail.Append(" missing:").Append(label);
            return 0;
        }
        try {
            oldKingHarmony.Patch(target, prefix == null ? null : new HarmonyMethod(prefix),
                                 postfix == null ? null : new HarmonyMethod(postfix));
            return 1;
        } catch (Exception e) {
            detail.Append(" fail:").Append(label).Append('(').Append(e.GetType().Name).Append(')');
            return 0;
        }
    }

    /// <summary>
    /// Logs at most four times in total. bound is set only when collection, animation library and
    /// throne prefab names all match; a mismatch is logged but does not clear an earlier bound
    /// result.
    /// </summary>
    internal void ObserveOldKingActor(AIActor actor) {
        if (actor == null || actor.EnemyGuid != OldKingGuid || oldKingBindLogs >= 4) { return; }
        oldKingBindLogs++;
        try {
            string collection = actor.sprite != null && actor.sprite.Collection != null ? actor.sprite.Collection.name : "-";
            string library = actor.spriteAnimator != null && actor.spriteAnimator.Library != null ? actor.spriteAnimator.Library.name : "-";
            BulletKingDeathController death = actor.GetComponent<BulletKingDeathController>();
            string throne = death != null && death.thronePrefab != null ? death.thronePrefab.name : "-";
            AIAnimator animator = actor.aiAnimator;
            string child = animator != null && animator.ChildAnimator != null ? animator.ChildAnimator.name : "-";
            GenericIntroDoer intro = actor.GetComponent<GenericIntroDoer>();
            string card = intro != null && intro.portraitSlideSettings != null
                ? intro.portraitSlideSettings.bossNameString + "|" + intro.portraitSlideSettings.bossSubtitleString : "-";
            bool bound = collection == OldKingCollectionName && library == OldKingAnimationName && throne == OldKingThroneName;
            if (bound) { oldKingIdentityBound = true; }
            LogBoth("OLDKING-BIND side=" + (IsClient ? "client" : "host") + " guid=" + actor.EnemyGuid + " collection=" + collection +
                    " library=" + library + " throne=" + throne + " child=" + child + " card=" + card + " bound=" + (bound ? "ok" : "mismatch"));
        } catch (Exception e) {
            LogBoth("OLDKING-BIND error=" + e.GetType().Name + ":" + e.Message);
        }
    }

    /// <summary>
    /// Exceptions are swallowed and the prefix returns void, so the game's death handling is never
    /// blocked by this diagnostic.
    /// </summary>
    static void OldKingDeathEntryPrefix(BulletKingDeathController __instance) {
        try {
            AIActor actor = __instance == null ? null : __instance.GetComponent<AIActor>();
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || actor == null || actor.EnemyGuid != OldKingGuid) { return; }
            plugin.oldKingDeathEntries++;
            plugin.oldKingDeathLastPhase = "entry";
            plugin.LogBoth("OLDKING-DEATH phase=entry side=" + (plugin.IsClient ? "client" : "host") + " count=" +
                           plugin.oldKingDeathEntries + " t=" + UnityEngine.Time.unscaledTime.ToString("F2"));
        } catch (Exception) { }
    }

    /// <summary>
    /// Counts a retirement only after the matching retire entry and only for the tracked token.
    /// Clearing the token afterwards ignores further retirements of the same object. disposedDelta
    /// is the number of ledger disposals between replay and retirement.
    /// </summary>
    void ObserveOldKingRetired(int token, RetiringVisualReason reason) {
        if (!oldKingRetireTokenMatched || token != oldKingTrackedToken) { return; }
        oldKingDeathRetirements++;
        oldKingRetireReason = reason.ToString();
        oldKingLedgerDisposedAtRetire = (int)retiringVisuals.Disposed;
        oldKingLedgerMismatchesAtRetire = (int)retiringVisuals.Mismatches;
        oldKingDeathLastPhase = "retire:" + reason;
        oldKingTrackedToken = 0;
        LogBoth("OLDKING-DEATH phase=retire reason=" + reason + " token=" + token + " count=" + oldKingDeathRetirements +
                " disposedDelta=" + (oldKingLedgerDisposedAtRetire - oldKingLedgerDisposedAtDeath) +
                " t=" + UnityEngine.Time.unscaledTime.ToString("F2"));
    }

    /// <summary>
    /// Darkens the slot color to 55% and makes it opaque; a slot color of (1, 0.5, 0) gives (0.55,
    /// 0.275, 0, 1).
    /// </summary>
    UnityEngine.Color OutlineColorForSlot(int slot) {
        UnityEngine.Color palette = SlotColor(slot);
        return new UnityEngine.Color(palette.r*0.55f, palette.g*0.55f, palette.b*0.55f, 1f);
    }
    /// <summary>
    /// Every frame counts toward the overall total and the worst time. Cold frames stop there, and
    /// only warm frames enter the ring buffer and the warm over-budget count; 0.2 ms is the
    /// per-frame budget.
    /// </summary>
    void RecordOutlineCpu(float ms, bool warm) {
        outlineFrames++;
        if (ms > 0.2f) { outlineCpuOverAll++; }
        if (ms > outlineCpuWorstMs) { outlineCpuWorstMs = ms; }
        if (!warm) { outlineColdFrames++; return; }
        outlineCpuMs[outlineCpuCursor] = ms;
        // Wraps at the buffer size; from index 511 the next write goes to 0, overwriting the
        // oldest sample.
        outlineCpuCursor = (outlineCpuCursor + 1) % 512;
        if (outlineCpuCount < 512) { outlineCpuCount++; }
        if (ms > 0.2f) { outlineCpuOver++; }
    }
    /// <summary>
    /// Keeps a slot's outline when it is bound to the same body and still has its sprite and
    /// material. A different body counts as a rebind, and in either case the old outline is
    /// released without adding to the released count. A ghost costume whose character is 9 gets no
    /// outline. If no outline child is found after adding, nothing is stored and the attempt counts
    /// as unavailable.
    /// </summary>
    void EnsureRemoteOutline(int slot, tk2dBaseSprite body) {
        if (body == null) { return; }
        RemoteOutline present;
        if (remoteOutlines.TryGetValue(slot, out present)) {
            if (present.body == body && present.sprite != null && present.material != null) { return; }
            if (present.body != body) { outlineRebinds++; }
            ReleaseRemoteOutline(slot, "body-rebuilt", false);
        }
        RemoteOutline record = new RemoteOutline();
        record.body = body; record.color = OutlineColorForSlot(slot);
        // Creation time in milliseconds of unscaled time.
        record.created = (long)(UnityEngine.Time.unscaledTime*1000f);
        try {
            GhostCostume costume;
            if (ghostCostumes.TryGetValue(slot, out costume) && costume.character == 9) {
                outlineEeveeSkipped++;
                return;
            }
            // Times only the AddOutlineToSprite call with Stopwatch ticks converted to
            // milliseconds, and keeps the worst value seen.
            long before = Stopwatch.GetTimestamp();
            SpriteOutlineManager.AddOutlineToSprite(body, record.color, 0.1f, 0f, SpriteOutlineManager.OutlineType.NORMAL);
            float ms = (float)((Stopwatch.GetTimestamp()-before)*1000.0/Stopwatch.Frequency);
            if (ms > outlineCreateWorstMs) { outlineCreateWorstMs = ms; }
            tk2dBaseSprite child = FindOutlineChild(body);
            if (child == null) { outlineUnavailable++; return; }
            record.sprite = child; UnityEngine.Renderer renderer = child.renderer;
            // The shared material seen at creation is kept so release can tell whether the outline
            // renderer still uses the material this code created.
            record.material = renderer != null ? renderer.sharedMaterial : null;
            record.visible = renderer != null ? renderer.enabled : true;
            remoteOutlines[slot] = record;
            outlineCreated++; outlineCreatedThisFrame = true;
            this.CountOutlineSprites();
        } catch (Exception e) { outlineUnavailable++; LogBoth("outline for slot " + slot + " failed: " + e.Message); }
    }
    /// <summary>
    /// Searches direct children only and returns the first one marked as an outline sprite, or
    /// null.
    /// </summary>
    static tk2dBaseSprite FindOutlineChild(tk2dBaseSprite body) {
        Transform t = body.transform;
        for (int i = 0; i < t.childCount; i++) {
            tk2dBaseSprite child = t.GetChild(i).GetComponent<tk2dBaseSprite>();
            if (child != null && child.IsOutlineSprite) { return child; }
        }
        return null;
    }
    void SetRemoteOutlineVisible(int slot, bool value) {
        RemoteOutline record;
        if (!remoteOutlines.TryGetValue(slot, out record)) { return; }
        // A destroyed body or outline sprite drops the record and counts as a missing child, so
        // later calls create a new outline.
        if (record.body == null || record.sprite == null) { outlineMissingChild++; remoteOutlines.Remove(slot); return; }
        // No renderer toggle and no count when the requested visibility is already recorded.
        if (record.visible == value) { return; }
        try { SpriteOutlineManager.ToggleOutlineRenderers(record.body, value); }
        catch (Exception) { }
        record.visible = value; outlineToggles++;
    }
    /// <summary>
    /// The record is removed from the dictionary before any cleanup, so a failure during cleanup
    /// still forgets it. The outline is removed and its material destroyed only while the renderer
    /// still uses the stored material; otherwise the outline counts as foreign and is left in
    /// place. count is false for rebinds.
    /// </summary>
    void ReleaseRemoteOutline(int slot, string reason, bool count) {
        RemoteOutline record;
        if (!remoteOutlines.TryGetValue(slot, out record)) { return; }
        remoteOutlines.Remove(slot);
        try {
            UnityEngine.Renderer renderer = record.sprite != null ? record.sprite.renderer : null;
            bool owned = renderer != null && record.material != null && renderer.sharedMaterial == record.material;
            if (record.sprite != null && owned) {
                SpriteOutlineManager.RemoveOutlineFromSprite(record.body, false);
                if (record.material != null) { UnityEngine.Object.Destroy(record.material); }
                if (count) { outlineReleased++; }
            } else if (record.sprite != null) {
                outlineForeignSkipped++;
            }
        } catch (Exception) { }
        if (record.sprite != null) { record.sprite = null; }
        record.material = null;
        this.CountOutlineSprites();
    }
    /// <summary>
    /// Recounts records that still hold a sprite, so the live figure stays correct after creates
    /// and releases.
    /// </summary>
    void CountOutlineSprites() {
        int live = 0;
        foreach (KeyValuePair<int,RemoteOutline> pair in remoteOutlines) {
            if (pair.Value.sprite != null) { live++; }
        }
        outlineSpritesLive = live;
    }
    /// <summary>
    /// The p95 check passes when at most 5% of warm samples exceed 0.2 ms: with 512 samples, 25
    /// over gives 500 &lt;= 512 and passes, while 26 gives 520 and fails. The same 5% rule is
    /// applied to all frames. n is at least 1 so an empty buffer passes.
    /// </summary>
    string DescribeOutlines() {
        int over = 0, n = outlineCpuCount == 0 ? 1 : outlineCpuCount;
        for (int i = 0; i < outlineCpuCount; i++) { if (outlineCpuMs[i] > 0.2f) { over++; } }
        bool p95 = outlineCpuCount == 0 || over*20 <= n, all = outlineFrames == 0 || outlineCpuOverAll*20 <= outlineFrames;
        return "outlines=live" + outlineSpritesLive + ":made" + outlineCreated + ":rel" + outlineReleased +
            ":tog" + outlineToggles + ":re" + outlineRebinds + ":na" + outlineUnavailable +
            ":foreign" + outlineForeignSkipped + ":miss" + outlineMissingChild + ":eevee" + outlineEeveeSkipped +
            " cpu=warm" + outlineCpuCount + ":" + outlineFrames + ":over" + over + (p95 ? "<=p95budget" : ">p95budget") +
            ":overAll" + outlineCpuOverAll + (all ? "<=5pct" : ">5pct") + ":cold" + outlineColdFrames +
            ":cworst" + outlineCreateWorstMs.ToString("F3",CultureInfo.InvariantCulture) + ":worst" +
            outlineCpuWorstMs.ToString("F3",CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// TryValidatePacketRange returns true when it has decided, in which case valid is the answer.
    /// Otherwise the packet type at offset 4 picks the check: type 15 goes to the world-envelope
    /// range check, and a slice covering the whole array uses the array overload directly. Longer
    /// slices over 1200 bytes get a new array, and shorter ones use the shared scratch copy.
    /// </summary>
    static bool IsCompletePacket(byte[] data, int offset, int length) {
        bool valid;
        if (TryValidatePacketRange(data, offset, length, out valid)) { return valid; }
        if (data[offset + 4] == 15) { return IsCompleteWorldEnvelopeRange(data, offset, length); }
        if (offset == 0 && length == data.Length) { return IsCompletePacket(data); }
        if (length > 1200) { return IsCompletePacket(CopyPacket(data, offset, length)); }
        return IsCompletePacket(CompletePacketScratch.Copy(data, offset, length));
    }

    static byte[] CopyPacket(byte[] data, int offset, int length) {
        byte[] copy = new byte[length];
        Buffer.BlockCopy(data, offset, copy, 0, length);
        return copy;
    }

    /// <summary>
    /// Reports a decision (true) with valid false for a null array, a length below 8, an offset
    /// outside the array, or a wrong magic number. Otherwise the shape check's result decides, and
    /// since these checks passed, offset + 4 is inside the array for the caller's next read.
    /// </summary>
    static bool TryValidatePacketRange(byte[] data, int offset, int length, out bool valid) {
        valid = false;
        if (data == null || length < 8 || offset < 0 || offset > data.Length - length ||
            BitConverter.ToUInt32(data, offset) != Magic) { return true; }
        return TryValidatePacketShape(data, offset, length, data[offset + 4], out valid);
    }
}}
