using System.Text;
using IxriZo.Core.Compras;
using IxriZo.Core.Ventas;

namespace IxriZo.Core.Articulos;

/// <summary>
/// La lista de precios con costo: por lista, artículo y almacén, el precio capturado, sus impuestos,
/// el precio neto y, con permiso de ver costos, los costos último, promedio y PEPS con sus márgenes.
/// Aquí viven el SQL de la planilla, sus columnas y el cálculo de cada renglón (el mismo de una venta).
/// </summary>
public static class ListaPreciosCosto
{
    /// <summary>Datos fiscales del artículo: tasas (6 % = 0.06), cuota de IEPS por unidad y si su precio ya trae impuestos.</summary>
    public readonly record struct Fiscal(decimal TasaIva, decimal IepsTasa, decimal IepsCuota, bool PrecioIncluyeImpuesto);

    /// <summary>Los impuestos de la caja: si se cobran aparte (prendidos) y si usa IVA e IEPS.</summary>
    public readonly record struct ImpuestosCaja(bool Prendidos, bool UsaIva, bool UsaIeps)
    {
        /// <summary>Sin configuración todo cuenta como prendido (así lee ImpuestosCajaConfig un valor vacío).</summary>
        public static ImpuestosCaja PorOmision => new(true, true, true);
    }

    /// <summary>Lo calculado de un renglón; null = sin dato.</summary>
    public sealed record Calculo(
        decimal? PrecioSinImpuestos, decimal? Iva, decimal? Ieps, decimal? Impuestos, decimal? PrecioNeto,
        decimal? MarkUpUltimo, decimal? MarkDownUltimo, decimal? MarkUpPromedio, decimal? MarkDownPromedio,
        decimal? MarkUpPeps, decimal? MarkDownPeps, string Observacion);

    /// <summary>Lo que la base tiene de las tablas que pide la lista. Faltante = la primera pieza que falta.</summary>
    public sealed record Esquema(string? Faltante, bool HayTienda, bool HayCostoPromedio)
    {
        public bool Disponible => Faltante is null;
    }

    /// <summary>Una columna de la planilla: campo, título, ayuda y si se ve.</summary>
    public sealed record Columna(string Campo, string Titulo, string? Ayuda = null, bool Visible = true);

    /// <summary>Las tablas que se sondean.</summary>
    public static readonly string[] Tablas = { "Precios", "ListasPrecios", "Articulos", "Existencias", "Almacenes" };

    private static readonly (string Tabla, string[] Columnas)[] Obligatorias =
    {
        ("Precios",       new[] { "ArticuloId", "ListaPrecioId", "Precio", "CantidadMinima", "Activo" }),
        ("ListasPrecios", new[] { "IdListaPrecio", "Nombre" }),
        ("Articulos",     new[] { "IdArticulo", "Clave", "Nombre", "Costo", "Activo" }),
        ("Existencias",   new[] { "IdArticulo", "IdAlmacen", "Existencia" }),
        ("Almacenes",     new[] { "IdAlmacen", "Nombre" })
    };

    /// <summary>Columnas que se calculan sobre la tabla traída (las llena el cálculo de cada renglón).</summary>
    public static readonly (string Campo, Type Tipo)[] Calculados =
    {
        ("PrecioSinImpuestos", typeof(decimal)), ("IvaUnitario", typeof(decimal)), ("IepsUnitario", typeof(decimal)),
        ("ImpuestosUnitario", typeof(decimal)), ("PrecioNeto", typeof(decimal)),
        ("MarkUpUltimoPct", typeof(decimal)), ("MarkDownUltimoPct", typeof(decimal)),
        ("MarkUpPromedioPct", typeof(decimal)), ("MarkDownPromedioPct", typeof(decimal)),
        ("MarkUpPepsPct", typeof(decimal)), ("MarkDownPepsPct", typeof(decimal)),
        ("Observacion", typeof(string))
    };

    /// <summary>Parejas de márgenes: sobre costo, sobre venta, título y el costo con que se miden.</summary>
    public static readonly (string Up, string Down, string Titulo, string Costo)[] ParesUtilidad =
    {
        ("MarkUpUltimoPct", "MarkDownUltimoPct", "Último costo", "costo último"),
        ("MarkUpPromedioPct", "MarkDownPromedioPct", "Costo promedio", "costo promedio"),
        ("MarkUpPepsPct", "MarkDownPepsPct", "Costo PEPS", "costo PEPS")
    };

