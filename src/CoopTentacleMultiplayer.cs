using System;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public struct MimicBeamVertex
    {
        public float X, Y, Z, U, V, NX, NY, NZ;
        public byte R, G, B, A;
    }

    /// <summary>
    /// Unity requires Normals, UVs and Colors to match Vertices in length. Triangles must index
    /// into Vertices and hold a multiple of three entries.
    /// </summary>
    internal sealed class CompatBeamMeshFrame
    {
        internal int Version;
        internal Vector3[] Vertices;
        internal Vector3[] Normals;
        internal Vector2[] UVs;
        internal Color32[] Colors;
        internal int[] Triangles;
    }

    internal interface ICompatBeamRenderSink
    {
        /// <summary>
        /// The returned handle is the one to pass back as existingHandle next time, and finally to
        /// Destroy.
        /// </summary>
        object Apply(object existingHandle, CompatBeamMeshFrame frame);
        void Destroy(object handle);
    }
}
