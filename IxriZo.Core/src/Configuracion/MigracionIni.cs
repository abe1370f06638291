using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Una escritura posible hacia la base de una caja.
/// Valores en claro: si <see cref="Escribir"/> es verdadero, <see cref="ValorIni"/> es lo que debe
/// quedar en la base (descifrado cuando traía el formato de secreto).
/// </summary>
public sealed record EscrituraIni(string Clave, string ValorIni, string? ValorBase, bool Escribir, string Motivo);

/// <summary>
/// Decide qué valores del conexion.ini llevarse a la base central al convertir una caja de archivo.
///
/// Aquí no se lee archivo, no se cifra ni se descifra y no se habla con un proveedor: se decide,
/// y quien llama hace lo demás.
///
/// Las claves de NetPay no entran por este plan: se migran con su propia regla, porque ahí también se
/// decide el proveedor de cobro (ver <see cref="PlanearNetPay"/>).
/// </summary>
public static class MigracionIni
{
    public const string ValorMarca           = "1";
    public const string MotivoBaseGana       = "La base ya tiene un valor para esta caja.";
    public const string MotivoSeCopia        = "Se copia a la base como valor de esta caja.";
    public const string MotivoSecretoConLlave = "Se copia a la base como valor de esta caja, cifrado con la llave de despliegue (SECRETOS_KEY).";
    public const string MotivoSecretoSinLlave = "Se copia a la base como valor de esta caja, cifrado con la llave de esta computadora.";
    public const string MotivoSinDescifrar   = "No se pudo descifrar en esta computadora.";
    public const string MotivoSinCifrar      = "Se pudo leer, pero no se pudo volver a cifrar en esta computadora; no se copió, sigue vigente en el conexion.ini y se reintentará en el siguiente arranque.";
    public const string MotivoConflictoNetPay = "La base ya tiene otra configuración de NetPay para esta caja; debe elegirse en «Importar del conexion.ini».";
    public const string MotivoMismoValorNetPay = "La base ya da el mismo valor para esta caja.";
    public const string MotivoConservaBaseNetPay = "Se conserva la configuración de NetPay de la base; el conexion.ini deja de contar para NetPay.";
    public const string MotivoMantieneCobroNetPay = "Se fija en la base para que la caja cobre igual que con su conexion.ini.";

    /// <param name="ini">Lectura del conexion.ini (clave → valor leído).</param>
    /// <param name="baseDeLaCaja">Lectura de la base del despliegue para esta caja (clave → valor leído).</param>
    /// <param name="hayLlaveDespliegue">Si hay llave de despliegue: decide con qué llave se cifrarán los secretos.</param>
    public static IReadOnlyList<EscrituraIni> Planear(
        IReadOnlyDictionary<string, string> ini,
        IReadOnlyDictionary<string, string> baseDeLaCaja,
        bool hayLlaveDespliegue)
    {
        return Planear(ini, baseDeLaCaja, hayLlaveDespliegue, ClavesMovidas.Todas);
    }

    /// <param name="catalogo">
    /// Qué claves se consideran, en qué orden y con qué marca de secreto.
    /// </param>
    public static IReadOnlyList<EscrituraIni> Planear(
        IReadOnlyDictionary<string, string> ini,
        IReadOnlyDictionary<string, string> baseDeLaCaja,
        bool hayLlaveDespliegue,
        IEnumerable<ClaveMovida> catalogo)
    {
        var iniSinMayusculas  = SinMayusculas(ini);
        var baseSinMayusculas = SinMayusculas(baseDeLaCaja);
        var plan = new List<EscrituraIni>();
        // Una clave repetida en el catálogo se considera una sola vez.
        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var clave in catalogo ?? Enumerable.Empty<ClaveMovida>())
        {
            // Blank or repeated catalog keys are skipped; the first occurrence decides EsSecreto
            // for that key.
            if (clave is null || string.IsNullOrWhiteSpace(clave.Clave) || !vistas.Add(clave.Clave)) continue;
            if (!iniSinMayusculas.TryGetValue(clave.Clave, out var valorIni) || string.IsNullOrWhiteSpace(valorIni))
                continue; // la clave no viene en el ini o viene vacía: no se migra ni se pisa nada

            // Any base entry wins, even an empty one, so a value set centrally is never
            // overwritten by the ini; ValorBase is then never null.
            if (baseSinMayusculas.TryGetValue(clave.Clave, out var valorBase))
                plan.Add(new EscrituraIni(clave.Clave, valorIni, valorBase ?? string.Empty, false, MotivoBaseGana));
            else if (!clave.EsSecreto)
                plan.Add(new EscrituraIni(clave.Clave, valorIni, null, true, MotivoSeCopia));
            else
                plan.Add(new EscrituraIni(clave.Clave, valorIni, null, true,
                    hayLlaveDespliegue ? MotivoSecretoConLlave : MotivoSecretoSinLlave));
        }

