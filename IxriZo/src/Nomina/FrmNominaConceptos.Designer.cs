namespace IxriZo.Nomina;

public partial class FrmNominaConceptos
{
    private System.ComponentModel.IContainer components = null!;
    private System.Windows.Forms.DataGridView _grid = null!;
    private System.Windows.Forms.FlowLayoutPanel _flpCampos = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpNombre = null!;
    private DevExpress.XtraEditors.LabelControl _lblNombre = null!;
    private DevExpress.XtraEditors.TextEdit _txtNombre = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpTipo = null!;
    private DevExpress.XtraEditors.LabelControl _lblTipo = null!;
    private DevExpress.XtraEditors.RadioGroup _rgTipo = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpPercepcion = null!;
    private DevExpress.XtraEditors.LabelControl _lblPercepcion = null!;
    private DevExpress.XtraEditors.LookUpEdit _luPercepcion = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpDeduccion = null!;
    private DevExpress.XtraEditors.LabelControl _lblDeduccion = null!;
    private DevExpress.XtraEditors.LookUpEdit _luDeduccion = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpFormula = null!;
    private DevExpress.XtraEditors.LabelControl _lblFormula = null!;
    private DevExpress.XtraEditors.ComboBoxEdit _cboFormula = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpValor = null!;
    private DevExpress.XtraEditors.LabelControl _lblValor = null!;
    private DevExpress.XtraEditors.SpinEdit _spnValor = null!;
    private DevExpress.XtraEditors.CheckEdit _chkActivo = null!;
    private System.Windows.Forms.FlowLayoutPanel _flpAcciones = null!;
    private DevExpress.XtraEditors.SimpleButton _btnNuevo = null!;
    private DevExpress.XtraEditors.SimpleButton _btnGuardar = null!;
    private DevExpress.XtraEditors.SimpleButton _btnCerrar = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _grid = new System.Windows.Forms.DataGridView();
        _flpCampos = new System.Windows.Forms.FlowLayoutPanel();
        _tlpNombre = new System.Windows.Forms.TableLayoutPanel();
        _lblNombre = new DevExpress.XtraEditors.LabelControl();
        _txtNombre = new DevExpress.XtraEditors.TextEdit();
        _tlpTipo = new System.Windows.Forms.TableLayoutPanel();
        _lblTipo = new DevExpress.XtraEditors.LabelControl();
        _rgTipo = new DevExpress.XtraEditors.RadioGroup();
        _tlpPercepcion = new System.Windows.Forms.TableLayoutPanel();
        _lblPercepcion = new DevExpress.XtraEditors.LabelControl();
        _luPercepcion = new DevExpress.XtraEditors.LookUpEdit();
        _tlpDeduccion = new System.Windows.Forms.TableLayoutPanel();
        _lblDeduccion = new DevExpress.XtraEditors.LabelControl();
        _luDeduccion = new DevExpress.XtraEditors.LookUpEdit();
        _tlpFormula = new System.Windows.Forms.TableLayoutPanel();
        _lblFormula = new DevExpress.XtraEditors.LabelControl();
        _cboFormula = new DevExpress.XtraEditors.ComboBoxEdit();
        _tlpValor = new System.Windows.Forms.TableLayoutPanel();
        _lblValor = new DevExpress.XtraEditors.LabelControl();
        _spnValor = new DevExpress.XtraEditors.SpinEdit();
        _chkActivo = new DevExpress.XtraEditors.CheckEdit();
        _flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
        _btnNuevo = new DevExpress.XtraEditors.SimpleButton();
        _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        _flpCampos.SuspendLayout();
        _tlpNombre.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
        _tlpTipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_rgTipo.Properties).BeginInit();
        _tlpPercepcion.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_luPercepcion.Properties).BeginInit();
        _tlpDeduccion.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_luDeduccion.Properties).BeginInit();
        _tlpFormula.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboFormula.Properties).BeginInit();
        _tlpValor.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnValor.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
        _flpAcciones.SuspendLayout();
        SuspendLayout();
        // 
        // _grid
        // 
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.MultiSelect = false;
        _grid.Name = "_grid";
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        _grid.TabIndex = 0;
        _grid.SelectionChanged += Grid_SelectionChanged;
        // 
        // _flpCampos
        // 
        _flpCampos.AutoSize = true;
        _flpCampos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _flpCampos.Controls.Add(_tlpNombre);
        _flpCampos.Controls.Add(_tlpTipo);
        _flpCampos.Controls.Add(_tlpPercepcion);
        _flpCampos.Controls.Add(_tlpDeduccion);
        _flpCampos.Controls.Add(_tlpFormula);
        _flpCampos.Controls.Add(_tlpValor);
        _flpCampos.Controls.Add(_chkActivo);
        _flpCampos.Dock = System.Windows.Forms.DockStyle.Bottom;
        _flpCampos.Name = "_flpCampos";
        _flpCampos.Padding = new System.Windows.Forms.Padding(6, 8, 6, 2);
        _flpCampos.TabIndex = 1;
        // 
        // _tlpNombre
        // 
        _tlpNombre.AutoSize = true;
        _tlpNombre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpNombre.ColumnCount = 1;
        _tlpNombre.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        _tlpNombre.Controls.Add(_lblNombre, 0, 0);
        _tlpNombre.Controls.Add(_txtNombre, 0, 1);
        _tlpNombre.Margin = new System.Windows.Forms.Padding(0, 0, 14, 4);
        _tlpNombre.Name = "_tlpNombre";
        _tlpNombre.RowCount = 2;
        _tlpNombre.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpNombre.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpNombre.TabIndex = 0;
        // 
        // _lblNombre
        // 
        _lblNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblNombre.Margin = new System.Windows.Forms.Padding(0, 3, 0, 1);
        _lblNombre.Name = "_lblNombre";
        _lblNombre.TabIndex = 0;
        _lblNombre.Text = "Nombre:";
        // 
        // _txtNombre
        // 
        _txtNombre.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _txtNombre.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        _txtNombre.Name = "_txtNombre";
        _txtNombre.Size = new System.Drawing.Size(300, 20);
        _txtNombre.TabIndex = 1;
        // 
        // _tlpTipo
        // 
        _tlpTipo.AutoSize = true;
        _tlpTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpTipo.ColumnCount = 1;
        _tlpTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        _tlpTipo.Controls.Add(_lblTipo, 0, 0);
        _tlpTipo.Controls.Add(_rgTipo, 0, 1);
        _tlpTipo.Margin = new System.Windows.Forms.Padding(0, 0, 14, 4);
        _tlpTipo.Name = "_tlpTipo";
        _tlpTipo.RowCount = 2;
        _tlpTipo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpTipo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpTipo.TabIndex = 1;
        // 
        // _lblTipo
        // 
        _lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 0, 1);
        _lblTipo.Name = "_lblTipo";
        _lblTipo.TabIndex = 0;
        _lblTipo.Text = "Tipo:";
        // 
        // _rgTipo
        // 
        _rgTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _rgTipo.EditValue = true;
        _rgTipo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        _rgTipo.Name = "_rgTipo";
        _rgTipo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] { new DevExpress.XtraEditors.Controls.RadioGroupItem(true, "Percepción"), new DevExpress.XtraEditors.Controls.RadioGroupItem(false, "Deducción") });
        _rgTipo.Size = new System.Drawing.Size(240, 24);
        _rgTipo.TabIndex = 1;
        _rgTipo.SelectedIndexChanged += RgTipo_SelectedIndexChanged;
        // 
        // _tlpPercepcion
        // 
        _tlpPercepcion.AutoSize = true;
        _tlpPercepcion.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpPercepcion.ColumnCount = 1;
        _tlpPercepcion.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        _tlpPercepcion.Controls.Add(_lblPercepcion, 0, 0);
        _tlpPercepcion.Controls.Add(_luPercepcion, 0, 1);
        _tlpPercepcion.Margin = new System.Windows.Forms.Padding(0, 0, 14, 4);
        _tlpPercepcion.Name = "_tlpPercepcion";
        _tlpPercepcion.RowCount = 2;
        _tlpPercepcion.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpPercepcion.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpPercepcion.TabIndex = 2;
        // 
        // _lblPercepcion
        // 
        _lblPercepcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblPercepcion.Margin = new System.Windows.Forms.Padding(0, 3, 0, 1);
        _lblPercepcion.Name = "_lblPercepcion";
        _lblPercepcion.TabIndex = 0;
        _lblPercepcion.Text = "Clave SAT de percepción:";
        // 
        // _luPercepcion
        // 
        _luPercepcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _luPercepcion.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        _luPercepcion.Name = "_luPercepcion";
        _luPercepcion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _luPercepcion.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 50), new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descripcion", "Descripción") });
        _luPercepcion.Properties.DisplayMember = "Descripcion";
        _luPercepcion.Properties.NullText = "";
        _luPercepcion.Properties.ValueMember = "Clave";
        _luPercepcion.Size = new System.Drawing.Size(300, 20);
        _luPercepcion.TabIndex = 1;
        // 
        // _tlpDeduccion
        // 
        _tlpDeduccion.AutoSize = true;
        _tlpDeduccion.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpDeduccion.ColumnCount = 1;
        _tlpDeduccion.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        _tlpDeduccion.Controls.Add(_lblDeduccion, 0, 0);
        _tlpDeduccion.Controls.Add(_luDeduccion, 0, 1);
        _tlpDeduccion.Margin = new System.Windows.Forms.Padding(0, 0, 14, 4);
        _tlpDeduccion.Name = "_tlpDeduccion";
        _tlpDeduccion.RowCount = 2;
        _tlpDeduccion.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpDeduccion.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpDeduccion.TabIndex = 3;
        _tlpDeduccion.Visible = false;
        // 
        // _lblDeduccion
        // 
        _lblDeduccion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblDeduccion.Margin = new System.Windows.Forms.Padding(0, 3, 0, 1);
        _lblDeduccion.Name = "_lblDeduccion";
        _lblDeduccion.TabIndex = 0;
        _lblDeduccion.Text = "Clave SAT de deducción:";
        // 
        // _luDeduccion
        // 
        _luDeduccion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _luDeduccion.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        _luDeduccion.Name = "_luDeduccion";
        _luDeduccion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _luDeduccion.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] { new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 50), new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descripcion", "Descripción") });
        _luDeduccion.Properties.DisplayMember = "Descripcion";
        _luDeduccion.Properties.NullText = "";
        _luDeduccion.Properties.ValueMember = "Clave";
        _luDeduccion.Size = new System.Drawing.Size(300, 20);
        _luDeduccion.TabIndex = 1;
        // 
        // _tlpFormula
        // 
        _tlpFormula.AutoSize = true;
        _tlpFormula.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpFormula.ColumnCount = 1;
        _tlpFormula.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        _tlpFormula.Controls.Add(_lblFormula, 0, 0);
        _tlpFormula.Controls.Add(_cboFormula, 0, 1);
        _tlpFormula.Margin = new System.Windows.Forms.Padding(0, 0, 14, 4);
        _tlpFormula.Name = "_tlpFormula";
        _tlpFormula.RowCount = 2;
        _tlpFormula.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpFormula.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpFormula.TabIndex = 4;
        // 
        // _lblFormula
        // 
        _lblFormula.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblFormula.Margin = new System.Windows.Forms.Padding(0, 3, 0, 1);
        _lblFormula.Name = "_lblFormula";
        _lblFormula.TabIndex = 0;
        _lblFormula.Text = "Fórmula:";
        // 
        // _cboFormula
        // 
        _cboFormula.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _cboFormula.EditValue = "Manual";
        _cboFormula.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        _cboFormula.Name = "_cboFormula";
        _cboFormula.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _cboFormula.Properties.Items.AddRange(new object[] { "Manual", "Fijo", "PorcentajeSBC" });
        _cboFormula.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
        _cboFormula.Size = new System.Drawing.Size(140, 20);
        _cboFormula.TabIndex = 1;
        // 
        // _tlpValor
        // 
        _tlpValor.AutoSize = true;
        _tlpValor.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpValor.ColumnCount = 1;
        _tlpValor.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        _tlpValor.Controls.Add(_lblValor, 0, 0);
        _tlpValor.Controls.Add(_spnValor, 0, 1);
        _tlpValor.Margin = new System.Windows.Forms.Padding(0, 0, 14, 4);
        _tlpValor.Name = "_tlpValor";
        _tlpValor.RowCount = 2;
        _tlpValor.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpValor.RowStyles.Add(new System.Windows.Forms.RowStyle());
        _tlpValor.TabIndex = 5;
        // 
        // _lblValor
        // 
        _lblValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblValor.Margin = new System.Windows.Forms.Padding(0, 3, 0, 1);
        _lblValor.Name = "_lblValor";
        _lblValor.TabIndex = 0;
        _lblValor.Text = "Valor:";
        // 
        // _spnValor
        // 
        _spnValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _spnValor.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        _spnValor.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        _spnValor.Name = "_spnValor";
        _spnValor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        _spnValor.Properties.Mask.EditMask = "n4";
        _spnValor.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
        _spnValor.Size = new System.Drawing.Size(110, 20);
        _spnValor.TabIndex = 1;
        // 
        // _chkActivo
        // 
        _chkActivo.EditValue = true;
        _chkActivo.Margin = new System.Windows.Forms.Padding(0, 20, 14, 4);
        _chkActivo.Name = "_chkActivo";
        _chkActivo.Properties.Caption = "Activo";
        _chkActivo.Size = new System.Drawing.Size(80, 20);
        _chkActivo.TabIndex = 6;
        // 
        // _flpAcciones
        // 
        _flpAcciones.AutoSize = true;
        _flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _flpAcciones.Controls.Add(_btnNuevo);
        _flpAcciones.Controls.Add(_btnGuardar);
        _flpAcciones.Controls.Add(_btnCerrar);
        _flpAcciones.Dock = System.Windows.Forms.DockStyle.Bottom;
        _flpAcciones.Name = "_flpAcciones";
        _flpAcciones.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
        _flpAcciones.TabIndex = 2;
        // 
        // _btnNuevo
        // 
        _btnNuevo.Name = "_btnNuevo";
        _btnNuevo.Size = new System.Drawing.Size(90, 28);
        _btnNuevo.TabIndex = 0;
        _btnNuevo.Text = "Nuevo";
        _btnNuevo.Click += BtnNuevo_Click;
        // 
        // _btnGuardar
        // 
        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new System.Drawing.Size(94, 28);
        _btnGuardar.TabIndex = 1;
        _btnGuardar.Text = "Guardar";
        _btnGuardar.Click += BtnGuardar_Click;
        // 
        // _btnCerrar
        // 
        _btnCerrar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
        _btnCerrar.Name = "_btnCerrar";
        _btnCerrar.Size = new System.Drawing.Size(90, 28);
        _btnCerrar.TabIndex = 2;
        _btnCerrar.Text = "Cerrar";
        _btnCerrar.Click += BtnCerrar_Click;
        // 
        // FrmNominaConceptos
        // 
        ClientSize = new System.Drawing.Size(760, 520);
        Controls.Add(_grid);
        Controls.Add(_flpCampos);
        Controls.Add(_flpAcciones);
        Name = "FrmNominaConceptos";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Conceptos de nómina";
        Load += FrmNominaConceptos_Load;
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        _flpCampos.ResumeLayout(false);
        _flpCampos.PerformLayout();
        _tlpNombre.ResumeLayout(false);
        _tlpNombre.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
        _tlpTipo.ResumeLayout(false);
        _tlpTipo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_rgTipo.Properties).EndInit();
        _tlpPercepcion.ResumeLayout(false);
        _tlpPercepcion.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_luPercepcion.Properties).EndInit();
        _tlpDeduccion.ResumeLayout(false);
        _tlpDeduccion.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_luDeduccion.Properties).EndInit();
        _tlpFormula.ResumeLayout(false);
        _tlpFormula.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboFormula.Properties).EndInit();
        _tlpValor.ResumeLayout(false);
        _tlpValor.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnValor.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
        _flpAcciones.ResumeLayout(false);
        _flpAcciones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
