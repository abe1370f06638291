namespace IxriZo.Core.Inventario;

/// <summary>Qué renglones pide revisar el doble conteo.</summary>
public enum AlcanceDobleConteo
{
    /// <summary>Solo los que moverían la existencia.</summary>
    Diferencias,
    /// <summary>Todo lo capturado.</summary>
    Todo,
}
