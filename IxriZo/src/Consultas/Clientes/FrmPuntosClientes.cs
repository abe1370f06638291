/*
 * Shows customer loyalty points balances in one grid and, below it, the movements of whichever
 * customer is focused. Consultar reads the balances off the UI thread through LeerSaldos, which
 * also adds a computed Valor column, then binds and formats the result. Each focus change starts
 * CargarMovimientosSeleccionado, and the shared _versionMovimientos counter makes slower, outdated
 * loads discard their result. AjustarPuntos checks permission, takes values from a modal dialog,
 * applies them through the points service and re-runs Consultar only when a successful query
 * already exists (_yaConsulto). Exportar writes the balances grid to an .xlsx file.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cobranza;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Clientes
{
    /// <summary>
    /// Reporte de Puntos de Clientes: lista de saldos por cliente + movimientos del cliente
    /// seleccionado + Ajustar puntos + Exportar. Incluye la columna Valor ($), que convierte
    /// el saldo de puntos a pesos con el valor de canje configurado.
    /// </summary>
    public sealed class FrmPuntosClientes : XtraForm
    {
        /// <summary>
        /// Titulo serves two roles: it is the caption of every message box, and it is the name of
        /// the "Puntos" column that the SQL aliases and both grids read. Renaming it breaks the
        /// column lookups.
        /// </summary>
        private const string Titulo = "Puntos";

        // Texto inicial del pie: lo usa el diseño y lo muestra ConfigurarUi al abrir.
        private const string TextoInicial =
            "Presione Consultar para ver los saldos de puntos por cliente.";
        private const string TextoTituloMovimientos =
            "Movimientos del cliente seleccionado:";

        /// <summary>
        /// True while a balances query is in flight. AjustarPuntos calls Consultar directly,
        /// bypassing the disabled button, so this flag is what blocks a second concurrent query.
        /// </summary>
        private bool _consultando;
        /// <summary>
        /// Set only after a query that found the schema and bound a table. Any failure or missing
        /// schema resets it through VaciarResultado.
        /// </summary>
        private bool _yaConsulto;

        // Qué movimientos corresponden al cliente que está seleccionado AHORA. Cada
        // consulta lleva el número suyo; la que termina con uno viejo (el cajero cambia de
        // cliente antes de que responda la SQL) se descarta.
        private int _versionMovimientos;

        private System.ComponentModel.IContainer? components = null;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton btnConsultar;
        private SimpleButton btnExportar;
        private SimpleButton btnAjustar;
        private TableLayoutPanel tlpCuerpo;
        private LabelControl lblTituloSaldos;
        private DevExpress.XtraGrid.GridControl gridSaldos;
        private GridView viewSaldos;
        private LabelControl lblTituloMovs;
        private DevExpress.XtraGrid.GridControl gridMovs;
        private GridView viewMovs;
        private LabelControl lblPie;

        public FrmPuntosClientes()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnConsultar);

            // Al cambiar la fila seleccionada recargar los movimientos del cliente.
            GridViewHelper.ReforzarSeleccion(viewSaldos, CargarMovimientosSeleccionado);

            // neutro false clears the custom color, so the label uses the default skin color.
            Pie(TextoInicial, neutro: false);
            TituloMovimientos(TextoTituloMovimientos, neutro: false);
        }

        // ============================ ACCIONES ==============================

        private void btnConsultar_Click(object? sender, EventArgs e) => Consultar();

        private void btnAjustar_Click(object? sender, EventArgs e) => AjustarPuntos();

        /// <summary>
        /// RowCount is also zero after a failed query or a missing schema, because VaciarResultado
        /// unbinds the grid.
        /// </summary>
        private void btnExportar_Click(object? sender, EventArgs e)
        {
            // Exportar lo que está a la vista: si aún no se consultó no hay nada que exportar.
            if (viewSaldos.RowCount == 0)
            {
                XtraMessageBox.Show(this, "La lista está vacía. Presione Consultar y después exporte.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ExportarGrid(gridSaldos, "PuntosClientes");
        }

        /// <summary>
        /// Al cambiar el cliente → cargar sus movimientos.
        /// </summary>
        private void viewSaldos_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        {
            CargarMovimientosSeleccionado();
        }

        /// <summary>
        /// Los movimientos negativos (ajustes quitados, vencimientos) van en rojo.
        /// </summary>
        private void viewMovs_RowCellStyle(object? sender, RowCellStyleEventArgs e)
        {
            // Rows not backed by a DataRowView, or tables without a "Puntos" column, keep the
            // default style.
            if (viewMovs.GetRow(e.RowHandle) is not DataRowView fila || !fila.Row.Table.Columns.Contains(Titulo))
                return;

            // A DBNull point value counts as zero, so it is never painted red.
            decimal puntos = fila[Titulo] is DBNull ? 0m : Convert.ToDecimal(fila[Titulo]);
            if (puntos < 0m)
            {
                e.Appearance.ForeColor = ColorSemantico.Malo;
                e.Appearance.Options.UseForeColor = true;
            }
        }


        // =============================== DATOS ==============================

        private async void Consultar()
        {
            // A call made while a query runs is dropped silently, not queued.
            if (_consultando) return;

            // Se resuelve en el hilo de la UI, antes de pasar la lectura a segundo plano.
            var susClientes = SaldoClienteService.PrepararSusClientes();

            // The flag is set before any await, so a click arriving during the read sees it.
            _consultando = true;
            PonerOcupado(true);
            Pie("Consultando…", neutro: false);
            try
            {
                // After the await, execution resumes on the UI thread, so the grid can be touched
                // directly below.
                var resultado = await Task.Run(() => LeerSaldos(susClientes));

                if (IsDisposed) return; // el cajero cerró la ventana mientras consultaba

                // No schema means no data at all: the grids are cleared and the neutral color
                // marks the message as "not available" rather than an error.
                if (!resultado.HayEsquema)
                {
                    VaciarResultado();
                    Pie("El sistema de puntos aún no está instalado en esta base (falta la columna " +
                        $"PuntosAcumulados de Clientes).", neutro: true);
                    return;
                }

                // Columns exist only after binding, so formatting must follow it; Columna skips
                // any column that is missing.
                gridSaldos.DataSource = resultado.Tabla;
                FormatearClientes();

                _yaConsulto = true;
                // For example, 3 rows with a total of 1500 points gives "3 cliente(s) con puntos ·
                // Total 1,500 pts", with grouping per the current culture.
                Pie(resultado.Tabla.Rows.Count == 0
                        ? "No hay clientes con saldo de puntos."
                        : $"{resultado.Tabla.Rows.Count:N0} cliente(s) con puntos · Total {resultado.TotalPuntos:N0} pts",
                    neutro: false);
            }
            catch (Exception ex)
            {
                // A disposed form cannot show a dialog or update labels, so the error is dropped.
                if (IsDisposed) return;

                // Clears any previous table so stale balances are not shown next to the error
                // message.
                VaciarResultado();
                var folio = ErroresUi.Mostrar(this, "FrmPuntosClientes.Consultar",
                    "No se pudieron consultar los saldos de puntos de los clientes.", ex);
                Pie($"No se pudo consultar (folio {folio}). Vuelva a presionar Consultar.", neutro: true);
            }
            finally
            {
                // The finally block runs on every exit, including the early returns, so the guard
                // is always released.
                _consultando = false;
                if (!IsDisposed) PonerOcupado(false);
            }
        }

        /// <summary>
        /// Una sola conexión y solo lectura. Si falta la columna PuntosAcumulados no se arma
        /// el SELECT y se informa que el esquema no está. La columna Valor se calcula aquí
        /// con el valor de canje de un punto.
        /// </summary>
        private static ResultadoSaldos LeerSaldos(string? susClientes)
        {
            // The connection stays open for the schema check, the book detection and the SELECT,
            // and is disposed when the method returns.
            using var cnLectura = SqlConnectionFactory.OpenNew("LeerSaldos");

            // Returns an empty table with a zero total. Consultar checks HayEsquema before it
            // touches Tabla.
            if (!ReporteFiltros.ColExiste(cnLectura, "Clientes", "PuntosAcumulados"))
                return new ResultadoSaldos(HayEsquema: false, Tabla: new DataTable(), TotalPuntos: 0m);

            // A null susClientes adds no filter. Otherwise the fragment is appended directly after
            // the "<> 0" condition, so it must carry its own leading connector.
            string clientesWhere = susClientes == null
                ? string.Empty
                : SaldoClienteService.SusClientes(
                    susClientes,
                    LibroClientesSql.Detectar(cnLectura),
                    "Clientes.IdCliente");

            // ISNULL makes NULL balances 0, and the <> 0 filter then excludes them. Negative
            // balances stay in the list, sorted last.
            using var cmd = new SqlCommand($@"
SELECT IdCliente, ISNULL(Nombre,'') AS Cliente, ISNULL(PuntosAcumulados,0) AS Puntos{TipoClienteReporte.SelectComa("TipoCliente", "Tipo de cliente")}
FROM dbo.Clientes
WHERE ISNULL(PuntosAcumulados,0) <> 0{clientesWhere}
ORDER BY PuntosAcumulados DESC", cnLectura)
            { CommandTimeout = 60 };

            var tabla = ConsultaSqlDiag.Llenar(cmd, "FrmPuntosClientes");

            // Valor is added after the fill, so it never comes from the database.
            tabla.Columns.Add("Valor", typeof(decimal));
            // The redemption value is read once per query, not once per row.
            var punto = IxriZo.Clientes.PuntosClientesService.ValorCanje(); // cuánto vale 1 punto
            decimal total = 0m;
            // The total sums points, not pesos. For example, rows of 500 and -20 points give a
            // total of 480.
            foreach (DataRow fila in tabla.Rows)
            {
                decimal puntos = fila[Titulo] is DBNull ? 0m : Convert.ToDecimal(fila[Titulo]);
                fila["Valor"] = IxriZo.Core.Clientes.PuntosCalculo.PuntosAPesos(puntos, punto);
                total += puntos;
            }

            // Unifica el texto del tipo de cliente sobre la tabla ya leída.
            TipoClienteReporte.Canonizar(tabla, "Tipo de cliente");
            return new ResultadoSaldos(HayEsquema: true, Tabla: tabla, TotalPuntos: total);
        }

        /// <summary>
        /// Movimientos del cliente seleccionado, leídos en segundo plano.
        /// </summary>
        private async void CargarMovimientosSeleccionado()
        {
            // Cada carga toma su número; si el cajero cambia de cliente antes de que
            // termine, el resultado viejo se descarta.
            int version = ++_versionMovimientos;

            // If there is no focused row or no id, the movements are cleared. The version was
            // already incremented, so any load still pending is discarded as well.
            var id = viewSaldos.GetFocusedRowCellValue("IdCliente");
            if (id == null || id is DBNull)
            {
                gridMovs.DataSource = null;
                TituloMovimientos(TextoTituloMovimientos, neutro: false);
                return;
            }

            int idCliente = Convert.ToInt32(id);
            try
            {
                // idCliente is a local copy, so the background call is unaffected by later focus
                // changes.
                var movs = await Task.Run(() => IxriZo.Clientes.PuntosClientesService.ObtenerMovimientos(idCliente));

                if (IsDisposed || version != _versionMovimientos) return; // cambió el cliente en el ínterin

                gridMovs.DataSource = movs;
                FormatearMovimientos();
                TituloMovimientos(TextoTituloMovimientos, neutro: false);
            }
            catch (Exception ex)
            {
                // Errors from an outdated load are ignored entirely, not even logged, because they
                // belong to a customer who is no longer selected.
                if (IsDisposed || version != _versionMovimientos) return;
                gridMovs.DataSource = null;
                // The error is only logged, with no dialog, and the folio is shown in the
                // movements title in the neutral color.
                var folio = ErroresUi.Registrar("FrmPuntosClientes.Movimientos",
                    ex, $"IdCliente={idCliente}");
                TituloMovimientos($"No se pudieron consultar los movimientos de este cliente (folio {folio}).",
                    neutro: true);
            }
        }

        // ============================== UI ==================================

        /// <summary>
        /// Quita los datos de un resultado que ya no aplica. "YA" pasa a false: así un
        /// ajuste posterior no vuelve a consultar por su cuenta.
        /// </summary>
        private void VaciarResultado()
        {
            ++_versionMovimientos; // cualquier movimiento en curso deja de ser válido
            gridSaldos.DataSource = null;
            gridMovs.DataSource = null;
            // Without this reset, a later adjustment would call Consultar and refill a list that
            // had just been cleared.
            _yaConsulto = false;

            TituloMovimientos(TextoTituloMovimientos, false);
        }

        /// <summary>
        /// Una sola función aplica el color al texto Y a la marca UseForeColor, juntos;
        /// neutro usa el texto atenuado del pie ("todavía no se puede", no es un error).
        /// </summary>
        private void Pie(string texto, bool neutro)
        {
            lblPie.Text = texto;
            // Color.Empty together with UseForeColor false returns the label to the skin's default
            // color.
            lblPie.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : Color.Empty;
            lblPie.Appearance.Options.UseForeColor = neutro;
        }

        private void TituloMovimientos(string texto, bool neutro)
        {
            lblTituloMovs.Text = texto;
            // Same color rule as Pie, applied to the movements title.
            lblTituloMovs.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : Color.Empty;
            lblTituloMovs.Appearance.Options.UseForeColor = neutro;
        }

        private void PonerOcupado(bool ocupado)
        {
            // All three buttons are disabled together, so no export or adjustment starts while the
            // grid is being replaced.
            btnConsultar.Enabled = !ocupado;
            btnExportar.Enabled = !ocupado;
            btnAjustar.Enabled = !ocupado;
            UseWaitCursor = ocupado;
        }

        /// <summary>
        /// Ajuste manual de puntos: pide permiso o supervisor, abre como modal aparte
        /// (FrmAjustePuntos), aplica el ajuste y, si ya se había consultado, refresca la lista.
        /// </summary>
        private void AjustarPuntos()
        {
            // Ajuste manual: acredita o debita SIN venta de por medio, así que sin el
            // candado del supervisor quedaba a disposición de cualquier cajero.
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_PUNTOS_AJUSTE",
                "Ajustar puntos de lealtad"))
                return;

            // El cliente preseleccionado es el que está resaltado en la grilla de
            // saldos, para no tener que volver a buscarlo.
            int idCliente = 0;
            // Stays 0 when there is no focused row, so the dialog opens without a customer.
            var selId = viewSaldos.GetFocusedRowCellValue("IdCliente");
            if (selId != null && selId is not DBNull)
                idCliente = Convert.ToInt32(selId);

            // The dialog is disposed at the end of the method, so its IdCliente, Puntos and Motivo
            // stay readable in the try and catch blocks.
            using var dlg = new FrmAjustePuntos(idCliente);
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            try
            {
                // The result is the customer's new balance. The user id is null when no user is
                // loaded.
                decimal nuevoSaldo = IxriZo.Clientes.PuntosClientesService.Ajustar(
                    dlg.IdCliente, dlg.Puntos, dlg.Motivo, Program.UsuarioActual?.IdUsuario);
                // The "+" is added by hand because N0 prints only the minus sign: 50 shows as
                // "+50" and -50 as "-50".
                XtraMessageBox.Show(this,
                    $"Ajuste aplicado: {(dlg.Puntos > 0m ? "+" : "")}{dlg.Puntos:N0} puntos.\n" +
                    $"Nuevo saldo del cliente: {nuevoSaldo:N0} pts.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The refresh reuses Consultar, so it inherits its reentry guard and error
                // handling.
                if (_yaConsulto) Consultar();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmPuntosClientes.Ajustar",
                    "No se pudo aplicar el ajuste de puntos.", ex,
                    $"IdCliente={dlg.IdCliente} Puntos={dlg.Puntos}");
            }
        }

        // ============================ GRILLAS ===============================

        /// <summary>Columna con encabezado en español y formato numérico de dinero/puntos.</summary>
        private static void Columna(GridView vista, string campo, string titulo, int ancho, string? formato = null)
        {
            // A column absent from the bound table is skipped silently, which lets optional
            // columns such as "Tipo de cliente" be passed in every time.
            var col = vista.Columns[campo];
            if (col == null) return;
            col.Caption = titulo;
            col.Width = ancho;
            // Without a format, the column keeps its default type and left alignment.
            if (formato != null)
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formato;
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }
        }

        private void FormatearClientes()
        {
            // The column is only hidden, not removed, so GetFocusedRowCellValue("IdCliente") still
            // reads it.
            var colId = viewSaldos.Columns["IdCliente"];
            if (colId != null) colId.Visible = false;

            Columna(viewSaldos, "Cliente", "Cliente", 300);
            // El alias sale del catálogo (TipoClienteReporte); ya canonizado arriba.
            Columna(viewSaldos, "Tipo de cliente", "Tipo de cliente", 140);
            // "#,##0.###" shows whole points with grouping and up to three decimals when a balance
            // is fractional.
            Columna(viewSaldos, Titulo, Titulo, 120, "#,##0.###");
            Columna(viewSaldos, "Valor", "Valor ($)", 120, "$#,##0.00");
        }

        private void FormatearMovimientos()
        {
            Columna(viewMovs, "Fecha", "Fecha", 140);
            Columna(viewMovs, "Concepto", "Concepto", 110);
            Columna(viewMovs, Titulo, Titulo, 90, "#,##0.###");
            Columna(viewMovs, "PuntosAnterior", "Saldo ant.", 90, "#,##0.###");
            Columna(viewMovs, "PuntosNuevo", "Saldo nuevo", 90, "#,##0.###");
            Columna(viewMovs, "Referencia", "Referencia", 130);
            Columna(viewMovs, "Observaciones", "Observaciones", 280);
            var colIdVenta = viewMovs.Columns["IdVenta"];
            if (colIdVenta != null) colIdVenta.Visible = false;
        }

        private void ExportarGrid(DevExpress.XtraGrid.GridControl grid, string prefijo)
        {
            using var sfd = new SaveFileDialog();
            sfd.Filter = "Excel (*.xlsx)|*.xlsx";
            // A timestamp from HorarioSistema.Ahora keeps repeated exports from sharing a default
            // file name.
            sfd.FileName = $"{prefijo}_{HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx";
            if (sfd.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // Exports the grid as it is displayed, including the hidden-column and formatting
                // choices made in FormatearClientes.
                grid.ExportToXlsx(sfd.FileName);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmPuntosClientes.Exportar",
                    "No se pudo exportar la lista de saldos de puntos a Excel.", ex, sfd.FileName);
            }
        }

        // ============================== DISEÑO ==============================

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The body is a single-column table: an auto-sized title and 45% for balances, then an
        /// auto-sized title and 55% for movements.
        /// </summary>
        private void InitializeComponent()
        {
            flpAcciones = new FlowLayoutPanel();
            btnConsultar = new SimpleButton();
            btnExportar = new SimpleButton();
            btnAjustar = new SimpleButton();
            tlpCuerpo = new TableLayoutPanel();
            lblTituloSaldos = new LabelControl();
            gridSaldos = new DevExpress.XtraGrid.GridControl();
            viewSaldos = new GridView();
            lblTituloMovs = new LabelControl();
            gridMovs = new DevExpress.XtraGrid.GridControl();
            viewMovs = new GridView();
            lblPie = new LabelControl();
            flpAcciones.SuspendLayout();
            tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridSaldos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewSaldos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridMovs).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewMovs).BeginInit();
            SuspendLayout();
            //
            // flpAcciones
            //
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnConsultar);
            flpAcciones.Controls.Add(btnExportar);
            flpAcciones.Controls.Add(btnAjustar);
            flpAcciones.Dock = DockStyle.Top;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(8, 6, 8, 4);
            flpAcciones.Size = new Size(964, 46);
            flpAcciones.TabIndex = 0;
            //
            // btnConsultar
            //
            btnConsultar.Margin = new Padding(3, 3, 6, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 30);
            btnConsultar.TabIndex = 0;
            btnConsultar.Text = "Consultar";
            btnConsultar.ToolTip = "Consulta los saldos de puntos por cliente. La lista abre vacía: nada se consulta hasta presionar aquí (F5).";
            btnConsultar.Click += btnConsultar_Click;
            //
            // btnExportar
            //
            btnExportar.Margin = new Padding(3, 3, 6, 3);
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new Size(130, 30);
            btnExportar.TabIndex = 1;
            btnExportar.Text = "Exportar a Excel";
            btnExportar.ToolTip = "Exporta a Excel la lista de saldos de puntos que se está viendo.";
            btnExportar.Click += btnExportar_Click;
            //
            // btnAjustar
            //
            btnAjustar.Margin = new Padding(3, 3, 6, 3);
            btnAjustar.Name = "btnAjustar";
            btnAjustar.Size = new Size(140, 30);
            btnAjustar.TabIndex = 2;
            btnAjustar.Text = "Ajustar puntos";
            btnAjustar.ToolTip = "Abona o descuenta puntos a mano, con motivo. Queda asentado en el libro de puntos.";
            btnAjustar.Click += btnAjustar_Click;
            //
            // tlpCuerpo
            //
            tlpCuerpo.ColumnCount = 1;
            tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpCuerpo.Controls.Add(lblTituloSaldos, 0, 0);
            tlpCuerpo.Controls.Add(gridSaldos, 0, 1);
            tlpCuerpo.Controls.Add(lblTituloMovs, 0, 2);
            tlpCuerpo.Controls.Add(gridMovs, 0, 3);
            tlpCuerpo.Dock = DockStyle.Fill;
            tlpCuerpo.Name = "tlpCuerpo";
            tlpCuerpo.Padding = new Padding(4, 0, 4, 0);
            tlpCuerpo.RowCount = 4;
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            tlpCuerpo.Size = new Size(964, 545);
            tlpCuerpo.TabIndex = 1;
            //
            // lblTituloSaldos
            //
            lblTituloSaldos.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTituloSaldos.Appearance.Options.UseFont = true;
            lblTituloSaldos.Margin = new Padding(4, 6, 3, 3);
            lblTituloSaldos.Name = "lblTituloSaldos";
            lblTituloSaldos.TabIndex = 0;
            lblTituloSaldos.Text = "Saldos de puntos por cliente:";
            //
            // gridSaldos
            //
            gridSaldos.Dock = DockStyle.Fill;
            gridSaldos.MainView = viewSaldos;
            gridSaldos.Name = "gridSaldos";
            gridSaldos.TabIndex = 1;
            gridSaldos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewSaldos });
            //
            // viewSaldos
            //
            viewSaldos.GridControl = gridSaldos;
            viewSaldos.Name = "viewSaldos";
            viewSaldos.OptionsBehavior.Editable = false;
            viewSaldos.OptionsView.ColumnAutoWidth = false;
            viewSaldos.OptionsView.ShowGroupPanel = false;
            viewSaldos.FocusedRowChanged += viewSaldos_FocusedRowChanged;
            //
            // lblTituloMovs
            //
            lblTituloMovs.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTituloMovs.Appearance.Options.UseFont = true;
            lblTituloMovs.Appearance.Options.UseTextOptions = true;
            lblTituloMovs.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblTituloMovs.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblTituloMovs.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblTituloMovs.Margin = new Padding(4, 8, 3, 3);
            lblTituloMovs.Name = "lblTituloMovs";
            lblTituloMovs.Size = new Size(949, 14);
            lblTituloMovs.TabIndex = 2;
            lblTituloMovs.Text = TextoTituloMovimientos;
            //
            // gridMovs
            //
            gridMovs.Dock = DockStyle.Fill;
            gridMovs.MainView = viewMovs;
            gridMovs.Name = "gridMovs";
            gridMovs.TabIndex = 3;
            gridMovs.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewMovs });
            //
            // viewMovs
            //
            viewMovs.GridControl = gridMovs;
            viewMovs.Name = "viewMovs";
            viewMovs.OptionsBehavior.Editable = false;
            viewMovs.OptionsView.ColumnAutoWidth = false;
            viewMovs.OptionsView.ShowGroupPanel = false;
            viewMovs.RowCellStyle += viewMovs_RowCellStyle;
            //
            // lblPie
            //
            lblPie.Appearance.Options.UseTextOptions = true;
            lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblPie.Dock = DockStyle.Bottom;
            lblPie.Name = "lblPie";
            lblPie.Padding = new Padding(10, 5, 10, 5);
            lblPie.TabIndex = 2;
            lblPie.Text = TextoInicial;
            //
            // FrmPuntosClientes
            //
            ClientSize = new Size(964, 621);
            Controls.Add(tlpCuerpo);
            Controls.Add(flpAcciones);
            Controls.Add(lblPie);
            MinimumSize = new Size(720, 460);
            Name = "FrmPuntosClientes";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Puntos de Clientes";
            flpAcciones.ResumeLayout(false);
            flpAcciones.PerformLayout();
            tlpCuerpo.ResumeLayout(false);
            tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridSaldos).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewSaldos).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridMovs).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewMovs).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// When HayEsquema is false, Tabla is empty and TotalPuntos is 0.
        /// </summary>
        private sealed record ResultadoSaldos(bool HayEsquema, DataTable Tabla, decimal TotalPuntos);
    }
}
