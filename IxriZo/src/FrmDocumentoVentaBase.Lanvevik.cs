using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraSplashScreen;
using IxriZo.Actualizacion;
using IxriZo.Configuracion;
using IxriZo.Core.Lanvevik;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Lanvevik;
using IxriZo.Restaurante;
using IxriZo.Servicios;
using IxriZo.Ventas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
    {
        private void ProcesarLanvevikPorSeleccion(int rowHandle)
        {
            // The dialog and the row writes below raise grid events that call back here; the flag
            // stops a second dialog opening on the same row.
            if (_procesandoLanvevik) return;                    // evita re-entrancia (toggle DataSource dispara eventos)
            if (rowHandle < 0 || rowHandle >= dtPagos.Rows.Count) return;
            try
            {
                var row = dtPagos.Rows[rowHandle];
                if (row.RowState == DataRowState.Deleted) return;

                var formasLanvevik = ObtenerFormasLanvevik();
                int idForma = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
                AsegurarColumnasLanvevik();

                // A row keeps its position when its payment form changes, so stale Lanvevik data is
                // cleared here or it would still show an identified member.
                if (!formasLanvevik.Contains(idForma))
                {
                    // NO es Lanvevik Ejad → no debe arrastrar cargos Lanvevik antiguos (al cambiar la
                    // forma la fila se queda en la MISMA posición, así que sin esto el campo
                    // seguía diciendo "socio identificado" aunque el pago ya era otro medio).
                    LimpiarMarcasLanvevikEnFila(row);
                    return;
                }
                decimal importe = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);
                if (importe <= 0m) return;
                string cardActual = LeerTextoColumna(row, ColLanvevikCard);
                decimal autorizado = LeerDecimalColumna(row, ColLanvevikAutorizado);
                // Already covered by an earlier capture and the amount has not grown past the
                // consulted balance, so no new dialog.
                if (!string.IsNullOrEmpty(cardActual) && importe <= autorizado) return; // ya cubierto y no cambió la captura

                var servicio = new LanvevikService();
                if (!servicio.Habilitada)
                {
                    XtraMessageBox.Show("La forma de pago está marcada como «Es Lanvevik Ejad», pero el cobro con saldo NO está configurado en este equipo.\n\nConfigúrelo en el catálogo de Formas de Pago → «Configurar Lanvevik Ejad», o use otra forma de pago.",
                        "Lanvevik Ejad no configurado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _procesandoLanvevik = true;
                try
                {
                    using var dlg = new IxriZo.Lanvevik.FrmLanvevikCobro(importe, folio: FolioParaLanvevik(), servicio);
                    if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Aceptado)
                    {
                        row["Monto"] = dlg.MontoAceptado;
                        row[ColLanvevikCard] = dlg.CardNumber;
                        row[ColLanvevikSocio] = dlg.Socio;
                        row[ColLanvevikAutorizado] = dlg.DisponibleConsultado;
                        // El cargo aún no se aplica: se cobra al guardar la venta.
                        row[ColLanvevikChargeId] = DBNull.Value;
                        row[ColLanvevikIdLocal] = DBNull.Value;
                        if (dlg.MontoAceptado < importe)
                            XtraMessageBox.Show($"Se pagarán {dlg.MontoAceptado:C2} con saldo Lanvevik Ejad.\n\n" + $"Quedan {(importe - dlg.MontoAceptado):C2} por cobrar: agregue otra forma de pago.",
                                "Pago parcial con saldo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        LimpiarMarcasLanvevikEnFila(row);
                        // Cancelling the capture leaves the row at zero so it is skipped when
                        // charging.
                        row["Monto"] = 0m;
                        return;
                    }
                }
                finally { _procesandoLanvevik = false; }
                ActualizarTotales();
            }
            catch (Exception ex)
            {
                // Reset here too because the inner finally does not run for exceptions thrown
                // before the flag was set.
                _procesandoLanvevik = false;
                AppLogger.Error("[Lanvevik] error al capturar el pago con saldo", ex);
                XtraMessageBox.Show("No se pudo capturar el pago con saldo Lanvevik Ejad.\n\n" + ex.Message,
                    "Lanvevik Ejad", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private bool CobrarSaldoLanvevik()
        {
            try
            {
                // Purchases never take money from a member's balance, so there is nothing to
                // charge.
                if (EsCompra) return true;
                var formasLanvevik = ObtenerFormasLanvevik();
                if (formasLanvevik.Count == 0) return true;

                AsegurarColumnasLanvevik();
                var filas = dtPagos.Rows.Cast<DataRow>()
                    .Where(p => p.RowState != DataRowState.Deleted)
                    .Where(p => p["IdFormaPago"] != DBNull.Value && formasLanvevik.Contains(Convert.ToInt32(p["IdFormaPago"])))
                    .Where(p => p["Monto"] != DBNull.Value && Convert.ToDecimal(p["Monto"]) > 0m)
                    .ToList();
                // With no positive Lanvevik lines the sale saves normally; zero-amount Lanvevik rows are
                // ignored.
                if (filas.Count == 0) return true;

                // Defensa: la forma es Lanvevik pero nunca se configuró API/Key en ESTE equipo.
                var servicio = new LanvevikService();
                // Returning false blocks the save: saving the payment without charging would hand
                // over goods without taking the balance.
                if (!servicio.Habilitada)
                {
                    XtraMessageBox.Show(
                        "La forma de pago está marcada como «Es Lanvevik Ejad», pero el cobro con saldo NO está configurado en este equipo.\n\n" +
                        "La venta no se guardó: registrar el pago sin descontar el saldo entregaría la mercancía sin cobrarla.",
                        "Lanvevik Ejad no configurado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Un solo folio para TODAS las líneas Lanvevik de la venta (referencia del cargo).
                string folio = ReservarFolioParaLanvevik();
                // The list is rebuilt on every save attempt; it must hold every charge that is
                // live for this sale so a later failure can refund all of them and a successful
                // save can link all of them.
                _cargosLanvevikAplicados.Clear();

                foreach (var p in filas)
                {
                    decimal importe = Convert.ToDecimal(p["Monto"]);
                    string chargeYa = LeerTextoColumna(p, ColLanvevikChargeId);
                    // A line that already carries a ChargeId was charged in an earlier attempt
                    // against the same reserved folio; it is only re-added to the list, never
                    // charged again.
                    if (!string.IsNullOrEmpty(chargeYa))
                    {
                        // Ya cobrado y aplicado contra este folio (p. ej. reintento): NO se vuelve a cargar.
                        _cargosLanvevikAplicados.Add((LeerEnteroColumna(p, ColLanvevikIdLocal), chargeYa, importe));
                        continue;
                    }

                    string card = LeerTextoColumna(p, ColLanvevikCard);
                    decimal autorizado = LeerDecimalColumna(p, ColLanvevikAutorizado);
                    // A remembered card is only trusted when the authorized balance still covers
                    // the amount; otherwise the dialog is opened again to look up the member and
                    // charge.
                    if (!string.IsNullOrEmpty(card) && importe <= autorizado)
                    {
                        // El socio ya quedó identificado para esta línea (y su saldo alcanza): se cobra
                        // DIRECTO, sin reabrir el modal ni volver a buscar al socio.
                        if (CobrarLineaLanvevikDirecto(servicio, p, card, importe, folio))
                            continue;
                        return false;
                    }

                    // diferirAplicacion keeps the dialog from linking the charge to a sale; the
                    // link happens only in VincularCargosLanvevikAVenta after the header is saved.
                    using var dlg = new IxriZo.Lanvevik.FrmLanvevikCobro(importe, folio, servicio, cobrarAlAceptar: true);
                    dlg.ShowDialog(this);
                    if (dlg.Cobrado)
                    {
                        p[ColLanvevikChargeId] = dlg.ChargeId;
                        p[ColLanvevikIdLocal] = dlg.IdTransaccionLocal;
                        p[ColLanvevikCard] = dlg.CardNumber;          // pre-seleccionado si el usuario reabre
                        p[ColLanvevikSocio] = dlg.Socio;
                        p["Monto"] = dlg.MontoAceptado;
                        MarcarReferenciaLanvevik(p, dlg.Socio, dlg.ChargeId);

                        _cargosLanvevikAplicados.Add((dlg.IdTransaccionLocal, dlg.ChargeId, dlg.MontoAceptado));

                        // Pago parcial con saldo: la regla del POS es "se pagó todo o no se pagó".
                        // Se devuelve el saldo descontado y la venta NO se guarda.
                        if (dlg.MontoAceptado < importe)
                        {
                            DevolverCargosLanvevikTrasFallo();
                            XtraMessageBox.Show(
                                $"El saldo solo cubrió {dlg.MontoAceptado:C2} de los {importe:C2} de esa línea.\n\n" +
                                $"Se regresó el saldo al socio. Ajuste el pago —una parte con saldo y el resto con otra " +
                                $"forma— y vuelva a cobrar.",
                                "Pago incompleto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        continue;
                    }

                    // El cobro NO se concretó en esta línea. Nada se guarda y NO se reintenta solo:
                    // si el cargo se aplicó justo antes de un timeout, reintentar aquí lo cobraría dos veces.
                    // Se pagó todo o no se pagó: de las que ya se cobraron, devolver sus cargos.
                    DevolverCargosLanvevikTrasFallo();
                    return false;
                }
                // Todas las líneas cobradas: el vínculo con esta venta se hace al guardar el encabezado.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception after charges were applied must refund them, because false means
                // the sale is never saved.
                AppLogger.Error("[Lanvevik] error en el cobro con saldo", ex);
                // Si ya se habían aplicado cargos y la venta no se guardará, devolverlos al socio.
                DevolverCargosLanvevikTrasFallo();
                XtraMessageBox.Show("Ocurrió un error al cobrar con saldo Lanvevik Ejad y NO se pudo confirmar el pago.\nLa venta NO se guardó.\n\nDetalle: " + ex.Message,
                    "Lanvevik Ejad", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// Cobro DIRECTO de una línea cuyo socio ya quedó identificado. Registra PRIMERO el intento
        /// en el diario, hace UNA sola llamada al cargo y, según la respuesta, marca el intento como
        /// aplicado/denegado/incierto. Si el cobro no terminó NO se reintenta: la venta no se guarda.
        /// Devuelve false si esta línea NO quedó cobrada.
        /// </summary>
        private bool CobrarLineaLanvevikDirecto(LanvevikService servicio, DataRow p, string card, decimal monto, string folio)
        {
            // Contexto del cobro (tienda/caja) que se graba en el diario.
            var contexto = IxriZo.Configuracion.ConfigService.ContextoScope();
            int? idTiendaOp = contexto.Item1;
            int? idCajaOp = contexto.Item2;
            string socio = LeerTextoColumna(p, ColLanvevikSocio);
            string referencia = LanvevikCaptura.Referencia(idTiendaOp, idCajaOp, folio);

            // The attempt is written to the log before the network call, so a charge that succeeds
            // but whose reply is lost still leaves a local record to reconcile.
            int idLocal = TransaccionLanvevikRepo.RegistrarIntento(
                referencia, socio, card, monto, idTiendaOp, idCajaOp,
                Program.UsuarioActual?.IdUsuario, folio, servicio.Config.Ambiente);

            LanvevikCargoRespuesta cargo;
            try
            {
                // Exactly one charge call; none of the failure branches below calls it again.
                cargo = EsperarRedLanvevik(() => servicio.CobrarAsync(
                    card, monto, $"Venta ticket {folio}", referencia), "Cobrando con saldo",
                    "Lanvevik Ejad está aplicando el cargo…");
            }
            catch (Exception ex)
            {
                AppLogger.Error("[Lanvevik] falló el cargo directo", ex);
                // An exception gives no answer from the service, so the attempt is marked
                // uncertain rather than denied.
                TransaccionLanvevikRepo.MarcarIncierto(idLocal, ex.Message, null);
                DevolverCargosLanvevikTrasFallo();
                XtraMessageBox.Show(
                    "Ocurrió un error al cobrar con saldo y NO se pudo confirmar si se descontó.\n" +
                    "La venta NO se guardó y no se reintentó para no cobrar dos veces.\n\n" +
                    "Verifique el saldo del socio con Lanvevik Ejad.\n\nDetalle: " + ex.Message,
                    "Cargo sin confirmar", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (cargo.Resultado.EsExito)
            {
                TransaccionLanvevikRepo.MarcarAplicado(idLocal, cargo.ChargeId, cargo.TotalCobrado, cargo.Raw);
                p[ColLanvevikChargeId] = cargo.ChargeId;
                p[ColLanvevikIdLocal] = idLocal;
                MarcarReferenciaLanvevik(p, socio, cargo.ChargeId);
                _cargosLanvevikAplicados.Add((idLocal, cargo.ChargeId, monto));
                return true;
            }
            // ErrorEnvio means the charge may or may not have been taken; the local mark stays
            // uncertain for manual checking.
            if (cargo.Resultado.Tipo == LanvevikResultadoTipo.Ambiguo)
            {
                // Timeout/error de red: NO se sabe si se descontó. Se deja la marca "sin confirmar".
                TransaccionLanvevikRepo.MarcarIncierto(idLocal, cargo.Resultado.Mensaje, cargo.Raw);
                DevolverCargosLanvevikTrasFallo();
                XtraMessageBox.Show(cargo.Resultado.Mensaje,
                    "Cargo sin confirmar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // A denial means nothing was taken, so the row's member data is cleared and the
            // cashier must capture the payment again.
            TransaccionLanvevikRepo.MarcarDenegado(idLocal, cargo.Resultado.Tipo.ToString(), cargo.Resultado.Mensaje, cargo.Raw);
            LimpiarMarcasLanvevikEnFila(p);
            DevolverCargosLanvevikTrasFallo();
            XtraMessageBox.Show(cargo.Resultado.Mensaje +
                "\n\nLa venta NO se guardó. Vuelva a capturar el pago con saldo " +
                "(el socio pudo haber gastado en otra caja) o cobre con otra forma de pago.",
                "Cobro con saldo denegado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        private string ReservarFolioParaLanvevik()
        {
            // The folio is reserved once and reused on retries, so every charge of this sale
            // carries the same reference.
            if (!string.IsNullOrWhiteSpace(_folioReservadoLanvevik)) return _folioReservadoLanvevik;
            try { _folioReservadoLanvevik = GenerarFolioUnico(); }
            catch (Exception exFolioLanvevik)
            {
                AppLogger.Error("[Lanvevik] no se pudo reservar el folio de la venta; la referencia irá con un token de tiempo", exFolioLanvevik);
                // On failure the field is emptied so FolioParaLanvevik falls back to the document
                // text or a time token such as 250314093012.
                _folioReservadoLanvevik = "";
            }
            if (!string.IsNullOrWhiteSpace(_folioReservadoLanvevik)) return _folioReservadoLanvevik;
            return FolioParaLanvevik();
        }
        /// <summary>
        /// Ticket de la venta para identificar el cobro en Lanvevik Ejad: el folio reservado si
        /// existe; si no, el de txtDocumento o un token de tiempo.
        /// </summary>
        private string FolioParaLanvevik()
        {
            if (!string.IsNullOrWhiteSpace(_folioReservadoLanvevik)) return _folioReservadoLanvevik;
            try
            {
                string doc = txtDocumento?.Text?.Trim() ?? "";
                if (doc.Length > 0) return doc;
            }
            catch { }
            return HorarioSistema.Ahora().ToString("yyMMddHHmmss");
        }
        private void VincularCargosLanvevikAVenta(int idVenta, string folio)
        {
            // Called after the sale header is saved; clearing the list and the folio afterwards
            // stops a later failure on the next sale from refunding these charges.
            if (_cargosLanvevikAplicados.Count == 0) return;
            foreach (var c in _cargosLanvevikAplicados)
                if (c.IdLocal > 0) TransaccionLanvevikRepo.VincularVenta(c.IdLocal, idVenta, folio);
            _cargosLanvevikAplicados.Clear();
            _folioReservadoLanvevik = "";
        }
        private void DevolverCargosLanvevikTrasFallo()
        {
            if (_cargosLanvevikAplicados.Count == 0) return;
            var telefonosFallidos = new System.Collections.Generic.List<string>();
            var servicio = new LanvevikService();
            // Iterates over a copy because the shared list is cleared once the loop ends.
            foreach (var c in _cargosLanvevikAplicados.ToList())
            {
                // Entries without a ChargeId were never charged, so there is nothing to refund.
                if (string.IsNullOrWhiteSpace(c.ChargeId)) continue;
                try
                {
                    var dev = EsperarRedLanvevik(() => servicio.DevolverAsync(c.ChargeId),
                        "Devolviendo saldo", "Regresando el saldo al socio…");
                    // YaDevuelto counts as success, so running the refund twice for the same
                    // charge still marks it refunded locally.
                    if (dev.EsExito || dev.Tipo == LanvevikResultadoTipo.YaDevuelto)
                        TransaccionLanvevikRepo.MarcarDevuelto(c.IdLocal, c.Monto);
                    else telefonosFallidos.Add($"{c.ChargeId} ({c.Monto:C2}): {dev.Mensaje}");
                }
                catch (Exception ex)
                {
                    AppLogger.Error("[Lanvevik] no se pudo devolver el cargo " + c.ChargeId, ex);
                    telefonosFallidos.Add($"{c.ChargeId} ({c.Monto:C2}): {ex.Message}");
                }
            }
            // The list is cleared even when some refunds failed; those are reported to the cashier
            // for manual handling instead of being retried.
            _cargosLanvevikAplicados.Clear();
            // Los cargos ya no aplican: se borran sus marcas de las filas de pago.
            LimpiarMarcasLanvevikDeCobroEnPagos();
            if (telefonosFallidos.Count > 0)
                XtraMessageBox.Show("La venta no se guardó y NO se pudo regresar el saldo de estos cargos. Devuélvalos desde Lanvevik Ejad:\n\n  • " + string.Join("\n  • ", telefonosFallidos),
                    "Saldo pendiente de devolver", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Ejecuta la operación de red en un Task y muestra el formulario de espera mientras termina.
        /// </summary>
        private static T EsperarRedLanvevik<T>(Func<Task<T>> operacion, string titulo, string mensaje)
        {
            bool mostrado = false;
            try
            {
                try
                {
                    SplashScreenManager.ShowDefaultWaitForm(titulo, mensaje);
                    mostrado = true;
                }
                catch { /* sin formulario de espera la operación sigue */ }
                // Blocks the UI thread until the call ends; Task.Run keeps the awaited work off
                // the UI synchronization context so GetResult cannot deadlock on it.
                return Task.Run(operacion).GetAwaiter().GetResult();
            }
            finally
            {
                // The wait form is closed only if it was shown, so a failed Show is not followed
                // by a failing Close.
                if (mostrado)
                {
                    try { SplashScreenManager.CloseDefaultWaitForm(); }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Errors are logged and rethrown, so no caller treats the sale as having no Lanvevik
        /// payments when the lookup failed.
        /// </summary>
        private static HashSet<int> ObtenerFormasLanvevik()
        {
            var set = new HashSet<int>();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
IF OBJECT_ID('dbo.FormasPago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasPago','EsLanvevikEjad') IS NOT NULL
    SELECT IdFormaPago FROM dbo.FormasPago WHERE ISNULL(EsLanvevikEjad,0)=1
ELSE IF OBJECT_ID('dbo.FormasDePago','U') IS NOT NULL AND COL_LENGTH('dbo.FormasDePago','EsLanvevikEjad') IS NOT NULL
    SELECT IdFormaPago FROM dbo.FormasDePago WHERE ISNULL(EsLanvevikEjad,0)=1", cn);     // no depende del filtro Activa: un pago existente con forma luego desactivada también debe cobrarse/revertirse
                using var r = cmd.ExecuteReader();
                while (r.Read()) set.Add(Convert.ToInt32(r[0]));
            }
            catch (Exception ex) { AppLogger.Debug("[Lanvevik] formas: " + ex.Message); throw; }
            return set;
        }
        private void AsegurarColumnasLanvevik()
        {
            // Columns are added on demand and hidden in the grid so the hidden charge data never
            // shows as editable payment fields.
            void Asegurar(string nombre, Type tipo)
            {
                if (!dtPagos.Columns.Contains(nombre)) dtPagos.Columns.Add(nombre, tipo);
                try
                {
                    var col = gridViewPagos.Columns[nombre];
                    if (col != null) col.Visible = false;
                }
                catch { }
            }

            Asegurar(ColLanvevikChargeId, typeof(string));
            Asegurar(ColLanvevikIdLocal, typeof(int));
            Asegurar(ColLanvevikCard, typeof(string));
            Asegurar(ColLanvevikSocio, typeof(string));
            Asegurar(ColLanvevikAutorizado, typeof(decimal));
        }
        private void LimpiarMarcasLanvevikEnFila(DataRow row)
        {
            foreach (var columna in new[] { ColLanvevikChargeId, ColLanvevikIdLocal, ColLanvevikCard, ColLanvevikSocio, ColLanvevikAutorizado })
            {
                try
                {
                    if (row.Table.Columns.Contains(columna)) row[columna] = DBNull.Value;
                }
                catch { }
            }
        }
        /// <summary>
        /// Only the charge id and local id are cleared; card, member and authorized amount stay so
        /// a retry can charge directly without the dialog.
        /// </summary>
        private void LimpiarMarcasLanvevikDeCobroEnPagos()
        {
            try
            {
                if (!dtPagos.Columns.Contains(ColLanvevikChargeId)) return;
                foreach (DataRow fila in dtPagos.Rows)
                {
                    if (fila.RowState == DataRowState.Deleted) continue;
                    fila[ColLanvevikChargeId] = DBNull.Value;
                    if (dtPagos.Columns.Contains(ColLanvevikIdLocal)) fila[ColLanvevikIdLocal] = DBNull.Value;
                }
            }
            catch { }
        }
        /// <summary>Marca una referencia de Lanvevik Ejad en la columna "Autorizacion" de la fila de pago.</summary>
        private static void MarcarReferenciaLanvevik(DataRow p, string socio, string chargeId)
        {
            try
            {
                if (!p.Table.Columns.Contains("Autorizacion")) return;
                string actual = p["Autorizacion"] == DBNull.Value ? "" : Convert.ToString(p["Autorizacion"]) ?? "";
                string marca = "Lanvevik socio " + socio + " · " + chargeId;
                // Appends rather than replaces, so earlier authorization text survives; repeated
                // charges add one line each.
                p["Autorizacion"] = string.IsNullOrWhiteSpace(actual) ? marca : actual + "\r\n" + marca;
            }
            catch { /* marca informativa: si la columna no existe, no es crítico */ }
        }
        private static string LeerTextoColumna(DataRow p, string col)
        {
            try
            {
                if (!p.Table.Columns.Contains(col) || p[col] == DBNull.Value) return "";
                return Convert.ToString(p[col]) ?? "";
            }
            catch { return ""; }
        }
        private static int LeerEnteroColumna(DataRow p, string col)
        {
            try
            {
                if (!p.Table.Columns.Contains(col) || p[col] == DBNull.Value) return 0;
                return Convert.ToInt32(p[col]);
            }
            catch { return 0; }
        }
        private static decimal LeerDecimalColumna(DataRow p, string col)
        {
            try
            {
                if (!p.Table.Columns.Contains(col) || p[col] == DBNull.Value) return 0m;
                return Convert.ToDecimal(p[col]);
            }
            catch { return 0m; }
        }
        private void ConfigurarColumnasKit()
        {
            if (gridViewDetalle == null) return;
            foreach (var columna in new[] { "KitComponentes", "KitComponentesTexto" })
            {
                var col = gridViewDetalle.Columns[columna];
                if (col != null)
                {
                    col.Visible = false;
                    col.OptionsColumn.ShowInCustomizationForm = false;
                }
            }
            var colComponentes = gridViewDetalle.Columns["KitComponentesGrid"];
            if (colComponentes != null)
            {
                colComponentes.Caption = "Componentes";
                colComponentes.OptionsColumn.AllowEdit = false;
                colComponentes.OptionsColumn.ReadOnly = true;
            }
        }
        private decimal PrecioReferenciaDeComponente(int idComponente)
        {
            try
            {
                decimal precio = _precioService.ObtenerPrecio(idComponente, _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : null, Program.IdCaja, Program.IdTienda, 1, _nivelPrecioManual);
                if (precio <= 0m) return 0m;
                // Item3 is used as the reference price of one unit with its tax; a zero or
                // negative list price gives 0.
                return CalcularImpuestoTotalLinea(idComponente, 1m, precio, ObtenerTasaIvaArticulo(idComponente)).Item3;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[VentasFrm.Kit] precio de referencia de {idComponente}: {ex.Message}");
                return 0m;
            }
        }
        private bool ResolverKitPos(int idArticulo, string descripcion, out List<ComponenteKit> componentes, out decimal importeExtraCambios)
        {
            componentes = null;
            importeExtraCambios = 0m;
            bool pedirComponentes = KitVenta.PideComponentes(KitVentaService.Habilitado, KitVentaService.EsKit(idArticulo), EsCompra);
            if (!pedirComponentes) return true;

            using (var frm = new FrmSeleccionarComponentesKit(idArticulo, descripcion))
            {
                // Cancelling the component dialog returns false so the kit line is not added.
                if (frm.ShowDialog(this) != DialogResult.OK) return false;
                importeExtraCambios = frm.ImporteExtraCambios;
                componentes = new List<ComponenteKit>();
                foreach (var seleccionado in frm.Seleccionados)
                {
                    // Entries with no article or zero quantity are dropped; an empty result is
                    // returned as null.
                    if (seleccionado == null || seleccionado.IdArticulo <= 0 || seleccionado.Cantidad <= 0m) continue;
                    componentes.Add(new ComponenteKit(
                        seleccionado.IdKitSlot,
                        seleccionado.IdArticulo,
                        seleccionado.NombreArticulo ?? string.Empty,
                        seleccionado.Cantidad,
                        seleccionado.EtiquetaSlot ?? string.Empty,
                        PrecioReferenciaDeComponente(seleccionado.IdArticulo)));
                }
                componentes = componentes.Count > 0 ? componentes : null;
                return true;
            }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // The simplified window skips the adaptive layout and captions, but still needs
                // the top-up button.
                if (AplicarVentanaSimplificadaSiToca()) { ConfigurarBotonRecargas(); return; }
                AplicarLayoutPagosAdaptable();
                ConfigurarBotonRecargas();
                CrearRotulosCaptura();
                CapturarMaquetaOriginal();
                SuscribirReajustes();
                AjustarLayoutAdaptable();
            }
            catch (Exception ex) { AppLogger.Debug("[LayoutAdaptable] " + ex.Message); }
        }
        /// <summary>Rótulos de los controles de captura; se crean ocultos dentro de panelInput.</summary>
        private void CrearRotulosCaptura()
        {
            // The flag is set before creating, so a second OnShown never adds duplicate labels.
            if (_rotulosCapturaCreados || panelInput == null) return;
            _rotulosCapturaCreados = true;

            LabelControl Rotular(Control editor, string texto)
            {
                var l = new LabelControl
                {
                    Text = texto,
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Default,
                    Visible = false
                };
                l.Appearance.Font = new System.Drawing.Font("Tahoma", 10F);
                l.Appearance.Options.UseFont = true;
                panelInput.Controls.Add(l);
                // The label sits 5 px left of its editor and is clamped at 0 so it never starts
                // off the panel.
                l.Location = new System.Drawing.Point(Math.Max(0, editor.Left - l.Width - 5), editor.Top + 3);
                _rotulosCaptura[editor] = l;
                return l;
            }

            Rotular(txtCantidad, "Cant.:");
            Rotular(txtPrecioUnitario, EsCompra ? "Costo:" : "Precio:");
            Rotular(txtDescuento, "Dcto.:");
            Rotular(txtImporteInput, "Importe:");
        }
    }
}
