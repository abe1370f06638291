using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Lógica PURA del mapa de calor por mesas: pivotar la consulta NORMALIZADA
/// (Tienda, Fila[=zona|mesa], Col[=zona|día|hora], Valor) en una tabla dinámica de filas x
/// columnas con columna Total, y CALCULAR la intensidad de cada celda como fracción del
/// máximo de su comparación — sin SQL Server ni WinForms. El día calendario español
/// (Lunes=1..Domingo=7) no depende de la configuración de la sesión ni de la cultura.
/// </summary>
public static class MapaCalorMesas
{
    /// <summary>Máximo de columnas de zona; las demás se suman en «Otros».</summary>
    public const int MaximoColumnas = 25;

    /// <summary>Nombre fijo de la columna total de fila (no puede chocar con los de eje).</summary>
    public const string ColumnaTotal = "TotalFila";

    /// <summary>Nombre fijo de la columna «Otros» (se añade solo si hace falta).</summary>
    public const string ColumnaOtros = "Otros";

    /// <summary>
    /// Indexed by day minus one, so the order must stay Monday first to match DiaDe and
    /// DiaSemanaSql.
    /// </summary>
    private static readonly string[] Dias =
        { "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado", "Domingo" };

    /// <summary>
    /// Nombre del día calendario español: 1=Lunes..7=Domingo. Fuera de rango devuelve «Día n».
    /// </summary>
    public static string NombreDia(int dia)
    {
        // Out-of-range values get a readable label instead of an index exception; 0 gives "Día 0".
        if (dia < 1 || dia > 7) return "Día " + dia.ToString(CultureInfo.InvariantCulture);
        return Dias[dia - 1];
    }

    /// <summary>Eje «hora del día»: bucket 0..23 → etiqueta (00:00, 01:00, …).</summary>
    public static string EtiquetaHora(int hora) => hora.ToString("00", CultureInfo.InvariantCulture) + ":00";

    /// <summary>
    /// El mismo 1=Lunes..7=Domingo en memoria. Mapea <see cref="DayOfWeek"/> SIN depender de la
    /// cultura de la sesión.
    /// </summary>
    public static int DiaDe(System.DateTime fecha) => ((int)fecha.DayOfWeek + 6) % 7 + 1;

    /// <summary>
    /// Expresión SQL del día calendario español para <paramref name="columna"/>:
    /// DATEDIFF entre el lunes 01/01/1900 y la fecha (contada sobre CAST a DATE), sin depender
    /// de SET DATEFIRST, que se configura por sesión.
    /// Solo se interpolan columnas conocidas en el código y se validan antes.
    /// </summary>
    public static string DiaSemanaSql(string columna)
    {
        Validar(columna);
        // 1900-01-01 was a Monday, so the day difference mod 7 is 0 on Mondays. The extra "+ 7) %
        // 7" keeps dates before 1900 from giving a negative remainder.
        return "(((DATEDIFF(DAY, CAST('19000101' AS DATE), CAST(" + columna +
               " AS DATE)) % 7) + 7) % 7 + 1)";
    }

    /// <summary>Expresión SQL de la hora (0..23) de <paramref name="columna"/>; indep. de sesión.</summary>
    public static string HoraSql(string columna)
    {
        // Validate before concatenating, because the column text goes straight into the SQL
        // string.
        Validar(columna);
        return "DATEPART(HOUR, " + columna + ")";
    }

    /// <summary>Título de la cabecera «Total» de la fila.</summary>
    public static string TituloTotal(bool porMesa, MedidaCalor medida)
    {
        string entidad = porMesa ? "Total de la mesa" : "Total de la zona";
        string unidad = medida == MedidaCalor.Comensales ? " (comensales)"
            : medida == MedidaCalor.Cuentas ? " (cuentas)" : "";
        return entidad + unidad;
    }

