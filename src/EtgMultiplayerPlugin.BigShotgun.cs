/*
 * Keeps two features in step across a multiplayer session: the Bello keeper's bullets, and the
 * enemy-consuming effect of BigShotgunController. For Bello, the host tags each keeper projectile
 * with TrapOwnerFamily and a resource hash. Peers then use the same hash to put the localized
 * enemy name on those projectiles. For the shotgun, a transpiler sends enemy queries and erase
 * calls through static hooks, and on a client the consume step becomes a request packet. The host
 * validates that request and erases the enemy; once the host confirms, the client plays the native
 * suck coroutine on a hidden copy it made earlier. A separate presentation path samples local
 * sprite copies into frames, queues them per owner lease and relays them to peers.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs after the bank returns a projectile object, and only on a started hosting session.
        /// The `&amp;&amp;` binds tighter than `||`, so a binding is skipped when its shop is null
        /// or when the bank is neither the keeper's bulletBank nor owned by the keeper.
        /// </summary>
        private static void BelloBankProjectilePostfix(
            AIBulletBank __instance, string bulletName, GameObject __result)
        {
            var multiplayer = Instance;
            if (multiplayer == null || !multiplayer.sessionStarted
                || !multiplayer.hosting || multiplayer.IsClient || __result == null)
                return;
            foreach (var binding in multiplayer.belloBindings.Values)
            {
                if (binding.Shop == null || __instance != binding.Keeper.bulletBank
                    && __instance.gameActor != binding.Keeper)
                    continue;
                var template = __instance.GetBullet(bulletName);
                // This returns instead of continuing, so no later binding is tried when the named
                // template has no bullet object.
                if (template == null || template.BulletObject == null)
                    return;
                uint resource = TrapBulletResourceHash(template.BulletObject);
                // The 32-bit hash is split into its low 16 bits, bits 16–23 and bits 24–31. For
                // example, 0xAABBCCDD becomes 0xCCDD, 0xBB and 0xAA.
                multiplayer.RegisterHostProjectile(
                    __result.GetComponent<Projectile>(), TrapOwnerFamily, 0,
                    unchecked((ushort)resource), unchecked((byte)(resource >> 16)),
                    unchecked((byte)(resource >> 24)));
                // Only the first matching binding registers the projectile.
                return;
            }
        }

        /// <summary>
        /// Builds the hash lookup that ApplyBelloProjectileOwner and the trap tables use. It reads
        /// every shop whose cat is set and whose baseShopType is NONE. Templates from several shops
        /// that hash the same simply overwrite each other in the dictionaries.
        /// </summary>
        private void IndexBelloBulletTemplates()
        {
            foreach (var shop in StaticReferenceManager.AllShops)
            {
                if (shop == null || shop.cat == null || shop.baseShopType
                    != BaseShopController.AdditionalShopType.NONE)
                    continue;
                // The keeper is read through reflection, so the cast throws if the field holds
                // anything other than a TalkDoerLite.
                var talker = (TalkDoerLite)belloKeeperField.GetValue(shop);
                if (talker == null || talker.bulletBank == null)
                    continue;
                foreach (var template in talker.bulletBank.Bullets)
                {
                    if (template.BulletObject == null)
                        continue;
                    uint resource = TrapBulletResourceHash(template.BulletObject);
                    var projectile = template.BulletObject.GetComponent<Projectile>();
                    if (projectile != null)
                    {
                        trapBulletTemplates[resource] = projectile;
                        trapBulletKinds[resource] = 0;
                        belloBulletResources.Add(resource);
                    }
                }
            }
        }

        /// <summary>
        /// Reindexes only when the patched method returned true during a started session.
        /// </summary>
        private static void BelloBulletIndexPostfix(bool __result)
        {
            var multiplayer = Instance;
            if (__result && multiplayer != null && multiplayer.sessionStarted)
                multiplayer.IndexBelloBulletTemplates();
        }

        private void ApplyBelloProjectileOwner(NetworkProjectile state)
        {
            // The projectile is renamed only when the owner is a trap owner and its hash was
            // indexed as a Bello resource. Other trap projectiles keep their names.
            if (IsTrapOwner(state.owner) && state.projectile != null
                && belloBulletResources.Contains(TrapBulletHash(state)))
                state.projectile.OwnerName = StringTableManager.GetEnemiesString(
                    "#JUSTICE_ENCNAME", -1);
        }

        private void RemoveBelloParticipant(int slot)
        {
            belloRemoteFiring.Remove(slot);
        }

        /// <summary>
        /// Undoes every binding's hold on its keeper, then resets all Bello state, including
        /// sequence counters and the publish timer.
        /// </summary>
        private void ClearBelloReactions()
        {
            foreach (var binding in belloBindings.Values)
            {
                if (binding.Keeper == null) continue;
                // Animator flags are restored only for bindings that took over presentation, using
                // the values they saved.
                if (binding.PresentationOwned)
                {
                    binding.Keeper.aiAnimator.enabled = binding.AnimatorEnabled;
                    binding.Keeper.spriteAnimator.enabled =
                        binding.SpriteAnimatorEnabled;
                }
                // The fixed target is released only if it is still this binding's target, so a
                // target set by other code is left in place.
                if (binding.Keeper.bulletBank.FixedPlayerRigidbody == binding.Target)
                    binding.Keeper.bulletBank.FixedPlayerRigidbody = null;
            }
            belloBindings.Clear();
            belloRemoteFiring.Clear();
            belloReactions.Clear();
            belloBulletResources.Clear();
            belloLastLocalFact = default(BelloFiringFact);
            belloFiringSequence = 0;
            belloReactionSequence = 0;
            belloLocalPublishAt = 0f;
            belloGoneReplay = null;
        }

        /// <summary>
        /// Installs three patches: a transpiler on LateUpdate, a prefix plus the same transpiler on
        /// ProcessEnemy, and a prefix on the method held in BigShotgunCreateCopy.
        /// </summary>
        private void InstallBigShotgunHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(
                typeof(BigShotgunController), "LateUpdate"), null, null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "BigShotgunTargetsTranspiler"));
            harmony.Patch(AccessTools.Method(
                typeof(BigShotgunController), "ProcessEnemy"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "BigShotgunProcessEnemyPrefix"), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "BigShotgunTargetsTranspiler"));
            harmony.Patch(BigShotgunCreateCopy,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "BigShotgunCreateCopyPrefix"));
        }

        /// <summary>
        /// Swaps each call to ApplyActionToNearbyEnemies(Vector2, float, Action) and
        /// EraseFromExistence(bool) for a static hook. The hook takes the same stacked arguments
        /// plus the controller's m_gun, and the original call instruction is dropped. This works
        /// only because both patched methods are instance methods, so Ldarg_0 is the controller.
        /// </summary>
        public static IEnumerable<CodeInstruction> BigShotgunTargetsTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            var query = AccessTools.Method(typeof(Dungeonator.RoomHandler),
                "ApplyActionToNearbyEnemies", new[] { typeof(Vector2),
                typeof(float), typeof(Action<AIActor, float>) });
            var gun = AccessTools.Field(typeof(BigShotgunController), "m_gun");
            var erase = AccessTools.Method(typeof(AIActor), "EraseFromExistence",
                new[] { typeof(bool) });
            foreach (var instruction in original)
            {
                bool enemyAction = instruction.Calls(query);
                if (!enemyAction && !instruction.Calls(erase))
                {
                    yield return instruction;
                    continue;
                }
                // The original arguments are already on the stack, so the gun pushed here becomes
                // the hook's last parameter.
                var controller = new CodeInstruction(OpCodes.Ldarg_0);
                // Labels and exception blocks move to the first inserted instruction, so branches
                // that targeted the original call still land at the start of the replacement.
                controller.labels.AddRange(instruction.labels);
                controller.blocks.AddRange(instruction.blocks);
                yield return controller;
                yield return new CodeInstruction(OpCodes.Ldfld, gun);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    enemyAction ? "BigShotgunEnemyAction"
                    : "EraseNativeBigShotgunEnemy"));
            }
        }

        public static void BigShotgunEnemyAction(Dungeonator.RoomHandler room,
            Vector2 position, float radius, Action<AIActor, float> action,
            Gun gun)
        {
            // A gun owner that is not a PlayerController is passed on as null.
            PlayerLifeOrbBurstEnemyAction(room, position, radius, action,
                gun.CurrentOwner as PlayerController);
        }

        /// <summary>
        /// Returning true lets the native ProcessEnemy run. Native behavior is kept outside a
        /// session, for guns not held by the primary player, and for enemies missing from
        /// TargetEnemies. On the host, native runs for untracked enemies (id &lt; 0). For a tracked
        /// enemy it runs only the first time, because HashSet.Add returns false for a duplicate. A
        /// client never runs native here: it sends a request instead, and only when the id is known
        /// and vitals are ready.
        /// </summary>
        public static bool BigShotgunProcessEnemyPrefix(
            BigShotgunController __instance, AIActor target, Gun ___m_gun)
        {
            var multiplayer = Instance;
            if (multiplayer == null || !multiplayer.sessionStarted
                || ___m_gun.CurrentOwner != GameManager.Instance.PrimaryPlayer)
                return true;
            if (Array.IndexOf(__instance.TargetEnemies, target.EnemyGuid) < 0)
                return true;

            int id = multiplayer.EnemyIdForActor(target);
            if (!multiplayer.IsClient)
                return id < 0 || multiplayer.bigShotgunConsumedEnemies.Add(id);
            if (id >= 0 && multiplayer.LocalVitalsReady())
                multiplayer.RequestBigShotgun(__instance, target, ___m_gun, id);
            return false;
        }

        /// <summary>
        /// A one-shot handoff. While a confirmed suck is running, the copy prepared at request time
        /// is returned and reactivated instead of a new one being built. The field is cleared so
        /// that the next call builds normally.
        /// </summary>
        public static bool BigShotgunCreateCopyPrefix(ref Transform __result)
        {
            if (bigShotgunConfirmedCopy == null) return true;
            __result = bigShotgunConfirmedCopy;
            bigShotgunConfirmedCopy = null;
            __result.gameObject.SetActive(true);
            return false;
        }

        /// <summary>
        /// Nothing is sent unless the transport and manual peer are ready, fewer than 256
        /// environment sends are pending, and no request is outstanding for this enemy. The copy is
        /// made now, so it matches the enemy as it looks at request time, and then hidden until the
        /// host answers.
        /// </summary>
        private void RequestBigShotgun(BigShotgunController controller,
            AIActor target, Gun gun, int id)
        {
            if (!TransportReady || !HasManualPeer
                || pendingEnvironmentSends.Count >= 256
                || bigShotgunClientTargets.Contains(id)) return;
            var player = (PlayerController)gun.CurrentOwner;
            var copy = (Transform)BigShotgunCreateCopy.Invoke(controller,
                new object[] { target });
            copy.gameObject.SetActive(false);
            // Transaction 0 is skipped because the validator rejects it. A counter at
            // uint.MaxValue wraps to 0 and is then bumped to 1.
            uint transaction = ++environmentRequestCounter;
            if (transaction == 0) transaction = ++environmentRequestCounter;
            pendingBigShotgun.Add(transaction,
                new PendingBigShotgun { Enemy = id, Controller = controller,
                    Copy = copy });
            // The enemy stays in this set after a successful completion, so this client never
            // requests it twice.
            bigShotgunClientTargets.Add(id);
            // The byte layout must match ValidBigShotgunRequestSlice exactly. Bytes 6, 26 and
            // 27 are never written, so they stay zero as the
            // validator requires.
            var packet = new byte[40];
            BitConverter.GetBytes(Magic).CopyTo(packet, 0);
            // Byte 4 is the request type, 125, and byte 5 is the sender slot, which the validator
            // accepts only in the range 1–3.
            packet[4] = 125; packet[5] = mySlot;
            packet[7] = WireRevision;
            BitConverter.GetBytes(id).CopyTo(packet, 8);
            BitConverter.GetBytes(transaction).CopyTo(packet, 12);
            BitConverter.GetBytes(player.CenterPosition.x).CopyTo(packet, 16);
            BitConverter.GetBytes(player.CenterPosition.y).CopyTo(packet, 20);
            // Bytes 24 and 25 are fixed markers that the validator checks exactly.
            packet[24] = 6; packet[25] = 18;
            // The room's base position goes into bytes 28–35. The host compares it with the
            // enemy's own room instead of range-checking it.
            BitConverter.GetBytes(
                player.CurrentRoom.area.basePosition.x).CopyTo(packet, 28);
            BitConverter.GetBytes(
                player.CurrentRoom.area.basePosition.y).CopyTo(packet, 32);
            // The radius comes from the local controller; the host rejects it unless it is a
            // finite float.
            BitConverter.GetBytes(controller.SuckRadius).CopyTo(packet, 36);
            DispatchEnvironmentRequest(packet, id, transaction);
        }

        private static bool ValidBigShotgunRequest(byte[] packet, byte revision)
        {
            return ValidBigShotgunRequestSlice(new PacketSlice(packet), revision);
        }

        /// <summary>
        /// Checks only the shape of the packet, not game state: a length of 40, the magic value,
        /// type 125, a slot from 1 to 3, a zero byte 6, the matching revision, an enemy id from 0
        /// to TrapOwnerFamily, a nonzero transaction, a finite position and radius, markers 6 and
        /// 18, and zero padding in bytes 26–27.
        /// </summary>
        private static bool ValidBigShotgunRequestSlice(
            PacketSlice packet, byte revision)
        {
            return packet.Length == 40 && packet.ReadUInt32(0) == Magic
                && packet[4] == 125
                && packet[5] >= 1 && packet[5] <= 3
                && packet[6] == 0
                && packet[7] == revision
                && packet.ReadInt32(8) >= 0
                && packet.ReadInt32(8) <= TrapOwnerFamily
                && packet.ReadUInt32(12) != 0
                && IsFinite(packet.ReadSingle(16))
                && IsFinite(packet.ReadSingle(20)) && packet[24] == 6
                && packet[25] == 18 && packet[26] == 0
                && packet[27] == 0
                && IsFinite(packet.ReadSingle(36));
        }

        /// <summary>
        /// Returns 3 to reject and 1 to accept. The enemy must be tracked on the current host
        /// floor, still alive as an actor, and not yet consumed. The allowed target list comes from
        /// the host's own item 601 controller, not from the client.
        /// </summary>
        private byte ApplyBigShotgunRequest(byte[] packet, int slot)
        {
            int id = BitConverter.ToInt32(packet, 8);
            if (!enemyStates.TryGetValue(id, out EnemyState state)
                || state.floor != hostFloorCounter || state.actor == null
                || bigShotgunConsumedEnemies.Contains(id)) return 3;
            var controller = PickupObjectDatabase.GetById(601)
                .GetComponent<BigShotgunController>();
            var actor = state.actor;
            if (Array.IndexOf(controller.TargetEnemies, actor.EnemyGuid) < 0)
                return 3;
            var room = actor.ParentRoom;
            if (room == null || room.area.basePosition.x != BitConverter.ToInt32(
                packet, 28) || room.area.basePosition.y
                != BitConverter.ToInt32(packet, 32)) return 3;
            var origin = new Vector2(BitConverter.ToSingle(packet, 16),
                BitConverter.ToSingle(packet, 20));
            float radius = BitConverter.ToSingle(packet, 36);
            // The enemy must lie strictly inside the radius around the client's position. With a
            // radius of 5, an enemy 4 units away gives 16 < 25 and passes, while one 6 units away
            // gives 36 >= 25 and is rejected.
            if (!IsFinite(radius) || radius >= 0
                && (actor.CenterPosition - origin).sqrMagnitude >= radius * radius)
                return 3;
            // The enemy is marked before it is erased, so a duplicate or late request for it
            // returns 3.
            bigShotgunConsumedEnemies.Add(id);
            EraseBigShotgunEnemy(actor, true, slot);
            return 1;
        }

        /// <summary>
        /// Replaces the controller's own erase call. On a host, for the primary player's gun, the
        /// kill is credited to slot 0; in every other case the plain erase runs.
        /// </summary>
        public static void EraseNativeBigShotgunEnemy(AIActor actor,
            bool suppressDeathSounds, Gun gun)
        {
            var multiplayer = Instance;
            if (multiplayer != null && multiplayer.hosting
                && multiplayer.sessionStarted
                && gun.CurrentOwner == GameManager.Instance.PrimaryPlayer)
                multiplayer.EraseBigShotgunEnemy(actor, suppressDeathSounds, 0);
            else actor.EraseFromExistence(suppressDeathSounds);
        }

        private void EraseBigShotgunEnemy(AIActor actor, bool suppressDeathSounds,
            int slot)
        {
            // The previous attribution slot is saved and restored in finally, so nested or
            // throwing erases leave the outer value intact.
            int previous = applyingEffectAttributionSlot;
            applyingEffectAttributionSlot = slot;
            try { actor.EraseFromExistence(suppressDeathSounds); }
            finally { applyingEffectAttributionSlot = previous; }
        }

        /// <summary>
        /// Completions for unknown or already-handled transactions are ignored. On any status other
        /// than 1, or if the controller or copy was destroyed, the enemy is released for a new
        /// request and the hidden copy is destroyed.
        /// </summary>
        private void CompleteBigShotgun(uint transaction, byte status)
        {
            if (!pendingBigShotgun.TryGetValue(transaction, out PendingBigShotgun
                pending)) return;
            pendingBigShotgun.Remove(transaction);
            if (status != 1 || pending.Controller == null
                || pending.Copy == null)
            {
                bigShotgunClientTargets.Remove(pending.Enemy);
                if (pending.Copy != null) DestroyBigShotgunSnapshot(pending.Copy);
                return;
            }
            // new object[1] passes a single null argument to the reflected suck method.
            var enumerator = (IEnumerator)BigShotgunSuck.Invoke(pending.Controller,
                new object[1]);
            // The wrapper gets the prepared copy and accessors for bigShotgunConfirmedCopy, which
            // BigShotgunCreateCopyPrefix reads when the native code asks for a copy.
            IEnumerator wrapped = new ScopedNativeIterator<Transform>(enumerator,
                pending.Copy, () => bigShotgunConfirmedCopy,
                value => bigShotgunConfirmedCopy = value, null);
            GameManager.Instance.Dungeon.StartCoroutine(
                ReleaseBigShotgunMaterial(wrapped, pending.Copy));
        }

        /// <summary>
        /// Grabs the sprite's renderer material before iterating. The finally block destroys it
        /// when the native coroutine ends or the iterator is disposed, so the per-renderer material
        /// does not outlive the copy.
        /// </summary>
        private static IEnumerator ReleaseBigShotgunMaterial(IEnumerator native,
            Transform copy)
        {
            Material material = null;
            var sprite = copy.GetComponentInChildren<tk2dSprite>(true);
            if (sprite != null && sprite.renderer != null)
                material = sprite.renderer.material;
            try
            {
                while (native.MoveNext()) yield return native.Current;
            }
            finally
            {
                if (material != null) UnityEngine.Object.Destroy(material);
            }
        }

        /// <summary>
        /// Destroys every hidden copy still waiting for an answer, then forgets all requests and
        /// consumed enemies.
        /// </summary>
        private void ClearBigShotgun()
        {
            foreach (var pending in pendingBigShotgun.Values)
                if (pending.Copy != null) DestroyBigShotgunSnapshot(pending.Copy);
            pendingBigShotgun.Clear();
            bigShotgunClientTargets.Clear();
            bigShotgunConsumedEnemies.Clear();
        }

        private static void DestroyBigShotgunSnapshot(Transform copy)
        {
            // The renderer material is destroyed along with the object, because Unity does not
            // free it with the GameObject.
            var sprite = copy.GetComponentInChildren<tk2dSprite>(true);
            if (sprite != null && sprite.renderer != null)
                UnityEngine.Object.Destroy(sprite.renderer.material);
            UnityEngine.Object.Destroy(copy.gameObject);
        }

        private void InstallBigShotgunPresentationHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(BigShotgunController),
                "CreateEmptySprite"), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "BigShotgunCreateSpritePostfix"));
        }

        /// <summary>
        /// Registers each sprite copy made from the primary player's gun once, under the current
        /// local owner lease. The ContainsKey guard stops a repeated postfix from adding a second
        /// entry. Palette keeps the shared material only when the target has an optional palette,
        /// so that it can be destroyed on retirement. new Guid throws if EnemyGuid is not a valid
        /// GUID string.
        /// </summary>
        public static void BigShotgunCreateSpritePostfix(Transform __result,
            AIActor target, Gun ___m_gun)
        {
            var multiplayer = Instance;
            if (multiplayer == null || __result == null
                || multiplayer.localBigShotgunVisuals.ContainsKey(__result))
                return;
            if (!multiplayer.sessionStarted || ___m_gun.CurrentOwner
                    != GameManager.Instance.PrimaryPlayer
                || !multiplayer.PrepareLocalPlayerShotOwner()) return;
            var sprite = __result.GetComponentInChildren<tk2dSprite>(true);
            // When the id counter wraps to 0 it is advanced again, so 0 is never used as a visual
            // id.
            if (++multiplayer.nextBigShotgunVisualId == 0)
                ++multiplayer.nextBigShotgunVisualId;
            multiplayer.localBigShotgunVisuals.Add(__result,
                new LocalBigShotgunVisual
                {
                    Owner = multiplayer.localPlayerShotOwner, Sprite = sprite,
                    Palette = target.optionalPalette != null
                        ? sprite.renderer.sharedMaterial : null,
                    Frame = new BigShotgunFrame
                    {
                        Slot = (byte)multiplayer.localPlayerShotOwner.slot,
                        Id = multiplayer.nextBigShotgunVisualId,
                        Floor = multiplayer.localPlayerShotOwner.floor,
                        Enemy = new Guid(target.EnemyGuid)
                    }
                });
        }

        /// <summary>
        /// Runs three passes: sampling local copies, dropping remote copies whose owner is stale,
        /// and delivering queued sends. Entries to remove go into retirement lists first, because
        /// removing from a dictionary while enumerating it throws.
        /// </summary>
        private void TickBigShotgunPresentation()
        {
            // The lease is prepared only when there is work, and the whole tick uses the result.
            bool authorizedPlayer = (localBigShotgunVisuals.Count > 0
                || bigShotgunVisualSends.Count > 0) && PrepareLocalPlayerShotOwner();
            retiredLocalBigShotgunVisuals.Clear();
            foreach (var pair in localBigShotgunVisuals)
            {
                var copy = pair.Key; var visual = pair.Value;
                bool ownsBinding = authorizedPlayer && ReferenceEquals(
                    visual.Owner, localPlayerShotOwner);
                // A copy is retired when it has been destroyed or when its lease is no longer the
                // local owner. An end frame is sent only if the copy was destroyed under the same
                // lease after at least one frame went out.
                if (copy == null || !ownsBinding)
                {
                    if (ownsBinding && visual.Started)
                    {
                        visual.Frame.End = true;
                        ++visual.Frame.Sequence;
                        QueueBigShotgunVisual(visual.Frame, visual.Owner,
                            true, null);
                    }
                    if (copy != null) UnityEngine.Object.Destroy(copy.gameObject);
                    if (visual.Palette != null)
                        UnityEngine.Object.Destroy(visual.Palette);
                    retiredLocalBigShotgunVisuals.Add(pair.Key);
                }
                else if (copy.gameObject.activeInHierarchy
                    && Time.unscaledTime >= visual.SampleAt)
                {
                    var position = copy.position;
                    var scale = copy.lossyScale;
                    var offset = visual.Sprite.transform.localPosition;
                    visual.Frame.X = position.x;
                    visual.Frame.Y = position.y;
                    visual.Frame.Z = position.z;
                    visual.Frame.Rotation = copy.eulerAngles.z;
                    visual.Frame.ScaleX = scale.x;
                    visual.Frame.ScaleY = scale.y;
                    visual.Frame.ScaleZ = scale.z;
                    visual.Frame.OffsetX = offset.x;
                    visual.Frame.OffsetY = offset.y;
                    visual.Frame.OffsetZ = offset.z;
                    visual.Frame.SpriteId = visual.Sprite.spriteId;
                    visual.Frame.Height = visual.Sprite.HeightOffGround;
                    visual.Frame.Layer = visual.Sprite.gameObject.layer;
                    // Bumping Sequence makes every target receive this frame exactly once.
                    ++visual.Frame.Sequence;
                    QueueBigShotgunVisual(visual.Frame, visual.Owner,
                        true, null);
                    visual.Started = true;
                    visual.SampleAt = Time.unscaledTime + .05f;
                }
            }
            foreach (var copy in retiredLocalBigShotgunVisuals)
                localBigShotgunVisuals.Remove(copy);
            retiredLocalBigShotgunVisuals.Clear();
            retiredRemoteBigShotgunVisuals.Clear();
            foreach (var pair in remoteBigShotgunCopies)
                if (!PlayerShotOwnerCurrent(pair.Value.Owner))
                {
                    DestroyBigShotgunVisual(pair.Value);
                    retiredRemoteBigShotgunVisuals.Add(pair.Key);
                }
            foreach (var key in retiredRemoteBigShotgunVisuals)
                remoteBigShotgunCopies.Remove(key);
            retiredRemoteBigShotgunVisuals.Clear();
            retiredBigShotgunVisualSends.Clear();
            foreach (var pair in bigShotgunVisualSends)
            {
                var send = pair.Value;
                // Local sends need the current local lease. Relayed sends need their original
                // owner to be current.
                if (send.Local ? !(authorizedPlayer && ReferenceEquals(
                    send.Owner, localPlayerShotOwner))
                    : !PlayerShotOwnerCurrent(send.Owner))
                {
                    retiredBigShotgunVisualSends.Add(pair.Key);
                    continue;
                }
                bool completed = true;
                send.Targets.RemoveAll(target => !PlayerShotTargetIdentityCurrent(
                    target));
                // Frames that are not end frames are dropped after a floor change, but end frames
                // are still delivered.
                if (!send.End && send.Floor != (IsClient ? myFloor
                    : hostFloorCounter))
                {
                    retiredBigShotgunVisualSends.Add(pair.Key);
                    continue;
                }
                if (send.Local)
                {
                    // On a client, local frames go to every peer except the manual peer; on a
                    // host, they go to peers with an assigned slot. Each peer is captured as a
                    // target only once.
                    foreach (var peer in peers.Values)
                        if ((IsClient ? !peer.handle.Equals(manualPeer)
                            : peer.assignedSlot > 0) && !send.Targets.Exists(
                            target => ReferenceEquals(target.peer, peer)))
                        {
                            var captured = CapturePlayerShotTarget(peer);
                            if (PlayerShotTargetIdentityCurrent(captured))
                                send.Targets.Add(captured);
                        }
                }
                else if (send.Origin != null)
                    foreach (var peer in peers.Values)
                        if (!ReferenceEquals(peer, send.Origin)
                            && peer.assignedSlot > 0 && !send.Targets.Exists(
                                target => ReferenceEquals(target.peer, peer)))
                        {
                            var captured = CapturePlayerShotTarget(peer);
                            if (PlayerShotTargetIdentityCurrent(captured))
                                send.Targets.Add(captured);
                        }
                // A failed send leaves sentVersion unchanged and clears completed, so the same
                // frame is retried on the next tick.
                foreach (var target in send.Targets)
                    if (PlayerShotTargetIdentityCurrent(target)
                        && target.sentVersion != send.Sequence)
                    {
                        var result = TrySendTo(send.Packet, target.handle);
                        if (result == SendResult.Submitted
                            || result == SendResult.BufferConsumed)
                            target.sentVersion = send.Sequence;
                        else completed = false;
                    }
                // A send is retired once its end frame reaches every target, or once no targets
                // remain and nothing failed.
                if ((send.End || send.Targets.Count == 0) && completed)
                    retiredBigShotgunVisualSends.Add(pair.Key);
            }
            foreach (var key in retiredBigShotgunVisualSends)
                bigShotgunVisualSends.Remove(key);
            retiredBigShotgunVisualSends.Clear();
        }

        /// <summary>
        /// Sends are keyed by slot and visual id. A new record, with no targets, replaces the old
        /// one when the owner lease changes, so a new lease sends to everyone again. The envelope
        /// is rebuilt from the latest frame each time, so only the newest frame is ever delivered.
        /// </summary>
        private void QueueBigShotgunVisual(BigShotgunFrame frame,
            PlayerShotOwnerLease owner, bool local, Peer origin)
        {
            ulong key = PlayerShotKey(frame.Slot, frame.Id);
            if (!bigShotgunVisualSends.TryGetValue(key, out BigShotgunVisualSend
                send) || !ReferenceEquals(send.Owner, owner))
            {
                send = new BigShotgunVisualSend { Owner = owner, Local = local,
                    Origin = origin }; bigShotgunVisualSends[key] = send;
            }
            send.End = frame.End; send.Sequence = frame.Sequence;
            send.Floor = frame.Floor;
            send.Targets.RemoveAll(target => !PlayerShotTargetIdentityCurrent(
                target));
            send.Packet = EnvelopeCodec.Write(BigShotgunWire.Build(frame,
                WireRevision), 2, (ushort)owner.floor,
                owner.epoch, owner.session, owner.binding);
        }

        /// <summary>
        /// Frames are applied only if they pass validation, the sending peer is known under
        /// manualPeer, and the slot, floor and envelope binding resolve to a current owner lease.
        /// </summary>
        private void HandleBigShotgunVisual(byte[] packet)
        {
            var frame = BigShotgunWire.ReadValidated(packet);
            if (frame == null) return;
            if (!peers.TryGetValue(manualPeer, out Peer sender)) return;
            var origin = CapturePlayerShotTarget(sender);
            if (TryPlayerShotOwner(frame.Slot, frame.Floor,
                currentEnvelopeBinding, out PlayerShotOwnerLease owner)
                && PlayerShotTargetIdentityCurrent(origin))
                ApplyBigShotgunVisual(frame, owner, origin);
        }
    }
}
