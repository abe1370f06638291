using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// Los argumentos de la consola <c>IxriZo.Consolidador</c>, interpretados como valor puro
/// para que se prueben sin abrir conexiones. El mensaje de error dice qué hay que cambiar.
/// <para>
/// Los modos de una tienda—registrar, validar, activar, candado—reciben una tienda.
/// Los de barrido (barrido, catalogo, completo) reciben varias: <c>--tiendas</c>
/// con números separados por comas o <c>todas</c>. <c>--tienda</c> se acepta como
/// abreviación de <c>--tiendas</c> con un solo número.
/// </para>
/// </summary>
public sealed class OpcionesConsolidador
{
    /// <summary>Tiendas a la vez por omisión.</summary>
    public const int ParaleloPorOmision = 4;

    /// <summary>Máximo de tiendas a la vez.</summary>
    public const int ParaleloMaximo = 16;

    /// <summary>Renglones por lote de la bajada por omisión.</summary>
    public const int LotePorOmision = 5000;

    public const int LoteMinimo = 100;
    public const int LoteMaximo = 50000;

    /// <summary>Texto que se pinta con <c>--ayuda</c> y cuando los argumentos están mal.</summary>
    public const string Uso =
        "Uso: IxriZo.Consolidador --modo <modo> [opciones]\n" +
        "  --modo registrar --tienda N          guarda la cadena de la tienda, que se escribe en la entrada estándar\n" +
        "  --modo validar   --tienda N          dice si la tienda se puede activar, sin escribir en ella\n" +
        "  --modo activar   --tienda N          valida y deja la tienda en «siempre local»\n" +
        "  --modo candado   --tienda N --encender|--apagar\n" +
        "  --modo barrido   --tiendas todas|1,4 (o --tienda N)   sube a la central lo de las tiendas\n" +
        "  --modo catalogo  --tiendas todas|1,4 (o --tienda N)   baja el catálogo y lee la vigía\n" +
        "  --modo completo  --tiendas todas|1,4 (o --tienda N)   las dos cosas\n" +
        "  --simular        (barrido, catalogo, completo) dice qué haría, sin escribir nada\n" +
        "  --reconciliar    (catalogo) vuelve a copiar enteros los catálogos de la central sobre lo que la tienda escribió\n" +
        "  --paralelo N     tiendas a la vez, de 1 a 16 (4)\n" +
        "  --lote N         renglones por lote de la bajada, de 100 a 50000 (5000)\n" +
        "Salida: 0 todo bien (una tienda «ocupada» también), 1 alguna tienda con error o rechazada, 2 configuración inválida.";

    /// <summary>Qué se hace.</summary>
    public ModoConsolidador Modo { get; init; }

    /// <summary>Tiendas de la corrida, en el orden en que se pidieron. <c>null</c> si se pidieron todas.</summary>
    public IReadOnlyList<int>? Tiendas { get; init; }

    /// <summary>La tienda de la corrida si se pidió una sola; 0 si no.</summary>
    public int TiendaUnica => Tiendas is { Count: 1 } ? Tiendas[0] : 0;

    /// <summary>Tiendas en paralelo en la corrida.</summary>
    public int Paralelo { get; init; } = ParaleloPorOmision;

    /// <summary>Renglones por lote de la bajada del catálogo.</summary>
    public int Lote { get; init; } = LotePorOmision;

    /// <summary>
    /// Que diga qué haría sin escribir en ninguna base, ni en la tienda ni en la
    /// central.
    /// </summary>
    public bool Simular { get; init; }

    /// <summary>Qué se le hace al candado. Solo aplica a <see cref="ModoConsolidador.Candado"/>.</summary>
    public bool? EncenderCandado { get; init; }

    /// <summary>
    /// Que al bajar el catálogo se le vuelvan a copiar enteros a la tienda todos los
    /// registros de la central. Solo aplica a <see cref="ModoConsolidador.Catalogo"/>.
    /// </summary>
    public bool Reconciliar { get; init; }

    /// <summary>Se pidió ayuda: <c>--ayuda</c>, <c>-h</c>, <c>--help</c>, <c>/?</c></summary>
    public bool Ayuda { get; init; }

    /// <summary>Dice si un modo trabaja con una sola tienda.</summary>
    public static bool EsDeUnaTienda(ModoConsolidador m) =>
        m is ModoConsolidador.Registrar or ModoConsolidador.Validar
            or ModoConsolidador.Activar or ModoConsolidador.Candado;

    /// <summary>Los modos de barrido (varias tiendas).</summary>
    public static bool EsCorrida(ModoConsolidador m) =>
        m is ModoConsolidador.Barrido or ModoConsolidador.Catalogo or ModoConsolidador.Completo;

