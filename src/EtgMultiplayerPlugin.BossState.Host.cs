/*
 * Host-side replication of boss state. Enemies that count as bosses are kept in
 * hostBossCandidates, keyed by network id. BroadcastBossState gathers up to 12 per-boss frames
 * through CollectHostBossFrames: health, camera, sprite, intro, shadow and spotlight data.
 * SendHostBossState then packs them into one packet with a 12-byte header and 104 bytes per frame.
 * When the last boss leaves, a few more empty packets follow so peers can clear their copies. The
 * static intro helpers pick which sprite stands in for a running intro, check the intro fields a
 * frame carries, and decide whether such a sprite is drawn.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using PathologicalGames;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// True while at least one candidate is tracked, even if every candidate would be skipped
        /// when frames are built.
        /// </summary>
        private bool HasLiveBosses { get { return hostBossCandidates.Count > 0; } }
        /// <summary>
        /// Admits an actor if its HealthHaver reports IsBoss, if it has mirrored boss children, or
        /// if it carries a BashelliskHeadController or BroController. &amp;&amp; binds tighter than
        /// ||, so a null healthHaver only rules out the first test.
        /// </summary>
        private void TrackHostBossCandidate(int id, EnemyState state)
        {
            AIActor actor = state.actor;
            HealthHaver health = actor.healthHaver;
            if (health != null && health.IsBoss ||
                HasMirroredBossChildren(actor) ||
                actor.GetComponent<BashelliskHeadController>() != null || actor.GetComponent<BroController>() != null)
            {
                TrackHostBossState(id, state);
            }
        }
        /// <summary>
        /// Both send timers are zeroed only when the first boss arrives, before it is stored.
        /// Re-tracking an existing id just replaces its state through the indexer.
        /// </summary>
        private void TrackHostBossState(int id, EnemyState state)
        {
            if (!HasLiveBosses)
            {
                bossPartsSendTimer = bossSendTimer = 0f;
            }
            hostBossCandidates[id] = state;
        }
        /// <summary>
        /// An id that is not tracked returns at once, with no visuals or children dropped. Children
        /// are kept when a retirement entry is already pending for this id, leaving them to that
        /// path.
        /// </summary>
        private void RemoveHostBossCandidate(int id)
        {
            if (!hostBossCandidates.Remove(id))
            {
                return;
            }
            DropBossActorVisual(id);
            if (!bossChildrenRetirements.ContainsKey(id))
            {
                DropBossChildren(id, true);
            }
            // Only the main send timer is reset here. bossPartsSendTimer keeps running.
            if (!HasLiveBosses)
            {
                bossSendTimer = 0f;
            }
        }
        /// <summary>
        /// Setting hostBossStateClearRemaining to zero also cancels the trailing empty packets that
        /// BroadcastBossState would otherwise send.
        /// </summary>
        private void ClearHostBossState()
        {
            hostBossCandidates.Clear();
            hostBossFrames.Clear();
            hostBossStateClearRemaining = 0;
            bossPartsSendTimer = bossSendTimer = 0f;
        }
        /// <summary>
        /// Builds one diagnostic line from the receive, intro-material and send-skip counters.
        /// Pairs such as introMat:a/b show frames first, then bosses.
        /// </summary>
        private string DescribeBossRx()
        {
            return "bossRx=acc:" + bossRxAccepted + "/stale:" + bossRxStale + "/bad:" + bossRxInvalid +
                   "/rootSkip:" + bossRootPinsSkipped +
                   "/gateFrames:" + bossGateClosedFrames + "/gateRescue:" + bossGateClosedRescues +
                   "/loop:" + bossLoopFrames +
                   "/actorNull:" + bossLoopActorNull +
                   "/roomOk:" + bossLoopRoomOk + "/roomBad:" + bossLoopRoomBad +
                   "/animSamples:" + bossAnimSamples +
                   "/awake:" + bossReplicaAwakened + "/goneClr:" + bossReplicaGoneCleared +
                   "/introMat:" + bossIntroMaterialFrames + "/" + bossIntroMaterialBosses +
                   "/introMatMiss:" + bossIntroMaterialUnavailableFrames + "/" + bossIntroMaterialUnavailableBosses +
                   "/introNoMat:" + bossIntroNoMaterialFrames + "/" + bossIntroNoMaterialBosses +
                   "/introBad:" + bossRxIntroInvalid +
                   "/sendCand:" + bossSendCandidateFrames +
                   "/sendNoActor:" + bossSendSkipNoActor + "/sendNoHealth:" + bossSendSkipNoHealth +
                   "/sendNoBar:" + bossSendSkipNoBar + "/sendDead:" + bossSendSkipDead +
                   "/sendNoRoom:" + bossSendSkipNoRoom + "/sendNoSprite:" + bossSendSkipNoSprite +
                   "/sendPass:" + bossSendAcceptedTogether;
        }
        /// <summary>
        /// Checks intro fields against flag bits: 1 means intro running, 8 means mirrored sprite,
        /// 32 means gun sprite present. With bits 1 and 8 set, introSprite must be at least 0.
        /// Without bit 8 it must be -1 or 0, which matches the host writing 0 for gull frames.
        /// gunSprite must be at least 0 when bit 32 is set, and otherwise -1 or 0. Any value below
        /// -1 fails.
        /// </summary>
        private static bool BossIntroFieldsValid(
            byte flags,
            int introSprite,
            int gunSprite)
        {
            bool sourceSprite = (flags & 1) != 0;
            bool mirrorSprite = (flags & 8) != 0;
            bool gunSource = (flags & 32) != 0;
            if (introSprite < -1 || gunSprite < -1) return false;
            if (mirrorSprite)
            {
                if (sourceSprite && introSprite < 0) return false;
            }
            else if (introSprite > 0) return false;
            if (gunSource)
            {
                if (gunSprite < 0) return false;
            }
            else if (gunSprite > 0) return false;
            return true;
        }

        /// <summary>
        /// Returns an inactive selection, with both sprite ids at -1, when the intro is not running
        /// or the sprite already has its own channel. A missing sprite sets only recordMissing.
        /// Otherwise flags start at 8, add 16 if the sprite is visible, and add 32 plus the
        /// accessory id only when the accessory is both confirmed and visible.
        /// </summary>
        private static BossIntroMaterialSelection SelectBossIntroMaterial(
            bool running,
            bool dedicatedChannel,
            bool spriteAvailable,
            int spriteId,
            float x,
            float y,
            float z,
            float height,
            bool spriteVisible,
            bool accessoryConfirmed,
            int accessorySpriteId,
            bool accessoryVisible)
        {
            BossIntroMaterialSelection s = default(BossIntroMaterialSelection);
            s.introSprite = -1;
            s.gunSprite = -1;
            if (!running || dedicatedChannel) return s;
            if (!spriteAvailable)
            {
                s.recordMissing = true;
                return s;
            }
            s.active = true;
            s.introSprite = spriteId;
            s.x = x;
            s.y = y;
            s.z = z;
            s.introHeight = height;
            s.visible = spriteVisible;
            s.flags = 8;
            if (spriteVisible) s.flags |= 16;
            if (accessoryConfirmed && accessoryVisible)
            {
                s.gunSprite = accessorySpriteId;
                s.flags |= 32;
            }
            return s;
        }

        /// <summary>
        /// Returns the first enabled animator with a current clip whose sprite is not the body, has
        /// a collection and has its renderer on. Children are searched in GetComponentsInChildren
        /// order, inactive ones included.
        /// </summary>
        private static tk2dBaseSprite FindPlayingIntroSprite(AIActor actor, tk2dBaseSprite body)
        {
            if (actor == null || body == null) return null;
            foreach (tk2dSpriteAnimator animator in actor.GetComponentsInChildren<tk2dSpriteAnimator>(true))
            {
                if (animator == null || !animator.enabled || animator.CurrentClip == null) continue;
                tk2dBaseSprite sprite = animator.Sprite;
                if (sprite != null && !ReferenceEquals(sprite, body) && sprite.Collection != null &&
                    sprite.renderer != null && sprite.renderer.enabled)
                {
                    return sprite;
                }
            }
            return null;
        }

        /// <summary>
        /// For DraGun intro doers, an "IntroDummy" child is tried first, as long as spriteId
        /// indexes into its collection. Otherwise the first non-body child sprite whose collection
        /// has that many definitions is used. Only the index range is compared, not the collection
        /// itself.
        /// </summary>
        private static tk2dBaseSprite FindReplicaIntroSprite(AIActor actor, int spriteId)
        {
            if (actor == null || actor.sprite == null) return null;
            if (actor.GetComponent<DraGunIntroDoer>() != null ||
                actor.GetComponent<AdvancedDraGunIntroDoer>() != null)
            {
                Transform dummy = actor.transform.Find("IntroDummy");
                if (dummy != null)
                {
                    tk2dBaseSprite sprite = dummy.GetComponent<tk2dBaseSprite>();
                    if (sprite != null && sprite.Collection != null &&
                        spriteId >= 0 && spriteId < sprite.Collection.spriteDefinitions.Length)
                    {
                        return sprite;
                    }
                }
            }
            foreach (tk2dBaseSprite child in actor.GetComponentsInChildren<tk2dBaseSprite>(true))
            {
                if (child != null && !ReferenceEquals(child, actor.sprite) && child.Collection != null &&
                    spriteId >= 0 && spriteId < child.Collection.spriteDefinitions.Length)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// draw needs both the running bit (1) and the mirror bit (8): flags 9 draws. recordMissing
        /// covers a running intro with no mirror, unless the body or a child already owns the
        /// sprite: flags 1 with sourceOwned false records a miss.
        /// </summary>
        private static BossIntroDrawState SelectBossIntroDrawState(
            byte flags,
            bool sourceOwned = false)
        {
            BossIntroDrawState r = default(BossIntroDrawState);
            r.draw = false;
            r.recordMissing = false;
            bool sourceSprite = (flags & 1) != 0;
            bool mirrorSprite = (flags & 8) != 0;
            r.draw = sourceSprite && mirrorSprite;
            r.recordMissing = sourceSprite && !mirrorSprite && !sourceOwned;
            return r;
        }
        /// <summary>
        /// Lookup order is the actor's GenericIntroDoer (null if it skips the boss card), then its
        /// GatlingGullIntroDoer, then the room's boss assembly. The assembly is only used in phase
        /// 2. A generic intro found in the room is cached into assembly.selectedIntro and used only
        /// if it belongs to this same room.
        /// </summary>
        private PortraitSlideSettings BossPortraitSettings(AIActor actor, RoomHandler room)
        {
            if (actor == null) return null;
            GenericIntroDoer generic = actor.GetComponent<GenericIntroDoer>();
            if (generic != null) return generic.SkipBossCard ? null : generic.portraitSlideSettings;
            GatlingGullIntroDoer gull = actor.GetComponent<GatlingGullIntroDoer>();
            if (gull != null) return gull.portraitSlideSettings;
            BossAssembly assembly = GetBossAssembly(room);
            if (assembly == null || assembly.phase != 2) return null;
            generic = assembly.selectedIntro as GenericIntroDoer;
            if (generic == null)
            {
                generic = FindRoomBossPresentationIntro(room);
                assembly.selectedIntro = generic;
            }
            return generic != null && ReferenceEquals(BossIntroRoom(generic), room) && !generic.SkipBossCard
                ? generic.portraitSlideSettings
                : null;
        }
        /// <summary>
        /// A statue-controlled boss in a phase-2 assembly takes its name from the intro's portrait
        /// string. Every other case uses the localized overrideBossName, or the actor name when
        /// that is empty.
        /// </summary>
        private string BossHealthBarName(HealthHaver health, RoomHandler room)
        {
            if (health == null || health.aiActor == null) return null;
            AIActor actor = health.aiActor;
            if (actor.GetComponent<BossStatueController>() != null)
            {
                BossAssembly assembly = GetBossAssembly(room);
                if (assembly != null && assembly.phase == 2)
                {
                    GenericIntroDoer intro = BossStateIntro(actor, assembly);
                    if (intro == null) intro = FindRoomBossPresentationIntro(room);
                    if (intro != null && intro.portraitSlideSettings != null)
                    {
                        return StringTableManager.GetEnemiesString(
                            intro.portraitSlideSettings.bossNameString);
                    }
                }
            }
            return string.IsNullOrEmpty(health.overrideBossName)
                ? actor.GetActorName()
                : StringTableManager.GetEnemiesString(health.overrideBossName);
        }
        /// <summary>
        /// A vertical bar maps to the side controller, a secondary bar to bossController2, and any
        /// other bar to the main controller. health is dereferenced without a null check.
        /// </summary>
        private static GameUIBossHealthController BossController(
            HealthHaver health)
        {
            GameUIRoot ui = GameUIRoot.Instance;
            if (ui == null) return null;
            return health.UsesVerticalBossBar
                ? ui.bossControllerSide
                : health.UsesSecondaryBossBar ? ui.bossController2 : ui.bossController;
        }
        /// <summary>
        /// Reads received frames (bossFrames), not host frames. Data older than 3 unscaled seconds
        /// counts as not running, even if the last frame had bit 1 set.
        /// </summary>
        private bool HostBossIntroStillRunning()
        {
            if (Time.unscaledTime - bossReceivedAt > 3f) return false;
            foreach (BossFrame frame in bossFrames.Values)
            {
                if ((frame.flags & 1) != 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Does nothing when no boss is live and no clear packets remain.
        /// </summary>
        private void BroadcastBossState()
        {
            if (!HasLiveBosses && hostBossStateClearRemaining <= 0) return;
            // The shared list is reused for every send and emptied again afterwards, so no frames
            // are carried between ticks.
            List<BossFrame> frames = hostBossFrames;
            frames.Clear();
            bool anyHostSpotlight = false;
            if (HasLiveBosses)
            {
                CollectHostBossFrames(frames, out anyHostSpotlight);
            }
            if (SendHostBossState(frames, anyHostSpotlight))
            {
                // While bosses live the countdown stays at 3. Once they are gone each successful
                // send lowers it, so 3, 2, 1 give three empty packets and then stop. A failed send
                // leaves the count as it was.
                hostBossStateClearRemaining = HasLiveBosses
                    ? 3
                    : hostBossStateClearRemaining - 1;
            }
            frames.Clear();
        }

        /// <summary>
        /// Builds one frame per usable candidate in dictionary order and stops at 12.
        /// anyHostSpotlight reports whether any boss has a DraGun spotlight on outside its intro.
        /// </summary>
        private void CollectHostBossFrames(
            List<BossFrame> frames,
            out bool anyHostSpotlight)
        {
            // With verbose logs on, the id set is logged again whenever its count changes or any
            // key differs, position by position, from the last logged list.
            bool seenChanged = verboseLogs &&
                bossSendSeenIds.Count != hostBossCandidates.Count;
            int seenIndex = 0;
            if (verboseLogs && !seenChanged)
            {
                foreach (int dictId in hostBossCandidates.Keys)
                {
                    if (bossSendSeenIds[seenIndex++] != dictId) { seenChanged = true; break; }
                }
            }
            if (seenChanged)
            {
                bossSendSeenIds.Clear();
                StringBuilder diag = new StringBuilder();
                foreach (var kv in hostBossCandidates)
                {
                    bossSendSeenIds.Add(kv.Key);
                    AIActor a = kv.Value != null ? kv.Value.actor : null;
                    diag.Append(" id=").Append(kv.Key).Append(':');
                    if (a == null) diag.Append("actor=null");
                    else diag.Append("bar=").Append(a.healthHaver != null ? a.healthHaver.bossHealthBar.ToString() : "noHH")
                        .Append("/dead=").Append(a.healthHaver != null && a.healthHaver.IsDead ? 1 : 0)
                        .Append("/guid=").Append(string.IsNullOrEmpty(kv.Value.guid) ? "-" : kv.Value.guid)
                        .Append("/boss=").Append(a.GetActorName());
                }
                LogBoth("BOSS-SEND-SET n=" + hostBossCandidates.Count + diag);
            }
            anyHostSpotlight = false;
            foreach (var kv in hostBossCandidates)
            {
                AIActor actor = kv.Value.actor;
                // Every candidate counts once, and each skip reason has its own counter, so
                // sendCand equals the sum of the skips plus sendPass.
                bossSendCandidateFrames++;
                if (actor == null) { bossSendSkipNoActor++; continue; }
                if (actor.healthHaver == null) { bossSendSkipNoHealth++; continue; }
                if (!actor.healthHaver.HasHealthBar)
                {
                    bossSendSkipNoBar++;
                    if (verboseLogs && bossSendNoBarLogged.Add(kv.Key))
                    {
                        LogBoth("BOSS-SEND-NOBAR id=" + kv.Key + " bar=" + actor.healthHaver.bossHealthBar +
                            " guid=" + (string.IsNullOrEmpty(kv.Value.guid) ? "-" : kv.Value.guid) +
                            " boss=" + actor.GetActorName());
                    }
                    continue;
                }
                if (actor.healthHaver.IsDead) { bossSendSkipDead++; continue; }
                if (actor.ParentRoom == null) { bossSendSkipNoRoom++; continue; }
                if (actor.sprite == null) { bossSendSkipNoSprite++; continue; }
                bossSendAcceptedTogether++;
                RevealGuideCombatActor(actor);
                BossAssembly assembly;
                // The assembly is looked up by the network key of the room's base position. It
                // stays null when the room has none.
                bossAssemblies.TryGetValue(NetworkRoomKey(actor.ParentRoom.area.basePosition), out assembly);
                GenericIntroDoer intro = BossStateIntro(actor, assembly);
                GatlingGullIntroDoer gull = actor.GetComponent<GatlingGullIntroDoer>();
                // Intro running state comes from reflected fields: the generic intro if found,
                // otherwise the gull intro, otherwise false.
                bool running = intro != null ? (bool)BossIntroRunning.GetValue(intro)
                    : gull != null && (bool)GullIntroRunning.GetValue(gull);
                GameUIBossHealthController bar = BossController(actor.healthHaver);
                BossFrame f = new BossFrame();
                f.introSprite = -1;
                f.gunSprite = -1;
                f.id = kv.Key;
                // Frame flag bits: 1 intro running, 2 boss bar active, 4 body renderer on, 8 gull
                // present. Bits 16, 32, 64 and 128 are added later for intro visibility, gun,
                // shadow and a foreign playing sprite.
                f.flags = (byte)((running ? 1 : 0) | (bar != null && bar.IsActive ? 2 : 0)
                    | (actor.sprite.renderer.enabled ? 4 : 0) | (gull != null ? 8 : 0));
                // Bar diagnostics are rate-limited to one line per 5 seconds across all bosses,
                // not per id.
                if (verboseLogs && Time.unscaledTime - bossBarHostDiagAt >= 5f)
                {
                    bossBarHostDiagAt = Time.unscaledTime;
                    LogBoth("BOSS-BAR-HOST id=" + kv.Key +
                        " ui=" + (bar != null ? 1 : 0) + " active=" + (bar != null && bar.IsActive ? 1 : 0) +
                        " engaged=" + (actor.HasBeenEngaged ? 1 : 0) +
                        " bar=" + (actor.healthHaver != null ? actor.healthHaver.bossHealthBar.ToString() : "noHH") +
                        " hp=" + actor.healthHaver.GetCurrentHealth().ToString("F1") + "/" +
                        actor.healthHaver.GetMaxHealth().ToString("F1"));
                }
                // phase later shares a byte with gullExecutedPhase: phase sits in the low nibble
                // and the executed phase is shifted left by 4. Phase 3 with executed phase 2 gives
                // 0x23.
                f.phase = intro != null
                    ? (byte)Convert.ToInt32(BossIntroPhase.GetValue(intro))
                    : gull != null ? (byte)(int)GullIntroPhase.GetValue(gull) : (byte)0;
                if (gull != null && running && IsGullIntroActor(actor))
                {
                    gullDispatchedPhases.TryGetValue(gull, out f.gullExecutedPhase);
                }
                f.room = actor.ParentRoom.area.basePosition;
                ReportBossHostRoom(actor, f);
                BossAnimSample(f, actor, kv.Value);
                f.health = actor.healthHaver.GetCurrentHealth();
                f.maximum = actor.healthHaver.GetMaxHealth();
                // Camera position and zoom come from the host's main camera, so every frame in a
                // packet carries the same values.
                f.camera = (Vector2)GameManager.Instance.MainCameraController.transform.position;
                f.zoomTarget = GameManager.Instance.MainCameraController.OverrideZoomScale;
                f.zoomCurrent = GameManager.Instance.MainCameraController.CurrentZoomScale;
                f.height = actor.sprite.HeightOffGround;
                f.scale = actor.transform.localScale.y;
                f.spriteOffset = actor.sprite.transform.localPosition;
                f.color = actor.sprite.color;
                BroadcastMeduziVisual(f.id, actor);
                bool guidedIntroSpriteVisible = gull != null && gull.gullAnimator != null;
                bool mirroredIntroSpriteVisible = false;
                // A gull with an animator sends that animator's sprite as the intro sprite. Its
                // gun sprite is added, with bit 32, only when the gun's renderer is enabled.
                if (gull != null && gull.gullAnimator != null)
                {
                    tk2dBaseSprite sprite = gull.gullAnimator.Sprite;
                    f.introSprite = sprite.spriteId;
                    f.introPosition = sprite.transform.position;
                    f.introHeight = sprite.HeightOffGround;
                    if (sprite.renderer.enabled) f.flags |= 16;
                    GameObject gun = (GameObject)GullIntroGun.GetValue(gull);
                    tk2dSprite gunSprite = gun != null ? gun.GetComponent<tk2dSprite>() : null;
                    if (gunSprite != null && gunSprite.renderer.enabled)
                    {
                        f.flags |= 32;
                        f.gunSprite = gunSprite.spriteId;
                    }
                }
                // The mirrored intro path runs only during an intro with no gull animator sprite,
                // and never for a Meduzi intro.
                if (running && !guidedIntroSpriteVisible &&
                    actor.GetComponent<MeduziIntroDoer>() == null)
                {
                    tk2dBaseSprite source = actor.sprite;
                    bool foreignPlaying = false;
                    // When the body is hidden, another playing child sprite becomes the source and
                    // is marked foreign.
                    if (source != null && source.renderer != null && !source.renderer.enabled)
                    {
                        tk2dBaseSprite playing = FindPlayingIntroSprite(actor, source);
                        if (playing != null) { source = playing; foreignPlaying = true; }
                    }
                    // The source counts as owned when it is the body itself (only without a gull)
                    // or the source of a mirrored child. Owned sprites get no separate intro
                    // material.
                    bool sourceOwned = gull == null && ReferenceEquals(source, actor.sprite);
                    if (!sourceOwned && HasMirroredBossChildren(actor))
                    {
                        foreach (BossChildView childView in GetBossChildren(f.id, actor).parts.Values)
                        {
                            if (ReferenceEquals(childView.source, source))
                            {
                                sourceOwned = true;
                                break;
                            }
                        }
                    }
                    BossIntroMaterialSelection material = SelectBossIntroMaterial(
                        true,
                        sourceOwned,
                        source != null,
                        source != null ? source.spriteId : -1,
                        source != null ? source.transform.position.x : 0f,
                        source != null ? source.transform.position.y : 0f,
                        source != null ? source.transform.position.z : 0f,
                        source != null ? source.HeightOffGround : 0f,
                        source != null && source.renderer != null && source.renderer.enabled,
                        false, -1, false);
                    f.flags |= material.flags;
                    // 0xF7 clears bit 8, so a gull frame without active material does not read as
                    // a mirrored sprite.
                    if (gull != null && !material.active) f.flags &= 0xF7;
                    if (foreignPlaying && material.active) f.flags |= 128;
                    // Logged once per boss id, when the body is hidden and no playing substitute
                    // was found. It lists the first animator sharing the body's collection, the
                    // first with a clip, and the first lit one.
                    if (!foreignPlaying && source != null && source.renderer != null &&
                        !source.renderer.enabled && bossIntroDummyMissLogged.Add(f.id))
                    {
                        tk2dSpriteAnimator[] animators =
                            actor.GetComponentsInChildren<tk2dSpriteAnimator>(true);
                        string same = "none";
                        string playing = "none";
                        string lit = "none";
                        for (int a = 0; a < animators.Length; a++)
                        {
                            tk2dSpriteAnimator an = animators[a];
                            if (an == null || an.Sprite == null || ReferenceEquals(an.Sprite, source)) continue;
                            bool on = an.Sprite.renderer != null && an.Sprite.renderer.enabled;
                            bool clip = an.CurrentClip != null;
                            bool col = an.Sprite.Collection == source.Collection;
                            if (col && same == "none") same = an.gameObject.name + "/on=" + (on ? 1 : 0);
                            if (clip && playing == "none") playing = an.gameObject.name + "/on=" + (on ? 1 : 0);
                            if (on && lit == "none")
                                lit = an.gameObject.name + "/" + (col ? "sameCol" : "diffCol");
                        }
                        LogBoth("BOSS-INTRO-NODUMMY id=" + f.id +
                            " bodyCollection=" + (source.Collection != null ? source.Collection.name : "null") +
                            " animators=" + animators.Length +
                            " sameCol=" + same + " playing=" + playing + " lit=" + lit);
                    }
                    // These fields are overwritten even when the material is inactive, so the
                    // sprite ids become -1.
                    f.introSprite = material.introSprite;
                    f.introPosition = new Vector3(material.x, material.y, material.z);
                    f.introHeight = material.introHeight;
                    f.gunSprite = material.gunSprite;
                    mirroredIntroSpriteVisible = material.active;
                    if (material.active) RecordBossIntroMaterialSent(f, actor);
                    else if (material.recordMissing)
                    {
                        if (gull != null) f.flags &= 0xF7;
                        RecordBossIntroMaterialUnavailable(f);
                    }
                }
                // Gull frames fall back to 0 instead of -1 for an absent intro or gun sprite. This
                // keeps them within the rules BossIntroFieldsValid applies when bits 8 or 32 are
                // clear.
                if (gull != null)
                {
                    if (!guidedIntroSpriteVisible && !mirroredIntroSpriteVisible && f.introSprite < 0)
                        f.introSprite = 0;
                    if ((f.flags & 32) == 0) f.gunSprite = 0;
                }
                tk2dSprite shadow = actor.ShadowObject != null ? actor.ShadowObject.GetComponent<tk2dSprite>() : null;
                if (shadow != null)
                {
                    f.shadowPosition = (Vector2)shadow.transform.position;
                    f.shadowSprite = shadow.spriteId;
                    f.shadowHeight = shadow.HeightOffGround;
                    if (shadow.renderer.enabled) f.flags |= 64;
                }
                // Outside an intro, a DraGun spotlight reuses introPosition: x and y hold the
                // spotlight position and z holds the shrink amount.
                if (!running)
                {
                    DraGunController draGun = actor.GetComponent<DraGunController>();
                    if (draGun != null && draGun.SpotlightEnabled)
                    {
                        anyHostSpotlight = true;
                        f.introPosition = new Vector3(
                            draGun.SpotlightPos.x,
                            draGun.SpotlightPos.y,
                            draGun.SpotlightShrink);
                    }
                }
                frames.Add(f);
                // The cap of 12 keeps a packet at no more than 12 + 12 × 104 = 1260 bytes.
                if (frames.Count == 12) break;
            }
        }

        /// <summary>
        /// Header layout: bytes 0–3 magic, byte 4 message type 112, byte 5 global flags, byte 6
        /// frame count, byte 7 wire revision, bytes 8–11 sequence. Each frame then takes 104 bytes.
        /// An empty list yields a 12-byte packet.
        /// </summary>
        private bool SendHostBossState(List<BossFrame> frames, bool anyHostSpotlight)
        {
            byte[] p = new byte[12 + frames.Count * 104];
            ProjectileWire.WriteUInt32(p, 0, Magic); p[4] = 112;
            // Camera flags (1 manual control, 2 locked to room) are set only when the game exists,
            // is not paused and has a main camera.
            if (GameManager.HasInstance && !GameManager.Instance.IsPaused &&
                GameManager.Instance.MainCameraController != null)
            {
                CameraController cc = GameManager.Instance.MainCameraController;
                if (cc.ManualControl) p[5] |= 1;
                if (cc.LockToRoom) p[5] |= 2;
            }
            if (anyHostSpotlight) p[5] |= 8;
            if (SilencerInstance.s_MaxRadiusLimiter.HasValue &&
                SilencerInstance.s_MaxRadiusLimiter.Value > 0f)
                p[5] |= 16;
            // Bit 4 is set only when pit tiles are blocked in the room of a frame being sent.
            if (hostBossPitTilesBlocked)
            {
                for (int i = 0; i < frames.Count; i++)
                {
                    if (frames[i].room == hostBossPitTilesRoom)
                    {
                        p[5] |= 4;
                        break;
                    }
                }
            }
            p[6] = (byte)frames.Count;
            p[7] = WireRevision;
            // The sequence is incremented before writing, so the first packet carries 1.
            ProjectileWire.WriteUInt32(p, 8, ++bossSequence);
            for (int i = 0; i < frames.Count; i++)
            {
                BossFrame f = frames[i];
                int o = 12 + i * 104;
                // id and room coordinates are cast to 16 bits, so values outside 0–65535 wrap.
                ProjectileWire.WriteUInt16(p, o, (ushort)f.id);
                p[o + 2] = f.flags;
                p[o + 3] = (byte)(f.phase | f.gullExecutedPhase << 4);
                ProjectileWire.WriteUInt16(p, o + 4, (ushort)f.room.x);
                ProjectileWire.WriteUInt16(p, o + 6, (ushort)f.room.y);
                ProjectileWire.WriteSingle(p, o + 8, f.health);
                ProjectileWire.WriteSingle(p, o + 12, f.maximum);
                ProjectileWire.WriteSingle(p, o + 16, f.camera.x);
                ProjectileWire.WriteSingle(p, o + 20, f.camera.y);
                ProjectileWire.WriteSingle(p, o + 24, f.height);
                ProjectileWire.WriteSingle(p, o + 28, f.scale);
                ProjectileWire.WriteSingle(p, o + 32, f.spriteOffset.x);
                ProjectileWire.WriteSingle(p, o + 36, f.spriteOffset.y);
                // Signed sprite ids are written as raw 32-bit values, so -1 goes out as
                // 0xFFFFFFFF.
                ProjectileWire.WriteUInt32(p, o + 40, (uint)f.introSprite);
                ProjectileWire.WriteSingle(p, o + 44, f.introPosition.x);
                ProjectileWire.WriteSingle(p, o + 48, f.introPosition.y);
                ProjectileWire.WriteSingle(p, o + 52, f.introPosition.z);
                ProjectileWire.WriteUInt32(p, o + 56, (uint)f.gunSprite);
                ProjectileWire.WriteSingle(p, o + 60, f.introHeight);
                ProjectileWire.WriteSingle(p, o + 64, f.shadowPosition.x);
                ProjectileWire.WriteSingle(p, o + 68, f.shadowPosition.y);
                ProjectileWire.WriteUInt32(p, o + 72, (uint)f.shadowSprite);
                ProjectileWire.WriteSingle(p, o + 76, f.shadowHeight);
                ProjectileWire.WriteSingle(p, o + 80, f.zoomTarget);
                ProjectileWire.WriteSingle(p, o + 84, f.zoomCurrent);
                ProjectileWire.WriteSingle(p, o + 88, f.color.r);
                ProjectileWire.WriteSingle(p, o + 92, f.color.g);
                ProjectileWire.WriteSingle(p, o + 96, f.color.b);
                ProjectileWire.WriteSingle(p, o + 100, f.color.a);
            }
            // The result of the broadcast decides whether BroadcastBossState lowers the clear
            // countdown.
            return BroadcastWorldPacket(p);
        }
    }
  }
