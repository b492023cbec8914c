// Constants of EtgMultiplayerPlugin that the pieces use; each is declared here once.
// Where the code fixes a value (a wire cap, a ring size, a flag bit, a figure in a comment or log line) that value is
// used. Where it does not, a numeric tuning gets a value in line with its siblings (marked "Tuning"), and a game
// identifier gets a placeholder (under "Game identifiers"), since the game's data is not part of this project.
using System;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // ---- Session, transport and diagnostics ----

        // Local reliable drops counted per peer before it is queued for transport recovery (NoteUntoleratedDrop
        // escalates at the 32nd). CaptureActiveItemOrdinalReservation keeps a saved active-item ordinal that is more
        // than this ahead; ClearPastScene starts past-scene ids here.
        private const int UntoleratedDropLimit = 32;
        // Age in ms after which an outstanding heartbeat stamp is replaced (SendHeartbeatTo) and a late echo is not
        // graded (NoteHeartbeatPing). Tuning: below the 8 s peer timeout and well above a normal round trip.
        private const float RttStaleMs = 5000f;
        // Frames in the per-frame series ring; DumpFrameSeries caps a dump at 32768 rows and starts at the
        // write index past that count. (RopeRefusalReason also compares a tileset id with it.)
        private const int FrameSeriesCapacity = 32768;
        // Seconds between PERF window reports in always-on mode (PerfFrame). Tuning: the 15 s cadence of the run-frame
        // summary and the periodic frame-series dump.
        private const float PerfReportSeconds = 15f;
        // Seconds before TickContentPrewarm tries the content manifest again. Tuning, like the 2 s
        // refresh of the lookup caches.
        private const float ContentPrewarmRetrySeconds = 2f;
        // The capability string behind ClientGaugeCapabilities: the code's one client gauge token.
        private const string ClientGaugeCapabilityString = ClientGaugeTokens.N1FieldsRetargeted;
        // Drop info text file (F8 panel, ResolveDropInfoTextPath): BepInEx/config/<directory>/<file>, JSON written by
        // JsonUtility; `-etgm-dropinfo-file` overrides it. Mod-owned names in the style of EtgMultiplayerRecovery.
        private const string DropInfoTextDirectoryName = "EtgMultiplayerDropInfo";
        private const string DropInfoTextFileName = "dropinfo-text.json";

        // ---- Pickups, coins and recovery ----

        // Completed pickup grants the client journal holds (HandlePickupRemove stops accepting past it;
        // ValidateClientJournal and DecodeClientJournal validate and read the recovery file against it). Tuning: above
        // the 1024 pending outcomes HandlePickupRemove allows besides it. (WriteLocalCoopPastArrivalFlags and the
        // static constructor also cast it to a GungeonFlags value.)
        private const int PickupGrantJournalCapacity = 16384;
        // Coin announce tokens run 1..16777214: ObserveWorldCoin hands out the counter and wraps it to 1 on reaching
        // 16777215.
        private const uint CoinTokenRingMod = 16777214u;
        // "Before" means less than half the ring ahead (IsCoinTokenBefore).
        private const uint CoinTokenRingHalf = CoinTokenRingMod / 2u;
        // Seconds a coin removal is rebroadcast every 0.6 s (HostAnnounceCoinRemoval, TickCurrency);
        // AdvanceToNextQueuedPastCR also uses it as the duration of the sequential past overlay, which the host holds
        // for 2 s before the scene load (clients clamp it to 1.2-5 s).
        private const float CoinRemoveResendSeconds = 2f;

        // ---- Remote guns (operation flags byte of the pose packet, DrainGunVfxEvents) ----

        // GunPhase (Network.cs): 1 firing, 2 reloading.
        private const int RemoteGunPhaseFire = 1;
        private const int RemoteGunPhaseReload = 2;
        // Bit 4: fire segments were banked this drain (a sustained fire; mask 220 keeps it, bits 4|8|16 carry the
        // override address). Bit 8: final bank. Bit 16: critical bank. Bit 32: every banked reload was empty.
        private const int RemoteFireModeSustained = 4;
        private const int RemoteFireModeNormal = 8;
        private const int RemoteFireCritical = 16;
        private const int RemoteReloadEmptyFlag = 32;
        // Marks a secondary lease whose gun uses continuous muzzle flashes (ReplayRemoteSecondaryGunVfx); any non-zero
        // value works, and this is the fire bit.
        private const byte RemoteGunLeaseFireFlagsContinuous = RemoteFireModeSustained;
        // Squared radius (units) of a casing volley (SpawnRemoteFireCasing) and of an active shield's projectile block
        // (TickActiveItemShieldBlock). Tuning: 1.5 units.
        private const float RemoteCasingVolleyRadiusSqr = 2.25f;
        // Minimum seconds between two bounce re-anchors of one player shot model (UpdatePlayerShotModelDecision,
        // UpdateTeammateShotModel); the -10 seed passes it. Tuning: about one shot sample.
        private const float PlayerShotModelMinBounceReanchorInterval = 0.05f;
        // Battle standard views, one per slot 0..3 (battleStandardViews).
        private const int BattleStandardViewCount = 4;

        // ---- Players and enemies ----

        // Seconds of the red tint after a remote player is hurt (TriggerRemoteHurtPresentation). Tuning: the 0.18 s
        // re-trigger window, so one burst of damage reports gives one continuous tint (the white flash is
        // HurtFlashSeconds 0.14, the blink 0.85).
        private const float flashSeconds = 0.18f;
        // Interval for the plain enemy tween when no sample history is usable (TickEnemyGhosts, the local named
        // "third"): the slowest enemy snapshot rate, 30 Hz.
        private const float EnemySnapInterval = EnemySnapRatePolicy.Interval30Hz;
        // Per-axis distance (units) at which a replica body is reinitialised to its shown position (TickEnemyGhosts)
        // and within which a chest matches a reported position (FindSleepingChestCarrySourcePostfix). Tuning: a
        // quarter tile.
        private const float ReplicaBodyResyncEpsilon = 0.25f;
        // Seconds a death-replay corpse fades and sinks (FadeDeathFxCorpse). Tuning.
        private const float DeathFxLifetime = 1.5f;
        // Half width of a player's hitbox in the co-op past duel (EtgMultiplayerPlugin.CoopPastDuel.Combat.cs): "Radius 2 with a
        // half-width of 0.5 gives 6.25". (The lobby browser also uses it as a column ratio.)
        private const float CoopPastDuelHitboxHalfWidth = 0.5f;
        // Damage source string of the host-routed ghost damage (GhostShotCollision, IsGhostDamage); mod-owned.
        private const string GhostDamageSource = "etgm-ghost-damage";

        // ---- Player meshes, audio ----

        // Bytes of player mesh frames started per mesh tick (TickPlayerMeshes). Tuning: one full frame of 29 chunks of
        // 1072 bytes (31088) fits.
        private const int MeshSendBytesPerTick = 32768;
        // Audio emitter tracker (AuthoredAudioPositionTracker): position updates at most every PliPositionQueryInterval
        // seconds; the playing query repeats every PliPlaybackQueryInterval once a second has passed without activity.
        // Tuning: the 0.05 s sample interval of the other presentation streams, and that one second.
        private const float PliPositionQueryInterval = 0.05f;
        private const float PliPlaybackQueryInterval = 1f;

        // ---- Goop baseline ----

        // Cells a baseline may hold (EtgMultiplayerPlugin.Goop.BaselineCut.cs): the receiver's cap on total decoded cells, 64 parts
        // x 4096 (GoopWire).
        private const int GoopBaselineMaxCells = 262144;
        // Payload bytes of one chunk part (EncodeCellParts): a chunk datagram (header, payload, hash) must fit the
        // inner payload of a world envelope.
        private const int GoopBaselinePartPayload =
            WireProtocol.MaxInnerPayload - GoopWire.ChunkHeaderSize - GoopWire.ChunkHashSize;
        // Hard per-tick budget (ms) of the client baseline install (TickGoopBaselineInstall); the soft budget is 3 ms.
        // Tuning: twice the soft one, as FrameWorkGovernor's 2 ms soft / 4 ms burst.
        private const float GoopBaselineInstallHardBudgetMs = 6f;

        // ---- Environment ----

        // Height off ground of a destroyed column's sprite (ReplayColumnDestroyed). Tuning: the value ApplyBrazierBreak
        // gives a broken brazier, which is laid flat the same way.
        private const float ColumnDestroyedHeightOffGround = -1.25f;

        // ---- Game identifiers (placeholders; the game's own values are game data) ----

        // The game's enemy GUID of the advanced Dragun.
        private const string AdvancedDraGunEnemyGuid = "0000000000000000000000000000e001";
        // The game's enemy GUID of the statue dummy whose realPrefab holds the statue parts.
        private const string StatueDatabaseGuid = "0000000000000000000000000000e002";
        // The game's enemy GUID of the Gull boss.
        private const string GullEnemyGuid = "0000000000000000000000000000e003";
        // The game's enemy GUID of the Resourceful Rat boss, whose controller holds the mouse traps.
        private const string ResourcefulRatBossGuid = "0000000000000000000000000000e004";
        // The game's pickup id of the Blue Guon Stone.
        private const int BlueGuonStonePickupId = 900001;
        // The game's item id of the rat lair special key, used when no loaded special key item is found.
        private const int RatLairKeyFallbackItemId = 900002;
        // The game's gun id of the punch-out gun (logged only).
        private const int PunchoutGunId = 900003;
        // The game's resource path of the mimic beam prefab (the green variant adds "_Green").
        private const string MimicBeamTemplatePath = "Placeholder/MimicBeamTemplate";
        // The game's shaders for an untinted shadow corpse, plain and paletted.
        private const string CorpseShadowShader = "Placeholder/CorpseShadowShader";
        private const string CorpseShadowPaletteShader = "Placeholder/CorpseShadowPaletteShader";
        // The game's material property of the displacer fade, and its outline shader keyword.
        private const string DisplacerFadeProperty = "_PlaceholderDisplacerFade";
        private const string DisplacerOutlineKeyword = "PLACEHOLDER_DISPLACER_OUTLINE";
        // The game's object names of the Bullet King's light and throne.
        private const string BulletKingLightName = "PlaceholderBulletKingLight";
        private const string BulletKingThroneName = "PlaceholderBulletKingThrone";
        // The game's audio event of the Dragun death thunder, and the audio tag of a boss text box.
        private const string DragunThunderEvent = "Play_Placeholder_DragunThunder";
        private const string BossDialogueAudioTag = "placeholder-boss-dialogue";
        // The game's music events. The Dragun second phase is named by BossMusicDragunTwoPostfix's own log line.
        private const string DragunTwoTrack = "Play_MUS_Boss_Theme_Dragun_02";
        private const string EndTimesTrack = "Play_Placeholder_EndTimes";
        private const string LichTransitionTrack = "Play_Placeholder_LichTransition";
        private const string LichPhaseTwoTrack = "Play_Placeholder_LichPhaseTwo";
        private const string LichTransitionTwoTrack = "Play_Placeholder_LichTransitionTwo";
        private const string LichPhaseThreeTrack = "Play_Placeholder_LichPhaseThree";
    }
}
