/*
 * Keeps host and clients in step by hooking the game's room sealing, floor loading, foyer
 * departure and enemy lifecycle. On a client, room enemy queries are answered from networked room
 * snapshots, native floor loads are blocked unless the client is following the host, and natively
 * enabled enemies are quarantined and moved away; seal and spawn packets are applied, or held
 * pending while a floor load is in progress. On the host, each newly enabled enemy gets a wire id
 * and its definition is broadcast, while damage, death and finalize hooks record hit direction,
 * damage cause and a finalized death descriptor. Erase and finalized-death records are stored by
 * wire id, capped at 512 entries and pruned after 5 seconds. Static hooks reach instance state
 * through Instance and fall back to native behaviour, or do nothing, when it is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Prefix for the room's active-enemy query. On a client it always returns false, so the
        /// native check is skipped and __result comes only from the host's room snapshot. A
        /// RoomClear query is true when the snapshot's enemies count is above zero; any other type
        /// is true when flag bit 4 is set; with no snapshot the answer is false. Example: with
        /// enemies=0 and flags=4, RoomClear gives false and other types give true. Hosts and runs
        /// with no plugin use the native answer.
        /// </summary>
        public static bool ClientHasNoActiveEnemies(RoomHandler __instance, RoomHandler.ActiveEnemyType __0, ref bool __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return true;
            if (!plugin.IsClient) return true;
            NetworkRoom snapshot;
            __result = plugin.networkRooms.TryGetValue(NetworkRoomKey(__instance.area.basePosition), out snapshot)
                && (__0 == RoomHandler.ActiveEnemyType.RoomClear
                    ? snapshot.enemies > 0
                    : (snapshot.flags & 4) != 0);
            return false;
        }
        /// <summary>
        /// After any native seal, passes the room to PublishNetworkRoom.
        /// </summary>
        public static void SealRoomPostfix(RoomHandler __instance) { EtgMultiplayerPlugin plugin = Instance; if (plugin != null) plugin.PublishNetworkRoom(__instance); }
        public static void UnsealRoomPostfix(RoomHandler __instance, bool __runOriginal)
        {
            // Publish only after the native unseal actually ran on the host.
            EtgMultiplayerPlugin plugin = Instance;
            // __runOriginal is false when a prefix skipped the native unseal, so nothing is
            // published for an unseal that did not happen; clients and sessions not yet started
            // also stop here.
            if (!__runOriginal || plugin == null || !plugin.hosting || !plugin.sessionStarted) return;
            // The remote entry door is reopened only when the room is fully unsealed and no NPC
            // SealAll state holds it shut; the room state is published in either case.
            if (!__instance.IsSealed && __instance.npcSealState != RoomHandler.NPCSealState.SealAll)
                plugin.SetRemoteEntryDoorSealed(__instance, false);
            plugin.PublishNetworkRoom(__instance);
        }
        private void HandleRoomSeal(byte[] data)
        {
            // On a client that has a floor descriptor, a packet arriving mid-load only overwrites
            // the pending flag. Only the last seal state received during the load survives to be
            // applied later.
            if (IsClient && currentFloorDescriptor != null)
            {
                // While a floor load is in progress, remember the seal state
                // and apply it once the destination floor is in place.
                if (clientLoadingFloor != null ||
                    followLoadTimer >= 0f ||
                    pendingStartSeen)
                {
                    hasPendingRoomSeal = true;
                    // Byte 6 is the seal flag: the value 1 means sealed, and any other value means
                    // unsealed.
                    pendingRoomSealed = data[6] == 1;
                    return;
                }
            }
            bool sealed_ = data[6] == 1;
            // A repeated packet with the same state does nothing, so SealRoom or UnsealRoom runs
            // only when the state changes.
            if (currentRoomSealed == sealed_) return;
            currentRoomSealed = sealed_;
            try
            {
                GameManager gm = GameManager.Instance;
                // The packet names no room, so the state is applied to whatever room the primary
                // player is in at that moment.
                RoomHandler room = gm != null && gm.PrimaryPlayer != null ? gm.PrimaryPlayer.CurrentRoom : null;
                if (room != null)
                {
                    // The flag is raised only around the native call and cleared in finally, so it
                    // cannot stay set if SealRoom or UnsealRoom throws.
                    applyingNetworkRoom = true;
                    try
                    {
                        if (sealed_) room.SealRoom();
                        else room.UnsealRoom();
                    }
                    finally
                    {
                        applyingNetworkRoom = false;
                    }
                }
                LogBoth("Host " + (sealed_ ? "SEALED" : "UNSEALED") + " the room - following.");
            }
            catch (Exception e) { LogBoth("room seal apply failed: " + e.Message); }
        }
        internal static string NativeBreachReturnSignal()
        {
            // The two native flags are checked in this order, and the name of the first one that
            // is set is returned; null means no return to the Breach is under way.
            if (GameManager.IsReturningToBreach) return "IsReturningToBreach";
            if (GameManager.IsReturningToFoyerWithPlayer) return "IsReturningToFoyerWithPlayer";
            return null;
        }

        /// <summary>
        /// Prefix for the native next-level load. Returning false cancels the load, and setting
        /// __state tells the postfix to run the after-load work. The checks run in a fixed order: a
        /// native Breach return always passes; a client in a session is blocked unless it is
        /// following the host; a client in a coordinated restart is seeded from the floor it is
        /// loading; and the host's outermost load is deferred or marked.
        /// </summary>
        public static bool LoadNextLevelHook(ref bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            string nativeBreachSignal = NativeBreachReturnSignal();
            if (nativeBreachSignal != null)
            {
                if (plugin != null)
                {
                    // The Breach return goes ahead even when the recovery flush reports it is
                    // incomplete; the failure is only logged.
                    if (!plugin.FlushRecoveryWrites(true, true))
                        plugin.LogBoth("Recovery Breach return flush incomplete; previous durable state retained.");
                    plugin.LogBoth("LoadNextLevel passed through: native return to the Breach (" + nativeBreachSignal + ").");
                }
                return true;
            }
            if (plugin != null && plugin.IsClient && plugin.sessionStarted && !plugin.followingHostLoad)
            {
                // The client only changes floors when following the host's load.
                return false;
            }
            if (plugin != null && plugin.IsClient && plugin.coordinatedRestart && plugin.clientLoadingFloor != null)
            {
                // Seed the run with the floor about to be loaded so it matches the host's.
                plugin.InitializeSeed(plugin.clientLoadingFloor.seed);
            }
            // A depth of 0 means no marked host load is already under way. Once it is set to 1, a
            // nested LoadNextLevel skips this block and runs natively.
            if (plugin != null && plugin.hosting && !plugin.IsClient && plugin.sessionStarted
                && plugin.nativeFloorLoadDepth == 0)
            {
                // While hostFloorLoading is set, a second native load request is dropped.
                if (plugin.hostFloorLoading) return false;
                // When a host checkpoint can begin for the described destination, the native load
                // is cancelled here.
                if (plugin.TryBeginHostCheckpoint(
                        plugin.DescribeNativeDestination(null, true), true, null))
                    return false;
                plugin.OnBeforeLoadNextLevel();
                plugin.nativeFloorLoadDepth = 1;
                __state = true;
            }
            return true;
        }

        public static void LoadNextLevelPostfix(bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Runs the after-load step for loads the host marked in the prefix, and on a client
            // for loads it is following; other loads get nothing.
            if (plugin != null && (__state || plugin.followingHostLoad)) plugin.OnAfterLoadNextLevel();
        }

        public static bool FoyerProcessPlayerEnteredPrefix(PlayerController p)
        {
            // During a session, skip the native foyer handling once the game is
            // no longer in the foyer or is loading a level.
            EtgMultiplayerPlugin plugin = Instance;
            // Both checks need the session to be started and a GameManager to exist; the native
            // handler is skipped outside the foyer or while a level is loading.
            if (plugin != null && plugin.sessionStarted && GameManager.HasInstance
                && GameManager.Instance != null && (!GameManager.Instance.IsFoyer || GameManager.Instance.IsLoadingLevel))
                return false;
            return true;
        }

        // Clears the foyer's gun lock on every player and re-shows the selected gun.
        internal int UnlockDepartedFoyerGuns(GameManager gm, bool onlyIfLocked = false)
        {
            // Returns the number of players processed. With onlyIfLocked, players whose ForceNoGun
            // is already false are neither changed nor counted. Example: two players of whom one
            // is locked gives 1 with onlyIfLocked and 2 without it.
            if (gm == null || gm.AllPlayers == null) return 0;
            int touched = 0;
            for (int i = 0; i < gm.AllPlayers.Length; i++)
            {
                PlayerController player = gm.AllPlayers[i];
                if (player == null || player.inventory == null) continue;
                if (onlyIfLocked && !player.inventory.ForceNoGun) continue;
                player.inventory.ForceNoGun = false;
                List<Gun> guns = player.inventory.AllGuns;
                Gun selected = player.CurrentGun;
                // A player with guns but no current gun is moved to the next gun with ChangeGun(1,
                // ...), so the visibility pass below has a selection to show.
                if (selected == null && guns != null && guns.Count > 0)
                {
                    player.inventory.ChangeGun(1, false, true);
                    selected = player.CurrentGun;
                }
                if (guns != null)
                {
                    // Every gun's GameObject is switched off except the selected one, and except
                    // the secondary gun while dual wielding.
                    for (int k = 0; k < guns.Count; k++)
                    {
                        Gun g = guns[k];
                        if (g == null) continue;
                        bool sel = g == selected
                            || (player.inventory.DualWielding && g == player.CurrentSecondaryGun);
                        g.gameObject.SetActive(sel);
                    }
                }
                else if (selected != null)
                {
                    selected.gameObject.SetActive(true);
                }
                // After the guns are shown again, the hand attachment is refreshed and any
                // override shader and alternate costume library are cleared.
                player.ProcessHandAttachment();
                player.ClearOverrideShader();
                player.AlternateCostumeLibrary = null;
                // The gun UI is refreshed only for a living player who now has a selected gun and
                // only when the UI root exists.
                if (GameUIRoot.HasInstance && GameUIRoot.Instance != null
                    && selected != null && player.healthHaver != null && !player.healthHaver.IsDead)
                    GameUIRoot.Instance.UpdateGunData(player.inventory, 0, player);
                touched++;
            }
            return touched;
        }

        private void CheckClientPlayerReadyForFloorLoad(PlayerController player, ref bool ready)
        {
            // This can only veto: it sets ready to false when the player or inventory is missing
            // and never sets it to true, so the caller's other checks still decide.
            if (player == null || player.inventory == null) ready = false;
        }

        private void OnClientFloorNativeReady(GameManager gm)
        {
            // The transition overlay is cleared on every call, even for foyer loads that stop on
            // the next lines.
            ClearSequentialPastTransitionOverlay();
            if (gm == null || gm.IsFoyer) return;
            if (gm.CurrentLevelOverrideState == GameManager.LevelOverrideState.FOYER) return;
            // Only players still locked are released, so a floor load never re-selects or re-shows
            // guns for players who were already unlocked.
            int released = UnlockDepartedFoyerGuns(gm, true);
            if (released > 0) LogBoth("MIDRUN-GUN-UNLOCK: post-load ForceNoGun cleared for " + released + " player(s).");
        }

        internal void OnAfterLoadNextLevel()
        {
            if (!sessionStarted) return;
            // Hosts run this after their own marked loads; clients run it only while following a
            // host load.
            if (IsClient && !followingHostLoad) return;
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null) return;
                // Stale supporting platforms are cleared after every load, before the foyer check,
                // so this also runs for floor-to-floor loads.
                ClearStalePlayerSupportingPlatforms(gm, null, true);
                if (!gm.IsFoyer) return;
                // Only a load that leaves the foyer clears IsFoyer and unlocks the guns of every
                // player, whether or not they were locked.
                gm.IsFoyer = false;
                int touched = UnlockDepartedFoyerGuns(gm, false);
                LogBoth("Departed foyer - guns unlocked for " + touched + " player(s).");
            }
            catch (Exception e)
            {
                LogBoth("DepartFoyer failed: " + e.Message);
            }
        }

        public static void EnemyErasePrefix(AIActor __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            // The fire counter goes up on every call, even once the table is full or the actor is
            // untracked.
            plugin.deathEraseHookFires++;
            // Once 512 erase records are held, no more are added until PruneErasedActors drops
            // entries older than 5 seconds.
            if (plugin.erasedEntities.Count >= 512) return;
            int id = plugin.EnemyIdForActor(__instance);
            // Only the first erase is logged, to show how the hook sees the actor and the table.
            if (!plugin.eraseHookLogged)
            {
                plugin.eraseHookLogged = true;
                string guid = null;
                try { guid = __instance.EnemyGuid; } catch (Exception) { }
                plugin.LogBoth("erase hook: actor=" + __instance.name + " guid=" + guid
                    + " table=" + plugin.enemyStates.Count + " wireId=" + id
                    + " dead=" + (__instance.healthHaver != null && __instance.healthHaver.IsDead));
            }
            // Actors without a wire id are not recorded. A record makes CaptureFinalizedDeath
            // ignore that id, so a despawn outranks a later death.
            if (id < 0) return;
            EnemyState state;
            // With no tracked state, the record is marked as not a displacer image.
            bool incarnation = plugin.enemyStates.TryGetValue(id, out state) && IsDisplacerImage(state, __instance);
            plugin.erasedEntities[id] = new ErasedEnemy { at = Time.unscaledTime, displacerImage = incarnation };
        }

        /// <summary>
        /// Returns null when nothing can be decided (null actor or an exception) and false when no
        /// corpse is expected: no corpse object, a stealth death, a falling actor, a black phantom,
        /// or a NativeCorpsePolicy that disallows it. Otherwise it returns true, and a counter
        /// records whether a registered corpse was already found nearby or the expectation comes
        /// only from the prefab.
        /// </summary>
        private Nullable<bool> CorpseExpectedNatively(AIActor actor)
        {
            try
            {
                if (actor == null) return null;                                             // unknown
                if (actor.CorpseObject == null || actor.StealthDeath || actor.IsFalling
                    || actor.IsBlackPhantom) return false;
                NativeCorpsePolicy exact = actor.GetComponent<NativeCorpsePolicy>();
                if (exact != null && !exact.allowCorpse) return false;
                if (CorpseRegisteredNear(actor)) deathPolicyCorpseByRegistry++;
                else deathPolicyCorpseByPrefab++;
                return true;                                                                // positive corpse expectation
            }
            catch (Exception) { return null; }
        }

        // Looks for a registered corpse close to the actor's position.
        private bool CorpseRegisteredNear(AIActor actor)
        {
            try
            {
                if (actor == null) return false;
                Vector2 at = actor.transform.position;
                List<GameObject> corpses = StaticReferenceManager.AllCorpses;
                if (corpses == null) return false;
                for (int i = 0; i < corpses.Count; i++)
                {
                    GameObject c = corpses[i];
                    // The squared distance is compared with PlayerBurnBurstBaseMagnitude, so that
                    // value serves as a squared radius; only DebrisObjects marked IsCorpse count.
                    if (c == null || ((Vector2)c.transform.position - at).sqrMagnitude > PlayerBurnBurstBaseMagnitude) continue;
                    DebrisObject debris = c.GetComponent<DebrisObject>();
                    if (debris != null && debris.IsCorpse) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        // -- Enemy status model --------------------------------------
        // Status flags: 1 = frozen, 2 = fire effect active, 4 = standing in poison goop.
        private static byte NativeStatusFlags(AIActor actor)
        {
            // Each flag is read in its own try block, so a failure reading one leaves the others
            // intact. Example: a frozen actor standing in poison goop returns 1 | 4 = 5.
            byte flags = 0;
            if (actor == null) return flags;
            try { if (actor.IsFrozen) flags |= 1; }
            catch (Exception) { }
            try
            {
                // The active-effect list is private to GameActor, so it is read through
                // reflection; fire is detected by the effect's runtime type name.
                FieldInfo fi = typeof(GameActor).GetField("m_activeEffects", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                System.Collections.IList effects = fi != null ? fi.GetValue(actor) as System.Collections.IList : null;
                if (effects != null)
                    foreach (object e in effects)
                        if (e != null && e.GetType().Name == "GameActorFireEffect") flags |= 2;
            }
            catch (Exception) { }
            try
            {
                GoopDefinition goop = actor.CurrentGoop;
                if (goop != null && (goop.damageTypes & CoreDamageTypes.Poison) != 0) flags |= 4;
            }
            catch (Exception) { }
            return flags;
        }

        // -- Vanilla tint replication (death + sustained) ------------
        private static void NativeDeathTint(AIActor actor, out byte tintFlags, out Color tint)
        {
            // Reads the actor's _OverrideColor tint; an active effect with a
            // death tint takes precedence, the last one in the list winning.
            tintFlags = 0; tint = new Color(1f, 1f, 1f, 0f);
            // The default of white with zero alpha and tintFlags 0 means no tint. A tint is
            // reported only when the material has _OverrideColor with alpha above zero, and then
            // starts from CurrentOverrideColor.
            if (actor == null) return;
            try
            {
                tk2dBaseSprite spr = actor.sprite;
                if (spr == null || spr.renderer == null) return;
                Material m = spr.renderer.sharedMaterial;
                if (m == null || !m.HasProperty("_OverrideColor")) return;
                if (m.GetColor("_OverrideColor").a <= 0f) return;   // material at rest
                tint = actor.CurrentOverrideColor;
                tintFlags = 1;
                FieldInfo fi = typeof(GameActor).GetField("m_activeEffects", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                System.Collections.IList active = fi != null ? fi.GetValue(actor) as System.Collections.IList : null;
                if (active == null) return;
                foreach (object entry in active)
                {
                    GameActorEffect effect = entry as GameActorEffect;
                    if (effect != null && effect.AppliesDeathTint) tint = effect.DeathTintColor;
                }
            }
            catch (Exception) { }
        }

        // -- Frozen/shattered body appearance ----
        // 0 = none, 1 = death frozen, 2 = shatter, 3 = instant shatter.
        private static byte NativeDeathVariant(AIActor actor)
        {
            // Only the first FreezeOnDeath found among the children, inactive ones included, is
            // used. IsDeathFrozen and IsDisintegrating are checked before the animation clip.
            if (actor == null || actor.gameObject == null) return 0;
            FreezeOnDeath freeze = null;
            try
            {
                FreezeOnDeath[] all = actor.gameObject.GetComponentsInChildren<FreezeOnDeath>(true);
                if (all != null && all.Length > 0) freeze = all[0];
            }
            catch (Exception) { }
            if (freeze == null) return 0;
            try { if (freeze.IsDeathFrozen) return 1; } catch (Exception) { }
            try { if (freeze.IsDisintegrating) return 2; } catch (Exception) { }
            string current = null;
            try
            {
                tk2dSpriteAnimator animator = actor.sprite != null ? actor.sprite.GetComponent<tk2dSpriteAnimator>() : null;
                if (animator == null) animator = actor.GetComponentInChildren<tk2dSpriteAnimator>();
                if (animator != null && animator.CurrentClip != null) current = animator.CurrentClip.name;
            }
            catch (Exception) { }
            // The currently playing clip names which death result owns the body.
            if (string.IsNullOrEmpty(current)) return 0;
            // Example: when the playing clip's name equals deathShatterAnim the result is 2; any
            // clip matching none of the three names gives 0.
            if (current == freeze.deathFreezeAnim) return 1;
            if (current == freeze.deathShatterAnim) return 2;
            if (current == freeze.deathInstantShatterAnim) return 3;
            return 0;
        }

        private int EnemyIdForActor(AIActor actor)
        {
            // Linear scan comparing by reference, so the cost grows with the enemy table; -1 means
            // the actor is not tracked.
            if (actor == null) return -1;
            foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
                if (kv.Value != null && ReferenceEquals(kv.Value.actor, actor)) return kv.Key;
            return -1;
        }

        // Erase records are kept for 5 seconds, then released.
        private void PruneErasedActors()
        {
            // Expired keys are gathered first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws. Example: a record made at 10.0 is kept at
            // 15.0 (a gap of exactly 5) and removed at 15.1. The list is created only when
            // something has expired.
            if (erasedEntities.Count == 0) return;
            float now = Time.unscaledTime;
            List<int> expired = null;
            foreach (KeyValuePair<int, ErasedEnemy> kv in erasedEntities)
            {
                if (now - kv.Value.at <= 5f) continue;
                if (expired == null) expired = new List<int>();
                expired.Add(kv.Key);
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++) erasedEntities.Remove(expired[i]);
        }

        // Finalized-death records follow the same 5-second lifecycle.
        private void PruneFinalizedHostDeaths()
        {
            // Uses the same 5-second window and collect-then-remove pattern as PruneErasedActors.
            if (finalizedHostDeaths.Count == 0) return;
            float now = Time.unscaledTime;
            List<int> expired = null;
            foreach (KeyValuePair<int, FinalizedHostDeath> kv in finalizedHostDeaths)
            {
                if (now - kv.Value.at <= 5f) continue;
                if (expired == null) expired = new List<int>();
                expired.Add(kv.Key);
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++) finalizedHostDeaths.Remove(expired[i]);
        }

        // Host-side capture of a concluded enemy death.
        public static void HealthHaverFinalizeDeathPostfix(HealthHaver __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Host only. Each capture has its own try block, so a failure in the death capture
            // still lets the tutorial kill be captured, and no exception reaches the native death
            // path.
            if (plugin == null || !plugin.hosting) return;
            try { plugin.CaptureFinalizedDeath(__instance); }
            catch (Exception) { }
            try { plugin.CaptureNpcTutorialKill(__instance); }
            catch (Exception) { }
        }

        /// <summary>
        /// Guards run in a fixed order: no actor, a persisting body, an untracked id, an erase
        /// already recorded, an earlier finalized record, the 512 cap, missing state, a silently
        /// retired id, and a companion. Only a death that passes all of them is assembled into a
        /// descriptor and stamped with the time, for 5-second pruning.
        /// </summary>
        private void CaptureFinalizedDeath(HealthHaver health)
        {
            AIActor actor = null;
            try { actor = health != null ? health.aiActor : null; }
            catch (Exception) { }
            if (actor == null) return;
            if (health.persistsOnDeath) return;
            int id = EnemyIdForActor(actor);
            if (id < 0) return;
            if (erasedEntities.ContainsKey(id)) return;             // despawn wins the terminal race
            if (finalizedHostDeaths.ContainsKey(id)) return;        // first true conclusion holds
            if (finalizedHostDeaths.Count >= 512) return;
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) || state == null) return;
            if (silentRetiredEnemyIds.Contains(id)) return;
            if (CompanionAdmission.ActorIsCompanion(actor)) return; // friendly attrition is not vanilla death
            bool manualFinale;
            EnemyDeathDescriptor descriptor = AssembleHostDeath(id, state, actor, out manualFinale);
            FinalizedHostDeath record = new FinalizedHostDeath();
            record.descriptor = descriptor;
            record.manual = manualFinale;
            record.at = Time.unscaledTime;
            finalizedHostDeaths[id] = record;
            finalizedDeathCaptures++;
            // Only the first capture is logged, to show the corpse policy chosen.
            if (!finalizedDeathHookLogged)
            {
                finalizedDeathHookLogged = true;
                string guid = null;
                try { guid = actor.EnemyGuid; } catch (Exception) { }
                LogBoth("finalize hook: actor=" + actor.name + " guid=" + guid + " wireId=" + id
                    + " corpsePolicy=" + descriptor.corpsePolicy);
            }
        }

        // -- Oriented corpses: the killing hit's direction is recorded on the host.
        public static void HealthHaverDieHook(HealthHaver __instance, Vector2 finalDamageDirection)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting) return;
            // Records only the final hit's direction, stored by GameObject instance id rather than
            // by wire id.
            plugin.RecordDeathDirection(__instance, finalDamageDirection);
        }

        public static void HealthHaverDamageHook(HealthHaver __instance, string sourceName,
            CoreDamageTypes damageTypes, DamageCategory damageCategory)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting) return;
            // Ghost damage is ignored, so the recorded cause comes from the latest hit that is not
            // ghost damage.
            if (plugin.IsGhostDamage(__instance, sourceName)) return;
            plugin.RecordDamageCause(__instance, damageTypes, damageCategory);
        }

        internal void RecordDeathDirection(HealthHaver health, Vector2 direction)
        {
            AIActor actor = null;
            try { actor = health != null ? health.aiActor : null; } catch { }
            if (actor == null || actor.gameObject == null) return;
            // At 512 entries both the angle and cause tables are cleared together, rather than
            // removing single entries.
            if (hostDeathAngles.Count >= 512) { hostDeathAngles.Clear(); hostDeathCauses.Clear(); }
            int instance = actor.gameObject.GetInstanceID();
            hostDeathAngles[instance] = EnemyDeathProfiles.QuantiseAngle(Vector2Extensions.ToAngle(direction));
        }

        internal void RecordDamageCause(HealthHaver health, CoreDamageTypes damageTypes, DamageCategory damageCategory)
        {
            AIActor actor = null;
            try { actor = health != null ? health.aiActor : null; } catch { }
            if (actor == null || actor.gameObject == null) return;
            if (hostDeathCauses.Count >= 512) { hostDeathCauses.Clear(); }
            // Damage types go in the low bits and the category is shifted left by 8. Example: a
            // types value of 4 with category 2 packs to 4 | 512 = 516. The cause table alone is
            // cleared when it reaches 512.
            hostDeathCauses[actor.gameObject.GetInstanceID()] = (int)damageTypes | ((int)damageCategory << 8);
        }

        public static void EnemyEnableHook(AIActor __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            // The three observers run in this order for every enabled actor, on host and client
            // alike.
            plugin.ObserveOldKingActor(__instance);
            plugin.RenewAuthoredAudioEnemyLease(__instance);
            plugin.OnEnemyEnabled(__instance);
        }

        internal void OnEnemyEnabled(AIActor actor)
        {
            // Nothing is processed while spawningDummy is set. The Lord of the Jammed, deferred
            // companions and companions are each handled before the host/client split.
            if (spawningDummy) return;
            try
            {
                if (actor.GetComponent<SuperReaperController>() != null)
                {
                    NoteLordOfTheJammedActor(actor);
                    return;
                }
                if (DeferCompanionAdmission(actor)) return;
                if (CompanionAdmission.ActorIsCompanion(actor))
                {
                    companionAdmissionSuppressed++;
                    return;
                }
                if (IsClient)
                {
                    // The client runs no native enemies: quarantine the actor and move it away once.
                    int instance = actor.gameObject.GetInstanceID();
                    bool firstExile = exiledActors.Add(instance);
                    foreach (MonoBehaviour behaviour in actor.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        // Every behaviour except the sprite, the animator and the quarantine
                        // component is disabled, and colliders and renderers are turned off; the
                        // actor is then marked gone and removed from the global enemy list.
                        if (!(behaviour is tk2dBaseSprite) && !(behaviour is tk2dSpriteAnimator) && !(behaviour is NativeEnemyQuarantine))
                            behaviour.enabled = false;
                    }
                    foreach (Collider collider in actor.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                    foreach (Renderer renderer in actor.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                    NativeEnemyQuarantine quarantine = actor.GetComponent<NativeEnemyQuarantine>();
                    if (quarantine == null) quarantine = actor.gameObject.AddComponent<NativeEnemyQuarantine>();
                    quarantine.enabled = true;
                    quarantine.Suppress();
                    actor.IsGone = true;
                    if (StaticReferenceManager.AllEnemies != null) StaticReferenceManager.AllEnemies.Remove(actor);
                    if (firstExile)
                    {
                        // The exile offset is added to both the position and the quarantine's
                        // record, so the quarantine knows the total distance the actor was moved.
                        actor.transform.position += NativeEnemyExileOffset;
                        quarantine.ExileOffset += NativeEnemyExileOffset;
                    }
                    return;
                }
                // On the host, an actor without a resource identity is never tracked or broadcast.
                string guid = EnemyResourceIdentity(actor);
                if (string.IsNullOrEmpty(guid)) return;
                if (IsAdvancedDragunActor(actor)) MarkReplacedDragunBodiesSilentRetired(actor);
                // An actor re-enabled on the same floor keeps its wire id and is re-registered and
                // re-broadcast; an entry from an earlier floor does not match, so the actor gets a
                // new id.
                foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
                {
                    if (kv.Value.actor == actor && kv.Value.floor == hostFloorCounter)
                    {
                        // Already tracked on this floor: re-announce its definition.
                        TrackHostBossCandidate(kv.Key, kv.Value);
                        RegisterMimicBeamOwner(kv.Key, kv.Value);
                        RegisterChargeCandidate(kv.Key, kv.Value);
                        RegisterEnemyLaserCandidate(kv.Key, kv.Value);
                        BroadcastWorldPacket(BuildEnemyDefinition(kv.Key, kv.Value));
                        return;
                    }
                }
                EnemyState state = new EnemyState();
                state.actor = actor;
                state.guid = guid;
                state.floor = hostFloorCounter;
                state.prev = state.net = actor.transform.position;
                ushort wireId;
                // Allocation advances nextEnemyId. When it fails, the actor is left untracked and
                // the failure is counted and logged.
                if (!EntityIdAllocator.TryAllocate(ref nextEnemyId, out wireId))
                {
                    enemyIdSpaceExhausted++;
                    LogBoth("Enemy id space exhausted on floor " + hostFloorCounter + "; refusing to reuse a buried id for " + guid);
                    return;
                }
                int id = wireId;
                state.wireId = wireId;
                enemyStates[id] = state;
                // The state is stored before the child, boss, beam, charge and laser registrations
                // and the broadcast, all of which use this id.
                TrackHostEnemyChild(id, state);
                TrackHostBossCandidate(id, state);
                RegisterMimicBeamOwner(id, state);
                RegisterChargeCandidate(id, state);
                RegisterEnemyLaserCandidate(id, state);
                NoteTransmogrifySpawnedEnemy(id, guid);
                ObserveEnemyShooter(actor);
                BroadcastWorldPacket(BuildEnemyDefinition(id, state));
            }
            catch (Exception e)
            {
                LogBoth("OnEnemyEnabled failed: " + e.Message);
            }
        }

        private void HandleEnemySpawn(byte[] data)
        {
            // Packet layout: the wire id is a ushort at byte 6, the guid length is at byte 8, and
            // the guid starts at byte 9. An optional sample follows, with the position as three
            // floats. Example: a guid length of 32 puts the sample at 41 and needs at least 41
            // bytes.
            int hostWireId = System.BitConverter.ToUInt16(data, 6);
            int guidLength = data[8];
            if (guidLength == 0 || 9 + guidLength > data.Length) return;  // malformed
            // Only the first 8 spawn packets are logged.
            if (spawnReceiveDiag < 8)
            {
                spawnReceiveDiag++;
                LogBoth("SPAWN-RX id=" + hostWireId + " guid=" + EnemyGuidFromSpawnPacket(data)
                    + " len=" + data.Length + " tombstoned=" + (IsEnemyTombstoned(hostWireId) ? 1 : 0)
                    + " existing=" + (enemyStates.ContainsKey(hostWireId) ? 1 : 0)
                    + " canCreate=" + (CanCreateEnemyDummies() ? 1 : 0));
            }
            int snapshotAt = 9 + guidLength;
            uint sampleSequence;
            // The spawn packet may carry the enemy's first position sample.
            bool materializesSnapshot = TryReadEnemyDefinitionSampleSequence(
                data, snapshotAt, out sampleSequence);
            // Killed-before-spawn: a tombstone is the final word on this id.
            if (IsEnemyTombstoned(hostWireId))
            {
                // A tombstoned id drops any pending spawn. Only when a pending timestamp existed
                // is a room-clear terminal noted for it.
                pendingEnemySpawns.Remove(hostWireId);
                if (pendingEnemySpawnAt.Remove(hostWireId)) NoteClientRoomClearTerminal(hostWireId, true);
                return;
            }
            EnemyState existingState; Vector3 pos;
            // Casting to UnityEngine.Object makes the null check use Unity's equality, so a
            // destroyed actor counts as absent and the spawn is treated as new.
            if (enemyStates.TryGetValue(hostWireId, out existingState)
                && (UnityEngine.Object)existingState.actor != null)
            {
                pendingEnemySpawns.Remove(hostWireId);
                pendingEnemySpawnAt.Remove(hostWireId);
                pendingClientRoomClearBirths.Remove(hostWireId);
                // A late repeat still moves the live enemy, but only when the packet carries a
                // sample.
                if (materializesSnapshot)
                {
                    pos = new Vector3(System.BitConverter.ToSingle(data, snapshotAt),
                        System.BitConverter.ToSingle(data, snapshotAt + 4),
                        System.BitConverter.ToSingle(data, snapshotAt + 8));
                    ApplyEnemySpawnDefinitionPosition(existingState, pos, sampleSequence);
                }
                return;   // already live (a late repeat) - nothing to create
            }
            // Otherwise keep the newest spawn packet pending for this id.
            byte[] pending;
            // The pending packet is kept when it has a readable sequence and the new packet either
            // has no sample or has one that IsEnemySampleNewer does not rank above it. Otherwise
            // the new packet replaces it.
            if (pendingEnemySpawns.TryGetValue(hostWireId, out pending))
            {
                uint pendingSequence;
                if (TryReadEnemyDefinitionSampleSequence(pending,
                        9 + pending[8], out pendingSequence)
                    && (!materializesSnapshot
                        || !IsEnemySampleNewer(sampleSequence, pendingSequence)))
                {
                    // The pending packet is at least as new; keep it.
                    RegisterRoomEnemyArrival(hostWireId, pending, 9 + pending[8]);
                    return;
                }
                // When the replacing packet has a different guid, any pending toadie event for the
                // id is dropped.
                if (pendingToadieEvents.ContainsKey(hostWireId)
                    && EnemyGuidFromSpawnPacket(pending) != EnemyGuidFromSpawnPacket(data))
                    pendingToadieEvents.Remove(hostWireId);  // a reused id is a different enemy - its event is stale
            }
            // The arrival time is stamped only when Set reports true; the room arrival is
            // registered from the newly stored packet in either case.
            if (pendingEnemySpawns.Set(hostWireId, data)) pendingEnemySpawnAt[hostWireId] = Time.unscaledTime;
            RegisterRoomEnemyArrival(hostWireId, data, snapshotAt);
        }
    }
}
