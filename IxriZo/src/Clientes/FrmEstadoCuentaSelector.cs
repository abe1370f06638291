/*
 * Modal picker that loads active clients from dbo.Clientes into a lookup and hands the chosen
 * IdCliente back to the caller. Load fills the list and Shown puts focus in it. Enter or Escape
 * typed in the editor go through the two buttons. The Ver button, which is also the form's accept
 * button, checks the selection: a valid one is stored in SelectedIdCliente and the button's OK
 * result closes the form, while an invalid one keeps the form open.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Clientes
{
    public sealed partial class FrmEstadoCuentaSelector : XtraForm
    {
        public FrmEstadoCuentaSelector()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Set only in BtnVer_Click after validation, so it stays zero unless the dialog was closed
        /// with a valid choice; read it after ShowDialog returns OK.
        /// </summary>
        public int SelectedIdCliente { get; private set; }

        private void ConfigurarUi()
        {
            Ventas.TemaTouch.AccionPrincipal(this.btnVer);
        }

        private void FrmEstadoCuentaSelector_Load(object sender, EventArgs e)
        {
            CargarClientes();
        }

        private void FrmEstadoCuentaSelector_Shown(object sender, EventArgs e)
        {
            this.lueCliente.Focus();
        }

        private void LueCliente_KeyDown(object sender, KeyEventArgs e)
        {
            // While the dropdown is open, Enter and Escape are left to the popup so they pick or
            // dismiss a row instead of confirming or cancelling the dialog.
            if (this.lueCliente.IsPopupOpen) return;
            if (e.KeyCode == Keys.Enter)
            {
                this.btnVer.PerformClick();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                this.btnCancelar.PerformClick();
                e.Handled = true;
            }
        }

        private void CargarClientes()
        {
            try
            {
                bool tieneTipo = Consultas.TipoClienteReporte.Disponible;
                // The null check stops a repeated load from adding a second Tipo de cliente
                // column; Nombre shrinks from 310 to 230, so the columns total 70+230+110 = 410
                // instead of 380.
                if (tieneTipo && this.lueCliente.Properties.Columns["Tipo de cliente"] == null)
                {
                    var colNombre = this.lueCliente.Properties.Columns["Nombre"];
                    if (colNombre != null) colNombre.Width = 230;
                    this.lueCliente.Properties.Columns.Add(new LookUpColumnInfo("Tipo de cliente", "Tipo de cliente", 110));
                }
                // The query treats a NULL Activo as active, turns null Clave and Nombre into empty
                // strings, and sorts rows by name.
                using (var cn = SqlConnectionFactory.OpenNew("CargarClientes", "C:\\ixrizo-inst\\IxriZo\\Clientes\\FrmEstadoCuentaSelector.cs"))
                using (var cmd = new SqlCommand(
                    "SELECT IdCliente, ISNULL(Clave,'') AS Clave, ISNULL(Nombre,'') AS Nombre" + Consultas.TipoClienteReporte.SelectComa(@"TipoCliente", "Tipo de cliente") + " FROM dbo.Clientes WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre", cn))
                using (var da = new SqlDataAdapter(cmd))
                {
                    var dt = new DataTable();
                    da.Fill(dt);
                    Consultas.TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
                    this.lueCliente.Properties.DataSource = dt;
                }
            }
            catch (Exception ex)
            {
                // DataSource is assigned only after Fill succeeds, so on a failed first load the
                // lookup has no rows and Ver can only show the selection warning.
                ErroresUi.Mostrar(this, "FrmEstadoCuentaSelector.CargarClientes", "No se pudo cargar la lista de clientes.", ex);
            }
        }

        private void BtnVer_Click(object sender, EventArgs e)
        {
            // EditValue carries IdCliente because it is the ValueMember; no selection, DBNull, a
            // non-numeric value or an id of zero or less are rejected, while a value of 42 passes
            // and becomes SelectedIdCliente.
            if (this.lueCliente.EditValue == null || this.lueCliente.EditValue == DBNull.Value ||
                !int.TryParse(this.lueCliente.EditValue.ToString(), out int id) || id <= 0)
            {
                XtraMessageBox.Show(this, "Seleccione un cliente para continuar.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Resetting DialogResult cancels the automatic OK close that btnVer's own
                // DialogResult would cause, so the user can pick again.
                this.DialogResult = DialogResult.None;
                return;
            }
            this.SelectedIdCliente = id;
        }
    }
}
