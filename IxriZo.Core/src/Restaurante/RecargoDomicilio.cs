/*
 * Handles the delivery surcharge percentage, which applies only to service type 3: what is saved
 * with the order, which percentage reprices it, and how a unit price is raised through
 * RecargoCliente.
 */
using IxriZo.Core.Ventas;

namespace IxriZo.Core.Restaurante;

public static class RecargoDomicilio
{
    public const string Clave = "REST_DOMICILIO_RECARGO_PCT";
    public const int TipoServicioDomicilio = 3;

    public static decimal? PctAGuardar(decimal pct, int? tipoServicio)
        => tipoServicio == TipoServicioDomicilio ? RecargoCliente.Normalizar(pct) : null;

    /// <summary>
    /// A percentage saved with the order takes precedence over today's setting.
    /// </summary>
    public static decimal PctParaRepreciar(decimal? guardado, decimal configuradoHoy)
        => guardado ?? configuradoHoy;

    /// <summary>
    /// Orders using their own price list get no delivery surcharge.
    /// </summary>
    public static decimal PctDeLaComanda(decimal configurado, int? tipoServicio, bool conListaPropia)
        => tipoServicio == TipoServicioDomicilio && !conListaPropia
            ? RecargoCliente.Normalizar(configurado)
            : 0m;

    /// <summary>
    /// Other service types, or a normalized percentage of zero or less, return the price unchanged.
    /// </summary>
    public static decimal Aplicar(decimal precio, decimal pct, int? tipoServicio)
    {
        if (tipoServicio != TipoServicioDomicilio)
            return precio;
        if (RecargoCliente.Normalizar(pct) <= 0m)
            return precio;
        return RecargoCliente.Aplicar(precio, pct, null).PrecioUnitario;
    }
}
