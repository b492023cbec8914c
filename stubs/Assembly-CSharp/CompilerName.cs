// Build-time marker for the stand-in of the game's assembly, not a game type. The game was built by the old
// Mono C# compiler and the plug-in looks up that compiler's generated names (iterator classes
// "<Method>c__IteratorN" with "$this" and "$PC", closure classes "<Method>c__AnonStoreyN" with "<>m__N"),
// which no C# source can declare. A hand-written class, field or method marked [CompilerName("...")] is given
// that name after the compile by stubs/CompilerNames, which also removes the marks and this class.
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Method)]
internal sealed class CompilerNameAttribute : Attribute
{
    public CompilerNameAttribute(string name) { }
}
