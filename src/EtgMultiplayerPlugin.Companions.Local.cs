/*
 * Each tick, gathers the local player's orbitals, companion actors and hovering guns into a pooled
 * list of keyed entries, then hands off to send, proxy and diagnostics steps. TickCompanions fixes
 * the order: hooks are installed, floor and session changes are handled, entries are refreshed,
 * and then the channel is sent. Orbitals with no source item get an owner item id and a variant
 * from companion overrides or processor components. Harmony hooks keep a dictionary of hovering
 * guns up to date, and a scan every two seconds backs it up. The shared state is
 * companionLocalLive, companionLocalPool, companionRemovedKeys, companionHovers and
 * companionStateTimer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // An owner-only custom item can pair the vanity orbital with a
        // source-less gameplay owner.
        private bool TryResolveSourceLessOrbitalOwner(PlayerController player, PlayerOrbital orbital, out int itemId, out string variant)
        {
            // The out values are set before any early return, so a false result with itemId 0
            // means no owner was found; bestUnpublishableId keeps an owner that matched but whose
            // variant could not be published.
            itemId = 0;
            variant = "";
            int bestUnpublishableId = 0;
            if (player == null || orbital == null) return false;
            GameObject go = orbital.gameObject;
            if (go == null) return false;

            // Companion items remain authoritative when their override still
            // owns this exact spawned object.
            List<PassiveItem> passives = player.passiveItems;
            if (passives != null)
            {
                for (int i = 0; i < passives.Count; i++)
                {
                    // Only a companion item whose override flag is set and whose ExtantCompanion
                    // is this very GameObject can claim the orbital.
                    CompanionItem companion = passives[i] as CompanionItem;
                    if (companion == null || !companion.BabyGoodMimicOrbitalOverridden) continue;
                    PlayerOrbitalItem owner = companion.OverridePlayerOrbitalItem;
                    if (owner == null || owner.PickupObjectId <= 0 ||
                        companion.ExtantCompanion != go) continue;
                    itemId = owner.PickupObjectId;
                    // Passing "i" means this match succeeds only when the item's own kind-2 prefab
                    // is the same object a receiver rebuilds from the id, because
                    // CompanionDecideVariant never publishes "i"; otherwise the id is remembered
                    // and the search goes on.
                    if (!CompanionDecideVariant(CompanionItemPrefab(owner, 2),
                        CompanionLegacyTemplatePrefab(itemId, 2), "i", out variant))
                        bestUnpublishableId = itemId;
                    else return true;
                }

                // Every passive is checked again for processor components;
                // TryResolveProcessorOwner sets itemId on a field match before its later checks,
                // so a nonzero itemId with a false result means the owner matched but cannot be
                // published.
                for (int i = 0; i < passives.Count; i++)
                {
                    if (TryResolveProcessorOwner(passives[i], go,
                            out itemId, out variant)) return true;
                    // A processor match that cannot be published is still remembered.
                    if (itemId != 0) bestUnpublishableId = itemId;
                }
            }
            // Guns are tried last, under the same rule; a later unpublishable match overwrites an
            // earlier one.
            GunInventory inventory = player.inventory;
            if (inventory != null && inventory.AllGuns != null)
                for (int i = 0; i < inventory.AllGuns.Count; i++)
                {
                    if (TryResolveProcessorOwner(inventory.AllGuns[i], go,
                            out itemId, out variant)) return true;
                    if (itemId != 0) bestUnpublishableId = itemId;
                }
            // On failure the caller gets the last unpublishable owner id with an empty variant, so
            // RefreshLocalCompanions can count it as unpublishable rather than unidentified.
            if (bestUnpublishableId != 0)
            {
                itemId = bestUnpublishableId;
                variant = "";
            }
            return false;
        }

        /// <summary>
        /// Only the first processor whose private orbital field holds this GameObject is judged;
        /// the result for the whole owner rests on that one processor.
        /// </summary>
        private static bool TryResolveProcessorOwner(PickupObject owner, GameObject go,
            out int itemId, out string variant)
        {
            itemId = 0;
            variant = "";
            // Without the reflected field no instance link can be read, so nothing resolves.
            if (owner == null || owner.PickupObjectId <= 0 ||
                companionOrbitalProcessorField == null) return false;

            // The preserved private link identifies which processor this
            // exact orbital instance is wired to.
            OrbitalSynergyProcessor[] processors = owner.GetComponents<OrbitalSynergyProcessor>();
            if (processors == null) return false;
            for (int index = 0; index < processors.Length; index++)
            {
                OrbitalSynergyProcessor p = processors[index];
                if (p == null) continue;
                if (companionOrbitalProcessorField.GetValue(p) as GameObject != go) continue;
                if (p.OrbitalPrefab == null) return false;
                int ownerId = owner.PickupObjectId;
                itemId = ownerId;
                // Emit the concrete owner identity only after proving it
                // can reproduce this exact native vanity object, slot by
                // slot, including its follower.
                if (!CompanionProcessorSlotsMatch(processors, ownerId)) return false;
                // The variant names the processor slot, e.g. index 3 gives "p3"; the length cap of
                // 8 allows indices up to 9999999.
                string processorVariant = "p" + index;
                if (processorVariant.Length > 8) return false;
                // When the processor's prefab is the same object as the kind-2 template for this
                // id, the variant stays empty and the id alone is enough.
                if (!CompanionDecideVariant(p.OrbitalPrefab.gameObject, CompanionLegacyTemplatePrefab(ownerId, 2),
                        processorVariant, out variant)) return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prefabs are compared by reference, so two nulls also count as a match and yield an empty
        /// variant with true. Otherwise the result is true only when the extended wire flag is on
        /// and the variant is not "i": "p1" publishes as "p1", while "i" always fails.
        /// </summary>
        private static bool CompanionDecideVariant(GameObject nativePrefab, GameObject legacyPrefab,
            string extendedVariant, out string variant)
        {
            variant = "";
            if (ReferenceEquals(nativePrefab, legacyPrefab)) return true;
            // Nondefault variants are only published once extended variant
            // parsing is enabled.
            if (!companionExtendedVariantWireEnabled) return false;
            if (extendedVariant == "i") return false;
            variant = extendedVariant;
            return true;
        }

        // The prefab a receiver rebuilds from the item id alone.
        private static GameObject CompanionLegacyTemplatePrefab(int itemId, byte kind)
        {
            // Database lookup errors are swallowed and treated as a missing item.
            if (itemId <= 0) return null;
            PlayerOrbitalItem owner = null;
            try { owner = PickupObjectDatabase.GetById(itemId) as PlayerOrbitalItem; } catch (Exception) { }
            if (owner != null) return CompanionItemPrefab(owner, kind);
            // A non-orbital item falls back to the processor prefab lookup with slot -1.
            return CompanionProcessorPrefab(itemId, -1);
        }

        // An authored Processor item may alias only when its complete authored
        // shape is identical to the processors on the exact live orbital.
        private static bool CompanionProcessorSlotsMatch(OrbitalSynergyProcessor[] instanceProcessors, int itemId)
        {
            // The owner's database copy supplies the authored processors that are compared with
            // the live ones.
            PickupObject owner = null;
            try { owner = PickupObjectDatabase.GetById(itemId); } catch (Exception) { }
            if (owner == null) return false;
            OrbitalSynergyProcessor[] authored = owner.GetComponents<OrbitalSynergyProcessor>();
            // The counts must match, and slots are compared in component order, so a reordered but
            // otherwise equal set fails.
            if (authored == null || authored.Length != instanceProcessors.Length) return false;
            for (int i = 0; i < instanceProcessors.Length; i++)
            {
                OrbitalSynergyProcessor live = instanceProcessors[i];
                OrbitalSynergyProcessor reconstructed = authored[i];
                if (live == null || reconstructed == null) return false;
                // Both the orbital prefab and the follower prefab must be the very same objects in
                // every slot.
                if (!ReferenceEquals(live.OrbitalPrefab, reconstructed.OrbitalPrefab)) return false;
                if (!ReferenceEquals(live.OrbitalFollowerPrefab,
                        reconstructed.OrbitalFollowerPrefab)) return false;
            }
            return true;
        }
        private void TickCompanions(float dt)
        {
            // The startup line is logged once per plugin instance.
            if (companionStartupLogged == 0)
            {
                companionStartupLogged = 1;
                LogBoth("Companion presentation: native prefabs rebuilt locally per owner report, no gameplay components, no colliders (blocking stays owner-side).");
            }
            EnsureCompanionHoverHooks();
            EnsureCompanionReplicaHooks();
            // A client follows its own floor value and the host follows its counter, so each side
            // clears state when its own view of the floor changes.
            int floor = IsClient ? myFloor : hostFloorCounter;
            // Proxies, local entries and hover registrations are all dropped before the new floor
            // is recorded; released keys go into companionRemovedKeys.
            if (floor != companionFloor)
            {
                ClearCompanionProxies("floor " + companionFloor + "->" + floor);
                ReleaseLocalCompanions("floor change");
                ClearCompanionHoverRegistrations();
                companionFloor = floor;
            }
            // With no session, everything is cleared and only diagnostics run; nothing is sent.
            if (!sessionStarted)
            {
                ClearCompanionProxies("session closed");
                ReleaseLocalCompanions("session closed");
                ClearCompanionHoverRegistrations();
                ReportCompanionDiagnostics(dt, false);
                return;
            }
            bool localReady = CompanionLocalReady();
            // The send still runs when the player is not ready and is told so through localReady,
            // after any release has been queued.
            if (localReady) RefreshLocalCompanions(); else ReleaseLocalCompanions("local player not in play");
            SendCompanionChannel(dt, localReady);
            // Proxies advance on the game's delta time, not on the dt passed in.
            TickCompanionProxies(BraveTime.DeltaTime);
            ReportCompanionDiagnostics(dt, localReady);
        }

        // Publish only while a session is live, the local slot is assigned,
        // recovery is not blocking, and the level is loaded with a player.
        private bool CompanionLocalReady()
        {
            if (!sessionStarted) return false;
            // A client needs an assigned slot above zero; a host needs hosting set.
            if (IsClient ? mySlot <= 0 : !hosting) return false;
            if (ClientRecoveryBlocked) return false;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsLoadingLevel || gm.PrimaryPlayer == null) return false;
            return true;
        }

        /// <summary>
        /// Mark and sweep: each refresh gets a fresh stamp, every companion still present stamps
        /// its entry, and entries left with an older stamp are removed.
        /// </summary>
        private void RefreshLocalCompanions()
        {
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            companionTick++;
            long stamp = companionTick;
            int liveCountBefore = companionLocalLive.Count;
            // The removed-key list is reset here, so after a refresh it holds only this pass's
            // removals.
            companionRemovedKeys.Clear();
            List<IPlayerOrbital> orbs = player.orbitals;
            for (int i = 0; i < orbs.Count; i++)
            {
                IPlayerOrbital o = orbs[i];
                PlayerOrbital po = o as PlayerOrbital;
                // Orbitals that are not PlayerOrbital are counted and skipped.
                if (po == null) { companionSkippedKind++; continue; }
                // An orbital with no usable source item is published as kind 2 under the owner id
                // and alias that were resolved for it.
                if (po.SourceItem == null || po.SourceItem.PickupObjectId <= 0)
                {
                    int aliasId; string alias;
                    if (!TryResolveSourceLessOrbitalOwner(player, po, out aliasId, out alias))
                    {
                        // A nonzero alias id with a failed resolve means an owner was found but
                        // not its variant; the two cases go to separate counters.
                        if (aliasId != 0) companionVariantUnpublishable++;
                        else companionSkippedUnidentified++;
                    }
                    else
                    {
                        companionSourceLessOwned++;
                        MarkLocalCompanion(po, 2, alias, aliasId, stamp);
                    }
                    continue;
                }
                // Kind 0 from CompanionOrbitalKind means the orbital is not recognized.
                byte kind = CompanionOrbitalKind(po);
                if (kind == 0) { companionSkippedUnidentified++; continue; }
                int itemId = po.SourceItem.PickupObjectId;
                string variant;
                // A sourced orbital is published only when its prefab equals the id's template,
                // since "i" is never published as a variant.
                if (!CompanionDecideVariant(CompanionItemPrefab(po.SourceItem, kind),
                        CompanionLegacyTemplatePrefab(itemId, kind), "i",
                        out variant)) companionVariantUnpublishable++;
                else MarkLocalCompanion(po, kind, variant, itemId, stamp);
            }
            // Companion actors are kind 1, identified by their enemy guid with item id 0.
            List<AIActor> mimics = player.companions;
            for (int i = 0; i < mimics.Count; i++)
            {
                AIActor mic = mimics[i];
                if (mic == null) continue;
                string guid = mic.EnemyGuid;
                if (string.IsNullOrEmpty(guid)) { companionSkippedUnidentified++; continue; }
                MarkLocalCompanion(mic, 1, guid, 0, stamp);
            }
            // Hover guns must be stamped before the sweep below, or every hover entry would be
            // removed each refresh.
            RefreshCompanionHoverRegistrations(player, stamp);
            // Walking backward lets RemoveAt run without skipping the entry that slides into
            // place.
            for (int i = companionLocalLive.Count - 1; i >= 0; i--) // sweep-and-diff: unmarked entries are gone
            {
                LocalCompanion e = companionLocalLive[i];
                if (e.stamp != stamp)
                {
                    companionRemovedKeys.Add(e.key);
                    e.target = null;
                    companionLocalLive.RemoveAt(i);
                    companionLocalPool.Add(e);
                }
            }
            // A change in count or any removal zeroes the timer, which the release path marks as
            // prompting the next send.
            if (companionLocalLive.Count != liveCountBefore || companionRemovedKeys.Count > 0) companionStateTimer = 0f;
        }

        /// <summary>
        /// An existing entry is reused only when target, kind, item id and guid (null taken as "")
        /// all match, and for kind 4 the creator kind and index as well; the entry then keeps its
        /// key. Any identity change makes a new entry with a new key, and the old one is swept.
        /// </summary>
        private void MarkLocalCompanion(UnityEngine.Object target, byte kind, string guid, int itemId, long stamp,
            byte hoverCreatorKind = 0, byte hoverCreatorIndex = 0)
        {
            for (int i = 0; i < companionLocalLive.Count; i++)
            {
                LocalCompanion e = companionLocalLive[i];
                // Entries already stamped in this refresh are skipped, so two marks with the same
                // identity never merge into one entry.
                if (e.stamp == stamp || e.target != target) continue;
                if (e.kind != kind || e.itemId != itemId) continue;
                if (string.Equals(e.guid, guid ?? "", StringComparison.Ordinal))
                {
                    if (kind != 4 || (e.hoverCreatorKind == hoverCreatorKind &&
                            e.hoverCreatorIndex == hoverCreatorIndex))
                    {
                        e.stamp = stamp;
                        ReadLocalCompanionState(e, kind);
                        return;
                    }
                }
            }
            // At most 20 live entries are kept; extra companions are counted and not published.
            if (companionLocalLive.Count >= 20) { companionEntryOverflow++; return; }
            LocalCompanion entry;
            // Pooled entries are taken from the end of the list so no elements shift.
            if (companionLocalPool.Count > 0)
            {
                entry = companionLocalPool[companionLocalPool.Count - 1];
                companionLocalPool.RemoveAt(companionLocalPool.Count - 1);
            }
            else entry = new LocalCompanion();
            companionLocalLive.Add(entry);
            entry.key = AllocateCompanionKey();
            entry.kind = kind;
            entry.target = target;
            entry.guid = guid ?? "";
            entry.itemId = itemId;
            // Only hover entries carry a target gun id, and it equals their item id.
            entry.hoverTargetGunId = kind == 4 ? itemId : 0;
            entry.hoverCreatorKind = hoverCreatorKind;
            entry.hoverCreatorIndex = hoverCreatorIndex;
            entry.stamp = stamp;
            entry.spawnedAt = Time.unscaledTime;
            entry.clip = 0;
            entry.frame = 0;
            entry.angle = 0;
            // A new entry starts with only the visible bit set until its state is read just below.
            entry.flags = 8;
            PrepareCompanionDefinition(entry);
            ReadLocalCompanionState(entry, kind);
            companionLastEvent = "spawn owner=" + CompanionOwnerSlot() + " key=" + entry.key + " kind=" +
                                 CompanionKindName(kind) + " id=" + CompanionIdentity(entry);
            LogCompanionEntry(entry, true);
        }

        /// <summary>
        /// Keys are never 0 and never equal a live key or one removed this refresh.
        /// </summary>
        private uint AllocateCompanionKey() // nonzero and collision-free until learned gone
        {
            while (true)
            {
                uint k = ++nextCompanionKey;
                // On wraparound the counter passes uint.MaxValue to 0, which is skipped to 1.
                if (k == 0) k = ++nextCompanionKey;
                bool collision = false;
                for (int i = 0; i < companionLocalLive.Count; i++)
                    if (companionLocalLive[i].key == k) { collision = true; break; }
                if (!collision && !companionRemovedKeys.Contains(k)) return k;
            }
        }

        /// <summary>
        /// Kind 4 reads hover data; kind 1 reads an actor; every other kind is read as a
        /// PlayerOrbital.
        /// </summary>
        private void ReadLocalCompanionState(LocalCompanion entry, byte kind)
        {
            if (kind == 4)
            {
                ReadLocalCompanionHoverState(entry);
                return;
            }
            tk2dBaseSprite sprite = null;
            tk2dSpriteAnimator anim = null;
            bool moving = false;
            bool lute = false;
            if (kind == 1)
            {
                AIActor m = entry.target as AIActor;
                if (m != null)
                {
                    entry.position = m.transform.position;
                    sprite = m.sprite; anim = m.spriteAnimator;
                    // Moving means speed above 0.1, compared as squared speed above 0.01.
                    if (m.specRigidbody != null) moving = m.specRigidbody.Velocity.sqrMagnitude > 0.01f;
                    CompanionController cc = m.GetComponent<CompanionController>();
                    // The lute flag is set when a private lute effect field, read by reflection,
                    // holds an object.
                    if (cc != null) lute = companionLuteVfxField.GetValue(cc) as GameObject != null;
                }
            }
            else
            {
                PlayerOrbital po = entry.target as PlayerOrbital;
                if (po != null)
                {
                    entry.position = po.transform.position;
                    BabyDragunController baby = po.GetComponent<BabyDragunController>();
                    if (baby != null && baby.HeadAnimator != null)
                    {
                        // A baby dragun's head animator is preferred because it carries the
                        // visible animation.
                        sprite = baby.HeadAnimator.sprite ?? po.sprite;
                        anim = baby.HeadAnimator.spriteAnimator ?? po.spriteAnimator;
                    }
                    else { sprite = po.sprite; anim = po.spriteAnimator; }
                    lute = companionOrbitalLuteVfxField.GetValue(po) as GameObject != null;
                }
            }
            // The clip is sent as its index in the library's clip array; when the index is not
            // found or exceeds 255, the previous clip byte is kept while the frame is still
            // updated.
            if (anim != null && anim.Library != null && anim.Library.clips != null && anim.CurrentClip != null)
            {
                int index = System.Array.IndexOf(anim.Library.clips, anim.CurrentClip);
                if (index >= 0 && index <= 255)
                    entry.clip = (byte)index;
                entry.frame = (byte)Mathf.Clamp(anim.CurrentFrame, 0, 255);
            }
            // Bits: 2 is horizontal flip, 4 is moving, 8 is visible (also set when there is no
            // sprite), 32 is lute.
            byte flags = 0;
            if (sprite != null)
            {
                if (sprite.FlipX) flags |= 2;
                if (sprite.renderer != null && sprite.renderer.enabled) flags |= 8;
            }
            else flags |= 8;
            if (moving) flags |= 4;
            if (lute) flags |= 32;
            // XOR isolates changes to bit 32 in either direction, e.g. old 40 and new 8 give 32,
            // so the timer resets.
            if (((entry.flags ^ flags) & 32) != 0) companionStateTimer = 0f; // lute edge is sent promptly
            entry.flags = flags;
            // Orbital kinds also send their angle around the player's center; an orbital straight
            // above the center gives 90 degrees before AngleToByte packs it.
            if (IsCompanionOrbital(kind))
            {
                PlayerOrbital po = entry.target as PlayerOrbital;
                PlayerController owner = GameManager.Instance.PrimaryPlayer;
                if (po != null && owner != null && po.transform != null)
                {
                    Vector2 c = owner.CenterPosition, p = po.transform.position;
                    entry.angle = CompanionsWire.AngleToByte(
                        Mathf.Atan2(p.y - c.y, p.x - c.x) * Mathf.Rad2Deg);
                }
            }
        }

        // Hover registrations are the true source for creator/gun ownership;
        // appearance is replicated as read-only data.
        private void ReadLocalCompanionHoverState(LocalCompanion entry)
        {
            // With no controller or player, flags drop to 0 so the entry is sent as hidden.
            HoveringGunController hover = entry.target as HoveringGunController;
            PlayerController player = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            // The definition is still prepared so the entry stays consistent even when hidden.
            if (hover == null || player == null)
            {
                entry.flags = 0;
                PrepareCompanionDefinition(entry);
                return;
            }
            tk2dBaseSprite sprite = hover.sprite;
            bool visible = false;
            bool flipY = false;
            if (sprite != null)
            {
                // The sprite id is clamped into 0..TrapOwnerFamily; when the sprite is null, the
                // previous sprite id, offset and aim are kept.
                entry.hoverSpriteId = Mathf.Clamp(sprite.spriteId, 0, TrapOwnerFamily);
                Transform t = ((BraveBehaviour)sprite).transform;
                // The offset is measured from the player's transform position, not from its
                // center.
                Vector3 rel = t.position - player.transform.position;
                entry.hoverRelX = rel.x;
                entry.hoverRelY = rel.y;
                entry.hoverAim = t.eulerAngles.z;
                flipY = sprite.FlipY;
                visible = sprite.renderer != null && sprite.renderer.enabled;
            }
            entry.hoverFlipY = flipY;
            entry.hoverVisible = visible;
            // Hover bits: 8 is visible, 16 is vertical flip.
            byte flags = 0;
            if (visible) flags |= 8;
            if (flipY) flags |= 16;
            entry.flags = flags;
            PrepareCompanionDefinition(entry);
        }

        private void ReleaseLocalCompanions(string reason)
        {
            // An empty list returns early, so the timer and last-event text stay untouched.
            if (companionLocalLive.Count == 0) return;
            for (int i = 0; i < companionLocalLive.Count; i++)
            {
                // Each released key is queued as removed, its target is dropped and the entry goes
                // back to the pool.
                companionRemovedKeys.Add(companionLocalLive[i].key);
                companionLocalLive[i].target = null;
                companionLocalPool.Add(companionLocalLive[i]);
            }
            companionLocalLive.Clear();
            companionStateTimer = 0f; // release promptly on the next send
            companionLastEvent = "release " + reason;
        }

        /// <summary>
        /// Installation is tried once; a success or a recorded failure stops any later attempt.
        /// </summary>
        private void EnsureCompanionHoverHooks()
        {
            if (companionHoverHooksInstalled || companionHoverHooksFailed) return;
            try
            {
                Harmony harmony = new Harmony("etgm.226.hover-owned");
                MethodInfo gun = AccessTools.Method(typeof(HoveringGunSynergyProcessor), "Enable", new Type[] { typeof(int) });
                if (gun != null)
                {
                    harmony.Patch(gun, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "CompanionHoverEnablePostfix")));
                }
                MethodInfo item = AccessTools.Method(typeof(OnActiveItemUsedSynergyProcessor), "EnableHoveringGun", new Type[] { typeof(int) });
                if (item != null)
                {
                    harmony.Patch(item, postfix: new HarmonyMethod(
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "CompanionHoverItemEnablePostfix")));
                }
                MethodInfo destroy = AccessTools.Method(typeof(HoveringGunController), "OnDestroy");
                if (destroy != null) harmony.Patch(destroy, prefix: new HarmonyMethod(
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), "CompanionHoverDestroyPrefix")));
                // Success depends only on the HoveringGunSynergyProcessor.Enable hook; the item
                // and destroy hooks are optional, and patches already applied stay in place even
                // when this is marked failed.
                companionHoverHooksInstalled = gun != null;
                if (!companionHoverHooksInstalled)
                {
                    companionHoverHooksFailed = true;
                    // Without the creation hook, hovers are found only by the two-second scan.
                    LogBoth("COMPANION: hover creation entry not found; hover sync uses the bounded scan only.");
                }
            }
            catch (Exception e)
            {
                companionHoverHooksFailed = true;
                LogBoth("COMPANION: hover creation hooks failed: " + e.Message);
            }
        }

        void EnsureCompanionReplicaHooks()
        {
            // As with the hover hooks, one attempt is made, and success depends only on the
            // PlayerOrbital.OnDestroy hook.
            if (companionReplicaHooksInstalled || companionReplicaHooksFailed) return;
            try
            {
                Harmony harmony = new Harmony("etgm.93.companion-replica");
                MethodInfo orbitalDestroy = AccessTools.Method(typeof(PlayerOrbital), "OnDestroy");
                if (orbitalDestroy != null)
                {
                    harmony.Patch(orbitalDestroy, prefix: new HarmonyMethod(
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "CompanionOrbitalDestroyPrefix")));
                }
                MethodInfo become = AccessTools.Method(typeof(BabyDragunController), "BecomeEnemy", new Type[] { typeof(DraGunController) });
                if (become != null)
                {
                    harmony.Patch(become,
                        prefix: new HarmonyMethod(AccessTools.Method(typeof(EtgMultiplayerPlugin), "CompanionBabyBecomeEnemyPrefix")),
                        postfix: new HarmonyMethod(AccessTools.Method(typeof(EtgMultiplayerPlugin), "CompanionBabyBecomeEnemyPostfix")));
                }
                companionReplicaHooksInstalled = orbitalDestroy != null;
                if (!companionReplicaHooksInstalled)
                {
                    companionReplicaHooksFailed = true;
                    LogBoth("COMPANION: PlayerOrbital.OnDestroy not found; replica teardown guard unavailable.");
                }
                // A missing BecomeEnemy method is only logged; the orbital guard still counts as
                // installed.
                if (become == null) LogBoth("COMPANION: BabyDragunController.BecomeEnemy not found; baby conversion not registered.");
            }
            catch (Exception e)
            {
                companionReplicaHooksFailed = true;
                LogBoth("COMPANION: replica hooks failed: " + e.Message);
            }
        }

        // Replica orbitals have no owner; their native OnDestroy is skipped.
        // Owned orbitals keep it.
        private static bool CompanionOrbitalDestroyPrefix(PlayerOrbital __instance)
        {
            // With no plugin instance, or on any error below, the prefix returns true so the
            // native OnDestroy runs.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return true;
            try
            {
                if (__instance.Owner != null) return true; // retain normal natives exactly
                plugin.companionReplicaDestroyGuarded++;
                // Only the first three skips are logged, while the counter keeps counting.
                if (plugin.companionReplicaDestroyGuarded <= 3)
                    plugin.LogBoth("COMPANION: replica orbital " + __instance.gameObject.name +
                                   " has no owner; native OnDestroy skipped (" + plugin.companionReplicaDestroyGuarded + ")");
                // Returning false from a Harmony prefix skips the original OnDestroy for ownerless
                // orbitals.
                return false;
            }
            catch (Exception e)
            {
                plugin.LogBoth("COMPANION: replica orbital guard failed: " + e.Message);
                return true;
            }
        }

        // Capture the baby before the native conversion runs.
        private static void CompanionBabyBecomeEnemyPrefix(BabyDragunController __instance)
        {
            // This prefix and the postfix below wrap the same call, so capture always comes before
            // registration.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            plugin.CaptureConvertedBabyDragun(__instance);
        }

        // Register only after the native conversion has run.
        private static void CompanionBabyBecomeEnemyPostfix(BabyDragunController __instance)
        {
            // If the native conversion throws, this postfix is not reached, so nothing is
            // registered.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            plugin.RegisterConvertedBabyDragun(__instance);
        }

        /// <summary>
        /// Harmony passes the first argument as __0, the slot index used to pick the controller
        /// from the processor's private list.
        /// </summary>
        private static void CompanionHoverEnablePostfix(HoveringGunSynergyProcessor __instance, int __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            try
            {
                // Creator kind 0 marks a gun processor; the index is clamped to a byte.
                plugin.RegisterCompanionHover(plugin.ReadHoverProcessorController(__instance,
                    companionHoverProcessorField, __0), 0, (byte)Mathf.Clamp(__0, 0, 255));
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Creator kind 1 marks an active-item processor, read through its own reflected list
        /// field.
        /// </summary>
        private static void CompanionHoverItemEnablePostfix(OnActiveItemUsedSynergyProcessor __instance, int __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            try
            {
                // Errors are swallowed so the game's own enable call is never disturbed.
                plugin.RegisterCompanionHover(plugin.ReadHoverProcessorController(__instance,
                    companionHoverItemProcessorField, __0), 1, (byte)Mathf.Clamp(__0, 0, 255));
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Removing the record before the controller is destroyed keeps a dead controller out of
        /// the next refresh.
        /// </summary>
        private static void CompanionHoverDestroyPrefix(HoveringGunController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && __instance != null) plugin.UnregisterCompanionHover(__instance);
        }

        /// <summary>
        /// A negative or out-of-range index, or a field that does not hold a list, gives null.
        /// </summary>
        private HoveringGunController ReadHoverProcessorController(object processor, FieldInfo field, int index)
        {
            if (processor == null || field == null || index < 0) return null;
            IList list = field.GetValue(processor) as IList;
            if (list == null || index >= list.Count) return null;
            return list[index] as HoveringGunController;
        }

        private void RegisterCompanionHover(HoveringGunController controller, byte creatorKind, byte creatorIndex)
        {
            if (controller == null) return;
            int targetGunId = 0;
            try
            {
                Gun gun = companionHoverTargetGunField != null
                    ? companionHoverTargetGunField.GetValue(controller) as Gun
                    : null;
                if (gun != null) targetGunId = gun.PickupObjectId;
            }
            catch (Exception) {}
            // A hover is registered only when its target gun resolves to a positive pickup id.
            if (targetGunId <= 0) return; // never identify by mutable display text
            OwnedHover record;
            // A repeat registration updates the record in place and does not raise the counter.
            if (companionHovers.TryGetValue(controller, out record) && record != null)
            {
                record.targetGunId = targetGunId;
                record.creatorKind = creatorKind;
                record.creatorIndex = creatorIndex;
                return;
            }
            record = new OwnedHover();
            record.controller = controller;
            record.targetGunId = targetGunId;
            record.creatorKind = creatorKind;
            record.creatorIndex = creatorIndex;
            companionHovers[controller] = record;
            companionHoverRegistered++;
        }

        /// <summary>
        /// Removing a controller that is not registered does nothing.
        /// </summary>
        private void UnregisterCompanionHover(HoveringGunController controller)
        {
            if (controller == null) return;
            companionHovers.Remove(controller);
        }

        /// <summary>
        /// Resetting the scan time makes the next refresh scan at once.
        /// </summary>
        private void ClearCompanionHoverRegistrations()
        {
            companionHovers.Clear();
            companionHoverScanAt = 0f;
        }

        private void RefreshCompanionHoverRegistrations(PlayerController player, long stamp)
        {
            // The fallback scan runs at most every two seconds of unscaled time.
            if (Time.unscaledTime >= companionHoverScanAt)
            {
                companionHoverScanAt = Time.unscaledTime + 2f;
                ScanCompanionHoverFallback(player);
            }
            companionHoverScratch.Clear();
            foreach (KeyValuePair<HoveringGunController, OwnedHover> pair in companionHovers)
            {
                HoveringGunController controller = pair.Key;
                OwnedHover record = pair.Value;
                // Destroyed controllers compare equal to null in Unity; they are collected and
                // removed after the loop, because the dictionary cannot change while it is
                // enumerated.
                if (controller == null || record == null) { companionHoverScratch.Add(controller); continue; }
                MarkLocalCompanion(controller, 4, "",
                    record.targetGunId, stamp, record.creatorKind, record.creatorIndex);
            }
            // Stale keys are removed only after enumeration has finished.
            for (int i = 0; i < companionHoverScratch.Count; i++) companionHovers.Remove(companionHoverScratch[i]);
        }

        private void ScanCompanionHoverFallback(PlayerController player)
        {
            if (player == null || companionHoverTargetGunField == null) return;
            HoveringGunController[] all = null;
            // Inactive children are included; a failed search ends the scan quietly.
            try { all = player.GetComponentsInChildren<HoveringGunController>(true); }
            catch (Exception) { return; }
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                HoveringGunController controller = all[i];
                // Controllers already registered are skipped, and any whose creator cannot be
                // resolved are left out.
                if (controller == null || companionHovers.ContainsKey(controller)) continue;
                byte creatorKind, creatorIndex;
                if (!TryResolveCompanionHoverCreator(player, controller, out creatorKind, out creatorIndex)) continue;
                RegisterCompanionHover(controller, creatorKind, creatorIndex);
                // The fallback counter rises only when RegisterCompanionHover accepted the
                // controller, that is, when its target gun id was positive.
                if (companionHovers.ContainsKey(controller)) companionHoverFallbackRegistered++;
            }
        }
    }
}
