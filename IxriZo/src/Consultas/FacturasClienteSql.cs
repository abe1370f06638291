using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Clientes;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Reportes;
using TipoClienteNormalizador = IxriZo.Core.Clientes.TipoClienteNormalizador;

namespace IxriZo.Consultas;

/// <summary>Consultas del reporte de facturas por cliente: el cliente dueño de cada factura,
/// el UUID timbrado, el total y los tickets que amparan cada una.</summary>
internal static class FacturasClienteSql
{
    /// <summary>
    /// ParamBuscar carries the trimmed search text as typed; ParamBuscarFolio carries the same text
    /// with dashes and whitespace removed, matched against document numbers stripped the same way.
    /// </summary>
    internal const string ParamBuscar = "@buscar";
    internal const string ParamBuscarFolio = "@buscarFolio";

    #region Esquema

    /// <summary>
    /// Each flag says whether a table or column exists in the connected database; only Detectar
    /// fills it, and the init-only setters keep it fixed afterwards.
    /// </summary>
    internal sealed class Esquema
    {
        public bool Facturas { get; init; }
        public bool Uuid { get; init; }
        public bool Cancelada { get; init; }
        public bool FechaCancelacion { get; init; }
        public bool EstatusCancelacion { get; init; }
        public bool Estatus { get; init; }
        public bool MetodoPago { get; init; }
        public bool FormaPago { get; init; }
        public bool TipoComprobante { get; init; }
        public bool Serie { get; init; }
        public bool EsGlobal { get; init; }

        /// <summary>Cómo se supo (o no) qué ticket amparó cada factura.</summary>
        public Cobranza.FacturaVentaLiga.Vias Vias { get; init; }

        public bool Ventas { get; init; }
        public bool VentasTienda { get; init; }
        public bool VentasCaja { get; init; }
        public bool VentasAlmacen { get; init; }
        public bool VentasFolio { get; init; }
        public bool CajasAlmacen { get; init; }
        public bool TiendasNombre { get; init; }
        public bool TipoCliente { get; init; }
        public bool ClientesRfc { get; init; }
        public bool Relacion { get; init; }
        public bool SatFormas { get; init; }

        /// <summary>Esquema del complemento de pago.</summary>
        public CFDI.ComplementoAmparoSql.Esquema Complementos { get; init; }

        /// <summary>La factura guarda su tienda (<c>dbo.Facturas.IdTienda</c>).</summary>
        public bool FacturaTienda { get; init; }

        /// <summary><c>dbo.vw_facturas</c> ya trae <c>IdTienda</c>.</summary>
        public bool FacturaTiendaVista { get; init; }

        /// <summary>
        /// Filtering by location through a ticket needs some invoice-sale link route plus the
        /// matching Ventas column; the warehouse can also come from the sale's cash register when
        /// Cajas stores IdAlmacen.
        /// </summary>
        public bool PuedeTienda => !Vias.Ninguna && Ventas && VentasTienda;
        public bool PuedeCaja => !Vias.Ninguna && Ventas && VentasCaja;
        public bool PuedeAlmacen => !Vias.Ninguna && Ventas && (VentasAlmacen || (VentasCaja && CajasAlmacen));
    }

