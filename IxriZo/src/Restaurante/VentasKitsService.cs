using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Reportes;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// El lado SQL de los Kits de Venta.
/// Ejecuta las consultas (<c>VentasKitsSql</c>) sobre los filtros de la página,
/// reparte los porcentajes y resuelve el hallazgo y la gráfica.
/// </summary>
internal sealed class VentasKitsService
{
    private const string ParamDesde = "@desde";
    private const string ParamHasta = "@hasta";

    /// <summary>Tiempo de espera de cada consulta, en segundos.</summary>
    public int TiempoEspera { get; init; } = 120;

    /// <summary>
    /// Corre las consultas y arma el resultado.
    /// <paramref name="where"/> trae los filtros de la página;
    /// <paramref name="parametros"/> rellena los parámetros nombrados que ese WHERE use.
    /// </summary>
    /// <exception cref="EsquemaKitsIncompletoException">El esquema cruzado no existe.</exception>
    /// <exception cref="SqlException">Error de la base de datos.</exception>
    public ResultadoKits Consultar(
        SqlConnection cnn, string where, Action<SqlCommand>? parametros,
        DateTime desde, DateTime hasta, OrigenKits origen, int? idComboGrafica,
        SqlTransaction? tx = null)
    {
        if (cnn is null) throw new ArgumentNullException(nameof(cnn));
        where ??= "";

        var esquema = EsquemaKits.Leer(cnn, tx);
        var ejecutado = new List<(string Consulta, string Sql)>();

        // The comparison window is computed once from the chosen dates, so every previous-period
        // query uses the same range of equal length.
        var (antDesde, antHasta) = PeriodoComparado.Anterior(desde, hasta);

        DataTable Ejecutar(string nombre, string sql, bool anterior = false)
        {
            // The query is logged before it runs, so a query that throws still appears in
            // SqlEjecutado.
            ejecutado.Add((anterior ? $"{nombre} (periodo anterior)" : nombre, sql));
            using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = TiempoEspera };
            // The caller's parameters go first so the previous-period dates set below overwrite
            // any @desde/@hasta the callback added.
            parametros?.Invoke(cmd);
            // Para el periodo anterior se reemplazan las fechas del filtro.
            if (anterior)
            {
                Poner(cmd, ParamDesde, antDesde);
                Poner(cmd, ParamHasta, antHasta);
            }
            var dt = new DataTable(nombre);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        var indicadores = Ejecutar("Indicadores", VentasKitsSql.Indicadores(where, origen, esquema));
        // This is the same SQL as the line above, with only the date parameters swapped. It is the
        // only query run for the previous period.
        var indicadoresAnt = Ejecutar("Indicadores", VentasKitsSql.Indicadores(where, origen, esquema), anterior: true);
        var porCombo = Ejecutar("PorCombo", VentasKitsSql.PorCombo(where, origen, esquema));
        var queSeElige = Ejecutar("QueSeElige", VentasKitsSql.QueSeElige(where, origen, esquema));
        var sueltas = Ejecutar("PiezasSueltasYEnCombos", VentasKitsSql.PiezasSueltasYEnCombos(where, origen, esquema));
        var porDia = Ejecutar("PorDia", VentasKitsSql.PorDia(where, origen, esquema));
        var porCanal = Ejecutar("PorCanal", VentasKitsSql.PorCanal(where, origen, esquema));
        var porMesero = Ejecutar("PorMesero", VentasKitsSql.PorMesero(where, origen, esquema));
        var porHora = Ejecutar("PorHora", VentasKitsSql.PorHora(where, origen, esquema));

        // Porcentaje de cada combo sobre todos, y de cada opción dentro de su hueco.
        RepartirPorcentaje(porCombo, "CombosVendidos", Array.Empty<string>(), "PorcentajeDeLosCombos");
        // Grouping by combo and slot key makes the percentages of each slot's options add up on
        // their own, not across the whole combo.
        RepartirPorcentaje(queSeElige, "Piezas", ["IdCombo", "ClaveHueco"], "PorcentajeDelHueco");

        // Los indicadores se comparan con el periodo anterior de igual duración.
        var indicadoresArmados = ArmarIndicadores(indicadores.Rows[0], indicadoresAnt.Rows[0]);

        var (hallazgo, idComboGrafica2, comboGrafica, grafica) = ArmarHallazgoYGrafica(porCombo, queSeElige, idComboGrafica);

        return new ResultadoKits
        {
            Indicadores = indicadoresArmados,
            Hallazgo = hallazgo,
            IdComboGrafica = idComboGrafica2,
            ComboGrafica = comboGrafica,
            Grafica = grafica,
            PorCombo = porCombo, // ya calcula PorcentajeDeLosCombos
            QueSeElige = queSeElige, // ya calcula PorcentajeDelHueco
            PiezasSueltasYEnCombos = sueltas,
            PorDia = porDia,
            PorCanal = porCanal,
            PorMesero = porMesero,
            PorHora = porHora,
            SqlEjecutado = ejecutado,
        };
    }

