/*
 * Windows Forms screen that captures a purchase order: a header with provider, warehouse, date and
 * notes, plus a grid of article lines held in an in-memory DataTable that the grid binds to.
 * Articles come in through a search box, the Ctrl+B autofilter picker or the automatic restock
 * generator. The search box first tries to resolve the text as an exact code (house, size,
 * equivalent or provider code) and otherwise filters a cached article list. On Load the form loads
 * the catalogs and either an existing order or a blank one, then takes a fingerprint of the
 * capture that closing, printing, exporting and emailing compare against before offering to save.
 * Saving sends the lines to OrdenCompraService, reloads the folio and retakes the fingerprint,
 * while the status text in lblEstatusValor decides whether header, search panel and grid stay
 * editable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors;
using DevExpress.XtraBars;
using IxriZo.Configuracion;
using IxriZo.Core;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Compras;
using IxriZo.Core.Datos;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using IxriZo.Ventas;

namespace IxriZo.Compras
{
    /// <summary>Captura de orden de compra: proveedor, almacén, artículos, email.</summary>
    public class FrmOrdenCompra : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Set by the constructor, replaced by the id OrdenCompraService.Guardar returns, and reset
        /// to 0 by LimpiarParaNuevaOrden; ActualizarEstadoBotones and the output actions use it to
        /// tell whether a saved order exists.
        /// </summary>
        private int _idOrdenCompra;              // 0 = nuevo, >0 = editando
        /// <summary>
        /// Created once in the constructor and bound to gridDetalle; later code only clears and
        /// refills its rows and never replaces the table, so the grid binding stays valid.
        /// </summary>
        private DataTable _dtDetalle;             // tabla interna del grid
        /// <summary>
        /// Lazy cache for the article search: filled from ObtenerArticulosPorProveedor only when it
        /// has no rows, and emptied when the provider changes, after each add and when the form is
        /// reset.
        /// </summary>
        private DataTable _dtArticulosBusq;       // artículos disponibles para búsqueda
        /// <summary>
        /// True only while GuardarOrden is calling the service; it makes a second save return at
        /// once and makes FormClosing cancel the close.
        /// </summary>
        private bool _guardando;
        /// <summary>
        /// Read by DespuesDeGuardar to decide whether the form is blanked for another order; being
        /// readonly, it keeps its constructor value even after a new order gets an id.
        /// </summary>
        private readonly bool _abiertaParaEditar; // la orden se abrió guardada (Pendiente/Completa)
        /// <summary>
        /// These four fields hold the article picked in the search box but not yet added; an id of
        /// 0 means nothing is pending, which AgregarArticulo treats as a cue to run the search.
        /// </summary>
        private int _idArticuloBusq;
        private string _claveBusq = string.Empty;
        private string _nombreBusq = string.Empty;
        /// <summary>
        /// Copied into spnPrecio when an article is picked; AgregarArticulo reads the spin editor,
        /// not this field, so a price the user edits wins.
        /// </summary>
        private decimal _precioBusq;

        /// <summary>La cantidad en el casillero salió de un código, no de teclear un NÚMERO.</summary>
        /// <remarks>
        /// Al elegir después otro artículo sin cantidad propia, la cantidad vuelve a 1.
        /// </remarks>
        private bool _cantidadPropuesta;

        // Huella de la captura tomada al cargar o guardar: contra ella se detectan los cambios.
        private bool _huellaTomada;
        /// <summary>
        /// Keyed by object identity, so each header control and the ClaveRenglones marker get their
        /// own entry regardless of how those objects define equality.
        /// </summary>
        private Dictionary<object, string> _huella = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);

        // ─────────────────────────────────────────────────────────────────
        // Constructor
        // ─────────────────────────────────────────────────────────────────
        public FrmOrdenCompra(int idOrdenCompra = 0)
        {
            // Only in-memory state is set here; connection, schema and catalog work wait for the
            // Load event.
            _idOrdenCompra   = idOrdenCompra;
            _abiertaParaEditar = idOrdenCompra > 0;
            _dtDetalle       = CrearTablaDetalle();
            _dtArticulosBusq = new DataTable();
            InitializeComponent();
            // ConfigurarUi has to run after InitializeComponent because it styles controls created
            // there.
            ConfigurarUi();
        }

        /// <summary>
        /// Applies the touch theme fonts and colours; Pintar gets the designer's initial status
        /// text, so the status label is styled before any order is loaded.
        /// </summary>
        private void ConfigurarUi()
        {
            lblTotalVal.Appearance.Font = TemaTouch.Fuente(13, bold: true);
            lblTotalVal.Appearance.ForeColor = TemaTouch.Texto;
            lblTotal.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblRenglones.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblEstatusValor.Appearance.Font = TemaTouch.Fuente(9, bold: true);
            EstatusOrdenCompraUi.Pintar(lblEstatusValor, lblEstatusValor.Text);
            TemaTouch.AccionPrincipal(btnAgregar);
        }

        /// <summary>
        /// Order matters: the connection and schema checks come before any query, the grid is bound
        /// before rows arrive, and events are wired before an existing order is loaded, so setting
        /// its provider already runs OnProveedorCambiado.
        /// </summary>
        private void FrmOrdenCompra_Load(object sender, EventArgs e)
        {
            ConexionCentral.AsegurarConexion();
            OrdenCompraSchemaHelper.AsegurarEsquema();
            InicializarGrid();
            CargarCatalogos();
            WiringEventos();

            // Both branches end with TomarHuella on their normal path, so what was just loaded
            // counts as unchanged.
            if (_idOrdenCompra > 0)
                CargarOrdenExistente();
            else
                InicializarNuevaOrden();
        }

        // ─────────────────────────────────────────────────────────────────
        // Tabla interna del grid
        // ─────────────────────────────────────────────────────────────────
        private static DataTable CrearTablaDetalle()
        {
            // These column names are read by string throughout the form (lookups, merges,
            // fingerprint, saving); renaming one means changing every one of those lookups.
            var dt = new DataTable("Detalle");
            dt.Columns.Add("IdArticulo", typeof(int));
            dt.Columns.Add("Clave", typeof(string));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Columns.Add("CantidadSolicitada", typeof(decimal));
            dt.Columns.Add("PrecioUnitario", typeof(decimal));
            // Subtotal is a stored value, not an expression column; RecalcularSubtotal,
            // AgregarArticulo and GenerarAutomatico keep it in step with quantity times price.
            dt.Columns.Add("Subtotal", typeof(decimal));
            return dt;
        }

        // ─────────────────────────────────────────────────────────────────
        // Configurar grid detalle
        // ─────────────────────────────────────────────────────────────────
        private void InicializarGrid()
        {
            // PopulateColumns builds the grid columns from the table schema, so ConfigurarColumna
            // can find them by field name right after.
            gridDetalle.DataSource = _dtDetalle;
            viewDetalle.PopulateColumns();
            // The dollar sign is a literal in the custom format: 1234.5 shows as $1,234.50 under a
            // culture with comma grouping and dot decimals.
            string fmtMoneda = "$#,##0.00";
            // Cantidad con hasta 4 decimales (0.4323 kilos).
            string fmtCantidad = "#,##0." + new string('#', 4);

            // IdArticulo stays in the table for merges and saving but is not shown.
            viewDetalle.Columns["IdArticulo"].Visible = false;
            // Only quantity and price are editable in the grid; clave and name come from the
            // catalog and the importe is derived.
            ConfigurarColumna("Clave",             "Clave",   90, false);
            ConfigurarColumna("Nombre",            "Artículo", 340, false);
            // Up to four decimals with trailing zeros dropped: 0.4323 shows as 0.4323, 12.5 as
            // 12.5 and 1250 as 1,250.
            ConfigurarColumna("CantidadSolicitada","Cantidad",100, true, fmtCantidad, FormatType.Numeric, minimo: 90);
            ConfigurarColumna("PrecioUnitario",    "Precio unitario", 120, true, fmtMoneda, FormatType.Numeric, minimo: 110);
            ConfigurarColumna("Subtotal",          "Importe", 120, false, fmtMoneda, FormatType.Numeric, minimo: 110);

            // An edit passes ValidatingEditor first, then CellValueChanged recalculates the row
            // and the total; the Delete key removes the focused line.
            viewDetalle.CellValueChanged += ViewDetalle_CellValueChanged;
            viewDetalle.ValidatingEditor += ViewDetalle_ValidatingEditor;
            viewDetalle.KeyDown          += ViewDetalle_KeyDown;
        }

        /// <summary>
        /// Paints a hint in the empty grid area: it returns as soon as any row exists, and
        /// otherwise draws centred, wrapped text in a 40-pixel box 24 pixels below the top edge.
        /// The text invites adding articles only while the order can still be corrected.
        /// </summary>
        private void ViewDetalle_CustomDrawEmptyForeground(object sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            if (viewDetalle.DataRowCount > 0) return;
            string txt = SePuedeCorregir
                ? "Busque un artículo arriba y presione Agregar, o use «Generar automático»."
                : "Esta orden no tiene artículos.";

            var r = new System.Drawing.Rectangle(e.Bounds.X, e.Bounds.Y + 24, e.Bounds.Width, 40);
            TextRenderer.DrawText(e.Graphics, txt, this.Font, r, TemaTouch.TextoTenue,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Applies to the grid's in-place editor for quantity and price: text that does not parse
        /// as a decimal in the current culture, or a negative number, is rejected. Zero passes, so
        /// a grid edit can leave quantity or price at 0.
        /// </summary>
        private void ViewDetalle_ValidatingEditor(object sender,DevExpress.XtraEditors.Controls.BaseContainerValidateEditorEventArgs e)
        {
            var col = viewDetalle.FocusedColumn?.FieldName;
            if (col == "CantidadSolicitada" || col == "PrecioUnitario")
            {
                if (!decimal.TryParse(e.Value?.ToString(), out decimal v) || v < 0)
                {
                    e.Valid = false;
                    e.ErrorText = "Ingrese un valor numérico positivo.";
                }
            }
        }

        /// <summary>
        /// Fires after the new value is in the row; only quantity and price change the subtotal,
        /// but the total is refreshed for any column.
        /// </summary>
        private void ViewDetalle_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            var col = e.Column?.FieldName;
            if (col == "CantidadSolicitada" || col == "PrecioUnitario")
                RecalcularSubtotal(e.RowHandle);
            ActualizarTotal();
        }

        /// <summary>
        /// Delete acts only on a focused data row (handle 0 or above, so not a group or new-item
        /// row) and asks for confirmation first.
        /// </summary>
        private void ViewDetalle_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete && viewDetalle.FocusedRowHandle >= 0)
            {
                if (XtraMessageBox.Show("¿Desea eliminar esta línea?", "Eliminar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // DeleteRow works on the bound DataRow; ActualizarTotal then recounts, leaving
                    // deleted and detached rows out of the line count.
                    viewDetalle.DeleteRow(viewDetalle.FocusedRowHandle);
                    ActualizarTotal();
                }
            }
        }

        /// <summary>
        /// Recomputes Subtotal as quantity times price rounded to two decimals; a null value counts
        /// as 0. Example: 2.5 × 10.333 = 25.8325, stored as 25.83.
        /// </summary>
        private void RecalcularSubtotal(int rowHandle)
        {
            if (_dtDetalle.Rows.Count == 0) return;
            try
            {
                // PostEditor pushes the value still being typed into the row, so the product is
                // not taken from the previous value.
                viewDetalle.PostEditor();
                var row = viewDetalle.GetDataRow(rowHandle);
                if (row == null) return;
                decimal qty   = row["CantidadSolicitada"] == DBNull.Value ? 0 : Convert.ToDecimal(row["CantidadSolicitada"]);
                decimal price = row["PrecioUnitario"]      == DBNull.Value ? 0 : Convert.ToDecimal(row["PrecioUnitario"]);
                row["Subtotal"] = Math.Round(qty * price, 2);
            }
            catch (Exception ex) { AppLogger.Debug("[FrmOrdenCompra] " + ex.Message); }
        }

        // ─────────────────────────────────────────────────────────────────
        // Catálogos (proveedores y almacenes)
        // ─────────────────────────────────────────────────────────────────
        private void CargarCatalogos()
        {
            // Provider and warehouse lookups bind to the service tables through their Id and
            // Nombre columns; the method runs at Load and again after a quick provider add.
            var dtPr = OrdenCompraService.ObtenerProveedores();
            // El "+" al lado del Proveedor abre el alta rápida sin salir de la orden.
            lueProveedor.Properties.DataSource = dtPr;
            lueProveedor.Properties.ValueMember = "Id";
            lueProveedor.Properties.DisplayMember = "Nombre";
            lueProveedor.Properties.Columns.Clear();
            lueProveedor.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Proveedor", 300));
            // The plus button is added only when none exists, because AbrirAltaProveedor calls
            // this method again and would otherwise stack another button each time.
            if (!lueProveedor.Properties.Buttons.Cast<EditorButton>()
                    .Any(b => b.Kind == DevExpress.XtraEditors.Controls.ButtonPredefines.Plus))
                lueProveedor.Properties.Buttons.Add(new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Plus)
                { ToolTip = "Nuevo proveedor" });

            var dtAlm = OrdenCompraService.ObtenerAlmacenes();
            lueAlmacen.Properties.DataSource = dtAlm;
            lueAlmacen.Properties.ValueMember = "Id";
            lueAlmacen.Properties.DisplayMember = "Nombre";
            lueAlmacen.Properties.Columns.Clear();
            lueAlmacen.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Almacén", 260));
        }

        // ─────────────────────────────────────────────────────────────────
        // Wiring de eventos
        // ─────────────────────────────────────────────────────────────────
        private void WiringEventos()
        {
            // The Cerrar item simply calls Close, which goes through FrmOrdenCompra_FormClosing
            // and its unsaved-changes prompt; the other items route to methods that run their own
            // checks.
            btnGuardar.ItemClick   += (_, _) => Guardar();
            btnGenAuto.ItemClick   += (_, _) => GenerarAutomatico();
            btnImprimir.ItemClick  += (_, _) => Imprimir();
            btnExcel.ItemClick     += (_, _) => ExportarExcel();
            btnPdf.ItemClick       += (_, _) => ExportarPdf();
            btnEmail.ItemClick     += (_, _) => EnviarEmail();
            btnCancelarForm.ItemClick += (_, _) => Close();

            // The Buscar button and Enter in the search box both run BuscarArticulos; Enter in the
            // quantity box adds the pending article.
            btnBuscar.Click      += (_, _) => BuscarArticulos();
            btnBuscar.ToolTip    = "Buscar artículo (Ctrl+B abre el buscador con autofiltro)";
            btnAgregar.Click     += (_, _) => AgregarArticulo();

            // Enter en txtBuscar → buscar
            txtBuscar.KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps the Enter keystroke from reaching the editor itself once
                // the search has run.
                if (e.KeyCode == Keys.Enter) { BuscarArticulos(); e.Handled = true; e.SuppressKeyPress = true; }
            };
            // Enter en spnCantidad → agregar
            spnCantidad.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { AgregarArticulo(); e.Handled = true; e.SuppressKeyPress = true; }
            };

            // A provider change drops the cached article list and the pending article, because
            // that list is loaded per provider.
            lueProveedor.EditValueChanged += (_, _) => OnProveedorCambiado();
            lueProveedor.Properties.ButtonClick += LueProveedor_ButtonClick;
            // El guardado asistido: avisar, NO colarse cerrando con la captura escrita.
            FormClosing += FrmOrdenCompra_FormClosing;
        }

        /// <summary>
        /// With the header read-only the plus button does nothing, so an order that cannot be
        /// corrected cannot switch provider through a quick add.
        /// </summary>
        private void LueProveedor_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            if (lueProveedor.Properties.ReadOnly) return;
            if (e.Button.Kind == DevExpress.XtraEditors.Controls.ButtonPredefines.Plus)
                AbrirAltaProveedor();
        }

        // ─────────────────────────────────────────────────────────────────
        // Alta rápida de proveedor sin salir de la orden: el « + » abre el
        // formulario de alta del catálogo y deja elegido al proveedor nuevo.
        // ─────────────────────────────────────────────────────────────────
        private void AbrirAltaProveedor()
        {
            // A cancelled dialog or a ProveedorId of 0 or less changes nothing. Otherwise the
            // catalogs are reloaded first, so the new id is already in the lookup's data source
            // when it is selected.
            using var alta = new Proveedores.AltaRapidaProveedorFrm();
            if (alta.ShowDialog(this) != DialogResult.OK || alta.ProveedorId <= 0) return;
            CargarCatalogos();
            lueProveedor.EditValue = alta.ProveedorId;
        }

        // ─────────────────────────────────────────────────────────────────
        // Estado inicial (nueva orden)
        // ─────────────────────────────────────────────────────────────────
        private void InicializarNuevaOrden()
        {
            // The folio shows a placeholder until the first save, the date is today's date without
            // a time part, and the status is painted as Borrador.
            txtFolio.Text = "(nuevo)";
            dtFecha.EditValue = HorarioSistema.Ahora().Date;
            EstatusOrdenCompraUi.Pintar(lblEstatusValor, "Borrador");
            // Called after the status is painted, since editability is read from the status label.
            ActualizarEstadoBotones();
            TomarHuella();
        }

        // ─────────────────────────────────────────────────────────────────
        // Cargar orden existente
        // ─────────────────────────────────────────────────────────────────
        private void CargarOrdenExistente()
        {
            // A missing header shows an error and closes the form without loading anything else.
            var enc = OrdenCompraService.ObtenerEncabezado(_idOrdenCompra);
            if (enc == null)
            {
                XtraMessageBox.Show("No se encontró la orden.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close(); return;
            }

            txtFolio.Text      = enc.Folio;
            dtFecha.EditValue  = enc.Fecha;
            lueProveedor.EditValue = enc.IdProveedor;
            lueAlmacen.EditValue   = enc.IdAlmacen;
            txtObservaciones.Text = enc.Observaciones;
            // Painted before ActualizarEstadoBotones below, which reads this status to lock or
            // unlock editing.
            ActualizarEstatusUI(enc.Estatus);

            // Detail rows are copied field by field into the form's own table instead of binding
            // the service table, so the grid keeps its fixed schema; null text becomes an empty
            // string.
            _dtDetalle.Clear();
            var det = OrdenCompraService.ObtenerDetalle(_idOrdenCompra);
            foreach (DataRow r in det.Rows)
            {
                var dr = _dtDetalle.NewRow();
                dr["IdArticulo"]         = r["IdArticulo"];
                dr["Clave"]              = r["Clave"]?.ToString() ?? "";
                dr["Nombre"]             = r["Nombre"]?.ToString() ?? "";
                dr["CantidadSolicitada"] = Convert.ToDecimal(r["CantidadSolicitada"]);
                dr["PrecioUnitario"]     = Convert.ToDecimal(r["PrecioUnitario"]);
                dr["Subtotal"]           = Convert.ToDecimal(r["Subtotal"]);
                _dtDetalle.Rows.Add(dr);
            }
            // The grid is refreshed to show the refilled table, then total and line count are
            // recalculated from the loaded subtotals.
            gridDetalle.RefreshDataSource();
            ActualizarTotal();
            ActualizarEstadoBotones();
            TomarHuella();
        }

        // ─────────────────────────────────────────────────────────────────
        // Proveedor cambiado → limpiar búsqueda de artículos
        // ─────────────────────────────────────────────────────────────────
        private void OnProveedorCambiado()
        {
            // A new empty table makes the next search reload the articles for the new provider.
            _dtArticulosBusq = new DataTable();
            txtBuscar.Text = string.Empty;
            LimpiarArticuloBusq();
        }

        // ─────────────────────────────────────────────────────────────────
        // BuscarArticulos
        //
        // El casillero de Artículos recibe CÓDIGO DE BARRAS o CLAVE, no solo nombre:
        // primero se intenta resolver el texto como código (de casa o del proveedor);
        // si no lo es, se busca por clave o nombre entre los artículos disponibles.
        // ─────────────────────────────────────────────────────────────────
        private void BuscarArticulos()
        {
            // An empty provider counts as id 0, and an empty warehouse falls back to id 1 for the
            // search.
            int idProv = lueProveedor.EditValue == null || lueProveedor.EditValue == DBNull.Value
                         ? 0 : Convert.ToInt32(lueProveedor.EditValue);
            int idAlm = lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value
                      ? 1 : Convert.ToInt32(lueAlmacen.EditValue);
            string texto = txtBuscar.Text.Trim();
            // Set by ResolverCodigoExacto even when it returns false, so the not-found message
            // below can say the text was also looked up as a provider code.
            bool buscoCodigoProveedor = false;

            // A true return ends the search here: the code either picked an article or has already
            // told the user why not.
            if (texto.Length > 0
                && ResolverCodigoExacto(texto, idProv, idAlm, out buscoCodigoProveedor))
            {
                return; // el código se resolvió: él abrió el alta o dejó el mensaje.
            }

            // datos para el buscador de escritorio: los del proveedor y los generales.
            if (_dtArticulosBusq.Rows.Count == 0)
                _dtArticulosBusq = OrdenCompraService.ObtenerArticulosPorProveedor(idProv, idAlm);

            // Filters the cached list for clave or name containing the text: no match leads to the
            // quick-add offer, one match is picked directly, several open the picker.
            var term = _dtArticulosBusq.Select(TextoBusqueda.FiltroRowFilterContiene(texto, new[] { "Clave", "Nombre" }));
            if (term == null || term.Length == 0)
            {
                // Tells the not-found message whether provider codes are limited to articles
                // linked to this provider.
                bool prov = idProv > 0 && SoloDelProveedor();
                if (!string.IsNullOrWhiteSpace(texto) && Preguntar(this,
                        CodigoOrdenCompra.AvisoSinCoincidencia(texto, buscoCodigoProveedor, prov),
                        "Artículo no encontrado", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // El código que se escaneó no existía: ofrecer darlo de alta en el
                    // momento y dejarlo elegido para capturar cantidad y precio.
                    using var alta = new Articulos.AltaRapidaArticuloFrm(Consultas.ModoCapturaConsulta.Nuevo)
                    { EntregaAlGuardar = true };
                    // The quick-add form opens with the searched text as its clave, and
                    // EntregaAlGuardar is set before it is shown.
                    alta.PreLlenarClave(texto);
                    if (alta.ShowDialog(this) == DialogResult.OK && alta.ArticuloId > 0)
                    {
                        // After a successful add the list is reloaded so the new article can be
                        // found by id and picked with its price.
                        _dtArticulosBusq = OrdenCompraService.ObtenerArticulosPorProveedor(idProv, idAlm);
                        var n = _dtArticulosBusq.Select($"IdArticulo = {alta.ArticuloId}");
                        if (n != null && n.Length > 0)
                        {
                            SeleccionarArticuloBusq(n[0]);
                            return;
                        }
                    }
                }
                else if (string.IsNullOrWhiteSpace(texto))
                    Preguntar(this, "No se encontraron artículos con ese criterio.", "Búsqueda",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reached when nothing matched and nothing was picked: the pending article is
                // cleared so Agregar cannot add an earlier pick.
                LimpiarArticuloBusq();
                return;
            }
            if (term.Length == 1)
            {
                // A single match is picked without asking.
                SeleccionarArticuloBusq(term[0]);
                return;
            }

            // Several matches are copied into a table for the picker; a cancelled pick leaves the
            // previous pending article as it was.
            var sel = Elegir(this, term.CopyToDataTable(), "Seleccionar Artículo");
            if (sel != null) SeleccionarArticuloBusq(sel);
        }

        /// <summary>
        /// Compara la huella tomada al cargar o al guardar con la captura actual. Se consulta al
        /// cerrar y antes de imprimir, exportar a Excel o PDF y de mandar la orden.
        /// </summary>
        internal bool HayCambiosSinGuardar()
        {
            // An order that can no longer be corrected, or whose fingerprint was never taken,
            // reports no changes. Edits in progress are committed first so a half-typed value
            // counts.
            if (!_huellaTomada || !SePuedeCorregir) return false;
            CerrarEdicionEnCurso();
            return HuellaCaptura.HayDiferencias(_huella, LeerHuella());
        }

        /// <summary>
        /// Commits edits before reading, so the stored fingerprint and later comparisons both see
        /// committed values.
        /// </summary>
        private void TomarHuella() { CerrarEdicionEnCurso(); _huella = LeerHuella(); _huellaTomada = true; }

        /// <summary>
        /// Builds the fingerprint: one entry per header editor keyed by the control itself, plus
        /// one entry for all detail lines keyed by ClaveRenglones. Subtotal is left out because it
        /// follows from quantity and price.
        /// </summary>
        private Dictionary<object, string> LeerHuella()
        {
            var lineas = new List<IReadOnlyList<object>>();
            foreach (DataRow r in _dtDetalle.Rows)
            {
                // Deleted or detached rows are not part of the capture.
                if (r.RowState is DataRowState.Detached or DataRowState.Deleted) continue;
                lineas.Add(new object[]
                    {
                        r["IdArticulo"], r["Clave"], r["Nombre"], r["CantidadSolicitada"],
                        r["PrecioUnitario"],
                    });
            }
            // The date is cut to its day, so a change of time alone does not count as a change.
            return new Dictionary<object, string>(ReferenceEqualityComparer.Instance)
            {
                [dtFecha]        = HuellaCaptura.Normalizar(dtFecha.EditValue is DateTime d ? d.Date : (object)dtFecha.EditValue),
                [lueProveedor]   = HuellaCaptura.Normalizar(lueProveedor.EditValue),
                [lueAlmacen]     = HuellaCaptura.Normalizar(lueAlmacen.EditValue),
                [txtObservaciones] = HuellaCaptura.Normalizar(txtObservaciones.EditValue),
                [ClaveRenglones] = HuellaCaptura.DeRenglones(lineas),
            };
        }

        /// <summary>
        /// Que lo tecleado en la grilla y en los editores se confirme antes de mirarlo:
        /// una cantidad o un precio que no se confirmaron quedarían fuera de la huella.
        /// </summary>
        private void CerrarEdicionEnCurso()
        {
            // Exceptions while committing are only logged, so closing, saving or comparing carries
            // on with the values committed so far.
            try
            {
                if (viewDetalle.IsEditing) viewDetalle.PostEditor();
                // DoValidate is called only on editors flagged as modified, which commits their
                // typed text into EditValue.
                foreach (var ed in new DevExpress.XtraEditors.BaseEdit[] { dtFecha, lueProveedor, lueAlmacen, txtObservaciones })
                    if (ed.IsModified) ed.DoValidate();
            }
            catch (Exception ex) { AppLogger.Debug("[FrmOrdenCompra] confirmar lo tecleado: " + ex.Message); }
        }

        /// <summary>
        /// El guarda mismo: si hay cambios que no se han guardado, avisa antes de sacar la orden.
        /// <list type="bullet">
        /// <item><b>Sí</b>: guarda y después la acción sigue sobre lo guardado.</item>
        /// <item><b>No</b>: sigue con la orden ya guardada, sin lo escrito en pantalla.</item>
        /// <item><b>Cancelar</b>: no hace ni guarda ni saca.</item>
        /// </list>
        /// Si el guardado falla no se saca nada: <see cref="GuardarOrden"/> ya dijo por qué.
        /// </summary>
        internal bool ConfirmarAntesDeSacar(string accion)
        {
            // With nothing unsaved the action goes ahead without a prompt. Yes returns the result
            // of GuardarOrden, No returns true, and Cancel or closing the box returns false.
            if (!HayCambiosSinGuardar()) return true;
            var esc = Preguntar(this,
                "La orden tiene cambios que no se han guardado." + Environment.NewLine +
                Environment.NewLine + $"¿Guardarlos antes de {accion}?" + Environment.NewLine + Environment.NewLine +
                "Sí: se guardan y después se continúa." + Environment.NewLine +
                "No: se usa la orden GUARDADA; lo que cambió en pantalla no sale." + Environment.NewLine +
                "Cancelar: no se hace nada.",
                "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (esc == DialogResult.Yes) return GuardarOrden();
            return esc == DialogResult.No;
        }

        /// <summary><see cref="ConfirmarAntesDeSacar"/> con la nota de que el proveedor ya no recibe correcciones.</summary>
        internal bool ConfirmarAntesDeEnviar()
        {
            // Unlike ConfirmarAntesDeSacar there is no way to go on without the changes: only Yes
            // followed by a successful save returns true.
            if (!HayCambiosSinGuardar()) return true;
            var esc = Preguntar(this,
                "La orden tiene cambios que no se han guardado, y al proveedor se le manda la orden GUARDADA: " +
                "una vez enviada ya no se corrige." + Environment.NewLine + Environment.NewLine +
                "¿Guardar los cambios y enviarla?" + Environment.NewLine + Environment.NewLine +
                "Sí: se guardan y se envía." + Environment.NewLine +
                "No: no se envía.",
                "Guardar antes de enviar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            return esc == DialogResult.Yes && GuardarOrden();
        }

        /// <summary>
        /// Runs on every close attempt, including the Cerrar toolbar item.
        /// </summary>
        private void FrmOrdenCompra_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Al apagar Windows o cerrar desde el Administrador de tareas no se pregunta.
            if (e.Cancel || e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing) return;
            if (_guardando) { e.Cancel = true; return; } // un guardado todavía corre: no se cierra encima
            if (!HayCambiosSinGuardar()) return;

            // Captured before saving, because GuardarOrden replaces _idOrdenCompra with the new
            // id.
            bool eraNueva = _idOrdenCompra <= 0;
            var esc = Preguntar(this,
                "La orden tiene cambios que no se han guardado." + Environment.NewLine +
                Environment.NewLine + "¿Guardarlos antes de cerrar?",
                "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            // Cancel keeps the form open; No lets it close without saving.
            if (esc == DialogResult.Cancel) { e.Cancel = true; return; }
            if (esc != DialogResult.Yes) return;

            // A failed save keeps the form open so the capture is not lost.
            if (!GuardarOrden()) { e.Cancel = true; return; } // GuardarOrden ya dijo por qué
            if (eraNueva)
                // Una orden nueva recibe su folio al guardarse: se le avisa cuál fue.
                Preguntar(this, $"Orden {txtFolio.Text} guardada.", "Guardado", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Caja de mensaje que las pruebas pueden atender sin abrir una ventana de verdad.</summary>
        internal static Func<IWin32Window, string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> Preguntar { get; set; }
            = (dueno, texto, titulo, botones, icono) => dueno != null
                ? XtraMessageBox.Show(dueno, texto, titulo, botones, icono)
                : XtraMessageBox.Show(texto, titulo, botones, icono);

        /// <summary>true = los códigos del proveedor buscan solo entre los ligados a él.</summary>
        internal static Func<bool> SoloDelProveedor { get; set; } = OrdenCompraService.SoloArticulosDelProveedor;

        /// <summary>Diálogo de elección de los artículos que coinciden (pantallas nativas).</summary>
        internal static Func<IWin32Window, DataTable, string, DataRow> Elegir { get; set; } = ElegirEnVentana;

        /// <summary>
        /// Default for Elegir: shows the options in a read-only grid and returns the focused row's
        /// DataRow on OK, or null on cancel or when no data row is focused. With a null owner the
        /// dialog opens unowned.
        /// </summary>
        private static DataRow ElegirEnVentana(IWin32Window dueno, DataTable opciones, string titulo)
        {
            using var popup = new DevExpress.XtraEditors.XtraForm
            {
                Text = titulo,
                Width = 780,
                Height = 450,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
            };
            // The view fills its columns from the options table when the data source is set;
            // IdArticulo is then hidden if the table has it.
            var grid = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill };
            var gv = new GridView();
            grid.MainView = gv;
            gv.GridControl = grid;
            gv.OptionsBehavior.Editable = false;
            gv.OptionsView.ShowGroupPanel = false;
            grid.DataSource = opciones;
            if (gv.Columns["IdArticulo"] != null) gv.Columns["IdArticulo"].Visible = false;

            var btnOk = new DevExpress.XtraEditors.SimpleButton { Text = "Seleccionar", Dock = DockStyle.Bottom, Height = 30 };
            btnOk.DialogResult = DialogResult.OK;
            var btnCancel = new DevExpress.XtraEditors.SimpleButton { Text = "Cancelar", Dock = DockStyle.Bottom, Height = 30 };
            btnCancel.DialogResult = DialogResult.Cancel;

            // The fill grid is added before the bottom-docked buttons, so the buttons keep their
            // strips and the grid takes the remaining space.
            popup.Controls.Add(grid);
            popup.Controls.Add(btnOk);
            popup.Controls.Add(btnCancel);

            // Double-click on a data row confirms the same way as the Seleccionar button.
            gv.DoubleClick += (_, _) =>
            {
                if (gv.FocusedRowHandle >= 0) { popup.DialogResult = DialogResult.OK; popup.Close(); }
            };
            // The returned DataRow belongs to the options table passed in, so callers read its
            // columns directly.
            return (dueno != null ? popup.ShowDialog(dueno) : popup.ShowDialog()) == DialogResult.OK
                   && gv.FocusedRowHandle >= 0
                ? gv.GetDataRow(gv.FocusedRowHandle)
                : null;
        }

        /// <summary>
        /// El buscador de escritorio con autofiltro: un campo arriba, todos los artículos
        /// abajo, Enter/doble clic selecciona.
        /// </summary>
        private void MostrarBuscadorArticulosAutofiltro()
        {
            // Same id defaults as BuscarArticulos (provider 0, warehouse 1 when empty), and the
            // shared cache is loaded only if it has no rows.
            int idProv = lueProveedor.EditValue == null || lueProveedor.EditValue == DBNull.Value
                         ? 0 : Convert.ToInt32(lueProveedor.EditValue);
            int idAlmBusq = lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value
                            ? 1 : Convert.ToInt32(lueAlmacen.EditValue);
            if (_dtArticulosBusq.Rows.Count == 0)
                _dtArticulosBusq = OrdenCompraService.ObtenerArticulosPorProveedor(idProv, idAlmBusq);
            // With nothing to list the picker is not opened.
            if (_dtArticulosBusq.Rows.Count == 0)
            {
                XtraMessageBox.Show("No hay artículos para buscar. Verifique el proveedor o el almacén.",
                    "Búsqueda", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var popup = new DevExpress.XtraEditors.XtraForm
            {
                Text = "Buscar artículo — escriba para filtrar",
                Width = 820,
                Height = 520,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
            };
            var txtQ = new DevExpress.XtraEditors.TextEdit { Dock = DockStyle.Top, Height = 26 };
            txtQ.Properties.NullValuePrompt = "Escriba clave o nombre…";
            txtQ.Properties.NullValuePromptShowForEmptyValue = true;
            var grid = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill };
            var gv = new GridView();
            grid.MainView = gv;
            gv.GridControl = grid;
            gv.OptionsBehavior.Editable = false;
            gv.OptionsView.ShowGroupPanel = false;
            gv.OptionsSelection.MultiSelect = false;
            // Una sola vista de trabajo: el filtro al vuelo cae aquí; el grid principal no se toca.
            var vista = new DataView(_dtArticulosBusq);
            // The DataView filters without touching the cached table, so BuscarArticulos still
            // sees every row.
            grid.DataSource = vista;
            if (gv.Columns["IdArticulo"] != null) gv.Columns["IdArticulo"].Visible = false;

            // lo tecleado filtra al vuelo por clave o nombre.
            void Filtrar()
            {
                // Each keystroke rebuilds the filter and focuses the first visible row, which is
                // the row Enter then picks.
                vista.RowFilter = TextoBusqueda.FiltroRowFilterContiene(txtQ.Text.Trim(), new[] { "Clave", "Nombre" });
                if (gv.RowCount > 0) gv.FocusedRowHandle = 0;
            }
            txtQ.EditValueChanged += (_, _) => Filtrar();
            txtQ.KeyDown += (s, e) =>
            {
                // Enter confirms only when at least one row is visible; the key is swallowed
                // either way.
                if (e.KeyCode == Keys.Enter)
                {
                    if (gv.RowCount > 0) { popup.DialogResult = DialogResult.OK; popup.Close(); }
                    e.Handled = true; e.SuppressKeyPress = true; return;
                }
                // Down arrow moves into the grid on its first row so the list can be walked with
                // the keyboard.
                if (e.KeyCode == Keys.Down && gv.RowCount > 0)
                {
                    gv.Focus();
                    gv.FocusedRowHandle = 0;
                    e.Handled = true;
                }
            };
            gv.DoubleClick += (_, _) =>
            {
                if (gv.FocusedRowHandle >= 0) { popup.DialogResult = DialogResult.OK; popup.Close(); }
            };
            // Enter inside the grid confirms the focused row.
            gv.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter && gv.FocusedRowHandle >= 0)
                { popup.DialogResult = DialogResult.OK; popup.Close(); e.Handled = true; }
            };
            // Focus goes to the filter box once the dialog is on screen, so typing filters at
            // once.
            popup.Shown += (_, _) => txtQ.Focus();

            popup.Controls.Add(grid);
            popup.Controls.Add(txtQ);
            popup.Controls.Add(new DevExpress.XtraEditors.SimpleButton
            { Text = "Seleccionar (Enter)", Dock = DockStyle.Bottom, Height = 32, DialogResult = DialogResult.OK });

            // The focused row is a DataRowView over the cache; its underlying Row is what
            // SeleccionarArticuloBusq reads.
            if (popup.ShowDialog(this) == DialogResult.OK
                && gv.GetFocusedRow() is DataRowView elegido)
                SeleccionarArticuloBusq(elegido.Row);
        }

        // Ctrl+B abre el buscador con autofiltro.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees the shortcut before the focused control does, so Ctrl+B works
            // from any field; returning true stops further handling.
            if (keyData == (Keys.Control | Keys.B))
            {
                MostrarBuscadorArticulosAutofiltro();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Resuelve el texto como código con el buscador de la caja (código de casa, talla o
        /// equivalente) y con los códigos del proveedor de esta orden.
        /// </summary>
        /// <returns><see langword="false"/> cuando el texto no es un código, para que siga la
        /// búsqueda por texto, que es la que ofrece el alta del artículo.</returns>
        private bool ResolverCodigoExacto(string codigo, int idProveedor, int idAlmacen,
            out bool buscoCodigoProveedor)
        {
            // Set first so every return path, including the exception path, leaves the out value
            // defined.
            buscoCodigoProveedor = false;
            // Filled by ArticuloBuscadorPos.Resolver on its own connection, which the using
            // statement closes right after the call.
            var hallado = new IxriZo.Articulos.ArticuloBuscadorPos.Resultado();
            List<int> idsProv;
            DataTable det;
            try
            {
                using (var con = SqlConnectionFactory.OpenNew("ResolverCodigoExacto"))
                    IxriZo.Articulos.ArticuloBuscadorPos.Resolver(con, codigo, hallado);
                // Returns whether the text matched a provider code, and the ids of the articles
                // that carry it.
                var (igualProv, idsDelProveedor) = OrdenCompraService.ArticulosPorCodigoProveedor(idProveedor, codigo);
                buscoCodigoProveedor = igualProv;
                idsProv = idsDelProveedor;
                // Collects the article from the house lookup first, then the provider-code
                // matches; the same id can arrive by both routes.
                var ids = new List<int>();
                if (hallado.Encontrado) ids.Add(hallado.IdArticulo);
                ids.AddRange(idsProv);
                // Nothing matched and no deactivated equivalent was found, so the text is not
                // treated as a code.
                if (ids.Count == 0 && !hallado.EquivalenteDesactivado)
                    return false; // no es un código: la búsqueda por nombre, que ofrece el alta
                // Flag and price data for all candidate ids comes in one call; when the only hit
                // is a deactivated equivalent there are no ids, an empty table is used and no
                // candidate gets built.
                det = ids.Count == 0
                    ? new DataTable()
                    : OrdenCompraService.ObtenerArticulosParaOrden(ids, idAlmacen, idProveedor);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[FrmOrdenCompra.ResolverCodigoExacto] «{codigo}»: {ex.Message}");
                // Nunca se ofrece DAR DE ALTA un código del que no se pudo mirar si ya existe.
                Preguntar(this,
                    "No se pudo consultar el catálogo de artículos. Revise la conexión e intente de nuevo.\n" +
                    "No se ofrece darlo de alta: sin la consulta no se sabe si ya existe.",
                    "Búsqueda", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                LimpiarArticuloBusq();
                // Returning true is what keeps BuscarArticulos from running the text search and
                // its quick-add offer after the failed lookup.
                return true;
            }

            // Candidates carry id, clave, name, the route that found them and the flags that
            // CodigoOrdenCompra.Decidir weighs.
            var candidatos = new List<CodigoOrdenCompra.Candidato>();

            // La fila de un artículo dentro del detalle de artículos para ligar.
            DataRow FilaDeArticulo(int id) => det.Select($"IdArticulo = {id}").FirstOrDefault();

            // Agrega el artículo como candidato, con la vía por la que se encontró.
            void AgregarCandidato(int id, CodigoOrdenCompra.Via via)
            {
                // An id with no row in det is skipped and cannot become a candidate.
                DataRow fila = FilaDeArticulo(id);
                if (fila is null) { return; }
                candidatos.Add(new CodigoOrdenCompra.Candidato
                {
                    IdArticulo = id,
                    Clave = fila["Clave"]?.ToString() ?? "",
                    Nombre = fila["Nombre"]?.ToString() ?? "",
                    Via = via,
                    Activo = fila["Activo"] != DBNull.Value && Convert.ToBoolean(fila["Activo"]),
                    EnBaja = fila["EnBaja"] != DBNull.Value && Convert.ToBoolean(fila["EnBaja"]),
                    Descontinuado = fila["Descontinuado"] != DBNull.Value && Convert.ToBoolean(fila["Descontinuado"]),
                    LigadoAlProveedor = fila["Ligado"] != DBNull.Value ? Convert.ToBoolean(fila["Ligado"]) : (bool?)null,
                });
            }

            // Route for the house lookup: a size id above 0 means Talla, otherwise a match through
            // an equivalent means CodigoEquivalente, otherwise clave or barcode.
            if (hallado.Encontrado)
            {
                AgregarCandidato(hallado.IdArticulo,
                    hallado.IdArticuloTalla > 0 ? CodigoOrdenCompra.Via.Talla
                        : hallado.PorEquivalente ? CodigoOrdenCompra.Via.CodigoEquivalente
                        : CodigoOrdenCompra.Via.ClaveOCodigoBarras);
            }
            // Provider-code matches follow, each with route CodigoProveedor.
            foreach (int id in idsProv) AgregarCandidato(id, CodigoOrdenCompra.Via.CodigoProveedor);

            bool tieneProveedor = idProveedor > 0;
            // The provider-only rule is consulted only when the order has a provider.
            bool soloDelProveedor = tieneProveedor && SoloDelProveedor();
            // Decidir gets the candidates, both provider flags and, when the lookup hit a
            // deactivated equivalent, its clave and name.
            var v = CodigoOrdenCompra.Decidir(codigo, candidatos, soloDelProveedor, tieneProveedor,
                hallado.EquivalenteDesactivado
                    ? new CodigoOrdenCompra.EquivalenteDesactivado(hallado.ClaveDesactivado, hallado.NombreDesactivado)
                    : null);
            switch (v.Accion)
            {
                // false sends BuscarArticulos on to the text search.
                case CodigoOrdenCompra.Accion.BuscarPorTexto: return false; // no es un código

                case CodigoOrdenCompra.Accion.CodigoDesactivado:
                    // El código se conoce, pero está desactivado: no se graba el renglón contra él.
                    Preguntar(this, v.Mensaje, "Código desactivado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LimpiarArticuloBusq();
                    txtBuscar.SelectAll(); // corregir el número sin borrar el resto escrito
                    return true;

                case CodigoOrdenCompra.Accion.NoSeCompra:
                    // Un artículo dado de baja no se compra.
                    Preguntar(this, v.Mensaje, "Artículo que no se compra", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LimpiarArticuloBusq();
                    txtBuscar.SelectAll(); // corregir el número sin borrar el resto escrito
                    return true;

                case CodigoOrdenCompra.Accion.Elegir:
                    // Clone copies only the schema; the rows of the offered options are imported
                    // and the flag columns removed, so the picker shows article data only.
                    var t = det.Clone();
                    foreach (var c in v.Opciones) { var r = FilaDeArticulo(c.IdArticulo); if (r != null) t.ImportRow(r); }
                    foreach (var c in new[] { "Activo", "EnBaja", "Descontinuado", "Ligado" }) t.Columns.Remove(c);
                    // A readable route column is inserted at ordinal 3 and filled from each
                    // option's Via.
                    var cv = t.Columns.Add("EncontradoPor", typeof(string));
                    cv.Caption = "Encontrado por";
                    cv.SetOrdinal(3);
                    foreach (DataRow r in t.Rows)
                    {
                        int id = Convert.ToInt32(r["IdArticulo"]);
                        r["EncontradoPor"] = CodigoOrdenCompra.TextoVia(v.Opciones.First(c => c.IdArticulo == id).Via);
                    }
                    // The decision's message becomes the dialog title; cancelling clears the
                    // pending article and still returns true.
                    var elegido = Elegir(this, t, v.Mensaje);
                    if (elegido == null) { LimpiarArticuloBusq(); return true; }
                    // RevisarLiga reruns the link check on the chosen candidate, so the choice can
                    // still lead to the link question below.
                    v = CodigoOrdenCompra.RevisarLiga(v.Opciones.First(c => c.IdArticulo == Convert.ToInt32(elegido["IdArticulo"])), soloDelProveedor, tieneProveedor);
                    break;
            }

            // El artículo sin liga con el proveedor: se pregunta antes de comprarlo.
            if (v.Accion == CodigoOrdenCompra.Accion.PreguntarLiga &&
                Preguntar(this, v.Mensaje, "Artículo no ligado al proveedor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { LimpiarArticuloBusq(); txtBuscar.SelectAll(); return true; }

            // v.Articulo is the article to use; a proposed quantity is passed only when it is the
            // same article the house lookup found, because the factor and embedded quantity come
            // from that lookup.
            var pick = v.Articulo;
            SeleccionarArticuloBusq(FilaDeArticulo(pick.IdArticulo),
                hallado.Encontrado && hallado.IdArticulo == pick.IdArticulo
                    ? CodigoOrdenCompra.CantidadPropuesta(hallado.FactorEquivalente, hallado.CantidadEmbebida, hallado.EsMonto) : null,
                true);
            return true;
        }

        // Clave de la huella para los renglones: un marcador con identidad de referencia,
        // que no puede chocar con la clave de ningún control.
        private static readonly object ClaveRenglones = new();

        /// <summary>
        /// Stores the row in the pending fields, shows it in the search box, fills price and
        /// quantity, and leaves focus on the quantity with its text selected. The row needs
        /// IdArticulo, Clave, Nombre and PrecioUnitario; a null price becomes 0.
        /// </summary>
        private void SeleccionarArticuloBusq(DataRow row, decimal? cantidadDelCodigo = null, bool porCodigo = false)
        {
            _idArticuloBusq = Convert.ToInt32(row["IdArticulo"]);
            _claveBusq      = row["Clave"]?.ToString() ?? "";
            _nombreBusq     = row["Nombre"]?.ToString() ?? "";
            _precioBusq     = row["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(row["PrecioUnitario"]);

            // Trim strips spaces and dashes at both ends, so an empty clave with name Tornillo
            // shows just Tornillo.
            txtBuscar.Text       = $"{_claveBusq} – {_nombreBusq}".Trim(' ', '-', '–');
            spnPrecio.EditValue  = _precioBusq;
            // A code-supplied quantity above 0 is used and flagged; otherwise a code pick, or any
            // pick after a flagged quantity, resets to 1. Example: a code proposes 6, then a pick
            // by name puts back 1, while a quantity the user typed stays for a later pick by name.
            if (cantidadDelCodigo is > 0) { spnCantidad.EditValue = cantidadDelCodigo.Value; _cantidadPropuesta = true; }
            else if (porCodigo || _cantidadPropuesta) { spnCantidad.EditValue = 1m; _cantidadPropuesta = false; }
            spnCantidad.Focus();
            spnCantidad.SelectAll();
        }

        /// <summary>
        /// Clears only the pending fields; the search box and spin editors keep what they show.
        /// </summary>
        private void LimpiarArticuloBusq()
        {
            _idArticuloBusq = 0;
            _claveBusq      = string.Empty;
            _nombreBusq     = string.Empty;
            _precioBusq     = 0;
        }

        // ─────────────────────────────────────────────────────────────────
        // Agregar artículo a la orden
        // ─────────────────────────────────────────────────────────────────
        private void AgregarArticulo()
        {
            // With nothing pending, Agregar runs the search first; if that still picks nothing, or
            // opens a dialog that ends without a pick, nothing is added.
            if (_idArticuloBusq <= 0)
            {
                BuscarArticulos();
                if (_idArticuloBusq <= 0) return;
            }

            // A null editor value counts as 0; the quantity must be above 0, but a price of 0 is
            // accepted.
            decimal qty   = spnCantidad.EditValue == null ? 0 : Convert.ToDecimal(spnCantidad.EditValue);
            decimal price = spnPrecio.EditValue   == null ? 0 : Convert.ToDecimal(spnPrecio.EditValue);

            if (qty <= 0)
            {
                XtraMessageBox.Show("Ingrese una cantidad mayor a cero.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnCantidad.Focus(); return;
            }

            // Verificar si el artículo ya está en el detalle
            var existente = _dtDetalle.Rows.Cast<DataRow>()
                .FirstOrDefault(r => Convert.ToInt32(r["IdArticulo"]) == _idArticuloBusq);

            // The same article is merged into its line: quantities add up, and a price above 0
            // replaces the line's price. Example: a line at 3 × 12.50 plus 2 at price 0 gives 5 ×
            // 12.50 = 62.50.
            if (existente != null)
            {
                decimal prevQty = Convert.ToDecimal(existente["CantidadSolicitada"]);
                decimal newQty  = prevQty + qty;
                existente["CantidadSolicitada"] = newQty;
                if (price > 0) existente["PrecioUnitario"] = price;
                existente["Subtotal"] = Math.Round(newQty * Convert.ToDecimal(existente["PrecioUnitario"]), 2);
            }
            else
            {
                // A new line takes the pending clave and name and the price from the editor, not
                // the catalog price.
                var newRow = _dtDetalle.NewRow();
                newRow["IdArticulo"]         = _idArticuloBusq;
                newRow["Clave"]              = _claveBusq;
                newRow["Nombre"]             = _nombreBusq;
                newRow["CantidadSolicitada"] = qty;
                newRow["PrecioUnitario"]     = price;
                newRow["Subtotal"]           = Math.Round(qty * price, 2);
                _dtDetalle.Rows.Add(newRow);
            }

            gridDetalle.RefreshDataSource();
            ActualizarTotal();
            // El precio de esta línea queda como el último del artículo para este
            // proveedor. Sin proveedor en la orden no hay relación que guardar.
            int prov = lueProveedor.EditValue == null || lueProveedor.EditValue == DBNull.Value
                       ? 0 : Convert.ToInt32(lueProveedor.EditValue);
            // The article-provider relation is written when the line is added, before the order
            // itself is saved.
            if (prov > 0 && _idArticuloBusq > 0)
                OrdenCompraService.GuardarRelacionArticuloProveedor(_idArticuloBusq, prov, price);

            // Limpiar búsqueda y quedarse en el campo de búsqueda
            txtBuscar.Text        = string.Empty;
            // Quantity goes back to 1 and the proposed-quantity flag is cleared, so the next
            // article starts from scratch.
            spnCantidad.EditValue = 1m;
            _cantidadPropuesta    = false;
            spnPrecio.EditValue   = 0m;
            LimpiarArticuloBusq();
            // Emptying the cache makes the next search reload it.
            _dtArticulosBusq.Clear();
            txtBuscar.Focus();
        }

        // ─────────────────────────────────────────────────────────────────
        // Totales
        // ─────────────────────────────────────────────────────────────────
        private void ActualizarTotal()
        {
            // The total adds the stored subtotals, a null one counting as 0. Example: 62.50 +
            // 25.83 shows as $88.33.
            decimal total = _dtDetalle.Rows.Cast<DataRow>()
                .Sum(r => r["Subtotal"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Subtotal"]));
            lblTotalVal.Text = $"${total:N2}";

            // The line count leaves out deleted and detached rows; 0 and 1 get their own wording,
            // and 1500 shows as 1,500 artículos under a comma-grouping culture.
            int n = _dtDetalle.Rows.Cast<DataRow>()
                .Count(r => r.RowState is not (DataRowState.Detached or DataRowState.Deleted));
            lblRenglones.Text = n switch { 0 => "Sin artículos", 1 => "1 artículo", _ => $"{n:N0} artículos" };
        }

        // ─────────────────────────────────────────────────────────────────
        // Guardar
        // ─────────────────────────────────────────────────────────────────
        private bool SePuedeCorregir => RecepcionOrdenCompra.SePuedeEditar(lblEstatusValor.Text);

        /// <summary>
        /// Fills the detail with restock lines from OrdenCompraService.GenerarLineasAutomatico. A
        /// warehouse is required; the provider is optional and 0 is passed when none is chosen.
        /// </summary>
        private void GenerarAutomatico()
        {
            int idProv = lueProveedor.EditValue == null || lueProveedor.EditValue == DBNull.Value
                         ? 0 : Convert.ToInt32(lueProveedor.EditValue);
            int idAlm  = lueAlmacen.EditValue   == null || lueAlmacen.EditValue   == DBNull.Value
                         ? 0 : Convert.ToInt32(lueAlmacen.EditValue);

            if (idAlm == 0)
            {
                XtraMessageBox.Show("Seleccione el almacén primero.", "Generar Automático",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueAlmacen.Focus();
                return;
            }

            // An empty result shows a message worded for the with- or without-provider case and
            // changes nothing.
            var lineas = OrdenCompraService.GenerarLineasAutomatico(idProv, idAlm);
            if (lineas.Count == 0)
            {
                XtraMessageBox.Show(
                    idProv > 0
                        ? "No hay artículos de este proveedor que necesiten reabastecimiento (existencia suficiente, o sin stock mínimo y sin existencia negativa)."
                        : "No hay artículos que necesiten reabastecimiento (existencia suficiente, o sin stock mínimo y sin existencia negativa).",
                    "Generar Automático", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With lines already present the user chooses: Yes empties the detail first, No merges
            // the generated lines into it.
            if (_dtDetalle.Rows.Count > 0)
            {
                if (XtraMessageBox.Show(
                        $"Se agregarán {lineas.Count} artículo(s) al detalle existente.\n¿Desea limpiar el detalle actual primero?",
                        "Generar Automático", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    _dtDetalle.Clear();
                }
            }

            foreach (var linea in lineas)
            {
                var existente = _dtDetalle.Rows.Cast<DataRow>()
                    .FirstOrDefault(r => Convert.ToInt32(r["IdArticulo"]) == linea.IdArticulo);
                // Merging overwrites rather than adds: the generated quantity and subtotal replace
                // the line's, and the price only when above 0. Example: a line at 4 with a
                // generated 10 ends at 10, not 14.
                if (existente != null)
                {
                    existente["CantidadSolicitada"] = linea.CantidadSolicitada;
                    if (linea.PrecioUnitario > 0) existente["PrecioUnitario"] = linea.PrecioUnitario;
                    existente["Subtotal"] = linea.Subtotal;
                }
                else
                {
                    var newRow = _dtDetalle.NewRow();
                    newRow["IdArticulo"]         = linea.IdArticulo;
                    newRow["Clave"]              = linea.Clave;
                    newRow["Nombre"]             = linea.Nombre;
                    newRow["CantidadSolicitada"] = linea.CantidadSolicitada;
                    newRow["PrecioUnitario"]     = linea.PrecioUnitario;
                    newRow["Subtotal"]           = linea.Subtotal;
                    _dtDetalle.Rows.Add(newRow);
                }
            }

            // The grid and total are refreshed once after all lines are in.
            gridDetalle.RefreshDataSource();
            ActualizarTotal();
            XtraMessageBox.Show($"Se generaron {lineas.Count} línea(s) de reabastecimiento.",
                "Generar Automático", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The print, email and reset follow-up runs only after a successful save.
        /// </summary>
        private void Guardar()
        {
            if (GuardarOrden()) DespuesDeGuardar();
        }

        /// <summary>
        /// Guarda la captura; al lograrlo toma la huella nueva.
        /// </summary>
        private bool GuardarOrden()
        {
            // A save already running makes this call return false at once.
            if (_guardando) return false;
            // Edits in progress are committed first so the lines read below include them.
            CerrarEdicionEnCurso();
            // A failed validation has already shown its message and, for a missing provider or
            // warehouse, focused the field; nothing is saved.
            if (!ValidarFormulario()) return false;
            // Corregir una orden de compra ya guardada requiere el permiso.
            if (_idOrdenCompra > 0 && !Security.RoleGuard.RequirePermission(this, "FUNC_COMPRAS_EDITAR",
                    "Corregir una orden de compra ya guardada"))
                return false;

            // Sin proveedor elegido la orden se guarda con proveedor 0.
            int    idProveedor = lueProveedor.EditValue == null || lueProveedor.EditValue == DBNull.Value
                               ? 0 : Convert.ToInt32(lueProveedor.EditValue);
            // ValidarFormulario has already required a warehouse, so this conversion has a value
            // to read.
            int    idAlmacen  = Convert.ToInt32(lueAlmacen.EditValue);
            DateTime fecha    = dtFecha.DateTime;
            string obs        = txtObservaciones.Text.Trim();
            // The status is read back from the status label's text and sent with the order.
            string estatus    = lblEstatusValor.Text.Trim();
            // Every row of the detail table becomes a line; Subtotal is not sent.
            var    lineas     = _dtDetalle.Rows.Cast<DataRow>().Select(r => new OrdenCompraLinea
            {
                IdArticulo         = Convert.ToInt32(r["IdArticulo"]),
                Clave              = r["Clave"]?.ToString() ?? "",
                Nombre             = r["Nombre"]?.ToString() ?? "",
                CantidadSolicitada = Convert.ToDecimal(r["CantidadSolicitada"]),
                PrecioUnitario     = Convert.ToDecimal(r["PrecioUnitario"])
            }).ToList();

            // The flag and the disabled button keep a second save out while the service works; the
            // finally block restores cursor and flag and lets ActualizarEstadoBotones set the
            // button again.
            _guardando = true;
            btnGuardar.Enabled = false;
            Cursor = Cursors.WaitCursor;
            bool guardo = false;
            try
            {
                // The service's return value becomes the order id, turning a new order into an
                // existing one for later saves, the permission check and the output actions.
                _idOrdenCompra = OrdenCompraService.Guardar(
                    _idOrdenCompra, idProveedor, idAlmacen, fecha, obs, estatus, lineas);
                // The header is read back only to show the folio the service assigned.
                var enc = OrdenCompraService.ObtenerEncabezado(_idOrdenCompra);
                if (enc != null) txtFolio.Text = enc.Folio;
                guardo = true;
            }
            catch (Exception ex)
            {
                // On failure the error is shown and guardo stays false, so the fingerprint is not
                // retaken and the changes still count as unsaved.
                XtraMessageBox.Show("Error al guardar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
                _guardando = false;
                ActualizarEstadoBotones();
            }
            // Retaken after the finally block, so the saved capture becomes the new baseline.
            if (guardo) TomarHuella();
            return guardo;
        }

        /// <summary>
        /// Lo que sigue al botón «Guardar»: ofrecer imprimir y enviar, y dejar el formulario
        /// listo para otra orden si esta era nueva.
        /// </summary>
        private void DespuesDeGuardar()
        {
            // Read before any reset, because LimpiarParaNuevaOrden clears the form and shows this
            // folio in the title.
            string folio = txtFolio.Text;
            // The fingerprint was just retaken, so Imprimir and EnviarEmail find the capture
            // unchanged and go straight to their own dialogs.
            if (XtraMessageBox.Show($"Orden {folio} guardada correctamente.\n\n¿Desea imprimirla?",
                    "Guardado", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Imprimir();

            // El correo del proveedor sale de la base: si no tiene, se teclea uno.
            string targetEmail = "";
            // A failure reading the address is only logged; the offer then says an address can be
            // typed.
            try { targetEmail = OrdenCompraService.ObtenerEncabezado(_idOrdenCompra)?.EmailProveedor ?? ""; }
            catch (Exception ex) { AppLogger.Debug("[FrmOrdenCompra] correo prov: " + ex.Message); }
            if (XtraMessageBox.Show(
                    string.IsNullOrWhiteSpace(targetEmail)
                        ? "¿Desea enviarla por correo al proveedor?\n\n(El proveedor no tiene correo capturado; podrá teclearlo.)"
                        : "¿Desea enviarla por correo al proveedor?\n\n" + targetEmail,
                    "Enviar orden", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                EnviarEmail();

            // Only a form opened for a new order is blanked for the next one; an order opened for
            // editing stays on screen.
            if (!_abiertaParaEditar) LimpiarParaNuevaOrden(folio);
        }

        /// <summary>Deja el formulario en blanco para capturar otra orden.</summary>
        private void LimpiarParaNuevaOrden(string folioGuardado)
        {
            // Resets id, detail, search cache, pending article and editors; the warehouse lookup
            // keeps its value for the next order.
            _idOrdenCompra = 0;
            _dtDetalle.Clear();
            gridDetalle.RefreshDataSource();
            ActualizarTotal();

            _dtArticulosBusq = new DataTable();
            _idArticuloBusq = 0;
            _claveBusq = string.Empty;
            _nombreBusq = string.Empty;
            _precioBusq = 0;
            txtBuscar.Text = string.Empty;
            spnCantidad.Value = 1;
            spnPrecio.Value = 0;
            // Clearing the provider also runs OnProveedorCambiado through EditValueChanged.
            lueProveedor.EditValue = null;
            txtObservaciones.Text = string.Empty;

            // Resets folio, date and status and retakes the fingerprint, so the blank form counts
            // as unchanged.
            InicializarNuevaOrden();
            // The title keeps the last saved folio visible after the form is cleared.
            Text = "Orden de Compra — última guardada: " + folioGuardado;
            txtBuscar.Focus();
        }

        /// <summary>
        /// Checks provider, warehouse and at least one line in that order; the first failure shows
        /// a message and, for the lookups, focuses the field. A provider is required only when
        /// OrdenCompraService.ExigirProveedor returns true.
        /// </summary>
        private bool ValidarFormulario()
        {
            if (OrdenCompraService.ExigirProveedor() &&
                (lueProveedor.EditValue == null || lueProveedor.EditValue == DBNull.Value))
            {
                XtraMessageBox.Show("Seleccione el proveedor.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueProveedor.Focus(); return false;
            }
            if (lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Seleccione el almacén.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueAlmacen.Focus(); return false;
            }
            if (_dtDetalle.Rows.Count == 0)
            {
                XtraMessageBox.Show("Agregue al menos un artículo.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        // ─────────────────────────────────────────────────────────────────
        // UI estado
        // ─────────────────────────────────────────────────────────────────
        private void ActualizarEstatusUI(string estatus)
        {
            // SePuedeCorregir and GuardarOrden read lblEstatusValor.Text after this call to decide
            // editability and the status to save.
            EstatusOrdenCompraUi.Pintar(lblEstatusValor, estatus);
        }

        /// <summary>
        /// Output actions need a saved order; editing needs a status that
        /// RecepcionOrdenCompra.SePuedeEditar accepts. A non-editable order gets a read-only header
        /// and grid, a disabled search panel and a neutral-styled Agregar button.
        /// </summary>
        private void ActualizarEstadoBotones()
        {
            bool tieneOrden = _idOrdenCompra > 0;
            btnImprimir.Enabled = tieneOrden;
            btnExcel.Enabled    = tieneOrden;
            btnPdf.Enabled      = tieneOrden;
            btnEmail.Enabled    = tieneOrden;

            bool editable = SePuedeCorregir;
            // Save also stays off while a save is running.
            btnGuardar.Enabled  = editable && !_guardando;
            btnGenAuto.Enabled  = editable;
            grpBusqueda.Enabled = editable;
            if (editable) TemaTouch.AccionPrincipal(btnAgregar);
            else TemaTouch.AccionNeutra(btnAgregar);
            viewDetalle.OptionsBehavior.Editable           = editable;
            dtFecha.Properties.ReadOnly                    = !editable;
            lueProveedor.Properties.ReadOnly               = !editable;
            lueAlmacen.Properties.ReadOnly                 = !editable;
            txtObservaciones.Properties.ReadOnly           = !editable;
        }

        // ─────────────────────────────────────────────────────────────────
        // Imprimir / Exportar / Email
        // ─────────────────────────────────────────────────────────────────
        private void Imprimir()
        {
            // Each output action needs a saved order and passes the unsaved-changes prompt first,
            // so it works on what is stored.
            if (_idOrdenCompra <= 0) { XtraMessageBox.Show("Guarde la orden primero.", "Imprimir", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!ConfirmarAntesDeSacar("imprimir la orden")) return;
            OrdenCompraPrintService.Imprimir(this, _idOrdenCompra);
        }

        private void ExportarExcel()
        {
            if (_idOrdenCompra <= 0) { XtraMessageBox.Show("Guarde la orden primero.", "Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!ConfirmarAntesDeSacar("exportar a Excel")) return;
            // Any failure while building, writing or opening the file ends in the export error
            // message.
            try
            {
                // El archivo en el mismo papel que la última impresión de este equipo.
                var papel = OrdenCompraPrintService.PapelSinPreguntar();
                // The workbook is built in memory with the paper of the last print on this
                // machine; nothing is written when the path comes back null.
                byte[] bytes = OrdenCompraService.ExportarExcel(_idOrdenCompra, papel);
                string path  = PdfExportHelper.ResolverRutaExport("Excel (*.xlsx)|*.xlsx",
                    Core.Compras.ImportesOrdenCompra.NombreArchivo(txtFolio.Text, papel, "xlsx"));
                if (path != null)
                {
                    File.WriteAllBytes(path, bytes);
                    // Opening uses the shell, so the file opens in whatever program the system
                    // associates with its extension.
                    if (XtraMessageBox.Show("Archivo guardado. ¿Abrir ahora?", "Excel",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { XtraMessageBox.Show("Error al exportar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void ExportarPdf()
        {
            if (_idOrdenCompra <= 0) { XtraMessageBox.Show("Guarde la orden primero.", "PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!ConfirmarAntesDeSacar("sacar el PDF")) return;
            try
            {
                // El papel del PDF se elige en el momento.
                var papel = OrdenCompraPrintService.ElegirPapel(this, "PDF de la orden");
                // Unlike Excel, the PDF paper is chosen each time, and the file name is built from
                // the folio and that paper.
                byte[] bytes = OrdenCompraService.ExportarPdf(_idOrdenCompra, papel);
                string path = PdfExportHelper.ResolverRutaExport("PDF (*.pdf)|*.pdf",
                    Core.Compras.ImportesOrdenCompra.NombreArchivo(txtFolio.Text, papel, "pdf"));
                if (path != null)
                {
                    File.WriteAllBytes(path, bytes);
                    if (XtraMessageBox.Show("Archivo guardado. ¿Abrir ahora?", "PDF",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { XtraMessageBox.Show("Error al exportar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Sending needs a saved order and, when there are unsaved changes, a successful save
        /// first.
        /// </summary>
        private void EnviarEmail()
        {
            if (_idOrdenCompra <= 0) { XtraMessageBox.Show("Guarde la orden primero.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!ConfirmarAntesDeEnviar()) return;
            // The provider's stored address prefills the prompt and can be changed there.
            string email = OrdenCompraService.ObtenerEncabezado(_idOrdenCompra)?.EmailProveedor ?? "";
            // A small prompt built in code; Enter and Escape map to Enviar and Cancelar through
            // AcceptButton and CancelButton.
            using var prompt = new XtraForm
            {
                Text = "Enviar Orden de Compra por Email",
                Width = 500, Height = 150,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false
            };
            var lblEmail = new LabelControl { Text = "Correo destino:", Location = new System.Drawing.Point(10, 20), AutoSizeMode = LabelAutoSizeMode.None, Width = 120 };
            var txtEmail = new TextEdit   { Text = email, Location = new System.Drawing.Point(140, 16), Width = 340 };
            var btnOk     = new SimpleButton  { Text = "Enviar",    Location = new System.Drawing.Point(280, 55), Width = 100, DialogResult = DialogResult.OK };
            var btnCancel = new SimpleButton  { Text = "Cancelar",  Location = new System.Drawing.Point(390, 55), Width = 90,  DialogResult = DialogResult.Cancel };
            prompt.Controls.AddRange(new Control[] { lblEmail, txtEmail, btnOk, btnCancel });
            prompt.AcceptButton = btnOk; prompt.CancelButton = btnCancel;

            if (prompt.ShowDialog(this) != DialogResult.OK) return;
            // The typed address is trimmed; a blank one stops with a warning and nothing is sent.
            string target = txtEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(target))
            { XtraMessageBox.Show("Ingrese el correo destino.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            try
            {
                Cursor = Cursors.WaitCursor;
                // The status is painted Enviada only after the service call returns, and button
                // states are recomputed from it; on an exception the status stays as it was.
                OrdenCompraService.EnviarEmail(_idOrdenCompra, target);
                ActualizarEstatusUI("Enviada");
                ActualizarEstadoBotones();
                XtraMessageBox.Show($"Email enviado correctamente a {target}.", "Email enviado",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            { XtraMessageBox.Show("Error al enviar email: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { Cursor = Cursors.Default; }
        }

        // ─────────────────────────────────────────────────────────────────
        // ObtenerLineas (para acceso externo)
        // ─────────────────────────────────────────────────────────────────
        public System.Collections.Generic.List<OrdenCompraLinea> ObtenerLineas()
            => _dtDetalle.Rows.Cast<DataRow>().Select(r => new OrdenCompraLinea
            {
                IdArticulo         = Convert.ToInt32(r["IdArticulo"]),
                Clave              = r["Clave"]?.ToString() ?? "",
                Nombre             = r["Nombre"]?.ToString() ?? "",
                CantidadSolicitada = Convert.ToDecimal(r["CantidadSolicitada"]),
                PrecioUnitario     = Convert.ToDecimal(r["PrecioUnitario"])
            }).ToList();

        // ─────────────────────────────────────────────────────────────────
        // Columna helper
        // ─────────────────────────────────────────────────────────────────
        /// <param name="minimo">Piso de ancho (0 = sin piso): los campos de captura no se estrechan
        /// por debajo de lo que necesitan para leerse.</param>
        private void ConfigurarColumna(string col, string caption, int w, bool editable = false,
            string? fmt = null, FormatType ft = FormatType.None, int minimo = 0)
        {
            // Missing columns are skipped silently. Example: minimo 90 keeps the quantity column
            // at least 90 pixels wide when the grid shrinks columns to fit its width.
            if (viewDetalle.Columns[col] == null) return;
            GridColumn gridColumn = viewDetalle.Columns[col];
            gridColumn.Caption = caption; gridColumn.Width = w;
            if (minimo > 0) gridColumn.MinWidth = minimo;
            gridColumn.OptionsColumn.AllowEdit = editable;
            // Format type and string are set only when a format is given.
            if (fmt != null) { gridColumn.DisplayFormat.FormatType = ft; gridColumn.DisplayFormat.FormatString = fmt; }
        }

        // ─────────────────────────────────────────────────────────────────
        // Diseño
        // ─────────────────────────────────────────────────────────────────
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Controls created in InitializeComponent; dtFecha, lueProveedor, lueAlmacen and
        /// txtObservaciones also serve as fingerprint keys, looked up by instance.
        /// </summary>
        private BarManager barManager;
        private TableLayoutPanel tlpEncabezado;
        private TableLayoutPanel tlpBusqueda;
        private TableLayoutPanel tlpTotales;
        private BarDockControl barDockTop;
        private BarDockControl barDockBottom;
        private BarDockControl barDockLeft;
        private BarDockControl barDockRight;
        private Bar barToolbar;
        private BarButtonItem btnGuardar;
        private BarButtonItem btnGenAuto;
        private BarButtonItem btnImprimir;
        private BarButtonItem btnExcel;
        private BarButtonItem btnPdf;
        private BarButtonItem btnEmail;
        private BarButtonItem btnCancelarForm;
        private GroupControl grpEncabezado;
        private LabelControl lblFolio;
        private TextEdit txtFolio;
        private LabelControl lblFecha;
        private DateEdit dtFecha;
        private LabelControl lblProveedor;
        /// <summary>
        /// EditValue holds the provider Id; null or DBNull means none, which the form treats as
        /// provider 0.
        /// </summary>
        private LookUpEdit lueProveedor;
        private LabelControl lblAlmacen;
        /// <summary>
        /// EditValue holds the warehouse Id; searches fall back to 1 when it is empty, while
        /// GenerarAutomatico and ValidarFormulario refuse an empty one.
        /// </summary>
        private LookUpEdit lueAlmacen;
        /// <summary>
        /// Its Text is the order status read by SePuedeCorregir and GuardarOrden.
        /// </summary>
        private LabelControl lblEstatusValor;
        private LabelControl lblObservaciones;
        private MemoEdit txtObservaciones;
        private GroupControl grpBusqueda;
        private LabelControl lblBuscar;
        /// <summary>
        /// Takes a barcode, clave or name; after a pick it shows the pending article's clave and
        /// name.
        /// </summary>
        private TextEdit txtBuscar;
        private SimpleButton btnBuscar;
        private SimpleButton btnAgregar;
        private LabelControl lblCantidad;
        /// <summary>
        /// Range 0.0001 to 999999 with four decimals; Enter here adds the pending article.
        /// </summary>
        private SpinEdit spnCantidad;
        private LabelControl lblPrecio;
        /// <summary>
        /// Range 0 to 9999999 with two decimals; filled with the picked article's price.
        /// </summary>
        private SpinEdit spnPrecio;
        private DevExpress.XtraGrid.GridControl gridDetalle;
        /// <summary>
        /// View over _dtDetalle; editable only while the order can be corrected.
        /// </summary>
        private GridView viewDetalle;
        private PanelControl panelTotales;
        private LabelControl lblRenglones;
        private LabelControl lblTotal;
        private LabelControl lblTotalVal;

        /// <summary>
        /// Disposes the designer container, which owns the bar manager, before the base form
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: a toolbar with Ctrl+S on Guardar, a header table with provider,
        /// folio, status, warehouse, date and notes, a search panel with the quantity and price
        /// spinners, the detail grid and a totals bar. It hooks Load, where the data work happens.
        /// The grid is added to Controls first, so the top and bottom panels and bar docks take
        /// their space before it fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager = new BarManager(components);
            tlpEncabezado = new TableLayoutPanel();
            tlpBusqueda = new TableLayoutPanel();
            tlpTotales = new TableLayoutPanel();
            barDockTop = new BarDockControl();
            barDockBottom = new BarDockControl();
            barDockLeft = new BarDockControl();
            barDockRight = new BarDockControl();
            barToolbar = new Bar();
            btnGuardar = new BarButtonItem();
            btnGenAuto = new BarButtonItem();
            btnImprimir = new BarButtonItem();
            btnExcel = new BarButtonItem();
            btnPdf = new BarButtonItem();
            btnEmail = new BarButtonItem();
            btnCancelarForm = new BarButtonItem();
            grpEncabezado = new GroupControl();
            lblFolio = new LabelControl();
            txtFolio = new TextEdit();
            lblFecha = new LabelControl();
            dtFecha = new DateEdit();
            lblProveedor = new LabelControl();
            lueProveedor = new LookUpEdit();
            lblAlmacen = new LabelControl();
            lueAlmacen = new LookUpEdit();
            lblEstatusValor = new LabelControl();
            lblObservaciones = new LabelControl();
            txtObservaciones = new MemoEdit();
            grpBusqueda = new GroupControl();
            lblBuscar = new LabelControl();
            txtBuscar = new TextEdit();
            btnBuscar = new SimpleButton();
            btnAgregar = new SimpleButton();
            spnCantidad = new SpinEdit();
            spnPrecio = new SpinEdit();
            lblCantidad = new LabelControl();
            lblPrecio = new LabelControl();
            gridDetalle = new DevExpress.XtraGrid.GridControl();
            viewDetalle = new GridView();
            panelTotales = new PanelControl();
            lblRenglones = new LabelControl();
            lblTotal = new LabelControl();
            lblTotalVal = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)barManager).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dtFecha.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueProveedor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtObservaciones.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnPrecio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpEncabezado).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpBusqueda).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelTotales).BeginInit();
            grpEncabezado.SuspendLayout();
            grpBusqueda.SuspendLayout();
            panelTotales.SuspendLayout();
            SuspendLayout();

            // barManager
            barManager.Bars.AddRange(new Bar[] { barToolbar });
            barManager.DockControls.Add(barDockTop);
            barManager.DockControls.Add(barDockBottom);
            barManager.DockControls.Add(barDockLeft);
            barManager.DockControls.Add(barDockRight);
            barManager.Form = this;
            barManager.Items.AddRange(new BarItem[] { btnGuardar, btnGenAuto, btnImprimir, btnExcel, btnPdf, btnEmail, btnCancelarForm });
            barManager.MaxItemId = 7;
            barDockTop.CausesValidation = false;
            barDockTop.Dock = DockStyle.Top;
            barDockBottom.CausesValidation = false;
            barDockBottom.Dock = DockStyle.Bottom;
            barDockLeft.CausesValidation = false;
            barDockLeft.Dock = DockStyle.Left;
            barDockRight.CausesValidation = false;
            barDockRight.Dock = DockStyle.Right;

            // barToolbar
            barToolbar.BarName = "Toolbar";
            barToolbar.DockCol = 0;
            barToolbar.DockRow = 0;
            barToolbar.DockStyle = BarDockStyle.Top;
            barToolbar.Text = "Toolbar";
            barToolbar.LinksPersistInfo.AddRange(new LinkPersistInfo[]
            {
                new LinkPersistInfo(btnGuardar),
                new LinkPersistInfo(btnGenAuto),
                new LinkPersistInfo(btnImprimir, true),
                new LinkPersistInfo(btnExcel),
                new LinkPersistInfo(btnPdf),
                new LinkPersistInfo(btnEmail),
                new LinkPersistInfo(btnCancelarForm, true),
            });

            btnGuardar.Caption = "Guardar";
            btnGuardar.Id = 0;
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Hint = "Guardar orden (Ctrl+S)";
            btnGuardar.ItemShortcut = new BarShortcut(Keys.Control | Keys.S);
            btnGenAuto.Caption = "Generar automático";
            btnGenAuto.Id = 1;
            btnGenAuto.Name = "btnGenAuto";
            btnGenAuto.Hint = "Agrega lo que está por debajo de su existencia mínima, hasta la máxima; sin mínimo capturado, solo lo que está en negativo, hasta llegar a cero";
            btnImprimir.Caption = "Imprimir";
            btnImprimir.Id = 2;
            btnImprimir.Name = "btnImprimir";
            btnExcel.Caption = "Excel";
            btnExcel.Id = 3;
            btnExcel.Name = "btnExcel";
            btnPdf.Caption = "PDF";
            btnPdf.Id = 4;
            btnPdf.Name = "btnPdf";
            btnEmail.Caption = "Enviar Email";
            btnEmail.Id = 5;
            btnEmail.Name = "btnEmail";
            btnCancelarForm.Caption = "Cerrar";
            btnCancelarForm.Id = 6;
            btnCancelarForm.Name = "btnCancelarForm";

            // grpEncabezado
            grpEncabezado.Text = "Datos de la orden";
            grpEncabezado.Dock = DockStyle.Top;
            grpEncabezado.Height = 142;
            tlpEncabezado.Dock = DockStyle.Fill;
            tlpEncabezado.ColumnCount = 5;
            tlpEncabezado.RowCount = 3;
            tlpEncabezado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86f));
            tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50f));
            tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            tlpEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96f));
            tlpEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            tlpEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            tlpEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));

            lblProveedor.Text = "Proveedor:";
            lblProveedor.AutoSizeMode = LabelAutoSizeMode.None;
            lblProveedor.Anchor = AnchorStyles.Left;
            lblProveedor.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblProveedor.Size = new System.Drawing.Size(78, 16);
            lueProveedor.Dock = DockStyle.Fill;
            lueProveedor.Margin = new System.Windows.Forms.Padding(0, 0, 10, 5);
            lueProveedor.MinimumSize = new System.Drawing.Size(0, 20);
            lueProveedor.Properties.NullText = "[Seleccione el proveedor]";
            lueProveedor.Properties.ShowHeader = true;
            lueProveedor.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            lueProveedor.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lblAlmacen.Text = "Almacén:";
            lblAlmacen.AutoSizeMode = LabelAutoSizeMode.None;
            lblAlmacen.Anchor = AnchorStyles.Left;
            lblAlmacen.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblAlmacen.Size = new System.Drawing.Size(78, 16);
            lueAlmacen.Dock = DockStyle.Fill;
            lueAlmacen.Margin = new System.Windows.Forms.Padding(0, 0, 10, 5);
            lueAlmacen.MinimumSize = new System.Drawing.Size(0, 20);
            lueAlmacen.Properties.NullText = "[Seleccione el almacén]";
            lueAlmacen.Properties.ShowHeader = true;
            lueAlmacen.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            lueAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lblFolio.Text = "Folio:";
            lblFolio.AutoSizeMode = LabelAutoSizeMode.None;
            lblFolio.Anchor = AnchorStyles.Left;
            lblFolio.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblFolio.Size = new System.Drawing.Size(44, 16);
            txtFolio.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtFolio.Margin = new System.Windows.Forms.Padding(0, 0, 10, 5);
            txtFolio.Size = new System.Drawing.Size(100, 20);
            txtFolio.TabStop = false;
            txtFolio.Properties.ReadOnly = true;

            lblFecha.Text = "Fecha:";
            lblFecha.AutoSizeMode = LabelAutoSizeMode.None;
            lblFecha.Anchor = AnchorStyles.Left;
            lblFecha.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblFecha.Size = new System.Drawing.Size(44, 16);
            dtFecha.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            dtFecha.Margin = new System.Windows.Forms.Padding(0, 0, 10, 5);
            dtFecha.Size = new System.Drawing.Size(100, 20);
            dtFecha.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            dtFecha.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            dtFecha.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.DateTimeAdvancingCaret;
            dtFecha.Properties.Mask.EditMask = "dd/MM/yyyy";
            dtFecha.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lblObservaciones.Text = "Observaciones:";
            lblObservaciones.AutoSizeMode = LabelAutoSizeMode.None;
            lblObservaciones.Anchor = AnchorStyles.Left;
            lblObservaciones.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblObservaciones.Size = new System.Drawing.Size(78, 16);
            txtObservaciones.Dock = DockStyle.Fill;
            txtObservaciones.Margin = new System.Windows.Forms.Padding(0, 0, 10, 2);

            lblEstatusValor.Text = "Borrador";
            lblEstatusValor.AutoSizeMode = LabelAutoSizeMode.None;
            lblEstatusValor.Anchor = AnchorStyles.Left;
            lblEstatusValor.Margin = new System.Windows.Forms.Padding(0, 0, 0, 3);
            lblEstatusValor.Size = new System.Drawing.Size(90, 20);
            lblEstatusValor.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
            lblEstatusValor.Appearance.TextOptions.VAlignment = VertAlignment.Center;

            tlpEncabezado.Controls.Add(lblProveedor, 0, 0);
            tlpEncabezado.Controls.Add(lueProveedor, 1, 0);
            tlpEncabezado.Controls.Add(lblFolio, 2, 0);
            tlpEncabezado.Controls.Add(txtFolio, 3, 0);
            tlpEncabezado.Controls.Add(lblEstatusValor, 4, 0);
            tlpEncabezado.Controls.Add(lblAlmacen, 0, 1);
            tlpEncabezado.Controls.Add(lueAlmacen, 1, 1);
            tlpEncabezado.Controls.Add(lblFecha, 2, 1);
            tlpEncabezado.Controls.Add(dtFecha, 3, 1);
            tlpEncabezado.Controls.Add(lblObservaciones, 0, 2);
            tlpEncabezado.Controls.Add(txtObservaciones, 1, 2);
            tlpEncabezado.SetColumnSpan(txtObservaciones, 4);
            grpEncabezado.Controls.Add(tlpEncabezado);

            // grpBusqueda
            grpBusqueda.Text = "Agregar artículo";
            grpBusqueda.Dock = DockStyle.Top;
            grpBusqueda.Height = 96;
            tlpBusqueda.Dock = DockStyle.Fill;
            tlpBusqueda.ColumnCount = 6;
            tlpBusqueda.RowCount = 2;
            tlpBusqueda.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66f));
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38f));
            tlpBusqueda.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            tlpBusqueda.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            tlpBusqueda.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));

            lblBuscar.Text = "Artículo:";
            lblBuscar.AutoSizeMode = LabelAutoSizeMode.None;
            lblBuscar.Anchor = AnchorStyles.Left;
            lblBuscar.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblBuscar.Size = new System.Drawing.Size(78, 16);
            txtBuscar.Dock = DockStyle.Fill;
            txtBuscar.Margin = new System.Windows.Forms.Padding(0, 0, 10, 5);
            txtBuscar.MinimumSize = new System.Drawing.Size(0, 20);
            txtBuscar.Properties.NullValuePrompt = "Código de barras, clave o nombre del artículo (Ctrl+B abre el buscador)";
            txtBuscar.Properties.NullValuePromptShowForEmptyValue = true;
            txtBuscar.Properties.ShowNullValuePromptWhenFocused = true;
            btnBuscar.Text = "Buscar";
            btnBuscar.Anchor = AnchorStyles.Left;
            btnBuscar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 5);
            btnBuscar.Size = new System.Drawing.Size(70, 24);

            lblCantidad.Text = "Cantidad:";
            lblCantidad.AutoSizeMode = LabelAutoSizeMode.None;
            lblCantidad.Anchor = AnchorStyles.Left;
            lblCantidad.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblCantidad.Size = new System.Drawing.Size(78, 16);
            spnCantidad.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            spnCantidad.Margin = new System.Windows.Forms.Padding(0, 0, 10, 5);
            spnCantidad.Size = new System.Drawing.Size(90, 20);
            spnCantidad.MaximumSize = new System.Drawing.Size(90, 0);
            spnCantidad.Properties.Increment = 1m;
            spnCantidad.Properties.MinValue = 0.0001m;
            spnCantidad.Properties.MaxValue = 999999m;
            spnCantidad.EditValue = 1m;
            spnCantidad.Properties.MaskSettings.Set("mask", "n4");
            spnCantidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            lblPrecio.Text = "Precio unitario:";
            lblPrecio.AutoSizeMode = LabelAutoSizeMode.None;
            lblPrecio.Anchor = AnchorStyles.Left;
            lblPrecio.Margin = new System.Windows.Forms.Padding(0, 0, 6, 5);
            lblPrecio.Size = new System.Drawing.Size(94, 16);
            spnPrecio.Anchor = AnchorStyles.Left;
            spnPrecio.Margin = new System.Windows.Forms.Padding(0, 0, 10, 5);
            spnPrecio.Size = new System.Drawing.Size(110, 20);
            spnPrecio.Properties.Increment = 0.01m;
            spnPrecio.Properties.MinValue = 0m;
            spnPrecio.Properties.MaxValue = 9999999m;
            spnPrecio.EditValue = 0m;
            spnPrecio.Properties.MaskSettings.Set("mask", "n2");
            spnPrecio.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });

            btnAgregar.Text = "Agregar";
            btnAgregar.Anchor = AnchorStyles.Left;
            btnAgregar.Margin = new System.Windows.Forms.Padding(0, 0, 0, 5);
            btnAgregar.Size = new System.Drawing.Size(80, 24);

            tlpBusqueda.Controls.Add(lblBuscar, 0, 0);
            tlpBusqueda.Controls.Add(txtBuscar, 1, 0);
            tlpBusqueda.SetColumnSpan(txtBuscar, 4);
            tlpBusqueda.Controls.Add(btnBuscar, 5, 0);
            tlpBusqueda.Controls.Add(lblCantidad, 0, 1);
            tlpBusqueda.Controls.Add(spnCantidad, 1, 1);
            tlpBusqueda.Controls.Add(lblPrecio, 2, 1);
            tlpBusqueda.Controls.Add(spnPrecio, 3, 1);
            tlpBusqueda.Controls.Add(btnAgregar, 5, 1);
            grpBusqueda.Controls.Add(tlpBusqueda);

            // gridDetalle
            gridDetalle.Dock = DockStyle.Fill;
            gridDetalle.MainView = viewDetalle;
            viewDetalle.GridControl = gridDetalle;
            viewDetalle.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            viewDetalle.OptionsView.ShowGroupPanel = false;
            viewDetalle.OptionsView.ShowIndicator = true;
            viewDetalle.OptionsView.ColumnAutoWidth = true;
            viewDetalle.CustomDrawEmptyForeground += ViewDetalle_CustomDrawEmptyForeground;
            gridDetalle.ViewCollection.AddRange(new BaseView[] { viewDetalle });
            gridDetalle.MainView = viewDetalle;

            // panelTotales
            panelTotales.Dock = DockStyle.Bottom;
            panelTotales.Height = 40;
            tlpTotales.Dock = DockStyle.Fill;
            tlpTotales.ColumnCount = 3;
            tlpTotales.RowCount = 1;
            tlpTotales.Padding = new System.Windows.Forms.Padding(8, 2, 8, 2);
            tlpTotales.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpTotales.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpTotales.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            tlpTotales.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            lblRenglones.Text = "Sin artículos";
            lblRenglones.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblRenglones.Anchor = AnchorStyles.Left;
            lblRenglones.Margin = new System.Windows.Forms.Padding(0);
            lblTotal.Text = "Total sin impuestos:";
            lblTotal.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblTotal.Anchor = AnchorStyles.Right;
            lblTotal.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            lblTotalVal.Text = "$0.00";
            lblTotalVal.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblTotalVal.Margin = new System.Windows.Forms.Padding(0);
            lblTotalVal.Size = new System.Drawing.Size(170, 28);
            lblTotalVal.AutoSizeMode = LabelAutoSizeMode.None;
            lblTotalVal.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            lblTotalVal.Appearance.TextOptions.VAlignment = VertAlignment.Center;

            tlpTotales.Controls.Add(lblRenglones, 0, 0);
            tlpTotales.Controls.Add(lblTotal, 1, 0);
            tlpTotales.Controls.Add(lblTotalVal, 2, 0);
            panelTotales.Controls.Add(tlpTotales);

            // FrmOrdenCompra
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1100, 630);
            MinimumSize = new System.Drawing.Size(620, 420);
            Controls.Add(gridDetalle);
            Controls.Add(panelTotales);
            Controls.Add(grpBusqueda);
            Controls.Add(grpEncabezado);
            Controls.Add(barDockTop);
            Controls.Add(barDockBottom);
            Controls.Add(barDockLeft);
            Controls.Add(barDockRight);
            Name = "FrmOrdenCompra";
            Text = "Orden de Compra";
            WindowState = FormWindowState.Maximized;
            Load += FrmOrdenCompra_Load;

            ((System.ComponentModel.ISupportInitialize)barManager).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFolio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dtFecha.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueProveedor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtObservaciones.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnCantidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnPrecio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewDetalle).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpEncabezado).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpBusqueda).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelTotales).EndInit();
            grpEncabezado.ResumeLayout(false);
            grpBusqueda.ResumeLayout(false);
            panelTotales.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
