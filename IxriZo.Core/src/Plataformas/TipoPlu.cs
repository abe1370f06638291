namespace IxriZo.Core.Plataformas;

/// <summary>Qué señala el PLU de una plataforma.</summary>
public enum TipoPlu
{
    Desconocido,
    Articulo,
    GrupoQuitar,
    GrupoAgregar,
    RanuraKit,
    Modificador,
    OpcionKit,
}
