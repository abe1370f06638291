// ======================================================================
//  Designer code (Corrección de una partida)
//  Corrección de una partida YA PREPARADA: cantidad, precio y motivo.
// ======================================================================
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    public sealed partial class FrmCorregirPartida : XtraForm
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.LabelControl lblCantidad;
        private DevExpress.XtraEditors.SpinEdit spnCant;
        private DevExpress.XtraEditors.LabelControl lblPrecio;
        private DevExpress.XtraEditors.SpinEdit spnPrecio;
        private DevExpress.XtraEditors.LabelControl lblMotivo;
        private DevExpress.XtraEditors.MemoEdit txtMotivo;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblCantidad = new DevExpress.XtraEditors.LabelControl();
            this.spnCant     = new DevExpress.XtraEditors.SpinEdit();
            this.lblPrecio   = new DevExpress.XtraEditors.LabelControl();
            this.spnPrecio   = new DevExpress.XtraEditors.SpinEdit();
            this.lblMotivo   = new DevExpress.XtraEditors.LabelControl();
            this.txtMotivo   = new DevExpress.XtraEditors.MemoEdit();
            this.btnGuardar  = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.spnCant.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnPrecio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMotivo.Properties)).BeginInit();
            this.SuspendLayout();

            //--- lblCantidad
            this.lblCantidad.Location = new System.Drawing.Point(14, 14);
            this.lblCantidad.Name = "lblCantidad";
            this.lblCantidad.TabIndex = 0;
            this.lblCantidad.Text = "Cantidad:";

            //--- spnCant
            this.spnCant.Location = new System.Drawing.Point(14, 34);
            this.spnCant.Name = "spnCant";
            this.spnCant.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            this.spnCant.Properties.IsFloatValue = true;
            this.spnCant.Properties.MaxValue = new decimal(new int[] { 99999, 0, 0, 0 });
            this.spnCant.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 196608 });
            this.spnCant.Size = new System.Drawing.Size(140, 22);
            this.spnCant.TabIndex = 1;

            //--- lblPrecio
            this.lblPrecio.Location = new System.Drawing.Point(180, 14);
            this.lblPrecio.Name = "lblPrecio";
            this.lblPrecio.TabIndex = 2;
            this.lblPrecio.Text = "Precio (con impuestos):";

            //--- spnPrecio
            this.spnPrecio.Location = new System.Drawing.Point(180, 34);
            this.spnPrecio.Name = "spnPrecio";
            this.spnPrecio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            this.spnPrecio.Properties.IsFloatValue = true;
            this.spnPrecio.Properties.MaxValue = new decimal(new int[] { 9999999, 0, 0, 0 });
            this.spnPrecio.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnPrecio.Size = new System.Drawing.Size(140, 22);
            this.spnPrecio.TabIndex = 3;

            //--- lblMotivo
            this.lblMotivo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblMotivo.Location = new System.Drawing.Point(14, 66);
            this.lblMotivo.Name = "lblMotivo";
            this.lblMotivo.Size = new System.Drawing.Size(392, 30);
            this.lblMotivo.TabIndex = 4;
            this.lblMotivo.Text = "Motivo (obligatorio — es lo que distingue una corrección de un ajuste a modo):";

            //--- txtMotivo
            this.txtMotivo.Location = new System.Drawing.Point(14, 96);
            this.txtMotivo.Name = "txtMotivo";
            this.txtMotivo.Properties.MaxLength = 300;
            this.txtMotivo.Size = new System.Drawing.Size(392, 80);
            this.txtMotivo.TabIndex = 5;

            //--- btnGuardar
            this.btnGuardar.Location = new System.Drawing.Point(206, 200);
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(96, 32);
            this.btnGuardar.TabIndex = 6;
            this.btnGuardar.Text = "Guardar";
            this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);

            //--- btnCancelar
            this.btnCancelar.Location = new System.Drawing.Point(310, 200);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(96, 32);
            this.btnCancelar.TabIndex = 7;
            this.btnCancelar.Text = "Cancelar";
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            //--- Form
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(420, 260);
            this.Controls.Add(this.lblCantidad); this.Controls.Add(this.spnCant);
            this.Controls.Add(this.lblPrecio);   this.Controls.Add(this.spnPrecio);
            this.Controls.Add(this.lblMotivo);   this.Controls.Add(this.txtMotivo);
            this.Controls.Add(this.btnGuardar);  this.Controls.Add(this.btnCancelar);
            this.Name = "FrmCorregirPartida";
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Corregir partida";
            ((System.ComponentModel.ISupportInitialize)(this.spnCant.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnPrecio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtMotivo.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
