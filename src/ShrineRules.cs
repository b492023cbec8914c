/*
 * Defines the wire format, validation and gameplay arithmetic for shared shrine use between peers.
 * Senders call BuildUse, BuildChestResult or BuildState to fill fixed-size little byte arrays at
 * the offsets declared here. Receivers call ReadUse or ReadState, which run the matching shape
 * check before copying any field out. Classify maps a shrine's marker set to a ShrineKind, and
 * RuleOf looks that kind up in Table. The cost, chance and price helpers and PickWeighted are pure
 * functions, and ShrineTransactionKey is a four-field value key.
 */
using System;

namespace EtgMultiplayer
{
    public static class ShrineRules
    {
        /// <summary>
        /// Message type bytes stored at offset 4 of every packet; the shape checks reject a packet
        /// whose byte 4 does not match.
        /// </summary>
        public const byte MsgUse = 150;
        public const byte MsgState = 151;

        /// <summary>
        /// A chest result is a 32-byte use packet followed by a 19-byte tail at offsets 32..50,
        /// giving 51 bytes. A state packet ends with a four-byte field at offset 27, giving 31
        /// bytes.
        /// </summary>
        public const int UseSize = 32;
        public const int ChestResultSize = 51;
        public const int StateSize = 31;
        public const uint WireMagic = 0x4D475445u; // "ETGM"

        /// <summary>
        /// Both packet kinds share a header: bytes 0-3 magic, byte 4 message type, byte 5 sender
        /// slot, byte 6 flags, byte 7 revision.
        /// </summary>
        public const int UseFlagsOffset = 6;
        public const int UseShrineIdOffset = 8;
        public const int UseTxnOffset = 12;
        public const int UseXOffset = 16;
        public const int UseYOffset = 20;
        public const int UseDecisionOffset = 24;
        public const int UseBindingOffset = 28;
        /// <summary>
        /// State fields are packed without alignment: one verdict byte at 12 pushes txn to 13, and
        /// the one-byte donation mask at 22 pushes both revisions to 23 and 27.
        /// </summary>
        public const int StateFlagsOffset = 6;
        public const int StateShrineIdOffset = 8;
        public const int StateVerdictOffset = 12;
        public const int StateTxnOffset = 13;
        public const int StateRequesterOffset = 17;
        public const int StateBindingOffset = 18;
        public const int StateDonationMaskOffset = 22;
        public const int StateDonationRevisionOffset = 23;
        public const int StateDonationCompletedRevisionOffset = 27;

        /// <summary>
        /// Decision word bits. After the host-decided bit is removed, a valid use packet carries
        /// exactly one of the other five. The host-decided bit is accepted only together with
        /// relay.
        /// </summary>
        public const uint UseEffectRequested = 1u << 0;
        public const uint UseOutcomeRequested = 1u << 1;
        public const uint UseOutcomeRelay = 1u << 2;
        public const uint UseOutcomeHostDecided = 1u << 3;
        public const uint UseCancelled = 1u << 4;
        public const uint UseFailed = 1u << 5;
        public const uint UseKnownDecisionBits = UseEffectRequested | UseOutcomeRequested | UseOutcomeRelay | UseOutcomeHostDecided | UseCancelled | UseFailed;

        /// <summary>
        /// Use flags byte: bits 0-2 hold the outcome, bit 3 gate failed, bit 4 host roll requested,
        /// bits 5-7 a donation slot.
        /// </summary>
        public const byte UseFlagOutcomeMask = 0x07;
        public const byte UseFlagGateFailed = 1 << 3;
        public const byte UseFlagHostRollRequested = 1 << 4;
        public const byte UseFlagDonationShift = 5;
        public const byte UseFlagKnown = UseFlagOutcomeMask | UseFlagGateFailed | UseFlagHostRollRequested | (0x07 << UseFlagDonationShift);

        /// <summary>
        /// State flags byte: bits 0-2 outcome, bit 3 relay pending, bits 4-6 donation slot, bit 7
        /// spent.
        /// </summary>
        public const byte StateFlagOutcomeMask = 0x07;
        public const byte StateFlagRelayPending = 1 << 3;
        public const byte StateFlagDonationShift = 4;
        public const byte StateFlagSpent = 1 << 7;
        public const byte StateFlagKnown = StateFlagOutcomeMask | StateFlagRelayPending | (0x07 << StateFlagDonationShift) | StateFlagSpent;

        /// <summary>
        /// Slot bytes (sender in use packets, requester in state packets) must be below this value.
        /// </summary>
        public const int MaxSlots = 4;
        public const int NoCostKind = -1;
        public const int CostKindCount = 10;
        public const int BenefitKindCount = 12;
        public const int DonationSlotCount = 6;
        public const int ShrineKindObjectTag = 7;
        /// <summary>
        /// Blank shrine chance starts at 0.9 and drops 0.45 per use, but never falls below 0.25.
        /// </summary>
        public const float BlankShrineChanceStart = 0.9f;
        public const float BlankShrineChanceStep = 0.45f;
        public const float BlankShrineChanceFloor = 0.25f;
        public const int YvShrineBaseCost = 10;
        public const int YvShrineCostStep = 10;
        public const int HeroShrineMaxCurse = 9;

