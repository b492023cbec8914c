/*
 * Keeps cathedral crest doors in step across a multiplayer session and makes the Cultist a
 * selectable foyer character online. On the host, crest doors are registered per dungeon, their
 * Open coroutine is wrapped by a Harmony postfix, and each finished door is broadcast on a timer.
 * On the client, received door states are stored as terminals, and the native Open coroutine is
 * replayed by reflection on the matching local door. The second half installs Harmony hooks on the
 * foyer, the selection flags, PlayerController.Awake and the player-prefab setter. Together they
 * show, hide or insert the Cultist flag, keep random starting equipment off where the rules say
 * so, and restore LastPlayedCharacter.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the vertical part of the Cultist overhead info panel offset in
        /// CultistCreateOverheadElementPostfix.
        /// </summary>
        const float PlayerBurnBurstBaseMagnitude = 2.25f;
		/// <summary>
		/// Read and invoked by reflection because m_isOpen and the Open coroutine are private to
		/// CrestDoorController.
		/// </summary>
		static readonly FieldInfo CrestIsOpen;
		/// <summary>
		/// Shared by every plugin instance: holds at most 64 door bindings, and RegisterCrestDoor
		/// prunes stale ones.
		/// </summary>
		static readonly List<CrestDoorBinding> crestDoorBindings;
		/// <summary>
		/// crestDoorSequence numbers each host broadcast and skips zero; crestDoorResetSerial is
		/// raised by one on each ClearCrestDoorStates.
		/// </summary>
		uint crestDoorSequence, crestDoorResetSerial;
		/// <summary>
		/// crestDoorClock adds up tick deltas during a session; crestDoorPublishAt is the clock
		/// time of the host's next broadcast pass.
		/// </summary>
		float crestDoorClock, crestDoorPublishAt;
		/// <summary>
		/// Round-robin position into crestDoorTerminals, so client replay work is spread across
		/// ticks.
		/// </summary>
		int crestDoorCursor;
		/// <summary>
		/// Held weakly, so a finished character-select iterator is not kept alive; a collected
		/// target makes insertion give up.
		/// </summary>
		static WeakReference activeCharacterSelectIteratorRef;
		/// <summary>
		/// Once set, FindCultistFoyerFlag returns this without searching the scene again.
		/// </summary>
		static FoyerCharacterSelectFlag cachedCultistFoyerFlag;
		/// <summary>
		/// Paired with the foyer instance below, so a newly created Foyer causes the online setup
		/// to run again.
		/// </summary>
		bool cultistOnlineFoyerApplied;
		Foyer cultistOnlineFoyerInstance;
        /// <summary>
        /// Client-side latest state per door Id, capped at 64 entries, each carrying its own
        /// offering list.
        /// </summary>
        readonly List<CrestDoorTerminal> crestDoorTerminals = new List<CrestDoorTerminal>();

		/// <summary>
		/// Accepts a door only for the dungeon currently loaded, and only when the door's position
		/// lies in one of that dungeon's rooms.
		/// </summary>
		static void RegisterCrestDoor(CrestDoorController door, Dungeonator.Dungeon dungeon)
		{
			if (door == null || dungeon == null || dungeon.data == null ||
				!GameManager.HasInstance || GameManager.Instance.Dungeon != dungeon) return;
			Dungeonator.RoomHandler room = door.transform.position.GetAbsoluteRoom();
			if (room == null || !dungeon.data.rooms.Contains(room)) return;
			// Walks backwards so RemoveAt does not skip entries. An existing binding for the same
			// door returns early; bindings with a destroyed door or another dungeon are dropped as
			// the walk passes them.
			for (int i = crestDoorBindings.Count - 1; i >= 0; i--)
			{
				CrestDoorBinding binding = crestDoorBindings[i];
				if (binding.door == door && binding.dungeon == dungeon) return;
				if (binding.door == null || binding.dungeon != dungeon) crestDoorBindings.RemoveAt(i);
			}
			// Past 64 bindings, new doors are ignored without any log.
			if (crestDoorBindings.Count < 64)
				crestDoorBindings.Add(new CrestDoorBinding { door = door, dungeon = dungeon, room = room });
		}
		/// <summary>
		/// A binding counts only while its door is active, its dungeon is the current one, and its
		/// room still belongs to that dungeon.
		/// </summary>
		static bool CrestDoorInWorld(CrestDoorBinding binding)
		{
			return binding != null && binding.door != null && binding.door.isActiveAndEnabled &&
				GameManager.HasInstance && binding.dungeon != null &&
				GameManager.Instance.Dungeon == binding.dungeon && binding.dungeon.data != null &&
				binding.dungeon.data.rooms.Contains(binding.room);
		}
		/// <summary>
		/// Returns the first live binding for this exact door object, or null.
		/// </summary>
		static CrestDoorBinding FindCrestDoor(CrestDoorController door)
		{
			foreach (CrestDoorBinding binding in crestDoorBindings)
				if (binding.door == door && CrestDoorInWorld(binding)) return binding;
			return null;
		}
		/// <summary>
		/// Matches a network event to a local door by environment Id plus position within 0.0625 on
		/// x and y. For example, a door at x 10.0 matches an event X of 10.05 but not 10.07. When
		/// two live bindings match, null is returned instead of guessing.
		/// </summary>
		static CrestDoorBinding FindCrestDoor(CrestDoorEvent value)
		{
			CrestDoorBinding result = null;
			foreach (CrestDoorBinding binding in crestDoorBindings)
			{
				if (!CrestDoorInWorld(binding) || EnvironmentId(EnvironmentKind.Door, binding.door) != value.Id) continue;
				Vector3 position = binding.door.transform.position;
				if (Math.Abs(position.x - value.X) > 0.0625f || Math.Abs(position.y - value.Y) > 0.0625f) continue;
				if (result != null) return null;
				result = binding;
			}
			return result;
		}
		/// <summary>
		/// The native open counts as finished once the private open flag is true, the sarcophagus
		/// rigidbody has stopped, and the crest sprite renderer is shown.
		/// </summary>
		static bool CrestDoorNativeFinished(CrestDoorBinding binding)
		{
			return CrestDoorInWorld(binding) && (bool)CrestIsOpen.GetValue(binding.door) &&
				binding.door.SarcoRigidbody != null && binding.door.SarcoRigidbody.Velocity == Vector2.zero &&
				binding.door.CrestSprite != null && binding.door.CrestSprite.renderer != null &&
				binding.door.CrestSprite.renderer.enabled;
		}
		/// <summary>
		/// Wraps the returned coroutine only while a session runs and the door is registered, so
		/// the observer sees every step the game takes.
		/// </summary>
		public static void CrestDoorOpenPostfix(CrestDoorController __instance, ref IEnumerator __result)
		{
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin == null || !plugin.sessionStarted || __result == null) return;
			CrestDoorBinding binding = FindCrestDoor(__instance);
			if (binding != null) __result = new CrestDoorOpenObserver(plugin, binding, __result);
		}
		/// <summary>
		/// Refuses when this door's binding is already started, failed, queued or waiting on a
		/// request, or when the crest offering no longer matches the player and item.
		/// </summary>
		bool ScheduleCrestDoorOffering(CrestDoorController door, PlayerController player, CathedralCrestItem item)
		{
			CrestDoorBinding binding = FindCrestDoor(door);
			if (binding == null || binding.started || binding.failed || binding.queued ||
				binding.requestPending || !CrestConversationOfferingCurrent(player, item))
				return false;
			return RequestCrestOffering(binding, player, item);
		}
        /// <summary>
        /// Client only. A packet updates the terminal with the same Id when
        /// CrestDoorWire.Supersedes allows it, otherwise it is dropped; unknown Ids add a terminal
        /// until 64 exist.
        /// </summary>
        void HandleCrestDoorState(byte[] packet)
		{
			if (!IsClient || !CrestDoorWire.TryRead(packet, Magic, WireRevision, out var value))
				return;
			foreach (CrestDoorTerminal terminal in crestDoorTerminals)
				if (terminal.value.Id == value.Id)
				{
					if (CrestDoorWire.Supersedes(terminal.value, value)) terminal.value = value;
					return;
				}
			if (crestDoorTerminals.Count < 64)
				crestDoorTerminals.Add(new CrestDoorTerminal { value = value, offering = new List<CrestDoorOffering>() });
		}
		void TickCrestDoorStates(float dt)
		{
			// Nothing advances, not even the clock, until a session has started and the
			// environment scene is ready.
			if (!sessionStarted || !EnvironmentSceneReady()) return;
			crestDoorClock += dt;
			if (!IsClient)
			{
				// The host publishes at most once every 0.75 seconds of accumulated clock.
				if (!hosting || crestDoorClock < crestDoorPublishAt) return;
				crestDoorPublishAt = crestDoorClock + 0.75f;
				// Every completed, non-failed door whose native open has finished is re-sent on
				// each pass, each time with a fresh sequence.
				foreach (CrestDoorBinding binding in crestDoorBindings)
					if (binding.completed && !binding.failed && CrestDoorNativeFinished(binding))
					{
						uint sequence = ++crestDoorSequence;
						// Zero is never sent: when the counter wraps from uint.MaxValue to 0, it
						// is bumped again to 1.
						if (sequence == 0) sequence = ++crestDoorSequence;
						Vector3 position = binding.door.transform.position;
						BroadcastWorldPacket(CrestDoorWire.Build(Magic, (byte)WireRevision, new CrestDoorEvent {
							Id = EnvironmentId(EnvironmentKind.Door, binding.door), Sequence = sequence,
							X = position.x, Y = position.y
						}));
					}
				return;
			}
			// The client visits at most 8 terminals per tick. With 20 terminals, the cursor covers
			// 0–7, then 8–15, then 16–19 and 0–3.
			int count = Math.Min(8, crestDoorTerminals.Count);
			for (int work = 0; work < count; work++)
			{
				if (crestDoorCursor >= crestDoorTerminals.Count) crestDoorCursor = 0;
				CrestDoorTerminal terminal = crestDoorTerminals[crestDoorCursor++];
				// Each terminal is retried no more than once per 0.75 seconds, whether or not the
				// door is found.
				if (crestDoorClock < terminal.retryAt) continue;
				terminal.retryAt = crestDoorClock + 0.75f;
				CrestDoorBinding binding = FindCrestDoor(terminal.value);
				// Skips doors already in progress or already open, so the native opening runs at
				// most once per binding.
				if (binding == null || binding.started || binding.failed || binding.queued ||
					binding.requestPending || (bool)CrestIsOpen.GetValue(binding.door)) continue;
				// The binding is marked queued before the coroutine starts, so a later pass cannot
				// start it again; the terminal's offering list is handed to the binding.
				binding.queued = true;
				binding.offering = terminal.offering;
				// The coroutine runs on the dungeon. Any exception marks the binding failed, which
				// excludes it from both replay and host broadcast.
				try { binding.dungeon.StartCoroutine((IEnumerator)CrestOpen.Invoke(binding.door, null)); }
				catch (Exception ex)
				{
					binding.failed = true;
					EnvironmentLogThrottled("crest-open", "Crest native replay failed: " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Resets client terminals and timers; crestDoorBindings is left as is.
		/// </summary>
		void ClearCrestDoorStates()
		{
			crestDoorResetSerial++;
			crestDoorTerminals.Clear();
			crestDoorClock = crestDoorPublishAt = 0f;
			crestDoorCursor = 0;
			crestDoorSequence = 0;
		}
		void InstallCultistSelectionHooks(Harmony harmony)
		{
			Type type = typeof(EtgMultiplayerPlugin);
			// Prefix and postfix around SetUpCharacterCallbacks let the Cultist flag be prepared
			// before the list is built and hidden afterwards.
			harmony.Patch(AccessTools.Method(typeof(Foyer), "SetUpCharacterCallbacks"),
				new HarmonyMethod(type, "CultistFoyerSetUpPrefix"),
				new HarmonyMethod(type, "CultistFoyerSetUpPostfix"));
			harmony.Patch(AccessTools.Method(typeof(Foyer), "HandleCharacterSelect"),
				postfix: new HarmonyMethod(type, "CultistFoyerHandleCharacterSelectPostfix"));
			harmony.Patch(AccessTools.Method(typeof(Foyer), "DisableActiveCharacterSelectCharacter"),
				prefix: new HarmonyMethod(type, "CultistFoyerDisableActivePrefix"));
			harmony.Patch(AccessTools.Method(typeof(FoyerCharacterSelectFlag), "CreateOverheadElement"),
				postfix: new HarmonyMethod(type, "CultistCreateOverheadElementPostfix"));
			harmony.Patch(AccessTools.Method(typeof(FoyerCharacterSelectFlag), "ChangeToAlternateCostume"),
				postfix: new HarmonyMethod(type, "CultistChangeToAlternateCostumePostfix"));
			harmony.Patch(AccessTools.Method(typeof(PlayerController), "Awake"),
				transpiler: new HarmonyMethod(type, "CultistPlayerAwakeTranspiler"));
			var setPrefab = AccessTools.PropertySetter(typeof(GameManager), "PlayerPrefabForNewGame");
			if (setPrefab != null)
				harmony.Patch(setPrefab,
					prefix: new HarmonyMethod(type, "CultistSetPlayerPrefabPrefix"),
					postfix: new HarmonyMethod(type, "CultistSetPlayerPrefabPostfix"));
			harmony.Patch(AccessTools.Method(typeof(CharacterCostumeSwapper), "Update"),
				postfix: new HarmonyMethod(type, "CultistCostumeSwapperUpdatePostfix"));
			// The Ark clockhair patch is optional: when its iterator method is not found, only a
			// log line is written and the other hooks stay installed.
			MethodInfo arkClockhair = FindArkHandleClockhairMoveNext();
			if (arkClockhair != null)
				harmony.Patch(arkClockhair,
					transpiler: new HarmonyMethod(type, "CultistArkHandleClockhairTranspiler"));
			else
				LogBoth("CULTIST: ArkController.HandleClockhair MoveNext not found for solo/team Ark routing.");
		}
		/// <summary>
		/// Returns MoveNext of the first nested ArkController type, public or not, whose name
		/// contains HandleClockhair, or null.
		/// </summary>
		static MethodInfo FindArkHandleClockhairMoveNext()
		{
			Type[] nested = typeof(ArkController).GetNestedTypes(
				BindingFlags.NonPublic | BindingFlags.Public);
			for (int i = 0; i < nested.Length; i++)
			{
				if (nested[i].Name.IndexOf("HandleClockhair", StringComparison.Ordinal) < 0) continue;
				MethodInfo m = nested[i].GetMethod("MoveNext",
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				if (m != null) return m;
			}
			return null;
		}
		/// <summary>
		/// Searches active scene objects first, then every loaded instance, including inactive
		/// ones. The second search keeps only objects in a valid scene, which excludes prefab
		/// assets.
		/// </summary>
		static FoyerCharacterSelectFlag FindCultistFoyerFlag()
		{
			if (cachedCultistFoyerFlag != null) return cachedCultistFoyerFlag;
			FoyerCharacterSelectFlag[] scene = UnityEngine.Object.FindObjectsOfType<FoyerCharacterSelectFlag>();
			for (int i = 0; i < scene.Length; i++)
				if (CultistSelectionRules.IsCultistPrefabPath(scene[i].CharacterPrefabPath)) { cachedCultistFoyerFlag = scene[i]; return cachedCultistFoyerFlag; }
			FoyerCharacterSelectFlag[] all = Resources.FindObjectsOfTypeAll<FoyerCharacterSelectFlag>();
			for (int i = 0; i < all.Length; i++)
			{
				if (all[i] == null || all[i].gameObject == null) continue;
				if (!all[i].gameObject.scene.IsValid()) continue;
				if (CultistSelectionRules.IsCultistPrefabPath(all[i].CharacterPrefabPath)) { cachedCultistFoyerFlag = all[i]; return cachedCultistFoyerFlag; }
			}
			return null;
		}
		/// <summary>
		/// Keeps a single adapter component per flag by reusing one that is already attached.
		/// </summary>
		static CultistFoyerSelectionAdapter GetOrAddCultistAdapter(FoyerCharacterSelectFlag flag)
		{
			if (flag == null) return null;
			CultistFoyerSelectionAdapter adapter = flag.GetComponent<CultistFoyerSelectionAdapter>();
			if (adapter == null) adapter = flag.gameObject.AddComponent<CultistFoyerSelectionAdapter>();
			return adapter;
		}
		internal bool IsOnlineCultistSelectionActive()
		{
			bool online = GameManager.HasInstance && GameManager.Instance != null &&
				GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
			return CultistSelectionRules.ShouldEnableOnlineCultistSelection(hosting, IsClient, sessionStarted, online);
		}
		/// <summary>
		/// Runs when the character identity qualifies for recovery or when online selection is
		/// enabled; it prepares the flag with the second argument false.
		/// </summary>
		internal void PrepareCultistFoyerFlagForRecovery(byte characterIdentity)
		{
			bool online = GameManager.HasInstance && GameManager.Instance != null
				&& GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
			if (!CultistSelectionRules.ShouldPrepareCultistForRecovery(characterIdentity, online)
				&& !CultistSelectionRules.ShouldEnableOnlineCultistSelection(
					hosting, IsClient, sessionStarted, online))
				return;
			FoyerCharacterSelectFlag flag = FindCultistFoyerFlag();
			if (flag == null) return;
			CultistFoyerSelectionAdapter adapter = GetOrAddCultistAdapter(flag);
			if (adapter != null) adapter.PrepareForNormalSelection(Foyer.Instance, false);
		}
		/// <summary>
		/// Called each tick. Leaving the foyer or turning online selection off clears the applied
		/// state, so re-entering runs the setup again.
		/// </summary>
		internal void TickCultistFoyerOnlineState()
		{
			GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
			if (gm == null || !gm.IsFoyer || Foyer.Instance == null)
			{
				cultistOnlineFoyerApplied = false;
				cultistOnlineFoyerInstance = null;
				return;
			}
			bool online = gm.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
			bool want = CultistSelectionRules.ShouldEnableOnlineCultistSelection(
				hosting, IsClient, sessionStarted, online);
			if (!want)
			{
				cultistOnlineFoyerApplied = false;
				cultistOnlineFoyerInstance = null;
				return;
			}
			// Skips work only when setup already succeeded for this same Foyer object.
			if (cultistOnlineFoyerApplied && ReferenceEquals(cultistOnlineFoyerInstance, Foyer.Instance))
				return;
			OnCultistSessionJoinedInFoyer();
		}
		internal void OnCultistSessionJoinedInFoyer()
		{
			if (!GameManager.HasInstance || GameManager.Instance == null || !GameManager.Instance.IsFoyer)
				return;
			bool online = GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
			if (!CultistSelectionRules.ShouldEnableOnlineCultistSelection(
				hosting, IsClient, sessionStarted, online))
				return;
			FoyerCharacterSelectFlag flag = FindCultistFoyerFlag();
			if (flag == null) return;
			CultistFoyerSelectionAdapter adapter = GetOrAddCultistAdapter(flag);
			// The state is recorded only when PrepareForNormalSelection returns true, so a failed
			// attempt is retried on the next tick.
			if (adapter != null && adapter.PrepareForNormalSelection(Foyer.Instance, true))
			{
				cultistOnlineFoyerApplied = true;
				cultistOnlineFoyerInstance = Foyer.Instance;
			}
		}
		/// <summary>
		/// Clears the applied state first, so a later join sets up again even if no flag is found
		/// here.
		/// </summary>
		internal void OnCultistSessionLeftInFoyer()
		{
			cultistOnlineFoyerApplied = false;
			cultistOnlineFoyerInstance = null;
			FoyerCharacterSelectFlag flag = FindCultistFoyerFlag();
			if (flag == null) return;
			CultistFoyerSelectionAdapter adapter = flag.GetComponent<CultistFoyerSelectionAdapter>();
			if (adapter != null) adapter.RequestRestoreForOffline(Foyer.Instance);
		}
		/// <summary>
		/// Online with selection enabled, the flag is prepared for normal selection. Offline with a
		/// Cultist primary player, it is set to stay hidden until a swap-out.
		/// </summary>
		public static void CultistFoyerSetUpPrefix(Foyer __instance)
		{
			EtgMultiplayerPlugin plugin = Instance;
			bool online = GameManager.HasInstance && GameManager.Instance != null
				&& GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
			FoyerCharacterSelectFlag cultistFlag = FindCultistFoyerFlag();
			if (cultistFlag == null) return;
			if (plugin != null && CultistSelectionRules.ShouldEnableOnlineCultistSelection(
				plugin.hosting, plugin.IsClient, plugin.sessionStarted, online))
			{
				CultistFoyerSelectionAdapter adapter = GetOrAddCultistAdapter(cultistFlag);
				if (adapter != null) { adapter.PrepareForNormalSelection(__instance, false); return; }
			}
			else if (!online && GameManager.HasInstance && GameManager.Instance != null &&
				GameManager.Instance.PrimaryPlayer != null &&
				GameManager.Instance.PrimaryPlayer.characterIdentity == PlayableCharacters.CoopCultist)
			{
				CultistFoyerSelectionAdapter adapter = GetOrAddCultistAdapter(cultistFlag);
				if (adapter != null) adapter.SetupOfflineHiddenWaitForSwapOut(__instance);
			}
		}
		/// <summary>
		/// Whenever the primary player is the Cultist, its flag is deactivated after setup,
		/// together with its rigidbody, whether online or not.
		/// </summary>
		public static void CultistFoyerSetUpPostfix(Foyer __instance, List<FoyerCharacterSelectFlag> __result)
		{
			if (GameManager.HasInstance && GameManager.Instance != null
				&& GameManager.Instance.PrimaryPlayer != null
				&& GameManager.Instance.PrimaryPlayer.characterIdentity == PlayableCharacters.CoopCultist)
			{
				FoyerCharacterSelectFlag cultistFlag = FindCultistFoyerFlag();
				if (cultistFlag == null) return;
				if (cultistFlag.gameObject.activeSelf)
				{
					cultistFlag.gameObject.SetActive(false);
					if (cultistFlag.specRigidbody != null) cultistFlag.specRigidbody.enabled = false;
				}
			}
		}
		/// <summary>
		/// Records the running character-select iterator so
		/// TryInsertCultistIntoActiveCharacterSelect can reach its lists later.
		/// </summary>
		public static void CultistFoyerHandleCharacterSelectPostfix(ref IEnumerator __result)
		{
			activeCharacterSelectIteratorRef = __result != null ? new WeakReference(__result) : null;
		}
		/// <summary>
		/// Offline only. The rules are asked with online passed as false, and the adapter is either
		/// prepared or set to the hidden wait state.
		/// </summary>
		public static void CultistFoyerDisableActivePrefix(Foyer __instance)
		{
			bool online = GameManager.HasInstance && GameManager.Instance != null
				&& GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
			if (online) return;
			if (!GameManager.HasInstance || GameManager.Instance == null ||
				GameManager.Instance.PrimaryPlayer == null ||
				GameManager.Instance.PrimaryPlayer.characterIdentity != PlayableCharacters.CoopCultist)
				return;
			FoyerCharacterSelectFlag cultistFlag = FindCultistFoyerFlag();
			if (cultistFlag == null) return;
			EtgMultiplayerPlugin plugin = Instance;
			if (plugin != null && CultistSelectionRules.ShouldEnableOnlineCultistSelection(
				plugin.hosting, plugin.IsClient, plugin.sessionStarted, false))
			{
				CultistFoyerSelectionAdapter adapter = GetOrAddCultistAdapter(cultistFlag);
				if (adapter != null) { adapter.PrepareForNormalSelection(__instance, false); return; }
			}
			else
			{
				CultistFoyerSelectionAdapter adapter = GetOrAddCultistAdapter(cultistFlag);
				if (adapter != null) adapter.SetupOfflineHiddenWaitForSwapOut(__instance);
			}
		}
		/// <summary>
		/// Reaches into the running selection iterator by reflection: the field whose type name
		/// contains AnonStorey, then its sortedByXAxis list and currentSelected index. Any missing
		/// piece, a list already holding the flag, or any exception gives false.
		/// </summary>
		internal static bool TryInsertCultistIntoActiveCharacterSelect(FoyerCharacterSelectFlag cultistFlag)
		{
			if (cultistFlag == null || activeCharacterSelectIteratorRef == null) return false;
			object iterator = activeCharacterSelectIteratorRef.Target;
			if (iterator == null) return false;
			if (!GameManager.HasInstance || GameManager.Instance == null ||
				!GameManager.Instance.IsSelectingCharacter)
				return false;
			try
			{
				Type it = iterator.GetType();
				FieldInfo anonField = null;
				FieldInfo[] fields = it.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				for (int i = 0; i < fields.Length; i++)
					if (fields[i].FieldType.Name.IndexOf("AnonStorey", StringComparison.Ordinal) >= 0)
					{ anonField = fields[i]; break; }
				if (anonField == null) return false;
				object anon = anonField.GetValue(iterator);
				if (anon == null) return false;
				Type at = anon.GetType();
				FieldInfo sortedField = at.GetField("sortedByXAxis", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				FieldInfo selIdxField = at.GetField("currentSelected", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (sortedField == null || selIdxField == null) return false;
				List<FoyerCharacterSelectFlag> sorted = sortedField.GetValue(anon) as List<FoyerCharacterSelectFlag>;
				if (sorted == null || sorted.Contains(cultistFlag)) return false;
				int selectedIndex = (int)selIdxField.GetValue(anon);
				List<float> currentX = new List<float>(sorted.Count);
				for (int i = 0; i < sorted.Count; i++)
					currentX.Add(sorted[i] != null ? sorted[i].transform.position.x : float.MaxValue);
				// The insert index follows x order, and selectedIndex is shifted through ref so
				// the same flag stays selected once the list grows.
				int insert = CultistSelectionRules.ComputeSortedInsertIndex(
					currentX, cultistFlag.transform.position.x, ref selectedIndex);
				sorted.Insert(insert, cultistFlag);
				selIdxField.SetValue(anon, selectedIndex);
				// When the selection now points at the Cultist, its overhead panel is created
				// straight away.
				if (selectedIndex >= 0 && selectedIndex < sorted.Count && sorted[selectedIndex] != null
					&& sorted[selectedIndex] == cultistFlag)
					cultistFlag.CreateOverheadElement();
				return true;
			}
			catch { return false; }
		}
		public static void CultistCreateOverheadElementPostfix(FoyerCharacterSelectFlag __instance, FoyerInfoPanelController __result)
		{
			// Applies only to panels for the CoopCultist identity: x 0.75, y the shared constant.
			if (__result != null && __result.characterIdentity == PlayableCharacters.CoopCultist)
				__result.offset = new Vector3(0.75f, PlayerBurnBurstBaseMagnitude, 0f);
		}
		public static void CultistChangeToAlternateCostumePostfix(FoyerCharacterSelectFlag __instance)
		{
			if (__instance == null || !CultistSelectionRules.IsCultistPrefabPath(__instance.CharacterPrefabPath))
				return;
			// In its normal costume, the Cultist flag is switched to the idle_twohands animation
			// after a costume change.
			if (!__instance.IsAlternateCostume && __instance.spriteAnimator != null)
				__instance.spriteAnimator.Play("idle_twohands");
		}
		/// <summary>
		/// Patches only the first load of m_usesRandomStartingEquipment in Awake; if the field or
		/// guard cannot be resolved, or no such load exists, the code is returned unchanged.
		/// </summary>
		public static IEnumerable<CodeInstruction> CultistPlayerAwakeTranspiler(IEnumerable<CodeInstruction> instructions)
		{
			FieldInfo field = AccessTools.Field(typeof(PlayerController), "m_usesRandomStartingEquipment");
			MethodInfo guard = AccessTools.Method(typeof(EtgMultiplayerPlugin), "SuppressStandaloneCultistRandomEquipment");
			List<CodeInstruction> list = new List<CodeInstruction>(instructions);
			if (field == null || guard == null) return list;
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].opcode != OpCodes.Ldfld || !ReferenceEquals(list[i].operand, field)) continue;
				int dup = i;
				// When the field is read from ldarg.0, a new ldarg.0 plus a guard call goes in
				// front, and the original labels move onto the new load. Branches into this point
				// therefore run the guard before the field is read.
				if (i > 0 && list[i - 1].opcode == OpCodes.Ldarg_0)
				{
					CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
					load.labels.AddRange(list[i - 1].labels);
					list[i - 1].labels.Clear();
					list.Insert(i - 1, load);
					list.Insert(i, new CodeInstruction(OpCodes.Call, guard));
					break;
				}
				// Otherwise the player reference already on the stack is duplicated, and the guard
				// takes the copy, leaving the original for ldfld.
				list.Insert(dup, new CodeInstruction(OpCodes.Dup));
				list.Insert(dup + 1, new CodeInstruction(OpCodes.Call, guard));
				break;
			}
			return list;
		}
		/// <summary>
		/// Clears random starting equipment for the Cultist when the rules say so for the current
		/// online state.
		/// </summary>
		public static void SuppressStandaloneCultistRandomEquipment(PlayerController player)
		{
			if (player == null) return;
			bool online = GameManager.HasInstance && GameManager.Instance != null
				&& GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
			if (CultistSelectionRules.ShouldSuppressRandomStartingEquipment(
				player.characterIdentity == PlayableCharacters.CoopCultist, online))
				player.m_usesRandomStartingEquipment = false;
		}
		/// <summary>
		/// When the prefab's character qualifies, the current LastPlayedCharacter is saved in
		/// __state before the setter runs; otherwise __state stays null.
		/// </summary>
		public static void CultistSetPlayerPrefabPrefix(GameObject value, out PlayableCharacters? __state)
		{
			__state = null;
			if (value == null || GameManager.Options == null) return;
			PlayerController player = value.GetComponent<PlayerController>();
			if (player != null && CultistSelectionRules.ShouldPreserveLastPlayedCharacter(
				(int)player.characterIdentity))
				__state = GameManager.Options.LastPlayedCharacter;
		}
		/// <summary>
		/// Writes the saved value back after the setter, undoing any change it made; nothing
		/// happens when no value was saved.
		/// </summary>
		public static void CultistSetPlayerPrefabPostfix(PlayableCharacters? __state)
		{
			if (__state.HasValue && GameManager.Options != null)
				GameManager.Options.LastPlayedCharacter = __state.Value;
		}
    }
}
