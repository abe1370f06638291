/*
 * Shows the restaurant's wallets and gift cards in a read-only grid and sends each toolbar button
 * or row double-click to one action. Every action takes the focused row's IdMonedero from
 * SelIdMonedero, calls MonederoService, then runs Cargar, so the grid is rebuilt from the service
 * after each change.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Clientes;
using IxriZo.Helpers;
using System;
using System.Windows.Forms;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Catálogo de monederos / gift cards del restaurante y acceso a su mantenimiento. La alta
    /// pregunta el código de la tarjeta, que se puede escanear en vez de teclearlo.
    /// </summary>
    public sealed partial class FrmMonederos : XtraForm
    {
        public FrmMonederos()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnNuevo, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnMov, EstiloBoton.Tinte, Diseno.Paleta.Azul);
            Diseno.Boton(btnToggle, EstiloBoton.Tinte, Diseno.Paleta.Naranja);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
            flpBarra.BackColor = Diseno.Paleta.Fondo;
        }

        private void FrmMonederos_Load(object sender, EventArgs e) => Cargar();

        private void btnNuevo_Click(object sender, EventArgs e) => Alta();

        private void btnMov_Click(object sender, EventArgs e) => AbrirMovimiento();

        private void btnToggle_Click(object sender, EventArgs e) => ToggleActivo();

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        private void _view_DoubleClick(object sender, EventArgs e) => AbrirMovimiento();

        /// <summary>
        /// Rebinds the grid to a fresh catalogue; runs on Load and after every action.
        /// </summary>
        private void Cargar()
        {
            _grid.DataSource = MonederoService.ObtenerCatalogo();
            // The columns come from whatever the catalogue returns, so each one is checked before
            // it is hidden or formatted.
            if (_view.Columns["IdMonedero"] != null) _view.Columns["IdMonedero"].Visible = false;
            if (_view.Columns["IdCliente"] != null) _view.Columns["IdCliente"].Visible = false;
            if (_view.Columns["Saldo"] != null) _view.Columns["Saldo"].DisplayFormat.FormatString = "C2";
        }

        private int? SelIdMonedero()
        {
            // A negative handle means there is no usable data row, for example when the grid is
            // empty, so no action runs.
            int h = _view.FocusedRowHandle;
            if (h < 0) return null;
            object v = _view.GetRowCellValue(h, "IdMonedero");
            // A null or DBNull id also yields null, which makes each caller return without doing
            // anything.
            return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
        }

        private void Alta()
        {
            string codigo = XtraInputBox.Show("Código de la tarjeta (o escanéelo):", "Nuevo monedero", "");
            if (string.IsNullOrWhiteSpace(codigo)) return;
            try
            {
                // Any exception from the service is shown as a message, and the grid is reloaded
                // only when the card is created.
                MonederoService.Alta(codigo.Trim());
                Cargar();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ToggleActivo()
        {
            var id = SelIdMonedero();
            if (id == null) return;
            int h = _view.FocusedRowHandle;
            // The service gets the opposite of the Activo value in the same focused row.
            bool activo = Convert.ToBoolean(_view.GetRowCellValue(h, "Activo"));
            MonederoService.Activar(id.Value, !activo);
            Cargar();
        }

        private void AbrirMovimiento()
        {
            var id = SelIdMonedero();
            if (id == null) return;
            using (var f = new FrmMonederoMovimiento(id.Value))
            {
                f.ShowDialog(this);
                // The grid is reloaded however the movement dialog was closed.
                Cargar();
            }
        }
    }
}