        /// <summary>
        /// Benefit lists per shrine kind, stored as ints from ShrineBenefitKind so Table can hold
        /// them alongside plain cost-kind ints.
        /// </summary>
        static readonly int[] AmmoBenefits = { (int)ShrineBenefitKind.AmmoPercent };
        static readonly int[] BloodBenefits = { (int)ShrineBenefitKind.Health };
        static readonly int[] CleanseBenefits = { (int)ShrineBenefitKind.ReduceCurse };
        static readonly int[] DiceBenefits = {
            (int)ShrineBenefitKind.Money, (int)ShrineBenefitKind.Health, (int)ShrineBenefitKind.Armor, (int)ShrineBenefitKind.Blank,
            (int)ShrineBenefitKind.Keys, (int)ShrineBenefitKind.AmmoPercent, (int)ShrineBenefitKind.Stats,
            (int)ShrineBenefitKind.Item, (int)ShrineBenefitKind.Shrine
        };
        static readonly int[] YvBenefits = { (int)ShrineBenefitKind.Stats };
        static readonly int[] PeaceBenefits = { (int)ShrineBenefitKind.Health };
        static readonly int[] JunkBenefits = { (int)ShrineBenefitKind.Armor };
        static readonly int[] CompanionBenefits = { (int)ShrineBenefitKind.Companion };
        static readonly int[] ChestBenefits = { (int)ShrineBenefitKind.Item };
        static readonly int[] HeroBenefits = { (int)ShrineBenefitKind.Stats };
        static readonly int[] FallenAngelBenefits = { (int)ShrineBenefitKind.Stats, (int)ShrineBenefitKind.Stats };
        static readonly int[] BeholsterBenefits = { (int)ShrineBenefitKind.Shrine };
        static readonly int[] SimpleBenefits = {
            (int)ShrineBenefitKind.Money, (int)ShrineBenefitKind.Health, (int)ShrineBenefitKind.Armor,
            (int)ShrineBenefitKind.AmmoPercent, (int)ShrineBenefitKind.Stats, (int)ShrineBenefitKind.ReduceCurse
        };

