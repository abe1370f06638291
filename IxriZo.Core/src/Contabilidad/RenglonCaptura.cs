namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un renglón tal como llega de la pantalla o de un formulario, sin haber
/// tocado la base.
/// </summary>
public readonly record struct RenglonCaptura(
    string Cuenta,
    string? Concepto,
    decimal Cargo,
    decimal Abono);
