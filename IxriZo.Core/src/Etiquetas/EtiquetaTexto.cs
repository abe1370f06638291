/*
 * Turns a label element plus the label's data into the text lines that get printed, and into the
 * content for its barcode or QR code. Lineas is the entry point: it returns no lines for graphic
 * elements, several lines for the price-scale element and the free-text element, and otherwise one
 * value from ValorCrudo. That value is wrapped with the element's prefix and suffix. Every price
 * goes through Importe and Numero, so it follows the data's currency symbol, the element's
 * decimals and the current culture. Prices for a given quantity level come from PrecioDeAnaquel,
 * ResolverNivel or Escalones, all of which read the same Niveles collection.
 */
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Etiquetas;

public static class EtiquetaTexto
{
    /// <summary>
    /// One shared empty list is returned for every case without text, so an empty result costs no
    /// allocation.
    /// </summary>
    private static readonly IReadOnlyList<string> Vacio = Array.Empty<string>();

    public static string Valor(EtiquetaElemento el, EtiquetaDatos d)
    {
        var lineas = Lineas(el, d);
        // Takes only the first line, so for free text or a price scale the remaining lines are
        // dropped.
        return lineas.Count > 0 ? lineas[0] : string.Empty;
    }

    public static IReadOnlyList<string> Lineas(EtiquetaElemento el, EtiquetaDatos d)
    {
        if (el == null || d == null)
        {
            return Vacio;
        }
        switch (el.Campo)
        {
            case EtiquetaCampo.CodigoBarras:
            case EtiquetaCampo.CodigoQR:
            case EtiquetaCampo.Linea:
            case EtiquetaCampo.Recuadro:
            case EtiquetaCampo.Foto:
            case EtiquetaCampo.ImagenFija:
                // Elementos sin texto (se pintan aparte).
                return Vacio;
            case EtiquetaCampo.EscalaPrecios:
                // Varias líneas: una por precio de escala.
                return Escala(el, d);
            case EtiquetaCampo.Texto:
                // Normalises CRLF to LF before splitting, so Windows and Unix line breaks both
                // produce one entry per line. Each line is wrapped on its own, and blank lines are
                // removed after wrapping.
                return (el.Texto ?? string.Empty)
                    .Replace("\r\n", "\n")
                    .Split('\n')
                    .Select(t => Envolver(el, t))
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .ToList();
            default:
                var valor = Envolver(el, ValorCrudo(el, d));
                // A blank raw value yields no line at all, rather than a line holding only the
                // prefix and suffix.
                return string.IsNullOrWhiteSpace(valor) ? Vacio : new[] { valor };
        }
    }

    private static string ValorCrudo(EtiquetaElemento el, EtiquetaDatos d) => el.Campo switch
    {
        EtiquetaCampo.Clave => d.Clave,
        EtiquetaCampo.Nombre => d.Nombre,
        EtiquetaCampo.Familia => d.Familia,
        EtiquetaCampo.Subfamilia => d.Subfamilia,
        EtiquetaCampo.Categoria => d.Categoria,
        EtiquetaCampo.Tipo => d.Tipo,
        EtiquetaCampo.Proveedor => d.Proveedor,
        EtiquetaCampo.Unidad => d.Unidad,
        EtiquetaCampo.Almacen => d.Almacen,
        EtiquetaCampo.Tienda => d.Tienda,
        EtiquetaCampo.Empresa => d.Empresa,
        EtiquetaCampo.Existencia => Numero(d.Existencia, el.Decimales),
        EtiquetaCampo.Precio => PrecioTexto(el, d),
        EtiquetaCampo.PrecioNivel => PrecioDeNivel(el, d),
        EtiquetaCampo.PrecioMaximo => PrecioMaximoTexto(el, d),
        EtiquetaCampo.Fecha => FechaTexto(el, d),
        EtiquetaCampo.Folio => d.Folio,
        EtiquetaCampo.Puesto => d.Puesto,
        EtiquetaCampo.Rfc => d.Rfc,
        EtiquetaCampo.Curp => d.Curp,
        EtiquetaCampo.Nss => d.Nss,
        EtiquetaCampo.Usuario => d.Usuario,
        EtiquetaCampo.FechaIngreso => FechaFormateada(el, d.FechaIngreso),
        EtiquetaCampo.Vigencia => FechaFormateada(el, d.Vigencia),
        _ => string.Empty,
    };

    /// <summary>
    /// A blank value returns empty, so the prefix and suffix never print around missing data.
    /// </summary>
    private static string Envolver(EtiquetaElemento el, string valor) =>
        string.IsNullOrWhiteSpace(valor) ? string.Empty : el.Prefijo + valor + el.Sufijo;

