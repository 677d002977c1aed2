// Starts the example host: the world, the plugin, then frames in real time while it reads lines.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace TALRONOR.Perf.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The first argument not starting with "--" names the world folder, so flags may come
            // before or after it.
            string folder = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "example-world";
            Host.Start(folder, args.Contains("--horizon"));
            var lines = new BlockingCollection<string>();
            // Reading stdin on a background thread keeps frames running while no line is typed,
            // and CompleteAdding at end of input is what lets the loop below end.
            new Thread(() => { string l; while ((l = System.Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            double last = 0, waitUntil = 0, frame = 1.0 / Application.targetFrameRate;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Each frame gets the real seconds since the previous frame.
                EngineLoop.RunFrame((float)(now - last));
                last = now;
                // "wait <s>" lets frames run that long before the next line is read.
                while (now >= waitUntil && lines.TryTake(out string line))
                {
                    if (line.StartsWith("wait ")) waitUntil = now + double.Parse(line.Substring(5), System.Globalization.CultureInfo.InvariantCulture);
                    else Host.Do(line);
                }
                // The loop ends once input is closed and drained and any pending wait has run out.
                if (lines.IsCompleted && now >= waitUntil) return;
                // Sleep away what is left of the frame budget, e.g. a 0.0167 s budget with 0.005 s
                // spent sleeps about 0.0117 s.
                double rest = frame - (clock.Elapsed.TotalSeconds - now);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }
    }
}
