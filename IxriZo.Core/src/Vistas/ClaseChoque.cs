namespace IxriZo.Core.Vistas;

/// <summary>
/// Estado de un botón en el punto de choque con otra copia del mapa, respecto del grupo
/// donde cayó el arrastre.
/// </summary>
public enum ClaseChoque
{
    /// <summary>El punto no choca con ningún botón.</summary>
    Ninguno,

    /// <summary>Choca con un botón visible de la otra copia: el arrastre no cae ahí.</summary>
    Vivo,

    /// <summary>Choca con un botón oculto de la otra copia: punto muerto, el arrastre no cae ahí.</summary>
    Apagado,

    /// <summary>Choca con otra lápida: nada se pierde, y el arrastre no cae ahí.</summary>
    Lapida,

    /// <summary>Choca con una marca: una lápida o una versión ya sustituida.</summary>
    Marca,

    /// <summary>Choca con un renglón apagado que no es marca: una propuesta rechazada.</summary>
    Rechazado,
}
