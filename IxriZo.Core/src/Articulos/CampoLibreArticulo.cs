using System.Globalization;

namespace IxriZo.Core.Articulos;

/// <summary>
/// Reglas de los campos libres de la ficha del artículo: el valor según el tipo del campo,
/// la definición del campo y su borrado.
/// </summary>
public static class CampoLibreArticulo
{
    /// <summary>El separador de opciones de una lista.</summary>
    public const char SeparadorOpciones = '|';

    /// <summary>
    /// Longest value accepted in Revisar, and also the longest option a list may define.
    /// </summary>
    public const int LargoMaximoValor = 200;
    public const int LargoMaximoNombre = 60;

    /// <summary>
    /// Fechas aceptadas en la captura: día/mes/año, que es como se escribe en la tienda.
    /// Lo que no siga uno de estos formatos NO se acepta.
    /// </summary>
    private static readonly string[] FormatosFecha =
    {
        "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "yyyy-M-d",
    };

    /// <summary>
    /// Inclusive range of years that LeerFecha accepts.
    /// </summary>
    public const int AnioMinimoFecha = 1900;
    public const int AnioMaximoFecha = 2199;

    /// <summary>
    /// Revisa el valor que se va a guardar en un campo de la ficha, según el tipo del campo.
    /// Si es válido, devuelve el valor YA DEJADO EN SU FORMA CANÓNICA — el número limpio, la
    /// fecha en ISO, la opción exacta — porque es esa la que se guarda, no la que se tecleó.
    /// Un valor vacío es válido solo si el campo NO es obligatorio.
    /// </summary>
    public static DictamenCampo Revisar(DefinicionCampoArticulo campo, string? valor)
    {
        if (campo == null)
            return new DictamenCampo(false, string.Empty, "No se recibió la definición del campo.");

        // Null and whitespace-only values are treated the same as empty, and the length limit and
        // type checks apply to the trimmed text.
        var v = (valor ?? string.Empty).Trim();

        if (v.Length == 0)
        {
            // An inactive field accepts an empty value even when it is marked required, because it
            // is no longer asked for on the product record.
            if (!campo.Obligatorio || !campo.Activo)
                return new DictamenCampo(true, string.Empty, string.Empty);

            return new DictamenCampo(
                false,
                string.Empty,
                $"«{campo.Nombre}» es obligatorio para este negocio: captúrelo antes de guardar.");
        }

        // Un valor más largo que la columna no se trunca en silencio — se rechaza.
        if (v.Length > LargoMaximoValor)
            return new DictamenCampo(
                false,
                string.Empty,
                $"«{campo.Nombre}» no puede pasar de {LargoMaximoValor} caracteres (se tecleó {v.Length}). " +
                "Lo que no cabe se recortaría al guardar, y un dato recortado se lee como uno válido.");

        switch (campo.Tipo)
        {
            case TipoCampoArticulo.Numero:
                // Invariant culture is tried first so "1234.50" keeps the dot as the decimal
                // point; only if that fails is the current culture tried, which lets "1234,50"
                // through where the comma is decimal. The stored form is always invariant, so
                // "1234,50" is stored as "1234.50".
                if (!decimal.TryParse(v, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var numero) &&
                    !decimal.TryParse(v, NumberStyles.Number, CultureInfo.CurrentCulture, out numero))
                    return new DictamenCampo(
                        false,
                        string.Empty,
                        $"«{campo.Nombre}» guarda un número y se tecleó «{v}». Un campo numérico con " +
                        "texto adentro no ordena, no filtra por rango y no suma.");

                return new DictamenCampo(
                    true,
                    numero.ToString(CultureInfo.InvariantCulture),
                    string.Empty);

            case TipoCampoArticulo.Fecha:
                if (!LeerFecha(v, out var fecha))
                    return new DictamenCampo(
                        false,
                        string.Empty,
                        $"«{campo.Nombre}» guarda una fecha y se tecleó «{v}». Escríbala como día/mes/año con el " +
                        "año completo, por ejemplo 15/03/2026.");

                // The stored date is always ISO yyyy-MM-dd regardless of the input format, so
                // "5/3/2026" is stored as "2026-03-05"; ParaMostrar converts it back to dd/MM/yyyy
                // only for display.
                return new DictamenCampo(true, fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), string.Empty);

            case TipoCampoArticulo.SiNo:
                if (EsSi(v))
                    return new DictamenCampo(true, "SI", string.Empty);
                if (EsNo(v))
                    return new DictamenCampo(true, "NO", string.Empty);

                return new DictamenCampo(
                    false,
                    string.Empty,
                    $"«{campo.Nombre}» solo admite Sí o No, y se tecleó «{v}».");

            case TipoCampoArticulo.Lista:
                var opciones = Opciones(campo).ToList();
                if (opciones.Count == 0)
                    return new DictamenCampo(
                        false,
                        string.Empty,
                        $"«{campo.Nombre}» es una lista y no tiene opciones capturadas. Captúrelas en el " +
                        "catálogo de campos adicionales.");

                // The comparison ignores case, so "rojo" matches the option "Rojo"; duplicates
                // differing only in case were already removed by Opciones, so at most one option
                // can match.
                var coincide = opciones.FirstOrDefault(
                    o => string.Equals(o, v, StringComparison.OrdinalIgnoreCase));

                if (coincide == null)
                    return new DictamenCampo(
                        false,
                        string.Empty,
                        $"«{v}» no es una de las opciones de «{campo.Nombre}» " +
                        $"({string.Join(", ", opciones)}).");

                // Se guarda la opción como está capturada en el catálogo, no como se tecleó.
                return new DictamenCampo(true, coincide, string.Empty);

            // Types without their own rule are stored as the trimmed text, with only the length
            // limit applied.
            default:
                return new DictamenCampo(true, v, string.Empty);
        }
    }

    /// <summary>
    /// Lee una fecha en los formatos que usa la tienda, con el año dentro del rango aceptado.
    /// </summary>
    public static bool LeerFecha(string? texto, out DateTime fecha)
    {
        fecha = default;
        // Parsing is exact against the listed formats, so "15/03/26" with a two-digit year is
        // rejected; "yyyy-M-d" is what lets a stored ISO value be read back.
        if (!DateTime.TryParseExact(
                (texto ?? string.Empty).Trim(),
                FormatosFecha,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var valor))
            return false;

        // Un año como «0001» o «9999» no se acepta.
        if (valor.Year < AnioMinimoFecha || valor.Year > AnioMaximoFecha)
            return false;

        // Time is discarded; the formats carry no time, so this only guarantees midnight.
        fecha = valor.Date;
        return true;
    }

    /// <summary>
    /// Las opciones de una lista: sin vacíos ni repetidas, recortadas, sin distinguir mayúsculas.
    /// </summary>
    public static IEnumerable<string> Opciones(DefinicionCampoArticulo? campo)
    {
        // Fields that are not lists always give an empty sequence, even if Opciones holds text.
        if (campo == null || campo.Tipo != TipoCampoArticulo.Lista)
            yield break;

        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null Opciones string gives no options. "A| a |B||" yields "A" and "B": blanks are
        // skipped and "a" repeats "A" ignoring case.
        foreach (var bruta in (campo.Opciones ?? string.Empty).Split(SeparadorOpciones))
        {
            var o = bruta.Trim();
            if (o.Length == 0 || !vistas.Add(o))
                continue;

            yield return o;
        }
    }

    /// <summary>
    /// El texto tal como se va a mostrar, según el tipo: la fecha de vuelta a día/mes/año y el
    /// Sí/No legible. Lo que está guardado NO se cambia — esto solo cambia cómo se ve.
    /// </summary>
    public static string ParaMostrar(DefinicionCampoArticulo? campo, string? guardado)
    {
        var texto = (guardado ?? string.Empty).Trim();
        if (texto.Length == 0 || campo == null)
            return texto;

        // Only a value already in ISO form is reformatted; anything else is shown exactly as
        // stored.
        if (campo.Tipo == TipoCampoArticulo.Fecha &&
            DateTime.TryParseExact(texto, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var f))
            return f.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        if (campo.Tipo == TipoCampoArticulo.SiNo)
            return EsSi(texto) ? "Sí" : EsNo(texto) ? "No" : texto;

        return texto;
    }

    /// <summary>Revisa la DEFINICIÓN del campo (nombre + tipo + opciones), sin su valor.</summary>
    public static DictamenCampo RevisarDefinicion(DefinicionCampoArticulo? campo)
    {
        if (campo == null)
            return new DictamenCampo(false, string.Empty, "No se recibió el campo.");

        var nombre = (campo.Nombre ?? string.Empty).Trim();
        if (nombre.Length == 0)
            return new DictamenCampo(
                false,
                string.Empty,
                "El campo necesita un nombre: es lo que va a aparecer en la ficha del artículo.");

        if (nombre.Length > LargoMaximoNombre)
            return new DictamenCampo(
                false,
                string.Empty,
                $"El nombre no puede pasar de {LargoMaximoNombre} caracteres.");

        // Opciones is evaluated again for each check because it is a lazy iterator; the result is
        // the same both times.
        if (campo.Tipo == TipoCampoArticulo.Lista && !Opciones(campo).Any())
            return new DictamenCampo(
                false,
                string.Empty,
                "Una lista sin opciones no se puede capturar: agregue al menos una, separadas " +
                $"por «{SeparadorOpciones}».");

        // An option longer than the value limit could never be stored by Revisar, so it is
        // rejected here.
        if (campo.Tipo == TipoCampoArticulo.Lista &&
            Opciones(campo).Any(o => o.Length > LargoMaximoValor))
            return new DictamenCampo(
                false,
                string.Empty,
                $"Una de las opciones pasa de {LargoMaximoValor} caracteres.");

        // When the definition is valid, the trimmed name is returned as the canonical value.
        return new DictamenCampo(true, nombre, string.Empty);
    }

    /// <summary>
    /// Un campo en uso no se borra: se desactiva, y lo capturado se conserva.
    /// </summary>
    public static DictamenCampo RevisarBorrado(DefinicionCampoArticulo? campo, int articulosQueLoUsan)
    {
        if (campo == null)
            return new DictamenCampo(false, string.Empty, "No se recibió el campo.");

        // A count of zero or less allows deletion; only a positive count blocks it.
        if (articulosQueLoUsan > 0)
            return new DictamenCampo(
                false,
                string.Empty,
                $"«{campo.Nombre}» ya está capturado en {articulosQueLoUsan} " +
                $"{(articulosQueLoUsan == 1 ? "artículo" : "artículos")}. " +
                "Borrarlo se llevaría ese dato y los reportes que lo usan cambiarían solos: " +
                "DESACTÍVELO en vez de borrarlo — deja de pedirse en la ficha y lo capturado se conserva.");

        return new DictamenCampo(true, string.Empty, string.Empty);
    }

    /// <summary>
    /// "1" and "0" are compared exactly, and the words ignoring case; "Sí" with an accent and "SI"
    /// without are both accepted as yes.
    /// </summary>
    private static bool EsSi(string v) =>
        v.Equals("SI", StringComparison.OrdinalIgnoreCase) ||
        v.Equals("SÍ", StringComparison.OrdinalIgnoreCase) ||
        v.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
        v == "1";

    private static bool EsNo(string v) =>
        v.Equals("NO", StringComparison.OrdinalIgnoreCase) ||
        v.Equals("FALSE", StringComparison.OrdinalIgnoreCase) ||
        v == "0";
}