    /// <summary>
    /// Pivota las celdas en un DataTable: una fila por tienda+llave (zona o mesa), una
    /// columna por columna del eje + «Otros» si hace falta + <see cref="ColumnaTotal"/>.
    /// Las columnas de eje van en orden fijo por eje (hora: ascendente; día: Lunes→Domingo;
    /// zona: por total descendente). Celdas sin columna (totales) fijan el total de la fila
    /// sin tocar sus columnas de eje. Las filas salen ordenadas por la columna Total de fila
    /// de mayor a menor.
    /// </summary>
    public static DataTable Pivotear(IEnumerable<CeldaCalor> celdas, EjeCalor eje, bool porMesa)
    {
        // A null sequence is treated as empty, which gives a table with only the fixed columns and
        // no rows.
        var lista = (celdas ?? []).ToList();
        // Cells without IdCol are row totals. Only cells with a column decide the axis columns.
        var conColumna = lista.Where(c => c.IdCol.HasValue).ToList();

        // Orden de las columnas de eje: congelado por eje.
        var ejeCols = new List<(int Id, string Nombre)>();
        var hayOtros = false;
        switch (eje)
        {
            case EjeCalor.Hora:
                if (conColumna.Count > 0)
                {
                    // The hour axis covers only the span that actually has data, clamped to 0..23.
                    // Hours between min and max with no sales still get a column.
                    int min = conColumna.Min(c => c.IdCol!.Value), max = conColumna.Max(c => c.IdCol!.Value);
                    for (int h = Math.Max(0, min); h <= Math.Min(23, max); h++)
                        ejeCols.Add((h, EtiquetaHora(h)));
                }
                break;
            case EjeCalor.DiaSemana:
                // The weekday axis always has all seven columns, even when some days have no data.
                for (int d = 1; d <= 7; d++) ejeCols.Add((d, NombreDia(d)));
                break;
            default: // Zona: por total descendente, desempate por nombre.
                // Ties on total are broken by name with an ordinal comparison, so the column order
                // does not change between runs.
                var zonas = conColumna
                    .GroupBy(c => c.IdCol!.Value)
                    .Select(g => (Id: g.Key, Total: g.Sum(x => x.Valor), Nombre: g.First().Col))
                    .OrderByDescending(x => x.Total).ThenBy(x => x.Nombre, StringComparer.Ordinal)
                    .ToList();
                foreach (var zona in zonas.Take(MaximoColumnas))
                    ejeCols.Add((zona.Id, zona.Nombre));
                // Zones beyond the first 25 get no entry in nombreCol. Their values fall into
                // «Otros» further down.
                hayOtros = zonas.Count > MaximoColumnas;
                break;
        }

        var dt = new DataTable();
        dt.Columns.Add("Tienda", typeof(string));
        if (porMesa) { dt.Columns.Add("Mesa", typeof(string)); dt.Columns.Add("Zona", typeof(string)); }
        else dt.Columns.Add("Zona", typeof(string));

        // Nombres de columna de eje (sin colisiones con las fijas ni entre sí: un mobiliario
        // llamado "Otros" o dos grupos con el mismo nombre no deben fusionar columnas).
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Tienda", "Mesa", "Zona", ColumnaOtros, ColumnaTotal };
        var nombreCol = new Dictionary<int, string>();
        foreach (var (id, nombre) in ejeCols)
        {
            // A blank name falls back to "Columna <id>", so every axis column still gets a unique,
            // non-empty name.
            string baseName = string.IsNullOrWhiteSpace(nombre) ? "Columna " + id.ToString(CultureInfo.InvariantCulture) : nombre.Trim();
            string final = baseName;
            int n = 2;
            while (!taken.Add(final)) final = $"{baseName} ({n++})";
            nombreCol[id] = final;
            dt.Columns.Add(final, typeof(decimal));
        }
        if (hayOtros) dt.Columns.Add(ColumnaOtros, typeof(decimal));
        dt.Columns.Add(ColumnaTotal, typeof(decimal));

        var filaDe = new Dictionary<string, DataRow>(StringComparer.Ordinal); // tienda+llave → fila
        // Rows in this set have an explicit total, and the loop over axis cells must not add to it
        // again.
        var totalesCerrados = new HashSet<string>(StringComparer.Ordinal);    // filas con columna Total

        DataRow FilaDe(CeldaCalor c)
        {
            string cle = c.Tienda + "\u0001" + c.LlaveFila;
            if (filaDe.TryGetValue(cle, out var existente)) return existente;
            var fila = dt.NewRow();
            fila["Tienda"] = c.Tienda ?? "";
            if (porMesa) { fila["Mesa"] = c.Fila ?? ""; fila["Zona"] = c.Zona ?? ""; }
            else fila["Zona"] = c.Fila ?? "";
            fila[ColumnaTotal] = 0m;
            dt.Rows.Add(fila);
            filaDe[cle] = fila;
            return fila;
        }

        // Explicit totals are processed first, so that the axis loop below can see which rows are
        // already closed.
        foreach (var c in lista.Where(c => !c.IdCol.HasValue))
        {
            var fila = FilaDe(c);
            fila[ColumnaTotal] = c.Valor;
            totalesCerrados.Add(c.Tienda + "\u0001" + c.LlaveFila);
        }
        foreach (var c in conColumna)
        {
            var fila = FilaDe(c);
            // Ids with no assigned name go to «Otros». When there is no «Otros» column (hour or
            // day axis out of range), the Contains check below drops the value.
            string nom = nombreCol.TryGetValue(c.IdCol!.Value, out var n) ? n : ColumnaOtros;
            if (!dt.Columns.Contains(nom)) continue;
            fila[nom] = (fila[nom] == DBNull.Value ? 0m : (decimal)fila[nom]) + c.Valor;
            // The total is accumulated only for rows with no explicit total, so it equals the sum
            // of their visible cells, including «Otros».
            if (!totalesCerrados.Contains(c.Tienda + "\u0001" + c.LlaveFila))
                fila[ColumnaTotal] = (decimal)fila[ColumnaTotal] + c.Valor;
        }

        // ToTable copies the rows in the sort order of the view, because the DataTable itself
        // keeps insertion order.
        var vista = new DataView(dt) { Sort = ColumnaTotal + " DESC" };
        return vista.ToTable();
    }

