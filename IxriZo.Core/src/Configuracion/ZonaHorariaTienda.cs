namespace IxriZo.Core.Configuracion;

/// <summary>Qué reloj debe fechar lo que el punto de venta anota en la base de datos.</summary>
public static class ZonaHorariaTienda
{
    /// <summary>Clave del INI donde la caja guarda la zona.</summary>
    public const string ClaveIni = "TimeZoneId";

    /// <summary>La zona que se propone desde la fábrica.</summary>
    public const string IanaDeFabrica = "America/Mexico_City";

    public sealed record Zona(string Nombre, string IanaId, string WindowsId);

    /// <summary>Zonas que el programa ofrece para elegir.</summary>
    public static readonly IReadOnlyList<Zona> Catalogo =
    [
        new("Centro — Ciudad de México", "America/Mexico_City", "Central Standard Time (Mexico)"),
        new("Sureste — Cancún", "America/Cancun", "Eastern Standard Time (Mexico)"),
        new("Pacífico — Mazatlán", "America/Mazatlan", "Mountain Standard Time (Mexico)"),
        new("Sonora — Hermosillo", "America/Hermosillo", "US Mountain Standard Time"),
        new("Noroeste — Tijuana", "America/Tijuana", "Pacific Standard Time (Mexico)"),
        new("Cuba — La Habana", "America/Havana", "Cuba Standard Time"),
    ];

    /// <summary>Cómo llegó el valor que había en el INI.</summary>
    public enum Origen
    {
        /// <summary>La clave no estaba o venía vacía: se propone la de fábrica.</summary>
        SinCapturar,

        /// <summary>Coincide con una entrada del catálogo.</summary>
        Catalogo,

        /// <summary>Otro valor, que se respeta tal cual y no se normaliza.</summary>
        Otra,
    }

    /// <summary>
    /// Valor is the IANA id when the zone comes from the catalog, and the trimmed raw text
    /// otherwise. Texto is the label shown on screen.
    /// </summary>
    public sealed record Captura(Origen Origen, Zona? DelCatalogo, string Valor, string Texto);

    /// <summary>
    /// Lee la caja del INI. Tres casos: vacío, se propone la zona de fábrica; del catálogo,
    /// se toma su identificador IANA; de fuera del catálogo, se deja el valor sin pisarlo.
    /// </summary>
    public static Captura Leer(string? valorIni)
    {
        // Null counts as empty, and surrounding spaces are trimmed before any comparison.
        var recortado = (valorIni ?? string.Empty).Trim();

        if (recortado.Length == 0)
        {
            // The factory zone is in Catalogo, so this lookup never returns null. If that entry is
            // removed from the list, the next line throws on null.
            var defecto = DelCatalogoPorId(IanaDeFabrica);
            return new Captura(Origen.SinCapturar, defecto, defecto.IanaId, defecto.Nombre);
        }

        // This matches both IANA and Windows ids, ignoring case. Valor then always becomes the
        // IANA id, so "central standard time (mexico)" is read as "America/Mexico_City". This is
        // what lets MismaZona treat the two styles as equal.
        var encontrada = DelCatalogoPorId(recortado);
        if (encontrada is null)
            return new Captura(Origen.Otra, null, recortado, TextoOtra(recortado));

        return new Captura(Origen.Catalogo, encontrada, encontrada.IanaId, encontrada.Nombre);
    }

    /// <summary>
    /// La zona del catálogo que corresponde a ese identificador, venga en estilo IANA o en el
    /// de Windows. <c>null</c> si no es de esas.
    /// </summary>
    public static Zona? DelCatalogoPorId(string? id)
    {
        var recortado = (id ?? string.Empty).Trim();
        // A blank id never matches, even though the catalog has no blank entries.
        if (recortado.Length == 0) return null;

        foreach (var zona in Catalogo)
            if (string.Equals(zona.IanaId, recortado, StringComparison.OrdinalIgnoreCase)
                || string.Equals(zona.WindowsId, recortado, StringComparison.OrdinalIgnoreCase))
                return zona;

        return null;
    }

    /// <summary>Cómo se muestra la zona que el INI trae pero el catálogo no tiene.</summary>
    public static string TextoOtra(string valor) => $"Otra: {(valor ?? string.Empty).Trim()}";

    /// <summary>
    /// Si dos valores del INI llevan a la misma zona, sea el identificador de Windows o el de IANA.
    /// </summary>
    public static bool MismaZona(string? a, string? b)
        => string.Equals(Leer(a).Valor, Leer(b).Valor, StringComparison.Ordinal);

