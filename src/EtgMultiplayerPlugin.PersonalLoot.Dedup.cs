/*
 * Gathers the pickup ids a multiplayer team already holds and decides which loot candidates
 * duplicate them. It also adapts two single-player menus to a shared session.
 * InstallPersonalLootDedupHooks attaches named prefixes and postfixes to the game's item pickers.
 * The collectors below build the owned set from local inventories, each slot's synced equipment
 * text and the per-slot history in personalSlotSeenPickups, and ShouldTeamDedupExclude tests one
 * candidate against it, while the differentiator helpers push the same ids into GameStatsManager.
 * Separately, PersonalBookUnlockTranspiler routes Ammonomicon unlock cards through
 * PersonalBookCreateUnlock so EndPersonalBook can destroy them, and the gun-select transpiler
 * replaces the menu's slow motion with a notice during a session.
 */
using HarmonyLib;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BepInEx.BaseUnityPlugin
    {

        /// <summary>
        /// Reflected AmmonomiconController fields that EndPersonalBook writes: an opening flag, a
        /// queued flag and two fields it sets to null. Each is null-checked before use, so a member
        /// that could not be found only skips that one step.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PersonalBookOpening;

        private static readonly System.Reflection.FieldInfo PersonalBookQueued;

        private static readonly System.Reflection.FieldInfo PersonalBookLeft;

        private static readonly System.Reflection.FieldInfo PersonalBookRight;

        /// <summary>
        /// Reflected controller methods: the first is invoked with no arguments, the second with a
        /// single false, and its result is treated as an IEnumerator.
        /// </summary>
        private static readonly System.Reflection.MethodInfo PersonalBookStopClosing;

        private static readonly System.Reflection.MethodInfo PersonalBookClose;

        /// <summary>
        /// Set only after InstallPersonalLootDedupHooks has gone through every target, so later
        /// calls do nothing even if some individual patches failed.
        /// </summary>
        private bool personalLootDedupHooksInstalled;

        /// <summary>
        /// Sources whose gun-select slow motion was swallowed during a session.
        /// ClearPersonalGunSelectTimeScale consumes entries from here instead of clearing
        /// BraveTime, so only a swallowed registration has its clear swallowed too.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<UnityEngine.GameObject> personalGunSelectSources = new System.Collections.Generic.HashSet<UnityEngine.GameObject>();

        /// <summary>
        /// Forces the shared Ammonomicon shut at once and destroys the unlock cards recorded for
        /// it. It leaves the book alone while its left page is the DEATH_LEFT page.
        /// </summary>
        private void EndPersonalBook()
        {
            if (!AmmonomiconController.HasInstance)
            {
                return;
            }

            AmmonomiconController current = AmmonomiconController.ForceInstance;
            AmmonomiconPageRenderer leftPage = current.CurrentLeftPageRenderer;
            // With a DEATH_LEFT left page the method returns before any teardown, and the card
            // cleanup is skipped as well.
            if (
                (UnityEngine.Object)leftPage != (UnityEngine.Object)null
                && leftPage.pageType == AmmonomiconPageRenderer.PageType.DEATH_LEFT
            )
            {
                return;
            }

            // Teardown runs only while the book is open or mid-transition. The card cleanup after
            // this block runs either way.
            if (current.IsOpen || current.IsOpening || current.IsClosing)
            {
                try
                {
                    // Coroutines on both the controller and the book object are stopped first, so
                    // no running routine resumes after the flags below are reset.
                    current.StopAllCoroutines();
                    if ((UnityEngine.Object)current.Ammonomicon != (UnityEngine.Object)null)
                    {
                        current.Ammonomicon.StopAllCoroutines();
                    }

                    if ((object)PersonalBookOpening != null)
                    {
                        PersonalBookOpening.SetValue((object)current, false);
                    }

                    // Clears both the public HandlingQueuedUnlocks flag and the reflected queued
                    // flag.
                    current.HandlingQueuedUnlocks = false;
                    if ((object)PersonalBookQueued != null)
                    {
                        PersonalBookQueued.SetValue((object)current, false);
                    }

                    if ((object)PersonalBookStopClosing != null)
                    {
                        PersonalBookStopClosing.Invoke((object)current, null);
                    }

                    // All four page renderers, current and impending, get the page shader from
                    // ShaderCache. Entries that are null or lack a renderer or shared material are
                    // skipped. Because sharedMaterial is changed, every renderer using that
                    // material sees the new shader.
                    AmmonomiconPageRenderer[] array = new AmmonomiconPageRenderer[]
                    {
                        leftPage,
                        current.CurrentRightPageRenderer,
                        current.ImpendingLeftPageRenderer,
                        current.ImpendingRightPageRenderer
                    };
                    for (int index = 0; index < array.Length; index++)
                    {
                        AmmonomiconPageRenderer renderer = array[index];
                        if ((UnityEngine.Object)renderer != (UnityEngine.Object)null && (UnityEngine.Object)renderer.targetRenderer != (UnityEngine.Object)null && (UnityEngine.Object)renderer.targetRenderer.sharedMaterial != (UnityEngine.Object)null)
                        {
                            renderer.targetRenderer.sharedMaterial.shader = ShaderCache.Acquire("Custom/AmmonomiconPageShader");
                        }
                    }

                    // The close routine is advanced with a single MoveNext, so only its code up to
                    // the first yield runs. Nothing steps it further, since it is not started as a
                    // coroutine.
                    System.Collections.IEnumerator closer = (object)PersonalBookClose != null ? (System.Collections.IEnumerator)PersonalBookClose.Invoke((object)current, new object[] { false }) : null;
                    if ((object)closer != null)
                    {
                        closer.MoveNext();
                    }

                    // The two reflected fields are nulled only after the close step has run with
                    // them still in place.
                    if ((object)PersonalBookLeft != null)
                    {
                        PersonalBookLeft.SetValue((object)current, null);
                    }

                    if ((object)PersonalBookRight != null)
                    {
                        PersonalBookRight.SetValue((object)current, null);
                    }

                    if ((UnityEngine.Object)((UnityEngine.Component)current).gameObject != (UnityEngine.Object)null)
                    {
                        AkSoundEngine.PostEvent("Stop_UI_ammonomicon_open_01", ((UnityEngine.Component)current).gameObject);
                    }
                }
                catch (System.Exception exception)
                {
                    // A failure anywhere in the teardown is only logged. The rest of the try block
                    // is skipped, but the card cleanup below still runs.
                    LogBoth("EndPersonalBook failed: " + exception.Message);
                }
            }

            // Walks backwards so that RemoveAt does not shift entries not yet visited. Entries
            // whose card is already destroyed are dropped for any book. Live cards of this book
            // are deactivated first, because Object.Destroy only takes effect at the end of the
            // frame, and then destroyed.
            for (int index = this.personalBookCards.Count - 1; index >= 0; index--)
            {
                System.Collections.Generic.KeyValuePair<AmmonomiconController, UnityEngine.GameObject> pair = this.personalBookCards[index];

                if ((UnityEngine.Object)pair.Value == (UnityEngine.Object)null)
                {
                    this.personalBookCards.RemoveAt(index);
                }
                else if ((UnityEngine.Object)pair.Key == (UnityEngine.Object)current)
                {
                    pair.Value.SetActive(false);
                    UnityEngine.Object.Destroy((UnityEngine.Object)pair.Value);
                    this.personalBookCards.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Replaces the Instantiate call in the unlock routine and performs that same Instantiate.
        /// During a personal pause, a started session, hosting or with a manual peer, it also
        /// records the clone under the book that created it so EndPersonalBook can destroy it
        /// later.
        /// </summary>
        public static UnityEngine.Object PersonalBookCreateUnlock(
            UnityEngine.Object original,
            UnityEngine.Vector3 position,
            UnityEngine.Quaternion rotation,
            AmmonomiconController book
        )
        {
            UnityEngine.Object unlock = UnityEngine.Object.Instantiate(original, position, rotation);
            EtgMultiplayerPlugin plugin = Instance;

            // Instance may be null, and outside those multiplayer states nothing is recorded: the
            // clone is simply returned.
            if ((UnityEngine.Object)plugin != (UnityEngine.Object)null && (plugin.personalPauseActive || plugin.sessionStarted || plugin.hosting || plugin.HasManualPeer))
            {
                // Destroyed cards are pruned before each add, so the list does not keep growing
                // with dead entries across unlocks.
                plugin.personalBookCards.RemoveAll(
                    delegate(System.Collections.Generic.KeyValuePair<AmmonomiconController, UnityEngine.GameObject> card)
                    {
                        return (UnityEngine.Object)card.Value == (UnityEngine.Object)null;
                    });
                // The clone is cast to GameObject for storage. EndPersonalBook later matches on
                // the book value stored in Key.
                plugin.personalBookCards.Add(new System.Collections.Generic.KeyValuePair<AmmonomiconController, UnityEngine.GameObject>(book, (UnityEngine.GameObject)unlock));
            }

            return unlock;
        }

        /// <summary>
        /// Rewrites every Instantiate(Object, Vector3, Quaternion) call in the patched method into
        /// a call to PersonalBookCreateUnlock. The three original arguments stay on the stack, and
        /// ldarg.0 plus ldfld push the book read from the declaring type's field, which gives the
        /// four-argument call.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> PersonalBookUnlockTranspiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> original,
            System.Reflection.MethodBase __originalMethod
        )
        {
            // Picks the declaring type's instance field of type AmmonomiconController. When
            // several exist, the last one in GetFields order wins, because the loop keeps
            // overwriting owner.
            System.Reflection.FieldInfo owner = null;
            System.Reflection.FieldInfo[] fields = __originalMethod.DeclaringType.GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            );
            for (int index = 0; index < fields.Length; index++)
            {
                if (fields[index].FieldType == typeof(AmmonomiconController))
                {
                    owner = fields[index];
                }
            }

            System.Reflection.MethodInfo instantiate = HarmonyLib.AccessTools.Method(
                typeof(UnityEngine.Object),
                "Instantiate",
                new System.Type[] { typeof(UnityEngine.Object), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion) }
            );

            foreach (HarmonyLib.CodeInstruction instruction in original)
            {
                if (instruction.Calls(instantiate))
                {
                    // The dropped call's labels and exception blocks move onto the first new
                    // instruction. Jumps and try regions that targeted the call then land at the
                    // start of the replacement sequence.
                    HarmonyLib.CodeInstruction loadBook = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    loadBook.labels.AddRange(instruction.labels);
                    loadBook.blocks.AddRange(instruction.blocks);
                    yield return loadBook;
                    yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, owner);
                    yield return new HarmonyLib.CodeInstruction(
                        System.Reflection.Emit.OpCodes.Call,
                        HarmonyLib.AccessTools.Method(
                            typeof(EtgMultiplayerPlugin),
                            "PersonalBookCreateUnlock"
                        )
                    );
                }
                else
                {
                    // All other instructions are yielded as copies, which carry their labels and
                    // blocks with them.
                    yield return new HarmonyLib.CodeInstruction(instruction);
                }
            }
        }

        /// <summary>
        /// HandleMetalGearGunSelect is an iterator, so its body runs inside the enumerator's
        /// MoveNext. Both transpilers are attached to that MoveNext rather than to the method that
        /// only creates the enumerator.
        /// </summary>
        private void InstallPersonalGunSelectHooks(HarmonyLib.Harmony harmony)
        {
            System.Reflection.MethodInfo original = HarmonyLib.AccessTools.Method(typeof(GameUIRoot), "HandleMetalGearGunSelect", new System.Type[] { typeof(PlayerController), typeof(int) });
            System.Reflection.MethodInfo moveNext = HarmonyLib.AccessTools.EnumeratorMoveNext(original);
            harmony.Patch(
                moveNext,
                transpiler: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin), "PersonalGunSelectTranspiler")
            );
            // A second transpiler on the same MoveNext; Harmony applies both to that method's
            // instructions.
            harmony.Patch(
                moveNext,
                transpiler: new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin), "PersonalPauseInputTranspiler")
            );
        }

        /// <summary>
        /// Redirects the menu's BraveTime time-scale calls to the plugin's own pair. Only the call
        /// operand changes: the replacements are static and take the same parameters, so the stack
        /// the original call consumed is left as it was.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> PersonalGunSelectTranspiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions
        )
        {
            System.Reflection.MethodInfo register = HarmonyLib.AccessTools.Method(
                typeof(BraveTime),
                "RegisterTimeScaleMultiplier",
                new System.Type[] { typeof(float), typeof(UnityEngine.GameObject) }
            );
            System.Reflection.MethodInfo clear = HarmonyLib.AccessTools.Method(
                typeof(BraveTime),
                "ClearMultiplier",
                new System.Type[] { typeof(UnityEngine.GameObject) }
            );
            System.Reflection.MethodInfo personalRegister = HarmonyLib.AccessTools.Method(
                typeof(EtgMultiplayerPlugin),
                "RegisterPersonalGunSelectTimeScale"
            );
            System.Reflection.MethodInfo personalClear = HarmonyLib.AccessTools.Method(
                typeof(EtgMultiplayerPlugin),
                "ClearPersonalGunSelectTimeScale"
            );

            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(register))
                {
                    instruction.operand = personalRegister;
                }
                else if (instruction.Calls(clear))
                {
                    instruction.operand = personalClear;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// During a started session the slow motion is not registered. Instead, the source is
        /// remembered for the matching clear and a notice is shown, with MenuText choosing the
        /// English or Chinese text and 5f as the duration argument. Outside a session, or with no
        /// plugin instance, the original registration runs.
        /// </summary>
        private static void RegisterPersonalGunSelectTimeScale(float multiplier, UnityEngine.GameObject source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if ((UnityEngine.Object)plugin != (UnityEngine.Object)null && plugin.sessionStarted)
            {
                // Because this is a HashSet, registering the same source twice stores it once, so
                // a single clear consumes it.
                plugin.personalGunSelectSources.Add(source);
                plugin.SetSteamNotice(
                    MenuText(
                        "Multiplayer gun selection adds no slow motion; damage is still possible.",
                        "联机选枪不提供慢动作，开菜单仍可能受伤。"
                    ),
                    5f
                );
                return;
            }

            BraveTime.RegisterTimeScaleMultiplier(multiplier, source);
        }

        /// <summary>
        /// A clear is swallowed only when Remove finds the source, meaning its registration was
        /// swallowed. For example, if the menu registered before the session started, the source is
        /// not in the set and BraveTime.ClearMultiplier runs to undo the real slow motion.
        /// </summary>
        private static void ClearPersonalGunSelectTimeScale(UnityEngine.GameObject source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if ((UnityEngine.Object)plugin != (UnityEngine.Object)null && plugin.personalGunSelectSources.Remove(source))
            {
                return;
            }

            BraveTime.ClearMultiplier(source);
        }

        /// <summary>
        /// Patches one target with a public static prefix, and optionally a postfix, looked up by
        /// name on this class, logging each outcome. A missing target or prefix only logs and
        /// returns. Any exception, such as an ambiguous name match from GetMethod or a Harmony
        /// failure, is logged with the label so the remaining hooks still install.
        /// </summary>
        private void InstallDedupPatch(
            HarmonyLib.Harmony harmony,
            string label,
            System.Reflection.MethodInfo target,
            string prefixName,
            string postfixName = null
        )
        {
            try
            {
                if (target == null)
                {
                    LogBoth("Personal loot dedup hook skipped: " + label + " not found.");
                    return;
                }

                System.Reflection.MethodInfo prefix = typeof(EtgMultiplayerPlugin).GetMethod(
                    prefixName,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
                );
                if (prefix == null)
                {
                    LogBoth("Personal loot dedup hook skipped: " + prefixName + " not found.");
                    return;
                }

                // A null or empty postfix name means prefix only. A postfix name that is not found
                // also quietly produces a prefix-only patch.
                System.Reflection.MethodInfo postfix = string.IsNullOrEmpty(postfixName) ? null :
                    typeof(EtgMultiplayerPlugin).GetMethod(
                        postfixName,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
                    );
                harmony.Patch(
                    target,
                    new HarmonyLib.HarmonyMethod(prefix),
                    postfix != null ? new HarmonyLib.HarmonyMethod(postfix) : null
                );
                LogBoth("Personal loot dedup hook installed: " + label);
            }
            catch (System.Exception exception)
            {
                LogBoth("Personal loot dedup hook failed (" + label + "): " + exception.Message);
            }
        }

        /// <summary>
        /// Shorthand for InstallDedupPatch with no postfix.
        /// </summary>
        private void InstallDedupPrefix(
            HarmonyLib.Harmony harmony,
            string label,
            System.Reflection.MethodInfo target,
            string prefixName
        )
        {
            InstallDedupPatch(harmony, label, target, prefixName);
        }

        private void InstallPersonalLootDedupHooks(HarmonyLib.Harmony harmony)
        {
            // A null Harmony instance returns without setting the flag, so a later call with a
            // real instance still installs everything.
            if (personalLootDedupHooksInstalled || harmony == null)
            {
                return;
            }

            // Exact overloads are tried first. For the LootData and RewardManager getters, a miss
            // falls back to a name-only lookup so a changed parameter list is still patched. The
            // two WeightedGameObjectCollection targets have no fallback and are logged as skipped
            // when absent.
            System.Reflection.MethodInfo lootDataGetter = HarmonyLib.AccessTools.Method(typeof(LootData), "GetItemForPlayer", new System.Type[]
            {
                typeof(PlayerController),
                typeof(GenericLootTable),
                typeof(System.Collections.Generic.List<UnityEngine.GameObject>),
                typeof(int),
                typeof(bool),
                typeof(System.Nullable<PickupObject.ItemQuality>),
                typeof(System.Random)
            });
            if (lootDataGetter == null)
            {
                lootDataGetter = HarmonyLib.AccessTools.Method(typeof(LootData), "GetItemForPlayer");
            }
            System.Reflection.MethodInfo lootDataTarget = lootDataGetter;
            InstallDedupPatch(harmony, "LootData.GetItemForPlayer", lootDataTarget, "LootDataGetItemForPlayerPrefix", "LootDataGetItemForPlayerPostfix");

            System.Reflection.MethodInfo rewardGetter = HarmonyLib.AccessTools.Method(typeof(RewardManager), "GetItemForPlayer", new System.Type[]
            {
                typeof(PlayerController),
                typeof(GenericLootTable),
                typeof(PickupObject.ItemQuality),
                typeof(System.Collections.Generic.List<UnityEngine.GameObject>),
                typeof(bool),
                typeof(System.Random),
                typeof(bool),
                typeof(System.Collections.Generic.List<UnityEngine.GameObject>),
                typeof(bool),
                typeof(RewardManager.RewardSource)
            });
            if (rewardGetter == null)
            {
                rewardGetter = HarmonyLib.AccessTools.Method(typeof(RewardManager), "GetItemForPlayer");
            }
            System.Reflection.MethodInfo rewardTarget = rewardGetter;
            InstallDedupPatch(harmony, "RewardManager.GetItemForPlayer", rewardTarget, "RewardManagerGetItemForPlayerPrefix", "RewardManagerGetItemForPlayerPostfix");

            System.Reflection.MethodInfo rawGetter = HarmonyLib.AccessTools.Method(typeof(RewardManager), "GetRawItem", new System.Type[]
            {
                typeof(GenericLootTable),
                typeof(PickupObject.ItemQuality),
                typeof(System.Collections.Generic.List<UnityEngine.GameObject>),
                typeof(bool),
                typeof(System.Random)
            });
            if (rawGetter == null)
            {
                rawGetter = HarmonyLib.AccessTools.Method(typeof(RewardManager), "GetRawItem");
            }
            System.Reflection.MethodInfo rawTarget = rawGetter;
            InstallDedupPatch(harmony, "RewardManager.GetRawItem", rawTarget, "RewardManagerGetRawItemPrefix", "RewardManagerGetRawItemPostfix");

            System.Reflection.MethodInfo weightedTarget = HarmonyLib.AccessTools.Method(
                typeof(WeightedGameObjectCollection),
                "SelectByWeightWithoutDuplicatesFullPrereqs",
                new System.Type[]
                {
                    typeof(System.Collections.Generic.List<UnityEngine.GameObject>),
                    typeof(System.Func<UnityEngine.GameObject, float, float>),
                    typeof(bool)
                }
            );
            InstallDedupPatch(
                harmony,
                "WeightedGameObjectCollection.SelectByWeightWithoutDuplicatesFullPrereqs",
                weightedTarget,
                "WeightedCollectionSelectPrefix",
                "WeightedCollectionSelectPostfix"
            );

            System.Reflection.MethodInfo weightedSubshopTarget = HarmonyLib.AccessTools.Method(
                typeof(WeightedGameObjectCollection),
                "SubshopStyleSelectByWeightWithoutDuplicatesFullPrereqs",
                new System.Type[]
                {
                    typeof(System.Collections.Generic.List<UnityEngine.GameObject>),
                    typeof(System.Func<UnityEngine.GameObject, float, float>),
                    typeof(int),
                    typeof(bool)
                }
            );
            InstallDedupPatch(
                harmony,
                "WeightedGameObjectCollection.SubshopStyleSelectByWeightWithoutDuplicatesFullPrereqs",
                weightedSubshopTarget,
                "WeightedCollectionSubshopSelectPrefix",
                "WeightedCollectionSubshopSelectPostfix"
            );

            // From here on, each target gets only a prefix. A target whose exact overload is
            // missing is logged and skipped.
            System.Reflection.MethodInfo muncherTarget = HarmonyLib.AccessTools.Method(typeof(GunberMuncherController), "GetItemForPlayer", new System.Type[] { typeof(PlayerController) });
            InstallDedupPrefix(harmony, "GunberMuncherController.GetItemForPlayer", muncherTarget, "MuncherGetItemForPlayerPrefix");

            System.Reflection.MethodInfo pedestalTarget = HarmonyLib.AccessTools.Method(typeof(RewardPedestal), "DetermineContents", new System.Type[] { typeof(PlayerController) });
            InstallDedupPrefix(harmony, "RewardPedestal.DetermineContents", pedestalTarget, "RewardPedestalDetermineContentsPrefix");

            System.Reflection.MethodInfo manifestTarget = HarmonyLib.AccessTools.Method(typeof(FloorRewardManifest), "GetNextBossReward", new System.Type[] { typeof(bool) });
            InstallDedupPrefix(harmony, "FloorRewardManifest.GetNextBossReward", manifestTarget, "FloorRewardManifestGetNextBossRewardPrefix");

            // GungeonEggItem.CreateRewardItem and, below, WallMimicController.BecomeMimic take no
            // parameters and share HostPrimaryPlayerLootPrefix.
            System.Reflection.MethodInfo eggTarget = HarmonyLib.AccessTools.Method(typeof(GungeonEggItem), "CreateRewardItem", System.Type.EmptyTypes);
            InstallDedupPrefix(harmony, "GungeonEggItem.CreateRewardItem", eggTarget, "HostPrimaryPlayerLootPrefix");

            System.Reflection.MethodInfo witchTarget = HarmonyLib.AccessTools.Method(typeof(WitchCauldronController), "TossPlayerEquippedGun", new System.Type[] { typeof(PlayerController) });
            InstallDedupPrefix(harmony, "WitchCauldronController.TossPlayerEquippedGun", witchTarget, "WitchCauldronLootPrefix");

            System.Reflection.MethodInfo shrineTarget = HarmonyLib.AccessTools.Method(typeof(ShrineBenefit), "ApplyBenefit", new System.Type[] { typeof(PlayerController) });
            InstallDedupPrefix(harmony, "ShrineBenefit.ApplyBenefit", shrineTarget, "ShrineBenefitLootPrefix");

            System.Reflection.MethodInfo mimicTarget = HarmonyLib.AccessTools.Method(typeof(WallMimicController), "BecomeMimic", System.Type.EmptyTypes);
            InstallDedupPrefix(harmony, "WallMimicController.BecomeMimic", mimicTarget, "HostPrimaryPlayerLootPrefix");

            InstallBossRushDropHooks(harmony);

            personalLootDedupHooksInstalled = true;
        }

        /// <summary>
        /// Forgets every slot's recorded pickup history, after which the collectors rely only on
        /// current inventories and synced equipment text.
        /// </summary>
        private void ResetPersonalLootRunHistory()
        {
            personalSlotSeenPickups.Clear();
        }

        /// <summary>
        /// Adds the ids parsed from a slot's equipment text to that slot's history. The set only
        /// grows, so an id stays counted after it leaves the slot's equipment text. Slots outside 0
        /// to 3 and empty text are ignored, and each slot's set is created on first use.
        /// </summary>
        private void RecordPersonalSlotEquipmentText(int slot, string equipText)
        {
            if (slot < 0 || slot > 3 || string.IsNullOrEmpty(equipText))
            {
                return;
            }

            System.Collections.Generic.HashSet<int> seen;
            if (!personalSlotSeenPickups.TryGetValue(slot, out seen))
            {
                seen = new System.Collections.Generic.HashSet<int>();
                personalSlotSeenPickups[slot] = seen;
            }

            // The 1024 cap is checked before parsing, so one parse can push a set past it. At 1020
            // ids, a text with 10 new ids leaves 1030, and every later text for that slot is
            // ignored until ResetPersonalLootRunHistory.
            if (seen.Count >= 1024)
            {
                return;
            }

            PersonalLootDedupRules.ParseEquipmentIds(equipText, seen);
        }

        /// <summary>
        /// Adds every positive pickup id a local player holds: all guns, active items and passive
        /// items. It also adds the CathedralCrest id when the health component reports a crest and
        /// that id is greater than zero. Ids of zero or below are skipped, and the set is only
        /// added to, never cleared.
        /// </summary>
        private static void CollectLocalPlayerOwnedIds(PlayerController player, System.Collections.Generic.HashSet<int> owned)
        {
            if ((UnityEngine.Object)player == (UnityEngine.Object)null || (object)owned == null)
            {
                return;
            }

            if ((UnityEngine.Object)player.healthHaver != (UnityEngine.Object)null && player.healthHaver.HasCrest && GlobalItemIds.CathedralCrest > 0)
            {
                owned.Add(GlobalItemIds.CathedralCrest);
            }

            if ((object)player.inventory != null && (object)player.inventory.AllGuns != null)
            {
                for (int index = 0; index < player.inventory.AllGuns.Count; index++)
                {
                    Gun gun = player.inventory.AllGuns[index];
                    if ((UnityEngine.Object)gun != (UnityEngine.Object)null && gun.PickupObjectId > 0)
                    {
                        owned.Add(gun.PickupObjectId);
                    }
                }
            }

            if ((object)player.activeItems != null)
            {
                for (int index = 0; index < player.activeItems.Count; index++)
                {
                    PlayerItem item = player.activeItems[index];
                    if ((UnityEngine.Object)item != (UnityEngine.Object)null && item.PickupObjectId > 0)
                    {
                        owned.Add(item.PickupObjectId);
                    }
                }
            }

            if ((object)player.passiveItems != null)
            {
                for (int index = 0; index < player.passiveItems.Count; index++)
                {
                    PassiveItem item = player.passiveItems[index];
                    if ((UnityEngine.Object)item != (UnityEngine.Object)null && item.PickupObjectId > 0)
                    {
                        owned.Add(item.PickupObjectId);
                    }
                }
            }
        }

        /// <summary>
        /// Slot 0 also contributes the primary player's live inventory. Every valid slot then adds
        /// the ids parsed from its synced equipment text, if any.
        /// </summary>
        private void CollectPersonalSlotOwnedIds(int slot, System.Collections.Generic.HashSet<int> owned)
        {
            if ((object)owned == null || slot < 0 || slot > 3)
            {
                return;
            }

            if (slot == 0 && GameManager.HasInstance && (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null)
            {
                CollectLocalPlayerOwnedIds(GameManager.Instance.PrimaryPlayer, owned);
            }

            EtgMultiplayerPlugin.PlayerVitals vitals;
            if (playerVitals.TryGetValue(slot, out vitals) && vitals != null && !string.IsNullOrEmpty(vitals.equipText))
            {
                PersonalLootDedupRules.ParseEquipmentIds(vitals.equipText, owned);
            }
        }

        /// <summary>
        /// Increments GameStatsManager's encounter differentiator for one pickup when
        /// PersonalLootDedupRules allows it. The rule is given the pickup's duplicate exceptions
        /// (spice, the floor's boss mastery token, stackable exact-copy passives), the trackable's
        /// IgnoreDifferentiator flag and the current differentiator. Only EquipmentKind values 1, 2
        /// and 3 get this far.
        /// </summary>
        private static void MarkAcquiredEquipmentEncountered(PickupObject pickup)
        {
            if ((UnityEngine.Object)pickup == (UnityEngine.Object)null || !GameStatsManager.HasInstance || (object)GameStatsManager.Instance == null)
            {
                return;
            }

            byte kind = EquipmentKind(pickup);
            if (kind != 1 && kind != 2 && kind != 3)
            {
                return;
            }

            // Spice is recognised either by the SpiceItem type or by the GlobalItemIds.Spice id.
            bool spiceDuplicateException = (object)pickup is SpiceItem || pickup.PickupObjectId == GlobalItemIds.Spice;
            bool masteryDuplicateException = GameManager.HasInstance
                && (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null
                && (UnityEngine.Object)GameManager.Instance.Dungeon != (UnityEngine.Object)null
                && pickup.PickupObjectId == GameManager.Instance.Dungeon.BossMasteryTokenItemId;
            bool stackableDuplicateException = PersonalLootDedupRules.IsStackableExactCopyPassive(pickup.PickupObjectId);
            EncounterTrackable encounterable = pickup.encounterTrackable;
            // Falls back to GetComponent when the encounterTrackable field is null. With no
            // trackable, or an empty EncounterGuid, there is nothing to increment.
            if ((UnityEngine.Object)encounterable == (UnityEngine.Object)null)
            {
                encounterable = ((UnityEngine.Component)pickup).GetComponent<EncounterTrackable>();
            }
            if ((UnityEngine.Object)encounterable == (UnityEngine.Object)null || string.IsNullOrEmpty(encounterable.EncounterGuid))
            {
                return;
            }

            // The rule receives the current value together with the flags; the first argument
            // passed is always true.
            int currentDifferentiator = GameStatsManager.Instance.QueryEncounterableDifferentiator(encounterable);
            if (PersonalLootDedupRules.ShouldRecordEncounterDifferentiator(
                true,
                spiceDuplicateException,
                masteryDuplicateException,
                stackableDuplicateException,
                encounterable.IgnoreDifferentiator,
                currentDifferentiator))
            {
                GameStatsManager.Instance.SingleIncrementDifferentiator(encounterable);
            }
        }

        /// <summary>
        /// Runs MarkAcquiredEquipmentEncountered on each gun, passive item and active item the
        /// player holds. Null entries are handled by that method's own null check.
        /// </summary>
        private static void SyncPlayerOwnedEncounterDifferentiators(PlayerController player)
        {
            if ((UnityEngine.Object)player == (UnityEngine.Object)null || !GameStatsManager.HasInstance || (object)GameStatsManager.Instance == null)
            {
                return;
            }

            if ((object)player.inventory != null && (object)player.inventory.AllGuns != null)
            {
                for (int index = 0; index < player.inventory.AllGuns.Count; index++)
                {
                    MarkAcquiredEquipmentEncountered(player.inventory.AllGuns[index]);
                }
            }

            if ((object)player.passiveItems != null)
            {
                for (int index = 0; index < player.passiveItems.Count; index++)
                {
                    MarkAcquiredEquipmentEncountered(player.passiveItems[index]);
                }
            }

            if ((object)player.activeItems != null)
            {
                for (int index = 0; index < player.activeItems.Count; index++)
                {
                    MarkAcquiredEquipmentEncountered(player.activeItems[index]);
                }
            }
        }

        /// <summary>
        /// Resolves an id through PickupObjectDatabase and marks it. Ids of zero or below, and ids
        /// the database returns null for, are ignored.
        /// </summary>
        private static void MarkPickupIdEncountered(int pickupId)
        {
            if (pickupId <= 0)
            {
                return;
            }

            PickupObject pickup = PickupObjectDatabase.GetById(pickupId);
            if ((UnityEngine.Object)pickup != (UnityEngine.Object)null)
            {
                MarkAcquiredEquipmentEncountered(pickup);
            }
        }

        /// <summary>
        /// Unions every slot's synced equipment ids with every slot's recorded history into one
        /// set, so an id held by several players is marked once per call, then marks each through
        /// the database.
        /// </summary>
        private static void SyncTeamOwnedEncounterDifferentiators(EtgMultiplayerPlugin plugin)
        {
            if ((UnityEngine.Object)plugin == (UnityEngine.Object)null || !GameStatsManager.HasInstance || (object)GameStatsManager.Instance == null)
            {
                return;
            }

            System.Collections.Generic.HashSet<int> teamIds = new System.Collections.Generic.HashSet<int>();
            foreach (System.Collections.Generic.KeyValuePair<int, EtgMultiplayerPlugin.PlayerVitals> pair in plugin.playerVitals)
            {
                EtgMultiplayerPlugin.PlayerVitals vitals = pair.Value;
                if (vitals != null && !string.IsNullOrEmpty(vitals.equipText))
                {
                    PersonalLootDedupRules.ParseEquipmentIds(vitals.equipText, teamIds);
                }
            }

            foreach (System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.HashSet<int>> pair in plugin.personalSlotSeenPickups)
            {
                System.Collections.Generic.HashSet<int> seen = pair.Value;
                if ((object)seen != null)
                {
                    foreach (int pickupId in seen)
                    {
                        teamIds.Add(pickupId);
                    }
                }
            }

            foreach (int pickupId in teamIds)
            {
                MarkPickupIdEncountered(pickupId);
            }
        }

        /// <summary>
        /// Does nothing outside a started session. A null player falls back to the primary player,
        /// whose inventory is marked before the team-wide ids. Any exception is discarded, so a
        /// stats failure cannot interrupt the caller.
        /// </summary>
        private static void SyncHostLootPlayerDifferentiators(PlayerController player)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if ((UnityEngine.Object)plugin == (UnityEngine.Object)null || !plugin.sessionStarted)
            {
                return;
            }

            PlayerController target = player;
            if ((UnityEngine.Object)target == (UnityEngine.Object)null && GameManager.HasInstance && (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null)
            {
                target = GameManager.Instance.PrimaryPlayer;
            }

            try
            {
                if ((UnityEngine.Object)target != (UnityEngine.Object)null)
                {
                    SyncPlayerOwnedEncounterDifferentiators(target);
                }

                SyncTeamOwnedEncounterDifferentiators(plugin);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Fills teamIds with everything the team is known to hold: the given player's inventory,
        /// the primary player's inventory, every slot's synced equipment text and every slot's
        /// recorded history. It adds to the caller's set without clearing it, and a null player
        /// still gets the primary player and the synced data collected.
        /// </summary>
        private static void CollectTeamOwnedPickupIds(EtgMultiplayerPlugin plugin, PlayerController player, System.Collections.Generic.HashSet<int> teamIds)
        {
            if ((UnityEngine.Object)plugin == (UnityEngine.Object)null || (object)teamIds == null)
            {
                return;
            }

            PlayerController primary = GameManager.HasInstance && (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null ? GameManager.Instance.PrimaryPlayer : null;
            if ((UnityEngine.Object)player != (UnityEngine.Object)null)
            {
                CollectLocalPlayerOwnedIds(player, teamIds);
            }
            // Skipped when the primary player is the same object as player, so one inventory is
            // not walked twice.
            if ((UnityEngine.Object)primary != (UnityEngine.Object)null && (UnityEngine.Object)primary != (UnityEngine.Object)player)
            {
                CollectLocalPlayerOwnedIds(primary, teamIds);
            }

            foreach (System.Collections.Generic.KeyValuePair<int, EtgMultiplayerPlugin.PlayerVitals> pair in plugin.playerVitals)
            {
                EtgMultiplayerPlugin.PlayerVitals vitals = pair.Value;
                if (vitals != null && !string.IsNullOrEmpty(vitals.equipText))
                {
                    PersonalLootDedupRules.ParseEquipmentIds(vitals.equipText, teamIds);
                }
            }

            foreach (System.Collections.Generic.KeyValuePair<int, System.Collections.Generic.HashSet<int>> pair in plugin.personalSlotSeenPickups)
            {
                System.Collections.Generic.HashSet<int> seen = pair.Value;
                if ((object)seen != null)
                {
                    foreach (int pickupId in seen)
                    {
                        teamIds.Add(pickupId);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a candidate pickup should be rejected as a team duplicate. The
        /// exceptions are checked before ownership, so spice, stackable exact-copy passives and the
        /// boss mastery token return false even when their id is in teamIds. Null pickups, ids of
        /// zero or below and EquipmentKind values other than 1, 2 and 3 also return false.
        /// </summary>
        private static bool ShouldTeamDedupExclude(PickupObject pickup, System.Collections.Generic.HashSet<int> teamIds)
        {
            if ((UnityEngine.Object)pickup == (UnityEngine.Object)null || pickup.PickupObjectId <= 0)
            {
                return false;
            }

            byte kind = EquipmentKind(pickup);
            if (kind != 1 && kind != 2 && kind != 3)
            {
                return false;
            }

            if ((object)pickup is SpiceItem || pickup.PickupObjectId == GlobalItemIds.Spice)
            {
                return false;
            }

            if (PersonalLootDedupRules.IsStackableExactCopyPassive(pickup.PickupObjectId))
            {
                return false;
            }

            if (GameManager.HasInstance
                && (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null
                && (UnityEngine.Object)GameManager.Instance.Dungeon != (UnityEngine.Object)null
                && pickup.PickupObjectId == GameManager.Instance.Dungeon.BossMasteryTokenItemId)
            {
                return false;
            }

            // An id already in the team set excludes the pickup. Unlike the collectors, this
            // method does not null-check teamIds, so callers must pass a set.
            if (teamIds.Contains(pickup.PickupObjectId))
            {
                return true;
            }

            // A pickup nobody holds is still excluded when its encounter GUID is in
            // GameManager.ExtantShopTrackableGuids. Such a pickup returns true even though no
            // player owns it.
            if (GameManager.HasInstance
                && (UnityEngine.Object)GameManager.Instance != (UnityEngine.Object)null
                && (object)GameManager.Instance.ExtantShopTrackableGuids != null)
            {
                // ?? tests only for a true C# null, not a destroyed Unity object, so GetComponent
                // is used only when the field holds no reference at all.
                EncounterTrackable encounterable = pickup.encounterTrackable ?? ((UnityEngine.Component)pickup).GetComponent<EncounterTrackable>();
                if ((UnityEngine.Object)encounterable != (UnityEngine.Object)null
                    && !string.IsNullOrEmpty(encounterable.EncounterGuid)
                    && GameManager.Instance.ExtantShopTrackableGuids.Contains(encounterable.EncounterGuid))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
