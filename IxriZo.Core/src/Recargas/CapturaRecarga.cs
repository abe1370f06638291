using System.Globalization;

namespace IxriZo.Core.Recargas;

/// <summary>Captura genérica del cobro por convenio (recargas y servicios): etiquetas por categoría, lectura robusta del monto, resumen de confirmación y
/// aviso de irreversibilidad. Lógica pura (sin WinForms).</summary>
public static class CapturaRecarga
{
    /// <summary>Monto más alto que se acepta al capturar.</summary>
    public const decimal MontoMaximo = 99_999_999.99m;

    /// <summary>Cifra en pesos con formato mexicano <c>$#,##0.00</c> para mostrársela al cliente.</summary>
    public static string Pesos(decimal v) => v.ToString("C2", Mx);

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Etiqueta del campo de referencia: en una recarga la referencia es el teléfono, pero la referencia de un servicio no es un
    /// teléfono.</summary>
    public static string EtiquetaReferencia(CategoriaRecarga categoria) => categoria == CategoriaRecarga.Recarga ? "Teléfono" : "Referencia";

    /// <summary>Etiqueta del monto en pantalla y en el resumen: una recarga dice "Recarga", un servicio cobra el recibo; cualquier otra categoría
    /// dice "Monto".</summary>
    public static string EtiquetaMonto(CategoriaRecarga categoria) => categoria switch
    {
        CategoriaRecarga.Recarga => "Recarga",
        CategoriaRecarga.Servicio => "Monto del recibo",
        _ => "Monto",
    };

