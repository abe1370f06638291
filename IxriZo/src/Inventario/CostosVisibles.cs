using IxriZo.Security;

namespace IxriZo.Inventario
{
    // Costos visibles = el rol de la sesión tiene el permiso FUNC_INV_COSTOS.
    public static class CostosVisibles
    {
        /// <summary>
        /// Checked on every call and never cached, so a role change applies at once.
        /// </summary>
        public static bool Permitido()
            => RoleGuard.HasPermission("FUNC_INV_COSTOS");
    }
}
