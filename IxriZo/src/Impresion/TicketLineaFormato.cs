using System;
using System.Globalization;

namespace IxriZo.Impresion;

/// <summary>
/// Formato de renglón de venta en ticket: "3 kg x $100 - 3% = $291"
/// con redondeos a <c>decimales</c> decimales.
/// </summary>
public static class TicketLineaFormato
{
    /// <summary>
    /// The total passed in already has the discount applied, so the unit price is reconstructed
    /// from the gross amount. For example, total 291, discount 9 and quantity 3 give a gross of
    /// 300, a unit price of 100 and 3%.
    /// </summary>
    public static string Renglon(decimal cantidad, decimal total, decimal descuento, string unidad, int decimales)
    {
        string u = string.IsNullOrWhiteSpace(unidad) ? "pza" : unidad.Trim();
        decimal bruto = total + descuento;
        // A quantity of zero or less would make the division fail, so the line total is shown as
        // the unit price instead.
        decimal precioUnit = cantidad > 0m ? Math.Round(bruto / cantidad, decimales) : total;
        string linea = $"{Cant(cantidad)} {u} x {Dinero(precioUnit, decimales)}";
        // The gross amount is checked as well, so the percentage is never computed against a zero
        // or negative base.
        if (descuento > 0m && bruto > 0m)
            linea += $" - {Pct(Porcentaje(total, descuento))}%";
        linea += $" = {Dinero(total, decimales)}";
        return linea;
    }

    /// <summary>Igual que <see cref="Renglon"/> pero sin <c> = $total</c> (p. ej. ticket 22/24 mm).</summary>
    public static string RenglonSinTotal(decimal cantidad, decimal total, decimal descuento, string unidad, int decimales)
    {
        string u = string.IsNullOrWhiteSpace(unidad) ? "pza" : unidad.Trim();
        decimal bruto = total + descuento;
        decimal precioUnit = cantidad > 0m ? Math.Round(bruto / cantidad, decimales) : total;
        string linea = $"{Cant(cantidad)} {u} x {Dinero(precioUnit, decimales)}";
        if (descuento > 0m && bruto > 0m)
            linea += $" - {Pct(Porcentaje(total, descuento))}%";
        return linea;
    }

    /// <summary>Solo cantidad y unidad (p. ej. ticket 22/24 mm); el precio unitario va en DESCRIPCIÓN.</summary>
    public static string RenglonSinPrecio(decimal cantidad, decimal total, decimal descuento, string unidad, int decimales)
    {
        string u = string.IsNullOrWhiteSpace(unidad) ? "pza" : unidad.Trim();
        decimal bruto = total + descuento;
        string linea = $"{Cant(cantidad)} {u}";
        if (descuento > 0m && bruto > 0m)
            linea += $" - {Pct(Porcentaje(total, descuento))}%";
        linea += $" = {Dinero(total, decimales)}";
        return linea;
    }

    /// <summary>
    /// % que resta el descuento respecto al bruto (total + descuento).
    /// </summary>
    public static decimal Porcentaje(decimal total, decimal descuento)
    {
        decimal bruto = total + descuento;
        if (bruto <= 0m)
            return 0m;
        // The percentage is rounded to 2 decimals here, and Pct then drops trailing zeros, so 3.00
        // prints as 3.
        return Math.Round(descuento / bruto * 100m, 2);
    }

    /// <summary>
    /// The invariant culture always gives a comma for thousands and a point for decimals, whatever
    /// the machine's regional settings.
    /// </summary>
    private static string Dinero(decimal v, int dec) => "$" + v.ToString("N" + dec, CultureInfo.InvariantCulture);
    private static string Cant(decimal v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    private static string Pct(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
