using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Compares keys by identity (the framework has no such comparer on net48). It is an
    /// IEqualityComparer of object, so by contravariance it serves any reference key type, e.g.
    /// the Dictionary keyed by AIActor in EtgMultiplayerPlugin.298.
    /// </summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public new bool Equals(object x, object y) { return object.ReferenceEquals(x, y); }
        public int GetHashCode(object obj) { return obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
    }
}
