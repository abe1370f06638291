namespace IxriZo.Security;

/// <summary>
/// Una pantalla que el menú abrió tras confirmar un permiso: lleva ese permiso como pase de un
/// solo uso, para que la pantalla no lo vuelva a pedir al abrir.
/// </summary>
public interface IAperturaAutorizada
{
    /// <summary>El permiso ya confirmado al abrir; null cuando ya se consumió.</summary>
    string? PermisoAutorizadoAlAbrir { get; set; }
}
