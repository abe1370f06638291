using System.Text;

namespace IxriZo.Core.Compras;

/// <summary>
/// Número de referencia (factura o nota del proveedor) de una compra.
/// Todas las funciones aceptan <c>null</c> y recortan los espacios de los extremos antes de
/// decidir.
/// </summary>
public static class ReferenciaCompra
{
    /// <summary>
    /// Public limit on the captured reference length; nothing in this class checks or cuts a text
    /// against it.
    /// </summary>
    public const int LargoMaximo = 120;

    /// <summary>
    /// Valores que no identifican a ningún documento del proveedor: ausencia, una letra
    /// tecleada al correr o un patrón obvio.
    /// </summary>
    private static readonly string[] Rellenos =
    [
        "SN", "SIN", "SINNUMERO", "SINFACTURA", "SINDATO", "NA", "ND", "NINGUNO", "NINGUNA", "NO", "NADA",
        "X", "XX", "XXX", "XXXX", "AAA", "ASD", "ASDF", "0", "00", "000", "1", "11", "111", "123", "1234",
        "TEST", "PRUEBA", "VARIOS", "OTRO", "OTROS"
    ];

    /// <summary>Califica el texto capturado como referencia.</summary>
    /// <param name="referencia">Texto capturado; acepta <c>null</c> y espacios en los extremos.</param>
    /// <returns>Clasificación del texto tras recortar sus espacios extremos: <see cref="CalidadReferencia.Vacia"/>, <see cref="CalidadReferencia.Relleno"/> o <see cref="CalidadReferencia.Buena"/>.</returns>
    public static CalidadReferencia Calificar(string? referencia)
    {
        // Null and surrounding spaces are treated as absent, so "  " is Vacia, not Relleno.
        var r = (referencia ?? "").Trim();
        if (r.Length == 0)
            return CalidadReferencia.Vacia;

        // Filler values are matched after uppercasing and dropping every non letter or digit, so
        // "s/n", "S.N." and "sn" all become "SN".
        var n = Normalizar(r);
        // One character or none after normalizing is filler: a text of only punctuation such as
        // "---" normalizes to empty and lands here, not in Vacia.
        if (n.Length <= 1)
            return CalidadReferencia.Relleno;

        foreach (var relleno in Rellenos)
            if (n == relleno)
                return CalidadReferencia.Relleno;

        // Any differing character makes it good; a run of one repeated character such as "7777" or
        // "ZZZZ" falls through to Relleno.
        for (var i = 1; i < n.Length; i++)
            if (n[i] != n[0])
                return CalidadReferencia.Buena;

        return CalidadReferencia.Relleno;
    }

    /// <summary>Dictamen redactado sobre la referencia capturada, listo para mostrar al usuario.</summary>
    /// <param name="referencia">Texto capturado; acepta <c>null</c> y espacios en los extremos.</param>
    /// <returns>
    /// Un <see cref="DictamenReferencia"/> con su motivo redactado, tanto cuando
    /// <see cref="DictamenReferencia.Acepta"/> es <c>true</c> como cuando no.
    /// </returns>
    public static DictamenReferencia Revisar(string? referencia)
    {
        // Same order of checks as Calificar so both always give the same quality; this one only
        // adds the message for each case.
        var r = (referencia ?? "").Trim();
        if (r.Length == 0)
            return new DictamenReferencia(CalidadReferencia.Vacia,
                "Falta el número de factura del proveedor. Sin él la compra no se puede cruzar " +
                "contra su papel ni contra su estado de cuenta.");

        var n = Normalizar(r);
        // Separated from the one-character case only to give a different message; both are
        // Relleno.
        if (n.Length == 0)
            return new DictamenReferencia(CalidadReferencia.Relleno,
                $"«{r}» no es un número de factura: no tiene ni una letra ni un dígito.");

        if (n.Length == 1)
            return new DictamenReferencia(CalidadReferencia.Relleno,
                $"«{r}» es demasiado corto para ser un número de factura.");

        foreach (var relleno in Rellenos)
            if (n == relleno)
                return new DictamenReferencia(CalidadReferencia.Relleno,
                    $"«{r}» no identifica la factura. Si de verdad no trae número, apague la " +
                    "exigencia en la configuración en vez de teclear un relleno: un campo lleno de " +
                    "rellenos hace que el aviso de factura repetida salte siempre y se deje de leer.");

        // Same-character test as in Calificar, written with an early break.
        var todosIguales = true;
        for (var i = 1; i < n.Length; i++)
            if (n[i] != n[0]) { todosIguales = false; break; }
        if (todosIguales)
            return new DictamenReferencia(CalidadReferencia.Relleno,
                $"«{r}» es el mismo carácter repetido: no identifica la factura.");

        return new DictamenReferencia(CalidadReferencia.Buena,
            "El número de factura queda registrado: con él se concilia contra el proveedor y se " +
            "detecta si esa factura ya estaba capturada.");
    }

