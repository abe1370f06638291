/*
 * Shows a customer's invoices for a period as a tree, with their payments and, optionally, their
 * items. The filter bar's Consultar event, also raised from F5 and from Enter in the search box,
 * runs Consultar. Consultar builds the SQL filter and the tree options, opens a connection, checks
 * the schema and reads the data. It then has FacturasClienteArbol build the node list, flattens it
 * with Tabla and binds it to the TreeList. The TreeList rebuilds the hierarchy from Id and
 * IdPadre. Two flags are shared across the handlers: _yaConsulto chooses the empty-area message,
 * and _vistaGuardada chooses between reapplying the saved layout and best-fitting the columns.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Reportes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Consultas
{
    /// <summary>
    /// Detalle de facturas por cliente: el cliente por delante y debajo sus facturas (folio, tickets, método y forma de pago,
    /// estado, RFC) con sus cantidades, sus abonos y, si se pide, sus artículos.
    /// </summary>
    public class FrmReporteFacturasCliente : XtraForm
    {
        /// <summary>
        /// Filter bar mounted in ConfigurarUi. Its Consultar and Limpiado events are the only way
        /// the query and the reset are triggered.
        /// </summary>
        private FiltroMovimientosBar _filtros;
        /// <summary>
        /// Set to true only after a tree is built and to false in Limpiar.
        /// Arbol_CustomDrawEmptyArea reads it to choose between the "consult" prompt and the "no
        /// results" notice.
        /// </summary>
        private bool _yaConsulto;
        /// <summary>
        /// True after a saved layout is applied on load or saved from the menu, and false after a
        /// restore. After each query it decides between AplicarVistaArbol and BestFitColumns.
        /// </summary>
        private bool _vistaGuardada;

        // Campos que el árbol no debe mostrar (sirven a la lógica: padre, nivel, ids para ubicar el documento).
        private const string ColId = "Id";
        /// <summary>
        /// Tabla writes 0 here for nodes with no parent. Each other row points to the Id of its
        /// parent row.
        /// </summary>
        private const string ColPadre = "IdPadre";
        /// <summary>
        /// Read back by Nivel() so that the cell drawing can tell customer, invoice, payment and
        /// item rows apart.
        /// </summary>
        private const string ColNivel = "Nivel";
        /// <summary>
        /// Arbol_DoubleClick reads this and ColIdComplemento through Entero, where 0 means the row
        /// has no document to open.
        /// </summary>
        private const string ColIdFactura = "IdFactura";
        private const string ColIdComplemento = "IdComplemento";
        private const string ColIdCliente = "IdCliente";

        /// <summary>Abre el informe y arma la barra de filtros (tienda, caja, almacén, fechas).</summary>
        public FrmReporteFacturasCliente()
        {
            // Must run first, because ConfigurarUi uses the tree, the combos and the menu target
            // created here.
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>Monta la barra de filtros, llena los combos y arma el menú con el que se guarda la disposición del árbol.</summary>
        private void ConfigurarUi()
        {
            // Este informe tiene filtro por tienda, por caja y por almacén.
            _filtros = FiltroMovimientosBar.Montar(this);
            // Limits the warehouse list to the warehouses of the chosen stores.
            _filtros.CascadaAlmacenPorTienda = true;
            _filtros.MostrarFiltros(tienda: true, caja: true, almacen: true, cajero: false, vendedor: false);
            // F5 and Enter call _filtros.LanzarConsulta instead of Consultar, so every trigger
            // reaches the same handler.
            _filtros.Consultar += Consultar;
            _filtros.Limpiado += Limpiar;
            // El árbol va con DockStyle.Fill: sin esto, el panel de los botones se le mete por detrás y no se ven.
            arbol.BringToFront();

            // Consultar casts SelectedIndex to FiltroEstadoFiscal and FiltroPagoFactura, so the
            // item order must follow each enum's numbering. Index 0 is the default here and after
            // Limpiar.
            cboEstadoFiscal.Properties.Items.AddRange(FacturasClienteArbol.OpcionesEstado.ToArray());
            cboEstadoFiscal.SelectedIndex = 0;
            cboPago.Properties.Items.AddRange(FacturasClienteArbol.OpcionesPago.ToArray());
            cboPago.SelectedIndex = 0;

            // Menú contextual del árbol: elegir columnas y guardar o restablecer la disposición.
            var menu = new ContextMenuStrip();
            var elegir = new ToolStripMenuItem("Elegir columnas…");
            // Opens the tree's column chooser, where hidden columns can be turned back on.
            elegir.Click += (_, _) => arbol.ColumnsCustomization();
            var guardarVista = new ToolStripMenuItem("Guardar vista (columnas)");
            // Setting the flag makes every later query reapply this layout instead of auto-sizing
            // the columns.
            guardarVista.Click += (_, _) => { ConsultaVistasLayoutHelper.GuardarVistaArbol(this, arbol); _vistaGuardada = true; };
            var restablecer = new ToolStripMenuItem("Restablecer vista");
            restablecer.Click += (_, _) =>
            {
                // After a restore the flag is cleared, and the columns are fitted to their content
                // right away.
                ConsultaVistasLayoutHelper.RestablecerVistaArbol(this, arbol);
                _vistaGuardada = false;
                arbol.BestFitColumns();
            };
            menu.Items.AddRange(new ToolStripItem[] { elegir, new ToolStripSeparator(), guardarVista, restablecer });
            arbol.ContextMenuStrip = menu;
        }

        private void FrmReporteFacturasCliente_Load(object? sender, EventArgs e)
        {
            // Catalogs load on Load, not in the constructor, so they are read only when the form
            // is actually shown.
            _filtros.CargarCatalogos();
            ReporteFiltros.CargarClientes(lkpCliente);
            // Sin tipos de cliente disponibles, el filtro y la columna no se enseñan.
            bool mostrarTipo = TipoClienteReporte.Disponible;
            lblTipoCliente.Visible = mostrarTipo;
            cboTipoCliente.Visible = mostrarTipo;
            colTipoCliente.Visible = mostrarTipo;
            // The combo is filled only when customer types exist. Otherwise it stays empty, which
            // is why Limpiar checks Items.Count before setting SelectedIndex.
            if (mostrarTipo) TipoClienteReporte.CargarCombo(cboTipoCliente);

            // The return value records whether a saved layout existed. It is applied before any
            // data is bound.
            _vistaGuardada = ConsultaVistasLayoutHelper.AplicarVistaArbol(this, arbol);
        }

        private void FrmReporteFacturasCliente_KeyDown(object? sender, KeyEventArgs e)
        {
            // KeyPreview is on, so F5 reaches the form even while a child editor has focus.
            if (e.KeyCode != Keys.F5) return;
            e.Handled = true;
            _filtros.LanzarConsulta();
        }

        private void TxtBuscar_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            // SuppressKeyPress stops the Enter from also being processed by the text editor.
            e.SuppressKeyPress = true;
            _filtros.LanzarConsulta();
        }

        /// <summary>Reinicia los filtros y vacía el árbol.</summary>
        private void Limpiar()
        {
            // Runs from the filter bar's Limpiado event. It returns each local filter to its
            // default and leaves the bar's own fields to the bar.
            lkpCliente.EditValue = null;
            if (cboTipoCliente.Properties.Items.Count > 0) cboTipoCliente.SelectedIndex = 0;
            cboEstadoFiscal.SelectedIndex = 0;
            cboPago.SelectedIndex = 0;
            chkCorte.Checked = false;
            chkPorArticulo.Checked = false;
            txtBuscar.EditValue = null;
            // With no nodes and _yaConsulto false, the empty area shows the initial prompt again.
            arbol.DataSource = null;
            _yaConsulto = false;
            lblResumen.Text = "Elija el periodo y presione Consultar (F5).";
        }

        /// <summary>Lee las facturas, los abonos y los artículos del periodo y arma el árbol.</summary>
        private void Consultar()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                var filtro = new FacturasClienteSql.Filtro
                {
                    Desde = _filtros.FechaDesde, Hasta = _filtros.FechaHasta,
                    IdCliente = ReporteFiltros.ClienteSeleccionado(lkpCliente),
                    Tiendas = _filtros.TiendasSeleccionadas(),
                    Cajas = _filtros.CajasSeleccionadas(),
                    Almacenes = _filtros.AlmacenesSeleccionados(),
                    TipoCliente = cboTipoCliente.Visible ? TipoClienteReporte.Seleccionado(cboTipoCliente) : null,
                    Buscar = txtBuscar.Text,
                    IncluirArticulos = chkPorArticulo.Checked,
                    // El dueño solo ve las facturas de ventas de sus tiendas.
                    Candado = columna => ReporteFiltros.CandadoFranquicia(columna)
                };

                var opciones = new OpcionesFacturasCliente
                {
                    Estado = (FiltroEstadoFiscal)Math.Max(0, cboEstadoFiscal.SelectedIndex),
                    Pago = (FiltroPagoFactura)Math.Max(0, cboPago.SelectedIndex),
                    Corte = chkCorte.Checked ? _filtros.FechaHasta : null
                };

                FacturasClienteSql.Esquema esquema;
                FacturasClienteSql.Lectura lectura;
                // The connection is disposed when this block ends. The tree is then built only
                // from the in-memory Lectura.
                using (var conn = SqlConnectionFactory.OpenNew(nameof(Consultar)))
                {
                    // With no invoice table the method returns early. _yaConsulto keeps its
                    // previous value, and the finally block still restores the cursor.
                    esquema = FacturasClienteSql.Detectar(conn, null);
                    if (!esquema.Facturas)
                    {
                        arbol.DataSource = null;
                        lblResumen.Text = "Esta base no tiene facturas (dbo.Facturas): no hay nada que listar.";
                        return;
                    }
                    lectura = FacturasClienteSql.Leer(conn, null, esquema, filtro, 120);
                }

                // Items reach the builder only when the checkbox is ticked. Otherwise null is
                // passed and no item nodes are built.
                var arbolFacturas = FacturasClienteArbol.Construir(lectura.Facturas, lectura.Abonos, opciones,
                    chkPorArticulo.Checked ? lectura.Articulos : null);
                _yaConsulto = true;

                // Item columns are shown or hidden on every query, so they match the checkbox used
                // for this read.
                MostrarColumnasDeArticulo(chkPorArticulo.Checked);
                // BeginUpdate and EndUpdate sit in try/finally, so the tree redraws once and is
                // never left locked if binding throws.
                arbol.BeginUpdate();
                try
                {
                    arbol.DataSource = Tabla(arbolFacturas.Nodos);
                    // Con un solo cliente basta abrirlo; con varios, se empieza por los encabezados.
                    if (arbolFacturas.Clientes == 1) arbol.ExpandAll(); else arbol.CollapseAll();
                    // The saved layout is reapplied after binding, because a new data source can
                    // otherwise change the columns.
                    if (_vistaGuardada) ConsultaVistasLayoutHelper.AplicarVistaArbol(this, arbol);
                    else arbol.BestFitColumns();
                }
                finally
                {
                    arbol.EndUpdate();
                }

                lblResumen.Text = Resumen(arbolFacturas, opciones, lectura, esquema, filtro);
            }
            catch (Exception ex)
            {
                // Any failure in filtering, reading or building is logged. The tree is then
                // emptied and the message goes to the summary bar.
                ErroresUi.Registrar("FrmReporteFacturasCliente.Consultar", ex);
                arbol.DataSource = null;
                lblResumen.Text = "No se pudo consultar: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Lo que dice la barra de abajo: el resumen del árbol y los avisos de la consulta.</summary>
        private static string Resumen(ResultadoFacturasCliente arbol, OpcionesFacturasCliente opciones,
            FacturasClienteSql.Lectura lectura, FacturasClienteSql.Esquema esquema, FacturasClienteSql.Filtro filtro)
        {
            // Starts from the tree's own summary and appends each notice separated by three
            // spaces. Example: SinTicket 1234 adds "1,234 factura(s) sin ticket…" under a culture
            // that uses a comma as thousands separator.
            string r = FacturasClienteArbol.Resumen(arbol, opciones.Corte);
            if (lectura.SinTicket > 0)
                r += $"   {lectura.SinTicket:#,##0} factura(s) sin ticket (directas) no se pueden ubicar por tienda, caja ni almacén y quedaron fuera.";
            // A store, cash-register or warehouse filter needs the link to the ticket's store.
            // Without it, this notice explains the empty result.
            if (filtro.PorUbicacion && !esquema.PuedeTienda)
                r += "   Esta base no liga las facturas con la tienda de su ticket: el filtro de ubicación no deja pasar ninguna.";
            if (ReporteFiltros.HayCandadoDeFranquicia())
                r += "   (Solo las facturas de ventas de sus tiendas.)";
            if (arbol.Articulos > 0)
                r += $"   {arbol.Articulos:#,##0} renglón(es) de artículo.";
            if (!string.IsNullOrEmpty(lectura.AvisoArticulos)) r += "   " + lectura.AvisoArticulos;
            return r;
        }

        /// <summary>Los nodos, por plano: la tabla enlazada al <c>TreeList</c> entiende padre/hijo sola.</summary>
        private static DataTable Tabla(IReadOnlyList<NodoFacturas> nodos)
        {
            // Rows.Add below assigns values by position, so the column order here must match its
            // argument order exactly.
            var tabla = new DataTable("FacturasCliente");
            tabla.Columns.Add(ColId, typeof(int));
            tabla.Columns.Add(ColPadre, typeof(int));
            tabla.Columns.Add(ColNivel, typeof(int));
            tabla.Columns.Add("Concepto", typeof(string));
            tabla.Columns.Add("Tipo", typeof(string));
            tabla.Columns.Add("Rfc", typeof(string));
            tabla.Columns.Add("Fecha", typeof(DateTime));
            tabla.Columns.Add("Tickets", typeof(string));
            tabla.Columns.Add("Tienda", typeof(string));
            tabla.Columns.Add("Metodo", typeof(string));
            tabla.Columns.Add("Forma", typeof(string));
            tabla.Columns.Add("Parcialidad", typeof(int));
            tabla.Columns.Add("Referencia", typeof(string));
            tabla.Columns.Add("Estado", typeof(string));
            tabla.Columns.Add("TipoCliente", typeof(string));
            tabla.Columns.Add("Documentos", typeof(int));
            // Ten decimal columns: six invoice amounts followed by four item amounts, in the same
            // order as the values passed to Rows.Add.
            foreach (var c in new[] { "Total", "Cancelado", "Pagado", "NotasCredito", "Saldo", "AFavor",
                "Cantidad", "Precio", "Descuento", "Importe" })
                tabla.Columns.Add(c, typeof(decimal));
            tabla.Columns.Add("Uuid", typeof(string));
            tabla.Columns.Add(ColIdCliente, typeof(int));
            tabla.Columns.Add(ColIdFactura, typeof(int));
            tabla.Columns.Add(ColIdComplemento, typeof(int));

            // BeginLoadData suspends notifications and constraint checks until EndLoadData, which
            // keeps bulk loading cheap.
            tabla.BeginLoadData();
            foreach (NodoFacturas n in nodos)
                tabla.Rows.Add(
                    checked((int)n.Id), n.IdPadre.HasValue ? checked((int)n.IdPadre.Value) : 0, (int)n.Nivel,
                    n.Concepto, n.Tipo, n.Rfc, n.Fecha.HasValue ? n.Fecha.Value : (object)DBNull.Value,
                    n.Tickets, n.Tienda, n.Metodo, n.Forma,
                    n.Parcialidad.HasValue ? n.Parcialidad.Value : (object)DBNull.Value, n.Referencia, n.Estado, n.TipoCliente,
                    n.Nivel == NivelFacturas.Cliente ? n.Documentos : (object)DBNull.Value,
                    n.Total, n.Cancelado, n.Pagado, n.NotasCredito, n.Saldo, n.AFavor,
                    n.Cantidad, n.Precio, n.Descuento, n.Importe,
                    n.Uuid, n.IdCliente, n.IdFactura, n.IdComplemento);
            tabla.EndLoadData();
            return tabla;
        }

        /// <summary>Deja en blanco los montos en cero que no aplican.</summary>
        private void Arbol_CustomDrawNodeCell(object? sender, CustomDrawNodeCellEventArgs e)
        {
            // The event can fire without a column or node, and there is nothing to blank then.
            if (e.Column == null || e.Node == null) return;
            string campo = e.Column.FieldName;
            // Item columns are blanked whenever they are zero, at any level.
            if (campo == "Cantidad" || campo == "Precio" || campo == "Descuento" || campo == "Importe")
            {
                // Las columnas de artículo en cero se dejan en blanco.
                if (e.Node.GetValue(e.Column) is decimal cantidad && cantidad == 0) e.CellText = string.Empty;
                return;
            }
            // Columns that are not amounts are always drawn as they are.
            if (campo != "Total" && campo != "Cancelado" && campo != "Pagado" && campo != "NotasCredito" && campo != "Saldo" && campo != "AFavor")
                return;
            // Non-zero amounts are always drawn. Past this point the value is zero or not a
            // decimal.
            if (e.Node.GetValue(e.Column) is decimal monto && monto != 0) return;

            NivelFacturas nivel = Nivel(e.Node);
            // En abonos y artículos ningún monto en cero se muestra; en cliente y factura solo el total y el saldo.
            bool sinAbono = nivel == NivelFacturas.Abono || nivel == NivelFacturas.Articulo;
            // Example: an invoice with Pagado 0 shows an empty cell, while Total 0 still shows
            // "$0.00". A payment row with Total 0 shows an empty cell.
            if (sinAbono || (campo != "Total" && campo != "Saldo")) e.CellText = string.Empty;
        }

        /// <summary>Muestra todas las columnas de artículo o las esconde de un golpe.</summary>
        private void MostrarColumnasDeArticulo(bool mostrar)
        {
            // These four columns are added in InitializeComponent without Visible, so they stay
            // hidden until a query with items turns them on.
            foreach (var c in new[] { colCantidad, colPrecio, colDescuentoArt, colImporte })
                c.Visible = mostrar;
        }

        /// <summary>Pinta en el hueco del árbol la orden de consultar o el aviso de que no hubo resultados.</summary>
        private void Arbol_CustomDrawEmptyArea(object? sender, CustomDrawEmptyAreaEventArgs e)
        {
            // The message is drawn only when the tree has no root nodes.
            if (arbol.Nodes.Count > 0) return;
            string mensaje = _yaConsulto
                ? "No hay facturas con esos filtros. Revise el periodo, el estado y el pago elegidos."
                : "Elija el periodo y los filtros, y presione Consultar (F5).";
            using var formato = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The box is inset 16 px on each side and 24 px from the top, with a fixed height of
            // 64 px. Math.Max keeps the width at 0 when the area is narrower than 32 px; a width
            // of 20 gives 0.
            var caja = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
            e.Cache.DrawString(mensaje, arbol.Font, SystemBrushes.GrayText, caja, formato);
            // Handled stops the tree from painting its default empty area over the message.
            e.Handled = true;
        }

        /// <summary>Nivel del nodo; cliente si no lo trae.</summary>
        private static NivelFacturas Nivel(TreeListNode nodo) =>
            nodo.GetValue(ColNivel) is int n ? (NivelFacturas)n : NivelFacturas.Cliente;

        /// <summary>Un <c>int</c> guardado en la tabla; <c>0</c> si no lo hay.</summary>
        private static int Entero(TreeListNode nodo, string campo) =>
            nodo.GetValue(campo) is int n ? n : 0;

        /// <summary>Doble clic en una factura o un complemento: abre el documento.</summary>
        private void Arbol_DoubleClick(object? sender, EventArgs e)
        {
            // Hit-tests the current mouse position and falls back to the focused node when the
            // double click is not over a node.
            TreeListNode? nodo = arbol.CalcHitInfo(arbol.PointToClient(Control.MousePosition)).Node ?? arbol.FocusedNode;
            if (nodo == null) return;
            int idFactura = Entero(nodo, ColIdFactura);
            int idComplemento = Entero(nodo, ColIdComplemento);
            try
            {
                // The invoice id wins over the complement id. Rows with neither, such as customers
                // or items, do nothing.
                if (idFactura > 0) GridDobleClic.AbrirFactura(this, idFactura);
                else if (idComplemento > 0) GridDobleClic.AbrirComplemento(this, idComplemento);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmReporteFacturasCliente.DobleClic", ex);
                XtraMessageBox.Show("No se pudo abrir el documento:\n" + ex.Message, Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        private void BtnExpandir_Click(object sender, EventArgs e) => arbol.ExpandAll();

        private void BtnContraer_Click(object sender, EventArgs e) => arbol.CollapseAll();

        private void BtnExcel_Click(object sender, EventArgs e)
        {
            if (arbol.Nodes.Count == 0) { XtraMessageBox.Show("No hay datos que exportar: consulte primero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A null path ends without exporting.
            string? path = PdfExportHelper.ResolverRutaExport("Excel|*.xlsx", "DetalleFacturasCliente.xlsx");
            if (path == null) return;
            try { arbol.ExportToXlsx(path); }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo exportar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnVistaPrevia_Click(object sender, EventArgs e)
        {
            if (arbol.Nodes.Count == 0) { XtraMessageBox.Show("No hay datos que imprimir: consulte primero.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // OptionsPrint.PrintAllNodes is set, so collapsed branches are printed as well.
            try { arbol.ShowRibbonPrintPreview(); }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo abrir la vista previa: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Columnas fijas (concepto, fechas, estado…) + columnas por artículo (colCantidad, colPrecio, colDescuentoArt, colImporte).
        private DevExpress.XtraTreeList.TreeList arbol;
        private TreeListColumn colConcepto;
        private TreeListColumn colTipo;
        private TreeListColumn colRfc;
        private TreeListColumn colFecha;
        private TreeListColumn colTickets;
        private TreeListColumn colTienda, colMetodo, colForma, colParcialidad, colReferencia, colEstado, colTipoCliente;
        private TreeListColumn colDocumentos;
        private TreeListColumn colTotal, colCancelado, colPagado, colNotas, colSaldo, colAFavor;
        private TreeListColumn colUuid;
        private FlowLayoutPanel flujoFiltros;
        private LabelControl lblCliente;
        private LookUpEdit lkpCliente;
        private LabelControl lblTipoCliente;
        private ComboBoxEdit cboTipoCliente;
        private LabelControl lblEstadoFiscal;
        private ComboBoxEdit cboEstadoFiscal;
        private LabelControl lblPago;
        private ComboBoxEdit cboPago;
        private CheckEdit chkCorte;
        private CheckEdit chkPorArticulo;
        private TreeListColumn colCantidad, colPrecio, colDescuentoArt, colImporte;
        private LabelControl lblBuscar;
        private TextEdit txtBuscar;
        private SimpleButton btnExpandir, btnContraer, btnExcel, btnVistaPrevia;
        private LabelControl lblResumen;
        private System.ComponentModel.IContainer? components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each column's FieldName matches a column created in Tabla. KeyFieldName and
        /// ParentFieldName let the TreeList rebuild the hierarchy from the flat table, and
        /// PopulateServiceColumns false keeps the id, parent and level fields out of the tree's
        /// columns. The form's KeyPreview is what lets F5 work from any control. The filter panel
        /// docks Top and the summary label Bottom, and the tree fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            arbol = new DevExpress.XtraTreeList.TreeList();
            colConcepto = new TreeListColumn();
            colTipo = new TreeListColumn();
            colRfc = new TreeListColumn();
            colFecha = new TreeListColumn();
            colTickets = new TreeListColumn();
            colTienda = new TreeListColumn();
            colMetodo = new TreeListColumn();
            colForma = new TreeListColumn();
            colParcialidad = new TreeListColumn();
            colReferencia = new TreeListColumn();
            colEstado = new TreeListColumn();
            colTipoCliente = new TreeListColumn();
            colDocumentos = new TreeListColumn();
            colTotal = new TreeListColumn();
            colCancelado = new TreeListColumn();
            colPagado = new TreeListColumn();
            colNotas = new TreeListColumn();
            colSaldo = new TreeListColumn();
            colAFavor = new TreeListColumn();
            colUuid = new TreeListColumn();
            colCantidad = new TreeListColumn();
            colPrecio = new TreeListColumn();
            colDescuentoArt = new TreeListColumn();
            colImporte = new TreeListColumn();
            flujoFiltros = new FlowLayoutPanel();
            lblCliente = new LabelControl();
            lkpCliente = new LookUpEdit();
            lblTipoCliente = new LabelControl();
            cboTipoCliente = new ComboBoxEdit();
            lblEstadoFiscal = new LabelControl();
            cboEstadoFiscal = new ComboBoxEdit();
            lblPago = new LabelControl();
            cboPago = new ComboBoxEdit();
            chkCorte = new CheckEdit();
            chkPorArticulo = new CheckEdit();
            lblBuscar = new LabelControl();
            txtBuscar = new TextEdit();
            btnExpandir = new SimpleButton();
            btnContraer = new SimpleButton();
            btnExcel = new SimpleButton();
            btnVistaPrevia = new SimpleButton();
            lblResumen = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)arbol).BeginInit();
            flujoFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboTipoCliente.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboEstadoFiscal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkCorte.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkPorArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).BeginInit();
            SuspendLayout();
            arbol.Columns.AddRange(new[] { colConcepto, colTipo, colRfc, colFecha, colTickets, colTienda, colMetodo, colForma, colParcialidad, colReferencia, colEstado, colTipoCliente, colDocumentos, colTotal, colCancelado, colPagado, colNotas, colSaldo, colAFavor, colUuid, colCantidad, colPrecio, colDescuentoArt, colImporte });
            arbol.Dock = DockStyle.Fill;
            arbol.KeyFieldName = ColId;
            arbol.Location = new System.Drawing.Point(0, 64);
            arbol.Name = "arbol";
            arbol.OptionsBehavior.Editable = false;
            arbol.OptionsBehavior.PopulateServiceColumns = false;
            arbol.OptionsFind.AllowFindPanel = true;
            arbol.OptionsPrint.PrintAllNodes = true;
            arbol.OptionsView.AutoWidth = false;
            arbol.OptionsView.ShowIndicator = false;
            arbol.OptionsView.ShowSummaryFooter = true;
            arbol.ParentFieldName = ColPadre;
            arbol.Size = new System.Drawing.Size(1280, 610);
            arbol.TabIndex = 1;
            arbol.CustomDrawNodeCell += Arbol_CustomDrawNodeCell;
            arbol.CustomDrawEmptyArea += Arbol_CustomDrawEmptyArea;
            arbol.DoubleClick += Arbol_DoubleClick;
            // colConcepto
            colConcepto.Caption = "Cliente / documento";
            colConcepto.FieldName = "Concepto";
            colConcepto.Name = "colConcepto";
            colConcepto.Visible = true;
            colConcepto.VisibleIndex = 0;
            colConcepto.Width = 250;
            // colTipo
            colTipo.Caption = "Tipo";
            colTipo.FieldName = "Tipo";
            colTipo.Name = "colTipo";
            colTipo.Visible = true;
            colTipo.VisibleIndex = 1;
            colTipo.Width = 150;
            // colRfc
            colRfc.Caption = "RFC";
            colRfc.FieldName = "Rfc";
            colRfc.Name = "colRfc";
            colRfc.Visible = true;
            colRfc.VisibleIndex = 2;
            colRfc.Width = 110;
            // colFecha
            colFecha.Caption = "Fecha";
            colFecha.FieldName = "Fecha";
            colFecha.Format.FormatString = "dd/MM/yyyy";
            colFecha.Format.FormatType = FormatType.DateTime;
            colFecha.Name = "colFecha";
            colFecha.Visible = true;
            colFecha.VisibleIndex = 3;
            colFecha.Width = 80;
            // colTickets
            colTickets.Caption = "Ticket";
            colTickets.FieldName = "Tickets";
            colTickets.Name = "colTickets";
            colTickets.Visible = true;
            colTickets.VisibleIndex = 4;
            colTickets.Width = 160;
            // colTienda
            colTienda.Caption = "Tienda (del ticket)";
            colTienda.FieldName = "Tienda";
            colTienda.Name = "colTienda";
            colTienda.Visible = true;
            colTienda.VisibleIndex = 5;
            colTienda.Width = 120;
            // colMetodo
            colMetodo.Caption = "Método";
            colMetodo.FieldName = "Metodo";
            colMetodo.Name = "colMetodo";
            colMetodo.Visible = true;
            colMetodo.VisibleIndex = 6;
            colMetodo.Width = 55;
            // colForma
            colForma.Caption = "Forma de pago";
            colForma.FieldName = "Forma";
            colForma.Name = "colForma";
            colForma.Visible = true;
            colForma.VisibleIndex = 7;
            colForma.Width = 170;
            // colParcialidad
            colParcialidad.Caption = "Parcialidad";
            colParcialidad.FieldName = "Parcialidad";
            colParcialidad.Name = "colParcialidad";
            colParcialidad.Visible = true;
            colParcialidad.VisibleIndex = 8;
            colParcialidad.Width = 70;
            // colReferencia
            colReferencia.Caption = "Referencia del pago";
            colReferencia.FieldName = "Referencia";
            colReferencia.Name = "colReferencia";
            colReferencia.Visible = true;
            colReferencia.VisibleIndex = 9;
            colReferencia.Width = 110;
            // colEstado
            colEstado.Caption = "Estado";
            colEstado.FieldName = "Estado";
            colEstado.Name = "colEstado";
            colEstado.Visible = true;
            colEstado.VisibleIndex = 10;
            colEstado.Width = 230;
            // colTipoCliente
            colTipoCliente.Caption = "Tipo de cliente";
            colTipoCliente.FieldName = "TipoCliente";
            colTipoCliente.Name = "colTipoCliente";
            colTipoCliente.Visible = true;
            colTipoCliente.VisibleIndex = 11;
            colTipoCliente.Width = 110;
            // colDocumentos
            colDocumentos.Caption = "Facturas";
            colDocumentos.FieldName = "Documentos";
            colDocumentos.Format.FormatString = "#,##0";
            colDocumentos.Format.FormatType = FormatType.Numeric;
            colDocumentos.Name = "colDocumentos";
            colDocumentos.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
            colDocumentos.SummaryFooterStrFormat = "{0:#,##0}";
            colDocumentos.Visible = true;
            colDocumentos.VisibleIndex = 12;
            colDocumentos.Width = 60;
            // colTotal
            colTotal.Caption = "Total";
            colTotal.FieldName = "Total";
            colTotal.Format.FormatString = "$#,##0.00";
            colTotal.Format.FormatType = FormatType.Numeric;
            colTotal.Name = "colTotal";
            colTotal.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
            colTotal.SummaryFooterStrFormat = "{0:$#,##0.00}";
            colTotal.Visible = true;
            colTotal.VisibleIndex = 13;
            colTotal.Width = 100;
            // colCancelado
            colCancelado.Caption = "Cancelado";
            colCancelado.FieldName = "Cancelado";
            colCancelado.Format.FormatString = "$#,##0.00";
            colCancelado.Format.FormatType = FormatType.Numeric;
            colCancelado.Name = "colCancelado";
            colCancelado.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
            colCancelado.SummaryFooterStrFormat = "{0:$#,##0.00}";
            colCancelado.Visible = true;
            colCancelado.VisibleIndex = 14;
            colCancelado.Width = 95;
            // colPagado
            colPagado.Caption = "Pagado";
            colPagado.FieldName = "Pagado";
            colPagado.Format.FormatString = "$#,##0.00";
            colPagado.Format.FormatType = FormatType.Numeric;
            colPagado.Name = "colPagado";
            colPagado.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
            colPagado.SummaryFooterStrFormat = "{0:$#,##0.00}";
            colPagado.Visible = true;
            colPagado.VisibleIndex = 15;
            colPagado.Width = 100;
            // colNotas
            colNotas.Caption = "Notas de crédito";
            colNotas.FieldName = "NotasCredito";
            colNotas.Format.FormatString = "$#,##0.00";
            colNotas.Format.FormatType = FormatType.Numeric;
            colNotas.Name = "colNotas";
            colNotas.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
            colNotas.SummaryFooterStrFormat = "{0:$#,##0.00}";
            colNotas.Visible = true;
            colNotas.VisibleIndex = 16;
            colNotas.Width = 100;
            // colSaldo
            colSaldo.Caption = "Saldo";
            colSaldo.FieldName = "Saldo";
            colSaldo.Format.FormatString = "$#,##0.00";
            colSaldo.Format.FormatType = FormatType.Numeric;
            colSaldo.Name = "colSaldo";
            colSaldo.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
            colSaldo.SummaryFooterStrFormat = "{0:$#,##0.00}";
            colSaldo.Visible = true;
            colSaldo.VisibleIndex = 17;
            colSaldo.Width = 100;
            // colAFavor
            colAFavor.Caption = "A favor";
            colAFavor.FieldName = "AFavor";
            colAFavor.Format.FormatString = "$#,##0.00";
            colAFavor.Format.FormatType = FormatType.Numeric;
            colAFavor.Name = "colAFavor";
            colAFavor.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
            colAFavor.SummaryFooterStrFormat = "{0:$#,##0.00}";
            colAFavor.Visible = true;
            colAFavor.VisibleIndex = 18;
            colAFavor.Width = 90;
            // colUuid
            colUuid.Caption = "Folio fiscal (UUID)";
            colUuid.FieldName = "Uuid";
            colUuid.Name = "colUuid";
            colUuid.Visible = true;
            colUuid.VisibleIndex = 19;
            colUuid.Width = 240;
            // Por artículo: siempre al final.
            colCantidad.Caption = "Cantidad";
            colCantidad.FieldName = "Cantidad";
            colCantidad.Format.FormatString = "#,##0.####";
            colCantidad.Format.FormatType = FormatType.Numeric;
            colCantidad.Name = "colCantidad";
            colCantidad.OptionsColumn.AllowEdit = false;
            colCantidad.ToolTip = "Las piezas que la factura ampara de ese artículo, sumadas de todos sus tickets.";
            colCantidad.Width = 80;
            colPrecio.Caption = "Precio";
            colPrecio.FieldName = "Precio";
            colPrecio.Name = "colPrecio";
            colPrecio.OptionsColumn.AllowEdit = false;
            colPrecio.ToolTip = "El precio unitario con que se vendió. El mismo artículo a dos precios son dos renglones.";
            colPrecio.Width = 90;
            colDescuentoArt.Caption = "Descuento";
            colDescuentoArt.FieldName = "Descuento";
            colDescuentoArt.Name = "colDescuentoArt";
            colDescuentoArt.OptionsColumn.AllowEdit = false;
            colDescuentoArt.ToolTip = "Lo que se rebajó en esos renglones.";
            colDescuentoArt.Width = 90;
            colImporte.Caption = "Importe";
            colImporte.FieldName = "Importe";
            colImporte.Name = "colImporte";
            colImporte.OptionsColumn.AllowEdit = false;
            colImporte.ToolTip = "Lo que costaron esos renglones en el ticket. NO entra en el cuadre de la factura (Total = Cancelado + Pagado + Notas + Saldo − A favor): el total de la factura ya es su importe.";
            colImporte.Width = 95;
            // flujoFiltros
            flujoFiltros.AutoSize = true;
            flujoFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flujoFiltros.Controls.Add(lblCliente);
            flujoFiltros.Controls.Add(lkpCliente);
            flujoFiltros.Controls.Add(lblTipoCliente);
            flujoFiltros.Controls.Add(cboTipoCliente);
            flujoFiltros.Controls.Add(lblEstadoFiscal);
            flujoFiltros.Controls.Add(cboEstadoFiscal);
            flujoFiltros.Controls.Add(lblPago);
            flujoFiltros.Controls.Add(cboPago);
            flujoFiltros.Controls.Add(chkCorte);
            flujoFiltros.Controls.Add(chkPorArticulo);
            flujoFiltros.Controls.Add(lblBuscar);
            flujoFiltros.Controls.Add(txtBuscar);
            flujoFiltros.Controls.Add(btnExpandir);
            flujoFiltros.Controls.Add(btnContraer);
            flujoFiltros.Controls.Add(btnExcel);
            flujoFiltros.Controls.Add(btnVistaPrevia);
            flujoFiltros.Dock = DockStyle.Top;
            flujoFiltros.Location = new System.Drawing.Point(0, 0);
            flujoFiltros.Name = "flujoFiltros";
            flujoFiltros.Padding = new Padding(5, 4, 5, 4);
            flujoFiltros.Size = new System.Drawing.Size(1280, 64);
            flujoFiltros.TabIndex = 0;
            // lblCliente
            lblCliente.Margin = new Padding(3, 9, 3, 3);
            lblCliente.Name = "lblCliente";
            lblCliente.Size = new System.Drawing.Size(37, 13);
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente:";
            // lkpCliente
            lkpCliente.Margin = new Padding(3, 5, 3, 3);
            lkpCliente.Name = "lkpCliente";
            lkpCliente.Properties.NullText = "(Todos los clientes)";
            lkpCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCliente.Size = new System.Drawing.Size(240, 20);
            lkpCliente.TabIndex = 1;
            // lblTipoCliente
            lblTipoCliente.Margin = new Padding(9, 9, 3, 3);
            lblTipoCliente.Name = "lblTipoCliente";
            lblTipoCliente.Size = new System.Drawing.Size(73, 13);
            lblTipoCliente.TabIndex = 2;
            lblTipoCliente.Text = "Tipo de cliente:";
            // cboTipoCliente
            cboTipoCliente.Margin = new Padding(3, 5, 3, 3);
            cboTipoCliente.Name = "cboTipoCliente";
            cboTipoCliente.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboTipoCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboTipoCliente.Size = new System.Drawing.Size(150, 20);
            cboTipoCliente.TabIndex = 3;
            // lblEstadoFiscal
            lblEstadoFiscal.Margin = new Padding(9, 9, 3, 3);
            lblEstadoFiscal.Name = "lblEstadoFiscal";
            lblEstadoFiscal.Size = new System.Drawing.Size(36, 13);
            lblEstadoFiscal.TabIndex = 4;
            lblEstadoFiscal.Text = "Estado:";
            // cboEstadoFiscal
            cboEstadoFiscal.Margin = new Padding(3, 5, 3, 3);
            cboEstadoFiscal.Name = "cboEstadoFiscal";
            cboEstadoFiscal.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboEstadoFiscal.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboEstadoFiscal.Size = new System.Drawing.Size(210, 20);
            cboEstadoFiscal.TabIndex = 5;
            // lblPago
            lblPago.Margin = new Padding(9, 9, 3, 3);
            lblPago.Name = "lblPago";
            lblPago.Size = new System.Drawing.Size(27, 13);
            lblPago.TabIndex = 6;
            lblPago.Text = "Pago:";
            // cboPago
            cboPago.Margin = new Padding(3, 5, 3, 3);
            cboPago.Name = "cboPago";
            cboPago.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboPago.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboPago.Size = new System.Drawing.Size(150, 20);
            cboPago.TabIndex = 7;
            // chkCorte
            chkCorte.Margin = new Padding(9, 5, 3, 3);
            chkCorte.Name = "chkCorte";
            chkCorte.Properties.Caption = "Saldo a la fecha final";
            chkCorte.Size = new System.Drawing.Size(150, 20);
            chkCorte.TabIndex = 8;
            chkCorte.ToolTip = "Con la casilla, el saldo es el que había al terminar el día de «Hasta»: no cuentan los pagos ni las notas de crédito posteriores, y una factura cancelada después se lee vigente. Sin ella, el saldo es el de hoy.";
            // chkPorArticulo
            chkPorArticulo.Margin = new Padding(9, 5, 3, 3);
            chkPorArticulo.Name = "chkPorArticulo";
            chkPorArticulo.Properties.Caption = "Incluir por artículo";
            chkPorArticulo.Size = new System.Drawing.Size(140, 20);
            chkPorArticulo.TabIndex = 9;
            chkPorArticulo.ToolTip = "Cuelga de cada factura un nodo «Artículos» con lo que ampara, sumado por artículo y por precio (una factura de varios tickets los junta). Es una consulta más sobre el detalle de todos los tickets del periodo, así que se pide cuando hace falta.";
            // lblBuscar
            lblBuscar.Margin = new Padding(9, 9, 3, 3);
            lblBuscar.Name = "lblBuscar";
            lblBuscar.Size = new System.Drawing.Size(37, 13);
            lblBuscar.TabIndex = 9;
            lblBuscar.Text = "Buscar:";
            // txtBuscar
            txtBuscar.Margin = new Padding(3, 5, 3, 3);
            txtBuscar.Name = "txtBuscar";
            txtBuscar.Properties.NullValuePrompt = "folio, ticket, UUID o RFC";
            txtBuscar.Size = new System.Drawing.Size(200, 20);
            txtBuscar.TabIndex = 10;
            txtBuscar.ToolTip = "Encuentra la factura por su folio, por el folio de un ticket que ampara (T01…), por su UUID o el de uno de sus complementos o notas de crédito, o por el RFC del cliente. Enter consulta.";
            txtBuscar.KeyDown += TxtBuscar_KeyDown;
            // btnExpandir
            btnExpandir.Margin = new Padding(9, 3, 3, 3);
            btnExpandir.Name = "btnExpandir";
            btnExpandir.Size = new System.Drawing.Size(90, 26);
            btnExpandir.TabIndex = 11;
            btnExpandir.Text = "Expandir";
            btnExpandir.Click += BtnExpandir_Click;
            // btnContraer
            btnContraer.Name = "btnContraer";
            btnContraer.Size = new System.Drawing.Size(90, 26);
            btnContraer.TabIndex = 12;
            btnContraer.Text = "Contraer";
            btnContraer.Click += BtnContraer_Click;
            // btnExcel
            btnExcel.Name = "btnExcel";
            btnExcel.Size = new System.Drawing.Size(90, 26);
            btnExcel.TabIndex = 13;
            btnExcel.Text = "Excel";
            btnExcel.Click += BtnExcel_Click;
            // btnVistaPrevia
            btnVistaPrevia.Name = "btnVistaPrevia";
            btnVistaPrevia.Size = new System.Drawing.Size(100, 26);
            btnVistaPrevia.TabIndex = 14;
            btnVistaPrevia.Text = "Vista previa";
            btnVistaPrevia.Click += BtnVistaPrevia_Click;
            // lblResumen
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResumen.Dock = DockStyle.Bottom;
            lblResumen.Location = new System.Drawing.Point(0, 674);
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new Padding(8, 4, 8, 4);
            lblResumen.Size = new System.Drawing.Size(1280, 36);
            lblResumen.TabIndex = 2;
            lblResumen.Text = "Elija el periodo y presione Consultar (F5).";
            // FrmReporteFacturasCliente
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1280, 710);
            Controls.Add(arbol);
            Controls.Add(lblResumen);
            Controls.Add(flujoFiltros);
            KeyPreview = true;
            Name = "FrmReporteFacturasCliente";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Detalle de facturas por cliente";
            WindowState = FormWindowState.Maximized;
            Load += FrmReporteFacturasCliente_Load;
            KeyDown += FrmReporteFacturasCliente_KeyDown;
            ((System.ComponentModel.ISupportInitialize)arbol).EndInit();
            flujoFiltros.ResumeLayout(false);
            flujoFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboTipoCliente.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboEstadoFiscal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkCorte.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkPorArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtBuscar.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
