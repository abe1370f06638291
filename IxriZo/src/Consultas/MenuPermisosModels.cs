using IxriZo.Core.Vistas;

namespace IxriZo.Consultas;

/// <summary>Renglones del menú, los grupos en orden, los cajones de cada grupo y
/// qué columnas opcionales existen.</summary>
public sealed record EstadoMenu(
    IReadOnlyList<RenglonMenu> Renglones,
    IReadOnlyList<string> Grupos,
    IReadOnlyDictionary<string, IReadOnlyList<string>> CajonesPorGrupo,
    bool TieneIcono,
    bool TieneSubgrupo,
    bool TieneUsuarioAsignado,
    bool TieneControlesUi,
    bool TieneFiltrosFijos,
    bool TieneClave,
    bool TienePermiso);

/// <summary>Usuario del menú: id, nombre y si está activo.</summary>
public sealed record PersonaMenu(int IdUsuario, string Nombre, bool Activo);
