using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.CuentasPorPagar;
using IxriZo.Cajas;
using IxriZo.Consultas;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Proveedores;

namespace IxriZo.Compras
{
    /// <summary>
    /// La decisión y el aviso de un crédito de devolución a proveedor al CAPTURAR o GUARDAR una compra.
    /// Al capturar se elige el crédito y se valida; al guardar se vuelve a leer y se aplica dentro de la
    /// misma transacción de la compra.
    /// </summary>
    internal static class CreditoCompraUi
    {
        private const string Titulo = "Crédito de devolución";

        // Tolerancia de redondeo al comparar importes.
        private const decimal Tolerancia = 0.005m;

        /// <summary>Rótulo con lo que aún falta pagar de la compra.</summary>
        public const string RotuloPorPagar = "Falta por pagar de la compra:";

        /// <summary>Si el renglón de pago es la forma "Crédito de la devolución a proveedor".</summary>
        public static bool EsCreditoDevolucion(int idFormaPago) => FormasPagoFlags.EsCreditoDevolucionProveedor(idFormaPago);

        /// <summary>
        /// Pregunta con qué crédito de devolución del proveedor se paga la compra. Devuelve null si no se
        /// eligió ninguno o si el elegido no se puede usar (se avisa por qué).
        /// </summary>
        public static Eleccion? Elegir(
            IWin32Window dueno, int idProveedor, string nombreProveedor, decimal porPagar,
            string folioPrevio, decimal? montoPrevio, string monedaCompra = null,
            string loQueElLlamadorDejoDeHacer = null)
            => Elegir(dueno, idProveedor, nombreProveedor, porPagar, folioPrevio, montoPrevio, monedaCompra,
                loQueElLlamadorDejoDeHacer, out _);

        /// <summary>
        /// Igual que la otra sobrecarga; <paramref name="seCancelo"/> indica que el usuario cerró el diálogo sin elegir.
        /// </summary>
        public static Eleccion? Elegir(
            IWin32Window dueno, int idProveedor, string nombreProveedor, decimal porPagar,
            string folioPrevio, decimal? montoPrevio, string monedaCompra,
            string loQueElLlamadorDejoDeHacer, out bool seCancelo)
        {
            // Only set to true when the dialog is dismissed; every other null result means a
            // warning was shown.
            seCancelo = false;

            string sinProveedor = CreditoProveedorPlan.MotivoSinProveedor(idProveedor);
            if (sinProveedor != null)
            {
                Avisar(dueno, sinProveedor, loQueElLlamadorDejoDeHacer);
                return null;
            }

            // Credit is only applied to purchases in pesos; other currencies are turned away
            // before the dialog opens.
            if (!MonedaProveedor.EsPesos(monedaCompra))
            {
                Avisar(dueno, CreditoProveedorPlan.MotivoCompraEnOtraMoneda(monedaCompra), loQueElLlamadorDejoDeHacer);
                return null;
            }

            // The credit gives no change, so a purchase already covered by other payments cannot
            // take any.
            if (CreditoProveedorPlan.Redondear(porPagar) <= 0m)
            {
                Avisar(dueno,
                    "Ya no falta nada por pagar de esta compra: el crédito de una devolución no da cambio ni deja saldo a favor con el proveedor.\n\n"
                    + "Baje el importe de los otros renglones de pago si quiere cubrir parte con el crédito, o quite este renglón.",
                    loQueElLlamadorDejoDeHacer);
                return null;
            }

            FrmPagoConCreditoProveedor.Resultado pedido = FrmPagoConCreditoProveedor.Pedir(
                dueno, idProveedor, nombreProveedor, porPagar, RotuloPorPagar, folioPrevio, montoPrevio);
            if (!pedido.Aceptado)
            {
                seCancelo = true;
                return null;
            }

            long idMovimiento;
            string motivo;
            try
            {
                // Reads under the current store restriction, so the user cannot pick credit
                // outside it; the save re-reads without restriction.
                CandadoCxP candado = CandadoCxP.Armar();
                using (SqlConnection cnn = SqlConnectionFactory.OpenNew("Elegir", "C:\\ixrizo-inst\\IxriZo\\Compras\\CreditoCompraUi.cs"))
                {
                    motivo = CreditoProveedorPlan.MotivoNoUsable(
                        CreditoProveedorRepo.LeerPorFolio(pedido.Folio, candado, cnn, null, out idMovimiento),
                        pedido.Folio, idProveedor);
                }
            }
            catch (Exception ex)
            {
                // Any read failure blocks the credit rather than letting an unchecked one through.
                ErroresUi.Registrar("CreditoCompraUi.Elegir", ex, null);
                Avisar(dueno,
                    "No se pudo determinar si ese crédito es de sus tiendas, así que no se aplicó nada. Vuelva a intentarlo; si vuelve a pasar, pague con la forma con la que salió el dinero.",
                    loQueElLlamadorDejoDeHacer, ex.Message);
                return null;
            }

            if (motivo != null)
            {
                Avisar(dueno, "No se aplicó nada. " + motivo, loQueElLlamadorDejoDeHacer);
                return null;
            }

            // The statement line id is kept so the save can confirm it is still the same line.
            if (idMovimiento <= 0L)
            {
                Avisar(dueno,
                    "No se pudo leer el renglón del estado de cuenta del crédito " + pedido.Folio
                    + ", así que no se aplicó nada. Vuelva a intentarlo; si vuelve a pasar, pague con la forma con la que salió el dinero.",
                    loQueElLlamadorDejoDeHacer);
                return null;
            }

            // The amount is rounded here, so later checks compare two-decimal values.
            return new Eleccion(pedido.Folio, CreditoProveedorPlan.Redondear(pedido.Monto), idMovimiento);
        }

