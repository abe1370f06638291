using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// "No perder lo vendido mientras cuento": al asentar un ajuste se decide
    /// si se concilia contra el SALDO (lo ya contado + lo que se movió después)
    /// en vez de contra lo que se capturó. Es una decisión configurable del usuario.
    /// </summary>
    public static class ConteoConciliacionService
    {
        /// <summary>Pregunta activa (TRUE) o desactivada (FALSE).</summary>
        public const string ConfigClave = "INV_CONCILIAR_MOVS_CONTEO";

        /// <summary>Si hay que preguntar. Si la configuración no se puede leer, TRUE.</summary>
        public static bool ConciliacionHabilitada()
        {
            // This is the opposite of the other settings: a configuration that cannot be read
            // turns the question on rather than off.
            try { return ConteoConciliacion.ParseConciliar(new ConfigService().Get(ConfigClave)); }
            catch { return true; }   // sin lectura → pregunta (default seguro)
        }

        /// <summary>
        /// The value is saved with Local scope and "TRUE"/"FALSE" as text, which is the form
        /// ParseConciliar reads back.
        /// </summary>
        public static void GuardarConciliacion(bool habilitada)
            => ConfigAlcanceService.GuardarSinPreguntar(
                new[] { new System.Collections.Generic.KeyValuePair<string, string>(ConfigClave, habilitada ? "TRUE" : "FALSE") },
                Core.Configuracion.AlcanceConfiguracion.Alcance.EstaCaja, "ConteoConciliacionService");

        /// <summary>
        /// El ajuste a asentar. La existencia de referencia se lee AQUÍ, al
        /// calcular, antes de escribir — nunca después de escribir.
        /// </summary>
        public static AjusteConteo CalcularAjuste(
            int idArticulo, int idAlmacen,
            decimal cantidadContada, decimal existenciaCaptura,
            bool? conciliar = null, decimal? existenciaActual = null)
        {
            // Explicit arguments take priority over the configuration and the database, which lets
            // a caller fix the decision and the stock it reconciles against.
            var concil = conciliar ?? ConciliacionHabilitada();
            // Read before any write, because once the adjustment is posted this value would
            // already include it and the reconciliation would count the adjustment twice.
            var actualBd = existenciaActual ?? InventarioService.ObtenerExistencia(idArticulo, idAlmacen);
            return ConteoConciliacion.Calcular(cantidadContada, existenciaCaptura, actualBd, concil);
        }

        /// <summary>
        /// Igual que <see cref="CalcularAjuste"/>, pero usa el neto de movimientos
        /// de inventario posteriores al momento de la captura.
        /// </summary>
        public static AjusteConteo CalcularAjustePorFecha(
            int idArticulo, int idAlmacen,
            decimal cantidadContada, DateTime fechaCaptura,
            bool? conciliar = null, decimal? existenciaActual = null)
        {
            var concil = conciliar ?? ConciliacionHabilitada();
            var actualBd = existenciaActual ?? InventarioService.ObtenerExistencia(idArticulo, idAlmacen);
            // Movements dated exactly at fechaCaptura are not counted (the query uses fecha >
            // @Desde), so they are treated as already reflected in the count.
            var neto = MovimientoNetoDesde(idArticulo, idAlmacen, fechaCaptura, true);
            return ConteoConciliacion.CalcularConNeto(cantidadContada, actualBd, neto, concil);
        }

        /// <summary>Σ (existencia_nueva − existencia_anterior) de movimientos posteriores a <paramref name="desde"/>.</summary>
        public static decimal MovimientoNetoDesde(int idArticulo, int idAlmacen, DateTime desde)
            => MovimientoNetoDesde(idArticulo, idAlmacen, desde, false);

        private static decimal MovimientoNetoDesde(int idArticulo, int idAlmacen, DateTime desde, bool propagarError)
        {
            // The public overload never throws; there a read error and "no movements" both
            // give 0. With propagarError the read error is passed on to the caller.
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(@"
                    SELECT ISNULL(SUM(ISNULL(existencia_nueva,0) - ISNULL(existencia_anterior,0)), 0)
                    FROM dbo.movimientos_inventario
                    WHERE id_articulo = @Art AND id_almacen = @Alm AND fecha > @Desde", cnn))
                {
                    cmd.Parameters.AddWithValue("@Art", idArticulo);
                    cmd.Parameters.AddWithValue("@Alm", idAlmacen);
                    cmd.Parameters.AddWithValue("@Desde", desde);
                    var r = cmd.ExecuteScalar();
                    // The ISNULL around SUM already returns 0 when there are no rows; this check
                    // only covers null or DBNull coming from the driver.
                    return r != null && r != DBNull.Value ? Convert.ToDecimal(r) : 0m;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[ConteoConciliacionService] " + ex.Message);
                if (propagarError) throw;
                // With a net of 0, the adjustment is calculated as if nothing had moved since the
                // capture.
                return 0m;   // ante duda, neto cero (conservador)
            }
        }
    }
}
