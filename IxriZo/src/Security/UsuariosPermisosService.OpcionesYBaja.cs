using IxriZo.Core.Security;
using IxriZo.Core.Catalogos;

namespace IxriZo.Security;

/// <summary>
/// Administración de los usuarios de la tienda y de sus permisos.
/// </summary>
public static partial class UsuariosPermisosService
{
    private sealed partial record Esquema
    {
    }

    /// <summary>Una opción de los combos de Administración: id, nombre y activa.</summary>
    public sealed record OpcionDato(int Id, string Nombre, bool Activa);

    /// <summary>Los combos que el módulo reparte, una lista por cada uno.</summary>
    public sealed record OpcionesDeDatos(
        IReadOnlyList<OpcionDato> Tiendas,
        IReadOnlyList<OpcionDato> Cajas,
        IReadOnlyList<OpcionDato> Vendedores);

    /// <summary>
    /// El plan de puestos para un usuario: <paramref name="Roles"/> el plan de
    /// <see cref="AsignacionRolPersona"/>,
    /// <paramref name="Resultantes"/> los puestos que quedan,
    /// <paramref name="MismosPuestos"/> si lo que se le aterriza es lo mismo que
    /// tiene hoy,
    /// <paramref name="AtiendeMesas"/> si alguno de los que quedan atiende mesas,
    /// <paramref name="MesasCambio"/> si esa manera de atender las mesas se le cambia,
    /// <paramref name="EscribirMesero"/> si se escribe el mesero y
    /// <paramref name="Elegido"/> el rol elegido.
    /// </summary>
    private sealed record PlanDePuestos(
        AsignacionRolPersona.Plan Roles,
        IReadOnlyList<AsignacionRolPersona.RolAsignado> Resultantes,
        bool MismosPuestos,
        bool AtiendeMesas,
        bool MesasCambio,
        bool EscribirMesero,
        AsignacionRolPersona.RolAsignado Elegido)
    {
        /// <summary>Si se le cambia algún puesto a quien es editado.</summary>
        public bool PuestoCambio => !Roles.SinCambio;
    }

    /// <summary>Resultado público de una solicitud de baja.</summary>
    public sealed record ResultadoBaja(
        bool Eliminado,
        string Motivo,
        bool PuedeDesactivar);

    /// <summary>El veredicto de una baja y de dónde lo dedujo.</summary>
    internal sealed record BusquedaBaja(
        BorradoCatalogoPlan.Veredicto Veredicto,
        string Donde);
}
