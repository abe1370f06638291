using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Clientes
{
    /// <summary>
    /// Matemática PURA de los puntos POR LÍNEA de venta: un factor editable por producto que
    /// multiplica la base con la que ese producto acumula fidelidad.
    /// </summary>
    /// <remarks>
    /// Cada renglón aporta su base ponderada (importe × factor) SIN redondear; los puntos se
    /// calculan sobre la suma y luego se reparten entre los renglones de modo que la columna
    /// sume exactamente el total.
    /// </remarks>
    public static class PuntosLineaCalculo
    {
        /// <summary>
        /// Factor efectivo de una línea: el capturado si es positivo; si no (0, negativo o
        /// ausente), 1 = neutro, así un producto sin factor no cambia nada.
        /// </summary>
        public static decimal FactorEfectivo(decimal? factor) =>
            factor is > 0m ? factor.Value : 1m;

        /// <summary>
        /// Cómo acumula CADA línea y cuánto da la venta en conjunto.
        ///
        /// <para>Por línea: su base ponderada = importe × factor, guardada a 4 decimales. Los
        /// renglones que no dan puntos, los rebajados (si se excluyen) y los que no tienen
        /// importe no aportan base.</para>
        ///
        /// <para>Del conjunto: a la suma de bases ponderadas se le resta lo pagado con puntos y,
        /// si se excluye, lo fiado; los puntos por pesos salen de esa base y se reparten entre
        /// los renglones en proporción a su base. Los renglones con puntos POR UNIDAD ganan
        /// aparte, recortados en la misma proporción que lo pagado con puntos y lo fiado.</para>
        /// </summary>
        public static PlanAcumulacion Planear(
            IEnumerable<LineaVenta> lineas,
            decimal pesosPorPunto,
            decimal pesosPagadosConPuntos,
            decimal pesosACredito,
            bool excluirCredito,
            bool excluirConDescuento)
        {
            // The lines are materialised once. Every array below is indexed in parallel with this
            // list.
            var lista = (lineas ?? Enumerable.Empty<LineaVenta>()).ToList();
            var bruta = new decimal[lista.Count];
            var factores = new decimal[lista.Count];
            var porUnidad = new bool[lista.Count];
            var puntosUnidad = new decimal[lista.Count];

            decimal pesosEnLineasQueAcumulan = 0m;
            decimal baseGlobal = 0m;
            decimal totalPorUnidad = 0m;
            int descartadas = 0;

            for (int i = 0; i < lista.Count; i++)
            {
                LineaVenta l = lista[i];
                factores[i] = FactorEfectivo(l.FactorPuntos);

                // Lines with zero or negative amounts are skipped but not counted as discarded.
                // Only excluded lines that had an amount increase the count.
                if (l.NoDaPuntos || (excluirConDescuento && l.ConDescuento) || l.Importe <= 0m)
                {
                    bruta[i] = 0m;
                    // Solo cuenta como "descartado" el renglón que de verdad tenía importe.
                    if (l.Importe > 0m) descartadas++;
                    continue;
                }

                // baseGlobal takes the unweighted amount and includes per-unit lines. It is used
                // only to scale per-unit points.
                baseGlobal += l.Importe;

                // PUNTOS POR UNIDAD: ganan FIJOS por cada pieza, aparte del por-pesos. Si el
                // producto no los trae, la línea sigue el camino de siempre.
                if (l.PuntosPorUnidad is { } ppu && ppu > 0m && l.Cantidad > 0m)
                {
                    porUnidad[i] = true;
                    // Per-unit points are kept to 4 decimals before scaling. For example, 3 pieces
                    // × 2.5 gives 7.5.
                    puntosUnidad[i] = Math.Round(l.Cantidad * ppu, 4, MidpointRounding.AwayFromZero);
                    totalPorUnidad += puntosUnidad[i];
                    // NO van a la base de los puntos por pesos.
                    bruta[i] = 0m;
                    continue;
                }

                // Weighted base: an amount of 120 with factor 1.5 contributes 180. A missing
                // factor contributes the plain amount.
                bruta[i] = Math.Round(l.Importe * factores[i], 4, MidpointRounding.AwayFromZero);
                pesosEnLineasQueAcumulan += bruta[i];
            }

            // Points payments and, if excluded, credit are subtracted from the weighted sum.
            // Discounted lines were already removed line by line above.
            decimal noAcumula = Math.Max(0m, pesosPagadosConPuntos);
            if (excluirCredito) noAcumula += Math.Max(0m, pesosACredito);

            // For example, weighted 300 minus 50 paid with points leaves 250. At 10 pesos per
            // point that gives 25 points.
            decimal baseAcumulable = Math.Max(0m, pesosEnLineasQueAcumulan - noAcumula);
            decimal puntosPesos = PuntosCalculo.PuntosPorCompra(baseAcumulable, pesosPorPunto);

            // Los puntos por pesos se reparten entre los renglones según su base ponderada.
            decimal[] porPesos = Repartir(puntosPesos, bruta);

            // Parte del importe que sigue acumulando tras lo pagado con puntos y lo fiado.
            decimal proporcionAcumula = baseGlobal <= 0m
                ? 0m
                : Math.Max(0m, baseGlobal - noAcumula) / baseGlobal;

            // Per-unit points shrink by the share of the raw amount still accruing. For example,
            // with baseGlobal 400 and 100 not accruing, the share is 0.75.
            decimal puntosPorUnidad = 0m;
            var porUnidadLinea = new decimal[lista.Count];
            if (totalPorUnidad > 0m)
            {
                for (int i = 0; i < lista.Count; i++)
                {
                    if (!porUnidad[i]) continue;

                    // Each line is floored on its own and the remainders are not redistributed.
                    // For example, 7.5 × 0.75 = 5.625 gives 5.
                    porUnidadLinea[i] = Math.Floor(puntosUnidad[i] * proporcionAcumula);
                    if (porUnidadLinea[i] < 0m) porUnidadLinea[i] = 0m;
                    puntosPorUnidad += porUnidadLinea[i];
                }
            }

            // Repartir makes the per-weight lines add up to puntosPesos, so the line column sums
            // exactly to this total.
            decimal total = puntosPesos + puntosPorUnidad;

            var porLinea = new List<LineaPuntos>(lista.Count);
            for (int i = 0; i < lista.Count; i++)
            {
                LineaVenta l = lista[i];
                porLinea.Add(new LineaPuntos(l.Renglon, l.IdArticulo, l.Cantidad, l.Importe,
                    factores[i], bruta[i],
                    puntos: porUnidad[i] ? porUnidadLinea[i] : porPesos[i])
                { PorUnidad = porUnidad[i] });
            }

            string motivo;
            // The messages are checked in order and the first match wins.
            if (pesosPorPunto <= 0m)
                motivo = "Sin tarifa de puntos capturada (pesos por punto): no se acumula.";
            else if (lista.Count == 0)
                motivo = "La venta no tiene renglones.";
            else if (pesosEnLineasQueAcumulan <= 0m && totalPorUnidad > 0m)
                motivo = puntosPorUnidad > 0m
                    ? $"{puntosPorUnidad:N0} puntos por UNIDAD."
                    : "Lo pagado con puntos y lo fiado cubren toda la base: no queda nada que premiar.";
            else if (pesosEnLineasQueAcumulan <= 0m)
                motivo = descartadas > 0
                    ? $"Ningún renglón acumula: {descartadas} quedaron fuera (no dan puntos o están rebajados)."
                    : "Ningún renglón tiene importe.";
            else if (baseAcumulable <= 0m)
                motivo = "Lo pagado con puntos y lo fiado cubren toda la base: no queda nada que premiar.";
            else if (total <= 0m)
                motivo = $"Base acumulable {baseAcumulable:N2} no alcanza un punto a {pesosPorPunto:N2} por punto.";
            else
            {
                string unidad = puntosPorUnidad > 0m ? $" (incluye {puntosPorUnidad:N0} por unidad)" : "";
                motivo = descartadas > 0
                    ? $"{total:N0} puntos sobre {baseAcumulable:N2} ponderados{unidad}; {descartadas} renglón(es) fuera."
                    : $"{total:N0} puntos sobre {baseAcumulable:N2} ponderados{unidad}.";
            }

            return new PlanAcumulacion(total, porLinea, motivo);
        }

        /// <summary>
        /// Reparte un total entero entre pesos proporcionales: a cada uno su parte entera y el
        /// sobrante, de uno en uno, a los de mayor residuo (en empate, el primero). Los pesos
        /// no positivos no reciben nada.
        /// </summary>
        public static decimal[] Repartir(decimal total, IReadOnlyList<decimal> pesos)
        {
            int cuantos = pesos?.Count ?? 0;
            var resultado = new decimal[cuantos];
            if (cuantos == 0) return resultado;

            // The total is floored to whole points; a negative or sub-one total distributes
            // nothing.
            decimal entero = Math.Floor(Math.Max(0m, total));
            if (entero <= 0m) return resultado;

            decimal suma = 0m;
            for (int i = 0; i < cuantos; i++)
            {
                if (pesos[i] > 0m) suma += pesos[i];
            }
            if (suma <= 0m) return resultado;

            var residuos = new (decimal Residuo, int Indice)[cuantos];
            decimal asignado = 0m;
            for (int i = 0; i < cuantos; i++)
            {
                decimal peso = pesos[i] > 0m ? pesos[i] : 0m;
                // Largest remainder method. For example, 10 points over weights 1,1,1 gives 3 each
                // with remainders of .333. The single leftover goes to the first index, giving
                // 4,3,3.
                decimal exacto = entero * peso / suma;
                decimal parte = Math.Floor(exacto);
                resultado[i] = parte;
                asignado += parte;
                // A remainder of -1 marks a non-positive weight, so it is filtered out and never
                // gets a leftover point.
                residuos[i] = (peso > 0m ? exacto - parte : -1m, i);
            }

            // The leftover is smaller than the number of positive weights, so the int cast cannot
            // overflow.
            int sobrante = (int)(entero - asignado);
            if (sobrante > 0)
            {
                foreach (var r in residuos
                    .Where(x => x.Residuo >= 0m)
                    .OrderByDescending(x => x.Residuo)
                    .ThenBy(x => x.Indice))
                {
                    if (sobrante == 0) break;
                    resultado[r.Indice] += 1m;
                    sobrante--;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Cuántos puntos hacen falta para cubrir un importe a su valor de canje, redondeado
        /// hacia ARRIBA. 0 si el importe o el valor no son positivos.
        /// </summary>
        public static decimal PuntosParaImporte(decimal importe, decimal valorCanje)
        {
            if (importe <= 0m || valorCanje <= 0m) return 0m;
            // Rounds up so the points fully cover the amount: 25 at 10 per point needs 3.
            return Math.Ceiling(importe / valorCanje);
        }

        /// <summary>
        /// Reversa de puntos POR ARTÍCULO: cada renglón que otorgó puntos devuelve la parte
        /// proporcional a la cantidad devuelta de su artículo. Como en la reversa en conjunto,
        /// se restan los ya revertidos y no se descuenta más que el saldo del cliente.
        /// </summary>
        public static PlanReversaLineas ReversaPorArticulos(
            IReadOnlyList<LineaOtorgada> otorgadas,
            IReadOnlyDictionary<int, decimal> devueltoPorArticulo,
            decimal puntosYaRevertidos,
            decimal saldoActualCliente)
        {
            IReadOnlyList<LineaOtorgada> lineas = otorgadas ?? Array.Empty<LineaOtorgada>();
            decimal yaRevertidos = Math.Max(0m, puntosYaRevertidos);
            // Negative line points count as zero in the total granted.
            decimal otorgados = lineas.Sum(l => Math.Max(0m, l.Puntos));

            if (otorgados <= 0m)
                return new PlanReversaLineas(
                    new PuntosCalculo.PlanReversa(0m, yaRevertidos, 0m, "La venta no otorgó puntos: no hay nada que revertir."),
                    Array.Empty<LineaPuntos>(), porArticulo: true);

            // Cantidad devuelta que aún falta asignar a renglones, por artículo.
            var pendiente = new Dictionary<int, decimal>();
            // A null dictionary counts as empty, and non-positive returned quantities are dropped.
            foreach (KeyValuePair<int, decimal> devuelto in devueltoPorArticulo ?? new Dictionary<int, decimal>())
            {
                if (devuelto.Value > 0m) pendiente[devuelto.Key] = devuelto.Value;
            }

            bool coincide = false;
            var porRenglon = new decimal[lineas.Count];
            decimal puntosQueCorresponden = 0m;

            for (int i = 0; i < lineas.Count; i++)
            {
                LineaOtorgada l = lineas[i];
                // The returned quantity is used up by lines in list order when an article appears
                // on several lines. For example, 5 returned over lines of 3 and 4 takes 3, then 2.
                if (l.Cantidad <= 0m || !pendiente.TryGetValue(l.IdArticulo, out decimal porAsignar) || porAsignar <= 0m)
                    continue;

                coincide = true;
                decimal cantidad = Math.Min(porAsignar, l.Cantidad);
                pendiente[l.IdArticulo] = porAsignar - cantidad;

                // A line with no points still uses up returned quantity and counts as a match.
                if (l.Puntos <= 0m) continue;

                // Proportional and floored: 30 points on 3 units with 2 returned gives 20.
                porRenglon[i] = Math.Floor(l.Puntos * cantidad / l.Cantidad);
                puntosQueCorresponden += porRenglon[i];
            }

            // porArticulo false tells the caller that nothing matched, as opposed to nothing being
            // left to reverse.
            if (!coincide)
                return new PlanReversaLineas(
                    new PuntosCalculo.PlanReversa(0m, yaRevertidos, 0m, "Ningún artículo devuelto coincide con un renglón que otorgó puntos."),
                    Array.Empty<LineaPuntos>(), porArticulo: false);

            // Per-line floors should already stay within the points granted; this cap enforces it.
            if (puntosQueCorresponden > otorgados) puntosQueCorresponden = otorgados;

            decimal puntosPorRevertir = puntosQueCorresponden - yaRevertidos;
            if (puntosPorRevertir <= 0m)
                return new PlanReversaLineas(
                    new PuntosCalculo.PlanReversa(0m, puntosQueCorresponden, 0m, "La devolución ya está reflejada en los puntos del cliente."),
                    Array.Empty<LineaPuntos>(), porArticulo: true);

            decimal saldo = Math.Max(0m, saldoActualCliente);
            decimal descontar = Math.Min(puntosPorRevertir, saldo);
            decimal noAplicado = puntosPorRevertir - descontar;

            // Distributing over each line's target makes the line amounts add up to descontar even
            // when the balance caps it.
            decimal[] repartidos = Repartir(descontar, porRenglon);
            var porLinea = new List<LineaPuntos>();
            for (int i = 0; i < lineas.Count; i++)
            {
                if (repartidos[i] <= 0m) continue;

                LineaOtorgada l = lineas[i];
                // A reversal line carries amount 0 and factor 1. BasePonderada holds the line's
                // target, and Puntos holds what is deducted from it.
                porLinea.Add(new LineaPuntos(l.Renglon, l.IdArticulo, l.Cantidad, 0m, 1m, porRenglon[i], repartidos[i]));
            }

            string motivo = noAplicado > 0m
                ? $"Por los artículos devueltos corresponden {puntosPorRevertir:N0} puntos, pero el cliente solo tiene {saldo:N0} " +
                  $"(ya canjeó el resto). Quedan {noAplicado:N0} sin descontar."
                : $"Por los artículos devueltos se descuentan {descontar:N0} de los {otorgados:N0} puntos otorgados.";

            return new PlanReversaLineas(
                new PuntosCalculo.PlanReversa(descontar, puntosQueCorresponden, noAplicado, motivo),
                porLinea, porArticulo: true);
        }

        /// <summary>Un renglón de la venta, con lo necesario para calcular sus puntos.</summary>
        public readonly struct LineaVenta
        {
            public LineaVenta(
                int renglon,
                int idArticulo,
                decimal cantidad,
                decimal importe,
                decimal? factorPuntos,
                bool noDaPuntos,
                bool conDescuento,
                decimal? puntosPorUnidad = null)
            {
                Renglon = renglon;
                IdArticulo = idArticulo;
                Cantidad = cantidad;
                Importe = importe;
                FactorPuntos = factorPuntos;
                NoDaPuntos = noDaPuntos;
                ConDescuento = conDescuento;
                PuntosPorUnidad = puntosPorUnidad;
            }

            public int Renglon { get; }

            public int IdArticulo { get; }

            public decimal Cantidad { get; }

            public decimal Importe { get; }

            public decimal? FactorPuntos { get; }

            public bool NoDaPuntos { get; }

            public bool ConDescuento { get; }

            public decimal? PuntosPorUnidad { get; }
        }

        /// <summary>Puntos calculados para un renglón.</summary>
        public readonly struct LineaPuntos
        {
            public LineaPuntos(
                int renglon,
                int idArticulo,
                decimal cantidad,
                decimal importe,
                decimal factorAplicado,
                decimal basePonderada,
                decimal puntos)
            {
                Renglon = renglon;
                IdArticulo = idArticulo;
                Cantidad = cantidad;
                Importe = importe;
                FactorAplicado = factorAplicado;
                BasePonderada = basePonderada;
                Puntos = puntos;
            }

            public int Renglon { get; }

            public int IdArticulo { get; }

            public decimal Cantidad { get; }

            public decimal Importe { get; }

            public decimal FactorAplicado { get; }

            public decimal BasePonderada { get; }

            public decimal Puntos { get; }

            /// <summary>true si los puntos del renglón salen de sus puntos POR UNIDAD.</summary>
            public bool PorUnidad { get; init; } = false;
        }

        /// <summary>Resultado de <see cref="Planear"/>: total de puntos, desglose y motivo.</summary>
        public sealed class PlanAcumulacion
        {
            public PlanAcumulacion(decimal total, IReadOnlyList<LineaPuntos> porLinea, string motivo)
            {
                Total = total;
                PorLinea = porLinea;
                Motivo = motivo ?? string.Empty;
            }

            public decimal Total { get; }

            public IReadOnlyList<LineaPuntos> PorLinea { get; }

            public string Motivo { get; }
        }

        /// <summary>Un renglón de la venta original con los puntos que otorgó.</summary>
        public readonly struct LineaOtorgada
        {
            public LineaOtorgada(int renglon, int idArticulo, decimal cantidad, decimal puntos)
            {
                Renglon = renglon;
                IdArticulo = idArticulo;
                Cantidad = cantidad;
                Puntos = puntos;
            }

            public int Renglon { get; }

            public int IdArticulo { get; }

            public decimal Cantidad { get; }

            public decimal Puntos { get; }
        }

        /// <summary>Resultado de una reversa por artículo.</summary>
        public sealed class PlanReversaLineas
        {
            public PlanReversaLineas(
                PuntosCalculo.PlanReversa plan,
                IReadOnlyList<LineaPuntos> porLinea,
                bool porArticulo)
            {
                Plan = plan;
                PorLinea = porLinea;
                PorArticulo = porArticulo;
            }

            /// <summary>Puntos a descontar, objetivo, no aplicados y motivo.</summary>
            public PuntosCalculo.PlanReversa Plan { get; }

            /// <summary>Puntos descontados por renglón; su suma es la de <see cref="Plan"/>.</summary>
            public IReadOnlyList<LineaPuntos> PorLinea { get; }

            /// <summary><c>true</c> si la reversa se calculó por artículo; <c>false</c> si
            /// ningún artículo devuelto coincidió con un renglón.</summary>
            public bool PorArticulo { get; }
        }
    }
}