        /// <summary>
        /// RuleOf falls back to the last entry when a kind is missing, so the Unknown entry must
        /// stay last. If a kind appears twice, the earlier entry wins.
        /// </summary>
        public static readonly ShrineRule[] Table = {
            new ShrineRule(ShrineKind.Ammo, "Ammo", (int)ShrineCostKind.Money, AmmoBenefits, false, true, false, false, false, true,
                "清单 :714（全武器补弹 +3.5 curse）；ShrineBenefit.cs:73-108 AMMO_PERCENTAGE（appliesToAllGuns 分支）"),
            new ShrineRule(ShrineKind.Blood, "Blood", (int)ShrineCostKind.Health, BloodBenefits, true, true, false, false, true, false,
                "清单 :716（−1 心、吸取回血、机器人付 2 护甲、两次解锁 Life Orb）；AdvancedShrineController.cs:196-206（TIMES_BLOOD_SHRINED + ITEMSPECIFIC_LIFE_ORB）"),
            new ShrineRule(ShrineKind.Cleanse, "Cleanse", (int)ShrineCostKind.MoneyPerCurse, CleanseBenefits, true, true, false, false, false, false,
                "清单 :718（每点 curse 收 5 shells、负 curse 反向付钱）；AdvancedShrineController.cs:432-438 显示、:475-478 门禁、:494-500 报价；ShrineCost.cs:80-81/140-142"),
            new ShrineRule(ShrineKind.Dice, "Dice", ShrineRules.NoCostKind, DiceBenefits, false, true, true, false, false, false,
                "清单 :722（一好一坏、0.1% 爆炸、三次解锁 Daisuke）；AdvancedShrineController.cs:60,75-166（加权抽签）、:210-345（IsRNGShrine 分支）"),
            new ShrineRule(ShrineKind.YV, "Y.V.", (int)ShrineCostKind.Money, YvBenefits, true, true, false, false, true, true,
                "清单 :730（首次 10 shells、每次 +10、每次 +3.7% 多开）；AdvancedShrineController.cs:28-30 IncrementMoneyCostEachUse/Amount、:389-397 累加"),
            new ShrineRule(ShrineKind.Peace, "Peace", (int)ShrineCostKind.CurrentGun, PeaceBenefits, false, true, false, false, false, true,
                "清单 :728（用手持枪换回 1 心、不接受无限弹药枪）；AdvancedShrineController.cs:465-472（Costs[0]=CURRENT_GUN 且 Benefits[0]=HEALTH 的满血不可用特例）；ShrineCost.cs:63-64（无限弹药枪被 CheckCost 拒）"),
            new ShrineRule(ShrineKind.Junk, "Junk", (int)ShrineCostKind.SpecificItem, JunkBenefits, true, true, false, false, false, false,
                "清单 :726（Junk → 护甲；不收 Lies / Gold Junk / Ser Junkan）；AdvancedShrineController.cs:193-196（IsJunkShrine → ITEMSPECIFIC_SER_JUNKAN_UNLOCKED）"),
            new ShrineRule(ShrineKind.Companion, "Companion", (int)ShrineCostKind.Health, CompanionBenefits, true, true, false, false, true, true,
                "清单 :720（−1 心或 2 护甲 → 随机随从、可多次、两次解锁 Turkey、Rainbow 给空）；ShrineBenefit.cs:159-180"),
            new ShrineRule(ShrineKind.Glass, "Glass", (int)ShrineCostKind.SpecificItem, ChestBenefits, false, true, false, false, false, false,
                "清单 :724（给 3 个玻璃 Guon、首次使用解锁）；AdvancedShrineController.cs:197-202（IsGlassShrine → ITEMSPECIFIC_GLASS_SHRINE + 碎裂音效）"),
            new ShrineRule(ShrineKind.Hero, "Hero", (int)ShrineCostKind.BeatenGame, HeroBenefits, true, true, false, false, true, false,
                "清单 :726（仅杀过自己 Past 的角色可用、curse 设 9、已 ≥9 不可用）；AdvancedShrineController.cs:341-352（curse 目标 5/9）、:479-482（≥9 不可用、两次后 CanBeReused=false）"),
            new ShrineRule(ShrineKind.Blank, "Blank", ShrineRules.NoCostKind, ChestBenefits, true, true, false, false, true, false,
                "清单 :718（附近用空响弹 90% 出箱、每次 −45%、下限 25%、Elder Blank 不触发、死亡玩家不能激活 D24）；AdvancedShrineController.cs:57,556-568；触发点 PlayerController.cs:5422-5426"),
            new ShrineRule(ShrineKind.Challenge, "Challenge", ShrineRules.NoCostKind, ChestBenefits, false, true, false, true, false, false,
                "清单 :720（3 波敌人 → 宝箱、离开房间可能消失）；ChallengeShrineController.cs:47-71（Update 推进/解封）、:77-95（DoShrineEffect：封房 + SHRINE_WAVE_A）"),
            new ShrineRule(ShrineKind.FallenAngel, "Fallen Angel", (int)ShrineCostKind.Stats, FallenAngelBenefits, false, true, false, false, false, true,
                "清单 :714（−1 心容器、机器人 2 护甲、伤害 +25%、+1.5 curse）；ShrineCost.cs:75-79（STATS 成本的心容器分支与减血钳制）"),
            new ShrineRule(ShrineKind.AlternateGun, "Alt Gun", (int)ShrineCostKind.BeatenGame, BeholsterBenefits, true, false, false, false, false, false,
                "清单 :732（Breach 换武器皮肤、纯元进度）；FoyerAlternateGunShrineController.cs（只在 foyer，改本端起始枪外观）"),
            new ShrineRule(ShrineKind.Beholster, "Beholster", (int)ShrineCostKind.CurrentGun, BeholsterBenefits, true, true, false, false, true, false,
                "清单 :716（跨局上交 6 把特定枪 → Behold! 协同）；BeholsterShrineController.cs:53-56 Gun01..06ID、:79-103/113-140 标志与 UpdateSpriteVisibility、:144-166 CheckCanBeUsed(m_useCount>10)、:211-243 集齐给六把枪"),
            new ShrineRule(ShrineKind.Simple, "Simple", (int)ShrineCostKind.Money, SimpleBenefits, false, true, false, false, false, false,
                "ShrineController.cs:57-146（heal/armor/money/ammo/takesCurrentGun/statModifiers/cleansesCurse 七条原生收益）、:195-203（一次即用掉）"),
            new ShrineRule(ShrineKind.Unknown, "Unknown", ShrineRules.NoCostKind, new int[0], false, true, false, false, false, false,
                "兜底：门禁位与 cost/benefit 都对不上的 prefab（含 IsHealthArmorSwapShrine 等清单外变体）。策略取最保守的一档：一次性 + 主机裁决 + 不涉及世界物件")
        };

        /// <summary>
        /// Linear scan over Table, returning the first rule whose kind matches, or the final
        /// Unknown rule when none does.
        /// </summary>
        public static ShrineRule RuleOf(ShrineKind kind)
        {
            for (int i = 0; i < Table.Length; i++)
            {
                if (Table[i].kind == kind) return Table[i];
            }
            return Table[Table.Length - 1];
        }

        /// <summary>
        /// Accepts only 0..CostKindCount-1, so NoCostKind (-1) is never treated as a cost.
        /// </summary>
        public static bool IsCostKind(int kind)
        {
            return kind >= 0 && kind < CostKindCount;
        }

