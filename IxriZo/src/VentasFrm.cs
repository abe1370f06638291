/*
 * Point-of-sale sales form built on FrmDocumentoVentaBase: it sets the "TV" folio series, turns on
 * recharges, transfer notices and invoicing at the point of sale, and hides the base save button.
 * Keyboard handling maps Escape and function keys to base toolbar buttons, which it finds by
 * reflection on their private field names. Escape first gives the capture strip a chance to
 * cancel. After that it either discards the current ticket with authorization or offers to leave
 * the form.
 */
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;

namespace IxriZo
{
    public partial class VentasFrm : FrmDocumentoVentaBase
    {
        protected override string SerieFolio => "TV";

        protected override bool PermiteRecargas => true;
        protected override bool PermiteAvisoTraspasos => true;
        protected override bool PermiteFacturarEnPos => true;

        public VentasFrm()
        {
            InitializeComponent();
            MostrarPagos = true;
            this.Text = "Punto de Venta";
            // Runs after InitializeComponent and the base constructor, so the base toolbar fields
            // already exist when reflection reads them.
            OcultarBotonGrabar();
        }

        protected override void AbrirFacturacionDeVenta(int idVenta, string folioVenta)
        {
            // Without a folio the invoice form has nothing to preload, so nothing opens.
            if (string.IsNullOrWhiteSpace(folioVenta))
                return;

            using (var frm = new CFDI.FacturaCFDIFrm())
            {
                frm.PrecargarVentaPorFolio(folioVenta);
                frm.ShowDialog(this);
            }
        }

        private void OcultarBotonGrabar()
        {
            // The lookup is by private field name; if the base field is renamed, this yields null
            // and the save button silently stays visible.
            var btnGrabar = typeof(FrmDocumentoVentaBase)
                .GetField("barButtonItem2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .GetValue(this) as BarButtonItem;

            if (btnGrabar == null)
                return;

            btnGrabar.Visibility = BarItemVisibility.Never;
            // Clearing the shortcut and its display text keeps the hidden button from being
            // triggered or advertised by a key.
            btnGrabar.ItemShortcut = new BarShortcut(Keys.None);
            btnGrabar.ShortcutKeyDisplayString = string.Empty;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                // When the strip consumes Escape, the sale is neither cancelled nor closed on that
                // press.
                if (CancelarCapturaFranjaConEsc())
                    return true;
            }

            bool manejado;
            // Each key clicks a base button by field name; if the field is absent, manejado is
            // false and the key falls through to base.ProcessCmdKey.
            switch (keyData)
            {
                case Keys.Escape:
                    // CerrarVenta always returns true, so Escape never reaches the base handler.
                    manejado = CerrarVenta();
                    break;

                case Keys.F1:
                    manejado = EjecutarBotonBarra("barButtonItem1");
                    break;

                case Keys.F3:
                    manejado = AbrirMenuRapido(); // F3 - Acciones rápidas del POS
                    break;

                case Keys.F5:
                    manejado = EjecutarBotonBarra("bbF5Cobranza"); // F5 - Cobranza
                    break;

                case Keys.F6:
                    manejado = EjecutarBotonBarra("bbF6AltaClientes"); // F6 - Alta de cliente
                    break;

                case Keys.F8:
                    manejado = EjecutarBotonBarra("bbF8CantidadPrevia");
                    break;

                case Keys.F10:
                    manejado = EjecutarBotonBarra("bbF10AbreCajon"); // F10 - Abrir cajón
                    break;

                case Keys.F12:
                    manejado = EjecutarBotonBarra("bbF12AltaArticulo"); // F12 - Alta de artículo
                    break;

                case Keys.PageUp:
                    manejado = EjecutarBotonBarra("bbAvPagPrimero"); // AvPág - Inicio
                    break;

                case Keys.PageDown:
                    manejado = EjecutarBotonBarra("bbRetPagUltimo"); // ReP - Fin
                    break;

                default:
                    manejado = false;
                    break;
            }

            if (manejado)
                return true;

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private bool CerrarVenta()
        {
            if (ObtenerConteoDetalle() > 0)
            {
                // The default button is No, so an accidental Enter keeps the ticket; declining
                // returns true and leaves the rows intact.
                if (XtraMessageBox.Show(
                    "¿Cancelar venta completa?\nSe eliminarán todos los artículos capturados.",
                    "Cancelar venta",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return true;

                // Discarding needs an authorizing user; if authorization fails, the sale stays as
                // it was.
                if (!AutorizarDescartarTicket("Cancelar la venta en curso", out var idUsuarioAutoriza))
                    return true;

                // The discard is recorded with the authorizer before the form is cleared, while
                // the ticket still exists.
                AnotarTicketDescartado(idUsuarioAutoriza);

                LimpiarFormularioVenta();
                return true;
            }

            // With no captured rows, Escape becomes an offer to exit instead of a cancellation.
            if (XtraMessageBox.Show(
                "¿Desea salir del punto de venta?",
                "Salir",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Close();
            }

            return true;
        }

        private int ObtenerConteoDetalle()
        {
            var dt = typeof(FrmDocumentoVentaBase)
                .GetField("dtDetalle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .GetValue(this) as System.Data.DataTable;

            // A missing or null dtDetalle counts as zero rows, which sends Escape to the exit
            // prompt.
            return dt?.Rows.Count ?? 0;
        }

        private bool EjecutarBotonBarra(string fieldName)
        {
            var btn = typeof(FrmDocumentoVentaBase)
                .GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .GetValue(this) as BarButtonItem;

            if (btn == null)
                return false;

            // PerformClick runs the button's handler as if it had been clicked, and the method
            // reports success regardless of what the handler does.
            btn.PerformClick();
            return true;
        }

        /// <summary>F3: menú emergente con las acciones rápidas del POS.</summary>
        private bool AbrirMenuRapido()
        {
            using (var frm = new Ventas.FrmAccionesRapidasVentas())
                frm.ShowDialog(this);
            return true;
        }
    }
}
