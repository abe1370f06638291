namespace IxriZo.Core.Contabilidad;

/// <summary>Una partida de una póliza que toca una cuenta de IVA.</summary>
public readonly record struct PartidaIva(
    int IdPoliza,
    string Folio,
    DateTime Fecha,
    string Cuenta,
    decimal Cargo,
    decimal Abono,
    bool EsReverso = false);
