using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Pedidos
{
    public partial class FrmPedidosDomicilio : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components = null;

        private PanelControl barra;
        private FlowLayoutPanel fila2;
        private CheckEdit _chkSinCobrar;
        private CheckEdit _chkSinRepartidor;
        private LabelControl _lblEstado;
        private FlowLayoutPanel fila1;
        private LabelControl lblDel;
        private DateEdit _dtDesde;
        private LabelControl lblAl;
        private DateEdit _dtHasta;
        private LookUpEdit _cboEstatus;
        private LookUpEdit _cboRepartidor;
        private SimpleButton btnConsultar;
        private GridControl _grid;
        private GridView _vista;
        private FlowLayoutPanel botones;
        private SimpleButton btnImprimir;
        private SimpleButton btnCobrar;
        private SimpleButton btnAnticipo;
        private SimpleButton btnAsignar;
        private SimpleButton btnCambiarEstatus;
        private SimpleButton btnDomicilio;
        private SimpleButton btnQuitarRepartidor;
        private SimpleButton btnMovimientos;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            barra = new DevExpress.XtraEditors.PanelControl();
            fila2 = new System.Windows.Forms.FlowLayoutPanel();
            _chkSinCobrar = new DevExpress.XtraEditors.CheckEdit();
            _chkSinRepartidor = new DevExpress.XtraEditors.CheckEdit();
            _lblEstado = new DevExpress.XtraEditors.LabelControl();
            fila1 = new System.Windows.Forms.FlowLayoutPanel();
            lblDel = new DevExpress.XtraEditors.LabelControl();
            _dtDesde = new DevExpress.XtraEditors.DateEdit();
            lblAl = new DevExpress.XtraEditors.LabelControl();
            _dtHasta = new DevExpress.XtraEditors.DateEdit();
            _cboEstatus = new DevExpress.XtraEditors.LookUpEdit();
            _cboRepartidor = new DevExpress.XtraEditors.LookUpEdit();
            btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            botones = new System.Windows.Forms.FlowLayoutPanel();
            btnImprimir = new DevExpress.XtraEditors.SimpleButton();
            btnCobrar = new DevExpress.XtraEditors.SimpleButton();
            btnAnticipo = new DevExpress.XtraEditors.SimpleButton();
            btnAsignar = new DevExpress.XtraEditors.SimpleButton();
            btnCambiarEstatus = new DevExpress.XtraEditors.SimpleButton();
            btnDomicilio = new DevExpress.XtraEditors.SimpleButton();
            btnQuitarRepartidor = new DevExpress.XtraEditors.SimpleButton();
            btnMovimientos = new DevExpress.XtraEditors.SimpleButton();

            ((System.ComponentModel.ISupportInitialize)barra).BeginInit();
            barra.SuspendLayout();
            fila2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_chkSinCobrar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinRepartidor.Properties).BeginInit();
            fila1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cboEstatus.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cboRepartidor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_vista).BeginInit();
            botones.SuspendLayout();
            SuspendLayout();
            // 
            // barra
            // 
            barra.AutoSize = true;
            barra.Controls.Add(fila2);
            barra.Controls.Add(fila1);
            barra.Dock = System.Windows.Forms.DockStyle.Top;
            barra.Location = new System.Drawing.Point(0, 0);
            barra.Name = "barra";
            barra.Padding = new System.Windows.Forms.Padding(8);
            barra.Size = new System.Drawing.Size(1180, 92);
            barra.TabIndex = 2;
            // 
            // fila2
            // 
            fila2.Controls.Add(_chkSinCobrar);
            fila2.Controls.Add(_chkSinRepartidor);
            fila2.Controls.Add(_lblEstado);
            fila2.AutoSize = true;
            fila2.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            fila2.Dock = System.Windows.Forms.DockStyle.Top;
            fila2.Location = new System.Drawing.Point(10, 50);
            fila2.Name = "fila2";
            fila2.Size = new System.Drawing.Size(1160, 32);
            fila2.TabIndex = 1;
            // 
            // _chkSinCobrar
            // 
            _chkSinCobrar.Location = new System.Drawing.Point(3, 3);
            _chkSinCobrar.Name = "_chkSinCobrar";
            _chkSinCobrar.Properties.Caption = "Solo sin cobrar";
            _chkSinCobrar.Size = new System.Drawing.Size(120, 20);
            _chkSinCobrar.TabIndex = 0;
            // 
            // _chkSinRepartidor
            // 
            _chkSinRepartidor.Location = new System.Drawing.Point(129, 3);
            _chkSinRepartidor.Name = "_chkSinRepartidor";
            _chkSinRepartidor.Properties.Caption = "Solo sin repartidor";
            _chkSinRepartidor.Size = new System.Drawing.Size(140, 20);
            _chkSinRepartidor.TabIndex = 1;
            // 
            // _lblEstado
            // 
            _lblEstado.Appearance.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            _lblEstado.Appearance.Options.UseForeColor = true;
            _lblEstado.Location = new System.Drawing.Point(275, 3);
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new System.Windows.Forms.Padding(16, 4, 0, 0);
            _lblEstado.Size = new System.Drawing.Size(196, 17);
            _lblEstado.TabIndex = 2;
            _lblEstado.Text = "Elija los filtros y presione Consultar.";
            // 
            // fila1
            // 
            fila1.Controls.Add(lblDel);
            fila1.Controls.Add(_dtDesde);
            fila1.Controls.Add(lblAl);
            fila1.Controls.Add(_dtHasta);
            fila1.Controls.Add(_cboEstatus);
            fila1.Controls.Add(_cboRepartidor);
            fila1.Controls.Add(btnConsultar);
            fila1.AutoSize = true;
            fila1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            fila1.Dock = System.Windows.Forms.DockStyle.Top;
            fila1.Location = new System.Drawing.Point(10, 10);
            fila1.Name = "fila1";
            fila1.Size = new System.Drawing.Size(1160, 40);
            fila1.TabIndex = 0;
            // 
            // lblDel
            // 
            lblDel.Location = new System.Drawing.Point(3, 3);
            lblDel.Name = "lblDel";
            lblDel.Padding = new System.Windows.Forms.Padding(0, 6, 4, 0);
            lblDel.Size = new System.Drawing.Size(24, 19);
            lblDel.TabIndex = 0;
            lblDel.Text = "Del:";
            // 
            // _dtDesde
            // 
            _dtDesde.EditValue = null;
            _dtDesde.Location = new System.Drawing.Point(33, 3);
            _dtDesde.Name = "_dtDesde";
            _dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dtDesde.Size = new System.Drawing.Size(120, 20);
            _dtDesde.TabIndex = 1;
            // 
            // lblAl
            // 
            lblAl.Location = new System.Drawing.Point(159, 3);
            lblAl.Name = "lblAl";
            lblAl.Padding = new System.Windows.Forms.Padding(8, 6, 4, 0);
            lblAl.Size = new System.Drawing.Size(24, 19);
            lblAl.TabIndex = 2;
            lblAl.Text = "al:";
            // 
            // _dtHasta
            // 
            _dtHasta.EditValue = null;
            _dtHasta.Location = new System.Drawing.Point(189, 3);
            _dtHasta.Name = "_dtHasta";
            _dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _dtHasta.Size = new System.Drawing.Size(120, 20);
            _dtHasta.TabIndex = 3;
            // 
            // _cboEstatus
            // 
            _cboEstatus.Location = new System.Drawing.Point(315, 3);
            _cboEstatus.Name = "_cboEstatus";
            _cboEstatus.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cboEstatus.Properties.NullText = "(todos los estatus)";
            _cboEstatus.Size = new System.Drawing.Size(170, 20);
            _cboEstatus.TabIndex = 4;
            // 
            // _cboRepartidor
            // 
            _cboRepartidor.Location = new System.Drawing.Point(491, 3);
            _cboRepartidor.Name = "_cboRepartidor";
            _cboRepartidor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _cboRepartidor.Properties.NullText = "(todos los repartidores)";
            _cboRepartidor.Size = new System.Drawing.Size(190, 20);
            _cboRepartidor.TabIndex = 5;
            // 
            // btnConsultar
            // 
            btnConsultar.Location = new System.Drawing.Point(687, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(120, 28);
            btnConsultar.TabIndex = 6;
            btnConsultar.Text = "Consultar (F5)";
            btnConsultar.Click += BtnConsultar_Click;
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 92);
            _grid.MainView = _vista;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(1180, 502);
            _grid.TabIndex = 0;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });
            // 
            // _vista
            // 
            _vista.GridControl = _grid;
            _vista.Name = "_vista";
            _vista.OptionsBehavior.Editable = false;
            _vista.OptionsSelection.EnableAppearanceFocusedCell = false;
            _vista.OptionsView.ShowAutoFilterRow = true;
            // 
            // botones
            // 
            botones.AutoSize = true;
            botones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowOnly;
            botones.Controls.Add(btnImprimir);
            botones.Controls.Add(btnCobrar);
            botones.Controls.Add(btnAnticipo);
            botones.Controls.Add(btnAsignar);
            botones.Controls.Add(btnCambiarEstatus);
            botones.Controls.Add(btnDomicilio);
            botones.Controls.Add(btnQuitarRepartidor);
            botones.Controls.Add(btnMovimientos);
            botones.Dock = System.Windows.Forms.DockStyle.Bottom;
            botones.Location = new System.Drawing.Point(0, 594);
            botones.Name = "botones";
            botones.Padding = new System.Windows.Forms.Padding(8);
            botones.Size = new System.Drawing.Size(1180, 46);
            botones.TabIndex = 1;
            // 
            // btnImprimir
            // 
            btnImprimir.Location = new System.Drawing.Point(8, 8);
            btnImprimir.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnImprimir.Name = "btnImprimir";
            btnImprimir.Size = new System.Drawing.Size(150, 30);
            btnImprimir.TabIndex = 0;
            btnImprimir.Text = "Imprimir";
            btnImprimir.Click += BtnImprimir_Click;
            // 
            // btnCobrar
            // 
            btnCobrar.Location = new System.Drawing.Point(164, 8);
            btnCobrar.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnCobrar.Name = "btnCobrar";
            btnCobrar.Size = new System.Drawing.Size(150, 30);
            btnCobrar.TabIndex = 1;
            btnCobrar.Text = "Cobrar pedido";
            btnCobrar.Click += BtnCobrar_Click;
            // 
            // btnAnticipo
            // 
            btnAnticipo.Location = new System.Drawing.Point(320, 8);
            btnAnticipo.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnAnticipo.Name = "btnAnticipo";
            btnAnticipo.Size = new System.Drawing.Size(150, 30);
            btnAnticipo.TabIndex = 2;
            btnAnticipo.Text = "Anticipo";
            btnAnticipo.Click += BtnAnticipo_Click;
            // 
            // btnAsignar
            // 
            btnAsignar.Location = new System.Drawing.Point(476, 8);
            btnAsignar.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnAsignar.Name = "btnAsignar";
            btnAsignar.Size = new System.Drawing.Size(150, 30);
            btnAsignar.TabIndex = 3;
            btnAsignar.Text = "Asignar / reasignar";
            btnAsignar.Click += BtnAsignar_Click;
            // 
            // btnCambiarEstatus
            // 
            btnCambiarEstatus.Location = new System.Drawing.Point(632, 8);
            btnCambiarEstatus.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnCambiarEstatus.Name = "btnCambiarEstatus";
            btnCambiarEstatus.Size = new System.Drawing.Size(150, 30);
            btnCambiarEstatus.TabIndex = 4;
            btnCambiarEstatus.Text = "Cambiar estatus";
            btnCambiarEstatus.Click += BtnCambiarEstatus_Click;
            // 
            // btnDomicilio
            // 
            btnDomicilio.Location = new System.Drawing.Point(788, 8);
            btnDomicilio.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnDomicilio.Name = "btnDomicilio";
            btnDomicilio.Size = new System.Drawing.Size(150, 30);
            btnDomicilio.TabIndex = 5;
            btnDomicilio.Text = "Domicilio";
            btnDomicilio.Click += BtnDomicilio_Click;
            // 
            // btnQuitarRepartidor
            // 
            btnQuitarRepartidor.Location = new System.Drawing.Point(944, 8);
            btnQuitarRepartidor.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnQuitarRepartidor.Name = "btnQuitarRepartidor";
            btnQuitarRepartidor.Size = new System.Drawing.Size(150, 30);
            btnQuitarRepartidor.TabIndex = 6;
            btnQuitarRepartidor.Text = "Quitar repartidor";
            btnQuitarRepartidor.Click += BtnQuitarRepartidor_Click;
            // 
            // btnMovimientos
            // 
            btnMovimientos.Location = new System.Drawing.Point(8, 44);
            btnMovimientos.Margin = new System.Windows.Forms.Padding(0, 0, 6, 0);
            btnMovimientos.Name = "btnMovimientos";
            btnMovimientos.Size = new System.Drawing.Size(150, 30);
            btnMovimientos.TabIndex = 7;
            btnMovimientos.Text = "Movimientos";
            btnMovimientos.Click += BtnMovimientos_Click;
            // 
            // FrmPedidosDomicilio
            // 
            ClientSize = new System.Drawing.Size(1180, 640);
            Controls.Add(_grid);
            Controls.Add(botones);
            Controls.Add(barra);
            KeyPreview = true;
            Name = "FrmPedidosDomicilio";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Pedidos a domicilio";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += FrmPedidosDomicilio_Load;
            KeyDown += FrmPedidosDomicilio_KeyDown;

            ((System.ComponentModel.ISupportInitialize)barra).EndInit();
            barra.ResumeLayout(false);
            fila2.ResumeLayout(false);
            fila2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_chkSinCobrar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkSinRepartidor.Properties).EndInit();
            fila1.ResumeLayout(false);
            fila1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cboEstatus.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cboRepartidor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_vista).EndInit();
            botones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
