/*
 * Shows a modal dialog for choosing which configured company to work with. On load, CargarEmpresas
 * fills the lookup from EmpresasConfig.Listar and preselects the active entry. If reading the list
 * fails, the error is shown and the form closes with OK, so the caller goes on with its current
 * database. Aceptar requires a selection and passes its index to EmpresasConfig.EstablecerActiva,
 * closing with OK only if that call succeeds. Salir closes with Cancel.
 */
using System;
using System.Data;
using System.Windows.Forms;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Configuracion
{
    public sealed partial class FrmSelectorEmpresa : DevExpress.XtraEditors.XtraForm
    {
        public FrmSelectorEmpresa()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnAceptar);
        }

        private void FrmSelectorEmpresa_Load(object? sender, EventArgs e)
        {
            try
            {
                CargarEmpresas();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(
                    this,
                    "FrmSelectorEmpresa.Load",
                    "No se pudo leer la lista de empresas de esta computadora. IxriZo continuará con la base de datos que ya tiene configurada.",
                    ex);

                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void CargarEmpresas()
        {
            DataTable tabla = new DataTable();
            tabla.Columns.Add("Index", typeof(int));
            tabla.Columns.Add("Nombre", typeof(string));

            var empresas = EmpresasConfig.Listar();

            for (int i = 0; i < empresas.Count; i++)
            {
                // Row values are 1-based (i + 1), so three companies get 1, 2 and 3. Because
                // ValueMember is "Index", EditValue holds this number rather than the display
                // name.
                tabla.Rows.Add(i + 1, empresas[i].DisplayName);
            }

            lkpEmpresa.Properties.DataSource = tabla;

            int actual = EmpresasConfig.ActivaIndex;

            // Uses the active index when it is 1 or more; otherwise picks the first row if any
            // exist. With no companies it sets null and the lookup shows its null text. For
            // example, ActivaIndex 0 with two companies selects 1.
            lkpEmpresa.EditValue =
                actual >= 1
                    ? actual
                    : empresas.Count > 0
                        ? 1
                        : null;
        }

        private void BtnSalir_Click(object? sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void BtnAceptar_Click(object? sender, EventArgs e)
        {
            // Both null and DBNull count as no selection.
            if (
                lkpEmpresa.EditValue == null ||
                lkpEmpresa.EditValue == DBNull.Value)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    this,
                    "Seleccione una empresa.",
                    "Requerido",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            int indexSeleccionado =
                Convert.ToInt32(lkpEmpresa.EditValue);

            // If EstablecerActiva throws, the form stays open with the error shown, so the user
            // can pick again or leave.
            try
            {
                EmpresasConfig.EstablecerActiva(indexSeleccionado);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(
                    this,
                    "FrmSelectorEmpresa.Aceptar",
                    "No se pudo seleccionar la empresa.",
                    ex);
            }
        }
    }
}
