namespace IxriZo.Core.Contabilidad;

/// <summary>Cómo causa IVA un renglón vendido: gravado a la tasa general, a tasa 0% o exento.</summary>
public enum ClaseIvaVenta
{
    General,
    Tasa0,
    Exento,
    Comun = General,
    Gravada = General
}
