// Stand-in for Unity: field copying for Object.Instantiate (references into the copied hierarchy are remapped).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloning
    {
        internal sealed class IdentityComparer : IEqualityComparer<Object>
        {
            internal static readonly IdentityComparer Instance = new IdentityComparer();
            public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        internal static void RemapFields(Component copy, Dictionary<Object, Object> map)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields typed as an Object are remapped; Unity also remaps references
                    // held in serialized arrays, lists and nested classes.
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    Object value = f.GetValue(copy) as Object;
                    Object mapped;
                    if ((object)value != null && map.TryGetValue(value, out mapped)) f.SetValue(copy, mapped);
                }
            }
        }
    }
}
