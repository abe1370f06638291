using System.Data;
using IxriZo.Articulos;
using IxriZo.Core.Impresion;
using Microsoft.Data.SqlClient;


namespace IxriZo.Cajas;


/// <summary>
/// SQL que arma las secciones agrupadas del corte sobre las ventas del día.
///
/// <para>
/// La expresión del nombre del grupo sale de <see cref="AgrupacionNombreRepo"/>,
/// el mismo SQL que pinta las columnas del catálogo: el corte y →Artículos no pueden
/// contarse historias distintas. Y cruzar la venta con los artículos NO la duplica:
/// <c>dbo.Articulos</c> trae una fila por artículo, así que cada venta cae en un solo
/// grupo y la suma de las secciones es la venta del día.
/// </para>
///
/// <para>
/// Los totales salen por ventana sobre los grupos: ninguna fila de venta se lee dos veces.
/// </para>
/// </summary>
public static class CorteAgrupadorSql
{
    /// <summary>Tope de grupos por sección.</summary>
    public const int Tope = 200;


    /// <summary>
    /// Las ventas del día repartidas por el grupo del agrupador dado. <c>null</c> con
    /// <paramref name="motivo"/> cuando no se puede armar: quien manda enseña el motivo.
    /// </summary>
    public static string? Armar(SqlConnection cnn, AgrupadorPropuesta agrupador,
        string filtroPeriodo, string filtroCaja, bool tieneCancelada, out string motivo)
    {
        // motivo is set by this call; when it returns null the caller shows that reason as is.
        var expr = AgrupacionNombreRepo.ExpresionNombre(cnn, agrupador, "a", "cg", out motivo);
        if (expr is null) return null;
        // Groups whose name is blank or null collapse into one row labelled with this text and
        // flagged SinCapturar.
        string sinNombre = "(Sin " + AgrupacionNombreRepo.NombreDe(agrupador) + ")";
        // The window totals are computed before TOP cuts the list, so TotalGeneral and Renglones
        // cover every group, not only the first 200.
        return $@"
SELECT TOP {Tope} Grupo = ISNULL(q.g, N'{sinNombre}'),
       SinCapturar = CASE WHEN q.g IS NULL THEN 1 ELSE 0 END,
       q.Cantidad, q.Total,
       TotalGeneral = SUM(q.Total)    OVER (),
       CantGeneral  = SUM(q.Cantidad) OVER (),
       Renglones    = COUNT(*)        OVER ()
FROM (
    SELECT x.g,
           Cantidad = SUM(ISNULL(d.Cantidad,0)),
           Total    = SUM(ISNULL(d.Total,0))
    FROM dbo.DetalleVentas d
    JOIN dbo.Ventas v    ON v.IdVenta = d.IdVenta
    JOIN dbo.Articulos a ON a.IdArticulo = d.IdArticulo{expr.Value.Item1}
    CROSS APPLY (SELECT g = NULLIF(LTRIM(RTRIM(CAST({expr.Value.Item2} AS nvarchar(200)))), N'')) x
    WHERE 1 = 1{filtroPeriodo}{(tieneCancelada ? " AND ISNULL(v.Cancelada,0) = 0" : "")}{filtroCaja}
    GROUP BY x.g
) q
ORDER BY CASE WHEN q.g IS NULL THEN 1 ELSE 0 END, q.Total DESC, q.g";
    }


    /// <summary>
    /// Las devoluciones del día según el libro de inventario.
    ///
    /// <para>
    /// Cuenta los movimientos de tipo D cuyo documento de origen es una devolución,
    /// dentro del periodo y con el mismo recorte de caja y tienda que
    /// <see cref="FiltroCajaLibro"/>.
    /// </para>
    ///
    /// <para>
    /// <b>Débil a propósito:</b> sin libro o sin el precio del libro, <c>null</c> con
    /// <paramref name="motivo"/>: la devolución entonces no se descuenta y la sección
    /// lo enseña.
    /// </para>
    /// </summary>
    public static string? ArmarDevoluciones(SqlConnection cnn, int? idCaja, int? idTienda,
        out string motivo)
    {
        motivo = string.Empty;
        // Missing table or price column each yield a distinct message so the section can say why
        // returns were not subtracted.
        if (!CierreCajaReport.ObjectIdExiste(cnn, "movimientos_inventario"))
        {
            motivo = "Esta base no tiene el libro de inventario: las devoluciones no se pudieron restar.";
            return null;
        }
        if (!CierreCajaReport.ColExisteRep(cnn, "movimientos_inventario", "precio_venta"))
        {
            motivo = "El libro de inventario de esta base no guarda el precio de la devolución: no se pudieron restar.";
            return null;
        }
        // El corte no resta lo devuelto en otra tienda ni en otra caja.
        string fil = FiltroCajaLibro(cnn, "mi", idCaja, idTienda);
        // ABS is taken because the ledger may record returned quantity with either sign; the
        // amount is quantity times the ledger's sale price. The caller must bind @dDev and @hDev,
        // and BETWEEN includes both ends.
        return $@"
SELECT Cantidad  = ISNULL(SUM(ABS(ISNULL(mi.cantidad,0))), 0),
       Total     = ISNULL(SUM(ABS(ISNULL(mi.cantidad,0)) * ISNULL(mi.precio_venta,0)), 0),
       Renglones = COUNT(*)
FROM dbo.movimientos_inventario mi
WHERE mi.tipo_movimiento = 'D'
  AND ISNULL(mi.origen_documento,'') = 'Devolucion'
  AND mi.fecha BETWEEN @dDev AND @hDev{fil}";
    }


