namespace IxriZo.Core.Franquicias;

/// <summary>Qué es una promoción para el usuario: suya, una que le aplica o ajena.</summary>
public enum PropiedadPromocion
{
    /// <summary>La dio de alta su franquicia: la puede editar.</summary>
    Propia,
    /// <summary>Alcanza a sus tiendas, pero no es suya.</summary>
    LeAplica,
    /// <summary>No le toca.</summary>
    Ajena,
    /// <summary>No se pudo saber de quién es (no se leyó su alcance o el del usuario): se enseña sin dejarla editar.</summary>
    Incompleta
}
