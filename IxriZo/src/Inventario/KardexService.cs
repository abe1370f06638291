using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Franquicias;
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>Kardex de inventario: movimientos, documento valorizado y resumen por tipo.</summary>
public static class KardexService
{
    // ------------------------------------------------------------------
    // Origen del costo de cada fila del Kardex valorizado.
    //
    // Los LITERALES se escriben en un solo lugar a propósito: estos tres
    // textos viajan al reporte y a los pivotes, y un refactor que cambie
    // UNO solo los descuadra en silencio.
    // ------------------------------------------------------------------

    /// <summary>Costo del movimiento: el movimiento trae su propio costo.</summary>
    public const string ValuadoConMovimiento = "Costo del movimiento";

    /// <summary>Costo de hoy: el movimiento no trae costo y se usa el costo actual del artículo.</summary>
    public const string ValuadoConHoy = "Costo de hoy";

    /// <summary>No hay costo conocido en ninguna fuente.</summary>
    public const string ValuadoSinCosto = "Sin costo";

    // ------------------------------------------------------------------
    // Signo según TIPO DE MOVIMIENTO.
    //   C/D/P/E/I       = entran
    //   V/T/F/S/M/W     = salen
    //   X               = positivo o negativo según signo del ajuste
    // ------------------------------------------------------------------
    private const string EsEntrada =
        "m.tipo_movimiento IN ('C','D','P','E','I')";
    private const string EsSalida =
        "m.tipo_movimiento IN ('V','T','F','S','M','W')";
    private const string XEntra =
        "(m.tipo_movimiento = 'X' AND ISNULL(m.existencia_nueva,0) >= ISNULL(m.existencia_anterior,0))";
    private const string XSale =
        "(m.tipo_movimiento = 'X' AND ISNULL(m.existencia_nueva,0) <  ISNULL(m.existencia_anterior,0))";

    // Literales reutilizados en el CASE de movimientos compuestos (un solo
    // punto de definición: si cambia un origen, no se desfasa el filtro).
    public const string ConceptoSalidaCompuesto = "Salida por compuesto";
    public const string ConceptoMermaCompuesto = "Merma por compuesto";
    public const string ConceptoRegresoCompuesto = "Regreso por compuesto";

    /// <summary>
    /// CASE SQL para clasificar el tipo de movimiento por origen_documento + signo,
    /// COMPARTIDO por el Kardex, el documento valorizado y ObtenerResumenMovimientos
    /// para que todos usen SIEMPRE la misma clasificación. Depende del alias
    /// m (movimientos_inventario); con conCompuesto = true usa además
    /// m.id_articulo_compuesto.
    /// </summary>
    private static string CaseTipoMov(bool conCompuesto = false)
    {
        // Condition produced by OrigenTraspaso for the m.origen_documento column. It is combined
        // with the resurtido test and with the 'T'/'E'/'X' letters below.
        var original = IxriZo.Core.Inventario.OrigenTraspaso
            .CondicionSql("m.origen_documento");

        // The comparison trims and upper-cases the stored origin. The literal is upper-cased with
        // the invariant culture so both sides match regardless of case or padding in the database.
        var pareja = "UPPER(LTRIM(RTRIM(ISNULL(m.origen_documento,'')))) = N'" +
                     "Resurtido".ToUpperInvariant() + "'";
        // La entrada se reconoce por tipo 'E' o por un 'X' que aumenta la existencia.
        var entrada = "(m.tipo_movimiento = 'E' OR (m.tipo_movimiento = 'X' " +
                      "AND ISNULL(m.existencia_nueva,0) >= ISNULL(m.existencia_anterior,0)))";
        // The entry and exit labels come from EtiquetaOrigen, so they match the labels
        // OrigenTraspaso produces elsewhere.
        var resET = EtiquetaOrigen("Resurtido", true);
        var resS = EtiquetaOrigen("Resurtido", false);
        var traET = EtiquetaOrigen("Transferencia", true);
        var traS = EtiquetaOrigen("Transferencia", false);

        // Producción por columna, nunca por letra.
        var esProd = IxriZo.Core.Inventario.OrigenProduccion
            .CondicionSql("m.origen_documento");
        // Quotes are doubled so the label stays a single N'...' literal inside the generated CASE.
        var prodE = "N'" + "Producción (entrada)".Replace("'", "''") + "'";
        var prodS = "N'" + "Producción (salida)".Replace("'", "''") + "'";

        // The compound branches are placed ahead of the plain per-letter WHENs. Without that
        // order, a 'V', 'T' or 'F' from a compound item would fall through to 'Venta' or 'Factura'
        // instead of «Salida por compuesto». They read m.id_articulo_compuesto, so conCompuesto
        // must only be true when that column exists.
        string compSalida = conCompuesto
            ? "                WHEN m.id_articulo_compuesto IS NOT NULL AND m.tipo_movimiento IN ('V','T','F') THEN N'" +
              ConceptoSalidaCompuesto + "'\n" +
              "                WHEN m.id_articulo_compuesto IS NOT NULL AND m.tipo_movimiento = 'M' THEN N'" +
              ConceptoMermaCompuesto + "'\n" +
              "                WHEN m.id_articulo_compuesto IS NOT NULL AND m.tipo_movimiento IN ('D','E') THEN N'" +
              ConceptoRegresoCompuesto + "'\n"
            : "";

        // The WHEN branches are tried top to bottom and the first match wins. Resurtido pairs must
        // come before the general transfer branch, or they would get the transfer label. The
        // second branch takes every 'X' that is not a resurtido, so no 'X' ever reaches the
        // production, compound or per-letter branches below it.
        return $@"
            CASE
                WHEN m.tipo_movimiento IN ('T','E','X') AND {original} AND {pareja}
                    THEN CASE WHEN {entrada} THEN {resET} ELSE {resS} END
                WHEN (m.tipo_movimiento IN ('T','E') AND {original}) OR m.tipo_movimiento = 'X'
                    THEN CASE WHEN {entrada} THEN {traET} ELSE {traS} END
                WHEN {esProd}
                    THEN CASE WHEN {EsEntrada} THEN {prodE} ELSE {prodS} END
{compSalida}                WHEN m.tipo_movimiento = 'C' THEN 'Compra'
                -- Registro de compras y Movimientos al almacén asientan la compra como 'E' con origen «Compra»
                -- (solo la importación del XML la asienta 'C'): sin esto, dos de cada tres compras salían en el
                -- kardex como «Ajuste Entrada». Se decide al LEER, así que cubre también lo ya asentado.
                WHEN m.tipo_movimiento = 'E' AND ISNULL(m.origen_documento, '') = 'Compra' THEN 'Compra'
                WHEN m.tipo_movimiento = 'V' THEN 'Venta'
                WHEN m.tipo_movimiento = 'T' THEN 'Venta'
                WHEN m.tipo_movimiento = 'F' THEN 'Factura'
                WHEN m.tipo_movimiento = 'D' THEN 'Devolución'
                WHEN m.tipo_movimiento = 'P' THEN 'Producción'
                WHEN m.tipo_movimiento = 'E' THEN 'Ajuste Entrada'
                WHEN m.tipo_movimiento = 'S' THEN 'Ajuste Salida'
                WHEN m.tipo_movimiento = 'M' THEN 'Merma'
                WHEN m.tipo_movimiento = 'W' THEN 'Desperdicio'
                WHEN m.tipo_movimiento = 'I' THEN 'Saldo Inicial'
                ELSE ISNULL(m.origen_documento, m.tipo_movimiento)
            END";
    }