    /// <summary>
    /// Decimals are clamped to 0–4 and the format is N, which adds group separators; for example, 6
    /// becomes N4 and -1 becomes N0.
    /// </summary>
    private static string Numero(decimal v, int decimales) =>
        v.ToString("N" + Math.Clamp(decimales, 0, 4), CultureInfo.CurrentCulture);

    private static string PrecioMaximoTexto(EtiquetaElemento el, EtiquetaDatos d)
    {
        var v = d.PrecioMaximo ?? 0m;
        if (v <= 0) { return string.Empty; }
        // The element's Texto is reused here as the label placed before the amount.
        var prefijo = string.IsNullOrWhiteSpace(el.Texto) ? "P.M.P." : el.Texto.Trim();
        return prefijo + " " + Importe(d.Moneda, v, el.Decimales);
    }

    /// <summary>
    /// Only a null currency falls back to "$"; an empty string prints the amount with no symbol.
    /// </summary>
    private static string Importe(string moneda, decimal v, int decimales) => (moneda ?? "$") + Numero(v, decimales);

    private static string FechaFormateada(EtiquetaElemento el, DateTime? fecha)
    {
        if (fecha == null) { return string.Empty; }
        // Texto acts as a custom date format here. A format that makes ToString throw
        // FormatException falls back to dd/MM/yyyy.
        var formato = string.IsNullOrWhiteSpace(el.Texto) ? "dd/MM/yyyy" : el.Texto.Trim();
        try { return fecha.Value.ToString(formato, CultureInfo.CurrentCulture); }
        catch (FormatException) { return fecha.Value.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture); }
    }

    private static string FechaTexto(EtiquetaElemento el, EtiquetaDatos d)
    {
        var formato = string.IsNullOrWhiteSpace(el.Texto) ? "dd/MM/yyyy" : el.Texto.Trim();
        try { return d.Fecha.ToString(formato, CultureInfo.CurrentCulture); }
        catch (FormatException) { return d.Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture); }
    }

    private static string PrecioTexto(EtiquetaElemento el, EtiquetaDatos d)
    {
        // The tax flag selects the base price or the full price. When that price is zero or
        // negative, the shelf-level price is tried with the same flag. If that is still not
        // positive, the element stays empty.
        var v = el.PrecioSinImpuestos ? d.PrecioBase : d.Precio;
        if (v <= 0)
        {
            var anaquel = PrecioDeAnaquel(d.Niveles);
            if (anaquel != null)
            {
                v = anaquel.Value.Importe(el.PrecioSinImpuestos);
            }
        }
        if (v <= 0) { return string.Empty; }
        return Importe(d.Moneda, v, el.Decimales);
    }

    /// <summary>
    /// El precio de nivel que se exhibe en el anaquel: entre los niveles con precio,
    /// el de menor nivel (a igualdad, el de menor cantidad mínima y luego menor precio).
    /// </summary>
    public static EtiquetaPrecioNivel? PrecioDeAnaquel(IEnumerable<EtiquetaPrecioNivel>? niveles)
    {
        if (niveles == null) { return null; }
        // Filters on the level's Precio, not on the amount chosen by the tax flag. For example,
        // levels (1, min 5, 8), (1, min 1, 9) and (2, min 1, 7) give (1, min 1, 9).
        var conPrecio = niveles.Where(n => n.Precio > 0).ToList();
        if (conPrecio.Count == 0) { return null; }
        return conPrecio.OrderBy(n => n.Nivel).ThenBy(n => n.CantidadMinima).ThenBy(n => n.Precio).First();
    }

    private static string PrecioDeNivel(EtiquetaElemento el, EtiquetaDatos d)
    {
        var nivel = ResolverNivel(el.Nivel, el.SoloNivelExacto, d.Niveles);
        if (nivel == null) { return string.Empty; }
        var txt = Importe(d.Moneda, nivel.Value.Importe(el.PrecioSinImpuestos), el.Decimales);
        // The "desde" suffix is added only when the minimum quantity is above 1 and the element
        // asks for quantities.
        if (el.MostrarCantidad && nivel.Value.CantidadMinima > 1)
        {
            txt += " desde " + nivel.Value.CantidadMinima.ToString("0.##", CultureInfo.CurrentCulture);
        }
        return txt;
    }

    /// <summary>
    /// Nivel destino para un elemento "precio de nivel n": con el flag activo solo vale
    /// el nivel exacto (sin precio es elemento vacío); apagado se cae al nivel más alto
    /// no mayor. El fallback delega en NivelPrecioSelector.
    /// </summary>
    public static EtiquetaPrecioNivel? ResolverNivel(int nivel, bool soloExacto,
        IEnumerable<EtiquetaPrecioNivel>? niveles)
    {
        if (niveles == null || nivel <= 0) { return null; }
        // The input is materialised once, because it is scanned again for the target level and
        // then for the chosen entry.
        var lista = niveles.ToList();
        if (lista.Count == 0) { return null; }
        // In exact mode, a level number that is absent gives null. Otherwise the target comes from
        // NivelPrecioSelector.MasCercanoAbajo, and null from it also ends with null.
        int? destino = soloExacto
            ? (lista.Any(n => n.Nivel == nivel) ? nivel : (int?)null)
            : IxriZo.Core.Ventas.NivelPrecioSelector.MasCercanoAbajo(nivel, lista.Select(n => n.Nivel));
        if (destino == null) { return null; }
        // Several entries can share one level number; the one with the smallest minimum quantity,
        // then the lowest price, is taken.
        return lista.Where(n => n.Nivel == destino)
            .OrderBy(n => n.CantidadMinima).ThenBy(n => n.Precio).First();
    }

    private static IReadOnlyList<string> Escala(EtiquetaElemento el, EtiquetaDatos d)
    {
        var escalones = Escalones(d.Niveles);
        if (escalones.Count == 0) { return Vacio; }
        var lineas = new List<string>();
        // The prefix becomes a heading line of its own, while the suffix is attached to every
        // price.
        if (!string.IsNullOrWhiteSpace(el.Prefijo)) { lineas.Add(el.Prefijo); }
        for (int i = 0; i < escalones.Count; i++)
        {
            var precio = Importe(d.Moneda, escalones[i].Importe(el.PrecioSinImpuestos), el.Decimales) + el.Sufijo;
            if (!el.MostrarCantidad)
            {
                lineas.Add(precio);
                continue;
            }
            // Each step's range ends one unit before the next step's minimum. Minimums 1, 6 and 12
            // give "1-5", "6-11" and "12+". Minimums 1 and 2 give just "1", since the end is not
            // above the start.
            var desde = Math.Max(1m, escalones[i].CantidadMinima);
            string rango;
            if (i + 1 < escalones.Count)
            {
                var hasta = escalones[i + 1].CantidadMinima - 1;
                rango = hasta > desde ? Corta(desde) + "-" + Corta(hasta) : Corta(desde);
            }
            else
            {
                rango = Corta(desde) + "+";
            }
            lineas.Add(rango + "  " + precio);
        }
        return lineas;
    }

    /// <summary>
    /// Escalones ordenados: un nivel por cantidad mínima (si varios niveles comparten
    /// cantidad, gana el de menor nivel y, a igualdad, el más barato).
    /// </summary>
    public static List<EtiquetaPrecioNivel> Escalones(IEnumerable<EtiquetaPrecioNivel>? niveles)
    {
        if (niveles == null) { return new List<EtiquetaPrecioNivel>(); }
        // Minimums of 0 and 1 both fall into group 1. Sorting by the same key keeps the steps in
        // ascending quantity order, so each later step's minimum is greater than 1.
        return niveles.Where(n => n.Precio > 0)
            .GroupBy(n => Math.Max(1m, n.CantidadMinima))
            .Select(g => g.OrderBy(n => n.Nivel).ThenBy(n => n.Precio).First())
            .OrderBy(n => Math.Max(1m, n.CantidadMinima))
            .ToList();
    }

    /// <summary>
    /// Prints at most two decimals with no group separators, for example 2.5 and 10.
    /// </summary>
    private static string Corta(decimal v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>Contenido que se codifica en el código de barras / QR de la etiqueta.</summary>
    public static string ContenidoCodigo(EtiquetaElemento el, EtiquetaDatos d)
    {
        string? origen = el.OrigenCodigo switch
        {
            EtiquetaOrigenCodigo.Clave => d.Clave,
            EtiquetaOrigenCodigo.Texto => el.Texto,
            EtiquetaOrigenCodigo.Folio => d.Folio,
            _ => string.IsNullOrWhiteSpace(d.CodigoBarras) ? d.Clave : d.CodigoBarras,
        };
        // A null source gives an empty string, and surrounding spaces are never encoded.
        return (origen ?? string.Empty).Trim();
    }

    /// <summary>
    /// Valida un código EAN-13 (12 dígitos + dígito verificador). Acepta también 12
    /// dígitos sin verificador.
    /// </summary>
    public static bool EsEan13Valido(string codigo)
    {
        var c = (codigo ?? string.Empty).Trim();
        if (c.Length == 0 || !c.All(char.IsDigit)) { return false; }
        // Twelve digits are accepted without computing any check digit.
        if (c.Length == 12) { return true; }
        if (c.Length != 13) { return false; }
        int suma = 0;
        for (int i = 0; i < 12; i++)
        {
            // Pares desde la izquierda pesan 1; impares pesan 3.
            suma += (c[i] - '0') * (i % 2 == 0 ? 1 : 3);
        }
        // The outer modulo turns 10 into 0. For example, 123456789012 sums to 92, so the check
        // digit is 8 and 1234567890128 is valid.
        int verificador = (10 - (suma % 10)) % 10;
        return verificador == c[12] - '0';
    }
}
