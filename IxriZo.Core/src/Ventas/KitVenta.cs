using System.Globalization;
using System.Text.Json;

namespace IxriZo.Core.Ventas;

/// <summary>
/// El kit en la venta: cuándo se piden sus componentes, cómo viajan en la partida (serializados),
/// su texto para la grilla y el ticket, el precio con los cambios elegidos y lo que sale del
/// inventario por componente.
/// </summary>
public static class KitVenta
{
    /// <summary>La bandera POS_KITS_HABILITADO: "1", TRUE, SI o SÍ la encienden.</summary>
    public static bool Habilitado(string? valor) =>
        (valor ?? string.Empty).Trim().ToUpperInvariant() is "1" or "TRUE" or "SI" or "SÍ";

    /// <summary>Un kit pide sus componentes en la venta (nunca en una compra) si los kits están habilitados.</summary>
    public static bool PideComponentes(bool habilitado, bool esKit, bool esCompra) => habilitado && esKit && !esCompra;

    /// <summary>Una partida se junta con otra igual sólo si no lleva componentes elegidos.</summary>
    public static bool SeConsolida(IReadOnlyCollection<ComponenteKit>? componentes) => componentes is not { Count: > 0 };

    /// <summary>El precio más lo que suman (o restan) los cambios del kit, nunca negativo; anota el cambio.</summary>
    public static decimal PrecioConCambios(decimal precio, decimal ajuste, ref string? cambios)
    {
        if (ajuste == 0m) return precio;
        var nota = "Cambios en el kit: " + (ajuste > 0m ? "+" : "-") + Math.Abs(ajuste).ToString("C2", Mx);
        cambios = string.IsNullOrEmpty(cambios) ? nota : cambios + "; " + nota;
        return Math.Max(0m, precio + ajuste);
    }

    /// <summary>Los componentes como texto para guardarlos en la partida.</summary>
    public static string Serializar(IReadOnlyList<ComponenteKit> componentes) => JsonSerializer.Serialize(componentes);

    /// <summary>Los componentes guardados en la partida; null si no hay o no se entienden.</summary>
    public static List<ComponenteKit>? Deserializar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        try
        {
            var lista = JsonSerializer.Deserialize<List<ComponenteKit>>(texto!);
            return lista is { Count: > 0 } ? lista : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Los componentes en un renglón, para la grilla.</summary>
    public static string TextoComponentes(IEnumerable<ComponenteKit> componentes, bool conEtiqueta = false) =>
        string.Join(", ", componentes.Select(c => Renglon(c, conEtiqueta)));

    /// <summary>Un componente por renglón, para el ticket.</summary>
    public static string TextoTicket(IEnumerable<ComponenteKit> componentes, bool conEtiqueta = false) =>
        string.Join("\n", componentes.Select(c => Renglon(c, conEtiqueta)));

    /// <summary>Los renglones de un texto de componentes ya guardado.</summary>
    public static IEnumerable<string> LineasDeTexto(string? texto) =>
        (texto ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>
    /// Lo que sale del inventario por componente al vender <paramref name="cantidadKit"/> kits: la
    /// cantidad de cada componente por los kits, juntando el mismo artículo.
    /// </summary>
    public static IReadOnlyList<SalidaComponente> Salidas(IEnumerable<ComponenteKit> componentes, decimal cantidadKit) =>
        componentes.Where(c => c.IdArticulo > 0 && c.Cantidad > 0m)
            .GroupBy(c => c.IdArticulo)
            .Select(g => new SalidaComponente(g.Key, Math.Round(g.Sum(c => c.Cantidad) * cantidadKit, 4, MidpointRounding.AwayFromZero)))
            .Where(s => s.Cantidad > 0m)
            .ToList();

    private static string Renglon(ComponenteKit c, bool conEtiqueta)
    {
        var t = c.Cantidad.ToString("0.####", CultureInfo.InvariantCulture) + " x " + c.Nombre;
        return conEtiqueta && !string.IsNullOrWhiteSpace(c.EtiquetaSlot) ? c.EtiquetaSlot.Trim() + ": " + t : t;
    }

    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
}
