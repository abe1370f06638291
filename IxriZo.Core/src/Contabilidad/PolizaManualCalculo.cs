using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Validación de una póliza de diario capturada a mano.
///
/// Una póliza cuya partida doble no cuadra no es "un error de tecleo que se
/// arregla después": es una póliza que, si llega a guardarse, descuadra el
/// BALANCE GENERAL y todos los estados financieros del mes. Por eso
/// <see cref="Validar"/> es de SOLO LECTURA — no escribe a BD ni consume folio.
///
/// Dos clases de hallazgo, y se distinguen porque dictaminan cosas distintas:
///  • Impide    — error de registro: renglón sin cuenta, cuenta de mayor,
///                póliza que no cuadra, periodo cerrado o sin dar de alta.
///                No existe la póliza así capturada.
///  • Advierte  — no es imposible, es sospechoso: cuenta duplicada,
///                póliza sin concepto.
/// </summary>
public static class PolizaManualCalculo
{
    /// <summary>Apenas 2: una póliza de diario es, por definición, MÍNIMO dos renglones.</summary>
    public const int MinimoRenglones = 2;

    public static ValidacionPoliza Validar(
        IEnumerable<RenglonCaptura>? renglones,
        DateTime fecha,
        ArbolCuentas? arbol,
        IEnumerable<PeriodoContable>? periodos,
        string? concepto = null)
    {
        var hallazgos = new List<HallazgoPoliza>();
        var rs = (renglones ?? Enumerable.Empty<RenglonCaptura>()).ToList();
        var ps = (periodos ?? Enumerable.Empty<PeriodoContable>()).ToList();

        // ── PERIODO ──
        // Una fecha fuera de todo periodo dado de alta impide, y un periodo
        // CERRADO también, porque un mes declarado al fisco no se re-escribe.
        var periodo = ps.FirstOrDefault(x => x.Contiene(fecha));
        // With no periods supplied at all the date check is skipped, so an empty or null period
        // list never blocks.
        if (ps.Count > 0 && periodo == null)
            hallazgos.Add(new HallazgoPoliza(-1, Severidad.Impide,
                $"La fecha {fecha:dd/MM/yyyy} no cae en ningún periodo contable dado de alta. "
              + "Cree el periodo antes de capturar en él."));
        else if (periodo != null && periodo.Estado == EstadoPeriodo.Cerrado)
            hallazgos.Add(new HallazgoPoliza(-1, Severidad.Impide,
                $"El periodo {periodo} está CERRADO. Un mes ya declarado no cambia: si hay que "
              + "corregirlo, se captura el contra-asiento en el periodo abierto."));

        // ── ESTRUCTURA ──
        if (rs.Count < MinimoRenglones)
        {
            hallazgos.Add(new HallazgoPoliza(-1, Severidad.Impide,
                $"Una póliza necesita al menos {MinimoRenglones} renglones: uno solo no puede cuadrar contra nada."));
            // Stops early with zero totals: the per-line, balance and duplicate checks are not
            // run, and the concept warning is not added.
            return new ValidacionPoliza(hallazgos, 0m, 0m);
        }

        if (string.IsNullOrWhiteSpace(concepto))
            hallazgos.Add(new HallazgoPoliza(-1, Severidad.Advierte,
                "La póliza no tiene concepto. Sin él, dentro de un año nadie va a saber qué se asentó."));

        // ── POR RENGLÓN ──
        for (int i = 0; i < rs.Count; i++)
        {
            var r = rs[i];
            // A null account is treated as empty and surrounding spaces are ignored, so " 101 "
            // and "101" match the same catalogue code.
            var cta = (r.Cuenta ?? "").Trim();

            if (cta.Length == 0)
            {
                hallazgos.Add(new HallazgoPoliza(i, Severidad.Impide, "Renglón sin cuenta contable."));
                // A line without an account skips the amount checks, but its amounts still count
                // in the totals below.
                continue;
            }
            // El cargo y el abono siempre son POSITIVOS: el LENGUAJE es cargo/abono.
            // Lo que signa (Activo/Gasto deudoras; Pasivo/Capital/Ingreso acreedoras)
            // es el tipo de la cuenta, NO el signo del monto.
            if (r.Cargo < 0m || r.Abono < 0m)
                hallazgos.Add(new HallazgoPoliza(i, Severidad.Impide,
                    $"Importe negativo en «{cta}». Un cargo negativo es un abono escrito al revés: cámbielo de columna."));
            else if (r.Cargo != 0m && r.Abono != 0m)
                hallazgos.Add(new HallazgoPoliza(i, Severidad.Impide,
                    $"El renglón de «{cta}» tiene cargo Y abono a la vez. Eso son dos asientos: sepárelos."));
            else if (r.Cargo == 0m && r.Abono == 0m)
                hallazgos.Add(new HallazgoPoliza(i, Severidad.Impide,
                    $"El renglón de «{cta}» está en cero por los dos lados."));
            else if (arbol != null)
            {
                // The catalogue lookup runs only for lines with exactly one positive side; when
                // arbol is null, account existence and postability are not checked.
                var rec = arbol.Cuentas.FirstOrDefault(
                    x => string.Equals(x.Codigo, cta, StringComparison.OrdinalIgnoreCase));
                // Case-insensitive match, consistent with the duplicate grouping below.
                if (rec == null)
                    hallazgos.Add(new HallazgoPoliza(i, Severidad.Impide,
                        $"La cuenta «{cta}» no está en el catálogo."));
                else if (!rec.Afectable)
                    hallazgos.Add(new HallazgoPoliza(i, Severidad.Impide,
                        $"«{cta}» es cuenta de mayor: tiene {rec.Hijas} subcuenta(s) y no recibe "
                      + "movimientos. Cargue a la subcuenta que corresponda — si no, su saldo se contaría dos veces en el estado financiero."));
            }
        }

        // ── EL CUADRE ──
        // El cargo/abono de cada renglón ya es POSITIVO (su signo natural lo
        // resuelve el tipo de la cuenta al asentar), así que el cuadre es directo:
        // la póliza cuadra si total de cargos == total de abonos.
        var cargos = Math.Round(rs.Sum(r => Math.Max(0m, r.Cargo)), 2);
        // Max(0) keeps a negative amount, already reported above, from cancelling the other side;
        // for example cargos 100.00 and abonos 100.004 round to equal totals.
        var abonos = Math.Round(rs.Sum(r => Math.Max(0m, r.Abono)), 2);
        // Same half-cent tolerance as ValidacionPoliza.Cuadra, so this finding and Cuadra agree on
        // the stored totals.
        if (Math.Abs(cargos - abonos) >= 0.005m)
            hallazgos.Add(new HallazgoPoliza(-1, Severidad.Impide,
                $"La póliza NO cuadra: cargos {M(cargos)} contra abonos {M(abonos)} "
              + $"(diferencia {M(cargos - abonos)})."));

        // ── DUPLICADAS ──
        foreach (var dup in rs.Where(r => !string.IsNullOrWhiteSpace(r.Cuenta))
                              .GroupBy(r => r.Cuenta.Trim(), StringComparer.OrdinalIgnoreCase)
                              .Where(g => g.Count() > 1))
            hallazgos.Add(new HallazgoPoliza(-1, Severidad.Advierte,
                $"La cuenta «{dup.Key}» aparece en {dup.Count()} renglones. Es válido, pero revisa "
              + "que no sea un renglón duplicado."));

        // Totals are passed already rounded, so Descuadre never has more than two decimals.
        return new ValidacionPoliza(hallazgos, cargos, abonos);
    }

    /// <summary>Línea corta para el resumen de la vista.</summary>
    public static string Resumen(ValidacionPoliza? v)
    {
        // An empty string lets the view show nothing before any validation has run.
        if (v == null) return "";
        var cuadre = v.Cuadra ? "cuadra" : $"DESCUADRE {M(v.Descuadre)}";
        // When saving is blocked only the error count is shown; the warnings are left out of the
        // line.
        var contador = v.SePuedeGuardar
            ? (v.Advertencias.Count > 0 ? $" · {v.Advertencias.Count} aviso(s)" : "")
            : $" · {v.Impedimentos.Count} error(es)";
        return $"Cargos {M(v.TotalCargos)}  |  Abonos {M(v.TotalAbonos)}  |  {cuadre}{contador}";
    }

    /// <summary>
    /// Invariant culture gives comma thousands and a dot for decimals, for example 1234.5 becomes
    /// "1,234.50", whatever the machine's locale.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
}
