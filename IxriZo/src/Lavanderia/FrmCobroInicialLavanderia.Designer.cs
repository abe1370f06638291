namespace IxriZo.Lavanderia;

partial class FrmCobroInicialLavanderia
{
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.TableLayoutPanel _tlp;
    private DevExpress.XtraEditors.LabelControl _lblFolio;
    private DevExpress.XtraEditors.LabelControl _lblTotal;
    private DevExpress.XtraEditors.SimpleButton _btnCobrarTodo;
    private DevExpress.XtraEditors.SimpleButton _btnNoCobrar;
    private System.Windows.Forms.FlowLayoutPanel _flpAnticipo;
    private DevExpress.XtraEditors.LabelControl _lblAnt;
    private DevExpress.XtraEditors.SpinEdit _spnAnticipo;
    private DevExpress.XtraEditors.SimpleButton _btnDejarAnticipo;
    private DevExpress.XtraEditors.LabelControl _lblAyuda;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _tlp = new System.Windows.Forms.TableLayoutPanel();
        _lblFolio = new DevExpress.XtraEditors.LabelControl();
        _lblTotal = new DevExpress.XtraEditors.LabelControl();
        _btnCobrarTodo = new DevExpress.XtraEditors.SimpleButton();
        _btnNoCobrar = new DevExpress.XtraEditors.SimpleButton();
        _flpAnticipo = new System.Windows.Forms.FlowLayoutPanel();
        _lblAnt = new DevExpress.XtraEditors.LabelControl();
        _spnAnticipo = new DevExpress.XtraEditors.SpinEdit();
        _btnDejarAnticipo = new DevExpress.XtraEditors.SimpleButton();
        _lblAyuda = new DevExpress.XtraEditors.LabelControl();
        _tlp.SuspendLayout();
        _flpAnticipo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnAnticipo.Properties).BeginInit();
        SuspendLayout();
        // 
        // _tlp
        // 
        _tlp.ColumnCount = 2;
        _tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        _tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        _tlp.Controls.Add(_lblFolio, 0, 0);
        _tlp.Controls.Add(_lblTotal, 0, 1);
        _tlp.Controls.Add(_btnCobrarTodo, 0, 2);
        _tlp.Controls.Add(_btnNoCobrar, 1, 2);
        _tlp.Controls.Add(_flpAnticipo, 0, 3);
        _tlp.Controls.Add(_btnDejarAnticipo, 1, 3);
        _tlp.Controls.Add(_lblAyuda, 0, 4);
        _tlp.Dock = System.Windows.Forms.DockStyle.Fill;
        _tlp.Location = new System.Drawing.Point(0, 0);
        _tlp.Name = "_tlp";
        _tlp.Padding = new System.Windows.Forms.Padding(17, 13, 17, 8);
        _tlp.RowCount = 5;
        _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
        _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
        _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 52F));
        _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
        _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        _tlp.Size = new System.Drawing.Size(430, 250);
        _tlp.TabIndex = 0;
        _tlp.SetColumnSpan(_lblFolio, 2);
        _tlp.SetColumnSpan(_lblTotal, 2);
        _tlp.SetColumnSpan(_lblAyuda, 2);
        // 
        // _lblFolio
        // 
        _lblFolio.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        _lblFolio.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblFolio.Name = "_lblFolio";
        _lblFolio.Size = new System.Drawing.Size(390, 24);
        _lblFolio.TabIndex = 10;
        _lblFolio.Text = "Orden";
        // 
        // _lblTotal
        // 
        _lblTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        _lblTotal.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblTotal.Name = "_lblTotal";
        _lblTotal.Size = new System.Drawing.Size(390, 28);
        _lblTotal.TabIndex = 11;
        _lblTotal.Text = "Total:";
        // 
        // _btnCobrarTodo
        // 
        _btnCobrarTodo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _btnCobrarTodo.Name = "_btnCobrarTodo";
        _btnCobrarTodo.Size = new System.Drawing.Size(180, 40);
        _btnCobrarTodo.TabIndex = 0;
        _btnCobrarTodo.Text = "Cobrar todo";
        _btnCobrarTodo.Click += BtnCobrarTodo_Click;
        // 
        // _btnNoCobrar
        // 
        _btnNoCobrar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _btnNoCobrar.Name = "_btnNoCobrar";
        _btnNoCobrar.Size = new System.Drawing.Size(180, 40);
        _btnNoCobrar.TabIndex = 1;
        _btnNoCobrar.Text = "No cobrar ahora";
        _btnNoCobrar.Click += BtnNoCobrar_Click;
        // 
        // _flpAnticipo
        // 
        _flpAnticipo.Controls.Add(_lblAnt);
        _flpAnticipo.Controls.Add(_spnAnticipo);
        _flpAnticipo.Dock = System.Windows.Forms.DockStyle.Fill;
        _flpAnticipo.Margin = new System.Windows.Forms.Padding(0);
        _flpAnticipo.Name = "_flpAnticipo";
        _flpAnticipo.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
        _flpAnticipo.Size = new System.Drawing.Size(198, 44);
        _flpAnticipo.TabIndex = 2;
        _flpAnticipo.WrapContents = false;
        // 
        // _lblAnt
        // 
        _lblAnt.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        _lblAnt.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
        _lblAnt.Name = "_lblAnt";
        _lblAnt.Size = new System.Drawing.Size(70, 22);
        _lblAnt.TabIndex = 12;
        _lblAnt.Text = "Anticipo";
        // 
        // _spnAnticipo
        // 
        _spnAnticipo.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
        _spnAnticipo.Name = "_spnAnticipo";
        _spnAnticipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Plus), new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Minus) });
        _spnAnticipo.Properties.DisplayFormat.FormatString = "n2";
        _spnAnticipo.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnAnticipo.Properties.EditFormat.FormatString = "n2";
        _spnAnticipo.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
        _spnAnticipo.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
        _spnAnticipo.Size = new System.Drawing.Size(106, 24);
        _spnAnticipo.TabIndex = 2;
        // 
        // _btnDejarAnticipo
        // 
        _btnDejarAnticipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _btnDejarAnticipo.Name = "_btnDejarAnticipo";
        _btnDejarAnticipo.Size = new System.Drawing.Size(180, 30);
        _btnDejarAnticipo.TabIndex = 3;
        _btnDejarAnticipo.Text = "Dejar anticipo";
        _btnDejarAnticipo.Click += BtnDejarAnticipo_Click;
        // 
        // _lblAyuda
        // 
        _lblAyuda.Appearance.Options.UseTextOptions = true;
        _lblAyuda.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
        _lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
        _lblAyuda.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblAyuda.Name = "_lblAyuda";
        _lblAyuda.Size = new System.Drawing.Size(390, 64);
        _lblAyuda.TabIndex = 13;
        _lblAyuda.Text = "El anticipo entra al cajón hoy y se aplica al cobrar el resto en la entrega.";
        // 
        // FrmCobroInicialLavanderia
        // 
        ClientSize = new System.Drawing.Size(430, 250);
        Controls.Add(_tlp);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCobroInicialLavanderia";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Orden recibida";
        _tlp.ResumeLayout(false);
        _flpAnticipo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_spnAnticipo.Properties).EndInit();
        ResumeLayout(false);
    }
}
