namespace IxriZo.Fiscal;

/// <summary>Clasificación de la pareja clave+unidad de un concepto, para decidir su traducción.</summary>
public enum ClaveUnidadCaso
{
    /// <summary>Una representación y la otra vacía: se rellena el hueco con la que hay.</summary>
    Adoptable,

    /// <summary>Una representación vacía y la otra en default H87: se adopta la no vacía.</summary>
    DefaultH87,

    /// <summary>Las dos representaciones traen información real pero no coinciden.</summary>
    Divergente,

    /// <summary>Las dos representaciones coinciden: no hay concepto que tocar.</summary>
    Igual,

    /// <summary>Las dos representaciones están vacías: no hay de dónde rellenar.</summary>
    SinDato,
}
