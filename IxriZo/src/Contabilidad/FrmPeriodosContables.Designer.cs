namespace IxriZo.Contabilidad
{
    partial class FrmPeriodosContables
    {
        private System.ComponentModel.IContainer components = null;

        private BandaContable _barra;
        private System.Windows.Forms.FlowLayoutPanel _pnlEjercicio;
        private DevExpress.XtraEditors.LabelControl _lblEjercicio;
        private DevExpress.XtraEditors.SpinEdit _ejercicio;
        private DevExpress.XtraEditors.SimpleButton _btnCrear;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;
        private DevExpress.XtraEditors.SimpleButton _btnAbrir;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _vista;
        private DevExpress.XtraEditors.PanelControl _pie;
        private DevExpress.XtraEditors.LabelControl _estado;
        private System.Windows.Forms.FlowLayoutPanel _pnlRazon;
        private DevExpress.XtraEditors.LabelControl _lblRazon;
        private DevExpress.XtraEditors.LookUpEdit _razon;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _barra = new BandaContable();
            _pnlRazon = new System.Windows.Forms.FlowLayoutPanel();
            _lblRazon = new DevExpress.XtraEditors.LabelControl();
            _razon = new DevExpress.XtraEditors.LookUpEdit();
            _pnlEjercicio = new System.Windows.Forms.FlowLayoutPanel();
            _lblEjercicio = new DevExpress.XtraEditors.LabelControl();
            _ejercicio = new DevExpress.XtraEditors.SpinEdit();
            _btnCrear = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            _btnAbrir = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            _pie = new DevExpress.XtraEditors.PanelControl();
            _estado = new DevExpress.XtraEditors.LabelControl();

            _barra.SuspendLayout();
            _pnlRazon.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_razon.Properties).BeginInit();
            _pnlEjercicio.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_ejercicio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_vista).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_pie).BeginInit();
            _pie.SuspendLayout();
            SuspendLayout();

            // PNL RAZON: oculto de diseño.
            _pnlRazon.AutoSize = true;
            _pnlRazon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pnlRazon.Controls.Add(_lblRazon);
            _pnlRazon.Controls.Add(_razon);
            _pnlRazon.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _pnlRazon.Name = "_pnlRazon";
            _pnlRazon.Size = new System.Drawing.Size(290, 25);
            _pnlRazon.TabIndex = 9;
            _pnlRazon.Visible = false;
            _pnlRazon.WrapContents = false;

            _lblRazon.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblRazon.Name = "_lblRazon";
            _lblRazon.Text = "Razón social:";

            _razon.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _razon.Name = "_razon";
            _razon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _razon.Properties.NullText = "";
            _razon.Properties.ShowFooter = false;
            _razon.Properties.ShowHeader = false;
            _razon.Size = new System.Drawing.Size(218, 20);
            _razon.TabIndex = 1;

            // BARRA CONTABLE (arriba)
            _barra.AutoSize = true;
            _barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _barra.Controls.Add(_pnlRazon);
            _barra.Controls.Add(_pnlEjercicio);
            _barra.Controls.Add(_btnCrear);
            _barra.Controls.Add(_btnCerrar);
            _barra.Controls.Add(_btnAbrir);
            _barra.Dock = System.Windows.Forms.DockStyle.Top;
            _barra.Location = new System.Drawing.Point(0, 0);
            _barra.Name = "_barra";
            _barra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            _barra.Size = new System.Drawing.Size(720, 41);
            _barra.TabIndex = 0;

            // PNL EJERCICIO
            _pnlEjercicio.AutoSize = true;
            _pnlEjercicio.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _pnlEjercicio.Controls.Add(_lblEjercicio);
            _pnlEjercicio.Controls.Add(_ejercicio);
            _pnlEjercicio.Location = new System.Drawing.Point(8, 6);
            _pnlEjercicio.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _pnlEjercicio.Name = "_pnlEjercicio";
            _pnlEjercicio.Size = new System.Drawing.Size(140, 25);
            _pnlEjercicio.TabIndex = 0;
            _pnlEjercicio.WrapContents = false;

            _lblEjercicio.Location = new System.Drawing.Point(0, 5);
            _lblEjercicio.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblEjercicio.Name = "_lblEjercicio";
            _lblEjercicio.Size = new System.Drawing.Size(51, 15);
            _lblEjercicio.TabIndex = 0;
            _lblEjercicio.Text = "Ejercicio:";

            _ejercicio.EditValue = new decimal(new int[] { 2026, 0, 0, 0 });
            _ejercicio.Location = new System.Drawing.Point(57, 2);
            _ejercicio.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _ejercicio.Name = "_ejercicio";
            _ejercicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _ejercicio.Properties.IsFloatValue = false;
            _ejercicio.Properties.MaxValue = new decimal(new int[] { 2100, 0, 0, 0 });
            _ejercicio.Properties.MinValue = new decimal(new int[] { 2015, 0, 0, 0 });
            _ejercicio.Size = new System.Drawing.Size(80, 20);
            _ejercicio.TabIndex = 1;

            // BOTONES EN LA BARRA
            _btnCrear.Location = new System.Drawing.Point(158, 8);
            _btnCrear.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnCrear.Name = "_btnCrear";
            _btnCrear.Size = new System.Drawing.Size(116, 23);
            _btnCrear.TabIndex = 1;
            _btnCrear.Text = "Crear ejercicio";
            _btnCrear.Click += BtnCrear_Click;

            _btnCerrar.Location = new System.Drawing.Point(282, 8);
            _btnCerrar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(110, 23);
            _btnCerrar.TabIndex = 2;
            _btnCerrar.Text = "Cerrar periodo";
            _btnCerrar.Click += BtnCerrar_Click;

            _btnAbrir.Location = new System.Drawing.Point(400, 8);
            _btnAbrir.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            _btnAbrir.Name = "_btnAbrir";
            _btnAbrir.Size = new System.Drawing.Size(116, 23);
            _btnAbrir.TabIndex = 3;
            _btnAbrir.Text = "Reabrir periodo";
            _btnAbrir.Click += BtnAbrir_Click;

            // GRID
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 41);
            _grid.MainView = _vista;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(720, 433);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });

            _vista.GridControl = _grid;
            _vista.Name = "_vista";
            _vista.OptionsBehavior.Editable = false;

            // PANEL DE ESTADO (abajo)
            _pie.Controls.Add(_estado);
            _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            _pie.Location = new System.Drawing.Point(0, 474);
            _pie.Name = "_pie";
            _pie.Size = new System.Drawing.Size(720, 46);
            _pie.TabIndex = 2;

            _estado.Appearance.Options.UseTextOptions = true;
            _estado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            _estado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            _estado.Dock = System.Windows.Forms.DockStyle.Fill;
            _estado.Location = new System.Drawing.Point(2, 2);
            _estado.Name = "_estado";
            _estado.Padding = new System.Windows.Forms.Padding(8, 6, 8, 0);
            _estado.Size = new System.Drawing.Size(716, 42);
            _estado.TabIndex = 0;
            _estado.Text = "Leyendo los periodos del ejercicio…";

            // FORM
            ClientSize = new System.Drawing.Size(720, 520);
            Controls.Add(_grid);
            Controls.Add(_pie);
            Controls.Add(_barra);
            MinimumSize = new System.Drawing.Size(520, 380);
            Name = "FrmPeriodosContables";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Periodos contables";
            Load += FrmPeriodosContables_Load;

            ((System.ComponentModel.ISupportInitialize)_razon.Properties).EndInit();
            _pnlRazon.ResumeLayout(false);
            _pnlRazon.PerformLayout();
            _barra.ResumeLayout(false);
            _barra.PerformLayout();
            _pnlEjercicio.ResumeLayout(false);
            _pnlEjercicio.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_ejercicio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_vista).EndInit();
            ((System.ComponentModel.ISupportInitialize)_pie).EndInit();
            _pie.ResumeLayout(false);
            _pie.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
