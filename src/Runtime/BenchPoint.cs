/*
 * Pairs a named benchmark spot with a Unity world position and yaw.
 */
using UnityEngine;

namespace TALRONOR.Perf.Runtime
{
    internal struct BenchPoint { public string Name; public Vector3 Position; public float Yaw; }
}
