using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// Decide cómo se casa el saldo a favor de un proveedor contra sus compras y gastos abiertos.
/// </summary>
/// <remarks>
/// <para>
/// El saldo a favor de un proveedor viene de anticipos o de notas de crédito. Las compras y los
/// gastos a crédito son lo que le debemos. Este archivo es el criterio para CRUZARLOS: aplicar el
/// saldo a favor a una cuenta abierta para que se reduzca lo pendiente.
/// </para>
/// <para>
/// Es una función PURA, sin base de datos, sin I/O y sin estado, y con los saldos y las compras
/// ENTRANDO COMO PARÁMETROS. Quien llama carga los datos y se los pasa.
/// </para>
/// </remarks>
/// <example>
/// <para>
/// El proveedor tiene $0.01 a favor por una nota de crédito y una compra a crédito sin pagar por
/// $120.00. El saldo se casa contra la compra.
/// </para>
/// <code>
/// var plan = AsignacionSaldoProveedor.Planear(
///     saldos: new[]
///     {
///         new AsignacionSaldoProveedor.SaldoAFavor(OrigenSaldoProveedor.NotaCredito, 12, "NCRED-0001", DateTime.Today, 0.01m, 0m),
///     },
///     compras: new[]
///     {
///         new AsignacionSaldoProveedor.CompraAbierta(7, "81", DateTime.Today, 120.00m),
///     });
///
/// plan.Asignado            // 0.01m  -> se cruza
/// plan.SaldoSinCasar       // 0.00m  -> no queda saldo a favor suelto
/// plan.DeudaSinCubrir      // 119.99m -> lo que sigue debiéndose al proveedor
/// </code>
/// </example>
public static class AsignacionSaldoProveedor
{
    /// <summary>Decimales con los que se redondea todo importe.</summary>
    public const int Decimales = 2;

