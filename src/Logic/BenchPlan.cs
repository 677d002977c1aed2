namespace TALRONOR.Perf.Logic;

/// <summary>
/// Las fases de una corrida comparable: asienta, calienta y mide.
/// Cero tiempo de Unity por dentro: el tiempo corrido entra por parámetro, y así
/// se prueba. El asentado termina cuando la cola lleva un rato sin nada por crear,
/// o al llegar a su tope de tiempo.
/// </summary>
public sealed class BenchPlan
{
    /// <summary>Tiempo sin trabajo de spawn a la redonda para decir que asentó.</summary>
    public const float SettleQuietSeconds = 5f;

    /// <summary>Tope del asentado: un base grande tarda en sacar su cola.</summary>
    public const float SettleMaxSeconds = 60f;

    /// <summary>Tiempo de calentamiento antes de medir.</summary>
    public const float WarmupSeconds = 5f;

    /// <summary>Inclinación de la cámara durante el barrido, hacia abajo y luego hacia arriba.</summary>
    public const float SweepPitch = 8f;

    public BenchPlan(float measureSeconds)
    {
        // Measurements shorter than 5 s are raised to 5 s.
        MeasureSeconds = measureSeconds < 5f ? 5f : measureSeconds;
        Phase = BenchPhase.Settle;
    }

    public float MeasureSeconds { get; }

    public BenchPhase Phase { get; private set; }

    /// <summary>Segundos corridos en la fase que está.</summary>
    public float PhaseTime { get; private set; }

    /// <summary>Se llegó al tope sin asentarse.</summary>
    public bool SettleTimedOut { get; private set; }

    private float _quiet;

    /// <summary>
    /// Un cuadro, con su intervalo real <paramref name="dt"/> y lo que queda
    /// por crear en <paramref name="pending"/>.
    /// </summary>
    public BenchPhase Step(float dt, int pending)
    {
        // A negative interval would run the phase clock backwards.
        if (dt < 0f) dt = 0f;
        PhaseTime += dt;
        switch (Phase)
        {
            case BenchPhase.Settle:
                // Any pending work resets the quiet timer, so settling needs 5 seconds in a row
                // with an empty queue.
                _quiet = pending <= 0 ? _quiet + dt : 0f;
                if (_quiet >= SettleQuietSeconds)
                    Enter(BenchPhase.Warmup);
                else if (PhaseTime >= SettleMaxSeconds)
                {
                    SettleTimedOut = true;
                    Enter(BenchPhase.Warmup);
                }
                break;
            case BenchPhase.Warmup:
                if (PhaseTime >= WarmupSeconds) Enter(BenchPhase.Measure);
                break;
            case BenchPhase.Measure:
                if (PhaseTime >= MeasureSeconds) Enter(BenchPhase.Done);
                break;
        }
        return Phase;
    }

    private void Enter(BenchPhase phase)
    {
        Phase = phase;
        // Each phase measures its time from zero.
        PhaseTime = 0f;
    }

    /// <summary>
    /// Rumbo e inclinación del barrido, a <paramref name="t"/> segundos en una fase de
    /// <paramref name="duration"/>: una vuelta entera en la primera mitad y de regreso
    /// en la segunda. <c>duration &lt;= 0</c> deja el rumbo en cero.
    /// </summary>
    public static void Sweep(float t, float duration, out float yaw, out float pitch)
    {
        // Before the sweep starts, or with no duration, the camera looks down at heading zero.
        if (duration <= 0f || t <= 0f)
        {
            yaw = 0f;
            pitch = -SweepPitch;
            return;
        }
        var half = duration * 0.5f;
        if (t < half)
        {
            // Example with a 10 s phase: at t = 2.5 the yaw is 180, at t = 7.5 it is back to 180,
            // going the other way.
            yaw = 360f * t / half;
            pitch = -SweepPitch;
        }
        else
        {
            var back = (t - half) / half;
            // Clamped so times past the end of the phase stay at heading zero.
            yaw = 360f * (1f - (back > 1f ? 1f : back));
            pitch = SweepPitch;
        }
    }
}
