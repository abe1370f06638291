/*
 * Gathers the data for the cash-closing report: cash movements per payment form, change handed out
 * in sales, a VAT breakdown by rate, and SQL fragments for the per-payment-form collections block.
 * Every query adapts to the database it meets: `ColExisteRep` and the other probes check which
 * tables and columns exist, and the SQL text is assembled from that. Movements come from the
 * `movimientos_caja` ledger, scoped by opening id (resolved by `ResolverAperturaId` when not
 * given) or by date range, fall back to the legacy `MovimientosCaja` mirror, and are grouped by
 * form into a `DataTable`. `FiltroCaja` and `AddParamsCaja` work as a pair: the filter text must
 * already be in the command before the parameters are added. Failures are logged, returned as
 * defaults or collected as warnings, and are not thrown to the caller.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using DevExpress.XtraReports.UI;

namespace IxriZo.Cajas
{
    public sealed partial class CierreCajaReport : XtraReport
    {
        /// <summary>
        /// Returns one row per payment form with that form's withdrawals, increments, collections,
        /// advances, wallet, transfers and returns. On any exception it logs the error, sets
        /// `noSePudoLeer` and returns the table as it stands, which may be empty or only partly
        /// filled.
        /// </summary>
        private static System.Data.DataTable ObtenerMovimientosPorFormaDelCierre(DateTime desde, DateTime hasta, int? idCaja, int? idTienda, int? aperturaId, out bool noSePudoLeer)
        {
            // Cleared first so that callers read false whenever the try block completes.
            noSePudoLeer = false;
            // The column layout is defined before any database access, so callers get the same
            // columns even when the read fails.
            var dt = new System.Data.DataTable();
            dt.Columns.Add("FormaPago", typeof(string));
            dt.Columns.Add("Retiros", typeof(decimal));
            dt.Columns.Add("Incrementos", typeof(decimal));
            dt.Columns.Add("Cobranza", typeof(decimal));
            dt.Columns.Add("Anticipos", typeof(decimal));
            dt.Columns.Add("Monedero", typeof(decimal));
            dt.Columns.Add("TraspasosEnviados", typeof(decimal));
            dt.Columns.Add("TraspasosRecibidos", typeof(decimal));
            dt.Columns.Add("Devuelto", typeof(decimal));
            dt.Columns.Add("EsEfectivo", typeof(bool));

            try
            {
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ObtenerMovimientosPorFormaDelCierre"))
                {
                    var lista = new List<CorteCajaCalculo.MovtoCaja>();

                    // When the ledger table is absent the list stays empty, and the legacy
                    // fallback below becomes the only source.
                    if (ObjectIdExiste(cnn, "movimientos_caja"))
                    {
                        ColExisteRep(cnn, "movimientos_caja", "id_forma_pago");
                        bool tieneApertura = ColExisteRep(cnn, "movimientos_caja", "apertura_id");
                        bool tieneIdCaja = ColExisteRep(cnn, "movimientos_caja", "id_caja");
                        bool tieneIdTienda = ColExisteRep(cnn, "movimientos_caja", "id_tienda");
                        bool tieneOrigen = ColExisteRep(cnn, "movimientos_caja", "origen_documento");
                        ColExisteRep(cnn, "movimientos_caja", "motivo");
                        bool tieneEsCobranza = ColExisteRep(cnn, "movimientos_caja", "es_cobranza");

                        // Mismo criterio que GenerarCorteCaja: reconciliar por APERTURA, no por rango de fechas.
                        int? idAp = !(aperturaId.HasValue && tieneApertura) ? (!tieneApertura ? (int?)null : ResolverAperturaId(cnn, desde, idCaja, idTienda)) : aperturaId;
                        // When the ledger has `apertura_id`, `idAp` is the caller's `aperturaId`,
                        // or, if none was given, the opening resolved from `desde`. Without that
                        // column `idAp` is null, and so is a resolution that finds nothing; either
                        // way the date-range branch applies.
                        string filtroAp;
                        string filtroRango;
                        // An opening id scopes the rows by itself, so neither a date range nor a
                        // caja/tienda filter is added.
                        if (idAp.HasValue)
                        {
                            filtroAp    = " AND mc.AperturaId = @AperturaIdM";
                            filtroRango = "";
                        }
                        else
                        {
                            filtroAp    = "";
                            filtroRango = " AND mc.Fecha BETWEEN @d AND @h";
                            // Only one scope is applied, with caja taking precedence over tienda.
                            // The parameter block below mirrors exactly this choice.
                            if (idCaja.HasValue && tieneIdCaja)      filtroAp += " AND mc.IdCaja = @IdCajaM";
                            else if (idTienda.HasValue && tieneIdTienda) filtroAp += " AND mc.IdTienda = @IdTiendaM";
                        }

                        // Appends the exclusion of Z-cut withdrawals. The origin expression is
                        // passed only when the ledger has `origen_documento`.
                        string filtroNeutroM = CajaService.ExcluirRetiroCorteZ("mc.Motivo", tieneOrigen ? "mc.Origen" : null);

                        bool usarMovLibro = FuenteLibroCaja.Disponible(cnn, null);
                        bool tieneEsAnticipo = ColExisteRep(cnn, "movimientos_caja", "es_anticipo");
                        bool tieneEsMonedero = ColExisteRep(cnn, "movimientos_caja", "es_monedero");
                        // The outer SELECT and the filters use `mc.IdFormaPago`, `mc.AperturaId`,
                        // `mc.Fecha` and similar names, so the subquery built here must expose
                        // those names under the alias `mc`.
                        string subMovLibroM = FuenteLibroCaja.Subconsulta("mc", usarMovLibro, tieneOrigen, tieneEsCobranza, tieneIdCaja, tieneIdTienda, tieneEsAnticipo, tieneEsMonedero);

                        using (var cmd = new SqlCommand($@"
SELECT IdFormaPago = mc.IdFormaPago,
       Motivo      = mc.Motivo,
       Origen      = mc.Origen,
       EsCobranza  = mc.EsCobranza,
       EsAnticipo  = mc.EsAnticipo,
       EsMonedero  = mc.EsMonedero,
       Tipo        = mc.Tipo,
       Monto       = mc.Monto
FROM {subMovLibroM}
WHERE mc.Tipo IN ('Retiro','Incremento','Devuelto'){filtroNeutroM}{filtroRango}{filtroAp}", cnn) { CommandTimeout = 30 })
                        {
                            // The parameters must follow the same branches as the filter text
                            // above; a placeholder without a matching parameter makes SQL Server
                            // reject the command.
                            if (idAp.HasValue)
                            {
                                cmd.Parameters.AddWithValue("@AperturaIdM", idAp.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@d", desde);
                                cmd.Parameters.AddWithValue("@h", hasta);
                                if (idCaja.HasValue && tieneIdCaja)          cmd.Parameters.AddWithValue("@IdCajaM", idCaja.Value);
                                else if (idTienda.HasValue && tieneIdTienda) cmd.Parameters.AddWithValue("@IdTiendaM", idTienda.Value);
                            }
                            var tabla = new System.Data.DataTable();
                            new SqlDataAdapter(cmd).Fill(tabla);
                            // Rows are converted into `MovtoCaja` items, and those items are what
                            // the grouping step consumes.
                            lista.AddRange(CajaService.MovimientosDesdeFilas(tabla));
                        }
                    }

                    // Captured before the legacy fallback runs, so it records whether the ledger
                    // alone produced rows.
                    bool tieneMov = lista.Count > 0;
                    // The type is trimmed and compared case-insensitively, so values such as "
                    // devuelto " also count.
                    bool tieneDevuelto = System.Linq.Enumerable.Any(lista, m =>
                        string.Equals((m.Tipo ?? string.Empty).Trim(), "Devuelto", StringComparison.OrdinalIgnoreCase));
                    // Un libro de la línea nueva puede traer SÓLO las retiradas/incrementos ya saldadas y aun así
                    // quedar no vacío: sin volver al espejo legado una devolución todavía abierta no aparecía.
                    if (lista.Count == 0 || !tieneDevuelto)
                    {
                        // If the ledger was empty, all three types are read from the legacy
                        // mirror. If it had rows but no return, only returns are read, which
                        // avoids counting its withdrawals twice. For example, a ledger with two
                        // `Retiro` rows and no `Devuelto` gives `soloDevueltos: true`.
                        if (ObjectIdExiste(cnn, "MovimientosCaja"))
                        {
                            // The legacy read is always by date range and caja/tienda, never by
                            // opening id.
                            lista.AddRange(LeerMovimientosLegado(cnn, desde, hasta, idCaja, idTienda, soloDevueltos: tieneMov));
                        }
                    }

                    // The catalog lets `AgruparPorForma` attach each movement to its form's name
                    // and cash flag.
                    var cat = CajaService.ObtenerCatalogoFormasPago(cnn, null);
                    foreach (var m in CorteCajaCalculo.AgruparPorForma(lista, cat))
                    {
                        var row = dt.NewRow();
                        row["FormaPago"]          = m.Forma;
                        row["Retiros"]            = m.Retiros;
                        row["Incrementos"]        = m.Incrementos;
                        row["Cobranza"]           = m.Cobranza;
                        row["Anticipos"]          = m.Anticipos;
                        row["Monedero"]           = m.Monedero;
                        row["TraspasosEnviados"]  = m.TraspasosEnviados;
                        row["TraspasosRecibidos"] = m.TraspasosRecibidos;
                        row["Devuelto"]           = m.Devuelto;
                        row["EsEfectivo"]         = m.EsEfectivo;
                        dt.Rows.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error("[CierreCajaReport.MovtosFP] los movimientos del turno no se pudieron leer", ex);
                noSePudoLeer = true;
            }
            return dt;
        }

        /// <summary>
        /// Lee del espejo legado <c>MovimientosCaja</c> los movimientos del rango CON LA FORMA DE PAGO
        /// (`IdFormaPago`) cuando la columna existe; con <paramref name="soloDevueltos"/> sólo las devoluciones.
        /// </summary>
        private static List<CorteCajaCalculo.MovtoCaja> LeerMovimientosLegado(SqlConnection cnn, DateTime desde, DateTime hasta, int? idCaja, int? idTienda, bool soloDevueltos)
        {
            // Rows are added only after the query completes, so any failure logs a warning and
            // returns an empty list.
            var r = new List<CorteCajaCalculo.MovtoCaja>();
            try
            {
                bool tieneIdFormaPago = ColExisteRep(cnn, "MovimientosCaja", "IdFormaPago");
                // Unlike the ledger branch, this filter can apply caja and tienda together when
                // both columns exist.
                string filtroCaja = FiltroCaja(cnn, "MovimientosCaja", "m", idCaja, idTienda);
                // The motive column is chosen in the order `Concepto`, `Motivo`, `Observaciones`.
                // A typed NULL is used when none exists, so the result keeps a `Motivo` column and
                // the Z-cut exclusion still has an expression to test.
                string colMotivoLegado = ColExisteRep(cnn, "MovimientosCaja", "Concepto")  ? "m.Concepto"
                                      : ColExisteRep(cnn, "MovimientosCaja", "Motivo")    ? "m.Motivo"
                                      : ColExisteRep(cnn, "MovimientosCaja", "Observaciones") ? "m.Observaciones"
                                      : "CAST(NULL AS nvarchar(400))";
                string tiposPedidos = soloDevueltos
                    ? "('Devuelto')"
                    : "('Retiro','Incremento','Devuelto')";

                using (var cmd = new SqlCommand($@"
SELECT IdFormaPago = {(tieneIdFormaPago ? "m.IdFormaPago" : "CAST(NULL AS INT)")},
       Motivo      = {colMotivoLegado},
       Origen      = CAST(NULL AS nvarchar(50)),
       Tipo        = m.Tipo,
       Monto       = m.Monto
FROM dbo.MovimientosCaja m
WHERE m.Fecha BETWEEN @d AND @h
  AND m.Tipo IN {tiposPedidos}
  {CajaService.ExcluirRetiroCorteZ(colMotivoLegado, null)}{filtroCaja}", cnn) { CommandTimeout = 30 })
                {
                    cmd.Parameters.AddWithValue("@d", desde);
                    cmd.Parameters.AddWithValue("@h", hasta);
                    // Adds `@IdCajaF` and `@IdTiendaF` only for the placeholders that `filtroCaja`
                    // actually wrote.
                    AddParamsCaja(cmd, idCaja, idTienda);
                    var tabla = new System.Data.DataTable();
                    new SqlDataAdapter(cmd).Fill(tabla);
                    r.AddRange(CajaService.MovimientosDesdeFilas(tabla));
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[CierreCajaReport.MovtosLegado] el espejo legado no se pudo leer: " + ex.Message);
            }
            return r;
        }

        /// <summary>
        /// Resuelve el <c>IdCorteCaja</c> de la APERTURA documentada por <paramref name="fechaApertura"/> para la caja.
        ///
        /// <para>Se busca por el reconstruido de <c>Fecha + HoraInicio</c> y, cuando la columna existe, también
        /// por <c>FechaAperturaReal</c>. Si hay varias coincidencias se toma la de mayor <c>IdCorteCaja</c>.</para>
        /// </summary>
        private static int? ResolverAperturaId(SqlConnection cnn, DateTime fechaApertura, int? idCaja, int? idTienda)
        {
            // Returns null when `CorteCaja` is missing, when nothing matches or when the query
            // fails; the caller then falls back to a date range.
            try
            {
                if (!ObjectIdExiste(cnn, "CorteCaja")) return null;
                bool tieneIdCaja = ColExisteRep(cnn, "CorteCaja", "IdCaja");
                string filtroCaja = "";
                if (idCaja.HasValue && tieneIdCaja)      filtroCaja = " AND IdCaja = @IdCajaA";
                else if (idTienda.HasValue)              filtroCaja = " AND IdTienda = @IdTiendaA";
                // The opening moment is rebuilt as `Fecha` plus `HoraInicio`, with a NULL time
                // read as midnight. The match is exact equality, so `fechaApertura` must equal the
                // stored moment to the same precision, or equal `FechaAperturaReal` when that
                // column exists.
                string condFecha = ColExisteRep(cnn, "CorteCaja", "FechaAperturaReal")
                    ? "(CAST(Fecha AS datetime) + CAST(ISNULL(HoraInicio, CAST('00:00:00' AS TIME)) AS datetime) = @FechaAp OR FechaAperturaReal = @FechaAp)"
                    : "CAST(Fecha AS datetime) + CAST(ISNULL(HoraInicio, CAST('00:00:00' AS TIME)) AS datetime) = @FechaAp";
                // If several openings match, `TOP 1` with descending order returns the highest
                // `IdCorteCaja`.
                using (var cmd = new SqlCommand($@"
SELECT TOP 1 IdCorteCaja
FROM CorteCaja
WHERE {condFecha}{filtroCaja}
ORDER BY IdCorteCaja DESC", cnn) { CommandTimeout = 15 })
                {
                    cmd.Parameters.AddWithValue("@FechaAp", fechaApertura);
                    if (idCaja.HasValue && tieneIdCaja) cmd.Parameters.AddWithValue("@IdCajaA", idCaja.Value);
                    else if (idTienda.HasValue)         cmd.Parameters.AddWithValue("@IdTiendaA", idTienda.Value);
                    object val = cmd.ExecuteScalar();
                    return (val != null && val != DBNull.Value) ? (int?)Convert.ToInt32(val) : null;
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CierreCajaReport.ResolverAperturaId] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sums the absolute value of `CAMBIO` payments on non-cancelled sales within the period.
        /// `ABS` counts change stored as a negative amount as positive. It returns 0 when nothing
        /// matches or on any error.
        /// </summary>
        private decimal ObtenerCambioPeriodo(DateTime desde, DateTime hasta, int? idCaja = null, int? idTienda = null)
        {
            try
            {
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ObtenerCambioPeriodo"))
                {
                    bool pagosConFecha = ColExisteRep(cnn, "Pagos", "Fecha");
                    // With folios (`HayFolios`), the period comes from the sales-period filter
                    // plus the closing cap. Without them it uses `Pagos.Fecha` when that column
                    // exists, otherwise `Ventas.Fecha`.
                    string filtroMov = HayFolios
                        ? FiltroPeriodoVentas(ColExisteRep(cnn, "Ventas", "Hora"), "v") + TopeDelCierre(pagosConFecha, desde, hasta)
                        : pagosConFecha
                            ? " AND " + FiltroFechaTabla(cnn, "Pagos", "Fecha", "p")
                            : " AND " + FiltroFechaTabla(cnn, "Ventas", "Fecha", "v");
                    string filtroCaja = FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda);

                    using (var cmd = new SqlCommand($@"
SELECT ISNULL(SUM(ABS(p.Monto)),0)
FROM Pagos p
INNER JOIN Ventas v ON v.IdVenta = p.IdVenta
WHERE UPPER(ISNULL(p.Tipo,'')) = 'CAMBIO'
  AND ISNULL(v.Cancelada,0) = 0
  {filtroMov}" + filtroCaja, cnn) { CommandTimeout = 30 })
                    {
                        // `@Desde` and `@Hasta` are always added because both date-filter branches
                        // reference them; the folio parameters are added only when folios are
                        // used.
                        cmd.Parameters.AddWithValue("@Desde", desde);
                        cmd.Parameters.AddWithValue("@Hasta", hasta);
                        if (HayFolios) AddParamsPeriodo(cmd, desde, hasta);
                        AddParamsCaja(cmd, idCaja, idTienda);
                        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
                    }
                }
            }
            catch { return 0m; }
        }

        /// <summary>Indica si una columna de fecha es `DATE` puro (no lleva parte horaria propia).</summary>
        private static bool EsColumnaSoloFecha(SqlConnection cnn, string tabla, string columna)
        {
            // Returns true only for the SQL type `date`. A missing column gives a NULL type name,
            // and `as string` turns that into false, as does any error.
            try
            {
                using (var cmd = new SqlCommand(@"
SELECT TYPE_NAME(c.system_type_id)
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(@t) AND c.name = @c", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return string.Equals(cmd.ExecuteScalar() as string, "date", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Filtro por fecha de UNA tabla, resolviendo si la columna guarda datetime o date,
        /// y si la hora vive aparte ("Fecha" + "Hora").
        /// </summary>
        private static string FiltroFechaTabla(SqlConnection cnn, string tabla, string campoFecha, string alias)
        {
            // Three cases. A datetime column gets an inclusive comparison; a date column without
            // `Hora` gets a date-only comparison; a date column with `Hora` combines the two. In
            // the last case, with `@Desde` on day D at 08:00, a row qualifies if it is after D, or
            // on D with `Hora` at 08:00 or later. A NULL `Hora` reads as 00:00 on the first day
            // and 23:59:59 on the last, so it is kept only when the range covers that whole
            // boundary day.
            string p = string.IsNullOrEmpty(alias) ? string.Empty : alias + ".";
            if (!EsColumnaSoloFecha(cnn, tabla, campoFecha))
                return $"{p}[{campoFecha}] >= @Desde AND {p}[{campoFecha}] <= @Hasta";
            if (!ColExisteRep(cnn, tabla, "Hora"))
                return p + "[" + campoFecha + "] BETWEEN CAST(@Desde AS date) AND CAST(@Hasta AS date)";
            return $"({p}[{campoFecha}] > CAST(@Desde AS date) OR ({p}[{campoFecha}] = CAST(@Desde AS date) AND ISNULL({p}[Hora], CAST('00:00:00' AS time)) >= CAST(@Desde AS time)))\r\n  AND ({p}[{campoFecha}] < CAST(@Hasta AS date) OR ({p}[{campoFecha}] = CAST(@Hasta AS date) AND ISNULL({p}[Hora], CAST('23:59:59' AS time)) <= CAST(@Hasta AS time)))";
        }

        /// <summary>
        /// `COL_LENGTH` is NULL when either the table or the column is missing, and the name is
        /// prefixed with `dbo.`. Any error also returns false, so a failed probe reads as "column
        /// absent".
        /// </summary>
        internal static bool ColExisteRep(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using (var cmd = new SqlCommand(@"SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Lee el id de alcance de la fila del reporte; <c>null</c> si falta o no es positivo.</summary>
        internal static int? LeerIdScope(System.Data.DataRow row, string col)
        {
            // Examples: 0 or -3 give null; a value that `Convert.ToInt32` cannot parse throws and
            // also gives null.
            if (row == null || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value)
                return null;
            try
            {
                int v = Convert.ToInt32(row[col]);
                return v > 0 ? (int?)v : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Predicado de alcance acotado a columnas existentes; sin alcance = vista global, vacío.</summary>
        internal static string FiltroCaja(SqlConnection cnn, string tabla, string alias, int? idCaja, int? idTienda)
        {
            // Both conditions can apply at once. The placeholder names `@IdCajaF` and `@IdTiendaF`
            // are what `AddParamsCaja` looks for. With no scope the result is an empty string,
            // which means a global view.
            string p = string.IsNullOrEmpty(alias) ? string.Empty : alias + ".";
            string f = string.Empty;
            if (idCaja.HasValue && ColExisteRep(cnn, tabla, "IdCaja"))
                f += " AND " + p + "IdCaja = @IdCajaF";
            if (idTienda.HasValue && ColExisteRep(cnn, tabla, "IdTienda"))
                f += " AND " + p + "IdTienda = @IdTiendaF";
            return f;
        }

        /// <summary>
        /// Adds a parameter only when its placeholder appears in the command text (ordinal search).
        /// On a command without the filter it adds nothing, so it must run after the command text
        /// is complete.
        /// </summary>
        internal static void AddParamsCaja(SqlCommand cmd, int? idCaja, int? idTienda)
        {
            if (idCaja.HasValue && cmd.CommandText.IndexOf("@IdCajaF", StringComparison.Ordinal) >= 0)
                cmd.Parameters.AddWithValue("@IdCajaF", idCaja.Value);
            if (idTienda.HasValue && cmd.CommandText.IndexOf("@IdTiendaF", StringComparison.Ordinal) >= 0)
                cmd.Parameters.AddWithValue("@IdTiendaF", idTienda.Value);
        }

        /// <summary>
        /// `OBJECT_ID` with type `'U'` matches only user tables in `dbo`, so a view of the same
        /// name returns false; errors also return false.
        /// </summary>
        private static bool ExisteTablaRep(SqlConnection cnn, string tabla)
        {
            try
            {
                using (var cmd = new SqlCommand(@"SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Desglose de IVA vendido y devuelto por tasa del período.</summary>
        private DesgloseIva ObtenerDesgloseIva(DateTime desde, DateTime hasta, int? idCaja = null, int? idTienda = null)
        {
            // El IVA se lee por RENGLÓN (DetalleVentas.IVA / .Subtotal), nunca por el agregado de Ventas,
            // con el mismo alcance de caja/tienda que las secciones de dinero.
            var d = new DesgloseIva();
            // Never throws: every problem becomes a message in `Avisos`. Sold amounts are read
            // first, then returns are subtracted per rate; the returns step is skipped, with a
            // warning, when `movimientos_inventario` is missing or its query fails.
            try
            {
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ObtenerDesgloseIva"))
                {
                    string filtroCaja = FiltroCaja(cnn, "Ventas", "v", idCaja, idTienda);
                    bool tieneTasaLinea = ColExisteRep(cnn, "DetalleVentas", "TasaIvaLinea");
                    // Without a per-line rate column the rate is a typed NULL, and every line
                    // lands in one row with `Tasa` null.
                    string exprTasa = tieneTasaLinea ? "dv.TasaIvaLinea" : "CAST(NULL AS decimal(5,2))";
                    // SQL Server refuses to group or order by a constant: without the column, the single
                    // "no rate" row comes from the aggregate alone.
                    string agruparTasa = tieneTasaLinea ? "GROUP BY dv.TasaIvaLinea" : "HAVING COUNT(*) > 0";

                    // The line base is `Subtotal`, or `Total` minus `IVA` when `Subtotal` is NULL.
                    // For example, Subtotal NULL, Total 116 and IVA 16 give a base of 100.
                    string exprBaseL = "ISNULL(dv.Subtotal, ISNULL(dv.Total,0) - ISNULL(dv.IVA,0))";
                    // La cancelada se FILTRA en el WHERE.
                    using (var cmd = new SqlCommand($@"
SELECT Tasa = {exprTasa},
       BaseVta = ISNULL(SUM({exprBaseL}), 0),
       IvaVta  = ISNULL(SUM(ISNULL(dv.IVA,0)), 0)
FROM Ventas v
INNER JOIN DetalleVentas dv ON dv.IdVenta = v.IdVenta
WHERE ISNULL(v.Cancelada, 0) = 0{FiltroPeriodoVentas(ColExisteRep(cnn, "Ventas", "Hora"), "v")}{filtroCaja}
{agruparTasa}
{(tieneTasaLinea ? "ORDER BY dv.TasaIvaLinea" : string.Empty)}", cnn))
                    {
                        // `AddParamsPeriodo` supplies the parameters that the sales-period filter
                        // references.
                        AddParamsPeriodo(cmd, desde, hasta);
                        AddParamsCaja(cmd, idCaja, idTienda);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                d.Renglones.Add(new RenglonIva
                                {
                                    Tasa        = rd["Tasa"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(rd["Tasa"]),
                                    BaseVendida = rd["BaseVta"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["BaseVta"]),
                                    IvaVendido  = rd["IvaVta"]  == DBNull.Value ? 0m : Convert.ToDecimal(rd["IvaVta"])
                                });
                            }
                        }
                    }
                    if (!tieneTasaLinea)
                        d.Avisos.Add("Esta base no registra la tasa por renglón: el IVA no se puede desglosar por tasa.");

                    if (!ExisteTablaRep(cnn, "movimientos_inventario"))
                    {
                        d.Avisos.Add("No se pudieron descontar las devoluciones (falta movimientos_inventario): el IVA de abajo es el COBRADO, sin restarlas.");
                        // This early return skips the final sort, so the rows keep the order the
                        // SQL produced.
                        return d;
                    }
                    // Se DESCUENTAN por renglón de venta devuelto; no se filtra por `v.Cancelada`.
                    string sqlDev = $@"
SELECT Tasa = {exprTasa},
       BaseDev = ISNULL(SUM({exprBaseL} * (mi.cantidad / NULLIF(dv.Cantidad, 0))), 0),
       IvaDev  = ISNULL(SUM(ISNULL(dv.IVA,0) * (mi.cantidad / NULLIF(dv.Cantidad, 0))), 0)
FROM dbo.movimientos_inventario mi
INNER JOIN DetalleVentas dv ON dv.IdVenta = mi.id_documento AND dv.IdArticulo = mi.id_articulo
INNER JOIN Ventas v         ON v.IdVenta  = dv.IdVenta
WHERE mi.tipo_movimiento = 'D'
  AND ISNULL(mi.origen_documento,'') = 'Devolucion'
  AND mi.fecha BETWEEN @desde AND @hasta{CorteAgrupadorSql.FiltroCajaLibro(cnn, "mi", idCaja, idTienda)}
  AND ISNULL(dv.Cantidad, 0) <> 0
{agruparTasa}";
                    // Each returned quantity is prorated over its sale line: line base and VAT
                    // times returned units divided by line units. A line with quantity 4, base 200
                    // and VAT 32, returning 1 unit, subtracts base 50 and VAT 8. The `<> 0` and
                    // `NULLIF` guards keep zero-quantity lines out of the division.
                    try
                    {
                        using (var cmd = new SqlCommand(sqlDev, cnn) { CommandTimeout = 60 })
                        {
                            cmd.Parameters.AddWithValue("@desde", desde);
                            cmd.Parameters.AddWithValue("@hasta", hasta);
                            AddParamsCaja(cmd, idCaja, idTienda);
                            using (var rd = cmd.ExecuteReader())
                            {
                                while (rd.Read())
                                {
                                    decimal? tasa = rd["Tasa"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(rd["Tasa"]);
                                    decimal baseD = rd["BaseDev"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["BaseDev"]);
                                    decimal ivaD  = rd["IvaDev"]  == DBNull.Value ? 0m : Convert.ToDecimal(rd["IvaDev"]);
                                    // Rows with nothing returned are skipped, so `HayDevoluciones`
                                    // stays false when no amount is subtracted.
                                    if (baseD == 0m && ivaD == 0m) continue;
                                    d.HayDevoluciones = true;
                                    // Si la venta no tuvo renglón con esa tasa (poco frecuente), la devolución
                                    // igual se muestra como un renglón propio para no perderla en el desglose.
                                    var r = d.Renglones.FirstOrDefault(x => x.Tasa == tasa);
                                    // The lookup matches null to null, so returns without a rate
                                    // merge into the "no rate" row.
                                    if (r == null) { r = new RenglonIva { Tasa = tasa }; d.Renglones.Add(r); }
                                    r.BaseDevuelta += baseD;
                                    r.IvaDevuelto  += ivaD;
                                }
                            }
                        }
                    }
                    catch (Exception exD)
                    {
                        // The sold rows already read are kept; only the first line of the error
                        // message goes into the warning.
                        d.Avisos.Add("No se pudieron descontar las devoluciones (" + exD.Message.Split('\n')[0] + "): el IVA de abajo es el COBRADO, sin restarlas.");
                    }
                    // Orden explícito: tasas conocidas de menor a mayor y "sin tasa" al final.
                    d.Renglones = d.Renglones
                        .OrderBy(x => x.Tasa == null ? 1 : 0)
                        .ThenBy(x => x.Tasa ?? 0m)
                        .ToList();
                    return d;
                }
            }
            catch (Exception ex)
            {
                // Any rows added before the failure stay in `d` next to the warning.
                d.Avisos.Add("No se pudo calcular el desglose de IVA: " + ex.Message.Split('\n')[0]);
                return d;
            }
        }

        /// <summary>
        /// Sondeo del esquema de Pagos para CobranzaPorFormaPago.
        /// </summary>
        internal static EsquemaFormaPagoDoc SondearFormaPagoDoc(SqlConnection cnn)
        {
            // The argument order must match the `EsquemaFormaPagoDoc` constructor. The tenth
            // argument is true only when `movimientos_caja` has all three of `id_documento`,
            // `origen_documento` and `id_forma_pago`.
            return new EsquemaFormaPagoDoc(
                ColExisteRep(cnn, "Pagos", "Monto"),
                ColExisteRep(cnn, "Pagos", "Importe"),
                ColExisteRep(cnn, "Pagos", "Tipo"),
                ColExisteRep(cnn, "Pagos", "Fecha"),
                ColExisteRep(cnn, "Pagos", "IdPago"),
                ColExisteRep(cnn, "Pagos", "EsCobranza"),
                ColExisteRep(cnn, "Ventas", "Cancelada"),
                ColExisteRep(cnn, "FormasPago", "Clave"),
                ColExisteRep(cnn, "movimientos_inventario", "id_documento"),
                ColExisteRep(cnn, "movimientos_caja", "id_documento") &&
                ColExisteRep(cnn, "movimientos_caja", "origen_documento") &&
                ColExisteRep(cnn, "movimientos_caja", "id_forma_pago"),
                ColExisteRep(cnn, "movimientos_caja", "id_caja"));
        }

        /// <summary>
        /// Cláusula de tope de Pagos en el bloque por forma de pago
        /// (CobranzaPorFormaPago). Con folios se usa el tope del cierre; sin folios,
        /// fecha del pago (o de la venta si el pago no la trae), y en bases sin fecha
        /// en Pagos no se agrega tope.
        /// </summary>
        internal static string TopePagosFormaPagoDoc(bool porFolio, bool pagosTieneFecha, DateTime desde, DateTime hasta)
        {
            // Without folios, the payment date is used, falling back to the sale date when the
            // payment has none. A database whose `Pagos` has no `Fecha` gets no cap; with folios,
            // the closing's own cap applies.
            if (!porFolio)
                return pagosTieneFecha
                    ? " AND ISNULL(p.Fecha, v.Fecha) BETWEEN @Desde AND @Hasta"
                    : string.Empty;
            return TopeDelCierre(pagosTieneFecha, desde, hasta);
        }

        /// <summary>
        /// SQL del bloque por forma de pago, con variantes según las columnas
        /// disponibles en Pagos y Ventas.
        /// </summary>
        internal static string SqlCobrosFormaPagoDoc(EsquemaFormaPagoDoc e,
            string filtroVentas, string filtroCaja, string topePagos)
        {
            // A NULL type counts as `Pago`; rows flagged as collections are left out, and so are
            // cancelled sales, each only when the column exists.
            string soloPagos = e.PagosTipo      ? " AND ISNULL(p.Tipo, 'Pago') = 'Pago'" : string.Empty;
            string sinExtra  = e.PagosEsCobranza? " AND ISNULL(p.EsCobranza, 0) = 0"     : string.Empty;
            string soloVivas = e.VentasCancelada? " AND ISNULL(v.Cancelada, 0) = 0"      : string.Empty;
            // The tie-break within a sale prefers `IdPago`, then `Fecha`, then `IdFormaPago`, so
            // the order within each sale is as stable as the schema allows.
            string orden     = e.PagosIdPago ? "p.IdPago" : e.PagosFecha ? "p.Fecha" : "p.IdFormaPago";

            // Keeps only positive amounts with a payment form and orders by sale, so each sale's
            // payments come out together. `filtroVentas`, `filtroCaja` and `topePagos` must each
            // be empty or begin with " AND".
            return $@"
SELECT p.IdVenta, p.IdFormaPago, Monto = {e.ExprMonto}
FROM dbo.Pagos p
INNER JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta
WHERE p.IdFormaPago IS NOT NULL AND {e.ExprMonto} > 0{soloPagos}{sinExtra}{soloVivas}{filtroVentas}{filtroCaja}{topePagos}
ORDER BY p.IdVenta, {orden}";
        }

    }
}
