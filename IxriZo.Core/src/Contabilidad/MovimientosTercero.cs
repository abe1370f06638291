
namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Las cuentas con las que se registran en la contabilidad las operaciones con clientes y proveedores.
/// Adaptado a cada negocio por configuración.
/// </summary>
public sealed record CuentasTerceros(
    string? Clientes,
    string? Proveedores,
    string? Caja = null,
    string? Bancos = null,
    string? SaldosIniciales = null,
    string? OtrosCargos = null,
    string? OtrosAbonos = null)
{
    /// <summary>
    /// La cuenta de los ajustes varios de <b>cualquiera</b> de los dos libros. La usa el libro que no declara
    /// la suya.
    /// </summary>
    public string? OtrosCargos { get; init; } = OtrosCargos;

    /// <summary>
    /// The shared credit account for adjustments in both books, used by a book that does not
    /// declare its own.
    /// </summary>
    public string? OtrosAbonos { get; init; } = OtrosAbonos;

    /// <summary>
    /// La contrapartida de los cargos por aplicar de <b>clientes</b>. Si vacía, <see
    /// cref="OtrosCargos"/>.
    /// </summary>
    public string? OtrosCargosClientes { get; init; }

    /// <summary>La cuenta usada al aplicar un cargo por aplicar de <b>clientes</b> contra sus cobros. Si vacía, <see cref="OtrosAbonos"/>.</summary>
    public string? OtrosAbonosClientes { get; init; }

    /// <summary>
    /// La contrapartida de los cargos por aplicar de <b>proveedores</b>. Si vacía, <see cref="OtrosCargos"/>.
    /// </summary>
    public string? OtrosCargosProveedores { get; init; }

    /// <summary>La cuenta usada al aplicar un cargo por aplicar de <b>proveedores</b> contra sus pagos. Si vacía, <see cref="OtrosAbonos"/>.</summary>
    public string? OtrosAbonosProveedores { get; init; }

    /// <summary>
    /// El pasivo en el que queda la propina que el cliente deja en terminal: deber con el mesero, no ingreso.
    /// </summary>
    public string? PropinasPorPagar { get; init; }

    /// <summary>
    /// La cuenta por cobrar de los movimientos con partes relacionadas.
    /// </summary>
    public string? DeudoresPartesRelacionadas { get; init; }

    /// <summary>
    /// The payable counterpart of DeudoresPartesRelacionadas, for movements with related parties.
    /// </summary>
    public string? AcreedoresPartesRelacionadas { get; init; }

    /// <summary>
    /// La contrapartida en el ajuste varios del libro <paramref name="libro"/>: la suya si está declarada, o la
    /// cuenta común de los dos libros.
    /// </summary>
    public string? OtrosCargosDe(LibroTercero libro) => Primera(libro is LibroTercero.Clientes ? OtrosCargosClientes : OtrosCargosProveedores, OtrosCargos);

    /// <summary>
    /// Same rule as the charges: the book's own credit account if declared, otherwise the shared
    /// OtrosAbonos.
    /// </summary>
    public string? OtrosAbonosDe(LibroTercero libro) => Primera(libro is LibroTercero.Clientes ? OtrosAbonosClientes : OtrosAbonosProveedores, OtrosAbonos);

    /// <summary>
    /// Whitespace counts as undeclared, so an account of "  " for one book falls back to the
    /// account shared by both books, and that one is returned as is, even if it is null or blank.
    /// </summary>
    private static string? Primera(string? delLibro, string? general) => string.IsNullOrWhiteSpace(delLibro) ? general : delLibro;
}

/// <summary>
/// Un cobro a cliente o pago a proveedor que no se contabiliza, y el motivo.
/// </summary>
public readonly record struct DescarteTercero(long IdMovimiento, string Concepto, decimal Monto, string Motivo);

/// <summary>
/// Una póliza ya emitida que una ejecución anterior registró mal y que esta revierte.
/// </summary>
/// <param name="IdMovimiento">El pago o cobro que originó la póliza.</param>
/// <param name="Concepto">Concepto de la reversa.</param>
/// <param name="Asiento">Las partidas inversas de la póliza que corrige.</param>
public sealed record ReversaTercero(long IdMovimiento, string Concepto, IReadOnlyList<PartidaIngreso> Asiento);

/// <summary>
/// Lo que el motor de terceros decidió para una corrida: la póliza, sus totales y lo que se descartó.
/// </summary>
public sealed record PlanPolizaTerceros(
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal TotalCargos,
    decimal TotalAbonos,
    IReadOnlyList<DescarteTercero> Descartes,
    string Motivo)
{
    /// <summary>Cobros ya contabilizados cuya factura faltaba y que una factura amparó después.</summary>
    public IReadOnlyList<(long Id, decimal MontoFactura)> CobrosAmparados { get; init; } = Array.Empty<(long Id, decimal MontoFactura)>();

    /// <summary>Las pólizas que ya existían y que se vuelven a emitir, cada una con sus partidas.</summary>
    public IReadOnlyList<(long Id, decimal Monto, IReadOnlyList<PartidaIngreso> Partidas)> Incluidos { get; init; } = Array.Empty<(long Id, decimal Monto, IReadOnlyList<PartidaIngreso> Partidas)>();

    /// <summary>Las pólizas ya emitidas que hay que <b>revertir</b>, no reemitir.</summary>
    public IReadOnlyList<ReversaTercero> Revertidos { get; init; } = Array.Empty<ReversaTercero>();

    /// <summary>
    /// A run with no lines issues no entry, even if it still carries discards, reversals or
    /// re-issued entries.
    /// </summary>
    public bool Emite => Partidas.Count > 0;
    /// <summary>
    /// Rounded to four decimals so that noise in the far decimal places of the two sums never
    /// counts as an imbalance; for example, cargos 1500.00004 and abonos 1500 give 0.0000.
    /// </summary>
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 4);
    /// <summary>
    /// The entry balances while the gap is under half a cent, so 0.0049 balances and 0.005 does
    /// not, in either direction.
    /// </summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.005m;
}