    /// <summary>
    /// El recorte de caja del libro de inventario: la devolución entra si es null o
    /// coincide; sin la columna en la base, el filtro de tienda es el criterio.
    /// <paramref name="alias"/> va sin punto, o vacío.
    /// </summary>
    public static string FiltroCajaLibro(SqlConnection cnn, string alias, int? idCaja, int? idTienda)
    {
        string pre = string.IsNullOrEmpty(alias) ? string.Empty : alias + ".";
        bool puedeTienda = idTienda.HasValue
            && CierreCajaReport.ColExisteRep(cnn, "movimientos_inventario", "id_tienda");
        // Rows with no store are counted for any store, so legacy movements without id_tienda are
        // not dropped.
        string fTda = puedeTienda ? $"({pre}id_tienda = @IdTiendaF OR {pre}id_tienda IS NULL)" : "1 = 1";
        // A row with the box id matches directly; a row with no box falls back to the store test.
        // Without an id_caja column only the store filter applies, and with neither filter nothing
        // is added.
        if (idCaja.HasValue && CierreCajaReport.ColExisteRep(cnn, "movimientos_inventario", "id_caja"))
            return $" AND ({pre}id_caja = @IdCajaF OR ({pre}id_caja IS NULL AND {fTda}))";
        return puedeTienda ? " AND " + fTda : string.Empty;
    }


    /// <summary>
    /// Las agrupaciones que el corte sabe contar, en el orden en que se apilan: la
    /// propuesta, la bandera que las prende, el rótulo de la sección y su plural.
    /// </summary>
    public static readonly IReadOnlyList<(AgrupadorPropuesta agrupador, string bandera, string titulo, string plural)>
        Secciones = new[]
        {
            (AgrupadorPropuesta.Familia,    "CORTE_IMPRIME_POR_FAMILIA",    "VENTAS POR FAMILIA",    "familias"),
            (AgrupadorPropuesta.Subfamilia, "CORTE_IMPRIME_POR_SUBFAMILIA", "VENTAS POR SUBFAMILIA", "subfamilias"),
            (AgrupadorPropuesta.Categoria,  "CORTE_IMPRIME_POR_CATEGORIA",  "VENTAS POR CATEGORÍA",  "categorías"),
            (AgrupadorPropuesta.Tipo,       "CORTE_IMPRIME_POR_TIPO",       "VENTAS POR TIPO",       "tipos"),
        };
}


/// <summary>Las devoluciones del día: cantidad, importe, renglones y aviso.</summary>
public sealed record DevolucionesCorte(decimal Cantidad, decimal Total, int Renglones, string? Aviso)
{
    /// <summary>Sin devoluciones —o sin forma de contarlas—: no resta nada.</summary>
    public static readonly DevolucionesCorte Ninguna = new(0m, 0m, 0, null);
}


/// <summary>Una sección ya armada del corte: de quién se agrupó, qué trajo y qué mandó el motor.</summary>
public sealed class SeccionAgrupadaCorte
{
    /// <summary>Rótulo de la sección ya armado (p. ej. «VENTAS POR FAMILIA»).</summary>
    public string Titulo { get; init; } = string.Empty;

    /// <summary>Ventas del día repartidas por el grupo del agrupador (ver <see cref="CorteAgrupadorSql"/>).</summary>
    public DataTable Filas { get; init; } = new();

    /// <summary>Devoluciones del día (ver <see cref="CorteAgrupadorSql.ArmarDevoluciones"/>).</summary>
    public DevolucionesCorte Devoluciones { get; set; } = DevolucionesCorte.Ninguna;

    /// <summary>Plural del agrupador, para el pie de la sección.</summary>
    public string Plural { get; init; } = string.Empty;

    /// <summary>Aviso de la sección; <c>null</c> si no hay.</summary>
    public string? Aviso { get; init; }

    /// <summary>De qué agrupador salieron los grupos.</summary>
    public AgrupadorPropuesta Agrupador { get; init; }
}
