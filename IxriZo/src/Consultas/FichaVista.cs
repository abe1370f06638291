namespace IxriZo.Consultas;

/// <summary>Una fila de la definición de ficha.</summary>
public sealed record FichaVista(
    int? Id, string? Modulo, string? Subgrupo, string? NombreItem, string? NombreVista, string? Icono,
    string? Permiso, int? UsuarioAsignado, bool FiltraTienda, string? FiltrosFijos, string? ControlesUi,
    string Clave, string? FormularioConsulta, string? FormularioEdicion, string? TipoConsulta, int? DespuesDeId, bool Activo
);
