namespace IxriZo.Restaurante;

/// <summary>Tipo de un modificador de platillo: quita un insumo, lo agrega sin costo o lo agrega cobrándolo.</summary>
public enum TipoModificador
{
    /// <summary>Quita un insumo de la receta («sin cebolla»).</summary>
    Quita,
    /// <summary>Agrega un insumo sin costo.</summary>
    Agregado,
    /// <summary>Agrega un insumo y lo cobra.</summary>
    AgregaConCosto,
}
