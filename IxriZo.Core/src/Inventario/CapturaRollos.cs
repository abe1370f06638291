using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Inventario;

/// <summary>Un rollo (o pieza) tal como lo captura el operador al recibir.</summary>
public readonly struct RolloCapturado
{
    /// <summary>Número de rollo. Se conserva tal cual, con ceros a la izquierda.</summary>
    public string Numero { get; }
    /// <summary>Metros del rollo.</summary>
    public decimal Metros { get; }
    /// <summary>Tono o partida del fabricante, si viene.</summary>
    public string Tono { get; }
    /// <summary>Ancho de la tela; 0 cuando no se conoce.</summary>
    public decimal Ancho { get; }

    public RolloCapturado(string numero, decimal metros, string tono = null, decimal ancho = 0m)
    { Numero = (numero ?? string.Empty).Trim(); Metros = metros; Tono = (tono ?? string.Empty).Trim(); Ancho = ancho; }
}

/// <summary>
/// Sugerencia del siguiente número de rollo: sigla, consecutivo y ancho mínimo
/// con que se rellena el consecutivo.
/// </summary>
public readonly struct NumeroSugerido
{
    /// <summary>Sigla que se antepone al consecutivo.</summary>
    public string Prefijo { get; }
    /// <summary>El que sigue en la secuencia.</summary>
    public int Consecutivo { get; }
    /// <summary>Cuántos dígitos lleva, como mínimo, el consecutivo (se rellena con ceros).</summary>
    public int Ancho { get; }

    /// <summary>El número completo como se le sugiere a la pantalla.</summary>
    public string Texto => CapturaRollos.Formatear(Prefijo, Consecutivo, Ancho);

    public NumeroSugerido(string prefijo, int consecutivo, int ancho)
    {
        Prefijo = prefijo ?? string.Empty;
        Consecutivo = consecutivo;
        Ancho = ancho;
    }
}


/// <summary>Resultado de comparar los metros capturados contra los de la factura.</summary>
public readonly struct ResultadoCaptura
{
    public VeredictoCaptura Veredicto { get; }
    /// <summary>Renglones ya normalizados (metros redondeados a 4 decimales, igual que se guardan).</summary>
    public IReadOnlyList<RolloCapturado> Rollos { get; }
    /// <summary>Suma de los metros capturados, con el mismo redondeo al guardar.</summary>
    public decimal Total { get; }
    /// <summary>Metros que decía la factura (0 si no se quiso comparar).</summary>
    public decimal Esperado { get; }
    /// <summary>Total − Esperado: positivo si llegó de más, negativo si llegó de menos, 0 si cuadra.</summary>
    public decimal Diferencia { get; }
    /// <summary>Texto listo para mostrar en el pie del panel.</summary>
    public string Mensaje { get; }

    public bool Aceptada => Veredicto != VeredictoCaptura.Rechazada;

    public ResultadoCaptura(VeredictoCaptura veredicto, IReadOnlyList<RolloCapturado> rollos,
                            decimal total, decimal esperado, decimal diferencia, string mensaje)
    {
        Veredicto = veredicto;
        Rollos = rollos ?? Array.Empty<RolloCapturado>();
        Total = total;
        Esperado = esperado;
        Diferencia = diferencia;
        Mensaje = mensaje ?? string.Empty;
    }
}

/// <summary>
/// Captura de rollos al recibir mercancía: sugerencia del número de rollo,
/// numeración de los renglones que vienen sin número y comparación de los metros
/// capturados contra los de la factura. Cada rollo necesita número y metros; el
/// número no se puede repetir dentro de la captura.
/// </summary>
public static class CapturaRollos
{
    /// <summary>Sigla que se usa cuando no se da ninguna.</summary>
    public const string PrefijoPorOmision = "R-";
    /// <summary>
    /// Minimum digits for the sequence number; 4 turns sequence 7 into "0007".
    /// </summary>
    public const int AnchoPorOmision = 4;

    /// <summary>Decimales con que se redondean y guardan los metros.</summary>
    public const int Decimales = 4;

    // Más dígitos no caben en el consecutivo.
    private const int MaxDigitos = 9;

