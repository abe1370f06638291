namespace IxriZo.Core.Clientes;

/// <summary>De qué ámbito sale el descuento pactado con un cliente (se guarda como número).</summary>
public enum AmbitoDescuento
{
    /// <summary>Sin regla.</summary>
    Ninguno,
    /// <summary>El de la ficha del cliente.</summary>
    General,
    Articulo,
    Subfamilia,
    Familia,
    Categoria,
}