    private sealed class Filtro
    {
        /// <summary>
        /// The defaults yield zero quantities and a WHERE that matches nothing, so an unfilled
        /// Filtro returns no rows.
        /// </summary>
        public string EntradaExpr = "0";
        public string SalidaExpr = "0";
        public string WhereFiltro = "1=0";
        public string WhereAlmacen = "";
        public string JoinArt = "";
    }

    /// <summary>Filtro de artículo/agrupador + almacén. Lanza si el agrupador no aplica al esquema.</summary>
    private static Filtro ArmarFiltro(SqlConnection cnn, int? idArticulo,
                                      TipoAgrupador? tipoAgr, int? idAlmacen)
    {
        // An 'X' adjustment counts as an entry when the new stock is greater than or equal to the
        // previous one, and as an exit otherwise. With equal stock, its quantity lands in
        // Entradas.
        var f = new Filtro
        {
            EntradaExpr = "CASE WHEN (" + EsEntrada + ") OR " + XEntra + " THEN m.cantidad ELSE 0 END",
            SalidaExpr = "CASE WHEN (" + EsSalida + ") OR " + XSale + " THEN m.cantidad ELSE 0 END",
        };

        // Una franquicia solo ve sus almacenes.
        var (topAlm, miraAlm) = FranquiciaReportGuard.AlcanceAlmacenes();
        var sufAlm = "";
        // When the franchise scope applies, the warehouse list is appended to the WHERE. An empty
        // list becomes 1=0, so the query returns nothing rather than every warehouse.
        if (topAlm)
            // Sin almacenes visibles no se muestra ninguna fila.
            sufAlm = miraAlm.Count == 0
                ? " AND 1=0"
                : " AND m.id_almacen IN (" + string.Join(",", miraAlm) + ")";

        // Each part starts with AND so it can follow the main filter and the date conditions. It
        // is empty when there is no warehouse and no franchise scope.
        f.WhereAlmacen = (idAlmacen.HasValue ? "AND m.id_almacen = @IdAlmacen" : "") + sufAlm;
        // LEFT JOIN, so movements whose article no longer exists are kept in the per-article
        // filter. In the grouped filter they drop out because art.{col} is NULL.
        f.JoinArt = "LEFT JOIN dbo.Articulos art ON art.IdArticulo = m.id_articulo";

        if (idArticulo.HasValue)
        {
            f.WhereFiltro = "m.id_articulo = @IdArticulo";
        }
        else
        {
            // A null grouper falls back to Familia. Callers that pass idArticulo never reach this
            // branch.
            var col = (tipoAgr ?? TipoAgrupador.Familia) switch
            {
                TipoAgrupador.Familia => "IdFamilia",
                TipoAgrupador.Subfamilia => "IdSubFamilia",
                TipoAgrupador.Categoria => "IdCategoria",
                _ => "IdFamilia",
            };
            // Throws before any SQL is built. The public methods catch this and rethrow it wrapped
            // in their own message.
            if (!ColExiste(cnn, "Articulos", col))
                throw new InvalidOperationException(
                    "El esquema de la base no tiene la columna Articulos." + col +
                    ", por lo que no se puede agrupar el Kardex por este nivel.");
            // Only the column name from the switch goes into the text. The grouper id travels as
            // @IdAgrupador.
            f.WhereFiltro = $"art.{col} = @IdAgrupador";
        }
        return f;
    }

    private sealed class Costeo
    {
        public string Join = "";
        /// <summary>
        /// The defaults are typed NULLs, not 0. This makes cost multiplications yield NULL, and
        /// ExprValuadoCon then labels such a row "Sin costo" instead of showing a zero value.
        /// </summary>
        public string Ultimo = "CAST(NULL AS DECIMAL(18,4))";
        public string Promedio = "CAST(NULL AS DECIMAL(18,4))";
        /// <summary>
        /// The DeHoy default is 1: without snapshot columns, any cost used is today's cost.
        /// </summary>
        public string DeHoy = "1";
    }

