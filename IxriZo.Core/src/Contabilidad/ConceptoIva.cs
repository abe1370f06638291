namespace IxriZo.Core.Contabilidad;

/// <summary>Qué concepto del IVA del mes lleva una cuenta, según su código agrupador SAT.</summary>
public enum ConceptoIva
{
    /// <summary>La cuenta no es de IVA.</summary>
    Ninguno,
    Trasladado,
    TrasladadoNoCobrado,
    Acreditable,
    PendienteAcreditar,
    Retenido,
    PorPagar,
    AFavor,
    IsrRetenido,
    OtrasRetenciones,
    Ignorada = Ninguno
}
