namespace IxriZo.Core.Vistas;

/// <summary>
/// Representa una fila del menú de vistas.
/// DeUsuario indica si la fila es propia de un usuario.
/// </summary>
public sealed record RenglonMenu(
    int Id,
    string Modulo,
    string Subgrupo,
    string NombreItem,
    bool Activo,
    int? OrdenModulo,
    int? OrdenItem,
    string? FormularioConsulta = null,
    string? NombreVista        = null,
    bool DeUsuario             = false);
