using System.Text.RegularExpressions;
using IxriZo.Core.Impresion;

namespace IxriZo.Impresion;

/// <summary>
/// Arma el ticket de regalo sin importes, como renglones de texto (<see cref="Armar"/>) y como papel
/// estructurado (<see cref="Estructurado"/>), con las mismas cifras.
/// </summary>
public static class TicketRegalo
{
    private const string Titulo = "TICKET DE REGALO";

    /// <summary>Un importe en el texto: el signo de pesos seguido de una cifra.</summary>
    private static readonly Regex Importe = new(@"\$\s*\d", RegexOptions.Compiled);

    /// <summary>¿El renglón trae un importe? Un ticket de regalo no debe llevar ninguno.</summary>
    public static bool TraeImporte(string linea) => Importe.IsMatch(linea ?? string.Empty);

    /// <summary>El plazo de cambio como fecha («Cambios hasta el 23/01/2027»); vacío sin plazo.</summary>
    private static string Plazo(DatosTicketRegalo d) =>
        d.VigenciaDias > 0 && d.Fecha != default
            ? "Cambios hasta el " + d.Fecha.Date.AddDays(d.VigenciaDias).ToString("dd/MM/yyyy")
            : string.Empty;

    private static string Renglon(LineaRegalo l) => ListaSurtido.Cantidad(l.Cantidad) + "  " + l.Descripcion.Trim();

    /// <summary>Los renglones del ticket, sin márgenes; vacío si la venta no trae renglones.</summary>
    public static IReadOnlyList<string> Armar(DatosTicketRegalo d)
    {
        if (d.Lineas.Count == 0) return Array.Empty<string>();
        var r = new List<string> { Titulo };
        if (d.Tienda.Length > 0) r.Add(d.Tienda);
        r.Add("Folio: " + d.Folio);
        if (d.Fecha != default) r.Add("Fecha: " + d.Fecha.ToString("dd/MM/yyyy"));
        r.Add(string.Empty);
        foreach (var l in d.Lineas) r.Add(Renglon(l));
        string plazo = Plazo(d);
        if (plazo.Length > 0) { r.Add(string.Empty); r.Add(plazo); }
        return r;
    }

    /// <summary>El mismo ticket como papel estructurado, para el diseño gráfico.</summary>
    public static PapelEstructurado Estructurado(DatosTicketRegalo d) => new()
    {
        Titulo = Titulo,
        Folio = d.Folio,
        Aviso = Plazo(d),
        Campos = new[]
        {
            new CampoPapel("Tienda", d.Tienda),
            new CampoPapel("Fecha", d.Fecha != default ? d.Fecha.ToString("dd/MM/yyyy") : string.Empty)
        },
        Bloques = new BloquePapel[]
        {
            new TablaPapel
            {
                Columnas = new[] { new ColumnaPapel("Cant.", 1, Derecha: true), new ColumnaPapel("Artículo", 4, Crece: true) },
                Renglones = d.Lineas.Select(l => new RenglonPapel(
                    new[] { ListaSurtido.Cantidad(l.Cantidad), l.Descripcion.Trim() },
                    new[] { new LineaRollo(Renglon(l)) })).ToList()
            }
        }
    };
}
