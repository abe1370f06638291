/*
 * Presents a dialog that decides how a return's refund goes back to the customer and exposes the
 * confirmed choice through Plan and Reintegro. The constructor stores the return data, the
 * ticket's payments, the live credit and earlier reintegrations, then ConfigurarUi sets captions
 * and the suggested channel and enables recalculation. Every change to the Lanvevik box, the
 * channel or the free payment method leads to Recalcular. Recalcular asks
 * ReembolsoDevolucion.Planear for a plan and, for the original-method channel, calls
 * CalcularReintegro for the per-method split. The result drives the breakdown label, the red
 * warning and whether Aceptar is enabled. Load reads the payment-method catalog only when the
 * ticket had no payments.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Cajas;
using IxriZo.Core.Devoluciones;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Inventario
{
    /// <summary>
    /// ¿Cómo se le regresa el dinero al cliente? Elige el canal del reembolso de una devolución:
    /// vale interno (se gasta en otra compra), abono a la cuenta del cliente, o por la forma
    /// con que se cobró el ticket. La sugerencia inicial sale de
    /// <see cref="ReembolsoDevolucion.CanalSugerido"/>.
    ///
    /// Si el ticket tenía Lanvevik, su cargo puede volver por donde entró y se le muestra como línea
    /// propia; el resto se reparte con <see cref="ReembolsoDevolucion.Planear"/>.
    /// </summary>
    public sealed class FrmDevolucionReembolso : XtraForm
    {
        /// <summary>Lo que se le regresa por cada forma (retiros y abono a su cuenta).
        /// Solo aplica con canal "mismo método";
        /// <see langword="null"/> si no se pudo planear — nunca se inventa una forma.</summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public PlanReintegro Reintegro { get; private set; }

        /// <summary>El plan confirmado: a Lanvevik, por canal, y canal elegido.</summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public ReembolsoPlan Plan { get; private set; } =
            new ReembolsoPlan(false, 0m, 0m, CanalReembolso.ValeInterno, "Sin confirmar.");

        private readonly ReembolsoDatos _datos;
        private readonly string _nombreCliente;
        /// <summary>
        /// Never null after the constructor. An empty list means the ticket recorded no payments,
        /// which switches the third channel to a method picked by hand.
        /// </summary>
        private readonly IReadOnlyList<CobroForma> _cobros;
        // Crédito vivo del cliente, para no sobrerreintegrar ni mandar a su saldo
        // lo que aún debía del propio ticket.
        private readonly decimal _creditoVivo;
        /// <summary>
        /// Earlier reintegrations for this ticket, passed to DevolucionReintegroPlan.Calcular in
        /// both branches of CalcularReintegro; an empty list when the caller passes null.
        /// </summary>
        private readonly IReadOnlyList<ReintegroForma> _yaReintegrado;

        // true si el catálogo de formas se pudo consultar; false si falló (no se adivina);
        // null = no se ha consultado (hay cobros, así que no aplica).
        private bool? _formasLeidas;

        // ConfigurarUi asigna el canal sugerido, lo que dispara SelectedIndexChanged antes de
        // terminar de configurar la pantalla; hasta entonces no se recalcula.
        private bool _armado;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel tlpRaiz;
        private LabelControl lblImporte;
        private CheckEdit chkLanvevik;
        private LabelControl lblNotaLanvevik;
        private LabelControl lblResto;
        private RadioGroup rgCanal;
        private FlowLayoutPanel flpFormaLibre;
        private LabelControl lblFormaLibre;
        private LookUpEdit lueFormaLibre;
        private LabelControl lblReparto;
        private LabelControl lblAviso;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAceptar;

        /// <summary>
        /// InitializeComponent must run before ConfigurarUi, because ConfigurarUi writes captions
        /// and values on the controls it creates.
        /// </summary>
        public FrmDevolucionReembolso(
            ReembolsoDatos datos,
            string nombreCliente = null,
            IReadOnlyList<CobroForma> cobrosTicket = null,
            decimal creditoVivo = 0m,
            IReadOnlyList<ReintegroForma> yaReintegrado = null)
        {
            InitializeComponent();
            _datos = datos;
            // A blank or whitespace name becomes "el cliente", so the account channel's caption
            // always names someone.
            _nombreCliente = string.IsNullOrWhiteSpace(nombreCliente) ? "el cliente" : nombreCliente.Trim();
            _cobros = cobrosTicket ?? Array.Empty<CobroForma>();
            _creditoVivo = creditoVivo;
            _yaReintegrado = yaReintegrado ?? Array.Empty<ReintegroForma>();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            lblImporte.Text = "A regresar: " + Pesos(_datos.ImporteDevuelto);

            chkLanvevik.Visible = HayLanvevik;
            lblNotaLanvevik.Visible = HayLanvevik;
            if (HayLanvevik)
            {
                // The caption never offers more than is being returned. For example, with a Lanvevik
                // charge of 300 and 200 returned, it reads $200.00.
                chkLanvevik.Properties.Caption =
                    "Regresar " + Pesos(Math.Min(_datos.CargoLanvevikDevolvible, _datos.ImporteDevuelto))
                    + " al saldo Lanvevik Ejad del socio";
            }

            // La descripción del canal de cuenta lleva el nombre real de este cliente.
            // El tercer canal normalmente salda por lo cobrado en el ticket; si no hubo
            // cobros (caso excepcional) se le permite registrar la forma a mano.
            rgCanal.Properties.Items[1].Description = "Abono a la cuenta de " + _nombreCliente;
            // Indexes 1 and 2 follow the item order added in InitializeComponent (vale, account
            // credit, original method). Reordering those items would relabel or disable the wrong
            // channel.
            rgCanal.Properties.Items[2].Description = HayCobros
                ? "Regresarlo por la forma de pago con que se cobró el ticket"
                : "Sacarlo del cajón por la forma de pago que se indique";
            // Stays hidden until Recalcular shows it, which happens only for the original-method
            // channel on a ticket without payments.
            flpFormaLibre.Visible = false;

            Pintar(lblNotaLanvevik, TemaTouch.TextoTenue);
            Pintar(lblAviso, ColorSemantico.Malo);

            TemaTouch.AccionPrincipal(btnAceptar);

            rgCanal.EditValue = ReembolsoDevolucion.CanalSugerido(
                _datos.HayCliente,
                HayCobros);

            // Sin cliente identificado no hay a dónde abonarle: el canal se ofrece
            // deshabilitado, no oculto, para que el cajero lo vea y sepa que se puede.
            if (!_datos.HayCliente)
            {
                rgCanal.Properties.Items[1].Enabled = false;
            }

            // The flag is raised only after every control is set, so this single call paints the
            // first consistent state.
            _armado = true;
            Recalcular();
        }

        /// <summary>
        /// Runs after the constructor. It reads the catalog only when there are no payments, so
        /// _formasLeidas stays null on tickets that have them.
        /// </summary>
        private void FrmDevolucionReembolso_Load(object sender, EventArgs e)
        {
            if (!HayCobros)
            {
                // Sin cobros en el ticket, el cajero elige la forma de pago del catálogo;
                // si no se puede consultar, no se adivina ninguna.
                try
                {
                    DataTable formas = CajaService.ObtenerFormasParaMovimiento();
                    // The lookup's ValueMember is IdFormaPago, so a table without that column is
                    // treated as unread and is not bound.
                    _formasLeidas = formas.Columns.Contains("IdFormaPago");
                    if (_formasLeidas == true)
                    {
                        FormasPagoOfrecidas.Acotar(formas, "IdFormaPago");
                        lueFormaLibre.Properties.DataSource = formas;
                    }
                }
                catch (Exception ex)
                {
                    _formasLeidas = false;
                    ErroresUi.Mostrar(this, "FrmDevolucionReembolso.Load",
                        "No se pudo consultar el catálogo de formas de pago de la devolución.", ex);
                }
                // No method is preselected. Until the cashier picks one, CalcularReintegro returns
                // null and Aceptar stays disabled for a positive PorCanal.
                lueFormaLibre.EditValue = null;
            }
            // Also runs when the ticket had payments, repainting after the form is shown.
            Recalcular();
        }

        private void chkLanvevik_CheckedChanged(object sender, EventArgs e) => Recalcular();
        private void rgCanal_SelectedIndexChanged(object sender, EventArgs e) => Recalcular();
        private void lueFormaLibre_EditValueChanged(object sender, EventArgs e) => Recalcular();

        private void btnAceptar_Click(object sender, EventArgs e)
        {
            // Re-checks both conditions, so OK is returned only while a valid plan is on screen,
            // however the click arrives.
            if (!btnAceptar.Enabled || !Plan.Valido)
            {
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }

        // ------------------------------------------------------------------

        private bool HayCobros => _cobros.Count > 0;

        /// <summary>
        /// A zero returnable charge hides the checkbox and its note, and Recalcular then ignores
        /// the box.
        /// </summary>
        private bool HayLanvevik => _datos.CargoLanvevikDevolvible > 0m;

        /// <summary>
        /// Any EditValue that is not a CanalReembolso, such as null, is read as ValeInterno.
        /// </summary>
        private CanalReembolso CanalElegido =>
            rgCanal.EditValue is CanalReembolso canal ? canal : CanalReembolso.ValeInterno;

        /// <summary>
        /// Replanea cada vez que cambia algo y refleja el plan en pantalla. Con plan
        /// inválido el botón Aceptar queda bloqueado y el motivo se muestra en rojo:
        /// el operador ve el POR QUÉ, no un botón muerto.
        /// </summary>
        private void Recalcular()
        {
            if (!_armado)
            {
                return;
            }

            // The Lanvevik share counts only when the ticket has a returnable Lanvevik charge and the
            // box is checked. The box starts checked.
            bool lanvevik = HayLanvevik && chkLanvevik.Checked;
            // Plan is replaced on every change, and Reintegro is cleared so that a split from an
            // earlier channel or method never outlives it.
            Plan = ReembolsoDevolucion.Planear(_datos, lanvevik, CanalElegido);
            Reintegro = null;

            bool formaLibre = CanalElegido == CanalReembolso.FormaOriginal;
            // The picker appears only when there are no ticket payments to refund through.
            flpFormaLibre.Visible = !HayCobros && formaLibre;

            string aviso = Plan.Valido ? string.Empty : Plan.Motivo;

            if (formaLibre && Plan.Valido && Plan.PorCanal > 0m)
            {
                // Reintegro is only computed when something is left for the channel after the
                // Lanvevik share. If PorCanal is zero, there is nothing to split.
                Reintegro = CalcularReintegro(Plan.PorCanal);
                if (Reintegro is null)
                {
                    // Separates a failed or unusable catalog (_formasLeidas false) from the
                    // cashier simply not having chosen yet.
                    aviso = !HayCobros && _formasLeidas == false
                        ? "No se pudo consultar el catálogo de formas de pago. Regréselo como vale interno o como abono a su cuenta, o cancele y vuelva a intentarlo."
                        : "Elija la forma de pago por la que se le regresa el dinero.";
                }
                else if (Reintegro.NoAplicado > 0m)
                {
                    // When some payment went to an external destination, the unapplied amount is
                    // explained as money that can only return to that balance; otherwise the
                    // split's own Motivo is shown.
                    aviso = HaySaldoExterno
                        ? "Faltan " + Pesos(Reintegro.NoAplicado) + " por regresar: ese importe se pagó con saldo de una plataforma externa y solo puede volver a ese saldo. Marque la casilla de arriba, o regréselo con vale interno o abono a su cuenta."
                        : Reintegro.Motivo;
                }
            }

            lblReparto.Text = TextoReparto();
            // The label keeps "—" as text while hidden, so it never lays out empty.
            lblAviso.Text = aviso.Length > 0 ? aviso : "—";
            lblAviso.Visible = aviso.Length > 0;
            // Example: the original method is chosen with PorCanal 150 and no method picked.
            // Reintegro is null, so the button stays disabled. With PorCanal 0, the Lanvevik share
            // covers everything, and the button follows Plan.Valido alone.
            btnAceptar.Enabled = Plan.Valido
                && (!formaLibre || Plan.PorCanal <= 0m
                    || Reintegro is not null);
        }

        /// <summary>
        /// Null entries in the payment list are skipped rather than dereferenced.
        /// </summary>
        private bool HaySaldoExterno
            => _cobros.Any(c => c != null && c.Destino == DestinoReintegro.Externo);

        /// <summary>Reintegro del canal "mismo método": los cobros reales de la venta o, si no
        /// los hay, la forma que elija el cajero.</summary>
        private PlanReintegro CalcularReintegro(decimal porCanal)
        {
            // With real payments, the live credit and the channel's payments from SoloDelCanal
            // feed the split, so part may go to the customer's account instead of a withdrawal.
            if (HayCobros)
            {
                return DevolucionReintegroPlan.Calcular(
                    porCanal,
                    _creditoVivo,
                    DevolucionReintegroPlan.SoloDelCanal(_cobros),
                    0m,
                    _yaReintegrado);
            }

            // No selection yields null, which Recalcular turns into a warning and a disabled
            // Aceptar.
            if (lueFormaLibre.EditValue is null || lueFormaLibre.EditValue == DBNull.Value)
            {
                return null;
            }

            // The selected value is the IdFormaPago column. A single payment for the whole
            // porCanal through the cash drawer is built from it, with the live credit passed as
            // zero.
            int idForma = Convert.ToInt32(lueFormaLibre.EditValue);
            return DevolucionReintegroPlan.Calcular(
                porCanal,
                0m,
                DevolucionReintegroPlan.CobroUnico(
                    idForma,
                    lueFormaLibre.Text,
                    porCanal,
                    DestinoReintegro.Caja),
                0m,
                _yaReintegrado);
        }

        /// <summary>
        /// Builds the breakdown line. Example: ALanvevik 200 and PorCanal 100 on the vale channel
        /// give "Saldo Lanvevik: $200.00   ·   Vale interno: $100.00".
        /// </summary>
        private string TextoReparto()
        {
            string lanvevik = Plan.ALanvevik > 0m
                ? "Saldo Lanvevik: " + Pesos(Plan.ALanvevik) + "   ·   "
                : string.Empty;

            if (CanalElegido == CanalReembolso.ValeInterno)
            {
                return lanvevik + "Vale interno: " + Pesos(Plan.PorCanal);
            }

            if (CanalElegido == CanalReembolso.AbonoCuenta)
            {
                return lanvevik + "Abono a su cuenta: " + Pesos(Plan.PorCanal);
            }

            if (Reintegro is null)
            {
                return lanvevik + "Por regresar: " + Pesos(Plan.PorCanal);
            }

            // One part per withdrawal, then the account credit and the unapplied amount when
            // positive. If nothing results, the plain "Por regresar" total is shown.
            var partes = Reintegro.Retiros
                .Select(r => r.Nombre + ": " + Pesos(r.Monto))
                .ToList();
            if (Reintegro.AbonoCuentaCliente > 0m)
            {
                partes.Add("a su cuenta (lo que aún debía del ticket): " + Pesos(Reintegro.AbonoCuentaCliente));
            }
            if (Reintegro.NoAplicado > 0m)
            {
                partes.Add("SIN forma a la cual reintegrar: " + Pesos(Reintegro.NoAplicado));
            }
            return lanvevik + (partes.Count > 0
                ? string.Join("   ·   ", partes)
                : "Por regresar: " + Pesos(Plan.PorCanal));
        }

        /// <summary>
        /// Example: 1234.5 gives "$1,234.50" under a culture with comma grouping and a dot decimal,
        /// since the custom format uses the culture's separators.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("$#,##0.00");

        private static void Pintar(LabelControl etiqueta, Color color)
        {
            etiqueta.Appearance.ForeColor = color;
            // DevExpress ignores Appearance.ForeColor unless UseForeColor is set.
            etiqueta.Appearance.Options.UseForeColor = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The radio group sits in a fixed 92-pixel row, and the last percent row absorbs extra
        /// height. chkLanvevik starts checked. Cancelar carries DialogResult.Cancel and is the
        /// CancelButton, so Escape closes the dialog without touching Plan.
        /// </summary>
        private void InitializeComponent()
        {
            tlpRaiz = new TableLayoutPanel();
            lblImporte = new LabelControl();
            chkLanvevik = new CheckEdit();
            lblNotaLanvevik = new LabelControl();
            lblResto = new LabelControl();
            rgCanal = new RadioGroup();
            flpFormaLibre = new FlowLayoutPanel();
            lblFormaLibre = new LabelControl();
            lueFormaLibre = new LookUpEdit();
            lblReparto = new LabelControl();
            lblAviso = new LabelControl();
            flpBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)chkLanvevik.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)rgCanal.Properties).BeginInit();
            flpFormaLibre.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueFormaLibre.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpRaiz
            //
            tlpRaiz.ColumnCount = 1;
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpRaiz.Controls.Add(lblImporte, 0, 0);
            tlpRaiz.Controls.Add(chkLanvevik, 0, 1);
            tlpRaiz.Controls.Add(lblNotaLanvevik, 0, 2);
            tlpRaiz.Controls.Add(lblResto, 0, 3);
            tlpRaiz.Controls.Add(rgCanal, 0, 4);
            tlpRaiz.Controls.Add(flpFormaLibre, 0, 5);
            tlpRaiz.Controls.Add(lblReparto, 0, 6);
            tlpRaiz.Controls.Add(lblAviso, 0, 7);
            tlpRaiz.Dock = DockStyle.Fill;
            tlpRaiz.Name = "tlpRaiz";
            tlpRaiz.Padding = new Padding(14, 12, 14, 4);
            tlpRaiz.RowCount = 9;
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpRaiz.Size = new Size(544, 385);
            tlpRaiz.TabIndex = 0;
            //
            // lblImporte
            //
            lblImporte.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblImporte.Appearance.FontSizeDelta = 6;
            lblImporte.Appearance.FontStyleDelta = FontStyle.Bold;
            lblImporte.Appearance.Options.UseFont = true;
            lblImporte.Appearance.Options.UseTextOptions = true;
            lblImporte.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblImporte.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblImporte.Margin = new Padding(3, 3, 3, 10);
            lblImporte.Name = "lblImporte";
            lblImporte.Size = new Size(510, 25);
            lblImporte.TabIndex = 0;
            lblImporte.Text = "A regresar: $0.00";
            //
            // chkLanvevik
            //
            chkLanvevik.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            chkLanvevik.EditValue = true;
            chkLanvevik.Name = "chkLanvevik";
            chkLanvevik.Properties.Caption = "Regresar $0.00 al saldo Lanvevik Ejad del socio";
            chkLanvevik.Size = new Size(510, 20);
            chkLanvevik.TabIndex = 1;
            chkLanvevik.CheckedChanged += chkLanvevik_CheckedChanged;
            //
            // lblNotaLanvevik
            //
            lblNotaLanvevik.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblNotaLanvevik.Appearance.Options.UseTextOptions = true;
            lblNotaLanvevik.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblNotaLanvevik.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblNotaLanvevik.Margin = new Padding(23, 0, 3, 8);
            lblNotaLanvevik.Name = "lblNotaLanvevik";
            lblNotaLanvevik.Size = new Size(490, 13);
            lblNotaLanvevik.TabIndex = 2;
            lblNotaLanvevik.Text = "Ese importe se pagó con su saldo; al regresarlo vuelve por donde entró.";
            //
            // lblResto
            //
            lblResto.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblResto.Appearance.FontStyleDelta = FontStyle.Bold;
            lblResto.Appearance.Options.UseFont = true;
            lblResto.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblResto.Margin = new Padding(3, 3, 3, 4);
            lblResto.Name = "lblResto";
            lblResto.Size = new Size(510, 13);
            lblResto.TabIndex = 3;
            lblResto.Text = "El resto se le regresa como:";
            //
            // rgCanal
            //
            rgCanal.Dock = DockStyle.Fill;
            rgCanal.Name = "rgCanal";
            rgCanal.Properties.Items.AddRange(new RadioGroupItem[]
            {
                new RadioGroupItem(CanalReembolso.ValeInterno, "Vale interno — el folio de esta devolución se gasta en otra compra"),
                new RadioGroupItem(CanalReembolso.AbonoCuenta, "Abono a la cuenta del cliente"),
                new RadioGroupItem(CanalReembolso.FormaOriginal, "Regresarlo por la forma de pago con que se cobró el ticket")
            });
            rgCanal.Size = new Size(510, 86);
            rgCanal.TabIndex = 4;
            rgCanal.SelectedIndexChanged += rgCanal_SelectedIndexChanged;
            //
            // flpFormaLibre
            //
            flpFormaLibre.Anchor = AnchorStyles.Left;
            flpFormaLibre.AutoSize = true;
            flpFormaLibre.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFormaLibre.Controls.Add(lblFormaLibre);
            flpFormaLibre.Controls.Add(lueFormaLibre);
            flpFormaLibre.Margin = new Padding(20, 2, 3, 4);
            flpFormaLibre.Name = "flpFormaLibre";
            flpFormaLibre.Size = new Size(354, 26);
            flpFormaLibre.TabIndex = 5;
            flpFormaLibre.WrapContents = false;
            //
            // lblFormaLibre
            //
            lblFormaLibre.Anchor = AnchorStyles.Left;
            lblFormaLibre.Margin = new Padding(0, 3, 6, 3);
            lblFormaLibre.Name = "lblFormaLibre";
            lblFormaLibre.TabIndex = 0;
            lblFormaLibre.Text = "Forma de pago:";
            //
            // lueFormaLibre
            //
            lueFormaLibre.Anchor = AnchorStyles.Left;
            lueFormaLibre.Margin = new Padding(0, 3, 0, 3);
            lueFormaLibre.Name = "lueFormaLibre";
            lueFormaLibre.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.Combo)
            });
            lueFormaLibre.Properties.Columns.AddRange(new LookUpColumnInfo[]
            {
                new LookUpColumnInfo("Nombre", "Forma de pago")
            });
            lueFormaLibre.Properties.DisplayMember = "Nombre";
            lueFormaLibre.Properties.NullText = "(elija la forma)";
            lueFormaLibre.Properties.ValueMember = "IdFormaPago";
            lueFormaLibre.Size = new Size(250, 20);
            lueFormaLibre.TabIndex = 1;
            lueFormaLibre.EditValueChanged += lueFormaLibre_EditValueChanged;
            //
            // lblReparto
            //
            lblReparto.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblReparto.Appearance.FontSizeDelta = 1;
            lblReparto.Appearance.FontStyleDelta = FontStyle.Bold;
            lblReparto.Appearance.Options.UseFont = true;
            lblReparto.Appearance.Options.UseTextOptions = true;
            lblReparto.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblReparto.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblReparto.Margin = new Padding(3, 8, 3, 4);
            lblReparto.Name = "lblReparto";
            lblReparto.Size = new Size(510, 15);
            lblReparto.TabIndex = 6;
            lblReparto.Text = "—";
            //
            // lblAviso
            //
            lblAviso.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblAviso.Appearance.Options.UseTextOptions = true;
            lblAviso.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAviso.Margin = new Padding(3, 4, 3, 4);
            lblAviso.Name = "lblAviso";
            lblAviso.Size = new Size(510, 13);
            lblAviso.TabIndex = 7;
            lblAviso.Text = "—";
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnAceptar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(8, 4, 12, 10);
            flpBotones.Size = new Size(544, 46);
            flpBotones.TabIndex = 1;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Margin = new Padding(6, 0, 0, 0);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(120, 32);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnAceptar
            //
            btnAceptar.Margin = new Padding(6, 0, 0, 0);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(130, 32);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += btnAceptar_Click;
            //
            // FrmDevolucionReembolso
            //
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            ClientSize = new Size(544, 431);
            Controls.Add(tlpRaiz);
            Controls.Add(flpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmDevolucionReembolso";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Devolución — ¿cómo se le regresa el dinero?";
            Load += FrmDevolucionReembolso_Load;
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)chkLanvevik.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)rgCanal.Properties).EndInit();
            flpFormaLibre.ResumeLayout(false);
            flpFormaLibre.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lueFormaLibre.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
