using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Consultas.Clientes
{
    partial class FrmAjustePuntos
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private LabelControl lblCliente;
        private LookUpEdit lueCliente;
        private LabelControl lblSaldo;
        private RadioGroup rgSentido;
        private LabelControl lblPuntos;
        private SpinEdit spnPuntos;
        private LabelControl lblMotivo;
        private MemoEdit memMotivo;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAplicar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            lblCliente = new LabelControl();
            lueCliente = new LookUpEdit();
            lblSaldo = new LabelControl();
            rgSentido = new RadioGroup();
            lblPuntos = new LabelControl();
            spnPuntos = new SpinEdit();
            lblMotivo = new LabelControl();
            memMotivo = new MemoEdit();

            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAplicar = new SimpleButton();

            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueCliente.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rgSentido.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnPuntos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memMotivo.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();

            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 94F));
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblCliente, 0, 0);
            tlpCampos.Controls.Add(lueCliente, 1, 0);
            tlpCampos.Controls.Add(lblSaldo, 1, 1);
            tlpCampos.Controls.Add(rgSentido, 1, 2);
            tlpCampos.Controls.Add(lblPuntos, 0, 3);
            tlpCampos.Controls.Add(spnPuntos, 1, 3);
            tlpCampos.Controls.Add(lblMotivo, 0, 4);
            tlpCampos.Controls.Add(memMotivo, 1, 4);
            tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new System.Windows.Forms.Padding(12, 12, 16, 4);
            tlpCampos.RowCount = 5;
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 42F));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpCampos.Size = new System.Drawing.Size(560, 286);
            tlpCampos.TabIndex = 0;

            // Renglón 0: lblCliente | lueCliente
            lblCliente.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblCliente.Name = "lblCliente";
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente:";

            lueCliente.Dock = System.Windows.Forms.DockStyle.Fill;
            lueCliente.Margin = new System.Windows.Forms.Padding(3, 3, 3, 3);
            lueCliente.Name = "lueCliente";
            lueCliente.Properties.AutoSearchColumnIndex = 1;
            lueCliente.Properties.BestFitMode = DevExpress.XtraEditors.Controls.BestFitMode.BestFitResizePopup;
            lueCliente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lueCliente.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("IdCliente", "Id", 50),
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Cliente", 300),
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Puntos", "Puntos", 80)});
            lueCliente.Properties.DisplayMember = "Nombre";
            lueCliente.Properties.NullText = "(seleccione un cliente)";
            lueCliente.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoFilter;
            lueCliente.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            lueCliente.Properties.ValueMember = "IdCliente";
            lueCliente.Size = new System.Drawing.Size(447, 22);
            lueCliente.TabIndex = 1;
            lueCliente.EditValueChanged += lueCliente_EditValueChanged;

            // Renglón 1: — | lblSaldo (envuelve)
            lblSaldo.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblSaldo.Appearance.Options.UseTextOptions = true;
            lblSaldo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblSaldo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblSaldo.Margin = new System.Windows.Forms.Padding(3, 2, 3, 6);
            lblSaldo.Name = "lblSaldo";
            lblSaldo.Size = new System.Drawing.Size(447, 14);
            lblSaldo.TabIndex = 2;
            lblSaldo.Text = "Elija un cliente para ver su saldo de puntos.";

            // Renglón 2: — | rgSentido
            rgSentido.Dock = System.Windows.Forms.DockStyle.Fill;
            rgSentido.Name = "rgSentido";
            rgSentido.Properties.Columns = 2;
            rgSentido.Properties.Items.AddRange(new RadioGroupItem[] {
                new RadioGroupItem(1, "Abonar (+) al cliente"),
                new RadioGroupItem(-1, "Descontar (−) al cliente")});
            rgSentido.EditValue = 1;
            rgSentido.TabIndex = 3;

            // Renglón 3: lblPuntos | spnPuntos
            lblPuntos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblPuntos.Name = "lblPuntos";
            lblPuntos.TabIndex = 4;
            lblPuntos.Text = "Puntos:";

            spnPuntos.Anchor = System.Windows.Forms.AnchorStyles.Left;
            spnPuntos.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            spnPuntos.Name = "spnPuntos";
            spnPuntos.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spnPuntos.Properties.IsFloatValue = false;
            spnPuntos.Properties.EditMask = "n0";
            spnPuntos.Properties.MaxValue = new decimal(new int[] { 1000000, 0, 0, 0 });
            spnPuntos.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            spnPuntos.Size = new System.Drawing.Size(140, 22);
            spnPuntos.TabIndex = 5;

            // Renglón 4: lblMotivo | memMotivo
            lblMotivo.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            lblMotivo.Name = "lblMotivo";
            lblMotivo.TabIndex = 6;
            lblMotivo.Text = "Motivo:";

            memMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
            memMotivo.Name = "memMotivo";
            memMotivo.Properties.MaxLength = 250;
            memMotivo.Size = new System.Drawing.Size(447, 100);
            memMotivo.TabIndex = 7;

            // flpBotones
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnAplicar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new System.Windows.Forms.Padding(8, 4, 10, 8);
            flpBotones.Size = new System.Drawing.Size(560, 44);
            flpBotones.TabIndex = 1;

            // btnCancelar (añadido primero → queda a la derecha por RightToLeft)
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(95, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";

            // btnAplicar (añadido segundo → queda a la izquierda; TabIndex 0 → es la primera de tabulación)
            btnAplicar.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            btnAplicar.Name = "btnAplicar";
            btnAplicar.Size = new System.Drawing.Size(95, 30);
            btnAplicar.TabIndex = 0;
            btnAplicar.Text = "Aplicar";
            btnAplicar.Click += btnAplicar_Click;

            AcceptButton = btnAplicar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(560, 330);
            Controls.Add(tlpCampos);
            Controls.Add(flpBotones);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmAjustePuntos";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Ajuste manual de puntos";
            Load += FrmAjustePuntos_Load;

            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lueCliente.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)rgSentido.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnPuntos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memMotivo.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
