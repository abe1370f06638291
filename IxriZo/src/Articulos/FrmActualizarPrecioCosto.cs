/*
 * Runs a modal dialog that reprices one article after a purchase changes its cost. The caller
 * reads back the outcome. Setup happens in two stages. The constructor fills the read-only fields.
 * The Load event reads from the database: tax switch, article taxes, price schema, lists and
 * levels. Each list or level change calls CargarPrecioActualDelNivel, which reads the saved price,
 * converts it to base and net, refreshes the suggestion through ActualizarSugerido and repaints
 * through PintarMargenes. The margin and net spinners feed each other through RecalcularDesde. The
 * _recalculando flag stops their change events from firing back into one another. Guardar turns
 * the net into the stored price and upserts it in a transaction. The outcome goes back in
 * Resultado and DialogResult.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using IxriZo.Compras;
using IxriZo.Consultas;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using IxriZo.Ventas;
using DevExpress.Utils;
using Microsoft.Data.SqlClient;
using IxriZo.Core;
using IxriZo.Core.Ventas;

namespace IxriZo.Articulos
{
    /// <summary>
    /// «Cambió el costo — ¿actualizamos el precio de venta?».
    ///
    /// Se abre desde la compra cuando el costo de un artículo cambió. Muestra el
    /// precio NETO que hoy cobra la caja en la lista y el nivel elegidos, el
    /// margen con el último costo y con el costo ingresado, el margen de alta y
    /// un precio sugerido; margen y neto se editan uno a partir del otro. La
    /// base de margen (sobre venta o sobre costo) es la de la configuración y se
    /// cambia aquí con un selector, sin ir a Configuración.
    /// </summary>
internal sealed class FrmActualizarPrecioCosto : XtraForm
    {
        /// <summary>Desenlace del diálogo, para que la compra sepa qué hizo la tienda.</summary>
        internal enum Respuesta
        {
            /// <summary>Cerró con "Dejar igual": el precio no se tocó.</summary>
            DejarIgual,

            /// <summary>Guardó el precio ("Actualizar precio").</summary>
            Actualizado,

            /// <summary>"Omitir todos": el cajero decidió no volver a preguntar en esta compra.</summary>
            OmitirTodos,
        }

        /// <summary>
        /// Stays at DejarIgual, the enum's zero value, unless a button sets it, so closing from the
        /// title bar reads as "Dejar igual".
        /// </summary>
        internal Respuesta Resultado { get; private set; }

        // Constructor sin argumentos para el Designer.
        public FrmActualizarPrecioCosto() : this(0, string.Empty, string.Empty, 0m, 0m, true) { }

        /// <summary>
        /// Is 0 when the designer builds the form, and then Load never touches the database.
        /// </summary>
        private readonly int _idArticulo;
        /// <summary>
        /// Values of 0 or less mean there is no previous cost. The margin "before" and the cost
        /// field then show placeholders instead of numbers.
        /// </summary>
        private readonly decimal _costoAnterior;
        private readonly decimal _costoNuevo;
        /// <summary>
        /// Tax rates are fractions: an _iva of 0.16 is shown as "IVA 16.00%" because the label
        /// multiplies by 100.
        /// </summary>
        private decimal _iva;
        private decimal _iepsTasa;
        private decimal _iepsCuota; // $/unidad, no tasa
        private bool _precioIncluyeImpuesto;
        /// <summary>
        /// Null until the first load, so the tax switch is read only once per form instance.
        /// </summary>
        private bool? _impuestosCaja;
        /// <summary>
        /// Reentrancy guard shared by RecalcularDesde, CargarPrecioActualDelNivel and the base
        /// selector. While it is true, spinner changes made by code do not start another
        /// recalculation.
        /// </summary>
        private bool _recalculando;
        /// <summary>
        /// Minimum margin percent from configuration, passed only to the suggestion calculation.
        /// </summary>
        private decimal _piso;
        /// <summary>
        /// Filled by ActualizarSugerido. PintarMargenes and AceptarSugerido read it afterwards.
        /// </summary>
        private SugerenciaNeta _sugerencia;

        // Base de margen vigente: todo el cálculo y la edición de margen
        // trabajan contra ella.
        private BaseMargen _base = BaseMargen.SobreVenta;

        // Suprime el evento del selector mientras se fija por código.
        private bool _cambiandoBase;

        // Contexto de la fila leída (precio ACTUAL del nivel) y los márgenes que
        // la ventana pinta bajo el precio actual.
        private PreciosRepo.Esquema _esq = new PreciosRepo.Esquema();
        /// <summary>
        /// Price without taxes of the chosen list and level. A value of 0 means the level has no
        /// price, and PintarMargenes uses that to pick its placeholders.
        /// </summary>
        private decimal _baseActual;
        /// <summary>
        /// Markup saved together with the price. Null means none was captured.
        /// </summary>
        private decimal? _margenAlta;
        /// <summary>
        /// Converts between net and base. It starts with the no-tax variant, so net equals base
        /// until CargarCatalogosYFiscal replaces it.
        /// </summary>
        private Core.Compras.ConversionNeto _conv = Core.Compras.ConversionNeto.SinImpuestos;

        /// <summary>
        /// The three readonly fields must be set before ConfigurarUi runs, because it formats
        /// _costoAnterior and _costoNuevo into the text fields.
        /// </summary>
        public FrmActualizarPrecioCosto(int idArticulo, string clave, string descripcion,
            decimal costoAnterior, decimal costoNuevo, bool conOmitirTodos = true,
            string progreso = null)
        {
            InitializeComponent();
            _idArticulo = idArticulo;
            _costoAnterior = costoAnterior;
            _costoNuevo = costoNuevo;
            ConfigurarUi(clave, descripcion, conOmitirTodos, progreso);
        }

        private void ConfigurarUi(string clave, string descripcion,
            bool conOmitirTodos, string progreso)
        {
            // Shows progress in the title when several articles are handled one after another, for
            // example "… (2 de 5)".
            if (!string.IsNullOrEmpty(progreso))
            {
                // Atiende en serie: el cajero necesita saber cuántos faltan.
                Text = Text + " (" + progreso + ")";
            }

            btnOmitirTodos.Visible = conOmitirTodos;

            _txtClave.Text = clave;
            _txtDescripcion.Text = descripcion;
            // A zero previous cost is shown as text rather than as $0.00.
            _txtCostoAnt.Text = _costoAnterior > 0m
                ? _costoAnterior.ToString("C2", CultureInfo.CurrentCulture)
                : "(sin costo previo)";
            _txtCostoNue.Text = _costoNuevo.ToString("C2", CultureInfo.CurrentCulture);

            // El sugerido es NETO: el número que el cliente ve en la etiqueta.
            _txtSugerido.Properties.AppearanceReadOnly.ForeColor = ColorSemantico.Bueno;
            // Without UseForeColor the read-only appearance color would be ignored.
            _txtSugerido.Properties.AppearanceReadOnly.Options.UseForeColor = true;

            // Párrafos de cálculo y notas: tenues, se leen solo cuando el
            // sugerido sorprende y no compiten con los campos.
            foreach (var lbl in new[] { _lblRedondeo, _lblImpuestos, _lblMotivo, lblNivelNota })
            {
                lbl.Appearance.ForeColor = TemaTouch.TextoTenue;
                lbl.Appearance.Options.UseForeColor = true;
                // NoWrap is set on the three paragraph labels and lblNivelNota.
                lbl.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
            }

            // Los catálogos se cargan al ABRIR, no en el constructor: el Designer
            // también construye esta ventana (vista previa) y no debe tocar BD.
            _cambiandoBase = true;
            // _base already starts as SobreVenta, so index 0 matches it. The flag keeps the
            // selector handler from reacting to this programmatic set.
            try
            {
                _rgBaseMargen.SelectedIndex = 0; // sobre precio, el de siempre
            }
            finally
            {
                _cambiandoBase = false;
            }
            // Replaces the spinner range set in InitializeComponent with the one for the current
            // base.
            AplicarRangoMargen();

            // The handler only reads the database when there is a real article id.
            Load += (_, _) => { if (_idArticulo > 0) CargarCatalogosYFiscal(); };
        }

        // ── Base de margen ──────────────────────────────────────────────

        /// <summary>
        /// El selector: la base del margen cambia EN TIEMPO REAL, sin ir a
        /// Configuración. Solo cambia cómo se ve y cómo se teclea el margen —
        /// el precio se queda donde está—, así que nunca dispara el recalculo.
        /// </summary>
        private void RgBaseMargen_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Returns while code is moving the selector, so loading the configured base does not
            // recompute the margin a second time.
            if (_cambiandoBase) return;

            // Radio item value 1 is "Costo (markup)". Any other index is treated as sales-based.
            var nueva = _rgBaseMargen.SelectedIndex == 1
                ? BaseMargen.SobreCosto
                : BaseMargen.SobreVenta;
            if (nueva == _base) return;

            _base = nueva;
            // Without this flag, writing _spnMargen would run RecalcularDesde(margen: true) and
            // move the net price the cashier already had.
            _recalculando = true; // suspender el recalculo: margen y neto ya son consistentes
            try
            {
                AplicarRangoMargen();

                // El precio neto NO se mueve: solo cambia cómo se lee el
                // margen que le corresponde.
                var netoActual = _conv.Base(ToDec(_spnNeto.EditValue));
                _spnMargen.EditValue = Math.Round(
                    MargenBase.De(netoActual, _costoNuevo, _base), 2, MidpointRounding.AwayFromZero);
            }
            finally
            {
                _recalculando = false;
            }

            // Called with no level, so the "no price" message falls back to NivelSeleccionado().
            PintarMargenes();
        }

        /// <summary>
        /// Qué puede caber en el margen según sobre qué base se mide: sobre
        /// el precio nunca llega a 100 % y sobre el costo el tope es muy alto.
        /// El rango lo impone el spinner, para que teclear 150 % con base
        /// "sobre precio" ni siquiera se pueda.
        /// </summary>
        private void AplicarRangoMargen()
        {
            var sobreBase = _base == BaseMargen.SobreVenta;
            // Sobre precio hasta 99.99 %; sobre costo hasta 9,999,999.99 %.
            // Con -100 sobre costo, "vender a cero" sí se teclea.
            _spnMargen.Properties.MaxValue = sobreBase ? 99.99m : 9_999_999.99m;
            // On cost, -100 is the lowest value and corresponds to a zero price.
            _spnMargen.Properties.MinValue = sobreBase ? -100_000m : -100m;
            // The label is rewritten to name the active base.
            lblMargen.Text = sobreBase ? "Margen sobre venta %:" : "Margen sobre costo %:";
        }

        /// <summary>
        /// The list lookup also fires when CargarCatalogosYFiscal selects the first list, which
        /// loads a price before the levels combo is filled.
        /// </summary>
        private void LkpLista_EditValueChanged(object sender, EventArgs e) => CargarPrecioActualDelNivel();
        /// <summary>
        /// Wired to both SelectedIndexChanged and Leave, so a level typed by hand is read when
        /// focus leaves the combo.
        /// </summary>
        private void CboNivel_Cambio(object sender, EventArgs e) => CargarPrecioActualDelNivel();

        // Margen → precio neto
        private void SpnMargen_EditValueChanged(object sender, EventArgs e) => RecalcularDesde(margen: true);
        // Precio neto manual → margen (el cajero tecleó el neto y NO se lo movemos)
        private void SpnNeto_EditValueChanged(object sender, EventArgs e) => RecalcularDesde(margen: false);

        private void BtnSugerido_Click(object sender, EventArgs e) => AceptarSugerido();

        private void BtnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void BtnDejarIgual_Click(object sender, EventArgs e)
        {
            Resultado = Respuesta.DejarIgual;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // Omitir todos: cerrar SIN tocar el precio y avisar a la compra que no
        // vuelva a abrir esta ventana en lo que resta.
        private void BtnOmitirTodos_Click(object sender, EventArgs e)
        {
            Resultado = Respuesta.OmitirTodos;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ── Carga ────────────────────────────────────────────────────────

        private void CargarCatalogosYFiscal()
        {
            // Interruptor de caja e impuestos una sola vez.
            var impuestos = _impuestosCaja ??= PrecioNetoSqlHelper.ImpuestosHabilitados();
            // The lambdas read the _iva, _iepsTasa and _iepsCuota fields each time they run, so
            // they use the fiscal values assigned a few lines later, not the zeros present now.
            _conv = Core.Compras.ConversionNeto.De(
                impuestos,
                b => CalculosPrecio.NetoDesdeBase(b, _iva, _iepsTasa, _iepsCuota),
                n => CalculosPrecio.BaseDesdeNeto(n, _iva, _iepsTasa, _iepsCuota));

            try
            {
                // One connection serves all catalog reads and is disposed when the try block ends.
                using var cn = SqlConnectionFactory.OpenNew();

                // The schema is resolved first because MaxNivel, LeerPrecioYMargen and Upsert all
                // take it.
                _esq = PreciosRepo.Resolver(cn);

                // If the article has no fiscal row, the rates stay 0 and the price is treated as
                // stored without taxes.
                if (PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cn, new[] { _idArticulo }).TryGetValue(_idArticulo, out var fis))
                {
                    _iva = fis.Item1;
                    _iepsTasa = fis.Item2;
                    _iepsCuota = fis.Item3;
                    _precioIncluyeImpuesto = fis.Item4;
                }

                var ivaTxt = $"IVA {_iva * 100:N2}%";
                // When a per-unit IEPS cuota is above zero, the label shows it instead of the
                // rate.
                var iepsTxt = _iepsCuota > 0m
                    ? $"IEPS cuota {_iepsCuota:C4}/u"
                    : $"IEPS {_iepsTasa * 100:N2}%";
                _lblImpuestos.Text = _conv.ConImpuestos
                    ? $"Impuestos del artículo:  {ivaTxt}   ·   {iepsTxt}   (el precio neto se calcula en cascada CFDI)"
                    : $"Esta caja cobra SIN impuestos (interruptor «Impuestos» apagado): el precio NETO es la base, sin IVA ni IEPS.   (Los del artículo: {ivaTxt}   ·   {iepsTxt})";

                _lblRedondeo.Text =
                    "Sugerido = el margen que el precio actual tenía con el último costo, ahora sobre el costo " +
                    (_conv.ConImpuestos ? "ingresado, con impuestos y redondeado: " : "ingresado, redondeado: ") +
                    PreciosRepo.DescripcionRedondeo() + ".";

                // Floor and base come from configuration. The selector is moved under
                // _cambiandoBase, and the range and label are then refreshed to match.
                _piso = MargenMinimoConfig.MargenMinimoPct;
                _base = RepreciarConfig.BaseMargen;
                _cambiandoBase = true;
                try
                {
                    _rgBaseMargen.SelectedIndex = _base == BaseMargen.SobreCosto ? 1 : 0;
                }
                finally
                {
                    _cambiandoBase = false;
                }
                AplicarRangoMargen();

                var dt = PreciosRepo.ListasPrecios(cn);

                _lkpLista.Properties.DataSource = dt;
                // Setting EditValue raises LkpLista_EditValueChanged. At that moment the level
                // combo may still be empty, and NivelSeleccionado falls back to level 1.
                if (dt.Rows.Count > 0) _lkpLista.EditValue = dt.Rows[0]["IdListaPrecio"];

                var maxN = PreciosRepo.MaxNivel(cn, _esq);
                _cboNivel.Properties.Items.Clear();
                // Offers levels 1 through the highest level in the schema. The combo still accepts
                // typed numbers above that.
                for (var n = 1; n <= maxN; n++)
                    _cboNivel.Properties.Items.Add(n.ToString(CultureInfo.InvariantCulture));
                _cboNivel.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // El event handler del Load no tiene quien atrape.
                XtraMessageBox.Show("No fue posible cargar los catálogos: " + ex.Message, "Precio",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Runs even after a failed load, so the fields are repainted with whatever was read.
            // It also covers the case where no change event fired.
            CargarPrecioActualDelNivel();
        }

        private int NivelSeleccionado()
        {
            // Blank, non-numeric or below-1 text becomes level 1. For example, "0" or "x" gives 1
            // and "7" gives 7.
            var txt = (_cboNivel.Text ?? "1").Trim();
            return int.TryParse(txt, out var n) && n >= 1 ? n : 1;
        }

        /// <summary>
        /// The lookup value must be a boxed int greater than 0. Anything else, including null,
        /// returns 0 and is treated as "no list chosen".
        /// </summary>
        private int IdListaSeleccionada() => _lkpLista.EditValue is int v && v > 0 ? v : 0;

        /// <summary>
        /// El precio que HOY cobra la caja en la lista y el nivel elegidos, en
        /// NETO (con impuestos, el de las etiquetas). El margen se calcula
        /// contra el COSTO INGRESADO: es el margen que el precio tendría con
        /// este costo. BaseDeLoGuardado limpia lo que se guardó con impuestos
        /// incluidos.
        /// </summary>
        private void CargarPrecioActualDelNivel()
        {
            // Skipped while a recalculation is writing controls, so spinner updates cannot trigger
            // another database read.
            if (_recalculando) return;
            var idLista = IdListaSeleccionada();
            if (idLista <= 0) return;
            var nivel = NivelSeleccionado();

            var precioGuardado = 0m;
            decimal? alta = null;
            // A read failure is only logged. The price stays 0 and the level is treated as having
            // no price.
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                (precioGuardado, alta) = PreciosRepo.LeerPrecioYMargen(
                    cn, null, _esq, _idArticulo, idLista, nivel);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmActualizarPrecioCosto] leer precio: " + ex.Message);
            }

            // The stored value may include taxes depending on _precioIncluyeImpuesto. The base is
            // derived from it either way.
            var baseActual = PrecioGuardado.BaseDeLoGuardado(
                precioGuardado, _precioIncluyeImpuesto, _iva, _iepsTasa, _iepsCuota);
            _baseActual = baseActual;
            _margenAlta = alta;

            // Guards the spinner writes below so they do not feed back into RecalcularDesde.
            _recalculando = true;
            try
            {
                if (baseActual > 0m)
                {
                    // El precio se muestra y se propone en NETO: el que las
                    // etiquetas cobran. baseActual NO se toca — de ella
                    // cuelgan los márgenes pintados bajo el precio.
                    var netoActual = _conv.ConImpuestos
                        ? PrecioGuardado.NetoDeLoGuardado(
                            precioGuardado, _precioIncluyeImpuesto, _iva, _iepsTasa, _iepsCuota)
                        : baseActual;
                    // The margin shown is the current base measured against the entered cost, i.e.
                    // what the current price would earn from now on.
                    _spnMargen.EditValue = Math.Round(
                        MargenBase.De(baseActual, _costoNuevo, _base), 2, MidpointRounding.AwayFromZero);
                    _spnNeto.EditValue = netoActual;
                    _txtPrecioActual.Text = netoActual.ToString("C2", CultureInfo.CurrentCulture);
                }
                else
                {
                    // With no price, the proposal starts at zero margin: the net spinner gets the
                    // entered cost with no markup, converted to net.
                    _spnMargen.EditValue = 0m;
                    _spnNeto.EditValue = _conv.Neto(CalculosPrecio.PrecioConMargen(_costoNuevo, 0m));
                    _txtPrecioActual.Text = "(nivel sin precio)";
                }

                // Recomputed inside the guarded block so the suggestion always matches the price
                // just loaded.
                ActualizarSugerido(baseActual);
            }
            finally
            {
                _recalculando = false;
            }

            // Receives the level used for the read, so the "no price" message names that exact
            // level.
            PintarMargenes(nivel);
        }

        /// <summary>
        /// Los márgenes que leen el cambio: el actual (con el último costo y con
        /// el costo ingresado), el de alta y el real del sugerido, más el motivo.
        /// </summary>
        private void PintarMargenes(int? nivel = null)
        {
            if (_baseActual > 0m)
            {
                // Reads like "30.00 % → 22.00 %": the current base against the previous cost, then
                // against the entered cost.
                var conAnterior = _costoAnterior > 0m
                    ? Pct(MargenBase.De(_baseActual, _costoAnterior, _base))
                    : "sin costo previo";
                _txtMargenActual.Text = $"{conAnterior} → {Pct(MargenBase.De(_baseActual, _costoNuevo, _base))}";
            }
            else
            {
                _txtMargenActual.Text = "—";
            }

            // Three states: the captured markup in the active base, "(sin capturar)" when a price
            // exists without one, or a dash when there is no price.
            _txtMargenAlta.Text = _margenAlta.HasValue
                ? PctDeMarkup(_margenAlta.Value)
                : _baseActual > 0m ? "(sin capturar)" : "—";

            _txtMargenReal.Text = _sugerencia.HaySugerido
                ? PctDeMarkup(_sugerencia.MargenRealPct)
                : "—";

            // MOTIVO: el origen del sugerido, en la base vigente.
            _lblMotivo.Text = _baseActual > 0m
                ? _sugerencia.Propuesta.MotivoEn(_base)
                : $"El nivel {nivel ?? NivelSeleccionado()} no tiene precio para este artículo: se DARÁ DE ALTA al guardar.";
            // Switches to the alert color when the suggestion has to rise to reach a threshold or
            // was raised to the floor margin.
            _lblMotivo.Appearance.ForeColor =
                _sugerencia.Propuesta.Veredicto == VeredictoRepreciar.SubeASuperficie ||
                _sugerencia.Propuesta.SubidoAlPiso
                    ? ColorSemantico.Alerta
                    : TemaTouch.TextoTenue;
        }

        // ── Márgenes y neto ──────────────────────────────────────────────

        /// <summary>
        /// Margen y neto se calculan uno del otro.
        ///
        /// Margen → neto: el margen se pasa a markup en la base vigente, se
        /// aplica al costo ingresado y se convierte a neto.
        /// Neto → margen: el neto se pasa a base y se mide contra el costo.
        /// </summary>
        private void RecalcularDesde(bool margen)
        {
            // The early return inside try still reaches finally, so the flag is always cleared.
            if (_recalculando) return;
            _recalculando = true;
            try
            {
                if (margen)
                {
                    // A null markup leaves the net spinner unchanged.
                    var markup = MargenBase.AMarkup(ToDec(_spnMargen.EditValue), _base);
                    if (markup == null) return; // inalcanzable en la base actual
                    // The markup is applied to the entered cost and then converted to net, so
                    // taxes are added only in the last step.
                    var nTope = CalculosPrecio.PrecioConMargen(_costoNuevo, (decimal)markup);
                    _spnNeto.EditValue = _conv.Neto(nTope);
                }
                else
                {
                    // El precio neto es el que tecleó el cajero: NO se jala a
                    // lo redondeado; solo se recalcula el margen.
                    var netoIngresado = ToDec(_spnNeto.EditValue);
                    // The typed net is converted to base before measuring the margin, matching how
                    // margins are measured everywhere else.
                    var baseCalc = _conv.Base(netoIngresado);
                    _spnMargen.EditValue = Math.Round(
                        MargenBase.De(baseCalc, _costoNuevo, _base), 2, MidpointRounding.AwayFromZero);
                }
            }
            finally
            {
                _recalculando = false;
            }
        }

        /// <summary>
        /// Calcula el sugerido NETO a partir del precio actual, los dos costos
        /// y el piso de margen, con el redondeo configurado.
        /// </summary>
        private void ActualizarSugerido(decimal baseActual)
        {
            // The rounding rule is passed as a delegate. The suggestion carries the net price, its
            // real margin, the verdict and the reason.
            _sugerencia = RepreciarPorCompra.SugerirNeto(
                _costoAnterior, _costoNuevo, baseActual, _piso, _conv,
                PreciosRepo.RedondearSegunConfig);

            _txtSugerido.Text = _sugerencia.HaySugerido
                ? _sugerencia.Neto.ToString("C2", CultureInfo.CurrentCulture)
                : "(sin sugerido)";
            // The accept button is enabled only when a suggestion exists.
            btnSugerido.Enabled = _sugerencia.HaySugerido;
        }

        private void AceptarSugerido()
        {
            if (!_sugerencia.HaySugerido) return;
            // El sugerido es un precio NETO: se pone en el campo editable y de
            // ahí se deduce el margen por el camino normal.
            _spnNeto.EditValue = _sugerencia.Neto;
        }

        /// <summary>
        /// Uses the current culture: 25 gives "25.00 %" under a dot-decimal culture.
        /// </summary>
        private static string Pct(decimal v) => v.ToString("N2", CultureInfo.CurrentCulture) + " %";

        // Un markup se muestra en la base vigente; si no tiene equivalente, "—".
        private string PctDeMarkup(decimal markup)
        {
            // A markup with no equivalent in the active base (DesdeMarkup returns null) shows as a
            // dash.
            var margen = MargenBase.DesdeMarkup(markup, _base);
            return margen.HasValue ? Pct(margen.Value) : "—";
        }


        // ── Guardar ──────────────────────────────────────────────────────

        private void Guardar()
        {
            var idLista = IdListaSeleccionada();
            if (idLista <= 0)
            {
                XtraMessageBox.Show("Seleccione la lista de precios.", "Precio",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The spinner holds the net price, the number on the label. Zero or an empty value
            // stops the save.
            var precio = ToDec(_spnNeto.EditValue);
            if (precio <= 0m)
            {
                XtraMessageBox.Show("El precio neto debe ser mayor a cero.", "Precio",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _spnNeto.Focus();
                return;
            }

            // With taxes on, the stored value is built from the net price. With them off, it is
            // built from the base, since the net then equals the base.
            var baseGuardar = _conv.Base(precio);
            var precioGuardado = _conv.ConImpuestos
                ? PrecioGuardado.GuardadoDesdeNeto(
                    precio, _precioIncluyeImpuesto, _iva, _iepsTasa, _iepsCuota)
                : PrecioGuardado.GuardadoDesdeBase(
                    baseGuardar, _precioIncluyeImpuesto, _iva, _iepsTasa, _iepsCuota);
            // Checked after conversion: a positive net can still produce a base of 0, for example
            // when a large per-unit cuota takes up the whole price.
            if (baseGuardar <= 0m)
            {
                XtraMessageBox.Show("La base calculada quedó en cero (revise el precio o los impuestos).", "Precio",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var nivel = NivelSeleccionado();

            // Margen de alta: el margen que el cajero dejó a la vista.
            //   1) Cabe (el caso normal): se guarda el margen que se muestra.
            //   2) No cabe: el precio se guarda SIN margen y se avisa. Casi
            //      siempre es un costo mal capturado.
            decimal? bpsAlta = MargenBase.AMarkup(ToDec(_spnMargen.EditValue), _base);
            var margenSinRegistro = false;
            // Two checks run: whether the margin between the base and the entered cost fits in the
            // price table, and whether ParaGuardar accepts the markup. If either fails, the price
            // is still saved but without a margin, and this is flagged.
            if (!MargenBase.CabeEnPrecios(RepreciarPorCompra.Margen(baseGuardar, _costoNuevo))
                || MargenBase.ParaGuardar(bpsAlta) == null)
            {
                bpsAlta = null;
                margenSinRegistro = true;
                XtraMessageBox.Show(
                    $"Precio {precio:C2} con costo {_costoNuevo:C2}.\n\n" +
                    "Su margen pasa de lo que el sistema puede guardar (99,999.99 % sobre costo, 99.90 % sobre venta): " +
                    "el precio se guarda SIN margen de alta. Casi siempre es un costo mal capturado; revíselo.",
                    "Margen sin guardar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            try
            {
                // The connection and transaction are disposed before finally resets the cursor.
                Cursor = Cursors.WaitCursor;
                using var cn = SqlConnectionFactory.OpenNew();
                using var tr = cn.BeginTransaction();
                try
                {
                    PreciosRepo.Upsert(cn, tr, _esq, _idArticulo, idLista, nivel,
                        precioGuardado, bpsAlta, margenSinRegistro);
                    tr.Commit();
                }
                catch
                {
                    // Rolls back and rethrows, so the outer catch shows the error and returns
                    // without closing. The cashier can then correct and retry.
                    tr.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No fue posible actualizar el precio: " + ex.Message, "Precio",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                // Runs on both success and failure, including the early return from the catch.
                Cursor = Cursors.Default;
            }

            // The summary is optional. It shows net, base with four decimals, and the margin with
            // the name of its base.
            if (RepreciarConfig.MostrarResumen)
            {
                XtraMessageBox.Show(
                    $"Precio actualizado (nivel {nivel}).\n\n" +
                    $"Precio neto de venta: {precio:C2}\n" +
                    $"Base (sin impuestos): {baseGuardar:N4}\n" +
                    $"Margen: {ToDec(_spnMargen.EditValue):N2} % {MargenBase.Nombre(_base)}",
                    "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            Resultado = Respuesta.Actualizado;
            // OK tells the caller a price was written. Resultado says Actualizado.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Null or DBNull becomes 0. Anything else goes through Convert.ToDecimal, so the spinners'
        /// boxed numbers are read as decimals.
        /// </summary>
        private static decimal ToDec(object v) =>
            v != null && v != DBNull.Value ? Convert.ToDecimal(v) : 0m;

        // ── Diseño ───────────────────────────────────────────────────────

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblClave;
        private TextEdit _txtClave;
        private LabelControl lblDescripcion;
        private TextEdit _txtDescripcion;
        private LabelControl lblCostoAnt;
        private TextEdit _txtCostoAnt;
        private LabelControl lblCostoNue;
        private TextEdit _txtCostoNue;
        private LabelControl lblLista;
        /// <summary>
        /// ValueMember is IdListaPrecio, so EditValue is that column's value, which
        /// IdListaSeleccionada expects to be an int.
        /// </summary>
        private LookUpEdit _lkpLista;
        private LabelControl lblNivel;
        /// <summary>
        /// Uses a standard text style, so a level number can be typed rather than only picked.
        /// </summary>
        private ComboBoxEdit _cboNivel;
        private LabelControl lblNivelNota;
        private LabelControl lblMargen;
        private SpinEdit _spnMargen;
        private LabelControl lblNeto;
        private SpinEdit _spnNeto;
        private LabelControl lblBaseMargen;
        /// <summary>
        /// The item values 0 and 1 are the indexes read by RgBaseMargen_SelectedIndexChanged and
        /// set in CargarCatalogosYFiscal.
        /// </summary>
        private RadioGroup _rgBaseMargen;
        private LabelControl lblSeccionReferencia;
        private LabelControl lblSeccionGuardar;
        private LabelControl lblPrecioActual;
        private TextEdit _txtPrecioActual;
        private LabelControl lblMargenActual;
        private TextEdit _txtMargenActual;
        private LabelControl lblSugerido;
        private TextEdit _txtSugerido;
        private LabelControl lblMargenReal;
        private TextEdit _txtMargenReal;
        private LabelControl lblMargenAlta;
        private TextEdit _txtMargenAlta;
        private SimpleButton btnSugerido;
        private LabelControl _lblMotivo;
        private LabelControl _lblRedondeo;
        private LabelControl _lblImpuestos;
        private TableLayoutPanel tlpPie;
        private SimpleButton btnOmitirTodos;
        private SimpleButton btnGuardar;
        private SimpleButton btnDejarIgual;

        /// <summary>
        /// Disposes designer components before the base form releases its controls.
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
        /// Designer layout: a four-column table with fifteen rows plus a footer row of buttons. It
        /// also wires every event handler. AcceptButton makes Enter save. CancelButton routes Esc
        /// to "Dejar igual". The margin spinner range set here is replaced by AplicarRangoMargen
        /// during ConfigurarUi.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblClave = new LabelControl();
            _txtClave = new TextEdit();
            lblDescripcion = new LabelControl();
            _txtDescripcion = new TextEdit();
            lblCostoAnt = new LabelControl();
            _txtCostoAnt = new TextEdit();
            lblCostoNue = new LabelControl();
            _txtCostoNue = new TextEdit();
            lblLista = new LabelControl();
            _lkpLista = new LookUpEdit();
            lblNivel = new LabelControl();
            _cboNivel = new ComboBoxEdit();
            lblNivelNota = new LabelControl();
            lblMargen = new LabelControl();
            _spnMargen = new SpinEdit();
            lblNeto = new LabelControl();
            _spnNeto = new SpinEdit();
            lblBaseMargen = new LabelControl();
            _rgBaseMargen = new RadioGroup();
            lblSeccionReferencia = new LabelControl();
            lblSeccionGuardar = new LabelControl();
            lblPrecioActual = new LabelControl();
            _txtPrecioActual = new TextEdit();
            lblMargenActual = new LabelControl();
            _txtMargenActual = new TextEdit();
            lblSugerido = new LabelControl();
            _txtSugerido = new TextEdit();
            lblMargenReal = new LabelControl();
            _txtMargenReal = new TextEdit();
            lblMargenAlta = new LabelControl();
            _txtMargenAlta = new TextEdit();
            btnSugerido = new SimpleButton();
            _lblMotivo = new LabelControl();
            _lblRedondeo = new LabelControl();
            _lblImpuestos = new LabelControl();
            tlpPie = new TableLayoutPanel();
            btnOmitirTodos = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnDejarIgual = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtClave.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtDescripcion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtCostoAnt.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtCostoNue.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_lkpLista.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cboNivel.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnMargen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnNeto.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_rgBaseMargen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtPrecioActual.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtMargenActual.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtSugerido.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtMargenReal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtMargenAlta.Properties).BeginInit();
            tlpPie.SuspendLayout();
            SuspendLayout();
            //
            // tlpCampos
            //
            tlpCampos.ColumnCount = 4;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tlpCampos.Controls.Add(lblClave, 0, 0);
            tlpCampos.Controls.Add(_txtClave, 1, 0);
            tlpCampos.Controls.Add(lblDescripcion, 0, 1);
            tlpCampos.Controls.Add(_txtDescripcion, 1, 1);
            tlpCampos.Controls.Add(lblCostoAnt, 0, 2);
            tlpCampos.Controls.Add(_txtCostoAnt, 1, 2);
            tlpCampos.Controls.Add(lblCostoNue, 2, 2);
            tlpCampos.Controls.Add(_txtCostoNue, 3, 2);
            tlpCampos.Controls.Add(lblLista, 0, 3);
            tlpCampos.Controls.Add(_lkpLista, 1, 3);
            tlpCampos.Controls.Add(lblNivel, 0, 4);
            tlpCampos.Controls.Add(_cboNivel, 1, 4);
            tlpCampos.Controls.Add(lblNivelNota, 2, 4);
            tlpCampos.Controls.Add(lblBaseMargen, 0, 5);
            tlpCampos.Controls.Add(_rgBaseMargen, 1, 5);
            tlpCampos.Controls.Add(lblSeccionReferencia, 0, 6);
            tlpCampos.Controls.Add(lblPrecioActual, 0, 7);
            tlpCampos.Controls.Add(_txtPrecioActual, 1, 7);
            tlpCampos.Controls.Add(lblMargenActual, 2, 7);
            tlpCampos.Controls.Add(_txtMargenActual, 3, 7);
            tlpCampos.Controls.Add(lblSugerido, 0, 8);
            tlpCampos.Controls.Add(_txtSugerido, 1, 8);
            tlpCampos.Controls.Add(lblMargenReal, 2, 8);
            tlpCampos.Controls.Add(_txtMargenReal, 3, 8);
            tlpCampos.Controls.Add(btnSugerido, 1, 9);
            tlpCampos.Controls.Add(lblMargenAlta, 2, 9);
            tlpCampos.Controls.Add(_txtMargenAlta, 3, 9);
            tlpCampos.Controls.Add(_lblMotivo, 0, 10);
            tlpCampos.Controls.Add(lblSeccionGuardar, 0, 11);
            tlpCampos.Controls.Add(lblMargen, 0, 12);
            tlpCampos.Controls.Add(_spnMargen, 1, 12);
            tlpCampos.Controls.Add(lblNeto, 2, 12);
            tlpCampos.Controls.Add(_spnNeto, 3, 12);
            tlpCampos.Controls.Add(_lblRedondeo, 0, 13);
            tlpCampos.Controls.Add(_lblImpuestos, 0, 14);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new Point(12, 12);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.RowCount = 15;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpCampos.Size = new Size(636, 474);
            tlpCampos.TabIndex = 0;
            //
            // lblClave
            //
            lblClave.Anchor = AnchorStyles.Left;
            lblClave.Name = "lblClave";
            lblClave.TabIndex = 0;
            lblClave.Text = "Clave:";
            //
            // _txtClave
            //
            _txtClave.Dock = DockStyle.Fill;
            _txtClave.Name = "_txtClave";
            _txtClave.Properties.ReadOnly = true;
            _txtClave.TabIndex = 1;
            _txtClave.TabStop = false;
            //
            // lblDescripcion
            //
            lblDescripcion.Anchor = AnchorStyles.Left;
            lblDescripcion.Name = "lblDescripcion";
            lblDescripcion.TabIndex = 2;
            lblDescripcion.Text = "Descripción:";
            //
            // _txtDescripcion
            //
            tlpCampos.SetColumnSpan(_txtDescripcion, 3);
            _txtDescripcion.Dock = DockStyle.Fill;
            _txtDescripcion.Name = "_txtDescripcion";
            _txtDescripcion.Properties.ReadOnly = true;
            _txtDescripcion.TabIndex = 3;
            _txtDescripcion.TabStop = false;
            //
            // lblCostoAnt
            //
            lblCostoAnt.Anchor = AnchorStyles.Left;
            lblCostoAnt.Name = "lblCostoAnt";
            lblCostoAnt.TabIndex = 4;
            lblCostoAnt.Text = "Último costo:";
            //
            // _txtCostoAnt
            //
            _txtCostoAnt.Dock = DockStyle.Fill;
            _txtCostoAnt.Name = "_txtCostoAnt";
            _txtCostoAnt.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtCostoAnt.Properties.Appearance.Options.UseTextOptions = true;
            _txtCostoAnt.Properties.ReadOnly = true;
            _txtCostoAnt.TabIndex = 5;
            _txtCostoAnt.TabStop = false;
            //
            // lblCostoNue
            //
            lblCostoNue.Anchor = AnchorStyles.Left;
            lblCostoNue.Name = "lblCostoNue";
            lblCostoNue.TabIndex = 6;
            lblCostoNue.Text = "Costo ingresado:";
            //
            // _txtCostoNue
            //
            _txtCostoNue.Dock = DockStyle.Fill;
            _txtCostoNue.Name = "_txtCostoNue";
            _txtCostoNue.Properties.Appearance.FontStyleDelta = FontStyle.Bold;
            _txtCostoNue.Properties.Appearance.Options.UseFont = true;
            _txtCostoNue.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtCostoNue.Properties.Appearance.Options.UseTextOptions = true;
            _txtCostoNue.Properties.ReadOnly = true;
            _txtCostoNue.TabIndex = 7;
            _txtCostoNue.TabStop = false;
            //
            // lblLista
            //
            lblLista.Anchor = AnchorStyles.Left;
            lblLista.Name = "lblLista";
            lblLista.TabIndex = 8;
            lblLista.Text = "Lista de precios:";
            //
            // _lkpLista
            //
            _lkpLista.Dock = DockStyle.Fill;
            _lkpLista.Name = "_lkpLista";
            _lkpLista.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _lkpLista.Properties.Columns.AddRange(new LookUpColumnInfo[] { new LookUpColumnInfo("Nombre", "Lista", 180) });
            _lkpLista.Properties.DisplayMember = "Nombre";
            _lkpLista.Properties.NullText = "(Seleccione lista)";
            _lkpLista.Properties.ValueMember = "IdListaPrecio";
            _lkpLista.TabIndex = 9;
            _lkpLista.EditValueChanged += LkpLista_EditValueChanged;
            //
            // lblNivel
            //
            lblNivel.Anchor = AnchorStyles.Left;
            lblNivel.Name = "lblNivel";
            lblNivel.TabIndex = 10;
            lblNivel.Text = "Nivel de precio:";
            //
            // _cboNivel
            //
            _cboNivel.Dock = DockStyle.Fill;
            _cboNivel.Name = "_cboNivel";
            _cboNivel.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            _cboNivel.Properties.TextEditStyle = TextEditStyles.Standard;
            _cboNivel.TabIndex = 11;
            _cboNivel.SelectedIndexChanged += CboNivel_Cambio;
            _cboNivel.Leave += CboNivel_Cambio;
            //
            // lblNivelNota
            //
            lblNivelNota.Anchor = AnchorStyles.Left;
            tlpCampos.SetColumnSpan(lblNivelNota, 2);
            lblNivelNota.Name = "lblNivelNota";
            lblNivelNota.TabIndex = 32;
            lblNivelNota.Text = "(puede teclear un nivel nuevo)";
            //
            // lblBaseMargen
            //
            lblBaseMargen.Anchor = AnchorStyles.Left;
            lblBaseMargen.Name = "lblBaseMargen";
            lblBaseMargen.TabIndex = 31;
            lblBaseMargen.Text = "Márgenes sobre:";
            //
            // _rgBaseMargen
            //
            tlpCampos.SetColumnSpan(_rgBaseMargen, 2);
            _rgBaseMargen.Dock = DockStyle.Fill;
            _rgBaseMargen.Name = "_rgBaseMargen";
            _rgBaseMargen.Properties.Appearance.BackColor = Color.Transparent;
            _rgBaseMargen.Properties.Appearance.Options.UseBackColor = true;
            _rgBaseMargen.Properties.BorderStyle = BorderStyles.NoBorder;
            _rgBaseMargen.Properties.Columns = 2;
            _rgBaseMargen.Properties.Items.AddRange(new RadioGroupItem[]
            {
                new RadioGroupItem(0, "Precio de venta"),
                new RadioGroupItem(1, "Costo (markup)")
            });
            _rgBaseMargen.TabIndex = 12;
            _rgBaseMargen.ToolTip = "Sobre venta: (precio − costo) ÷ precio, nunca pasa de 100 %. Sobre costo (markup): (precio − costo) ÷ costo, sin techo. Solo cambia cómo se ve y se teclea el margen.";
            _rgBaseMargen.SelectedIndexChanged += RgBaseMargen_SelectedIndexChanged;
            //
            // lblSeccionReferencia
            //
            lblSeccionReferencia.Appearance.FontStyleDelta = FontStyle.Bold;
            lblSeccionReferencia.Appearance.Options.UseFont = true;
            lblSeccionReferencia.AutoSizeMode = LabelAutoSizeMode.None;
            tlpCampos.SetColumnSpan(lblSeccionReferencia, 4);
            lblSeccionReferencia.Dock = DockStyle.Fill;
            lblSeccionReferencia.LineLocation = LineLocation.Bottom;
            lblSeccionReferencia.LineVisible = true;
            lblSeccionReferencia.Name = "lblSeccionReferencia";
            lblSeccionReferencia.TabIndex = 33;
            lblSeccionReferencia.Text = "Para decidir (no se edita)";
            //
            // lblSeccionGuardar
            //
            lblSeccionGuardar.Appearance.FontStyleDelta = FontStyle.Bold;
            lblSeccionGuardar.Appearance.Options.UseFont = true;
            lblSeccionGuardar.AutoSizeMode = LabelAutoSizeMode.None;
            tlpCampos.SetColumnSpan(lblSeccionGuardar, 4);
            lblSeccionGuardar.Dock = DockStyle.Fill;
            lblSeccionGuardar.LineLocation = LineLocation.Bottom;
            lblSeccionGuardar.LineVisible = true;
            lblSeccionGuardar.Name = "lblSeccionGuardar";
            lblSeccionGuardar.TabIndex = 34;
            lblSeccionGuardar.Text = "Precio que se guardará";
            //
            // lblPrecioActual
            //
            lblPrecioActual.Anchor = AnchorStyles.Left;
            lblPrecioActual.Name = "lblPrecioActual";
            lblPrecioActual.TabIndex = 13;
            lblPrecioActual.Text = "Precio actual:";
            //
            // _txtPrecioActual
            //
            _txtPrecioActual.Dock = DockStyle.Fill;
            _txtPrecioActual.Name = "_txtPrecioActual";
            _txtPrecioActual.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtPrecioActual.Properties.Appearance.Options.UseTextOptions = true;
            _txtPrecioActual.Properties.ReadOnly = true;
            _txtPrecioActual.TabIndex = 14;
            _txtPrecioActual.TabStop = false;
            _txtPrecioActual.ToolTip = "Precio NETO (con impuestos) que hoy cobra la caja en esta lista y nivel.";
            //
            // lblMargenActual
            //
            lblMargenActual.Anchor = AnchorStyles.Left;
            lblMargenActual.Name = "lblMargenActual";
            lblMargenActual.TabIndex = 15;
            lblMargenActual.Text = "Margen antes → ahora:";
            //
            // _txtMargenActual
            //
            _txtMargenActual.Dock = DockStyle.Fill;
            _txtMargenActual.Name = "_txtMargenActual";
            _txtMargenActual.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtMargenActual.Properties.Appearance.Options.UseTextOptions = true;
            _txtMargenActual.Properties.ReadOnly = true;
            _txtMargenActual.TabIndex = 16;
            _txtMargenActual.TabStop = false;
            _txtMargenActual.ToolTip = "Margen del precio actual sobre el costo: con el último costo → con el costo ingresado (el real de hoy).";
            //
            // lblMargen
            //
            lblMargen.Anchor = AnchorStyles.Left;
            lblMargen.Name = "lblMargen";
            lblMargen.TabIndex = 35;
            lblMargen.Text = "Margen %:";
            //
            // _spnMargen
            //
            _spnMargen.Dock = DockStyle.Fill;
            _spnMargen.Name = "_spnMargen";
            _spnMargen.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.SpinDown),
                new EditorButton(ButtonPredefines.SpinUp)
            });
            _spnMargen.Properties.IsFloatValue = true;
            _spnMargen.Properties.Mask.EditMask = "n2";
            _spnMargen.Properties.MaxValue = 100000m;
            _spnMargen.Properties.MinValue = -100m;
            _spnMargen.TabIndex = 24;
            _spnMargen.EditValueChanged += SpnMargen_EditValueChanged;
            //
            // lblNeto
            //
            lblNeto.Anchor = AnchorStyles.Left;
            lblNeto.Name = "lblNeto";
            lblNeto.TabIndex = 25;
            lblNeto.Text = "Precio NETO (venta):";
            //
            // _spnNeto
            //
            _spnNeto.Dock = DockStyle.Fill;
            _spnNeto.Name = "_spnNeto";
            _spnNeto.Properties.Appearance.FontSizeDelta = 1;
            _spnNeto.Properties.Appearance.FontStyleDelta = FontStyle.Bold;
            _spnNeto.Properties.Appearance.Options.UseFont = true;
            _spnNeto.Properties.Buttons.AddRange(new EditorButton[]
            {
                new EditorButton(ButtonPredefines.SpinDown),
                new EditorButton(ButtonPredefines.SpinUp)
            });
            _spnNeto.Properties.IsFloatValue = true;
            _spnNeto.Properties.Mask.EditMask = "n2";
            _spnNeto.Properties.MaxValue = 9999999m;
            _spnNeto.TabIndex = 26;
            _spnNeto.EditValueChanged += SpnNeto_EditValueChanged;
            //
            // lblSugerido
            //
            lblSugerido.Anchor = AnchorStyles.Left;
            lblSugerido.Name = "lblSugerido";
            lblSugerido.TabIndex = 17;
            lblSugerido.Text = "Precio sugerido:";
            //
            // _txtSugerido
            //
            _txtSugerido.Dock = DockStyle.Fill;
            _txtSugerido.Name = "_txtSugerido";
            _txtSugerido.Properties.Appearance.FontSizeDelta = 1;
            _txtSugerido.Properties.Appearance.FontStyleDelta = FontStyle.Bold;
            _txtSugerido.Properties.Appearance.Options.UseFont = true;
            _txtSugerido.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtSugerido.Properties.Appearance.Options.UseTextOptions = true;
            _txtSugerido.Properties.ReadOnly = true;
            _txtSugerido.TabIndex = 18;
            _txtSugerido.TabStop = false;
            _txtSugerido.ToolTip = "Precio NETO que conserva el margen que este precio tenía, ahora sobre el costo ingresado, con el redondeo configurado.";
            //
            // lblMargenReal
            //
            lblMargenReal.Anchor = AnchorStyles.Left;
            lblMargenReal.Name = "lblMargenReal";
            lblMargenReal.TabIndex = 19;
            lblMargenReal.Text = "Margen real:";
            //
            // _txtMargenReal
            //
            _txtMargenReal.Dock = DockStyle.Fill;
            _txtMargenReal.Name = "_txtMargenReal";
            _txtMargenReal.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtMargenReal.Properties.Appearance.Options.UseTextOptions = true;
            _txtMargenReal.Properties.ReadOnly = true;
            _txtMargenReal.TabIndex = 20;
            _txtMargenReal.TabStop = false;
            _txtMargenReal.ToolTip = "Margen que deja el precio sugerido, ya redondeado, sobre el costo ingresado.";
            //
            // lblMargenAlta
            //
            lblMargenAlta.Anchor = AnchorStyles.Left;
            lblMargenAlta.Name = "lblMargenAlta";
            lblMargenAlta.TabIndex = 21;
            lblMargenAlta.Text = "Margen de alta:";
            //
            // _txtMargenAlta
            //
            _txtMargenAlta.Dock = DockStyle.Fill;
            _txtMargenAlta.Name = "_txtMargenAlta";
            _txtMargenAlta.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            _txtMargenAlta.Properties.Appearance.Options.UseTextOptions = true;
            _txtMargenAlta.Properties.ReadOnly = true;
            _txtMargenAlta.TabIndex = 22;
            _txtMargenAlta.TabStop = false;
            _txtMargenAlta.ToolTip = "Margen dado de alta en este precio del artículo (ficha del artículo, Actualizar precios o una compra anterior).";
            //
            // btnSugerido
            //
            btnSugerido.Dock = DockStyle.Fill;
            btnSugerido.Name = "btnSugerido";
            btnSugerido.TabIndex = 23;
            btnSugerido.Text = "Aceptar precio sugerido";
            btnSugerido.ToolTip = "Pasa el precio sugerido al Precio NETO. No guarda nada hasta presionar «Actualizar precio».";
            btnSugerido.Click += BtnSugerido_Click;
            //
            // _lblMotivo
            //
            _lblMotivo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            tlpCampos.SetColumnSpan(_lblMotivo, 4);
            _lblMotivo.Dock = DockStyle.Fill;
            _lblMotivo.Name = "_lblMotivo";
            _lblMotivo.Padding = new Padding(0, 4, 0, 2);
            _lblMotivo.TabIndex = 28;
            //
            // _lblRedondeo
            //
            _lblRedondeo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            tlpCampos.SetColumnSpan(_lblRedondeo, 4);
            _lblRedondeo.Dock = DockStyle.Fill;
            _lblRedondeo.Name = "_lblRedondeo";
            _lblRedondeo.Padding = new Padding(0, 2, 0, 2);
            _lblRedondeo.TabIndex = 29;
            //
            // _lblImpuestos
            //
            _lblImpuestos.AutoSizeMode = LabelAutoSizeMode.Vertical;
            tlpCampos.SetColumnSpan(_lblImpuestos, 4);
            _lblImpuestos.Dock = DockStyle.Fill;
            _lblImpuestos.Name = "_lblImpuestos";
            _lblImpuestos.Padding = new Padding(0, 2, 0, 2);
            _lblImpuestos.TabIndex = 30;
            //
            // tlpPie
            //
            tlpPie.ColumnCount = 4;
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPie.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpPie.Controls.Add(btnOmitirTodos, 0, 0);
            tlpPie.Controls.Add(btnGuardar, 2, 0);
            tlpPie.Controls.Add(btnDejarIgual, 3, 0);
            tlpPie.Dock = DockStyle.Bottom;
            tlpPie.Location = new Point(12, 486);
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new Padding(0, 6, 0, 0);
            tlpPie.RowCount = 1;
            tlpPie.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpPie.Size = new Size(636, 44);
            tlpPie.TabIndex = 1;
            //
            // btnOmitirTodos
            //
            btnOmitirTodos.Name = "btnOmitirTodos";
            btnOmitirTodos.Size = new Size(130, 32);
            btnOmitirTodos.TabIndex = 2;
            btnOmitirTodos.Text = "Omitir todos";
            btnOmitirTodos.ToolTip = "No volver a abrir esta ventana en lo que resta de ESTA compra. Si después corrige el costo de un renglón, se vuelve a abrir para ese artículo.";
            btnOmitirTodos.Click += BtnOmitirTodos_Click;
            //
            // btnGuardar
            //
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(140, 32);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Actualizar precio";
            btnGuardar.Click += BtnGuardar_Click;
            //
            // btnDejarIgual
            //
            btnDejarIgual.Name = "btnDejarIgual";
            btnDejarIgual.Size = new Size(120, 32);
            btnDejarIgual.TabIndex = 1;
            btnDejarIgual.Text = "Dejar igual";
            btnDejarIgual.ToolTip = "No cambia el precio de ESTE artículo. La compra sigue igual.";
            btnDejarIgual.Click += BtnDejarIgual_Click;
            //
            // FrmActualizarPrecioCosto
            //
            AcceptButton = btnGuardar;
            CancelButton = btnDejarIgual;
            ClientSize = new Size(660, 542);
            Controls.Add(tlpCampos);
            Controls.Add(tlpPie);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmActualizarPrecioCosto";
            Padding = new Padding(12);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Cambió el costo — ¿actualizamos el precio de venta?";
            tlpCampos.ResumeLayout(false);
            tlpCampos.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtClave.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtDescripcion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtCostoAnt.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtCostoNue.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_lkpLista.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cboNivel.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnMargen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnNeto.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_rgBaseMargen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtPrecioActual.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtMargenActual.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtSugerido.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtMargenReal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtMargenAlta.Properties).EndInit();
            tlpPie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
