using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.CuentasPorPagar;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Compras
{
    /// <summary>
    /// Pide aplicar un crédito de una devolución a proveedor: folio → crédito leído, el
    /// proveedor al que se le acreditó (si es otro), su saldo, y el importe.
    /// Lo que se aplica nunca es mayor que el crédito ni mayor que lo que se debe;
    /// el planeador garantiza las dos.
    /// </summary>
    internal sealed partial class FrmPagoConCreditoProveedor : XtraForm
    {
        private const string Titulo = "Aplicar crédito de devolución";

        private readonly int _idProveedor;
        private readonly string _nombreProveedor;
        private readonly decimal _porPagar;
        private readonly string _rotuloPorPagar;
        private readonly string _folioInicial;
        private readonly decimal? _montoSugerido;
        private CreditoLeido? _credito;
        private bool _armado;
        private string _folioConsultado = string.Empty;

        /// <summary>El crédito que se aplica. Null si el usuario cancela o no resolvió ninguno.</summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public CreditoLeido? Credito { get; private set; }

        /// <summary>El importe aplicado — ya acotado por el planeador. 0 si no hay crédito.</summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public decimal Monto { get; private set; }

        /// <summary>Lo que devuelve <see cref="Pedir"/>.</summary>
        public readonly record struct Resultado(bool Aceptado, string Folio, decimal Monto);

        /// <summary>
        /// Parameterless constructor for the designer: no account, nothing owed, nothing preloaded.
        /// </summary>
        public FrmPagoConCreditoProveedor()
            : this(0, null, 0m, "Por pagar:", null, null)
        {
        }

        /// <param name="idProveedor">La cuenta a la que se abona; 0 si no se conoce (se muestra de aviso).</param>
        /// <param name="nombreProveedor">Para que el usuario vea a quién se le paga.</param>
        /// <param name="porPagar">Lo que se debe — tope del importe a aplicar. Nunca negativo.</param>
        /// <param name="rotuloPorPagar">Etiqueta de la cifra: "Por pagar:" o "Saldo a pagar:".</param>
        /// <param name="folio">Folio precargado; null lo deja en blanco.</param>
        /// <param name="montoSugerido">Importe propuesto, acotado a lo que hay.</param>
        public FrmPagoConCreditoProveedor(int idProveedor, string? nombreProveedor, decimal porPagar,
            string rotuloPorPagar, string? folio, decimal? montoSugerido)
        {
            InitializeComponent();

            _idProveedor = idProveedor;
            _nombreProveedor = (nombreProveedor ?? string.Empty).Trim();
            // A negative amount owed is treated as 0 and rounded. It is the upper limit for every
            // amount applied.
            _porPagar = CreditoProveedorPlan.Redondear(Math.Max(0m, porPagar));
            _rotuloPorPagar = string.IsNullOrWhiteSpace(rotuloPorPagar) ? "Por pagar:" : rotuloPorPagar.Trim();
            // Blank folios become null, so Load can look up a credit of the supplier instead.
            _folioInicial = string.IsNullOrWhiteSpace(folio) ? null : folio.Trim();
            // Zero or negative suggestions are dropped, and the proposal from the plan is used
            // instead.
            _montoSugerido = montoSugerido is > 0 ? montoSugerido : null;

            ConfigurarUi();
        }

        /// <summary>
        /// Modal. <c>Aceptado</c> y el monto se leen del resultado; el form se libera al cerrar.
        /// </summary>
        public static Resultado Pedir(IWin32Window? dueno, int idProveedor, string? nombreProveedor,
            decimal porPagar, string rotuloPorPagar, string? folio = null, decimal? montoSugerido = null)
        {
            using FrmPagoConCreditoProveedor frm = new(
                idProveedor, nombreProveedor, porPagar, rotuloPorPagar, folio, montoSugerido);

            DialogResult ok = dueno is null ? frm.ShowDialog() : frm.ShowDialog(dueno);
            // Cancel, or closing without a resolved credit, returns not accepted with an empty
            // folio and 0.
            if (ok != DialogResult.OK || frm.Credito is not { } credito)
                return new Resultado(false, string.Empty, 0m);

            return new Resultado(true, credito.Folio, frm.Monto);
        }

        private void ConfigurarUi()
        {
            lblPorPagarTit.Text = _rotuloPorPagar;
            lblPorPagar.Text = CreditoProveedorPlan.Pesos(_porPagar);
            // The account is shown only when its id is positive; otherwise a dash.
            lblPagaA.Text = _idProveedor > 0
                ? (_nombreProveedor.Length > 0
                    ? $"{_nombreProveedor} (clave {_idProveedor.ToString(CultureInfo.InvariantCulture)})"
                    : $"clave {_idProveedor.ToString(CultureInfo.InvariantCulture)}")
                : "—";

            lblAviso.Appearance.ForeColor = ColorSemantico.Malo;
            lblAviso.Appearance.Options.UseForeColor = true;
            lblQueda.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblQueda.Appearance.Options.UseForeColor = true;
            TemaTouch.AccionPrincipal(btnAplicar);

            SinCredito("Teclee o escanee el folio de la devolución y presione Consultar (o Enter).");
            // Set only after SinCredito. Its EditValue change on spnMonto would otherwise run
            // Recalcular and the folio handler during construction.
            _armado = true;
        }

        private void FrmPagoConCreditoProveedor_Load(object sender, EventArgs e)
        {
            // Sin folio precargado se trae el primer crédito vigente con saldo
            // que tenga el proveedor.
            string? folio = _folioInicial;

            // The lookup only runs when the paying account is known. With id 0 the field is left
            // blank for the user.
            if (folio is null && _idProveedor > 0)
            {
                try
                {
                    CandadoCxP candado = CandadoCxP.Armar();
                    using SqlConnection conn = SqlConnectionFactory.OpenNew();
                    folio = CreditoProveedorRepo.CreditosDelProveedor(_idProveedor, candado, conn)
                        .FirstOrDefault(c => c.Vigente && c.Saldo > 0m).Folio;
                }
                catch (Exception ex)
                {
                    // A failed lookup is only logged. The dialog opens empty, just as if no credit
                    // were found.
                    AppLogger.Debug(
                        $"[FrmPagoConCreditoProveedor] créditos del proveedor {_idProveedor}: {ex.Message}");
                }
            }

            if (!string.IsNullOrWhiteSpace(folio))
            {
                // Setting the text fires the folio handler first, which clears any earlier read.
                // Consultar then reads it again.
                txtFolio.Text = folio;
                Consultar();
            }

            txtFolio.Focus();
            txtFolio.SelectAll();
        }

        private void btnConsultar_Click(object sender, EventArgs e) => Consultar();

        private void txtFolio_EditValueChanged(object sender, EventArgs e)
        {
            // Ignore changes made while the form is still being built.
            if (!_armado)
                return;
            // Cambió el folio: lo que estaba leído ya no aplica.
            if (!string.Equals(FolioTecleado, _folioConsultado, StringComparison.OrdinalIgnoreCase))
                SinCredito("Presione Consultar (o Enter) para leer el crédito de ese folio.");
        }

        private void spnMonto_EditValueChanged(object sender, EventArgs e) => Recalcular();

        private void btnAplicar_Click(object sender, EventArgs e)
        {
            // The folio is compared ignoring case and surrounding spaces, as in the change
            // handler, so a retyped folio with different case still counts as already read.
            if (_credito is null || !string.Equals(FolioTecleado, _folioConsultado,
                    StringComparison.OrdinalIgnoreCase))
            {
                // Hay folio sin leer (el usuario oprimió aplicar sin consultar) → se consulta,
                // que deja el importe listo. El folio en blanco también cae aquí, y se avisa.
                Consultar();
                return;
            }

            // El importe se captura en pesos: más de 2 decimales o negativo no es una
            // captura válida, y se pide de nuevo.
            string? invalido = MotivoImporteCapturado(ImporteCapturado);
            if (invalido is not null)
            {
                MostrarAviso(invalido);
                spnMonto.Focus();
                spnMonto.SelectAll();
                return;
            }

            CreditoResultado r = CreditoProveedorPlan.Validar(
                _credito, _folioConsultado, _idProveedor, ImporteCapturado, _porPagar);
            if (!r.Procede)
            {
                MostrarAviso(r.Motivo);   // estado, no falla → inline
                spnMonto.Focus();
                return;
            }

            // The results are set only after validation passes, so a cancelled dialog leaves
            // Credito null and Monto 0.
            Credito = _credito;
            Monto = r.Monto;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>El folio tecleado, recortado.</summary>
        private string FolioTecleado => (txtFolio.Text ?? string.Empty).Trim();

        /// <summary>
        /// El importe capturado, como número. Con el control sin valor es 0, que no es aplicable.
        /// </summary>
        private decimal ImporteCapturado =>
            spnMonto.EditValue is null || spnMonto.EditValue == DBNull.Value
                ? 0m
                : Convert.ToDecimal(spnMonto.EditValue);

        /// <summary>
        /// El texto con el que se explica un importe capturado que no aplica, o null si es
        /// capturable. El importe se captura en pesos: más de 2 decimales (los centavos se
        /// perderían al redondear y se aplicaría una cifra que el usuario no tecleó) o un
        /// negativo no es una captura válida, y se pide en vez de decidir solo.
        /// </summary>
        private static string? MotivoImporteCapturado(decimal importe)
        {
            // Checked before the decimals, so a negative amount gets this message even if it also
            // has extra decimals.
            if (importe < 0m)
                return "El importe que se aplica del crédito no puede ser negativo: un crédito en contra "
                    + "le subiría al proveedor lo que se le debe. Capture cuánto del crédito se aplica, o "
                    + "cancele para pagar con otra forma.";

            // Any value that changes when rounded has more than two decimals. For example, 12.345
            // is rejected and the message offers the rounded figure instead.
            if (importe != CreditoProveedorPlan.Redondear(importe))
                return $"El importe se captura en pesos y centavos. Se tecleó "
                    + $"{importe.ToString("N4", CultureInfo.GetCultureInfo("es-MX"))}, "
                    + $"que no es una cantidad de dinero: capture "
                    + $"{CreditoProveedorPlan.Pesos(CreditoProveedorPlan.Redondear(importe))} "
                    + "o el importe exacto que se aplica.";

            return null;
        }

        /// <summary>
        /// Lee el crédito del folio tecleado y, si se puede usar, propone el importe a aplicar.
        /// </summary>
        private void Consultar()
        {
            string folio = FolioTecleado;

            CreditoLeido? puede;
            try
            {
                // A blank folio skips the database. MotivoNoUsable then gives the reason shown.
                if (folio.Length == 0)
                {
                    puede = null;
                }
                else
                {
                    CandadoCxP candado = CandadoCxP.Armar();
                    using SqlConnection conn = SqlConnectionFactory.OpenNew();
                    puede = CreditoProveedorRepo.LeerPorFolio(folio, candado, conn);
                }
            }
            catch (Exception ex)
            {
                // A connection or query failure leaves the dialog with no credit and a hint. It
                // does not close, so the user can retry or cancel.
                ErroresUi.Registrar("FrmPagoConCreditoProveedor.Consultar", ex);
                SinCredito("No se pudo consultar el crédito de esa devolución. Revise la conexión y vuelva "
                    + "a intentarlo, o pague con otra forma de pago.");
                return;
            }

            string? motivo = CreditoProveedorPlan.MotivoNoUsable(puede, folio, _idProveedor);
            if (motivo is not null)
            {
                SinCredito(motivo, true);
                // The folio is recorded as consulted even when unusable. Retyping the same text
                // then keeps the notice instead of replacing it with the "press Consultar" hint.
                _folioConsultado = folio;
                lblDevolucion.Text = puede is { } existe ? Describir(existe) : "—";
                lblProveedorCredito.Text = puede is { } d ? DescribirProveedor(d) : "—";
                lblSaldo.Text = puede is { } leido ? CreditoProveedorPlan.Pesos(leido.Saldo) : "—";
                txtFolio.Focus();
                txtFolio.SelectAll();
                return;
            }

            // Reaching here relies on MotivoNoUsable returning a reason whenever nothing was read,
            // a blank folio included, so the value is present.
            CreditoLeido credito = puede!.Value;
            _credito = credito;
            _folioConsultado = folio;
            lblDevolucion.Text = Describir(credito);
            lblProveedorCredito.Text = DescribirProveedor(credito);
            lblSaldo.Text = CreditoProveedorPlan.Pesos(credito.Saldo);

            // Sugerido: el monto de la propuesta si no pasa de lo propuesto; si no, lo propuesto.
            decimal propuesto = CreditoProveedorPlan.Propuesto(credito.Saldo, _porPagar);
            // A suggestion is kept only if it does not exceed the proposal. For example, with a
            // proposal of 300, a suggestion of 250 stays at 250 while 400 becomes 300.
            decimal a = _montoSugerido is { } s && s <= propuesto
                ? CreditoProveedorPlan.Redondear(s)
                : propuesto;

            spnMonto.Enabled = true;
            spnMonto.EditValue = a;
            Recalcular();

            spnMonto.Focus();
            spnMonto.SelectAll();
        }

        /// <summary>
        /// DateTime.MinValue means the credit has no date, so only the folio is shown.
        /// </summary>
        private static string Describir(CreditoLeido c)
            => c.Fecha == DateTime.MinValue
                ? c.Folio
                : $"{c.Folio} · del {c.Fecha.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("es-MX"))}";

        /// <summary>La cuenta del crédito, aclarando si no es la del pago.</summary>
        private string DescribirProveedor(CreditoLeido c)
        {
            string cuenta = string.IsNullOrWhiteSpace(c.NombreProveedor)
                ? $"clave {c.IdProveedor.ToString(CultureInfo.InvariantCulture)}"
                : $"{c.NombreProveedor.Trim()} (clave {c.IdProveedor.ToString(CultureInfo.InvariantCulture)})";

            // The warning is added only when the paying account is known and differs from the
            // credit's account.
            string sufijo = _idProveedor > 0 && c.IdProveedor != _idProveedor
                ? " — no es el proveedor al que se paga"
                : string.Empty;

            return cuenta + sufijo;
        }

        /// <summary>
        /// Deja el importe válido (lo que se aplica, nunca mayor que el crédito ni que lo
        /// por pagar) y avisa lo que queda a favor.
        /// </summary>
        private void Recalcular()
        {
            // With no credit read there is nothing to compute; the labels set by SinCredito stay
            // as they are.
            if (!_armado || _credito is not { } c)
                return;

            string? invalido = MotivoImporteCapturado(ImporteCapturado);
            // The same two checks as btnAplicar_Click, so the enabled state of Aplicar matches
            // what pressing it would do.
            CreditoResultado r = invalido is not null
                ? new CreditoResultado(false, 0m, invalido)
                : CreditoProveedorPlan.Validar(_credito, _folioConsultado, _idProveedor, ImporteCapturado, _porPagar);
            if (r.Procede)
            {
                lblQueda.Text = $"Se aplican {CreditoProveedorPlan.Pesos(r.Monto)}; "
                    + $"al crédito de {c.Folio} le quedarán {CreditoProveedorPlan.Pesos(c.Saldo - r.Monto)}.";
                MostrarAviso(string.Empty);
                btnAplicar.Enabled = true;
            }
            else
            {
                lblQueda.Text = $"La devolución {c.Folio} tiene {CreditoProveedorPlan.Pesos(c.Saldo)} de crédito.";
                MostrarAviso(r.Motivo);
                btnAplicar.Enabled = false;
            }
        }

        /// <summary>
        /// Limpia el crédito leído y deja el texto. Con <paramref name="esAviso"/> el texto
        /// se muestra como aviso; si no, como indicación.
        /// </summary>
        private void SinCredito(string texto, bool esAviso = false)
        {
            _credito = null;
            lblDevolucion.Text = "—";
            lblProveedorCredito.Text = "—";
            lblSaldo.Text = "—";
            spnMonto.EditValue = 0m;
            spnMonto.Enabled = false;
            lblQueda.Text = esAviso ? "—" : texto;
            MostrarAviso(esAviso ? texto : string.Empty);
            // Aplicar stays enabled with no credit on purpose. Pressing it (or Enter, since it is
            // the AcceptButton) falls into Consultar, so the user never hits a disabled button.
            btnAplicar.Enabled = true;
        }

        /// <summary>Muestra el aviso, o lo oculta si está vacío.</summary>
        private void MostrarAviso(string texto)
        {
            // The label keeps a dash when hidden, so its layout row never collapses to empty text.
            lblAviso.Text = texto.Length > 0 ? texto : "—";
            lblAviso.Visible = texto.Length > 0;
        }
    }
}
