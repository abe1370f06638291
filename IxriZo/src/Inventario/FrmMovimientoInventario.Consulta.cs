/*
 * Looks up saved inventory movements by folio, shows them read-only on the capture form, and lets
 * the user print, email or export them. A folio typed in the box, or a row picked in the Ctrl+B
 * search dialog, is fetched with InventarioService.ConsultarMovimientoPorFolio and handed to
 * CargarMovimientoEnFormulario. That method stores the document in _docConsultado and switches the
 * form to consult mode. Printing, emailing and exporting read only _docConsultado, so they do
 * nothing until a document is loaded. SalirModoConsulta clears that field and returns to blank
 * capture. After a customer return, the form can also open a credit note for a stamped invoice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Formulario para capturar entradas y salidas de inventario.
    /// </summary>
    public partial class FrmMovimientoInventario : XtraForm
    {
        // ============================================================
        // CONSULTA DE FOLIO + IMPRESIÓN / ENVÍO
        // ============================================================

        /// <summary>
        /// Consulta el folio escrito en el cajetín y, si existe, lo muestra.
        /// </summary>
        private void ConsultarFolioYAccionar()
        {
            // The null-conditional keeps a missing textbox from throwing; it counts as an empty
            // folio and the user gets the typing hint instead.
            var folio = (this._txtFolioConsulta?.Text ?? string.Empty).Trim();
            if (folio.Length == 0)
            {
                XtraMessageBox.Show("Escriba el folio a consultar, o presione Ctrl+B para buscarlo.",
                    "Consultar folio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The box can hold the preview folio the current capture will get when saved; no saved
            // document has it yet, so the query is refused and SelectAll lets the user type
            // straight over it.
            if (this.EsFolioPrevioEnPantalla())
            {
                XtraMessageBox.Show(folio + " es el folio que tendrá este movimiento al guardarlo; todavía no existe.\n\n"
                    + "Para abrir uno ya guardado, escriba su folio encima o presione Ctrl+B para buscarlo.",
                    "Consultar folio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this._txtFolioConsulta.SelectAll();
                return;
            }

            InventarioService.MovimientoConsulta doc;
            try
            {
                // A service exception ends the method with an error message, while a null result
                // means the folio was not found and gets its own warning below.
                doc = InventarioService.ConsultarMovimientoPorFolio(folio);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al consultar: " + ex.Message, "Consultar folio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (doc == null)
            {
                XtraMessageBox.Show("No se encontró ningún documento con el folio '" + folio + "'.",
                    "Consultar folio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            this.CargarMovimientoEnFormulario(doc);
        }

        /// <summary>
        /// Muestra un documento ya guardado y pasa el formulario a modo Consulta.
        /// </summary>
        private void CargarMovimientoEnFormulario(InventarioService.MovimientoConsulta doc)
        {
            // The flag is raised before any control is touched and cleared in finally, so an
            // exception halfway through the load cannot leave it set.
            this._cargandoConsulta = true;
            try
            {
                this._docConsultado = doc;

                // The type is selected first, and the origin warehouse only when its id is
                // positive; with an id of 0 the lookup keeps whatever value it already had.
                this.SeleccionarTipo(doc.TipoMovimiento);
                if (doc.AlmacenOrigenId > 0)
                {
                    this.lueAlmacenOrigen.EditValue = doc.AlmacenOrigenId;
                }

                // La entidad se muestra como texto libre (Proveedor / tienda / caja según el tipo).
                // Si viene ligada a una compra se muestra su folio primero, para que quien imprima
                // pueda remitirse al documento del proveedor.
                if (this._txtEntidadMovimiento != null)
                {
                    // With a linked purchase, its trimmed folio comes first and the provider is
                    // appended after a dash; e.g. FolioCompra "C-15 " and Proveedor "Acme" give
                    // "C-15 — Acme", and a blank FolioCompra shows just the provider or an empty
                    // text.
                    this._txtEntidadMovimiento.Text = string.IsNullOrWhiteSpace(doc.FolioCompra)
                        ? (doc.Proveedor ?? string.Empty)
                        : doc.FolioCompra.Trim()
                          + (string.IsNullOrWhiteSpace(doc.Proveedor) ? string.Empty : " — " + doc.Proveedor.Trim());
                }

                this.txtObservaciones.Text = doc.Observaciones ?? string.Empty;
                this.txtReferencia.Text = doc.Referencia ?? string.Empty;
                // The saved CFDI UUID is shown locked, so a consulted document cannot have it
                // edited here.
                this.FijarUuidCfdi(doc.UuidCfdi, bloqueado: true);

                // The detail table is emptied first, so rows from the previous capture or consult
                // never mix with the loaded ones.
                this._dtDetalle.Clear();
                foreach (DataRow r in doc.Detalle.Rows)
                {
                    var fila = this._dtDetalle.NewRow();
                    fila["IdArticulo"] = 0; // solo lectura; no se usa al consultar
                    fila["Clave"] = r["Clave"]?.ToString() ?? string.Empty;
                    fila["Nombre"] = r["Nombre"]?.ToString() ?? string.Empty;
                    // A null quantity in the saved detail becomes 0 rather than failing the
                    // conversion.
                    fila["Cantidad"] = r["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    // Unidad and PrecioUnitario may be absent from the returned table or hold
                    // DBNull; the fallback is an empty text or 0. PrecioUnitario fills the form's
                    // Costo column.
                    fila["Unidad"] = (r.Table.Columns.Contains("Unidad") && r["Unidad"] != DBNull.Value)
                        ? r["Unidad"].ToString() ?? string.Empty : string.Empty;
                    fila["Costo"] = (r.Table.Columns.Contains("PrecioUnitario") && r["PrecioUnitario"] != DBNull.Value)
                        ? Convert.ToDecimal(r["PrecioUnitario"]) : 0m;
                    // Both stock columns are set to 0, since consulting a document does not
                    // recompute stock.
                    fila["ExistenciaActual"] = 0m;
                    fila["ExistenciaNueva"] = 0m;
                    this._dtDetalle.Rows.Add(fila);
                }

                // Pone el folio del documento en el cajetín, para que coincida con lo que se imprima.
                if (this._txtFolioConsulta != null)
                {
                    this._txtFolioConsulta.Text = doc.Folio;
                }

                // Rows are added before the grid refresh and the totals are recomputed from them;
                // only then does the form switch to consult mode.
                this.gridControlDetalle.RefreshDataSource();
                this.ActualizarTotales();
                this.EntrarModoConsulta();
            }
            finally
            {
                this._cargandoConsulta = false;
            }
        }

        /// <summary>
        /// Selects the combo item that matches the text exactly; if the list has no such item, the
        /// text is written directly. Any exception is swallowed, so a load continues with whatever
        /// type the combo ends up showing.
        /// </summary>
        private void SeleccionarTipo(string tipo)
        {
            try
            {
                int idx = this.cmbTipoMovimiento.Properties.Items.IndexOf(tipo);
                if (idx >= 0)
                {
                    this.cmbTipoMovimiento.SelectedIndex = idx;
                }
                else
                {
                    this.cmbTipoMovimiento.Text = tipo;
                }
            }
            catch
            {
            }
        }

        /// <summary>Pasa el detalle a solo lectura y muestra los botones de imprimir/enviar/exportar/nuevo.</summary>
        private void EntrarModoConsulta()
        {
            // The flag is set before the refresh calls below run. The grid becomes read-only and
            // Guardar is hidden while a saved document is on screen.
            this._consultaCargada = true;
            this.ActualizarConfiguracionEntidadMovimiento();
            this.gridViewDetalle.OptionsBehavior.Editable = false;
            this.btnGuardar.Visible = false;
            // The action buttons are null-checked one by one because any of them may not have been
            // created; each that exists is shown.
            if (this._btnImprimirMov != null) this._btnImprimirMov.Visible = true;
            if (this._btnEnviarMov != null) this._btnEnviarMov.Visible = true;
            if (this._btnPdfMov != null) this._btnPdfMov.Visible = true;
            if (this._btnExcelMov != null) this._btnExcelMov.Visible = true;
            if (this._btnNuevoMov != null) this._btnNuevoMov.Visible = true;
            this.ActualizarBandaTipo();
            this.ActualizarRotuloFolio();
        }

        /// <summary>
        /// Regresa a la captura en blanco.
        /// </summary>
        private void SalirModoConsulta()
        {
            // Mirrors EntrarModoConsulta. Clearing _docConsultado also makes the print, send and
            // export methods return without doing anything.
            this._consultaCargada = false;
            this._docConsultado = null;
            this.gridViewDetalle.OptionsBehavior.Editable = true;
            this.btnGuardar.Visible = true;
            if (this._btnImprimirMov != null) this._btnImprimirMov.Visible = false;
            if (this._btnEnviarMov != null) this._btnEnviarMov.Visible = false;
            if (this._btnPdfMov != null) this._btnPdfMov.Visible = false;
            if (this._btnExcelMov != null) this._btnExcelMov.Visible = false;
            if (this._btnNuevoMov != null) this._btnNuevoMov.Visible = false;
            this.ActualizarBandaTipo();

            // Every input the load filled is emptied again, including the locked UUID, which is
            // unlocked for new capture.
            this._dtDetalle.Clear();
            if (this._txtFolioConsulta != null) this._txtFolioConsulta.Text = string.Empty;
            if (this._txtEntidadMovimiento != null) this._txtEntidadMovimiento.Text = string.Empty;
            this.txtObservaciones.Text = string.Empty;
            this.txtReferencia.Text = string.Empty;
            this.FijarUuidCfdi(null, bloqueado: false);
            // The selected entity id is reset together with its text, so a new capture does not
            // inherit the consulted document's entity.
            this._entidadMovimientoId = 0;
            this.LimpiarDevolucionProveedor();   // liga pendiente de 'Abrir por devolución'
            this.ActualizarConfiguracionEntidadMovimiento();
            this.gridControlDetalle.RefreshDataSource();
            this.ActualizarTotales();
            // Runs last, after the folio box has been emptied.
            this.RefrescarFolioPrevio();
        }

        // ============================================================
        // NOTA DE CRÉDITO POR DEVOLUCIÓN (CLIENTE)
        // ============================================================

        /// <summary>
        /// Si el ticket devuelto está facturado, ofrece generar la NOTA DE CRÉDITO precargada con
        /// SOLO las cantidades devueltas (quedan capturadas y listas; el usuario revisa y timbra).
        /// No bloquea ni afecta la devolución si no hay factura: es un aviso/acelerador.
        /// </summary>
        private void OfrecerNotaCreditoPorDevolucion(string tipo, List<InventarioService.LineaMovimiento> lineas)
        {
            try
            {
                // Acts only for the return type, with a linked sale id and at least one line; any
                // other case returns at once and shows nothing.
                if (!string.Equals(tipo, OrigenDevolucion, StringComparison.OrdinalIgnoreCase)) return;
                if (this._idVentaDevolucion <= 0 || lineas == null || lineas.Count == 0) return;

                // A result of 0 or less means the sale has no stamped invoice, so no credit note
                // is offered.
                int idFactura = IxriZo.CFDI.CfdiService.ObtenerFacturaTimbradaDeVenta(this._idVentaDevolucion);
                if (idFactura <= 0) return;

                // The ticket is named by its folio when one is known, otherwise by the numeric
                // sale id.
                string folioTicket = string.IsNullOrWhiteSpace(this._folioVentaDevolucion)
                    ? this._idVentaDevolucion.ToString() : this._folioVentaDevolucion;

                var resp = XtraMessageBox.Show(
                    "El ticket devuelto (" + folioTicket + ") está FACTURADO con una factura timbrada vigente.\n\n"
                    + "¿Generar ahora la NOTA DE CRÉDITO de lo devuelto?\n\n"
                    + "Se abrirá precargada con las partidas devueltas: solo revise y presione Timbrar.",
                    "Devolución de ticket facturado", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Declining ends here; the permission check runs only after the user has agreed.
                if (resp != DialogResult.Yes) return;

                // After permission, only lines with a positive quantity are passed on; e.g. lines
                // with quantities 2, 0 and 1 yield two items for the credit note dialog.
                if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                        "FUNC_CFDI_NOTA_CREDITO", "Generar nota de crédito CFDI")) return;

                // Solo lo que efectivamente regresó al stock (se omiten los conceptos en 0).
                var aDevolver = lineas
                    .Where(l => l.Cantidad > 0)
                    .Select(l => (IdArticulo: l.IdArticulo, Clave: l.Clave, Nombre: l.Nombre, Cantidad: l.Cantidad))
                    .ToList();

                string contexto = "Devolución de mercancía del ticket " + folioTicket;
                // The dialog is modal to this form and disposed when it closes. Any exception in
                // this method is only logged at debug level, so the already applied return is left
                // as it is.
                using (var dlg = new IxriZo.CFDI.FrmNotaCredito(idFactura, aDevolver, contexto))
                    dlg.ShowDialog(this);
            }
            catch (Exception ex)
            {
                // No interrumpe la devolución ya aplicada.
                IxriZo.Helpers.AppLogger.Debug("[FrmMovimientoInventario.NCDevolucion] " + ex.Message);
            }
        }

        /// <summary>Misma construcción de datos desde el formulario y la búsqueda por folio.</summary>
        private static IxriZo.Impresion.MovimientoInventarioPrintService.DatosMovimientoImpresion
            ConstruirDatosImpresion(InventarioService.MovimientoConsulta doc)
        {
            // A null author becomes an empty text.
            var capturo = doc.Capturo ?? string.Empty; // quien registró el movimiento
            // The argument list and its order match the direct Imprimir call in
            // ImprimirDocConsultado, so changes must be kept in step. When Ieps has a value, it is
            // split out of Impuestos; e.g. Impuestos 26 and Ieps 10 pass 16 and 10. With no IEPS
            // both are 0.
            return new IxriZo.Impresion.MovimientoInventarioPrintService.DatosMovimientoImpresion(
                doc.Folio, doc.TipoMovimiento, doc.Fecha,
                doc.AlmacenOrigen, doc.AlmacenDestino, capturo,
                doc.Proveedor, doc.Observaciones, doc.Detalle,
                doc.UuidCfdi,
                doc.IdOrdenCompra,
                doc.Subtotal, doc.Impuestos, doc.Total,
                doc.IdProveedor,
                0m,
                doc.Pagos,
                doc.Ieps.HasValue ? doc.Impuestos - doc.Ieps.Value : 0m,
                doc.Ieps.GetValueOrDefault(),
                doc.AlmacenOrigenId,
                doc.Referencia
            );
        }

        /// <summary>Mismo mensaje al guardar que al consultar un folio.</summary>
        private static bool PreguntarSiImprime(string tipoMovimiento, string folio)
        {
            // A blank folio drops the folio line, so the dialog shows only the type.
            string detalle = string.IsNullOrWhiteSpace(folio)
                ? "Tipo:  " + tipoMovimiento
                : "Tipo:  " + tipoMovimiento + "\r\nFolio: " + folio;
            // Returns true only for Yes; closing the box counts as No.
            return XtraMessageBox.Show(
                       "¿Imprimir el documento del movimiento?\r\n\r\n" + detalle + "\r\n\r\n"
                       + "El movimiento ya quedó registrado. Si no lo imprime ahora, puede "
                       + "reimprimirlo después escribiendo su folio en \"Consultar folio\", arriba "
                       + "a la derecha de esta misma pantalla.",
                       "Imprimir movimiento",
                       MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Imprime el movimiento consultado con los datos guardados, así el papel coincide
        /// con el folio en pantalla.
        /// </summary>
        private void ImprimirDocConsultado()
        {
            // With nothing consulted there is nothing to print, so the method returns silently.
            var doc = this._docConsultado;
            if (doc == null) return;
            try
            {
                var svc = new IxriZo.Impresion.MovimientoInventarioPrintService();
                // Prints from the saved document, not from the grid, with the same arguments
                // ConstruirDatosImpresion builds. Print errors are shown in a message and not
                // rethrown.
                svc.Imprimir(
                    doc.Folio, doc.TipoMovimiento, doc.Fecha,
                    doc.AlmacenOrigen, doc.AlmacenDestino, doc.Capturo ?? string.Empty,
                    doc.Proveedor, doc.Observaciones, doc.Detalle,
                    doc.UuidCfdi,
                    doc.IdOrdenCompra,
                    doc.Subtotal, doc.Impuestos, doc.Total,
                    doc.IdProveedor,
                    0m,
                    doc.Pagos,
                    doc.Ieps.HasValue ? doc.Impuestos - doc.Ieps.Value : 0m,
                    doc.Ieps.GetValueOrDefault(),
                    doc.AlmacenOrigenId,
                    doc.Referencia
                );
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al imprimir: " + ex.Message, "Imprimir",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Envía por correo el movimiento consultado, con los mismos datos que la impresión.
        /// </summary>
        private async System.Threading.Tasks.Task EnviarDocConsultadoAsync()
        {
            var doc = this._docConsultado;
            if (doc == null) return;

            // A cancelled input box yields null, which becomes an empty text and ends the method;
            // the address itself is only trimmed, not checked.
            string destino = (XtraInputBox.Show(
                "Correo destino:", "Enviar documento por correo", string.Empty) ?? string.Empty).Trim();
            if (destino.Length == 0) return;

            // The button is disabled during the await so a second click cannot start another send.
            // The finally re-enables it even when EnviarAsync throws; such an exception is not
            // caught here and reaches the caller.
            if (this._btnEnviarMov != null) this._btnEnviarMov.Enabled = false;
            try
            {
                var resultado = await IxriZo.Impresion.MovimientoInventarioEmailService.EnviarAsync(
                    ConstruirDatosImpresion(doc),
                    destino,
                    doc.TipoMovimiento + " " + doc.Folio);

                // Item1 is the success flag and only picks the icon; the service's message in
                // Item2 is shown either way.
                bool enviado = resultado.Item1;
                string mensaje = resultado.Item2;
                XtraMessageBox.Show(mensaje, "Enviar por correo",
                    MessageBoxButtons.OK, enviado ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                if (this._btnEnviarMov != null) this._btnEnviarMov.Enabled = true;
            }
        }

        /// <summary>
        /// Exporta el movimiento consultado a PDF o Excel. Muestra el error y solo abre el
        /// archivo si la exportación terminó bien.
        /// </summary>
        private void ExportarDocConsultado(bool excel)
        {
            var doc = this._docConsultado;
            if (doc == null) return;

            string extension = excel ? "xlsx" : "pdf";
            string nombreSugerido = doc.TipoMovimiento + "_" + doc.Folio;
            // Characters not allowed in file names are replaced with '_', e.g. a folio containing
            // "/" or ":" still gives a usable suggested name.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) nombreSugerido = nombreSugerido.Replace(c, '_');

            using (var dlg = new SaveFileDialog
            {
                Title = excel ? "Exportar a Excel" : "Exportar a PDF",
                Filter = excel ? "Excel (*.xlsx)|*.xlsx" : "PDF (*.pdf)|*.pdf",
                FileName = nombreSugerido + "." + extension
            })
            {
                // Cancelling the save dialog returns before any data is built or written.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var datos = ConstruirDatosImpresion(doc);
                    var svc = new IxriZo.Impresion.MovimientoInventarioPrintService();
                    if (excel) svc.ExportarExcel(dlg.FileName, datos);
                    else svc.ExportarPdf(dlg.FileName, datos);

                    // Opening the file with the shell is best effort; a failure there is ignored
                    // so a finished export is not reported as an error.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("No se pudo exportar: " + ex.Message,
                        excel ? "Exportar a Excel" : "Exportar a PDF",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Ctrl+B: busca en los movimientos ya guardados y abre el elegido.
        /// </summary>
        private void AbrirBusquedaFolios()
        {
            // The search dialog is built in code and disposed when this method returns.
            using var frm = new XtraForm
            {
                Text = "Buscar movimiento por folio",
                Size = new Size(900, 540),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            // Rango por defecto: los últimos 30 días.
            var lblDesde = new LabelControl { Text = "Desde:", Location = new Point(12, 15), AutoSizeMode = LabelAutoSizeMode.None, Width = 45 };
            var deDesde = new DateEdit { Location = new Point(60, 12), Width = 110 };
            // The default range runs from 30 days before today to today, both taken from
            // HorarioSistema.Ahora and cut to the date.
            deDesde.EditValue = IxriZo.Configuracion.HorarioSistema.Ahora().Date.AddDays(-30);

            var lblHasta = new LabelControl { Text = "Hasta:", Location = new Point(182, 15), AutoSizeMode = LabelAutoSizeMode.None, Width = 45 };
            var deHasta = new DateEdit { Location = new Point(230, 12), Width = 110 };
            deHasta.EditValue = IxriZo.Configuracion.HorarioSistema.Ahora().Date;

            // Tipo: se preselecciona el que ya está elegido en la captura.
            var lblTipo = new LabelControl { Text = "Tipo:", Location = new Point(355, 15), AutoSizeMode = LabelAutoSizeMode.None, Width = 35 };
            var cmbTipo = new ComboBoxEdit { Location = new Point(392, 12), Width = 150 };
            cmbTipo.Properties.Items.Add("(Todos)");
            foreach (string t in IxriZo.Core.Security.PermisoMovimientoAlmacen.Tipos)
            {
                cmbTipo.Properties.Items.Add(t);
            }
            string tipoActual = this.cmbTipoMovimiento.Text ?? string.Empty;
            cmbTipo.EditValue = cmbTipo.Properties.Items.Cast<object>().Any(o => string.Equals(o?.ToString(), tipoActual))
                ? tipoActual : "(Todos)";

            var lblTienda = new LabelControl { Text = "Tienda:", Location = new Point(12, 45), AutoSizeMode = LabelAutoSizeMode.None, Width = 45 };
            var lueTienda = new LookUpEdit();
            lueTienda.Location = new Point(60, 42);
            lueTienda.Width = 160;
            // The lookup gets a leading row with a DBNull id; the current store is preselected
            // when Program.IdTienda is positive, otherwise DBNull shows "(Todas)".
            CargarLookupSimple(lueTienda, "SELECT IdTienda AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Tiendas ORDER BY Nombre", "(Todas)");
            lueTienda.EditValue = Program.IdTienda > 0 ? (object)Program.IdTienda : DBNull.Value;

            var lblAlmacen = new LabelControl { Text = "Almacén:", Location = new Point(232, 45), AutoSizeMode = LabelAutoSizeMode.None, Width = 55 };
            var lueAlm = new LookUpEdit();
            lueAlm.Location = new Point(290, 42);
            lueAlm.Width = 160;
            CargarLookupSimple(lueAlm, "SELECT IdAlmacen AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes ORDER BY Nombre", "(Todos)");
            if (this.lueAlmacenOrigen.EditValue != null && this.lueAlmacenOrigen.EditValue != DBNull.Value)
            {
                lueAlm.EditValue = this.lueAlmacenOrigen.EditValue;
            }

            var lblCaja = new LabelControl { Text = "Caja (0=todas):", Location = new Point(462, 45), AutoSizeMode = LabelAutoSizeMode.None, Width = 90 };
            // An integer spinner that defaults to the program's cash register, or 0 when there is
            // none; 0 means no register filter.
            var speCaja = new SpinEdit { Location = new Point(555, 42), Width = 70 };
            speCaja.Properties.IsFloatValue = false;
            speCaja.EditValue = Program.IdCaja.GetValueOrDefault();

            var btnBuscar = new SimpleButton { Text = "Buscar", Location = new Point(560, 11), Width = 90 };
            // Results use a plain read-only grid with full-row selection, bound directly to what
            // BuscarFolios returns.
            var grid = new DataGridView
            {
                Location = new Point(12, 78),
                Size = new Size(862, 380),
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            var btnAbrir = new SimpleButton { Text = "Abrir", Location = new Point(700, 468), Width = 85 };
            // Because Abrir carries DialogResult.OK, one click both runs its Click handler and
            // closes the dialog.
            btnAbrir.DialogResult = DialogResult.OK;
            var btnCerrar = new SimpleButton { Text = "Cerrar", Location = new Point(790, 468), Width = 85 };
            btnCerrar.DialogResult = DialogResult.Cancel;

            frm.Controls.AddRange(new Control[]
            {
                lblDesde, deDesde, lblHasta, deHasta, lblTipo, cmbTipo, btnBuscar,
                lblTienda, lueTienda, lblAlmacen, lueAlm, lblCaja, speCaja, grid, btnAbrir, btnCerrar
            });

            void Buscar()
            {
                try
                {
                    string tipo = cmbTipo.Text == "(Todos)" ? null : cmbTipo.Text;
                    int? idTienda = lueTienda.EditValue == null || lueTienda.EditValue == DBNull.Value
                        ? null : Convert.ToInt32(lueTienda.EditValue);
                    int? idAlmacen = lueAlm.EditValue == null || lueAlm.EditValue == DBNull.Value
                        ? null : Convert.ToInt32(lueAlm.EditValue);
                    int caja = Convert.ToInt32(speCaja.Value);
                    grid.DataSource = InventarioService.BuscarFolios(
                        deDesde.DateTime.Date, deHasta.DateTime.Date, tipo, idAlmacen, idTienda,
                        caja > 0 ? caja : (int?)null);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("Error al buscar: " + ex.Message, "Buscar movimiento",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // Needs a current row and a "Folio" column in the results; a blank folio, or a folio
            // that is no longer found, loads nothing and shows no message.
            void AbrirSeleccionado()
            {
                var fila = grid.CurrentRow;
                if (fila == null || !grid.Columns.Contains("Folio")) return;
                string folio = Convert.ToString(fila.Cells["Folio"].Value)?.Trim() ?? string.Empty;
                if (folio.Length == 0) return;

                InventarioService.MovimientoConsulta doc;
                try
                {
                    doc = InventarioService.ConsultarMovimientoPorFolio(folio);
                }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("Error al consultar: " + ex.Message, "Consultar folio",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (doc != null) this.CargarMovimientoEnFormulario(doc);
            }

            btnBuscar.Click += (s, e) => Buscar();
            // A double-click tries to load the row and then closes the dialog with OK, whether or
            // not anything was loaded.
            grid.DoubleClick += (s, e) =>
            {
                AbrirSeleccionado();
                frm.DialogResult = DialogResult.OK;
            };
            btnAbrir.Click += (s, e) => AbrirSeleccionado();

            // The first search runs before the dialog is shown, so it opens already filled for the
            // default filters.
            Buscar();
            frm.ShowDialog(this);
        }

        /// <summary>Carga un lookup con una fila "Todas/Todos" al inicio.</summary>
        private static void CargarLookupSimple(DevExpress.XtraEditors.LookUpEdit lue, string sql, string textoTodos)
        {
            try
            {
                // The query must return columns named Id and Nombre, since the "all" row and the
                // lookup binding use those names.
                using var con = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, con);
                using var ad = new SqlDataAdapter(cmd);
                var dt = new System.Data.DataTable();
                ad.Fill(dt);

                // Inyectar fila "Todos"
                var dr = dt.NewRow();
                // The inserted first row has a DBNull id, which callers read as "no filter";
                // NullText shows the same label when EditValue is null.
                dr["Id"] = DBNull.Value;
                dr["Nombre"] = textoTodos;
                dt.Rows.InsertAt(dr, 0);

                // On any failure the error is only logged at debug level and the lookup is left
                // without a data source.
                lue.Properties.DataSource = dt;
                lue.Properties.ValueMember = "Id";
                lue.Properties.DisplayMember = "Nombre";
                lue.Properties.NullText = textoTodos;
                lue.Properties.Columns.Clear();
                lue.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 140));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug($"[FrmMovimientoInventario.CargarLookupSimple] {ex.Message}");
            }
        }

        // ============================================================
        // FORMAS DE PAGO
        //
        // Formas de pago guardadas de la compra ligada, como tabla para el impresor.
        // ============================================================
        private static DataTable FormaPagoDeLaCompra(int idCompra)
        {
            // A purchase id of 0 or less means no linked purchase, so there is no payment table.
            if (idCompra <= 0) return null;
            try
            {
                // The connection is opened here, used by Leer and disposed on return. Read errors
                // are logged as a warning and also return null.
                using var con = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                var pagos = IxriZo.Compras.FormaPagoCompraService.Leer(con, idCompra);
                return IxriZo.Compras.FormaPagoCompraService.ComoTablaDePagos(pagos);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn($"[FrmMovimientoInventario] forma de pago de la compra {idCompra}: {ex.Message}");
                return null; // sin pago no se imprime; no se rompe el movimiento
            }
        }
    }
}
