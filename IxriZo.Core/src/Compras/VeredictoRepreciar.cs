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
    /// <summary>El precio propuesto se subió hasta la superficie.</summary>
    SubeASuperficie,
    /// <summary>Sin precio nuevo, pero el piso del margen mínimo se reporta.</summary>
    PisoReportado,
}
