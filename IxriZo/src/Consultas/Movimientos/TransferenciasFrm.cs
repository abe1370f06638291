/*
 * A Windows Forms query screen that lists stock transfers as master rows and expands each into its
 * item lines. The filter bar raises Consultar, and CargarDatos then reads which tables and columns
 * the database has. It runs two queries sharing one WHERE clause, joins the results in a DataSet
 * relation, and binds the master table to the grid. Grid_VistaRegistrada styles each detail view
 * when it opens, using the schema saved by the last query. GridVacio_Dibujar shows a hint whenever
 * the grid has no rows, chosen from _aviso and _yaConsulto.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Windows.Forms;
using IxriZo.Consultas;
using IxriZo.Helpers;
using IxriZo.Reportes;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using System.Drawing;
using IxriZo.Diagnostico;

namespace IxriZo.Consultas.Movimientos
{
    /// <summary>
    /// Consulta de los traspasos: el folio (<c>Transferencias.Folio</c>) y la merma por talla
    /// (<c>Llego</c>/<c>Perdido</c>/<c>Regreso</c>).
    /// </summary>
    public class TransferenciasFrm : XtraForm
    {
        /// <summary>
        /// Filter bar created in ConfigurarUi; it supplies the WHERE text and its command
        /// parameters and raises Consultar and Limpiado.
        /// </summary>
        private FiltroMovimientosBar _filtros;
        /// <summary>
        /// Together with _aviso this picks the empty-grid text; a non-null _aviso wins over both
        /// default messages.
        /// </summary>
        private bool _yaConsulto;
        private string _aviso;
        /// <summary>
        /// Schema from the most recent query; it stays null until the first successful read, so the
        /// detail-view setup checks it with ?.
        /// </summary>
        private TransferenciasConsultaSql.Esquema _esquema;
        private IContainer components;
        private GridControl gridControl1;
        private GridView gridView1;

        public TransferenciasFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _filtros = FiltroMovimientosBar.Montar(this);
            // Bringing the Fill-docked grid to the front makes WinForms lay it out last, so it
            // only takes the space other docked controls leave.
            gridControl1.BringToFront();
            _filtros.Consultar += CargarDatos;
            // Clearing returns the form to its initial state, so the empty grid shows the "choose
            // dates" prompt again.
            _filtros.Limpiado += () => { gridControl1.DataSource = null; _yaConsulto = false; _aviso = null; };
            _filtros.MostrarFiltros(tienda: false, almacen: true, caja: false, cajero: true, vendedor: false);

            gridView1.CustomDrawEmptyForeground += GridVacio_Dibujar;
            // A detail view for a master row's relation is created when the row is expanded, so
            // its columns can only be set up from this event.
            gridControl1.ViewRegistered += Grid_VistaRegistrada;
        }

        private void TransferenciasFrm_Load(object sender, EventArgs e)
        {
            _filtros.CargarCatalogos();
        }

        private void GridVacio_Dibujar(object sender, CustomDrawEventArgs e)
        {
            // The text is painted only while there are no data rows.
            if (gridView1.DataRowCount > 0) return;
            string texto = _aviso ?? (_yaConsulto
                ? "No hay traspasos con esos filtros. " +
                  "Los que se hicieron antes de que la base tuviera el documento del traspaso se ven " +
                  "en Movimientos de almacén, tipo Transferencia."
                : "Elija las fechas y los almacenes, y presione Consultar.");

            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The text box is inset 16 px on each side and 24 px from the top, 64 px tall; on a 20
            // px wide grid, 20 − 32 is negative, so Math.Max gives width 0.
            var area = new Rectangle(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), 64);
            e.Graphics.DrawString(texto, gridControl1.Font, SystemBrushes.GrayText, area, fmt);
        }

        private void CargarDatos()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("CargarDatos", "C:\\ixrizo-inst\\IxriZo\\Consultas\\Movimientos\\TransferenciasFrm.cs");
                // The schema is read again on every query, so the columns and captions follow
                // whatever the current database has.
                TransferenciasConsultaSql.Esquema esquema = TransferenciasConsultaSql.Leer(cnn);
                _esquema = esquema;
                _yaConsulto = true;

                // Without the transfer tables nothing is queried; the grid is emptied and
                // repainted so the notice shows in place of rows.
                if (!esquema.Tablas)
                {
                    gridControl1.DataSource = null;
                    _aviso = "Esta base todavía no tiene el documento del traspaso (tablas Transferencias y " +
                             "DetalleTransferencias). Corra Administración → Verificar y reparar tablas. " +
                             "Mientras tanto, los traspasos se ven en Movimientos de almacén, tipo Transferencia.";
                    gridView1.Invalidate();
                    return;
                }

                _aviso = null;
                // Both queries use the same filter, so the detail lines match the transfers
                // returned in the master table.
                string where = _filtros.ConstruirWhere(TransferenciasConsultaSql.ColumnasBarra(esquema));
                DataTable traspasos = Llenar(cnn, TransferenciasConsultaSql.Traspasos(esquema, where), "Traspasos");
                DataTable renglones = Llenar(cnn, TransferenciasConsultaSql.Renglones(esquema, where), "Renglones");

                var ds = new DataSet("ConsultaTraspasos");
                ds.Tables.Add(traspasos);
                ds.Tables.Add(renglones);
                // The relation name becomes the detail level name that Grid_VistaRegistrada
                // checks; false skips constraints, so a line with no matching master row does not
                // throw.
                ds.Relations.Add("Renglones",
                    traspasos.Columns["IdTransferencia"], renglones.Columns["IdTransferencia"], false);

                gridControl1.DataSource = traspasos;
                // Columns are best-fitted before some are hidden or renamed, and the saved layout
                // is applied last so it overrides these defaults.
                gridView1.BestFitColumns();
                ConfigurarColumnas(esquema);
                GridViewHelper.AplicarTodasMejoras(gridView1);
                FormatosMaestro();
                ConsultaVistasLayoutHelper.AplicarVistaGuardada(this, gridView1);
            }
            catch (Exception ex)
            {
                // The error is logged and shown, and the using block disposes the connection; the
                // grid keeps whatever it showed before.
                ErroresUi.Registrar("TransferenciasFrm.Consultar", ex);
                XtraMessageBox.Show("No fue posible consultar los traspasos:\n" + ex.Message,
                    "Consulta de traspasos", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private DataTable Llenar(SqlConnection cnn, string sql, string nombre)
        {
            // Each command gets its own copy of the filter parameters, because both SQL texts use
            // the same WHERE with its placeholders.
            using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 120 };
            _filtros.AgregarParametros(cmd);
            var tabla = new DataTable(nombre);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(tabla);
            return tabla;
        }

        private void ConfigurarColumnas(TransferenciasConsultaSql.Esquema e)
        {
            // A null title hides the column; IdTransferencia stays in the table because the
            // relation needs it as the key.
            Columna(gridView1, "IdTransferencia", null);
            Columna(gridView1, "Folio", "Folio");
            Columna(gridView1, "Fecha", "Fecha");
            Columna(gridView1, "Estatus", "Estatus");
            Columna(gridView1, "Origen", "Sale de");
            Columna(gridView1, "Destino", "Va a");
            // The user column gets a caption only when the schema reports both the user and the
            // user-name flags.
            Columna(gridView1, "Quien", e.Usuario && e.UsuarioNombre ? "Capturó" : null);
            Columna(gridView1, "Renglones", "Renglones");
            Columna(gridView1, "Enviado", "Enviado");
            Columna(gridView1, "Llego", "Llegó");
            Columna(gridView1, "Perdido", e.Merma ? "Perdido" : null);
            Columna(gridView1, "Regreso", e.Devuelta ? "Regresó" : null);
            // Pending quantity is shown only when both the received and loss columns exist.
            Columna(gridView1, "EnCamino", e.Recibida && e.Merma ? "En camino" : null);
            Columna(gridView1, "FechaEnvio", e.FechaEnvio ? "Enviado el" : null);
            Columna(gridView1, "FechaRecepcion", e.FechaRecepcion ? "Recibido el" : null);
            Columna(gridView1, "OrdenResurtido", e.OrdenResurtido ? "Orden de resurtido" : null);
            Columna(gridView1, "Observaciones", e.Observaciones ? "Observaciones" : null);
        }

        private void FormatosMaestro()
        {
            // A 12-hour clock with an AM/PM marker, for example 05/03/2024 02:30 PM.
            Formato(gridView1, "Fecha", FormatType.DateTime, "dd/MM/yyyy hh:mm tt");
            Formato(gridView1, "FechaEnvio", FormatType.DateTime, "dd/MM/yyyy hh:mm tt");
            Formato(gridView1, "FechaRecepcion", FormatType.DateTime, "dd/MM/yyyy hh:mm tt");
            Formato(gridView1, "Renglones", FormatType.Numeric, "n0");
            foreach (string campo in new[] { "Enviado", "Llego", "Perdido", "Regreso", "EnCamino" })
                Formato(gridView1, campo, FormatType.Numeric, "#,##0.####");
        }

        private void Grid_VistaRegistrada(object sender, ViewOperationEventArgs e)
        {
            // Only the detail level built from the "Renglones" relation is styled here.
            if (!(e.View is GridView vista) || vista.LevelName != "Renglones") return;

            TransferenciasConsultaSql.Esquema esquema = _esquema;
            vista.OptionsBehavior.Editable = false;
            vista.OptionsView.ShowGroupPanel = false;
            Columna(vista, "IdTransferencia", null);
            Columna(vista, "Linea", esquema?.Linea == true ? "#" : null);
            Columna(vista, "Clave", "Clave");
            Columna(vista, "Articulo", esquema?.ArticuloNombre == true ? "Artículo" : null);
            Columna(vista, "Talla", esquema?.Talla == true ? "Talla" : null);
            Columna(vista, "Enviado", "Enviado");
            Columna(vista, "Llego", "Llegó");
            Columna(vista, "Perdido", esquema?.Merma == true ? "Perdido" : null);
            Columna(vista, "Regreso", esquema?.Devuelta == true ? "Regresó" : null);
            // When esquema is null the first test is false, so && skips esquema.Merma and no null
            // dereference happens.
            Columna(vista, "EnCamino", esquema?.Recibida == true && esquema.Merma ? "En camino" : null);
            foreach (string campo in new[] { "Enviado", "Llego", "Perdido", "Regreso", "EnCamino" })
                Formato(vista, campo, FormatType.Numeric, "#,##0.####");
            vista.BestFitColumns();
        }

        /// <summary>
        /// Columns missing from the query result are skipped; null hides the column, and any other
        /// value becomes its caption.
        /// </summary>
        private static void Columna(GridView vista, string campo, string titulo)
        {
            GridColumn col = vista.Columns[campo];
            if (col == null) return;
            if (titulo == null) col.Visible = false;
            else col.Caption = titulo;
        }

        /// <summary>
        /// As in Columna, a column that is not present is ignored.
        /// </summary>
        private static void Formato(GridView vista, string campo, FormatType tipo, string formato)
        {
            GridColumn col = vista.Columns[campo];
            if (col == null) return;
            col.DisplayFormat.FormatType = tipo;
            col.DisplayFormat.FormatString = formato;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// A single read-only grid fills the maximized form with its group panel shown, and Load
        /// triggers the catalog loading.
        /// </summary>
        private void InitializeComponent()
        {
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            ((ISupportInitialize)gridControl1).BeginInit();
            ((ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();

            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 0);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(800, 450);
            gridControl1.TabIndex = 0;
            gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });

            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;

            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(gridControl1);
            Name = "TransferenciasFrm";
            Text = "Consulta de traspasos";
            WindowState = FormWindowState.Maximized;
            Load += TransferenciasFrm_Load;

            ((ISupportInitialize)gridControl1).EndInit();
            ((ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
