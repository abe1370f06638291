namespace IxriZo.Core.Datos;

/// <summary>
/// Qué errores de SQL Server reintentar y cómo: sólo los códigos que se resuelven solos, con una espera
/// que crece por intento, y nunca una escritura que el servidor pudo haber hecho ya.
/// </summary>
public static class ReintentoSql
{
    /// <summary>
    /// Keyed by SqlException.Number; anything not listed, other than a client timeout, is never
    /// retried.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> Transitorios = new()
    {
        [20]    = "no se pudo completar el saludo con el servidor",
        [64]    = "la conexión con el servidor se perdió en la red",
        [121]   = "el servidor tardó más de lo que la red espera",
        [233]   = "el servidor cerró la conexión sin terminar de contestar",
        [1205]  = "otra caja estaba usando los mismos datos y el servidor canceló ésta",
        [4060]  = "la base de datos no aceptó la conexión en este momento",
        [4221]  = "la réplica de lectura todavía no está lista",
        [10053] = "la red canceló la conexión mientras se trabajaba",
        [10054] = "el servidor cerró la conexión de golpe",
        [10060] = "el servidor no contestó a tiempo",
        [10928] = "la base alcanzó su límite de peticiones en paralelo",
        [10929] = "la base no tiene recursos libres en este momento",
        [11001] = "no se pudo resolver el nombre del servidor (la red parpadeó)",
        [40143] = "el servicio de la base está reconfigurándose",
        [40197] = "el servicio de la base está reconfigurándose",
        [40501] = "la base está ocupada y está rechazando peticiones",
        [40540] = "la base no está disponible en este momento",
        [40613] = "la base no está disponible en este momento",
        [49918] = "la base no tiene recursos para atender la petición",
        [49919] = "la base no tiene recursos para atender la petición",
        [49920] = "la base no tiene recursos para atender la petición",
    };

    /// <summary>
    /// True si el error es de los que se resuelven por sí solos: una reconexión, un deadlock o un
    /// límite de recursos momentáneo.
    /// </summary>
    public static bool EsTransitorio(int numeroError) => Transitorios.ContainsKey(numeroError);

    /// <summary>Por qué el código es transitorio, en castellano; <c>""</c> si no figura en la lista.</summary>
    public static string DescribirError(int numeroError) =>
        Transitorios.TryGetValue(numeroError, out string? motivo) ? motivo : "";

    /// <summary>
    /// La espera antes de la repetición <paramref name="intentoNumero"/> (1 = la primera repetición):
    /// la base de <paramref name="baseMs"/> doblada por intento y recortada al tope (sin tope si
    /// <paramref name="topeMs"/> no es positivo), más una parte aleatoria de hasta un cuarto de ella
    /// según <paramref name="jitterPorMil"/> (0..1000).
    ///
    /// El azar se pasa en vez de sacarse aquí para que el cálculo pueda probarse sin sorteos.
    /// </summary>
    public static int EsperaMs(int intentoNumero, int baseMs, int topeMs, int jitterPorMil)
    {
        if (baseMs <= 0)
        {
            return 0;
        }

        if (intentoNumero < 1)
        {
            intentoNumero = 1;
        }

        // El crecimiento se detiene una vez que ya es grande: sin esto, un número de intentos grande
        // desborda y la espera calculada se vuelve negativa en el cast de abajo.
        long espera = baseMs;
        // The cap stops doubling at about 2^29, so even huge attempt numbers stay well within a
        // long. E.g. base 200: attempt 1 = 200, 2 = 400, 3 = 800.
        for (int i = 1; i < intentoNumero && espera < 536870911L; i++)
        {
            espera *= 2L;
        }

        // With the default cap of 3000, base 200 reaches the cap at attempt 5 (3200 → 3000).
        if (topeMs > 0 && espera > topeMs)
        {
            espera = topeMs;
        }

        int jitter = jitterPorMil;
        if (jitter < 0)
        {
            jitter = 0;
        }

        if (jitter > 1000)
        {
            jitter = 1000;
        }

        // Con jitter = 1000 la espera crece un cuarto; con 0 queda como está.
        espera += espera * jitter / 4000;

        // Only reachable with no cap and a big base; the value is clamped so the cast never wraps.
        if (espera > int.MaxValue)
        {
            espera = int.MaxValue;
        }

        return (int)espera;
    }

