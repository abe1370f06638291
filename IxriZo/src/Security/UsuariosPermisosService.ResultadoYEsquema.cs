/*
 * Defines the summary returned after saving a user's permissions, the exception for a write that
 * was not performed, and a record of which user-related tables and columns exist in the connected
 * database.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Core.Security;
using static IxriZo.Core.Security.PermisosPorArea;
using static IxriZo.Core.Security.ReglasUsuarios;

namespace IxriZo.Security;

    public static partial class UsuariosPermisosService
    {
    public sealed partial record CambiosUsuario;

    /// <summary>Resumen de lo que un guardado cambió en los permisos; sobrio, para mostrarse al usuario.</summary>
    public sealed record ResultadoGuardadoUsuario(
        bool PuestoCambio, bool MesasCambio, int ClavesCambiadas, bool CajasCambiaron, bool FranquiciaCambio,
        bool DatosCambiaron = false, bool ContrasenaRestablecida = false)
    {
        /// <summary>
        /// True only when every flag is false and ClavesCambiadas is zero; for example, two changed
        /// keys with all flags false gives false.
        /// </summary>
        public bool NadaCambio =>
            !PuestoCambio && !MesasCambio && ClavesCambiadas == 0 && !CajasCambiaron && !FranquiciaCambio
            && !DatosCambiaron && !ContrasenaRestablecida;
    }

    /// <summary>Falla que el administrador debe ver tal cual: la escritura no se hizo.</summary>
    public sealed class UsuarioPermisosException : Exception
    {
        public UsuarioPermisosException(string mensaje) : base(mensaje) { }
        /// <summary>
        /// Keeps the underlying failure as InnerException while the message stays the one shown to
        /// the administrator.
        /// </summary>
        public UsuarioPermisosException(string mensaje, Exception interna) : base(mensaje, interna) { }
    }

        /// <summary>Qué columnas del esquema de Usuarios existen realmente en esta base.</summary>
        private sealed partial record Esquema(
            bool Puestos, bool RolesClave, bool RolPermisos,
            bool Autorizaciones, bool AutorizacionesActivo,
            bool UsuarioCajas, bool UsuarioCajasActivo, bool UsuarioCajasFecha,
            bool UsuariosNombre, bool UsuariosActivo, bool UsuariosReset,
            bool UsuariosEsMesero, bool UsuariosIdTienda,
            bool UsuariosIdFranquiciatario, bool Tiendas, bool UsuariosIdCaja,
            bool UsuariosIdVendedor, bool UsuariosEsRepartidor,
            bool UsuariosPassword, bool UsuariosHash, bool UsuariosSalt, bool UsuariosAlgo,
            bool UsuariosFechaPassword,
            int LargoUsuario, int LargoNombre)
        {
            /// <summary>
            /// Needs all five columns (hash, salt, algorithm, password date and reset flag); if
            /// only the salt column is missing, this is false. UsuariosPassword plays no part here.
            /// </summary>
            public bool AdmiteContrasenaCifrada =>
                UsuariosHash && UsuariosSalt && UsuariosAlgo && UsuariosFechaPassword && UsuariosReset;
        }

    }
