/*
 * Asks for a quantity in an auxiliary unit, named in the label, with "auxiliar" used when the name
 * is blank. On accept, a quantity of zero or less sets DialogResult to None so the dialog stays
 * open. CantidadAuxiliar reads the editor's value each time it is used.
 */
using System;
using DevExpress.XtraEditors;

namespace IxriZo.Ventas
{
    public sealed partial class CapturarUnidadAuxiliarFrm : XtraForm
    {
        public decimal CantidadAuxiliar => Convert.ToDecimal(_txtCantidad.Value);

        public CapturarUnidadAuxiliarFrm(string unidadAuxiliar)
        {
            InitializeComponent();
            string lbl = string.IsNullOrWhiteSpace(unidadAuxiliar) ? "auxiliar" : unidadAuxiliar.Trim();
            lblCantidad.Text = "Cantidad (" + lbl + "):";
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            if (CantidadAuxiliar <= 0)
            {
                XtraMessageBox.Show("Capture una cantidad válida.", "Validación",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                DialogResult = System.Windows.Forms.DialogResult.None;
            }
        }
    }
}
