using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Asienta en el corte de caja abierto el dinero de la cobranza a clientes (abonos y
    /// movimientos de su cuenta), dentro de la transacción con que se graba el cobro.
    /// </summary>
    internal static class CajaServiceCobranza
    {
        /// <summary>
        /// Registra el movimiento en el turno abierto de la tienda y caja de la sesión.
        /// Devuelve su id; 0 si no hay turno abierto (el llamante avisa que la caja no lo recibió).
        /// No hace <c>Commit</c>: la transacción es la del cobro.
        /// </summary>
        internal static int AsentarEnTrx(SqlTransaction trx, string tipoMovimiento, decimal monto, string motivo,
                                         int? idFormaPago, int? idDocumento, string? origenDocumento)
        {
            SqlConnection cnn = trx.Connection;
            int tienda = CajaService.TiendaActual;
            int? caja = CajaService.CajaActual;
            int? apertura = CajaService.ObtenerAperturaEnTrx(cnn, trx, tienda, caja);
            if (!apertura.HasValue) return 0;

            return CajaService.InsertarMovimientoCajaEnTrx(cnn, trx,
                tipoMovimiento: tipoMovimiento,
                monto: monto,
                motivo: motivo,
                tienda: tienda,
                caja: caja,
                aperturaId: apertura,
                idUsuario: Program.UsuarioActual?.IdUsuario ?? 1,
                fechaMovimiento: Configuracion.HorarioSistema.AhoraServidor(cnn, trx),
                idFormaPago: idFormaPago,
                idDocumento: idDocumento,
                origenDocumento: origenDocumento).Id;
        }
    }
}