    /// <summary>Decide, con las claves «tabla» y «tabla.columna» que hay en la base, si la lista se puede armar.</summary>
    public static Esquema Evaluar(ISet<string> tablas, ISet<string> columnas)
    {
        foreach (var (tabla, cols) in Obligatorias)
        {
            if (!tablas.Contains(tabla)) return new Esquema("la tabla " + tabla, false, false);
            foreach (var c in cols)
                if (!columnas.Contains(tabla + "." + c)) return new Esquema("la columna " + tabla + "." + c, false, false);
        }
        return new Esquema(null, columnas.Contains("Almacenes.IdTienda"), columnas.Contains("Existencias.CostoPromedio"));
    }

    /// <summary>
    /// El SQL de la planilla: un renglón por lista, existencia (artículo y almacén) y escalón de precio.
    /// Lleva el parámetro @SoloActivos y uno por lista (@lista0, @lista1…), que da <paramref name="parametro"/>
    /// con su id. Los costos solo con <paramref name="verCostos"/>.
    /// </summary>
    public static string Consulta(Esquema e, IReadOnlyCollection<int>? idsListas, bool verCostos,
        string? joinPeps, string? exprPeps, string? candado, Action<string, int> parametro)
    {
        if (!e.Disponible) throw new InvalidOperationException("La base no tiene " + e.Faltante + ".");

        var sql = new StringBuilder(@"
SELECT lp.IdListaPrecio, lp.Nombre AS Lista, a.IdArticulo, a.Clave, a.Nombre AS Articulo,
       al.Nombre AS Almacen, e.Existencia, p.CantidadMinima AS DesdeCantidad, p.Precio AS PrecioCapturado");
        if (verCostos)
        {
            sql.Append(",\r\n       a.Costo AS CostoUltimo");
            if (e.HayCostoPromedio) sql.Append(", e.CostoPromedio");
            if (!string.IsNullOrEmpty(exprPeps)) sql.Append(", " + exprPeps + " AS CostoPeps");
        }
        sql.Append(@"
FROM dbo.Existencias e
JOIN dbo.Articulos a ON a.IdArticulo = e.IdArticulo
JOIN dbo.Almacenes al ON al.IdAlmacen = e.IdAlmacen
CROSS JOIN dbo.ListasPrecios lp
LEFT JOIN dbo.Precios p ON p.ArticuloId = a.IdArticulo AND p.ListaPrecioId = lp.IdListaPrecio AND p.Activo = 1
");
        if (verCostos && !string.IsNullOrEmpty(joinPeps)) sql.Append(joinPeps).Append("\r\n");
        sql.Append("WHERE (@SoloActivos = 0 OR ISNULL(a.Activo, 0) = 1)");
        // Sin listas marcadas, todas.
        if (idsListas is { Count: > 0 })
            sql.Append("\r\n  AND lp.IdListaPrecio IN (" + string.Join(",", idsListas.Select((id, i) => { parametro("@lista" + i, id); return "@lista" + i; })) + ")");
        sql.Append(candado ?? string.Empty);
        sql.Append("\r\nORDER BY lp.Nombre, a.Clave, al.Nombre, p.CantidadMinima;");
        return sql.ToString();
    }

    /// <summary>Las columnas de la planilla en su orden; los costos y márgenes solo con permiso de verlos.</summary>
    public static IReadOnlyList<Columna> Columnas(Esquema e, bool verCostos)
    {
        var r = new List<Columna>();
        if (!e.Disponible) return r;

        r.Add(new Columna("IdArticulo", "Id", Visible: false));
        r.Add(new Columna("Lista", "Lista de precios"));
        r.Add(new Columna("Clave", "Clave"));
        r.Add(new Columna("Articulo", "Artículo"));
        r.Add(new Columna("Almacen", "Almacén"));
        r.Add(new Columna("Existencia", "Existencia"));
        r.Add(new Columna("DesdeCantidad", "Desde cantidad", "La cantidad mínima a partir de la cual aplica el precio."));
        r.Add(new Columna("PrecioCapturado", "Precio capturado", "El precio tal como está en la lista, con o sin impuestos según el artículo."));
        r.Add(new Columna("PrecioSinImpuestos", "Precio sin impuestos"));
        r.Add(new Columna("IvaUnitario", "IVA"));
        r.Add(new Columna("IepsUnitario", "IEPS"));
        r.Add(new Columna("ImpuestosUnitario", "Impuestos"));
        r.Add(new Columna("PrecioNeto", "Precio neto", "Lo que cobra la caja por pieza."));
        if (verCostos)
        {
            r.Add(new Columna("CostoUltimo", "Costo último"));
            r.Add(new Columna("MarkUpUltimoPct", "Markup último %"));
            r.Add(new Columna("MarkDownUltimoPct", "Markdown último %"));
            if (e.HayCostoPromedio)
            {
                r.Add(new Columna("CostoPromedio", "Costo promedio"));
                r.Add(new Columna("MarkUpPromedioPct", "Markup promedio %"));
                r.Add(new Columna("MarkDownPromedioPct", "Markdown promedio %"));
            }
            r.Add(new Columna("CostoPeps", "Costo PEPS"));
            r.Add(new Columna("MarkUpPepsPct", "Markup PEPS %"));
            r.Add(new Columna("MarkDownPepsPct", "Markdown PEPS %"));
        }
        r.Add(new Columna("Observacion", "Observación"));
        return r;
    }

    /// <summary>
    /// Calcula un renglón con el mismo cálculo de una venta de una pieza: precio sin impuestos, IVA, IEPS y neto.
    /// Los márgenes van sobre el precio sin impuestos: markup sobre costo, markdown sobre venta.
    /// </summary>
    public static Calculo Calcular(decimal? precio, decimal? costoUltimo, decimal? costoPromedio, decimal? costoPeps,
        Fiscal fiscal, ImpuestosCaja caja, bool verCostos = true)
    {
        if (precio is not decimal p)
            return new Calculo(null, null, null, null, null, null, null, null, null, null, null, "Sin precio en la lista.");

        var (tasaIva, iepsFactor, iepsValor) = Tasas(fiscal, caja);
        var linea = new VentaCalculo.LineaInput(1m, p, 0m, tasaIva, iepsFactor, iepsValor, fiscal.PrecioIncluyeImpuesto);
        var d = VentaCalculo.Desglose(VentaCalculo.Calcular(new[] { linea }));
        decimal sin = d.Subtotal, iva = d.Iva, ieps = d.Ieps;
        // Con los impuestos apagados la caja no los cobra aparte: se cobra la base (como PrecioCobrado).
        if (!caja.Prendidos) { iva = 0m; ieps = 0m; }

        decimal? Up(decimal? c) => verCostos && c is decimal v ? R2(MargenBase.Porcentaje(sin, v, BaseMargen.SobreCosto)) : null;
        decimal? Down(decimal? c) => verCostos && c is decimal v ? R2(MargenBase.Porcentaje(sin, v, BaseMargen.SobreVenta)) : null;

        string obs = p <= 0m ? "Precio en cero."
            : verCostos && costoUltimo is > 0m && sin < costoUltimo ? "Por debajo del costo último."
            : string.Empty;

        return new Calculo(sin, iva, ieps, iva + ieps, sin + iva + ieps,
            Up(costoUltimo), Down(costoUltimo), Up(costoPromedio), Down(costoPromedio), Up(costoPeps), Down(costoPeps), obs);
    }

    // Las tasas con que el artículo paga, o cero si la caja no usa ese impuesto; la cuota manda sobre la tasa.
    private static (decimal tasaIva, string iepsFactor, decimal iepsValor) Tasas(Fiscal fiscal, ImpuestosCaja caja)
    {
        decimal iva = caja.UsaIva ? Math.Max(0m, fiscal.TasaIva) : 0m;
        bool cuota = fiscal.IepsCuota > 0m;
        decimal ieps = caja.UsaIeps ? Math.Max(0m, cuota ? fiscal.IepsCuota : fiscal.IepsTasa) : 0m;
        return (iva, cuota ? "Cuota" : "Tasa", ieps);
    }

    private static decimal? R2(decimal? v) => v is decimal x ? Math.Round(x, 2, MidpointRounding.AwayFromZero) : null;
}
