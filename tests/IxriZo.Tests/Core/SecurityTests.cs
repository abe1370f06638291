using IxriZo.Core.Security;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Seguridad: permisos efectivos por rol con concesiones y negaciones explícitas.</summary>
    public class SecurityTests
    {
        // Job #94: Users, roles and permissions (RBAC resolution, permission tree, audit text, remote approval)
        [Fact]
        public void PermisosEfectivosDelUsuario()
        {
            var explicitos = new Dictionary<string, bool> { ["func_corte_z"] = false, ["FUNC_DEVOLUCION"] = true };

            var efectivos = RbacResolucion.ConjuntoEfectivo(new[] { " FUNC_VENTA ", "FUNC_CORTE_Z", "" }, explicitos);

            Assert.Equal(new[] { "FUNC_DEVOLUCION", "FUNC_VENTA" }, efectivos.OrderBy(p => p)); // la negación gana al rol, sin importar mayúsculas
            Assert.True(RbacResolucion.Tiene(false, efectivos, "func_venta"));
            Assert.False(RbacResolucion.Tiene(false, efectivos, "FUNC_CORTE_Z"));
        }

        [Fact]
        public void Tiene_AdminYNombreVacio()
        {
            Assert.True(RbacResolucion.Tiene(true, null, "FUNC_LO_QUE_SEA"));
            Assert.False(RbacResolucion.Tiene(true, null, "  "));          // ni el administrador tiene un permiso en blanco
            Assert.False(RbacResolucion.TieneDetallado(false, "FUNC_X", PermisoExplicito.Deniega, loConcedeUnRol: true));
        }
    }
}
