using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace IxriZo.Core.Vistas;

/// <summary>
/// Acotado de claves de vistas al límite duro de 200 caracteres, y codificación de la
/// rejilla generalizada y de las vistas calificadas.
/// </summary>
/// <remarks>
/// Cuando la clave ya es lo bastante corta no cambia; solo cuando se excede, se recorta y se
/// le añade al final un resumen determinista (hash) de la clave completa, de forma que claves
/// largas que difieren solo al final no queden con una clave igual. Por determinismo la misma
/// clave original produce siempre la misma clave acotada.
/// </remarks>
public static class ClaveVista
{
    /// <summary>Límite duro de caracteres de la clave de una vista.</summary>
    public const int Maximo = 200;

    /// <summary>
    /// Caracteres de la clave original que se conservan al acotar; también es el largo máximo
    /// de una base (ver <see cref="BaseCorta(string)"/>).
    /// </summary>
    private const int Prefijo = 150;

    /// <summary>Techo de la base para que el identificador de la vista calificada de todas formas quepa.</summary>
    private const int TopeBase = Prefijo;

    /// <summary>
    /// Separador de la rejilla generalizada: las dos coordenadas van unidas en una sola clave
    /// (<c>filaEtiqueta|columnaEtiqueta</c>). Al acotar se recorta ANTES de la coordenada, así
    /// que el <c>|</c> nunca cae dentro de una base truncada.
    /// </summary>
    private const char SeparadorRejilla = '|';

    /// <summary>
    /// Marca de una vista calificada con identificador: va al final de la base, seguida del
    /// identificador en dígitos.
    /// </summary>
    private const string MarcaNombrada = "#v";

    /// <summary>
    /// Una clave acotada, lista para guardar.
    /// </summary>
    /// <param name="clave">La clave original tal como la produce la vista; puede ser nula.</param>
    /// <returns>La clave si cabe en <see cref="Maximo"/>; si no, sus primeros <see cref="Prefijo"/> caracteres, <c>~</c> y ocho caracteres hexadecimales del hash.</returns>
    public static string Acotar(string clave)
    {
        if (clave == null)
            clave = string.Empty;

        if (clave.Length <= Maximo)
            return clave;

        // The result is always 150 + 1 + 8 = 159 characters when the key goes over 200, well under
        // the limit. Keys of 151 to 200 characters pass through unchanged.
        return clave.Substring(0, Prefijo) + "~" + Hex8(clave);
    }

    /// <summary>
    /// La base acotada: si <paramref name="clave"/> no cabe en <see cref="Prefijo"/>, se recorta
    /// y se le añade <c>~</c> y el hash, quedando en exactamente <see cref="Prefijo"/> caracteres.
    /// </summary>
    /// <param name="clave">La clave original tal como la produce la vista; puede ser nula.</param>
    /// <returns>La base acotada a <see cref="TopeBase"/>.</returns>
    private static string BaseCorta(string clave)
    {
        if (clave == null)
            clave = string.Empty;

        if (clave.Length <= Prefijo)
            return clave;

        // 141 characters plus "~" plus 8 hex characters makes exactly 150, so a shortened base is
        // the same length as the largest base that is not shortened.
        return clave.Substring(0, Prefijo - 9) + "~" + Hex8(clave);
    }

