namespace IxriZo.Bancos
{
    partial class FrmComprasSaldoRecargas
    {
        private System.ComponentModel.IContainer components = null;

        private IxriZo.Contabilidad.BandaContable _banda;
        private System.Windows.Forms.FlowLayoutPanel _piezaDesde;
        private DevExpress.XtraEditors.LabelControl _lblDesde;
        private DevExpress.XtraEditors.DateEdit _dtDesde;
        private System.Windows.Forms.FlowLayoutPanel _piezaHasta;
        private DevExpress.XtraEditors.LabelControl _lblHasta;
        private DevExpress.XtraEditors.DateEdit _dtHasta;
        private System.Windows.Forms.FlowLayoutPanel _piezaCuenta;
        private DevExpress.XtraEditors.LabelControl _lblCuenta;
        private DevExpress.XtraEditors.LookUpEdit _lkpCuenta;
        private DevExpress.XtraEditors.SimpleButton _btnConsultar;
        private DevExpress.XtraEditors.SimpleButton _btnNuevo;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraEditors.SimpleButton _btnAvisarEmida;
        private DevExpress.XtraEditors.SimpleButton _btnEstadoEmida;
        private System.Windows.Forms.Timer _timerEstadoEmida;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _vista;
        private DevExpress.XtraEditors.LabelControl _lblEstado;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._banda = new IxriZo.Contabilidad.BandaContable();
            this._piezaDesde = new System.Windows.Forms.FlowLayoutPanel();
            this._lblDesde = new DevExpress.XtraEditors.LabelControl();
            this._dtDesde = new DevExpress.XtraEditors.DateEdit();
            this._piezaHasta = new System.Windows.Forms.FlowLayoutPanel();
            this._lblHasta = new DevExpress.XtraEditors.LabelControl();
            this._dtHasta = new DevExpress.XtraEditors.DateEdit();
            this._piezaCuenta = new System.Windows.Forms.FlowLayoutPanel();
            this._lblCuenta = new DevExpress.XtraEditors.LabelControl();
            this._lkpCuenta = new DevExpress.XtraEditors.LookUpEdit();
            this._btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this._btnNuevo = new DevExpress.XtraEditors.SimpleButton();
            this._btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.components = new System.ComponentModel.Container();
            this._btnAvisarEmida = new DevExpress.XtraEditors.SimpleButton();
            this._btnEstadoEmida = new DevExpress.XtraEditors.SimpleButton();
            this._timerEstadoEmida = new System.Windows.Forms.Timer(this.components);
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._lblEstado = new DevExpress.XtraEditors.LabelControl();
            this._banda.SuspendLayout();
            this._piezaDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            this._piezaHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            this._piezaCuenta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._vista)).BeginInit();
            this.SuspendLayout();
            // 
            // _banda
            // 
            this._banda.Controls.Add(this._piezaDesde);
            this._banda.Controls.Add(this._piezaHasta);
            this._banda.Controls.Add(this._piezaCuenta);
            this._banda.Controls.Add(this._btnConsultar);
            this._banda.Controls.Add(this._btnNuevo);
            this._banda.Controls.Add(this._btnCancelar);
            this._banda.Controls.Add(this._btnAvisarEmida);
            this._banda.Controls.Add(this._btnEstadoEmida);
            this._banda.Location = new System.Drawing.Point(0, 0);
            this._banda.Name = "_banda";
            this._banda.Size = new System.Drawing.Size(1000, 41);
            this._banda.TabIndex = 0;
            // 
            // _piezaDesde
            // 
            this._piezaDesde.AutoSize = true;
            this._piezaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaDesde.Controls.Add(this._lblDesde);
            this._piezaDesde.Controls.Add(this._dtDesde);
            this._piezaDesde.Location = new System.Drawing.Point(8, 6);
            this._piezaDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaDesde.Name = "_piezaDesde";
            this._piezaDesde.Size = new System.Drawing.Size(162, 25);
            this._piezaDesde.TabIndex = 0;
            this._piezaDesde.WrapContents = false;
            // 
            // _lblDesde
            // 
            this._lblDesde.Location = new System.Drawing.Point(0, 5);
            this._lblDesde.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblDesde.Name = "_lblDesde";
            this._lblDesde.Size = new System.Drawing.Size(36, 15);
            this._lblDesde.TabIndex = 0;
            this._lblDesde.Text = "Desde:";
            // 
            // _dtDesde
            // 
            this._dtDesde.EditValue = null;
            this._dtDesde.Location = new System.Drawing.Point(42, 2);
            this._dtDesde.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._dtDesde.Name = "_dtDesde";
            this._dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtDesde.Size = new System.Drawing.Size(116, 20);
            this._dtDesde.TabIndex = 1;
            // 
            // _piezaHasta
            // 
            this._piezaHasta.AutoSize = true;
            this._piezaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaHasta.Controls.Add(this._lblHasta);
            this._piezaHasta.Controls.Add(this._dtHasta);
            this._piezaHasta.Location = new System.Drawing.Point(180, 6);
            this._piezaHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaHasta.Name = "_piezaHasta";
            this._piezaHasta.Size = new System.Drawing.Size(158, 25);
            this._piezaHasta.TabIndex = 1;
            this._piezaHasta.WrapContents = false;
            // 
            // _lblHasta
            // 
            this._lblHasta.Location = new System.Drawing.Point(0, 5);
            this._lblHasta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblHasta.Name = "_lblHasta";
            this._lblHasta.Size = new System.Drawing.Size(32, 15);
            this._lblHasta.TabIndex = 0;
            this._lblHasta.Text = "Hasta:";
            // 
            // _dtHasta
            // 
            this._dtHasta.EditValue = null;
            this._dtHasta.Location = new System.Drawing.Point(38, 2);
            this._dtHasta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._dtHasta.Name = "_dtHasta";
            this._dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtHasta.Size = new System.Drawing.Size(116, 20);
            this._dtHasta.TabIndex = 1;
            // 
            // _piezaCuenta
            // 
            this._piezaCuenta.AutoSize = true;
            this._piezaCuenta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._piezaCuenta.Controls.Add(this._lblCuenta);
            this._piezaCuenta.Controls.Add(this._lkpCuenta);
            this._piezaCuenta.Location = new System.Drawing.Point(348, 6);
            this._piezaCuenta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            this._piezaCuenta.Name = "_piezaCuenta";
            this._piezaCuenta.Size = new System.Drawing.Size(270, 25);
            this._piezaCuenta.TabIndex = 2;
            this._piezaCuenta.WrapContents = false;
            // 
            // _lblCuenta
            // 
            this._lblCuenta.Location = new System.Drawing.Point(0, 5);
            this._lblCuenta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            this._lblCuenta.Name = "_lblCuenta";
            this._lblCuenta.Size = new System.Drawing.Size(40, 15);
            this._lblCuenta.TabIndex = 0;
            this._lblCuenta.Text = "Cuenta:";
            // 
            // _lkpCuenta
            // 
            this._lkpCuenta.Location = new System.Drawing.Point(46, 2);
            this._lkpCuenta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            this._lkpCuenta.Name = "_lkpCuenta";
            this._lkpCuenta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._lkpCuenta.Properties.NullText = "(todas)";
            this._lkpCuenta.Properties.ShowHeader = false;
            this._lkpCuenta.Size = new System.Drawing.Size(220, 20);
            this._lkpCuenta.TabIndex = 1;
            // 
            // _btnConsultar
            // 
            this._btnConsultar.Location = new System.Drawing.Point(628, 8);
            this._btnConsultar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnConsultar.Name = "_btnConsultar";
            this._btnConsultar.Size = new System.Drawing.Size(90, 23);
            this._btnConsultar.TabIndex = 3;
            this._btnConsultar.Text = "Consultar";
            this._btnConsultar.Click += new System.EventHandler(this.BtnConsultar_Click);
            // 
            // _btnNuevo
            // 
            this._btnNuevo.Location = new System.Drawing.Point(726, 8);
            this._btnNuevo.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnNuevo.Name = "_btnNuevo";
            this._btnNuevo.Size = new System.Drawing.Size(120, 23);
            this._btnNuevo.TabIndex = 4;
            this._btnNuevo.Text = "Nueva compra…";
            this._btnNuevo.Click += new System.EventHandler(this.BtnNuevo_Click);
            // 
            // _btnCancelar
            // 
            this._btnCancelar.Enabled = false;
            this._btnCancelar.Location = new System.Drawing.Point(8, 39);
            this._btnCancelar.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnCancelar.Name = "_btnCancelar";
            this._btnCancelar.Size = new System.Drawing.Size(130, 23);
            this._btnCancelar.TabIndex = 5;
            this._btnCancelar.Text = "Cancelar compra…";
            this._btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
            // 
            // _btnAvisarEmida
            // 
            this._btnAvisarEmida.Enabled = false;
            this._btnAvisarEmida.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnAvisarEmida.Name = "_btnAvisarEmida";
            this._btnAvisarEmida.Size = new System.Drawing.Size(130, 23);
            this._btnAvisarEmida.TabIndex = 6;
            this._btnAvisarEmida.Text = "Avisar a Emida…";
            this._btnAvisarEmida.Visible = false;
            this._btnAvisarEmida.Click += new System.EventHandler(this.BtnAvisarEmida_Click);
            // 
            // _btnEstadoEmida
            // 
            this._btnEstadoEmida.Margin = new System.Windows.Forms.Padding(0, 2, 8, 4);
            this._btnEstadoEmida.Name = "_btnEstadoEmida";
            this._btnEstadoEmida.Size = new System.Drawing.Size(130, 23);
            this._btnEstadoEmida.TabIndex = 7;
            this._btnEstadoEmida.Text = "Estado en Emida";
            this._btnEstadoEmida.Visible = false;
            this._btnEstadoEmida.Click += new System.EventHandler(this.BtnEstadoEmida_Click);
            // 
            // _timerEstadoEmida
            // 
            this._timerEstadoEmida.Interval = 600000;
            this._timerEstadoEmida.Tick += new System.EventHandler(this.TimerEstadoEmida_Tick);
            // 
            // _grid
            // 
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 41);
            this._grid.MainView = this._vista;
            this._grid.Name = "_grid";
            this._grid.Size = new System.Drawing.Size(1000, 527);
            this._grid.TabIndex = 1;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._vista});
            // 
            // _vista
            // 
            this._vista.GridControl = this._grid;
            this._vista.Name = "_vista";
            this._vista.OptionsBehavior.Editable = false;
            this._vista.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.Vista_FocusedRowChanged);
            // 
            // _lblEstado
            // 
            this._lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._lblEstado.Location = new System.Drawing.Point(0, 568);
            this._lblEstado.Name = "_lblEstado";
            this._lblEstado.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            this._lblEstado.Size = new System.Drawing.Size(1000, 32);
            this._lblEstado.TabIndex = 2;
            this._lblEstado.Text = "Elija el periodo y presione Consultar.";
            // 
            // FrmComprasSaldoRecargas
            // 
            this.ClientSize = new System.Drawing.Size(1000, 600);
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblEstado);
            this.Controls.Add(this._banda);
            this.MinimumSize = new System.Drawing.Size(560, 400);
            this.Name = "FrmComprasSaldoRecargas";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Compras de saldo de recargas";
            this.Load += new System.EventHandler(this.FrmComprasSaldoRecargas_Load);
            this._banda.ResumeLayout(false);
            this._banda.PerformLayout();
            this._piezaDesde.ResumeLayout(false);
            this._piezaDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).EndInit();
            this._piezaHasta.ResumeLayout(false);
            this._piezaHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).EndInit();
            this._piezaCuenta.ResumeLayout(false);
            this._piezaCuenta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._lkpCuenta.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._vista)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
