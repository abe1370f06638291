using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Matemática pura del análisis de margen por paquete. Compara, pieza a pieza,
/// lo que paga un paquete de compra contra el precio de la lista de venta.
///
/// El precio del paquete trae impuestos incluidos. Antes de medirlo se lleva a
/// la forma en que está fijado el precio de la lista (PrecioEnFormaDeLista).
/// Después pasa por el mismo cálculo de un renglón de ventas
/// (ListaPreciosCosto.Calcular).
///
/// Los precios nuevos salen pieza por pieza, cada renglón con su propio precio de
/// paquete. `Resumir` solo TOTALIZA lo que esos renglones ya calcularon.
///
/// `RepartirTotal` no fija ningún precio: solo REPARTE un total monetario
/// conocido entre renglones, proporcional al peso de cada uno.
///
/// Todo es puro (sin BD, sin UI): la vista solo pinta lo que aquí se calcula.
/// </summary>
public static class PaqueteMargen
{
    /// <summary>
    /// The search probes at most 50 steps of PasoBase on each side of the inverse, so candidates
    /// stay within ±0.0050 of it.
    /// </summary>
    private const int PasosBusqueda = 50;
    private const decimal PasoBase = 0.0001m;

    /// <summary>
    /// Lleva un precio con impuestos a la forma del precio de lista. Primero quita
    /// los impuestos por DIVISIÓN (`ImpuestoIncluido.QuitarAlPrecio`) y redondea a
    /// 4 decimales. Alrededor de esa base busca una que, con los impuestos puestos
    /// y redondeada, cobre exactamente el mismo precio.
    /// Si la lista ya incluye impuestos, el precio no es positivo o todo es exento,
    /// regresa el mismo precio.
    /// </summary>
    public static decimal PrecioEnFormaDeLista(decimal precioConImpuestos, bool listaIncluyeImpuesto,
        decimal tasaIva, string iepsTipoFactor, decimal ieps)
    {
        decimal tasa = Math.Max(0m, tasaIva);
        decimal cuota = Math.Max(0m, ieps);
        if (precioConImpuestos <= 0m || listaIncluyeImpuesto || (tasa <= 0m && cuota <= 0m))
            return precioConImpuestos; // <= 0 / ya en la forma / todo exento: es su mismo precio

        // The target is what the register actually charges: the price with taxes rounded to cents,
        // half away from zero.
        decimal cobrado = Math.Round(precioConImpuestos, 2, MidpointRounding.AwayFromZero);
        // Division alone can leave a 4-decimal base that no longer charges the same cents once
        // taxes are put back and rounded, hence the search below.
        decimal delInverso = Math.Round(ImpuestoIncluido.QuitarAlPrecio(
            precioConImpuestos, tasa, iepsTipoFactor, cuota), 4, MidpointRounding.AwayFromZero);

        for (int pasos = 0; pasos <= PasosBusqueda; pasos++)
        {
            // Desde el redondeo del inverso hacia afuera: en cada paso, primero
            // hacia arriba y luego hacia abajo.
            foreach (int lado in pasos == 0 ? new[] { 1 } : new[] { 1, -1 })
            {
                // Step 0 tries the inverse itself; step 1 tries +0.0001 then -0.0001, and so on
                // outward, so the closest match wins and ties favor the higher price.
                decimal candidata = delInverso + lado * pasos * PasoBase;
                // A search near a tiny price can cross zero; non-positive candidates are skipped
                // rather than ending the search.
                if (candidata <= 0m) continue;

                decimal siCobra = PrecioCobrado.PorPieza(candidata, false, true, tasa, iepsTipoFactor, cuota);
                if (siCobra == cobrado) return candidata;
            }
        }
        // The inverse is returned unchanged here, so the result may charge a cent more or less
        // than the package price.
        return delInverso; // ninguna candidata cobra el mismo precio: se queda el inverso
    }

