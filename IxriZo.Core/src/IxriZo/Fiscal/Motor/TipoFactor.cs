namespace IxriZo.Fiscal.Motor;

/// <summary>Tipo de factor de un impuesto CFDI 4.0.</summary>
public enum TipoFactor
{
    /// <summary>Se factura una <b>tasa</b>.</summary>
    Tasa = 0,

    /// <summary>Se factura una <b>cuota</b>, de valor fijo.</summary>
    Cuota = 1,

    /// <summary>Se factura un <b>Exento</b>.</summary>
    Exento = 2,
}
