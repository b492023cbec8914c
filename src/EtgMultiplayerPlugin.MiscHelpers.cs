using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Projectile kind of a room-challenge bank shot (ResolveProjectilePrefab: trap owner, kind 4).
        private const byte ChallengeVoidbulonSource = 4;

        /// <summary>Host: a shot a room challenge's bullet bank created (the breakable-projectile
        /// challenge) is registered under the trap owner with the challenge's catalog id, the bank
        /// bullet index and the challenge mode, which ResolveRoomChallengeProjectile reads back.</summary>
        private void CaptureBlankProjectile(byte kind, Projectile projectile)
        {
            if (IsClient || !hosting || !sessionStarted || projectile == null) return;
            foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
            {
                if (group == null || group.Manager == null) continue;
                foreach (ChallengeBinding binding in group.Bindings)
                {
                    AIBulletBank bank = binding.Bank;
                    if (bank == null || binding.CatalogId == ushort.MaxValue) continue;
                    for (int pass = 0; pass < 2; pass++)
                        for (int i = 0; i < bank.Bullets.Count && i < 256; i++)
                        {
                            GameObject prefab = bank.Bullets[i].BulletObject;
                            if (prefab == null || !ProjectileMatches(prefab.GetComponent<Projectile>(), projectile, pass == 0)) continue;
                            RegisterHostProjectile(projectile, TrapOwnerFamily, kind, binding.CatalogId, (byte)i,
                                (byte)group.Manager.ChallengeMode);
                            return;
                        }
                }
            }
        }

        /// <summary>An AIActor enabled while a companion is being instantiated is reported only once
        /// the instantiation is over (InstantiateCompanion replays the recorded actors).</summary>
        private bool DeferCompanionAdmission(AIActor actor)
        {
            CompanionInstantiation context = companionInstantiation;
            if (context == null || actor == null || !ReferenceEquals(context.owner, this)) return false;
            if (!context.enabled.Contains(actor)) context.enabled.Add(actor);
            return true;
        }

        /// <summary>The remote player has its ghost shell on this side.</summary>
        private bool EnsureGhostPairing(Peer player)
        {
            GameObject shell;
            return player != null && player.assignedSlot > 0 && ghosts.TryGetValue(player.assignedSlot, out shell) && shell != null;
        }

        /// <summary>A replica enemy's body takes hits but deals no native contact damage; the host
        /// decides contact.</summary>
        private void NeutralizeReplicaTouchDamage(EnemyState state)
        {
            if (!IsClient || state == null || state.actor == null) return;
            state.actor.CollisionDamage = 0f;
            state.actor.CollisionKnockbackStrength = 0f;
        }

        /// <summary>Host: records a shot's impact (bit 8 tile, 16 enemy, 32 object) and where it hit,
        /// for the projectile's terminal packet.</summary>
        private static void NoteRemoteProjectileImpact(Projectile projectile, CollisionData collision, byte bit, bool playDeathVfx)
        {
            EtgMultiplayerPlugin plugin = Instance;
            uint id;
            if (plugin == null || plugin.IsClient || !plugin.hosting || projectile == null ||
                !plugin.hostProjectileIds.TryGetValue(projectile, out id)) return;
            NetworkProjectile state;
            if (!plugin.hostProjectiles.TryGetValue(id, out state) || state == null) return;
            state.terminalEffects |= bit;
            if (playDeathVfx && projectile.hitEffects != null && projectile.hitEffects.HasProjectileDeathVFX) state.terminalEffects |= 4;
            if (collision != null && IsFinite(collision.Contact.x) && IsFinite(collision.Contact.y))
                state.terminalCollision = new RemoteProjectileCollision
                {
                    x = collision.Contact.x, y = collision.Contact.y, normalX = collision.Normal.x, normalY = collision.Normal.y
                };
        }

        /// <summary>Host: a shared boss flag (kind 0) or achievement (kind 1) goes to every
        /// teammate through the boss-flag progress message.</summary>
        private static void PublishSharedBossProgress(GungeonFlags flag, Achievement? achievement)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient || !plugin.hosting) return;
            if (achievement.HasValue) plugin.PublishBossFlagProgress((int)achievement.Value, 1);
            else if (flag != GungeonFlags.NONE && sharedBossFlags.Contains(flag)) plugin.PublishBossFlagProgress((int)flag, 0);
        }

        /// <summary>The enemy's gun pose plus whether its gun and hand renderers show.</summary>
        private EnemyGunPose SampleAuthorityWeaponRenderBits(EnemyState state, AIActor actor, out bool gunRendererEnabled,
                                                             out bool handRendererEnabled)
        {
            gunRendererEnabled = true;
            handRendererEnabled = true;
            AIShooter shooter = actor != null ? actor.aiShooter : null;
            Gun gun = shooter != null ? shooter.CurrentGun : null;
            if (gun == null) return default(EnemyGunPose);
            tk2dBaseSprite sprite = gun.GetSprite();
            gunRendererEnabled = sprite != null && sprite.renderer != null && sprite.renderer.enabled;
            NativeEnemyGun cached = ResolveEnemyGun(gun, shooter);
            if (cached != null && cached.hands != null && cached.hands.Count > 0 && cached.hands[0] != null &&
                cached.hands[0].sprite != null && cached.hands[0].sprite.renderer != null)
                handRendererEnabled = cached.hands[0].sprite.renderer.enabled;
            return SampleEnemyGunPose(actor);
        }

        /// <summary>Replaces the crest door's native conversation: the player is held, asked whether
        /// to offer the crest and, on yes, the offering goes through the shared transaction.</summary>
        private IEnumerator RunCrestConversation(CrestDoorController door, PlayerController interactor)
        {
            CloseCrestConversation(crestConversation);
            if (door == null || interactor == null || !GameManager.HasInstance || !GameUIRoot.HasInstance) yield break;
            if (CrestIsOpen != null && (bool)CrestIsOpen.GetValue(door)) yield break;
            CrestConversation scope = new CrestConversation
            {
                door = door, player = interactor, dungeon = GameManager.Instance.Dungeon, ui = GameUIRoot.Instance,
                talkPoint = door.transform, epoch = sessionEpoch, floor = IsClient ? myFloor : hostFloorCounter,
                inputKey = "etgm-crest-conversation"
            };
            crestConversation = scope;
            interactor.SetInputOverride(scope.inputKey);
            scope.inputHeld = true;
            CathedralCrestItem item = interactor.passiveItems == null ? null
                : interactor.passiveItems.Find(value => value is CathedralCrestItem) as CathedralCrestItem;
            string text = item != null ? MenuText("Place the crest on the altar?", "要把纹章放上祭坛吗？")
                : MenuText("An empty altar, shaped for a crest.", "空荡的祭坛，似乎要放一枚纹章。");
            TextBoxManager.ShowTextBox(scope.talkPoint.position + new Vector3(0f, 1.5f, 0f), scope.talkPoint, -1f, text);
            scope.textBox = CrestTextBoxAt(scope.talkPoint);
            if (item == null)
            {
                float until = Time.realtimeSinceStartup + 2f;
                while (CrestConversationValid(scope) && Time.realtimeSinceStartup < until) yield return null;
                CloseCrestConversation(scope);
                yield break;
            }
            scope.openingOptions = true;
            scope.ui.DisplayPlayerConversationOptions(interactor, new string[] { MenuText("Offer the crest", "献上纹章"), MenuText("Leave", "离开") });
            scope.openingOptions = false;
            int response = -1;
            while (CrestConversationValid(scope) && !scope.ui.GetPlayerConversationResponse(out response)) yield return null;
            bool answered = CrestConversationValid(scope);
            CloseCrestConversation(scope);
            if (!answered || response != 0 || !CrestConversationOfferingCurrent(interactor, item)) yield break;
            CrestDoorBinding binding = crestDoorBindings.Find(value => value != null && value.door == door);
            if (binding == null || !RequestCrestOffering(binding, interactor, item))
                LogBoth("CREST offering not requested: binding=" + (binding != null));
        }

        /// <summary>Friendly fire: the victim already shows the owner's shot through its own
        /// projectile, so the teammate-shot echo of it is ended here.</summary>
        private void ChallengeFriendlyFireSuppressLocalShotVisual(int ownerSlot, uint shotId)
        {
            ulong key = PlayerShotKey(ownerSlot, shotId);
            endedTeammateShots.Add(key);
            DestroyTeammateShot(key, null);
        }
    }
}
