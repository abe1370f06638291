namespace IxriZo.Core.Inventario;

/// <summary>
/// Un artículo del catálogo visto por la explosión de recetas.
/// </summary>
/// <param name="EsCompuesto">Tiene receta (algún renglón lo nombra como padre).</param>
/// <param name="EsProductoTerminado">Es hoja: su receta no se explota.</param>
/// <param name="Factor">Multiplica la cantidad que pide la receta padre.</param>
/// <param name="Rendimiento">Segundo factor del artículo.</param>
public readonly record struct ArticuloReceta(
    int IdArticulo,
    bool EsCompuesto,
    bool EsProductoTerminado,
    decimal Factor,
    decimal Rendimiento);
