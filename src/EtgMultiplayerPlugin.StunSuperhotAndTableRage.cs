/*
 * Routes several single-player game effects through the multiplayer session: stun hits, sword
 * damage, Superhot slow motion, Table Flip rage and talking-gun speech. Harmony transpilers
 * rewrite specific calls inside game methods so that they reach static plugin methods instead.
 * Those methods read the singleton Instance and then run the native call, attach the effect to a
 * pending networked hit, or suppress it. For Superhot, each tick samples the local player. Clients
 * report that sample to the host, and the host merges it with fresh peer reports into one
 * time-scale multiplier that it broadcasts back. Table Flip and talking-gun hooks keep context in
 * plugin fields, using prefix/finalizer pairs or static fields, so that nested native calls can
 * see which table or gun started them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both methods get the same transpiler, which checks the declaring type of the method
        /// being patched to tell beam updates apart from projectile hits.
        /// </summary>
        private void InstallStunHitHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Projectile), "HandleDamage"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(StunHitTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(BasicBeamController), "FrameUpdate"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(StunHitTranspiler)));
        }

        /// <summary>
        /// Replaces each BehaviorSpeculator.Stun(float, bool) call with CaptureStunHit. Stun's
        /// arguments stay on the stack, and the transpiler appends the source projectile and an
        /// allowAfterLethal flag. In projectile code it also replaces an ApplyEffect call with
        /// ApplyDirectGunStatus when that call is fed by a charm or cheese effect field, a float
        /// constant and null. The replacement receives ApplyEffect's stack arguments followed by
        /// the projectile.
        /// </summary>
        public static IEnumerable<CodeInstruction> StunHitTranspiler(
            IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo stun = AccessTools.Method(typeof(BehaviorSpeculator), nameof(BehaviorSpeculator.Stun),
                new Type[] { typeof(float), typeof(bool) });
            // This flag decides three things: whether the ApplyEffect pattern is searched for at
            // all (projectiles only), whether the projectile getter is inserted, and the constant
            // passed as allowAfterLethal.
            bool beam = original.DeclaringType == typeof(BasicBeamController);
            FieldInfo charm = AccessTools.Field(typeof(Projectile), "charmEffect");
            FieldInfo cheese = AccessTools.Field(typeof(Projectile), "cheeseEffect");
            MethodInfo apply = AccessTools.Method(typeof(GameActor), nameof(GameActor.ApplyEffect));
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            for (int index = 0; index < code.Count; index++)
            {
                CodeInstruction instruction = code[index];
                // The match needs exactly ldfld charm/cheese, ldc.r4 and ldnull right before the
                // call. The index >= 3 check keeps the look-back in range, and any other IL shape
                // leaves the call untouched.
                bool direct = !beam && index >= 3 && instruction.Calls(apply)
                    && code[index - 3].opcode == OpCodes.Ldfld
                    && (Equals(code[index - 3].operand, charm) || Equals(code[index - 3].operand, cheese))
                    && code[index - 2].opcode == OpCodes.Ldc_R4
                    && code[index - 1].opcode == OpCodes.Ldnull;
                if (!direct && !instruction.Calls(stun))
                {
                    yield return instruction;
                    continue;
                }

                // The original call instruction is dropped, so its labels and exception blocks are
                // copied onto the first inserted instruction. Jumps and try regions that targeted
                // the call then still begin at the replacement sequence.
                CodeInstruction source = new CodeInstruction(OpCodes.Ldarg_0);
                source.labels.AddRange(instruction.labels);
                source.blocks.AddRange(instruction.blocks);
                yield return source;
                if (direct)
                {
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(ApplyDirectGunStatus)));
                    continue;
                }
                if (beam)
                {
                    // In a beam controller, ldarg.0 is the controller itself, so its projectile
                    // property is read to give CaptureStunHit a Projectile.
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.PropertyGetter(typeof(BraveBehaviour), nameof(BraveBehaviour.projectile)));
                }
                // Pushes the allowAfterLethal argument: true for beam stuns, false for projectile
                // stuns.
                yield return new CodeInstruction(beam ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(CaptureStunHit)));
            }
        }

        /// <summary>
        /// Runs in place of every patched Stun call. A client that is currently inside a
        /// devolverScope for this exact projectile records the stun as an effect on the pending
        /// networked hit for that enemy, rather than stunning locally. In every other case the stun
        /// is applied at once.
        /// </summary>
        public static void CaptureStunHit(
            BehaviorSpeculator target, float duration, bool createVFX, Projectile source, bool allowAfterLethal)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || plugin.devolverScope == null
                || (UnityEngine.Object)plugin.devolverScope.projectile != (UnityEngine.Object)source)
            {
                // The hit already belongs to a host coordinator only when its owner
                // state is the host's own primary player.
                if (plugin != null && plugin.hosting && plugin.sessionStarted
                    && source.Owner == GameManager.Instance.PrimaryPlayer)
                {
                    // Slot 0 marks the stun as caused by the host's own player while the native
                    // Stun runs.
                    plugin.ApplyStunHit(target, duration, createVFX, 0);
                    return;
                }
                target.Stun(duration, createVFX);
                return;
            }

            // Only tracked enemies on the client's current floor can carry a networked stun;
            // anything else is stunned locally.
            AIActor aiActor = target.aiActor;
            if (aiActor == null || !plugin.TryFindEnemy(aiActor.healthHaver, out int id,
                    out EnemyState state) || state.floor != plugin.myFloor)
            {
                target.Stun(duration, createVFX);
                return;
            }

            // Scans backwards, so the most recent hit already queued for this enemy id receives
            // the stun.
            DevolverHit hit = null;
            for (int index = plugin.devolverScope.hits.Count - 1; index >= 0; index--)
            {
                if (plugin.devolverScope.hits[index].id == id)
                {
                    hit = plugin.devolverScope.hits[index];
                    break;
                }
            }
            if (hit == null)
            {
                // With no existing hit, a zero-damage hit is queued just to carry the stun. If the
                // list does not grow, the hit was not queued, and the stun is dropped: it is
                // neither recorded nor applied locally.
                int beforeBeam = plugin.devolverScope.hits.Count;
                plugin.QueueEnemyHit(id, state, 0f, Vector2.zero, CoreDamageTypes.None,
                    DamageCategory.Normal, false, null, false, 44);
                if (plugin.devolverScope.hits.Count == beforeBeam)
                {
                    return;
                }
                // The hit added by QueueEnemyHit is read at the old count, which is the index of
                // the first appended entry.
                hit = plugin.devolverScope.hits[beforeBeam];
            }
            // On first use the hit moves from a plain target list to an effect list. Each earlier
            // target Guid becomes a FreezeHitAction that carries only that target, and targets is
            // then set to null.
            if (hit.effects == null)
            {
                hit.effects = new List<FreezeHitAction>();
                if (hit.targets != null)
                {
                    foreach (Guid decorator in hit.targets)
                    {
                        hit.effects.Add(new FreezeHitAction { target = decorator });
                    }
                    hit.targets = null;
                }
            }
            // stunFlags packs bit 0 for createVFX and bit 1 for allowAfterLethal. For example, a
            // beam stun with VFX gives 1 | 2 = 3, and a projectile stun without VFX gives 0.
            hit.effects.Add(new FreezeHitAction
            {
                kind = 3,
                stunDuration = duration,
                stunFlags = (byte)((createVFX ? 1 : 0) | (allowAfterLethal ? 2 : 0))
            });
        }

        /// <summary>
        /// Sets the attribution slot only for the duration of Stun, so code reached from inside
        /// Stun can read which slot caused it. The finally block restores the previous slot even if
        /// Stun throws, which keeps nested calls correct.
        /// </summary>
        private void ApplyStunHit(BehaviorSpeculator target, float duration, bool createVFX,
            int slot)
        {
            int previousSlot = applyingEffectAttributionSlot;
            applyingEffectAttributionSlot = slot;
            try
            {
                target.Stun(duration, createVFX);
            }
            finally
            {
                applyingEffectAttributionSlot = previousSlot;
            }
        }

        private void InstallSuperhotHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(SuperhotItem), "Update"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(SuperhotTimeTranspiler)));
        }

        /// <summary>
        /// Retargets every BraveTime.SetTimeScaleMultiplier(float, GameObject) call in
        /// SuperhotItem.Update to SetNativeSuperhotTimeScale. That method is static and takes the
        /// same two arguments, so only the operand needs to change and the stack stays valid.
        /// </summary>
        public static IEnumerable<CodeInstruction> SuperhotTimeTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo native = AccessTools.Method(typeof(BraveTime), nameof(BraveTime.SetTimeScaleMultiplier),
                new Type[] { typeof(float), typeof(GameObject) });
            MethodInfo network = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                nameof(SetNativeSuperhotTimeScale));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(native))
                {
                    instruction.operand = network;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Inside a session the item's own multiplier is cleared instead of set, which leaves the
        /// plugin's clock object as the only Superhot time-scale source. Outside a session the
        /// native behaviour is kept.
        /// </summary>
        private static void SetNativeSuperhotTimeScale(float multiplier, GameObject source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted)
            {
                // Host snapshots own the simulation scale for every client.
                BraveTime.ClearMultiplier(source);
                return;
            }
            BraveTime.SetTimeScaleMultiplier(multiplier, source);
        }

        /// <summary>
        /// Runs each frame. It samples the local player, computes (host) or applies (client) the
        /// shared multiplier, and then sends the sample or result at most once per send interval,
        /// subject to the idle cadence.
        /// </summary>
        private void TickSuperhot(float dt)
        {
            if (!sessionStarted || localSessionLeftNatively)
            {
                ApplySuperhotMultiplier(1f);
                return;
            }
            GameManager gameManager = GameManager.Instance;
            // A client is live once its floor is established. The host is live when it is not
            // loading a level, not in the foyer and not in its own floor load.
            bool live = IsClient
                ? ClientFloorEstablished()
                : !gameManager.IsLoadingLevel && !gameManager.IsFoyer && !hostFloorLoading;
            // The default sample has zero movement, no roll and no watches, and that is what gets
            // reported while the player cannot act.
            SuperhotSample local = default(SuperhotSample);
            if (live && !ClientRecoveryBlocked)
            {
                PlayerController player = gameManager.PrimaryPlayer;
                if (player != null && player.healthHaver != null && player.specRigidbody != null
                    && !localDowned && !player.IsGhost && !player.healthHaver.IsDead
                    && !player.IsFalling
                    && (player.CurrentInputState == PlayerInputState.AllInput
                        || player.CurrentInputState == PlayerInputState.NoMovement))
                {
                    float speed = player.stats != null ? player.stats.MovementSpeed : 0f;
                    // Speeds at or below 0.0001 count as standing still, which also
                    // avoids dividing by a near-zero speed. The ratio is clamped to 0..1.
                    local.movementRatio = speed > 0.0001f
                        ? Mathf.Clamp01(player.specRigidbody.Velocity.magnitude / speed) : 0f;
                    local.rolling = player.IsDodgeRolling;
                    // Each SuperhotItem that is picked up and owned by this player counts once, so
                    // holding two watches yields 2.
                    for (int index = 0; index < player.passiveItems.Count; index++)
                    {
                        if (player.passiveItems[index] is SuperhotItem
                            && player.passiveItems[index].PickedUp && player.passiveItems[index].Owner == player)
                        {
                            local.watchCount++;
                        }
                    }
                }
            }

            // Records whether anyone holds a watch, even while rolling. This value keeps sending
            // active after the multiplier has returned to 1.
            bool activeItems = local.watchCount != 0;
            if (IsClient)
            {
                // Clients do not compute anything; they apply the host's last broadcast value
                // while live and normal time otherwise.
                ApplySuperhotMultiplier(live ? superhotMultiplier : 1f);
            }
            else
            {
                float movement = local.movementRatio;
                // A rolling player's watches are left out of the exponent, but their movement
                // still counts toward the fastest-player ratio.
                long watches = local.rolling ? 0L : local.watchCount;
                foreach (Peer memberA in peers.Values)
                {
                    // Ignore reports without a concurrently active room. This
                    // also keeps delayed floor-local input fail-closed.
                    if (memberA.superhotFloor != hostFloorCounter
                        || memberA.recoveryRequired || memberA.transportRecoveryPending
                        || memberA.lastRx >= 8f)
                    {
                        continue;
                    }
                    // The fastest mover among fresh same-floor reports sets the movement ratio.
                    movement = Mathf.Max(movement, memberA.superhot.movementRatio);
                    activeItems |= memberA.superhot.watchCount != 0;
                    if (!memberA.superhot.rolling)
                    {
                        watches += memberA.superhot.watchCount;
                    }
                }
                // Multiplier = Lerp(0.01, 1, movement) ^ watches. With movement 0.5 and two
                // watches: 0.505² ≈ 0.255. With one watch and nobody moving: 0.01. With zero
                // watches, x^0 = 1, so time stays normal.
                superhotMultiplier = live
                    ? Mathf.Pow(Mathf.Lerp(0.01f, 1f, movement), watches)
                    : 1f;
                ApplySuperhotMultiplier(superhotMultiplier);
            }

            superhotSendTimer -= dt;
            if (superhotSendTimer > 0f)
            {
                return;
            }
            // The interval comes from the configured rate, with a floor of 1 Hz. For example, 20
            // Hz gives 0.05 s, and a setting of 0.5 is treated as 1, giving 1 s.
            superhotSendTimer = 1f / Mathf.Max(cfgSendRateHz.Value, 1f);
            // Clients also count as active while the host reports Superhot active, so they keep
            // reporting even without a watch of their own.
            bool active = live && (activeItems || (IsClient && superhotRemoteActive));
            // Unscaled time is passed so that the slowed clock does not stretch the sending
            // cadence.
            if (!superhotBroadcast.ShouldSend(Time.unscaledTime, active))
            {
                return;
            }
            // Zero is skipped on wrap-around because receivers treat a stored sequence of 0 as
            // having no sequence yet.
            if (++superhotSendSequence == 0) superhotSendSequence++;
            byte[] packet = BuildPacket(IsClient ? (byte)254 : (byte)217,
                IsClient ? mySlot : (byte)0, Vector3.zero, IsClient ? (local.rolling ? (byte)1 : (byte)0) : (byte)(active ? 1 : 0), WireRevision,
                (ushort)(IsClient ? myFloor : hostFloorCounter));
            // The handlers read the sequence at offset 8, a float at 12, and flags at bytes 6 and
            // 16.
            Buffer.BlockCopy(BitConverter.GetBytes(superhotSendSequence), 0, packet, 8, 4);
            // Clients send their raw movement ratio; the host sends the final multiplier.
            Buffer.BlockCopy(BitConverter.GetBytes(IsClient ? local.movementRatio : superhotMultiplier), 0,
                packet, 12, 4);
            if (IsClient)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(local.watchCount), 0, packet, 16, 4);
                SendWorldPacket(packet, manualPeer);
            }
            else
            {
                // The host always writes 1 here. Clients therefore derive superhotRemoteActive
                // from the active flag in byte 6.
                packet[16] = 1;
                BroadcastWorldPacket(packet);
            }
        }

        /// <summary>
        /// Host side. It keeps only the newest report from a peer that is on the host's current
        /// floor and stamps that floor, which TickSuperhot needs before it uses the sample.
        /// </summary>
        private void HandleSuperhotReport(byte[] packet, Peer peer)
        {
            // A peer whose earlier report floor is outdated is still accepted once its loaded
            // floor matches the current host floor.
            if (peer.superhotFloor != hostFloorCounter && peer.loadedFloor != hostFloorCounter)
            {
                return;
            }
            uint sequence = BitConverter.ToUInt32(packet, 8);
            // The wrap-aware comparison casts the unsigned difference to int. For example, last
            // 0xFFFFFFFF and new 1 give a difference of 2, so the new value is accepted; a repeat
            // gives 0 and is rejected.
            if (peer.superhotSequence != 0 && (int)(sequence - peer.superhotSequence) <= 0)
            {
                return;
            }
            peer.superhotSequence = sequence;
            peer.superhotFloor = hostFloorCounter;
            peer.superhot = new SuperhotSample
            {
                movementRatio = BitConverter.ToSingle(packet, 12),
                watchCount = BitConverter.ToInt32(packet, 16),
                rolling = packet[6] != 0
            };
        }

        /// <summary>
        /// Client side. It stores the host's newest multiplier using the same wrap-aware ordering
        /// as the report handler.
        /// </summary>
        private void HandleSuperhotState(byte[] packet)
        {
            uint sequence = BitConverter.ToUInt32(packet, 8);
            if (superhotReceivedSequence != 0 && (int)(sequence - superhotReceivedSequence) <= 0)
            {
                return;
            }
            superhotReceivedSequence = sequence;
            superhotMultiplier = BitConverter.ToSingle(packet, 12);
            superhotRemoteActive = packet[16] != 1 || packet[6] != 0;
        }

        /// <summary>
        /// Uses a dedicated child GameObject as the BraveTime multiplier key, so the plugin can
        /// clear only its own contribution. The exact comparison with 1f works because the host
        /// produces exactly 1 whenever the exponent is 0 or the game is not live.
        /// </summary>
        private void ApplySuperhotMultiplier(float multiplier)
        {
            if (multiplier == 1f)
            {
                if (superhotApplied)
                {
                    BraveTime.ClearMultiplier(superhotTimeSource);
                }
                superhotApplied = false;
                return;
            }
            if (superhotTimeSource == null)
            {
                // Created lazily on the first non-1 multiplier and parented to the plugin object.
                superhotTimeSource = new GameObject("EtgmSuperhotClock");
                superhotTimeSource.transform.SetParent(transform, false);
            }
            BraveTime.SetTimeScaleMultiplier(multiplier, superhotTimeSource);
            superhotApplied = true;
        }

        /// <summary>
        /// Restores normal time and forgets all sequence, timer, cadence and per-peer Superhot
        /// state, so the next session starts from empty reports.
        /// </summary>
        private void ClearSuperhotClock()
        {
            ApplySuperhotMultiplier(1f);
            superhotMultiplier = 1f;
            superhotReceivedSequence = 0;
            superhotSendTimer = 0f;
            superhotRemoteActive = false;
            superhotBroadcast = default(IdleBroadcastCadence);
            foreach (Peer peer in peers.Values)
            {
                peer.superhot = default(SuperhotSample);
                peer.superhotSequence = 0;
                peer.superhotFloor = 0;
            }
        }

        private void InstallSwordDamageHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Gun), "DealSwordDamageToEnemy"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(SwordDamageTranspiler)));
        }

        /// <summary>
        /// Stores the result of GetCurrentProjectile in a new local through dup/stloc, leaving the
        /// value on the stack for the original code. It then replaces each HealthHaver.ApplyDamage
        /// call with ApplySwordDamage, appending the gun (ldarg.0), the stored projectile and
        /// method argument 6.
        /// </summary>
        public static IEnumerable<CodeInstruction> SwordDamageTranspiler(
            IEnumerable<CodeInstruction> original, ILGenerator generator)
        {
            LocalBuilder projectile = generator.DeclareLocal(typeof(Projectile));
            MethodInfo selectProjectile = AccessTools.Method(typeof(ProjectileModule), nameof(ProjectileModule.GetCurrentProjectile),
                Type.EmptyTypes);
            MethodInfo damage = AccessTools.Method(typeof(HealthHaver), nameof(HealthHaver.ApplyDamage),
                new Type[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes), typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) });
            MethodInfo applyDamage = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(ApplySwordDamage));
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(damage))
                {
                    CodeInstruction gun = new CodeInstruction(OpCodes.Ldarg_0);
                    gun.labels.AddRange(instruction.labels);
                    gun.blocks.AddRange(instruction.blocks);
                    yield return gun;
                    // The local holds whatever GetCurrentProjectile last returned before this
                    // damage call, or null if it has not run yet.
                    yield return new CodeInstruction(OpCodes.Ldloc, projectile);
                    yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)6);
                    yield return new CodeInstruction(OpCodes.Call, applyDamage);
                    continue;
                }

                yield return instruction;
                if (instruction.Calls(selectProjectile))
                {
                    yield return new CodeInstruction(OpCodes.Dup);
                    yield return new CodeInstruction(OpCodes.Stloc, projectile);
                }
            }
        }

        /// <summary>
        /// Called with ApplyDamage's arguments plus the gun, projectile and override force. When
        /// the local client's own gun hits, BeforeEnemyDamage decides first, and a false result
        /// cancels the native damage. The force passed on is overrideForce when positive, otherwise
        /// the projectile's base force; for example, an override of 0 with a base force of 10
        /// passes 10.
        /// </summary>
        public static void ApplySwordDamage(
            HealthHaver health, float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes,
            DamageCategory damageCategory, bool ignoreInvulnerabilityFrames,
            PixelCollider hitPixelCollider, bool ignoreDamageCaps, Gun gun,
            Projectile projectile, float overrideForce)
        {
            EtgMultiplayerPlugin plugin = Instance;
            object state = null;
            if (plugin != null && plugin.IsClient && plugin.sessionStarted && GameManager.HasInstance
                && gun.CurrentOwner != null && gun.CurrentOwner == GameManager.Instance.PrimaryPlayer)
            {
                if (!plugin.BeforeEnemyDamage(health, damage, direction, sourceName, damageTypes,
                        damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider,
                        ignoreDamageCaps, (byte)128, ref state,
                        overrideForce > 0f ? overrideForce : projectile.baseData.force))
                {
                    return;
                }
            }
            health.ApplyDamage(damage, direction, sourceName, damageTypes, damageCategory,
                ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps);
        }

        /// <summary>
        /// DoEffect receives a prefix/finalizer pair that exposes its table as tableRageSource.
        /// HandleRageEffect receives a prefix that can veto the rage effect.
        /// </summary>
        private void InstallTableRageHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(TableFlipItem), "DoEffect"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TableRageSourcePrefix)),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TableRageSourceFinalizer)));
            harmony.Patch(AccessTools.Method(typeof(TableFlipItem), "HandleRageEffect"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TableRageEffectPrefix)));
        }

        /// <summary>
        /// Records who started a table flip, and only the first time a table flips, so a chain
        /// keeps its original binding. Inside a chain the chain's origin is inherited; otherwise a
        /// flip by the local primary player becomes slot 0 with the local binding, and anything
        /// else gets slot 255.
        /// </summary>
        private void CaptureTableFlipOrigin(FlippableCover cover)
        {
            // The game never resets IsFlipped. A second Table Flip hit must not
            // replace the binding used by its first chain.
            if (cover.IsFlipped)
            {
                return;
            }
            int id = TableId(cover);
            if (tableFlipOrigins.ContainsKey(id))
            {
                return;
            }
            TableFlipOrigin origin = tableChainOrigin ?? new TableFlipOrigin { slot = 255 };
            if (!tableChainOrigin.HasValue && object.ReferenceEquals(TableNativeFlipper.GetValue(cover), GameManager.Instance.PrimaryPlayer))
            {
                origin = new TableFlipOrigin { slot = 0, binding = LocalOriginBinding() };
            }
            tableFlipOrigins[id] = origin;
        }

        /// <summary>
        /// Writes the table's recorded origin into the packet: the slot at byte 27 and the binding
        /// bytes from 28. An unknown table gets slot 255 with a default binding.
        /// </summary>
        private void WriteTableFlipOrigin(byte[] packet, int id)
        {
            TableFlipOrigin origin;
            if (!tableFlipOrigins.TryGetValue(id, out origin))
            {
                origin.slot = 255;
            }
            packet[27] = origin.slot;
            BitConverter.GetBytes(origin.binding).CopyTo(packet, 28);
        }

        /// <summary>
        /// Saves the current chain origin into __state for the finalizer. Clients skip the native
        /// flocking because the host decides chain membership. The host sets tableChainOrigin to
        /// the triggering table's origin, so that tables flipped during the chain inherit it in
        /// CaptureTableFlipOrigin.
        /// </summary>
        public static bool TableFlockingPrefix(FlippableCover table,
            out TableFlipOrigin? __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            __state = plugin != null ? plugin.tableChainOrigin : null;
            if (plugin == null || !plugin.sessionStarted)
            {
                return true;
            }
            if (plugin.IsClient)
            {
                // The host computes chain membership from its canonical cover set.
                return false;
            }
            TableFlipOrigin origin;
            if (!plugin.tableFlipOrigins.TryGetValue(TableId(table), out origin))
            {
                origin.slot = 255;
            }
            plugin.tableChainOrigin = origin;
            return true;
        }

        /// <summary>
        /// Harmony finalizers run even when the prefix skipped the original or it threw, so the
        /// outer chain origin is always restored.
        /// </summary>
        public static void TableFlockingFinalizer(TableFlipOrigin? __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.tableChainOrigin = __state;
            }
        }

        /// <summary>
        /// Same save/restore pattern: the previous rage source goes into __state and the finalizer
        /// puts it back after DoEffect, so nested calls see their own table.
        /// </summary>
        public static void TableRageSourcePrefix(FlippableCover obj, out FlippableCover __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            __state = plugin != null ? plugin.tableRageSource : null;
            if (plugin != null)
            {
                plugin.tableRageSource = obj;
            }
        }

        public static void TableRageSourceFinalizer(FlippableCover __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.tableRageSource = __state;
            }
        }

        /// <summary>
        /// In a session, the rage effect runs only when the item belongs to the local primary
        /// player and the source table's recorded origin names this machine's slot. The binding
        /// must also still equal the current local binding. Every other case is skipped.
        /// </summary>
        public static bool TableRageEffectPrefix(TableFlipItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
            {
                return true;
            }
            TableFlipOrigin origin;
            if (__instance.Owner == GameManager.Instance.PrimaryPlayer
                && plugin.tableFlipOrigins.TryGetValue(TableId(plugin.tableRageSource), out origin)
                && origin.slot == (plugin.IsClient ? plugin.mySlot : (byte)0))
            {
                return origin.binding == plugin.LocalOriginBinding();
            }
            return false;
        }

        private void InstallTalkingGunHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(TalkingGunModifier), "DoAmbientTalk"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TalkingGunAmbientPrefix)),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TalkingGunAmbientPostfix)));
            harmony.Patch(AccessTools.Method(typeof(TextBoxManager), nameof(TextBoxManager.ShowTextBox)),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TalkingGunTextPostfix)));
            foreach (string name in new[] { "OnDisable", "HandleDropped", "OnDestroy" })
            {
                harmony.Patch(AccessTools.Method(typeof(TalkingGunModifier), name),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(TalkingGunStoppedPostfix)));
            }
        }

        /// <summary>
        /// The prefix and postfix bracket DoAmbientTalk in a static field, so the ShowTextBox
        /// postfix can tell when a text box was opened by this gun's ambient talk.
        /// </summary>
        public static void TalkingGunAmbientPrefix(TalkingGunModifier __instance)
        {
            talkingGunSpeaker = __instance;
        }

        public static void TalkingGunAmbientPostfix()
        {
            talkingGunSpeaker = null;
        }

        /// <summary>
        /// Records the speech only when the box is attached to the speaker's talk point and the gun
        /// is pickup 338. The gun must also be held in either hand of the local primary player,
        /// with the box actually shown. Each accepted line gets a fresh instance number and is
        /// keyed by gun, replacing any earlier line.
        /// </summary>
        public static void TalkingGunTextPostfix(Vector3 worldPosition, Transform parent, string text)
        {
            EtgMultiplayerPlugin plugin = Instance;
            TalkingGunModifier modifier = talkingGunSpeaker;
            if (plugin == null || !plugin.sessionStarted || modifier == null
                || parent != modifier.talkPoint || !plugin.LocalVitalsReady())
            {
                return;
            }
            Gun gun = modifier.GetComponent<Gun>();
            PlayerController owner = GameManager.Instance.PrimaryPlayer;
            if (gun.PickupObjectId != 338 || gun.CurrentOwner != owner
                || (owner.CurrentGun != gun && owner.CurrentSecondaryGun != gun)
                || !TextBoxManager.HasTextBox(parent))
            {
                return;
            }
            // The manager's private box dictionary is read through reflection to get the
            // GameObject of the box that was just created.
            Dictionary<Transform, GameObject> boxes =
                (Dictionary<Transform, GameObject>)talkingGunBoxesField.GetValue(null);
            TalkingGunSource source = new TalkingGunSource
            {
                Modifier = modifier,
                Box = boxes[parent],
                Instance = ++plugin.talkingGunInstance,
                Text = text,
                BoxOffset = parent.InverseTransformPoint(worldPosition)
            };
            plugin.talkingGunSources[gun] = source;
        }

        /// <summary>
        /// Runs when the modifier is disabled, dropped or destroyed. Removing the entry makes the
        /// next sample report the hand as silent.
        /// </summary>
        public static void TalkingGunStoppedPostfix(TalkingGunModifier __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.talkingGunSources.Remove(__instance.GetComponent<Gun>());
            }
        }

        /// <summary>
        /// Builds one frame per hand. Flags bit 4 marks the secondary hand, bit 1 a live speech
        /// source, and bit 2 a visible text box. Nothing is sent for a hand until it first has
        /// speech. Afterwards, changes in flags, instance or equipment revision are sent at once,
        /// and unchanged frames repeat every 0.05 s while speaking and every 1 s while silent.
        /// </summary>
        private void SampleTalkingGunHand(PlayerController owner, int hand)
        {
            Gun gun = owner == null ? null : hand == 0 ? owner.CurrentGun : owner.CurrentSecondaryGun;
            TalkingGunWire.Frame frame = new TalkingGunWire.Frame
            {
                Slot = IsClient ? mySlot : (byte)0,
                Flags = hand == 0 ? (byte)0 : (byte)4,
                EquipmentRevision = localEquipmentRevision
            };
            TalkingGunSource source;
            if (gun != null && talkingGunSources.TryGetValue(gun, out source)
                && source.Box != null && source.Modifier.talkPoint.gameObject.activeInHierarchy)
            {
                frame.Flags |= 1;
                if (TextBoxManager.HasTextBox(source.Modifier.talkPoint))
                {
                    frame.Flags |= 2;
                }
                frame.Instance = source.Instance;
                frame.Text = source.Text;
                frame.BoxOffset = source.BoxOffset;
                // The talk point is stored relative to the gun, so receivers can place it on their
                // copy of the gun.
                frame.Position = gun.transform.InverseTransformPoint(source.Modifier.talkPoint.position);
            }
            if (!talkingGunSent[hand] && (frame.Flags & 1) == 0)
            {
                return;
            }
            TalkingGunWire.Frame previous = talkingGunLastSent[hand];
            // Text, offsets and position are not compared, so changes to them are carried only by
            // the next timed resend.
            bool unchanged = talkingGunSent[hand] && previous.Flags == frame.Flags
                && previous.Instance == frame.Instance
                && previous.EquipmentRevision == frame.EquipmentRevision;
            if (unchanged && Time.unscaledTime < talkingGunNextSample[hand])
            {
                return;
            }
            // One sequence counter is shared by both hands, so receivers can order all talking-gun
            // frames from this sender.
            frame.Sequence = ++talkingGunSequence;
            byte[] packet = TalkingGunWire.Encode(frame, WireRevision);
            if (IsClient)
            {
                SendWorldPacket(packet, manualPeer);
            }
            else
            {
                BroadcastWorldPacket(packet);
            }
            talkingGunLastSent[hand] = frame;
            talkingGunSent[hand] = true;
            talkingGunNextSample[hand] = Time.unscaledTime
                + ((frame.Flags & 1) != 0 ? 0.05f : 1f);
        }
    }
}
