using System.Globalization;

namespace IxriZo.Core.Impresion;

/// <summary>
/// Valores comunes de la hoja del acuse de almacén: la clave de la fila de
/// firmas, las firmas de fábrica y el resumen de partidas y unidades.
/// </summary>
public static class AcuseAlmacenHoja
{
    /// <summary>Clave bajo la que vive la fila de firmas.</summary>
    public const string ClaveFirmas = "INV_ACUSE_FIRMAS";

    /// <summary>
    /// Valor cuando no hay fila: las mismas tres de la hoja de entradas.
    /// </summary>
    public const string FirmasDeFabrica = "Entregó|Recibió|Autorizó";

    /// <summary>Máximo de unidades.</summary>
    public const int MaximoUnidades = 4;

    /// <summary>Resumen del acuse: cuántas partidas y unidades. Se comparte entre
    /// la tira y la hoja para que lean igual.</summary>
    public static string Resumen(IEnumerable<(decimal Cantidad, string Unidad)> renglones)
    {
        var lista = renglones?.ToList() ?? new List<(decimal Cantidad, string Unidad)>();
        if (lista.Count == 0) return string.Empty;

        var orden = new List<string>();
        // Units are grouped case-insensitively, so "kg" and "KG" add up together; the first
        // spelling seen is the one printed.
        var suma = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var (cantidad, unidadOriginal) in lista) {
            // Blank units are grouped under one "sin unidad" bucket instead of each becoming its
            // own entry.
            var u = string.IsNullOrWhiteSpace(unidadOriginal) ? "sin unidad" : unidadOriginal.Trim();
            if (!suma.ContainsKey(u)) {
                suma[u] = 0m;
                orden.Add(u);
            }
            suma[u] += cantidad;
        }

        // The count is of rows, not distinct units: three rows in KG still read "3 partidas".
        var frase = lista.Count == 1 ? "1 partida" : lista.Count.ToString("#,##0", Inv) + " partidas";
        // Only the first four units in order of appearance are spelled out; with six, the tail
        // reads " y 2 unidades más".
        const int porFrase = 4;
        var tramos = orden.Take(porFrase)
            .Select(u => Cantidad(suma[u]) + " " + u)
            .ToList();
        var resto = orden.Count - tramos.Count;
        var detalle = string.Join(" + ", tramos) +
            (resto == 1 ? " y 1 unidad más" : resto > 1 ? $" y {resto} unidades más" : string.Empty);

        return frase + " · " + detalle;
    }

    /// <summary>
    /// Cantidad con decimales, sin mentir: entero si lo es y, si no, hasta
    /// CUATRO porque el campo admite cuatro (0.125 KG es una entrada normal en
    /// una carnicería). Negativos con signo menos.
    /// </summary>
    public static string Cantidad(decimal d)
        => d.ToString("#,##0.####;−#,##0.####;0", Inv);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}

/// <summary>Un renglón del acuse, ya con todo lo que va en el papel.</summary>
public readonly struct RenglonAcuseAlmacen
{
    public string Clave { get; }
    public string Nombre { get; }
    public decimal Cantidad { get; }
    public string Unidad { get; }
    public decimal CostoUnitario { get; }
    public decimal Importe { get; }
    public string Extra { get; }

    public RenglonAcuseAlmacen(string clave, string nombre, decimal cantidad, string unidad,
        decimal costoUnitario, decimal importe, string extra = null)
    {
        // Text fields are trimmed and never null, so callers can test Length without null checks.
        Clave = (clave ?? string.Empty).Trim();
        Nombre = (nombre ?? string.Empty).Trim();
        Cantidad = cantidad;
        Unidad = (unidad ?? string.Empty).Trim();
        CostoUnitario = costoUnitario;
        Importe = importe;
        // Extra is not trimmed here; its lines are trimmed when printed.
        Extra = extra ?? string.Empty;
    }
}

/// <summary>
/// Datos de las DOS hojas del acuse de movimiento de almacén, ya calculados por
/// el emisor. Las imprimen la tira y la hoja carta por separado.
/// </summary>
public sealed class DatosAcuseAlmacen
{
    public int IdOrdenCompra { get; init; }
    public IReadOnlyList<string> Encabezado { get; init; } = Array.Empty<string>();
    public string TipoMovimiento { get; init; } = string.Empty;
    public string Folio { get; init; } = string.Empty;
    public string FechaHora { get; init; } = string.Empty;
    public string Almacen { get; init; } = string.Empty;
    public string AlmacenDestino { get; init; } = string.Empty;
    public string Proveedor { get; init; } = string.Empty;
    public string Referencia { get; init; } = string.Empty;
    public string Uuid { get; init; } = string.Empty;
    public string Usuario { get; init; } = string.Empty;
    public string Observaciones { get; init; } = string.Empty;
    public IReadOnlyList<RenglonAcuseAlmacen> Renglones { get; init; } = Array.Empty<RenglonAcuseAlmacen>();
    public IReadOnlyList<RenglonTotal> Totales { get; init; } = Array.Empty<RenglonTotal>();
    public IReadOnlyList<KeyValuePair<string, decimal>> Pagos { get; init; } = Array.Empty<KeyValuePair<string, decimal>>();

    /// <summary>
    /// Aviso de que los productos están en varias ubicaciones. Va en el papel
    /// justo antes de la fila de firmas (ver <see cref="AcuseAlmacenRollo.Armar"/>).
    /// </summary>
    public string AvisoUbicaciones { get; init; } = string.Empty;

    /// <summary>Caracteres por renglón de la hoja.</summary>
    public int Columnas { get; init; } = 40;
}
