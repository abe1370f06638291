using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Compras
{
    /// <summary>
    /// Cancelación de una compra + reverso de cuentas por pagar + reverso de inventario
    /// + reverso de caja.
    /// </summary>
    public static class CompraCancelacionService
    {
        /// <summary>
        /// Cancela la compra, la desaplica de cuentas por pagar y la revierte del inventario.
        /// Todo va en UNA transacción: si algo falla, no se cancela nada.
        /// </summary>
        public static CompraCajaResultado CancelarCompra(int idCompra, string motivo = null, int? idUsuario = null)
        {
            if (idCompra <= 0) throw new ArgumentException("IdCompra inválido.", nameof(idCompra));

            using (var cnn = SqlConnectionFactory.OpenNew("CancelarCompra", @"C:\ixrizo-inst\IxriZo\Compras\CompraCancelacionService.cs"))
            using (var trx = cnn.BeginTransaction())
            {
                try
                {
                    var plan = CancelarCompraEnTrx(cnn, trx, idCompra, motivo, idUsuario);
                    trx.Commit();
                    return plan;
                }
                catch
                {
                    try { trx.Rollback(); }
                    catch (Exception ex) { AppLogger.Debug("[CompraCancelacionService] " + ex.Message); }
                    throw;
                }
            }
        }

        /// <summary>Núcleo en trx dado (reusable desde otro proceso transaccional).</summary>
        internal static CompraCajaResultado CancelarCompraEnTrx(
            SqlConnection cnn, SqlTransaction trx, int idCompra, string motivo, int? idUsuario)
        {
            // ---- 1. La compra debe existir y estar vigente ----
            int idProveedor;
            decimal totalOriginal;
            bool yaCancelada;

            // UPDLOCK holds the purchase row until commit. A second cancellation of the same
            // purchase waits here and then sees Cancelada = 1.
            using (var cmd = new SqlCommand(@"
                    SELECT IdProveedor, ISNULL(SaldoPendiente, Total), ISNULL(Cancelada, 0)
                    FROM dbo.Compras WITH (UPDLOCK, ROWLOCK)
                    WHERE IdCompra = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idCompra);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read())
                        throw new InvalidOperationException($"No existe la compra #{idCompra}.");
                    idProveedor = Convert.ToInt32(rd[0]);
                    totalOriginal = Convert.ToDecimal(rd[1]);
                    yaCancelada = Convert.ToBoolean(rd[2]);
                }
            }

            // Idempotencia: cancelarla dos veces NO vuelve a mover caja ni a cancelar pagos.
            if (yaCancelada)
            {
                // An empty result means a repeat cancellation makes no cash movements and gives no
                // notice.
                return new CompraCajaResultado();
            }

            // ¿Existe la columna? En bases que no la tienen, usar una columna inexistente
            // abortaría la cancelación de cualquier compra.
            bool hayMarcaPago;
            using (var cmdEx = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.PagosProveedores','CapturadoConCompra') IS NULL THEN 0 ELSE 1 END",
                cnn, trx))
            {
                hayMarcaPago = Convert.ToInt32(cmdEx.ExecuteScalar() ?? 0) == 1;
            }

            // ---- 2. Lotes de pago a proveedor que apliquen esta compra ----
            //  * Un lote capturado con la compra o de contado se cancela con ella.
            //  * Cualquier otro pago registrado después BLOQUEA la cancelación: el usuario
            //    debe cancelar primero esos pagos.
            var lotes = new List<(int IdPago, bool ConCompra)>();
            using (var cmd = new SqlCommand(@"
                    SELECT DISTINCT p.IdPagoProveedor,
                           " + (hayMarcaPago ? "CAST(ISNULL(p.CapturadoConCompra, 0) AS BIT)" : "CAST(0 AS BIT)") +
                           @" AS ConCompra
                    FROM dbo.PagosProveedoresAplicaciones a
                    INNER JOIN dbo.PagosProveedores p ON p.IdPagoProveedor = a.IdPagoProveedor
                    WHERE a.IdDocumento = @id AND a.TipoDocumento = 'COMPRA'
                      AND ISNULL(p.Cancelado, 0) = 0", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idCompra);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        lotes.Add((rd.GetInt32(0), rd.GetBoolean(1)));
            }

            var lotesACancelar = new List<int>();
            int lotesBloqueados = 0;
            foreach (var (idPago, conCompra) in lotes)
            {
                // Payments captured with the purchase, or cash payments, are cancelled along with
                // it. Any other live payment blocks the whole cancellation.
                if (conCompra || IxriZo.Proveedores.MovimientosProveedoresService.PagoEsDeContado(idPago, trx))
                {
                    lotesACancelar.Add(idPago);
                }
                else
                {
                    lotesBloqueados++;
                }
            }

            // Throwing here, before any write, rolls back the whole transaction, so nothing has
            // changed yet.
            if (lotesBloqueados > 0)
            {
                throw new InvalidOperationException(
                    $"La compra tiene {lotesBloqueados} pago(s) a proveedor registrados DESPUÉS de capturarla. Cancele primero " +
                    "esos pagos (Compras y Proveedores → Cuentas por pagar → Pagos Detallados → Cancelar pago seleccionado) y vuelva a intentar.");
            }

            // ---- 3. Inventario: reversión de las ENTRADAS ligadas a ESTA compra ----
            InventarioService.RegistrarReversionEntradaPorDocumento(
                idCompra, "Compra", motivo ?? $"Cancelación de compra #{idCompra}", trx);

            // ---- 3b. Reversión de los créditos de devolución aplicados a la compra ----
            // El reverso del cargo al proveedor se asienta por el saldo bruto: saldo vigente
            // más el crédito devuelto.
            var creditosDesaplicados = CreditoProveedorRepo.DesaplicarEnTx("COMPRA", idCompra, cnn, trx);
            decimal totalCreditoDevuelto = 0m;
            foreach (var cr in creditosDesaplicados)
            {
                totalCreditoDevuelto += cr.Importe;
            }

            // The reversal covers the balance plus the returned credit. Example: a balance of
            // 300.00 plus 200.00 of credit posts 500.00.
            decimal totalACancelarCxp = Math.Round(totalOriginal + totalCreditoDevuelto, 2, MidpointRounding.AwayFromZero);
            // A zero result, meaning the purchase was fully paid and had no credit, posts no
            // supplier movement.
            if (totalACancelarCxp > 0m)
            {
                IxriZo.Proveedores.MovimientosProveedoresService.RegistrarMovimiento(
                    idProveedor,
                    "CancelacionCompra",
                    totalACancelarCxp,
                    idCompra: idCompra,
                    referencia: $"Cancelación compra #{idCompra}",
                    observaciones: motivo,
                    idUsuario: idUsuario,
                    idTiendaAsiento: null,
                    trx: trx);
            }

            // ---- 4. Caja: reverso de lo cobrado por la compra ----
            // Se calcula ANTES de cancelar la compra y los pagos para que no vea estado ya
            // revertido.
            var planCaja = IxriZo.Cajas.CajaService.RevertirCompraEnCaja(
                Program.IdTienda, Program.IdCaja, idCompra, trx,
                motivo ?? $"Cancelación de compra #{idCompra}");

            // ---- 4b. Pagos de la compra y sus cheques ----
            foreach (var idPago in lotesACancelar)
            {
                // The Cancelado = 0 condition makes the update idempotent if the same payment is
                // reached again.
                using (var cmdM = new SqlCommand(
                    "UPDATE dbo.PagosProveedores SET Cancelado = 1 WHERE IdPagoProveedor = @p " +
                    "AND ISNULL(Cancelado, 0) = 0",
                    cnn, trx))
                {
                    cmdM.Parameters.AddWithValue("@p", idPago);
                    cmdM.ExecuteNonQuery();
                    IxriZo.Bancos.ChequeService.CancelarDelPagoEnTx(cnn, trx, idPago,
                        "Se canceló la compra: " + (motivo ?? string.Empty), idUsuario);
                }
            }

            // ---- 4c. Bitácora del crédito de devolución retirado ----
            if (creditosDesaplicados.Count > 0)
            {
                var referencias = new List<string>();
                foreach (var cr in creditosDesaplicados)
                {
                    // Credits with no folio are identified by their movement row id.
                    referencias.Add((cr.Folio.Length > 0 ? cr.Folio : ("renglón " + cr.IdMovimientoProveedor.ToString(CultureInfo.InvariantCulture)))
                        + " por " + Ifr(cr.Importe));
                }

                AuditLogService.LogEnTrx(cnn, trx, "Compras", "DevolverCreditoDevolucionProveedor",
                    $"Cancelación de la compra #{idCompra.ToString(CultureInfo.InvariantCulture)} " +
                    $"del proveedor {idProveedor.ToString(CultureInfo.InvariantCulture)}: se " +
                    $"devolvieron {Ifr(totalCreditoDevuelto)} de crédito de devolución a " +
                    $"{creditosDesaplicados.Count.ToString(CultureInfo.InvariantCulture)} folio(s) — " +
                    string.Join("; ", referencias) +
                    ". Con un contra-asiento (el renglón de la aplicación no se borra), y el " +
                    $"reverso del cargo al proveedor se asentó por el saldo BRUTO " +
                    $"({Ifr(totalACancelarCxp)} = {Ifr(totalOriginal)} vigente + " +
                    $"{Ifr(totalCreditoDevuelto)} de crédito)." +
                    (motivo != null && motivo.Length > 0 ? " Motivo: " + motivo + "." : string.Empty),
                    "DevolucionProveedorAplicaciones", idCompra.ToString(CultureInfo.InvariantCulture),
                    "Warning", "CompraCancelacionService");
            }


            // ---- 5. Compra marcada cancelada y saldo en cero ----
            using (var cmd = new SqlCommand(@"
                    UPDATE dbo.Compras
                    SET Cancelada = 1, SaldoPendiente = 0, Estatus = 'Cancelada'
                    WHERE IdCompra = @id", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@id", idCompra);
                cmd.ExecuteNonQuery();
            }

            return planCaja;
        }

        /// <summary>
        /// The invariant culture keeps the audit amounts in the same format on every machine, for
        /// example 1,234.50.
        /// </summary>
        internal static string Ifr(decimal v)
        {
            return v.ToString("N2", CultureInfo.InvariantCulture);
        }
    }
}
