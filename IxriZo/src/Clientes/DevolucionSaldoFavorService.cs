using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;
using DevolucionPlan = IxriZo.Core.Cobranza.DevolucionSaldoFavorPlan;
using OperacionCaja = IxriZo.Core.Cajas.OperacionSinPuntos;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Devolución de saldo a favor del cliente: entrega el monto que el cliente tiene a su
    /// favor (en efectivo o con otra forma de pago) y lo registra como cargo en su estado de
    /// cuenta.
    ///
    /// <para>El saldo se lee del libro de clientes (<see cref="LibroClientesSql"/>).</para>
    ///
    /// <para>Cuando el dinero sale de la caja abierta, se registra en la misma transacción una
    /// salida de caja de tipo <c>"Devuelto"</c> con el id del cliente, para que el corte
    /// cuadre.</para>
    /// </summary>
    internal static class DevolucionSaldoFavorService
    {
        /// <summary>
        /// El saldo del cliente según el libro de clientes, con su saldo inicial si la columna
        /// existe. Devuelve <c>null</c> si no hay libro o si no se pudo leer. Sin escritura.
        /// </summary>
        internal static decimal? SaldoLibro(SqlConnection cnn, SqlTransaction trx, int idCliente)
        {
            try
            {
                var esquema = LibroClientesSql.Detectar(cnn, trx);
                if (!esquema.Existe) return null;

                // The starting balance is added only when the column exists. Without it, the
                // expression gets no opening amount instead of failing on a missing column.
                bool tieneSaldoInicial = ColumnaExiste(cnn, trx, "Clientes", "SaldoInicial");
                string expresion = LibroClientesSql.ExpresionSaldoDelCliente(
                    esquema, "c.IdCliente",
                    tieneSaldoInicial ? "ISNULL(c.SaldoInicial, 0)" : null,
                    "CAST(NULL AS DECIMAL(18,2))");

                using var cmd = new SqlCommand(
                    "SELECT " + expresion + " FROM dbo.Clientes c WHERE c.IdCliente = @c", cnn, trx);
                cmd.Parameters.AddWithValue("@c", idCliente);
                object valor = cmd.ExecuteScalar();
                // A client row that does not exist, or an expression that yields NULL, gives null
                // rather than zero. Callers can then tell "no balance known" from a zero balance.
                // The value is rounded to 2 decimals, so 10.005 becomes 10.00 under banker's
                // rounding.
                return valor != null && valor != DBNull.Value
                    ? Math.Round(Convert.ToDecimal(valor), 2)
                    : (decimal?)null;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[DevolucionSaldoFavor] no se pudo leer el saldo del cliente {idCliente}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Convenience overload that opens its own connection and reads without a transaction. The
        /// result can be stale by the time any write happens, and it takes no lock.
        /// </summary>
        internal static decimal? SaldoLibro(int idCliente)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("SaldoLibro");
                return SaldoLibro(cnn, null, idCliente);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[DevolucionSaldoFavor] saldo del cliente {idCliente}: {ex.Message}");
                return null;
            }
        }

        internal sealed record Resultado(
            long IdMovimiento,
            int IdMovimientoCaja,
            decimal SaldoNuevo,
            DevolucionPlan.Plan Plan,
            IReadOnlyList<(int IdTicket, string Tipo, decimal Faltante)> TicketsReparados);

        /// <summary>
        /// Registra la devolución dentro de una transacción que abre quien llama. El orden:
        /// <list type="number">
        ///   <item>Si el dinero sale de la caja, se valida la forma de pago antes de leer nada.</item>
        ///   <item>Se bloquean los movimientos del cliente (<c>UPDLOCK, HOLDLOCK</c>) y se
        ///         reparan sus tickets pendientes
        ///         (<see cref="ReparacionSaldoService.RepararPendientesDelClienteEnTx"/>).</item>
        ///   <item>Se lee el saldo del libro y se planea la devolución.</item>
        ///   <item>Si sale de caja, se busca la apertura de la caja; sin caja abierta se rechaza
        ///         antes de escribir.</item>
        ///   <item>Se registra el cargo al cliente y, si sale de caja, la salida de caja.</item>
        /// </list>
        /// </summary>
        internal static Resultado RegistrarEnTx(
            SqlConnection cnn, SqlTransaction trx,
            int idCliente, decimal monto, bool saleDeCaja, int? idFormaPago,
            string? observaciones, int? idUsuario, int tienda, int? caja)
        {
            if (idCliente <= 0) throw new DevolucionSaldoRechazadaException("Seleccione un cliente.");

            // La forma de pago se valida antes de leer ningún saldo.
            if (saleDeCaja)
            {
                string? motivo = FormasPagoFlags.MotivoSinPuntos(OperacionCaja.DevolucionSaldoFavor, idFormaPago);
                if (motivo != null) throw new DevolucionSaldoRechazadaException(motivo);
            }

            // La reparación usa esta misma transacción: si algo se aborta más abajo,
            // se deshace junto con lo demás.
            IReadOnlyList<(int IdTicket, string Tipo, decimal Faltante)> reparados;
            // Takes UPDLOCK and HOLDLOCK on every movement row of this client and holds them until
            // the caller's transaction ends. Two refunds for the same client are therefore
            // serialized: the second one waits here, then reads the balance only after the first
            // has committed or rolled back. The count itself is discarded.
            using (var cmdMutex = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.MovimientosClientes WITH (UPDLOCK, HOLDLOCK) WHERE IdCliente = @c", cnn, trx))
            {
                cmdMutex.Parameters.AddWithValue("@c", idCliente);
                _ = cmdMutex.ExecuteScalar();
            }
            // Runs after the lock so the repair and the balance read see the same locked rows. It
            // runs before the read so that repaired tickets already count in the balance that is
            // planned against.
            reparados = ReparacionSaldoService.RepararPendientesDelClienteEnTx(
                cnn, trx, idCliente, "FrmDevolverSaldoFavor");

            decimal? saldoActual = SaldoLibro(cnn, trx, idCliente);
            // Counts as a payment only when money leaves the till with a positive payment-form id
            // that EsCreditoClientes accepts. Without a till exit this is always false.
            bool esPago = saleDeCaja && idFormaPago.HasValue && idFormaPago.Value > 0
                && FormasPagoFlags.EsCreditoClientes(idFormaPago.Value);
            DevolucionPlan.Plan plan = DevolucionPlan.Planear(saldoActual, monto, saleDeCaja, idFormaPago, esPago, true);
            if (!plan.Procede) throw new DevolucionSaldoRechazadaException(plan.Motivo);

            // La caja se busca antes de escribir nada: sin corte abierto el efectivo no tiene
            // donde caer, y un débito al cliente sin la salida de caja descuadraría el corte.
            int? idApertura = null;
            // Uses plan.SaleDeCaja, not the saleDeCaja argument, from here on. The plan decides
            // whether money actually leaves the till.
            if (plan.SaleDeCaja)
            {
                idApertura = CajaService.ObtenerAperturaEnTrx(cnn, trx, tienda, caja);
                if (!idApertura.HasValue)
                {
                    throw new DevolucionSaldoRechazadaException(
                        "La caja no está abierta: el dinero no puede salir de un corte que no existe. " +
                        "Habilite la caja, o registre la devolución sin sacar el dinero de la caja " +
                        "si se entregó por otro medio.");
                }
            }

            long idMov;
            // The charge is written with the caller's transaction, so it rolls back together with
            // the till entry if that entry fails below.
            decimal saldoNuevo = MovimientosClientesService.RegistrarMovimiento(
                idCliente, "OtrosCargos", plan.Monto, out idMov,
                idFormaPago: plan.SaleDeCaja ? (int?)plan.IdFormaPago : null,
                referencia: plan.Referencia,
                observaciones: string.IsNullOrWhiteSpace(observaciones) ? "Devolución de saldo a favor" : observaciones.Trim(),
                idUsuario: idUsuario,
                trx: trx);

            int idCaja = 0;
            if (plan.SaleDeCaja)
            {
                idCaja = CajaService.InsertarMovimientoCajaEnTrx(
                    cnn, trx,
                    tipoMovimiento: "Devuelto",
                    monto: plan.Monto,
                    motivo: $"Devolución de saldo a favor al cliente {idCliente} (movimiento {idMov})",
                    tienda: tienda,
                    caja: caja,
                    aperturaId: idApertura,
                    idUsuario: idUsuario ?? 1,
                    fechaMovimiento: HorarioSistema.AhoraServidor(cnn, trx),
                    idFormaPago: plan.IdFormaPago,
                    // El cliente que recibe el dinero.
                    idDocumento: idCliente,
                    origenDocumento: "DevolucionSaldoCliente").Item1;
                // A non-positive id means the till row was not written. Throwing here lets the
                // caller roll back the charge already written above.
                if (idCaja <= 0)
                    throw new InvalidOperationException("No se pudo escribir la salida de caja; no se registró nada.");
            }

            // IdMovimientoCaja is 0 when no money left the till.
            return new Resultado(idMov, idCaja, saldoNuevo, plan, reparados);
        }

        /// <summary>Un renglón de <c>MovimientosClientes</c> leído junto con lo que ya se canceló de él.</summary>
        internal static RenglonDevolucion? LeerRenglon(SqlConnection cnn, SqlTransaction trx, long idMovimiento, bool bloquear)
        {
            // Returns null when Concepto or Referencia is missing from the schema. CancelarEnTx
            // then reports this the same way as a movement that does not exist.
            if (!ColumnaExiste(cnn, trx, "MovimientosClientes", "Concepto") ||
                !ColumnaExiste(cnn, trx, "MovimientosClientes", "Referencia")) return null;

            string hint = bloquear ? "WITH (UPDLOCK, HOLDLOCK)" : "";
            bool tieneForma = ColumnaExiste(cnn, trx, "MovimientosClientes", "IdFormaPago");
            using var cmd = new SqlCommand($@"
SELECT m.IdCliente, m.Concepto, m.Referencia, CONVERT(INT, ISNULL(m.Activo, 1)) AS Activo, ISNULL(m.Monto, 0) AS Monto,
       {(tieneForma ? "m.IdFormaPago" : "CAST(NULL AS INT)")} AS IdFormaPago,
       ISNULL((SELECT SUM(ISNULL(x.Monto, 0)) FROM dbo.MovimientosClientes x {hint}
                WHERE x.IdCliente = m.IdCliente AND ISNULL(x.Activo, 1) = 1
                  AND x.Concepto = @conc AND LTRIM(RTRIM(ISNULL(x.Referencia, N''))) = @ref), 0) AS YaCancelado
  FROM dbo.MovimientosClientes m {hint}
 WHERE m.IdMovimientoCliente = @id", cnn, trx);
            cmd.Parameters.AddWithValue("@id", idMovimiento);
            cmd.Parameters.AddWithValue("@conc", "OtrosAbonos");
            // This must be the same reference that CancelarEnTx writes on the new credit.
            // Otherwise earlier cancellations would never be counted in YaCancelado.
            cmd.Parameters.AddWithValue("@ref", DevolucionPlan.ReferenciaCancelacion(idMovimiento));
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            return new RenglonDevolucion(
                idMovimiento,
                Convert.ToInt32(rd["IdCliente"]),
                rd["Concepto"] == DBNull.Value ? null : Convert.ToString(rd["Concepto"]),
                rd["Referencia"] == DBNull.Value ? null : Convert.ToString(rd["Referencia"]),
                Convert.ToInt32(rd["Activo"]) == 1,
                Convert.ToDecimal(rd["Monto"]),
                rd["IdFormaPago"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdFormaPago"]),
                Convert.ToDecimal(rd["YaCancelado"]));
        }

        internal sealed record RenglonDevolucion(
            long IdMovimiento,
            int IdCliente,
            string? Concepto,
            string? Referencia,
            bool Activo,
            decimal Monto,
            int? IdFormaPago,
            decimal YaCancelado);

        internal sealed record ResultadoCancelacion(
            long IdMovimiento,
            int IdMovimientoCaja,
            decimal SaldoNuevo,
            DevolucionPlan.PlanCancelacion Plan);

        /// <summary>
        /// Cancela una devolución con un abono NUEVO por el mismo monto, ligado a la original
        /// por su referencia de cancelación. Si el dinero regresa a la caja, la salida original
        /// queda y la entrada es un renglón propio en la caja abierta, así el corte refleja los
        /// dos movimientos. Mismo orden que la devolución: el bloqueo sobre los movimientos del
        /// cliente, la caja antes de escribir, y todo en la transacción de quien llama.
        /// </summary>
        internal static ResultadoCancelacion CancelarEnTx(
            SqlConnection cnn, SqlTransaction trx,
            int idCliente, long idMovimientoDevolucion,
            bool regresaACaja, int? idFormaPago, string? observaciones, int? idUsuario,
            int tienda, int? caja)
        {
            // This is the same client-wide lock as in RegistrarEnTx. It must be taken before
            // LeerRenglon, so a refund and its cancellation, or two cancellations, cannot both
            // read the same YaCancelado and each pass the plan.
            using (var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM dbo.MovimientosClientes WITH (UPDLOCK, HOLDLOCK) WHERE IdCliente = @c", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@c", idCliente);
                _ = cmd.ExecuteScalar();
            }

            RenglonDevolucion? renglon = LeerRenglon(cnn, trx, idMovimientoDevolucion, bloquear: true);
            if (renglon == null) throw new DevolucionSaldoRechazadaException("No se encontró ese movimiento en el estado de cuenta.");
            // Rejects a movement id that belongs to another client. Without this, the lock taken
            // above would not cover that row's client.
            if (renglon.IdCliente != idCliente) throw new DevolucionSaldoRechazadaException("Ese movimiento es de otro cliente. No se registró nada.");

            // Computed the same way as for the refund, but tied to the money going back into the
            // till.
            bool esPago = regresaACaja && idFormaPago.HasValue && idFormaPago.Value > 0
                && FormasPagoFlags.EsCreditoClientes(idFormaPago.Value);
            DevolucionPlan.PlanCancelacion plan = DevolucionPlan.PlanearCancelacion(
                renglon.Concepto, renglon.Referencia, renglon.Activo, renglon.Monto, renglon.YaCancelado,
                regresaACaja, idFormaPago, esPago, true);
            if (!plan.Procede) throw new DevolucionSaldoRechazadaException(plan.Motivo);

            int? idApertura = null;
            if (plan.RegresaACaja)
            {
                idApertura = CajaService.ObtenerAperturaEnTrx(cnn, trx, tienda, caja);
                if (!idApertura.HasValue)
                {
                    throw new DevolucionSaldoRechazadaException(
                        "La caja no está abierta: el dinero no puede entrar a un corte que no existe. " +
                        "Habilite la caja, o registre la cancelación sin que el dinero entre a la caja.");
                }
            }

            // Ids and amounts in references, descriptions and the audit text are formatted with
            // the invariant culture. This keeps them the same regardless of the workstation's
            // regional settings.
            var cultura = CultureInfo.InvariantCulture;
            long idMov;
            decimal saldoNuevo = MovimientosClientesService.RegistrarMovimiento(
                idCliente, "OtrosAbonos", plan.Monto, out idMov,
                idFormaPago: plan.RegresaACaja ? (int?)plan.IdFormaPago : null,
                referencia: DevolucionPlan.ReferenciaCancelacion(idMovimientoDevolucion),
                observaciones: string.IsNullOrWhiteSpace(observaciones) ? $"Cancela la devolución de saldo a favor (movimiento {idMovimientoDevolucion.ToString(cultura)})" : observaciones.Trim(),
                idUsuario: idUsuario,
                trx: trx);

            int idCaja = 0;
            if (plan.RegresaACaja)
            {
                idCaja = CajaService.InsertarMovimientoCajaEnTrx(
                    cnn, trx,
                    tipoMovimiento: "Incremento",
                    monto: plan.Monto,
                    motivo: $"Cancelación de la devolución de saldo a favor del cliente {idCliente} " +
                                  $"(movimiento {idMovimientoDevolucion.ToString(cultura)}, abono {idMov.ToString(cultura)})",
                    tienda: tienda,
                    caja: caja,
                    aperturaId: idApertura,
                    idUsuario: idUsuario ?? 1,
                    fechaMovimiento: HorarioSistema.AhoraServidor(cnn, trx),
                    idFormaPago: plan.IdFormaPago,
                    idDocumento: idCliente,
                    origenDocumento: "CancelaDevolucionSaldoCliente").Item1;
                // Same rule as for the refund: with no till row, the exception rolls back the
                // credit written above.
                if (idCaja <= 0)
                    throw new InvalidOperationException("No se pudo escribir la entrada a caja; no se registró nada.");
            }

            // The audit entry is written inside the same transaction, so it exists only if the
            // cancellation commits.
            AuditLogService.LogEnTrx(cnn, trx, "Clientes", "Cancelar devolución de saldo a favor",
                $"Cliente {idCliente}: se cancela la devolución (movimiento {idMovimientoDevolucion.ToString(cultura)}) por " +
                $"{plan.Monto.ToString("N2", cultura)} con el abono {idMov.ToString(cultura)}" +
                (plan.RegresaACaja ? $" y la entrada a caja {idCaja.ToString(cultura)}." : "; no entró dinero a la caja."),
                "Cliente", idCliente.ToString(cultura), "Info", "FrmMovimientosClientes");

            return new ResultadoCancelacion(idMov, idCaja, saldoNuevo, plan);
        }

        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction trx, string tabla, string col)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            // COL_LENGTH is given the schema-qualified name "dbo.Tabla". The check returns false
            // both for a missing column and for a missing table.
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
    }
}
