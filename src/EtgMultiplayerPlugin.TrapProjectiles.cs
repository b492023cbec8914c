/*
 * Keeps trap and turret bullets consistent across a hosted session. The host tags each trap-fired
 * projectile with a 32-bit hash of its prefab's name and sprite and registers it under
 * TrapOwnerFamily. The client destroys its own copy of such a shot only while within 0.8 seconds
 * of trapAuthoritySeenAt and when the hash resolves to a locally indexed prefab, so only the
 * host's replica remains. Shots from ProjectileTrap modules are gathered between a Harmony prefix
 * and postfix on one frame and registered together afterwards. Cart turrets in the local player's
 * room get their active flag and aim restated each update, and enemy projectiles are matched to a
 * bank index or gun shot before registration.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Next unscaled time at which EnsureTrapBulletIndex may rescan; a scan pushes it one
        /// second ahead.
        /// </summary>
        private float trapBulletIndexNextScanAt;
        /// <summary>
        /// Compared against unscaled time with a 0.8 second window, both when deciding client
        /// suppression and in the summary log's authority flag.
        /// </summary>
        private float trapAuthoritySeenAt;
        private long trapBulletIndexScans;
        private long trapBulletIndexEntries;
        private long trapBulletIndexMisses;
        private long hostTrapShots;
        private long clientTrapSuppressed;
        private long clientTrapReplicas;
        private long clientTrapSuppressSkipped;
        private float trapAuthorityLogAt;
        private long trapAuthorityLogSuppressed;
        /// <summary>
        /// Above zero only between ProjectileTrapFirePrefix and RegisterProjectileTrapModuleShots;
        /// spawns seen while it is zero are not captured.
        /// </summary>
        private int trapModuleShotDepth;
        private long hostTrapModuleShots;
        private long clientTrapModuleReplicas;
        private long cartTurretAimWrites;
        /// <summary>
        /// Reflection handles for the turret's private fields, looked up on first use and shared by
        /// all plugin instances because they are static.
        /// </summary>
        private static FieldInfo cartTurretActiveField;
        private static FieldInfo cartTurretAwakeField;
        /// <summary>
        /// Only removal is done here, when a pooled projectile is reused, so a recycled bullet does
        /// not keep an old entry.
        /// </summary>
        private readonly Dictionary<Projectile, int> firedShotSources = new Dictionary<Projectile, int>();
        /// <summary>
        /// Holds the delegate added to each shooter's PostProcessProjectile; the key also marks the
        /// shooter as already hooked, so it is subscribed once.
        /// </summary>
        private readonly Dictionary<AIShooter, Action<Projectile>> projectileShooterHooks = new Dictionary<AIShooter, Action<Projectile>>();
        /// <summary>
        /// Distinct unresolved enemy-and-projectile keys, capped at 20 so the log warning stops
        /// repeating.
        /// </summary>
        private readonly HashSet<string> unknownProjectileTemplates = new HashSet<string>();
        /// <summary>
        /// Hash-to-prefab index rebuilt by EnsureTrapBulletIndex and held to at most 64 entries.
        /// </summary>
        private readonly Dictionary<uint, Projectile> trapBulletTemplates = new Dictionary<uint, Projectile>();
        private readonly Dictionary<string, float> trapAuthorityLogLast = new Dictionary<string, float>();
        /// <summary>
        /// Frame on which the current module fire started; a spawn noted on any other frame is
        /// treated as stale.
        /// </summary>
        private int trapModuleShotFrame;
        /// <summary>
        /// These three lists are parallel: index i of each describes the same captured spawn, so
        /// they are always added to and cleared together.
        /// </summary>
        private readonly List<Projectile> trapModuleShotSpawns = new List<Projectile>();
        private readonly List<GameObject> trapModuleShotPrefabs = new List<GameObject>();
        private readonly List<uint> trapModuleShotHashes = new List<uint>();
        /// <summary>
        /// Per hash, 0 marks a bullet indexed from a bullet bank and 1 one indexed from a
        /// ProjectileTrap module.
        /// </summary>
        private readonly Dictionary<uint, byte> trapBulletKinds = new Dictionary<uint, byte>();
        /// <summary>
        /// Last aim-log time per turret instance id, used to rate-limit LogCartTurretAim.
        /// </summary>
        private readonly Dictionary<int, float> cartTurretAimLogAt = new Dictionary<int, float>();

        /// <summary>
        /// True only when the bank is the exact bulletBank referenced by a BossStatuesController on
        /// the same GameObject, not any other bank sitting beside it.
        /// </summary>
        private static bool IsStatueRootBank(AIBulletBank bank)
        {
            if (bank == null)
            {
                return false;
            }
            BossStatuesController statues = bank.GetComponent<BossStatuesController>();
            return statues != null && statues.bulletBank == bank;
        }

        /// <summary>
        /// Called with a bullet that a bank has just created; decides whether this machine
        /// suppresses it, registers it for replication, or leaves it alone.
        /// </summary>
        private void HandleTrapBankProjectile(AIBulletBank bank, string bulletName, GameObject created, bool lotjBank)
        {
            if (!sessionStarted)
            {
                return;
            }
            bool statueBank = IsStatueRootBank(bank);
            // The channel text only labels log lines; the decisions below use lotjBank and
            // statueBank directly.
            string channel = lotjBank ? "LotJ bullet" : statueBank ? "Kill Pillars root bullet" : "Trap turret shot";
            // Ordinary banks qualify only when they have no gameActor and sit under a cart or
            // simple turret, so enemy banks are left to the enemy capture path.
            if (!lotjBank && !statueBank)
            {
                if (bank.gameActor != null)
                {
                    return;
                }
                if (bank.GetComponentInParent<CartTurretController>() == null && bank.GetComponentInParent<SimpleTurretController>() == null)
                {
                    return;
                }
            }
            if (IsClient)
            {
                // Example: if trapAuthoritySeenAt was 10.0 and unscaled time is now 10.5, the
                // window is open; at 10.9 it has closed and the shot stays local.
                bool authorityWindowOpen = UnityEngine.Time.unscaledTime - trapAuthoritySeenAt <= 0.8f;
                AIBulletBank.Entry entry = bank.GetBullet(bulletName);
                GameObject sourcePrefab = entry != null ? entry.BulletObject : null;
                // The hash is computed the same way as on the host, so it can be looked up in the
                // index that the host's replicas are matched against.
                uint hash = sourcePrefab != null ? (uint)TrapBulletResourceHash(sourcePrefab) : 0;
                bool locallyResolvable = hash != 0 && LookupTrapBulletPrefab(hash) != null;
                // A miss triggers a rescan, which may be refused by the one-second throttle or
                // EnvironmentScanAllowed, in which case the first lookup result stands.
                if (!locallyResolvable && hash != 0 && EnsureTrapBulletIndex())
                {
                    locallyResolvable = LookupTrapBulletPrefab(hash) != null;
                }
                // A bullet the client cannot rebuild from a host replica stays local.
                if (!TrapSuppressionAllowed(authorityWindowOpen, locallyResolvable))
                {
                    // Skipped counts only shots refused for lack of a local prefab while the
                    // window was open, not shots fired after the window closed.
                    if (authorityWindowOpen)
                    {
                        clientTrapSuppressSkipped += 1;
                    }
                    return;
                }
                clientTrapSuppressed += 1;
                Projectile localProjectile = created.GetComponent<Projectile>();
                // Object.Destroy takes effect at the end of the frame, so the rigidbody is
                // disabled first to stop the doomed bullet colliding during the rest of this
                // frame.
                if (localProjectile != null && localProjectile.specRigidbody != null)
                {
                    localProjectile.specRigidbody.enabled = false;
                }
                UnityEngine.Object.Destroy(created);
                TrapAuthorityLog("client-suppress", channel + " suppressed on this end (" + bank.name + "): the host owns this bullet, suppress=" + clientTrapSuppressed + " replicaTotal=" + clientTrapReplicas + " skip=" + clientTrapSuppressSkipped + " hash=" + hash);
                return;
            }
            // Reached only when this instance is not a client; without hosting there is no peer to
            // replicate to.
            if (!hosting)
            {
                // A standalone session owns every projectile, including its turret shots,
                // until the peer marks this instance as the client.
                return;
            }
            AIBulletBank.Entry hostEntry = bank.GetBullet(bulletName);
            GameObject prefab = hostEntry != null ? hostEntry.BulletObject : null;
            if (prefab == null)
            {
                return;
            }
            // A zero hash would mean the prefab has no name, and zero is also what the client
            // reads as unresolved, so such bullets are not registered.
            uint runtimeHash = TrapBulletResourceHash(prefab);
            if (runtimeHash == 0)
            {
                return;
            }
            hostTrapShots += 1;
            TrapAuthorityLog("host-shot", channel + " authored by the host (" + bank.name + "): hash=" + runtimeHash + " shots=" + hostTrapShots);
            // The 32-bit hash is split into 16, 8 and 8 bits to fill the template, module and
            // variant fields; TrapBulletHash joins them back on the receiving side.
            RegisterHostProjectile(created.GetComponent<Projectile>(), TrapOwnerFamily, 0, (ushort)runtimeHash, (byte)(runtimeHash >> 16), (byte)(runtimeHash >> 24));
        }

        /// <summary>
        /// Treats the bank as belonging to the SuperReaperController instance when it is on that
        /// object or any of its children; false when no instance exists.
        /// </summary>
        private bool IsLotJBank(AIBulletBank bank)
        {
            SuperReaperController reaper = SuperReaperController.Instance;
            return bank != null && reaper != null && (bank.gameObject == reaper.gameObject || bank.transform.IsChildOf(reaper.transform));
        }
        /// <summary>
        /// Harmony passes __state from this prefix to the matching postfix, so capture is started
        /// and later flushed only on a started, hosting, non-client session.
        /// </summary>
        public static void ProjectileTrapFirePrefix(out bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            __state = plugin != null && plugin.sessionStarted && plugin.hosting && !plugin.IsClient;
            if (!__state)
            {
                return;
            }
            plugin.trapModuleShotDepth += 1;
            // Recording the frame lets NoteProjectileTrapModuleSpawn reject spawns left over from
            // an earlier frame if the postfix never ran.
            plugin.trapModuleShotFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>
        /// Nothing is flushed when the prefix declined, so spawns from a client or idle session are
        /// never registered here.
        /// </summary>
        public static void ProjectileTrapFirePostfix(bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            if (!__state)
            {
                return;
            }
            plugin.RegisterProjectileTrapModuleShots();
        }

        /// <summary>
        /// __0 is the spawn call's first argument, used as the prefab, and __result is the created
        /// object; both are ignored unless a module fire is in progress.
        /// </summary>
        public static void SpawnProjectileCapturePostfix(GameObject __0, GameObject __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.trapModuleShotDepth == 0)
            {
                return;
            }
            plugin.NoteProjectileTrapModuleSpawn(__0, __result);
        }

        /// <summary>
        /// Records one module-fired bullet so it can be registered once the whole fire call has
        /// finished.
        /// </summary>
        private void NoteProjectileTrapModuleSpawn(GameObject prefab, GameObject created)
        {
            if (created == null || prefab == null)
            {
                return;
            }
            // A depth at or below zero or a different frame means capture state is stale, so all
            // pending lists are reset and this spawn is dropped.
            if (trapModuleShotDepth <= 0 || UnityEngine.Time.frameCount != trapModuleShotFrame)
            {
                trapModuleShotDepth = 0;
                trapModuleShotSpawns.Clear();
                trapModuleShotPrefabs.Clear();
                trapModuleShotHashes.Clear();
                return;
            }
            if (!sessionStarted || !hosting || IsClient)
            {
                return;
            }
            Projectile projectile = created.GetComponent<Projectile>();
            if (projectile == null)
            {
                return;
            }
            // Spawns whose prefab hashes to zero are not recorded, since the client could not
            // resolve them.
            uint hash = TrapBulletResourceHash(prefab);
            if (hash == 0)
            {
                return;
            }
            trapModuleShotSpawns.Add(projectile);
            trapModuleShotPrefabs.Add(prefab);
            trapModuleShotHashes.Add(hash);
        }

        /// <summary>
        /// Registers every captured spawn in order and then resets all capture state, whether or
        /// not any were registered.
        /// </summary>
        private void RegisterProjectileTrapModuleShots()
        {
            // If the session role changed since the prefix ran, captured spawns are discarded
            // rather than registered.
            if (!sessionStarted || !hosting || IsClient)
            {
                trapModuleShotDepth = 0;
                trapModuleShotSpawns.Clear();
                trapModuleShotPrefabs.Clear();
                trapModuleShotHashes.Clear();
                return;
            }
            for (int i = 0; i < trapModuleShotSpawns.Count; i++)
            {
                Projectile projectile = trapModuleShotSpawns[i];
                // A Unity object destroyed since capture compares equal to null here and is
                // skipped.
                if (projectile == null)
                {
                    continue;
                }
                uint hash = trapModuleShotHashes[i];
                if (hash == 0)
                {
                    continue;
                }
                hostTrapShots += 1;
                hostTrapModuleShots += 1;
                TrapAuthorityLog("host-shot", "ProjectileTrap module shot authored by the host (" + (trapModuleShotPrefabs[i] != null ? trapModuleShotPrefabs[i].name : "?") + "): hash=" + hash + " shots=" + hostTrapShots);
                // Same 16/8/8 split of the hash as for bank-fired trap shots, so both reach the
                // client through one lookup.
                RegisterHostProjectile(projectile, TrapOwnerFamily, 0, (ushort)hash, (byte)(hash >> 16), (byte)(hash >> 24));
            }
            trapModuleShotDepth = 0;
            trapModuleShotSpawns.Clear();
            trapModuleShotPrefabs.Clear();
            trapModuleShotHashes.Clear();
        }

        /// <summary>
        /// Both conditions must hold; a shot is suppressed only when a host replica is expected and
        /// can be rebuilt from the local index.
        /// </summary>
        internal static bool TrapSuppressionAllowed(bool authorityWindowOpen, bool locallyResolvable)
        {
            // Outside the authority window the bullet belongs to the local source itself,
            // so it keeps firing.
            return authorityWindowOpen && locallyResolvable;
        }

        // Stable across separately launched instances: Unity assigns every object a fresh
        // instance identifier, so the instance id cannot serve as a cross-machine identity.
        private static uint TrapBulletResourceHash(GameObject prefab)
        {
            if (prefab == null)
            {
                return 0;
            }
            // These are the 32-bit FNV-1a offset basis and prime; each character is XORed in and
            // the result multiplied by the prime, wrapping on overflow.
            const uint offset = 2166136261;
            const uint prime = 16777619;
            uint hash = offset;
            string objectName = prefab.name;
            // A nameless prefab yields zero, the unresolved value.
            if (string.IsNullOrEmpty(objectName))
            {
                return 0;
            }
            for (int i = 0; i < objectName.Length; ++i)
            {
                hash = (hash ^ objectName[i]) * prime;
            }
            // Mixing in the sprite collection name and sprite id separates prefabs that share a
            // name but draw differently; prefabs without a Projectile or sprite hash by name
            // alone.
            Projectile projectile = prefab.GetComponent<Projectile>();
            if (projectile != null && projectile.sprite != null)
            {
                tk2dSpriteCollectionData collection = projectile.sprite.Collection;
                if (collection != null && !string.IsNullOrEmpty(collection.name))
                {
                    // A fixed constant is mixed in before the collection name's characters.
                    hash = (hash ^ 91) * prime;
                    for (int i = 0; i < collection.name.Length; ++i)
                    {
                        hash = (hash ^ collection.name[i]) * prime;
                    }
                }
                hash = (hash ^ (uint)projectile.sprite.spriteId) * prime;
            }
            // Reserve zero for unresolved hashes.
            return hash == 0 ? 1u : hash;
        }

        private static bool IsTrapOwner(int owner)
        {
            return owner == TrapOwnerFamily;
        }

        private static uint TrapBulletHash(NetworkProjectile state)
        {
            // Example: template 0x5678, module 0x34 and variant 0x12 rebuild the hash 0x12345678,
            // the inverse of the split made when registering.
            return state.template | ((uint)state.module << 16) | ((uint)state.variant << 24);
        }

        private Projectile LookupTrapBulletPrefab(NetworkProjectile state)
        {
            return LookupTrapBulletPrefab(TrapBulletHash(state));
        }

        private Projectile LookupTrapBulletPrefab(uint hash)
        {
            if (hash == 0 || !trapBulletTemplates.TryGetValue(hash, out Projectile prefab))
            {
                return null;
            }
            // Unity overloads null comparison, so a prefab destroyed since indexing is reported as
            // a real null instead of a dead object.
            return prefab != null ? prefab : null;
        }

        /// <summary>
        /// Rebuilds the trap bullet index from scratch and returns true only when a scan actually
        /// ran this call.
        /// </summary>
        private bool EnsureTrapBulletIndex()
        {
            if (UnityEngine.Time.unscaledTime < trapBulletIndexNextScanAt)
            {
                return false;
            }
            // Every FindObjectsOfType walks all live GameObjects on the main thread,
            // so scans run only when allowed and at most once a second.
            if (!EnvironmentScanAllowed())
            {
                return false;
            }
            // The next allowed time is set only after EnvironmentScanAllowed passes, so a refused
            // call does not delay the next attempt.
            trapBulletIndexNextScanAt = UnityEngine.Time.unscaledTime + 1.0f;
            trapBulletIndexScans += 1;
            // Both maps are cleared together so kinds never outlive their templates.
            trapBulletTemplates.Clear();
            trapBulletKinds.Clear();
            AIBulletBank[] banks = UnityEngine.Object.FindObjectsOfType<AIBulletBank>();
            for (int i = 0; i < banks.Length; ++i)
            {
                AIBulletBank bank = banks[i];
                // A bank is kept if it belongs to the SuperReaperController instance or is a
                // statue root bank, or if it has neither an aiActor nor a gameActor.
                if (bank == null || bank.Bullets == null || !IsLotJBank(bank) && !IsStatueRootBank(bank) && (bank.aiActor != null || bank.gameActor != null))
                {
                    continue;
                }
                for (int j = 0; j < bank.Bullets.Count; ++j)
                {
                    GameObject prefab = bank.Bullets[j].BulletObject;
                    if (prefab == null)
                    {
                        continue;
                    }
                    uint hash = TrapBulletResourceHash(prefab);
                    // When two prefabs share a hash, the first one found wins and later ones are
                    // skipped.
                    if (hash == 0 || trapBulletTemplates.ContainsKey(hash))
                    {
                        continue;
                    }
                    Projectile projectile = prefab.GetComponent<Projectile>();
                    if (projectile == null)
                    {
                        continue;
                    }
                    // The break leaves only this bank's loop, but every later bank also stops at
                    // its first new hash, so the index never passes 64 entries.
                    if (trapBulletTemplates.Count >= 64)
                    {
                        break;
                    }
                    trapBulletTemplates[hash] = projectile;
                    trapBulletKinds[hash] = 0;
                }
            }
            // Module bullets are added after bank bullets, so they only fill slots the banks left
            // free.
            ProjectileTrapController[] traps = UnityEngine.Object.FindObjectsOfType<ProjectileTrapController>();
            for (int i = 0; i < traps.Length; ++i)
            {
                ProjectileTrapController trap = traps[i];
                if (trap == null || trap.projectileModule == null)
                {
                    continue;
                }
                List<Projectile> regular = trap.projectileModule.projectiles;
                if (regular != null)
                {
                    for (int j = 0; j < regular.Count; ++j)
                    {
                        AddTrapModuleBullet(regular[j]);
                    }
                }
                // Charge projectiles are indexed alongside regular ones, since either can be fired
                // by the module.
                List<ProjectileModule.ChargeProjectile> charges = trap.projectileModule.chargeProjectiles;
                if (charges != null)
                {
                    for (int j = 0; j < charges.Count; ++j)
                    {
                        if (charges[j] == null)
                        {
                            continue;
                        }
                        AddTrapModuleBullet(charges[j].Projectile);
                    }
                }
            }

            // The stored count covers both bank and module entries and feeds the summary log.
            trapBulletIndexEntries = trapBulletTemplates.Count;
            return true;
        }

        /// <summary>
        /// Returns false for a missing prefab, a zero or already indexed hash, or a full index; a
        /// true result means it was added as kind 1.
        /// </summary>
        private bool AddTrapModuleBullet(Projectile prefab)
        {
            if (prefab == null || prefab.gameObject == null)
            {
                return false;
            }
            uint hash = TrapBulletResourceHash(prefab.gameObject);
            if (hash == 0 || trapBulletTemplates.ContainsKey(hash) || trapBulletTemplates.Count >= 64)
            {
                return false;
            }
            trapBulletTemplates[hash] = prefab;
            trapBulletKinds[hash] = 1;
            return true;
        }

        private byte TrapBulletKindOf(uint hash)
        {
            byte kind;
            // Unknown hashes report kind 0, the same as bank bullets.
            return trapBulletKinds.TryGetValue(hash, out kind) ? kind : (byte)0;
        }

        /// <summary>
        /// Limits each channel to one line per second; the dropped count is shared by all channels
        /// and is reset after any line is written.
        /// </summary>
        private void TrapAuthorityLog(string channel, string message)
        {
            float last;
            // Example: a host-shot line at 10.0 blocks calls at 10.3 and 10.7, and a call at 11.1
            // logs with "(+2 suppressed)".
            if (trapAuthorityLogLast.TryGetValue(channel, out last) && UnityEngine.Time.unscaledTime - last < 1.0f)
            {
                trapAuthorityLogSuppressed += 1;
                return;
            }
            trapAuthorityLogLast[channel] = UnityEngine.Time.unscaledTime;
            LogBoth("[env-vis trap] " + message + (trapAuthorityLogSuppressed > 0 ? " (+" + trapAuthorityLogSuppressed + " suppressed)" : ""));
            trapAuthorityLogSuppressed = 0;
        }

        /// <summary>
        /// Writes a counter summary at most every two seconds, only with verbose logs on and once
        /// any trap activity or scan has happened.
        /// </summary>
        private void LogTrapAuthority()
        {
            if (!verboseLogs)
            {
                return;
            }
            if (!sessionStarted)
            {
                return;
            }
            if (UnityEngine.Time.unscaledTime - trapAuthorityLogAt < 2.0f)
            {
                return;
            }
            if (hostTrapShots == 0 && clientTrapSuppressed == 0 && clientTrapReplicas == 0 && clientTrapSuppressSkipped == 0 && trapBulletIndexScans == 0)
            {
                return;
            }
            trapAuthorityLogAt = UnityEngine.Time.unscaledTime;
            int replicas = 0;
            // Counts the remote projectiles currently owned by the trap family, a live figure
            // beside the running totals.
            foreach (KeyValuePair<uint, NetworkProjectile> item in remoteProjectiles)
            {
                if (IsTrapOwner(item.Value.owner))
                {
                    replicas += 1;
                }
            }
            LogBoth("[env-vis trap] tag=" + EnvVisTag() + " role=" + (IsClient ? "client" : "host") + " hostShots=" + hostTrapShots + " suppress=" + clientTrapSuppressed + " replicaTotal=" + clientTrapReplicas + " skip=" + clientTrapSuppressSkipped + " replicas=" + replicas + " index=" + trapBulletIndexEntries + " scans=" + trapBulletIndexScans + " misses=" + trapBulletIndexMisses + " moduleShots=" + hostTrapModuleShots + " moduleReplicas=" + clientTrapModuleReplicas + " authority=" + (UnityEngine.Time.unscaledTime - trapAuthoritySeenAt <= 0.8f ? 1 : 0));
        }

        /// <summary>
        /// Restates turrets only in the room the primary player is standing in; turrets elsewhere
        /// keep whatever state they have.
        /// </summary>
        public static void CartTurretUpdatePostfix(CartTurretController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null)
            {
                return;
            }
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            if (game == null || game.PrimaryPlayer == null || game.Dungeon == null || game.Dungeon.data == null)
            {
                return;
            }
            RoomHandler room = game.Dungeon.data.GetAbsoluteRoomFromPosition(__instance.transform.position.IntXY());
            if (room == null || game.PrimaryPlayer.CurrentRoom != room)
            {
                return;
            }
            // The active restate runs first so that a turret switched off here is skipped by the
            // aim restate's Inactive check.
            plugin.RestateCartTurretActive(__instance);
            plugin.RestateCartTurretAim(__instance);
        }

        // On the client the turret follows whether its room still holds enemies,
        // and the awake timer is rewound whenever it switches on.
        private void RestateCartTurretActive(CartTurretController turret)
        {
            // Only the client overrides the flag; on the host the game's own logic is left in
            // charge.
            if (!IsClient || turret == null)
            {
                return;
            }
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            {
                return;
            }
            RoomHandler room = game.Dungeon.data.GetAbsoluteRoomFromPosition(turret.transform.position.IntXY());
            if (room == null)
            {
                return;
            }
            if (cartTurretActiveField == null)
            {
                cartTurretActiveField = AccessTools.Field(typeof(CartTurretController), "m_active");
            }
            if (cartTurretActiveField == null)
            {
                return;
            }
            // Active means the turret's room still has enemies that count towards clearing the
            // room.
            bool active = room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
            object value = cartTurretActiveField.GetValue(turret);
            // Writing only on change keeps the awake timer from being rewound every frame while
            // the turret stays on.
            if (value is bool && (bool)value == active)
            {
                return;
            }
            cartTurretActiveField.SetValue(turret, active);
            if (!active)
            {
                return;
            }
            if (cartTurretAwakeField == null)
            {
                cartTurretAwakeField = AccessTools.Field(typeof(CartTurretController), "m_awakeTimer");
            }
            if (cartTurretAwakeField != null)
            {
                // Sets the private timer to the value of the public AwakeTimer property.
                cartTurretAwakeField.SetValue(turret, turret.AwakeTimer);
            }
        }

        /// <summary>
        /// Rotates an active turret towards one chosen target; the game's own targeting on this
        /// machine is overridden by this pick.
        /// </summary>
        private void RestateCartTurretAim(CartTurretController turret)
        {
            if (turret == null || turret.Inactive)
            {
                return;
            }
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            if (game == null || game.Dungeon == null || game.Dungeon.data == null)
            {
                return;
            }
            RoomHandler room = game.Dungeon.data.GetAbsoluteRoomFromPosition(turret.transform.position.IntXY());
            if (room == null)
            {
                return;
            }
            Vector2 origin = turret.transform.position;
            Vector2 target = Vector2.zero;
            bool hasTarget = false;
            Vector2 sharedPosition;
            // Slot 0 is preferred when not downed and it has a rider position inside the turret's
            // room, before any distance comparison.
            if (!IsCoopDown(0) && TryRiderPosition(0, out sharedPosition))
            {
                PlayerVitals localVitals;
                // The slot 0 hitbox offset is added only when the local cart slot is not 0.
                if (LocalCartSlot != 0 && playerVitals.TryGetValue(0, out localVitals))
                {
                    sharedPosition += localVitals.hitboxOffset;
                }
                if (game.Dungeon.data.GetAbsoluteRoomFromPosition(sharedPosition.ToIntVector2()) == room)
                {
                    target = sharedPosition;
                    hasTarget = true;
                }
            }
            if (!hasTarget)
            {
                // Otherwise aim at the nearest living player in the turret's room.
                float bestDistance = float.MaxValue;
                PlayerController primary = game.PrimaryPlayer;
                if (primary != null && !primary.IsGhost && primary.healthHaver != null && primary.healthHaver.IsAlive && primary.CurrentRoom == room)
                {
                    target = primary.CenterPosition;
                    Vector2 delta = target - origin;
                    // Squared distances are compared, which keeps the same ordering as real
                    // distances without a square root.
                    bestDistance = delta.sqrMagnitude;
                    hasTarget = true;
                }
                foreach (KeyValuePair<int, Peer> pair in remotePlayers)
                {
                    Peer peer = pair.Value;
                    if (peer == null || !peer.hasPos)
                    {
                        continue;
                    }
                    // The client matches peers against its own floor and the host against its
                    // floor counter, so peers on another floor are ignored.
                    int expectedFloor = IsClient ? myFloor : hostFloorCounter;
                    if (peer.floor != expectedFloor)
                    {
                        continue;
                    }
                    Vector2 candidate = peer.netPos;
                    if (IsCoopDown(pair.Key) || game.Dungeon.data.GetAbsoluteRoomFromPosition(candidate.ToIntVector2()) != room)
                    {
                        continue;
                    }
                    PlayerVitals vitals;
                    if (playerVitals.TryGetValue(pair.Key, out vitals) && vitals != null)
                    {
                        candidate += vitals.hitboxOffset;
                    }
                    float distance = (candidate - origin).sqrMagnitude;
                    // Strictly less, so on a tie the primary player or the earlier peer keeps the
                    // target.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        target = candidate;
                        hasTarget = true;
                    }
                }
            }
            if (!hasTarget)
            {
                return;
            }
            // Angle is in degrees measured from the positive x axis, the same convention as the z
            // euler angle compared below.
            float angle = BraveMathCollege.Atan2Degrees(target - origin);
            if (float.IsNaN(angle) || float.IsInfinity(angle))
            {
                return;
            }
            float current = turret.transform.eulerAngles.z;
            // Changes under half a degree are not written, so the aim is not rewritten every frame.
            if (Mathf.Abs(Mathf.DeltaAngle(current, angle)) < 0.5f)
            {
                LogCartTurretAim(turret, angle, false);
                return;
            }
            turret.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            cartTurretAimWrites += 1;
            LogCartTurretAim(turret, angle, true);
        }

        /// <summary>
        /// Logs at most once every two seconds per turret, whether or not the aim was written.
        /// </summary>
        private void LogCartTurretAim(CartTurretController turret, float angle, bool wrote)
        {
            if (turret == null)
            {
                return;
            }
            int id = turret.GetInstanceID();
            float last;
            if (cartTurretAimLogAt.TryGetValue(id, out last) && UnityEngine.Time.unscaledTime - last < 2.0f)
            {
                return;
            }
            // The map is emptied once it passes 64 turrets, which can let a turret log again
            // before its two seconds are up.
            if (cartTurretAimLogAt.Count > 64)
            {
                cartTurretAimLogAt.Clear();
            }
            cartTurretAimLogAt[id] = UnityEngine.Time.unscaledTime;
            Vector2 pos = turret.transform.position;
            LogBoth("[env-vis turret] tag=" + EnvVisTag() + " name=" + turret.name + " at=" + pos.x.ToString("0.0") + "," + pos.y.ToString("0.0") + " active=" + (turret.Inactive ? 0 : 1) + " aim=" + angle.ToString("0.0") + " wrote=" + (wrote ? 1 : 0) + " aimSlot=0 writes=" + cartTurretAimWrites + " fires=" + hostTrapShots + " suppress=" + clientTrapSuppressed + " replicaTotal=" + clientTrapReplicas + " skip=" + clientTrapSuppressSkipped);
        }

        // Skips Projectile.Update for bullets mirrored from the remote machine.
        public static bool NetworkProjectileUpdate(Projectile __instance)
        {
            // Harmony skips the original method when a prefix returns false; the reflection check
            // is applied before the replica check.
            if (Instance != null && !Instance.HostReflectionAllowsUpdate(__instance))
            {
                return false;
            }
            return Instance == null || !Instance.remoteProjectileIds.ContainsKey(__instance);
        }

        // Clears every network record of a pooled projectile that is being reused.
        public static void NetworkProjectileReused(Projectile __instance)
        {
            // Runs before the Instance check, so shadow state is cleared even when no plugin
            // instance exists.
            ForgetShadowProjectile(__instance);
            if (Instance == null)
            {
                return;
            }
            Instance.firedShotSources.Remove(__instance);
            Instance.RetireProjectileReflectionLease(__instance);
            Instance.RetireHostProjectileReflection(__instance, false);
            Instance.ForgetLocalPlayerShot(__instance, false);
            Instance.ForgetReusedPlayerMeshes(__instance);
            uint id;
            // The host id is removed last, after the per-projectile records above are cleared.
            if (Instance.hostProjectileIds.TryGetValue(__instance, out id))
            {
                Instance.RemoveHostProjectile(id);
            }
        }

        /// <summary>
        /// Linear search of enemyStates; id is -1 when no entry matches.
        /// </summary>
        private bool TryFindEnemyActor(AIActor actor, out int id)
        {
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
            {
                if (pair.Value.actor == actor)
                {
                    // During a session, ignore entries left over from another floor.
                    if (!sessionStarted || pair.Value.floor == hostFloorCounter)
                    {
                        id = pair.Key;
                        return true;
                    }
                }
            }
            id = -1;
            return false;
        }

        private void ObserveEnemyShooter(AIActor actor)
        {
            AIShooter shooter = actor != null ? actor.aiShooter : null;
            if (shooter == null || projectileShooterHooks.ContainsKey(shooter))
            {
                return;
            }
            Action<Projectile> hook = delegate (Projectile projectile)
            {
                CaptureEnemyProjectile(projectile);
            };
            shooter.PostProcessProjectile += hook;
            projectileShooterHooks[shooter] = hook;
        }

        /// <summary>
        /// Registers an enemy-fired projectile for replication using the first description found: a
        /// bank bullet index, then a gun shot, else it only logs.
        /// </summary>
        private void CaptureEnemyProjectile(Projectile projectile)
        {
            // Projectiles already tracked as host, remote or local player shots, and beams, are
            // left alone so none is registered twice.
            if (projectile == null || hostProjectileIds.ContainsKey(projectile) || remoteProjectileIds.ContainsKey(projectile) || projectile.GetComponent<BeamController>() != null)
            {
                return;
            }
            if (localPlayerShots.ContainsKey(projectile))
            {
                return;
            }
            AIActor actor = projectile.Owner as AIActor;
            // Falls back to the shooter's actor only when the projectile has no owner at all; a
            // non-actor owner leaves the actor null and the shot is ignored.
            if (actor == null && projectile.Owner == null && projectile.Shooter != null)
            {
                actor = projectile.Shooter.aiActor;
            }
            int ownerId;
            // Companions and actors without an entry in enemyStates are not replicated.
            if (actor == null || !TryFindEnemyActor(actor, out ownerId) || actor.CompanionOwner != null)
            {
                return;
            }

            AIBulletBank bank = actor.bulletBank;
            if (bank != null)
            {
                // Pass 0 matches by name only across every bullet, and pass 1 also accepts a
                // shared sprite, so a name match anywhere beats an earlier sprite match.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int bulletIndex = 0; bulletIndex < bank.Bullets.Count; bulletIndex++)
                    {
                        GameObject prefab = bank.Bullets[bulletIndex].BulletObject;
                        if (prefab == null)
                        {
                            continue;
                        }
                        if (ProjectileMatches(prefab.GetComponent<Projectile>(), projectile, pass == 0))
                        {
                            // The bullet's position in the bank is sent as the template with kind,
                            // module and variant all zero.
                            RegisterHostProjectile(projectile, ownerId, 0, (ushort)bulletIndex, 0, 0);
                            return;
                        }
                    }
                }
            }

            Gun gun = actor.aiShooter != null ? actor.aiShooter.CurrentGun : null;
            if (gun != null)
            {
                // DescribeGunShot is tried with pass 0 and then pass 1; the first non-null
                // description supplies all four registration fields.
                for (int generalPass = 0; generalPass < 2; generalPass++)
                {
                    NetworkProjectile matched = DescribeGunShot(gun, projectile, generalPass, false);
                    if (matched != null)
                    {
                        RegisterHostProjectile(projectile, ownerId, matched.kind, matched.template, matched.module, matched.variant);
                        return;
                    }
                }
            }

            string unknownKey = actor.EnemyGuid + ":" + projectile.name;
            // Add returns false for a key already seen, so each key logs once and logging stops
            // after 20 keys.
            if (unknownProjectileTemplates.Count < 20 && unknownProjectileTemplates.Add(unknownKey))
            {
                LogBoth("Projectile template unresolved: " + unknownKey);
            }
        }

        /// <summary>
        /// Decides whether a live projectile came from a prefab by name, Unity clone name, or, when
        /// nameOnly is false, by sprite.
        /// </summary>
        private static bool ProjectileMatches(Projectile prefab, Projectile live, bool nameOnly)
        {
            if (prefab == null || live == null)
            {
                return false;
            }
            string prefabName = prefab.name;
            string liveName = live.name;
            if (liveName == prefabName)
            {
                return true;
            }
            int prefixLength = prefabName == null ? 0 : prefabName.Length;
            // Example: for prefab "Bullet", "Bullet(Clone)" matches at exactly this length,
            // "Bullet(Clone)123" matches with a digit tail, "Bullet(Clone)12" fails the length
            // test, and "Bullet(Clone)000" fails as all zeros.
            int exactEnd = prefixLength + "(Clone)".Length;
            if (liveName != null &&
                (liveName.Length == exactEnd || liveName.Length >= exactEnd + 3) &&
                (prefabName == null || liveName.StartsWith(prefabName, StringComparison.Ordinal)) &&
                string.CompareOrdinal(liveName, prefixLength, "(Clone)", 0, "(Clone)".Length) == 0)
            {
                if (liveName.Length == exactEnd)
                {
                    return true;
                }
                bool numericTail = true;
                bool nonzero = false;
                for (int i = exactEnd; i < liveName.Length; i++)
                {
                    char ch = liveName[i];
                    if (ch < '0' || ch > '9')
                    {
                        numericTail = false;
                        break;
                    }
                    nonzero |= ch != '0';
                }
                if (numericTail && nonzero)
                {
                    return true;
                }
            }
            // Outside the name-only pass, a shared sprite also identifies the template.
            return !nameOnly && prefab.sprite != null && live.sprite != null &&
                prefab.sprite.Collection == live.sprite.Collection &&
                prefab.sprite.spriteId == live.sprite.spriteId;
        }
    }
}