    /// <summary>
    /// Siguiente número libre para esta recepción. <paramref name="numerosExistentes"/>
    /// trae los números que ya existen; de los que llevan la sigla y un consecutivo
    /// numérico se toma el más alto y se sugiere el que sigue, con el largo más grande
    /// visto (como mínimo <see cref="AnchoPorOmision"/>).
    ///
    /// <paramref name="prefijo"/> decide la sigla: si viene vacío se usa
    /// <see cref="PrefijoPorOmision"/>.
    /// </summary>
    public static NumeroSugerido Siguiente(string prefijo, IEnumerable<string> numerosExistentes)
    {
        string p = NormalizarPrefijo(prefijo);
        int maximo = 0;

        int ancho = AnchoPorOmision;

        foreach (string existente in numerosExistentes ?? Array.Empty<string>())
        {
            string n = (existente ?? string.Empty).Trim();
            // Prefix matching ignores case, so "r-0012" counts toward the "R-" sequence.
            if (n.Length == 0 || !n.StartsWith(p, StringComparison.OrdinalIgnoreCase)) continue;
            string resto = n.Substring(p.Length);
            // Suffixes of more than nine digits are skipped so int.Parse cannot overflow;
            // non-numeric suffixes such as "R-12A" are ignored.
            if (resto.Length == 0 || resto.Length > MaxDigitos || !resto.All(char.IsDigit)) continue;
            int consecutivo = int.Parse(resto, NumberStyles.None, CultureInfo.InvariantCulture);
            // Width and maximum are tracked separately: existing "R-00005" and "R-12" suggest
            // "R-00013".
            if (consecutivo > maximo) maximo = consecutivo;
            // Se respeta el largo de los números ya existentes.
            if (resto.Length > ancho) ancho = resto.Length;
        }

        // With no matching numbers the suggestion is sequence 1 at the default width, "R-0001".
        return new NumeroSugerido(p, maximo + 1, ancho);
    }

    /// <summary>Número del rollo tal como se guarda: prefijo + consecutivo con ceros a la
    /// izquierda. El ancho mínimo rellena, nunca acorta.</summary>
    public static string Formatear(string prefijo, int consecutivo, int ancho)
    {
        // Zero or negative sequence numbers produce an empty string rather than a number.
        if (consecutivo <= 0) return string.Empty;
        string p = NormalizarPrefijo(prefijo);
        // Width is at least one; padding never truncates, so 12345 at width 4 stays "12345".
        int w = Math.Max(1, ancho);
        return p + consecutivo.ToString(CultureInfo.InvariantCulture).PadLeft(w, '0');
    }

    /// <summary>Los números consecutivos a partir de <paramref name="desde"/>.</summary>
    public static IReadOnlyList<string> Generar(string prefijo, int desde, int cuantos, int ancho)
    {
        // Returns an empty list when desde is not positive, because Formatear would give empty
        // strings for those numbers.
        if (cuantos <= 0 || desde <= 0) return Array.Empty<string>();
        var lista = new List<string>(cuantos);
        for (int i = 0; i < cuantos; i++) lista.Add(Formatear(prefijo, desde + i, ancho));
        return lista;
    }

    /// <summary>
    /// Sigla del rollo: la dada, sin espacios; si viene vacía, <see cref="PrefijoPorOmision"/>.
    /// </summary>
    public static string NormalizarPrefijo(string prefijo)
    {
        string p = (prefijo ?? string.Empty).Trim();
        if (p.Length == 0) return PrefijoPorOmision;
        return p;
    }

    /// <summary>Completa los números de los renglones que vienen sin ninguno: continúa la
    /// secuencia desde <paramref name="desde"/> y salta los números que ya están en la
    /// captura. Los renglones que sí llevan número se respetan.</summary>
    public static NumeracionCompletada CompletarNumeros(IReadOnlyList<RolloCapturado> rollos, string prefijo, int desde, int ancho)
    {
        var lista = rollos ?? Array.Empty<RolloCapturado>();
        // Seeds the set with numbers already typed, compared without case, so generated numbers
        // skip them.
        var usados = new HashSet<string>(lista.Where(r => r.Numero.Length > 0).Select(r => r.Numero),
                                         StringComparer.OrdinalIgnoreCase);
        // Sequence numbering starts at 1 even if desde is zero or negative.
        int siguiente = Math.Max(1, desde);
        var resultado = new List<RolloCapturado>(lista.Count);
        var asignados = new List<string>();
        foreach (RolloCapturado r in lista)
        {
            if (r.Numero.Length > 0) { resultado.Add(r); continue; }
            string candidato;
            // Keeps advancing until a number not yet used is found; with "R-0002" present and
            // desde 1, blank rows get "R-0001" then "R-0003".
            do { candidato = Formatear(prefijo, siguiente++, ancho); } while (!usados.Add(candidato));
            asignados.Add(candidato);
            resultado.Add(new RolloCapturado(candidato, r.Metros, r.Tono, r.Ancho));
        }
        // siguiente is one past the last number tried, so the next call can continue from here.
        return new NumeracionCompletada(resultado, asignados, siguiente);
    }

