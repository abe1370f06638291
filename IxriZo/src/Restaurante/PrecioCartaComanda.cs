using System;
using IxriZo.Helpers;
using IxriZo.Precios;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Precio vigente de los artículos de una comanda, para la selección de Carta por
    /// plataforma (<see cref="PrecioVigenteSql"/>).
    /// </summary>
    public static class PrecioCartaComanda
    {
        /// <summary>
        /// Expresión del precio en función de un alias de artículo.
        /// </summary>
        public static string ExpresionBotones(SqlConnection cnn, string aliasArticulo,
            int? idListaForzada, int? idCaja, int? idTienda)
            => PrecioVigenteSql.ConListaForzada(cnn, aliasArticulo, idListaForzada, idCaja,
                idTienda, null, conRespaldo: true);

        /// <summary>
        /// Precio al capturar un artículo de Carta (un pedido de plataforma).
        /// <paramref name="respaldo"/> solo cuenta si el servicio no diera nada.
        /// </summary>
        public static decimal AlCapturar(int idArticulo, decimal cantidad, decimal respaldo,
            int? idListaForzada, int? idCaja, int? idTienda)
            => AlCapturarDetallado(idArticulo, cantidad, respaldo, idListaForzada, idCaja, idTienda).Precio;

        /// <summary>
        /// El precio de un pedido de plataforma con el origen del precio.
        /// </summary>
        public static PrecioService.PrecioResuelto AlCapturarDetallado(int idArticulo, decimal cantidad, decimal respaldo,
            int? idListaForzada, int? idCaja, int? idTienda)
        {
            // Any error from the price service falls through to the fallback instead of stopping
            // the order capture.
            try
            {
                var svc = new PrecioService();

                // La lista pedida manda; si ahí no hay precio, se toma el vigente de la caja y la tienda.
                if (idListaForzada.HasValue && idListaForzada.Value > 0)
                {
                    var deLista = svc.ObtenerPrecioDeListaDetallado(idArticulo, idListaForzada.Value, cantidad);
                    // A price of 0 or less counts as no price, so it falls through to the next
                    // source.
                    if (deLista.Precio > 0) return deLista;
                }

                // The list is passed as null so this lookup uses only the till and branch rules,
                // not the forced list again.
                var vigente = svc.ObtenerPrecioDetallado(idArticulo, null, idCaja, idTienda, cantidad);
                if (vigente.Precio > 0) return vigente;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[PrecioCartaComanda] precio al capturar: {ex.Message}");
            }
            // The fallback is returned with no origin data, which marks that the price came from
            // neither the list nor the current price.
            return new PrecioService.PrecioResuelto(respaldo, null, null, null);
        }
    }
}
