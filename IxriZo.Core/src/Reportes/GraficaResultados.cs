using System.Globalization;

namespace IxriZo.Core.Reportes;

/// <summary>
/// GRÁFICA DE UNA CONSULTA — qué columnas se pueden graficar, cuáles por X, cuáles por Y,
/// y de los renglones de la consulta cuánto le toca a cada quien.
/// </summary>
public static class GraficaResultados
{
    /// <summary>
    /// Tope de categorías que se dibujan. El total SIEMPRE se calcula sobre todos los
    /// renglones y este tope toca solo lo que se DIBUJA.
    /// </summary>
    public const int TopeCategoriasPorOmision = 20;

    /// <summary>Techo duro del tope de categorías.</summary>
    public const int TopeMaximo = 100;

    /// <summary>Etiqueta de lo que el tope junta.</summary>
    public const string EtiquetaOtros = "Otros";

    /// <summary>Etiqueta de los renglones que traen la etiqueta en blanco.</summary>
    public const string EtiquetaSinDato = "(sin dato)";

    /// <summary>
    /// Clasifica las columnas de una consulta entre las que se SUMAN y las que NOMBRAN los
    /// renglones. Recibe <c>(Nombre, Titulo, Tipo)</c> de cada columna y usa
    /// <see cref="FormatoColumna.Detectar"/> para su naturaleza y
    /// <see cref="PresentacionColumna.Titulo"/> cuando la columna no trae título.
    /// </summary>
    /// <param name="columnas">Cabeceras de la consulta.</param>
    public static IReadOnlyList<ColumnaGrafica> Clasificar(
        IEnumerable<(string Nombre, string Titulo, Type? ClrType)> columnas)
    {
        var resultado = new List<ColumnaGrafica>();
        if (columnas is null) return resultado;

        foreach (var (nombre, titulo, clr) in columnas)
        {
            // Unnamed columns are dropped entirely, so the returned list can be shorter than the
            // input.
            if (string.IsNullOrWhiteSpace(nombre)) continue;

            var naturaleza = FormatoColumna.Detectar(nombre, titulo, clr);
            var promedia = FormatoColumna.SePromedia(naturaleza);
            // A column that totals or averages is a value even if it could also name rows; only
            // text, date, date-time and code columns can serve as categories, and anything else
            // gets no role.
            var papel = FormatoColumna.SeTotaliza(naturaleza) || promedia
                ? PapelColumna.Valor
                : naturaleza is NaturalezaDato.Texto or NaturalezaDato.Fecha or NaturalezaDato.FechaHora or NaturalezaDato.Codigo
                    ? PapelColumna.Categoria
                    : PapelColumna.Ninguno;

            resultado.Add(new ColumnaGrafica
            {
                Nombre = nombre,
                Titulo = string.IsNullOrWhiteSpace(titulo) ? PresentacionColumna.Titulo(nombre) : titulo.Trim(),
                Naturaleza = naturaleza,
                Papel = papel,
                Promedia = promedia,
            });
        }

        return resultado;
    }

    /// <summary>
    /// Por qué NO se puede graficar una consulta, en ESPAÑOL ya escrito para mostrar tal cual
    /// — <c>null</c> cuando sí se puede.
    /// </summary>
    /// <param name="columnas">Las de <see cref="Clasificar"/>.</param>
    public static string? MotivoSiNoSePuede(IReadOnlyList<ColumnaGrafica>? columnas)
    {
        if (columnas is null || columnas.Count == 0)
            return "Esta consulta no tiene columnas que graficar.";

        if (!columnas.Any(c => c.Papel == PapelColumna.Valor))
            return "Esta consulta no trae ninguna columna que se pueda sumar "
                 + "(un folio o un identificador no se suman: el resultado no significaría nada).";

        if (!columnas.Any(c => c.Papel == PapelColumna.Categoria))
            return "Esta consulta no trae ninguna columna por la que agrupar (hace falta un texto, una fecha o un folio).";

        return null;
    }

    /// <summary>
    /// Qué clases de gráfica valen para este plan — SIEMPRE las de barras y líneas, y el
    /// pastel solo cuando la serie NO se promedia y NINGÚN valor es negativo.
    /// </summary>
    public static IReadOnlyList<TipoGrafica> TiposPosibles(PlanGrafica? plan)
    {
        var tipos = new List<TipoGrafica> { TipoGrafica.Barras, TipoGrafica.Lineas };

        // Pie needs a non-averaged series with every point at zero or above; averages do not add
        // up to a whole.
        if (plan is not null && plan.Puntos.Count > 0 && !plan.Promedia)
        {
            var todosNoNegativos = plan.Puntos.All(p => p.Valor >= 0m);
            if (todosNoNegativos) tipos.Add(TipoGrafica.Pastel);
        }

        return tipos;
    }

