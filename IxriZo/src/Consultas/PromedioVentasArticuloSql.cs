using System.Collections.Generic;
using System.Text.Json;

namespace IxriZo.Consultas;

/// <summary>
/// Constructor del SQL de "Promedio de venta por artículo".
/// <para>
/// El SQL es una función pura de las <see cref="Opciones"/>: no abre conexión ni
/// depende de la UI.
/// </para>
/// </summary>
public static class PromedioVentasArticuloSql
{
    // Discriminador del origen del renglón en el UNION vendidas/devueltas.
    /// <summary>Origen "componente de un compuesto" — ver <c>PiezasVendidasSql</c>.</summary>
    internal const int OrigenComponente = 2;

    /// <summary>
    /// Columna que carga el almacén de la venta (alias del <c>OUTER APPLY</c> que
    /// agrega <see cref="Opciones.UsaAlmacen"/>).
    /// </summary>
    public const string ColAlmacenVenta = "alm.id_almacen";

    /// <summary>
    /// Columna del almacén en la rama de las devoluciones, del otro lado del
    /// <c>UNION</c>: la columna física del movimiento.
    /// </summary>
    public const string ColAlmacenDevolucion = "md.id_almacen";

    /// <summary>
    /// Opciones de <see cref="PorArticulo"/>. Cada <c>Tiene...</c> refleja si la
    /// columna correspondiente existe en la base del punto.
    /// </summary>
    public sealed class Opciones
    {
        /// <summary><c>Cancelada</c> existe en las ventas.</summary>
        public bool TieneCancel { get; init; }

        /// <summary>
        /// <c>DetalleVentas.Total</c> existe; si viene NULL, o si la columna no existe,
        /// el total de la línea se calcula como Subtotal + IVA.
        /// </summary>
        public bool TieneTotalLinea { get; init; }

        /// <summary><c>DetalleVentas.IVA</c> existe.</summary>
        public bool TieneIva { get; init; }

        /// <summary><c>movimientos_inventario</c> existe; sin ella no se restan devoluciones.</summary>
        public bool TieneMovInv { get; init; }

        /// <summary><c>movimientos_inventario.id_almacen</c> existe.</summary>
        public bool TieneMovAlmacen { get; init; }

        /// <summary><c>movimientos_inventario.precio_venta</c> existe.</summary>
        public bool TieneMovPrecio { get; init; }

        /// <summary><c>Articulos.IdCategoria</c> existe.</summary>
        public bool TieneCategoria { get; init; }

        /// <summary><c>Articulos.IdFamilia</c> existe — ver <see cref="TieneCategoria"/>.</summary>
        public bool TieneFamilia { get; init; }

        /// <summary><c>Articulos.IdSubfamilia</c> existe — ver <see cref="TieneCategoria"/>.</summary>
        public bool TieneSubfamilia { get; init; }

        /// <summary>
        /// Agrega el <c>OUTER APPLY</c> a <c>movimientos_inventario</c> que trae el
        /// almacén de la venta (<see cref="ColAlmacenVenta"/>).
        /// </summary>
        public bool UsaAlmacen { get; init; }

        /// <summary>
        /// Usa la vista de piezas vendidas (compuestos desglosados en sus
        /// componentes); solo rige si <c>PiezasVendidasSql.VistaHabilitada</c>.
        /// </summary>
        private readonly bool _conVistaPiezas;

        /// <inheritdoc cref="_conVistaPiezas"/>
        public bool ConVistaPiezas
        {
            // Setting true has no effect unless the view is enabled; every reader sees the
            // combined value.
            get => _conVistaPiezas && PiezasVendidasSql.VistaHabilitada;
            init => _conVistaPiezas = value;
        }

        /// <summary>
        /// El kardex ya graba la salida de los componentes del compuesto; se pasa a
        /// <c>PiezasVendidasSql.AlmacenDelRenglon</c>.
        /// </summary>
        public bool ConCompuestoEnKardex { get; init; }

