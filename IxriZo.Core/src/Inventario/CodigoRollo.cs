using System;
using System.Linq;

namespace IxriZo.Core.Inventario;

/// <summary>Una etiqueta de rollo leída: el artículo y la pieza.</summary>
public readonly struct CodigoRolloLeido
{
    /// <summary>Si el código escaneado era una etiqueta de rollo NUESTRA.</summary>
    public bool EsRollo { get; }
    /// <summary>Clave del artículo según la etiqueta (para confrontarla con el artículo del renglón).</summary>
    public string ClaveArticulo { get; }
    public int IdLote { get; }
    /// <summary>Por qué NO se trató como rollo, o por qué la etiqueta es ilegible. Vacío si sí se leyó.</summary>
    public string Motivo { get; }

    public CodigoRolloLeido(bool esRollo, string claveArticulo, int idLote, string motivo = "")
    { EsRollo = esRollo; ClaveArticulo = claveArticulo ?? string.Empty; IdLote = idLote; Motivo = motivo ?? string.Empty; }

    public static CodigoRolloLeido No(string motivo = "") => new(false, string.Empty, 0, motivo);
}

/// <summary>
/// Código de barras de un rollo. La forma principal es Code128:
/// "RLL{clave}*{id-lote}". Como respaldo se leen y arman EAN-13 de la forma
/// prefijo + 5 dígitos de clave + 5 dígitos de lote + dígito verificador.
/// </summary>
public static class CodigoRollo
{
    /// <summary>Prefijo que marca que el código es de un rollo.</summary>
    public const string PrefijoCode128 = "RLL";

    /// <summary>Separador entre la clave del artículo y el id del lote.</summary>
    public const char Separador = '*';

    // EAN-13 como respaldo para etiquetas ya impresas.
    public const string PrefijoEan13 = "27";
    public const int DigitosClaveEan13 = 5;
    public const int DigitosRolloEan13 = 5;

    /// <summary>Máximo del campo del id-lote de 5 dígitos.</summary>
    public const int MaxIdLoteEan13 = 99999;


    /// <summary>Prefijo + clave del artículo + separador + id-lote, para Code128.</summary>
    /// <param name="claveArticulo">Clave del artículo; si trae el separador, se cambia por guion.</param>
    /// <param name="idLote">Id del lote; no positivo da cadena vacía.</param>
    /// <param name="prefijo">Prefijo; vacío o <c>null</c> usa <see cref="PrefijoCode128"/>.</param>
    public static string FormatearCode128(string claveArticulo, int idLote, string prefijo = null)
    {
        string clave = (claveArticulo ?? string.Empty).Trim();
        // A non-positive lot id gives an empty string even when the key is valid.
        if (idLote <= 0) return string.Empty;
        string p = string.IsNullOrWhiteSpace(prefijo) ? PrefijoCode128 : prefijo.Trim();
        // El separador no puede quedar dentro de la clave.
        clave = clave.Replace(Separador, '-');
        return $"{p}{clave}{Separador}{idLote.ToString()}";
    }

