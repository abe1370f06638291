using IxriZo.Core.Cobranza;
using IxriZo.Core.Compras;
using IxriZo.Contabilidad;
using IxriZo.Configuracion;
using IxriZo.CuentasPorPagar;
using IxriZo.Helpers;
using IxriZo.Proveedores;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Formulario para registrar un nuevo movimiento manual del proveedor.
    /// El concepto determina el tipo y naturaleza del movimiento.
    ///
    /// Para el concepto Pago se muestra la selección de compra pendiente.
    /// </summary>
    internal sealed class FrmNuevoMovimientoProveedor : XtraForm
    {
        private readonly int _idProveedor;
        private readonly DataTable _dtFormasPago;

        // Renglones de tlpCampos que se pueden ocultar
        private const int RenglonIva = 2;
        private const int RenglonFormaPago = 4;
        private const int RenglonDocumento = 5;
        private const int RenglonComprobante = 8;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblTipo;
        private LabelControl lblMonto;
        private SpinEdit _spnMonto;
        private LabelControl lblIva;
        private ComboBoxEdit _cmbIva;
        private LabelControl lblFecha;
        private DateEdit _dtFecha;
        private LabelControl lblFP;
        private LookUpEdit _lueFP;
        private LabelControl lblCompra;
        private LookUpEdit _lueCompra;
        private LabelControl lblReferencia;
        private TextEdit _txtReferencia;
        private LabelControl lblObs;
        private MemoEdit _memoObs;
        private CheckEdit _chkComprobante;
        private FlowLayoutPanel flpBotones;
        private SimpleButton _btnCancelar;
        private SimpleButton _btnGuardar;

        public string Concepto { get; }
        public decimal Monto { get; private set; }
        public DateTime Fecha { get; private set; }
        public string Referencia { get; private set; } = string.Empty;
        public string Observaciones { get; private set; } = string.Empty;

        /// <summary>Id de la FormaDePago con la que se le pagó al proveedor. Solo para el concepto Pago.</summary>
        public int? IdFormaPago { get; private set; }

        /// <summary>Id de la compra que se paga, elegido en Documento. Solo aplica al pago.</summary>
        public int? IdCompra { get; private set; }

        /// <summary>True si se pidió imprimir el comprobante del pago. Solo para el concepto Pago.</summary>
        public bool ImprimirComprobante { get; private set; }

        /// <summary>Saldo pendiente de la compra elegida; decimal.MaxValue si no hay ninguno.</summary>
        private decimal _pendienteCompra = decimal.MaxValue;

        /// <summary>
        /// Remembers the amount it proposed so that clearing the purchase can forget it.
        /// </summary>
        private readonly ImportePropuesto _montoPropuesto = new ImportePropuesto();
        /// <summary>
        /// Holds the catalog rates in the same order as the combo items after "Sin IVA".
        /// </summary>
        private readonly List<decimal> _tasas = new List<decimal>();

        // ── Constructor para Pago y conceptos de cargo/descarga ────────────

        /// <summary>
        /// Constructor para conceptos con selección de compra pendiente (Pago)
        /// </summary>
        /// <param name="concepto">Concepto del movimiento</param>
        /// <param name="idProveedor">Id del proveedor</param>
        /// <param name="dtFormasPago">Formas de pago, que solo interesan al concepto Pago</param>
        public FrmNuevoMovimientoProveedor(string concepto, int idProveedor, DataTable dtFormasPago)
        {
            Concepto = concepto;
            _idProveedor = idProveedor;
            _dtFormasPago = dtFormasPago;
            // InitializeComponent must run before ConfigurarUi, which reads and hides controls and
            // row styles created there.
            InitializeComponent();
            ConfigurarUi();
        }

        // ── Constructor para Descuento y NotaDebito (con precarga) ─────────

        /// <summary>
        /// Constructor para conceptos sin selección de compra (Descuento, NotaDebito)
        /// con valores prepopulados desde el formulario de edición.
        /// </summary>
        /// <param name="concepto">Concepto del movimiento seleccionado</param>
        /// <param name="idProveedor">Id del proveedor</param>
        /// <param name="monto">Monto actual del movimiento</param>
        /// <param name="referencia">Referencia actual del movimiento</param>
        /// <param name="observaciones">Observaciones actuales del movimiento</param>
        public FrmNuevoMovimientoProveedor(
            string concepto,
            int idProveedor,
            decimal monto,
            string referencia,
            string observaciones)
            : this(concepto, idProveedor, new DataTable())
        {
            // Precargar con los valores existentes
            if (monto > 0)
                _spnMonto.EditValue = monto;

            // Null arguments become empty text, so the Referencia and Observaciones properties
            // never carry null back to the caller.
            _txtReferencia.Text = referencia ?? string.Empty;
            _memoObs.Text = observaciones ?? string.Empty;
        }

        /// <summary>True si el concepto exige elegir la compra a la que se aplica.</summary>
        public bool EsRebaja => RebajaCompraProveedor.ExigeCompra(Concepto);

        /// <summary>Tasa de IVA elegida; null si el movimiento va sin IVA.</summary>
        public decimal? TasaIva { get; private set; }

        // ── Configurar UI ──────────────────────────────────────────────────

        private void ConfigurarUi()
        {
            var tituloConcepto = Concepto switch
            {
                "Pago"         => "Registrar Pago",
                "Bonificacion" => "Bonificación",
                "SaldoInicial" => "Saldo Inicial",
                "OtrosCargos"  => "Otros Cargos",
                "OtrosAbonos"  => "Otros Abonos",
                "Descuento"    => "Descuento",
                "NotaDebito"   => "Nota de débito",
                _ => Concepto
            };

            var titulo     = tituloConcepto;
            var naturaleza = MovimientosProveedoresService.TipoDeConcepto(Concepto);
            var esAbono    = naturaleza == "Abono";

            Text = titulo;

            // Accumulates the heights of every hidden row so the window shrinks once, at the end,
            // by the total.
            var alturaQuitada = 0;

            lblTipo.Text = $"Tipo:  {titulo}  ·  Naturaleza: {naturaleza}";
            lblTipo.Appearance.Font      = new System.Drawing.Font("Tahoma", 9.5f, System.Drawing.FontStyle.Bold);
            lblTipo.Appearance.ForeColor = esAbono
                ? System.Drawing.Color.FromArgb(0, 130, 0)
                : System.Drawing.Color.DarkRed;

            // Defaults the date to the system clock; the user can change the day and
            // FechaMovimientoProveedor.Resolver checks it on save.
            _dtFecha.EditValue = HorarioSistema.Ahora();

            // Solo las notas llevan IVA: los demás movimientos son dinero y el IVA
            // ya va (o no) dentro del documento del que salen.
            if (!LlevaIva)
                alturaQuitada += OcultarRenglon(RenglonIva, lblIva, _cmbIva);

            // Pago is tested before EsRebaja, so the payment layout takes precedence even if
            // RebajaCompraProveedor.ExigeCompra were true for it.
            if (Concepto == "Pago")
            {
                _lueFP.Properties.DataSource = _dtFormasPago;
                // No payment method is preselected; saving a Pago requires the user to choose one.
                _lueFP.EditValue = null;

                // El recibo no siempre lleva dinero de por medio: una nota de
                // débito también genera su constancia. Al espíritu de la regla
                // se le cambia el nombre, no la regla.
                _chkComprobante.Text = LeyendaReciboMovimiento.HuboDinero(Concepto)
                    ? "Imprimir comprobante de pago"
                    : "Imprimir comprobante del ajuste (no acredita un pago)";
                _chkComprobante.Checked = true;
            }
            else if (EsRebaja)
            {
                // Una nota de débito tampoco lleva forma de pago, y no lleva
                // "Documento" sino la compra a la que se aplica por fuerza.
                // El comprobante sigue opcional: para el papel de devolución se imprime.
                alturaQuitada += OcultarRenglon(RenglonFormaPago, lblFP, _lueFP)
                               + OcultarRenglon(RenglonComprobante, _chkComprobante);

                lblCompra.Text = "Compra:";
                _lueCompra.Properties.NullText = "-- Elija la compra --";
            }
            else
            {
                alturaQuitada += OcultarRenglon(RenglonFormaPago, lblFP, _lueFP)
                               + OcultarRenglon(RenglonDocumento, lblCompra, _lueCompra)
                               + OcultarRenglon(RenglonComprobante, _chkComprobante);
            }

            _btnGuardar.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);

            // Una nota o un pago no necesitan la ventana entera: antes se quedaban
            // casi la mitad vacía, y el botón quedaba lejos de los datos.
            Size = new System.Drawing.Size(Size.Width, Size.Height - alturaQuitada);
        }

        /// <summary>
        /// Oculta un renglón y devuelve su altura, porque la ventana se achica por
        /// ese tanto.
        /// </summary>
        private int OcultarRenglon(int renglon, params Control[] controles)
        {
            foreach (var control in controles)
                control.Visible = false;

            // The index must match the row the controls were placed in inside InitializeComponent;
            // the Renglon constants depend on that layout order.
            var fila = tlpCampos.RowStyles[renglon];
            // Row heights are read from the absolute RowStyles set in InitializeComponent, so a
            // hidden row gives back its designed height; for example, hiding rows 4, 5 and 8
            // returns 30 + 30 + 26 = 86 pixels. A row already at 0 returns 0, so hiding it twice
            // never shrinks the window twice.
            var alto = (int)fila.Height;
            fila.Height = 0;

            return alto;
        }

        /// <summary>
        /// Los dos únicos movimientos que llevan IVA: otros cargos y la nota de débito.
        /// </summary>
        private bool LlevaIva => Concepto is "OtrosCargos" or "NotaDebito";

        /// <summary>
        /// Carga las tasas de IVA del catálogo. Se muestran tal como están; no se
        /// adivina ninguna. Y ninguna es "seleccionada": que una tasa figure en
        /// el catálogo no dice que le corresponda a este proveedor. Si no se
        /// especifica, el movimiento se registra sin IVA, que es el default de siempre.
        /// </summary>
        private void CargarTasasIva()
        {
            try
            {
                _tasas.Clear();
                _tasas.AddRange(CargosIvaService.TasasOfrecidas());
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[FrmNuevoMovimientoProveedor] tasas de IVA: {ex.Message}");

                XtraMessageBox.Show(this,
                    "No se pudieron leer las tasas de IVA del catálogo: este cargo " +
                    "se registra sin IVA.\n\n" + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

                _tasas.Clear();
            }

            // Covers both an empty catalog and a failed read, since the catch clears the list.
            if (_tasas.Count == 0)
            {
                // Sin tasas que ofrecer, el cargo se registra sin IVA y el campo
                // sobra: se le devuelve al formulario la altura que tenía.
                var alturaCampo = OcultarRenglon(RenglonIva, lblIva, _cmbIva);

                // The row is hidden here rather than in ConfigurarUi because the tax rates are
                // only known at Load, after the window was already sized.
                Size = new System.Drawing.Size(Size.Width, Size.Height - alturaCampo);
                return;
            }

            _cmbIva.Properties.Items.Clear();
            // Item 0 is always "Sin IVA", so combo index i maps to _tasas[i - 1]; BtnGuardar_Click
            // relies on this offset.
            _cmbIva.Properties.Items.Add("Sin IVA");

            foreach (var tasa in _tasas)
                _cmbIva.Properties.Items.Add(CargosIvaService.Rotulo(tasa));

            // Index 0 leaves the movement without VAT unless a rate is chosen explicitly.
            _cmbIva.SelectedIndex = 0;
        }

        // ── Eventos ────────────────────────────────────────────────────────

        private void FrmNuevoMovimientoProveedor_Load(object? sender, EventArgs e)
        {
            // Una nota de débito no lleva forma de pago: lleva a qué compra se le
            // baja el IVA, y de esa compra hereda todo lo que la contabilidad
            // necesita para retirarlo. Una nota de crédito busca entre las propias.
            if (Concepto == "Pago")
            {
                // The Pago query returns a Pendiente column, which LueCompra_Changed reads to cap
                // and propose the amount.
                _lueCompra.Properties.DataSource = MovimientosProveedoresService.ObtenerComprasPendientesProveedor(
                    _idProveedor, CandadoCxP.Armar());
            }
            else if (EsRebaja)
            {
                _lueCompra.Properties.DataSource = RebajaProveedorService.ComprasDelProveedor(_idProveedor);
            }

            if (LlevaIva)
                CargarTasasIva();
        }

        private void BtnCancelar_Click(object? sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void LueCompra_Changed(object? sender, EventArgs e)
        {
            // Una nota (otros cargos / débito) se relaciona con la compra para poder copiar su
            // clasificación a la cuenta, pero no hay nada que "pagar" de ella.
            _pendienteCompra = decimal.MaxValue;

            if (_lueCompra.EditValue == null || _lueCompra.EditValue == DBNull.Value)
            {
                _montoPropuesto.Olvidar();
                return;
            }

            // A value that is not a positive integer leaves no cap and keeps any proposed amount
            // unchanged.
            if (!int.TryParse(_lueCompra.EditValue.ToString(), out int id) || id <= 0)
                return;

            // Una rebaja de compra no se calcula desde el saldo ni desde una factura
            // con vencimiento: lo que se le debita al proveedor sale de la compra.
            // El importe se ingresa y queda guardado.
            if (EsRebaja)
                return;

            var dt = _lueCompra.Properties.DataSource as DataTable;
            if (dt != null)
            {
                // The id is an int parsed above, so the filter expression is only a number
                // comparison.
                var rows = dt.Select($"IdCompra = {id}");
                if (rows.Length > 0 && rows[0]["Pendiente"] != DBNull.Value)
                    _pendienteCompra = Convert.ToDecimal(rows[0]["Pendiente"]);
            }

            // decimal.MaxValue means "no balance known": no amount is proposed and the excess
            // check in BtnGuardar_Click is skipped.
            if (_pendienteCompra != decimal.MaxValue)
            {
                // Proposes the pending balance as the amount, keyed by the purchase id, e.g. "C15"
                // for purchase 15.
                _montoPropuesto.Proponer(_spnMonto, $"C{id}", _pendienteCompra);
            }
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            // Un clic repetido registraba el mismo movimiento dos veces.
            _btnGuardar.Enabled = false;

            // An empty editor counts as 0 and falls into the "greater than zero" check.
            var montoStr = _spnMonto.EditValue;
            var monto    = Convert.ToDecimal(montoStr ?? 0m);

            if (monto <= 0)
            {
                XtraMessageBox.Show("Ingrese un monto mayor a cero.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _spnMonto.Focus();
                // Every validation exit re-enables the button; a new return path that skips this
                // leaves the dialog unable to save.
                _btnGuardar.Enabled = true;
                return;
            }

            // Para pagos, validar que no exceda el pendiente de la compra seleccionada
            if (Concepto == "Pago" &&
                _pendienteCompra < decimal.MaxValue &&
                monto > _pendienteCompra)
            {
                XtraMessageBox.Show(
                    $"El monto ingresado ({monto:N2}) excede el saldo pendiente de la compra ({_pendienteCompra:N2}).\n\n" +
                    "Corrija el monto antes de continuar.",
                    "Monto excedido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _spnMonto.Focus();
                _btnGuardar.Enabled = true;
                return;
            }

            var ahora = HorarioSistema.Ahora();
            // A non-date value falls back to the current time rather than failing.
            var fecha = _dtFecha.EditValue is DateTime dt ? dt : ahora;

            // Como en la cobranza a clientes, un pago o un ajuste lleva su hora de
            // aquí mismo; lo que no lleva es día, y en una fecha a futuro se corrige.
            var validacionFecha = FechaMovimientoProveedor.Resolver(fecha, ahora);
            if (!validacionFecha.Valida)
            {
                XtraMessageBox.Show(
                    validacionFecha.Motivo,
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _dtFecha.Focus();
                _btnGuardar.Enabled = true;
                return;
            }

            if (Concepto == "Pago")
            {
                if (_lueFP.EditValue == null || _lueFP.EditValue == DBNull.Value)
                {
                    XtraMessageBox.Show(this, "Elija con qué forma se le pagó al proveedor.",
                        "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _lueFP.Focus();
                    _btnGuardar.Enabled = true;
                    return;
                }
            }

            // Compra seleccionada en el pago (opcional)
            if (Concepto == "Pago" &&
                _lueCompra.EditValue != null &&
                _lueCompra.EditValue != DBNull.Value &&
                int.TryParse(_lueCompra.EditValue.ToString(), out int idCompra) &&
                idCompra > 0)
            {
                // For a payment the purchase is optional; IdCompra stays null when none is chosen.
                IdCompra = idCompra;
            }

            // Una rebaja sin la compra a la que corresponde no se puede guardar:
            // de ahí salen los renglones y el IVA que la contabilidad tiene que
            // retirar, y sin eso el asiento no se puede armar.
            if (EsRebaja)
            {
                if (_lueCompra.EditValue == null ||
                    _lueCompra.EditValue == DBNull.Value ||
                    !int.TryParse(_lueCompra.EditValue.ToString(), out int idCompraRebaja) ||
                    idCompraRebaja <= 0)
                {
                    XtraMessageBox.Show(this,
                        "Elija la compra a la que corresponde: de sus renglones sale " +
                        "el IVA que deja de acreditarse, y sin ella la contabilidad no lo puede asentar.",
                        "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _lueCompra.Focus();
                    _btnGuardar.Enabled = true;
                    return;
                }

                // For a reduction the purchase is mandatory and always set before OK is returned.
                IdCompra = idCompraRebaja;
            }

            Monto       = monto;
            // The saved date is the one Resolver returns, not the raw editor value, so its
            // adjustments reach the caller.
            Fecha       = validacionFecha.Fecha;
            Referencia  = _txtReferencia.Text.Trim();
            Observaciones = _memoObs.Text.Trim();

            // Sin tasa elegida el movimiento se registra sin IVA, que es lo que
            // pasaba antes de que hubiera dónde decirlo. Una tasa que ya no esté
            // en el catálogo tampoco se acepta.
            TasaIva = LlevaIva && _cmbIva.SelectedIndex > 0 && _cmbIva.SelectedIndex <= _tasas.Count
                ? _tasas[_cmbIva.SelectedIndex - 1]
                : null;

            if (Concepto == "Pago" && _lueFP.EditValue != null && _lueFP.EditValue != DBNull.Value)
                IdFormaPago = Convert.ToInt32(_lueFP.EditValue);

            // Printing is only ever requested for Pago, since the checkbox is hidden for the other
            // concepts.
            ImprimirComprobante = Concepto == "Pago" && _chkComprobante.Checked;

            // Setting DialogResult to OK is how the caller knows the public properties hold
            // validated values; on Cancel they stay at their defaults.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        // ── Diseño ─────────────────────────────────────────────────────────

        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblTipo = new LabelControl();
            lblMonto = new LabelControl();
            _spnMonto = new SpinEdit();
            lblIva = new LabelControl();
            _cmbIva = new ComboBoxEdit();
            lblFecha = new LabelControl();
            _dtFecha = new DateEdit();
            lblFP = new LabelControl();
            _lueFP = new LookUpEdit();
            lblCompra = new LabelControl();
            _lueCompra = new LookUpEdit();
            lblReferencia = new LabelControl();
            _txtReferencia = new TextEdit();
            lblObs = new LabelControl();
            _memoObs = new MemoEdit();
            _chkComprobante = new CheckEdit();
            flpBotones = new FlowLayoutPanel();
            _btnCancelar = new SimpleButton();
            _btnGuardar = new SimpleButton();
            tlpCampos.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();

            // tlpCampos
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146f));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpCampos.Controls.Add(lblTipo, 0, 0);
            tlpCampos.Controls.Add(lblMonto, 0, 1);
            tlpCampos.Controls.Add(_spnMonto, 1, 1);
            tlpCampos.Controls.Add(lblIva, 0, 2);
            tlpCampos.Controls.Add(_cmbIva, 1, 2);
            tlpCampos.Controls.Add(lblFecha, 0, 3);
            tlpCampos.Controls.Add(_dtFecha, 1, 3);
            tlpCampos.Controls.Add(lblFP, 0, 4);
            tlpCampos.Controls.Add(_lueFP, 1, 4);
            tlpCampos.Controls.Add(lblCompra, 0, 5);
            tlpCampos.Controls.Add(_lueCompra, 1, 5);
            tlpCampos.Controls.Add(lblReferencia, 0, 6);
            tlpCampos.Controls.Add(_txtReferencia, 1, 6);
            tlpCampos.Controls.Add(lblObs, 0, 7);
            tlpCampos.Controls.Add(_memoObs, 1, 7);
            tlpCampos.Controls.Add(_chkComprobante, 1, 8);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new System.Drawing.Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(14, 14, 20, 0);
            tlpCampos.RowCount = 10;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpCampos.Size = new System.Drawing.Size(460, 316);
            tlpCampos.TabIndex = 0;

            // lblTipo
            tlpCampos.SetColumnSpan(lblTipo, 2);
            lblTipo.Location = new System.Drawing.Point(14, 14);
            lblTipo.Margin = new Padding(0);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 0;

            // lblMonto
            lblMonto.Location = new System.Drawing.Point(14, 47);
            lblMonto.Margin = new Padding(0, 3, 0, 0);
            lblMonto.Name = "lblMonto";
            lblMonto.TabIndex = 1;
            lblMonto.Text = "Monto ($):";

            // _spnMonto
            _spnMonto.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _spnMonto.EditValue = 0m;
            _spnMonto.Location = new System.Drawing.Point(160, 44);
            _spnMonto.Margin = new Padding(0);
            _spnMonto.Name = "_spnMonto";
            _spnMonto.Properties.DisplayFormat.FormatString = "N2";
            _spnMonto.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spnMonto.Properties.Mask.EditMask = "f2";
            _spnMonto.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            _spnMonto.Properties.MaxValue = 999999999m;
            _spnMonto.Properties.MinValue = 0.01m;
            _spnMonto.Size = new System.Drawing.Size(280, 22);
            _spnMonto.TabIndex = 2;

            // lblIva
            lblIva.Location = new System.Drawing.Point(14, 77);
            lblIva.Margin = new Padding(0, 3, 0, 0);
            lblIva.Name = "lblIva";
            lblIva.TabIndex = 14;
            lblIva.Text = "IVA incluido:";

            // _cmbIva
            _cmbIva.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _cmbIva.Location = new System.Drawing.Point(160, 74);
            _cmbIva.Margin = new Padding(0);
            _cmbIva.Name = "_cmbIva";
            _cmbIva.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cmbIva.Size = new System.Drawing.Size(280, 22);
            _cmbIva.TabIndex = 15;

            // lblFecha
            lblFecha.Location = new System.Drawing.Point(14, 107);
            lblFecha.Margin = new Padding(0, 3, 0, 0);
            lblFecha.Name = "lblFecha";
            lblFecha.TabIndex = 3;
            lblFecha.Text = "Fecha:";

            // _dtFecha
            _dtFecha.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _dtFecha.Location = new System.Drawing.Point(160, 104);
            _dtFecha.Margin = new Padding(0);
            _dtFecha.Name = "_dtFecha";
            _dtFecha.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dtFecha.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            _dtFecha.Size = new System.Drawing.Size(280, 22);
            _dtFecha.TabIndex = 4;

            // lblFP
            lblFP.Location = new System.Drawing.Point(14, 137);
            lblFP.Margin = new Padding(0, 3, 0, 0);
            lblFP.Name = "lblFP";
            lblFP.TabIndex = 5;
            lblFP.Text = "Forma de Pago:";

            // _lueFP
            _lueFP.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lueFP.Location = new System.Drawing.Point(160, 134);
            _lueFP.Margin = new Padding(0);
            _lueFP.Name = "_lueFP";
            _lueFP.Properties.DisplayMember = "Nombre";
            _lueFP.Properties.NullText = "-- Seleccionar --";
            _lueFP.Properties.ShowHeader = false;
            _lueFP.Properties.ValueMember = "IdFormaPago";
            _lueFP.Size = new System.Drawing.Size(280, 22);
            _lueFP.TabIndex = 6;

            // lblCompra
            lblCompra.Location = new System.Drawing.Point(14, 167);
            lblCompra.Margin = new Padding(0, 3, 0, 0);
            lblCompra.Name = "lblCompra";
            lblCompra.TabIndex = 7;
            lblCompra.Text = "Documento (opt.):";

            // _lueCompra
            _lueCompra.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lueCompra.Location = new System.Drawing.Point(160, 164);
            _lueCompra.Margin = new Padding(0);
            _lueCompra.Name = "_lueCompra";
            _lueCompra.Properties.Columns.AddRange(new LookUpColumnInfo[]
            {
                new LookUpColumnInfo("Folio", "Folio", 80),
                new LookUpColumnInfo("Fecha", "Fecha", 90),
                new LookUpColumnInfo("Pendiente", "Pendiente", 80)
            });
            _lueCompra.Properties.DisplayMember = "Folio";
            _lueCompra.Properties.NullText = "-- Sin especificar --";
            _lueCompra.Properties.ValueMember = "IdCompra";
            _lueCompra.Size = new System.Drawing.Size(280, 22);
            _lueCompra.TabIndex = 8;
            _lueCompra.EditValueChanged += LueCompra_Changed;

            // lblReferencia
            lblReferencia.Location = new System.Drawing.Point(14, 197);
            lblReferencia.Margin = new Padding(0, 3, 0, 0);
            lblReferencia.Name = "lblReferencia";
            lblReferencia.TabIndex = 9;
            lblReferencia.Text = "Referencia:";

            // _txtReferencia
            _txtReferencia.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtReferencia.Location = new System.Drawing.Point(160, 194);
            _txtReferencia.Margin = new Padding(0);
            _txtReferencia.Name = "_txtReferencia";
            _txtReferencia.Size = new System.Drawing.Size(280, 22);
            _txtReferencia.TabIndex = 10;

            // lblObs
            lblObs.Location = new System.Drawing.Point(14, 227);
            lblObs.Margin = new Padding(0, 3, 0, 0);
            lblObs.Name = "lblObs";
            lblObs.TabIndex = 11;
            lblObs.Text = "Observaciones:";

            // _memoObs
            _memoObs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _memoObs.Location = new System.Drawing.Point(160, 224);
            _memoObs.Margin = new Padding(0);
            _memoObs.Name = "_memoObs";
            _memoObs.Size = new System.Drawing.Size(280, 56);
            _memoObs.TabIndex = 12;

            // _chkComprobante
            _chkComprobante.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _chkComprobante.Location = new System.Drawing.Point(160, 290);
            _chkComprobante.Margin = new Padding(0);
            _chkComprobante.Name = "_chkComprobante";
            _chkComprobante.Size = new System.Drawing.Size(280, 20);
            _chkComprobante.TabIndex = 13;

            // flpBotones
            flpBotones.Controls.Add(_btnCancelar);
            flpBotones.Controls.Add(_btnGuardar);
            flpBotones.Dock = DockStyle.Bottom;
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(0, 316);
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(0, 8, 25, 0);
            flpBotones.Size = new System.Drawing.Size(460, 54);
            flpBotones.TabIndex = 1;
            flpBotones.WrapContents = false;

            // _btnCancelar
            _btnCancelar.Location = new System.Drawing.Point(330, 8);
            _btnCancelar.Margin = new Padding(5, 0, 5, 0);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(100, 30);
            _btnCancelar.TabIndex = 1;
            _btnCancelar.Text = "Cancelar";
            _btnCancelar.Click += BtnCancelar_Click;

            // _btnGuardar
            _btnGuardar.Appearance.ForeColor = System.Drawing.Color.White;
            _btnGuardar.Appearance.Options.UseBackColor = true;
            _btnGuardar.Appearance.Options.UseForeColor = true;
            _btnGuardar.Location = new System.Drawing.Point(220, 8);
            _btnGuardar.Margin = new Padding(5, 0, 5, 0);
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(100, 30);
            _btnGuardar.TabIndex = 0;
            _btnGuardar.Text = "Guardar";
            _btnGuardar.Click += BtnGuardar_Click;

            // FrmNuevoMovimientoProveedor
            AcceptButton = _btnGuardar;
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(460, 370);
            Controls.Add(tlpCampos);
            Controls.Add(flpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmNuevoMovimientoProveedor";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Movimiento de proveedor";
            Load += FrmNuevoMovimientoProveedor_Load;
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