/// <summary>
/// Un catálogo extendible de datos de artículo.
/// </summary>
public sealed record CatalogoExt(
    /// <summary>Identificador del catálogo.</summary>
    int Id,
    /// <summary>Clave visible.</summary>
    string Clave,
    /// <summary>Descripción visible al usuario.</summary>
    string Descripcion,
    /// <summary>Padre del catálogo, si es un hijo anidado.</summary>
    int? IdPadre,
    /// <summary>Obligatoriedad.</summary>
    bool Obligatorio,
    /// <summary>Orden de despliegue.</summary>
    int Orden,
    /// <summary>Activo.</summary>
    bool Activo);

/// <summary>
/// Un valor del catálogo extendible con padre: la "lista que cambia según el padre".
/// </summary>
public sealed record ValorExt(
    /// <summary>Identificador del valor.</summary>
    int Id,
    /// <summary>Catálogo al que pertenece.</summary>
    int IdCatalogo,
    /// <summary>Clave visible.</summary>
    string Clave,
    /// <summary>Descripción visible al usuario.</summary>
    string Descripcion,
    /// <summary>Valor padre, si jerárquico (la "lista que cambia según el padre").</summary>
    int? IdValorPadre,
    /// <summary>Orden de despliegue.</summary>
    int Orden,
    /// <summary>Activo.</summary>
    bool Activo);

/// <summary>Dictamen de una regla de catálogo extendible.</summary>
/// <param name="Valido">Si la operación es legítima.</param>
/// <param name="Motivo">En español mexicano, para mostrarse al usuario; vacío si válido.</param>
public readonly record struct DictamenExt(
    bool Valido,
    string Motivo);
