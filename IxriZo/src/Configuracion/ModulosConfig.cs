/*
 * Reads and writes the on/off switches for optional modules, each stored as a configuration value
 * under a fixed key. Some getters read their key directly and fall back to a default. Farmacia,
 * CRM, Carta Porte, Contabilidad and Bancos instead ask ModulosMenu.Habilitado, which falls back
 * to table usage when nothing usable is stored. Every setter saves TRUE or FALSE with scope
 * TodasLasCajas and then clears ModulosMenu's cache, so the next menu check sees the change.
 */
using System;
using IxriZo.Helpers;
using IxriZo.Core.Configuracion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Interruptores de los módulos que maneja la empresa; se escriben desde la
    /// Configuración de Empresa y el menú los lee de aquí.
    /// </summary>
    public static class ModulosConfig
    {
        /// <summary>
        /// ModulosMenu's catalog uses these same constants as its configuration keys, so changing a
        /// string changes the stored value that both classes read.
        /// </summary>
        public const string KEY_PRODUCCION    = "MODULO_PRODUCCION";
        public const string KEY_RESTAURANTE   = "MODULO_RESTAURANTE";
        public const string KEY_FRANQUICIAS   = "MODULO_FRANQUICIAS";
        public const string KEY_AUTOSERVICIO  = "MODULO_AUTOSERVICIO";
        public const string KEY_NOMINA        = "MODULO_NOMINA";
        public const string KEY_ESTACIONAMIENTO = "MODULO_ESTACIONAMIENTO";
        public const string KEY_LAVANDERIA      = "MODULO_LAVANDERIA";
        public const string KEY_PUNTO_VENTA     = "MODULO_PUNTO_VENTA";
        public const string KEY_FARMACIA        = "MODULO_FARMACIA";
        public const string KEY_CRM             = "MODULO_CRM";
        public const string KEY_CARTA_PORTE     = "MODULO_CARTA_PORTE";
        public const string KEY_CONTABILIDAD    = "MODULO_CONTABILIDAD";
        public const string KEY_BANCOS          = "MODULO_BANCOS";

        /// <summary>
        /// A missing, blank or unreadable value gives the default, which is false for these
        /// switches. Any stored text is interpreted by EsVerdadero.
        /// </summary>
        public static bool ManejaProduccion   => Leer(KEY_PRODUCCION, false);
        public static bool UsaRestaurante     => Leer(KEY_RESTAURANTE, false);
        public static bool ManejaFranquicias  => Leer(KEY_FRANQUICIAS, false);
        public static bool ManejaAutoservicio => Leer(KEY_AUTOSERVICIO, false);
        public static bool ManejaNomina       => Leer(KEY_NOMINA, false);
        public static bool ManejaEstacionamiento => Leer(KEY_ESTACIONAMIENTO, false);
        public static bool ManejaLavanderia      => Leer(KEY_LAVANDERIA, false);
        /// <summary>
        /// Point of sale is the only switch here that defaults to on when nothing is stored.
        /// </summary>
        public static bool UsaPuntoVenta         => Leer(KEY_PUNTO_VENTA, true);
        /// <summary>
        /// These getters go through ModulosMenu, so an uncaptured value falls back to whether the
        /// module's tables hold rows. There a stored "SI" is not decisive, unlike in Leer.
        /// </summary>
        public static bool ManejaFarmacia        => ModulosMenu.Habilitado(ModulosMenu.Farmacia);
        public static bool UsaCrm                => ModulosMenu.Habilitado(ModulosMenu.Crm);

        public static void SetManejaProduccion(bool valor) => Escribir(KEY_PRODUCCION, valor);
        public static void SetUsaRestaurante(bool valor) => Escribir(KEY_RESTAURANTE, valor);
        public static void SetManejaFranquicias(bool valor) => Escribir(KEY_FRANQUICIAS, valor);
        public static void SetManejaAutoservicio(bool valor) => Escribir(KEY_AUTOSERVICIO, valor);
        public static void SetManejaNomina(bool valor) => Escribir(KEY_NOMINA, valor);
        public static void SetManejaEstacionamiento(bool valor) => Escribir(KEY_ESTACIONAMIENTO, valor);
        public static void SetManejaLavanderia(bool valor) => Escribir(KEY_LAVANDERIA, valor);
        public static void SetUsaPuntoVenta(bool valor) => Escribir(KEY_PUNTO_VENTA, valor);
        public static void SetManejaFarmacia(bool valor) => Escribir(KEY_FARMACIA, valor);
        public static void SetUsaCrm(bool valor) => Escribir(KEY_CRM, valor);

        public static bool ManejaCartaPorte => ModulosMenu.Habilitado(ModulosMenu.CartaPorte);
        public static void SetManejaCartaPorte(bool valor) => Escribir(KEY_CARTA_PORTE, valor);

        public static bool ManejaContabilidad => ModulosMenu.Habilitado(ModulosMenu.Contabilidad);
        public static void SetManejaContabilidad(bool valor) => Escribir(KEY_CONTABILIDAD, valor);

        public static bool ManejaBancos => ModulosMenu.Habilitado(ModulosMenu.Bancos);
        public static void SetManejaBancos(bool valor) => Escribir(KEY_BANCOS, valor);

        /// <summary>
        /// Any exception from the configuration read is logged at debug level and swallowed, and
        /// the default is returned instead.
        /// </summary>
        private static bool Leer(string clave, bool porOmision = false)
        {
            try
            {
                string valor = new ConfigService().Get(clave);
                if (string.IsNullOrWhiteSpace(valor)) return porOmision;
                return EsVerdadero(valor);
            }
            catch (System.Exception ex) { AppLogger.Debug("[ModulosConfig] " + ex.Message); }
            return porOmision;
        }

        internal static void Escribir(string clave, bool valor)
        {
            // The literal TRUE or FALSE is recognised both by EsVerdadero and by
            // ModulosMenu.LeerCapturado.
            ConfigAlcanceService.GuardarSinPreguntar(
                new[] { new System.Collections.Generic.KeyValuePair<string, string>(clave, valor ? "TRUE" : "FALSE") },
                AlcanceConfiguracion.Alcance.TodasLasCajas, "ModulosConfig");
            // Without this clear, Habilitado would keep returning the state it cached before the
            // change.
            ModulosMenu.InvalidarCache();
        }

        /// <summary>
        /// Accepts TRUE, 1, SI and SÍ after trimming, ignoring case; every other text counts as
        /// false. For example, " sí " trims to "sí", which matches SÍ.
        /// </summary>
        private static bool EsVerdadero(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return false;
            valor = valor.Trim();
            return valor.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || valor == "1"
                || valor.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
        }
    }
}