        /// <summary>
        /// Checks run in a fixed priority order, so the first marker that is set decides the kind.
        /// For example, markers with both blank and rng set give Blank. A health/armor swap marker
        /// yields Unknown before the advanced checks run. Inside the advanced branch, a companion
        /// benefit beats every later combination. An advanced shrine that matches none of its
        /// combinations is Unknown rather than Simple.
        /// </summary>
        public static ShrineKind Classify(ShrineMarkers m)
        {
            if (m.beholster) return ShrineKind.Beholster;
            if (m.challenge) return ShrineKind.Challenge;
            if (m.alternateGun) return ShrineKind.AlternateGun;
            if (m.blank) return ShrineKind.Blank;
            if (m.rng) return ShrineKind.Dice;
            if (m.blood) return ShrineKind.Blood;
            if (m.cleanse) return ShrineKind.Cleanse;
            if (m.junk) return ShrineKind.Junk;
            if (m.glass) return ShrineKind.Glass;
            if (m.hero) return ShrineKind.Hero;
            if (m.healthArmorSwap) return ShrineKind.Unknown;
            if (m.advanced)
            {
                if (m.hasCompanionBenefit) return ShrineKind.Companion;
                if (m.costIsCurrentGun && m.benefitIsHealth) return ShrineKind.Peace;
                if (m.incrementMoneyCost && m.benefitIsStats) return ShrineKind.YV;
                if (m.costIsHealthStat && m.benefitIsStats && m.benefitIsCurse) return ShrineKind.FallenAngel;
                if (m.hasSpawnChestBenefit) return ShrineKind.Blank;
                if (m.benefitIsAmmoPercent) return ShrineKind.Ammo;
                if (m.benefitIsArmor) return ShrineKind.Junk;
                return ShrineKind.Unknown;
            }
            if (m.simple) return ShrineKind.Simple;
            return ShrineKind.Unknown;
        }

        /// <summary>
        /// Reads the reusable field of the rule RuleOf returns, so unlisted kinds get the Unknown
        /// rule's value.
        /// </summary>
        public static bool ReusableByDefault(ShrineKind kind)
        {
            return RuleOf(kind).reusable;
        }

        /// <summary>
        /// Uses the FNV-1a offset basis and prime, but folds in whole 32-bit words rather than
        /// bytes. The object tag goes in first, so an id comes from a different stream than
        /// RoomHashOf over the same coordinates. Masking to 31 bits keeps the result non-negative.
        /// </summary>
        public static int ShrineIdOf(int roomBaseX, int roomBaseY, int doubledX, int doubledY)
        {
            unchecked
            {
                uint hash = 2166136261u;
                hash = (hash ^ (uint)ShrineKindObjectTag) * 16777619u;
                hash = (hash ^ (uint)roomBaseX) * 16777619u;
                hash = (hash ^ (uint)roomBaseY) * 16777619u;
                hash = (hash ^ (uint)doubledX) * 16777619u;
                hash = (hash ^ (uint)doubledY) * 16777619u;
                return (int)(hash & 0x7fffffff);
            }
        }

        /// <summary>
        /// Same word-wise FNV-1a scheme as ShrineIdOf, with a room tag mixed in first and only the
        /// two base coordinates after it.
        /// </summary>
        public static int RoomHashOf(int baseX, int baseY)
        {
            unchecked
            {
                uint hash = 2166136261u;
                hash = (hash ^ 0x524F4F4Du) * 16777619u; // ROOM
                hash = (hash ^ (uint)baseX) * 16777619u;
                hash = (hash ^ (uint)baseY) * 16777619u;
                return (int)(hash & 0x7fffffff);
            }
        }

        /// <summary>
        /// Wraps the array in a PacketSlice so byte-array and slice callers share one validator.
        /// </summary>
        public static bool IsUseShape(byte[] data, byte revision)
        {
            return IsUseShapeSlice(new PacketSlice(data), revision);
        }

