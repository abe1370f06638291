using Microsoft.Data.SqlClient;
using System.Data;
using IxriZo.Cajas;
using IxriZo.Core.Articulos;
using IxriZo.Core.Clientes;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// El SQL del informe «Ventas por Categoría / SubFamilia / Artículo» (<c>FrmVentasCruzadas</c>):
/// la tabla plana —una fila por renglón vendido y, cuando hubo devoluciones, una por cada una de ellas—.
/// </summary>
internal static class VentasCruzadasSql
{
    /// <summary>
    /// Columnas candidatas a costo congelado en <c>DetalleVentas</c>; el sondeo averigua cuáles existen.
    /// </summary>
    private static readonly string[] CandidatasCostoDetalle =
    [
        "CostoUltimoSnap", "CostoPromedioSnap", "CostoPepsSnap", "CostoUnitario", "costo", "Costo",
    ];

    /// <summary>
    /// Lo que el servidor aporta, sondeado: cada pieza se incluye solo si su columna o su tabla están ahí.
    /// </summary>
    internal sealed class Esquema
    {
        public string? ColSubfamilia { get; init; }
        public bool TipoArticulo { get; init; }
        public bool TipoCliente { get; init; }
        public bool Vendedor { get; init; }
        public bool Cajero { get; init; }
        public bool Caja { get; init; }
        public bool Hora { get; init; }
        public bool Folio { get; init; }
        public bool Impuestos { get; init; }
        public bool Descuento { get; init; }
        public bool Regalo { get; init; }

        /// <summary>
        /// La tabla de almacenes y sus columnas de id y nombre, tal como las devuelve
        /// <c>CatalogoCajas.SondearAlmacenes</c>; se interpolan entre <c>[…]</c>.
        /// </summary>
        public string? AlmacenTabla { get; init; }
        public string? AlmacenColId { get; init; }
        public string? AlmacenColNombre { get; init; }
        public bool Almacen => AlmacenTabla != null && AlmacenColId != null && AlmacenColNombre != null;

        /// <summary>La tabla (<c>movimientos_inventario</c>) y las seis columnas con que se leen las devoluciones.</summary>
        public bool Devoluciones { get; init; }

        /// <summary><c>movimientos_inventario.fecha</c> es de fecha y hora.</summary>
        public bool HoraDevolucion { get; init; }

        /// <summary>La columna de costo de <c>Articulos</c> (<c>costo</c> o <c>Costo</c>), si existe.</summary>
        public string? ColCostoArticulo { get; init; }

        /// <summary><c>Existencias</c> con <c>IdArticulo</c>, <c>Existencia</c>, <c>CostoPromedio</c> y <c>CostoUltimo</c>.</summary>
        public bool ExistenciasCosto { get; init; }

        /// <summary>Las columnas candidatas a costo de <c>DetalleVentas</c> que existen.</summary>
        public IReadOnlySet<string> ColumnasCostoDetalle { get; init; }
            = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// ¿Hay de dónde sacar el costo? Una columna congelada para el método pedido o el costo del artículo.
        /// </summary>
        public bool HayCosto(MetodoCosteo metodo)
            => CostoVentaSql.ColumnaCongelada(ColumnasCostoDetalle.Contains, metodo) != null
               || ColCostoArticulo != null;

        /// <summary>Copia del esquema con los catálogos extendidos dados.</summary>
        internal Esquema ConCatalogos(IReadOnlyList<CatalogoExt>? catalogos)
        {
            var copia = (Esquema)MemberwiseClone();
            copia.CatalogosExt = catalogos ?? Array.Empty<CatalogoExt>();
            return copia;
        }

        /// <summary>Catálogos extendidos que se añaden a la consulta.</summary>
        public IReadOnlyList<CatalogoExt> CatalogosExt { get; private set; } = Array.Empty<CatalogoExt>();
    }