        return plan;
    }

    /// <summary>
    /// Una secreta que no se pudo leer no se vuelve a escribir.
    /// </summary>
    public static IReadOnlyList<EscrituraIni> SinDescifrar(
        IReadOnlyList<EscrituraIni> plan, IEnumerable<string>? ilegibles)
    {
        var revocadas = new HashSet<string>(ilegibles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // With nothing to revoke the same list instance is returned, not a copy.
        if (revocadas.Count == 0) return plan;

        // Only rows still set to write are changed, so a row the base already won keeps its
        // original motive.
        return plan.Select(e => e.Escribir && revocadas.Contains(e.Clave)
            ? e with { Escribir = false, Motivo = MotivoSinDescifrar }
            : e).ToList();
    }

    /// <summary>
    /// Una migración no puede dar por terminada la caja si algún valor quedó sin volver a cifrar.
    /// </summary>
    public static bool QuedaPendiente(IReadOnlyList<EscrituraIni> plan)
        => (plan ?? Array.Empty<EscrituraIni>()).Any(e => !e.Escribir && e.Motivo == MotivoSinCifrar);

    /// <summary>
    /// Una clave secreta que no pudo cifrarse no se escribe: sin cifrado válido no hay <i>cleartext</i>.
    /// Queda en el conexion.ini hasta el siguiente arranque.
    /// </summary>
    public static IReadOnlyList<EscrituraIni> SinRecifrar(
        IReadOnlyList<EscrituraIni> plan, IEnumerable<string>? sinCifrar)
    {
        var fallidas = new HashSet<string>(sinCifrar ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        if (fallidas.Count == 0) return plan;

        // Applied after SinDescifrar, a key already marked unreadable keeps that motive because
        // its Escribir is already false.
        return plan.Select(e => e.Escribir && fallidas.Contains(e.Clave)
            ? e with { Escribir = false, Motivo = MotivoSinCifrar }
            : e).ToList();
    }

    /// <summary>Lo que realmente se escribirá en la base (Clave → ValorIni).</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Captura(IReadOnlyList<EscrituraIni> plan)
        => (plan ?? Array.Empty<EscrituraIni>())
            .Where(e => e.Escribir)
            .Select(e => new KeyValuePair<string, string>(e.Clave, e.ValorIni))
            .ToList();

    /// <summary>Las claves del plan que no se escribieron por no poder descifrarse.</summary>
    public static IReadOnlyList<EscrituraIni> NoMigradas(IReadOnlyList<EscrituraIni> plan)
        => (plan ?? Array.Empty<EscrituraIni>()).Where(e => !e.Escribir && e.Motivo == MotivoSinDescifrar).ToList();

    private static Dictionary<string, string> SinMayusculas(IReadOnlyDictionary<string, string> d)
    {
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (d is null) return r;
        foreach (var p in d)
            if (!string.IsNullOrEmpty(p.Key)) r[p.Key.Trim()] = p.Value ?? string.Empty;
        return r;
    }

    // ──────────────────── NetPay: un proveedor, un plan, una captura ────────────────────
    //
    // Las claves de NetPay NO se migran con la regla general. Dos razones:
    //   • Van juntas. Si la base ya tiene parte de la configuración y se rellenan los huecos, la
    //     caja podría quedar con datos de una cuenta mezclados con los de otra.
    //   • Deciden el proveedor de cobro (TERMINAL_PROVEEDOR + NETPAY_HABILITADA).

    /// <summary>Resultado de decidir qué hacer con la configuración de NetPay.</summary>
    public static PlanNetPay PlanearNetPay(
        IReadOnlyDictionary<string, ValorLeido> ini,
        IReadOnlyDictionary<string, ValorLeido> baseDeLaCaja,
        bool hayLlaveDespliegue,
        DecisionNetPay decision)
    {
        var del = new Dictionary<string, ValorLeido>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in ini ?? new Dictionary<string, ValorLeido>())
            if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value is not null) del[kv.Key.Trim()] = kv.Value;

        var deBase = new Dictionary<string, ValorLeido>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in baseDeLaCaja ?? new Dictionary<string, ValorLeido>())
            if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value is not null) deBase[kv.Key.Trim()] = kv.Value;

        string? Valor(string k) => deBase.TryGetValue(k, out var x) ? x.EnClaro : null;

        // Un secreto que había en el ini y no se pudo descifrar no puede re-cifrarse: se asume revocado
        // y se salta; la base conserva lo que tenga.
        var revocados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in NetPayConfiguracion.Mapa)
        {
            // Only a secret that had raw text but did not decrypt is revoked; an empty or absent
            // secret falls back to its effective value instead.
            if (p.EsSecreto && del.TryGetValue(p.ClaveIni, out var v) && !string.IsNullOrEmpty(v.Crudo) && v.EnClaro is null)
                revocados.Add(p.ClaveBase);
        }

        // Lo que queda efectivo es lo mismo que el cliente usará: del ini cuando lo hay, del código cuando no.
        IReadOnlyDictionary<string, string> ef = NetPayConfiguracion.Efectivos(k =>
            del.TryGetValue(k, out var v) ? v.EnClaro : null);

        // An incomplete effective set plans nothing and returns no marker, so a partial NetPay
        // block is never copied in pieces.
        if (!NetPayConfiguracion.Completa(ef))
            return new PlanNetPay(Array.Empty<EscrituraIni>(), EstadoNetPay.SinConfiguracion, false);

        // ¿La base ya trae datos de identidad de NetPay para esta caja?
        bool cobraPosible = NetPayConfiguracion.Identidad.Any(clave =>
            deBase.TryGetValue(clave, out var v)
            && (v.EnClaro is null || !string.IsNullOrWhiteSpace(v.EnClaro)));

        bool atoraPosible = NetPayConfiguracion.Mapa.Any(p =>
            deBase.TryGetValue(p.ClaveBase, out var b) && (b.EnClaro is null || !string.IsNullOrWhiteSpace(b.EnClaro))
            && (b.EnClaro is null || NetPayConfiguracion.Normalizar(p.ClaveBase, b.EnClaro)
                                     != NetPayConfiguracion.Normalizar(p.ClaveBase, ef[p.ClaveBase])));

        // The provider is compared trimmed and upper-cased, so " netpay " in the base matches
        // "NETPAY".
        string proveedor = deBase.TryGetValue("TERMINAL_PROVEEDOR", out var pv) ? (pv.EnClaro ?? string.Empty).Trim().ToUpperInvariant() : string.Empty;
        bool mp = proveedor == "MERCADOPAGO" || proveedor == "MP";
        // MercadoPago as the base's provider is a conflict by itself, even when no NetPay data
        // differs, so switching providers always waits for a person.
        bool conflicto = cobraPosible && atoraPosible || mp;

        // La lista completa de escrituras posibles, en un orden fijo.
        var posibles = new List<(string ClaveBase, bool EsSecreto, string DelIni, bool YaIgualEnBase, bool Revocado, bool MantieneDesactivada)>();
        foreach (var p in NetPayConfiguracion.Mapa)
        {
            // Lo que se escribiría: el valor efectivo, o el crudo del conexion.ini si es secreto.
            string delIni0 = !p.EsSecreto ? ef[p.ClaveBase]
                                          : (del.TryGetValue(p.ClaveIni, out var vv) ? (vv.Crudo ?? string.Empty) : string.Empty);
            // A key absent from the base is compared as the base would read it back, so an ini
            // value equal to the default (e.g. an empty wake delay read as "0") is treated as
            // already equal and not written.
            bool igual = deBase.TryGetValue(p.ClaveBase, out var enBase)
                ? enBase.EnClaro is not null && LeidoPorLaBase(p.ClaveBase, enBase.EnClaro) == NetPayConfiguracion.Normalizar(p.ClaveBase, ef[p.ClaveBase])
                : LeidoPorLaBase(p.ClaveBase, null) == NetPayConfiguracion.Normalizar(p.ClaveBase, ef[p.ClaveBase]);
            posibles.Add((p.ClaveBase, p.EsSecreto, delIni0, igual, revocados.Contains(p.ClaveBase), false));
        }
        // These three rows are not in the map: they switch the register to NetPay and always go
        // last, after the account data they enable.
        posibles.Add(("NETPAY_HABILITADA", false, "TRUE", NetPayConfiguracion.EsAfirmativo(Valor("NETPAY_HABILITADA")), false, false));
        posibles.Add(("TERMINAL_PROVEEDOR", false, "NETPAY", proveedor == "NETPAY", false, false));
        // The timeout is compared after clamping, so a base value of "700" already reads as 600
        // and "abc" as 90; a base "90" or blank counts as equal to the written 90.
        posibles.Add(("NETPAY_TIMEOUT_SEG", false, 90.ToString(System.Globalization.CultureInfo.InvariantCulture), TimeoutLeidoPorLaBase(Valor("NETPAY_TIMEOUT_SEG")) == 90, false, true));

        var plan = new List<EscrituraIni>();

        // Keeping the base's block still marks the register as done (EscribirMarca true) even
        // though nothing is written.
        if (decision == DecisionNetPay.ConservarLaDeLaBase)
        {
            foreach (var p in posibles)
                plan.Add(new EscrituraIni(p.ClaveBase, p.DelIni, deBase.TryGetValue(p.ClaveBase, out var b) ? b.Crudo : null, false, MotivoConservaBaseNetPay));
            return new PlanNetPay(plan, EstadoNetPay.ConservarBase, true);
        }

        // A conflict only blocks the automatic path; an explicit decision to migrate overwrites
        // the base with the whole block.
        if (decision == DecisionNetPay.Automatica && conflicto)
        {
            foreach (var p in posibles)
                plan.Add(new EscrituraIni(p.ClaveBase, p.DelIni, deBase.TryGetValue(p.ClaveBase, out var b) ? b.Crudo : null, false, MotivoConflictoNetPay));
            return new PlanNetPay(plan, EstadoNetPay.Conflicto, false);
        }

        // Migrar: lo del conexion.ini prevalece sobre la base; lo no legible y lo ya igual no se toca.
        foreach (var p in posibles)
        {
            var valorBase = deBase.TryGetValue(p.ClaveBase, out var b) ? b.Crudo : null;

            // Revoked is checked before equality so an unreadable secret is never reported as
            // already equal.
            if (p.Revocado) plan.Add(new EscrituraIni(p.ClaveBase, p.DelIni, valorBase, false, MotivoSinDescifrar));
            else if (p.YaIgualEnBase) plan.Add(new EscrituraIni(p.ClaveBase, p.DelIni, valorBase, false, MotivoMismoValorNetPay));
            else
            {
                // The timeout row is the only one flagged MantieneDesactivada, so it gets its own
                // motive even though it is not a secret.
                string motivo = p.MantieneDesactivada    ? MotivoMantieneCobroNetPay
                              : !p.EsSecreto             ? MotivoSeCopia
                              : hayLlaveDespliegue       ? MotivoSecretoConLlave
                                                         : MotivoSecretoSinLlave;
                plan.Add(new EscrituraIni(p.ClaveBase, p.DelIni, valorBase, true, motivo));
            }
        }

        return new PlanNetPay(plan, EstadoNetPay.Migrar, true);
    }

    /// <summary>¿Hay algo esperando que la persona elija?</summary>
    public static bool HayConflictoNetPay(IEnumerable<EscrituraIni> plan)
        => (plan ?? Enumerable.Empty<EscrituraIni>()).Any(e => e.Motivo == MotivoConflictoNetPay);

    /// <summary>
    /// El valor que la base dará al volver a leerla, para comparar el conexion.ini con lo ya escrito.
    /// </summary>
    private static string? LeidoPorLaBase(string clave, string? valor)
    {
        string n = NetPayConfiguracion.Normalizar(clave, valor);
        // A non-empty value is returned normalized; only an empty one falls back to the key
        // default below.
        if (n.Length > 0)
        {
            // El retardo se compara como número.
            return clave.Equals("NETPAY_WAKE_DELAY_SEG", StringComparison.OrdinalIgnoreCase) ? RetardoLeido(n) : n;
        }
        // Un vacío toma el valor por defecto de la clave; las que no tienen uno quedan vacías.
        return clave.ToUpperInvariant() switch
        {
            "NETPAY_BASE_URL"       => "https://api-154.api-netpay.com",
            "NETPAY_AUTH_STRING"    => "<NETPAY_AUTH_STRING>",
            "NETPAY_OAUTH_PATH"     => "/oauth-service/oauth/token",
            "NETPAY_SALE_PATH"      => "/integration-service/transactions/sale",
            "NETPAY_CANCEL_PATH"    => "/integration-service/transactions/cancel",
            "NETPAY_REPRINT_PATH"   => "/integration-service/transactions/reprint",
            "NETPAY_WAKE_DELAY_SEG" => "0",
            _                       => string.Empty,
        };
    }

    /// <summary>El retardo como número: un valor que no es entero da 0.</summary>
    private static string RetardoLeido(string v)
    {
        // A non-integer delay reads as 0, the same as the empty default, so "abc" and "" compare
        // equal.
        if (!int.TryParse(v, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int r))
            return "0";
        return r.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// El timeout de NetPay en el valor efectivo en que el cliente lo usa: un vacío o un valor que
    /// no sea un entero positivo caen a 90, y cualquier valor por encima de 600 se topa a 600.
    /// </summary>
    public static int TimeoutLeidoPorLaBase(string? v)
    {
        // Zero and negative values fall to 90 like blanks; for example "0" gives 90 and "1200"
        // gives 600.
        if (!int.TryParse((v ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int t) || t <= 0)
            return 90;
        return Math.Min(t, 600);
    }
}
