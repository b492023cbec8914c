/*
 * Keeps the Ammonomicon death summary pages in step for a co-op session, syncs the one-shot drink
 * on demon face fountains between client and host, and records death captures for one boss on the
 * host. Death pages go into a known-page list through scene scans and registration.
 * SelectDeathSummaryPages then picks the left and right pages of the active book, and teammate
 * equipment is added to the right page's renderer. For demon faces, Harmony patches record each
 * face, route its hit call through SubmitDemonFaceWater, and publish state from the host. Demon
 * wall captures are tied to one world, floor, epoch and session, and any mismatch clears every
 * capture and its coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Page chosen by SelectDeathSummaryPages: the right page when one exists, otherwise the
        /// left.
        /// </summary>
        private AmmonomiconDeathPageController deathSummaryPage;
        private AmmonomiconDeathPageController deathSummaryLeftPage;
        private AmmonomiconDeathPageController deathSummaryRightPage;
        private bool deathSummaryBound;
        /// <summary>
        /// RefreshMissingTeammateEquipment acts only when this renderer, deathSummaryRightHost and
        /// deathSummaryRightPanel are all set and deathSummaryRightPageOwner is the page being
        /// refreshed.
        /// </summary>
        private AmmonomiconPageRenderer deathSummaryRightRenderer;
        private AmmonomiconDeathPageController deathSummaryRightPageOwner;
        private Transform deathSummaryRightHost;
        private dfPanel deathSummaryRightPanel;
        /// <summary>
        /// Counts the DiscoverDeathSummaryPages calls that actually ran a scene scan.
        /// </summary>
        private long deathSummaryScanCount;
        private int deathSummaryEquipmentCells;
        /// <summary>
        /// Only meaningful while deathSummarySavedGameTypeSet is true; RestoreDeathSummaryGameType
        /// consumes it once.
        /// </summary>
        private GameManager.GameType deathSummarySavedGameType;
        private bool deathSummarySavedGameTypeSet;
        /// <summary>
        /// When set, RestoreDeathSummaryGameType also writes null into the field reached through
        /// NativeSecondaryPlayer.
        /// </summary>
        private bool deathSummarySecondarySet;
        private static readonly FieldInfo NativeSecondaryPlayer;
        /// <summary>
        /// Discovery skips its scan only when this and deathSummaryDiscoverySeeded are both true; a
        /// failed registration clears it so the next discovery scans again.
        /// </summary>
        private bool deathSummaryLifecycleHooked;
        private bool deathSummaryDiscoverySeeded;
        private Coroutine demonWallCaptureRoutine;
        private Dungeon demonWallCaptureWorld;
        private int demonWallCaptureFloor;
        private int demonWallCaptureErrors;
        private uint demonWallCaptureEpoch;
        private Guid demonWallCaptureSession;
        /// <summary>
        /// True only for the span of the ApplyLocalDowning call in
        /// ForceLocalPlayerDownForSettlement, and reset on both the normal and the exception path.
        /// </summary>
        private bool suppressWipeDeathAnimation;
        private readonly List<tk2dBaseSprite> deathSummaryRightSprites = new List<tk2dBaseSprite>();
        private string deathSummaryReport;
        private string deathSummaryBoundPage;
        private readonly List<DeathSummaryCell> deathSummaryEquipment = new List<DeathSummaryCell>();
        /// <summary>
        /// Short status text naming which settlement or death-page path ran and how it ended.
        /// </summary>
        private string deathSummaryOpenReport;
        /// <summary>
        /// Each page appears once; destroyed entries are pruned by SelectDeathSummaryPages.
        /// </summary>
        private readonly List<AmmonomiconDeathPageController> deathSummaryKnownPages =
            new List<AmmonomiconDeathPageController>();
        /// <summary>
        /// Keyed by enemy state id and capped at 32 entries by BeginDemonWallDeathCapture.
        /// </summary>
        private readonly Dictionary<int, DemonWallDeathCapture> demonWallDeathCaptures =
            new Dictionary<int, DemonWallDeathCapture>();
        /// <summary>
        /// Replaced with a fresh object on every clear and handed to each new capture coroutine as
        /// its generation token.
        /// </summary>
        private object demonWallCaptureGeneration;
        private float demonWallCaptureClock;
        /// <summary>
        /// SubmitDemonFaceWater scans these values by object id so a face already awaiting an
        /// answer is not requested twice.
        /// </summary>
        private readonly Dictionary<uint, ClientEnvironmentRequest> pendingEnvironmentRequests =
            new Dictionary<uint, ClientEnvironmentRequest>();

        /// <summary>
        /// Walks slots 0 to 3. At the first slot where ShouldRefreshMissingEquipment agrees, it
        /// appends the missing teammate equipment to the right page once and returns, so later
        /// slots are not checked on that call.
        /// </summary>
        private void RefreshMissingTeammateEquipment(AmmonomiconDeathPageController page)
        {
            bool rightPageReady = deathSummaryRightRenderer != null
                && deathSummaryRightHost != null && deathSummaryRightPanel != null;
            bool rightPageIsCurrent = rightPageReady
                && ReferenceEquals(deathSummaryRightPageOwner, page);
            for (int slot = 0; slot <= 3; slot++)
            {
                PlayerRunStats stats = DeathSummaryStats(slot);
                // A slot counts as complete only with stats, a non-empty participant id and at
                // least one card item.
                bool complete = stats != null && stats.participantId != Guid.Empty
                    && stats.cardItems != null && stats.cardItems.Count > 0;
                if (!SettlementFlowRules.ShouldRefreshMissingEquipment(
                        rightPageReady, rightPageIsCurrent, stats != null, complete,
                        HasEquipmentCells(slot)))
                    continue;
                AppendMissingTeammateEquipment(deathSummaryRightRenderer, deathSummaryRightHost,
                    deathSummaryRightPanel, deathSummaryRightSprites);
                // Records the cell count after the append so later refreshes can compare against
                // it.
                deathSummaryEquipmentCells = deathSummaryEquipment.Count;
                return;
            }
        }

        /// <summary>
        /// Looks up the pickup by id and adds a copy of its sprite to the page as a clipped sprite
        /// with a thin black outline. The sprite is parented to host and centred on the panel. A
        /// missing pickup, sprite or collection, or any exception, yields null.
        /// </summary>
        private tk2dBaseSprite AppendTeammatePickup(
            AmmonomiconPageRenderer renderer, Transform host, dfPanel panel, int pickupId)
        {
            try
            {
                PickupObject pickup = PickupObjectDatabase.GetById(pickupId);
                if (pickup == null) return null;
                tk2dBaseSprite source = pickup.sprite;
                if (source == null || source.Collection == null) return null;
                var sprite = renderer.AddSpriteToPage<tk2dClippedSprite>(
                    source.Collection, source.spriteId);
                if (sprite == null) return null;
                SpriteOutlineManager.AddScaledOutlineToSprite<tk2dClippedSprite>(
                    sprite, Color.black, 0.1f, 0.01f);
                sprite.transform.parent = host;
                sprite.transform.position = panel.GetCenter();
                return sprite;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Runs the renderer's non-public HandleDeathItemsClipping coroutine for the given panel
        /// and sprites through reflection. If the method is absent, returns no enumerator, or
        /// throws, nothing happens.
        /// </summary>
        private void StartDeathItemsClipping(
            AmmonomiconPageRenderer renderer, dfPanel panel, List<tk2dBaseSprite> sprites)
        {
            try
            {
                MethodInfo helper = typeof(AmmonomiconPageRenderer).GetMethod(
                    "HandleDeathItemsClipping",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (helper == null) return;
                IEnumerator routine = helper.Invoke(
                    renderer, new object[] { panel, sprites }) as IEnumerator;
                // Started on the renderer, so the routine lives and stops with that renderer
                // object.
                if (routine != null)
                    renderer.StartCoroutine(routine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps a player to a slot from 0 to 3. The primary player is the local slot. Any other
        /// player is matched by identity byte against remote peers that have an identity, skipping
        /// the local slot, so when two peers share an identity the lower slot wins. Returns -1 for
        /// null or when no peer matches.
        /// </summary>
        private int SlotOfPlayer(PlayerController player)
        {
            if (player == null) return -1;
            int local = SettlementFlowRules.ResolveLocalSlot(IsClient, mySlot);
            if (player.IsPrimaryPlayer) return local;
            byte id = (byte)player.characterIdentity;
            for (int slot = 0; slot <= 3; slot++)
            {
                Peer p;
                if (slot != local && remotePlayers.TryGetValue(slot, out p)
                    && p != null && p.hasIdentity && p.charIdentity == id)
                    return slot;
            }
            return -1;
        }

        /// <summary>
        /// Zeroes health and armor if the primary player still lives, then downs it through
        /// ApplyLocalDowning with the wipe death animation suppressed. The result is whatever
        /// localDowned holds afterwards. It returns false with a report string when there is no
        /// player or the call throws.
        /// </summary>
        private bool ForceLocalPlayerDownForSettlement()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                PlayerController primary = gm == null ? null : gm.PrimaryPlayer;
                if (primary == null || primary.healthHaver == null)
                {
                    deathSummaryOpenReport = "custom-no-player";
                    return false;
                }
                if (!primary.healthHaver.IsDead)
                {
                    primary.healthHaver.ForceSetCurrentHealth(0f);
                    primary.healthHaver.Armor = 0f;
                }
                suppressWipeDeathAnimation = true;
                ApplyLocalDowning(primary, true);
                // Cleared straight after the call, and again in the catch, so the flag never
                // outlives this method.
                suppressWipeDeathAnimation = false;
                deathSummaryOpenReport = localDowned ? "custom" : "custom-not-downed";
                return localDowned;
            }
            catch (Exception ex)
            {
                suppressWipeDeathAnimation = false;
                deathSummaryOpenReport = "custom-failed: " + ex.GetType().Name;
                LogBoth("Custom settlement downing failed: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Drops the primary player to zero health and armor, then invokes the non-public
        /// PlayerController.Die with Vector2.zero through reflection. Returns true only when that
        /// invoke completes without throwing.
        /// </summary>
        private bool KillLocalPlayerForDeathPage()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.PrimaryPlayer == null)
                {
                    deathSummaryOpenReport = "no-player";
                    return false;
                }
                PlayerController p = gm.PrimaryPlayer;
                if (p.healthHaver != null && !p.healthHaver.IsDead)
                {
                    p.healthHaver.ForceSetCurrentHealth(0f);
                    p.healthHaver.Armor = 0f;
                }
                MethodInfo die = typeof(PlayerController).GetMethod(
                    "Die", BindingFlags.Instance | BindingFlags.NonPublic);
                if (die == null)
                {
                    deathSummaryOpenReport = "no-die-method";
                    return false;
                }
                die.Invoke(p, new object[] { Vector2.zero });
                deathSummaryOpenReport = "die(auto)";
                return true;
            }
            catch (Exception e)
            {
                // Reflection wraps the callee's exception in TargetInvocationException, so the
                // inner exception is unwrapped to report the real cause.
                Exception inner = e is TargetInvocationException && e.InnerException != null
                    ? e.InnerException : e;
                deathSummaryOpenReport =
                    "die-failed: " + e.GetType().Name + " <- " + inner.GetType().Name + " " + inner.Message;
                LogBoth("Death page die() failed on this end: " + inner.GetType().Name + " " + inner.Message +
                    '\n' + inner.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// One-shot restore of the game type saved for the death summary, and of the secondary
        /// player field when it was set.
        /// </summary>
        private void RestoreDeathSummaryGameType()
        {
            if (!deathSummarySavedGameTypeSet) return;
            // Cleared before the GameManager check, so a saved type is consumed even when there is
            // no GameManager to restore it to.
            deathSummarySavedGameTypeSet = false;
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            gm.CurrentGameType = deathSummarySavedGameType;
            if (deathSummarySecondarySet)
            {
                NativeSecondaryPlayer.SetValue(gm, null);
                deathSummarySecondarySet = false;
            }
        }

        /// <summary>
        /// Returns the first non-primary entry of AllPlayers. Returns null when the array is null,
        /// no such player exists, or reading it throws.
        /// </summary>
        private static PlayerController DeathSummarySecondPlayer(GameManager gm)
        {
            try
            {
                PlayerController[] all = gm.AllPlayers;
                if (all == null) return null;
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && !all[i].IsPrimaryPlayer) return all[i];
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Does nothing when no page is held and nothing is bound, so repeated calls do not
        /// overwrite the report with a newer reason.
        /// </summary>
        private void UnbindDeathSummary(string reason)
        {
            if (deathSummaryPage == null &&
                deathSummaryLeftPage == null &&
                deathSummaryRightPage == null &&
                !deathSummaryBound) return;
            deathSummaryPage = null;
            deathSummaryLeftPage = null;
            deathSummaryRightPage = null;
            deathSummaryBound = false;
            deathSummaryBoundPage = "";
            deathSummaryReport = "unbound(" + reason + ")";
        }

        /// <summary>
        /// Registers every death page under the same root, including inactive ones, so both halves
        /// of one book are known. Then registers the page itself.
        /// </summary>
        private void RegisterDeathSummaryPage(AmmonomiconDeathPageController page)
        {
            if (page == null) return;
            try
            {
                Transform root = page.transform.root;
                AmmonomiconDeathPageController[] pages =
                    root.GetComponentsInChildren<AmmonomiconDeathPageController>(true);
                for (int i = 0; i < pages.Length; i++) RememberDeathSummaryPage(pages[i]);
                RememberDeathSummaryPage(page);
            }
            catch (Exception e)
            {
                // Lets the next DiscoverDeathSummaryPages call scan the scene again.
                deathSummaryLifecycleHooked = false;
                LogBoth("Death summary discovery fallback: " + e.Message);
            }
        }

        private void RememberDeathSummaryPage(AmmonomiconDeathPageController page)
        {
            if (page != null && !deathSummaryKnownPages.Contains(page))
                deathSummaryKnownPages.Add(page);
        }

        /// <summary>
        /// Scans the scene unless discovery is both seeded and hooked, so while hooks are missing
        /// every call rescans. FindObjectsOfType without arguments finds only active objects; their
        /// inactive sibling pages come in through RegisterDeathSummaryPage's root search.
        /// </summary>
        private void DiscoverDeathSummaryPages()
        {
            if (deathSummaryDiscoverySeeded && deathSummaryLifecycleHooked) return;
            deathSummaryDiscoverySeeded = true;
            deathSummaryScanCount++;
            AmmonomiconDeathPageController[] pages =
                UnityEngine.Object.FindObjectsOfType<AmmonomiconDeathPageController>();
            for (int i = 0; i < pages.Length; i++) RegisterDeathSummaryPage(pages[i]);
        }

        /// <summary>
        /// Prunes destroyed pages and takes the active page with the highest list index. It then
        /// pairs the left and right pages that share its root, with later entries winning, and
        /// prefers the right page. Any change to the pair unbinds first. Returns true when a page
        /// was chosen, which always holds once an active page is found.
        /// </summary>
        private bool SelectDeathSummaryPages()
        {
            AmmonomiconDeathPageController active = null;
            // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = deathSummaryKnownPages.Count - 1; i >= 0; i--)
            {
                AmmonomiconDeathPageController candidate = deathSummaryKnownPages[i];
                if (candidate == null)
                    deathSummaryKnownPages.RemoveAt(i);
                else if (active == null && candidate.gameObject.activeInHierarchy)
                    active = candidate;
            }
            if (active == null) return false;
            Transform root = active.transform.root;
            AmmonomiconDeathPageController left = null;
            AmmonomiconDeathPageController right = null;
            for (int i = 0; i < deathSummaryKnownPages.Count; i++)
            {
                AmmonomiconDeathPageController candidate = deathSummaryKnownPages[i];
                if (candidate.transform.root != root) continue;
                if (candidate.isRightPage) right = candidate;
                else left = candidate;
            }
            if (left != deathSummaryLeftPage ||
                right != deathSummaryRightPage)
                UnbindDeathSummary("page-changed");
            deathSummaryLeftPage = left;
            deathSummaryRightPage = right;
            deathSummaryPage = right != null ? right : left;
            return deathSummaryPage != null;
        }

        /// <summary>
        /// Harmony postfix entry point; ticks the death summary with a zero time step.
        /// </summary>
        public static void DeathSummaryLeftPagePostfix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.TickDeathSummary(0f);
        }

        /// <summary>
        /// Harmony finalizer: restores the saved game type whether or not the patched method threw,
        /// then returns the exception unchanged so it still propagates.
        /// </summary>
        public static Exception DeathSummaryInitFinalizer(Exception __exception)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.RestoreDeathSummaryGameType();
            return __exception;
        }

        private static readonly MethodInfo demonFaceWaterHit;
        private static readonly FieldInfo demonFaceWaterDrunk;

        /// <summary>
        /// Three patches: a Start postfix records each face, a HandleTrigger transpiler redirects
        /// its hit call, and a postfix on the hit method publishes from the host.
        /// </summary>
        private void InstallDemonFaceWaterHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(DemonFaceController), "Start"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DemonFaceWaterStartPostfix"));
            harmony.Patch(AccessTools.Method(typeof(DemonFaceController), "HandleTrigger"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DemonFaceWaterTriggerTranspiler"));
            harmony.Patch(demonFaceWaterHit,
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DemonFaceWaterHitPostfix"));
        }

        /// <summary>
        /// Stores the face with the dungeon current at Start, so bindings from earlier dungeons can
        /// be dropped later.
        /// </summary>
        public static void DemonFaceWaterStartPostfix(DemonFaceController __instance)
        {
            demonFaceWaterBindings.Add(new DemonFaceWaterBinding
            {
                Face = __instance,
                Dungeon = GameManager.Instance.Dungeon,
                Id = EnvironmentId(15, __instance)
            });
        }

        /// <summary>
        /// Rewrites every call or callvirt to the hit method into a static call to
        /// SubmitDemonFaceWater. The face instance already on the stack becomes that method's
        /// argument, so the stack shape is unchanged. All other instructions pass through
        /// untouched.
        /// </summary>
        public static IEnumerable<CodeInstruction> DemonFaceWaterTriggerTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo replacement = AccessTools.Method(
                typeof(EtgMultiplayerPlugin), "SubmitDemonFaceWater");
            foreach (CodeInstruction instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Call ||
                        instruction.opcode == OpCodes.Callvirt) &&
                    Equals(instruction.operand, demonFaceWaterHit))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Outside a started client session it runs the original hit directly. On a client it never
        /// runs the hit locally. It stops if the face is already drunk or scene, transport or peer
        /// are not ready. It also stops if a request for this id is pending or queued. Otherwise it
        /// sends a request carrying a non-zero sequence, the position and the local slot.
        /// </summary>
        public static void SubmitDemonFaceWater(DemonFaceController face)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient)
            {
                demonFaceWaterHit.Invoke(face, null);
                return;
            }
            if ((bool)demonFaceWaterDrunk.GetValue(face) ||
                !plugin.EnvironmentSceneReady() || !plugin.TransportReady ||
                !plugin.HasManualPeer)
                return;

            int id = EnvironmentId(15, face);
            foreach (ClientEnvironmentRequest request in plugin.pendingEnvironmentRequests.Values)
                if (request.id == id) return;
            foreach (byte[] packet in plugin.pendingEnvironmentSends)
                if (BitConverter.ToInt32(packet, 8) == id) return;

            uint sequence = ++plugin.environmentRequestCounter;
            // Skips 0 on wraparound: a counter at uint.MaxValue steps to 0 and then to 1.
            if (sequence == 0) sequence = ++plugin.environmentRequestCounter;
            Vector3 position = face.transform.position;
            DemonFaceWaterEvent value = new DemonFaceWaterEvent
            {
                Id = id,
                Sequence = sequence,
                X = position.x,
                Y = position.y,
                Slot = plugin.mySlot,
                Request = true
            };
            plugin.DispatchEnvironmentRequest(
                DemonFaceWaterWire.Build(value, WireRevision), id, sequence);
        }

        /// <summary>
        /// Host only: after the real hit has run, publishes state if the face ended up drunk.
        /// </summary>
        public static void DemonFaceWaterHitPostfix(DemonFaceController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient ||
                !plugin.hosting || !plugin.EnvironmentSceneReady() ||
                !(bool)demonFaceWaterDrunk.GetValue(__instance)) return;
            plugin.PublishDemonFaceWater(__instance, EnvironmentId(15, __instance));
        }

        /// <summary>
        /// Publishes at most once per id, because an existing entry in environmentStates stops it.
        /// That guard matters since TickDemonFaceWater calls this on every pass for each drunk
        /// face. The state has revision 1, is marked terminal, and is sent with the arguments 5 and
        /// 0.
        /// </summary>
        private void PublishDemonFaceWater(DemonFaceController face, int id)
        {
            if (environmentStates.ContainsKey(id)) return;
            EnvironmentState state = new EnvironmentState
            {
                id = id,
                kind = 15,
                revision = 1,
                position = face.transform.position,
                terminalTrigger = true
            };
            environmentStates[id] = state;
            PublishEnvironmentState(state, 5, 0);
        }

        /// <summary>
        /// Host handling of a client request. It looks for a binding in the current dungeon with
        /// the requested id. It returns 2 after republishing when the face is already drunk, 1
        /// after running the hit, and 3 when no binding matches.
        /// </summary>
        private byte ApplyDemonFaceWaterRequest(DemonFaceWaterEvent value)
        {
            foreach (DemonFaceWaterBinding binding in demonFaceWaterBindings)
            {
                if (binding.Face == null || binding.Dungeon !=
                    GameManager.Instance.Dungeon || binding.Id != value.Id)
                    continue;
                if ((bool)demonFaceWaterDrunk.GetValue(binding.Face))
                {
                    PublishDemonFaceWater(binding.Face, binding.Id);
                    return 2;
                }
                demonFaceWaterHit.Invoke(binding.Face, null);
                return 1;
            }
            return 3;
        }

        /// <summary>
        /// Ignores request events. A state event clears pending requests for the id and stores the
        /// state, using its sequence as the revision. It then ticks at once so matching faces are
        /// marked drunk without waiting.
        /// </summary>
        private void HandleDemonFaceWaterState(DemonFaceWaterEvent value)
        {
            if (value.Request) return;
            ClearPendingEnvironmentRequestsForObject(value.Id, 0);
            environmentStates[value.Id] = new EnvironmentState
            {
                id = value.Id,
                kind = 15,
                revision = value.Sequence,
                position = new Vector2(value.X, value.Y),
                lastStatus = 5,
                terminalTrigger = true
            };
            TickDemonFaceWater();
        }

        /// <summary>
        /// Walks backwards so bindings whose face is destroyed or belongs to another dungeon can be
        /// removed in place. A client sets the drunk flag on any face whose id has a state. A host
        /// republishes any face that is already drunk.
        /// </summary>
        private void TickDemonFaceWater()
        {
            for (int i = demonFaceWaterBindings.Count - 1; i >= 0; i--)
            {
                DemonFaceWaterBinding binding = demonFaceWaterBindings[i];
                if (binding.Face == null || binding.Dungeon !=
                    GameManager.Instance.Dungeon)
                {
                    demonFaceWaterBindings.RemoveAt(i);
                }
                else if (IsClient)
                {
                    if (environmentStates.ContainsKey(binding.Id))
                        demonFaceWaterDrunk.SetValue(binding.Face, true);
                }
                else if (hosting && (bool)demonFaceWaterDrunk.GetValue(binding.Face))
                {
                    PublishDemonFaceWater(binding.Face, binding.Id);
                }
            }
        }

        /// <summary>
        /// The prefix hands its capture to the finalizer through Harmony's __state, so a throw in
        /// OnBossDeath can close the capture it began.
        /// </summary>
        private void InstallDemonWallDeathCapture(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(DemonWallDeathController), "OnBossDeath"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ObserveDemonWallDeath"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FinishDemonWallDeathObservation"));
        }

        /// <summary>
        /// Captures run only on a hosting, started, non-client session. It also needs a non-zero
        /// epoch, a session id, dummy support, a dungeon, and no level load in progress.
        /// </summary>
        private bool DemonWallCaptureReady(GameManager gm)
        {
            return !IsClient && hosting && sessionStarted &&
                sessionEpoch != 0 && wireSessionId != Guid.Empty &&
                CanCreateEnemyDummies() && gm != null &&
                gm.Dungeon != null && !gm.IsLoadingLevel;
        }

        private bool DemonWallCaptureScopeMatches(Dungeon world)
        {
            return ReferenceEquals(demonWallCaptureWorld, world) &&
                demonWallCaptureFloor == hostFloorCounter &&
                demonWallCaptureEpoch == sessionEpoch &&
                demonWallCaptureSession == wireSessionId;
        }

        /// <summary>
        /// When not ready, clears only if something is still held, then returns false. When the
        /// world, floor, epoch or session changed, clears everything and adopts the new scope. True
        /// means the caller may record.
        /// </summary>
        private bool EnsureDemonWallCaptureScope()
        {
            GameManager gm = GameManager.Instance;
            if (!DemonWallCaptureReady(gm))
            {
                if (!ReferenceEquals(demonWallCaptureWorld, null) ||
                    demonWallDeathCaptures.Count != 0 ||
                    demonWallCaptureRoutine != null)
                    ClearDemonWallDeathCaptures();
                return false;
            }
            if (!DemonWallCaptureScopeMatches(gm.Dungeon))
            {
                ClearDemonWallDeathCaptures();
                demonWallCaptureWorld = gm.Dungeon;
                demonWallCaptureFloor = hostFloorCounter;
                demonWallCaptureEpoch = sessionEpoch;
                demonWallCaptureSession = wireSessionId;
            }
            return true;
        }

        /// <summary>
        /// Acts only for the actor with the fixed enemy GUID that has no companion owner. It needs
        /// that actor's enemy state entry with an id from 0 to TrapOwnerFamily, on the current
        /// floor and not tombstoned. Returns null when that id is already captured or 32 captures
        /// are held.
        /// </summary>
        private DemonWallDeathCapture BeginDemonWallDeathCapture(
            DemonWallDeathController controller)
        {
            if (!EnsureDemonWallCaptureScope() || controller == null) return null;
            AIActor root = controller.GetComponent<AIActor>();
            if (root == null || root.EnemyGuid != "f3b04a067a65492f8b279130323b41f0" ||
                root.CompanionOwner != null) return null;

            foreach (KeyValuePair<int, EnemyState> entry in enemyStates)
            {
                if (entry.Key < 0 || entry.Key > TrapOwnerFamily ||
                    entry.Value == null ||
                    entry.Value.floor != hostFloorCounter ||
                    IsEnemyTombstoned(entry.Key) ||
                    !ReferenceEquals(entry.Value.actor, root)) continue;
                if (demonWallDeathCaptures.ContainsKey(entry.Key) ||
                    demonWallDeathCaptures.Count >= 32)
                    return null;
                var capture = new DemonWallDeathCapture
                {
                    id = entry.Key,
                    root = root.gameObject,
                    actorIdentity = root
                };
                // Added before the sampler and resources are built, so a failure there can close
                // this entry before the exception is rethrown.
                demonWallDeathCaptures.Add(entry.Key, capture);
                try
                {
                    capture.sampler = new DemonWallDeathSampler(root);
                    capture.resources = new DemonWallDeathResources(root);
                    capture.materialKey = capture.resources.MaterialKey;
                }
                catch
                {
                    EndDemonWallDeathCapture(capture);
                    throw;
                }
                return capture;
            }
            return null;
        }

        /// <summary>
        /// Harmony prefix. Errors are passed to DemonWallCaptureFailed and not rethrown, so
        /// OnBossDeath still runs. The tick is told the scope is ready because Begin has just
        /// ensured it.
        /// </summary>
        private static void ObserveDemonWallDeath(
            DemonWallDeathController __instance, out DemonWallDeathCapture __state)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            try
            {
                __state = plugin.BeginDemonWallDeathCapture(__instance);
                if (__state != null) plugin.TickDemonWallDeathCaptures(true);
            }
            catch (Exception error)
            {
                plugin.DemonWallCaptureFailed(error);
            }
        }

        /// <summary>
        /// Closes the capture and reports only when OnBossDeath threw after a capture began.
        /// Returns the exception unchanged so it still propagates.
        /// </summary>
        private static Exception FinishDemonWallDeathObservation(
            Exception __exception, DemonWallDeathCapture __state)
        {
            if (__exception != null && __state != null)
            {
                EndDemonWallDeathCapture(__state);
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null) plugin.DemonWallCaptureFailed(__exception);
            }
            return __exception;
        }

        /// <summary>
        /// Logs at most the first 8 failures; ClearDemonWallDeathCaptures resets the counter. The
        /// log call is guarded so reporting cannot throw.
        /// </summary>
        private void DemonWallCaptureFailed(Exception error)
        {
            if (++demonWallCaptureErrors <= 8)
            {
                try { LogBoth("DemonWall death observation failed: " + error); }
                catch { }
            }
        }

        /// <summary>
        /// Starts at most one sampling coroutine, and only while some capture is still open. It
        /// passes the current generation token.
        /// </summary>
        private void TickDemonWallDeathCaptures(bool scopeReady = false)
        {
            if ((!scopeReady && !EnsureDemonWallCaptureScope()) ||
                demonWallCaptureRoutine != null) return;
            foreach (DemonWallDeathCapture capture in demonWallDeathCaptures.Values)
            {
                if (capture.closed) continue;
                demonWallCaptureRoutine = StartCoroutine(
                    ObserveDemonWallDeathFrames(demonWallCaptureGeneration));
                break;
            }
        }

        /// <summary>
        /// Keeps the sequence non-zero: after uint.MaxValue it wraps to 0 and is set to 1.
        /// </summary>
        private static void NextDemonWallDeathSequence(DemonWallDeathCapture capture)
        {
            if (++capture.sequence == 0) capture.sequence = 1;
        }

        /// <summary>
        /// Idempotent close. updatedAt takes the current unscaled time, or -1 when that is not
        /// finite or is negative. The frame becomes an Ended frame that keeps the last SampledAt (0
        /// if none). The sequence advances and all references are released.
        /// </summary>
        private static void EndDemonWallDeathCapture(DemonWallDeathCapture capture)
        {
            if (capture.closed) return;
            capture.closed = true;
            float now = Time.unscaledTime;
            capture.updatedAt = DemonWallDeathWire.Finite(now) && now >= 0 ? now : -1;
            capture.frame = new DemonWallDeathSampler.Frame
            {
                Ended = true,
                SampledAt = capture.frame == null ? 0 : capture.frame.SampledAt
            };
            NextDemonWallDeathSequence(capture);
            capture.sampler = null;
            capture.root = null;
            capture.actorIdentity = null;
            capture.resources = null;
            capture.materialKey = null;
            capture.packet = null;
        }

        /// <summary>
        /// Clears the sender, and swaps the generation token before stopping the routine. It then
        /// closes and drops every capture and resets the scope, clock and error count.
        /// </summary>
        private void ClearDemonWallDeathCaptures()
        {
            ClearDemonWallDeathSender();
            Coroutine routine = demonWallCaptureRoutine;
            demonWallCaptureGeneration = new object();
            demonWallCaptureRoutine = null;
            if (routine != null) StopCoroutine(routine);
            foreach (DemonWallDeathCapture capture in
                     demonWallDeathCaptures.Values)
                EndDemonWallDeathCapture(capture);
            demonWallDeathCaptures.Clear();
            demonWallCaptureWorld = null;
            // Epoch 0 and the empty GUID can never match a started session.
            demonWallCaptureSession = Guid.Empty;
            demonWallCaptureEpoch = 0;
            demonWallCaptureFloor = 0;
            demonWallCaptureClock = -1;
            demonWallCaptureErrors = 0;
        }
    }
}