    /// <summary>
    /// Los identificadores con que se busca la zona. Si es del catálogo, el de IANA y el de
    /// Windows; si es de fuera, el valor tal como está y sus equivalentes en el otro estilo.
    /// </summary>
    public static IReadOnlyList<string> Candidatos(string? valorIni)
    {
        var captura = Leer(valorIni);
        var candidatos = new List<string>();

        // Catalog zones skip the runtime conversions and offer only their own two ids, IANA first.
        if (captura.DelCatalogo is not null)
        {
            Agregar(captura.DelCatalogo.IanaId, candidatos);
            Agregar(captura.DelCatalogo.WindowsId, candidatos);
            return candidatos;
        }

        // For a value outside the catalog, the raw value goes first, so Resolver tries it before
        // either converted form.
        Agregar(captura.Valor, candidatos);

        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(captura.Valor, out var equivalenteWindows))
            Agregar(equivalenteWindows, candidatos);

        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(captura.Valor, out var equivalenteIana))
            Agregar(equivalenteIana, candidatos);

        return candidatos;
    }

    /// <summary>Resuelve la zona del INI con la búsqueda que se le pase.</summary>
    public static Resolucion Resolver(string? valorIni, Func<string, TimeZoneInfo?> buscar)
    {
        ArgumentNullException.ThrowIfNull(buscar);

        var captura = Leer(valorIni);
        var sinCapturar = captura.Origen == Origen.SinCapturar;

        foreach (var id in Candidatos(valorIni))
        {
            // The first id this computer accepts wins, so the order of the candidates decides
            // which id is reported as IdUsado.
            var zona = buscar(id);
            if (zona is null) continue;

            var motivo = sinCapturar
                ? $"Sin zona capturada: se usa la de fábrica, {captura.Texto}."
                : $"La zona «{captura.Valor}» se reconoce en esta computadora como «{id}».";

            return new Resolucion(zona, id, sinCapturar, motivo);
        }

        // When nothing is found, the result stays unresolved. A value the user entered is never
        // replaced by the factory zone.
        return new Resolucion(
            null,
            null,
            sinCapturar,
            sinCapturar
                ? "Esta computadora no reconoce la zona de fábrica (America/Mexico_City)."
                : $"Esta computadora no reconoce la zona «{captura.Valor}», y el sistema no la cambia por la de la Ciudad de México.");
    }

    public sealed record Resolucion(TimeZoneInfo? Encontrada, string? IdUsado, bool DeFabrica, string Motivo)
    {
        /// <summary>
        /// Resuelta is true exactly when a system zone was found. IdUsado is null otherwise.
        /// </summary>
        public bool Resuelta => Encontrada is not null;
    }

    /// <summary>
    /// Busca la zona entre las del sistema. <c>null</c> si el identificador viene vacío o la
    /// búsqueda falla.
    /// </summary>
    public static TimeZoneInfo? BuscarEnEstaComputadora(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;

        // FindSystemTimeZoneById throws when the id is unknown or the zone data is invalid. Every
        // exception is turned into null, so the caller only ever sees "not found".
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public sealed record ComparacionServidor(
        bool Sabido,
        bool Coincide,
        int? MinutosServidor,
        int MinutosZona,
        string Motivo);

    /// <summary>
    /// Compara la diferencia horaria del servidor SQL con la de la zona, ambas redondeadas al
    /// cuarto de hora. Si no coinciden, el texto sale de <see cref="HoraCajaBase.Evaluar"/>.
    /// </summary>
    public static ComparacionServidor CompararConServidor(int? minutosServidor, TimeSpan desfaseZona, string? nombreZona)
    {
        // The offset is rounded to whole minutes with halves away from zero, for example −359.5
        // becomes −360.
        var minutosZona = (int)Math.Round(desfaseZona.TotalMinutes, MidpointRounding.AwayFromZero);
        var etiqueta = string.IsNullOrWhiteSpace(nombreZona) ? "la zona elegida" : nombreZona.Trim();

        // When the server's offset is unknown, Sabido is false but Coincide is true.
        // AvisoParaPantalla then gives only Informa, not Alerta.
        if (minutosServidor is null)
            return new ComparacionServidor(
                false,
                true,
                null,
                minutosZona,
                "No se pudo leer la hora del servidor SQL: "
                + "no se puede decir si va en la misma hora que esta caja.");

        // Both sides are compared after rounding to a quarter hour, so small clock drift does not
        // count as a mismatch. For example, −352 and −360 both round to −345 and −360
        // respectively, so those two would still differ.
        var servidor = AlCuarto(minutosServidor.Value);
        var zona = AlCuarto(minutosZona);

        if (servidor == zona)
            return new ComparacionServidor(
                true,
                true,
                minutosServidor,
                minutosZona,
                $"El servidor de la base de datos va en la misma hora que {etiqueta} ({TextoMinutos(zona)}).");

        // The unrounded zone minutes are passed on. The Azure flag is false and zero Azure hours
        // are given.
        var resultado = HoraCajaBase.Evaluar(minutosServidor, false, 0, minutosZona, false, etiqueta);
        return new ComparacionServidor(
            true,
            false,
            minutosServidor,
            minutosZona,
            $"{resultado.Texto} {resultado.Motivo} Se corrige {resultado.Accion}.");
    }

    public enum NivelAviso
    {
        Informa,
        Alerta,
    }

    public sealed record Aviso(NivelAviso Nivel, string Texto);

    /// <summary>
    /// El texto que lee el usuario en la ventana de configuración. Se recibe el instante en
    /// vez de tomar <c>DateTimeOffset.Now</c> adentro.
    /// </summary>
    public static Aviso AvisoParaPantalla(
        bool azureEncendido,
        string? valor,
        DateTimeOffset instante,
        int? minutosServidor,
        Func<string, TimeZoneInfo?> buscar,
        int? horasAzure = null)
    {
        if (azureEncendido)
        {
            // A null or zero hour setting skips the check. Of the results, only the
            // SobraServidorAzure case raises an alert; anything else falls through to the
            // informational notice.
            if (horasAzure is { } horas && horas != 0)
            {
                var resultado = HoraCajaBase.Evaluar(minutosServidor, true, horas, horas * 60, false, null);

                if (resultado.Caso == HoraCajaBase.Caso.SobraServidorAzure)
                    return new Aviso(NivelAviso.Alerta,
                        $"{resultado.Texto} {resultado.Motivo} Se corrige {resultado.Accion}.");
            }

            return new Aviso(NivelAviso.Informa,
                "Con «Servidor Azure» la hora sale de la diferencia horaria: la zona no se usa ni se guarda.");
        }

        var captura = Leer(valor);
        var resolucion = Resolver(valor, buscar);

        if (!resolucion.Resuelta)
            return new Aviso(NivelAviso.Alerta,
                resolucion.Motivo
                + " Mientras no se elija una zona de la lista, esta caja fecha con la hora de Windows de esta computadora.");

        // The offset is taken at the given instant, so daylight saving applies as of that moment.
        // Passing the instant in keeps the result repeatable.
        var desfase = resolucion.Encontrada!.GetUtcOffset(instante);

        // DelCatalogo is set for both SinCapturar and Catalogo, so the null-forgiving operator
        // holds whenever Origen is not Otra.
        var descripcion = captura.Origen == Origen.Otra
            ? $"la zona «{captura.Valor}»"
            : $"la zona {captura.DelCatalogo!.Nombre}";

        var hoy = $"Esta caja fecha con {TextoMinutos((int)Math.Round(desfase.TotalMinutes, MidpointRounding.AwayFromZero))} (hoy).";

        var seEvalua = CompararConServidor(minutosServidor, desfase, descripcion);

        return new Aviso(
            seEvalua.Sabido && !seEvalua.Coincide ? NivelAviso.Alerta : NivelAviso.Informa,
            hoy + " " + seEvalua.Motivo);
    }

    /// <summary>«UTC−06:00», para la pantalla.</summary>
    public static string TextoMinutos(int minutos)
    {
        // Zero prints as plain "UTC". The sign uses U+2212 rather than a hyphen. For example, −330
        // gives "UTC−5:30" and 60 gives "UTC+1".
        if (minutos == 0) return "UTC";

        var valor = Math.Abs(minutos);
        var horas = (valor / 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var resto = valor % 60 == 0
            ? ""
            : ":" + (valor % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);

        return "UTC" + (minutos < 0 ? "−" : "+") + horas + resto;
    }

    /// <summary>«una hora y 30 minutos», para el aviso.</summary>
    public static string TextoDiferencia(int minutos)
    {
        // The sign is dropped, so −90 and 90 both give "una hora y 30 minutos". Zero gives "sin
        // diferencia".
        var valor = Math.Abs(minutos);
        var horas = valor / 60;
        var resto = valor % 60;

        string Palabra(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

        string parteHoras = horas switch
        {
            1 => "una hora",
            > 1 => Palabra(horas) + " horas",
            _ => "",
        };

        string parteMinutos = resto == 0 ? "" : Palabra(resto) + " minutos";

        if (parteHoras.Length == 0 && parteMinutos.Length == 0) return "sin diferencia";
        if (parteHoras.Length == 0) return parteMinutos;
        if (parteMinutos.Length == 0) return parteHoras;
        return parteHoras + " y " + parteMinutos;
    }

    public const int RedondeoMinutos = 15;

    /// <summary>
    /// This rounds to the nearest multiple of 15, with halves away from zero. For example, 7 gives
    /// 0, 8 gives 15, −8 gives −15 and −352 gives −345.
    /// </summary>
    public static int AlCuarto(int minutos)
        => (int)Math.Round(minutos / (double)RedondeoMinutos, MidpointRounding.AwayFromZero) * RedondeoMinutos;

    private static void Agregar(string? id, List<string> lista)
    {
        // Blank ids are skipped. Duplicates are compared ignoring case, and the first spelling and
        // position are kept.
        if (string.IsNullOrWhiteSpace(id)) return;

        foreach (var existente in lista)
            if (string.Equals(existente, id, StringComparison.OrdinalIgnoreCase)) return;

        lista.Add(id);
    }
}