    /// <summary>Lee la tabla del informe entre dos fechas.</summary>
    internal static DataTable Leer(SqlConnection cnn, SqlTransaction? tx,
                                   string filtroTienda, DateTime desde, DateTime hasta,
                                   bool conCosto = false, MetodoCosteo metodo = default,
                                   IReadOnlyList<CatalogoExt>? catalogosExt = null)
    {
        // The schema is probed on every call, so the query always matches the columns the server
        // has right now.
        var esquema = Sondear(cnn, tx).ConCatalogos(catalogosExt);
        using var cmd = new SqlCommand(Armar(esquema, filtroTienda, conCosto, metodo), cnn, tx);
        // Both bounds are sent as dates only; the time of day of desde and hasta is dropped before
        // the query sees them.
        cmd.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
        cmd.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
        var dt = ConsultaSqlDiag.Llenar(cmd, "FrmVentasCruzadas");
        // La caja sale por su nombre, no por su número.
        NombrarCajas(dt, cnn, tx);
        TipoClienteReporte.Canonizar(dt, Col.TipoCliente);
        return dt;
    }

    // ── Sondeo ──────────────────────────────────────────────────────────────

    internal static Esquema Sondear(SqlConnection cnn, SqlTransaction? tx = null)
    {
        using var c = cnn.CreateCommand();
        c.Transaction = tx;
        c.CommandText = @"
SELECT
  (SELECT TOP 1 c.name FROM sys.columns c
    WHERE c.object_id = OBJECT_ID(N'dbo.Articulos')
      AND c.name IN (N'IdSubfamilia', N'IdSubFamilia', N'id_subfamilia', N'subfamilia_id')
      AND OBJECT_ID(N'dbo.Subfamilias', N'U') IS NOT NULL
      AND COL_LENGTH('dbo.Subfamilias', 'IdSubfamilia') IS NOT NULL
      AND COL_LENGTH('dbo.Subfamilias', 'Nombre') IS NOT NULL
    ORDER BY CASE c.name WHEN N'IdSubfamilia' THEN 0 WHEN N'IdSubFamilia' THEN 1 WHEN N'id_subfamilia' THEN 2 ELSE 3 END),
  CASE WHEN COL_LENGTH('dbo.Articulos', 'Tipo')        IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Clientes',  'TipoCliente') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas', 'IdVendedor') IS NOT NULL AND COL_LENGTH('dbo.Vendedores', 'IdVendedor') IS NOT NULL
        AND COL_LENGTH('dbo.Vendedores', 'Nombre') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas', 'IdUsuario') IS NOT NULL AND COL_LENGTH('dbo.Usuarios', 'IdUsuario') IS NOT NULL
        AND COL_LENGTH('dbo.Usuarios', 'Nombre') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas', 'IdCaja')    IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN EXISTS (SELECT 1 FROM sys.columns c
                     WHERE c.object_id = OBJECT_ID(N'dbo.Ventas') AND c.name = N'Hora'
                       AND TYPE_NAME(c.system_type_id) IN (N'time', N'datetime', N'datetime2', N'smalldatetime'))
       THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas', 'Folio')     IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas', 'IVA')       IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas', 'Descuento') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Ventas', 'IdAlmacen') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas', 'EsRegalo')  IS NOT NULL THEN 1 ELSE 0 END,
  -- Las devoluciones: la tabla y las seis columnas con que «Utilidad por ventas» las reconoce y las liga a su ticket.
  CASE WHEN COL_LENGTH('dbo.movimientos_inventario', 'tipo_movimiento')  IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario', 'origen_documento') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario', 'id_documento')     IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario', 'id_articulo')      IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario', 'cantidad')         IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario', 'fecha')            IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN EXISTS (SELECT 1 FROM sys.columns c
                     WHERE c.object_id = OBJECT_ID(N'dbo.movimientos_inventario') AND c.name = N'fecha'
                       AND TYPE_NAME(c.system_type_id) IN (N'datetime', N'datetime2', N'smalldatetime', N'datetimeoffset'))
       THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.Articulos', 'costo') IS NOT NULL THEN N'costo'
       WHEN COL_LENGTH('dbo.Articulos', 'Costo') IS NOT NULL THEN N'Costo' END,
  CASE WHEN COL_LENGTH('dbo.Existencias', 'IdArticulo')    IS NOT NULL AND COL_LENGTH('dbo.Existencias', 'Existencia')  IS NOT NULL
        AND COL_LENGTH('dbo.Existencias', 'CostoPromedio') IS NOT NULL AND COL_LENGTH('dbo.Existencias', 'CostoUltimo') IS NOT NULL
       THEN 1 ELSE 0 END"
        + ColumnasDeCosto()
        + ";";
        // The probe returns exactly one row; the column order below must match the order of the
        // SELECT list, with the cost candidates starting at ordinal 16 in array order.
        using var r = c.ExecuteReader();
        r.Read();
        string? colSub = r.IsDBNull(0) ? null : r.GetString(0);
        bool tipo = r.GetInt32(1) == 1;
        bool tipoCli = r.GetInt32(2) == 1;
        bool vend = r.GetInt32(3) == 1;
        bool caj = r.GetInt32(4) == 1;
        bool caja = r.GetInt32(5) == 1;
        bool hora = r.GetInt32(6) == 1;
        bool folio = r.GetInt32(7) == 1;
        bool imp = r.GetInt32(8) == 1;
        bool desc = r.GetInt32(9) == 1;
        bool alma = r.GetInt32(10) == 1;
        bool regalo = r.GetInt32(11) == 1;
        bool dev = r.GetInt32(12) == 1;
        bool horaDev = r.GetInt32(13) == 1;
        // Ordinal 14 is NULL when Articulos has neither costo nor Costo, and that leaves the
        // article cost out of every plan.
        string? costoArt = r.IsDBNull(14) ? null : r.GetString(14);
        bool existCosto = r.GetInt32(15) == 1;
        var costoDet = new HashSet<string>(StringComparer.Ordinal);
        // The loop relies on ColumnasDeCosto emitting one flag per candidate in the same order, so
        // adding a candidate needs no change here.
        for (int i = 0; i < CandidatasCostoDetalle.Length; i++)
            if (r.GetInt32(16 + i) == 1) costoDet.Add(CandidatasCostoDetalle[i]);

        string? tAlma = null, cAlmId = null, cAlmNom = null;
        // The warehouse catalog is probed only when Ventas.IdAlmacen exists; otherwise the three
        // names stay null and Almacen is false.
        if (alma)
        {
            // La tabla de almacenes y sus columnas, con los nombres exactos que devuelva la instalación.
            var (t, id, nom, _) = CatalogoCajas.SondearAlmacenes(cnn, tx);
            tAlma = t; cAlmId = id; cAlmNom = nom;
        }

        return new Esquema
        {
            ColSubfamilia = colSub, TipoArticulo = tipo, TipoCliente = tipoCli, Vendedor = vend, Cajero = caj,
            Caja = caja, Hora = hora, Folio = folio, Impuestos = imp, Descuento = desc, Regalo = desc && regalo,
            AlmacenTabla = tAlma, AlmacenColId = cAlmId, AlmacenColNombre = cAlmNom,
            Devoluciones = dev, HoraDevolucion = horaDev, ColumnasCostoDetalle = costoDet,
            ColCostoArticulo = costoArt, ExistenciasCosto = existCosto,
        };
    }

    /// <summary>Las columnas candidatas a costo de renglón, saliendo de la misma lista que las mira en el sondeo.</summary>
    private static string ColumnasDeCosto()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var col in CandidatasCostoDetalle)
            sb.Append($",\n  CASE WHEN COL_LENGTH('dbo.DetalleVentas', '{col}') IS NOT NULL THEN 1 ELSE 0 END");
        return sb.ToString();
    }

    // ── Texto ───────────────────────────────────────────────────────────────

    /// <summary>Los JOIN de catálogo que llevan los dos brazos de la consulta.</summary>
    private const string JoinsCatalogos = @"
