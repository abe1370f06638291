using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un cobro que entra al <b>libro de cobros</b>: la venta a crédito marcada como pagada
/// o el abono a la cuenta de un cliente.
/// </summary>
public readonly record struct CobroCliente(
    long IdMovimiento,
    int IdCliente,
    string Cliente,
    DateTime Fecha,
    string Concepto,
    decimal Monto,
    string FormaPago,
    DestinoCobro? Destino,
    bool NoEsDinero    = false,
    string? CuentaBanco = null,
    string? NombreCuentaBancaria = null,
    string Referencia = "");

/// <summary>
/// Reglas del libro de cobros de clientes.
/// </summary>
public static class LibroCobroCliente
{
    /// <summary>
    /// Si el destino del cobro cuenta como dinero que entró. Sin destino no entra dinero.
    /// </summary>
    public static bool EntraDinero(DestinoCobro? destino)
        => destino is DestinoCobro.Clientes or DestinoCobro.Egreso
                   or DestinoCobro.CargoTercero or DestinoCobro.PlataformaExterna;
}

/// <summary>
/// Datos de un cargo o devolución sobre un tercero con su IVA, para asentarlo como póliza.
/// </summary>
public sealed record CargoTerceroIva(
    long IdMovimiento,
    LibroTercero Libro,
    DateTime Fecha,
    decimal Monto,
    decimal Tasa,
    decimal Base,
    decimal Iva,
    string Tercero = "",
    string? Referencia = null);

/// <summary>
/// Las cuentas con las que se parte ese cargo: la del tercero,<br/>
/// la de la contrapartida y la del IVA correspondiente.
/// </summary>
public sealed record CuentasCargoIva(string Tercero, string Contrapartida, string Iva);

/// <summary>
/// Plan contable de los cargos a un tercero cuando traen IVA: el cargo, la contrapartida
/// y el IVA van en la misma póliza.
///
/// Los importes se capturan con IVA, pero en la contabilidad se parten en base e IVA:
///
/// <para>
/// Cargo a un cliente:
/// </para>
/// <pre>
///   Cargo<br/>
///     Cuenta del Tercero  Debe 116.00<br/>
///         Cuenta Haber        Haber    100.00<br/>
///         IVA                 Haber     16.00
/// </pre>
/// <para>
/// Cargo de un proveedor:
/// </para>
/// <pre>
///   Cargo<br/>
///     Contrapartida          Debe    100.00<br/>
///     IVA pendiente por ac.  Debe     16.00<br/>
///     Cuenta del Tercero    Haber  116.00
/// </pre>
///
/// </summary>
public static class PolizaCargoTerceroIvaPlan
{
    /// <summary>Conceptos de la línea de contrapartida (sin IVA), para cliente y proveedor.</summary>
    public const string ConceptoContrapartidaCliente = "Cargo a cliente (sin IVA)";
    public const string ConceptoContrapartidaProveedor = "Cargo del proveedor (sin IVA)";

