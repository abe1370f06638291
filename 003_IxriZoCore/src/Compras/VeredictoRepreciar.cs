namespace IxriZo.Core.Compras;

/// <summary>Qué se propone con el precio de un artículo tras la compra.</summary>
public enum VeredictoRepreciar
{
    /// <summary>Hay precio nuevo que proponer.</summary>
    Proponer,
    /// <summary>El precio ya es el que toca.</summary>
    SinCambio,
    SinMargenPrevio,
    MargenNoPositivo,
    CostoNoSeMovio,
}