    /// <summary>
    /// Totaliza el paquete. Suma los montos al precio actual (o al del paquete si
    /// no hay precio actual) y al precio del paquete, con su diferencia en dinero y
    /// en porcentaje. Calcula también la utilidad global del paquete y la actual
    /// cuando todos los renglones traen los datos necesarios.
    /// </summary>
    public static ResumenPaquete Resumir(IReadOnlyList<(decimal Cantidad, RenglonPaquete Renglon)> renglones, BaseMargen metodo)
    {
        // Null rows and rows with zero or negative quantity drop out of every total, including the
        // all-rows checks below.
        var validos = (renglones ?? Array.Empty<(decimal Cantidad, RenglonPaquete Renglon)>())
            .Where(x => x.Renglon is not null && x.Cantidad > 0m)
            .ToList();

        // Rows without a current price count at the package price, so they add nothing to the
        // difference.
        decimal montoPaquete = validos.Sum(x => x.Cantidad * (x.Renglon.PrecioActualConImpuestos
                                                              ?? x.Renglon.PrecioPaqueteConImpuestos));
        decimal montoAPaquete = validos.Sum(x => x.Cantidad * x.Renglon.PrecioPaqueteConImpuestos);
        decimal difMonto = montoPaquete - montoAPaquete;

        // The percent is taken over the current amount; with no positive amount it is null, not
        // zero.
        decimal? difPct = montoPaquete > 0m ? R2(difMonto / montoPaquete * 100m) : (decimal?)null;

        // La utilidad se mide sin impuestos: costo y precio en la misma forma.
        decimal? utilidadPaquete = null, utilidadActual = null;
        // Utility is all-or-nothing: one row without cost leaves both utilities null, since a
        // partial cost total would overstate the margin.
        if (validos.Count > 0 && validos.All(x => x.Renglon.Costo is not null))
        {
            decimal costoTotal = validos.Sum(x => x.Cantidad * x.Renglon.Costo!.Value);

            decimal? margenAPaquete = MargenBase.DeVenta(validos.Sum(x => x.Cantidad * x.Renglon.PrecioPaqueteSinImpuestos), costoTotal, metodo);
            utilidadPaquete = margenAPaquete is decimal vPaquete ? R2(vPaquete) : null;

            if (validos.All(x => x.Renglon.PrecioActualSinImpuestos is not null))
            {
                decimal? margenActual = MargenBase.DeVenta(validos.Sum(x => x.Cantidad * x.Renglon.PrecioActualSinImpuestos!.Value), costoTotal, metodo);
                utilidadActual = margenActual is decimal vActual ? R2(vActual) : null;
            }
        }

        return new ResumenPaquete(montoPaquete, montoAPaquete, difMonto, difPct, utilidadPaquete, utilidadActual);
    }

    /// <summary>
    /// Precio normal de lista versus precio por paquete: se COBRA el menor de los
    /// dos, para que un paquete nunca cueste más por pieza que sueltas.
    /// </summary>
    public static decimal PrecioACobrar(decimal precioPaqueteLista, decimal precioNormalLista)
    {
        // A non-positive normal price means there is none to compare against, so the package price
        // stands even if it is zero.
        if (precioNormalLista <= 0m) return precioPaqueteLista;
        return Math.Min(precioPaqueteLista, precioNormalLista);
    }

