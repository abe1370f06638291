/*
 * Validates and builds bank reconciliation pieces as pure functions. Estado classifies a statement
 * line by how much of it is already linked, ValidarLiga checks one proposed link, and Candidatos
 * ranks book entries that could be linked to a line. Liquidacion and CargoBanco turn amounts and a
 * chart of accounts into balanced journal entry plans. On bad input they return a plan carrying a
 * message instead of throwing. All of them share the half-cent Tolerancia and cent rounding
 * through R.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La conciliación bancaria: liga renglones del estado de cuenta con partidas del libro de bancos y
/// arma las pólizas de las liquidaciones y de los cargos del banco.
/// </summary>
public static class ConciliacionBancariaPlan
{
    /// <summary>
    /// Default maximum distance in days between the statement line and a book entry for Candidatos
    /// to offer it.
    /// </summary>
    public const int VentanaDiasPorOmision = 10;
    /// <summary>
    /// Half a cent. Amounts closer than this count as equal, so rounding leftovers never leave a
    /// line stuck as Parcial.
    /// </summary>
    public const decimal Tolerancia = 0.005m;

    public const string ConceptoDeposito = "Depósito de la liquidación";
    public const string ConceptoComision = "Comisión de la liquidación";
    public const string ConceptoIva = "IVA de la comisión";
    public const string ConceptoCxcTerminal = "Ventas con tarjeta liquidadas por la terminal";
    public const string ConceptoCxcPlataforma = "Ventas con la plataforma liquidadas";
    public const string ConceptoComisionBanco = "Comisión del banco";
    public const string ConceptoCargoBanco = "Cargo del banco";

    /// <summary>
    /// Rounds to cents with midpoint away from zero, so 0.125 becomes 0.13 rather than the banker's
    /// 0.12.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Invariant culture keeps the folio free of locale digit grouping; id 42 gives "CBN-42".
    /// </summary>
    public static string Folio(long idMovimiento) => "CBN-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, monto 100: ligado 0.004 is Pendiente, 40 is Parcial, and 99.996 is Conciliado
    /// because 99.996 + 0.005 reaches 100.
    /// </summary>
    public static EstadoConciliacion Estado(decimal monto, decimal ligado)
    {
        if (ligado <= Tolerancia)
            return EstadoConciliacion.Pendiente;

        return ligado + Tolerancia >= monto ? EstadoConciliacion.Conciliado : EstadoConciliacion.Parcial;
    }

    /// <summary>Devuelve <c>null</c> si la liga es válida, o el motivo por el que no lo es.</summary>
    public static string? ValidarLiga(MovimientoParaLigar? m, PartidaLibroBanco? p, decimal importe)
    {
        if (m is null || p is null)
            return "No se recibió el renglón o la partida.";

        if (importe <= 0m)
            return "El importe a ligar tiene que ser mayor que cero.";

        // Rejects fractions of a cent, such as 10.005, because rounding changes the value and the
        // comparison fails.
        if (decimal.Round(importe, 2) != importe)
            return "El importe a ligar lleva más de dos decimales.";

        // A deposit can only be linked to an inflow entry and a withdrawal to an outflow, whatever
        // the amounts.
        if (m.Entra != p.Entra)
        {
            return m.Entra
                ? "El renglón del banco es dinero que ENTRÓ y la partida es una salida de la cuenta del banco: no se corresponden."
                : "El renglón del banco es dinero que SALIÓ y la partida es una entrada a la cuenta del banco: no se corresponden.";
        }

        // Both sides cap the amount, with tolerance: if PorLigar is 50, then 50.00 passes and
        // 50.01 is refused because it exceeds 50.005.
        if (importe > m.PorLigar + Tolerancia)
            return $"Al renglón del banco solo le faltan {m.PorLigar:N2} por conciliar.";

        if (importe > p.PorLigar + Tolerancia)
            return $"A la partida de la póliza {p.Folio} solo le faltan {p.PorLigar:N2} por conciliar.";

        return null;
    }

    /// <summary>
    /// Las partidas que pueden ligarse al renglón: primero las de importe exacto, luego las más cercanas
    /// en fecha.
    /// </summary>
    public static IReadOnlyList<CandidatoLiga> Candidatos(MovimientoParaLigar? m, IEnumerable<PartidaLibroBanco>? partidas, int ventanaDias = VentanaDiasPorOmision)
    {
        // A null line yields no candidates, and a null entry list is treated as empty rather than
        // failing.
        if (m is null)
            return Array.Empty<CandidatoLiga>();

        // Keeps entries with the same direction that still have something to link. Each is marked
        // exact when both remaining amounts match within tolerance, and the gap in whole calendar
        // days is measured ignoring time of day. Entries outside the window are dropped. Exact
        // matches come first, then the nearest dates, with IdPartida as a final tie-break so the
        // order is repeatable.
        return (partidas ?? Enumerable.Empty<PartidaLibroBanco>())
            .Where(p => p.Entra == m.Entra && p.PorLigar > Tolerancia)
            .Select(p => new CandidatoLiga(
                p,
                Math.Abs(p.PorLigar - m.PorLigar) <= Tolerancia,
                (int)Math.Abs((p.Fecha.Date - m.Fecha.Date).TotalDays)))
            .Where(c => c.DiasDeDiferencia <= ventanaDias)
            .OrderByDescending(c => c.ImporteExacto)
            .ThenBy(c => c.DiasDeDiferencia)
            .ThenBy(c => c.Partida.IdPartida)
            .ToList();
    }

    /// <summary>
    /// Failure plan: no entries, zero totals, and the reason in the last position, which Plan
    /// leaves empty.
    /// </summary>
    private static PlanPolizaIngresos Falla(string motivo) => new(
        Array.Empty<PartidaIngreso>(), 0m, 0m, Array.Empty<int>(), Array.Empty<DescarteIngreso>(), motivo);

    /// <summary>
    /// Totals are recomputed from the built entries and rounded, so they reflect exactly what will
    /// be posted.
    /// </summary>
    private static PlanPolizaIngresos Plan(List<PartidaIngreso> partidas) => new(
        partidas,
        R(partidas.Sum(x => x.Cargo)),
        R(partidas.Sum(x => x.Abono)),
        Array.Empty<int>(),
        Array.Empty<DescarteIngreso>(),
        "");

    /// <summary>
    /// La póliza de una liquidación de la terminal o de la plataforma: cargo al banco, a comisiones y al
    /// IVA acreditable, abono a la cuenta por cobrar por el total.
    /// </summary>
    public static PlanPolizaIngresos Liquidacion(decimal deposito, decimal comision, decimal iva, bool plataforma, CuentasConciliacion? c)
    {
        if (c is null)
            return Falla("No se recibió el catálogo de cuentas.");

        // Inputs are rounded to cents first, so every check and every entry works on the same
        // amounts.
        var importeDeposito = R(deposito);
        var importeComision = R(comision);
        var importeIva = R(iva);

        if (importeDeposito <= 0m)
            return Falla("La liquidación tiene que ser dinero que entró al banco.");

        if (importeComision < 0m || importeIva < 0m)
            return Falla("La comisión y su IVA no pueden ser negativos.");

        // IVA is tied to a commission, so IVA without one, or larger than it, is refused.
        if (importeIva > 0m && importeComision == 0m)
            return Falla("Hay IVA de la comisión sin comisión: capture la comisión.");

        if (importeIva > importeComision)
            return Falla("El IVA de la comisión no puede ser mayor que la comisión.");

        if (string.IsNullOrWhiteSpace(c.Banco))
            return Falla("Falta la cuenta contable del BANCO: captúrela en la cuenta bancaria o asigne el rol BANCOS.");

        // The receivable being settled depends on the source: the platform account or the card
        // terminal account.
        var porCobrar = plataforma ? c.Plataforma : c.TpvPorCobrar;
        if (string.IsNullOrWhiteSpace(porCobrar))
        {
            return Falla(plataforma
                ? "Falta la cuenta contable de la PLATAFORMA EXTERNA por cobrar (rol PLATAFORMA_EXTERNA)."
                : "Falta la cuenta contable de DEUDORES POR TERMINAL (rol TPV_POR_COBRAR).");
        }

        if (importeComision > 0m && string.IsNullOrWhiteSpace(c.Comisiones))
            return Falla("Falta la cuenta contable de COMISIONES BANCARIAS (rol COMISIONES_BANCARIAS). Captúrela en el catálogo.");

        if (importeIva > 0m && string.IsNullOrWhiteSpace(c.IvaAcreditable))
            return Falla("Falta la cuenta contable del IVA ACREDITABLE (rol IVA_ACREDITABLE).");

        // The deposit is always a debit to the bank. Commission and IVA debits are added only when
        // positive, so zero amounts create no empty entries.
        var partidas = new List<PartidaIngreso>
        {
            new(c.Banco, ConceptoDeposito, importeDeposito, 0m),
        };

        if (importeComision > 0m)
            partidas.Add(new PartidaIngreso(c.Comisiones, ConceptoComision, importeComision, 0m));

        if (importeIva > 0m)
            partidas.Add(new PartidaIngreso(c.IvaAcreditable, ConceptoIva, importeIva, 0m));

        // The credit equals the sum of the debits, so the entry balances. For example, deposit
        // 970, commission 25.86 and IVA 4.14 credit 1000.00.
        partidas.Add(new PartidaIngreso(
            porCobrar,
            plataforma ? ConceptoCxcPlataforma : ConceptoCxcTerminal,
            0m,
            R(importeDeposito + importeComision + importeIva)));

        return Plan(partidas);
    }

    /// <summary>
    /// La póliza de un cargo del banco: cargo a comisiones y al IVA acreditable, abono al banco.
    /// </summary>
    public static PlanPolizaIngresos CargoBanco(decimal baseComision, decimal iva, CuentasConciliacion? c)
    {
        if (c is null)
            return Falla("No se recibió el catálogo de cuentas.");

        var importeComision = R(baseComision);
        var importeIva = R(iva);

        if (importeComision < 0m || importeIva < 0m)
            return Falla("La comisión y su IVA no pueden ser negativos.");

        // Negatives were already refused, so this only rejects a charge where both amounts are
        // zero.
        if (importeComision + importeIva <= 0m)
            return Falla("El cargo del banco no tiene importe.");

        if (string.IsNullOrWhiteSpace(c.Banco))
            return Falla("Falta la cuenta contable del BANCO: captúrela en la cuenta bancaria o asigne el rol BANCOS.");

        if (importeComision > 0m && string.IsNullOrWhiteSpace(c.Comisiones))
            return Falla("Falta la cuenta contable de COMISIONES BANCARIAS (rol COMISIONES_BANCARIAS). Captúrela en el catálogo.");

        if (importeIva > 0m && string.IsNullOrWhiteSpace(c.IvaAcreditable))
            return Falla("Falta la cuenta contable del IVA ACREDITABLE (rol IVA_ACREDITABLE).");

        // The expense and tax debits come first, and the bank is credited for their sum. For
        // example, 100 plus 16 of IVA credits the bank 116.
        var partidas = new List<PartidaIngreso>();

        if (importeComision > 0m)
            partidas.Add(new PartidaIngreso(c.Comisiones, ConceptoComisionBanco, importeComision, 0m));

        if (importeIva > 0m)
            partidas.Add(new PartidaIngreso(c.IvaAcreditable, ConceptoIva, importeIva, 0m));

        partidas.Add(new PartidaIngreso(c.Banco, ConceptoCargoBanco, 0m, R(importeComision + importeIva)));

        return Plan(partidas);
    }
}
