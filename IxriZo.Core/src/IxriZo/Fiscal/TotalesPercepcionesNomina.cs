namespace IxriZo.Fiscal;

/// <summary>
/// Separa y suma las percepciones de un recibo de nómina por el tratamiento que
/// les da el SAT en el complemento 1.2.
///
/// El catálogo c_TipoPercepcion mete en el mismo lugar cosas de naturaleza muy
/// distinta: sueldos, tiempo extra, vacaciones, compensaciones y también las que
/// NO son sueldo: la prima de antigüedad (022), la indemnización por despido (023),
/// la indemnización por riesgo de trabajo (025), la jubilación por edad o tiempo
/// de servicios (039) y la jubilación por incapacidad o riesgo de trabajo (044).
///
/// Eso afecta DOS cosas del XML:
///
///   - Cada percepción suma a SU casilla del impuesto (gravado o exento) sin
///     importar de qué tipo sea.
///   - El bloque Percepciones lleva TRES totales, NO uno solo:
///       TotalSueldos                    = lo que NO es separación ni jubilación
///       TotalSeparacionIndemnizacion    = suma de las percepciones 022, 023 y 025
///       TotalJubilacionPensionRetiro    = suma de las percepciones 039 y 044
///       TotalPercepciones               = TotalSueldos + lo de arriba
/// </summary>
public static class TotalesPercepcionesNomina
{
    /// <summary>Claves del catálogo SAT que el SAT trata como separación e indemnización.</summary>
    public static readonly IReadOnlyCollection<string> ClavesSeparacion = new[] { "022", "023", "025" };

    /// <summary>Claves del catálogo SAT que el SAT trata como jubilación, pensión o retiro.</summary>
    public static readonly IReadOnlyCollection<string> ClavesJubilacion = new[] { "039", "044" };

    /// <summary>
    /// Indica si una percepción se reporta como separación o indemnización.
    /// </summary>
    public static bool EsSeparacion(string tipo) => ClavesSeparacion.Contains(Normalizar(tipo));

    /// <summary>
    /// A null or padded type is normalized first, so " 039" counts as retirement and null counts as
    /// neither group.
    /// </summary>
    public static bool EsJubilacion(string tipo) => ClavesJubilacion.Contains(Normalizar(tipo));

    /// <summary>
    /// Reparte las percepciones en tres grupos: sueldos, separación y
    /// jubilación. El tipo trae espacios de más en bases antiguas, de ahí la
    /// normalización antes de comparar; si no, "022 " se dejaría en los sueldos.
    /// </summary>
    public static Totales Calcular(IEnumerable<(string TipoPercepcion, decimal ImporteGravado, decimal ImporteExento)> percepciones)
    {
        // A null sequence is treated as an empty receipt. The list is materialized once because it
        // is walked by three group sums and two tax sums.
        var lista = (percepciones ?? []).ToList();

        // Salaries are everything outside both lists, so an unknown or empty type lands here. Each
        // entry falls in exactly one group, so the three groups add up to gravado plus exento.
        // Example: ("001",100,0) and ("022 ",50,10) give sueldos 100, separación 60, jubilación
        // null, gravado 150, exento 10 and TotalPercepciones 160.
        var sueldos = Sumar(t => !EsSeparacion(t) && !EsJubilacion(t), lista);
        var separacion = Sumar(EsSeparacion, lista);
        var jubilacion = Sumar(EsJubilacion, lista);

        return new Totales(
            TotalSueldos: sueldos,
            TotalSeparacionIndemnizacion: separacion,
            TotalJubilacionPensionRetiro: jubilacion,
            TotalGravado: lista.Sum(p => p.ImporteGravado),
            TotalExento: lista.Sum(p => p.ImporteExento));
    }

    /// <summary>
    /// Decide si el recibo puede timbrarse. Devuelve el MOTIVO en texto claro, para
    /// el mensaje que ve el usuario, o <c>null</c> si el recibo es timbrable.
    ///
    /// Trae separación o jubilación → HOY no se puede: el complemento que exige el
    /// SAT en ese caso (los nodos SeparacionIndemnizacion y JubilacionPensionRetiro)
    /// todavía no se genera en este sistema, y el PAC lo rechazaría con un mensaje que
    /// al usuario no le dice nada.
    /// </summary>
    public static string MotivoNoTimbrable(IEnumerable<string> tiposPercepcion) => MotivoNoTimbrable(tiposPercepcion, false);

