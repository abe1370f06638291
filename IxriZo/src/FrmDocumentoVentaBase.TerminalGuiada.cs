/*
 * Runs the card-terminal side of applying a sale's payments. AplicarPagoConTerminalGuiado first
 * reads the terminal-enabled payment form IDs from the database. It then builds a plan over the
 * rows of dtPagos and charges each pending card row in turn through CobrarLineaEnTerminal, using
 * either NetPay or the TCP terminal. After all charges it either saves the document or adds a
 * balance row for the amount still missing. Charging stops at the first cancelled or failed row
 * and returns without saving, so the cashier retries by pressing Apply again.
 */
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using IxriZo.Actualizacion;
using IxriZo.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Application = System.Windows.Forms.Application;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas,
        IxriZo.Actualizacion.IDocumentoEnCurso
    {
        #region Terminal bancaria — flujo guiado cobro→aplicar

        /// <summary>
        /// Cobra un monto en la terminal (NetPay o TCP) y traduce la respuesta a un resultado de línea.
        /// Mantiene el equipo despierto mientras espera la respuesta.
        /// </summary>
        private CobroLineaResultado CobrarLineaEnTerminal(decimal monto, bool usaNetPay)
        {
            // Acquired before the try so that every exit, including the early returns and
            // exceptions, reaches the matching Liberar in the finally block.
            IxriZo.Helpers.KeepAwake.Adquirir();
            try
            {
                // Every flag starts false and each return path sets only the flags it needs, so
                // the caller checks Cancelada first, then Aprobada.
                var resultado = new CobroLineaResultado();
                if (usaNetPay)
                {
                    IxriZo.Pagos.NetPay.NetPayCobroResult cobro =
                        IxriZo.Pagos.NetPay.FrmCobroNetPay.Cobrar(this, monto, null, ReferenciaCobroTerminal(), 0m, _txnNetPayAprobados);
                    // A null result from the NetPay dialog is treated as the cashier abandoning
                    // the wait, not as a rejection.
                    if (cobro == null)
                    {
                        resultado.Cancelada = true;
                        return resultado;
                    }
                    resultado.Aprobada = cobro.Aprobada;
                    // Null fields become empty strings so the detail text and message below can be
                    // concatenated without null checks.
                    resultado.OrderId = cobro.OrderId ?? "";
                    resultado.Txn = cobro.ZaltanexTxnId ?? "";
                    resultado.AuthCode = cobro.AuthCode ?? "";
                    resultado.Mensaje = cobro.Mensaje ?? "";
                    // A non-approved "CANCELADA" status, compared case-insensitively, is reported
                    // as a cancellation so the caller shows the resend warning instead of a
                    // rejection.
                    if (!cobro.Aprobada && string.Equals(cobro.Estatus, "CANCELADA", StringComparison.OrdinalIgnoreCase))
                    {
                        resultado.Cancelada = true;
                        return resultado;
                    }
                    // Ambiguous means not approved and either flagged unconfirmed or matched by
                    // EsRespuestaAmbigua; the caller then warns that the card may already have
                    // been charged.
                    resultado.Ambigua = !cobro.Aprobada && (cobro.SinConfirmar || EsRespuestaAmbigua(cobro.Estatus ?? "", resultado.Mensaje));
                    // An approved charge whose amount the cashier refuses is downgraded to not
                    // approved, so the caller stops before marking the row. NetPay passes a zero
                    // tip.
                    if (cobro.Aprobada && !ConfirmarImporteDistinto(monto, cobro.MontoCobrado, 0m))
                    {
                        resultado.Aprobada = false;
                        resultado.Mensaje = "Diferencia de importe rechazada por el cajero.";
                        return resultado;
                    }
                    // Example: brand "VISA", last digits "1234", auth "A1" gives "VISA
                    // ****1234\r\nAutorización: A1". With no brand or digits, the auth line starts
                    // without a leading break.
                    string marca = (cobro.Marca ?? "").Trim();
                    string ultimos = string.IsNullOrWhiteSpace(cobro.Ultimos4) ? "" : " ****" + cobro.Ultimos4;
                    resultado.Detalle = (marca + ultimos).Trim();
                    if (!string.IsNullOrWhiteSpace(resultado.AuthCode))
                        resultado.Detalle += (resultado.Detalle.Length > 0 ? "\r\nAutorización: " : "Autorización: ") + resultado.AuthCode;
                    // The promotion label is added only for approved charges with more than one
                    // month.
                    if (cobro.Aprobada && cobro.Meses > 1)
                        resultado.Detalle += (resultado.Detalle.Length > 0 ? "\r\n" : "") + IxriZo.Core.Bancario.NetPayPromocion.Rotulo(cobro.Meses);
                }
                else
                {
                    // The order id is generated before the charge, so the result carries it even
                    // when the terminal reply is a failure.
                    resultado.OrderId = IxriZo.Bancario.CobroTerminal.GenerarOrderId(Program.IdCaja);
                    IxriZo.Bancario.ResultadoPago pago =
                        IxriZo.Bancario.CobroTerminal.Cobrar(this, monto, resultado.OrderId, null, ReferenciaCobroTerminal(), 0m, _ordenesTerminalAprobadas);
                    resultado.Aprobada = pago.Aprobado;
                    resultado.AuthCode = pago.Autorizacion ?? "";
                    resultado.Mensaje = pago.Mensaje ?? "";
                    // A cancellation is either the cashier desisting or a non-approved "CANCELADA"
                    // response code.
                    if (pago.SeDesistio || (!pago.Aprobado && string.Equals(pago.CodigoRespuesta, "CANCELADA", StringComparison.OrdinalIgnoreCase)))
                    {
                        resultado.Cancelada = true;
                        return resultado;
                    }
                    resultado.Ambigua = !pago.Aprobado && EsRespuestaAmbigua(pago.CodigoRespuesta ?? "", resultado.Mensaje);
                    // Unlike NetPay, the TCP path passes the tip, so the confirmation can explain
                    // why the charged amount exceeds the requested one.
                    if (pago.Aprobado && !ConfirmarImporteDistinto(monto, pago.Monto, pago.Propina))
                    {
                        resultado.Aprobada = false;
                        resultado.Mensaje = "Diferencia de importe rechazada por el cajero.";
                        return resultado;
                    }
                    resultado.Detalle = pago.DescripcionTarjeta;
                }
                return resultado;
            }
            finally
            {
                IxriZo.Helpers.KeepAwake.Liberar();
            }
        }

        /// <summary>Si la terminal cobró un importe distinto (más de un centavo) pregunta al cajero si registra la venta.</summary>
        private bool ConfirmarImporteDistinto(decimal solicitado, decimal cobrado, decimal propina)
        {
            // Returns true without asking when no charged amount is reported (zero or less) or the
            // difference is at most one cent. Example: requesting 100.00 and being charged 100.01
            // passes silently, while 105.00 opens the dialog.
            if (cobrado <= 0m || Math.Abs(cobrado - solicitado) <= 0.01m)
                return true;

            // The tip paragraph appears only when the tip is positive.
            string textoPropina = propina > 0m
                ? $"\nPropina tecleada por el cliente en la terminal: {propina:C2}\n(El punto de venta no registra propina: la diferencia aparecerá en el cuadre del corte contra la terminal.)\n"
                : "";
            return DevExpress.XtraEditors.XtraMessageBox.Show(
                $"La terminal reporta un importe DISTINTO al solicitado:\n\nSolicitado: {solicitado:C2}\nCobrado:    {cobrado:C2}\n{textoPropina}\n¿Registrar la venta de todos modos?\n(Si elige No, cancele el cobro en «Operaciones de terminal».)",
                "Diferencia de importe", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning)
                == System.Windows.Forms.DialogResult.Yes;
        }

        /// <summary>Avisa del fallo de cobro de una línea; distingue la respuesta ambigua (posible cargo) del rechazo.</summary>
        private void MostrarFalloCobroLinea(CobroLineaResultado r, decimal monto, string previas)
        {
            // The ambiguous case returns after its own warning. previas is appended to both
            // messages.
            if (r.Ambigua)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"La terminal NO respondió a tiempo el cobro de {monto:C2} (timeout/comunicación).\n\n" +
                    "IMPORTANTE: la tarjeta PUDO haberse cobrado. Verifique el estado en la terminal ANTES de reintentar; si se cobró, cancélelo en «Operaciones de terminal» y NO reintente (así se evita un doble cargo)." +
                    previas,
                    "Terminal sin respuesta", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            DevExpress.XtraEditors.XtraMessageBox.Show(
                $"Pago con tarjeta NO aprobado por {monto:C2}:\n{r.Mensaje}{previas}",
                "Terminal bancaria", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Intercepta "Aplicar" cuando el pago lleva tarjeta con terminal conectada
        /// (un cargo o mixto): cobra por el monto de cada línea de tarjeta pendiente —no por el total
        /// del carrito— y va descontando; al cubrir todo aplica y graba.
        /// Sin terminal: flujo normal (Aplicar directo).
        /// </summary>
        private void AplicarPagoConTerminalGuiado()
        {
            // Purchases and the TC/TP series skip the terminal entirely and save straight away.
            string serieV = (SerieFolio ?? string.Empty).Trim().ToUpperInvariant();
            if (EsCompra || serieV == "TC" || serieV == "TP")
            {
                GuardarDocumentoActual();
                return;
            }
            // Commits any cell still being edited so that dtPagos holds the typed amounts. Grid
            // errors are ignored.
            try { gridViewPagos.CloseEditor(); gridViewPagos.UpdateCurrentRow(); } catch { }

            HashSet<int> idsTarjeta = FormasConTerminalOAviso();
            // Null means the read failed and the user was already told the sale was not saved.
            if (idsTarjeta == null) return;
            // True when no form uses a terminal, or no non-deleted row has a terminal form with a
            // positive amount.
            bool haySoloEfectivo = !(idsTarjeta.Count > 0 && dtPagos.Rows.Cast<DataRow>().Any(fp =>
                fp.RowState != DataRowState.Deleted && fp["IdFormaPago"] != DBNull.Value
                && idsTarjeta.Contains(Convert.ToInt32(fp["IdFormaPago"])) && fp["Monto"] != DBNull.Value && Convert.ToDecimal(fp["Monto"]) > 0));
            // Sin líneas de tarjeta con monto → aplicar directo.
            if (haySoloEfectivo)
            { GuardarDocumentoActual(); return; }

            // Ruta con la que se COBRA (NetPay por ini vs terminal por TCP).
            IxriZo.Bancario.RutaCobroTerminal ruta = RutaTerminalDeLaVenta();
            // Only the NetPay and Terminal routes charge; any other route saves without charging.
            bool usaNetPay = ruta == IxriZo.Bancario.RutaCobroTerminal.NetPayDelIni;
            bool usaTerminal = ruta == IxriZo.Bancario.RutaCobroTerminal.Terminal;
            if (!usaNetPay && !usaTerminal) { GuardarDocumentoActual(); return; }
            // The chosen route is remembered on the form.
            _terminalRutaNetPay = usaNetPay;

            // The sale total is handed to the planner, which decides coverage and the missing
            // amount.
            decimal totTxn = CalculateSaleTotals().Total;

            // El plan por línea se calcula aparte (CobroGuiadoCalculo): las líneas con tarjeta y
            // OrderIdTerminal vacío se cobran una tras otra; las ya cobradas se omiten, así un
            // reintento no repite el cargo.
            var lineas = new List<IxriZo.Cajas.CobroGuiadoCalculo.Linea>();
            // i is the raw row index, with deleted rows skipped but not renumbered, so the plan's
            // indices map straight back to dtPagos.Rows. Null form ids become 0 and null amounts
            // become 0.
            for (int i = 0; i < dtPagos.Rows.Count; i++)
            {
                var fp = dtPagos.Rows[i];
                if (fp.RowState == DataRowState.Deleted) continue;
                int idFp = fp["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(fp["IdFormaPago"]);
                decimal monto = fp["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fp["Monto"]);
                bool esTarjeta = idsTarjeta.Contains(idFp);
                // A row already counts as charged when its OrderIdTerminal text is non-empty.
                bool yaCobrada = !string.IsNullOrEmpty(LeerColTexto(fp, "OrderIdTerminal"));
                lineas.Add(new IxriZo.Cajas.CobroGuiadoCalculo.Linea(i, esTarjeta, monto, yaCobrada));
            }
            var plan = IxriZo.Cajas.CobroGuiadoCalculo.Planear(lineas, totTxn);

            // Rows are charged one at a time in plan order. Rows marked before an early return
            // keep what MarcarLineaCobrada recorded.
            foreach (int iLinea in plan.LineasPorCobrar)
            {
                System.Data.DataRow fp = dtPagos.Rows[iLinea];
                // Read without a DBNull check, relying on the planner to return only rows with an
                // amount.
                decimal montoTxn = Convert.ToDecimal(fp["Monto"]);
                CobroLineaResultado r = CobrarLineaEnTerminal(montoTxn, usaNetPay);

                // A cancellation ends the whole apply without saving. The message asks the cashier
                // to check for a real charge before resending.
                if (r.Cancelada)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "Se canceló la espera de la terminal.\n\n" +
                        "Si el cliente alcanzó a pagar, ese cargo NO se canceló solo: verifíquelo en la terminal " +
                        "ANTES de reenviar (para no cobrar dos veces).\n\n" +
                        "Presione «Aplicar» de nuevo para reenviar la petición.",
                        "Espera cancelada", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                if (!r.Aprobada)
                {
                    MostrarFalloCobroLinea(r, montoTxn, "");
                    return;
                }
                // The row is marked before the next charge, so each approval is recorded on its
                // own row.
                MarcarLineaCobrada(fp, r);
            }

            // Cubierto al 100% → aplicar y grabar tal cual. Falta algo → agregar línea de saldo con lo faltante.
            if (!plan.Cubierto)
            {
                // Not covered: a new payment row receives the missing amount and the cashier must
                // capture another payment and press Apply again.
                decimal saldo = plan.Faltante;
                AgregarFilaPago();
                // The newly added row is taken to be the last row of dtPagos.
                int iNueva = dtPagos.Rows.Count - 1;
                _actualizandoPagosAutomatico = true;
                // The flag is raised only around the assignment and reset in finally, so Monto
                // change handlers can tell this automatic write from user input.
                try { dtPagos.Rows[iNueva]["Monto"] = saldo; } finally { _actualizandoPagosAutomatico = false; }
                // Totals are recomputed after the balance row is filled.
                ActualizarTotales();
                try { gridViewPagos.FocusedRowHandle = iNueva; } catch { }
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"Cobro registrado. Falta {saldo:C2} por cobrar.\nCapture el siguiente pago (otra tarjeta o efectivo) y pulse Aplicar.",
                    "Pago mixto", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // Reached only when the plan reports full coverage after every pending row was
            // approved.
            GuardarDocumentoActual();
        }

        /// <summary>Las formas con terminal; si no se pudieron leer avisa que la venta no se grabó
        /// y devuelve null.</summary>
        private HashSet<int> FormasConTerminalOAviso()
        {
            // Any exception from the database read becomes a warning plus a null result, which the
            // caller treats as abort.
            try { return ObtenerFormasConTerminal(); }
            catch (Exception)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudieron leer las formas de pago con terminal.\nLa venta no se grabó. Intente de nuevo.",
                    "Terminal bancaria", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return null;
            }
        }

        /// <summary>IDs de FormasPago (o FormasDePago) con UsaTerminal=1; vacío si no hay ninguna
        /// marcada o la columna no existe; si la lectura falla, relanza la excepción.</summary>
        private static HashSet<int> ObtenerFormasConTerminal()
        {
            // Stays empty when neither table has UsaTerminal, which the caller treats as a sale
            // without card lines.
            var usa = new HashSet<int>();
            // Any failure here is logged and rethrown, so the caller does not treat the sale as
            // having no card lines.
            try
            {
                // The query prefers dbo.FormasPago, falls back to dbo.FormasDePago, and otherwise
                // returns an empty result with the same single int column.
                using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("ObtenerFormasConTerminal", @"C:\ixrizo-inst\IxriZo\VentasFrm.cs"))
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','UsaTerminal') IS NOT NULL
                        SELECT IdFormaPago FROM dbo.FormasPago WHERE ISNULL(UsaTerminal,0)=1
                    ELSE IF OBJECT_ID('dbo.FormasDePago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasDePago','UsaTerminal') IS NOT NULL
                        SELECT IdFormaPago FROM dbo.FormasDePago WHERE ISNULL(UsaTerminal,0)=1
                    ELSE
                        SELECT CAST(NULL AS INT) AS IdFormaPago WHERE 1=0", cn))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) { if (rd[0] != DBNull.Value) usa.Add(Convert.ToInt32(rd[0])); }
            }
            catch (Exception exForm) { IxriZo.Helpers.AppLogger.Debug("[VentasFrm] formas con terminal: " + exForm.Message, null); throw; }
            return usa; // vacío = nadie marcado
        }
        #endregion
    }
}
