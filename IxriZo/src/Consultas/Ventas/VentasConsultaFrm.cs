/*
 * Shows a sales list filtered by date range, client, stores, registers, cashiers and sellers. It
 * builds one SQL SELECT over the ventas table, and each join, column and filter clause is included
 * only if the database actually has the matching column. Load fills the pick lists and sets the
 * period to the current month. The Consultar button runs CargarDatos, which binds the result to a
 * read-only grid. The focused row can be sent to a client-reassignment form, and the grid reloads
 * only when that form applies a change.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Consultas.Ventas
{
    public class VentasConsultaFrm : DevExpress.XtraEditors.XtraForm
    {
        private DateEdit dtDesde;
        private DateEdit dtHasta;
        private LookUpEdit lkpCliente;
        private System.ComponentModel.IContainer components;
        private GridControl gridControl1;
        private GridView gridView1;
        private FlowLayoutPanel panelFiltros;
        private Panel celdaTienda;
        private Panel celdaCaja;
        private Panel celdaCajero;
        private Panel celdaVendedor;
        private CheckedComboBoxEdit cboTiendas;
        private CheckedComboBoxEdit cboCajas;
        private CheckedComboBoxEdit cboCajeros;
        private CheckedComboBoxEdit cboVendedores;
        private LabelControl lblTiendas;
        private LabelControl lblCajas;
        private LabelControl lblCajeros;
        private LabelControl lblVendedores;
        private SimpleButton btnConsultar;

        public VentasConsultaFrm()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            // Must run after InitializeComponent, because it appends to panelFiltros, which is
            // null until then. Since it runs later, the date and client fields flow after the
            // Consultar button.
            ConstruirFiltrosFechaCliente();
        }

        /// <summary>Filtros añadidos al arrancar: Desde, Hasta y Cliente, más el
        /// botón para cambiar el cliente de la venta seleccionada, en el mismo
        /// panel de filtros que el resto.</summary>
        private void ConstruirFiltrosFechaCliente()
        {
            // These editors are created here rather than in InitializeComponent, and Load and
            // CargarDatos rely on them already existing.
            dtDesde = new DateEdit { Size = new System.Drawing.Size(120, 20) };
            dtHasta = new DateEdit { Size = new System.Drawing.Size(120, 20) };
            lkpCliente = new LookUpEdit { Size = new System.Drawing.Size(240, 20) };

            // Corrige el cliente de la venta seleccionada; si se aplica, se recarga.
            var btnCambiarCliente = new SimpleButton
            {
                Text = "Cambiar de cliente…",
                Size = new System.Drawing.Size(150, 23),
                ToolTip = "Corrige el cliente de la venta seleccionada (error de captura), o cede su cuenta por cobrar a otro cliente.",
            };
            btnCambiarCliente.Click += (_, __) => CambiarClienteSeleccionada();

            panelFiltros.Controls.Add(IxriZo.Helpers.UiReflujo.Campo("Desde:", dtDesde, 120, 48, 26));
            panelFiltros.Controls.Add(IxriZo.Helpers.UiReflujo.Campo("Hasta:", dtHasta, 120, 48, 26));
            panelFiltros.Controls.Add(IxriZo.Helpers.UiReflujo.Campo("Cliente:", lkpCliente, 240, 52, 26));
            panelFiltros.Controls.Add(IxriZo.Helpers.UiReflujo.CampoSuelto(btnCambiarCliente, 150, 26));
        }

        /// <summary>Abre el formulario de reasignación de cliente para la venta
        /// seleccionada.</summary>
        private void CambiarClienteSeleccionada()
        {
            // Tries the column names in this order, and the first present column with a positive
            // integer wins. For example, if IdVenta is absent and id holds 57, idVenta becomes 57.
            // Null, DBNull, non-numeric or non-positive values fall through to the next name.
            int idVenta = 0;
            foreach (var col in new[] { "IdVenta", "id_venta", "id" })
            {
                if (gridView1.Columns[col] == null) continue;
                var v = gridView1.GetFocusedRowCellValue(col);
                if (v != null && v != DBNull.Value && int.TryParse(v.ToString(), out var n) && n > 0)
                {
                    idVenta = n;
                    break;
                }
            }
            // Reached when no focused row exists or none of the names yields a usable id.
            if (idVenta <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Seleccione una venta del listado.", "Cambiar de cliente",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Recargar sólo si se aplicó; si se cancela, el listado sigue igual.
            if (IxriZo.Ventas.FrmReasignarCliente.Abrir(this,
                    IxriZo.Core.Ventas.ReasignacionClientePlan.TipoDocumento.Venta,
                    idVenta))
            {
                // Reloads with whatever filters are currently set, not the ones used for the last
                // load.
                CargarDatos();
            }
        }

        private void VentasConsultaFrm_Load(object sender, EventArgs e)
        {
            // The register list starts with an empty store list and is refilled from the checked
            // stores each time the store selection changes.
            ReporteFiltros.CargarTiendas(cboTiendas);
            ReporteFiltros.CargarCajas(cboCajas, Array.Empty<int>());

            ReporteFiltros.CargarCajeros(cboCajeros);
            ReporteFiltros.CargarVendedores(cboVendedores);

            // La caja depende de la tienda seleccionada.
            cboTiendas.EditValueChanged += (_, __) =>
                ReporteFiltros.CargarCajas(cboCajas, ReporteFiltros.Seleccionados(cboTiendas));

            ReporteFiltros.CargarClientes(lkpCliente);

            // Periodo inicial: mes en curso.
            var hoy = Configuracion.HorarioSistema.Ahora();
            // If the current time is 15:30 on the 17th, Desde becomes the 1st and Hasta the 17th
            // with no time part. The query's DATEADD makes that whole last day count.
            dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1);
            dtHasta.DateTime = hoy.Date;
        }

        private void CargarDatos()
        {
            // A new table is created on every call, so the grid gets a fresh source and results of
            // earlier queries are not merged.
            var dt = new DataTable("Ventas");

            using var conn = SqlConnectionFactory.OpenNew("CargarDatos", "C:\\ixrizo-inst\\IxriZo\\Consultas\\Ventas\\VentasConsultaFrm.cs");

            // Each probe decides whether the matching select column, join and filter are emitted
            // at all. With no IdCaja, for example, there is no Caja column and no register filter.
            bool tieneTienda = ReporteFiltros.ColExiste(conn, "Ventas", "IdTienda");
            bool tieneCaja = ReporteFiltros.ColExiste(conn, "Ventas", "IdCaja");
            bool tieneVend = ReporteFiltros.ColExiste(conn, "Ventas", "IdVendedor");
            // Descripción de la caja; respaldo "Caja N".
            string selTienda = tieneTienda ? ", t.Nombre AS Tienda" : "";
            string selCaja = tieneCaja
                ? ", ISNULL(NULLIF(c.Descripcion,''),'Caja '+CAST(c.NumeroCaja AS nvarchar(10))) AS Caja"
                : "";
            string joinTienda = tieneTienda ? " LEFT JOIN dbo.Tiendas t ON t.IdTienda = v.IdTienda" : "";
            string joinCaja = tieneCaja ? " LEFT JOIN dbo.Cajas c ON c.IdCaja = v.IdCaja" : "";
            // El cajero es el usuario de la venta, en Usuarios.
            bool tieneAlmacen = ReporteFiltros.ColExiste(conn, "Ventas", "IdAlmacen");
            // Unlike the other optional parts, the cashier column and join are always included.
            string selCajero = ", u.Nombre AS Cajero";
            string joinCajero = " LEFT JOIN dbo.Usuarios u ON u.IdUsuario = v.IdUsuario";
            string selVend = tieneVend ? ", ve.Nombre AS Vendedor" : "";
            string joinVend = tieneVend ? " LEFT JOIN dbo.Vendedores ve ON ve.IdVendedor = v.IdVendedor" : "";
            string selAlm = tieneAlmacen ? ", a.Nombre AS Almacen" : "";
            string joinAlm = tieneAlmacen ? " LEFT JOIN dbo.Almacenes a ON a.IdAlmacen = v.IdAlmacen" : "";
            string selIds = tieneTienda ? ReporteFiltros.FiltroTiendaCandado("v.IdTienda", cboTiendas) : "";
            string fCaja = tieneCaja ? ReporteFiltros.InClause("v.IdCaja", ReporteFiltros.Seleccionados(cboCajas)) : "";
            string fCajero = ReporteFiltros.InClause("v.IdUsuario", ReporteFiltros.Seleccionados(cboCajeros));
            // Vendedor sólo se filtra si la columna existe.
            string fVend = tieneVend ? ReporteFiltros.InClause("v.IdVendedor", ReporteFiltros.Seleccionados(cboVendedores)) : "";
            // The date parameters are added only when this is true, because otherwise the SQL
            // never references them.
            bool tieneFecha = ReporteFiltros.ColExiste(conn, "Ventas", "Fecha");
            bool tieneCliente = ReporteFiltros.ColExiste(conn, "Ventas", "IdCliente");
            // A half-open range: a sale at 23:59 on the Hasta day is included, and one at 00:00
            // the next day is not.
            string fd = tieneFecha
                ? " AND v.Fecha >= @desde AND v.Fecha < DATEADD(DAY,1,@hasta)"
                : "";
            string fCli = tieneCliente
                ? ReporteFiltros.FiltroCliente("v.IdCliente", lkpCliente)
                : "";
            // These fragments are appended after the WHERE that filtroCanceladas opens, so each
            // must be empty or begin with AND, as fd does.
            var where = selIds + fCaja + fCajero + fVend + fd + fCli;

            // Las canceladas no se muestran: por la columna booleana Cancelada o,
            // si el esquema no la tiene, por Estatus='CANCELADA'.
            string filtroCanceladas = " WHERE ISNULL(v.Cancelada, 0) = 0";
            // The local function reads filtroCanceladas when it is called, so reassigning it in
            // the catch changes the retried query.
            void Fill(string whereExtra)
            {
                var cmd = new SqlCommand(
                    $"SELECT v.*{selTienda}{selCaja}{selCajero}{selVend}{selAlm} FROM ventas v" +
                    $"{joinTienda}{joinCaja}{joinCajero}{joinVend}{joinAlm}{filtroCanceladas}{whereExtra}",
                    conn);
                if (tieneFecha)
                {
                    // Date drops any time part, keeping the range at whole days.
                    cmd.Parameters.AddWithValue("@desde", dtDesde.DateTime.Date);
                    cmd.Parameters.AddWithValue("@hasta", dtHasta.DateTime.Date);
                }
                var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
            }

            try
            {
                // Only the missing-Cancelada error triggers the retry; any other SqlException
                // propagates to the caller.
                Fill(where);
            }
            catch (SqlException ex) when (ex.Message.Contains("Invalid column name 'Cancelada'"))
            {
                // Esquema sin la bandera booleana: se filtra por la descripción.
                filtroCanceladas = " WHERE UPPER(ISNULL(v.Estatus, '')) <> 'CANCELADA'";
                // This retry uses the Estatus text instead; a NULL Estatus becomes an empty string
                // and the sale is shown.
                Fill(where);
            }

            gridControl1.DataSource = dt;
            // Presentation helpers run after binding because they work on the columns the new
            // source created.
            GridViewHelper.AplicarPresentacionColumnas(gridView1);
            gridView1.BestFitColumns();
            GridViewHelper.AplicarTodasMejoras(gridView1);

            // Only a column named exactly id is hidden; IdVenta or id_venta stay visible.
            if (gridView1.Columns["id"] != null)
                gridView1.Columns["id"].Visible = false;
        }

        private void btnConsultar_Click(object sender, EventArgs e)
        {
            CargarDatos();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds four filter cells, each a label beside a checked combo, inside a top-docked
        /// wrapping flow panel. The grid is added before the panel, so the panel is docked first
        /// and takes its strip, and the Fill grid takes the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            gridControl1 = new GridControl();
            gridView1 = new GridView();
            panelFiltros = new FlowLayoutPanel();
            celdaTienda = new Panel();
            celdaCaja = new Panel();
            celdaCajero = new Panel();
            celdaVendedor = new Panel();
            cboTiendas = new CheckedComboBoxEdit();
            cboCajas = new CheckedComboBoxEdit();
            cboCajeros = new CheckedComboBoxEdit();
            cboVendedores = new CheckedComboBoxEdit();
            lblTiendas = new LabelControl();
            lblCajas = new LabelControl();
            lblCajeros = new LabelControl();
            lblVendedores = new LabelControl();
            btnConsultar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            panelFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).BeginInit();
            SuspendLayout();
            //
            // gridControl1
            //
            gridControl1.Dock = DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 48);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(800, 402);
            gridControl1.TabIndex = 1;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            //
            // gridView1
            //
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            gridView1.OptionsView.ShowIndicator = false;
            //
            // panelFiltros
            //
            panelFiltros.Dock = DockStyle.Top;
            panelFiltros.Name = "bandaAccionesConsulta";
            panelFiltros.AutoSize = true;
            panelFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panelFiltros.WrapContents = true;
            panelFiltros.FlowDirection = FlowDirection.LeftToRight;
            panelFiltros.Padding = new Padding(6, 4, 6, 4);
            panelFiltros.MinimumSize = new System.Drawing.Size(0, 38);
            panelFiltros.TabIndex = 0;
            //
            // celdaTienda
            //
            celdaTienda.Size = new System.Drawing.Size(206, 26);
            celdaTienda.Margin = new Padding(0, 3, 12, 3);
            lblTiendas.Location = new System.Drawing.Point(0, 5);
            lblTiendas.Name = "lblTiendas";
            lblTiendas.Text = "Tienda:";
            cboTiendas.Location = new System.Drawing.Point(48, 3);
            cboTiendas.Name = "cboTiendas";
            cboTiendas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboTiendas.Size = new System.Drawing.Size(150, 20);
            cboTiendas.TabIndex = 0;
            celdaTienda.Controls.Add(lblTiendas);
            celdaTienda.Controls.Add(cboTiendas);
            //
            // celdaCaja
            //
            celdaCaja.Size = new System.Drawing.Size(196, 26);
            celdaCaja.Margin = new Padding(0, 3, 12, 3);
            lblCajas.Location = new System.Drawing.Point(0, 5);
            lblCajas.Name = "lblCajas";
            lblCajas.Text = "Caja:";
            cboCajas.Location = new System.Drawing.Point(38, 3);
            cboCajas.Name = "cboCajas";
            cboCajas.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboCajas.Size = new System.Drawing.Size(150, 20);
            cboCajas.TabIndex = 1;
            celdaCaja.Controls.Add(lblCajas);
            celdaCaja.Controls.Add(cboCajas);
            //
            // celdaCajero
            //
            celdaCajero.Size = new System.Drawing.Size(206, 26);
            celdaCajero.Margin = new Padding(0, 3, 12, 3);
            lblCajeros.Location = new System.Drawing.Point(0, 5);
            lblCajeros.Name = "lblCajeros";
            lblCajeros.Text = "Cajero:";
            cboCajeros.Location = new System.Drawing.Point(48, 3);
            cboCajeros.Name = "cboCajeros";
            cboCajeros.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboCajeros.Size = new System.Drawing.Size(150, 20);
            cboCajeros.TabIndex = 2;
            celdaCajero.Controls.Add(lblCajeros);
            celdaCajero.Controls.Add(cboCajeros);
            //
            // celdaVendedor
            //
            celdaVendedor.Size = new System.Drawing.Size(218, 26);
            celdaVendedor.Margin = new Padding(0, 3, 12, 3);
            lblVendedores.Location = new System.Drawing.Point(0, 5);
            lblVendedores.Name = "lblVendedores";
            lblVendedores.Text = "Vendedor:";
            cboVendedores.Location = new System.Drawing.Point(60, 3);
            cboVendedores.Name = "cboVendedores";
            cboVendedores.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboVendedores.Size = new System.Drawing.Size(150, 20);
            cboVendedores.TabIndex = 3;
            celdaVendedor.Controls.Add(lblVendedores);
            celdaVendedor.Controls.Add(cboVendedores);
            //
            // btnConsultar
            //
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(90, 24);
            btnConsultar.Margin = new Padding(0, 4, 12, 4);
            btnConsultar.TabIndex = 4;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += new EventHandler(btnConsultar_Click);
            panelFiltros.Controls.Add(celdaTienda);
            panelFiltros.Controls.Add(celdaCaja);
            panelFiltros.Controls.Add(celdaCajero);
            panelFiltros.Controls.Add(celdaVendedor);
            panelFiltros.Controls.Add(btnConsultar);
            //
            // VentasConsultaFrm
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(gridControl1);
            Controls.Add(panelFiltros);
            Name = "VentasConsultaFrm";
            Text = "Consulta de Ventas";
            WindowState = FormWindowState.Maximized;
            Load += new EventHandler(VentasConsultaFrm_Load);
            ((System.ComponentModel.ISupportInitialize)cboVendedores.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboCajeros.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboCajas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboTiendas.Properties).EndInit();
            panelFiltros.ResumeLayout(false);
            panelFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
