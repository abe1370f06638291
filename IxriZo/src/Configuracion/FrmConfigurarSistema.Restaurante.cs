/*
 * Builds the "Restaurante" tab page of the system settings form. It creates check boxes, combo
 * boxes, spin editors, a warning label and a memo, stores each in a form field and places them in
 * four layout groups: behaviour, payment, fiscal/printing and the printed bill. CrearLayoutTab
 * supplies the layout control and its root group, and every group hangs from that root. Two
 * handlers connect the per-bill password check box and the inactivity-seconds spinner to
 * ActualizarAvisoInactividad. The method sets no control values; it finishes by passing the same
 * layout control and root to AgregarOpcionesRestaurante and returns the page.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using DevExpress.XtraTreeList.Nodes;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Returns a new tab page on every call and reassigns all of the _chkRest, _cboRest,
        /// _spnRest, _txtRest and _lblRest fields. Calling it twice would leave those fields
        /// pointing at the second page's controls.
        /// </summary>
        private DevExpress.XtraTab.XtraTabPage CrearTabRestaurante()
        {
            var tab = new DevExpress.XtraTab.XtraTabPage { Text = "Restaurante" };
            // The layout control comes back as the return value and its root group through the out
            // parameter. Everything below is added either to lc.Controls or to groups inside root.
            var lc = CrearLayoutTab(tab, out var root);

            var grupoComportamiento = new LayoutControlGroup { Text = "Comportamiento" };
            var grupoPagos = new LayoutControlGroup { Text = "Cobro" };
            var grupoImpresion = new LayoutControlGroup { Text = "Fiscal e impresión" };
            // Only three groups are attached here. The printed-bill group is created and added to
            // root further down, after the payment items are placed.
            root.Add(grupoComportamiento); root.Add(grupoPagos); root.Add(grupoImpresion);

            // These check boxes have their text set but no Checked value. The text doubles as the
            // visible caption, because their layout items hide the item label.
            _chkRestFiltrarPlatillos = new CheckEdit { Text = "Mostrar solo artículos marcados como platillo (casilla «Es platillo» de la ficha del artículo)" };
            _chkRestMostrarPrecioBoton = new CheckEdit { Text = "Mostrar precio en los botones de artículo" };
            _chkRestPedirPersonas = new CheckEdit { Text = "Preguntar número de personas al abrir mesa" };
            _chkRestPedirNotas = new CheckEdit { Text = "Preguntar notas al agregar cada artículo" };
            _chkRestPartidaFunciones = new CheckEdit { Text = "Doble clic sobre una partida abre sus funciones (cantidad, precio, cortesía, dividir…)" };
            _chkRestPedirCantidad = new CheckEdit { Text = "Pedir cantidad al seleccionar un artículo (si está desactivado, agrega 1)" };
            _chkRestImprimirCuentaAuto = new CheckEdit { Text = "Imprimir cuenta automáticamente cuando se marca 'Cuenta pedida'" };
            _chkRestImprimirPuntosCobro = new CheckEdit { Text = "Enviar a puntos de impresión al cobrar (dispara la impresión de cocina/barra tras el cobro)" };
            _chkRestPagosEnCaja = new CheckEdit { Text = "Pagos en caja: la comanda solo CIERRA e imprime la cuenta; el cobro se hace en el módulo Pagos" };
            _chkRestPagosCobroDirecto = new CheckEdit { Text = "… pero PERMITIR también cobrar directo en la mesa (al cerrar pregunta: cobrar aquí o enviar a Pagos)" };
            _chkRestComidaRapida = new CheckEdit { Text = "Modo comida rápida (mostrador): tras cobrar NO cierra la ventana — limpia y abre una nueva venta" };
            _chkRestCobroTiempo = new CheckEdit { Text = "Cobrar la mesa POR TIEMPO (billar, boliche, karaoke): reloj de entrada/salida y tarifa por tipo de mesa" };
            _chkRestSurtidoAuto = new CheckEdit { Text = "Surtido automático: lo enviado a cocina se da por ENTREGADO en el mismo envío (negocio sin monitor de cocina)" };
            _chkRestCuentaCajero = new CheckEdit { Text = "La cuenta imprime quién la emitió (cajero)" };
            _chkRestCuentaTiempo = new CheckEdit { Text = "La cuenta imprime el tiempo en mesa (minutos desde la apertura)" };
            _chkRestCuentaCancelados = new CheckEdit { Text = "La cuenta imprime los platillos CANCELADOS como constancia (sin importe, no suman)" };
            _chkRestCuentaOrdenCat = new CheckEdit { Text = "La cuenta agrupa los renglones por CATEGORÍA (entradas juntas, bebidas juntas)" };
            _chkRestKitUnRenglon = new CheckEdit { Text = "El paquete (kit) sale como UN solo renglón en la cuenta (el desglose es de cocina)" };
            _chkRestOcultaModif = new CheckEdit { Text = "NO ofrecer modificadores al capturar (siguen disponibles editando la partida)" };
            _chkRestClavePorCuenta = new CheckEdit { Text = "Pedir la clave del mesero en CADA cuenta, también al que inició la sesión (terminal compartida del piso)" };
            _chkRestClaveNumerica = new CheckEdit { Text = "La clave del mesero es NUMÉRICA: en la caja táctil se teclea en el pad de números, no en el teclado QWERTY" };

            _cboRestTamanoTarjetas = new ComboBoxEdit();
            // DisableTextEditor stops free typing, so the combo's value can only be one of the
            // four listed items.
            _cboRestTamanoTarjetas.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cboRestTamanoTarjetas.Properties.Items.AddRange(new object[] { "Automático (según la pantalla)", "Normal", "Grande (15 % más)", "Más grande (30 % más)" });
            _cboRestTamanoTarjetas.ToolTip = "Tamaño de las tarjetas de platillos y de categorías en la captura de la comanda.\n\nAutomático las agranda un poco en pantallas grandes (hasta 25 %). Si en esta caja se ven demasiado grandes o chicas, fije el tamaño aquí. Se aplica al abrir la siguiente comanda.";

            _cboRestAgrupadorInicial = new ComboBoxEdit();
            _cboRestAgrupadorInicial.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            // The order of these three items matches the kiosk combo below, so both offer the same
            // choice of grouping.
            _cboRestAgrupadorInicial.Properties.Items.AddRange(new object[] { "Categorías", "Familias", "Subfamilias" });
            _cboRestAgrupadorInicial.ToolTip = "Con qué agrupador se enseñan los botones de grupos al abrir la comanda para capturar. El mesero puede cambiarlo en la misma comanda con «Agrupar por». De fábrica: Categorías.";

            _cboKioskoAgrupador = new ComboBoxEdit();
            _cboKioskoAgrupador.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cboKioskoAgrupador.Properties.Items.AddRange(new object[] { "Categorías", "Familias", "Subfamilias" });
            _cboKioskoAgrupador.ToolTip = "Con qué se agrupan los productos en el kiosko de autoservicio. Con «Familias», al tocar una familia se enseñan sus subfamilias. De fábrica: Categorías.";

            _spnRestGruposColumnas = new SpinEdit();
            // IsFloatValue = false keeps the spinner on whole numbers. The range 0–10 allows the
            // "0 = automatic" setting named in the tooltip and caption.
            _spnRestGruposColumnas.Properties.IsFloatValue = false;
            _spnRestGruposColumnas.Properties.MinValue = 0;
            _spnRestGruposColumnas.Properties.MaxValue = 10;
            _spnRestGruposColumnas.ToolTip = "Cuántos botones de grupos se ven a lo ANCHO en la comanda. 0 = automático (los que quepan con el botón de siempre). Si con ese número el botón quedaría de menos de 48 px, se ven los que quepan.";

            _spnRestGruposFilas = new SpinEdit();
            _spnRestGruposFilas.Properties.IsFloatValue = false;
            _spnRestGruposFilas.Properties.MinValue = 0;
            _spnRestGruposFilas.Properties.MaxValue = 10;
            _spnRestGruposFilas.ToolTip = "Cuántas filas de botones de grupos se ven en la comanda. 0 = automático (las que quepan en la mitad del alto). Los grupos que no alcancen a verse se recorren con ▲ ▼.";

            _cboRestGruposAjuste = new ComboBoxEdit();
            _cboRestGruposAjuste.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cboRestGruposAjuste.Properties.Items.AddRange(new object[] { "Llenar el área (el botón se ajusta)", "Conservar la forma del botón (el área se ajusta)" });
            // The tooltip states that this choice only matters when columns or rows are fixed. The
            // combo stays enabled regardless; nothing here ties it to the two spinners.
            _cboRestGruposAjuste.ToolTip = "Llenar el área: los grupos siguen ocupando la cuarta parte superior izquierda y el botón crece o encoge para que quepan las columnas y filas elegidas.\n\nConservar la forma: el botón guarda su proporción y las filas hacen más alta o más baja el área de grupos; a los artículos siempre les queda al menos una fila. Solo aplica con columnas o filas fijadas.";

            // Vertical auto-size lets this long warning wrap and grow in height instead of
            // stretching the layout sideways.
            _lblRestAvisoInactividad = new LabelControl
            {
                Text = "⚠ Con la clave en cada cuenta conviene cerrar la ventana de la comanda por inactividad: si se deja abierta, el siguiente en la terminal opera con la clave del anterior. Sugerido: 60 segundos.",
                AutoSizeMode = LabelAutoSizeMode.Vertical
            };
            _lblRestAvisoInactividad.Appearance.ForeColor = ColorSemantico.Alerta;
            // UseForeColor must be true for the DevExpress appearance to apply the alert colour
            // set on the line above; without it the label keeps the default colour.
            _lblRestAvisoInactividad.Appearance.Options.UseForeColor = true;

            // Whole seconds from 0 to 3600, so at most one hour. The caption at 154 gives 0 as
            // "never close the window".
            _spnRestSegInactividad = new SpinEdit();
            _spnRestSegInactividad.Properties.IsFloatValue = false;
            _spnRestSegInactividad.Properties.MinValue = 0;
            _spnRestSegInactividad.Properties.MaxValue = 3600;

            _spnRestCoverArticulo = new SpinEdit();
            _spnRestCoverArticulo.Properties.IsFloatValue = false;
            _spnRestCoverArticulo.Properties.MinValue = 0;
            // The upper bound is int.MaxValue because the value is an article id and not a count.
            // 0 means no cover charge.
            _spnRestCoverArticulo.Properties.MaxValue = int.MaxValue;

            _spnRestProtectorMin = new SpinEdit();
            _spnRestProtectorMin.Properties.IsFloatValue = false;
            _spnRestProtectorMin.Properties.MinValue = 0;
            // The minutes ceiling reuses the form constant AnchoMaximoRotulo instead of a literal,
            // so changing that constant also changes this limit.
            _spnRestProtectorMin.Properties.MaxValue = AnchoMaximoRotulo;
            _spnRestProtectorMin.ToolTip = "Tras estos minutos sin tocar la pantalla, el plano de mesas se cubre con el logo de IxriZo alternando con el logo del negocio (el mismo del punto de venta, capturado en ESTA caja). El primer toque lo quita y no abre la mesa que queda debajo. No sale con una comanda, un cobro o un aviso de orden abierto. 0 = apagado.";

            _spnRestMinDesatendida = new SpinEdit();
            _spnRestMinDesatendida.Properties.IsFloatValue = false;
            _spnRestMinDesatendida.Properties.MinValue = 0;
            // Whole minutes from 0 to 600, so up to ten hours without activity before a table is
            // marked. 0 means never mark.
            _spnRestMinDesatendida.Properties.MaxValue = 600;

            _spnRestTasaIva = new SpinEdit();
            // The one fractional spinner. With Increment 0.5 and mask "n2", a value of 16 steps to
            // 16.50 and is shown with two decimals. The range is 0–100 because it is a percentage.
            _spnRestTasaIva.Properties.IsFloatValue = true;
            _spnRestTasaIva.Properties.MinValue = 0;
            _spnRestTasaIva.Properties.MaxValue = 100;
            _spnRestTasaIva.Properties.Increment = 0.5m;
            _spnRestTasaIva.Properties.EditMask = "n2";

            _txtRestLeyendaCuenta = new MemoEdit();
            // The footer legend is capped at 200 characters. Height 60 gives the memo several
            // visible lines instead of a single-line box.
            _txtRestLeyendaCuenta.Properties.MaxLength = 200;
            _txtRestLeyendaCuenta.Height = 60;

            // Registers all the editors and the warning label with the layout control in one call.
            // The AddItem calls below wrap these same instances, so each control appears once in
            // this list and once in a group.
            lc.Controls.AddRange(new System.Windows.Forms.Control[] {
                _chkRestFiltrarPlatillos, _chkRestMostrarPrecioBoton, _chkRestPedirPersonas,
                _chkRestPedirNotas, _chkRestPartidaFunciones, _chkRestPedirCantidad,
                _chkRestComidaRapida, _chkRestImprimirCuentaAuto,
                _chkRestImprimirPuntosCobro, _chkRestPagosEnCaja, _chkRestPagosCobroDirecto, _chkRestCobroTiempo,
                _chkRestSurtidoAuto, _chkRestOcultaModif, _chkRestClavePorCuenta,
                _chkRestClaveNumerica, _lblRestAvisoInactividad, _cboRestTamanoTarjetas,
                _cboRestAgrupadorInicial,
                _cboKioskoAgrupador, _spnRestGruposColumnas, _spnRestGruposFilas, _cboRestGruposAjuste,
                _spnRestMinDesatendida,
                _spnRestSegInactividad, _spnRestProtectorMin, _spnRestCoverArticulo,
                _chkRestCuentaCajero, _chkRestCuentaTiempo, _chkRestCuentaCancelados, _chkRestCuentaOrdenCat,
                _chkRestKitUnRenglon, _spnRestTasaIva,
                _txtRestLeyendaCuenta });

            // An empty caption plus TextVisible = false keeps the layout from drawing a label
            // column beside check boxes that already show their own text.
            grupoComportamiento.AddItem(string.Empty, _chkRestFiltrarPlatillos).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestMostrarPrecioBoton).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestPedirPersonas).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestPedirNotas).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestPartidaFunciones).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestPedirCantidad).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestComidaRapida).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestCobroTiempo).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestSurtidoAuto).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestOcultaModif).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestClavePorCuenta).TextVisible = false;
            grupoComportamiento.AddItem(string.Empty, _chkRestClaveNumerica).TextVisible = false;
            // From here the items keep a visible caption, because combos and spinners show no text
            // of their own. For numeric fields the caption carries the meaning of 0.
            grupoComportamiento.AddItem("Tamaño de las tarjetas de la comanda", _cboRestTamanoTarjetas);
            grupoComportamiento.AddItem("Agrupador al abrir la comanda", _cboRestAgrupadorInicial);
            grupoComportamiento.AddItem("Agrupador del kiosko de autoservicio", _cboKioskoAgrupador);
            grupoComportamiento.AddItem("Botones de grupos a lo ancho (0 = automático)", _spnRestGruposColumnas);
            grupoComportamiento.AddItem("Filas de botones de grupos (0 = automático)", _spnRestGruposFilas);
            grupoComportamiento.AddItem("Con columnas o filas fijadas", _cboRestGruposAjuste);
            grupoComportamiento.AddItem("Marcar la mesa como DESATENDIDA tras (minutos sin movimiento; 0 = no marcar)", _spnRestMinDesatendida);
            grupoComportamiento.AddItem("Cerrar la VENTANA de la comanda tras (segundos sin actividad; 0 = nunca — la cuenta queda viva)", _spnRestSegInactividad);
            grupoComportamiento.AddItem("Protector de pantalla del plano tras (minutos sin tocar la pantalla; 0 = apagado)", _spnRestProtectorMin);
            // The layout item around the warning label is kept in a field, unlike the others, so
            // code outside this method can reach the item itself and not only the label.
            _itemRestAvisoInactividad = grupoComportamiento.AddItem(string.Empty, _lblRestAvisoInactividad);
            _itemRestAvisoInactividad.TextVisible = false;
            // Both handlers are attached only after the label and its item exist, so
            // ActualizarAvisoInactividad never runs before they are built. Any change to either
            // control, including one made from code, triggers it.
            _chkRestClavePorCuenta.CheckedChanged += (_, __) => ActualizarAvisoInactividad();
            _spnRestSegInactividad.EditValueChanged += (_, __) => ActualizarAvisoInactividad();
            // The cover spinner is added after the warning item, so it sits below the warning in
            // the behaviour group.
            grupoComportamiento.AddItem("COVER: id del artículo con el que se cobra por persona (0 = sin cover)", _spnRestCoverArticulo);

            // The payment group holds only check boxes. _chkRestPagosCobroDirecto is placed right
            // after _chkRestPagosEnCaja because its text begins with "…" and reads as a
            // continuation of that option.
            grupoPagos.AddItem(string.Empty, _chkRestImprimirPuntosCobro).TextVisible = false;
            grupoPagos.AddItem(string.Empty, _chkRestPagosEnCaja).TextVisible = false;
            grupoPagos.AddItem(string.Empty, _chkRestPagosCobroDirecto).TextVisible = false;
            grupoPagos.AddItem(string.Empty, _chkRestImprimirCuentaAuto).TextVisible = false;

            // The printed-bill group is built here and added to root after the three groups
            // created at the top.
            var grupoCuenta = new LayoutControlGroup { Text = "La cuenta impresa" };
            root.Add(grupoCuenta);
            grupoCuenta.AddItem(string.Empty, _chkRestCuentaCajero).TextVisible = false;
            grupoCuenta.AddItem(string.Empty, _chkRestCuentaTiempo).TextVisible = false;
            grupoCuenta.AddItem(string.Empty, _chkRestCuentaCancelados).TextVisible = false;
            grupoCuenta.AddItem(string.Empty, _chkRestCuentaOrdenCat).TextVisible = false;
            grupoCuenta.AddItem(string.Empty, _chkRestKitUnRenglon).TextVisible = false;

            // The caption says an empty value falls back to the global rate. The spinner enforces
            // no such state here; the distinction is left to whatever code reads the value.
            grupoImpresion.AddItem("Tasa IVA restaurante (%) — vacío = usa global", _spnRestTasaIva);
            grupoImpresion.AddItem("Leyenda al pie del ticket 'Cuenta' (no fiscal)", _txtRestLeyendaCuenta);

            // The shared layout control and root group are passed on so more restaurant options
            // can be added to the same tab. This call comes after every group here has been
            // attached.
            AgregarOpcionesRestaurante(lc, root);
            return tab;
        }
    }
}
