/*
 * Allows repeating a register cut only when RoleGuard grants FUNC_RPT_CAJA for the owner form.
 */
using System.Windows.Forms;
using IxriZo.Security;

namespace IxriZo.Cajas
{
    internal static class RepetirCorteCaja
    {
        public static bool Autorizar(Form owner)
        {
            return RoleGuard.RequirePermission(owner, "FUNC_RPT_CAJA", "Consultar cierres de caja");
        }
    }
}
