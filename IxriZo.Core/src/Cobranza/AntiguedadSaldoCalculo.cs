namespace IxriZo.Core.Cobranza;

/// <summary>
/// Antigüedad de saldo por FIFO al corte. Es un núcleo PURO (sin BD): sirve igual con los
/// asientos de CxC o de CxP.
///
/// Los asientos posteriores al corte se descartan. Los abonos se aplican a los cargos más
/// antiguos (fecha ascendente, luego orden ascendente). El saldo vivo de cada cargo va al tramo
/// de su antigüedad en días, contada sobre el DATE del corte (medianoche).
/// </summary>
public static class AntiguedadSaldoCalculo
{
    /// <summary>Los cortes de antigüedad en días.</summary>
    public static readonly int[] CortesPorOmision = { 30, 60, 90 };

    /// <summary>
    /// Un asiento del libro. Si no se da otra fecha de antigüedad, vale la fecha del asiento.
    /// <see cref="Orden"/> desempata los cargos del mismo día.
    /// </summary>
    public readonly struct Asiento
    {
        public DateTime Fecha { get; }
        public DateTime FechaAntiguedad { get; }
        public decimal Monto { get; }
        public bool EsCargo { get; }
        public bool Activo { get; }
        public long Orden { get; }
        public bool SinVencimiento { get; }

        public Asiento(
            DateTime fecha,
            decimal monto,
            bool esCargo,
            bool activo = true,
            long orden = 0,
            DateTime? fechaAntiguedad = null,
            bool sinVencimiento = false)
        {
            Fecha = fecha;
            // With no aging date given, the charge ages from its posting date.
            FechaAntiguedad = fechaAntiguedad.GetValueOrDefault(fecha);
            Monto = monto;
            EsCargo = esCargo;
            Activo = activo;
            Orden = orden;
            SinVencimiento = sinVencimiento;
        }
    }

    /// <summary>Resultado del cálculo: el saldo, el saldo a favor y los tramos de antigüedad.</summary>
    public sealed class Resultado
    {
        /// <summary>Suma de los tramos.</summary>
        public decimal Saldo;

        /// <summary>Abonos que sobran después de saldar todos los cargos.</summary>
        public decimal SaldoAFavor;

        /// <summary>Cargos con saldo vivo al corte.</summary>
        public int DocumentosVivos;

        /// <summary>Saldo vivo por tramo, en el orden de <see cref="Etiquetas"/>.</summary>
        public decimal[] Tramos = Array.Empty<decimal>();

        /// <summary>Avisos de los asientos posteriores al corte, que no cuentan.</summary>
        public List<string> Descartes = new();

        public Resultado() {}
    }

    /// <summary>Un cargo tras aplicarle los abonos: su monto original y lo que queda vivo.</summary>
    public readonly struct CargoVivo
    {
        public long Orden { get; }
        public DateTime Fecha { get; }
        public DateTime FechaAntiguedad { get; }
        public decimal Original { get; }
        public decimal Vivo { get; }
        public bool SinVencimiento { get; }

        public CargoVivo(long orden, DateTime fecha, DateTime fechaAntiguedad, decimal original,
            decimal vivo, bool sinVencimiento = false)
        {
            Orden = orden;
            Fecha = fecha;
            FechaAntiguedad = fechaAntiguedad;
            Original = original;
            Vivo = vivo;
            SinVencimiento = sinVencimiento;
        }
    }

    /// <summary>Resultado crudo del FIFO: los cargos con su saldo vivo y el saldo a favor.</summary>
    public sealed class ResultadoFifo
    {
        public decimal SaldoAFavor;
        public List<CargoVivo> Cargos = new();
        public List<string> Descartes = new();
    }

    /// <summary>
    /// El FIFO del libro contra la fecha de corte; es el núcleo de <see cref="Calcular"/>.
    /// <paramref name="corte"/> se toma por su DÍA (medianoche).
    /// </summary>
    public static ResultadoFifo AplicarFifo(
        IEnumerable<Asiento>? asientos,
        DateTime corte)
    {
        var resultado = new ResultadoFifo();
        if (asientos is null) return resultado;
        var dia = corte.Date;

        var cargosVivos = new List<(DateTime Fecha, DateTime FechaAntiguedad, long Orden, decimal Original, decimal Vivo, bool SinVencimiento)>();
        decimal abonosAplicados = 0;
        foreach (var a in asientos)
        {
            // Inactive and zero-amount entries are skipped before the cutoff test, so they never
            // add a discard notice.
            if (!a.Activo || a.Monto == 0) continue;
            // The date part is compared against the cutoff day, so any time on the cutoff day
            // still counts.
            if (a.Fecha.Date > dia)
            {
                resultado.Descartes.Add($"Asiento del {a.Fecha:dd/MM/yyyy} posterior al corte {dia:dd/MM/yyyy}: no cuenta.");
                continue;
            }
            // Un cargo negativo cuenta como abono.
            var signado = a.EsCargo ? a.Monto : -a.Monto;
            // A negative charge, or a positive payment stored as a charge, ends up on the payment
            // side here.
            if (signado > 0)
                cargosVivos.Add((a.Fecha.Date, a.FechaAntiguedad.Date, a.Orden, signado, signado, a.SinVencimiento));
            else
                abonosAplicados += -signado;
        }
        if (cargosVivos.Count == 0)
        {
            // With no charges left, every payment is a credit balance, even payments dated in any
            // order.
            resultado.SaldoAFavor = R2(abonosAplicados);
            return resultado;
        }

        // Sorting is by posting date, then Orden, not by the aging date; payments settle in that
        // order.
        cargosVivos.Sort((x, y) => x.Fecha != y.Fecha
            ? x.Fecha.CompareTo(y.Fecha) : x.Orden.CompareTo(y.Orden));

        // Los abonos saldan primero los cargos más antiguos; lo que sobra queda a favor.
        var faviDisponible = abonosAplicados;
        // Example: charges 100 and 50 with 120 paid: the first drops to 0, the second to 30, and
        // no credit is left.
        for (var i = 0; i < cargosVivos.Count && faviDisponible > 0; i++)
        {
            var aplica = Math.Min(cargosVivos[i].Vivo, faviDisponible);
            cargosVivos[i] = (cargosVivos[i].Fecha, cargosVivos[i].FechaAntiguedad, cargosVivos[i].Orden, cargosVivos[i].Original,
                cargosVivos[i].Vivo - aplica, cargosVivos[i].SinVencimiento);
            faviDisponible -= aplica;
        }
        // A credit balance appears only when every charge has been fully paid.
        if (faviDisponible > 0) resultado.SaldoAFavor = R2(faviDisponible);

        foreach (var (fecha, antiguedad, orden, original, vivo, sinVcto) in cargosVivos)
            resultado.Cargos.Add(new CargoVivo(orden, fecha, antiguedad, original, vivo, sinVcto));
        return resultado;
    }