    /// <summary>Código EAN-13: prefijo + últimos 5 dígitos de la clave + id-lote a 5
    /// dígitos + dígito verificador. Cadena vacía si no se puede armar.</summary>
    public static string FormatearEan13(string claveArticulo, int idLote, string prefijo = null)
    {
        // The lot must fit in five digits; 100000 or more cannot be encoded and gives an empty
        // string.
        if (idLote <= 0 || idLote > MaxIdLoteEan13) return string.Empty;

        string p = string.IsNullOrWhiteSpace(prefijo) ? PrefijoEan13 : prefijo.Trim();
        if (p.Length == 0 || !p.All(char.IsDigit)) return string.Empty;

        // Only the key's digits are used; a key with no digits cannot be encoded.
        string digitos = new((claveArticulo ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digitos.Length == 0) return string.Empty;
        // Keeps the last five digits or pads with zeros: key "ART1234567" becomes "34567", "42"
        // becomes "00042".
        string clave5 = digitos.Length <= 5 ? digitos.PadLeft(5, '0') : digitos.Substring(digitos.Length - 5);

        string cuerpo = p + clave5 + idLote.ToString().PadLeft(5, '0');
        // A prefix longer than two digits makes the body longer than 12 and the code is not built.
        if (cuerpo.Length != 12) return string.Empty;
        return cuerpo + DigitoVerificadorEan13(cuerpo);
    }

    /// <summary>Interpreta una etiqueta leída con el scanner. Acepta las DOS formas:
    /// Code128 y EAN-13.</summary>
    public static CodigoRolloLeido Leer(string codigo, string prefijoEan13 = null, string prefijoCode128 = null)
    {
        string c = (codigo ?? string.Empty).Trim();
        if (c.Length == 0) return CodigoRolloLeido.No();

        // 1) La forma Code128: "{prefijo}{clave}{sep}{id-lote}".
        string p = string.IsNullOrWhiteSpace(prefijoCode128) ? PrefijoCode128 : prefijoCode128.Trim();
        // Code128 is tried first; a code starting with the prefix is never read as EAN-13, even
        // when its own parse fails.
        if (p.Length > 0 && c.StartsWith(p, StringComparison.OrdinalIgnoreCase))
        {
            string dentro = c.Substring(p.Length);
            // El id del lote va después del ÚLTIMO separador.
            int sep = dentro.LastIndexOf(Separador);
            if (sep < 0) return CodigoRolloLeido.No("La etiqueta parece de rollo pero no trae el número de pieza. Vuelva a imprimirla o elija el rollo a mano.");
            string clave = dentro.Substring(0, sep).Trim();
            string suf = dentro.Substring(sep + 1).Trim();
            if (!int.TryParse(suf, out int idRollo) || idRollo <= 0) return CodigoRolloLeido.No($"La etiqueta trae un número de pieza ilegible (\"{suf}\").");
            return new CodigoRolloLeido(true, clave, idRollo);
        }

        // 2) Respaldo: un EAN-13 (12 dígitos + verificador). Se confronta con el
        //    prefijo y el DV.
        string prefijo = string.IsNullOrWhiteSpace(prefijoEan13) ? PrefijoEan13 : prefijoEan13.Trim();
        if (prefijo.Length == 0 || !c.All(char.IsDigit)) return CodigoRolloLeido.No();
        // The code must have 13 digits and the given prefix must fit that length; the check digit
        // below uses the first 12 characters.
        if (c.Length != 13 || c.Length != prefijo.Length + DigitosClaveEan13 + DigitosRolloEan13 + 1) return CodigoRolloLeido.No();
        if (!c.StartsWith(prefijo, StringComparison.Ordinal)) return CodigoRolloLeido.No();
        // Rejects a digit string of the right shape whose check digit does not match, with a
        // message asking for a rescan.
        if (DigitoVerificadorEan13(c.Substring(0, 12)) != c[12]) return CodigoRolloLeido.No("La etiqueta del rollo se leyó mal (dígito verificador incorrecto). Vuelva a escanearla.");

        string clave5 = c.Substring(prefijo.Length, DigitosClaveEan13);
        if (!int.TryParse(c.Substring(prefijo.Length + DigitosClaveEan13, DigitosRolloEan13), out int lote) || lote <= 0)
            return CodigoRolloLeido.No("La etiqueta no trae un número de pieza válido.");
        // Leading zeros are stripped because the EAN-13 pads the key; "00042" is read as key "42".
        return new CodigoRolloLeido(true, clave5.TrimStart('0'), lote);
    }

    /// <summary>Confrontación de la clave de la etiqueta del rollo contra el artículo del
    /// renglón. Desde un código EAN-13 solo pasan 5 dígitos del artículo, así que si no
    /// coinciden tal cual se comparan los dígitos menos significativos (hasta 5) para no
    /// rechazar un rollo bueno.</summary>
    public static bool ClaveCoincide(string claveImpresa, string claveReal)
    {
        string a = (claveImpresa ?? string.Empty).Trim();
        string b = (claveReal ?? string.Empty).Trim();
        // An empty key on either side counts as a match, so the comparison never rejects for lack
        // of data.
        if (a.Length == 0 || b.Length == 0) return true;
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;

        // Comparación laxa por los 5 dígitos menos significativos (caso del EAN-13).
        string da = new(a.Where(char.IsDigit).ToArray()); da = da.TrimStart('0');
        string db = new(b.Where(char.IsDigit).ToArray()); db = db.TrimStart('0');
        // If either key has no digits the loose comparison cannot decide and accepts.
        if (da.Length == 0 || db.Length == 0) return true;   // clave alfanumérica, no se decide
        // Compares the last five digits, zero-padded: "34567" matches "1234567" because both end in
        // "34567".
        int n = 5;
        da = da.PadLeft(n, '0'); db = db.PadLeft(n, '0');
        return da.Substring(da.Length - n) == db.Substring(db.Length - n);
    }

    /// <summary>dígito verificador EAN-13 (Módulo 10): suma ponderada del PRIMER dígito al
    /// 12 con pesos 1,3,1,3…, el verificador lleva (10 − suma mod 10) mod 10.</summary>
    public static char DigitoVerificadorEan13(string cuerpo12)
    {
        // Invalid input returns '0' instead of throwing, so callers must validate the body
        // themselves.
        if (string.IsNullOrEmpty(cuerpo12) || cuerpo12.Length != 12 || !cuerpo12.All(char.IsDigit)) return '0';
        int suma = 0;
        // Even positions weigh 1 and odd positions weigh 3. Example: "400638133393" sums to 89,
        // giving check digit 1.
        for (int i = 0; i < 12; i++) suma += (cuerpo12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        int dv = (10 - (suma % 10)) % 10;
        return (char)('0' + dv);
    }
}
