namespace IxriZo.Core.Ventas;

/// <summary>
/// Decide, según el tipo de documento, si una captura debe exigir existencia en almacén.
/// </summary>
public static class ExistenciaDocumento
{
    /// <summary>
    /// Clasifica por serie. Cuando el llamador indica que es compra, eso gana sobre la serie.
    /// </summary>
    public static TipoDocumentoVenta Clasificar(string? serieFolio, bool esCompra = false)
    {
        if (esCompra)
            return TipoDocumentoVenta.Compra;

        // Null and blank series become empty after trimming, fall through every prefix test and
        // classify as a sale, so they always require stock.
        var s = (serieFolio ?? string.Empty).Trim().ToUpperInvariant();

        // Prefixes are compared ordinally after upper-casing, so "cp", " Cp" and "CP01" all count
        // as purchases. A series matching none of the three is a sale.
        if (s.StartsWith("CP", StringComparison.Ordinal))
            return TipoDocumentoVenta.Compra;
        if (s.StartsWith("TC", StringComparison.Ordinal))
            return TipoDocumentoVenta.Cotizacion;
        if (s.StartsWith("TP", StringComparison.Ordinal))
            return TipoDocumentoVenta.Pedido;
        return TipoDocumentoVenta.Venta;
    }

    /// <summary>
    /// Por defecto se exige. Una compra nunca la exige; cotizaciones y pedidos solo se
    /// sueltan cuando su parámetro lo permite. Una venta siempre la exige.
    /// </summary>
    public static bool ExigeExistencia(TipoDocumentoVenta tipo, bool cotizacionSinExistencia, bool pedidoSinExistencia)
    {
        return tipo switch
        {
            TipoDocumentoVenta.Compra => false,
            TipoDocumentoVenta.Cotizacion => !cotizacionSinExistencia,
            TipoDocumentoVenta.Pedido => !pedidoSinExistencia,
            _ => true,
        };
    }

    /// <summary>Texto para el cliente del porqué de no haber descontado, cuando pasó.</summary>
    public static string Motivo(TipoDocumentoVenta tipo, bool cotizacionSinExistencia, bool pedidoSinExistencia)
    {
        // Returns empty whenever stock is required, so an empty reason means stock was taken. The
        // final default arm never runs, because sales always require stock.
        if (ExigeExistencia(tipo, cotizacionSinExistencia, pedidoSinExistencia))
            return string.Empty;

        return tipo switch
        {
            TipoDocumentoVenta.Compra => "Es una compra: entra mercancía, no sale.",
            TipoDocumentoVenta.Cotizacion => "Es una cotización: una oferta de precio que no mueve una sola pieza del almacén, así que se puede cotizar lo que todavía no hay.",
            TipoDocumentoVenta.Pedido => "Esta caja permite tomar pedidos de lo que todavía no hay. Aviso: un pedido es un compromiso de entrega.",
            _ => string.Empty,
        };
    }
}
