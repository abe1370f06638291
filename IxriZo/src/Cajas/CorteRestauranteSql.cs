/*
 * Builds the restaurant part of a cash-register cut from SQL Server: cobrado and accounts per
 * waiter, tips per waiter and per payment form, and delivery-platform totals. DelCierre (a stored
 * closing row) and DelCorteAbierto (a live open shift turned into a synthetic row) both pass a
 * cierre DataRow to DeFilaCierre. DeFilaCierre turns that row into SQL filter fragments and a
 * parameter callback. Leer then runs up to four queries, each shaped to the tables and columns
 * actually present. Each query section catches its own failure, logs it and adds a message to
 * Avisos, so the other sections still run. Waiter rows from the accounts and tips queries merge
 * through one shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    internal static class CorteRestauranteSql
    {
        /// <summary>
        /// Finds the first catalog entry whose Clave is RESTAURANTE, ignoring case, and asks
        /// ModulosMenu whether it is enabled. A missing entry or any exception gives false, which
        /// makes Leer return null.
        /// </summary>
        public static bool ModuloActivo()
        {
            try
            {
                var m = ModulosMenu.Catalogo.FirstOrDefault(x =>
                    string.Equals(x.Clave, "RESTAURANTE", StringComparison.OrdinalIgnoreCase));
                return m != null && ModulosMenu.Habilitado(m);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CorteRestaurante] módulo: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Loads one stored closing row by id. Returns null when no row matches or on any error;
        /// the error is logged as a warning instead of being thrown.
        /// </summary>
        public static CorteRestauranteDatos DelCierre(int cierreId)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var tbl = new DataTable();
                // All columns are read because DeFilaCierre and the CierreCajaReport helpers look
                // up several of them by name, such as folio_venta_ini, fecha_apertura and id_caja.
                using (var cmd = new SqlCommand("SELECT * FROM dbo.cierres_caja WHERE id = @id", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", cierreId);
                    new SqlDataAdapter(cmd).Fill(tbl);
                }
                if (tbl.Rows.Count == 0)
                    return null;

                // Receives the row before DeFilaCierre reads its dates and folios, so any change
                // it makes to that row carries into the filters.
                CierreCajaService.AjustarVentanaReal(cnn, tbl.Rows[0]);
                return DeFilaCierre(cnn, tbl.Rows[0]);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[CorteRestaurante] cierre {cierreId}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Picks an open shift for the store, narrowed to one register when idCaja is given, and
        /// converts it into a synthetic cierre row. This lets live cuts and closed cuts share the
        /// DeFilaCierre path. With idCaja null, the first open shift of any register in the store
        /// is used.
        /// </summary>
        public static CorteRestauranteDatos DelCorteAbierto(int idTienda, int? idCaja)
        {
            try
            {
                var filtro = new CortesEnVivoService.Filtros { SoloAbiertos = true };
                filtro.Tiendas.Add(idTienda);
                if (idCaja.HasValue)
                    filtro.Cajas.Add(idCaja.Value);

                // The open and register check is repeated on the returned shifts; when several
                // match, only the first is used.
                var turno = CortesEnVivoService.ObtenerTurnos(filtro)
                    .FirstOrDefault(x => x.Abierto
                        && (!idCaja.HasValue || x.IdCaja == idCaja));
                if (turno == null)
                    return null;

                // The connection is opened only after a shift is found, so the no-shift case
                // returns null without touching the database.
                using var cnn = SqlConnectionFactory.OpenNew();
                return DeFilaCierre(cnn, CortesEnVivoService.FilaSintetica(turno));
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[CorteRestaurante] corte abierto caja {idCaja}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Turns a cierre row into the period filter, the register/store filter and their
        /// parameters, then delegates to Leer.
        /// </summary>
        internal static CorteRestauranteDatos DeFilaCierre(SqlConnection cnn, DataRow cierre)
        {
            string fi = CierreCajaReport.ToStrRep(cierre, "folio_venta_ini");
            string ff = CierreCajaReport.ToStrRep(cierre, "folio_venta_fin");
            // Folios are used only when both are non-blank; otherwise null goes to both
            // FiltroPeriodoVentas and AddParamsPeriodo, so the SQL text and its parameters stay in
            // step.
            bool hayFolios = !string.IsNullOrWhiteSpace(fi) && !string.IsNullOrWhiteSpace(ff);
            // Both dates are required: Convert.ToDateTime throws on DBNull, and DelCierre and
            // DelCorteAbierto turn that into a logged null.
            DateTime desde = Convert.ToDateTime(cierre["fecha_apertura"]);
            DateTime hasta = Convert.ToDateTime(cierre["fecha_cierre"]);

            int? idCaja = CierreCajaReport.LeerIdScope(cierre, "id_caja");
            int? idTienda = CierreCajaReport.LeerIdScope(cierre, "id_tienda");
            bool hEnv = CierreCajaReport.ColExisteRep(cnn, "Ventas", "Hora");
            string filtroVentas = CierreCajaReport.FiltroPeriodoVentas(hayFolios ? fi : null, hayFolios ? ff : null, hEnv, "v");
            string filtroCaja = CierreCajaReport.FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda);

            // Leer calls this callback on every command it builds, so each query gets the same
            // period and register parameters. Any fragment added to a query may only reference
            // these parameters.
            var d = Leer(cnn, filtroVentas, filtroCaja, cmd =>
            {
                CierreCajaReport.AddParamsPeriodo(cmd, hayFolios ? fi : null, hayFolios ? ff : null, desde, hasta);
                CierreCajaReport.AddParamsCaja(cmd, idCaja, idTienda);
            });
            // Leer does not know the dates, so they are stamped here; a null result means there
            // was nothing to report.
            if (d != null)
            {
                d.Desde = desde;
                d.Hasta = hasta;
            }
            return d;
        }

        /// <summary>
        /// Builds the per-platform query. The CTE first collapses sales into one row per comanda,
        /// so Cuentas counts comandas rather than sale rows. When TipoServicio exists, comandas
        /// with TipoServicio 4 count even without a platform. Those fall into a null-platform row,
        /// labelled "(plataforma sin ligar)" and sorted last; the rest are sorted by Total
        /// descending.
        /// </summary>
        internal static string SqlPorPlataforma(bool hayCatalogo, bool hayTipo, string filtro)
        {
            // filtro is appended right after this condition, so every fragment in it must begin
            // with its own AND.
            string flag = hayTipo
                ? "(mc.IdPlataformaDelivery IS NOT NULL OR mc.TipoServicio = 4)"
                : "mc.IdPlataformaDelivery IS NOT NULL";
            // A blank or missing catalog name falls back to "Plataforma " plus the id, e.g. id 2
            // becomes "Plataforma 2".
            string nom = hayCatalogo
                ? "ISNULL(NULLIF(LTRIM(RTRIM(p.Nombre)), N''), N'Plataforma ' + CAST(x.IdPlataforma AS NVARCHAR(20)))"
                : "N'Plataforma ' + CAST(x.IdPlataforma AS NVARCHAR(20))";
            string join = hayCatalogo ? " LEFT JOIN dbo.PlataformasDelivery p ON p.IdPlataforma = x.IdPlataforma" : string.Empty;
            // p.Nombre must be grouped whenever the catalog join is present, because the name
            // expression selects it.
            string grp = hayCatalogo ? ", p.Nombre" : string.Empty;
            return $@"
;WITH c AS (
    SELECT mc.IdComanda, mc.IdPlataformaDelivery AS IdPlataforma, SUM(ISNULL(v.Total, 0)) AS Total
    FROM   dbo.Ventas v
    JOIN   dbo.MaestroComandas mc ON mc.IdComanda = v.IdComanda
    WHERE  v.IdComanda IS NOT NULL AND {flag}{filtro}
    GROUP BY mc.IdComanda, mc.IdPlataformaDelivery)
SELECT x.IdPlataforma,
       CASE WHEN x.IdPlataforma IS NULL THEN N'(plataforma sin ligar)' ELSE {nom} END AS Plataforma,
       COUNT(*) AS Cuentas,
       ISNULL(SUM(x.Total), 0) AS Total
FROM   c x{join}
GROUP BY x.IdPlataforma{grp}
ORDER BY CASE WHEN x.IdPlataforma IS NULL THEN 1 ELSE 0 END, Total DESC";
        }

        /// <summary>
        /// Pagos de las ventas con propina: forma, base de la forma e IdFormaPago del recibo.
        /// </summary>
        internal static string SqlPropinaPorForma(string colMonto, string marca, string filtroPago,
                                                  bool hayCatalogo, string filtro)
        {
            // Without a FormasPago catalog, Forma comes back empty and Leer substitutes "Forma N".
            string nom = hayCatalogo ? "ISNULL(f.Nombre, N'')" : "N''";
            string join = hayCatalogo ? "\nLEFT JOIN dbo.FormasPago f ON f.IdFormaPago = p.IdFormaPago" : string.Empty;
            // The EXISTS keeps every payment of any sale that has at least one nonzero tip,
            // including tip-free payments. This gives PropinaPorForma.Repartir the whole ticket.
            // colMonto and marca are inserted as raw SQL expressions.
            return $@"
SELECT p.IdVenta, p.IdFormaPago, {nom} AS Forma,
       ISNULL({colMonto}, 0) AS Monto, ISNULL(p.Propina, 0) AS Propina, {marca} AS PorForma
FROM   dbo.Pagos p
JOIN   dbo.Ventas v ON v.IdVenta = p.IdVenta{join}
WHERE  EXISTS (SELECT 1 FROM dbo.Pagos px WHERE px.IdVenta = p.IdVenta AND ISNULL(px.Propina, 0) <> 0){filtroPago}{filtro}";
        }

        /// <summary>
        /// Returns null when the module is off, when Ventas is missing, or when neither comandas
        /// nor tips can be read. Sections run in order: accounts per waiter, tips per waiter, tips
        /// per form (only if tips were read and are nonzero), then platforms. All sections share
        /// the same filter fragments and parametros callback.
        /// </summary>
        internal static CorteRestauranteDatos Leer(SqlConnection cnn,
                                                   string filtroVentas, string filtroCaja,
                                                   Action<SqlCommand> parametros)
        {
            if (!ModuloActivo()) return null;
            if (!CierreCajaReport.ObjectIdExiste(cnn, "Ventas")) return null;

            bool hayCatalogo = CierreCajaReport.ColExisteRep(cnn, "Ventas", "IdComanda")
                && CierreCajaReport.ObjectIdExiste(cnn, "MaestroComandas");
            bool hayPropinas = CierreCajaReport.ObjectIdExiste(cnn, "Pagos")
                && CierreCajaReport.ColExisteRep(cnn, "Pagos", "Propina");
            if (!hayCatalogo && !hayPropinas) return null;

            var d = new CorteRestauranteDatos();
            // When the Cancelada column exists, cancelled sales are excluded from every query
            // below.
            string filtMonitor = CierreCajaReport.ColExisteRep(cnn, "Ventas", "Cancelada")
                ? " AND ISNULL(v.Cancelada,0) = 0" : string.Empty;

            bool tieneMesTab = CierreCajaReport.ObjectIdExiste(cnn, "Meseros");
            bool tieneApellidosMeseros = tieneMesTab && CierreCajaReport.ColExisteRep(cnn, "Meseros", "Apellidos");
            // Without a Meseros table, the name is the id as text (waiter 7 becomes "7");
            // ObtenerRenglon keeps it because it is not blank.
            string selNombre = !tieneMesTab
                ? "CAST(x.IdMesero AS NVARCHAR(20))"
                : (tieneApellidosMeseros ? "RTRIM(ISNULL(m.Nombre,'') + ' ' + ISNULL(m.Apellidos,''))" : "ISNULL(m.Nombre,'')");
            string joinMeseros = tieneMesTab ? " LEFT JOIN dbo.Meseros m ON m.IdMesero = x.IdMesero" : string.Empty;
            // The grouping columns mirror the name expression so each SELECT stays valid; both
            // waiter queries share them.
            string grpMeseros = !tieneMesTab ? string.Empty : (tieneApellidosMeseros ? ", m.Nombre, m.Apellidos" : ", m.Nombre");

            // Shared by the accounts and tips reads through ObtenerRenglon, so a waiter found in
            // both ends up in one row with Cobrado and Propina together.
            var porId = new Dictionary<int, CorteRestauranteDatos.RenglonMesero>();
            CorteRestauranteDatos.RenglonMesero sinMesero = null;

            if (hayCatalogo)
            {
                try
                {
                    bool hPers = CierreCajaReport.ColExisteRep(cnn, "MaestroComandas", "NumPersonas");
                    bool hMesa = CierreCajaReport.ColExisteRep(cnn, "MaestroComandas", "IdMesa");
                    bool hMes = CierreCajaReport.ColExisteRep(cnn, "MaestroComandas", "IdMesero");
                    // Missing columns are replaced by constants so the SELECT shape stays the
                    // same: zero persons, and null table or waiter.
                    string selPers = hPers ? "mc.NumPersonas" : "CAST(0 AS INT)";
                    string selMesa = hMesa ? "mc.IdMesa" : "CAST(NULL AS INT)";
                    string selMes = hMes ? "mc.IdMesero" : "CAST(NULL AS INT)";
                    // Only real columns go into GROUP BY; constant substitutes are left out.
                    string grpCte = (hMes ? ", mc.IdMesero" : string.Empty)
                        + (hMesa ? ", mc.IdMesa" : string.Empty)
                        + (hPers ? ", mc.NumPersonas" : string.Empty);

                    // Summing per comanda first counts persons once per comanda. Example: a
                    // comanda with three sales of 100 and NumPersonas 4 yields Total 300 and
                    // Personas 4, not 12 persons.
                    string sqlCta = $@"
;WITH c AS (
    SELECT mc.IdComanda,
           {selMes}   AS IdMesero,
           {selMesa}     AS IdMesa,
           {selPers} AS Personas,
           SUM(ISNULL(v.Total, 0)) AS Total
    FROM   dbo.Ventas v
    JOIN   dbo.MaestroComandas mc ON mc.IdComanda = v.IdComanda
    WHERE  v.IdComanda IS NOT NULL{filtroVentas}{filtMonitor}{filtroCaja}
    GROUP BY mc.IdComanda{grpCte})
SELECT x.IdMesero,
       {selNombre} AS Mesero,
       COUNT(*) AS Cuentas,
       COUNT(DISTINCT x.IdMesa) AS Mesas,
       ISNULL(SUM(x.Personas), 0) AS Comensales,
       ISNULL(SUM(x.Total), 0) AS Total
FROM   c x{joinMeseros}
GROUP BY x.IdMesero{grpMeseros}
ORDER BY Total DESC";

                    using (var cmd = new SqlCommand(sqlCta, cnn))
                    {
                        parametros(cmd);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                // Values are added rather than assigned, so repeated ids from the
                                // reader merge into a single row.
                                var r = ObtenerRenglon(rd["IdMesero"], rd["Mesero"]?.ToString() ?? string.Empty);
                                r.Cuentas += Convert.ToInt32(rd["Cuentas"]);
                                r.Mesas += Convert.ToInt32(rd["Mesas"]);
                                r.Comensales += Convert.ToInt32(rd["Comensales"]);
                                r.Cobrado += Convert.ToDecimal(rd["Total"]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("[CorteRestaurante] cuentas por mesero: " + ex.Message);
                    d.Avisos.Add("Las cuentas por mesero NO se pudieron leer: " + ex.Message);
                }
            }

            if (hayPropinas)
            {
                try
                {
                    // IdMeseroPropina takes precedence when present, with a fallback to the
                    // comanda's waiter when that join exists. Example: a tip with IdMeseroPropina
                    // null on a comanda served by waiter 5 goes to waiter 5.
                    bool hHechoPor = CierreCajaReport.ColExisteRep(cnn, "Pagos", "IdMeseroPropina");
                    // When Tipo exists, only rows typed PAGO count as tips, whatever their case.
                    string filtroPag = CierreCajaReport.ColExisteRep(cnn, "Pagos", "Tipo")
                        ? " AND UPPER(ISNULL(p.Tipo,'')) = 'PAGO'" : string.Empty;
                    // The comanda join is added only when mc.IdMesero exists, because selIdMes
                    // refers to it only in that case.
                    string joinCta = hayCatalogo && CierreCajaReport.ColExisteRep(cnn, "MaestroComandas", "IdMesero")
                        ? " LEFT JOIN dbo.MaestroComandas mc ON mc.IdComanda = v.IdComanda" : string.Empty;
                    string selIdMes = hHechoPor
                        ? (joinCta.Length > 0 ? "ISNULL(p.IdMeseroPropina, mc.IdMesero)" : "p.IdMeseroPropina")
                        : (joinCta.Length > 0 ? "mc.IdMesero" : "CAST(NULL AS INT)");

                    // Ventas is joined because filtroVentas, filtMonitor and filtroCaja reference
                    // alias v.
                    string sqlProp = $@"
;WITH x AS (
    SELECT {selIdMes} AS IdMesero, ISNULL(p.Propina, 0) AS Propina
    FROM   dbo.Pagos p
    JOIN   dbo.Ventas v ON v.IdVenta = p.IdVenta{joinCta}
    WHERE  ISNULL(p.Propina, 0) <> 0{filtroPag}{filtroVentas}{filtMonitor}{filtroCaja})
SELECT x.IdMesero, {selNombre} AS Mesero, SUM(x.Propina) AS Propina
FROM   x{joinMeseros}
GROUP BY x.IdMesero{grpMeseros}";

                    using (var cmd = new SqlCommand(sqlProp, cnn))
                    {
                        parametros(cmd);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                decimal prop = Convert.ToDecimal(rd["Propina"]);
                                var r = ObtenerRenglon(rd["IdMesero"], rd["Mesero"]?.ToString() ?? string.Empty);
                                r.Propina = r.Propina + prop;
                                // TotalPropinas is summed here, not from the waiter rows, and it
                                // gates the per-form section.
                                d.TotalPropinas += prop;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("[CorteRestaurante] propinas: " + ex.Message);
                    // Marking tips unreadable and zeroing the total keeps the per-form section
                    // from running on a failed read.
                    d.PropinaLegible = false;
                    d.TotalPropinas = 0m;
                    d.Avisos.Add("Las PROPINAS no se pudieron leer: " + ex.Message);
                }
            }

            // Lo mismo, partido por FORMA de pago.
            if (hayPropinas && d.PropinaLegible && d.TotalPropinas != 0m)
            {
                try
                {
                    // Amount column fallback order is Monto, then Importe, then a zero constant.
                    string colMonto = CierreCajaReport.ColExisteRep(cnn, "Pagos", "Monto") ? "p.Monto"
                        : CierreCajaReport.ColExisteRep(cnn, "Pagos", "Importe") ? "p.Importe" : "CAST(0 AS DECIMAL(18,2))";
                    // Ausente = recibo anterior: no tenía propina por forma, va a la base.
                    string colMarca = CierreCajaReport.ColExisteRep(cnn, "Pagos", "PropinaPorForma")
                        ? "CAST(ISNULL(p.PropinaPorForma, 0) AS INT)" : "CAST(0 AS INT)";
                    // Unlike the per-waiter tip query, this one also drops EsCobranza payments
                    // when that column exists.
                    string filtroPag = (CierreCajaReport.ColExisteRep(cnn, "Pagos", "Tipo")
                        ? " AND UPPER(ISNULL(p.Tipo,'')) = 'PAGO'" : string.Empty)
                        + (CierreCajaReport.ColExisteRep(cnn, "Pagos", "EsCobranza") ? " AND ISNULL(p.EsCobranza,0) = 0" : string.Empty);
                    bool hForma = CierreCajaReport.ObjectIdExiste(cnn, "FormasPago");
                    string sqlPorForma = SqlPropinaPorForma(colMonto, colMarca, filtroPag, hForma,
                        filtroVentas + filtMonitor + filtroCaja);

                    using (var cmd = new SqlCommand(sqlPorForma, cnn))
                    {
                        parametros(cmd);
                        // porVenta groups payments by sale for Repartir; nombres keeps the last
                        // name seen for each form id.
                        var porVenta = new Dictionary<int, List<IxriZo.Core.Restaurante.PagoTicket>>();
                        var nombres = new Dictionary<int, string>();
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                int idV = Convert.ToInt32(rd["IdVenta"]);
                                int idF = Convert.ToInt32(rd["IdFormaPago"]);
                                string nom = (rd["Forma"]?.ToString() ?? string.Empty).Trim();
                                nombres[idF] = nom.Length > 0 ? nom : $"Forma {idF}";
                                if (!porVenta.TryGetValue(idV, out var lista))
                                    porVenta[idV] = lista = new List<IxriZo.Core.Restaurante.PagoTicket>();
                                // The final flag is true only when PorForma is exactly 1; absent
                                // column or null gives 0, so the payment goes to the base.
                                lista.Add(new IxriZo.Core.Restaurante.PagoTicket(
                                    idF,
                                    Convert.ToDecimal(rd["Monto"]),
                                    Convert.ToDecimal(rd["Propina"]),
                                    FormasPagoFlags.EsCreditoClientes(idF),
                                    Convert.ToInt32(rd["PorForma"]) == 1));
                            }
                        }

                        // cb sums each form's share across all sales. When Repartir marks a sale
                        // as estimated, that sale's whole tip is added to PropinaEstimada.
                        var cb = new Dictionary<int, decimal>();
                        foreach (var venta in porVenta.Values)
                        {
                            var rep = IxriZo.Core.Restaurante.PropinaPorForma.Repartir(venta);
                            foreach (var kv in rep.PorForma)
                                cb[kv.Key] = (cb.TryGetValue(kv.Key, out var prev) ? prev : 0m) + kv.Value;
                            if (rep.Estimada)
                                d.PropinaEstimada += venta.Sum(x => x.Propina);
                        }

                        // Forms that net to zero are dropped; the rest are ordered by amount
                        // descending, with ties broken by form id.
                        d.PropinasPorForma = cb.Where(x => x.Value != 0m)
                            .OrderByDescending(x => x.Value).ThenBy(x => x.Key)
                            .Select(x => new CorteRestauranteDatos.RenglonPropinaForma
                            {
                                IdFormaPago = x.Key,
                                Nombre = nombres[x.Key],
                                Propina = x.Value,
                            })
                            .ToList();
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("[CorteRestaurante] propina por forma: " + ex.Message);
                    // On failure the per-form list and estimate are emptied, so a partial result
                    // is never shown.
                    d.PropinaPorFormaLegible = false;
                    d.PropinasPorForma.Clear();
                    d.PropinaEstimada = 0m;
                    d.Avisos.Add("La propina por forma de pago NO se pudo leer: " + ex.Message);
                }
            }

            // Platforms are read only when comandas carry IdPlataformaDelivery.
            if (hayCatalogo && CierreCajaReport.ColExisteRep(cnn, "MaestroComandas", "IdPlataformaDelivery"))
            {
                try
                {
                    bool hayPd = CierreCajaReport.ObjectIdExiste(cnn, "PlataformasDelivery");
                    bool hayTipo = CierreCajaReport.ColExisteRep(cnn, "MaestroComandas", "TipoServicio");
                    string sqlPd = SqlPorPlataforma(hayPd, hayTipo, filtroVentas + filtMonitor + filtroCaja);
                    using (var cmd = new SqlCommand(sqlPd, cnn))
                    {
                        parametros(cmd);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                                d.Plataformas.Add(new CorteRestauranteDatos.RenglonPlataforma
                                {
                                    IdPlataforma = rd["IdPlataforma"] == DBNull.Value
                                        ? (int?)null : Convert.ToInt32(rd["IdPlataforma"]),
                                    Nombre = rd["Plataforma"]?.ToString() ?? string.Empty,
                                    Cuentas = Convert.ToInt32(rd["Cuentas"]),
                                    Cobrado = Convert.ToDecimal(rd["Total"]),
                                });
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("[CorteRestaurante] por plataforma: " + ex.Message);
                    d.Avisos.Add("Lo cobrado por plataforma NO se pudo leer: " + ex.Message);
                }
            }

            // Named waiters are ordered by cobrado, then tip, then name; the "(sin mesero)" row is
            // always appended last, whatever its amounts.
            d.Meseros = porId.Values
                .OrderByDescending(r => r.Cobrado).ThenByDescending(r => r.Propina).ThenBy(r => r.Nombre)
                .ToList();
            if (sinMesero != null)
                d.Meseros.Add(sinMesero);

            // Account, diner and cobrado totals come from the waiter rows; tips were already
            // totalled during the tips read.
            foreach (var m in d.Meseros)
            {
                d.TotalCuentas += m.Cuentas;
                d.TotalComensales += m.Comensales;
                d.TotalCobrado += m.Cobrado;
            }
            // Returns null when TieneAlgo is false.
            return d.TieneAlgo ? d : null;

            // Local function that captures porId and sinMesero. A null id maps to one shared "(sin
            // mesero)" row; any other id gets a single row. A blank name becomes "Mesero N", e.g.
            // "Mesero 3". A later non-blank name replaces a blank name or one starting with
            // "Mesero ".
            CorteRestauranteDatos.RenglonMesero ObtenerRenglon(object idObj, string nom)
            {
                if (idObj == null || idObj == DBNull.Value)
                {
                    if (sinMesero == null)
                        sinMesero = new CorteRestauranteDatos.RenglonMesero
                        {
                            IdMesero = null,
                            Nombre = "(sin mesero)",
                        };
                    return sinMesero;
                }
                int id = Convert.ToInt32(idObj);
                if (!porId.TryGetValue(id, out var r))
                {
                    r = new CorteRestauranteDatos.RenglonMesero
                    {
                        IdMesero = id,
                        Nombre = string.IsNullOrWhiteSpace(nom) ? $"Mesero {id}" : nom.Trim(),
                    };
                    porId[id] = r;
                }
                else if ((string.IsNullOrWhiteSpace(r.Nombre) || r.Nombre.StartsWith("Mesero ", StringComparison.Ordinal))
                         && !string.IsNullOrWhiteSpace(nom))
                    r.Nombre = nom.Trim();
                return r;
            }
        }
    }
}
