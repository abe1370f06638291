using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Acota ventas/devoluciones por intervalo horario del día, no sólo por fecha.
/// Acepta los dos esquemas reales:
///  - columna <c>Hora</c> (time) separada → instante = Fecha + Hora;
///  - sin columna de hora → el instante se toma del día de <c>Fecha</c>.
/// El fragmento se ancla siempre a @desde/@hasta por fecha para conservar filtros sargables.
/// </summary>
internal static class VentaInstanteSql
{
    public const string ParamDesde = "@desde";
    /// <summary>
    /// The upper bound is exclusive, hence the distinct name; AgregarParametros must bind both
    /// names.
    /// </summary>
    public const string ParamHasta = "@hastaExcl";

    /// <summary>Expresión T-SQL del instante del renglón (alias ej. "v" para Ventas).</summary>
    public static string Expresion(string alias, bool tieneHora)
    {
        // Double CAST drops the time of day, yielding midnight of that day as datetime.
        string soloFecha = $"CAST(CAST({alias}.Fecha AS date) AS datetime)";
        if (!tieneHora)
            return soloFecha;

        // Si Fecha ya trae hora (>medianoche) se honra tal cual; si vino sólo-día, se suma el Hora.
        return $@"CASE WHEN CAST({alias}.Fecha AS datetime) > {soloFecha}
                           THEN CAST({alias}.Fecha AS datetime)
                           ELSE DATEADD(SECOND,
                                        DATEDIFF(SECOND, CAST('00:00:00' AS time),
                                                 ISNULL({alias}.Hora, CAST('00:00:00' AS time))),
                                        {soloFecha})
                      END";
    }

    /// <summary>
    /// Predicados AND para el WHERE: rango sargable por fecha más el rango del instante
    /// [@desde, @hastaExcl). Sin columna de hora el instante es la medianoche del día, así que
    /// @desde cuenta desde la medianoche de su día.
    /// </summary>
    public static string Where(string alias, bool tieneHora)
        => $@"
  AND {alias}.Fecha >= CAST({ParamDesde} AS date)
  AND {alias}.Fecha <  DATEADD(DAY, 1, CAST({ParamHasta} AS date))
  AND {Expresion(alias, tieneHora)} >= {(tieneHora ? ParamDesde : $"CAST(CAST({ParamDesde} AS date) AS datetime)")}
  AND {Expresion(alias, tieneHora)} <  {ParamHasta}";

    /// <summary>
    /// Límite SUPERIOR exclusivo: el minuto seleccionado más uno
    /// (p.ej. 12:00 → 12:01). La hora se trunca a minuto y se acota al día.
    /// </summary>
    public static DateTime HastaExclusivo(DateTime fecha, TimeSpan hora)
    {
        // fecha's own time is dropped; only the truncated hora counts. Example: 12:00:45 → 12:00 →
        // bound 12:01, so the whole 12:00 minute is included.
        DateTime baseDia = fecha.Date;
        baseDia = baseDia.Add(TruncarAMinuto(hora));
        return baseDia.AddMinutes(1);
    }

    /// <summary>Inicio inclusivo del minuto inferior (p.ej. 09:49 → 09:49:00).</summary>
    public static DateTime Desde(DateTime fecha, TimeSpan hora) =>
        fecha.Date.Add(TruncarAMinuto(hora));

    /// <summary>
    /// Trunca a minuto y acota a [00:00, 23:59]: horas negativas o de 24h o más
    /// se llevan a los límites del día.
    /// </summary>
    private static TimeSpan TruncarAMinuto(TimeSpan h)
    {
        // Out-of-range hours are clamped, never rejected; 25:00 becomes 23:59, whose exclusive
        // bound is midnight of the next day.
        if (h < TimeSpan.Zero) return TimeSpan.Zero;
        if (h >= TimeSpan.FromDays(1)) return new TimeSpan(23, 59, 0);
        return new TimeSpan(h.Hours, h.Minutes, 0);
    }

    public static void AgregarParametros(SqlCommand cmd, DateTime desde, DateTime hastaExclusivo)
    {
        // DateTime parameters (not DateTime2) so values compare directly with the datetime
        // expression built in Expresion.
        cmd.Parameters.Add(ParamDesde, System.Data.SqlDbType.DateTime).Value = desde;
        cmd.Parameters.Add(ParamHasta, System.Data.SqlDbType.DateTime).Value = hastaExclusivo;
    }
}
