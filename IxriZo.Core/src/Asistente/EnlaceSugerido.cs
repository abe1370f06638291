namespace IxriZo.Core.Asistente;

/// <summary>
/// Un enlace profundo que emerge de la conversación: el botón que abre directo el formulario o la
/// vista que corresponde a lo que el usuario estaba haciendo.
/// </summary>
public sealed record EnlaceSugerido(
    DestinoEnlace Destino,
    string Texto,
    int Id,
    int IdCliente = 0,
    decimal Monto = 0m,
    string? Ancla = null);
