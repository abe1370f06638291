/*
 * Modal WinForms dialog that captures one sale line before it is added: quantity or amount,
 * optional input unit, auxiliary quantity, tare, price, VAT, IEPS and discount, with only the
 * requested fields shown and enabled. The constructor decides which optional editors exist, and
 * ConfigurarUi fills them and records the Enter order in _campos. While the cashier edits
 * Cantidad, a 250 ms timer, leaving the field, and a final call from BtnAceptar_Click all reach
 * RecalcularPrecioPorCantidad, which moves the proposed price to the quantity tier until the
 * cashier types a price. Changing the unit combo converts prices between units. BtnAceptar_Click
 * validates the fields, converts everything to base unit, fills the public properties and closes
 * with DialogResult.OK.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Captura de los datos de una línea antes de agregarla: cantidad (o monto), unidad, cantidad auxiliar, tara,
    /// precio, IVA, IEPS y descuento. Cuando el artículo define una <b>unidad de entrada</b> se ofrece una lista
    /// para capturar en ella; al confirmar, el resultado ya viene convertido a unidad base.
    /// Con <c>precioPorCantidad</c> el precio sigue los escalones de mayoreo <b>solo mientras el cajero no teclea
    /// un precio</b> (<c>PrecioCapturaPartida</c>).
    /// </summary>
    public sealed class FrmCantidadPrevia : XtraForm
    {
        /// <summary>
        /// Each optional editor below holds its designer control only when its field is shown and
        /// is null otherwise, so later null checks on these fields mean "field not shown".
        /// </summary>
        private readonly TextEdit _txtAuxiliar;
        private readonly TextEdit _txtTara;
        private readonly TextEdit _txtPrecio;
        private readonly TextEdit _txtIva;
        private readonly TextEdit _txtIeps;
        private readonly TextEdit _txtDescuento;
        private readonly TextEdit _txtMonto;
        /// <summary>
        /// These flags and _cantidadInicial keep the constructor arguments for ConfigurarUi, the
        /// Shown handler and BtnAceptar_Click.
        /// </summary>
        private readonly bool _mostrarPrecio;
        private readonly bool _mostrarMonto;
        private readonly bool _precioEditable;
        private readonly bool _cantidadEditable;
        private readonly decimal _cantidadInicial;
        /// <summary>
        /// Maps a base-unit quantity to its tier price. When it is null, no timer or Cantidad
        /// handlers are wired and the price never follows the quantity.
        /// </summary>
        private readonly System.Func<decimal, decimal> _precioPorCantidad;
        /// <summary>
        /// Price the form last proposed, in the unit currently selected. The cashier's text is
        /// compared against it to decide whether a price was typed.
        /// </summary>
        private decimal _precioPropuesto;
        /// <summary>
        /// Once true, tier recalculation and the Cantidad timer stop touching the price field.
        /// </summary>
        private bool _precioTecleado;
        /// <summary>
        /// Debounce timer. It exists only when tiers apply, and it is stopped, disposed and nulled
        /// on FormClosed.
        /// </summary>
        private System.Windows.Forms.Timer? _relojPrecio;
        /// <summary>
        /// Base quantity the current proposal was computed for. It starts at the opening quantity,
        /// so leaving Cantidad unchanged does not re-tier the price passed in.
        /// </summary>
        private decimal _basePreciada;
        /// <summary>Último campo editable en recibir foco: con él, el cronómetro y lo que el campo ya traía
        /// se filtra un Enter prematuro.</summary>
        private TextEdit? _campoEnfocado;
        /// <summary>
        /// TickCount64 milliseconds at the moment _campoEnfocado was marked. It is set only from
        /// the Shown handler and from Enter navigation, not by Tab or mouse focus.
        /// </summary>
        private long _enfocadoEn = -1;
        /// <summary>
        /// Field text at the moment of marking. Campo_KeyDown compares it with the current text to
        /// tell whether anything was typed since.
        /// </summary>
        private string _textoAlEnfocar = string.Empty;
        /// <summary>
        /// Opening quantity as it was formatted into txtCantidad. ValorAceptado compares the field
        /// text with it.
        /// </summary>
        private string _textoCantidadInicial = string.Empty;

        // El editor de unidad va junto a Cantidad: representa la cantidad.
        private readonly ComboBoxEdit _cboUnidad;
        /// <summary>
        /// Stays 1 unless the unit combo is offered, in which case it is the value SanearFactor
        /// returns.
        /// </summary>
        private readonly decimal _factorEntrada = 1m;
        /// <summary>
        /// Decimals passed to ResolverPrecioManual: 4 when the unit price is a cost, otherwise 2.
        /// </summary>
        private readonly int _decimalesUnitario = 2;
        /// <summary>
        /// True while combo index 1 (the input unit) is selected. It drives every unit conversion.
        /// </summary>
        private bool _esEntrada;
        /// <summary>
        /// Enter navigation order, built in the order PrepararCampo is called and the combo is
        /// added. Disabled and hidden editors are never added.
        /// </summary>
        private readonly System.Collections.Generic.List<TextEdit> _campos = new();

        /// <summary>Cantidad capturada expresada en unidad base (ya convertida si el usuario eligió unidad de entrada).</summary>
        public decimal Cantidad { get; private set; }
        /// <summary>
        /// Raw parse of the auxiliary field, with no clamping. It is 0 when the field is hidden or
        /// its text does not parse.
        /// </summary>
        public decimal CantidadAuxiliar { get; private set; }
        /// <summary>
        /// Clamped at 0. It is 0 when the tare field is hidden.
        /// </summary>
        public decimal Tara { get; private set; }
        /// <summary>
        /// Price per base unit, as ResolverPrecioManual returns it for the accepted price and
        /// selected unit.
        /// </summary>
        public decimal PrecioUnitario { get; private set; }
        /// <summary>IVA % capturado; -1 si no se mostró el campo IVA.</summary>
        public decimal IvaPct { get; private set; } = -1m;
        /// <summary>IEPS % capturado; -1 si no se mostró el campo IEPS.</summary>
        public decimal IepsPct { get; private set; } = -1m;
        /// <summary>
        /// El precio aceptado quedó distinto al propuesto: lo tecleó el cajero y se respeta en toda la partida.
        /// </summary>
        public bool PrecioFueEditado { get; private set; }
        /// <summary>
        /// Clamped to 0..100. Unlike IVA and IEPS, it is 0 rather than -1 when the field is hidden.
        /// </summary>
        public decimal DescuentoPct { get; private set; }
        /// <summary>Monto capturado en pesos (0 si el usuario optó por la cantidad).</summary>
        public decimal Monto { get; private set; }

        /// <summary>
        /// La captura se hizo en unidad de entrada.
        /// </summary>
        public bool EsUnidadEntrada { get; private set; }

        /// <summary>Piezas base por unidad de entrada; 1 cuando se captura en unidad de salida.</summary>
        public decimal FactorUnidad { get; private set; } = 1m;

        /// <summary>
        /// Every argument is optional. The mostrar* flags choose which rows appear, and the *Actual
        /// values seed them. Nothing is read back until BtnAceptar_Click sets DialogResult.OK.
        /// </summary>
        public FrmCantidadPrevia(decimal cantidadActual = 1m, bool cantidadEditable = true,
            bool mostrarAuxiliar = false, string unidadAuxiliar = "", bool mostrarTara = false,
            decimal taraDefault = 0m, decimal precioActual = 0m, bool mostrarPrecio = false,
            bool precioEditable = false, bool mostrarIva = false, decimal ivaActual = 0m,
            bool mostrarIeps = false, decimal iepsActual = 0m, bool mostrarDescuento = false,
            bool mostrarMonto = false, string articulo = "",
            System.Func<decimal, decimal>? precioPorCantidad = null, decimal factorEntrada = 1m,
            string unidadSalida = "", string unidadEntrada = "", bool unitarioEsCosto = false)
        {
            InitializeComponent();

            // La unidad solo se ofrece con cantidad editable, sin captura de monto y cuando el artículo define
            // una unidad de entrada válida.
            bool ofrecerUnidad = cantidadEditable && !mostrarMonto
                && IxriZo.Core.Articulos.UnidadEntradaCalculo.HayEntrada(factorEntrada, unidadEntrada);
            // Without the unit offer, the factor stays 1 and conversions act as identity in the
            // output unit.
            if (ofrecerUnidad)
            {
                _factorEntrada = IxriZo.Core.Articulos.UnidadEntradaCalculo.SanearFactor(factorEntrada);
                _decimalesUnitario = unitarioEsCosto ? 4 : 2;
            }

            _mostrarPrecio = mostrarPrecio;
            _mostrarMonto = mostrarMonto;
            _precioEditable = precioEditable;
            _cantidadEditable = cantidadEditable;
            _cantidadInicial = cantidadActual;
            _precioPorCantidad = precioPorCantidad;
            _precioPropuesto = precioActual;
            // Seeding with the opening quantity makes RecalcularPrecioPorCantidad skip until the
            // base quantity actually changes.
            _basePreciada = cantidadActual;
            // null! leaves the field null at run time. The combo is still created by
            // InitializeComponent and is only hidden by ConfigurarUi.
            _cboUnidad = ofrecerUnidad ? cboUnidad : null!;
            _txtMonto = mostrarMonto ? txtMonto : null!;
            _txtAuxiliar = mostrarAuxiliar ? txtAuxiliar : null!;
            _txtTara = mostrarTara ? txtTara : null!;
            _txtPrecio = mostrarPrecio ? txtPrecio : null!;
            _txtIva = mostrarIva ? txtIva : null!;
            _txtIeps = mostrarIeps ? txtIeps : null!;
            _txtDescuento = mostrarDescuento ? txtDescuento : null!;

            ConfigurarUi(
                articulo: articulo,
                ofrecerUnidad: ofrecerUnidad,
                unidadSalida: unidadSalida,
                unidadEntrada: unidadEntrada,
                unidadAuxiliar: unidadAuxiliar,
                taraDefault: taraDefault,
                precioActual: precioActual,
                ivaActual: ivaActual,
                iepsActual: iepsActual);
        }

        /// <summary>
        /// Starts the premature-Enter window for a field: which field, when, and what text it
        /// already held.
        /// </summary>
        private void MarcarEnfocado(TextEdit campo)
        {
            _campoEnfocado = campo;
            _enfocadoEn = System.Environment.TickCount64;
            _textoAlEnfocar = campo.Text;
        }

        private void ConfigurarUi(
            string articulo,
            bool ofrecerUnidad,
            string unidadSalida,
            string unidadEntrada,
            string unidadAuxiliar,
            decimal taraDefault,
            decimal precioActual,
            decimal ivaActual,
            decimal iepsActual)
        {
            // Arriba de todo, el nombre del artículo al que va la captura: "Cantidad" solo no decía a cuál.
            bool mostrarArticulo = !string.IsNullOrWhiteSpace(articulo);
            lblArticulo.Visible = mostrarArticulo;
            if (mostrarArticulo) lblArticulo.Text = articulo.Trim();

            // Read-only quantities keep three decimals and editable ones two. For example, 2.3456
            // shows as "2.35" when editable and "2.346" when read-only.
            _textoCantidadInicial = _cantidadInicial.ToString(_cantidadEditable ? "0.##" : "0.###");

            // Con la unidad ofrecida el número está en la unidad elegida en la lista; sin ella, en la de salida.
            lblCantidad.Text = ofrecerUnidad ? "Cantidad:" : "Cantidad de salida:";
            // Called first, so an editable Cantidad heads _campos and the Enter order.
            PrepararCampo(txtCantidad, _textoCantidadInicial, _cantidadEditable);

            // La unidad va junto a Cantidad y por encima de Precio, que se calcula a partir de ella.
            Mostrar(lblUnidad, cboUnidad, _cboUnidad != null);
            // Items are added as output then input, so SelectedIndex 1 means the input unit.
            // Setting index 0 fires CboUnidad_SelectedIndexChanged, which returns early because
            // _esEntrada is already false.
            if (_cboUnidad != null)
            {
                // A blank output-unit name falls back to a generic label, so the combo never shows
                // an empty first item.
                string salida = string.IsNullOrWhiteSpace(unidadSalida) ? "Unidad de salida" : unidadSalida.Trim();
                _cboUnidad.Properties.Items.AddRange(new object[] { salida, unidadEntrada.Trim() });
                _cboUnidad.SelectedIndex = 0;
                _campos.Add(_cboUnidad);
            }

            // Monto: se puede capturar en vez de Cantidad (vender $20 de arroz). Si se deja en 0, usa Cantidad.
            Mostrar(lblMonto, txtMonto, _txtMonto != null);
            // Tab order puts Monto before Cantidad, but Enter follows _campos, where Cantidad
            // comes first. Enter from Monto therefore moves on to the fields after it.
            if (_txtMonto != null)
            {
                PrepararCampo(_txtMonto, "", true);
                _txtMonto.TabIndex = 0;
                txtCantidad.TabIndex = 1;
            }

            Mostrar(lblAuxiliar, txtAuxiliar, _txtAuxiliar != null);
            if (_txtAuxiliar != null)
            {
                // A blank auxiliary unit name shows as "auxiliar" in the label.
                string unidad = string.IsNullOrWhiteSpace(unidadAuxiliar) ? "auxiliar" : unidadAuxiliar.Trim();
                lblAuxiliar.Text = $"Cantidad ({unidad}):";
                PrepararCampo(_txtAuxiliar, "1", true);
            }

            Mostrar(lblTara, txtTara, _txtTara != null);
            if (_txtTara != null)
            {
                PrepararCampo(_txtTara, taraDefault.ToString("0.###"), true);
            }

            Mostrar(lblPrecio, txtPrecio, _txtPrecio != null);
            if (_txtPrecio != null)
            {
                // A non-editable price is disabled and read-only, so it stays out of _campos and
                // its value comes from _precioPropuesto on accept.
                PrepararCampo(_txtPrecio, precioActual.ToString("0.##"), _precioEditable);
                // Con escalones propios el precio acompaña a lo que el cajero acaba de capturar: el recálculo
                // se difiere 250 ms tras el último tecleo y un Leave lo deja listo al salir de Cantidad.
                // Todos los caminos pasan por RecalcularPrecioPorCantidad, que ignora los precios que el cajero tecleó.
                if (_precioPorCantidad != null && _cantidadEditable)
                {
                    // The typed-price detector is wired only when the cashier can edit the price.
                    // Otherwise _precioTecleado stays false for the life of the form.
                    if (_precioEditable)
                        _txtPrecio.EditValueChanged += TxtPrecio_EditValueChanged;
                    txtCantidad.Leave += TxtCantidad_Leave;
                    _relojPrecio = new System.Windows.Forms.Timer { Interval = 250 };
                    _relojPrecio.Tick += RelojPrecio_Tick;
                    txtCantidad.EditValueChanged += TxtCantidad_EditValueChanged;
                    // Stops and disposes the timer on close. Setting it to null makes later
                    // Cantidad changes return early in their handler.
                    FormClosed += (_, _) =>
                    {
                        _relojPrecio?.Stop();
                        _relojPrecio?.Dispose();
                        _relojPrecio = null;
                    };
                }
            }

            Mostrar(lblIva, txtIva, _txtIva != null);
            if (_txtIva != null)
            {
                PrepararCampo(_txtIva, ivaActual.ToString("0.##"), true);
            }

            Mostrar(lblIeps, txtIeps, _txtIeps != null);
            if (_txtIeps != null)
            {
                PrepararCampo(_txtIeps, iepsActual.ToString("0.##"), true);
            }

            Mostrar(lblDescuento, txtDescuento, _txtDescuento != null);
            if (_txtDescuento != null)
            {
                PrepararCampo(_txtDescuento, "0", true);
            }

            // Los botones se quedan con al menos 48 px de alto. El ancho se queda el del diseño.
            foreach (var boton in new[] { btnAceptar, btnCancelar })
                if (boton.Height < 48)
                    boton.Height = 48;
        }

        /// <summary>
        /// Hides or shows a label together with its editor. A hidden editor is also never passed to
        /// PrepararCampo, so it never enters _campos.
        /// </summary>
        private static void Mostrar(Control rotulo, Control campo, bool visible)
        {
            rotulo.Visible = visible;
            campo.Visible = visible;
        }

        /// <summary>
        /// Sets the starting text. A disabled field is also made read-only and left out of _campos,
        /// so Enter navigation skips it and RechazarCodigoDeBarras ignores it.
        /// </summary>
        private void PrepararCampo(TextEdit txt, string valor, bool habilitado)
        {
            txt.Text = valor;
            txt.Enabled = habilitado;
            if (!habilitado)
            {
                txt.Properties.ReadOnly = true;
            }
            if (habilitado)
            {
                _campos.Add(txt);
            }
        }

        /// <summary>
        /// Marca el precio como tecleado cuando difiere del propuesto: mientras lo esté, el campo deja de seguir
        /// los escalones de mayoreo de la cantidad.
        /// </summary>
        private void TxtPrecio_EditValueChanged(object? sender, EventArgs e)
        {
            // Text that does not parse leaves _precioTecleado unchanged. This handler also fires
            // when code writes the price field, so that code sets _precioPropuesto first.
            if (_txtPrecio != null && decimal.TryParse(_txtPrecio.Text, out var precioActual))
                _precioTecleado = IxriZo.Core.Ventas.PrecioCapturaPartida.FueTecleado(_precioPropuesto, precioActual);
        }

        /// <summary>
        /// Leaving Cantidad applies the tier at once instead of waiting for the timer.
        /// </summary>
        private void TxtCantidad_Leave(object? sender, EventArgs e) => RecalcularPrecioPorCantidad();

        /// <summary>
        /// Espera a que el cajero deje de teclear y solo entonces corta en el escalón que quedó.
        /// El recálculo también detiene el tiempo diferido, para no recalcular dos veces.
        /// </summary>
        private void TxtCantidad_EditValueChanged(object? sender, EventArgs e)
        {
            // Each change restarts the 250 ms wait. For example, typing "1" then "2" within 250 ms
            // yields a single recalculation for 12.
            if (_relojPrecio == null || _precioTecleado) return;
            _relojPrecio.Stop();
            _relojPrecio.Start();
        }

        private void RelojPrecio_Tick(object? sender, EventArgs e)
        {
            _relojPrecio?.Stop();
            RecalcularPrecioPorCantidad();
        }

        /// <summary>
        /// Monto gets first focus when shown, since it takes priority over Cantidad on accept.
        /// </summary>
        private void FrmCantidadPrevia_Shown(object? sender, EventArgs e)
        {
            var inicial = _mostrarMonto && _txtMonto != null ? _txtMonto : txtCantidad;
            // Foco diferido un ciclo de mensajes. Con SelectAll el primer dígito reemplaza en vez de
            // sumarse al final.
            BeginInvoke(new Action(() =>
            {
                ActiveControl = inicial;
                inicial.Focus();
                inicial.SelectAll();
                // Marks the first field, so an Enter that arrives right after the dialog opens
                // goes through the premature-Enter filter.
                MarcarEnfocado(inicial);
            }));
        }

        /// <summary>
        /// Lleva el precio al escalón de mayoreo de la cantidad capturada mientras el cajero no haya tecleado
        /// un precio. Se invoca cuando cambia la cantidad y, por respaldo, justo antes de aceptar.
        /// </summary>
        private void RecalcularPrecioPorCantidad()
        {
            // Stopping first means a pending tick cannot run the same recalculation a second time.
            _relojPrecio?.Stop();
            if (_precioPorCantidad == null || _txtPrecio == null || _precioTecleado) return;

            // La cantidad del campo se convierte a unidad base antes de buscar el escalón.
            if (!decimal.TryParse(txtCantidad.Text, out var cantidad) || cantidad <= 0m) return;
            try
            {
                var base_ = IxriZo.Core.Articulos.UnidadEntradaCalculo.ACantidadBase(cantidad, _factorEntrada, _esEntrada);
                // An unchanged base quantity means the current proposal already matches it, so the
                // tier lookup is skipped.
                if (base_ == _basePreciada) return;
                _basePreciada = base_;

                // El escalón se busca sobre la cantidad base y su precio se expresa en la unidad capturada.
                decimal precioMayoreo = _precioPorCantidad(base_);
                // A tier price of 0 or less is passed as 0 rather than converted.
                // AlCambiarCantidad then decides the new proposal.
                decimal escalonPorPieza = precioMayoreo > 0m
                    ? IxriZo.Core.Articulos.UnidadEntradaCalculo.PrecioDeUnidad(precioMayoreo, _factorEntrada, _esEntrada)
                    : 0m;
                var nuevo = IxriZo.Core.Ventas.PrecioCapturaPartida.AlCambiarCantidad(_precioPropuesto, _precioTecleado, escalonPorPieza);
                // Changes of 0.0001 or less are ignored, so formatting noise does not rewrite the
                // field.
                if (Math.Abs(nuevo - _precioPropuesto) <= 0.0001m) return;
                // The proposal is updated before the text, so TxtPrecio_EditValueChanged compares
                // the new text against the new proposal.
                _precioPropuesto = nuevo;
                _txtPrecio.Text = nuevo.ToString("0.##");
            }
            catch (Exception ex)
            {
                // Any failure in conversion or tier lookup is logged at debug level, and the price
                // keeps its previous value.
                Helpers.AppLogger.Debug($"[FrmCantidadPrevia] RecalcularPrecioPorCantidad: {ex.Message}");
            }
        }

        /// <summary>
        /// Al cambiar la unidad, convierte a la nueva el precio propuesto y, si lo hay, el precio tecleado.
        /// </summary>
        private void CboUnidad_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_cboUnidad == null) return;

            // Index 1 is the input unit, as set up in ConfigurarUi.
            bool nuevaEsEntrada = _cboUnidad.SelectedIndex == 1;
            if (nuevaEsEntrada == _esEntrada) return;
            bool previaEsEntrada = _esEntrada;

            // Converts a price in the previous unit to base, using ResolverPrecioManual with
            // quantity 1 and the previous unit flag.
            decimal PorPieza(decimal enUnidad)
                => IxriZo.Core.Articulos.UnidadEntradaCalculo.ResolverPrecioManual(1m, previaEsEntrada, _factorEntrada, enUnidad, _decimalesUnitario).PrecioBase;

            // Expresses a base price in the newly chosen unit.
            decimal EnNueva(decimal porPieza)
                => IxriZo.Core.Articulos.UnidadEntradaCalculo.PrecioDeUnidad(porPieza, _factorEntrada, nuevaEsEntrada);

            // The flag changes before the try block, so it follows the combo even if a conversion
            // throws.
            _esEntrada = nuevaEsEntrada;
            try
            {
                // Sin precio tecleado se toma el escalón de la cantidad real en la nueva unidad, si lo hay.
                decimal precio = PorPieza(_precioPropuesto);
                // The tier for the quantity re-read in the new unit replaces the converted
                // proposal only when it is above 0.
                if (!_precioTecleado && _precioPorCantidad != null
                    && decimal.TryParse(txtCantidad.Text, out var cantidad) && cantidad > 0m)
                {
                    var base_ = IxriZo.Core.Articulos.UnidadEntradaCalculo.ACantidadBase(cantidad, _factorEntrada, nuevaEsEntrada);
                    decimal escalon = _precioPorCantidad(base_);
                    if (escalon > 0m)
                        precio = escalon;
                    // Recording the base here stops the next RecalcularPrecioPorCantidad from
                    // repeating the same lookup.
                    _basePreciada = base_;
                }
                decimal soloPrecio = 0m;
                bool precioFueTecleado = _precioTecleado && _txtPrecio != null
                    && decimal.TryParse(_txtPrecio.Text, out soloPrecio);
                // The proposal is set before the text is written, so the price handler judges the
                // new text against it.
                _precioPropuesto = EnNueva(precio);
                if (_txtPrecio != null)
                {
                    // A typed price is converted through base into the new unit. Otherwise the
                    // field shows the new proposal.
                    _txtPrecio.Text = (precioFueTecleado ? EnNueva(PorPieza(soloPrecio)) : _precioPropuesto).ToString("0.##");
                }
                // Writing the converted price triggers TxtPrecio_EditValueChanged, which may clear
                // _precioTecleado if the value matches the proposal. This line restores the flag.
                if (precioFueTecleado) _precioTecleado = true;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[FrmCantidadPrevia] CboUnidad: {ex.Message}");
            }
        }

        /// <summary>
        /// Enter en un campo avanza al siguiente y en el último acepta. Enter sobre la lista de unidad abierta
        /// queda nativo, para confirmar la opción.
        /// </summary>
        private void Campo_KeyDown(object? sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode != System.Windows.Forms.Keys.Enter)
                return;
            // Returning without Handled lets the open list consume Enter to confirm the
            // highlighted option.
            if (sender is ComboBoxEdit cb && cb.IsPopupOpen)
                return;

            // Handled and SuppressKeyPress stop the Enter from reaching the editor or the form.
            e.Handled = true;
            e.SuppressKeyPress = true;

            // Un Enter que llega apenas enfocado el campo y sin tecleo propio se ignora.
            if (sender is TextEdit campoEnter && campoEnter == _campoEnfocado
                && IxriZo.Core.Ventas.EnterPrematuro.SeIgnora(
                    System.Environment.TickCount64 - _enfocadoEn,
                    IxriZo.Core.Ventas.EnterPrematuro.SeTecleoAlgo(_textoAlEnfocar, campoEnter.Text)))
                return;

            // Un valor con aspecto de código de barras no avanza ni acepta (`PareceCodigoDeBarras` decide).
            if (sender is TextEdit campoValor && sender is not ComboBoxEdit && RechazarCodigoDeBarras(campoValor))
                return;

            // Both TextEdits and the unit combo are looked up in _campos. A sender not found
            // there, or the last field, triggers accept.
            var idx = sender is TextEdit txt ? _campos.IndexOf(txt) : -1;
            if (idx >= 0 && idx < _campos.Count - 1)
            {
                // For example, with an editable Cantidad, Precio and Descuento shown, Enter moves
                // from Cantidad to Precio, then to Descuento, then accepts.
                var siguiente = _campos[idx + 1];
                siguiente.Focus();
                siguiente.SelectAll();
                // El foco se mueve por aquí: se marca el campo para el filtro de Enter prematuro.
                MarcarEnfocado(siguiente);
            }
            else
            {
                BtnAceptar_Click(btnAceptar, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Lee un porcentaje y lo acota a [min, max]; si el campo falta o no es número, devuelve fallback.
        /// </summary>
        private static decimal ParsePct(TextEdit txt, decimal min = 0m, decimal max = 100m, decimal fallback = 0m)
        {
            // Examples: "150" gives 100, "-5" gives 0, and "abc" gives the fallback. Parsing uses
            // the current culture.
            if (txt == null) return fallback;
            if (!decimal.TryParse(txt.Text, out var v)) return fallback;
            if (v < min) v = min;
            if (v > max) v = max;
            return v;
        }

        /// <summary>
        /// Bloquea aceptar si el campo trae el rastro de un código de barras (ver <see cref="Campo_KeyDown"/>).
        /// </summary>
        private bool RechazarCodigoDeBarras(TextEdit campo)
        {
            // Disabled and read-only fields are never blocked, so a fixed quantity cannot stop
            // accept.
            if (!campo.Enabled || campo.Properties.ReadOnly
                || !IxriZo.Core.Ventas.CapturaPartidaFranja.PareceCodigoDeBarras(campo.Text))
            {
                return false;
            }

            XtraMessageBox.Show(this,
                IxriZo.Core.Ventas.CapturaPartidaFranja.MotivoCodigoDeBarras(campo.Text),
                "Captura de partida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Focus returns to the offending field with its text selected, so the next keystroke
            // replaces it.
            campo.Focus();
            campo.SelectAll();
            return true;
        }

        /// <summary>
        /// Valida lo capturado, lo convierte a unidad base y cierra la ventana con OK.
        /// </summary>
        private void BtnAceptar_Click(object? sender, EventArgs e)
        {
            // Applies any quantity change still waiting on the timer before the price is read.
            if (_relojPrecio != null) RecalcularPrecioPorCantidad();

            // Ningún campo puede traer el rastro de un código de barras, llegue uno aquí por Enter, Tab o el mouse.
            foreach (var campo in new[] { txtCantidad, _txtMonto, _txtAuxiliar, _txtTara, _txtPrecio, _txtIva, _txtIeps, _txtDescuento })
            {
                if (campo != null && RechazarCodigoDeBarras(campo)) return;
            }

            // Monto tiene prioridad: si el usuario capturó monto, la cantidad se calcula aquí.
            // Nunca aceptar negativo aquí: todas las llamadas son "+= Cantidad".
            var valorMonto = 0m;
            // Monto text that does not parse counts as 0, which means "use Cantidad".
            if (_txtMonto != null) decimal.TryParse(_txtMonto.Text, out valorMonto);
            if (valorMonto < 0m) valorMonto = 0m;
            decimal cantidad;
            // For example, Monto "20" accepts with cantidad 0 and Monto 20.
            if (_mostrarMonto && valorMonto > 0m)
            {
                cantidad = 0m;
            }
            else
            {
                if (!_cantidadEditable)
                {
                    cantidad = _cantidadInicial;
                }
                else
                {
                    // Zero is accepted. Only text that does not parse and negative values are
                    // rejected.
                    if (!decimal.TryParse(txtCantidad.Text, out cantidad) || cantidad < 0m)
                    {
                        XtraMessageBox.Show("Capture una cantidad de salida válida (o un Monto).", "Captura",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtCantidad.Focus();
                        txtCantidad.SelectAll();
                        return;
                    }
                    // `ValorAceptado` decide qué valor vale frente al texto inicial del campo.
                    cantidad = IxriZo.Core.Ventas.PrecioCapturaPartida.ValorAceptado(_cantidadInicial, _textoCantidadInicial, txtCantidad.Text, cantidad);
                }
            }

            // Precio manual: solo cuando el campo se mostró editable.
            decimal precioPropuesto = _precioPropuesto;
            if (_mostrarPrecio && _precioEditable)
            {
                // An editable price must parse and be above 0. A non-editable price is taken from
                // _precioPropuesto without this check.
                if (_txtPrecio == null || !decimal.TryParse(_txtPrecio.Text, out precioPropuesto) || precioPropuesto <= 0m)
                {
                    XtraMessageBox.Show("Capture un precio válido mayor a 0.", "Captura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _txtPrecio?.Focus();
                    _txtPrecio?.SelectAll();
                    return;
                }
                // Misma decisión que para la cantidad, frente al precio propuesto.
                precioPropuesto = IxriZo.Core.Ventas.PrecioCapturaPartida.ValorAceptado(
                    _precioPropuesto, _precioPropuesto.ToString("0.##"), _txtPrecio.Text, precioPropuesto);
            }

            decimal auxiliar = 0m;
            // Text that does not parse leaves auxiliar at 0, because TryParse writes 0 on failure.
            if (_txtAuxiliar != null) decimal.TryParse(_txtAuxiliar.Text, out auxiliar);
            decimal tara = 0m;
            if (_txtTara != null)
            {
                decimal.TryParse(_txtTara.Text, out tara);
                if (tara < 0m) tara = 0m;
            }
            // Cantidad y precio se convierten a unidad base.
            var linea = IxriZo.Core.Articulos.UnidadEntradaCalculo.ResolverPrecioManual(
                cantidad, _esEntrada, _factorEntrada, precioPropuesto, _decimalesUnitario);

            Cantidad = linea.CantidadBase;
            CantidadAuxiliar = auxiliar;
            Tara = tara;
            PrecioUnitario = linea.PrecioBase;
            EsUnidadEntrada = linea.EsEntrada;
            // FactorUnidad reports the factor only when the line was captured in the input unit.
            FactorUnidad = linea.EsEntrada ? linea.Factor : 1m;

            // Compares the accepted price with the last proposal. A price that is hidden or
            // read-only never counts as edited.
            PrecioFueEditado = _mostrarPrecio && _precioEditable
                && IxriZo.Core.Ventas.PrecioCapturaPartida.FueTecleado(_precioPropuesto, precioPropuesto);

            // -1 tells the caller the field was hidden, while 0 means a real 0% was captured.
            IvaPct = _txtIva != null
                ? ParsePct(_txtIva, min: 0m, max: 100m, fallback: 0m)
                : -1m;
            IepsPct = _txtIeps != null
                ? ParsePct(_txtIeps, min: 0m, max: 100m, fallback: 0m)
                : -1m;
            // ParsePct returns its fallback of 0 when the discount field is null.
            DescuentoPct = ParsePct(_txtDescuento, min: 0m, max: 100m, fallback: 0m);

            Monto = valorMonto;

            // Only this path closes with OK. Cancelar and Escape close with Cancel, which leaves
            // the defaults.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private System.ComponentModel.IContainer? components = null;
        private System.Windows.Forms.TableLayoutPanel tlpCampos;
        private LabelControl lblArticulo;
        /// <summary>
        /// The designer controls below always exist. Hidden ones keep their designer text, and the
        /// underscore fields decide which are used.
        /// </summary>
        private LabelControl lblCantidad;
        private TextEdit txtCantidad;
        private LabelControl lblUnidad;
        private ComboBoxEdit cboUnidad;
        private LabelControl lblMonto;
        private TextEdit txtMonto;
        private LabelControl lblAuxiliar;
        private TextEdit txtAuxiliar;
        private LabelControl lblTara;
        private TextEdit txtTara;
        private LabelControl lblPrecio;
        private TextEdit txtPrecio;
        private LabelControl lblIva;
        private TextEdit txtIva;
        private LabelControl lblIeps;
        private TextEdit txtIeps;
        private LabelControl lblDescuento;
        private TextEdit txtDescuento;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAceptar;

        /// <summary>
        /// Disposes the designer container. The price timer is disposed separately in the
        /// FormClosed handler.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every row of the 11-row, two-column table, even the rows ConfigurarUi later
        /// hides. It wires each editor's KeyDown to Campo_KeyDown and sets Cancelar as the
        /// CancelButton with DialogResult Cancel. Aceptar closes only through BtnAceptar_Click.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new System.Windows.Forms.TableLayoutPanel();
            lblArticulo = new LabelControl();
            lblCantidad = new LabelControl();
            txtCantidad = new TextEdit();
            lblUnidad = new LabelControl();
            cboUnidad = new ComboBoxEdit();
            lblMonto = new LabelControl();
            txtMonto = new TextEdit();
            lblAuxiliar = new LabelControl();
            txtAuxiliar = new TextEdit();
            lblTara = new LabelControl();
            txtTara = new TextEdit();
            lblPrecio = new LabelControl();
            txtPrecio = new TextEdit();
            lblIva = new LabelControl();
            txtIva = new TextEdit();
            lblIeps = new LabelControl();
            txtIeps = new TextEdit();
            lblDescuento = new LabelControl();
            txtDescuento = new TextEdit();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtCantidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cboUnidad.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtMonto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtAuxiliar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtTara.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtPrecio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtIva.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtIeps.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuento.Properties).BeginInit();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpCampos
            // 
            tlpCampos.AutoSize = true;
            tlpCampos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 136F));
            tlpCampos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 158F));
            tlpCampos.Controls.Add(lblArticulo, 0, 0);
            tlpCampos.SetColumnSpan(lblArticulo, 2);
            tlpCampos.Controls.Add(lblCantidad, 0, 1);
            tlpCampos.Controls.Add(txtCantidad, 1, 1);
            tlpCampos.Controls.Add(lblUnidad, 0, 2);
            tlpCampos.Controls.Add(cboUnidad, 1, 2);
            tlpCampos.Controls.Add(lblMonto, 0, 3);
            tlpCampos.Controls.Add(txtMonto, 1, 3);
            tlpCampos.Controls.Add(lblAuxiliar, 0, 4);
            tlpCampos.Controls.Add(txtAuxiliar, 1, 4);
            tlpCampos.Controls.Add(lblTara, 0, 5);
            tlpCampos.Controls.Add(txtTara, 1, 5);
            tlpCampos.Controls.Add(lblPrecio, 0, 6);
            tlpCampos.Controls.Add(txtPrecio, 1, 6);
            tlpCampos.Controls.Add(lblIva, 0, 7);
            tlpCampos.Controls.Add(txtIva, 1, 7);
            tlpCampos.Controls.Add(lblIeps, 0, 8);
            tlpCampos.Controls.Add(txtIeps, 1, 8);
            tlpCampos.Controls.Add(lblDescuento, 0, 9);
            tlpCampos.Controls.Add(txtDescuento, 1, 9);
            tlpCampos.Controls.Add(flpBotones, 0, 10);
            tlpCampos.SetColumnSpan(flpBotones, 2);
            tlpCampos.Location = new System.Drawing.Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new System.Windows.Forms.Padding(13, 15, 13, 10);
            tlpCampos.RowCount = 11;
            for (int fila = 0; fila < 11; fila++)
                tlpCampos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCampos.Size = new System.Drawing.Size(320, 446);
            tlpCampos.TabIndex = 0;
            // 
            // lblArticulo
            // 
            lblArticulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblArticulo.Appearance.Options.UseFont = true;
            lblArticulo.Appearance.Options.UseTextOptions = true;
            lblArticulo.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
            lblArticulo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            lblArticulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblArticulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblArticulo.Location = new System.Drawing.Point(16, 18);
            lblArticulo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 8);
            lblArticulo.Name = "lblArticulo";
            lblArticulo.Size = new System.Drawing.Size(288, 38);
            lblArticulo.TabIndex = 20;
            lblArticulo.Text = "Artículo que se captura";
            // 
            // lblCantidad
            // 
            lblCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblCantidad.AutoSizeMode = LabelAutoSizeMode.None;
            lblCantidad.Location = new System.Drawing.Point(16, 71);
            lblCantidad.Name = "lblCantidad";
            lblCantidad.Size = new System.Drawing.Size(130, 20);
            lblCantidad.TabIndex = 21;
            lblCantidad.Text = "Cantidad de salida:";
            // 
            // txtCantidad
            // 
            txtCantidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtCantidad.Location = new System.Drawing.Point(152, 69);
            txtCantidad.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtCantidad.Name = "txtCantidad";
            txtCantidad.Size = new System.Drawing.Size(150, 22);
            txtCantidad.TabIndex = 2;
            txtCantidad.KeyDown += Campo_KeyDown;
            // 
            // lblUnidad
            // 
            lblUnidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblUnidad.AutoSizeMode = LabelAutoSizeMode.None;
            lblUnidad.Location = new System.Drawing.Point(16, 103);
            lblUnidad.Name = "lblUnidad";
            lblUnidad.Size = new System.Drawing.Size(130, 20);
            lblUnidad.TabIndex = 22;
            lblUnidad.Text = "Unidad:";
            // 
            // cboUnidad
            // 
            cboUnidad.Anchor = System.Windows.Forms.AnchorStyles.Left;
            cboUnidad.Location = new System.Drawing.Point(152, 101);
            cboUnidad.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            cboUnidad.Name = "cboUnidad";
            cboUnidad.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            cboUnidad.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            cboUnidad.Size = new System.Drawing.Size(150, 22);
            cboUnidad.TabIndex = 3;
            cboUnidad.SelectedIndexChanged += CboUnidad_SelectedIndexChanged;
            cboUnidad.KeyDown += Campo_KeyDown;
            // 
            // lblMonto
            // 
            lblMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblMonto.AutoSizeMode = LabelAutoSizeMode.None;
            lblMonto.Location = new System.Drawing.Point(16, 135);
            lblMonto.Name = "lblMonto";
            lblMonto.Size = new System.Drawing.Size(130, 20);
            lblMonto.TabIndex = 23;
            lblMonto.Text = "Monto ($):";
            // 
            // txtMonto
            // 
            txtMonto.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtMonto.Location = new System.Drawing.Point(152, 133);
            txtMonto.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtMonto.Name = "txtMonto";
            txtMonto.Size = new System.Drawing.Size(150, 22);
            txtMonto.TabIndex = 4;
            txtMonto.KeyDown += Campo_KeyDown;
            // 
            // lblAuxiliar
            // 
            lblAuxiliar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblAuxiliar.AutoSizeMode = LabelAutoSizeMode.None;
            lblAuxiliar.Location = new System.Drawing.Point(16, 167);
            lblAuxiliar.Name = "lblAuxiliar";
            lblAuxiliar.Size = new System.Drawing.Size(130, 20);
            lblAuxiliar.TabIndex = 24;
            lblAuxiliar.Text = "Cantidad (auxiliar):";
            // 
            // txtAuxiliar
            // 
            txtAuxiliar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtAuxiliar.Location = new System.Drawing.Point(152, 165);
            txtAuxiliar.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtAuxiliar.Name = "txtAuxiliar";
            txtAuxiliar.Size = new System.Drawing.Size(150, 22);
            txtAuxiliar.TabIndex = 5;
            txtAuxiliar.KeyDown += Campo_KeyDown;
            // 
            // lblTara
            // 
            lblTara.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTara.AutoSizeMode = LabelAutoSizeMode.None;
            lblTara.Location = new System.Drawing.Point(16, 199);
            lblTara.Name = "lblTara";
            lblTara.Size = new System.Drawing.Size(130, 20);
            lblTara.TabIndex = 25;
            lblTara.Text = "Tara:";
            // 
            // txtTara
            // 
            txtTara.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtTara.Location = new System.Drawing.Point(152, 197);
            txtTara.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtTara.Name = "txtTara";
            txtTara.Size = new System.Drawing.Size(150, 22);
            txtTara.TabIndex = 6;
            txtTara.KeyDown += Campo_KeyDown;
            // 
            // lblPrecio
            // 
            lblPrecio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblPrecio.AutoSizeMode = LabelAutoSizeMode.None;
            lblPrecio.Location = new System.Drawing.Point(16, 231);
            lblPrecio.Name = "lblPrecio";
            lblPrecio.Size = new System.Drawing.Size(130, 20);
            lblPrecio.TabIndex = 26;
            lblPrecio.Text = "Precio:";
            // 
            // txtPrecio
            // 
            txtPrecio.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtPrecio.Location = new System.Drawing.Point(152, 229);
            txtPrecio.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtPrecio.Name = "txtPrecio";
            txtPrecio.Size = new System.Drawing.Size(150, 22);
            txtPrecio.TabIndex = 7;
            txtPrecio.KeyDown += Campo_KeyDown;
            // 
            // lblIva
            // 
            lblIva.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblIva.AutoSizeMode = LabelAutoSizeMode.None;
            lblIva.Location = new System.Drawing.Point(16, 263);
            lblIva.Name = "lblIva";
            lblIva.Size = new System.Drawing.Size(130, 20);
            lblIva.TabIndex = 27;
            lblIva.Text = "IVA (%):";
            // 
            // txtIva
            // 
            txtIva.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtIva.Location = new System.Drawing.Point(152, 261);
            txtIva.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtIva.Name = "txtIva";
            txtIva.Size = new System.Drawing.Size(150, 22);
            txtIva.TabIndex = 8;
            txtIva.KeyDown += Campo_KeyDown;
            // 
            // lblIeps
            // 
            lblIeps.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblIeps.AutoSizeMode = LabelAutoSizeMode.None;
            lblIeps.Location = new System.Drawing.Point(16, 295);
            lblIeps.Name = "lblIeps";
            lblIeps.Size = new System.Drawing.Size(130, 20);
            lblIeps.TabIndex = 28;
            lblIeps.Text = "IEPS (%):";
            // 
            // txtIeps
            // 
            txtIeps.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtIeps.Location = new System.Drawing.Point(152, 293);
            txtIeps.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtIeps.Name = "txtIeps";
            txtIeps.Size = new System.Drawing.Size(150, 22);
            txtIeps.TabIndex = 9;
            txtIeps.KeyDown += Campo_KeyDown;
            // 
            // lblDescuento
            // 
            lblDescuento.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblDescuento.AutoSizeMode = LabelAutoSizeMode.None;
            lblDescuento.Location = new System.Drawing.Point(16, 327);
            lblDescuento.Name = "lblDescuento";
            lblDescuento.Size = new System.Drawing.Size(130, 20);
            lblDescuento.TabIndex = 29;
            lblDescuento.Text = "Descuento (%):";
            // 
            // txtDescuento
            // 
            txtDescuento.Anchor = System.Windows.Forms.AnchorStyles.Left;
            txtDescuento.Location = new System.Drawing.Point(152, 325);
            txtDescuento.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            txtDescuento.Name = "txtDescuento";
            txtDescuento.Size = new System.Drawing.Size(150, 22);
            txtDescuento.TabIndex = 10;
            txtDescuento.KeyDown += Campo_KeyDown;
            // 
            // flpBotones
            // 
            flpBotones.Anchor = System.Windows.Forms.AnchorStyles.Right;
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnAceptar);
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(129, 365);
            flpBotones.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            flpBotones.Name = "flpBotones";
            flpBotones.Size = new System.Drawing.Size(178, 54);
            flpBotones.TabIndex = 11;
            flpBotones.WrapContents = false;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Location = new System.Drawing.Point(92, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(84, 48);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // btnAceptar
            // 
            btnAceptar.Location = new System.Drawing.Point(2, 3);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new System.Drawing.Size(84, 48);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += BtnAceptar_Click;
            // 
            // FrmCantidadPrevia
            // 
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(320, 446);
            Controls.Add(tlpCampos);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCantidadPrevia";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Captura de partida";
            Shown += FrmCantidadPrevia_Shown;
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtCantidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cboUnidad.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtMonto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtAuxiliar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtTara.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtPrecio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtIva.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtIeps.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtDescuento.Properties).EndInit();
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