    /// <summary>Redondea los metros a la precisión con que se guardan.</summary>
    public static decimal Redondear(decimal metros) => Math.Round(metros, Decimales, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Qué tan lejos está el total capturado de los metros de la factura. Son
    /// reglas de captura, no de venta.
    /// </summary>
    public static ResultadoCaptura Evaluar(decimal metrosEsperados, IReadOnlyList<RolloCapturado> rollos)
    {
        // A zero or negative invoice quantity means there is nothing to compare against.
        decimal esperado = metrosEsperados > 0 ? Redondear(metrosEsperados) : 0m;

        if (rollos == null || rollos.Count == 0)
            return Rechazo(esperado, "No hay rollos capturados: cada renglón necesita número y metraje.");

        var normalizados = new List<RolloCapturado>(rollos.Count);
        foreach (RolloCapturado r in rollos)
        {
            // Rounds before testing, so 0.00004 m rounds to zero and is rejected as having no
            // metres.
            decimal m = Redondear(r.Metros);
            if (m <= 0)
                return Rechazo(esperado, "El rollo \"" + (r.Numero.Length == 0 ? "(sin número)" : r.Numero) + "\" no tiene metros: un rollo sin metros no es un rollo.");
            // The metres check runs first, so a row with neither number nor metres reports the
            // missing metres.
            if (r.Numero.Length == 0)
                return Rechazo(esperado, $"Hay un renglón de {m:N2} m sin número de rollo: sin número no se puede " +
                                          "volver a encontrar en el anaquel ni etiquetar.");
            normalizados.Add(new RolloCapturado(r.Numero, m, r.Tono, r.Ancho));
        }

        // Duplicates are checked after the per-row checks and ignore case, so "R-0001" and
        // "r-0001" clash.
        var repetido = normalizados
            .GroupBy(r => r.Numero, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (repetido != null)
            return Rechazo(esperado, "El número de rollo \"" + repetido.Key + "\" viene repetido: cada pieza lleva el suyo.");

        // The total is rounded again after summing so it matches what is stored.
        decimal total = Redondear(normalizados.Sum(r => r.Metros));

        if (esperado <= 0)
            return new ResultadoCaptura(VeredictoCaptura.SinReferencia, normalizados, total, 0m, 0m,
                $"{normalizados.Count} rollo(s), {total:N2} m en total.");

        // Comparison uses rounded values, so differences below 0.00005 m count as a match.
        decimal diferencia = Redondear(total - esperado);

        if (diferencia == 0)
            return new ResultadoCaptura(VeredictoCaptura.Cuadra, normalizados, total, esperado, 0m, string.Empty);

        if (diferencia < 0)
            return new ResultadoCaptura(VeredictoCaptura.Falta, normalizados, total, esperado, diferencia,
                $"Faltan {Math.Abs(diferencia):N2} m contra la factura: se capturaron {total:N2} m y la factura dice {esperado:N2} m. " +
                "Se guarda lo que de verdad llegó; la diferencia es lo que se le reclama al proveedor.");

        return new ResultadoCaptura(VeredictoCaptura.Sobra, normalizados, total, esperado, diferencia,
            $"Sobran {diferencia:N2} m contra la factura: se capturaron {total:N2} m y la factura dice {esperado:N2} m.");
    }

    /// <summary>
    /// A rejection carries no rows and a zero total but keeps the expected quantity for display.
    /// </summary>
    private static ResultadoCaptura Rechazo(decimal esperado, string motivo) =>
        new(VeredictoCaptura.Rechazada, Array.Empty<RolloCapturado>(), 0m, esperado, 0m, motivo);

    /// <summary>Renglones con sus números ya rellenos y hasta dónde quedó el correlativo.</summary>
    public readonly struct NumeracionCompletada
    {
        public IReadOnlyList<RolloCapturado> Rollos { get; }
        /// <summary>Los números que se asignaron a los renglones que venían sin número.</summary>
        public IReadOnlyList<string> Asignados { get; }
        public int SiguienteConsecutivo { get; }
        public int Completados => Asignados.Count;

        public NumeracionCompletada(IReadOnlyList<RolloCapturado> rollos, IReadOnlyList<string> asignados, int siguiente)
        { Rollos = rollos ?? Array.Empty<RolloCapturado>(); Asignados = asignados ?? Array.Empty<string>(); SiguienteConsecutivo = siguiente; }
    }
}
