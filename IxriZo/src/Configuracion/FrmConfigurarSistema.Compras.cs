/*
 * Builds the "Compras" tab of the system settings form. It creates a tab page with a layout
 * control whose root holds two groups, one for purchase orders and one for purchase registration.
 * Ten check boxes are created and stored in form fields so the rest of the partial class can read
 * and set them, and several get long explanatory tooltips. Each box is added to the layout
 * control's Controls and then placed in its group with the item caption hidden, because the box
 * shows its own text. The method only builds and returns the page.
 */
using IxriZo.Core;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;

namespace IxriZo.Configuracion {
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm {
        /// <summary>
        /// Each call creates new controls and reassigns the _chkCompras fields, so those fields
        /// point at the controls of the page built most recently.
        /// </summary>
        private XtraTabPage CrearTabCompras() {
            XtraTabPage tab = new XtraTabPage { Text = "Compras" };
            // Supplies the layout control for the page and, through the out parameter, the root
            // group that both sections below are added to.
            LayoutControl lc = CrearLayoutTab(tab, out LayoutControlGroup root);

            // Groups appear in the order they are added to root, so purchase orders sit above
            // purchase registration.
            var gOC = new LayoutControlGroup { Text = "Órdenes de compra" };
            root.Add(gOC);
            // The caption states the off behaviour: the search lists every article, and the
            // supplier-article link is saved when one is added.
            _chkComprasSoloArtProveedor = new CheckEdit { Text = "Mostrar sólo artículos del proveedor seleccionado (si se desactiva, el buscador muestra TODOS los artículos y la relación se guarda al agregarlos)" };
            _chkComprasExigirProveedor = new CheckEdit { Text = "Exigir proveedor para guardar la orden de compra (si se desactiva, se permite generar la OC sin proveedor)" };

            var gRC = new LayoutControlGroup { Text = "Registro de compras" };
            root.Add(gRC);
            // The caption states that checked means no supplier is required, which is the opposite
            // sense of the purchase-order box above.
            _chkComprasPermitirSinProveedor = new CheckEdit { Text = "Permitir registrar compras sin proveedor (si se activa, NO se exige proveedor; si se desactiva, debe seleccionarse uno para guardar)" };
            // The caption states that off is the default: the entered cost is net and taxes are
            // added to it.
            _chkComprasCostoIncluyeImpuesto = new CheckEdit { Text = "Capturar el costo CON impuestos incluidos (si se activa, el costo capturado ya trae impuestos y se extraen; si se desactiva —predeterminado—, el costo es neto y se SUMAN los impuestos)" };
            _chkComprasDescuentoIncluyeImpuesto = new CheckEdit { Text = "El descuento en pesos del proveedor incluye impuestos (si se activa —predeterminado—, teclear $100 baja el total $100; si se desactiva, $100 es sin impuestos, como el «Descuento» del CFDI)" };
            // Per the text, this box changes only how a peso amount is read; a percentage discount
            // is always on the base.
            _chkComprasDescuentoIncluyeImpuesto.ToolTip = "En los dos casos el descuento del proveedor es COMERCIAL: se reparte entre los renglones antes de impuestos y baja el IVA, el IEPS y el costo con que entra la mercancía. Esta casilla solo decide cómo se lee el monto en pesos que se teclea. El descuento en % siempre es sobre la base. Aplica a Registro de Compras y a Movimientos al almacén.";
            // The caption and tooltip describe prices that are offered in a window and never
            // applied automatically, keeping the same profit percentage on the new cost.
            _chkComprasRepreciar = new CheckEdit { Text = "Ofrecer actualizar los PRECIOS de lo que cambio de costo (al terminar la compra; en Movimientos al almacén, al capturar el artículo)" };
            _chkComprasRepreciar.ToolTip =
                "Entra mercancia mas cara y el precio de venta se queda donde estaba. Nada falla: se sigue vendiendo y el margen se va cerrando solo, hasta que al cerrar el mes la utilidad salio menor y ya no hay de donde reconstruir que compra la movio.\r\n\r\n" +
                "El precio propuesto conserva el MISMO porcentaje de utilidad que ese precio ya tenia, ahora sobre el costo nuevo. Se OFRECE en una ventana: nada se aplica solo.\r\n\r\n" +
                "Lo que se vende AL costo o por debajo no se repreciar: se enseña aparte para que alguien lo revise a mano.\r\n\r\n" +
                "Se propone en las DOS direcciones -sube y baja-, y solo sobre las listas de precios asignadas a la TIENDA de la compra, con el costo del ALMACEN al que entro la mercancia.";
            // The leading ellipsis marks this as a refinement of the repricing box above; it
            // extends the offer to composite articles whose recipe cost rose.
            _chkComprasRepreciarCompuestos = new CheckEdit { Text = "…y tambien los artículos COMPUESTOS cuyo costo subio por su receta" };
            _chkComprasRepreciarCompuestos.ToolTip =
                "Comprar harina mas cara sube el costo del PAN, pero el pan no aparece en la compra: sin esto su precio se queda igual y su margen se cierra en silencio. En un compuesto el margen es mas fino, asi que es donde mas duele.\r\n\r\n" +
                "Esos renglones se marcan como «Por su receta» en la lista, para que se vea por que estan ahi si no se compraron.\r\n\r\n" +
                "Apaguelo donde el precio del compuesto NO se deriva del costo: en un restaurante lo decide la carta impresa, y comprar jitomate a diario propondria el menu entero cada tarde.";
            // The tooltip says this needs the repricing box on. Nothing in this method disables it
            // when that box is off.
            _chkComprasRepreciarSiempre = new CheckEdit { Text = "…y pedirlo SIEMPRE, aunque el costo no cambie (con márgenes y datos del artículo para cambiar el precio a mano)" };
            _chkComprasRepreciarSiempre.ToolTip =
                "Al terminar CADA compra aparece la ventana de precios con TODO lo comprado, aunque su costo no se haya movido: existencia, costo, precio actual con y sin impuestos, la utilidad que tenía y la que le queda con el costo de esta compra.\r\n\r\n" +
                "Ahí se puede teclear el precio nuevo o la utilidad nueva de cualquier renglón. Lo que no cambia de costo llega DESMARCADO: solo se aplica si alguien teclea otro precio.\r\n\r\n" +
                "Nace APAGADA: es un diálogo más en cada compra, y a un diálogo que sale siempre se le contesta «Ahora no» sin leerlo. Necesita la casilla de arriba encendida.";
            // The tooltip says this is off by default and that errors and below-cost warnings are
            // shown regardless.
            _chkComprasPrecioResumen = new CheckEdit { Text = "Al cambiar precios desde una compra, mostrar el aviso de RESUMEN al terminar" };
            _chkComprasPrecioResumen.ToolTip =
                "Muestra «Precio actualizado» al cambiar el precio de un artículo en Movimientos al almacén, y «Se actualizaron N precio(s)» al aplicar la lista de Registro de compras.\r\n\r\n" +
                "Nace APAGADA: el aviso repite lo que se acaba de ver en pantalla y cuesta un Enter por artículo. Los errores y el aviso de precio por debajo del costo salen siempre.";
            _chkComprasPredominaImpuestosXml = new CheckEdit { Text = "Predominan los impuestos del XML (si se activa, al importar un CFDI los impuestos se toman del XML y se ACTUALIZA el esquema fiscal del artículo; si se desactiva —predeterminado—, los impuestos se toman del artículo)" };
            // All ten boxes become children of the layout control here. Where they appear is
            // decided by the AddItem calls below, not by this array.
            lc.Controls.AddRange(new System.Windows.Forms.Control[] {
                _chkComprasSoloArtProveedor, _chkComprasExigirProveedor,
                _chkComprasPermitirSinProveedor, _chkComprasCostoIncluyeImpuesto,
                _chkComprasDescuentoIncluyeImpuesto,
                _chkComprasPredominaImpuestosXml,
                _chkComprasRepreciar,
                _chkComprasRepreciarCompuestos,
                _chkComprasRepreciarSiempre,
                _chkComprasPrecioResumen });

            // An empty caption with TextVisible false leaves only the check box's own text on
            // screen.
            gOC.AddItem(string.Empty, _chkComprasSoloArtProveedor).TextVisible = false;
            gOC.AddItem(string.Empty, _chkComprasExigirProveedor).TextVisible = false;
            // The registration group lists its boxes in this order: supplier, cost, discount, XML
            // taxes, then the three repricing options and the summary notice.
            gRC.AddItem(string.Empty, _chkComprasPermitirSinProveedor).TextVisible = false;
            gRC.AddItem(string.Empty, _chkComprasCostoIncluyeImpuesto).TextVisible = false;
            gRC.AddItem(string.Empty, _chkComprasDescuentoIncluyeImpuesto).TextVisible = false;
            gRC.AddItem(string.Empty, _chkComprasPredominaImpuestosXml).TextVisible = false;
            gRC.AddItem(string.Empty, _chkComprasRepreciar).TextVisible = false;
            gRC.AddItem(string.Empty, _chkComprasRepreciarCompuestos).TextVisible = false;
            gRC.AddItem(string.Empty, _chkComprasRepreciarSiempre).TextVisible = false;
            gRC.AddItem(string.Empty, _chkComprasPrecioResumen).TextVisible = false;
            // The caller receives the finished page; the boxes' checked states are not set in this
            // method.
            return tab;
        }
    }
}
