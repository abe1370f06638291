using System.Globalization;
using System.Text;

namespace IxriZo.Core.Bancario;

/// <summary>
/// Constructor de layout configurable.
///
/// Genera un archivo de dispersión bancaria conforme a un layout
/// configurable: longitud, relleno, alineación, tipo de dato, formato de
/// fecha, implícito de decimales, delimitador y salto de línea.
/// </summary>
public static class DispersionLayoutBuilder
{
    // ── Tipos públicos ──────────────────────────────────────────────────

    public enum TipoDato { Texto, Numero, Fecha }
    /// <summary>
    /// Izquierda pads on the right and truncates from the end; Derecha pads on the left and keeps
    /// the last characters.
    /// </summary>
    public enum Alineacion { Izquierda, Derecha }

    public sealed class CampoLayout
    {
        /// <summary>Clave del campo en el diccionario de datos. Nulo si es valor fijo.</summary>
        public string? NombreCampo { get; set; }

        public TipoDato Tipo { get; set; } = TipoDato.Texto;

        /// <summary>Ancho en caracteres. Si se llena, el valor se recorta o se rellena a este ancho.</summary>
        public int? Ancho { get; set; }

        public Alineacion Alineacion { get; set; } = Alineacion.Izquierda;
        public char CaracterRelleno { get; set; } = ' ';

        /// <summary>Formato .NET para tipo Fecha. Ej. "yyyyMMdd", "ddMMyyyy".</summary>
        public string FormatoFecha { get; set; } = "yyyyMMdd";

        /// <summary>Decimales implícitos. Solo aplica a tipo Numero.</summary>
        public int Decimales { get; set; } = 2;

        /// <summary>True: el número se escribe sin punto decimal, multiplicado por 10^Decimales.</summary>
        public bool ImplicaPuntoDecimal { get; set; }

        /// <summary>Si se llena, se ignora NombreCampo y se usa este valor literal para todos los renglones.</summary>
        public string? ValorFijo { get; set; }
    }

    public sealed class Layout
    {
        /// <summary>True: campos concatenados sin separador. False: campos separados por Delimitador.</summary>
        public bool AnchoFijo { get; set; } = true;

        /// <summary>Usado solo si AnchoFijo es false.</summary>
        public string Delimitador { get; set; } = ",";

        public string SaltoLinea { get; set; } = "\r\n";

        public bool IncluyeEncabezado { get; set; }

        public List<CampoLayout> Campos { get; set; } = new();
    }

    // ── API pública ─────────────────────────────────────────────────────

    /// <summary>Formatea un valor crudo aplicando tipo, decimales, implícito y alineación/ancho.</summary>
    public static string FormatearCampo(CampoLayout campo, string? valorCrudo)
    {
        // A fixed value overrides any data for the field, even an empty fixed string.
        string valor = campo.ValorFijo ?? valorCrudo ?? "";

        switch (campo.Tipo)
        {
            case TipoDato.Numero:
                // Text that cannot be parsed becomes 0 instead of failing, so a bad amount is
                // written as zeros.
                decimal d = decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed) ? parsed : 0m;
                // With ImplicaPuntoDecimal and Decimales = 2, "12.345" becomes 1234.5, which
                // rounds to "1235"; without it the output is "12.35".
                valor = campo.ImplicaPuntoDecimal
                    ? Math.Round(d * Pow10(campo.Decimales), MidpointRounding.AwayFromZero).ToString("F0", CultureInfo.InvariantCulture)
                    : d.ToString("F" + campo.Decimales, CultureInfo.InvariantCulture);
                break;

            case TipoDato.Fecha:
                // A date that cannot be parsed is kept as the raw text and is not reformatted.
                if (DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                    valor = dt.ToString(campo.FormatoFecha ?? "yyyyMMdd", CultureInfo.InvariantCulture);
                break;
        }

        // Truncation can cut off the leading digits of a right-aligned number, for example
        // "123456" at width 4 becomes "3456".
        if (campo.Ancho.HasValue)
            valor = AjustarAncho(valor, campo.Ancho.Value, campo.Alineacion, campo.CaracterRelleno);

        return valor;
    }

    /// <summary>Arma un renglón a partir de un diccionario de datos y el layout.</summary>
    public static string ConstruirRenglon(Layout layout, IReadOnlyDictionary<string, string> datos)
    {
        IEnumerable<string> piezas = layout.Campos.Select(campo =>
        {
            // A missing key or a field with no name gives null, which becomes an empty value or
            // the fixed value.
            string? crudo = string.IsNullOrEmpty(campo.NombreCampo) ? null
                : datos.TryGetValue(campo.NombreCampo, out string? v) ? v : null;
            return FormatearCampo(campo, crudo);
        });

        // Delimited output does not escape a value that contains the delimiter.
        return layout.AnchoFijo ? string.Concat(piezas) : string.Join(layout.Delimitador, piezas);
    }

    /// <summary>Encabezado plano: el nombre de cada campo (o su valor fijo) relleno al ancho si AnchoFijo es true.</summary>
    public static string ConstruirEncabezado(Layout layout)
    {
        IEnumerable<string> piezas = layout.Campos.Select(c => c.NombreCampo ?? c.ValorFijo ?? "");
        // In fixed width, a header column with no Ancho uses the length of NombreCampo, so a
        // fixed-value column without Ancho becomes empty.
        return layout.AnchoFijo
            ? string.Concat(layout.Campos.Select(c => AjustarAncho(c.NombreCampo ?? c.ValorFijo ?? "", c.Ancho ?? (c.NombreCampo ?? "").Length, Alineacion.Izquierda, ' ')))
            : string.Join(layout.Delimitador, piezas);
    }

    /// <summary>Arma un archivo completo a partir de una lista de renglones.</summary>
    public static string ConstruirArchivo(Layout layout, IEnumerable<IReadOnlyDictionary<string, string>> renglones)
    {
        var sb = new StringBuilder();
        if (layout.IncluyeEncabezado)
        {
            sb.Append(ConstruirEncabezado(layout));
            sb.Append(layout.SaltoLinea);
        }
        // Every row ends with SaltoLinea, including the last one, so the file always ends with a
        // line break.
        foreach (IReadOnlyDictionary<string, string> renglon in renglones)
        {
            sb.Append(ConstruirRenglon(layout, renglon));
            sb.Append(layout.SaltoLinea);
        }
        return sb.ToString();
    }

    // ── Privados ────────────────────────────────────────────────────────

    private static decimal Pow10(int n)
    {
        decimal r = 1m;
        // A zero or negative n returns 1, so no decimal scaling is applied.
        for (int i = 0; i < n; i++) r *= 10m;
        return r;
    }

    private static string AjustarAncho(string texto, int ancho, Alineacion alineacion, char relleno)
    {
        if (texto.Length > ancho)
            return alineacion == Alineacion.Izquierda ? texto.Substring(0, ancho) : texto[^ancho..];

        return alineacion == Alineacion.Izquierda
            ? texto.PadRight(ancho, relleno)
            : texto.PadLeft(ancho, relleno);
    }
}