    /// <summary>
    /// Expresiones de costo útil. Prefiere el SNAPSHOT del movimiento y solo usa el costo actual del
    /// artículo cuando el movimiento no trae costo (NULL o 0).
    /// Así un ajuste con costo histórico se valoriza con ese costo y no con el costo de hoy.
    /// </summary>
    private static Costeo ArmarCosteo(SqlConnection cnn)
    {
        var k = new Costeo();
        var hasU = ColExiste(cnn, "Existencias", "CostoUltimo");
        var hasP = ColExiste(cnn, "Existencias", "CostoPromedio");

        var costoUlt = "CAST(NULL AS DECIMAL(18,4))";
        var costoProm = "CAST(NULL AS DECIMAL(18,4))";
        // The today-cost join is added only when Existencias has at least one of the two cost
        // columns. Otherwise both costs stay as NULL literals, and a column missing from the join
        // is passed as false to JoinCostoDeHoy.
        if (hasU || hasP)
        {
            k.Join = CostoMovimientoSql.JoinCostoDeHoy("m", "ch", hasU, hasP);
            costoUlt = "ch.CostoUltimo";
            costoProm = "ch.CostoPromedio";
        }

        bool hasSnapU = ColExiste(cnn, "movimientos_inventario", "CostoUltimoSnap");
        bool hasSnapP = ColExiste(cnn, "movimientos_inventario", "CostoPromedioSnap");
        // Both snapshot columns are required. If only one exists, no snapshot is read and every
        // row uses today's cost, with DeHoy left at "1".
        if (hasSnapU && hasSnapP)
        {
            // Prefiere el costo HISTÓRICO del movimiento (NULLIF: 0 se trata como "sin snapshot").
            k.Ultimo = $"COALESCE(NULLIF(m.CostoUltimoSnap,0), {costoUlt})";
            k.Promedio = $"COALESCE(NULLIF(m.CostoPromedioSnap,0), {costoProm})";
            // 1 = el movimiento NO traía costo y se usó el de hoy → se marca en el documento.
            k.DeHoy = $"CASE WHEN NULLIF(m.CostoUltimoSnap,0) IS NULL OR NULLIF(m.CostoPromedioSnap,0) IS NULL THEN 1 ELSE 0 END";
        }
        else { k.Ultimo = costoUlt; k.Promedio = costoProm; }
        return k;
    }

    private sealed class Etiquetas
    {
        public bool Compuesto;
        public string JoinVentas = "";
        public string JoinCompras = "";
        public string Folio = "";
        public string Unidad = "''";
        public string Articulo = "";
        public string JoinUnidad = "";
        public string Almacen = "";
        public string JoinAlmacen = "";
        public string TallaId = "CAST(NULL AS INT)";
        public string Talla = "CAST(N'' AS NVARCHAR(50))";
        public string JoinTalla = "";
        public string JoinCompuesto = "";
    }

    /// <summary>JOINs para el folio de origen (venta/compra) y columnas de unidad/artículo STANDAR.</summary>
    private static Etiquetas ArmarEtiquetas(SqlConnection cnn, bool conFolioMovimiento)
    {
        var e = new Etiquetas();
        var hasVentas = TablaExiste(cnn, "Ventas");
        var hasCompras = TablaExiste(cnn, "Compras");
        // The sale and purchase joins are restricted by origin. This keeps an id_documento from
        // one kind of document from matching a row in the other table.
        e.JoinVentas = hasVentas
            ? "LEFT JOIN dbo.Ventas  v ON v.IdVenta  = m.id_documento AND (m.origen_documento LIKE '%Venta%' OR m.origen_documento = 'V')"
            : "";
        e.JoinCompras = hasCompras
            ? "LEFT JOIN dbo.Compras c ON c.IdCompra = m.id_documento AND m.origen_documento LIKE '%Compra%'"
            : "";
        // Folio: venta y compra siguen prevaleciendo sobre el folio propio del movimiento
        // (columna opcional: en bases antiguas no existe y el COALESCE sigue igual).
        var hasFolioMov = conFolioMovimiento && ColExiste(cnn, "movimientos_inventario", "folio");
        // Folio priority: sale folio, then purchase folio, then the movement's own folio (when
        // requested and present, blanks treated as missing), then the origin text, and finally the
        // movement id. The COALESCE therefore never returns NULL unless the origin and id are both
        // NULL.
        e.Folio = "COALESCE(" +
                  (hasVentas ? "CASE WHEN (m.origen_documento LIKE '%Venta%' OR m.origen_documento = 'V') THEN v.Folio END, " : "") +
                  (hasCompras ? "CASE WHEN m.origen_documento LIKE '%Compra%' THEN c.Folio  END, " : "") +
                  (hasFolioMov ? "NULLIF(LTRIM(RTRIM(m.folio)),''), " : "") +
                  "m.origen_documento, CAST(m.id AS NVARCHAR(30)))";
        // Desgloses de movimientos por artículo compuesto: el documento
        // muestra el compuesto del que provino cada salida/merma/regreso, para
        // cuadrar el kardex del componente sin un subreporte por Movimiento ID.
        e.Compuesto = ColExiste(cnn, "movimientos_inventario", "id_articulo_compuesto");
        if (e.Compuesto)
        {
            // Al folio se le agrega la clave del compuesto; si no tiene clave, su IdArticulo.
            var claveComp = ColExiste(cnn, "Articulos", "Clave")
                ? "ISNULL(NULLIF(LTRIM(RTRIM(CAST(artc.Clave AS NVARCHAR(50)))),''), CAST(artc.IdArticulo AS NVARCHAR(20)))"
                : "CAST(artc.IdArticulo AS NVARCHAR(20))";
            e.JoinCompuesto = "\nLEFT JOIN dbo.Articulos artc ON artc.IdArticulo = m.id_articulo_compuesto";
            // Appends " · " plus the compound's code to the folio. For example, "V-120" for a
            // movement from compound code "K7" becomes "V-120 · K7". Rows with no compound keep
            // the folio unchanged.
            e.Folio = $"({e.Folio} + CASE WHEN artc.IdArticulo IS NULL THEN N'' " +
                      $"ELSE N' ' + NCHAR(183) + N' ' + {claveComp} END)";
        }

        var hasUnidadTbl = ColExiste(cnn, "Articulos", "IdUnidad");
        var hasUnidadNom = ColExiste(cnn, "Unidades", "Nombre");
        var hasClave = ColExiste(cnn, "Articulos", "Clave");
        var hasNombre = ColExiste(cnn, "Articulos", "Nombre");
        // The unit needs both Articulos.IdUnidad and Unidades.Nombre. Otherwise the column is an
        // empty string and no join is added.
        var hasUnidad = hasUnidadTbl && hasUnidadNom;
        e.Unidad = hasUnidad ? "ISNULL(uni.Nombre,'')" : "''";
        // Shows "clave - nombre", trimmed. If neither column exists, the article id is shown
        // instead.
        e.Articulo = (hasClave || hasNombre)
            ? "LTRIM(RTRIM(" + (hasClave ? "ISNULL(CAST(art.Clave AS NVARCHAR(50)),'')" : "''") + " + ' - ' + " + (hasNombre ? "ISNULL(art.Nombre,'')" : "''") + "))"
            : "CAST(m.id_articulo AS NVARCHAR(20))";
        e.JoinUnidad = hasUnidad ? "\nLEFT JOIN dbo.Unidades uni ON uni.IdUnidad = art.IdUnidad" : "";
        var hasAlmN = ColExiste(cnn, "Almacenes", "Nombre");
        e.Almacen = hasAlmN ? "ISNULL(alm.Nombre, N'')" : "CAST(m.id_almacen AS NVARCHAR(20))";
        e.JoinAlmacen = hasAlmN ? "\nLEFT JOIN dbo.Almacenes alm ON alm.IdAlmacen = m.id_almacen" : "";

        // TALLA: el movimiento al detalle de ARTÍCULO-TALLA lleva id_articulo_talla.
        // Todo degrada a NULL/'' si no aplica (sin inventar talla).
        var hasMovTalla = ColExiste(cnn, "movimientos_inventario", "id_articulo_talla");
        // The size text needs the whole chain movement → ArticulosTalla → Tallas. If any column is
        // missing, the id may still be shown but the text stays empty.
        var hasTallaCat = hasMovTalla
            && ColExiste(cnn, "ArticulosTalla", "IdArticuloTalla")
            && ColExiste(cnn, "ArticulosTalla", "IdTalla")
            && ColExiste(cnn, "Tallas", "IdTalla")
            && ColExiste(cnn, "Tallas", "Valor");
        if (hasMovTalla) e.TallaId = "m.id_articulo_talla";
        if (hasTallaCat)
        {
            e.Talla = "ISNULL(tl.Valor, N'')";
            e.JoinTalla = "\nLEFT JOIN dbo.ArticulosTalla atl ON atl.IdArticuloTalla = m.id_articulo_talla" +
                          "\nLEFT JOIN dbo.Tallas tl ON tl.IdTalla = atl.IdTalla";
        }

        return e;
    }

