/*
 * Wraps the game's level-generation coroutines so they run through RandomIsolatedEnumerator and a
 * bounded per-floor trace, draws the corpses of downed players in a co-op session, and confines
 * ghosts. IsolatePreloadRandom, IsolateRegenerateRandom and ObserveNativeGeneration replace each
 * patched coroutine's result with the object TraceNativeGeneration returns. TraceNativeGeneration
 * fills nativeGenerationSteps, which NativeGenerationTraceSummary reads back for the current epoch
 * and floor. TickGhostCorpses rebuilds a live-slot set on each call through EnsureGhostCorpse and
 * DriveGhostCorpse, then releases any stored view it did not refresh. Separately, ghost damage is
 * refused when it would be lethal, and ghost movement and room visibility are limited to explored
 * rooms through ghostDepartureRoom, ghostExploredRooms and ghostVisibleRooms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The two missing-target cases differ: a missing Regenerate is logged and returns before
        /// the preload and trace hooks are installed, while a missing LoadNextLevelAsync_CR throws.
        /// </summary>
        private void InstallGenerationRandomHooks(Harmony harmony)
        {
            MethodInfo regenerate = AccessTools.Method(typeof(Dungeonator.Dungeon), "Regenerate", new Type[] { typeof(bool) });
            if (regenerate == null) { LogBoth("GEN-RANDOM hook target missing: Dungeon.Regenerate"); return; }
            harmony.Patch(regenerate, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("IsolateRegenerateRandom", BindingFlags.Static | BindingFlags.Public)));

            MethodInfo preload = AccessTools.Method(typeof(GameManager), "LoadNextLevelAsync_CR", new Type[] { typeof(GameLevelDefinition) });
            if (preload == null) throw new MissingMethodException("GameManager", "LoadNextLevelAsync_CR");
            harmony.Patch(preload, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "IsolatePreloadRandom"));
            // Installed last; it throws if any trace target is missing, so the final log line only
            // appears when every hook went in.
            InstallNativeGenerationTraceHooks(harmony);
            LogBoth("Generation random isolation hooks applied (background layout and Dungeon.Regenerate).");
        }

        /// <summary>
        /// Postfix on the level-preload coroutine that replaces the returned enumerator. The
        /// untouched original is passed as the third argument so the trace record can read the
        /// game's own iterator while the isolated wrapper actually runs. Outside a session the
        /// coroutine is left as is.
        /// </summary>
        public static void IsolatePreloadRandom(ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__result == null || plugin == null || !plugin.sessionStarted) return;
            plugin.LogBoth("GEN-RANDOM isolating GameManager.LoadNextLevelAsync_CR");
            __result = plugin.TraceNativeGeneration(new RandomIsolatedEnumerator(__result), "GameManager.LoadNextLevelAsync_CR", __result);
        }

        public static void IsolateRegenerateRandom(Dungeonator.Dungeon __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__result == null || plugin == null || !plugin.sessionStarted) return;
            // The dungeon is captured only while generationAssemblyOpen is set.
            // isolatedGenerationRuns is static and only counts wrapped runs for the log line.
            if (plugin.generationAssemblyOpen) plugin.generationAssemblyDungeon = __instance;
            isolatedGenerationRuns++;
            plugin.LogBoth("GEN-RANDOM isolating Dungeon.Regenerate run=" + isolatedGenerationRuns);
            __result = plugin.TraceNativeGeneration(new RandomIsolatedEnumerator(__result), "Dungeon.Regenerate", __result);
        }

        /// <summary>
        /// Reads 0 when there is no floor descriptor, and TraceNativeGeneration treats any value of
        /// 0 or below as "do not trace".
        /// </summary>
        private int NativeGenerationFloor
        {
            get { return currentFloorDescriptor == null ? 0 : currentFloorDescriptor.generation; }
        }

        /// <summary>
        /// The array is built before any patching, so if a later entry is missing, the earlier ones
        /// are already patched when the exception is thrown. Each target must return IEnumerator
        /// because the postfix swaps that return value.
        /// </summary>
        private void InstallNativeGenerationTraceHooks(Harmony harmony)
        {
            MethodInfo[] targets =
            {
                AccessTools.Method(typeof(Dungeonator.DungeonData), "Apply", new Type[] { typeof(Dungeonator.TileIndices), typeof(Dungeonator.TilemapDecoSettings), typeof(tk2dTileMap) }),
                AccessTools.Method(typeof(TK2DDungeonAssembler), "ConstructTK2DDungeon", new Type[] { typeof(Dungeonator.Dungeon), typeof(tk2dTileMap) }),
                AccessTools.Method(typeof(Dungeonator.Dungeon), "PostDungeonGenerationCleanup", Type.EmptyTypes),
                AccessTools.Method(typeof(GameManager), "EndLoadNextLevelAsync_CR", new Type[] { typeof(AsyncOperation), typeof(GameObject), typeof(bool) })
            };
            foreach (MethodInfo target in targets)
            {
                if (target == null || target.ReturnType != typeof(IEnumerator))
                    throw new MissingMethodException("Native generation trace target missing or not IEnumerator.");
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ObserveNativeGeneration"));
            }
        }

        /// <summary>
        /// There is no session check here; TraceNativeGeneration does it and returns the coroutine
        /// unchanged when tracing is off. The stage label is "Type.Method", for example
        /// "DungeonData.Apply".
        /// </summary>
        public static void ObserveNativeGeneration(MethodBase __originalMethod, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            __result = plugin.TraceNativeGeneration(__result, __originalMethod.DeclaringType.Name + "." + __originalMethod.Name, __result);
        }

        /// <summary>
        /// Stamps the current epoch and floor so later calls only reset again when one of them
        /// changes, and zeroes the line and error counters together.
        /// </summary>
        private void ClearNativeGenerationTrace()
        {
            nativeGenerationTraceSerial++;
            nativeGenerationSteps.Clear();
            nativeGenerationTraceLines = nativeGenerationTraceErrors = 0;
            nativeGenerationTraceEpoch = sessionEpoch;
            nativeGenerationTraceFloor = NativeGenerationFloor;
        }

        /// <summary>
        /// Returns inner unchanged outside a session or on floor 0. At most 8 records are kept per
        /// epoch and floor; any further coroutine on that floor runs unwrapped. Any exception while
        /// building the wrapper also falls back to inner, so the trace can drop out without
        /// stopping generation.
        /// </summary>
        private IEnumerator TraceNativeGeneration(IEnumerator inner, string stage, IEnumerator native)
        {
            if (inner == null || !sessionStarted || NativeGenerationFloor <= 0) return inner;
            try
            {
                // A new session epoch or a floor change discards the old records before this
                // coroutine is counted against the 8-record limit.
                if (nativeGenerationTraceEpoch != sessionEpoch || nativeGenerationTraceFloor != NativeGenerationFloor)
                    ClearNativeGenerationTrace();
                if (nativeGenerationSteps.Count >= 8) return inner;
                NativeGenerationStep wrapped = new NativeGenerationStep(this, inner, native, stage);
                nativeGenerationSteps.Add(wrapped.record);
                // Logs a "created" observation at wrap time, before the coroutine takes its first
                // step.
                wrapped.Observe("created", null, true);
                return wrapped;
            }
            catch (Exception) { return inner; }
        }

        /// <summary>
        /// Builds one ';'-separated entry per record, with '/'-separated fields, for example
        /// "Dungeon.Regenerate:status/moves=3/...". Only records from the current session epoch and
        /// floor are included. It returns "unobserved" if none qualify and "unavailable" if reading
        /// a record throws.
        /// </summary>
        private string NativeGenerationTraceSummary()
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                foreach (NativeGenerationRecord record in nativeGenerationSteps)
                {
                    if (!sessionStarted || record.epoch != sessionEpoch || record.floor != NativeGenerationFloor) continue;
                    if (builder.Length > 0) builder.Append(';');
                    builder.Append(record.stage).Append(':').Append(record.status)
                        .Append("/moves=").Append(record.moves)
                        .Append("/pcSample=").Append(record.pc)
                        .Append("/pcSampleAge=").Append(record.Age(record.sampleAt))
                        .Append("/pcSampleStatus=").Append(record.sampleStatus)
                        .Append("/stepAge=").Append(record.Age(record.lastStepAt))
                        .Append("/instance=").Append(record.instance)
                        .Append("/iterator=").Append(record.iterator)
                        .Append('/').Append(record.ReadNativeState());
                }
                return builder.Length == 0 ? "unobserved" : builder.ToString();
            }
            catch (Exception) { return "unavailable"; }
        }

        // Corpses are a recovery affordance, not shared death state.
        private void TickGhostCorpses()
        {
            // Any of these states wipes every corpse view, so corpses never survive a load, the
            // foyer, a game over or a settlement.
            if (!sessionStarted || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel ||
                GameManager.Instance.IsFoyer || gameOverRequested || settlementPending || settlementFinalized)
            {
                ClearGhostCorpses(); return;
            }
            GameManager gm = GameManager.Instance;
            Minimap minimap = Minimap.Instance;
            // The floor scope comes from the client's own floor or the host's counter. On the host
            // the local player is always slot 0.
            int scopedFloor = IsClient ? myFloor : hostFloorCounter;
            scratchGhostCorpseLive.Clear();
            int localSlot = IsClient ? mySlot : 0;

            // A downed client draws its own corpse only once it holds a slot above 0. A ship
            // character takes its death frames from TimefallCorpseLibrary, and anyone else from
            // the player's current animation library.
            if (localDowned && gm.PrimaryPlayer != null && (!IsClient || mySlot > 0))
            {
                PlayerController player = gm.PrimaryPlayer;
                PlayerSpaceshipController ship = player as PlayerSpaceshipController;
                tk2dSpriteAnimation library = ship != null
                    ? ship.TimefallCorpseLibrary : player.spriteAnimator.Library;
                // Offset from the transform root to the hitbox centre, used by EnsureGhostCorpse
                // to place the sprite relative to the anchor.
                Vector2 localBodyOffset = player.specRigidbody.GetUnitCenter(ColliderType.HitBox) - (Vector2)player.transform.position;
                // Local viewmodels can recreate their HealthHavers. Never let a
                // captured handle leak a death identity across a viewmodel rewrite.
                CoopLife localLife; Vector2 localCorpseAnchor = coopLives.TryGetValue(localSlot, out localLife) &&
                    localLife.identity == participantId && localLife.deaths == localVitals.deaths &&
                    localLife.anchorFloor == scopedFloor ? localLife.anchor : localDownAnchor;
                // The armorless death clip is chosen from the player's current armor state; only
                // its final frame is used.
                GhostCorpseView view = EnsureGhostCorpse(localSlot, participantId, localVitals.deaths, scopedFloor,
                    player.sprite, player.transform.position, library,
                    player.UseArmorlessAnim ? "death_coop_armorless" : "death_coop", localCorpseAnchor, localBodyOffset);
                if (view != null) { DriveGhostCorpse(view, minimap); scratchGhostCorpseLive.Add(localSlot); }
            }

            foreach (KeyValuePair<int, Peer> pair in remotePlayers)
            {
                // A remote corpse needs a connected slot, a known position and identity, the same
                // floor and a fresh pose; any gap skips that peer for this call, which releases
                // its view below.
                if (!CoopSlotConnected(pair.Value.assignedSlot) || !pair.Value.hasPos || !pair.Value.hasIdentity || pair.Value.floor != scopedFloor ||
                    !RemotePoseFresh(pair.Value)) continue;
                // Raw mirrored animator state is never ownership. The remote
                // deaths counter must exactly match this Life.
                CoopLife life;
                if (!coopLives.TryGetValue(pair.Value.assignedSlot, out life) ||
                    life.identity != pair.Value.participantId || life.anchorFloor != scopedFloor || !LifeIsDown(life.phase)) continue;
                PlayerVitals remoteVitals;
                GameObject ghost;
                if (!playerVitals.TryGetValue(pair.Value.assignedSlot, out remoteVitals) ||
                    !ghosts.TryGetValue(pair.Key, out ghost) || ghost == null) continue;
                tk2dBaseSprite body = BodySpriteFor(pair.Key, ghost);
                // Corpse flag bits: 8 must be set for any remote corpse; 4 selects the ship
                // library, else 16 selects the alt library, else the base one; 2 selects the
                // armorless clip. For example, flags 10 (8|2) give the base library with
                // "death_coop_armorless", and flags 12 (8|4) give the ship library with
                // "death_coop".
                if (body == null || pair.Value.remoteCorpseDeaths != life.deaths ||
                    pair.Value.remoteCorpseFloor != life.anchorFloor || (pair.Value.remoteCorpseFlags & 8) == 0) continue;
                GhostCostume cp; ghostCostumes.TryGetValue(pair.Value.assignedSlot, out cp);
                tk2dSpriteAnimation remoteLibrary = cp == null ? null :
                    (pair.Value.remoteCorpseFlags & 4) != 0 ? cp.shipCorpseLibrary :
                    (pair.Value.remoteCorpseFlags & 16) != 0 ? cp.altLibrary : cp.baseLibrary;
                GhostCorpseView view = EnsureGhostCorpse(pair.Value.assignedSlot, life.identity, life.deaths, life.anchorFloor, body,
                    ghost.transform.position, remoteLibrary,
                    (pair.Value.remoteCorpseFlags & 2) != 0 ? "death_coop_armorless" : "death_coop",
                    life.anchor, remoteVitals.hitboxOffset);
                if (view != null) { DriveGhostCorpse(view, minimap); scratchGhostCorpseLive.Add(pair.Value.assignedSlot); }
            }

            // When the counts differ, some stored views were not refreshed on this call. Their
            // slots are collected first because ReleaseGhostCorpse removes entries from the
            // dictionary being scanned.
            if (ghostCorpseViews.Count != scratchGhostCorpseLive.Count)
            {
                scratchGhostCorpseStale.Clear();
                foreach (KeyValuePair<int, GhostCorpseView> pair in ghostCorpseViews)
                    if (!scratchGhostCorpseLive.Contains(pair.Key)) scratchGhostCorpseStale.Add(pair.Key);
                for (int i = 0; i < scratchGhostCorpseStale.Count; i++) ReleaseGhostCorpse(scratchGhostCorpseStale[i]);
            }
        }

        /// <summary>
        /// Keeps one view per slot, reused while identity, death count and floor all match; any
        /// mismatch replaces it. It returns null when there is no body sprite, the corpse prefab
        /// has no sprite, or the anchor lies outside any room.
        /// </summary>
        private GhostCorpseView EnsureGhostCorpse(int slot, Guid identity, int deaths, int floor, tk2dBaseSprite body,
            Vector3 bodyRootPosition, tk2dSpriteAnimation library, string clipName, Vector2 anchor, Vector2 hitboxOffset)
        {
            tk2dSpriteAnimationClip clip = library == null ? null : library.GetClipByName(clipName);
            // The last frame of the death clip is the resting corpse pose; a missing clip or an
            // empty frame list leaves frame null.
            tk2dSpriteAnimationFrame frame = clip != null && clip.frames != null && clip.frames.Length > 0 ? clip.frames[clip.frames.Length - 1] : null;
            GhostCorpseView existing;
            if (ghostCorpseViews.TryGetValue(slot, out existing) && existing.corpse != null &&
                existing.identity == identity && existing.deaths == deaths && existing.floor == floor)
            {
                // A view first built from the body's live sprite is switched to the death frame
                // once that frame becomes available, and only once.
                if (!existing.hasDeathFrame && frame != null && frame.spriteCollection != null)
                { existing.sprite.SetSprite(frame.spriteCollection, frame.spriteId); existing.hasDeathFrame = true; }
                return existing;
            }
            // Releasing first means a stale corpse is destroyed even if the rebuild below fails.
            ReleaseGhostCorpse(slot);
            if (body == null) return null;
            GameObject prefab = BraveResources.Load("Global Prefabs/PlayerCorpse", ".prefab") as GameObject;
            tk2dBaseSprite template = prefab == null ? null : prefab.GetComponent<tk2dBaseSprite>();
            Dungeonator.RoomHandler room = anchor.GetAbsoluteRoom();
            if (template == null || room == null) return null;
            tk2dSpriteCollectionData collection = frame != null && frame.spriteCollection != null ? frame.spriteCollection : body.Collection;
            int spriteId = frame != null ? frame.spriteId : body.spriteId;
            // The body sprite's offset from the hitbox centre. For example, root (10,20), sprite
            // (10.5,20) and hitbox offset (0.5,0.75) give (0,-0.75); with anchor (30,40) the
            // corpse lands at (30,39.25).
            Vector3 relativeBody = body.transform.position - bodyRootPosition - new Vector3(hitboxOffset.x, hitboxOffset.y, 0f);
            GameObject corpse = new GameObject("etgm-player-corpse" + slot);
            corpse.AddComponent<MeshRenderer>(); corpse.AddComponent<MeshFilter>();
            tk2dSprite sprite = corpse.AddComponent<tk2dSprite>();
            // The prefab only supplies the tint; the collection and sprite come from the death
            // frame or, failing that, the body's current sprite.
            sprite.Collection = collection; sprite.spriteId = spriteId; sprite.scale = body.scale; sprite.color = template.color;
            sprite.Build();
            corpse.layer = LayerMask.NameToLayer("FG_Nonsense");
            DepthLookupManager.AssignRendererToSortingLayer(sprite.renderer, DepthLookupManager.GungeonSortingLayer.PLAYFIELD);
            corpse.transform.position = new Vector3(anchor.x + relativeBody.x, anchor.y + relativeBody.y, body.transform.position.z);
            sprite.HeightOffGround = -3.5f;
            sprite.UpdateZDepth();
            GhostCorpseView view = new GhostCorpseView();
            view.identity = identity; view.deaths = deaths; view.floor = floor; view.slot = slot; view.corpse = corpse; view.sprite = sprite;
            view.room = room; view.anchor = anchor; view.hasDeathFrame = frame != null && frame.spriteCollection != null;
            ghostCorpseViews[slot] = view;
            return view;
        }

        private void DriveGhostCorpse(GhostCorpseView view, Minimap minimap)
        {
            // The corpse renderer follows its room's visibility. It is written only on change.
            bool visible = view.room.IsVisible;
            if (view.sprite.renderer.enabled != visible) view.sprite.renderer.enabled = visible;
            // Without a minimap the marker is destroyed, and it is recreated lazily once a minimap
            // exists again. If the slot has no icon prefab, the call returns and creation is
            // retried on the next call.
            if (minimap == null) { ReleaseGhostCorpseMarker(view); return; }
            if (view.marker == null)
            {
                GameObject prefab = MinimapIconPrefabFor(view.slot);
                if (prefab == null) return;
                view.marker = UnityEngine.Object.Instantiate(prefab, minimap.transform.position, Quaternion.identity);
                view.marker.name = GhostCorpseMarkerPrefix + view.slot;
                view.marker.transform.parent = minimap.transform;
                tk2dBaseSprite markerSprite = MarkerSprite(view.marker);
                if (markerSprite != null && markerSprite.renderer != null) markerSprite.renderer.sortingLayerName = "Foreground";
            }
            // The marker is shown only while the room is visible and does not block minimap
            // updates.
            ApplyMinimapMarker(view.marker, minimap, view.anchor, GhostCorpseMarkerColor,
                visible && !view.room.PreventMinimapUpdates);
        }

        private static void ReleaseGhostCorpseMarker(GhostCorpseView view)
        {
            // Nulling the field lets DriveGhostCorpse build a fresh marker later.
            if (view.marker != null) UnityEngine.Object.Destroy(view.marker);
            view.marker = null;
        }

        private void ReleaseGhostCorpse(int slot)
        {
            GhostCorpseView view;
            if (!ghostCorpseViews.TryGetValue(slot, out view)) return;
            // The entry is removed before destroying, so a missing corpse object still frees the
            // slot.
            ghostCorpseViews.Remove(slot);
            if (view.corpse != null) UnityEngine.Object.Destroy(view.corpse);
            ReleaseGhostCorpseMarker(view);
        }

        private void ClearGhostCorpses()
        {
            // Keys are copied into the scratch list because ReleaseGhostCorpse mutates
            // ghostCorpseViews.
            scratchGhostCorpseStale.Clear();
            foreach (KeyValuePair<int, GhostCorpseView> pair in ghostCorpseViews) scratchGhostCorpseStale.Add(pair.Key);
            for (int i = 0; i < scratchGhostCorpseStale.Count; i++) ReleaseGhostCorpse(scratchGhostCorpseStale[i]);
        }

        private bool IsGhostDamage(HealthHaver health, string source)
        {
            // Both the target and the source string must match; the same health object hit by any
            // other source counts as ordinary damage.
            return ghostDamageTarget == health && source == GhostDamageSource;
        }

        // Match HealthHaver's final floating-point arithmetic.
        public static bool GhostFinalDamageAllowed(HealthHaver health, float damage, string source)
        {
            // Non-ghost damage is always let through. Ghost damage is refused when it is at least
            // the current health, and the !(>) form also refuses NaN. Otherwise the remainder is
            // quantized and clamped as HealthHaver would, and must stay above 0. For example,
            // health 1 and damage 0.5 with a 0.5 quantum leave 0.5, which is allowed; health 0.5
            // and damage 0.5 are refused.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsGhostDamage(health, source)) return true;
            float health0 = health.GetCurrentHealth();
            if (!(health0 > damage)) return false;
            float next = health0 - damage;
            if (health.quantizeHealth) next = BraveMathCollege.QuantizeFloat(next, health.quantizedIncrement);
            return Mathf.Clamp(next, health.minimumHealth, health.GetMaxHealth()) > 0f;
        }

        public static IEnumerable<CodeInstruction> GhostFinalDamageTranspiler(
            IEnumerable<CodeInstruction> original, ILGenerator generator)
        {
            // After every store to NextDamageIgnoresArmor, a check is inserted that loads the
            // instance and its first and third arguments, which must line up with
            // GhostFinalDamageAllowed's (HealthHaver, float, string) parameters. On false, the
            // inserted bare ret leaves the method, so the patched method must return void.
            FieldInfo armorReset = AccessTools.Field(typeof(HealthHaver), "NextDamageIgnoresArmor");
            foreach (CodeInstruction instruction in original)
            {
                yield return new CodeInstruction(instruction);
                if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, armorReset))
                {
                    Label continuation = generator.DefineLabel();
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Ldarg_3);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "GhostFinalDamageAllowed"));
                    yield return new CodeInstruction(OpCodes.Brtrue, continuation);
                    yield return new CodeInstruction(OpCodes.Ret);
                    // The nop carries the continuation label so the original code resumes right
                    // after the injected check.
                    CodeInstruction resume = new CodeInstruction(OpCodes.Nop);
                    resume.labels.Add(continuation);
                    yield return resume;
                }
            }
        }

        private void InstallGhostEquipmentHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(DualWieldSynergyProcessor), "CheckStatus"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostDualWieldPrefix"));
            harmony.Patch(AccessTools.Method(typeof(CompanionController), "Update"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GhostCompanionLutePrefix"));
        }

        /// <summary>
        /// Returning false skips CheckStatus when the owner is a network ghost. When the cached
        /// player is null, the gun's current owner is used instead.
        /// </summary>
        public static bool GhostDualWieldPrefix(Gun ___m_gun, PlayerController ___m_cachedPlayer)
        {
            PlayerController owner = ___m_cachedPlayer;
            if (owner == null && ___m_gun != null) owner = ___m_gun.CurrentOwner as PlayerController;
            return owner == null || !IsNetworkGhost(owner);
        }

        /// <summary>
        /// Runs before every CompanionController.Update and never skips it. For a ghost owner it
        /// destroys the lute overhead effect and clears the buff flag each time.
        /// </summary>
        public static void GhostCompanionLutePrefix(PlayerController ___m_owner, ref bool ___m_hasLuteBuff, ref GameObject ___m_luteOverheadVfx)
        {
            if (___m_owner == null || !IsNetworkGhost(___m_owner)) return;
            if (___m_luteOverheadVfx != null) UnityEngine.Object.Destroy(___m_luteOverheadVfx);
            ___m_luteOverheadVfx = null; ___m_hasLuteBuff = false;
        }

        private static bool IsPermanentSecretRoom(Dungeonator.RoomHandler room)
        {
            // WasEverSecret is a raw field, not the state-dependent IsSecretRoom property.
            return room.WasEverSecretRoom || room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.SECRET;
        }

        /// <summary>
        /// A null room is never allowed. A permanent secret room is refused even after being
        /// explored, unless it is the departure room.
        /// </summary>
        private bool GhostRoomAllowed(Dungeonator.RoomHandler room)
        {
            // Allow the room the ghost just left only until rooms around it
            // resolve; do not use this as a general loophole for entering locked
            // or undiscovered secret doors.
            return room != null && (room == ghostDepartureRoom ||
                (!IsPermanentSecretRoom(room) && ghostExploredRooms.Contains(room)));
        }

        /// <summary>
        /// Acts only on a proposed move that is still valid, while a session is running and the
        /// local downed player is a ghost outside a level load; in any other case the move is left
        /// alone.
        /// </summary>
        private void RestrictGhostMovement(SpeculativeRigidbody body, IntVector2 previousOffset,
            IntVector2 pixelOffset, ref bool validLocation)
        {
            GameManager gm = GameManager.Instance;
            if (!sessionStarted || !localDowned || !gm.PrimaryPlayer.IsGhost || !validLocation ||
                gm.IsLoadingLevel || BraveUtility.isLoadingLevel) return;
            // If the footprint proves the ghost has left the departure room, the
            // exemption is spent.
            if (ghostDepartureRoom != null)
            {
                Dungeonator.RoomHandler current = ResolveFootprintRoom(SampleRoomFootprint(gm.PrimaryPlayer), null);
                // An unresolved footprint leaves the exemption in place; only a different,
                // resolved room clears it.
                if (current != null && current != ghostDepartureRoom) ghostDepartureRoom = null;
            }
            PixelCollider collider = body.PrimaryPixelCollider;
            IntVector2 lower = collider.LowerLeft, upper = collider.UpperRight;
            // Pixel bounds are divided by 16 and floored to cells. For example, lower x 5 plus
            // offset 30 gives 35/16 = 2.19, so cell 2; upper x 20 plus 30 gives 50/16, so cell 3;
            // both columns are then checked.
            int minX = Mathf.FloorToInt((lower.x + pixelOffset.x) / 16f);
            int minY = Mathf.FloorToInt((lower.y + pixelOffset.y) / 16f);
            int maxX = Mathf.FloorToInt((upper.x + pixelOffset.x) / 16f);
            int maxY = Mathf.FloorToInt((upper.y + pixelOffset.y) / 16f);
            for (int x = minX; x <= maxX; x++)
            for (int y = minY; y <= maxY; y++)
            {
                Dungeonator.CellData cell = gm.Dungeon.data.GetCellSafe(new IntVector2(x, y));
                bool allow = false;
                // An exit cell needs both connected rooms allowed, and a door-frame cell needs
                // both its upstream and downstream rooms. Any other cell uses its parent room, and
                // a null cell is refused.
                if (cell != null) allow = cell.isExitCell ?
                    GhostRoomAllowed(cell.connectedRoom1) && GhostRoomAllowed(cell.connectedRoom2) :
                    cell.isDoorFrameCell && cell.occlusionData.occlusionParentDefintion != null ?
                    GhostRoomAllowed(cell.occlusionData.occlusionParentDefintion.upstreamRoom) &&
                    GhostRoomAllowed(cell.occlusionData.occlusionParentDefintion.downstreamRoom) :
                    GhostRoomAllowed(cell.parentRoom);
                // The first refused cell rejects the whole move and counts it in
                // ghostMovementBlocked.
                if (!allow) { validLocation = false; ghostMovementBlocked++; return; }
            }
        }

        private static bool IsNetworkGhost(PlayerController player)
        {
            // A player who is a ghost outside a started session is treated as a normal player by
            // the room forwarders below.
            return Instance != null && Instance.sessionStarted && player.IsGhost;
        }

        /// <summary>
        /// Stands in for RoomHandler.PlayerEnter: non-ghosts get the native call. A ghost instead
        /// gets the room shown, the physics tilemap switched to the room's override or the main
        /// tilemap, a music notification and exit processing.
        /// </summary>
        public static void GhostRoomEnter(Dungeonator.RoomHandler room, PlayerController player)
        {
            if (!IsNetworkGhost(player)) { room.PlayerEnter(player); return; }
            Instance.ShowGhostRoom(room, player);
            tk2dTileMap tileMap = room.OverrideTilemap != null ? room.OverrideTilemap : GameManager.Instance.Dungeon.MainTilemap;
            // Cached tiles are cleared only when the tilemap actually changes, so they never refer
            // to the previous map.
            if (PhysicsEngine.Instance.TileMap != tileMap)
            {
                PhysicsEngine.Instance.ClearAllCachedTiles();
                PhysicsEngine.Instance.TileMap = tileMap;
            }
            GameManager.Instance.DungeonMusicController.NotifyEnteredNewRoom(room);
            Pixelator.Instance.ProcessRoomAdditionalExits(player.transform.position.IntXY(VectorConversions.Round), room, false);
        }

        /// <summary>
        /// Same forwarding pattern for visibility; a ghost only gets the local show, with no native
        /// callback.
        /// </summary>
        public static void GhostRoomVisible(Dungeonator.RoomHandler room, PlayerController player)
        {
            if (!IsNetworkGhost(player)) { room.OnBecameVisible(player); return; }
            Instance.ShowGhostRoom(room, player);
        }

        /// <summary>
        /// On exit a ghost gets HideGhostRoom instead of the native PlayerExit.
        /// </summary>
        public static void GhostRoomExit(Dungeonator.RoomHandler room, PlayerController player)
        {
            if (!IsNetworkGhost(player)) { room.PlayerExit(player); return; }
            Instance.HideGhostRoom(room, player);
        }

        public static void GhostRoomInvisible(Dungeonator.RoomHandler room, PlayerController player)
        {
            if (!IsNetworkGhost(player)) { room.OnBecameInvisible(player); return; }
            Instance.HideGhostRoom(room, player);
        }

        /// <summary>
        /// Per-cell updates for a ghost only refresh the show state; the native PlayerInCell is
        /// skipped.
        /// </summary>
        public static void GhostRoomCell(Dungeonator.RoomHandler room, PlayerController player, IntVector2 cell, Vector2 corner)
        {
            if (!IsNetworkGhost(player)) { room.PlayerInCell(player, cell, corner); return; }
            Instance.ShowGhostRoom(room, player);
        }

        /// <summary>
        /// The restoring flag bypasses the explored-room check. It returns early only when the room
        /// was already tracked and is still CURRENT; a tracked room whose visibility was changed
        /// elsewhere is forced back.
        /// </summary>
        private void ShowGhostRoom(Dungeonator.RoomHandler room, PlayerController player, bool restoring = false)
        {
            if (!restoring && !GhostRoomAllowed(room)) return;
            if (!ghostVisibleRooms.Add(room) && room.visibility == Dungeonator.RoomHandler.VisibilityStatus.CURRENT) return;
            room.visibility = Dungeonator.RoomHandler.VisibilityStatus.CURRENT;
            room.SetRoomActive(true);
            Pixelator.Instance.ProcessOcclusionChange(player.transform.position.IntXY(VectorConversions.Round), 1f, room, true);
            // Scans every ObjectVisibilityManager in the scene on each show and updates only those
            // whose parent room matches.
            foreach (ObjectVisibilityManager manager in UnityEngine.Object.FindObjectsOfType<ObjectVisibilityManager>())
                if (manager.parentRoom == room) manager.ChangeToVisibility(Dungeonator.RoomHandler.VisibilityStatus.CURRENT, false);
        }

        private void HideGhostRoom(Dungeonator.RoomHandler room, PlayerController player)
        {
            // The room leaves ghostVisibleRooms before the occupancy checks, so a room kept
            // visible below is re-added by the next ShowGhostRoom.
            if (!ghostVisibleRooms.Remove(room) && room.visibility != Dungeonator.RoomHandler.VisibilityStatus.CURRENT) return;
            // The room stays lit while a living local occupant or any remote player is in it.
            if (IsLivingLocalRoomOccupant(player) && player.CurrentRoom == room) return;
            foreach (Peer peer in remotePlayers.Values) if (ResolveRemoteRoom(peer) == room) return;
            room.visibility = Dungeonator.RoomHandler.VisibilityStatus.VISITED;
            // Clears the room's own visible flag through the GhostRoomNativeVisible reflection
            // handle, with the occlusion pass dimmed to 0.3 rather than 1.
            GhostRoomNativeVisible.SetValue(room, false);
            Pixelator.Instance.ProcessOcclusionChange(player.transform.position.IntXY(VectorConversions.Round), 0.3f, room, true);
            foreach (ObjectVisibilityManager manager in UnityEngine.Object.FindObjectsOfType<ObjectVisibilityManager>())
                if (manager.parentRoom == room) manager.ChangeToVisibility(Dungeonator.RoomHandler.VisibilityStatus.VISITED, false);
        }
    }
}
