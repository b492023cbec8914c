/*
 * Runs the plugin's one-time startup. It records the logger and the static instance, opens the
 * file log and installs a few early hooks. It then binds the BepInEx config entries and copies
 * several of them into static flags. After argument parsing, identity setup and starting the
 * network listener, it creates one Harmony instance and hands it to a long series of install
 * steps, each guarded so a failure is logged and later steps still run. It ends by starting the
 * version badge and writing one summary log line.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using Brave.BulletScript;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls Awake once when the plugin object is created, before its first Update, so
        /// every hook and config binding is set up here in one pass rather than on demand.
        /// </summary>
        private void Awake()
        {
            // The logger and the static Instance are assigned before any other step, so everything
            // after them in this method runs with both already set.
            this.Log = base.Logger;
            EtgMultiplayerPlugin.Instance = this;
            // Called ahead of every hook install and every config binding in this method.
            OpenFileLog();
            // This first hook uses its own Harmony object, created with the same PluginGuid as the
            // shared one further down. It installs ObserveStockPickupLoad as a transpiler (the
            // fourth Patch argument) on the getter of PickupObjectDatabase.Instance. Because it
            // runs before the main patch block, it is already in place even if that block later
            // throws.
            EtgMultiplayerPlugin.TryInstallStartupHook("PickupObjectDatabase.Instance", delegate
            {
                new Harmony(EtgMultiplayerPlugin.PluginGuid).Patch(AccessTools.PropertyGetter(typeof(PickupObjectDatabase), "Instance"), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ObserveStockPickupLoad"), null, null);
            });
            // The Beholster child and Blobulord presentation installs each get their own try. An
            // exception from one is logged in full through LogCritical and stops neither the other
            // install nor the rest of Awake.
            try
            {
                InstallBeholsterChildHooks();
            }
            catch (Exception ex)
            {
                LogCritical("Beholster child hooks failed: " + ex);
            }
            try
            {
                InstallBlobulordPresentationHooks();
            }
            catch (Exception ex2)
            {
                LogCritical("Blobulord presentation hooks failed: " + ex2);
            }
            // The ?? turns an unset variable into the literal text null, so the diagnostic line
            // can tell an unset variable from an empty one, which would print nothing after the
            // equals sign.
            LogBoth("diag env ETGM_REPLICA_STRICT_OFF=" + (Environment.GetEnvironmentVariable("ETGM_REPLICA_STRICT_OFF") ?? "null"));
            // Unity keeps running its player loop while another window has focus; with this left
            // false, a backgrounded game stops updating until it regains focus.
            Application.runInBackground = true;
            // Built from the same ConfigFile before the Network entries below are bound.
            steamSocketsRoomPolicy = new SteamSocketsRoomPolicy(base.Config);
            // Each Bind returns a ConfigEntry whose Value is the file's setting, or the given
            // default when the key is new. Listen and remote ports both default to 7777, so two
            // unedited installs use the same port number on each side.
            EtgMultiplayerPlugin.cfgListenPort = base.Config.Bind<int>("Network", "ListenPort", 7777, "UDP port to listen on. Forward this port on your public IP to host.");
            EtgMultiplayerPlugin.cfgRemotePort = base.Config.Bind<int>("Network", "RemotePort", 7777, "UDP port of the peer.");
            // At the default of 60 per second, the gap between state packets is 1/60 s, about 16.7
            // ms; setting 30 would double that gap to about 33.3 ms.
            cfgSendRateHz = base.Config.Bind<float>("Network", "SendRateHz", 60f, "Player state packets per second.");
            cfgShadowPlayerGuns = base.Config.Bind<bool>("Network", "ShadowPlayerGuns", true, "Use isolated shadow PlayerController for remote teammates' guns, beams, and weapon VFX (0Hz player bullets/beams).");
            // Defaults to false, so this arrival-age extrapolation is off unless the config file
            // is edited.
            EtgMultiplayerPlugin.cfgRemotePlayerArrivalExtrapolation = base.Config.Bind<bool>("Network", "RemotePlayerArrivalExtrapolation", false, "Experimental: use accepted pose arrival age for remote-player visual extrapolation; source velocity and prediction cap stay unchanged.");
            // Defaults to true. Its description contrasts timeline playout with an adaptive 60 to
            // 300 ms buffer against the older newest-sample extrapolation used when it is off.
            EtgMultiplayerPlugin.cfgRemotePlayout = base.Config.Bind<bool>("Network", "RemotePlayerPlayout", true, "远端玩家按发送端时间轴插值播放（自适应缓冲 60-300ms，随实测抖动收放），身体与动画同一时刻；关掉则回到旧的「最新样本外推」。");
            cfgLogInterval = base.Config.Bind<float>("Debug", "LogInterval", 5f, "Seconds between full diagnostic snapshots (-etgm-verbose-logs or ETGM_VERBOSE_LOGS=1).");
            // The UI keys are stored as UnityEngine.KeyCode values with defaults F9, F, V, F10 and
            // F8. The panel key's current value is also printed in the final startup log line.
            cfgToggleKey = base.Config.Bind<KeyCode>("UI", "PanelKey", KeyCode.F9, "Key to toggle the multiplayer panel in game.");
            cfgShareKey = base.Config.Bind<KeyCode>("UI", "ShareKey", KeyCode.F, "Key that publishes a private equipment drop to the party.");
            cfgPickupCycleKey = base.Config.Bind<KeyCode>("UI", "PickupCycleKey", KeyCode.V, "Key that cycles between nearby ground pickups.");
            cfgInviteKey = base.Config.Bind<KeyCode>("UI", "InviteKey", KeyCode.F10, "Key that opens the Steam invite dialog for the current Steam room.");
            EtgMultiplayerPlugin.cfgDropInfoEnabled = base.Config.Bind<bool>("UI", "DropInfoEnabled", true, "Whether the left-side drop & NPC info panel is visible.");
            cfgDropInfoToggleKey = base.Config.Bind<KeyCode>("UI", "DropInfoToggleKey", KeyCode.F8, "Key to toggle the left-side drop & NPC info panel.");
            // Both Debug entries here default to false and are only bound in this method.
            EtgMultiplayerPlugin.cfgDebugFakeJoin = base.Config.Bind<bool>("Debug", "SteamBoardFakeJoin", false, "单设备调试：主菜单 Steam 房间页用 F7/F8 增减假人格子，预览四格大厅填充效果（只改显示，不影响真实联机）。");
            EtgMultiplayerPlugin.cfgDebugForceTurbo = base.Config.Bind<bool>("Debug", "ForceTurbo", false, "调试：强制打开 Turbo（写入存档标志 isTurboMode）以便在夹具里实测 D17 的敌人子弹速度倍率；只在显式打开时生效，默认关。");
            // Placed among the other bindings, so it runs before ParseArgs and before the listener
            // starts.
            this.BindLayoutBarrierConfig();
            EtgMultiplayerPlugin.cfgDebugMode = base.Config.Bind<bool>("Debug", "Enabled", false, "Enable debug-only controls in the F9 panel.");
            EtgMultiplayerPlugin.cfgProfileFrameSeries = base.Config.Bind<bool>("Debug", "ProfileFrameSeries", false, "Record a per-frame series (real order) and dump it to etgm_logs/frame-series-*.csv on session leave; needed for absolute fps and post-stall recovery.");
            // The frame-series flag is copied once from its entry. profileEnabled is derived from
            // it further down, so this copy must come first.
            FrameSeriesEnabled = EtgMultiplayerPlugin.cfgProfileFrameSeries.Value;
            // Defaults to true, while Debug/Enabled just above defaults to false; its description
            // makes it depend on debug mode, and this method only binds it.
            EtgMultiplayerPlugin.cfgGodMode = base.Config.Bind<bool>("Debug", "GodMode", true, "Debug-only local invulnerability. Ignored when debug mode is disabled.");
            // The four gameplay authority entries follow one pattern: bind the entry, then copy
            // its Value into a static flag on the next line. The copy is taken once, so this
            // method never picks up later edits to the entry.
            EtgMultiplayerPlugin.cfgShrineAuthority = base.Config.Bind<bool>("Gameplay", "ShrineAuthorityV2", true, "P5-7/P5-8：神龛的消耗登记与收益由主机裁决（默认开，确保客机交互挑战神龛等由主机权威执行）。");
            EtgMultiplayerPlugin.ShrineAuthorityEnabled = EtgMultiplayerPlugin.cfgShrineAuthority.Value;
            EtgMultiplayerPlugin.cfgHeartStorageAuthority = base.Config.Bind<bool>("Gameplay", "HeartStorageAuthorityV2", true, "P5-11：生命分配器的 4 槽存储由主机权威（默认开，确保四端同步存心与取出）。");
            EtgMultiplayerPlugin.HeartStorageAuthorityEnabled = EtgMultiplayerPlugin.cfgHeartStorageAuthority.Value;
            EtgMultiplayerPlugin.cfgDoorLockSync = base.Config.Bind<bool>("Gameplay", "DoorLockSync", true, "门锁同步：任一人解锁即对全队开启（默认开；关 = 每端各自的原生解锁行为）。");
            EtgMultiplayerPlugin.doorLockSyncEnabled = EtgMultiplayerPlugin.cfgDoorLockSync.Value;
            EtgMultiplayerPlugin.cfgChestCarryAuthority = base.Config.Bind<bool>("Gameplay", "ChestCarryAuthority", true, "P5-19：宝箱传送器由主机裁决落点与外观、跨层重放与权威移除（默认开）。");
            EtgMultiplayerPlugin.chestCarryAuthorityEnabled = EtgMultiplayerPlugin.cfgChestCarryAuthority.Value;
            // From here the init calls run in a fixed order: room diagnostics, argument parsing,
            // the profiling clock, participant identity, the listener, the player name and
            // recovery. All of them run before any patch in the main Harmony block exists.
            InitRoomVisibilityDiagnostics();
            ParseArgs();
            profileClock.Start();
            // Evaluated after ParseArgs, so whatever perfReportAlways holds at that point counts.
            // Either flag turns profiling on; for example, perfReportAlways false with
            // ProfileFrameSeries true gives profileEnabled true.
            profileEnabled = perfReportAlways || FrameSeriesEnabled;
            InitializeParticipantIdentity();
            StartListen();
            InitializePlayerName();
            InitializeRecovery();
            try
            {
                // One Harmony instance serves the whole block. Every delegate and install method
                // below either captures or receives this same object, so all of their patches are
                // registered under PluginGuid.
                HarmonyLib.Harmony harmony = new HarmonyLib.Harmony(PluginGuid);

                // These three installs have no try of their own. An exception escaping them, or
                // any other call in this block outside an inner try, goes to the outer catch at
                // the end and skips every install after it.
                EtgMultiplayerPlugin.TryInstallStartupHook("EnemyGunFlipPrefix", delegate
                {
                    // Type.GetMethod given only a name searches public members. EnemyGunFlipPrefix
                    // and the other hooks looked up this way must therefore stay public, or the
                    // lookup yields null.
                    harmony.Patch(AccessTools.Method(typeof(Gun), "HandleSpriteFlip", null, null), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyGunFlipPrefix")), null, null, null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("EnemyGunDestroyed", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(Gun), "OnDestroy", null, null), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyGunDestroyed")), null, null, null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("FocusSkip", delegate
                {
                    // OnApplicationFocus is looked up with both Public and NonPublic set, so it is
                    // found at either visibility. FocusSkip runs as its prefix, and the summary
                    // log at the end of the block describes the result as focus-loss auto-pause
                    // being disabled.
                    harmony.Patch(typeof(GameManager).GetMethod("OnApplicationFocus", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("FocusSkip")), null, null, null, null);
                });
                try
                {
                    // The local is null when the ?? is evaluated, so the expression always creates
                    // the delegate, stores it in the local and passes it on. The other stock
                    // locals below use the same shape.
                    Action loadStockA = null;
                    EtgMultiplayerPlugin.TryInstallStartupHook("NativeFloorLoadFinalizer", loadStockA ?? (loadStockA = delegate
                    {
                        // Patch arguments are positional: prefix, postfix, transpiler, finalizer.
                        // LoadNextLevel gets a prefix, a postfix and a finalizer but no
                        // transpiler. The finalizer is named through HarmonyMethod(type, name),
                        // which resolves the method by name through AccessTools.
                        harmony.Patch(typeof(GameManager).GetMethod("LoadNextLevel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("LoadNextLevelHook")), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("LoadNextLevelPostfix")), null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NativeFloorLoadFinalizer"), null);
                    }));
                    Action loadStockB = null;
                    EtgMultiplayerPlugin.TryInstallStartupHook("FoyerProcessPlayerEnteredPrefix", loadStockB ?? (loadStockB = delegate
                    {
                        // The Type array selects the ProcessPlayerEnteredFoyer overload that takes
                        // one PlayerController. AccessTools.Method returns null if no overload has
                        // that exact parameter list.
                        harmony.Patch(AccessTools.Method(typeof(Foyer), "ProcessPlayerEnteredFoyer", new Type[] { typeof(PlayerController) }, null), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("FoyerProcessPlayerEnteredPrefix")), null, null, null, null);
                    }));
                }
                catch (Exception ex) { LogCritical("LoadNextLevel patch failed: " + ex); }
                try
                {
                    Action hasStockA = null;
                    EtgMultiplayerPlugin.TryInstallStartupHook("ClientHasNoActiveEnemies", hasStockA ?? (hasStockA = delegate
                    {
                        // GetMethod by name alone throws AmbiguousMatchException when several
                        // public overloads share the name. The surrounding try catches that and
                        // logs it as a failed HasActiveEnemies patch; the seal lookups below are
                        // handled the same way.
                        harmony.Patch(typeof(RoomHandler).GetMethod("HasActiveEnemies"), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ClientHasNoActiveEnemies")), null, null, null, null);
                    }));
                }
                catch (Exception ex) { LogCritical("HasActiveEnemies patch failed: " + ex); }
                try
                {
                    Action sealStockA = null;
                    EtgMultiplayerPlugin.TryInstallStartupHook("SealRoomPostfix", sealStockA ?? (sealStockA = delegate
                    {
                        // SealRoom and UnsealRoom each get only a postfix, so the game's own seal
                        // and unseal logic runs first and the hooks observe the room afterwards.
                        harmony.Patch(typeof(RoomHandler).GetMethod("SealRoom"), null, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("SealRoomPostfix")), null, null, null);
                    }));
                    Action sealStockB = null;
                    EtgMultiplayerPlugin.TryInstallStartupHook("UnsealRoomPostfix", sealStockB ?? (sealStockB = delegate
                    {
                        harmony.Patch(typeof(RoomHandler).GetMethod("UnsealRoom"), null, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("UnsealRoomPostfix")), null, null, null);
                    }));
                }
                catch (Exception ex) { LogCritical("Seal patches failed: " + ex); }
                try
                {
                    // The flags cover only non-public instance methods. If OnEnable were public it
                    // would not be found, and the else branch would skip both the enable hook and
                    // the Old King hooks and log a critical line.
                    var onEnable = typeof(AIActor).GetMethod("OnEnable", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (onEnable != null)
                    {
                        // The bool returned by TryInstallStartupHook only decides whether the
                        // success line is logged.
                        if (EtgMultiplayerPlugin.TryInstallStartupHook("EnemyEnableHook", delegate
                        {
                            harmony.Patch(onEnable, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyEnableHook")), null, null, null, null);
                        }))
                        {
                            Log.LogInfo("AIActor.OnEnable patched.");
                        }
                        // Runs whenever OnEnable was found, whether or not the install above
                        // reported success, and receives the shared Harmony instance.
                        EnsureOldKingPresentationHooks(harmony);
                    }
                    else
                    {
                        LogCritical("AIActor.OnEnable not found!");
                    }
                }
                catch (Exception ex) { LogCritical("OnEnable patch failed: " + ex); }
                try
                {
                    // All five delegate locals start out null. Each lookup below checks its
                    // MethodInfo for null and logs a critical line instead of patching, so a
                    // missing target skips only its own hook.
                    Action deathDescriptorDieHook = null;
                    Action deathDescriptorFinalizeHook = null;
                    Action deathDescriptorDamageHook = null;
                    Action deathDescriptorEraseHook = null;
                    Action deathDescriptorShardHook = null;
                    // Only the Die overload taking a single Vector2 is matched; any other
                    // signature yields null and goes to the critical-log branch.
                    var dieHook = AccessTools.Method(typeof(HealthHaver), "Die", new Type[] { typeof(Vector2) });
                    if (dieHook != null)
                    {
                        if (EtgMultiplayerPlugin.TryInstallStartupHook("HealthHaverDieHook", deathDescriptorDieHook ?? (deathDescriptorDieHook = delegate
                        {
                            harmony.Patch(dieHook, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HealthHaverDieHook")), null, null, null, null);
                        })))
                        {
                            Log.LogInfo("HealthHaver.Die patched.");
                        }
                    }
                    else
                    {
                        LogCritical("HealthHaver.Die not found!");
                    }
                    // FinalizeDeath gets only a postfix, so this hook sees the state after the
                    // game's own death finalization has finished.
                    var finalizeHook = AccessTools.Method(typeof(HealthHaver), "FinalizeDeath");
                    if (finalizeHook != null)
                    {
                        if (EtgMultiplayerPlugin.TryInstallStartupHook("HealthHaverFinalizeDeathPostfix", deathDescriptorFinalizeHook ?? (deathDescriptorFinalizeHook = delegate
                        {
                            harmony.Patch(finalizeHook, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HealthHaverFinalizeDeathPostfix")), null, null, null);
                        })))
                        {
                            Log.LogInfo("HealthHaver.FinalizeDeath patched for the finalized-death descriptor.");
                        }
                    }
                    else
                    {
                        LogCritical("HealthHaver.FinalizeDeath not found!");
                    }
                    // The eight types must match ApplyDamage's parameters exactly and in order. If
                    // any one differs, the lookup returns null and the death-cause hook is not
                    // installed.
                    var damageHook = AccessTools.Method(typeof(HealthHaver), "ApplyDamage",
                        new Type[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes), typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) });
                    if (damageHook != null)
                    {
                        if (EtgMultiplayerPlugin.TryInstallStartupHook("HealthHaverDamageHook", deathDescriptorDamageHook ?? (deathDescriptorDamageHook = delegate
                        {
                            harmony.Patch(damageHook, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("HealthHaverDamageHook")), null, null, null, null);
                        })))
                        {
                            Log.LogInfo("HealthHaver.ApplyDamage patched for the death cause.");
                        }
                    }
                    else
                    {
                        LogCritical("HealthHaver.ApplyDamage not found!");
                    }
                    // EraseFromExistence is matched by its single bool parameter, and its hook is
                    // a prefix, so it runs before the enemy is erased.
                    var eraseHook = AccessTools.Method(typeof(AIActor), "EraseFromExistence", new Type[] { typeof(bool) });
                    if (eraseHook != null)
                    {
                        if (EtgMultiplayerPlugin.TryInstallStartupHook("EnemyErasePrefix", deathDescriptorEraseHook ?? (deathDescriptorEraseHook = delegate
                        {
                            harmony.Patch(eraseHook, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyErasePrefix")), null, null, null, null);
                        })))
                        {
                            Log.LogInfo("AIActor.EraseFromExistence patched for the corpse policy.");
                        }
                    }
                    else
                    {
                        LogCritical("AIActor.EraseFromExistence not found!");
                    }
                    #pragma warning disable CS0618
                    // CS0618 is the warning for using something marked obsolete. It is suppressed
                    // only around this SpawnShardsOnDeath lookup and restored on the next line.
                    var shardHook = AccessTools.Method(typeof(SpawnShardsOnDeath), "HandleShardSpawns", null, null);
                    #pragma warning restore CS0618
                    if (shardHook != null)
                    {
                        if (EtgMultiplayerPlugin.TryInstallStartupHook("ShardSpawnPostfix", deathDescriptorShardHook ?? (deathDescriptorShardHook = delegate
                        {
                            // HandleShardSpawns gets both a prefix and a postfix, so the plugin
                            // runs code just before shards are spawned and again right after.
                            harmony.Patch(shardHook, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ShardSpawnPrefix")), new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ShardSpawnPostfix")), null, null, null);
                        })))
                        {
                            Log.LogInfo("SpawnShardsOnDeath.HandleShardSpawns patched for the shard-fx facts.");
                        }
                    }
                    else
                    {
                        LogCritical("SpawnShardsOnDeath.HandleShardSpawns not found!");
                    }
                }
                catch (Exception ex) { LogCritical("Death-descriptor hooks failed: " + ex); }
                // From here most steps share one shape: a single try per install, passing the
                // shared Harmony instance, so an exception ends only that step. Failures above
                // went to LogCritical; failures from here on mostly go to LogBoth.
                try { this.InstallCombatHooks(harmony); }
                catch (Exception ex) { LogCritical("Combat hooks failed: " + ex); }
                try { this.InstallProjectileHooks(harmony); }
                catch (Exception ex) { LogBoth("Projectile hooks failed: " + ex); }
                try { InstallMovingHazardPhysics(harmony); }
                catch (Exception ex) { LogBoth("Moving hazard physics hooks failed: " + ex); }
                try { this.InstallPlayerShotHooks(harmony); }
                catch (Exception ex) { LogBoth("Player shot hooks failed: " + ex); }
                try { this.InstallShooterContactHook(harmony); }
                catch (Exception ex) { LogBoth("Shooter contact hook failed: " + ex); }
                try { this.InstallPlayerMeshHooks(harmony); }
                catch (Exception ex) { LogBoth("Player mesh hooks failed: " + ex); }
                try { this.InstallPlayerCheeseHooks(harmony); }
                catch (Exception ex) { LogBoth("Player cheese hooks failed: " + ex); }
                try { this.InstallPlayerCardboardHooks(harmony); }
                catch (Exception ex) { LogBoth("Player cardboard hooks failed: " + ex); }
                // Some steps are wrapped in TryInstallStartupHook with a label instead of a local
                // try. The label is the first argument, and the install call sits inside the
                // delegate.
                TryInstallStartupHook("InstallPlayerCigaretteHooks", delegate
                {
                    this.InstallPlayerCigaretteHooks(harmony);
                });
                TryInstallStartupHook("InstallPlayerDownwellAfterImageHooks", delegate
                {
                    this.InstallPlayerDownwellAfterImageHooks(harmony);
                });
                TryInstallStartupHook("InstallCompanionPetHooks", delegate
                {
                    InstallCompanionPetHooks(harmony);
                });
                TryInstallStartupHook("InstallPlayerBattleStandardHooks", delegate
                {
                    InstallPlayerBattleStandardHooks(harmony);
                });
                TryInstallStartupHook("InstallPlayerRageFaceHooks", delegate
                {
                    InstallPlayerRageFaceHooks(harmony);
                });
                TryInstallStartupHook("InstallPlayerJetpackHooks", delegate
                {
                    InstallPlayerJetpackHooks(harmony);
                });
                TryInstallStartupHook("InstallGunLightHooks", delegate
                {
                    InstallGunLightHooks(harmony);
                });
                TryInstallStartupHook("InstallTalkingGunHooks", delegate
                {
                    InstallTalkingGunHooks(harmony);
                });
                TryInstallStartupHook("InstallBlackHolePresentationHooks", delegate
                {
                    InstallBlackHolePresentationHooks(harmony);
                });
                TryInstallStartupHook("InstallInstantSingleHooks", delegate
                {
                    InstallInstantSingleHooks(harmony);
                });
                TryInstallStartupHook("InstallInstantSingleVisualHooks", delegate
                {
                    InstallInstantSingleVisualHooks(harmony);
                });
                // Unlike its neighbours, this catch logs only ex.Message, so a failure here leaves
                // no stack trace in the log.
                try { this.InstallCompatProjectileImpactVfxHooks(harmony); }
                catch (Exception ex) { LogBoth("CompatProjectileImpactVfx hooks failed: " + ex.Message); }
                // remoteGunVfxReplay is assigned only after InstallGunPresentationHooks returns
                // normally. If that install throws, the assignment is skipped and the field keeps
                // its previous value.
                try { InstallGunPresentationHooks(harmony); remoteGunVfxReplay = new Action<int>(ReplayRemoteHandGunVfx); }
                catch (Exception ex) { LogBoth("Gun presentation hooks failed: " + ex); }
                try { InstallBigShotgunPresentationHooks(harmony); }
                catch (Exception ex) { LogBoth("Big Shotgun presentation hooks failed: " + ex); }
                try { this.InstallInstantSlowHooks(harmony); }
                catch (Exception ex) { LogBoth("Instant slow hooks failed: " + ex); }
                try { this.InstallPredatorLockOnHooks(harmony); }
                catch (Exception ex) { LogBoth("Predator lock-on hooks failed: " + ex); }
                try { this.InstallPlayerProjectileTargetHooks(harmony); }
                catch (Exception ex) { LogBoth("Player projectile target hooks failed: " + ex); }
                try { this.InstallBlueGuonOrbitalHooks(harmony); }
                catch (Exception ex) { LogBoth("Blue Guon orbital hooks failed: " + ex); }
                // The seven native damage installs share one try, but each goes through
                // TryInstallStartupHook, so this catch sees only what escapes those calls.
                try
                {
                    Action stockF = null;
                    TryInstallStartupHook("InstallPlayerExplosionDamageHooks", stockF ?? (stockF = delegate
                    {
                        this.InstallPlayerExplosionDamageHooks(harmony);
                    }));
                    Action stockG = null;
                    TryInstallStartupHook("InstallPlayerChainLightningDamageHooks", stockG ?? (stockG = delegate
                    {
                        this.InstallPlayerChainLightningDamageHooks(harmony);
                    }));
                    Action stockH = null;
                    TryInstallStartupHook("InstallPlayerLifeOrbBurstHooks", stockH ?? (stockH = delegate
                    {
                        this.InstallPlayerLifeOrbBurstHooks(harmony);
                    }));
                    Action stockI = null;
                    TryInstallStartupHook("InstallPlayerInstantEffectDamageHooks", stockI ?? (stockI = delegate
                    {
                        this.InstallPlayerInstantEffectDamageHooks(harmony);
                    }));
                    Action stockJ = null;
                    TryInstallStartupHook("InstallKnifeDamageHooks", stockJ ?? (stockJ = delegate
                    {
                        this.InstallKnifeDamageHooks(harmony);
                    }));
                    Action stockK = null;
                    TryInstallStartupHook("InstallSwordDamageHooks", stockK ?? (stockK = delegate
                    {
                        this.InstallSwordDamageHooks(harmony);
                    }));
                    Action stockL = null;
                    TryInstallStartupHook("InstallBigShotgunHooks", stockL ?? (stockL = delegate
                    {
                        this.InstallBigShotgunHooks(harmony);
                    }));
                }
                catch (Exception ex) { LogBoth("Player native damage hooks failed: " + ex); }
                try
                {
                    this.InstallRocketHooks(harmony);
                }
                catch (Exception ex) { LogBoth("Rocket hooks failed: " + ex); }
                try
                {
                    // Vitals and enemy projectile speed hooks share one try. An exception from
                    // InstallVitalsHooks therefore also skips InstallEnemyProjectileSpeedHooks,
                    // and the log reports it only as a vitals failure.
                    this.InstallVitalsHooks(harmony);
                    this.InstallEnemyProjectileSpeedHooks(harmony);
                }
                catch (Exception ex) { LogBoth("Vitals hooks failed: " + ex); }
                try { this.InstallTargetHooks(harmony); }
                catch (Exception ex) { LogBoth("Target hooks failed: " + ex); }
                try { this.InstallNetworkRoomHooks(harmony); }
                catch (Exception ex) { LogBoth("Room hooks failed: " + ex); }
                try
                {
                    this.InstallKeyOptionsHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Key options hooks failed: " + ex);
                }
                try { this.InstallFloorHooks(harmony); }
                catch (Exception ex) { LogBoth("Floor hooks failed: " + ex); }
                try
                {
                    this.InstallCrestConversationHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Crest conversation hooks failed: " + ex);
                }
                try
                {
                    this.InstallNpcInteractionHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("NPC interaction hooks failed: " + ex);
                }
                try
                {
                    this.InstallNpcRewardOriginHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("NPC reward origin hooks failed: " + ex);
                }
                try
                {
                    this.InstallNpcGunPaymentHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("NPC gun payment hooks failed: " + ex);
                }
                try
                {
                    this.InstallNpcContributionHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("NPC contribution hooks failed: " + ex);
                }
                try
                {
                    // The three generation installs run in a fixed order (diagnostics, random,
                    // authority), each in its own try so one failure does not block the next.
                    this.InstallGenerationDiagHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Generation diagnostics hooks failed: " + ex);
                }
                try
                {
                    this.InstallGenerationRandomHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Generation random hooks failed: " + ex);
                }
                try
                {
                    this.InstallGenerationAuthorityHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Generation authority hooks failed: " + ex);
                }
                try { this.InstallExitGateHooks(harmony); }
                catch (Exception ex) { LogBoth("Exit gate hooks failed: " + ex); }
                try { this.InstallFoyerGateHooks(harmony); }
                catch (Exception ex) { LogBoth("Foyer gate hooks failed: " + ex); }
                try { this.InstallEnvironmentHooks(harmony); }
                catch (Exception ex) { LogBoth("Environment hooks failed: " + ex); }
                TryInstallStartupHook("InstallRatTrapdoorHooks", delegate
                {
                    InstallRatTrapdoorHooks(harmony);
                });
                try { this.InstallRatBossRoomHooks(harmony); }
                catch (Exception ex) { LogBoth("Rat boss room hooks failed: " + ex); }
                try { this.InstallNativeEnemyObstacleHooks(harmony); }
                catch (Exception ex) { LogBoth("Native quarantine obstacle hooks failed: " + ex); }
                try { this.InstallNativeEnemyPlacementHooks(harmony); }
                catch (Exception ex) { LogBoth("Native quarantine placement hooks failed: " + ex); }
                try { this.InstallEnemyReplicaLifecycleHooks(harmony); }
                catch (Exception ex) { LogBoth("Enemy replica lifecycle hooks failed: " + ex); }
                try { this.InstallEnemyTransmogrifyHooks(harmony); }
                catch (Exception ex) { LogBoth("Enemy transmogrify hooks failed: " + ex); }
                try { this.InstallCompanionAdmissionHooks(harmony); }
                catch (Exception ex) { LogBoth("Companion admission hooks failed: " + ex); }
                try { this.InstallMineCartHooks(harmony); }
                catch (Exception ex) { LogBoth("Mine cart hooks failed: " + ex); }
                try { this.InstallGoopHooks(harmony); }
                catch (Exception ex) { LogBoth("Goop hooks failed: " + ex); }
                try { this.InstallBlankHooks(harmony); }
                catch (Exception ex) { LogBoth("Blank hooks failed: " + ex); }
                try { this.InstallActiveItemHooks(harmony); }
                catch (Exception ex) { LogBoth("Active-item hooks failed: " + ex); }
                try { InstallAllocHooks(harmony); }
                catch (Exception ex) { LogBoth("Alloc hooks failed: " + ex); }
                try { this.InstallBackgroundInputGuard(harmony); }
                catch (Exception ex) { LogBoth("Background input guard failed: " + ex); }
                try { InstallConsumablesHudHooks(harmony); }
                catch (Exception ex) { LogBoth("Coin counter hooks failed: " + ex); }
                try { InstallDeathSummaryHooks(harmony); }
                catch (Exception ex) { LogBoth("Death summary hooks failed: " + ex); }
                try { this.InstallEnemyStatusHooks(harmony); }
                catch (Exception ex) { LogBoth("Enemy status hooks failed: " + ex); }
                try { this.InstallEnemyLaserHooks(harmony); }
                catch (Exception ex) { LogBoth("Enemy laser sight hooks failed: " + ex); }
                try { this.InstallMimicBeamHooks(harmony); }
                catch (Exception ex) { LogBoth("Mimic beam hooks failed: " + ex); }
                try { this.InstallDaggerReticleHooks(harmony); }
                catch (Exception ex) { LogBoth("Dagger reticle hooks failed: " + ex); }
                try { this.InstallNativeExplosionHooks(harmony); }
                catch (Exception ex) { LogBoth("Native explosion hooks failed: " + ex); }
                try { this.InstallCompatExploderVfxHooks(harmony); }
                catch (Exception ex) { LogBoth("Compat exploder VFX hooks failed: " + ex); }
                TryInstallStartupHook("InstallFuselierTrapHooks", delegate
                {
                    this.InstallFuselierTrapHooks(harmony);
                });
                try
                {
                    this.InstallBashelliskDeathCapture(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Bashellisk death hooks failed: " + ex);
                }
                try
                {
                    this.InstallHelicopterDeathCapture(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Helicopter death hooks failed: " + ex);
                }
                try
                {
                    this.InstallBossDialogueHook(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Boss dialogue hook failed: " + ex);
                }
                try
                {
                    Action stockP = null;
                    TryInstallStartupHook("InstallNativeCorpseHooks", stockP ?? (stockP = delegate
                    {
                        this.InstallNativeCorpseHooks(harmony);
                    }));
                    Action stockQ = null;
                    TryInstallStartupHook("InstallCorpsePresentationHooks", stockQ ?? (stockQ = delegate
                    {
                        this.InstallCorpsePresentationHooks(harmony);
                    }));
                }
                catch (Exception ex) { LogBoth("Native corpse hooks failed: " + ex); }
                try { this.InstallTreadnaughtPresentationHooks(harmony); }
                catch (Exception ex) { LogBoth("Treadnaught presentation hooks failed: " + ex); }
                try { this.InstallBeholsterChargeHooks(harmony); }
                catch (Exception ex) { LogBoth("Beholster charge hooks failed: " + ex); }
                try
                {
                    this.InstallMeduziPresentationHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Meduzi presentation hooks failed: " + ex);
                }
                try
                {
                    this.InstallCannonbalrogEyeHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Cannonbalrog eye hooks failed: " + ex);
                }
                try
                {
                    this.InstallBulletKingHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Bullet king hooks failed: " + ex);
                }
                try { this.InstallAuthoredAudioCaptureHooks(harmony); } catch (Exception ex) { LogBoth("Authored audio capture hooks failed: " + ex); }
                try { InstallEnemyScriptAudio(harmony); } catch (Exception ex) { LogBoth("Enemy script audio hooks failed: " + ex); }
                try { InstallDragunThunderAudio(harmony); } catch (Exception ex) { LogBoth("Dragun thunder audio hooks failed: " + ex); }
                try { InstallEnemyVfxHooks(harmony); } catch (Exception ex) { LogBoth("Enemy VFX hooks failed: " + ex); }
                try { this.InstallReinforcementVfx(harmony); } catch (Exception ex) { LogBoth("Reinforcement VFX observation hook failed: " + ex); }
                TryInstallStartupHook("InstallStatusCrystalHooks", delegate
                {
                    InstallStatusCrystalHooks(harmony);
                });
                try { EtgMultiplayerPlugin.InstallEnemyChildAnimatorHooks(harmony); } catch (Exception ex) { LogBoth("Enemy child animator hooks failed: " + ex); }
                try { InstallEnemyDeathDropHooks(harmony); } catch (Exception ex) { LogBoth("Enemy death drop hooks failed: " + ex); }
                try { InstallAuthoredAudioGunCaptureHooks(harmony); } catch (Exception ex) { LogBoth("Authored audio gun capture hooks failed: " + ex); }
                Action stockR = null;
                // PlayerImpactAudioInstall takes no Harmony instance; instead it receives a
                // callback that forwards each of its messages to LogBoth.
                TryInstallStartupHook("PlayerImpactAudioInstall", stockR ?? (stockR = delegate { PlayerImpactAudioInstall(msg => LogBoth(msg)); }));
                try { this.InstallPlayerBurnBurstHooks(harmony); } catch (Exception ex) { LogBoth("Player burn burst hooks failed: " + ex); }
                try { this.InstallPlayerItemPoofHooks(harmony); } catch (Exception ex) { LogBoth("Player item poof hooks failed: " + ex); }
                try { this.InstallCompatWorldPointVfxHooks(harmony); } catch (Exception ex) { LogBoth("Compat world-point VFX hooks failed: " + ex); }
                TryInstallStartupHook("InstallPlayerDustHooks", delegate
                {
                    InstallPlayerDustHooks(harmony);
                });
                TryInstallStartupHook("InstallConsumablePickupVfxHooks", delegate
                {
                    InstallConsumablePickupVfxHooks(harmony);
                });
                try { InstallCompatAttachedVfxHooks(harmony); } catch (Exception ex) { LogBoth("Compat attached VFX hooks failed: " + ex); }
                try { InstallMagnificenceHooks(harmony); } catch (Exception ex) { LogBoth("Magnificence hooks failed: " + ex); }
                try
                {
                    this.InstallJammedHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Jammed hooks failed: " + ex);
                }
                try
                {
                    this.InstallLordOfTheJammedHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Lord of the Jammed hooks failed: " + ex);
                }
                // The door lock, chest carry, shrine and heart storage installs run here, after
                // their matching static flags were set from config near the top of Awake.
                try { this.InstallDoorLockHooks(harmony); } catch (Exception ex) { LogBoth("Door lock hooks failed: " + ex); }
                try { this.InstallDoorLordSceneHooks(harmony); } catch (Exception ex) { LogBoth("Door Lord scene hooks failed: " + ex); }
                try { this.InstallChestCarryHooks(harmony); } catch (Exception ex) { LogBoth("Chest carry hooks failed: " + ex); }
                try { this.InstallMapTeleportHooks(harmony); } catch (Exception ex) { LogBoth("Map teleport hooks failed: " + ex); }
                try { this.InstallShrineHooks(harmony); } catch (Exception ex) { LogBoth("Shrine hooks failed: " + ex); }
                try { this.InstallHeartStorageHooks(harmony); } catch (Exception ex) { LogBoth("Heart storage hooks failed: " + ex); }
                try { this.InstallBossAssemblyHooks(harmony); } catch (Exception ex) { LogBoth("Boss assembly hooks failed: " + ex); }
                try { this.InstallMinigameAuthorityHooks(harmony); } catch (Exception ex) { LogBoth("Minigame authority hooks failed: " + ex); }
                try { this.InstallPickupHooks(harmony); } catch (Exception ex) { LogBoth("Pickup hooks failed: " + ex); }
                // AccessTools.Method with null parameter types finds the method by name alone.
                // ProcessKill and ProcessStatuesKill each get a postfix, so the hunt hooks run
                // after the game has counted the kill.
                EtgMultiplayerPlugin.TryInstallStartupHook("HuntProgressPostfix", delegate
                {
                    MethodInfo processKill = AccessTools.Method(typeof(MonsterHuntProgress), "ProcessKill", null, null);
                    harmony.Patch(processKill, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "HuntProgressPostfix", null), null, null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("StatueHuntProgressPostfix", delegate
                {
                    MethodInfo processStatuesKill = AccessTools.Method(typeof(MonsterHuntProgress), "ProcessStatuesKill", null, null);
                    harmony.Patch(processStatuesKill, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StatueHuntProgressPostfix", null), null, null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("EnemyKillStatTranspiler", delegate
                {
                    // The fourth Patch argument is a transpiler. EnemyKillStatTranspiler rewrites
                    // the instruction list of RegisterStatChange once, when the patch is applied,
                    // rather than running as a separate call on each invocation.
                    harmony.Patch(AccessTools.Method(typeof(GameStatsManager), "RegisterStatChange", null, null), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyKillStatTranspiler", null), null, null);
                });
                // The label passed to TryInstallStartupHook names the transpiler, not the target.
                // That is why BossFlagProgressTranspiler is the label for every boss-death,
                // past-scene and floor-cleared method it is attached to.
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(AIActor), "HandleRewards", null, null), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(BulletBroDeathController), "OnDeath", null, null), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(BossStatuesController), "OnStatueDeath", null, null), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                // DraGunDeathController and AdvancedDraGunDeathController both receive the same
                // boss-flag transpiler on OnDeathExplosionsCR.
                Type[] dragunControllers = new Type[]
                {
                    typeof(DraGunDeathController),
                    typeof(AdvancedDraGunDeathController)
                };
                for (int j = 0; j < dragunControllers.Length; j++)
                {
                    // controller is declared inside the loop body, so each delegate captures its
                    // own copy. A delegate capturing j instead would share one variable across
                    // both iterations, and if run after the loop it would read j as 2, one past
                    // the last index.
                    Type controller = dragunControllers[j];
                    EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                    {
                        // AccessTools.EnumeratorMoveNext finds MoveNext on the enumerator that the
                        // coroutine method returns. That is where the coroutine's body actually
                        // runs; the coroutine method itself only builds the enumerator.
                        harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(controller, "OnDeathExplosionsCR", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                    });
                }
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(Dungeon), "FloorCleared", null, null), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("JammedBossAchievementTranspiler", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(AIActor), "PreDeath", null, null), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "JammedBossAchievementTranspiler", null), null, null);
                });
                // OnDeathExplosionsCR of InfinilichDeathController receives four transpilers from
                // consecutive installs: personal character, boss flag, super rush and lich
                // paradox. Harmony chains transpilers on one method, so each receives the
                // instruction list left by the ones before it.
                EtgMultiplayerPlugin.TryInstallStartupHook("PersonalCharacterProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(InfinilichDeathController), "OnDeathExplosionsCR", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PersonalCharacterProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(InfinilichDeathController), "OnDeathExplosionsCR", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("SuperRushMetaProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(InfinilichDeathController), "OnDeathExplosionsCR", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SuperRushMetaProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("LichParadoxProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(InfinilichDeathController), "OnDeathExplosionsCR", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "LichParadoxProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PilotPastController), "HandleBossKilled", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("StoryPastProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PilotPastController), "HandleBossKilled", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StoryPastProgressTranspiler", null), null, null);
                });
                // This prefix targets EndPastSuccess itself, not its MoveNext. It runs when
                // EndPastSuccess is called and its enumerator is created, before any of the
                // coroutine body executes; the next install rewrites that body.
                EtgMultiplayerPlugin.TryInstallStartupHook("PastSceneStartPrefix", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(PilotPastController), "EndPastSuccess", null, null), new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PastSceneStartPrefix", null), null, null, null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("StoryPastProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PilotPastController), "EndPastSuccess", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StoryPastProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ConvictPastController), "HandleBossKilled", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("StoryPastProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ConvictPastController), "HandleBossKilled", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StoryPastProgressTranspiler", null), null, null);
                });
                // PastLabMarineController.OnBossKilled is patched directly rather than through
                // EnumeratorMoveNext, so these two transpilers rewrite an ordinary method body.
                // The shorter Patch call passes only the original, prefix, postfix and transpiler.
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate {
                    harmony.Patch(AccessTools.Method(typeof(PastLabMarineController), "OnBossKilled", null, null),
                        null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler"));
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("StoryPastProgressTranspiler", delegate {
                    harmony.Patch(AccessTools.Method(typeof(PastLabMarineController), "OnBossKilled", null, null), null, null,
                        new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StoryPastProgressTranspiler"));
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(GuidePastController), "HandleBossKilled", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("StoryPastProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(GuidePastController), "HandleBossKilled", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StoryPastProgressTranspiler", null), null, null);
                });
                // RobotPastController gets only the story-past transpiler, placed on the MoveNext
                // of OnBossKilled_CR.
                EtgMultiplayerPlugin.TryInstallStartupHook("StoryPastProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(RobotPastController), "OnBossKilled_CR", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "StoryPastProgressTranspiler", null), null, null);
                });
                // TriggerBulletmanEnding is patched directly, so the personal-character transpiler
                // rewrites its body as an ordinary method.
                EtgMultiplayerPlugin.TryInstallStartupHook("PersonalCharacterProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.Method(typeof(BulletPastRoomController), "TriggerBulletmanEnding", null, null), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PersonalCharacterProgressTranspiler", null), null, null);
                });
                // The boss-flag transpiler goes on MoveNext of CoopPastController's HandleIntro
                // coroutine, and, in the next install, on LichDeathController's
                // HandleDoubleLichPostDeathCR.
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(CoopPastController), "HandleIntro", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                EtgMultiplayerPlugin.TryInstallStartupHook("BossFlagProgressTranspiler", delegate
                {
                    harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LichDeathController), "HandleDoubleLichPostDeathCR", null, null)), null, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossFlagProgressTranspiler", null), null, null);
                });
                try { this.InstallLifecycleHooks(harmony); }
                catch (Exception ex) { LogBoth("Lifecycle hooks failed: " + ex); }
                try { this.InstallTeleportOverlapGhostPatches(harmony); }
                catch (Exception ex) { LogBoth("Teleport overlap ghost hooks failed: " + ex); }
                // The CoopPast duel, Guide, Convict, past-scene and Gunon replay installs run
                // after the progress transpilers for the past controllers above have been
                // attempted.
                try
                {
                    this.InstallCoopPastDuelHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("CoopPast duel hooks failed: " + ex);
                }
                try
                {
                    this.InstallGuideReplayHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Guide replay hooks failed: " + ex);
                }
                try
                {
                    this.InstallConvictReplayHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Convict replay hooks failed: " + ex);
                }
                TryInstallStartupHook("InstallPastSceneHooks", delegate
                {
                    InstallPastSceneHooks(harmony);
                });
                try
                {
                    this.InstallGunonReplayHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Gunon replay hooks failed: " + ex);
                }
                try
                {
                    this.InstallNetworkMenuHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Native network menu hooks failed: " + ex);
                }
                try
                {
                    this.InstallResultExitHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Result exit hooks failed: " + ex);
                }
                try
                {
                    InstallNpcCoopFixesHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("NPC coop fixes hooks failed: " + ex);
                }
                try
                {
                    InstallCultistSelectionHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Cultist selection hooks failed: " + ex);
                }
                try
                {
                    this.InstallMasteryAndHiddenFloorHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Mastery and hidden floor hooks failed: " + ex);
                }
                try
                {
                    // Installed regardless of the ShadowPlayerGuns setting; this method binds that
                    // entry but never reads its Value.
                    this.InstallShadowPlayerHooks(harmony);
                }
                catch (Exception ex)
                {
                    LogBoth("Shadow player hooks failed: " + ex);
                }
                TryInstallStartupHook("InstallSuperhotHooks", delegate
                {
                    InstallSuperhotHooks(harmony);
                });
                // Reached whenever no exception escapes to the outer catch. Failures caught by the
                // inner try blocks still let this line run, so it does not mean every patch was
                // applied.
                Log.LogInfo("Harmony patches applied (focus-loss auto-pause disabled).");
            }
            catch (Exception ex)
            {
                // An exception arriving here abandons every install after the point where it was
                // thrown. Awake still continues to the version badge and the final log line.
                LogCritical("Harmony patch failed: " + ex);
            }
            // Assembly.Location gives the on-disk path of the loaded plugin assembly, and this
            // call is made only after all patching attempts have finished.
            EtgMultiplayerPlugin.BeginVersionBadgeIdentity(typeof(EtgMultiplayerPlugin).Assembly.Location);
            // Runs even when the Harmony block failed. The mode text shows "client" when a manual
            // peer is set; otherwise it shows "host OPEN" when hosting, or a prompt to open the
            // room from the panel. WireRevision is printed as the protocol value.
            LogBoth("EtG Multiplayer v0.392.5 protocol " + EtgMultiplayerPlugin.WireRevision + " initialized (" + (HasManualPeer ? ("client -> " + manualPeer) : (hosting ? "host OPEN" : "host, press panel to open")) + "). Press " + cfgToggleKey.Value + " to toggle the panel.");
        }
    }
}