    /// <summary>Documento del Kardex valorizado con la unidad de cada artículo y el costo usado.</summary>
    public sealed record DocumentoKardex(
        IxriZo.Core.Inventario.KardexValorizado.Documento Documento,
        IReadOnlyDictionary<int, string> Unidades, bool ACostoUltimo);

    /// <summary>
    /// Documento del Kardex con SALDO INICIAL: el saldo anterior de cada
    /// artículo–almacén–variante sale de la existencia del último movimiento
    /// previo al periodo, seguido de los movimientos del periodo. El motor puro
    /// es IxriZo.Core.Inventario.KardexValorizado.
    /// </summary>
    public static DocumentoKardex ObtenerDocumentoValorizado(
        int? idArticulo, TipoAgrupador? tipoAgr, int idAgrupador,
        int? idAlmacen, DateTime fechaInicio, DateTime fechaFin,
        bool incluirValores, bool aCostoUltimo = true)
    {
        var movs = new List<IxriZo.Core.Inventario.KardexValorizado.Movimiento>();
        var saldos = new List<IxriZo.Core.Inventario.KardexValorizado.SaldoInicial>();
        var unidades = new Dictionary<int, string>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ObtenerDocumentoValorizado");
            // Without the movements table, an empty document is returned instead of an error.
            if (!TablaExiste(cnn, "movimientos_inventario"))
                return new DocumentoKardex(
                    IxriZo.Core.Inventario.KardexValorizado.Armar(null, null, incluirValores),
                    unidades, aCostoUltimo);

            var f = ArmarFiltro(cnn, idArticulo, tipoAgr, idAlmacen);
            var et = ArmarEtiquetas(cnn, conFolioMovimiento: true);

            // Without value permission, no cost join is added, the cost is NULL and DeHoy is 0.
            // Existencias is then never touched.
            string costoExpr = "CAST(NULL AS DECIMAL(18,4))", deHoyExpr = "0", joinCosto = "";
            if (incluirValores)
            {
                var k = ArmarCosteo(cnn);
                joinCosto = k.Join;
                costoExpr = aCostoUltimo ? k.Ultimo : k.Promedio;
                deHoyExpr = k.DeHoy;
            }
            // Existencia antes del movimiento: la snapshot si está, si no se
            // revierte el propio signo.
            var exAnt = $"COALESCE(m.existencia_anterior, " +
                        $"ISNULL(m.existencia_nueva,0) - ({f.EntradaExpr}) + ({f.SalidaExpr}))";
            // A single article needs no article ordering. In grouped mode, rows come out article
            // by article.
            var ordenArt = idArticulo.HasValue ? "" : "art.IdArticulo, ";

            // ---- 1) Saldos iniciales: última existencia antes del corte por
            // artículo–almacén–variante. Se excluyen existencias vacías.
            var sqlSaldo = $@"
SELECT x.IdArticulo, x.Articulo, x.IdAlmacen, x.Almacen, x.IdArticuloTalla, x.Existencia, x.Costo, x.DeHoy
FROM (
    SELECT m.id_articulo                 AS IdArticulo,
           {et.Articulo}                 AS Articulo,
           m.id_almacen                  AS IdAlmacen,
           {et.Almacen}                  AS Almacen,
           {et.TallaId}                  AS IdArticuloTalla,
           ISNULL(m.existencia_nueva, 0) AS Existencia,
           {costoExpr}                       AS Costo,
           {deHoyExpr}                       AS DeHoy,
           ROW_NUMBER() OVER (PARTITION BY m.id_articulo, m.id_almacen, {et.TallaId}
                              ORDER BY CASE WHEN m.tipo_movimiento = 'I' THEN 1 ELSE 0 END, m.fecha DESC, m.id DESC) AS rn
    FROM dbo.movimientos_inventario m
    {joinCosto}
    {f.JoinArt}{et.JoinAlmacen}
    WHERE {f.WhereFiltro}
      AND m.fecha < @FechaInicio
      {f.WhereAlmacen}
) x
WHERE x.rn = 1 AND x.Existencia <> 0";

            // The timeout is 120 seconds because both queries scan the whole history before the
            // cut-off or the range.
            using (var cmd = new SqlCommand(sqlSaldo, cnn) { CommandTimeout = 120 })
            {
                // The same parameter set serves both queries. @FechaFin is added even though the
                // opening-balance query does not use it.
                AgregarParametros(cmd, idArticulo, idAgrupador, idAlmacen, fechaInicio, fechaFin);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    saldos.Add(new IxriZo.Core.Inventario.KardexValorizado.SaldoInicial(
                        Convert.ToInt32(rd["IdArticulo"]), Str(rd, "Articulo"),
                        Convert.ToInt32(rd["IdAlmacen"]), Str(rd, "Almacen"),
                        Int(rd, "IdArticuloTalla"), Dec(rd, "Existencia"),
                        DecN(rd, "Costo"), Convert.ToInt32(rd["DeHoy"]) == 1));
                }
            }

