/*
 * Builds the data for supplier-payment journal entries (pólizas) and writes them. Preparar probes
 * the optional schema first, because every SQL text from PolizaPagoProveedorSql is built from the
 * resulting Opcionales. It then reads the payments in the range, their applications to purchases
 * and expenses, those documents' pending VAT and policies, existing payment policies, credit
 * reclassifications and the on-account distribution, and passes each payment through
 * PolizaPagoProveedorPlan.Calcular. Registrar writes one PagoConPlan in its own transaction,
 * picking the razón social book and splitting into two policies when another razón social paid. It
 * also lists cancelled payments and purchases whose policy still lacks an annulment, which Anular
 * hands to PolizaLibro.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Contabilidad;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Lee de la base lo que el módulo de Pagos a Proveedores asentó (tablas
    /// <c>PagosProveedores</c>, <c>PagosProveedoresAplicaciones</c> y <c>MovimientosProveedores</c>)
    /// y entrega el <see cref="PagoProveedorParaAsentar"/> de cada pago para que
    /// <see cref="PolizaPagoProveedorPlan"/> lo convierta en póliza. También lista las pólizas
    /// de pagos y compras cancelados que quedan por anular.
    /// </summary>
    public static class PolizaPagoProveedorService
    {
        /// <summary>
        /// Prueba una a una las columnas y tablas opcionales del esquema, para que la consulta
        /// de los pagos no falle con «Invalid column» en una base que no las tenga.
        /// </summary>
        internal static PolizaPagoProveedorSql.Opcionales Sondear(
            SqlConnection cnn, SqlTransaction? trx, out bool hayPagos)
        {
            // One row of 0/1 flags, one per optional piece. M needs both Moneda and TipoCambio, L
            // needs both movement columns, and B needs all five bank pieces. X flags the
            // PagosProveedores table itself.
            const string sql = @"
SELECT CASE WHEN COL_LENGTH('dbo.PagosProveedores','Cancelado')   IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','Moneda')      IS NULL
              OR COL_LENGTH('dbo.PagosProveedores','TipoCambio')  IS NULL THEN 0 ELSE 1 END AS M,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCompra')    IS NULL THEN 0 ELSE 1 END AS I,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','Folio')       IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdFormaPago') IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN OBJECT_ID('dbo.PagosProveedoresAplicaciones','U') IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN OBJECT_ID('dbo.Proveedores','U')                  IS NULL THEN 0 ELSE 1 END AS T,
       CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','IdPagoProveedor') IS NULL
              OR COL_LENGTH('dbo.MovimientosProveedores','Concepto')        IS NULL THEN 0 ELSE 1 END AS L,
       CASE WHEN OBJECT_ID('dbo.PagosProveedores','U') IS NULL THEN 0 ELSE 1 END AS X,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCuentaBancaria') IS NULL
              OR COL_LENGTH('dbo.FormasPago','IdCuentaBancaria')       IS NULL
              OR OBJECT_ID('dbo.CuentasBancarias','U')                  IS NULL
              OR OBJECT_ID('dbo.Cheques','U')                           IS NULL
              OR OBJECT_ID('dbo.CuentasContables','U')                  IS NULL THEN 0 ELSE 1 END AS B,
       CASE WHEN COL_LENGTH('dbo.PagosProveedoresAplicaciones','ImportePagadoMxn') IS NULL THEN 0 ELSE 1 END AS PM";

            // The caller's transaction goes on the command because SqlClient rejects a command on
            // a connection with a pending local transaction unless that transaction is set.
            using var cmd = new SqlCommand(sql, cnn, trx);
            using var r = cmd.ExecuteReader();
            // hayPagos is assigned before the read so the out value is set on the empty-result
            // return, where default Opcionales has every flag off.
            hayPagos = false;
            if (!r.Read()) return default;
            return PolizaPagoProveedorSql.Opcionales.DeSonda(r, out hayPagos);
        }

        /// <summary>
        /// Parámetros de fecha de la consulta, encuadrados AL DÍA: las fechas de los pagos
        /// son <c>datetime</c> y llevan su hora de cuando se guardaron, de modo que comparar
        /// con la hora en uno de los dos extremos dejaba los pagos de ese mismo día fuera de
        /// la consulta.
        /// </summary>
        private static void Rango(SqlCommand c, DateTime desde, DateTime hasta)
        {
            // Both bounds travel as SQL Date, so whatever time the DateTime carries is dropped
            // here. The day-level comparison itself lives in the SQL texts that use @desde and
            // @hasta.
            c.Parameters.Add("@desde", SqlDbType.Date).Value = desde.Date;
            c.Parameters.Add("@hasta", SqlDbType.Date).Value = hasta.Date;
        }

        /// <summary>
        /// Prepara las pólizas de los pagos del rango. Sin fecha de inicio no se genera ninguna.
        /// </summary>
        public static ResultadoPagos Preparar(
            DateTime desde,
            DateTime hasta,
            DateTime? fechaInicio,
            IReadOnlyDictionary<int, PendienteDeCompra>? porRegistrar = null)
        {
            // Checked before opening any connection, so a missing start date costs no database
            // work.
            if (fechaInicio is null)
                return new ResultadoPagos
                {
                    Aviso = "Falta la FECHA DE INICIO de las pólizas de compras y pagos. " +
                            "Sin ella no se genera ninguna: los pagos los sigue asentando la " +
                            "póliza mensual de proveedores."
                };

            // Every failure inside, whether opening the connection, probing the schema or reading,
            // is logged and turned into an Aviso. This overload therefore returns a ResultadoPagos
            // instead of throwing.
            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                        "Preparar", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\PolizaPagoProveedorService.cs");
                // Runs without a transaction. The two extra start dates come from
                // FechasInicioContables under the keys shown, while callers of the internal
                // overload may leave them null.
                return Preparar(cnn, null, desde, hasta, fechaInicio, porRegistrar,
                    inicioCreditos: FechasInicioContables.Leer("DEVOLUCIONES_NOTAS_PROVEEDOR"),
                    inicioNotas: FechasInicioContables.Leer("OTROS_CARGOS_IVA"));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error("[PolizaPagoProveedorService] " + ex.Message, ex);
                return new ResultadoPagos { Aviso = "No se pudieron leer los pagos a proveedores.\n" + ex.Message };
            }
        }

        /// <summary>
        /// Works on a caller-supplied open connection and optional transaction, so it can run
        /// inside a larger unit of work. The reads below depend on each other's results and must
        /// keep their order.
        /// </summary>
        internal static ResultadoPagos Preparar(
            SqlConnection cnn, SqlTransaction? trx, DateTime desde, DateTime hasta, DateTime? fechaInicio,
            IReadOnlyDictionary<int, PendienteDeCompra>? porRegistrar = null,
            DateTime? inicioCreditos = null, DateTime? inicioNotas = null)
        {
            // Repeated because internal callers reach this overload directly, without the public
            // one's check.
            if (fechaInicio is null)
                return new ResultadoPagos
                {
                    Aviso = "Falta la FECHA DE INICIO de las pólizas de compras y pagos. " +
                            "Sin ella no se genera ninguna: los pagos los sigue asentando la " +
                            "póliza mensual de proveedores."
                };

            // La consulta empieza en la fecha de inicio cuando el rango abre antes de ella.
            DateTime inicio = desde.Date < fechaInicio.Value.Date ? fechaInicio.Value.Date : desde.Date;

            // With no PagosProveedores table the result carries neither payments nor annulments.
            var op = Sondear(cnn, trx, out bool hayPagos);
            if (!hayPagos)
                return new ResultadoPagos { Aviso = "Esta base no tiene la tabla de pagos a proveedores." };
            // D treats a role that is absent and a role whose account is blank the same way, as
            // null. Only the PROVEEDORES role is turned into an empty string instead.
            var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);

            string? D(string rol) => roles.TryGetValue(rol, out var c) && !string.IsNullOrWhiteSpace(c) ? c : null;
            var p = new CuentasPagoProveedor(
                D("PROVEEDORES") ?? "",
                D("CAJA"),
                D("BANCOS"),
                D("IVA_ACREDITABLE"),
                D("UTILIDAD_CAMBIARIA"),
                D("PERDIDA_CAMBIARIA"),
                D("IVA_RETENIDO"),
                D("ISR_RETENIDO_HONORARIOS"),
                D("ISR_RETENIDO_ARRENDAMIENTO"),
                D("ISR_RETENIDO_OTROS"), D("IMPUESTOS_LOCALES_RETENIDOS"));

            // Las anulaciones no dependen del rango: se leen antes de cortarlo.
            var anulaciones = LeerAnulaciones(cnn, trx, op);

            // Worked example: with fechaInicio on day 10 and a range of days 1 to 5, inicio
            // becomes day 10 and hasta is earlier. The function returns here with only the
            // annulments. With a range of days 8 to 20, the queries run from day 10 to day 20.
            if (hasta.Date < inicio)
                return new ResultadoPagos
                {
                    Anulaciones = anulaciones,
                    Aviso = $"El rango termina antes de la fecha de inicio ({fechaInicio:dd/MM/yyyy}): los pagos " +
                            "de esas fechas los asienta la póliza mensual de proveedores."
                };

            // The tuple fields follow the reader columns below in order. Only the nullable bank,
            // cheque and form-of-payment columns become null.
            var pagos = new List<(int idPago, string folio, DateTime fecha, string proveedor, decimal
                aPesos, int? idFormaPago, string formaPago, bool cancelado,
                string? cuentaBanco, string? nombreBanco, int? numeroCheque)>();
            using (var cmd = new SqlCommand(PolizaPagoProveedorSql.Pagos(op), cnn, trx))
            {
                Rango(cmd, inicio, hasta);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Convert.ToInt32, ToDateTime, ToDecimal and ToBoolean throw on DBNull, so
                    // IdPago, Fecha, ImportePesos and Cancelado must come back non-null from the
                    // SQL. Folio, Proveedor and FormaPago fall back to an empty string.
                    pagos.Add((
                        Convert.ToInt32(r["IdPago"]),
                        r["Folio"]?.ToString() ?? "", Convert.ToDateTime(r["Fecha"]),
                        r["Proveedor"]?.ToString() ?? "",
                        Convert.ToDecimal(r["ImportePesos"]),
                        r["IdFormaPago"] != DBNull.Value ? Convert.ToInt32(r["IdFormaPago"]) : (int?)null,
                        r["FormaPago"]?.ToString() ?? "",
                        Convert.ToBoolean(r["Cancelado"]),
                        r["CuentaBanco"] == DBNull.Value ? null : r["CuentaBanco"]?.ToString(),
                        r["NombreCuentaBancaria"] == DBNull.Value ? null : r["NombreCuentaBancaria"]?.ToString(),
                        r["NumeroCheque"] != DBNull.Value ? Convert.ToInt32(r["NumeroCheque"]) : (int?)null));
                }
            }

            // For each purchase application, aPesos is the amount applied in pesos and pagado is
            // PagadoPesos. Both are kept because they can differ, and later steps use one or the
            // other.
            var aplic = new List<(int idPago, int idCompra, decimal aPesos, decimal pagado, DateTime fechaPago, bool cancelado)>();
            using (var cmd = new SqlCommand(PolizaPagoProveedorSql.Aplicaciones(op), cnn, trx))
            {
                Rango(cmd, inicio, hasta);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    aplic.Add((Convert.ToInt32(r["IdPago"]), Convert.ToInt32(r["IdCompra"]),
                               Convert.ToDecimal(r["AplicadoPesos"]), Convert.ToDecimal(r["PagadoPesos"]),
                               Convert.ToDateTime(r["FechaPago"]), Convert.ToBoolean(r["Cancelado"])));
            }

            // Keyed by IdCompra, so a repeated row replaces the earlier one. A null IvaPendiente
            // reads as 0 and a null account as null.
            var compras = new Dictionary<int, (string folio, DateTime fecha, decimal total, int? idPoliza, decimal ivaPendiente, string? cuentaPendiente)>();
            using (var cmd = new SqlCommand(PolizaPagoProveedorSql.Compras(op), cnn, trx))
            {
                Rango(cmd, inicio, hasta);
                // These texts are values the SQL matches against. @mC and @oC are the same module
                // and origin that purchase policies carry in the annulment query further down.
                cmd.Parameters.AddWithValue("@cIva", "IVA pendiente de acreditar");
                cmd.Parameters.AddWithValue("@mC", "Compras");
                cmd.Parameters.AddWithValue("@oC", "Compra");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    compras[Convert.ToInt32(r["IdCompra"])] = (
                        r["Folio"]?.ToString() ?? "", Convert.ToDateTime(r["Fecha"]),
                        Convert.ToDecimal(r["Total"]),
                        r["IdPolizaCompra"] != DBNull.Value ? Convert.ToInt32(r["IdPolizaCompra"]) : (int?)null,
                        r["IvaPendiente"] == DBNull.Value ? 0m : Convert.ToDecimal(r["IvaPendiente"]),
                        r["CuentaPendiente"] == DBNull.Value ? null : r["CuentaPendiente"].ToString());
            }

            // Lo mismo, pero de Gastos: un pago también puede liquidar gastos.
            bool gastosExisten;
            // Expense applications are read only when both the Gastos table and its Folio column
            // exist. A null scalar counts as absent.
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.Gastos','U') IS NOT NULL AND COL_LENGTH('dbo.Gastos','Folio') IS NOT NULL THEN 1 ELSE 0 END",
                cnn, trx))
                gastosExisten = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;

            // Unlike purchases, expense applications carry only the applied amount, with no
            // separate paid amount.
            var aplicGastos = new List<(int idPago, int idGasto, decimal aPesos, DateTime fechaPago, bool cancelado)>();
            var gastosPagados = new Dictionary<int, (string folio, DateTime fecha, decimal monto, int? idPoliza, decimal ivaPendiente, string? cuentaPendiente)>();
            // Las retenciones que el gasto deja por efectuar al pagarse.
            var retGasto = new Dictionary<int, List<RetencionPorEfectuar>>();
            // An empty SQL text means expenses can't be queried. All three expense reads are then
            // skipped and the three collections stay empty.
            string aplicGSql = PolizaPagoProveedorSql.AplicacionesAGastos(op, gastosExisten);
            if (aplicGSql.Length > 0)
            {
                using (var cmd = new SqlCommand(aplicGSql, cnn, trx))
                {
                    Rango(cmd, inicio, hasta);
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        aplicGastos.Add((Convert.ToInt32(r["IdPago"]), Convert.ToInt32(r["IdGasto"]),
                                         Convert.ToDecimal(r["AplicadoPesos"]),
                                         Convert.ToDateTime(r["FechaPago"]), Convert.ToBoolean(r["Cancelado"])));
                }

                using (var cmd = new SqlCommand(PolizaPagoProveedorSql.GastosPagados(op, gastosExisten), cnn, trx))
                {
                    Rango(cmd, inicio, hasta);
                    cmd.Parameters.AddWithValue("@cIva", "IVA pendiente de acreditar");
                    cmd.Parameters.AddWithValue("@mG", "Gastos");
                    cmd.Parameters.AddWithValue("@oG", "Gasto");
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                        gastosPagados[Convert.ToInt32(r["IdGasto"])] = (
                            r["Folio"]?.ToString() ?? "", Convert.ToDateTime(r["Fecha"]),
                            Convert.ToDecimal(r["Total"]),
                            r["IdPolizaGasto"] != DBNull.Value ? Convert.ToInt32(r["IdPolizaGasto"]) : (int?)null,
                            r["IvaPendiente"] == DBNull.Value ? 0m : Convert.ToDecimal(r["IvaPendiente"]),
                            r["CuentaPendiente"] == DBNull.Value ? null : r["CuentaPendiente"].ToString());
                }

                // The retentions that each expense leaves to be withheld at payment time, grouped
                // into one list per IdGasto.
                using (var cmd = new SqlCommand(PolizaPagoProveedorSql.RetencionesDeGastos(op, gastosExisten), cnn, trx))
                {
                    Rango(cmd, inicio, hasta);
                    cmd.Parameters.AddWithValue("@mG", "Gastos");
                    cmd.Parameters.AddWithValue("@oG", "Gasto");
                    cmd.Parameters.AddWithValue("@pRet", "Por efectuar al pagar — %");
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // The first row of an expense creates its list, and later rows of that
                        // expense append to it.
                        int id = Convert.ToInt32(r["IdGasto"]);
                        if (!retGasto.TryGetValue(id, out var l)) retGasto[id] = l = new List<RetencionPorEfectuar>();
                        // @pRet ends in %, matching concepts that start with the fixed prefix. The
                        // slice keeps what follows the prefix, so "Por efectuar al pagar — X"
                        // becomes "X". Every row's Concepto therefore has to be at least as long
                        // as that prefix.
                        l.Add(new RetencionPorEfectuar(
                            r["Cuenta"]?.ToString() ?? "",
                            (r["Concepto"]?.ToString() ?? "")["Por efectuar al pagar — ".Length..],
                            Convert.ToDecimal(r["Importe"])));
                    }
                }
            }

            // Los gastos usan la fecha de inicio de la contabilización automática.
            DateTime? fgPago = aplicGastos.Count > 0 ? ContabilizacionAutomaticaConfig.FechaInicio() : null;

            // Payment id to the policy id already written for it. A repeated row keeps the last
            // one. The map serves both to skip the on-account distribution and to mark the payment
            // as already booked.
            var pagoPolizas = new Dictionary<int, int>();
            using (var cmd = new SqlCommand(PolizaPagoProveedorSql.PolizasDePago, cnn, trx))
            {
                Rango(cmd, inicio, hasta);
                cmd.Parameters.AddWithValue("@mP", "Proveedores");
                cmd.Parameters.AddWithValue("@oP", "PagoProveedor");
                using var r = cmd.ExecuteReader();
                while (r.Read()) pagoPolizas[Convert.ToInt32(r["IdPago"])] = Convert.ToInt32(r["IdPoliza"]);
            }

            // Only non-cancelled purchase applications count, each purchase once. The lambda gives
            // each purchase its pending VAT and total. It takes the VAT from porRegistrar when the
            // purchase still has no policy and is being registered in this run, the same choice
            // made per application below. It returns null for purchases that weren't read.
            var reclas = ReclasificacionConCreditos(
                cnn, trx, inicioCreditos, aplic.Where(x => !x.cancelado).Select(x => x.idCompra).Distinct().ToList(),
                id => compras.TryGetValue(id, out var c)
                    ? ((decimal ivaPendiente, decimal total)?)(
                        (c.idPoliza is null && porRegistrar is not null && porRegistrar.TryGetValue(id, out var pen)
                            ? pen.Iva : c.ivaPendiente,
                        c.total))
                    : null,
                FechasInicioContables.Leer("CREDITOS_PROVEEDOR_APLICADOS"));

            // When this comes back null, PagadoAntes counts only direct applications and no
            // payment spreads its remainder to other documents.
            RepartoPagosACuenta? reparto = RepartoPagosACuenta.Leer(
                cnn, trx, op, inicio, hasta, fechaInicio.Value, inicioCreditos, inicioNotas,
                porRegistrar, D("IVA_PENDIENTE_ACREDITAR"),
                FechasInicioContables.Leer("CREDITOS_PROVEEDOR_APLICADOS"));

            // Lo que los pagos anteriores (por fecha y, el mismo día, por número) ya aplicaron a
            // la compra, incluido lo que les tocó de un reparto a cuenta.
            decimal PagadoAntes(int idCompra, int idPago, DateTime fecha)
            {
                // A payment counts as earlier if its date is earlier, or if it falls on the same
                // date with a smaller id. Cancelled applications never count. Example: payments 7
                // and 9 on the same day apply 100 and 50 to purchase 3. For payment 9 this gives
                // 100, and for payment 7 it gives 0.
                var porFactura = aplic
                    .Where(x => x.idCompra == idCompra && x.idPago != idPago && !x.cancelado
                                && (x.fechaPago < fecha || x.fechaPago == fecha && x.idPago < idPago))
                    .GroupBy(x => x.idPago)
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.aPesos));
                // Without a distribution, the answer is just the sum of the earlier direct
                // applications.
                if (reparto is null) return porFactura.Values.Sum();
                // Takes the union of the earlier payments with direct applications and the
                // payments that spread a remainder to this purchase. Contribucion then combines,
                // per payment, its direct amount, or 0 if it has none, with what it distributed to
                // the purchase.
                return porFactura.Keys
                    .Union(reparto.PagosQueRepartieronA("COMPRA", idCompra, idPago))
                    .Sum(q => PagoACuentaPlan.Contribucion(
                        porFactura.TryGetValue(q, out var previo) ? previo : 0m,
                        reparto.Repartido(q, "COMPRA", idCompra)));
            }

            // Collects notices from the distribution, each prefixed with the payment's folio, to
            // be joined into the final Aviso.
            var avisos = new List<string>();
            var salida = new List<PagoConPlan>();

            // Each payment gets exactly one PagoConPlan, in the order the payment query returned
            // them.
            foreach (var p0 in pagos)
            {
                // Holds the purchase applications, then the expense applications, then any
                // on-account amounts, all in one list.
                var apls = new List<AplicacionACompra>();
                // In the purchase loop, a later blocked purchase replaces an earlier message. The
                // expense loop and the distribution only set it when it is still empty.
                string? bloqueo = null;
                foreach (var a in aplic.Where(x => x.idPago == p0.idPago))
                {
                    // A purchase missing from compras leaves c at its default: null folio, zero
                    // total, null policy and minimum date. Because of that date it never blocks,
                    // and its folio falls back to its id.
                    compras.TryGetValue(a.idCompra, out var c);
                    decimal pagadoAntes = PagadoAntes(a.idCompra, p0.idPago, p0.fecha);

                    // The choice of VAT source has three cases. A purchase with no policy that is
                    // listed in porRegistrar takes its VAT and account from there. A purchase with
                    // no policy, dated on or after fechaInicio, blocks a non-cancelled payment.
                    // Every other purchase keeps the values read from the database.
                    decimal iva = c.ivaPendiente;
                    string? cuentaIva = c.cuentaPendiente;
                    // Si la compra se registra en esta misma corrida, su IVA pendiente viene de fuera.
                    if (c.idPoliza is null && porRegistrar is not null &&
                        porRegistrar.TryGetValue(a.idCompra, out var pen))
                    { iva = pen.Iva; cuentaIva = pen.Cuenta; }
                    else if (c.idPoliza is null && c.fecha.Date >= fechaInicio.Value.Date
                        && !p0.cancelado)
                        bloqueo = $"La compra {c.folio} (del {c.fecha:dd/MM/yyyy}) todavía no tiene su póliza: " +
                                  "regístrela primero; asentar el pago antes dejaría su IVA pendiente sin acreditar.";

                    // The reclassification is looked up by (purchase, payment). The paid amount is
                    // passed only when it differs from the applied one: applied 1000 and paid 1020
                    // passes 1020, while equal amounts pass null. Purchases carry no retention
                    // list.
                    apls.Add(new AplicacionACompra(
                        a.idCompra, c.folio ?? a.idCompra.ToString(),
                        c.total, iva, cuentaIva, pagadoAntes, a.aPesos,
                        reclas.TryGetValue((a.idCompra, p0.idPago), out var rcl) ? rcl : (decimal?)null,
                        a.pagado != a.aPesos ? a.pagado : (decimal?)null,
                        null));
                }

                // Lo que el pago le liquidó a gastos se agrega a la misma lista.
                foreach (var a in aplicGastos.Where(x => x.idPago == p0.idPago))
                {
                    // A missing expense leaves g at its default, so its folio falls back to "G-"
                    // plus the id.
                    gastosPagados.TryGetValue(a.idGasto, out var g);
                    // Uses the same ordering rule as PagadoAntes, by date and then by payment id
                    // on the same day, but has no distribution part.
                    decimal liquidadoAntes = aplicGastos
                        .Where(x => x.idGasto == a.idGasto && x.idPago != p0.idPago && !x.cancelado
                                    && (x.fechaPago < p0.fecha || x.fechaPago == p0.fecha && x.idPago < p0.idPago))
                        .Sum(x => x.aPesos);

                    // fgPago is null when this payment run has no expense applications or no
                    // automatic-posting start date, and then expenses never block. An expense
                    // without a policy, dated on or after that start date, blocks a non-cancelled
                    // payment.
                    if (g.idPoliza is null && fgPago is { } fgi && g.fecha.Date >= fgi.Date && !p0.cancelado && bloqueo is null)
                        bloqueo = $"El gasto {g.folio} (del {g.fecha:dd/MM/yyyy}) todavía no tiene su póliza: contabilícelo " +
                                  "primero; asentar el pago antes dejaría su IVA pendiente sin acreditar.";

                    // El gasto se salda por su neto de retenciones.
                    retGasto.TryGetValue(a.idGasto, out var retsG);
                    // Example: an expense of 1160 with retentions of 100 and 6.67 is settled for
                    // 1053.33. An expense with no retention list keeps its full amount.
                    decimal netoG = g.monto - (retsG is null ? 0m : retsG.Sum(x => x.Importe));
                    // The negated id marks the entry as an expense. RazonDelPago later splits
                    // purchases from expenses by this sign.
                    apls.Add(new AplicacionACompra(
                        -a.idGasto, g.folio ?? "G-" + a.idGasto.ToString(CultureInfo.InvariantCulture),
                        netoG, g.ivaPendiente, g.cuentaPendiente, liquidadoAntes, a.aPesos,
                        null, null, retsG));
                }

                // A payment that already has a policy never spreads a remainder, so an existing
                // booking is not distributed again.
                bool yaTieneBase = pagoPolizas.ContainsKey(p0.idPago);
                IReadOnlyList<(DocumentoPorPagar doc, decimal monto)> recibe = Array.Empty<(DocumentoPorPagar, decimal)>();
                // Only payments whose form of payment maps to Caja or Bancos can spread a
                // remainder.
                var ido = ComprasPagosContables.DestinoDe(p0.idFormaPago);
                // El remanente no aplicado de un pago se reparte a cuenta de otros documentos.
                if (reparto is not null && !p0.cancelado && !yaTieneBase
                    && (ido == DestinoPagoProveedor.Caja || ido == DestinoPagoProveedor.Bancos))
                {
                    // What the payment already covers: PagadoPesos for purchases plus the applied
                    // amount for expenses. Remanente works out the leftover from this and the
                    // payment's amount, and only a positive leftover is spread.
                    decimal entra = aplic.Where(x => x.idPago == p0.idPago).Sum(x => x.pagado)
                                  + aplicGastos.Where(x => x.idPago == p0.idPago).Sum(x => x.aPesos);
                    decimal remanente = PagoACuentaPlan.Remanente(p0.aPesos, entra);
                    if (remanente > 0)
                    {
                        // This payment's applied amount per purchase, given to Repartir alongside
                        // the remainder.
                        var cuadreReparto = aplic
                            .Where(x => x.idPago == p0.idPago)
                            .GroupBy(x => x.idCompra)
                            .ToDictionary(g => g.Key, g => g.Sum(x => x.aPesos));
                        // The delegate is passed so that the razón social lookup runs only if
                        // Repartir asks for it.
                        int idPagoRz = p0.idPago;
                        DateTime fechaRz = p0.fecha;

                        var t = reparto.Repartir(p0.idPago, p0.fecha, remanente,
                            cuadreReparto, () => RazonDeQuienPago(cnn, trx, idPagoRz, fechaRz));

                        // A block from the distribution only fills an empty bloqueo. Notices are
                        // kept with the payment's folio.
                        if (t.Bloqueo is not null && bloqueo is null) bloqueo = t.Bloqueo;
                        if (t.Aviso is not null) avisos.Add("Pago " + p0.folio + ": " + t.Aviso);
                        recibe = t.Reparto;
                        // Each on-account document is also added as an application, so the plan
                        // books it with the rest.
                        foreach (var (doc, mto) in recibe) apls.Add(PagoACuentaPlan.ComoAplicacion(doc, mto));
                    }
                }

                var pagado = new PagoProveedorParaAsentar(
                    p0.idPago, p0.folio, p0.fecha, p0.proveedor, p0.aPesos, ido,
                    p0.formaPago, apls,
                    p0.cuentaBanco, p0.nombreBanco, p0.numeroCheque);
                // The plan is computed from the payment and the role accounts, whatever its state.
                // Registrable decides later whether it is written.
                var plan = PolizaPagoProveedorPlan.Calcular(pagado, p);
                // yaHay is the same policy id that made yaTieneBase true, now kept on the row.
                int? yaHay = pagoPolizas.TryGetValue(p0.idPago, out var pid) ? pid : (int?)null;

                // El reparto se anota al evaluarse, para que el siguiente pago de la misma
                // corrida no vuelva a repartir el mismo remanente.
                var evaluado = new PagoConPlan(pagado, plan, p0.cancelado, yaHay, bloqueo)
                    { ACuenta = recibe };
                // Only a registrable payment with a non-empty distribution reserves it. A blocked,
                // cancelled or already-booked payment leaves the remainder free for the next one.
                if (reparto is not null && evaluado.Registrable && recibe.Count > 0)
                    reparto.Anotar(p0.idPago, recibe);

                salida.Add(evaluado);
            }

            // Missing roles are gathered only from payments still to be booked, each role once, in
            // sorted order.
            var faltan = salida
                .Where(x => !x.Cancelado && x.IdPolizaExistente is null)
                .SelectMany(x => x.Plan.RolesFaltantes).Distinct().OrderBy(x => x).ToList();
            // An empty list of missing roles leaves the Aviso empty.
            string aviso = faltan.Count == 0 ? ""
                : "Falta capturar la cuenta de: " + string.Join(", ", faltan) +
                  ". Se asigna en Contabilidad → Catálogo de cuentas, en la columna «Rol».";

            // The empty roles text is dropped, so with only distribution notices the Aviso starts
            // at the first of them, one per line.
            if (avisos.Count > 0)
                aviso = string.Join("\n", new[] { aviso }.Concat(avisos).Where(x => x.Length > 0));

            return new ResultadoPagos { Pagos = salida, Anulaciones = anulaciones, RolesFaltantes = faltan, Aviso = aviso };
        }

        /// <summary>
        /// El mapa de reclasificación de los créditos de ESTAS compras, o vacío si no hay
        /// ninguno. <paramref name="compra"/> da el IVA pendiente y el total de cada compra.
        /// </summary>
        private static Dictionary<(int idCompra, int idPago), decimal> ReclasificacionConCreditos(
            SqlConnection cnn, SqlTransaction? trx, DateTime? inicioCreditos,
            IReadOnlyCollection<int> idsCompras,
            Func<int, (decimal ivaPendiente, decimal total)?> compra,
            DateTime? inicioAplicaciones = null)
        {
            // Keyed by (purchase, payment), holding the amount to reclassify for that payment on
            // that purchase.
            var rec = new Dictionary<(int idCompra, int idPago), decimal>();
            // Basta con cualquiera de los dos cortes: el de los créditos o el de sus aplicaciones.
            if (idsCompras.Count == 0 || (inicioCreditos is null && inicioAplicaciones is null))
                return rec;
            // Neither credit source being available means there is nothing to reclassify.
            var op = CreditosProveedorContables.Sondear(cnn, trx);
            if (!op.Libro && !op.Notas)
                return rec;

            // Credits are read only when their start date is set, and credit applications only
            // when theirs is. Either one alone is enough to continue.
            var ventas = inicioCreditos is { } d0
                ? CreditosProveedorContables.CreditosDeCompras(cnn, trx, op, idsCompras, d0)
                : new List<CreditosProveedorContables.CreditoLeido>();
            var apls = inicioAplicaciones is { } d1
                ? CreditosProveedorContables.AplicacionesDeCreditos(cnn, trx, op, idsCompras, d1)
                : new List<CreditosProveedorContables.AplicacionLeida>();
            if (ventas.Count == 0 && apls.Count == 0)
                return rec;

            // Only purchases touched by a credit or a credit application are walked.
            var afectadas = ventas.Select(c => c.IdCompra)
                .Concat(apls.Select(a => a.IdCompra)).Distinct().ToList();
            // The applications of the Clase 1 credits. Their purchases, given by Item1, are added
            // to the lines read, along with the affected purchases.
            var cascada = CreditosProveedorContables.AplicacionesDeNotas(cnn, trx,
                ventas.Where(c => c.Clase == 1).Select(c => c.Id));
            var lineas = CreditosProveedorContables.Lineas(cnn, trx, op,
                afectadas.Concat(cascada.Values.SelectMany(l => l.Select(a => a.Item1))).Distinct());
            var desgloses = CreditosProveedorContables.Desgloses(ventas, cascada, lineas);
            var pagos = CreditosProveedorContables.Pagos(cnn, trx, afectadas);

            foreach (int idCompra in afectadas)
            {
                // Purchases the lambda doesn't know about, because they weren't read in the range,
                // are skipped.
                if (compra(idCompra) is not { } datos) continue;
                // Recorrer walks the purchase's events starting from its pending VAT and total. An
                // effect is kept only when its Id is positive and fits in an int, because that Id
                // becomes the payment half of the key looked up per application.
                foreach (var efecto in IvaPendienteCompra.Recorrer(
                    datos.ivaPendiente, datos.total,
                    CreditosProveedorContables.Eventos(idCompra, pagos, ventas, desgloses,
                        apls.Select(a => (a.IdCompra, a.IdAplicacion, a.Aplicado, a.Fecha)))))
                    if (efecto.Id > 0 && efecto.Id <= int.MaxValue && efecto.Id < 1_000_000_000_000L)
                        rec[(idCompra, (int)efecto.Id)] = efecto.Reclasifica;
            }
            return rec;
        }

        /// <summary>
        /// Payment policies are listed first, then purchase policies.
        /// </summary>
        private static List<PolizaPagoProveedorService.AnulacionPendiente> LeerAnulaciones(
            SqlConnection cnn, SqlTransaction? trx, PolizaPagoProveedorSql.Opcionales op)
        {
            // Each entry names the kind of document, the policy to annul, the folio and the
            // cancellation date if one was found.
            var lista = new List<PolizaPagoProveedorService.AnulacionPendiente>();

            // Los pagos cancelados que ya tienen póliza.
            using (var cmd = new SqlCommand(PolizaPagoProveedorSql.PagosCanceladosConPoliza(op), cnn, trx))
            {
                // The same module and origin under which payment policies are written in
                // RegistrarEnTrx.
                cmd.Parameters.AddWithValue("@mP", "Proveedores");
                cmd.Parameters.AddWithValue("@oP", "PagoProveedor");
                using var r = cmd.ExecuteReader();
                // "Pago" becomes the first word of the entry's Motivo.
                while (r.Read()) lista.Add(new AnulacionPendiente("Pago", Convert.ToInt32(r["IdPoliza"]),
                    r["Folio"]?.ToString() ?? "",
                    r["FechaCancelacion"] != DBNull.Value ? Convert.ToDateTime(r["FechaCancelacion"]) : (DateTime?)null));
            }

            // Y las compras canceladas con póliza sin anular.
            using (var cmd = new SqlCommand(@"
SELECT x.IdPoliza          AS IdPoliza,
       x.IdDocumento       AS IdCompra,
       ISNULL(c.Folio, N'') AS Folio,
       (SELECT MAX(m.Fecha) FROM dbo.MovimientosProveedores m
         WHERE m.Concepto = N'CancelacionCompra'
           AND (m.IdCompra = c.IdCompra
                -- Hasta la versión 1.9.348 el renglón se escribía SIN su compra: se reconoce por la referencia que le
                -- escribía el sistema.
                OR (m.IdCompra IS NULL AND m.Referencia = N'Cancelación compra #' + CAST(c.IdCompra AS NVARCHAR(20))))) AS FechaCancelacion
  FROM dbo.Polizas x
 INNER JOIN dbo.Compras c ON c.IdCompra = x.IdDocumento
 WHERE x.Modulo = @mC AND x.Origen = @oC
   AND NOT EXISTS (SELECT 1 FROM dbo.Polizas pa_ WHERE pa_.Origen = N'Anulacion' AND pa_.IdDocumento = x.IdPoliza)
   AND ISNULL(c.Cancelada, 0) = 1
 ORDER BY x.IdPoliza", cnn, trx))
            {
                // Takes purchase policies with no policy of origin Anulacion pointing at them,
                // whose purchase is cancelled. The cancellation date is the latest
                // CancelacionCompra movement, matched by IdCompra or, when that is null, by the
                // fixed reference text.
                cmd.Parameters.AddWithValue("@mC", "Compras");
                cmd.Parameters.AddWithValue("@oC", "Compra");
                using var r = cmd.ExecuteReader();
                // FechaCancelacion stays null when no matching movement exists, and Motivo then
                // omits the date.
                while (r.Read()) lista.Add(new AnulacionPendiente("Compra", Convert.ToInt32(r["IdPoliza"]),
                    r["Folio"]?.ToString() ?? "",
                    r["FechaCancelacion"] != DBNull.Value ? Convert.ToDateTime(r["FechaCancelacion"]) : (DateTime?)null));
            }

            return lista;
        }

        /// <summary>
        /// Opens its own connection and transaction around RegistrarEnTrx. Errors come back through
        /// motivo and a null result, and are never thrown to the caller.
        /// </summary>
        public static int? Registrar(PolizaPagoProveedorService.PagoConPlan p, out string motivo)
        {
            motivo = "";
            // A null or non-registrable payment returns its Estado text, or a fixed message for
            // null, without touching the database.
            if (p is null || !p.Registrable)
            { motivo = p?.Estado ?? "No hay pago que registrar."; return null; }

            try
            {
                using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("Registrar", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\PolizaPagoProveedorService.cs");
                using var trx = cnn.BeginTransaction();
                try
                {
                    int? id = PolizaPagoProveedorService.RegistrarEnTrx(cnn, trx, p, out motivo);
                    // A null id means nothing should remain, so everything written in the
                    // transaction so far is rolled back. A failed rollback is ignored so the
                    // motivo from RegistrarEnTrx survives.
                    if (id is null) { try { trx.Rollback(); } catch { } return null; }
                    trx.Commit(); return id;
                }
                catch { try { trx.Rollback(); } catch { } throw; }
            }
            catch (Exception ex)
            {
                motivo = "No se pudo registrar la póliza: " + ex.Message;
                // The payment's folio is logged with the error so the failed row can be found.
                IxriZo.Helpers.AppLogger.Error("[PolizaPagoProveedorService] pago " + p.Pago.Folio + ": " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// The same registrability check as Registrar, for callers that bring their own
        /// transaction. This method is the point where the razón social is resolved, in one of two
        /// ways: a single policy, or a cross-booked pair.
        /// </summary>
        internal static int? RegistrarEnTrx(SqlConnection cnn, SqlTransaction? trx, PolizaPagoProveedorService.PagoConPlan p, out string motivo)
        {
            motivo = "";
            if (p is null || !p.Registrable)
            { motivo = p?.Estado ?? "No hay pago que registrar."; return null; }

            // Stops, with motivo set, when the documents span two razones sociales or a purchase's
            // razón social can't be resolved.
            if (!RazonDelPago(cnn, trx, p, out var rzCompra, out var rzDinero, out motivo))
                return null;

            // The store is taken from the payment's first abono movement and may be null.
            int? tienda = QuienPago(cnn, trx, p.Pago.IdPago).Tienda;

            // Si el dinero salió de otra razón social, el asiento se parte en dos pólizas.
            int? poliza = rzDinero is { } distinta
                ? RegistrarCruzado(cnn, trx, p, rzCompra, distinta, tienda, out motivo)
                : PolizaLibro.RegistrarEnTrx(cnn, trx, "Proveedores", "PagoProveedor", p.Pago.IdPago,
                    p.Pago.Folio, ConceptoDe(p), Partidas(p), out motivo, tienda, p.Pago.Fecha.Date,
                    TipoPoliza.Egreso, false, false, rzCompra);

            // Rows are written only when a policy id came back and PolizaLibro.YaEstaba(motivo) is
            // false. That writes one row per on-account document, all pointing to the returned
            // policy, which is the document-side one for a cross-booked payment.
            if (poliza is { } idPoliza && !PolizaLibro.YaEstaba(motivo))
            {
                foreach (var (doc, monto) in p.ACuenta)
                {
                    using var cmd = new SqlCommand(@"
INSERT INTO dbo.PagosACuentaAplicados (IdPagoProveedor, TipoDocumento, IdDocumento, IdPoliza, Monto)
VALUES (@pg, @td, @d, @p, @i);", cnn, trx);
                    cmd.Parameters.AddWithValue("@pg", p.Pago.IdPago);
                    cmd.Parameters.AddWithValue("@td", doc.Tipo);
                    cmd.Parameters.AddWithValue("@d", doc.Id);
                    cmd.Parameters.AddWithValue("@p", idPoliza);
                    // The amount is typed explicitly as decimal(18,2) instead of being inferred
                    // from the value.
                    cmd.Parameters.Add("@i", SqlDbType.Decimal).Value = monto;
                    cmd.Parameters["@i"].Precision = 18; cmd.Parameters["@i"].Scale = 2;
                    cmd.ExecuteNonQuery();
                }
            }

            return poliza;
        }

        /// <summary>
        /// Registra las dos pólizas de un pago que sale por OTRA razón social: la del documento,
        /// en el libro de la razón social de la compra, y la del dinero, en el de la razón
        /// social que pagó. Si la segunda falla, no se registra nada.
        /// </summary>
        private static int? RegistrarCruzado(SqlConnection cnn, SqlTransaction? trx, PolizaPagoProveedorService.PagoConPlan p,
            int? rzCompra, int rzDinero, int? tienda, out string motivo)
        {
            // The same conversion as Partidas, applied to each half that Partir returns.
            List<PolizaLibro.Partida> Lista(IReadOnlyList<PartidaIngreso> ps) =>
                ps.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList();

            // Role accounts are read again here because the related-party roles are needed only
            // for cross-booking.
            var roles = PolizaPeriodoService.LeerCuentasPorRol(cnn, trx);
            string? Rol(string rol) => roles.TryGetValue(rol, out var c) && !string.IsNullOrWhiteSpace(c) ? c : null;
            var docs = RazonSocialDeDocumentos.Leer(cnn, trx);
            // The plan's money account, Caja or Bancos. Its credit lines are the ones moved to the
            // paying razón social's book.
            string? ctaDinero = p.Plan.CuentaDinero;

            // El nombre en vez del número: así se lee en el concepto de cada póliza.
            string Nombre(int? id) => id is { } n && docs.Rs.NombreDe(n) is { Length: > 0 } nm ? $"«{nm}»" : "la otra razón social";

            // Partir splits the plan's lines into two. The predicate picks the money lines,
            // meaning credits to the money account, and the related-party debtor and creditor
            // accounts balance each half.
            var resultado = IxriZo.Core.Contabilidad.CruceRazonSocial.Partir(
                p.Plan.Partidas,
                x => ctaDinero != null && x.Cuenta == ctaDinero && x.Abono > 0,
                new IxriZo.Core.Contabilidad.CuentasPartesRelacionadas(
                    Rol("DEUDORES_PARTES_RELACIONADAS"), Rol("ACREEDORES_PARTES_RELACIONADAS")),
                Nombre(rzCompra), Nombre(rzDinero));

            // When the split can't be made, nothing is written and the reason is prefixed with the
            // payment's folio.
            if (!resultado.Emite)
            {
                motivo = "Pago " + p.Pago.Folio + ": " + resultado.Motivo;
                return null;
            }

            // The document-side policy goes in the purchase's book, with a concept naming who
            // paid.
            int? poliza = PolizaLibro.RegistrarEnTrx(cnn, trx, "Proveedores", "PagoProveedor",
                p.Pago.IdPago, p.Pago.Folio,
                ConceptoDe(p) + " — lo pagó " + Nombre(rzDinero),
                Lista(resultado.LibroDocumento), out motivo, tienda, p.Pago.Fecha.Date,
                TipoPoliza.Egreso, false, false, rzCompra);
            if (poliza is null) return null;

            // The money-side policy goes in the paying razón social's book. Its motivo is kept
            // apart so the first policy's motivo is returned unless this one fails.
            int? polizaDinero = PolizaLibro.RegistrarEnTrx(cnn, trx, "Proveedores", "PagoProveedor",
                p.Pago.IdPago, p.Pago.Folio,
                ConceptoDe(p) + " — por cuenta de " + Nombre(rzCompra),
                Lista(resultado.LibroDinero), out var motivoDinero, tienda, p.Pago.Fecha.Date,
                TipoPoliza.Egreso, false, false, rzDinero);
            if (polizaDinero is null)
            {
                motivo = motivoDinero;
                return null;
            }

            // The document-side id is returned and is the policy the on-account rows point to.
            return poliza;
        }

        /// <summary>
        /// La razón social a la que le toca registrar este pago. Un pago que cubre compras de
        /// dos razones sociales se queda sin póliza hasta asentarse a mano.
        /// </summary>
        private static bool RazonDelPago(SqlConnection cnn, SqlTransaction? trx, PolizaPagoProveedorService.PagoConPlan p, out int? idRazonSocial, out int? rzDinero, out string motivo)
        {
            // The outs start as null and empty, so every return leaves them defined.
            idRazonSocial = null; rzDinero = null; motivo = "";
            {
                // Sin la columna de razón social en las pólizas no hay nada que resolver.
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Polizas','IdRazonSocial') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                // Without the column, it returns true with both razones null and the policy is
                // written without one.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0) return true;
            }

            // Positive ids are purchases and negative ids are expenses, negated back. The
            // on-account entries also pass through this split.
            var compras = p.Pago.Aplicaciones.Select(a => a.IdCompra).Where(x => x > 0).Distinct().ToList();
            var gastos = p.Pago.Aplicaciones.Select(a => a.IdCompra).Where(x => x < 0).Select(x => -x).Distinct().ToList();
            // With no documents, the book follows whoever paid.
            if (compras.Count == 0 && gastos.Count == 0)
            { idRazonSocial = RazonDeQuienPago(cnn, trx, p); return true; }

            var razones = new List<int>();
            // Builds one parameter per id: ids 4 and 9 give "@c0, @c1". Only policies with a razón
            // social that have not been reversed count, and each razón social is added once.
            void LibrosDe(List<int> ids, string modulo, string origen)
            {
                if (ids.Count == 0) return;
                var en = string.Join(", ", ids.Select((_, i) => "@c" + i.ToString(CultureInfo.InvariantCulture)));
                using var cmd = new SqlCommand($@"
SELECT DISTINCT p.IdRazonSocial FROM dbo.Polizas p
 WHERE p.Modulo = @m AND p.Origen = @o AND p.IdDocumento IN ({en}) AND p.IdRazonSocial IS NOT NULL
   AND {PolizaLibroSql.SinContraAsiento("p")}", cnn, trx);
                cmd.Parameters.AddWithValue("@m", modulo); cmd.Parameters.AddWithValue("@o", origen);
                for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue("@c" + i.ToString(CultureInfo.InvariantCulture), ids[i]);
                using var r = cmd.ExecuteReader();
                while (r.Read()) { int x = r.GetInt32(0); if (!razones.Contains(x)) razones.Add(x); }
            }
            LibrosDe(compras, "Compras", "Compra");
            LibrosDe(gastos, "Gastos", "Gasto");

            // Si el documento todavía no tiene póliza, su libro se decide desde el documento mismo.
            if (razones.Count == 0)
            {
                // Runs only when no existing policy decided the book, and only if the razón social
                // split applies on the payment date. Only purchases are resolved here, not
                // expenses.
                var docs = RazonSocialDeDocumentos.Leer(cnn, trx);
                if (docs.Rs.Separa(p.Pago.Fecha))
                {
                    foreach (var idCompra in compras)
                    {
                        var r = docs.DeCompra(cnn, idCompra, null, p.Pago.Fecha, trx);
                        // An unresolved purchase stops the payment with that purchase's error.
                        if (!r.Resuelta) { motivo = "Pago " + p.Pago.Folio + ": " + r.Error; return false; }
                        if (r.IdRazonSocial is { } rid && !razones.Contains(rid)) razones.Add(rid);
                    }
                }
            }

            // Documents from two books would have one razón social paying another's debt, so the
            // payment is left unbooked.
            if (razones.Count > 1)
            {
                motivo = "El pago " + p.Pago.Folio + " aplica a compras asentadas en dos razones sociales: sería un RFC pagando la deuda de otro, que es un préstamo entre los dos. No se asienta: captúrelo a mano en Captura de pólizas, una en cada libro.";
                return false;
            }
            if (razones.Count == 1)
            {
                // When the payer resolves to another razón social, rzDinero is set and
                // RegistrarEnTrx cross-books the payment.
                var rzPago = RazonDeQuienPago(cnn, trx, p);
                // El dinero es de otra razón social que la deuda: el asiento se cruza.
                if (rzPago is { } rp && rp != razones[0])
                    rzDinero = rp;
            }
            // No book found leaves idRazonSocial null, and the payment still books.
            idRazonSocial = razones.Count == 1 ? (int?)razones[0] : null;
            return true;
        }

        /// <summary>
        /// La razón social con la que se capturó el pago.
        /// </summary>
        private static int? RazonDeQuienPago(SqlConnection cnn, SqlTransaction? trx, PolizaPagoProveedorService.PagoConPlan p)
        {
            // Resolves from the payment object's id and date.
            return RazonDeQuienPago(cnn, trx, p.Pago.IdPago, p.Pago.Fecha);
        }

        /// <summary>
        /// La misma resolución sin el pago como objeto: a partir de la caja y la tienda del
        /// abono del pago.
        /// </summary>
        private static int? RazonDeQuienPago(SqlConnection cnn, SqlTransaction? trx, int idPago, DateTime fecha)
        {
            // Null when the abono has neither a cash register nor a store.
            var (rzCaja, rzTienda) = QuienPago(cnn, trx, idPago);
            if (rzCaja is null && rzTienda is null) return null;

            var docs = RazonSocialDeDocumentos.Leer(cnn, trx);
            if (!docs.Rs.Separa(fecha)) return null;

            // An answer that carries a warning counts as unresolved and gives null.
            var res = docs.Rs.DeDocumento(rzCaja, null, rzTienda, fecha);
            return res.Resuelta && res.Aviso is null ? res.IdRazonSocial : null;
        }

        /// <summary>
        /// Returns the register and store of the payment's first abono, with null for whatever
        /// can't be read.
        /// </summary>
        private static (int? Caja, int? Tienda) QuienPago(SqlConnection cnn, SqlTransaction? trx, int idPago)
        {
            // Each call checks one column of MovimientosProveedores, so this method runs at most
            // four existence checks before its query.
            bool Hay(string col)
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.MovimientosProveedores', @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
                cmd.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            // Without the link to payments there is no way to find the abono.
            if (!Hay("IdPagoProveedor")) return (null, null);
            bool conCaja = Hay("IdCaja"), conTienda = Hay("IdTienda"), conConcepto = Hay("Concepto");
            if (!conCaja && !conTienda) return (null, null);

            // Missing columns are selected as NULL so that the reader positions 0 and 1 stay
            // fixed. Balance-transfer concepts are excluded, and the lowest movement id wins.
            using var c = new SqlCommand($@"
SELECT TOP 1 {(conCaja ? "IdCaja" : "CAST(NULL AS INT)")} AS IdCaja, {(conTienda ? "IdTienda" : "CAST(NULL AS INT)")} AS IdTienda
  FROM dbo.MovimientosProveedores
 WHERE IdPagoProveedor = @p AND TipoMovimiento = N'Abono'
   {(conConcepto ? "AND ISNULL(Concepto, N'') NOT IN (@env, @rec)" : "")}
 ORDER BY IdMovimientoProveedor", cnn, trx);
            c.Parameters.AddWithValue("@p", idPago);
            if (conConcepto)
            { c.Parameters.AddWithValue("@env", "SaldoFavorEnviado"); c.Parameters.AddWithValue("@rec", "SaldoFavorRecibido"); }
            using var r = c.ExecuteReader();
            // No matching abono gives both values as null.
            if (!r.Read()) return (null, null);
            int? caja = r.IsDBNull(0) ? null : r.GetInt32(0);
            int? tienda = r.IsDBNull(1) ? null : r.GetInt32(1);
            return (caja, tienda);
        }

        /// <summary>
        /// A concept reads like "Pago F-12 a &lt;supplier&gt; (&lt;form of payment&gt;)", using the
        /// payment's folio, supplier and form of payment.
        /// </summary>
        private static string ConceptoDe(PolizaPagoProveedorService.PagoConPlan p) =>
            $"Pago {p.Pago.Folio} a {p.Pago.Proveedor} ({p.Pago.FormaPago})";

        /// <summary>
        /// Copies the plan's lines into the writer's Partida type, keeping account, concept, debit
        /// and credit.
        /// </summary>
        private static List<PolizaLibro.Partida> Partidas(PolizaPagoProveedorService.PagoConPlan p) =>
            p.Plan.Partidas.Select(x => new PolizaLibro.Partida(x.Cuenta, x.Concepto, x.Cargo, x.Abono)).ToList();

        /// <summary>
        /// Para cada documento, el id de su póliza VIGENTE si ya la tiene. No cuenta la que ya
        /// esté anulada.
        /// </summary>
        public static Dictionary<int, int> PolizasVigentes(string modulo, string origen, IEnumerable<int> ids)
        {
            // A null or empty id list returns an empty map without opening a connection.
            var set = new HashSet<int>(ids ?? Array.Empty<int>());
            var resultado = new Dictionary<int, int>();
            if (set.Count == 0) return resultado;

            using var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(
                    "PolizasVigentes", "C:\\ixrizo-inst\\IxriZo\\Contabilidad\\PolizaPagoProveedorService.cs");
            // Una sola lectura por rango en vez de un IN (@v0,…), que rebasaría el límite de
            // parámetros con lotes grandes; lo que cae fuera del lote se filtra al leer.
            using var cmd = new SqlCommand(@"
SELECT x.IdDocumento, MAX(x.IdPoliza) AS IdPoliza
  FROM dbo.Polizas x
 WHERE x.Modulo = @m AND x.Origen = @o AND x.IdDocumento BETWEEN @min AND @max
   AND " + PolizaLibroSql.SinContraAsiento("x") + @"
 GROUP BY x.IdDocumento", cnn);
            cmd.Parameters.AddWithValue("@m", modulo);
            cmd.Parameters.AddWithValue("@o", origen);
            // Example: ids {5, 900} read every document from 5 to 900, and the loop keeps only 5
            // and 900. MAX picks the highest non-reversed policy per document.
            cmd.Parameters.AddWithValue("@min", set.Min());
            cmd.Parameters.AddWithValue("@max", set.Max());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int doc = Convert.ToInt32(r["IdDocumento"]);
                // Documents in the range but not in the set are dropped here.
                if (set.Contains(doc)) resultado[doc] = Convert.ToInt32(r["IdPoliza"]);
            }
            return resultado;
        }

        /// <summary>
        /// The annulment carries the Motivo text and the cancellation date, which may be null.
        /// </summary>
        public static int? Anular(PolizaPagoProveedorService.AnulacionPendiente a, out string motivo) =>
            PolizaLibro.Anular(a.IdPoliza, a.Motivo, out motivo, a.FechaCancelacion);

        /// <summary>
        /// Un pago y su plan de póliza, con lo que la pantalla necesita para marcar la fila.
        /// </summary>
        public sealed record PagoConPlan(PagoProveedorParaAsentar Pago, PlanPolizaPago Plan,
            bool Cancelado, int? IdPolizaExistente,
            // Por qué este pago no debe asentarse ahora.
            string? Bloqueo)
        {
            // Lo que el remanente del pago dejó repartido a cuenta de otros documentos.
            public IReadOnlyList<(DocumentoPorPagar doc, decimal monto)> ACuenta { get; init; } = Array.Empty<(DocumentoPorPagar, decimal)>();

            /// <summary>
            /// Needs four things at once: a plan that emits, a payment that isn't cancelled, no
            /// existing policy and no block.
            /// </summary>
            public bool Registrable => Plan.Emite && !Cancelado && IdPolizaExistente is null && Bloqueo is null;

            /// <summary>
            /// Precedence: an existing policy wins over cancellation, then a block, then the plan's
            /// own result. A cancelled payment that already has a policy therefore shows as already
            /// booked.
            /// </summary>
            public string Estado => IdPolizaExistente is not null ? $"Ya contabilizado (póliza #{IdPolizaExistente})"
                : Cancelado ? "Cancelado antes de contabilizarse: no salió dinero que asentar"
                : Bloqueo is not null ? Bloqueo
                : Plan.Emite ? "Se asienta" : Plan.Motivo;
        }

        /// <summary>
        /// Una póliza de un pago o de una compra cancelados que queda por anular.
        /// </summary>
        public sealed record AnulacionPendiente(string Documento, int IdPoliza, string Folio, DateTime? FechaCancelacion)
        {
            /// <summary>
            /// Example: Documento "Pago" and Folio "F-1" give "Pago F-1 cancelado", followed by "
            /// el " and the date in dd/MM/yyyy when one is known.
            /// </summary>
            public string Motivo => Documento + " " + Folio + " cancelado"
                + (FechaCancelacion is { } f ? $" el {f:dd/MM/yyyy}" : "");
        }

        /// <summary>
        /// Every list defaults to empty and Aviso to an empty string, so the early returns only
        /// need to set what they know.
        /// </summary>
        public sealed class ResultadoPagos
        {
            public IReadOnlyList<PolizaPagoProveedorService.PagoConPlan> Pagos { get; init; } = Array.Empty<PolizaPagoProveedorService.PagoConPlan>();
            public IReadOnlyList<PolizaPagoProveedorService.AnulacionPendiente> Anulaciones { get; init; } = Array.Empty<PolizaPagoProveedorService.AnulacionPendiente>();
            public IReadOnlyList<string> RolesFaltantes { get; init; } = Array.Empty<string>();
            public string Aviso { get; init; } = "";
        }

        /// <summary>
        /// Lo que una compra registrada EN ESTA MISMA corrida aporta antes de escribirse: su
        /// cuenta de IVA pendiente y el importe de ese IVA.
        /// </summary>
        public readonly record struct PendienteDeCompra(string Cuenta, decimal Iva);
    }
}