    /// <summary>
    /// Planea qué parte de cada saldo a favor se aplica a cada compra.
    /// </summary>
    /// <param name="saldos">
    /// Saldos a favor del proveedor (<see cref="OrigenSaldoProveedor.Anticipo"/> o
    /// <see cref="OrigenSaldoProveedor.NotaCredito"/>), con su importe y lo ya aplicado. Se
    /// consumen del más antiguo al más reciente.
    /// </param>
    /// <param name="compras">
    /// Compras y gastos del proveedor con saldo pendiente. Se cubren del más antiguo al más
    /// reciente.
    /// </param>
    /// <returns>
    /// El plan. Si los saldos suman más que las compras, el resto queda en
    /// <see cref="PlanAsignacion.SaldoSinCasar"/>; si las compras suman más, el resto queda en
    /// <see cref="PlanAsignacion.DeudaSinCubrir"/>.
    /// </returns>
    /// <remarks>
    /// Este método solo PLANEA; no aplica nada.
    /// </remarks>
    /// <example>
    /// Dos notas de crédito contra dos compras, que se consumen en orden de fecha:
    /// <code>
    /// var plan = AsignacionSaldoProveedor.Planear(
    ///     new[]
    ///     {
    ///         new AsignacionSaldoProveedor.SaldoAFavor(OrigenSaldoProveedor.NotaCredito, 1, "NC1", DateTime.Today.AddDays(-5), 50m, 0m),
    ///         new AsignacionSaldoProveedor.SaldoAFavor(OrigenSaldoProveedor.NotaCredito, 2, "NC2", DateTime.Today.AddDays(-2), 100m, 0m),
    ///     },
    ///     new[]
    ///     {
    ///         new AsignacionSaldoProveedor.CompraAbierta(10, "FA-9", DateTime.Today.AddDays(-1), 120m),
    ///         new AsignacionSaldoProveedor.CompraAbierta(11, "FA-8", DateTime.Today.AddDays(-9), 40m),
    ///     });
    ///
    /// // FA-8 (la más vieja) recibe 40 de NC1; FA-9 recibe los 10 que quedaban de NC1 y 100 de NC2:
    /// //   Asignaciones: NC1 -> compra 11 (40), NC1 -> compra 10 (10), NC2 -> compra 10 (100)
    /// // Asignado 150, SaldoSinCasar 0, DeudaSinCubrir 10.
    /// </code>
    /// </example>
    public static PlanAsignacion Planear(
        IEnumerable<SaldoAFavor> saldos,
        IEnumerable<CompraAbierta> compras)
    {
        // A null input is treated as empty. Credits with a non-positive id or nothing available
        // are discarded before ordering.
        var origenes = (saldos ?? Array.Empty<SaldoAFavor>())
            .Where(s => s.Id > 0 && s.Disponible > 0m)
            .OrderBy(s => s.Fecha)
            .ThenBy(s => s.Id)
            .ToList();

        // The filter uses the rounded balance, so a pending amount of 0.004 rounds to 0.00 and the
        // account is dropped. Non-positive ids are also dropped.
        var cuentas = (compras ?? Array.Empty<CompraAbierta>())
            .Where(c => c.IdCompra > 0 && R(c.SaldoPendiente) > 0m)
            .OrderBy(c => c.Fecha)
            .ThenBy(c => c.EsGasto) // a igualdad de fecha, una compra se cubre antes que un gasto
            .ThenBy(c => c.IdCompra)
            .ToList();

        // Totals cover only the filtered items. Cuadra must receive these same totals, not the raw
        // sums of the inputs.
        var saldoTotal = R(origenes.Sum(s => s.Disponible));
        var deudaTotal = R(cuentas.Sum(c => R(c.SaldoPendiente)));

        // With no usable credit, the full debt is still reported so that Cuadra balances: Asignado
        // 0 plus deudaTotal.
        if (origenes.Count == 0)
        {
            return new PlanAsignacion(
                Array.Empty<Asignacion>(),
                Asignado: 0m,
                SaldoSinCasar: 0m,
                DeudaSinCubrir: deudaTotal,
                Motivo: "Este proveedor no tiene saldo a favor por asignar: ni anticipos con remanente ni notas de crédito sin casar.");
        }

        // With no open accounts, all the credit stays unmatched and the debt is zero.
        if (cuentas.Count == 0)
        {
            return new PlanAsignacion(
                Array.Empty<Asignacion>(),
                Asignado: 0m,
                SaldoSinCasar: saldoTotal,
                DeudaSinCubrir: 0m,
                Motivo: $"Hay {F(saldoTotal)} a favor y ninguna compra con saldo contra la cual casarlo. "
                      + "El saldo del proveedor ya lo refleja; queda esperando la siguiente factura.");
        }

        // This array runs parallel to cuentas by index and holds what each account still owes as
        // credits are consumed.
        var restantes = cuentas.Select(c => R(c.SaldoPendiente)).ToArray();
        var resultado = new List<Asignacion>();

        foreach (var saldo in origenes)
        {
            // Disponible is already rounded and non-negative, so the loop stops as soon as this
            // credit is spent.
            var cupo = saldo.Disponible;
            for (var i = 0; i < cuentas.Count && cupo > 0m; i++)
            {
                // This account was already fully covered by an earlier credit.
                if (restantes[i] <= 0m) continue;

                var cuenta = cuentas[i];

                // Solo un anticipo cubre gastos; los demás saldos a favor se casan contra compras.
                // Se saltea el gasto, no se corta el ciclo.
                if (cuenta.EsGasto && saldo.Origen != OrigenSaldoProveedor.Anticipo) continue;

                // Both operands are already rounded, so the minimum stays at two decimals. The R
                // and the <= 0 check only guard against a leftover below one cent.
                var importe = R(Math.Min(cupo, restantes[i]));
                if (importe <= 0m) continue;

                resultado.Add(new Asignacion(saldo.Origen, saldo.Id, cuenta.IdCompra, importe, cuenta.EsGasto));
                restantes[i] = R(restantes[i] - importe);
                cupo = R(cupo - importe);
            }
        }

        var asignado = R(resultado.Sum(a => a.Importe));
        var sinCasar = R(saldoTotal - asignado);
        // This cannot go negative: each amount is capped by what remains on one account, so the
        // total applied never exceeds the total debt. The same holds for sinCasar, since each
        // amount is also capped by cupo.
        var sigueDebiendose = R(deudaTotal - asignado);

        var partes = new List<string>
        {
            $"Se asignan {F(asignado)} de {F(saldoTotal)} a favor, sobre "
            + (resultado.Any(a => a.EsGasto)
                ? $"{resultado.Select(a => (a.IdCompra, a.EsGasto)).Distinct().Count()} documento(s) (compras y gastos a crédito)"
                : $"{resultado.Select(a => a.IdCompra).Distinct().Count()} compra(s)")
        };
        // These pieces are joined with "; ". The last one starts with "y" so the sentence reads as
        // a list.
        if (sinCasar > 0m) partes.Add($"quedan {F(sinCasar)} a favor sin casar, esperando la siguiente factura");
        if (sigueDebiendose > 0m) partes.Add($"y {F(sigueDebiendose)} de deuda que el saldo a favor no alcanza a cubrir");

        return new PlanAsignacion(
            resultado,
            Asignado: asignado,
            SaldoSinCasar: sinCasar,
            DeudaSinCubrir: sigueDebiendose,
            Motivo: string.Join("; ", partes) + ". "
                  + "Esto NO cambia lo que se le debe al proveedor: el abono ya se asentó cuando se pagó o cuando se registró la nota.");
    }

