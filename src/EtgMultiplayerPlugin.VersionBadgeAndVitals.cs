/*
 * Draws the on-screen version badge and tracks the local player's vitals for the co-op session.
 * The badge text is cached and rebuilt only when the language flag or the dll hash tag changes,
 * and that tag is computed on a thread-pool worker. On the vitals side, Harmony hooks and
 * TickPlayerVitals compare live health, armor, flags, hitbox, curse and status bits with
 * localVitals, bump its sequence and zero vitalsSendTimer so a report goes out at once. Reports
 * are a 56-byte core plus one 48-byte equipment page per datagram. Clients send them to the host,
 * while the host feeds its own report straight into AcceptVitalsReport, which reassembles the
 * equipment pages for each slot. Clients also queue projectile-contact notices and retry them
 * until the session, floor or peer changes or five seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Re-applies the unseal only to an intact truth chest whose stored environment state ended
        /// in one of the two listed status codes; a chest with no recorded state is left as it is.
        /// </summary>
        void RestoreTruthChestUnseal(Chest chest) {
            if (chest == null || !chest.IsTruthChest || chest.IsBroken) return;
            int id = EnvironmentId(5, chest);
            EnvironmentState state;
            if (environmentStates.TryGetValue(id, out state) && (state.lastStatus == 8 || state.lastStatus == 3))
                ApplyTruthChestUnseal(chest);
        }

        // Badge text: plugin version, protocol and an optional dll tag.
        internal static string VersionBadgeText(string pluginVersion, int protocol, string dllTag) {
            // Any non-null value under this AppDomain key selects the English text, otherwise the
            // Chinese label is used; the key is read on every call.
            string text = AppDomain.CurrentDomain.GetData("ETGM_UI_EN") != null
                ? "Co-op Mod v" + pluginVersion + " · Proto " + protocol
                : "联机 Mod v" + pluginVersion + " · 协议 " + protocol;
            // Example: version "1.2", protocol 7 and no tag give "Co-op Mod v1.2 · Proto 7"; a tag
            // "0A1B2C3D" appends " · 0A1B2C3D".
            return string.IsNullOrEmpty(dllTag) ? text : text + " · " + dllTag;
        }

        // Four-byte tag: the first bytes of the sha256 digest of the loaded dll.
        internal static string VersionDigestTag(byte[] digest) {
            // Each byte becomes two uppercase hex digits, so the tag is always eight characters: a
            // digest starting 0x0A, 0xFF, 0x03, 0x10 gives "0AFF0310". A null or short digest
            // yields null, which VersionBadgeText treats as no tag.
            return digest == null || digest.Length < 4
                ? (string)null
                : digest[0].ToString("X2") + digest[1].ToString("X2") + digest[2].ToString("X2") + digest[3].ToString("X2");
        }

        // Hashed off the IMGUI loop.
        internal static void BeginVersionBadgeIdentity(string path) {
            // The result lands in the static versionBadgeDllTag, which DrawVersionBadge picks up
            // on a later repaint by comparing it with versionBadgeTextTag; until hashing finishes,
            // the badge shows without a tag.
            if (string.IsNullOrEmpty(path)) return;
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    // These share flags let the read proceed while the dll is held open elsewhere.
                    // Any I/O or hashing exception is swallowed and leaves the tag unset.
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (SHA256 sha = SHA256.Create())
                        versionBadgeDllTag = VersionDigestTag(sha.ComputeHash(stream));
                } catch (Exception) { }
            });
        }

        /// <summary>
        /// Panel room above the bottom badge: the badge's 18-pixel height and 6-pixel margin plus
        /// 12 and 4 more pixels of spacing; a 720-pixel screen leaves 680.
        /// </summary>
        internal static float PanelMaxHeightAboveBadge(float screenHeight) {
            return screenHeight - 12f - 6f - 18f - 4f;
        }

        // Where the badge sits this frame: 0 top-right corner, 1 bottom-left while a panel is open,
        // 2 centred in the network menu's badge slot when that slot exists.
        int VersionBadgePlacement() {
            // Any exception while reading menu or panel state falls back to the corner placement.
            try {
                // The network menu takes priority; without a measured slot width it falls back to
                // the bottom-left spot.
                if (networkMenu != null && networkMenu.IsVisible)
                    return lobbyBadgeSlot.width > 0f ? 2 : 1;
                return foyerLobbyPanel != null && foyerLobbyPanel.IsVisible || panelOpen || settlementVisible ? 1 : 0;
            } catch (Exception) {
                return 0;
            }
        }

        internal static Rect VersionBadgeBounds(float screenWidth, float screenHeight, float width, int placement, Rect slot) {
            // Bottom placements keep a 6-pixel gap under an 18-pixel badge, so on a 1080-pixel
            // screen the top edge is 1056.
            float y = screenHeight - 6f - 18f;
            // The badge is centred in the slot and rounded to whole pixels, but Max keeps it from
            // starting left of slot.x. Slot x=100 and width 200 with a 150-wide badge gives x=125,
            // while a 260-wide badge computes 70 and is clamped to 100.
            if (placement == 2) return new Rect(Mathf.Max(slot.x, slot.x + Mathf.Round((slot.width - width) * 0.5f)), y, width, 18f);
            if (placement == 1) return new Rect(6f, y, width, 18f);
            // The top-right rect has a 6-pixel right margin and takes its top edge from
            // VersionBadgeTop.
            return new Rect(screenWidth - 6f - width, VersionBadgeTop, width, 18f);
        }

        internal static Rect VersionBadgeBoundsBelow(float screenWidth, float width, float cornerShift) {
            // This is the same top-right rect moved down by cornerShift, which DrawVersionBadge
            // takes from hudCornerShift.
            return new Rect(screenWidth - 6f - width, VersionBadgeTop + cornerShift, width, 18f);
        }

        void DrawVersionBadge() {
            // Drawing happens only on Repaint events, so the badge is drawn once per frame and not
            // again during layout or input passes; windows under 160x60 get no badge.
            if (Event.current == null || Event.current.type != EventType.Repaint || Screen.width < 160 || Screen.height < 60) return;
            // The static tag is copied once so the comparison and the rebuilt text use the same
            // value, even if the hashing thread writes it in between.
            string dllTag = versionBadgeDllTag;
            int placement = VersionBadgePlacement();
            bool leftAligned = placement != 0;
            // The styles are created on first use inside a GUI event, where GUI.skin is available.
            // The left-aligned style copies the right-aligned one and changes only the alignment.
            if (versionBadgeStyle == null) {
                versionBadgeStyle = new GUIStyle(GUI.skin.label) {
                    fontSize = 11, alignment = TextAnchor.MiddleRight, padding = new RectOffset(6, 6, 0, 0), wordWrap = false
                };
                versionBadgeStyle.normal.textColor = Color.white;
                versionBadgeLeftStyle = new GUIStyle(versionBadgeStyle) { alignment = TextAnchor.MiddleLeft };
            }
            bool en = AppDomain.CurrentDomain.GetData("ETGM_UI_EN") != null;
            // The text and its measured width are rebuilt only when the tag or language changes,
            // so CalcSize does not run every frame.
            if (versionBadgeText == null || !string.Equals(dllTag, versionBadgeTextTag) || en != versionBadgeTextEn) {
                versionBadgeTextTag = dllTag;
                versionBadgeTextEn = en;
                versionBadgeText = VersionBadgeText(PluginVersion, WireProtocol.CompatibilityRevision, dllTag) + " · wire " + (byte)WireRevision;
                versionBadgeWidth = Mathf.Ceil(versionBadgeStyle.CalcSize(new GUIContent(versionBadgeText)).x);
            }
            // The width is capped at the screen width minus both 6-pixel margins: a 700-pixel text
            // on a 640-pixel screen is drawn 628 wide.
            float badgeWidth = Mathf.Min(versionBadgeWidth, Screen.width - 12f);
            Rect badge = placement == 0
                ? VersionBadgeBoundsBelow(Screen.width, badgeWidth, hudCornerShift)
                : VersionBadgeBounds(Screen.width, Screen.height, badgeWidth, placement, lobbyBadgeSlot);
            // The GUI matrix, colours and depth are saved here and restored in finally, so the
            // badge does not leak its settings into later GUI drawing, even if drawing throws.
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            Color contentColor = GUI.contentColor;
            int depth = GUI.depth;
            try {
                // The identity matrix draws in raw screen pixels whatever scaling other UI set,
                // and the very low depth asks for the badge to draw in front.
                GUI.matrix = Matrix4x4.identity;
                GUI.depth = -10000;
                GUI.color = UiTheme.WithAlpha(UiTheme.Surface, 0.86f);
                // Drawing order is the translucent background, then 2-pixel brass bars on the left
                // and right edges, then the label.
                GUI.DrawTexture(badge, Texture2D.whiteTexture);
                GUI.color = UiTheme.Brass;
                GUI.DrawTexture(new Rect(badge.x, badge.y, 2f, badge.height), Texture2D.whiteTexture);
                GUI.color = UiTheme.Brass;
                GUI.DrawTexture(new Rect(badge.x + badge.width - 2f, badge.y, 2f, badge.height), Texture2D.whiteTexture);
                // GUI.color goes back to white so it does not tint the label; contentColor
                // supplies the ink colour.
                GUI.color = Color.white;
                GUI.contentColor = UiTheme.WithAlpha(UiTheme.Ink, 0.9f);
                GUI.Label(badge, versionBadgeText, leftAligned ? versionBadgeLeftStyle : versionBadgeStyle);
            } finally {
                GUI.matrix = matrix;
                GUI.color = color;
                GUI.contentColor = contentColor;
                GUI.depth = depth;
            }
        }


        void InstallVitalsHooks(Harmony harmony) {
            // The armor transpiler and the collision prefix, postfix and finalizer are patched
            // unconditionally. The stat hook is added only if RecalculateStats is found, and the
            // log line records whether it was.
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "OnLostArmor"), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PlayerArmorDropTranspiler"));
            harmony.Patch(typeof(Projectile).GetMethod("OnRigidbodyCollision", BindingFlags.Instance | BindingFlags.NonPublic),
                prefix: new HarmonyMethod(typeof(VitalsCollisionHooks), "PlayerProjectileContactPrefix"),
                postfix: new HarmonyMethod(typeof(VitalsCollisionHooks), "PlayerProjectileContactPostfix"),
                finalizer: new HarmonyMethod(typeof(VitalsCollisionHooks), "Finalizer"));
            MethodInfo recalc = AccessTools.Method(typeof(PlayerStats), "RecalculateStats");
            if (recalc != null) harmony.Patch(recalc, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("StatRecalcPostfix")));
            LogBoth("Native player damage, projectile contact and stat-recalculation observation enabled (recalc hook=" + (recalc != null) + ").");
        }

        /// <summary>
        /// Harmony fills __instance with the patched PlayerStats and __0 with the method's first
        /// argument. The call is forwarded to the live plugin instance and does nothing when there
        /// is none.
        /// </summary>
        public static void StatRecalcPostfix(PlayerStats __instance, PlayerController __0) {
            EtgMultiplayerPlugin p = Instance;
            if (p != null) p.NoteLocalStatRecalculation(__instance, __0);
        }

        void NoteLocalStatRecalculation(PlayerStats stats, PlayerController owner) {
            if (stats == null || owner == null) return;
            GameManager g = GameManager.HasInstance ? GameManager.Instance : null;
            // Only recalculations of the primary player's own stats object count; other players'
            // recalculations are ignored.
            if (g == null || g.PrimaryPlayer == null || owner != g.PrimaryPlayer || stats != g.PrimaryPlayer.stats) return;
            // The counter and dirty mark update even before a session starts. The push happens
            // only after a first report exists (sequence not 0): zeroing vitalsSendTimer makes the
            // next TickPlayerVitals send at once.
            statRecalcObserved++;
            NoteLocalStatDirty();
            if (!sessionStarted) return;
            if (localVitals.sequence != 0) { vitalsSendTimer = 0f; statRecalcPushes++; }
        }

        bool BeforePlayerDamage(HealthHaver health, ref object observation) {
            GameManager g = GameManager.Instance;
            // A snapshot is taken only in a running session, as host or as a client with a slot
            // above 0, outside the foyer and level loads, and only for the primary player's
            // HealthHaver. Returning false means no observation was filled.
            if (!sessionStarted || (!IsClient && !hosting) || (IsClient && mySlot == 0) ||
                g == null || g.IsFoyer || g.IsLoadingLevel || g.PrimaryPlayer == null ||
                g.PrimaryPlayer.healthHaver != health) return false;
            // The contactProjectileId current at this point is stored with the before values.
            observation = new PlayerDamageObservation { health = health.GetCurrentHealth(), armor = health.Armor, projectile = contactProjectileId };
            return true;
        }

        void AfterPlayerDamage(HealthHaver health, PlayerDamageObservation observation) {
            // Losses are clamped at zero so healing is not subtracted, and armor counts as half a
            // point. Going from 3 health and 1 armor to 2.5 and 0 gives healthLost 0.5 and
            // armorLost 1, so damageTaken grows by 1.0.
            float healthLost = Mathf.Max(0f, observation.health - health.GetCurrentHealth());
            float armorLost = Mathf.Max(0f, observation.armor - health.Armor);
            if (healthLost == 0f && armorLost == 0f) return;
            localVitals.damageTaken += healthLost + armorLost * 0.5;
            localVitals.armorLost += armorLost;
            // The new sequence and zeroed timer send a report on the next tick.
            localVitals.sequence++;
            vitalsSendTimer = 0f;
        }

        void QueueProjectileContact(uint id, bool killedEarly = false) {
            // Id 0, an id already pending, or a queue already holding 512 entries sends nothing.
            // The packet is type 50 with the early-kill flag in byte 6 and the id at offset 8.
            if (id == 0 || pendingProjectileContacts.ContainsKey(id) || pendingProjectileContacts.Count >= 512) return;
            byte[] packet = BuildPacket(50, mySlot, Vector3.zero, 0, 0, 0);
            packet[6] = (byte)(killedEarly ? 1 : 0);
            ProjectileWire.WriteUInt32(packet, 8, id);
            PendingProjectileContact pending = new PendingProjectileContact { packet = WrapWorldPacket(packet, false) };
            // A null wrap counts as a drop for lack of a session, and nothing is queued.
            if (pending.packet == null) { pendingContactsDroppedNoSession++; return; }
            float now = Time.unscaledTime;
            // Host, epoch, floor and origin binding are remembered so retries stop when any of
            // them changes. The first send is immediate, retries follow every 0.15 s, and the
            // entry expires after 5 s.
            pending.host = manualPeer;
            pending.epoch = sessionEpoch;
            pending.floor = myFloor;
            pending.binding = LocalOriginBinding();
            pending.nextSend = now + 0.15f;
            pending.expiresAt = now + 5f;
            pendingProjectileContacts[id] = pending;
            SendTo(pending.packet, manualPeer);
        }

        void TickProjectileContactRetries() {
            if (pendingProjectileContacts.Count == 0) return;
            float now = Time.unscaledTime;
            uint binding = LocalOriginBinding();
            // Stale entries are gathered in expiredProjectileContacts and removed after the loop,
            // because removing from a Dictionary while enumerating it throws.
            foreach (KeyValuePair<uint, PendingProjectileContact> item in pendingProjectileContacts) {
                PendingProjectileContact pending = item.Value;
                if (!sessionStarted || pending.epoch != sessionEpoch || pending.floor != myFloor ||
                    pending.binding != binding || !pending.host.Equals(manualPeer) || now >= pending.expiresAt) {
                    expiredProjectileContacts.Add(item.Key);
                } else if (now >= pending.nextSend && TransportReady) {
                    pending.nextSend = now + 0.15f;
                    SendTo(pending.packet, pending.host);
                }
            }
            foreach (uint id in expiredProjectileContacts) pendingProjectileContacts.Remove(id);
            expiredProjectileContacts.Clear();
        }

        void HandleProjectileContact(byte[] packet, PeerHandle source) {
            // The host reads the projectile id from offset 8, where QueueProjectileContact wrote
            // it.
            uint id = BitConverter.ToUInt32(packet, 8);
            NetworkProjectile projectile;
            if (hostProjectiles.TryGetValue(id, out projectile)) {
                // A shot that hits enemies but not players is left alone; any other known host
                // projectile is retired, with whether bit 0 of byte 6 is set passed along.
                bool authoritativeEnemyShot = projectile.projectile != null &&
                    !projectile.projectile.collidesWithPlayer && projectile.projectile.collidesWithEnemies;
                if (!authoritativeEnemyShot) {
                    RetireHostProjectileAfterNativeDeath(id, false, !((packet[6] & 1) == 0));
                    projectileContactsAccepted++;
                }
            }
            // A type-51 reply carrying the same id goes back to the source for every contact,
            // including unknown or skipped ids.
            byte[] ack = BuildPacket(51, 0, Vector3.zero, 0, 0, 0);
            ProjectileWire.WriteUInt32(ack, 8, id);
            SendWorldPacket(ack, source);
        }

        bool LocalVitalsReady() {
            GameManager g = GameManager.Instance;
            // A report needs a live primary player with health, rigidbody and current room,
            // outside the foyer, loading and client recovery.
            return sessionStarted && (IsClient ? mySlot > 0 : hosting) && g != null && !g.IsLoadingLevel &&
                   !ClientRecoveryBlocked && !g.IsFoyer && g.PrimaryPlayer != null && g.PrimaryPlayer.healthHaver != null &&
                   g.PrimaryPlayer.specRigidbody != null && g.PrimaryPlayer.CurrentRoom != null &&
                   // Clients wait until a follow load and a pending start have settled.
                   (!IsClient || (followLoadTimer < 0f && !pendingStartSeen));
        }

        void TickPlayerVitals(float dt) {
            // Crest offerings and client contact retries run even before a session starts; stats
            // and vitals wait for sessionStarted.
            TickCrestOfferings(dt);
            if (IsClient) {
                TickProjectileContactRetries();
                PruneClientReflectionReports(Time.unscaledTime, false);
            }
            if (!sessionStarted) return;
            TickPlayerStats(dt);
            if (LocalVitalsReady()) {
                PlayerController p = GameManager.Instance.PrimaryPlayer;
                HealthHaver h = p.healthHaver;
                // Bit 1 means dead, ghost or downed and bit 2 means falling. Both wait flags are
                // cleared whenever bit 1 is clear, so they cannot carry into a later death.
                byte flags = (byte)((h.IsDead || p.IsGhost || localDowned ? 1 : 0) | (p.IsFalling ? 2 : 0));
                if ((flags & 1) == 0) localCloneWaiting = localGunSoulWaiting = false;
                else {
                    // Clone and gun-soul waits are independent revive causes; both ride alongside the death bit.
                    if (localCloneWaiting) flags |= 4;
                    if (localGunSoulWaiting) flags |= 32;
                }
                // Hero eligibility and completion are reported only while dead.
                if ((flags & 1) != 0 && localHeroEligible) flags |= 8;
                // Example: a dead ghost waiting on a clone and eligible as hero reports 1|4|8 =
                // 13.
                if ((flags & 1) != 0 && localHeroFinished) flags |= 16;
                PixelCollider collider = p.specRigidbody.HitboxPixelCollider;
                // The hitbox centre is sent relative to the player's transform position, and its
                // size in world units.
                Vector2 boxOffset = collider.UnitCenter - (Vector2)p.transform.position;
                Vector2 boxSize = collider.UnitDimensions;
                byte curse = 0;
                // Curse is clamped to the range 0 to 255, and negatives become 0.
                // An exception leaves it at 0.
                try { int raw = PlayerStats.GetTotalCurse(); curse = raw > 0 ? (byte)(raw >= 255 ? 255 : raw) : (byte)0; } catch (Exception) { }
                // Status bits mirror native reality every tick, so a native cure clears a stale wire bit.
                byte statusBits = CollectLocalMeterBits();
                // A first report (sequence 0) or any difference bumps the sequence and zeroes the
                // timer. The decrement below then takes it negative, so the report goes out on
                // this same tick.
                bool changed = localVitals.sequence == 0 || localVitals.health != h.GetCurrentHealth() ||
                    localVitals.maximum != h.GetMaxHealth() || localVitals.armor != h.Armor || localVitals.flags != flags ||
                    localVitals.hitboxOffset != boxOffset || localVitals.hitboxSize != boxSize ||
                    localVitals.curse != curse || localVitals.statusBits != statusBits;
                if (changed) {
                    localVitals.health = h.GetCurrentHealth(); localVitals.maximum = h.GetMaxHealth();
                    localVitals.armor = h.Armor; localVitals.flags = flags;
                    localVitals.hitboxOffset = boxOffset; localVitals.hitboxSize = boxSize;
                    localVitals.curse = curse;
                    localVitals.statusBits = statusBits;
                    localVitals.sequence++; vitalsSendTimer = 0f;
                }

                vitalsSendTimer -= dt;
                // Up to two equipment pages per send tick, cycling through every page.
                if (vitalsSendTimer <= 0f) {
                    // With nothing changing, reports repeat every 0.2 s.
                    vitalsSendTimer = 0.2f;
                    byte[] basePacket = BuildVitalsReportPacket(mySlot);
                    // Pages count 48 bytes of the encoded equipment. With 5 pages, successive send
                    // ticks carry pages 0-1, then 2-3, then 4-0.
                    int totalPages = VitalsEquipmentWire.PageCount(vitalsSendEquipment[mySlot].Get(pickupWireMap, localVitals.equipText), 48);
                    int burst = Math.Min(2, totalPages);
                    for (int i = 0; i < burst; i++) {
                        // The first datagram reuses the base buffer and later ones clone it. Only
                        // the record at offset 8 is rewritten, so the anchor and ghost speed stay
                        // the same.
                        byte[] datagram = i == 0 ? basePacket : (byte[])basePacket.Clone();
                        WriteVitalsNetworkRecord(datagram, 8, mySlot, localVitals, vitalsReportPage);
                        vitalsReportPage = (vitalsReportPage + 1) % totalPages;
                        // The host does not send its own report; it applies it directly as slot 0.
                        if (IsClient) SendWorldPacket(datagram, manualPeer);
                        else AcceptVitalsReport(0, datagram);
                    }
                }
            }

            // The host broadcasts every 0.2 s whether or not its own vitals are ready.
            if (!IsClient && hosting) {
                vitalsBroadcastTimer -= dt;
                if (vitalsBroadcastTimer <= 0f) { vitalsBroadcastTimer = 0.2f; BroadcastPlayerVitals(); }
            }
        }

        byte[] BuildVitalsReportPacket(int slot) {
            // Layout: magic at 0, type 52 at 4, slot at 5, the 104-byte record at 8 to 111, the
            // down anchor at 112 and 116, and ghost speed at 120.
            byte[] packet = new byte[124];
            ProjectileWire.WriteUInt32(packet, 0, Magic); packet[4] = 52; packet[5] = (byte)slot;
            string equipment = SelfEquipText();
            // A null list, from no player or an exception, keeps the previous text and revision.
            if (equipment != null && (localVitals.equipmentRevision == 0 || localVitals.equipText != equipment)) {
                // New revision restarts paging at page 0 so no reader mixes two snapshots.
                localVitals.equipText = equipment;
                localVitals.equipmentRevision++;
                vitalsReportPage = 0;
            }
            // The record is written here with page 0; TickPlayerVitals rewrites it with the real
            // page for each datagram.
            WriteVitalsNetworkRecord(packet, 8, slot, localVitals, 0);
            ProjectileWire.WriteSingle(packet, 112, localDownAnchor.x);
            ProjectileWire.WriteSingle(packet, 116, localDownAnchor.y);
            ProjectileWire.WriteSingle(packet, 120, localGhostSpeed);
            return packet;
        }

        void AcceptVitalsReport(int slot, byte[] packet) {
            Vector2 downAnchor = new Vector2(BitConverter.ToSingle(packet, 112), BitConverter.ToSingle(packet, 116));
            float ghostSpeed = BitConverter.ToSingle(packet, 120);
            // Non-finite anchors or anchors more than about 3162 units from the origin (squared
            // length 1e7) are rejected, as is a negative or non-finite ghost speed, before the
            // record is read.
            if (!IsFinite(downAnchor.x) || !IsFinite(downAnchor.y) || downAnchor.sqrMagnitude > 1e7f) return;
            if (!IsFinite(ghostSpeed) || ghostSpeed < 0f) return;
            PlayerVitals vitals = ReadVitalsNetworkRecord(packet, 8);
            // Null means the core or the equipment page did not parse, and nothing is updated.
            if (vitals == null) return;
            AssembleVitalsEquipment(slot, vitals);
            PlayerVitals current;
            playerVitals.TryGetValue(slot, out current);
            // The revision moves only when a completed set differs from the stored one.
            vitals.equipmentRevision = current == null ? 0 : current.equipmentRevision;
            if (vitals.equipmentComplete && (current == null || vitals.equipText != current.equipText)) vitals.equipmentRevision = vitalsRevision + 1;
            AcceptPlayerVitals(slot, vitals, downAnchor, ghostSpeed);
        }

        // Test hook: builds a report from the given vitals.
        public byte[] VitalsReportForTest(int slot, byte curse, float health, float maximum, float armor, uint sequence) {
            // This replaces localVitals, and the build still reads the live equipment through
            // SelfEquipText.
            localVitals = new PlayerVitals { curse = curse, health = health, maximum = maximum, armor = armor,
                sequence = sequence, hitboxOffset = Vector2.zero, hitboxSize = new Vector2(0.8f, 0.8f) };
            return BuildVitalsReportPacket(slot);
        }

        // Test hook: builds a report that also carries status bits.
        public byte[] VitalsStatusReportForTest(int slot, byte curse, byte statusBits, float health, float maximum, float armor, uint sequence) {
            localVitals = new PlayerVitals { curse = curse, statusBits = statusBits, health = health, maximum = maximum, armor = armor,
                sequence = sequence, hitboxOffset = Vector2.zero, hitboxSize = new Vector2(0.8f, 0.8f) };
            return BuildVitalsReportPacket(slot);
        }

        public byte VitalsStatusBitsForTest(byte[] reportPacket) {
            // Byte 11 is the record's status byte (8 + 3). A null or shorter packet reads as 0.
            return reportPacket != null && reportPacket.Length >= 12 ? MeterWire.Read(reportPacket[11]) : (byte)0;
        }

        // 104-byte record: the 56-byte core plus a NUL-padded ASCII equipment list of at most 47 bytes,
        // cut at the last comma that fits.
        static void WriteVitalsRecord(byte[] packet, int offset, int slot, PlayerVitals vitals, string equipment = null) {
            // An ArgumentException is thrown when the 104 bytes do not fit at the offset.
            if (packet == null || offset < 0 || offset + 104 > packet.Length)
                throw new ArgumentException("vitals record does not fit: length=" + (packet == null ? -1 : packet.Length) + " offset=" + offset);
            WriteVitalsCore(packet, offset, slot, vitals);
            // The tail is cleared first so shorter text ends NUL-padded.
            Array.Clear(packet, offset + 56, 48);
            string text = equipment ?? vitals.equipText ?? "";
            // Searching back from index 47 keeps at most 47 characters and never splits an id. A
            // 50-character list whose last comma before index 48 is at 45 keeps its first 45
            // characters; one with no comma there becomes empty.
            if (text.Length >= 48) { int comma = text.LastIndexOf(',', 47); text = comma < 0 ? "" : text.Substring(0, comma); }
            System.Text.Encoding.ASCII.GetBytes(text, 0, text.Length, packet, offset + 56);
        }

        // Paged tail: one 48-byte equipment page per datagram.
        void WriteVitalsNetworkRecord(byte[] packet, int offset, int slot, PlayerVitals vitals, int page) {
            // A null capsule is written with revision 0, which AssembleVitalsEquipment reads as no
            // new set and so keeps the receiver's last one.
            WriteVitalsCore(packet, offset, slot, vitals);
            string capsule = vitalsSendEquipment[slot].Get(pickupWireMap, vitals.equipText);
            VitalsEquipmentWire.Write(packet, offset + 56, capsule, capsule == null ? 0 : vitals.equipmentRevision, page, 48);
        }

        static void WriteVitalsCoreRecord(byte[] packet, int offset, int slot, PlayerVitals vitals) {
            // This is the bounds-checked entry point; WriteVitalsCore itself checks no bounds.
            if (packet == null || offset < 0 || offset + 56 > packet.Length)
                throw new ArgumentException("vitals core record does not fit: length=" + (packet == null ? -1 : packet.Length) + " offset=" + offset);
            WriteVitalsCore(packet, offset, slot, vitals);
        }

        // 56-byte core: slot, flags, curse, masked status bits, sequence, health, totals and hitbox.
        static void WriteVitalsCore(byte[] packet, int offset, int slot, PlayerVitals vitals) {
            // Callers must guarantee 56 bytes from offset.
            packet[offset] = (byte)slot; packet[offset + 1] = vitals.flags;
            packet[offset + 2] = vitals == null ? (byte)0 : vitals.curse;
            packet[offset + 3] = MeterWire.Mask(vitals == null ? (byte)0 : vitals.statusBits);
            ProjectileWire.WriteUInt32(packet, offset + 4, vitals.sequence);
            ProjectileWire.WriteSingle(packet, offset + 8, vitals.health);
            ProjectileWire.WriteSingle(packet, offset + 12, vitals.maximum);
            ProjectileWire.WriteSingle(packet, offset + 16, vitals.armor);
            // Each double is split into low and high 32-bit halves (offsets 20/24 and 28/32),
            // keeping its exact bit pattern.
            ulong taken = (ulong)BitConverter.DoubleToInt64Bits(vitals.damageTaken); ulong lost = (ulong)BitConverter.DoubleToInt64Bits(vitals.armorLost);
            ProjectileWire.WriteUInt32(packet, offset + 20, (uint)taken); ProjectileWire.WriteUInt32(packet, offset + 24, (uint)(taken >> 32));
            ProjectileWire.WriteUInt32(packet, offset + 28, (uint)lost); ProjectileWire.WriteUInt32(packet, offset + 32, (uint)(lost >> 32));
            ProjectileWire.WriteUInt32(packet, offset + 36, (uint)vitals.deaths);
            ProjectileWire.WriteSingle(packet, offset + 40, vitals.hitboxOffset.x);
            ProjectileWire.WriteSingle(packet, offset + 44, vitals.hitboxOffset.y);
            ProjectileWire.WriteSingle(packet, offset + 48, vitals.hitboxSize.x);
            ProjectileWire.WriteSingle(packet, offset + 52, vitals.hitboxSize.y);
        }

        static PlayerVitals ReadVitalsCoreRecord(byte[] packet, int offset) {
            // Only the core is read, with empty equipment text; null is returned when 56 bytes do
            // not fit.
            if (packet == null || offset < 0 || offset + 56 > packet.Length) return null;
            return ReadVitalsCore(packet, offset, "");
        }

        // Local equipment: Crest, carried guns, active and passive items, deduplicated, as comma-separated ids.
        string SelfEquipText() {
            try {
                GameManager g = GameManager.Instance;
                PlayerController p = g == null ? null : g.PrimaryPlayer;
                if (p == null || p.inventory == null) return null;
                // The scratch list is reused on each call. Order is the Crest, then guns, active
                // items and passive items, keeping the first occurrence of each id and skipping
                // ids of 0 or below.
                List<int> ids = selfEquipScratch;
                ids.Clear();
                if (p.healthHaver != null && p.healthHaver.HasCrest) ids.Add(GlobalItemIds.CathedralCrest);
                for (int i = 0; i < p.inventory.AllGuns.Count; i++) {
                    Gun gun = p.inventory.AllGuns[i];
                    if (gun == null || gun.PickupObjectId <= 0 || ids.Contains(gun.PickupObjectId)) continue;
                    ids.Add(gun.PickupObjectId);
                }
                for (int i = 0; i < p.activeItems.Count; i++) if (p.activeItems[i] != null && p.activeItems[i].PickupObjectId > 0 && !ids.Contains(p.activeItems[i].PickupObjectId)) ids.Add(p.activeItems[i].PickupObjectId);
                for (int i = 0; i < p.passiveItems.Count; i++) if (p.passiveItems[i] != null && p.passiveItems[i].PickupObjectId > 0 && !ids.Contains(p.passiveItems[i].PickupObjectId)) ids.Add(p.passiveItems[i].PickupObjectId);
                // Steady equipment snapshot (5 Hz, often unchanged) builds its string once per change.
                if (ids.Count == selfEquipIds.Count) {
                    int same = 0;
                    while (same < ids.Count && ids[same] == selfEquipIds[same]) same++;
                    if (same == ids.Count) return selfEquipCachedText;
                }
                // Example: the Crest plus guns 15, 15 and 22 give the Crest's id followed by
                // ",15,22".
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < ids.Count; i++) {
                    if (builder.Length > 0) builder.Append(',');
                    builder.Append(ids[i].ToString(CultureInfo.InvariantCulture));
                }
                // No length cap here: the builder emits the whole canonical list and VitalsEquipmentWire pages it.
                selfEquipCachedText = builder.ToString();
                // The cache list is refreshed only after the new text is built; any exception
                // returns null.
                selfEquipIds.Clear();
                selfEquipIds.AddRange(ids);
                return selfEquipCachedText;
            } catch (Exception) {
                return null;
            }
        }

        static PlayerVitals ReadVitalsRecord(byte[] packet, int offset) {
            // Text ends at the first NUL or after 48 bytes and is decoded as UTF-8.
            if (packet == null || offset < 0 || offset + 104 > packet.Length) return null;
            int b = 0;
            while (b < 48 && packet[offset + 56 + b] != 0) b++;
            return ReadVitalsCore(packet, offset, System.Text.Encoding.UTF8.GetString(packet, offset + 56, b));
        }

        static string ReadRecoveryEquipmentText(BinaryReader reader, RecoveryInventory inventory) {
            // When the stream has no bytes left, the text is rebuilt from the recovery inventory
            // instead of read.
            return reader.BaseStream.Position >= reader.BaseStream.Length ? CardItemsText(RecoveryInventoryItems(inventory)) : reader.ReadString();
        }

        // Paged tail slot.  Returns null when the tail is absent/corrupt; an absent revision leaves
        // equipmentPage.revision == 0 so the receiver keeps its last carried set.
        static PlayerVitals ReadVitalsNetworkRecord(byte[] packet, int offset, PlayerVitals reuse = null) {
            // A tail page that fails to parse rejects the whole record. The reuse object is handed
            // to ReadVitalsCore.
            if (packet == null || offset < 0 || offset + 104 > packet.Length) return null;
            VitalsEquipmentWire.Page page = VitalsEquipmentWire.Read(packet, offset + 56, 48);
            if (page == null) return null;
            PlayerVitals value = ReadVitalsCore(packet, offset, "", reuse);
            if (value == null) return null;
            value.equipmentRevision = page.revision;
            value.equipmentPage = page;
            return value;
        }

        // Fold one received page into the sender's reassembly state; while the set is unfinished
        // the last carried text and revision stay.
        void AssembleVitalsEquipment(int slot, PlayerVitals incoming) {
            PlayerVitals current;
            playerVitals.TryGetValue(slot, out current);
            VitalsEquipmentWire.Assembly assembly;
            // The reassembly state for a slot is recreated whenever no vitals are stored for it
            // yet.
            if (current == null || !vitalsEquipment.TryGetValue(slot, out assembly)) vitalsEquipment[slot] = assembly = new VitalsEquipmentWire.Assembly();
            // A page with revision 0 is not added. Add returns the full list only once the set is
            // complete, otherwise null.
            string set = incoming.equipmentPage.revision == 0 ? null : assembly.Add(incoming.equipmentPage, pickupWireMap);
            incoming.equipmentComplete = set != null;
            incoming.equipText = set ?? (current == null ? "" : current.equipText);
            // Until a set completes, the stored text and revision carry over, or empty text and 0
            // for a new slot.
            if (set == null) incoming.equipmentRevision = current == null ? 0 : current.equipmentRevision;
        }
    }
}
