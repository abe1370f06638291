using System;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Acceso a las opciones del modo restaurante por su nombre de negocio.
    /// El cálculo puro va en <see cref="OpcionesRestaurante"/> y
    /// <see cref="TurnoRestaurante"/>; esta fachada solo resuelve la lectura.
    /// </summary>
    public static class OpcionesRestauranteConfig
    {
        /// <summary>Una opción de tipo sí/no. Ante un fallo vale su valor por omisión.</summary>
        public static bool Casilla(string clave)
        {
            // An unknown key throws before any read, so a misspelt key fails loudly instead of
            // quietly returning a default; only read failures fall back.
            OpcionRestaurante opcion = OpcionesRestaurante.Buscar(clave)
                ?? throw new ArgumentException("La clave " + clave + " no está en el catálogo OpcionesRestaurante.", "clave");

            try
            {
                return OpcionesRestaurante.LeerCasilla(new ConfigService().Get(clave), opcion.PorOmision);
            }
            catch (Exception ex)
            {
                // The failure is logged at debug level only, and the caller gets the catalogue
                // default as if the setting were unset.
                AppLogger.Debug("[OpcionesRestaurante] " + clave + ": " + ex.Message);
                return OpcionesRestaurante.LeerCasilla(null, opcion.PorOmision);
            }
        }

        /// <summary>Una opción numérica, leída según su definición en el catálogo.</summary>
        public static decimal Numero(string clave)
        {
            OpcionRestaurante opcion = OpcionesRestaurante.Buscar(clave)
                ?? throw new ArgumentException("La clave " + clave + " no está en el catálogo OpcionesRestaurante.", "clave");

            try
            {
                // Parsing and range handling follow the catalogue entry, so the same raw text can
                // read differently for different keys.
                return OpcionesRestaurante.LeerNumero(new ConfigService().Get(clave), opcion);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OpcionesRestaurante] " + clave + ": " + ex.Message);
                return OpcionesRestaurante.LeerNumero(null, opcion);
            }
        }

        /// <summary>
        /// Hora de corte del día de operación, separada en hora y minutos.
        /// </summary>
        public static (int Hora, int Minuto) CorteDelDia()
        {
            try
            {
                // This key is not looked up in the catalogue, so it never throws for an unknown
                // key; any read failure falls back to the cutoff that LeerCorte gives for null.
                return TurnoRestaurante.LeerCorte(new ConfigService().Get("REST_HORA_CORTE"));
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OpcionesRestaurante] REST_HORA_CORTE: " + ex.Message);
                return TurnoRestaurante.LeerCorte(null);
            }
        }

        /// <summary>
        /// Opción de texto libre. Si no se ha escrito nada en la casilla, vale
        /// su valor por omisión.
        /// </summary>
        public static string Texto(string clave)
        {
            OpcionRestaurante opcion = OpcionesRestaurante.Buscar(clave)
                ?? throw new ArgumentException("La clave " + clave + " no está en el catálogo OpcionesRestaurante.", "clave");

            try
            {
                // A value that is only spaces counts as empty and falls back to the default, the
                // same as a missing one.
                string valor = (new ConfigService().Get(clave) ?? "").Trim();
                return valor.Length == 0 ? opcion.PorOmision : valor;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OpcionesRestaurante] " + clave + ": " + ex.Message);
                return opcion.PorOmision;
            }
        }
    }
}
