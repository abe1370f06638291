using IxriZo.Configuracion;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Acceso al <b>contexto de operación</b> actual —usuario, caja y tienda— para
    /// repositorios y servicios, leído de <c>Program.UsuarioActual</c>,
    /// <c>Program.IdCaja</c> y, como respaldo de la tienda, de la configuración.
    /// </summary>
    public static class ContextoOperacion
    {
        /// <summary>
        /// Usuario actual. <c>null</c> si aún no hay sesión iniciada.
        /// </summary>
        public static int? IdUsuario => Program.UsuarioActual?.IdUsuario is { } id && id > 0 ? id : null;

        /// <summary>
        /// Caja asignada. La lectura va protegida y degrada a <c>null</c> en lugar de
        /// propagar la excepción.
        /// </summary>
        public static int? IdCaja
        {
            get
            {
                try
                {
                    // Any exception while reading the till yields null.
                    var v = Program.IdCaja;
                    // Zero or a negative value means no till.
                    return v is > 0 ? v : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Tienda actual. Prioridad: la de la sesión iniciada. Si no hay sesión,
        /// cae al respaldo de configuración (<c>IdTiendaDefault</c>).
        /// </summary>
        public static int? IdTienda
        {
            get
            {
                // No session, or a session store of zero or less, falls through to the configured
                // store.
                var sesion = Program.UsuarioActual?.IdTienda ?? 0;
                if (sesion > 0) return sesion;

                try
                {
                    var fallback = AppConfig.IdTiendaDefault;
                    // A configured value of zero or less means no store.
                    return fallback is > 0 ? fallback : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Contexto completo en una sola lectura.
        /// </summary>
        public static (int? IdUsuario, int? IdCaja, int? IdTienda) Actual()
            => (IdUsuario, IdCaja, IdTienda);
    }
}