    /// <summary>
    /// Los renglones de venta que componen una fila del reporte.
    /// <paramref name="dimension"/> y <paramref name="llave"/> identifican la fila.
    /// </summary>
    /// <exception cref="EsquemaKitsIncompletoException">El esquema cruzado no existe.</exception>
    /// <exception cref="SqlException">Error de la base de datos.</exception>
    public DataTable Tickets(
        SqlConnection cnn, string where, Action<SqlCommand>? parametros,
        OrigenKits origen, string dimension, object llave, SqlTransaction? tx = null)
    {
        var esquema = EsquemaKits.Leer(cnn, tx);
        var sql = VentasKitsSql.TicketsDe(where ?? "", dimension, llave, origen, esquema);

        using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = TiempoEspera };
        parametros?.Invoke(cmd);
        VentasKitsSql.ParametrosLlave(cmd, dimension, llave);

        var dt = new DataTable("Tickets");
        using var da = new SqlDataAdapter(cmd);
        da.Fill(dt);
        return dt;
    }

    /// <summary>Pone un valor, agregándolo si la consulta aún no lo incluye.</summary>
    private static void Poner(SqlCommand cmd, string nombre, DateTime valor)
    {
        // The value is replaced when the parameter already exists, because adding it again would
        // give the command a duplicate name.
        if (cmd.Parameters.Contains(nombre)) cmd.Parameters[nombre].Value = valor;
        else cmd.Parameters.AddWithValue(nombre, valor);
    }

    /// <summary>El valor decimal de la columna, o 0 si viene nulo.</summary>
    private static decimal Dec(DataRow r, string col)
        => r[col] is DBNull ? 0m : Convert.ToDecimal(r[col]);

    /// <summary>
    /// Los indicadores con su comparación contra el periodo anterior, incluido el
    /// porcentaje de la venta total que se hizo en combos.
    /// </summary>
    internal static IReadOnlyList<Indicador> ArmarIndicadores(DataRow actual, DataRow anterior)
    {
        decimal? Porcentaje(DataRow r)
        {
            var total = Dec(r, "VentaTotal");
            // For example, VentaTotal 2000 and VentaEnCombos 450 give 22.5. A total of zero gives
            // null rather than dividing by zero.
            return total == 0 ? null : Math.Round(100m * Dec(r, "VentaEnCombos") / total, 1, MidpointRounding.AwayFromZero);
        }

        // Sin cuentas en el periodo anterior, no hay nada con qué comparar.
        var hayAnterior = Dec(anterior, "Cuentas") > 0;
        // This gives null for every indicator when the previous period has no accounts, so no
        // change is shown against an empty period.
        decimal? Ant(string col) => hayAnterior ? Dec(anterior, col) : null;

        var pctActual = Porcentaje(actual);
        return
        [
            new Indicador("Combos vendidos", Dec(actual, "CombosVendidos"), Ant("CombosVendidos"),
                Naturaleza: NaturalezaDato.Cantidad, MasEsMejor: true),
            new Indicador("Venta en combos", Dec(actual, "VentaEnCombos"), Ant("VentaEnCombos"),
                Naturaleza: NaturalezaDato.Dinero, MasEsMejor: true),
            new Indicador("% de la venta total", pctActual ?? 0,
                hayAnterior && pctActual is not null ? Porcentaje(anterior) : null,
                Naturaleza: NaturalezaDato.Porcentaje, MasEsMejor: true),
            new Indicador("Cuentas con combo", Dec(actual, "CuentasConCombo"), Ant("CuentasConCombo"),
                Naturaleza: NaturalezaDato.Entero, MasEsMejor: true),
        ];
    }

    /// <summary>
    /// Reparte el porcentaje de <paramref name="valor"/> dentro de cada grupo de
    /// filas (según las columnas de <paramref name="grupo"/>) y lo escribe en la
    /// columna <paramref name="destino"/>, que se agrega si no existe.
    /// </summary>
    internal static void RepartirPorcentaje(DataTable dt, string valor, IReadOnlyList<string> grupo, string destino)
    {
        if (!dt.Columns.Contains(destino)) dt.Columns.Add(destino, typeof(decimal));

        foreach (var grupoDeDibujo in dt.Rows.Cast<DataRow>()
                     .GroupBy(r => string.Join('\u0001', grupo.Select(c => Convert.ToString(r[c]) ?? ""))))
        {
            var filas = grupoDeDibujo.ToList();
            // Labels are the row positions, so rows with equal text never merge. The slice limit
            // is the row count, and never less than 1.
            var partes = TajadasPorcentaje.Repartir(
                filas.Select((r, i) => (Etiqueta: i.ToString(System.Globalization.CultureInfo.InvariantCulture), Piezas: Dec(r, valor))),
                Math.Max(1, filas.Count));

            var porFila = partes.ToDictionary(t => t.Etiqueta, t => t.Porcentaje);
            for (var i = 0; i < filas.Count; i++)
                filas[i][destino] = porFila.TryGetValue(i.ToString(System.Globalization.CultureInfo.InvariantCulture), out var p) ? p : 0m;
        }
    }

    /// <summary>
    /// Hallazgo escrito + id/nombre del combo de la gráfica + gráfica resuelta.
    /// Sin combos con ese filtro solo hay hallazgo.
    /// </summary>
    internal static (string Hallazgo, int? IdComboGrafica, string? ComboGrafica, IReadOnlyList<BloqueGrafica>) ArmarHallazgoYGrafica(
        DataTable porCombo, DataTable queSeElige, int? idComboGrafica)
    {
        if (porCombo.Rows.Count == 0)
            return (HallazgoKits.Redactar(null, 0, null, null, 0), null, null, Array.Empty<BloqueGrafica>());

        // The finding is always about the first row of PorCombo, so it follows the order in which
        // that query returns its rows.
        var fila = porCombo.Rows[0];
        var idCombo = Convert.ToInt32(fila["IdCombo"]);
        var combo = Convert.ToString(fila["Combo"]) ?? "";

        // Un hueco con alguna opción fija no entra en el hallazgo.
        var huecos = HuecosDe(queSeElige, idCombo)
            .Where(h => !h.Piezas.Any(EsHuecoFijo)).ToList();

        string hallazgo;
        if (huecos.Count == 0)
        {
            hallazgo = HallazgoKits.Redactar(combo, Dec(fila, "PorcentajeDeLosCombos"), null, null, 0);
        }
        else
        {
            var (clave, piezas) = huecos[0];
            // HuecosDe sorts each slot by pieces in descending order, so the first row is the most
            // chosen option.
            var mejor = piezas[0]; // ya ordenadas por piezas en HuecosDe
            hallazgo = HallazgoKits.Redactar(
                combo, Dec(fila, "PorcentajeDeLosCombos"),
                clave, Convert.ToString(mejor["Opcion"]), Dec(mejor, "PorcentajeDelHueco"));
        }

        // The chart uses the requested combo, or falls back to the combo in the finding. An id
        // that exists in neither table gives no chart.
        var id = idComboGrafica ?? idCombo;
        var nombre = NombreCombo(porCombo, queSeElige, id);
        if (nombre is null)
            return (hallazgo, null, null, Array.Empty<BloqueGrafica>());

        return (hallazgo, id, nombre, ArmarGrafica(porCombo, queSeElige, new[] { id }));
    }

    /// <summary>
    /// Un bloque por combo y por cada hueco del combo; un hueco repetido con el
    /// mismo nombre lleva su número entre paréntesis.
    /// </summary>
    internal static IReadOnlyList<BloqueGrafica> ArmarGrafica(DataTable porCombo, DataTable queSeElige, IEnumerable<int> idsCombos)
    {
        var bloques = new List<BloqueGrafica>();
        if (porCombo is null || queSeElige is null || idsCombos is null) return bloques;

        foreach (var idCombo in idsCombos.Distinct())
        {
            var combo = NombreCombo(porCombo, queSeElige, idCombo);
            if (combo is null) continue;

            // Slot names are compared ignoring case in the current culture, so "Bebida" and
            // "bebida" count as the same name for numbering.
            var repetidos = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var (opcion, piezas) in HuecosDe(queSeElige, idCombo))
            {
                var partes = TajadasPorcentaje.Repartir(
                    piezas.Select(r => (Etiqueta: Convert.ToString(r["Opcion"]) ?? "", Piezas: Dec(r, "Piezas"))), 5);
                if (partes.Count == 0) continue; // un hueco sin piezas no lleva gráfica

                // The first slot with a given name keeps it plain. Later ones become "Name (2)",
                // "Name (3)", and so on.
                var n = repetidos.TryGetValue(opcion, out var p) ? p + 1 : 1;
                repetidos[opcion] = n;

                bloques.Add(new BloqueGrafica(idCombo, combo, n == 1 ? opcion : $"{opcion} ({n})", partes));
            }
        }
        return bloques;
    }

    /// <summary>
    /// Los huecos del combo, clave por clave, con las elecciones de cada clave de
    /// mayor a menor número de piezas. Los huecos salen de mayor a menor venta y,
    /// a igual venta, por nombre.
    /// </summary>
    private static List<(string Hueco, List<DataRow> Piezas)> HuecosDe(DataTable queSeElige, int idCombo)
        => queSeElige.Rows.Cast<DataRow>()
            .Where(r => r["IdCombo"] is not DBNull && Convert.ToInt32(r["IdCombo"]) == idCombo)
            .GroupBy(r => Convert.ToString(r["ClaveHueco"]) ?? "")
            .Select(g => (Hueco: Convert.ToString(g.First()["Hueco"]) ?? "",
                          Piezas: g.OrderByDescending(r => Dec(r, "Piezas")).ToList()))
            .OrderByDescending(h => h.Piezas.Sum(r => Dec(r, "Piezas")))
            .ThenBy(h => h.Hueco, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>Si la fila es de un hueco fijo. Sin la columna "EsFijo", ningún
    /// hueco es fijo.</summary>
    private static bool EsHuecoFijo(DataRow r)
        => r.Table.Columns.Contains("EsFijo") && r["EsFijo"] is not DBNull && Convert.ToBoolean(r["EsFijo"]);

    /// <summary>
    /// The name is looked up in PorCombo first, then in QueSeElige. The result is null only when
    /// neither table has the combo.
    /// </summary>
    private static string? NombreCombo(DataTable porCombo, DataTable queSeElige, int idCombo)
        => porCombo.Rows.Cast<DataRow>().FirstOrDefault(r => r["IdCombo"] is not DBNull && Convert.ToInt32(r["IdCombo"]) == idCombo)?["Combo"] is { } n
            ? Convert.ToString(n) ?? ""
            : queSeElige.Rows.Cast<DataRow>().FirstOrDefault(r => r["IdCombo"] is not DBNull && Convert.ToInt32(r["IdCombo"]) == idCombo)?["Combo"] is { } n2
                ? Convert.ToString(n2) ?? ""
                : null;
}