        /// <summary>
        /// Checks run in order: length (32 or 51), header, sender slot, then only known decision
        /// bits.
        /// </summary>
        internal static bool IsUseShapeSlice(PacketSlice data, byte revision)
        {
            if (data.Length != UseSize && data.Length != ChestResultSize) return false;
            if (data.ReadUInt32(0) != WireMagic || data[4] != MsgUse || data[7] != revision) return false;
            if (data[5] >= MaxSlots) return false;
            byte useFlags = data[UseFlagsOffset];
            if ((useFlags & unchecked((byte)~UseFlagKnown)) != 0) return false;
            uint decision = data.ReadUInt32(UseDecisionOffset);
            if ((decision & ~UseKnownDecisionBits) != 0) return false;
            // The host-decided bit is removed here. For example, a decision of 0x0C (relay plus
            // host-decided) becomes 0x04, which is relay.
            uint effectiveDecision = decision & ~UseOutcomeHostDecided;
            // Only relay packets may carry the 51-byte chest tail. The tail is range-checked as
            // follows: prefab 1..7, loot kind 1..2, chest type and identifier at most 2, chest
            // flags within the low seven bits, and finite spawn coordinates. The tail's state
            // flags must have relay pending, repeat the use outcome, and hold a donation slot of
            // at most 6.
            if (effectiveDecision == UseOutcomeRelay)
            {
                if (data.Length != ChestResultSize || data[32] == 0 || data[32] > 7 ||
                    data[33] == 0 || data[33] > 2 ||
                    data[34] > 2 || data[35] > 2)
                    return false;
                ushort chestFlags = data.ReadUInt16(36);
                if ((chestFlags & unchecked((ushort)~0x007F)) != 0) return false;
                if (!StateRelayPending(data[50]) || StateOutcomeOf(data[50]) != OutcomeOf(useFlags) || StateDonationSlotOf(data[50]) > DonationSlotCount)
                    return false;
                for (int offset = 38; offset < 50; offset += 4)
                {
                    float spawn = data.ReadSingle(offset);
                    if (float.IsNaN(spawn) || float.IsInfinity(spawn)) return false;
                }
            }
            else if (data.Length != UseSize)
            {
                return false;
            }
            // Rejects combined decisions such as requested plus cancelled, because
            // effectiveDecision must equal exactly one single bit.
            if (effectiveDecision != UseOutcomeRequested && effectiveDecision != UseOutcomeRelay &&
                effectiveDecision != UseEffectRequested &&
                effectiveDecision != UseCancelled && effectiveDecision != UseFailed) return false;
            if ((decision & UseOutcomeHostDecided) != 0 && effectiveDecision != UseOutcomeRelay)
                return false;
            // Every use needs a positive shrine id, a txn other than 0 and uint.MaxValue, a
            // nonzero binding, and finite coordinates.
            if (data.ReadInt32(UseShrineIdOffset) <= 0) return false;
            uint txn = data.ReadUInt32(UseTxnOffset);
            if (txn == 0 || txn == uint.MaxValue || data.ReadUInt32(UseBindingOffset) == 0) return false;
            float x = data.ReadSingle(UseXOffset);
            float y = data.ReadSingle(UseYOffset);
            if (float.IsNaN(x) || float.IsInfinity(x) ||
                float.IsNaN(y) || float.IsInfinity(y))
                return false;
            // These are the same low three bits as OutcomeOf. Only values 0..3 are accepted.
            byte donationSlot = (byte)(useFlags & UseFlagOutcomeMask);
            if (donationSlot > 3) return false;
            // Outcome requests and relays may carry no flag bits above the outcome. A relay also
            // needs host-decided and a nonzero outcome. With a nonzero outcome, x and y must be
            // whole numbers within short range; with outcome 0, both must be zero.
            if (effectiveDecision == UseOutcomeRelay || effectiveDecision == UseOutcomeRequested)
            {
                if (effectiveDecision == UseOutcomeRelay)
                {
                    if ((decision & UseOutcomeHostDecided) == 0 || donationSlot == 0) return false;
                }
                if ((useFlags & unchecked((byte)~UseFlagOutcomeMask)) != 0) return false;
                if (donationSlot != 0)
                    return x >= short.MinValue && x <= short.MaxValue && y >= short.MinValue && y <= short.MaxValue &&
                        x == (float)Math.Truncate(x) && y == (float)Math.Truncate(y);
                return x == 0f && y == 0f;
            }
            // A cancel or fail must carry no flags and a position of exactly (0, 0).
            if (effectiveDecision == UseCancelled || effectiveDecision == UseFailed)
                return useFlags == 0 && x == 0f && y == 0f;
            // Only an effect request reaches this line. It needs a zero outcome field and a
            // donation slot (bits 5-7) of at most 6.
            return donationSlot == 0 && DonationSlotOf(useFlags) <= DonationSlotCount;
        }

        public static bool IsStateShape(byte[] data, byte revision)
        {
            return IsStateShapeSlice(new PacketSlice(data), revision);
        }

        /// <summary>
        /// A state packet must be exactly 31 bytes, with sender byte 5 equal to 0. The verdict must
        /// be at most 5, the donation mask must fit in six bits (below 64), and the completed
        /// revision must not exceed the donation revision.
        /// </summary>
        internal static bool IsStateShapeSlice(PacketSlice data, byte revision)
        {
            if (data.Length != StateSize) return false;
            if (data.ReadUInt32(0) != WireMagic || data[4] != MsgState || data[7] != revision) return false;
            if (data[5] != 0) return false;
            if ((data[6] & unchecked((byte)~StateFlagKnown)) != 0) return false;
            if (data[12] > 5 ||
                data[StateDonationMaskOffset] >= (1 << DonationSlotCount) ||
                data.ReadUInt32(StateDonationCompletedRevisionOffset) > data.ReadUInt32(StateDonationRevisionOffset))
                return false;
            // Verdict 5 is a shrine-less record: shrine id, flags, txn and requester are all zero,
            // while binding and donation revision are nonzero. UseShrineIdOffset and
            // StateShrineIdOffset are both 8.
            if (data[StateVerdictOffset] == 5)
                return data.ReadInt32(UseShrineIdOffset) == 0 && data[StateFlagsOffset] == 0 &&
                    data.ReadUInt32(StateTxnOffset) == 0 && data[StateRequesterOffset] == 0 &&
                    data.ReadUInt32(StateBindingOffset) != 0 &&
                    data.ReadUInt32(StateDonationRevisionOffset) != 0;
            if (data.ReadInt32(UseShrineIdOffset) <= 0) return false;
            if (data[StateRequesterOffset] >= MaxSlots) return false;
            uint txn = data.ReadUInt32(StateTxnOffset);
            if (txn == 0 || data.ReadUInt32(StateBindingOffset) == 0) return false;
            // The outcome field may only be 0..3 here, even though three bits could hold up to 7.
            byte stateFlags = data[StateFlagsOffset];
            if (StateDonationSlotOf(stateFlags) > DonationSlotCount || StateOutcomeOf(stateFlags) > 3)
                return false;
            ShrineVerdict verdict = (ShrineVerdict)data[StateVerdictOffset];
            // Reserved, rejected and failed verdicts carry no flags and never use uint.MaxValue as
            // txn.
            if (verdict == ShrineVerdict.Reserved || verdict == ShrineVerdict.Rejected || verdict == ShrineVerdict.Failed)
                return stateFlags == 0 && txn != uint.MaxValue;
            // A txn of uint.MaxValue is allowed only on a spent verdict that also has the spent
            // flag set.
            if (txn == uint.MaxValue && (verdict != ShrineVerdict.Spent || (stateFlags & StateFlagSpent) == 0)) return false;
            // Relay pending must be set exactly when the outcome is nonzero.
            if (StateRelayPending(stateFlags) != (StateOutcomeOf(stateFlags) != 0))
                return false;
            return true;
        }

