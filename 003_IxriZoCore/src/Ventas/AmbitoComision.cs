namespace IxriZo.Core.Ventas;

/// <summary>A qué se cuelga una regla de comisión; el valor crece con la prioridad, de lo global al artículo (se guarda como número).</summary>
public enum AmbitoComision
{
    Global,
    Categoria,
    Familia,
    Articulo,
}
