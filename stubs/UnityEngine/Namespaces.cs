// Stand-in for Unity: the engine's logger type and the Rendering, Profiling and Playables namespaces, which src/
// names in using directives only (a namespace exists only with a type in it).
namespace UnityEngine
{
    public class Logger
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}

namespace UnityEngine.Playables
{
    public struct PlayableGraph
    {
    }
}