    /// <summary>
    /// Interpreta los argumentos de la consola. No mira variables de entorno ni el disco.
    /// </summary>
    /// <param name="args">Los argumentos tal como llegaron.</param>
    /// <returns>Las opciones o, si no se pudieron interpretar, el motivo.</returns>
    public static (OpcionesConsolidador? Opciones, string? Error) Parsear(IReadOnlyList<string>? args)
    {
        // With nothing to read, the missing mode is the first thing to report.
        if (args is null || args.Count == 0)
            return (null, "Falta --modo.");

        ModoConsolidador? modo = null;
        List<int>? tiendas = null;
        bool todas = false;
        bool simular = false, ayuda = false;
        bool reconciliar = false;
        int? paralelo = null, lote = null;
        bool? encender = null;
        // Case-insensitive so that "--Modo" and "--modo" count as the same repeated option.
        var vistos = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < args.Count; i++)
        {
            // A null element is treated as empty text, which later fails the "--" check and is
            // reported as unrecognised.
            string arg = (args[i] ?? string.Empty).Trim();
            string canon = arg.ToLowerInvariant();

            // Help is recognised before the repeat check, so it may appear several times and
            // anywhere without error.
            if (canon is "--ayuda" or "-h" or "--help" or "/?")
            {
                ayuda = true;
                continue;
            }

            // Bare values are consumed by Valor, so anything left without "--" here is a stray
            // token.
            if (!canon.StartsWith("--", System.StringComparison.Ordinal))
                return (null, $"Argumento no reconocido: «{arg}».");

            // --tienda y --tiendas cuentan como la misma opción; --encender y --apagar, también.
            string clave = canon is "--tienda" ? "--tiendas"
                         : canon is "--encender" or "--apagar" ? "--encender/--apagar"
                         : canon;
            // Paired options share a key, so "--tienda 3 --tiendas 4" or "--encender --apagar" is
            // reported as a repeat.
            if (!vistos.Add(clave))
                return (null, $"«{arg}» viene dos veces (o junto con su par).");

            switch (canon)
            {
                case "--simular":
                    simular = true;
                    break;
                case "--reconciliar":
                    reconciliar = true;
                    break;
                case "--encender":
                    encender = true;
                    break;
                case "--apagar":
                    encender = false;
                    break;

                case "--modo":
                    if (!Valor(args, ref i, out string nombre))
                        return (null, "--modo necesita un valor.");
                    // Both spellings of catalogo are accepted; messages always use the one without
                    // the accent.
                    modo = nombre.ToLowerInvariant() switch
                    {
                        "registrar" => ModoConsolidador.Registrar,
                        "validar" => ModoConsolidador.Validar,
                        "activar" => ModoConsolidador.Activar,
                        "candado" => ModoConsolidador.Candado,
                        "barrido" => ModoConsolidador.Barrido,
                        "catalogo" or "catálogo" => ModoConsolidador.Catalogo,
                        "completo" => ModoConsolidador.Completo,
                        _ => null,
                    };
                    if (modo is null)
                        return (null, $"Modo desconocido: «{nombre}».");
                    break;

                case "--tienda":
                    if (!Valor(args, ref i, out string numStr)
                        || !EnteroPositivo(numStr, out int num))
                        return (null, "--tienda necesita el número de la tienda (entero positivo).");
                    // A single store uses the same list as --tiendas, so later checks treat both
                    // alike.
                    tiendas = [num];
                    break;

                case "--tiendas":
                    if (!Valor(args, ref i, out string lista))
                        return (null, "--tiendas necesita «todas» o una lista como 1,4.");
                    // With "todas" the list stays null; the repeat check above keeps it from being
                    // combined with --tienda.
                    if (lista.Equals("todas", System.StringComparison.OrdinalIgnoreCase))
                    {
                        todas = true;
                        break;
                    }
                    tiendas = [];
                    // An empty part, as in "1,,4" or a trailing comma, fails EnteroPositivo and is
                    // rejected.
                    foreach (string parte in lista.Split(','))
                    {
                        if (!EnteroPositivo(parte.Trim(), out int t))
                            return (null, $"En --tiendas, «{parte.Trim()}» no es un número de tienda.");
                        // Contains is linear, which is fine for the short lists this takes; it
                        // preserves the requested order.
                        if (tiendas.Contains(t))
                            return (null, $"En --tiendas, la tienda {t} viene dos veces.");
                        tiendas.Add(t);
                    }
                    break;

                case "--paralelo":
                    // Zero fails EnteroPositivo, so the accepted range is 1 to ParaleloMaximo.
                    if (!Valor(args, ref i, out string p)
                        || !EnteroPositivo(p, out int np) || np > ParaleloMaximo)
                        return (null, $"--paralelo va de 1 a {ParaleloMaximo}.");
                    paralelo = np;
                    break;

                case "--lote":
                    // Both bounds are inclusive: 100 and 50000 are valid.
                    if (!Valor(args, ref i, out string l)
                        || !EnteroPositivo(l, out int nl) || nl < LoteMinimo || nl > LoteMaximo)
                        return (null, $"--lote va de {LoteMinimo} a {LoteMaximo}.");
                    lote = nl;
                    break;

                default:
                    // Any other "--" option, including unknown ones, ends parsing with this error.
                    return (null, $"Argumento no reconocido: «{arg}».");
            }
        }

