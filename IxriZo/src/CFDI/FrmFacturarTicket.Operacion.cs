using System;
using System.Windows.Forms;

namespace IxriZo.CFDI
{
    public partial class FrmFacturarTicket
    {
        /// <summary>
        /// Marca una operación de facturación en curso: mientras dura no se busca, no se cierra ni
        /// se factura otra vez. El mensaje, si lo hay, va a la barra de avisos.
        /// </summary>
        private void CambiarEstadoOperacion(bool enCurso, string mensaje = null)
        {
            _operacionFacturaEnCurso = enCurso;
            UseWaitCursor = enCurso;
            btnBuscar.Enabled = !enCurso;
            btnBuscarCliente.Enabled = !enCurso;
            btnCerrar.Enabled = !enCurso;
            ActualizarBotonFacturar();
            if (!string.IsNullOrWhiteSpace(mensaje))
                lblMensaje.Text = mensaje;
        }

        /// <summary>El lugar de expedición: el código postal del emisor configurado; "" si no hay.</summary>
        private static string ObtenerLugarExpedicionPredeterminado()
            => CfdiConfigStore.Get("EMISOR_CODIGO_POSTAL").Trim();

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>Factura el ticket elegido en varias facturas, por partidas.</summary>
        private void btnFacturarPartidas_Click(object sender, EventArgs e)
        {
            if (!_ventaIdSeleccionada.HasValue) return;
            var folio = gridViewTickets.GetFocusedRowCellValue("Folio")?.ToString() ?? _ventaIdSeleccionada.Value.ToString();
            using var frm = new FrmFacturarTicketPartidas(_ventaIdSeleccionada.Value, folio, _clienteIdVenta);
            frm.ShowDialog(this);
        }
    }
}
