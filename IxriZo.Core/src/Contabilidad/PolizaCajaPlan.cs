/*
 * Turns a cash-register shift's movements into a balanced journal-entry plan, using the account
 * catalog and an optional cash count. Construir sorts each movement by its flags, in a fixed
 * priority order. Movements posted elsewhere, or carrying no flag, are set aside as DescarteCaja
 * with a reason. Collections, opening fund, withdrawals and increments are summed. It then emits
 * paired debit and credit lines: collections against Clientes, the net vault transfer, and the
 * count's surplus or shortage. A missing required account, an empty result or an imbalance returns
 * an empty plan through Vacio, with the reason in Motivo and the discards gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Only Caja is checked up front. Each other account is required only when its branch has a nonzero
/// amount.
/// </summary>
public sealed record CuentasCaja(
    string Caja,
    string? Clientes,
    string? Boveda = null,
    string? SobrantesDeCaja = null,
    string? FaltantesDeCaja = null);

/// <summary>Arqueo del corte: efectivo esperado contra efectivo contado. De él sale el sobrante o faltante de caja.</summary>
public readonly record struct Arqueo(decimal EfectivoEsperado, decimal EfectivoContado)
{
    /// <summary>Contado menos esperado: positivo si sobró, negativo si faltó.</summary>
    public decimal Diferencia => Math.Round(EfectivoContado - EfectivoEsperado, 2);
}

/// <summary>
/// IdMovimiento 0 marks summary discards not tied to one movement, such as the vault net or the
/// count difference.
/// </summary>
public readonly record struct DescarteCaja(int IdMovimiento, string Motivo, decimal Importe);

public sealed record PlanPolizaCaja(
    IReadOnlyList<PartidaIngreso> Partidas,
    decimal TotalCargos,
    decimal TotalAbonos,
    IReadOnlyList<DescarteCaja> Descartes,
    string Motivo)
{
    /// <summary>
    /// Plans built by Vacio have no lines, so Emite is false and the reason is in Motivo.
    /// </summary>
    public bool Emite => Partidas.Count > 0;
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 4);
    /// <summary>
    /// Since Vacio sets both totals to 0, an empty plan still reports Cuadra as true.
    /// </summary>
    public bool Cuadra => Math.Abs(Descuadre) < 0.0005m;
}

/// <summary>
/// Arma la póliza de diario del corte de caja: la cobranza en efectivo y los movimientos operativos.
/// Es código puro y deliberadamente ignorante de la base de datos: recibe los movimientos y la bandera de cada uno,
/// y devuelve el plan.
///
/// El pago de una venta en caja es un movimiento marcado EsPagoVenta, no un EsCobranza. Ya se cargó a Caja en la
/// póliza de ingresos, así que asentarlo aquí registraría el dinero dos veces.
///
/// El fondo inicial, los retiros y los EsIncremento se netean en un solo traspaso entre la caja y la bóveda.
/// </summary>
[Obsolete("La póliza de caja de un corte la arma PolizaCorteCajaPlan; esta asentaba la cobranza, que ya asienta su cobro.")]
public static class PolizaCajaPlan
{
    public static PlanPolizaCaja Construir(
        IEnumerable<MovimientoCaja> movimientos,
        CuentasCaja? cuentas,
        Arqueo? arqueo = null)
    {
        // The same list is handed to Vacio, so returns after the loop still report every discard
        // collected before them.
        var descartes = new List<DescarteCaja>();

        if (cuentas is null)
            return Vacio(descartes, "No se recibió el catálogo de cuentas.");
        if (string.IsNullOrWhiteSpace(cuentas.Caja))
            return Vacio(descartes, "Falta la cuenta contable de Caja. Captúrela en el catálogo.");

        // A null sequence is treated as empty. It is materialized so the count can choose the
        // final message.
        var lista = (movimientos ?? Array.Empty<MovimientoCaja>()).ToList();

        decimal cobranza = 0, retiros = 0, incrementos = 0, fondo = 0;

        foreach (var m in lista)
        {
            // Signs are dropped and the flag decides direction: a withdrawal stored as -200 adds
            // 200 to retiros.
            decimal v = Math.Abs(m.Importe);

            // Flags are tested in this order and only the first match applies. A movement flagged
            // both EsPagoVenta and EsCobranza is discarded, not counted as collection.
            if (m.EsPagoVenta)
                descartes.Add(new(m.IdMovimiento,
                    "Cobro de venta: ya se cargó a Caja en la póliza de ingresos. Asentarlo aquí registraría el ingreso dos veces.", v));
            else if (m.EsCambio)
                descartes.Add(new(m.IdMovimiento, "Cambio entregado: ya va neteado dentro del cobro de su venta.", v));
            else if (m.EsDevolucion)
                descartes.Add(new(m.IdMovimiento,
                    "Devolución: su dinero lo asienta la reversa de la venta, que sabe contra qué documento va y por qué forma salió.", v));
            else if (m.EsGasto)
                descartes.Add(new(m.IdMovimiento,
                    "Gasto pagado de caja: lo asienta el módulo de gastos, que conoce su categoría, si es deducible y su IVA.", v));
            else if (m.EsCobranza) cobranza += v;
            else if (m.EsFondoInicial) fondo += v;
            else if (m.EsRetiro) retiros += v;
            else if (m.EsIncremento) incrementos += v;
            else
                descartes.Add(new(m.IdMovimiento,
                    "Movimiento sin ninguna bandera de concepto: no se puede saber contra qué cuenta va. Revise su tipo en el catálogo de movimientos de caja.", v));
        }

        var partidas = new List<PartidaIngreso>();

        if (cobranza != 0)
        {
            // A missing Clientes account aborts the whole plan, so vault and count lines are not
            // produced either.
            if (string.IsNullOrWhiteSpace(cuentas.Clientes))
                return Vacio(descartes, "Hay cobranza en el turno y falta la cuenta contable de Clientes. Captúrela en el catálogo.");

            partidas.Add(new(cuentas.Caja, "Cobranza recibida en efectivo", R(cobranza), 0));
            partidas.Add(new(cuentas.Clientes!, "Abono de clientes", 0, R(cobranza)));
        }

        // Example: fondo 1000, incrementos 500, retiros 1800 give neto -300. That yields a 300
        // debit to Boveda and a 300 credit to Caja.
        decimal neto = R(fondo + incrementos - retiros);

        if (neto != 0)
        {
            if (string.IsNullOrWhiteSpace(cuentas.Boveda))
            {
                // Without a vault account the net is only reported, with its absolute value, and
                // the plan continues.
                descartes.Add(new(0,
                    "Fondo, retiros e incrementos del turno: son traspasos entre cuentas de efectivo y no cambian el patrimonio. " +
                    "Sin cuenta de bóveda capturada no hay asiento que registrar.", Math.Abs(neto)));
            }
            else if (neto > 0)
            {
                partidas.Add(new(cuentas.Caja, "Entradas de efectivo desde bóveda", neto, 0));
                partidas.Add(new(cuentas.Boveda!, "Salida de bóveda a caja", 0, neto));
            }
            else
            {
                partidas.Add(new(cuentas.Boveda!, "Entrada a bóveda desde caja", -neto, 0));
                partidas.Add(new(cuentas.Caja, "Retiro de efectivo a bóveda", 0, -neto));
            }
        }

        // Example: expected 1500, counted 1480.50 gives dif -19.50. That debits FaltantesDeCaja
        // 19.50 and credits Caja 19.50.
        if (arqueo is { } ar)
        {
            decimal dif = ar.Diferencia;

            if (dif > 0)
            {
                if (string.IsNullOrWhiteSpace(cuentas.SobrantesDeCaja))
                    descartes.Add(new(0, $"Sobrante de caja de {Money(dif)} sin cuenta capturada para registrarlo. Captúrela en el catálogo.", dif));
                else
                {
                    partidas.Add(new(cuentas.Caja, "Sobrante de caja", R(dif), 0));
                    partidas.Add(new(cuentas.SobrantesDeCaja!, "Sobrante de caja por aclarar", 0, R(dif)));
                }
            }
            else if (dif < 0)
            {
                decimal falta = -dif;
                if (string.IsNullOrWhiteSpace(cuentas.FaltantesDeCaja))
                    descartes.Add(new(0, $"Faltante de caja de {Money(falta)} sin cuenta capturada para registrarlo. Captúrela en el catálogo.", falta));
                else
                {
                    partidas.Add(new(cuentas.FaltantesDeCaja!, "Faltante de caja por aclarar", R(falta), 0));
                    partidas.Add(new(cuentas.Caja, "Faltante de caja", 0, R(falta)));
                }
            }
        }

        // The message distinguishes a shift with no movements from one whose movements were all
        // discarded or netted to zero.
        if (partidas.Count == 0)
            return Vacio(descartes, lista.Count == 0
                ? "No hay movimientos de caja en el turno."
                : "Ningún movimiento del turno genera asiento propio: todos ya viajan en otra póliza o son traspasos que no cambian el patrimonio.");

        decimal cargos = R(partidas.Sum(p => p.Cargo));
        decimal abonos = R(partidas.Sum(p => p.Abono));

        // Every branch above adds equal debit and credit pairs. This check refuses to return any
        // plan whose rounded totals differ.
        if (Math.Abs(cargos - abonos) >= 0.0005m)
            return Vacio(descartes, $"El asiento de caja no cuadra por {Money(cargos - abonos)}. No se registra.");

        // An empty Motivo marks a successful plan.
        return new PlanPolizaCaja(partidas, cargos, abonos, descartes, "");
    }

    /// <summary>
    /// AwayFromZero sends 2.345 to 2.35. Arqueo.Diferencia uses Math.Round's default and would give
    /// 2.34.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// With the invariant culture, 1234.5 prints as "1,234.50" whatever the machine's locale.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2",
        System.Globalization.CultureInfo.InvariantCulture);

    private static PlanPolizaCaja Vacio(List<DescarteCaja> descartes, string motivo) =>
        new(Array.Empty<PartidaIngreso>(), 0, 0, descartes, motivo);
}
