namespace IxriZo.Core.Contabilidad;

/// <summary>Cómo entra una cuenta al ajuste anual por inflación: crédito, deuda o fuera del cálculo.</summary>
public enum ClaseAjusteInflacion
{
    Credito,
    Deuda,
    Fuera
}
