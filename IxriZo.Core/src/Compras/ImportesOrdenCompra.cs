using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// Qué muestra el papel de una Orden de Compra: qué columnas de dinero lleva y qué leyenda.
/// </summary>
/// <param name="MuestraUnitario">Si la copia lleva la columna de precio unitario.</param>
/// <param name="MuestraSubtotal">Si la copia lleva la columna de subtotal por renglón.</param>
/// <param name="MuestraTotal">Si la copia lleva el total de la orden.</param>
/// <param name="Leyenda">
/// Lo que el papel escribe en su lugar cuando <see cref="SinImportes"/>; vacío si no hay nada
/// que marcar.
/// </param>
public sealed record PapelOrdenCompra(
    bool MuestraUnitario,
    bool MuestraSubtotal,
    bool MuestraTotal,
    string Leyenda)
{
    /// <summary>¿La copia se imprimió sin ningún importe? Es la que se marca y a la que se le pone sufijo de archivo.</summary>
    public bool SinImportes => !MuestraUnitario && !MuestraSubtotal && !MuestraTotal;
}

/// <summary>
/// Las reglas con que la Orden de Compra decide sus columnas de dinero: si se imprimen, qué
/// columnas son de dinero y cómo se llama el archivo de la copia.
/// </summary>
public static class ImportesOrdenCompra
{
    /// <summary>
    /// Qué imprime el papel: sin importes si el usuario pidió esa copia o si no puede ver los
    /// costos (<paramref name="puedeVerCostos"/>); si no, los tres importes y sin leyenda.
    /// </summary>
    public static PapelOrdenCompra Resolver(bool pidioSinImportes, bool puedeVerCostos) =>
        (pidioSinImportes || !puedeVerCostos)
            ? new PapelOrdenCompra(false, false, false, LeyendaSinImportes)
            : new PapelOrdenCompra(true, true, true, string.Empty);

    /// <summary>Lo que se escribe en lugar de los importes cuando no se imprimen.</summary>
    public const string LeyendaSinImportes = "Copia SIN IMPORTES — para recepción de mercancía.";

    /// <summary>
    /// Ofrecer la elección de la copia sin importes solo a quien puede ver los costos.
    /// </summary>
    public static bool PuedeElegir(bool puedeVerCostos) => puedeVerCostos;

    /// <summary>
    /// Las columnas del detalle de la orden que llevan dinero.
    /// </summary>
    public static IReadOnlyList<string> ColumnasDeDinero { get; } =
        new[] { "PrecioUnitario", "Subtotal", "Importe", "Total", "IVA", "Impuesto", "Descuento" };

    /// <summary>
    /// ¿La columna <paramref name="columna"/> es una de las de
    /// <see cref="ColumnasDeDinero"/>?
    /// </summary>
    public static bool EsColumnaDeDinero(string? columna)
    {
        if (string.IsNullOrWhiteSpace(columna)) return false;
        // The match ignores case and outer spaces, so " subtotal " counts as a money column.
        foreach (var c in ColumnasDeDinero)
            if (string.Equals(c, columna.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// El nombre de archivo de la orden: el folio sin caracteres no válidos (o «OC» si no queda
    /// nada), el sufijo de la copia sin importes y la extensión.
    /// </summary>
    public static string NombreArchivo(string folio, PapelOrdenCompra? papel, string extension)
    {
        // Control characters below space and path or wildcard characters are removed; a folio of
        // "A/12:3" becomes "A123".
        var nombre = string.Concat((folio ?? string.Empty).Trim().Where(c => c >= ' ' && CaracteresNoValidosEnArchivo.IndexOf(c) < 0)).Trim();
        // "OC" prevents names like "OrdenCompra_.pdf" when the folio is empty or becomes empty
        // after cleaning.
        if (nombre.Length == 0) nombre = "OC";

        // Accepts the extension with or without a leading dot; an empty one leaves the name with
        // no extension.
        var ext = (extension ?? string.Empty).Trim().TrimStart('.');
        // Only a copy with none of the three amounts gets the suffix; a null papel is named like a
        // full copy.
        var sufijo = papel is { SinImportes: true } ? SufijoSinImportes : string.Empty;

        return $"OrdenCompra_{nombre}{sufijo}{(ext.Length > 0 ? "." + ext : string.Empty)}";
    }

    /// <summary>
    /// Se le pone a la copia sin importes para que el archivo se distinga de la copia completa.
    /// </summary>
    public const string SufijoSinImportes = "_SinPrecios";

    /// <summary>Lo que un nombre de archivo no admite: barras, dos puntos, comillas, comodines y similares.</summary>
    const string CaracteresNoValidosEnArchivo = @"\/:*?""<>|";
}
