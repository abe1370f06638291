using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Core.Ventas;
using IxriZo.Security;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>
        /// Edita la partida seleccionada. Si la partida puede capturarse en unidad de entrada, ofrece en un
        /// combo la unidad en que se captura.
        /// </summary>
        private void EditarPartidaSeleccionada()
        {
            SalirDelCobroPorCambioDelTicket(); // editar (precio, cantidad…) cancela lo anterior y pide re-cobrar
            if (gridViewDetalle.FocusedRowHandle < 0)
                return;

            DataRow row = gridViewDetalle.GetDataRow(gridViewDetalle.FocusedRowHandle);
            if (row == null)
                return;
            // Una recarga no se edita tocando la partida.
            if (BloqueaEdicionDeRecarga(row))
                return;

            FotoPartidaRastro rastroFoto = FotografiarPartida(row);

            decimal cantidadActual = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
            bool dialogoSinImpuestos = RenglonSinImpuestoIncluido(row, out _);
            decimal precioActual = PrecioMostradoDe(row, PrecioEfectivoDe(row));
            decimal desc = row["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Descuento"]);
            decimal descVol = DescuentoMostradoDe(row,
                row.Table.Columns.Contains("DescVolumenLinea") && row["DescVolumenLinea"] != DBNull.Value
                    ? Convert.ToDecimal(row["DescVolumenLinea"]) : 0m);
            // The stored Descuento includes the volume discount; only the remainder is shown and
            // edited as the line's own percentage. Example: Descuento 30, volume 10 leaves 20 for
            // the dialog.
            desc -= descVol;
            if (desc < 0m) desc = 0m; // sólo había descuento por volumen en la partida
            decimal totalActual = cantidadActual * precioActual;
            // Percentage shown in the dialog, rounded to two places. Example: 20 off a line of 4 ×
            // 25.00 = 100.00 gives 20. With a zero or negative line total it shows 0 so there is
            // no division by zero.
            decimal descPctActual = totalActual > 0m
                ? Math.Round((desc / totalActual) * 100m, 2)
                : 0m;

            int idArticulo = row["ArticuloId"] == DBNull.Value ? 0 : Convert.ToInt32(row["ArticuloId"]);
            int idCombo = IdComboDeFila(row);
            // En venta, el precio sólo cambia con el permiso de venta libre o si el artículo es de precio libre.
            bool precioEditable = !EsCompra && (VenderPrecioLibreHabilitado() || ArticuloPrecioSiempreLibre(idArticulo));
            bool descEditable = !EsCompra && PermiteDescuentoIndividual();

            UnidadesDeArticulo uds = UnidadesArticulo.Obtener(idArticulo);
            decimal factorAux = uds.Factor;
            decimal factorFila = row.Table.Columns.Contains("FactorUnidad") && row["FactorUnidad"] != DBNull.Value
                ? Convert.ToDecimal(row["FactorUnidad"]) : 1m;
            if (factorFila <= 0m) factorFila = 1m;
            // A factor above 1 means the row was captured in the entry unit. A missing or
            // non-positive factor counts as 1.
            bool unidadActualEsEntrada = factorFila > 1m; // la partida ya se capturó en unidad de entrada
            bool ofrecerCambioUnidad = HabilitaUnidadEntrada() && (uds.HayEntrada || unidadActualEsEntrada);
            int decimalesUnitario = EsCompra ? 4 : 2;
            string nombreSalida = !string.IsNullOrWhiteSpace(uds.Salida) ? uds.Salida
                : (unidadActualEsEntrada && !string.IsNullOrEmpty(row["UnidadVenta"]?.ToString())) ? row["UnidadVenta"].ToString()
                : unidadActualEsEntrada ? "Salida" : (row["Unidad"]?.ToString() ?? "Salida");
            if (string.IsNullOrWhiteSpace(nombreSalida)) nombreSalida = "Salida";
            string nombreEntrada = IxriZo.Core.Articulos.UnidadEntradaCalculo.Etiqueta(
                !string.IsNullOrWhiteSpace(uds.Entrada) ? uds.Entrada : "Entrada", factorAux);

            // El renglón de unidad y el de descuento son opcionales: las filas y el alto del formulario los siguen.
            int yCantidad = 22;
            // Each optional row takes 40 px. Without the unit row the price moves up into its
            // place, and the combo notice adds 90 px above the buttons.
            int yUnidad = ofrecerCambioUnidad ? 62 : -1;
            int yPrecio = ofrecerCambioUnidad ? 102 : 62;
            int yDescuento = descEditable ? yPrecio + 40 : -1;
            int yLineAlto = descEditable ? yDescuento + 40 : yPrecio + 40;
            int yBotonesAlto = yLineAlto + (idCombo > 0 ? 90 : 32);
            using var frm = new DevExpress.XtraEditors.XtraForm
            {
                Text = "Editar partida",
                Width = 360,
                Height = yBotonesAlto + 85,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };
            // Una partida capturada en unidad de entrada se muestra en esa unidad.
            decimal cantidadVista = unidadActualEsEntrada && factorFila > 0m ? cantidadActual / factorFila : cantidadActual;
            // The stored price is per base unit. Shown in the entry unit it is multiplied by the
            // factor. Example: 2.50 with factor 12 shows 30.00.
            decimal precioVisto = unidadActualEsEntrada ? precioActual * factorFila : precioActual;

            var lblCantidad = new DevExpress.XtraEditors.LabelControl { Text = "Cantidad:", Location = new Point(20, yCantidad + 3), Width = 80 };
            txtCantidadEdit = new DevExpress.XtraEditors.TextEdit
            {
                Location = new Point(110, yCantidad),
                Width = 200,
                Text = cantidadVista.ToString("N2")
            };
            var lblPrecio = new DevExpress.XtraEditors.LabelControl { Text = EsCompra ? "Costo:" : "Precio:", Location = new Point(20, yPrecio + 3), Width = 80 };
            txtPrecioEdit = new DevExpress.XtraEditors.TextEdit
            {
                Location = new Point(110, yPrecio),
                Width = 200,
                Text = precioVisto.ToString("N2"),
                Enabled = precioEditable // sólo con permiso de venta libre o PrecioLibre en el artículo
            };
            if (!precioEditable) txtPrecioEdit.Properties.ReadOnly = true;

            var btnAceptar = new DevExpress.XtraEditors.SimpleButton { Text = "Aceptar", Location = new Point(155, yBotonesAlto), Width = 75, DialogResult = DialogResult.OK };
            var btnCancelar = new DevExpress.XtraEditors.SimpleButton { Text = "Cancelar", Location = new Point(235, yBotonesAlto), Width = 75, DialogResult = DialogResult.Cancel };

            frm.Controls.Add(lblCantidad);
            frm.Controls.Add(txtCantidadEdit);
            cboUnidad = null;
            if (ofrecerCambioUnidad)
            {
                frm.Controls.Add(new DevExpress.XtraEditors.LabelControl { Text = "Unidad:", Location = new Point(20, yUnidad + 3), Width = 80 });
                cboUnidad = new DevExpress.XtraEditors.ComboBoxEdit { Location = new Point(110, yUnidad), Width = 200 };
                cboUnidad.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
                cboUnidad.Properties.Items.AddRange(new object[] { nombreSalida, nombreEntrada });
                cboUnidad.SelectedIndex = unidadActualEsEntrada ? 1 : 0;
                frm.Controls.Add(cboUnidad);
            }
            frm.Controls.Add(lblPrecio);
            frm.Controls.Add(txtPrecioEdit);

            txtDescuentoEdit = null;
            if (descEditable)
            {
                var lblDesc = new DevExpress.XtraEditors.LabelControl { Text = "Descuento (%):", Location = new Point(20, yDescuento + 3), Width = 90 };
                txtDescuentoEdit = new DevExpress.XtraEditors.TextEdit
                {
                    Location = new Point(110, yDescuento),
                    Width = 200,
                    Text = descPctActual.ToString("0.##")
                };
                frm.Controls.Add(lblDesc);
                frm.Controls.Add(txtDescuentoEdit);
            }

            lblTotalPrev = new DevExpress.XtraEditors.LabelControl
            {
                Location = new Point(20, yLineAlto + 3),
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Width = 300,
                Text = "Total: "
            };
            lblTotalPrev.Appearance.Font = new Font("Tahoma", 10f, FontStyle.Bold);
            lblTotalPrev.Appearance.Options.UseFont = true;
            frm.Controls.Add(lblTotalPrev);

            if (idCombo > 0)
            {
                frm.Controls.Add(new DevExpress.XtraEditors.LabelControl
                {
                    Location = new Point(20, yLineAlto + 26),
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
                    Width = 300,
                    Text = "Esta partida lleva un combo: al aceptar se vuelve a aplicar a la cantidad que quede. Si teclea un precio o un descuento, sale del combo."
                });
            }

            cachePrecio = new Dictionary<decimal, decimal>();
            otrasPartidasArticulo = UnaFilaPorPartidaHabilitado()
                ? Math.Max(0m, CantidadEnCarrito(idArticulo) - cantidadActual) : 0m;
            decimal precioParaCantidadActual = PrecioPorCantidad(cantidadActual);
            // The price counts as already typed by hand when it differs by more than 0.0001 from
            // the price the quantity alone would give. Combo lines never start in that state.
            precioTecleado = precioEditable && idCombo <= 0 && precioActual > 0m && precioParaCantidadActual > 0m
                && Math.Abs(precioActual - precioParaCantidadActual) > 0.0001m;
            suprimirPrecio = false;
            lineaVista = LineaUnidad.Vacia;
            txtCantidadEdit.EditValueChanged += (_, _) => RespetarPrecioDelTeclado();
            txtPrecioEdit.EditValueChanged += (_, _) =>
            {
                // While the price box is being filled in by code, its change does not count as
                // typing. Otherwise a change that moves the price away from the last preview marks
                // it as typed; one that leaves its value as it was (a trailing point or zero) does
                // not unmark it.
                if (!suprimirPrecio && lineaVista.PrecioBase != decimal.Zero)
                    precioTecleado |= Math.Abs(lineaVista.PrecioBase
                        - PrecioManualBaseDe(row, out _, out _)) > 0.0001m;
                ActualizarVistaPrevia();
            };
            if (txtDescuentoEdit != null)
                txtDescuentoEdit.EditValueChanged += (_, _) => ActualizarVistaPrevia();
            if (cboUnidad != null)
                cboUnidad.SelectedIndexChanged += (_, _) => AlCambiarUnidadPartida();
            ActualizarVistaPrevia();
            frm.Controls.Add(btnAceptar);
            frm.Controls.Add(btnCancelar);

            frm.AcceptButton = btnAceptar;
            frm.CancelButton = btnCancelar;

            if (_pagosTouchHabilitado)
            {
                var fuente = new System.Drawing.Font("Segoe UI", 14f, FontStyle.Bold);
                foreach (var ctrl in new DevExpress.XtraEditors.TextEdit[]
                { txtCantidadEdit, txtPrecioEdit, txtDescuentoEdit })
                {
                    if (ctrl == null) continue;
                    ctrl.Properties.Appearance.Font = fuente;
                    ctrl.Properties.Appearance.Options.UseFont = true;
                    ctrl.Width = 300;
                }
                if (cboUnidad != null)
                {
                    cboUnidad.Properties.Appearance.Font = fuente;
                    cboUnidad.Properties.Appearance.Options.UseFont = true;
                    cboUnidad.Width = 300;
                }
                // Junto a cada cifra se ve qué es y en qué unidad está.
                EtiquetarUnidadEnCampo(txtCantidadEdit, "Cantidad", "N2");
                EtiquetarUnidadEnCampo(txtPrecioEdit, "Precio", "N2");
                EtiquetarUnidadEnCampo(txtDescuentoEdit, "Descuento (%)", "0.##");
                frm.Width = 470;
                frm.Height += 24;
                btnAceptar.Size = new Size(150, 50);
                btnCancelar.Size = new Size(150, 50);
                btnAceptar.Location = new Point(140, yBotonesAlto);
                btnCancelar.Location = new Point(300, yBotonesAlto);
                TemaTouch.Estilo(btnAceptar, TemaTouch.Exito, Color.White, 13f, true);
                TemaTouch.Estilo(btnCancelar, TemaTouch.Neutro, TemaTouch.Texto, 13f, true);
            }

            // Everything below runs only on OK. Cancel leaves the row as it was, except for
            // leaving the checkout.
            if (frm.ShowDialog(this) != DialogResult.OK) return;

            if (!decimal.TryParse(txtCantidadEdit.Text, out decimal nuevaCantidad) || nuevaCantidad <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("La cantidad debe ser mayor a 0.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!decimal.TryParse(txtPrecioEdit.Text, out decimal nuevoPrecio) || nuevoPrecio <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("El precio debe ser mayor a 0.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The preview is refreshed with the final text, so lineaVista matches what was
            // accepted even if the last change fired no event.
            ActualizarVistaPrevia();
            // La línea que reporta la vista previa: unidad capturada, cantidad, precio e importe en base.
            var vista = lineaVista;
            bool capturoEnEntrada = vista.EsEntrada;

            decimal factorMarco = capturoEnEntrada ? factorAux : 1m;
            decimal cantidadNueva = vista.CantidadBase;
            decimal precioNuevo = vista.PrecioBase;
            decimal precioGuardado = precioNuevo;
            // Sin impuestos incluidos, el precio que se guarda es el de lista.
            if (dialogoSinImpuestos)
            {
                // With a typed price, that price is converted back to list price. Otherwise the
                // price is resolved again from the typed quantity and the chosen unit, so it is
                // not taken from the tax-inclusive figure shown.
                precioGuardado = precioTecleado
                    ? PrecioDeListaDe(row, precioNuevo)
                    : IxriZo.Core.Articulos.UnidadEntradaCalculo.Resolver(
                        decimal.TryParse(txtCantidadEdit.Text, out var cantidadTecleada) ? cantidadTecleada : 0m,
                        cboUnidad != null && cboUnidad.SelectedIndex == 1, factorAux, PrecioEfectivoDe(row),
                        PrecioBase, decimalesUnitario).PrecioBase;
            }
            // Lowering the quantity may need authorization and a reason. If it is refused, nothing
            // has been written to the row yet.
            if (!AutorizarBajarCantidad(row, cantidadActual, cantidadNueva,
                ofrecerCambioUnidad ? nombreSalida : default, out int? idMotivoBaja))
                return;

            // En una partida de combo, el precio de referencia es el del combo a la cantidad nueva.
            decimal precioAnterior = precioActual;
            // In a combo line the reference price is the combo's price for the new quantity, so
            // the comparison below uses that price, not the old combo price.
            if (idCombo > 0 && idArticulo > 0)
            {
                decimal precioCombo = PrecioPorCantidad(vista.CantidadBase);
                if (precioCombo > 0m)
                    precioAnterior = precioCombo;
            }

            // Cambiar a mano el precio de una partida requiere autorización.
            if (!EsCompra && precioTecleado
                    && Math.Abs(precioNuevo - precioAnterior) > 0.0001m
                    && !ArticuloPrecioSiempreLibre(idArticulo))
            {
                if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_CAMBIO_PRECIO",
                        $"Cambiar el precio de la partida de {precioAnterior:C2} a {precioNuevo:C2}"))
                    return;
            }

            decimal descuentoNuevo = row["Descuento"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Descuento"]);
            descuentoNuevo -= descVol;
            if (descuentoNuevo < 0m) descuentoNuevo = 0m;
            decimal importe = vista.Importe;
            bool recalcularPropio = true;
            char promoAnterior = row.Table.Columns.Contains("OfertaId") && row["OfertaId"] != DBNull.Value && Convert.ToInt32(row["OfertaId"]) > 0
                ? 'O'
                : row.Table.Columns.Contains("PromoAxB") && row["PromoAxB"] != DBNull.Value && Convert.ToBoolean(row["PromoAxB"])
                    ? 'A' : ' ';
            // A buy-A-get-B line drops its discount and its promo mark. The promotion can then
            // come back after the promotion search further below.
            if (promoAnterior == 'A')
            {
                descuentoNuevo = 0m;
                recalcularPropio = false;
                promoAnterior = ' ';
            }

            bool descuentoPorPctNuevo = false;
            // The discount is only rewritten when the new percentage differs from the shown one by
            // more than 0.01 and the line discount is authorized. A small rounding difference
            // keeps the current amount.
            if (descEditable && txtDescuentoEdit != null
                && decimal.TryParse(txtDescuentoEdit.Text, out decimal descMan) && descMan >= 0m
                && Math.Abs(descMan - descPctActual) > 0.01m
                && AutorizarDescuentoLinea())
            {
                descuentoPorPctNuevo = true;
                // Clamps the typed percentage to 0–100, then to the article's line cap when there
                // is one. Example: 35 typed with a cap of 20 gives 20, and on an importe of 500.00
                // that is a discount of 100.00.
                decimal descPctSeguro = Math.Min(100m, Math.Max(0m, descMan));
                var topeNuevo = TopeDescuentoLinea(idArticulo);
                if (topeNuevo.HasValue) descPctSeguro = Math.Min(descPctSeguro, topeNuevo.Value);
                descuentoNuevo = Math.Round(importe * (descPctSeguro / 100m), 2);
                recalcularPropio = true;
                promoAnterior = ' ';
            }
            // En una partida de combo sin descuento capturado, la rebaja la vuelve a producir el combo.
            if (idCombo > 0 && !descuentoPorPctNuevo)
            {
                // A combo line without a typed discount is left with no discount of its own, so
                // the combo reconciliation can apply its discount again.
                descuentoNuevo = 0m;
                recalcularPropio = true;
            }
            // The discount never exceeds the importe, so the line total cannot go negative.
            if (descuentoNuevo > importe) descuentoNuevo = importe;

            decimal totalNuevo = importe - descuentoNuevo;
            var tasaIva = ObtenerTasaIvaLinea(row);
            var (impNuevo, iepsNuevo, totalConImpuestos) = CalcularImpuestoTotalLinea(row, totalNuevo, tasaIva);

            // Must run before the row is overwritten, since it works from the row's combo state as
            // it was.
            DejarParaVolverADecidirCombo(row);

            if (ofrecerCambioUnidad)
            {
                row["UnidadVenta"] = nombreSalida;
                row["Unidad"] = capturoEnEntrada ? nombreEntrada : nombreSalida;
                row["FactorUnidad"] = factorMarco;
            }
            row["Cantidad"] = cantidadNueva;
            FijarPrecioPartida(row, precioGuardado);
            row["Descuento"] = descuentoNuevo;
            // For a buy-A-get-B line the whole discount stays as its own discount. In the other
            // cases the general-discount part is separated out using the line cap.
            decimal propioActual = recalcularPropio
                ? DescuentoLinea.PropioDesdeTotal(descuentoNuevo, importe, ObtenerDescuentoGeneralPorcentaje(),
                    TopeDescuentoLinea(idArticulo), EsArticuloSinDescuento(idArticulo), 0m)
                : descuentoNuevo;
            row["DescPropioLinea"] = dialogoSinImpuestos
                ? DescuentoDeListaDe(row, propioActual) : propioActual;
            if (row.Table.Columns.Contains("OfertaId") && promoAnterior != 'O')
                row["OfertaId"] = 0;
            if (row.Table.Columns.Contains("PromoAxB"))
                row["PromoAxB"] = promoAnterior == 'A';
            row["Impuesto"] = impNuevo;
            row["IEPS"] = iepsNuevo;
            row["Total"] = totalConImpuestos;
            if (row.Table.Columns.Contains("MontoObjetivo"))
                row["MontoObjetivo"] = DBNull.Value;

            // La partida queda marcada con precio a mano si su precio no es el de volumen del ticket.
            if (row.Table.Columns.Contains("PrecioManual") && idArticulo > 0)
            {
                var precioVolumenFila = PrecioPorVolumenTicket(idArticulo);
                // With no volume price available (zero or less) the line is always marked as
                // manual. Otherwise it is marked only when the saved price differs from the volume
                // price by more than half a cent.
                row["PrecioManual"] = precioVolumenFila <= 0m
                    || Math.Abs(precioGuardado - precioVolumenFila) > 0.005m;
            }

            // The volume price depends on the article's total quantity in the ticket, so the
            // article's other rows are repriced after this change. Then the combos are reconciled
            // against the new quantities.
            ReapreciarPartidasPorVolumen(idArticulo);
            ReconciliarCombos();

            // Lo que se tecleó a mano se respeta: sólo sin precio ni descuento capturados se vuelven a buscar promociones.
            bool precioManualQuedo = precioTecleado && Math.Abs(precioNuevo - precioAnterior) > 0.0001m;
            // Promotions are searched again only when the user typed neither a price nor a
            // discount, so a manual value is not replaced by a promotion.
            if (!descuentoPorPctNuevo && !precioManualQuedo)
            {
                ReaplicarPromocionSiPerdioCombo(row, idArticulo, idCombo > 0);
                if (promoAnterior == 'O' && idCombo <= 0)
                    ReaplicarPromocionAutomatica(row, idArticulo);
            }

            RecalcularDetalleConTasa();
            ActualizarTotales();
            // Bajar la cantidad se anota en el rastro.
            if (cantidadNueva < cantidadActual)
                AnotarRastro(AccionPartidaQuitada.Reducida,
                    rastroFoto, cantidadNueva, idMotivoBaja);
        }

        private void InicializarGridPagos()
        {
            dtPagos = VentaDocumentoEsquema.CrearPagos();
            gridControlPagos.DataSource = dtPagos;
            gridViewPagos.PopulateColumns();
            foreach (string columnaInterna in VentaDocumentoEsquema.ColumnasInternasPagos)
            {
                GridColumn col = gridViewPagos.Columns[columnaInterna];
                if (col != null) col.Visible = false;
            }
            foreach (var nombre in VentaDocumentoEsquema.RotulosPagos)
            {
                GridColumn col = gridViewPagos.Columns[nombre.Key];
                if (col != null)
                    col.Caption = nombre.Value;
            }

            // La columna donde se captura la forma de pago.
            var combo = new RepositoryItemComboBox();
            combo.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            gridControlPagos.RepositoryItems.Add(combo);
            gridViewPagos.Columns["FormaPago"].ColumnEdit = combo;
            gridViewPagos.Columns["Monto"].DisplayFormat.FormatType =
      DevExpress.Utils.FormatType.Numeric;

  gridViewPagos.Columns["Monto"].DisplayFormat.FormatString = "N2";
  
            gridViewPagos.CellValueChanged += GridViewPagos_CellValueChanged;
            gridViewPagos.KeyDown += GridViewPagos_KeyDown;

            // Al cambiar el monto de una forma de pago en el grid, forzar recalculo inmediato del
            // Pendiente y que los botones de cobro aparezcan/desaparezcan sin esperar eventos del usuario.
            dtPagos.ColumnChanged += (s, ev) =>
            {
                if (ev.Column.ColumnName == "Monto" || ev.Column.ColumnName == "IdFormaPago" || ev.Column.ColumnName == "FormaPago")
                    ActualizarTotales();
            };
            // Agregar o quitar un pago también mueve el Pendiente (fila nueva o borrada).
            dtPagos.RowChanged += (_, _) => ActualizarTotales();
            dtPagos.RowDeleted += (_, _) => ActualizarTotales();
            dtPagos.TableNewRow += (_, _) => ActualizarTotales();
        }

        private void GridViewPagos_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // The grid handle follows the grid's order (it changes when a column is sorted), so it
            // is turned into the table row index. Handles outside the table (the new-item row and
            // group rows) give no index and are ignored. That also protects the Rows[fila] access.
            int fila = gridViewPagos.GetDataSourceRowIndex(e.RowHandle);
            if (fila < 0 || fila >= dtPagos.Rows.Count) return;

            if (e.Column.FieldName == "FormaPago")
            {
                string s = e.Value?.ToString() ?? "";
                int separador = s.IndexOf('-');
                // The method text can come as "id - name". The number before the first dash is
                // taken. A text with no dash is parsed whole, and a text that is not numeric
                // leaves the id unchanged.
                if (int.TryParse(separador > 0 ? s.Substring(0, separador).Trim() : s, out int id))
                    dtPagos.Rows[fila]["IdFormaPago"] = id;
            }
            else if (e.Column.FieldName == "Monto")
            {
                // Si el usuario corrige manualmente el valor del autollenado, dejarlo mandar.
                if (!_actualizandoPagosAutomatico)
                    _ultimoMontoAutocompletadoPago = -1m;

                // En modo guiado el llenado de la fila siguiente lo decide el Enter en el Monto.
                if (!PagosGuiadoHabilitado())
                    AutocompletarMontoFaltante(fila);
            }

            ProcesarLanvevikPorSeleccion(fila);
            ProcesarMonederoPorSeleccion(fila);
            ProcesarPuntosPorSeleccion(fila);
            ProcesarReferenciaPorSeleccion(fila);
            AplicarDescuentoPorFormaPago();
            ActualizarTotales();
        }

        private void GridViewPagos_KeyDown(object sender, KeyEventArgs e)
        {
            if (gridViewPagos.FocusedRowHandle < 0) return;

            bool guiado = PagosGuiadoHabilitado();
            var columna = gridViewPagos.FocusedColumn?.FieldName;

            // En el Monto, el Enter sólo avanza en el modo guiado.
            if (columna == "Monto")
            {
                if (guiado && e.KeyCode == Keys.Enter)
                {
                    AvanzarDesdeMontoGuiado();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                return;
            }

            if (columna != "FormaPago") return;

            if (e.KeyCode == Keys.Down)
            {
                // Con el desplegable cerrado, Abajo lo muestra; abierto, sigue su curso normal.
                if (!TryObtenerEditorFormaPago(out var pago)) return;
                if (!pago.IsPopupOpen)
                {
                    pago.ShowPopup();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                // Guiado: pasa al monto de esta fila con el faltante; clásico: aplica el pago.
                if (guiado)
                    IrAMontoDeFilaActual(prellenarFaltante: true);
                else
                    btnAplicarPago.PerformClick();

                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode == Keys.Tab || e.KeyCode == Keys.Right)
            {
                // Tab y Derecha pasan al Monto; sólo el guiado lo prellena con el faltante.
                IrAMontoDeFilaActual(prellenarFaltante: guiado);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void IrAMontoDeFilaActual(bool prellenarFaltante)
        {
            // Cerrar el desplegable que siga abierto antes de pasar al Monto.
            if (TryObtenerEditorFormaPago(out var editor) && editor.IsPopupOpen)
                editor.ClosePopup();

            // The method editor is committed before moving, so the amount field and the pending
            // amount see the chosen method.
            gridViewPagos.PostEditor();
            gridViewPagos.UpdateCurrentRow();

            var col = gridViewPagos.Columns["Monto"];
            if (col == null) return;

            int rowHandle = gridViewPagos.GetDataSourceRowIndex(gridViewPagos.FocusedRowHandle);
            if (prellenarFaltante && rowHandle >= 0 && rowHandle < dtPagos.Rows.Count)
            {
                decimal monto = dtPagos.Rows[rowHandle]["Monto"] == DBNull.Value
                    ? 0m : Convert.ToDecimal(dtPagos.Rows[rowHandle]["Monto"]);
                // Only an empty or zero amount is prefilled. An amount already captured is never
                // overwritten.
                if (monto <= 0m)
                {
                    decimal faltante = FaltantePago(rowHandle);
                    if (faltante > 0m)
                        dtPagos.Rows[rowHandle]["Monto"] = faltante;
                }
            }

            gridViewPagos.FocusedColumn = col;
            gridViewPagos.ShowEditor();
            if (gridViewPagos.ActiveEditor is DevExpress.XtraEditors.TextEdit te)
                te.SelectAll();
        }

        // Pendiente de cobro del ticket descontando lo que ya aportaron las demás filas de pago.
        private decimal FaltantePago(int excluirRowHandle)
        {
            decimal neto = CalculateSaleTotals().Total;
            decimal acumulado = 0m;
            for (int i = 0; i < dtPagos.Rows.Count; i++)
            {
                // The row being filled is left out of the sum, so its own amount does not reduce
                // what is still pending. Example: total 500.00 with another row of 200.00 gives
                // 300.00. The result can be negative if the other rows already pay more than the
                // total.
                if (i == excluirRowHandle) continue;
                acumulado += dtPagos.Rows[i]["Monto"] == DBNull.Value
                    ? 0m : Convert.ToDecimal(dtPagos.Rows[i]["Monto"]);
            }
            return Math.Round(neto - acumulado, 2);
        }
    }
}
