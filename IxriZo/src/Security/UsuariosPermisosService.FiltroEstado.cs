/*
 * Enum for filtering by status: active, inactive, or all.
 */
namespace IxriZo.Security
{
    public static partial class UsuariosPermisosService
    {
        public enum FiltroEstado { Activos, Inactivos, Todos }
    }
}