    /// <summary>Lee el monto capturado por el cliente. Acepta formato mexicano (<c>"1,000"</c> = mil) y decimal
    /// (<c>"150.50"</c>), con o sin decimales. Un texto ambiguo o un separador con grupos de otro tamaño se rechaza en vez de multiplicar el
    /// monto en silencio. Si algo no es un monto válido, se devuelve el motivo para señalarlo.</summary>
    public static MontoCapturado LeerMonto(string? texto, CultureInfo? cultura)
    {
        // Spaces, non-breaking spaces and "$" are stripped before anything else, so "$ 1,500.00"
        // reads the same as "1500.00". Other symbols are left in and rejected later by Normalizar.
        string t = (texto ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Replace("$", string.Empty);
        if (t.Length == 0)
            return new MontoCapturado(null, "Escriba el monto a pagar.");
        // A leading minus is rejected here with the "greater than zero" reason. Otherwise
        // Normalizar would reject it as a non-digit and show the less helpful "not a valid number"
        // message.
        if (t.StartsWith("-", StringComparison.Ordinal))
            return new MontoCapturado(null, "El monto tiene que ser mayor que cero.");

        // Without a culture, the thread culture decides whether a lone "1,000" or "1.000" means
        // thousands.
        CultureInfo c = cultura ?? CultureInfo.CurrentCulture;
        string? normal = Normalizar(t, c.NumberFormat);
        // Normalizar already removes thousands separators and leaves "." as the only decimal
        // point. AllowDecimalPoint therefore forbids signs, exponents and group separators in what
        // remains.
        if (normal is null || !decimal.TryParse(normal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal n))
            return new MontoCapturado(null, "El monto no es un número válido: escriba solo cifras y, si lleva centavos, un punto o una coma.");
        if (n <= 0)
            return new MontoCapturado(null, "El monto tiene que ser mayor que cero.");
        // Rejects rather than rounds, so "10.999" is never charged as 11.00.
        if (decimal.Round(n, 2) != n)
            return new MontoCapturado(null, "El monto lleva a lo más dos decimales (centavos).");
        if (n > MontoMaximo)
            return new MontoCapturado(null, "El monto no puede pasar de " + Pesos(MontoMaximo) + ".");
        return new MontoCapturado(n, string.Empty);
    }

    /// <summary>Pasa la cifra a decimal invariante: el punto y la coma pueden ser separador decimal o de miles según su posición y la cultura.
    /// Devuelve null si el texto trae algo que no es cifra ni separador, o si un separador usa un patrón ambiguo.</summary>
    private static string? Normalizar(string t, NumberFormatInfo nf)
    {
        // Any character besides digits, "." and "," returns null, including letters and a minus or
        // plus sign.
        foreach (char ch in t)
            if (!char.IsDigit(ch) && ch != '.' && ch != ',')
                return null;

        int puntos = t.Count(ch => ch == '.');
        int comas = t.Count(ch => ch == ',');
        if (puntos == 0 && comas == 0)
            return t;

        // grupos ends up holding the character taken as the decimal separator, or null when the
        // whole text is integer digits and group separators.
        char? grupos = null;
        // When both separators appear, the rightmost one is decimal. In "1,234.50" the "." is
        // decimal, the integer part is "1,234", and the result is "1234.50".
        if (puntos > 0 && comas > 0)
            grupos = t.LastIndexOf('.') > t.LastIndexOf(',') ? '.' : ',';                                                        // el que va más a la derecha es el decimal
        else
        {
            char unico = puntos > 0 ? '.' : ',';
            int repetidos = puntos + comas;
            int digitosTrasUltimo = t.Length - t.LastIndexOf(unico) - 1;
            if (repetidos == 1)
            {
                // A single trailing separator such as "150." has no decimals, so it is dropped and
                // the text reads as 150.
                if (digitosTrasUltimo == 0)
                    return t[..^1];                                                      // "150." es entendible sin adivinar
                // A single separator followed by exactly three digits counts as thousands only
                // when it matches the culture's NumberGroupSeparator. In es-MX "1,000" is 1000.
                // Any other digit count, as in "150.50", makes it decimal.
                if (digitosTrasUltimo != 3 || nf.NumberGroupSeparator != unico.ToString())
                    grupos = unico;                                                      // "1.000" o "1,000" son miles solo si esa cultura los escribe así
            }
        }

        string enteros = t;
        string decimales = string.Empty;
        if (grupos is char g)
        {
            int ultimo = t.LastIndexOf(g);
            enteros = t[..ultimo];
            decimales = t[(ultimo + 1)..];
            if (decimales.Contains('.') || decimales.Contains(','))
                return null;
        }

        // Any separator still left in the integer part must be a thousands separator and has to
        // follow 3-digit grouping.
        char? separadorDeMiles = enteros.Contains('.') ? '.' : (enteros.Contains(',') ? ',' : null);
        if (separadorDeMiles is char s)
        {
            // In "1.234.5" both dots fall in the integer part, and the group check below rejects
            // them.
            if (s == grupos)
                return null;                                                             // el separador decimal se repite en la parte entera
            string[] grupo = enteros.Split(s);
            int primero = grupo[0].Length;
            // With a leading separator, as in ",500", the first group is empty and is rejected
            // here.
            if (primero is < 1 or > 3)
                return null;                                                             // el primer grupo trae cifras de menos o de más
            // Every group after the first must have exactly three digits. "1,234,567" passes and
            // "12,34" fails.
            for (int i = 1; i < grupo.Length; i++)
                if (grupo[i].Length != 3)
                    return null;                                                         // "1,00,00": el grupo de miles trae cifras de menos
            enteros = string.Concat(grupo);
        }

        // ".50" leaves an empty integer part, which becomes "0" so the result is "0.50".
        if (enteros.Length == 0)
            enteros = "0";
        return decimales.Length == 0 ? enteros : enteros + "." + decimales;
    }

    /// <summary>Si al cliente hay que mostrarle un resumen antes de confirmar la compra: en un servicio, siempre; en una recarga, solo cuando el
    /// monto se captura o cuando el producto trae un dato adicional. Otra recarga de monto fijo, no.</summary>
    public static bool RequiereResumen(CategoriaRecarga categoria, bool montoLibre, bool conDatoAdicional = false)
        => categoria != CategoriaRecarga.Recarga || montoLibre || conDatoAdicional;

    /// <summary>Las dos líneas de totales: la comisión (cero cuando no es positiva) y el total. Sin comisión se anuncia "Sin comisión",
    /// para no dar a entender que hubo recargo.</summary>
    public static (string Comision, string Total) Lineas(decimal monto, decimal comision)
    {
        // Comisión is rounded to cents away from zero: 2.345 becomes 2.35. A zero or negative
        // value is treated as no commission and shown as "Sin comisión".
        decimal c = comision > 0 ? decimal.Round(comision, 2, MidpointRounding.AwayFromZero) : 0m;
        // The total is built from the rounded amounts, so it always equals the figures shown on
        // the line above it.
        decimal total = decimal.Round(monto, 2, MidpointRounding.AwayFromZero) + c;
        return (c > 0 ? "Comisión: " + Pesos(c) : "Sin comisión", "Total a cobrar: " + Pesos(total));
    }

    /// <summary>El resumen que se le muestra al cliente antes de confirmar: el servicio, su referencia, el dato adicional si lo hay, el monto,
    /// la comisión, el total y el aviso de que la operación no se puede reversar una vez aprobada.</summary>
    public static string Resumen(CategoriaRecarga categoria, string? producto, string? referencia, decimal monto, decimal comision, bool montoLibre, string? nombreDatoAdicional = null, string? datoAdicional = null)
    {
        // This uses the same rounding as Lineas, so the summary and the totals lines show
        // identical figures.
        decimal com = comision > 0 ? decimal.Round(comision, 2, MidpointRounding.AwayFromZero) : 0m;
        decimal m = decimal.Round(monto, 2, MidpointRounding.AwayFromZero);
        string encabezado = categoria switch
        {
            CategoriaRecarga.Recarga => "Se va a hacer esta recarga:",
            CategoriaRecarga.Servicio => "Se va a pagar este servicio:",
            _ => "Se va a procesar esta operación:",
        };
        string dato = (datoAdicional ?? string.Empty).Trim();
        bool conDato = dato.Length > 0;
        // A missing or blank field name falls back to "Dato adicional". The value itself is only
        // shown when it is non-blank after trimming.
        string otro = string.IsNullOrWhiteSpace(nombreDatoAdicional) ? "Dato adicional" : nombreDatoAdicional.Trim();
        // A recarga has no receipt to check against. For a servicio, the amount is only asked to
        // be checked when it was typed in (montoLibre).
        string aviso = categoria == CategoriaRecarga.Recarga
            ? conDato ? "Revise el dato adicional y el monto antes de procesar" : "Revise el monto antes de procesar"
            : montoLibre
                ? conDato ? "Revise la referencia, el dato adicional y el monto contra el recibo antes de procesar" : "Revise la referencia y el monto contra el recibo antes de procesar"
                : conDato ? "Revise la referencia y el dato adicional contra el recibo antes de procesar" : "Revise la referencia contra el recibo antes de procesar";
        return $"{encabezado}{Environment.NewLine}{Environment.NewLine}Servicio: {(string.IsNullOrWhiteSpace(producto) ? "(sin nombre)" : producto.Trim())}{Environment.NewLine}{EtiquetaReferencia(categoria)}: {(referencia ?? string.Empty).Trim()}{Environment.NewLine}{(conDato ? otro + ": " + dato + Environment.NewLine : string.Empty)}{EtiquetaMonto(categoria)}: {Pesos(m)}{Environment.NewLine}{(com > 0 ? "Comisión: " + Pesos(com) + Environment.NewLine : string.Empty)}Total a cobrar al cliente: {Pesos(m + com)}{Environment.NewLine}{Environment.NewLine}{aviso}: una vez aprobada, la operación no se puede reversar.{Environment.NewLine}{Environment.NewLine}¿Procesar?";
    }
}
