namespace IxriZo.Core.Contabilidad;

/// <summary>Región fronteriza en la que se pagó la tasa del 8 % de IVA: decide en qué campos de la DIOT va.</summary>
public enum RegionTasa8
{
    /// <summary>Región fronteriza norte (campos 8, 9, 18, 19 y 28 a 31).</summary>
    Norte,
    /// <summary>Región fronteriza sur (campos 10, 11, 20, 21 y 32 a 35).</summary>
    Sur
}
