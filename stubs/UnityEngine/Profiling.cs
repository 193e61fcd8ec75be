// Stands in for the Unity engine (Unity.Profiling): profiler markers that mark nothing.

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
    }
}
