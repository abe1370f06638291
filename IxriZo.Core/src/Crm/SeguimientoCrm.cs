using System;
using System.Globalization;

namespace IxriZo.Core.Crm
{
    /// <summary>
    /// Clasificación del seguimiento de una oportunidad,
    /// COMPARTIDA por todas las pantallas CRM.
    ///
    /// <para>Solo decide con datos (sin acceso a BD ni a la pantalla).</para>
    /// </summary>
    public static class SeguimientoCrm
    {
        /// <summary>
        /// Estado del seguimiento de una oportunidad.
        /// </summary>
        public enum Estado
        {
            /// <summary>Nunca se programó un siguiente seguimiento.</summary>
            SinFecha = 0,

            /// <summary>Se planeó para una fecha futura.</summary>
            Futuro = 1,

            /// <summary>Toca hoy.</summary>
            Hoy = 2,

            /// <summary>Ya se pasó sin hacerse.</summary>
            Vencido = 3,

            /// <summary>Ganada, perdida o cancelada: no se persigue ni se alerta.</summary>
            Completado = 4,
        }

        /// <summary>
        /// Días de alerta cuando la configuración falta o no es un entero
        /// válido. Un valor configurado ≤0 APAGA la alerta.
        /// </summary>
        public const int DiasAlertaPorOmision = 7;

        /// <summary>
        /// Clasifica el seguimiento. Compara solo la fecha, sin la hora.
        /// </summary>
        public static Estado Clasificar(
            DateTime? fechaProximoSeguimiento,
            bool completado,
            DateTime ahora)
        {
            // Completion takes precedence over any scheduled date, so a closed opportunity never
            // shows as overdue.
            if (completado) return Estado.Completado;
            if (fechaProximoSeguimiento is null) return Estado.SinFecha;

            // Only dates are compared, so a follow-up at 09:00 today is still "today" at 18:00.
            DateTime fecha = fechaProximoSeguimiento.Value.Date;
            DateTime hoy = ahora.Date;
            // A date earlier than today is overdue; a date later than today is future.
            if (fecha < hoy) return Estado.Vencido;
            return fecha == hoy ? Estado.Hoy : Estado.Futuro;
        }

        /// <summary>
        /// Días que lleva sin actividad: <paramref name="ahora"/> menos la
        /// última actividad. Si nunca tuvo actividad se mide contra la FECHA DE
        /// ALTA, para que una oportunidad nueva sin tocar no salga como "0 días".
        ///
        /// <para>Si la última actividad quedó en el FUTURO (reloj adelantado),
        /// la diferencia sería negativa: se acota a cero.</para>
        /// </summary>
        public static int DiasSinActividad(
            DateTime? ultimaActividad,
            DateTime alta,
            DateTime ahora)
        {
            // Without any activity, the creation date is used, so a three-day-old untouched
            // opportunity reports 3, not 0.
            DateTime referencia = ultimaActividad ?? alta;
            // Whole calendar days: 23:59 yesterday to 00:01 today counts as 1.
            int dias = (ahora.Date - referencia.Date).Days;
            // A reference date in the future would give a negative count, which is clamped to
            // zero.
            return dias < 0 ? 0 : dias;
        }

        /// <summary>
        /// Parsea la config a días. Vacío o inválido →
        /// <see cref="DiasAlertaPorOmision"/>; ≤0 → 0 (apagado); por arriba,
        /// 365 días. Formato invariante.
        /// </summary>
        public static int LeerDiasAlerta(string? valor)
        {
            // Blank or unparseable values fall back to 7 days instead of turning the alert off.
            if (string.IsNullOrWhiteSpace(valor)) return DiasAlertaPorOmision;
            if (!int.TryParse(
                    valor.Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int dias))
                return DiasAlertaPorOmision;

            // Zero or negative disables the alert; values above 365 are capped, so "1000" becomes
            // 365.
            if (dias <= 0) return 0;
            return dias > 365 ? 365 : dias;
        }

        /// <summary>
        /// True si la oportunidad abierta superó el umbral sin moverse. Un
        /// umbral ≤0 apaga la alerta.
        /// </summary>
        public static bool Alerta(int diasSinActividad, int umbral, bool abierto)
            => abierto && umbral > 0 && diasSinActividad > umbral;

        /// <summary>
        /// Texto de actividad, siempre abreviado ("d").
        /// </summary>
        public static string TextoActividad(int diasSinActividad) => diasSinActividad switch
        {
            0 => "Actividad hoy",
            1 => "Última actividad ayer",
            _ => $"Sin actividad {diasSinActividad} d",
        };
    }
}
