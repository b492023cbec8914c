/*
 * Turns a Unity renderer into a PastSceneWire frame holding its world transform, visibility,
 * sorting, geometry and material state, and writes received material state back onto a Material.
 * ReadRenderer builds per-particle records (Kind 3) for a particle system, or copies the mesh
 * arrays (Kind 2) from a mesh filter, and returns null otherwise. ReadMaterial samples the fixed
 * lists of named shader properties the material actually has, tagging each with a type code.
 * ApplyMaterial switches on the same codes and resolves texture names through a function the
 * caller supplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    // Unity-side extraction and application of renderer and material state.
    public static class PastSceneCapture
    {
        // Material properties captured whenever the material has them.
        public static readonly string[] FloatProperties = new[]
        {
            "_PositionX", "_PositionY", "_SkyBoost", "_CurvePower",
            "_DitherCohesionFactor", "_StepValue", "_Displacement", "_Gain",
            "_Brightness", "_DistortProgress", "_Saturation", "_LetterboxFrac",
            "_VignettePower", "_Tubiness", "_FreezeFramePower", "_EmissivePower",
            "_EmissiveColorPower",
        };

        public static readonly string[] VectorProperties = new[]
        {
            "_Color", "_OverrideColor", "_LocalTime", "_WaveCenter",
            "_SaturationColor", "_MainTex_ST", "_FadeColor",
        };

        public static readonly string[] TextureProperties = new[]
        {
            "_EeveeTex", "_NoiseTex", "_AddlTex",
        };

        public static PastSceneWire.MaterialState ReadMaterial(Material material)
        {
            // Without an owner renderer the sprite-collection lookup is skipped and the main
            // texture's name is used.
            return ReadMaterial(material, null);
        }

        public static PastSceneWire.MaterialState ReadMaterial(Material material, Renderer owner)
        {
            if (material == null)
            {
                // A null material yields a default MaterialState with no shader, texture or
                // properties set.
                return new PastSceneWire.MaterialState();
            }
            // Properties the shader lacks are left out, not sent with defaults, so the receiver
            // leaves those untouched.
            var props = new List<PastSceneWire.Property>();
            foreach (string name in FloatProperties)
            {
                if (material.HasProperty(name))
                {
                    props.Add(new PastSceneWire.Property
                    {
                        Name = name,
                        Type = 0,
                        Values = new[] { material.GetFloat(name) },
                    });
                }
            }
            foreach (string name in VectorProperties)
            {
                if (material.HasProperty(name))
                {
                    Vector4 v = material.GetVector(name);
                    props.Add(new PastSceneWire.Property
                    {
                        Name = name,
                        Type = 1,
                        Values = new[] { v.x, v.y, v.z, v.w },
                    });
                }
            }
            foreach (string name in TextureProperties)
            {
                if (material.HasProperty(name))
                {
                    // A missing texture is sent as an empty name, which ApplyMaterial turns back
                    // into SetTexture(null).
                    Texture t = material.GetTexture(name);
                    props.Add(new PastSceneWire.Property
                    {
                        Name = name,
                        Type = 2,
                        Texture = t != null ? t.name : "",
                    });
                }
            }

            // Sprites are keyed by their collection name when the owner has one;
            // otherwise the main texture's name is used.
            string textureKey = material.mainTexture != null ? material.mainTexture.name : "";
            var sprite = owner != null ? owner.GetComponent<tk2dBaseSprite>() : null;
            var collection = sprite != null ? sprite.Collection : null;
            if (collection != null && collection.spriteCollectionName != "")
            {
                textureKey = collection.spriteCollectionName;
            }
            // ApplyMaterial replaces the target's whole keyword set with Keywords.
            return new PastSceneWire.MaterialState
            {
                Shader = material.shader != null ? material.shader.name : "",
                Texture = textureKey,
                Keywords = material.shaderKeywords,
                Properties = props.ToArray(),
            };
        }

        public static PastSceneWire.Frame ReadRenderer(Renderer renderer, uint id, string source)
        {
            // All nine values are world space: position, Euler angles in degrees, then lossy
            // scale, in that order.
            Vector3 position = renderer.transform.position;
            Vector3 euler = renderer.transform.eulerAngles;
            Vector3 scale = renderer.transform.lossyScale;
            // Visible needs the renderer enabled and its object active in the hierarchy, so an
            // inactive parent hides it.
            var frame = new PastSceneWire.Frame
            {
                Kind = 2,
                Id = id,
                Source = source,
                Visible = renderer.enabled && renderer.gameObject.activeInHierarchy,
                Layer = renderer.gameObject.layer,
                SortingLayer = renderer.sortingLayerID,
                SortingOrder = renderer.sortingOrder,
                Values = new[] { position.x, position.y, position.z, euler.x, euler.y, euler.z, scale.x, scale.y, scale.z },
            };

            // A particle system takes precedence: its frame returns here, and any mesh filter on
            // the same object is ignored.
            var ps = renderer.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                frame.Kind = 3;
                // GetParticles returns how many it copied, and only that count sizes the output
                // arrays.
                var particles = new ParticleSystem.Particle[ps.particleCount];
                int count = ps.GetParticles(particles);
                // Ten floats per particle: world x, y, z, size, rotation, start lifetime,
                // remaining lifetime, seed low half, seed high half, scaling mode.
                frame.Vertices = new float[count * 10];
                frame.Colors = new byte[count * 4];
                for (int i = 0; i < count; i++)
                {
                    ParticleSystem.Particle p = particles[i];
                    Vector3 world = p.position;
                    var main = ps.main;
                    // Local positions go through the system's transform, and custom-space
                    // positions through the custom transform when one is set; any other position
                    // passes through unchanged.
                    if (main.simulationSpace == ParticleSystemSimulationSpace.Local)
                    {
                        world = ps.transform.TransformPoint(world);
                    }
                    else if (main.simulationSpace == ParticleSystemSimulationSpace.Custom
                             && main.customSimulationSpace != null)
                    {
                        world = main.customSimulationSpace.TransformPoint(world);
                    }
                    int o = i * 10;
                    frame.Vertices[o + 0] = world.x;
                    frame.Vertices[o + 1] = world.y;
                    frame.Vertices[o + 2] = world.z;
                    frame.Vertices[o + 3] = p.GetCurrentSize(ps);
                    frame.Vertices[o + 4] = p.rotation;
                    frame.Vertices[o + 5] = p.startLifetime;
                    frame.Vertices[o + 6] = p.remainingLifetime;
                    // randomSeed is split into 16-bit halves so each fits a float exactly.
                    frame.Vertices[o + 7] = p.randomSeed & 0xFFFF;
                    // E.g. seed 70000 gives 4464 and 1, since 70000 = 65536 + 4464.
                    frame.Vertices[o + 8] = p.randomSeed >> 16;
                    frame.Vertices[o + 9] = (int)main.scalingMode;
                    Color32 c = p.GetCurrentColor(ps);
                    int co = i * 4;
                    frame.Colors[co + 0] = c.r;
                    frame.Colors[co + 1] = c.g;
                    frame.Colors[co + 2] = c.b;
                    frame.Colors[co + 3] = c.a;
                }
                // A particle frame carries a single material, the renderer's shared material.
                frame.Materials = new[] { ReadMaterial(renderer.sharedMaterial, renderer) };
                return frame;
            }

            var filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            // With neither particles nor a mesh, the caller gets null and must skip this renderer.
            if (mesh == null)
            {
                return null;
            }
            // Unity's mesh array getters return fresh copies, so each is read once into a local.
            Vector3[] vertices = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            Vector2[] uvs2 = mesh.uv2;
            Vector3[] normals = mesh.normals;
            Color32[] colors = mesh.colors32;
            frame.Vertices = new float[vertices.Length * 3];
            // Uv is sized by vertex count and filled only where a uv exists, so a mesh with no uvs
            // sends zeros; Uv2, normals and colors use their own lengths and may be empty.
            frame.Uv = new float[vertices.Length * 2];
            frame.Uv2 = new float[uvs2.Length * 2];
            frame.Normals = new float[normals.Length * 3];
            frame.Colors = new byte[colors.Length * 4];
            for (int i = 0; i < vertices.Length; i++)
            {
                frame.Vertices[i * 3 + 0] = vertices[i].x;
                frame.Vertices[i * 3 + 1] = vertices[i].y;
                frame.Vertices[i * 3 + 2] = vertices[i].z;
                if (i < uvs.Length)
                {
                    frame.Uv[i * 2 + 0] = uvs[i].x;
                    frame.Uv[i * 2 + 1] = uvs[i].y;
                }
            }
            for (int i = 0; i < uvs2.Length; i++)
            {
                frame.Uv2[i * 2 + 0] = uvs2[i].x;
                frame.Uv2[i * 2 + 1] = uvs2[i].y;
            }
            for (int i = 0; i < normals.Length; i++)
            {
                frame.Normals[i * 3 + 0] = normals[i].x;
                frame.Normals[i * 3 + 1] = normals[i].y;
                frame.Normals[i * 3 + 2] = normals[i].z;
            }
            for (int i = 0; i < colors.Length; i++)
            {
                frame.Colors[i * 4 + 0] = colors[i].r;
                frame.Colors[i * 4 + 1] = colors[i].g;
                frame.Colors[i * 4 + 2] = colors[i].b;
                frame.Colors[i * 4 + 3] = colors[i].a;
            }
            Material[] mats = renderer.sharedMaterials;
            // There is one triangle list and one material per submesh. Extra submeshes reuse the
            // last material; e.g. three submeshes with two materials give submesh 2 mats[1].
            frame.Triangles = new int[mesh.subMeshCount][];
            frame.Materials = new PastSceneWire.MaterialState[mesh.subMeshCount];
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                frame.Triangles[i] = mesh.GetTriangles(i);
                frame.Materials[i] = ReadMaterial(
                    mats[Math.Min(i, mats.Length - 1)], renderer);
            }
            return frame;
        }

        // Textures are named by the sender and resolved on the receiving side
        // through the given resolver.
        public static void ApplyMaterial(Material target, PastSceneWire.MaterialState state,
            Func<string, Texture> resolve)
        {
            // A null keyword list clears every keyword on the target rather than leaving them as
            // they were.
            target.shaderKeywords = state.Keywords ?? new string[0];
            // An empty main-texture key leaves the target's main texture as it was, unlike a
            // texture property, where an empty name clears it.
            if (!string.IsNullOrEmpty(state.Texture))
            {
                target.mainTexture = resolve(state.Texture);
            }
            if (state.Properties == null)
            {
                return;
            }
            foreach (PastSceneWire.Property property in state.Properties)
            {
                // Malformed entries are skipped one at a time, so the remaining properties are
                // still applied.
                if (property == null || string.IsNullOrEmpty(property.Name))
                {
                    continue;
                }
                if (property.Type == 0)
                {
                    if (property.Values == null || property.Values.Length < 1)
                    {
                        continue;
                    }
                    target.SetFloat(property.Name, property.Values[0]);
                }
                else if (property.Type == 1)
                {
                    if (property.Values == null || property.Values.Length < 4)
                    {
                        continue;
                    }
                    target.SetVector(property.Name,
                        new Vector4(property.Values[0], property.Values[1], property.Values[2], property.Values[3]));
                }
                else
                {
                    // Any type code other than 0 or 1 is applied as a texture.
                    target.SetTexture(property.Name,
                        !string.IsNullOrEmpty(property.Texture) ? resolve(property.Texture) : null);
                }
            }
        }
    }
}
