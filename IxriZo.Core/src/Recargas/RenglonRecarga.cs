namespace IxriZo.Core.Recargas;

/// <summary>Renglón informativo del ticket de una operación de recarga/pago (comisión, operador, referencia).</summary>
public readonly record struct RenglonRecarga(string Descripcion, decimal Importe, bool EsComision);
