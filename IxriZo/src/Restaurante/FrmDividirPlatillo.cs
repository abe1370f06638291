/*
 * Modal dialog with a fixed border that shows an item's name and asks how many people, from 2 to
 * 20, its amount is split between. The caller reads Partes once the dialog closes with OK.
 * InitializeComponent builds every control in code. The constructor then places and sizes the name
 * label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Restaurante
{
    internal sealed partial class FrmDividirPlatillo : XtraForm
    {
        // ── Dividir un platillo entre comensales ─────────────────────────────
        // Diálogo mínimo: pregunta entre cuántos se reparte el importe y nada más.
        public int Partes
        {
            // The spinner holds only whole values from 2 to 20, so the conversion is exact. A null
            // EditValue falls back to 2, the same as the spinner's starting value.
            get { return Convert.ToInt32(_spnPartes.EditValue ?? 2); }
        }

        public FrmDividirPlatillo(string nombreArticulo, decimal cantidad)
        {
            InitializeComponent();
            lblArt.Text = nombreArticulo;
            // InitializeComponent creates lblArt without a position. With auto-size off, the label
            // stays 388×24 however long the item name is.
            lblArt.Location = new Point(16, 16);
            lblArt.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lblArt.Size = new Size(388, 24);
        }
    }

    partial class FrmDividirPlatillo
    {
        private System.ComponentModel.IContainer components = null;
        private SpinEdit _spnPartes;
        private LabelForm _lbl;
        private DevExpress.XtraEditors.LabelControl lblArt;
        private DevExpress.XtraEditors.LabelControl lblEntre;
        private DevExpress.XtraEditors.LabelControl lblPersonas;
        private DevExpress.XtraEditors.SimpleButton ok;
        private DevExpress.XtraEditors.SimpleButton cancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private sealed class LabelForm : DevExpress.XtraEditors.LabelControl
        {
            public LabelForm()
            {
            }
        }

        private void InitializeComponent()
        {
            _spnPartes = new SpinEdit();
            this.Text = "Dividir platillo";
            this.ClientSize = new System.Drawing.Size(420, 190);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;

            lblArt = new DevExpress.XtraEditors.LabelControl();
            lblArt.Appearance.Font = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold);
            lblArt.Appearance.Options.UseFont = true;

            lblEntre = new DevExpress.XtraEditors.LabelControl();
            lblEntre.Text = "Repartir entre:";
            lblEntre.Location = new Point(16, 56);

            _spnPartes.Location = new Point(120, 52);
            _spnPartes.Width = 80;
            _spnPartes.Properties.IsFloatValue = false;
            _spnPartes.Properties.MinValue = 2;
            _spnPartes.Properties.MaxValue = 20;
            _spnPartes.EditValue = 2;
            _spnPartes.Properties.Appearance.Font = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold);
            _spnPartes.Properties.Appearance.Options.UseFont = true;

            lblPersonas = new DevExpress.XtraEditors.LabelControl();
            lblPersonas.Text = "personas";
            lblPersonas.Location = new Point(208, 56);

            _lbl = new LabelForm();
            _lbl.Location = new Point(16, 90);
            _lbl.Size = new Size(388, 42);
            _lbl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lbl.Appearance.ForeColor = System.Drawing.Color.FromArgb(120, 130, 140);
            _lbl.Appearance.Options.UseForeColor = true;
            _lbl.Text = "El importe se reparte entre esos renglones. El precio y la cantidad NO cambian:\nel ticket sigue diciendo lo mismo, y el total de la cuenta tampoco se mueve.";

            ok = new SimpleButton();
            ok.Text = "Dividir";
            ok.Location = new Point(216, 144);
            ok.Size = new Size(90, 32);
            ok.Appearance.BackColor = System.Drawing.Color.FromArgb(26, 188, 156);
            ok.Appearance.ForeColor = System.Drawing.Color.White;
            ok.Appearance.Options.UseBackColor = true;
            ok.Appearance.Options.UseForeColor = true;
            ok.DialogResult = DialogResult.OK;

            cancel = new SimpleButton();
            cancel.Text = "Cancelar";
            cancel.Location = new Point(314, 144);
            cancel.Size = new Size(90, 32);
            cancel.DialogResult = DialogResult.Cancel;

            this.Controls.AddRange(new System.Windows.Forms.Control[] { lblArt, lblEntre, _spnPartes, lblPersonas, _lbl, ok, cancel });
            this.AcceptButton = ok;
            this.CancelButton = cancel;
        }
    }
}
