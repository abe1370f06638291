/*
 * Builds the dialog's controls: the caja label docked on top, the mode radio group filling the
 * middle, and the note and right-to-left button row docked at the bottom; the OK button is wired
 * to btnOk_Click and the Load handler to FrmModoOperacion_Load, while the Cancel button closes
 * through CancelButton and DialogResult.
 */
namespace IxriZo.Restaurante
{
    partial class FrmModoOperacion
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Runs whether or not components exists, so the form's own controls are still
            // released.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            lblCaja = new DevExpress.XtraEditors.LabelControl();
            _grp = new DevExpress.XtraEditors.RadioGroup();
            lblNota = new DevExpress.XtraEditors.LabelControl();
            flpPie = new System.Windows.Forms.FlowLayoutPanel();
            btnCancel = new DevExpress.XtraEditors.SimpleButton();
            btnOk = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grp.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            // 
            // lblCaja
            // 
            lblCaja.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblCaja.Dock = System.Windows.Forms.DockStyle.Top;
            lblCaja.Location = new System.Drawing.Point(12, 10);
            lblCaja.Name = "lblCaja";
            lblCaja.Padding = new System.Windows.Forms.Padding(4, 4, 4, 6);
            lblCaja.Size = new System.Drawing.Size(536, 26);
            lblCaja.TabIndex = 0;
            // 
            // _grp
            // 
            _grp.Dock = System.Windows.Forms.DockStyle.Fill;
            _grp.Location = new System.Drawing.Point(12, 36);
            _grp.Name = "_grp";
            _grp.Properties.ItemHorzAlignment = DevExpress.XtraEditors.RadioItemHorzAlignment.Center;
            _grp.Size = new System.Drawing.Size(536, 196);
            _grp.TabIndex = 1;
            // 
            // lblNota
            // 
            lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblNota.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblNota.Location = new System.Drawing.Point(12, 232);
            lblNota.Name = "lblNota";
            lblNota.Padding = new System.Windows.Forms.Padding(4, 6, 4, 6);
            lblNota.Size = new System.Drawing.Size(536, 46);
            lblNota.TabIndex = 2;
            lblNota.Text = "Si se elige Mostrador y hay cuentas abiertas en mesa, el plano se sigue mostrando " +
    "hasta que se cobren: una cuenta que no se puede alcanzar es una que no se cobra.";
            // 
            // flpPie
            // 
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCancel);
            flpPie.Controls.Add(btnOk);
            flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpPie.Location = new System.Drawing.Point(12, 278);
            flpPie.Name = "flpPie";
            flpPie.Size = new System.Drawing.Size(536, 56);
            flpPie.TabIndex = 3;
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Margin = new System.Windows.Forms.Padding(4);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(110, 48);
            btnCancel.TabIndex = 1;
            btnCancel.Text = "Cancelar";
            // 
            // btnOk
            // 
            btnOk.Margin = new System.Windows.Forms.Padding(4);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(110, 48);
            btnOk.TabIndex = 0;
            btnOk.Text = "Guardar";
            btnOk.Click += btnOk_Click;
            // 
            // FrmModoOperacion
            // 
            CancelButton = btnCancel;
            ClientSize = new System.Drawing.Size(560, 340);
            Controls.Add(_grp);
            Controls.Add(lblCaja);
            Controls.Add(lblNota);
            Controls.Add(flpPie);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmModoOperacion";
            Padding = new System.Windows.Forms.Padding(12, 10, 12, 6);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Modo de operación de esta caja";
            Load += FrmModoOperacion_Load;
            ((System.ComponentModel.ISupportInitialize)_grp.Properties).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private DevExpress.XtraEditors.LabelControl lblCaja;
        /// <summary>
        /// Its items (values 1 to 3) are added in ConfigurarUi; Guardar stores its EditValue.
        /// </summary>
        private DevExpress.XtraEditors.RadioGroup _grp;
        private DevExpress.XtraEditors.LabelControl lblNota;
        private System.Windows.Forms.FlowLayoutPanel flpPie;
        /// <summary>
        /// Has no click handler: it closes the dialog with DialogResult.Cancel and nothing is
        /// saved.
        /// </summary>
        private DevExpress.XtraEditors.SimpleButton btnCancel;
        private DevExpress.XtraEditors.SimpleButton btnOk;
    }
}
