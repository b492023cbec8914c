/*
 * Rewrites game IL with Harmony and runs coroutines that replay remote or host-driven events on
 * this machine. Two transpilers redirect specific game calls to plugin helpers: explosion damage,
 * engagement and effect calls go to static replacements, and projectile destroy sounds go through
 * a per-call capture object. The coroutines use plugin instance state such as the casing counters,
 * pendingLocalDrops, myFloor and sessionEpoch. The casing routine can start with a delay. The
 * radial slow wrapper works one step at a time. Loot registration finishes on its first step. The
 * pitfall routine holds the local player's input until it ends.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Security.Authentication;
using System.Security.Cryptography;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer;

public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Swaps each call to AIActor.HasBeenEngaged, the eight-argument HealthHaver.ApplyDamage and
    /// GameActor.ApplyEffect for a static plugin method. Other instructions pass through unchanged.
    /// Because the replacement keeps the arguments already on the stack, each helper must take the
    /// original instance as its first parameter, followed by the original arguments.
    /// </summary>
    public static IEnumerable<CodeInstruction> PlayerExplosionDamageTranspiler(IEnumerable<CodeInstruction> original)
    {
        var hasBeenEngaged = AccessTools.PropertyGetter(typeof(AIActor), "HasBeenEngaged");
        var applyDamage = AccessTools.Method(typeof(HealthHaver), nameof(HealthHaver.ApplyDamage),
            new Type[]
            {
                typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes), typeof(DamageCategory),
                typeof(bool), typeof(PixelCollider), typeof(bool)
            });
        var enemyEngaged = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(PlayerExplosionEnemyEngaged));
        var applyPlayerDamage = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(ApplyPlayerExplosionDamage));
        var applyEffect = AccessTools.Method(typeof(GameActor), "ApplyEffect");
        var freezeApplied = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(ApplyPlayerExplosionFreeze));

        foreach (var instruction in original)
        {
            // The opcode is forced to Call because the replacements are static. Copying the
            // instruction keeps its labels and exception blocks, so branches to the call still
            // land on it.
            if (instruction.Calls(hasBeenEngaged))
            {
                yield return new CodeInstruction(instruction)
                {
                    opcode = OpCodes.Call,
                    operand = enemyEngaged
                };
            }
            else if (instruction.Calls(applyDamage))
            {
                yield return new CodeInstruction(instruction)
                {
                    opcode = OpCodes.Call,
                    operand = applyPlayerDamage
                };
            }
            else if (instruction.Calls(applyEffect))
            {
                yield return new CodeInstruction(instruction)
                {
                    opcode = OpCodes.Call,
                    operand = freezeApplied
                };
            }
            else
            {
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// The delay is waited out first, so the mount lookup uses the gun's position after the delay.
    /// Here frames and fps only reach the log line.
    /// </summary>
    private IEnumerator RemoteCasingRoutine(int slot, ushort gunId, GameObject prefab, int shells, int frames,
        float fps, bool fpsFallback, float delay, Vector3 shotPosition, float shotAngle)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }

        Vector3 spawnPosition;
        string mountPoint;
        bool fallback;
        // When the mount point can't be resolved, every shell spawns at the recorded shot position
        // instead.
        if (!RemoteCasingWorldPosition(slot, gunId, "Casing", shotAngle, out spawnPosition, out mountPoint,
                out fallback))
        {
            spawnPosition = shotPosition;
        }

        // All shells of one volley share the same position and angle. With shells = 0, nothing
        // spawns, but the log line is still written.
        for (var i = 0; i < shells; i++)
        {
            SpawnRemoteShellCasing(prefab, spawnPosition, shotAngle);
        }

        RemoteCasingLog("fire slot=" + slot + " gun=" + gunId + " n=" + shells + " frames=" + frames + " fps=" + fps +
                     " mount=" + mountPoint + " fallback=" + (fallback ? "true" : "false") +
                     " volley=" + remoteCasingVolleys + " spawn=" + remoteCasingsSpawned + " fpsFallback=" + (fpsFallback ? "true" : "false"));
    }

    /// <summary>
    /// Prepends a call to BeginProjectileDestroyAudio(this) and stores its result in a new local.
    /// Every PostEvent(string, GameObject) call is then replaced, so PostProjectileDestroyAudio
    /// receives the two original arguments plus that capture.
    /// </summary>
    private static IEnumerable<CodeInstruction> ProjectileDestroyAudioTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var capture = generator.DeclareLocal(typeof(ProjectileDestroyAudioCapture));
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BeginProjectileDestroyAudio)));
        yield return new CodeInstruction(OpCodes.Stloc, capture);

        var postEvent = AccessTools.Method(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent),
            new[] { typeof(string), typeof(GameObject) });
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(postEvent))
            {
                // The original call's labels and blocks move to the pushed local, so jumps that
                // targeted the PostEvent call now run the capture load as well.
                yield return new CodeInstruction(OpCodes.Ldloc, capture)
                {
                    labels = instruction.labels,
                    blocks = instruction.blocks
                };
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(PostProjectileDestroyAudio)));
                continue;
            }

            yield return instruction;
        }
    }

    /// <summary>
    /// Drives the inner slow routine and records the LocalTimeScale it leaves as that routine's
    /// contribution on a shared component. The target then gets the minimum of all contributions.
    /// For example, with slows of 0.5 and 0.8 the target runs at 0.5, and when the 0.5 routine ends
    /// it returns to 0.8.
    /// </summary>
    private IEnumerator ComposeRadialSlow(AIActor target, IEnumerator routine)
    {
        var sources = target.gameObject.GetOrAddComponent<EtgmRadialSlowSources>();
        while (target)
        {
            var active = routine.MoveNext();
            if (active) sources.sources[routine] = target.LocalTimeScale;
            else sources.sources.Remove(routine);
            // With no sources left, the scale resets to 1. Otherwise it starts from float.MaxValue
            // so the minimum is taken only over real contributions.
            var scale = sources.sources.Count == 0 ? 1f : float.MaxValue;
            foreach (var contribution in sources.sources.Values) scale = Mathf.Min(scale, (float)contribution);
            target.LocalTimeScale = scale;
            if (!active) yield break;
            yield return routine.Current;
        }
    }

    /// <summary>
    /// Breaks the chest, then registers each dropped pickup as personal world loot under one shared
    /// group. Null items and pickups whose state can't be captured are skipped.
    /// </summary>
    private IEnumerator RegisterRainbowLoot(Chest chest, List<DebrisObject> items)
    {
        if (chest.majorBreakable != null)
            chest.majorBreakable.Break(Vector2.zero);
        var group = new RainbowLootGroup { chest = chest };
        foreach (var item in items)
        {
            if (item == null) continue;
            var pickup = item.GetComponentInChildren<PickupObject>();
            var state = CapturePickupState(pickup);
            if (state == null) continue;
            // The pickup's pending local drop entry is removed before it is registered.
            pendingLocalDrops.Remove(pickup.GetInstanceID());
            RegisterPersonalWorldLoot(pickup, state, false, group);
        }
        yield break;
    }

    private IEnumerator DoClientMetalGearPitfallCR()
    {
        var killCam = UnityEngine.Object.FindObjectOfType<BossKillCam>();
        if (killCam != null)
        {
            killCam.ForceCancelSequence();
        }

        var localGame = GameManager.HasInstance ? GameManager.Instance : null;
        var localPlayer = localGame != null ? localGame.PrimaryPlayer : null;
        if (localPlayer == null)
        {
            yield break;
        }

        // Snapshots the floor and session epoch so the wait ends early on a floor change or a new
        // session.
        var floor = myFloor;
        var epoch = sessionEpoch;
        localPlayer.SetInputOverride("lich transition");
        try
        {
            if (!clientBossIntro && Pixelator.HasInstance)
            {
                Pixelator.Instance.FadeToBlack(0.5f, true, 0f);
            }
            localPlayer.DoSpinfallSpawn(3f);
            localPlayer.WarpFollowersToPlayer(false);
            var elapsed = 0f;
            var duration = 3f;
            // The wait lasts at most 3 seconds of BraveTime. It also stops as soon as the session
            // ends, this machine stops being a client, the app quits or either side starts
            // loading.
            while (elapsed < duration && sessionStarted && IsClient &&
                   !applicationQuitting && myFloor == floor && sessionEpoch == epoch &&
                   !IsHostOrClientLoading())
            {
                yield return null;
                elapsed += BraveTime.DeltaTime;
            }
        }
        finally
        {
            // Clears the override on the current primary player. It also clears the player
            // captured at the start if that is a different object, so a player swapped during the
            // wait doesn't keep its input locked.
            var liveGame = !applicationQuitting && GameManager.HasInstance ? GameManager.Instance : null;
            var livePlayer = liveGame != null ? liveGame.PrimaryPlayer : null;
            if (livePlayer != null)
            {
                livePlayer.ClearInputOverride("lich transition");
            }
            if (localPlayer != null && localPlayer != livePlayer)
            {
                localPlayer.ClearInputOverride("lich transition");
            }
        }
    }
}
