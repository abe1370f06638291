namespace IxriZo.Core.Articulos;

/// <summary>
/// Política de Unidad de entrada y escaneo de código, compartida por los tres ámbitos:
/// punto de venta, movimientos de almacén y conteo de inventario. Cada ámbito tiene su
/// propia clave de configuración.
/// </summary>
public static class UnidadEntradaPolitica
{
    /// <summary>Clave de <c>CONFIG_SISTEMA</c> para el ámbito.</summary>
    public static string Clave(AmbitoUnidadEntrada ambito) => ambito switch
    {
        AmbitoUnidadEntrada.MovimientosAlmacen => "INV_HABILITA_UNIDAD_ENTRADA",
        AmbitoUnidadEntrada.ConteoInventario => "CONTEO_HABILITA_UNIDAD_ENTRADA",
        _ => "POS_HABILITA_UNIDAD_ENTRADA",
    };

    /// <summary>
    /// Lee el valor crudo de la configuración como booleano. Ausente o vacío = activa.
    /// </summary>
    public static bool Habilitada(string? valorCrudo)
    {
        // A missing or blank setting turns the feature on, which is the opposite default to
        // PrefiereDescripcion.
        if (string.IsNullOrWhiteSpace(valorCrudo))
            return true;
        string v = valorCrudo.Trim();
        // Only TRUE (any case) and 1 enable it; "SI" here counts as disabled.
        return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || v == "1";
    }

    /// <summary>
    /// ¿Se le OFRECE la Unidad de entrada a este artículo, aquí y ahora? Si
    /// <paramref name="codigoYaConvierte"/>, el código escaneado ya trae la conversión y
    /// ofrecerla multiplicaría dos veces.
    /// </summary>
    public static bool Ofrecer(bool ambitoHabilitado, decimal factor, string? nombreEntrada, bool codigoYaConvierte = false)
        => ambitoHabilitado
           && !codigoYaConvierte
           && UnidadEntradaCalculo.HayEntrada(factor, nombreEntrada);
}
