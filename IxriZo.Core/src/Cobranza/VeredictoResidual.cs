namespace IxriZo.Core.Cobranza;

/// <summary>Si se ofrece saldar el residuo de un abono.</summary>
public enum VeredictoResidual
{
    NoAplica,
    SinPolitica,
    Ofrecer,
}
