// Stand-in for Unity: the engine's logger type and the Profiling and Playables namespaces, which src/ names in
// using directives only.
namespace UnityEngine
{
    public class Logger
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
