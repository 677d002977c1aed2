/*
 * Lists four benchmark phases: Settle, Warmup, Measure and Done.
 */
namespace TALRONOR.Perf.Logic
{
    public enum BenchPhase { Settle, Warmup, Measure, Done }
}
