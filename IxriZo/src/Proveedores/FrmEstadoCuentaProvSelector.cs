/*
 * Lets the user pick one active supplier and hands its id back through SelectedIdProveedor when
 * the dialog closes with OK. Load fills the lookup. The Ver button, or Enter in the lookup,
 * validates the choice and stores the id. Because btnVer carries DialogResult.OK, an invalid
 * choice must reset DialogResult to None to keep the dialog open.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Ventas;
using DevExpress.XtraEditors;

namespace IxriZo.Proveedores
{
    public sealed partial class FrmEstadoCuentaProvSelector : XtraForm
    {
        /// <summary>
        /// Id del proveedor elegido al aceptar el diálogo. Solo tiene sentido cuando el form
        /// se cerró con OK.
        /// </summary>
        public int SelectedIdProveedor { get; private set; }

        public FrmEstadoCuentaProvSelector()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnVer);
        }

        private void FrmEstadoCuentaProvSelector_Load(object sender, EventArgs e)
        {
            CargarProveedores();
        }

        private void FrmEstadoCuentaProvSelector_Shown(object sender, EventArgs e)
        {
            lueProv.Focus();
        }

        private void LueProv_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // While the dropdown is open, Enter and Escape act on the popup list, so they are not
            // turned into dialog actions.
            if (lueProv.IsPopupOpen) return;
            if (e.KeyCode == System.Windows.Forms.Keys.Enter)
            {
                btnVer.PerformClick();
                // Handled keeps the editor from processing the key again after the button has
                // acted.
                e.Handled = true;
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                btnCancelar.PerformClick();
                e.Handled = true;
            }
        }

        private void CargarProveedores()
        {
            try
            {
                var candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew("CargarProveedores", "Proveedores/FrmEstadoCuentaProvSelector.cs");

                // A NULL Activo counts as active. In restricted mode, ProveedoresConMovimiento
                // appends a clause on the aliased p.IdProveedor, resolved with the already open
                // connection.
                string sql = candado.Restringido
                    ? @"SELECT p.IdProveedor, ISNULL(p.Clave,'') AS Clave, ISNULL(p.Nombre,'') AS Nombre
FROM dbo.Proveedores p
WHERE ISNULL(p.Activo,1) = 1" + candado.Resolver(cn).ProveedoresConMovimiento("p.IdProveedor") + @"
ORDER BY Nombre"
                    : @"SELECT IdProveedor, ISNULL(Clave,'') AS Clave, ISNULL(Nombre,'') AS Nombre
FROM dbo.Proveedores
WHERE ISNULL(Activo,1) = 1
ORDER BY Nombre";

                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cn);

                using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd);
                var dt = new System.Data.DataTable();
                da.Fill(dt);

                lueProv.Properties.DataSource = dt;
            }
            catch (Exception ex)
            {
                // If loading fails, the lookup stays empty, so the dialog can only end in the
                // validation warning or in Cancel.
                ErroresUi.Mostrar(this, "FrmEstadoCuentaProvSelector.CargarProveedores", "No se pudo cargar la lista de proveedores.", ex);
            }
        }

        private void BtnVer_Click(object sender, EventArgs e)
        {
            // EditValue holds the IdProveedor column. With nothing chosen it is null or DBNull,
            // and ids of zero or below are rejected too.
            if (lueProv.EditValue == null || lueProv.EditValue == DBNull.Value || !int.TryParse(lueProv.EditValue.ToString(), out int id) || id <= 0)
            {
                XtraMessageBox.Show(this, "Seleccione un proveedor para continuar.", "Validación",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);

                DialogResult = System.Windows.Forms.DialogResult.None;
                return;
            }

            SelectedIdProveedor = id;
        }
    }
}
