/*
 * Replicates haunted-mirror shattering across a session, counts dropped remote poses, judges
 * whether silent replicas are explained by a downlink outage, picks and guards the active
 * transport, and finds this process's own window through Win32 enumeration. Harmony hooks on the
 * mirror and its breakable child share the mirrorShatters set, so each mirror's shatter is handled
 * by at most one path. Transport switches go through the activeTransport property, so swapping
 * transports also discards deferred datagrams. The outage logic relies on AdvanceDownlinkSilence
 * running each frame to record the length and end time of the last link gap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Brave.BulletScript;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using Dungeonator;
using FullInspector;
using InControl;

namespace EtgMultiplayer
{
	public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Compared by exact ordinal match against the local player's sprite shader in
		/// LocalMetalSkinActive.
		/// </summary>
		const string MetalSkinShaderName = "Brave/ItemSpecific/MetalSkinShader";
		/// <summary>
		/// Regenerated by SetManualPeer whenever the client target changes, and reset to Guid.Empty
		/// by ClearManualPeer.
		/// </summary>
		Guid admissionAttemptId;

		/// <summary>
		/// DescribePoseDrops reads these counters by position, so their order must match
		/// PoseDropTokens.
		/// </summary>
		long poseDropSlot;
		long poseDropFootprint;
		long poseDropNonFinite;
		long poseDropEnvelope;
		long poseDropClientNotHost;
		long poseDropClientOwnSlot;
		long poseDropClientIdentity;
		long poseDropHostLink;
		long poseDropHostBinding;
		long poseDropHostIdentity;

		/// Every pose-gate drop row, in the stat's fixed token order.
		static readonly string[] PoseDropTokens = new string[] {
			"slot", "footprint", "nonfinite", "envelope",
			"clientnothost", "clientownslot", "clientidentity",
			"hostlink", "hostbinding", "hostidentity"
		};

		/// <summary>
		/// Length in seconds of the most recent downlink silence, recorded only when it lasted at
		/// least 1 and under 8 seconds.
		/// </summary>
		float lastDownlinkGap;

		UdpTransport udpTransport;
		CompositeHostTransport hybridHostTransport;
		/// <summary>
		/// Backing field for activeTransport; assign through the property so deferred datagrams are
		/// cleared on a change.
		/// </summary>
		ITransport boundReceiveTransport;
		TransportKind activeTransportKind;
		static SteamBackendKind requestedSteamBackend;

		/// <summary>
		/// Consumed by ApplyPendingConnectTarget, which turns it into the manual UDP peer.
		/// </summary>
		IPEndPoint pendingConnectEndpoint;

		/// <summary>
		/// Held in a field so one delegate is reused across lookups and stays reachable while
		/// EnumWindows calls back into it.
		/// </summary>
		EnumWindowsProc windowLookupProc;
		/// <summary>
		/// These three results are reset at the start of each FindOwnWindowHandle call and filled
		/// by WindowLookup.
		/// </summary>
		nint windowLookupUnity;
		nint windowLookupResult;
		nint windowLookupHiddenFallback;
		System.Text.StringBuilder windowLookupClassBuf;

		[DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
		[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
		[DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
		[DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder text, int maxCount);

		/// <summary>
		/// Mirrors whose shatter has already been handled; a failed Add is what stops a second path
		/// from replaying the same mirror.
		/// </summary>
		readonly HashSet<MirrorController> mirrorShatters = new HashSet<MirrorController>();

		/// <summary>
		/// Value of sinceLastRx after the previous AdvanceDownlinkSilence call; a smaller current
		/// value means a packet arrived in between.
		/// </summary>
		float linkSilenceLastFrame;
		float lastDownlinkGapEndedAt;

		/// <summary>
		/// Patches HandleShatter with a prefix, and both Break overloads (no arguments and Vector2)
		/// with the same postfix.
		/// </summary>
		void InstallMirrorShatterHooks(Harmony harmony)
		{
			harmony.Patch(
				AccessTools.Method(typeof(MirrorController), "HandleShatter"),
				prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MirrorShatterFactoryPrefix"));
			var breakSignatures = new Type[][] { Type.EmptyTypes, new Type[] { typeof(Vector2) } };
			foreach (var signature in breakSignatures)
			{
				harmony.Patch(
					AccessTools.Method(typeof(MinorBreakable), "Break", signature),
					postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MirrorShatterBreakPostfix"));
			}
		}

		/// <summary>
		/// Marks the mirror as handled. On the host, a mirror queued in remoteClientMirrorShatters
		/// gets HandleRemoteClientMirrorShatter as its coroutine, and the original HandleShatter is
		/// skipped by returning false. In every other case the original runs.
		/// </summary>
		public static bool MirrorShatterFactoryPrefix(MirrorController __instance, bool __1,
			ref System.Collections.IEnumerator __result)
		{
			var plugin = Instance;
			if (plugin != null && plugin.sessionStarted && __instance != null)
			{
				plugin.mirrorShatters.Add(__instance);
				if (!plugin.IsClient && plugin.remoteClientMirrorShatters.Remove(__instance))
				{
					__result = HandleRemoteClientMirrorShatter(__instance, __1);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs only after a real break during a session. If HandleShatter already claimed the
		/// mirror, the set Add fails and nothing else happens. A client with a pending curse for
		/// this mirror first gets CURSE_EXPOSED added as an ownerless additive Curse modifier on
		/// the primary player, and stats are recalculated so it applies at once.
		/// </summary>
		public static void MirrorShatterBreakPostfix(MinorBreakable __instance)
		{
			var plugin = Instance;
			if (plugin == null || !plugin.sessionStarted || __instance == null || !__instance.IsBroken) return;
			var mc = __instance.GetComponentInParent<MirrorController>();
			if (mc == null || !plugin.mirrorShatters.Add(mc)) return;
			if (plugin.IsClient && plugin.localClientMirrorCursePending.Remove(mc))
			{
				var player = GameManager.HasInstance ?
					GameManager.Instance.PrimaryPlayer : null;
				if (player != null && player.stats != null)
				{
					player.ownerlessStatModifiers.Add(new StatModifier{
						statToBoost = PlayerStats.StatType.Curse,
						amount = mc.CURSE_EXPOSED,
						modifyType = StatModifier.ModifyMethod.ADDITIVE
					});
					player.stats.RecalculateStats(player, false, false);
				}
			}
			// Deregistering stops the broken mirror from being interacted with again before the
			// visual replay starts.
			var room = mc.GetAbsoluteParentRoom();
			room.DeregisterInteractable(mc);
			mc.StartCoroutine(ReplayMirrorShatter(mc, __instance));
		}

		/// <summary>
		/// Replays the shatter visuals: it plays the eye animation and enables the shatter system,
		/// then after 2.5 seconds calls Pause(false) on the particle system, which pauses it
		/// without its children.
		/// </summary>
		static System.Collections.IEnumerator ReplayMirrorShatter(MirrorController mc, MinorBreakable childBreakable)
		{
			while (childBreakable != null) yield return null;
			var eb = mc.GetComponentInChildren<tk2dSpriteAnimator>();
			if (eb != null) eb.Play("haunted_mirror_eye");
			if (mc.ShatterSystem != null) mc.ShatterSystem.SetActive(true);
			yield return new WaitForSeconds(2.5f);
			if (mc.ShatterSystem != null) mc.ShatterSystem.GetComponent<ParticleSystem>().Pause(false);
		}

		/// <summary>
		/// Builds token-value pairs joined by colons, e.g. slot 2 and footprint 0 give
		/// "slot2:footprint0:nonfinite0:…".
		/// </summary>
		string DescribePoseDrops()
		{
			long[] v = { poseDropSlot, poseDropFootprint, poseDropNonFinite, poseDropEnvelope,
				poseDropClientNotHost, poseDropClientOwnSlot, poseDropClientIdentity,
				poseDropHostLink, poseDropHostBinding, poseDropHostIdentity };
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < PoseDropTokens.Length; i++)
			{
				if (i > 0) sb.Append(':');
				sb.Append(PoseDropTokens[i]).Append(v[i]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Stretches the tolerated silence to cover a gap that ended at most 1.5 seconds ago.
		/// Example: a 4 s gap that ended 0.5 s ago, with 0.5 s of current silence, gives held =
		/// max(0.5, 4.5) = 4.5; a replica silent 4.8 s passes because 4.5 + 0.5 ≥ 4.8. A negative
		/// time since the gap ended leaves only the current silence.
		/// </summary>
		internal static bool ReplicaHeldByOutage(float replicaSilence, float linkSilence,
			float lastGap, float sinceGapEnded)
		{
			float held = linkSilence;
			if (sinceGapEnded >= 0f && sinceGapEnded <= 1.5f)
				held = Math.Max(held, lastGap + sinceGapEnded);
			return held + 0.5f >= replicaSilence;
		}

		/// <summary>
		/// Only clients keep replicas through an outage, and any replica is kept once the link has
		/// been silent 8 seconds or more.
		/// </summary>
		bool EnemyReplicaHeldByOutage(float replicaSilence)
		{
			return IsClient && (sinceLastRx >= 8f
				|| ReplicaHeldByOutage(replicaSilence, sinceLastRx, lastDownlinkGap,
					Time.unscaledTime - lastDownlinkGapEndedAt));
		}

		/// <summary>
		/// A pose heard from within 3 seconds is fresh. Unlike enemy replicas, an older pose is
		/// accepted only on a client whose link has been silent for under 8 seconds, and only when
		/// that silence explains it.
		/// </summary>
		bool RemotePoseFresh(Peer p)
		{
			float seen = Time.unscaledTime - p.lastPacketTime;
			return seen < 3f || (IsClient && sinceLastRx < 8f
				&& ReplicaHeldByOutage(seen, sinceLastRx, lastDownlinkGap,
					Time.unscaledTime - lastDownlinkGapEndedAt));
		}

		/// <summary>
		/// Detects that sinceLastRx was reset by a received packet by seeing it fall below last
		/// frame's value. Example: silence reaches 3.2 s and then a packet resets it, so the next
		/// call records a 3.2 s gap ending now. Gaps under 1 s or of 8 s and more are not recorded.
		/// </summary>
		void AdvanceDownlinkSilence(float dt)
		{
			if (sinceLastRx < linkSilenceLastFrame && linkSilenceLastFrame >= 1f
				&& linkSilenceLastFrame < 8f)
			{
				lastDownlinkGap = linkSilenceLastFrame;
				lastDownlinkGapEndedAt = Time.unscaledTime;
			}
			sinceLastRx += dt;
			linkSilenceLastFrame = sinceLastRx;
		}

		static bool LocalMetalSkinActive(PlayerController player)
		{
			// Any missing link in the sprite, renderer, material or shader chain counts as not
			// metal.
			if (player == null || player.sprite == null || player.sprite.renderer == null) return false;
			var material = player.sprite.renderer.sharedMaterial;
			if (material == null || material.shader == null) return false;
			return string.Equals(material.shader.name, MetalSkinShaderName, StringComparison.Ordinal);
		}

		ITransport activeTransport
		{
			get { return boundReceiveTransport; }
			// Assigning the same instance does nothing; a real change first drops datagrams
			// deferred under the old transport.
			set
			{
				if ((object)boundReceiveTransport == (object)value) return;
				ClearDeferredDatagrams();
				boundReceiveTransport = value;
			}
		}

		bool UsesSteamTransport
		{
			// Hybrid counts as both Steam and UDP for these two checks.
			get { return activeTransportKind == TransportKind.Steam || activeTransportKind == TransportKind.Hybrid; }
		}

		bool UsesUdpTransport
		{
			get { return activeTransportKind == TransportKind.Udp || activeTransportKind == TransportKind.Hybrid; }
		}

		bool IsSteamPeerHandle(PeerHandle handle)
		{
			if (!handle.IsValid) return false;
			if (activeTransportKind == TransportKind.Steam) return true;
			return activeTransportKind == TransportKind.Hybrid && hybridHostTransport != null
				&& hybridHostTransport.GetPeerOrigin(handle) == PeerTransportOrigin.Steam;
		}

		/// <summary>
		/// With no Steam or UDP kind active and no composite to ask, a handle is Lan if it has an
		/// endpoint and Unknown if it has none.
		/// </summary>
		PeerTransportOrigin PeerOriginOf(PeerHandle handle)
		{
			if (!handle.IsValid) return PeerTransportOrigin.Unknown;
			if (activeTransportKind == TransportKind.Steam) return PeerTransportOrigin.Steam;
			if (activeTransportKind == TransportKind.Udp) return PeerTransportOrigin.Lan;
			if (activeTransportKind == TransportKind.Hybrid && hybridHostTransport != null)
				return hybridHostTransport.GetPeerOrigin(handle);
			if ((object)handle.endpoint == null) return PeerTransportOrigin.Unknown;
			return PeerTransportOrigin.Lan;
		}

		internal static SteamBackendKind SelectedSteamBackendKind()
		{
			return requestedSteamBackend;
		}

		internal static string ActiveSteamTransportCapability
		{
			get { return SteamTransportCapabilities.For(SelectedSteamBackendKind()); }
		}

		/// <summary>
		/// Any backend other than Sockets is named as p2p.
		/// </summary>
		static string TransportName(TransportKind kind)
		{
			if (kind == TransportKind.Hybrid)
				return SelectedSteamBackendKind() != SteamBackendKind.Sockets
					? "hybrid(steam-p2p+udp)" : "hybrid(steam-sockets+udp)";
			if (kind == TransportKind.Steam)
				return SelectedSteamBackendKind() != SteamBackendKind.Sockets
					? "steam-p2p" : "steam-sockets";
			if (kind != TransportKind.Udp) return "none";
			return "udp";
		}

		/// <summary>
		/// Refuses while a Steam lobby is in any phase but Idle or None, and after a session,
		/// hosting or manual peer already exists. Asking for the transport that is already active
		/// succeeds without change.
		/// </summary>
		bool UseUdpTransport()
		{
			if (udpTransport == null) return false;
			if (steamLobby != null && steamLobby.Phase != SteamLobbyPhase.Idle
				&& steamLobby.Phase != SteamLobbyPhase.None) return false;
			if (activeTransportKind == TransportKind.Udp && (object)activeTransport == (object)udpTransport) return true;
			if (sessionStarted || hosting || HasManualPeer)
			{
				LogBoth("Transport switch to udp refused: a session is already bound to " + TransportName(activeTransportKind) + ".");
				return false;
			}
			activeTransport = udpTransport;
			activeTransportKind = TransportKind.Udp;
			return true;
		}

		/// <summary>
		/// If the Steam instance can't be created, returns false and leaves the active transport
		/// untouched.
		/// </summary>
		bool UseSteamTransport()
		{
			if (activeTransportKind == TransportKind.Steam && activeTransport != null
				&& (object)activeTransport == (object)SelectedSteamTransportInstance()) return true;
			if (sessionStarted || hosting || HasManualPeer)
			{
				LogBoth("Transport switch to steam refused: a session is already bound to " + TransportName(activeTransportKind) + ".");
				return false;
			}
			InstallSteamTransport();
			ITransport steam = SelectedSteamTransportInstance();
			if (steam == null) return false;
			activeTransport = steam;
			activeTransportKind = TransportKind.Steam;
			return true;
		}

		/// <summary>
		/// Prefers a composite of UDP and Steam when both are usable, reusing the existing
		/// composite only if it holds both halves. Otherwise it falls back to Steam alone, then UDP
		/// alone. Only a set manual peer refuses it outright.
		/// </summary>
		bool UseHybridHostTransport()
		{
			if (HasManualPeer) return false;
			InstallSteamTransport();
			ITransport steam = SelectedSteamTransportInstance();
			bool udpUsable = udpTransport != null && !listenFailed
				&& udpTransport.State != TransportState.Closed && udpTransport.State != TransportState.Failed;
			if (steam != null && udpUsable)
			{
				if (activeTransportKind == TransportKind.Hybrid && hybridHostTransport != null
					&& hybridHostTransport.HasSteam && hybridHostTransport.HasUdp) return true;
				hybridHostTransport = new CompositeHostTransport(udpTransport, steam);
				activeTransport = hybridHostTransport;
				activeTransportKind = TransportKind.Hybrid;
				return true;
			}
			if (steam != null)
			{
				activeTransport = steam;
				activeTransportKind = TransportKind.Steam;
				return true;
			}
			if (udpUsable)
			{
				activeTransport = udpTransport;
				activeTransportKind = TransportKind.Udp;
				return true;
			}
			return false;
		}

		bool TransportReady
		{
			get
			{
				// listenFailed only blocks readiness when the kind is pure UDP.
				return activeTransport != null
					&& (activeTransportKind != TransportKind.Udp || !listenFailed)
					&& activeTransport.State != TransportState.Closed
					&& activeTransport.State != TransportState.Failed;
			}
		}

		/// <summary>
		/// A new admission attempt id is issued only when the target is new or different; an
		/// invalid handle is stored but leaves HasManualPeer false.
		/// </summary>
		void SetManualPeer(PeerHandle handle)
		{
			if (!HasManualPeer || !manualPeer.Equals(handle))
				admissionAttemptId = Guid.NewGuid();
			manualPeer = handle;
			HasManualPeer = handle.IsValid;
		}

		void ClearManualPeer()
		{
			admissionAttemptId = Guid.Empty;
			manualPeer = default(PeerHandle);
			HasManualPeer = false;
		}

		void ApplyPendingConnectTarget()
		{
			// Does nothing unless both an endpoint and the UDP transport exist and the endpoint
			// maps to a valid handle.
			if (pendingConnectEndpoint == null || udpTransport == null) return;
			PeerHandle handle = udpTransport.HandleFor(pendingConnectEndpoint);
			if (!handle.IsValid) return;
			SetManualPeer(handle);
			LogBoth("Client target set from the command line: " + ConnectionText(handle) + " (udp).");
		}

		/// <summary>
		/// Gives "steam:" plus the Steam id for Steam peers with a known id, otherwise the endpoint
		/// text, otherwise an empty string.
		/// </summary>
		internal string ConnectionText(PeerHandle handle)
		{
			if (!handle.IsValid) return "";
			if (IsSteamPeerHandle(handle))
			{
				string steamId = SteamIdOfPeer(handle);
				if (steamId.Length > 0) return "steam:" + steamId;
			}
			if (handle.endpoint != null) return handle.endpoint.ToString();
			return "";
		}

		internal bool ConnectionMatches(PeerHandle handle, string text)
		{
			// Matches by exact ordinal text, so an invalid handle or empty text never matches.
			if (!handle.IsValid || string.IsNullOrEmpty(text)) return false;
			return string.Equals(ConnectionText(handle), text, StringComparison.Ordinal);
		}

		bool IsClient
		{
			// Having a manual peer target is what makes this instance a client.
			get { return HasManualPeer; }
		}

		/// <summary>
		/// Prefers a window of class UnityWndClass, then the first visible titled window, then the
		/// first hidden titled window, and last the process's MainWindowHandle. The process id is
		/// passed to the callback through lParam.
		/// </summary>
		nint FindOwnWindowHandle()
		{
			windowLookupUnity = IntPtr.Zero;
			windowLookupResult = IntPtr.Zero;
			windowLookupHiddenFallback = IntPtr.Zero;
			if (windowLookupProc == null) windowLookupProc = new EnumWindowsProc(WindowLookup);
			if (windowLookupClassBuf == null) windowLookupClassBuf = new System.Text.StringBuilder(128);
			EnumWindows(windowLookupProc, (IntPtr)(long)Process.GetCurrentProcess().Id);
			if (windowLookupUnity != IntPtr.Zero) return windowLookupUnity;
			if (windowLookupResult != IntPtr.Zero) return windowLookupResult;
			if (windowLookupHiddenFallback != IntPtr.Zero) return windowLookupHiddenFallback;
			return Process.GetCurrentProcess().MainWindowHandle;
		}

		bool WindowLookup(nint hWnd, IntPtr lParam)
		{
			uint processId;
			GetWindowThreadProcessId(hWnd, out processId);
			// Returning true keeps EnumWindows going; only the Unity match returns false, which
			// stops the enumeration early.
			if (processId != (uint)lParam.ToInt64()) return true;
			windowLookupClassBuf.Length = 0;
			int classLength = GetClassName(hWnd, windowLookupClassBuf, windowLookupClassBuf.Capacity);
			if (classLength > 0 && string.Equals(windowLookupClassBuf.ToString(), "UnityWndClass", StringComparison.OrdinalIgnoreCase))
			{
				windowLookupUnity = hWnd;
				return false;
			}
			// A window with no title and no Unity class is never chosen.
			if (GetWindowTextLength(hWnd) == 0) return true;
			if (!IsWindowVisible(hWnd))
			{
				if (windowLookupHiddenFallback == IntPtr.Zero) windowLookupHiddenFallback = hWnd;
				return true;
			}
			if (windowLookupResult == IntPtr.Zero) windowLookupResult = hWnd;
			return true;
		}

		/// <summary>
		/// Logs a failing hook installer as critical and returns false instead of throwing, so the
		/// caller can decide whether to go on.
		/// </summary>
		static bool TryInstallStartupHook(string name, Action install)
		{
			try
			{
				install();
				return true;
			}
			catch (Exception e)
			{
				Instance.LogCritical("Harmony hook " + name + " failed: " + e);
				return false;
			}
		}
	}
}