    /// <summary>
    /// El juicio completo sobre un intento fallido: si conviene repetirlo, cuánto esperar y por qué.
    /// </summary>
    public static PlanReintento Decidir(IntentoSql? intento)
    {
        if (intento is null)
        {
            return new PlanReintento { Reintentar = false, Motivo = "No se recibió el error que hay que juzgar." };
        }

        // A client timeout (-2) is not in the table but is treated as transient; the write check
        // below still blocks it for writes.
        bool transitorio = intento.FueTimeoutDeCliente || EsTransitorio(intento.NumeroError);
        if (!transitorio)
        {
            return new PlanReintento
            {
                Reintentar = false,
                EsTransitorio = false,
                Motivo = $"El error {intento.NumeroError} no es de los que se resuelven solos; "
                         + "repetirlo daría exactamente el mismo resultado.",
            };
        }

        // MaxIntentos <= 1 es el apagado explícito del reintento.
        if (intento.MaxIntentos <= 1)
        {
            return new PlanReintento { Reintentar = false, EsTransitorio = true, Motivo = "El reintento está apagado en esta caja." };
        }

        // IntentoNumero counts the attempt that just failed, so with MaxIntentos = 3 a retry is
        // allowed after attempts 1 and 2 only.
        if (intento.IntentoNumero >= intento.MaxIntentos)
        {
            return new PlanReintento
            {
                Reintentar = false,
                EsTransitorio = true,
                Motivo = $"Se intentó {intento.IntentoNumero} de {intento.MaxIntentos} veces y la base "
                         + "sigue sin responder.",
            };
        }

        // Un intento que tardó más que la tolerancia en fallar no se repite: repetirlo alarga la espera.
        if (intento.ToleranciaIntentoMs > 0 && intento.DuracionIntentoMs >= intento.ToleranciaIntentoMs)
        {
            return new PlanReintento
            {
                Reintentar = false,
                EsTransitorio = true,
                Motivo = $"La base tardó {intento.DuracionIntentoMs:N0} ms en rechazar la operación. "
                         + "No se repite: repetir algo que tarda tanto en fallar alarga la espera en vez de "
                         + "resolverla.",
            };
        }

        if (intento.DentroDeTransaccion)
        {
            return new PlanReintento
            {
                Reintentar = false,
                EsTransitorio = true,
                Motivo = "La operación llevaba una transacción abierta y el servidor la canceló entera: "
                         + "hay que volver a empezarla, no repetir el último paso.",
            };
        }

        // Reads always reach the retry; writes need both a server-side error and an idempotency
        // declaration.
        if (intento.Clase == ClaseOperacionSql.Escritura)
        {
            // Un timeout de CLIENTE sobre una escritura NO es reintentable aquí: el servidor pudo
            // haberla terminado y no alcanzó a avisar.
            if (intento.FueTimeoutDeCliente)
            {
                return new PlanReintento
                {
                    Reintentar = false,
                    EsTransitorio = true,
                    Motivo = "La base tardó en contestar una operación que ESCRIBE. No se repite: el "
                             + "servidor pudo haberla hecho y no haber alcanzado a avisar, así que "
                             + "repetirla la dejaría registrada dos veces.",
                };
            }
            if (!intento.EscrituraIdempotente)
            {
                return new PlanReintento
                {
                    Reintentar = false,
                    EsTransitorio = true,
                    Motivo = "Es una operación que ESCRIBE y no está declarada como repetible: repetirla "
                             + "podría registrarla dos veces.",
                };
            }
        }

        // Waits use the attempt that just failed: after attempt 1 the wait is the bare base.
        int espera = EsperaMs(intento.IntentoNumero, intento.EsperaBaseMs, intento.EsperaTopeMs, intento.JitterPorMil);
        string descripcion = DescribirError(intento.NumeroError);
        return new PlanReintento
        {
            Reintentar = true,
            EsperaMs = espera,
            EsTransitorio = true,
            Motivo = (string.IsNullOrEmpty(descripcion) ? $"Se vuelve a intentar ({intento.IntentoNumero + 1} de {intento.MaxIntentos}) en {espera} ms."
                        : $"{char.ToUpperInvariant(descripcion[0])}{descripcion[1..]}. Se vuelve a intentar ({intento.IntentoNumero + 1} de {intento.MaxIntentos}) en {espera} ms."),
        };
    }
}

/// <summary>La foto de un intento fallido: todo lo que el juicio necesita para decidir.</summary>
public sealed class IntentoSql
{
    /// <summary><c>SqlException.Number</c> del error; <c>-2</c> es el timeout de cliente.</summary>
    public int NumeroError { get; set; }

    /// <summary><c>SqlException.Number == -2</c>.</summary>
    public bool FueTimeoutDeCliente { get; set; }

    /// <summary>
    /// Default is Lectura, so a caller that does not mark a write will get read retries.
    /// </summary>
    public ClaseOperacionSql Clase { get; set; } = ClaseOperacionSql.Lectura;

    /// <summary>True cuando la escritura se puede repetir sin quedar registrada dos veces.</summary>
    public bool EscrituraIdempotente { get; set; }

    /// <summary>True cuando la operación llevaba una transacción explícita abierta.</summary>
    public bool DentroDeTransaccion { get; set; }

    /// <summary>Cuánto tardó el intento fallido, en ms.</summary>
    public int DuracionIntentoMs { get; set; }

    /// <summary>El azar de la espera, en partes por mil (0..1000).</summary>
    public int JitterPorMil { get; set; }

    /// <summary>Cuántas veces se ha intentado YA, contando ésta.</summary>
    public int IntentoNumero { get; set; } = 1;

    /// <summary>
    /// Default 1 means no retry unless the caller raises it.
    /// </summary>
    public int MaxIntentos { get; set; } = 1;

    public int EsperaBaseMs { get; set; } = 200;

    /// <summary>El tope del crecimiento de <see cref="ReintentoSql.EsperaMs"/>; <c>0</c> o menos es sin tope.</summary>
    public int EsperaTopeMs { get; set; } = 3000;

    /// <summary>
    /// 0 or less turns the duration check in Decidir off.
    /// </summary>
    public int ToleranciaIntentoMs { get; set; } = 4000;
}

/// <summary>El juicio de <see cref="ReintentoSql.Decidir"/>: repetir o no, cuánto esperar, por qué.</summary>
public sealed class PlanReintento
{
    public bool Reintentar { get; init; }
    public int EsperaMs { get; init; }
    public bool EsTransitorio { get; init; }

    /// <summary>
    /// Por qué se decidió: cuando se repite, anuncia el siguiente intento y la espera; cuando no, el
    /// motivo.
    /// </summary>
    public string Motivo { get; init; } = "";
}
