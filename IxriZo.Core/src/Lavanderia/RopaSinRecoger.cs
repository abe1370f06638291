namespace IxriZo.Core.Lavanderia;

/// <summary>
/// QUÉ CAJÓN del rack de ropa sin recoger le corresponde a cada orden, y POR QUÉ: cuántos días lleva esperando y
/// desde qué fecha se cuentan.
///
/// Vive en Core —donde no hay SQL ni pantalla— para que se pruebe sin la base de datos. Los umbrales entran DE AFUERA
/// a propósito, para no codificarlos aquí.
/// </summary>
public static class RopaSinRecoger
{
    /// <summary>Umbrales por omisión, en días.</summary>
    public const int DiasProntoPorOmision = 7;
    /// <summary>
    /// Days are whole calendar days; see Clasificar. These defaults also stand in for any threshold
    /// given as zero or negative.
    /// </summary>
    public const int DiasDemoradoPorOmision = 30;
    public const int DiasAbandonoPorOmision = 90;

    /// <summary>
    /// Los cuatro cajones de espera —más En proceso, que no es una orden parada sino ropa que la tienda TODAVÍA NO
    /// TERMINA de lavar—.
    /// </summary>
    public enum CajonEspera
    {
        EnProceso = 0,   // ropa que la tienda todavía no termina de lavar
        Reciente = 1,    // esperando desde hace pocos días
        Demorada = 2,    // pasó del umbral «pronto»
        Vieja = 3,       // pasó del umbral «demorado»
        Abandonada = 4   // pasó del umbral «se da por abandonada»
    }

    public readonly struct Umbrales
    {
        public int Pronto { get; }
        public int Demorado { get; }
        public int Abandono { get; }

        /// <summary>
        /// Un valor no positivo toma el de omisión. Si la tienda los configuró en disparejo se reordenan en vez de
        /// rechazar.
        /// </summary>
        public Umbrales(int pronto, int demorado, int abandono)
        {
            // Each threshold is replaced on its own, so Umbrales(0, 10, 0) becomes 7, 10, 90.
            int p = pronto > 0 ? pronto : DiasProntoPorOmision;
            int d = demorado > 0 ? demorado : DiasDemoradoPorOmision;
            int a = abandono > 0 ? abandono : DiasAbandonoPorOmision;

            // Sorting guarantees Pronto <= Demorado <= Abandono, which the cascade in Clasificar
            // relies on. For example, 40, 10, 20 become 10, 20, 40.
            int[] ordenado = { p, d, a };
            Array.Sort(ordenado);

            Pronto = ordenado[0];
            Demorado = ordenado[1];
            Abandono = ordenado[2];
        }

        public static Umbrales PorOmision => new(DiasProntoPorOmision, DiasDemoradoPorOmision, DiasAbandonoPorOmision);
    }

    /// <summary>
    /// Una orden de lavandería en el rack, con las fechas de las que se cuenta su espera.
    /// </summary>
    public readonly struct OrdenEnRack
    {
        public int IdOrden { get; init; }
        public string Folio { get; init; }

        /// <summary>La fecha REAL en que quedó lista, si se registró.</summary>
        public DateTime? FechaLista { get; init; }
        public DateTime? FechaPrometida { get; init; }
        public DateTime FechaRecepcion { get; init; }
        public bool EstaLista { get; init; }
        public int AvisosEnviados { get; init; }
        public DateTime? FechaUltimoAviso { get; init; }
        public decimal Saldo { get; init; }
    }

    /// <summary>
    /// Values start at 1, so a default-initialised Espera has an Origen that is not a named member.
    /// </summary>
    public enum OrigenEspera
    {
        QuedoLista = 1,   // fecha de lista REAL
        Prometida = 2,
        Recepcion = 3     // sin registro de cuándo quedó lista: se cuenta desde que se recibió
    }

    public readonly struct Espera
    {
        public int Dias { get; init; }
        public OrigenEspera Origen { get; init; }
        public CajonEspera Cajon { get; init; }

        /// <summary>Abandonada por fechas y a la que ya se le avisó al cliente.</summary>
        public bool CandidataAbandono { get; init; }
        public bool NuncaSeLeAviso { get; init; }
        public string Motivo { get; init; }
    }

