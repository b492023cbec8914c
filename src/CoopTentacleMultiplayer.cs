/*
 * Declares a 36-byte beam mesh vertex of eight floats and four color bytes, and a sink that
 * applies a mesh frame to an opaque handle or destroys it.
 */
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

    internal interface ICompatBeamRenderSink
    {
        object Apply(object existingHandle, CompatBeamMeshFrame frame);
        void Destroy(object handle);
    }
}
