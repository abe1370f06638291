namespace IxriZo.Core.Inventario;

/// <summary>Por qué un componente se descontó sin bajar más en la receta.</summary>
public enum MotivoHoja
{
    /// <summary>No tiene receta: es un insumo.</summary>
    Insumo,
    /// <summary>No está en el catálogo.</summary>
    Desconocido,
    /// <summary>La receta se contiene a sí misma.</summary>
    Ciclo,
    /// <summary>Es producto terminado.</summary>
    ProductoTerminado,
    /// <summary>Se llegó al tope de niveles.</summary>
    TopeProfundidad,
}
