namespace IxriZo.Core.Compras;

/// <summary>Qué hace el proveedor en un día de su calendario.</summary>
[Flags]
public enum ActividadProveedor
{
    /// <summary>Pasa a levantar el pedido.</summary>
    Visita = 1,
    /// <summary>Entrega la mercancía.</summary>
    Entrega = 2,
}
