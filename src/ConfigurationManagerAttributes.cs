namespace TALRONOR.Perf
{
    /// <summary>
    /// Pistas para un gestor de ajustes, que las lee por nombre: el orden de la opción y si es avanzada.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdvanced;
    }
}
