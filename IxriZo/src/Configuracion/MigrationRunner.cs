namespace IxriZo.Configuracion
{
    using System;

    public static partial class MigrationRunner
    {
        /// <summary>
        /// Migración pospuesta: versión, próxima oportunidad de aplicarla y motivo.
        /// </summary>
        internal readonly record struct Pospuesta(
            string Version,
            DateTime? ProximaOportunidad,
            string Motivo);
    }
}
