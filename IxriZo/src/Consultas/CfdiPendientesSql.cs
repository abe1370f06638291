/*
 * Builds the T-SQL listing invoices and payment complements whose UUID is still pending, plus the
 * store restriction (candado) applied to them. OpcionesDeCandado probes which link and store
 * columns exist. Construir turns the flags into one or two SELECTs joined by UNION ALL, each
 * filtered by CondicionPendiente, a date range and CandadoPorVentasDe. That restriction judges a
 * document by the stores of its linked sales, through the table FacturaVentaLiga picks, and by the
 * document's own store when it has one.
 */
namespace IxriZo.Consultas
{
    public static class CfdiPendientesSql
    {
        /// <summary>
        /// Pending means UUID is null, empty or blank after trimming, or starts with PEND-.
        /// </summary>
        public static string CondicionPendiente(string alias)
            => $"(NULLIF(LTRIM(RTRIM(ISNULL({alias}.UUID,''))),'') IS NULL OR {alias}.UUID LIKE 'PEND-%')";

        /// <summary>
        /// Only the link, store and Candado members are set here; HayFacturas, HayVentas, Tipo and
        /// the other flags stay false or 0.
        /// </summary>
        public static Opciones OpcionesDeCandado(
            Microsoft.Data.SqlClient.SqlConnection cnn)
        {
            return new Opciones
            {
                HayFacturaIdVenta = ReporteFiltros.ColExiste(cnn, "Facturas", "IdVenta"),
                HayFacturaOrigen = ReporteFiltros.ColExiste(cnn, "Facturas", "DocumentoOrigenId")
                                   && ReporteFiltros.ColExiste(cnn, "Facturas", "TipoDocumentoOrigen"),
                HayFacturasVentas = ReporteFiltros.ColExiste(cnn, "FacturasVentas", "IdVenta")
                                    && ReporteFiltros.ColExiste(cnn, "FacturasVentas", "IdFactura"),
                HayVentasTienda = ReporteFiltros.ColExiste(cnn, "Ventas", "IdTienda"),
                HayFacturaTienda = ReporteFiltros.ColExiste(cnn, "Facturas", "IdTienda"),
                Candado = col => ReporteFiltros.CandadoFranquicia(col),
            };
        }

        /// <summary>
        /// Links sales to this invoice by IdFactura; the invoice's own IdTienda serves as a stamp
        /// only when Facturas has that column.
        /// </summary>
        public static string CandadoDeFactura(string aliasFactura, Opciones o,
                                              bool mostrarNoAtribuible = false)
            => CandadoPorVentasDe(
                l => $"{l}.IdFactura = {aliasFactura}.IdFactura",
                new IxriZo.Cobranza.FacturaVentaLiga.Vias(
                    o.HayFacturaIdVenta, o.HayFacturaOrigen, o.HayFacturasVentas),
                o.HayVentasTienda, o.Candado,
                o.HayFacturaTienda ? $"{aliasFactura}.IdTienda" : null,
                mostrarNoAtribuible);

        internal static string CandadoPorVentas(string aliasFactura,
            IxriZo.Cobranza.FacturaVentaLiga.Vias vias, bool hayVentasTienda,
            System.Func<string?, string> candado, string? colTiendaFactura = null,
            bool mostrarNoAtribuible = false)
            => CandadoPorVentasDe(
                l => $"{l}.IdFactura = {aliasFactura}.IdFactura",
                vias, hayVentasTienda, candado, colTiendaFactura, mostrarNoAtribuible);

