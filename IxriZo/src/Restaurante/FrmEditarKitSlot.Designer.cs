namespace IxriZo.Restaurante
{
    internal sealed partial class FrmEditarKitSlot
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private DevExpress.XtraEditors.RadioGroup _rgModo;
        private DevExpress.XtraEditors.LabelControl lblCategoria;
        private DevExpress.XtraEditors.LookUpEdit _luCategoria;
        private DevExpress.XtraEditors.LabelControl lblArticulo;
        private DevExpress.XtraEditors.LookUpEdit _luArticulo;
        private DevExpress.XtraEditors.LabelControl lblEtiqueta;
        private DevExpress.XtraEditors.TextEdit _txtEtiqueta;
        private DevExpress.XtraEditors.LabelControl lblCantidad;
        private DevExpress.XtraEditors.SpinEdit _spnCantidad;
        private DevExpress.XtraEditors.CheckEdit _chkObligatorio;
        private DevExpress.XtraEditors.CheckEdit _chkActivo;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;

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
            tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            _rgModo = new DevExpress.XtraEditors.RadioGroup();
            lblCategoria = new DevExpress.XtraEditors.LabelControl();
            _luCategoria = new DevExpress.XtraEditors.LookUpEdit();
            lblArticulo = new DevExpress.XtraEditors.LabelControl();
            _luArticulo = new DevExpress.XtraEditors.LookUpEdit();
            lblEtiqueta = new DevExpress.XtraEditors.LabelControl();
            _txtEtiqueta = new DevExpress.XtraEditors.TextEdit();
            lblCantidad = new DevExpress.XtraEditors.LabelControl();
            _spnCantidad = new DevExpress.XtraEditors.SpinEdit();
            _chkObligatorio = new DevExpress.XtraEditors.CheckEdit();
            _chkActivo = new DevExpress.XtraEditors.CheckEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_rgModo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_luCategoria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_luArticulo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtEtiqueta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnCantidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkObligatorio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpCampos
            // 
            tlpCampos.ColumnCount = 1;
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCampos.Controls.Add(_rgModo, 0, 0);
            tlpCampos.Controls.Add(lblCategoria, 0, 1);
            tlpCampos.Controls.Add(_luCategoria, 0, 2);
            tlpCampos.Controls.Add(lblArticulo, 0, 3);
            tlpCampos.Controls.Add(_luArticulo, 0, 4);
            tlpCampos.Controls.Add(lblEtiqueta, 0, 5);
            tlpCampos.Controls.Add(_txtEtiqueta, 0, 6);
            tlpCampos.Controls.Add(lblCantidad, 0, 7);
            tlpCampos.Controls.Add(_spnCantidad, 0, 8);
            tlpCampos.Controls.Add(_chkObligatorio, 0, 9);
            tlpCampos.Controls.Add(_chkActivo, 0, 10);
            tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCampos.Name = "tlpCampos";
            tlpCampos.RowCount = 11;
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 56F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            tlpCampos.Size = new System.Drawing.Size(416, 290);
            tlpCampos.TabIndex = 0;
            // 
            // _rgModo
            // 
            _rgModo.Dock = System.Windows.Forms.DockStyle.Fill;
            _rgModo.EditValue = 0;
            _rgModo.Name = "_rgModo";
            _rgModo.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            _rgModo.Properties.Columns = 1;
            _rgModo.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "El cliente elige de una categoría"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "Artículo fijo (se agrega solo)")
            });
            _rgModo.TabIndex = 0;
            // 
            // lblCategoria
            // 
            lblCategoria.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            lblCategoria.Name = "lblCategoria";
            lblCategoria.TabIndex = 1;
            lblCategoria.Text = "Categoría del componente:";
            // 
            // _luCategoria
            // 
            _luCategoria.Dock = System.Windows.Forms.DockStyle.Fill;
            _luCategoria.Name = "_luCategoria";
            _luCategoria.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _luCategoria.Properties.NullText = "(elegir)";
            _luCategoria.TabIndex = 2;
            // 
            // lblArticulo
            // 
            lblArticulo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            lblArticulo.Name = "lblArticulo";
            lblArticulo.TabIndex = 3;
            lblArticulo.Text = "Artículo fijo:";
            // 
            // _luArticulo
            // 
            _luArticulo.Dock = System.Windows.Forms.DockStyle.Fill;
            _luArticulo.Name = "_luArticulo";
            _luArticulo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _luArticulo.Properties.NullText = "(elegir)";
            _luArticulo.TabIndex = 4;
            // 
            // lblEtiqueta
            // 
            lblEtiqueta.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            lblEtiqueta.Name = "lblEtiqueta";
            lblEtiqueta.TabIndex = 5;
            lblEtiqueta.Text = "Etiqueta visible (ej. \"Refresco\", \"Postre\"):";
            // 
            // _txtEtiqueta
            // 
            _txtEtiqueta.Dock = System.Windows.Forms.DockStyle.Fill;
            _txtEtiqueta.Name = "_txtEtiqueta";
            _txtEtiqueta.Properties.MaxLength = 80;
            _txtEtiqueta.TabIndex = 6;
            // 
            // lblCantidad
            // 
            lblCantidad.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            lblCantidad.Name = "lblCantidad";
            lblCantidad.TabIndex = 7;
            lblCantidad.Text = "Cantidad de componentes a pedir:";
            // 
            // _spnCantidad
            // 
            _spnCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spnCantidad.EditValue = 1m;
            _spnCantidad.Name = "_spnCantidad";
            _spnCantidad.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _spnCantidad.Properties.MaxValue = 10m;
            _spnCantidad.Properties.MinValue = 1m;
            _spnCantidad.Size = new System.Drawing.Size(120, 24);
            _spnCantidad.TabIndex = 8;
            // 
            // _chkObligatorio
            // 
            _chkObligatorio.Dock = System.Windows.Forms.DockStyle.Fill;
            _chkObligatorio.EditValue = true;
            _chkObligatorio.Name = "_chkObligatorio";
            _chkObligatorio.Properties.Caption = "Obligatorio (no se puede dejar sin elegir)";
            _chkObligatorio.TabIndex = 9;
            // 
            // _chkActivo
            // 
            _chkActivo.Dock = System.Windows.Forms.DockStyle.Fill;
            _chkActivo.EditValue = true;
            _chkActivo.Name = "_chkActivo";
            _chkActivo.Properties.Caption = "Activo (desmarcado, el kit ya no lo lleva)";
            _chkActivo.TabIndex = 10;
            // 
            // flpBotones
            // 
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnGuardar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            flpBotones.Size = new System.Drawing.Size(416, 54);
            flpBotones.TabIndex = 1;
            flpBotones.WrapContents = false;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(100, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // btnGuardar
            // 
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(100, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            // 
            // FrmEditarKitSlot
            // 
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(440, 380);
            Controls.Add(tlpCampos);
            Controls.Add(flpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEditarKitSlot";
            Padding = new System.Windows.Forms.Padding(12);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Agregar slot";
            Load += FrmEditarKitSlot_Load;
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_rgModo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_luCategoria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_luArticulo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtEtiqueta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnCantidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkObligatorio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
