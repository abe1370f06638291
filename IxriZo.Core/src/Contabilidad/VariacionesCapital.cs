using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>Un renglón del Estado de Variación del Capital Contable.</summary>
public sealed record RenglonVariacionCapital(
    string Cuenta, string Nombre,
    decimal SaldoInicial, decimal Aumentos, decimal Disminuciones, decimal SaldoFinal);

/// <summary>Resultado de la construcción del Estado de Variación del Capital
/// Contable derivado del mismo motor que el Balance y el Estado de Resultados.</summary>
public sealed record EstadoVariacionesCapital(
    IReadOnlyList<RenglonVariacionCapital> Renglones,
    decimal UtilidadDelPeriodo,
    decimal TraspasoAlCierre,
    decimal CapitalSegunBalance,
    IReadOnlyList<ProblemaCatalogo> Problemas,
    string Motivo /* vacío si se emite, con causa si no */)
{
    /// <summary>
    /// Totals are summed before rounding, so they may differ by a cent from adding the rounded
    /// rows.
    /// </summary>
    public decimal TotalInicial => Math.Round(Renglones.Sum(r => r.SaldoInicial), 2);
    public decimal TotalAumentos => Math.Round(Renglones.Sum(r => r.Aumentos), 2);
    public decimal TotalDisminuciones => Math.Round(Renglones.Sum(r => r.Disminuciones), 2);
    public decimal TotalFinal => Math.Round(Renglones.Sum(r => r.SaldoFinal), 2);
    /// <summary>
    /// Positive means the statement shows more equity than the balance sheet.
    /// </summary>
    public decimal Diferencia => Math.Round(TotalFinal - CapitalSegunBalance, 2);
    /// <summary>
    /// Totals are already rounded to cents, so any nonzero difference fails this check.
    /// </summary>
    public bool Cuadra => Math.Abs(Diferencia) < 0.005m;
    public bool Emite => Motivo.Length == 0;
}

/// <summary>
/// Estado de Variación del Capital Contable (NIF B-4), derivado del MISMO motor
/// que el Balance y el Estado de Resultados: las cuentas de grupo 3, su saldo
/// por agrupador (<see cref="RubroFinanciero.Capital"/>), el capital contable
/// final igual al del balance y la utilidad del ejercicio del resultado.
///
/// Un solo período: el "saldo inicial" del estado es el capital final del
/// periodo anterior, leído como el saldo inicial de las cuentas de capital.
/// Sus aumentos y disminuciones son los movimientos
/// operativos del período: aportaciones, dividendos y otros que toquen capital
/// distintos del cierre anual.
///
/// El cierre anual (cancelación de ingresos, gastos y costos contra la cuenta
/// de resultados correspondiente, y el traspaso del saldo a capital) se revela
/// como un movimiento propio del resultado del ejercicio: la diferencia entre
/// la utilidad del ejercicio calculada con la balanza del período COMPLETO y la
/// de aquella que NO incluye los movimientos de cierre. Así el capital final
/// del estado cuadra siempre con el del balance, y el cierre queda explicado.
/// </summary>
public static class VariacionesCapital
{
    /// <summary>Nombre del renglón de variación del resultado del ejercicio
    /// aún sin traspasar a capital (no inventa un código SAT).</summary>
    public const string NombreResultadoSinCerrar = "Resultado del ejercicio en curso (sin cerrar)";

