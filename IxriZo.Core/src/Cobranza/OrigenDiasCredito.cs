namespace IxriZo.Core.Cobranza
{
    /// <summary>De dónde salen los días de crédito de un cliente.</summary>
    public enum OrigenDiasCredito
    {
        Pactado,
        Configuracion,
        Predeterminado,
    }
}
