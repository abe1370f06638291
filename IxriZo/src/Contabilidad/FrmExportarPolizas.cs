/*
 * Collects settings for exporting accounting entries (target system, destination folder, starting
 * entry number and account and abono-mark handling) and exposes them as read-only properties that
 * are built from the controls on each read. The constructor creates the controls, defaults the
 * folder to My Documents and calls Refrescar, so the abono combo and the note match the initial
 * format. Changing the format calls Refrescar again. On Load the form is passed to
 * ContabilidadAcceso.CerrarSiFranquicia.
 */
using System;
using System.Windows.Forms;

using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Cuadro de exportación de pólizas: sistema contable, carpeta y las tres
    /// preferencias del cliente (número inicial, tratamiento de cuentas y de
    /// la marca de abono).
    /// </summary>
    public sealed partial class FrmExportarPolizas : XtraForm
    {
        public FrmExportarPolizas()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it writes to the controls created there.
            ConfigurarUi();
        }

        /// <summary>
        /// Index 1 is the CONTPAQi item. Any other index, including -1 with nothing selected, maps
        /// to Aspel COI.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public FormatoExportacion Formato => _cboFormato.SelectedIndex == 1
            ? FormatoExportacion.ContpaqiTxt
            : FormatoExportacion.AspelCoi;

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public string Carpeta => _txtCarpeta.Text;

        /// <summary>
        /// The spin editor limits the number to 1–999999999, so the cast to int cannot overflow.
        /// The abono mark is "1" for the first combo item and "0" for the second. This value is
        /// passed even for COI, where the combo is disabled.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public OpcionesExportacion Opciones =>
            new(
                (int)_numPoliza.Value,
                _chkSinFormato.Checked,
                _cboMarca.SelectedIndex == 1 ? "0" : "1",
                "11");

        // ------------------------ ciclo de vida ------------------------

        private void ConfigurarUi()
        {
            _txtCarpeta.Text = Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments);

            Refrescar();
        }

        // ------------------------ eventos ------------------------

        private void FrmExportarPolizas_Load(object sender, EventArgs e)
        {
            ContabilidadAcceso.CerrarSiFranquicia(this);
        }

        private void CboFormato_SelectedIndexChanged(object sender, EventArgs e)
        {
            Refrescar();
        }

        private void TxtCarpeta_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            // The folder browser opens at the current path. If the user cancels, the text is left
            // unchanged.
            using var carpeta = new FolderBrowserDialog
            {
                SelectedPath = _txtCarpeta.Text
            };

            if (carpeta.ShowDialog(this) == DialogResult.OK)
            {
                _txtCarpeta.Text = carpeta.SelectedPath;
            }
        }

        // ------------------------ lógica de UI ------------------------

        // La marca de abono sólo se pregunta para el formato CONTPAQi.
        private void Refrescar()
        {
            // Formato reads the combo live, so this reflects the current selection.
            bool esContpaqi = Formato == FormatoExportacion.ContpaqiTxt;

            _cboMarca.Enabled = esContpaqi;

            _lblNota.Text = esContpaqi
                ? "Si la marca de abono viene invertida, el asiento importa CUADRADO pero espejado y nada falla. Confírmela con una importación de prueba antes del cierre."
                : "COI importa el archivo desde su asistente de pólizas. Las cuentas tienen que existir ya en su catálogo: las que no existan, la importación las rechaza.";
        }
    }
}
