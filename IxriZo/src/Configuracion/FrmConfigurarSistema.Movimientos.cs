/*
 * Builds the "Movimientos" tab of the system settings form, with one editor for each inventory,
 * cost, counting and shrinkage option. Each editor is stored in a form field, where the rest of
 * the partial class can reach it. The editors are created first and registered as children of the
 * layout control in three batches. Only then are they placed into three groups under the tab's
 * root with AddItem, and the order of those AddItem calls, not the order of creation, sets the
 * order on screen. Explanations live in tooltips and word-wrapped labels, and no setting value is
 * loaded or saved here.
 */
using DevExpress.XtraEditors;
using System;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {
        private DevExpress.XtraTab.XtraTabPage CrearTabMovimientos()
        {
            // The page's Text is the caption of the tab. Everything created below ends up inside
            // this page, and the same page is returned at the end.
            var pg = new DevExpress.XtraTab.XtraTabPage { Text = "Movimientos" };
            // CrearLayoutTab gives back two things: lc, the layout control that every editor must
            // be added to as a child, and root, through the out parameter, which receives the
            // three section groups in the order they are added (Inventario, the legacy log group,
            // then shrinkage).
            var lc = CrearLayoutTab(pg, out var root);

            // Although it is called grpCostos, this group is titled "Inventario" and holds almost
            // every editor of the tab. That includes returns, counts, exit limits, cyclic
            // counting, cost method and printing options, not just costs.
            var grpCostos = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Inventario" };
            root.Add(grpCostos);

            // Assigned without var, so it is a form field and not a local. Every editor created
            // this way stays reachable after the method returns, and that is how its value can be
            // read back later.
            _chkMovSolicitarMotivo    = new CheckEdit { Text = "Solicitar motivo al ajustar" };
            // Tooltip paragraphs are separated with "\n\n" here and with Environment.NewLine twice
            // further down. Both give a blank line between paragraphs in the tooltip.
            _chkDevRequiereCliente = new CheckEdit { Text = "Exigir CLIENTE al registrar una devolución", ToolTip =
                "Sin cliente, la devolución no se puede auditar después: de ese dato salen el abono a su cuenta y "
                + "la reversa de sus puntos, así que la mercancía vuelve al almacén y el dinero queda sin dueño.\n\n"
                + "Nace apagada porque la devolución de mostrador a público en general es legítima, y exigir "
                + "cliente ahí trabaría la caja." };
            // The permission name is turned into display text by PermisosPresentacion.TextoDe
            // once, when the tab is built, and the result is concatenated into a fixed string. The
            // tooltip therefore shows that text as it was at build time and does not follow later
            // changes.
            _chkDevExigeTicket  = new CheckEdit { Text = "Exigir el TICKET de la venta para devolver", ToolTip =
                "Contra un ticket, el sistema ya verifica renglón por renglón que el artículo estuviera ahí y que "
                + "no se devuelva más de lo vendido. SIN ticket no se verifica nada: cualquier artículo, en "
                + "cualquier cantidad.\n\n"
                + "Entra al almacén mercancía que quizá nunca salió, y sale del cajón el dinero que la paga. No "
                + "falla ni avisa: el faltante aparece meses después en el conteo físico, sin forma de saber de "
                + "qué devolución salió.\n\n"
                + "Nace apagada porque hay negocios que devuelven sin ticket todos los días. Encendida, el "
                + "supervisor puede autorizar la excepción caso por caso (permiso «" + IxriZo.Security.PermisosPresentacion.TextoDe("FUNC_DEV_SIN_REQUISITOS", null) + "»)." };
            // The long tooltip only describes the behaviour. The checkbox itself carries just a
            // true/false state, and nothing in this method links it to the per-item "Permite venta
            // sin existencia" flag it mentions.
            _chkMovPermitirNegativo   = new CheckEdit { Text = "Permitir inventario negativo", ToolTip =
                "Apagada (como nace): no se vende ni se saca lo que el sistema dice que no hay. El punto de venta avisa al capturar y antes de cobrar, el restaurante al capturar y al "
                + "mandar a cocina, la lavandería al recibir la ropa, y los traspasos, ajustes y mermas al guardar; "
                + "siempre nombrando el artículo.\n\n"
                + "Encendida: todo eso sale aunque la existencia quede en negativo. Sirve cuando la mercancía llega "
                + "antes que su captura; lo negativo es la señal de que falta capturar una entrada.\n\n"
                + "Se guarda para ESTA caja. Un artículo marcado «Permite venta sin existencia» (ficha del artículo "
                + "→ Configuración) sale siempre, con esta casilla como sea. Los lotes y los rollos nunca bajan de "
                + "cero: son piezas físicas.\n\n"
                + "Lo que ya se consumió —la cuenta ya servida, la ropa ya recibida— se asienta aunque quede en "
                + "negativo, y se avisa." };
            _chkMovSalidaCaducidadPeps= new CheckEdit { Text = "Salidas de caducidad PEPS (en salidas/ventas de artículos con lote o caducidad NO pregunta: descuenta de las caducidades más antiguas primero)" };
            _chkMovConciliarConteo    = new CheckEdit { Text = "Conciliar movimientos durante el conteo físico (suma/resta a lo contado las ventas/entradas ocurridas entre la captura y la aplicación del conteo)" };
            // Worked example of what the caption promises: typing "2 CAJA x24" means 2 × 24 = 48
            // units in the sale unit, and a box cost of $240 becomes 240 / 24 = $10 per unit.
            _chkInvHabilitaUnidadEntrada = new CheckEdit { Text = "Capturar en unidad de entrada al mover almacén (compras, traspasos y ajustes aceptan \"2 CAJA x24\": la cantidad se multiplica por el factor y el costo se divide)" };
            _chkConteoHabilitaUnidadEntrada = new CheckEdit { Text = "Capturar en unidad de entrada al contar inventario (el conteo físico deja teclear cajas; lo contado se guarda siempre en unidad de venta)" };

            _chkInvSoloAlmacenCaja = new CheckEdit { Text = "Esta caja solo mueve SU almacén (si se activa, las pantallas de movimiento ofrecen únicamente el almacén configurado en esta caja; si se desactiva —predeterminado—, se pueden elegir todos)" };
            // The eight leading spaces in Text indent the note visually under the option it
            // explains. The label has no behaviour of its own and is placed in the group like any
            // other editor.
            _lblInvSoloAlmacenCaja = new LabelControl
            {
                Text = "        El DESTINO de un traspaso nunca se acota: si se acotara, la mercancía solo podría moverse al mismo "
                     + "almacén del que salió. Si esta caja no tiene almacén capturado, o el suyo no está entre los que el "
                     + "usuario puede ver, no se acota nada — esta opción solo puede QUITAR almacenes, nunca abrir uno que "
                     + "el candado de franquicia haya cerrado.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            };
            // WordWrap together with AutoSizeMode Vertical lets the label keep the group's width
            // and grow in height to fit the wrapped text, instead of stretching the layout
            // sideways. Each long label below repeats this pair for the same reason.
            _lblInvSoloAlmacenCaja.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            _chkInvDocUbicacion = new CheckEdit { Text = "Imprimir la UBICACIÓN debajo de cada artículo en el acuse de almacén (el rack donde vive; apagada de fábrica)" };
            _chkInvDocFamilia   = new CheckEdit { Text = "Imprimir la FAMILIA debajo de cada artículo en el acuse de almacén" };
            // A single note explains both checkboxes above it (location and family under each item
            // on the warehouse receipt). It is placed after both of them in the group.
            _lblInvDocExtras = new LabelControl
            {
                Text = "        El acuse es el papel con el que alguien GUARDA la mercancía: sin el rack impreso "
                     + "tiene que preguntar o adivinar, y lo que se guarda en el lugar equivocado no queda "
                     + "perdido, queda peor —el sistema dice que hay y en el anaquel no aparece, así que se "
                     + "vuelve a comprar—. Salen DEBAJO del artículo y sangrados, nunca pegados a su nombre, "
                     + "y nunca recortados: un rack acortado se lee como un rack VÁLIDO distinto. El artículo "
                     + "sin rack capturado imprime «(sin ubicación)» y el pie dice cuántos son, para "
                     + "distinguir «falta asignarles lugar» de «el sistema se comió el dato». Se aplican "
                     + "igual en hoja y en rollo.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            };
            _lblInvDocExtras.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            _chkInvExistenciasAux      = new CheckEdit { Text = "Mostrar la unidad auxiliar en Existencias (su nombre y la existencia auxiliar por almacén, la misma del Kardex; vacía en los artículos que no la manejan; apagada de fábrica)" };
            // El orden del documento de surtido — sin ubicaciones capturadas el papel no cambia un renglón
            _chkInvSurtidoRecorrido    = new CheckEdit { Text = "El documento de surtido sale en el orden en que se camina la bodega", ToolTip =
                "La lista de lo que hay que surtir sale en el orden en que la sucursal capturo su pedido, que no "
                + "tiene nada que ver con donde esta la mercancia: quien surte recorre la bodega de ida y de vuelta "
                + "y busca el mismo pasillo tres veces." + Environment.NewLine + Environment.NewLine
                + "Usa el ORDEN del rack capturado en Ubicaciones del almacen; sin capturar, ordena por su codigo "
                + "(A-01, A-02, B-01)." + Environment.NewLine + Environment.NewLine
                + "SIN ubicaciones capturadas el papel NO cambia un renglon, asi que puede quedarse encendida en "
                + "cualquier bodega. Los articulos sin rack salen al final y se dicen." };

            // Two separate checkboxes, one for stock movements and one for purchases, so each
            // screen can be switched on its own. The label that follows explains why purchases
            // jump to the cost instead of adding the row outright.
            _chkInvCapturaRapida      = new CheckEdit { Text = "Al escanear, agregar el renglón sin preguntar la cantidad (mermas, ajustes, traspasos y devoluciones)" };
            _chkComprasCapturaRapida  = new CheckEdit { Text = "En COMPRAS, al escanear dejar la cantidad en 1 y saltar al COSTO" };
            _lblCapturaRapida = new LabelControl
            {
                Text = "        Sirve para recibir o levantar una salida con el lector en la mano: se escanea pieza por pieza "
                     + "en vez de teclear 1 y Enter en cada renglón. Son DOS casillas porque el riesgo es distinto: en una "
                     + "compra falta además el COSTO, que decide la utilidad de todo lo que se venda después, así que ahí la "
                     + "cantidad se resuelve sola pero el cursor va al costo — el renglón JAMÁS entra con el costo que el "
                     + "artículo traía de antes. Un artículo PESABLE nunca se agrega con 1: eso sería registrar un peso que "
                     + "nadie midió. Y si el código trae el peso o las piezas, ésa manda.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            };
            _lblCapturaRapida.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // El doble conteo ciego — y la tolerancia, que sin ella no se podría encender
            _chkConteoDoble = new CheckEdit
            {
                Text = "El conteo físico se VERIFICA contando otra vez (el ajuste sale solo donde las dos capturas coinciden)",
                ToolTip = "El ajuste del conteo es la única operación del sistema que mueve existencias sin un "
                        + "documento detrás: no hay factura, no hay proveedor y no hay cliente que reclame. Un "
                        + "error de captura —100 donde eran 1000— saca 900 unidades con una sola tecla."
                        + Environment.NewLine + Environment.NewLine
                        + "Ese error NUNCA se reclama: aparece en el conteo SIGUIENTE, meses después, cuando ya "
                        + "nadie puede decir de qué captura salió." + Environment.NewLine + Environment.NewLine
                        + "Encendida, la pantalla del conteo estrena la casilla «SEGUNDA CAPTURA»: al marcarla el "
                        + "primer conteo se OCULTA —también la diferencia y la existencia del sistema, que lo "
                        + "delatan— y se vuelve a contar a ciegas. Lo que no coincide no se aplica: se recuenta.",
            };
            // Sub-option of the double count. Its leading spaces line it up under the checkbox
            // above it, but it holds its own independent state.
            _chkConteoDobleTodo = new CheckEdit
            {
                Text = "        …y verificar TODOS los renglones, no solo los que difieren del sistema",
                ToolTip = "Apagada (recomendada): solo se verifica lo que MOVERÍA existencia. El renglón que "
                        + "cuadró no ajusta nada aunque nadie lo verifique, así que exigirlo cuesta un segundo "
                        + "recorrido completo del almacén para no cambiar ningún número."
                        + Environment.NewLine + Environment.NewLine
                        + "Encendida: el conteo doble ciego de verdad. Caza además el renglón que cuadró POR "
                        + "ACCIDENTE —se tecleó 100, el sistema decía 100, y en el anaquel hay 95—.",
            };
            _chkConteoDobleOtro = new CheckEdit
            {
                Text = "        …y la segunda captura tiene que ser de OTRA persona",
                ToolTip = "Es lo único que convierte el doble conteo en un control contra el faltante "
                        + "deliberado y no solo contra el error de captura: contarse a uno mismo no "
                        + "verifica nada." + Environment.NewLine + Environment.NewLine
                        + "Aviso para el negocio de un solo usuario: ahí no habría quien verifique y "
                        + "ningún ajuste podría aplicarse.",
            };
            // A plain TextEdit with no mask, so the tolerance arrives as free text and has to be
            // parsed wherever it is read. Using the tooltip's own numbers, weighings of 10.002 and
            // 9.998 differ by 0.004, so any tolerance of at least 0.004 treats them as equal.
            _txtConteoDobleTol = new TextEdit { ToolTip =
                "Cuánto pueden diferir las dos capturas y seguir contando como iguales. En 0 se exige coincidencia "
                + "exacta." + Environment.NewLine + Environment.NewLine
                + "Existe por el artículo a GRANEL: pesar 10 kg dos veces da 10.002 y 9.998, y con tolerancia cero "
                + "todo lo que se pesa saldría como discrepancia — el que cuenta aprendería a ignorar el aviso, y "
                + "con él el que sí importaba." };
            _lblConteoDoble = new LabelControl
            {
                Text = "        Aplicar CIERRA el conteo, así que lo que quede sin verificar se queda fuera del ajuste y necesita "
                     + "un conteo nuevo: la pantalla lo dice ANTES de aplicar y por omisión no aplica. Con la casilla apagada "
                     + "nada cambia — el conteo se captura y se aplica exactamente como hoy.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            };
            _lblConteoDoble.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // The two exit-limit fields are plain TextEdits, shown with "($)" captions further
            // down. Per their tooltips, 0 in the first means no authorization is ever asked, and 0
            // in the second means no ceiling.
            _txtSalidaLibre  = new TextEdit { ToolTip =
                "Valor hasta el que un ajuste de salida, una merma o un desperdicio pasan SOLOS. En 0 no se exige "
                + "nada, que es como se comporta hoy." + Environment.NewLine + Environment.NewLine
                + "El permiso de salida es BINARIO: quien lo tiene puede sacar CUALQUIER cantidad de lo que sea. Es "
                + "el equivalente en almacén de un retiro de caja sin tope — y ese error no se reclama: la mercancía "
                + "no llama por teléfono, y el faltante aparece meses después en el conteo físico sin saber de qué "
                + "ajuste salió." + Environment.NewLine + Environment.NewLine
                + "Se mide en VALOR y no en cantidad: 500 plumas y 5 refrigeradores no son lo mismo. Y sobre el "
                + "MOVIMIENTO COMPLETO, porque por renglón el candado se salta partiendo la merma en cincuenta líneas." };
            _txtSalidaMaximo = new TextEdit { ToolTip =
                "Techo absoluto: por encima NO se puede, aunque haya supervisor. En 0 no hay techo."
                + Environment.NewLine + Environment.NewLine
                + "Un máximo que se salta autorizando no limita cuánto se saca: limita a quién hay que llamar — y "
                + "con la fila esperando se llama." };
            _lblSalidaTope = new LabelControl
            {
                Text = "        Aplica a los ajustes de SALIDA, la merma y el desperdicio: lo que saca mercancía sin un "
                     + "documento detrás. La venta, el traspaso y la devolución a proveedor quedan fuera — ahí hay un "
                     + "tercero que reclama, y meterlas al tope trabaría la operación de todos los días por un control "
                     + "que no protege nada. Quien autoriza necesita FUNC_INV_SALIDA_ALTA.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            };
            _lblSalidaTope.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // Start of the cyclic-count options: items per day plus one cadence in days for each
            // of classes A, B and C. The four fields are plain TextEdits with no range checks at
            // this point.
            _txtCicloPorDia = new TextEdit
            {
                ToolTip = "Cuantos articulos se proponen contar cada dia. En 0 esta APAGADO y la pantalla del conteo no cambia en nada."
                        + Environment.NewLine + Environment.NewLine
                        + "Un conteo fisico completo es un paro: se hace una o dos veces al año, y entre uno y otro nadie "
                        + "sabe que falta. El faltante que aparece en diciembre pudo ocurrir en marzo, y para entonces no hay "
                        + "de donde reconstruir que paso." + Environment.NewLine + Environment.NewLine
                        + "Contando unos pocos cada dia, en un año el catalogo queda cubierto, la tienda nunca cierra y el "
                        + "faltante se descubre con semanas y no con meses."
            };
            _txtCicloDiasA = new TextEdit
            {
                ToolTip = "Cada cuantos dias se quiere contar un articulo de clase A — el 20 % que concentra el 80 % del "
                        + "valor guardado en el almacen. Ahi esta el dinero y ahi hay que mirar seguido."
            };
            // The class B cadence field is created without a tooltip. Its caption in the group
            // ("…un clase B cada (días)") is the only explanation shown for it.
            _txtCicloDiasB = new TextEdit();
            _txtCicloDiasC = new TextEdit
            {
                ToolTip = "La cadencia mas lenta. La usan tambien los articulos sin valor capturado: no tienen ventas que "
                        + "justifiquen atencion, pero tampoco se pueden dejar fuera para siempre — ahi es donde se esconde "
                        + "lo que ya no esta y nadie extraña."
            };
            // Worked example from the label: class A at 45 days against a 30-day goal is 15 days
            // late (ratio 1.5), while class C at 200 against 365 is still 165 days early (ratio
            // about 0.55). Measured either way, the class A item comes first.
            _lblCiclo = new LabelControl
            {
                Text = "        Salen primero los mas ATRASADOS respecto de la cadencia de SU clase: un clase A con 45 dias "
                     + "sobre una meta de 30 va antes que un clase C con 200 sobre una meta de 365. El desempate entre igual "
                     + "de atrasados cambia cada dia a proposito — si el almacenista pudiera predecir la lista, sabria que "
                     + "articulos NO van a salir nunca —, y las dos cajas de la tienda reciben la MISMA lista el mismo dia "
                     + "para no contar dos veces lo mismo.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            };
            _lblCiclo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // The combo offers three plain strings, so a selection reads back as one of these
            // texts, or index 0 to 2. Renaming or reordering an item changes what any code reading
            // it receives.
            _cmbMovMetodoCosto = new DevExpress.XtraEditors.ComboBoxEdit();
            _cmbMovMetodoCosto.Properties.Items.AddRange(new object[] { "Promedio", "Último", "PEPS" });

            // Checking the tooltip's numbers: the simple average of prices is (10 + 110) / 2 =
            // $60. Weighted by stock it is (1000 × 10 + 1 × 110) / 1001 = 10110 / 1001 ≈ $10.10
            // per piece.
            _chkInvCostoPonderado = new DevExpress.XtraEditors.CheckEdit
            {
                Text = "El costo PROMEDIO se pondera por existencia (no promediar precios a secas)",
                ToolTip = "Apagado (como siempre): el promedio es el de los PRECIOS de compra registrados, sin mirar cuánto "
                        + "se compró de cada uno. Comprar 1,000 piezas a $10 y luego 1 pieza a $110 deja el promedio en $60, "
                        + "cuando lo que hay en el anaquel costó $10.10 la pieza." + Environment.NewLine + Environment.NewLine
                        + "Encendido: el promedio es lo que de verdad costó la mercancía que hay." + Environment.NewLine + Environment.NewLine
                        + "Ese número es el que se congela en el renglón de cada venta, así que de él salen la utilidad del "
                        + "periodo, la valuación del inventario y el aviso de «esta venta no deja margen»." + Environment.NewLine + Environment.NewLine
                        + "Encenderlo NO reescribe nada de lo ya vendido —eso está congelado—, pero sí cambia la utilidad de "
                        + "las ventas de aquí en adelante.",
            };

            // Second group on the page, holding only the legacy log switch and the parity-check
            // button. Its title marks it as a debugging section, separate from the daily inventory
            // options.
            var grpDepuracionLegacy = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Depuración de bitácora (legacy)" };
            root.Add(grpDepuracionLegacy);

            _chkMovEscribirLegacy     = new CheckEdit { Text = "Escribir bitácora legacy MovimientosAlmacen (compatibilidad)" };
            _btnMovVerificarParidad   = new DevExpress.XtraEditors.SimpleButton { Text = "Verificar paridad de bitácora…" };
            // The handler is subscribed once, right when the button is created, so each click
            // raises BtnMovVerificarParidad_Click once for this button instance.
            _btnMovVerificarParidad.Click += BtnMovVerificarParidad_Click;

            // First batch registered as children of the layout control. It covers every editor
            // created up to this point except the shrinkage ones. The editors created after this
            // line are registered in the second batch further down, because they do not exist yet.
            lc.Controls.AddRange(new Control[] { _chkDevExigeTicket, _chkDevRequiereCliente, _chkMovSolicitarMotivo, _chkMovPermitirNegativo,
                _chkMovSalidaCaducidadPeps,
                _chkMovConciliarConteo, _chkInvHabilitaUnidadEntrada, _chkConteoHabilitaUnidadEntrada,
                _cmbMovMetodoCosto, _chkInvCostoPonderado,
                _chkInvSoloAlmacenCaja, _lblInvSoloAlmacenCaja,
                _chkInvCapturaRapida, _chkComprasCapturaRapida, _lblCapturaRapida,
                _chkInvSurtidoRecorrido, _chkInvDocUbicacion, _chkInvDocFamilia, _lblInvDocExtras, _chkInvExistenciasAux,
                _chkConteoDoble, _chkConteoDobleTodo, _chkConteoDobleOtro, _txtConteoDobleTol, _lblConteoDoble,
                _txtSalidaLibre, _txtSalidaMaximo, _lblSalidaTope,
                _txtCicloPorDia, _txtCicloDiasA, _txtCicloDiasB, _txtCicloDiasC, _lblCiclo,
                _chkMovEscribirLegacy, _btnMovVerificarParidad });

            // AddItem wraps the control in a layout item and returns it. Setting TextVisible to
            // false hides the item's caption, because a checkbox already shows its own text. This
            // checkbox is the first item of the group, added before the rest.
            grpCostos.AddItem(string.Empty,                      _chkMovSolicitarMotivo)   .TextVisible = false;

            // Created after the first AddRange, so it belongs to the second batch of layout
            // children. Its tooltip warns about the combination with Método de costo = Último, but
            // nothing here links the two editors.
            _chkInvCostoPropaga = new CheckEdit
            {
                Text    = "El costo de una compra alcanza a los DEMAS almacenes (ultimo costo)",
                ToolTip = "Apagado (como siempre): el costo vive por almacen, porque lo que hay en cada bodega costo lo que costo."
                        + Environment.NewLine + Environment.NewLine
                        + "Encendido: al comprar en un almacen, el ULTIMO costo se copia a los demas almacenes que ya manejan ese "
                        + "articulo. Sirve en el negocio que compra por una bodega central y surte a las sucursales por traspaso: "
                        + "ahi las sucursales nunca ven una compra y su ultimo costo se queda congelado en el de hace años."
                        + Environment.NewLine + Environment.NewLine
                        + "El PROMEDIO de los otros almacenes NO se toca: dice lo que costo la mercancia que ellos tienen enfrente. "
                        + "Solo lo recibe el almacen que no tiene existencia o no tiene costo capturado, porque si no sus ventas "
                        + "se costearian en cero." + Environment.NewLine + Environment.NewLine
                        + "AVISO: con Metodo de costo = Ultimo, encender esto hace que las demas sucursales costeen sus ventas al "
                        + "precio de la compra nueva, incluidas las piezas que les costaron menos.",
            };

            // Checking the tooltip's example: base 100 plus 8 of IEPS gives 108. IVA at 16 % of
            // 108 is 17.28, and 108 + 17.28 = 125.28. Treating IEPS as cost leaves the entry at
            // 108.00 instead of 100.00.
            _chkIepsEsCosto = new CheckEdit
            {
                Text    = "El IEPS que se le paga al proveedor es COSTO del articulo",
                ToolTip = "No es lo mismo que el IVA. El IVA que se le paga al proveedor se ACREDITA contra el que se "
                        + "traslada al vender, asi que no es costo de la mercancia. El IEPS, para quien no es productor ni "
                        + "importador, NO se puede acreditar: es costo." + Environment.NewLine + Environment.NewLine
                        + "Encendido (lo normal en una tienda): una Coca comprada en $125.28 -100 de base, 8 de IEPS y "
                        + "17.28 de IVA- entra al almacen costando $108.00, no $100.00." + Environment.NewLine + Environment.NewLine
                        + "Apagado: el IEPS sale del costo. Se apaga SOLO si el negocio es PRODUCTOR o IMPORTADOR, que si es "
                        + "contribuyente del impuesto y si lo acredita." + Environment.NewLine + Environment.NewLine
                        + "Al encenderlo sube el costo de lo que lleva IEPS en las compras FUTURAS y con el baja la utilidad "
                        + "que reportan sus ventas — ese numero estaba inflado. Lo ya comprado conserva su costo y lo ya "
                        + "vendido esta congelado: ningun reporte de un mes cerrado se mueve. El articulo sin IEPS no cambia "
                        + "un centavo." + Environment.NewLine + Environment.NewLine
                        + "Solo aplica si el costo se captura CON impuestos incluidos.",
            };

            _chkInvDesglosaImpuestos = new CheckEdit
            {
                Text    = "El documento de almacen imprime el IVA y el IEPS por SEPARADO",
                ToolTip = "Hasta ahora el acuse imprimia un solo renglon «Impuestos» con los dos sumados."
                        + Environment.NewLine + Environment.NewLine
                        + "En una compra son de naturaleza distinta: el IVA se ACREDITA y el IEPS -para quien no es "
                        + "productor ni importador- es COSTO. Revueltos no se pueden casar contra el comprobante del "
                        + "proveedor ni contra la poliza, que es para lo unico que sirve archivar el acuse."
                        + Environment.NewLine + Environment.NewLine
                        + "Un renglon en cero no se imprime: la compra sin IEPS no gasta un renglon en el."
                        + Environment.NewLine + Environment.NewLine
                        + "La compra REGISTRADA ANTES de esta version no se desglosa: guardo los dos impuestos sumados "
                        + "y repartirlos hoy seria inventar. Ahi el papel imprime el total de impuestos, como siempre.",
            };

            _chkInvEtiquetasEntrada = new CheckEdit
            {
                Text    = "Ofrecer imprimir etiquetas al recibir mercancia",
                ToolTip = "Al guardar una COMPRA, una devolucion de cliente o un ajuste de entrada, pregunta si se imprimen "
                        + "las etiquetas de lo que acaba de llegar y abre el etiquetador con la lista ya marcada y con las "
                        + "PIEZAS recibidas como cantidad." + Environment.NewLine + Environment.NewLine
                        + "Es el unico momento en que etiquetar es barato: la mercancia esta sobre el mostrador y sigue separada "
                        + "por articulo. Cualquier otro dia hay que bajarla del anaquel pieza por pieza -y por eso no se hace-, y el "
                        + "anaquel se queda con el precio viejo pegado mientras la caja cobra el nuevo. Ese error si lo reclama el cliente."
                        + Environment.NewLine + Environment.NewLine
                        + "APAGADA de fabrica: hay negocios que no etiquetan pieza por pieza, y preguntarles en cada compra les "
                        + "enseña a decir que no a todo." + Environment.NewLine + Environment.NewLine
                        + "Lo que llega a GRANEL -2.5 kg, 7.3 m- lleva UNA etiqueta de anaquel, no una por kilo.",
            };

            // The SpinEdit accepts only whole numbers from 0 to 100000: IsFloatValue is false and
            // the "n0" mask shows no decimals. Each arrow click moves the value by 50, so from 500
            // it goes to 550 or 450. The tooltip gives 0 the meaning of the factory default, but
            // the editor treats 0 like any other value.
            _spnInvEtiquetasTope = new DevExpress.XtraEditors.SpinEdit
            {
                Properties =
                {
                    MinValue       = 0,
                    MaxValue       = 100000,
                    Increment      = 50,
                    IsFloatValue   = false,
                    Mask           = { EditMask = "n0" },
                },
                ToolTip = "Maximo de etiquetas por movimiento. 0 = el de fabrica (500)." + Environment.NewLine + Environment.NewLine
                        + "Recibir 5,000 piezas manda 5,000 etiquetas a una impresora termica: son horas y un rollo entero, y quien lo "
                        + "lanzo no puede detenerlo. Lo que pase del tope se RECORTA y se dice, para imprimirlo despues desde Etiquetas.",
            };

            _chkInvCostoReceta = new DevExpress.XtraEditors.CheckEdit
            {
                Text    = "Recalcular el costo de un articulo CON RECETA al venderlo",
                ToolTip = "Un articulo que solo se ARMA -el platillo del restaurante, el paquete que se integra al cobrar- "
                        + "nunca entra al almacen: nadie le da entrada, asi que nadie le mueve el costo. Se costea con un numero "
                        + "viejo, o con CERO, que es una utilidad del 100%." + Environment.NewLine + Environment.NewLine
                        + "Encendido: al vender se explota su receta y el costo sale de la SUMA de lo que de verdad salio del "
                        + "almacen, asi que se puede reconstruir renglon por renglon frente a quien lo reclame."
                        + Environment.NewLine + Environment.NewLine
                        + "Una receta a la que le falte el costo de algun insumo solo puede SUBIR el costo, nunca bajarlo: lo que "
                        + "falta por capturar solo puede hacer el platillo mas caro, y abaratarlo con media receta inflaria la "
                        + "utilidad de cada venta." + Environment.NewLine + Environment.NewLine
                        + "Un PRODUCTO TERMINADO entra con SU costo -el que le dejo su orden de produccion, con mano de obra e "
                        + "indirectos- y no se baja hasta sus ingredientes." + Environment.NewLine + Environment.NewLine
                        + "Solo afecta ventas FUTURAS: lo ya vendido queda congelado y la utilidad de un mes cerrado no se mueve.",
            };

            // Tooltip example: the warehouse bought at $120 and transferred 100 pieces. With this
            // option on, those pieces arrive carrying $120 and are averaged in at the destination
            // like a purchase. A destination that had none of the item ends at exactly $120.
            _chkInvTraspasoCosto = new DevExpress.XtraEditors.CheckEdit
            {
                Text    = "El costo VIAJA con la mercancia traspasada (el destino sabe lo que costo)",
                ToolTip = "Antes la transferencia movia PIEZAS y nada mas: la bodega compraba a $120, traspasaba 100 a la "
                        + "sucursal, y la sucursal quedaba con 100 piezas y su costo viejo -o en CERO si nunca habia manejado "
                        + "ese articulo-." + Environment.NewLine + Environment.NewLine
                        + "Nada fallaba: la existencia cuadra y el papel del traspaso sale bien. Lo que quedaba mal es el costo "
                        + "de cada venta de esa sucursal, su utilidad y la valuacion de su inventario -y con costo cero, su "
                        + "utilidad sale al 100%-." + Environment.NewLine + Environment.NewLine
                        + "Encendido: la mercancia viaja con el costo del almacen de ORIGEN y se promedia en el destino igual "
                        + "que una compra. El origen no cambia: sacar piezas al costo al que estan valuadas no mueve el "
                        + "promedio de lo que queda." + Environment.NewLine + Environment.NewLine
                        + "Si el origen no tiene con que costear, NO se escribe nada: un cero diria que la mercancia no costo.",
            };

            _chkInvTraspasoTransito = new DevExpress.XtraEditors.CheckEdit
            {
                Text    = "El traspaso maneja mercancia EN TRANSITO (enviar y recibir, en dos pasos)",
                ToolTip = "Apagado (como siempre): el traspaso sale del origen y entra al destino en el MISMO instante. "
                        + "Eso solo es cierto cuando los dos almacenes estan en la misma bodega." + Environment.NewLine + Environment.NewLine
                        + "En una cadena la mercancia tarda horas o dias en llegar, y durante todo ese tiempo la sucursal tiene "
                        + "en el sistema piezas que van en el camion. Si las vende, vende algo que no tiene — y eso no falla en "
                        + "la caja: falla en el mostrador." + Environment.NewLine + Environment.NewLine
                        + "Encendido: enviar solo SACA del origen; la mercancia queda en camino y entra al destino cuando alguien "
                        + "la recibe, desde Inventarios → Traspasos en camino. Lo que no llegue se declara perdido ahi, que es "
                        + "donde de verdad se perdio." + Environment.NewLine + Environment.NewLine
                        + "Los traspasos ANTERIORES no cambian: quedan como estan y no se reciben.",
            };

            // Second batch of layout children: the eight editors created after the first AddRange.
            // Each of them must be in lc.Controls before it is placed into a group below.
            lc.Controls.AddRange(new Control[] { _chkInvCostoPropaga, _chkInvCostoReceta,
                _chkInvEtiquetasEntrada, _spnInvEtiquetasTope,
                _chkInvDesglosaImpuestos, _chkIepsEsCosto, _chkInvTraspasoCosto, _chkInvTraspasoTransito });

            // The legacy group gets its two items here, between the grpCostos calls. That has no
            // effect on grpCostos, because each group keeps its own item order.
            grpDepuracionLegacy.AddItem(string.Empty,            _chkMovEscribirLegacy)     .TextVisible = false;
            grpDepuracionLegacy.AddItem(string.Empty,            _btnMovVerificarParidad)   .TextVisible = false;

            // From here to the end of grpCostos, the AddItem order is the on-screen order, after
            // _chkMovSolicitarMotivo, which was added earlier. The tab therefore shows the returns
            // options first, even though they were created after other editors.
            grpCostos.AddItem(string.Empty,                      _chkDevExigeTicket)        .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkDevRequiereCliente)    .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkMovPermitirNegativo)   .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkMovSalidaCaducidadPeps).TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkMovConciliarConteo)    .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvHabilitaUnidadEntrada).TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkConteoHabilitaUnidadEntrada).TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkConteoDoble)           .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkConteoDobleTodo)       .TextVisible = false;
            grpCostos.AddItem(string.Empty, _chkConteoDobleOtro).TextVisible = false;
            // Unlike the checkboxes, text fields keep a visible caption. The leading spaces indent
            // it under the double-count checkboxes it belongs to.
            grpCostos.AddItem("        Tolerancia entre las dos capturas", _txtConteoDobleTol);
            grpCostos.AddItem(string.Empty, _lblConteoDoble).TextVisible = false;
            grpCostos.AddItem("Salida de almacén sin autorización, hasta ($)", _txtSalidaLibre);
            grpCostos.AddItem("        Máximo permitido, ni autorizando ($)", _txtSalidaMaximo);
            grpCostos.AddItem(string.Empty, _lblSalidaTope).TextVisible = false;
            grpCostos.AddItem("Inventario cíclico: artículos por día (0 = apagado)", _txtCicloPorDia);
            grpCostos.AddItem("        Contar un clase A cada (días)", _txtCicloDiasA);
            grpCostos.AddItem("        …un clase B cada (días)",       _txtCicloDiasB);
            grpCostos.AddItem("        …un clase C cada (días)",       _txtCicloDiasC);
            grpCostos.AddItem(string.Empty, _lblCiclo).TextVisible = false;
            grpCostos.AddItem("Método de costo",                 _cmbMovMetodoCosto);
            grpCostos.AddItem(string.Empty,                      _chkInvSoloAlmacenCaja)    .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvCapturaRapida)      .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkComprasCapturaRapida)  .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _lblCapturaRapida)         .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvSurtidoRecorrido)   .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvDocUbicacion)       .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvDocFamilia)         .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _lblInvDocExtras)          .TextVisible = false;
            // The note for "solo SU almacén" is placed here, after the receipt-printing note, so
            // on screen it sits below that note and not right under _chkInvSoloAlmacenCaja, which
            // was added at 396.
            grpCostos.AddItem(string.Empty,                      _lblInvSoloAlmacenCaja)    .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvExistenciasAux)     .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvCostoPonderado)     .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvCostoPropaga)       .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvCostoReceta)        .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvDesglosaImpuestos)  .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkIepsEsCosto)           .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvEtiquetasEntrada)   .TextVisible = false;
            // Four leading spaces indent the cap's caption under the label-printing checkbox added
            // just above, which marks it visually as part of that option.
            grpCostos.AddItem("    Tope de etiquetas por movimiento", _spnInvEtiquetasTope);
            grpCostos.AddItem(string.Empty,                      _chkInvTraspasoCosto)      .TextVisible = false;
            grpCostos.AddItem(string.Empty,                      _chkInvTraspasoTransito)   .TextVisible = false;


            // ── Contabilidad de las mermas ──────────────────────────────
            var grpMermas = new DevExpress.XtraLayout.LayoutControlGroup { Text = "Contabilidad de las mermas (toda la empresa)" };
            // Third and last group on the page. Per its title, these switches apply to the whole
            // company, not just to this workstation.
            root.Add(grpMermas);
            // One checkbox is built for each entry in MermasNormalesConfig.Casillas, in the same
            // order, and each entry's Item3 becomes the caption. If Casillas is empty, the array
            // is empty and the group shows only the explanatory label.
            _chkMermasNormales = IxriZo.Contabilidad.MermasNormalesConfig.Casillas
                .Select(c => new DevExpress.XtraEditors.CheckEdit { Text = c.Item3 + ": es merma NORMAL de la operación (va al costo de ventas)", ToolTip =
                    "Apagada (como nace): la salida va a «Mermas y desperdicios», un gasto del periodo, que es como se "
                    + "contabilizaba siempre.\n\n"
                    + "Encendida: va a «Mermas y desperdicios normales (parte del costo)», dentro del costo de "
                    + "ventas. La NIF C-4 separa la merma inherente a la operación —el recorte, el pan que no se "
                    + "vendió en el día— de la anormal —robo, daño, caducidad—, que es gasto.\n\n"
                    + "Es de TODA la empresa y vale para lo que se contabilice de aquí en adelante: la póliza ya "
                    + "registrada no cambia." })
                .ToArray();

            _lblMermasNormales = new LabelControl
            {
                Text = "        El kardex no guarda un motivo por renglón, así que la distinción es por TIPO de "
                     + "salida. Si una merma de un tipo marcado como normal fue en realidad anormal (un robo), se "
                     + "corrige con su póliza o se captura con otro tipo de salida. Cambiarlas pide el permiso de "
                     + "configurar las cuentas contables.",
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            };
            _lblMermasNormales.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // The shrinkage checkboxes and their label are added to lc.Controls before the foreach
            // places them, just as the two earlier batches are. The loop then follows the array's
            // order, so the on-screen order matches Casillas.
            lc.Controls.AddRange(_chkMermasNormales);
            lc.Controls.Add(_lblMermasNormales);
            foreach (var c in _chkMermasNormales) grpMermas.AddItem(string.Empty, c).TextVisible = false;
            grpMermas.AddItem(string.Empty, _lblMermasNormales).TextVisible = false;

            // Returns the page with its full layout. The editors stay in their form fields, which
            // is where their values are later filled and read.
            return pg;
        }
    }
}
