/*
 * Handles the free-form ("libre") item at the POS and the stock-shortage helpers of the sales
 * document form. When the configured key is typed, the form checks the cash cap and asks for a
 * permission or supervisor approval. It then shows a small dialog for description, price and
 * quantity and adds the line to dtDetalle with a manual price. When the sale is saved inside a SQL
 * transaction, RegistrarArticulosLibres and PersistirDescripcionesPersonalizadas walk dtDetalle
 * again and use each row's 1-based position as the Linea key in DetalleVentas.
 * IntentarResolverConEquivalentes checks the whole ticket for shortages and may offer an
 * equivalent article, helped by the warehouse, cart-quantity and article-name methods below.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Recargas;
using IxriZo.Inventario;
using IxriZo.Ventas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : DevExpress.XtraEditors.XtraForm,
        IxriZo.Recargas.IAvisoRecargas,
        IxriZo.Actualizacion.IDocumentoEnCurso
    {
        /// <summary>
        /// Decides whether the free-item feature is on from the POS_ARTICULO_LIBRE_HABILITADO
        /// setting. It is on by default: only the text FALSE, in any case and with surrounding
        /// spaces trimmed, turns it off.
        /// </summary>
        private bool EsArticuloLibreHabilitado()
        {
            try
            {
                // A missing or blank value counts as enabled. Values such as "0" or "NO" also
                // count as enabled, because only FALSE is tested.
                var valor = _configService.Get("POS_ARTICULO_LIBRE_HABILITADO");
                return string.IsNullOrWhiteSpace(valor) || !string.Equals(valor.Trim(), "FALSE", StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; }
        }

        /// <summary>
        /// Answers whether a typed SKU is the free-item key. It always returns false while the
        /// feature is disabled, so the key then behaves like any other SKU.
        /// </summary>
        private bool EsClaveArticuloLibre(string sku)
        {
            if (!EsArticuloLibreHabilitado()) return false;
            // The input is trimmed and compared case-insensitively, so " libre " matches a
            // configured key "LIBRE". A null SKU never matches a non-null key.
            return string.Equals(sku?.Trim(), ObtenerClaveArticuloLibre(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Agrega un artículo libre desde el POS: pide descripción, precio y cantidad y lo mete
        /// al detalle con precio manual.
        /// </summary>
        private void AgregarArticuloLibreDesdePOS(string clave)
        {
            // The cash-cap check runs before the permission prompt, so a blocked till never asks
            // for supervisor credentials.
            if (TopeEfectivoImpideVender()) return;

            // When permission is refused, the code box is cleared and refocused so the cashier can
            // type the next article right away.
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_VENTA_ARTICULO_LIBRE", "Artículo libre (precio manual)"))
            {
                txtArticuloCodigo.Text = string.Empty;
                txtArticuloCodigo.Focus();
                return;
            }

            // The free item must exist as a real catalog article under the key. Its IdArticulo,
            // unit and tax settings are what the line carries, while the description and price
            // come from the dialog.
            var dt = BuscarArticuloPorSkuConFallback(clave);
            if (dt.Rows.Count == 0)
            {
                XtraMessageBox.Show(
                    $"No existe el artículo libre con clave '{clave}'.\n" +
                    "Verifique el catálogo o la configuración (POS_ARTICULO_LIBRE_CLAVE).",
                    "Artículo Libre", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtArticuloCodigo.Text = string.Empty;
                txtArticuloCodigo.Focus();
                return;
            }

            // Only the first matching row is used if the lookup returns several.
            var row = dt.Rows[0];
            int idArticulo = Convert.ToInt32(row["IdArticulo"]);
            // The unit name comes from the lookup's UnidadNombre column when that column exists
            // and is filled. Otherwise it is read from the article's output unit.
            string unidadVenta = row.Table.Columns.Contains("UnidadNombre") ? row["UnidadNombre"]?.ToString() ?? string.Empty : string.Empty;
            if (string.IsNullOrWhiteSpace(unidadVenta))
                unidadVenta = ObtenerUnidadSalidaNombre(idArticulo);

            // The tax rate and tax object are read before the dialog opens, so a lookup failure
            // happens before the cashier types anything.
            decimal tasaIvaLinea = ObtenerTasaIvaArticulo(idArticulo);
            string objetoImpuestoLinea = ObtenerObjetoImpuestoArticulo(idArticulo);

            // A cancelled or invalid dialog leaves the ticket unchanged. The dialog is not
            // reopened, so the cashier has to type the key again.
            if (!PedirDatosArticuloLibre(out var descripcion, out var precio, out var cantidad))
            {
                txtArticuloCodigo.Text = string.Empty;
                txtArticuloCodigo.Focus();
                return;
            }

            // The subtotal is quantity times price before tax. For example, 2.5 × 40.00 gives
            // 100.00, which is passed with the article's IVA rate to get the tax, IEPS and line
            // total.
            decimal subtotal = cantidad * precio;
            var (impuestoTotalLinea, iepsLinea, totalLinea) = CalcularImpuestoTotalLinea(idArticulo, cantidad, subtotal, tasaIvaLinea);

            // The capture start time is set only by the first line of the document, so later lines
            // keep the original start.
            if (_inicioCaptura == null) _inicioCaptura = HorarioSistema.AhoraDelServidorOLocal();

            var newRow = dtDetalle.NewRow();
            newRow["ArticuloId"] = idArticulo;
            // The line stores the key itself as its SKU. RegistrarArticulosLibres later finds free
            // items by matching this SKU against the key.
            newRow["SKU"] = clave;
            newRow["Descripcion"] = descripcion;
            newRow["Cantidad"] = cantidad;
            newRow["Unidad"] = unidadVenta;
            newRow["UnidadVenta"] = unidadVenta;
            // PrecioManual va ANTES que PrecioUnitario: el handler bloquea cambios de precio para
            // partidas normales y para saltárselo hay que prender antes que el precio se asigne.
            newRow["PrecioManual"] = true;
            FijarPrecioPartida(newRow, precio);
            // Free items start without any discount, neither the general one nor the line's own.
            newRow["Descuento"] = 0m;
            newRow["DescPropioLinea"] = 0m;
            newRow["Impuesto"] = impuestoTotalLinea;
            newRow["IEPS"] = iepsLinea;
            newRow["Total"] = totalLinea;
            newRow["TasaIvaLinea"] = tasaIvaLinea;
            newRow["ObjetoImpuesto"] = objetoImpuestoLinea;
            // The line is not weighed and needs no prescription. The prescription and patient
            // fields are filled with empty strings or DBNull so every column of the detail row has
            // a value.
            newRow["EsPesable"] = false;
            newRow["RequiereReceta"] = false;
            newRow["RecetaNumero"] = string.Empty;
            newRow["RecetaMedico"] = string.Empty;
            newRow["RecetaCedula"] = string.Empty;
            newRow["RecetaInstitucion"] = string.Empty;
            newRow["IdMedicoPos"] = DBNull.Value;
            newRow["IdTipoRecetaPos"] = DBNull.Value;
            newRow["NombrePacientePos"] = string.Empty;
            newRow["EdadPacientePos"] = DBNull.Value;
            newRow["SexoPacientePos"] = string.Empty;
            newRow["IndicacionesPos"] = string.Empty;
            newRow["ObservacionesRecetaPos"] = string.Empty;
            dtDetalle.Rows.Add(newRow);

            // The detail is recalculated with the tax rate before the totals are refreshed.
            RecalcularDetalleConTasa();
            ActualizarTotales();

            txtArticuloCodigo.Text = string.Empty;
            // The quantity and discount boxes are reset to their defaults for the next capture.
            txtCantidad.Text = "1.00";
            txtDescuento.Text = "0";

            LimpiarCamposCapturaArticulo();
            txtArticuloCodigo.Focus();
        }

        /// <summary>
        /// Pide descripción, precio y cantidad de un renglón libre. Toda la captura la hace el
        /// cajero a mano.
        /// </summary>
        private bool PedirDatosArticuloLibre(out string descripcion, out decimal precio, out decimal cantidad)
        {
            // The out values get defaults first, so they are defined on every early return.
            // Quantity defaults to 1.
            descripcion = string.Empty;
            precio = 0m;
            cantidad = 1m;

            // The dialog is built in code and disposed by the using declaration when the method
            // returns.
            using var frm = new XtraForm();
            frm.Text = "Artículo Libre";
            frm.Size = new Size(420, 230);
            frm.StartPosition = FormStartPosition.CenterParent;
            frm.FormBorderStyle = FormBorderStyle.FixedSingle;
            frm.MaximizeBox = false;
            frm.MinimizeBox = false;

            var lblDesc = new DevExpress.XtraEditors.LabelControl { Text = "Descripción:", Location = new Point(16, 20), AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None, Width = 90 };
            var txtDesc = new DevExpress.XtraEditors.TextEdit { Location = new Point(110, 17), Width = 280 };
            // Descriptions are capped at 200 characters by the editor.
            txtDesc.Properties.MaxLength = 200;

            var lblPrecio = new DevExpress.XtraEditors.LabelControl { Text = "Precio:", Location = new Point(16, 58), AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None, Width = 90 };
            var spnPrecio = new DevExpress.XtraEditors.SpinEdit { Location = new Point(110, 55), Width = 130 };
            // The price spinner allows zero, so the check after the dialog closes is what rejects
            // a zero price.
            spnPrecio.Properties.MinValue = 0m;
            spnPrecio.Properties.MaxValue = 9999999m;
            spnPrecio.Properties.DisplayFormat.FormatString = "N2";
            spnPrecio.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;

            var lblCant = new DevExpress.XtraEditors.LabelControl { Text = "Cantidad:", Location = new Point(16, 96), AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None, Width = 90 };
            var spnCant = new DevExpress.XtraEditors.SpinEdit { Location = new Point(110, 93), Width = 130, EditValue = 1m };
            // Quantities may be fractional down to 0.0001 and are shown with four decimals, which
            // fits items sold by weight or length.
            spnCant.Properties.MinValue = 0.0001m;
            spnCant.Properties.MaxValue = 999999m;
            spnCant.Properties.DisplayFormat.FormatString = "N4";
            spnCant.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;

            var btnOk = new DevExpress.XtraEditors.SimpleButton { Text = "Agregar", Location = new Point(110, 140), Width = 130, Height = 30 };
            btnOk.DialogResult = DialogResult.OK;
            var btnCancelar = new DevExpress.XtraEditors.SimpleButton { Text = "Cancelar", Location = new Point(260, 140), Width = 130, Height = 30 };
            btnCancelar.DialogResult = DialogResult.Cancel;

            frm.Controls.AddRange(new Control[] { lblDesc, txtDesc, lblPrecio, spnPrecio, lblCant, spnCant, btnOk, btnCancelar });
            // Escape maps to Cancel through CancelButton. No AcceptButton is set, so Enter is
            // handled by the KeyDown hooks below.
            frm.CancelButton = btnCancelar;

            // Captura rápida con Enter: cada campo avanza al siguiente y el último acepta.
            void EnterAvanza(DevExpress.XtraEditors.TextEdit campo, Action siguiente)
            {
                // Handled and SuppressKeyPress stop the Enter key from reaching the editor, which
                // prevents the system beep and any default processing.
                campo.KeyDown += (s, e) =>
                {
                    if (e.KeyCode != Keys.Enter) return;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    siguiente();
                };
            }
            EnterAvanza(txtDesc, () => { spnPrecio.Focus(); spnPrecio.SelectAll(); });
            EnterAvanza(spnPrecio, () => { spnCant.Focus(); spnCant.SelectAll(); });
            // Enter on the quantity field clicks Agregar, which closes the dialog with OK.
            EnterAvanza(spnCant, () => btnOk.PerformClick());

            // Closing with Cancel, Escape or the window's close box returns false and keeps the
            // default out values.
            if (frm.ShowDialog(this) != DialogResult.OK) return false;

            descripcion = (txtDesc.Text ?? string.Empty).Trim();
            // An empty spinner gives 0, which the checks below then reject.
            precio = spnPrecio.EditValue == null ? 0m : Convert.ToDecimal(spnPrecio.EditValue);
            cantidad = spnCant.EditValue == null ? 0m : Convert.ToDecimal(spnCant.EditValue);

            // Validation runs only after the dialog has closed. Any failure shows a warning and
            // returns false instead of reopening the form.
            if (string.IsNullOrWhiteSpace(descripcion))
            {
                XtraMessageBox.Show("Capture la descripción del artículo.", "Artículo Libre", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (precio <= 0m)
            {
                XtraMessageBox.Show("El precio debe ser mayor a cero.", "Artículo Libre", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (cantidad <= 0m)
            {
                XtraMessageBox.Show("La cantidad debe ser mayor a cero.", "Artículo Libre", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Guarda la descripción capturada de cada artículo libre en el detalle de la venta y
        /// lo registra en VentasArticuloLibre.
        /// </summary>
        private void RegistrarArticulosLibres(SqlTransaction trx, int idVenta, string folio)
        {
            // Runs inside the caller's sale transaction for each detail row whose SKU equals the
            // free-item key. The SKU is compared as stored, case-insensitively.
            var clave = ObtenerClaveArticuloLibre();
            var linea = 0;

            foreach (DataRow row in dtDetalle.Rows)
            {
                // The counter goes up before the key filter, so linea is the row's 1-based
                // position in dtDetalle among all rows, not a count of free items. For example, a
                // free item in the third row is written with Linea 3.
                linea++;
                var skuDetalle = row["SKU"]?.ToString() ?? string.Empty;
                if (!string.Equals(skuDetalle, clave, StringComparison.OrdinalIgnoreCase))
                    continue;

                var nombre = row["Descripcion"]?.ToString();
                // A blank description is replaced with the fixed name ARTÍCULO LIBRE.
                if (string.IsNullOrWhiteSpace(nombre)) nombre = "ARTÍCULO LIBRE";

                // Null cells are read as 0, so the audit row always gets numeric quantity, price
                // and total values.
                decimal cant = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                decimal precio = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);
                decimal total = row["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"]);

                try
                {
                    // COL_LENGTH makes the update a no-op on databases whose DetalleVentas has no
                    // Descripcion column.
                    using var cmdDesc = new SqlCommand(
                        "IF COL_LENGTH('dbo.DetalleVentas','Descripcion') IS NOT NULL "
                        + "UPDATE dbo.DetalleVentas SET Descripcion=@d "
                        + "WHERE IdVenta=@v AND Linea=@l", trx.Connection, trx);
                    cmdDesc.Parameters.AddWithValue("@d", nombre);
                    cmdDesc.Parameters.AddWithValue("@v", idVenta);
                    cmdDesc.Parameters.AddWithValue("@l", linea);
                    cmdDesc.ExecuteNonQuery();
                }
                catch (Exception) { }

                try
                {
                    // OBJECT_ID with type U runs the insert only when the VentasArticuloLibre
                    // table exists. The timestamp is the SQL expression from
                    // HorarioSistema.SqlAhora, placed directly in the text rather than sent as a
                    // parameter.
                    using var cmd = new SqlCommand(
                        "\r\nIF OBJECT_ID('dbo.VentasArticuloLibre','U') IS NOT NULL\r\n"
                        + "INSERT INTO dbo.VentasArticuloLibre\r\n"
                        + "    (IdVenta, Folio, Fecha, Linea, Descripcion, Cantidad, PrecioUnitario, Total, IdUsuario, IdCaja, IdTienda)\r\n"
                        + "VALUES\r\n"
                        + "    (@v, @f, " + HorarioSistema.SqlAhora() + ", @l, @d, @cant, @precio, @total, @u, @caja, @tienda)",
                        trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    // A blank folio is stored as NULL rather than as an empty string.
                    cmd.Parameters.AddWithValue("@f", (object?)(string.IsNullOrWhiteSpace(folio) ? null : folio) ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@l", linea);
                    cmd.Parameters.AddWithValue("@d", nombre);
                    cmd.Parameters.AddWithValue("@cant", cant);
                    cmd.Parameters.AddWithValue("@precio", precio);
                    cmd.Parameters.AddWithValue("@total", total);
                    // A missing current user or cash-register id is stored as NULL.
                    cmd.Parameters.AddWithValue("@u", Program.UsuarioActual?.IdUsuario ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@caja", Program.IdCaja ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@tienda", Program.IdTienda);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Guarda en el detalle de la venta las descripciones capturadas de partidas con talla
        /// o de varias líneas.
        /// </summary>
        private void PersistirDescripcionesPersonalizadas(SqlTransaction trx, int idVenta)
        {
            // Uses the same 1-based row-position numbering as RegistrarArticulosLibres, so both
            // target the same DetalleVentas Linea for a given row.
            int linea = 0;
            foreach (DataRow row in dtDetalle.Rows)
            {
                linea++;
                var desc = row["Descripcion"]?.ToString() ?? string.Empty;
                var tieneTalla = row.Table.Columns.Contains("IdArticuloTalla")
                    && row["IdArticuloTalla"] != DBNull.Value;
                if (string.IsNullOrWhiteSpace(desc)) continue;
                // Only rows with a size, or with a description containing a line break, are
                // written. For example, "Camisa\nBordado" is saved, while a plain single-line
                // description without a size is skipped.
                if (!tieneTalla && !desc.Contains('\n') && !desc.Contains('\r')) continue;

                // Failures are swallowed, like in RegistrarArticulosLibres, so the sale save is
                // not stopped by this step.
                try
                {
                    using var cmd = new SqlCommand(
                        "IF COL_LENGTH('dbo.DetalleVentas','Descripcion') IS NOT NULL " +
                        "UPDATE dbo.DetalleVentas SET Descripcion=@d WHERE IdVenta=@v AND Linea=@l",
                        trx.Connection, trx);
                    cmd.Parameters.AddWithValue("@d", desc);
                    cmd.Parameters.AddWithValue("@v", idVenta);
                    cmd.Parameters.AddWithValue("@l", linea);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Cuando el artículo no tiene existencia suficiente, avisa y, si el único faltante es
        /// este artículo, ofrece elegir un equivalente con existencia. Devuelve true si se mostró
        /// el aviso o la selección.
        /// </summary>
        private bool IntentarResolverConEquivalentes(int idArticulo, decimal cantidadSolicitada, out string skuEquivalente, int? idArticuloTalla = null)
        {
            // skuEquivalente stays null unless the cashier picks an equivalent, so a true return
            // with a null SKU means the prompt was shown and dismissed.
            skuEquivalente = null;
            // No check is made when the document does not demand stock, when the till allows
            // negative stock, or when the kit check returns true for this article.
            if (!DocumentoExigeExistencia()) return false;
            if (ExistenciaSalidaConfig.CajaPermiteNegativo) return false;
            if (KitVenta.PideComponentes(KitVentaService.Habilitado, KitVentaService.EsKit(idArticulo), EsCompra)) return false;

            int idAlmacen = ObtenerIdAlmacenSeleccionado();

            var nuevo = new ExistenciaSalidaService.RenglonSalida
            {
                IdArticulo = idArticulo,
                IdArticuloTalla = idArticuloTalla,
                Cantidad = cantidadSolicitada,
            };

            // El faltante se calcula sobre todo el ticket más la nueva partida.
            var lineas = RenglonesSalidaDelTicket();
            // The new line is added to the ticket's lines, so stock already taken by earlier lines
            // counts. For example, with 5 on hand, 3 already in the ticket and 3 requested, 6 is
            // needed and there is a shortage.
            lineas.Add(nuevo);

            var faltantes = ExistenciaSalidaService.Faltantes(idAlmacen, lineas, new[] { nuevo }, out bool leyo);
            // When the out flag leyo comes back true, or there is no shortage, the method returns
            // false and the caller gets no prompt.
            if (leyo || faltantes.Count == 0) return false;

            // Equivalents are only offered when the sole shortage is this article. If other ticket
            // lines are also short, only the warning is shown.
            IxriZo.Core.Inventario.FaltanteExistencia? faltanteUnico =
                faltantes.Count == 1 && faltantes[0].IdArticulo == idArticulo ? faltantes[0] : null;

            // When equivalents are not offered, an empty table is used so the code takes the
            // warning branch.
            var dt = faltanteUnico.HasValue ? ObtenerEquivalentesDisponibles(idArticulo, cantidadSolicitada, idAlmacen) : new DataTable();
            if (dt.Rows.Count == 0)
            {
                // The extra sentence about equivalents is added only when equivalents were
                // searched and none qualified.
                XtraMessageBox.Show(
                    IxriZo.Core.Inventario.ExistenciaSalida.Aviso(faltantes, "agregar esta partida") +
                    (faltanteUnico.HasValue ? Environment.NewLine + Environment.NewLine + "Tampoco hay un artículo equivalente con existencia suficiente." : string.Empty),
                    "Sin inventario suficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }

            // Reaching this point means dt has rows, which only happens when faltanteUnico has a
            // value, so reading Value is safe here.
            var faltante = faltanteUnico.Value;
            // An empty shortage description falls back to the article name read from the database.
            string nombreArticulo = faltante.Descripcion.Length > 0 ? faltante.Descripcion : ObtenerNombreArticulo(idArticulo);

            XtraForm? frm = null;
            GridView? view = null;
            string? skuSeleccionado = null;
            try
            {
                frm = new DevExpress.XtraEditors.XtraForm
                {
                    Text = "Artículos equivalentes disponibles",
                    Width = 760, Height = 430,
                    StartPosition = FormStartPosition.CenterParent,
                    MinimizeBox = false, MaximizeBox = false
                };

                var lbl = new LabelControl
                {
                    Text = $"Sin inventario suficiente de «{nombreArticulo}» (Disp: {faltante.Disponible:N2} | Requerido: {faltante.Requerido:N2}). Seleccione un equivalente:",
                    Location = new Point(10, 12),
                    Width = 720
                };

                var grid = new DevExpress.XtraGrid.GridControl
                {
                    Location = new Point(10, 40),
                    Width = 730, Height = 300,
                    DataSource = dt
                };
                view = new DevExpress.XtraGrid.Views.Grid.GridView();
                grid.MainView = view;
                view.GridControl = grid;
                view.OptionsBehavior.Editable = false;
                view.OptionsView.ShowGroupPanel = false;
                // Ocultar IdArticulo
                if (view.Columns["IdArticulo"] != null) view.Columns["IdArticulo"].Visible = false;

                var btnUsarEquivalente = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Usar equivalente",
                    Location = new Point(520, 350),
                    Width = 110
                };

                var btnCancelar = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Cancelar",
                    Location = new Point(640, 350),
                    Width = 100,
                    DialogResult = DialogResult.Cancel
                };

                skuSeleccionado = null;
                frm.Controls.Add(lbl);
                frm.Controls.Add(grid);
                frm.Controls.Add(btnUsarEquivalente);
                frm.Controls.Add(btnCancelar);

                btnUsarEquivalente.Click += (s, ev) =>
                {
                    // With no focused row, the button does nothing and the dialog stays open.
                    if (view.FocusedRowHandle < 0) return;
                    var row = view.GetDataRow(view.FocusedRowHandle);
                    // The value comes from the query's Clave column, which is an empty string when
                    // the article has no key, so the SKU returned can be empty.
                    skuSeleccionado = row["Clave"]?.ToString()?.Trim();
                    frm.DialogResult = DialogResult.OK;
                    frm.Close();
                };

                // Double-click and Enter in the grid both go through the button, so there is a
                // single selection path.
                view.DoubleClick += (s, ev) => { btnUsarEquivalente.PerformClick(); };
                view.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Return) btnUsarEquivalente.PerformClick(); };

                var result = frm.ShowDialog(this);
                skuEquivalente = skuSeleccionado;
                // ShowDialog returns OK or Cancel here, so this is true whenever the dialog was
                // shown. The caller tells the two apart by whether skuEquivalente is set.
                return result != DialogResult.None;
            }
            finally
            {
                // Disposing in finally releases the dialog and its grid even if showing it throws.
                frm?.Dispose();
            }
        }

        private DataTable ObtenerEquivalentesDisponibles(int idArticulo, decimal cantidadSolicitada, int idAlmacen)
        {
            // Passes two versions of the equivalents query to EjecutarConsultaConFallback. Both
            // return IdArticulo, Clave, Descripcion, Existencia and PrecioVenta, and the selection
            // dialog relies on these column names.
            return EjecutarConsultaConFallback(
                new[]
                {
                    ("SELECT DISTINCT a.IdArticulo,\r\n" +
                     "                             ISNULL(NULLIF(a.Clave, ''), '') AS Clave,\r\n" +
                     "                             ISNULL(NULLIF(a.Descripcion, ''), ISNULL(a.Nombre, '')) AS Descripcion,\r\n" +
                     "                             ISNULL(e.Existencia, 0) AS Existencia,\r\n" +
                     "                             ISNULL(a.PrecioVenta, 0) AS PrecioVenta\r\n" +
                     "                      FROM ArticulosEquivalentes eq\r\n" +
                     "                      INNER JOIN Articulos a ON a.IdArticulo = eq.IdArticuloEquivalente\r\n" +
                     "                      LEFT JOIN Existencias e ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @IdAlmacen\r\n" +
                     "                      WHERE eq.IdArticulo = @IdArticulo\r\n" +
                     "                        AND ISNULL(eq.Activo, 1) = 1\r\n" +
                     "                        AND ISNULL(e.Existencia, 0) >= @Cantidad\r\n" +
                     "                      ORDER BY Descripcion",
                     (Action<SqlCommand>)(c =>
                     {
                        c.Parameters.AddWithValue("@IdArticulo", idArticulo);
                        c.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                        c.Parameters.AddWithValue("@Cantidad", cantidadSolicitada);
                     })),
                    ("SELECT DISTINCT a.IdArticulo,\r\n" +
                     "                             ISNULL(NULLIF(a.Clave, ''), '') AS Clave,\r\n" +
                     "                             ISNULL(NULLIF(a.Descripcion, ''), ISNULL(a.Nombre, '')) AS Descripcion,\r\n" +
                     "                             ISNULL(e.Existencia, 0) AS Existencia,\r\n" +
                     "                             ISNULL(a.PrecioVenta, 0) AS PrecioVenta\r\n" +
                     "                      FROM Equivalentes eq\r\n" +
                     "                      -- COLLATE DATABASE_DEFAULT: Equivalentes es una tabla HEREDADA de la BD del\r\n" +
                     "                      -- cliente (IxriZo no la crea en ninguna migración), así que puede traer otra\r\n" +
                     "                      -- collation que Articulos; sin esto el join revienta con\r\n" +
                     "                      -- Cannot resolve the collation conflict ... in the equal to operation.\r\n" +
                     "                      INNER JOIN Articulos a ON a.Clave COLLATE DATABASE_DEFAULT = eq.Codigo COLLATE DATABASE_DEFAULT\r\n" +
                     "                      LEFT JOIN Existencias e ON e.IdArticulo = a.IdArticulo AND e.IdAlmacen = @IdAlmacen\r\n" +
                     "                      WHERE eq.IdArticulo = @IdArticulo\r\n" +
                     "                        AND ISNULL(e.Existencia, 0) >= @Cantidad\r\n" +
                     "                      ORDER BY Descripcion",
                     (Action<SqlCommand>)(c =>
                     {
                        c.Parameters.AddWithValue("@IdArticulo", idArticulo);
                        c.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                        c.Parameters.AddWithValue("@Cantidad", cantidadSolicitada);
                     }))
                }
            );
        }

        private int ObtenerIdAlmacenSeleccionado()
        {
            // Reads the warehouse id from the text before the first hyphen. For example, "12 -
            // Central" gives 12, while a hyphen in the first position means the whole text is
            // parsed.
            var texto = txtAlmacen?.Text?.Trim() ?? string.Empty;
            var sep = texto.IndexOf('-');
            if (int.TryParse(sep > 0 ? texto.Substring(0, sep).Trim() : texto, out var idAlmacen) && idAlmacen > 0)
                return idAlmacen;

            // If the box cannot be parsed, or gives zero or less, the program-wide warehouse is
            // used when it is positive.
            if (Program.IdAlmacen != null && Program.IdAlmacen.Value > 0)
                return Program.IdAlmacen.Value;

            // Warehouse 1 is the last fallback.
            return 1;
        }

        /// <summary>
        /// Adds up the quantity already in the ticket for one article. When a size is given, rows
        /// are filtered with MismaTallaFila. If a needed column is missing, or any error occurs,
        /// the result is 0.
        /// </summary>
        private decimal CantidadEnCarrito(int idArticulo, int? idArticuloTalla = null)
        {
            try
            {
                if (dtDetalle == null || !dtDetalle.Columns.Contains("ArticuloId") || !dtDetalle.Columns.Contains("Cantidad"))
                    return 0m;

                decimal total = 0m;
                foreach (DataRow row in dtDetalle.Rows)
                {
                    // Misma talla o ninguna: la talla es parte de la identidad de la fila.
                    if (idArticuloTalla.HasValue && !MismaTallaFila(row, idArticuloTalla))
                        continue;

                    // Rows with a null article or a null quantity are skipped instead of counted
                    // as zero.
                    if (row["ArticuloId"] != DBNull.Value &&
                        Convert.ToInt32(row["ArticuloId"]) == idArticulo &&
                        row["Cantidad"] != DBNull.Value)
                    {
                        total += Convert.ToDecimal(row["Cantidad"]);
                    }
                }

                return total;
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Opens its own connection, outside any sale transaction, and returns "Key - Description",
        /// using Nombre when Descripcion is empty.
        /// </summary>
        private static string ObtenerNombreArticulo(int idArticulo)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ObtenerNombreArticulo");
                using var cmd = new SqlCommand("SELECT LTRIM(RTRIM(ISNULL(Clave,'') + ' - ' + ISNULL(NULLIF(Descripcion,''), ISNULL(Nombre,'')))) FROM Articulos WHERE IdArticulo = @id", cn);
                cmd.Parameters.AddWithValue("@id", idArticulo);
                var nombre = cmd.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
                // When both parts are empty the trimmed text is just "-", so that case, like a
                // missing row or an error, falls back to "Artículo" plus the id, for example
                // "Artículo 7".
                return string.IsNullOrWhiteSpace(nombre) || nombre == "-" ? $"Artículo {idArticulo}" : nombre;
            }
            catch
            {
                return $"Artículo {idArticulo}";
            }
        }

        /// <summary>
        /// Builds a map from article id to total ticket quantity, adding up every size of the same
        /// article. For example, two rows of article 5 with quantities 2 and 1.5 give {5: 3.5}.
        /// </summary>
        private Dictionary<int, decimal> CantidadesEnCarrito()
        {
            var cantidades = new Dictionary<int, decimal>();

            try
            {
                if (dtDetalle == null) return cantidades;

                foreach (DataRow row in dtDetalle.Rows)
                {
                    // Deleted rows are skipped because their values can no longer be read through
                    // the normal indexer.
                    if (row.RowState == DataRowState.Deleted) continue;
                    if (row["ArticuloId"] == DBNull.Value) continue;

                    var idArticulo = Convert.ToInt32(row["ArticuloId"]);
                    var cantidad = row["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);

                    // Rows with a null quantity still create an entry with 0 added.
                    cantidades[idArticulo] = cantidades.TryGetValue(idArticulo, out var actual) ? actual + cantidad : cantidad;
                }
            }
            catch
            {
            }

            // On an error the entries gathered so far are returned, so the map may be partial.
            return cantidades;
        }
    }
}