    /// <summary>
    /// Starting point priority: the real ready date, then a promised date already reached, and only
    /// for orders marked ready the reception date. An unfinished order whose promised date has not
    /// arrived, or that has no promised date, is never aged.
    /// </summary>
    public static Espera Clasificar(OrdenEnRack o, DateTime ahora, Umbrales u)
    {
        // De dónde cuenta. Una fecha PROMETIDA ya llegada (o vencida) cuenta desde ahí.
        DateTime desde;
        OrigenEspera origen;
        if (o.FechaLista.HasValue)
        {
            desde = o.FechaLista.Value;
            origen = OrigenEspera.QuedoLista;
        }
        else if (o.FechaPrometida.HasValue && o.FechaPrometida.Value.Date <= ahora.Date)
        {
            desde = o.FechaPrometida.Value;
            origen = OrigenEspera.Prometida;
        }
        else if (!o.EstaLista)
        {
            // En proceso — NO es una espera: la tienda todavía la está lavando.
            return new Espera
            {
                Dias = 0, Origen = OrigenEspera.Recepcion, Cajon = CajonEspera.EnProceso, CandidataAbandono = false,
                NuncaSeLeAviso = o.AvisosEnviados <= 0,
                Motivo = "En proceso, dentro de su fecha."
            };
        }
        else
        {
            desde = o.FechaRecepcion;
            origen = OrigenEspera.Recepcion;
        }

        // Time of day is dropped from both dates, so an order ready at 23:59 has 1 day the next
        // morning.
        int dias = (int)(ahora.Date - desde.Date).TotalDays;
        if (dias < 0) dias = 0;   // una fecha futura (reloj, captura) no puede dar días negativos

        // Bounds are inclusive and checked from largest down. With defaults, 7 days is Demorada,
        // 30 is Vieja and 90 is Abandonada.
        CajonEspera cajon = dias >= u.Abandono ? CajonEspera.Abandonada
            : dias >= u.Demorado ? CajonEspera.Vieja
            : dias >= u.Pronto ? CajonEspera.Demorada
            : CajonEspera.Reciente;

        // A negative notice count also counts as never notified.
        bool nuncaAviso = o.AvisosEnviados <= 0;

        return new Espera
        {
            Dias = dias,
            Origen = origen,
            Cajon = cajon,
            CandidataAbandono = cajon == CajonEspera.Abandonada && !nuncaAviso,
            NuncaSeLeAviso = nuncaAviso,
            Motivo = Explicar(dias, origen, cajon, nuncaAviso, u)
        };
    }

    private static string Explicar(int dias, OrigenEspera origen, CajonEspera cajon, bool nuncaAviso, Umbrales u)
    {
        string desde = origen switch
        {
            OrigenEspera.QuedoLista => "desde que quedó lista",
            OrigenEspera.Prometida => "desde su fecha prometida (aún sin terminar)",
            _ => "desde que se recibió (no hay registro de cuándo quedó lista)"
        };

        string estado = cajon switch
        {
            CajonEspera.Abandonada => $"Pasó los {u.Abandono} días para considerarla abandonada",
            CajonEspera.Vieja => $"Más de {u.Demorado} días esperando",
            CajonEspera.Demorada => $"Más de {u.Pronto} días esperando",
            _ => "Esperando"
        };

        string alerta = nuncaAviso ? " · NUNCA se le avisó al cliente" : "";
        return $"{estado}: {dias} día(s) {desde}.{alerta}";
    }

    /// <summary>Totales de un cajón: órdenes, dinero pendiente y órdenes sin aviso.</summary>
    public readonly struct ResumenCajon
    {
        public CajonEspera Cajon { get; init; }
        public int Ordenes { get; init; }
        public decimal Dinero { get; init; }
        public int SinAvisar { get; init; }
    }

    /// <summary>
    /// Pairs esperas and saldos by position, so both must be in the same order. Missing saldos
    /// count as 0 and extra saldos are ignored.
    /// </summary>
    public static IReadOnlyList<ResumenCajon> Resumir(IEnumerable<Espera> esperas, IEnumerable<decimal> saldos)
    {
        var ordenes = new Dictionary<CajonEspera, int>();
        var dineros = new Dictionary<CajonEspera, decimal>();
        var sinAvisar = new Dictionary<CajonEspera, int>();

        using var e1 = esperas.GetEnumerator();
        using var e2 = saldos.GetEnumerator();
        while (e1.MoveNext())
        {
            // e2 keeps returning false once it is exhausted, so every later order gets a balance
            // of 0.
            decimal saldo = e2.MoveNext() ? e2.Current : 0m;
            CajonEspera c = e1.Current.Cajon;

            ordenes[c] = ordenes.TryGetValue(c, out var n) ? n + 1 : 1;
            dineros[c] = dineros.TryGetValue(c, out var d) ? d + saldo : saldo;
            if (e1.Current.NuncaSeLeAviso)
                sinAvisar[c] = sinAvisar.TryGetValue(c, out var s) ? s + 1 : 1;
        }

        var resultado = new List<ResumenCajon>();
        // Output follows Atencion order, not input order, and empty buckets are left out, so an
        // empty input gives an empty list.
        foreach (CajonEspera c in Atencion)
        {
            if (!ordenes.TryGetValue(c, out int n) || n == 0) continue;
            resultado.Add(new ResumenCajon
            {
                Cajon = c,
                Ordenes = n,
                Dinero = dineros.TryGetValue(c, out var d) ? d : 0m,
                SinAvisar = sinAvisar.TryGetValue(c, out var s) ? s : 0
            });
        }
        return resultado;
    }

    /// <summary>
    /// El orden de ATENCIÓN, de la más rebasada a la que todavía está en proceso.
    /// </summary>
    private static readonly CajonEspera[] Atencion =
    {
        CajonEspera.Abandonada, CajonEspera.Vieja, CajonEspera.Demorada, CajonEspera.Reciente, CajonEspera.EnProceso
    };

    public static string NombreCajon(CajonEspera c) => c switch
    {
        CajonEspera.EnProceso => "En proceso",
        CajonEspera.Reciente => "Esperando",
        CajonEspera.Demorada => "Demorada",
        CajonEspera.Vieja => "Vieja",
        CajonEspera.Abandonada => "Abandonada",
        _ => ""
    };
}
