using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.CFDI
{
    partial class FrmFacturarTicketPartidas
    {
        private System.ComponentModel.IContainer components = null;

        private LabelControl _lblInfo;
        private LabelControl _lblN;
        private SpinEdit _spinN;
        private SimpleButton _btnRepartir;
        private GridControl _grid;
        private GridView _view;
        private LabelControl _lblResumen;
        private LabelControl _lblEstado;
        private SimpleButton _btnGenerar;
        private SimpleButton _btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            _lblInfo = new LabelControl();
            _lblN = new LabelControl();
            _spinN = new SpinEdit();
            _btnRepartir = new SimpleButton();
            _grid = new GridControl();
            _view = new GridView();
            _lblResumen = new LabelControl();
            _lblEstado = new LabelControl();
            _btnGenerar = new SimpleButton();
            _btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_spinN.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            SuspendLayout();
            // 
            // _lblInfo
            // 
            _lblInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblInfo.Location = new Point(14, 12);
            _lblInfo.Name = "_lblInfo";
            _lblInfo.Size = new Size(860, 34);
            _lblInfo.TabIndex = 0;
            _lblInfo.Text = "Asigne cada renglón del ticket a una factura (1..N). Cada renglón debe quedar en una sola factura y ninguna factura puede quedar vacía. Al generar, cada factura pedirá sus datos.";
            // 
            // _lblN
            // 
            _lblN.Location = new Point(14, 54);
            _lblN.Name = "_lblN";
            _lblN.Size = new Size(150, 13);
            _lblN.TabIndex = 1;
            _lblN.Text = "Número de facturas (N):";
            // 
            // _spinN
            // 
            _spinN.EditValue = new decimal(new int[] { 2, 0, 0, 0 });
            _spinN.Location = new Point(168, 51);
            _spinN.Name = "_spinN";
            _spinN.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spinN.Properties.IsFloatValue = false;
            _spinN.Properties.MaxValue = new decimal(new int[] { 2, 0, 0, 0 });
            _spinN.Properties.MinValue = new decimal(new int[] { 2, 0, 0, 0 });
            _spinN.Size = new Size(70, 20);
            _spinN.TabIndex = 2;
            _spinN.EditValueChanged += _spinN_EditValueChanged;
            // 
            // _btnRepartir
            // 
            _btnRepartir.Location = new Point(252, 50);
            _btnRepartir.Name = "_btnRepartir";
            _btnRepartir.Size = new Size(150, 23);
            _btnRepartir.TabIndex = 3;
            _btnRepartir.Text = "Repartir en orden";
            _btnRepartir.Click += _btnRepartir_Click;
            // 
            // _grid
            // 
            _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _grid.Location = new Point(14, 88);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new Size(860, 400);
            _grid.TabIndex = 4;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = true;
            _view.OptionsSelection.MultiSelect = false;
            _view.OptionsView.ShowGroupPanel = false;
            // 
            // _lblResumen
            // 
            _lblResumen.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblResumen.Location = new Point(14, 498);
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Size = new Size(860, 34);
            _lblResumen.TabIndex = 5;
            // 
            // _lblEstado
            // 
            _lblEstado.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblEstado.Location = new Point(14, 540);
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Size = new Size(560, 22);
            _lblEstado.TabIndex = 6;
            // 
            // _btnGenerar
            // 
            _btnGenerar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnGenerar.Location = new Point(640, 538);
            _btnGenerar.Name = "_btnGenerar";
            _btnGenerar.Size = new Size(150, 32);
            _btnGenerar.TabIndex = 7;
            _btnGenerar.Text = "Generar facturas";
            _btnGenerar.Click += _btnGenerar_Click;
            // 
            // _btnCerrar
            // 
            _btnCerrar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCerrar.Location = new Point(798, 538);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new Size(80, 32);
            _btnCerrar.TabIndex = 8;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += _btnCerrar_Click;
            // 
            // FrmFacturarTicketPartidas
            // 
            AutoScroll = true;
            ClientSize = new Size(884, 582);
            Controls.Add(_lblInfo);
            Controls.Add(_lblN);
            Controls.Add(_spinN);
            Controls.Add(_btnRepartir);
            Controls.Add(_grid);
            Controls.Add(_lblResumen);
            Controls.Add(_lblEstado);
            Controls.Add(_btnGenerar);
            Controls.Add(_btnCerrar);
            MinimizeBox = false;
            MinimumSize = new Size(560, 420);
            Name = "FrmFacturarTicketPartidas";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Facturar ticket en partidas";
            Shown += FrmFacturarTicketPartidas_Shown;
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spinN.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
