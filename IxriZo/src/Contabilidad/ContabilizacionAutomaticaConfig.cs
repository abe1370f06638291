using System;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Fecha de arranque de la contabilización automática.
    /// </summary>
    public static class ContabilizacionAutomaticaConfig
    {
        /// <summary>
        /// No method in this class reads or writes under this key.
        /// </summary>
        public const string ClaveFechaInicio = "CONT_AUTOMATICA_DESDE";

        /// <summary>
        /// Ventas, Cobros y Gastos comparten una sola fecha de inicio, guardada en una sola fila.
        /// </summary>
        public static DateTime? FechaInicio()
        {
            // Ventas, Cobros and Gastos share this one key, so changing the date for one changes
            // it for all three; GuardarFechaInicio must write the same key or this read will not
            // see it.
            return FechasInicioContables.Leer("VENTAS_COBROS_GASTOS");
        }

        /// <summary>
        /// Interpreta el valor guardado.
        /// </summary>
        public static DateTime? Interpretar(string v)
        {
            return InicioContabilizacion.Interpretar(v);
        }

        /// <summary>Guarda el inicio en la fila de Ventas, Cobros y Gastos, que es la que lee
        /// <see cref="FechaInicio"/>.</summary>
        public static void GuardarFechaInicio(DateTime? fecha)
        {
            // Same key as FechaInicio reads; a different key here would save a date that
            // FechaInicio never returns.
            FechasInicioContables.Guardar("VENTAS_COBROS_GASTOS", fecha);
        }
    }
}
