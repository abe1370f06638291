/*
 * Shows a modal picker of the active clients from dbo.Clientes so the caller can choose whose
 * points account (or discount) is involved. The constructor builds the controls, loads the list
 * once and preselects the current client. Only a valid pick on «Aceptar» fills IdCliente and
 * NombreCliente and closes with OK. ParaDescuento changes nothing but the title.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Elige el cliente que acumula o canjea puntos en una cuenta (o al que se liga un descuento).
    /// </summary>
    public sealed class FrmSeleccionClientePuntos : XtraForm
    {
        private readonly LookUpEdit lueCliente = new LookUpEdit();
        private readonly SimpleButton btnAceptar = new SimpleButton();
        private readonly SimpleButton btnCancelar = new SimpleButton();

        public FrmSeleccionClientePuntos(int idClienteActual)
        {
            Text = "Cliente de puntos";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 110);
            lueCliente.SetBounds(12, 15, 436, 24);
            lueCliente.Properties.ValueMember = "IdCliente";
            lueCliente.Properties.DisplayMember = "Nombre";
            lueCliente.Properties.NullText = "";
            lueCliente.Properties.Columns.Add(new LookUpColumnInfo("Clave", "Clave", 80));
            lueCliente.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Nombre", 300));
            btnAceptar.Text = "Aceptar";
            btnAceptar.SetBounds(262, 65, 90, 30);
            btnAceptar.Click += BtnAceptar_Click;
            btnCancelar.Text = "Cancelar";
            btnCancelar.SetBounds(358, 65, 90, 30);
            // Cancel closes through DialogResult alone, while Accept gets a Click handler instead,
            // so an invalid choice can keep the form open.
            btnCancelar.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { lueCliente, btnAceptar, btnCancelar });
            // Enter goes through BtnAceptar_Click, so it gets the same validation as a mouse
            // click.
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            // Loading happens before the preselection below, because a value can only match a row
            // once the data source is set.
            CargarClientes();
            // Zero or negative means there is no current client, so the lookup starts empty.
            if (idClienteActual > 0) lueCliente.EditValue = idClienteActual;
        }

        /// <summary>El cliente se pide para ligarle un descuento, no para sus puntos.</summary>
        public bool ParaDescuento
        {
            get => _paraDescuento;
            // Only the caption follows the flag; loading and validation are the same either way.
            set { _paraDescuento = value; Text = value ? "Cliente del descuento" : "Cliente de puntos"; }
        }
        private bool _paraDescuento;

        public int IdCliente { get; private set; }
        public string NombreCliente { get; private set; } = "";

        private void CargarClientes()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var da = new SqlDataAdapter(
                    "SELECT IdCliente, ISNULL(Clave,'') AS Clave, ISNULL(Nombre,'') AS Nombre FROM dbo.Clientes WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre", cn);
                var dt = new DataTable();
                da.Fill(dt);
                lueCliente.Properties.DataSource = dt;
            }
            catch (Exception ex)
            {
                // On failure the lookup has no rows, so Accept can only show the warning and the
                // user has to cancel.
                ErroresUi.Mostrar(this, "FrmSeleccionClientePuntos.CargarClientes", "No se pudo cargar la lista de clientes.", ex);
            }
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // EditValue may come back as a boxed int or some other type, so it is turned into text
            // and parsed; null, DBNull, non-numeric and non-positive values are all rejected.
            if (lueCliente.EditValue == null || lueCliente.EditValue == DBNull.Value ||
                !int.TryParse(lueCliente.EditValue.ToString(), out int id) || id <= 0)
            {
                XtraMessageBox.Show(this, "Seleccione un cliente para continuar.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            IdCliente = id;
            // Text is the DisplayMember value, that is the client's Nombre, not the Clave.
            NombreCliente = lueCliente.Text;
            DialogResult = DialogResult.OK;
        }
    }
}
