using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

// ==================================================================================
//  PRORRATEO DE GASTOS DE COMPRA
// ----------------------------------------------------------------------------------
//  Cuando en una factura del proveedor llegan renglones de flete, maniobras o
//  entrega, esos gastos se reparten entre las mercancías que amparan — y se meten
//  al COSTO de cada una: un flete de 200 pesos en una compra de 2,200 cuesta el
//  grano ya entregado $10 más. Sin eso el costo de los productos queda por debajo
//  de lo que de verdad ganán al comprar, y el margen y la valorización del
//  inventario salen mal.
//
//  Esto ya lo hacía el sistema PADRE: en el detalle de la compra los renglones
//  CARGO_000N ("GASTO FLETES: $200.00","CARGO SOLIDOS: $361.60", línea
//  concepto_producto=5) llevan un campo "Prorrateo?" y, al marcarlo, «el costo
//  del cargo se incluirá en el costo promedio del producto seleccionado». Al
//  etiquetar el flete que dictó un cliente por SIIE se decidió ESTE criterio.
//
//  Este archivo es la aritmética pura: wxPython/WinForms-agnóstica y sin tocar la
//  base — como los modelos del Cotejo, para repartirse 1:1 en Android. Entra la
//  pinta de la compra (cada renglón de mercancía: cantidad e importe) y el total de
//  los renglones de gasto; sale CUÁNTO le toca a cada uno y cuánto se le pega a su
//  costo unitario.
// ==================================================================================

/// <summary>
/// Reparte el gasto de una compra (flete, entrega, maniobras) entre sus
/// renglones de mercancía. Se reparte por IMPORTE — que en grano se confunde
/// con el peso, porque el grano se vende por kilo — y, si todos los renglones
/// vinieron en CERO pesos, por CANTIDAD: el gasto tiene que llegar a algún
/// lado, y repetir el costo en todo lo que amparó es siempre un gasto de menos.
/// </summary>
public static class ProrrateoCompra
{
    /// <summary>
    /// Decimales con los que SIIE guarda los costos (SIIE lo imprime a 6,
    /// pero es su propia escala). En IxriZo el costo es decimal(18,4): más
    /// allá de la centésima no hay precisión que guardar, y redondear acá —
    /// y no en la base — deja que una línea cuadre al centavo.
    /// </summary>
    public const int DecimalesCosto = 4;

