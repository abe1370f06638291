using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Compras;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Proveedores;

namespace IxriZo.Compras
{
    /// <summary>
    /// El diálogo que destraba la devolución al proveedor: da el proveedor y
    /// pregunta de qué compra es la mercancía, consultándole al motor
    /// (<see cref="DevolucionProveedorService.ComprasDelProveedor"/>) las
    /// compras en las que lo trajo. Mostrando la LISTA, en vez de pedirle al
    /// gerente que recuerde un folio, es como volvemos imposible la
    /// exportación aparatosa.
    ///
    /// Lo usan las dos Cuentas por pagar — la de proveedor (de donde la
    /// mercancía es de ese proveedor) y la general (donde el proveedor lo
    /// decide el gerente) — y este módulo manda solo en AMBAS pantallas.
    ///
    /// Es interactiva, así que vive aquí y no en <c>DevolucionProveedorService</c>:
    /// el motor le responde "qué compras tiene él" y "qué corrige la que él
    /// mandó"; lo que pregunta al gerente y lo que le enseña es de la UI y
    /// tiene que quedar IGUAL en las dos pantallas.
    /// </summary>
    internal static class SelectorDevolucionProveedorUi
    {
        /// <summary>
        /// En la CUENTA GENERAL no se sabe todavía de antemano de qué factura
        /// es la devolución: el gerente da el proveedor y de AHÍ se baja a su
        /// compra. En la de proveedor la compra ya viene cargada y no pasa por
        /// aquí. Mas no se ofrecen firme todas las compras que el proveedor ha
        /// vendido (de años, de zonas donde ni siquiera es el mismo negocio):
        /// eso vuelve a meter al gerente a adivinar entre cientos de facturas,
        /// que es justo de donde salió esto.
        /// </summary>
        public static bool ElegirCompra(
            Control? owner,
            out int idProveedor,
            out string nombreProveedor,
            out int idCompra,
            out string folioCompra)
        {
            // Every out value is cleared first so a false return never leaves a previous supplier
            // or purchase in the caller's variables.
            idProveedor = 0;
            nombreProveedor = string.Empty;
            idCompra = 0;
            folioCompra = string.Empty;

            // A cancelled search and a non-positive id both end here; only a positive supplier id
            // goes on to the purchase list.
            if (!FrmBuscarProveedor.Elegir(owner, out var id, out var nombre) || id <= 0)
            {
                return false;
            }

            idProveedor = id;
            // A null name from the search becomes empty so the message below can fall back to a
            // generic wording.
            nombreProveedor = nombre ?? string.Empty;

            return ElegirCompraDe(owner, id, nombreProveedor, out idCompra, out folioCompra);
        }

