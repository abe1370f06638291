// ======================================================================
//  Designer code (Cortesía / descuento de una partida)
//  Descuento de UNA SOLA partida (platillo) de la comanda, con motivo y
//  porcentaje. La partida NO se cancela: se preparó y sigue descargando
//  el inventario — lo único que cambia es lo que se le cobra al cliente.
// ======================================================================
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    public sealed partial class FrmCortesiaPartida : XtraForm
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.LabelControl lblMotivo;
        private DevExpress.XtraEditors.LookUpEdit lueMotivo;
        private DevExpress.XtraEditors.LabelControl lblPorcentaje;
        private DevExpress.XtraEditors.SpinEdit spnPct;
        private DevExpress.XtraEditors.LabelControl lblNota;
        private DevExpress.XtraEditors.TextEdit txtNota;
        private DevExpress.XtraEditors.LabelControl lblAviso;
        private DevExpress.XtraEditors.SimpleButton btnAplicar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblMotivo     = new DevExpress.XtraEditors.LabelControl();
            this.lueMotivo     = new DevExpress.XtraEditors.LookUpEdit();
            this.lblPorcentaje = new DevExpress.XtraEditors.LabelControl();
            this.spnPct        = new DevExpress.XtraEditors.SpinEdit();
            this.lblNota       = new DevExpress.XtraEditors.LabelControl();
            this.txtNota       = new DevExpress.XtraEditors.TextEdit();
            this.lblAviso      = new DevExpress.XtraEditors.LabelControl();
            this.btnAplicar    = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelar   = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.lueMotivo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnPct.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNota.Properties)).BeginInit();
            this.SuspendLayout();

            //--- lblMotivo
            this.lblMotivo.Location = new System.Drawing.Point(14, 14);
            this.lblMotivo.Name = "lblMotivo";
            this.lblMotivo.TabIndex = 0;
            this.lblMotivo.Text = "Motivo:";

            //--- lueMotivo
            this.lueMotivo.Location = new System.Drawing.Point(14, 34);
            this.lueMotivo.Name = "lueMotivo";
            this.lueMotivo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            this.lueMotivo.Properties.DisplayMember = "Nombre";
            this.lueMotivo.Properties.ShowHeader = false;
            this.lueMotivo.Properties.ValueMember = "IdMotivoAjuste";
            this.lueMotivo.Size = new System.Drawing.Size(408, 22);
            this.lueMotivo.TabIndex = 1;
            this.lueMotivo.EditValueChanged += new System.EventHandler(this.lueMotivo_EditValueChanged);

            //--- lblPorcentaje
            this.lblPorcentaje.Location = new System.Drawing.Point(14, 66);
            this.lblPorcentaje.Name = "lblPorcentaje";
            this.lblPorcentaje.TabIndex = 2;
            this.lblPorcentaje.Text = "Porcentaje que NO se cobra:";

            //--- spnPct
            this.spnPct.Location = new System.Drawing.Point(14, 86);
            this.spnPct.Name = "spnPct";
            this.spnPct.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            this.spnPct.Properties.IsFloatValue = true;
            this.spnPct.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            this.spnPct.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 131072 });
            this.spnPct.Size = new System.Drawing.Size(120, 22);
            this.spnPct.TabIndex = 3;

            //--- lblNota
            this.lblNota.Location = new System.Drawing.Point(160, 66);
            this.lblNota.Name = "lblNota";
            this.lblNota.TabIndex = 4;
            this.lblNota.Text = "Nota (opcional):";

            //--- txtNota
            this.txtNota.Location = new System.Drawing.Point(160, 86);
            this.txtNota.Name = "txtNota";
            this.txtNota.Properties.MaxLength = 200;
            this.txtNota.Size = new System.Drawing.Size(262, 22);
            this.txtNota.TabIndex = 5;

            //--- lblAviso
            this.lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblAviso.Location = new System.Drawing.Point(14, 118);
            this.lblAviso.Name = "lblAviso";
            this.lblAviso.Size = new System.Drawing.Size(408, 40);
            this.lblAviso.TabIndex = 6;
            this.lblAviso.Text = "La partida NO se cancela: se preparó y sigue descargando inventario. Lo único que cambia es lo que se le cobra al cliente.";

            //--- btnAplicar
            this.btnAplicar.Location = new System.Drawing.Point(224, 172);
            this.btnAplicar.Name = "btnAplicar";
            this.btnAplicar.Size = new System.Drawing.Size(96, 32);
            this.btnAplicar.TabIndex = 7;
            this.btnAplicar.Text = "Aplicar";
            this.btnAplicar.DialogResult = System.Windows.Forms.DialogResult.OK;

            //--- btnCancelar
            this.btnCancelar.Location = new System.Drawing.Point(326, 172);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(96, 32);
            this.btnCancelar.TabIndex = 8;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            //--- Form
            this.AcceptButton = this.btnAplicar;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(440, 230);
            this.Controls.Add(this.lblMotivo);
            this.Controls.Add(this.lueMotivo);
            this.Controls.Add(this.lblPorcentaje);
            this.Controls.Add(this.spnPct);
            this.Controls.Add(this.lblNota);
            this.Controls.Add(this.txtNota);
            this.Controls.Add(this.lblAviso);
            this.Controls.Add(this.btnAplicar);
            this.Controls.Add(this.btnCancelar);
            this.Name = "FrmCortesiaPartida";
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Cortesía / descuento de la partida";
            ((System.ComponentModel.ISupportInitialize)(this.lueMotivo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnPct.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNota.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
