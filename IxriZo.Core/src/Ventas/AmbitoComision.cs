namespace IxriZo.Core.Ventas;

/// <summary>A qué se cuelga una regla de comisión; el valor crece con la prioridad, de lo global al artículo (se guarda como número: 4 artículo, 3 categoría, 2 familia).</summary>
public enum AmbitoComision
{
    Global = 1,
    Familia = 2,
    Categoria = 3,
    Articulo = 4,
}