        // Con --ayuda no hay más que mirar: la herramienta solo pinta el texto.
        if (ayuda)
            return (new OpcionesConsolidador { Ayuda = true }, null);

        // Checked after the loop so options can come in any order, with --modo last.
        if (modo is null)
            return (null, "Falta --modo.");

        ModoConsolidador m = modo.Value;
        if (EsDeUnaTienda(m))
        {
            // Single-store modes reject "todas" and lists of several stores; "--tiendas 7" with
            // one number is accepted.
            if (todas || tiendas is null || tiendas.Count != 1)
                return (null, $"El modo {Nombre(m)} es de UNA tienda: indique --tienda N.");
        }
        else if (!todas && tiendas is null)
        {
            // Sweep modes need either "todas" or an explicit list.
            return (null, $"Indique las tiendas del modo {Nombre(m)}: --tienda N o --tiendas todas|1,4.");
        }

        // Candado cannot run without knowing which way to turn it, and the flags are rejected
        // elsewhere.
        if (m == ModoConsolidador.Candado && encender is null)
            return (null, "El modo candado necesita --encender o --apagar.");
        if (m != ModoConsolidador.Candado && encender is not null)
            return (null, "--encender y --apagar son solo del modo candado.");
        // Reconciliar writes catalogs, so it is refused outside catalogo and together with
        // simular.
        if (reconciliar && m != ModoConsolidador.Catalogo)
            return (null, "--reconciliar es solo del modo catálogo: --modo catalogo --tienda N --reconciliar.");
        if (reconciliar && simular)
            return (null, "--reconciliar no va con --simular: cambia los catálogos de la tienda. "
                        + "Para ver qué cambió la tienda en los catálogos, corra --modo catalogo sin él.");
        if (simular && !EsCorrida(m))
            return (null, "--simular es de barrido, catalogo y completo; "
                        + "para saber si una tienda se puede activar está --modo validar.");
        if (paralelo is not null && !EsCorrida(m))
            return (null, "--paralelo es de barrido, catalogo y completo.");
        // Activar also downloads the catalog, so it accepts --lote even though it is a
        // single-store mode.
        if (lote is not null
            && m is not (ModoConsolidador.Catalogo or ModoConsolidador.Completo or ModoConsolidador.Activar))
            return (null, "--lote es de la bajada: catalogo, completo y activar.");

        // Tiendas is null when all stores were requested; TiendaUnica then yields 0.
        return (new OpcionesConsolidador
        {
            Modo = m,
            Tiendas = todas ? null : tiendas,
            Simular = simular,
            Paralelo = paralelo ?? ParaleloPorOmision,
            Lote = lote ?? LotePorOmision,
            EncenderCandado = encender,
            Reconciliar = reconciliar,
        }, null);
    }

    /// <summary>Nombre canónico del modo para los mensajes de la herramienta.</summary>
    public static string Nombre(ModoConsolidador m) =>
        m == ModoConsolidador.Catalogo ? "catalogo" : m.ToString().ToLowerInvariant();

    /// <summary>
    /// Toma el argumento que sigue a la opción que acaba de leerse. Lo que vuelve a
    /// parecer una opción, no es un valor: falta.
    /// </summary>
    private static bool Valor(IReadOnlyList<string> args, ref int i, out string valor)
    {
        // The out value must be assigned on every path; it stays empty on failure.
        valor = string.Empty;
        if (i + 1 >= args.Count)
            return false;
        string siguiente = (args[i + 1] ?? string.Empty).Trim();
        // A following "--" token is another option, so it is left for the main loop rather than
        // taken as a value.
        if (siguiente.Length == 0 || siguiente.StartsWith("--", System.StringComparison.Ordinal))
            return false;
        valor = siguiente;
        // Advancing the caller's index skips the value the loop would otherwise read as an option.
        i++;
        return true;
    }

    /// <summary>Entero positivo y sin más adornos que dígitos: el número de una tienda.</summary>
    private static bool EnteroPositivo(string s, out int n) =>
        int.TryParse(s, System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out n) && n > 0;
}

/// <summary>
/// Los códigos de salida de la herramienta.
/// </summary>
public static class CodigoSalidaConsolidador
{
    /// <summary>Todas las tiendas en orden. Una tienda «ocupada» también es correcta.</summary>
    public const int Correcto = 0;

    /// <summary>Alguna tienda con error o rechazada.</summary>
    public const int AlgunaTiendaFallo = 1;

    /// <summary>Faltan datos o están mal.</summary>
    public const int ConfiguracionInvalida = 2;

    /// <summary>
    /// El código de la corrida: 1 si alguna tienda falló o fue rechazada, 0 si
    /// todas quedaron en orden.
    /// </summary>
    public static int De(IEnumerable<ResultadoTienda> resultados) =>
        (resultados ?? Enumerable.Empty<ResultadoTienda>()).Any(r => r is ResultadoTienda.Fallo
                                                                   or ResultadoTienda.Rechazado)
            ? AlgunaTiendaFallo
            : Correcto;
}
