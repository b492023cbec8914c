/*
 * Replicates the shopkeeper's reaction to gunfire across a hosted session, with the host as the
 * only authority over shop state. On a client, the primary player's shop and firing status are
 * sent to the host as sequenced firing facts. The host keeps the latest fact per slot and drives
 * the shop's fired method for remote shooters that are fresh and eligible. It picks the nearest
 * target across local and remote players and broadcasts throttled reaction frames. Clients keep
 * the newest frame per shop, suppress their own fired logic and apply each frame, taking over the
 * keeper's animation once the shop turns hostile.
 */
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Detaches every observer from its gun's PostProcessProjectile before the table is
        /// cleared, so that no gun keeps calling an observer the plugin no longer tracks; it also
        /// resets the capture log counter.
        /// </summary>
        private void ClearBeholsterProjectileSources()
        {
            foreach (KeyValuePair<int, BeholsterProjectileSource> kvp in beholsterProjectileSources)
            {
                if (kvp.Value.gun != null && kvp.Value.observer != null)
                    kvp.Value.gun.PostProcessProjectile -= kvp.Value.observer;
            }
            beholsterProjectileSources.Clear();
            beholsterProjectileCaptureLogs = 0;
        }

        /// <summary>
        /// Converts the boxed private state enum to a byte and casts it to BelloShopState by
        /// numeric value, so the local enum's values must line up with the game's.
        /// </summary>
        private static BelloShopState ReadBelloState(BaseShopController shop) { return (BelloShopState)Convert.ToByte(belloStateField.GetValue(shop)); }
        /// <summary>
        /// Installs every Harmony hook this sync depends on; the two transpilers and the target
        /// getters only change behaviour for shops that BindBello accepts.
        /// </summary>
        private void InstallBelloReactionHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "Update"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloPlayerUpdatePostfix"));
            harmony.Patch(AccessTools.Method(typeof(BaseShopController), "Update"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloShopUpdatePrefix"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloShopUpdatePostfix"), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloShopUpdateTranspiler"));
            harmony.Patch(belloPlayerFiredMethod, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloPlayerFiredPrefix"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloPlayerFiredPostfix"));
            // The state setter gets the same postfix as the fired method, so on the host every
            // state change is published right away instead of waiting for the next tick.
            harmony.Patch(belloStateSetter, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloPlayerFiredPostfix"));
            harmony.Patch(AccessTools.Method(typeof(BaseShopController), "NotifyStealFailed"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloStealFailedPostfix"));
            harmony.Patch(AccessTools.Method(typeof(BaseShopController), "BeginState"), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloGoneItemsTranspiler"));
            harmony.Patch(AccessTools.PropertyGetter(typeof(BehaviorSpeculator), "TargetRigidbody"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloTargetRigidbodyPrefix"));
            harmony.Patch(AccessTools.PropertyGetter(typeof(BehaviorSpeculator), "TargetVelocity"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloTargetVelocityPrefix"));
            // The argument list picks the seven-parameter overload of CreateProjectileFromBank.
            harmony.Patch(AccessTools.Method(typeof(AIBulletBank), "CreateProjectileFromBank", new Type[] { typeof(Vector2), typeof(float), typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool) }), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloBankProjectilePostfix"));
            harmony.Patch(AccessTools.Method(typeof(EtgMultiplayerPlugin), "EnsureTrapBulletIndex"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BelloBulletIndexPostfix"));
        }

        // Recognises only the base Leadmerchant.
        private BelloBinding BindBello(BaseShopController shop)
        {
            BelloBinding existing;
            // Only successful bindings are cached; a shop rejected because its room or keeper is
            // still null is checked again on later calls.
            if (belloBindings.TryGetValue(shop, out existing)) return existing;
            if (shop.cat == null || shop.baseShopType != BaseShopController.AdditionalShopType.NONE) return null;
            RoomHandler room = (RoomHandler)belloRoomField.GetValue(shop);
            TalkDoerLite keeper = (TalkDoerLite)belloKeeperField.GetValue(shop);
            if (room == null || keeper == null) return null;
            // The animator enabled flags captured here are what BelloStealFailedPostfix restores
            // when a client gives presentation back to the local shop logic.
            existing = new BelloBinding(){Id = EnvironmentId(0, shop), Shop = shop, Room = room, Keeper = keeper,
                AnimatorEnabled = keeper.aiAnimator.enabled, SpriteAnimatorEnabled = keeper.spriteAnimator.enabled};
            belloBindings.Add(shop, existing);
            return existing;
        }
        /// <summary>
        /// Runs on clients for the primary player only and reports which bound shop room the player
        /// is in and whether they are firing there.
        /// </summary>
        private static void BelloPlayerUpdatePostfix(PlayerController __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || !p.IsClient || __instance != GameManager.Instance.PrimaryPlayer) return;
            // Shop id 0 means "in no bound shop", and it is also reported while the player is dead
            // or a ghost.
            int shop = 0;
            if (__instance.healthHaver.IsAlive && !__instance.IsGhost)
            {
                foreach (BaseShopController s in StaticReferenceManager.AllShops)
                {
                    if (s == null) continue;
                    BelloBinding b = p.BindBello(s);
                    if (b != null && b.Room == __instance.CurrentRoom) { shop = b.Id; break; }
                }
            }
            // Firing outside any shop is reported as not firing.
            bool firing = shop != 0 && __instance.IsFiring;
            // Sends on any change, and also every 0.1 s while inside a shop; for example, firing
            // nonstop from t=2.0 sends facts at 2.0, 2.1, 2.2 and so on, which keeps the host's
            // 1.5 s freshness window filled.
            if ((p.belloLastLocalFact.Shop != shop || p.belloLastLocalFact.IsFiring != firing) || (shop != 0 && Time.unscaledTime >= p.belloLocalPublishAt))
            {
                // The incrementing sequence lets the host drop duplicate or reordered facts.
                BelloFiringFact f = new BelloFiringFact(){Slot = p.mySlot, Shop = shop, IsFiring = firing, Sequence = ++p.belloFiringSequence};
                p.SendWorldPacket(BelloReactionWire.WriteFiring(f, WireRevision), p.manualPeer);
                p.belloLastLocalFact = f; p.belloLocalPublishAt = Time.unscaledTime + 0.1f;
            }
        }

        /// <summary>
        /// On the host the original Update always runs. On a client it runs only until a
        /// hostile-or-later frame has given the binding presentation ownership.
        /// </summary>
        private static bool BelloShopUpdatePrefix(BaseShopController __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted) return true;
            BelloBinding b = p.BindBello(__instance); if (b == null) return true;
            // While teleporting away, the host sets the shop's prevent-teleport field if any
            // remote player is in a sealed room other than the shop's room.
            if (!p.IsClient && ReadBelloState(__instance) == BelloShopState.TeleportAway)
                foreach (Peer remote in p.remotePlayers.Values)
                {
                    RoomHandler other = p.ResolveRemoteRoom(remote);
                    if (other != null && other != b.Room && other.IsSealed) belloPreventTeleportField.SetValue(__instance, true);
                }
            return !p.IsClient || !b.PresentationOwned;
        }
        /// <summary>
        /// When a steal fails on a client, ownership is released and both animators go back to
        /// their bind-time enabled state, so the prefix lets the local Update run again.
        /// </summary>
        private static void BelloStealFailedPostfix(BaseShopController __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || !p.IsClient) return;
            BelloBinding b = p.BindBello(__instance); if (b == null || !b.PresentationOwned) return;
            b.PresentationOwned = false; b.Keeper.aiAnimator.enabled = b.AnimatorEnabled; b.Keeper.spriteAnimator.enabled = b.SpriteAnimatorEnabled;
        }
        /// <summary>
        /// Host-side poll: in Idle or GunDrawn, the first remote player with a matching fresh
        /// firing fact triggers one fired call per Update.
        /// </summary>
        private static void BelloShopUpdatePostfix(BaseShopController __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || !p.hosting || p.IsClient) return;
            BelloBinding b = p.BindBello(__instance); if (b == null) return;
            BelloShopState state = ReadBelloState(__instance);
            if (state == BelloShopState.Idle || state == BelloShopState.GunDrawn)
            {
                foreach (var entry in p.remotePlayers)
                {
                    BelloRemoteFiring fire;
                    // A fact is skipped when it names another shop, reports not firing, arrived
                    // more than 1.5 s ago, or its player is not an eligible target.
                    if (!p.belloRemoteFiring.TryGetValue(entry.Key, out fire) || fire.Fact.Shop != b.Id || !fire.Fact.IsFiring || Time.unscaledTime - fire.At > 1.5f || !p.IsRemoteTargetEligible(entry.Key, entry.Value)) continue;
                    belloPlayerFiredMethod.Invoke(__instance,null); break;
                }
            }
            // Publishing returns early while the hit count is still 0.
            p.PublishBelloReaction(b);
        }
        /// <summary>
        /// Clients skip the fired method for bound shops so only the host advances the hit count;
        /// unbound shops run it normally.
        /// </summary>
        private static bool BelloPlayerFiredPrefix(BaseShopController __instance)
        {
            EtgMultiplayerPlugin p = Instance; return p == null || !p.sessionStarted || !p.IsClient || p.BindBello(__instance) == null;
        }
        private static void BelloPlayerFiredPostfix(BaseShopController __instance)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || !p.hosting || p.IsClient) return;
            BelloBinding b = p.BindBello(__instance); if (b != null) p.PublishBelloReaction(b);
        }

        /// <summary>
        /// Looks in Update for the IL sequence State getter, ldc.i4.2, bne.un(.s), ldc.i4.0, and
        /// swaps that constant 0 for a call to BelloRemoteShopPresence(this), so the boolean is
        /// computed instead of being always false.
        /// </summary>
        private static IEnumerable<CodeInstruction> BelloShopUpdateTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> body = new List<CodeInstruction>(instructions);
            MethodInfo getter = AccessTools.PropertyGetter(typeof(BaseShopController), "State");
            MethodInfo presence = AccessTools.Method(typeof(EtgMultiplayerPlugin), "BelloRemoteShopPresence");
            for (int i = 0; i < body.Count; i++)
            {
                CodeInstruction instruction = body[i];
                // Only the self-recognised authored shop is widened by remote presence.
                if (i >= 3 && instruction.opcode == OpCodes.Ldc_I4_0 && Equals(body[i - 3].operand, getter) &&
                    body[i - 2].opcode == OpCodes.Ldc_I4_2 && (body[i - 1].opcode == OpCodes.Bne_Un || body[i - 1].opcode == OpCodes.Bne_Un_S))
                {
                    // Labels and exception blocks move onto the replacing ldarg.0, so branches
                    // that targeted the removed constant land on the new code.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(instruction.labels); load.blocks.AddRange(instruction.blocks);
                    yield return load; yield return new CodeInstruction(OpCodes.Call, presence); continue;
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Uses TryGetValue rather than BindBello, so a shop counts only once it is already bound;
        /// clients and non-hosting sessions always get false.
        /// </summary>
        private static bool BelloRemoteShopPresence(BaseShopController shop)
        {
            EtgMultiplayerPlugin p = Instance; BelloBinding b;
            if (p == null || !p.sessionStarted || !p.hosting || p.IsClient || !p.belloBindings.TryGetValue(shop, out b)) return false;
            foreach (Peer remote in p.remotePlayers.Values)
            {
                // A remote player standing in the shop's room is enough.
                if (p.ResolveRemoteRoom(remote) == b.Room) return true;
                BelloRemoteFiring fire;
                // Unlike the Update postfix, this check does not need IsFiring: any fact for this
                // shop that is at most 1.5 s old and from an eligible player counts.
                if (p.belloRemoteFiring.TryGetValue(remote.assignedSlot, out fire) && fire.Fact.Shop == b.Id && Time.unscaledTime - fire.At <= 1.5f && p.IsRemoteTargetEligible(remote.assignedSlot, remote))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Turns every load of the items field in BeginState into a call to BelloItemsForState;
        /// both take the shop reference from the stack and leave a list, so the stack shape stays
        /// the same.
        /// </summary>
        private static IEnumerable<CodeInstruction> BelloGoneItemsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo items = AccessTools.Method(typeof(EtgMultiplayerPlugin), "BelloItemsForState");
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, belloItemsField))
                { instruction.opcode = OpCodes.Call; instruction.operand = items; }
                yield return instruction;
            }
        }
        private static List<ShopItemController> BelloItemsForState(BaseShopController shop)
        {
            EtgMultiplayerPlugin p = Instance;
            // While ApplyBelloReaction replays the Gone state on this shop, BeginState sees the
            // empty list; item stock is then set from the frame's price list instead.
            if (p != null && p.belloGoneReplay == shop && ReadBelloState(shop) == BelloShopState.Gone) return belloNoItems;
            return (List<ShopItemController>)belloItemsField.GetValue(shop);
        }

        /// <summary>
        /// Host handler for firing facts. A fact whose slot differs from the sending connection's
        /// assigned slot is ignored.
        /// </summary>
        private void HandleBelloFiring(byte[] packet, Peer connection)
        {
            BelloFiringFact fact; if (!BelloReactionWire.TryReadFiring(packet, WireRevision, out fact) || fact.Slot != connection.assignedSlot) return;
            BelloRemoteFiring old;
            // The sequence difference is compared as an int, so equal or older facts are dropped;
            // old 7 with new 7 gives 0 and is dropped, new 8 gives 1 and is kept.
            if (belloRemoteFiring.TryGetValue(connection.assignedSlot, out old) && (int)(fact.Sequence - old.Fact.Sequence) <= 0) return;
            belloRemoteFiring[connection.assignedSlot] = new BelloRemoteFiring(){Fact = fact, At = SampleArrivalTime()};
            // A not-firing fact is still stored, so later freshness checks see the player has
            // stopped.
            if (!fact.IsFiring) return;
            foreach (BaseShopController s in StaticReferenceManager.AllShops)
            {
                if (s == null) continue; BelloBinding b = BindBello(s);
                if (b == null || b.Id != fact.Shop) continue;
                BelloShopState state = ReadBelloState(s);
                // Stops at the first shop with the matching id, whether or not it reacts; only
                // Idle or GunDrawn shops and eligible players trigger the fired call.
                if (!IsRemoteTargetEligible(connection.assignedSlot, connection) || (state != BelloShopState.Idle && state != BelloShopState.GunDrawn)) return;
                belloPlayerFiredMethod.Invoke(s, null); return;
            }
        }

        /// <summary>
        /// Client handler that keeps only the newest reaction frame per shop id, using the same
        /// signed sequence comparison as firing facts.
        /// </summary>
        private void HandleBelloReaction(byte[] packet)
        {
            BelloReactionFrame frame; if (!BelloReactionWire.TryReadReaction(packet, WireRevision, out frame)) return;
            BelloReactionFrame old;
            if (belloReactions.TryGetValue(frame.Shop, out old) && (int)(frame.Sequence - old.Sequence) <= 0) return;
            belloReactions[frame.Shop] = frame;
        }

        /// <summary>
        /// Per-tick driver. Clients apply any stored frame not yet applied. The host picks the
        /// keeper's target, sets the bullet bank's fixed target and publishes.
        /// </summary>
        private void TickBelloReactions()
        {
            if (!sessionStarted || GameManager.Instance == null || GameManager.Instance.Dungeon == null) return;
            foreach (BaseShopController shop in StaticReferenceManager.AllShops)
            {
                if (shop == null) continue;
                BelloBinding b = BindBello(shop);
                if (b == null) continue;
                if (IsClient)
                {
                    BelloReactionFrame frame;
                    // Comparing against AppliedSequence applies each stored frame once, even when
                    // it arrived several ticks earlier.
                    if (belloReactions.TryGetValue(b.Id, out frame) && frame.Sequence != b.AppliedSequence) ApplyBelloReaction(b, frame);
                    continue;
                }
                if (!hosting) continue;
                // Chooses the smallest squared distance from the keeper's hitbox centre; ties keep
                // the earlier candidate, so local players win over remote ones at equal distance.
                b.Target = null; float best = float.MaxValue;
                Vector2 keeperCenter = b.Keeper.specRigidbody.GetUnitCenter(ColliderType.HitBox);
                foreach (PlayerController player in GameManager.Instance.AllPlayers)
                {
                    // Local candidates must be alive, not ghosts, in the shop's room and not
                    // stealthed.
                    if (player == null || !player.healthHaver.IsAlive || player.IsGhost || player.CurrentRoom != b.Room || player.IsStealthed) continue;
                    float dist = (player.specRigidbody.GetUnitCenter(ColliderType.HitBox) - keeperCenter).sqrMagnitude;
                    if (dist < best) { best = dist; b.Target = player.specRigidbody; }
                }
                foreach (KeyValuePair<int, Peer> remote in remotePlayers)
                {
                    BelloRemoteFiring fact;
                    // A remote player counts if in the shop's room, or otherwise only with a fresh
                    // fact for this shop and remote eligibility.
                    if (ResolveRemoteRoom(remote.Value) != b.Room &&
                        (!belloRemoteFiring.TryGetValue(remote.Key, out fact) || fact.Fact.Shop != b.Id || Time.unscaledTime - fact.At > 1.5f || !IsRemoteTargetEligible(remote.Key, remote.Value))) continue;
                    SpeculativeRigidbody target;
                    // Remote candidates also need a known, non-null target body and no stealth
                    // flag.
                    if (!remote.Value.remoteStealthed && remoteTargetBodies.TryGetValue(remote.Key, out target) && target != null)
                    {
                        float dist = (target.GetUnitCenter(ColliderType.HitBox) - keeperCenter).sqrMagnitude;
                        if (dist < best) { best = dist; b.Target = target; }
                    }
                }
                // The fixed bullet target is only touched once the shop has been hit; it points at
                // the chosen target while Hostile and is cleared in other states.
                if ((int)belloHitCountField.GetValue(shop) != 0)
                    b.Keeper.bulletBank.FixedPlayerRigidbody = ReadBelloState(shop) == BelloShopState.Hostile ? b.Target : null;
                PublishBelloReaction(b);
            }
        }

        /// <summary>
        /// Once a client owns presentation, the keeper's animators are disabled, so each tick this
        /// forces the sprite animator to the latest frame's clip and frame.
        /// </summary>
        private void TickBelloPresentation()
        {
            if (!sessionStarted || !IsClient) return;
            foreach (BelloBinding b in belloBindings.Values)
            {
                if (b.Shop == null || !b.PresentationOwned) continue;
                BelloReactionFrame frame;
                if (!belloReactions.TryGetValue(b.Id, out frame) || frame.Clip.Length == 0) continue;
                tk2dSpriteAnimator animator = b.Keeper.spriteAnimator;
                tk2dSpriteAnimationClip clip = animator.GetClipByName(frame.Clip);
                if (clip == null) continue;
                if (animator.CurrentClip != clip) animator.Play(clip, 0f, 0f, true);
                // The wire frame index is clamped to the clip's last frame; frame 9 on a 6-frame
                // clip becomes 5.
                int wireFrame = Mathf.Min((int)frame.AnimationFrame, clip.frames.Length - 1);
                if (animator.CurrentFrame != wireFrame) animator.SetFrame(wireFrame, false);
            }
        }

        /// <summary>
        /// Builds and broadcasts the host's reaction frame for one shop.
        /// </summary>
        private void PublishBelloReaction(BelloBinding binding)
        {
            BelloShopState state = ReadBelloState(binding.Shop); int hit = (int)belloHitCountField.GetValue(binding.Shop);
            // Nothing is sent before the first hit.
            if (hit == 0) return;
            // With hit count and state unchanged, a frame is resent only once the 0.1 s timer
            // expires, which acts as a keepalive.
            if (binding.PublishedHitCount == hit && binding.PublishedState == state && Time.unscaledTime < binding.PublishAt) return;
            // TeleportCompleted latches when the state goes from the last published TeleportAway
            // to Gone; nothing here resets it.
            if (state == BelloShopState.Gone && binding.PublishedState == BelloShopState.TeleportAway)
                binding.TeleportCompleted = true;
            tk2dSpriteAnimator animator = binding.Keeper.spriteAnimator;
            // Each price carries its item's list position as a byte index. Once Gone, acquired
            // items are left out, and clients force unlisted items out of stock.
            List<ShopItemController> items = (List<ShopItemController>)belloItemsField.GetValue(binding.Shop);
            List<BelloPrice> prices = new List<BelloPrice>();
            for (int i = 0; i < items.Count; i++)
            {
                ShopItemController item = items[i];
                if (item != null && (state != BelloShopState.Gone || !item.Acquired))
                    prices.Add(new BelloPrice(){Index=(byte)i,Locked=item.Locked,Current=item.CurrentPrice,Override=item.OverridePrice});
            }
            // The sequence counter is shared by all shops, which still gives rising values per
            // shop for the client's check.
            BelloReactionFrame frame = new BelloReactionFrame(){ Shop=binding.Id, Sequence=++belloReactionSequence, State=state, HitCount=(byte)hit,
                FsmEnabled=binding.Shop.shopkeepFSM.enabled, Interactable=binding.Keeper.IsInteractable, CatActive=binding.Shop.cat.activeSelf,
                EmptyFutureShops=(bool)belloEmptyField.GetValue(null), Facing=binding.Keeper.aiAnimator.FacingDirection, TeleportCompleted=binding.TeleportCompleted,
                PreventTeleport=(bool)belloPreventTeleportField.GetValue(binding.Shop),
                Clip=animator.CurrentClip != null ? animator.CurrentClip.name : "", AnimationFrame=(ushort)animator.CurrentFrame, Prices=prices.ToArray() };
            if (!BroadcastWorldPacket(BelloReactionWire.WriteReaction(frame, WireRevision))) return; // retry on the next server tick
            // Published markers update only after a successful broadcast, so a failed send is
            // retried without waiting 0.1 s.
            binding.PublishedHitCount=hit; binding.PublishedState=state; binding.PublishAt=Time.unscaledTime+0.1f;
        }

        /// <summary>
        /// Client side: moves the local shop, keeper, items and animation to match one host frame.
        /// </summary>
        private void ApplyBelloReaction(BelloBinding binding, BelloReactionFrame frame)
        {
            // The applied sequence is recorded before any early return, so a skipped frame is not
            // retried every tick.
            BaseShopController shop = binding.Shop; BelloShopState state = ReadBelloState(shop); binding.AppliedSequence=frame.Sequence;
            // A frame is ignored while the client does not own presentation, its local state is
            // already at FinalStealPause or later, and the frame's state is not ahead of it.
            if (!binding.PresentationOwned && state>=BelloShopState.FinalStealPause && frame.State<=state) return; // old absorption frame
            int oldHit = (int)belloHitCountField.GetValue(shop);
            // Each hit threshold fires its FSM event once when crossed; going from 0 to 2 sends
            // betrayalWarning and then betrayal.
            if (frame.HitCount>=1 && oldHit<1) shop.shopkeepFSM.SendEvent("betrayalWarning");
            if (frame.HitCount>=2 && oldHit<2) shop.shopkeepFSM.SendEvent("betrayal");
            // TeleportApplied makes the teleport happen once per binding, and only for the best
            // active player standing in the shop's room.
            if (frame.TeleportCompleted && !binding.TeleportApplied)
            {
                binding.TeleportApplied=true; PlayerController teleportPlayer=GameManager.Instance.BestActivePlayer;
                if (!frame.PreventTeleport && teleportPlayer!=null && teleportPlayer.CurrentRoom==binding.Room)
                { teleportPlayer.EscapeRoom(PlayerController.EscapeSealedRoomStyle.TELEPORTER,false,null); AkSoundEngine.PostEvent("Play_OBJ_teleport_depart_01",teleportPlayer.gameObject); }
            }
            // A conversation still open when the shop turns Hostile or later is ended.
            if (frame.State >= BelloShopState.Hostile && binding.Keeper.IsTalking) HutongGames.PlayMaker.Actions.EndConversation.ForceEndConversation(binding.Keeper);
            object enumValue;
            if (state != frame.State)
            {
                // Builds a boxed value of the field's own enum type from the wire byte before
                // storing it.
                enumValue = Enum.ToObject(belloStateField.FieldType, (byte)frame.State);
                // Hostile is written straight to the field, with the FSM, interaction, item lock
                // and AI disabled by hand, instead of going through the setter.
                if (frame.State==BelloShopState.Hostile)
                {
                    belloStateField.SetValue(shop, enumValue); shop.shopkeepFSM.enabled=false; binding.Keeper.IsInteractable=false;
                    belloLockItemsMethod.Invoke(shop,null); binding.Keeper.behaviorSpeculator.InterruptAndDisable();
                }
                else
                {
                    // Other states go through the setter with belloGoneReplay marking this shop;
                    // the finally block clears it even if the setter throws. The setter's publish
                    // postfix returns early on clients.
                    belloGoneReplay=shop;
                    try { belloStateSetter.Invoke(shop,new object[]{enumValue}); }
                    finally { belloGoneReplay=null; }
                }
            }
            belloHitCountField.SetValue(shop,(int)frame.HitCount);
            // The grave no-shop condition is terminal once accepted.
            if (frame.EmptyFutureShops) belloEmptyField.SetValue(null,true);
            // FSM, interactability and cat visibility are copied from the frame each time, not
            // only on state change.
            shop.shopkeepFSM.enabled=frame.FsmEnabled;
            binding.Keeper.IsInteractable=frame.Interactable;
            shop.cat.SetActive(frame.CatActive);
            List<ShopItemController> items=(List<ShopItemController>)belloItemsField.GetValue(shop);
            // On Gone, every unacquired item whose index is missing from the frame's prices is
            // forced out of stock.
            if (frame.State==BelloShopState.Gone)
            {
                HashSet<byte> kept = new HashSet<byte>();
                foreach (BelloPrice price in frame.Prices) kept.Add(price.Index);
                for (int i = 0; i < items.Count; i++)
                    if (items[i] != null && !items[i].Acquired && !kept.Contains((byte)i)) items[i].ForceOutOfStock();
            }
            // Indexes past the local item count or pointing at null items are skipped.
            foreach (BelloPrice price in frame.Prices)
            {
                if (price.Index >= items.Count || items[price.Index] == null) continue;
                ShopItemController item = items[price.Index]; item.CurrentPrice=price.Current; item.OverridePrice=price.Override; item.Locked=price.Locked;
                // On the transition into Gone, items priced with override 0 that set a flag on
                // steal set that flag in the stats manager.
                if (state != frame.State && frame.State==BelloShopState.Gone && price.Override==0 && item.SetsFlagOnSteal) GameStatsManager.Instance.SetFlag(item.FlagToSetOnSteal,true);
            }
            tk2dSpriteAnimator animator = binding.Keeper.spriteAnimator;
            // At Hostile or later the client takes over presentation: both animators are disabled
            // so only replicated clip frames show, and the Update prefix stops local shop logic.
            if (frame.State >= BelloShopState.Hostile) { binding.PresentationOwned = true; binding.Keeper.aiAnimator.enabled = animator.enabled = false; }
            binding.Keeper.aiAnimator.FacingDirection = frame.Facing;
            // An empty clip name or an unknown clip leaves the current animation unchanged.
            if (frame.Clip.Length != 0)
            {
                tk2dSpriteAnimationClip clip = animator.GetClipByName(frame.Clip);
                if (clip != null)
                {
                    int wireFrame=Mathf.Min((int)frame.AnimationFrame, clip.frames.Length - 1);
                    if (animator.CurrentClip != clip) animator.Play(clip, 0f, 0f, true);
                    animator.SetFrame(wireFrame, false);
                }
            }
            // Every player is told to refresh interactables so prompts match the new keeper and
            // item state.
            foreach (PlayerController player in GameManager.Instance.AllPlayers) if (player != null) player.ForceRefreshInteractable=true;
        }
        /// <summary>
        /// On the host, a bound keeper's behaviour speculator reports the binding's chosen target
        /// while its shop is Hostile, which can be a remote player's body or null.
        /// </summary>
        private static bool BelloTargetRigidbodyPrefix(BehaviorSpeculator __instance, ref SpeculativeRigidbody __result)
        {
            EtgMultiplayerPlugin p = Instance; if (p == null || !p.sessionStarted || !p.hosting || p.IsClient) return true;
            // Searches the bindings linearly on each getter call; speculators of unbound or
            // non-hostile keepers fall through to the original getter.
            foreach (BelloBinding b in p.belloBindings.Values)
                if (b.Shop != null && b.Keeper.behaviorSpeculator == __instance && ReadBelloState(b.Shop) == BelloShopState.Hostile) { __result=b.Target; return false; }
            return true;
        }
        /// <summary>
        /// Uses the target prefix as a probe: if it would not override, the original getter runs;
        /// otherwise it returns the chosen target's velocity, or zero when there is none.
        /// </summary>
        private static bool BelloTargetVelocityPrefix(BehaviorSpeculator __instance, ref Vector2 __result)
        {
            SpeculativeRigidbody target=null; if (BelloTargetRigidbodyPrefix(__instance,ref target)) return true;
            __result = target != null ? target.Velocity : Vector2.zero; return false;
        }
    }
}
