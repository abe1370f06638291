/*
 * Works out the restaurant scope from the running store id and whether the user is an admin.
 */
using IxriZo.Core.Restaurante;
using IxriZo.Security;

namespace IxriZo.Restaurante;

internal static class TiendaRestauranteUi
{
    public static TiendaRestaurante.Alcance Alcance()
        => TiendaRestaurante.Resolver(Program.IdTienda, RoleGuard.EsAdmin());
}