    /// <summary>
    /// El tipo AUTOMÁTICO para esta consulta — líneas cuando el eje X es el TIEMPO y
    /// barras en cualquier otro caso.
    /// </summary>
    public static TipoGrafica TipoSugerido(NaturalezaDato categoria) =>
        categoria is NaturalezaDato.Fecha or NaturalezaDato.FechaHora
            ? TipoGrafica.Lineas
            : TipoGrafica.Barras;

    /// <summary>
    /// Arma los puntos: agrupa por etiqueta, descarta lo que no trae número, ordena y
    /// aplica el tope.
    /// </summary>
    /// <param name="filas">Renglones de la consulta.</param>
    /// <param name="categoria">Naturaleza del eje X (decide el orden).</param>
    /// <param name="promedia">La serie Y se PROMEDIA en vez de sumarse.</param>
    /// <param name="tope">Cuántos puntos separados puede llevar a lo sumo (el resto se junta en «Otros»).</param>
    public static PlanGrafica Planear(
        IEnumerable<FilaGrafica> filas,
        NaturalezaDato categoria,
        bool promedia = false,
        int tope = TopeCategoriasPorOmision)
    {
        if (filas is null)
            return new PlanGrafica { Motivo = "No hay renglones que graficar." };
        // A zero or negative cap falls back to the default of 20, and anything above 100 is
        // clamped to 100, so the later Take(tope - 1) always has at least one slot when tope is 1
        // or more.
        if (tope <= 0) tope = TopeCategoriasPorOmision;
        if (tope > TopeMaximo) tope = TopeMaximo;

        // Ordinal keys mean "Norte" and "norte" form separate groups; only surrounding whitespace
        // is trimmed first. Orden and Llegada come from the first row seen for a label, and
        // Llegada counts labels, not rows.
        var acumulado = new Dictionary<string, (decimal Suma, int Renglones, IComparable? Orden, int Llegada)>(StringComparer.Ordinal);
        var sinValor = 0;
        var llegada = 0;
        var totales = 0;
        foreach (var fila in filas)
        {
            totales++;
            // A row without a number still counts toward totales, so an all-empty query can be
            // told apart from one that returned no rows.
            if (fila.Valor is not { } valor)
            {
                sinValor++;
                continue;
            }

            var etiqueta = string.IsNullOrWhiteSpace(fila.Etiqueta) ? EtiquetaSinDato : fila.Etiqueta.Trim();
            if (acumulado.TryGetValue(etiqueta, out var previo))
                acumulado[etiqueta] = (previo.Suma + valor, previo.Renglones + 1, previo.Orden, previo.Llegada);
            else
                acumulado[etiqueta] = (valor, 1, fila.Orden, llegada++);
        }

        // When nothing was grouped the plan carries only Motivo and the count of rows without a
        // number.
        if (acumulado.Count == 0)
            return new PlanGrafica
            {
                Motivo = totales == 0
                    ? "La consulta no trajo renglones: no hay nada que graficar."
                    : "Ningún renglón de la consulta trae un número en esa columna.",
                RenglonesSinValor = sinValor,
            };

        var puntos = acumulado
            .Select(kv => (Etiqueta: kv.Key,
                           Valor: promedia ? kv.Value.Suma / kv.Value.Renglones : kv.Value.Suma,
                           Renglones: kv.Value.Renglones,
                           Orden: kv.Value.Orden,
                           Llegada: kv.Value.Llegada))
            .ToList();

        // En el tiempo se ordena por el orden de la fila (los que no lo traen al final);
        // en cualquier otro eje, de mayor a menor magnitud.
        var enTiempo = categoria is NaturalezaDato.Fecha or NaturalezaDato.FechaHora;
        // Rows without Orden sort after the dated ones; Llegada breaks ties so equal keys keep the
        // order in which they first appeared.
        var ordenados = enTiempo
            ? puntos.OrderBy(p => p.Orden is null ? 1 : 0)
                    .ThenBy(p => p.Orden)
                    .ThenBy(p => p.Llegada)
                    .ToList()
            : puntos.OrderByDescending(p => Math.Abs(p.Valor))
                    .ThenBy(p => p.Llegada)
                    .ToList();

        var avisos = new List<string>();
        List<PuntoGrafica> usados;
        var cuantasJuntadas = 0;

        // Only a non-time axis is collapsed, since folding dates into «Otros» would break the
        // timeline; with 25 labels and tope 20, 19 are kept and 6 are folded, giving 20 bars.
        if (!enTiempo && ordenados.Count > tope)
        {
            var retenidos = ordenados.Take(tope - 1).ToList();
            var juntados = ordenados.Skip(tope - 1).ToList();
            cuantasJuntadas = juntados.Count;

            usados = retenidos.Select(p => new PuntoGrafica
            {
                Etiqueta = p.Etiqueta,
                Valor = p.Valor,
                Renglones = p.Renglones,
            }).ToList();
            usados.Add(new PuntoGrafica
            {
                Etiqueta = EtiquetaOtros,
                Valor = promedia
                    ? juntados.Sum(p => acumulado[p.Etiqueta].Suma) / juntados.Sum(p => p.Renglones)
                    : juntados.Sum(p => p.Valor),
                Renglones = juntados.Sum(p => p.Renglones),
                EsOtros = true,
            });

            avisos.Add(Texto("Se juntaron {0} categorías en «Otros»: el dibujo solo muestra las {1} mayores.", cuantasJuntadas, tope - 1));
        }
        else
        {
            usados = ordenados.Select(p => new PuntoGrafica
            {
                Etiqueta = p.Etiqueta,
                Valor = p.Valor,
                Renglones = p.Renglones,
            }).ToList();

            // A time series over the cap is drawn in full and only gets a warning.
            if (enTiempo && ordenados.Count > tope)
                avisos.Add(Texto("Son {0} puntos en el tiempo: la línea puede verse apretada.", ordenados.Count));
        }

        if (sinValor > 0)
            avisos.Add(sinValor == 1
                ? "1 renglón no trae número en esa columna y no se dibujó."
                : Texto("{0} renglones no traen número en esa columna y no se dibujaron.", sinValor));

        // This checks the drawn points after folding, so a negative hidden inside a positive
        // «Otros» total raises no warning.
        if (usados.Any(p => p.Valor < 0m))
            avisos.Add("Hay valores NEGATIVOS (devoluciones o notas de crédito): el pastel no los puede representar.");

        return new PlanGrafica
        {
            Puntos = usados,
            Total = promedia
                ? acumulado.Values.Sum(v => v.Suma) / acumulado.Values.Sum(v => v.Renglones)
                : usados.Sum(p => p.Valor),
            Promedia = promedia,
            CategoriasJuntadas = cuantasJuntadas,
            RenglonesSinValor = sinValor,
            Avisos = avisos,
        };
    }

