using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.CFDI
{
    partial class FrmAbonosFaltantesComplemento
    {
        private System.ComponentModel.IContainer components = null;
        private PanelControl panelTop;
        private LabelControl lblExplicacion;
        private SimpleButton _btnBuscar;
        private SimpleButton _btnAplicar;
        private LabelControl _lblResumen;
        private PanelControl panelBottom;
        private SimpleButton _btnCerrar;
        private GridControl _grid;
        private GridView _view;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.panelTop = new DevExpress.XtraEditors.PanelControl();
            this.lblExplicacion = new DevExpress.XtraEditors.LabelControl();
            this._btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            this._btnAplicar = new DevExpress.XtraEditors.SimpleButton();
            this._lblResumen = new DevExpress.XtraEditors.LabelControl();
            this.panelBottom = new DevExpress.XtraEditors.PanelControl();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._view = new DevExpress.XtraGrid.Views.Grid.GridView();

            ((System.ComponentModel.ISupportInitialize)(this.panelTop)).BeginInit();
            this.panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelBottom)).BeginInit();
            this.panelBottom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).BeginInit();
            this.SuspendLayout();

            // panelTop
            this.panelTop.Controls.Add(this.lblExplicacion);
            this.panelTop.Controls.Add(this._btnBuscar);
            this.panelTop.Controls.Add(this._btnAplicar);
            this.panelTop.Controls.Add(this._lblResumen);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Location = new System.Drawing.Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(924, 76);
            this.panelTop.TabIndex = 1;

            // lblExplicacion
            this.lblExplicacion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblExplicacion.Location = new System.Drawing.Point(12, 8);
            this.lblExplicacion.Name = "lblExplicacion";
            this.lblExplicacion.Size = new System.Drawing.Size(900, 32);
            this.lblExplicacion.TabIndex = 0;
            this.lblExplicacion.Text =
                "Complementos YA TIMBRADOS cuyo pago nunca se abonó al saldo del cliente.\r\n" +
                "Aplicar registra el abono faltante en el estado de cuenta. No se emite ni se modifica ningún CFDI.";

            // _btnBuscar
            this._btnBuscar.Location = new System.Drawing.Point(12, 42);
            this._btnBuscar.Name = "_btnBuscar";
            this._btnBuscar.Size = new System.Drawing.Size(140, 28);
            this._btnBuscar.TabIndex = 1;
            this._btnBuscar.Text = "Buscar faltantes";
            this._btnBuscar.Click += new System.EventHandler(this.BtnBuscar_Click);

            // _btnAplicar
            this._btnAplicar.Enabled = false;
            this._btnAplicar.Location = new System.Drawing.Point(158, 42);
            this._btnAplicar.Name = "_btnAplicar";
            this._btnAplicar.Size = new System.Drawing.Size(140, 28);
            this._btnAplicar.TabIndex = 2;
            this._btnAplicar.Text = "Aplicar abonos";
            this._btnAplicar.Click += new System.EventHandler(this.BtnAplicar_Click);

            // _lblResumen
            this._lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblResumen.Location = new System.Drawing.Point(312, 48);
            this._lblResumen.Name = "_lblResumen";
            this._lblResumen.Size = new System.Drawing.Size(590, 20);
            this._lblResumen.TabIndex = 3;
            this._lblResumen.Text = "Presione «Buscar faltantes».";

            // panelBottom
            this.panelBottom.Controls.Add(this._btnCerrar);
            this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelBottom.Location = new System.Drawing.Point(0, 437);
            this.panelBottom.Name = "panelBottom";
            this.panelBottom.Size = new System.Drawing.Size(924, 44);
            this.panelBottom.TabIndex = 2;

            // _btnCerrar
            this._btnCerrar.Location = new System.Drawing.Point(12, 8);
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new System.Drawing.Size(100, 28);
            this._btnCerrar.TabIndex = 0;
            this._btnCerrar.Text = "Cerrar";
            this._btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);

            // _grid
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 0);
            this._grid.MainView = this._view;
            this._grid.Name = "_grid";
            this._grid.Size = new System.Drawing.Size(924, 481);
            this._grid.TabIndex = 0;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._view });

            // _view
            this._view.GridControl = this._grid;
            this._view.Name = "_view";
            this._view.OptionsSelection.MultiSelect = false;
            this._view.OptionsView.ColumnAutoWidth = false;
            this._view.OptionsView.ShowGroupPanel = false;

            // FrmAbonosFaltantesComplemento
            this.Size = new System.Drawing.Size(940, 520);
            this.Controls.Add(this._grid);
            this.Controls.Add(this.panelTop);
            this.Controls.Add(this.panelBottom);
            this.MinimizeBox = false;
            this.Name = "FrmAbonosFaltantesComplemento";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Complementos de pago sin abono al cliente";

            ((System.ComponentModel.ISupportInitialize)(this.panelTop)).EndInit();
            this.panelTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelBottom)).EndInit();
            this.panelBottom.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._view)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
