/*
 * Shares coins and the Cultist's co-op past across a networked Enter the Gungeon session, inside
 * the plugin's partial class. Harmony patches hook native code: a costume-swapper postfix, an IL
 * transpiler that sends the Ark clockhair's characterIdentity comparisons to two helpers, and a
 * coin-pickup prefix and postfix. For currency, the host registers each world coin under a coin
 * id, broadcasts it, grants income on pickup and repeats removal packets. A client announces coins
 * it sees under ring-ordered tokens and asks the host for each pickup with a claim transaction.
 * Income helpers give per-participant wallets, a journal path, a readiness gate and a non-zero
 * FNV-1a content hash for commits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony postfix on the costume swapper's update. It acts only when CultistSelectionRules
        /// asks for a reset, given the swapper's target character, its m_active flag, the game
        /// type, breach and loading flags, and whether a primary player exists. It then puts the
        /// two sprites in a state that matches the primary player.
        /// </summary>
        public static void CultistCostumeSwapperUpdatePostfix(CharacterCostumeSwapper __instance)
        {
            if (__instance == null || !GameManager.HasInstance || GameManager.Instance == null)
            {
                return;
            }

            GameManager gm = GameManager.Instance;
            bool coopTips = gm.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;

            if (!CultistSelectionRules.ShouldResetCultistCostumeSwapper(
                (int)__instance.TargetCharacter,
                __instance.m_active,
                coopTips,
                GameManager.IsReturningToBreach,
                gm.IsSelectingCharacter,
                gm.IsLoadingLevel,
                gm.PrimaryPlayer != null))
            {
                return;
            }

            // When the primary player is not the co-op Cultist, outlines come off both sprites,
            // the alternate sprite is shown and the costume sprite is hidden.
            if (gm.PrimaryPlayer.characterIdentity != PlayableCharacters.CoopCultist)
            {
                if (__instance.AlternateCostumeSprite != null)
                {
                    SpriteOutlineManager.RemoveOutlineFromSprite(__instance.AlternateCostumeSprite, false);
                    if (__instance.AlternateCostumeSprite.renderer != null)
                        __instance.AlternateCostumeSprite.renderer.enabled = true;
                }
                if (__instance.CostumeSprite != null)
                {
                    SpriteOutlineManager.RemoveOutlineFromSprite(__instance.CostumeSprite, false);
                    if (__instance.CostumeSprite.renderer != null)
                        __instance.CostumeSprite.renderer.enabled = false;
                }
                return;
            }

            // For the co-op Cultist, exactly one sprite is shown: the costume sprite when the
            // alternate costume is in use, otherwise the alternate sprite.
            bool altCostume = gm.PrimaryPlayer.IsUsingAlternateCostume;
            if (__instance.AlternateCostumeSprite != null && __instance.AlternateCostumeSprite.renderer != null)
                __instance.AlternateCostumeSprite.renderer.enabled = !altCostume;
            if (__instance.CostumeSprite != null && __instance.CostumeSprite.renderer != null)
                __instance.CostumeSprite.renderer.enabled = altCostume;
        }

        /// <summary>
        /// Scans the IL for the triple "ldfld characterIdentity; load integer 7; branch". The
        /// PlayerController under ldfld is already on the stack, so a static call that takes a
        /// PlayerController and returns bool can replace ldfld in place. The constant load becomes
        /// nop. Only opcodes and operands change, so branch labels and labels attached to these
        /// instructions stay valid.
        /// </summary>
        public static IEnumerable<CodeInstruction> CultistArkHandleClockhairTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo charIdField = AccessTools.Field(typeof(PlayerController), "characterIdentity");
            MethodInfo coopPastTunnelHelper = AccessTools.Method(typeof(EtgMultiplayerPlugin), "ArkShouldTreatAsCoopPastForTunnel");
            MethodInfo coopPastBranchHelper = AccessTools.Method(typeof(EtgMultiplayerPlugin), "ArkShouldEnterCoopPastBranch");
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);

            // If any reflection lookup fails, the method body is returned unchanged.
            if (charIdField == null || coopPastTunnelHelper == null || coopPastBranchHelper == null)
            {
                return list;
            }

            // Stops two short of the end so that list[i + 2] always exists.
            for (int i = 0; i + 2 < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Ldfld || !ReferenceEquals(list[i].operand, charIdField))
                {
                    continue;
                }
                if (!IsLdcI4Value(list[i + 1], 7))
                {
                    continue;
                }

                // beq jumps when the identity equals the constant; bne.un jumps when it differs.
                // Any other third opcode leaves the triple alone.
                bool isClockhairTunnelCheck = list[i + 2].opcode == OpCodes.Beq || list[i + 2].opcode == OpCodes.Beq_S;
                bool isCoopPastBranch = list[i + 2].opcode == OpCodes.Bne_Un || list[i + 2].opcode == OpCodes.Bne_Un_S;

                if (isClockhairTunnelCheck)
                {
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = coopPastTunnelHelper;
                    list[i + 1].opcode = OpCodes.Nop;
                    list[i + 1].operand = null;
                    // "Jump if equal" becomes "jump if the tunnel helper returned true", and the
                    // short form is kept as short.
                    list[i + 2].opcode = list[i + 2].opcode == OpCodes.Beq_S ? OpCodes.Brtrue_S : OpCodes.Brtrue;
                }
                else if (isCoopPastBranch)
                {
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = coopPastBranchHelper;
                    list[i + 1].opcode = OpCodes.Nop;
                    list[i + 1].operand = null;
                    // "Jump if not equal" becomes "jump if the branch helper returned false", so
                    // the fall-through path is the co-op past branch.
                    list[i + 2].opcode = list[i + 2].opcode == OpCodes.Bne_Un_S ? OpCodes.Brfalse_S : OpCodes.Brfalse;
                }
            }

            return list;
        }

        /// <summary>
        /// Matches the three ways IL can push an int32 constant: the one-byte ldc.i4.7 form
        /// (checked only when value is 7), ldc.i4.s with an sbyte operand, and ldc.i4 with an int
        /// operand.
        /// </summary>
        private static bool IsLdcI4Value(CodeInstruction ins, int value)
        {
            if (ins == null)
            {
                return false;
            }
            if (value == 7 && ins.opcode == OpCodes.Ldc_I4_7)
            {
                return true;
            }
            if (ins.opcode == OpCodes.Ldc_I4_S && ins.operand is sbyte && (sbyte)ins.operand == value)
            {
                return true;
            }
            if (ins.opcode == OpCodes.Ldc_I4 && ins.operand is int && (int)ins.operand == value)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called in place of an identity comparison for the clockhair tunnel check. True means the
        /// patched code takes the jump that the equality used to take.
        /// </summary>
        public static bool ArkShouldTreatAsCoopPastForTunnel(PlayerController shotPlayer)
        {
            if (shotPlayer == null)
            {
                return false;
            }

            EtgMultiplayerPlugin plugin = Instance;
            bool sessionActive = plugin != null && plugin.sessionStarted;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            bool coopTips = gm != null && gm.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
            bool twoPlayerRuntime = gm != null && gm.SecondaryPlayer != null;

            // A solo Cultist outside a real two-player setup is refused before any other rule, and
            // a throttled notice is shown.
            if (CultistSelectionRules.ShouldBlockSoloStandaloneCultistCoopPast(
                (int)shotPlayer.characterIdentity,
                sessionActive,
                coopTips,
                twoPlayerRuntime))
            {
                ShowSoloCultistPastBlockedNotice();
                return false;
            }

            // On the host of a live session, a queued sequential past forces the tunnel path,
            // whichever character was shot.
            if (sessionActive && !plugin.IsClient && plugin.HasQueuedSequentialPast())
            {
                return true;
            }

            // On the host with no queued past, the co-op Cultist does not take the tunnel path.
            // Clients and offline play fall through to the identity test.
            if (sessionActive && !plugin.IsClient
                && shotPlayer.characterIdentity == PlayableCharacters.CoopCultist)
            {
                return false;
            }

            return shotPlayer.characterIdentity == PlayableCharacters.CoopCultist;
        }

        /// <summary>
        /// Called in place of the identity comparison guarding the co-op past branch. True enters
        /// that branch, because the rewritten brfalse jumps away only on false.
        /// </summary>
        public static bool ArkShouldEnterCoopPastBranch(PlayerController shotPlayer)
        {
            if (shotPlayer == null)
            {
                return false;
            }

            EtgMultiplayerPlugin plugin = Instance;
            bool sessionActive = plugin != null && plugin.sessionStarted;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            bool coopTips = gm != null && gm.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
            bool twoPlayerRuntime = gm != null && gm.SecondaryPlayer != null;

            if (CultistSelectionRules.ShouldBlockSoloStandaloneCultistCoopPast(
                (int)shotPlayer.characterIdentity,
                sessionActive,
                coopTips,
                twoPlayerRuntime))
            {
                ShowSoloCultistPastBlockedNotice();
                return false;
            }

            // While the session is live, the host decides from its own past queue and ignores the
            // shot player's identity.
            if (sessionActive && !plugin.IsClient)
            {
                if (plugin.FirstQueuedPastIsCoopPast())
                {
                    return true;
                }
                // Clears the game's co-op past flag when the host refuses, so no earlier setting
                // carries into the past that runs.
                GameManager.IsCoopPast = false;
                return false;
            }

            return shotPlayer.characterIdentity == PlayableCharacters.CoopCultist;
        }

        /// <summary>
        /// Both Ark helpers can call this on each refused check, so it shows the notice at most
        /// once per 5 seconds of unscaled time.
        /// </summary>
        private static void ShowSoloCultistPastBlockedNotice()
        {
            float now = Time.unscaledTime;
            if (now - lastSoloCultistArkNoticeAt < 5f)
            {
                return;
            }
            // The timestamp moves even when no notification UI exists, so the throttle applies
            // either way.
            lastSoloCultistArkNoticeAt = now;
            if (GameUIRoot.HasInstance
                && GameUIRoot.Instance != null
                && GameUIRoot.Instance.notificationController != null)
            {
                // MenuText receives an English and a Chinese variant of the title and of the body
                // text.
                GameUIRoot.Instance.notificationController.DoCustomNotification(
                    MenuText("Cultist Past Unavailable Solo", "无法进入异教徒过去"),
                    MenuText(
                        "The Cultist's Past requires at least two players.",
                        "异教徒过去需要至少两名玩家。"),
                    null,
                    -1,
                    UINotificationController.NotificationColor.SILVER,
                    false,
                    false);
            }
        }

        /// <summary>
        /// Valid tokens run from 1 to CoinTokenRingMod inclusive, so 0 is never a valid token.
        /// </summary>
        private static bool IsValidCoinToken(uint token)
        {
            return token >= 1u && token <= CoinTokenRingMod;
        }

        /// <summary>
        /// Ring order for coin tokens. It takes the forward distance from a to b on a ring of
        /// CoinTokenRingMod slots, and a is before b when that distance is under half the ring.
        /// Example: a = 3, b = 5 gives baseTok 2, diff 4, distance 2. Wrap example: a =
        /// CoinTokenRingMod, b = 1 gives distance CoinTokenRingMod - (CoinTokenRingMod - 1) + 0 =
        /// 1, so a is before b.
        /// </summary>
        private static bool IsCoinTokenBefore(uint a, uint b)
        {
            if (a == b)
            {
                return false;
            }
            uint baseTok = a - 1u;
            uint diff = b - 1u;
            uint distance = diff >= baseTok
                ? diff - baseTok
                : CoinTokenRingMod - baseTok + diff;
            return distance > 0u && distance < CoinTokenRingHalf;
        }

        /// <summary>
        /// Host side. Broadcasts that a coin left the world and records the packet so it can be
        /// sent again.
        /// </summary>
        private void HostAnnounceCoinRemoval(uint coinId)
        {
            CoinRemoveResend existing;
            // A coin that already has a resend entry gets the same packet again, with no new
            // packet and no change to its schedule.
            if (coinRemoveResends.TryGetValue(coinId, out existing))
            {
                BroadcastWorldPacket(existing.packet);
                return;
            }
            byte terminal;
            uint revision;
            // A coin with no terminal record, or with terminal value 1, gets no removal packet.
            if (!coinTerminals.TryGet(coinId, out terminal, out revision)
                || terminal == 1)
            {
                return;
            }
            byte[] packet = BuildCoinRemove(coinId, revision, terminal);
            BroadcastWorldPacket(packet);
            // The first repeat is due 0.6 s after this send, and repeats stop after
            // CoinRemoveResendSeconds. The entry starts with one send counted.
            float now = Time.unscaledTime;
            existing = new CoinRemoveResend();
            existing.packet = packet;
            existing.nextAt = now + 0.6f;
            existing.until = now + CoinRemoveResendSeconds;
            existing.sends = 1;
            coinRemoveResends[coinId] = existing;
        }

        /// <summary>
        /// Claim ids keep a 24-bit counter in the low bits and use the local slot's low byte as the
        /// namespace passed to Compose. The counter skips 0. Example: nextCoinClaimId = 0x00FFFFFF
        /// returns counter 0xFFFFFF and stores 0x01000000. Its low 24 bits are 0, so the next call
        /// uses counter 1.
        /// </summary>
        private uint NextCoinClaimId()
        {
            uint counter = nextCoinClaimId & 0x00FFFFFFu;
            if (counter == 0u)
            {
                counter = 1u;
            }
            nextCoinClaimId = counter + 1u;
            return CoinClaimIdNamespace.Compose((byte)(mySlot & 255), counter);
        }

        /// <summary>
        /// Team coins are every CurrencyPickup that is not meta currency. Meta currency takes the
        /// native pickup path.
        /// </summary>
        private static bool IsTeamCoin(PickupObject pickup)
        {
            CurrencyPickup coin = pickup as CurrencyPickup;
            return coin != null && !coin.IsMetaCurrency;
        }

        private WalletApplication LocalWallet()
        {
            return WalletFor(participantId);
        }

        /// <summary>
        /// The host always credits the current branch. A client uses the branch the authority set
        /// and falls back to the current branch while incomeBranchAuthority equals Guid.Empty.
        /// </summary>
        private Guid IncomeBranch()
        {
            if (!IsClient)
            {
                return CurrentBranchId();
            }
            return incomeBranchAuthority != Guid.Empty
                ? incomeBranchAuthority
                : CurrentBranchId();
        }

        /// <summary>
        /// Creates a wallet on first request and caches it per participant. A new wallet is reset
        /// to the branch current at creation, and later calls return the cached wallet without
        /// resetting it.
        /// </summary>
        private WalletApplication WalletFor(Guid participant)
        {
            WalletApplication value;
            if (incomeWallets.TryGetValue(participant, out value))
            {
                return value;
            }
            value = new WalletApplication();
            value.Reset(participant, CurrentBranchId());
            incomeWallets[participant] = value;
            return value;
        }

        /// <summary>
        /// One journal file per participant. The "N" format writes the Guid as 32 hex digits with
        /// no hyphens. With no recovery directory set, a folder under the BepInEx config path is
        /// used.
        /// </summary>
        private string IncomeJournalPath()
        {
            string directory = recoveryDirectory;
            if (string.IsNullOrEmpty(directory))
            {
                directory = Path.Combine(Paths.ConfigPath, "EtgMultiplayerRecovery");
            }
            return Path.Combine(
                directory,
                "income-" + participantId.ToString("N") + ".bin");
        }

        /// <summary>
        /// Gate for applying income. installingBaseline lets the baseline install pass before
        /// incomeBaselineInstalled is set. A client also needs an assigned slot above 0, and it
        /// must not be in any follow-load state. A primary player with a consumables container must
        /// exist.
        /// </summary>
        private bool IncomeApplicationReady(bool installingBaseline = false)
        {
            if (!sessionStarted || (!installingBaseline && !incomeBaselineInstalled))
            {
                return false;
            }
            if (IsClient && mySlot <= 0)
            {
                return false;
            }
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsFoyer || gm.IsLoadingLevel)
            {
                return false;
            }
            if (IsClient)
            {
                if (pendingStartSeen || followLoadTimer >= 0f || clientLoadingFloor != null)
                {
                    return false;
                }
            }
            PlayerController local = gm.PrimaryPlayer;
            if (local == null || local.carriedConsumables == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 32-bit FNV-1a over the branch Guid's 16 bytes, then a 32-byte tail: commitSeq at 0,
        /// cumulative at 8, coinId at 16, sourceEventId at 20, ordinal at 28. The byte order is
        /// whatever BitConverter gives on this machine.
        /// </summary>
        private static uint CommitContentHash(
            Guid branch,
            ulong commitSeq,
            long cumulative,
            uint coinId,
            ulong sourceEventId,
            uint ordinal)
        {
            uint hash = 2166136261u;
            byte[] b = branch.ToByteArray();
            int i;
            for (i = 0; i < b.Length; i++)
            {
                hash ^= b[i];
                hash *= 16777619u;
            }
            byte[] tail = new byte[32];
            Array.Copy(BitConverter.GetBytes(commitSeq), 0, tail, 0, 8);
            Array.Copy(BitConverter.GetBytes(cumulative), 0, tail, 8, 8);
            Array.Copy(BitConverter.GetBytes(coinId), 0, tail, 16, 4);
            Array.Copy(BitConverter.GetBytes(sourceEventId), 0, tail, 20, 8);
            Array.Copy(BitConverter.GetBytes(ordinal), 0, tail, 28, 4);
            for (i = 0; i < tail.Length; i++)
            {
                hash ^= tail[i];
                hash *= 16777619u;
            }
            // A hash of 0 is mapped to 1, so this never returns 0.
            return hash == 0u ? 1u : hash;
        }

        /// <summary>
        /// Builds an IncomeCommit from the given fields and forces a zero content hash to 1, as
        /// CommitContentHash does.
        /// </summary>
        private static IncomeCommit SyntheticCommit(
            Guid branch,
            ulong commitSeq,
            long cumulative,
            uint coinId,
            uint contentHash)
        {
            return new IncomeCommit
            {
                BranchId = branch,
                CommitSeq = commitSeq,
                CumulativeEarned = cumulative,
                CoinId = coinId,
                ContentHash = contentHash == 0u ? 1u : contentHash
            };
        }

        /// <summary>
        /// First sight of a currency pickup. The host registers it as a world coin at once. A
        /// client queues an announcement under a fresh token and blocks native pickup of the coin.
        /// </summary>
        private void ObserveWorldCoin(CurrencyPickup coin)
        {
            // Trace lines are written only while a trace path is set and fewer than 600 lines have
            // been counted.
            if (coin != null && !string.IsNullOrEmpty(groundLootTracePath)
                && groundLootTraceLines < 600L)
            {
                GameManager bgm = GameManager.Instance;
                SweepTrace("observe id=" + coin.PickupObjectId
                    + " session=" + (sessionStarted ? 1 : 0)
                    + " client=" + (IsClient ? 1 : 0)
                    + " spawning=" + (spawningSharedPickup ? 1 : 0)
                    + " loading=" + (IsLoadingLevelForCoins() ? 1 : 0)
                    + " gm=" + (bgm == null ? "null"
                        : bgm.IsFoyer ? "foyer" : bgm.IsLoadingLevel ? "loading" : "in-game"));
            }
            // Logs at most three entries for non-meta coins while a session runs.
            if (sessionStarted && coin != null && !coin.IsMetaCurrency && coinObserveEntryLog < 3L)
            {
                coinObserveEntryLog++;
                LogBoth("ObserveWorldCoin entered: id=" + coin.PickupObjectId
                    + " client=" + IsClient + " spawning=" + spawningSharedPickup
                    + " gm=" + (GameManager.Instance == null ? "null"
                        : GameManager.Instance.IsFoyer ? "foyer"
                        : GameManager.Instance.IsLoadingLevel ? "loading" : "in-game"));
            }
            // Coins created while spawningSharedPickup is set are skipped here.
            if (!sessionStarted || spawningSharedPickup || coin == null)
            {
                return;
            }
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsFoyer || gm.IsLoadingLevel)
            {
                return;
            }
            if (IsClient)
            {
                if (pendingStartSeen || followLoadTimer >= 0f || clientLoadingFloor != null)
                {
                    return;
                }
            }
            int instanceID = coin.GetInstanceID();
            // A coin already known by instance id is ignored: mapped to a coin id, pending as a
            // local drop, a network pickup, or announced or rejected.
            if (coinIdByObject.ContainsKey(instanceID)
                || pendingLocalDrops.ContainsKey(instanceID)
                || netPickupsByObject.ContainsKey(instanceID)
                || ContainsAnnouncedCoin(instanceID))
            {
                return;
            }
            coinSpawnsObserved++;
            // A coin is personal only while personalWalletCoinDepth is above zero, and only if it
            // is not meta currency.
            bool personal = personalWalletCoinDepth > 0 && !coin.IsMetaCurrency;
            if (IsClient)
            {
                int wirePickupId = CoinWirePickupId(coin);
                if (wirePickupId < 0)
                {
                    return;
                }
                // The token handed out is the value before the increment. The counter returns to 1
                // when it reaches 0 or 16777215.
                uint token = nextCoinAnnounceToken++;
                if (nextCoinAnnounceToken == 0u || nextCoinAnnounceToken >= 16777215u)
                {
                    nextCoinAnnounceToken = 1u;
                }
                AnnouncedCoin announced = new AnnouncedCoin();
                announced.pickup = coin;
                announced.token = token;
                // Source event ids skip 0 when the counter wraps.
                announced.sourceEventId = localCoinSourceEventId++;
                if (localCoinSourceEventId == 0u)
                {
                    localCoinSourceEventId = 1u;
                }
                announced.personalOwnerSlot = personal ? mySlot : -1;
                // Personal coins carry the owner slot and the token in their ordinal. Team coins
                // use ordinal 0.
                announced.ordinal = personal ? PersonalCoinRules.EncodePersonalOrdinal(mySlot, token) : 0u;
                announced.pickupObjectId = (ushort)wirePickupId;
                // The amount is clamped to 0 through 10000 before it goes into the announcement.
                // The first send is queued, and a retry is scheduled 1 s later.
                announced.amount = Mathf.Clamp(coin.currencyValue, 0, 10000);
                announced.nextAttemptAt = Time.unscaledTime + 1.0f;
                announced.initialSendPending = true;
                announcedCoins[token] = announced;
                // minUnadoptedCoinToken tracks the earliest token still waiting, by ring order. A
                // value of 0 means none is being tracked.
                if (minUnadoptedCoinToken == 0u
                    || IsCoinTokenBefore(token, minUnadoptedCoinToken))
                {
                    minUnadoptedCoinToken = token;
                }
                pendingAnnounceSendQueue.Enqueue(token);
                coin.PreventPickup = true;
            }
            else
            {
                // The host registers a personal coin under owner slot 0 and a team coin under -1.
                RegisterHostWorldCoin(coin, coin.transform.position, personal ? 0 : -1);
            }
        }

        /// <summary>
        /// Returns -1 when no wire map exists or the database entry for the pickup id is not a
        /// CurrencyPickup.
        /// </summary>
        private int CoinWirePickupId(CurrencyPickup coin)
        {
            int raw = coin.PickupObjectId;
            if (pickupWireMap == null
                || !(PickupObjectDatabase.GetById(raw) is CurrencyPickup))
            {
                return -1;
            }
            return pickupWireMap.ToWirePickupId(raw, false);
        }

        /// <summary>
        /// Inverse of CoinWirePickupId. Returns null when the wire id does not map back to a
        /// CurrencyPickup.
        /// </summary>
        private CurrencyPickup CoinPickupFromWire(ushort wireId)
        {
            int raw = pickupWireMap == null ? -1 : pickupWireMap.FromWirePickupId(wireId, false);
            return raw >= 0 ? PickupObjectDatabase.GetById(raw) as CurrencyPickup : null;
        }

        /// <summary>
        /// Rejected coins count as announced. Otherwise this is a linear scan over every pending
        /// announcement.
        /// </summary>
        private bool ContainsAnnouncedCoin(int instanceId)
        {
            if (rejectedCoinObjects.Contains(instanceId))
            {
                return true;
            }
            foreach (AnnouncedCoin item in announcedCoins.Values)
            {
                if (item.pickup != null && item.pickup.GetInstanceID() == instanceId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Host registration. Gives the coin the next coin id, marks it grounded in coinTerminals,
        /// records it and broadcasts a spawn packet.
        /// </summary>
        private void RegisterHostWorldCoin(
            CurrencyPickup coin,
            Vector2 position,
            int personalOwnerSlot = -1)
        {
            // Refuses new coins at 4096 tracked world coins, or when nextCoinId is 0, and counts a
            // source miss.
            if (worldCoins.Count >= 4096 || nextCoinId == 0u)
            {
                coinSourceMisses++;
                return;
            }
            int wirePickupId = CoinWirePickupId(coin);
            if (wirePickupId < 0)
            {
                return;
            }
            TryAdvanceHostCoinCut();
            WorldCoin world = new WorldCoin();
            world.coinId = nextCoinId;
            world.pickupObjectId = (ushort)wirePickupId;
            world.amount = Mathf.Clamp(coin.currencyValue, 0, 10000);
            world.position = position;
            world.floor = hostFloorCounter;
            world.phase = 1;
            world.pickup = coin;
            world.isMeta = coin.IsMetaCurrency;
            world.personalOwnerSlot = personalOwnerSlot;
            if (world.isMeta)
            {
                metaCoinsRegistered++;
            }
            if (!string.IsNullOrEmpty(groundLootTracePath)
                && groundLootTraceLines < 600L)
            {
                SweepTrace("host-register coin=" + world.coinId + " pick=" + world.pickupObjectId
                    + " inst=" + coin.GetInstanceID() + " pos=" + position
                    + " meta=" + (world.isMeta ? 1 : 0));
            }

            world.spawnedAt = Time.unscaledTime;
            if (personalOwnerSlot >= 0)
            {
                // Personal sequence numbers run from 1 to 16777214 and wrap to 1. Each is encoded
                // with the owner slot into the ordinal.
                uint counter = ++nextPersonalCoinSeq;
                if (counter == 0u || counter >= 16777215u)
                {
                    counter = 1u;
                    nextPersonalCoinSeq = 1u;
                }
                world.ordinal = PersonalCoinRules.EncodePersonalOrdinal(personalOwnerSlot, counter);
                world.personalLocalNative = true;
                // A personal coin expires after the lifespan resolved from the bank bag's cached
                // coin lifespan.
                world.personalExpiresAt = world.spawnedAt
                    + PersonalCoinRules.ResolveLifespanSeconds(BankBagItem.cachedCoinLifespan);
                personalCoinsRegistered++;
            }
            else
            {
                world.ordinal = 0u;
            }
            // The grounded mark is placed before nextCoinId moves on, so a coin refused for
            // terminal capacity does not use up an id.
            if (!coinTerminals.MarkGrounded(world.coinId, 0u))
            {
                coinTerminalCapacityHolds++;
                coinSourceMisses++;
                return;
            }
            nextCoinId++;
            world.sourceEventId = incomeLedger.NextSourceEvent();
            // The revision is read back after MarkGrounded so that spawn packets carry the
            // terminal table's revision.
            world.revision = coinTerminals.RevisionOf(world.coinId);
            world.phase = 1;
            worldCoins[world.coinId] = world;
            coinIdByObject[coin.GetInstanceID()] = world.coinId;
            BroadcastWorldPacket(BuildCoinSpawn(world));
        }

        /// <summary>
        /// Harmony prefix on currency pickup. Returning false skips the native pickup, so during a
        /// session team coins are credited only through the claim and grant paths below.
        /// </summary>
        public static bool CurrencyPickupPrefix(CurrencyPickup __instance, PlayerController player, bool __runOriginal)
        {
            // Another prefix already cancelled the original, so this one keeps it cancelled.
            if (!__runOriginal)
            {
                return false;
            }
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null)
            {
                return true;
            }
            // Grants this plugin applies itself, and meta currency, run the native pickup.
            if (plugin.applyingPickupGrant)
            {
                return true;
            }
            if (__instance.IsMetaCurrency)
            {
                return true;
            }
            if (plugin.rejectedCoinObjects.Contains(__instance.GetInstanceID()))
            {
                return false;
            }
            GameManager gm = GameManager.Instance;
            // Touches by ghosts, during loading or in the foyer, or while a client is still
            // following a load are refused. The pickup latch is reset so that a later touch can
            // try again.
            if (player == null || player.IsGhost || gm == null || gm.IsFoyer || gm.IsLoadingLevel
                || (plugin.IsClient
                    && (plugin.pendingStartSeen || plugin.followLoadTimer >= 0f
                        || plugin.clientLoadingFloor != null)))
            {
                plugin.ResetCoinPickupLatch(__instance);
                return false;
            }

            uint coinId;
            int instanceID = __instance.GetInstanceID();
            // A coin not registered yet is observed now. On a client it is only announced and has
            // no coin id, so this touch is refused.
            if (!plugin.coinIdByObject.TryGetValue(instanceID, out coinId))
            {
                plugin.ObserveWorldCoin(__instance);
                if (!plugin.coinIdByObject.TryGetValue(instanceID, out coinId))
                {
                    plugin.ResetCoinPickupLatch(__instance);
                    return false;
                }
            }
            WorldCoin coin;
            // The touch is refused for a stale mapping: another object, phase other than 1,
            // another floor, or an already terminal coin.
            if (!plugin.worldCoins.TryGetValue(coinId, out coin)
                || !ReferenceEquals(coin.pickup, __instance) || coin.phase != 1
                || coin.floor != (plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter)
                || plugin.coinTerminals.IsTerminal(coinId))
            {
                return false;
            }

            // Only the local primary player can claim.
            if (player != gm.PrimaryPlayer)
            {
                plugin.ResetCoinPickupLatch(__instance);
                return false;
            }

            // A client sends a claim to the host and waits. The host grants straight away,
            // personal return or team income depending on the owner slot.
            if (plugin.IsClient)
            {
                plugin.BeginLocalCoinClaim(coin, player);
            }
            else
            {
                if (coin.personalOwnerSlot >= 0)
                {
                    plugin.GrantPersonalCoinReturn(coin, CoinClaimResult.Granted, 0u, default(PeerHandle));
                }
                else
                {
                    plugin.GrantTeamIncome(coin, CoinClaimResult.Granted, 0u, default(PeerHandle));
                }
                // If the grant did not make the coin terminal, the latch is reset so the coin can
                // be picked up again.
                if (!plugin.coinTerminals.IsTerminal(coinId) && coin.pickup != null)
                {
                    plugin.ResetCoinPickupLatch(coin.pickup);
                }
            }
            return false;
        }

        /// <summary>
        /// Runs after the native pickup and handles only meta currency. Errors are caught, and only
        /// the first four are logged.
        /// </summary>
        public static void CurrencyPickupPostfix(CurrencyPickup __instance, PlayerController player)
        {
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null || !plugin.sessionStarted || __instance == null)
                {
                    return;
                }
                if (!__instance.IsMetaCurrency)
                {
                    return;
                }
                plugin.OnNativeMetaPickup(__instance, player);
            }
            catch (Exception ex)
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null && plugin.metaCoinErrors < 4L)
                {
                    plugin.metaCoinErrors++;
                    plugin.LogBoth("meta coin pickup postfix failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Marks a registered meta coin as collected by this machine and unlinks it from its game
        /// object.
        /// </summary>
        private void OnNativeMetaPickup(CurrencyPickup coin, PlayerController player)
        {
            uint coinId;
            WorldCoin world;
            if (!coinIdByObject.TryGetValue(coin.GetInstanceID(), out coinId)
                || !worldCoins.TryGetValue(coinId, out world)
                || coinTerminals.IsTerminal(coinId))
            {
                return;
            }
            if (GameManager.Instance == null || player != GameManager.Instance.PrimaryPlayer)
            {
                ResetCoinPickupLatch(coin);
                metaGhostTouches++;
                return;
            }
            Vector2 pos = coin.transform.position;
            // The last position is kept only when both coordinates are finite.
            if (IsFinite(pos.x) && IsFinite(pos.y))
            {
                world.position = pos;
            }
            world.localCollectedMeta = true;
            localCollectedMetaCoins.Add(coinId);
            coinIdByObject.Remove(coin.GetInstanceID());
            world.pickup = null;
            metaCoinsCollectedNative++;
            // A client drops its world-coin entry. The host keeps the entry, flagged as locally
            // collected.
            if (IsClient)
            {
                worldCoins.Remove(coinId);
                LogBoth("Meta coin " + coinId + " collected natively on client; peer copies preserved.");
            }
            else
            {
                LogBoth("Meta coin " + coinId + " collected natively on host; peer copies preserved.");
            }
        }

        /// <summary>
        /// Writes false to the field that CoinPickupLatch reflects on the coin. Does nothing when
        /// that field was not found.
        /// </summary>
        private void ResetCoinPickupLatch(CurrencyPickup coin)
        {
            if (CoinPickupLatch != null)
            {
                CoinPickupLatch.SetValue(coin, false);
            }
        }

        /// <summary>
        /// Client side. Opens one claim transaction for a coin and sends it to manualPeer.
        /// </summary>
        private void BeginLocalCoinClaim(WorldCoin coin, PlayerController player)
        {
            if (coinTerminals.IsTerminal(coin.coinId) || coin.phase != 1)
            {
                return;
            }
            // At most one open claim per coin. A second touch while a claim is open does nothing.
            foreach (CoinClaimTransaction active in clientClaims.Values)
            {
                if (active.CoinId == coin.coinId)
                {
                    return;
                }
            }
            // During the retry cooldown the touch only resets the latch.
            if (Time.unscaledTime < coin.claimRetryAt)
            {
                if (coin.pickup != null)
                {
                    ResetCoinPickupLatch(coin.pickup);
                }
                return;
            }
            coin.claimAttempts++;
            // After 40 attempts, every further attempt pushes the next allowed one 2.5 s out. The
            // starvation is counted and logged once per coin.
            if (coin.claimAttempts > 40)
            {
                coin.claimRetryAt = Time.unscaledTime + 2.5f;
                if (!coin.claimStarved)
                {
                    coin.claimStarved = true;
                    coinClaimStarved++;
                    LogBoth("Coin " + coin.coinId + " claim attempts reached the "
                        + 40 + "-attempt budget: fast re-claims stop, "
                        + "slow retry every " + 2.5f + "s (attempts="
                        + coin.claimAttempts + " refusals=" + coin.claimRejects + ")");
                }
            }
            CoinClaimTransaction txn = new CoinClaimTransaction();
            txn.ClaimId = NextCoinClaimId();
            txn.CoinId = coin.coinId;
            txn.State = 0;
            txn.Latched = true;
            txn.FirstSentAt = Time.unscaledTime;
            txn.OriginalReceivedAt = Time.unscaledTime;
            txn.Attempts = 1;
            // The transaction starts in state 0 with one attempt counted, and its first retry is
            // due 0.35 s later.
            txn.NextRetryAt = Time.unscaledTime + 0.35f;
            clientClaims[txn.ClaimId] = txn;
            // Native pickup stays blocked while the claim is in flight.
            if (coin.pickup != null)
            {
                coin.pickup.PreventPickup = true;
                ResetCoinPickupLatch(coin.pickup);
            }
            SendWorldPacket(
                BuildCoinClaim(coin.coinId, txn.ClaimId, player.CenterPosition),
                manualPeer);
        }

        /// <summary>
        /// Allows the first 8 log lines freely. After that a line is allowed only once 5 s have
        /// passed since the last allowed one, and each allowed line pushes that mark forward. The
        /// burst count never goes down here.
        /// </summary>
        private bool ShouldLogCoinClaim()
        {
            float now = Time.unscaledTime;
            if (coinClaimLogBurst >= 8 && now < coinClaimLogNextAt)
            {
                return false;
            }
            if (coinClaimLogBurst < 8)
            {
                coinClaimLogBurst++;
            }
            coinClaimLogNextAt = now + 5f;
            return true;
        }

        /// <summary>
        /// Handles a refused client claim. State 6 means the coin is gone. Any other refusal puts a
        /// live coin back up for pickup.
        /// </summary>
        private void ReleaseRejectedCoinClaim(CoinClaimTransaction txn)
        {
            if (txn.State == 6)
            {
                // The terminal is installed only when the reply carried a non-zero terminal state.
                // The local replica is destroyed either way.
                bool terminalInstalled = txn.TerminalState != 0
                    && coinTerminals.InstallTerminal(
                        txn.CoinId,
                        txn.TerminalState,
                        txn.ResultRevision);
                DestroyCoinReplica(txn.CoinId);
                // When no terminal could be installed, the income baseline and live coins are
                // marked not installed, any gameplay-allowed install is cancelled and a new
                // baseline is requested.
                if (!terminalInstalled)
                {
                    incomeBaselineInstalled = false;
                    liveCoinsInstalled = false;
                    if (recoveryReadiness.GameplayAllowed)
                    {
                        recoveryReadiness.CancelInstall("coin-gone-incomplete");
                    }
                    RequestIncomeBaseline("coin-gone-ledger");
                }
                coinClaimGoneRejects++;
                LogBoth("Coin claim " + txn.ClaimId
                    + " answered gone: coin=" + txn.CoinId
                    + " terminal=" + txn.TerminalState
                    + " revision=" + txn.ResultRevision
                    + " attempts=" + txn.Attempts + " (no further claims)");
                return;
            }
            WorldCoin world;
            // Nothing is re-enabled for a coin that is unknown, has no pickup, is terminal or is
            // not in phase 1.
            if (!worldCoins.TryGetValue(txn.CoinId, out world)
                || world.pickup == null
                || coinTerminals.IsTerminal(txn.CoinId)
                || world.phase != 1)
            {
                return;
            }
            // Stops if any entry in clientClaims still targets this coin.
            foreach (CoinClaimTransaction other in clientClaims.Values)
            {
                if (other.CoinId == txn.CoinId)
                {
                    return;
                }
            }

            // The retry time moves later by at least 1 s from now and never earlier.
            float cooldown = Time.unscaledTime + 1f;
            if (cooldown > world.claimRetryAt)
            {
                world.claimRetryAt = cooldown;
            }
            ResetCoinPickupLatch(world.pickup);
            world.pickup.PreventPickup = false;
        }
    }

}
