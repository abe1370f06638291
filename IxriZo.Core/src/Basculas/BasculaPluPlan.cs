using System.Globalization;
using System.Text;
using System.Security.Cryptography;

namespace IxriZo.Core.Basculas;

/// <summary>Un renglón del archivo que se deja caer en <c>c:\cibalibre</c>.</summary>
/// <remarks>
/// Validado línea por línea contra los ejemplos que mandó el proveedor: 9 campos separados por
/// TABULADOR, sin línea de encabezado. El campo <see cref="Codigo"/> es la clave sin procesar — el
/// prefijo del código de barras (18 el de peso, 17 el de pieza) NO se manda, la báscula lo estampa sola.
/// </remarks>
public readonly record struct RenglonBascula(
    int IdArticulo, string Codigo, string Descripcion, string Precio, string Tipo,
    string NumPlu, string Depto, string Grupo, string Impuesto, string Caducidad);

/// <summary>El expediente completo de un envío: lo enviable, lo que se descartó y por qué.</summary>
public sealed class PlanEnvio
{
    public IReadOnlyList<RenglonBascula> Renglones { get; init; } = Array.Empty<RenglonBascula>();
    public IReadOnlyList<Descarte> Descartes { get; init; } = Array.Empty<Descarte>();
    public IReadOnlyList<Aviso> Avisos { get; init; } = Array.Empty<Aviso>();
    public IReadOnlyList<(ProblemaConfig Codigo, string Mensaje)> ProblemasConfig { get; init; }
        = Array.Empty<(ProblemaConfig, string)>();
    /// <summary>Hay más artículos que PLUs disponibles: se envía recortado.</summary>
    public bool Excedido { get; init; }
    /// <summary>PLUs que caben en el modelo. Junto con Renglones.Count permite el aviso "envío N de M".</summary>
    public int Capacidad { get; init; }
    /// <summary>Trae al menos un renglón, ningún problema de configuración y no excede la capacidad.</summary>
    public bool PuedeEnviarse => ProblemasConfig.Count == 0 && !Excedido && Renglones.Count > 0;
}

public static class BasculaPluPlan
{
    /// <summary>PLU máximo de las básculas PAN G1LCD.</summary>
    public const int NumPluMaximo = 99_999;
    /// <summary>Decimales del precio en el archivo (verificado en los ejemplos del proveedor).</summary>
    public const int DecimalesPrecio = 2;

    private const char Separador = '\t';
    private const string FinDeLinea = "\r\n";

    /// <summary>
    /// Lo que impide usar la configuración de código de barras tal como está: sin estos datos el POS
    /// no puede interpretar la etiqueta que produce la propia báscula.
    /// </summary>
    public static IReadOnlyList<(ProblemaConfig Codigo, string Mensaje)> RevisarConfiguracion(
        ConfigCodigo cfg, bool hayPesables, bool hayPiezas)
    {
        var problemas = new List<(ProblemaConfig, string)>();

        if (cfg.LongClave <= 0)
            problemas.Add((ProblemaConfig.LongClaveInvalida,
                "La longitud de clave del código de barras no está configurada. Sin ella no se puede saber " +
                "si la clave del artículo cabe en la etiqueta."));

        var pesoBascula = (cfg.PrefijoPesoBascula ?? string.Empty).Trim();
        var piezaBascula = (cfg.PrefijoPiezaBascula ?? string.Empty).Trim();

        if (hayPesables && !Declarado(pesoBascula, cfg.PrefijosPesoPos))
            problemas.Add((ProblemaConfig.PrefijoPesoNoDeclaradoEnPos,
                $"La báscula estampa el prefijo «{Mostrar(pesoBascula)}» en las etiquetas de PESO, pero el POS no lo " +
                "tiene declarado como prefijo de peso. Al escanearlas leería el campo equivocado."));

        if (hayPiezas && !Declarado(piezaBascula, cfg.PrefijosPiezaPos))
            problemas.Add((ProblemaConfig.PrefijoPiezaNoDeclaradoEnPos,
                $"La báscula estampa el prefijo «{Mostrar(piezaBascula)}» en las etiquetas por PIEZA, pero el POS no lo " +
                "tiene declarado como prefijo de piezas. Al escanearlas leería el campo equivocado."));

        // This check runs only when both kinds of article are present, because a shared prefix
        // matters only then. An empty prefix is excluded here since Declarado already reports it.
        if (hayPesables && hayPiezas && pesoBascula.Length > 0 &&
            string.Equals(pesoBascula, piezaBascula, StringComparison.Ordinal))
            problemas.Add((ProblemaConfig.PrefijosColisionan,
                $"Las etiquetas de peso y las de pieza salen con el MISMO prefijo «{Mostrar(pesoBascula)}». El POS " +
                "decodifica por prefijo: uno de los dos tipos se leería siempre mal."));

        return problemas;
    }

