namespace IxriZo.Contabilidad
{
    partial class FrmAcuseEnvio
    {
        /// <summary>Variable del diseñador necesaria.</summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel _rejilla;
        private DevExpress.XtraEditors.LabelControl _lblArchivo;
        private DevExpress.XtraEditors.LabelControl _lblResultado;
        private DevExpress.XtraEditors.RadioGroup _resultado;
        private DevExpress.XtraEditors.LabelControl _lblNumero;
        private DevExpress.XtraEditors.TextEdit _numero;
        private DevExpress.XtraEditors.LabelControl _lblFecha;
        private DevExpress.XtraEditors.DateEdit _fecha;
        private DevExpress.XtraEditors.LabelControl _lblMotivo;
        private DevExpress.XtraEditors.MemoEdit _motivo;
        private DevExpress.XtraEditors.LabelControl _lblError;
        private System.Windows.Forms.FlowLayoutPanel _botones;
        private DevExpress.XtraEditors.SimpleButton _btnGuardar;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        /// <summary>Limpiar los recursos que se estén usando.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido de este método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            _rejilla = new System.Windows.Forms.TableLayoutPanel();
            _lblArchivo = new DevExpress.XtraEditors.LabelControl();
            _lblResultado = new DevExpress.XtraEditors.LabelControl();
            _resultado = new DevExpress.XtraEditors.RadioGroup();
            _lblNumero = new DevExpress.XtraEditors.LabelControl();
            _numero = new DevExpress.XtraEditors.TextEdit();
            _lblFecha = new DevExpress.XtraEditors.LabelControl();
            _fecha = new DevExpress.XtraEditors.DateEdit();
            _lblMotivo = new DevExpress.XtraEditors.LabelControl();
            _motivo = new DevExpress.XtraEditors.MemoEdit();
            _lblError = new DevExpress.XtraEditors.LabelControl();
            _botones = new System.Windows.Forms.FlowLayoutPanel();
            _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _rejilla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_resultado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_numero.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_fecha.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_fecha.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_motivo.Properties).BeginInit();
            _botones.SuspendLayout();
            SuspendLayout();
            // 
            // _rejilla
            // 
            _rejilla.ColumnCount = 2;
            _rejilla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            _rejilla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _rejilla.RowCount = 6;
            _rejilla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _rejilla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _rejilla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _rejilla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _rejilla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _rejilla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            _rejilla.Controls.Add(_lblArchivo, 0, 0);
            _rejilla.SetColumnSpan(_lblArchivo, 2);
            _rejilla.Controls.Add(_lblResultado, 0, 1);
            _rejilla.Controls.Add(_resultado, 1, 1);
            _rejilla.Controls.Add(_lblNumero, 0, 2);
            _rejilla.Controls.Add(_numero, 1, 2);
            _rejilla.Controls.Add(_lblFecha, 0, 3);
            _rejilla.Controls.Add(_fecha, 1, 3);
            _rejilla.Controls.Add(_lblMotivo, 0, 4);
            _rejilla.Controls.Add(_motivo, 1, 4);
            _rejilla.Controls.Add(_lblError, 0, 5);
            _rejilla.SetColumnSpan(_lblError, 2);
            _rejilla.Dock = System.Windows.Forms.DockStyle.Fill;
            _rejilla.Name = "_rejilla";
            _rejilla.Padding = new System.Windows.Forms.Padding(10);
            _rejilla.TabIndex = 0;
            // 
            // _lblArchivo
            // 
            _lblArchivo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblArchivo.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblArchivo.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            _lblArchivo.Name = "_lblArchivo";
            _lblArchivo.Text = "";
            // 
            // _lblResultado
            // 
            _lblResultado.Margin = new System.Windows.Forms.Padding(0, 6, 10, 4);
            _lblResultado.Name = "_lblResultado";
            _lblResultado.Text = "El SAT lo:";
            // 
            // _resultado
            // 
            _resultado.Dock = System.Windows.Forms.DockStyle.Fill;
            _resultado.Margin = new System.Windows.Forms.Padding(0, 0, 0, 6);
            _resultado.Name = "_resultado";
            _resultado.Properties.Columns = 2;
            _resultado.Size = new System.Drawing.Size(240, 28);
            _resultado.TabIndex = 0;
            _resultado.EditValueChanged += Resultado_EditValueChanged;
            // 
            // _lblNumero
            // 
            _lblNumero.Margin = new System.Windows.Forms.Padding(0, 6, 10, 4);
            _lblNumero.Name = "_lblNumero";
            _lblNumero.Text = "Núm. de operación:";
            // 
            // _numero
            // 
            _numero.Dock = System.Windows.Forms.DockStyle.Fill;
            _numero.Margin = new System.Windows.Forms.Padding(0, 2, 0, 6);
            _numero.Name = "_numero";
            _numero.Properties.MaxLength = 50;
            _numero.TabIndex = 1;
            // 
            // _lblFecha
            // 
            _lblFecha.Margin = new System.Windows.Forms.Padding(0, 6, 10, 4);
            _lblFecha.Name = "_lblFecha";
            _lblFecha.Text = "Fecha de envío:";
            // 
            // _fecha
            // 
            _fecha.Margin = new System.Windows.Forms.Padding(0, 2, 0, 6);
            _fecha.Name = "_fecha";
            _fecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _fecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _fecha.Size = new System.Drawing.Size(120, 20);
            _fecha.TabIndex = 2;
            // 
            // _lblMotivo
            // 
            _lblMotivo.Margin = new System.Windows.Forms.Padding(0, 6, 10, 4);
            _lblMotivo.Name = "_lblMotivo";
            _lblMotivo.Text = "Motivo del rechazo:";
            // 
            // _motivo
            // 
            _motivo.Dock = System.Windows.Forms.DockStyle.Fill;
            _motivo.Margin = new System.Windows.Forms.Padding(0, 2, 0, 6);
            _motivo.Name = "_motivo";
            _motivo.Properties.MaxLength = 500;
            _motivo.Size = new System.Drawing.Size(240, 70);
            _motivo.TabIndex = 3;
            // 
            // _lblError
            // 
            _lblError.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblError.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblError.Margin = new System.Windows.Forms.Padding(0, 4, 0, 0);
            _lblError.Name = "_lblError";
            _lblError.Text = "";
            // 
            // _botones
            // 
            _botones.AutoSize = true;
            _botones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _botones.Controls.Add(_btnCancelar);
            _botones.Controls.Add(_btnGuardar);
            _botones.Dock = System.Windows.Forms.DockStyle.Bottom;
            _botones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            _botones.Name = "_botones";
            _botones.Padding = new System.Windows.Forms.Padding(10, 6, 10, 10);
            _botones.TabIndex = 1;
            // 
            // _btnGuardar
            // 
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(120, 28);
            _btnGuardar.TabIndex = 0;
            _btnGuardar.Text = "Guardar acuse";
            _btnGuardar.Click += BtnGuardar_Click;
            // 
            // _btnCancelar
            // 
            _btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            _btnCancelar.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(100, 28);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            // 
            // FrmAcuseEnvio
            // 
            AcceptButton = _btnGuardar;
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(520, 340);
            Controls.Add(_rejilla);
            Controls.Add(_botones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(460, 320);
            Name = "FrmAcuseEnvio";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Acuse del Buzón Tributario";
            _rejilla.ResumeLayout(false);
            _rejilla.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_resultado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_numero.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_fecha.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_fecha.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_motivo.Properties).EndInit();
            _botones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
