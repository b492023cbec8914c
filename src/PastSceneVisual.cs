/*
 * Replays one captured scene frame as a live Unity object: a frame of Kind 3 becomes a paused
 * particle system, and any other frame becomes a mesh with a MeshFilter and MeshRenderer. The
 * constructor picks the path from the first frame. Apply is then called for each later frame to
 * push transform, sorting, materials and geometry. Dispose destroys what the instance created. A
 * static shader cache and the missing-shader lists are shared by every instance, and callers drain
 * the missing lists through the two Take methods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    // A live object replaying a captured scene frame: particles as particles,
    // geometry as a mesh.
    public sealed class PastSceneVisual : IDisposable
    {
        /// <summary>
        /// Taken from the constructing frame and never updated; it prefixes the missing-shader
        /// owner entries and every Describe line.
        /// </summary>
        public readonly string Source;

        /// <summary>
        /// Holds the renderer and the transform that Apply writes. IsAlive and Describe compare it
        /// with null, and through Unity's overloaded equality that comparison is also true once the
        /// object has been destroyed.
        /// </summary>
        private readonly GameObject root;
        private readonly Mesh mesh;
        private readonly Renderer renderer;
        /// <summary>
        /// Exactly one of mesh and system is non-null: the constructor creates the mesh only when
        /// no particle system exists.
        /// </summary>
        private readonly ParticleSystem system;
        /// <summary>
        /// Set only when a particle template is cloned; it stays inactive while the clone's scripts
        /// and children are stripped, so none of them is awakened or enabled.
        /// </summary>
        private readonly GameObject container;
        private readonly Func<string, Texture> resolve;

        public bool RogueBeamDamaging { get; private set; }
        public Mesh CurrentMesh { get { return mesh; } }
        public Transform RootTransform { get { return root == null ? null : root.transform; } }
        public bool RendererEnabled { get { return renderer != null && renderer.enabled; } }

        private static readonly SceneAssetCache<string, Shader> pastSceneShaders = new SceneAssetCache<string, Shader>();
        /// <summary>
        /// The set keeps each missing name once. The owner list below keeps duplicates, each as
        /// "Source:shader".
        /// </summary>
        private static readonly HashSet<string> missingShaders = new HashSet<string>();
        private static readonly List<string> missingShaderOwners = new List<string>();

        /// <summary>
        /// Returns the names gathered since the last call and empties the set; the order is the
        /// HashSet's enumeration order.
        /// </summary>
        public static string[] TakeMissingShaderNames()
        {
            var names = new string[missingShaders.Count];
            missingShaders.CopyTo(names);
            missingShaders.Clear();
            return names;
        }

        public static string[] TakeMissingShaderOwners()
        {
            var owners = missingShaderOwners.ToArray();
            missingShaderOwners.Clear();
            return owners;
        }

        /// <summary>
        /// Looks in the shared cache first, then ShaderCache.Acquire, then scans every loaded
        /// Shader for an exact name match, where the first match wins. A null or empty name returns
        /// null without touching the cache.
        /// </summary>
        internal static Shader FindLoadedShader(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            // Unscaled time, so the cache timestamps ignore the game's time scale.
            float now = Time.unscaledTime;
            Shader shader;
            if (pastSceneShaders.TryGet(name, now, out shader))
                return shader;

            shader = ShaderCache.Acquire(name);

            // Search both loaded and non-persisted assets.
            if (shader == null)
            {
                foreach (var candidate in Resources.FindObjectsOfTypeAll<Shader>())
                    if (candidate != null && candidate.name == name)
                    {
                        shader = candidate;
                        break;
                    }
            }

            // Records the result even when it is null, together with the lookup time.
            pastSceneShaders.Record(name, shader, now);
            return shader;
        }

        /// <summary>
        /// Resets all static shader state, including missing names that were not yet drained.
        /// </summary>
        internal static void ClearShaderCache()
        {
            pastSceneShaders.Clear();
            missingShaders.Clear();
            missingShaderOwners.Clear();
        }

        public bool IsAlive()
        {
            return root != null;
        }

        /// <summary>
        /// Parallel to shaders, with the same length as the last applied frame's material list. A
        /// slot stays null while its shader cannot be found, and each Apply retries it.
        /// </summary>
        private Material[] materials = new Material[0];
        // Shader names of the current materials, kept in step with them.
        private string[] shaders = new string[0];

        /// <summary>
        /// Either clones the template under an inactive container or builds a bare object, adding a
        /// ParticleSystem when the frame is Kind 3 and no template was given.
        /// </summary>
        public PastSceneVisual(PastSceneWire.Frame frame,
                               ParticleSystem template, Func<string, Texture> resolve)
        {
            this.resolve = resolve;
            Source = frame.Source;
            if (frame.Kind == 3 && template != null)
            {
                container = new GameObject("EtgmPastParticleContainer_" + frame.Id);
                container.SetActive(false);

                root = UnityEngine.Object.Instantiate(template.gameObject, container.transform);
                root.name = "EtgmPastParticles_" + frame.Id;
                foreach (var script in root.GetComponentsInChildren<MonoBehaviour>(true))
                    UnityEngine.Object.DestroyImmediate(script);
                // DestroyImmediate lowers childCount at once, so removing index 0 repeatedly ends
                // the loop; a deferred Destroy would leave the count unchanged and never finish.
                while (root.transform.childCount > 0)
                    UnityEngine.Object.DestroyImmediate(root.transform.GetChild(0).gameObject);
                system = root.GetComponent<ParticleSystem>();
            }
            else
            {
                root = new GameObject("EtgmPastScene_" + frame.Id);
                if (frame.Kind == 3)
                    system = root.AddComponent<ParticleSystem>();
            }

            if (system != null)
            {
                // The module structs write through to the system, so setting a copy's fields
                // changes the particle system itself.
                var main = system.main;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                // These are hosted replay buffers. Disable the whole generator
                // pipeline, not only lifetime, or old emitter modules can invent
                // and simulate new particles after their authored lifetimes end.
                var emission = system.emission;
                emission.enabled = false;
                var shape = system.shape;
                shape.enabled = false;
                var colorLife = system.colorOverLifetime;
                colorLife.enabled = false;
                var colorSpeed = system.colorBySpeed;
                colorSpeed.enabled = false;
                var sizeLife = system.sizeOverLifetime;
                sizeLife.enabled = false;
                var sizeSpeed = system.sizeBySpeed;
                sizeSpeed.enabled = false;
                var rotationLife = system.rotationOverLifetime;
                rotationLife.enabled = false;
                var rotationSpeed = system.rotationBySpeed;
                rotationSpeed.enabled = false;
                var velocityLife = system.velocityOverLifetime;
                velocityLife.enabled = false;
                var force = system.forceOverLifetime;
                force.enabled = false;
                var collision = system.collision;
                collision.enabled = false;
                var subEmitters = system.subEmitters;
                subEmitters.enabled = false;
                var noise = system.noise;
                noise.enabled = false;
                // Leaves an empty, stopped and paused buffer, which Apply later fills through
                // SetParticles.
                system.Stop(false);
                system.Clear(false);
                system.Pause(false);
                renderer = system.GetComponent<ParticleSystemRenderer>();
                // The clone is activated only after its modules are disabled.
                if (container != null)
                    container.SetActive(true);
            }
            else
            {
                mesh = new Mesh();
                var filter = root.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                renderer = root.AddComponent<MeshRenderer>();
            }
        }

        // Meshes restate every vert every frame, so theirs is a full rebuild;
        // particles overwrite in place and only sometimes change count.
        public void Apply(PastSceneWire.Frame frame)
        {
            // Values must carry nine floats: position xyz, Euler rotation xyz, then scale xyz. A
            // shorter or null array skips the whole frame, including materials and visibility.
            if (frame.Values == null || frame.Values.Length < 9)
                return;
            root.layer = frame.Layer;
            root.transform.position = new Vector3(frame.Values[0], frame.Values[1], frame.Values[2]);
            root.transform.rotation = Quaternion.Euler(frame.Values[3], frame.Values[4], frame.Values[5]);
            root.transform.localScale = new Vector3(frame.Values[6], frame.Values[7], frame.Values[8]);
            renderer.sortingLayerID = frame.SortingLayer;
            renderer.sortingOrder = frame.SortingOrder;

            // Set when the material count or any shader name differs. For example, cached
            // ["A","B"] against a frame's ["A","C"] sets it, and every material is rebuilt, not
            // only the second.
            bool shaderSet = materials.Length != frame.Materials.Length;
            if (!shaderSet)
                for (int m = 0; m < shaders.Length; m++)
                    if (shaders[m] != frame.Materials[m].Shader) { shaderSet = true; break; }
            if (shaderSet)
            {
                // Material properties belong to their shader. Rebuild them
                // when any member's shader changes.
                foreach (var material in materials)
                    UnityEngine.Object.Destroy(material);
                // The fresh array is all null, so the loop below creates each material again.
                materials = new Material[frame.Materials.Length];
                shaders   = new string[materials.Length];
                for (int m = 0; m < materials.Length; m++)
                    shaders[m] = frame.Materials[m].Shader;
            }

            bool reassigned = shaderSet;
            for (int m = 0; m < materials.Length; m++)
            {
                if (materials[m] == null)
                {
                    // Only a newly created material or a rebuilt array triggers reassignment; a
                    // missing shader is reported only on the Apply that set shaderSet.
                    var shader = FindLoadedShader(shaders[m]);
                    if (shader != null)
                    {
                        materials[m] = new Material(shader);
                        reassigned = true;
                    }
                    else if (shaderSet)
                    {
                        // Warn once per shader-set change.
                        missingShaders.Add(shaders[m]);
                        missingShaderOwners.Add(Source + ":" + shaders[m]);
                    }
                }
                // Every present material receives the frame's material values on each Apply, not
                // only when it is created.
                if (materials[m] != null)
                    PastSceneCapture.ApplyMaterial(materials[m], frame.Materials[m], resolve);
            }
            // Assigning one member copies the whole array; repeated per-member
            // assignment would copy it N times for nothing.
            if (reassigned)
                renderer.sharedMaterials = materials;

            if (system != null)
            {
                // Each particle takes 10 floats and 4 color bytes; 35 floats with 12 color bytes
                // gives min(3, 3) = 3 particles. maxParticles never drops below 1, even when
                // capacity is 0.
                int capacity = Math.Min(frame.Vertices.Length / 10, frame.Colors.Length / 4);
                var main = system.main;
                main.maxParticles = Math.Max(1, capacity);
                main.scalingMode = ParticleSystemScalingMode.Shape;
                var particles = new ParticleSystem.Particle[capacity];
                for (int i = 0; i < capacity; i++)
                {
                    // Floats per particle: 0–2 position, 3 size, 4 rotation, 5 start lifetime, 6
                    // remaining lifetime, 7–8 seed halves; slot 9 is not read here.
                    int o = i * 10;
                    // The seed is rebuilt from two 16-bit halves: floats 5 and 2 give 5 | (2 <<
                    // 16) = 131077.
                    particles[i] = new ParticleSystem.Particle
                    {
                        position = new Vector3(frame.Vertices[o], frame.Vertices[o + 1], frame.Vertices[o + 2]),
                        startSize = frame.Vertices[o + 3],
                        rotation = frame.Vertices[o + 4],
                        startLifetime = frame.Vertices[o + 5],
                        remainingLifetime = frame.Vertices[o + 6],
                        randomSeed = (uint)frame.Vertices[o + 7] | ((uint)frame.Vertices[o + 8] << 16),
                        startColor = new Color32(frame.Colors[i * 4], frame.Colors[i * 4 + 1],
                                                 frame.Colors[i * 4 + 2], frame.Colors[i * 4 + 3])
                    };
                }
                // Overwrite in place.
                system.SetParticles(particles, capacity);
                // Pausing again keeps the written particles frozen, so the simulation does not
                // advance them between frames.
                system.Pause(false);
            }
            else
            {
                // Three floats per vertex. A vertex without a UV pair keeps (0, 0), and uv2,
                // colors and normals are sized from their own arrays, not from the vertex count.
                int count = frame.Vertices.Length / 3;
                var verts = new Vector3[count];
                var uv = new Vector2[count];
                var uv2 = new Vector2[frame.Uv2.Length / 2];
                var cols = new Color32[frame.Colors.Length / 4];
                var normals = new Vector3[frame.Normals.Length / 3];
                for (int index = 0; index < count; index++)
                {
                    verts[index] = new Vector3(frame.Vertices[index * 3], frame.Vertices[index * 3 + 1], frame.Vertices[index * 3 + 2]);
                    if (index * 2 + 1 < frame.Uv.Length)
                        uv[index] = new Vector2(frame.Uv[index * 2], frame.Uv[index * 2 + 1]);
                }
                for (int index = 0; index < cols.Length; index++)
                    cols[index] = new Color32(frame.Colors[index * 4], frame.Colors[index * 4 + 1],
                                              frame.Colors[index * 4 + 2], frame.Colors[index * 4 + 3]);
                for (int index = 0; index < normals.Length; index++)
                    normals[index] = new Vector3(frame.Normals[index * 3], frame.Normals[index * 3 + 1], frame.Normals[index * 3 + 2]);
                for (int index = 0; index < uv2.Length; index++)
                    uv2[index] = new Vector2(frame.Uv2[index * 2], frame.Uv2[index * 2 + 1]);
                // Clearing first drops the old triangles before a shorter vertex array is
                // assigned.
                mesh.Clear();
                mesh.vertices = verts;
                mesh.uv = uv;
                mesh.uv2 = uv2;
                mesh.colors32 = cols;
                mesh.normals = normals;
                // One submesh per triangle list. A null list, or one with any index outside
                // 0..count-1, leaves that submesh empty and the rest are still set.
                mesh.subMeshCount = frame.Triangles.Length;
                for (int sub = 0; sub < frame.Triangles.Length; sub++)
                {
                    var tris = frame.Triangles[sub];
                    bool inRange = tris != null;
                    if (inRange)
                        foreach (int t in tris)
                            if (t < 0 || t >= count) { inRange = false; break; }
                    if (inRange)
                        mesh.SetTriangles(tris, sub, false);
                }
                // SetTriangles skipped its bounds calculation, so the bounds are computed once
                // here.
                mesh.RecalculateBounds();
            }

            // Visibility is applied last, after geometry and materials.
            renderer.enabled = frame.Visible;
            // Can be true only on the mesh path, since mesh is null for particle visuals.
            RogueBeamDamaging = frame.Visible && frame.Text == "rogue-beam-firing"
                && mesh != null;
        }

        // A one-line state summary for the verification stream.
        public string Describe()
        {
            // The output reads in order: renderer enabled, also active in the hierarchy, material
            // count/null slots, vertex count/first-submesh index count, bounds x by y, layer,
            // sorting layer and order, then the first material's shader, property values, texture
            // and size, and the position truncated to ints.
            if (root == null)
                return Source + "=dead";
            int mats = 0, missing = 0;
            foreach (var m in materials) { mats++; if (m == null) missing++; }
            var first = materials.Length > 0 ? materials[0] : null;
            string shader = first != null && first.shader != null ? first.shader.name : "-";
            Vector3 p = root.transform.position;
            return Source + "=on:" + (renderer != null && renderer.enabled ? 1 : 0) + ":v"
                + (renderer != null && renderer.enabled && root.activeInHierarchy ? 1 : 0) + ":m" + mats + "/" + missing
                + ":g" + (mesh != null && mesh.vertices.Length > 0
                    ? mesh.vertices.Length + "/" + (mesh.subMeshCount > 0 ? mesh.GetTriangles(0).Length : 0) : "0")
                + ":b" + (mesh != null ? mesh.bounds.size.x.ToString("F1") + "x" + mesh.bounds.size.y.ToString("F1") : "0")
                + ":L" + root.layer
                + ":" + (renderer != null ? renderer.sortingLayerID : 0) + ":" + (renderer != null ? renderer.sortingOrder : 0)
                + ":s{" + shader + "}"
                + ":e" + (first != null && first.HasProperty("_EmissivePower") ? first.GetFloat("_EmissivePower").ToString("F1") : "n/a")
                + ":c" + (first != null && first.HasProperty("_Color") ? first.GetVector("_Color").w.ToString("F2") : "n/a")
                + ":o" + (first != null && first.HasProperty("_OverrideColor") ? first.GetVector("_OverrideColor").w.ToString("F2") : "n/a")
                + ":t" + (first != null && first.mainTexture != null ? first.mainTexture.name : "none")
                + ":ts" + (first != null && first.mainTexture != null ? first.mainTexture.width + "x" + first.mainTexture.height : "0x0")
                + ":p(" + (int)p.x + "," + (int)p.y + "," + (int)p.z + ")";
        }

        /// <summary>
        /// Destroys the materials, the mesh, root and the container; Unity's Destroy takes effect
        /// at the end of the current frame.
        /// </summary>
        public void Dispose()
        {
            foreach (var material in materials)
                UnityEngine.Object.Destroy(material);
            if (mesh != null)
                UnityEngine.Object.Destroy(mesh);
            UnityEngine.Object.Destroy(root);
            if (container != null)
                UnityEngine.Object.Destroy(container);
        }
    }
}
