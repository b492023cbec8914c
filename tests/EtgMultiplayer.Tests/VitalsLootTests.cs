/*
 * Tests vitals (health, damage, curse, Jammed) and loot (thrown guns, coins, shop journals, NPC
 * trades and conversations) on the in-process host and client. Facts that need the game call
 * InRun, change host objects or reflected plugin state, and poll both logs and private fields
 * until the result appears; finally blocks put everything back. The rule facts need no game: they
 * exercise the income ledger, the wallet applicator, coin-claim and personal-coin rules, and the
 * vitals, stats, trade and Jammed codecs directly. Private plugin types and members are reached by
 * reflection through game.Field, game.Call and the Member helper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 16 (vitals) and job 17 (pickups, loot, coins, NPC trades) through the hooks Awake installs on the game
    // stand-in, then the rules those jobs rest on.
    [Collection("InProcessGame")]
    public class VitalsLootTests {
        /// <summary>
        /// Instance members that are not public, for reflecting on the plugin's private record
        /// types.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly InProcessGame game;
        public VitalsLootTests(InProcessGame game) { this.game = game; }

        /// <summary>
        /// Reads a field by name, public or not; an unknown name makes GetField return null, and
        /// calling GetValue on it then throws.
        /// </summary>
        private static object Member(object target, string name) => target.GetType().GetField(name, Private | BindingFlags.Public).GetValue(target);

        /// <summary>
        /// The run as users start it (the client in slot 1, the party launched from the Foyer), once the first floor
        /// has loaded.
        /// </summary>
        private void InRun() {
            // Only facts that call this start a run, so the rule facts below run with no game at
            // all; the wait allows 30 seconds for the first floor to load.
            game.StartRun();
            Assert.True(game.RunUntil(() => !GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel, 30000), game.LogText);
        }

        // ---- Job 16: the host player's damage and curse, seen by the damage hook and read from its stats, in the vitals
        // the host sends; the client's own vitals (its player's health) reach the host ----

        [Fact]
        public void DamageToTheHostPlayerIsCountedInTheVitalsTheHostSends() {
            // Health, maximum and a copy of the stat list are saved up front so finally can
            // restore them.
            InRun();
            HealthHaver health = game.Player.healthHaver;
            float before = health.GetCurrentHealth(), maximum = health.GetMaxHealth();
            List<float> stats = game.Player.stats.StatValues;
            var statsBefore = new List<float>(stats);
            try {
                // The host's own record (slot 0) is what its 5 Hz vitals snapshot carries to the client; the client's
                // reports fill slot 1.
                var vitals = (IDictionary)game.Field("playerVitals");
                Assert.True(game.RunUntil(() => vitals.Contains(1), 10000),
                    "the client's vitals never reached the host");
                // The client's player, as the host program starts it, has three hearts of three.
                Assert.True(game.RunUntil(() => (float)Member(vitals[1], "health") == 3f && (float)Member(vitals[1], "maximum") == 3f, 10000),
                    Member(vitals[1], "health") + "/" + Member(vitals[1], "maximum"));
                // Returns -1 while the host has no record for slot 0 yet, so the waits for 3 and 2
                // cannot pass on an absent record.
                Func<float> recorded = () => vitals.Contains(0) ? (float)Member(vitals[0], "health") : -1f;
                // The maximum goes to 6 before the health goes to 3, so the hit below leaves 2 of
                // 6 instead of killing the player.
                health.SetHealthMaximum(6f);
                health.ForceSetCurrentHealth(3f);
                Assert.True(game.RunUntil(() => recorded() == 3f, 5000), "health never reached the host's vitals record");
                // Read only once the record shows 3, so the one hit below is the only damage added
                // after this value.
                double taken = (double)Member(vitals[0], "damageTaken");

                health.ApplyDamage(1f, Vector2.zero, "bullet", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);

                // A hit of 1 takes the health from 3 to 2, and damageTaken must rise by exactly 1.
                Assert.True(game.RunUntil(() => recorded() == 2f, 5000), "the hit never reached the host's vitals record");
                Assert.Equal(taken + 1d, (double)Member(vitals[0], "damageTaken"));

                // The host player's curse, as its stats hold it, goes in the same record.
                while (stats.Count <= (int)PlayerStats.StatType.Curse) stats.Add(0f);
                // StatValues is indexed by StatType, so the list is first padded with zeros until
                // the Curse index exists.
                stats[(int)PlayerStats.StatType.Curse] = 2f;
                // The record holds the curse as a byte, here 2.
                Assert.True(game.RunUntil(() => (byte)Member(vitals[0], "curse") == 2, 5000), "the curse never reached the host's vitals record");
            } finally {
                // Restoring the health before the maximum and replacing the stat list's contents
                // leave the shared player as it was.
                health.ForceSetCurrentHealth(before);
                health.SetHealthMaximum(maximum);
                stats.Clear();
                stats.AddRange(statsBefore);
            }
        }

        // ---- Job 16: an enemy the host's game makes Jammed (AIActor.CheckForBlackPhantomness, hooked: the host decides)
        // is Jammed on the client too ----

        [Fact]
        public void AnEnemyTheHostJamsIsJammedOnTheClient() {
            InRun();
            // The enemy is spawned at (12, 12) from its database entry.
            GameObject body = UnityEngine.Object.Instantiate(EnemyDatabase.GetOrLoadByGuid("00000000000000000000000000000001").gameObject, new Vector3(12f, 12f, 0f), Quaternion.identity);
            AIActor actor = body.GetComponent<AIActor>();
            // ForceBlackPhantom makes the hooked CheckForBlackPhantomness below make the enemy
            // Jammed on the host.
            actor.ForceBlackPhantom = true;
            try {
                // TryFindEnemyActor fills found[1] with the enemy's network key, which the
                // client's replay line must name.
                object[] found = { actor, null };
                Assert.True((bool)game.Call("TryFindEnemyActor", found));
                actor.CheckForBlackPhantomness();
                Assert.True(actor.IsBlackPhantom);
                // The client's line must show this key with slot 1, jammed=1, boss=0 and forced=1.
                Assert.True(game.RunUntil(() => game.Client.LogText.Contains("JAMMED-REPLAY: key=" + found[1] + " slot=1 jammed=1 boss=0 forced=1"), 15000), game.LogText + game.Client.LogText);
            } finally {
                UnityEngine.Object.Destroy(body);
                game.RunFrames(2);
            }
        }

        // ---- Job 17: a gun thrown on the host becomes tracked ground loot; picking it up commits it to the host ----

        [Fact]
        public void AGunThrownOnTheHostIsTrackedAndItsPickupIsCommittedToTheHost() {
            InRun();
            // A Gun on a bare GameObject, one unit to the right of the host player, with pickup id
            // 0.
            var gun = new GameObject("thrown-gun").AddComponent<Gun>();
            try {
                gun.transform.position = game.Player.transform.position + Vector3.right;
                gun.PickupObjectId = 0;
                // Marked as already picked up, and its debris as static and triggered, so
                // HandleThrownGunGrounded treats it as a gun that has landed.
                gun.HasBeenPickedUp = true;
                var debris = gun.gameObject.AddComponent<DebrisObject>();
                debris.Static = true;
                debris.HasBeenTriggered = true;

                gun.HandleThrownGunGrounded(debris);
                Assert.True(game.RunUntilLog(5000, "Ground pickup ", " id=0 "), game.LogText);
                // Takes the last registration line for id 0; the network id is the token right
                // after "Ground pickup " (14 characters long). For example, "Ground pickup 12
                // id=0" gives "12".
                string registered = Array.FindLast(game.LogText.Split('\n'), line => line.Contains("Ground pickup ") && line.Contains(" id=0 "));
                string netId = registered.Substring(registered.IndexOf("Ground pickup ") + 14).Split(' ')[0];

                gun.Pickup(game.Player);

                // The commit names slot 0 (the host) as the winner of item 0, and the gun ends up
                // in the host player's inventory.
                Assert.True(game.RunUntilLog(5000, "Pickup committed " + netId + " winner=0 item=0"), game.LogText);
                Assert.Contains(gun, game.Player.inventory.AllGuns);
                // The client learns that the host won it (and drops its copy).
                string told = "PICKUP-OUTCOME net=" + netId + " item=0 winner=0 mine=False";
                Assert.True(game.RunUntil(() => game.Client.LogText.Contains(told), 10000), game.Client.LogText);
            } finally {
                // The gun is removed from the inventory before it is destroyed, so the shared
                // player keeps no destroyed gun.
                if (game.Player.inventory != null) game.Player.inventory.RemoveGunFromInventory(gun);
                UnityEngine.Object.Destroy(gun.gameObject);
            }
        }

        // ---- Job 17: a coin dropped on the host becomes a tracked world coin, copied on the client; the host player's
        // pickup commits it as shared income and the client's copy goes ----

        [Fact]
        public void ACoinDroppedOnTheHostIsTrackedAndItsPickupIsCommittedAsIncome() {
            InRun();
            // The database entry with id 1, cast to CurrencyPickup, is copied one unit to the host
            // player's left.
            var template = (CurrencyPickup)PickupObjectDatabase.GetById(1);
            var coin = UnityEngine.Object.Instantiate(template, game.Player.transform.position - Vector3.right, Quaternion.identity);
            // Maps a coin's Unity instance id to the coin id the host tracks it under.
            var coins = (IDictionary)game.Field("coinIdByObject");
            // The client's live coins, from its latest diagnostics snapshot.
            Func<string> clientCoins = () => Regex.Matches(game.Client.LogText, @"terminals=\d+ (live=\d+)").Cast<Match>().Select(match => match.Groups[1].Value).LastOrDefault();
            try {
                // Its Start (hooked) registers it as a world coin that the host announces to the client, which makes its
                // own copy of it.
                Assert.True(game.RunUntil(() => coins.Contains(coin.GetInstanceID()), 5000), game.LogText);
                uint coinId = (uint)coins[coin.GetInstanceID()];
                Assert.True(game.RunUntil(() => clientCoins() == "live=1", 20000), clientCoins() + game.Client.LogText);

                coin.Pickup(game.Player);

                // The host player's pickup is committed as income of +1 with slot 0 as the
                // collector.
                Assert.True(game.RunUntilLog(5000, "Income commit ", ": +1 (collector=slot0"), game.LogText);
                // The collected coin is marked terminal in the host's coin ledger.
                Assert.True(((CoinTerminalLedger)game.Field("coinTerminals")).IsTerminal(coinId), "the collected coin stayed live");
                // On the client the coin the host took is gone.
                Assert.True(game.RunUntil(() => clientCoins() == "live=0", 20000), clientCoins() + game.Client.LogText);
            } finally {
                // The pickup may already have destroyed the coin, and Unity's null check skips it
                // then.
                if (coin != null) UnityEngine.Object.Destroy(coin.gameObject);
                game.RunFrames(2);
            }
        }

        // ---- Job 17: a resumed client's shop journal; each saved shop goes back to the shop standing where it stood ----

        [Fact]
        public void AShopSavedInTheJournalIsMatchedToTheShopThatStandsWhereItStood() {
            InRun();
            Type plugin = typeof(EtgMultiplayerPlugin);
            // Builds private nested plugin types through their non-public constructors.
            Func<string, object> create = name => Activator.CreateInstance(plugin.GetNestedType(name, BindingFlags.NonPublic), true);
            // Two shops of the same kind: the saved one 3.5 units right of the player, the other 6
            // units left.
            var saved = new GameObject("journal-shop").AddComponent<ShopController>();
            var other = new GameObject("other-shop").AddComponent<ShopController>();
            saved.transform.position = game.Player.transform.position + new Vector3(3.5f, 2f, 0f);
            other.transform.position = game.Player.transform.position + new Vector3(-6f, 2f, 0f);
            FieldInfo restored = plugin.GetField("npcShopRestored", Private);
            var runtimes = (IDictionary)game.Field("npcShopRuntimes");
            try {
                // The journal as a resumed client reads it back: the first shop's state, written and read through the
                // journal's own codec.
                object state = create("NpcShopState");
                // The saved state holds the saved shop's position, its kind as a byte, and 2
                // purchases.
                state.GetType().GetField("position").SetValue(state, (Vector2)saved.transform.position);
                state.GetType().GetField("kind").SetValue(state, (byte)saved.baseShopType);
                state.GetType().GetField("purchased").SetValue(state, 2);
                object journal = create("NpcShopRecovery");
                journal.GetType().GetField("personal").SetValue(journal, create("NpcShopPersonal"));
                // The same state goes into both the shops list and the initial list of the
                // journal.
                foreach (string list in new[] { "shops", "initial" }) ((IList)Member(journal, list)).Add(state);
                var bytes = new MemoryStream();
                // Written with the journal's own writer and then read back from the start, so the
                // test goes through the real byte format.
                plugin.GetMethod("WriteNpcShopRecovery", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new[] { new BinaryWriter(bytes), journal, null });
                bytes.Position = 0;
                // Adopted for the current dungeon, as the client's restore does.
                game.Call("RefreshNpcShopDungeon");
                restored.SetValue(game.Plugin, plugin.GetMethod("ReadNpcShopRecovery", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { new BinaryReader(bytes), null }));

                // BindNpcShop matches the saved shop by its position, so its runtime has a pending
                // restore carrying 2 purchases.
                object pending = Member(game.Call("BindNpcShop", saved), "pending");
                Assert.NotNull(pending);
                Assert.Equal(2, (int)Member(pending, "purchased"));
                // A shop of the same kind elsewhere sets up normally.
                Assert.Null(Member(game.Call("BindNpcShop", other), "pending"));
            } finally {
                // Cleanup removes both runtimes, clears the restored journal and destroys both
                // shops.
                runtimes.Remove(saved);
                runtimes.Remove(other);
                restored.SetValue(game.Plugin, null);
                UnityEngine.Object.Destroy(saved.gameObject);
                UnityEngine.Object.Destroy(other.gameObject);
            }
        }

        // ---- Rules: economy ----

        private static IncomeCommit Commit(Guid branch, ulong seq, long cumulative) =>
            new IncomeCommit { BranchId = branch, CommitSeq = seq, CumulativeEarned = cumulative, ContentHash = 7u, SourceEventId = seq };

        [Fact]
        public void AWalletCreditsOnlyTheNewPartOfEachIncomeCommit() {
            // The wallet starts on this branch; every commit below carries the same branch unless
            // it is given a new Guid.
            Guid branch = Guid.NewGuid();
            var wallet = new WalletApplication();
            wallet.Reset(Guid.NewGuid(), branch);

            // The first commit brings the total to 5, so 5 is credited; commit 3, with 12, skips
            // commit 2 and credits 12 − 5 = 7.
            IncomeApplyResult first = IncomeApplicator.Apply(wallet, Commit(branch, 1, 5), true);
            Assert.Equal(IncomeOutcome.Applied, first.Outcome);
            Assert.Equal(5L, first.Delta);
            IncomeApplyResult skip = IncomeApplicator.Apply(wallet, Commit(branch, 3, 12), true);
            Assert.Equal(7L, skip.Delta);

            // Re-sent, older, out-of-branch or not-yet-ready commits credit nothing and leave the wallet alone.
            Assert.Equal(IncomeOutcome.Covered, IncomeApplicator.Apply(wallet, Commit(branch, 3, 12), true).Outcome);
            // Commit 2 (total 9) is behind commit 3, so it is Covered; commit 3 with a total of 13
            // disagrees with the 12 already applied, so it is a ProtocolError.
            Assert.Equal(IncomeOutcome.Covered, IncomeApplicator.Apply(wallet, Commit(branch, 2, 9), true).Outcome);
            Assert.Equal(IncomeOutcome.ProtocolError, IncomeApplicator.Apply(wallet, Commit(branch, 3, 13), true).Outcome);
            Assert.Equal(IncomeOutcome.StaleBranch, IncomeApplicator.Apply(wallet, Commit(Guid.NewGuid(), 4, 20), true).Outcome);
            // Not ready gives PendingNotReady, and commit 4 with a total of 11 (below the 12
            // applied) needs recovery.
            Assert.Equal(IncomeOutcome.PendingNotReady, IncomeApplicator.Apply(wallet, Commit(branch, 4, 20), false).Outcome);
            Assert.Equal(IncomeOutcome.RecoverRequired, IncomeApplicator.Apply(wallet, Commit(branch, 4, 11), true).Outcome);
            // None of these changed the wallet: it still stands at commit 3 and 12 earned, so
            // commit 4 at 20 credits 8.
            Assert.Equal(3UL, wallet.InMemoryAppliedCommit);
            Assert.Equal(12L, wallet.InMemoryAppliedEarned);
            Assert.Equal(8L, IncomeApplicator.Apply(wallet, Commit(branch, 4, 20), true).Delta);
        }

        [Fact]
        public void TheHostLedgerCommitsEachCoinOnceAndSharesItWithEveryAuthorizedPlayer() {
            var ledger = new IncomeLedger();
            ledger.Reset(Guid.NewGuid());
            Guid host = Guid.NewGuid(), late = Guid.NewGuid();
            Assert.True(ledger.AuthorizeJoiner(host, out _, out _));
            // A coin is identified by its source event, drawn from the ledger, and a second value
            // of 0.
            var coin = new CoinOrigin(ledger.NextSourceEvent(), 0u);
            // The first accepted coin is commit 1 with a cumulative total of 5.
            Assert.True(ledger.TryCommit(5, 1u, 0, coin, 99u, out IncomeCommit commit));
            Assert.Equal(1UL, commit.CommitSeq);
            Assert.Equal(5L, commit.CumulativeEarned);

            // The same coin again is refused and uses up no commit number.
            Assert.False(ledger.TryCommit(5, 1u, 1, coin, 99u, out _));
            Assert.True(ledger.TryGetSourceCommit(coin, out IncomeCommit stored));
            Assert.Equal(1UL, stored.CommitSeq);
            // An amount of 0 is refused too.
            Assert.False(ledger.TryCommit(0, 2u, 0, new CoinOrigin(ledger.NextSourceEvent(), 0u), 99u, out _));

            // A player joining later starts at the branch total and shares later coins; a rejoin keeps its total.
            Assert.True(ledger.AuthorizeJoiner(late, out long baseline, out _));
            Assert.Equal(5L, baseline);
            // The next coin becomes commit 2, since the refused attempts used no commit numbers,
            // and it raises both players' totals from 5 to 8.
            Assert.True(ledger.TryCommit(3, 3u, 1, new CoinOrigin(ledger.NextSourceEvent(), 0u), 98u, out commit));
            Assert.Equal(2UL, commit.CommitSeq);
            ledger.TryGet(host, out long hostTotal, out _, out _);
            ledger.TryGet(late, out long lateTotal, out _, out _);
            Assert.Equal(8L, hostTotal);
            Assert.Equal(8L, lateTotal);
            // Authorizing the late player again keeps its total at 8 instead of resetting it.
            Assert.True(ledger.AuthorizeJoiner(late, out _, out _));
            ledger.TryGet(late, out lateTotal, out _, out _);
            Assert.Equal(8L, lateTotal);
            // Two more joiners are accepted and the next is refused, so this ledger takes four
            // players.
            Assert.True(ledger.AuthorizeJoiner(Guid.NewGuid(), out _, out _));
            Assert.True(ledger.AuthorizeJoiner(Guid.NewGuid(), out _, out _));
            Assert.False(ledger.AuthorizeJoiner(Guid.NewGuid(), out _, out _));
        }

        [Fact]
        public void AHostRemembersTheFirstAnswerToEachCoinClaimUntilTheClaimantRejoins() {
            var registry = new CoinClaimRegistry();
            // A claim id built from slot 2 and 5; rebinding slot 2 below clears it.
            uint claim = CoinClaimIdNamespace.Compose(2, 5);
            var accepted = new CoinClaimResult { ClaimId = claim, CoinId = 9, Outcome = CoinClaimOutcome.Accepted, ResultRevision = 3 };
            // The first result for a claim is recorded: true, and not a duplicate.
            Assert.True(registry.RecordOrAnswer(accepted, out _, out bool duplicate));
            Assert.False(duplicate);

            // A retried claim is answered with the stored result, even when it now names another coin.
            var retry = new CoinClaimResult { ClaimId = claim, CoinId = 9, Outcome = CoinClaimOutcome.Rejected };
            // A retry is not recorded; it is marked as a duplicate and answered with the stored
            // Accepted result.
            Assert.False(registry.RecordOrAnswer(retry, out CoinClaimResult answer, out duplicate));
            Assert.True(duplicate);
            Assert.Equal(CoinClaimOutcome.Accepted, answer.Outcome);
            // A retry naming coin 10 is still answered with coin 9, and the mismatch counts as one
            // conflict.
            retry.CoinId = 10;
            registry.RecordOrAnswer(retry, out answer, out _);
            Assert.Equal(9u, answer.CoinId);
            Assert.Equal(1L, registry.Conflicts);
            // This bare result for slot 1 is not recorded.
            Assert.False(registry.RecordOrAnswer(new CoinClaimResult { ClaimId = CoinClaimIdNamespace.Compose(1, 1), CoinId = 4 }, out _, out _));

            // A new incarnation of slot 2 forgets slot 2's answers only.
            uint other = CoinClaimIdNamespace.Compose(1, 7);
            registry.RecordOrAnswer(new CoinClaimResult { ClaimId = other, CoinId = 4, Outcome = CoinClaimOutcome.Accepted }, out _, out _);
            // Binding a new incarnation to slot 2 drops slot 2's claim but keeps slot 1's.
            registry.BindIncarnation(2, Guid.NewGuid());
            Assert.False(registry.TryGet(claim, out _));
            Assert.True(registry.TryGet(other, out _));
        }

        [Fact]
        public void PersonalCoinsCarryTheirOwnerAndAreCreditedOncePerBranch() {
            // Encoding slot 2 with 0x01000005 keeps only the sequence bits: masked, the ordinal
            // gives 5, and the owner reads back as 2. Slot 15 round-trips, and a plain 5 has no
            // owner (-1).
            uint ordinal = PersonalCoinRules.EncodePersonalOrdinal(2, 0x01000005u);
            Assert.True(PersonalCoinRules.IsPersonalOrdinal(ordinal));
            Assert.Equal(2, PersonalCoinRules.PersonalOwnerSlot(ordinal));
            Assert.Equal(5u, ordinal & PersonalCoinRules.SequenceMask);
            Assert.Equal(15, PersonalCoinRules.PersonalOwnerSlot(PersonalCoinRules.EncodePersonalOrdinal(15, 1)));
            Assert.Equal(-1, PersonalCoinRules.PersonalOwnerSlot(5u));

            Guid branch = Guid.NewGuid();
            // A credit packet from owner 2 collected by 1 reads back field for field, except the
            // amount: 20000 comes back as 10000.
            byte[] packet = PersonalCoinRules.BuildPacket(0x4D475445u, 3, PersonalCoinRules.SubTypeCredit, 2, 1, branch, 77u, 4u, 20000);
            Assert.True(PersonalCoinRules.TryRead(packet, 3, out byte sub, out byte owner, out byte collector, out Guid read,
                out uint coin, out uint revision, out int amount));
            Assert.Equal(new object[] { PersonalCoinRules.SubTypeCredit, (byte)2, (byte)1, branch, 77u, 4u, 10000 },
                new object[] { sub, owner, collector, read, coin, revision, amount });
            // The read fails under revision 4, or with byte 7 set to 16.
            Assert.False(PersonalCoinRules.TryRead(packet, 4, out _, out _, out _, out _, out _, out _, out _));
            packet[7] = 16;
            Assert.False(PersonalCoinRules.TryRead(packet, 3, out _, out _, out _, out _, out _, out _, out _));

            // One credit per branch: a third argument of 1, or differing first and second
            // branches, is refused. The matching claim succeeds once, a repeat is refused, and
            // under a new branch the same coin can be credited again.
            var dedup = new PersonalCoinCreditDedup();
            Assert.False(dedup.TryClaimCredit(branch, branch, 1, 2, 77u, 5));
            Assert.False(dedup.TryClaimCredit(Guid.NewGuid(), branch, 2, 2, 77u, 5));
            Assert.True(dedup.TryClaimCredit(branch, branch, 2, 2, 77u, 5));
            Assert.False(dedup.TryClaimCredit(branch, branch, 2, 2, 77u, 5));
            Guid next = Guid.NewGuid();
            Assert.True(dedup.TryClaimCredit(next, next, 2, 2, 77u, 5));
        }

        // ---- Rules: NPC trades ----

        private static NpcTrade Trade(int paid) {
            // A committed trade with a reward and a three-byte result, plus the given number of
            // payments, each marked paid locally and by the host, and authorized.
            var trade = new NpcTrade { id = Guid.NewGuid(), host = Guid.NewGuid(), branch = Guid.NewGuid(), participant = Guid.NewGuid(),
                service = Guid.NewGuid(), epoch = 3, floor = 2, kind = 3, x = 1.5f, y = -2f, rewardX = 4f, rewardY = 5f,
                pickupId = 41, result = new byte[] { 1, 2, 3 }, claim = NpcTradeClaim.Committed };
            for (int i = 0; i < paid; i++)
                trade.payments.Add(new NpcTradePayment { id = Guid.NewGuid(), inventoryIndex = i, equipment = new byte[] { 9, 8 },
                    stage = NpcTradePaymentStage.Paid, local = NpcTradeLocalPayment.Paid, authorized = true });
            return trade;
        }

        [Fact]
        public void AnNpcTradeJournalReadsBackWhatItWroteAndRefusesUnpaidResults() {
            NpcTrade trade = Trade(1);
            // Encode, Decode, then Encode again must give the same bytes.
            byte[] bytes = NpcTradeCodec.Encode(new List<NpcTrade> { trade });
            NpcTrade back = NpcTradeCodec.Decode(bytes)[0];
            Assert.True(NpcTradeCodec.SameIdentity(trade, back));
            Assert.Equal(new object[] { 41, 4f, 5f, NpcTradeClaim.Committed, trade.payments[0].id, NpcTradePaymentStage.Paid },
                new object[] { back.pickupId, back.rewardX, back.rewardY, back.claim, back.payments[0].id, back.payments[0].stage });
            Assert.True(NpcTradeCodec.Same(trade.result, back.result));
            Assert.Equal(bytes, NpcTradeCodec.Encode(new List<NpcTrade> { back }));

            // A result whose recipe is not paid, or bytes trailing the journal, are refused.
            Assert.Throws<InvalidDataException>(() => NpcTradeCodec.Encode(new List<NpcTrade> { Trade(2) }));
            // One extra zero byte after a valid journal is enough to make Decode refuse it.
            byte[] longer = new byte[bytes.Length + 1];
            bytes.CopyTo(longer, 0);
            Assert.Throws<InvalidDataException>(() => NpcTradeCodec.Decode(longer));
        }

        /// <summary>
        /// The host's NPC journal (the contribution ledger) is written again on every change to a contribution: a debit
        /// seen removed is written again as removed, and a journal that would forget it (back to the debit not yet
        /// seen) is refused.
        /// </summary>
        [Fact]
        public void TheHostNpcJournalKeepsARemovedDebitAndRefusesToForgetIt() {
            InRun();
            Type plugin = typeof(EtgMultiplayerPlugin);
            Type recordType = plugin.GetNestedType("NpcContribution", BindingFlags.NonPublic);
            Func<string, MethodInfo> method = name => plugin.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
            // The contribution's gun as the journal saves the host's inventory, the first of its guns.
            object inventory = method("CaptureRecoveryInventory").Invoke(null, new object[] { game.Player });
            object record = Activator.CreateInstance(recordType);
            uint epoch = (uint)game.Field("sessionEpoch");
            // The record is filled through reflection with the session's participant, epoch and
            // floor, a Curse service, no inventory index, and a debit already seen as Removed.
            foreach (var field in new Dictionary<string, object> {
                { "id", Guid.NewGuid() }, { "participant", game.Field("participantId") }, { "epoch", epoch }, { "originEpoch", epoch },
                { "floor", game.Field("hostFloorCounter") }, { "service", (byte)NpcService.Curse }, { "inventoryIndex", -1 },
                { "debit", Enum.Parse(plugin.GetNestedType("NpcDebitEvidence", BindingFlags.NonPublic), "Removed") },
                { "equipment", ((IList)Member(inventory, "guns"))[0] } })
                recordType.GetField(field.Key).SetValue(record, field.Value);
            var records = (IList)game.Field("npcContributions");
            // The journal path comes from the participant, the branch and the epoch, so finally
            // can delete exactly this file.
            string path = (string)game.Call("NpcHostJournalPath", game.Field("participantId"), game.Call("CurrentBranchId"), epoch);
            records.Add(record);
            try {
                // Persisting the same state a second time must also succeed: a successor that
                // loses nothing is accepted.
                Assert.True((bool)game.Call("PersistNpcContributionState"), game.LogText);
                Assert.True((bool)game.Call("PersistNpcContributionState"), game.LogText);
                byte[] written = (byte[])method("ReadRecoveryFile").Invoke(null, new object[] { path, (byte)4 });
                // Each call decodes the written bytes afresh, so the altered copy and the one it
                // is checked against are separate objects.
                Func<object> read = () => method("DecodeNpcHostJournal").Invoke(null, new object[] { written });
                object forgetting = read();
                object forgotten = ((IList)Member(forgetting, "records"))[0];
                // The copy's debit goes back from Removed to Prepared, the evidence the journal
                // must not forget.
                recordType.GetField("debit").SetValue(forgotten, Enum.Parse(recordType.GetField("debit").FieldType, "Prepared"));
                // ValidateNpcHostSuccessor takes the current journal first and its successor
                // second; reflection wraps the refusal in a TargetInvocationException, and its
                // message is on the inner exception.
                var refused = Assert.Throws<TargetInvocationException>(() => method("ValidateNpcHostSuccessor").Invoke(null, new[] { read(), forgetting }));
                Assert.Equal("NPC host journal would lose existing evidence; preserved.", refused.InnerException.Message);
            } finally {
                // The record is removed from the live list and the journal file deleted, so later
                // facts start without them.
                records.Remove(record);
                File.Delete(path);
            }
        }

        // ---- Rules: vitals and stats codecs ----

        [Fact]
        public void EquipmentTextIsPagedAndEachPageReadsBack() {
            // This 47-character list takes two pages.
            string text = "1,22,333,4444,55555,6,77,888,9999,10000,11,12,13";
            int pages = VitalsEquipmentWire.PageCount(text);
            Assert.Equal(2, pages);
            var read = "";
            for (int page = 0; page < pages; page++) {
                // Each page is written into a 60-byte packet from offset 12 and read from the same
                // offset; each read gives the revision, the full text length and its own index.
                byte[] packet = new byte[60];
                VitalsEquipmentWire.Write(packet, 12, text, 7u, page);
                VitalsEquipmentWire.Page back = VitalsEquipmentWire.Read(packet, 12);
                Assert.Equal(new object[] { 7u, text.Length, page }, new object[] { back.revision, back.length, back.index });
                // Concatenating the pages in order rebuilds the original text.
                read += back.text;
            }
            Assert.Equal(text, read);

            // Text other than digits and commas, or a page past the end, is refused.
            byte[] bad = new byte[48];
            // A letter among the digits makes the read return null.
            VitalsEquipmentWire.Write(bad, 0, "12,x4", 1u, 0);
            Assert.Null(VitalsEquipmentWire.Read(bad, 0));
            VitalsEquipmentWire.Write(bad, 0, "12", 1u, 0);
            // Writing int 1 over bytes 8 to 11 of a one-page text makes the read return null.
            Array.Copy(BitConverter.GetBytes(1), 0, bad, 8, 4);
            Assert.Null(VitalsEquipmentWire.Read(bad, 0));
        }

        [Fact]
        public void PlayerStatsReadBackAndBadReportsOrSnapshotsAreRefused() {
            float[] values = new float[PlayerStatsWire.StatCount];
            // Each value is its index times 0.5, except index 3, which is NaN.
            for (int i = 0; i < values.Length; i++) values[i] = i * 0.5f;
            values[3] = float.NaN;
            byte[] report = PlayerStatsWire.Build(0x4D475445u, 2, values, 9);
            Assert.True(PlayerStatsWire.Read(report, 9, out int slot, out float[] back));
            Assert.Equal(2, slot);
            // The NaN comes back as 1, not 1.5, while index 20 keeps 10 (20 × 0.5).
            Assert.Equal(1f, back[3]);
            Assert.Equal(10f, back[20]);
            // Revision 8 is refused, and so is the report with byte 5 changed to 4.
            Assert.False(PlayerStatsWire.Read(report, 8, out _, out _));
            report[5] = 4;
            Assert.False(PlayerStatsWire.Validate(report, 9));

            // A snapshot with rows for slots 0 and 2 reads back with revision 41 and those two
            // keys in order.
            byte[] snapshot = PlayerStatsWire.BuildSnapshot(0x4D475445u, 41u, 9, new[] { 0, 2 }, new[] { values, values }, 2);
            var rows = new Dictionary<int, float[]>();
            Assert.True(PlayerStatsWire.ReadSnapshot(snapshot, 9, out uint revision, rows));
            Assert.Equal(41u, revision);
            Assert.Equal(new[] { 0, 2 }, new List<int>(rows.Keys).ToArray());
            // Two rows for the same slot make BuildSnapshot return null.
            Assert.Null(PlayerStatsWire.BuildSnapshot(0x4D475445u, 41u, 9, new[] { 1, 1 }, new[] { values, values }, 2));
            // Zeroing the first byte of the second row makes the snapshot unreadable.
            snapshot[PlayerStatsWire.SnapshotHeaderSize + PlayerStatsWire.RowSize] = 0;
            Assert.False(PlayerStatsWire.ReadSnapshot(snapshot, 9, out _, rows));
        }

        // ---- Rules: the Jammed, rolled by the host from the party's mean curse ----

        [Fact]
        public void TheJammedChanceFollowsTheCurseAndItsAssignmentsAndSetsKeepTheirShape() {
            // Chance by curse, outside and inside boss rooms: 0 at curse 0, rising to 0.50 at 12,
            // or 0.50 at 10 for bosses.
            Assert.Equal(new[] { 0f, 0.01f, 0.02f, 0.05f, 0.10f, 0.25f, 0.50f },
                new[] { 0, 2, 3, 6, 8, 9, 12 }.Select(curse => JammedRules.ChanceForCurse(curse, false)).ToArray());
            Assert.Equal(new[] { 0f, 0.20f, 0.30f, 0.50f },
                new[] { 6, 7, 9, 10 }.Select(curse => JammedRules.ChanceForCurse(curse, true)).ToArray());
            // Health after Jamming: 20 becomes 80, 60 becomes 175, and a boss's 500 becomes 700.
            Assert.Equal(80f, JammedRules.ExpectedHealthAfter(false, 20f, 1f));
            Assert.Equal(175f, JammedRules.ExpectedHealthAfter(false, 60f, 1f));
            Assert.Equal(700f, JammedRules.ExpectedHealthAfter(true, 500f, 1f));

            byte[] assign = JammedRules.BuildAssignPacket(3, 9u, 2, 70001, true, false, true, 4.5f, 0.01f, 20f, 80f);
            Assert.True(JammedRules.IsAssignShape(assign, 255));
            // Only the low 16 bits of the enemy id travel: 70001 & 0xFFFF = 4465.
            Assert.Equal(70001 & 0xFFFF, BitConverter.ToUInt16(assign, 8));
            // The three flag arguments true, false, true come out as Jammed | Forced in byte 6.
            Assert.Equal(JammedRules.FlagJammed | JammedRules.FlagForced, assign[6]);
            // Any bit outside the known flags, here 8, breaks the shape, as does a first argument
            // of 0.
            assign[6] |= 8;
            Assert.False(JammedRules.IsAssignShape(assign, 255));
            Assert.False(JammedRules.IsAssignShape(JammedRules.BuildAssignPacket(0, 9u, 2, 1, true, false, false, 4.5f, 0.01f, 20f, 80f), 255));

            var ids = Enumerable.Range(1, 50).ToList();
            // Fifty ids with these arguments give a count of 49 at StateHeader, followed by a
            // FlagJammed entry.
            byte[] state = JammedRules.BuildStatePacket(3, 9u, ids, null, 1, 2, 48, 2);
            Assert.True(JammedRules.IsStateShape(state, 255));
            Assert.Equal(49, BitConverter.ToUInt16(state, JammedRules.StateHeader));
            Assert.Equal(JammedRules.FlagJammed, state[JammedRules.StateHeader + 2]);
            // Changing either argument pair makes a packet the shape check refuses.
            Assert.False(JammedRules.IsStateShape(JammedRules.BuildStatePacket(3, 9u, ids, null, 2, 2, 48, 2), 255));
            Assert.False(JammedRules.IsStateShape(JammedRules.BuildStatePacket(3, 9u, ids, null, 0, 1, 0, 49), 255));
        }

        // ---- Job 17: an NPC's machine begins an unlocked conversation with the host's free player in the run ----

        [Fact]
        public void AnNpcBeginsAConversationWithTheFreePlayerUnderTheConversationLock() {
            InRun();
            var talker = new GameObject("conversation-npc");
            talker.transform.position = game.Player.transform.position;
            var npc = talker.AddComponent<TalkDoerLite>();
            var machine = talker.AddComponent<PlayMakerFSM>();
            var locks = (IDictionary)game.Field("npcConversationLocks");
            try {
                // A single Talk state whose only action is BeginConversation; entering it must put
                // this NPC under a conversation lock.
                machine.Fsm.States = new[] { new HutongGames.PlayMaker.FsmState(machine.Fsm) { Name = "Talk",
                    Actions = new HutongGames.PlayMaker.FsmStateAction[] { new HutongGames.PlayMaker.Actions.BeginConversation() } } };
                // Init and Start come before SetState so that the FSM is running when Talk is
                // entered.
                machine.Fsm.Init(machine);
                machine.Fsm.Start();
                machine.Fsm.SetState("Talk");
                Assert.True(locks.Contains(npc));
            } finally {
                // The conversation may have set talk partner, input override, hidden UI and manual
                // camera on the host; finally undoes each of them, then destroys the NPC.
                locks.Remove(npc);
                npc.TalkingPlayer = null;
                game.Player.TalkPartner = null;
                game.Player.IsTalking = false;
                game.Player.ClearInputOverride("conversation");
                if (GameUIRoot.Instance != null) {
                    GameUIRoot.Instance.ShowCoreUI("conversation");
                    GameUIRoot.Instance.ToggleLowerPanels(true, false, "conversation");
                }
                if (GameManager.Instance.MainCameraController != null) GameManager.Instance.MainCameraController.SetManualControl(false);
                UnityEngine.Object.Destroy(talker);
            }
        }
    }
}