        /// <summary>
        /// Kit compartido entre ventas y devoluciones. Lo arma el form; cada lista solo
        /// se aplica si su columna existe (<see cref="TieneCategoria"/>,
        /// <see cref="TieneFamilia"/>, <see cref="TieneSubfamilia"/>).
        /// </summary>
        public IReadOnlyList<int> Categorias { get; init; } = new List<int>();

        /// <inheritdoc cref="Categorias"/>
        public IReadOnlyList<int> Familias { get; init; } = new List<int>();

        /// <inheritdoc cref="Categorias"/>
        public IReadOnlyList<int> Subfamilias { get; init; } = new List<int>();

        /// <summary>
        /// Cláusula de filtro de la rama de ventas (alias <c>v.</c>), ya armada por
        /// el form.
        /// </summary>
        public string FiltroVenta { get; init; } = "";

        /// <summary>
        /// Igual que <see cref="FiltroVenta"/>, pero para los movimientos
        /// marcados como devolución (alias <c>md.</c>).
        /// </summary>
        public string FiltroDevolucion { get; init; } = "";

        /// <summary>
        /// Cuando es <c>false</c> no se agrega la rama de devoluciones y lo devuelto
        /// queda en 0.
        /// </summary>
        public bool RestarDevoluciones { get; init; } = true;

        /// <summary>
        /// Cuando es <c>true</c> la consulta solo trae artículos con piezas vendidas
        /// o devueltas distintas de cero (cláusula <c>HAVING</c>).
        /// </summary>
        public bool SoloConMovimiento { get; init; } = true;
    }

