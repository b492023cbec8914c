/*
 * Installs Harmony patches on the game's room handling so that, during a multiplayer session,
 * rooms holding a remote player stay active, visible and occupied. Clients may change room seals
 * only while host state is being replayed, and seals and boss walk-ins set off by remote room
 * events are intercepted. InstallNetworkRoomHooks is the entry point; it patches each target on
 * its own and reads the patch list back into the log. The static handlers reach plugin state
 * through Instance, and most return early unless sessionStarted is set. LogRoomPresentation adds
 * throttled diagnostics about room water, lighting and room events, read partly through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        // Set once the OnEntered scope/physics patch is installed.
        private static bool remoteRoomEntryPhysicsReady;

        /// <summary>
        /// Reflection handles for the native water helper; any of them may be null, in which case
        /// ReadWaterField yields null and Reason reports no-helper-type before any other check.
        /// </summary>
        private static readonly Type NativeWaterHelperType;
        private static readonly MethodInfo NativeWaterToggle;
        private static readonly FieldInfo NativeWaterCachedField;
        private static readonly FieldInfo NativeWaterQuadField;
        private static readonly FieldInfo NativeWaterMaterialField;
        /// <summary>
        /// Unscaled time of the last emitted room-pres line; one timestamp is shared by all rooms,
        /// so a line for one room also throttles lines for every other room.
        /// </summary>
        private float roomPresentationLogAt;
        /// <summary>
        /// Count of room-pres lines skipped by the throttle since the last emitted line; it is
        /// appended to the next line and then reset to zero.
        /// </summary>
        private long roomPresentationSuppressed;
        /// <summary>
        /// Counters for the ways ResolveRemoteRoom can fail to place a peer: no position, wrong
        /// floor, packets older than 1.5 s, or a footprint that resolves to no room.
        /// </summary>
        private long roomProbeNoPosition;
        private long roomProbeFloorMismatch;
        private long roomProbeStale;
        private long roomProbeCellInvalid;

        /// <summary>
        /// Gates the roomVis counters and TryRecordRoomVisibility calls; while it is false, the
        /// suppression and occupancy hooks still act but record nothing.
        /// </summary>
        private bool RoomVisibilityDiagnosticsEnabled;
        private long roomVisSuppressedOnPlayerExit;
        private long roomVisSuppressedOnInvisible;
        private long roomVisSuppressedUnknownTarget;
        private long roomVisOccupancyForced;
        /// <summary>
        /// Keyed by room name, not by RoomHandler, so two rooms sharing a name (or both unnamed,
        /// logged as "-") get only one room-events line between them.
        /// </summary>
        private readonly HashSet<string> roomEventsLogged = new HashSet<string>();
        /// <summary>
        /// Read by RemoteRoomOccupancyPostfix on the host to report a room as occupied even when no
        /// local player is in it.
        /// </summary>
        private readonly HashSet<RoomHandler> occupiedNetworkRooms =
            new HashSet<RoomHandler>();
        /// <summary>
        /// Rooms whose SetRoomActive calls are forced to active=true by KeepOccupiedRoomActive.
        /// </summary>
        private readonly HashSet<RoomHandler> awakeNetworkRooms =
            new HashSet<RoomHandler>();

        private void LogRoomPresentation(RoomHandler room, bool bossRoom, bool reflections,
            RoomWater entry, bool applied)
        {
            // A null name falls back to "-", and this fallback also serves as the dedupe key
            // below.
            var roomName = room.GetRoomName() ?? "-";
            // RoomEvents readback once per room (static data).
            if (roomEventsLogged.Add(roomName) && room.area.runtimePrototypeData != null)
            {
                // The room-event list is read from the prototype data, so it only needs logging
                // once; entries that are null are skipped and pairs are printed as
                // condition>action separated by commas.
                var cfgs = room.area.runtimePrototypeData.roomEvents;
                var evb = new System.Text.StringBuilder();
                if (cfgs != null)
                {
                    for (int i = 0; i < cfgs.Count; i++)
                    {
                        if (cfgs[i] == null) continue;
                        if (evb.Length > 0) evb.Append(',');
                        evb.Append(cfgs[i].condition).Append('>').Append(cfgs[i].action);
                    }
                }
                LogBoth("[room-events] tag=" + PresentationTag() + " src=" + Side() + " room=" + roomName
                    + " cat=" + room.area.PrototypeRoomCategory + " events=["
                    + (evb.Length > 0 ? evb.ToString() : "none") + "]");
            }
            var now = Time.unscaledTime;
            // Boss rooms log at most every 2 s and other rooms every 10 s; e.g. a boss-room line
            // at t=100 means a call at t=101.5 is only counted, while a call at t=102 logs with
            // "(+1 suppressed)".
            var interval = bossRoom ? 2f : 10f;
            if (now - roomPresentationLogAt < interval) { roomPresentationSuppressed++; return; }
            roomPresentationLogAt = now;
            // A null entry means the room was never scanned; the fields that depend on it print
            // "-", "no-scan" or "none" rather than throwing.
            var helper = entry != null ? entry.helper : null;
            var gm = GameManager.Instance;
            var dungeon = gm != null ? gm.Dungeon : null;
            var pixelator = Pixelator.Instance;
            LogBoth("[room-pres] tag=" + PresentationTag() + " src=" + Side()
                + " room=" + roomName + " cat=" + room.area.PrototypeRoomCategory
                + " boss=" + (bossRoom ? 1 : 0)
                + " helper=" + (helper != null ? 1 : 0) + " refl=" + (reflections ? 1 : 0)
                + " caustic=" + (helper != null ? FormatColor(Caustic(helper)) : "none")
                + " quad=" + (helper != null ? QuadLabel(helper) : "-")
                + " fail=" + roomPresentationFailures
                + " | found=" + (entry != null ? entry.found : "no-scan")
                + " reason=" + Reason(bossRoom, entry, helper)
                + " roomFrom=" + (entry != null ? entry.roomFrom : "-")
                + " cached=" + (helper != null ? CachedLabel(helper) : "-")
                + " appliedRefl=" + (entry != null && entry.applied ? (entry.appliedRefl ? "1" : "0") : "-")
                + " appliedNow=" + (applied ? 1 : 0) + " applies=" + roomPresentationApplies
                + " scans=" + roomPresentationScans
                + " | dark=" + (room.IsDarkAndTerrifying ? 1 : 0)
                + " ambient=" + RenderSettings.ambientIntensity.ToString("0.00")
                + " playerLight=" + (dungeon != null && dungeon.PlayerIsLight ? 1 : 0) + "/"
                + (dungeon != null ? dungeon.PlayerLightRadius.ToString("0.0") : "-") + "/"
                + (dungeon != null ? dungeon.PlayerLightIntensity.ToString("0.0") : "-")
                + " pointLightMult=" + (pixelator != null ? pixelator.pointLightMultiplier.ToString("0.00") : "-")
                + " vis=" + room.visibility
                + (roomPresentationSuppressed > 0 ? " (+" + roomPresentationSuppressed + " suppressed)" : ""));
            // Reset only after a line is written, so the count covers every call skipped since the
            // previous line.
            roomPresentationSuppressed = 0;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one names the reason, so a missing
        /// helper type is reported even for boss rooms that were scanned.
        /// </summary>
        private static string Reason(bool bossRoom, RoomWater entry, UnityEngine.Component helper)
        {
            if (NativeWaterHelperType == null || NativeWaterToggle == null) return "no-helper-type";
            if (!bossRoom) return "not-boss-room";
            if (entry == null) return "not-scanned";
            if (helper == null) return "boss-room-no-helper";
            return "ok";
        }

        private string Side()
        {
            return this.IsClient ? "client" : "host";
        }

        private string PresentationTag()
        {
            return this.tag != null && this.tag.Length > 0 ? this.tag : "-";
        }

        /// <summary>
        /// Returns "1" or "0" only when the reflected field holds a bool; a missing field, a null
        /// helper or any other value type gives "?".
        /// </summary>
        private string CachedLabel(UnityEngine.Component helper)
        {
            var v = ReadWaterField(NativeWaterCachedField, helper);
            return v is bool ? ((bool)v ? "1" : "0") : "?";
        }

        /// <summary>
        /// The quad counts as alive only if the reflected field holds a Component that still has a
        /// GameObject.
        /// </summary>
        private bool QuadAlive(UnityEngine.Component helper)
        {
            var quad = ReadWaterField(NativeWaterQuadField, helper) as UnityEngine.Component;
            return quad != null && quad.gameObject != null;
        }

        /// <summary>
        /// Prefers the layer name; when LayerToName throws or returns empty, the raw layer number
        /// is printed as e.g. "layer8".
        /// </summary>
        private string QuadLabel(UnityEngine.Component helper)
        {
            var quad = ReadWaterField(NativeWaterQuadField, helper) as UnityEngine.Component;
            if (quad == null || quad.gameObject == null) return "none";
            string layer = null;
            try { layer = LayerMask.LayerToName(quad.gameObject.layer); } catch (Exception) { }
            return string.IsNullOrEmpty(layer) ? ("layer" + quad.gameObject.layer) : layer;
        }

        /// <summary>
        /// Black stands for every failure case: no material, no helper, or a shader without
        /// _LightCausticColor that makes GetColor throw.
        /// </summary>
        private Color Caustic(UnityEngine.Component helper)
        {
            var mat = ReadWaterField(NativeWaterMaterialField, helper) as Material;
            if (mat == null) return Color.black;
            try { return mat.GetColor("_LightCausticColor"); } catch (Exception) { return Color.black; }
        }

        /// <summary>
        /// Shared by the helper readers, so reflection errors never reach logging; each caller
        /// turns a null result into its own fallback label.
        /// </summary>
        private static object ReadWaterField(FieldInfo field, UnityEngine.Component helper)
        {
            if (field == null || helper == null) return null;
            try { return field.GetValue(helper); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Alpha is dropped and each channel gets three decimals, e.g. Color(1, 0.5, 0) becomes
        /// "1.000,0.500,0.000".
        /// </summary>
        private static string FormatColor(Color c)
        {
            return c.r.ToString("0.000") + "," + c.g.ToString("0.000") + "," + c.b.ToString("0.000");
        }

        /// <summary>
        /// Entry point for all room patches; apart from the shrine patch, each patch is wrapped so
        /// that one missing or renamed game method only logs and the remaining hooks are still
        /// installed.
        /// </summary>
        private void InstallNetworkRoomHooks(Harmony harmony)
        {
            InstallPersonalChallengeRevealHooks(harmony);
            InstallNetworkChallengeRoomHooks(harmony);
            InstallNetworkAdrenalineHooks(harmony);
            InstallForgeHammerHooks(harmony);
            InstallGripMasterBanishHooks(harmony);
            InstallBelloReactionHooks(harmony);
            InstallRoomLightingHooks(harmony);
            InstallRoomMusicHooks(harmony);
            InstallBossMusicHooks(harmony);
            InstallBossWallHooks(harmony);

            // type.GetMethod(name) with no binding flags finds public methods only, so handlers
            // named here must stay public; PatchRoomHook also searches non-public members.
            var type = typeof(EtgMultiplayerPlugin);
            // Unlike the patches after it, this one is not inside a try, so an exception here goes
            // to the caller and none of the hooks below are installed.
            harmony.Patch(AccessTools.Method(typeof(ChallengeShrineController), "Update"),
                prefix: new HarmonyMethod(type.GetMethod("ChallengeShrineUpdatePrefix")));
            PatchRoomHook(harmony, "SetRoomActive", "KeepOccupiedRoomActive");
            PatchRoomHook(harmony, "SealRoom", "ClientRoomMutationGuard");
            PatchRoomHook(harmony, "UnsealRoom", "ClientRoomMutationGuard");
            // The same prefix guards both OnBecameInvisible and PlayerExit;
            // KeepOccupiedRoomVisible reads __originalMethod to tell which call it blocked.
            PatchRoomHook(harmony, "OnBecameInvisible", "KeepOccupiedRoomVisible");
            PatchRoomHook(harmony, "PlayerExit", "KeepOccupiedRoomVisible");
            PatchRoomHook(harmony, "WillSealOnEntry", "ClientWillSealOnEntry");
            try
            {
                harmony.Patch(AccessTools.Method(typeof(ObjectVisibilityManager), "ToggleRenderers"),
                    prefix: new HarmonyMethod(type.GetMethod("NativeRoomVisibilityEngagementGuard")));
            }
            catch (Exception ex)
            {
                LogBoth("Room visibility engagement hook failed: " + ex.Message);
            }

            try
            {
                harmony.Patch(AccessTools.Method(typeof(ObjectVisibilityManager), "ChangeToVisibility"),
                    prefix: new HarmonyMethod(type.GetMethod("NativeRoomVisibilityOwnerPrefix")));
            }
            catch (Exception ex)
            {
                LogBoth("Room visibility owner hook failed: " + ex.Message);
            }

            try
            {
                harmony.Patch(typeof(GameManager).GetMethod("IsAnyPlayerInRoom"),
                    postfix: new HarmonyMethod(type.GetMethod("RemoteRoomOccupancyPostfix")));
            }
            catch (Exception ex)
            {
                LogBoth("IsAnyPlayerInRoom hook failed: " + ex.Message);
            }
            InstallRoomProcessingGateHooks(harmony);
            try
            {
                // PlayerExit already carries KeepOccupiedRoomVisible from above; this adds a
                // second prefix to it.
                PatchRoomHook(harmony, "PlayerEnter", "PlayerEnterTransitionPrefix");
                PatchRoomHook(harmony, "PlayerExit", "PlayerExitTransitionPrefix");
            }
            catch (Exception ex)
            {
                LogBoth("Room transition observation hook failed: " + ex.Message);
            }

            try
            {
                harmony.Patch(AccessTools.Method(typeof(RoomHandler), "HandleRoomAction"),
                    prefix: new HarmonyMethod(type.GetMethod("RemoteEntrySealGuard")));
            }
            catch (Exception ex)
            {
                LogBoth("HandleRoomAction hook failed: " + ex.Message);
            }

            try
            {
                var method = AccessTools.Method(typeof(RoomHandler), "OnEntered");
                // Cleared before patching and set only after Patch returns, so the flag is false
                // whenever the OnEntered hook set is missing or failed partway.
                remoteRoomEntryPhysicsReady = false;
                if (method != null)
                {
                    var scopePrefix = new HarmonyMethod(type.GetMethod("RemoteRoomEnteredScopePrefix"));
                    // Priority.First makes the scope prefix run ahead of other prefixes on
                    // OnEntered; the finalizer runs even when OnEntered throws, so the opened
                    // scope is always closed.
                    scopePrefix.priority = Priority.First;
                    harmony.Patch(method,
                        prefix: scopePrefix,
                        postfix: new HarmonyMethod(type.GetMethod("ClientRoomEnteredPostfix")),
                        transpiler: new HarmonyMethod(type.GetMethod("RemoteRoomEnteredPhysicsTranspiler")),
                        finalizer: new HarmonyMethod(type.GetMethod("RemoteRoomEnteredScopeFinalizer")));
                    remoteRoomEntryPhysicsReady = true;
                    LogBoth("Native remote room entry scope/physics isolation installed.");
                }
                else
                {
                    LogBoth("OnEntered hook target missing");
                }
            }
            catch (Exception ex)
            {
                LogBoth("OnEntered hook failed: " + ex.Message);
            }

            // Both intro-doer types are patched with the same guard, each in its own try so that a
            // failure on one type does not skip the other.
            Type[] introDoers =
            {
                typeof(GenericIntroDoer),
                typeof(GatlingGullIntroDoer)
            };
            foreach (var introType in introDoers)
            {
                try
                {
                    harmony.Patch(AccessTools.Method(introType, "HandlePlayerWalkIn"),
                        prefix: new HarmonyMethod(type.GetMethod("RemoteBossWalkInGuard")));
                }
                catch (Exception ex)
                {
                    LogBoth("Intro hook failed for " + introType.Name + ": " + ex.Message);
                }
            }

            LogBoth("Per-room authority and remote room activation hooks applied.");
        }

        // Prefix, postfix and finalizer on HandleRoomProcessing, installed together.
        private void InstallRoomProcessingGateHooks(Harmony harmony)
        {
            // All three handlers are looked up before patching, so either the full
            // prefix/postfix/finalizer set is installed or none is, and a prefix never runs
            // without its finalizer.
            try
            {
                var target = AccessTools.Method(typeof(PlayerController), "HandleRoomProcessing");
                if (target == null)
                {
                    LogBoth("room hook installed: HandleRoomProcessing FAILED targetFound=false");
                    return;
                }
                var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                var prefix = typeof(EtgMultiplayerPlugin).GetMethod("RoomProcessingEnterPrefix", flags);
                var postfix = typeof(EtgMultiplayerPlugin).GetMethod("RoomProcessingExitPostfix", flags);
                var finalizer = typeof(EtgMultiplayerPlugin).GetMethod("RoomProcessingFinalizer", flags);
                if (prefix == null || postfix == null || finalizer == null)
                {
                    LogBoth("room hook installed: HandleRoomProcessing FAILED prefixFound="
                        + (prefix != null) + " postfixFound=" + (postfix != null)
                        + " finalizerFound=" + (finalizer != null));
                    return;
                }
                harmony.Patch(target,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix),
                    finalizer: new HarmonyMethod(finalizer));
                LogRoomHookInstalled(harmony, target, prefix, "prefix");
                LogRoomHookInstalled(harmony, target, postfix, "postfix");
                LogRoomHookInstalled(harmony, target, finalizer, "finalizer");
            }
            catch (Exception ex)
            {
                LogBoth("HandleRoomProcessing hook failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Installs a single prefix on a RoomHandler method; a missing target or handler, or a
        /// patch error, is logged and the method returns without throwing.
        /// </summary>
        private void PatchRoomHook(Harmony harmony, string targetName, string handlerName)
        {
            try
            {
                var target = AccessTools.Method(typeof(RoomHandler), targetName);
                var handler = typeof(EtgMultiplayerPlugin).GetMethod(
                    handlerName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (target == null || handler == null)
                {
                    LogBoth("Room hook " + targetName + " target missing handler=" + handlerName
                        + " targetFound=" + (target != null) + " handlerFound=" + (handler != null));
                    return;
                }
                harmony.Patch(target, prefix: new HarmonyMethod(handler));
                LogRoomHookInstalled(harmony, target, handler, "prefix");
            }
            catch (Exception ex)
            {
                LogBoth("Room hook " + targetName + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the patch list of the given kind on the target and counts entries whose method
        /// name matches the handler: exact when the same Harmony id owns it and IsSameHandler
        /// agrees, foreignOwner when another id owns it, and otherwise sameName.
        /// </summary>
        private void LogRoomHookInstalled(Harmony harmony, MethodBase target,
            MethodInfo handler, string kind)
        {
            try
            {
                Patches info = Harmony.GetPatchInfo(target);
                System.Collections.ObjectModel.ReadOnlyCollection<Patch> patches = null;
                if (info != null)
                {
                    // Any kind other than "postfix" or "finalizer" reads the prefix list.
                    if (kind == "postfix") patches = info.Postfixes;
                    else if (kind == "finalizer") patches = info.Finalizers;
                    else patches = info.Prefixes;
                }
                string ownerId = harmony == null ? null : harmony.Id;
                int exact = 0;
                int sameName = 0;
                int foreignOwner = 0;
                if (patches != null)
                {
                    for (int i = 0; i < patches.Count; i++)
                    {
                        Patch p = patches[i];
                        MethodInfo method = p.PatchMethod;
                        bool sameMethod = method != null && handler != null
                            && method.Name == handler.Name;
                        bool localOwner = ownerId != null && p.owner == ownerId;
                        // A healthy install logs exact=1; a patch with the same name from another
                        // Harmony id shows up as foreignOwner=1 rather than exact.
                        if (sameMethod && localOwner && IsSameHandler(method, handler)) exact++;
                        else if (sameMethod && !localOwner) foreignOwner++;
                        else if (sameMethod) sameName++;
                    }
                }
                // The label foreignSameName prints sameName, meaning same owner and same name but
                // a different method; declared counts every patch of this kind on the target,
                // including unrelated ones.
                LogBoth("room hook installed: " + target.Name + " " + kind + "=" + handler.Name
                    + " exact=" + exact + " foreignSameName=" + sameName
                    + " foreignOwner=" + foreignOwner
                    + " declared=" + (patches == null ? 0 : patches.Count));
            }
            catch (Exception ex)
            {
                LogBoth("room hook readback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Two handlers match only when both are declared on EtgMultiplayerPlugin and have the same
        /// metadata token and the same parameter types in the same order.
        /// </summary>
        private static bool IsSameHandler(MethodInfo a, MethodInfo b)
        {
            if (a == null || b == null) return false;
            if (a.DeclaringType != typeof(EtgMultiplayerPlugin)) return false;
            if (a.DeclaringType != b.DeclaringType) return false;
            if (a.MetadataToken != b.MetadataToken) return false;
            ParameterInfo[] ap = a.GetParameters();
            ParameterInfo[] bp = b.GetParameters();
            if (ap.Length != bp.Length) return false;
            for (int i = 0; i < ap.Length; i++)
                if (ap[i].ParameterType != bp[i].ParameterType) return false;
            return true;
        }

        /// <summary>
        /// Packs the room origin into one int, x in the high 16 bits and the low 16 bits of y below
        /// it; e.g. (3, 5) gives 196608 | 5 = 196613, and y = -1 contributes 65535.
        /// </summary>
        private static int NetworkRoomKey(IntVector2 origin)
        {
            return (origin.x << 16) | (origin.y & 0xFFFF);
        }

        /// <summary>
        /// The low bit of the revision byte holds the sealed state and each change adds one; a room
        /// with no record reads as 0, meaning unsealed with no revision.
        /// </summary>
        private void SetRemoteEntryDoorSealed(RoomHandler room, bool sealedNow)
        {
            byte previous;
            remoteEntryDoorRevisions.TryGetValue(room, out previous);
            bool previouslySealed = (previous & 1) != 0;
            // Calls that do not change the state leave the revision as it is, so repeated seals do
            // not bump it.
            if (previouslySealed == sealedNow) return;
            // After 255 (odd, sealed) the next change becomes 2 (even, unsealed), which keeps the
            // low bit correct and never reuses 0 or 1.
            remoteEntryDoorRevisions[room] = previous >= 255
                ? (byte)2
                : (byte)(previous + 1);
        }

        /// <summary>
        /// Runs before HandleRoomAction and returns false to skip the native action.
        /// </summary>
        public static bool RemoteEntrySealGuard(RoomHandler __instance,
            RoomEventTriggerAction action)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsSyntheticRemoteRoomEvent()) return true;
            // Only the seal action is intercepted; every other room action runs natively.
            if (action != RoomEventTriggerAction.SEAL_ROOM) return true;

            var gm = GameManager.Instance;
            var local = gm == null ? null : gm.PrimaryPlayer;
            // The local player's own room is taken from its footprint, with no previous-room hint.
            var current = plugin.ResolveFootprintRoom(SampleRoomFootprint(local), null);
            // A remote event may seal the room only if the local player is a living occupant whose
            // CurrentRoom and footprint room are both this room; otherwise the seal is recorded
            // and published for the network instead of being applied.
            if (plugin.IsLivingLocalRoomOccupant(local)
                && object.ReferenceEquals(local.CurrentRoom, __instance)
                && object.ReferenceEquals(current, __instance)) return true;

            plugin.SetRemoteEntryDoorSealed(__instance, true);
            plugin.PublishNetworkRoom(__instance);
            plugin.LogBoth("Remote entry did not seal " + __instance.GetRoomName()
                + " for the local player.");
            return false;
        }

        // On a client, room mutations are allowed only while ApplyNetworkRoom
        // replays the host's state.
        public static bool ClientRoomMutationGuard()
        {
            var plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !plugin.IsClient
                || plugin.applyingNetworkRoom;
        }

        /// <summary>
        /// The prefix always lets SetRoomActive run, but rewrites its argument so a room in
        /// awakeNetworkRooms cannot be deactivated during a session.
        /// </summary>
        public static void KeepOccupiedRoomActive(RoomHandler __instance, ref bool active)
        {
            var plugin = Instance;
            if (plugin != null && plugin.sessionStarted
                && plugin.awakeNetworkRooms.Contains(__instance))
            {
                active = true;
            }
        }

        /// <summary>
        /// Host only: if any remote peer resolves to this room, the native call is skipped and the
        /// room keeps its visibility; clients and sessions that have not started always run it.
        /// </summary>
        public static bool KeepOccupiedRoomVisible(RoomHandler __instance,
            MethodBase __originalMethod)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return true;
            foreach (var peer in plugin.remotePlayers.Values)
            {
                // ResolveRemoteRoom is called for each peer here, so it also updates every peer's
                // cached room and the probe counters until a match is found.
                if (!object.ReferenceEquals(plugin.ResolveRemoteRoom(peer), __instance)) continue;
                NoteVisibilitySuppressed(plugin, __instance, peer.assignedSlot, __originalMethod);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Diagnostics only; the counter is chosen by the original method's name and any exception
        /// is swallowed so the guard's result is never affected.
        /// </summary>
        private static void NoteVisibilitySuppressed(EtgMultiplayerPlugin plugin,
            RoomHandler room, int peerSlot, MethodBase original)
        {
            try
            {
                if (plugin == null || !plugin.RoomVisibilityDiagnosticsEnabled) return;
                var name = original == null ? "unknown" : original.Name;
                if (name == "PlayerExit") plugin.roomVisSuppressedOnPlayerExit++;
                else if (name == "OnBecameInvisible") plugin.roomVisSuppressedOnInvisible++;
                else plugin.roomVisSuppressedUnknownTarget++;
                TryRecordRoomVisibility(plugin, "suppressed",
                    "on=" + name + " room=" + SafeRoomName(room) + " peerSlot=" + peerSlot);
            }
            catch (Exception) { }
        }

        // On the host, a room counts as occupied when a remote player is in it.
        public static void RemoteRoomOccupancyPostfix(RoomHandler room, ref bool __result)
        {
            var plugin = Instance;
            if (!__result && plugin != null && plugin.sessionStarted && !plugin.IsClient)
            {
                __result = plugin.occupiedNetworkRooms.Contains(room);
                if (__result && plugin.RoomVisibilityDiagnosticsEnabled)
                {
                    plugin.roomVisOccupancyForced++;
                    TryRecordRoomVisibility(plugin, "occupancy-forced",
                        "room=" + SafeRoomName(room) + " src=occupiedNetworkRooms");
                }
            }
        }

        /// <summary>
        /// Client prefix that replaces WillSealOnEntry with the host's view, except while host
        /// state is being replayed.
        /// </summary>
        public static bool ClientWillSealOnEntry(RoomHandler __instance, ref bool __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || plugin.applyingNetworkRoom)
                return true;
            // While a boss assembly holds the room, the client reports that the room will not
            // seal.
            if (plugin.BossAssemblyHolding(__instance)) { __result = false; return false; }
            NetworkRoom state;
            // A room the host has not published falls through to the native check; a published
            // room decides by its enemy count, e.g. state.enemies = 0 passes false to
            // RoomEntrySealRules.
            if (!plugin.networkRooms.TryGetValue(NetworkRoomKey(__instance.area.basePosition), out state))
                return true;
            __result = RoomEntrySealRules.WillSealOnEntry(
                __instance, state.enemies > 0, true);
            return false;
        }

        public static void ClientRoomEnteredPostfix(RoomHandler __instance, PlayerController p)
        {
            var plugin = Instance;
            var gm = GameManager.Instance;
            // Host branch: the room is published the first time a living local occupant's
            // footprint lands in it; later entries are dropped because ghostExploredRooms.Add
            // reports a duplicate, and permanent secret rooms are never published here.
            if (plugin != null && plugin.sessionStarted && !plugin.IsClient && plugin.hosting
                && plugin.IsLivingLocalRoomOccupant(p)
                && object.ReferenceEquals(plugin.ResolveFootprintRoom(SampleRoomFootprint(p), null), __instance)
                && !IsPermanentSecretRoom(__instance)
                && plugin.ghostExploredRooms.Add(__instance))
            {
                plugin.PublishNetworkRoom(__instance);
            }
            // Everything below is client-only and skipped during replay, so a replayed entry does
            // not set off the unseal-and-seal sequence again.
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || plugin.applyingNetworkRoom)
                return;
            // Only the primary player entering the room it is now in counts; calls for other
            // players or stale rooms are ignored.
            if (p == null || gm == null || gm.PrimaryPlayer != p || p.CurrentRoom != __instance) return;
            if (gm.Dungeon != null && gm.Dungeon.data != null && gm.Dungeon.data.rooms != null)
            {
                bool previous = plugin.applyingNetworkRoom;
                // Setting the replay flag lets these UnsealRoom calls pass
                // ClientRoomMutationGuard; the previous value is restored in finally even if an
                // unseal throws.
                plugin.applyingNetworkRoom = true;
                try
                {
                    var rooms = gm.Dungeon.data.rooms;
                    for (int i = 0; i < rooms.Count; i++)
                    {
                        var other = rooms[i];
                        // Every other sealed room on the floor is unsealed, so the client is left
                        // with at most the entered room sealed.
                        if (other == null || other == __instance || !other.IsSealed) continue;
                        try { other.UnsealRoom(); }
                        catch (Exception ex) { plugin.LogBoth("Client vacated-room unseal on entry failed: " + ex.Message); }
                    }
                }
                finally { plugin.applyingNetworkRoom = previous; }
            }
            plugin.pendingClientRoomEntry = __instance;
            // Cleared first so that a room without host state leaves no door state from a previous
            // room.
            plugin.lastClientDoorState = null;
            NetworkRoom state;
            if (plugin.networkRooms.TryGetValue(NetworkRoomKey(__instance.area.basePosition), out state))
            {
                plugin.lastClientDoorState = state;
                // The entered room is sealed only when host state exists for its key.
                plugin.SealClientEnteredRoom(__instance, state);
            }
        }

        /// <summary>
        /// A walk-in is skipped when a synthetic remote room event set it off or when a boss
        /// assembly owns the arrival for the intro's room; outside a session it always runs.
        /// </summary>
        public static bool RemoteBossWalkInGuard(Component __instance)
        {
            if (Instance == null || !Instance.sessionStarted) return true;
            return !Instance.IsSyntheticRemoteRoomEvent()
                && !Instance.BossAssemblyOwnsArrival(BossIntroRoom(__instance));
        }

        /// <summary>
        /// Returns the room a peer occupies, or null; each rejection also clears the peer's cached
        /// room, so a peer that stops qualifying is not left in a room.
        /// </summary>
        private RoomHandler ResolveRemoteRoom(Peer peer)
        {
            PlayerVitals vitals;
            // Peers with no vitals, with flag bit 1 set, or with both health and armor at or below
            // zero are treated as absent, and no probe counter is bumped for them.
            if (!playerVitals.TryGetValue(peer.assignedSlot, out vitals)
                || (vitals.flags & (byte)1) != 0
                || (vitals.health <= 0f && vitals.armor <= 0f))
            {
                peer.remoteOccupiedRoom = null;
                return null;
            }
            if (!peer.hasPos) { peer.remoteOccupiedRoom = null; roomProbeNoPosition++; return null; }
            // The client compares against its own floor and the host against its floor counter, so
            // both sides measure peers against their local floor.
            int floor = this.IsClient ? myFloor : hostFloorCounter;
            if (peer.floor != floor) { peer.remoteOccupiedRoom = null; roomProbeFloorMismatch++; return null; }
            // A peer is stale once 1.5 s of unscaled time has passed since its last packet; e.g. a
            // last packet at 10.0 is rejected from 11.6.
            if (Time.unscaledTime - peer.lastPacketTime > 1.5f) { peer.remoteOccupiedRoom = null; roomProbeStale++; return null; }
            // After a floor change the cached room is dropped, so a room from the previous floor
            // is never passed as the hint below.
            if (peer.remoteOccupiedFloor != floor) { peer.remoteOccupiedRoom = null; }
            peer.remoteOccupiedFloor = floor;
            // The cached room is passed as the hint to ResolveFootprintRoom, and the result
            // replaces it.
            peer.remoteOccupiedRoom = ResolveFootprintRoom(peer.roomFootprint, peer.remoteOccupiedRoom);
            if (peer.remoteOccupiedRoom == null) roomProbeCellInvalid++;
            return peer.remoteOccupiedRoom;
        }
    }
}