    /// <summary>
    /// Decide si el recibo puede timbrarse. Devuelve el MOTIVO en texto claro, para
    /// el mensaje que ve el usuario, o <c>null</c> si el recibo es timbrable.
    ///
    /// Trae separación (022, 023 o 025) → el SAT exige entonces la información de
    /// SeparacionIndemnizacion: años de servicio, último sueldo mensual e ingreso
    /// acumulable. Si ese dato ya se capturó, el complemento lo lleva y SÍ se puede
    /// timbrar → <paramref name="conDatosSeparacion"/> en true omite el motivo.
    ///
    /// Trae jubilación → el nodo que la llevaría no existe en esta versión, así que no
    /// se puede importe lo que se capture.
    /// </summary>
    public static string? MotivoNoTimbrable(IEnumerable<string> tiposPercepcion, bool conDatosSeparacion)
    {
        // Types are trimmed and de-duplicated so that "022" and "022 " show only once in the
        // message.
        var tipos = (tiposPercepcion ?? []).Select(Normalizar).Distinct().ToList();

        // With the severance data already captured, severance keys stop blocking the receipt.
        // Retirement keys below are not affected by this flag.
        var separacion = conDatosSeparacion
            ? []
            : tipos.Where(t => ClavesSeparacion.Contains(t)).OrderBy(t => t, StringComparer.Ordinal).ToList();
        // Ordinal ordering keeps the list of keys in the message stable whatever order the receipt
        // uses.
        var jubilacion = tipos.Where(t => ClavesJubilacion.Contains(t)).OrderBy(t => t, StringComparer.Ordinal).ToList();

        // With nothing blocking, null signals a receipt that can be stamped. An empty or null
        // input also ends here.
        if (separacion.Count == 0 && jubilacion.Count == 0)
        {
            return null;
        }

        // Severance keys come before retirement keys, for example "022, 025, 039".
        var claves = string.Join(", ", separacion.Concat(jubilacion));
        // The wording names only the nodes that are actually missing, so a receipt with both
        // groups asks for both nodes.
        var parte = separacion.Count > 0 && jubilacion.Count > 0
            ? "los nodos «SeparacionIndemnizacion» y «JubilacionPensionRetiro»"
            : separacion.Count > 0
                ? "el nodo «SeparacionIndemnizacion» (años de servicio, último sueldo mensual e ingreso acumulable)"
                : "el nodo «JubilacionPensionRetiro»";

        return $"Este recibo trae percepciones con clave SAT {claves} (prima de antigüedad, indemnización "
            + $"o jubilación). Con ellas el SAT exige {parte}, que esta versión del sistema todavía "
            + "no genera, así que el PAC rechazaría el timbrado. No se envió nada. El recibo se puede "
            + "calcular e imprimir; para timbrarlo hace falta esa parte del complemento, que llega en una "
            + "versión próxima.";
    }

    /// <summary>
    /// Null becomes an empty string, which matches no key and is therefore counted as salary.
    /// </summary>
    private static string Normalizar(string tipo) => (tipo ?? "").Trim();

    private static decimal? Sumar(
        Func<string, bool> cual,
        List<(string TipoPercepcion, decimal ImporteGravado, decimal ImporteExento)> lista)
    {
        // The group's predicate receives the raw type; EsSeparacion and EsJubilacion do their own
        // trimming.
        var del_grupo = lista.Where(p => cual(p.TipoPercepcion)).ToList();

        // An empty group returns null rather than 0. This lets a caller tell "no such earnings"
        // apart from earnings that add up to zero. TotalPercepciones treats null as 0.
        return del_grupo.Count == 0
            ? null
            : del_grupo.Sum(p => p.ImporteGravado + p.ImporteExento);
    }

    /// <param name="TotalSueldos">
    /// null si el recibo NO trae sueldos.
    /// </param>
    public sealed record Totales(
        decimal? TotalSueldos,
        decimal? TotalSeparacionIndemnizacion,
        decimal? TotalJubilacionPensionRetiro,
        decimal TotalGravado,
        decimal TotalExento)
    {
        /// <summary>Sueldos + separación + jubilación.</summary>
        public decimal TotalPercepciones =>
            (TotalSueldos ?? 0) + (TotalSeparacionIndemnizacion ?? 0) + (TotalJubilacionPensionRetiro ?? 0);
    }
}