    /// <summary>
    /// SQL del panel "Por artículo": <c>FROM DetalleVentas dv ... LEFT JOIN
    /// Articulos ar</c> — una fila por artículo con lo vendido en el rango y, si
    /// aplica, lo devuelto del mismo artículo.
    ///
    /// El importe de la línea es <c>dv.Total</c> o, si falta, <c>dv.Subtotal</c> +
    /// <c>dv.IVA</c>.
    /// </summary>
    public static string PorArticulo(Opciones o)
    {
        // Without an IVA column, the line amount is the Subtotal alone.
        string ivaLin = o.TieneIva ? "ISNULL(dv.IVA,0)" : "0";
        string totLin = o.TieneTotalLinea
            ? $"ISNULL(dv.Total, ISNULL(dv.Subtotal,0) + {ivaLin})"
            : $"ISNULL(dv.Subtotal,0) + {ivaLin}";

        // Total de las líneas del ticket de la devolución (alias dvd).
        string ivaDev = o.TieneIva ? "ISNULL(dvd.IVA,0)" : "0";
        // Same rule as totLin, applied to the ticket lines behind a return.
        string totDev = o.TieneTotalLinea
            ? $"ISNULL(dvd.Total, ISNULL(dvd.Subtotal,0) + {ivaDev})"
            : $"ISNULL(dvd.Subtotal,0) + {ivaDev}";

        // A NULL Cancelada counts as not cancelled. The same rule is applied to the return's
        // ticket.
        string cancVenta = o.TieneCancel ? " AND ISNULL(v.Cancelada,0)=0" : "";
        string cancDev = o.TieneCancel ? " AND ISNULL(vd.Cancelada,0)=0" : "";

        // Vista de piezas (compuestos desglosados).
        bool conV = o.ConVistaPiezas;

        // With the view, the movement must match the component row, not the sold line, so the rule
        // comes from PiezasVendidasSql.
        string matchArtRen = conV
            ? PiezasVendidasSql.AlmacenDelRenglon(true, o.ConCompuestoEnKardex, "mi", "pv")
            : "mi.id_articulo = dv.IdArticulo";
        // TOP 1 because several movements of the same sale and article can match. DesempateAlmacen
        // decides which warehouse is kept.
        string ocAlm = o.UsaAlmacen ? $@"
      OUTER APPLY (SELECT TOP 1 mi.id_almacen
                     FROM dbo.movimientos_inventario mi
                    WHERE mi.id_documento = v.IdVenta AND {matchArtRen}
                      AND mi.origen_documento LIKE '%Venta%'{PiezasVendidasSql.DesempateAlmacen(conV, "mi", "mi.id_almacen", "")}) alm" : "";

        // Los movimientos de devolución no traen importe propio: se estima
        // proporcional a (cantidad devuelta ÷ cantidad vendida del artículo en el
        // ticket), con tope 1; sin ticket se usa el precio_venta del movimiento.
        string unionDevs = "";
        // Both the option and the table are needed; otherwise no Origen 1 rows exist and the
        // returned columns sum to 0.
        if (o.RestarDevoluciones && o.TieneMovInv)
        {
            // Returned fraction of what the ticket sold of this article, capped at 1 so a return
            // never costs more than the ticket's total for it. Example: 4 sold for 100 in total
            // and 1 returned gives 0.25 × 100 = 25; 6 returned gives 1 × 100 = 100. When the
            // ticket holds none of the article, the result is NULL and COALESCE uses
            // precioFallback.
            string cocienteDev = @"CASE WHEN ISNULL(tk.Cantidad,0) > 0
                          THEN CASE WHEN ISNULL(md.cantidad,0) > tk.Cantidad THEN 1
                                    ELSE ISNULL(md.cantidad,0) / tk.Cantidad END
                          ELSE NULL END";

            // Without precio_venta, a return with no matching ticket still adds its units but adds
            // 0 to the amount.
            string precioFallback = o.TieneMovPrecio
                ? $"ISNULL(md.cantidad,0) * ISNULL(md.precio_venta,0)"
                : "CAST(0 AS decimal(18,2))";
            unionDevs = $@"
    UNION ALL
    SELECT 1                                            AS Origen,
           md.id_articulo                               AS IdArticulo,
           CAST(NULL AS int)                            AS IdVenta,
           CAST(NULL AS date)                           AS DiaVenta,
           CAST(ISNULL(md.cantidad,0) AS decimal(18,4)) AS Cantidad,
           CAST(COALESCE(({cocienteDev}) * tk.Total, {precioFallback}) AS decimal(18,2)) AS Importe
      FROM dbo.movimientos_inventario md
      LEFT JOIN dbo.Ventas vd ON vd.IdVenta = md.id_documento
      OUTER APPLY (
          SELECT SUM(ISNULL(dvd.Cantidad,0)) AS Cantidad,
                 SUM({totDev})              AS Total
            FROM dbo.DetalleVentas dvd
           WHERE dvd.IdVenta = md.id_documento AND dvd.IdArticulo = md.id_articulo
      ) tk
     WHERE md.tipo_movimiento = 'D'
       AND ISNULL(md.origen_documento,'') = 'Devolucion'{cancDev}
       AND 1=1{o.FiltroDevolucion}";
        }

        // El kit de artículos (categoría/familia/subfamilia) compartido entre ventas
        // y devoluciones — una devolución a la que no le tocan sus filtros no entra
        // en las métricas del producto.
        string kit = "";
        // The kit goes in the outer WHERE, after the LEFT JOIN to Articulos. With any non-empty
        // list, rows whose article has no catalog entry are dropped, for sales and returns alike.
        if (o.TieneCategoria)   kit += In("ar.IdCategoria", o.Categorias);
        if (o.TieneFamilia)     kit += In("ar.IdFamilia", o.Familias);
        if (o.TieneSubfamilia)  kit += In("ar.IdSubfamilia", o.Subfamilias);

        // Component rows (Origen 2) also keep an article, so one sold only inside combos still
        // appears.
        string havingDevPieza = conV ? $"\r\n    OR SUM(CASE WHEN X.Origen = {OrigenComponente} THEN X.Cantidad ELSE 0 END) <> 0" : "";
        // Origen 0 is a sale, 1 a return. An article whose sales and returns each sum to 0 is left
        // out.
        string soloConMov = o.SoloConMovimiento
            ? "\r\nHAVING SUM(CASE WHEN X.Origen = 0 THEN X.Cantidad ELSE 0 END) <> 0\r\n    OR SUM(CASE WHEN X.Origen = 1 THEN X.Cantidad ELSE 0 END) <> 0" + havingDevPieza
            : "";

        string origenPieza = conV ? PiezasVendidasSql.OrigenDelComponente(OrigenComponente, "pv") : "0";
        string artCol = conV ? "pv.IdArticulo" : "dv.IdArticulo";
        string cantCol = conV ? PiezasVendidasSql.CantidadConComponentes("ISNULL(dv.Cantidad,0)", "pv") : "ISNULL(dv.Cantidad,0)";
        string impCol = conV ? PiezasVendidasSql.DelRenglon(totLin, "pv") : totLin;
        string unionPieza = conV
            ? " " + PiezasVendidasSql.Unir(true, "dv.IdVenta", "dv.Linea", "dv.IdArticulo", "dv.Cantidad", "pv")
            : "";
        // TotalPiezas adds direct sales (0) and pieces sold inside combos (2). Returns are not
        // subtracted.
        string pvCols = conV
            ? $",\r\n       CAST(SUM(CASE WHEN X.Origen = {OrigenComponente} THEN X.Cantidad ELSE 0 END) AS decimal(18,4))   AS PiezasEnCombos,\r\n       CAST(SUM(CASE WHEN X.Origen IN (0, {OrigenComponente}) THEN X.Cantidad ELSE 0 END) AS decimal(18,4)) AS TotalPiezas"
            : "";
        // With the view, pieces inside combos count toward the ranking.
        string ordenPieza = conV ? "TotalPiezas DESC, Clave" : "UnidadesVendidas DESC, Clave";

        // FiltroVenta and FiltroDevolucion are inserted as-is after "1=1", so each must be empty
        // or begin with " AND". Tickets and DiasConVenta count only Origen 0, because return rows
        // carry NULL IdVenta and DiaVenta.
        return $@"
;WITH X AS (
    SELECT {origenPieza}                                            AS Origen,
           {artCol}                                AS IdArticulo,
           v.IdVenta                                    AS IdVenta,
           CAST(v.Fecha AS date)                        AS DiaVenta,
           CAST({cantCol} AS decimal(18,4)) AS Cantidad,
           CAST({impCol} AS decimal(18,2))            AS Importe
      FROM dbo.DetalleVentas dv{unionPieza}
      JOIN dbo.Ventas v ON v.IdVenta = dv.IdVenta{ocAlm}
     WHERE 1=1{cancVenta}{o.FiltroVenta}{unionDevs}
)
SELECT ISNULL(NULLIF(ar.Clave,''), N'(sin catálogo)')            AS Clave,
       ISNULL(NULLIF(ar.Nombre,''), N'(artículo dado de baja)')  AS Articulo,
       CAST(SUM(CASE WHEN X.Origen = 0 THEN X.Cantidad ELSE 0 END) AS decimal(18,4)) AS UnidadesVendidas,
       CAST(SUM(CASE WHEN X.Origen = 1 THEN X.Cantidad ELSE 0 END) AS decimal(18,4)) AS UnidadesDevueltas,
       CAST(SUM(CASE WHEN X.Origen = 0 THEN X.Importe  ELSE 0 END) AS decimal(18,2)) AS ImporteVendido,
       CAST(SUM(CASE WHEN X.Origen = 1 THEN X.Importe  ELSE 0 END) AS decimal(18,2)) AS ImporteDevuelto,
       COUNT(DISTINCT CASE WHEN X.Origen = 0 THEN X.IdVenta  END)                    AS Tickets,
       COUNT(DISTINCT CASE WHEN X.Origen = 0 THEN X.DiaVenta END)                    AS DiasConVenta{pvCols}
  FROM X
  LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = X.IdArticulo
 WHERE 1=1{kit}
 GROUP BY X.IdArticulo, ar.Clave, ar.Nombre{soloConMov}
 ORDER BY {ordenPieza}";
    }

    /// <summary>
    /// Cláusula <c>AND x IN (...)</c> con la lista de IDs del combo
    /// (<c>null</c>/vacía = sin condición), si <paramref name="ids"/> trae 1 o más IDs.
    /// </summary>
    static string In(string col, IReadOnlyList<int>? ids)
        => (ids is null || ids.Count == 0) ? "" : $" AND {col} IN ({string.Join(",", ids)})";
}
