/*
 * Checks that room and boss events on the in-process host reach the client: seals and clears, boss
 * music, replica boss intros, boss bars and death replays, and the flawless watch. Each fact acts
 * on the host's own game objects, then polls with RunUntil until the client writes a new log line.
 * To know a line is new, it counts matching lines before acting and waits for that count to grow.
 * Private plugin state is read through game.Field and game.Call. The fixture's game is shared by
 * every class in the collection, so each fact undoes its changes in finally and runs a frame or
 * two. The nested Rules class checks the wire codecs and the entry-seal rule without any running
 * game.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Dungeonator;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Jobs 18 and 19 on the in-process host, through the hooks that Awake put on the game stand-in's methods.
    [Collection("InProcessGame")]
    public class RoomsBossesTests {
        /// <summary>
        /// The collection fixture that xUnit hands to every instance; the host, the client and
        /// their logs live on it and outlast each fact.
        /// </summary>
        private readonly InProcessGame game;

        /// <summary>
        /// xUnit builds a fresh instance for every fact, so this constructor makes every fact of
        /// this class (not of Rules) start from a run on its first floor.
        /// </summary>
        public RoomsBossesTests(InProcessGame game) {
            this.game = game;
            StartRun();
        }

        // The run started once a process (the fixture's StartRun: a client in slot 1, the party launched from the
        // Foyer's gate), and the host standing on its first floor.
        private void StartRun() {
            game.StartRun();
            // Waits up to 15 seconds until the game has both left the Foyer and finished loading;
            // on failure the host's log becomes the assert message.
            Assert.True(game.RunUntil(() => !GameManager.Instance.IsLoadingLevel && !GameManager.Instance.IsFoyer, 15000), game.LogText);
        }

        /// <summary>
        /// Counts lines, not occurrences: a line holding the part twice counts once. The facts take
        /// this count before acting and wait for it to grow, so lines left in the shared log by
        /// earlier facts never satisfy a wait. For example, with 3 matching lines beforehand, the
        /// wait passes only once a 4th appears.
        /// </summary>
        private static int Count(string text, string part) => text.Split('\n').Count(line => line.Contains(part));

        // Job 18: the host's room seal and unseal (RoomHandler.SealRoom/UnsealRoom, hooked) are published the moment
        // the game makes them; the client, standing in that room, seals its own copy, and, having seen the room
        // sealed with an enemy in it, applies the room's clear once the host's room opens empty.
        [Fact]
        public void ARoomSealIsPublishedAtOnceAndItsClearReachesTheClient() {
            // The two client log phrases that mark the client's own seal and the clear it takes
            // from the host.
            const string clear = "Client applied the authoritative room clear", seal = "Client sealed own room";
            var room = game.Player.CurrentRoom;
            // A bare enemy, with a HealthHaver next to its AIActor, placed in the host player's
            // room.
            var body = new GameObject("room-enemy");
            body.AddComponent<HealthHaver>();
            var enemy = body.AddComponent<AIActor>();
            enemy.ParentRoom = room;
            // Sixty frames go by before the baseline counts are taken, so whatever the new actor
            // sets off is logged before counting starts.
            game.RunFrames(60);
            int clears = Count(game.Client.LogText, clear), seals = Count(game.Client.LogText, seal);
            try {
                // Registering puts a live enemy in the room while it seals; the client needs to
                // have seen that before it will apply a later clear.
                room.RegisterEnemy(enemy);
                // The room-state sequence must rise by exactly one inside SealRoom itself, before
                // any frame runs; that is what shows the seal is published at once and not on a
                // later tick.
                uint sequence = (uint)game.Field("roomStateSequence");
                room.SealRoom();
                Assert.Equal(sequence + 1, (uint)game.Field("roomStateSequence"));
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, seal) > seals, 10000), game.Client.LogText);

                // The enemy leaves before the unseal, so the host's room opens empty, which is the
                // case the client turns into a clear.
                room.DeregisterEnemy(enemy, true);
                sequence = (uint)game.Field("roomStateSequence");
                room.UnsealRoom();
                Assert.Equal(sequence + 1, (uint)game.Field("roomStateSequence"));
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, clear) > clears, 10000), game.Client.LogText);
            } finally {
                // Cleanup repeats each step in case an assertion stopped the try early; the room
                // is unsealed only while still sealed.
                room.DeregisterEnemy(enemy, true);
                if (room.IsSealed) room.UnsealRoom();
                Object.Destroy(body);
                // Object.Destroy takes effect at the end of a frame, so two frames pass before the
                // next fact starts.
                game.RunFrames(2);
            }
        }

        // Job 19: boss music the host's game starts (DungeonFloorMusicController.SwitchToBossMusic, hooked) becomes the
        // host's boss-music state, sent to peers every half second, which the client plays on its floor's music
        // controller, until the game ends it (EndBossMusic, hooked) and the client stops it.
        [Fact]
        public void BossMusicTheHostStartsIsSentToPeersUntilItEnds() {
            // The track name is matched verbatim in both the host's and the client's log lines.
            const string track = "Play_MUS_Boss_Theme_Beholster";
            var music = GameManager.Instance.DungeonMusicController;
            // Baselines for the client's apply and stop lines, taken before the music starts.
            int applies = Count(game.Client.LogText, "boss music client apply track=" + track);
            int stops = Count(game.Client.LogText, "boss music client stopped by host state");
            try {
                // SwitchToBossMusic is hooked, so the host's boss-music flag is already set when
                // the call returns, before any frame runs.
                music.SwitchToBossMusic(track, null);
                Assert.True((bool)game.Field("bossMusicPlaying"));
                // The sequence rising by two while the music plays shows the state is sent again
                // and again, not only once at the start; at one send every half second, that takes
                // about a second of the five allowed.
                uint sequence = (uint)game.Field("bossMusicSequence");
                Assert.True(game.RunUntil(() => (uint)game.Field("bossMusicSequence") >= sequence + 2, 5000));
                Assert.True(game.RunUntilLog(2000, "boss music host selected track=" + track), game.LogText);
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, "boss music client apply track=" + track) > applies, 10000),
                    game.Client.LogText);

                // EndBossMusic clears the flag at once through its hook; the host then logs the
                // end and the client logs a stop.
                music.EndBossMusic();
                Assert.False((bool)game.Field("bossMusicPlaying"));
                Assert.True(game.RunUntilLog(2000, "boss music host ended"), game.LogText);
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, "boss music client stopped by host state") > stops, 10000),
                    game.Client.LogText);
            } finally {
                // Ends the music only if an assertion left it playing, so the next fact starts
                // with no boss music.
                if ((bool)game.Field("bossMusicPlaying")) music.EndBossMusic();
                game.RunFrames(2);
            }
        }

        // Job 19: a replica boss whose intro draws on its child IntroDummy (EtgMultiplayerPlugin.BossState.Host.cs) takes that child as its intro
        // silhouette, shown while the intro runs and hidden after it, the other way round from its shadow.
        [Fact]
        public void AReplicaBossShowsItsIntroDummyWhileItsIntroRuns() {
            // A boss body with a child named IntroDummy that holds a MeshRenderer, the layout the
            // replica view searches for.
            var body = new GameObject("intro-boss");
            var actor = body.AddComponent<AIActor>();
            var dummy = new GameObject("IntroDummy");
            dummy.transform.SetParent(body.transform);
            var renderer = dummy.AddComponent<MeshRenderer>();
            // EnemyState is a private nested type of the plugin, so it is built through reflection
            // with its non-public constructor, then given the actor.
            System.Type stateType = typeof(EtgMultiplayerPlugin).GetNestedType("EnemyState", BindingFlags.NonPublic);
            object state = System.Activator.CreateInstance(stateType, true);
            stateType.GetField("actor").SetValue(state, actor);
            try {
                // 9901 is the key the view is filed under in replicaStackViews, which is why
                // finally removes that same key.
                object view = game.Call("ReplicaStackViewFor", 9901, state);
                // Assert.Same requires the view to hold the child's very renderer, not another one
                // that merely looks alike.
                Assert.Same(renderer, view.GetType().GetField("introShadowDummy").GetValue(view));
                // With the arguments the intro uses, the dummy renders; with the idle ones it is
                // hidden.
                game.Call("ApplyReplicaSilhouette", view, false, true, "intro");
                Assert.True(renderer.enabled);
                game.Call("ApplyReplicaSilhouette", view, true, false, "idle");
                Assert.False(renderer.enabled);
            } finally {
                ((IDictionary)game.Field("replicaStackViews")).Remove(9901);
                // Destroying the body also destroys its IntroDummy child.
                Object.Destroy(body);
            }
        }

        // Job 19: a boss the host's game spawns (the Old King; its copy made on the client from the same database entry)
        // runs its intro (GenericIntroDoer running, the game's boss intro on), then fights under its health bar (registered
        // with the UI root's boss bar as the intro ends) and dies. The host sends its boss frames (with its camera), and the
        // client runs the intro, shows the bar, drops the bar at the death, replays the death show through the copy's death
        // controller, and then removes the copy.
        [Fact]
        public void ABossIntroBarAndDeathOnTheHostRunOnTheClient() {
            var room = game.Player.CurrentRoom;
            // Spawns the boss at (16, 20) from its enemy database entry, the same entry the
            // client's copy is made from.
            GameObject body = Object.Instantiate(EnemyDatabase.GetOrLoadByGuid("5729c8b5ffa7415bb3d01205663a33ef").gameObject, new Vector3(16f, 20f, 0f), Quaternion.identity);
            HealthHaver health = body.GetComponent<HealthHaver>();
            AIActor boss = body.GetComponent<AIActor>();
            boss.ParentRoom = room;
            GenericIntroDoer intro = body.GetComponent<GenericIntroDoer>();
            // Registered into the host player's room, so sealing that room below puts the boss
            // inside a sealed room.
            room.RegisterEnemy(boss);
            // All five baselines come from one snapshot of the client's log.
            string log = game.Client.LogText;
            int begins = Count(log, "BOSS-CLIENT-INTRO-BEGIN"), ends = Count(log, "BOSS-CLIENT-INTRO-END");
            int shown = Count(log, "BOSS-BAR rebuild visible=1"), dropped = Count(log, "BOSS-BAR prune visible=0");
            int shows = Count(log, "boss death show started via BulletKingDeathController.OnBossDeath");
            try {
                // TryFindEnemyActor takes an out parameter, so it is called through an object
                // array; on success the network key lands in found[1] and names the client's copy.
                object[] found = { boss, null };
                Assert.True((bool)game.Call("TryFindEnemyActor", found));
                string copy = "EtgmEnemy_" + found[1];
                // Find's text holds " at " while the client has that object; once the copy is
                // removed, the text starts with "[GameHost] no object".
                Assert.True(game.RunUntil(() => game.Client.Find(copy).Contains(" at "), 15000), game.Client.LogText);
                room.SealRoom();
                // Sets the intro doer's running flag and the global boss-intro flag directly, with
                // no intro actually played, so the host sees an intro in progress.
                intro.m_isRunning = true;
                GameManager.IsBossIntro = true;
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, "BOSS-CLIENT-INTRO-BEGIN") > begins, 10000), game.Client.LogText);
                // Clearing both flags and registering the health bar is how the host sees the
                // intro end and the fight begin.
                intro.m_isRunning = false;
                GameManager.IsBossIntro = false;
                GameUIRoot.Instance.bossController.RegisterBossHealthHaver(health);
                // The bar shows on the client before the intro's end line is awaited.
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, "BOSS-BAR rebuild visible=1") > shown, 10000), game.Client.LogText);
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, "BOSS-CLIENT-INTRO-END") > ends, 10000), game.Client.LogText);

                // Damage first, then Die, so the host's death path runs whatever health the boss
                // has left.
                health.ApplyDamage(100f, Vector2.up, "test", CoreDamageTypes.None, DamageCategory.Normal, false);
                health.Die(Vector2.up);
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, "BOSS-BAR prune visible=0") > dropped, 10000), game.Client.LogText);
                Assert.True(game.RunUntil(() => Count(game.Client.LogText, "boss death show started via BulletKingDeathController.OnBossDeath") > shows, 10000), game.Client.LogText);
                Assert.True(game.RunUntil(() => game.Client.Find(copy).StartsWith("[GameHost] no object"), 15000), game.Client.Find(copy));
                // The whole intro-to-death path must not throw a NullReferenceException on the
                // host.
                Assert.DoesNotContain("NullReferenceException", game.LogText);
            } finally {
                // Cleanup clears the global intro flag, unregisters the bar, the enemy and the
                // seal, and destroys the boss, so the shared game starts the next fact plain.
                GameManager.IsBossIntro = false;
                GameUIRoot.Instance.bossController.DeregisterBossHealthHaver(health);
                room.DeregisterEnemy(boss, true);
                if (room.IsSealed) room.UnsealRoom();
                Object.Destroy(body);
                game.RunFrames(2);
            }
        }

        // The host's boss-flawless watch (mastery, hidden floors) takes each player's baseline in a sealed room with a
        // living boss. (It threw every frame while its enemy scratch list was null, which also stopped the host's
        // hidden-floor tick behind it.)
        [Fact]
        public void ASealedRoomWithALivingBossTakesTheHostsFlawlessBaseline() {
            // A minimal living boss: IsBoss and IsAlive are set directly on a bare HealthHaver,
            // and the actor is registered into the host player's room.
            var room = game.Player.CurrentRoom;
            var body = new GameObject("boss");
            var health = body.AddComponent<HealthHaver>();
            health.IsBoss = true;
            health.IsAlive = true;
            var boss = body.AddComponent<AIActor>();
            boss.ParentRoom = room;
            room.RegisterEnemy(boss);
            // Keyed by RoomHandler; an entry appears once the watch begins tracking a sealed room
            // that holds a living boss.
            var rooms = (IDictionary)game.Field("bossFlawlessRooms");
            try {
                room.SealRoom();
                // The entry must appear within 2 seconds of the seal.
                Assert.True(game.RunUntil(() => rooms.Contains(room), 2000), game.LogText);
                object state = rooms[room];
                // baselineRecorded holds one flag per player slot; index 0 is the host's player.
                var recorded = (bool[])state.GetType().GetField("baselineRecorded").GetValue(state);
                Assert.True(recorded[0]);
            } finally {
                room.DeregisterEnemy(boss, true);
                room.UnsealRoom();
                // Removing the entry keeps the room from carrying a watch into the next fact.
                rooms.Remove(room);
                Object.Destroy(body);
                game.RunFrames(2);
            }
        }

        // The rules jobs 18 and 19 rest on: the frames the host sends read back as written, and bad ones are
        // refused; the room-entry seal rule.
        public class Rules {
            /// <summary>
            /// Rules is a separate class for xUnit, with no collection attribute and no constructor
            /// of its own, so these facts start no run and touch only the codecs and rules.
            /// </summary>
            [Fact]
            public void BossMusicFramesReadBackAndKeepOnlyTheFlagsTheirStateAllows() {
                // A Playing frame built with both trailing flags set keeps only FlagDragunTwo in
                // byte 6, while a Stopped frame given the same flags keeps only FlagVictory.
                const byte revision = 7;
                byte[] playing = BossMusicWire.Build(BossMusicWire.Playing, 5, 12, 3, -4, "Play_MUS_Boss_Theme_Beholster", revision, true, true);
                Assert.True(BossMusicWire.Valid(playing, revision));
                Assert.Equal("Play_MUS_Boss_Theme_Beholster", BossMusicWire.ReadName(playing));
                Assert.Equal(BossMusicWire.FlagDragunTwo, playing[6]);
                byte[] stopped = BossMusicWire.Build(BossMusicWire.Stopped, 6, 0, 0, 0, "ignored", revision, true, true);
                Assert.True(BossMusicWire.Valid(stopped, revision));
                // A Stopped frame carries no track name, even when it is given one.
                Assert.Equal("", BossMusicWire.ReadName(stopped));
                Assert.Equal(BossMusicWire.FlagVictory, stopped[6]);

                // A 65-character name is refused at Build, which returns null.
                Assert.Null(BossMusicWire.Build(BossMusicWire.Playing, 1, 0, 0, 0, new string('a', 65), revision));
                // A frame is valid only under the revision it was built with.
                Assert.False(BossMusicWire.Valid(playing, revision + 1));
                // The cases below are each refused in turn: sequence 0, an empty name on a Playing
                // frame, a name with a control character, and 10001 in the fourth field.
                Assert.False(BossMusicWire.Valid(BossMusicWire.Build(BossMusicWire.Playing, 0, 0, 0, 0, "a", revision), revision));
                Assert.False(BossMusicWire.Valid(BossMusicWire.Build(BossMusicWire.Playing, 1, 0, 0, 0, "", revision), revision));
                Assert.False(BossMusicWire.Valid(BossMusicWire.Build(BossMusicWire.Playing, 1, 0, 0, 0, "a\u0001b", revision), revision));
                Assert.False(BossMusicWire.Valid(BossMusicWire.Build(BossMusicWire.Playing, 1, 0, 10001, 0, "a", revision), revision));
                // Any nonzero byte in the last position invalidates an otherwise valid frame.
                byte[] tail = (byte[])stopped.Clone();
                tail[BossMusicWire.Size - 1] = 1;
                Assert.False(BossMusicWire.Valid(tail, revision));
            }

            [Fact]
            public void RoomLightingFramesReadBackAndRefuseDarkWithoutActiveAndValuesOutOfRange() {
                // Eight floats; Encode writes them from byte 20 on, four bytes each, so value i
                // sits at 20 + 4i and the last one at byte 48.
                float[] values = { 1f, 128f, 64f, 8f, 16f, 0f, 0f, 0.5f };
                // The two ints 40 and 50 are read back from bytes 12 and 16.
                byte[] frame = RoomLightingWire.Encode(3, 9, 40, 50, RoomLightingWire.Active | RoomLightingWire.Dark, values);
                Assert.True(RoomLightingWire.Valid(frame, 3));
                Assert.Equal(40, System.BitConverter.ToInt32(frame, 12));
                Assert.Equal(50, System.BitConverter.ToInt32(frame, 16));
                for (int i = 0; i < 8; i++) Assert.Equal(values[i], System.BitConverter.ToSingle(frame, 20 + i * 4));

                // The cases below are each refused at Encode, which returns null: Dark without
                // Active, 0 as the second field, -1 as the third, flag value 8, and NaN.
                Assert.Null(RoomLightingWire.Encode(3, 9, 40, 50, RoomLightingWire.Dark, values));
                Assert.Null(RoomLightingWire.Encode(3, 0, 40, 50, RoomLightingWire.Active, values));
                Assert.Null(RoomLightingWire.Encode(3, 9, -1, 50, RoomLightingWire.Active, values));
                Assert.Null(RoomLightingWire.Encode(3, 9, 40, 50, 8, values));
                // The third value at 64 passes, but 64.5 is refused.
                var over = (float[])values.Clone(); over[2] = 64.5f;
                Assert.Null(RoomLightingWire.Encode(3, 9, 40, 50, RoomLightingWire.Active, over));
                var nan = (float[])values.Clone(); nan[0] = float.NaN;
                Assert.Null(RoomLightingWire.Encode(3, 9, 40, 50, RoomLightingWire.Active, nan));
            }

            [Fact]
            public void DoorLockRequestsAndStatesReadBackAndRefuseWhatNoPeerMaySend() {
                // Names for the raw bytes the door codec takes; 255 is the unlocker value for no
                // player.
                const byte controller = 0, interactable = 1, locked = 0, unlocked = 1, nobody = 255, rat = 1, refund = 1;
                // The id is positive and the same for the same inputs, but changes with the door
                // class alone.
                int id = DoorLockWire.ComputeDoorId(interactable, 0, 10, 20, 31, -41);
                Assert.True(id > 0);
                Assert.Equal(id, DoorLockWire.ComputeDoorId(interactable, 0, 10, 20, 31, -41));
                Assert.NotEqual(id, DoorLockWire.ComputeDoorId(controller, 0, 10, 20, 31, -41));

                // A request written by BuildRequest reads back field for field, checked here as
                // one array.
                Assert.True(DoorLockWire.ReadRequest(DoorLockWire.BuildRequest(77u, 2, interactable, id, 1.5f, -2.5f, rat),
                    out uint txn, out byte slot, out byte doorClass, out int doorId, out float x, out float y, out byte mode));
                Assert.Equal(new object[] { 77u, (byte)2, interactable, id, 1.5f, -2.5f, rat }, new object[] { txn, slot, doorClass, doorId, x, y, mode });
                // The local helper fixes the door id and y = 1 and varies the rest.
                bool Valid(uint t, byte s, byte c, float px, byte m) => DoorLockWire.ValidateRequest(DoorLockWire.BuildRequest(t, s, c, id, px, 1f, m));
                // Refused: transaction 0, slot 4, mode 2 on an interactable, and NaN x. Mode 2 is
                // accepted on a controller door.
                Assert.False(Valid(0, 2, interactable, 1f, 0));
                Assert.False(Valid(1, 4, interactable, 1f, 0));
                Assert.False(Valid(1, 2, interactable, 1f, 2));
                Assert.True(Valid(1, 2, controller, 1f, 2));
                Assert.False(Valid(1, 2, controller, float.NaN, 0));

                // A state reads back with its state byte, door id, unlocker, revision and flags
                // (here refund).
                Assert.True(DoorLockWire.ReadState(DoorLockWire.BuildState(controller, unlocked, id, 0u, 3f, 4f, 1, 0, 5, refund),
                    out _, out byte state, out doorId, out _, out _, out _, out byte unlockedBy, out _, out byte revision, out byte flags));
                Assert.Equal(new object[] { unlocked, id, (byte)1, (byte)5, refund }, new object[] { state, doorId, unlockedBy, revision, flags });
                // ValidState builds states with no flags argument.
                bool ValidState(byte open, byte by, byte r) => DoorLockWire.ValidateState(DoorLockWire.BuildState(controller, open, id, 0u, 3f, 4f, by, 0, r));
                // Refused: a locked state naming an unlocker, an unlocked state with revision 0,
                // and state byte 3.
                Assert.False(ValidState(locked, 1, 5));
                Assert.False(ValidState(unlocked, 1, 0));
                Assert.False(ValidState(3, nobody, 5));

                // Revisions wrap around: 2 is newer than 250, 250 is not newer than 2, and an
                // equal revision is never newer.
                Assert.True(DoorLockWire.IsNewerRevision(2, 250));
                Assert.False(DoorLockWire.IsNewerRevision(250, 2));
                Assert.False(DoorLockWire.IsNewerRevision(5, 5));
            }

            [Fact]
            public void DoorLordSceneFramesReadBackAndABlockerEventNeedsItsVariant() {
                var intro = new DoorLordSceneWire.Frame {
                    kind = DoorLordSceneWire.KindIntro, flags = DoorLordSceneWire.FlagHasBlocker | DoorLordSceneWire.FlagRoomValid,
                    enemy = 300, ordinal = 2, sequence = 9, doorX = 1.5f, doorY = 2.5f, doorZ = 3f, blockerX = 4f, blockerY = 5f,
                    blockerZ = 6f, eyeTime = 0.25f, eyeClip = -1, blockerVariant = 1, roomX = 64, roomY = -8 };
                // Build then TryRead under the same revision gives back the identical frame; under
                // revision 5 the read fails.
                Assert.True(DoorLordSceneWire.TryRead(DoorLordSceneWire.Build(4, intro), 4, out var read));
                Assert.Equal(intro, read);
                Assert.False(DoorLordSceneWire.TryRead(DoorLordSceneWire.Build(4, intro), 5, out _));

                // A blocker-sealed event is refused without a blocker variant (-1).
                var sealedBlocker = intro; sealedBlocker.kind = DoorLordSceneWire.KindBlockerSealed; sealedBlocker.blockerVariant = -1;
                Assert.False(DoorLordSceneWire.TryRead(DoorLordSceneWire.Build(4, sealedBlocker), 4, out _));
                // Flag value 128 is outside the known flags, so the frame is refused.
                var unknownFlag = intro; unknownFlag.flags = 128;
                Assert.False(DoorLordSceneWire.TryRead(DoorLordSceneWire.Build(4, unknownFlag), 4, out _));
                // A NaN door position passes on a Clear event but is refused on an Intro.
                var clear = intro; clear.kind = DoorLordSceneWire.KindClear; clear.doorX = float.NaN;
                Assert.True(DoorLordSceneWire.TryRead(DoorLordSceneWire.Build(4, clear), 4, out _));
                var lost = intro; lost.doorX = float.NaN;
                Assert.False(DoorLordSceneWire.TryRead(DoorLordSceneWire.Build(4, lost), 4, out _));
                // Byte 63 of a built frame must stay zero.
                byte[] reserved = DoorLordSceneWire.Build(4, intro); reserved[63] = 1;
                Assert.False(DoorLordSceneWire.TryRead(reserved, 4, out _));
            }

            [Fact]
            public void ARoomSealsOnEntryOnlyAsItsKindAndEventsSay() {
                // A procedural room seals on entry only when it has live enemies.
                bool Seals(RoomHandler room, bool liveEnemies, bool entry) => RoomEntrySealRules.WillSealOnEntry(room, liveEnemies, entry);
                var procedural = new RoomHandler(new CellArea(new IntVector2(0, 0), new IntVector2(8, 8)));
                procedural.area.IsProceduralRoom = true;
                Assert.True(Seals(procedural, true, true));
                Assert.False(Seals(procedural, false, true));

                // Builds an authored room whose prototype data holds exactly one room event.
                RoomHandler Authored(RoomEventTriggerCondition condition, RoomEventTriggerAction action) {
                    var room = new RoomHandler(new CellArea(new IntVector2(0, 0), new IntVector2(8, 8)));
                    room.area.runtimePrototypeData = new RuntimePrototypeRoomData();
                    room.area.runtimePrototypeData.roomEvents.Add(new RoomEventDefinition(condition, action));
                    return room;
                }
                // ON_ENTER with SEAL_ROOM seals on entry even with no enemies, but not when the
                // entry flag is false.
                var onEnter = Authored(RoomEventTriggerCondition.ON_ENTER, RoomEventTriggerAction.SEAL_ROOM);
                Assert.True(Seals(onEnter, false, true));
                Assert.False(Seals(onEnter, true, false));
                // ON_ENTER_WITH_ENEMIES seals only with live enemies, and then even when the entry
                // flag is false.
                var withEnemies = Authored(RoomEventTriggerCondition.ON_ENTER_WITH_ENEMIES, RoomEventTriggerAction.SEAL_ROOM);
                Assert.False(Seals(withEnemies, false, true));
                Assert.True(Seals(withEnemies, true, false));
                // An UNSEAL_ROOM event never seals, even with enemies on entry.
                Assert.False(Seals(Authored(RoomEventTriggerCondition.ON_ENTER, RoomEventTriggerAction.UNSEAL_ROOM), true, true));
            }
        }

        // Job 19: the host turns a boss body's transparency on, then off again; the body gets its own shader back.
        [Fact]
        public void ABossBodyMadeTransparentGetsItsShaderBackWhenTurnedOff() {
            var body = new GameObject("meduzi");
            // The renderer starts on Brave/PlayerShader, which is the shader the body must have
            // again after transparency is turned off.
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Brave/PlayerShader"));
            body.AddComponent<tk2dSprite>();
            var boss = body.AddComponent<AIActor>();
            try {
                // On, then off: the renderer's material must name the body's original shader, not
                // the one used for transparency.
                game.Call("ApplyMeduziTransparency", boss, true);
                game.Call("ApplyMeduziTransparency", boss, false);
                Assert.Equal("Brave/PlayerShader", boss.sprite.renderer.material.shader.name);
            } finally {
                Object.Destroy(body);
            }
        }

        // Job 19, the client's boss bars (EtgMultiplayerPlugin.BossBarsAndFlags.cs): a shown boss whose bar moves to another
        // controller, here from the main bar to the secondary one, leaves the first. (It stayed on both.)
        [Fact]
        public void ABossBarThatMovesToAnotherControllerLeavesTheFirst() {
            var room = game.Player.CurrentRoom;
            var body = new GameObject("bar-boss");
            var health = body.AddComponent<HealthHaver>();
            // The same list is passed both times; only the HealthHaver's UsesSecondaryBossBar
            // changes between the calls.
            var shown = new System.Collections.Generic.List<HealthHaver> { health };
            GameUIRoot ui = GameUIRoot.Instance;
            try {
                // The main bar becomes active for this boss.
                game.Call("UpdateClientBossBars", shown, room, "main");
                Assert.True(ui.bossController.IsActive);
                health.UsesSecondaryBossBar = true;
                // After the flag changes, the secondary bar is active and the main bar no longer
                // is.
                game.Call("UpdateClientBossBars", shown, room, "secondary");
                Assert.True(ui.bossController2.IsActive);
                Assert.False(ui.bossController.IsActive);
            } finally {
                // Calling with an empty list takes every boss off both bars.
                game.Call("UpdateClientBossBars", new System.Collections.Generic.List<HealthHaver>(), room, "");
                Object.Destroy(body);
            }
        }
    }
}