            // ---- 2) Movimientos del periodo (incluye 'I' dentro del rango).
            var sqlMov = $@"
SELECT
    m.id_articulo                  AS IdArticulo,
    {et.Articulo}                  AS Articulo,
    m.id_almacen                   AS IdAlmacen,
    {et.Almacen}                   AS Almacen,
    {et.TallaId}                   AS IdArticuloTalla,
    {et.Talla}                     AS Talla,
    m.fecha                        AS Fecha,
    {et.Folio}                     AS Documento,
    {CaseTipoMov(et.Compuesto)}    AS Concepto,
    {f.EntradaExpr}                AS Entradas,
    {f.SalidaExpr}                 AS Salidas,
    {exAnt}                     AS ExistenciaAnterior,
    ISNULL(m.existencia_nueva, 0)  AS ExistenciaNueva,
    {costoExpr}                        AS Costo,
    {deHoyExpr}                        AS DeHoy,
    {et.Unidad}                    AS Unidad
FROM  dbo.movimientos_inventario m
{et.JoinVentas}
{et.JoinCompras}
{joinCosto}
{f.JoinArt}{et.JoinUnidad}{et.JoinAlmacen}{et.JoinTalla}{et.JoinCompuesto}
WHERE {f.WhereFiltro}
  AND m.fecha >= @FechaInicio
  AND m.fecha <  DATEADD(DAY, 1, @FechaFin)
  {f.WhereAlmacen}
ORDER BY {ordenArt}CASE WHEN m.tipo_movimiento = 'I' THEN 0 ELSE 1 END, m.fecha, m.id";

