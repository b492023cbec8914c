using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// A boss statue's trail renderers, grouped by level. Each direct child of the statue that
    /// holds TrailRenderers is one level's trail object, in sibling order; the level shown is the
    /// active one. Host and replica share the statue prefab, so a level object serves both as the
    /// host's sample source and as the client's template. Node ids hash the renderer's path under
    /// its level object.
    /// </summary>
    internal static class StatueTrailResources
    {
        /// <summary>One sampled trail renderer, before its material is put in the frame's table.</summary>
        internal sealed class Node
        {
            public uint Id;
            public string MaterialKey;
            public bool Enabled;
            public float StartWidth, EndWidth, WidthMultiplier;
            public uint NumCornerVertices, NumCapVertices, Alignment, TextureMode;
            public float[] WorldPoints;
        }

        private static readonly List<GameObject> levelScratch = new List<GameObject>();

        private static List<GameObject> Levels(BossStatueController statue)
        {
            levelScratch.Clear();
            if (statue == null) return levelScratch;
            Transform root = statue.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.GetComponentsInChildren<TrailRenderer>(true).Length > 0) levelScratch.Add(child.gameObject);
            }
            return levelScratch;
        }

        /// <summary>
        /// The level whose trail object is active, or -1 when none or more than one is, or the
        /// level would not fit StatueTrailWire.LevelCount.
        /// </summary>
        internal static int LevelOf(BossStatueController statue)
        {
            List<GameObject> levels = Levels(statue);
            int found = -1;
            for (int i = 0; i < levels.Count; i++)
            {
                if (!levels[i].activeInHierarchy) continue;
                if (found >= 0) return -1;
                found = i;
            }
            return found < StatueTrailWire.LevelCount ? found : -1;
        }

        /// <summary>The level's trail object, or null when the statue has no such level.</summary>
        internal static GameObject PrefabForLevel(BossStatueController statue, int level)
        {
            List<GameObject> levels = Levels(statue);
            return level >= 0 && level < levels.Count ? levels[level] : null;
        }

        /// <summary>
        /// Samples the active level's renderers in hierarchy order. visible reports whether any of
        /// them is drawing. False when no single level is active or it has no renderers.
        /// </summary>
        internal static bool Sample(BossStatueController statue, out Node[] nodes, out bool visible)
        {
            nodes = null;
            visible = false;
            int level = LevelOf(statue);
            GameObject root = PrefabForLevel(statue, level);
            if (root == null) return false;
            TrailRenderer[] renderers = root.GetComponentsInChildren<TrailRenderer>(true);
            if (renderers.Length == 0) return false;
            Node[] result = new Node[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                TrailRenderer renderer = renderers[i];
                bool drawing = renderer.enabled && renderer.gameObject.activeInHierarchy;
                visible |= drawing;
                int count = Math.Min(renderer.positionCount, StatueTrailWire.MaxPoints);
                Vector3[] positions = new Vector3[renderer.positionCount];
                renderer.GetPositions(positions);
                float[] points = new float[count * 3];
                // The newest points sit at the end of the trail; the oldest are cut when the
                // trail is longer than a node may carry.
                int first = positions.Length - count;
                for (int p = 0; p < count; p++)
                {
                    Vector3 point = positions[first + p];
                    points[p * 3] = point.x; points[p * 3 + 1] = point.y; points[p * 3 + 2] = point.z;
                }
                result[i] = new Node
                {
                    Id = StableId(PathUnder(root.transform, renderer.transform)),
                    MaterialKey = MaterialKey(renderer),
                    Enabled = drawing,
                    StartWidth = renderer.startWidth,
                    EndWidth = renderer.endWidth,
                    WidthMultiplier = renderer.widthMultiplier,
                    NumCornerVertices = (uint)Math.Max(0, renderer.numCornerVertices),
                    NumCapVertices = (uint)Math.Max(0, renderer.numCapVertices),
                    Alignment = (uint)(int)renderer.alignment,
                    TextureMode = (uint)(int)renderer.textureMode,
                    WorldPoints = points
                };
            }
            nodes = result;
            return true;
        }

        /// <summary>The name of the renderer's shared material, which host and replica share.</summary>
        internal static string MaterialKey(Renderer renderer)
        {
            if (renderer == null) return null;
            Material material = renderer.sharedMaterial;
            return material == null ? null : material.name;
        }

        /// <summary>
        /// A level object may hold only transforms and trail renderers, so copying its renderers
        /// reproduces everything it shows.
        /// </summary>
        internal static void AssertPureTrailTree(GameObject prefab)
        {
            if (prefab == null) throw new InvalidOperationException("Statue trail resource missing");
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component is Transform || component is TrailRenderer) continue;
                throw new InvalidOperationException("Statue trail component not represented: " +
                    (component == null ? "missing script" : component.GetType().Name));
            }
        }

        /// <summary>
        /// 32-bit FNV-1a over the path's UTF-8 bytes; 0 for a null or empty path, which callers
        /// refuse.
        /// </summary>
        internal static uint StableId(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0u;
            uint hash = 2166136261u;
            foreach (byte b in Encoding.UTF8.GetBytes(path))
            {
                hash ^= b;
                hash *= 16777619u;
            }
            return hash;
        }

        /// <summary>"Arm/Trail" for a renderer named Trail under Arm under root; null for root itself.</summary>
        private static string PathUnder(Transform root, Transform child)
        {
            if (root == null || child == null || ReferenceEquals(root, child)) return null;
            string path = child.gameObject.name;
            for (Transform cursor = child.parent; cursor != null && !ReferenceEquals(cursor, root); cursor = cursor.parent)
                path = cursor.gameObject.name + "/" + path;
            return path;
        }
    }
}
