using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Jobs 13 to 15 in a run on the in-process host with the client process in slot 1: each player's character, and its
    // shots fired on the other end by its shadow player (the shoot key Z; the hooks on Gun's LastProjectile setter and
    // PlayerController.DoPostProcessProjectile), enemies announced and killed through the hooks on AIActor.OnEnable
    // and HealthHaver (and a death explosion through the hooks on ExplodeOnDeath.OnTrigger and
    // Exploder.HandleExplosion), an enemy bullet and its reflection through the hooks on
    // AIBulletBank.CreateProjectileFromBank and PassiveReflectItem.ReflectBullet, a blank through the hook on
    // PlayerController.ForceBlank; then the codecs and id rules those jobs rest on.
    [Collection("InProcessGame")]
    public class PlayersEnemiesTests {
        private readonly InProcessGame game;
        public PlayersEnemiesTests(InProcessGame game) { this.game = game; }


        // The run, started as players start it: both walk up to the Foyer's main gate (the held Up arrow), and the
        // host launches from the F9 panel; the first floor's load, the floor descriptor and the client's following
        // run as the program runs them.
        private HostRun InRun() {
            HostRun client = game.HostWithClient();
            if (!(bool)game.Field("sessionStarted")) {
                client.Send("keydown UpArrow");
                Input.SimulateKeyDown(KeyCode.UpArrow);
                game.RunFrames(180);
                Input.SimulateKeyUp(KeyCode.UpArrow);
                client.Send("keyup UpArrow");
                game.PressKey(KeyCode.F9);
                game.Click("Launch When All Ready");
                game.PressKey(KeyCode.F9);
            }
            Assert.True(game.RunUntil(() => client.LogText.Contains("Session " + game.Field("sessionEpoch") + " floor descriptor "), 30000), game.LogText + client.LogText);
            return client;
        }

        [Fact]
        public void TheClientsPlayerIsDrawnOnTheHostWhereItsPosesPutIt() {
            InRun();
            GameObject ghost = null;
            Assert.True(game.RunUntil(() => (ghost = GameObject.Find("EtgmGhost_slot1")) != null, 15000), game.LogText);
            Assert.True(game.RunUntilLog(5000, "Ghost online for 1 (slot 1, character 0)"), game.LogText);
            object peer = ((IDictionary)game.Field("remotePlayers"))[1];
            Func<Vector3> posed = () => (Vector3)peer.GetType().GetField("netPos").GetValue(peer);
            Assert.True(game.RunUntil(() => posed() != Vector3.zero && Vector2.Distance(ghost.transform.position, posed()) < 0.01f, 5000),
                ghost.transform.position + " " + posed());
        }

        [Fact]
        public void TheCharacterTheHostPlaysIsShownForItsPlayerOnTheClient() {
            HostRun client = InRun();
            Func<string, int> shown = character => Regex.Matches(client.LogText, "Remote slot 0 is character " + character + "\\b").Count;
            PlayableCharacters before = game.Player.characterIdentity;
            int robot = shown("2"), back = shown(((int)before).ToString());
            game.Player.characterIdentity = PlayableCharacters.Robot;
            try {
                Assert.True(game.RunUntil(() => shown("2") > robot, 10000), client.LogText);
            } finally {
                game.Player.characterIdentity = before;
                Assert.True(game.RunUntil(() => shown(((int)before).ToString()) > back, 10000), client.LogText);
            }
        }

        /// <summary>
        /// A rage-face event (the host player's item 353) is queued for the client and retried until the send is
        /// done: a send the transport took is done, and so is one to a peer the transport no longer reaches (its
        /// transport recovery pending), which is not retried.
        /// </summary>
        [Fact]
        public void ARageFaceEventIsDoneOnceSentAndIsNotRetriedToAPeerTheTransportNoLongerReaches() {
            InRun();
            var sends = (IList)game.Field("rageFaceSends");
            byte[] packet = PlayerRageFaceWire.Encode(new PlayerRageFaceWire.Frame { Instance = 1, Sequence = 1 }, 255, true);
            game.Call("QueuePlayerRageFaceEvent", packet, null);
            Assert.Equal(1, sends.Count);
            game.Call("TickPlayerRageFaceSends");
            Assert.Equal(0, sends.Count);
            object peer = ((IDictionary)game.Field("peers")).Values.Cast<object>().Single();
            FieldInfo recovery = peer.GetType().GetField("transportRecoveryPending");
            recovery.SetValue(peer, true);
            try {
                game.Call("QueuePlayerRageFaceEvent", packet, null);
                game.Call("TickPlayerRageFaceSends");
                Assert.Equal(0, sends.Count);
            } finally {
                recovery.SetValue(peer, false);
            }
        }

        // Job 13: the host's player fires as a user does (the shoot key pressed, held, released) and the client's shadow
        // player for slot 0, a copy of the host's character holding a copy of its gun, fires those shots there; the
        // client's player fires and the host's shadow player for slot 1 does. The host records each shot of its own gun
        // with the gun that fired it: a duct-taped module names no gun, and a gun in another player's hands is not the
        // local player's shot.
        [Fact]
        public void APlayersShotsAreFiredOnTheOtherEndByItsShadowPlayerAndRecordedWithTheGunThatFiredThem() {
            HostRun client = InRun();
            Func<int> clientShots = () => Regex.Matches(client.Find("GunBullet(Clone)"), @"GunBullet\(Clone\) at ").Count;
            int before = clientShots();
            Gun gun = game.Player.CurrentGun;
            Projectile last = gun.LastProjectile;
            Input.SimulateKeyDown(KeyCode.Z);
            game.RunFrames(30);
            Input.SimulateKeyUp(KeyCode.Z);
            game.RunFrames(1);
            Assert.True(gun.LastProjectile != null && gun.LastProjectile != last, "the host's gun fired nothing");
            Assert.Equal(gun.PickupObjectId, (int)game.Call("PlayerShotSourceId", gun.LastProjectile));
            Assert.True(game.RunUntil(() => client.Find("EtgmShadowPlayer_slot0").Contains(" at "), 10000), client.LogText);
            Assert.True(game.RunUntil(() => clientShots() > before, 10000), client.Output + client.LogText);

            client.Send("keydown Z");
            game.RunFrames(30);
            client.Send("keyup Z");
            GameObject shadow = null;
            Assert.True(game.RunUntil(() => (shadow = GameObject.Find("EtgmShadowPlayer_slot1")) != null, 10000), game.LogText);
            Assert.True(game.RunUntil(() => StaticReferenceManager.AllProjectiles.Any(shot => shot != null && shot.Owner == shadow.GetComponent<PlayerController>()), 10000), game.LogText);

            var other = new GameObject("test-other-player").AddComponent<PlayerController>();
            var otherGun = new GameObject("test-gun").AddComponent<Gun>();
            try {
                gun.ShootSingleProjectile(new ProjectileModule { IsDuctTapeModule = true, projectiles = { gun.DefaultModule.GetCurrentProjectile() } });
                Assert.Equal(-1, (int)game.Call("PlayerShotSourceId", gun.LastProjectile));
                otherGun.PickupObjectId = gun.PickupObjectId;
                otherGun.CurrentOwner = other;
                otherGun.ShootSingleProjectile(gun.DefaultModule);
                Assert.Equal(-1, (int)game.Call("PlayerShotSourceId", otherGun.LastProjectile));
            } finally {
                UnityEngine.Object.Destroy(other.gameObject);
                UnityEngine.Object.Destroy(otherGun.gameObject);
            }
        }

        // Job 14: an enemy the host's game spawns from its database entry is made on the client from the same entry,
        // stands and moves where the host's does, takes the host's damage, and is gone from the client once it dies.
        [Fact]
        public void AnEnemySpawnedOnTheHostLivesMovesIsHurtAndDiesOnTheClientAndItsDeathCarriesTheKillingHitAndExplosion() {
            HostRun client = InRun();
            const string guid = "00000000000000000000000000000001";
            GameObject body = UnityEngine.Object.Instantiate(EnemyDatabase.GetOrLoadByGuid(guid).gameObject, new Vector3(10f, 12f, 0f), Quaternion.identity);
            HealthHaver health = body.GetComponent<HealthHaver>();
            AIActor actor = body.GetComponent<AIActor>();
            actor.ParentRoom = game.Player.CurrentRoom;
            // It explodes as it dies: its death explosion shows an effect.
            var effect = new GameObject("test-explosion-effect");
            effect.SetActive(false);
            ExplodeOnDeath explodes = body.AddComponent<ExplodeOnDeath>();
            explodes.explosionData = new ExplosionData { effect = effect };
            try {
                object[] found = { actor, null };
                Assert.True((bool)game.Call("TryFindEnemyActor", found));
                int id = (int)found[1];
                string replica = "EtgmEnemy_" + id;
                Assert.True(game.RunUntil(() => client.Find(replica).Contains(" at (10.00, 12.00) health 10/10"), 15000), client.Find(replica) + client.LogText);
                body.transform.position = new Vector3(14f, 12f, 0f);
                Assert.True(game.RunUntil(() => client.Find(replica).Contains(" at (14.00, 12.00)"), 10000), client.Find(replica));
                health.ApplyDamage(4f, new Vector2(-1f, 0f), "test", CoreDamageTypes.Fire, DamageCategory.Normal, false);
                Assert.True(game.RunUntil(() => client.Find(replica).Contains(" health 6/10"), 10000), client.Find(replica));

                // The killing hit: fire damage from the right, then the native death, which leaves the health dead.
                health.ApplyDamage(6f, new Vector2(-1f, 0f), "test", CoreDamageTypes.Fire, DamageCategory.Normal, false);
                health.Die(Vector2.up);
                Assert.True(game.RunUntil(() => !(bool)game.Call("TryFindEnemyActor", new object[] { actor, null }), 5000));
                byte[] death = ((IEnumerable)game.Field("recentDeathDescriptors")).Cast<object>()
                    .Select(resend => (byte[])resend.GetType().GetField("packet").GetValue(resend))
                    .LastOrDefault(packet => packet != null && packet.Length >= 22 && BitConverter.ToUInt16(packet, 8) == id);
                Assert.NotNull(death);
                Assert.Equal(64, death[10]);                          // 90 degrees in 256 steps
                Assert.Equal((byte)CoreDamageTypes.Fire, death[11]);
                Assert.Equal((byte)DamageCategory.Normal, death[12]);
                Assert.True(game.RunUntil(() => client.Find(replica).StartsWith("[GameHost] no object"), 10000), client.Find(replica) + client.LogText);

                // The death explosion, seen on the host, reaches the client.
                explodes.OnTrigger();
                Assert.True(game.RunUntilLog(5000, "Native explosion trigger guid=" + new Guid(guid)), game.LogText);
                Assert.True(game.RunUntil(() => Regex.IsMatch(client.LogText, @"Native explosion sync observed=\d+ warnings=\d+ rx=[1-9]"), 30000), client.LogText);
            } finally {
                UnityEngine.Object.Destroy(body);
                UnityEngine.Object.Destroy(effect);
                game.RunFrames(2);
            }
        }

        // The blank clears a bullet by the host's player, and the client replays it where that player stands.
        [Fact]
        public void ABlankOnTheHostIsReplayedOnTheClient() {
            HostRun client = InRun();
            const string Relay = @"Blank relay seq=(\d+) named slot 0 sent to 1 peers";
            int before = Regex.Matches(game.LogText, Relay).Count;
            var bullet = new GameObject("test-bullet").AddComponent<Projectile>();
            bullet.transform.position = game.Player.transform.position + Vector3.right;
            game.RunFrames(1);
            Assert.Contains(bullet, StaticReferenceManager.AllProjectiles);
            Vector2 center = game.Player.CenterPosition;

            game.Player.ForceBlank();

            Match relay = null;
            Assert.True(game.RunUntil(() => (relay = Regex.Matches(game.LogText, Relay).Cast<Match>().Skip(before).FirstOrDefault()) != null, 5000), game.LogText);
            Assert.True(bullet == null, "the blank left the bullet");
            Assert.DoesNotContain(bullet, StaticReferenceManager.AllProjectiles);
            string replay = "Client replaying slot 0 blank seq=" + relay.Groups[1].Value + " at " + center + " ";
            Assert.True(game.RunUntil(() => client.LogText.Contains(replay), 10000), client.LogText);
        }

        // Job 15: an enemy's bullet bank firing on the host is caught by the hook on
        // AIBulletBank.CreateProjectileFromBank in the same call (the per-tick scan would find it only on a later frame):
        // its record names the enemy's wire id and the bank entry, at the muzzle and angle it was fired with, and the next
        // frame sends it to the client in a birth group, where the bullet appears. A player's reflection of that bullet
        // is then published too, and a blank clears it on both ends.
        [Fact]
        public void AnEnemyBulletFromItsBankIsSentToTheClientAndSoIsItsReflection() {
            HostRun client = InRun();
            GameObject body = UnityEngine.Object.Instantiate(EnemyDatabase.GetOrLoadByGuid("00000000000000000000000000000001").gameObject, new Vector3(8f, 9f, 0f), Quaternion.identity);
            AIActor actor = body.GetComponent<AIActor>();
            AIBulletBank bank = body.GetComponent<AIBulletBank>();
            GameObject shot = null;
            try {
                object[] found = { actor, null };
                Assert.True((bool)game.Call("TryFindEnemyActor", found));
                Assert.True(game.RunUntil(() => client.Find("EtgmEnemy_" + found[1]).Contains(" at "), 15000), client.LogText);
                int sentBefore = (int)game.Field("birthGroupMembersSent");

                shot = bank.CreateProjectileFromBank(new Vector2(8.5f, 9f), 90f, "default");
                var ids = (System.Collections.Generic.Dictionary<Projectile, uint>)game.Field("hostProjectileIds");
                uint id;
                Assert.True(ids.TryGetValue(shot.GetComponent<Projectile>(), out id));
                byte[] record = ((IEnumerable)game.Field("birthBatchMembers")).Cast<object>()
                    .Where(member => (uint)member.GetType().GetField("id").GetValue(member) == id)
                    .Select(member => (byte[])member.GetType().GetField("record").GetValue(member)).Single();
                Assert.Equal(new object[] { id, (ushort)(int)found[1], (byte)0, (ushort)0, 8.5f, 9f, (ushort)16383 },
                    new object[] { BitConverter.ToUInt32(record, 0), BitConverter.ToUInt16(record, 4), record[6], BitConverter.ToUInt16(record, 8),
                        BitConverter.ToSingle(record, 12), BitConverter.ToSingle(record, 16), BitConverter.ToUInt16(record, 38) });
                Assert.True(game.RunUntil(() => (int)game.Field("birthGroupMembersSent") > sentBefore, 5000));
                Assert.True(game.RunUntil(() => client.Find("EnemyBullet(Clone)").Contains(" at (8.50, 9.00)"), 10000), client.Find("EnemyBullet(Clone)") + client.LogText);

                // The host player's item reflects it (PassiveReflectItem.ReflectBullet, hooked): the host grants and
                // applies the reflection itself and publishes the reflected state to the client.
                int applied = (int)game.Field("nativeReflectionApplied"), published = (int)game.Field("reflectionSnapshotsPublished");
                PassiveReflectItem.ReflectBullet(shot.GetComponent<Projectile>(), true, game.Player, 10f, 1f, 1f, 0f);
                Assert.Equal(applied + 1, (int)game.Field("nativeReflectionApplied"));
                Assert.True(game.RunUntil(() => (int)game.Field("reflectionSnapshotsPublished") > published, 5000), game.LogText);

                // A blank of the host's player clears the bullet on both ends.
                game.Player.ForceBlank();
                Assert.True(game.RunUntil(() => shot == null, 5000), "the blank left the host's bullet");
                Assert.True(game.RunUntil(() => client.Find("EnemyBullet(Clone)").StartsWith("[GameHost] no object"), 10000), client.Find("EnemyBullet(Clone)") + client.LogText);
            } finally {
                if (shot != null) UnityEngine.Object.Destroy(shot);
                UnityEngine.Object.Destroy(body);
                game.RunFrames(2);
            }
        }

        // The enemy snapshot records the host sends each tick (job 14): a record reads back what was written,
        // optional fields are omitted at their defaults, a malformed field drops only its record, and a packet
        // whose records do not fill it exactly is refused.
        [Fact]
        public void EnemySnapshotRecordsReadBackWhatWasWrittenAndBadPacketsAreRefused() {
            var pose = new EnemyGunPose { rotation = -900, flags = EnemyGunPose.Present | EnemyGunPose.FlipY, heightTier = EnemyGunPose.GunHigh };
            int full = EnemySnapWire.RecordSizeFor(7, -1.5f, pose, 1, 12f, 0.5f);
            int bare = EnemySnapWire.RecordSizeFor(EnemySnapWire.DefaultShadowSprite, 0f, default(EnemyGunPose), 0, 0f, 1f);
            Assert.Equal(EnemySnapWire.MaxRecordSize, full);
            Assert.Equal(EnemySnapWire.BaseRecordSize, bare);
            int badAt = EnemySnapWire.HeaderSize + full + bare;
            byte[] packet = new byte[badAt + EnemySnapWire.RecordSizeFor(255, 0f, default(EnemyGunPose), 0, 0f, -1f) + bare];
            packet[6] = 4;
            packet[7] = 3;
            int off = EnemySnapWire.WriteRecord(packet, EnemySnapWire.HeaderSize, 40000, -1234, 567, 9, 4, 2, 7, -1.5f, pose, 1, 12f, 0.5f);
            off = EnemySnapWire.WriteRecord(packet, off, 1, 0, 0, 0, 0, 255, 255, 0f, default(EnemyGunPose), 0, 0f, 1f);
            off = EnemySnapWire.WriteRecord(packet, off, 2, 0, 0, 0, 0, 255, 255, 0f, default(EnemyGunPose), 0, 0f, -1f);
            off = EnemySnapWire.WriteRecord(packet, off, 3, 5, 6, 0, 0, 255, 255, 0f, default(EnemyGunPose), 0, 0f, 1f);
            Assert.Equal(packet.Length, off);
            Assert.True(EnemySnapWire.IsCompletePacket(packet, 3));
            Assert.False(EnemySnapWire.IsCompletePacket(packet, 4));

            int at = EnemySnapWire.HeaderSize;
            ushort id; short qx, qy; byte flags, clip, frame, shadow; float height, fps, scale; EnemyGunPose readPose; bool beam, valid, undefined;
            Assert.True(EnemySnapWire.TryReadRecord(packet, packet.Length, ref at, out id, out qx, out qy, out flags, out clip, out frame,
                out shadow, out height, out readPose, out beam, out fps, out scale, out valid, out undefined));
            Assert.True(valid);
            Assert.Equal(new object[] { (ushort)40000, (short)-1234, (short)567, (byte)9, (byte)4, (byte)2, (byte)7, -1.5f, true, 12f, 0.5f },
                new object[] { id, qx, qy, flags, clip, frame, shadow, height, beam, fps, scale });
            Assert.Equal(new object[] { pose.rotation, pose.flags, pose.heightTier }, new object[] { readPose.rotation, readPose.flags, readPose.heightTier });
            Assert.True(EnemySnapWire.TryReadRecord(packet, packet.Length, ref at, out id, out qx, out qy, out flags, out clip, out frame,
                out shadow, out height, out readPose, out beam, out fps, out scale, out valid, out undefined));
            Assert.Equal(new object[] { (ushort)1, (byte)255, (byte)255, 0f, false, 1f, true }, new object[] { id, frame, shadow, height, beam, scale, valid });
            // A negative time scale spoils its record, and the next record is still read in place.
            Assert.True(EnemySnapWire.TryReadRecord(packet, packet.Length, ref at, out id, out qx, out qy, out flags, out clip, out frame,
                out shadow, out height, out readPose, out beam, out fps, out scale, out valid, out undefined));
            Assert.Equal(new object[] { (ushort)2, false, false }, new object[] { id, valid, undefined });
            Assert.True(EnemySnapWire.TryReadRecord(packet, packet.Length, ref at, out id, out qx, out qy, out flags, out clip, out frame,
                out shadow, out height, out readPose, out beam, out fps, out scale, out valid, out undefined));
            Assert.Equal(new object[] { (ushort)3, (short)5, (short)6, true }, new object[] { id, qx, qy, valid });

            // Truncated, with trailing bytes, or with an undefined optional-field bit: refused.
            byte[] cut = new byte[packet.Length - 1];
            Array.Copy(packet, cut, cut.Length);
            Assert.False(EnemySnapWire.IsCompletePacket(cut, 3));
            int last = packet.Length - bare;
            int unchanged = last;
            Assert.False(EnemySnapWire.TryReadRecord(cut, cut.Length, ref unchanged, out id, out qx, out qy, out flags, out clip, out frame,
                out shadow, out height, out readPose, out beam, out fps, out scale, out valid, out undefined));
            Assert.Equal(last, unchanged);
            byte[] longer = new byte[packet.Length + 1];
            Array.Copy(packet, longer, packet.Length);
            Assert.False(EnemySnapWire.IsCompletePacket(longer, 3));
            packet[last + 9] = 64;
            Assert.False(EnemySnapWire.IsCompletePacket(packet, 3));
            Assert.False(EnemySnapWire.TryReadRecord(packet, packet.Length, ref last, out id, out qx, out qy, out flags, out clip, out frame,
                out shadow, out height, out readPose, out beam, out fps, out scale, out valid, out undefined));
            Assert.True(undefined);
        }

        // Enemy projectile births (job 15) go out as 52-byte records; from four records on, the later records keep
        // only the 4-byte fields that differ from the first. The receiver's check and expansion give back the
        // packet the host wrote, and a packed packet of the wrong length is refused.
        [Fact]
        public void PackedProjectileRecordsExpandBackToThePacketTheHostWrote() {
            const int Header = 16, Record = 52, Records = 6;
            const byte Fire = 48;
            byte[] full = new byte[Header + Records * Record];
            Array.Copy(BitConverter.GetBytes(WireProtocol.Magic), full, 4);
            full[4] = Fire;
            full[5] = 255;
            full[6] = Records;
            for (int r = 0; r < Records; r++)
                for (int field = 0; field < Record / 4; field++) {
                    // Fields 0, 1, 5 and 12 differ between records; the rest are the same in every record.
                    bool varies = field == 0 || field == 1 || field == 5 || field == 12;
                    Array.Copy(BitConverter.GetBytes(varies ? 1000 * field + r : 7 * field + 1), 0, full, Header + r * Record + field * 4, 4);
                }
            byte[] original = (byte[])full.Clone();
            byte[] packed = ProjectileWire.PackRecords(full, Header);
            Assert.Equal(Header + Record + 2 + (Records - 1) * 16, packed.Length);
            Assert.True(ShotRecordLayout.IsPackedAt(packed, 0, packed.Length, Fire));
            Assert.True(ShotRecordLayout.IsCompleteAt(packed, 0, packed.Length, Fire));
            byte[] expanded = new byte[ShotRecordLayout.ExpandedLengthAt(packed, 0, Fire)];
            ShotRecordLayout.ExpandIntoAt(packed, 0, packed.Length, Fire, expanded);
            Assert.Equal(original, expanded);

            Assert.False(ShotRecordLayout.IsCompleteAt(packed, 0, packed.Length - 4, Fire));
            // Three records, or records that differ in every field, stay whole.
            byte[] few = (byte[])original.Clone();
            few[6] = 3;
            Assert.Same(few, ProjectileWire.PackRecords(few, Header));
            byte[] allVary = (byte[])original.Clone();
            for (int r = 1; r < Records; r++)
                for (int field = 0; field < Record / 4; field++) allVary[Header + r * Record + field * 4] ^= 0x5A;
            Assert.Same(allVary, ProjectileWire.PackRecords(allVary, Header));
        }

        // Enemy wire ids (job 14): handed out in order from 0, and once the 16-bit space is spent never again,
        // so a buried id is not reused on the same floor.
        [Fact]
        public void EnemyWireIdsRunOutForGoodRatherThanWrapping() {
            int next = 0;
            ushort id;
            Assert.True(EntityIdAllocator.TryAllocate(ref next, out id));
            Assert.Equal(0, id);
            next = EntityIdAllocator.Capacity - 1;
            Assert.True(EntityIdAllocator.TryAllocate(ref next, out id));
            Assert.Equal(ushort.MaxValue, id);
            Assert.False(EntityIdAllocator.TryAllocate(ref next, out id));
            Assert.False(EntityIdAllocator.TryAllocate(ref next, out id));
            next = -1;
            Assert.False(EntityIdAllocator.TryAllocate(ref next, out id));
        }

        // Job 14: the host keeps the guids of its 256 latest dead enemies; once more than that have died in a run,
        // the latest death's guid is still there. (Past 256, each new guid was dropped as soon as it was kept.)
        [Fact]
        public void TheLatestDeadEnemysGuidIsKeptAfterMoreThan256EnemiesDied() {
            InRun();
            GameObject prefab = EnemyDatabase.GetOrLoadByGuid("00000000000000000000000000000001").gameObject;
            for (int i = 0; i < 258; i++) {
                GameObject body = UnityEngine.Object.Instantiate(prefab, new Vector3(10f, 12f, 0f), Quaternion.identity);
                AIActor actor = body.GetComponent<AIActor>();
                actor.ParentRoom = game.Player.CurrentRoom;
                try {
                    object[] found = { actor, null };
                    Assert.True((bool)game.Call("TryFindEnemyActor", found));
                    body.GetComponent<HealthHaver>().Die(Vector2.up);
                    Assert.True(game.RunUntil(() => !(bool)game.Call("TryFindEnemyActor", new object[] { actor, null }), 5000));
                    if (i == 257) Assert.Equal(actor.EnemyGuid, game.Call("DeadEnemyGuid", (int)found[1]));
                } finally {
                    UnityEngine.Object.Destroy(body);
                }
            }
            game.RunFrames(2);
        }

        // An enemy's hit flash (job 14) on a clamped material turns the sprite's override on for the flash and off
        // again when it ends, so the sprite follows its frames' materials after it.
        [Fact]
        public void AHitFlashHandsTheSpritesOverrideFlagBackWhenItEnds() {
            var body = new GameObject("EtgmFlashTest");
            try {
                tk2dSprite sprite = body.AddComponent<tk2dSprite>();
                var material = new Material((Shader)null);
                material.SetColor("_OverrideColor", Color.clear);
                material.EnableKeyword("BRIGHTNESS_CLAMP_ON");
                sprite.renderer.sharedMaterial = material;
                var flash = new object();
                ScopedPresentationTint tint = ScopedPresentationTint.Begin(sprite.renderer, flash, sprite);
                Assert.True(sprite.usesOverrideMaterial);
                Assert.Same(material, tint.End(flash));
                Assert.False(sprite.usesOverrideMaterial);
            } finally {
                UnityEngine.Object.Destroy(body);
            }
        }
    }
}