    /// <summary>
    /// Runs one scalar query per probe on the caller's connection and transaction; COL_LENGTH
    /// yields NULL for a missing table or column, and OBJECT_ID with type 'U' only matches user
    /// tables.
    /// </summary>
    internal static Esquema Detectar(SqlConnection cnn, SqlTransaction trx)
    {
        bool Col(string tabla, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            // A null scalar becomes 0, so any probe that returns nothing reads as "absent".
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        bool Tabla(string tabla)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@o, 'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // These three columns, plus IdCliente, are used unconditionally by Where and Facturas, so
        // all of them must exist; when this is false Leer returns an empty Lectura.
        bool facturas = Tabla("Facturas") && Col("Facturas", "IdCliente")
                        && Col("Facturas", "Total") && Col("Facturas", "Fecha");
        // Ventas column probes below short-circuit on this flag, so a database without the table
        // runs fewer queries.
        bool ventas = Tabla("Ventas");

        // Link routes are detected only when Facturas is usable; otherwise Vias is built with its
        // three flags false. FacturaTiendaVista probes the view vw_facturas, which COL_LENGTH also
        // accepts.
        return new Esquema
        {
            Facturas = facturas,
            Uuid = Col("Facturas", "UUID"),
            Cancelada = Col("Facturas", "Cancelada"),
            FechaCancelacion = Col("Facturas", "FechaCancelacion"),
            EstatusCancelacion = Col("Facturas", "EstatusCancelacion"),
            Estatus = Col("Facturas", "Estatus"),
            MetodoPago = Col("Facturas", "MetodoPago"),
            FormaPago = Col("Facturas", "FormaPago"),
            TipoComprobante = Col("Facturas", "TipoComprobante"),
            Serie = Col("Facturas", "Serie"),
            EsGlobal = Col("Facturas", "EsFacturaGlobal"),
            Vias = facturas ? Cobranza.FacturaVentaLiga.Detectar(cnn, trx) : new Cobranza.FacturaVentaLiga.Vias(false, false, false),
            FacturaTienda = Col("Facturas", "IdTienda"),
            FacturaTiendaVista = Col("vw_facturas", "IdTienda"),
            Ventas = ventas,
            VentasTienda = ventas && Col("Ventas", "IdTienda"),
            VentasCaja = ventas && Col("Ventas", "IdCaja"),
            VentasAlmacen = ventas && Col("Ventas", "IdAlmacen"),
            VentasFolio = ventas && Col("Ventas", "Folio"),
            CajasAlmacen = Tabla("Cajas") && Col("Cajas", "IdAlmacen"),
            TiendasNombre = Tabla("Tiendas") && Col("Tiendas", "Nombre"),
            TipoCliente = Col("Clientes", "TipoCliente"),
            ClientesRfc = Col("Clientes", "RFC"),
            Relacion = Tabla("RelacionCFDI") && Col("RelacionCFDI", "IdFacturaOrigen")
                       && Col("RelacionCFDI", "IdFacturaRelacionada"),
            SatFormas = Tabla("sat_formas_pago"),
            Complementos = CFDI.ComplementoAmparoSql.Detectar(cnn, trx),
        };
    }

    #endregion

    #region Condiciones

    // El reporte maneja facturas de ingreso: los CFDI serie NC… son notas de crédito
    // (tipo de comprobante E) y no deben aparecer como factura del cliente.
    internal static string EsIngreso(Esquema e, string alias)
    {
        // Example: a Serie of " nc-7" is trimmed and uppercased to "NC-7" and excluded; a NULL
        // serie becomes empty and is kept. Without a Serie column the rule reduces to "1 = 1".
        string porSerie = e.Serie ? "UPPER(LTRIM(ISNULL(" + alias + ".Serie, N''))) NOT LIKE N'NC%'" : "1 = 1";
        // With no TipoComprobante column, the series rule alone decides.
        if (!e.TipoComprobante) return "(" + porSerie + ")";
        // Type 'I' in any case passes; a NULL type falls back to the series rule; any other stored
        // type is excluded.
        return $"(UPPER(ISNULL({alias}.TipoComprobante, N'')) = N'I' OR ({alias}.TipoComprobante IS NULL AND {porSerie}))";
    }

    /// <summary>Nota de crédito (tipo E), según
    /// <see cref="IxriZo.CFDI.NotaCreditoAmparoSql"/>.</summary>
    private static string EsEgreso(Esquema e, string alias) =>
        CFDI.NotaCreditoAmparoSql.EsEgreso(e.TipoComprobante, e.Serie, alias);

    /// <summary>
    /// CONCAT treats NULL as empty, so serie "A" with folio 15 gives "A15" and a NULL folio gives
    /// "A", never NULL. Without a Serie column a NULL folio yields NULL, which Facturas and
    /// NotasCredito replace with the invoice id.
    /// </summary>
    internal static string DocumentoSql(Esquema e, string alias) => e.Serie
        ? $"CONCAT(LTRIM(RTRIM(ISNULL({alias}.Serie, N''))), TRY_CONVERT(NVARCHAR(20), {alias}.Folio))"
        : $"TRY_CONVERT(NVARCHAR(20), {alias}.Folio)";

    internal static string Where(Esquema e, Filtro fl, bool conUbicacion = true)
    {
        string sql = $" AND {EsIngreso(e, "f")}"
                     + " AND f.Fecha >= @desde"
                     + " AND f.Fecha < DATEADD(DAY, 1, @hasta)";

        // A null, zero or negative id applies no client filter; the value is an int, so it is
        // written into the SQL directly.
        if (fl.IdCliente is > 0)
        {
            sql += $" AND f.IdCliente = {fl.IdCliente!.Value}";
        }

        if (e.TipoCliente)
        {
            // This filter is added under the same condition that makes AgregarParametros bind its
            // parameter.
            sql += TipoClienteReporte.Where("c.TipoCliente", fl.TipoCliente);
        }

        sql += Buscar(e, fl);

        // Cuando hay ubicación, el conteo de "no amparadas" no la acota: que falte el ticket
        // de una factura de otra tienda no es una incidencia.
        if (conUbicacion && fl.PorUbicacion)
        {
            // Passing the invoice's own IdTienda lets UbicacionPorTicket also accept invoices by
            // the store that stamped them.
            sql += UbicacionPorTicket(e, fl.Tiendas, fl.Cajas, fl.Almacenes, aliasFactura: "f",
                                      colSello: e.FacturaTienda ? "f.IdTienda" : null);
        }

        // The Candado from the filter is passed on with the link routes and the optional store
        // column, and its SQL is appended last.
        sql += CfdiPendientesSql.CandadoPorVentas("f", e.Vias, e.PuedeTienda, fl.Candado, e.FacturaTienda ? "f.IdTienda" : null);
        return sql;
    }

    /// <summary>
    /// Binds only the parameters Where can reference: the dates always, the client type when the
    /// column exists, and the search pair only when the trimmed text is non-empty, matching the
    /// point where Buscar returns nothing. The dates lose their time part, so the day range in
    /// Where is exact.
    /// </summary>
    internal static void AgregarParametros(SqlCommand cmd, Esquema e, Filtro fl)
    {
        Poner(cmd, "@desde", fl.Desde.Date);
        Poner(cmd, "@hasta", fl.Hasta.Date);

        // The Contains guard keeps a second call on the same command from adding the client-type
        // parameter twice.
        if (e.TipoCliente && !cmd.Parameters.Contains(TipoClienteReporte.NombreParametro))
        {
            TipoClienteReporte.AgregarParametro(cmd, fl.TipoCliente);
        }

        string buscar = fl.TextoBuscar;
        if (buscar.Length > 0)
        {
            Poner(cmd, ParamBuscar, buscar);
            Poner(cmd, ParamBuscarFolio, SinSeparadores(buscar));
        }
    }

    /// <summary>
    /// Overwrites the value of an existing parameter instead of adding it again, so repeated calls
    /// on one command do not fail on a duplicate name.
    /// </summary>
    private static void Poner(SqlCommand cmd, string nombre, object valor)
    {
        if (cmd.Parameters.Contains(nombre)) cmd.Parameters[nombre].Value = valor;
        else cmd.Parameters.AddWithValue(nombre, valor);
    }

    /// <summary>El número sin guiones ni espacios.</summary>
    internal static string SinSeparadores(string texto)
        => new((texto ?? string.Empty).Where(ch => ch != '-' && !char.IsWhiteSpace(ch)).ToArray());

    // Un solo campo para todo: el de factura (folio, serie, UUID, RFC) y los de la venta que la
    // amparó.
    private static string Buscar(Esquema e, Filtro fl)
    {
        // Every condition below is joined with OR into one AND group, so the invoice appears if
        // any field matches. CHARINDEX is a substring test whose case sensitivity follows the
        // column collation.
        if (fl.TextoBuscar.Length == 0) return string.Empty;

        // Always present: the search "A-15" becomes "A15" and matches documents such as "A15" or
        // "A 150", because both sides lose dashes and spaces.
        var condiciones = new List<string>
        {
            $"CHARINDEX({ParamBuscarFolio}, REPLACE(REPLACE({DocumentoSql(e, "f")}, N'-', N''), N' ', N'')) > 0",
        };

        if (e.Uuid)
        {
            condiciones.Add("CHARINDEX(@buscar, ISNULL(f.UUID, N'')) > 0");
        }
        if (e.ClientesRfc)
        {
            condiciones.Add("CHARINDEX(@buscar, ISNULL(c.RFC, N'')) > 0");
        }

        // Los tickets vienen del vínculo factura-venta.
        string? tablaLigas = Cobranza.FacturaVentaLiga.TablaLigas(e.Vias);
        // Ticket folios are matched against the raw text, not the stripped one, and only when a
        // link table exists and Ventas has Folio.
        if (tablaLigas != null && e.Ventas && e.VentasFolio)
        {
            condiciones.Add(
                $"EXISTS (SELECT 1 FROM {tablaLigas} lbq INNER JOIN dbo.Ventas vbq ON vbq.IdVenta = lbq.IdVenta" +
                $" WHERE lbq.IdFactura = f.IdFactura AND CHARINDEX({ParamBuscar}, ISNULL(vbq.Folio, N'')) > 0)");
        }

        // Los complementos de pago que amparan a la factura.
        var buscarPago = CFDI.ComplementoAmparoSql.BuscarEnComplementos(e.Complementos, "f", ParamBuscar, ParamBuscarFolio);
        // The complement search is included only when the helper builds one for this schema.
        if (buscarPago != null)
        {
            condiciones.Add(buscarPago);
        }

        // La relación CFDI (únicamente para las notas de crédito, que a su vez tienen UUID).
        if (e.Relacion)
        {
            // Matches an invoice through the CFDI related to it as origin, by that document's
            // stripped number or, when the column exists, its UUID; the aliases rbq and nbq stay
            // clear of the outer f.
            string buscarUuidNota = e.Uuid ? " OR CHARINDEX(@buscar, ISNULL(nbq.UUID, N'')) > 0" : string.Empty;
            condiciones.Add(
                $"EXISTS (SELECT 1 FROM dbo.RelacionCFDI rbq INNER JOIN dbo.Facturas nbq ON nbq.IdFactura = rbq.IdFacturaRelacionada" +
                $" WHERE rbq.IdFacturaOrigen = f.IdFactura AND (CHARINDEX({ParamBuscarFolio}, REPLACE(REPLACE({DocumentoSql(e, "nbq")}, N'-', N''), N' ', N'')) > 0{buscarUuidNota}))");
        }

        return " AND (" + string.Join(" OR ", condiciones) + ")";
    }

    /// <summary>
    /// Condición por ubicación: la factura que amparó a un ticket de la tienda/caja/almacén.
    /// </summary>
    internal static string UbicacionPorTicket(
        Esquema e,
        IReadOnlyList<int> tiendas,
        IReadOnlyList<int> cajas,
        IReadOnlyList<int> almacenes,
        string aliasFactura,
        string? colSello = null)
    {
        // No selected store, register or warehouse means no location condition at all.
        if (tiendas.Count == 0 && cajas.Count == 0 && almacenes.Count == 0) return string.Empty;

        string? tablaLigas = Cobranza.FacturaVentaLiga.TablaLigas(e.Vias);
        bool tieneVentas = tablaLigas != null && e.Ventas;

        // La factura trae su tienda: cuenta en ella aunque no tenga venta localizable en una tienda.
        string condSello = string.Empty;
        // The stamping store is used only when filtering by stores alone. When sales carry a
        // store, it applies just to invoices with no linked sale holding a store, so an invoice
        // with a located ticket is judged by that ticket. Example: an invoice with IdTienda 3 and
        // no linked sale passes for stores [3].
        if (colSello != null && tiendas.Count > 0 && cajas.Count == 0 && almacenes.Count == 0)
        {
            string sinTicket = tieneVentas && e.VentasTienda
                ? $" AND NOT EXISTS (SELECT 1 FROM {tablaLigas} lvu INNER JOIN dbo.Ventas vu ON vu.IdVenta = lvu.IdVenta" +
                  $" WHERE lvu.IdFactura = {aliasFactura}.IdFactura AND vu.IdTienda IS NOT NULL)"
                : string.Empty;
            condSello = $"({colSello} IS NOT NULL" + ReporteFiltros.InClause(colSello, tiendas) + sinTicket + ")";
        }

        if (!tieneVentas)
        {
            // Without sale links, only the stamping store can locate an invoice; if that is
            // unavailable too, "1 = 0" drops every row, since a location was requested but cannot
            // be checked.
            return condSello.Length > 0 ? " AND " + condSello : " AND 1 = 0";
        }

        string condVentas = string.Empty;
        string joinAlmacen = string.Empty;
        if (tiendas.Count > 0)
        {
            // Each requested dimension is ANDed onto the same sale row: stores [1] and registers
            // [5] need one linked sale with IdTienda 1 and IdCaja 5. A missing column makes that
            // dimension "1 = 0".
            condVentas += e.VentasTienda ? ReporteFiltros.InClause("vs.IdTienda", tiendas) : " AND 1 = 0";
        }
        if (cajas.Count > 0)
        {
            condVentas += e.VentasCaja ? ReporteFiltros.InClause("vs.IdCaja", cajas) : " AND 1 = 0";
        }
        if (almacenes.Count > 0)
        {
            // El almacén de la venta manda; el de su caja queda de respaldo (AlmacenDeVenta).
            var porAlmacen = AlmacenDeVenta(e.VentasAlmacen, e.VentasCaja, e.CajasAlmacen, "vs", "cjs");
            if (porAlmacen is { } almacen)
            {
                joinAlmacen = almacen.JoinAlmacen;
                condVentas += ReporteFiltros.InClause(almacen.Columna, almacenes);
            }
            else
            {
                // No column holds a warehouse, so nothing can match the selected warehouses.
                condVentas += " AND 1 = 0";
            }
        }

        // The EXISTS runs over the invoice's linked sales; joinAlmacen may add the LEFT JOIN to
        // Cajas that the warehouse column reads.
        string porVenta = $"EXISTS (SELECT 1 FROM {tablaLigas} lvs INNER JOIN dbo.Ventas vs ON vs.IdVenta = lvs.IdVenta{joinAlmacen}" +
                          $" WHERE lvs.IdFactura = {aliasFactura}.IdFactura{condVentas})";
        // An invoice passes through either a matching ticket or its stamping store.
        return condSello.Length > 0 ? $" AND ({porVenta} OR {condSello})" : " AND " + porVenta;
    }

    /// <summary>
    /// Almacén de una venta a través de su caja: la venta con su propio IdAlmacen manda y la
    /// caja queda como respaldo (COALESCE), no al revés. <c>null</c> si la base no guarda
    /// ninguno de los dos.
    /// </summary>
    internal static (string Columna, string JoinAlmacen)? AlmacenDeVenta(
        bool ventasAlmacen, bool ventasCaja, bool cajasAlmacen, string aliasVenta, string aliasCaja)
    {
        // Cases: both columns give COALESCE(sale, register) with the join; only the sale column
        // gives it alone with no join; only the register gives the register's column with the
        // join; neither gives null. The LEFT JOIN keeps sales that have no register.
        bool porCaja = ventasCaja && cajasAlmacen;
        string joinAlmacen = porCaja
            ? $" LEFT JOIN dbo.Cajas {aliasCaja} ON {aliasCaja}.IdCaja = {aliasVenta}.IdCaja"
            : string.Empty;

        if (ventasAlmacen)
        {
            return (porCaja
                        ? $"COALESCE({aliasVenta}.IdAlmacen, {aliasCaja}.IdAlmacen)"
                        : aliasVenta + ".IdAlmacen",
                    porCaja ? joinAlmacen : string.Empty);
        }

        return porCaja ? (aliasCaja + ".IdAlmacen", joinAlmacen) : null;
    }

    /// <summary>Subconsulta de las facturas filtradas (misma forma que el resto del dominio).</summary>
    internal static string IdsFacturas(string where) =>
        "SELECT f.IdFactura FROM dbo.Facturas f LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente WHERE 1 = 1" + where;

    #endregion

    #region Lecturas

    /// <summary>Tienda de la factura y los tickets que la amparan (un único lugar).</summary>
    internal static (string Join, string ExprTienda, string ExprTickets) TiendaYTickets(
        Esquema e, string aliasFactura, string? colSello = null)
    {
        // Returns the joins to append after FROM, the store expression and the tickets expression.
        // Example: IdTienda 4 with no Tiendas.Nombre column yields "Tienda 4 (al timbrar)"; a
        // blank trimmed name falls back the same way.
        string nombre = string.Empty;
        string joinSello = string.Empty;

        // Tienda fiscal: la que timbró. La principal manda cuando trae venta; si no, el sello.
        if (colSello != null)
        {
            joinSello = e.TiendasNombre ? $"\n  LEFT JOIN dbo.Tiendas tsl ON tsl.IdTienda = {colSello}" : string.Empty;
            string nombreSello = e.TiendasNombre ? "NULLIF(LTRIM(RTRIM(tsl.Nombre)), N'')" : "CAST(NULL AS NVARCHAR(200))";
            nombre = $"ISNULL({nombreSello}, N'Tienda ' + CONVERT(NVARCHAR(10), {colSello})) + N' (al timbrar)'";
        }

        // AplicarTickets supplies a join aliased tk when a link route exists; the expressions
        // below read tk.NTiendas and tk.IdTienda from it.
        if (e.Ventas && Cobranza.FacturaVentaLiga.AplicarTickets(
                e.Vias, aliasFactura, "tk", e.VentasFolio, e.VentasTienda) is { } fuente)
        {

        bool unir = e.VentasTienda && e.TiendasNombre;
        string joinTienda = unir ? "\n  LEFT JOIN dbo.Tiendas ttk ON ttk.IdTienda = tk.IdTienda" : string.Empty;
        string nombreV = unir ? "ISNULL(LTRIM(RTRIM(ttk.Nombre)), N'')" : "N''";
        string whenSello = nombre.Length > 0
            ? $" WHEN NULLIF({nombreV}, N'') IS NULL AND {colSello} IS NOT NULL THEN {nombre}"
            : string.Empty;
        // Example: tickets from 3 stores show "Varias (3)"; a single ticket store with no name, on
        // an invoice that has a stamping store, shows that store; otherwise the ticket store's
        // name, possibly empty.
        string expTienda =
            $"(CASE WHEN ISNULL(tk.NTiendas, 0) > 1 THEN N'Varias (' + CONVERT(NVARCHAR(10), tk.NTiendas) + N')'{whenSello} ELSE {nombreV} END)";
        // The ticket join comes first because the ttk join refers to tk; the stamping-store join
        // follows.
        return (fuente + joinTienda + joinSello, expTienda, Cobranza.FacturaVentaLiga.TextoTicketsSql("tk"));
        }

        // Without ticket links, the store is the stamping store when there is one, and the tickets
        // column is empty.
        if (nombre.Length <= 0)
        {
            return (joinSello, "N''", "N''");
        }

        return (joinSello, $"(CASE WHEN {colSello} IS NOT NULL THEN {nombre} ELSE N'' END)", "N''");
    }

    /// <summary>
    /// Artículos de cada factura (por <c>dv</c> o por <c>vd</c>). <c>null</c> si no es posible:
    /// sin ticket o sin renglones.
    /// </summary>
    internal static string? Articulos(Esquema e, VentasClienteSql.EsquemaArticulos a, string where)
    {
        // Null means article detail cannot be read, and Leer turns it into a warning: no detail
        // table, no Ventas, or no link table.
        if (!a.Disponible || !e.Ventas) return null;

        string? tablaLigas = Cobranza.FacturaVentaLiga.TablaLigas(e.Vias);
        if (tablaLigas == null) return null;

        // Catalog columns are joined only when the catalog exists and the detail row carries
        // IdArticulo.
        bool unir = a.Catalogo && a.IdArticulo;
        string joinArticulos = unir ? "\n  LEFT JOIN dbo.Articulos ar ON ar.IdArticulo = dv.IdArticulo" : "";
        string clave = unir ? "ISNULL(NULLIF(LTRIM(RTRIM(ar.Clave)), N''), N'')" : "N''";
        // The name prefers the line's own description, then the catalog name, then "(sin nombre)".
        string articulo = a.Descripcion && unir
            ? "COALESCE(NULLIF(LTRIM(RTRIM(dv.Descripcion)), N''), NULLIF(LTRIM(RTRIM(ar.Nombre)), N''), N'(sin nombre)')"
            : a.Descripcion
                ? "ISNULL(NULLIF(LTRIM(RTRIM(dv.Descripcion)), N''), N'(sin nombre)')"
                : unir
                    ? "ISNULL(NULLIF(LTRIM(RTRIM(ar.Nombre)), N''), N'(sin nombre)')"
                    : "N'(sin nombre)'";
        string precio = a.Precio ? "ISNULL(dv.PrecioUnitario, 0)" : "CAST(0 AS DECIMAL(18,4))";
        string descuento = a.Descuento ? "ISNULL(dv.Descuento, 0)" : "CAST(0 AS DECIMAL(18,2))";
        // Constant expressions are left out of GROUP BY and ORDER BY, where SQL Server rejects them.
        string? claveCol = unir ? clave : null;
        string? articuloCol = a.Descripcion || unir ? articulo : null;
        string? precioCol = a.Precio ? precio : null;
        // Rows group by key, name and unit price, so each invoice gets one row per article and
        // price. Example: two tickets of one invoice, each selling 2 units of the same article at
        // the same price, give one row with Cantidad 4.
        string agrupar = string.Concat(new[] { claveCol, articuloCol, precioCol }.Where(x => x != null).Select(x => ", " + x));
        string ordenar = string.Concat(new[] { articuloCol, claveCol, precioCol }.Where(x => x != null).Select(x => ", " + x));

        // DISTINCT on the link pairs keeps a sale linked twice to one invoice from doubling its
        // amounts. The IN list reuses the report filter, so detail covers exactly the listed
        // invoices.
        return $@"
SELECT lv.IdFactura,
       {clave}                     AS Clave,
       {articulo}                    AS Articulo,
       SUM(ISNULL(dv.Cantidad, 0)) AS Cantidad,
       {precio}                    AS Precio,
       SUM({descuento})            AS Descuento,
       SUM({a.ImporteSql})         AS Importe
  FROM (SELECT DISTINCT lg.IdFactura, lg.IdVenta FROM {tablaLigas} lg) lv
  JOIN dbo.DetalleVentas dv ON dv.IdVenta = lv.IdVenta{joinArticulos}
 WHERE lv.IdFactura IN ({IdsFacturas(where)})
 GROUP BY lv.IdFactura{agrupar}
 ORDER BY lv.IdFactura{ordenar}";
    }

    internal static string Facturas(Esquema e, string where)
    {
        // Each column absent from the schema becomes an empty string, so the result always has the
        // same shape for Leer.
        string tipoCliente = e.TipoCliente ? TipoClienteNormalizador.SqlParaMostrar("c.TipoCliente") : "N''";
        string rfc = e.ClientesRfc ? "LTRIM(RTRIM(ISNULL(c.RFC, N'')))" : "N''";
        string metodoPago = e.MetodoPago ? "UPPER(LTRIM(RTRIM(ISNULL(f.MetodoPago, N''))))" : "N''";
        string formaPago = e.FormaPago ? "LTRIM(RTRIM(ISNULL(f.FormaPago, N'')))" : "N''";

        string estado = FacturasClienteArbol.EstadoFiscalSql("f", e.Cancelada, e.EstatusCancelacion, e.Estatus, e.Uuid);
        // The UUID is shown only when the stamping condition holds; otherwise it is empty.
        string uuid = e.Uuid ? $"(CASE WHEN {ComplementoVigente.CondicionTimbradoSql("f")} THEN LTRIM(RTRIM(f.UUID)) ELSE N'' END)" : "N''";
        string fechaCancelacion = e.FechaCancelacion ? "f.FechaCancelacion" : "CAST(NULL AS DATETIME)";
        string global = e.EsGlobal ? "CONVERT(BIT, ISNULL(f.EsFacturaGlobal, 0))" : "CONVERT(BIT, 0)";

        var (joinTicket, exprTienda, exprTickets) = TiendaYTickets(
            e, "f", e.FacturaTienda ? "f.IdTienda" : null);

        // A blank or missing client name shows as "Cliente" plus the id; rows are sorted by
        // client, date and id.
        return $@"
SELECT f.IdFactura,
       f.IdCliente,
       ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(c.Nombre, N''))), N''), N'Cliente ' + CONVERT(NVARCHAR(12), f.IdCliente)) AS Cliente,
       {tipoCliente} AS TipoCliente,
       {rfc} AS Rfc,
       ISNULL({DocumentoSql(e, "f")}, CONVERT(NVARCHAR(20), f.IdFactura)) AS Documento,
       {uuid} AS Uuid,
       f.Fecha,
       CONVERT(DECIMAL(18,2), ISNULL(f.Total, 0)) AS Total,
       {metodoPago} AS MetodoPago,
       {formaPago} AS FormaPago,
       {estado} AS Estado,
       {fechaCancelacion} AS FechaCancelacion,
       {global} AS EsGlobal,
       {exprTienda} AS Tienda,
       {exprTickets} AS Tickets
  FROM dbo.Facturas f
  LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente{joinTicket}
 WHERE 1 = 1{where}
 ORDER BY f.IdCliente, f.Fecha, f.IdFactura";
    }

    /// <summary>
    /// Complemento de pago (CFDI tipo P): aplicaciones a una factura, un registro
    /// por aplicación.
    /// </summary>
    internal static string Complementos(Esquema e, string where) =>
        CFDI.ComplementoAmparoSql.Aplicaciones(e.Complementos, IdsFacturas(where));

    internal static string NotasCredito(Esquema e, string where)
    {
        // Without RelacionCFDI there is no way to find notes, and Leer skips the empty SQL.
        if (!e.Relacion) return string.Empty;

        // Without a UUID column, "1 = 0" returns no notes, so only notes that pass the stamping
        // condition are ever listed.
        string vigente = e.Uuid ? ComplementoVigente.CondicionTimbradoSql("n") : "1 = 0";
        string uuidNota = e.Uuid ? "ISNULL(n.UUID, N'')" : "N''";
        string cancelada = e.Cancelada ? "CONVERT(BIT, ISNULL(n.Cancelada, 0))" : "CONVERT(BIT, 0)";
        string fechaCancelacion = e.FechaCancelacion ? "n.FechaCancelacion" : "CAST(NULL AS DATETIME)";
        string enProceso = e.EstatusCancelacion ? "CONVERT(BIT, CASE WHEN LTRIM(RTRIM(ISNULL(n.EstatusCancelacion, N''))) = N'EnProceso' THEN 1 ELSE 0 END)" : "CONVERT(BIT, 0)";
        string formaPago = e.FormaPago ? "LTRIM(RTRIM(ISNULL(n.FormaPago, N'')))" : "N''";

        // DISTINCT turns repeated relation rows into one row per invoice-note pair.
        return $@"
SELECT DISTINCT r.IdFacturaOrigen AS IdFactura,
       n.IdFactura AS IdNota,
       ISNULL({DocumentoSql(e, "n")}, CONVERT(NVARCHAR(20), n.IdFactura)) AS Documento,
       n.Fecha AS Fecha,
       CONVERT(DECIMAL(18,2), ISNULL(n.Total, 0)) AS Importe,
       {uuidNota} AS Uuid,
       {cancelada} AS Cancelada,
       {fechaCancelacion} AS FechaCancelacion,
       {enProceso} AS EnProceso,
       {formaPago} AS FormaPago
  FROM dbo.RelacionCFDI r
 INNER JOIN dbo.Facturas n ON n.IdFactura = r.IdFacturaRelacionada
 WHERE {EsEgreso(e, "n")} AND {vigente}
   AND r.IdFacturaOrigen IN ({IdsFacturas(where)})";
    }

    /// <summary>Facturas SIN ticket localizable, sin acotar por ubicación.</summary>
    internal static string SinTicket(Esquema e, Filtro fl)
    {
        // Counts invoices that pass every filter except location and that have no linked sale.
        // With no link route the extra condition is empty, so every filtered invoice is counted.
        string? tablaLigas = Cobranza.FacturaVentaLiga.TablaLigas(e.Vias);
        string condLiga = tablaLigas != null && e.Ventas
            ? $" AND NOT EXISTS (SELECT 1 FROM {tablaLigas} lvn INNER JOIN dbo.Ventas vn ON vn.IdVenta = lvn.IdVenta" +
              $" WHERE lvn.IdFactura = f.IdFactura)"
            : string.Empty;
        return "SELECT COUNT(*) FROM dbo.Facturas f LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente WHERE 1 = 1"
               + Where(e, fl, conUbicacion: false)
               + condLiga;
    }

    #endregion

    #region Ejecución

    /// <summary>
    /// SinTicket stays -1 unless Leer filters by location, so -1 means "not computed".
    /// </summary>
    internal sealed class Lectura
    {
        public List<FacturaCliente> Facturas { get; } = new();
        public List<AbonoFactura> Abonos { get; } = new();
        public List<ArticuloFactura> Articulos { get; } = new();
        public int SinTicket { get; set; } = -1;

        /// <summary>Por qué no hay detalle por artículo (nulo si lo hay).</summary>
        public string? AvisoArticulos { get; set; }
    }

    /// <summary>
    /// Empty store, register and warehouse lists mean no location filter; Buscar is used trimmed
    /// through TextoBuscar.
    /// </summary>
    internal sealed class Filtro
    {
        public DateTime Desde { get; init; }
        public DateTime Hasta { get; init; }
        public int? IdCliente { get; init; }
        public string? TipoCliente { get; init; }
        public string? Buscar { get; init; }
        public IReadOnlyList<int> Tiendas { get; init; } = Array.Empty<int>();
        public IReadOnlyList<int> Cajas { get; init; } = Array.Empty<int>();
        public IReadOnlyList<int> Almacenes { get; init; } = Array.Empty<int>();
        public bool IncluirArticulos { get; init; }

        /// <summary>
        /// Candado por ventas. Nulo = sin candado.
        /// </summary>
        public Func<string, string>? Candado { get; init; }

        public bool PorUbicacion => Tiendas.Count > 0 || Cajas.Count > 0 || Almacenes.Count > 0;
        public string TextoBuscar => (Buscar ?? string.Empty).Trim();
    }

    /// <summary>Catálogo de formas de pago del SAT (clave → descripción).</summary>
    internal static Dictionary<string, string> FormasSat(
        SqlConnection cnn, SqlTransaction? trx, Esquema e)
    {
        // Keys compare case-insensitively, blank keys are skipped and the first description for a
        // key wins.
        var formas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!e.SatFormas) return formas;

        // On any error the lookup is logged at debug level and whatever was already read is
        // returned, so the dictionary may be partial.
        try
        {
            using var cmd = new SqlCommand(
                "SELECT LTRIM(RTRIM(clave)), LTRIM(RTRIM(ISNULL(descripcion, N'')))" +
                " FROM dbo.sat_formas_pago", cnn, trx);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string clave = r.IsDBNull(0) ? string.Empty : r.GetString(0);
                if (clave.Length > 0 && !formas.ContainsKey(clave))
                    formas[clave] = r.IsDBNull(1) ? string.Empty : r.GetString(1);
            }
        }
        catch (Exception ex)
        {
            // Sin catálogo, la rejilla enseña solo la clave.
            Helpers.AppLogger.Debug("[FacturasClienteSql] formas SAT: " + ex.Message);
        }
        return formas;
    }

    /// <summary>
    /// Example: key "X" with description "D" returns "X - D"; an unknown key or a blank description
    /// returns the key alone; blank input returns "".
    /// </summary>
    internal static string Forma(string? clave, IReadOnlyDictionary<string, string> formas)
    {
        string limpia = (clave ?? string.Empty).Trim();
        if (limpia.Length == 0) return string.Empty;
        return formas.TryGetValue(limpia, out string? descripcion) && !string.IsNullOrWhiteSpace(descripcion)
            ? limpia + " - " + descripcion
            : limpia;
    }

    /// <summary>
    /// Encabezados, abonos y (opcional) artículos. <c>Facturas</c> vacío = esta base no guarda
    /// facturas.
    /// </summary>
    internal static Lectura Leer(SqlConnection cnn, SqlTransaction? trx, Esquema e, Filtro fl, int timeoutSegundos = 120)
    {
        // Order: invoices first, then complements and notes, then articles, then the no-ticket
        // count; every query shares the same where so the follow-up reads cover the listed
        // invoices.
        var r = new Lectura();
        if (!e.Facturas) return r;

        string where = Where(e, fl);
        var formas = FormasSat(cnn, trx, e);

        // Each reader is disposed before the next command runs on the same connection.
        using (var cmd = Comando(cnn, trx, Facturas(e, where), e, fl, timeoutSegundos))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
            {
                // A NULL client becomes 0, a non-date Fecha becomes DateTime.MinValue, and Estado
                // is cast straight to the enum.
                r.Facturas.Add(new FacturaCliente(
                    IdFactura: Convert.ToInt32(rd["IdFactura"]),
                    IdCliente: rd["IdCliente"] is DBNull ? 0 : Convert.ToInt32(rd["IdCliente"]),
                    Cliente: Texto(rd["Cliente"]),
                    TipoCliente: TipoClienteReporte.Canonico(Texto(rd["TipoCliente"])),
                    Documento: Texto(rd["Documento"]),
                    Fecha: rd["Fecha"] is DateTime fv ? fv : DateTime.MinValue,
                    Total: rd["Total"] is DBNull ? 0m : Convert.ToDecimal(rd["Total"]),
                    MetodoPago: Texto(rd["MetodoPago"]),
                    FormaPago: Forma(Texto(rd["FormaPago"]), formas),
                    Estado: (EstadoFiscalFactura)Convert.ToInt32(rd["Estado"]),
                    FechaCancelacion: rd["FechaCancelacion"] is DateTime fc ? fc : null,
                    EsGlobal: rd["EsGlobal"] is true,
                    Tienda: Texto(rd["Tienda"]),
                    Tickets: Texto(rd["Tickets"]),
                    Uuid: Texto(rd["Uuid"]),
                    Rfc: Texto(rd["Rfc"])));
            }
        }

        // Payments and notes are read only when there are invoices to apply them to.
        if (r.Facturas.Count > 0)
        {
            // Complemento de pago: un registro por aplicación a cada factura.
            string sqlPago = Complementos(e, where);
            if (sqlPago.Length > 0)
            {
                using var cmd = Comando(cnn, trx, sqlPago, e, fl, timeoutSegundos);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // One Abono per payment application, so one complement can add several rows.
                    r.Abonos.Add(new AbonoFactura(
                        IdFactura: Convert.ToInt32(rd["IdFactura"]),
                        Tipo: TipoAbonoFactura.Pago,
                        IdDocumento: Convert.ToInt32(rd["IdPagoCFDI"]),
                        Documento: Texto(rd["Documento"]),
                        Fecha: rd["FechaPago"] as DateTime?,
                        Importe: rd["Importe"] is DBNull ? 0m : Convert.ToDecimal(rd["Importe"]),
                        Uuid: Texto(rd["Uuid"]),
                        Cancelado: rd["Cancelada"] is true,
                        FechaCancelacion: rd["FechaCancelacion"] as DateTime?,
                        CancelacionEnProceso: rd["EnProceso"] is true,
                        FormaPago: Forma(Texto(rd["FormaPago"]), formas),
                        Referencia: Texto(rd["Referencia"]),
                        Parcialidad: rd["Parcialidad"] is DBNull ? null : Convert.ToInt32(rd["Parcialidad"])));
                }
            }

            string sqlNotas = NotasCredito(e, where);
            if (sqlNotas.Length > 0)
            {
                using var cmd = Comando(cnn, trx, sqlNotas, e, fl, timeoutSegundos);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Credit notes carry no reference or installment number, so those fields are
                    // fixed.
                    r.Abonos.Add(new AbonoFactura(
                        IdFactura: Convert.ToInt32(rd["IdFactura"]),
                        Tipo: TipoAbonoFactura.NotaCredito,
                        IdDocumento: Convert.ToInt32(rd["IdNota"]),
                        Documento: Texto(rd["Documento"]),
                        Fecha: rd["Fecha"] as DateTime?,
                        Importe: rd["Importe"] is DBNull ? 0m : Convert.ToDecimal(rd["Importe"]),
                        Uuid: Texto(rd["Uuid"]),
                        Cancelado: rd["Cancelada"] is true,
                        FechaCancelacion: rd["FechaCancelacion"] as DateTime?,
                        CancelacionEnProceso: rd["EnProceso"] is true,
                        FormaPago: Forma(Texto(rd["FormaPago"]), formas),
                        Referencia: "",
                        Parcialidad: null));
                }
            }
        }

        if (fl.IncluirArticulos && r.Facturas.Count > 0)
        {
            VentasClienteSql.EsquemaArticulos art = VentasClienteSql.LeerArticulos(cnn, trx);
            string? sqlArt = Articulos(e, art, where);

            if (sqlArt == null)
            {
                // The warning says which precondition failed: no detail table, or no way to link
                // an invoice to its sale.
                r.AvisoArticulos = !art.Disponible
                    ? "Esta base no guarda el renglón del ticket (dbo.DetalleVentas): no se puede desglosar por artículo."
                    : "Esta base no tiene cómo ligar una factura con su venta: no se puede desglosar por artículo.";
            }
            else
            {
                // When detail can be read, the warning comes from the article schema and may be
                // null.
                r.AvisoArticulos = art.AvisoImporte;
                using var cmd = Comando(cnn, trx, sqlArt, e, fl, timeoutSegundos);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    r.Articulos.Add(new ArticuloFactura(
                        IdFactura: Convert.ToInt32(rd["IdFactura"]),
                        Clave: Texto(rd["Clave"]),
                        Nombre: Texto(rd["Articulo"]),
                        Cantidad: rd["Cantidad"] is DBNull ? 0m : Convert.ToDecimal(rd["Cantidad"]),
                        Precio: rd["Precio"] is DBNull ? 0m : Convert.ToDecimal(rd["Precio"]),
                        Descuento: rd["Descuento"] is DBNull ? 0m : Convert.ToDecimal(rd["Descuento"]),
                        Importe: rd["Importe"] is DBNull ? 0m : Convert.ToDecimal(rd["Importe"])));
                }
            }
        }

        // Computed only when filtering by location, since it measures what that filter cannot
        // place.
        if (fl.PorUbicacion)
        {
            using var cmd = Comando(cnn, trx, SinTicket(e, fl), e, fl, timeoutSegundos);
            r.SinTicket = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        return r;
    }

    /// <summary>
    /// Every command gets the same parameters and timeout; the caller owns and disposes it.
    /// </summary>
    private static SqlCommand Comando(SqlConnection cnn, SqlTransaction? trx, string sql, Esquema e, Filtro fl, int timeout)
    {
        var cmd = new SqlCommand(sql, cnn, trx) { CommandTimeout = timeout };
        AgregarParametros(cmd, e, fl);
        return cmd;
    }

    /// <summary>
    /// Null and DBNull become "", and any other value is converted to a string and trimmed.
    /// </summary>
    private static string Texto(object? valor) =>
        (valor == null || valor is DBNull) ? string.Empty : (Convert.ToString(valor) ?? string.Empty).Trim();

    #endregion
}
