/*
 * Shows a fixed dialog of five quick sales actions and launches the one the user picks, either by
 * clicking a button or by pressing 1–5 on the top row or the numeric keypad. Both paths lead into
 * SeleccionarAccion. It maps the number to an AccionRapidaVenta, checks the matching permission
 * through RoleGuard, opens the matching form modally, then closes this dialog with
 * DialogResult.OK. If the permission is denied, the dialog stays open with AccionSeleccionada
 * reset to Ninguna. Escape closes it without choosing anything.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.CFDI;

namespace IxriZo.Ventas
{
    public class FrmAccionesRapidasVentas : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Written only inside SeleccionarAccion; a denied permission sets it back to Ninguna
        /// before returning.
        /// </summary>
        public AccionRapidaVenta AccionSeleccionada { get; private set; }

        public FrmAccionesRapidasVentas()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The option number is stored in Tag as an int, which Opcion_Click reads back;
        /// InitializeComponent places these 34-pixel buttons 40 pixels apart.
        /// </summary>
        private SimpleButton CrearBoton(string texto, int opcion, System.Drawing.Point ubicacion)
        {
            var btn = new SimpleButton
            {
                Text = texto,
                Tag = opcion,
                Width = 400,
                Height = 34,
                Location = ubicacion
            };
            btn.Click += Opcion_Click;
            return btn;
        }

        private void Opcion_Click(object? sender, EventArgs e)
        {
            // A sender that is not a SimpleButton, or a Tag that is not an int, is ignored
            // silently.
            if (sender is SimpleButton btn && btn.Tag is int opcion)
                SeleccionarAccion(opcion);
        }

        private void FrmAccionesRapidasVentas_KeyDown(object? sender, KeyEventArgs e)
        {
            // KeyPreview, set in InitializeComponent, lets the form receive these keys even while
            // a button has focus.
            if (e.KeyCode == Keys.Escape)
            {
                Close();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            switch (e.KeyCode)
            {
                case Keys.D1:
                case Keys.NumPad1:
                    SeleccionarAccion(1);
                    break;
                case Keys.D2:
                case Keys.NumPad2:
                    SeleccionarAccion(2);
                    break;
                case Keys.D3:
                case Keys.NumPad3:
                    SeleccionarAccion(3);
                    break;
                case Keys.D4:
                case Keys.NumPad4:
                    SeleccionarAccion(4);
                    break;
                case Keys.D5:
                case Keys.NumPad5:
                    SeleccionarAccion(5);
                    break;
                // Any other key returns before Handled is set, so it keeps its normal behavior on
                // the focused control.
                default:
                    return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void SeleccionarAccion(int opcion)
        {
            // Numbers outside 1–5 map to Ninguna, which returns below without closing; for
            // example, option 7 does nothing.
            AccionSeleccionada = opcion switch
            {
                1 => AccionRapidaVenta.ReimprimirTicket,
                2 => AccionRapidaVenta.FacturarTicket,
                3 => AccionRapidaVenta.FacturarMultiplesTickets,
                4 => AccionRapidaVenta.PagosCfdi,
                5 => AccionRapidaVenta.AdministrarFacturas,
                _ => AccionRapidaVenta.Ninguna
            };

            if (AccionSeleccionada == AccionRapidaVenta.Ninguna)
                return;

            // Three of the five actions share FUNC_CFDI_TIMBRAR; the label built in nombre is
            // passed to RoleGuard together with this key.
            var clave = AccionSeleccionada switch
            {
                AccionRapidaVenta.ReimprimirTicket => "FUNC_RPT_VENTAS",
                AccionRapidaVenta.FacturarTicket => "FUNC_CFDI_TIMBRAR",
                AccionRapidaVenta.FacturarMultiplesTickets => "FUNC_CFDI_TIMBRAR",
                AccionRapidaVenta.PagosCfdi => "FUNC_CFDI_COMPLEMENTO_PAGO",
                AccionRapidaVenta.AdministrarFacturas => "FUNC_CFDI_TIMBRAR",
                _ => string.Empty
            };
            var nombre = AccionSeleccionada switch
            {
                AccionRapidaVenta.ReimprimirTicket => "Reimprimir un ticket",
                AccionRapidaVenta.FacturarTicket => "Facturar un ticket",
                AccionRapidaVenta.FacturarMultiplesTickets => "Facturar varios tickets",
                AccionRapidaVenta.PagosCfdi => "Complemento de pago (REP)",
                AccionRapidaVenta.AdministrarFacturas => "Buscar y administrar facturas",
                _ => string.Empty
            };
            // On denial the choice is cleared and the dialog stays open, so the user can pick
            // another option.
            if (clave.Length > 0 && !IxriZo.Security.RoleGuard.RequirePermission(this, clave, nombre))
            {
                AccionSeleccionada = AccionRapidaVenta.Ninguna;
                return;
            }

            // Each child form is shown modally with this dialog as its owner and is disposed when
            // its block ends; only one of these conditions can match.
            if (AccionSeleccionada == AccionRapidaVenta.ReimprimirTicket)
            {
                using var frm = new BuscarTicketFrm();
                frm.ShowDialog(this);
            }

            if (AccionSeleccionada == AccionRapidaVenta.FacturarTicket)
            {
                using var frm = new FrmFacturarTicket();
                frm.ShowDialog(this);
            }

            if (AccionSeleccionada == AccionRapidaVenta.FacturarMultiplesTickets)
            {
                using var frm = new FacturacionMultipleFrm();
                frm.ShowDialog(this);
            }

            if (AccionSeleccionada == AccionRapidaVenta.PagosCfdi)
            {
                using var frm = new FrmPagosCFDI();
                frm.ShowDialog(this);
            }

            if (AccionSeleccionada == AccionRapidaVenta.AdministrarFacturas)
            {
                using var frm = new FacturaCFDIFrm();
                frm.ConfigurarModoAdministrarFacturas();
                frm.ShowDialog(this);
            }

            // OK is set once the child form has closed, whatever the user did inside it.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Diseño

        private System.ComponentModel.IContainer? components = null;

        private void InitializeComponent()
        {
            this.Text = "Acciones rápidas";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Width = 460;
            this.Height = 340;
            this.KeyPreview = true;
            this.KeyDown += FrmAccionesRapidasVentas_KeyDown;

            panel = new PanelControl
            {
                Dock = DockStyle.Fill,
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder
            };

            titulo = new LabelControl
            {
                Text = "Seleccione una acción rápida",
                Location = new System.Drawing.Point(18, 15)
            };
            titulo.Appearance.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);

            opcion1 = CrearBoton("1) Reimprimir un ticket", 1, new System.Drawing.Point(18, 50));
            opcion2 = CrearBoton("2) Facturar un ticket", 2, new System.Drawing.Point(18, 90));
            opcion3 = CrearBoton("3) Facturar varios tickets", 3, new System.Drawing.Point(18, 130));
            opcion4 = CrearBoton("4) Complemento de pago (REP)", 4, new System.Drawing.Point(18, 170));
            opcion5 = CrearBoton("5) Buscar y administrar facturas", 5, new System.Drawing.Point(18, 210));

            pie = new LabelControl
            {
                Text = "Teclas rápidas: 1, 2, 3, 4, 5 | ESC para cerrar",
                Location = new System.Drawing.Point(18, 255)
            };
            pie.Appearance.ForeColor = System.Drawing.Color.DimGray;

            panel.Controls.Add(titulo);
            panel.Controls.Add(opcion1);
            panel.Controls.Add(opcion2);
            panel.Controls.Add(opcion3);
            panel.Controls.Add(opcion4);
            panel.Controls.Add(opcion5);
            panel.Controls.Add(pie);

            this.Controls.Add(panel);
        }

        private PanelControl panel;
        private LabelControl titulo;
        private SimpleButton opcion1;
        private SimpleButton opcion2;
        private SimpleButton opcion3;
        private SimpleButton opcion4;
        private SimpleButton opcion5;
        private LabelControl pie;

        #endregion
    }
}
