/*
 * Computes cash-close figures for a store and register (ticket counts, cancellation rate, peak
 * hour, leading payment method, tips), grades the gap between expected and counted cash, and lets
 * an admin or manager move a payment to another payment method with an audit row. Each read method
 * opens a connection and calls LeerEsquema to learn which optional columns exist. It then calls
 * ResolverVentanaTurno to build one WHERE fragment for the current shift or calendar day, and
 * binds that fragment's parameters with VentanaTurno.Aplicar on every command. Read errors are
 * caught and yield defaults; ReasignarFormaPago instead throws after rolling back.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Mejoras de inteligencia de caja:
    /// Estadísticas enriquecidas del corte y Alerta de sobrante/faltante.
    /// </summary>
    public static class CajaInsights
    {
        // ==================== ESTADÍSTICAS DEL CORTE ====================

        public class EstadisticasCorte
        {
            /// <summary>
            /// Counts every sale in the window, cancelled ones included, so it is the denominator
            /// of PorcentajeCancelados.
            /// </summary>
            public int NumTickets { get; set; }
            public int NumCancelados { get; set; }
            public decimal PorcentajeCancelados { get; set; }
            public decimal TicketPromedio { get; set; }
            public decimal TicketMaximo { get; set; }
            /// <summary>
            /// Only sales with a positive total count here; stays 0 when there is none.
            /// </summary>
            public decimal TicketMinimo { get; set; }
            /// <summary>
            /// Stays null when Ventas has no Hora column or no valid sale falls in the window.
            /// </summary>
            public TimeSpan? HoraPico { get; set; }
            public int VentasEnHoraPico { get; set; }
            /// <summary>
            /// Chosen by summed amount, not by number of payments; empty when no payment matched.
            /// </summary>
            public string FormaPagoPredominante { get; set; } = "";
            public decimal MontoPredominante { get; set; }
            /// <summary>
            /// Stays 0 when Pagos has no Propina column.
            /// </summary>
            public decimal TotalPropinas { get; set; }
        }

        /// <summary>
        /// Calcula estadísticas del día/caja para mostrar en el panel de cierre.
        /// </summary>
        public static EstadisticasCorte ObtenerEstadisticasCorte(
            int? idTienda = null, int? idCaja = null)
        {
            // Created before the try so that values filled before a failure are still returned.
            var stats = new EstadisticasCorte();
            try
            {
                // One connection serves every query; each reader is disposed at the end of its
                // block before the next command runs, since a SqlConnection without MARS allows
                // only one open reader.
                using var cnn = SqlConnectionFactory.OpenNew();
                // Null arguments fall back to the current store and register; caja can still end
                // up null, and then every register filter is dropped.
                int tienda = idTienda ?? CajaService.TiendaActual;
                int? caja = idCaja ?? CajaService.CajaActual;

                // El periodo se define por el turno de caja vigente; sin turno, por el día calendario.
                var esquema = LeerEsquema(cnn);
                // The alias "v" must match the Ventas alias in each query below, because the
                // window fragment is appended to all of them.
                var ventana = ResolverVentanaTurno(cnn, tienda, caja, "v", esquema);
                // The register filter applies only when Ventas has IdCaja and a register is known;
                // otherwise the figures cover the whole store.
                string filtroCaja = esquema.VentasIdCaja && caja.HasValue ? " AND v.IdCaja = @IdCaja" : "";

                // === Estadísticas generales del turno ===
                using (var cmd = new SqlCommand(@"
                    SELECT
                        COUNT(*) AS NumTickets,
                        SUM(CASE WHEN ISNULL(v.Cancelada, 0) = 1 THEN 1 ELSE 0 END) AS NumCancelados,
                        ISNULL(AVG(CASE WHEN ISNULL(v.Cancelada, 0) = 0 THEN v.Total END), 0) AS Promedio,
                        ISNULL(MAX(CASE WHEN ISNULL(v.Cancelada, 0) = 0 THEN v.Total END), 0) AS Maximo,
                        ISNULL(MIN(CASE WHEN ISNULL(v.Cancelada, 0) = 0 AND v.Total > 0 THEN v.Total END), 0) AS Minimo
                    FROM Ventas v
                    WHERE v.IdTienda = @IdTienda
                      " + filtroCaja + ventana.Filtro + @"", cnn))
                {
                    cmd.Parameters.AddWithValue("@IdTienda", tienda);
                    // Binds @Fecha in day mode, or @AperturaTurno and @IdVentaFrontera when they
                    // hold values, matching the names the fragment was built with.
                    ventana.Aplicar(cmd);
                    // Uses the same test as filtroCaja so the parameter exists exactly when the
                    // SQL mentions it.
                    if (esquema.VentasIdCaja && caja.HasValue) cmd.Parameters.AddWithValue("@IdCaja", caja.Value);

                    using var reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        stats.NumTickets = Convert.ToInt32(reader["NumTickets"]);
                        stats.NumCancelados = Convert.ToInt32(reader["NumCancelados"]);
                        // Cancelled rows give NULL in the CASE, which AVG, MAX and MIN ignore, so
                        // these figures cover valid sales only.
                        stats.TicketPromedio = Convert.ToDecimal(reader["Promedio"]);
                        stats.TicketMaximo = Convert.ToDecimal(reader["Maximo"]);
                        stats.TicketMinimo = Convert.ToDecimal(reader["Minimo"]);
                        // The decimal cast keeps the fraction: 3 cancelled of 40 gives 300/40 =
                        // 7.5, stored as 7.50, where integer division would give 7.
                        stats.PorcentajeCancelados = stats.NumTickets > 0
                            ? Math.Round((decimal)stats.NumCancelados * 100 / stats.NumTickets, 2)
                            : 0;
                    }
                }

                // === Hora pico (de ventas válidas) ===
                if (esquema.VentasHora)
                {
                    // Groups valid sales by the clock hour of Hora and keeps only the busiest
                    // hour.
                    using var cmd2 = new SqlCommand(@"
                        SELECT TOP 1
                            DATEPART(HOUR, v.Hora) AS Hora,
                            COUNT(*) AS Cantidad
                        FROM Ventas v
                        WHERE v.IdTienda = @IdTienda
                          AND ISNULL(v.Cancelada, 0) = 0
                          " + filtroCaja + ventana.Filtro + @"
                        GROUP BY DATEPART(HOUR, v.Hora)
                        ORDER BY COUNT(*) DESC", cnn);
                    cmd2.Parameters.AddWithValue("@IdTienda", tienda);
                    ventana.Aplicar(cmd2);
                    if (esquema.VentasIdCaja && caja.HasValue) cmd2.Parameters.AddWithValue("@IdCaja", caja.Value);

                    using var reader = cmd2.ExecuteReader();
                    if (reader.Read())
                    {
                        int hora = Convert.ToInt32(reader["Hora"]);
                        // An hour of 14 becomes 14:00:00, standing for the 14:00–14:59 block.
                        stats.HoraPico = new TimeSpan(hora, 0, 0);
                        stats.VentasEnHoraPico = Convert.ToInt32(reader["Cantidad"]);
                    }
                }

                // === Forma de pago predominante (por monto) ===
                string filtroCajaPago = esquema.PagosIdCaja && caja.HasValue ? " AND p.IdCaja = @IdCaja" : "";
                // Sums only Tipo 'Pago' rows (a NULL Tipo counts as 'Pago') of non-cancelled
                // sales. The register filter here reads Pagos.IdCaja, so it depends on PagosIdCaja
                // rather than VentasIdCaja.
                using (var cmd3 = new SqlCommand(@"
                    SELECT TOP 1
                        fp.Nombre AS Forma,
                        ISNULL(SUM(p.Monto), 0) AS Total
                    FROM Pagos p
                    INNER JOIN Ventas v ON v.IdVenta = p.IdVenta
                    INNER JOIN FormasPago fp ON fp.IdFormaPago = p.IdFormaPago
                    WHERE v.IdTienda = @IdTienda
                      AND ISNULL(v.Cancelada, 0) = 0
                      AND ISNULL(p.Tipo, 'Pago') = 'Pago'
                      " + filtroCajaPago + ventana.Filtro + @"
                    GROUP BY fp.Nombre
                    ORDER BY SUM(p.Monto) DESC", cnn))
                {
                    cmd3.Parameters.AddWithValue("@IdTienda", tienda);
                    ventana.Aplicar(cmd3);
                    // Same test as filtroCajaPago, so the parameter matches the SQL text.
                    if (esquema.PagosIdCaja && caja.HasValue) cmd3.Parameters.AddWithValue("@IdCaja", caja.Value);
                    using var reader = cmd3.ExecuteReader();
                    if (reader.Read())
                    {
                        // A NULL name arrives as DBNull, whose ToString gives an empty string.
                        stats.FormaPagoPredominante = reader["Forma"]?.ToString() ?? "";
                        stats.MontoPredominante = Convert.ToDecimal(reader["Total"]);
                    }
                }

                // Reuses this connection and window with no waiter filter; PropinasDelTurno
                // catches its own errors and returns 0.
                stats.TotalPropinas = PropinasDelTurno(cnn, tienda, caja, null, ventana, esquema);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller gets whatever was filled so far, with
                // defaults elsewhere.
                AppLogger.Warn("CajaInsights: estadísticas", ex);
            }
            return stats;
        }

        // ==================== ESQUEMA Y VENTANA DE TURNO ====================

        private readonly struct EsquemaCaja
        {
            /// <summary>
            /// Each flag is true when that column exists. A failed probe yields the default struct
            /// with every flag false, which drops the register filters, the hour query and the tip
            /// queries.
            /// </summary>
            public bool VentasIdCaja { get; init; }
            public bool VentasHora { get; init; }
            /// <summary>
            /// Shift mode needs this column together with an open corte id.
            /// </summary>
            public bool VentasCorte { get; init; }
            public bool PagosIdCaja { get; init; }
            public bool PagosPropina { get; init; }
            public bool PagosMesero { get; init; }
        }

        /// <summary>
        /// Carries the window's SQL fragment plus the values Aplicar must bind for it.
        /// </summary>
        private readonly struct VentanaTurno
        {
            /// <summary>
            /// Starts with " AND " so it can be appended straight after other conditions.
            /// </summary>
            public string Filtro { get; init; }
            public bool PorTurno { get; init; }
            public int? Apertura { get; init; }
            public int? Frontera { get; init; }
            public DateTime Dia { get; init; }

            public void Aplicar(SqlCommand cmd)
            {
                if (!PorTurno)
                {
                    cmd.Parameters.AddWithValue("@Fecha", Dia);
                    return;
                }
                // Each shift value is bound only when set; ResolverVentanaTurno names
                // @AperturaTurno only in corte mode and asks for a frontier only when one exists,
                // so binding and text line up.
                if (Apertura.HasValue) cmd.Parameters.AddWithValue("@AperturaTurno", Apertura.Value);
                if (Frontera.HasValue) cmd.Parameters.AddWithValue("@IdVentaFrontera", Frontera.Value);
            }
        }

        /// <summary>
        /// Probes six optional columns in one round trip; COL_LENGTH returns NULL for a missing
        /// column.
        /// </summary>
        private static EsquemaCaja LeerEsquema(SqlConnection cnn)
        {
            try
            {
                using var cmd = new SqlCommand(@"
SELECT
    CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja')         IS NULL THEN 0 ELSE 1 END,
    CASE WHEN COL_LENGTH('dbo.Ventas','Hora')           IS NULL THEN 0 ELSE 1 END,
    CASE WHEN COL_LENGTH('dbo.Ventas','IdCorteCaja')    IS NULL THEN 0 ELSE 1 END,
    CASE WHEN COL_LENGTH('dbo.Pagos','IdCaja')          IS NULL THEN 0 ELSE 1 END,
    CASE WHEN COL_LENGTH('dbo.Pagos','Propina')         IS NULL THEN 0 ELSE 1 END,
    CASE WHEN COL_LENGTH('dbo.Pagos','IdMeseroPropina') IS NULL THEN 0 ELSE 1 END", cnn);
                using var r = cmd.ExecuteReader();
                // No row means every flag is false.
                if (!r.Read()) return new EsquemaCaja();
                return new EsquemaCaja
                {
                    VentasIdCaja = r.GetInt32(0) == 1,
                    VentasHora = r.GetInt32(1) == 1,
                    VentasCorte = r.GetInt32(2) == 1,
                    PagosIdCaja = r.GetInt32(3) == 1,
                    PagosPropina = r.GetInt32(4) == 1,
                    PagosMesero = r.GetInt32(5) == 1
                };
            }
            catch (Exception ex)
            {
                // Logged at debug level only; the all-false default makes callers fall back to
                // store-wide queries without hour or tip data.
                AppLogger.Debug($"[CajaInsights.LeerEsquema] {ex.Message}");
                return default;
            }
        }

        /// <summary>
        /// Chooses between day mode and shift mode and returns the fragment plus its values.
        /// </summary>
        private static VentanaTurno ResolverVentanaTurno(SqlConnection cnn, int tienda, int? caja, string alias, EsquemaCaja esq)
        {
            var hoy = HorarioSistema.AhoraDelServidorOLocal();
            // Today's date with the time cleared, used as @Fecha in day mode.
            var dia = hoy.Date;
            int? idCorte = CajaService.ObtenerIdCorteCajaActual(tienda, caja);
            // Only the frontier sale id is used; the second tuple element is discarded.
            var (frontera, _) = CajaService.FronteraDelTurno(cnn, null, idCorte);

            // With corte 57 open but no Ventas.IdCorteCaja column, porTurno is false; if the
            // frontier is also null, day mode follows.
            bool porTurno = esq.VentasCorte && idCorte.HasValue;
            if (!porTurno && !frontera.HasValue)
            {
                // The half-open range from @Fecha up to but excluding the next day covers the
                // whole calendar day whatever time part Fecha holds.
                return new VentanaTurno
                {
                    Filtro = $" AND {alias}.Fecha >= @Fecha AND {alias}.Fecha < DATEADD(DAY, 1, @Fecha)",
                    PorTurno = false,
                    Dia = dia
                };
            }

            // Shift mode can arise from a frontier alone; then the apertura parameter name is null
            // and Apertura is left unset so it is not bound.
            string cond = CajaService.CondicionVentaEnTurno(
                esq.VentasHora,
                CajaService.ColumnaEsInstante(cnn, null, "Ventas", "Fecha"),
                alias,
                "@FechaHoraInicioOperacion",
                esTope: false,
                ventasTieneCorte: porTurno,
                !porTurno ? null : "@AperturaTurno",
                hayFrontera: frontera.HasValue,
                parFrontera: "@IdVentaFrontera");
            // PorTurno is true here even when only the frontier is known, so Aplicar never binds
            // @Fecha for this window.
            return new VentanaTurno
            {
                Filtro = " AND " + cond,
                PorTurno = true,
                Apertura = porTurno ? idCorte : null,
                Frontera = frontera,
                Dia = dia
            };
        }

        /// <summary>
        /// Propinas cobradas en el turno (o, sin turno, en el día) de operación.
        /// Retorna 0 si el sistema no guarda propinas (columna ausente).
        /// </summary>
        public static decimal ObtenerPropinasDelDia(int? idTienda = null, int? idCaja = null, int? idMesero = null)
        {
            // Every failure, connection errors included, returns 0 without logging.
            try
            {
                int tienda = idTienda ?? CajaService.TiendaActual;
                int? caja = idCaja ?? CajaService.CajaActual;
                using var cnn = SqlConnectionFactory.OpenNew();
                var esq = LeerEsquema(cnn);
                // Returns before resolving the window when tips are not stored.
                if (!esq.PagosPropina) return 0;
                var ventana = ResolverVentanaTurno(cnn, tienda, caja, "v", esq);
                // idMesero narrows the sum to one waiter only when Pagos has IdMeseroPropina;
                // otherwise it is ignored.
                return PropinasDelTurno(cnn, tienda, caja, idMesero, ventana, esq);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Variante interna reutilizable: suma las propinas dentro de una ventana de turno ya resuelta
        /// (por corte o en modo legado por día). Retorna 0 si no existe la columna de propina.
        /// </summary>
        private static decimal PropinasDelTurno(SqlConnection cnn, int tienda, int? caja, int? idMesero, VentanaTurno ventana, EsquemaCaja esq)
        {
            try
            {
                // Checked again so callers that skip the check, like ObtenerEstadisticasCorte, get
                // 0 instead of a query on a missing column.
                if (!esq.PagosPropina) return 0;
                string filtroCaja = esq.PagosIdCaja && caja.HasValue ? " AND p.IdCaja = @IdCajaPropina" : "";
                // Without the waiter column a given idMesero is ignored and all tips are summed.
                string filtroMesero = esq.PagosMesero && idMesero.HasValue ? " AND p.IdMeseroPropina = @IdMesero" : "";
                // Counts only positive tips on non-cancelled sales; parameter names carry a
                // Propina suffix and are bound below under the same tests as the filters.
                using var cmd = new SqlCommand($@"
                    SELECT ISNULL(SUM(p.Propina), 0)
                    FROM Pagos p
                    INNER JOIN Ventas v ON v.IdVenta = p.IdVenta
                    WHERE v.IdTienda = @IdTiendaPropina
                      AND ISNULL(v.Cancelada, 0) = 0
                      AND ISNULL(p.Propina, 0) > 0
                      {filtroCaja}
                      {filtroMesero}{ventana.Filtro}", cnn);
                cmd.Parameters.AddWithValue("@IdTiendaPropina", tienda);
                ventana.Aplicar(cmd);
                if (esq.PagosIdCaja && caja.HasValue) cmd.Parameters.AddWithValue("@IdCajaPropina", caja.Value);
                if (esq.PagosMesero && idMesero.HasValue) cmd.Parameters.AddWithValue("@IdMesero", idMesero.Value);
                var result = cmd.ExecuteScalar();
                // ISNULL around SUM means an empty match gives 0; the null and DBNull checks cover
                // any other empty result.
                return result == null || result == DBNull.Value ? 0 : Convert.ToDecimal(result);
            }
            catch (Exception ex)
            {
                // Logged at debug level; the caller sees 0.
                AppLogger.Debug($"[CajaInsights.Propinas] {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Desglose de propinas del día agrupadas por mesero.
        /// Vacío si el pago no registró mesero.
        /// </summary>
        public static DataTable ObtenerPropinasPorMesero(int? idTienda = null, int? idCaja = null)
        {
            // Columns are defined before the try so callers get the same shape even when the
            // result is empty or the query fails.
            var dt = new DataTable("PropinasPorMesero");
            dt.Columns.Add("IdMesero", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Columns.Add("NumTickets", typeof(int));
            dt.Columns.Add("TotalPropinas", typeof(decimal));
            try
            {
                int tienda = idTienda ?? CajaService.TiendaActual;
                int? caja = idCaja ?? CajaService.CajaActual;
                using var cnn = SqlConnectionFactory.OpenNew();
                var esq = LeerEsquema(cnn);
                // Both the tip and waiter columns are required; otherwise the empty table is
                // returned.
                if (!esq.PagosPropina || !esq.PagosMesero) return dt;
                var ventana = ResolverVentanaTurno(cnn, tienda, caja, "v", esq);
                string filtroCaja = esq.PagosIdCaja && caja.HasValue ? " AND p.IdCaja = @IdCaja" : "";

                // The LEFT JOIN keeps tips whose waiter id has no user row, and Nombre then falls
                // back to the id as text. NumTickets counts distinct sales, so a sale with two
                // tipped payments counts once.
                using var cmd = new SqlCommand($@"
                    SELECT
                        p.IdMeseroPropina AS IdMesero,
                        ISNULL(u.Nombre, CAST(p.IdMeseroPropina AS NVARCHAR(20))) AS Nombre,
                        COUNT(DISTINCT p.IdVenta) AS NumTickets,
                        ISNULL(SUM(p.Propina), 0) AS TotalPropinas
                    FROM Pagos p
                    INNER JOIN Ventas v ON v.IdVenta = p.IdVenta
                    LEFT JOIN Usuarios u ON u.IdUsuario = p.IdMeseroPropina
                    WHERE v.IdTienda = @IdTienda
                      AND ISNULL(v.Cancelada, 0) = 0
                      AND ISNULL(p.Propina, 0) > 0
                      AND p.IdMeseroPropina IS NOT NULL
                      {filtroCaja}{ventana.Filtro}
                    GROUP BY p.IdMeseroPropina, u.Nombre
                    ORDER BY TotalPropinas DESC", cnn);
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                ventana.Aplicar(cmd);
                if (esq.PagosIdCaja && caja.HasValue) cmd.Parameters.AddWithValue("@IdCaja", caja.Value);

                using var da = new SqlDataAdapter(cmd);
                // Fill maps result columns by name onto the predefined columns.
                da.Fill(dt);
            }
            catch (Exception ex)
            {
                // The table is returned as it stands, empty unless Fill had already run.
                AppLogger.Warn("CajaInsights: propinas por mesero", ex);
            }
            return dt;
        }

        // ==================== ALERTA DE DIFERENCIA ====================

        public enum NivelAlerta { Ok, Aviso, Critico }

        public class AlertaDiferencia
        {
            public NivelAlerta Nivel { get; set; }
            /// <summary>
            /// Signed: positive when counted cash exceeds expected (surplus), negative for a
            /// shortfall.
            /// </summary>
            public decimal Diferencia { get; set; }
            /// <summary>
            /// Relative to the expected amount; 0 when expected is 0.
            /// </summary>
            public decimal PorcentajeDiferencia { get; set; }
            public string Mensaje { get; set; } = "";
        }

        /// <summary>Evalúa la diferencia entre lo esperado y lo real, clasificándola por nivel.</summary>
        public static AlertaDiferencia EvaluarDiferencia(decimal efectivoEsperado, decimal efectivoReal)
        {
            decimal dif = efectivoReal - efectivoEsperado;
            decimal absDif = Math.Abs(dif);
            // Expected 5000 and real 4980 give dif -20 and pct 20/5000*100 = 0.40.
            decimal pct = efectivoEsperado != 0
                ? Math.Round(absDif / Math.Abs(efectivoEsperado) * 100, 2)
                : 0;

            var alerta = new AlertaDiferencia { Diferencia = dif, PorcentajeDiferencia = pct };

            // Criterios: diferencia absoluta y porcentual.
            // Tolerancia baja = $10 ó 0.5%; aviso = $100 ó 2%; crítico arriba de esos.
            if (absDif <= 10m || (efectivoEsperado != 0 && pct <= 0.5m))
            {
                alerta.Nivel = NivelAlerta.Ok;
                // The C format follows the current culture's currency settings.
                alerta.Mensaje = dif == 0 ? "Caja cuadrada" : $"Diferencia tolerable: {dif:C}";
            }
            else if (absDif <= 100m || (efectivoEsperado != 0 && pct <= 2m))
            {
                alerta.Nivel = NivelAlerta.Aviso;
                // 0.## drops trailing zeros: 1.75 shows "1.75", 2.00 shows "2".
                alerta.Mensaje = $"Diferencia notable: {dif:C} ({pct:0.##}%). Recuente recomendado.";
            }
            else
            {
                alerta.Nivel = NivelAlerta.Critico;
                // Only the message mentions authorization; this method grades and does not enforce
                // anything.
                alerta.Mensaje = $"Diferencia significativa: {dif:C} ({pct:0.##}%). Requiere autorización de Gerente/Admin.";
            }
            return alerta;
        }

        // ==================== REASIGNACIÓN DE FORMA DE PAGO ====================

        /// <summary>
        /// Corrección: reasigna un pago a otra forma (ej. fue débito y se cobró como efectivo),
        /// para que caiga en el concepto correcto de la caja. Solo Admin/Gerente, con motivo obligatorio.
        /// </summary>
        public static bool ReasignarFormaPago(int idPago, int nuevaFormaPago, string motivo)
        {
            // Checked before any database work; the method either returns true or throws.
            if (!CajaService.EsAdminOGerente)
                throw new UnauthorizedAccessException("Solo Admin o Gerente pueden reasignar pagos.");

            // A whitespace-only reason is rejected too.
            if (string.IsNullOrWhiteSpace(motivo))
                throw new ArgumentException("Debe indicar un motivo de reasignación.", nameof(motivo));

            // Runs on its own connection outside the transaction, so a created table stays even if
            // the reassignment later rolls back.
            AsegurarTablaAuditoria();

            using var cnn = SqlConnectionFactory.OpenNew();
            // The read, update and audit insert share this transaction; each SqlCommand must be
            // given tran because SqlClient rejects commands on a connection with a pending
            // transaction otherwise.
            using var tran = cnn.BeginTransaction();
            try
            {
                // Capturar forma anterior
                int formaAnt = 0;
                using (var cmd = new SqlCommand(
                    "SELECT IdFormaPago FROM Pagos WHERE IdPago = @IdPago", cnn, tran))
                {
                    cmd.Parameters.AddWithValue("@IdPago", idPago);
                    var obj = cmd.ExecuteScalar();
                    // A missing payment throws before any change; the catch rolls back.
                    if (obj == null || obj == DBNull.Value)
                        throw new InvalidOperationException($"Pago {idPago} no encontrado.");
                    // Read before the update so the audit row can record the previous method.
                    formaAnt = Convert.ToInt32(obj);
                }

                // Reasignar
                using (var cmd = new SqlCommand(
                    "UPDATE Pagos SET IdFormaPago = @Nueva WHERE IdPago = @IdPago", cnn, tran))
                {
                    cmd.Parameters.AddWithValue("@Nueva", nuevaFormaPago);
                    cmd.Parameters.AddWithValue("@IdPago", idPago);
                    cmd.ExecuteNonQuery();
                }

                // Bitácora
                using (var cmd = new SqlCommand(@"
                    INSERT INTO PagosReasignaciones
                        (IdPago, IdFormaPagoAnterior, IdFormaPagoNuevo, Motivo, IdUsuario, Fecha)
                    VALUES (@IdPago, @Ant, @Nuevo, @Motivo, @IdUsuario, @Fecha)", cnn, tran))
                {
                    cmd.Parameters.AddWithValue("@IdPago", idPago);
                    cmd.Parameters.AddWithValue("@Ant", formaAnt);
                    cmd.Parameters.AddWithValue("@Nuevo", nuevaFormaPago);
                    cmd.Parameters.AddWithValue("@Motivo", motivo);
                    // Stores 0 when no user is signed in.
                    cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 0);
                    // The server time is read inside the same transaction instead of relying on
                    // the column default.
                    cmd.Parameters.AddWithValue("@Fecha", HorarioSistema.AhoraServidor(cnn, tran));
                    cmd.ExecuteNonQuery();
                }

                // Commits only after all three statements succeed.
                tran.Commit();

                // Runs after the commit; if it throws, the rollback attempt cannot undo the
                // committed change and the exception still reaches the caller.
                AuditLogService.ReasignacionPago(idPago, formaAnt, nuevaFormaPago, motivo);
                return true;
            }
            catch
            {
                // Rollback errors are swallowed so the original exception is the one rethrown.
                try { tran.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Creates the audit table only when OBJECT_ID finds none, so repeated calls leave an
        /// existing table untouched.
        /// </summary>
        private static void AsegurarTablaAuditoria()
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.PagosReasignaciones', N'U') IS NULL
CREATE TABLE dbo.PagosReasignaciones (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    IdPago INT NOT NULL,
    IdFormaPagoAnterior INT NOT NULL,
    IdFormaPagoNuevo INT NOT NULL,
    Motivo NVARCHAR(500) NOT NULL,
    IdUsuario INT NULL,
    Fecha DATETIME NOT NULL DEFAULT GETDATE()
);", cnn);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Probes a single column in the dbo schema on its own connection; any error yields false.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@Columna", columna);
                // COL_LENGTH gives NULL for a missing column, which the CASE turns into 0.
                return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
            }
            catch { return false; }
        }
    }
}
