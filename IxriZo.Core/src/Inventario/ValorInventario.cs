namespace IxriZo.Core.Inventario;

/// <summary>
/// ¿Cuánto vale el stock que hay en físico? Junta en una sola cifra
/// (existencia x costo) el valor de cada renglón y dice de dónde salió el costo.
///
/// Costos, en el orden en que se fía:
///   1. Promedio ponderado — refleja lo que costó meter lo que hay encima.
///   2. Última entrada — cuando el renglón apenas se estrenó y su promedio
///      todavía está en 0.
///   3. Precio de lista — para el renglón que no tiene ni promedio ni
///      última entrada.
///   4. Sin costo — la cifra del almacén queda CORTA y hay que decirlo.
/// </summary>
public static class ValorInventario
{
    /// <summary>Decimales del costo unitario. 4 conserva el promedio ponderado
    /// (4/27 = 0.1481): si se trunca a 2 el valor se corre en cada renglón y
    /// el total del almacén deja de cuadrar.</summary>
    public const int DecimalesCosto = 4;

    /// <summary>Decimales del valor del renglón (dinero).</summary>
    public const int DecimalesValor = 2;

    /// <summary>
    /// Costo con el que se valúa HOY el stock: el promedio ponderado de lo
    /// que costó, y sólo si no hay ninguno la última entrada, y sólo si no
    /// las hay el precio de lista. Un costo en cero no cuenta.
    /// </summary>
    public static (decimal Costo, FuenteCosto Fuente) CostoActual(decimal? promedio, decimal? ultimo, decimal? catalogo)
    {
        // A cost of exactly 0 or below is skipped like a null, so a zeroed average falls through
        // to the last entry instead of valuing the row at nothing.
        if (promedio is { } p && p > 0m) return (p, FuenteCosto.Promedio);
        if (ultimo   is { } u && u > 0m) return (u, FuenteCosto.Ultimo);
        if (catalogo is { } k && k > 0m) return (k, FuenteCosto.Catalogo);
        return (0m, FuenteCosto.SinCosto);
    }

    /// <summary>
    /// Costo al que habría que reponer: la ÚLTIMA ENTRADA primero, porque
    /// ése es el que le cuesta al negocio comprarlo hoy; el promedio sólo
    /// si el renglón nunca recibió nada por ahí (mercancía héredada de una
    /// carga de inventario). Sirve para decir el cambio si se revalúa.
    /// </summary>
    public static (decimal Costo, FuenteCosto Fuente) CostoReposicion(decimal? promedio, decimal? ultimo, decimal? catalogo)
    {
        // Same three sources as CostoActual but last entry first; keep the zero-skip identical so
        // the two only differ in priority.
        if (ultimo   is { } u && u > 0m) return (u, FuenteCosto.Ultimo);
        if (promedio is { } p && p > 0m) return (p, FuenteCosto.Promedio);
        if (catalogo is { } k && k > 0m) return (k, FuenteCosto.Catalogo);
        return (0m, FuenteCosto.SinCosto);
    }

    /// <summary>
    /// Valúa UN renglón: el costo con el que hoy vale el stock y el de
    /// reponerlo, ambos multiplicados por la existencia. Los dos van
    /// redondeados a <see cref="DecimalesCosto"/> antes del producto —si el
    /// resultado se muestra en pesos, nadie quiere reventarse un centavo
    /// invisible contra el total del almacén.
    /// </summary>
    public static ValuacionRenglon Valuar(decimal existencia, decimal? costoPromedio, decimal? costoUltimo, decimal? costoCatalogo)
    {
        var (cvInv, fuente) = CostoActual(costoPromedio, costoUltimo, costoCatalogo);
        var (cvRep, fuenteRep) = CostoReposicion(costoPromedio, costoUltimo, costoCatalogo);

        // Rounding the unit cost before multiplying: 12 units at 4/27 uses 0.1481, giving 1.78
        // rather than a value built on the unrounded cost.
        cvInv = decimal.Round(cvInv, DecimalesCosto, MidpointRounding.AwayFromZero);
        cvRep = decimal.Round(cvRep, DecimalesCosto, MidpointRounding.AwayFromZero);

        // AwayFromZero on the row value: 2.345 becomes 2.35, and -2.345 becomes -2.35, so negative
        // stock mirrors positive stock.
        var valor = decimal.Round(existencia * cvInv, DecimalesValor, MidpointRounding.AwayFromZero);
        var valRep = decimal.Round(existencia * cvRep, DecimalesValor, MidpointRounding.AwayFromZero);

        var sinCosto = fuente == FuenteCosto.SinCosto;
        var negativo = existencia < 0m;

        // Order matters: a row with no cost and negative stock gets the no-cost note, since it
        // adds nothing to the total either way.
        var nota = sinCosto
            ? "Sin costo capturado: este renglón NO suma al valor del almacén, y el total sale corto por lo que valga esta mercancía."
            : negativo
            ? "Existencia NEGATIVA: el renglón resta del valor porque así está el libro. Es un descuadre que se arregla en el conteo físico, no aquí."
            : valRep == valor
            ? "Reponerlo hoy costaría lo mismo: revaluar no cambiaría nada."
            : valRep > valor
            ? "Reponerlo hoy costaría MÁS: revaluar subiría el valor del almacén."
            : "Reponerlo hoy costaría MENOS: revaluar bajaría el valor del almacén.";

        // The difference is replacement minus current, so a positive figure means revaluing would
        // raise the warehouse value.
        return new ValuacionRenglon(existencia, cvInv, fuente, cvRep, fuenteRep,
            valor, valRep,
            decimal.Round(valRep - valor, DecimalesValor, MidpointRounding.AwayFromZero),
            sinCosto, negativo, nota);
    }