        /// <summary>
        /// Extracts bits 5-7. For example, flags 0xA3 give (0xA3 &amp; 0xE0) &gt;&gt; 5 = 5.
        /// </summary>
        public static byte DonationSlotOf(byte useFlags)
        {
            return (byte)((useFlags & (0x07 << UseFlagDonationShift)) >> UseFlagDonationShift);
        }

        public static byte OutcomeOf(byte useFlags)
        {
            return (byte)(useFlags & UseFlagOutcomeMask);
        }

        /// <summary>
        /// Uses the use-packet mask, which has the same value (0x07) as StateFlagOutcomeMask.
        /// </summary>
        public static byte StateOutcomeOf(byte stateFlags)
        {
            return (byte)(stateFlags & UseFlagOutcomeMask);
        }

        /// <summary>
        /// Extracts bits 4-6. For example, 0x5B gives (0x5B &amp; 0x70) &gt;&gt; 4 = 5.
        /// </summary>
        public static byte StateDonationSlotOf(byte stateFlags)
        {
            return (byte)((stateFlags & (0x07 << StateFlagDonationShift)) >> StateFlagDonationShift);
        }

        public static bool StateRelayPending(byte stateFlags)
        {
            return (stateFlags & StateFlagRelayPending) != 0;
        }

        /// <summary>
        /// Writes fields in host byte order with BitConverter, the same way ReadUse reads them, and
        /// validates nothing. The default binding of 0 yields a packet that IsUseShape rejects, so
        /// callers must pass a nonzero binding.
        /// </summary>
        public static byte[] BuildUse(byte revision, byte senderSlot, int shrineId, uint txn, float x, float y, uint decision, byte flags, uint requesterBinding = 0u)
        {
            byte[] packet = new byte[UseSize];
            Array.Copy(BitConverter.GetBytes(WireMagic), packet, 4);
            packet[4] = MsgUse; packet[5] = senderSlot; packet[6] = flags; packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(shrineId), 0, packet, UseShrineIdOffset, 4);
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, UseTxnOffset, 4);
            Array.Copy(BitConverter.GetBytes(x), 0, packet, UseXOffset, 4);
            Array.Copy(BitConverter.GetBytes(y), 0, packet, UseYOffset, 4);
            Array.Copy(BitConverter.GetBytes(decision), 0, packet, UseDecisionOffset, 4);
            Array.Copy(BitConverter.GetBytes(requesterBinding), 0, packet, UseBindingOffset, 4);
            return packet;
        }

        /// <summary>
        /// IsStateShape requires byte 5 to be zero, so a nonzero senderSlot produces a packet that
        /// receivers reject. The shrine id goes to offset 8, which both offset constants name.
        /// </summary>
        public static byte[] BuildState(byte revision, byte senderSlot, int shrineId, ShrineVerdict verdict,
            uint txn, byte requesterSlot, byte flags, uint requesterBinding = 0u, byte donationMask = 0,
            uint donationRevision = 0u, uint donationCompletedRevision = 0u)
        {
            byte[] packet = new byte[StateSize];
            Array.Copy(BitConverter.GetBytes(WireMagic), packet, 4);
            packet[4] = MsgState; packet[5] = senderSlot; packet[6] = flags; packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(shrineId), 0, packet, UseShrineIdOffset, 4);
            packet[StateVerdictOffset] = (byte)verdict;
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, StateTxnOffset, 4);
            packet[StateRequesterOffset] = requesterSlot;
            Array.Copy(BitConverter.GetBytes(requesterBinding), 0, packet, StateBindingOffset, 4);
            packet[StateDonationMaskOffset] = donationMask;
            Array.Copy(BitConverter.GetBytes(donationRevision), 0, packet, StateDonationRevisionOffset, 4);
            Array.Copy(BitConverter.GetBytes(donationCompletedRevision), 0, packet, StateDonationCompletedRevisionOffset, 4);
            return packet;
        }

        /// <summary>
        /// The first 32 bytes are a use packet with decision relay plus host-decided and the
        /// outcome as its flags byte. To validate, the outcome must be 1..3 and the cell
        /// coordinates whole numbers within short range. result.stateFlags must set relay pending
        /// and repeat the same outcome.
        /// </summary>
        public static byte[] BuildChestResult(byte revision, byte requesterSlot, int shrineId, uint txn, float cellX, float cellY,
            ShrineOutcome outcome, uint requesterBinding, ShrineChestResult result)
        {
            byte[] packet = new byte[ChestResultSize];
            Array.Copy(BuildUse(revision, requesterSlot, shrineId, txn, cellX, cellY,
                UseOutcomeRelay | UseOutcomeHostDecided, (byte)outcome, requesterBinding), packet, UseSize);
            packet[32] = result.prefab; packet[33] = result.lootKind; packet[34] = result.chestType; packet[35] = result.identifier;
            Array.Copy(BitConverter.GetBytes(result.flags), 0, packet, 36, 2);
            Array.Copy(BitConverter.GetBytes(result.x), 0, packet, 38, 4);
            Array.Copy(BitConverter.GetBytes(result.y), 0, packet, 42, 4);
            Array.Copy(BitConverter.GetBytes(result.z), 0, packet, 46, 4);
            packet[50] = result.stateFlags;
            return packet;
        }

        /// <summary>
        /// Fields stay default when validation fails. The chest tail is filled only for 51-byte
        /// packets; otherwise chest is left at its default.
        /// </summary>
        public static bool ReadUse(byte[] data, byte revision, out ShrineUseFields fields)
        {
            fields = new ShrineUseFields();
            if (!IsUseShape(data, revision)) return false;
            fields.senderSlot = data[5];
            fields.flags = data[6];
            fields.shrineId = BitConverter.ToInt32(data, UseShrineIdOffset);
            fields.txn = BitConverter.ToUInt32(data, UseTxnOffset);
            fields.x = BitConverter.ToSingle(data, UseXOffset);
            fields.y = BitConverter.ToSingle(data, UseYOffset);
            fields.decision = BitConverter.ToUInt32(data, UseDecisionOffset);
            fields.requesterBinding = BitConverter.ToUInt32(data, UseBindingOffset);
            if (data.Length == ChestResultSize)
            {
                fields.chest = new ShrineChestResult
                {
                    prefab = data[32], lootKind = data[33], chestType = data[34], identifier = data[35],
                    flags = BitConverter.ToUInt16(data, 36),
                    x = BitConverter.ToSingle(data, 38), y = BitConverter.ToSingle(data, 42), z = BitConverter.ToSingle(data, 46),
                    stateFlags = data[50]
                };
            }
            return true;
        }

        /// <summary>
        /// Reads fields only after IsStateShape passes, so every value returned has already met the
        /// state rules.
        /// </summary>
        public static bool ReadState(byte[] data, byte revision, out ShrineStateFields fields)
        {
            fields = new ShrineStateFields();
            if (!IsStateShape(data, revision)) return false;
            fields.senderSlot = data[5];
            fields.flags = data[StateFlagsOffset];
            fields.shrineId = BitConverter.ToInt32(data, StateShrineIdOffset);
            fields.verdict = (ShrineVerdict)data[StateVerdictOffset];
            fields.txn = BitConverter.ToUInt32(data, StateTxnOffset);
            fields.requesterSlot = data[StateRequesterOffset];
            fields.requesterBinding = BitConverter.ToUInt32(data, StateBindingOffset);
            fields.donationMask = data[StateDonationMaskOffset];
            fields.donationRevision = BitConverter.ToUInt32(data, StateDonationRevisionOffset);
            fields.donationCompletedRevision = BitConverter.ToUInt32(data, StateDonationCompletedRevisionOffset);
            return true;
        }

        /// <summary>
        /// Negative uses count as 0. For example, uses 0 gives 0.9, uses 1 gives 0.45, and uses 2
        /// gives 0.0, which is raised to the 0.25 floor.
        /// </summary>
        public static float BlankShrineChance(int uses)
        {
            if (uses < 0) uses = 0;
            float chance = BlankShrineChanceStart - BlankShrineChanceStep * uses;
            return chance < BlankShrineChanceFloor ? BlankShrineChanceFloor : chance;
        }

        /// <summary>
        /// Negative uses count as 0. For example, uses 2 gives 10 + 10*2 = 30.
        /// </summary>
        public static int YvShrineCost(int uses)
        {
            if (uses < 0)
                uses = 0;
            return YvShrineBaseCost + YvShrineCostStep * uses;
        }

        /// <summary>
        /// First use (uses ≤ 0) aims for 5 and later uses aim for 9, but a curse already at 5 or
        /// more always gives 9. For example, curse 2 with uses 0 gives 5, and curse 6 with uses 0
        /// gives 9.
        /// </summary>
        public static int HeroShrineCurseTarget(int currentCurse, int uses)
        {
            int target = uses <= 0 ? 5 : HeroShrineMaxCurse;
            return currentCurse >= 5 ? HeroShrineMaxCurse : target;
        }

        public static bool HeroShrineUsable(int currentCurse)
        {
            return currentCurse < HeroShrineMaxCurse;
        }

        /// <summary>
        /// A plain product, so negative curse yields a negative price. For example, 5 per curse at
        /// curse 3 gives 15, and at curse -2 gives -10.
        /// </summary>
        public static int CleanseShrinePrice(int costPerCurse, int totalCurse)
        {
            return costPerCurse * totalCurse;
        }

        /// <summary>
        /// Negative curse also counts as usable; only exactly zero is refused.
        /// </summary>
        public static bool CleanseShrineUsable(int totalCurse)
        {
            return totalCurse != 0;
        }

        /// <summary>
        /// cost is ignored for the CurrentGun, BeatenGame, Stats and SpecificItem kinds. Any kind
        /// not listed, including a cast NoCostKind, fails.
        /// </summary>
        public static bool CheckCost(ShrineCostKind kind, int cost, ShrineCostSnapshot s)
        {
            switch (kind)
            {
                case ShrineCostKind.Money:
                    return s.currency >= cost;
                // Health uses a strict comparison, so a player cannot spend their last point. A
                // robot with armor conversion instead needs armor strictly above twice the cost.
                case ShrineCostKind.Health:
                    if (s.armorConversion && s.robot)
                        return s.armor > cost * 2;
                    return s.health > cost;
                case ShrineCostKind.Armor:
                    return s.armor >= cost;
                case ShrineCostKind.Blank:
                    return s.blanks >= cost;
                case ShrineCostKind.Key:
                    if (s.infiniteKeys) return true;
                    return s.keyBullets >= cost;
                case ShrineCostKind.CurrentGun:
                    return s.hasCurrentGun && s.currentGunDroppable && !s.currentGunInfiniteAmmo;
                // A character with no past to beat always passes this check.
                case ShrineCostKind.BeatenGame:
                    if (!s.hasPast) return true;
                    return s.killedPast;
                // statAmount is expected to be negative for a health cost. For example, -1 against
                // max health 1 fails because 1 >= 1. A robot with armor conversion passes first if
                // 2 is below its armor.
                case ShrineCostKind.Stats:
                    if (s.robot && s.armorConversion && s.statIsHealth && s.statAmount * -2f < s.armor)
                        return true;
                    if (s.statIsHealth && s.statAmount * -1f >= s.maxHealth)
                        return false;
                    return true;
                case ShrineCostKind.MoneyPerCurse:
                    return s.currency >= cost * s.totalCurse;
                case ShrineCostKind.SpecificItem:
                    return s.hasSpecificPassive;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns -1 for a null or empty array, any NaN, infinite or negative weight, or a total
        /// of zero or less. The roll is clamped into [0, 1) and scaled by the total, and the first
        /// index whose running sum reaches it is chosen. For example, weights {1, 3} with roll 0.5
        /// give a target of 2; the sum is 1 at index 0 and 4 at index 1, so index 1 is returned.
        /// </summary>
        public static int PickWeighted(float[] weights, float unitRoll)
        {
            if (weights == null || weights.Length == 0) return -1;
            float total = 0f;
            for (int i = 0; i < weights.Length; i++)
            {
                float weight = weights[i];
                if (float.IsNaN(weight) || float.IsInfinity(weight) || weight < 0f) return -1;
                total += weight;
            }
            if (total <= 0f) return -1;
            if (unitRoll < 0f) unitRoll = 0f;
            if (unitRoll >= 1f) unitRoll = 0.99999994f;
            float roll = unitRoll * total;
            float accumulator = 0f;
            for (int i = 0; i < weights.Length; i++)
            {
                accumulator += weights[i];
                if (accumulator >= roll) return i;
            }
            // Reached only if float rounding leaves the final sum just below the scaled roll.
            return weights.Length - 1;
        }
    }

    /// <summary>
    /// Value key naming one shrine transaction. Two keys are equal only when shrine id, slot,
    /// binding and txn all match.
    /// </summary>
    public struct ShrineTransactionKey : IEquatable<ShrineTransactionKey>
    {
        public readonly int shrineId;
        public readonly int slot;
        public readonly uint binding;
        public readonly uint txn;

        public ShrineTransactionKey(int shrineId, int slot, uint binding, uint txn)
        {
            this.shrineId = shrineId; this.slot = slot; this.binding = binding; this.txn = txn;
        }

        public bool Equals(ShrineTransactionKey other)
        {
            return shrineId == other.shrineId && slot == other.slot && binding == other.binding && txn == other.txn;
        }

        public override bool Equals(object value)
        {
            return value is ShrineTransactionKey && Equals((ShrineTransactionKey)value);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Folds the four fields with multiplier 397 inside unchecked, so overflow wraps
                // instead of throwing.
                int hash = (shrineId * 397) ^ slot;
                hash = (hash * 397) ^ (int)binding;
                return (hash * 397) ^ (int)txn;
            }
        }
    }
}
