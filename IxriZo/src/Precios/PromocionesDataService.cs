using System;

namespace IxriZo.Precios;

/// <summary>
/// Tabla padre, columna Id, tabla de alcance por tienda y columna de almacén
/// de un tipo de promoción.
/// </summary>
public sealed record TablaAlcance(
    string Padre, string ColId, string Alcance,
    string? ColAlmacen = "IdAlmacen")
{
    public static TablaAlcance Ofertas { get; } =
        new TablaAlcance("Ofertas", "IdOferta", "OfertasAlcance", "IdAlmacen");

    public static TablaAlcance PromocionesAxB { get; } =
        new TablaAlcance("PromocionesAxB", "IdPromocion", "PromocionesAxBAlcance", "IdAlmacen");

    /// <summary>
    /// Combos has no store column in its scope table, so ColAlmacen is null.
    /// </summary>
    public static TablaAlcance Combos { get; } =
        new TablaAlcance("Combos", "IdCombo", "CombosTienda", null);
}

/// <summary>Se lanza cuando una promoción queda negada.</summary>
public sealed class PromocionNegadaException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that type also catch it.
    /// </summary>
    public PromocionNegadaException(string mensaje) : base(mensaje) { }
}