    /// <summary>Totales de la pantalla: renglones vistos, cuántos sin costo
    /// (que quitan al total y deben avisarse) y negativos.</summary>
    public readonly record struct Totales(int Renglones, int SinCosto, int Negativos, decimal Valor, decimal ValorReposicion, decimal Diferencia);

    /// <summary>
    /// Suma para los totales del pie. Los renglones sin costo NO
    /// entran como 0 silencioso: se cuentan aparte para que la cifra no se
    /// lea como completa.
    /// </summary>
    public static Totales Sumar(IEnumerable<ValuacionRenglon> renglones)
    {
        var n = 0;
        var sinCosto = 0;
        var neg = 0;
        decimal valor = 0m, rep = 0m;

        // A null sequence yields all-zero totals instead of throwing.
        foreach (var r in renglones ?? Array.Empty<ValuacionRenglon>())
        {
            n++;
            // Rows without cost are counted but skip the negative count and the sums; a negative
            // row with no cost is reported only under SinCosto.
            if (r.SinCosto) { sinCosto++; continue; }
            if (r.ExistenciaNegativa) neg++;
            valor += r.Valor;
            rep += r.ValorReposicion;
        }

        // Ya cada renglón viene a 2; el redondeo final es por si llega una
        // suma con otra precisión.
        return new Totales(n, sinCosto, neg,
            decimal.Round(valor, DecimalesValor, MidpointRounding.AwayFromZero),
            decimal.Round(rep, DecimalesValor, MidpointRounding.AwayFromZero),
            decimal.Round(rep - valor, DecimalesValor, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// El costo de reposición tal cual lo arma el SQL de la pantalla: última
    /// entrada, luego promedio, luego precio de lista, y al final 0 para que
    /// el COALESCE jamás devuelva NULL. Se devuelve el FRAGMENTO, no la
    /// expresión armada.
    /// <para>
    /// Las banderas <c>hay*</c> dicen qué columnas existen en la base: meter
    /// una columna que no está revienta el SELECT completo con «La columna no
    /// es válida».
    /// </para>
    /// </summary>
    public static string ExpresionReposicionSql(bool hayPromedio, bool hayUltimo, bool hayCatalogo,
        string aliasExistencias = "e", string aliasArticulo = "ar")
    {
        var partes = new List<string>();
        // Order of the parts sets COALESCE priority and must match CostoReposicion: last entry,
        // then average, then list price.
        if (hayUltimo) partes.Add($"NULLIF({aliasExistencias}.CostoUltimo,0)");
        if (hayPromedio) partes.Add($"NULLIF({aliasExistencias}.CostoPromedio,0)");
        // List price is not wrapped in NULLIF, so a 0 there is taken as the cost instead of
        // falling through; the C# side skips it.
        if (hayCatalogo) partes.Add($"{aliasArticulo}.Costo");
        // With no known column the fragment is the literal 0, never an empty COALESCE, which SQL
        // rejects.
        if (partes.Count == 0) return "0";
        // Trailing 0 guarantees a non-NULL result even when every column is NULL.
        partes.Add("0");
        return "COALESCE(" + string.Join(", ", partes) + ")";
    }
}
