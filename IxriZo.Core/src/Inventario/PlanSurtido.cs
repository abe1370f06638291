namespace IxriZo.Core.Inventario;

/// <summary>Lo que de verdad se manda de un renglón y si se recortó por lo pendiente o por la existencia.</summary>
public readonly record struct PlanSurtido(decimal Surte, bool RecortadoPorPedido, bool RecortadoPorExistencia);
