namespace IxriZo.Core.Ventas;

/// <summary>Cómo descuenta una oferta.</summary>
public enum TipoDescuentoOferta
{
    Porcentaje,
    Monto,
    Nivel,
}
