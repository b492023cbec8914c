/*
 * Runs multiplayer shrine use, split between client and host. Harmony hooks on the game's shrine
 * controllers let the host run native shrine code, capturing chest spawns and cost rejections into
 * the shared shrineNativeInvocation and capturedShrineOutcome fields. A client builds a pending
 * interaction and sends a use packet to the host. The host queues validated packets in
 * HandleShrineUsePacket, drains them a few per frame in TickHostShrineUses, and settles each
 * through shrineLedger in DecideShrineUse before publishing the decision. Clients apply the
 * returned state packets in HandleShrineStatePacket, matching them to their own pending
 * interactions by transaction number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
      /// <summary>
      /// Harmony finalizer: if the state handed over from the prefix is a ShrineNativeInvocation,
      /// it reports completion to FinishShrineNative, together with any exception the original
      /// method raised. Returning that same exception makes Harmony rethrow it, so the finalizer
      /// records the exception without hiding it. A null state, for example from a prefix that
      /// failed closed, does nothing.
      /// </summary>
      public static Exception ShrineEffectFinalizer(Exception __exception, object __state)
      {
          ShrineNativeInvocation invocation = __state as ShrineNativeInvocation;
          if (invocation != null) invocation.plugin.FinishShrineNative(invocation, __exception);
          return __exception;
      }

      /// <summary>
      /// Postfix on the cost check: a false result marks the current native invocation as
      /// cost-rejected. This only happens when that invocation targets this exact shrine instance.
      /// A true result, no invocation or a different shrine leave everything unchanged.
      /// </summary>
      public static void ShrineCostsPostfix(AdvancedShrineController __instance, bool __result)
      {
          EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
          if (plugin != null && !__result && plugin.shrineNativeInvocation != null &&
                  ReferenceEquals(plugin.shrineNativeInvocation.shrine, __instance))
              plugin.shrineNativeInvocation.costRejected = true;
      }

      /// <summary>
      /// Replaces the conversation coroutine the original returned with a
      /// ShrineConversationIterator that wraps it. This happens only while shrine authority is on.
      /// A null coroutine is passed through unwrapped.
      /// </summary>
      public static void ShrineConversationPostfix(Component __instance,
          ref IEnumerator __result)
      {
          EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
          if (plugin != null && plugin.ShrineAuthorityOn() && __result != null)
              __result = new ShrineConversationIterator(plugin, __instance, __result);
      }

      /// <summary>
      /// Prefix: returning true lets the original run. Non-blank shrines, a missing plugin or a
      /// missing instance pass straight through. For blank shrines, GateShrineTransaction decides
      /// whether the original runs and produces the __state handed on. Any exception returns false
      /// with __state still null, so the original is skipped and no invocation is finished.
      /// </summary>
      public static bool BlankShrinePrefix(AdvancedShrineController __instance, out object __state)
      {
          __state = null;
          EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
          if (plugin == null || __instance == null || !__instance.IsBlankShrine) return true;
          try
          {
              return plugin.GateShrineTransaction(__instance,
                  GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null,
                  true, out __state);
          }
          catch (Exception exception)
          {
              plugin.LogBoth("Blank shrine gate failed closed: " + exception.Message);
              return false;
          }
      }

      /// <summary>
      /// The three chest prefixes differ only in the outcome tag they pass. Each returns
      /// CaptureShrineChest's result, so the native chest spawn is suppressed whenever capture is
      /// active.
      /// </summary>
      public static bool ShrineRngChestPrefix(IntVector2 position)
      {
          return CaptureShrineChest(ShrineOutcome.RngChest, position);
      }

      public static bool ShrineRewardChestPrefix(IntVector2 position)
      {
          return CaptureShrineChest(ShrineOutcome.RewardChest, position);
      }

      public static bool ShrineRoomClearChestPrefix(IntVector2 position)
      {
          return CaptureShrineChest(ShrineOutcome.RoomClearChest, position);
      }

      /// <summary>
      /// Outside capture mode this returns true and the chest spawns normally. While capturing, it
      /// always returns false, so no chest spawns. The first valid chest records its outcome and
      /// cell for the invocation to report.
      /// </summary>
      private static bool CaptureShrineChest(ShrineOutcome outcome, IntVector2 position)
      {
          EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
          if (plugin == null || !plugin.capturingShrineOutcome) return true;
          ShrineNativeInvocation invocation = plugin.shrineNativeInvocation;
          // Fails the invocation when any of these holds: there is no invocation, its lease is no
          // longer current, a chest was already captured in this run, or either coordinate falls
          // outside the signed 16-bit range. For example, a position x of 40000 exceeds 32767 and
          // fails.
          if (invocation == null || !plugin.ShrineLeaseCurrent(invocation.lease) ||
                  plugin.capturedShrineOutcome != ShrineOutcome.None ||
                  position.x < short.MinValue || position.x > short.MaxValue ||
                  position.y < short.MinValue || position.y > short.MaxValue)
          {
              if (invocation != null) invocation.failed = true;
              return false;
          }
          plugin.capturedShrineOutcome = outcome;
          plugin.capturedShrineCell = position;
          return false;
      }

      /// <summary>
      /// The type tests run in order and the first match wins. A component of any other type gets
      /// null, which the use-count helpers below treat as unsupported.
      /// </summary>
      private static FieldInfo ShrineUseCountFieldOf(Component component)
      {
          if (component is AdvancedShrineController) return AdvancedUseCountField;
          if (component is BeholsterShrineController) return BeholsterUseCountField;
          if (component is ChallengeShrineController) return ChallengeUseCountField;
          if (component is ShrineController) return SimpleUseCountField;
          return null;
      }

      /// <summary>
      /// Returns -1 both for an unsupported type and for a field whose value is not a boxed int.
      /// Callers therefore read -1 as "unknown" rather than as a count.
      /// </summary>
      private static int ShrineUseCountOf(Component component)
      {
          FieldInfo field = ShrineUseCountFieldOf(component);
          if (field == null) return -1;
          object value = field.GetValue(component);
          return value is int ? (int)value : -1;
      }

      /// <summary>
      /// Does nothing at all for component types without a known use-count field.
      /// </summary>
      private static void SetShrineUseCount(Component component, int value)
      {
          FieldInfo field = ShrineUseCountFieldOf(component);
          if (field != null) field.SetValue(component, value);
      }

      // Identity from the room's base position and the doubled shrine
      // coordinates.
      private static int ShrineIdOf(Component component)
      {
          // Returns 0 for a missing component or transform. Every caller treats an id of 0 or
          // below as invalid.
          if (component == null || component.transform == null) return 0;
          Dungeonator.RoomHandler room = component.transform.position.GetAbsoluteRoom();
          // A shrine that lies outside any room is keyed against base position (0, 0).
          IntVector2 basePosition = room != null ? room.area.basePosition : IntVector2.Zero;
          // Doubling before rounding keeps half-unit positions apart. For example, x = 12.5 gives
          // 25 while x = 12.0 gives 24. Moving the shrine changes its id.
          int x = Mathf.RoundToInt(component.transform.position.x * 2f);
          int y = Mathf.RoundToInt(component.transform.position.y * 2f);
          return ShrineRules.ShrineIdOf(basePosition.x, basePosition.y, x, y);
      }

      /// <summary>
      /// Builds the flag set that ShrineRules.Classify turns into a ShrineKind. costKind and
      /// benefitKind start at -1, meaning not set. The first matching type returns. An unrecognised
      /// component returns with every flag false.
      /// </summary>
      private ShrineMarkers ShrineMarkersOf(Component component)
      {
          ShrineMarkers markers = new ShrineMarkers();
          markers.costKind = -1;
          markers.benefitKind = -1;
          if (component is ShrineController)
          {
              markers.simple = true;
              return markers;
          }
          AdvancedShrineController advanced = component as AdvancedShrineController;
          if (advanced != null)
          {
              markers.advanced = true;
              markers.blank = advanced.IsBlankShrine;
              markers.rng = advanced.IsRNGShrine;
              markers.healthArmorSwap = advanced.IsHealthArmorSwapShrine;
              markers.junk = advanced.IsJunkShrine;
              markers.blood = advanced.IsBloodShrine;
              markers.glass = advanced.IsGlassShrine;
              markers.cleanse = advanced.IsCleanseShrine;
              markers.hero = advanced.IsLegendaryHeroShrine;
              markers.incrementMoneyCost = advanced.IncrementMoneyCostEachUse;
              markers.canBeReused = advanced.CanBeReused;
              FillShrineCostMarkers(advanced.Costs, advanced.Benefits, ref markers);
              return markers;
          }
          if (component is BeholsterShrineController)
          {
              markers.beholster = true;
              return markers;
          }
          if (component is ChallengeShrineController)
          {
              markers.challenge = true;
              return markers;
          }
          if (component is FoyerAlternateGunShrineController)
          {
              markers.alternateGun = true;
              return markers;
          }
          return markers;
      }

      /// <summary>
      /// costKind comes only from list entry 0, so a null first entry leaves it at -1. The boolean
      /// flags are set if any entry matches.
      /// </summary>
      private static void FillShrineCostMarkers(List<ShrineCost> costs,
          List<ShrineBenefit> benefits, ref ShrineMarkers markers)
      {
          if (costs != null)
          {
              for (int i = 0; i < costs.Count; i++)
              {
                  ShrineCost cost = costs[i];
                  if (cost == null) continue;
                  if (i == 0) markers.costKind = (int)cost.costType;
                  if (cost.costType == ShrineCost.CostType.CURRENT_GUN)
                      markers.costIsCurrentGun = true;
                  // Counts as a health-stat cost only when the first stat modifier of a
                  // HEALTH_STATS cost boosts Health.
                  if (cost.costType == ShrineCost.CostType.HEALTH_STATS &&
                          cost.statMods != null && cost.statMods.Length > 0 &&
                          cost.statMods[0].statToBoost == PlayerStats.StatType.Health)
                      markers.costIsHealthStat = true;
              }
          }
          if (benefits != null)
          {
              // benefitKind is set only for exactly one benefit. Two benefits leave it at -1,
              // while the per-type flags below are still set.
              if (benefits.Count == 1 && benefits[0] != null)
                  markers.benefitKind = (int)benefits[0].benefitType;
              for (int j = 0; j < benefits.Count; j++)
              {
                  ShrineBenefit benefit = benefits[j];
                  if (benefit == null) continue;
                  if (benefit.benefitType == ShrineBenefit.BenefitType.SPAWN_CHEST)
                      markers.hasSpawnChestBenefit = true;
                  if (benefit.benefitType == ShrineBenefit.BenefitType.PEDESTAL_STRING)
                      markers.hasCompanionBenefit = true;
                  if (benefit.benefitType == ShrineBenefit.BenefitType.FULL_HEALTH)
                      markers.benefitIsHealth = true;
                  if (benefit.benefitType == ShrineBenefit.BenefitType.GUN_AMMO_PERCENT)
                      markers.benefitIsAmmoPercent = true;
                  if (benefit.benefitType == ShrineBenefit.BenefitType.ARMOR)
                      markers.benefitIsArmor = true;
                  if (benefit.benefitType == ShrineBenefit.BenefitType.STATS)
                  {
                      markers.benefitIsStats = true;
                      // Sets the curse flag if any modifier of any STATS benefit boosts Curse.
                      if (benefit.statMods != null)
                          foreach (StatModifier modifier in benefit.statMods)
                              if (modifier.statToBoost == PlayerStats.StatType.Curse)
                                  markers.benefitIsCurse = true;
                  }
              }
          }
      }

      /// <summary>
      /// A cached entry is reused only if the object still exists, its scene is loaded, and its id
      /// still recomputes to the same value. Otherwise the entry is evicted.
      /// </summary>
      private Component FindShrine(int id)
      {
          if (id <= 0) return null;
          Component cached;
          if (shrineIndex.TryGetValue(id, out cached))
          {
              if (cached != null && cached.gameObject.scene.isLoaded &&
                  ShrineIdOf(cached) == id)
                  return cached;
              shrineIndex.Remove(id);
          }
          // Rescans are throttled to one every 2 unscaled seconds. For example, a miss at t = 10
          // scans and sets the next allowed scan to t = 12. A miss at t = 11 then returns null
          // without scanning, even for an existing shrine.
          float now = Time.unscaledTime;
          if (now < shrineScanAgainAt) return null;
          shrineScanAgainAt = now + 2f;
          return ScanShrinesForId(id);
      }

      /// <summary>
      /// Clears and rebuilds the whole index, so every earlier cached entry is dropped, not just
      /// the missing id.
      /// </summary>
      private Component ScanShrinesForId(int id)
      {
          shrineIndex.Clear();
          // FindObjectsOfTypeAll also returns inactive objects and asset instances, which
          // IndexSceneShrines filters out.
          IndexSceneShrines(Resources.FindObjectsOfTypeAll<AdvancedShrineController>());
          IndexSceneShrines(Resources.FindObjectsOfTypeAll<ShrineController>());
          IndexSceneShrines(Resources.FindObjectsOfTypeAll<BeholsterShrineController>());
          IndexSceneShrines(Resources.FindObjectsOfTypeAll<ChallengeShrineController>());
          Component found;
          return shrineIndex.TryGetValue(id, out found) ? found : null;
      }

      /// <summary>
      /// Only components in a loaded scene with a positive id are indexed.
      /// </summary>
      private void IndexSceneShrines(Component[] components)
      {
          foreach (Component component in components)
          {
              if (component == null) continue; // destroyed native object
              Scene holder = component.gameObject.scene;
              if (!holder.IsValid()) continue; // asset/prefab form
              if (!component.gameObject.scene.isLoaded) continue; // loading scene
              int identity = ShrineIdOf(component);
              if (identity <= 0) continue;
              Component existing;
              // Once 64 distinct ids are stored, new ids are ignored, although existing entries
              // can still be swapped for active duplicates. A shrine found after the 64th
              // therefore stays unindexed until a later rescan.
              if (shrineIndex.TryGetValue(identity, out existing))
              {
                  // Same key on two instances: the active one wins.
                  if (!existing.gameObject.activeInHierarchy &&
                      component.gameObject.activeInHierarchy)
                      shrineIndex[identity] = component;
              }
              else if (shrineIndex.Count < 64)
                  shrineIndex.Add(identity, component);
          }
      }

      /// <summary>
      /// Client only: registers a pending interaction and sends its first use packet to the host.
      /// Returns false on the host, on missing arguments, on a stale lease or on an invalid id. A
      /// live pending use of the same shrine returns that use's status without sending again. A
      /// shrine with a retired settlement is refused, and pending plus retired entries are capped
      /// at 64 together.
      /// </summary>
      private bool RequestShrineConsumption(Component shrine, PlayerController player,
          ShrineKind kind, bool hostRoll = false)
      {
          ShrineLease lease = CaptureShrineLease(null);
          if (!IsClient || shrine == null || player == null || !ShrineLeaseCurrent(lease)) return false;
          int identity = ShrineIdOf(shrine);
          if (identity <= 0) return false;
          foreach (PendingShrineInteraction existing in pendingShrineUses.Values)
              if (ReferenceEquals(existing.shrine, shrine) && !existing.cancelled)
                  return PendingShrineCurrent(existing) && !existing.failed;
          foreach (PendingShrineInteraction retired in retiredShrineSettlements.Values)
              if (ReferenceEquals(retired.shrine, shrine)) return false;
          if (pendingShrineUses.Count + retiredShrineSettlements.Count >= 64) return false;
          uint txn = NextShrineTxn();
          // A transaction number of 0 is treated as "none available".
          if (txn == 0) return false;
          PendingShrineInteraction pending = new PendingShrineInteraction
          {
              shrineId = identity,
              txn = txn,
              shrine = shrine,
              player = player,
              kind = kind,
              lease = lease,
              admitting = true,
              hostRoll = hostRoll,
              firstSentAt = Time.unscaledTime,
              nextRetryAt = Time.unscaledTime + 0.35f
          };
          // The entry is registered and the conversation held before validation. Every failing
          // path below therefore has to remove it through RemovePendingShrine. admitting stays
          // true for this whole window and is cleared in finally on every exit.
          pendingShrineUses.Add(txn, pending);
          HoldShrineConversation(shrine, pending);
          try
          {
              try
              {
                  pending.requiresPaymentGun = ShrineRequiresPaymentGun(shrine);
                  pending.paymentGun = pending.requiresPaymentGun
                      ? player.CurrentGun : null;
                  if (kind == ShrineKind.Beholster)
                      pending.donationSlot = BeholsterDonationSlot(shrine, player);
                  // Counts a gate failure when the local check fails, or when a Beholster shrine
                  // gets donation slot 0 because the current gun matches none of its six ids.
                  bool gateFailed = ShrineLocalGateFailed(shrine, player) ||
                      (kind == ShrineKind.Beholster && pending.donationSlot == 0);
                  // Rechecks state that could have changed during the preceding calls. The pending
                  // entry must still be current, the shrine must still exist with the same id, and
                  // a required payment gun must still be the held gun.
                  if (gateFailed || !PendingShrineCurrent(pending) || shrine == null ||
                      ShrineIdOf(shrine) != identity ||
                      (pending.requiresPaymentGun && !ReferenceEquals(pending.paymentGun, player.CurrentGun)))
                  {
                      if (gateFailed) shrineGateFailures++;
                      RemovePendingShrine(pending, true);
                      return false;
                  }
                  // The donation slot goes in bits 5–7 and the host-roll marker in bit 4 (value
                  // 16). For example, slot 3 with a host roll gives (3 << 5) | 16 = 112. The host
                  // reads the decision value 1u as a reservation.
                  byte flags = (byte)((pending.donationSlot & 7) << 5);
                  if (hostRoll) flags |= 16;
                  Vector3 at = shrine.transform.position;
                  pending.packet = ShrineRules.BuildUse(WireRevision,
                      (byte)lease.localSlot, identity, txn, at.x, at.y, 1u, flags,
                      lease.localBinding);
              }
              catch (Exception ex)
              {
                  RemovePendingShrine(pending, true);
                  LogBoth("Shrine admission rejected: " + ex.Message);
                  return false;
              }
          }
          finally
          {
              pending.admitting = false;
          }
          // nextRetryAt was already set 0.35 s after creation. The return value reports whether
          // the entry is still current after sending.
          pending.attempts = 1;
          TrySendWorldPacketToPeer(pending.packet, lease.host);
          shrineRequestsSent++;
          return PendingShrineCurrent(pending);
      }

      /// <summary>
      /// A blank shrine roll is a reservation for the primary player with the host-roll bit set, so
      /// the host runs the roll.
      /// </summary>
      private bool RequestBlankShrineRoll(AdvancedShrineController shrine)
      {
          return shrine != null && shrine.IsBlankShrine && RequestShrineConsumption(shrine,
              GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null,
              ShrineKind.Blank, true);
      }

      /// <summary>
      /// Rebuilds the pending packet as an outcome report. The decision field is 32 if failed, 16
      /// if cancelled and 2 otherwise; the host maps 16 to Cancel, 2 to OutcomeRequest and anything
      /// else, including 32, to Failure. The outcome byte takes the flags position that the
      /// reservation used.
      /// </summary>
      private void RequestShrineOutcome(PendingShrineInteraction pending)
      {
          if (!PendingShrineCurrent(pending)) return;
          uint flags = (uint)(pending.failed ? 32 :
              pending.cancelled ? 16 :
              2);
          // Failed or cancelled reports always carry outcome None and cell (0, 0).
          ShrineOutcome outcome = pending.failed || pending.cancelled ?
              ShrineOutcome.None : pending.outcome;
          IntVector2 cell = outcome == ShrineOutcome.None ? IntVector2.Zero : pending.outcomeCell;
          pending.packet = ShrineRules.BuildUse(WireRevision,
              (byte)pending.lease.localSlot, pending.shrineId, pending.txn, cell.x, cell.y,
              flags, (byte)outcome, pending.lease.localBinding);
          // Nothing is sent here. Setting the retry time to now only makes the rebuilt packet due
          // at once.
          pending.nextRetryAt = Time.unscaledTime;
      }

      /// <summary>
      /// Returns true when the local player may not use the shrine. A gun-taking basic shrine needs
      /// a droppable current gun. A Beholster shrine is blocked if CheckCanBeUsed is missing or
      /// does not return true.
      /// </summary>
      private static bool ShrineLocalGateFailed(Component shrine, PlayerController player)
      {
          if (player == null) return true;
          ShrineController basic = shrine as ShrineController;
          if (basic != null && basic.takesCurrentGun)
              return player.CurrentGun == null || !player.CurrentGun.CanActuallyBeDropped(player);
          BeholsterShrineController beholster = shrine as BeholsterShrineController;
          if (beholster != null)
          {
              MethodInfo method = AccessTools.Method(typeof(BeholsterShrineController),
                  "CheckCanBeUsed", new Type[] { typeof(PlayerController) });
              return method == null || !Equals(method.Invoke(beholster, new object[] { player }), true);
          }
          AdvancedShrineController advanced = shrine as AdvancedShrineController;
          if (advanced == null) return false;
          // RNG/Hero/Swap have no local cost check.
          if (advanced.IsRNGShrine || advanced.IsLegendaryHeroShrine ||
              advanced.IsHealthArmorSwapShrine) return false;
          // A missing CheckCosts blocks use, but a non-bool result lets use go ahead. Component
          // types not tested here are never blocked.
          MethodInfo costs = AccessTools.Method(typeof(AdvancedShrineController),
              "CheckCosts", new Type[] { typeof(PlayerController) });
          if (costs == null) return true;
          object result = costs.Invoke(advanced, new object[] { player });
          return result is bool && !(bool)result;
      }

      /// <summary>
      /// Beholster shrines always require a payment gun. Advanced shrines require one if any cost
      /// is CURRENT_GUN.
      /// </summary>
      private static bool ShrineRequiresPaymentGun(Component shrine)
      {
          if (shrine is ShrineController)
              return ((ShrineController)shrine).takesCurrentGun;
          if (shrine is BeholsterShrineController) return true;
          AdvancedShrineController advanced = shrine as AdvancedShrineController;
          if (advanced != null && advanced.Costs != null)
              foreach (ShrineCost cost in advanced.Costs)
                  if (cost != null && cost.costType == ShrineCost.CostType.CURRENT_GUN)
                      return true;
          return false;
      }

      /// <summary>
      /// Returns 1–6 for the first of the six Beholster gun ids that matches the current gun, and 0
      /// otherwise. The value fits the 3 bits it is packed into.
      /// </summary>
      private static byte BeholsterDonationSlot(Component shrine, PlayerController player)
      {
          BeholsterShrineController beholster = shrine as BeholsterShrineController;
          if (beholster == null || player == null || player.CurrentGun == null) return 0;
          int gun = player.CurrentGun.PickupObjectId;
          if (gun == beholster.Gun01ID) return 1;
          if (gun == beholster.Gun02ID) return 2;
          if (gun == beholster.Gun03ID) return 3;
          if (gun == beholster.Gun04ID) return 4;
          if (gun == beholster.Gun05ID) return 5;
          if (gun == beholster.Gun06ID) return 6;
          return 0;
      }

      // Host: park the validated request for processing on the update tick;
      // the tick reads the cloned copy.
      private void HandleShrineUsePacket(byte[] packet, Peer connection)
      {
          // Only an active host acting as server accepts use packets, and only from a connection
          // with an assigned slot above 0.
          if (IsClient || !hosting || connection == null || connection.assignedSlot <= 0) return;
          ShrineUseFields use;
          if (!ShrineRules.ReadUse(packet, WireRevision, out use)) return;
          ShrineLease lease = CaptureShrineLease(connection);
          // The sender slot must match the connection's slot, and the requester binding must equal
          // both the envelope binding and the lease owner. Decision bits 4 and 8 (mask 12) are
          // never accepted from a client.
          if (use.senderSlot != connection.assignedSlot ||
                  use.requesterBinding != currentEnvelopeBinding ||
                  use.requesterBinding != lease.ownerBinding ||
                  !ShrineLeaseCurrent(lease) ||
                  (use.decision & 12u) != 0)
          {
              shrineRequestsDropped++;
              return;
          }
          // Validated, not yet admitted.
          if (pendingHostShrineUses.Count >= 256)
          {
              shrineRequestsDropped++; // bounded
              return;
          }
          PendingHostShrineUse pending = new PendingHostShrineUse();
          // The clone means the queued copy shares no array with the caller. The floor, epoch and
          // connection generation recorded below let the tick drop requests made before a floor or
          // session change.
          pending.packet = (byte[])packet.Clone();
          pending.lease = lease;
          pending.slot = connection.assignedSlot;
          pending.floor = hostFloorCounter;
          pending.epoch = sessionEpoch;
          pending.connectionGeneration = connection.connectionGeneration;
          pending.source = connection.handle;
          pending.receivedAt = Time.unscaledTime;
          pendingHostShrineUses.Enqueue(pending);
          // Keeps a high-water mark of the queue length.
          if (pendingHostShrineUses.Count > shrineHostQueueMax)
              shrineHostQueueMax = pendingHostShrineUses.Count;
      }

      // Host update tick: arrival order, at most two decisions per tick;
      // stale or expired requests are dropped.
      private void TickHostShrineUses()
      {
          // Guards against re-entry. It also defers all queued requests while a replay or a native
          // shrine invocation is in progress.
          if (shrineHostTickActive || shrineReplayActive || shrineNativeInvocation != null) return;
          // Resets shrineDeliveryBudget to 4 only when shrineTickActive is false.
          if (!shrineTickActive) shrineDeliveryBudget = 4;
          shrineHostTickActive = true;
          try
          {
              TrackShrineFloor();
              // Dropped entries use up budget too. For example, with three queued and the first
              // stale, this tick drops the first and decides the second, and the third waits.
              int budget = 2;
              while (budget > 0 && pendingHostShrineUses.Count > 0)
              {
                  budget = budget - 1;
                  PendingHostShrineUse pending = pendingHostShrineUses.Dequeue();
                  // Drops requests with a stale lease, from another floor or session, timestamped
                  // in the future, or 5 s old or older.
                  if (!ShrineLeaseCurrent(pending.lease) ||
                          pending.floor != hostFloorCounter || pending.epoch != sessionEpoch ||
                          Time.unscaledTime < pending.receivedAt ||
                          Time.unscaledTime - pending.receivedAt >= 5f)
                      continue;
                  // An exception is logged and only that request is lost; the loop continues.
                  try
                  {
                      DecideShrineUse(pending);
                  }
                  catch (Exception exception)
                  {
                      LogBoth("Shrine decide failed: " + exception.Message);
                  }
              }
          }
          finally
          {
              shrineHostTickActive = false;
          }
      }

      /// <summary>
      /// Decision 1 is a reservation, 2 an outcome request and 16 a cancel; anything else counts as
      /// a failure. A transaction is keyed by shrine id, slot, binding and transaction number
      /// together, so a reused number from another slot or binding is a separate transaction.
      /// </summary>
      private void DecideShrineUse(PendingHostShrineUse pending)
      {
          ShrineUseFields use;
          if (!ShrineLeaseCurrent(pending.lease) ||
                  !ShrineRules.ReadUse(pending.packet, WireRevision, out use)) return;
          ShrineUseKind adapterKind =
              use.decision == 1u ? ShrineUseKind.Reservation :
                  use.decision == 2u ? ShrineUseKind.OutcomeRequest :
                  use.decision == 16u ? ShrineUseKind.Cancel :
                  ShrineUseKind.Failure;
          bool hostRoll = (use.flags & 16) != 0;
          ShrineTransactionKey transactionKey =
              new ShrineTransactionKey(use.shrineId, pending.slot,
                  use.requesterBinding, use.txn);
          ShrineAuthorityTransaction authority;
          bool existing = shrineTransactions.TryGetValue(transactionKey, out authority);
          // A known transaction whose lease cannot be renewed is dropped without a reply.
          if (existing && !RenewShrineAuthorityTransaction(authority, pending.lease)) return;
          // If an earlier native run for this key failed, the ledger is told about the failure
          // before this packet is handled.
          if (existing && authority.nativeAttempted && authority.failed)
          {
              ShrineUseRequest completion = authority.request;
              completion.kind = ShrineUseKind.Failure;
              shrineLedger.Decide(completion);
          }
          // Only a reservation looks a shrine up by id. A new outcome request or cancel gets a
          // null shrine, which classifies as Unsupported.
          Component shrine = existing ? authority.shrine :
              (adapterKind == ShrineUseKind.Reservation ? FindShrine(use.shrineId) : null);
          ShrineKind resolved = shrine != null ? ShrineRules.Classify(ShrineMarkersOf(shrine)) : ShrineKind.Unsupported;
          ShrineRule rule = ShrineRules.RuleOf(resolved);
          bool repeatRoll = (use.flags & 16) != 0;
          ShrineUseRequest request = MakeShrineReservation(shrine, resolved, use.shrineId,
              use.txn, pending.slot, use.requesterBinding, repeatRoll, ShrineRules.DonationSlotOf(use.flags));
          request.kind = adapterKind;
          // With the host-roll bit set, the range check relaxes to "same room and within 45
          // units". Otherwise the requester must be within ShrineInteractRangeSq.
          bool nearEnough = (use.flags & 16) != 0 && shrine != null &&
              ShrineRequesterInSameRoom(pending.slot, shrine.transform.position);
          request.inRange = shrine != null && (nearEnough ||
              ShrineRequesterInRange(pending.slot, shrine.transform.position));
          AdvancedShrineController requestedAdvanced = shrine as AdvancedShrineController;
          // The host-roll bit must match a blank shrine, and a donation slot
          // must be present exactly for a Beholster shrine.
          bool shapeMismatch = (use.flags & 8) != 0 ||
              hostRoll != (requestedAdvanced != null && requestedAdvanced.IsBlankShrine) ||
              (shrine is BeholsterShrineController) != (request.donationSlot != 0);
          // A shape mismatch goes to the ledger as a failed gate rather than being dropped here.
          // Bit 8 in the flags is also a mismatch.
          request.gateFailed = shapeMismatch;
          request.outcome = (ShrineOutcome)ShrineRules.OutcomeOf(use.flags);
          // An outcome request is ignored without a reply unless its transaction and shrine
          // already exist. When it names an outcome, the reported cell must also lie in the
          // shrine's room.
          if (adapterKind == ShrineUseKind.OutcomeRequest)
          {
              request.cellX = (int)use.x;
              request.cellY = (int)use.y;
              if (!existing || shrine == null ||
                      (request.outcome != ShrineOutcome.None &&
                      !ReferenceEquals(shrine.transform.position.GetAbsoluteRoom(),
                          new Vector2(use.x, use.y).GetAbsoluteRoom())))
                  return;
          }
          // Only a reservation or a cancel may open a new transaction.
          if (!existing && adapterKind != ShrineUseKind.Reservation && adapterKind != ShrineUseKind.Cancel)
              return;
          // New transactions are refused once 4096 are tracked.
          if (!existing && shrineTransactions.Count >= 4096) return;
          ShrineDecision decision = shrineLedger.Decide(request);
          if (!existing)
          {
              authority = new ShrineAuthorityTransaction
              {
                  request = request, shrine = shrine, lease = pending.lease,
                  player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null,
              };
              // A transaction is stored only when reserved, so a rejected first request leaves
              // nothing behind. Its authority object is still built so the rejection can be
              // published.
              if (decision.verdict == ShrineVerdict.Reserved)
                  shrineTransactions.Add(transactionKey, authority);
          }
          // On a fresh reservation, the host runs the native effect itself when it holds the roll
          // or the rule says the host executes. A failure, native refusal or success is then fed
          // back to the ledger as Failure, Cancel or OutcomeRequest.
          if (decision.verdict == ShrineVerdict.Reserved && adapterKind == ShrineUseKind.Reservation &&
              !decision.duplicate)
          {
              if (hostRoll || rule.hostExecutes)
              {
              authority.nativeAttempted = true;
              bool succeeded = InvokeReservedShrineNative(shrine, authority.player,
                  authority.lease, hostRoll, hostRoll || rule.worldObjectBenefit, out authority.outcome,
                  out authority.cell, out bool nativeRefusal);
              authority.failed = !succeeded || !ShrineLeaseCurrent(authority.lease);
              // If the lease lapsed during the native call, nothing is published. authority.failed
              // is already set, so a later packet for the same key starts with the failure report
              // above.
              if (!ShrineLeaseCurrent(authority.lease)) return;
              authority.nativeSucceeded = succeeded && !nativeRefusal;
              ShrineUseRequest execution = request;
              execution.kind = !succeeded ? ShrineUseKind.Failure :
                  nativeRefusal ? ShrineUseKind.Cancel : ShrineUseKind.OutcomeRequest;
              execution.outcome = authority.outcome;
              execution.cellX = authority.cell.x;
              execution.cellY = authority.cell.y;
              decision = shrineLedger.Decide(execution);
              if (authority.nativeSucceeded) shrineEffectsRun++;
              }
          }
          // An outcome reported by the client is adopted only on a fresh Granted verdict, so
          // duplicates cannot overwrite it.
          if (adapterKind == ShrineUseKind.OutcomeRequest &&
              decision.verdict == ShrineVerdict.Granted && !decision.duplicate)
          {
              authority.outcome = request.outcome;
              authority.cell = new IntVector2(request.cellX, request.cellY);
          }
          if (decision.duplicate) shrineRequestsDuplicate++;
          if (decision.verdict == ShrineVerdict.Granted)
              shrineRequestsGranted++;
          else if (decision.verdict == ShrineVerdict.Spent) shrineRequestsSpent++;
          else if (decision.verdict == ShrineVerdict.Rejected || decision.verdict == ShrineVerdict.Failed)
              shrineRequestsRejected++;
          PublishShrineDecision(authority, decision, pending.source, true);
      }

      // Host-side range check against the requester's recent pose.
      private bool ShrineRequesterInRange(int slot, Vector2 position)
      {
          // Rejects missing poses, poses older than 1.5 s, and negative, NaN or infinite ages.
          Peer peer;
          if (!remotePlayers.TryGetValue(slot, out peer) || !peer.hasPos) return false;
          float age = Time.unscaledTime - peer.poseUpdatedAt;
          if (float.IsNaN(age) || float.IsInfinity(age) || age < 0f || age > 1.5f)
              return false;
          return ((Vector2)peer.netPos - position).sqrMagnitude <= ShrineInteractRangeSq;
      }

      // Requester near the shrine and in the shrine's room.
      private bool ShrineRequesterInSameRoom(int slot, Vector2 position)
      {
          Peer peer;
          if (!remotePlayers.TryGetValue(slot, out peer) || !peer.hasPos) return false;
          float age = Time.unscaledTime - peer.poseUpdatedAt;
          if (float.IsNaN(age) || float.IsInfinity(age) || age < 0f || age > 1.5f)
              return false;
          // 2025 is 45 squared, so the requester must be within 45 units.
          if (((Vector2)peer.netPos - position).sqrMagnitude > 2025f)
              return false;
          // Compares the shrine's room with the requester's room. If the shrine has no room, the
          // check fails.
          Dungeonator.RoomHandler requesterRoom = position.GetAbsoluteRoom();
          return requesterRoom != null && ReferenceEquals(requesterRoom,
              ((Vector2)peer.netPos).GetAbsoluteRoom());
      }

      /// <summary>
      /// Client side: applies a host state packet. It is ignored unless a host lease is available
      /// and the packet parses.
      /// </summary>
      private void HandleShrineStatePacket(byte[] data)
      {
          ShrineLease lease;
          ShrineStateFields state;
          if (!TryShrineHostLease(out lease) ||
                  !ShrineRules.ReadState(data, WireRevision, out state)) return;
          // Donation state only moves forward. A revision equal to or older than the stored one is
          // ignored.
          if (state.donationRevision > shrineLedger.beholsterDonationRevision)
          {
              shrineLedger.beholsterDonationMask = state.donationMask;
              shrineLedger.beholsterDonationRevision = state.donationRevision;
              shrineLedger.beholsterCompletedRevision = state.donationCompletedRevision;
              beholsterVisualsDirty = true;
          }
          // A Recipe verdict carries nothing beyond the donation update.
          if (state.verdict == ShrineVerdict.Recipe)
          {
              return;
          }
          // The repeat transaction skips the owner check and is later stored by shrine id rather
          // than by full key.
          bool repeat = state.txn == ShrineRepeatTxn;
          if (!repeat && !ShrineResultOwnerCurrent(state.requesterSlot, state.requesterBinding)) return;
          Peer owner = null;
          // For another player's result, that player's lease replaces the host lease.
          if (!repeat && state.requesterSlot != mySlot)
          {
              if (!remotePlayers.TryGetValue(state.requesterSlot, out owner)) return;
              lease = CaptureShrineLease(owner);
              if (!ShrineLeaseCurrent(lease)) return;
          }
          ShrineTransactionKey key = new ShrineTransactionKey(state.shrineId, state.requesterSlot,
              state.requesterBinding, state.txn);
          PendingShrineInteraction current;
          // The packet is matched to this client's own pending use only if transaction, shrine id,
          // slot and binding all agree and the entry is still current.
          if (!pendingShrineUses.TryGetValue(state.txn, out current) ||
                  current.shrineId != state.shrineId ||
                  current.lease.localSlot != state.requesterSlot ||
                  current.lease.localBinding != state.requesterBinding ||
                  !PendingShrineCurrent(current))
              current = null;
          // Reserved only marks the live pending use as granted. It changes nothing once the use
          // is cancelled, failed or committed.
          if (state.verdict == ShrineVerdict.Reserved)
          {
              if (current == null || current.cancelled || current.failed || current.committed) return;
              current.granted = true;
              current.grantedAt = Time.unscaledTime;
              current.donationMask = state.donationMask;
              return;
          }
          // A Failed verdict, or any rejection after the effect started, marks the use failed and
          // clears its packet. A rejection before the effect cancels and removes it.
          if (state.verdict == ShrineVerdict.Rejected || state.verdict == ShrineVerdict.Failed)
          {
              if (current == null || current.committed) return;
              if (current.effectStarted || state.verdict == ShrineVerdict.Failed)
              {
                  current.failed = true;
                  current.packet = null;
                  return;
              }
              current.cancelled = true;
              RemovePendingShrine(current, true);
              return;
          }
          ShrineAcceptedState repeatedState;
          // A repeat of an accepted state with different flags is ignored as conflicting.
          if (TryAcceptedShrineState(key, out repeatedState) && repeatedState.flags != state.flags)
              return;
          bool invocation;
          // For a host-executed use, a settlement-only entry that was cancelled but not failed is
          // revived as already done. A locally executed use must have finished its effect, and its
          // outcome must match the flags, before it commits.
          if (current != null && state.verdict == ShrineVerdict.Granted)
          {
              invocation = current.hostRoll || ShrineRules.RuleOf(current.kind).hostExecutes;
              if (invocation && current.settlementOnly && current.cancelled && !current.failed)
              {
                  current.cancelled = false;
                  current.effectStarted = current.effectDone = true;
              }
              if (current.cancelled || current.failed ||
                      (!invocation && !current.effectDone) ||
                      (!invocation && (byte)current.outcome != ShrineRules.StateOutcomeOf(state.flags)))
                  return;
              current.committed = true;
              current.granted = true;
              current.stateFlags = state.flags;
              current.expectRelay = ShrineRules.StateRelayPending(state.flags);
          }
          else if (state.verdict == ShrineVerdict.Spent && current != null)
          {
              // Spent after the effect started marks the use failed. Before that, it cancels and
              // removes the use.
              if (current.effectStarted)
              {
                  current.failed = true;
                  return;
              }
              current.cancelled = true;
              RemovePendingShrine(current, true);
          }
          // A first-seen state gets a new record, with each map capped at 4096 entries. Past the
          // cap the state is counted as dropped and not replayed.
          ShrineAcceptedState accepted = repeatedState;
          if (accepted == null)
          {
              int acceptedCount = repeat ? repeatedShrineStates.Count :
                  acceptedShrineStates.Count;
              if (acceptedCount >= 4096)
              {
                  shrineReplaysDropped++;
                  return;
              }
              accepted = NewShrineAcceptedState(key, state.flags, lease, state.verdict);
              accepted.donationEvent = state.verdict == ShrineVerdict.Granted;
              accepted.donationRevision = state.donationRevision;
              if (repeat) repeatedShrineStates.Add(state.shrineId, accepted);
              else acceptedShrineStates.Add(key, accepted);
          }

          // Reached only for Granted, Spent and other verdicts. A replay is queued even when the
          // state was already recorded.
          EnqueueShrineReplay(key, state.flags, false, IntVector2.Zero,
              ShrineOutcome.None, lease);
      }
    }
}
