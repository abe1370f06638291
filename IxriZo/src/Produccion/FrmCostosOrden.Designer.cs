using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace IxriZo.Produccion
{
    public partial class FrmCostosOrden
    {
        private System.ComponentModel.IContainer? components = null;

        private DataGridView _grid = null!;
        private FlowLayoutPanel _flpLista = null!;
        private LabelControl _lblTotal = null!;
        private SimpleButton _btnQuitar = null!;
        private LabelControl _lblMO = null!;
        private FlowLayoutPanel _flpMO = null!;
        private TableLayoutPanel _tlpCeldaCentro = null!;
        private LabelControl _lblCentro = null!;
        private ComboBox _cboCentro = null!;
        private TableLayoutPanel _tlpCeldaHoras = null!;
        private LabelControl _lblHoras = null!;
        private SpinEdit _spnHoras = null!;
        private TableLayoutPanel _tlpCeldaConceptoMO = null!;
        private LabelControl _lblConceptoMO = null!;
        private TextEdit _txtConceptoMO = null!;
        private SimpleButton _btnAgregarMO = null!;
        private SimpleButton _btnMODesdeRuta = null!;
        private LabelControl _lblInd = null!;
        private FlowLayoutPanel _flpInd = null!;
        private TableLayoutPanel _tlpCeldaConceptoInd = null!;
        private LabelControl _lblConceptoInd = null!;
        private TextEdit _txtConceptoInd = null!;
        private TableLayoutPanel _tlpCeldaMonto = null!;
        private LabelControl _lblMonto = null!;
        private SpinEdit _spnMonto = null!;
        private SimpleButton _btnAgregarIndirecto = null!;
        private FlowLayoutPanel _flpCerrar = null!;
        private SimpleButton _btnCerrar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer

        private void InitializeComponent()
        {
            _grid = new DataGridView();
            _flpLista = new FlowLayoutPanel();
            _lblTotal = new LabelControl();
            _btnQuitar = new SimpleButton();
            _lblMO = new LabelControl();
            _flpMO = new FlowLayoutPanel();
            _tlpCeldaCentro = new TableLayoutPanel();
            _lblCentro = new LabelControl();
            _cboCentro = new ComboBox();
            _tlpCeldaHoras = new TableLayoutPanel();
            _lblHoras = new LabelControl();
            _spnHoras = new SpinEdit();
            _tlpCeldaConceptoMO = new TableLayoutPanel();
            _lblConceptoMO = new LabelControl();
            _txtConceptoMO = new TextEdit();
            _btnAgregarMO = new SimpleButton();
            _btnMODesdeRuta = new SimpleButton();
            _lblInd = new LabelControl();
            _flpInd = new FlowLayoutPanel();
            _tlpCeldaConceptoInd = new TableLayoutPanel();
            _lblConceptoInd = new LabelControl();
            _txtConceptoInd = new TextEdit();
            _tlpCeldaMonto = new TableLayoutPanel();
            _lblMonto = new LabelControl();
            _spnMonto = new SpinEdit();
            _btnAgregarIndirecto = new SimpleButton();
            _flpCerrar = new FlowLayoutPanel();
            _btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            _flpLista.SuspendLayout();
            _flpMO.SuspendLayout();
            _tlpCeldaCentro.SuspendLayout();
            _tlpCeldaHoras.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnHoras.Properties).BeginInit();
            _tlpCeldaConceptoMO.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtConceptoMO.Properties).BeginInit();
            _flpInd.SuspendLayout();
            _tlpCeldaConceptoInd.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtConceptoInd.Properties).BeginInit();
            _tlpCeldaMonto.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_spnMonto.Properties).BeginInit();
            _flpCerrar.SuspendLayout();
            SuspendLayout();
            // 
            // _grid
            // 
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Dock = DockStyle.Fill;
            _grid.MultiSelect = false;
            _grid.Name = "_grid";
            _grid.ReadOnly = true;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Size = new Size(656, 220);
            _grid.TabIndex = 0;
            _grid.DataBindingComplete += Grid_DataBindingComplete;
            // 
            // _flpLista
            // 
            _flpLista.AutoSize = true;
            _flpLista.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpLista.Controls.Add(_lblTotal);
            _flpLista.Controls.Add(_btnQuitar);
            _flpLista.Dock = DockStyle.Bottom;
            _flpLista.Name = "_flpLista";
            _flpLista.Padding = new Padding(0, 4, 0, 0);
            _flpLista.TabIndex = 1;
            // 
            // _lblTotal
            // 
            _lblTotal.Anchor = AnchorStyles.Left;
            _lblTotal.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblTotal.Appearance.Options.UseFont = true;
            _lblTotal.Margin = new Padding(0, 3, 18, 3);
            _lblTotal.Name = "_lblTotal";
            _lblTotal.TabIndex = 0;
            _lblTotal.Text = "Total de mano de obra e indirectos: —";
            // 
            // _btnQuitar
            // 
            _btnQuitar.Name = "_btnQuitar";
            _btnQuitar.Size = new Size(170, 28);
            _btnQuitar.TabIndex = 1;
            _btnQuitar.Text = "Quitar seleccionado";
            _btnQuitar.Click += BtnQuitar_Click;
            // 
            // _lblMO
            // 
            _lblMO.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblMO.Appearance.Options.UseFont = true;
            _lblMO.Appearance.Options.UseTextOptions = true;
            _lblMO.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblMO.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblMO.Dock = DockStyle.Bottom;
            _lblMO.Name = "_lblMO";
            _lblMO.Padding = new Padding(0, 10, 0, 2);
            _lblMO.Size = new Size(656, 26);
            _lblMO.TabIndex = 2;
            _lblMO.Text = "Mano de obra (centro × horas)";
            // 
            // _flpMO
            // 
            _flpMO.AutoSize = true;
            _flpMO.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpMO.Controls.Add(_tlpCeldaCentro);
            _flpMO.Controls.Add(_tlpCeldaHoras);
            _flpMO.Controls.Add(_tlpCeldaConceptoMO);
            _flpMO.Controls.Add(_btnAgregarMO);
            _flpMO.Controls.Add(_btnMODesdeRuta);
            _flpMO.Dock = DockStyle.Bottom;
            _flpMO.Name = "_flpMO";
            _flpMO.TabIndex = 3;
            // 
            // _tlpCeldaCentro
            // 
            _tlpCeldaCentro.Anchor = AnchorStyles.Left;
            _tlpCeldaCentro.AutoSize = true;
            _tlpCeldaCentro.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _tlpCeldaCentro.ColumnCount = 2;
            _tlpCeldaCentro.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaCentro.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaCentro.Controls.Add(_lblCentro, 0, 0);
            _tlpCeldaCentro.Controls.Add(_cboCentro, 1, 0);
            _tlpCeldaCentro.Margin = new Padding(0, 3, 12, 3);
            _tlpCeldaCentro.Name = "_tlpCeldaCentro";
            _tlpCeldaCentro.RowCount = 1;
            _tlpCeldaCentro.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlpCeldaCentro.TabIndex = 0;
            _lblCentro.Anchor = AnchorStyles.Left;
            _lblCentro.Margin = new Padding(0, 3, 6, 3);
            _lblCentro.Name = "_lblCentro";
            _lblCentro.TabIndex = 0;
            _lblCentro.Text = "Centro:";
            _cboCentro.Anchor = AnchorStyles.Left;
            _cboCentro.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboCentro.FormattingEnabled = true;
            _cboCentro.Margin = new Padding(0, 3, 0, 3);
            _cboCentro.Name = "_cboCentro";
            _cboCentro.Size = new Size(230, 23);
            _cboCentro.TabIndex = 1;
            // 
            // _tlpCeldaHoras
            // 
            _tlpCeldaHoras.Anchor = AnchorStyles.Left;
            _tlpCeldaHoras.AutoSize = true;
            _tlpCeldaHoras.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _tlpCeldaHoras.ColumnCount = 2;
            _tlpCeldaHoras.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaHoras.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaHoras.Controls.Add(_lblHoras, 0, 0);
            _tlpCeldaHoras.Controls.Add(_spnHoras, 1, 0);
            _tlpCeldaHoras.Margin = new Padding(0, 3, 12, 3);
            _tlpCeldaHoras.Name = "_tlpCeldaHoras";
            _tlpCeldaHoras.RowCount = 1;
            _tlpCeldaHoras.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlpCeldaHoras.TabIndex = 1;
            _lblHoras.Anchor = AnchorStyles.Left;
            _lblHoras.Margin = new Padding(0, 3, 6, 3);
            _lblHoras.Name = "_lblHoras";
            _lblHoras.TabIndex = 0;
            _lblHoras.Text = "Horas:";
            _spnHoras.Anchor = AnchorStyles.Left;
            _spnHoras.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnHoras.Margin = new Padding(0, 3, 0, 3);
            _spnHoras.Name = "_spnHoras";
            _spnHoras.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnHoras.Properties.Mask.EditMask = "n4";
            _spnHoras.Properties.MaxValue = new decimal(new int[] { 100000, 0, 0, 0 });
            _spnHoras.Size = new Size(90, 20);
            _spnHoras.TabIndex = 1;
            // 
            // _tlpCeldaConceptoMO
            // 
            _tlpCeldaConceptoMO.Anchor = AnchorStyles.Left;
            _tlpCeldaConceptoMO.AutoSize = true;
            _tlpCeldaConceptoMO.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _tlpCeldaConceptoMO.ColumnCount = 2;
            _tlpCeldaConceptoMO.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaConceptoMO.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaConceptoMO.Controls.Add(_lblConceptoMO, 0, 0);
            _tlpCeldaConceptoMO.Controls.Add(_txtConceptoMO, 1, 0);
            _tlpCeldaConceptoMO.Margin = new Padding(0, 3, 12, 3);
            _tlpCeldaConceptoMO.Name = "_tlpCeldaConceptoMO";
            _tlpCeldaConceptoMO.RowCount = 1;
            _tlpCeldaConceptoMO.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlpCeldaConceptoMO.TabIndex = 2;
            _lblConceptoMO.Anchor = AnchorStyles.Left;
            _lblConceptoMO.Margin = new Padding(0, 3, 6, 3);
            _lblConceptoMO.Name = "_lblConceptoMO";
            _lblConceptoMO.TabIndex = 0;
            _lblConceptoMO.Text = "Concepto:";
            _txtConceptoMO.Anchor = AnchorStyles.Left;
            _txtConceptoMO.Margin = new Padding(0, 3, 0, 3);
            _txtConceptoMO.Name = "_txtConceptoMO";
            _txtConceptoMO.Properties.NullValuePrompt = "Opcional";
            _txtConceptoMO.Properties.NullValuePromptShowForEmptyValue = true;
            _txtConceptoMO.Size = new Size(160, 20);
            _txtConceptoMO.TabIndex = 1;
            // 
            // _btnAgregarMO
            // 
            _btnAgregarMO.Name = "_btnAgregarMO";
            _btnAgregarMO.Size = new Size(160, 28);
            _btnAgregarMO.TabIndex = 3;
            _btnAgregarMO.Text = "Agregar mano de obra";
            _btnAgregarMO.Click += BtnAgregarMO_Click;
            // 
            // _btnMODesdeRuta
            // 
            _btnMODesdeRuta.Name = "_btnMODesdeRuta";
            _btnMODesdeRuta.Size = new Size(170, 28);
            _btnMODesdeRuta.TabIndex = 4;
            _btnMODesdeRuta.Text = "Calcular desde la ruta…";
            _btnMODesdeRuta.Click += BtnMODesdeRuta_Click;
            // 
            // _lblInd
            // 
            _lblInd.Appearance.FontStyleDelta = FontStyle.Bold;
            _lblInd.Appearance.Options.UseFont = true;
            _lblInd.Appearance.Options.UseTextOptions = true;
            _lblInd.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            _lblInd.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblInd.Dock = DockStyle.Bottom;
            _lblInd.Name = "_lblInd";
            _lblInd.Padding = new Padding(0, 10, 0, 2);
            _lblInd.Size = new Size(656, 26);
            _lblInd.TabIndex = 4;
            _lblInd.Text = "Indirectos (monto)";
            // 
            // _flpInd
            // 
            _flpInd.AutoSize = true;
            _flpInd.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpInd.Controls.Add(_tlpCeldaConceptoInd);
            _flpInd.Controls.Add(_tlpCeldaMonto);
            _flpInd.Controls.Add(_btnAgregarIndirecto);
            _flpInd.Dock = DockStyle.Bottom;
            _flpInd.Name = "_flpInd";
            _flpInd.TabIndex = 5;
            // 
            // _tlpCeldaConceptoInd
            // 
            _tlpCeldaConceptoInd.Anchor = AnchorStyles.Left;
            _tlpCeldaConceptoInd.AutoSize = true;
            _tlpCeldaConceptoInd.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _tlpCeldaConceptoInd.ColumnCount = 2;
            _tlpCeldaConceptoInd.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaConceptoInd.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaConceptoInd.Controls.Add(_lblConceptoInd, 0, 0);
            _tlpCeldaConceptoInd.Controls.Add(_txtConceptoInd, 1, 0);
            _tlpCeldaConceptoInd.Margin = new Padding(0, 3, 12, 3);
            _tlpCeldaConceptoInd.Name = "_tlpCeldaConceptoInd";
            _tlpCeldaConceptoInd.RowCount = 1;
            _tlpCeldaConceptoInd.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlpCeldaConceptoInd.TabIndex = 0;
            _lblConceptoInd.Anchor = AnchorStyles.Left;
            _lblConceptoInd.Margin = new Padding(0, 3, 6, 3);
            _lblConceptoInd.Name = "_lblConceptoInd";
            _lblConceptoInd.TabIndex = 0;
            _lblConceptoInd.Text = "Concepto:";
            _txtConceptoInd.Anchor = AnchorStyles.Left;
            _txtConceptoInd.Margin = new Padding(0, 3, 0, 3);
            _txtConceptoInd.Name = "_txtConceptoInd";
            _txtConceptoInd.Size = new Size(230, 20);
            _txtConceptoInd.TabIndex = 1;
            // 
            // _tlpCeldaMonto
            // 
            _tlpCeldaMonto.Anchor = AnchorStyles.Left;
            _tlpCeldaMonto.AutoSize = true;
            _tlpCeldaMonto.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _tlpCeldaMonto.ColumnCount = 2;
            _tlpCeldaMonto.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaMonto.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _tlpCeldaMonto.Controls.Add(_lblMonto, 0, 0);
            _tlpCeldaMonto.Controls.Add(_spnMonto, 1, 0);
            _tlpCeldaMonto.Margin = new Padding(0, 3, 12, 3);
            _tlpCeldaMonto.Name = "_tlpCeldaMonto";
            _tlpCeldaMonto.RowCount = 1;
            _tlpCeldaMonto.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _tlpCeldaMonto.TabIndex = 1;
            _lblMonto.Anchor = AnchorStyles.Left;
            _lblMonto.Margin = new Padding(0, 3, 6, 3);
            _lblMonto.Name = "_lblMonto";
            _lblMonto.TabIndex = 0;
            _lblMonto.Text = "Monto:";
            _spnMonto.Anchor = AnchorStyles.Left;
            _spnMonto.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spnMonto.Margin = new Padding(0, 3, 0, 3);
            _spnMonto.Name = "_spnMonto";
            _spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spnMonto.Properties.Mask.EditMask = "n4";
            _spnMonto.Properties.MaxValue = new decimal(new int[] { 10000000, 0, 0, 0 });
            _spnMonto.Size = new Size(110, 20);
            _spnMonto.TabIndex = 1;
            // 
            // _btnAgregarIndirecto
            // 
            _btnAgregarIndirecto.Name = "_btnAgregarIndirecto";
            _btnAgregarIndirecto.Size = new Size(140, 28);
            _btnAgregarIndirecto.TabIndex = 2;
            _btnAgregarIndirecto.Text = "Agregar indirecto";
            _btnAgregarIndirecto.Click += BtnAgregarIndirecto_Click;
            // 
            // _flpCerrar
            // 
            _flpCerrar.AutoSize = true;
            _flpCerrar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _flpCerrar.Controls.Add(_btnCerrar);
            _flpCerrar.Dock = DockStyle.Bottom;
            _flpCerrar.FlowDirection = FlowDirection.RightToLeft;
            _flpCerrar.Name = "_flpCerrar";
            _flpCerrar.Padding = new Padding(0, 8, 0, 0);
            _flpCerrar.TabIndex = 6;
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new Size(100, 30);
            _btnCerrar.TabIndex = 0;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;
            // 
            // FrmCostosOrden
            // 
            CancelButton = _btnCerrar;
            ClientSize = new Size(680, 500);
            Controls.Add(_grid);
            Controls.Add(_flpLista);
            Controls.Add(_lblMO);
            Controls.Add(_flpMO);
            Controls.Add(_lblInd);
            Controls.Add(_flpInd);
            Controls.Add(_flpCerrar);
            Name = "FrmCostosOrden";
            Padding = new Padding(12, 12, 12, 10);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Costos de mano de obra e indirectos";
            Load += FrmCostosOrden_Load;
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            _flpLista.ResumeLayout(false);
            _flpLista.PerformLayout();
            _flpMO.ResumeLayout(false);
            _flpMO.PerformLayout();
            _tlpCeldaCentro.ResumeLayout(false);
            _tlpCeldaCentro.PerformLayout();
            _tlpCeldaHoras.ResumeLayout(false);
            _tlpCeldaHoras.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnHoras.Properties).EndInit();
            _tlpCeldaConceptoMO.ResumeLayout(false);
            _tlpCeldaConceptoMO.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtConceptoMO.Properties).EndInit();
            _flpInd.ResumeLayout(false);
            _flpInd.PerformLayout();
            _tlpCeldaConceptoInd.ResumeLayout(false);
            _tlpCeldaConceptoInd.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtConceptoInd.Properties).EndInit();
            _tlpCeldaMonto.ResumeLayout(false);
            _tlpCeldaMonto.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_spnMonto.Properties).EndInit();
            _flpCerrar.ResumeLayout(false);
            _flpCerrar.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion
    }
}