    /// <summary>
    /// <paramref name="plan"/> cuadra con los totales: el total a favor es
    /// <c>Asignado + SaldoSinCasar</c> y la deuda total es <c>Asignado + DeudaSinCubrir</c>,
    /// con un margen de medio centavo.
    /// </summary>
    public static bool Cuadra(decimal totalSaldo, decimal totalDeuda, PlanAsignacion plan)
    {
        // The tolerance is half a cent, enough to absorb rounding on the two-decimal sums. A gap
        // of 0.01 fails.
        const decimal margen = 0.005m;
        var okSaldo = Math.Abs(R(totalSaldo) - R(plan.Asignado + plan.SaldoSinCasar)) <= margen;
        var okDeuda = Math.Abs(R(totalDeuda) - R(plan.Asignado + plan.DeudaSinCubrir)) <= margen;
        return okSaldo && okDeuda;
    }

    /// <summary>
    /// Midpoints round away from zero: 0.125 becomes 0.13, whereas the default banker's rounding
    /// would give 0.12.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Invariant culture keeps the message format independent of the server, for example 1,234.50.
    /// </summary>
    private static string F(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Un saldo a favor del proveedor, con su importe y lo ya aplicado.</summary>
    public readonly record struct SaldoAFavor(
        OrigenSaldoProveedor Origen,
        int Id,
        string Folio,
        DateTime Fecha,
        decimal Importe,
        decimal YaAplicado)
    {
        /// <summary>Lo que queda todavía para casar, nunca negativo.</summary>
        public decimal Disponible => R(Math.Max(0m, R(Importe) - R(Math.Max(0m, YaAplicado))));
    }

    /// <summary>Una cuenta del proveedor con saldo pendiente: una compra o un gasto a crédito.</summary>
    public readonly record struct CompraAbierta(
        int IdCompra,
        string Folio,
        DateTime Fecha,
        decimal SaldoPendiente,
        bool EsGasto = false);

    /// <summary>Un importe de un saldo a favor casado contra una cuenta.</summary>
    public readonly record struct Asignacion(OrigenSaldoProveedor Origen, int IdOrigen, int IdCompra, decimal Importe, bool EsGasto = false);

    /// <summary>El resultado de <see cref="Planear"/>. Solo planea, no toca nada.</summary>
    public readonly record struct PlanAsignacion(
        IReadOnlyList<Asignacion> Asignaciones,
        decimal Asignado,
        decimal SaldoSinCasar,
        decimal DeudaSinCubrir,
        string Motivo)
    {
        /// <summary>Si el plan propone al menos una aplicación.</summary>
        public bool Hay => Asignaciones.Count > 0;
    }
}
