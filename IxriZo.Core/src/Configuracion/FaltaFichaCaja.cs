namespace IxriZo.Core.Configuracion;

/// <summary>Qué le falta a la ficha de una caja.</summary>
public enum FaltaFichaCaja
{
    Ninguna,
    Tienda,
    Almacen,
    TiendaYAlmacen,
    AlmacenNoExiste,
    AlmacenDeOtraTienda,
}
