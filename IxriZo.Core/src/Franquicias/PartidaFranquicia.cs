namespace IxriZo.Core.Franquicias;

/// <summary>
/// Una partida de póliza de una franquicia.
/// </summary>
public readonly record struct PartidaFranquicia(
    int IdPoliza,
    string Cuenta,
    string Concepto,
    decimal Cargo,
    decimal Abono);
