/*
 * Checks that the host keeps the client in step for breakables, companions, gun sounds and
 * shrines, and checks the rule and codec classes those features rest on. Tests that need a game
 * call InRun first, so the host session has started and the client has reached the castle floor.
 * They then reach the plugin's private fields and methods through reflection. The InProcessGame
 * fixture is shared by every test in the collection, so each test puts back in a finally block the
 * fields, flags, dictionary entries and objects it touched. Ledger, packet and record tests build
 * their own ShrineUseLedger or byte arrays and need no running game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Jobs 20 to 22 on the in-process host with the client process in slot 1: a breakable damaged and broken
    // (hooks on MajorBreakable.ApplyDamage and Break), a companion the host's player gains (the per-frame companion
    // channel), the host player's gun sound and a shrine used by the host (hook on ShrineController.DoShrineEffect);
    // then the rules those jobs
    // rest on: the shrine ledger, the shrine, heart-storage and companion codecs, the run-stats record and the
    // past duel.
    [Collection("InProcessGame")]
    public class EnvironmentItemsDeathTests {
        /// <summary>
        /// Used for private instance members: the DoShrineEffect hook and the plugin fields the
        /// tests save and restore.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly InProcessGame game;
        public EnvironmentItemsDeathTests(InProcessGame game) { this.game = game; }

        /// <summary>
        /// Looks up a static non-public method of EtgMultiplayerPlugin by name and invokes it. A
        /// wrong name gives null and then a NullReferenceException, and an overloaded name gives an
        /// AmbiguousMatchException. Anything the method throws arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        private static object CallStatic(string name, params object[] args) =>
            typeof(EtgMultiplayerPlugin).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        /// <summary>
        /// GetField(name) with default binding sees only public fields, so Get and Set reach the
        /// nested types only through their public fields; an unknown name ends in a
        /// NullReferenceException.
        /// </summary>
        private static object Get(object target, string name) => target.GetType().GetField(name).GetValue(target);
        private static void Set(object target, string name, object value) => target.GetType().GetField(name).SetValue(target, value);

        // The run the lobby would start (as PlayersEnemiesTests starts it): the host in session with the client
        // following it onto the first floor.
        private HostRun InRun() {
            HostRun client = game.HostWithClient();
            // The fixture is shared, so only the first caller starts the session; later callers go
            // straight to the wait below.
            if (!(bool)game.Field("sessionStarted")) {
                // The floors go in before StartSession and only into an empty list, so the foyer
                // is index 0 and the castle index 1, and a repeated call adds no duplicates.
                if (GameManager.Instance.dungeonFloors.Count == 0) {
                    GameManager.Instance.dungeonFloors.Add(new GameLevelDefinition { dungeonSceneName = "tt_foyer", dungeonPrefabPath = "Base_Foyer" });
                    GameManager.Instance.dungeonFloors.Add(new GameLevelDefinition { dungeonSceneName = "tt_castle", dungeonPrefabPath = "Base_Castle" });
                }
                game.Call("StartSession", false);
            }
            // Descriptor 1 names tt_castle, the second definition added above, so this waits for
            // the client to be on the floor after the foyer; on time-out both logs form the
            // failure message.
            Assert.True(game.RunUntil(() => client.LogText.Contains("floor descriptor 1 destination=tt_castle"), 20000), game.LogText + client.LogText);
            return client;
        }

        // Job 20.
        [Fact]
        public void ABreakableDamagedOnTheHostIsPublishedWithItsHitPointsThenAsDestroyed() {
            InRun();
            var body = new GameObject("test-barrel");
            body.transform.position = new Vector3(5f, 7f, 0f);
            MajorBreakable barrel = body.AddComponent<MajorBreakable>();
            barrel.HitPoints = 10f;
            // The key comes from kind 2 and the barrel, and environmentStates is indexed by that
            // same key; the state read back must carry kind 2 as well.
            int id = (int)CallStatic("EnvironmentId", (byte)2, barrel);
            var states = (IDictionary)game.Field("environmentStates");
            try {
                // First hit: 10 minus 4 leaves 6 hit points and the barrel standing; the revision
                // is saved so the break can be compared with it.
                barrel.ApplyDamage(4f, Vector2.right, false);
                object state = states[id];
                Assert.NotNull(state);
                Assert.Equal((byte)2, Get(state, "kind"));
                Assert.Equal(6f, Get(state, "hitPoints"));
                Assert.False((bool)Get(state, "destroyed"));
                uint standing = (uint)Get(state, "revision");

                // The second hit of 10 exceeds the remaining 6, so the barrel breaks, and the
                // state must advance by exactly one revision with lastStatus 1.
                barrel.ApplyDamage(10f, Vector2.right, false);
                Assert.True(barrel.IsDestroyed);
                Assert.True((bool)Get(state, "destroyed"));
                Assert.Equal(standing + 1, (uint)Get(state, "revision"));
                Assert.Equal((byte)1, Get(state, "lastStatus"));
            } finally {
                // The fixture outlives this test, so the entry is removed and the body destroyed
                // even when an assertion fails.
                states.Remove(id);
                UnityEngine.Object.Destroy(body);
            }
        }

        // Job 21.
        [Fact]
        public void ACompanionOfTheHostsPlayerIsAnnouncedToTheClientAndEndedThereWhenItLeaves() {
            HostRun client = InRun();
            const string guid = "00000000000000000000000000000001";
            GameObject body = UnityEngine.Object.Instantiate(EnemyDatabase.GetOrLoadByGuid(guid).gameObject, new Vector3(14f, 15f, 0f), Quaternion.identity);
            AIActor pet = body.GetComponent<AIActor>();
            // Nothing is sent by hand: adding the actor to the host player's companions is all the
            // per-frame channel gets to go on.
            game.Player.companions.Add(pet);
            try {
                Match spawned = null;
                // The lambda stores every attempt's match in spawned, so once RunUntil succeeds it
                // holds the line whose first group is the companion key.
                Assert.True(game.RunUntil(() => (spawned = Regex.Match(game.LogText, @"COMPANION: key=(\d+) kind=actor id=" + guid + " owner=0 spawned=1")).Success, 5000), game.LogText);
                // The client makes its copy from the same database entry.
                string copy = "EtgmCompanion_0_" + spawned.Groups[1].Value;
                // The name joins owner slot 0 with the key captured above, so this wait passes
                // only for the object made from that announcement.
                Assert.True(game.RunUntil(() => client.Find(copy).Contains(" at "), 10000), client.Find(copy) + client.LogText);
                Assert.DoesNotContain("COMPANION: identity unresolved actor:" + guid, client.LogText);

                game.Player.companions.Remove(pet);
                // Removing the actor ends the companion. The end line reports id=actor instead of
                // the guid, spawned=0, and the position the body was instantiated at, 14 by 15,
                // printed to two decimals.
                string ended = "COMPANION: key=" + spawned.Groups[1].Value + " kind=actor id=actor owner=0 spawned=0 ";
                // Splitting on newlines makes both parts match within one line, not anywhere in
                // the log.
                Assert.True(game.RunUntil(() => client.LogText.Split('\n').Any(line => line.Contains(ended) && line.Contains("pos=(14.00,15.00)")), 10000), client.LogText);
            } finally {
                // List.Remove returns false when the actor is already gone, so this second removal
                // is harmless after the one in the try block.
                game.Player.companions.Remove(pet);
                UnityEngine.Object.Destroy(body);
            }
        }

        // Job 21: a sound of the gun the host's player holds (the hook on AkSoundEngine.PostEvent) is played on the
        // client.
        [Fact]
        public void TheHostPlayersGunSoundIsPlayedOnTheClient() {
            HostRun client = InRun();
            Gun gun = game.Player.CurrentGun;
            // The event is posted on the gun's object, so the test first makes sure that gun
            // belongs to the host's player.
            Assert.Same(game.Player, gun.CurrentOwner);
            // The trailing space keeps a longer event name with the same start from matching.
            string played = "[audio] client post name=Play_WPN_etgm_test_01 ";
            // Posting inside the predicate repeats the event on every attempt and then runs 30
            // frames. A post made before the client listens is therefore tried again until the
            // client logs it or the limit passes.
            Assert.True(game.RunUntil(() => {
                AkSoundEngine.PostEvent("Play_WPN_etgm_test_01", gun.gameObject);
                game.RunFrames(30);
                return client.LogText.Contains(played);
            }, 30000), game.LogText + client.LogText);
        }

        // Job 22.
        [Fact]
        public void AShrineUsedByTheHostIsGrantedOnceInTheLedgerAndSpentAfter() {
            InRun();
            var body = new GameObject("test-shrine");
            body.transform.position = new Vector3(8.5f, 9f, 0f);
            ShrineController shrine = body.AddComponent<ShrineController>();
            // ShrineIdOf gives the key the ledger keeps for this shrine, so the checks below read
            // this shrine's entry.
            int id = (int)CallStatic("ShrineIdOf", shrine);
            var ledger = (ShrineUseLedger)game.Field("shrineLedger");
            // DoShrineEffect is private, so the hook is reached by invoking it through reflection
            // with the host player.
            MethodInfo effect = typeof(ShrineController).GetMethod("DoShrineEffect", Private);
            try {
                // The ledger lives in the shared fixture, so the counters are compared with what
                // earlier tests left.
                long grants = ledger.Grants, spends = ledger.Spends;
                // The first use is one grant: the shrine is spent, owner slot 0 and a use count of
                // 1 are recorded, and shrineNativeInvocation is null once the call returns.
                effect.Invoke(shrine, new object[] { game.Player });
                Assert.Equal(grants + 1, ledger.Grants);
                Assert.True(ledger.IsSpent(id));
                Assert.Equal(0, ledger.OwnerOf(id));
                Assert.Equal(1, ledger.UseCountOf(id));
                Assert.Null(game.Field("shrineNativeInvocation"));

                // A second use of the spent shrine counts as a spend, not a grant, and the use
                // count stays at 1.
                effect.Invoke(shrine, new object[] { game.Player });
                Assert.Equal(spends + 1, ledger.Spends);
                Assert.Equal(1, ledger.UseCountOf(id));
            } finally {
                UnityEngine.Object.Destroy(body);
            }
        }

        [Fact]
        public void TheHostFallingWhileTheClientStandsIsNoWipe() {
            InRun();
            // Waits until the slot summary shows slots 0 and 1 both up and alive; CoopTeamWiped
            // with 0 must then answer false.
            Assert.True(game.RunUntil(() => ((string)game.Call("CoopSlotSummary")).StartsWith("0:upalive,1:upalive,"), 5000), (string)game.Call("CoopSlotSummary"));
            Assert.False((bool)game.Call("CoopTeamWiped", 0));
        }

        // The hooks on Dungeon.AddRuntimeRoomCluster move a cluster only while a rat trapdoor replay places the
        // rat's rooms; any other cluster goes beside the floor as the game puts it.
        [Fact]
        public void ARuntimeRoomClusterGoesBesideTheFloorWhileNoTrapdoorReplayRuns() {
            // A 32 by 32 grid of empty cells gives the dungeon a known width of 32 before the
            // cluster is added.
            var cells = new Dungeonator.CellData[32][];
            for (int x = 0; x < cells.Length; x++) cells[x] = new Dungeonator.CellData[32];
            var dungeon = new GameObject("test-dungeon").AddComponent<Dungeonator.Dungeon>();
            dungeon.data = new Dungeonator.DungeonData(cells);
            try {
                // One 8 by 6 room at offset (0, 0). With no trapdoor replay running it lands at x
                // 32, just past the old width, and the data widens to 32 + 8 = 40.
                var rooms = dungeon.AddRuntimeRoomCluster(new List<PrototypeDungeonRoom> { new PrototypeDungeonRoom { Width = 8, Height = 6 } },
                    new List<IntVector2> { new IntVector2(0, 0) });
                Assert.Equal(32, rooms[0].area.basePosition.x);
                Assert.Equal(40, dungeon.data.Width);
            } finally {
                UnityEngine.Object.Destroy(dungeon.gameObject);
            }
        }

        /// <summary>
        /// Every request targets shrine 41, carries the nonzero binding 9 and is known and in
        /// range, so a refusal in a test comes only from the field that test changes.
        /// </summary>
        private static ShrineUseRequest Use(int slot, uint txn, ShrineUseKind kind = ShrineUseKind.Consumption, int donation = 0, bool reusable = false) =>
            new ShrineUseRequest { shrineId = 41, txn = txn, requesterSlot = slot, requesterBinding = 9, kind = kind, known = true,
                inRange = true, reusable = reusable, donationSlot = donation };

        [Fact]
        public void TheShrineLedgerLetsTheFirstClaimWinGrantsOncePerTransactionAndClearsSpendsPerFloor() {
            var ledger = new ShrineUseLedger();
            // Slot 1 with transaction 5 takes the reservation, and slot 2's claim with transaction
            // 6 then loses to it.
            Assert.Equal(ShrineVerdict.Reserved, ledger.Decide(Use(1, 5)).verdict);
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(Use(2, 6)).verdict);       // reserved by slot 1
            // Repeating slot 1's transaction 5 is flagged as a duplicate and gets back the same
            // Reserved verdict, not a new decision.
            ShrineDecision again = ledger.Decide(Use(1, 5));
            Assert.True(again.duplicate);
            Assert.Equal(ShrineVerdict.Reserved, again.verdict);

            // The outcome request on the reserved transaction is the one grant; repeating it is
            // again only a duplicate.
            ShrineDecision granted = ledger.Decide(Use(1, 5, ShrineUseKind.OutcomeRequest));
            Assert.Equal(ShrineVerdict.Granted, granted.verdict);
            Assert.Equal(0x80, granted.stateFlags);                                        // spent on its first grant
            Assert.True(ledger.Decide(Use(1, 5, ShrineUseKind.OutcomeRequest)).duplicate);
            // After the grant, a new claim by slot 2 sees Spent, while owner and use count still
            // record slot 1's single use.
            ShrineDecision late = ledger.Decide(Use(2, 7));
            Assert.Equal(ShrineVerdict.Spent, late.verdict);
            Assert.Equal(1, ledger.OwnerOf(41));
            Assert.Equal(1, ledger.UseCountOf(41));

            // ClearFloor frees spent shrines but keeps use counts, so slot 2 can now reserve with
            // transaction 7, which was refused as Spent before.
            ledger.ClearFloor();
            Assert.False(ledger.IsSpent(41));
            Assert.Equal(1, ledger.UseCountOf(41));                                        // counts last the run
            Assert.Equal(ShrineVerdict.Reserved, ledger.Decide(Use(2, 7)).verdict);
        }

        [Fact]
        public void TheShrineLedgerRefusesMalformedRequestsAndACancelFreesTheReservation() {
            var ledger = new ShrineUseLedger();
            ShrineUseRequest noBinding = Use(1, 5);
            noBinding.requesterBinding = 0;
            // Each of these five requests is refused before any reservation: binding 0,
            // transaction 0, requester slot 4, a relay kind and an out-of-range use. The shrine
            // therefore stays free for transaction 9.
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(noBinding).verdict);
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(Use(1, 0)).verdict);
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(Use(4, 5)).verdict);
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(Use(1, 5, ShrineUseKind.OutcomeRelay)).verdict);
            ShrineUseRequest away = Use(1, 8);
            away.inRange = false;
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(away).verdict);

            Assert.Equal(ShrineVerdict.Reserved, ledger.Decide(Use(1, 9)).verdict);
            // A chest outcome needs a world-object benefit or a host roll on the request.
            ShrineUseRequest chest = Use(1, 9, ShrineUseKind.OutcomeRequest);
            chest.outcome = ShrineOutcome.RewardChest;
            // After the chest outcome is refused, a cancel and a plain outcome request for
            // transaction 9 are refused too, and slot 2 reserves with transaction 10. The
            // reservation of transaction 9 therefore no longer holds.
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(chest).verdict);
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(Use(1, 9, ShrineUseKind.Cancel)).verdict);
            Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(Use(1, 9, ShrineUseKind.OutcomeRequest)).verdict);
            Assert.Equal(ShrineVerdict.Reserved, ledger.Decide(Use(2, 10)).verdict);
        }

        [Fact]
        public void BeholsterOfferingsSpendTheShrineWhenAllSixSlotsHaveOfferedAndTheMetaCarriesTheUses() {
            var ledger = new ShrineUseLedger();
            // Requester slot 0 offers on behalf of slots 1 to 6 on a reusable shrine, each with
            // its own transaction, 100 + slot.
            for (int slot = 1; slot <= 6; slot++) {
                uint txn = (uint)(100 + slot);
                Assert.Equal(ShrineVerdict.Reserved, ledger.Decide(Use(0, txn, donation: slot, reusable: true)).verdict);
                ShrineDecision granted = ledger.Decide(Use(0, txn, ShrineUseKind.OutcomeRequest, slot, true));
                Assert.Equal(ShrineVerdict.Granted, granted.verdict);
                if (slot < 6) {
                    Assert.False(ledger.IsSpent(41));
                    // Each offering sets one more bit, slot s at bit s − 1, so after slot 3 the
                    // mask is (1 << 3) − 1 = 7.
                    Assert.Equal((1 << slot) - 1, granted.donationMask);
                    // A slot that has offered this round cannot offer again.
                    Assert.Equal(ShrineVerdict.Rejected, ledger.Decide(Use(0, (uint)(200 + slot), donation: slot, reusable: true)).verdict);
                } else {
                    // The sixth offering spends the shrine, clears the mask to 0 and records
                    // completion at revision 6.
                    Assert.True(ledger.IsSpent(41));
                    Assert.Equal(0, granted.donationMask);
                    Assert.Equal(6u, granted.donationCompletedRevision);
                }
            }
            // The captured meta carries the six uses to a fresh ledger but not the spent mark.
            ShrineMeta meta = ledger.CaptureMeta();
            var restored = new ShrineUseLedger();
            restored.RestoreMeta(meta);
            Assert.Equal(6, restored.UseCountOf(41));
            Assert.False(restored.IsSpent(41));
        }

        [Fact]
        public void ShrineUseAndStatePacketsReadBackWhatTheyWriteAndRefuseBrokenShapes() {
            // The arguments are revision 255, sender slot 2, shrine 41, transaction 7, position
            // (3, −4), the decision, flags 2 and binding 9; the tuple below checks that each one
            // reads back.
            byte[] use = ShrineRules.BuildUse(255, 2, 41, 7, 3f, -4f, ShrineRules.UseOutcomeRequested, 2, 9);
            Assert.True(ShrineRules.ReadUse(use, 255, out ShrineUseFields u));
            Assert.Equal(((byte)2, 41, 7u, 3f, -4f, ShrineRules.UseOutcomeRequested, (byte)2, 9u),
                (u.senderSlot, u.shrineId, u.txn, u.x, u.y, u.decision, u.flags, u.requesterBinding));
            Assert.False(ShrineRules.ReadUse(use, 254, out u));                            // other revision
            // This packet differs from the accepted one only by x = 3.5 instead of 3, and that
            // alone fails the shape check.
            Assert.False(ShrineRules.IsUseShape(ShrineRules.BuildUse(255, 2, 41, 7, 3.5f, -4f, ShrineRules.UseOutcomeRequested, 2, 9), 255));
            // An effect request with zero position, flags and binding is refused by the shape
            // check.
            Assert.False(ShrineRules.IsUseShape(ShrineRules.BuildUse(255, 2, 41, 7, 0f, 0f, ShrineRules.UseEffectRequested, 0, 0), 255));

            // Flags 0x80 | 0x20 read back as 0xA0, together with donation mask 3, donation
            // revision 11 and completed revision 10.
            byte[] state = ShrineRules.BuildState(255, 0, 41, ShrineVerdict.Granted, 7, 2, 0x80 | 0x20, 9, 3, 11, 10);
            Assert.True(ShrineRules.ReadState(state, 255, out ShrineStateFields s));
            Assert.Equal((41, ShrineVerdict.Granted, 7u, (byte)2, 9u, (byte)0xA0, (byte)3, 11u, 10u),
                (s.shrineId, s.verdict, s.txn, s.requesterSlot, s.requesterBinding, s.flags, s.donationMask, s.donationRevision, s.donationCompletedRevision));
            // A reserved verdict carries no flags; an outcome needs relay pending.
            Assert.False(ShrineRules.IsStateShape(ShrineRules.BuildState(255, 0, 41, ShrineVerdict.Reserved, 7, 2, 0x80, 9), 255));
            // A Granted state with only flag 0x01 set is refused as well.
            Assert.False(ShrineRules.IsStateShape(ShrineRules.BuildState(255, 0, 41, ShrineVerdict.Granted, 7, 2, 0x01, 9), 255));
        }

        [Fact]
        public void HeartStoragePacketsReadBackWhatTheyWriteAndASingleSlotLeavesTheOthers() {
            const byte Rev = 255;
            // Four slots are given as values {2, 0, 300, 1} with no slot list. The value 300 reads
            // back as 255, and revision 7 and the full mark come back too.
            byte[] table = EtgMultiplayerHeartStorageWire.BuildStorage(Rev, 7, 4, null, new[] { 2, 0, 300, 1 }, true);
            int[] slots = new int[4];
            Assert.True(EtgMultiplayerHeartStorageWire.ReadStorage(table, Rev, slots, out uint revision, out bool full));
            Assert.Equal(new[] { 2, 0, 255, 1 }, slots);
            Assert.Equal(7u, revision);
            Assert.True(full);
            // The same array is reused, so the single-slot packet at revision 8 sets slot 1 to 4
            // and leaves the other three as read before; the result is reported as not full.
            Assert.True(EtgMultiplayerHeartStorageWire.ReadStorage(EtgMultiplayerHeartStorageWire.BuildStorageSlot(Rev, 8, 1, 4, 3), Rev, slots, out revision, out full));
            Assert.Equal(new[] { 2, 4, 255, 1 }, slots);
            Assert.False(full);
            // A partial table may not claim to be full, nor repeat a slot.
            Assert.False(EtgMultiplayerHeartStorageWire.IsStorageShape(EtgMultiplayerHeartStorageWire.BuildStorage(Rev, 7, 1, null, new[] { 1 }, true), Rev));
            Assert.False(EtgMultiplayerHeartStorageWire.IsStorageShape(EtgMultiplayerHeartStorageWire.BuildStorage(Rev, 7, 4, new[] { 0, 1, 1, 3 }, null, true), Rev));

            // A whole-heart deposit for slot 3 with transaction 12 and pickup 99 reads back field
            // by field.
            Assert.True(EtgMultiplayerHeartStorageWire.ReadDeposit(EtgMultiplayerHeartStorageWire.BuildDeposit(Rev, 3, EtgMultiplayerHeartStorageWire.DepositWholeHeart, 12, 99), Rev,
                out byte slot, out byte kind, out uint txn, out uint pickup));
            Assert.Equal(((byte)3, EtgMultiplayerHeartStorageWire.DepositWholeHeart, 12u, 99u), (slot, kind, txn, pickup));
            // Kind 3 is refused, and so is kind 1 with transaction 0; a withdraw for slot 2 reads
            // back, while one for slot 4 is refused.
            Assert.False(EtgMultiplayerHeartStorageWire.IsDepositShape(EtgMultiplayerHeartStorageWire.BuildDeposit(Rev, 3, 3, 12, 99), Rev));
            Assert.False(EtgMultiplayerHeartStorageWire.IsDepositShape(EtgMultiplayerHeartStorageWire.BuildDeposit(Rev, 3, 1, 0, 99), Rev));
            Assert.True(EtgMultiplayerHeartStorageWire.ReadWithdraw(EtgMultiplayerHeartStorageWire.BuildWithdraw(Rev, 2, 13), Rev, out slot, out txn));
            Assert.Equal(((byte)2, 13u), (slot, txn));
            Assert.False(EtgMultiplayerHeartStorageWire.IsWithdrawShape(EtgMultiplayerHeartStorageWire.BuildWithdraw(Rev, 4, 13), Rev));
        }

        [Fact]
        public void ARunStatsRecordReadsBackWhatItWritesWithItsLargestRoomsAndRefusesABrokenOne() {
            // PlayerRunStats and RoomLedgerShare are private nested types, so they are created
            // with Activator's non-public flag and filled through their public fields.
            Type statsType = typeof(EtgMultiplayerPlugin).GetNestedType("PlayerRunStats", BindingFlags.NonPublic);
            Type shareType = typeof(EtgMultiplayerPlugin).GetNestedType("RoomLedgerShare", BindingFlags.NonPublic);
            object stats = Activator.CreateInstance(statsType, true);
            Guid participant = Guid.NewGuid();
            Set(stats, "damageDealt", 123.5); Set(stats, "damageTaken", 2.0); Set(stats, "kills", 17); Set(stats, "deaths", 2);
            Set(stats, "revives", 1); Set(stats, "revision", 9u); Set(stats, "participantId", participant); Set(stats, "retired", true);
            Set(stats, "bosses", 1); Set(stats, "participation", 0.75f); Set(stats, "character", (byte)3); Set(stats, "cardResources", "12 shells");
            var rooms = (IList)Get(stats, "rooms");
            // Five rooms with damage 5, 50, 20, 1 and 30, each with its damage as its wireRoom, so
            // no two keys are equal.
            foreach (double damage in new[] { 5.0, 50.0, 20.0, 1.0, 30.0 }) {
                object share = Activator.CreateInstance(shareType, true);
                Set(share, "wireRoom", (ulong?)(ulong)damage); Set(share, "damage", damage); Set(share, "kills", 2);
                rooms.Add(share);
            }
            ((List<int>)Get(stats, "cardItems")).AddRange(new[] { 73, 0, 88 });

            byte[] record = new byte[268];
            // The record is written for slot 2 at offset 0 of a 268-byte buffer and read back from
            // the same offset.
            game.Call("WriteRunStatsRecord", record, 0, 2, stats, false, null, null);
            object read = CallStatic("ReadRunStatsRecord", record, 0, false);
            Assert.NotNull(read);
            Assert.Equal((2, 123.5, 2.0, 17, 2, 1, 9u, participant, true, false, 1, 0.75f, (byte)3, "12 shells"),
                ((int)Get(read, "slot"), (double)Get(read, "damageDealt"), (double)Get(read, "damageTaken"), (int)Get(read, "kills"),
                 (int)Get(read, "deaths"), (int)Get(read, "revives"), (uint)Get(read, "revision"), (Guid)Get(read, "participantId"),
                 (bool)Get(read, "retired"), (bool)Get(read, "departed"), (int)Get(read, "bosses"), (float)Get(read, "participation"),
                 (byte)Get(read, "character"), (string)Get(read, "cardResources")));
            // Only the four largest rooms come back, in falling order 50, 30, 20, 5; the room with
            // damage 1 is dropped.
            Assert.Equal(new[] { 50.0, 30.0, 20.0, 5.0 }, ((IList)Get(read, "rooms")).Cast<object>().Select(share => (double)Get(share, "damage")));
            // Card item 0 is dropped from {73, 0, 88}, leaving {73, 88}.
            Assert.Equal(new[] { 73, 88 }, (List<int>)Get(read, "cardItems"));

            // Byte 0 holds the written slot. With 4 there the read returns null, and it is set
            // back to 2 so that the next check fails only on the NaN.
            record[0] = 4;                                                                 // no such slot
            Assert.Null(CallStatic("ReadRunStatsRecord", record, 0, false));
            record[0] = 2;
            // Replacing the eight bytes at offset 4 with a NaN double also makes the read return
            // null.
            Array.Copy(BitConverter.GetBytes(double.NaN), 0, record, 4, 8);
            Assert.Null(CallStatic("ReadRunStatsRecord", record, 0, false));
        }

        [Fact]
        public void APastDuelBatchGoesOnUntilTheLastOneStandingWins() {
            // With the second mask still holding bits 1 and 2 the batch goes on. With only bit 2
            // left, slot 2 wins. With none left it goes to overtime with winner −1 and a reset
            // mask equal to the first mask, 0b0110, unless the flag is true, which aborts the
            // batch.
            Assert.Equal(CoopPastDuelRules.DuelBatchDecision.ContinueFight,
                CoopPastDuelRules.EvaluateDuelBatchOutcome(0b1110, 0b0110, false, out int winner, out byte reset));
            Assert.Equal(CoopPastDuelRules.DuelBatchDecision.DeclareWinner,
                CoopPastDuelRules.EvaluateDuelBatchOutcome(0b0110, 0b0100, false, out winner, out reset));
            Assert.Equal(2, winner);
            Assert.Equal(CoopPastDuelRules.DuelBatchDecision.StartOvertime,
                CoopPastDuelRules.EvaluateDuelBatchOutcome(0b0110, 0, false, out winner, out reset));
            Assert.Equal((-1, (byte)0b0110), (winner, reset));
            Assert.Equal(CoopPastDuelRules.DuelBatchDecision.AbortNoParticipants,
                CoopPastDuelRules.EvaluateDuelBatchOutcome(0b0110, 0, true, out winner, out reset));
        }

        [Fact]
        public void CompanionRecordsReadBackWhatTheyWriteAndAStateRefusesARepeatedKey() {
            // The first definition is plain ASCII text; the orbital one is a 4-byte item id, 260,
            // followed by the variant text "blue".
            byte[] guid = System.Text.Encoding.ASCII.GetBytes("c0ffee-companion");
            byte[] orbital = new byte[8];
            BitConverter.GetBytes(260).CopyTo(orbital, 0);
            System.Text.Encoding.ASCII.GetBytes("blue").CopyTo(orbital, 4);
            Func<uint, byte[]> state = secondKey => {
                // The buffer has room for exactly two records, and the second WriteRecord must end
                // at data.Length, so the records lie back to back.
                byte[] data = new byte[CompanionsWire.StateHeader + 2 * CompanionsWire.RecordHeaderSize + guid.Length + orbital.Length];
                data[4] = CompanionsWire.MsgState; data[5] = 1; data[6] = 2; data[7] = 255;
                BitConverter.GetBytes(5).CopyTo(data, 12);
                BitConverter.GetBytes(3u).CopyTo(data, 16);
                int at = CompanionsWire.WriteRecord(data, CompanionsWire.StateHeader, 11, CompanionsWire.FlagDefinition | CompanionsWire.FlagVisible,
                    CompanionsWire.KindActor, 3, 2, 64, guid, guid.Length, 4.5f, -2f);
                Assert.Equal(data.Length, CompanionsWire.WriteRecord(data, at, secondKey, CompanionsWire.FlagDefinition, CompanionsWire.KindOrbital, 0, 0, 0, orbital, orbital.Length));
                return data;
            };
            // state(12) gives the two distinct keys 11 and 12, while state(11) repeats key 11 and
            // is refused below.
            byte[] packet = state(12);
            Assert.True(CompanionsWire.IsStateShape(packet, 255));
            Assert.True(CompanionsWire.TryReadRecord(packet, CompanionsWire.StateHeader, out int key, out byte flags, out byte kind, out int clip, out int frame,
                out int angle, out int defOffset, out int defLength, out int next));
            Assert.Equal((11, (byte)(CompanionsWire.FlagDefinition | CompanionsWire.FlagVisible), CompanionsWire.KindActor, 3, 2, 64),
                (key, flags, kind, clip, frame, angle));
            Assert.Equal("c0ffee-companion", System.Text.Encoding.ASCII.GetString(packet, defOffset, defLength));
            Assert.True(CompanionsWire.TryReadRecord(packet, next, out key, out flags, out kind, out clip, out frame, out angle, out defOffset, out defLength, out next));
            // OrbitalDefinition turns the second record's definition back into item 260 and
            // variant "blue".
            Assert.True(CompanionsWire.OrbitalDefinition(packet, defOffset, defLength, out int itemId, out string variant));
            Assert.Equal((12, CompanionsWire.KindOrbital, 260, "blue"), (key, kind, itemId, variant));

            Assert.False(CompanionsWire.IsStateShape(state(11), 255));
            // The packet passed the shape check above, so the one byte changed here is the only
            // cause of the refusal: it is the first byte of the first record's definition.
            packet[CompanionsWire.StateHeader + CompanionsWire.RecordHeaderSize] = 7;     // unprintable guid byte
            Assert.False(CompanionsWire.IsStateShape(packet, 255));
        }

        // Job 22, the Gun Soul's bonfires: one lit in another room while an earlier one of the same item still waits in
        // the pending recovery is saved beside it.
        [Fact]
        public void ABonfireLitInAnotherRoomIsSavedBesideAWaitingOneOfTheSameItem() {
            InRun();
            Type plugin = typeof(EtgMultiplayerPlugin);
            // The pending world is filled from the running session's player, dungeon data, epoch
            // and floor, and holds one waiting bonfire for pickup 5.
            object world = Activator.CreateInstance(plugin.GetNestedType("PendingGunSoulRecoveryWorld", BindingFlags.NonPublic));
            Set(world, "player", game.Player);
            Set(world, "data", GameManager.Instance.Dungeon.data);
            Set(world, "epoch", game.Field("sessionEpoch"));
            Set(world, "floor", game.Field("myFloor"));
            object waiting = Activator.CreateInstance(plugin.GetNestedType("GunSoulBonfireRecovery", BindingFlags.NonPublic));
            Set(waiting, "pickupId", 5);
            Set(waiting, "room", new IntVector2(100, 100));
            ((IList)Get(world, "bonfires")).Add(waiting);
            // The lit bonfire names the same pickup 5 as the waiting one.
            var lit = new GameObject("bonfire").AddComponent<GunSoulRecoveryBonfire>();
            lit.pickupId = 5;
            FieldInfo pending = plugin.GetField("pendingGunSoulRecoveryWorld", Private);
            pending.SetValue(game.Plugin, world);
            try {
                // Capturing must keep both the waiting bonfire and the lit one, so the count is 2,
                // not 1.
                Assert.Equal(2, ((IList)Get(game.Call("CaptureGunSoulRecovery", game.Player, 0u), "bonfires")).Count);
            } finally {
                // The pending world is cleared so that later tests on the shared plugin don't
                // capture this bonfire.
                pending.SetValue(game.Plugin, null);
                UnityEngine.Object.Destroy(lit.gameObject);
            }
        }

        // Job 22: the team's win at the parallel punchout, as the host's terminal tells the client, is kept in the
        // punchout-won flag.
        [Fact]
        public void ATeamWinAtTheParallelPunchoutSetsThePunchoutWonFlag() {
            var won = (GungeonFlags)typeof(EtgMultiplayerPlugin).GetField("PunchoutWonFlag", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The flag set is copied before the test, so the finally block can put the original
            // set back.
            var flags = new HashSet<GungeonFlags>(GameStatsManager.Instance.m_flags);
            FieldInfo settled = typeof(EtgMultiplayerPlugin).GetField("parallelPunchoutSettledSessionId", Private);
            object settledBefore = settled.GetValue(game.Plugin);
            // The flag is cleared first, so only the handler can have set it.
            GameStatsManager.Instance.SetFlag(won, false);
            try {
                // Session 200 with slots 0 and 1 taking part (mask 3), both done, slot 0 the
                // winner and a team punchout win.
                game.Call("HandleParallelPunchoutTerminal", MinigameAuthorityWire.BuildParallelTerminal(1, 255, new ParallelPunchoutTerminal {
                    SessionId = 200, ParticipantsMask = 3, TeamOutcome = MinigameOutcome.PunchoutWin, WinnerSlot = 0, DoneMask = 3, WinMask = 1 }));
                Assert.True(GameStatsManager.Instance.GetFlag(won));
            } finally {
                GameStatsManager.Instance.m_flags = flags;
                // The settled session id goes back to its value from before the call, so later
                // tests find the plugin as they would have without this one.
                settled.SetValue(game.Plugin, settledBefore);
                game.Call("ClearMinigameResult");
            }
        }

        // Job 21: the host's relodestone pull for the client's player takes an enemy bullet half its radius away.
        [Fact]
        public void TheHostsRelodestonePullForTheClientTakesAnEnemyBulletHalfItsRadiusAway() {
            InRun();
            object owner = ((IDictionary)game.Field("remotePlayers"))[1];
            // The pull is measured from slot 1's remote player, so the test waits until that
            // player has a position.
            Assert.True(game.RunUntil(() => (bool)Get(owner, "hasPos"), 10000), game.LogText);
            var body = new GameObject("test-enemy-bullet");
            // An enemy bullet that moves and can hit players, registered with
            // StaticReferenceManager so that the routine can find it.
            body.AddComponent<SpeculativeRigidbody>().Velocity = Vector2.up;
            Projectile bullet = body.AddComponent<Projectile>();
            bullet.collidesWithPlayer = true;
            StaticReferenceManager.AddProjectile(bullet);
            var tokens = (Dictionary<int, int>)game.Field("hostRelodestoneTokens");
            tokens.TryGetValue(1, out int token);
            // The token for slot 1 is advanced and handed to the routine, so the routine runs
            // under the current token.
            tokens[1] = ++token;
            try {
                // The bullet sits 5 units to the right of slot 1's networked position; with 10
                // passed to the routine, this is the half radius the test names.
                body.transform.position = (Vector3)Get(owner, "netPos") + new Vector3(5f, 0f, 0f);
                var pull = (IEnumerator)game.Call("HostRelodestonePullRoutine", 1, token, 3f, 10f, 500f);
                // One MoveNext runs only the routine's first step, and that step must already stop
                // the bullet from colliding with players.
                Assert.True(pull.MoveNext());
                Assert.False(bullet.collidesWithPlayer, "the pull left the bullet alone");
            } finally {
                // Advancing the token past the one the routine holds leaves that routine's token
                // out of date.
                tokens[1] = token + 1;
                StaticReferenceManager.RemoveProjectile(bullet);
                UnityEngine.Object.Destroy(body);
            }
        }

        // Job 22: in the past duel's fight, a blank that no player fired (an item's, with no user) clears no one's shots.
        [Fact]
        public void ADuelBlankWithNoUserLeavesTheTeammatesShots() {
            InRun();
            object shot = Activator.CreateInstance(typeof(EtgMultiplayerPlugin).GetNestedType("PlayerShot", BindingFlags.NonPublic), true);
            var visual = new GameObject("test-teammate-shot").AddComponent<tk2dSprite>();
            visual.transform.position = new Vector3(40f, 40f, 0f);
            Set(shot, "visual", visual);
            var shots = (IDictionary)game.Field("teammateShots");
            // The key carries slot 1 in the high 32 bits and shot id 77 in the low 32.
            ulong key = (1UL << 32) | 77u;
            shots[key] = shot;
            FieldInfo active = typeof(EtgMultiplayerPlugin).GetField("coopPastDuelActive", Private);
            FieldInfo phase = typeof(EtgMultiplayerPlugin).GetField("coopPastDuelPhase", Private);
            object wasActive = active.GetValue(game.Plugin), wasPhase = phase.GetValue(game.Plugin);
            active.SetValue(game.Plugin, true);
            // An active duel with phase 2 standing for the fight, so the blank is handled by the
            // duel's rules.
            phase.SetValue(game.Plugin, (byte)2);
            try {
                // The blank goes off at the shot's own position with a null user, as an item's
                // blank would.
                new GameObject("test-item-blank").AddComponent<SilencerInstance>()
                    .TriggerSilencer(new Vector2(40f, 40f), 50f, 5f, null, 0f, 0f, 0f, 0f, 0f, 0f, 0f, null);
                Assert.True(shots.Contains(key), "the blank cleared slot 1's shot");
            } finally {
                active.SetValue(game.Plugin, wasActive);
                phase.SetValue(game.Plugin, wasPhase);
                shots.Remove(key);
                UnityEngine.Object.Destroy(visual.gameObject);
            }
        }

        // A use that fails on the host frees the shrine, so a later claim may reserve it.
        [Fact]
        public void AFailedShrineUseFreesTheReservation() {
            var ledger = new ShrineUseLedger();
            Assert.Equal(ShrineVerdict.Reserved, ledger.Decide(Use(1, 5)).verdict);
            // The failure on the reserved transaction gives Failed and frees the shrine, so slot 2
            // can then reserve with transaction 6.
            Assert.Equal(ShrineVerdict.Failed, ledger.Decide(Use(1, 5, ShrineUseKind.Failure)).verdict);
            Assert.Equal(ShrineVerdict.Reserved, ledger.Decide(Use(2, 6)).verdict);
        }
    }
}
