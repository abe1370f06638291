namespace IxriZo.Nomina;

partial class FrmNominaPrestamos
{
    private System.ComponentModel.IContainer components = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        _lblEmpleado = new DevExpress.XtraEditors.LabelControl();
        _lblPrestamos = new DevExpress.XtraEditors.LabelControl();
        _grid = new System.Windows.Forms.DataGridView();
        _flpLista = new System.Windows.Forms.FlowLayoutPanel();
        _btnCancelarPrestamo = new DevExpress.XtraEditors.SimpleButton();
        _lblNuevo = new DevExpress.XtraEditors.LabelControl();
        _flpNuevo = new System.Windows.Forms.FlowLayoutPanel();
        _tlpCeldaFecha = new System.Windows.Forms.TableLayoutPanel();
        _lblFecha = new DevExpress.XtraEditors.LabelControl();
        _dtOtorgamiento = new DevExpress.XtraEditors.DateEdit();
        _tlpCeldaMonto = new System.Windows.Forms.TableLayoutPanel();
        _lblMonto = new DevExpress.XtraEditors.LabelControl();
        _spnMonto = new DevExpress.XtraEditors.SpinEdit();
        _tlpCeldaParcialidades = new System.Windows.Forms.TableLayoutPanel();
        _lblParcialidades = new DevExpress.XtraEditors.LabelControl();
        _spnParcialidades = new DevExpress.XtraEditors.SpinEdit();
        _tlpObservaciones = new System.Windows.Forms.TableLayoutPanel();
        _lblObservaciones = new DevExpress.XtraEditors.LabelControl();
        _txtObservaciones = new DevExpress.XtraEditors.TextEdit();
        _flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        _btnOtorgar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        _flpLista.SuspendLayout();
        _flpNuevo.SuspendLayout();
        _tlpCeldaFecha.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_dtOtorgamiento.Properties.CalendarTimeProperties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_dtOtorgamiento.Properties).BeginInit();
        _tlpCeldaMonto.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnMonto.Properties).BeginInit();
        _tlpCeldaParcialidades.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_spnParcialidades.Properties).BeginInit();
        _tlpObservaciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_txtObservaciones.Properties).BeginInit();
        _flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // _lblEmpleado
        // 
        _lblEmpleado.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        _lblEmpleado.Appearance.Options.UseFont = true;
        _lblEmpleado.Appearance.Options.UseTextOptions = true;
        _lblEmpleado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblEmpleado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _lblEmpleado.Dock = System.Windows.Forms.DockStyle.Top;
        _lblEmpleado.Name = "_lblEmpleado";
        _lblEmpleado.Padding = new System.Windows.Forms.Padding(2, 2, 2, 6);
        _lblEmpleado.TabIndex = 0;
        _lblEmpleado.Text = "Empleado: —";
        // 
        // _lblPrestamos
        // 
        _lblPrestamos.Appearance.Options.UseTextOptions = true;
        _lblPrestamos.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblPrestamos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _lblPrestamos.Dock = System.Windows.Forms.DockStyle.Top;
        _lblPrestamos.Name = "_lblPrestamos";
        _lblPrestamos.Padding = new System.Windows.Forms.Padding(2, 0, 2, 4);
        _lblPrestamos.TabIndex = 1;
        _lblPrestamos.Text = TextoPrestamos;
        // 
        // _grid
        // 
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.MultiSelect = false;
        _grid.Name = "_grid";
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        _grid.Size = new System.Drawing.Size(684, 150);
        _grid.TabIndex = 2;
        // 
        // _flpLista
        // 
        _flpLista.AutoSize = true;
        _flpLista.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _flpLista.Controls.Add(_btnCancelarPrestamo);
        _flpLista.Dock = System.Windows.Forms.DockStyle.Bottom;
        _flpLista.Name = "_flpLista";
        _flpLista.Padding = new System.Windows.Forms.Padding(0, 4, 0, 2);
        _flpLista.TabIndex = 3;
        // 
        // _btnCancelarPrestamo
        // 
        _btnCancelarPrestamo.Name = "_btnCancelarPrestamo";
        _btnCancelarPrestamo.Size = new System.Drawing.Size(240, 28);
        _btnCancelarPrestamo.TabIndex = 0;
        _btnCancelarPrestamo.Text = "Cancelar el préstamo seleccionado";
        _btnCancelarPrestamo.Click += BtnCancelarPrestamo_Click;
        // 
        // _lblNuevo
        // 
        _lblNuevo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        _lblNuevo.Appearance.Options.UseFont = true;
        _lblNuevo.Appearance.Options.UseTextOptions = true;
        _lblNuevo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblNuevo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        _lblNuevo.Dock = System.Windows.Forms.DockStyle.Bottom;
        _lblNuevo.Name = "_lblNuevo";
        _lblNuevo.Padding = new System.Windows.Forms.Padding(2, 10, 2, 2);
        _lblNuevo.TabIndex = 4;
        _lblNuevo.Text = "Otorgar un préstamo nuevo";
        // 
        // _flpNuevo
        // 
        _flpNuevo.AutoSize = true;
        _flpNuevo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _flpNuevo.Controls.Add(_tlpCeldaFecha);
        _flpNuevo.Controls.Add(_tlpCeldaMonto);
        _flpNuevo.Controls.Add(_tlpCeldaParcialidades);
        _flpNuevo.Dock = System.Windows.Forms.DockStyle.Bottom;
        _flpNuevo.Name = "_flpNuevo";
        _flpNuevo.Padding = new System.Windows.Forms.Padding(0, 2, 0, 2);
        _flpNuevo.TabIndex = 5;
        // 
        // _tlpCeldaFecha
        // 
        _tlpCeldaFecha.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _tlpCeldaFecha.AutoSize = true;
        _tlpCeldaFecha.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpCeldaFecha.ColumnCount = 2;
        _tlpCeldaFecha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaFecha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaFecha.Controls.Add(_lblFecha, 0, 0);
        _tlpCeldaFecha.Controls.Add(_dtOtorgamiento, 1, 0);
        _tlpCeldaFecha.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        _tlpCeldaFecha.Name = "_tlpCeldaFecha";
        _tlpCeldaFecha.RowCount = 1;
        _tlpCeldaFecha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaFecha.TabIndex = 0;
        // 
        // _lblFecha
        // 
        _lblFecha.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblFecha.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _lblFecha.Name = "_lblFecha";
        _lblFecha.TabIndex = 0;
        _lblFecha.Text = "Fecha:";
        // 
        // _dtOtorgamiento
        // 
        _dtOtorgamiento.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _dtOtorgamiento.EditValue = null;
        _dtOtorgamiento.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _dtOtorgamiento.Name = "_dtOtorgamiento";
        _dtOtorgamiento.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _dtOtorgamiento.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
        _dtOtorgamiento.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
        _dtOtorgamiento.Properties.EditFormat.FormatString = "dd/MM/yyyy";
        _dtOtorgamiento.Size = new System.Drawing.Size(115, 20);
        _dtOtorgamiento.TabIndex = 1;
        // 
        // _tlpCeldaMonto
        // 
        _tlpCeldaMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _tlpCeldaMonto.AutoSize = true;
        _tlpCeldaMonto.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpCeldaMonto.ColumnCount = 2;
        _tlpCeldaMonto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaMonto.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaMonto.Controls.Add(_lblMonto, 0, 0);
        _tlpCeldaMonto.Controls.Add(_spnMonto, 1, 0);
        _tlpCeldaMonto.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        _tlpCeldaMonto.Name = "_tlpCeldaMonto";
        _tlpCeldaMonto.RowCount = 1;
        _tlpCeldaMonto.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaMonto.TabIndex = 1;
        // 
        // _lblMonto
        // 
        _lblMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblMonto.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _lblMonto.Name = "_lblMonto";
        _lblMonto.TabIndex = 0;
        _lblMonto.Text = "Monto:";
        // 
        // _spnMonto
        // 
        _spnMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _spnMonto.EditValue = 0m;
        _spnMonto.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _spnMonto.Name = "_spnMonto";
        _spnMonto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _spnMonto.Properties.Mask.EditMask = "n2";
        _spnMonto.Properties.MaxValue = 1000000m;
        _spnMonto.Size = new System.Drawing.Size(110, 20);
        _spnMonto.TabIndex = 1;
        // 
        // _tlpCeldaParcialidades
        // 
        _tlpCeldaParcialidades.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _tlpCeldaParcialidades.AutoSize = true;
        _tlpCeldaParcialidades.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpCeldaParcialidades.ColumnCount = 2;
        _tlpCeldaParcialidades.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaParcialidades.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaParcialidades.Controls.Add(_lblParcialidades, 0, 0);
        _tlpCeldaParcialidades.Controls.Add(_spnParcialidades, 1, 0);
        _tlpCeldaParcialidades.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        _tlpCeldaParcialidades.Name = "_tlpCeldaParcialidades";
        _tlpCeldaParcialidades.RowCount = 1;
        _tlpCeldaParcialidades.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpCeldaParcialidades.TabIndex = 2;
        // 
        // _lblParcialidades
        // 
        _lblParcialidades.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblParcialidades.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _lblParcialidades.Name = "_lblParcialidades";
        _lblParcialidades.TabIndex = 0;
        _lblParcialidades.Text = "Parcialidades:";
        // 
        // _spnParcialidades
        // 
        _spnParcialidades.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _spnParcialidades.EditValue = 1m;
        _spnParcialidades.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _spnParcialidades.Name = "_spnParcialidades";
        _spnParcialidades.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        _spnParcialidades.Properties.IsFloatValue = false;
        _spnParcialidades.Properties.MaxValue = 52m;
        _spnParcialidades.Properties.MinValue = 1m;
        _spnParcialidades.Size = new System.Drawing.Size(80, 20);
        _spnParcialidades.TabIndex = 1;
        // 
        // _tlpObservaciones
        // 
        _tlpObservaciones.AutoSize = true;
        _tlpObservaciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpObservaciones.ColumnCount = 2;
        _tlpObservaciones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpObservaciones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        _tlpObservaciones.Controls.Add(_lblObservaciones, 0, 0);
        _tlpObservaciones.Controls.Add(_txtObservaciones, 1, 0);
        _tlpObservaciones.Dock = System.Windows.Forms.DockStyle.Bottom;
        _tlpObservaciones.Name = "_tlpObservaciones";
        _tlpObservaciones.RowCount = 1;
        _tlpObservaciones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpObservaciones.TabIndex = 6;
        // 
        // _lblObservaciones
        // 
        _lblObservaciones.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblObservaciones.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        _lblObservaciones.Name = "_lblObservaciones";
        _lblObservaciones.TabIndex = 0;
        _lblObservaciones.Text = "Observaciones:";
        // 
        // _txtObservaciones
        // 
        _txtObservaciones.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        _txtObservaciones.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        _txtObservaciones.Name = "_txtObservaciones";
        _txtObservaciones.Properties.MaxLength = 300;
        _txtObservaciones.Size = new System.Drawing.Size(560, 20);
        _txtObservaciones.TabIndex = 1;
        // 
        // _flpBotones
        // 
        _flpBotones.AutoSize = true;
        _flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _flpBotones.Controls.Add(_btnCerrar);
        _flpBotones.Controls.Add(_btnOtorgar);
        _flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        _flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        _flpBotones.Name = "_flpBotones";
        _flpBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
        _flpBotones.TabIndex = 7;
        // 
        // _btnCerrar
        // 
        _btnCerrar.Name = "_btnCerrar";
        _btnCerrar.Size = new System.Drawing.Size(90, 30);
        _btnCerrar.TabIndex = 1;
        _btnCerrar.Text = "Cerrar";
        _btnCerrar.Click += BtnCerrar_Click;
        // 
        // _btnOtorgar
        // 
        _btnOtorgar.Name = "_btnOtorgar";
        _btnOtorgar.Size = new System.Drawing.Size(160, 30);
        _btnOtorgar.TabIndex = 0;
        _btnOtorgar.Text = "Otorgar préstamo";
        _btnOtorgar.Click += BtnOtorgar_Click;
        // 
        // FrmNominaPrestamos
        // 
        CancelButton = _btnCerrar;
        ClientSize = new System.Drawing.Size(700, 440);
        Controls.Add(_grid);
        Controls.Add(_flpLista);
        Controls.Add(_lblNuevo);
        Controls.Add(_flpNuevo);
        Controls.Add(_tlpObservaciones);
        Controls.Add(_flpBotones);
        Controls.Add(_lblPrestamos);
        Controls.Add(_lblEmpleado);
        Name = "FrmNominaPrestamos";
        Padding = new System.Windows.Forms.Padding(8);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = Titulo;
        Load += FrmNominaPrestamos_Load;
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        _flpLista.ResumeLayout(false);
        _flpLista.PerformLayout();
        _flpNuevo.ResumeLayout(false);
        _flpNuevo.PerformLayout();
        _tlpCeldaFecha.ResumeLayout(false);
        _tlpCeldaFecha.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_dtOtorgamiento.Properties.CalendarTimeProperties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_dtOtorgamiento.Properties).EndInit();
        _tlpCeldaMonto.ResumeLayout(false);
        _tlpCeldaMonto.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnMonto.Properties).EndInit();
        _tlpCeldaParcialidades.ResumeLayout(false);
        _tlpCeldaParcialidades.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_spnParcialidades.Properties).EndInit();
        _tlpObservaciones.ResumeLayout(false);
        _tlpObservaciones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_txtObservaciones.Properties).EndInit();
        _flpBotones.ResumeLayout(false);
        _flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    private DevExpress.XtraEditors.LabelControl _lblEmpleado = null!;
    private DevExpress.XtraEditors.LabelControl _lblPrestamos = null!;
    private System.Windows.Forms.DataGridView _grid = null!;
    private System.Windows.Forms.FlowLayoutPanel _flpLista = null!;
    private DevExpress.XtraEditors.SimpleButton _btnCancelarPrestamo = null!;
    private DevExpress.XtraEditors.LabelControl _lblNuevo = null!;
    private System.Windows.Forms.FlowLayoutPanel _flpNuevo = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpCeldaFecha = null!;
    private DevExpress.XtraEditors.LabelControl _lblFecha = null!;
    private DevExpress.XtraEditors.DateEdit _dtOtorgamiento = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpCeldaMonto = null!;
    private DevExpress.XtraEditors.LabelControl _lblMonto = null!;
    private DevExpress.XtraEditors.SpinEdit _spnMonto = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpCeldaParcialidades = null!;
    private DevExpress.XtraEditors.LabelControl _lblParcialidades = null!;
    private DevExpress.XtraEditors.SpinEdit _spnParcialidades = null!;
    private System.Windows.Forms.TableLayoutPanel _tlpObservaciones = null!;
    private DevExpress.XtraEditors.LabelControl _lblObservaciones = null!;
    private DevExpress.XtraEditors.TextEdit _txtObservaciones = null!;
    private System.Windows.Forms.FlowLayoutPanel _flpBotones = null!;
    private DevExpress.XtraEditors.SimpleButton _btnCerrar = null!;
    private DevExpress.XtraEditors.SimpleButton _btnOtorgar = null!;
}
