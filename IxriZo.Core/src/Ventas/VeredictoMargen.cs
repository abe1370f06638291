namespace IxriZo.Core.Ventas;

/// <summary>
/// Resultado de la validación del margen económico de una venta contra la política
/// de margen mínimo. El espejo de <see cref="ValidacionMonto"/>.
/// </summary>
public enum VeredictoMargen
{
    /// <summary>No hay política de margen mínimo configurada.</summary>
    SinPolitica,

    /// <summary>No hay costo del artículo al corte.</summary>
    CostoDesconocido,

    /// <summary>La venta cumple la regla: el margen real está al mínimo o por encima.</summary>
    Cumple,

    /// <summary>El margen real quedó por debajo del mínimo configurado.</summary>
    BajoMinimo,

    /// <summary>Se vendió por debajo del costo del artículo.</summary>
    BajoCosto,
}
