/*
 * Asks the cashier, in a modal dialog, who will owe the unpaid rest of a ticket when the invoice
 * goes to someone other than the ticket's customer. Callers use the static Preguntar, which fills
 * in blank texts, builds the form and shows it modally. The two option buttons each store a
 * CesionDeudaPlan.Deudor in Elegido and close with OK. Preguntar reads Elegido only after OK, so
 * any other way of closing yields null.
 */
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Core.Cobranza;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Cuando el ticket tiene un cliente y la factura sale a nombre de otra persona o de
    /// la empresa, pregunta a quién se le cobra lo que queda por cobrar del ticket.
    /// </summary>
    internal sealed class FrmDeudorFactura : XtraForm
    {
        /// <summary>
        /// Set only by the two option buttons' handlers, just before they close the form with OK.
        /// </summary>
        public CesionDeudaPlan.Deudor Elegido { get; private set; }

        /// <summary>
        /// Private, so the form is only built through Preguntar, which has already replaced blank
        /// texts with generic wording.
        /// </summary>
        private FrmDeudorFactura(
            string folioTicket,
            string nombreComprador,
            string nombreReceptor,
            decimal porCobrar)
        {
            // InitializeComponent sets RowCount to 6 but adds no row styles, so the six AutoSize
            // styles added next match the six controls placed in rows 0 to 5.
            InitializeComponent();

            // Un renglón por cada elemento, del tamaño de su contenido.
            for (int i = 0; i < 6; i++)
                raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // N2 uses the current culture, so with comma grouping 1234.5 shows as "$1,234.50".
            explicacion.Text =
                $"El ticket {folioTicket} es de {nombreComprador}, y la factura sale " +
                $"a nombre de {nombreReceptor}.\r\n\r\n" +
                $"De ese ticket quedan ${porCobrar:N2} por cobrar. " +
                "Hay que decir a quién se le cobran.";

            btnComprador.Text = "Sigue debiendo " + nombreComprador;
            btnComprador.Dock = DockStyle.Top;
            btnComprador.Height = 46;
            // Setting DialogResult on a modal form closes it and makes ShowDialog return that
            // value.
            btnComprador.Click += (s, e) =>
            {
                Elegido = CesionDeudaPlan.Deudor.ClienteDeLaVenta;
                DialogResult = DialogResult.OK;
            };

            btnReceptor.Text = "Ahora debe " + nombreReceptor;
            btnReceptor.Dock = DockStyle.Top;
            btnReceptor.Height = 46;
            btnReceptor.Click += (s, e) =>
            {
                Elegido = CesionDeudaPlan.Deudor.ReceptorDeLaFactura;
                DialogResult = DialogResult.OK;
            };
            // Set here rather than in InitializeComponent because it names both people and the
            // amount; pieComprador's text is fixed.
            pieReceptor.Text =
                $"   Factoraje, financiera o quien asume la cuenta. Se le quitan " +
                $"${porCobrar:N2} a {nombreComprador} y se le cargan a {nombreReceptor}, " +
                "con su renglón en los dos estados de cuenta.";

            // InitializeComponent also makes this the CancelButton, so Esc follows the same path
            // and Preguntar returns null.
            btnCancelar.Click += (s, e) => DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Pregunta a quién le cobramos cuando el ticket tiene un cliente y la factura sale
        /// a otra persona o a la empresa. <c>null</c> si la caja cancela sin decidir.
        /// </summary>
        public static CesionDeudaPlan.Deudor? Preguntar(
            System.Windows.Forms.IWin32Window owner,
            string folioTicket,
            string nombreComprador,
            string nombreReceptor,
            decimal porCobrar)
        {
            // A blank folio becomes "seleccionado", so the sentence still reads "El ticket
            // seleccionado es de …".
            using var frm = new FrmDeudorFactura(
                string.IsNullOrWhiteSpace(folioTicket) ? "seleccionado" : folioTicket,
                string.IsNullOrWhiteSpace(nombreComprador) ? "el cliente del ticket" : nombreComprador,
                string.IsNullOrWhiteSpace(nombreReceptor) ? "el receptor de la factura" : nombreReceptor,
                porCobrar);

            // Elegido is read before the using disposes the form.
            return frm.ShowDialog(owner) == DialogResult.OK
                ? frm.Elegido
                : (CesionDeudaPlan.Deudor?)null;
        }

        private System.ComponentModel.IContainer? components = null;
        private System.Windows.Forms.TableLayoutPanel raiz = null!;
        private LabelControl explicacion = null!;
        private SimpleButton btnComprador = null!;
        private LabelControl pieComprador = null!;
        private SimpleButton btnReceptor = null!;
        private LabelControl pieReceptor = null!;
        private System.Windows.Forms.FlowLayoutPanel pie = null!;
        private SimpleButton btnCancelar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            Text = "¿Quién va a pagar este ticket?";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            ClientSize = new System.Drawing.Size(620, 300);

            raiz = new System.Windows.Forms.TableLayoutPanel();
            raiz.Dock = DockStyle.Fill;
            raiz.ColumnCount = 1;
            raiz.RowCount = 6;            // se completan los estilos en el constructor
            raiz.Padding = new Padding(16);
            raiz.AutoSize = true;

            explicacion = new LabelControl();
            explicacion.Dock = DockStyle.Top;
            explicacion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            explicacion.Width = 570;
            explicacion.Appearance.TextOptions.WordWrap = WordWrap.Wrap;

            btnComprador = new SimpleButton();
            pieComprador = new LabelControl();
            pieComprador.Dock = DockStyle.Top;
            pieComprador.AutoSizeMode = LabelAutoSizeMode.Vertical;
            pieComprador.Width = 570;
            pieComprador.Text = "   La factura solo va a nombre de alguien más (la empresa, el patrón). El estado de cuenta no cambia.";
            pieComprador.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            pieComprador.Appearance.ForeColor = System.Drawing.SystemColors.GrayText;

            btnReceptor = new SimpleButton();
            pieReceptor = new LabelControl();
            pieReceptor.Dock = DockStyle.Top;
            pieReceptor.AutoSizeMode = LabelAutoSizeMode.Vertical;
            pieReceptor.Width = 570;
            pieReceptor.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            pieReceptor.Appearance.ForeColor = System.Drawing.SystemColors.GrayText;

            pie = new System.Windows.Forms.FlowLayoutPanel();
            pie.Dock = DockStyle.Top;
            pie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            pie.AutoSize = true;
            pie.Padding = new Padding(0, 10, 0, 0);

            btnCancelar = new SimpleButton();
            btnCancelar.Text = "Cancelar";
            btnCancelar.Width = 110;
            btnCancelar.Height = 30;
            pie.Controls.Add(btnCancelar);

            raiz.Controls.Add(explicacion, 0, 0);
            raiz.Controls.Add(btnComprador, 0, 1);
            raiz.Controls.Add(pieComprador, 0, 2);
            raiz.Controls.Add(btnReceptor, 0, 3);
            raiz.Controls.Add(pieReceptor, 0, 4);
            raiz.Controls.Add(pie, 0, 5);

            Controls.Add(raiz);
            CancelButton = btnCancelar;
        }
    }
}
