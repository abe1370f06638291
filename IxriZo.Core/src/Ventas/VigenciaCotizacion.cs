using System;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Resultado de evaluar la vigencia de una cotización.
/// </summary>
public readonly struct PlanVigencia
{
    public bool Vencida { get; }
    public int DiasTranscurridos { get; }
    public int DiasVigencia { get; }
    public DateTime? Vence { get; }
    public bool FechaAdelantada { get; }
    public string Motivo { get; }

    internal PlanVigencia(bool vencida, int transcurridos, int vigencia,
        DateTime? vence, bool adelantada, string motivo)
    {
        Vencida = vencida;
        DiasTranscurridos = transcurridos;
        DiasVigencia = vigencia;
        Vence = vence;
        FechaAdelantada = adelantada;
        Motivo = motivo;
    }
}

public static class VigenciaCotizacion
{
    /// <summary>
    /// Cuenta la EDAD DESDE SU FECHA: hoy menos la fecha de la cotización. Si supera los días
    /// que le puso la hoja, está vencida.
    /// </summary>
    public static PlanVigencia Evaluar(DateTime fechaCotizacion, DateTime hoy, int diasVigencia)
    {
        var cotizada = fechaCotizacion.Date;
        var ahora = hoy.Date;

        bool adelantada = cotizada > ahora;
        // A quote dated after today counts zero elapsed days, so it never reads as expired. Both
        // dates are truncated to midnight first, so the hour of day never shifts the count.
        int transcurridos = adelantada ? 0 : (int)(ahora - cotizada).TotalDays;

        // Zero or negative validity means no deadline was entered. Such a quote never expires, and
        // the reported validity becomes 0 with no due date.
        if (diasVigencia <= 0)
            return new PlanVigencia(false, transcurridos, 0, null, adelantada,
                "Sin plazo capturado: la cotización no vence.");

        var vence = cotizada.AddDays(diasVigencia);
        // The due day itself is still valid. Dated 01/03 with 10 days, it is due 11/03 and is
        // expired only from 12/03.
        bool vencida = !adelantada && ahora > vence;

        string motivo = vencida
            ? $"La cotización es del {cotizada:dd/MM/yyyy} y venció el {vence:dd/MM/yyyy} " +
              $"({transcurridos} días, el plazo es de {diasVigencia})."
            : adelantada
                ? $"La cotización tiene fecha posterior a hoy ({cotizada:dd/MM/yyyy}). Se respeta su precio."
                : $"Vigente: vence el {vence:dd/MM/yyyy}.";

        return new PlanVigencia(vencida, transcurridos, diasVigencia, vence, adelantada, motivo);
    }

    /// <summary>
    /// La fecha que cuenta: la de CREACIÓN del registro; la «Fecha» de la hoja solo de respaldo
    /// si el registro es más viejo y aún no trae Fecha_Creacion.
    /// </summary>
    public static DateTime? FechaQueCuenta(DateTime? fechaCreacion, DateTime? fecha)
    {
        // The creation date wins whenever it is present. The sheet's date is used only when
        // creation is null, and the result is null only if both are.
        return fechaCreacion ?? fecha;
    }

    /// <summary>
    /// La expresión SQL de la fecha que cuenta: ISNULL de la creación y, si falta, la «Fecha»
    /// de la hoja. Así un registro viejo —de antes que existiera Fecha_Creacion— no queda fuera
    /// de la revisión. Si no se indica la columna de creación, la consulta usa solo «Fecha».
    /// </summary>
    public static string ExpresionFechaSql(string colCreacion, string colFecha)
    {
        // A blank creation column yields the bare date column. Otherwise ISNULL mirrors
        // FechaQueCuenta, so SQL filtering and in-memory evaluation pick the same date.
        return string.IsNullOrWhiteSpace(colCreacion)
            ? colFecha
            : $"ISNULL({colCreacion}, {colFecha})";
    }
}
