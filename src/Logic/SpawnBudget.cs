using System;

namespace TALRONOR.Perf.Logic
{
    /// <summary>
    /// Reparto de la aparición diferida de objetos del mundo: acota por
    /// tiempo cuántos se crean en cada pasada y lleva la cuenta de lo que
    /// queda por detrás del cupo vanilla, con un tope para que los objetos
    /// no se retrasen sin límite.
    /// </summary>
    public sealed class SpawnBudget
    {
        /// <summary>Mínimo por pasada, igual que el vanilla.</summary>
        public const int VanillaMinPerTick = 10;

        /// <summary>Techo de la cadencia medida, en pasadas por segundo.</summary>
        public const double MaxTickRate = 30.0;
        /// <summary>
        /// The rate starts at the ceiling until intervals are observed.
        /// </summary>
        private double _tickRate = MaxTickRate;

        private double _deficit;
        private bool _throttle;
        private int _minPerTick;
        private int _pending;
        private int _vanillaQuota;
        private double _budgetMs;

        /// <summary>Objetos que el reparto ha dejado por crear respecto al
        /// cupo vanilla. Vuelve a cero cuando la cola se vacía.</summary>
        public double Deficit { get { return _deficit; } }
        /// <summary>Cadencia de pasadas medida.</summary>
        public double TickRate { get { return _tickRate; } }
        public bool Throttling { get { return _throttle; } }
        public int ThrottledTicks { get; private set; }

        /// <summary>
        /// Actualiza la cadencia medida con el intervalo de una pasada,
        /// acotada entre 1 y <see cref="MaxTickRate"/>.
        /// </summary>
        public void ObserveTickInterval(double seconds)
        {
            if (seconds <= 0.0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return;
            // The instant rate is clamped to 1..30 per second. An interval of 0.05 s gives 20.
            double instant = Math.Min(MaxTickRate, Math.Max(1.0, 1.0 / seconds));
            // Moves 10% toward each sample. From 30, a sample of 20 moves the rate to 29.
            _tickRate += (instant - _tickRate) * 0.1; // media móvil contra el jitter
        }

        /// <summary>Retraso acumulado a partir del cual se deja de limitar.</summary>
        public double DeficitCap(double maxExtraDelaySeconds)
        {
            // The cap is in objects: seconds × 10 × tick rate. For example, 2 s at 30 passes per
            // second gives 600.
            return Math.Max(0.0, maxExtraDelaySeconds) * VanillaMinPerTick * _tickRate;
        }

        /// <summary>
        /// Prepara una pasada. Solo se limita fuera de la pantalla de carga,
        /// con presupuesto de tiempo positivo, más pendientes que el mínimo y
        /// el retraso acumulado por debajo de su tope.
        /// </summary>
        /// <param name="loadingScreen">Se está en la pantalla de carga.</param>
        /// <param name="budgetMs">Presupuesto de tiempo de la pasada, en ms.</param>
        /// <param name="maxExtraDelaySeconds">Plazo efectivo del retraso.</param>
        public void BeginTick(int pending, int minPerTick, bool loadingScreen,
            double budgetMs, double maxExtraDelaySeconds)
        {
            _pending = Math.Max(0, pending);
            _minPerTick = Math.Max(1, minPerTick);
            // The vanilla quota is 1% of pending, but never below the minimum. With 2500 pending
            // and a minimum of 10, it is 25.
            _vanillaQuota = Math.Max(_pending / 100, _minPerTick);
            _budgetMs = budgetMs;
            // Once the deficit reaches its cap, throttling stays off until the queue empties and
            // EndTick resets the deficit.
            _throttle = !loadingScreen && budgetMs > 0.0 && _pending > _minPerTick
                     && _deficit < DeficitCap(maxExtraDelaySeconds);
        }

        /// <summary>
        /// Cierto mientras no se limite, no se haya llegado al mínimo o quede
        /// tiempo del presupuesto.
        /// </summary>
        public bool AllowMore(int createdThisTick, double elapsedMs)
        {
            // At least minPerTick objects are always created, even after the time budget is spent.
            return !_throttle || createdThisTick < _minPerTick || elapsedMs < _budgetMs;
        }

        public void EndTick(int created)
        {
            int pendingAfter = _pending - created;
            // An empty queue, or one that drained this pass, resets the deficit.
            if (_pending == 0 || pendingAfter <= 0) { _deficit = 0; return; }

            // Lo que queda por debajo del cupo vanilla se suma al retraso.
            int quota = Math.Min(_vanillaQuota, _pending);
            // The quota is capped by pending. With a quota of 25 and 10 created, the deficit grows
            // by 15.
            if (created < quota) { _deficit += quota - created; ThrottledTicks++; }
        }

        /// <summary>
        /// Plazo efectivo del retraso: el configurado, acotado a la décima
        /// parte del horizonte cuando éste es positivo.
        /// </summary>
        public static double EffectiveMaxDelay(double configuredSeconds, double horizonMinLoadedSeconds)
        {
            // Negative input counts as 0. Configured 5 s with a horizon of 20 s gives 2 s.
            double d = Math.Max(0, configuredSeconds);
            if (horizonMinLoadedSeconds > 0) d = Math.Min(d, horizonMinLoadedSeconds * 0.1);
            return d;
        }
        /// <summary>
        /// The measured tick rate and ThrottledTicks are kept.
        /// </summary>
        public void Reset() { _deficit = 0; _throttle = false; }
    }
}
