/*
 * Keeps a co-op client and host in step during boss deaths, revivals and hidden-floor entry.
 * Networked helicopter-death records are replayed as explosion effects that are reused per source
 * and retired when their actor is gone or stalls. On clients, a Harmony prefix replaces the
 * helicopter snow controller's enable logic with a coroutine. The hero sacrifice revival is chosen
 * by the host, pauses the game while pending, and runs the game's own sequence through a
 * transpiler that redirects its pause, time, heal, knockback and pit-respawn calls to static
 * shims. Further prefixes stop clients and ghost players from triggering hidden-floor entrances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflected field on HelicopterSnowController that the enable prefix sets to null on
        /// clients before starting its own bind coroutine.
        /// </summary>
        private static readonly FieldInfo HelicopterSnowBoss;

        /// <summary>
        /// When this is the sacrificing player, the heal shim keeps PreventAllDamage on after the
        /// full heal.
        /// </summary>
        private PlayerController recoveryProtectedPlayer;
        private float vitalsSendTimer;
        /// <summary>
        /// One pending bind coroutine per snow controller; the enable prefix stops and removes an
        /// existing entry before adding, so the Add call never meets a duplicate key.
        /// </summary>
        private readonly Dictionary<HelicopterSnowController, IEnumerator> helicopterSnowWaits = new Dictionary<HelicopterSnowController, IEnumerator>();
        /// <summary>
        /// Slot of the last player to go down; -1 means none, and slot 0 is the local player in
        /// TryBeginHeroSacrifice.
        /// </summary>
        private int lastDownSlot;
        /// <summary>
        /// -1 while no hero sacrifice is pending; otherwise the slot found by
        /// ApplyHeroSacrificePause.
        /// </summary>
        private int heroSacrificeSlot;
        private PlayerVitals localVitals = new PlayerVitals();

        /// <summary>
        /// Applies one received record to the lease's effect list, keyed by record.source, so
        /// repeated records for one source move the same instance instead of spawning more.
        /// </summary>
        private void ReplayHelicopterEffect(HelicopterDeathLease lease, HelicopterDeathWire.Record record, AIActor actor)
        {
            HelicopterDeathController controller = lease.Controller as HelicopterDeathController;
            // Channel 2 selects the big explosion prefab and every other channel the normal one;
            // without a controller nothing is replayed.
            GameObject prefab = controller == null ? null : record.channel == 2 ? controller.bigExplosionVfx : controller.explosionVfx;
            if (prefab == null) return;
            HelicopterDeathEffect effect = null;
            for (int i = 0; i < lease.Effects.Count; i++)
            {
                if (lease.Effects[i].Source == record.source) { effect = lease.Effects[i]; break; }
            }
            GameObject instance = effect == null ? null : effect.Instance;
            bool created = false;
            // First record for this source: spawn at the recorded position and Z rotation and
            // remember it in the lease so later records find it.
            if (instance == null)
            {
                instance = SpawnManager.SpawnVFX(prefab, new Vector3(record.x, record.y, record.z),
                    Quaternion.Euler(0, 0, record.angle), record.channel == 1);
                if (instance == null) return;
                effect = new HelicopterDeathEffect { Instance = instance, Channel = record.channel, Source = record.source };
                lease.Effects.Add(effect);
                created = true;
            }
            if (instance == null) return;
            instance.transform.position = new Vector3(record.x, record.y, record.z);
            instance.transform.rotation = Quaternion.Euler(0, 0, record.angle);
            tk2dBaseSprite sprite = instance.GetComponent<tk2dBaseSprite>();
            // Attaching to the actor's sprite with the recorded height lets the effect depth-sort
            // with the boss body.
            if (sprite != null && actor.sprite != null) { sprite.HeightOffGround = record.height; actor.sprite.AttachRenderer(sprite); actor.sprite.UpdateZDepth(); }
            tk2dSpriteAnimator animator = instance.GetComponent<tk2dSpriteAnimator>();
            // The clip starts from the recorded frame only on creation, so later records for the
            // same source don't rewind a playing animation.
            if (animator != null && created)
            {
                tk2dSpriteAnimationClip clip = animator.GetClipByName(record.clip);
                if (clip != null) animator.PlayFromFrame(clip, record.frame);
            }
        }

        /// <summary>
        /// Runs the timeout sweep for live leases. Keys are gathered first and retired afterwards,
        /// because retiring removes from helicopterDeaths and that can't happen inside the foreach.
        /// </summary>
        private void StepHelicopterDeaths()
        {
            if (helicopterDeaths.Count == 0) return;
            float realtime = Time.unscaledTime;
            List<int> stale = null;
            foreach (KeyValuePair<int, HelicopterDeathLease> pair in helicopterDeaths)
            {
                HelicopterDeathLease lease = pair.Value;
                // Stale when the actor is gone or no frame came for over 20 unscaled seconds, e.g.
                // LastFrameAt 100 and now 120.5; unscaled time keeps the timeout running while the
                // game is paused.
                if (lease.Actor == null || lease.Actor.gameObject == null || realtime - lease.LastFrameAt > 20f)
                {
                    if (stale == null) stale = new List<int>();
                    stale.Add(pair.Key);
                }
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++)
            {
                // Looked up again because the lease may already have been removed from the map.
                if (helicopterDeaths.TryGetValue(stale[i], out HelicopterDeathLease lease)) RetireHelicopterDeath(lease);
            }
        }

        /// <summary>
        /// The Retired flag makes this idempotent. The key is found by a reference search over the
        /// map, then the lease's effect instances are destroyed and the boss body is retired with
        /// reason ClipDone.
        /// </summary>
        private void RetireHelicopterDeath(HelicopterDeathLease lease)
        {
            if (lease == null || lease.Retired) return;
            lease.Retired = true;
            int key = -1;
            foreach (KeyValuePair<int, HelicopterDeathLease> pair in helicopterDeaths)
            {
                if (object.ReferenceEquals(pair.Value, lease)) { key = pair.Key; break; }
            }
            if (key >= 0) helicopterDeaths.Remove(key);
            lease.Ended = true;
            for (int i = 0; i < lease.Effects.Count; i++)
                if (lease.Effects[i].Instance != null) UnityEngine.Object.Destroy(lease.Effects[i].Instance);
            lease.Effects.Clear();
            RetireBossBody(lease.Actor, lease.Token, RetiringVisualReason.ClipDone);
            helicopterRetired++;
        }

        /// <summary>
        /// Full reset of helicopter state: capture data is dropped and its generation counter
        /// advanced, then every live and ended lease has its instances destroyed.
        /// </summary>
        private void ClearHelicopterDeaths()
        {
            helicopterCaptureScope = null;
            helicopterCaptures.Clear();
            helicopterCaptureGeneration++;
            // A copy is iterated because RetireHelicopterDeath removes entries from
            // helicopterDeaths.
            List<HelicopterDeathLease> all = new List<HelicopterDeathLease>(helicopterDeaths.Values);
            all.AddRange(helicopterEnded);
            for (int i = 0; i < all.Count; i++)
            {
                HelicopterDeathLease lease = all[i];
                for (int e = 0; e < lease.Effects.Count; e++)
                    if (lease.Effects[e] != null && lease.Effects[e].Instance != null) UnityEngine.Object.Destroy(lease.Effects[e].Instance);
                // Leases already marked Ended are only cleaned of instances; the rest go through
                // the normal retire path, which also counts them.
                if (!lease.Ended) RetireHelicopterDeath(lease);
            }
            helicopterDeaths.Clear();
            helicopterEnded.Clear();
        }

        /// <summary>
        /// Diagnostic counter summary, e.g.
        /// "heli[show=1:frames=40:tx=40:rx=0:app=0:ret=1:bad=0:cap=0:live=0]".
        /// </summary>
        private string DescribeHelicopterDeath()
        {
            return "heli[show=" + helicopterShows + ":frames=" + helicopterFrames + ":tx=" + helicopterSent +
                ":rx=" + helicopterReceived + ":app=" + helicopterReplayed + ":ret=" + helicopterRetired +
                ":bad=" + helicopterInvalid + ":cap=" + helicopterCaptures.Count + ":live=" +
                helicopterDeaths.Count + "]";
        }
        #region helicopter snow linger

        private void InstallHelicopterSnowHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(HelicopterSnowController), "OnEnable"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelicopterSnowEnablePrefix"));
        }

        /// <summary>
        /// Any pending bind for this controller is stopped on host and client alike. The host then
        /// runs the original OnEnable; a client clears the boss field, finds the room from the
        /// controller's position and starts BindHelicopterSnow for its floor, returning false to
        /// skip the original. Without a plugin instance the original always runs.
        /// </summary>
        public static bool HelicopterSnowEnablePrefix(HelicopterSnowController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return true;
            if (plugin.helicopterSnowWaits.TryGetValue(__instance, out IEnumerator pending))
            {
                plugin.StopCoroutine(pending);
                plugin.helicopterSnowWaits.Remove(__instance);
            }
            if (!plugin.IsClient) return true;
            HelicopterSnowBoss.SetValue(__instance, null);
            RoomHandler room = __instance.transform.position.GetAbsoluteRoom();
            IEnumerator routine = plugin.BindHelicopterSnow(__instance, room, plugin.myFloor);
            plugin.helicopterSnowWaits.Add(__instance, routine);
            plugin.StartCoroutine(routine);
            return false;
        }

        #endregion

        #region hero sacrifice

        /// <summary>
        /// Reflected game coroutine methods on PlayerController: the sacrifice takes no arguments
        /// and the pit respawn takes the splash point; both are invoked on the player and cast to
        /// IEnumerator.
        /// </summary>
        private static readonly MethodInfo NativeHeroSacrifice;
        private static readonly MethodInfo NativeHeroPitRespawn;
        /// <summary>
        /// Read for slot 0 when the host checks eligibility; cleared as soon as the sacrifice
        /// sequence starts.
        /// </summary>
        private bool localHeroEligible;
        private bool localHeroFinished;
        /// <summary>
        /// Tracks whether ApplyHeroSacrificePause currently holds the game paused, so pause and
        /// unpause are issued only on a change.
        /// </summary>
        private bool heroSacrificePaused;
        /// <summary>
        /// Non-null while a sacrifice runs; each redirect shim checks it to decide whether to
        /// suppress the game's call.
        /// </summary>
        private PlayerController heroSacrificePlayer;
        private IEnumerator heroSacrificeRoutine;
        private IEnumerator heroSacrificePitRoutine;

        /// <summary>
        /// A client only reports whether the host has assigned a slot. The host drops an active
        /// sacrifice whose slot disconnected, keeps one that is still connected, and otherwise
        /// starts one only when the last-down slot is connected, the team is wiped, the slot is
        /// eligible and its position is known.
        /// </summary>
        private bool TryBeginHeroSacrifice()
        {
            if (IsClient) return heroSacrificeSlot >= 0;
            if (heroSacrificeSlot >= 0 && !CoopSlotConnected(heroSacrificeSlot))
            {
                ClearHeroSacrifice();
                BroadcastCoopLife();
                return false;
            }
            if (heroSacrificeSlot >= 0) return true;
            if (lastDownSlot < 0 || !CoopSlotConnected(lastDownSlot) || !CoopTeamWiped(-1))
                return false;
            // Slot 0 uses the local flag; other slots need bit 8 in their reported vitals flags,
            // e.g. flags 9 is eligible and flags 1 is not.
            bool eligible = lastDownSlot == 0
                ? localHeroEligible
                : playerVitals.TryGetValue(lastDownSlot, out PlayerVitals _) && (playerVitals[lastDownSlot].flags & 8) != 0;
            if (!eligible) return false;
            if (!TryCoopPosition(lastDownSlot, out Vector2 anchor)) return false;
            CoopLife life = GetCoopLife(lastDownSlot);
            life.anchor = anchor;
            life.revival = CoopRevivalKind.HeroSacrifice;
            life.reviveFloor = hostFloorCounter;
            // The pause is applied after the life is marked HeroSacrifice so its scan can find
            // this life while it is still downed.
            SetLifePhase(life, 1, 1);
            ApplyHeroSacrificePause();
            if (lastDownSlot == 0) ApplyLocalCoopRevival();
            BroadcastCoopLife();
            return true;
        }

        /// <summary>
        /// Recomputes the active slot from coopLives as the first downed life with HeroSacrifice
        /// revival, then pauses or unpauses only when that changes.
        /// </summary>
        private void ApplyHeroSacrificePause()
        {
            heroSacrificeSlot = -1;
            foreach (KeyValuePair<int, CoopLife> pair in coopLives)
            {
                if (pair.Value.revival == CoopRevivalKind.HeroSacrifice && pair.Value.downed)
                {
                    heroSacrificeSlot = pair.Key;
                    break;
                }
            }
            bool active = heroSacrificeSlot >= 0;
            if (active == heroSacrificePaused) return;
            heroSacrificePaused = active;
            if (active)
            {
                GameManager.Instance.PauseRaw(true);
                return;
            }
            // Releasing also clears PreventPausing, which the sacrifice shims leave untouched
            // while a sacrifice runs.
            GameManager.Instance.ForceUnpause();
            GameManager.Instance.PreventPausing = false;
        }

        /// <summary>
        /// Each instruction is copied, and calls to six game methods are redirected to static shims
        /// on this class. Each shim takes the instance that the call would have used as its first
        /// parameter, so the stack needs no change.
        /// </summary>
        public static IEnumerable<CodeInstruction> HeroSacrificeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo unpause = AccessTools.Method(typeof(GameManager), "ForceUnpause");
            MethodInfo prevent = AccessTools.PropertySetter(typeof(GameManager), "PreventPausing");
            MethodInfo multiplier = AccessTools.Method(typeof(BraveTime), "ClearMultiplier");
            MethodInfo heal = AccessTools.Method(typeof(HealthHaver), "FullHeal");
            MethodInfo knockback = AccessTools.Method(typeof(Exploder), "DoRadialKnockback");
            MethodInfo pitRespawn = NativeHeroPitRespawn;
            foreach (CodeInstruction original in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(original);
                string replacement = null;
                if (instruction.Calls(unpause)) replacement = "HeroSacrificeUnpause";
                else if (instruction.Calls(prevent)) replacement = "HeroSacrificePreventPausing";
                else if (instruction.Calls(multiplier)) replacement = "HeroSacrificeClearMultiplier";
                else if (instruction.Calls(heal)) replacement = "HeroSacrificeFullHeal";
                else if (instruction.Calls(knockback)) replacement = "HeroSacrificeKnockback";
                else if (instruction.Calls(pitRespawn)) replacement = "HeroSacrificePitRespawn";
                if (replacement != null)
                {
                    // Call rather than Callvirt, because the targets are static methods.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// During a sacrifice the game's unpause is skipped, so pausing stays under
        /// ApplyHeroSacrificePause; otherwise the call goes through unchanged.
        /// </summary>
        public static void HeroSacrificeUnpause(GameManager game)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.heroSacrificePlayer == null) game.ForceUnpause();
        }

        public static void HeroSacrificePreventPausing(GameManager game, bool prevent)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.heroSacrificePlayer == null) game.PreventPausing = prevent;
        }

        /// <summary>
        /// Skipped during a sacrifice so the zero time-scale multiplier that RunHeroSacrifice
        /// registers on the GameManager object stays in place.
        /// </summary>
        public static void HeroSacrificeClearMultiplier(GameObject source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.heroSacrificePlayer == null) BraveTime.ClearMultiplier(source);
        }

        /// <summary>
        /// The heal always runs. During a sacrifice, damage immunity and collisions are then put
        /// back to the saved co-op values, and the restore hook runs only when collisions come back
        /// on.
        /// </summary>
        public static void HeroSacrificeFullHeal(HealthHaver health)
        {
            health.FullHeal();
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.heroSacrificePlayer != null)
            {
                health.PreventAllDamage = plugin.coopSavedPreventDamage ||
                    plugin.recoveryProtectedPlayer == plugin.heroSacrificePlayer;
                plugin.heroSacrificePlayer.specRigidbody.CollideWithOthers = plugin.coopSavedCollisions;
                if (plugin.coopSavedCollisions)
                    OnHeroSacrificePlayerRestored(plugin.heroSacrificePlayer.specRigidbody);
            }
        }

        /// <summary>
        /// Suppressed during a sacrifice; on the host RunHeroSacrifice performs the knockback
        /// itself once the sequence completes.
        /// </summary>
        public static void HeroSacrificeKnockback(Vector3 position, float force, float radius)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.heroSacrificePlayer == null) Exploder.DoRadialKnockback(position, force, radius);
        }

        /// <summary>
        /// The native pit coroutine is always created, but only the sacrificing player's is
        /// wrapped, so RunHeroSacrifice can wait for it and stop it.
        /// </summary>
        public static IEnumerator HeroSacrificePitRespawn(PlayerController player, Vector2 splashPoint)
        {
            IEnumerator native = (IEnumerator)NativeHeroPitRespawn.Invoke(player, new object[] { splashPoint });
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.heroSacrificePlayer != player) return native;
            plugin.heroSacrificePitRoutine = plugin.RunHeroSacrificePit(native);
            return plugin.heroSacrificePitRoutine;
        }

        /// <summary>
        /// The finally runs on normal end or on Dispose, clearing the tracking field and disposing
        /// the inner enumerator.
        /// </summary>
        private IEnumerator RunHeroSacrificePit(IEnumerator native)
        {
            try
            {
                while (native.MoveNext()) yield return native.Current;
            }
            finally
            {
                heroSacrificePitRoutine = null;
                IDisposable disposable = native as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }

        /// <summary>
        /// Wraps the game's sacrifice coroutine. Time is frozen and sounds stopped before its first
        /// step, and the game-over sound plays after that step. After completion it waits for the
        /// pause to lift and any pit respawn to end, then restores the player into recovery phase
        /// 5.
        /// </summary>
        private IEnumerator RunHeroSacrifice(PlayerController player)
        {
            IEnumerator native = (IEnumerator)NativeHeroSacrifice.Invoke(player, null);
            bool completed = false;
            try
            {
                localHeroEligible = false;
                player.sprite.color = coopSavedColor;
                BraveTime.RegisterTimeScaleMultiplier(0f, GameManager.Instance.gameObject);
                AkSoundEngine.PostEvent("Stop_SND_All", player.gameObject);
                bool pending = native.MoveNext();
                AkSoundEngine.PostEvent("Play_UI_gameover_start_01", player.gameObject);
                while (pending)
                {
                    yield return native.Current;
                    pending = native.MoveNext();
                }
                completed = true;
                localHeroFinished = true;
                // Bumping the vitals sequence and zeroing the timer mark the new local state for
                // sending.
                localVitals.sequence++;
                vitalsSendTimer = 0f;
                if (!IsClient)
                {
                    Exploder.DoRadialKnockback(player.CenterPosition, 50f, 5f);
                    // The host commits slot 0's revival and re-runs the pause check, which then
                    // unpauses if no downed sacrifice life remains.
                    CommitCoopRevival(0, localVitals.deaths, -1, hostFloorCounter,
                        CoopRevivalKind.HeroSacrifice);
                    ApplyHeroSacrificePause();
                    BroadcastCoopLife();
                }
                while (heroSacrificePaused) yield return null;
                while (heroSacrificePitRoutine != null) yield return null;
                heroSacrificeRoutine = null;
                RestoreCoopPlayer(false);
                localHeroFinished = false;
                localLifePhase = 5;
                localRecoveryStart = Time.unscaledTime;
                BeginRevivalTraversalTrace();
            }
            finally
            {
                // A still-running pit wrapper is stopped on the player and disposed, and its own
                // finally clears the field.
                if (heroSacrificePitRoutine != null)
                {
                    IEnumerator pitRoutine = heroSacrificePitRoutine;
                    if (player != null) player.StopCoroutine(pitRoutine);
                    ((IDisposable)pitRoutine).Dispose();
                }
                heroSacrificePlayer = null;
                heroSacrificeRoutine = null;
                IDisposable disposable = native as IDisposable;
                if (disposable != null) disposable.Dispose();
                // The sequence was cut short, e.g. by ClearHeroSacrifice. The spotlight, pig and
                // clockhair objects held in the iterator's fields are destroyed, and the screen
                // fade, letterbox, renderers and layer are set back.
                if (!completed)
                {
                    if (native != null)
                    {
                        foreach (FieldInfo field in native.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            if (field.Name.IndexOf("spotlightSprite", StringComparison.OrdinalIgnoreCase) >= 0
                                || field.Name.IndexOf("pigVFX", StringComparison.OrdinalIgnoreCase) >= 0
                                || field.Name.IndexOf("clockhairTransform", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                Component effect = field.GetValue(native) as Component;
                                if (effect != null) UnityEngine.Object.Destroy(effect.gameObject);
                            }
                        }
                    }
                    if (Pixelator.HasInstance && Pixelator.Instance != null)
                    {
                        Pixelator.Instance.DoFinalNonFadedLayer = false;
                        Pixelator.Instance.FadeToColor(0.25f, Pixelator.Instance.FadeColor, true, 0f);
                        Pixelator.Instance.LerpToLetterbox(1f, 0.25f);
                    }
                    BraveInput.AllowPausedRumble = false;
                    if (player != null)
                    {
                        player.ToggleGunRenderers(true, "death");
                        player.ToggleHandRenderers(true, "death");
                        AccessTools.Method(typeof(PlayerController), "ToggleAttachedRenderers")
                            .Invoke(player, new object[] { true });
                        player.gameObject.SetLayerRecursively(LayerMask.NameToLayer("FG_Reflection"));
                    }
                }
            }
        }

        /// <summary>
        /// Disposing the routine runs RunHeroSacrifice's finally cleanup. The finally block here
        /// resets sacrifice revivals to Ordinary, so the pause check then releases the pause, even
        /// if stopping throws.
        /// </summary>
        private void ClearHeroSacrifice()
        {
            try
            {
                if (heroSacrificeRoutine != null)
                {
                    IEnumerator pending = heroSacrificeRoutine;
                    StopCoroutine(pending);
                    ((IDisposable)pending).Dispose();
                }
            }
            finally
            {
                heroSacrificePlayer = null;
                heroSacrificeRoutine = null;
                foreach (CoopLife life in coopLives.Values)
                    if (life.revival == CoopRevivalKind.HeroSacrifice) life.revival = CoopRevivalKind.Ordinary;
                ApplyHeroSacrificePause();
                localHeroEligible = localHeroFinished = false;
                lastDownSlot = -1;
            }
        }

        #endregion
        #region hidden floors

        /// <summary>
        /// Reflected FsmBool field read from HellDragZoneController by the client hell-entry
        /// prefix.
        /// </summary>
        private static readonly FieldInfo HellEntryCryo;
        private bool coopSavedPreventDamage;

        /// <summary>
        /// Each entry method gets a client gate and a ghost gate as separate prefixes; either
        /// returning false skips the original. The pit respawn coroutine is patched both as a
        /// postfix on the method and as a transpiler on its enumerator's MoveNext.
        /// </summary>
        private void InstallHiddenFloorEntryHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(HellDragZoneController), "ProcessTriggerEntered"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientHellEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(HellDragZoneController), "ProcessTriggerEntered"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostHiddenFloorEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(HellDragZoneController), "ProcessTriggerFrame"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientHellEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(HellDragZoneController), "ProcessTriggerFrame"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostHiddenFloorEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(SecretFloorInteractableController), "HandleFlightCollider"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientSecretFloorEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(SecretFloorInteractableController), "HandleFlightCollider"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostHiddenFloorEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(SecretFloorInteractableController), "HandleTriggerRemain"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientSecretFloorEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(SecretFloorInteractableController), "HandleTriggerRemain"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostHiddenFloorEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(SecretFloorInteractableController), "Interact"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientSecretFloorEntryPrefix"));
            harmony.Patch(AccessTools.Method(typeof(SecretFloorInteractableController), "Interact"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostHiddenFloorInteractPrefix"));
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "Fall"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientPitfallRouteTranspiler"));
            MethodInfo pitRespawn = AccessTools.Method(typeof(PlayerController), "PitRespawn");
            harmony.Patch(pitRespawn, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientSpecialPitRespawnPostfix"));
            harmony.Patch(AccessTools.EnumeratorMoveNext(pitRespawn), transpiler:
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ClientSpecialPitImmunityTranspiler"));
        }

        /// <summary>
        /// During a client session, hell entry runs only when the cryo FsmBool is set; a null value
        /// blocks it.
        /// </summary>
        public static bool ClientHellEntryPrefix(HellDragZoneController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) return true;
            FsmBool cryo = (FsmBool)HellEntryCryo.GetValue(__instance);
            return cryo != null && cryo.Value;
        }

        public static bool ClientSecretFloorEntryPrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !(plugin.sessionStarted && plugin.IsClient);
        }

        /// <summary>
        /// __0 is the entering rigidbody; ghost players are blocked and non-player bodies pass.
        /// </summary>
        public static bool GhostHiddenFloorEntryPrefix(SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null) return true;
            PlayerController player = __0.GetComponent<PlayerController>();
            return player == null || !player.IsGhost;
        }

        public static bool GhostHiddenFloorInteractPrefix(PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null) return true;
            return !__0.IsGhost;
        }

        #endregion
    }
}
