using IxriZo.Core.Catalogos;
using IxriZo.Edicion;

namespace IxriZo.Security;

public static partial class UsuariosPermisosService
{
    /// <summary>
    /// El veredicto de baja de un registro propio de la persona (Usuarios o Meseros), revisado
    /// en una conexión propia.
    /// </summary>
    private static BorradoCatalogoPlan.Resultado PropioDelUsuario(
        CatalogoEsquema? esquema, int id, IReadOnlySet<string> propias, bool familiaDeUsuario)
    {
        var arrancada = default(Arrancada);
        return Decidir(esquema, id, propias, familiaDeUsuario, ref arrancada);
    }
}