            using (var cmd = new SqlCommand(sqlMov, cnn) { CommandTimeout = 120 })
            {
                AgregarParametros(cmd, idArticulo, idAgrupador, idAlmacen, fechaInicio, fechaFin);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var artId = Convert.ToInt32(rd["IdArticulo"]);
                    var uni = Str(rd, "Unidad").Trim();
                    // The unit is stored per article. The last non-empty unit read wins, and
                    // articles without a unit get no entry.
                    if (uni.Length > 0) unidades[artId] = uni;
                    movs.Add(new IxriZo.Core.Inventario.KardexValorizado.Movimiento(
                        artId, Str(rd, "Articulo"),
                        Convert.ToInt32(rd["IdAlmacen"]), Str(rd, "Almacen"),
                        Int(rd, "IdArticuloTalla"), Str(rd, "Talla"),
                        Convert.ToDateTime(rd["Fecha"]), Str(rd, "Documento"),
                        Str(rd, "Concepto"), Dec(rd, "Entradas"), Dec(rd, "Salidas"),
                        Dec(rd, "ExistenciaAnterior"), Dec(rd, "ExistenciaNueva"),
                        DecN(rd, "Costo"), Convert.ToInt32(rd["DeHoy"]) == 1));
                }
            }
        }
        catch (Exception ex)
        {
            // Logged and rethrown with context, so the caller sees the failure instead of an empty
            // document.
            AppLogger.Error("[KardexService.ObtenerDocumentoValorizado] " + ex.Message, ex);
            throw new InvalidOperationException(
                "No se pudo generar el documento del Kardex: " + ex.Message, ex);
        }

        // The engine runs only after both readers are closed, on the complete lists of opening
        // balances and movements.
        return new DocumentoKardex(
            IxriZo.Core.Inventario.KardexValorizado.Armar(saldos, movs, incluirValores),
            unidades, aCostoUltimo);

        // NULL quantities read as 0. NULL costs and sizes stay null, so "no cost" is not confused
        // with zero.
        static decimal Dec(SqlDataReader r, string c) =>
            r[c] is DBNull ? 0m : Convert.ToDecimal(r[c]);
        static decimal? DecN(SqlDataReader r, string c) =>
            r[c] is DBNull ? null : Convert.ToDecimal(r[c]);
        static int? Int(SqlDataReader r, string c) =>
            r[c] is DBNull ? null : Convert.ToInt32(r[c]);
        static string Str(SqlDataReader r, string c) => r[c] is DBNull ? "" : Convert.ToString(r[c]) ?? "";
    }

    /// <summary>
    /// Expresión SQL del origen del costo por línea. Toma hasta tres valores
    /// (último, promedio, de hoy) y elige por PRIORIDAD: costo del movimiento →
    /// costo de hoy → sin costo. Así un artículo con costo de hoy pero sin costo
    /// en el movimiento se marca "Costo de hoy" en vez de llamarse sin costo.
    /// <paramref name="k"/>: expresiones producidas por <see cref="ArmarCosteo"/>.
    /// </summary>
    private static string ExprValuadoCon(Costeo k) =>
        $"CASE WHEN {k.Ultimo} IS NULL AND {k.Promedio} IS NULL THEN N'{KardexService.ValuadoSinCosto}' " +
        $"WHEN {k.DeHoy} = 1 THEN N'{KardexService.ValuadoConHoy}' ELSE N'{KardexService.ValuadoConMovimiento}' END";

    /// <summary>
    /// Resumen de movimientos por tipo de documento (Venta, Resurtido,
    /// Devolución, Ajuste…) en el rango de fechas.
    /// Usa el MISMO CASE compartido que
    /// el Kardex (CaseTipoMov).
    /// </summary>
    public static System.Data.DataTable ObtenerResumenMovimientos(
        int? idArticulo, TipoAgrupador? tipoAgr, int idAgrupador,
        int? idAlmacen, DateTime fechaInicio, DateTime fechaFin)
        => ObtenerResumenMovimientos(idArticulo, tipoAgr, idAgrupador, idAlmacen, fechaInicio, fechaFin, CostosVisibles.Permitido());

    public static System.Data.DataTable ObtenerResumenMovimientos(
        int? idArticulo, TipoAgrupador? tipoAgr, int idAgrupador,
        int? idAlmacen, DateTime fechaInicio, DateTime fechaFin, bool incluirValores)
    {
        var dt = new DataTable();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ObtenerResumenMovimientos");
            if (!TablaExiste(cnn, "movimientos_inventario")) return dt;
            var f = ArmarFiltro(cnn, idArticulo, tipoAgr, idAlmacen);

            string selValores = "";
            string joinCosto = "";
            string orderBy = "NumMovs DESC, Concepto";
            if (incluirValores)
            {
                var k = ArmarCosteo(cnn);
                joinCosto = k.Join;
                // Entries and exits are added together as absolute quantities. An exit is never
                // subtracted, so the value measures movement volume per concept, not a net
                // balance.
                string cant = $"({f.EntradaExpr} + {f.SalidaExpr})";
                // Sin NINGÚN costo conocido (ni el movimiento ni el artículo): se cuenta aparte en lugar de
                // mostrar $0.00 como si el costo fuera cero.
                string sinCosto = k.Ultimo + " IS NULL AND " + k.Promedio + " IS NULL";
                // SUM skips rows whose cost is NULL, and ISNULL turns a concept with no valued row
                // into 0. Those rows are counted in MovsSinCosto instead.
                selValores =
                    $",\r\n    CAST(ISNULL(SUM({cant} * {k.Ultimo}), 0)   AS DECIMAL(18,2)) AS ValorUltimo," +
                    $"\r\n    CAST(ISNULL(SUM({cant} * {k.Promedio}), 0) AS DECIMAL(18,2)) AS ValorPromedio," +
                    $"\r\n    SUM(CASE WHEN {sinCosto} THEN 0 WHEN {k.DeHoy} = 1 THEN 1 ELSE 0 END) AS MovsCostoDeHoy," +
                    $"\r\n    SUM(CASE WHEN {sinCosto} THEN 1 ELSE 0 END)                          AS MovsSinCosto";
                // With values, concepts are sorted by average value. Without values, they are
                // sorted by number of movements.
                orderBy = "ValorPromedio DESC, Concepto";
            }

            // Compound labels are included only when the column exists. Otherwise the CASE would
            // reference a column missing from the table.
            var caseTipo = CaseTipoMov(conCompuesto: ColExiste(cnn, "movimientos_inventario", "id_articulo_compuesto"));

            // `f` incluye f.WhereAlmacen: el resumen respeta los almacenes que
            // el equipo puede ver. `caseTipo`, `joinCosto` y `orderBy` se arman
            // de literales, no de valores del usuario: no hay inyección.
            var sql =
$@"
SELECT
    {caseTipo}                                                 AS Concepto,
    COUNT(*)                                                   AS NumMovs,
    SUM({f.EntradaExpr})                                       AS EntradasU,
    SUM({f.SalidaExpr})                                        AS SalidasU{selValores}
FROM dbo.movimientos_inventario m
{joinCosto}
{f.JoinArt}
WHERE {f.WhereFiltro}
  AND m.fecha >= @FechaInicio
  AND m.fecha <  DATEADD(DAY, 1, @FechaFin)
  {f.WhereAlmacen}
GROUP BY {caseTipo}
ORDER BY {orderBy}";

            using var cmd = new SqlCommand(sql, cnn);
            AgregarParametros(cmd, idArticulo, idAgrupador, idAlmacen, fechaInicio, fechaFin);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
        }
        catch (Exception ex)
        {
            AppLogger.Error("[KardexService.ObtenerResumenMovimientos] " + ex.Message, ex);
            throw new InvalidOperationException(
                "No se pudo generar el resumen del Kardex: " + ex.Message, ex);
        }
        return dt;
    }

    /// <summary>Artículos para el navegador (para llenar búsqueda).</summary>
    public static System.Data.DataTable BuscarArticulos(string texto = "")
    {
        var dt = new DataTable();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("BuscarArticulos");

            // The code column falls back from Clave to SKU, then Codigo, then the article id,
            // depending on which column the schema has.
            string exprClave =
                ColExiste(cnn, "Articulos", "Clave") ? "ISNULL(CAST(Clave  AS NVARCHAR(50)),'')" :
                ColExiste(cnn, "Articulos", "SKU") ? "ISNULL(CAST(SKU    AS NVARCHAR(50)),'')" :
                ColExiste(cnn, "Articulos", "Codigo") ? "ISNULL(CAST(Codigo AS NVARCHAR(50)),'')" :
                "CAST(IdArticulo AS NVARCHAR(20))";

            string exprNombre =
                ColExiste(cnn, "Articulos", "Nombre") ? "ISNULL(Nombre,'')" :
                ColExiste(cnn, "Articulos", "Descripcion") ? "ISNULL(Descripcion,'')" :
                "CAST(IdArticulo AS NVARCHAR(20))";

            // Descripción detallada = la columna Articulos.Descripcion.
            // Si está vacía, se usa el nombre como respaldo.
            string exprDescripcion = ColExiste(cnn, "Articulos", "Descripcion")
                ? $"COALESCE(NULLIF(LTRIM(RTRIM(Descripcion)),''), {exprNombre})"
                : exprNombre;

            // Without an Activo column, every article is listed. With it, NULL counts as active.
            var where = ColExiste(cnn, "Articulos", "Activo") ? "WHERE ISNULL(Activo,1)=1" : "";

            var sql = $@"
SELECT IdArticulo,
       {exprClave}  AS Clave,
       {exprNombre} AS Nombre,
       {exprDescripcion}   AS Descripcion
FROM dbo.Articulos
{where}
ORDER BY {exprNombre}";
            using var cmd = new SqlCommand(sql, cnn);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
        }
        catch (Exception ex)
        {
            // Lookup lists swallow errors and return an empty or partial table. They only log at
            // debug level.
            AppLogger.Debug("[KardexService.BuscarArticulos] " + ex.Message);
        }
        return dt;
    }

    /// <summary>Agrupadores activos (Familias, Subfamilias o Categorías) para elegir el nivel del Kardex.</summary>
    public static System.Data.DataTable ObtenerAgrupadores(TipoAgrupador tipo)
    {
        var dt = new DataTable();
        try
        {
            var (tabla, idCol) = tipo switch
            {
                TipoAgrupador.Familia => ("Familias", "IdFamilia"),
                TipoAgrupador.Subfamilia => ("SubFamilias", "IdSubFamilia"),
                TipoAgrupador.Categoria => ("Categorias", "IdCategoria"),
                _ => ("Familias", "IdFamilia"),
            };
            using var cnn = SqlConnectionFactory.OpenNew("ObtenerAgrupadores");
            if (!TablaExiste(cnn, tabla)) return dt;
            // An Activo value of NULL counts as active, the same as in the article and warehouse
            // lists.
            var where = ColExiste(cnn, tabla, "Activo") ? "WHERE ISNULL(Activo,1)=1" : "";
            using var cmd = new SqlCommand(
                $"SELECT {idCol} AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.{tabla} {where} ORDER BY Nombre", cnn);
            {
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[KardexService.ObtenerAgrupadores] {ex.Message}");
        }
        return dt;
    }

    public static System.Data.DataTable ObtenerAlmacenes()
    {
        var dt = new DataTable();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("ObtenerAlmacenes");
            var where = ColExiste(cnn, "Almacenes", "Activo") ? "WHERE ISNULL(Activo,1)=1" : "";
            using var cmd = new SqlCommand("SELECT IdAlmacen, Nombre FROM dbo.Almacenes " + where + " ORDER BY Nombre", cnn);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            // The franchise filter is applied to the table after it is filled. The SQL itself
            // returns every active warehouse.
            FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "IdAlmacen");
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[KardexService.ObtenerAlmacenes] " + ex.Message);
        }
        return dt;
    }

    private static bool TablaExiste(SqlConnection cnn, string tabla)
    {
        // OBJECT_ID with type 'U' only recognizes user tables in the dbo schema.
        using var c = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        c.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
    }

    private static bool ColExiste(SqlConnection cnn, string tabla, string col)
    {
        // COL_LENGTH returns NULL for a missing table as well as a missing column, so this check
        // is also false when the table does not exist.
        using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        c.Parameters.AddWithValue("@t", "dbo." + tabla);
        c.Parameters.AddWithValue("@c", col);
        return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>Etiqueta del origen como literal SQL N'...', con las comillas escapadas.</summary>
    internal static string EtiquetaOrigen(string origen, bool entrada) =>
        "N'" + IxriZo.Core.Inventario.OrigenTraspaso.Etiqueta(origen, entrada).Replace("'", "''") + "'";

    private static void AgregarParametros(SqlCommand cmd,
                                          int? idArticulo,
                                          int idAgrupador,
                                          int? idAlmacen,
                                          DateTime fechaInicio,
                                          DateTime fechaFin)
    {
        // Exactly one of @IdArticulo or @IdAgrupador is added, matching the WHERE that ArmarFiltro
        // built for the same arguments.
        if (idArticulo.HasValue)
            cmd.Parameters.AddWithValue("@IdArticulo", idArticulo.Value);
        else
            cmd.Parameters.AddWithValue("@IdAgrupador", idAgrupador);

        // Only the date part is sent. The time of day in either bound is ignored.
        cmd.Parameters.AddWithValue("@FechaInicio", fechaInicio.Date);
        cmd.Parameters.AddWithValue("@FechaFin", fechaFin.Date);

        // @IdAlmacen is added only when the filter references it, mirroring WhereAlmacen.
        if (idAlmacen.HasValue)
            cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
    }

    /// <summary>
    /// Kardex de un artículo por un rango de fechas. El costo se toma primero del movimiento y, cuando no
    /// trae, del costo actual del artículo.
    /// </summary>
    public static System.Data.DataTable ObtenerKardex(int idArticulo, int? idAlmacen,
                                                        DateTime fechaInicio, DateTime fechaFin)
        => ObtenerKardex(idArticulo, idAlmacen, fechaInicio, fechaFin, CostosVisibles.Permitido());

    /// <param name="incluirValores">false = OPERADOR sin permiso de costos:
    /// solo unidades del artículo, sin costo ni valor (cero accesos a Existencias).</param>
    public static System.Data.DataTable ObtenerKardex(int idArticulo, int? idAlmacen,
                                                        DateTime fechaInicio, DateTime fechaFin,
                                                        bool incluirValores)
    {
        // A non-positive id returns an empty table without opening a connection.
        if (idArticulo <= 0) return new DataTable();
        return EjecutarKardex(idArticulo, null, 0, idAlmacen, fechaInicio, fechaFin, incluirValores);
    }

    /// <summary>Kardex de TODOS los artículos de una Familia/Subfamilia/Categoría en un rango de fechas.</summary>
    public static System.Data.DataTable ObtenerKardexAgrupado(TipoAgrupador tipo, int idAgrupador,
                                                                int? idAlmacen, DateTime fechaInicio, DateTime fechaFin)
        => ObtenerKardexAgrupado(tipo, idAgrupador, idAlmacen, fechaInicio, fechaFin, CostosVisibles.Permitido());

    public static System.Data.DataTable ObtenerKardexAgrupado(TipoAgrupador tipo, int idAgrupador,
                                                                int? idAlmacen, DateTime fechaInicio, DateTime fechaFin,
                                                                bool incluirValores)
    {
        // A non-positive grouper returns an empty table. No "all articles" mode exists through
        // this path.
        if (idAgrupador <= 0) return new DataTable();
        return EjecutarKardex(null, tipo, idAgrupador, idAlmacen, fechaInicio, fechaFin, incluirValores);
    }

    /// <summary>
    /// Consulta compartida por <see cref="ObtenerKardex"/> (artículo único) y
    /// <see cref="ObtenerKardexAgrupado"/> (familia/subfamilia/categoría). Ejecuta la
    /// misma lógica SQL en ambos casos; el filtro WHERE principal se adapta según los
    /// parámetros (@IdArticulo|@IdAgrupador/@FechaInicio/@FechaFin/@IdAlmacen).
    /// </summary>
    private static System.Data.DataTable EjecutarKardex(int? idArticulo, TipoAgrupador? tipoAgr, int idAgrupador,
                                                        int? idAlmacen, DateTime fechaInicio, DateTime fechaFin,
                                                        bool incluirValores)
    {
        var dt = new DataTable();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew("EjecutarKardex");
            if (!TablaExiste(cnn, "movimientos_inventario")) return dt;

            var f = ArmarFiltro(cnn, idArticulo, tipoAgr, idAlmacen);
            var et = ArmarEtiquetas(cnn, conFolioMovimiento: false);
            var joinVentas = et.JoinVentas;
            var joinCompras = et.JoinCompras;
            var folioExpr = et.Folio;
            var unidadExpr = et.Unidad;
            var articuloExpr = et.Articulo;
            var joinUnidad = et.JoinUnidad;
            var almacenExpr = et.Almacen;
            var joinAlmacen = et.JoinAlmacen;
            var tallaIdExpr = et.TallaId;
            var tallaExpr = et.Talla;
            var joinTalla = et.JoinTalla;

            // Auxiliar: expresiones con fallback 0 si las columnas de auxiliar aún no existen.
            bool hasAux = ColExiste(cnn, "movimientos_inventario", "cantidad_auxiliar");
            // Without the auxiliary columns, the quantities are 0 and the units are blank.
            // Auxiliary entries and exits use the same sign rules as the main quantity.
            var cantAux = hasAux ? "ISNULL(m.cantidad_auxiliar,0)" : "0";
            // Existencia auxiliar: snapshot del propio movimiento.
            var exAuxExpr = hasAux ? "ISNULL(m.existencia_aux_nueva,0)" : "0";
            var auxEntra = $"CASE WHEN ({EsEntrada}) OR {XEntra} THEN {cantAux} ELSE 0 END";
            var auxSale = $"CASE WHEN ({EsSalida}) OR {XSale} THEN {cantAux} ELSE 0 END";
            var auxUnidadExpr = ColExiste(cnn, "Articulos", "UnidadAuxiliar") ? "ISNULL(art.UnidadAuxiliar,'')" : "''";

            // Columnas de valores: SOLO si el operador puede ver costos ($). Sin ese
            // permiso no se calcula ni se expone ningún costo ni monto; el Kardex
            // queda en unidades. El filtro
            // de movimientos y la lógica de los signos son idénticos en ambos casos.
            string selValores = "", joinCosto = "";
            if (incluirValores)
            {
                // Costo de la línea en orden de prioridad (ver ArmarCosteo):
                //   1) snapshot CostoUltimo/CostoPromedio del movimiento
                //   2) si el movimiento no trae costo (NULL/0), el costo vigente del artículo
                var costeo = ArmarCosteo(cnn);
                joinCosto = costeo.Join;

                // The value columns multiply the stock after the movement by the line's cost, not
                // the moved quantity. For example, stock 40 at 2.5 gives 100.00 on that row.
                selValores = $@",
    CAST(ISNULL(m.existencia_nueva, 0) * {costeo.Ultimo}   AS DECIMAL(18,2)) AS ValorUltimoCosto,
    CAST(ISNULL(m.existencia_nueva, 0) * {costeo.Promedio} AS DECIMAL(18,2)) AS ValorCostoPromedio,
    {ExprValuadoCon(costeo)}                                                 AS ValuadoCon";
            }

            // In grouped mode, rows are ordered by article first. The 'I' rows lead each article's
            // block.
            var ordenArt = idArticulo.HasValue ? "" : "art.IdArticulo, ";

            // TipoMovimiento en español vía CASE; la columna `Concepto` no existe en la BD.
            var sql = $@"
SELECT
    m.id_articulo                                  AS IdArticulo,
    {articuloExpr}                                  AS Articulo,
    m.id_almacen                                   AS IdAlmacen,
    {almacenExpr}                                   AS Almacen,
    {tallaIdExpr}                                   AS IdArticuloTalla,
    {tallaExpr}                                     AS Talla,
    CAST(m.fecha AS DATE)                          AS Fecha,
    {folioExpr}                                    AS Documento,
    {CaseTipoMov(et.Compuesto)}                    AS TipoMovimiento,
    {f.EntradaExpr}                                AS Entradas,
    {f.SalidaExpr}                                 AS Salidas,
    {unidadExpr}                                    AS Unidad,
    ISNULL(m.existencia_nueva, 0)                  AS ExistenciaActual,
    {auxEntra}                               AS EntradasAux,
    {auxSale}                                AS SalidasAux,
    {exAuxExpr}                                     AS ExistenciaAuxiliar,
    {auxUnidadExpr}                                    AS UnidadAuxiliar{selValores}
FROM  dbo.movimientos_inventario m
{joinVentas}
{joinCompras}
{joinCosto}
{f.JoinArt}{joinUnidad}{joinAlmacen}{joinTalla}{et.JoinCompuesto}
WHERE {f.WhereFiltro}
  AND m.fecha >= @FechaInicio
  AND m.fecha <  DATEADD(DAY, 1, @FechaFin)
  {f.WhereAlmacen}
ORDER BY {ordenArt}CASE WHEN m.tipo_movimiento = 'I' THEN 0 ELSE 1 END, m.fecha, m.id";

            using var cmd = new SqlCommand(sql, cnn);
            AgregarParametros(cmd, idArticulo, idAgrupador, idAlmacen, fechaInicio, fechaFin);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
        }
        catch (Exception ex)
        {
            // Logged and rethrown with context, so the screen shows the error instead of an empty
            // Kardex.
            AppLogger.Error("[KardexService.EjecutarKardex] " + ex.Message, ex);
            throw new InvalidOperationException(
                "No se pudo generar el Kardex: " + ex.Message, ex);
        }
        return dt;
    }
}
