/*
 * Copies a projectile's trail mesh into a world-space snapshot each time Sample is called, reading
 * the mesh but never changing it. Sample checks the renderer pair, vertex count, submesh layout
 * and strip triangle order. It then transforms every vertex into the spare Snapshot, checks it
 * with Valid and swaps it with Current. Because the two buffers alternate, a published Current
 * stays unchanged through the next Sample and becomes the write target of the one after it. A
 * failed check throws before the swap, leaving Current as the last good frame.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    // Main-thread Mesh API only.  The trail's mesh is read, never written.
    public sealed class MineFlayerTrailSampler
    {
        /// <summary>
        /// Upper bound on vertex count for sampled meshes and snapshot arrays alike.
        /// </summary>
        public const int MaxVertices = 2048;

        // Double-buffered snapshot of one sampled trail frame.
        public sealed class Snapshot
        {
            public bool Visible;
            /// <summary>
            /// Count is the number of valid vertices; array lengths can be larger, because Reserve
            /// only grows them.
            /// </summary>
            public int Count, Layer, SortingLayer, SortingOrder;
            public Vector3[] Positions = new Vector3[0];
            public Vector2[] UV = new Vector2[0];
            public Color[] Colors = new Color[0];
            /// <summary>
            /// Grows to at least count, doubling with a floor of 16 and capped at MaxVertices:
            /// empty arrays asked for 4 become 16, and arrays of 16 asked for 40 become 40. New
            /// arrays replace the old ones without copying, since Sample then writes every slot
            /// below Count.
            /// </summary>
            internal void Reserve(int count)
            {
                if (Positions.Length >= count) return;
                int next = Math.Min(MaxVertices, Math.Max(count, Math.Max(16, Positions.Length * 2)));
                Positions = new Vector3[next]; UV = new Vector2[next]; Colors = new Color[next];
            }
        }

        private readonly CustomTrailRenderer source;
        /// <summary>
        /// Reused across calls; each mesh Get call refills them.
        /// </summary>
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> indices = new List<int>();
        /// <summary>
        /// current is what callers see; pending is the buffer being filled.
        /// </summary>
        private Snapshot current = new Snapshot(), pending = new Snapshot();

        public MineFlayerTrailSampler(MineFlayerTrailResources resources, Projectile projectile)
        {
            if (resources == null) throw new ArgumentNullException("resources");
            source = resources.Bind(projectile);
        }
        public Snapshot Current { get { return current; } }

        public void Sample()
        {
            if (source == null) throw new InvalidOperationException("Mine Flayer trail source gone");
            MeshFilter filter = source.GetComponent<MeshFilter>();
            MeshRenderer renderer = source.GetComponent<MeshRenderer>();
            // A filter without a renderer, or the reverse, throws; with neither, the frame is
            // simply empty.
            if ((filter == null) != (renderer == null))
                throw new InvalidOperationException("Mine Flayer trail renderer incomplete");
            pending.Count = 0; pending.Visible = false;
            pending.Layer = source.gameObject.layer;
            // Layer and sorting values are recorded even for invisible frames.
            pending.SortingLayer = renderer == null ? 0 : renderer.sortingLayerID;
            pending.SortingOrder = renderer == null ? 0 : renderer.sortingOrder;
            // A disabled renderer or inactive object gives an invisible frame with Count 0, and no
            // mesh is read.
            if (renderer != null && renderer.enabled && source.gameObject.activeInHierarchy)
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) throw new InvalidOperationException("Mine Flayer trail mesh missing");
                int count = mesh.vertexCount;
                // Accepted shapes are 0 vertices with at most one submesh, or an even count from 4
                // to 2048 in exactly one triangle submesh whose index count equals IndexCount. For
                // example, 8 vertices need 18 indices.
                if (count < 0 || count > MaxVertices || (count != 0 && (count < 4 || count % 2 != 0)) ||
                    mesh.subMeshCount < 0 || mesh.subMeshCount > 1 || (count != 0 && mesh.subMeshCount != 1) ||
                    (mesh.subMeshCount != 0 && (mesh.GetTopology(0) != MeshTopology.Triangles || (int)mesh.GetIndexCount(0) != IndexCount(count))))
                    throw new InvalidOperationException("Mine Flayer trail mesh domain changed");
                mesh.GetVertices(positions); mesh.GetUVs(0, uv); mesh.GetColors(colors);
                indices.Clear(); if (mesh.subMeshCount != 0) mesh.GetTriangles(indices, 0);
                // Rechecks the copied lengths against the counts validated above.
                if (positions.Count != count || uv.Count != count || colors.Count != count || indices.Count != IndexCount(count))
                    throw new InvalidOperationException("Mine Flayer trail mesh capture truncated");
                // Every index must follow the exact strip pattern produced by StripIndex.
                for (int index = 0; index < indices.Count; index++)
                    if (indices[index] != StripIndex(index)) throw new InvalidOperationException("Mine Flayer trail topology changed");
                // A collapsed strip, where every history point is coincident,
                // is structurally exact and stays invisible until a genuine
                // quad exists.
                bool zero = NativeCollapsedStrip(count);
                pending.Reserve(count);
                for (int i = 0; i < count; i++)
                {
                    // Vertices are stored in world space using the trail object's current
                    // transform.
                    Vector3 world = source.transform.TransformPoint(positions[i]);
                    // A collapsed strip carries NaN UVs, so UV finiteness is skipped only in that
                    // case.
                    if (!Finite(world) || (!zero && !Finite(uv[i])) || !Finite(colors[i]))
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "Mine Flayer trail vertex invalid index={0}/{1} worldFinite={2} uv=({3:R},{4:R}) colorFinite={5}",
                            i, count, Finite(world), uv[i].x, uv[i].y, Finite(colors[i])));
                    pending.Positions[i] = world; pending.UV[i] = uv[i]; pending.Colors[i] = colors[i];
                }
                // A collapsed strip is copied but published with Count 0, which keeps it
                // invisible.
                pending.Count = zero ? 0 : count; pending.Visible = pending.Count != 0;
            }
            if (!Valid(pending)) throw new InvalidOperationException("Mine Flayer trail frame invalid");
            // One main-thread pointer swap publishes an entire finite frame.
            Snapshot old = current; current = pending; pending = old;
        }
        /// <summary>
        /// True only for exactly four vertices at one finite position whose U is NaN and whose V
        /// runs 0, 1, 0, 1.
        /// </summary>
        private bool NativeCollapsedStrip(int count)
        {
            if (count != 4 || !Finite(positions[0])) return false;
            Vector3 p = positions[0];
            for (int i = 0; i < count; i++)
            {
                // Four coincident points with NaN U and alternating V.
                // Equality is exact, not approximate.  Genuine quads carry
                // finite UVs and continue through the full finite-mesh contract.
                if (positions[i].x != p.x || positions[i].y != p.y || positions[i].z != p.z ||
                    !float.IsNaN(uv[i].x) || uv[i].y != i % 2) return false;
            }
            return true;
        }
        /// <summary>
        /// Two triangles per quad between consecutive vertex pairs: 8 vertices form 3 quads and 18
        /// indices.
        /// </summary>
        public static int IndexCount(int count) { return count == 0 ? 0 : (count / 2 - 1) * 6; }
        /// <summary>
        /// Index 7 has pair 2 and slot 1, giving 3. Each quad is the triangles (p, p+1, p+2) and
        /// (p+3, p+2, p+1).
        /// </summary>
        public static int StripIndex(int index)
        {
            int pair = index / 6 * 2;
            switch (index % 6)
            {
                case 0: return pair; case 1: return pair + 1; case 2: return pair + 2;
                case 3: return pair + 3; case 4: return pair + 2; default: return pair + 1;
            }
        }
        /// <summary>
        /// Applies the same size rules as Sample, plus a layer from 0 to 31, a sorting order that
        /// fits in a short, arrays long enough for Count and finite data in every used slot.
        /// </summary>
        internal static bool Valid(Snapshot frame)
        {
            if (frame == null || frame.Count < 0 || frame.Count > MaxVertices || (frame.Count != 0 && (frame.Count < 4 || frame.Count % 2 != 0)) ||
                frame.Visible != (frame.Count != 0) || frame.Layer < 0 || frame.Layer > 31 ||
                frame.SortingOrder < short.MinValue || frame.SortingOrder > short.MaxValue || frame.Positions == null ||
                frame.Positions.Length < frame.Count || frame.UV == null || frame.UV.Length < frame.Count ||
                frame.Colors == null || frame.Colors.Length < frame.Count) return false;
            for (int i = 0; i < frame.Count; i++)
                if (!Finite(frame.Positions[i]) || !Finite(frame.UV[i]) || !Finite(frame.Colors[i])) return false;
            return true;
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        private static bool Finite(Vector2 v) { return Finite(v.x) && Finite(v.y); }
        private static bool Finite(Color v) { return Finite(v.r) && Finite(v.g) && Finite(v.b) && Finite(v.a); }
    }
}