    /// <summary>
    /// Construye el Estado de Variación del Capital Contable.
    /// <para><paramref name="conCierre"/>: balanza del período COMPLETO (con las
    /// pólizas de cierre dentro de la ventana). <paramref name="sinCierre"/>:
    /// la misma balanza descontando los movimientos de cierre; null si no se
    /// puede distinguir del todo, en cuyo caso el resultado sin cerrar se
    /// asume cero.</para></summary>
    public static EstadoVariacionesCapital Construir(
        Balanza? conCierre, Balanza? sinCierre, ArbolCuentas arbol)
    {
        var renglones = new List<RenglonVariacionCapital>();

        // A null or non-emitting balanza reuses its own reason when it has one, so the user sees
        // the original cause.
        if (conCierre is null || !conCierre.Emite)
            return new EstadoVariacionesCapital(renglones, 0, 0, 0, Array.Empty<ProblemaCatalogo>(),
                string.IsNullOrWhiteSpace(conCierre?.Motivo) ? "Sin balanza del periodo." : conCierre.Motivo);
        if (arbol is null || arbol.Cuentas.Count == 0)
            return new EstadoVariacionesCapital(renglones, 0, 0, 0, Array.Empty<ProblemaCatalogo>(),
                "El catálogo de cuentas está vacío.");

        var balance = EstadosFinancieros.Balance(conCierre, arbol);

        // Saldos de las cuentas de movimiento por código (la cuenta acumuladora
        // no lleva movimientos propios: su saldo es la suma de las de abajo).
        var porCuenta = conCierre.Renglones.Where(r => !r.Acumulada)
                                  .GroupBy(r => r.Cuenta.Trim(), StringComparer.OrdinalIgnoreCase)
                                  .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Renglones = catálogo encadenado del Balance Extendido: cada cuenta de
        // capital que tenga saldo o movimiento al cierre. La cuentas del
        // catálogo sin saldo ni movimiento no aparecen (información de más no
        // es bienvenida).
        foreach (var r in balance.Renglones.Where(x => x.Rubro == RubroFinanciero.Capital))
        {
            // Only accounts with a non-accumulated balanza row are shown; balance rows without one
            // are skipped entirely.
            if (!porCuenta.TryGetValue(r.Cuenta.Trim(), out var saldo)) continue;

            // Opening balance is signed by the capital rubro's nature so debit-nature accounts
            // reduce equity.
            decimal inicial = EstadosFinancieros.AportaASuRubro(
                RubroFinanciero.Capital, saldo.Naturaleza, saldo.SaldoInicial);
            // Aportaciones, disminuciones por retiro y otros movimientos del
            // periodo que NO son el cierre anual del resultado.
            decimal aumentos = saldo.Haber;
            // Debits and credits are taken at face value for every capital account, so closing
            // entries posted to equity accounts also land here.
            decimal disminuciones = saldo.Debe;

            renglones.Add(new RenglonVariacionCapital(r.Cuenta, r.Nombre,
                inicial, aumentos, disminuciones, r.Importe));
        }

        // — El resultado del ejercicio —————————————————————————————
        // utilidad con cierre (la del Balance) vs utilidad sin los movimientos
        // de cierre; su diferencia es lo que el traspaso contable movió al
        // capital y lo que no, lo que queda como utilidad del ejercicio.
        decimal utilidadSin = 0m;
        decimal utilidadConCierre = balance.UtilidadDelEjercicio;
        if (sinCierre is not null && sinCierre.Emite)
        {
            utilidadSin = EstadosFinancieros.Resultados(sinCierre, arbol).UtilidadNeta;
            utilidadConCierre = EstadosFinancieros.Balance(sinCierre, arbol).UtilidadDelEjercicio;
        }

        // With a sinCierre balance, utilidadConCierre is recomputed from it, so this opening
        // figure is the exercise result before closing minus the period's own net income; without
        // sinCierre, utilidadSin is zero and the whole balance-sheet result becomes the opening
        // figure.
        decimal inicialResultado = R(utilidadConCierre - utilidadSin);
        // Positive when closing entries reduced the result, i.e. the amount moved into equity;
        // e.g. 500.00 before closing and 0.00 after gives a traspaso of 500.00, booked as a
        // decrease of this row.
        decimal traspaso = R(utilidadConCierre - balance.UtilidadDelEjercicio);

        // Solo va como renglón si hay algo de capital o resultado que mostrar.
        if (inicialResultado != 0m || utilidadSin != 0m ||
            balance.UtilidadDelEjercicio != 0m || traspaso != 0m)
        {
            // Empty account code so no SAT code is invented; the closing balance is the
            // balance-sheet result, so opening + increases − decreases matches it when the inputs
            // agree.
            renglones.Add(new RenglonVariacionCapital(
                "",
                NombreResultadoSinCerrar,
                inicialResultado,
                Math.Max(utilidadSin, 0m) + Math.Max(-traspaso, 0m),
                Math.Max(-utilidadSin, 0m) + Math.Max(traspaso, 0m),
                balance.UtilidadDelEjercicio));
        }

        // Only problems for accounts whose agrupador maps to Capital are kept; accounts absent
        // from the balanza are dropped from the list.
        var problemas = balance.Problemas
            .Where(p => porCuenta.TryGetValue(p.Cuenta.Trim(), out var s) &&
                        EstadosFinancieros.RubroDe(s.CodigoAgrupador) == RubroFinanciero.Capital)
            .ToList();
        // Balance-sheet equity includes the unclosed result, matching the extra row, so Cuadra
        // compares like with like.
        return new EstadoVariacionesCapital(renglones, utilidadSin, traspaso,
            R(balance.Capital + balance.UtilidadDelEjercicio), problemas, "");
    }

    /// <summary>Diagnóstico explicativo del Estado de Variación del Capital
    /// Contable cuando no cuadra o no se puede emitir.</summary>
    public static string Diagnostico(EstadoVariacionesCapital? e)
    {
        if (e is null) return "Sin estado.";
        if (!e.Emite) return e.Motivo;
        // An emitted statement with no rows still lists up to five excluded capital accounts when
        // there are any.
        if (e.Renglones.Count == 0)
            return "Ninguna cuenta de capital tiene saldo ni movimientos, y no hay resultado del ejercicio: " +
                   "capture el capital social en Catálogos → Saldos iniciales (o revise el código " +
                   "agrupador de sus cuentas de capital, 301 a 306)." +
                   (e.Problemas.Count > 0 ? $" {e.Problemas.Count} cuenta(s) de capital quedaron FUERA: " +
                                            EstadosFinancieros.ListaDeFuera(e.Problemas, 5) : "");

        var solo = e.Cuadra
            ? $"El capital contable final ({M(e.TotalFinal)}) es el del balance general al mismo día."
            : $"El capital final ({M(e.TotalFinal)}) NO coincide con el del balance general " +
              $"({M(e.CapitalSegunBalance)}); diferencia {M(e.Diferencia)}.";
        if (e.TraspasoAlCierre != 0m)
            solo += $" La póliza de cierre traspasó {M(e.TraspasoAlCierre)} del resultado del ejercicio al capital.";
        if (e.Problemas.Count > 0)
            solo += $" {e.Problemas.Count} cuenta(s) de capital quedaron FUERA: " +
                    EstadosFinancieros.ListaDeFuera(e.Problemas, 5);
        return solo;
    }

    /// <summary>
    /// Away-from-zero matches conventional accounting rounding; Math.Round's default would round
    /// 0.125 to 0.12 instead of 0.13.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Invariant culture keeps the thousands separator as a comma regardless of the machine's
    /// regional settings.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}