        // La misma regla con la condición de la liga como parámetro.
        internal static string CandadoPorVentasDe(System.Func<string, string> condicionLiga,
            IxriZo.Cobranza.FacturaVentaLiga.Vias vias, bool hayVentasTienda,
            System.Func<string?, string>? candado, string? colTiendaFactura = null,
            bool mostrarNoAtribuible = false)
        {
            // A null candado, or one returning blank for a column, means no restriction, so the
            // whole clause is empty.
            if (candado is null) return string.Empty;

            // El sello del comprobante va fuera de la disyunción de las ventas.
            string sello = string.Empty;
            if (colTiendaFactura != null)
            {
                string cc = candado(colTiendaFactura);
                if (cc.Length == 0) return string.Empty;
                // cc carries its leading AND, so the stamp requires a non-null store that also
                // satisfies the candado.
                sello = $"({colTiendaFactura} IS NOT NULL{cc})";
            }

            string? tb = IxriZo.Cobranza.FacturaVentaLiga.TablaLigas(vias);
            // Without a link table or Ventas.IdTienda only the stamp can be checked.
            // mostrarNoAtribuible also lets a null store pass, and with neither stamp nor flag
            // candado(null) decides.
            if (tb is null || !hayVentasTienda)
            {
                if (sello.Length > 0)
                    return mostrarNoAtribuible
                        ? $" AND ({sello} OR {colTiendaFactura} IS NULL)"
                        : " AND " + sello;
                return mostrarNoAtribuible ? string.Empty : candado(null);
            }

            string cV = candado("vx.IdTienda");
            if (cV.Length == 0) return string.Empty;

            // cY is the same test without AND, so it fits inside NOT (...); a sale with a null
            // store is tested as store 0.
            string cY = SinAnd(candado("ISNULL(vy.IdTienda, 0)"));
            string ligaX = $"EXISTS (SELECT 1 FROM {tb} lvx INNER JOIN dbo.Ventas vx ON vx.IdVenta = lvx.IdVenta" +
                           $" WHERE {condicionLiga("lvx")}{cV})";
            string ligaY = $"NOT EXISTS (SELECT 1 FROM {tb} lvy INNER JOIN dbo.Ventas vy ON vy.IdVenta = lvy.IdVenta" +
                           $" WHERE {condicionLiga("lvy")} AND NOT ({cY}))";

            // A document passes when one linked sale is in an allowed store and none is outside
            // (ligaX and ligaY), or when its stamp passes and no linked sale is outside. A
            // document with no linked sales passes only through the stamp.
            var partes = new System.Collections.Generic.List<string> { $"({ligaX} AND {ligaY})" };
            if (sello.Length > 0) partes.Add($"({sello} AND {ligaY})");
            // La no atribuible: ninguna de sus ventas ligadas tiene tienda.
            if (mostrarNoAtribuible)
            {
                // Admits a document whose linked sales all lack a store and whose own store
                // column, if given, is null.
                string liga = $"NOT EXISTS (SELECT 1 FROM {tb} lvz INNER JOIN dbo.Ventas vz ON vz.IdVenta = lvz.IdVenta" +
                              $" WHERE {condicionLiga("lvz")} AND vz.IdTienda IS NOT NULL)";
                partes.Add(colTiendaFactura != null
                    ? $"({colTiendaFactura} IS NULL AND {liga})"
                    : "(" + liga + ")");
            }
            // The parts are ORed in one parenthesis with AND in front, so the result appends
            // straight after a WHERE condition.
            return " AND (" + string.Join(" OR ", partes) + ")";
        }

        // La tienda común de las facturas que ampara un complemento, solo si todas
        // las que tienen tienda tienen la misma.
        internal static string SelloDeVariasFacturas(string idsFacturas)
            => "(SELECT CASE WHEN MIN(fsx.IdTienda) = MAX(fsx.IdTienda) THEN MIN(fsx.IdTienda) END" +
               " FROM dbo.Facturas fsx WHERE fsx.IdFactura IN (" + idsFacturas + ") AND fsx.IdTienda IS NOT NULL)";

