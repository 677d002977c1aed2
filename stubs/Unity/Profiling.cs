// Stand-in for Unity's profiler counters (Unity.Profiling): a recorder reads a counter of the
// stand-in's own last frame (what its cameras drew, what the managed heap allocated); a counter
// that is not in the catalogue gives an invalid recorder.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        public string Name { get; }
        public ProfilerCategory(string name) { Name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
    }

    [Flags] public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    public struct ProfilerRecorder : IDisposable
    {
        private Func<long> _read;
        public bool Valid => _read != null;
        public long LastValue => _read != null ? _read() : 0;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options)
        {
            // capacity and options are ignored, and LastValue calls the reader at each read. The
            // render counters still give the last finished frame, but the memory counters give the
            // moment of the call, where Unity reports the last frame's sample.
            Catalogue.All.TryGetValue((category.Name, statName), out Func<long> read);
            return new ProfilerRecorder { _read = read };
        }

        public void Dispose() { _read = null; }
    }

    internal static class Catalogue
    {
        public static readonly Dictionary<(string, string), Func<long>> All = new Dictionary<(string, string), Func<long>>
        {
            { ("Render", "Draw Calls Count"), () => RenderStats.Last.DrawCalls },
            { ("Render", "Batches Count"), () => RenderStats.Last.Batches },
            { ("Render", "SetPass Calls Count"), () => RenderStats.Last.SetPass },
            { ("Render", "Triangles Count"), () => RenderStats.Last.Triangles },
            { ("Render", "Vertices Count"), () => RenderStats.Last.Vertices },
            { ("Render", "Shadow Casters Count"), () => RenderStats.Last.ShadowCasters },
            { ("Memory", "GC Allocated In Frame"), () => RenderStats.Last.GcAllocated },
            { ("Memory", "GC Reserved Memory"), () => GC.GetGCMemoryInfo().HeapSizeBytes },
            { ("Memory", "System Used Memory"), () => Environment.WorkingSet },
        };
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderDescription
    {
        public ProfilerCategory Category;
        public string Name;
    }

    public struct ProfilerRecorderHandle
    {
        private (string, string) _key;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
            => outRecorderHandleList.AddRange(Catalogue.All.Keys.Select(k => new ProfilerRecorderHandle { _key = k }));

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
            => new ProfilerRecorderDescription { Category = new ProfilerCategory(handle._key.Item1), Name = handle._key.Item2 };
    }
}
