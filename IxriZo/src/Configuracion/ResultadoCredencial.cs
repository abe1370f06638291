using IxriZo.Cajas;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// El resultado de validar a un usuario: su estado, el usuario si se identificó y el detalle de la falla.
    /// </summary>
    internal sealed record ResultadoCredencial(EstadoCredencial Estado, UsuarioActual? Usuario,
        string Detalle = "");
}