    /// <summary>
    /// Amounts are rounded to cents with midpoints away from zero, so 0.125 becomes 0.13 and not
    /// 0.12.
    /// </summary>
    private static decimal R(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Parte un importe (capturado o cobrado con IVA) en base e IVA.
    /// La base se redondea y el IVA se obtiene por diferencia, para que ambos
    /// sumen siempre el importe.
    /// </summary>
    public static (decimal Base, decimal Iva)? Partir(decimal importe, decimal tasa)
    {
        // A rate is a fraction in (0, 1], such as 0.16. A non-positive amount or a rate outside
        // that range returns null rather than a split.
        if (importe <= 0 || tasa <= 0 || tasa > 1) return null;
        // The base is rounded first and the VAT is taken as the remainder, so the two always add
        // back to the amount. For example, 100.00 at 0.16 gives 100 / 1.16 = 86.2068…, which
        // rounds to a base of 86.21 and leaves VAT of 13.79.
        var b = R(importe / (1 + tasa));
        // The VAT is rounded again only to keep two decimals when the amount itself has more. Base
        // plus VAT then equals the rounded amount.
        return (b, R(importe - b));
    }

    /// <summary>
    /// Líneas de la póliza de un cargo con su IVA, con las cuentas del catálogo. Si el cargo
    /// no es válido o falta alguna cuenta no se arma nada y se devuelve un aviso.
    /// </summary>
    public static (IReadOnlyList<PartidaIngreso> Lineas, string Aviso) Construir(
        CargoTerceroIva c, CuentasCargoIva cuentas)
    {
        // On failure an empty list is always returned together with a non-empty notice. On success
        // the notice is empty, so callers can test either one.
        var sin = Array.Empty<PartidaIngreso>();
        if (c is null) return (sin, "No se recibió el cargo.");
        if (cuentas is null) return (sin, "No se recibió el catálogo de cuentas.");
        if (c.Monto <= 0) return (sin, "El cargo no tiene importe.");
        // This uses the same rate range as Partir, so a stored charge is only posted with a rate
        // Partir would have accepted.
        if (c.Tasa <= 0 || c.Tasa > 1)
            return (sin, $"La tasa {c.Tasa:P0} del cargo no es una tasa de IVA válida.");
        //  Importe = base + IVA. Si el importe guardado no parte limpio, el cargo quedó mal
        //  capturado: se avisa en vez de declarar IVA de más.
        if (R(c.Base + c.Iva) != R(c.Monto) || c.Base <= 0 || c.Iva < 0)
            return (sin, $"La base ({c.Base:N2}) más el IVA ({c.Iva:N2}) no dan el importe del cargo " +
                         $"({c.Monto:N2}): se capturó con otro importe. Corríjalo con un contra-cargo " +
                         $"y vuelva a capturarlo.");

        bool cargoCliente = c.Libro == LibroTercero.Clientes;
        var faltan = new List<string>();
        // Every blank account is collected before returning, so one notice names all the missing
        // accounts instead of only the first.
        if (string.IsNullOrWhiteSpace(cuentas.Tercero)) faltan.Add(cargoCliente ? "CLIENTES" : "PROVEEDORES");
        if (string.IsNullOrWhiteSpace(cuentas.Contrapartida))
            faltan.Add(cargoCliente ? "OTROS_CARGOS_CLIENTES" : "OTROS_CARGOS_PROVEEDORES");
        if (string.IsNullOrWhiteSpace(cuentas.Iva))
            faltan.Add(cargoCliente ? $"IVA_NO_COBRADO al {c.Tasa:P0}" : "IVA_PENDIENTE_ACREDITAR");
        if (faltan.Count > 0)
            return (sin, "Falta en el catálogo la cuenta de " + string.Join(", ", faltan) + ". " +
                "Sin ella el cargo con IVA no se asienta (y no se manda completo a resultados: el IVA " +
                "dejaría de declararse).");

        // The tercero line carries the rounded full amount. The other two lines carry the rounded
        // base and VAT, which the earlier check showed sum to that same value, so Debe equals
        // Haber in both branches.
        decimal m = R(c.Monto);
        // For a client the tercero is debited and the counterpart and VAT are credited. For a
        // supplier the counterpart and VAT are debited and the tercero is credited. Any
        // LibroTercero other than Clientes takes the supplier branch.
        var lineas = cargoCliente
            ? new[]
            {
                new PartidaIngreso(cuentas.Tercero, PolizaIngresosPlan.ConceptoDestino(DestinoCobro.Clientes),
                                   m, 0m),
                new PartidaIngreso(cuentas.Contrapartida, ConceptoContrapartidaCliente,
                                   0m, R(c.Base)),
                new PartidaIngreso(cuentas.Iva, PolizaIngresosPlan.ConceptoNoCobrado(c.Tasa),
                                   0m, R(c.Iva)),
            }
            : new[]
            {
                new PartidaIngreso(cuentas.Contrapartida, ConceptoContrapartidaProveedor,
                                   R(c.Base), 0m),
                new PartidaIngreso(cuentas.Iva, "IVA pendiente de acreditar", R(c.Iva), 0m),
                new PartidaIngreso(cuentas.Tercero, "Proveedor — " + (c.Tercero ?? "").Trim(), 0m, m),
            };
        // An empty notice marks a valid entry.
        return (lineas, "");
    }

    /// <summary>Folio de la póliza de este cargo: CGC-&lt;idmov&gt; o CGP-&lt;idmov&gt;.</summary>
    public static string Folio(LibroTercero libro, long idMovimiento)
        => (libro == LibroTercero.Clientes ? "CGC-" : "CGP-")
           + idMovimiento.ToString(CultureInfo.InvariantCulture);
}