    /// <summary>
    /// Evalúa UN renglón del paquete contra sus precios de lista.
    /// </summary>
    public static RenglonPaquete Calcular(decimal? precioListaActual, decimal precioPaqueteConImpuestos,
        decimal? costo, ListaPreciosCosto.Fiscal fiscal, ListaPreciosCosto.ImpuestosCaja caja,
        BaseMargen metodo, decimal minimoMarkupPct, bool conCostos)
    {
        var (tasaIva, iepsFactor, iepsTasa) = Tasas(fiscal, caja);

        // El precio actual de lista: con impuestos y sin ellos, por el mismo
        // cálculo de un renglón de ventas.
        decimal? actualConImpuestos = null, actualSinImpuestos = null;
        if (precioListaActual is decimal actual && actual > 0m)
        {
            // Passing the current list price through the same sales-row calculation keeps both
            // figures on the same rounding as a real sale.
            var riel = ListaPreciosCosto.Calcular(actual, null, null, null, fiscal, caja);
            actualConImpuestos = riel.PrecioNeto;
            actualSinImpuestos = riel.PrecioSinImpuestos;
        }

        // El precio del paquete en la forma del precio de la lista, y de ahí por
        // el mismo cálculo de la lista.
        decimal paqueteConImpuestos = 0m, paqueteSinImpuestos = 0m;
        if (precioPaqueteConImpuestos > 0m)
        {
            decimal delPaquete = PrecioEnFormaDeLista(precioPaqueteConImpuestos, fiscal.PrecioIncluyeImpuesto,
                tasaIva, iepsFactor, iepsTasa);
            var riel = ListaPreciosCosto.Calcular(delPaquete, null, null, null, fiscal, caja);
            // A null from the calculation becomes 0, which the checks below treat as no package
            // price.
            paqueteConImpuestos = riel.PrecioNeto ?? 0m;
            paqueteSinImpuestos = riel.PrecioSinImpuestos ?? 0m;
        }

        // El margen mide el precio actual contra el costo; la utilidad, el precio
        // del paquete contra el costo.
        decimal? filaCosto = conCostos && costo is > 0m ? costo : null;
        var margen = filaCosto is decimal costoRenglon && actualSinImpuestos is decimal actualPelones
            ? Pct(actualPelones, costoRenglon, metodo)
            : null;
        var utilidad = filaCosto is decimal costoUtilidad
            ? (paqueteSinImpuestos > 0m ? Pct(paqueteSinImpuestos, costoUtilidad, metodo) : null)
            : null;

        JuicioMargen juicio;
        string motivo;
        // With costs disabled the motive stays empty, so the view shows no warning for a missing
        // cost.
        if (filaCosto is not decimal coste || paqueteSinImpuestos <= 0m)
        {
            juicio = JuicioMargen.SinDato;
            motivo = conCostos ? "Sin costo capturado: no se puede medir el margen." : string.Empty;
        }
        else if (paqueteSinImpuestos < coste)
        {
            juicio = JuicioMargen.BajoCosto;
            motivo = "Queda por debajo de su costo: cada pieza pierde dinero.";
        }
        else
        {
            // Only the BajoMinimo verdict is carried over; any other verdict from the rule counts
            // as correct.
            var decision = MargenMinimoRegla.Evaluar(paqueteSinImpuestos, coste, minimoMarkupPct, "", true, metodo);
            juicio = decision.Veredicto == VeredictoMargen.BajoMinimo ? JuicioMargen.BajoMinimo : JuicioMargen.Correcto;
            motivo = juicio == JuicioMargen.BajoMinimo ? decision.Motivo : string.Empty;
        }

        return new RenglonPaquete(actualConImpuestos, actualSinImpuestos,
            paqueteConImpuestos, paqueteSinImpuestos, filaCosto, margen, utilidad, juicio, motivo);
    }