LEFT  JOIN  dbo.Articulos  a  ON a.IdArticulo  = d.IdArticulo
LEFT  JOIN  dbo.Familias   fa ON fa.IdFamilia  = a.IdFamilia
LEFT  JOIN  dbo.Categorias ca ON ca.IdCategoria = a.IdCategoria
LEFT  JOIN  dbo.Clientes   cl ON cl.IdCliente  = v.IdCliente
LEFT  JOIN  dbo.Tiendas    t  ON t.IdTienda    = v.IdTienda";

    /// <summary>
    /// La consulta exacta, en función del esquema y del filtro de la ventana.
    /// </summary>
    internal static string Armar(Esquema e, string filtroTienda,
                                 bool conCosto = false, MetodoCosteo metodo = default)
    {
        ArgumentNullException.ThrowIfNull(e);

        // Devoluciones: solo en ventas con impuestos.
        bool conDev = e.Impuestos && e.Devoluciones;
        // Cost columns need VentaNeta, which only exists with Impuestos, so cost is dropped
        // without it even when it was asked for.
        bool conCostoReal = conCosto && e.Impuestos && e.HayCosto(metodo);

        string colCosto = e.ColCostoArticulo != null ? "ISNULL(a.[" + e.ColCostoArticulo + "], 0)" : "";

        // El costo promedio de Existencias solo entra al brazo de la venta, y solo si el método no tiene
        // columna congelada; la devolución usa el costo congelado o, si no hay, el del artículo.
        bool showCostoExist = e.ExistenciasCosto && CostoVentaSql.ColumnaCongelada(e.ColumnasCostoDetalle.Contains, metodo) == null;
        // With no article cost, the Existencias average falls back to 0 rather than NULL, so the
        // sum of costs never turns NULL.
        string costoSinCong = showCostoExist ? "ISNULL(ec.CostoPromedio, " + (colCosto.Length > 0 ? colCosto : "0") + ")" : colCosto;
        var planVenta = CostoVentaSql.Resolver(e.ColumnasCostoDetalle.Contains, "d", costoSinCong, metodo);
        // The return arm uses plain article cost, because its rows carry no Existencias join.
        var planDev = CostoVentaSql.Resolver(e.ColumnasCostoDetalle.Contains, "d", colCosto, metodo);

        // Piezas devueltas de cada renglón.
        string factorDev = DevolucionRenglonSql.Factor("md", "tkd");
        string piezasDev = DevolucionRenglonSql.Cantidad("d", "md", "tkd", Col.Cantidad);

        // Los JOIN opcionales.
        var joins = new List<string>();
        if (e.Almacen)
            joins.Add($"LEFT JOIN dbo.[{e.AlmacenTabla}] al ON al.[{e.AlmacenColId}] = v.IdAlmacen");
        if (e.Cajero)       joins.Add("LEFT JOIN dbo.Usuarios us ON us.IdUsuario = v.IdUsuario");
        if (e.Vendedor)     joins.Add("LEFT JOIN dbo.Vendedores vd ON vd.IdVendedor = v.IdVendedor");
        if (e.ColSubfamilia != null)
            joins.Add($"LEFT JOIN dbo.Subfamilias sf ON sf.IdSubfamilia = a.[{e.ColSubfamilia}]");

        // Columnas extendidas del artículo, una por catálogo (<see cref="CatalogosExtendidosSql"/>).
        var idsExt = e.CatalogosExt.Select(c => c.Id).ToList();

        // ── Las dos SELECT: la primera con la venta y la segunda con la devolución ──────────────────────
        List<string> Seleccion(bool dev)
        {
            // Both arms build their list from this one function, so the column count and order
            // match, as UNION ALL requires.
            var sel = new List<string> { "v." + Col.IdVenta + " AS " + Col.IdVenta };
            if (e.Folio)
                sel.Add($"ISNULL(NULLIF(LTRIM(RTRIM(v.{Col.Folio})), N''), N'(sin folio)') AS {Col.Folio}");

            sel.Add(dev ? $"CAST(md.fecha AS DATE) AS {Col.Fecha}" : $"v.{Col.Fecha} AS {Col.Fecha}");
            if (e.Hora)
            {
                // A return has no Ventas hour; it takes the hour of md.fecha only when that column
                // holds a time, and otherwise the text "(sin hora)".
                string? origenHora = dev ? (e.HoraDevolucion ? "md.fecha" : null) : "v." + Col.Hora;
                sel.Add(origenHora == null
                    ? $"N'(sin hora)' AS {Col.Hora}"
                    : $"ISNULL(RIGHT(N'0' + CAST(DATEPART(HOUR, {origenHora}) AS NVARCHAR(2)), 2) + N':00', N'(sin hora)') AS {Col.Hora}");
            }

            sel.Add($"ISNULL(t.Nombre, N'(sin tienda)') AS {Col.Tienda}");
            if (e.Caja)              sel.Add($"v.{Col.IdCaja} AS {Col.IdCaja}");
            if (e.Almacen)      sel.Add($"ISNULL(NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(200), al.[{e.AlmacenColNombre}]))), N''), N'(sin almacén)') AS {Col.Almacen}");
            if (e.Cajero)       sel.Add($"ISNULL(NULLIF(LTRIM(RTRIM(us.Nombre)), N''), N'(sin cajero)') AS {Col.Cajero}");
            if (e.Vendedor)     sel.Add($"ISNULL(NULLIF(LTRIM(RTRIM(vd.Nombre)), N''), N'(sin vendedor)') AS {Col.Vendedor}");
            sel.Add($"ISNULL(cl.Nombre, N'Público en general') AS {Col.Cliente}");
            if (e.TipoCliente)       sel.Add($"{TipoClienteNormalizador.SqlParaMostrar("cl.TipoCliente")} AS {Col.TipoCliente}");

            // El artículo sale de la descripción del renglón y, si viene vacía, del catálogo.
            sel.Add($"ISNULL(NULLIF(LTRIM(RTRIM(a.Clave)), N''), N'(sin clave)') AS {Col.Clave}");
            sel.Add($"ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(d.Descripcion, N''))), N''), ISNULL(a.Nombre, N'(sin artículo)')) AS {Col.Articulo}");
            sel.Add($"ISNULL(fa.Nombre, N'(sin familia)') AS {Col.Familia}");
            if (e.ColSubfamilia != null)
                sel.Add($"ISNULL(sf.Nombre, N'(sin subfamilia)') AS {Col.Subfamilia}");
            sel.Add($"ISNULL(ca.Nombre, N'(sin categoría)') AS {Col.Categoria}");

            if (e.TipoArticulo)      sel.Add($"ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(a.Tipo, N''))), N''), N'(sin tipo)') AS {Col.TipoArticulo}");

            // Los catálogos extendidos activos del artículo.
            foreach (CatalogoExt ext in e.CatalogosExt)
                sel.Add($"{CatalogosExtendidosSql.ExprDescripcion(ext.Id, "(sin " + ext.Descripcion + ")")} " +
                        $"AS [{CatalogosExtendidosSql.ColumnaDescripcion(ext.Id)}]");

            // Return rows report zero sold, billed, tax and discount, so adding both arms does not
            // count a sale twice.
            sel.Add(dev ? $"0 AS {Col.Cantidad}" : $"d.Cantidad AS {Col.Cantidad}");
            sel.Add(dev ? $"0 AS {Col.Importe}" : $"d.Total AS {Col.Importe}");
            if (e.Impuestos)
            {
                sel.Add(dev ? $"0 AS {Col.VentaSinImpuestos}" : $"(ISNULL(d.Total, 0) - ISNULL(d.IVA, 0)) AS {Col.VentaSinImpuestos}");
                sel.Add(dev ? $"0 AS {Col.Impuestos}" : $"ISNULL(d.IVA, 0) AS {Col.Impuestos}");
            }
            if (e.Regalo)
            {
                sel.Add(dev ? $"0 AS {Col.Descuento}" : $"CASE WHEN ISNULL(d.EsRegalo, 0) = 1 THEN 0 ELSE ISNULL(d.Descuento, 0) END AS {Col.Descuento}");
                sel.Add(dev ? $"0 AS {Col.Regalado}" : $"CASE WHEN ISNULL(d.EsRegalo, 0) = 1 THEN ISNULL(d.Descuento, 0) ELSE 0 END AS {Col.Regalado}");
            }
            else if (e.Descuento)
                sel.Add(dev ? $"0 AS {Col.Descuento}" : $"ISNULL(d.Descuento, 0) AS {Col.Descuento}");

            // The returned amount is the line's net sale scaled by the returned share given by
            // DevolucionRenglonSql; for example a net of 300 with a factor of 1/3 gives 100.
            string devUnitario = $"({"(ISNULL(d.Total, 0) - ISNULL(d.IVA, 0))"} * {factorDev})";
            if (conDev)
            {
                sel.Add(dev ? $"N'{Col.EsDevolucion}' AS {Col.Movimiento}" : $"N'{Col.EsVenta}' AS {Col.Movimiento}");
                sel.Add(dev ? $"{devUnitario} AS {Col.Devuelto}" : $"0 AS {Col.Devuelto}");
                sel.Add(dev ? $"{piezasDev} AS {Col.CantidadDevuelta}" : $"0 AS {Col.CantidadDevuelta}");
            }

            // venta neta = importe - IVA; la de la devolución va en negativo.
            string venta = dev ? $"(0 - {devUnitario})" : "(ISNULL(d.Total, 0) - ISNULL(d.IVA, 0))";
            if (e.Impuestos) sel.Add($"{venta} AS {Col.VentaNeta}");

            if (conCostoReal)
            {
                // En la devolución el costo se multiplica por las piezas devueltas del renglón y va en negativo.
                string costoReal = dev ? $"(0 - ({planDev.CostoUnitario}) * {piezasDev})" : $"(({planVenta.CostoUnitario}) * ISNULL(d.Cantidad, 0))";
                sel.Add($"{costoReal} AS {Col.Costo}");
                sel.Add($"({venta} - {costoReal}) AS {Col.Utilidad}");
                // CostoDeHoy is not signed here, unlike Costo; each plan supplies its own
                // expression.
                string hoy = dev ? planDev.RenglonCostoDeHoy : planVenta.RenglonCostoDeHoy;
                sel.Add($"{hoy} AS {Col.CostoDeHoy}");
            }

            return sel;
        }

        // ── Ensamblado: primero la venta y luego las devoluciones ───────────────────────────────────────
        joins.AddRange(CatalogosExtendidosSql.Joins(idsExt, "a.IdArticulo")
                                             .Split('\n', System.StringSplitOptions.RemoveEmptyEntries));

        // El costo promedio de Existencias ponderado por la existencia positiva: un renglón por artículo.
        string joinExist = conCostoReal && showCostoExist
          ? @"
LEFT  JOIN (
    SELECT e.IdArticulo,
           CASE WHEN SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END) > 0
                THEN SUM(e.CostoPromedio * CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                     / SUM(CASE WHEN e.Existencia > 0 THEN e.Existencia ELSE 0 END)
                ELSE MAX(e.CostoPromedio) END AS CostoPromedio
    FROM dbo.Existencias e
    GROUP BY e.IdArticulo
) ec ON ec.IdArticulo = a.IdArticulo"
          : "";

        string paraLaVenta = $@"
SELECT  {string.Join(",\n        ", Seleccion(dev: false))}
FROM        dbo.DetalleVentas d
INNER JOIN  dbo.Ventas     v  ON v.IdVenta     = d.IdVenta{JoinsCatalogos}
{string.Join("\n", joins)}{joinExist}
WHERE   ISNULL(v.Cancelada, 0) = 0
  AND   v.Fecha >= @desde
  AND   v.Fecha <  DATEADD(DAY, 1, @hasta)   -- semiabierto: con Ventas.Fecha DATETIME, «<= @hasta» perdía el último día
        {filtroTienda}";
        // Without returns the query is the sale arm alone; the joins list is shared, so both arms
        // get the same optional joins.
        if (!conDev) return paraLaVenta + ";";

        // Las devoluciones salen de movimientos_inventario y se ligan a su renglón de DetalleVentas por
        // IdVenta e IdArticulo.
        string paraLasDevoluciones = $@"
SELECT  {string.Join(",\n        ", Seleccion(dev: true))}
FROM        dbo.movimientos_inventario md
INNER JOIN  dbo.Ventas        v  ON v.IdVenta = md.id_documento
INNER JOIN  dbo.DetalleVentas d  ON d.IdVenta = md.id_documento AND d.IdArticulo = md.id_articulo{JoinsCatalogos}
{string.Join("\n", joins)}
{DevolucionRenglonSql.Apply("md", "tkd", "dbo.DetalleVentas", "IdVenta", "IdArticulo", "Cantidad")}
WHERE   md.tipo_movimiento = 'D'
  AND   ISNULL(md.origen_documento, '') = 'Devolucion'
  AND   md.fecha >= @desde
  AND   md.fecha <  DATEADD(DAY, 1, @hasta)
  AND   ISNULL(v.Cancelada, 0) = 0
        {filtroTienda}";
        return paraLaVenta + $@"

UNION ALL

{paraLasDevoluciones};";
    }

    // ── Cajas: el número por su NOMBRE ──────────────────────────────────────

    /// <summary>
    /// Sustituye el número de caja por su nombre en el catálogo de cajas. Las que no están en el catálogo
    /// reciben un texto explícito y la columna del número se quita.
    /// </summary>
    internal static void NombrarCajas(DataTable dt, SqlConnection cnn, SqlTransaction? tx = null)
    {
        // When the schema has no Ventas.IdCaja there is no column, and nothing happens.
        if (dt == null || !dt.Columns.Contains(Col.IdCaja)) return;

        var cajas = new Dictionary<int, string?>();
        IReadOnlyList<CajaDelCatalogo> lista = CatalogoCajas.Listar(cnn, tx, false, out bool fallo);
        // If the catalog fails, the column is still renamed; every non-null box then shows "(caja
        // no identificada)".
        if (fallo) AppLogger.Warn("[VentasCruzadas] no se pudo leer el catálogo de cajas: las cajas salen sin nombre.");
        foreach (var c in lista) cajas[c.IdCaja] = c.Nombre;

        var caja = new DataColumn(Col.Caja, typeof(string));
        dt.Columns.Add(caja);
        // The name column is inserted at the number's position before the number is removed, so
        // the layout the report sees does not shift.
        caja.SetOrdinal(dt.Columns[Col.IdCaja]!.Ordinal);   // el nombre va donde estaba el número
        foreach (DataRow row in dt.Rows)
        {
            object v = row[Col.IdCaja];
            row[caja] = v is System.DBNull ? "(sin caja)"
                     : cajas.TryGetValue(Convert.ToInt32(v), out string? n) ? n
                     : "(caja no identificada)";
        }

        // The raw number is dropped, so later code can only read Caja, never IdCaja.
        dt.Columns.Remove(Col.IdCaja);
    }

    /// <summary>
    /// Nombres de columna de la tabla del informe.
    /// </summary>
    internal static class Col
    {
        public const string IdVenta = "IdVenta";
        public const string Folio = "Folio";
        public const string Fecha = "Fecha";
        public const string Hora = "Hora";
        public const string Tienda = "Tienda";
        public const string Caja = "Caja";
        public const string Almacen = "Almacen";
        public const string Cajero = "Cajero";
        public const string Vendedor = "Vendedor";
        public const string Cliente = "Cliente";
        public const string TipoCliente = "TipoCliente";
        public const string Clave = "Clave";
        public const string Articulo = "Articulo";
        public const string Familia = "Familia";
        public const string Subfamilia = "Subfamilia";
        public const string Categoria = "Categoria";
        public const string TipoArticulo = "TipoArticulo";
        public const string Cantidad = "Cantidad";
        public const string Importe = "Importe";
        public const string VentaSinImpuestos = "VentaSinImpuestos";
        public const string Impuestos = "Impuestos";
        public const string Descuento = "Descuento";
        public const string Regalado = "Regalado";
        public const string Movimiento = "Movimiento";
        public const string Devuelto = "Devuelto";
        public const string CantidadDevuelta = "CantidadDevuelta";
        public const string VentaNeta = "VentaNeta";
        public const string Costo = "Costo";
        public const string Utilidad = "Utilidad";
        public const string CostoDeHoy = "CostoDeHoy";
        public const string EsVenta = "Venta";
        public const string EsDevolucion = "Devolución";
        internal const string IdCaja = "IdCaja";   // crudo del servidor: la interna lo lee, el reporte no
    }
}
