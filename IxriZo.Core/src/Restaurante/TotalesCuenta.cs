using System.Collections.Generic;
using System;

namespace IxriZo.Core.Restaurante
{
    /// <summary>
    /// Un renglón del bloque de totales de la cuenta: «Subtotal:», «Descuento:» o «Cargo:», y el renglón
    /// de cierre («TOTAL:» o el rótulo que se pida).
    /// </summary>
    public readonly record struct RenglonTotalCuenta(string Rotulo, decimal Importe, bool Resta = false, bool EsTotal = false);

    /// <summary>
    /// Subtotal, descuento o cargo, y total de una cuenta, para el bloque de totales.
    /// </summary>
    public static class TotalesCuenta
    {
        public const string RotuloSubtotal = "Subtotal:";
        public const string RotuloDescuento = "Descuento:";
        public const string RotuloCargo = "Cargo:";
        public const string RotuloTotal = "TOTAL:";

        /// <summary>
        /// Rótulo del renglón final cuando el cobro es mayor que el total de la venta.
        /// </summary>
        public const string RotuloAPagar = "A PAGAR:";

        /// <summary>
        /// El precio unitario de una partida: su importe entre la cantidad, o el respaldo cuando la
        /// cantidad es cero.
        /// </summary>
        /// <param name="importeCompleto">El importe de la partida ANTES del descuento general.</param>
        /// <param name="cantidad">Las cantidades fraccionarias existen (kg 0.5), así que no es entero.</param>
        /// <param name="respaldo">El precio a usar cuando la cantidad es cero.</param>
        public static decimal PrecioUnitario(decimal importeCompleto, decimal cantidad, decimal respaldo)
            => cantidad != 0
                ? Math.Round(importeCompleto / cantidad, 2, MidpointRounding.AwayFromZero)
                : respaldo;

        /// <param name="rotuloTotal">Rótulo del renglón de cierre. Por default «TOTAL:».</param>
        /// <param name="sumaImportes">La suma de los importes guardados en la cuenta.</param>
        /// <param name="total">El total de la cuenta.</param>
        public static IReadOnlyList<RenglonTotalCuenta> Renglones(decimal sumaImportes, decimal total,
            string rotuloTotal = RotuloTotal)
        {
            // Both amounts are rounded first so the discount is worked out from what is shown:
            // 100.005 and 90.004 give 100.01 − 90.00 = 10.01.
            var sumaRedondeada = Math.Round(sumaImportes, 2, MidpointRounding.AwayFromZero);
            var totalRedondeado = Math.Round(total, 2, MidpointRounding.AwayFromZero);
            var descuento = sumaRedondeada - totalRedondeado;

            var renglones = new List<RenglonTotalCuenta>();
            // With no difference, only the total row is produced and no subtotal row.
            if (descuento > 0)
            {
                renglones.Add(new(RotuloSubtotal, sumaRedondeada));
                renglones.Add(new(RotuloDescuento, descuento, Resta: true));
            }
            else if (descuento < 0)
            {
                // El total pasa de la suma de los importes: la diferencia se muestra como cargo.
                renglones.Add(new(RotuloSubtotal, sumaRedondeada));
                // The charge is stored as a positive amount without Resta: a sum of 90 and a total
                // of 100 gives Cargo 10.
                renglones.Add(new(RotuloCargo, -descuento));
            }

            // The closing row always comes last and is the only one marked EsTotal.
            renglones.Add(new(rotuloTotal, totalRedondeado, EsTotal: true));
            return renglones;
        }
    }
}
