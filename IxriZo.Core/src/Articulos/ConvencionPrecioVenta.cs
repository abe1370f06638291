namespace IxriZo.Core.Articulos;

/// <summary>
/// Decide si el precio de venta del artículo se captura con impuesto incluido o sin él, si se guarda así, y qué conversión hace falta al
/// cargarlo, al guardarlo y al llevarlo a las otras listas de precios.
/// </summary>
public readonly record struct ConvencionPrecioVenta(bool CapturaConImpuestos, bool GuardaConImpuestos)
{
    /// <summary>
    /// Con los impuestos de la configuración general activos la captura va siempre con impuestos; si no, manda la casilla
    /// <c>casillaPrecioIncluyeImpuesto</c>. Se guarda con impuestos solo cuando la configuración general no los usa y la casilla está marcada.
    /// </summary>
    public static ConvencionPrecioVenta DeLaFicha(bool configGeneralConImpuestos, bool casillaPrecioIncluyeImpuesto)
    {
        // When the general configuration uses taxes, capture is always with taxes and the checkbox
        // is ignored.
        var captura = configGeneralConImpuestos || casillaPrecioIncluyeImpuesto;
        // Both flags true gives capture with taxes and storage without, so AlGuardar returns
        // QuitarImpuestos.
        var guarda = !configGeneralConImpuestos && casillaPrecioIncluyeImpuesto;
        return new ConvencionPrecioVenta(captura, guarda);
    }

    /// <summary>
    /// Actualizar precios pasa la bandera: la captura va siempre con impuestos y la bandera decide cómo se guarda.
    /// </summary>
    public static ConvencionPrecioVenta DeActualizarPrecios(bool banderaPrecioIncluyeImpuesto)
        => new(CapturaConImpuestos: true, GuardaConImpuestos: banderaPrecioIncluyeImpuesto);

    /// <summary>Lo que se escribe en la bandera de precio con impuesto incluido.</summary>
    public bool BanderaAGuardar => GuardaConImpuestos;

    /// <summary>Conversión del precio guardado a la convención de captura.</summary>
    public ConversionPrecioVenta AlCargar(bool guardadoConImpuestos) => Entre(guardadoConImpuestos, CapturaConImpuestos);

    /// <summary>Conversión del precio capturado al guardar.</summary>
    public ConversionPrecioVenta AlGuardar => Entre(CapturaConImpuestos, GuardaConImpuestos);

    /// <summary>
    /// Conversión de un precio de las otras listas, guardado con o sin impuestos, a la convención con que se guarda.
    /// </summary>
    public ConversionPrecioVenta OtrasListas(bool guardadoConImpuestos) => Entre(guardadoConImpuestos, GuardaConImpuestos);

    /// <summary>
    /// De qué convención a cuál: <see cref="ConversionPrecioVenta.Ninguna"/> si coinciden, si no
    /// <see cref="ConversionPrecioVenta.PonerImpuestos"/> o <see cref="ConversionPrecioVenta.QuitarImpuestos"/>.
    /// </summary>
    public static ConversionPrecioVenta Entre(bool deConImpuestos, bool aConImpuestos)
    {
        // The argument order is from, then to; swapping them turns PonerImpuestos into
        // QuitarImpuestos.
        if (deConImpuestos == aConImpuestos) return ConversionPrecioVenta.Ninguna;
        return aConImpuestos ? ConversionPrecioVenta.PonerImpuestos : ConversionPrecioVenta.QuitarImpuestos;
    }
}
