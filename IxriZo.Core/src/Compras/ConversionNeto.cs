namespace IxriZo.Core.Compras;

/// <summary>
/// Convierte los precios que el renglón de compra CALCULA (precios sugeridos y el techo sobre
/// el costo) del CRITERIO en que estén expresados, a la tabla Neto, si esa casilla está prendida.
/// Si está apagada, se devuelve el valor intacto.
/// </summary>
public sealed class ConversionNeto
{
    /// <summary>Conversión sin impuestos en juego: deja cada valor como estaba.</summary>
    public static ConversionNeto SinImpuestos { get; } =
        new ConversionNeto(conImpuestos: false, netoDesdeBase: b => b, baseDesdeNeto: n => n);

    private readonly Func<decimal, decimal> _netoDesdeBase;
    private readonly Func<decimal, decimal> _baseDesdeNeto;

    /// <summary>
    /// Conversión de unos impuestos en concreto. La aportación de los impuestos la decide el llamador a
    /// través de las dos funciones.
    /// </summary>
    /// <param name="impuestosPrendidos">Si la casilla está prendida. <see langword="false"/> deja cada valor como estaba.</param>
    /// <param name="netoDesdeBase">Precio en tabla Neto a partir de un precio en tabla Base.</param>
    /// <param name="baseDesdeNeto">Lo que hace falta en tabla Base para que su máscara de impuestos dé ese mismo precio en tabla Neto.</param>
    public static ConversionNeto De(bool impuestosPrendidos, Func<decimal, decimal> netoDesdeBase, Func<decimal, decimal> baseDesdeNeto)
    {
        // Both functions are null-checked even when the box is off, so a null is rejected
        // whichever way the flag falls.
        ArgumentNullException.ThrowIfNull(netoDesdeBase);
        ArgumentNullException.ThrowIfNull(baseDesdeNeto);

        // With the box off, the shared pass-through instance is returned and the caller's
        // functions are discarded, so Neto and Base return their input unchanged.
        return impuestosPrendidos ? new ConversionNeto(true, netoDesdeBase, baseDesdeNeto) : SinImpuestos;
    }

    /// <summary>
    /// Private so that every instance goes through De or SinImpuestos, which keeps ConImpuestos
    /// consistent with the functions it carries.
    /// </summary>
    private ConversionNeto(bool conImpuestos, Func<decimal, decimal> netoDesdeBase, Func<decimal, decimal> baseDesdeNeto)
    {
        ConImpuestos = conImpuestos;
        _netoDesdeBase = netoDesdeBase;
        _baseDesdeNeto = baseDesdeNeto;
    }

    /// <summary>Si las casillas están prendidas: si no, cada método devuelve su valor intacto.</summary>
    public bool ConImpuestos { get; }

    /// <summary>Lo que un precio capturado en tabla Base vale en tabla Neto.</summary>
    public decimal Neto(decimal precioBase) => _netoDesdeBase(precioBase);

    /// <summary>
    /// Lo que hace falta en tabla Base para que al picarle su máscara de impuestos dé <paramref name="neto"/>.
    /// </summary>
    public decimal Base(decimal neto) => _baseDesdeNeto(neto);
}
