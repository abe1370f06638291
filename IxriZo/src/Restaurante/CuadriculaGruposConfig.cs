using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Dónde se guardan las cuadrículas de grupos de comanda — el mesero y el kiosko
    /// — y cómo acomodan sus botones. Una sola fuente para leer esas claves de configuración.
    /// </summary>
    public static class CuadriculaGruposConfig
    {
        /// <summary>
        /// These keys are read per terminal by LeerCuadricula. Renaming one would drop the saved
        /// layout back to the automatic one.
        /// </summary>
        public const string ClaveColumnas = "REST_GRUPOS_COLUMNAS";
        public const string ClaveFilas = "REST_GRUPOS_FILAS";
        public const string ClaveAjuste = "REST_GRUPOS_AJUSTE";

        /// <summary>
        /// El agrupador con que se abre la cuadrícula del mesero. Se lee con
        /// <see cref="LeerAgrupador"/>.
        /// </summary>
        public const string ClaveAgrupador = "REST_AGRUPADOR_INICIAL";

        /// <summary>El agrupador con que se abre la cuadrícula del kiosko.</summary>
        public const string ClaveAgrupadorKiosko = "KIOSKO_AGRUPADOR";

        /// <summary>
        /// El agrupador guardado para el KIOSKO, o el por defecto si no se puede leer.
        /// </summary>
        public static AgrupadorComanda LeerAgrupadorKiosko()
        {
            try
            {
                // A fresh ConfigService is created on each call, so a changed setting is seen the
                // next time the kiosk screen opens.
                return CuadriculaGruposComanda.LeerAgrupador(new ConfigService().Get(ClaveAgrupadorKiosko));
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CuadriculaGrupos] kiosko: " + ex.Message);
                // default is the enum's zero value. It is used when the setting cannot be read, so
                // the kiosk still opens.
                return default;
            }
        }

        /// <summary>
        /// Cómo están compuestas hoy las cuadrículas de esta terminal. Lo que no se puede
        /// leer es el acomodo automático: las pantallas de comanda no deben fallar por
        /// algo tan cosmético como el tamaño de su cuadrícula.
        /// </summary>
        public static OpcionesCuadriculaGrupos LeerCuadricula()
        {
            try
            {
                // All three values share one read attempt. If any of them throws, the whole layout
                // falls back to the automatic one, not just that value.
                var config = new ConfigService();
                return new OpcionesCuadriculaGrupos(
                    CuadriculaGruposComanda.LeerCantidad(config.Get(ClaveColumnas)),
                    CuadriculaGruposComanda.LeerCantidad(config.Get(ClaveFilas)),
                    CuadriculaGruposComanda.LeerAjuste(config.Get(ClaveAjuste)));
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CuadriculaGrupos] " + ex.Message);
                // Automatica is returned for any failure, so a bad setting never blocks a comanda
                // screen.
                return OpcionesCuadriculaGrupos.Automatica;
            }
        }

        /// <summary>El agrupador con que el mesero abre la cuadrícula, o el por defecto si no hay.</summary>
        public static AgrupadorComanda LeerAgrupador()
        {
            try
            {
                return CuadriculaGruposComanda.LeerAgrupador(new ConfigService().Get(ClaveAgrupador));
            }
            catch (System.Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[CuadriculaGrupos] " + ex.Message);
                // Same fallback as the kiosk: the waiter's grid opens with the enum's zero value.
                return default;
            }
        }
    }
}
