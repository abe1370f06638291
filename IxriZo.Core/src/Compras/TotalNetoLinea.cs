using IxriZo.Core.Ventas;

namespace IxriZo.Core.Compras;

/// <summary>
/// TOTAL NETO por renglón de una compra 42 - Traer desde XML: lo que cuestan
/// las mercancías, ANTES de impuestos, sin gastos externos repartidos, y que la
/// suma cuadre con el total del documento.
///
/// ES DINERO Y ES IMPUESTO: el neto de una línea alimenta el costo del inventario
/// y, utilidad incluida, el precio de venta. Se calcula con el MISMO motor que
/// factura la venta (VentaCalculo), partiendo de utilidad CERO: neto = total −
/// IVA − IEPS de cada renglón. Así el neto y el IVA que mostramos salen del mismo
/// cálculo y siempre casan entre sí.
///
/// EL AJUSTE ES UN CENTAVO, NO EL FLETE: si la suma de los netos difiere del
/// total del documento por redondeo (lo normal son centavos), la diferencia se
/// carga al renglón de mayor importe para que el documento cuadre. Igual que el
/// total de la factura electrónica.
/// </summary>
public static class TotalNetoLinea
{
    public const int Decimales = 2;

    /// <summary>
    /// Calcula el neto de cada línea del costeo. Las líneas sin cantidad o sin
    /// precio no se costean y el importe queda VACÍO, no en cero: un cero se
    /// imprime y se lee como «cuesta cero», que no es verdad.
    /// </summary>
    public static NetoDocumento Calcular(IReadOnlyList<VentaCalculo.LineaInput> lineas)
    {
        if (lineas == null || lineas.Count == 0)
            return new NetoDocumento(Array.Empty<NetoLinea>(), 0m, 0,
                "El documento no tiene renglones que costear.");

        // The target is costed over all lines in a single pass, while each line below is costed
        // alone. The gap between that target and the sum of rounded lines is the rounding that the
        // adjustment later absorbs.
        var objetivo = R(VentaCalculo.Calcular(lineas, 0m, 0m).Total);
        var netos = new List<NetoLinea>(lineas.Count);
        var sinCostear = 0;
        var sumaLineas = 0m;

        for (var i = 0; i < lineas.Count; i++)
        {
            var l = lineas[i];
            // A line is left uncosted when its quantity is zero or negative, or when both its unit
            // price and its ImporteObjetivo are zero or less. A null ImporteObjetivo counts as
            // zero. Such lines keep zeros and the SinCostear flag, and they add nothing to the
            // sum.
            if (l.Cantidad <= 0m || (l.PrecioUnitario <= 0m && (l.ImporteObjetivo ?? 0m) <= 0m))
            {
                netos.Add(new NetoLinea(i, 0m, 0m, 0m, 0m, true));
                sinCostear++;
                continue;
            }
            // Each line goes through the same engine as a one-line document with zero profit. Its
            // IVA and IEPS are therefore exactly what the sale would compute for it.
            var unitario = VentaCalculo.Calcular(new[] { l }, 0m, 0m);
            var total = R(unitario.Total);
            var iva = R(unitario.Iva);
            var ieps = R(unitario.Ieps);
            var neto = R(total - iva - ieps);
            netos.Add(new NetoLinea(i, neto, iva, ieps, total, false));
            // The running sum uses the line total, with taxes, because it is compared against the
            // document total.
            sumaLineas += total;
        }

        // AJUSTE DE CENTAVOS: una sola vez, y al renglón de mayor importe, igual
        // que el total de la factura electrónica.
        var diferencia = R(objetivo - sumaLineas);
        if (diferencia != 0m && netos.Count > 0)
        {
            // If every line is uncosted, no line is picked and no adjustment is made. The
            // difference is then left out of the sum.
            var indiceMayor = -1;
            var mayorImporte = decimal.MinValue;
            for (var i = 0; i < netos.Count; i++)
            {
                if (netos[i].SinCostear) continue;
                // The strict comparison means that on a tie the first line wins. Example: the
                // target is 100.00 and the rounded lines add to 99.99, so 0.01 is added to the
                // line with the largest amount.
                if (netos[i].Neto > mayorImporte) { mayorImporte = netos[i].Neto; indiceMayor = i; }
            }
            if (indiceMayor >= 0)
            {
                var n = netos[indiceMayor];
                // El centavo se carga a la base y al importe del renglón; los
                // impuestos quedan como los calculó el motor.
                netos[indiceMayor] = new NetoLinea(n.Indice, R(n.Base + diferencia), n.Iva, n.Ieps,
                    R(n.Neto + diferencia), false);
                // The sum is moved by the same difference, so after the adjustment it equals the
                // target.
                sumaLineas = R(sumaLineas + diferencia);
            }
        }

        var motivo = sinCostear == 0
            ? "Cada renglón con su impuesto; la suma cuadra con el total del documento."
            : $"{sinCostear} renglón(es) sin costear —cantidad o costo sin capturar—: su importe "
              + "queda VACÍO, no en cero.";
        return new NetoDocumento(netos, R(sumaLineas), sinCostear, motivo);
    }

    /// <summary>
    /// ¿La suma de los netos cuadra con el TOTAL del documento? Tolerancia de
    /// medio centavo.
    /// </summary>
    public static bool Cuadra(NetoDocumento d, decimal totalBrutoDocumento)
        => Math.Abs(d.Suma - R(totalBrutoDocumento)) < 0.005m;

    /// <summary>
    /// Midpoint values round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal R(decimal d) => Math.Round(d, Decimales, MidpointRounding.AwayFromZero);
}