    /// <summary>
    /// Fracción (0..1) de intensidad de UN valor sobre el máximo de su comparación; ≤ 0 o
    /// máximo ≤ 0 ⇒ 0 (casilla en blanco).
    /// </summary>
    public static double Intensidad(decimal valor, decimal maximo)
    {
        // Negative values and a non-positive maximum both map to 0, so a division by zero never
        // happens.
        if (maximo <= 0m || valor <= 0m) return 0;
        // The result is capped at 1, in case a value is larger than the maximum it is compared
        // with.
        return (double)Math.Min(1m, valor / maximo);
    }

    /// <summary>
    /// Acomoda las mesas DENTRO de un área de tamaño fijo: el layout real proyectado con
    /// escala uniforme (a lo sumo 1.5) para caber, o cuadrícula ordenada por Mesa si no hay
    /// layout útil. El rendimiento por mesa NO ordena ni mueve geometría.
    /// </summary>
    public static List<(MesaCalor Mesa, RectCalor Rect)> Acomodar(IReadOnlyList<MesaCalor> mesas,
        int ancho, int alto, int margen = 16)
    {
        var rects = new List<(MesaCalor, RectCalor)>();
        if (mesas == null || mesas.Count == 0 || ancho <= 2 * margen || alto <= 2 * margen) return rects;

        // A layout counts as present only if some table has a positive position. When every table
        // sits at 0,0, the grid is used instead.
        bool hayLayout = mesas.Any(m => m.PosX > 0 || m.PosY > 0);
        if (hayLayout)
        {
            int mnX = mesas.Min(m => m.PosX), mnY = mesas.Min(m => m.PosY);
            int maxX = mesas.Max(m => m.PosX + MapaCalorMesas.Anc(m));
            int maxY = mesas.Max(m => m.PosY + MapaCalorMesas.Alt(m));
            // Math.Max(1, …) avoids a division by zero when every table has the same extent. The
            // smaller axis scale is used, so the aspect ratio is kept.
            double escala = Math.Min((ancho - 2.0 * margen) / Math.Max(1, maxX - mnX),
                                     (alto - 2.0 * margen) / Math.Max(1, maxY - mnY));
            escala = Math.Min(escala, 1.5); // no agrandar un layout chico hasta parecer enorme
            foreach (var m in mesas)
                rects.Add((m, new RectCalor(
                    margen + (int)Math.Round((m.PosX - mnX) * escala),
                    margen + (int)Math.Round((m.PosY - mnY) * escala),
                    Math.Max(8, (int)Math.Round(MapaCalorMesas.Anc(m) * escala)),
                    Math.Max(8, (int)Math.Round(MapaCalorMesas.Alt(m) * escala)))));
            return rects;
        }

        // Sin layout: cuadrícula ORDENADA POR MESA (no por rendimiento), celdas de tamaño fijo.
        int cols = Math.Max(1, (ancho - margen) / (130 + margen));
        // This is ceiling division. For example 10 tables in 4 columns need 3 rows.
        int filas = (mesas.Count + cols - 1) / cols;
        int w = Math.Min(130, ((ancho - margen) / cols) - margen);
        // The cell height is kept between 24 and 110 before the margin is subtracted. The final
        // Math.Max(8, …) still guards very small areas.
        int h = Math.Min(110, Math.Max(24, ((alto - margen) / Math.Max(1, filas)) - margen));
        // Numeric table names sort by value ("2" before "10"). Non-numeric names go after them and
        // are ordered by ordinal text.
        var ord = mesas.OrderBy(m => { int n; return int.TryParse((m.Mesa ?? "").Trim(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : int.MaxValue; })
                       .ThenBy(m => m.Mesa, StringComparer.Ordinal)
                       .ToList();
        for (int i = 0; i < ord.Count; i++)
        {
            int col = i % cols, fila = i / cols;
            rects.Add((ord[i], new RectCalor(margen + col * (w + margen), margen + fila * (h + margen),
                Math.Max(8, w), Math.Max(8, h))));
        }
        return rects;
    }

    /// <summary>Solo identificadores/expresiones de columna seguros en la concatenación SQL.</summary>
    private static void Validar(string columna)
    {
        // Only letters, digits and _ . ( ) space , @ are accepted, which still allows simple
        // expressions such as function calls.
        if (string.IsNullOrWhiteSpace(columna)) throw new System.ArgumentException("columna vacía", nameof(columna));
        foreach (var ch in columna)
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.' && ch != '(' && ch != ')' && ch != ' ' && ch != ',' && ch != '@')
                throw new System.ArgumentException("«" + columna + "» no es una columna.", nameof(columna));
    }

    /// <summary>Ancho de la mesa en el layout; 20 o menos se toma como 130.</summary>
    internal static int Anc(MesaCalor m) => m.Ancho <= 20 ? 130 : m.Ancho;

    /// <summary>Alto de la mesa en el layout; 20 o menos se toma como 110.</summary>
    internal static int Alt(MesaCalor m) => m.Alto <= 20 ? 110 : m.Alto;
}
