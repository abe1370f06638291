namespace IxriZo.Core.Inventario;

/// <summary>Qué papel tiene el almacén en el movimiento, para acotarlo al de la caja.</summary>
public enum RolAlmacen
{
    CualquieraOperable,
    Venta,
    Origen,
    /// <summary>El destino de un traspaso: nunca se acota.</summary>
    TraspasoDestino,
}
