using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>
        /// Línea de pago que sí se cobra en la venta: viva y no a crédito. El crédito es el saldo que
        /// queda, así que no cuenta como pagado.
        /// </summary>
        private bool EsLineaCobroFactura(DataRow r)
            => r.RowState != DataRowState.Deleted && !EsFilaPagoCreditoClientes(r);

        /// <summary>
        /// Monto por recuperar de una orden de la terminal: el de la línea de pago que la lleva sellada
        /// (0 si ninguna la lleva).
        /// </summary>
        private decimal RutaRecuperacion(string orden)
        {
            foreach (DataRow p in dtPagos.Rows)
            {
                if (p.RowState == DataRowState.Deleted || LeerColTexto(p, "OrderIdTerminal") != orden) continue;
                return p["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(p["Monto"]);
            }
            return 0m;
        }

        /// <summary>Pone un botón en la pila del panel de cobro, en un renglón propio y a la escala de la pantalla.</summary>
        private void AgregarBotonAlStack(SimpleButton boton, int ancho, int alto, ref FlowLayoutPanel stack)
        {
            boton.Size = new Size(Esc(ancho), Esc(alto));
            boton.Margin = new Padding(0, 0, 0, Esc(6));
            stack.Controls.Add(boton);
        }

        /// <summary>Fuera de la captura, la clave de forma de pago a medio teclear se descarta (como con Esc).</summary>
        private void CancelarBusqueda()
        {
            if (_txtClaveForma != null) _txtClaveForma.Text = string.Empty;
        }
    }
}
