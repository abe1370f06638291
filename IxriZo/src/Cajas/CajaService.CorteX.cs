/*
 * Builds the running Corte X figures for one store and register: sales count and amount, a
 * per-payment-form breakdown, credit granted, purchase outlays, withdrawals and deposits, and the
 * cash expected in the drawer. ObtenerTotalesCaja opens one connection and passes it to the
 * breakdown helpers. It anchors the shift, sums sales, then grows the breakdown DataTable column
 * by column until each row carries its real total, purchase withdrawals and bank commission.
 * GenerarCorteX copies those totals into a CorteXResultado and adds a recharge summary. The
 * private helpers sum supplier payments by category, build the SQL filter that hides the automatic
 * Corte Z withdrawal, and record that withdrawal inside the caller's transaction.
 */
using Dapper;

using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        #region Corte X
        /// <summary>
        /// Null arguments fall back to TiendaActual and CajaActual, so a null register only stays
        /// null when CajaActual is null, and then every sales filter covers the whole store.
        /// Helpers that take cx share this connection, while ObtenerEgresosCompras and the
        /// commission and purchase lookups run on their own.
        /// </summary>
        public static TotalesCaja ObtenerTotalesCaja(int? idTienda = null, int? idCaja = null)
        {
            using var t = PerfTimer.Medir("Caja.ObtenerTotalesCaja");
            using var cx = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ObtenerTotalesCaja");

            var tienda = idTienda ?? TiendaActual;
            var caja = idCaja ?? CajaActual;
            // The start of operation may be null. It serves as the fallback sales filter when no
            // shift anchor exists, as the time window for purchases and credit, and as the date
            // for bank commissions.
            var inicio = ObtenerFechaHoraInicioOperacion(tienda, caja);
            // Schema probes let the same SQL run on databases that lack these columns. Each flag
            // decides both whether a filter clause is added and whether its parameter is bound.
            var ventasTieneHora = ColumnaExiste("Ventas", "Hora");
            var ventasTieneCaja = ColumnaExiste("Ventas", "IdCaja");
            var pagosTieneFecha = ColumnaExiste("Pagos", "Fecha");
            var comprasTieneHora = ColumnaExiste("Compras", "Hora");

            var totales = new TotalesCaja();
            // The float is read with the resolved caja used everywhere else.
            var fondo = ObtenerFondoInicialConForma(tienda, caja);
            // The tuple is read by position: Item1 is the float amount, Item3 the name of its
            // payment form, and Item4 whether that form is cash. FondoConForma keeps the whole
            // tuple for callers.
            totales.FondoInicial = fondo.Item1;
            totales.FondoConForma = fondo;

            // Sales are narrowed to the register only when Ventas has IdCaja and a register was
            // resolved. Otherwise the count and amount cover every register of the store.
            var filtroCaja = ventasTieneCaja && caja.HasValue ? " AND v.IdCaja = @IdCajaResumen" : "";
            // With ISNULL on the sums, a shift with no sales yields 0 instead of NULL, so the
            // Convert.ToDecimal calls below do not meet DBNull. Cancelled sales never count.
            var sqlVentas = @"
                SELECT
                    COUNT(*)                      AS NumVentas,
                    ISNULL(SUM(Total), 0)         AS MontoTotal,
                    ISNULL(SUM(Descuento), 0)     AS TotalDescuentos
                FROM Ventas v
                WHERE Cancelada = 0
                  AND v.IdTienda  = @IdTienda" + filtroCaja;

            // Ancla de turno: por la apertura (IdCorteCaja) o por la frontera de ventas del turno;
            // sin ninguna de las dos, por la fecha/hora de inicio de operación.
            var aperturaId = ObtenerIdCorteCajaActual(tienda, caja);
            // The shift boundary is looked up on the shared connection with no transaction. Its
            // Item1, the boundary sale id, is optional and acts as a second way to anchor the
            // shift.
            var frontera = FronteraDelTurno(cx, null, aperturaId);
            var ventasTieneCorte = ColumnaExiste("Ventas", "IdCorteCaja");
            // The opening id can only filter sales when Ventas actually has an IdCorteCaja column.
            // Without that column the boundary sale id or the start time has to do the job.
            var anclaApertura = ventasTieneCorte && aperturaId.HasValue;
            var anclarTurno = anclaApertura || frontera.Item1.HasValue;
            var filtroInicio = string.Empty;
            if (anclarTurno)
            {
                // The flags passed here must match the parameters bound below: @AperturaTurno is
                // bound only when anclaApertura is true, and @IdVentaFrontera only when a boundary
                // exists.
                filtroInicio = " AND " + CondicionVentaEnTurno(ventasTieneHora,
                    ColumnaEsInstante(cx, null, "Ventas", "Fecha"), "v", "@FechaHoraInicioOperacion", false,
                    anclaApertura, "@AperturaTurno", frontera.Item1.HasValue, "@IdVentaFrontera");
            }
            else if (inicio.HasValue)
            {
                // With an Hora column, a start at 14:30 on day D excludes a sale at 14:00 on D,
                // includes one at 15:00 on D and includes any sale on a later day. A missing Hora
                // counts as midnight, so such sales on D drop out unless the start is midnight.
                // Without Hora, all of day D counts.
                filtroInicio = ventasTieneHora
                    ? " AND (v.Fecha > @FechaInicioOperacion OR (v.Fecha = @FechaInicioOperacion AND ISNULL(v.Hora, CAST('00:00:00' AS TIME)) >= @HoraInicioOperacion))"
                    : " AND v.Fecha >= @FechaInicioOperacion";
            }

            // Only fixed clause text is concatenated into the SQL. Every value travels as a
            // parameter.
            using (var cmd = new SqlCommand(sqlVentas + filtroInicio, cx))
            {
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                if (ventasTieneCaja && caja.HasValue)
                    cmd.Parameters.AddWithValue("@IdCajaResumen", caja.Value);
                if (inicio.HasValue)
                {
                    cmd.Parameters.AddWithValue("@FechaHoraInicioOperacion", inicio.Value);
                    cmd.Parameters.AddWithValue("@FechaInicioOperacion", inicio.Value.Date);
                    if (ventasTieneHora)
                        cmd.Parameters.AddWithValue("@HoraInicioOperacion", inicio.Value.TimeOfDay);
                }
                if (anclaApertura)
                    cmd.Parameters.AddWithValue("@AperturaTurno", aperturaId.Value);
                if (frontera.Item1.HasValue)
                    cmd.Parameters.AddWithValue("@IdVentaFrontera", frontera.Item1.Value);

                using var r = cmd.ExecuteReader();
                // An aggregate query with no GROUP BY returns exactly one row, even when no sale
                // matches, so the totals get zeros instead of keeping their defaults by accident.
                if (r.Read())
                {
                    totales.NumVentas = Convert.ToInt32(r["NumVentas"]);
                    totales.MontoTotalVentas = Convert.ToDecimal(r["MontoTotal"]);
                    totales.TotalDescuentos = Convert.ToDecimal(r["TotalDescuentos"]);
                }
            }

            // The breakdown DataTable has one row per payment form. It is keyed by the FormaPago
            // name and carries Total plus the EsEfectivo, EsTarjeta and EsTransferencia flags that
            // the steps below read.
            var dt = ObtenerDesgloseCobrosPorForma(cx, tienda, caja, inicio, ventasTieneHora, pagosTieneFecha,
                null, null, aperturaId, false);
            totales.DesglosePorFormaPago = dt;

            // Each row's Total goes to one of four buckets. A row whose flags match none of cash,
            // card or transfer lands in VentasOtros.
            foreach (DataRow fila in dt.Rows)
            {
                var monto = DecSeguro(fila, "Total");
                switch (Clasificar(LeerBitNullable(fila, "EsEfectivo"), LeerBitNullable(fila, "EsTarjeta"), LeerBitNullable(fila, "EsTransferencia")))
                {
                    case CategoriaFormaPago.Efectivo: totales.VentasEfectivo += monto; break;
                    case CategoriaFormaPago.Tarjeta: totales.VentasTarjeta += monto; break;
                    case CategoriaFormaPago.Transferencia: totales.VentasTransferencia += monto; break;
                    default: totales.VentasOtros += monto; break;
                }
            }
            // TotalVentas is rebuilt from the classified collections, so it can differ from
            // MontoTotalVentas, which comes straight from the sales query.
            totales.TotalVentas = totales.VentasEfectivo + totales.VentasTarjeta + totales.VentasTransferencia + totales.VentasOtros;

            // Movement columns such as Retiros and Incrementos are merged into the same rows.
            // movCols then tells AgregarCobranzaSinMovimiento which movement columns exist.
            EnriquecerDesgloseConMovimientos(dt, ObtenerMovimientosPorForma(cx, tienda, caja, out var movCols, null, null));
            var cobranzaRescatada = AgregarCobranzaSinMovimiento(cx, dt, movCols, tienda, caja, inicio,
                ventasTieneHora, pagosTieneFecha, null, aperturaId);
            var credito = ObtenerCreditoOtorgadoTurno(cx, tienda, caja, inicio, ventasTieneHora, ventasTieneCaja,
                pagosTieneFecha, null, aperturaId);
            // Credit granted is added after classification, so it reaches VentasOtros and
            // TotalVentas directly and never passes through the four buckets.
            var creditoOtorgado = CompletarRubrosDelDesglose(dt, cx, credito);
            totales.CreditoOtorgado = creditoOtorgado;
            totales.VentasOtros += creditoOtorgado;
            totales.TotalVentas += creditoOtorgado;

            // Fondo inicial: se asienta en la fila de su forma de pago (o en una fila nueva).
            if (!dt.Columns.Contains("SaldoInicial"))
                dt.Columns.Add("SaldoInicial", typeof(decimal));
            // Every row gets an explicit zero first, so that after the next block only the float's
            // own row carries a non-zero starting balance.
            foreach (DataRow fila in dt.Rows)
                fila["SaldoInicial"] = 0m;
            if (fondo.Item1 != 0m)
            {
                DataRow filaFondo = null;
                foreach (DataRow fila in dt.Rows)
                {
                    // The float's form is matched by name, ignoring case, and the first matching
                    // row wins.
                    if (string.Equals(fila["FormaPago"]?.ToString(), fondo.Item3, StringComparison.OrdinalIgnoreCase))
                    {
                        filaFondo = fila;
                        break;
                    }
                }
                if (filaFondo != null)
                {
                    filaFondo["SaldoInicial"] = fondo.Item1;
                }
                else
                {
                    // When the float's form has no row, a new one is added with EsEfectivo copied
                    // from Item4, so the per-form calculation still treats a cash float as cash.
                    var nueva = NuevaFilaDesglose(dt, fondo.Item3);
                    if (dt.Columns.Contains("EsEfectivo"))
                        nueva["EsEfectivo"] = fondo.Item4;
                    nueva["SaldoInicial"] = fondo.Item1;
                    dt.Rows.Add(nueva);
                }
            }

            // Each breakdown row becomes one FormaMovto. EsEfectivo is false when the column is
            // missing or holds DBNull, and DecSeguro supplies the amounts by column name.
            var formas = new List<CorteCajaCalculo.FormaMovto>();
            foreach (DataRow fila in dt.Rows)
            {
                formas.Add(new CorteCajaCalculo.FormaMovto
                {
                    Nombre = fila["FormaPago"]?.ToString() ?? "",
                    EsEfectivo = fila.Table.Columns.Contains("EsEfectivo")
                                 && fila["EsEfectivo"] != DBNull.Value
                                 && Convert.ToBoolean(fila["EsEfectivo"]),
                    Cobrado = DecSeguro(fila, "Total"),
                    Devuelto = DecSeguro(fila, "Devuelto"),
                    Retiros = DecSeguro(fila, "Retiros"),
                    Incrementos = DecSeguro(fila, "Incrementos"),
                    Cobranza = DecSeguro(fila, "Cobranza"),
                    Anticipos = DecSeguro(fila, "Anticipos"),
                    Monedero = DecSeguro(fila, "Monedero"),
                    TraspasosEnviados = DecSeguro(fila, "TraspasosEnviados"),
                    TraspasosRecibidos = DecSeguro(fila, "TraspasosRecibidos"),
                    SaldoInicial = DecSeguro(fila, "SaldoInicial"),
                });
            }
            // The calculation gets 0 as its first argument along with the per-form list. Its Filas
            // hold one Total per form name, which is written back below as TotalReal.
            var calculo = CorteCajaCalculo.Calcular(0m, formas);

            if (!dt.Columns.Contains("TotalReal"))
                dt.Columns.Add("TotalReal", typeof(decimal));
            foreach (DataRow fila in dt.Rows)
            {
                var nomFila = fila["FormaPago"]?.ToString() ?? "";
                // Rows are paired with calculation results by name, ignoring case. A row with no
                // counterpart gets a TotalReal of 0.
                var filaCalculo = calculo.Filas.FirstOrDefault(f => string.Equals(f.Nombre, nomFila, StringComparison.OrdinalIgnoreCase));
                fila["TotalReal"] = filaCalculo != null ? filaCalculo.Total : 0m;
            }

            // Se quitan las formas sin ningún movimiento en el turno.
            for (var i = dt.Rows.Count - 1; i >= 0; i--)
            {
                // Walking from the last index down means RemoveAt(i) only shifts rows that have
                // already been visited.
                var row = dt.Rows[i];
                // A missing column or a DBNull value reads as 0, so TuvoMovimiento always receives
                // ten decimals.
                decimal Col(string cn)
                {
                    if (!dt.Columns.Contains(cn) || row[cn] == DBNull.Value)
                        return 0m;
                    return Convert.ToDecimal(row[cn]);
                }
                // Rows are pruned after TotalReal is filled but before purchase withdrawals are
                // spread. A purchase on a pruned form is therefore only logged as having no row.
                if (!IxriZo.Core.Cajas.RubrosCorteCalculo.TuvoMovimiento(Col("SaldoInicial"), Col("Total"), Col("Cobranza"),
                        Col("Incrementos"), Col("Retiros"), Col("Devuelto"), Col("Anticipos"), Col("Monedero"),
                        Col("TraspasosEnviados"), Col("TraspasosRecibidos")))
                {
                    dt.Rows.RemoveAt(i);
                }
            }

            // The column is zeroed on every row before accumulating, because several purchase rows
            // with the same form name add into one destination.
            if (!dt.Columns.Contains("RetirosCompras"))
                dt.Columns.Add("RetirosCompras", typeof(decimal));
            foreach (DataRow fila in dt.Rows)
                fila["RetirosCompras"] = 0m;
            // A failure here is only logged. The totals are still returned, with RetirosCompras at
            // zero or partly filled.
            try
            {
                foreach (DataRow compra in ObtenerRetirosComprasPorForma(tienda, caja).Rows)
                {
                    var nom = compra["FormaPago"]?.ToString() ?? "";
                    var destino = dt.AsEnumerable().FirstOrDefault(r => string.Equals(r["FormaPago"]?.ToString(), nom, StringComparison.OrdinalIgnoreCase));
                    // A purchase row is matched to a breakdown row by form name, ignoring case.
                    // Its Neto is added to whatever that row already holds.
                    if (destino != null)
                        destino["RetirosCompras"] = Convert.ToDecimal(destino["RetirosCompras"]) + Convert.ToDecimal(compra["Neto"]);
                    else
                        AppLogger.Debug("[CajaService] retiro por compras de la forma '" + nom + "' sin fila en el desglose.");
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService] desglose de compras por forma: " + ex.Message);
            }

            // Commission columns follow the same pattern: zero every row, fill only the matched
            // forms, and only log on failure so the Corte X is still produced.
            try
            {
                if (!dt.Columns.Contains("ComisionBancaria"))
                    dt.Columns.Add("ComisionBancaria", typeof(decimal));
                if (!dt.Columns.Contains("NetoDepositar"))
                    dt.Columns.Add("NetoDepositar", typeof(decimal));
                foreach (DataRow fila in dt.Rows)
                {
                    fila["ComisionBancaria"] = 0m;
                    fila["NetoDepositar"] = 0m;
                }
                // Commissions are priced at the date the operation started, or at today's server
                // date when there is no start.
                var fechaComision = (inicio ?? IxriZo.Configuracion.HorarioSistema.AhoraServidor()).Date;
                foreach (var f in ComisionBancariaService.Calcular(dt, fechaComision).PorForma)
                {
                    var destino = dt.AsEnumerable().FirstOrDefault(r => string.Equals(r["FormaPago"]?.ToString(), f.NombreForma, StringComparison.OrdinalIgnoreCase));
                    if (destino != null)
                    {
                        destino["ComisionBancaria"] = f.Comision;
                        destino["NetoDepositar"] = f.NetoEstimado;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CajaService] comisión bancaria por forma: " + ex.Message);
            }

            // Purchase outlays are filtered by store and start time only, not by register, and
            // they are not subtracted from EfectivoEnCaja.
            var egresos = ObtenerEgresosCompras(tienda, inicio, comprasTieneHora);
            totales.EgresosComprasEfectivo = egresos.Item1;
            totales.EgresosComprasTarjeta = egresos.Item2;
            totales.EgresosComprasTransferencia = egresos.Item3;
            totales.EgresosComprasOtros = egresos.Item4;
            totales.TotalEgresosCompras = totales.EgresosComprasEfectivo + totales.EgresosComprasTarjeta
                                        + totales.EgresosComprasTransferencia + totales.EgresosComprasOtros;

            // Item1 holds the withdrawals and Item2 the deposits recorded for the day on this
            // store and register.
            var movimientos = ObtenerTotalesMovimientosDia(tienda, caja);
            totales.Retiros = movimientos.Item1;
            totales.Incrementos = movimientos.Item2;

            // Solo un fondo inicial en efectivo cuenta para el efectivo esperado.
            var fondoEfectivo = fondo.Item4 ? fondo.Item1 : 0m;
            totales.CobranzaRescatada = cobranzaRescatada;
            // Example: a 500 cash float, 1200 in cash sales, 100 in deposits, 50 in recovered
            // collections and 300 in withdrawals give 500 + 1200 + 100 + 50 - 300 = 1550. A float
            // held in card adds 0.
            totales.EfectivoEnCaja = fondoEfectivo + totales.VentasEfectivo + totales.Incrementos + cobranzaRescatada - totales.Retiros;
            return totales;
        }

        /// <summary>
        /// Totals come from ObtenerTotalesCaja. The start of operation is then resolved again for
        /// the recharge summary, and the empty summary is used when there is no start. FechaHora is
        /// the server time when the result is built, not the start of the shift.
        /// </summary>
        public static CorteXResultado GenerarCorteX(int? idTienda = null, int? idCaja = null)
        {
            using var t = PerfTimer.Medir("Caja.GenerarCorteX");
            var totales = ObtenerTotalesCaja(idTienda, idCaja);
            var tienda = idTienda ?? TiendaActual;
            var caja = idCaja ?? CajaActual;
            var inicio = ObtenerFechaHoraInicioOperacion(tienda, caja);
            var rec = inicio.HasValue
                ? IxriZo.Recargas.RecargaRepository.ObtenerResumenPorPeriodo(inicio.Value, caja, tienda)
                : IxriZo.Core.Recargas.ResumenRecargasCorte.Vacio;
            return new CorteXResultado
            {
                FechaHora                = IxriZo.Configuracion.HorarioSistema.AhoraServidor(),
                NumVentas                = totales.NumVentas,
                MontoTotalVentas         = totales.MontoTotalVentas,
                TotalDescuentos          = totales.TotalDescuentos,
                FondoInicial             = totales.FondoInicial,
                VentasEfectivo           = totales.VentasEfectivo,
                VentasTarjeta            = totales.VentasTarjeta,
                VentasTransferencia      = totales.VentasTransferencia,
                VentasOtros              = totales.VentasOtros,
                TotalVentas              = totales.TotalVentas,
                EgresosComprasEfectivo      = totales.EgresosComprasEfectivo,
                EgresosComprasTarjeta       = totales.EgresosComprasTarjeta,
                EgresosComprasTransferencia = totales.EgresosComprasTransferencia,
                EgresosComprasOtros         = totales.EgresosComprasOtros,
                TotalEgresosCompras         = totales.TotalEgresosCompras,
                CreditoOtorgado          = totales.CreditoOtorgado,
                Retiros                  = totales.Retiros,
                Incrementos              = totales.Incrementos,
                EfectivoEnCaja           = totales.EfectivoEnCaja,
                DesglosePorFormaPago     = totales.DesglosePorFormaPago,
                // Recargas de celular — bloque del corte X (informativo).
                NumRecargas      = rec.Aprobadas,
                MontoRecargas    = rec.Monto,
                ComisionRecargas = rec.Comision,
                Recargas         = rec,
            };
        }

        #endregion

        #region Helpers privados

        /// <summary>
        /// Returns supplier payments as (cash, card, transfer, other). All four are zero when a
        /// table or the join column is missing or the query throws. The optional end bound is
        /// compared by date only.
        /// </summary>
        private static System.ValueTuple<decimal, decimal,decimal,decimal> ObtenerEgresosCompras(int tienda, DateTime? fechaHoraInicioOperacion, bool comprasTieneHora, DateTime? fechaHoraFin = null)
        {
            decimal efectivo=0, tarjeta =0, transferencia=0,otros=0;
            if(!TablaExiste("PagosProveedores")||!TablaExiste("Compras")||!TablaExiste("FormasPago"))
                return (efectivo,tarjeta,transferencia,otros);

            // PrimeraColumna returns the first candidate that exists. The chosen names are placed
            // into the SQL text inside brackets, because column names cannot be parameters.
            var colCompras=PrimeraColumna("Compras",new[]{"IdCompra","id_compra","id"});
            var colPagos=PrimeraColumna("PagosProveedores",new[]{"IdCompra", "id_compra"});
            // Sin la columna de unión no se pueden relacionar los pagos a
            // proveedores con sus compras; los egresos por compras se reportan en CERO hasta
            // normalizar el esquema. El debug deja el diagnóstico sin tornar el cálculo.
            if (colCompras == null || colPagos == null)
            {
                AppLogger.Debug("[CajaService.ObtenerEgresosCompras] sin columna de unión Compras↔PagosProveedores: los egresos por compras se reportan en 0 y el corte continúa.");
                return (efectivo, tarjeta, transferencia, otros);
            }

            // El esquema v1 trae EsTarjeta/EsTransferencia en FormasPago y clasifica solo;
            // nunca hardcodear CD/TD en el SELECT (faltan en cualquier base con catálogo propio).
            var tieneEsTarjeta = ColumnaExiste("FormasPago", "EsTarjeta");
            // The card and transfer flags are selected and grouped only when FormasPago has
            // EsTarjeta, so the GROUP BY always lists every non-aggregated column in the SELECT.
            var selTarEs = tieneEsTarjeta ? ", fp.EsTarjeta AS EsTarjeta, fp.EsTransferencia AS EsTransferencia" : "";
            // The doubled braces survive interpolation as {0}, which string.Format fills with the
            // date filter below. Only payments with a positive Monto count. A purchase with a null
            // IdFormaPago joins only to a form whose id is 0.
            var sqlBase = $@"
                SELECT
                    fp.Nombre AS FormaPago,
                    ISNULL(SUM(pp.Monto), 0) AS Total,
                    MAX(CASE WHEN {FormasPagoFlags.ExprEsEfectivo("fp")} THEN 1 ELSE 0 END) AS EsEfectivo
                    {selTarEs}
                FROM PagosProveedores pp
                INNER JOIN Compras c ON c.[{colCompras}] = pp.[{colPagos}]
                INNER JOIN FormasPago fp ON fp.IdFormaPago = ISNULL(c.IdFormaPago, 0)
                WHERE c.IdTienda = @IdTienda
                  AND ISNULL(pp.Monto, 0) > 0
                  {{0}}
                GROUP BY fp.Nombre{(tieneEsTarjeta ? ", fp.EsTarjeta, fp.EsTransferencia" : "")}";

                    string filtroFecha = string.Empty;

            if (fechaHoraInicioOperacion.HasValue)
            {
                // This is the same start-time rule as the sales filter: later days count in full,
                // and on the start day only times at or after the start count, with a null Hora
                // treated as midnight.
                filtroFecha = comprasTieneHora
                    ? " AND (c.Fecha > @FechaInicioOperacion OR (c.Fecha = @FechaInicioOperacion AND ISNULL(c.Hora, CAST('00:00:00' AS TIME)) >= @HoraInicioOperacion))"
                    : " AND c.Fecha >= @FechaInicioOperacion";
            }

            if (fechaHoraFin.HasValue)
            {
                // @FechaFin is bound as the date part of fechaHoraFin, so the time of the end
                // bound plays no part in the comparison.
                filtroFecha += " AND c.Fecha <= @FechaFin";
            }
            try
            {
                using var cx = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ObtenerEgresosCompras");
                var sql = string.Format(sqlBase, filtroFecha);
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cx);
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                if (fechaHoraInicioOperacion.HasValue)
                {
                    cmd.Parameters.AddWithValue("@FechaInicioOperacion", fechaHoraInicioOperacion.Value.Date);

                    if (comprasTieneHora)
                    {
                        cmd.Parameters.AddWithValue("@HoraInicioOperacion",fechaHoraInicioOperacion.Value.TimeOfDay);
                    }
                }
                if (fechaHoraFin.HasValue)
                {
                    cmd.Parameters.AddWithValue("@FechaFin", fechaHoraFin.Value.Date);
                }
                    using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd);
                    var dt = new DataTable();
                    da.Fill(dt);

                    // EsEfectivo is the MAX over each group, so a form counts as cash when any of
                    // its joined rows matched the cash expression.
                    foreach (DataRow r in dt.Rows)
                    {
                        var forma = r["FormaPago"]?.ToString() ?? string.Empty;
                        var total = Convert.ToDecimal(r["Total"]);

                        switch (Clasificar(LeerBitNullable(r, "EsEfectivo"), LeerBitNullable(r, "EsTarjeta"), LeerBitNullable(r, "EsTransferencia")))
                        {
                            case CategoriaFormaPago.Efectivo: efectivo += total; break;
                            case CategoriaFormaPago.Tarjeta: tarjeta += total; break;
                            case CategoriaFormaPago.Transferencia: transferencia += total; break;
                            default:
                                otros += total; break;
                        }
                    }
            }
            catch (Exception ex)
            {
                // Returning zeros here, instead of the running sums, means a query or conversion
                // failure never yields partial outlays.
                AppLogger.Debug("[CajaService.ObtenerEgresosCompras] " + ex.Message);
                return (decimal.Zero,decimal.Zero,decimal.Zero,decimal.Zero);
            }

            return (efectivo,tarjeta,transferencia,otros);
        }

        /// <summary>
        /// Condición SQL que deja fuera el retiro automático del Corte Z, por su origen
        /// (si se indica la columna) y por su motivo.
        /// </summary>
        internal static string ExcluirRetiroCorteZ(string exprMotivo, string exprOrigen = null)
        {
            // ISNULL keeps rows whose motive is NULL, which NOT LIKE alone would drop. The pattern
            // matches the literal 'Retiro automático - Corte Z' inserted further down.
            var porMotivo = "ISNULL(" + exprMotivo + ",'') NOT LIKE 'Retiro autom%Corte Z%'";
            if (string.IsNullOrWhiteSpace(exprOrigen))
                return " AND " + porMotivo;

            // When an origin expression is given, a row is kept only if both its origin differs
            // from OrigenRetiroCorteZ and its motive does not match. The result always starts with
            // " AND " so it can be appended to an existing WHERE.
            var porOrigen = $"ISNULL({exprOrigen},'') <> N'{OrigenRetiroCorteZ}'";
            return $" AND ({porOrigen} AND {porMotivo})";
        }

        /// <summary>
        /// Records the automatic Corte Z withdrawal on the caller's connection and transaction. It
        /// tries the movimientos_caja path first, either through InsertarMovimientoCajaEnTrx or by
        /// a direct insert. On any non-business failure it falls back to the MovimientosCaja table.
        /// If both fail it throws, carrying both messages.
        /// </summary>
        private static void RegistrarRetiroAutomaticoCorteZ(SqlTransaction trx,
    int idTienda, int? idCaja, int idCorteCaja, decimal monto, int idUsuario)
        {
            // COL_LENGTH returns NULL when the table or column does not exist. The probe runs in
            // the transaction, which commands on this connection need. Any error counts as "column
            // absent", so the insert simply leaves that column out.
            bool Col(string tabla, string columna)
            {
                try
                {
                    using var q = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
                    q.Parameters.AddWithValue("@t", "dbo." + tabla);
                    q.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(q.ExecuteScalar()) == 1;
                }
                catch { return false; }
            }

            // Transaccional: misma conexión/transacción que el
            // corte y su almacenamiento — si falla, el Corte Z hace rollback entero.
            var ahora = IxriZo.Configuracion.HorarioSistema.AhoraServidor(trx.Connection, trx);

            // When no form is marked as cash, the preferred id is null. The withdrawal is then
            // written by the direct insert, with a NULL form where the column exists.
            var idEfectivoPreferido = FormasPagoFlags.IdEfectivoPreferido();
            if (!idEfectivoPreferido.HasValue)
                AppLogger.Debug("[CajaService] retiro Z sin forma de pago: ninguna forma del catálogo tiene marcada la casilla «Es efectivo». El movimiento se asienta igual — un catálogo incompleto no puede dejar una caja sin poder cerrar.");
            // The boxed value is bound to @IdFormaPago by both direct inserts: the cash form's id,
            // or DBNull when there is none.
            object efectivo = idEfectivoPreferido.HasValue ? idEfectivoPreferido.Value : (object)DBNull.Value;

            Exception primerError = null;
            try
            {
                // With a cash form, the shared insert helper records the movement against the
                // opening id and the Z origin, and the method returns at once.
                if (idEfectivoPreferido.HasValue)
                {
                    InsertarMovimientoCajaEnTrx(
                        trx.Connection,                        trx,
                        tipoMovimiento: "Retiro",
                        monto: monto,
                        motivo: MotivoRetiroCorteZ,
                        tienda: idTienda,
                        caja: idCaja,
                        idUsuario: idUsuario,
                        fechaMovimiento: ahora,
                        idFormaPago: idEfectivoPreferido,
                        aperturaId: idCorteCaja,
                        origenDocumento: OrigenRetiroCorteZ);
                    return;
                }

                // Sin forma de pago: inserción directa, con la columna de forma solo si existe.
                bool tieneFP = Col("movimientos_caja", "id_forma_pago");
                // The optional column and its parameter are added together, so the column list and
                // the VALUES list always stay the same length.
                string colFP = tieneFP ? ", id_forma_pago" : string.Empty;
                string valFP = tieneFP ? ", @IdFormaPago" : string.Empty;
                using var cmd = new SqlCommand(
                    $@"
                    INSERT INTO movimientos_caja
                        (apertura_id, tipo_movimiento, monto, motivo, usuario_id, fecha{colFP})
                    VALUES
                        (@AperturaId, 'Retiro', @Monto, 'Retiro automático - Corte Z', @IdUsuario, @FechaMovimiento{valFP})",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@AperturaId", idCorteCaja);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@FechaMovimiento", ahora);
                if (tieneFP) cmd.Parameters.AddWithValue("@IdFormaPago", efectivo);
                cmd.ExecuteNonQuery();
                return;
            }
            catch (MovimientoCajaRechazadoException)
            {
                // Rechazo de negocio: relanzar al llamador.
                throw;
            }
            catch (Exception ex)
            {
                // The first error is kept so the final exception can report why both the new-table
                // attempt and the legacy attempt failed.
                primerError = ex;
                AppLogger.Debug($"[CajaService] retiro Z (movimientos_caja) falló, intento legacy: {ex.Message}");
            }

            try
            {
                // The legacy table is keyed by store and register rather than by opening id. A
                // null register is stored as NULL.
                bool tieneFP = Col("MovimientosCaja", "IdFormaPago");
                string colFP = tieneFP ? ", IdFormaPago" : string.Empty;
                string valFP = tieneFP ? ", @IdFormaPago" : string.Empty;
                using var cmd = new SqlCommand(
                    $@"
                    INSERT INTO MovimientosCaja
                        (IdTienda, IdCaja, Tipo, Monto, Concepto, Fecha, IdUsuario{colFP})
                    VALUES
                        (@IdTienda, @IdCaja, 'Retiro', @Monto, 'Retiro automático - Corte Z', @FechaMovimiento, @IdUsuario{valFP})",
                    trx.Connection, trx);
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                cmd.Parameters.AddWithValue("@IdCaja", idCaja ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Monto", monto);
                cmd.Parameters.AddWithValue("@IdUsuario", idUsuario);
                cmd.Parameters.AddWithValue("@FechaMovimiento", ahora);
                if (tieneFP) cmd.Parameters.AddWithValue("@IdFormaPago", efectivo);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex2)
            {
                AppLogger.Debug($"[CajaService] retiro Z (MovimientosCaja legacy) falló: {ex2.Message}");
                // The amount is printed with two decimals, and ex2 is kept as the inner exception
                // so the caller's rollback path sees the legacy failure.
                throw new InvalidOperationException(
                    $"No se pudo registrar el retiro automático del Corte Z (monto {monto:0.00}). " +
                    $"El cierre se abortó para no descuadrar la caja. " +
                    $"(nuevo: {primerError?.Message}; legacy: {ex2.Message})", ex2);
            }
        }
        #endregion
    }
}
