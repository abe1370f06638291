/*
 * Builds the "Tickets y formatos" page of the system configuration form. It creates the editors
 * for the roll width and printer mode, the ticket header and footer text, the payment receipt
 * legend, the top and bottom images with their previews and adjustment editors, many print-option
 * checkboxes, the escape sequences, and a button that opens the template editor. Each editor is
 * kept in a form field rather than a local, so other members of the form can reach it. The editors
 * are first registered with the page's layout control and then placed, in order, into three
 * groups: paper, ticket text and formats. No values are loaded or saved here; the editors start
 * empty.
 */
using IxriZo.Core;
using IxriZo.Core.Seguridad;
using IxriZo.Core.Compras;
using Dapper;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraTab;
using IxriZo.Core.Impresion;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        /// <summary>
        /// Returns a new page whose editors all hold their empty defaults, so the caller still has
        /// to fill them in. Every call builds new controls and reassigns the same fields, so
        /// calling it twice leaves the fields pointing at the second page's controls.
        /// </summary>
        private DevExpress.XtraTab.XtraTabPage CrearTabTicketsYFormatos()
        {
            // Lo que se imprime y en qué papel: una venta cobrada por la red se
            // imprime en la caja que la cobró, así que la pestaña de impresoras
            // de esta misma computadora no decía nada de cómo sale su ticket.

            var page = new DevExpress.XtraTab.XtraTabPage { Text = "Tickets y formatos" };
            // CrearLayoutTab hands back the layout control for this page and, through the out
            // parameter, the root group that the three groups below are added to.
            var layout = CrearLayoutTab(page, out var raiz);

            // Each group is added to the root right after it is created. Items are then appended
            // to each group in the order of the AddItem calls further down, and that order is the
            // order on screen.
            var grpPapel = new LayoutControlGroup { Text = "Papel" };
            var grpTicket = new LayoutControlGroup { Text = "Texto de ticket" };
            var grpFormatos = new LayoutControlGroup { Text = "Formatos de venta, cotización, factura y pedido" };
            raiz.Add(grpPapel);
            raiz.Add(grpTicket);
            raiz.Add(grpFormatos);

            // HideTextEditor turns the combo into a pick-only list, so its text can only be one of
            // the items or stay empty. The items are the strings "80" and "58", not numbers, so
            // whatever reads this editor gets text back.
            _cmbAnchoPapel = new ComboBoxEdit();
            _cmbAnchoPapel.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            _cmbAnchoPapel.Properties.Items.AddRange(new object[] { "80", "58" });
            _cmbAnchoPapel.ToolTip =
                "Ancho del rollo de la impresora de tickets de ESTA caja. Ajusta el ancho de página, los márgenes y el reparto de columnas del corte y los tickets.\n\n" +
                "Es el papel por OMISIÓN: rige en todo documento que no tenga formato propio en «Formatos de impresión». El que sí lo tenga ignora este ancho.\n\n" +
                "Si se deja en 80 estando el rollo en 58, la impresora recorta la DERECHA del papel: es justo donde caen los importes.";
            // The items are not the modes themselves: each mode in TicketEscPos.Modos becomes its
            // Etiqueta text, in the order Modos yields them. Reading a mode back means either
            // matching the label or using the item's position in that same order.
            _cmbModoImpresora = new ComboBoxEdit();
            _cmbModoImpresora.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            foreach (var modo in TicketEscPos.Modos)
            {
                _cmbModoImpresora.Properties.Items.Add(TicketEscPos.Etiqueta(modo));
            }
            _cmbModoImpresora.ToolTip =
                "Driver de Windows: el ticket con su maqueta, logo y tipografía. Es lo de siempre.\n\n" +
                "OPOS: el texto por el Service Object de la impresora (nombre lógico y ProgID en Dispositivos → Impresora). Si falla, cae al driver de Windows.\n\n" +
                "Solo texto: para la térmica ESC/POS instalada con driver genérico («Generic / Text Only»), donde el driver de Windows sale en blanco. Manda el texto crudo a la impresora asignada en Configurar impresoras, con corte, código del folio y QR. Si no puede imprimir, AVISA y no imprime por otro lado.\n\n" +
                "Aplica al ticket de venta, al ticket de regalo y a la lista de surtido. En OPOS y en Solo texto NO sale el logo (son caracteres), y los tres respetan Opciones por documento: reimpresión, leyendas, compacto, líneas al final, vista previa y copias.";
            // The header memo is at least 110 px tall and scrolls vertically. Its layout item
            // below asks for 140 px, which leaves room for the caption that sits above it.
            _txtTicketHeader = new DevExpress.XtraEditors.MemoEdit();
            _txtTicketHeader.MinimumSize = new Size(0, 110);
            _txtTicketHeader.Properties.ScrollBars = ScrollBars.Vertical;
            // IsFloatValue off together with the n0 mask keeps the value a whole number of days
            // from 0 to 365. As the tooltip explains, 0 is a real choice meaning "no deadline",
            // not a missing value.
            _spnTicketRegaloVigencia = new SpinEdit();
            _spnTicketRegaloVigencia.Properties.IsFloatValue = false;
            _spnTicketRegaloVigencia.Properties.MinValue = 0;
            _spnTicketRegaloVigencia.Properties.MaxValue = 365;
            _spnTicketRegaloVigencia.Properties.EditMask = "n0";
            _spnTicketRegaloVigencia.ToolTip = "Dias para cambiar un regalo. Se imprime como FECHA en el ticket de regalo -«Cambios hasta el 23/01/2027»- y no como «30 dias»: quien recibe el obsequio no sabe cuando se compro, asi que contar dias desde una fecha que no conoce no le dice nada.\n\n" +
                "En 0 no se promete ningun plazo: el ticket dice solo «Para cambios, presente este ticket». Prometer un plazo que la tienda no dio se discute en el mostrador, y ahi el papel manda.";
            _txtTicketFooter = new DevExpress.XtraEditors.MemoEdit();
            _txtTicketFooter.MinimumSize = new Size(0, 110);
            _txtTicketFooter.Properties.ScrollBars = ScrollBars.Vertical;
            // An empty legend is a valid setting because it means the built-in text is used. The
            // prompt explains that, and ShowNullValuePromptWhenFocused keeps it visible while the
            // user is typing in the empty box.
            _txtReciboLeyenda = new DevExpress.XtraEditors.MemoEdit();
            _txtReciboLeyenda.MinimumSize = new Size(0, 90);
            _txtReciboLeyenda.Properties.ScrollBars = ScrollBars.Vertical;
            _txtReciboLeyenda.Properties.NullValuePrompt = "Vacío = la leyenda de fábrica («ESTE DOCUMENTO NO ES UN COMPROBANTE FISCAL…»)";
            _txtReciboLeyenda.Properties.ShowNullValuePromptWhenFocused = true;
            // The second argument is a lambda rather than the field itself. While this call runs,
            // _txtTicketLogo has not been assigned yet, so passing the field directly would pass
            // its old value. The lambda reads the field later, when the selector needs it.
            _txtTicketLogo = NuevoSelectorImagen("Logo del ticket", () => _txtTicketLogo);
            _txtTicketLogo.ToolTip = "Imagen que se imprime ARRIBA del ticket, antes del nombre del negocio." + Environment.NewLine + Environment.NewLine +
                "Vacio = se usa el logo de Encabezados de reportes, si lo hay; y si tampoco, el ticket sale sin logo." + Environment.NewLine + Environment.NewLine +
                "La ruta es LOCAL a esta computadora: si la impresora esta en otra caja, la imagen tiene que existir alli tambien. Si no se puede leer, el ticket sale SIN ella y nunca sin imprimirse.";
            // These two preview boxes show the top image and the bottom image. Their layout items
            // further down hold them to a fixed 70 px height.
            _picTicketLogo = NuevaVistaPrevia();
            _picTicketLogoPie = NuevaVistaPrevia();
            // This uses the same lambda pattern as the top logo, because the field is assigned by
            // this very call.
            _txtTicketLogoPie = NuevoSelectorImagen("Imagen al pie del ticket", () => _txtTicketLogoPie);
            _txtTicketLogoPie.ToolTip = "Ruta de una imagen que se imprime al FINAL del ticket, despues de la leyenda del pie." + Environment.NewLine + Environment.NewLine +
                "Vacio = no se imprime ninguna. La ruta es LOCAL a esta computadora: si la impresora esta en otra caja, la imagen tiene que existir alli tambien." + Environment.NewLine + Environment.NewLine +
                "Si la imagen no se puede leer el ticket sale SIN ella, nunca sin imprimirse.";
            (_cmbTicketLogoTratamiento, _spnTicketLogoNivel, _spnTicketLogoAlto) = NuevoAjusteImagen(
                "del logo", ActualizarVistaPreviaLogo);
            (_cmbTicketPieTratamiento, _spnTicketPieNivel, _spnTicketPieAlto) = NuevoAjusteImagen(
                "de la imagen del pie", ActualizarVistaPreviaPie);
            // Changing either image path refreshes its preview right away. The discards ignore the
            // sender and event arguments, which the refresh does not need.
            _txtTicketLogo.EditValueChanged += (_, __) => ActualizarVistaPreviaLogo();
            _txtTicketLogoPie.EditValueChanged += (_, __) => ActualizarVistaPreviaPie();
            // This note and the button below belong to a logo stored in the database, which takes
            // the place of the path typed above. Vertical auto-size lets the long text wrap and
            // grow in height instead of being cut off.
            _lblTicketLogoHeredado = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Se imprime el logo guardado en la base de datos por una versión anterior, no el de la ruta capturada arriba: mientras exista, la ruta no se usa. La vista previa enseña el que se imprime.",
                AutoSizeMode = LabelAutoSizeMode.Vertical
            };
            _btnQuitarLogoHeredado = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Quitar el logo guardado en la base de datos"
            };
            // The button only forwards to QuitarLogoHeredado. Both this button and the note start
            // hidden, through their layout items further down.
            _btnQuitarLogoHeredado.Click += (_, __) => QuitarLogoHeredado();
            _chkTicketPreview = new CheckEdit { Text = "Mostrar vista previa antes de imprimir" };
            _chkTicketImprimirUnidadAux = new CheckEdit { Text = "Imprimir unidad auxiliar en el ticket" };
            _chkTicketImprimirCantidadAux = new CheckEdit { Text = "Imprimir cantidad auxiliar en el ticket" };
            _chkTicketImprimirPrecioUnitario = new CheckEdit { Text = "Imprimir precio unitario en el ticket (cant x precio = importe)" };
            // The tooltip describes both states of this checkbox: off keeps separate quantity,
            // name and amount columns, and on prints a full "quantity x price = amount" line.
            _chkTicketImprimirPrecioUnitario.ToolTip =
                "Apagado (asi sale hoy): cada partida imprime su cantidad, su nombre y su importe en columnas, sin el precio unitario.\n\n" +
                "Encendido: debajo del nombre se imprime el renglon completo \"2 pza x $9.00 = $18.00\", y la columna de cantidad suelta se quita -ya va dentro de ese renglon-, para no repetir el mismo dato.";
            _chkTicketDesglosaIva = new CheckEdit { Text = "Desglosar IVA en el ticket (si se apaga: solo precios netos y TOTAL, sin Subtotal ni Impuesto)" };
            _chkTicketImprimirLogo = new CheckEdit { Text = "Imprimir el logo configurado" };
            _chkTicketImprimirLogo.ToolTip = "Imprime arriba del ticket el logo del negocio (el de Encabezados: la imagen guardada en la base o, si no hay, la ruta configurada).\n\nApagarlo no borra el logo de ningún lado: los demás documentos lo siguen imprimiendo. En una térmica el logo es lo más lento y lo que más tinta/papel consume del ticket.";
            _chkTicketImprimirCliente = new CheckEdit { Text = "Imprimir datos del cliente (nombre, RFC y domicilio)" };
            _chkTicketImprimirCliente.ToolTip = "Imprime a quién se le vendió. Apagado, el ticket no lleva nada del cliente y los renglones que ocupaba se recuperan (no queda el hueco).\n\nNo afecta a la FACTURA: el CFDI lleva los datos del receptor porque se los exige el SAT, los imprima o no el ticket.";
            _chkTicketImprimirPuntos = new CheckEdit { Text = "Imprimir los puntos de lealtad del cliente en el ticket" };
            _chkTicketImprimirPuntos.ToolTip = "Al pie del ticket, cuando el cliente es registrado y el programa de puntos está encendido: los puntos ganados en la compra, los canjeados y el saldo. Apagado, el ticket no lleva nada de puntos.";
            // Pick-only like the other combos. The choice is the item's position among these four
            // strings: the first keeps the code attached to the description, the middle two move
            // the code or barcode to its own line, and the last prints the description alone.
            _cmbTicketIdentificador = new ComboBoxEdit();
            _cmbTicketIdentificador.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
            _cmbTicketIdentificador.Properties.Items.AddRange(new object[]
            {
                "Como esta hoy (la clave pegada a la descripcion)",
                "La clave, en su propio renglón",
                "El código de barras, en su propio renglón",
                "Nada: solo la descripción"
            });
            _cmbTicketIdentificador.ToolTip = "En los tres últimos, la descripción deja de recortarse: el identificador baja a su propio renglón y se envuelve entero. Un código cortado a la mitad se lee como una clave válida DISTINTA, y el cliente lo compara contra la etiqueta equivocada.";
            // La leyenda la CAPTURA quien cobra en el momento (Ctrl+Shift+O): «SIN
            // GARANTIA POR SER MUEBLE DE EXHIBICION», «SIN CAMBIOS POR SER PEDIDO
            // ESPECIAL». Capturada, se imprime debajo de SU partida y queda
            // guardada con la venta.
            _chkTicketObsPartida = new CheckEdit { Text = "Imprimir la observación de cada partida (Ctrl+Shift+O al capturar)" };
            _chkTicketObsPartida.ToolTip = "La condición con la que se vendió ESE renglón: «sin garantía por ser de exhibición», «pedido especial, no se acepta devolución». Se imprime debajo de su partida y queda guardada con la venta, así que reimprimir el ticket dice lo mismo aniios después.";
            _chkTicketSeparaRenglones = new CheckEdit { Text = "Separar las partidas con una línea" };
            _chkTicketSeparaRenglones.ToolTip = "No se pinta con el ticket compacto: ahí ya se pidió gastar el menor papel posible, y una línea por partida en un ticket de treinta renglónes son treinta renglónes más.";
            _chkTicketAhorro = new CheckEdit { Text = "Imprimir «USTED AHORRÓ» al final del ticket" };
            _chkTicketAhorro.ToolTip = "No es publicidad: es la ÚNICA línea del ticket con la que el cliente puede COMPROBAR que la promoción que le prometieron de verdad se aplicó. Hoy ve un precio y no tiene forma de saber si el «20 % de descuento» del letrero ocurrió." + Environment.NewLine + Environment.NewLine +
                "Se mide contra el precio de LISTA del anaquel, que es el único que el cliente puede verificar mirando la etiqueta — y sale de los MISMOS «Subtotal» y «Descuento» que se imprimen arriba, así que las tres cifras cuadran entre sí." + Environment.NewLine + Environment.NewLine +
                "El REGALO no cuenta: se captura como un descuento del 100 %, y sin descontarlo el ticket diría que el cliente «ahorró» el precio de lo que se le regaló." + Environment.NewLine + Environment.NewLine +
                "Aviso: para que el ahorro incluya también el precio por VOLUMEN hace falta encender «mostrar el precio rebajado como descuento» (pestaña Punto de venta). Sin ella, el precio guardado ya viene rebajado y ese ahorro no se puede reconstruir.";
            // A plain text editor with no mask or numeric settings. The minimum savings amount
            // reaches whoever reads it as free text, and the tooltip gives 0 as "print any
            // amount".
            _txtTicketAhorroMin = new DevExpress.XtraEditors.TextEdit();
            _txtTicketAhorroMin.ToolTip = "Debajo de este importe no se imprime el renglón. Un «ahorró $0.03» no comunica nada y gasta una línea de papel en CADA ticket." + Environment.NewLine + Environment.NewLine +
                "En 0 se imprime cualquier ahorro.";
            // The ellipsis in the caption only places this checkbox visually under the
            // loyalty-points one. Nothing in this method enables, disables or clears it together
            // with that checkbox.
            _chkTicketPuntosSaldos = new CheckEdit { Text = "…detallado: saldo anterior, ganados, canjeados y saldo actual" };
            _chkTicketPuntosSaldos.ToolTip = "Imprime además el saldo con el que el cliente LLEGÓ a la compra y el saldo con el que se va, para que pueda cuadrar este ticket contra el anterior. Requiere la casilla de arriba.";
            _chkTicketImprimirEntrega = new CheckEdit { Text = "Imprimir el domicilio de entrega del cliente" };
            _chkTicketImprimeAlmacen = new CheckEdit { Text = "Imprimir el almacén del que salió la mercancía" };
            _chkOrdenSurtimiento = new CheckEdit { Text = "Imprimir la ORDEN DE SURTIMIENTO al cobrar" };
            _chkOrdenSurtimiento.ToolTip = "El papel con el que alguien junta de la bodega lo que el cliente acaba de comprar. En una ferreteria, una farmacia con trastienda o una muebleria, quien cobra no es quien surte: sin este papel, quien va por la mercancia camina con el ticket -que trae precios e importes que a la bodega no le sirven y que no dice donde esta nada- o con una hoja escrita a mano. Sale en el orden en que se camina la bodega, con la clave y el rack de cada articulo, y SIN UN SOLO IMPORTE: lo carga quien recorre los pasillos. Es la misma lista de surtido de los resurtidos, con el encabezado del documento.";
            // The leading spaces indent the caption under the delivery-order checkbox. As with the
            // points detail, the link between the two is only in the text and the position.
            _chkOrdenSurtimientoAuto = new CheckEdit { Text = "        …y que salga sola, sin preguntar" };
            _chkOrdenSurtimientoAuto.ToolTip = "Apagada, el sistema PREGUNTA en cada venta. Encendida sale sola: en una caja donde quien cobra nunca surte, una pregunta por venta es una tecla de mas todo el dia.";
            // Tooltips can be assigned at any point before the page is shown. These two are set
            // after the controls created after them, and the result is the same.
            _chkTicketImprimeAlmacen.ToolTip = "En una tienda con varias bodegas, el ticket dice de cuál salió la mercancía — que es lo que hace falta al recibir una devolución. Apagada de fábrica: en un negocio de un solo almacén el renglón no dice nada y gasta papel, y a un ticket con renglones que no dicen nada se le deja de leer el que sí importaba. El almacén se GUARDA en la venta siempre, esté o no esta casilla: lo que la casilla decide es solo si se imprime.";
            _chkTicketImprimirEntrega.ToolTip = "Agrega, debajo de los datos del cliente, el domicilio de ENTREGA con sus referencias: es a dónde va la mercancía, que muy seguido no es a dónde se factura (se factura al corporativo y se entrega en la sucursal).\n\nEl cliente que no tenga entrega propia usa su domicilio fiscal. Sale solo si hay dato, y requiere que se impriman los datos del cliente.";
            // The prompts "27,64" and "29,86,0" only show the input format while the box is empty.
            // They are never the value, and an empty box stays empty.
            _txtEscapeInicial = new DevExpress.XtraEditors.TextEdit();
            _txtEscapeInicial.Properties.NullValuePrompt = "27,64";
            _txtEscapeFinal = new DevExpress.XtraEditors.TextEdit();
            _txtEscapeFinal.Properties.NullValuePrompt = "29,86,0";
            // The label starts with spaces so it lines up under the two escape fields. Word wrap
            // together with vertical auto-size shows the whole long explanation across several
            // lines.
            _lblEscape = new DevExpress.XtraEditors.LabelControl
            {
                Text = "        Bytes crudos que se le mandan a la impresora ANTES y DESPUES de cada documento: la pagina de codigos con la que imprime los acentos, el interlineado, la densidad, el corte. Es lo unico con lo que se le dice a una termica algo que su driver no expone. Se capturan en DECIMAL (27,64) o en HEXADECIMAL (1B 40); vacio = no se manda nada, que es como esta la flota. Lo que no se entiende NO SE MANDA: un byte mal leido deja la impresora en un estado que nadie pidio y a partir de ahi TODOS los tickets salen mal, sin que nada falle. Aplican al camino del driver de Windows: en OPOS la impresora se configura por su propio Service Object, que es la capa que hace innecesarias estas secuencias.",
                AutoSizeMode = LabelAutoSizeMode.Vertical
            };
            _lblEscape.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _chkTicketFolioBarras = new CheckEdit { Text = "Imprimir el FOLIO como código de barras al pie del ticket" };
            _chkTicketFolioBarras.ToolTip = "Devolver, reimprimir y facturar empiezan los tres por encontrar el ticket, y hoy eso es teclear el folio con el cliente enfrente. Un dígito mal tecleado no falla: abre OTRO ticket.\n\n" +
                "Con el código, el lector lo escribe y busca solo. El folio va también en texto debajo del código, para poder teclearlo cuando el ticket viene arrugado.\n\n" +
                "Un folio que no quepa en el rollo o que lleve acentos NO se imprime como código: uno recortado escanearía a otro folio y abriría el ticket de alguien más.\n\n" +
                "La misma casilla está en Opciones por documento (renglón Ticket de venta, columna «Folio en código»), junto a la de la factura: una vez capturada ahí, es la que decide.";
            _chkTicketCompacto = new CheckEdit { Text = "Reducir el espacio entre renglones (ticket compacto, gasta menos papel)" };
            _chkTicketCompacto.ToolTip = "Junta los renglones del ticket: quita el hueco entre uno y otro y encoge su alto hasta el mínimo en que el texto todavía cabe entero.\n\n" +
                "Nunca achica la letra ni recorta un renglón: lo que se ahorra es espacio en blanco. Cuánto se ahorra depende del formato — en uno diseñado a mano, donde los renglones suelen llevar holgura, se nota bastante más que en el de fábrica.";
            _chkPreguntaImpresorasInicio = new CheckEdit { Text = "Pregunta impresoras al iniciar (abre Configuración de impresoras al abrir Ventas)" };
            _btnEditarFormatos = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Editar formatos de venta, cotización, factura y pedido"
            };
            // Each click opens a new template editor as a modal dialog owned by this form. The
            // using declaration disposes it once ShowDialog returns.
            _btnEditarFormatos.Click += (_, __) =>
            {
                using var frm = new FrmEditorPlantillaTicket();
                frm.ShowDialog(this);
            };

            // Every control created above is listed here. They join the layout control first, and
            // the AddItem calls below then place them in their groups.
            layout.Controls.AddRange(new Control[] {
                _cmbAnchoPapel, _cmbModoImpresora, _txtTicketHeader, _txtTicketFooter, _txtReciboLeyenda,
                _txtTicketLogo, _picTicketLogo, _cmbTicketLogoTratamiento, _spnTicketLogoNivel, _spnTicketLogoAlto,
                _lblTicketLogoHeredado, _btnQuitarLogoHeredado, _txtTicketLogoPie, _picTicketLogoPie,
                _cmbTicketPieTratamiento, _spnTicketPieNivel, _spnTicketPieAlto,
                _chkTicketPreview, _chkTicketImprimirUnidadAux, _chkTicketImprimirCantidadAux,
                _chkTicketImprimirPrecioUnitario, _chkTicketDesglosaIva, _chkTicketImprimirLogo,
                _chkTicketImprimirCliente, _chkTicketImprimirEntrega, _chkTicketImprimeAlmacen,
                _chkOrdenSurtimiento, _chkOrdenSurtimientoAuto,
                _txtEscapeInicial, _txtEscapeFinal, _lblEscape, _chkTicketImprimirPuntos, _chkTicketPuntosSaldos, _chkTicketAhorro, _txtTicketAhorroMin, _cmbTicketIdentificador, _chkTicketObsPartida, _chkTicketSeparaRenglones, _chkTicketCompacto, _chkTicketFolioBarras, _chkPreguntaImpresorasInicio, _spnTicketRegaloVigencia, _btnEditarFormatos
            });

            // The paper group holds only the roll width and the printing mode.
            grpPapel.AddItem("Ancho del rollo (mm)", _cmbAnchoPapel);
            grpPapel.AddItem("La impresora de tickets imprime por", _cmbModoImpresora);
            // TextLocation.Top puts the caption above the memo. MinSize only takes effect because
            // SizeConstraintsType is set to Custom, which here holds the memo at least 140 px
            // tall.
            var itemEncabezado = grpTicket.AddItem("Encabezado", _txtTicketHeader);
            itemEncabezado.TextLocation = DevExpress.Utils.Locations.Top;
            itemEncabezado.MinSize = new Size(200, 140);
            itemEncabezado.SizeConstraintsType = SizeConstraintsType.Custom;
            var itemPie = grpTicket.AddItem("Pie", _txtTicketFooter);
            itemPie.TextLocation = DevExpress.Utils.Locations.Top;
            itemPie.MinSize = new Size(200, 140);
            itemPie.SizeConstraintsType = SizeConstraintsType.Custom;
            // The legend memo gets a smaller minimum height than the header and footer, 120 px
            // against 140 px.
            var itemLeyenda = grpTicket.AddItem("Leyenda del comprobante de pago", _txtReciboLeyenda);
            itemLeyenda.TextLocation = DevExpress.Utils.Locations.Top;
            itemLeyenda.MinSize = new Size(200, 120);
            itemLeyenda.SizeConstraintsType = SizeConstraintsType.Custom;
            // This tooltip is set after the item is placed. That has no effect on the layout.
            _txtReciboLeyenda.ToolTip = "Va en el recibo de pago del cliente y en el comprobante de pago a proveedor. Vacía = la de fábrica. No se puede dejar en blanco: es lo único que separa ese papel del CFDI, así que una leyenda demasiado corta se ignora.";
            grpTicket.AddItem("Logo (arriba)", _txtTicketLogo);
            // Setting both MinSize and MaxSize to 70 px fixes the preview band at that height. A
            // width of 0 leaves the width free to follow the group.
            var itemVistaLogo = grpTicket.AddItem(string.Empty, _picTicketLogo);
            itemVistaLogo.TextVisible = false;
            itemVistaLogo.SizeConstraintsType = SizeConstraintsType.Custom;
            itemVistaLogo.MinSize = new Size(0, 70);
            itemVistaLogo.MaxSize = new Size(0, 70);
            // AgregarAjusteImagen places the top logo's three adjustment editors right below its
            // preview, so they sit next to the image they change.
            AgregarAjusteImagen(grpTicket, _cmbTicketLogoTratamiento, _spnTicketLogoNivel, _spnTicketLogoAlto);
            // The item is kept in a field and starts as Never, which hides it and its note until
            // something else in the form changes its Visibility.
            _itemLogoHeredado = grpTicket.AddItem(string.Empty, _lblTicketLogoHeredado);
            _itemLogoHeredado.TextVisible = false;
            _itemLogoHeredado.Visibility = LayoutVisibility.Never;
            // This is the same pattern as the note: the button's item is kept in a field and
            // starts hidden.
            _itemQuitarLogoHeredado = grpTicket.AddItem(string.Empty, _btnQuitarLogoHeredado);
            _itemQuitarLogoHeredado.TextVisible = false;
            _itemQuitarLogoHeredado.Visibility = LayoutVisibility.Never;
            grpTicket.AddItem("Imagen al pie", _txtTicketLogoPie);
            // The bottom image's preview gets the same fixed 70 px band as the top logo's.
            var itemVistaPie = grpTicket.AddItem(string.Empty, _picTicketLogoPie);
            itemVistaPie.TextVisible = false;
            itemVistaPie.SizeConstraintsType = SizeConstraintsType.Custom;
            itemVistaPie.MinSize = new Size(0, 70);
            itemVistaPie.MaxSize = new Size(0, 70);
            // The bottom image's adjustment editors go right below its own preview.
            AgregarAjusteImagen(grpTicket, _cmbTicketPieTratamiento, _spnTicketPieNivel, _spnTicketPieAlto);
            // AddItem returns the new item, so its caption can be hidden in the same statement.
            // The checkbox already shows its own text, and a caption would repeat it.
            grpTicket.AddItem(string.Empty, _chkTicketPreview).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketImprimirUnidadAux).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketImprimirCantidadAux).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketImprimirPrecioUnitario).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketDesglosaIva).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketImprimirLogo).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketImprimirCliente).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketImprimirEntrega).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketImprimeAlmacen).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkOrdenSurtimiento).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkOrdenSurtimientoAuto).TextVisible = false;
            // The two escape fields keep their captions. The label right after them explains both.
            grpTicket.AddItem("Secuencia de escape INICIAL", _txtEscapeInicial);
            grpTicket.AddItem("Secuencia de escape FINAL", _txtEscapeFinal);
            grpTicket.AddItem(string.Empty, _lblEscape).TextVisible = false;
            // The points detail checkbox is placed right under the points checkbox, which makes
            // its indented "…detallado" text read as a sub-option.
            grpTicket.AddItem(string.Empty, _chkTicketImprimirPuntos).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketPuntosSaldos).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketAhorro).TextVisible = false;
            // The spaces at the start of the caption indent the minimum amount under the savings
            // checkbox it applies to.
            grpTicket.AddItem("        Imprimirlo solo desde ($)", _txtTicketAhorroMin);
            grpTicket.AddItem("Identificador del artículo en el renglón", _cmbTicketIdentificador);
            grpTicket.AddItem(string.Empty, _chkTicketObsPartida).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketSeparaRenglones).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketCompacto).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkTicketFolioBarras).TextVisible = false;
            grpTicket.AddItem(string.Empty, _chkPreguntaImpresorasInicio).TextVisible = false;
            // The gift-ticket days editor is the last item of the ticket group. Its caption states
            // the 0 meaning, the same as its tooltip.
            grpTicket.AddItem("Ticket de regalo: dias para cambiar (0 = sin plazo)", _spnTicketRegaloVigencia);

            // The formats group holds only the button that opens the template editor.
            grpFormatos.AddItem(string.Empty, _btnEditarFormatos).TextVisible = false;
            // The empty space item takes up the rest of the group, so the button keeps its own
            // size instead of being stretched.
            grpFormatos.AddItem(new DevExpress.XtraLayout.EmptySpaceItem());
            // The page is returned without being added to any tab control here.
            return page;
        }
    }
}