    /// <summary>
    /// Título de la gráfica con las dos piezas que escogió la operadora:
    /// «<b>Venta neta</b> por <b>Cliente</b>», y «<b>Promedio</b> de <b>% Utilidad</b> por <b>Giro</b>»
    /// cuando la serie se promedia.
    /// </summary>
    public static string Titulo(ColumnaGrafica? valor, ColumnaGrafica? categoria)
    {
        var nombreValor = valor?.Titulo?.Trim() ?? string.Empty;
        var nombreCategoria = categoria?.Titulo?.Trim() ?? string.Empty;

        if (nombreValor.Length == 0 && nombreCategoria.Length == 0) return "Gráfica";
        if (nombreCategoria.Length == 0) return nombreValor;
        if (nombreValor.Length == 0) return Texto("Por {0}", nombreCategoria);

        // valor is non-null here because nombreValor is non-empty only when valor had a title.
        return valor!.Promedia
            ? Texto("Promedio de {0} por {1}", nombreValor, nombreCategoria)
            : Texto("{0} por {1}", nombreValor, nombreCategoria);
    }

    /// <summary>
    /// El pie de la gráfica: el TOTAL del dibujo o el PROMEDIO cuando la serie se promedia,
    /// seguido de los avisos del plan.
    /// </summary>
    public static string Pie(PlanGrafica? plan, NaturalezaDato valor)
    {
        if (plan is null || !plan.SePuede) return string.Empty;

        // The column's own format wins; "#,##0.00" applies only when none is defined. Invariant
        // culture fixes the separators regardless of the machine.
        var formato = FormatoColumna.Formato(valor, null) ?? "#,##0.00";
        var cifra = plan.Total.ToString(formato, CultureInfo.InvariantCulture);
        var lead = plan.Promedia ? Texto("Promedio: {0}", cifra) : Texto("Total: {0}", cifra);

        return plan.Avisos.Count == 0 ? lead : lead + "  ·  " + string.Join("  ·  ", plan.Avisos);
    }

    /// <summary>
    /// Invariant culture keeps counts and numbers in the messages formatted the same on every
    /// machine.
    /// </summary>
    private static string Texto(string patron, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, patron, args);
}
