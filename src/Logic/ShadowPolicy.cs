using System;

namespace TALRONOR.Perf.Logic
{
    public enum PointShadowQuality { Vanilla, Balanced, Low }

    public struct ShadowCandidate
    {
        public int Id;
        public float Distance;
        public float Range;
        public bool InView;
        public bool LineOfSight;
        /// <summary>
        /// ContainsViewer, LineOfSight and InView are filled in per light for the shadow quality
        /// choice.
        /// </summary>
        public bool ContainsViewer;     // la cámara está dentro del rango de la luz
    }
}
