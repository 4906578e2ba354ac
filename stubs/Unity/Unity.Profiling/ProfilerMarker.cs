// Stand-in for Unity's ProfilerMarker: a named marker whose scopes measure nothing, as no profiler is attached.
namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        internal readonly string name;

        public ProfilerMarker(string name) { this.name = name; }

        public AutoScope Auto() => new AutoScope(name);

        public readonly struct AutoScope : System.IDisposable
        {
            internal readonly string markerName;

            internal AutoScope(string markerName) { this.markerName = markerName; }

            public void Dispose() { }
        }
    }
}
