using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Clientes
{
    partial class FrmVerificacionSaldo
    {
        private System.ComponentModel.IContainer components = null;

        private FlowLayoutPanel bandaAccionesConsulta;
        private SimpleButton btnRecalcularTodo;
        private SimpleButton btnRecalcularSeleccion;
        private SimpleButton btnRepararMovimientos;
        private SimpleButton btnFacturasANombreDeOtro;
        private SimpleButton btnRefrescar;
        private MarqueeProgressBarControl progressBar;
        private SimpleButton btnCerrar;
        private LabelControl lblStatus;
        private GridControl grid;
        private GridView gridView;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.bandaAccionesConsulta = new System.Windows.Forms.FlowLayoutPanel();
            this.btnRecalcularTodo = new DevExpress.XtraEditors.SimpleButton();
            this.btnRecalcularSeleccion = new DevExpress.XtraEditors.SimpleButton();
            this.btnRepararMovimientos = new DevExpress.XtraEditors.SimpleButton();
            this.btnFacturasANombreDeOtro = new DevExpress.XtraEditors.SimpleButton();
            this.btnRefrescar = new DevExpress.XtraEditors.SimpleButton();
            this.progressBar = new DevExpress.XtraEditors.MarqueeProgressBarControl();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.lblStatus = new DevExpress.XtraEditors.LabelControl();
            this.grid = new DevExpress.XtraGrid.GridControl();
            this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.bandaAccionesConsulta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.progressBar.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
            this.SuspendLayout();
            this.bandaAccionesConsulta.AutoSize = true;
            this.bandaAccionesConsulta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.bandaAccionesConsulta.Controls.Add(this.btnRecalcularTodo);
            this.bandaAccionesConsulta.Controls.Add(this.btnRecalcularSeleccion);
            this.bandaAccionesConsulta.Controls.Add(this.btnRepararMovimientos);
            this.bandaAccionesConsulta.Controls.Add(this.btnFacturasANombreDeOtro);
            this.bandaAccionesConsulta.Controls.Add(this.btnRefrescar);
            this.bandaAccionesConsulta.Controls.Add(this.progressBar);
            this.bandaAccionesConsulta.Controls.Add(this.btnCerrar);
            this.bandaAccionesConsulta.Dock = System.Windows.Forms.DockStyle.Top;
            this.bandaAccionesConsulta.Name = "bandaAccionesConsulta";
            this.bandaAccionesConsulta.Padding = new System.Windows.Forms.Padding(6, 6, 6, 0);
            this.bandaAccionesConsulta.TabIndex = 1;
            this.bandaAccionesConsulta.WrapContents = true;
            this.btnRecalcularTodo.Name = "btnRecalcularTodo";
            this.btnRecalcularTodo.Size = new System.Drawing.Size(150, 32);
            this.btnRecalcularTodo.TabIndex = 0;
            this.btnRecalcularTodo.Text = "Recalcular Todo";
            this.btnRecalcularTodo.ToolTip = "Iguala el saldo guardado de cada cliente de la lista con el que resulta de su estado de cuenta.";
            this.btnRecalcularTodo.Click += new System.EventHandler(this.btnRecalcularTodo_Click);
            this.btnRecalcularSeleccion.Name = "btnRecalcularSeleccion";
            this.btnRecalcularSeleccion.Size = new System.Drawing.Size(190, 32);
            this.btnRecalcularSeleccion.TabIndex = 1;
            this.btnRecalcularSeleccion.Text = "Recalcular Seleccionados";
            this.btnRecalcularSeleccion.ToolTip = "Lo mismo que «Recalcular Todo», solo para los clientes seleccionados que tienen diferencia.";
            this.btnRecalcularSeleccion.Click += new System.EventHandler(this.btnRecalcularSeleccion_Click);
            this.btnRepararMovimientos.Name = "btnRepararMovimientos";
            this.btnRepararMovimientos.Size = new System.Drawing.Size(175, 32);
            this.btnRepararMovimientos.TabIndex = 2;
            this.btnRepararMovimientos.Text = "Reparar movimientos…";
            this.btnRepararMovimientos.ToolTip = "Busca devoluciones sin abonar y ventas canceladas que siguen cobrándose, y ofrece asentarlas en el estado de cuenta (con vista previa).";
            this.btnRepararMovimientos.Click += new System.EventHandler(this.btnRepararMovimientos_Click);
            this.btnFacturasANombreDeOtro.Name = "btnFacturasANombreDeOtro";
            this.btnFacturasANombreDeOtro.Size = new System.Drawing.Size(205, 32);
            this.btnFacturasANombreDeOtro.TabIndex = 3;
            this.btnFacturasANombreDeOtro.Text = "Facturas a nombre de otro…";
            this.btnFacturasANombreDeOtro.ToolTip = "Tickets facturados a nombre de otro cliente cuyo saldo quedó repartido entre los dos: el cargo en quien compró y el abono de su complemento en quien recibió la factura.";
            this.btnFacturasANombreDeOtro.Click += new System.EventHandler(this.btnFacturasANombreDeOtro_Click);
            this.btnRefrescar.Name = "btnRefrescar";
            this.btnRefrescar.Size = new System.Drawing.Size(115, 32);
            this.btnRefrescar.TabIndex = 4;
            this.btnRefrescar.Text = "\u21ba Refrescar";
            this.btnRefrescar.Click += new System.EventHandler(this.btnRefrescar_Click);
            this.progressBar.Margin = new System.Windows.Forms.Padding(6, 10, 6, 3);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(180, 18);
            this.progressBar.TabIndex = 5;
            this.progressBar.Visible = false;
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(100, 32);
            this.btnCerrar.TabIndex = 6;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            this.lblStatus.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblStatus.Appearance.Options.UseFont = true;
            this.lblStatus.Appearance.Options.UseTextOptions = true;
            this.lblStatus.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblStatus.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.Text = TextoConsultando;
            this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.grid.MainView = this.gridView;
            this.grid.Name = "grid";
            this.grid.TabIndex = 0;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridView });
            this.gridView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFullFocus;
            this.gridView.GridControl = this.grid;
            this.gridView.Name = "gridView";
            this.gridView.OptionsBehavior.Editable = false;
            this.gridView.OptionsBehavior.ReadOnly = true;
            this.gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
            this.gridView.OptionsSelection.MultiSelect = true;
            this.gridView.OptionsSelection.MultiSelectMode = DevExpress.XtraGrid.Views.Grid.GridMultiSelectMode.RowSelect;
            this.gridView.OptionsView.ShowGroupPanel = false;
            this.gridView.OptionsView.ShowIndicator = false;
            this.gridView.CustomDrawCell += new DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventHandler(this.GridView_CustomDrawCell);
            this.ClientSize = new System.Drawing.Size(1000, 600);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.bandaAccionesConsulta);
            this.Name = "FrmVerificacionSaldo";
            this.Text = "Verificación de saldos de clientes";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.Load += new System.EventHandler(this.FrmVerificacionSaldo_Load);
            this.bandaAccionesConsulta.ResumeLayout(false);
            this.bandaAccionesConsulta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.progressBar.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
