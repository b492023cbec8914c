using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public partial class EtgMultiplayerPlugin
    {
        // Tile hits, the wall counterpart of the enemy and object postfixes. A normal with a clear
        // vertical part (|y| above 0.1) is a vertical tile impact, the rest a horizontal one; the
        // receiver picks the vertical offset from the normal's sign.
        public static void CompatProjectileImpactTilePostfix(
            Projectile __instance,
            CollisionData lcr,
            bool playProjectileDeathVfx)
        {
            var plugin = Instance;
            if (plugin == null || __instance == null || lcr == null) return;
            byte flags = playProjectileDeathVfx
                ? (byte)CompatProjectileImpactVfxRules.FlagPlayProjectileDeathVfx
                : (byte)0;
            byte kind = lcr.Normal.y < -0.1f || lcr.Normal.y > 0.1f
                ? CompatProjectileImpactVfxKind.TileVertical
                : CompatProjectileImpactVfxKind.TileHorizontal;
            plugin.CaptureCompatProjectileImpactVfx(
                __instance, kind, flags, lcr.Contact, lcr.Normal);
        }

        // Pairs with EnemyViewportPrefix: puts back the outer scope the prefix parked in __state,
        // also when the patched method throws (the exception then goes on).
        public static void EnemyViewportFinalizer(object __state)
        {
            enemyViewportScope = __state as EnemyViewportScope;
        }

        // Inside a scope with a remote viewport, the gameplay viewport is the remote player's
        // screen, so a native teleport keeps to what that player sees.
        public static bool EnemyViewportQueryPrefix(
            Vector2 viewportPos,
            ViewportType viewportType,
            ref Vector2 __result)
        {
            EnemyViewportScope scope = enemyViewportScope;
            if (scope == null || !scope.hasViewport
                    || viewportType != ViewportType.Gameplay) {
                return true;
            }
            Rect bounds = scope.bounds;
            __result = new Vector2(
                bounds.xMin + viewportPos.x * bounds.width,
                bounds.yMin + viewportPos.y * bounds.height);
            return false;
        }

        // Inside a teleport scope: cells too close to the extra players in the room (those the
        // native check does not know) are rejected, and a cross-room search runs in the room under
        // the remote target. The redirected call is flagged so it is not redirected again.
        public static bool EnemyTeleportRoomPrefix(
            RoomHandler __instance,
            IntVector2? footprint,
            CellTypes? passableCellTypes,
            bool canPassOccupied,
            ref Pathfinding.CellValidator cellValidator,
            ref IntVector2? __result)
        {
            EnemyViewportScope scope = enemyViewportScope;
            if (scope == null || scope.redirecting) {
                return true;
            }
            if (scope.teleportActor != null && scope.additionalTargets != null
                    && scope.minimumDistanceSquared > 0f) {
                Pathfinding.CellValidator native = cellValidator;
                List<SpeculativeRigidbody> others = scope.additionalTargets;
                float minimum = scope.minimumDistanceSquared;
                cellValidator = cell => {
                    if (native != null && !native(cell)) {
                        return false;
                    }
                    Vector2 point = new Vector2(cell.x + 0.5f, cell.y + 0.5f);
                    foreach (SpeculativeRigidbody other in others) {
                        if (other != null
                                && (other.UnitCenter - point).sqrMagnitude < minimum) {
                            return false;
                        }
                    }
                    return true;
                };
            }
            if (scope.destination == null || scope.destination == __instance) {
                return true;
            }
            scope.redirecting = true;
            try {
                __result = scope.destination.GetRandomAvailableCell(
                    footprint, passableCellTypes, canPassOccupied, cellValidator);
            } finally {
                scope.redirecting = false;
            }
            return false;
        }

        // Keybullet's flee point and Shelleton's reposition measure from a player's CenterPosition,
        // which knows no remote player. Inside a scope with a remote viewport (the target is then a
        // remote player's body), each such read in their bodies gives that body's centre instead.
        public static IEnumerable<CodeInstruction> EnemyTeleportBodyTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions) {
                MemberInfo member = instruction.operand as MemberInfo;
                if (member != null && member.DeclaringType == typeof(GameActor)
                        && (instruction.opcode == OpCodes.Ldfld && member.Name == "CenterPosition"
                            || instruction.opcode != OpCodes.Ldfld && member.Name == "get_CenterPosition")) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(EtgMultiplayerPlugin).GetMethod(nameof(EnemyTeleportBodyCenter));
                }
                yield return instruction;
            }
        }

        public static Vector2 EnemyTeleportBodyCenter(GameActor actor)
        {
            EnemyViewportScope scope = enemyViewportScope;
            return scope != null && scope.hasViewport && scope.target != null && actor is PlayerController
                ? scope.target.UnitCenter : actor.CenterPosition;
        }

        // On the host, a teleport aimed at a remote player's body is not ready until that player's
        // screen is known: without it EnemyViewportPrefix publishes no scope and the teleport would
        // follow the host's camera and room. Every other case keeps the native answer.
        public static bool RemoteTeleportReadyPrefix(TeleportBehavior __instance, ref bool __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.LocalVitalsReady()) {
                return true;
            }
            AIActor actor = NativeBehaviorActor.GetValue(__instance) as AIActor;
            SpeculativeRigidbody target = actor == null ? null : actor.TargetRigidbody;
            Rect bounds;
            if (!plugin.IsRemoteTargetBody(target) || plugin.TryRemoteViewport(target, out bounds)) {
                return true;
            }
            __result = false;
            return false;
        }
    }
}