        // La lista de facturas y complementos de pago pendientes de timbrar.
        public static string Construir(Opciones o)
        {
            // Serie A with Folio 15 gives A-15; a null Serie gives -15.
            string FolioFactura(string f) => $"ISNULL({f}.Serie, N'') + N'-' + CAST({f}.Folio AS nvarchar(20))";

            var partes = new System.Collections.Generic.List<string>();
            var vias = new IxriZo.Cobranza.FacturaVentaLiga.Vias(
                o.HayFacturaIdVenta, o.HayFacturaOrigen, o.HayFacturasVentas);

            // Tipo 1 keeps only invoices, 2 only complements, any other value both.
            if (o.HayFacturas && o.Tipo != 2)
            {
                string st = o.HayEstatusFactura ? "ISNULL(f.Estatus, N'')" : "N''";
                // tkf is a join fragment appended after the Clientes join. Without it, Ticket is
                // an empty NVARCHAR(MAX), the same type as in the complement branch, so UNION ALL
                // lines up.
                string? tkf = o.HayVentas ? IxriZo.Cobranza.FacturaVentaLiga.AplicarTickets(vias, "f", "tkf", o.HayVentasFolio, false, 20) : null;
                string tkfLista = tkf != null ? IxriZo.Cobranza.FacturaVentaLiga.TextoTicketsSql("tkf", 20) : "CONVERT(NVARCHAR(MAX), N'')";
                // The caller supplies @desde and @hasta; DiasSinTimbrar counts days from the
                // invoice date to the system time.
                partes.Add($@"
    SELECT N'Factura' AS Tipo,
           {FolioFactura("f")} AS Documento,
           CONVERT(NVARCHAR(MAX), N'') AS Factura,
           {tkfLista} AS Ticket,
           CAST(f.Fecha AS date)        AS Fecha,
           ISNULL(c.Nombre, N'(sin cliente)') AS Cliente,
           CAST(ISNULL(f.Total,0) AS decimal(18,2)) AS Total,
           {st}                    AS Estatus,
           DATEDIFF(DAY, f.Fecha, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}) AS DiasSinTimbrar
      FROM dbo.Facturas f
      LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente{tkf}
     WHERE {CondicionPendiente("f")}
       AND CAST(f.Fecha AS date) BETWEEN @desde AND @hasta{CandadoDeFactura("f", o)}");
            }

            if (o.HayPagosCfdi && o.Tipo != 1)
            {
                string st2 = o.HayEstatusPago ? "ISNULL(p.Estatus, N'')" : "N''";
                // El complemento ampara VARIAS facturas. La columna Factura muestra sus
                // series-folio y el ticket las que traigan ticket.
                string idsFacturas = IxriZo.CFDI.ComplementoAmparoSql.IdsFacturasDelComplemento(
                    o.HayDetalleComplementos, "p");
                // fcp supplies the series-folios of the covered invoices and needs Facturas, hence
                // the empty list without it.
                string fFac = o.HayFacturas
                    ? IxriZo.CFDI.ComplementoAmparoSql.AplicarFacturasDelComplemento(
                        o.HayDetalleComplementos, "p", "fcp", FolioFactura, false)
                    : string.Empty;
                string facLista = o.HayFacturas ? "ISNULL(fcp.Facturas, N'')" : "CONVERT(NVARCHAR(MAX), N'')";
                // `&& o.HayFacturas`: las vías del ticket parten de una factura.
                string? tkp = o.HayVentas && o.HayFacturas
                    ? IxriZo.Cobranza.FacturaVentaLiga.AplicarTicketsDe(vias,
                        $"ltk.IdFactura IN ({idsFacturas})", "tkp", o.HayVentasFolio, false, 20)
                    : null;
                string tkpLista = tkp != null ? IxriZo.Cobranza.FacturaVentaLiga.TextoTicketsSql("tkp", 20) : "CONVERT(NVARCHAR(MAX), N'')";
                // The complement is judged by the sales of all its covered invoices. Its stamp is
                // their common store: stores 3 and 3 give 3, while 3 and 5 give NULL, leaving only
                // the sales to admit it.
                string cP = CandadoPorVentasDe(l => $"{l}.IdFactura IN ({idsFacturas})", vias,
                        o.HayVentasTienda, o.Candado,
                        o.HayFacturaTienda && o.HayFacturas ? SelloDeVariasFacturas(idsFacturas) : null,
                        mostrarNoAtribuible: false);
                // Cliente comes from the invoice in p.IdFactura; without one it reads (sin factura
                // ligada).
                partes.Add($@"
    SELECT N'Complemento de pago' AS Tipo,
           NULLIF(LTRIM(RTRIM(ISNULL(p.Folio, N''))), N'')            AS Documento,
           {facLista} AS Factura,
           {tkpLista} AS Ticket,
           CAST(p.FechaPago AS date)    AS Fecha,
           ISNULL(c.Nombre, N'(sin factura ligada)') AS Cliente,
           CAST(ISNULL(p.Monto,0) AS decimal(18,2)) AS Total,
           {st2}                    AS Estatus,
           DATEDIFF(DAY, p.FechaPago, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}) AS DiasSinTimbrar
      FROM dbo.PagosCFDI p
      LEFT JOIN dbo.Facturas f2 ON f2.IdFactura = p.IdFactura
      LEFT JOIN dbo.Clientes  c ON c.IdCliente  = f2.IdCliente{fFac}{tkp}
     WHERE {CondicionPendiente("p")}
       AND CAST(p.FechaPago AS date) BETWEEN @desde AND @hasta{cP}");
            }

            // When Tipo or missing tables exclude both parts, callers get an empty string instead
            // of a query.
            if (partes.Count == 0) return string.Empty;
            // UNION ALL keeps duplicate rows; the final ORDER BY sorts the combined result.
            return string.Join("\n    UNION ALL\n", partes) + "\n ORDER BY Fecha, Documento";
        }

        // Quita el `AND` inicial de la condición del candado.
        private static string SinAnd(string? clausula)
        {
            // Trims first, so " and x" becomes "x"; text without a leading AND comes back only
            // trimmed.
            string s = (clausula ?? string.Empty).Trim();
            return s.StartsWith("AND ", System.StringComparison.OrdinalIgnoreCase) ? s.Substring(4) : s;
        }

        /// <summary>
        /// Flags telling Construir and the candado builders which tables and columns they may use,
        /// plus the Tipo selector.
        /// </summary>
        public sealed class Opciones
        {
            public bool HayFacturas { get; init; }
            public bool HayEstatusFactura { get; init; }
            public bool HayPagosCfdi { get; init; }
            public bool HayEstatusPago { get; init; }
            public int Tipo { get; init; }
            public bool HayFacturaIdVenta { get; init; }
            public bool HayFacturaOrigen { get; init; }
            public bool HayFacturasVentas { get; init; }
            public bool HayVentasTienda { get; init; }
            public bool HayVentas { get; init; }
            public bool HayVentasFolio { get; init; }
            public bool HayDetalleComplementos { get; init; }
            public bool HayFacturaTienda { get; init; }

            // La condición del candado, con `AND` delante o en blanco.
            public System.Func<string?, string>? Candado { get; init; }
        }
    }
}
