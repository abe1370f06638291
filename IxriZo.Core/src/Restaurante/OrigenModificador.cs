namespace IxriZo.Core.Restaurante;

/// <summary>Por qué liga un modificador se ofrece para el artículo.</summary>
public enum OrigenModificador
{
    /// <summary>Por la categoría del artículo.</summary>
    Categoria,
    /// <summary>Ligado al artículo mismo.</summary>
    Articulo,
}
