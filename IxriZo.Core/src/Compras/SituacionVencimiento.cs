namespace IxriZo.Core.Compras;

/// <summary>Cómo está un documento frente a su fecha de vencimiento.</summary>
public enum SituacionVencimiento
{
    SinVencimiento,
    /// <summary>Vence más allá del horizonte.</summary>
    Vigente,
    PorVencer,
    Vencido,
}
