/*
 * Renders a trail as a dynamic Unity mesh rebuilt from sampler snapshots. The constructor builds a
 * hidden GameObject with its own mesh and a copy of the given material. Apply uploads one snapshot
 * and applies layer, sorting and visibility. Hide blanks the mesh but keeps the objects, and
 * Dispose destroys them, after which Apply returns false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed class MineFlayerTrailVisual : IDisposable {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> indices = new List<int>();
        GameObject root;
        Mesh mesh;
        MeshRenderer renderer;
        Material material;
        bool disposed;

        /// <summary>
        /// If construction fails partway, whatever was already created is destroyed before
        /// rethrowing, so no half-built object stays in the scene.
        /// </summary>
        public MineFlayerTrailVisual(MineFlayerTrailResources resources) {
            if (resources == null || resources.Material == null) throw new ArgumentNullException("resources");
            try {
                root = new GameObject("EtgmMineFlayerTrail");
                mesh = new Mesh();
                mesh.MarkDynamic();
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = root.AddComponent<MeshRenderer>();
                material = new Material(resources.Material);
                renderer.sharedMaterial = material;
                renderer.enabled = false;
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Returns false for an invalid snapshot or after disposal; if any step throws, the
        /// instance disposes itself and rethrows.
        /// </summary>
        public bool Apply(MineFlayerTrailSampler.Snapshot frame) {
            if (disposed || !MineFlayerTrailSampler.Valid(frame)) return false;
            try {
                positions.Clear(); uv.Clear(); colors.Clear();
                for (int i = 0; i < frame.Count; i++) {
                    positions.Add(frame.Positions[i]); uv.Add(frame.UV[i]); colors.Add(frame.Colors[i]);
                }
                int needed = MineFlayerTrailSampler.IndexCount(frame.Count);
                // The index list depends only on the vertex count, so a frame with the same count
                // as the last one reuses it.
                if (indices.Count != needed) {
                    indices.Clear();
                    for (int i = 0; i < needed; i++) indices.Add(MineFlayerTrailSampler.StripIndex(i));
                }
                // Clearing first drops the old triangles, so they never refer to vertices past the
                // end of a shorter new vertex list.
                mesh.Clear();
                mesh.SetVertices(positions);
                mesh.SetUVs(0, uv);
                mesh.SetColors(colors);
                mesh.SetTriangles(indices, 0, false);
                mesh.RecalculateBounds();
                root.layer = frame.Layer;
                renderer.sortingLayerID = frame.SortingLayer;
                renderer.sortingOrder = frame.SortingOrder;
                renderer.enabled = frame.Visible;
                return true;
            } catch { Dispose(); throw; }
        }

        public void Hide() { if (!disposed) { renderer.enabled = false; mesh.Clear(); } }
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            if (renderer != null) renderer.enabled = false;
            if (root != null) UnityEngine.Object.Destroy(root);
            // The mesh and material were created here rather than by the GameObject, so each is
            // destroyed separately.
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (material != null) UnityEngine.Object.Destroy(material);
            root = null; mesh = null; renderer = null; material = null;
        }
    }
}