    /// <summary>
    /// Reparte un total entre los renglones, proporcional al peso de cada uno
    /// (cantidad × peso). El residuo del redondeo se le cede al renglón de una
    /// sola pieza con el mayor peso, para no pasarse ni faltarle al total.
    /// </summary>
    public static IReadOnlyList<decimal> RepartirTotal(decimal total, IReadOnlyList<(decimal Cantidad, decimal Peso)> renglones)
    {
        var filas = renglones ?? Array.Empty<(decimal Cantidad, decimal Peso)>();
        decimal[] precios = new decimal[filas.Count];
        // Negative quantities and weights count as zero toward the total weight.
        decimal sumaPeso = filas.Sum(x => Math.Max(0m, x.Cantidad) * Math.Max(0m, x.Peso));
        if (total <= 0m || sumaPeso <= 0m) return precios;

        for (int i = 0; i < filas.Count; i++)
            precios[i] = R2(Math.Max(0m, filas[i].Peso) * total / sumaPeso);

        // The check multiplies by quantity: with weights 1 and 2, quantities 1 each, total 10
        // gives 3.33 and 6.67, summing exactly 10.00.
        decimal dif = total - filas.Select((x, i) => x.Cantidad * precios[i]).Sum();
        if (dif != 0m)
        {
            int receptor = -1;
            for (int i = 0; i < filas.Count; i++)
            {
                // Only a one-piece row can absorb the residue exactly, because adding it to a row
                // with quantity above one would multiply it; a row whose price would drop to zero
                // or below is skipped.
                if (filas[i].Cantidad != 1m || precios[i] + dif <= 0m) continue;
                if (receptor < 0 || filas[i].Peso > filas[receptor].Peso) receptor = i;
            }
            // With no one-piece row able to take it, the residue stays and the sum can differ from
            // the total by a few cents.
            if (receptor >= 0) precios[receptor] += dif;
        }
        return precios;
    }

    /// <summary>
    /// El menor precio sin impuestos que, con los impuestos de su fiscal puestos,
    /// libra el margen mínimo contra el costo. Sube de centavo en centavo; null si
    /// el costo no es positivo o no se alcanza en la búsqueda.
    /// </summary>
    public static decimal? PrecioMinimoConImpuestos(decimal costo, decimal minimoMarkupPct,
        ListaPreciosCosto.Fiscal fiscal, ListaPreciosCosto.ImpuestosCaja caja)
    {
        if (costo <= 0m) return null;

        var (tasaIva, iepsFactor, iepsTasa) = Tasas(fiscal, caja);
        bool conImpuestos = tasaIva > 0m || iepsTasa > 0m;

        decimal minimo = Math.Max(0m, minimoMarkupPct);
        // Minimum 30% over cost 10 gives 13.00 as the target before taxes.
        decimal aLograr = costo * (1m + minimo / 100m);
        decimal basePelones = conImpuestos ? ImpuestoIncluido.PonerAlPrecio(aLograr, tasaIva, iepsFactor, iepsTasa) : aLograr;

        // De centavo en centavo: el primero que libra el margen es el piso.
        decimal candidata = Math.Max(0.01m, Math.Floor(basePelones * 100m) / 100m - 0.05m);

        // 400 steps cover at most $4.00 above the start; a floor beyond that gives null.
        for (int subida = 0; subida < 400; subida++)
        {
            // Lo que queda COBRADO por pieza.
            decimal cobrado = conImpuestos
                ? ImpuestoIncluido.PrecioDelRenglon(candidata, tasaIva, iepsFactor, iepsTasa)
                : R2(candidata);

            if (cobrado >= costo && MargenMinimoRegla.Margen(cobrado, costo) >= minimo) return candidata;

            candidata += 0.01m;
        }
        return null;
    }

    /// <summary>
    /// Las tasas con las que el fiscal PAGA, o cero si la caja no emite ese
    /// impuesto.
    /// </summary>
    private static (decimal tasaIva, string iepsFactor, decimal iepsTasa) Tasas(ListaPreciosCosto.Fiscal fiscal, ListaPreciosCosto.ImpuestosCaja caja)
    {
        decimal iva = caja.UsaIva ? Math.Max(0m, fiscal.TasaIva) : 0m;
        // A positive IEPS quota takes precedence over the IEPS rate, and the factor name follows
        // that choice.
        bool cuota = fiscal.IepsCuota > 0m;
        decimal iepsTasa = caja.UsaIeps ? Math.Max(0m, cuota ? fiscal.IepsCuota : fiscal.IepsTasa) : 0m;
        return (iva, cuota ? "Cuota" : "Tasa", iepsTasa);
    }

    private static decimal? Pct(decimal precioSinImpuestos, decimal costo, BaseMargen metodo)
        => MargenBase.Porcentaje(precioSinImpuestos, costo, metodo) is decimal v ? R2(v) : null;

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
