using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraReports.UI;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Compras;
using IxriZo.Compras.CfdiXml;
using IxriZo.Configuracion;
using IxriZo.Core;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Inventario
{
    public partial class FrmMovimientoInventario : DevExpress.XtraEditors.XtraForm
    {
        private void InicializarBuscadorEntidadMovimiento()
        {
            _btnCargarOrden.Click += (_, _) => CargarDesdeOrdenCompra();
            _btnImportarXml.Click += (_, _) => ImportarDesdeXmlCfdi();
            InicializarBotonColector();
            _txtFolioConsulta.KeyDown += (_, ev) =>
            {
                // Lupa de "Consultar otro": Ctrl+B busca sin salir del buscador de folios.
                if (ev.Control && ev.KeyCode == Keys.B)
                {
                    ev.Handled = true; ev.SuppressKeyPress = true;
                    AbrirBusquedaFolios();
                    return;
                }
                if (ev.KeyCode == Keys.Enter)
                {
                    ev.Handled = true; ev.SuppressKeyPress = true;
                    ConsultarFolioYAccionar();
                }
            };
            _txtFolioConsulta.EditValueChanged += (_, _) => ActualizarRotuloFolio();
            _txtFolioConsulta.Enter += (_, _) =>
            {
                // Al entrar se deja marcado el folio de la consulta anterior: la caja
                // duplica el código cuando se escribe encima sin borrar.
                if (!EsFolioPrevioEnPantalla()) return;
                _seleccionarFolioAlSoltar = true;
                // SelectAll is deferred with BeginInvoke because a select made during Enter is
                // lost once the click finishes. The MouseUp handler repeats it one time for the
                // same reason.
                BeginInvoke(new Action(() => _txtFolioConsulta.SelectAll()));
            };
            _txtFolioConsulta.MouseUp += (_, _) =>
            {
                if (!_seleccionarFolioAlSoltar) return;
                _seleccionarFolioAlSoltar = false;
                _txtFolioConsulta.SelectAll();
            };
            _txtFolioConsulta.Leave += (_, _) =>
            {
                _seleccionarFolioAlSoltar = false;
                // When the user leaves the box empty without a consulta loaded, the previous folio
                // is written back so the reference to it is not lost.
                if (!_consultaCargada && !string.IsNullOrEmpty(_folioPrevio)
                    && string.IsNullOrWhiteSpace(_txtFolioConsulta.Text))
                    _txtFolioConsulta.Text = _folioPrevio;
            };
            _btnImprimirMov.Click += (_, _) => ImprimirDocConsultado();
            _btnEnviarMov.Click += async (_, _) => await EnviarDocConsultadoAsync();
            _btnPdfMov.Click += (_, _) => ExportarDocConsultado(false);
            _btnExcelMov.Click += (_, _) => ExportarDocConsultado(true);
            _btnNuevoMov.Click += (_, _) => SalirModoConsulta();
            // Cambiar el tipo de movimiento saca el cuadro del modo consulta: el modo
            // consulta solo rige el tipo con el que se consultó.
            cmbTipoMovimiento.SelectedIndexChanged += (_, _) =>
            {
                // The change of type is ignored while a consulted document is still loading, so
                // the consulta that is filling the combo does not cancel itself.
                if (_consultaCargada && !_cargandoConsulta) SalirModoConsulta();
            };
            _btnBuscarTicketDev.Click += (_, _) => BuscarTicketADevolver();
        }

        private void btnConsultarFolio_Click(object sender, EventArgs e)
        {
            ConsultarFolioYAccionar();
        }

        private void FijarUuidCfdi(string? uuid, bool bloqueado)
        {
            txtUuidCfdi.Text     = UuidCfdi.Normalizar(uuid) ?? string.Empty;
            txtUuidCfdi.Properties.ReadOnly = bloqueado;
        }

        private string? UuidCapturado()
        {
            var foliosApp = UuidCfdi.RevisarCapturado(txtUuidCfdi.Text);
            // This returns null both when the text is invalid and when it is empty, so callers
            // cannot tell the two cases apart.
            return foliosApp.Procede ? foliosApp.Uuid : null;
        }

        private bool RevisarUuidCapturado()
        {
            var revision = UuidCfdi.RevisarCapturado(txtUuidCfdi.Text);
            // A UUID that passes the format check is then looked up among live documents. If
            // another document already holds it, that document's reason is shown. A valid but
            // empty entry gives no reason, so the check passes.
            var motivo = revision.Procede
                ? (revision.Uuid == null
                    ? null
                    : IxriZo.Compras.CfdiXml.CfdiRecibidosService.DocumentoVivoConUuid(revision.Uuid)?.Motivo(revision.Uuid))
                : revision.Motivo;
            if (motivo == null)
                return true;

            // El UUID no se borra solo: a lo mejor se equivocó de otro lado.

            // Donde falta el dato: ahí mismo a corregirlo.
            XtraMessageBox.Show(this, motivo, "Folio fiscal (UUID)",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            try { txtUuidCfdi.Focus(); } catch { /* control no disponible */ }

            return false;
        }

        private void ActualizarConfiguracionEntidadMovimiento()
        {
            if (_lblEntidadMovimiento == null || _txtEntidadMovimiento == null || _btnBuscarEntidad == null)
                return;

            var tipo = cmbTipoMovimiento.Text ?? string.Empty;
            var esCompra = string.Equals(tipo, "Compra", StringComparison.OrdinalIgnoreCase);
            var esDevolucion = string.Equals(tipo, OrigenDevolucion, StringComparison.OrdinalIgnoreCase);
            var esDevolucionProveedor = EsTipoDevolucionProveedor();

            _lblEntidadMovimiento.Text = esDevolucionProveedor ? "Compra:" : "Proveedor:";
            _lblEntidadMovimiento.Visible = esCompra || esDevolucionProveedor;
            _txtEntidadMovimiento.Visible = esCompra || esDevolucionProveedor;
            _btnBuscarEntidad.Visible = esCompra || esDevolucionProveedor;
            _txtEntidadMovimiento.Enabled = esCompra || esDevolucionProveedor;
            _btnBuscarEntidad.Enabled = esCompra || esDevolucionProveedor;

            if (_btnCargarOrden != null)
                _btnCargarOrden.Visible = esCompra;

            if (_btnImportarXml != null)
                _btnImportarXml.Visible = esCompra;

            ActualizarVisibilidadColector(esDevolucion);

            // Buscador de tickets (devolución de venta).
            if (_btnBuscarTicketDev != null)
                _btnBuscarTicketDev.Visible = esDevolucion;
            if (_lblClienteDev != null) _lblClienteDev.Visible = esDevolucion;
            if (_lueClienteDev != null) _lueClienteDev.Visible = esDevolucion;

            // Precio del ticket: dato de la devolución; la compra lo trae en su costo.
            if (gridViewDetalle?.Columns["PrecioVendido"] is { } colPrecioVendido)
            {
                colPrecioVendido.Visible = esDevolucion;
                colPrecioVendido.Caption = "Precio venta";
            }

            // El costo se ve salvo en devolución de venta (en compra, o con permiso de ver costos);
            // en la devolución a proveedor no se edita.
            if (gridViewDetalle?.Columns["Costo"] is { } colCosto)
            {
                colCosto.Visible = !esDevolucion && (EsTipoCompra() || CostosVisibles.Permitido());
                colCosto.OptionsColumn.AllowEdit = !esDevolucionProveedor;
            }

            var enConsulta = _consultaCargada || _cargandoConsulta;

            // Lo comprado y lo ya devuelto solo dicen algo reclamando contra una compra; en consulta se ocultan.
            foreach (var col in new[] { "Comprado", "YaDevuelto" })
            {
                if (gridViewDetalle?.Columns[col] is { } c)
                    c.Visible = esDevolucionProveedor && !enConsulta;
            }
            if (gridViewDetalle?.Columns["Unidad"] is { } colUnidad)
                colUnidad.Visible = !esDevolucionProveedor;

            // Folio fiscal del CFDI recibido: solo en tipo Compra.
            lblUuidCfdi.Visible  = esCompra;
            txtUuidCfdi.Visible  = esCompra;
            // Sin UUID la nota queda a todo lo ancho.
            tlpEncabezado.SetColumnSpan(txtObservaciones, esCompra ? 1 : 3);
            // Leaving Compra clears the supplier, order, CFDI, currency and UUID state so none of
            // it carries into another type. A supplier return keeps its selected compra as the
            // entity.
            if (!esCompra) { if (!esDevolucionProveedor) LimpiarEntidadMovimiento(); _idOrdenCompraRef = 0;
                             _cfdiImportado = null; _mapeosImportados = null; _monedaCompra?.Limpiar(); FijarUuidCfdi(null, false); }
            if (!esDevolucionProveedor)
            {
                // The entity field holds the compra chosen for the return, so it is cleared only
                // if one had been picked.
                if (_idCompraDevProv > 0) LimpiarEntidadMovimiento();
                LimpiarDevolucionProveedor();
            }

            if (esDevolucionProveedor && !enConsulta)
            {
                _txtEntidadMovimiento.Text = _idCompraDevProv > 0
                    ? $"{_folioCompraDevProv} — {NombreProveedorDevolucion()}"
                    : "(presione Buscar y elija la compra)";
            }

            if (_btnCancelarDevProv != null)
                _btnCancelarDevProv.Visible = esDevolucionProveedor;

            // Return-of-sale data (ticket, sold quantities, customer) is dropped whenever the type
            // is not a sale return.
            if (!esDevolucion)
            {
                _idVentaDevolucion = 0;
                _folioVentaDevolucion = string.Empty;
                OlvidarTicketValuacion();
                _cantVendidaPorArticulo.Clear();
                if (_lueClienteDev != null) _lueClienteDev.EditValue = null;
            }
        }

        private static bool EsMovimientoEntrada(string? tipo) =>
            IxriZo.Core.Etiquetas.EtiquetasDeEntrada.EsEntrada(tipo);

        // Los movimientos a costo los fija el documento de origen:
        // ni el Costo estándar del artículo ni un costo anterior.
        private static bool CostoLoFijaElDocumento(string? tipo) =>
            string.Equals((tipo ?? string.Empty).Trim(), "Compra", StringComparison.OrdinalIgnoreCase)
            || EsDevolucionProveedor(tipo);

        /// <summary>
        /// Supplier returns count as outgoing stock, next to losses, outgoing adjustments and
        /// waste.
        /// </summary>
        private static bool EsMovimientoSalida(string? tipo) =>
            tipo == "Merma" || tipo == "Ajuste Salida" || tipo == "Desperdicio"
            || EsDevolucionProveedor(tipo);

        private void btnBuscarEntidad_Click(object sender, EventArgs e)
        {
            var tipo = cmbTipoMovimiento.Text ?? string.Empty;
            if (string.Equals(tipo, "Compra", StringComparison.OrdinalIgnoreCase))
                MostrarBuscadorProveedores();
            else if (EsDevolucionProveedor(tipo))
                ElegirCompraDevolucionProveedor();
        }

        private string NombreProveedorDevolucion()
        {
            var usuario = (_nombreProveedorDevProv ?? string.Empty).Trim();
            // An empty or blank supplier name is shown as a fixed label, so the entity text never
            // ends with a bare dash.
            return usuario.Length > 0 ? usuario : "proveedor sin nombre";
        }

        private void GuardarCompraConFlujoPago(int idAlmacenOrigen, string? observaciones, string? referencia)
        {
            // Only a capture in foreign currency without an imported XML is converted to pesos
            // here. If the currency check fails, the method returns before anything is changed, so
            // there is nothing to restore.
            if (_cfdiImportado == null && _monedaCompra is { EsPesos: false } mc)
            {
                if (!mc.Validar(this)) return;
                LlevarCapturaAPesos(mc.Resolver());
            }
            var guardoEnPesos = false;
            try
            {
                guardoEnPesos = GuardarCompraEnPesos(idAlmacenOrigen, observaciones, referencia);
            }
            finally
            {
                // The captured amounts are restored on every path where the save did not finish: a
                // validation stop, a cancelled dialog, a rolled-back transaction or an exception.
                // Only a completed save keeps the figures converted to pesos.
                if (!guardoEnPesos) RestaurarCaptura();
            }
        }

        private bool GuardarCompraEnPesos(int idAlmacenOrigen, string? observaciones, string? referencia)
        {
            if (_entidadMovimientoId <= 0)
            {
                XtraMessageBox.Show("Seleccione el proveedor.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _btnBuscarEntidad?.Focus();
                return false;
            }

            // Sin XML, el costo capturado incluye impuestos si así lo indica la configuración.
            var costoConImpuesto = _cfdiImportado == null && CostoCompraIncluyeImpuesto();

            // Sin XML los impuestos serán los que resulten de la compra; con XML son los del documento, línea por línea.
            _impuestosDesdeXml = true;
            CalcularDesgloseCompra(out var xmlSubtotalDoc, out var xmlImpuestos, out var xmlIeps, out var xmlDescuento, out var xmlTotal);
            // El subtotal se guarda ya sin el descuento.
            _xmlSubtotal   = xmlSubtotalDoc - xmlDescuento;
            _xmlDescuento  = xmlDescuento;
            _xmlImpuestos  = xmlImpuestos + xmlIeps;
            _xmlIeps       = xmlIeps;
            _xmlTotal      = xmlTotal;

            // Se cobra el total del desglose.
            var totalCompra = xmlTotal;
            if (!ReferenciaCompraUi.RevisarExigencia(this, referencia))
            {
                try { txtReferencia.Focus(); } catch { /* control no disponible */ }
                return false;
            }
            // Aviso si la referencia ya se capturó para el mismo proveedor.
            if (!ReferenciaCompraUi.ConfirmarSiNoEstaCapturada(this, _entidadMovimientoId, referencia,
                    HorarioSistema.Ahora(), totalCompra))
                return false;
            // Justo antes del INSERT, después de todo lo que pudo ocupar el CFDI.
            if (_cfdiImportado == null && !RevisarUuidCapturado())
                return false;

            // ---- Confirmación ----
            var confirmarCompra = XtraMessageBox.Show(
                $"¿Desea registrar la compra desde Movimientos al Almacén?\n\n" +
                $"Proveedor:   {_txtEntidadMovimiento?.Text}\n" +
                (referencia == null ? "" : $"Factura/nota: {referencia}\n") +
                (_cfdiImportado == null && UuidCapturado() is { } uuidCfdi ? $"Folio fiscal: {uuidCfdi}\n" : "") +
                $"Total:       ${totalCompra:N2}\n" +
                (_capturaEnMoneda is { } cm
                    ? $"En su moneda: {IxriZo.Core.Compras.MonedaProveedor.Leyenda(cm.Tc.Moneda, cm.TotalMoneda, cm.Tc.TipoCambio, totalCompra)}\n"
                    : "") +
                $"Líneas:      {_dtDetalle.Rows.Count}",
                "Confirmar Compra",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (confirmarCompra != DialogResult.Yes)
                return false;

            // ---- Formas de pago ----
            var pagosCompra = SolicitarFormasPagoCompra(totalCompra);
            if (pagosCompra == null)
                return false;

            // Revisión de los cambios de costo antes de guardar.
            RevisarCambiosDeCostoAlGuardar(idAlmacenOrigen, costoConImpuesto);

            using (var conn = SqlConnectionFactory.OpenNew())
            {
            // ---- Guardado en BD ----
            SqlTransaction trn = null; int idCompraIns = 0;
            try
            {
                trn = conn.BeginTransaction();

                var idFormaPagoInicial = ObtenerIdFormaPagoInicial();
                idCompraIns = InsertarCompraDesdeMovimiento(trn, _entidadMovimientoId, idFormaPagoInicial,
                    totalCompra, referencia, observaciones);

                if (_cfdiImportado == null
                    && UuidCapturado() is { } uuidCfdiGuardar
                    && CfdiRecibidosService.RegistrarEnTx(
                           trn, uuidCfdiGuardar, null,
                           Program.UsuarioActual?.IdUsuario ?? 1,
                           idCompraIns) is { } ocupado)
                {
                    // Throwing here sends the error to the catch block, which rolls back the
                    // compra row already inserted in this transaction.
                    throw new InvalidOperationException(ocupado.Motivo(uuidCfdiGuardar));
                }

                InsertarDetalleCompraDesdeMovimiento(trn, idCompraIns, idAlmacenOrigen);

                // La importación del CFDI se registra en la misma transacción de la compra: o entran las dos o no entra ninguna.
                if (_cfdiImportado != null)
                    CfdiXmlService.RegistrarImportacionEnTransaccion(
                        _cfdiImportado, _entidadMovimientoId, idCompraIns,
                        Program.UsuarioActual?.IdUsuario ?? 1, trn);

                // El descuento del proveedor se reparte por línea antes de costear:
                var repDescCompra = RepartoDescuentoProveedor();
                // The row counter starts at -1 so that the first increment makes it 0. That keeps
                // it lined up with the positions in the discount split, which follow the same row
                // order as the detail table.
                var renglonC = -1;
                foreach (DataRow row in _dtDetalle.Rows)
                {
                    renglonC++;
                    var idArticuloCosto = Convert.ToInt32(row["IdArticulo"]);
                    var cantidadCosto   = Convert.ToDecimal(row["Cantidad"]);

                    // El costo capturado o importado es el de lista; sin tocarlo el costo de la línea venía sin su descuento.
                    var costoLista = ToDecimal(row["Costo"]);
                    // The supplier discount replaces the list cost only when this row has a
                    // matching entry in the split and its share is nonzero. Rows past the split's
                    // line count keep their captured cost, and a zero cost is never discounted.
                    if (costoLista > 0 && renglonC < repDescCompra.Lineas.Count
                        && repDescCompra.DescuentoPorLinea[renglonC] != 0)
                        costoLista = DescuentoProveedor.PrecioUnitarioDescontado(
                            repDescCompra.Lineas[renglonC]);
                    var costoAplicar = costoConImpuesto
                        ? ExtraerCostoNeto(idArticuloCosto, costoLista)
                        : costoLista;

                    // A zero or negative cost leaves article costs untouched, but the stock entry
                    // and the controlled-drug log are still written for the line.
                    if (costoAplicar > 0m)
                    {
                        CostosService.ActualizarCostoPorCompra(
                            idArticuloCosto, idAlmacenOrigen, cantidadCosto, costoAplicar, trn);
                        SincronizarUltimoCostoExistencias(idArticuloCosto, idAlmacenOrigen, costoAplicar, trn);
                        // El cuaderno relaciona el artículo con su proveedor: se apunta el costo por el mismo camino.
                        CostoProveedorService.RegistrarCostoDeCompra(
                            trn, _entidadMovimientoId, idArticuloCosto, costoAplicar);
                    }

                    // The size id is read only when the detail table has that column. Otherwise
                    // null is passed.
                    var idArticuloTalla = DbConversions.ToNullableInt(row.Table.Columns.Contains("IdArticuloTalla") ? row["IdArticuloTalla"] : null);

                    MovimientoTallaService.RegistrarMovimiento(
                        'E',
                        idArticuloCosto,
                        idAlmacenOrigen,
                        idArticuloTalla,
                        cantidadCosto,
                        idCompraIns,
                        "Compra",
                        Program.UsuarioActual?.IdUsuario ?? 1,
                        string.IsNullOrWhiteSpace(observaciones) ? "Entrada por compra" : observaciones,
                        trn,
                        referencia
                    );

                    // COFEPRIS: toda entrada a un artículo controlado se escribe en su bitácora para el reporte mensual; si el artículo no lo es, no hace nada.
                    IxriZo.Farmacia.LibroControlCofepris.RegistrarSiControlado(
                        trn, "ENTRADA", idArticuloCosto, cantidadCosto, "COMPRA", idCompraIns,
                        Program.UsuarioActual?.Usuario ?? string.Empty, "Entrada por compra (Mov. Almacén)");
                }

                AplicarPagosCompra(idCompraIns, _entidadMovimientoId, totalCompra, pagosCompra, trn, referencia);
                ProcesarLotesMovimientoEnTrx(conn, trn, "Compra", idCompraIns);

                // Everything up to this point shares one transaction: the compra, the CFDI claim,
                // the detail lines, costs, stock movements, the controlled-drug log, payments and
                // lots. A failure in any of them leaves nothing saved.
                trn.Commit();
                _omitirPreciosResto = false;

                // La orden ya llegó: deja de contar como pendiente. Después del commit, como el registro del CFDI:
                // si la compra se cayera el estado de la orden quedaría por delante de ella.
                // Un pedido que no se alcanza a marcar se anota: no debe tumbar la entrada ya guardada.
                if (_idOrdenCompraRef > 0)
                {
                    try
                    {
                        OrdenCompraService.MarcarRecibida(_idOrdenCompraRef);
                    }
                    catch (Exception exOrden)
                    {
                        AppLogger.Debug($"[FrmMovimientoInventario] {exOrden.Message}");
                    }
                }

                // Después del commit: el mapeo es un aprendizaje, no parte de la operación.
                if (_cfdiImportado != null && _mapeosImportados != null && _entidadMovimientoId > 0)
                {
                    var idProvAprender = _entidadMovimientoId;
                    var mapeosAprender = _mapeosImportados;
                    // The learned supplier-code mappings are saved on a pool thread after the
                    // commit, using local copies of the supplier id and mappings so later edits to
                    // the form fields cannot change what is saved. A failure is only logged and
                    // never reaches the user.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var resultado = await new CfdiXmlService().GuardarMapeosAsync(idProvAprender, mapeosAprender);
                            if (resultado.Fallidos > 0)
                                AppLogger.Warn($"[FrmMovimientoInventario] Códigos del proveedor {idProvAprender}: {resultado.Texto()}");
                        }
                        catch (Exception exMapeo)
                        {
                            AppLogger.Warn("[FrmMovimientoInventario] GuardarMapeos XML: " + exMapeo.Message);
                        }
                    });
                }

                try
                {
                    if (_cfdiImportado != null && _mapeosImportados != null && PredominaImpuestosXml())
                    {
                        // Si el precio lo decide la central solo se avisa; si no, los impuestos de los artículos se actualizan desde el XML.
                        if (RepreciarConfig.LoDecideLaCentral)
                            AvisarPrecioDeLaCentral();
                        else
                            ActualizarImpuestosArticulosDesdeXml(_mapeosImportados);
                    }
                }
                catch (Exception exImpuestos)
                {
                    AppLogger.Warn("[FrmMovimientoInventario] Impuestos desde XML: " + exImpuestos.Message);
                }
                _avisoPrecioCentralDado = false;
            }
            catch (Exception exCompra)
            {
                if (trn != null) trn.Rollback();
                AppLogger.Error("[FrmMovimientoInventario] Error al registrar compra", exCompra);
                XtraMessageBox.Show("Error al registrar compra: " + exCompra.Message,
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // ---- Impresión ----
            var folioCompraNuevo = ObtenerFolioCompra(idCompraIns);
            var nombreProvCompra = _txtEntidadMovimiento?.Text?.Trim() ?? string.Empty;
            // With desglose figures, the printed unit base adds the discount back onto the stored
            // subtotal, which is the gross subtotal before discount. For example, a stored 900
            // plus a 100 discount prints 1000.
            var cUniCompra  = _impuestosDesdeXml ? _xmlSubtotal + _xmlDescuento : totalCompra;
            var cImpCompra  = _impuestosDesdeXml ? _xmlImpuestos : 0m;
            var cTotalCompra= _impuestosDesdeXml ? _xmlTotal     : totalCompra;

            // Aviso del plan de caja de la compra, si lo hay.
            var avisoPrecioCentral = IxriZo.Compras.CompraCajaAviso.Mensaje(_planCajaCompra);
            ImprimirMovimiento("Compra", folioCompraNuevo, lueAlmacenOrigen.Text, null, observaciones, nombreProvCompra,
                _cfdiImportado?.UUID, _idOrdenCompraRef,
                cUniCompra, cImpCompra, cTotalCompra, false, cImpCompra - _xmlIeps, _xmlIeps, referencia,
                idCompraIns);

            // Etiquetas de los lotes de la compra.
            OfrecerImprimirEtiquetasDeLote("Compra");
            // Etiquetas de entrada, con código de rollo si está habilitado.
            OfrecerImprimirEtiquetasDeEntrada("Compra", IxriZo.Ventas.CodigoRolloConfig.Habilitado);

            var infoCosto = new List<string>();
            var totalPagadoCompra = pagosCompra
                .Where(p => p.Monto > 0m && !FormasPagoFlags.EsCreditoProveedores(p.IdFormaPago))
                .Sum(p => p.Monto);
            // Credit payment methods and zero amounts do not count as paid. For example, a total
            // of 1,160.00 with 500.00 paid in cash leaves 660.00 owed. The balance is rounded to
            // cents and never goes below zero.
            var saldoCompra = Math.Max(0m, Math.Round(
                totalCompra - totalPagadoCompra, 2, MidpointRounding.AwayFromZero));
            if (saldoCompra > 0m)
                infoCosto.Add($"Queda a crédito: ${saldoCompra:N2} en la cuenta del proveedor.");

            if (avisoPrecioCentral.Length > 0)
                infoCosto.Add(avisoPrecioCentral);

            CerrarTrasGuardar(folioCompraNuevo, "Compra", _dtDetalle.Rows.Count,
                UnidadesCapturadas(), idAlmacenOrigen, infoCosto, false);
            return true;
            }
        }

        /// <summary>
        /// Deleted rows and rows without a quantity are skipped, so an empty or fully blank detail
        /// table gives 0.
        /// </summary>
        private decimal UnidadesCapturadas()
        {
            decimal total = 0m;
            foreach (DataRow row in _dtDetalle.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                if (row["Cantidad"] == DBNull.Value) continue;
                total += Convert.ToDecimal(row["Cantidad"]);
            }
            return total;
        }

        private int ObtenerIdFormaPagoInicial()
        {
            // With no payment methods loaded, id 1 is returned without checking it. Otherwise the
            // first cash method is used, falling back to the first row when there is none.
            if (_dtFormasPagoCompra.Rows.Count == 0)
                return 1;

            // Crédito proveedores solo se elige explícitamente por botón — no es sugerencia de efectivo.
            var fila = _dtFormasPagoCompra.AsEnumerable()
                .FirstOrDefault(r => r["IdFormaPago"] != DBNull.Value && FormasPagoFlags.EsEfectivo(Convert.ToInt32(r["IdFormaPago"])))
                ?? _dtFormasPagoCompra.Rows[0];
            return Convert.ToInt32(fila["IdFormaPago"]);
        }

        private List<PagoCompraSeleccionado> SolicitarFormasPagoCompra(decimal totalCompra)
        {
            // La moneda del pago: la del CFDI convertido a pesos o, si no, la de la captura.
            string? monedaPago;
            if (_cfdiImportado is { ConvertidoAPesos: true } cfdi) monedaPago = cfdi.Moneda;
            else monedaPago = _capturaEnMoneda?.Tc.Moneda;

            using var frm = new CompraPagosModalFrm(totalCompra, _dtFormasPagoCompra,
                _entidadMovimientoId, _txtEntidadMovimiento?.Text?.Trim(), monedaPago);
            // A null return means the user cancelled, and the caller then stops without saving
            // anything.
            if (frm.ShowDialog(this) != DialogResult.OK)
                return null;

            if (frm.TodoACredito)
            {
                // "Todo a crédito": un solo pago en cero con la forma de crédito a proveedor preferida.
                var idCred = FormasPagoFlags.IdCreditoProveedorPreferido();
                // Choosing all on credit returns one payment of zero. If no preferred
                // supplier-credit method exists, the id is 0 and the name is simply "Crédito".
                return new()
                {
                    new PagoCompraSeleccionado
                    {
                        IdFormaPago = idCred ?? 0,
                        FormaPago   = idCred.HasValue
                            ? FormasPagoFlags.De(idCred.Value)?.Nombre ?? "Crédito"
                            : "Crédito",
                        Monto       = 0m,
                    }
                };
            }

            return frm.Pagos;
        }

    }
}