    /// <summary>
    /// Antigüedad de saldo al corte. El saldo vivo de cada cargo va al tramo de sus días de
    /// antigüedad (<paramref name="cortesDias"/>, por omisión <see cref="CortesPorOmision"/>).
    /// Con <paramref name="incluirPorVencer"/>, un primer tramo «Al corriente» recoge los cargos
    /// sin antigüedad y los que no tienen vencimiento.
    /// </summary>
    public static Resultado Calcular(
        IEnumerable<Asiento>? asientos,
        DateTime corte,
        IReadOnlyList<int>? cortesDias = null,
        bool incluirPorVencer = false)
    {
        // An empty list of cutoffs falls back to the defaults, so at least one cutoff is always
        // there and Etiquetas can read the last one.
        var cortes = cortesDias is { Count: > 0 } ? cortesDias.ToArray() : CortesPorOmision;
        var offset = incluirPorVencer ? 1 : 0;
        // One bucket for each cutoff, one for the part beyond the last, and an extra leading "Al
        // corriente" bucket if asked for.
        var r = new Resultado { Tramos = new decimal[cortes.Length + 1 + offset] };
        // A null ledger still returns the zeroed buckets, so the array length matches Etiquetas.
        if (asientos is null) return r;

        var dia = corte.Date;
        var libro = AplicarFifo(asientos, corte);
        r.Descartes.AddRange(libro.Descartes);
        r.SaldoAFavor = libro.SaldoAFavor;

        foreach (var v in libro.Cargos)
        {
            if (v.Vivo <= 0) continue;
            // -1 forces undated charges into "Al corriente" when that bucket exists; otherwise
            // they land in the first bucket.
            var dias = v.SinVencimiento ? -1 : (int)(dia - v.FechaAntiguedad).TotalDays;
            r.Tramos[IndiceTramo(dias, cortes, incluirPorVencer)] += v.Vivo;
            r.DocumentosVivos++;
        }
        // Each bucket is rounded before summing, so Saldo is exactly the sum of the shown figures.
        for (var j = 0; j < r.Tramos.Length; j++) r.Tramos[j] = R2(r.Tramos[j]);
        r.Saldo = R2(r.Tramos.Sum());
        return r;
    }

    /// <summary>
    /// Las etiquetas de los tramos, en el orden del arreglo que devuelve
    /// <see cref="Calcular"/>.
    /// </summary>
    public static string[] Etiquetas(IReadOnlyList<int>? cortesDias = null, bool incluirPorVencer = false)
    {
        var cortes = cortesDias is { Count: > 0 } ? cortesDias : CortesPorOmision;
        var offset = incluirPorVencer ? 1 : 0;
        var e = new string[cortes.Count + 1 + offset];
        if (incluirPorVencer) e[0] = "Al corriente";
        var desde = incluirPorVencer ? 1 : 0;
        for (var i = 0; i < cortes.Count; i++)
        {
            // With the defaults and no "Al corriente" bucket the labels read 0-30, 31-60, 61-90, >
            // 90; with it, the first range starts at 1.
            e[i + offset] = $"{desde}-{cortes[i]}";
            desde = cortes[i] + 1;
        }
        e[cortes.Count + offset] = $"> {cortes[cortes.Count - 1]}";
        return e;
    }

    /// <summary>Sale en el reporte sólo si hay saldo o saldo a favor.</summary>
    public static bool SaleEnElReporte(Resultado r) => r is not null && (r.Saldo > 0 || r.SaldoAFavor > 0);

    /// <summary>
    /// El índice del tramo de una antigüedad: el primer corte que no supera
    /// <paramref name="dias"/>, o el último tramo (&gt; último corte).
    /// </summary>
    public static int IndiceTramo(int dias, IReadOnlyList<int> cortes, bool incluirPorVencer = false)
    {
        var offset = incluirPorVencer ? 1 : 0;
        // Zero or negative days (aged today or in the future) go to "Al corriente" only when that
        // bucket exists.
        if (incluirPorVencer && dias <= 0) return 0; // Al corriente
        for (var i = 0; i < cortes.Count; i++)
            if (dias <= cortes[i]) return i + offset;
        return cortes.Count + offset;
    }

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
