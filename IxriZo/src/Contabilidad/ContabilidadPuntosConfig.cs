using System;
using System.Collections.Generic;
using System.Globalization;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad;

/// <summary>
/// Lectura y escritura del método contable de los puntos de lealtad y del porcentaje de canje
/// esperado, fijados por ejercicio.
/// </summary>
public static class ContabilidadPuntosConfig
{
    public const string ClaveMetodo = "CONT_PUNTOS_METODO";
    /// <summary>
    /// This is the current value; each fiscal year also has its own frozen copy under
    /// ClaveCanjeEjercicio.
    /// </summary>
    public const string ClaveCanje = "CONT_PUNTOS_CANJE_ESPERADO";           // valor vigente

    public static string ClaveEjercicio(int ejercicio) => $"{ClaveMetodo}_{ejercicio}";

    /// <summary>Por ejercicio: mismo criterio que el método —el que rige el ejercicio era el
    /// vigente al contabilizarse sus operaciones, no el que se tenga después.</summary>
    public static string ClaveCanjeEjercicio(int ejercicio) => $"{ClaveCanje}_{ejercicio}";

    /// <summary>% de canje esperado. Inválido o fuera de 1–100 = null (el llamador decide el
    /// marcador que rige hasta arreglarlo).</summary>
    public static decimal? InterpretarCanje(string? valor)
    {
        // Accepts "75", "75 %" and "75,5": the trailing percent sign is dropped and a comma is
        // read as the decimal point.
        string s = (valor ?? "").Trim().TrimEnd('%').Trim().Replace(',', '.');
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) return null;
        // Zero is rejected together with negatives; the valid range is (0, 100].
        if (v <= 0m || v > 100m) return null;
        return Math.Round(v, 2);
    }

    /// <summary>
    /// Writes at most two decimals in invariant culture, so InterpretarCanje reads back the same
    /// value (75.5 is written as "75.5").
    /// </summary>
    public static string EscribirCanje(decimal pct) => pct.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// When the current value is missing or invalid, full redemption (100) applies.
    /// </summary>
    public static decimal CanjeVigente()
        => InterpretarCanje(new ConfigService().GetGlobal(ClaveCanje)) ?? 100m;

    public static decimal? CanjeFijado(int ejercicio)
        => InterpretarCanje(new ConfigService().GetGlobal(ClaveCanjeEjercicio(ejercicio)));

    /// <summary>Factor 0–1 con el que rige el ejercicio: su gemelo si está, el vigente si no.</summary>
    public static decimal FactorCanje(int ejercicio)
        => (CanjeFijado(ejercicio) ?? CanjeVigente()) / 100m;

    /// <summary>
    /// Freezes the current percentage under the year's key the first time; later calls return the
    /// frozen value and write no audit entry.
    /// </summary>
    public static decimal FijarCanjeSiFalta(int ejercicio)
    {
        if (CanjeFijado(ejercicio) is decimal f) return f;
        decimal pct = CanjeVigente();
        new ConfigService().SetGlobal(ClaveCanjeEjercicio(ejercicio), EscribirCanje(pct));
        AuditLogService.Log("Contabilidad", "CanjeEsperadoFijado",
            $"Porcentaje de canje esperado de los puntos del ejercicio {ejercicio}: fijado en {EscribirCanje(pct)} % al " +
            "contabilizar sus primeros movimientos de puntos.",
            "Configuracion", ClaveCanjeEjercicio(ejercicio), "Info", null);
        return pct;
    }

    public static List<(int Ejercicio, decimal Pct)> CanjesFijados(int desde, int hasta)
    {
        var l = new List<(int, decimal)>();
        // Walks from the newest year back to the oldest, so the list comes out in descending
        // order.
        for (int ej = hasta; ej >= desde; ej--)
            if (CanjeFijado(ej) is decimal v) l.Add((ej, v));
        return l;
    }

    public static Func<int, decimal> LectorCanje()
    {
        var memo = new Dictionary<int, decimal>();
        // The memo is never invalidated: a percentage fixed after the first read is not seen by
        // the same reader.
        return ej => memo.TryGetValue(ej, out decimal f) ? f : memo[ej] = FactorCanje(ej);
    }

    public static MetodoPuntos? Interpretar(string? valor)
    {
        string s = (valor ?? "").Trim();
        // Only these two words are recognised, ignoring case; anything else is treated as unset.
        if (s.Equals("Pasivo", StringComparison.OrdinalIgnoreCase)) return MetodoPuntos.PasivoAlOtorgar;
        if (s.Equals("Descuento", StringComparison.OrdinalIgnoreCase)) return MetodoPuntos.DescuentoAlCanjear;
        return null;
    }

    /// <summary>Método de un ejercicio: el suyo si se fijó; el vigente como respaldo.</summary>
    public static MetodoPuntos Metodo(int ejercicio)
        => Interpretar(new ConfigService().GetGlobal(ClaveEjercicio(ejercicio)))
           ?? Interpretar(new ConfigService().GetGlobal(ClaveMetodo)) ?? MetodoPuntos.DescuentoAlCanjear;

    public static string Escribir(MetodoPuntos m)
        => m == MetodoPuntos.PasivoAlOtorgar ? "Pasivo" : "Descuento";

    public static string Nombre(MetodoPuntos m)
        => m == MetodoPuntos.PasivoAlOtorgar ? "pasivo al otorgar" : "descuento al canjear";

    /// <summary>Lo que el negocio tiene configurado AHORA (el de los movimientos nuevos).</summary>
    public static MetodoPuntos Vigente() => Interpretar(new ConfigService().GetGlobal(ClaveMetodo)) ?? MetodoPuntos.DescuentoAlCanjear;

    /// <summary>
    /// El método FIJADO de un ejercicio: con qué se contabilizaron sus puntos. Null = todavía no se
    /// fijó.
    /// </summary>
    public static MetodoPuntos? Fijado(int ejercicio)
        => Interpretar(new ConfigService().GetGlobal(ClaveEjercicio(ejercicio)));

    public static List<(int Ejercicio, MetodoPuntos Metodo)> Fijados(int desde, int hasta)
    {
        var l = new List<(int, MetodoPuntos)>();
        for (int ej = hasta; ej >= desde; ej--)
            if (Fijado(ej) is MetodoPuntos m) l.Add((ej, m));
        return l;
    }

    /// <summary>
    /// Garantiza el por-ejercicio: la primera vez que se materializa algo de un ejercicio, el método
    /// vigente se graba A SU NOMBRE. Idempotente.
    /// </summary>
    public static MetodoPuntos FijarSiFalta(int ejercicio)
    {
        // The percentage is fixed before checking the method, so a year whose method is already
        // fixed still gets its percentage frozen.
        FijarCanjeSiFalta(ejercicio);   // el % esperado gemelo, con el mismo ciclo de vida
        if (Fijado(ejercicio) is MetodoPuntos f) return f;
        var m = Vigente();
        // Stores the label returned by Escribir so that Interpretar can read it back.
        new ConfigService().SetGlobal(ClaveEjercicio(ejercicio), Escribir(m));
        AuditLogService.Log("Contabilidad", "MetodoPuntosFijado",
            $"Método de los puntos de lealtad del ejercicio {ejercicio}: fijado en «{Nombre(m)}» al contabilizar sus primeros " +
            "movimientos de puntos.", "Configuracion", ClaveEjercicio(ejercicio));
        return m;
    }

    /// <summary>
    /// Lector cacheado para los bucles: el método de cada ejercicio se consulta una vez.
    /// </summary>
    public static Func<int, MetodoPuntos> Lector() { var memo = new Dictionary<int, MetodoPuntos>(); return ej => memo.TryGetValue(ej, out var m) ? m : memo[ej] = Metodo(ej); }
}
