namespace IxriZo.Core.Plataformas;

/// <summary>
/// El resultado de leer una orden, que puede salir mal sin que eso sea un error del programa. Una orden que no
/// podemos meter no lanza una excepción: se anota <see cref="Motivo"/> y se sigue.
/// </summary>
public sealed record LecturaOrden(OrdenPlataforma? Orden, string? Motivo)
{
    /// <summary>
    /// Success depends only on Orden being present. Motivo is not checked, so a record holding both
    /// still counts as read.
    /// </summary>
    public bool Leida => Orden is not null;
}
