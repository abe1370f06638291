namespace IxriZo.Lavanderia
{
    partial class FrmLevantarReclamoLavanderia
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _tlp = new System.Windows.Forms.TableLayoutPanel();
            _lblBuscar = new DevExpress.XtraEditors.LabelControl();
            _flpBuscar = new System.Windows.Forms.FlowLayoutPanel();
            _txtBuscar = new DevExpress.XtraEditors.TextEdit();
            _btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            _lblOrdenRotulo = new DevExpress.XtraEditors.LabelControl();
            _lkpOrden = new DevExpress.XtraEditors.LookUpEdit();
            _lblOrden = new DevExpress.XtraEditors.LabelControl();
            _lblTipo = new DevExpress.XtraEditors.LabelControl();
            _lkpTipo = new DevExpress.XtraEditors.LookUpEdit();
            _lblDescripcion = new DevExpress.XtraEditors.LabelControl();
            _txtDescripcion = new DevExpress.XtraEditors.MemoEdit();
            _lblValor = new DevExpress.XtraEditors.LabelControl();
            _spnValor = new DevExpress.XtraEditors.SpinEdit();
            _lblAyudaValor = new DevExpress.XtraEditors.LabelControl();
            _lblNota = new DevExpress.XtraEditors.LabelControl();
            _flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _btnLevantar = new DevExpress.XtraEditors.SimpleButton();
            _tlp.SuspendLayout();
            _flpBuscar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtBuscar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_lkpOrden.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_lkpTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnValor.Properties).BeginInit();
            _flpBotones.SuspendLayout();
            SuspendLayout();

            _tlp.ColumnCount = 2;
            _tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120F));
            _tlp.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _tlp.Controls.Add(_lblBuscar, 0, 0);
            _tlp.Controls.Add(_flpBuscar, 1, 0);
            _tlp.Controls.Add(_lblOrdenRotulo, 0, 1);
            _tlp.Controls.Add(_lkpOrden, 1, 1);
            _tlp.Controls.Add(_lblOrden, 1, 2);
            _tlp.Controls.Add(_lblTipo, 0, 3);
            _tlp.Controls.Add(_lkpTipo, 1, 3);
            _tlp.Controls.Add(_lblDescripcion, 0, 4);
            _tlp.Controls.Add(_txtDescripcion, 1, 4);
            _tlp.Controls.Add(_lblValor, 0, 5);
            _tlp.Controls.Add(_spnValor, 1, 5);
            _tlp.Controls.Add(_lblAyudaValor, 1, 6);
            _tlp.Controls.Add(_lblNota, 0, 7);
            _tlp.Controls.Add(_flpBotones, 0, 8);
            _tlp.Dock = System.Windows.Forms.DockStyle.Fill;
            _tlp.Name = "_tlp";
            _tlp.Padding = new System.Windows.Forms.Padding(12, 10, 12, 6);
            _tlp.RowCount = 9;
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 24F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            _tlp.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            _tlp.Size = new System.Drawing.Size(620, 480);
            _tlp.SetColumnSpan(_lblNota, 2);
            _tlp.SetColumnSpan(_flpBotones, 2);
            _tlp.TabIndex = 0;

            _lblBuscar.Name = "_lblBuscar";
            _lblBuscar.Text = "Buscar orden";
            _lblBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblBuscar.TabIndex = 10;

            _flpBuscar.AutoSize = true;
            _flpBuscar.Controls.Add(_txtBuscar);
            _flpBuscar.Controls.Add(_btnBuscar);
            _flpBuscar.Margin = new System.Windows.Forms.Padding(0);
            _flpBuscar.Name = "_flpBuscar";
            _flpBuscar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _flpBuscar.TabIndex = 0;
            _flpBuscar.WrapContents = false;

            _txtBuscar.Name = "_txtBuscar";
            _txtBuscar.Properties.NullValuePrompt = "Folio, cliente o teléfono";
            _txtBuscar.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            _txtBuscar.Size = new System.Drawing.Size(240, 22);
            _txtBuscar.TabIndex = 0;
            _txtBuscar.KeyDown += TxtBuscar_KeyDown;

            _btnBuscar.Name = "_btnBuscar";
            _btnBuscar.Size = new System.Drawing.Size(90, 27);
            _btnBuscar.TabIndex = 1;
            _btnBuscar.Text = "Buscar";
            _btnBuscar.Click += BtnBuscar_Click;

            _lblOrdenRotulo.Name = "_lblOrdenRotulo";
            _lblOrdenRotulo.Text = "Orden";
            _lblOrdenRotulo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblOrdenRotulo.TabIndex = 11;

            _lkpOrden.Name = "_lkpOrden";
            _lkpOrden.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lkpOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            });
            _lkpOrden.Properties.DisplayMember = "Etiqueta";
            _lkpOrden.Properties.NullText = "(elija la orden del cliente)";
            _lkpOrden.Properties.ValueMember = "IdOrden";
            _lkpOrden.Size = new System.Drawing.Size(450, 22);
            _lkpOrden.TabIndex = 1;
            _lkpOrden.EditValueChanged += LkpOrden_EditValueChanged;

            _lblOrden.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblOrden.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblOrden.Appearance.Options.UseTextOptions = true;
            _lblOrden.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            _lblOrden.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblOrden.Name = "_lblOrden";
            _lblOrden.Text = TextoOrdenSinElegir;
            _lblOrden.TabIndex = 12;

            _lblTipo.Name = "_lblTipo";
            _lblTipo.Text = "Tipo";
            _lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblTipo.TabIndex = 13;

            _lkpTipo.Name = "_lkpTipo";
            _lkpTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lkpTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            });
            _lkpTipo.Properties.DisplayMember = "Nombre";
            _lkpTipo.Properties.NullText = "(qué pasó)";
            _lkpTipo.Properties.ValueMember = "IdTipoReclamo";
            _lkpTipo.Size = new System.Drawing.Size(300, 22);
            _lkpTipo.TabIndex = 2;

            _lblDescripcion.Name = "_lblDescripcion";
            _lblDescripcion.Text = "Qué reclama";
            _lblDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            _lblDescripcion.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            _lblDescripcion.TabIndex = 14;

            _txtDescripcion.Name = "_txtDescripcion";
            _txtDescripcion.Properties.NullValuePrompt = "Con detalle: qué prenda, qué le pasó y qué pide el cliente.";
            _txtDescripcion.Dock = System.Windows.Forms.DockStyle.Fill;
            _txtDescripcion.TabIndex = 3;

            _lblValor.Name = "_lblValor";
            _lblValor.Text = "Valor que dice";
            _lblValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblValor.TabIndex = 15;

            _spnValor.Name = "_spnValor";
            _spnValor.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spnValor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            });
            _spnValor.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spnValor.Properties.MaxValue = new decimal(new int[] { 999999, 0, 0, 0 });
            _spnValor.Size = new System.Drawing.Size(140, 22);
            _spnValor.TabIndex = 4;

            _lblAyudaValor.Name = "_lblAyudaValor";
            _lblAyudaValor.Text = "Lo que el CLIENTE dice que vale la prenda. Se guarda aparte de lo que el negocio acabe autorizando: sin los dos números no se puede explicar la negociación después.";
            _lblAyudaValor.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblAyudaValor.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblAyudaValor.Appearance.Options.UseTextOptions = true;
            _lblAyudaValor.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAyudaValor.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            _lblAyudaValor.TabIndex = 16;

            _lblNota.Name = "_lblNota";
            _lblNota.Text = "Levantar el reclamo NO mueve dinero. Lo que se decida —reprocesar, bonificar o indemnizar— se registra al RESOLVERLO.";
            _lblNota.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblNota.Appearance.Options.UseTextOptions = true;
            _lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblNota.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _lblNota.TabIndex = 17;

            _flpBotones.Controls.Add(_btnCancelar);
            _flpBotones.Controls.Add(_btnLevantar);
            _flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            _flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            _flpBotones.Margin = new System.Windows.Forms.Padding(0);
            _flpBotones.Name = "_flpBotones";
            _flpBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            _flpBotones.TabIndex = 5;
            _flpBotones.WrapContents = false;

            _btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(110, 30);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";

            _btnLevantar.Name = "_btnLevantar";
            _btnLevantar.Size = new System.Drawing.Size(110, 30);
            _btnLevantar.TabIndex = 0;
            _btnLevantar.Text = "Levantar";
            _btnLevantar.Click += BtnLevantar_Click;

            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(620, 480);
            Controls.Add(_tlp);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Load += FrmLevantarReclamoLavanderia_Load;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmLevantarReclamoLavanderia";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Levantar reclamo";

            _tlp.ResumeLayout(false);
            _tlp.PerformLayout();
            _flpBuscar.ResumeLayout(false);
            _flpBuscar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtBuscar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_lkpOrden.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_lkpTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnValor.Properties).EndInit();
            _flpBotones.ResumeLayout(false);
            _flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private System.Windows.Forms.TableLayoutPanel _tlp;
        private DevExpress.XtraEditors.LabelControl _lblBuscar;
        private System.Windows.Forms.FlowLayoutPanel _flpBuscar;
        private DevExpress.XtraEditors.TextEdit _txtBuscar;
        private DevExpress.XtraEditors.SimpleButton _btnBuscar;
        private DevExpress.XtraEditors.LabelControl _lblOrdenRotulo;
        private DevExpress.XtraEditors.LookUpEdit _lkpOrden;
        private DevExpress.XtraEditors.LabelControl _lblOrden;
        private DevExpress.XtraEditors.LabelControl _lblTipo;
        private DevExpress.XtraEditors.LookUpEdit _lkpTipo;
        private DevExpress.XtraEditors.LabelControl _lblDescripcion;
        private DevExpress.XtraEditors.MemoEdit _txtDescripcion;
        private DevExpress.XtraEditors.LabelControl _lblValor;
        private DevExpress.XtraEditors.SpinEdit _spnValor;
        private DevExpress.XtraEditors.LabelControl _lblAyudaValor;
        private DevExpress.XtraEditors.LabelControl _lblNota;
        private System.Windows.Forms.FlowLayoutPanel _flpBotones;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraEditors.SimpleButton _btnLevantar;
    }
}
