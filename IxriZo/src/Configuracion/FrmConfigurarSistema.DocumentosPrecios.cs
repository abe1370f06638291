/*
 * Builds the "Documentos y precios" page of the system settings form. CrearLayoutTab returns the
 * layout control and root group, and six captioned groups are added to that root. Each editor goes
 * into a form field, into layout.Controls, and into a LayoutControlItem of its group; the AddItem
 * calls, not the creation order, set where it appears. The proposal editors are generated from
 * PropuestaEconomica.Bloques and kept in _edPropuesta, which the restore button walks. Only the
 * rounding controls, whose handlers call GuardarRedondeoPrecios, act on their own; every other
 * editor here only holds a value.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;

using System.Windows.Forms;

namespace IxriZo.Configuracion;

public partial class FrmConfigurarSistema : XtraForm
{
    /// <summary>
    /// Creates a new page and new editor instances on every call and overwrites the editor fields
    /// and the _edPropuesta entries, so it should run once per form instance.
    /// </summary>
    private DevExpress.XtraTab.XtraTabPage CrearTabDocumentosPrecios()
    {
        var pestana = new DevExpress.XtraTab.XtraTabPage { Text = "Documentos y precios" };
        // CrearLayoutTab receives the page and returns the layout control through its result and
        // the root group through the out parameter; every editor and group below goes through
        // these two objects.
        var layout = CrearLayoutTab(pestana, out var grupo);

        // Groups are declared in one order and added to the root in another; only the Add calls at
        // the end of this block matter for placement.
        LayoutControlGroup docs = new LayoutControlGroup { Text = "Documentos" };
        LayoutControlGroup cotizaciones = new LayoutControlGroup { Text = "Cotizaciones" };
        LayoutControlGroup consolidada = new LayoutControlGroup
        { Text = "Facturacion consolidada (varios tickets en una factura)" };
        LayoutControlGroup precios = new LayoutControlGroup { Text = "Precios en punto de venta" };
        LayoutControlGroup redondeo = new LayoutControlGroup { Text = "Redondeo del precio sugerido" };
        LayoutControlGroup propuesta = new LayoutControlGroup
        { Text = "Propuesta economica (formato de cotizacion en hoja acostada)" };

        // Groups appear in the order they are added: documents, quotes, economic proposal,
        // consolidated invoicing, POS prices, and suggested-price rounding last.
        grupo.Add(docs);
        grupo.Add(cotizaciones);
        grupo.Add(propuesta);
        grupo.Add(consolidada);
        grupo.Add(precios);
        grupo.Add(redondeo);

        // Ticket format choice, with two fixed items; it is the only editor in the documents
        // group.
        _cmbDocFormatoTicket = new DevExpress.XtraEditors.ComboBoxEdit();
        _cmbDocFormatoTicket.Properties.Items.AddRange(new object[] { "Térmico", "Carta" });
        layout.Controls.AddRange(new System.Windows.Forms.Control[] { _cmbDocFormatoTicket });
        // AddItem with a caption shows that caption beside the combo, unlike the check boxes
        // below, whose own Text serves as the label.
        docs.AddItem("Formato ticket", _cmbDocFormatoTicket);

        // Cotizar y SUSPENDER una venta parecen lo mismo y no lo son: la
        // cotización es una oferta — no mueve existencia — y muy seguido es
        // justo lo que el cliente pregunta ANTES de que uno se lo pida al
        // proveedor. Por eso vive aparte de la nota de venta.
        _chkCotizacionSinExistencia = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Cotizar articulos que no hay en existencia (recomendado)",
            ToolTip = "Una cotizacion es una oferta de precio: no mueve una sola pieza del "
                      + "almacen, y muy seguido es justo lo que el cliente pregunta ANTES de que "
                      + "uno se lo pida al proveedor.\r\n\r\nApagarla vuelve al comportamiento "
                      + "anterior: no se puede cotizar lo agotado.\r\n\r\nLa NOTA DE VENTA no se "
                      + "afloja aqui: para eso estan el inventario negativo global y la casilla "
                      + "por articulo."
        };
        // This order-related switch is placed in the quotes group, directly after the out-of-stock
        // quote switch, so the two read as a pair.
        _chkPedidoSinExistencia = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Tomar PEDIDOS de articulos que no hay en existencia",
            // Nace APAGADA, a propósito: un pedido no es una oferta como la
            // cotización — es un COMPROMISO de entrega.
            ToolTip = "Nace APAGADA a proposito: un pedido es un COMPROMISO de entrega, y "
                      + "prometer lo que no se tiene se descubre en el domicilio del cliente, con "
                      + "el repartidor enfrente.\r\n\r\nEnciendala si su negocio toma pedidos "
                      + "sobre lo que va a resurtir."
        };

        // Asks for cash or credit when a quote is saved; according to its tooltip, the credit term
        // printed is the same one the register uses to decide whether an account is overdue.
        _chkCotizacionCondicion = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Preguntar si la cotizacion es de CONTADO o a CREDITO",
            ToolTip = "Una cotizacion es una OFERTA, y una oferta sin su condicion de pago esta "
                      + "incompleta: el cliente no sabe si tiene que llevar el dinero o si se la "
                      + "van a fiar.\r\n\r\nA CREDITO, el papel imprime el PLAZO pactado con ese "
                      + "cliente -el mismo con el que la caja decide si esta vencido-, porque "
                      + "«Credito» a secas deja que cada quien suponga.\r\n\r\nNace APAGADA: es un "
                      + "dialogo mas al guardar. Sin ella, la cotizacion sale como sale hoy."
        };
        // Three fixed choices, in order: do not ask, ask but allow saving, require a customer.
        // Code that reads this combo depends on that order and wording.
        _cmbCotizacionCliente = new DevExpress.XtraEditors.ComboBoxEdit();
        _cmbCotizacionCliente.Properties.Items.AddRange(new object[] { "No pedir cliente", "Preguntar (deja guardar)", "Exigir cliente" });
        // Disabling the text editor limits the value to one of the three listed items, so the user
        // cannot type a fourth.
        _cmbCotizacionCliente.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _cmbCotizacionCliente.ToolTip = "Una cotizacion sin cliente no se puede seguir: nadie sabe a quien llamar, no se puede mandar por "
                                        + "correo, y cuando el cliente vuelve con su papel no se encuentra por su nombre.\r\n\r\n"
                                        + "El PUBLICO EN GENERAL no cuenta como cliente, por lo mismo.\r\n\r\n"
                                        + "La venta SUSPENDIDA (F11) nunca se traba: ahi no se cotiza, se aparta la venta de quien esta "
                                        + "en el mostrador para atender al siguiente.";

        // Independent of the WhatsApp switch below; each one controls only its own prompt when a
        // quote is saved.
        _chkCotizacionPreguntaCorreo = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Preguntar si se envía la cotización al correo del cliente",
            ToolTip = "Al guardar una cotización pregunta si se manda en PDF al correo de la ficha "
                      + "del cliente, igual que la factura al timbrarse. Se pregunta ahí, con el "
                      + "cliente todavía enfrente, porque la cotización que se deja "
                      + "«para mandarla al rato» es la que no sale.\n\n"
                      + "El PDF va SIEMPRE en hoja, aunque la cotización se imprima en rollo: nadie "
                      + "abre en su pantalla una tira de 8 cm de ancho.\n\n"
                      + "Si el cliente no tiene correo capturado, lo dice y no manda nada. El botón "
                      + "«Enviar por correo» de Consulta de cotizaciones funciona esté encendida o no.\n\n"
                      + "No aplica a SUSPENDER venta."
        };

        // The tooltip ties this to the Cotizaciones.Vendida column; without it the switch can be
        // on while the F9 finder still lists every quote.
        _chkCotizacionVenderSoloUnaVez = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Vender solo una vez (ocultar en el punto de venta las cotizaciones ya vendidas)",
            ToolTip = "El buscador de cotizaciones del POS (F9) deja de ofrecer las que ya se "
                      + "convirtieron en venta, para que la misma cotización no se cobre dos veces.\n\n"
                      + "Requiere la columna Cotizaciones.Vendida: donde no exista, el buscador las "
                      + "sigue mostrando todas aunque esto esté encendido."
        };

        // According to its tooltip, accepting an advance turns the capture into an order and no
        // quote is created, which is why it sits beside the other save-time prompts.
        _chkCotizacionOfreceAnticipo = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Ofrecer recibir ANTICIPO al guardar la cotizacion",
            Width = 420,
            ToolTip = "Al guardar una cotizacion pregunta si el cliente deja un adelanto.\r\n\r\n"
                      + "El anticipo CONVIERTE: lo capturado se guarda como PEDIDO y la "
                      + "cotizacion no se crea. Asi el dinero entra al corte de hoy con su "
                      + "rubro propio y se descuenta solo al entregar.\r\n\r\n"
                      + "Apagada de fabrica: es un dialogo mas entre el cajero y el cliente."
        };

        // According to its tooltip, without WhatsApp Cloud only the chat opens, and the PDF is
        // left in a folder under Documentos for manual attaching.
        _chkCotizacionPreguntaWhatsApp = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Preguntar si se manda por WhatsApp al guardar una cotizacion",
            ToolTip = "Al guardar la cotizacion se ofrece mandarsela al cliente por WhatsApp, en PDF.\r\n\r\n"
                      + "Con WhatsApp Cloud configurado el archivo se manda SOLO. Sin el —que es lo normal—, se abre el "
                      + "chat con el mensaje y el PDF queda guardado en Documentos\\IxriZo\\Cotizaciones para adjuntarlo: wa.me "
                      + "no puede adjuntar archivos por su cuenta.\r\n\r\n"
                      + "Es una casilla APARTE de la del correo: son dos vias con dos destinatarios distintos —su correo y su "
                      + "telefono—, y hay negocios que usan una y no la otra.\r\n\r\n"
                      + "Apagada de fabrica: es un dialogo mas entre el vendedor y el siguiente cliente. El boton «Enviar por "
                      + "WhatsApp» de la consulta de cotizaciones funciona sin encenderla."
        };

        // Adds the eight quote controls to the layout in a single call; this collection order does
        // not affect their position in the group.
        layout.Controls.AddRange(new System.Windows.Forms.Control[] { _chkCotizacionPreguntaCorreo, _chkCotizacionPreguntaWhatsApp, _chkCotizacionOfreceAnticipo, _chkCotizacionVenderSoloUnaVez, _cmbCotizacionCliente, _chkCotizacionCondicion, _chkCotizacionSinExistencia, _chkPedidoSinExistencia });

        // Quote validity in whole days: IsFloatValue false rejects fractions, and the range runs
        // from 0 (never expires) to 3650.
        _spnCotizacionVigencia = new DevExpress.XtraEditors.SpinEdit();
        _spnCotizacionVigencia.Properties.IsFloatValue = false;
        _spnCotizacionVigencia.Properties.MinValue = 0m;
        // The 3650 ceiling is about ten years, and the spinner will not go above it.
        _spnCotizacionVigencia.Properties.MaxValue = 3650m;
        _spnCotizacionVigencia.ToolTip = "Al jalar una cotizacion al punto de venta, el sistema copia el precio COTIZADO — y hace bien: "
                                         + "es un compromiso. Pero lo hacia PARA SIEMPRE, asi que una cotizacion de hace ocho meses se cobra "
                                         + "hoy al precio de hace ocho meses, con un costo que subio dos veces en medio. Nadie reclama: al "
                                         + "cliente que paga de menos no le avisa nadie.\r\n\r\n"
                                         + "Con un plazo capturado, la cotizacion vencida AVISA y ofrece cobrar a los precios de hoy. Nunca "
                                         + "se cambia sola: el cliente puede traer el papel con el precio anterior.\r\n\r\n"
                                         + "0 = no vence nunca (como siempre). El ultimo dia del plazo todavia vale.";
        // Added to the layout on its own because it is created after the batched AddRange above.
        layout.Controls.Add(_spnCotizacionVigencia);
        // The caption carries both the unit and the meaning of 0, because the spinner shows only a
        // number.
        cotizaciones.AddItem("Vigencia de la cotizacion (dias, 0 = no vence)", _spnCotizacionVigencia);

        // AddItem returns the new LayoutControlItem; turning off TextVisible removes the empty
        // caption column so the check box's own Text is the only label.
        cotizaciones.AddItem(string.Empty, _chkCotizacionVenderSoloUnaVez).TextVisible = false;
        cotizaciones.AddItem(string.Empty, _chkCotizacionPreguntaCorreo).TextVisible = false;
        cotizaciones.AddItem(string.Empty, _chkCotizacionPreguntaWhatsApp).TextVisible = false;
        cotizaciones.AddItem(string.Empty, _chkCotizacionOfreceAnticipo).TextVisible = false;
        // The customer-policy combo keeps a visible caption because a combo has no Text of its own
        // to explain it.
        cotizaciones.AddItem("Cliente en la cotizacion", _cmbCotizacionCliente);
        cotizaciones.AddItem(string.Empty, _chkCotizacionCondicion).TextVisible = false;
        cotizaciones.AddItem(string.Empty, _chkCotizacionSinExistencia).TextVisible = false;
        cotizaciones.AddItem(string.Empty, _chkPedidoSinExistencia).TextVisible = false;

        LabelControl texto = new LabelControl
        {
            Text = "La misma cotizacion presentada como CARTA FORMAL: encabezado con el logo y la "
                   + "razon social que ya estan configurados, la fecha con el mes en letra, el "
                   + "cliente al que va dirigida, estos textos, la tabla de productos con sus "
                   + "totales y la hoja de firma.\r\n\r\n"
                   + "El papel se ELIGE en la pestana «Formatos de impresion» → Cotizacion → "
                   + "«Propuesta economica», o al imprimir si esta encendida la pregunta del papel.\r\n\r\n"
                   + "UN BLOQUE VACIO NO SE IMPRIME: asi se quita el que no aplique a este negocio. "
                   + "Los textos vienen precargados con una redaccion neutra que conviene ajustar.",
            // Sin esto el texto se SALE de la casilla: la altura de esta tab es
            // fija y se comparte con todas las otras, así que un bloque que se
            // estira se come el cuadro de Guardar.
            AutoSizeMode = LabelAutoSizeMode.None
        };
        // Wrapping together with the fixed size set in the initializer keeps the long explanation
        // inside its box instead of widening the group.
        texto.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        layout.Controls.Add(texto);
        // The explanatory label is the first item in the proposal group, above the grouping combo
        // and the text blocks.
        LayoutControlItem itemTexto = propuesta.AddItem(string.Empty, texto);
        itemTexto.TextVisible = false;
        // MinSize only takes effect when SizeConstraintsType is Custom; the pair guarantees 90
        // pixels of height and puts no limit on width (0).
        itemTexto.SizeConstraintsType = SizeConstraintsType.Custom;
        itemTexto.MinSize = new System.Drawing.Size(0, 90);

        // ---- Agrupar la tabla por un campo del artículo (renglón) ----
        _cmbPropuestaAgrupador = new DevExpress.XtraEditors.ComboBoxEdit();
        // The user can only pick from the list, so the stored value is always one of the labels
        // generated below.
        _cmbPropuestaAgrupador.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        // One item per entry of PropuestaEconomica.Agrupadores, shown through Etiqueta, so a
        // position in the combo matches the same position in that sequence.
        foreach (var a in IxriZo.Core.Impresion.PropuestaEconomica.Agrupadores)
            _cmbPropuestaAgrupador.Properties.Items.Add(IxriZo.Core.Impresion.PropuestaEconomica.Etiqueta(a));
        // According to the tooltip, the bands follow the order in which rows first appear, and
        // rows without the field are collected at the end, so no line is dropped.
        _cmbPropuestaAgrupador.ToolTip = "Parte la tabla en franjas grises por ese campo del articulo, como los catalogos de un "
            + "proveedor: «BOLSAS PARA ESTERILIZAR», «PAQUETES QUIRURGICOS».\r\n\r\n"
            + "Las franjas salen en el orden en que APARECEN los renglones —no alfabetico: quien "
            + "armo la cotizacion eligio ese orden— y lo que no tenga ese campo capturado va junto "
            + "al final, marcado. Ninguna partida se omite.\r\n\r\n"
            + "«Tipo» es la clasificacion libre de la ficha del articulo; los otros tres salen de "
            + "sus catalogos. Sin agrupar, la tabla sale corrida.";
        layout.Controls.Add(_cmbPropuestaAgrupador);
        // Placed below the explanatory label and above the tax check box and the text blocks.
        propuesta.AddItem("Agrupar la tabla por", _cmbPropuestaAgrupador);

        // ---- Imprimir o no los impuestos por renglón ----
        _chkPropuestaImporteConImpuestos = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Importe por renglon con impuestos (agrega la columna Impuestos)",
            ToolTip = "Apagada, la tabla imprime el precio unitario y el importe SIN impuestos, y "
                      + "los impuestos solo en el pie.\r\n\r\n"
                      + "Encendida, agrega la columna IMPUESTOS (IVA + IEPS de cada renglon) y el "
                      + "IMPORTE ya trae el descuento y los impuestos: la columna suma el TOTAL del "
                      + "pie. El precio unitario sigue sin impuestos. Si el redondeo de cada renglon "
                      + "no da el impuesto del pie, el centavo se le ajusta al renglon de mayor "
                      + "impuesto: el pie es lo que se cobra.\r\n\r\n"
                      + "Nace APAGADA."
        };
        // According to its tooltip, when rounded per-row taxes do not add up to the footer, the
        // leftover cent is placed on the row with the largest tax.
        layout.Controls.Add(_chkPropuestaImporteConImpuestos);
        propuesta.AddItem(string.Empty, _chkPropuestaImporteConImpuestos).TextVisible = false;

        // One editor per block in PropuestaEconomica.Bloques, in that sequence; adding a block
        // there adds its field to this tab with no change here.
        foreach (var b in IxriZo.Core.Impresion.PropuestaEconomica.Bloques)
        {
            // Typed as BaseEdit so that the map and the restore button can treat memo and
            // single-line editors the same way through EditValue.
            BaseEdit edit;
            // EsParrafo chooses between a multi-line memo and a single-line text box, and is asked
            // again below to give memos their extra height.
            if (IxriZo.Core.Impresion.PropuestaEconomica.EsParrafo(b))
            {
                // Varias líneas: un texto de validez o de condiciones no cabe
                // en un solo renglón.
                edit = new MemoEdit { Properties = { ScrollBars = ScrollBars.Vertical } };
            }
            else
            {
                edit = new TextEdit();
            }
            // Each block's tooltip comes from ToolTipDelBloque, so the explanation follows the
            // block and not the editor type.
            edit.ToolTip = ToolTipDelBloque(b);
            // The map keyed by block is the only link between a block and its editor; the restore
            // button relies on it, and without this entry a block would never be reset.
            _edPropuesta[b] = edit;
            layout.Controls.Add(edit);
            // The item caption is the block's Etiqueta, the same labeling function used for the
            // grouping combo.
            LayoutControlItem item = propuesta.AddItem(IxriZo.Core.Impresion.PropuestaEconomica.Etiqueta(b), edit);
            if (IxriZo.Core.Impresion.PropuestaEconomica.EsParrafo(b))
            {
                // As with the explanatory label, Custom constraints are needed for the 78-pixel
                // minimum height; single-line blocks keep the default size.
                item.SizeConstraintsType = SizeConstraintsType.Custom;
                item.MinSize = new System.Drawing.Size(0, 78);
            }
        }

        // Placed after the loop, so it always sits below the last text block.
        _btnPropuestaFabrica = new DevExpress.XtraEditors.SimpleButton
        {
            Text = "Restaurar textos de fabrica",
            ToolTip = "Vuelve a poner la redaccion neutra con la que nace el sistema. No guarda: "
                      + "hay que presionar Guardar para que quede."
        };
        // Overwrites every editor in the map with DeFabrica for its block, discarding unsaved
        // edits, including blocks deliberately left empty to hide them on paper. Example: a
        // cleared block gets its default wording back and prints again once saved.
        _btnPropuestaFabrica.Click += (_, _) =>
        {
            // Sin mandar nada a la BD: solo se llenan los editores.
            foreach (var par in _edPropuesta)
                par.Value.EditValue = IxriZo.Core.Impresion.PropuestaEconomica.DeFabrica(par.Key);
        };
        // Added to the layout and to the proposal group like every other control on this page.
        layout.Controls.Add(_btnPropuestaFabrica);
        propuesta.AddItem(string.Empty, _btnPropuestaFabrica).TextVisible = false;

        // According to its tooltip, when on, any unpaid ticket in the batch makes the invoice PPD
        // with form 99, and only a fully paid batch goes out as PUE with the form actually
        // collected.
        _chkConsolidadaMetodoAuto = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Decidir PUE/PPD segun lo que los tickets aun deban (recomendado)",
            ToolTip = "Al juntar varios tickets en una factura, el metodo de pago estaba "
                      + "fijo en PUE. Esta pantalla existe para juntar el MES de un cliente, y ese cliente casi siempre "
                      + "compra a CREDITO: timbrarlo en PUE le dice al SAT que ya pago.\r\n\r\n"
                      + "No falla y no avisa, y no se puede corregir despues: una PUE no admite "
                      + "complemento de pago, asi que solo se arregla cancelando la factura ante el SAT.\r\n\r\n"
                      + "Encendida: si algun ticket del lote debe algo, la factura sale en PPD con forma 99 y sus "
                      + "pagos se reportan con complemento. Con TODO cobrado sale en PUE -igual que hasta hoy- y con "
                      + "la forma de pago que de verdad se cobro.\r\n\r\n"
                      + "El metodo y la forma se enseñan en la confirmacion ANTES de timbrar.",
        };
        // According to its tooltip, this only warns and never blocks, and turning it off does not
        // silence the warning in the global invoice.
        _chkConsolidadaAvisaOtroCliente = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Avisar cuando el lote trae tickets de OTRO cliente con nombre",
            ToolTip = "El buscador lista los tickets del rango de fechas de TODOS los clientes y el receptor "
                      + "se elige aparte, asi que se puede amparar la venta de un cliente con la factura de otro sin que "
                      + "nada avise.\r\n\r\n"
                      + "El aviso NUNCA bloquea: facturar a nombre de un tercero (factoraje) es legitimo y se decide caso por "
                      + "caso. Apaguelo solo si su negocio lo hace todos los dias: un aviso que salta siempre enseña a "
                      + "aceptarlos todos.\r\n\r\n"
                      + "El ticket de PUBLICO EN GENERAL nunca avisa (es anonimo, nadie mas lo reclama), y el aviso de la "
                      + "factura GLOBAL no se puede apagar: colar ahi el ticket de un cliente con nombre lo deja sin poder "
                      + "pedir su propia factura, para siempre.",
        };
        // According to its tooltip, rows are merged only when article, price, SAT key and rate all
        // match, and totals, base and tax stay the same; rows that cannot be merged stay separate.
        _chkConsolidadaJuntaRenglones = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Juntar en un solo renglón los artículos repetidos del lote",
            ToolTip = "La factura de varios tickets arma UN concepto por cada renglón de cada ticket: al "
                      + "cliente al que se le junta el mes le salen cientos, y el PAC la rechaza pasado su límite. Con esta "
                      + "casilla, los renglones que son la MISMA cosa —mismo artículo, mismo precio, misma clave del SAT y "
                      + "misma tasa— se juntan en uno solo. Los importes NO cambian: ni el total, ni la base, ni el impuesto. "
                      + "Lo que no se puede juntar sin dejar el concepto sin cuadrar contra cantidad × valor unitario se deja "
                      + "separado y se dice. "
                      + "Apagada de fábrica: cambia la FORMA del papel que el cliente recibe, y esa es una decisión del "
                      + "negocio.",
        };
        // Whole numbers from 0 to 5000; 0 means no cap, so any nonzero value is a real limit.
        _spnConsolidadaMaxPartidas = new DevExpress.XtraEditors.SpinEdit();
        _spnConsolidadaMaxPartidas.Properties.IsFloatValue = false;
        _spnConsolidadaMaxPartidas.Properties.MinValue = 0m;
        _spnConsolidadaMaxPartidas.Properties.MaxValue = 5000m;
        // The n0 mask shows a number with no decimals, matching IsFloatValue false.
        _spnConsolidadaMaxPartidas.Properties.EditMask = "n0";
        _spnConsolidadaMaxPartidas.ToolTip = "Máximo de partidas de una factura de varios tickets. 0 = SIN TOPE "
                                             + "(predeterminado). Al pasarse, el sistema lo dice ANTES de timbrar —con cuántas facturas harían "
                                             + "falta— y deja decidir: es una preferencia del negocio y del límite práctico del PAC, no una "
                                             + "regla fiscal, así que trabar en seco una factura que quizá sí se timbra sería peor.";

        // Three fixed choices, the first being the default; their order matches the three
        // paragraphs of the tooltip.
        _cmbGlobalTicketSinImpuestos = new DevExpress.XtraEditors.ComboBoxEdit();
        _cmbGlobalTicketSinImpuestos.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        // Code that reads this combo depends on the order of these three items.
        _cmbGlobalTicketSinImpuestos.Properties.Items.AddRange(new object[]
        {
            "Quitarlo de la global y avisar (predeterminado)",
            "Detener la global y nombrar los folios",
            "Incluirlo con el IVA adentro de lo cobrado",
        });
        // The tooltip's example works out as 43.10 + 6.90 = 50.00, and 43.10 × 1.16 ≈ 50.00, so
        // the amount charged is treated as tax-inclusive at 16 % instead of adding tax on top.
        _cmbGlobalTicketSinImpuestos.ToolTip =
            "Un ticket cobrado SIN impuestos (combo «Tasa» en 0, o la caja configurada sin impuestos) cuyos artículos "
            + "sí los llevan no se factura: ni solo, ni junto con otros, ni en partidas. Aquí se decide qué hace con él "
            + "la factura GLOBAL, que no lo pregunta al generarla.\r\n\r\nQuitarlo: la global sale sin esos tickets y "
            + "lo dice en la confirmación. Esas ventas quedan SIN CFDI.\r\nDetener: la global no se genera mientras la "
            + "selección los traiga, y dice cuáles son.\r\nIncluirlo: entra con lo cobrado como total y el impuesto "
            + "adentro ($50 = base 43.10 + IVA 6.90): el negocio declara el IVA que no cobró aparte. Conviene confirmarlo "
            + "con el contador.";

        // Two fixed choices for a ticket already in a global invoice: cancel and reissue (the
        // first, default), or a credit note.
        _cmbTicketEnGlobal = new DevExpress.XtraEditors.ComboBoxEdit();
        _cmbTicketEnGlobal.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        _cmbTicketEnGlobal.Properties.Items.AddRange(new object[]
        {
            "Cancelar la global y volver a emitirla sin él (predeterminado)",
            "Nota de crédito a la global por ese ticket",
        });
        // According to the tooltip, the first option cancels with reason 04 and reissues the
        // global, related to the cancelled one, with the other tickets from the same period.
        _cmbTicketEnGlobal.ToolTip =
            "Qué hace «Facturar un ticket» cuando el ticket ya está en una factura global y el cliente pide su factura.\r\n\r\n"
            + "Cancelar y volver a emitir: se cancela la global con el motivo 04 «Operación nominativa relacionada en una "
            + "factura global», se vuelve a emitir con los demás tickets del mismo periodo (relacionada con la cancelada) y "
            + "se factura el ticket al cliente. Es el procedimiento de las preguntas frecuentes de cancelación del SAT."
            + "\r\nNota de crédito: se emite una nota de crédito contra la global por lo que declaró de ese ticket y se "
            + "factura el ticket al cliente; la global no se cancela. Conviene confirmarlo con el contador.";

        ((System.Windows.Forms.Control)layout).Controls.AddRange(new System.Windows.Forms.Control[] {
            _chkConsolidadaMetodoAuto, _chkConsolidadaAvisaOtroCliente,
            _chkConsolidadaJuntaRenglones, _spnConsolidadaMaxPartidas,
            _cmbGlobalTicketSinImpuestos, _cmbTicketEnGlobal
        });
        // The three check boxes use their own Text as labels, while the spinner and the two combos
        // get explicit captions below.
        consolidada.AddItem(string.Empty, _chkConsolidadaMetodoAuto).TextVisible = false;
        consolidada.AddItem(string.Empty, _chkConsolidadaAvisaOtroCliente).TextVisible = false;
        consolidada.AddItem(string.Empty, _chkConsolidadaJuntaRenglones).TextVisible = false;
        // The caption repeats that 0 means no cap, because the spinner shows only a number.
        consolidada.AddItem("Máximo de partidas por factura (0 = sin tope)", _spnConsolidadaMaxPartidas);
        consolidada.AddItem("Ticket cobrado sin impuestos, en la factura global", _cmbGlobalTicketSinImpuestos);
        consolidada.AddItem("Ticket que ya está en una factura global", _cmbTicketEnGlobal);

        // Los dos siguientes son de la MISMA caja y se dice así en el ToolTip,
        // porque si alguien los ve como dos preguntas vecinas va a creer que uno
        // pisa al otro.
        _chkPosAplicaOfertas = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Esta caja aplica OFERTAS (descuento, monto, nivel)",
            ToolTip = "Apagarla hace que esta caja cobre el precio de lista aunque el articulo tenga una "
            + "oferta vigente. Sirve para el mostrador de mayoreo, el kiosco o la caja de un evento, que no participan "
            + "de las promociones del piso de venta.\r\n\r\nCOSTO: el MISMO articulo costara distinto en dos cajas de la "
            + "misma tienda.\r\n\r\nNo afecta al VERIFICADOR DE PRECIOS del pasillo: ese sigue anunciando la oferta, "
            + "porque un verificador que anuncia un precio y una caja que cobra otro es peor que no tener el interruptor."
        };
        // Kept separate from the offers switch so that quantity promotions and combos can be
        // turned off independently of price offers.
        _chkPosAplicaPromociones = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Esta caja aplica PROMOCIONES A x B (2x1, 3x2) y COMBOS",
            ToolTip = "Igual que la anterior, pero para las promociones por cantidad y los COMBOS (llevando un "
            + "articulo, otro sale mas barato). Apagada, esta caja no aplica ninguno de los dos y le quita el combo a lo "
            + "que ya estaba capturado. Son DOS casillas separadas a proposito: una tienda puede querer conservar sus 2x1 "
            + "y no sus descuentos, o al reves."
        };
        ((System.Windows.Forms.Control)layout).Controls.AddRange(new System.Windows.Forms.Control[] { _chkPosAplicaOfertas, _chkPosAplicaPromociones });
        // Both per-register switches go into the consolidated-invoicing group, after the
        // global-invoice combos.
        consolidada.AddItem(string.Empty, _chkPosAplicaOfertas).TextVisible = false;
        consolidada.AddItem(string.Empty, _chkPosAplicaPromociones).TextVisible = false;

        // According to its tooltip, this narrows the POS warehouse combo to the register's
        // warehouse and falls back to the user's warehouses rather than leaving it empty.
        _chkPosSoloAlmacenCaja = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Vender solo desde el almacen de esta caja",
            ToolTip = "El combo de almacen del punto de venta se acota al almacen configurado para esta caja, en vez de ofrecer todos.\r\n\r\n"
                      + "Vender desde el almacen equivocado saca existencia de una bodega que no la tenia y deja larga a la que si. No falla y no avisa: el "
                      + "descuadre aparece meses despues en el conteo fisico de las DOS, y nada liga los dos huecos.\r\n\r\n"
                      + "Es una casilla DISTINTA de la de movimientos de inventario a proposito: el almacenista que captura una entrada a veces tiene que elegir otra bodega, y el "
                      + "cajero nunca.\r\n\r\n"
                      + "Nunca deja el combo vacio: si el almacen de la caja no esta capturado, o no esta entre los que este usuario puede ver, se ofrecen los suyos."
        };
        ((System.Windows.Forms.Control)layout).Controls.Add(_chkPosSoloAlmacenCaja);
        // Also placed in the consolidated-invoicing group, directly under the two per-register
        // pricing switches.
        consolidada.AddItem(string.Empty, _chkPosSoloAlmacenCaja).TextVisible = false;

        // According to its tooltip, this only warns at checkout, never changes a line price, and
        // skips prices typed by hand.
        _chkAvisaCambioPrecio = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "Avisar si un precio del ticket cambió antes de cobrar",
            ToolTip = "El punto de venta refresca su catálogo solo cuando otra caja mueve un precio, pero las "
            + "partidas YA capturadas conservan el precio con el que entraron. Con esto encendido, al pasar a cobrar se "
            + "revisa el ticket contra la lista vigente y se AVISA. Nunca se cambia el precio solo: al cliente ya se le "
            + "pudo decir el anterior.\r\n\r\nNo revisa las partidas con precio tecleado a mano (negociado, artículo libre, "
            + "venta por importe): esas las puso el cajero a propósito."
        };
        // Minimum price difference per unit that triggers the warning, as a decimal amount from 0
        // to 10000.
        _spnAvisaCambioPrecioMin = new DevExpress.XtraEditors.SpinEdit();
        // Unlike the integer spinners above, fractions are allowed here so that values such as
        // 0.50 can be entered.
        _spnAvisaCambioPrecioMin.Properties.IsFloatValue = true;
        _spnAvisaCambioPrecioMin.Properties.MinValue = 0m;
        _spnAvisaCambioPrecioMin.Properties.MaxValue = 10000m;
        // The n2 mask shows two decimals, matching a currency amount.
        _spnAvisaCambioPrecioMin.Properties.Mask.EditMask = "n2";
        // According to its tooltip, a value of 0 means 0.50 is used instead.
        _spnAvisaCambioPrecioMin.ToolTip = "Diferencia mínima POR UNIDAD para interrumpir. Un aviso que salta por un centavo se deja de leer, y entonces tampoco se lee el que sí importaba. En cero se usa 0.50.";

        // ---- La comisión se puede pagar a medida que el cliente abona ----
        _chkComisionSoloCobrado = new DevExpress.XtraEditors.CheckEdit
        {
            Text = "La comisión se paga solo sobre lo COBRADO (una venta a crédito comisiona conforme el cliente abona)",
            ToolTip = "Apagada (como siempre): la comisión se gana al cerrar la venta. Una venta a CRÉDITO cierra sin que "
                      + "haya entrado un peso, así que si el cliente nunca paga, el negocio perdió la mercancía Y la comisión — y esa "
                      + "comisión no vuelve.\r\n\r\nEncendida: se paga en la PROPORCIÓN cobrada del documento. Si el cliente abonó el 60 %, se "
                      + "le paga el 60 %, y el resto conforme abone.\r\n\r\nNo es «todo o nada» porque eso falla de los dos lados: pagando todo se "
                      + "adelanta dinero que no entró, y no pagando nada se le retiene al vendedor lo que ya ganó.\r\n\r\nEl ticket de contado no cambia: "
                      + "ahí lo cobrado es el total."
        };
        // A plain text box for the settlement minimum; amounts below it carry over to the next
        // settlement, and 0 pays everything.
        _txtComisionMinimo = new DevExpress.XtraEditors.TextEdit
        {
            ToolTip = "Debajo de este importe no se liquida y se ACUMULA para la siguiente. Evita el renglón de "
                      + "tres centavos en el recibo del vendedor; él no lo pierde.\r\n\r\nEn 0 se paga todo, hasta el centavo."
        };

        ((System.Windows.Forms.Control)layout).Controls.AddRange(new System.Windows.Forms.Control[] {
            _chkPosUsarIva,
            _chkPosUsarIeps,
            _chkIepsContribuyente,
            _chkPosSolicitarIva,
            _chkPosSolicitarIeps,
            _chkPosImpuestos,
            _chkPosImpuestosEditable,
            _chkPosPrecioIncluyeIva,
            _spnPosTasaIva,
            _chkPreciosGuardaHistorial,
            _chkPosRedondeoPrecio,
            _spnPosRedondeoPaso,
            _chkPosVenderPrecioLibre,
            _chkPosPermiteDescuentoIndividual,
            _chkPosPideDescuentoLinea,
            _spnPosDescuentoSinAutorizacion,
            _spnPosDescuentoMaximo,
            _rgMetodoUtilidad,
			_lblMetodoUtilidadNota,
            _spnPrecioMargenMinimo,
            _cboOfertaBajoCosto,
            _chkPosPrecioComoDescuento,
            _chkComisionSoloCobrado,
            _txtComisionMinimo,
            _chkAvisaCambioPrecio,
            _spnAvisaCambioPrecioMin
        });
        // Most controls in this group are not created in this method; it only adds them to the
        // layout and places them, so they must already be built when it runs.
        precios.AddItem(string.Empty, _chkPosUsarIva).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosUsarIeps).TextVisible = false;
        precios.AddItem(string.Empty, _chkIepsContribuyente).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosSolicitarIva).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosSolicitarIeps).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosImpuestos).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosImpuestosEditable).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosPrecioIncluyeIva).TextVisible = false;
        // The IVA rate spinner gets a visible caption because it has no Text of its own; the same
        // applies to every captioned item in this group.
        precios.AddItem("Tasa IVA predeterminada (%)", _spnPosTasaIva);
        precios.AddItem(string.Empty, _chkPreciosGuardaHistorial).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosRedondeoPrecio).TextVisible = false;
        // The rounding step sits directly under its POS rounding switch; this step is separate
        // from the suggested-price factor further down.
        precios.AddItem("Paso de redondeo ($)", _spnPosRedondeoPaso);
        precios.AddItem(string.Empty, _chkPosVenderPrecioLibre).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosPermiteDescuentoIndividual).TextVisible = false;
        precios.AddItem(string.Empty, _chkPosPideDescuentoLinea).TextVisible = false;
        precios.AddItem("Descuento sin autorización, hasta (%)", _spnPosDescuentoSinAutorizacion);
        precios.AddItem("Descuento máximo permitido (%)", _spnPosDescuentoMaximo);
        // According to its caption, the profit method applies to the whole company; the note label
        // below it shows without a caption.
        precios.AddItem("Método de utilidad (toda la empresa)", _rgMetodoUtilidad);
        precios.AddItem(string.Empty, _lblMetodoUtilidadNota).TextVisible = false;
        // According to its caption, the minimum profit is read with the method chosen just above,
        // so the two are placed next to each other.
        precios.AddItem("Utilidad mínima, con el método de arriba (%)", _spnPrecioMargenMinimo);
        precios.AddItem("Oferta bajo el mínimo", _cboOfertaBajoCosto);
        precios.AddItem(string.Empty, _chkPosPrecioComoDescuento).TextVisible = false;

        // The commission and price-change controls come last in the price group, after the offer
        // and discount settings.
        precios.AddItem(string.Empty, _chkComisionSoloCobrado).TextVisible = false;
        // The leading spaces in the caption indent it under the check box above, showing that this
        // minimum belongs to it.
        precios.AddItem("        Mínimo para liquidar comisión ($)", _txtComisionMinimo);
        precios.AddItem(string.Empty, _chkAvisaCambioPrecio).TextVisible = false;
        // Indented the same way, so the threshold reads as part of the price-change warning above
        // it.
        precios.AddItem("        Diferencia mínima para avisar ($)", _spnAvisaCambioPrecioMin);

        // ---- Redondeo del precio sugerido (actualización de precio tras compra) ----
        _chkPreciosRedondeoActivo = new CheckEdit { Text = "Redondear el precio sugerido" };
        // Factor for rounding the suggested price, offered as 0.10, 0.50, 1 or 5.
        _cboPreciosRedondeoFactor = new ComboBoxEdit();
        // Standard text style lets the user type a factor that is not in the list as well as pick
        // one.
        _cboPreciosRedondeoFactor.Properties.TextEditStyle = TextEditStyles.Standard; // .50 es escribible
        _cboPreciosRedondeoFactor.Properties.Items.AddRange(new object[] { "0.10", "0.50", "1", "5" });
        _cboPreciosRedondeoModo = new ComboBoxEdit();
        _cboPreciosRedondeoModo.Properties.TextEditStyle = TextEditStyles.DisableTextEditor;
        // Four fixed modes; the label below explains that the two ending modes ignore the factor.
        _cboPreciosRedondeoModo.Properties.Items.AddRange(new object[] { "Cercano", "Arriba", "Terminacion90", "Terminacion99" });
        // Unlike the proposal label, this one sizes itself vertically to its text, and the leading
        // spaces indent it like the captions above. Example from its text: 150.80 / 0.50 = 301.6,
        // rounded to 302, and 302 × 0.50 = 151.00.
        var lblNota = new LabelControl
        {
            Text = "        Se aplica al PRECIO SUGERIDO del form de actualización de precio " +
                   "(cuando el costo cambia en una compra): sugerido = costo + margen + impuestos, " +
                   "redondeado. Ej.: 150.80 con factor 0.50 «Cercano» → 151.00. «Terminación .90 / " +
                   ".99» ignoran el factor (precio psicológico).",
            AutoSizeMode = LabelAutoSizeMode.Vertical
        };
        // Wrapping lets the vertical auto-size grow the label's height instead of its width.
        lblNota.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        // Cada cambio persiste solo.
        _chkPreciosRedondeoActivo.CheckedChanged += (_, __) => GuardarRedondeoPrecios();
        // Picking a factor from the list saves right away.
        _cboPreciosRedondeoFactor.SelectedIndexChanged += (_, __) => GuardarRedondeoPrecios();
        // Leave covers a typed factor, which may not change SelectedIndex; choosing from the list
        // and then leaving the box calls GuardarRedondeoPrecios twice.
        _cboPreciosRedondeoFactor.Leave += (_, __) => GuardarRedondeoPrecios();
        // These handlers also fire when code sets the controls, so loading stored values into them
        // after this point calls GuardarRedondeoPrecios as well.
        _cboPreciosRedondeoModo.SelectedIndexChanged += (_, __) => GuardarRedondeoPrecios();
        ((System.Windows.Forms.Control)layout).Controls.AddRange(new System.Windows.Forms.Control[] { _chkPreciosRedondeoActivo, _cboPreciosRedondeoFactor, _cboPreciosRedondeoModo, lblNota });
        // The rounding group holds only these four controls, with the note last.
        redondeo.AddItem(string.Empty, _chkPreciosRedondeoActivo).TextVisible = false;
        redondeo.AddItem("Factor", _cboPreciosRedondeoFactor);
        redondeo.AddItem("Modo", _cboPreciosRedondeoModo);
        redondeo.AddItem(string.Empty, lblNota).TextVisible = false;
        // The page is returned but not added to any tab control here.
        return pestana;
    }
}
