namespace IxriZo.Core.Configuracion;

/// <summary>Estado de la caja de esta computadora al leer su ficha.</summary>
public enum EstadoCaja
{
    /// <summary>La caja sirve para operar.</summary>
    Usable,
    /// <summary>La caja está lista (igual que <see cref="Usable"/>).</summary>
    Lista = Usable,
    /// <summary>La caja elegida es válida (igual que <see cref="Usable"/>).</summary>
    Valida = Usable,
    SinBase,
    SinCajaEnIni,
    NoExiste,
    Inactiva,
    SinTienda,
    SinAlmacen,
    AlmacenDeOtraTienda,
    ReinicioPendiente,
}
