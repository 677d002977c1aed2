/*
 * Holds run counts and means for sides A and B, plus percentage delta and noise.
 */
namespace TALRONOR.Perf.Logic
{
    public struct AbResult
    {
        public int RunsA, RunsB;
        public double MeanA, MeanB;

        public double DeltaPct;

        public double NoisePct;
    }
}