        /// <summary>
        /// La compra con la que se comprueba la devolución. NO ofrece todas
        /// las compras de las que vende el proveedor, sino solo aquellas en
        /// las que de verdad trajo mercancía que ahora regresa
        /// (<see cref="DevolucionProveedorService.ComprasDelProveedor"/>):
        /// mostrarle todas obligaba al gerente a recordar en qué factura la
        /// recibió, que es justo de donde salían la compra equivocada y la
        /// exportación aparatosa. Si nunca le trajo nada, NO deja seguir.
        /// Lo usan las dos Cuentas por pagar, las dos pidiéndole al motor
        /// las mismas compras.
        /// </summary>
        public static bool ElegirCompraDe(
            Control? owner,
            int idProveedor,
            string nombreProveedor,
            out int idCompra,
            out string folioCompra)
        {
            idCompra = 0;
            folioCompra = string.Empty;
            // A non-positive supplier id returns false without opening a connection or showing any
            // dialog.
            if (idProveedor <= 0)
            {
                return false;
            }

            List<DevolucionProveedorService.CompraDelProveedor> compras;
            try
            {
                // The connection is opened per call and disposed as soon as the list is read,
                // before any dialog is shown, so it is never held while the manager decides.
                using var cn = SqlConnectionFactory.OpenNew();
                compras = DevolucionProveedorService.ComprasDelProveedor(idProveedor, cn);
            }
            catch (Exception ex)
            {
                // A read failure is shown to the manager and returns false; the return is never
                // allowed to go on against a purchase that could not be checked.
                ErroresUi.Mostrar(owner?.FindForm(), "SelectorDevolucionProveedorUi.ElegirCompraDe", "No se pudieron leer las compras de este proveedor.", ex);
                return false;
            }

            // With no qualifying purchases the manager is told why and the flow stops, rather than
            // showing an empty list.
            if (compras.Count == 0)
            {
                XtraMessageBox.Show(
                    owner?.FindForm(),
                    "«" + (string.IsNullOrWhiteSpace(nombreProveedor) ? "Este proveedor" : nombreProveedor.Trim())
                    + "» no tiene compras vigentes de las cuales devolver mercancía. "
                    + "Capture primero la compra que trajo esa mercancía, o elija otro proveedor.",
                    "Devolución al proveedor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            // The list shows each purchase's prepared row text; the returned index points back
            // into the same compras list, so order must be kept.
            var idx = FrmBuscarEnLista.Elegir(
                owner,
                compras.Select(static c => c.Renglon).ToList(),
                string.Empty,
                "¿De qué compra es la mercancía que se le devuelve?",
                out _);
            // A negative index or one past the list is treated as a cancelled choice.
            if (idx < 0 || idx >= compras.Count)
            {
                return false;
            }

            idCompra = compras[idx].IdCompra;
            folioCompra = compras[idx].Folio;
            return true;
        }

        /// <summary>
        /// Cuál devolución, entre varias que apuntan a la misma compra y
        /// siguen sin cancelar, se está deshaciendo. La reversa DESCUENTA del
        /// canal que quedó declarado en cada documento (nota de crédito,
        /// dinero devuelto o saldo a favor); si son varias NO hay cómo saber
        /// cuál toca solo — la regla del gerente: "si son dos devoluciones
        /// solo cancelar una y que me muestre ese mensaje de decidir". Con UNA
        /// no pregunta, que para qué le pregunten por un folio que trae solo.
        ///
        /// Devuelve <c>true</c> y deja el <paramref name="folio"/> para
        /// mandárselo a <see cref="DevolucionProveedorService"/>, y un
        /// <paramref name="aviso"/> cuando la consulta del motor falla pero la
        /// reversa igual va a preguntar (que le diga por qué le volvió a
        /// preguntar). Cancelar el cuadro devuelve <c>false</c>: NO se deshace
        /// ninguna, que es deshacer por equivocación lo mismo que devolver dos
        /// veces.
        /// </summary>
        public static bool ElegirFolioACancelar(
            Control? owner,
            int idCompra,
            out string folio,
            out string aviso)
        {
            folio = string.Empty;
            aviso = string.Empty;
            // A non-positive purchase id returns true with an empty folio: nothing to choose, and
            // the reversal goes on without a preselected document.
            if (idCompra <= 0)
            {
                return true;
            }

            List<DevolucionProveedorService.DevolucionConCanal> devoluciones;
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                devoluciones = DevolucionProveedorService.DevolucionesConCanal(idCompra, cn);
            }
            catch (Exception ex)
            {
                // Unlike the purchase selector, a read failure here does not stop the flow: it is
                // logged, returns true with an empty folio, and leaves the aviso for the caller to
                // show.
                AppLogger.Warn("[SelectorDevolucionProveedorUi.ElegirFolioACancelar] " + ex.Message);
                aviso = "No se pudieron leer las devoluciones de esta compra para preguntar "
                    + "cuál se deshace; si hay más de una con su canal declarado, la "
                    + "cancelación lo va a pedir.";
                return true;
            }

            if (devoluciones.Count == 0)
            {
                return true;
            }

            // With exactly one open return its folio is taken without asking.
            if (devoluciones.Count == 1)
            {
                folio = devoluciones[0].Folio;
                return true;
            }

            var idx = FrmBuscarEnLista.Elegir(
                owner,
                devoluciones.Select(Renglon).ToList(),
                string.Empty,
                "Esta compra tiene varias devoluciones sin cancelar. ¿Cuál se deshace?",
                out _);
            // Closing the list without a choice returns false so no return is undone.
            if (idx < 0 || idx >= devoluciones.Count)
            {
                return false;
            }

            folio = devoluciones[idx].Folio;
            return true;
        }

        /// <summary>
        /// Row text is folio, channel and amount; the amount uses invariant culture, so it always
        /// shows a dot for decimals and commas for thousands, e.g. 1,234.50.
        /// </summary>
        private static string Renglon(DevolucionProveedorService.DevolucionConCanal d)
            => d.Folio + " · " + NombreCanal(d.Canal) + " · "
               + d.Monto.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Null and any unlisted channel value read the same, so an undeclared channel never breaks
        /// the list.
        /// </summary>
        private static string NombreCanal(CanalCreditoProveedor? canal) => canal switch
        {
            CanalCreditoProveedor.NotaCredito => "nota de crédito",
            CanalCreditoProveedor.FormaPago => "dinero devuelto",
            CanalCreditoProveedor.SaldoFavor => "saldo a favor",
            null => "canal sin declarar",
            _ => "canal sin declarar",
        };
    }
}