    /// <param name="lineas">Renglones de MERCANCÍA de la compra (los conceptos 1 y 3).</param>
    /// <param name="gastoTotal">
    /// Lo que el renglón de gasto VINO diciendo: en SIIE los cargos vienen con
    /// el IVA ya incluido, así que el gasto es el de ahí y ya — no se le suma
    /// nada (si se le sumara se sacaría doble). Captura manual, que no trae IVA,
    /// lo que se capture. Los cargos son sin descuento.
    /// </param>
    /// <param name="criterio">El que sugiere quien captura; sin datos con qué
    /// usarlo, se cae cada renglón al otro y se avisa.</param>
    /// <returns>
    /// El plan; si nada se reparte, un plan No con el <see cref="Plan.Motivo"/>.
    /// </returns>
    public static Plan Repartir(
        IReadOnlyList<Linea> lineas, decimal gastoTotal, CriterioProrrateo criterio)
    {
        // Null or empty lines return a plan that does not apply; a zero expense returns
        // Aplica=false with no message, so callers must check Motivo rather than Aplica to tell
        // the two apart.
        if (lineas == null || lineas.Count == 0)
            return Plan.No("La compra no tiene renglones sobre los que repartir el gasto.");

        // Sin nada que repartir no hay plan que aplicar: el gasto se pone tal cual.
        if (gastoTotal == 0m)
            return new Plan(false, Array.Empty<Reparto>(), criterio, string.Empty);

        CriterioProrrateo usado = criterio;
        decimal[] pesos = Pesos(lineas, usado);
        decimal sumaPesos = pesos.Sum();

        // Todos en cero en el pariente: se cae al otro criterio y se avisa. Es el
        // caso de la factura «de una línea»: el flete de $200 de la toma a $150
        // el kilo en 1,200 kilos — el $200 no es el 11 % del precio del grano.
        if (sumaPesos <= 0m)
        {
            // The switch happens only once. If the fallback also sums to zero, the next check
            // rejects the purchase, so both criteria are never tried in a loop.
            usado = criterio == CriterioProrrateo.PorImporte
                ? CriterioProrrateo.PorCantidad
                : CriterioProrrateo.PorImporte;
            pesos = Pesos(lineas, usado);
            sumaPesos = pesos.Sum();
        }

        // Ni importe ni cantidad en ningún renglón: no hay sobre qué repartir.
        if (sumaPesos <= 0m)
            return Plan.No("Los renglones de la compra no tienen ni importe ni "
                + "cantidad: no hay sobre qué repartir el gasto. Captúrelos antes "
                + "de agregar el flete.");

        var parte = new decimal[lineas.Count];
        decimal repartido = 0m;
        for (int i = 0; i < lineas.Count; i++)
        {
            // Each share is rounded to cents on its own. For example, 100.00 over three equal
            // weights gives 33.33 each, which adds up to 99.99 and leaves 0.01 for the heaviest
            // line.
            parte[i] = Math.Round(gastoTotal * (pesos[i] / sumaPesos),
                                  2, MidpointRounding.AwayFromZero);
            repartido += parte[i];
        }

        // El redondeo deja unos centavos sueltos (el total no se reparte en partes
        // justas). Se le prestan al renglón que MÁS pesa —el que trae la mayor
        // proporción—, que es el que menos se deforma con el redondeo.
        decimal sobrante = gastoTotal - repartido;
        // The leftover can be negative when rounding goes up, so it is added with its sign. After
        // this step the parts always sum exactly to gastoTotal.
        if (sobrante != 0m)
        {
            // On ties the first line with the largest weight wins, because only a strictly greater
            // weight replaces it.
            int mayor = 0;
            for (int i = 1; i < pesos.Length; i++)
                if (pesos[i] > pesos[mayor]) mayor = i;
            // A line with Cantidad 0 can still receive this leftover, but its per-unit extra stays
            // 0 below, so those cents land in Gasto without reaching unit cost.
            parte[mayor] += sobrante;
        }

        var repartos = new List<Reparto>(lineas.Count);
        for (int i = 0; i < lineas.Count; i++)
        {
            // El gasto dividido entre lo que amparó: ESO es lo que se le pega a un
            // peso del producto. La cantidad en 0 (renglón en cero, o todos los
            // renglones a peso) deja el costo como estaba.
            decimal extra = lineas[i].Cantidad > 0m
                ? Math.Round(parte[i] / lineas[i].Cantidad, DecimalesCosto,
                             MidpointRounding.AwayFromZero)
                : 0m;
            repartos.Add(new Reparto(lineas[i].Indice, parte[i], extra));
        }

        // Motivo is filled only when the fallback criterio was used. It names the criterio
        // actually used and the one that had no data.
        string motivo = usado != criterio
            ? $"El gasto se repartió por {(usado == CriterioProrrateo.PorCantidad ? "CANTIDAD" : "IMPORTE")}: "
              + $"los renglones no tienen {(criterio == CriterioProrrateo.PorImporte ? "importe" : "cantidad")} "
              + "con qué repartir por el criterio elegido."
            : string.Empty;

        return new Plan(true, repartos, usado, motivo);
    }

    /// <summary>
    /// Negative amounts or quantities count as weight zero, so a credit line never pulls expense
    /// away from the other lines.
    /// </summary>
    private static decimal[] Pesos(IReadOnlyList<Linea> lineas, CriterioProrrateo criterio)
    {
        var pesos = new decimal[lineas.Count];
        for (int i = 0; i < lineas.Count; i++)
        {
            decimal v = criterio == CriterioProrrateo.PorImporte
                ? lineas[i].Importe
                : lineas[i].Cantidad;
            pesos[i] = v > 0m ? v : 0m;
        }
        return pesos;
    }

    /// <summary>Lee el criterio del texto con que viene de la pantalla/la app.</summary>
    public static CriterioProrrateo LeerCriterio(string valor)
    {
        var t = (valor ?? string.Empty).Trim();
        // Only "CANTIDAD" in any case, or "1", selects PorCantidad. Any other text, including null
        // or empty, falls back to PorImporte.
        return t.Equals("CANTIDAD", StringComparison.OrdinalIgnoreCase) || t == "1"
            ? CriterioProrrateo.PorCantidad
            : CriterioProrrateo.PorImporte;
    }

    /// <summary>Un renglón de mercancía de la compra por repartir.</summary>
    public readonly record struct Linea(int Indice, decimal Cantidad, decimal Importe);

    /// <summary>
    /// El gasto que le toca a un renglón y cuánto se le pega a su costo por unidad.
    /// </summary>
    public readonly record struct Reparto(int Indice, decimal Gasto, decimal CostoExtraUnitario);

    /// <summary>El plan de un gasto de compra.</summary>
    public readonly record struct Plan(
        bool Aplica, IReadOnlyList<Reparto> Repartos, CriterioProrrateo CriterioUsado, string Motivo)
    {
        /// <summary>No se reparte nada; <paramref name="motivo"/> es lo que se le muestra a quien captura.</summary>
        public static Plan No(string motivo)
            => new(false, Array.Empty<Reparto>(), CriterioProrrateo.PorImporte, motivo);
    }
}
