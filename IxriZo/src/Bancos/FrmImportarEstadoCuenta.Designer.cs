namespace IxriZo.Bancos
{
    partial class FrmImportarEstadoCuenta
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel _tabla;
        private DevExpress.XtraEditors.LabelControl _lblEncabezado, _lblArchivo, _lblFilasEnc,
            _lblColFecha, _lblColDescripcion, _lblColReferencia, _lblImportes,
            _lblColCargo, _lblColAbono, _lblColImporte, _lblFormatoFecha, _lblDecimal, _lblAvisos;
        private DevExpress.XtraEditors.ButtonEdit _btnArchivo;
        private DevExpress.XtraEditors.SpinEdit _spinEncabezado, _spinColFecha, _spinColDescripcion,
            _spinColReferencia, _spinColCargo, _spinColAbono, _spinColImporte;
        private DevExpress.XtraEditors.RadioGroup _rgImportes, _rgDecimal;
        private DevExpress.XtraEditors.CheckEdit _chkNegativoCargo;
        private DevExpress.XtraEditors.ComboBoxEdit _cboFormatoFecha;
        private DevExpress.XtraEditors.SimpleButton _btnLeer;
        private DevExpress.XtraGrid.GridControl _gridVista;
        private DevExpress.XtraGrid.Views.Grid.GridView _vistaVista;
        private System.Windows.Forms.FlowLayoutPanel _pie;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar, _btnImportar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
                this.components.Dispose();
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        private void InitializeComponent()
        {
            this._tabla = new System.Windows.Forms.TableLayoutPanel();
            this._lblEncabezado = new DevExpress.XtraEditors.LabelControl();
            this._lblArchivo = new DevExpress.XtraEditors.LabelControl();
            this._btnArchivo = new DevExpress.XtraEditors.ButtonEdit();
            this._lblFilasEnc = new DevExpress.XtraEditors.LabelControl();
            this._spinEncabezado = new DevExpress.XtraEditors.SpinEdit();
            this._lblColFecha = new DevExpress.XtraEditors.LabelControl();
            this._spinColFecha = new DevExpress.XtraEditors.SpinEdit();
            this._lblColDescripcion = new DevExpress.XtraEditors.LabelControl();
            this._spinColDescripcion = new DevExpress.XtraEditors.SpinEdit();
            this._lblColReferencia = new DevExpress.XtraEditors.LabelControl();
            this._spinColReferencia = new DevExpress.XtraEditors.SpinEdit();
            this._lblImportes = new DevExpress.XtraEditors.LabelControl();
            this._rgImportes = new DevExpress.XtraEditors.RadioGroup();
            this._lblColCargo = new DevExpress.XtraEditors.LabelControl();
            this._spinColCargo = new DevExpress.XtraEditors.SpinEdit();
            this._lblColAbono = new DevExpress.XtraEditors.LabelControl();
            this._spinColAbono = new DevExpress.XtraEditors.SpinEdit();
            this._lblColImporte = new DevExpress.XtraEditors.LabelControl();
            this._spinColImporte = new DevExpress.XtraEditors.SpinEdit();
            this._chkNegativoCargo = new DevExpress.XtraEditors.CheckEdit();
            this._lblFormatoFecha = new DevExpress.XtraEditors.LabelControl();
            this._cboFormatoFecha = new DevExpress.XtraEditors.ComboBoxEdit();
            this._lblDecimal = new DevExpress.XtraEditors.LabelControl();
            this._rgDecimal = new DevExpress.XtraEditors.RadioGroup();
            this._btnLeer = new DevExpress.XtraEditors.SimpleButton();
            this._gridVista = new DevExpress.XtraGrid.GridControl();
            this._vistaVista = new DevExpress.XtraGrid.Views.Grid.GridView();
            this._lblAvisos = new DevExpress.XtraEditors.LabelControl();
            this._pie = new System.Windows.Forms.FlowLayoutPanel();
            this._btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this._btnImportar = new DevExpress.XtraEditors.SimpleButton();
            this._tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this._btnArchivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._spinEncabezado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColFecha.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColDescripcion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColReferencia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._rgImportes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColCargo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColAbono.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColImporte.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._chkNegativoCargo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._cboFormatoFecha.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._rgDecimal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._gridVista).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._vistaVista).BeginInit();
            this._pie.SuspendLayout();
            this.SuspendLayout();
            //
            // _tabla
            //
            this._tabla.AutoScroll = true;
            this._tabla.ColumnCount = 2;
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this._tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.Controls.Add(this._lblEncabezado, 0, 0);
            this._tabla.Controls.Add(this._lblArchivo, 0, 1);
            this._tabla.Controls.Add(this._btnArchivo, 1, 1);
            this._tabla.Controls.Add(this._lblFilasEnc, 0, 2);
            this._tabla.Controls.Add(this._spinEncabezado, 1, 2);
            this._tabla.Controls.Add(this._lblColFecha, 0, 3);
            this._tabla.Controls.Add(this._spinColFecha, 1, 3);
            this._tabla.Controls.Add(this._lblColDescripcion, 0, 4);
            this._tabla.Controls.Add(this._spinColDescripcion, 1, 4);
            this._tabla.Controls.Add(this._lblColReferencia, 0, 5);
            this._tabla.Controls.Add(this._spinColReferencia, 1, 5);
            this._tabla.Controls.Add(this._lblImportes, 0, 6);
            this._tabla.Controls.Add(this._rgImportes, 1, 6);
            this._tabla.Controls.Add(this._lblColCargo, 0, 7);
            this._tabla.Controls.Add(this._spinColCargo, 1, 7);
            this._tabla.Controls.Add(this._lblColAbono, 0, 8);
            this._tabla.Controls.Add(this._spinColAbono, 1, 8);
            this._tabla.Controls.Add(this._lblColImporte, 0, 9);
            this._tabla.Controls.Add(this._spinColImporte, 1, 9);
            this._tabla.Controls.Add(this._chkNegativoCargo, 0, 10);
            this._tabla.Controls.Add(this._lblFormatoFecha, 0, 11);
            this._tabla.Controls.Add(this._cboFormatoFecha, 1, 11);
            this._tabla.Controls.Add(this._lblDecimal, 0, 12);
            this._tabla.Controls.Add(this._rgDecimal, 1, 12);
            this._tabla.Controls.Add(this._btnLeer, 0, 13);
            this._tabla.Controls.Add(this._gridVista, 0, 14);
            this._tabla.Controls.Add(this._lblAvisos, 0, 15);
            this._tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabla.Location = new System.Drawing.Point(0, 0);
            this._tabla.Name = "_tabla";
            this._tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
            this._tabla.RowCount = 16;
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 54F));
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 54F));
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tabla.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tabla.Size = new System.Drawing.Size(720, 655);
            this._tabla.TabIndex = 0;
            //
            // _lblEncabezado
            //
            this._lblEncabezado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._tabla.SetColumnSpan(this._lblEncabezado, 2);
            this._lblEncabezado.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblEncabezado.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this._lblEncabezado.Name = "_lblEncabezado";
            //
            // _lblArchivo
            //
            this._lblArchivo.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblArchivo.Name = "_lblArchivo";
            this._lblArchivo.Text = "Archivo:";
            //
            // _btnArchivo
            //
            this._btnArchivo.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._btnArchivo.Name = "_btnArchivo";
            this._btnArchivo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._btnArchivo.Dock = System.Windows.Forms.DockStyle.Fill;
            this._btnArchivo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            this._btnArchivo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(
                DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis)});
            this._btnArchivo.Size = new System.Drawing.Size(420, 20);
            this._btnArchivo.TabIndex = 0;
            this._btnArchivo.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.BtnArchivo_ButtonClick);
            //
            // _lblFilasEnc
            //
            this._lblFilasEnc.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblFilasEnc.Name = "_lblFilasEnc";
            this._lblFilasEnc.Text = "Filas de encabezado:";
            //
            // _spinEncabezado
            //
            this._spinEncabezado.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._spinEncabezado.Name = "_spinEncabezado";
            this._spinEncabezado.Properties.IsFloatValue = false;
            this._spinEncabezado.Properties.MinValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this._spinEncabezado.Properties.MaxValue = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this._spinEncabezado.EditValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._spinEncabezado.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._spinEncabezado.Size = new System.Drawing.Size(80, 20);
            this._spinEncabezado.TabIndex = 1;
            //
            // _lblColFecha
            //
            this._lblColFecha.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblColFecha.Name = "_lblColFecha";
            this._lblColFecha.Text = "Columna de la fecha:";
            //
            // _spinColFecha
            //
            this._spinColFecha.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._spinColFecha.Name = "_spinColFecha";
            this._spinColFecha.Properties.IsFloatValue = false;
            this._spinColFecha.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._spinColFecha.Properties.MaxValue = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this._spinColFecha.EditValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._spinColFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._spinColFecha.Size = new System.Drawing.Size(80, 20);
            this._spinColFecha.TabIndex = 2;
            //
            // _lblColDescripcion
            //
            this._lblColDescripcion.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblColDescripcion.Name = "_lblColDescripcion";
            this._lblColDescripcion.Text = "Columna de la descripción:";
            //
            // _spinColDescripcion
            //
            this._spinColDescripcion.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._spinColDescripcion.Name = "_spinColDescripcion";
            this._spinColDescripcion.Properties.IsFloatValue = false;
            this._spinColDescripcion.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._spinColDescripcion.Properties.MaxValue = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this._spinColDescripcion.EditValue = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this._spinColDescripcion.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._spinColDescripcion.Size = new System.Drawing.Size(80, 20);
            this._spinColDescripcion.TabIndex = 3;
            //
            // _lblColReferencia
            //
            this._lblColReferencia.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblColReferencia.Name = "_lblColReferencia";
            this._lblColReferencia.Text = "Columna de la referencia:";
            //
            // _spinColReferencia
            //
            this._spinColReferencia.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._spinColReferencia.Name = "_spinColReferencia";
            this._spinColReferencia.Properties.IsFloatValue = false;
            this._spinColReferencia.Properties.MinValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this._spinColReferencia.Properties.MaxValue = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this._spinColReferencia.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this._spinColReferencia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._spinColReferencia.Size = new System.Drawing.Size(80, 20);
            this._spinColReferencia.TabIndex = 4;
            //
            // _lblImportes
            //
            this._lblImportes.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblImportes.Name = "_lblImportes";
            this._lblImportes.Text = "Importes:";
            //
            // _rgImportes
            //
            this._rgImportes.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._rgImportes.Name = "_rgImportes";
            this._rgImportes.Dock = System.Windows.Forms.DockStyle.Fill;
            this._rgImportes.EditValue = 0;
            this._rgImportes.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Cargo y abono en columnas separadas"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Una sola columna con signo")});
            this._rgImportes.Size = new System.Drawing.Size(360, 48);
            this._rgImportes.TabIndex = 5;
            this._rgImportes.EditValueChanged += new System.EventHandler(this.RgImportes_EditValueChanged);
            //
            // _lblColCargo
            //
            this._lblColCargo.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblColCargo.Name = "_lblColCargo";
            this._lblColCargo.Text = "Columna del cargo:";
            //
            // _spinColCargo
            //
            this._spinColCargo.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._spinColCargo.Name = "_spinColCargo";
            this._spinColCargo.Properties.IsFloatValue = false;
            this._spinColCargo.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._spinColCargo.Properties.MaxValue = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this._spinColCargo.EditValue = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this._spinColCargo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._spinColCargo.Size = new System.Drawing.Size(80, 20);
            this._spinColCargo.TabIndex = 6;
            //
            // _lblColAbono
            //
            this._lblColAbono.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblColAbono.Name = "_lblColAbono";
            this._lblColAbono.Text = "Columna del abono:";
            //
            // _spinColAbono
            //
            this._spinColAbono.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._spinColAbono.Name = "_spinColAbono";
            this._spinColAbono.Properties.IsFloatValue = false;
            this._spinColAbono.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._spinColAbono.Properties.MaxValue = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this._spinColAbono.EditValue = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this._spinColAbono.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._spinColAbono.Size = new System.Drawing.Size(80, 20);
            this._spinColAbono.TabIndex = 7;
            //
            // _lblColImporte
            //
            this._lblColImporte.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblColImporte.Name = "_lblColImporte";
            this._lblColImporte.Text = "Columna del importe:";
            //
            // _spinColImporte
            //
            this._spinColImporte.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._spinColImporte.Name = "_spinColImporte";
            this._spinColImporte.Properties.IsFloatValue = false;
            this._spinColImporte.Properties.MinValue = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this._spinColImporte.Properties.MaxValue = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this._spinColImporte.EditValue = new decimal(new int[] {
            3,
            0,
            0,
            0});
            this._spinColImporte.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this._spinColImporte.Size = new System.Drawing.Size(80, 20);
            this._spinColImporte.TabIndex = 8;
            //
            // _chkNegativoCargo
            //
            this._tabla.SetColumnSpan(this._chkNegativoCargo, 2);
            this._chkNegativoCargo.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._chkNegativoCargo.Name = "_chkNegativoCargo";
            this._chkNegativoCargo.Properties.Caption = "Un importe negativo es un cargo (salió dinero)";
            this._chkNegativoCargo.EditValue = true;
            this._chkNegativoCargo.Size = new System.Drawing.Size(360, 20);
            this._chkNegativoCargo.TabIndex = 9;
            //
            // _lblFormatoFecha
            //
            this._lblFormatoFecha.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblFormatoFecha.Name = "_lblFormatoFecha";
            this._lblFormatoFecha.Text = "Formato de la fecha:";
            //
            // _cboFormatoFecha
            //
            this._cboFormatoFecha.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._cboFormatoFecha.Name = "_cboFormatoFecha";
            this._cboFormatoFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboFormatoFecha.Properties.Items.AddRange(new object[] {
            "dd/MM/yyyy",
            "d/M/yyyy",
            "dd-MM-yyyy",
            "yyyy-MM-dd",
            "dd-MMM-yy",
            "dd/MMM/yyyy",
            "MM/dd/yyyy"});
            this._cboFormatoFecha.EditValue = "dd/MM/yyyy";
            this._cboFormatoFecha.Size = new System.Drawing.Size(160, 20);
            this._cboFormatoFecha.TabIndex = 10;
            //
            // _lblDecimal
            //
            this._lblDecimal.Margin = new System.Windows.Forms.Padding(0, 6, 6, 4);
            this._lblDecimal.Name = "_lblDecimal";
            this._lblDecimal.Text = "Separador decimal:";
            //
            // _rgDecimal
            //
            this._rgDecimal.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._rgDecimal.Name = "_rgDecimal";
            this._rgDecimal.Dock = System.Windows.Forms.DockStyle.Fill;
            this._rgDecimal.EditValue = ".";
            this._rgDecimal.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(".", "Punto (1,234.56)"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(",", "Coma (1.234,56)")});
            this._rgDecimal.Size = new System.Drawing.Size(360, 48);
            this._rgDecimal.TabIndex = 11;
            //
            // _btnLeer
            //
            this._tabla.SetColumnSpan(this._btnLeer, 2);
            this._btnLeer.Margin = new System.Windows.Forms.Padding(0, 2, 0, 4);
            this._btnLeer.Name = "_btnLeer";
            this._btnLeer.Text = "Leer el archivo";
            this._btnLeer.Size = new System.Drawing.Size(160, 28);
            this._btnLeer.TabIndex = 12;
            this._btnLeer.Click += new System.EventHandler(this.BtnLeer_Click);
            //
            // _gridVista
            //
            this._tabla.SetColumnSpan(this._gridVista, 2);
            this._gridVista.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridVista.MainView = this._vistaVista;
            this._gridVista.Margin = new System.Windows.Forms.Padding(0, 6, 0, 4);
            this._gridVista.Name = "_gridVista";
            this._gridVista.Size = new System.Drawing.Size(680, 200);
            this._gridVista.TabIndex = 13;
            this._gridVista.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this._vistaVista});
            //
            // _vistaVista
            //
            this._vistaVista.GridControl = this._gridVista;
            this._vistaVista.Name = "_vistaVista";
            this._vistaVista.OptionsBehavior.Editable = false;
            //
            // _lblAvisos
            //
            this._lblAvisos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this._tabla.SetColumnSpan(this._lblAvisos, 2);
            this._lblAvisos.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblAvisos.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this._lblAvisos.Name = "_lblAvisos";
            //
            // _pie
            //
            this._pie.AutoSize = true;
            this._pie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this._pie.Controls.Add(this._btnCerrar);
            this._pie.Controls.Add(this._btnImportar);
            this._pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this._pie.Location = new System.Drawing.Point(0, 655);
            this._pie.Name = "_pie";
            this._pie.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            this._pie.Size = new System.Drawing.Size(720, 45);
            this._pie.TabIndex = 1;
            //
            // _btnCerrar
            //
            this._btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCerrar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnCerrar.Name = "_btnCerrar";
            this._btnCerrar.Size = new System.Drawing.Size(100, 28);
            this._btnCerrar.TabIndex = 1;
            this._btnCerrar.Text = "Cerrar";
            //
            // _btnImportar
            //
            this._btnImportar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this._btnImportar.Name = "_btnImportar";
            this._btnImportar.Size = new System.Drawing.Size(150, 28);
            this._btnImportar.TabIndex = 0;
            this._btnImportar.Text = "Importar";
            this._btnImportar.Click += new System.EventHandler(this.BtnImportar_Click);
            //
            // FrmImportarEstadoCuenta
            //
            this.AcceptButton = this._btnImportar;
            this.CancelButton = this._btnCerrar;
            this.ClientSize = new System.Drawing.Size(720, 700);
            this.Controls.Add(this._tabla);
            this.Controls.Add(this._pie);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(560, 440);
            this.Name = "FrmImportarEstadoCuenta";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Importar el estado de cuenta";
            this.Load += new System.EventHandler(this.FrmImportarEstadoCuenta_Load);
            this._tabla.ResumeLayout(false);
            this._tabla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this._btnArchivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._spinEncabezado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColFecha.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColDescripcion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColReferencia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._rgImportes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColCargo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColAbono.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._spinColImporte.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._chkNegativoCargo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._cboFormatoFecha.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._rgDecimal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._gridVista).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._vistaVista).EndInit();
            this._pie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
