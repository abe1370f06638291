/*
 * Queries loyalty-point movements for the chosen period and filters, and shows them as a customer
 * → ticket → article tree in a DevExpress TreeList. The bar's Consultar event (button or F5) runs
 * Consultar, which detects the optional schema pieces once and caches them in _esquema. It then
 * builds a WHERE fragment from the controls on the UI thread and runs Leer on the thread pool to
 * turn two result sets into one flat parent/child DataTable. The tree links rows through Id and
 * Padre, set as KeyFieldName and ParentFieldName in InitializeComponent. _consultando and
 * PonerOcupado keep two queries from overlapping.
 */
using System.ComponentModel;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Consultas.Clientes
{
    // Puntos por Cliente X Compra X Artículo
    // ----------------------------------------------------------------------
    // Árbol de tres niveles:
    //   Cliente → su compra/ticket → el artículo que la generó.
    public sealed class FrmReportePuntosDetalle : XtraForm
    {
        private const string TextoInicial = "Elija el periodo y presione Consultar.";

        /// <summary>
        /// Assigned in ConfigurarUi, which the constructor calls right after InitializeComponent,
        /// so it is set before any event can use it.
        /// </summary>
        private FiltroMovimientosBar _barra = default!;

        // ── Columnas del árbol ────────────────────────────────────────────
        private const string ColId = "Id";
        private const string ColPadre = "Padre";
        private const string ColConcepto = "Concepto";
        private const string ColFolio = "Folio";
        private const string ColFecha = "Fecha";
        private const string ColCantidad = "Cantidad";
        private const string ColImporte = "Importe";
        private const string ColFactor = "Factor";
        private const string ColGanados = "Ganados";
        private const string ColCanjeados = "Canjeados";
        private const string ColRevertidos = "Revertidos";
        private const string ColPuntos = "Puntos";
        private const string ColNivel = "Nivel"; // 0 cliente · 1 compra · 2 artículo

        /// <summary>
        /// Touched only on the UI thread; it stays true across the awaits in Consultar, so F5 or a
        /// second click cannot start a second query.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Holds the result of the first LeerEsquema for the life of the form; it is set only when
        /// the read succeeds.
        /// </summary>
        private Esquema? _esquema;

        private IContainer? components = null;
        private DevExpress.XtraTreeList.TreeList arbol = default!;
        private LabelControl lblPie = default!;

        /// <summary>
        /// Created in code rather than in InitializeComponent; ConfigurarUi places it on the bar,
        /// and ArmarFiltro reads its value.
        /// </summary>
        private readonly LookUpEdit _lkpCliente = new();

        public FrmReportePuntosDetalle()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it uses arbol and lblPie.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _lkpCliente.Properties.NullText = "(Todos los clientes)";

            _barra = FiltroMovimientosBar.Montar(this);
            _barra.MostrarFiltros(tienda: true, caja: false, cajero: true, vendedor: true, almacen: false);
            _barra.AgregarCampos(UiReflujo.Campo("Cliente:", _lkpCliente, 240, 52, 26));

            // WinForms docks controls in reverse z-order, so bringing the Fill-docked tree to the
            // front makes it take only the space the bar leaves.
            arbol.BringToFront();

            _barra.Consultar += Consultar;
            // Clears both the results and the customer choice, and restores the initial footer
            // text.
            _barra.Limpiado += () =>
            {
                arbol.DataSource = null;
                _lkpCliente.EditValue = null;
                Pie(TextoInicial);
            };

            Pie(TextoInicial);
        }

        private void FrmReportePuntosDetalle_Load(object? sender, EventArgs e)
        {
            try
            {
                // Catalog loading errors are reported but not rethrown, so the form stays open
                // with whatever filters did load.
                _barra.CargarCatalogos();
                ReporteFiltros.CargarClientes(_lkpCliente);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmReportePuntosDetalle.Load",
                    "No se pudieron cargar los filtros (tiendas, cajas, cajeros, vendedores y clientes).", ex);
            }
        }

        private void FrmReportePuntosDetalle_KeyDown(object? sender, KeyEventArgs e)
        {
            // Works only because KeyPreview is true in InitializeComponent. The handler goes
            // through the bar, as the button does, instead of calling Consultar directly.
            if (e.KeyCode != Keys.F5) return;
            e.Handled = true;
            if (!_consultando) _barra.LanzarConsulta();
        }

        // ==================================================================
        // Consulta off-thread
        // ==================================================================
        private async void Consultar()
        {
            if (_consultando) return;

            // Dates are read before any await; the same values go to both queries and to the error
            // context in the catch block.
            var desde = _barra.FechaDesde;
            var hasta = _barra.FechaHasta;

            _consultando = true;
            PonerOcupado(true);
            Pie("Consultando…");

            try
            {
                // The assignment happens only after the await completes, so a failed schema read
                // leaves _esquema null and the next query retries.
                var esquema = _esquema ?? (_esquema = await Task.Run(LeerEsquema));
                // The form can be closed while background work runs; touching its controls after
                // that would throw, hence a check after each await.
                if (IsDisposed) return;

                // Runs on the UI thread because it reads controls; only the resulting string
                // crosses into the background task.
                var filtro = ArmarFiltro(esquema);
                var r = await Task.Run(() => Leer(filtro, desde, hasta, esquema));
                if (IsDisposed) return;

                if (r.SinPuntos)
                {
                    arbol.DataSource = null;
                    XtraMessageBox.Show(this,
                        "Este esquema no maneja puntos de lealtad (dbo.PuntosClientes).",
                        "Sin puntos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Pie("Esta base no maneja puntos de lealtad (falta dbo.PuntosClientes).", true);
                    return;
                }

                // Bind first: PintarColumnas rebuilds the columns from the bound table.
                arbol.DataSource = r.Arbol;
                PintarColumnas();
                // Tickets counts the rows of the first query. The note about the missing article
                // detail is appended only when PuntosVentaDetalle was absent at schema time.
                Pie(r.Tickets == 0
                    ? "No hay movimientos de puntos en el periodo elegido."
                    : $"{r.Clientes:N0} cliente(s), {r.Tickets:N0} ticket(s) · " +
                      $"ganados {r.Ganados:N0} · canjeados {r.Canjeados:N0} · neto {r.Neto:N0}" +
                      (esquema.TieneDetalle ? "" : " · esta base no tiene el detalle por artículo (migración V507)"));
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                arbol.DataSource = null;
                // The folio returned by the error dialog is repeated in the footer so the user can
                // quote it.
                var folio = ErroresUi.Mostrar(this, "FrmReportePuntosDetalle.Consultar",
                    "No se pudieron consultar los puntos por compra y artículo.", ex,
                    $"desde {desde:yyyy-MM-dd} hasta {hasta:yyyy-MM-dd}");
                Pie("No se pudo consultar (folio " + folio + "). Vuelva a presionar Consultar.", true);
            }
            finally
            {
                // The finally block also runs on the early returns above, so the guard is always
                // released; buttons are only re-enabled on a live form.
                _consultando = false;
                if (!IsDisposed) PonerOcupado(false);
            }
        }

        // ==================================================================
        // Esquema y lectura
        // ==================================================================
        private sealed record Esquema(bool TieneTienda, bool TieneCaja, bool TieneVendedor,
            bool TieneCancel, bool TieneDetalle);

        /// <summary>
        /// Opens its own connection because it runs on the thread pool. Each flag says whether an
        /// optional column of Ventas, or the PuntosVentaDetalle table, exists.
        /// </summary>
        private static Esquema LeerEsquema()
        {
            using var cn = SqlConnectionFactory.OpenNew();
            return new Esquema(
                TieneTienda: ReporteFiltros.ColExiste(cn, "Ventas", "IdTienda"),
                TieneCaja: ReporteFiltros.ColExiste(cn, "Ventas", "IdCaja"),
                TieneVendedor: ReporteFiltros.ColExiste(cn, "Ventas", "IdVendedor"),
                TieneCancel: ReporteFiltros.ColExiste(cn, "Ventas", "Cancelada"),
                TieneDetalle: ReporteFiltros.TablaExiste(cn, "PuntosVentaDetalle"));
        }

        private string ArmarFiltro(Esquema esq) =>
            _barra.ConstruirWhere(new FiltroMovimientosColumnas
            {
                ColFecha = "v.Fecha",
                ColTienda = esq.TieneTienda ? "v.IdTienda" : null,
                ColCaja = esq.TieneCaja ? "v.IdCaja" : null,
                ColCajero = "v.IdUsuario",
                ColVendedor = esq.TieneVendedor ? "v.IdVendedor" : null
            }) + ReporteFiltros.FiltroCliente("v.IdCliente", _lkpCliente);

        private sealed record Resultado(bool SinPuntos, DataTable Arbol, int Clientes, int Tickets,
            decimal Ganados, decimal Canjeados, decimal Neto);

        private static Resultado Leer(string filtro, DateTime desde, DateTime hasta, Esquema esq)
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // With no PuntosClientes table, an empty but fully shaped table comes back with
            // SinPuntos set, and Consultar stops there.
            if (!ReporteFiltros.TablaExiste(cn, "PuntosClientes"))
                return new Resultado(true, NuevaTabla(), 0, 0, 0m, 0m, 0m);

            // ---- Nivel 1: el ticket que generó los puntos ---------------
            DataTable tickets;
            // Each row is one ticket. The loop below reads IdCliente, Cliente, IdVenta, Folio,
            // Fecha, Ganados, Canjeados, Revertidos, Neto and Cancelada from it.
            using (var cmd = new SqlCommand(PuntosDetalleSql.Tickets(filtro, esq.TieneCancel), cn) { CommandTimeout = 180 })
            {
                Parametros(cmd, desde, hasta);
                tickets = ConsultaSqlDiag.Llenar(cmd, "FrmReportePuntosDetalle.Tickets");
            }

            // ---- Nivel 2: el artículo ------------------------------------
            var detalle = new DataTable();
            // Without the detail table, detalle stays an empty table with no rows, so the article
            // loop adds nothing.
            if (esq.TieneDetalle)
            {
                using var cmd = new SqlCommand(PuntosDetalleSql.Detalle(filtro), cn) { CommandTimeout = 180 };
                Parametros(cmd, desde, hasta);
                detalle = ConsultaSqlDiag.Llenar(cmd, "FrmReportePuntosDetalle.Detalle");
            }

            var arbol = NuevaTabla();
            // One counter serves all three levels, so every Id is unique across the table, as the
            // tree's key needs.
            long id = 1;
            var nodoCliente = new Dictionary<int, long>();   // IdCliente → Id del nodo
            var nodoTicket = new Dictionary<int, long>();    // IdVenta → Id del nodo
            var filaCliente = new Dictionary<long, DataRow>();

            foreach (DataRow r in tickets.Rows)
            {
                var idCliente = Convert.ToInt32(r["IdCliente"]);
                // A customer node is created at that customer's first ticket with zero totals. Its
                // tickets need not arrive together, because the node is found by IdCliente.
                if (!nodoCliente.TryGetValue(idCliente, out long idCli))
                {
                    var fila = arbol.NewRow();
                    fila[ColId] = id++;
                    fila[ColPadre] = DBNull.Value;
                    fila[ColNivel] = 0;
                    fila[ColConcepto] = r["Cliente"];
                    fila[ColFolio] = "";
                    fila[ColFecha] = DBNull.Value;
                    fila[ColGanados] = 0m;
                    fila[ColCanjeados] = 0m;
                    fila[ColRevertidos] = 0m;
                    fila[ColPuntos] = 0m;
                    arbol.Rows.Add(fila);
                    idCli = Convert.ToInt64(fila[ColId]);
                    nodoCliente[idCliente] = idCli;
                    filaCliente[idCli] = fila;
                }

                var nodo = arbol.NewRow();
                nodo[ColId] = id++;
                nodo[ColPadre] = idCli;
                nodo[ColNivel] = 1;
                // A DBNull Cancelada counts as not cancelled.
                var cancelada = r["Cancelada"] != DBNull.Value && Convert.ToBoolean(r["Cancelada"]);
                nodo[ColConcepto] = "Ticket " + r[ColFolio] + (cancelada ? " (cancelado)" : "");
                nodo[ColFolio] = r[ColFolio];
                nodo[ColFecha] = r[ColFecha];
                nodo[ColGanados] = Dec(r[ColGanados]);
                nodo[ColCanjeados] = Dec(r[ColCanjeados]);
                nodo[ColRevertidos] = Dec(r[ColRevertidos]);
                nodo[ColPuntos] = Dec(r["Neto"]);
                arbol.Rows.Add(nodo);
                // Maps each ticket to its node so article rows can find their parent. If an
                // IdVenta repeats, the later node wins.
                nodoTicket[Convert.ToInt32(r["IdVenta"])] = Convert.ToInt64(nodo[ColId]);

                // Adds each ticket to its customer. Example: tickets with Ganados 10 and 5 and
                // Neto 10 and −3 give the customer Ganados 15 and Puntos 7.
                var fc = filaCliente[idCli];
                fc[ColGanados] = Dec(fc[ColGanados]) + Dec(r[ColGanados]);
                fc[ColCanjeados] = Dec(fc[ColCanjeados]) + Dec(r[ColCanjeados]);
                fc[ColRevertidos] = Dec(fc[ColRevertidos]) + Dec(r[ColRevertidos]);
                fc[ColPuntos] = Dec(fc[ColPuntos]) + Dec(r["Neto"]);
            }

            foreach (DataRow d in detalle.Rows)
            {
                var idVenta = Convert.ToInt32(d["IdVenta"]);
                // Article rows whose ticket was not in the first result set are dropped rather
                // than left without a parent.
                if (!nodoTicket.TryGetValue(idVenta, out long padre)) continue;

                var nodo = arbol.NewRow();
                nodo[ColId] = id++;
                nodo[ColPadre] = padre;
                nodo[ColNivel] = 2;
                // A DBNull Clave becomes an empty string, so the concept is just the article.
                // Clave "A1" gives "A1 · " followed by the article.
                var clave = d["Clave"]?.ToString() ?? "";
                nodo[ColConcepto] = (clave.Length > 0 ? clave + " · " : "") + d["Articulo"];
                nodo[ColFolio] = "";
                nodo[ColFecha] = DBNull.Value;
                // Article nodes fill Cantidad, Importe, Factor and Puntos. Ganados, Canjeados and
                // Revertidos stay DBNull.
                nodo[ColCantidad] = Dec(d[ColCantidad]);
                nodo[ColImporte] = Dec(d[ColImporte]);
                nodo[ColFactor] = Dec(d[ColFactor]);
                nodo[ColPuntos] = Dec(d[ColPuntos]);
                arbol.Rows.Add(nodo);
            }

            // Tarjeta: totales sobre la raíz (cada movimiento cuelga de su cliente).
            decimal g = 0, c = 0, n = 0;
            // Only root rows are summed, because customer nodes already contain their tickets;
            // adding tickets too would double the totals. Revertidos is not part of these card
            // totals.
            foreach (DataRow r in arbol.Rows)
                if (r.IsNull(ColPadre))
                {
                    g += Dec(r[ColGanados]);
                    c += Dec(r[ColCanjeados]);
                    n += Dec(r[ColPuntos]);
                }

            // Clientes is the number of distinct customer nodes.
            return new Resultado(false, arbol, nodoCliente.Count, tickets.Rows.Count, g, c, n);
        }

        private static void Parametros(SqlCommand cmd, DateTime desde, DateTime hasta)
        {
            cmd.Parameters.AddWithValue("@desde", desde);
            cmd.Parameters.AddWithValue("@hasta", hasta);
        }

        /// <summary>
        /// Padre accepts DBNull for the roots. The column order here is the order PopulateColumns
        /// shows.
        /// </summary>
        private static DataTable NuevaTabla() => new()
        {
            Columns =
            {
                { ColId, typeof(long) },
                { ColPadre, typeof(long) },
                { ColNivel, typeof(int) },
                { ColConcepto, typeof(string) },
                { ColFolio, typeof(string) },
                { ColFecha, typeof(DateTime) },
                { ColCantidad, typeof(decimal) },
                { ColImporte, typeof(decimal) },
                { ColFactor, typeof(decimal) },
                { ColGanados, typeof(decimal) },
                { ColCanjeados, typeof(decimal) },
                { ColRevertidos, typeof(decimal) },
                { ColPuntos, typeof(decimal) }
            }
        };

        /// <summary>
        /// Null and DBNull both read as 0, so a missing sum never breaks the running totals.
        /// </summary>
        private static decimal Dec(object? v) =>
            v is null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);

        // ==================================================================
        // Árbol
        // ==================================================================
        private void PintarColumnas()
        {
            // Rebuilding inside BeginUpdate avoids a repaint per change; the finally block
            // releases it even if configuration throws.
            arbol.BeginUpdate();
            try
            {
                arbol.Columns.Clear();
                arbol.PopulateColumns();

                // Shows up to three decimals without padding: 1234.5 appears as "1,234.5" and 12
                // as "12".
                const string enteros = "#,##0.###";
                Cfg(ColId, "", visible: false);
                Cfg(ColPadre, "", visible: false);
                Cfg(ColNivel, "", visible: false);
                Cfg(ColConcepto, "Cliente / ticket / artículo", visible: true);
                Cfg(ColFolio, ColFolio, visible: false);
                Cfg(ColCantidad, ColCantidad, "n2");
                Cfg(ColImporte, ColImporte, "$#,##0.00");
                Cfg(ColFactor, ColFactor, "n2");
                Cfg(ColGanados, ColGanados, enteros, sumar: true);
                Cfg(ColCanjeados, ColCanjeados, enteros, sumar: true);
                Cfg(ColRevertidos, ColRevertidos, enteros, sumar: true);
                Cfg(ColPuntos, "Puntos (neto)", enteros, sumar: true);

                // Configured here instead of in Cfg, because Cfg always applies a numeric format.
                var colFecha = arbol.Columns[ColFecha];
                if (colFecha is not null)
                {
                    colFecha.Caption = ColFecha;
                    colFecha.Format.FormatType = DevExpress.Utils.FormatType.DateTime;
                    colFecha.Format.FormatString = "dd/MM/yyyy";
                }

                // Starts with only the customer nodes showing.
                arbol.CollapseAll();
                arbol.BestFitColumns();
            }
            finally
            {
                arbol.EndUpdate();
            }
        }

        /// <summary>
        /// A missing column is skipped. With an empty format only the caption, visibility and
        /// read-only flag are set, and a footer sum is added only when a format is also given.
        /// </summary>
        private void Cfg(string campo, string titulo, string formato = "", bool visible = true, bool sumar = false)
        {
            var c = arbol.Columns[campo];
            if (c is null) return;
            c.Caption = titulo;
            c.Visible = visible;
            c.OptionsColumn.AllowEdit = false;
            if (formato.Length == 0) return;
            c.Format.FormatType = DevExpress.Utils.FormatType.Numeric;
            c.Format.FormatString = formato;
            if (sumar)
            {
                c.SummaryFooter = DevExpress.XtraTreeList.SummaryItemType.Sum;
                c.SummaryFooterStrFormat = "{0:" + formato + "}";
            }
        }

        // "Ocultar ceros": vacía la celda cuando el campo no corresponde al nivel
        // del nodo (Cantidad, Importe y Factor solo en artículos; Ganados,
        // Canjeados y Revertidos solo en cliente y ticket) o cuando vale 0.
        private void arbol_CustomDrawNodeCell(object? sender, DevExpress.XtraTreeList.CustomDrawNodeCellEventArgs e)
            => OcultarCeros(e);

        /// <summary>
        /// Example: Ganados on a level-2 node gives esArticulo true and esAporte false, so it is
        /// blanked. Importe 0 on an article is blanked for being zero. Puntos is not in the list,
        /// so it shows on every level, even at 0.
        /// </summary>
        private static void OcultarCeros(DevExpress.XtraTreeList.CustomDrawNodeCellEventArgs e)
        {
            var campo = e.Column?.FieldName;
            if (campo != ColCantidad && campo != ColImporte && campo != ColFactor
                && campo != ColGanados && campo != ColCanjeados && campo != ColRevertidos)
                return;
            // DBNull cells are left to the default drawing.
            if (e.CellValue is null || e.CellValue == DBNull.Value) return;

            // A missing or non-int Nivel counts as level 0, the customer level.
            var esArticulo = (int)(e.Node.GetValue(ColNivel) is int nv ? nv : 0) == 2;
            var esAporte = campo == ColCantidad || campo == ColImporte || campo == ColFactor;
            if (esArticulo != esAporte || Convert.ToDecimal(e.CellValue) == 0m) e.CellText = string.Empty;
        }

        private void PonerOcupado(bool ocupado)
        {
            // Only the bar's buttons are disabled; F5 is held back separately by _consultando.
            _barra.BtnConsultar.Enabled = !ocupado;
            _barra.BtnLimpiar.Enabled = !ocupado;
            UseWaitCursor = ocupado;
        }

        /// <summary>
        /// With neutro set, the semantic neutral color is used; otherwise the color goes back to
        /// the skin default.
        /// </summary>
        private void Pie(string texto, bool neutro = false)
        {
            lblPie.Text = texto;
            lblPie.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : System.Drawing.Color.Empty;
            lblPie.Appearance.Options.UseForeColor = neutro;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// KeyFieldName and ParentFieldName must name the Id and Padre columns that NuevaTabla
        /// creates, or the rows will not nest.
        /// </summary>
        private void InitializeComponent()
        {
            arbol = new DevExpress.XtraTreeList.TreeList();
            lblPie = new LabelControl();
            ((ISupportInitialize)arbol).BeginInit();
            SuspendLayout();
            // 
            // arbol
            // 
            arbol.Dock = DockStyle.Fill;
            arbol.KeyFieldName = ColId;
            arbol.Name = "arbol";
            arbol.OptionsBehavior.Editable = false;
            arbol.OptionsBehavior.PopulateServiceColumns = false;
            arbol.OptionsFind.AllowFindPanel = true;
            arbol.OptionsView.ShowIndicator = false;
            arbol.OptionsView.ShowSummaryFooter = true;
            arbol.ParentFieldName = ColPadre;
            arbol.TabIndex = 0;
            arbol.CustomDrawNodeCell += arbol_CustomDrawNodeCell;
            // 
            // lblPie
            // 
            lblPie.Appearance.Options.UseTextOptions = true;
            lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblPie.Dock = DockStyle.Bottom;
            lblPie.Name = "lblPie";
            lblPie.Padding = new Padding(10, 5, 10, 5);
            lblPie.TabIndex = 1;
            lblPie.Text = TextoInicial;
            // 
            // FrmReportePuntosDetalle
            // 
            ClientSize = new System.Drawing.Size(1280, 700);
            Controls.Add(arbol);
            Controls.Add(lblPie);
            KeyPreview = true;
            Name = "FrmReportePuntosDetalle";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Puntos por compra y artículo";
            WindowState = FormWindowState.Maximized;
            Load += FrmReportePuntosDetalle_Load;
            KeyDown += FrmReportePuntosDetalle_KeyDown;
            ((ISupportInitialize)arbol).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
