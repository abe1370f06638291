/*
 * Runs the save path of the inventory movement form. btnGuardar_Click validates the header and the
 * detail rows in _dtDetalle, checks permissions and the return and stock-exit policies, then sends
 * the save to one of four flows: purchase, supplier return, transfer or generic movement.
 * Transfers and generic movements go through InventarioService with a callback that does lot,
 * refund and recipe work inside the service's own transaction. Printing and follow-up offers run
 * only after that commit, and a failure in them only raises a notice. CerrarTrasGuardar sets
 * _cerrandoTrasGuardar so OnFormClosing skips the discard prompt, and it may record
 * _siguienteCaptura, which the static Mostrar loop reads to open the next form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Helpers;
using IxriZo.Cajas;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : XtraForm
    {
        #region Métodos Principales
        /// <summary>
        /// The checks run in a set order, and each failing one returns before anything is written.
        /// Every return after the re-entrancy flag is set passes through the finally at the end,
        /// which clears the flag again.
        /// </summary>
        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            // A consulted movement is read-only. This check runs before _guardandoMovimiento is
            // set, so returning here never leaves the flag raised.
            if (_consultaCargada)
            {
                XtraMessageBox.Show(
                    "Está viendo un movimiento consultado (solo lectura). Presione \"Nuevo\" para registrar otro.",
                    "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Guard re-entrancia: cubre doble-clic Y Enter+clic sobre el botón.
            if (_guardandoMovimiento) return;
            // The flag is raised just before the try, so the finally below clears it on every exit
            // path, including each early return.
            _guardandoMovimiento = true;
            try
            {

            // Pushes the value still in the grid editor and the current row into _dtDetalle, so
            // the checks and line building below see what the user last typed.
            gridViewDetalle.PostEditor();
            gridViewDetalle.UpdateCurrentRow();

            // While a row is being corrected (_partidaEnCaptura is set), saving is refused and
            // focus goes back to the quantity spinner.
            if (_partidaEnCaptura != null)
            {
                XtraMessageBox.Show(
                    IxriZo.Core.Inventario.CorreccionPartida.MensajeGuardarConPartidaEnCaptura(
                        _partidaEnCaptura.Clave, _partidaEnCaptura.Nombre),
                    "Partida en corrección", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnCantidad.Focus();
                return;
            }

            // The type is the trimmed combo text. Later branches compare it by name: most
            // comparisons ignore case, but the transfer test uses exact ordinal equality.
            string tipo = cmbTipoMovimiento.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(tipo))
            {
                XtraMessageBox.Show("Seleccione el tipo de movimiento.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmbTipoMovimiento.Focus(); return;
            }
            if (lueAlmacenOrigen.EditValue == null || lueAlmacenOrigen.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Seleccione el almacén origen.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueAlmacenOrigen.Focus(); return;
            }

            // Si quedan pendientes de asignar, no se guarda.
            if (!ResolverPendientesDeAsignar(tipo))
                return;

            // An empty detail table stops the save. The sums and confirmation texts further down
            // assume at least one row.
            if (_dtDetalle.Rows.Count == 0)
            {
                XtraMessageBox.Show("Debe agregar al menos un artículo al movimiento.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Permiso requerido según el tipo de movimiento y si viene de una orden de compra.
            IxriZo.Core.Security.ExigenciaAlmacen exigencia =
                IxriZo.Core.Security.PermisoMovimientoAlmacen.Requerido(tipo, _idOrdenCompraRef > 0);
            // The required permission depends on the movement type and on whether a purchase order
            // is referenced (_idOrdenCompraRef > 0). A denial ends the save.
            if (!RoleGuard.RequirePermission(this, exigencia.Permiso, exigencia.Accion)) return;

            // Devolución: se revisan los requisitos (ticket original y cliente); si no se cumplen,
            // FUNC_DEV_SIN_REQUISITOS autoriza continuar.
            if (EsDevolucion(tipo))
            {
                // A client counts as captured only if the lookup exists, holds a non-null value,
                // and that value converts to a positive id. A value of 0 counts as not captured.
                bool capturoCliente = _lueClienteDev != null && _lueClienteDev.EditValue != null
                                      && _lueClienteDev.EditValue != DBNull.Value
                                      && Convert.ToInt32(_lueClienteDev.EditValue) > 0;
                var candado = IxriZo.Core.Devoluciones.DevolucionCandado.Revisar(
                    new IxriZo.Core.Devoluciones.DevolucionCandado.Captura(_idVentaDevolucion > 0, capturoCliente),
                    DevolucionCandadoConfig.Politica);
                // The override permission is requested only when the policy refuses, so a return
                // that meets the requirements never prompts.
                if (!candado.Permite && !RoleGuard.RequirePermission(this, "FUNC_DEV_SIN_REQUISITOS", candado.Motivo))
                {
                    // Any focus error is swallowed, and the save still stops.
                    try { _lueClienteDev?.Focus(); } catch { }
                    return;
                }
            }

            // The origin warehouse was checked for null and DBNull above, so this converts a
            // selected value.
            int idAlmacen = Convert.ToInt32(lueAlmacenOrigen.EditValue);
            string observ = txtObservaciones.Text?.Trim() ?? "";
            // Referencia del documento (factura/remisión) normalizada para guardarse.
            string refDoc = IxriZo.Core.Compras.ReferenciaCompra.ParaGuardar(txtReferencia.Text);
            // Ajustes, Merma y Desperdicio exigen motivo cuando la configuración lo solicita.
            bool exigeMotivo = tipo.StartsWith("Ajuste", StringComparison.OrdinalIgnoreCase)
                               || tipo.Equals("Merma", StringComparison.OrdinalIgnoreCase)
                               || tipo.Equals("Desperdicio", StringComparison.OrdinalIgnoreCase);

            // Salidas de almacén: la política valúa las líneas y puede bloquear, pedir autorización o solo avisar.
            if (IxriZo.Core.Inventario.SalidaAlmacenPolitica.Aplica(tipo))
            {
                // Each row becomes a (quantity, unit cost) pair. A null quantity, a missing Costo
                // column or a null cost becomes 0. For example, a row of 5 units without a cost is
                // sent as (5, 0).
                var lineasSalida = new List<IxriZo.Core.Inventario.LineaSalida>();
                foreach (DataRow dr in _dtDetalle.Rows)
                {
                    decimal cant = dr["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["Cantidad"]);
                    decimal costo = _dtDetalle.Columns.Contains("Costo") && dr["Costo"] != DBNull.Value
                                    ? Convert.ToDecimal(dr["Costo"]) : 0m;
                    lineasSalida.Add(new IxriZo.Core.Inventario.LineaSalida(cant, costo));
                }
                // Three outcomes are handled. Bloqueado stops with the policy message.
                // RequiereAutorizacion needs FUNC_INV_SALIDA_ALTA. Libre with an incomplete
                // valuation and a non-empty message only informs the user, and the save continues.
                var plan = IxriZo.Core.Inventario.SalidaAlmacenPolitica.Evaluar(lineasSalida, SalidaAlmacenConfig.Politica);
                if (plan.Veredicto == IxriZo.Core.Inventario.VeredictoSalida.Bloqueado)
                {
                    XtraMessageBox.Show(plan.Motivo, "Salida de almacén", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (plan.Veredicto == IxriZo.Core.Inventario.VeredictoSalida.RequiereAutorizacion
                    && !RoleGuard.RequirePermission(this, "FUNC_INV_SALIDA_ALTA", plan.Motivo))
                    return;
                if (!plan.ValorCompleto && plan.Motivo.Length > 0
                    && plan.Veredicto == IxriZo.Core.Inventario.VeredictoSalida.Libre)
                {
                    XtraMessageBox.Show(plan.Motivo, "Salida de almacén", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            // Because of short-circuit evaluation, SolicitarMotivoMov is consulted only for types
            // that need a reason.
            if (exigeMotivo && SolicitarMotivoMov() && string.IsNullOrWhiteSpace(observ))
            {
                XtraMessageBox.Show("Capture el motivo del movimiento en Observaciones.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtObservaciones.Focus(); return;
            }

            // Purchases and supplier returns hand off to their own save flows, and this method
            // returns at once. The finally still clears the re-entrancy flag.
            if (string.Equals(tipo, "Compra", StringComparison.OrdinalIgnoreCase))
            {
                GuardarCompraConFlujoPago(idAlmacen, observ, refDoc);
                return;
            }

            if (EsDevolucionProveedor(tipo))
            {
                GuardarDevolucionProveedor(idAlmacen, refDoc);
                return;
            }

            // Transferencia
            if (tipo == "Transferencia")
            {
                // The destination warehouse is validated only in this branch; other types never
                // read it here.
                if (lueAlmacenDestino.EditValue == null || lueAlmacenDestino.EditValue == DBNull.Value)
                {
                    XtraMessageBox.Show("Seleccione el almacén destino.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lueAlmacenDestino.Focus(); return;
                }

                int idAlmDest = Convert.ToInt32(lueAlmacenDestino.EditValue);
                if (idAlmacen == idAlmDest)
                {
                    XtraMessageBox.Show("El almacén origen y destino no pueden ser el mismo.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lueAlmacenDestino.Focus(); return;
                }

                // Each row becomes a transfer line. Size id and size text come from optional
                // columns, so a missing column or DBNull gives a null id and an empty size.
                var lineasTransf = _dtDetalle.Rows.Cast<DataRow>().Select(r => new InventarioService.LineaTransferencia
                {
                    IdArticulo = Convert.ToInt32(r["IdArticulo"]),
                    Clave = r["Clave"]?.ToString() ?? "",
                    Nombre = r["Nombre"]?.ToString() ?? "",
                    Cantidad = Convert.ToDecimal(r["Cantidad"]),
                    IdArticuloTalla = _dtDetalle.Columns.Contains("IdArticuloTalla") && r["IdArticuloTalla"] != DBNull.Value
                                        ? Convert.ToInt32(r["IdArticuloTalla"]) : null,
                    Talla = _dtDetalle.Columns.Contains("Talla") && r["Talla"] != DBNull.Value
                                        ? r["Talla"]?.ToString() ?? "" : ""
                }).ToList();

                // The plain sum of quantities shown in the confirmation. For example, rows of 2,
                // 1.5 and 4 give 7.5.
                decimal totalUnidades = lineasTransf.Sum(l => l.Cantidad);

                var confirm = XtraMessageBox.Show(
                    IxriZo.Core.Inventario.DireccionMovimiento.Confirmacion(
                        tipo, lueAlmacenOrigen.Text, lueAlmacenDestino.Text, lineasTransf.Count, totalUnidades),
                    "Confirmar Transferencia",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (confirm != DialogResult.Yes) return;

                try
                {
                    // The lambda receives the connection and transaction the service passes in and
                    // processes lots as "Transferencia" inside them. The third argument is
                    // ignored.
                    var resTransf = InventarioService.CrearTransferencia(
                        idAlmacen, idAlmDest, lineasTransf, observ,
                        dentroDeTransaccion: (cnnTr, trxTr, _) => ProcesarLotesMovimientoEnTrx(cnnTr, trxTr, "Transferencia", null),
                        referencia: refDoc);

                    // La impresión es post-commit (no decide el guardado); a una transferencia NO se le
                    // emiten etiquetas de almacén aquí (es movimiento entre almacenes, no entrada nueva).
                    try
                    {
                        // Printing has its own try, so a print error after the save is reported as
                        // a post-save notice rather than a save error.
                        ImprimirMovimiento("Transferencia", resTransf.Folio, lueAlmacenOrigen.Text, lueAlmacenDestino.Text, observ,
                            null, null, 0, 0m, 0m, 0m, false, 0m, 0m, refDoc, 0);
                    }
                    catch (Exception exImp) { AvisarFallaPostGuardado(resTransf.Folio, exImp); }
                    try
                    {
                        // Transfers pass UnidadesCapturadas() as the unit count, no notices, and
                        // no warning icon.
                        CerrarTrasGuardar(resTransf.Folio, "Transferencia", resTransf.TotalLineas, UnidadesCapturadas(), idAlmacen, new List<string>(), false);
                    }
                    catch (Exception exCierre)
                    {
                        // If closing itself fails, the essential steps are repeated here: mark the
                        // close as post-save so OnFormClosing does not offer to discard the saved
                        // rows, set OK, and close.
                        AvisarFallaPostGuardado(resTransf.Folio, exCierre);
                        _cerrandoTrasGuardar = true;
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    return; // GUARDA: cierra el formulario con DialogResult OK
                }
                catch (InvalidOperationException invOpEx)
                {
                    // The service's InvalidOperationException is shown as a validation warning and
                    // any other exception as an error. Either way the form stays open for
                    // correction.
                    XtraMessageBox.Show(invOpEx.Message, "Validación",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            // Devolución contra venta: lo que se devuelve no puede exceder lo que entró en el ticket de origen.
            if (string.Equals(tipo, OrigenDevolucion, StringComparison.OrdinalIgnoreCase) && _cantVendidaPorArticulo.Count > 0)
            {
                // 1) Todo lo capturado debe existir en el ticket y por esa misma cantidad o menos.
                //    Un excedente cancela el guardado entero, con detalle de qué línea está mal.
                var excedentes = new List<string>();
                // Runs only when sold quantities per article are loaded. Each row is looked up by
                // article. A quantity above the sold amount is an excess; for example, returning 3
                // of an article sold 2 lists "devolver=3.0000, vendido=2.0000". An article missing
                // from the map is flagged only when a sale is linked.
                foreach (DataRow dr in _dtDetalle.Rows)
                {
                    int idArt = Convert.ToInt32(dr["IdArticulo"]);
                    decimal cant = Convert.ToDecimal(dr["Cantidad"]);
                    if (_cantVendidaPorArticulo.TryGetValue(idArt, out decimal vendido))
                    {
                        if (cant > vendido)
                            excedentes.Add($"• {dr["Clave"]} - {dr["Nombre"]}: devolver={cant:N4}, vendido={vendido:N4}");
                    }
                    else if (_idVentaDevolucion > 0)
                    {
                        excedentes.Add($"• {dr["Clave"]} - {dr["Nombre"]}: no está en el ticket {_folioVentaDevolucion}");
                    }
                }
                if (excedentes.Count > 0)
                {
                    XtraMessageBox.Show(
                        "Hay artículos que no se pueden devolver contra el ticket:\n\n"
                        + string.Join("\n", excedentes),
                        "Devolución", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 2) Vínculo a la venta de origen: se añade un marcador al campo Observaciones
                //    para identificar la venta después.
                if (_idVentaDevolucion > 0)
                {
                    // The marker is added only once. If Observaciones already contains
                    // "IdVenta=<id>" it is left as is; otherwise the marker is appended after " |
                    // " or used as the whole text when the field is blank.
                    string marca = $"Devolución ref. Ticket {_folioVentaDevolucion} (IdVenta={_idVentaDevolucion})";
                    if (string.IsNullOrWhiteSpace(observ))
                        observ = marca;
                    else if (!observ.Contains($"IdVenta={_idVentaDevolucion}"))
                        observ = observ + " | " + marca;
                }
            }

            // Recalcula los precios de referencia de la devolución antes de armar las líneas.
            RevaluarPreciosDevolucion(releer: true);

            // Lines for the generic movement. The cost goes through ToDecimal, and PrecioVenta is
            // read after the revaluation just above, so the frozen price uses the refreshed
            // values.
            var lineas = _dtDetalle.Rows.Cast<DataRow>().Select(r => new InventarioService.LineaMovimiento
            {
                IdArticulo = Convert.ToInt32(r["IdArticulo"]),
                Clave = r["Clave"]?.ToString() ?? "",
                Nombre = r["Nombre"]?.ToString() ?? "",
                Cantidad = Convert.ToDecimal(r["Cantidad"]),
                CostoUnitario = ToDecimal(r["Costo"]),
                // Precio que se congela en el movimiento.
                PrecioVenta = PrecioQueSeCongela(r, tipo),
                IdArticuloTalla = _dtDetalle.Columns.Contains("IdArticuloTalla") && r["IdArticuloTalla"] != DBNull.Value
                                      ? Convert.ToInt32(r["IdArticuloTalla"]) : null
            }).ToList();

            // Total units for the confirmation text: the sum of all line quantities.
            decimal total = lineas.Sum(l => l.Cantidad);
            string pregunta = IxriZo.Core.Inventario.DireccionMovimiento.Confirmacion(
                tipo, lueAlmacenOrigen.Text, null, lineas.Count, total);

            // Los movimientos de salida se confirman con advertencia.
            bool bajaConfirmacion = IxriZo.Core.Inventario.DireccionMovimiento.De(tipo)
                                    == IxriZo.Core.Inventario.DireccionMovimiento.Sentido.Sale;
            // Outgoing movements get a warning icon and "No" as the default button. Incoming ones
            // keep a question icon with "Yes" as the default.
            var confirmacion = XtraMessageBox.Show(
                pregunta,
                "Confirmar movimiento",
                MessageBoxButtons.YesNo,
                bajaConfirmacion ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                // En una salida el botón predeterminado es "No": un Enter por reflejo no confirma.
                bajaConfirmacion ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1);
            if (confirmacion != DialogResult.Yes) return;

            try
            {
                // Devolución contra venta: el Id de la venta queda como documento del movimiento.
                int? idDocMov = string.Equals(tipo, OrigenDevolucion, StringComparison.OrdinalIgnoreCase) && _idVentaDevolucion > 0
                                 ? _idVentaDevolucion
                                 : null;

                // Cliente de la devolución: el capturado o, si no, el de la venta de origen.
                int idClienteDev = 0;
                // The client for a return against a sale is the value captured in the lookup.
                // Failing that, it is the client of the linked sale. With neither, it stays 0.
                if (string.Equals(tipo, OrigenDevolucion, StringComparison.OrdinalIgnoreCase))
                {
                    if (_lueClienteDev?.EditValue != null && _lueClienteDev.EditValue != DBNull.Value)
                        idClienteDev = Convert.ToInt32(_lueClienteDev.EditValue);
                    else if (_idVentaDevolucion > 0)
                        idClienteDev = ObtenerIdClienteDeVenta(_idVentaDevolucion);
                }
                // A false result from PrepararReembolso cancels before anything is written.
                if (!PrepararReembolso(tipo, idClienteDev, lineas))
                    return;

                // PEPS: la cola de avisos por movimiento se vacía ANTES del guardado
                _avisosLotePeps.Clear();
                // Lotes, reembolso y receta se aplican dentro de la transacción del movimiento.
                var res = InventarioService.RegistrarMovimiento(
                    tipo, idAlmacen, lineas, observ, idDocumento: idDocMov,
                    dentroDeTransaccion: (cnnTrx, trxMov, folioMov) =>
                    {
                        // Inside the transaction, the remaining returnable quantity is validated
                        // first. If that validation throws, the lot, refund and recipe steps after
                        // it never run.
                        if (idDocMov.HasValue)
                            ValidarRemanenteDevolucionEnTrx(cnnTrx, trxMov, idDocMov.Value, lineas);
                        ProcesarLotesMovimientoEnTrx(cnnTrx, trxMov, tipo, null);
                        AplicarReembolsoEnTrx(cnnTrx, trxMov, tipo, idClienteDev, lineas, folioMov);
                        if (idDocMov.HasValue)
                            RevertirRecetaDevolucionEnTrx(trxMov, idDocMov.Value, lineas);
                    },
                    referencia: refDoc);

                // El documento ya existe: los avisos se muestran en la misma ventana de éxito.
                var avisos = new List<string>();
                // Captured before FinalizarReembolso runs, and this is the value the print call
                // receives.
                bool hayValeDevol = !string.IsNullOrEmpty(_valeGenerado);
                FinalizarReembolso(tipo, res.Folio);
                // The points notice moves into the summary list and is cleared, so a later save
                // cannot show it again.
                if (!string.IsNullOrEmpty(_avisoPuntosDevolucion))
                {
                    avisos.Add(_avisoPuntosDevolucion);
                    _avisoPuntosDevolucion = null;
                }
                // PEPS: lo que el lote no alcanzó a cubrir se avisa al usuario.
                bool hayAdvertencia = _avisosLotePeps.Count > 0;
                // Lot shortfalls collected during the transaction turn the summary icon into a
                // warning, are joined as a bullet list, and are then cleared.
                if (_avisosLotePeps.Count > 0)
                {
                    avisos.Add("Los lotes no alcanzaron a cubrir el movimiento:\n• "
                               + string.Join("\n• ", _avisosLotePeps));
                    _avisosLotePeps.Clear();
                }
                // Printing and the follow-up offers run only after the commit. A failure in them
                // is reported as a notice and the form still closes, since the movement is saved.
                try
                {
                    // These calls share one try, so a failure in printing skips the offers that
                    // follow it. The failure is only reported because the movement is already
                    // saved.
                    ImprimirMovimiento(res.TipoMovimiento, res.Folio, lueAlmacenOrigen.Text, null, observ,
                        null, null, 0, 0m, 0m, 0m, hayValeDevol, 0m, 0m, refDoc, 0);
                    OfrecerNotaCreditoPorDevolucion(tipo, lineas);
                    OfrecerImprimirEtiquetasDeLote(tipo);                         // entrada desde un lote → re-etiquetar
                    OfrecerImprimirEtiquetasDeEntrada(tipo, CodigoRolloConfig.Habilitado); // entrada manual → etiquetar
                }
                catch (Exception exPost) { AvisarFallaPostGuardado(res.Folio, exPost); }
                try
                {
                    // Here the unit count comes from the service result, unlike the transfer
                    // branch.
                    CerrarTrasGuardar(res.Folio, tipo, res.TotalLineas, res.TotalUnidades, idAlmacen, avisos, hayAdvertencia);
                }
                catch (Exception exCierre)
                {
                    AvisarFallaPostGuardado(res.Folio, exCierre);
                    _cerrandoTrasGuardar = true;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (InvalidOperationException invOpEx)
            {
                // ArgumentException is treated like InvalidOperationException: a validation
                // warning, and the form stays open.
                XtraMessageBox.Show(invOpEx.Message, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (ArgumentException argEx)
            {
                XtraMessageBox.Show(argEx.Message, "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al registrar movimiento: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            }
            finally
            {
                // Releases the re-entrancy guard on every exit, whether success, early return or
                // exception.
                _guardandoMovimiento = false;
            }
        }

        private void btnCancelar_Click(object? sender, EventArgs e)
        {
            // _cerrandoTrasGuardar is not set, so OnFormClosing still asks before discarding
            // captured rows and can cancel this close.
            DialogResult = DialogResult.Cancel; Close();
        }

        /// <summary>
        /// Alta de movimiento en modo de captura continua: al guardar, el formulario ofrece capturar otro
        /// del mismo tipo y en el mismo almacén. preparar fija el estado inicial del primer formulario.
        /// </summary>
        public static void Mostrar(IWin32Window? owner, Action<FrmMovimientoInventario>? preparar = null)
        {
            // Each pass shows one modal form. A null _siguienteCaptura ends the loop. Otherwise
            // the next form starts in the same type and warehouse through a new preparar, which
            // replaces the caller's, so the caller's setup applies only to the first form.
            while (true)
            {
                (string tipo, int idAlmacen)? siguiente;
                using (var frm = new FrmMovimientoInventario())
                {
                    frm._permiteCapturarOtro = true;
                    preparar?.Invoke(frm);
                    frm.ShowDialog(owner);
                    // Read inside the using block, after ShowDialog returns and before the form is
                    // disposed.
                    siguiente = frm._siguienteCaptura;
                }
                if (siguiente == null) return;
                var (tipo, idAlmacen) = siguiente.Value;
                preparar = f =>
                {
                    f.IniciarEnTipo(tipo);
                    f._idAlmacenInicial = idAlmacen;
                };
            }
        }

        /// <summary>
        /// Cierre tras guardar: muestra el resumen del movimiento con sus avisos y cierra la ventana.
        /// Si el alta permite capturar otro (_permiteCapturarOtro), ofrece el siguiente movimiento.
        /// </summary>
        private void CerrarTrasGuardar(string folio, string tipo, int renglones, decimal unidades, int idAlmacen,
            List<string> avisos, bool hayAdvertencia)
        {
            // Units use invariant culture with up to four decimals. For example, 1234.5 prints as
            // "1,234.5" and 3 prints as "3".
            var inv = CultureInfo.InvariantCulture;
            string mensaje = $"Movimiento {folio} guardado.\n\n"
                + $"{IxriZo.Core.Inventario.DireccionMovimiento.Banda(tipo)} en {lueAlmacenOrigen.Text}"
                + (string.Equals(tipo, "Transferencia", StringComparison.OrdinalIgnoreCase) ? " → " + lueAlmacenDestino.Text : "")
                + "\n" + $"{renglones} renglón(es), {unidades.ToString("#,##0.####", inv)} unidad(es).";
            if (avisos.Count > 0) mensaje += "\n\n" + string.Join("\n\n", avisos);

            var icono = hayAdvertencia ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
            // Answering Yes stores (tipo, idAlmacen) in _siguienteCaptura. Mostrar reads it after
            // the dialog closes and opens the next capture.
            if (_permiteCapturarOtro)
            {
                mensaje += $"\n\n¿Capturar otro movimiento de {tipo} en {lueAlmacenOrigen.Text}?";
                if (XtraMessageBox.Show(mensaje, "Movimiento guardado", MessageBoxButtons.YesNo, icono) == DialogResult.Yes)
                    _siguienteCaptura = (tipo, idAlmacen);
            }
            else
            {
                XtraMessageBox.Show(mensaje, "Movimiento guardado", MessageBoxButtons.OK, icono);
            }
            _cerrandoTrasGuardar = true; // el cierre es por guardado: no se pregunta el descarte de lo capturado
            // OK is set before Close so ShowDialog in Mostrar returns a successful result.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void AvisarFallaPostGuardado(string folio, Exception ex)
        {
            // Logs the message, then tells the user that the folio is saved and only a later step
            // failed. It is called only after the commit.
            AppLogger.Debug("[FrmMovimientoInventario] " + ex.Message, null);
            XtraMessageBox.Show($"El movimiento {folio} ya quedó guardado, pero falló un paso posterior:\n\n{ex.Message}",
                "Movimiento guardado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cerrar con renglones sin guardar pregunta antes de descartarlos.
            // El cierre tras un guardado exitoso no pasa por la pregunta.
            int sinGuardar = RenglonesSinGuardar();
            // The prompt appears only if the close is not already cancelled, is not a post-save
            // close, is not a read-only consult, is not a Windows shutdown, and there are unsaved
            // rows.
            if (!e.Cancel && !_cerrandoTrasGuardar && !_consultaCargada
                && e.CloseReason != CloseReason.WindowsShutDown && sinGuardar > 0)
            {
                // Pushes the editor value. Errors are ignored so the prompt still appears.
                try { gridViewDetalle.PostEditor(); } catch { }

                // "No" is the default, so a reflexive Enter keeps the form open with its rows.
                var r = XtraMessageBox.Show(
                    $"Hay {sinGuardar} renglón(es) capturados que NO se han guardado.\n\n"
                    + "¿Cerrar y descartarlos?",
                    "Movimiento sin guardar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            base.OnFormClosing(e);
        }

        #endregion

        #region Formas de pago en compra a proveedor

        /// <summary>
        /// Carga las formas de pago activas que se ofrecen al capturar una compra; con error, queda vacío.
        /// </summary>
        private void CargarFormasPagoCompra()
        {
            // The table is cleared outside the try, so after a query error it stays empty instead
            // of holding old rows.
            _dtFormasPagoCompra.Clear();
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT IdFormaPago, Nombre FROM FormasPago WHERE Activo = 1 ORDER BY Nombre", cn);
                new SqlDataAdapter(cmd).Fill(_dtFormasPagoCompra);
                // Walks backward so RemoveAt never shifts rows not yet visited. Rows whose id is
                // not an int are kept.
                for (int i = _dtFormasPagoCompra.Rows.Count - 1; i >= 0; i--)
                {
                    if (_dtFormasPagoCompra.Rows[i]["IdFormaPago"] is int id
                        && !FormasPagoFlags.SeOfreceAlCapturarCompra(id))
                        _dtFormasPagoCompra.Rows.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, and the table stays empty or partly filled.
                AppLogger.Debug("[FrmMovimientoInventario] " + ex.Message, null);
            }
        }
        #endregion
    }
}
