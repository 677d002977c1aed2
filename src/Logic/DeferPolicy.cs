namespace TALRONOR.Perf.Logic
{
    /// <summary>
    /// Pospone la recolección periódica del heap gestionado a un momento
    /// tranquilo.
    ///
    /// Dos reglas acotan el diferimiento:
    /// <list type="bullet">
    /// <item>No se lleva más allá de <see cref="MaxDeferSeconds"/>.</item>
    /// <item>Si la memoria gestionada pasa de su umbral, se ejecuta pese a
    /// todo.</item>
    /// </list>
    /// </summary>
    public sealed class DeferPolicy
    {
        /// <summary>Llevar la limpieza más allá de este plazo pese a todo
        /// (tope de seguridad, configurable).</summary>
        public double MaxDeferSeconds = 3600;
        /// <summary>Con al menos estos segundos de inactividad se considera
        /// un momento seguro.</summary>
        public const double IdleSecondsForSafe = 30.0;

        /// <summary>
        /// -1 means nothing is pending. Any value of 0 or more is the time the first postponement
        /// began.
        /// </summary>
        private double _pendingSince = -1.0;

        public bool Pending { get { return _pendingSince >= 0.0; } }
        public double PendingSince { get { return _pendingSince; } }

        /// <summary>
        /// Decide qué hacer con una recolección que toca por plazo.
        /// </summary>
        /// <returns>True si se ejecuta ahora; false si queda pendiente.</returns>
        public bool OnPeriodic(bool enabled, bool safeMoment, double now)
        {
            // When disabled or at a safe moment, the collection runs at once and any earlier
            // pending one is dropped.
            if (!enabled || safeMoment)
            {
                _pendingSince = -1.0;
                return true;
            }
            // Only the first postponement sets the time, so later periodic calls do not push the
            // deadline back.
            if (_pendingSince < 0.0)
                _pendingSince = now;
            return false;
        }

        /// <summary>
        /// Comprueba si toca ejecutar una recolección pendiente.
        /// </summary>
        public bool Poll(bool enabled, bool safeMoment, bool memoryHigh, double now)
        {
            if (!Pending) return false;
            // The limit counts from the first postponement. With pending since 100 and a limit of
            // 3600, the collection runs when now is at least 3700, even if busy.
            if (!enabled || safeMoment || memoryHigh || (now - _pendingSince) >= MaxDeferSeconds)
            {
                _pendingSince = -1.0;
                return true;
            }
            return false;
        }

        public static bool IsSafeMoment(bool menuOpen, bool inventoryOpen, bool sleeping,
            bool loading, double idleSeconds)
        {
            // Any open menu, sleep or load is enough. Otherwise it takes 30 s or more of idle.
            return menuOpen || inventoryOpen || sleeping || loading
                || idleSeconds >= IdleSecondsForSafe;
        }
    }
}
