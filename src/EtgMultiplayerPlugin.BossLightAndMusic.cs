/*
 * Carries boss-related progress unlocks, boss-light binding and boss-music state between host and
 * clients. On the host, progress events are numbered, kept per recipient in
 * pendingBossFlagProgress and resent by TickBossFlagProgress until HandleBossFlagProgressAck
 * clears them. On the receiving side, HandleBossFlagProgress applies each event id once (tracked
 * in appliedBossFlagProgress) and acks it. On clients, a Harmony prefix holds back
 * BossLightHelper.Start and records helpers per room, so a boss health can be bound to them later.
 * Boss-music postfixes on the host update shared fields that TickBossMusic broadcasts on a timer,
 * and HandleBossMusic keeps only the newest sequence on clients.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host only: sends a subtype-12 progress packet to the first peer that has a positive
        /// slot, a matching participant id, a lastRx below 8 and a sendable handle, then queues it
        /// for resending. Returns without sending on a client, when not hosting, for an empty id,
        /// or when no peer qualifies.
        /// </summary>
        private void PublishCoopPastCultistRewardToParticipant(Guid targetParticipantId, bool grantAltCostume)
        {
            if (IsClient || !hosting || targetParticipantId == Guid.Empty)
            {
                return;
            }
            RefreshBossFlagProgressRun();
            PeerHandle recipientHandle = default(PeerHandle);
            Peer recipient = null;
            foreach (KeyValuePair<PeerHandle, Peer> kvp in peers)
            {
                Peer candidate = kvp.Value;
                if (candidate != null && candidate.assignedSlot > 0
                    && candidate.participantId == targetParticipantId
                    && candidate.lastRx < 8f
                    && PeerSendable(kvp.Key))
                {
                    recipientHandle = kvp.Key;
                    recipient = candidate;
                    break;
                }
            }
            // A zero origin binding cannot be used, because the receiver drops packets whose bytes
            // 12..15 differ from its own binding and the validator rejects zero there.
            if (recipient == null || recipient.originBinding == 0)
            {
                return;
            }
            // The pre-increment means a counter that starts at 0 hands out 1 first, and the
            // validator rejects event id 0.
            uint uniqueId = ++bossFlagProgressEvent;
            // Layout: 0..3 Magic, 4 kind, 5 subtype, 6 left zero (the validator requires it), 7
            // wire revision, 8..11 event id, 12..15 recipient binding, 16..19 value. Both sides
            // use BitConverter, so they share one byte order.
            byte[] packet = new byte[20];
            Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 233;
            packet[5] = 12;
            packet[7] = WireRevision;
            Buffer.BlockCopy(BitConverter.GetBytes(uniqueId), 0, packet, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(recipient.originBinding), 0, packet, 12, 4);
            // The value is 1 or 0, the only two values the validator accepts for subtype 12. The
            // receiver grants the alternate costume only when it reads 1.
            Buffer.BlockCopy(BitConverter.GetBytes(grantAltCostume ? 1 : 0), 0, packet, 16, 4);
            // A one-entry recipient map. Its nextSend is 0.35 s ahead, so TickBossFlagProgress
            // only resends if no ack has removed the entry by then.
            Dictionary<PeerHandle, BossFlagProgressRecipient> recipients = new Dictionary<PeerHandle, BossFlagProgressRecipient>();
            recipients.Add(recipientHandle, new BossFlagProgressRecipient
            {
                binding = recipient.originBinding,
                packet = packet,
                nextSend = Time.unscaledTime + 0.35f
            });
            pendingBossFlagProgress.Add(uniqueId, recipients);
            // The id is also kept in pendingCoopPastRewardEvents, so HasPendingCoopPastRewardAcks
            // can tell reward events apart from other progress events that share
            // pendingBossFlagProgress.
            pendingCoopPastRewardEvents.Add(uniqueId);
            // The first copy goes out at once; later copies come only from TickBossFlagProgress.
            SendWorldPacket(packet, recipientHandle);
        }

        /// <summary>
        /// Counts distinct peers still owing an ack for any reward event. For example, two events
        /// to the same peer give 1, because the HashSet removes duplicates. Ids whose recipient map
        /// is gone from pendingBossFlagProgress are skipped, even if they remain in
        /// pendingCoopPastRewardEvents.
        /// </summary>
        private bool HasPendingCoopPastRewardAcks(out int unconfirmedCount)
        {
            unconfirmedCount = 0;
            if (IsClient || !hosting || pendingCoopPastRewardEvents.Count == 0)
            {
                return false;
            }
            HashSet<PeerHandle> recipients = new HashSet<PeerHandle>();
            foreach (uint uniqueId in pendingCoopPastRewardEvents)
            {
                Dictionary<PeerHandle, BossFlagProgressRecipient> pending;
                if (!pendingBossFlagProgress.TryGetValue(uniqueId, out pending))
                {
                    continue;
                }
                foreach (PeerHandle recipient in pending.Keys)
                {
                    recipients.Add(recipient);
                }
            }
            unconfirmedCount = recipients.Count;
            return unconfirmedCount > 0;
        }

        /// <summary>
        /// Applies the reward locally and returns the result of GameStatsManager.Save, or false
        /// when there is no stats manager. The costume is unlocked if the host asked for it or if
        /// the local primary player is the co-op cultist wearing the alternate costume.
        /// HandleBossFlagProgress withholds its ack on false, so the host keeps resending.
        /// </summary>
        private static bool ApplyLocalCoopPastCultistRewardAndSave(bool grantAltCostume)
        {
            GameStatsManager stats = GameStatsManager.HasInstance ? GameStatsManager.Instance : null;
            if (stats == null)
            {
                return false;
            }
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool unlockAltCostume = grantAltCostume
                || (primary != null && primary.characterIdentity == PlayableCharacters.CoopCultist
                    && primary.IsUsingAlternateCostume);
            stats.SetFlag(GungeonFlags.BOSSKILLED_TIMECUBE, true);
            stats.SetFlag(GungeonFlags.META_ENABLE_TWO_COST_RAINBOW, true);
            stats.SetCharacterSpecificFlag(PlayableCharacters.CoopCultist, CharacterSpecificGungeonFlags.KILLED_PAST, true);
            if (unlockAltCostume)
            {
                stats.SetCharacterSpecificFlag(PlayableCharacters.CoopCultist, CharacterSpecificGungeonFlags.USED_ALTERNATE_COSTUME, true);
                // The guide costume flag is set only when the local player really is the cultist
                // in the alternate costume, not when the grant came from the packet alone.
                if (primary != null && primary.characterIdentity == PlayableCharacters.CoopCultist && primary.IsUsingAlternateCostume)
                {
                    stats.SetFlag(GungeonFlags.SHORTCUTSECRET_GUIDE_COSTUME, true);
                }
            }
            // Also writes the flags straight into the per-character stats dictionary. If the
            // cultist has no entry, or a null one, a new GameStats is stored first.
            if (stats.m_characterStats != null)
            {
                GameStats cultistStats;
                if (!stats.m_characterStats.TryGetValue(PlayableCharacters.CoopCultist, out cultistStats) || cultistStats == null)
                {
                    cultistStats = new GameStats();
                    stats.m_characterStats[PlayableCharacters.CoopCultist] = cultistStats;
                }
                cultistStats.SetFlag(CharacterSpecificGungeonFlags.KILLED_PAST, true);
                if (unlockAltCostume)
                {
                    cultistStats.SetFlag(CharacterSpecificGungeonFlags.USED_ALTERNATE_COSTUME, true);
                }
            }
            return GameStatsManager.Save();
        }

        /// <summary>
        /// Checks a progress or ack slice before handling. Revision must match, subtype must be at
        /// most 12 and byte 6 must be zero. An ack (kind 234) must be exactly 12 bytes with a
        /// nonzero id. Any other packet must be 20 bytes with a nonzero id and binding, and its
        /// value must be the one allowed for its subtype.
        /// </summary>
        private static bool BossFlagProgressPacketValidSlice(PacketSlice data)
        {
            if (data[7] != WireRevision || data[5] > 12 || data[6] != 0)
            {
                return false;
            }
            if (data[4] == 234)
            {
                return data.Length == 12 && data.ReadUInt32(8) != 0;
            }
            int value = data.ReadInt32(16);
            if (data.Length != 20 || data.ReadUInt32(8) == 0 || data.ReadUInt32(12) == 0)
            {
                return false;
            }
            // Subtypes 4 and 6..10 have no case and fall to default, so they pass only with value
            // 1000. Subtype 12 accepts 0 or 1; for example, a value of 2 is rejected.
            switch (data[5])
            {
                case 0: return sharedBossFlags.Contains((GungeonFlags)value);
                case 1: return value == 47;
                case 2: return value == (int)CharacterSpecificGungeonFlags.IS_MERCHANT_HELL_UNLOCKED;
                case 3: return value == (int)TrackedStats.META_PAST_KILLS;
                case 5: return value == (int)TrackedStats.TIMES_KILLED_PAST;
                case 11: return value == 130001;
                case 12:
                    return value == 0 || value == 1;
                default: return value == 1000;
            }
        }

        /// <summary>
        /// Receiver side. A packet addressed to another binding is dropped. The effect runs only
        /// the first time an event id is seen, but the ack is sent every time, so a lost ack is
        /// repaired by the host's next resend.
        /// </summary>
        private void HandleBossFlagProgress(byte[] packet)
        {
            RefreshBossFlagProgressRun();
            if (BitConverter.ToUInt32(packet, 12) != localOriginBinding)
            {
                return;
            }
            uint uniqueId = BitConverter.ToUInt32(packet, 8);
            if (!appliedBossFlagProgress.Contains(uniqueId))
            {
                if (packet[5] == 1)
                {
                    // Subtype 1 carries an achievement id in the value field.
                    GameManager.Instance.platformInterface.AchievementUnlock((Achievement)BitConverter.ToInt32(packet, 16), 0);
                }
                else if (packet[5] == 2)
                {
                    // Subtypes 2 and 10 use the overload without a character argument. Subtypes 4
                    // and 6..9 each set KILLED_PAST for one fixed character.
                    GameStatsManager.Instance.SetCharacterSpecificFlag(CharacterSpecificGungeonFlags.IS_MERCHANT_HELL_UNLOCKED, true);
                }
                else if (packet[5] == 4)
                {
                    GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Pilot, CharacterSpecificGungeonFlags.KILLED_PAST, true);
                }
                else if (packet[5] == 6)
                {
                    GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Convict, CharacterSpecificGungeonFlags.KILLED_PAST, true);
                }
                else if (packet[5] == 7)
                {
                    GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Soldier, CharacterSpecificGungeonFlags.KILLED_PAST, true);
                }
                else if (packet[5] == 8)
                {
                    GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Guide, CharacterSpecificGungeonFlags.KILLED_PAST, true);
                }
                else if (packet[5] == 9)
                {
                    GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Robot, CharacterSpecificGungeonFlags.KILLED_PAST, true);
                }
                else if (packet[5] == 10)
                {
                    GameStatsManager.Instance.SetCharacterSpecificFlag(CharacterSpecificGungeonFlags.KILLED_PAST, true);
                }
                else if (packet[5] == 11)
                {
                    ApplyNormalLichParadoxProgress();
                }
                else if (packet[5] == 12)
                {
                    // Ack only after the save succeeds.
                    if (!ApplyLocalCoopPastCultistRewardAndSave(BitConverter.ToInt32(packet, 16) == 1))
                    {
                        return;
                    }
                }
                else if (packet[5] == 3 || packet[5] == 5)
                {
                    GameStatsManager stats = GameStatsManager.Instance;
                    // Stat changes need an active stats session. Returning without recording or
                    // acking leaves the event pending on the host until a resend arrives while a
                    // session exists.
                    if (!stats.IsInSession)
                    {
                        return;
                    }
                    if (packet[5] == 3)
                    {
                        // Subtype 3 adds 10 to META_PAST_KILLS; subtype 5 adds 1 to
                        // TIMES_KILLED_PAST.
                        stats.RegisterStatChange(TrackedStats.META_PAST_KILLS, 10f);
                    }
                    else
                    {
                        stats.RegisterStatChange(TrackedStats.TIMES_KILLED_PAST, 1f);
                    }
                }
                else
                {
                    // Subtype 0: the value is a GungeonFlags that the validator found in
                    // sharedBossFlags. ACHIEVEMENT_DAT_UPDATE unlocks the EARN_CRAG achievement
                    // instead of setting a flag.
                    GungeonFlags flag = (GungeonFlags)BitConverter.ToInt32(packet, 16);
                    if (flag == GungeonFlags.ACHIEVEMENT_DAT_UPDATE)
                    {
                        GameManager.Instance.platformInterface.AchievementUnlock(Achievement.EARN_CRAG, 0);
                    }
                    else
                    {
                        GameStatsManager.Instance.SetFlag(flag, true);
                    }
                    // These two item flags also set extra flags that depend on the local primary
                    // player's character and on whether it uses random guns.
                    if (flag == GungeonFlags.ITEMSPECIFIC_MR_ACCOSIATING_CARD || flag == GungeonFlags.ITEMSPECIFIC_GOOD_MIMIC)
                    {
                        PlayableCharacters identity = GameManager.Instance.PrimaryPlayer.characterIdentity;
                        if (identity == PlayableCharacters.Robot)
                        {
                            GameStatsManager.Instance.SetFlag(GungeonFlags.ITEMSPECIFIC_PYTHON_ROBO_COST_DOWN, true);
                        }
                        if (identity == PlayableCharacters.Bullet)
                        {
                            GameStatsManager.Instance.SetFlag(GungeonFlags.ITEMSPECIFIC_PYTHON_CHAR_COST_DOWN, true);
                        }
                        if (identity == PlayableCharacters.Eevee)
                        {
                            GameStatsManager.Instance.SetFlag(GungeonFlags.ITEMSPECIFIC_PYTHON_DOUBLED_STARTING_GUNS, true);
                        }
                        if (GameManager.Instance.PrimaryPlayer.CharacterUsesRandomGuns)
                        {
                            GameStatsManager.Instance.SetFlag(GungeonFlags.CHARACTER_ROBOT_BLOODY_UNLOCK, true);
                        }
                    }
                }
                // The id is recorded only after every step succeeded, so the early returns above
                // leave the event open to retry.
                appliedBossFlagProgress.Add(uniqueId);
            }
            // The ack reuses the first 12 bytes (magic, subtype, revision, event id) and changes
            // only the kind byte to 234, matching the 12-byte ack rule in the validator.
            byte[] ack = new byte[12];
            Buffer.BlockCopy(packet, 0, ack, 0, 12);
            ack[4] = 234;
            SendWorldPacket(ack, manualPeer);
        }

        /// <summary>
        /// Host side. The ack counts only if the event is pending, the sender's handle is one of
        /// its recipients, and the stored binding equals both the current envelope binding and the
        /// connection's binding. Once the last recipient is removed, the id leaves both pending
        /// collections.
        /// </summary>
        private void HandleBossFlagProgressAck(byte[] packet, Peer connection)
        {
            RefreshBossFlagProgressRun();
            uint uniqueId = BitConverter.ToUInt32(packet, 8);
            Dictionary<PeerHandle, BossFlagProgressRecipient> pending;
            BossFlagProgressRecipient recipient;
            if (!pendingBossFlagProgress.TryGetValue(uniqueId, out pending)
                || !pending.TryGetValue(connection.handle, out recipient)
                || recipient.binding != currentEnvelopeBinding
                || recipient.binding != connection.originBinding)
            {
                return;
            }
            pending.Remove(connection.handle);
            if (pending.Count == 0)
            {
                pendingBossFlagProgress.Remove(uniqueId);
                pendingCoopPastRewardEvents.Remove(uniqueId);
            }
        }

        /// <summary>
        /// Resend pass, run each tick. A recipient whose peer has gone, or whose binding changed,
        /// is dropped rather than retried. A recipient that is due gets the same packet again and
        /// is rescheduled 0.35 s later.
        /// </summary>
        private void TickBossFlagProgress()
        {
            RefreshBossFlagProgressRun();
            // Removals are collected in reused lists and applied after each loop, because a
            // Dictionary cannot be changed while it is being enumerated.
            finishedBossFlagProgress.Clear();
            foreach (KeyValuePair<uint, Dictionary<PeerHandle, BossFlagProgressRecipient>> explosionEntry in pendingBossFlagProgress)
            {
                departedBossFlagRecipients.Clear();
                foreach (KeyValuePair<PeerHandle, BossFlagProgressRecipient> pending in explosionEntry.Value)
                {
                    Peer recipient;
                    if (!peers.TryGetValue(pending.Key, out recipient) || recipient.originBinding != pending.Value.binding)
                    {
                        departedBossFlagRecipients.Add(pending.Key);
                        continue;
                    }
                    if (Time.unscaledTime < pending.Value.nextSend)
                    {
                        continue;
                    }
                    SendWorldPacket(pending.Value.packet, pending.Key);
                    // The assignment changes the stored entry in place. That compiles only because
                    // BossFlagProgressRecipient is a reference type; a struct would need the entry
                    // written back.
                    pending.Value.nextSend = Time.unscaledTime + 0.35f;
                }
                foreach (PeerHandle target in departedBossFlagRecipients)
                {
                    explosionEntry.Value.Remove(target);
                }
                // An event left with no recipients is removed from pendingBossFlagProgress only;
                // pendingCoopPastRewardEvents is not touched here.
                if (explosionEntry.Value.Count == 0)
                {
                    finishedBossFlagProgress.Add(explosionEntry.Key);
                }
            }
            foreach (uint uniqueId in finishedBossFlagProgress)
            {
                pendingBossFlagProgress.Remove(uniqueId);
            }
        }

        private void InstallBossLightHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(BossLightHelper), "Start"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossLightStartPrefix"));
        }

        /// <summary>
        /// On the host, or with no plugin, this returns true and the original Start runs. On a
        /// client it always returns false, so Start never runs there. The helper is recorded by
        /// room and is either bound to a boss that is already dying or left disabled while
        /// BindNetworkBossLight runs.
        /// </summary>
        public static bool BossLightStartPrefix(BossLightHelper __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient)
            {
                return true;
            }
            Dungeonator.Dungeon dungeon = GameManager.Instance.Dungeon;
            // A new dungeon object discards helpers recorded for the previous floor before this
            // one is added.
            if (!ReferenceEquals(plugin.bossLightDungeon, dungeon))
            {
                plugin.ClearBossLightHelpers();
                plugin.bossLightDungeon = dungeon;
            }

            Dungeonator.RoomHandler room = dungeon.GetRoomFromPosition(__instance.transform.position.IntXY());
            plugin.bossLightHelpers.Add(new KeyValuePair<Dungeonator.RoomHandler, BossLightHelper>(room, __instance));

            // A helper that already has a health reference needs no binding and is only recorded.
            if (BossLightHealth.GetValue(__instance) == null)
            {
                // Looks for a boss in the same room whose dying window (until) has not passed yet.
                // BossLightEnemyDying then finds this helper, which was just recorded with no
                // health, and binds it to that boss.
                foreach (EnemyVfxDyingBody body in plugin.enemyVfxDying.Values)
                {
                    AIActor actor = body.actor;
                    if (room == null || actor == null || actor.healthHaver == null
                        || !actor.healthHaver.IsBoss || BraveTime.ScaledTimeSinceStartup > body.until)
                    {
                        continue;
                    }
                    if (dungeon.GetRoomFromPosition(actor.transform.position.IntXY()) != room)
                    {
                        continue;
                    }
                    plugin.BossLightEnemyDying(actor);
                    return false;
                }

                __instance.enabled = false;
                plugin.StartCoroutine(plugin.BindNetworkBossLight(__instance, dungeon, room));
            }
            return false;
        }

        /// <summary>
        /// Fills the helper's private fields through reflection with the values Start would
        /// normally cache: health, Light, SpotLightHelper, rotation speed and base intensity. Then
        /// it re-enables the helper. Both components must be on the helper's object.
        /// </summary>
        private static void InitializeBossLight(BossLightHelper helper, HealthHaver health)
        {
            Light light = helper.GetComponent<Light>();
            SpotLightHelper spotlight = helper.GetComponent<SpotLightHelper>();
            BossLightHealth.SetValue(helper, health);
            BossLightLamp.SetValue(helper, light);
            BossLightSpot.SetValue(helper, spotlight);
            BossLightRotation.SetValue(helper, spotlight.rotationSpeed);
            BossLightIntensity.SetValue(helper, light.intensity);
            helper.enabled = true;
        }

        /// <summary>
        /// Client only. Binds every unbound helper in the dying boss's room to that boss. Helpers
        /// already bound to a different health are skipped. If at least one helper is bound to this
        /// boss, the boss's health and armor are forced to zero.
        /// </summary>
        private void BossLightEnemyDying(AIActor actor)
        {
            if (!IsClient || actor == null || actor.healthHaver == null || !actor.healthHaver.IsBoss)
            {
                return;
            }
            Dungeonator.Dungeon dungeon = GameManager.Instance.Dungeon;
            // Helpers recorded for an earlier dungeon are cleared and not used.
            if (!ReferenceEquals(bossLightDungeon, dungeon))
            {
                ClearBossLightHelpers();
                return;
            }
            if (bossLightHelpers.Count == 0)
            {
                return;
            }
            Dungeonator.RoomHandler room = dungeon.GetRoomFromPosition(actor.transform.position.IntXY());
            if (room == null)
            {
                return;
            }

            bool activatedOnly = false;
            foreach (KeyValuePair<Dungeonator.RoomHandler, BossLightHelper> entry in bossLightHelpers)
            {
                BossLightHelper helper = entry.Value;
                if (!ReferenceEquals(entry.Key, room) || helper == null)
                {
                    continue;
                }
                object current = BossLightHealth.GetValue(helper);
                if (current == null)
                {
                    InitializeBossLight(helper, actor.healthHaver);
                }
                else if (!ReferenceEquals(current, actor.healthHaver))
                {
                    continue;
                }
                activatedOnly = true;
            }
            if (!activatedOnly)
            {
                return;
            }

            actor.healthHaver.ForceSetCurrentHealth(0f);
            actor.healthHaver.Armor = 0f;
        }

        /// <summary>
        /// Both fields are reset together, so the next BossLightStartPrefix call treats the dungeon
        /// as new.
        /// </summary>
        private void ClearBossLightHelpers()
        {
            bossLightHelpers.Clear();
            bossLightDungeon = null;
        }

        /// <summary>
        /// bossMusicHooksReady becomes true only if every unconditional patch succeeds. Any
        /// exception leaves it false and is logged. Both EndBossMusic overloads share one postfix.
        /// The end-times and lich hooks are optional. The DoubleLich field and IsDoubleFinalDeath
        /// property are cached for BossMusicLichTransitionPostfix.
        /// </summary>
        private void InstallBossMusicHooks(Harmony harmony)
        {
            bossMusicHooksReady = false;
            try
            {
                Type plugin = typeof(EtgMultiplayerPlugin);
                harmony.Patch(
                    AccessTools.Method(typeof(DungeonFloorMusicController), "SwitchToBossMusic", new Type[] { typeof(string), typeof(GameObject) }),
                    postfix: new HarmonyMethod(plugin.GetMethod("BossMusicSwitchedPostfix")));
                harmony.Patch(
                    AccessTools.Method(typeof(DungeonFloorMusicController), "EndBossMusic", new Type[0]),
                    postfix: new HarmonyMethod(plugin.GetMethod("BossMusicEndedPostfix")));
                harmony.Patch(
                    AccessTools.Method(typeof(DungeonFloorMusicController), "EndBossMusicNoVictory", new Type[0]),
                    postfix: new HarmonyMethod(plugin.GetMethod("BossMusicEndedPostfix")));
                harmony.Patch(
                    AccessTools.Method(typeof(DungeonFloorMusicController), "SwitchToDragunTwo", new Type[0]),
                    postfix: new HarmonyMethod(plugin.GetMethod("BossMusicDragunTwoPostfix")));
                MethodInfo endTime = AccessTools.Method(typeof(DungeonFloorMusicController), "SwitchToEndTimesMusic", new Type[0]);
                if (endTime != null)
                {
                    harmony.Patch(endTime, postfix: new HarmonyMethod(plugin.GetMethod("BossMusicEndTimesPostfix")));
                }
                PatchOptionalBossMusicHook(harmony, "LichDeathController", "OnBossDeath", "BossMusicLichTransitionPostfix");
                PatchOptionalBossMusicHook(harmony, "MegalichIntroDoer", "EndIntro", "BossMusicMegalichPostfix");
                PatchOptionalBossMusicHook(harmony, "MegalichDeathController", "OnBossDeath", "BossMusicMegalichTransitionPostfix");
                PatchOptionalBossMusicHook(harmony, "InfinilichIntroDoer", "EndIntro", "BossMusicInfinilichPostfix");
                Type lichIntro = AccessTools.TypeByName("LichIntroDoer");
                if (lichIntro != null)
                {
                    bossMusicDoubleLichField = AccessTools.Field(lichIntro, "DoubleLich");
                }
                Type lichDeath = AccessTools.TypeByName("LichDeathController");
                if (lichDeath != null)
                {
                    bossMusicIsDoubleFinalDeathProp = AccessTools.Property(lichDeath, "IsDoubleFinalDeath");
                }
                bossMusicHooksReady = true;
                LogBoth("Boss music authority hooks installed (host selects, client mirrors current state).");
            }
            catch (Exception ex)
            {
                LogBoth("Boss music hooks unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when the type, the target method or the named public postfix cannot be
        /// found, so a missing optional hook never throws.
        /// </summary>
        private static void PatchOptionalBossMusicHook(Harmony harmony, string typeName, string methodName, string postfixName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null) return;
            MethodInfo target = AccessTools.Method(type, methodName);
            MethodInfo postfix = typeof(EtgMultiplayerPlugin).GetMethod(postfixName);
            if (target != null && postfix != null)
            {
                harmony.Patch(target, postfix: new HarmonyMethod(postfix));
            }
        }

        /// <summary>
        /// Host only, and ignored while bossMusicApplying is set or the track is empty. It records
        /// the track and the owner's network id (its key in enemyStates, 0 if not found), plus the
        /// room origin. Increasing starts and zeroing bossMusicNextSendAt makes the next
        /// TickBossMusic call send at once.
        /// </summary>
        private void PublishHostBossMusic(string bossMusicString, GameObject source)
        {
            if (!sessionStarted || bossMusicApplying || IsClient)
            {
                return;
            }
            if (string.IsNullOrEmpty(bossMusicString))
            {
                return;
            }
            bossMusicTrack = bossMusicString;
            bossMusicPlaying = true;
            bossMusicDragunTwo = false;
            bossMusicOwnerId = 0;
            bossMusicRoomX = bossMusicRoomY = 0;
            AIActor owner = source == null ? null : source.GetComponent<AIActor>();
            if (owner != null)
            {
                foreach (KeyValuePair<int, EnemyState> entry in enemyStates)
                {
                    if (entry.Value != null && entry.Value.actor == owner)
                    {
                        bossMusicOwnerId = entry.Key;
                        break;
                    }
                }
                if (owner.ParentRoom != null)
                {
                    bossMusicRoomX = owner.ParentRoom.area.basePosition.x;
                    bossMusicRoomY = owner.ParentRoom.area.basePosition.y;
                }
            }
            bossMusicStarts++;
            bossMusicNextSendAt = 0f;
            LogBoth("boss music host selected track=" + bossMusicString + " owner=" + bossMusicOwnerId + " starts=" + bossMusicStarts);
        }

        public static void BossMusicSwitchedPostfix(string bossMusicString, GameObject source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.PublishHostBossMusic(bossMusicString, source);
        }

        /// <summary>
        /// When the static DoubleLich field is true, only the final body's death publishes the
        /// transition track. Any reflection failure is swallowed and the track is published anyway.
        /// </summary>
        public static void BossMusicLichTransitionPostfix(object __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.bossMusicApplying || plugin.IsClient)
            {
                return;
            }
            try
            {
                bool doubleLich = bossMusicDoubleLichField != null && (bool)bossMusicDoubleLichField.GetValue(null);
                if (doubleLich && __instance != null && bossMusicIsDoubleFinalDeathProp != null)
                {
                    bool finalBody = (bool)bossMusicIsDoubleFinalDeathProp.GetValue(__instance, null);
                    if (!finalBody)
                    {
                        return;
                    }
                }
            }
            catch
            {
            }
            plugin.PublishHostBossMusic(LichTransitionTrack, null);
        }

        public static void BossMusicMegalichPostfix(MonoBehaviour __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.PublishHostBossMusic(LichPhaseTwoTrack, __instance != null ? __instance.gameObject : null);
        }

        public static void BossMusicMegalichTransitionPostfix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.PublishHostBossMusic(LichTransitionTwoTrack, null);
        }

        public static void BossMusicInfinilichPostfix(MonoBehaviour __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.PublishHostBossMusic(LichPhaseThreeTrack, __instance != null ? __instance.gameObject : null);
        }

        public static void BossMusicEndTimesPostfix(DungeonFloorMusicController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.PublishHostBossMusic(EndTimesTrack, null);
        }

        /// <summary>
        /// Acts only while music is playing, so the two end hooks cannot count a second stop. Reads
        /// the controller's victory state by reflection, clears the track and forces an immediate
        /// send.
        /// </summary>
        public static void BossMusicEndedPostfix(DungeonFloorMusicController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.bossMusicApplying || plugin.IsClient)
            {
                return;
            }
            if (!plugin.bossMusicPlaying)
            {
                return;
            }
            plugin.bossMusicVictoryEnding = __instance != null && (bool)BossMusicVictoryStateField.GetValue(__instance);
            plugin.bossMusicPlaying = false;
            plugin.bossMusicTrack = "";
            plugin.bossMusicStops++;
            plugin.bossMusicNextSendAt = 0f;
            plugin.LogBoth("boss music host ended stops=" + plugin.bossMusicStops);
        }

        /// <summary>
        /// Unlike PublishHostBossMusic, this leaves the owner id and room unchanged, so the earlier
        /// boss stays the owner.
        /// </summary>
        public static void BossMusicDragunTwoPostfix(DungeonFloorMusicController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.bossMusicApplying || plugin.IsClient)
            {
                return;
            }
            plugin.bossMusicTrack = DragunTwoTrack;
            plugin.bossMusicPlaying = true;
            plugin.bossMusicDragunTwo = true;
            plugin.bossMusicStarts++;
            plugin.bossMusicNextSendAt = 0f;
            plugin.LogBoth("boss music host direct switch=DragunTwo track=Play_MUS_Boss_Theme_Dragun_02 starts=" + plugin.bossMusicStarts);
        }

        /// <summary>
        /// Clients only apply received state. The host stays silent until the first start. After
        /// that it keeps sending on a timer, every 0.5 s while playing and every 2 s after a stop.
        /// </summary>
        private void TickBossMusic()
        {
            if (IsClient)
            {
                TickClientBossMusic();
                return;
            }
            if (!bossMusicPlaying && bossMusicSequence == 0 && bossMusicStarts == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now < bossMusicNextSendAt)
            {
                return;
            }
            bossMusicNextSendAt = now + (bossMusicPlaying ? 0.5f : 2f);
            // Sequence 0 is skipped, because the client treats an applied sequence of 0 as
            // "nothing applied yet".
            if (++bossMusicSequence == 0) bossMusicSequence++;
            // The owner id is clamped to the ushort range; for example, 70000 is sent as 65535 and
            // -3 as 0. The Dragun flag goes out only while playing.
            byte[] packet = BossMusicWire.Build(bossMusicPlaying ? (byte)1 : (byte)0, bossMusicSequence,
                (ushort)Math.Max(0, Math.Min(0xFFFF, bossMusicOwnerId)), bossMusicRoomX, bossMusicRoomY,
                bossMusicTrack, WireRevision, bossMusicVictoryEnding,
                bossMusicPlaying && bossMusicDragunTwo);
            // An invalid packet is not sent, but the sequence has already advanced, so the next
            // valid frame still counts as newer.
            if (packet != null && BossMusicWire.Valid(packet, WireRevision))
            {
                bool sent = BroadcastWorldPacket(packet);
                // Verbose logging covers every frame while playing or sent, and otherwise only the
                // first eight frames counted by bossMusicSendLogCount.
                if (verboseLogs && (bossMusicPlaying || sent || bossMusicSendLogCount < 8))
                {
                    bossMusicSendLogCount++;
                    LogBoth("boss music host send state=" + (bossMusicPlaying ? "play" : "stop") + " track=" + bossMusicTrack + " seq=" + bossMusicSequence + " sent=" + sent + " floor=" + (IsClient ? myFloor : hostFloorCounter) + " sessionStarted=" + sessionStarted);
                }
            }
            else
            {
                LogBoth("boss music host send refused: packet invalid or name too long track=" + bossMusicTrack);
            }
        }

        /// <summary>
        /// Client only. Stores the newest frame's state and sets bossMusicClientPending;
        /// TickClientBossMusic applies it later.
        /// </summary>
        private void HandleBossMusic(byte[] packet)
        {
            if (!IsClient)
            {
                return;
            }
            uint sequence = BitConverter.ToUInt32(packet, 8);
            // Signed arithmetic keeps ordering correct across the 32-bit counter's wrap.
            if (bossMusicAppliedSequence != 0 && (int)(sequence - bossMusicAppliedSequence) <= 0)
            {
                return;
            }
            bossMusicAppliedSequence = sequence;
            clientBossMusicTrack = BossMusicWire.ReadName(packet);
            // Byte 5 is play (1) or stop and bytes 12..13 hold the owner id. In byte 6, bit 0 is
            // the victory ending and bit 1 is Dragun phase two.
            clientBossMusicPlaying = packet[5] == 1;
            clientBossMusicOwnerId = BitConverter.ToUInt16(packet, 12);
            clientBossMusicVictoryEnding = (packet[6] & 1) != 0;
            clientBossMusicDragunTwo = (packet[6] & 2) != 0;
            bossMusicClientPending = true;
            if (verboseLogs)
            {
                LogBoth("boss music client frame state=" + (clientBossMusicPlaying ? "play" : "stop") + " track=" + clientBossMusicTrack + " seq=" + sequence + " owner=" + clientBossMusicOwnerId);
            }
        }
    }
}
