namespace IxriZo.Core.Restaurante;

/// <summary>Cómo opera el restaurante (se guarda como número).</summary>
public enum ModoOperacionRestaurante
{
    /// <summary>Con mesas.</summary>
    Restaurante = 1,
    /// <summary>Mostrador.</summary>
    FastFood = 2,
    /// <summary>Mostrador y mesas.</summary>
    FastFoodConMesas = 3,
}
