using IxriZo.Configuracion;
using IxriZo.Core.Articulos;
using static IxriZo.Articulos.CalculosPrecio;
using static IxriZo.Core.Articulos.ConvencionPrecioVenta;

namespace IxriZo.Articulos;

/// <summary>
/// Convierte entre el precio que se guarda en <c>PrecioBase</c> y el neto (con impuestos) o la base que se
/// muestran y capturan, según si los precios se guardan con impuestos.
/// </summary>
public static class PrecioGuardado
{
    /// <summary>
    /// Convierte el precio <b>GUARDADO</b> a NETO (impuestos incluidos) — la cifra que se <b>muestra</b> en
    /// todas las pantallas de precios. No deriva del calculado: deriva de lo que se guardaba, por su convención.
    /// </summary>
    public static decimal NetoDeLoGuardado(decimal guardado, bool precioIncluyeImpuesto,
        decimal iva, decimal iepsTasa, decimal iepsCuota)
    {
        var conv = DeActualizarPrecios(precioIncluyeImpuesto);
        // Whether to add taxes depends on the convention's read-side conversion, not directly on
        // the flag.
        return conv.AlCargar(conv.GuardaConImpuestos) == ConversionPrecioVenta.PonerImpuestos
            ? NetoDesdeBase(guardado, iva, iepsTasa, iepsCuota)   // guardado fiscal → se le suman los impuestos
            : guardado;                                                    // ya se guardaba mostrado = neto
    }

    /// <summary>
    /// La BASE de lo que hay guardado, para ofrecerla como referencia de costo. Si se guardaba con impuestos lo
    /// descuenta; si no, lo guardado ya es la base. Solo para la referencia.
    /// </summary>
    public static decimal BaseDeLoGuardado(decimal guardado, bool precioIncluyeImpuesto,
        decimal iva, decimal iepsTasa, decimal iepsCuota)
        => precioIncluyeImpuesto && guardado > 0m ? BaseDesdeNeto(guardado, iva, iepsTasa, iepsCuota) : guardado;

    /// <summary>
    /// El valor a GUARDAR en PrecioBase a partir de un NETO editado: según la convención al guardar, la base =
    /// neto/(1+imp); si no, el neto.
    /// </summary>
    public static decimal GuardadoDesdeNeto(decimal neto, bool precioIncluyeImpuesto,
        decimal iva, decimal iepsTasa, decimal iepsCuota)
        => DeActualizarPrecios(precioIncluyeImpuesto).AlGuardar == ConversionPrecioVenta.QuitarImpuestos
            ? BaseDesdeNeto(neto, iva, iepsTasa, iepsCuota) : neto;

    /// <summary>
    /// El valor a GUARDAR en PrecioBase a partir de una BASE editada: si los precios incluyen impuestos se
    /// guarda el neto = base × (1+imp); si no, la base.
    /// </summary>
    public static decimal GuardadoDesdeBase(decimal precioBase, bool precioIncluyeImpuesto,
        decimal iva, decimal iepsTasa, decimal iepsCuota)
        => precioIncluyeImpuesto && precioBase > 0m
            ? NetoDesdeBase(precioBase, iva, iepsTasa, iepsCuota) : precioBase;
}