    /// <summary>
    /// Lo que falta capturar en el modelo de la báscula. El código de TIPO no está en el PDF del
    /// proveedor: sale de un archivo .bck exportado por su software o de probar un PLU de cada tipo.
    /// Sin él la báscula carga el producto con el campo vacío.
    /// </summary>
    public static IReadOnlyList<(ProblemaConfig Codigo, string Mensaje)> RevisarModelo(
        ModeloBascula modelo, bool hayPesables, bool hayPiezas)
    {
        var problemas = new List<(ProblemaConfig, string)>();

        bool faltaPeso = hayPesables && string.IsNullOrWhiteSpace(modelo.CodigoTipoPesable);
        bool faltaPieza = hayPiezas && string.IsNullOrWhiteSpace(modelo.CodigoTipoPieza);
        // Both missing codes are reported in a single entry whose wording depends on which ones
        // are absent.
        if (faltaPeso || faltaPieza)
            problemas.Add((ProblemaConfig.TipoSinCapturar,
                "El modelo de la báscula no tiene capturado el código " +
                $"{(faltaPeso && faltaPieza ? "«por peso» y «por pieza»" :
                   faltaPeso ? "«por peso»" : "«por pieza»")} del campo TIPO. " +
                "Se lee de un archivo exportado por el software de la báscula, o probando un PLU de cada tipo. " +
                "Sin él las etiquetas saldrían con el tipo en blanco."));

        return problemas;
    }

    /// <summary>
    /// Declared prefixes are trimmed before comparing, so " 18" in the list matches "18". An empty
    /// prefix never counts as declared.
    /// </summary>
    private static bool Declarado(string prefijo, IReadOnlyList<string> declarados) =>
        prefijo.Length > 0 && declarados != null &&
        declarados.Any(p => string.Equals((p ?? string.Empty).Trim(), prefijo, StringComparison.Ordinal));

    private static string Mostrar(string s) => s.Length > 0 ? s : "(vacío)";

    /// <summary>Arma el plan de envío. Función pura: mismo universo de artículos, misma lista de PLUs.</summary>
    public static PlanEnvio Planear(IEnumerable<ArticuloBascula> articulos, ModeloBascula modelo, ConfigCodigo cfg)
    {
        var universo = (articulos ?? Enumerable.Empty<ArticuloBascula>()).ToList();

        // An empty list sets both flags to false. That suppresses every prefix and type check, and
        // PuedeEnviarse is false because there are no rows.
        bool hayPesables = universo.Any(a => a.EsPesable);
        bool hayPiezas = universo.Any(a => !a.EsPesable);

        var problemasCfg = new List<(ProblemaConfig, string)>();
        problemasCfg.AddRange(RevisarConfiguracion(cfg, hayPesables, hayPiezas));
        problemasCfg.AddRange(RevisarModelo(modelo, hayPesables, hayPiezas));

        var renglones = new List<RenglonBascula>();
        var descartes = new List<Descarte>();
        var avisos = new List<Aviso>();
        var plusUsados = new Dictionary<int, string>(); // NumPlu -> código (evita pisarse en la báscula)

        // La descripción se recorta al ancho que el modelo defina. Si el modelo no declara ancho,
        // no se trunca aquí.
        int largoDescripcion = modelo.LongDescripcion > 0 ? modelo.LongDescripcion : int.MaxValue;

        // Sorting by PLU and then by article id fixes which article claims a shared PLU first and
        // which ones fall past the capacity cut. The same input therefore always yields the same
        // file and the same fingerprint.
        var ordenados = universo.OrderBy(x => x.NumPlu).ThenBy(x => x.IdArticulo);

        foreach (var a in ordenados)
        {
            // --- descarte por contenido del artículo -----------------------------------------
            var codigo = (a.Codigo ?? string.Empty).Trim();
            var texto = (a.Texto ?? string.Empty).Trim();

            if (codigo.Length == 0)
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.CodigoVacio,
                    "El artículo no tiene código: la báscula no puede imprimir un código de barras sin él."));
                continue;
            }
            // char.IsDigit also accepts Unicode decimal digits from other scripts, such as
            // Arabic-Indic digits, not only 0 to 9.
            if (!codigo.All(char.IsDigit))
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.CodigoNoNumerico,
                    $"El código «{codigo}» no es numérico y no cabe en un EAN-13."));
                continue;
            }
            // A key length of zero or less skips this check. RevisarConfiguracion reports it
            // separately as LongClaveInvalida.
            if (cfg.LongClave > 0 && codigo.Length > cfg.LongClave)
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.CodigoNoCabeEnLaClave,
                    $"El código «{codigo}» tiene {codigo.Length} dígitos y en la etiqueta solo caben " +
                    $"{cfg.LongClave}. El POS no podría encontrarlo al escanear."));
                continue;
            }
            if (a.NumPlu <= 0 || a.NumPlu > NumPluMaximo)
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.PluFueraDeRango,
                    $"El número de PLU {a.NumPlu} está fuera del rango 1–{NumPluMaximo}."));
                continue;
            }
            // Only articles that pass every check reach this map, so a discarded article never
            // blocks its PLU. Whichever valid article comes first in the sort order keeps the PLU.
            if (plusUsados.TryGetValue(a.NumPlu, out var dueno))
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.PluDuplicado,
                    $"El PLU {a.NumPlu} ya lo tiene «{dueno}». En la báscula el segundo pisaría al primero."));
                continue;
            }
            if (texto.Length == 0)
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.DescripcionVacia,
                    "El artículo no tiene texto: la etiqueta saldría en blanco y el cliente no puede " +
                    "reclamar lo que no dice nada."));
                continue;
            }
            if (a.PrecioNeto <= 0m)
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.PrecioNoPositivo,
                    $"El precio de «{texto}» es {a.PrecioNeto:F2}: la báscula regalaría el producto."));
                continue;
            }
            // A maximum price of zero or less on the model means there is no upper limit.
            if (modelo.PrecioMaximo > 0m && a.PrecioNeto > modelo.PrecioMaximo)
            {
                descartes.Add(new Descarte(a.IdArticulo, codigo, MotivoDescarte.PrecioExcedeMaximo,
                    $"El precio {a.PrecioNeto:F2} de «{texto}» excede el máximo de la báscula ({modelo.PrecioMaximo:F2}). " +
                    "Recortarlo cobraría de menos sin que nadie lo note."));
                continue;
            }

            // --- sanear campos que llevan tabulador o salto de línea -------------------------
            string cleanDesc = Sanear(texto, out bool satDesc);
            if (satDesc)
                avisos.Add(new Aviso(a.IdArticulo, TipoAviso.DescripcionSaneada,
                    $"«{texto}» traía un tabulador o salto de línea; se sustituyó por espacio. Sin eso, " +
                    "el archivo se desalinea y el precio aterriza en la columna del tipo."));

            if (cleanDesc.Length > largoDescripcion)
            {
                avisos.Add(new Aviso(a.IdArticulo, TipoAviso.DescripcionTruncada,
                    $"«{cleanDesc}» ({cleanDesc.Length} caracteres) se recortó a {largoDescripcion}. " +
                    "La etiqueta es lo que lee el cliente."));
                // Trimming after the cut drops a trailing space left at the boundary, so the final
                // length can be below the limit. The truncation notice quotes the full cleaned
                // text, not the trimmed result.
                cleanDesc = cleanDesc[..largoDescripcion].TrimEnd();
            }

            // AwayFromZero is chosen explicitly because decimal.Round defaults to banker's
            // rounding. For example, 12.345 becomes 12.35 rather than 12.34, and 12.3449 becomes
            // 12.34.
            var precio = decimal.Round(a.PrecioNeto, DecimalesPrecio, MidpointRounding.AwayFromZero);
            // The comparison uses decimal equality, so 12.50 and 12.5 compare equal and do not
            // raise a notice.
            if (precio != a.PrecioNeto)
                avisos.Add(new Aviso(a.IdArticulo, TipoAviso.PrecioRedondeado,
                    $"El precio de «{cleanDesc}» ({a.PrecioNeto}) se redondeó a {precio:F2} para caber en la " +
                    "báscula. La etiqueta y la caja diferirán en esa fracción."));

            // The PLU is registered only once the row is committed. The stored value is the
            // cleaned description, which is what the duplicate message quotes.
            plusUsados[a.NumPlu] = cleanDesc;

            renglones.Add(new RenglonBascula(
                a.IdArticulo,
                codigo,
                cleanDesc,
                precio.ToString("F" + DecimalesPrecio, CultureInfo.InvariantCulture),
                a.EsPesable ? modelo.CodigoTipoPesable : modelo.CodigoTipoPieza,
                a.NumPlu.ToString(CultureInfo.InvariantCulture),
                Sanear(a.Depto ?? string.Empty, out _),
                Sanear(a.Grupo ?? string.Empty, out _),
                Sanear(a.Impuesto ?? string.Empty, out _),
                Sanear(a.Caducidad ?? string.Empty, out _)));
        }

        // --- tope de PLUs del modelo ----------------------------------------------------
        bool excedido = modelo.CapacidadPlus > 0 && renglones.Count > modelo.CapacidadPlus;
        if (excedido)
        {
            foreach (var r in renglones.Skip(modelo.CapacidadPlus))
                descartes.Add(new Descarte(r.IdArticulo, r.Codigo, MotivoDescarte.NoCupo,
                    $"«{r.Descripcion}» no cabe: a esta báscula le caben {modelo.CapacidadPlus} PLUs y le tocan {renglones.Count}."));
            // The capacity cut runs after every content check, so only articles that would
            // otherwise be sent lose their place. With capacity 300 and 320 valid rows, rows 301
            // to 320 in PLU order become NoCupo discards.
            renglones = renglones.Take(modelo.CapacidadPlus).ToList();
        }

        return new PlanEnvio
        {
            Renglones = renglones,
            Descartes = descartes,
            Avisos = avisos,
            ProblemasConfig = problemasCfg,
            Excedido = excedido,
            Capacidad = modelo.CapacidadPlus
        };
    }

    /// <summary>
    /// Quita los caracteres que partirían la fila en columnas. Devuelve el texto limpio y marca si hubo cambio.
    /// </summary>
    public static string Sanear(string texto, out bool cambio)
    {
        var s = texto ?? string.Empty;
        // The cheap scan comes first so the common case skips building a new string. Either way
        // the result is trimmed, and trimming by itself does not set the flag.
        cambio = s.Any(c => c == Separador || c == '\r' || c == '\n');
        if (!cambio) return s.Trim();

        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            sb.Append(c is '\t' or '\r' or '\n' ? ' ' : c);
        return sb.ToString().Trim();
    }

    /// <summary>El archivo tal cual lo recibe la báscula: 9 campos separados por tabulador, CRLF al final.</summary>
    public static string EscribirTxt(PlanEnvio plan)
    {
        // A null plan produces an empty file. That still has a fingerprint and differs from the
        // last real send.
        if (plan == null) return string.Empty;

        var sb = new StringBuilder();
        foreach (var r in plan.Renglones)
        {
            sb.Append(r.Codigo).Append(Separador)
              .Append(r.Descripcion).Append(Separador)
              .Append(r.Precio).Append(Separador)
              .Append(r.Tipo).Append(Separador)
              .Append(r.NumPlu).Append(Separador)
              .Append(r.Depto).Append(Separador)
              .Append(r.Grupo).Append(Separador)
              .Append(r.Impuesto).Append(Separador)
              .Append(r.Caducidad).Append(FinDeLinea);
        }
        // Every row ends in CRLF, including the last one, and an empty plan gives an empty string.
        return sb.ToString();
    }

    /// <summary>Sello del contenido ya con los datos por PLU: es el primer filtro para no reescribir lo mismo.</summary>
    public static string Sello(string contenido) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(contenido ?? string.Empty)));

    /// <summary>
    /// Si el envío hay que repetirlo. Mientras nunca se haya enviado exitosamente, siempre sí: la red
    /// pudo caer tras escribir el archivo. El sello solo funciona como filtro con un último envío real.
    /// </summary>
    public static bool TraeCambios(string selloDelPlan, string selloUltimoEnvio) =>
        string.IsNullOrWhiteSpace(selloUltimoEnvio) || !string.Equals(selloDelPlan, selloUltimoEnvio, StringComparison.OrdinalIgnoreCase);
}
