namespace IxriZo.Fiscal;

/// <summary>De dónde salieron la clave y la unidad finales que se timbrarán.</summary>
public enum ClaveUnidadOrigen
{
    /// <summary>Se tomaron del artículo.</summary>
    Articulo,
    /// <summary>Se tomaron de la unidad.</summary>
    Unidad,
    /// <summary>Se asignaron los valores por omisión.</summary>
    PorOmision,
}
