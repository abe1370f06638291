namespace IxriZo.Cajas;

/// <summary>
/// El cálculo que decide el cierre guiado de la caja en el mostrador.
/// </summary>
/// <remarks>
/// Un solo acto de cobro. Puro y testeable: recibe las líneas ya cobradas y lo
/// que se debe, y dice si falta algo y qué terminales quedaron por cobrar. El
/// formulario solo recoge la respuesta de cada terminal y aplica este plan, sin
/// decidir nada de plata — igual que el resto de los cálculos del cobro.
/// </remarks>
public static class CobroGuiadoCalculo
{
    public readonly struct Linea
    {
        public Linea(int indice, bool esTerminal, decimal monto, bool yaCobrada)
        {
            Indice = indice;
            EsTerminal = esTerminal;
            Monto = monto;
            YaCobrada = yaCobrada;
        }

        public int Indice { get; }
        public bool EsTerminal { get; }
        public decimal Monto { get; }
        public bool YaCobrada { get; }
    }

    /// <summary>
    /// Tolerancia de un centavo: un centavo que falte no amerita un pago aparte,
    /// asi pasa en todo el cobro.
    /// </summary>
    public static readonly decimal Tolerancia = 0.01m;

    public sealed class Plan
    {
        /// <summary>Líneas Point que todavía falta cobrar en el terminal. En el orden de arriba.</summary>
        public IReadOnlyList<int> LineasPorCobrar { get; init; } = Array.Empty<int>();

        public decimal Pagado { get; init; }

        /// <summary>Lo que todavía falta cobrar para cubrir la cuenta.</summary>
        public decimal Faltante { get; init; }

        /// <summary>Lo pagado cubre la cuenta, con la tolerancia de un centavo.</summary>
        public bool Cubierto { get; init; }

        public bool HayTerminalPorCobrar => LineasPorCobrar.Count > 0;
    }

    /// <summary>
    /// `total`: lo que se cobra ahora. `lineas`: lo ya cobrado y lo nuevo, junto
    /// con si cada línea la cobra el terminal (el efectivo se mete en caja y no
    /// se cobra ahí) o si ya se cobró.
    /// </summary>
    public static Plan Planear(IEnumerable<Linea> lineas, decimal total)
    {
        if (lineas == null)
            throw new ArgumentNullException(nameof(lineas));

        // The sequence is materialised once so that it is not enumerated twice. It is read by both
        // the paid sum and the pending-terminal filter.
        var todas  = lineas.ToList();
        // A negative total counts as zero, so a refund-style total never creates a shortfall.
        var objetivo = Math.Round(Math.Max(0, total), 2);

        // Every positive line counts toward what was paid, whether or not it was already charged
        // and whether it is cash or terminal. Zero and negative lines are ignored.
        var pagado = Math.Round(
            todas.Where(l => l.Monto > 0)
                 .Sum(l => l.Monto), 2);

        // Only positive terminal lines not yet charged remain for the terminal. They keep the
        // input order.
        var porCobrar = todas
            .Where(l => l.EsTerminal && l.Monto > 0 && !l.YaCobrada)
            .Select(l => l.Indice)
            .ToList();

        // For example, a total of 100 with 60 in cash and 39.99 on a terminal gives 99.99 paid and
        // 0.01 missing.
        var faltante = Math.Round(objetivo - pagado, 2);
        if (faltante < 0)
            faltante = 0;

        // With that same example, 99.99 + 0.01 >= 100, so the bill counts as covered even though
        // Faltante still shows 0.01.
        var cubierto = pagado + Tolerancia >= objetivo;

        return new Plan
        {
            LineasPorCobrar = porCobrar,
            Pagado          = pagado,
            Faltante        = faltante,
            Cubierto        = cubierto,
        };
    }

    /// <summary>
    /// El importe no efectivo que cubrirá exactamente lo que falta después de los
    /// pagos ya aceptados. Normalmente coincide con lo solicitado; si el operador
    /// escribe de más, limitamos en vez de convertir tarjeta/vale en vuelto.
    /// </summary>
    public static decimal LimitarNoEfectivo(decimal montoDeseado, decimal pagadoPrevio, decimal total)
    {
        // Negative inputs are treated as zero. For example, a total of 100 with 70 already paid
        // and 50 requested is capped at 30.
        var faltante = Math.Round(Math.Max(0, total) - Math.Max(0, pagadoPrevio), 2);
        if (faltante < 0)
            faltante = 0;

        // A request at or below the shortfall passes through unchanged, including zero or negative
        // requests.
        return montoDeseado > faltante ? faltante : montoDeseado;
    }
}
