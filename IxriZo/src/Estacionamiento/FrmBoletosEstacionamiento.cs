/*
 * A Windows Forms screen that lists parking tickets in a DevExpress grid and can reprint the
 * responsibility letter for a selected ticket. A shared filter bar is mounted at construction and
 * raises two events: Consultar runs CargarDatos, and Limpiado empties the grid. CargarDatos first
 * probes the schema, then builds SQL from the bar's WHERE clause and parameters, fills a DataTable
 * and binds it. After binding it configures the columns, applies the grid helpers and finally
 * applies the saved view, in that order. The _yaConsulto flag is set by loading, reset by
 * clearing, and read by the empty-grid painter to choose its message.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Estacionamiento
{
    /// <summary>
    /// Consulta de boletos de estacionamiento: QUIÉN ENTRÓ y QUIÉN SALIÓ (cuando ya salió,
    /// cuánto cobró). La fecha se toma de la ENTRADA.
    /// </summary>
    public class FrmBoletosEstacionamiento : XtraForm
    {
        /// <summary>
        /// Filter bar created in ConfigurarUi. It supplies both the WHERE text and the matching
        /// SqlCommand parameters.
        /// </summary>
        private FiltroMovimientosBar _filtros;
        /// <summary>
        /// False until a query has filled the grid, and reset by Limpiado. It only decides which
        /// hint the empty grid shows.
        /// </summary>
        private bool _yaConsulto;

        private IContainer components;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private FlowLayoutPanel flpAcciones;
        private SimpleButton btnReimprimirCarta;

        public FrmBoletosEstacionamiento()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            ConfigurarUi();
        }

        // ------------------------------------------------------------------ IU

        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);
            // The grid is Fill-docked, so it is brought to the front to be laid out last and take
            // only the space the other docked controls leave.
            gridControl1.BringToFront();

            _filtros.Consultar += CargarDatos;
            // Clearing unbinds the data and resets the flag, so the empty grid goes back to the
            // initial prompt instead of the no-results hint.
            _filtros.Limpiado += () => { gridControl1.DataSource = null; _yaConsulto = false; };

            _filtros.MostrarFiltros(true, false, true, true, false);

            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
        }

        private void FrmBoletosEstacionamiento_Load(object sender, EventArgs e)
        {
            // Catalogs are loaded on Load, after the constructor has mounted the bar.
            _filtros.CargarCatalogos();
        }

        /// <summary>
        /// Texto centrado y gris en la cuadrícula vacía: antes de consultar pide los filtros y
        /// después de un resultado vacío recuerda que la fecha es la de entrada.
        /// </summary>
        private void GridVacio_Dibujar(object sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
        {
            // Data rows are painted normally; the hint is drawn only when the view has no rows.
            if (gridView1.DataRowCount > 0)
            {
                return;
            }

            string mensaje = _yaConsulto
                ? "No hay boletos con esos filtros (la fecha es la de ENTRADA del coche)."
                : "Elija las fechas, la tienda o la caja, y presione Consultar.";
            using var centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The hint box is inset 16 px on each side and 24 px from the top, and is 64 px tall.
            // A 100 px wide grid gives a 68 px box; a width under 32 is clamped to 0 rather than
            // going negative.
            var bounds = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
            e.Graphics.DrawString(mensaje, gridControl1.Font, SystemBrushes.GrayText, bounds, centro);
        }

        // ------------------------------------------------------------------ consulta

        private void CargarDatos()
        {
            try
            {
                // Primero se sondea el esquema: sin las tablas del módulo la consulta fallaría
                // sin explicar qué pasó.
                ResultadoSonda sonda = EstacionamientoService.SondearEsquema();
                if (!sonda.Disponible)
                {
                    SondaEsquema.Avisar(this, sonda, "FrmBoletosEstacionamiento.Esquema",
                        "Esta caja todavía no tiene las tablas del módulo de estacionamiento. Corra Administración → Verificar y reparar tablas.",
                        Text, MessageBoxIcon.Information);
                    return;
                }

                const string archivo = @"C:\ixrizo-inst\IxriZo\Estacionamiento\FrmBoletosEstacionamiento.cs";
                using var conn = SqlConnectionFactory.OpenNew(nameof(CargarDatos), archivo);
                // The WHERE clause is built against ColumnasBoletos. Its placeholders are bound by
                // AgregarParametros on this same command, so the two calls must use the same
                // command.
                string sql = EstacionamientoConsultaSql.Boletos(_filtros.ConstruirWhere(EstacionamientoConsultaSql.ColumnasBoletos));
                // Allows up to 120 seconds for the query before the command times out.
                using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
                _filtros.AgregarParametros(cmd);

                var dt = new DataTable("Boletos");
                using (var da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                }

                // Set only after Fill succeeds. On an exception the flag and any previous
                // DataSource stay as they were.
                _yaConsulto = true;
                gridControl1.DataSource = dt;
                // Must run after binding, because the grid columns are created from the DataTable;
                // any column the query did not return is skipped.
                ConfigurarColumnas();

                GridViewHelper.AplicarTodasMejoras(gridView1);
                // Después del resto de las mejoras y de las sumas, para que la vista guardada no
                // las desacomode.
                ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, gridView1, null);
            }
            catch (Exception ex)
            {
                // The failure is logged and then shown to the user; the grid is not touched.
                ErroresUi.Registrar("FrmBoletosEstacionamiento.Consultar", ex, null);
                XtraMessageBox.Show(this, "No fue posible consultar los boletos:\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnReimprimirCarta_Click(object sender, EventArgs e)
        {
            DataRow fila = gridView1.GetFocusedDataRow();
            // Rejects three cases: no focused row, a result without an IdBoleto column, or a NULL
            // id.
            if (fila == null || !fila.Table.Columns.Contains("IdBoleto") || fila["IdBoleto"] == DBNull.Value)
            {
                XtraMessageBox.Show(this, "Consulte y elija el boleto cuya carta responsiva quiere reimprimir.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int idBoleto = Convert.ToInt32(fila["IdBoleto"]);
            // The permission is checked only after a valid row is chosen, so a user without a
            // selection gets the selection hint first.
            if (!RoleGuard.RequirePermission(this, "FUNC_EST_EXTRAVIADO", "Reimprimir la carta responsiva de un boleto extraviado"))
            {
                return;
            }

            try
            {
                (string, string)? carta = new EstacionamientoService().LeerCartaResponsiva(idBoleto);
                // A null result means the ticket has no letter.
                if (carta == null)
                {
                    XtraMessageBox.Show(this, "Ese boleto no tiene carta responsiva: solo la llevan los boletos que se marcaron como extraviados.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                CartaResponsivaPrintService.Imprimir(carta.Value.Item1, carta.Value.Item2, true);
            }
            catch (Exception ex)
            {
                // The ticket id is passed as context with the error.
                ErroresUi.Mostrar(this, "FrmBoletosEstacionamiento.ReimprimirCarta",
                    "No se pudo reimprimir la carta responsiva.", ex, $"IdBoleto={idBoleto}");
            }
        }

        /// <summary>
        /// Deja la cuadrícula con títulos en español, fechas y montos legibles y las tres
        /// columnas de dinero sumadas al pie.
        /// Las claves se quedan ocultas pero presentes: sirven para seguir identificando un
        /// boleto al reimprimir la carta responsiva.
        /// </summary>
        private void ConfigurarColumnas()
        {
            // The key columns get a null title, which hides them while keeping their values in the
            // row for the reprint.
            Columna("IdBoleto", null);
            Columna("IdVenta", null);
            Columna("Folio", "Folio");
            Columna("Estatus", "Estatus");
            Columna("Tienda", "Tienda");
            Columna("Placas", "Placas");
            Columna("Modelo", "Modelo");
            Columna("Color", "Color");
            Columna("TipoVehiculo", "Tipo");
            Columna("FechaEntrada", "Entró", "dd/MM/yyyy hh:mm tt");
            Columna("FechaSalida", "Salió", "dd/MM/yyyy hh:mm tt");
            Columna("NombreTarifa", "Tarifa");
            Columna("MinutosCobrados", "Minutos cobrados");
            Columna("ImporteTiempo", "Tiempo", "$#,##0.00", sumar: true);
            Columna("ImporteServicios", "Servicios", "$#,##0.00", sumar: true);
            Columna("Total", "Total", "$#,##0.00", sumar: true);
            Columna("BoletoExtraviado", "Extraviado");
            Columna("Recibio", "Recibió");
            Columna("Cobro", "Cobró");

            gridView1.BestFitColumns();
        }

        /// <summary>
        /// Sets up one grid column by field name. If the column is missing it returns. A null title
        /// hides the column and ignores format and sum. A format starting with "$" is applied as
        /// numeric, so "$#,##0.00" shows 1234.5 as $1,234.50. Any other format, such as "dd/MM/yyyy
        /// hh:mm tt", is applied as a date.
        /// </summary>
        private void Columna(string campo, string titulo, string formato = null, bool sumar = false)
        {
            GridColumn col = gridView1.Columns[campo];
            if (col == null)
            {
                return;
            }

            if (titulo == null)
            {
                col.Visible = false;
                return;
            }

            col.Caption = titulo;
            if (formato != null)
            {
                col.DisplayFormat.FormatType = formato.StartsWith("$")
                    ? DevExpress.Utils.FormatType.Numeric
                    : DevExpress.Utils.FormatType.DateTime;
                col.DisplayFormat.FormatString = formato;
            }
            if (sumar)
            {
                // The footer sum uses the same currency pattern as the cells.
                col.SummaryItem.SummaryType = SummaryItemType.Sum;
                col.SummaryItem.DisplayFormat = "{0:$#,##0.00}";
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when called from Dispose, not from a finalizer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a read-only grid with a footer for the sums and a bottom panel holding the
        /// reprint button. The grid is added before the panel, so the panel docks first and the
        /// Fill grid takes the rest of the form.
        /// </summary>
        private void InitializeComponent()
        {
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpAcciones = new FlowLayoutPanel();
            btnReimprimirCarta = new SimpleButton();
            ((ISupportInitialize)gridControl1).BeginInit();
            ((ISupportInitialize)gridView1).BeginInit();
            flpAcciones.SuspendLayout();
            SuspendLayout();
            //
            // gridControl1
            //
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 0);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(800, 450);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            gridView1.OptionsView.ShowFooter = true;
            //
            // flpAcciones
            //
            flpAcciones.AutoSize = true;
            flpAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpAcciones.Controls.Add(btnReimprimirCarta);
            flpAcciones.Dock = DockStyle.Bottom;
            flpAcciones.Name = "flpAcciones";
            flpAcciones.Padding = new Padding(6, 4, 6, 4);
            flpAcciones.TabIndex = 1;
            //
            // btnReimprimirCarta
            //
            btnReimprimirCarta.Name = "btnReimprimirCarta";
            btnReimprimirCarta.Size = new Size(230, 30);
            btnReimprimirCarta.TabIndex = 0;
            btnReimprimirCarta.Text = "Reimprimir carta responsiva…";
            btnReimprimirCarta.Click += BtnReimprimirCarta_Click;
            //
            // FrmBoletosEstacionamiento
            //
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(gridControl1);
            Controls.Add(flpAcciones);
            Name = "FrmBoletosEstacionamiento";
            Text = "Boletos: quién entró y quién salió";
            WindowState = FormWindowState.Maximized;
            Load += FrmBoletosEstacionamiento_Load;
            ((ISupportInitialize)gridControl1).EndInit();
            ((ISupportInitialize)gridView1).EndInit();
            flpAcciones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
