namespace IxriZo.Core.Compras;

/// <summary>Cómo se reparte un gasto entre los renglones de la compra.</summary>
public enum CriterioProrrateo
{
    PorImporte,
    PorCantidad,
}
