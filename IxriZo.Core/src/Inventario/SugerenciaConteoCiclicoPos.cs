using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxriZo.Core.Compras;
using IxriZo.Core.Ventas;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Veredicto de la sugerencia de conteo cíclico. El motivo explica la decisión
/// ("Esta caja no sugiere el conteo cíclico.", "Ya se preguntó hoy en esta
/// caja.", "Hoy no hay artículos atrasados que contar.").
/// </summary>
public readonly struct VeredictoSugerenciaCiclo
{
    public bool Sugiere { get; }
    public string Motivo { get; }
    internal VeredictoSugerenciaCiclo(bool sugiere, string motivo)
    { Sugiere = sugiere; Motivo = motivo; }
}

/// <summary>
/// Cuándo se le sugiere a esta caja iniciar el conteo cíclico: día de la
/// semana + ventana horaria + configuración + disponibilidad.
///
/// Es <b>solo sugerencia</b>. NO inicia nada: esta regla decide únicamente si
/// le PREGUNTA al cajero.
/// </summary>
public static class SugerenciaConteoCiclicoPos
{
    /// <summary>
    /// Evalúa la sugerencia sobre hechos ya reunidos, en este orden:
    /// <list type="number">
    /// <item>que el conteo cíclico esté habilitado en esta caja;</item>
    /// <item>que el inventario cíclico esté configurado (artículos por día
    /// distintos de 0);</item>
    /// <item>que no haya venta en curso;</item>
    /// <item>que no se haya preguntado ya hoy en esta caja;</item>
    /// <item>que hoy haya artículos atrasados que contar;</item>
    /// <item>que hoy sea un día configurado;</item>
    /// <item>que se esté dentro de la ventana horaria.</item>
    /// </list>
    /// Si <paramref name="dias"/> no tiene ningún día válido, vale cualquier
    /// día de la semana. <paramref name="ahora"/> se recibe de fuera: la regla
    /// es determinista.
    /// </summary>
    public static VeredictoSugerenciaCiclo Evaluar(
        bool habilitadoEnEstaCaja,
        bool cicloConfigurado,
        IReadOnlyCollection<int> dias,
        TimeSpan? horaDesde,
        TimeSpan? horaHasta,
        DateTime ahora,
        bool yaResueltoHoy,
        bool ventaEnCurso,
        int articulosPorContar)
    {
        // The order of these checks fixes which Motivo the cashier sees when several conditions
        // fail at once; reordering changes the message, not whether it suggests.
        if (!habilitadoEnEstaCaja)
            return new VeredictoSugerenciaCiclo(false, "Esta caja no sugiere el conteo cíclico.");
        if (!cicloConfigurado)
            return new VeredictoSugerenciaCiclo(false, "El inventario cíclico no está configurado " +
                "(artículos por día en 0).");
        if (ventaEnCurso)
            return new VeredictoSugerenciaCiclo(false, "Hay una venta en curso: no se interrumpe.");
        if (yaResueltoHoy)
            return new VeredictoSugerenciaCiclo(false, "Ya se preguntó hoy en esta caja.");

        // Zero or negative pending counts both mean nothing to suggest.
        if (articulosPorContar <= 0)
            return new VeredictoSugerenciaCiclo(false, "Hoy no hay artículos atrasados que contar.");

        int dow = CalendarioProveedor.DiaDe(ahora);
        // Invalid day numbers are dropped first; if none remain, the set is empty and every
        // weekday qualifies.
        HashSet<int> configurados = LimpiarDias(dias);
        if (configurados.Count > 0 && !configurados.Contains(dow))
            return new VeredictoSugerenciaCiclo(false, "Hoy (" + CalendarioProveedor.NombreDia(dow) +
                ") no está entre los días configurados.");

        // The time window is the last check, so its Motivo only appears once every other condition
        // already holds.
        var hora = VigenciaHoraOferta.Aplica(horaDesde, horaHasta, ahora);
        if (!hora.Aplica)
            return new VeredictoSugerenciaCiclo(false, hora.Motivo);

        return new VeredictoSugerenciaCiclo(true, $"Toca contar {articulosPorContar} artículo(s) hoy.");
    }

    /// <summary>
    /// Convierte la lista de días separada por comas (p. ej. "1,3,5") al
    /// conjunto de días válidos. Tolera espacios alrededor de cada número y
    /// descarta lo que no sea un día válido. Si no queda ningún día, el
    /// resultado está vacío y significa "cualquier día".
    /// </summary>
    public static HashSet<int> ParseDias(string? csv)
    {
        var d = new HashSet<int>();
        // Null or blank input returns an empty set, which callers read as "any day".
        if (string.IsNullOrWhiteSpace(csv)) return d;
        // Empty entries such as in "1,,3" are discarded by the split; tokens that do not parse or
        // are not valid days are skipped silently, as are duplicates.
        foreach (var tok in csv.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(tok.Trim(), NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out var n)
                && CalendarioProveedor.DiaValido(n))
                d.Add(n);
        }
        return d;
    }

    /// <summary>
    /// Forma inversa de <see cref="ParseDias"/>: los días válidos, ordenados y
    /// separados por comas.
    /// </summary>
    public static string DiasACsv(IEnumerable<int> dias)
        => string.Join(",", LimpiarDias(dias.ToList()).OrderBy(d => d));

    /// <summary>
    /// Shared by Evaluar and DiasACsv so both apply the same day validity rule.
    /// </summary>
    private static HashSet<int> LimpiarDias(IReadOnlyCollection<int> dias)
    {
        var d = new HashSet<int>();
        foreach (var n in dias)
            if (CalendarioProveedor.DiaValido(n)) d.Add(n);
        return d;
    }
}
