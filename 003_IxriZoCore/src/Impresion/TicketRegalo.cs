using System.Globalization;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Impresion;

/// <summary>
/// El ticket de regalo: la venta sin ningún importe, con la cantidad y la descripción de cada
/// renglón y, si hay vigencia, hasta cuándo se aceptan cambios.
/// </summary>
public static class TicketRegalo
{
    public const string Titulo = "TICKET DE REGALO";

    /// <summary>Hasta cuándo se aceptan cambios; null sin vigencia o sin fecha de venta.</summary>
    public static DateTime? CambiosHasta(DatosTicketRegalo d) =>
        d.VigenciaDias > 0 && d.Fecha != default ? d.Fecha.Date.AddDays(d.VigenciaDias) : null;

    /// <summary>La leyenda del pie.</summary>
    public static string Leyenda(DatosTicketRegalo d) => CambiosHasta(d) is { } hasta
        ? $"Cambios hasta el {hasta.ToString("dd/MM/yyyy", Inv)} con este ticket."
        : "Cambios con este ticket.";

    /// <summary>El ticket como renglones de papel de texto.</summary>
    public static IReadOnlyList<string> Armar(DatosTicketRegalo d)
    {
        var r = new List<string> { Titulo };
        if (!string.IsNullOrWhiteSpace(d.Tienda)) r.Add(d.Tienda.Trim());
        if (!string.IsNullOrWhiteSpace(d.Folio)) r.Add("Folio: " + d.Folio.Trim());
        if (d.Fecha != default) r.Add("Fecha: " + d.Fecha.ToString("dd/MM/yyyy", Inv));
        r.Add(string.Empty);
        foreach (var l in d.Lineas) r.Add(Cantidad(l.Cantidad) + "  " + l.Descripcion.Trim());
        r.Add(string.Empty);
        r.Add(Leyenda(d));
        return r;
    }

    /// <summary>El mismo ticket para el diseño gráfico de la tienda.</summary>
    public static PapelEstructurado Estructurado(DatosTicketRegalo d)
    {
        var campos = new List<CampoPapel> { new("Tienda", d.Tienda.Trim()) };
        if (d.Fecha != default) campos.Add(new("Fecha", d.Fecha.ToString("dd/MM/yyyy", Inv)));
        var renglones = d.Lineas.Select(l => new RenglonPapel(
            new[] { Cantidad(l.Cantidad), l.Descripcion.Trim() },
            new[] { new LineaRollo(Cantidad(l.Cantidad) + "  " + l.Descripcion.Trim()) })).ToList();
        return new PapelEstructurado
        {
            Titulo = Titulo,
            Folio = d.Folio.Trim(),
            Campos = campos,
            Bloques = new BloquePapel[]
            {
                new TablaPapel
                {
                    Titulo = "ARTÍCULOS",
                    Columnas = new[] { new ColumnaPapel("Cantidad", 80f, true), new ColumnaPapel("Artículo", 320f, false, true) },
                    Renglones = renglones,
                },
                new NotaPapel { Texto = Leyenda(d) },
            },
        };
    }

    /// <summary>Si un texto del papel trae un importe (un signo de pesos seguido de cifra).</summary>
    public static bool TraeImporte(string? texto) =>
        !string.IsNullOrEmpty(texto) && Regex.IsMatch(texto, @"\$\s*\d", RegexOptions.None, TimeSpan.FromSeconds(1));

    private static string Cantidad(decimal c) => c.ToString("0.###", Inv);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
