using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Clientes
{
    partial class FrmEstadoCuentaSelector
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private LabelControl lblCliente;
        private LookUpEdit lueCliente;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnVer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            this.lblCliente = new DevExpress.XtraEditors.LabelControl();
            this.lueCliente = new DevExpress.XtraEditors.LookUpEdit();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.btnVer = new DevExpress.XtraEditors.SimpleButton();
            this.tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lueCliente.Properties)).BeginInit();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            //
            // tlpCampos
            //
            this.tlpCampos.ColumnCount = 2;
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Controls.Add(this.lblCliente, 0, 0);
            this.tlpCampos.Controls.Add(this.lueCliente, 1, 0);
            this.tlpCampos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpCampos.Name = "tlpCampos";
            this.tlpCampos.Padding = new System.Windows.Forms.Padding(12, 12, 12, 0);
            this.tlpCampos.RowCount = 2;
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpCampos.Size = new System.Drawing.Size(524, 58);
            this.tlpCampos.TabIndex = 0;
            //
            // lblCliente
            //
            this.lblCliente.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblCliente.Margin = new System.Windows.Forms.Padding(3, 3, 8, 3);
            this.lblCliente.Name = "lblCliente";
            this.lblCliente.TabIndex = 0;
            this.lblCliente.Text = "Cliente:";
            //
            // lueCliente
            //
            this.lueCliente.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lueCliente.Name = "lueCliente";
            this.lueCliente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lueCliente.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Clave", "Clave", 70),
            new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Nombre", 310)});
            this.lueCliente.Properties.DisplayMember = "Nombre";
            this.lueCliente.Properties.NullText = "Elija el cliente";
            this.lueCliente.Properties.SearchMode = DevExpress.XtraEditors.Controls.SearchMode.AutoComplete;
            this.lueCliente.Properties.ShowHeader = true;
            this.lueCliente.Properties.ValueMember = "IdCliente";
            this.lueCliente.TabIndex = 1;
            this.lueCliente.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LueCliente_KeyDown);
            //
            // flpBotones
            //
            this.flpBotones.AutoSize = true;
            this.flpBotones.Controls.Add(this.btnCancelar);
            this.flpBotones.Controls.Add(this.btnVer);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.Padding = new System.Windows.Forms.Padding(12, 6, 12, 10);
            this.flpBotones.Size = new System.Drawing.Size(524, 54);
            this.flpBotones.TabIndex = 1;
            //
            // btnCancelar
            //
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(108, 32);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            //
            // btnVer
            //
            this.btnVer.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnVer.Name = "btnVer";
            this.btnVer.Size = new System.Drawing.Size(185, 32);
            this.btnVer.TabIndex = 0;
            this.btnVer.Text = "Ver estado de cuenta";
            this.btnVer.Click += new System.EventHandler(this.BtnVer_Click);
            //
            // FrmEstadoCuentaSelector
            //
            this.AcceptButton = this.btnVer;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(524, 112);
            this.Controls.Add(this.tlpCampos);
            this.Controls.Add(this.flpBotones);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmEstadoCuentaSelector";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Estado de cuenta";
            this.Load += new System.EventHandler(this.FrmEstadoCuentaSelector_Load);
            this.Shown += new System.EventHandler(this.FrmEstadoCuentaSelector_Shown);
            this.tlpCampos.ResumeLayout(false);
            this.tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lueCliente.Properties)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
