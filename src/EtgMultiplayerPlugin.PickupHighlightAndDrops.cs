/*
 * Highlights one pickup by forcing its sprite outline white, and turns equipment that the local
 * player drops into shared or personal drops. BeginPickupHighlight stores a binding in
 * pickupHighlight. ReassertPickupOutline reapplies it, and ReleasePickupHighlight later removes
 * the outline it created or restores the one it borrowed. InstallPickupHooks patches the game's
 * drop, throw, sell and pickup methods so that drop results flow into ObserveLocalDrop.
 * ObserveLocalDrop passes each drop through a chain of gates and parks it in pendingLocalDrops
 * until its debris lands. GroundedLocalDrop then registers the pickup on the host, or on a client
 * hides it and sends it as a numbered pending drop.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using BepInEx;
using Dungeonator;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Proceeds only when PickupHighlightDrawn accepts the sprite. It reuses an existing
        /// outline material, recoloring it (owned false), or adds one (owned true), then publishes
        /// the binding as pickupHighlight; any failure increments pickupHighlightMissing instead.
        /// </summary>
        private void BeginPickupHighlight(PickupHighlightCandidate candidate, float distance)
        {
            PickupObject pickup = candidate.pickup;
            tk2dBaseSprite sprite = candidate.sprite;
            if (!PickupHighlightDrawn(sprite))
            {
                pickupHighlightMissing++;
                return;
            }
            Material material;
            bool owned = false;
            try
            {
                // Any exception from the outline manager in this block is counted as missing and
                // logged with the pickup id, and no binding is stored.
                material = SpriteOutlineManager.GetOutlineMaterial(sprite);
                if (material == null)
                {
                    // The sprite has no outline yet: create one that this
                    // highlight owns and removes again on release.
                    SpriteOutlineManager.AddOutlineToSprite(sprite, PickupHighlightColor, 0.1f, 0f);
                    material = SpriteOutlineManager.GetOutlineMaterial(sprite);
                    owned = true;
                    if (material == null)
                    {
                        pickupHighlightMissing++;
                        return;
                    }
                    // Counts only outlines this highlight added, not recolored existing ones.
                    pickupHighlightCreated++;
                }
            }
            catch (Exception ex)
            {
                pickupHighlightMissing++;
                LogBoth("PICKUP-HIGHLIGHT create failed id=" + PickupHighlightId(pickup)
                    + " err=" + ex.Message);
                return;
            }
            PickupHighlightBinding binding = new PickupHighlightBinding();
            binding.pickup = pickup;
            binding.sprite = sprite;
            binding.native = candidate.native;
            binding.candidateId = candidate.instanceId;
            binding.material = material;
            binding.owned = owned;
            // An owned material is destroyed on release, so its cutoff never needs restoring; a
            // borrowed material's cutoff is read here, before WritePickupOutlineWhite zeroes it,
            // so the release can put it back.
            binding.savedCutoff = owned ? 0f
                : material.GetFloat("_LuminanceCutoff");
            binding.pickupId = PickupHighlightId(pickup);
            // The outline is turned white before the binding becomes visible through
            // pickupHighlight.
            WritePickupOutlineWhite(binding);
            pickupHighlight = binding;
            pickupHighlightApplied++;
            LogPickupHighlightOn(binding, distance);
        }

        // Reapplies the white outline. If the sprite lost its outline
        // material, an owned one is created; if the material was replaced,
        // the new one is adopted with its own cutoff saved.
        private void ReassertPickupOutline(PickupHighlightBinding binding)
        {
            try
            {
                // A destroyed sprite compares equal to null under Unity, so there is nothing to
                // reassert and no counter changes.
                if (binding.sprite == null)
                {
                    return;
                }
                Material material = SpriteOutlineManager.GetOutlineMaterial(binding.sprite);
                if (material == null)
                {
                    SpriteOutlineManager.AddOutlineToSprite(binding.sprite, PickupHighlightColor, 0.1f, 0f);
                    material = SpriteOutlineManager.GetOutlineMaterial(binding.sprite);
                    if (material == null)
                    {
                        pickupHighlightMissing++;
                        return;
                    }
                    binding.material = material;
                    binding.owned = true;
                    binding.savedCutoff = 0f;
                    pickupHighlightCreated++;
                }
                else if (material != binding.material)
                {
                    // The replacement is treated as borrowed, so release restores it rather than
                    // destroying it; its cutoff must be read before the write below zeroes it.
                    binding.material = material;
                    binding.owned = false;
                    binding.savedCutoff = material.GetFloat("_LuminanceCutoff");
                }
                WritePickupOutlineWhite(binding);
                pickupHighlightReasserted++;
            }
            catch (Exception)
            {
                // Failures are only counted; the binding keeps its previous material and
                // ownership.
                pickupHighlightMissing++;
            }
        }

        /// <summary>
        /// Overwrites both the override color and the luminance cutoff, which is why every caller
        /// saves the cutoff of a borrowed material before calling this.
        /// </summary>
        private static void WritePickupOutlineWhite(PickupHighlightBinding binding)
        {
            binding.material.SetColor("_OverrideColor", PickupHighlightColor);
            binding.material.SetFloat("_LuminanceCutoff", 0f);
        }

        /// <summary>
        /// Ends the current highlight in one of five ways: gone, foreign, native-lit, removed or
        /// rest. Each is logged with the caller's reason.
        /// </summary>
        private void ReleasePickupHighlight(string reason)
        {
            PickupHighlightBinding binding = pickupHighlight;
            // The field is cleared before any restore work, so a throw below still drops the
            // binding, and a repeated call returns at once.
            pickupHighlight = null;
            if (binding == null)
            {
                return;
            }
            try
            {
                if (binding.sprite == null)
                {
                    // With the sprite gone, the only cleanup left is destroying a material this
                    // highlight created.
                    if (binding.owned && binding.material != null)
                    {
                        UnityEngine.Object.Destroy(binding.material);
                    }
                    pickupHighlightRestored++;
                    LogPickupHighlightOff(binding, "gone", reason);
                    return;
                }
                Material current = SpriteOutlineManager.GetOutlineMaterial(binding.sprite);
                if (current != binding.material)
                {
                    // Another owner replaced the material. Never remove or
                    // destroy what we do not own.
                    pickupHighlightForeign++;
                    LogPickupHighlightOff(binding, "foreign", reason);
                    return;
                }
                Vector2 playerPosition;
                // Needs the pickup's own interactable, a primary player position and an in-range
                // registered interactable. In that case nothing is removed or restored, and only
                // pickupHighlightLeftNative is counted.
                if (binding.native != null && PickupOutlineTryPlayerPosition(out playerPosition)
                    && PickupOutlineNativeLit(binding.native, binding.sprite, playerPosition))
                {
                    // The native outline is lit again; leave the material to it.
                    pickupHighlightLeftNative++;
                    LogPickupHighlightOff(binding, "native-lit", reason);
                    return;
                }
                if (binding.owned)
                {
                    // Owned outline: the outline is detached from the sprite first, and then its
                    // material is destroyed.
                    SpriteOutlineManager.RemoveOutlineFromSprite(binding.sprite, false);
                    if (binding.material != null)
                    {
                        UnityEngine.Object.Destroy(binding.material);
                    }
                    LogPickupHighlightOff(binding, "removed", reason);
                }
                else
                {
                    // Borrowed outline: it gets the rest color and the cutoff saved when it was
                    // adopted.
                    binding.material.SetColor("_OverrideColor", PickupHighlightRestColor);
                    binding.material.SetFloat("_LuminanceCutoff", binding.savedCutoff);
                    LogPickupHighlightOff(binding, "rest", reason);
                }
                // Reached by the removed and rest paths; the gone path counts separately above,
                // while foreign and native-lit do not count as restored.
                pickupHighlightRestored++;
            }
            catch (Exception ex)
            {
                pickupHighlightMissing++;
                LogBoth("PICKUP-HIGHLIGHT restore failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses only the primary player. It returns false with position left at zero when there is
        /// no game manager, no player, or the player has no specRigidbody.
        /// </summary>
        private static bool PickupOutlineTryPlayerPosition(out Vector2 position)
        {
            position = Vector2.zero;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = manager != null ? manager.PrimaryPlayer : null;
            if (player == null || player.specRigidbody == null)
            {
                return false;
            }
            position = player.CenterPosition;
            return true;
        }

        /// <summary>
        /// Treats the native outline as lit when the interactable is registered and the player is
        /// strictly closer than its maximum distance. An override of zero or less falls back to 1:
        /// a distance of 0.8 counts as lit, while exactly 1.0 does not.
        /// </summary>
        private static bool PickupOutlineNativeLit(IPlayerInteractable interactable, tk2dBaseSprite sprite, Vector2 position)
        {
            if (interactable == null)
            {
                return false;
            }
            if (!PickupOutlineNativeListed(interactable, sprite))
            {
                return false;
            }
            float maxDistance = interactable.GetOverrideMaxDistance();
            if (maxDistance <= 0f)
            {
                maxDistance = 1f;
            }
            try
            {
                // A throw from the distance query is read as not lit, so release goes on to remove
                // or restore the outline.
                return interactable.GetDistanceToPoint(position) < maxDistance;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the global list of unassigned interactables first, then the room that contains
        /// the sprite's world center. With a null sprite, only the global list is consulted.
        /// </summary>
        private static bool PickupOutlineNativeListed(IPlayerInteractable interactable, tk2dBaseSprite sprite)
        {
            List<IPlayerInteractable> unassigned = RoomHandler.unassignedInteractableObjects;
            if (unassigned != null && unassigned.Contains(interactable))
            {
                return true;
            }
            if (sprite == null)
            {
                return false;
            }
            RoomHandler room = sprite.WorldCenter.GetAbsoluteRoom();
            return room != null && room.IsRegistered(interactable);
        }

        // True while the dungeon's debug settings disable outlines.
        private static bool PickupHighlightOutlinesDisabled()
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeon dungeon = manager != null ? manager.Dungeon : null;
            return dungeon != null && dungeon.debugSettings != null
                && dungeon.debugSettings.DISABLE_OUTLINES;
        }

        /// <summary>
        /// Returns -1 for a null pickup, so logs and bindings still get a number.
        /// </summary>
        private static int PickupHighlightId(PickupObject pickup)
        {
            return pickup != null ? pickup.PickupObjectId : -1;
        }

        private void LogPickupHighlightOn(PickupHighlightBinding binding, float distance)
        {
            // After eight on-lines, this method writes no more of them; the counter is not reset
            // here.
            if (pickupHighlightOnLogs >= 8)
            {
                return;
            }
            pickupHighlightOnLogs++;
            LogBoth("PICKUP-HIGHLIGHT on id=" + binding.pickupId + " name="
                + (binding.pickup != null ? binding.pickup.name : "-")
                + " kind=" + (binding.owned ? "created" : "recolored")
                + " dist=" + distance.ToString("F2")
                + " sprite=" + (binding.sprite != null ? binding.sprite.name : "-")
                + " mode=" + (pickupHighlightManual ? "manual" : "auto"));
        }

        private void LogPickupHighlightOff(PickupHighlightBinding binding, string state, string reason)
        {
            // Same cap of eight, counted separately for off-lines.
            if (pickupHighlightOffLogs >= 8)
            {
                return;
            }
            pickupHighlightOffLogs++;
            LogBoth("PICKUP-HIGHLIGHT off state=" + state + " reason=" + reason
                + " id=" + binding.pickupId
                + " name=" + (binding.pickup != null ? binding.pickup.name : "-"));
        }

        private void EmitPickupHighlightLine(float now)
        {
            // Writes only with verbose logs, and no more than once per 10 s window. A zero
            // pickupHighlightLogAt lets the first call through. With a line at now = 25, calls
            // before 35 return here.
            if (!verboseLogs || pickupHighlightLogAt > 0f && now < pickupHighlightLogAt)
            {
                return;
            }
            // The next window is scheduled before the quiet check below, so a skipped idle window
            // still waits the full 10 s.
            pickupHighlightLogAt = now + 10f;
            if (!sessionStarted && pickupHighlightApplied == 0L && pickupHighlightRestored == 0L
                && pickupHighlightMissing == 0L && pickupHighlightDisabled == 0L
                && pickupHighlightLeftNative == 0L)
            {
                return;
            }
            int candidates = pickupHighlightCandidates.Count;
            // The selection is shown 1-based, with a negative index shown as 0; for example, index
            // 2 of 5 candidates prints sel=3/5.
            LogBoth("PICKUP-HIGHLIGHT win=" + 10f.ToString("F0")
                + "s live=" + (pickupHighlight != null ? 1 : 0)
                + " candidates=" + candidates
                + " sel=" + (pickupHighlightSelection >= 0 ? pickupHighlightSelection + 1 : 0)
                + "/" + candidates
                + " mode=" + (pickupHighlightManual ? "manual" : "auto")
                + " applied=" + pickupHighlightApplied
                + " restored=" + pickupHighlightRestored
                + " created=" + pickupHighlightCreated
                + " foreign=" + pickupHighlightForeign
                + " nativeLit=" + pickupHighlightLeftNative
                + " reassert=" + pickupHighlightReasserted
                + " cycles=" + pickupHighlightCycles
                + " miss=" + pickupHighlightMissing
                + " disabled=" + pickupHighlightDisabled
                + " scans=" + pickupHighlightScans
                + " hitPeak=" + pickupHighlightHitPeak
                + " debris=" + pickupHighlightDebrisSeen
                + " srcGround=" + pickupHighlightGroundSeen
                + " srcPedestal=" + pickupHighlightPedestalSeen
                + " srcShop=" + pickupHighlightShopSeen
                + " hitPedestal=" + pickupHighlightPedestalHits
                + " hitShop=" + pickupHighlightShopHits
                + " hitChildGun=" + pickupHighlightChildGunHits);
            // The hit peak is reset after each written line, so it reports the peak within one
            // window.
            pickupHighlightHitPeak = 0L;
        }

        /// <summary>
        /// Packs the unregister, detach, deferred-outcome and personal-loot counters into one
        /// compact colon-separated string.
        /// </summary>
        private string DescribePickupCounters()
        {
            return "unreg" + pickupUnregisterIndexed + "/" + pickupUnregisterFallbacks
                + ":" + pickupUnregisterEntriesScanned
                + ":" + pickupUnregisterEntriesAvoided
                + ":detach" + pickupDetachIndexed + "/" + pickupDetachFallbacks
                + ":" + pickupDetachRoomsScanned
                + ":" + pickupDetachRoomsAvoided + "/nr" + pickupDetachNotRegistered
                + ":oob" + pickupDetachOutOfBounds
                + ":pd" + pickupOutcomesDeferred
                + ":pk" + pickupOutcomeDeferPeak
                + ":pq" + deferredPickupOutcomes.Count + "/" + pickupOutcomeRecovery.Count
                + ":pw" + pickupOutcomeWaits
                + ":plb" + personalLootBackfilled
                + ":plt" + personalLootTemplates.Count
                + ":pld" + personalLootTemplateDrops;
        }

        /// <summary>
        /// Installs the spice and jail-key hooks first, then the drop, throw, sell and soul-pile
        /// patches. It then guards every concrete Pickup(PlayerController) in the game assembly,
        /// followed by the acquisition, world-loot and coin-attract hooks.
        /// </summary>
        private void InstallPickupHooks(Harmony harmony)
        {
            InstallSpiceHooks(harmony);
            InstallNpcJailKeyHooks(harmony);
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Type plugin = typeof(EtgMultiplayerPlugin);
            harmony.Patch(typeof(Gun).GetMethod("DropGun", flags), postfix: new HarmonyMethod(plugin.GetMethod("GunDroppedPostfix")));
            harmony.Patch(typeof(Gun).GetMethod("HandleThrownGunGrounded", flags), postfix: new HarmonyMethod(plugin.GetMethod("ThrownGunGroundedPostfix")));
            harmony.Patch(AccessTools.Method(typeof(SellCellController), "AttemptSellItem"), prefix: new HarmonyMethod(plugin.GetMethod("SellCellAttemptSellPrefix")));
            harmony.Patch(typeof(Gun).GetMethod("ThrowGun", flags), postfix: new HarmonyMethod(plugin.GetMethod("ThrowGunPostfix")));
            harmony.Patch(typeof(Gun).GetMethod("CeaseAttack"), postfix: new HarmonyMethod(plugin.GetMethod("CeaseAttackPostfix")));
            foreach (string name in new string[] { "ForceDropGun", "DropPassiveItem", "DropActiveItem" })
            {
                // The same prefix guards all three drop paths, so a false result from it keeps the
                // item in the player's inventory.
                harmony.Patch(typeof(PlayerController).GetMethod(name, flags), prefix: new HarmonyMethod(plugin.GetMethod("EquipmentDropAllowedPrefix")));
            }
            harmony.Patch(typeof(PlayerController).GetMethod("DropPassiveItem", flags), postfix: new HarmonyMethod(plugin.GetMethod("EquipmentDroppedPostfix")));
            harmony.Patch(typeof(PlayerController).GetMethod("DropActiveItem", flags), postfix: new HarmonyMethod(plugin.GetMethod("EquipmentDroppedPostfix")));
            // DropPileOfSouls is rewritten by a transpiler instead of a prefix or postfix.
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "DropPileOfSouls"), transpiler: new HarmonyMethod(plugin.GetMethod("GunSoulPileTranspiler")));

            int guarded = 0;
            foreach (Type type in typeof(PickupObject).Assembly.GetTypes())
            {
                // Skips any type that derives from none of the eight equipment and consumable base
                // types.
                if (!typeof(Gun).IsAssignableFrom(type) && !typeof(PassiveItem).IsAssignableFrom(type)
                    && !typeof(PlayerItem).IsAssignableFrom(type) && !typeof(HealthPickup).IsAssignableFrom(type)
                    && !typeof(AmmoPickup).IsAssignableFrom(type) && !typeof(KeyBulletPickup).IsAssignableFrom(type)
                    && !typeof(CurrencyPickup).IsAssignableFrom(type)
                    && !typeof(NPCCellKeyItem).IsAssignableFrom(type))
                {
                    continue;
                }
                // DeclaredOnly picks up only the Pickup declared on this type. Each override is
                // patched once, and a type that inherits Pickup is covered by its base type's
                // patch.
                MethodInfo pickup = type.GetMethod("Pickup", flags | BindingFlags.DeclaredOnly, null, new Type[] { typeof(PlayerController) }, null);
                // Abstract declarations have no body to patch.
                if (pickup == null || pickup.IsAbstract)
                {
                    continue;
                }
                harmony.Patch(pickup, prefix: new HarmonyMethod(plugin.GetMethod("EquipmentPickupPrefix")));
                guarded++;
            }
            harmony.Patch(typeof(PassiveItem).GetMethod("MidGameDeserialize", flags), prefix: new HarmonyMethod(plugin.GetMethod("SharedPassiveDeserializePrefix")));
            InstallPickupAcquisitionHooks(harmony);
            InstallWorldLootHooks(harmony);
            InstallCoinAttractHook(harmony);
            LogBoth("Reliable shared-equipment hooks applied: " + guarded + " concrete pickup methods.");
        }

        private bool CanAdmitLocalPickupDrop()
        {
            // The host admits every drop. A client bounds the number of
            // pending drops and the span between open drop ids.
            if (!IsClient)
            {
                return true;
            }
            // Example: 3 pending local drops and 1 pending heart-storage spawn give proposed = 4.
            // With 252 open pending drops, 252 + 4 = 256 reaches the cap, so the drop is refused.
            int proposed = pendingLocalDrops.Count + pendingHeartStorageDropSpawns.Count;
            if (pendingDrops.Count + proposed >= 256)
            {
                return false;
            }
            // Computed in long so that adding proposed to a large nextDropId cannot overflow.
            // Example: nextDropId 1000 with proposed 4 gives 1004; an open drop id of 490 is 514
            // behind, which is at least 512, so the drop is refused.
            long projectedNextSequence = (long)nextDropId + proposed;
            foreach (int openDropId in pendingDrops.Keys)
            {
                if (projectedNextSequence - openDropId >= 512L)
                {
                    return false;
                }
            }
            // The projected id must stay positive and below the int limit so that
            // GroundedLocalDrop's positive-id check keeps holding.
            return projectedNextSequence > 0L && projectedNextSequence < 2147483646L;
        }

        /// <summary>
        /// A Harmony prefix, where returning false skips the game's drop. The order matters: drops
        /// pass through freely outside a session, during an Ark player reset and during the
        /// soul-pile drop. They are blocked while downed, settling or checkpoint-blocked. Otherwise
        /// a drop needs a capturable pickup state and no client recovery block.
        /// </summary>
        public static bool EquipmentDropAllowedPrefix(PickupObject __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null)
            {
                return true;
            }
            if (ArkController.IsResettingPlayers)
            {
                return true;
            }
            if (plugin.droppingGunSoulIntoPile)
            {
                return true;
            }
            if (plugin.localDowned || plugin.settlementPending || plugin.settlementFinalized
                || plugin.CheckpointLocalBlocked)
            {
                return false;
            }
            if (__0 is Gun && ReadShareKey(false))
            {
                // Once this branch sets shareKeyConsumed, later gun drops in the same state are
                // refused without calling PrivatePickupToShare again.
                if (plugin.shareKeyConsumed || plugin.PrivatePickupToShare() != null)
                {
                    plugin.shareKeyConsumed = true;
                    return false;
                }
            }
            try
            {
                if (plugin.ClientRecoveryBlocked || CapturePickupState(__0) == null)
                {
                    return false;
                }
                if (plugin.npcShopPurchasing == 0)
                {
                    // Recovery state is persisted before the item leaves the inventory, unless an
                    // NPC shop purchase is in progress.
                    plugin.PersistClientRecovery();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception refuses the drop, so the item is never lost halfway.
                plugin.LogBoth("Equipment remains in inventory: " + ex.Message);
                return false;
            }
        }

        public static void GunDroppedPostfix(Gun __instance, DebrisObject __result)
        {
            if (Instance != null)
            {
                // A null result is passed through and rejected there as null-debris, so it is
                // counted.
                Instance.ObserveLocalDrop(__instance, __result);
            }
        }

        public static void EquipmentDroppedPostfix(DebrisObject __result)
        {
            if (Instance != null && __result != null)
            {
                // A null result is ignored here, without reaching the rejection counter.
                Instance.ObserveLocalDrop(__result.GetComponentInChildren<PickupObject>(), __result);
            }
        }

        // Clients in a session may not sell items at a sell cell.
        public static bool SellCellAttemptSellPrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Lets the sale run outside a session and on the host.
            return plugin == null || !plugin.sessionStarted || !plugin.IsClient;
        }

        /// <summary>
        /// Only counts throws and logs the first four; the thrown gun becomes a drop when
        /// ThrownGunGroundedPostfix reports its debris.
        /// </summary>
        public static void ThrowGunPostfix(Gun __instance)
        {
            if (Instance == null)
            {
                return;
            }
            Instance.throwGunCalls++;
            if (Instance.throwGunLogCount < 4)
            {
                Instance.throwGunLogCount++;
                Instance.LogBoth("native throw gun: "
                    + (__instance != null ? __instance.name : "-")
                    + " id=" + (__instance != null ? __instance.PickupObjectId : -1));
            }
        }

        public static void CeaseAttackPostfix(Gun __instance)
        {
            if (Instance == null || __instance == null)
            {
                return;
            }
            Instance.ceaseAttackCalls++;
        }

        public static void ThrownGunGroundedPostfix(Gun __instance, DebrisObject obj)
        {
            if (Instance != null)
            {
                Instance.thrownGroundedSeen++;
                if (Instance.thrownGroundedLogCount < 4)
                {
                    Instance.thrownGroundedLogCount++;
                    Instance.LogBoth("thrown gun grounded: "
                        + (__instance != null ? __instance.name : "-")
                        + " debris=" + (obj != null)
                        + " id=" + (__instance != null ? __instance.PickupObjectId : -1));
                }
                // The grounded throw reaches the same escrow path as an ordinary drop.
                Instance.ObserveLocalDrop(__instance, obj);
            }
        }

        /// <summary>
        /// Applies its gates in order, and the first failing gate names the rejection. A drop that
        /// passes is stored in pendingLocalDrops with the current epoch and floor, so a drop that
        /// lands after a session or floor change can be discarded.
        /// </summary>
        private void ObserveLocalDrop(PickupObject pickup, DebrisObject debris)
        {
            // Player resets are not drops.
            if (ArkController.IsResettingPlayers)
            {
                return;
            }
            // An NPC personal mimic drop is claimed before the soul-pile check and never escrowed.
            if (RegisterNpcPersonalMimicDrop(pickup))
            {
                return;
            }
            // Guns spent into the soul pile are not drops either.
            if (droppingGunSoulIntoPile)
            {
                return;
            }
            string rejection = null;
            if (!sessionStarted)
            {
                rejection = "no-session";
            }
            else if (spawningSharedPickup)
            {
                rejection = "spawning";
            }
            else if (pickup == null)
            {
                rejection = "null-pickup";
            }
            else if (debris == null)
            {
                rejection = "null-debris";
            }
            else
            {
                if (IsOwnedOrNonGroundPickup(pickup))
                {
                    rejection = "owned-or-non-ground";
                }
            }
            if (rejection == null)
            {
                GameManager manager = GameManager.Instance;
                if (manager == null)
                {
                    rejection = "no-game";
                }
                else
                {
                    if (manager.IsFoyer)
                    {
                        rejection = "foyer";
                    }
                    else if (manager.IsLoadingLevel)
                    {
                        rejection = "loading";
                    }
                    else if (EquipmentKind(pickup) == 0)
                    {
                        rejection = "not-equipment";
                    }
                    else if (IsClient && pendingStartSeen)
                    {
                        rejection = "client-start-pending";
                    }
                    else if (IsClient && followLoadTimer >= 0f)
                    {
                        rejection = "client-follow-load";
                    }
                    else if (IsClient && clientLoadingFloor != null)
                    {
                        rejection = "client-floor-loading";
                    }
                }
            }
            int instanceId = 0;
            if (rejection == null)
            {
                instanceId = pickup.GetInstanceID();
                // A second report for the same instance is rejected, as is one that is already a
                // network pickup, so each drop is escrowed at most once.
                if (pendingLocalDrops.ContainsKey(instanceId) || netPickupsByObject.ContainsKey(instanceId))
                {
                    rejection = "already-tracked";
                }
                else if (!CanAdmitLocalPickupDrop())
                {
                    // On a client this also counts drops that are not yet numbered, so escrow
                    // stops before the pending-drop limits would be exceeded.
                    rejection = "recovery-capacity";
                }
            }
            if (rejection != null)
            {
                dropRejectedByGateTotal++;
                // Every rejection is counted, but only the first eight are logged.
                if (dropGateLogCount < 8)
                {
                    dropGateLogCount++;
                    LogBoth("local drop rejected: " + rejection + " pickup="
                        + (pickup != null ? pickup.name : "-")
                        + " debris=" + (debris != null));
                }
                return;
            }

            LocalDrop escrow = new LocalDrop();
            escrow.pickup = pickup;
            escrow.debris = debris;
            escrow.epoch = sessionEpoch;
            // A client stamps its own floor and the host its floor counter, matching the
            // comparison in GroundedLocalDrop.
            escrow.floor = IsClient ? myFloor : hostFloorCounter;
            HeartStorageDropOrigin serverOrigin;
            if (heartStorageDropSources.TryGetValue(instanceId, out serverOrigin))
            {
                // The heart-storage origin is consumed here, and its transaction, epoch and floor
                // replace the current ones.
                heartStorageDropSources.Remove(instanceId);
                escrow.heartStorageTransaction = serverOrigin.transaction;
                escrow.epoch = serverOrigin.epoch;
                escrow.floor = serverOrigin.floor;
            }
            pendingLocalDrops[instanceId] = escrow;
            TraceNpcRewardOrigin(pickup, "drop-observed", debris);
            localDropsObserved++;
            if (localDropLogCount < 6)
            {
                localDropLogCount++;
                LogBoth("local drop observed: " + pickup.name + " id=" + pickup.PickupObjectId
                    + " kind=" + EquipmentKind(pickup)
                    + " static=" + debris.Static
                    + " triggered=" + debris.HasBeenTriggered
                    + " gun=" + (pickup is Gun));
            }
            // Debris that already settled is handled now; otherwise wait
            // until it lands.
            if (debris.Static && debris.HasBeenTriggered)
            {
                GroundedLocalDrop(instanceId, escrow);
                return;
            }
            // The handler is not unsubscribed, but GroundedLocalDrop's Remove check turns every
            // call after the first into a no-op.
            debris.OnGrounded += ground => GroundedLocalDrop(instanceId, escrow);
        }

        /// <summary>
        /// Pickups that are not currency are ignored.
        /// </summary>
        public void ObserveCurrencyNow(PickupObject pickup)
        {
            CurrencyPickup currency = pickup as CurrencyPickup;
            if (currency != null)
            {
                ObserveWorldCoin(currency);
            }
        }

        private void GroundedLocalDrop(int instanceId, LocalDrop drop)
        {
            // Removing the entry first makes each escrow run once. Stale drops from an ended
            // session, another epoch or another floor are dropped, and their pickups are left as
            // they lie.
            if (!pendingLocalDrops.Remove(instanceId) || drop.pickup == null || drop.debris == null
                || !sessionStarted || drop.epoch != sessionEpoch
                || drop.floor != (IsClient ? myFloor : hostFloorCounter))
            {
                return;
            }
            try
            {
                bool handled = false;
                // The NPC reward handler may claim the drop, which ends processing here.
                HandleNpcRewardGrounded(drop.pickup, drop.debris, ref handled);
                if (handled)
                {
                    return;
                }
                PickupState state = CapturePickupState(drop.pickup);
                // With no capturable state, the pickup stays on the ground untracked.
                if (state == null)
                {
                    return;
                }
                localDropsGrounded++;
                TraceNpcRewardOrigin(drop.pickup, "grounded", drop.debris);
                FlushNpcRewardReceipt(drop.pickup);
                if (!IsClient)
                {
                    // Host: when the low bit of state.flags is clear and there is no heart-storage
                    // transaction, the drop becomes personal world loot; otherwise it is
                    // registered as a pickup owned by this participant.
                    if ((state.flags & 1) == 0 && drop.heartStorageTransaction == 0u)
                    {
                        RegisterPersonalWorldLoot(drop.pickup, state, IsPersonalBossDrop(drop.pickup, state), null);
                    }
                    else
                    {
                        RegisterOwnedHostPickup(state.pickupId, drop.pickup, participantId, null);
                    }
                    return;
                }
                if ((state.flags & 1) == 0 && drop.heartStorageTransaction == 0u)
                {
                    // Client, under the same condition: the ground pickup is destroyed instead of
                    // being sent.
                    DestroyGroundPickup(drop.pickup, "drop-escrow");
                    return;
                }
                // Capacity is checked again because pending counts may have changed since the drop
                // was observed.
                if (!CanAdmitLocalPickupDrop())
                {
                    return;
                }
                int dropId = nextDropId;
                if (dropId <= 0)
                {
                    throw new InvalidOperationException("Drop sequence exhausted.");
                }
                if (drop.heartStorageTransaction != 0u)
                {
                    // A heart-storage drop carries its source marker and transaction number in
                    // state.extra, so the receiver can match it.
                    state.extra.Add(HeartStorageDropSource);
                    state.extra.Add((int)drop.heartStorageTransaction);
                }
                PendingDrop pending = new PendingDrop();
                pending.state = state;
                pending.escrow = drop;
                byte[] message = BuildPickupMessage(80, dropId, state, drop.pickup.transform.position, participantId, mySlot);
                if (message == null)
                {
                    // A failed build returns before nextDropId advances, so the id is reused by
                    // the next drop.
                    return;
                }
                nextDropId++;
                // Overwrites bytes 5 and 6 with the escrow floor truncated to 16 bits, in
                // BitConverter's machine byte order; floor 3 becomes 03 00 on a little-endian
                // machine.
                Array.Copy(BitConverter.GetBytes((ushort)drop.floor), 0, message, 5, 2);
                pending.packet = WrapRunPacket(message);
                // The pending drop is stored under its id before it is hidden and sent, so it
                // stays retrievable while it is out of sight.
                pendingDrops[dropId] = pending;
                DetachPickupInteraction(drop.pickup);
                // The local copy is deactivated rather than destroyed, so the escrow still holds
                // the pickup and its debris.
                drop.debris.gameObject.SetActive(false);
                SendPendingDrop(pending);
            }
            catch (Exception ex)
            {
                LogBoth("Grounded equipment could not be shared: " + ex);
            }
        }

        /// <summary>
        /// Stamps sentAt on every attempt. A drop that is neither durable nor a heart-storage drop
        /// must have client recovery persisted first; if that fails, nothing is sent, and the drop
        /// stays in pendingDrops with the new sentAt. Once durable is set, later sends skip
        /// persistence.
        /// </summary>
        private void SendPendingDrop(PendingDrop drop)
        {
            drop.sentAt = Time.unscaledTime;
            if (!drop.durable && !IsHeartStorageDrop(drop.state))
            {
                if (!PersistClientRecovery())
                {
                    return;
                }
                drop.durable = true;
            }
            SendTo(drop.packet, manualPeer);
        }
    }
}
