/*
 * Lists replenishment orders still waiting to be filled, meaning status Pendiente or Parcial, and
 * hands the chosen one to FrmSurtirOrden. On Load the warehouse lookup is filled from
 * dbo.Almacenes and preselected with Program.IdAlmacen when it has a value. Consultar checks the
 * schema, builds one query with optional warehouse and CandadoFranquicia filters, binds the result
 * to the grid and formats its columns through gfc. Surtir runs from the button or a double click.
 * It needs a focused row with a positive id and a passed permission check, and it reruns Consultar
 * when the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Inventario
{
    /// <summary>
    /// La bandeja de órdenes de resurtido pendientes de un almacén — el que surte
    /// una sucursal. Elija el almacén, ordene por días, un doble clic y a surtir.
    /// </summary>
    public sealed class FrmSurtirOrdenes : XtraForm
    {
        private System.ComponentModel.IContainer components = null;
        private LookUpEdit _lueSurte;
        private SimpleButton _btnConsultar;
        private SimpleButton _btnSurtir;
        private DevExpress.XtraGrid.GridControl _grid;
        private GridView _view;
        private LabelControl _lblAviso;
        private System.Windows.Forms.FlowLayoutPanel barra;
        private LabelControl lbl;

        public FrmSurtirOrdenes()
        {
            InitializeComponent();
            // ConfigurarUi has to run after InitializeComponent, because it wires events on
            // controls created there, which would still be null before it.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            foreach (var b in new SimpleButton[] { _btnConsultar, _btnSurtir })
                b.Margin = new Padding(3, 4, 3, 4);

            _btnConsultar.Click += (_, _) => Consultar();
            _btnSurtir.Click += (_, _) => Surtir();
            _view.DoubleClick += (_, _) => Surtir();

            // Loading on Load means a failed query only logs a warning, and the form still opens
            // with an empty lookup.
            Load += (_, _) => CargarAlmacenes();
        }

        private void CargarAlmacenes()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                var dt = new DataTable();
                using var da = new SqlDataAdapter(
                    @"SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes ORDER BY Nombre", cn);
                da.Fill(dt);
                _lueSurte.Properties.DataSource = dt;
                _lueSurte.Properties.DisplayMember = "Nombre";
                _lueSurte.Properties.ValueMember = "IdAlmacen";
                _lueSurte.Properties.Columns.Clear();
                _lueSurte.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén"));
                if (Program.IdAlmacen.HasValue) _lueSurte.EditValue = Program.IdAlmacen.Value;
            }
            catch (Exception ex) { AppLogger.Warn("[FrmSurtirOrdenes] almacenes: " + ex.Message); }
        }

        private void Consultar()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // Checking the schema first turns a missing-table database into a message in the
                // status label instead of an exception from the query.
                if (!OrdenResurtidoService.EsquemaDisponible(cn))
                {
                    _lblAviso.Text = "Esta base no tiene las tablas de resurtido (migración V503). Corra Administración → Verificar y reparar tablas.";
                    return;
                }
                // candado is a SQL fragment from ReporteFiltros.CandadoFranquicia, keyed on column
                // o.IdAlmacenSurte and appended verbatim to the WHERE clause.
                string candado = ReporteFiltros.CandadoFranquicia(null, null, "o.IdAlmacenSurte");
                string almacen = _lueSurte.EditValue != null && _lueSurte.EditValue != DBNull.Value ? " AND o.IdAlmacenSurte = @surte" : "";
                var dt = new DataTable();
                // El atraso se calcula con la hora del SERVIDOR, no con la de la máquina.
                using var cmd = new SqlCommand($@"
SELECT o.IdOrdenResurtido,
       ISNULL(o.Folio,'')     AS Folio,
       o.Fecha,
       ISNULL(asol.Nombre,'') AS Pide,
       ISNULL(asur.Nombre,'') AS Surte,
       ISNULL(o.Estatus,'')   AS Estatus,
       Pedido    = ISNULL((SELECT SUM(ISNULL(d.CantidadPedida,0)) FROM dbo.DetalleOrdenResurtido d
                           WHERE d.IdOrdenResurtido = o.IdOrdenResurtido), 0),
       Surtido   = ISNULL((SELECT SUM(ISNULL(d.CantidadSurtida,0)) FROM dbo.DetalleOrdenResurtido d
                           WHERE d.IdOrdenResurtido = o.IdOrdenResurtido), 0),
       Pendiente = ISNULL((SELECT SUM(CASE WHEN ISNULL(d.CantidadPedida,0) - ISNULL(d.CantidadSurtida,0) > 0
                                           THEN ISNULL(d.CantidadPedida,0) - ISNULL(d.CantidadSurtida,0)
                                           ELSE 0 END)
                           FROM dbo.DetalleOrdenResurtido d
                           WHERE d.IdOrdenResurtido = o.IdOrdenResurtido), 0),
       Dias = DATEDIFF(DAY, o.Fecha, {HorarioSistema.SqlAhora()})
FROM dbo.OrdenesResurtido o
LEFT JOIN dbo.Almacenes asol ON asol.IdAlmacen = o.IdAlmacenSolicita
LEFT JOIN dbo.Almacenes asur ON asur.IdAlmacen = o.IdAlmacenSurte
WHERE o.Estatus IN (@p, @pa) {almacen} {candado}
ORDER BY o.Fecha", cn);
                // In the query, Pendiente sums only positive remainders per line. A line with 5
                // ordered and 7 filled counts 0, not -2, so it cannot hide another line that is
                // still short by 2.
                cmd.Parameters.AddWithValue("@p", "Pendiente");
                cmd.Parameters.AddWithValue("@pa", "Parcial");
                if (almacen.Length > 0) cmd.Parameters.AddWithValue("@surte", _lueSurte.EditValue);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                _grid.DataSource = dt;

                // gfc skips any name the view did not auto-create. The "n4" format shows
                // quantities with four decimals, right-aligned.
                gfc("Folio", "Folio", 130); gfc("Fecha", "Pedida", 100);
                gfc("Pide", "Pide", 160); gfc("Surte", "Surte", 150); gfc("Estatus", "Estatus", 90);
                gfc("Pedido", "Pedido", 90, "n4"); gfc("Surtido", "Surtido", 90, "n4");
                gfc("Pendiente", "Falta", 90, "n4"); gfc("Dias", "Días", 55, "n0");
                // The id stays in the data source but is hidden, because Surtir reads it from the
                // focused row.
                if (_view.Columns["IdOrdenResurtido"] != null) _view.Columns["IdOrdenResurtido"].Visible = false;

                // Una orden de una semana o más se pinta en ámbar.
                _view.RowStyle += (_, e) =>
                {
                    // Negative handles are group or special rows that have no data row to read.
                    if (e.RowHandle < 0) return;
                    var d = _view.GetRowCellValue(e.RowHandle, "Dias");
                    if (d == null || d == DBNull.Value) return;
                    // Dias counts day boundaries crossed, not elapsed hours. An order placed late
                    // in the day seven calendar days ago gives 7 and turns amber even though fewer
                    // than 168 hours have passed.
                    if (Convert.ToInt32(d) >= 7)
                    {
                        e.Appearance.BackColor = Color.FromArgb(255, 235, 205);
                        e.Appearance.ForeColor = Color.FromArgb(120, 60, 0);
                    }
                };
                GridViewHelper.AplicarTodasMejoras(_view);
                _lblAviso.Text = dt.Rows.Count == 0
                    ? "No hay órdenes pendientes de surtir para ese almacén."
                    : $"{dt.Rows.Count} orden(es) esperando. En ámbar, las que llevan una semana o más "
                      + "sin surtirse: una orden vieja sin atender es la sucursal que vuelve al teléfono.";
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar("FrmSurtirOrdenes.Consultar", ex);
                XtraMessageBox.Show("No se pudo consultar: " + ex.Message, "Surtir órdenes",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Surtir()
        {
            var id = _view.GetFocusedRowCellValue("IdOrdenResurtido");
            // A missing or DBNull id becomes 0, which the next check treats as no selection, for
            // example on an empty grid.
            int idOrden = id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
            if (idOrden <= 0)
            {
                XtraMessageBox.Show("Elija una orden.", "Surtir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The permission check comes after the selection check, so a user with no row focused
            // gets the selection hint first.
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_RESURTIDO_SURTIR", "Surtir una orden de resurtido"))
                return;
            using var frm = new FrmSurtirOrden(idOrden);
            // Only an OK result reloads the list, so a cancelled dialog leaves the grid as it was.
            if (frm.ShowDialog(this) == DialogResult.OK) Consultar();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lueSurte = new DevExpress.XtraEditors.LookUpEdit();
            _btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            _btnSurtir = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblAviso = new DevExpress.XtraEditors.LabelControl();

            this.Text = "Surtir órdenes de resurtido";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(980, 520);
            this.MinimumSize = new Size(760, 400);

            barra = new System.Windows.Forms.FlowLayoutPanel();
            barra.Dock = System.Windows.Forms.DockStyle.Top;
            barra.AutoSize = true;
            barra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            barra.WrapContents = true;
            barra.FlowDirection = FlowDirection.LeftToRight;
            barra.Padding = new Padding(8, 6, 8, 6);
            lbl = new LabelControl { Text = "Almacén que surte:" };
            lbl.AutoSizeMode = LabelAutoSizeMode.None;
            lbl.Size = new Size(110, 20);
            lbl.Margin = new Padding(2, 9, 4, 4);
            _lueSurte.Size = new Size(220, 22); _lueSurte.Margin = new Padding(2, 7, 10, 4);
            _lueSurte.Properties.NullText = "(todos)";
            _btnConsultar.Size = new Size(100, 28); _btnConsultar.Text = "Consultar";
            _btnSurtir.Size = new Size(100, 28); _btnSurtir.Text = "Surtir…";
            barra.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, _lueSurte, _btnConsultar, _btnSurtir });

            _lblAviso.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblAviso.Height = 34;
            _lblAviso.AutoSizeMode = LabelAutoSizeMode.None;
            _lblAviso.Padding = new Padding(10, 8, 10, 4);
            _lblAviso.Text = "Elija el almacén que surte y presione Consultar. Aquí sale lo que las sucursales pidieron y todavía no se les manda.";

            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _view; _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false; _view.OptionsView.ShowGroupPanel = false;

            Controls.Add(_grid);
            Controls.Add(_lblAviso);
            Controls.Add(barra);
        }

        /// <summary>
        /// Sets caption and width of an existing grid column. A non-empty fmt also makes the
        /// display numeric with that format string and aligns the cells to the right.
        /// </summary>
        private void gfc(string campo, string titulo, int ancho, string fmt = "")
        {
            GridColumn col = _view.Columns[campo];
            if (col == null) return;
            col.Caption = titulo; col.Width = ancho;
            // With an empty fmt the column keeps its default format and alignment.
            if (fmt.Length > 0) { col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric; col.DisplayFormat.FormatString = fmt; col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far; }
        }
    }
}