        /// <summary>Total y saldo pendiente de la compra; null si la base no lleva el saldo o no está la compra.</summary>
        private static (decimal total, decimal porPagar)? LoQueDebeLaFactura(int idCompra, SqlConnection cnn, SqlTransaction trx)
        {
            // Databases without SaldoPendiente skip the fit check entirely.
            if (!ReporteFiltros.ColExiste(cnn, "Compras", "SaldoPendiente", trx))
                return null;

            // A null SaldoPendiente falls back to Total, treating the purchase as wholly unpaid.
            using (var cmd = new SqlCommand(
                "SELECT CAST(ISNULL(Total, 0) AS DECIMAL(18,2)), CAST(ISNULL(SaldoPendiente, ISNULL(Total, 0)) AS DECIMAL(18,2)) FROM dbo.Compras WHERE IdCompra = @c",
                cnn, trx) { CommandTimeout = 30 })
            {
                cmd.Parameters.AddWithValue("@c", idCompra);
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) return null;
                    // A negative balance is clamped to 0, so any credit would then be rejected as
                    // not fitting.
                    return (CreditoProveedorPlan.Redondear(dr.GetDecimal(0)),
                            CreditoProveedorPlan.Redondear(Math.Max(0m, dr.GetDecimal(1))));
                }
            }
        }

        private static void Avisar(IWin32Window dueno, string texto, string loQueElLlamadorDejoDeHacer, string detalleTecnico = null)
        {
            if (!string.IsNullOrWhiteSpace(loQueElLlamadorDejoDeHacer))
                texto = texto + "\n\n" + loQueElLlamadorDejoDeHacer.Trim();
            if (!string.IsNullOrWhiteSpace(detalleTecnico))
                texto = texto + "\n\nDetalle: " + detalleTecnico.Trim();

            // Without an owner the box is shown unparented.
            if (dueno == null)
            {
                XtraMessageBox.Show(texto, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            XtraMessageBox.Show(dueno, texto, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Aplica el crédito elegido a la compra, dentro de la transacción que la guarda. Se llama con la
        /// compra ya insertada. Vuelve a leer el renglón del estado de cuenta y su saldo: si ya no es el
        /// mismo, no alcanza o no cabe en lo que falta por pagar, lanza y la compra no se guarda.
        /// </summary>
        public static void AplicarEnTx(SqlConnection cnn, SqlTransaction trx, int idCompra, int idProveedor, Eleccion eleccion, string origen)
        {
            // Every failure throws so the caller's transaction is rolled back and the purchase is
            // not saved with a partial credit.
            if (cnn == null) throw new ArgumentNullException(nameof(cnn));
            if (trx == null) throw new ArgumentNullException(nameof(trx));
            if (idCompra <= 0) throw new ArgumentException("Falta la compra a la que se aplica el crédito.", nameof(idCompra));

            long leido;
            // Re-read inside the transaction, without the store restriction, to catch changes made
            // since capture.
            CreditoLeido? credito = CreditoProveedorRepo.LeerPorFolio(eleccion.Folio, CandadoCxP.SinRestriccion, cnn, trx, out leido);
            // A different statement line under the same folio means the credit changed after it
            // was chosen.
            if (leido != eleccion.IdMovimientoProveedor)
                throw new InvalidOperationException(CreditoProveedorPlan.MotivoOtroRenglon(eleccion.Folio));

            // A non-null result marks the purchase as being in another currency, which the credit
            // cannot pay.
            CompraEnMoneda.Leida moneda = CompraEnMoneda.Leer(idCompra, trx);
            if (moneda != null)
                throw new InvalidOperationException(
                    "La compra NO se guardó. "
                    + CreditoProveedorPlan.MotivoCompraEnOtraMoneda(moneda.Moneda));

            // The spent-since-capture message is given first, while the credit still belongs to
            // this supplier and is in force, because it explains the case better than the general
            // check.
            if (credito.HasValue)
            {
                CreditoLeido actual = credito.Value;
                if (actual.Vigente && actual.IdProveedor == idProveedor
                    && eleccion.Monto > actual.Saldo + Tolerancia)
                    throw new InvalidOperationException(
                        CreditoProveedorPlan.MotivoGastadoEntreCapturaYGuardado(
                            eleccion.Folio, actual.Saldo, eleccion.Monto));
            }

            // Same usability rule as at capture, now against data read inside the transaction.
            string razon = CreditoProveedorPlan.MotivoNoUsable(credito, eleccion.Folio, idProveedor);
            if (razon != null)
                throw new InvalidOperationException("La compra NO se guardó. " + razon);

            // El crédito no puede pasar de lo que falta por pagar de la compra.
            (decimal total, decimal porPagar)? factura = LoQueDebeLaFactura(idCompra, cnn, trx);
            // Example: total 1000, 600 already paid, so 400 left to pay; a credit of 400.004
            // passes, one of 401 is rejected.
            if (factura != null && CreditoProveedorPlan.Redondear(eleccion.Monto) > factura.Value.porPagar + Tolerancia)
                throw new InvalidOperationException(
                    "La compra NO se guardó. "
                    + CreditoProveedorPlan.MotivoCreditoNoCabeEnLaCompra(
                        factura.Value.total, factura.Value.total - factura.Value.porPagar, eleccion.Monto));

            // Credit is applied before the purchase balance is lowered, both in the same
            // transaction.
            CreditoProveedorRepo.AplicarEnTx(leido, "COMPRA", idCompra, eleccion.Monto, cnn, trx);

            // The id is the fallback label if the purchase has no folio.
            string folioCompra = idCompra.ToString(CultureInfo.InvariantCulture);
            CreditoProveedorRepo.BajarSaldoDocumentoEnTx(idCompra, eleccion.Monto, cnn, trx);

            // The inter-store pair takes an int key; a larger line id aborts the save instead of
            // overflowing in Convert.ToInt32.
            if (leido > int.MaxValue)
                throw new InvalidOperationException(
                    "La compra NO se guardó: el renglón " + leido.ToString(CultureInfo.InvariantCulture)
                    + " del estado de cuenta del proveedor no cabe en la clave con que se asienta el par de renglones entre tiendas. Repórtelo a soporte: el crédito se tiene que aplicar desde Cuentas por pagar.");

            AsignacionSaldoService.ParEntreTiendas(cnn, trx, idProveedor,
                new AsignacionSaldoProveedor.Asignacion(
                    OrigenSaldoProveedor.Devolucion, Convert.ToInt32(leido), idCompra, eleccion.Monto, false));

            // Read after the inserts above, so the audit text carries the stored folio when there
            // is one.
            using (var cmd = new SqlCommand("SELECT TOP 1 ISNULL(Folio, CAST(IdCompra AS NVARCHAR(20))) FROM dbo.Compras WHERE IdCompra = @c", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@c", idCompra);
                object v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value)
                {
                    string texto = v.ToString();
                    if (!string.IsNullOrEmpty(texto))
                        folioCompra = texto;
                }
            }

            // Logged within the transaction, so the audit entry disappears if the save rolls back.
            AuditLogService.LogEnTrx(cnn, trx, "Compras", "AplicarCreditoDevolucionProveedor",
                $"Crédito de la devolución {eleccion.Folio} (renglón {eleccion.IdMovimientoProveedor.ToString(CultureInfo.InvariantCulture)} del estado de cuenta) del "
                + $"proveedor {idProveedor.ToString(CultureInfo.InvariantCulture)}: se aplicaron {eleccion.Monto.ToString("N2", CultureInfo.InvariantCulture)} al capturar la compra {folioCompra}. "
                + "No es un pago: no sale dinero del cajón y el saldo del proveedor no se mueve (su abono ya estaba asentado).",
                "DevolucionProveedorAplicaciones", eleccion.Folio, "Warning", origen);
        }

        /// <summary>El crédito elegido: folio de la devolución, importe a aplicar y renglón del estado de cuenta.</summary>
        public readonly record struct Eleccion(string Folio, decimal Monto, long IdMovimientoProveedor);
    }
}
