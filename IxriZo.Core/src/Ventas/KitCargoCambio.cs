using System.Globalization;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Cargo con el que un cambio aumenta lo que pagará el cliente: el sobreprecio
/// de sustituir un componente — un color, un sabor, un empaque de otro
/// volumen. Va amarrado a UN componente, para poder quitarlo otra vez si el
/// cambio se deshace. Se cobra el precio que adoptó el cambio o, si no lo hay,
/// el de la tarifa general de la caja; nunca menos de cero.
/// </summary>
/// Guardado es el precio que el cambio adoptó (NULL si la partida se hizo con
/// la receta sin tocar); SegunTarifa el de la «tarifa general» de la caja,
/// para cuando no hay guardado.
public sealed record CargoComponente(decimal? Guardado, decimal SegunTarifa);

/// <summary>
/// Precio unitario y descuento que toman los componentes de un kit cuando los
/// cargos que se le cobran — cambios de sabor o de componente — suben o
/// bajan.
/// </summary>
public sealed record AjusteKit(decimal PrecioUnitario, decimal Descuento);

/// <summary>
/// Cálculos del cobro del cambio. Reglas de negocio — clase pura, sin
/// dependencias de Windows ni UI.
/// </summary>
public static class KitCargoCambio
{
    /// <summary>Suma el cargo que aporta cada componente: el precio que adoptó
    /// el cambio si lo hay y, si no, el de la tarifa general; un cargo negativo
    /// cuenta como cero.</summary>
    public static decimal Cargos(IEnumerable<CargoComponente> componentes)
        => (componentes ?? Enumerable.Empty<CargoComponente>())
            .Where(c => c != null)
            .Sum(c => Math.Max(0m, c.Guardado ?? c.SegunTarifa));

    /// <summary>
    /// Pasa la partida de un cargo del kit a otro: el precio unitario cambia en
    /// la diferencia de cargos, el descuento se escala en proporción al nuevo
    /// precio (redondeado a centavos) y no puede pasar del total de la partida
    /// ni quedar negativo. Si el precio no cambia, todo queda igual. NULL
    /// cuando el ajuste dejaría el precio en negativo.
    /// </summary>
    public static AjusteKit? Ajustar(decimal precioUnitario, decimal cantidad,
        decimal descuento, decimal cargosAnteriores, decimal cargosNuevos)
    {
        decimal nuevoPrecio = precioUnitario - cargosAnteriores + cargosNuevos;
        // Null rather than an exception, so the caller can show MensajePrecioNegativo instead of
        // applying the change.
        if (nuevoPrecio < 0m)
            return null;
        // An unchanged price returns the discount untouched, without rounding or capping.
        if (nuevoPrecio == precioUnitario)
            return new AjusteKit(precioUnitario, descuento);
        decimal nuevoDescuento = descuento;
        // The discount is scaled by the ratio of new to old price. For example, a price of 100
        // with a discount of 10 that moves to 110 gives a discount of 11.00. The guard on the old
        // price avoids dividing by zero. With a zero old price, the discount is left as is and
        // only capped below.
        if (nuevoDescuento > 0m && precioUnitario > 0m)
            nuevoDescuento = Math.Round(nuevoDescuento * nuevoPrecio / precioUnitario,
                2, MidpointRounding.AwayFromZero);
        // The cap is the rounded line total: 110 × 3 = 330.00. A new price of zero makes the cap
        // zero, so any discount is cleared.
        decimal tope = Math.Round(nuevoPrecio * cantidad, 2, MidpointRounding.AwayFromZero);
        if (nuevoDescuento > tope)
            nuevoDescuento = tope;
        // Only a negative discount passed in can reach here, since scaling runs only for positive
        // values.
        if (nuevoDescuento < 0m)
            nuevoDescuento = 0m;
        return new AjusteKit(nuevoPrecio, nuevoDescuento);
    }

    /// <summary>Aviso para cuando un cambio se lleva la partida a negativo
    /// porque su precio se rebajó a mano. El «no se pudo» encabeza la frase:
    /// es lo que dice qué salió mal antes del porqué.</summary>
    public static string MensajePrecioNegativo(string nombreKit, decimal cargosAnteriores, decimal precioQuedaria)
    {
        // A fixed culture keeps the currency text the same whatever the machine's regional
        // settings are.
        var mx = CultureInfo.GetCultureInfo("es-MX");
        return $"No se pudo cambiar lo que lleva «{(nombreKit ?? string.Empty).Trim()}»: quitar el cargo por cambio de {cargosAnteriores.ToString("C2", mx)} dejaría la partida en {precioQuedaria.ToString("C2", mx)}, porque su "
            + "precio se rebajó a mano. Borre la partida y captúrela otra vez.";
    }
}