    /// <summary>Valor a guardar en <c>Compras.Referencia</c>; un texto vacío o sólo de espacios se guarda como <c>NULL</c>, nunca como cadena vacía, para que el aviso de factura repetida no lo confunda con algo tecleado.</summary>
    /// <param name="referencia">Texto capturado; acepta <c>null</c> y espacios en los extremos.</param>
    /// <returns>El texto sin espacios extremos o <c>null</c> si queda vacío.</returns>
    public static string? ParaGuardar(string? referencia)
    {
        // Only the ends are trimmed; inner spaces and case are stored as typed, unlike the
        // normalized form used for classifying.
        var r = (referencia ?? "").Trim();
        return r.Length == 0 ? null : r;
    }

    /// <summary>Referencia del proveedor que conviene mostrar junto al folio de la compra.</summary>
    /// <param name="folioCompra">Folio interno de la compra; acepta <c>null</c> y espacios en los extremos.</param>
    /// <param name="referencia">Referencia almacenada; acepta <c>null</c> y espacios en los extremos.</param>
    /// <returns>Lo que conviene mostrar junto al folio: vacío si no trae factura registrada o si lo registrado es el propio folio (nada nuevo que informar); la referencia en cualquier otro caso.</returns>
    public static string DeLaCompra(string? folioCompra, string? referencia)
    {
        // A reference equal to the purchase folio, ignoring case, carries no supplier number, so
        // nothing is shown beside the folio.
        var r = (referencia ?? "").Trim();
        if (r.Length == 0)
            return string.Empty;

        var folio = (folioCompra ?? "").Trim();
        return folio.Length > 0 && string.Equals(r, folio, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : r;
    }

    /// <summary>Expresión SQL que lee el número propio del proveedor de <c>Compras</c>, dejándolo en <c>NULL</c> tanto cuando no trae número como cuando lleva el mismo valor que <c>Folio</c>.</summary>
    /// <param name="alias">Alias de <c>Compras</c> en la consulta (<c>c</c>, <c>c0</c>, etc.).</param>
    /// <returns>Expresión SQL comparable con <c>=</c>.</returns>
    /// <exception cref="ArgumentException">El alias no es un identificador válido.</exception>
    public static string ExpresionSql(string alias)
    {
        // The alias is concatenated into SQL text, so it must pass the identifier check; a null
        // alias becomes empty and is rejected.
        var a = (alias ?? "").Trim();
        if (!EsIdentificador(a))
            throw new ArgumentException("El alias de la tabla de compras tiene que ser un identificador.", nameof(alias));

        // Inner NULLIF turns blank to NULL, outer NULLIF turns a reference equal to the trimmed
        // folio to NULL, matching what DeLaCompra hides.
        return "NULLIF(NULLIF(LTRIM(RTRIM(" + a + ".Referencia)), N''), LTRIM(RTRIM(" + a + ".Folio)))";
    }

    /// <summary>Identificador con el que se muestra al usuario lo que SAT envió en el CFDI, para que coincida con el de <c>Compras.Referencia</c> y se pueda cruzar contra el papel del proveedor.</summary>
    /// <param name="serie">Serie del comprobante; acepta <c>null</c> y espacios en los extremos.</param>
    /// <param name="folio">Folio del comprobante; acepta <c>null</c> y espacios en los extremos.</param>
    /// <param name="uuid">Timbre fiscal del comprobante; acepta <c>null</c> y espacios en los extremos.</param>
    /// <returns><c>"SERIE-FOLIO"</c> cuando el CFDI traía folio, <c>"CFDI uuid"</c> cuando no; vacío si no trae ni folio ni timbre.</returns>
    public static string DelCfdi(string? serie, string? folio, string? uuid)
    {
        // Folio wins over the stamp: with series "A" and folio "123" the result is "A-123"; a
        // series with no folio is ignored.
        var s = (serie ?? "").Trim();
        var f = (folio ?? "").Trim();
        if (f.Length > 0)
            return s.Length > 0 ? s + "-" + f : f;

        var u = (uuid ?? "").Trim();
        return u.Length > 0 ? "CFDI " + u : string.Empty;
    }

    /// <summary>
    /// ASCII only: first character a letter or underscore, then letters, digits or underscores;
    /// accented letters are rejected.
    /// </summary>
    private static bool EsIdentificador(string s)
    {
        static bool Letra(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_';
        if (s.Length == 0 || !Letra(s[0])) return false;
        foreach (var c in s)
            if (!Letra(c) && c is not (>= '0' and <= '9')) return false;
        return true;
    }

    /// <summary>
    /// Uppercase with the invariant culture so the result does not depend on the machine culture;
    /// char.IsLetterOrDigit keeps Unicode letters and digits.
    /// </summary>
    private static string Normalizar(string s)
    {
        var sb = new StringBuilder(s.Length);
        var mayus = s.ToUpperInvariant();
        foreach (var c in mayus)
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }
}
