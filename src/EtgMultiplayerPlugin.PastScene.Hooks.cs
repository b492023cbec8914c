/*
 * Harmony hook bodies and helpers that let a hosting player run the game's past scenes while
 * clients mirror them. On the host, prefixes and postfixes register scene controllers, their named
 * child objects and spawned effects into identity-keyed maps. They also publish PastSceneWire
 * frames through PublishPastScene, which stamps the floor and sequence, encodes, and either
 * broadcasts control packets at once or stores them as the latest state per id. On clients, the
 * same hooks skip local scene directors, stop coroutines and disable talkers, so the scene only
 * advances from host frames, and dying bodies are hidden and retained until released. Registration
 * sets pastSceneActive, which gates many of the publishing hooks, and ids for renderers, texts and
 * instances all come from the shared pastSceneNextId counter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Outside a session it returns true so the death runs normally; a client returns false so
        /// the local death logic is skipped. The host returns true after recording the body and
        /// harvesting the GameObject prefabs this controller can spawn, so PastSceneSpawnPostfix
        /// can register their instances later.
        /// </summary>
        public static bool PastSceneDeathPrefix(Component __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
                return true;
            if (plugin.IsClient)
                return false;
            plugin.pastSceneActive = true;
            var actor = __instance.GetComponent<AIActor>();
            int actorId = 0;
            // Only actors known to TryFindEnemyActor get a body entry; otherwise the log shows "-"
            // for the id.
            bool tracked = actor != null && plugin.TryFindEnemyActor(actor, out actorId);
            plugin.LogBoth("PAST-DEATH-PREFIX type=" + __instance.GetType().Name
                + " actor=" + (actor != null ? 1 : 0)
                + " id=" + (tracked ? actorId.ToString() : "-")
                + " floor=" + plugin.hostFloorCounter);
            if (tracked)
            {
                // A later death for the same id replaces the earlier entry.
                plugin.pastSceneBodies[actorId] = new PastSceneBody { Actor = actor, Root = actor.gameObject };
                plugin.RegisterPastSceneObject(actor.gameObject, "body/" + actorId);
            }
            var type = __instance.GetType();
            // Reflection runs once per concrete controller type; only public instance fields are
            // cached and scanned.
            if (!PastSceneDeathFields.TryGetValue(type, out var fields))
                PastSceneDeathFields[type] = fields = type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (var field in fields)
            {
                var value = field.GetValue(__instance);
                var gameObject = value as GameObject;
                if (gameObject != null)
                    plugin.pastSceneVfxPrefabs.Add(gameObject);
                // IList covers both arrays and List fields; items that are not GameObjects are
                // skipped.
                if (value is IList values)
                    foreach (var item in values)
                    {
                        gameObject = item as GameObject;
                        if (gameObject != null)
                            plugin.pastSceneVfxPrefabs.Add(gameObject);
                    }
            }
            // The lich's drag effect holds its own prefab one component deeper, which the field
            // scan above cannot reach, so it is added explicitly.
            if (__instance is LichDeathController lich && lich.HellDragVFX != null)
            {
                var hell = lich.HellDragVFX.GetComponent<HellDraggerArbitrary>();
                if (hell != null && hell.HellDragVFX != null)
                    plugin.pastSceneVfxPrefabs.Add(hell.HellDragVFX);
            }
            return true;
        }

        /// <summary>
        /// Both sides register the controller. The host lets the original coroutine run, while a
        /// client swaps in an empty enumerator and returns false, so no local director drives the
        /// scene.
        /// </summary>
        public static bool PastSceneStartPrefix(Component __instance, ref IEnumerator __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
                return true;
            plugin.RegisterPastSceneController(__instance);
            if (!plugin.IsClient)
                return true;
            __result = PastSceneNoLocalDirector();
            return false;
        }

        /// <summary>
        /// Same as PastSceneStartPrefix, except the original is simply skipped on clients instead
        /// of being given a replacement result.
        /// </summary>
        public static bool PastSceneRobotStartPrefix(RobotPastController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
                return true;
            plugin.RegisterPastSceneController(__instance);
            return !plugin.IsClient;
        }

        /// <summary>
        /// Registration only; the original always runs on both sides.
        /// </summary>
        public static void PastSceneBulletStartPrefix(BulletPastRoomController __instance)
        {
            var plugin = Instance;
            if (plugin != null && plugin.sessionStarted)
                plugin.RegisterPastSceneController(__instance);
        }

        /// <summary>
        /// A client lets the director call through only while pastSceneApplyingControl is set, so
        /// it runs only when applying host control; otherwise it always runs.
        /// </summary>
        public static bool PastSceneClientDirectorPrefix()
        {
            var plugin = Instance;
            return plugin == null || !plugin.sessionStarted
                || !plugin.IsClient || plugin.pastSceneApplyingControl;
        }

        /// <summary>
        /// On a client during an active past scene, the original update is always skipped. The two
        /// particle refreshes are still done by hand unless the game is paused, loading, or the fog
        /// has no particle system.
        /// </summary>
        public static bool PastSceneFogUpdatePrefix(DimensionFogController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted
                || !plugin.pastSceneActive)
                return true;
            if (__instance != null
                && GameManager.HasInstance && !GameManager.Instance.IsPaused
                && !GameManager.Instance.IsLoadingLevel
                && __instance.particleSystem != null)
            {
                __instance.UpdateParticleSystem();
                __instance.UpdateBitsParticleSystem();
            }
            return false;
        }

        /// <summary>
        /// Host-only; publishes kind 16, id 7 with the flag first. ArkSceneNebulaInactivePostfix
        /// uses the same id, so whichever control is published last replaces the other in
        /// pastSceneControls.
        /// </summary>
        public static void PastSceneWorldPostfix(bool value)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting
                || !plugin.sessionStarted || !plugin.pastSceneActive) return;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 16, Id = 7,
                Values = new[] { value ? 1f : 0f, 0f }
            }, true);
        }

        /// <summary>
        /// Sends the room's base position and dimensions followed by the flag, e.g. a room at
        /// (10,20) sized 30×40 with value true gives {10,20,30,40,1}. It returns early when the
        /// actor has no parent room.
        /// </summary>
        public static void PastScenePitTilesPostfix(MegalichIntroDoer __instance, bool value)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting
                || !plugin.sessionStarted || !plugin.pastSceneActive
                || __instance.aiActor.ParentRoom == null) return;
            var room = __instance.aiActor.ParentRoom;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 18, Id = 9,
                Values = new[] {
                    room.area.basePosition.x, room.area.basePosition.y,
                    room.area.dimensions.x, room.area.dimensions.y,
                    value ? 1f : 0f
                }
            }, true);
        }

        /// <summary>
        /// Finishes on its first MoveNext, so the replaced coroutine ends at once.
        /// </summary>
        private static IEnumerator PastSceneNoLocalDirector() { yield break; }

        /// <summary>
        /// Adds the pickup VFX to the harvested prefabs, so spawned copies of it are registered by
        /// PastSceneSpawnPostfix like death effects.
        /// </summary>
        private void BeginArkScene(ArkController controller)
        {
            RegisterPastSceneController(controller);
            pastSceneVfxPrefabs.Add(ResourceCache.Acquire("Global VFX/VFX_Item_Pickup") as GameObject);
        }

        /// <summary>
        /// Gated on pastSceneArk rather than pastSceneActive; puts 0 in the first slot and the
        /// destroy flag in the second.
        /// </summary>
        public static void ArkSceneNebulaInactivePostfix(bool destroy)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.hosting || !plugin.sessionStarted || plugin.IsClient || plugin.pastSceneArk == null) return;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 16, Id = 7,
                Values = new[] { 0f, destroy ? 1f : 0f }
            }, true);
        }

        /// <summary>
        /// Only the two named completion panels are captured, along with a source string built from
        /// the prefab name.
        /// </summary>
        public static void PastSceneCompletePanelPostfix(GameObject prefab, dfControl __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.hosting || plugin.IsClient
                || !plugin.sessionStarted || !plugin.pastSceneActive)
                return;
            if (prefab.name != "PastGameCompletePanel" && prefab.name != "StandardGameCompletePanel") return;
            plugin.hostPastCompletePanel = (dfPanel)__result;
            plugin.hostPastCompletePanelSource = "complete/" + prefab.name;
        }

        /// <summary>
        /// Idempotent per controller. The identity is the type name plus the transform path from
        /// the scene root, and a bullet room uses "BulletPastRoomController/" plus its
        /// RoomIdentifier instead, so the string does not depend on where that room sits in the
        /// hierarchy.
        /// </summary>
        private void RegisterPastSceneController(Component controller)
        {
            if (pastSceneControllers.ContainsKey(controller)) return;
            string identity = controller.GetType().Name + "/"
                + BossChildPath(controller.transform, controller.transform.root);
            var bulletController = controller as BulletPastRoomController;
            if (bulletController != null)
                identity = "BulletPastRoomController/" + bulletController.RoomIdentifier;
            pastSceneControllers[controller] = identity;
            // Maps identity to the local component, so a host identity string resolves to the
            // matching object on this machine.
            localPastSceneTargets[identity] = controller;
            pastSceneActive = true;
            if (controller is ArkController) pastSceneArk = controller as ArkController;
            if (controller is PilotPastController) pastSceneIsPilot = true;
            CollectPastSceneController(controller, identity);
            // On a client the controller's coroutines are stopped, and the pilot's m_pilot and
            // m_coop fields are set directly (m_coop only in two-player co-op, else null). All
            // talkers below it, including inactive ones, are stopped and disabled, and the ark's
            // chest and lid outlines are removed.
            if (IsClient)
            {
                var local = controller as MonoBehaviour;
                local.StopAllCoroutines();
                var pilot = controller as PilotPastController;
                if (pilot != null)
                {
                    pilot.m_pilot = GameManager.Instance.PrimaryPlayer;
                    pilot.m_coop = GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER
                        ? GameManager.Instance.SecondaryPlayer : null;
                }
                foreach (var talker in controller.GetComponentsInChildren<TalkDoerLite>(true))
                {
                    ((MonoBehaviour)talker).StopAllCoroutines();
                    talker.enabled = false;
                }
                var ark = controller as ArkController;
                if (ark != null)
                {
                    SpriteOutlineManager.RemoveOutlineFromSprite(ark.sprite, false);
                    SpriteOutlineManager.RemoveOutlineFromSprite(ark.LidAnimator.sprite, false);
                }
            }
        }

        /// <summary>
        /// Looks up a fixed list of field names per controller type once and caches the FieldInfo
        /// array; types not listed get an empty array. Names that PastSceneField does not resolve
        /// leave null entries, which the loop below skips.
        /// </summary>
        private void CollectPastSceneController(Component controller, string identity)
        {
            var type = controller.GetType();
            if (!PastSceneControllerFields.TryGetValue(type, out var fields))
            {
                string[] names;
                if (controller is PilotPastController)
                    names = new[] { "FriendTalker", "HegemonyShip", "AdditionalHegemonyShips", "FloatingCrap", "TheRock", "Quad" };
                else if (controller is PastLabMarineController)
                    names = new[] { "LeftRedMarine", "LeftGreenMarine", "RightRedMarine", "RightGreenMarine", "AreaDoor", "CellDoor", "VictoryTalkDoer", "TerrorPortal" };
                else if (controller is RobotPastController)
                    names = new[] { "WelcomeBot", "EmperorBot", "EmperorSprite" };
                else if (controller is BulletPastRoomController)
                    names = new[] { "AgunimPreDeathTalker", "AgunimPostDeathTalker", "AgunimFloorChunk", "ThroneRoomDoor", "ThroneRoomDoorTrigger", "EntranceWarp", "ExitWarp" };
                else if (controller is ArkController)
                    names = new[] { "LidAnimator", "ChestAnimator", "PoofAnimator", "LightSpriteBeam", "HellCrackSprite" };
                else
                    names = new string[0];
                fields = new System.Reflection.FieldInfo[names.Length];
                for (int i = 0; i < names.Length; i++)
                    fields[i] = PastSceneField(type, names[i]);
                PastSceneControllerFields[type] = fields;
            }
            // The ark object is registered under the controller identity, and each parallax
            // transform under "/parallax/<index>". Only the host registers the held gun.
            var ark = controller as ArkController;
            if (ark != null)
            {
                RegisterPastSceneObject(ark.gameObject, identity);
                for (int i = 0; i < ark.ParallaxTransforms.Count; i++)
                    RegisterPastSceneValue(ark.ParallaxTransforms[i], identity + "/parallax/" + i);
                if (!IsClient)
                {
                    var gun = ark.m_heldPastGun;
                    if (gun != null)
                        RegisterPastSceneObject(gun.gameObject, identity + "/held-gun");
                }
            }
            // Each field value is registered under identity + "/" + field name; arrays are split
            // by index, e.g. element 2 of AdditionalHegemonyShips becomes
            // ".../AdditionalHegemonyShips/2".
            foreach (var field in fields)
            {
                if (field == null) continue;
                var value = field.GetValue(controller);
                string valueId = identity + "/" + field.Name;
                var array = value as Array;
                if (array != null)
                {
                    for (int i = 0; i < array.Length; i++)
                        RegisterPastSceneValue(array.GetValue(i), valueId + "/" + i);
                }
                else
                    RegisterPastSceneValue(value, valueId);
            }
            // Host-only; the robot dictionary is walked non-generically and each value is
            // registered under "/robot/" plus its key.
            var robot = controller as RobotPastController;
            if (robot != null && !IsClient)
            {
                System.Collections.IDictionary robots = robot.m_extantRobots;
                foreach (System.Collections.DictionaryEntry entry in robots)
                    RegisterPastSceneValue(entry.Value, identity + "/robot/" + entry.Key);
            }
        }

        /// <summary>
        /// Accepts a Component or a GameObject; any other value, or null, registers nothing.
        /// sameTarget is true when this identity already maps to this very component, so a client
        /// stops and disables a talker only the first time it is bound or when the binding changes.
        /// </summary>
        private void RegisterPastSceneValue(object value, string identity)
        {
            var component = value as Component;
            var gameObject = component != null
                ? component.gameObject : value as GameObject;
            if (gameObject == null) return;
            Component replacedTarget;
            bool sameTarget = localPastSceneTargets.TryGetValue(identity, out replacedTarget)
                && replacedTarget == component;
            if (component != null)
                localPastSceneTargets[identity] = component;
            RegisterPastSceneObject(gameObject, identity);
            if (IsClient && !sameTarget && component is TalkDoerLite)
            {
                var talker = component as MonoBehaviour;
                talker.StopAllCoroutines();
                talker.enabled = false;
            }
        }

        /// <summary>
        /// Returns a stable id per identity string. The first call for a string takes the next
        /// shared counter value and later calls return the same number, so these ids never collide
        /// with renderer or text ids.
        /// </summary>
        private uint PastSceneId(string identity)
        {
            uint value;
            if (!pastSceneIds.TryGetValue(identity, out value))
                pastSceneIds[identity] = value = ++pastSceneNextId;
            return value;
        }

        /// <summary>
        /// On the host, rescans of the same root are throttled to one per 0.5 s of unscaled time;
        /// e.g. a root scanned at 10.0 is ignored until 10.5. Only renderers whose GameObject also
        /// has a ParticleSystem or MeshFilter are taken.
        /// </summary>
        private void RegisterPastSceneObject(GameObject root, string identity)
        {
            if (root == null) return;
            if (!IsClient)
            {
                float now = Time.unscaledTime, nextScan;
                if (pastSceneRootScans.TryGetValue(root, out nextScan) && now < nextScan)
                    return;
                pastSceneRootScans[root] = now + 0.5f;
            }
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || (r.GetComponent<ParticleSystem>() == null && r.GetComponent<MeshFilter>() == null)) continue;
                // The child identity appends the renderer's path below the root to the given
                // identity.
                string child = identity + "/" + BossChildPath(r.transform, root.transform);
                // A client keeps the latest renderer per child identity, and for ark renderers
                // remembers each one's enabled state the first time it is seen.
                if (IsClient)
                {
                    localPastSceneSources[child] = r;
                    if (identity.StartsWith("ArkController/", StringComparison.Ordinal) && !localArkSceneRenderers.ContainsKey(r))
                        localArkSceneRenderers[r] = r.enabled;
                }
                else if (!hostPastSceneSources.ContainsKey(r))
                    hostPastSceneSources[r] = new PastSceneSource { Renderer = r, Id = ++pastSceneNextId, Identity = child,
                        CacheMeshSnapshots = true,
                        IsRogueBeam = child != null && child.StartsWith("rogue-beam/", StringComparison.Ordinal) };
            }
        }

        /// <summary>
        /// Counts calls and non-null beams. Each beam instance gets a short stable id through
        /// PastSceneId keyed on its instance id, and the gun is registered by its path relative to
        /// the ship.
        /// </summary>
        public static void PastSceneRogueBeamPostfix(BossFinalRogueLaserGun __instance)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted || !plugin.pastSceneActive) return;
            plugin.pastBeamCalls++;
            var beam = __instance.m_laserBeam;
            if (beam != null)
            {
                plugin.pastBeamNonNull++;
                plugin.RegisterPastSceneObject(beam.gameObject, "rogue-beam/"
                    + plugin.PastSceneId("rogue-beam-instance/" + beam.GetInstanceID()));
            }
            plugin.RegisterPastSceneObject(__instance.gameObject, "rogue-gun/"
                + BossChildPath(__instance.transform, __instance.ship.transform));
        }

        /// <summary>
        /// Host-only: keeps the clockhair reference and registers its renderers under "Clockhair".
        /// </summary>
        public static void PastSceneClockStartPrefix(ClockhairController __instance)
        {
            var plugin = Instance;
            if (plugin != null && plugin.sessionStarted && !plugin.IsClient && plugin.pastSceneActive)
            {
                plugin.hostPastClockhair = __instance;
                plugin.RegisterPastSceneObject(__instance.gameObject, "Clockhair");
            }
        }

        public static void PastSceneTerminatorPostfix(TerminatorPanelController __instance)
        {
            var plugin = Instance;
            if (plugin != null && plugin.sessionStarted && !plugin.IsClient && plugin.pastSceneActive)
                plugin.hostPastTerminator = __instance;
        }

        /// <summary>
        /// Only instances of prefabs harvested into pastSceneVfxPrefabs are registered, each under
        /// "death-effect/" plus a PastSceneId keyed on the instance id. This is not gated on
        /// pastSceneActive.
        /// </summary>
        public static void PastSceneSpawnPostfix(GameObject prefab, GameObject __result)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted
                || __result == null || !plugin.pastSceneVfxPrefabs.Contains(prefab))
                return;
            plugin.RegisterPastSceneObject(__result, "death-effect/"
                + plugin.PastSceneId("effect-instance/" + __result.GetInstanceID()));
        }

        /// <summary>
        /// Reuses the spawn path with the effect treated as the prefab.
        /// </summary>
        public static void PastSceneActorEffectPostfix(GameObject effect, GameObject __result)
        {
            if (__result != null)
                PastSceneSpawnPostfix(effect, __result);
        }

        /// <summary>
        /// Client-only. An actor counts as dying if it has any component whose type name is in
        /// PastSceneDeathTypes. It is then hidden, its colliders are disabled and its object
        /// deactivated but not destroyed, and the method returns true.
        /// </summary>
        private bool TryRetainPastSceneTerminal(int id, AIActor actor)
        {
            if (!IsClient || actor == null) return false;
            bool dying = false;
            foreach (string type in PastSceneDeathTypes)
                if (actor.GetComponent(type) != null)
                {
                    dying = true;
                    break;
                }
            if (!dying) return false;
            pastSceneActive = true;
            // The GameObject instance id is the token that pairs Begin here with Dispose in
            // ReleasePastSceneBody.
            int token = actor.gameObject.GetInstanceID();
            retiringVisuals.Begin(token, Time.unscaledTime);
            pastSceneBodies[id] = new PastSceneBody { Actor = actor, Root = actor.gameObject, Token = token };
            foreach (var renderer in actor.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (var rigidbody in actor.GetComponentsInChildren<SpeculativeRigidbody>(true))
                rigidbody.enabled = false;
            actor.gameObject.SetActive(false);
            // If the host already ended this id before the body was retained, it is released right
            // away.
            if (pastSceneEndedBodies.Contains(id))
                ReleasePastSceneBody(id, RetiringVisualReason.ClipDone);
            return true;
        }

        /// <summary>
        /// Unknown ids are a no-op. The entry is always removed, but only a client disposes the
        /// retiring visual and destroys the retained root.
        /// </summary>
        private void ReleasePastSceneBody(int id, RetiringVisualReason reason)
        {
            PastSceneBody body;
            if (!pastSceneBodies.TryGetValue(id, out body)) return;
            pastSceneBodies.Remove(id);
            if (IsClient)
            {
                retiringVisuals.Dispose(body.Token, reason, Time.unscaledTime);
                if (body.Root != null)
                    UnityEngine.Object.Destroy(body.Root);
            }
        }

        /// <summary>
        /// Primary player only; sends the position with -1 as the third value.
        /// PastSceneSpinfallPostfix shares kind 6, id 5 and puts its delay there, so the later
        /// control replaces the earlier one.
        /// </summary>
        public static void PastSceneWarpPostfix(PlayerController __instance)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting
                || !plugin.sessionStarted || !plugin.pastSceneActive
                || !__instance.IsPrimaryPlayer) return;
            var p = __instance.transform.position;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 6, Id = 5,
                Values = new[] { p.x, p.y, -1f }
            }, true);
        }

        public static void PastSceneSpinfallPostfix(PlayerController __instance, float invisibleDelay)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting
                || !plugin.sessionStarted || !plugin.pastSceneActive
                || !__instance.IsPrimaryPlayer) return;
            var p = __instance.transform.position;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 6, Id = 5,
                Values = new[] { p.x, p.y, invisibleDelay }
            }, true);
        }

        /// <summary>
        /// The Source string matches the bullet-room identity built in RegisterPastSceneController.
        /// It returns early when there is no floor chunk.
        /// </summary>
        public static void PastSceneFloorBreakPostfix(BulletPastRoomController __instance)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting
                || !plugin.sessionStarted || __instance.AgunimFloorChunk == null) return;
            var p = __instance.m_agunimFloorBasePosition;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 7, Id = 6,
                Source = "BulletPastRoomController/" + __instance.RoomIdentifier,
                Values = new float[] { p.x, p.y }
            }, true);
        }

        /// <summary>
        /// Uses the same bullet-room Source format as the floor break; there is no pastSceneActive
        /// check.
        /// </summary>
        public static void PastSceneBulletRoomBClearedPostfix(BulletPastRoomController __instance)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting
                || !plugin.sessionStarted || __instance == null) return;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 12, Id = 11,
                Source = "BulletPastRoomController/" + __instance.RoomIdentifier,
                Values = new[] { 1f, 0f }
            }, true);
        }

        /// <summary>
        /// On a client the original pitfall handling is always skipped and only a fade to black is
        /// played; the host and non-session cases run it.
        /// </summary>
        public static bool PastSceneBulletGunonPitfallPrefix(BulletPastRoomController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient)
                return true;
            if (Pixelator.HasInstance)
                Pixelator.Instance.FadeToBlack(1.5f, true, 0f);
            return false;
        }

        /// <summary>
        /// Each parent transform gets one id from the shared counter on first use. The latest frame
        /// per parent is kept so PastSceneClearTextPrefix can resend it hidden. Values carry the
        /// xyz position and duration, Source carries the audio tag.
        /// </summary>
        public static void PastSceneTextPrefix(Vector3 worldPosition, Transform parent,
            float duration, string text, string audioTag)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting
                || !plugin.sessionStarted || !plugin.pastSceneActive
                || parent == null) return;
            uint id;
            if (!plugin.hostPastSceneTextIds.TryGetValue(parent, out id))
                plugin.hostPastSceneTextIds[parent] = id = ++plugin.pastSceneNextId;
            var frame = new PastSceneWire.Frame {
                Kind = 5, Id = id, Visible = true,
                Values = new[] { worldPosition.x, worldPosition.y, worldPosition.z, duration },
                Source = audioTag, Text = text
            };
            plugin.hostPastSceneTexts[parent] = frame;
            plugin.PublishPastScene(frame, true);
        }

        /// <summary>
        /// Resends the stored frame for this parent with Visible false; nothing is sent if no text
        /// was shown for it.
        /// </summary>
        public static void PastSceneClearTextPrefix(Transform parent)
        {
            var plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || parent == null)
                return;
            PastSceneWire.Frame frame;
            if (!plugin.hostPastSceneTexts.TryGetValue(parent, out frame))
                return;
            frame.Visible = false;
            plugin.PublishPastScene(frame, true);
        }

        /// <summary>
        /// The host first asks OnSequentialPastCreditsIntercept and, if told to, substitutes its
        /// continuation. Otherwise it marks boss music stopped as a victory ending, resets
        /// bossMusicNextSendAt to 0, and starts the settlement watchdog at most once while
        /// hostEndingWatchdogActive stays set. A client in an active past scene gets the empty
        /// coroutine.
        /// </summary>
        public static bool PastSceneCreditsPrefix(ref IEnumerator __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (!plugin.IsClient)
            {
                bool sequential = false;
                IEnumerator continuation = null;
                plugin.OnSequentialPastCreditsIntercept(ref sequential, ref continuation);
                if (sequential)
                {
                    __result = continuation;
                    return false;
                }
                if (plugin.bossMusicPlaying)
                {
                    plugin.bossMusicPlaying = false;
                    plugin.bossMusicTrack = "";
                    plugin.bossMusicVictoryEnding = true;
                    plugin.bossMusicStops++;
                    plugin.bossMusicNextSendAt = 0f;
                }
                if (!plugin.hostEndingWatchdogActive)
                {
                    plugin.hostEndingWatchdogActive = true;
                    plugin.StartCoroutine(plugin.HostEndingSettlementWatchdogCR(
                        plugin.hostFloorCounter, plugin.sessionEpoch));
                }
                return true;
            }
            if (!plugin.pastSceneActive) return true;
            __result = PastSceneNoLocalDirector();
            return false;
        }

        /// <summary>
        /// Ignored during a coordinated restart. A client restarts only while applying host
        /// control. The host publishes kind 8, id 4 with a leading 1, the gun-game flag, challenge
        /// mode, boss-rush flag and meta count, plus the last player prefab name or "", then
        /// restarts locally.
        /// </summary>
        public static bool PastSceneRestartPrefix(QuickRestartOptions options)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.pastSceneActive || plugin.coordinatedRestart)
                return true;
            if (plugin.IsClient)
                return plugin.pastSceneApplyingControl;
            plugin.PublishPastScene(new PastSceneWire.Frame {
                Kind = 8, Id = 4,
                Values = new[] { 1f,
                    options.GunGame ? 1f : 0f, (float)options.ChallengeMode,
                    options.BossRush ? 1f : 0f, options.NumMetas },
                Text = GameManager.LastUsedPlayerPrefab != null
                    ? GameManager.LastUsedPlayerPrefab.name : "",
            }, true);
            return true;
        }

        /// <summary>
        /// Per-id PastSceneSource state, created on first use, decides whether this sample is
        /// published at this time.
        /// </summary>
        private void PublishPastSceneSample(PastSceneWire.Frame frame, bool control)
        {
            PastSceneSource state;
            if (!pastSceneSampleStates.TryGetValue(frame.Id, out state))
                pastSceneSampleStates[frame.Id] = state = new PastSceneSource();
            float now = Time.unscaledTime;
            if (!state.ShouldPublishSample(frame, now)) return;
            PublishPastScene(frame, control);
        }

        /// <summary>
        /// Kind 10 drops any stored latest state and send tracking for its id before publishing.
        /// Floor is cast to ushort, so a counter above 65535 wraps, and every publish takes the
        /// next sequence number.
        /// </summary>
        private byte[][] PublishPastScene(PastSceneWire.Frame frame, bool control)
        {
            if (frame.Kind == 10)
            {
                pastSceneLatestStates.Remove(frame.Id);
                pastSceneSends.Remove(frame.Id);
            }
            frame.Floor = (ushort)hostFloorCounter;
            frame.Sequence = ++pastSceneSequence;
            // Encode may return several packets; all of them share one sequence number.
            var packets = PastSceneWire.Encode(frame, WireRevision);
            if (frame.Source != null && frame.Source.StartsWith("body/", StringComparison.Ordinal))
                pastBodyPackets += packets.Length;
            // Control frames are kept per id, each replacing the previous. Control kinds are
            // broadcast now and counted per accepted packet; other kinds only replace the stored
            // latest state.
            if (control) pastSceneControls[frame.Id] = packets;
            if (PastSceneWire.IsControl(frame.Kind))
            {
                foreach (var p in packets)
                    if (BroadcastWorldPacket(p)) pastSceneSent++;
            }
            else pastSceneLatestStates[frame.Id] = packets;
            return packets;
        }

        /// <summary>
        /// Rogue beams use the frame check and other renderers the sample check.
        /// </summary>
        private void PublishPastSceneRenderer(PastSceneSource source,
            PastSceneWire.Frame frame, float now)
        {
            bool publish = source.IsRogueBeam
                ? source.ShouldPublishFrame(frame, now)
                : source.ShouldPublishSample(frame, now);
            if (!publish) return;
            // A refresh with a cached mesh snapshot reuses those packets without encoding again.
            // When no send is pending for the id, the sequence is restamped at most every 8 s;
            // e.g. cached at 20, a refresh at 25 reuses the old sequence, while one at 28 gets a
            // new sequence and the next keyframe moves to 36.
            if (source.LastPublishWasRefresh && source.CachedPackets != null)
            {
                if (!pastSceneSends.ContainsKey(frame.Id))
                {
                    if (now >= source.NextMeshKeyframeAt)
                    {
                        source.CachedPackets = PastSceneWire.WithSequence(
                            source.CachedPackets, ++pastSceneSequence);
                        source.NextMeshKeyframeAt = now + 8f;
                    }
                    pastSceneLatestStates[frame.Id] = source.CachedPackets;
                }
                return;
            }
            var packets = PublishPastScene(frame, false);
            // Only kind 2 frames from caching, non-beam sources are kept as a snapshot; any other
            // publish clears the cache.
            if (source.CacheMeshSnapshots && frame.Kind == 2
                && !source.IsRogueBeam)
            {
                source.CachedPackets = packets;
                source.NextMeshKeyframeAt = now + 8f;
            }
            else
                source.CachedPackets = null;
        }
    }
}
