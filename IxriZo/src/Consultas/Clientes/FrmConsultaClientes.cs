/*
 * Lists the rows of the vw_clientes view in a read-only DevExpress grid, filtered by a client-type
 * combo, and opens a client dialog to add, view or edit the focused row. The constructor wires the
 * type strip, saved views and toolbar, but loading waits for the Load event. CargarDatos opens a
 * new connection on each call, builds the SELECT and rebinds the grid. AbrirCaptura takes the id
 * from the focused row and reloads the grid after the dialog closes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Consultas;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Clientes
{
    public class FrmConsultaClientes : XtraForm
    {
        private System.ComponentModel.IContainer components;
        private BarManager barManager1;
        private Bar bar2;
        private BarButtonItem barBtnAgregar;
        private BarButtonItem barBtnAbrir;
        private BarButtonItem barBtnEditar;
        private BarButtonItem barBtnCerrar;
        private BarDockControl barDockControlTop;
        private BarDockControl barDockControlBottom;
        private BarDockControl barDockControlLeft;
        private BarDockControl barDockControlRight;
        private GridControl gridControl1;
        private GridView gridView1;

        /// <summary>
        /// Created here rather than in InitializeComponent, then handed to the type-strip helper in
        /// the constructor.
        /// </summary>
        private readonly ComboBoxEdit _cboTipo = new();
        private readonly CheckEdit _chkAgrupar = new();

        public FrmConsultaClientes()
        {
            InitializeComponent();

            // Franja reporte + vistas guardadas.
            TipoClienteReporte.AgregarFranja(this, _cboTipo, _chkAgrupar, gridView1);
            ConsultaVistasLayoutHelper.Attach(this);

            barBtnAgregar.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Nuevo);
            barBtnAbrir.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Consultar);
            barBtnEditar.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Editar);
            barBtnCerrar.ItemClick += (_, __) => Close();
            ConsultaVistasLayoutHelper.MarcarCerrarVentana(barBtnCerrar);
            Load += (_, __) =>
            {
                TipoClienteReporte.CargarCombo(_cboTipo);
                // Subscribing after the combo is filled keeps the fill itself from starting loads,
                // so the explicit call below does the first load.
                _cboTipo.SelectedIndexChanged += (_, _) => CargarDatos();
                CargarDatos();
            };
        }

        public void CargarDatos()
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // Sin blobs
            string colsSql = Helpers.SqlColumnas.SelectSinBlobs(cn, "dbo.vw_clientes");
            // The type column and filter are added only when the view exposes TipoCliente, checked
            // by a text search of the generated column list.
            bool teneTipo = colsSql.IndexOf("[TipoCliente]", StringComparison.OrdinalIgnoreCase) >= 0;
            // WHERE 1 = 1 lets an optional condition be appended without first checking whether
            // one already exists.
            using var cmd = new SqlCommand(
                "SELECT " + colsSql
                + (teneTipo ? TipoClienteReporte.SelectComa("TipoCliente", "Tipo de cliente") : "")
                + " FROM vw_clientes WHERE 1 = 1"
                + (teneTipo ? TipoClienteReporte.Where("TipoCliente", _cboTipo) : ""), cn);
            if (teneTipo)
                TipoClienteReporte.AgregarParametro(cmd, _cboTipo);
            var dt = new DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, "FrmConsultaClientes");
            // The raw column is dropped after filling, so only the aliased "Tipo de cliente"
            // column reaches the grid.
            if (dt.Columns.Contains("TipoCliente")) dt.Columns.Remove("TipoCliente");
            TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
            gridControl1.DataSource = dt;
            gridView1.BestFitColumns();
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);
            TipoClienteReporte.PrepararGrid(gridView1, _chkAgrupar.Checked, "Tipo de cliente");

            // Ocultar columna ID
            var colId = gridView1.Columns.Cast<GridColumn>()
                .FirstOrDefault(c => c.FieldName.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                                     c.FieldName.Equals("id_cliente", StringComparison.OrdinalIgnoreCase) ||
                                     c.FieldName.Equals("IdCliente", StringComparison.OrdinalIgnoreCase));
            // Only the first match among the three id names is hidden.
            if (colId != null) colId.Visible = false;
        }

        private void AbrirCaptura(ModoCapturaConsulta modo)
        {
            // Nuevo never needs a selection, so the id stays null and the check below lets it
            // through.
            int? id = modo == ModoCapturaConsulta.Nuevo ? null :
                ObtenerIdSeleccionado("id", "id_cliente", "IdCliente");

            if (modo != ModoCapturaConsulta.Nuevo && id == null)
            {
                XtraMessageBox.Show("Seleccione un registro.", "Consulta",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var frm = new FrmCliente(modo, id);
            frm.ShowDialog(this);
            // Reloads whatever the dialog's outcome, so the grid reflects any saved change.
            CargarDatos();
        }

        /// <summary>
        /// Tries each name in order and returns the first existing column whose focused value
        /// parses as an int. For example, with no "id" column but "id_cliente" = 42, it returns 42.
        /// Null, DBNull or non-numeric values fall through to the next name, and the method returns
        /// null when none match.
        /// </summary>
        private int? ObtenerIdSeleccionado(params string[] campos)
        {
            foreach (var c in campos)
            {
                if (gridView1.Columns[c] != null)
                {
                    var val = gridView1.GetFocusedRowCellValue(c);
                    if (val != null && val != DBNull.Value && int.TryParse(val.ToString(), out int id))
                        return id;
                }
            }
            return null;
        }

        /// <summary>
        /// The container owns the bar manager, so it is disposed only on explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The button Ids 0 to 3 stay below MaxItemId 4.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new BarManager(components);
            bar2 = new Bar();
            barBtnAgregar = new BarButtonItem();
            barBtnAbrir = new BarButtonItem();
            barBtnEditar = new BarButtonItem();
            barBtnCerrar = new BarButtonItem();
            barDockControlTop = new BarDockControl();
            barDockControlBottom = new BarDockControl();
            barDockControlLeft = new BarDockControl();
            barDockControlRight = new BarDockControl();
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();

            // barManager1
            barManager1.Bars.AddRange(new Bar[] { bar2 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new BarItem[] { barBtnAgregar, barBtnAbrir, barBtnEditar, barBtnCerrar });
            barManager1.MainMenu = bar2;
            barManager1.MaxItemId = 4;

            // bar2
            bar2.BarName = "Tools";
            bar2.DockCol = 0;
            bar2.DockRow = 0;
            bar2.DockStyle = BarDockStyle.Top;
            bar2.LinksPersistInfo.AddRange(new LinkPersistInfo[]
            {
                new LinkPersistInfo(barBtnAgregar),
                new LinkPersistInfo(barBtnAbrir),
                new LinkPersistInfo(barBtnEditar),
                new LinkPersistInfo(barBtnCerrar)
            });
            bar2.OptionsBar.MultiLine = true;
            bar2.OptionsBar.UseWholeRow = true;
            bar2.Text = "Tools";

            // barBtnAgregar
            barBtnAgregar.Caption = "Agregar";
            barBtnAgregar.Id = 0;
            barBtnAgregar.Name = "barBtnAgregar";

            // barBtnAbrir
            barBtnAbrir.Caption = "Abrir";
            barBtnAbrir.Id = 1;
            barBtnAbrir.Name = "barBtnAbrir";

            // barBtnEditar
            barBtnEditar.Caption = "Editar";
            barBtnEditar.Id = 2;
            barBtnEditar.Name = "barBtnEditar";

            // barBtnCerrar
            barBtnCerrar.Caption = "Cerrar";
            barBtnCerrar.Id = 3;
            barBtnCerrar.Name = "barBtnCerrar";

            // gridControl1
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new Point(0, 30);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(900, 520);
            gridControl1.TabIndex = 4;
            gridControl1.ViewCollection.AddRange(new BaseView[] { gridView1 });

            // gridView1
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;

            // FrmConsultaClientes
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 550);
            Controls.Add(gridControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "FrmConsultaClientes";
            Text = "Consulta de Clientes";
            WindowState = FormWindowState.Maximized;
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
