using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Opciones compartidas de las consultas "Top ventas": cabecera del informe (ReporteTopPorProducto.cs)
/// y vista de la pestaña Piezas dentro de ReporteTopProductos.cs. Incluye filtro opcional por
/// familia y subfamilia u otras columnas de Articulos.
/// </summary>
internal sealed record TopProductosSqlOpciones {
    /// <summary>
    /// Number of products to rank; 20 unless set.
    /// </summary>
    public int N { get; init; } = 20;
    /// <summary>
    /// Ranking criterion; "Importe" unless set.
    /// </summary>
    public string Criterio { get; init; } = "Importe";

    /// <summary>Si es true, la query calcula la utilidad bruta ((PrecioVenta - CostoUnitario) * Cant).</summary>
    public bool VeUtilidad { get; init; }

    /// <summary>True si la tabla DetalleVentas tiene CostoUnitario (necesario para utilidad).</summary>
    public bool TieneCosto { get; init; }

    /// <summary>Nombre real de la columna de unidad de entrada en Articulos ("" si no existe).</summary>
    public string ColUniEnt { get; init; } = "";

    /// <summary>Nombre real de la columna de unidad de salida en Articulos ("" si no existe).</summary>
    public string ColUniSal { get; init; } = "";

    /// <summary>Nombre real de la columna del factor compra→venta en Articulos ("" si no existe).</summary>
    public string ColFactor { get; init; } = "";

    /// <summary>Nombre real de la columna de unidad auxiliar (texto libre) en Articulos ("" si no existe).</summary>
    public string ColUniAuxTxt { get; init; } = "";

    /// <summary>True si la tabla DetalleVentas tiene CantidadAuxiliar.</summary>
    public bool TieneCantAux { get; init; }

    /// <summary>True si existe la tabla Unidades en la BD del cliente.</summary>
    public bool TieneUnidades { get; init; }

    public string UniPk { get; init; } = "IdUnidad";   // PK real de Unidades si existe
    public string UniNom { get; init; } = "Nombre";    // columna nombre real de Unidades

    /// <summary>
    /// Fragmento de condiciones sobre Articulos listo para concatenar tras <c>a.Activo = 1 AND e.Cancelada = 0</c>,
    /// p. ej. <c>" AND a.IdFamilia IN (...) AND a.IdSubFamilia IN (...)"</c>. Vacío si no hay filtros.
    /// </summary>
    public string Filtros { get; init; } = "";

    /// <summary>Cuando el informe incluye participación y porcentaje acumulado: la tabla de <i>Piezas</i> usa la vista <c>vw_TopPzasVsPorc5</c>.</summary>
    public bool ConVistaPiezas { get; init; }

    /// <summary>
    /// Resuelve nombres de columna para <i>Unidades</i> (PK e Nombre) y existencia de columnas condicionales.
    /// </summary>
    public static TopProductosSqlOpciones Resolver(SqlConnection cnn) {
        // The Unidades key and name columns are probed only when the table exists; otherwise they
        // keep the defaults "IdUnidad" and "Nombre".
        bool tieneUnidades = ReporteFiltros.TablaExiste(cnn, "Unidades");
        string uniPk = "IdUnidad";
        string uniNom = "Nombre";
        if (tieneUnidades) {
            // The first name that exists wins; if neither "IdUnidad" nor "id_unidad" is found,
            // "id" is used without checking that it exists.
            uniPk = ReporteFiltros.ColExiste(cnn, "Unidades", "IdUnidad") ? "IdUnidad"
                  : ReporteFiltros.ColExiste(cnn, "Unidades", "id_unidad") ? "id_unidad" : "id";
            // Falls back to "nombre" without checking it, so a Unidades table with neither
            // spelling yields a name the query cannot find.
            uniNom = ReporteFiltros.ColExiste(cnn, "Unidades", "Nombre") ? "Nombre" : "nombre";
        }
        // Each probe queries the database, so Resolver should be called once per report and the
        // result reused. Filtros, N, Criterio, VeUtilidad and ConVistaPiezas keep their defaults
        // here and must be set afterwards with a with expression.
        return new TopProductosSqlOpciones {
            TieneCosto = ReporteFiltros.ColExiste(cnn, "DetalleVentas", "CostoUnitario"),
            ColUniEnt = PrimeraColumna(cnn, "Articulos", new[] { "IdUnidadEntrada", "id_unidad_entrada" }),
            ColUniSal = PrimeraColumna(cnn, "Articulos", new[] { "IdUnidadSalida", "id_unidad_salida", "IdUnidad", "id_unidad", "IdUnidadMedida" }),
            ColFactor = PrimeraColumna(cnn, "Articulos", new[] { "RelacionCompraVenta", "relacion_compra_venta", "RelacionUnidadCompraVenta", "FactorConversion", "factor_conversion", "FactorUnidadAuxiliar" }),
            ColUniAuxTxt = PrimeraColumna(cnn, "Articulos", new[] { "UnidadAuxiliar", "unidad_auxiliar" }),
            TieneCantAux = ReporteFiltros.ColExiste(cnn, "DetalleVentas", "CantidadAuxiliar"),
            TieneUnidades = tieneUnidades,
            UniPk = uniPk,
            UniNom = uniNom,
        };
    }

    /// <summary>
    /// Returns the first candidate that exists in the table, so the order of the array sets
    /// priority. For example, if Articulos has both "IdUnidadSalida" and "IdUnidad",
    /// "IdUnidadSalida" is chosen. Returns "" when none match or the list is empty.
    /// </summary>
    internal static string PrimeraColumna(SqlConnection c, string tabla, params string[] cols) {
        foreach (var col in cols)
            if (ReporteFiltros.ColExiste(c, tabla, col)) return col;
        return "";
    }
}
