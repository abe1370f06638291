/*
 * Builds the "Punto de venta" tab of the system configuration form. It creates every point-of-sale
 * editor, stores each one in a form field, and sets its range, mask, caption and tooltip. It hooks
 * the few change handlers that tie editors to each other, registers the editors with the tab's
 * layout control and places them into nine titled groups. The flow is strictly sequential: the
 * layout and its root group come first, then the groups, then the editors, then the placement, and
 * finally the finished page is returned. No setting is read from or saved to storage here, so the
 * fields are the only link between these editors and the form's other methods.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraLayout;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraTab;
using IxriZo.Core.Compras;
using IxriZo.Security;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema
    {
        /// <summary>
        /// Each call builds a fresh page and assigns new editor instances to the form's fields. If
        /// it ran twice, the fields would point at the second page's editors and the first page's
        /// editors would no longer be reachable through them.
        /// </summary>
        private XtraTabPage CrearTabPuntoVenta()
        {
            // The page caption is the text shown on the tab header. The page itself is what the
            // method returns, fully populated.
            var sinteg = new XtraTabPage { Text = "Punto de venta" };
            // CrearLayoutTab yields the layout control that hosts all the editors and, through the
            // out parameter, the root group that the nine section groups below hang from.
            var laySinteg = CrearLayoutTab(sinteg, out var grp);
            // The group captions are user-facing section titles. Every group starts empty and gets
            // its items only in the AddItem block near the end, so the source position of an
            // editor says nothing about its section.
            var grpPosDefaults = new LayoutControlGroup { Text = "Valores predeterminados" };
            var grpArticulos = new LayoutControlGroup { Text = "Qué se pregunta al capturar una partida" };
            var grpBusqueda = new LayoutControlGroup { Text = "Búsqueda de artículos" };
            var grpBascula = new LayoutControlGroup { Text = "Báscula" };
            var grpCobro = new LayoutControlGroup { Text = "Cobro y respaldo de la venta" };
            var grpAvanzado = new LayoutControlGroup { Text = "Pantalla del punto de venta" };
            // This checkbox is created before the remaining groups are declared, but it is placed
            // in grpAvanzado, "Pantalla del punto de venta", during the placement phase.
            _chkCajaNoFactura = new CheckEdit
            {
                Text = "Esta caja NO factura (oculta el switch Nota/Factura del punto de venta)",
                ToolTip =
                    "En una tienda de varias cajas suele facturar UNA sola. Con esto " +
                    "marcado, el punto de venta de ESTA caja no ofrece el camino.\n\n" +
                    "No sustituye al permiso de timbrar: desde el módulo de facturación " +
                    "se puede igual."
            };
            var grpTicketEnvio = new LayoutControlGroup { Text = "Envío del ticket al cliente" };
            var grpConteoCiclico = new LayoutControlGroup { Text = "Sugerir conteo cíclico en el POS" };
            var grpAutzRemota = new LayoutControlGroup { Text = "Autorización del supervisor" };

            // Each group is appended to the root group, so the sequence of these Add calls is the
            // top-to-bottom order of the sections on the tab.
            grp.Add(grpPosDefaults);
            grp.Add(grpArticulos);
            grp.Add(grpBusqueda);
            grp.Add(grpBascula);
            grp.Add(grpCobro);
            grp.Add(grpAvanzado);
            grp.Add(grpTicketEnvio);
            grp.Add(grpConteoCiclico);
            grp.Add(grpAutzRemota);

            // Both lookups come from the same factory and get no data source in this method. Their
            // lists of payment forms and salespeople have to be supplied before they can show a
            // choice.
            _lkpFormaPagoDefault = CrearLookUpSimple();
            _lkpPosVendedorDefault = CrearLookUpSimple();

            // This option and the preselection it disables both concern who the sale is attributed
            // to. With it on, the tooltip promises an empty salesperson that the cashier must fill
            // before paying.
            _chkPosExigeVendedor = new CheckEdit
            {
                Text = "Exigir elegir VENDEDOR antes de cobrar",
                ToolTip =
                    "De ahí sale la comisión. Sin esto, el punto de venta propone el " +
                    "vendedor ligado al usuario y, si no tiene ninguno, deja marcado EL " +
                    "PRIMERO DE LA LISTA — o sea que la venta se le paga a quien el sistema " +
                    "eligió por orden alfabético.\n\n" +
                    "Encendida, no se preselecciona a nadie y hay que elegirlo para pasar a cobrar."
            };
            // This one concerns quotes and orders taken over at the register, while the previous
            // one concerns new sales. Both are placed together in grpPosDefaults under the default
            // salesperson lookup.
            _chkPosConservaVendedorOrigen = new CheckEdit
            {
                Text = "Al cobrar una cotización o un pedido, conservar el VENDEDOR que lo levantó",
                ToolTip =
                    "Encendida (de fábrica): la venta se le atribuye —y la comisión se le " +
                    "devenga— a quien levantó la cotización o el pedido, aunque ya no esté " +
                    "en la lista de esta tienda, y cambiarlo en la caja pide el permiso " +
                    "«Cambiar el vendedor de una cotización o pedido» (se puede autorizar con " +
                    "supervisor).\n\n" +
                    "Apagada: la venta queda con el vendedor del cajero que cobra, como " +
                    "cualquier venta nueva."
            };
            // The tooltip calls this a global setting that overrides the register chosen in the
            // PC's conexion.ini. It is still placed among the defaults of this tab.
            _chkPosCajaPorCajero = new CheckEdit
            {
                Text = "Asignar caja por cajero (usa la caja asignada al usuario, ignorando la de este equipo)",
                ToolTip = "Si el usuario tiene una caja asignada, ESA caja se usa para REGISTRAR ventas/folios/pagos y se muestra en el POS, ignorando la caja del conexion.ini de esta PC. Config global."
            };

            // Plain checkboxes like these carry no tooltip, so their caption is the only guidance
            // the user sees.
            _chkPosSolicitarCliente = new CheckEdit { Text = "Solicitar cliente en ventas" };
            _chkPosSolicitarCantidad = new CheckEdit { Text = "Solicitar cantidad al capturar artículo" };
            // The tooltip's worked case: a client who asks for 2 and then 3 of the same item gets
            // two rows of 2 and 3 instead of one row of 5. It also says this needs the
            // ask-quantity box on.
            _chkPosUnaFilaPorPartida = new CheckEdit
            {
                Text = "Una fila por partida (cada captura entra como renglón aparte; el mismo artículo NO se suma al que ya está)",
                ToolTip =
                    "Al capturar un artículo, el POS pregunta la cantidad y la mete como un renglón nuevo. Si se vuelve a " +
                    "capturar el MISMO artículo, entra como otra partida en vez de sumarse a la anterior.\n\n" +
                    "Sirve donde cada partida es una entrega distinta y debe verse por separado en el ticket (el cliente que pide 2 y luego 3 se lleva dos renglones, no uno de 5).\n\n" +
                    "Requiere \"Solicitar cantidad al capturar artículo\": sin ese diálogo no hay dónde teclear la cantidad de cada partida."
            };
            // The handler is subscribed while the box is still unset. It therefore reacts to every
            // later change of Checked, whether the user clicks or code loads a saved value.
            _chkPosSolicitarCantidad.CheckedChanged += (_, _) => SincronizarUnaFilaPorPartida();
            // The tooltip fixes the in-strip capture order: quantity, price, discount, IVA, IEPS.
            // Items with tare, auxiliary quantity or box of 24 still use the pop-up window.
            _chkPosCapturaEnFranja = new CheckEdit
            {
                Text = "Capturar la partida en la franja de captura, sin la ventana emergente",
                ToolTip =
                    "Al escanear o teclear el código y dar Enter, lo que la ventana «Captura de partida» iba a pedir se " +
                    "captura en la franja, con Enter y en este orden: Cantidad (con «Solicitar cantidad»), Precio (con precio " +
                    "libre), Dcto. (descuento por línea), IVA e IEPS por línea. El último Enter agrega la partida al ticket; Esc " +
                    "la cancela. Mientras una partida está en captura no se cobra ni se suspende.\n\n" +
                    "El artículo con tara, cantidad auxiliar o caja de 24 sigue usando la ventana. Los mismos permisos y " +
                    "candados de precio que la ventana. Surte efecto al volver a abrir el punto de venta."
            };
            // Shown before the quantity is asked, for both the pop-up and the strip capture. The
            // tooltip excludes services, compound items and kits.
            _chkPosMuestraExistenciaCaptura = new CheckEdit
            {
                Text = "Mostrar la existencia del almacén al capturar el artículo (campo «Exist.»)",
                ToolTip =
                    "Enseña la existencia del almacén de esta caja —de la talla, si la hay— en cuanto se escanea el " +
                    "artículo, antes de pedir la cantidad, con la ventana o con la franja. Un servicio, un compuesto (sale " +
                    "por su receta) y un kit no la enseñan. Viene encendida."
            };
            // Per its tooltip, printing the chosen components also depends on the "Imprimir la
            // observación de la partida" option, because the components travel as the row's
            // observation.
            _chkPosKitsHabilitados = new CheckEdit
            {
                Text = "Kits / paquetes: al capturar un kit se eligen sus componentes y del almacén sale lo elegido, no el kit",
                ToolTip =
                    "Un artículo marcado como KIT (Catálogos → Paquetes y kits) pregunta sus componentes al capturarlo en el " +
                    "punto de venta, con el mismo selector del restaurante. La partida se lleva los componentes elegidos: se " +
                    "congelan con la venta, salen en el ticket con su precio de referencia y del almacén sale LO ELEGIDO, " +
                    "nunca el kit.\n\n" +
                    "Apagada = como siempre: el kit se vende y se descuenta como cualquier artículo. Encenderla cambia lo que " +
                    "sale del almacén de hoy en adelante; nada del histórico se reescribe.\n\nPara que el ticket imprima los " +
                    "componentes tiene que estar encendida también «Imprimir la observación de la partida» (Impresión → Tickets " +
                    "y formatos): los componentes viajan como la observación del renglón."
            };
            // Worked case from the tooltip's rule: with a list price of 100 and a client level of
            // 90, the ticket shows 100 with a 10 discount labelled "Descuento por volumen". The
            // amount charged is 90 either way.
            _chkPosPrecioComoDescuento = new CheckEdit
            {
                Text = "Mostrar el cambio de precio como descuento (precio de lista + \"Descuento por volumen\")",
                ToolTip =
                    "El renglón que sale por debajo del precio de lista (nivel 1) se imprime con el precio de LISTA y la " +
                    "diferencia como descuento, en vez de mostrar solo el precio rebajado.\n\n" +
                    "Aplica al nivel del CLIENTE, al escalón por VOLUMEN y a las ofertas de nivel. En el ticket se desglosa " +
                    "aparte, como \"Descuento por volumen\", para que el cliente vea cuánto se ahorró.\n\n" +
                    "No cambia ni un centavo de lo que se cobra: cambia cómo se ve. No afecta al precio negociado, al de " +
                    "combo ni a la venta por importe, donde el precio no viene de una lista."
            };
            // The tooltip says the check runs when moving to payment and names the offending
            // items. The box starts unchecked.
            _chkPosProhibePrecioCero = new CheckEdit
            {
                Text = "No permitir cobrar renglones en $0",
                ToolTip =
                    "Un renglón en cero es un REGALO, y hoy pasa sin que nadie lo declare: puede venir de un precio que nadie " +
                    "capturó, de un descuento del 100 % o de una cortesía que el cajero decidió por su cuenta. Los tres se ven " +
                    "idénticos en el ticket.\n\n" +
                    "Se revisa al pasar a cobrar y NOMBRA los artículos, para no tener que revisar el ticket entero.\n\n" +
                    "Nace apagada: hay negocios donde la muestra y la cortesía son parte del día."
            };
            // Cada cuántos segundos se re-consulta un artículo que el punto de venta
            // ya tiene en memoria para ver si cambió en el servidor.
            _spnCatalogoSondeo = new SpinEdit();
            // Whole seconds only: IsFloatValue false together with the n0 mask. The range is 0 to
            // 60, where 0 switches the re-check off.
            _spnCatalogoSondeo.Properties.IsFloatValue = false;
            _spnCatalogoSondeo.Properties.MinValue = 0;
            _spnCatalogoSondeo.Properties.MaxValue = 60;
            _spnCatalogoSondeo.Properties.EditMask = "n0";
            // The tooltip embeds the literal 60 as the maximum. It must be kept equal to MaxValue
            // above, or the help text and the editor will disagree.
            _spnCatalogoSondeo.ToolTip =
                "Cuántos segundos se da por bueno un artículo en memoria antes de volver a revisarlo.\n\n" +
                "El punto de venta guarda el artículo en memoria para no consultar la base en cada escaneo. Cada " +
                "artículo lleva la versión de su propia fila: pasado este tiempo, al volver a usarlo se revisa con una " +
                "consulta por llave (de todos los que la caja está usando a la vez) y, si cambió en otra caja o en " +
                "Administración —el IVA o el IEPS, el precio máximo, la receta, la marca de baja o de sin descuento—, " +
                "se vuelve a leer. Con los 2 segundos de fábrica, el escaneo siguiente al cambio ya lo trae.\n\n" +
                "En 0 se apaga: lo que está en memoria vale hasta cerrar el punto de venta (útil en una terminal con el " +
                "enlace malo). El máximo es " + 60 + " segundos.";
            // Minutes of inactivity, whole numbers from 0 to 480, so the longest allowed wait is 8
            // hours. 0 means the session never locks.
            _spnSesionInactividad = new SpinEdit();
            _spnSesionInactividad.Properties.IsFloatValue = false;
            _spnSesionInactividad.Properties.MinValue = 0;
            _spnSesionInactividad.Properties.MaxValue = 480;
            _spnSesionInactividad.Properties.EditMask = "n0";
            _spnSesionInactividad.ToolTip =
                "Minutos sin teclado ni ratón antes de bloquear la sesión. Pide la contraseña del MISMO usuario para " +
                "continuar; no cambia de usuario ni toca el corte.\n\n" +
                "Una terminal con la sesión de un gerente abierta es una llave maestra sobre la mesa: quien pase puede " +
                "cancelar una venta o abrir el cajón, y en la bitácora quedará el nombre del gerente.\n\n" +
                "NO bloquea si hay un diálogo abierto (cobro, autorización, captura): taparle el cobro a una caja con el " +
                "cliente enfrente es peor que el riesgo que cubre.\n\n" +
                "En 0 nunca bloquea, que es como venía funcionando el sistema.";
            // These three boxes have no tooltip. The IEPS caption states the CFDI cascade: IEPS is
            // computed on the base, and IVA on base plus IEPS.
            _chkPosSolicitarPrecio = new CheckEdit { Text = "Solicitar precio al capturar artículo" };
            _chkPosUsarIva = new CheckEdit { Text = "Usar IVA en punto de venta" };
            // Worked cascade: a base of 100 with 8% IEPS gives 8.00. IVA at 16% is then taken on
            // 108, giving 17.28, for a total of 125.28 rather than the 124.00 that taxing each on
            // the base alone would give.
            _chkPosUsarIeps = new CheckEdit { Text = "Usa IEPS en punto de venta (aplica la TasaIEPS del artículo con la cascada CFDI: IEPS sobre base, IVA sobre base+IEPS)" };
            // The tooltip says this only changes how the «IEPS por tasa» report labels the figure,
            // not any point-of-sale or ticket calculation.
            _chkIepsContribuyente = new CheckEdit
            {
                Text = "Este negocio PRODUCE, ENVASA o IMPORTA (es contribuyente del IEPS)",
                ToolTip =
                    "Apagada (lo normal): el negocio REVENDE bebidas ya gravadas —bar, " +
                    "vinatería, abarrotes—. No es contribuyente del IEPS en la enajenación " +
                    "(art. 19-II LIEPS), así que el IEPS que le cobra su proveedor es COSTO y " +
                    "el reporte de IEPS es de control interno, no una cifra por declarar." + Environment.NewLine + Environment.NewLine +
                    "Encendida: sí es contribuyente, traslada el IEPS de sus ventas y acredita " +
                    "el de sus compras." + Environment.NewLine + Environment.NewLine +
                    "NO cambia un solo cálculo del punto de venta ni del ticket: solo cambia " +
                    "lo que el reporte «IEPS por tasa» dice que ES esa cifra, para que nadie " +
                    "la confunda con un saldo a favor."
            };
            // Worked case of the caption's rule: a tax-inclusive price computing to 115.996 rounds
            // to 116.00. Extracting 16% IVA from that gives a base of 100.00 and IVA of 16.00, so
            // the parts always add up to the rounded price.
            _chkPosRedondeoPrecio = new CheckEdit { Text = "Redondear el precio CON impuestos a centavos (al más cercano; los impuestos se extraen del precio redondeado)" };
            // Decimal editor from 0 to 5 in 0.05 steps, shown with two decimals. That makes 100
            // increments from bottom to top.
            _spnPosRedondeoPaso = new SpinEdit();
            _spnPosRedondeoPaso.Properties.IsFloatValue = true;
            _spnPosRedondeoPaso.Properties.MinValue = 0;
            _spnPosRedondeoPaso.Properties.MaxValue = 5;
            _spnPosRedondeoPaso.Properties.Increment = 0.05M;
            _spnPosRedondeoPaso.Properties.EditMask = "n2";

            // Worked reading of the two discount editors together, per their tooltips: with a band
            // of 10 and a cap of 25, a cashier holding the discount permission applies 8 alone,
            // needs a supervisor for 15, and has 30 trimmed to 25 with a warning.
            _spnPosDescuentoSinAutorizacion = CrearSpinPorcentaje();
            _spnPosDescuentoSinAutorizacion.ToolTip =
                "Hasta este porcentaje, el cajero que YA tiene permiso para descontar lo aplica sin llamar " +
                "a nadie.\n\nPor encima se le pide la autorización de un supervisor, aunque tenga el permiso, " +
                "y esa autorización queda registrada con el nombre de quien la dio.\n\nEn 0 no hay banda: el " +
                "permiso alcanza para todo, que es como venía funcionando el sistema.\n\nAl cajero que NO tiene " +
                "el permiso se le sigue pidiendo autorización desde el primer peso: esta casilla APRIETA el " +
                "permiso, nunca lo afloja.";
            // A hard cap that a supervisor cannot lift. The tooltip says that when the item has
            // its own maximum, the tighter of the two wins, and that 0 means no cap.
            _spnPosDescuentoMaximo = CrearSpinPorcentaje();
            _spnPosDescuentoMaximo.ToolTip =
                "Tope DURO del descuento en esta caja: no lo levanta ni un supervisor.\n\nLo que se teclee " +
                "por encima se recorta a este porcentaje y se le avisa al cajero, en vez de recortarse en " +
                "silencio.\n\nSe aplica al descuento general del ticket, al de cada línea y al descuento " +
                "pactado del cliente. Si el artículo tiene su propio máximo, manda el más apretado de los " +
                "dos.\n\nEn 0 no hay tope, que es como venía funcionando el sistema.";
            // The upper bound comes from PisoUtilidadMaximo for the on-cost basis. That matches
            // the radio group's unselected state, which the tooltip says calculates on cost.
            _spnPrecioMargenMinimo = CrearSpinPorcentaje();
            _spnPrecioMargenMinimo.Properties.MaxValue = PisoUtilidadMaximo(BaseMargen.SobreCosto);
            _spnPrecioMargenMinimo.ToolTip =
                "Utilidad mínima que se espera de cada venta, medida con el MÉTODO DE UTILIDAD de arriba — el mismo " +
                "porcentaje que muestran el alta de artículos y «Actualizar precios».\n\nPor debajo del mínimo el punto " +
                "de venta AVISA y deja decidir al cajero. Por debajo del COSTO pide la autorización de un supervisor, que " +
                "queda registrada.\n\nSe compara sin impuestos, porque el costo está sin impuestos.\n\nEn 0 no se comprueba " +
                "nada, que es como venía funcionando el sistema. Los artículos sin costo capturado tampoco se comprueban: " +
                "un costo de cero aprobaría cualquier precio.";

            // Item values do not follow item positions. Index 0 carries value 1 (on cost) and
            // index 1 carries value 0 (on sale), so code must use EditValue, not SelectedIndex, to
            // know the basis.
            _rgMetodoUtilidad = new RadioGroup();
            _rgMetodoUtilidad.Properties.Items.AddRange(new[]
            {
                new RadioGroupItem(1,
                    MargenBase.NombreLargo(BaseMargen.SobreCosto) + ":  costo × (1 + %)"),
                new RadioGroupItem(0,
                    MargenBase.NombreLargo(BaseMargen.SobreVenta) + ":  costo ÷ (1 − %)")
            });
            _rgMetodoUtilidad.Properties.Columns = 1;
            // Index -1 leaves both options unselected. This is the "not yet chosen" state the
            // tooltip describes, distinct from either basis.
            _rgMetodoUtilidad.SelectedIndex = -1;
            _lblMetodoUtilidadNota = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical
            };
            _lblMetodoUtilidadNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            // The tooltip's numbers traced: cost 100 at 30% on cost is 100 × 1.30 = 130.00. On
            // sale it is 100 ÷ (1 − 0.30) = 142.857, shown as 142.86. At 100% the on-sale divisor
            // becomes zero, so that margin can never reach 100%.
            _rgMetodoUtilidad.ToolTip =
                "Sobre qué se mide el porcentaje de utilidad en TODO el sistema: la ficha del artículo, «Actualizar " +
                "precios», el precio al recibir mercancía, el repreciado tras una compra, la utilidad mínima y los " +
                "reportes.\n\nCon costo de $100 y 30 %: sobre el costo el precio es $130.00; sobre el precio de venta " +
                "es $142.86, porque el 30 % es de lo que se cobra.\n\nEs UNA opción para toda la empresa (no usa " +
                "«Aplicar a»). Cambiarla NO mueve ningún precio: solo cambia cómo se captura y cómo se lee el porcentaje. " +
                "El margen sobre la venta nunca llega a 100 %.\n\nMientras no se elija, los precios se calculan sobre " +
                "el costo y cada reporte conserva su porcentaje de siempre.";
            // Subscribed only after SelectedIndex is set to -1, so building the editor does not
            // run CambioMetodoUtilidad. Later changes, including ones made by code, do run it.
            _rgMetodoUtilidad.SelectedIndexChanged += CambioMetodoUtilidad;

            // With the text editor disabled, only the three listed phrases can be picked, never
            // typed text.
            _cboOfertaBajoCosto = new ComboBoxEdit();
            _cboOfertaBajoCosto.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cboOfertaBajoCosto.Properties.Items.AddRange(new object[]
            {
                "Avisar y dejar guardar",
                "Ofrecer recortarla al mínimo",
                "No dejar guardarla"
            });
            // The tooltip notes that an offer by price level cannot be trimmed, so the middle
            // choice does not apply to those offers.
            _cboOfertaBajoCosto.ToolTip =
                "Qué hacer cuando una OFERTA deja artículos por debajo del mínimo de utilidad.\n\nSe revisa AL " +
                "GUARDAR la oferta, no al cobrar: una oferta se publica a todas las cajas de una vez, y guardarla es el " +
                "último momento en que hay alguien mirando la pantalla.\n\n«Recortarla» calcula el mayor descuento que " +
                "respeta el mínimo y lo propone; nunca cambia lo capturado sin preguntar. Una oferta por NIVEL de precio " +
                "no se puede recortar.";
            // The first box sets the tax switch's starting position in the POS. The second decides
            // whether the cashier may flip that switch at all.
            _chkPosImpuestos = new CheckEdit { Text = "Impuestos (interruptor encendido por defecto en el POS — aplica IVA e IEPS)" };
            _chkPosImpuestosEditable = new CheckEdit { Text = "Permite modificar estado de impuestos en punto de venta (si se desmarca, el interruptor queda bloqueado)" };
            _chkPosPrecioIncluyeIva = new CheckEdit { Text = "Precio de venta incluye IVA" };

            // The tooltip says each price change is logged as old to new, with user and date, and
            // feeds the price changes report.
            _chkPreciosGuardaHistorial = new CheckEdit
            {
                Text = "Guardar historial de cambios de precio",
                ToolTip = "Registra en bitácora cada cambio de precio (viejo→nuevo, usuario, fecha) para el reporte de Cambios de precio."
            };
            // These captions name their own conditions. The per-line discount still requires a
            // permission, and free price lets the price be edited at capture.
            _chkPosPermiteDescuentoIndividual = new CheckEdit { Text = "Permite modificar descuento individual (por línea, requiere permiso)" };
            _chkPosPideDescuentoLinea = new CheckEdit { Text = "Pide descuento por línea (lo pregunta al agregar el artículo)" };
            _chkPosVenderPrecioLibre = new CheckEdit { Text = "Vender a precio libre (permite editar el precio al capturar el artículo)" };
            _chkPosHabilitaUnidadEntrada = new CheckEdit { Text = "Habilitar unidad de entrada/salida (alternar entre unidad de venta y de compra: caja, pieza, paquete)" };
            _chkPosSolicitarIva = new CheckEdit { Text = "Solicitar IVA al capturar artículo (permite editar el % de IVA por línea)" };
            _chkPosSolicitarIeps = new CheckEdit { Text = "Solicitar IEPS al capturar artículo (permite editar el % de IEPS por línea)" };
            _chkPosSolicitarObservaciones = new CheckEdit { Text = "Solicitar observaciones al guardar venta" };
            _chkPosOcultarExistenciasBusqueda = new CheckEdit { Text = "Ocultar existencias de otros almacenes en búsqueda de artículos" };
            // The previous box hides the whole per-warehouse detail. This one keeps the detail but
            // shows only the row of the warehouse selected for this register.
            _chkPosExistenciaSoloAlmacen = new CheckEdit
            {
                Text = "Mostrar solo la existencia del almacén de esta caja (búsqueda de artículos)",
                ToolTip =
                    "En la búsqueda de artículos (Ctrl+B), el detalle \"Existencia por almacén\" muestra un renglón por " +
                    "almacén. Al marcar esto, solo se muestra el del almacén seleccionado en esta caja.\n\n" +
                    "Se diferencia de la casilla de arriba: aquella esconde el detalle completo."
            };
            _chkPosOcultarNivelesBusqueda = new CheckEdit { Text = "Ocultar niveles de precio en búsqueda de artículos" };
            // The undo button's caption says it demands the same permission as removing a line, so
            // it adds no new way around that permission.
            _chkPosBusquedaTouch = new CheckEdit { Text = "Búsqueda de artículos TOUCH (categorías + fotos) al presionar Ctrl+B / lupa" };
            _chkPosTouchDeshacer = new CheckEdit { Text = "Botón «↶ Deshacer» en la búsqueda TOUCH: quita lo último que se agregó por error (pide el mismo permiso que quitar una partida)" };
            // The tooltip limits this to the sales note and says it takes effect when the point of
            // sale is reopened.
            _chkPosVentanaSimplificada = new CheckEdit
            {
                Text = "Ventana simplificada en la nota de venta: cliente a la vista, captura arriba y el cobro en un panel fijo a la derecha (sin la pestaña Pagos)",
                ToolTip =
                    "La misma nota de venta, con los mismos botones, teclas, candados y permisos, acomodada para el " +
                    "cajero. La tasa de impuestos (el interruptor del IVA) queda a la vista; documento y precio libre " +
                    "van a «Opciones de la venta». Solo la nota de venta: compras, cotizaciones y pedidos no cambian. " +
                    "Se ve al volver a abrir el punto de venta."
            };
            // Its tooltip makes it depend on both the simplified window and the touch search being
            // on for this register.
            _chkPosVentanaTactil = new CheckEdit
            {
                Text = "Con la búsqueda TOUCH: acomodo táctil (el ticket, la búsqueda por categorías en medio y el cobro con botones y teclado)",
                ToolTip = "Solo cuenta con la ventana simplificada y la búsqueda TOUCH encendidas en esta caja."
            };
            // Both prerequisite boxes named in the tactile option's tooltip call the same handler,
            // so toggling either one re-runs AplicarHabilitadosVentanaTactil.
            _chkPosVentanaSimplificada.CheckedChanged += (_, _) => AplicarHabilitadosVentanaTactil();
            _chkPosBusquedaTouch.CheckedChanged += (_, _) => AplicarHabilitadosVentanaTactil();
            // Three fixed choices for an item that belongs to two volume groups. With the text
            // editor disabled, only these can be selected.
            _cmbPosVolumenTraslape = new ComboBoxEdit();
            _cmbPosVolumenTraslape.Properties.Items.AddRange(new object[]
            {
                "Tomar la suma más alta",
                "Manda el grupo de menor orden",
                "No permitirlo (se revisa al guardar el grupo)"
            });
            _cmbPosVolumenTraslape.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
            _cmbPosVolumenTraslape.ToolTip =
                "Precios → «Precio por volumen, sumando por grupo»: los artículos de un grupo suman su cantidad "
                + "para su escalón de precio. Si un artículo cae en DOS grupos (su familia en uno y su tipo en otro), "
                + "¿con qué suma se busca su escalón?" + Environment.NewLine + Environment.NewLine
                + "• La suma más alta: el cliente nunca paga más por estar en dos grupos (de fábrica)." + Environment.NewLine
                + "• El grupo de menor orden: manda el que va primero en el catálogo." + Environment.NewLine
                + "• No permitirlo: el catálogo no deja guardar un grupo que se encima con otro.";
            // Whole numbers from 0 to 20, where 0 means no cap. The tooltip says the client's own
            // level is never hidden and that what is charged does not change.
            _spnPosNivelMaximo = new SpinEdit();
            _spnPosNivelMaximo.Properties.IsFloatValue = false;
            _spnPosNivelMaximo.Properties.MinValue = 0;
            _spnPosNivelMaximo.Properties.MaxValue = 20;
            _spnPosNivelMaximo.Properties.EditMask = "n0";
            _spnPosNivelMaximo.ToolTip =
                "Hasta que nivel de precio ve el cajero en la consulta del punto de venta." + Environment.NewLine + Environment.NewLine
                + "La consulta ensena TODOS los niveles, mayoreo incluido. El cajero los tiene a la vista con el cliente "
                + "enfrente, y el que iba a pagar menudeo acaba llevandose el de mayoreo «porque ahi dice». No falla nada: "
                + "se ve en el margen del mes." + Environment.NewLine + Environment.NewLine
                + "El nivel que el CLIENTE ya tiene NUNCA se oculta: es el precio que la caja va a cobrar, y esconderlo "
                + "dejaria al cajero mirando cifras que no coinciden con el total." + Environment.NewLine + Environment.NewLine
                + "0 = sin tope (se ven todos), que es como esta hoy. Esto NO cambia lo que se cobra.";

            // The tooltip says invoicing is only offered, never stamped automatically, and only
            // for a client with an RFC on a ticket that is not cancelled.
            _chkPosOfreceFacturar = new CheckEdit
            {
                Text = "Al terminar la venta, ofrecer facturar el ticket",
                ToolTip =
                    "El cliente dice «si quiero factura» cuando ya pago, y el cajero tiene que acordarse " +
                    "de ir a otra pantalla y buscar el folio. Muy seguido no se acuerda: el cliente se va " +
                    "con la promesa de que al rato se la mandan, y esa factura o se hace tarde —fuera del " +
                    "mes, que es un problema para quien la deduce— o no se hace." + Environment.NewLine + Environment.NewLine +
                    "Se OFRECE, jamas se timbra solo: un CFDI solo se corrige cancelandolo ante el SAT." + Environment.NewLine + Environment.NewLine +
                    "Y no aparece siempre: solo cuando de verdad se puede facturar — cliente con RFC y " +
                    "ticket no cancelado. Nace APAGADA porque es una pregunta mas entre el cajero y el " +
                    "siguiente cliente."
            };
            // The tooltip says this does nothing unless cyclic counting is configured with more
            // than zero items per day. It also says it never appears during a sale in progress and
            // asks once per register per day.
            _chkConteoCiclicoPos = new CheckEdit
            {
                Text = "Sugerir el conteo cíclico entre venta y venta",
                ToolTip =
                    "El inventario cíclico (más abajo, en Movimientos → Inventario) ya decide qué toca " +
                    "contar hoy; esto solo decide si el punto de venta lo OFRECE al cajero, dentro de la " +
                    "ventana de días y horas de aquí abajo." + Environment.NewLine + Environment.NewLine +
                    "No interrumpe el cobro: si hay una venta en curso no aparece, y solo pregunta una " +
                    "vez por caja al día." + Environment.NewLine + Environment.NewLine +
                    "Requiere que el conteo cíclico esté configurado (artículos por día > 0); si no, esta " +
                    "casilla no hace nada. APAGADA de fábrica."
            };
            // Day values run 1 for Monday through 7 for Sunday, joined by the comma separator when
            // several are checked. This numbering differs from .NET DayOfWeek, where Sunday is 0
            // and Monday is 1, so comparisons need a mapping.
            _cboConteoCiclicoDias = new CheckedComboBoxEdit();
            _cboConteoCiclicoDias.Properties.SeparatorChar = ',';
            _cboConteoCiclicoDias.Properties.Items.Add(new CheckedListBoxItem("1", "Lunes"));
            _cboConteoCiclicoDias.Properties.Items.Add(new CheckedListBoxItem("2", "Martes"));
            _cboConteoCiclicoDias.Properties.Items.Add(new CheckedListBoxItem("3", "Miércoles"));
            _cboConteoCiclicoDias.Properties.Items.Add(new CheckedListBoxItem("4", "Jueves"));
            _cboConteoCiclicoDias.Properties.Items.Add(new CheckedListBoxItem("5", "Viernes"));
            _cboConteoCiclicoDias.Properties.Items.Add(new CheckedListBoxItem("6", "Sábado"));
            _cboConteoCiclicoDias.Properties.Items.Add(new CheckedListBoxItem("7", "Domingo"));
            _cboConteoCiclicoDias.ToolTip = "Días en que se sugiere. Ninguno marcado = todos los días.";

            // Both time editors use the 24-hour HH:mm mask for editing and display, so 22:00 and
            // 02:00 are entered as written.
            _tedConteoCiclicoDesde = new TimeEdit();
            _tedConteoCiclicoDesde.Properties.Mask.EditMask = "HH:mm";
            _tedConteoCiclicoDesde.Properties.DisplayFormat.FormatString = "HH:mm";
            _tedConteoCiclicoDesde.Properties.EditFormat.FormatString = "HH:mm";
            _tedConteoCiclicoHasta = new TimeEdit();
            _tedConteoCiclicoHasta.Properties.Mask.EditMask = "HH:mm";
            _tedConteoCiclicoHasta.Properties.DisplayFormat.FormatString = "HH:mm";
            _tedConteoCiclicoHasta.Properties.EditFormat.FormatString = "HH:mm";
            // The chained assignment gives both editors the same tooltip. It explains that a
            // window whose start is later than its end, such as 22:00 to 02:00, crosses midnight.
            _tedConteoCiclicoDesde.ToolTip = _tedConteoCiclicoHasta.ToolTip =
                "Sin capturar las dos horas, la sugerencia vale todo el día. Admite una franja que cruce la medianoche "
                + "(de las 22:00 a las 02:00), para el negocio de turno nocturno.";

            // Starts unchecked so that counts stay blind. Showing the expected number would defeat
            // the count as a control.
            _chkConteoCiclicoExistencia = new CheckEdit
            {
                Text = "Mostrar la existencia del sistema mientras se captura",
                ToolTip =
                    "APAGADA de fábrica a propósito: es la misma doctrina del conteo CIEGO que ya usa el doble " +
                    "conteo (Movimientos → Inventario). Enseñarle al que cuenta el número que el sistema espera " +
                    "es enseñarle el número que se quiere confirmar sin haberlo enseñado, y el conteo deja de " +
                    "servir como control." + Environment.NewLine + Environment.NewLine +
                    "Enciéndala solo si esto es un chequeo rápido y no un conteo que se vaya a auditar."
            };
            // The tooltip says the request is answered by whoever holds the same permission being
            // requested. The first answer, at the register or remote, is the one that counts.
            _chkAutzRemota = new CheckEdit
            {
                Text = "Permitir pedir la autorización a distancia (IxriZo ToGo, en la app o la web)",
                ToolTip =
                    "El cuadro de autorización del supervisor ofrece «Pedir a distancia»: la solicitud le llega a " +
                    "«Autorizaciones pendientes» de IxriZo ToGo con qué se pide, en qué caja, a qué hora, quién la " +
                    "pide y su motivo. La aprueba o rechaza quien tenga el MISMO permiso que se pide, tecleando su " +
                    "usuario y contraseña del punto de venta. El cuadro se queda abierto hasta que alguien autoriza " +
                    "ahí con su clave o la contestan a distancia; lo que ocurra primero es lo que vale." + Environment.NewLine + Environment.NewLine +
                    "Apagada = como siempre: solo se autoriza en la caja. Para que la solicitud aparezca al instante " +
                    "en la web y la app abiertas hacen falta las credenciales de ToGo (Administración → IxriZo " +
                    "ToGo); sin ellas aparece al abrir la bandeja."
            };
            // A required reason applies only to remote requests. At the register the reason stays
            // optional.
            _chkAutzRemotaMotivo = new CheckEdit
            {
                Text = "Exigir el motivo para pedirla a distancia",
                ToolTip =
                    "Quien aprueba a distancia no está viendo la caja: el motivo es lo único que le dice por qué se " +
                    "pide. Viene encendida. En la caja, el motivo siempre es opcional y, si se escribe, queda en " +
                    "la bitácora de autorizaciones."
            };
            // Unlike the other numeric editors on this tab, the minimum here is 1, so a request
            // always lives at least one minute and 0 cannot be used to mean "off".
            _spnAutzRemotaMinutos = new SpinEdit();
            _spnAutzRemotaMinutos.Properties.IsFloatValue = false;
            _spnAutzRemotaMinutos.Properties.MinValue = 1;
            _spnAutzRemotaMinutos.Properties.MaxValue = 60;
            _spnAutzRemotaMinutos.Properties.EditMask = "n0";
            _spnAutzRemotaMinutos.ToolTip =
                "Cuánto tiempo sigue viva una solicitud que nadie contesta (de 1 a 60; 5 de fábrica). Al caducar, " +
                "ToGo ya no deja aprobarla y el cuadro de la caja lo dice; el cajero puede volver a pedirla. Si el " +
                "cajero cierra el cuadro, la solicitud se cancela en ese momento.";
            // The permission's display text is fetched once, when the tooltip string is built.
            // Renaming the permission later does not update a tab that is already built.
            _chkConteoCiclicoCosto = new CheckEdit
            {
                Text = "Mostrar el costo del artículo mientras se captura",
                ToolTip =
                    "Esta casilla SOLA no enseña nada: el costo solo se pinta si además el usuario de la caja "
                    + "tiene el permiso «" + PermisosPresentacion.TextoDe("FUNC_INV_COSTOS", null) + "» (FUNC_INV_COSTOS). "
                    + "Encender esto sin ese permiso no le abre el costo a nadie que hoy no lo vea."
            };

            // The tooltip says the message uses the same calculation as the ticket's «usted
            // ahorró» line and appears only when an offer was applied.
            _chkPosAvisaOferta = new CheckEdit
            {
                Text = "Avisar en pantalla cuando una oferta o promoción alcanza a la partida",
                ToolTip =
                    "Cuando una oferta alcanza a la partida, el precio simplemente cambia: el cajero no tiene forma "
                    + "de confirmarle al cliente que el 2x1 del letrero de verdad se aplicó — y el cliente pregunta." + Environment.NewLine + Environment.NewLine
                    + "El aviso dice QUÉ se aplicó y cuánto se ahorró, con la MISMA cuenta con la que el ticket imprime "
                    + "«usted ahorró»." + Environment.NewLine + Environment.NewLine
                    + "No sale en cada partida: sin oferta aplicada no hay mensaje."
            };
            // The choice affects the grid row and the printed ticket together. Already-charged
            // sales keep the text they were saved with, and an empty chosen field falls back to
            // the other one.
            _chkPosTextoDescripcion = new CheckEdit
            {
                Text = "Usar la DESCRIPCIÓN del artículo en lugar de su Nombre (grid del punto de venta y ticket)",
                ToolTip =
                    "El artículo tiene Nombre y Descripción; aquí se elige con cuál aparece en el punto de venta.\n\n"
                    + "Afecta a los DOS a la vez —el renglón del grid y el texto impreso en el ticket— porque el ticket "
                    + "imprime el texto que se guardó con la venta. No pueden separarse: el cajero vería una cosa y el "
                    + "cliente se llevaría otra del mismo renglón.\n\n"
                    + "Las ventas YA cobradas NO cambian: conservan el texto con el que se vendieron, que es lo que "
                    + "debe decir una reimpresión.\n\n"
                    + "Si el campo elegido está vacío en un artículo, se usa el otro."
            };
            // Confirmation covers four removal paths: toolbar button, Supr, Alt+E and the touch
            // cart. The delete permission is required whether or not this box is on.
            _chkPosConfirmarBorrarPartida = new CheckEdit
            {
                Text = "Confirmar antes de borrar una partida de la venta (pregunta nombrando el artículo)",
                ToolTip =
                    "Al quitar un renglón de la venta, el POS pregunta \"¿Desea borrar el artículo «X» de la venta?\" "
                    + "con Sí / No, en vez de borrarlo directo.\n\n"
                    + "Aplica a las cuatro formas de quitarlo: el botón de la barra, la tecla Supr, Alt+E y el carrito "
                    + "de la búsqueda touch.\n\n"
                    + "APAGADA por omisión: en un mostrador se borra y recaptura decenas de veces al día. Enciéndala "
                    + "donde el problema es el otro: el renglón que desaparece de un Supr accidental y se cobra de "
                    + "menos sin que nadie lo note.\n\n"
                    + "Quién PUEDE borrar es aparte: eso lo decide el permiso "
                    + "\"Borrar una partida de la venta en curso (POS)\" en Puestos y permisos, y se exige aunque "
                    + "esta casilla esté apagada."
            };
            // Per the tooltip, only item lines are restored, never payments, client or general
            // discount. The backup is cleared on save, cancel or clear, and expires after 24
            // hours.
            _chkPosAutoguardaBorrador = new CheckEdit
            {
                Text = "Respaldar el documento en curso y ofrecer recuperarlo si la ventana se cierra o se va la luz",
                ToolTip =
                    "Cada pocos segundos se respaldan las partidas capturadas en el disco de ESTA caja. Si la " +
                    "caja se apaga a media captura, al volver a abrir ofrece recuperarlas en vez de obligar a " +
                    "recapturarlas con el cliente enfrente.\n\n" +
                    "Aplica a la venta, la compra, la cotización y el pedido, cada uno con su propio respaldo: " +
                    "una compra de proveedor con cien renglones cuesta lo mismo de recapturar que un ticket.\n\n" +
                    "Se recuperan SOLO los artículos. El cliente o proveedor, las formas de pago y el descuento " +
                    "general se vuelven a capturar: un pago resucitado sería dinero que quizá ya se cobró, y un " +
                    "descuento pudo haber necesitado la autorización de un supervisor.\n\n" +
                    "No crea ningún documento: no lleva folio, no toca existencias y no aparece en reportes. Para " +
                    "guardar una venta a propósito y volver a ella está F11, que la deja como cotización.\n\n" +
                    "El respaldo se borra al guardar, al cancelar y al limpiar el documento, y vence solo a las " +
                    "24 horas.\n\n" +
                    "ENCENDIDA por omisión: no cambia ningún importe ni ningún papel; apagarla solo hace que una " +
                    "caída cueste recapturar el ticket.",
            };
            // Plain checkboxes whose captions describe the whole behavior. Guided payments moves
            // with Enter from payment form to amount and then either adds another payment or asks
            // for change.
            _chkPosIconosGrandes = new CheckEdit { Text = "Iconos grandes en la barra del punto de venta (32 px; los botones se hacen más altos)" };
            _chkPosMontoPrevio = new CheckEdit { Text = "Preguntar Monto previo en F8 (a granel: capturar $ y calcular la cantidad con el precio)" };
            _chkPosPagosGuiado = new CheckEdit { Text = "Pagos guiados por teclado (Enter: forma de pago → monto → si falta agrega otra; si cubre pregunta el cambio y cobra)" };
            // Auto-accept skips the OK confirmation of the weight that was read.
            _chkPosBasculaAutoAceptar = new CheckEdit
            {
                Text = "Báscula: auto-aceptar el peso leído (sin confirmar con Aceptar)"
            };
            // Scale read time in milliseconds, whole numbers from 100 to 60000 in steps of 100, so
            // from a tenth of a second up to one minute.
            _spnPosBasculaTiempoLectura = new SpinEdit();
            _spnPosBasculaTiempoLectura.Properties.IsFloatValue = false;
            _spnPosBasculaTiempoLectura.Properties.MinValue = 100;
            _spnPosBasculaTiempoLectura.Properties.MaxValue = 60000;
            _spnPosBasculaTiempoLectura.Properties.Increment = 100;
            _spnPosBasculaTiempoLectura.Properties.EditMask = "n0";
            // Three independent questions after a sale, all placed in grpTicketEnvio with the
            // Cloud API button below them.
            _chkPosPreguntarWhatsApp = new CheckEdit { Text = "Preguntar enviar ticket por WhatsApp al terminar la venta" };
            _chkPosPreguntarEmail = new CheckEdit { Text = "Preguntar enviar ticket por correo al terminar la venta" };
            _chkPosPreguntarImpresionTrasEnvio = new CheckEdit { Text = "Preguntar por impresión después de enviar el ticket" };
            _btnConfigurarWaCloud = new SimpleButton { Text = "Configurar Cloud API…" };
            // Each click opens a new WhatsApp Cloud API configuration dialog, modal and owned by
            // this form. The dialog result is not used here.
            _btnConfigurarWaCloud.Click += (_, _) =>
                new IxriZo.Ventas.FrmWhatsAppCloudConfig().ShowDialog(this);
            // The free item needs an authorization per its caption. The code field's "0" is only a
            // grey prompt shown while the box is empty, not a stored value.
            _chkPosArticuloLibre = new CheckEdit { Text = "Habilitar Artículo Libre (precio/nombre manual con autorización)" };
            _txtPosArticuloLibreClave = new TextEdit { Properties = { NullValuePrompt = "0" } };

            // IVA rate as a percentage from 0 to 100 in half-point steps, shown with two decimals.
            _spnPosTasaIva = new SpinEdit();
            _spnPosTasaIva.Properties.IsFloatValue = true;
            _spnPosTasaIva.Properties.MinValue = 0;
            _spnPosTasaIva.Properties.MaxValue = 100;
            _spnPosTasaIva.Properties.Increment = 0.5M;
            _spnPosTasaIva.Properties.EditMask = "n2";

            // Font size editor from 6 to 36, starting at 9. The M suffix makes the starting value
            // a decimal, the numeric type SpinEdit works with.
            _spnPosGridFontSize = new SpinEdit();
            _spnPosGridFontSize.Properties.MinValue = 6; _spnPosGridFontSize.Properties.MaxValue = 36;
            _spnPosGridFontSize.Properties.IsFloatValue = true; _spnPosGridFontSize.Properties.Increment = 1;
            _spnPosGridFontSize.EditValue = 9M;
            _chkPosRenglonesIntercalados = new CheckEdit { Text = "Intercalar color y blanco en las filas del punto de venta" };
            _chkPosMostrarMiniatura = new CheckEdit { Text = "Mostrar miniatura al escanear artículo" };
            // Thumbnail display time in whole seconds from 1 to 30, starting at 5.
            _spnPosMiniaturaSeg = new SpinEdit();
            _spnPosMiniaturaSeg.Properties.MinValue = 1; _spnPosMiniaturaSeg.Properties.MaxValue = 30;
            _spnPosMiniaturaSeg.Properties.IsFloatValue = false; _spnPosMiniaturaSeg.EditValue = 5M;
            // The upload button's handler is wired here. The preview zooms the image to fit, has
            // its context menu switched off, and is kept at least 120 pixels tall in the layout.
            _btnSubirLogoPOS = new SimpleButton { Text = "Subir logo personalizado..." };
            _btnSubirLogoPOS.Click += BtnSubirLogoPOS_Click;
            _picLogoPOSPreview = new PictureEdit();
            _picLogoPOSPreview.Properties.SizeMode = PictureSizeMode.Zoom;
            _picLogoPOSPreview.Properties.ShowMenu = false;
            _picLogoPOSPreview.MinimumSize = new Size(0, 120);

            // Decimales a los que redondea el POS los importes de ticket y totales.
            _txtArtDecimales = new TextEdit();

            // Registers the editors with the layout control's Controls collection. The AddItem
            // calls below then decide the section and position of each one.
            laySinteg.Controls.AddRange(new Control[]
            {
                _chkCajaNoFactura, _lkpFormaPagoDefault, _chkPosCajaPorCajero,
                _lkpPosVendedorDefault, _chkPosExigeVendedor, _chkPosConservaVendedorOrigen,
                _chkPosSolicitarCliente, _chkPosSolicitarCantidad, _chkPosUnaFilaPorPartida, _chkPosSolicitarPrecio,
                _chkPosKitsHabilitados, _chkPosCapturaEnFranja, _chkPosMuestraExistenciaCaptura,
                _chkPosProhibePrecioCero,
                _spnSesionInactividad,
                _chkPosHabilitaUnidadEntrada,
                _chkPosSolicitarObservaciones,
                _chkPosConfirmarBorrarPartida, _chkPosMontoPrevio,
                _chkPosArticuloLibre, _txtPosArticuloLibreClave,
                _chkPosOcultarExistenciasBusqueda, _chkPosExistenciaSoloAlmacen,
                _chkPosOcultarNivelesBusqueda,
                _chkPosTextoDescripcion,
                _chkPosAvisaOferta,
                _spnPosNivelMaximo,
                _cmbPosVolumenTraslape,
                _chkPosOfreceFacturar,
                _chkPosBasculaAutoAceptar, _spnPosBasculaTiempoLectura,
                _chkPosPagosGuiado,
                _chkPosAutoguardaBorrador,
                _chkPosBusquedaTouch, _chkPosTouchDeshacer,
                _chkPosVentanaSimplificada, _chkPosVentanaTactil,
                _chkPosIconosGrandes, _spnPosGridFontSize, _chkPosRenglonesIntercalados,
                _txtArtDecimales,
                _chkPosMostrarMiniatura, _spnPosMiniaturaSeg,
                _btnSubirLogoPOS, _picLogoPOSPreview,
                _chkPosPreguntarWhatsApp, _chkPosPreguntarEmail, _chkPosPreguntarImpresionTrasEnvio,
                _btnConfigurarWaCloud,
                _chkConteoCiclicoPos, _cboConteoCiclicoDias,
                _tedConteoCiclicoDesde, _tedConteoCiclicoHasta,
                _chkConteoCiclicoExistencia, _chkConteoCiclicoCosto,
                _chkAutzRemota, _chkAutzRemotaMotivo, _spnAutzRemotaMinutos
            });

            // TextVisible = false hides the layout label so only the checkbox's own caption shows.
            // Editors with a visible label, such as the two lookups, get their caption from the
            // AddItem text.
            grpPosDefaults.AddItem(string.Empty, _chkPosCajaPorCajero).TextVisible = false;
            grpPosDefaults.AddItem("Forma de pago predeterminada", _lkpFormaPagoDefault);
            grpPosDefaults.AddItem("Vendedor predeterminado", _lkpPosVendedorDefault);
            grpPosDefaults.AddItem(string.Empty, _chkPosExigeVendedor).TextVisible = false;
            grpPosDefaults.AddItem(string.Empty, _chkPosConservaVendedorOrigen).TextVisible = false;

            // Items appear in each group in the order AddItem is called for it. This block sets
            // the capture options' order, with the two numeric timers placed among the checkboxes.
            grpArticulos.AddItem(string.Empty, _chkPosSolicitarCliente).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosSolicitarCantidad).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosUnaFilaPorPartida).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosSolicitarPrecio).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosCapturaEnFranja).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosMuestraExistenciaCaptura).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosKitsHabilitados).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosProhibePrecioCero).TextVisible = false;
            // Two labelled numeric editors: minutes for the session lock, and seconds for
            // re-checking a cached item, where 0 means never.
            grpArticulos.AddItem("Bloquear sesión tras (minutos sin actividad)", _spnSesionInactividad);
            grpArticulos.AddItem("Revisar si el artículo cambió cada (segundos, 0 = nunca)", _spnCatalogoSondeo);
            grpArticulos.AddItem(string.Empty, _chkPosHabilitaUnidadEntrada).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosSolicitarObservaciones).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosConfirmarBorrarPartida).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosMontoPrevio).TextVisible = false;
            grpArticulos.AddItem(string.Empty, _chkPosArticuloLibre).TextVisible = false;
            grpArticulos.AddItem("Clave del artículo libre", _txtPosArticuloLibreClave);

            // The search group gets four checkboxes here, and the price-level cap only later. That
            // call order puts the cap last in the group.
            grpBusqueda.AddItem(string.Empty, _chkPosOcultarExistenciasBusqueda).TextVisible = false;
            grpBusqueda.AddItem(string.Empty, _chkPosExistenciaSoloAlmacen).TextVisible = false;
            grpBusqueda.AddItem(string.Empty, _chkPosOcultarNivelesBusqueda).TextVisible = false;
            grpBusqueda.AddItem(string.Empty, _chkPosTextoDescripcion).TextVisible = false;
            // The offer notice is the first item of grpAvanzado, because its AddItem call runs
            // before the rest of that group's items.
            grpAvanzado.AddItem(string.Empty, _chkPosAvisaOferta).TextVisible = false;
            // Offering an invoice goes to the top of grpTicketEnvio, above the WhatsApp, email and
            // print questions added further down.
            grpTicketEnvio.AddItem(string.Empty, _chkPosOfreceFacturar).TextVisible = false;
            // The cyclic count section reads top to bottom as: switch, days, start time, end time,
            // then the two visibility options.
            grpConteoCiclico.AddItem(string.Empty, _chkConteoCiclicoPos).TextVisible = false;
            grpConteoCiclico.AddItem("Días", _cboConteoCiclicoDias);
            grpConteoCiclico.AddItem("De las", _tedConteoCiclicoDesde);
            grpConteoCiclico.AddItem("A las", _tedConteoCiclicoHasta);
            grpConteoCiclico.AddItem(string.Empty, _chkConteoCiclicoExistencia).TextVisible = false;
            grpConteoCiclico.AddItem(string.Empty, _chkConteoCiclicoCosto).TextVisible = false;
            // Remote authorization section: the switch, the reason requirement, then the expiry in
            // minutes.
            grpAutzRemota.AddItem(string.Empty, _chkAutzRemota).TextVisible = false;
            grpAutzRemota.AddItem(string.Empty, _chkAutzRemotaMotivo).TextVisible = false;
            grpAutzRemota.AddItem("La solicitud caduca a los (minutos)", _spnAutzRemotaMinutos);
            // Appended after the search checkboxes, so it becomes the last item of grpBusqueda.
            grpBusqueda.AddItem("Nivel de precio maximo a mostrar (0 = todos)", _spnPosNivelMaximo);
            // Added before the guided-payment and backup boxes, so the overlap rule becomes the
            // first item of grpCobro.
            grpCobro.AddItem("Artículo en dos grupos de volumen", _cmbPosVolumenTraslape);

            // Scale section: the auto-accept switch, then the read time in milliseconds.
            grpBascula.AddItem(string.Empty, _chkPosBasculaAutoAceptar).TextVisible = false;
            grpBascula.AddItem("Báscula: tiempo de lectura (ms)", _spnPosBasculaTiempoLectura);

            // These follow the overlap combo already placed in grpCobro.
            grpCobro.AddItem(string.Empty, _chkPosPagosGuiado).TextVisible = false;
            grpCobro.AddItem(string.Empty, _chkPosAutoguardaBorrador).TextVisible = false;
            // The no-invoice switch comes second in grpAvanzado, after the offer notice, followed
            // by the touch and window options.
            grpAvanzado.AddItem(string.Empty, _chkCajaNoFactura).TextVisible = false;
            grpAvanzado.AddItem(string.Empty, _chkPosBusquedaTouch).TextVisible = false;
            grpAvanzado.AddItem(string.Empty, _chkPosTouchDeshacer).TextVisible = false;
            grpAvanzado.AddItem(string.Empty, _chkPosVentanaSimplificada).TextVisible = false;
            grpAvanzado.AddItem(string.Empty, _chkPosVentanaTactil).TextVisible = false;
            grpAvanzado.AddItem(string.Empty, _chkPosIconosGrandes).TextVisible = false;
            // Labelled editors in the display section: font size, number of decimals, thumbnail
            // duration and the logo preview, each shown with its AddItem caption.
            grpAvanzado.AddItem("Tamaño de letra para punto de venta", _spnPosGridFontSize);
            grpAvanzado.AddItem(string.Empty, _chkPosRenglonesIntercalados).TextVisible = false;
            grpAvanzado.AddItem("Decimales en los importes (punto de venta y ticket)", _txtArtDecimales);
            grpAvanzado.AddItem(string.Empty, _chkPosMostrarMiniatura).TextVisible = false;
            grpAvanzado.AddItem("Miniatura: duración (segundos)", _spnPosMiniaturaSeg);
            grpAvanzado.AddItem(string.Empty, _btnSubirLogoPOS).TextVisible = false;
            grpAvanzado.AddItem("Vista previa logo", _picLogoPOSPreview);
            // The send-ticket questions follow the invoice offer in the same group, and the Cloud
            // API button closes it with its own label.
            grpTicketEnvio.AddItem(string.Empty, _chkPosPreguntarWhatsApp).TextVisible = false;
            grpTicketEnvio.AddItem(string.Empty, _chkPosPreguntarEmail).TextVisible = false;
            grpTicketEnvio.AddItem(string.Empty, _chkPosPreguntarImpresionTrasEnvio).TextVisible = false;
            grpTicketEnvio.AddItem("WhatsApp Cloud API", _btnConfigurarWaCloud);
            // The page is handed back with every group filled. The fields assigned above now point
            // at the editors living on this page.
            return sinteg;
        }
    }
}
