namespace IxriZo.Core.Contabilidad;
// Modelo de datos del libro contable: pólizas importadas.
// Clases independientes de la BD, para que los informes se generen desde un mismo modelo.

public enum NaturalezaCuenta
{
    Deudora,
    Acreedora,
}

/// <summary>Tipo de póliza.</summary>
public enum TipoPoliza { Diario, Egresos, Normal, Ventas, Compras, Renovacion, Ingreso, Orden, Egreso = Egresos }

/// <summary>Partida de póliza.</summary>
/// <param name="MontoCfdi">Monto del CFDI relacionado con la partida, cuando se conoce.</param>
public sealed record PartidaImportada(
    string Cuenta, string Concepto, decimal Cargo, decimal Abono, int Renglon,
    string? Uuid = null, string? Rfc = null, decimal? MontoCfdi = null);

/// <summary>Encabezado + partidas de una póliza.</summary>
public sealed record PolizaImportada(
    DateTime Fecha, TipoPoliza Tipo, string Numero, string Concepto,
    IReadOnlyList<PartidaImportada> Partidas, int Renglon)
{
    /// <summary>
    /// Debits and credits are summed on every access; nothing here checks that they are equal.
    /// </summary>
    public decimal Cargos => Partidas.Sum(p => p.Cargo);
    public decimal Abonos => Partidas.Sum(p => p.Abono);
}
