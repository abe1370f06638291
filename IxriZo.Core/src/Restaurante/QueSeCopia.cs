namespace IxriZo.Core.Restaurante;

/// <summary>Qué sección del ruteo cambia en una copia entre cajas (en orden de sección).</summary>
public enum QueSeCopia
{
    Categoria,
    /// <summary>Un artículo forzado.</summary>
    Articulo,
    /// <summary>La cuenta del cliente.</summary>
    Cuenta,
}
