using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>El descuento del cliente elegido en el selector cuenta como puesto a mano, no se recalcula solo.</summary>
        private bool _autoDescuentoManual;

        /// <summary>Mientras se limpia el rótulo del cliente por un cambio de cliente.</summary>
        private bool isChangingClient;

        /// <summary>Qué nota captura la forma, para el selector de clientes.</summary>
        private VentaTipoDocumento _tipoDocumento => EsCompra ? VentaTipoDocumento.NotaCompra : VentaTipoDocumento.NotaVenta;

        /// <summary>El rótulo con el cliente (o el destino) del documento.</summary>
        private Control LabelCobro => txtClienteNombre;

        /// <summary>Nombre del cliente del documento, como lo muestra la forma.</summary>
        private string _clienteNombre => txtClienteNombre?.Text ?? string.Empty;

        /// <summary>Fondo y letra del selector de clientes, como el resto del punto de venta.</summary>
        private static void EstilizarBuscadorClientes(XtraForm frm)
        {
            frm.BackColor = Color.White;
            frm.Font = new Font("Segoe UI", 10f);
        }

        /// <summary>
        /// Llena la lista del selector con los clientes que coinciden con <paramref name="filtro"/>. El aviso de
        /// <paramref name="datosTarjeta"/> queda oculto.
        /// </summary>
        private void CargarClientesSelector(DataGridView grid, string filtro, LabelControl datosTarjeta)
        {
            CargarBuscadorClientes(filtro, grid);
            datosTarjeta.Visible = false;
        }
    }
}
