namespace IxriZo.Core.Restaurante;

/// <summary>A qué se liga una observación rápida (se guarda como número).</summary>
public enum AmbitoObservacion
{
    Categoria = 1,
    Familia = 2,
    Subfamilia = 3,
    Articulo = 4,
}