    /// <summary>
    /// Los ocho caracteres hexadecimales, en minúsculas, de los primeros bytes del SHA-256 del
    /// texto: determinista (a diferencia de <c>GetHashCode</c>, que en .NET no es estable entre
    /// corridas).
    /// </summary>
    /// <param name="texto">El texto a resumir; nunca es nulo en estos usos.</param>
    /// <returns>Ocho caracteres hexadecimales minúsculos.</returns>
    private static string Hex8(string texto)
    {
        byte[] digesto = SHA256.HashData(Encoding.UTF8.GetBytes(texto));
        StringBuilder sb = new StringBuilder(capacity: 8);
        // Only the first 4 bytes of the digest are used, which gives 32 bits; different long keys
        // can still collide, just rarely.
        for (int i = 0; i < 4; i++)
        {
            sb.Append(digesto[i].ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>
    /// La parte de la izquierda de una clave de rejilla: quita lo que venga a la derecha del
    /// separador y acota la base, conservando la marca con su identificador si la hay.
    /// </summary>
    /// <param name="clave">La clave codificada, que puede traer la de control a la derecha del <c>|</c>; puede ser nula.</param>
    /// <returns>La parte de la izquierda, con la base ya acotada.</returns>
    private static string Izquierda(string clave)
    {
        if (clave == null)
            clave = string.Empty;

        int cortar = clave.IndexOf(SeparadorRejilla);
        if (cortar >= 0)
            clave = clave.Substring(0, cortar);

        // Con una marca ya aplicada se recorta solo la base y la marca se preserva al recoser.
        int marca = UltimaMarca(clave);
        if (marca >= 0)
            return BaseCorta(clave.Substring(0, marca)) + clave.Substring(marca);

        return BaseCorta(clave);
    }

    /// <summary>
    /// Codifica una rejilla generalizada: combina la coordenada de paso (la base) con la de
    /// control en una sola clave, y las acota para que el total no pase de
    /// <see cref="ClaveVista.Maximo"/>, conservando el separador.
    /// </summary>
    /// <param name="clave">La clave de la base; se acota con <see cref="Izquierda(string)"/>.</param>
    /// <param name="control">La etiqueta de la coordenada de control; se acota (con hash) solo si junto con el separador y la base sobrepasa el límite.</param>
    /// <returns>Base y control unidos hasta 200 caracteres con el separador en medio.</returns>
    public static string DeRejilla(string clave, string control)
    {
        string baseAcotada = Izquierda(clave);
        string controlAcotado = control ?? string.Empty;

        // The limit leaves room for the separator: with a 150-character base, the control can have
        // at most 49 characters.
        int tope = Maximo - baseAcotada.Length - 1;
        if (controlAcotado.Length > tope)
        {
            // When there is room, the control keeps tope-9 characters plus "~" plus 8 hex, so it
            // fills exactly the limit; otherwise only part of the hash fits, and with a limit of 0
            // it is empty.
            controlAcotado = tope > 9
                ? controlAcotado.Substring(0, tope - 9) + "~" + Hex8(controlAcotado)
                : Hex8(controlAcotado).Substring(0, Math.Max(0, tope));
        }

        return baseAcotada + SeparadorRejilla + controlAcotado;
    }

    /// <summary>
    /// Clave de una vista calificada por identificador: la base (sin control ni marca previa)
    /// acotada con <see cref="BaseCorta(string)"/>, seguida de la marca y el identificador, de
    /// modo que tampoco al acotar choque con otra de su misma familia.
    /// </summary>
    /// <param name="claveBase">La clave de la ruta base.</param>
    /// <param name="idVistaNombrada">El identificador de la vista calificada.</param>
    /// <returns>Base acotada, más la marca y el identificador.</returns>
    public static string DeNombrada(string claveBase, int idVistaNombrada)
    {
        // Any previous control or mark is removed first, so qualifying an already qualified key
        // replaces the id instead of stacking "#v" marks.
        return BaseCorta(BaseSinMarcas(claveBase)) + MarcaNombrada + idVistaNombrada.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// El prefijo con el que las subclaves de la vista se mantienen dentro de la del padre: la
    /// parte izquierda acotada de la propia clave más el separador de la rejilla.
    /// </summary>
    /// <remarks>
    /// Se acota con <see cref="Izquierda(string)"/>, así que las calificadas (ver
    /// <see cref="DeNombrada"/>) conservan su identificador en el prefijo y una instancia se
    /// separa de otra aunque compartan base.
    /// </remarks>
    public static string PrefijoSubclaves(string clave)
    {
        return Izquierda(clave) + SeparadorRejilla;
    }

    /// <summary>
    /// Quita el control y la marca con su identificador, dejando el acotado
    /// <see cref="BaseCorta(string)"/> de la ruta que queda.
    /// </summary>
    /// <param name="clave">La clave de la ruta base, posiblemente ya calificada y ya acotada a <see cref="Maximo"/>.</param>
    /// <returns>La ruta sin marca ni identificador.</returns>
    public static string BaseDe(string clave)
    {
        return BaseCorta(BaseSinMarcas(clave));
    }

    /// <summary>Quita el control (a la derecha del separador) y la marca con su identificador.</summary>
    /// <param name="clave">La clave codificada, posiblemente calificada; puede ser nula.</param>
    /// <returns>La ruta sin marca ni identificador, todavía sin acotar (la acota quien la llame).</returns>
    private static string BaseSinMarcas(string clave)
    {
        if (clave == null)
            clave = string.Empty;

        int cortar = clave.IndexOf(SeparadorRejilla);
        if (cortar >= 0)
            clave = clave.Substring(0, cortar);

        int marca = UltimaMarca(clave);
        if (marca >= 0)
            clave = clave.Substring(0, marca);

        return clave;
    }

    /// <summary>
    /// Revisa si una clave codificada es calificada por identificador y regresa el
    /// identificador si lo es.
    /// </summary>
    /// <param name="clave">La clave codificada; puede ser nula o no calificada.</param>
    /// <param name="id">Aquí se regresa el identificador si la clave es calificada.</param>
    /// <returns>true si trae marca con un identificador positivo.</returns>
    public static bool EsNombrada(string clave, out int id)
    {
        id = 0;
        if (clave == null)
            clave = string.Empty;

        // Se mira la parte de la izquierda, como aterriza la marca.
        int cortar = clave.IndexOf(SeparadorRejilla);
        if (cortar >= 0)
            clave = clave.Substring(0, cortar);

        int marca = UltimaMarca(clave);
        // NumberStyles.None rejects signs and spaces; an id that overflows int or is zero gives
        // false, even though UltimaMarca did find a mark.
        return marca >= 0
            && int.TryParse(clave.Substring(marca + MarcaNombrada.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out id)
            && id > 0;
    }

    /// <summary>
    /// La posición de la última marca de la clave, solo si después de ella vienen únicamente
    /// dígitos (al menos uno); <c>-1</c> si no hay una así.
    /// </summary>
    private static int UltimaMarca(string clave)
    {
        int donde = clave.LastIndexOf(MarcaNombrada, StringComparison.Ordinal);
        // A mark at the very end with no digits after it does not count, so "abc#v" has no mark.
        if (donde < 0 || donde + MarcaNombrada.Length >= clave.Length)
            return -1;

        for (int i = donde + MarcaNombrada.Length; i < clave.Length; i++)
        {
            // Only ASCII digits count, so any character after "#v" other than a digit makes the
            // key unqualified, and the mark stays part of the base.
            if (clave[i] < '0' || clave[i] > '9')
                return -1;
        }

        return donde;
    }
}
