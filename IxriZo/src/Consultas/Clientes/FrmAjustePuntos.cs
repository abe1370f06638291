using System;
using System.Data;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Clientes;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Consultas.Clientes
{
    /// <summary>
    /// Modal con el que Administración SUMA o RESTA puntos a mano a un cliente.
    ///
    /// El saldo se lee de <c>dbo.Clientes.PuntosAcumulados</c>. El formulario sólo captura el cliente,
    /// los puntos (con su signo) y el motivo, y los deja en <see cref="IdCliente"/>, <see cref="Puntos"/>
    /// y <see cref="Motivo"/> para quien lo abrió.
    ///
    /// El SALDO no puede quedar negativo: un descuento mayor que el saldo actual se rechaza aquí.
    /// </summary>
    internal sealed partial class FrmAjustePuntos : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Besides serving as the message box caption, this constant is spliced into the SELECT as
        /// the balance column's alias. The lookup's "Puntos" column binds to that alias, so
        /// renaming this text empties that column.
        /// </summary>
        private const string Titulo = "Puntos";

        // Resultado, leído por quien abre el modal después de DialogResult = OK.

        /// <summary>Id del cliente al que se aplicó el ajuste.</summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int IdCliente { get; private set; }

        /// <summary>Puntos aplicados, con su signo: positivo abona (+), negativo descuenta (−).</summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public decimal Puntos { get; private set; }

        /// <summary>Motivo capturado, ya recortado.</summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public string Motivo { get; private set; } = string.Empty;

        public FrmAjustePuntos(int idClientePropuesto)
        {
            InitializeComponent();
            TablaAcomodo.AjustarRenglonesAlEditor(this);
            _idClientePropuesto = idClientePropuesto;
            ConfigurarUi();
        }

        private readonly int _idClientePropuesto;

        private void ConfigurarUi()
        {
            PintarSaldo(neutro: false);
            TemaTouch.AccionPrincipal(btnAplicar);
        }

        private void FrmAjustePuntos_Load(object sender, EventArgs e)
        {
            try
            {
                var dt = new DataTable();
                using (var conn = SqlConnectionFactory.OpenNew(nameof(FrmAjustePuntos_Load)))
                using (var cmd = new SqlCommand(@"
SELECT IdCliente, ISNULL(Nombre,'(sin nombre)') AS Nombre, ISNULL(PuntosAcumulados,0) AS " + Titulo + @"
FROM dbo.Clientes
WHERE ISNULL(Activo,1) = 1
ORDER BY Nombre", conn))
                {
                    // The timeout is in seconds and covers loading the full list of active
                    // customers.
                    cmd.CommandTimeout = 60;
                    new SqlDataAdapter(cmd).Fill(dt);
                }

                lueCliente.Properties.DataSource = dt;

                // Si quien abre el modal propone un cliente, se deja puesto y queda listo para
                // capturar los puntos.
                if (_idClientePropuesto > 0)
                    lueCliente.EditValue = _idClientePropuesto;

                // This is called explicitly because, with no proposed customer, nothing else fills
                // the balance line after loading.
                MostrarSaldo();
            }
            catch (Exception ex)
            {
                string folio = ErroresUi.Mostrar(this, "FrmAjustePuntos.Load",
                    "No se pudo cargar la lista de clientes, así que no se puede capturar el ajuste. No se modificó ningún saldo.",
                    ex);
                lblSaldo.Text = $"No se pudo cargar la lista de clientes (folio {folio}). Cierre la ventana y vuelva a intentarlo.";
                PintarSaldo(neutro: true);
                // With the list unavailable, only Cancel remains, so no adjustment can be
                // returned.
                btnAplicar.Enabled = false;
            }
        }

        private void lueCliente_EditValueChanged(object sender, EventArgs e)
        {
            MostrarSaldo();
        }

        private void btnAplicar_Click(object sender, EventArgs e)
        {
            Aceptar();
        }

        /// <summary>
        /// Saldo del cliente elegido, recién leído de la BD.
        /// </summary>
        private void MostrarSaldo()
        {
            // This resets the colour in case a failed load earlier painted the line neutral.
            PintarSaldo(neutro: false);

            int id = IdSeleccionado();
            if (id <= 0)
            {
                lblSaldo.Text = "Elija un cliente para ver su saldo de puntos.";
                return;
            }

            decimal saldo = PuntosClientesService.ObtenerSaldo(id);
            decimal pesos = PuntosClientesService.PuntosAPesos(saldo);
            lblSaldo.Text = $"Saldo actual: {saldo:N0} pts  (≈ ${pesos:N2})";
        }

        /// <summary>
        /// Color del renglón de saldo: neutro tras un error de carga, tenue en uso normal.
        /// </summary>
        private void PintarSaldo(bool neutro)
        {
            lblSaldo.Appearance.ForeColor = neutro ? ColorSemantico.Neutro : TemaTouch.TextoTenue;
            lblSaldo.Appearance.Options.UseForeColor = true;
        }

        private int IdSeleccionado()
        {
            var v = lueCliente.EditValue;
            // A null or DBNull selection maps to 0, which every caller treats as no customer
            // chosen.
            return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
        }

        private void Aceptar()
        {
            int idCliente = IdSeleccionado();
            if (idCliente <= 0)
            {
                XtraMessageBox.Show(this, "Seleccione el cliente al que se le ajustan los puntos.", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Entero siempre: la fracción se descarta aquí.
            decimal puntos = Math.Floor(Convert.ToDecimal(spnPuntos.EditValue ?? 0m));
            // Flooring comes before the check, so a typed 0.7 becomes 0 and is rejected as if
            // nothing were entered.
            if (puntos <= 0m)
            {
                XtraMessageBox.Show(this, "Capture cuántos puntos se ajustan.", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            string motivo = (memMotivo.Text ?? string.Empty).Trim();
            // The length is measured after trimming, so padding with spaces does not pass. Fewer
            // than 5 characters is rejected.
            if (motivo.Length < 5)
            {
                XtraMessageBox.Show(this,
                    "Escriba el motivo del ajuste.\n\nEs el único movimiento de puntos que no nace de una venta: " +
                    "sin motivo, nadie —ni usted dentro de seis meses— puede explicar por qué cambió el saldo.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                memMotivo.Focus();
                return;
            }

            // Any negative value in the radio group means a deduction. A null value falls back to
            // a credit.
            int signo = Convert.ToInt32(rgSentido.EditValue ?? 1) < 0 ? -1 : 1;

            // Un descuento no puede dejar el saldo en negativo: se avisa aquí, donde se sabe a cuánto queda.
            string nombre = string.IsNullOrWhiteSpace(lueCliente.Text) ? "el cliente" : lueCliente.Text.Trim();
            if (signo < 0)
            {
                // The balance is reread from the database at click time rather than taken from the
                // label, which may have been shown long before. Equal is allowed: a balance of 120
                // minus 120 leaves 0, but minus 121 is rejected.
                decimal actual = PuntosClientesService.ObtenerSaldo(idCliente);
                if (puntos > actual)
                {
                    XtraMessageBox.Show(this,
                        $"El cliente tiene {actual:N0} puntos y se están descontando {puntos:N0}.\n" +
                        $"El saldo de puntos no puede quedar negativo.",
                        Titulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }

            string pregunta = signo < 0
                ? $"Se le van a QUITAR {puntos:N0} puntos a {nombre}.\n\n¿Confirma?"
                : $"Se le van a ABONAR {puntos:N0} puntos a {nombre}.\n\n¿Confirma?";
            // The default is No (Button2), so pressing Enter on the question does not apply the
            // adjustment by accident.
            if (XtraMessageBox.Show(this, pregunta, Titulo,
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            // This form never writes to the database. The caller must read these properties after
            // DialogResult is OK and apply the change itself.
            IdCliente = idCliente;
            // The sign is applied only here, so a deduction of 50 is handed back as -50.
            Puntos = puntos * signo;
            Motivo = motivo;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
