namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un renglón que no pasó la validación, con la razón.
/// </summary>
public readonly record struct HallazgoPoliza(int Renglon, Severidad Severidad, string Motivo);
