namespace TALRONOR.Perf.Logic
{
    public struct FrameSummary
    {
        public int Frames;
        public double Seconds;
        public double AvgMs, AvgFps;
        public double P50Ms, P95Ms, P99Ms;
        public double Low1Fps, Low01Fps;
        public double WorstMs;
        /// <summary>
        /// Over33 and Over50 count frames slower than 33 and 50 ms.
        /// </summary>
        public int Over33, Over50;
    }
}
