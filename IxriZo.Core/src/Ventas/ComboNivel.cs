using System;

namespace IxriZo.Core.Ventas;

public readonly record struct ResultadoComboNivel(bool Aplica, decimal Precio, string Motivo);

/// <summary>
/// El combo que cambia el nivel de precio: en vez de un precio fijo, la partida sale al precio de un nivel
/// dado. Un artículo sin precio en ese nivel se queda como estaba.
/// </summary>
public static class ComboNivel
{
    /// <summary>El tipo de definición que cambia el precio al artículo en vez de dejar su valor fijo.</summary>
    public const char Tipo = 'N';

    /// <summary>Los niveles de precio van del 1 al 99.</summary>
    public const int NivelMaximo = 99;

    /// <summary>
    /// El nivel que guarda el valor del combo: un entero del 1 al <see cref="NivelMaximo"/>, o 0 cuando el
    /// valor no es un nivel.
    /// </summary>
    public static int NivelDeValor(decimal valor)
        => valor >= 1 && valor <= NivelMaximo && valor == Math.Truncate(valor)
            ? (int)valor
            : 0;

    /// <summary>
    /// El precio de la partida con el combo de nivel: el del nivel destino cuando se aplica; si no, el que ya
    /// tenía. El motivo le dice al cajero qué precio le tocó y por qué.
    /// </summary>
    public static ResultadoComboNivel Resolver(decimal precioActual, int nivelDestino, decimal precioNivelDestino)
    {
        // A destination level of zero (what NivelDeValor returns for a value that is not a level)
        // means the combo names no level.
        if (nivelDestino <= 0)
            return new ResultadoComboNivel(false, precioActual, "El combo no dice a qué nivel de precio sale el artículo: se cobra el precio que ya tenía.");
        // Whether the level price wins is decided by OfertaDescuento.PrecioConNivel; the branches
        // below only explain the outcome.
        var precio = OfertaDescuento.PrecioConNivel(precioActual, precioNivelDestino, true, out var aplica, out _);
        string motivo;
        if (aplica)
            motivo = $"Combo: el artículo sale al precio del nivel {nivelDestino} ({precio:N2}) " +
                     $"en vez de {precioActual:N2}.";
        else if (precioNivelDestino <= 0)
            motivo = $"El artículo no tiene precio capturado en el nivel {nivelDestino} del combo: " +
                     "se cobra el precio que ya tenía.";
        else if (precioActual <= 0)
            motivo = "La partida no tiene precio con el que comparar el del combo.";
        else
            // El precio que ya tenía es igual o mejor que el del nivel: se respeta el suyo.
            motivo = $"El precio que ya le tocaba ({precioActual:N2}) es igual o mejor que el del " +
                     $"nivel {nivelDestino} del combo ({precioNivelDestino:N2}): se respeta el suyo.";
        // When the combo does not apply, the current price is always returned, whatever
        // PrecioConNivel computed.
        return new ResultadoComboNivel(aplica, aplica ? precio : precioActual, motivo);
    }
}
