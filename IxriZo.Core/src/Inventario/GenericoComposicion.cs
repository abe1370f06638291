using IxriZo.Core.Compras;

namespace IxriZo.Core.Inventario
{
    /// <summary>
    /// Un renglón de la composición de un artículo genérico en un almacén.
    /// </summary>
    public readonly struct RenglonComposicion
    {
        public RenglonComposicion(
            int idComposicion,
            int idArticuloReal,
            decimal cantidad,
            decimal costoUnitario = 0m,
            DateTime fechaEntrada = default,
            string descripcion = "")
        {
            IdComposicion = idComposicion;
            IdArticuloReal = idArticuloReal;
            Cantidad = cantidad;
            CostoUnitario = costoUnitario;
            // default(DateTime) already equals MinValue, so undated layers sort first and are
            // consumed before any dated layer.
            FechaEntrada = fechaEntrada == default ? DateTime.MinValue : fechaEntrada;
            Descripcion = (descripcion ?? string.Empty).Trim();
        }

        /// <summary>Llave del renglón.</summary>
        public int IdComposicion { get; }

        /// <summary>El artículo real del que está hecho.</summary>
        public int IdArticuloReal { get; }

        /// <summary>Para el log y el dictamen.</summary>
        public string Descripcion { get; }

        /// <summary>Cantidad en la UNIDAD DEL GENÉRICO, no en la del real.</summary>
        public decimal Cantidad { get; }

        /// <summary>Con qué costo entró.</summary>
        public decimal CostoUnitario { get; }

        /// <summary>Antigüedad de la capa, para consumir lo más viejo primero.</summary>
        public DateTime FechaEntrada { get; }
    }

    /// <summary>
    /// Lo que la explosión del genérico dice bajarle a un artículo real.
    /// </summary>
    public readonly struct ConsumoGenerico
    {
        public ConsumoGenerico(
            int idComposicion,
            int idArticuloReal,
            string descripcion,
            decimal cantidad,
            decimal costoUnitario,
            decimal importe)
        {
            IdComposicion = idComposicion;
            IdArticuloReal = idArticuloReal;
            Descripcion = descripcion ?? string.Empty;
            Cantidad = cantidad;
            CostoUnitario = costoUnitario;
            Importe = importe;
        }

        /// <summary>El renglón de composición que lo respalda.</summary>
        public int IdComposicion { get; }

        /// <summary>Del que baja el stock.</summary>
        public int IdArticuloReal { get; }

        public string Descripcion { get; }

        public decimal Cantidad { get; }

        /// <summary>Del real, copiado de la composición.</summary>
        public decimal CostoUnitario { get; }

        public decimal Importe { get; }
    }

    /// <summary>
    /// Plan de descuento de un genérico: qué artículos reales bajan y cuánto.
    /// </summary>
    public sealed class PlanConsumoGenerico
    {
        /// <summary>Cantidad de genérico que se quería consumir.</summary>
        public decimal Pedido { get; internal set; }

        /// <summary>Cuánto cubre la composición activa.</summary>
        public decimal Cubierto { get; internal set; }

        /// <summary>Lo que cuesta el consumo con lo cubierto.</summary>
        public decimal ImporteTotal { get; internal set; }

        /// <summary>
        /// Hay faltante sin respaldo: un genérico entró por una vía que no
        /// registra composición (un ajuste de entrada, un conteo físico o una
        /// compra directa al genérico) y nadie sabe con qué está hecho.
        /// </summary>
        public bool Incompleto => Cubierto < Pedido;

        public decimal SinRespaldo => Pedido > Cubierto ? Pedido - Cubierto : 0m;

        public List<ConsumoGenerico> Consumos { get; } = [];

        /// <summary>Qué no se pudo cubrir y por qué.</summary>
        public List<string> Avisos { get; } = [];
    }

    /// <summary>
    /// Explosión de un artículo genérico en sus artículos reales.
    ///
    /// <para>
    /// FIFO por fecha de entrada de la capa, y si no completa se informa, no se inventa.
    /// </para>
    /// </summary>
    public static class GenericoComposicion
    {
        /// <summary>
        /// Baja del stock de los reales un pedido del genérico.
        /// </summary>
        public static PlanConsumoGenerico Consumir(
            IReadOnlyList<RenglonComposicion> renglones,
            decimal cantidad)
        {
            // A negative request is recorded as 0 so that Incompleto and SinRespaldo never come
            // out negative.
            PlanConsumoGenerico plan = new() { Pedido = cantidad > 0m ? cantidad : 0m };

            if (cantidad <= 0m)
            {
                plan.Avisos.Add("No hay cantidad que consumir.");
                return plan;
            }

            if (renglones is null || renglones.Count == 0)
            {
                plan.Avisos.Add(
                    "El artículo genérico no tiene composición registrada en este almacén: "
                    + "no se sabe de qué artículos está hecho.");
                return plan;
            }

            // Only layers with a positive balance and a real article take part; ties in entry date
            // are broken by IdComposicion, so the order is deterministic.
            List<RenglonComposicion> conSaldo = renglones
                .Where(r => r.Cantidad > 0m && r.IdArticuloReal > 0)
                .OrderBy(r => r.FechaEntrada)
                .ThenBy(r => r.IdComposicion)
                .ToList();

            if (conSaldo.Count == 0)
            {
                plan.Avisos.Add(
                    "La composición registrada no tiene saldo: todas las capas están en cero.");
                return plan;
            }

            PlanConsumoFifo capas = ConsumoFifoCalc.Planear(
                conSaldo.Select(r => new ConsumoFifoCalc.CapaConId(
                    r.IdComposicion, r.CostoUnitario, r.Cantidad)).ToList(),
                cantidad);

            // ToDictionary throws if two rows share an IdComposicion; the rows are expected to
            // have unique keys.
            Dictionary<int, RenglonComposicion> porId = conSaldo.ToDictionary(r => r.IdComposicion);
            decimal importe = 0m;

            foreach (ConsumoCapa capa in capas.Consumos)
            {
                // A layer the FIFO plan returns that is not among the filtered rows contributes no
                // line.
                if (!porId.TryGetValue(capa.IdCapa, out RenglonComposicion renglon))
                {
                    continue;
                }

                // The amount is quantity times layer cost: 3 units from a layer at 12.50 gives
                // 37.50.
                decimal imp = capa.Cantidad * capa.CostoUnitario;
                plan.Consumos.Add(new ConsumoGenerico(
                    renglon.IdComposicion,
                    renglon.IdArticuloReal,
                    string.IsNullOrWhiteSpace(renglon.Descripcion)
                        ? $"Artículo {renglon.IdArticuloReal}"
                        : renglon.Descripcion,
                    capa.Cantidad,
                    capa.CostoUnitario,
                    imp));
                importe += imp;
            }

            // The covered amount comes from the FIFO planner, not from adding up the lines; with
            // fewer layers than the request it falls short, and Incompleto flags the gap.
            plan.Cubierto = capas.CantidadCubierta;
            plan.ImporteTotal = importe;

            if (plan.Incompleto)
            {
                plan.Avisos.Add(
                    $"Faltan {plan.SinRespaldo:N4} sin respaldo de composición. "
                    + "Entró artículo genérico por una vía que no registra de qué está hecho "
                    + "(un ajuste, un conteo físico o una compra directa al genérico).");
            }

            return plan;
        }

        /// <summary>
        /// Qué sale y a qué artículo regresa cuando el genérico se DEVUELVE.
        ///
        /// <para>
        /// Se consume la composición igual que en la venta, la capa más vieja
        /// primero, y las entradas se funden por artículo real.
        /// </para>
        /// </summary>
        public static PlanRetornoGenerico PlanearRetorno(
            IReadOnlyList<RenglonComposicion> renglones,
            decimal cantidad)
        {
            PlanRetornoGenerico plan = new() { Pedido = cantidad > 0m ? cantidad : 0m };
            // A return runs the same FIFO walk as a sale, so the layers that go out are picked
            // exactly as they would be for consumption.
            PlanConsumoGenerico consumo = Consumir(renglones, cantidad);

            plan.Capas.AddRange(consumo.Consumos);
            // Merged entries are for posting stock by real article, while Capas keeps the
            // per-layer cost that ImporteTotal is based on.
            plan.Entradas.AddRange(FundirPorArticulo(consumo.Consumos));
            plan.SaleDelGenerico = consumo.Cubierto;
            plan.ImporteTotal = consumo.ImporteTotal;
            plan.Avisos.AddRange(consumo.Avisos);

            // A generic warning is added only when nothing came out and Consumir gave no reason of
            // its own, so no reason is ever repeated.
            if (plan.SaleDelGenerico <= 0m && plan.Avisos.Count == 0)
            {
                plan.Avisos.Add("No hay composición registrada para devolver.");
            }

            return plan;
        }

        /// <summary>
        /// A qué capas y a qué costo regresa una cantidad de genérico que ya se
        /// había consumido.
        ///
        /// <para>
        /// <b>Misma capa, mismo costo</b>, y sin pasar de lo que cada capa soltó:
        /// devolver es deshacer LO QUE SALIÓ, no meter genérico que se acaba de
        /// inventar.
        /// </para>
        /// </summary>
        public static List<ConsumoGenerico> Reponer(
            IReadOnlyList<ConsumoGenerico> consumoOriginal,
            decimal cantidad)
        {
            List<ConsumoGenerico> capas = [];

            if (cantidad <= 0m || consumoOriginal is null || consumoOriginal.Count == 0)
            {
                return capas;
            }

            decimal resta = cantidad;

            // Al revés de como se consumió (FIFO): la última capa que salió vuelve
            // primero, y a su costo, que es el mismo que cobró la venta.
            for (int i = consumoOriginal.Count - 1; i >= 0 && resta > 0m; i--)
            {
                ConsumoGenerico capa = consumoOriginal[i];
                // Each layer gets back at most what it gave out, so any excess beyond the original
                // consumption is silently left over rather than invented.
                decimal tomar = Math.Min(resta, capa.Cantidad);

                if (tomar <= 0m)
                {
                    continue;
                }

                capas.Add(new ConsumoGenerico(
                    capa.IdComposicion,
                    capa.IdArticuloReal,
                    capa.Descripcion,
                    tomar,
                    capa.CostoUnitario,
                    tomar * capa.CostoUnitario));
                resta -= tomar;
            }

            return capas;
        }

        /// <summary>
        /// Junta los consumos de un mismo artículo real en uno, con el costo
        /// promedio de lo que se juntó, en el orden en que aparecieron.
        /// </summary>
        public static List<ConsumoGenerico> FundirPorArticulo(IEnumerable<ConsumoGenerico> consumos)
        {
            List<ConsumoGenerico> resultado = [];

            if (consumos is null)
            {
                return resultado;
            }

            Dictionary<int, ConsumoGenerico> porArticulo = [];
            List<int> orden = [];

            foreach (ConsumoGenerico c in consumos)
            {
                // The first line's composition id and description are kept; the cost becomes the
                // weighted average. For example, 2 at 10 plus 3 at 15 gives 5 at 13.
                if (porArticulo.TryGetValue(c.IdArticuloReal, out ConsumoGenerico previo))
                {
                    decimal cant = previo.Cantidad + c.Cantidad;
                    decimal imp = previo.Importe + c.Importe;
                    porArticulo[c.IdArticuloReal] = new ConsumoGenerico(
                        previo.IdComposicion,
                        previo.IdArticuloReal,
                        previo.Descripcion,
                        cant,
                        cant > 0m ? imp / cant : 0m,
                        imp);
                }
                else
                {
                    porArticulo[c.IdArticuloReal] = c;
                    orden.Add(c.IdArticuloReal);
                }
            }

            // The order list keeps first-appearance order, which dictionary enumeration would not
            // guarantee.
            foreach (int id in orden)
            {
                resultado.Add(porArticulo[id]);
            }

            return resultado;
        }

        /// <summary>Qué artículos reales suben y de qué costo exacto.</summary>
        public sealed class PlanRetornoGenerico
        {
            /// <summary>Cantidad de genérico que se quería devolver.</summary>
            public decimal Pedido { get; internal set; }

            /// <summary>Cuánto respalda la composición y se le puede sacar al genérico.</summary>
            public decimal SaleDelGenerico { get; internal set; }

            /// <summary>
            /// Lo que cuesta lo que se devuelve, en las capas en que salió (<see cref="Capas"/>).
            /// Ese es el valor de la NC, no el de <see cref="Entradas"/>.
            /// </summary>
            public decimal ImporteTotal { get; internal set; }

            /// <summary>
            /// Hay devolución sin respaldo: una NC de genérico para un producto que
            /// entró por un ajuste o un conteo, o una NC duplicada.
            /// </summary>
            public bool Incompleto => SaleDelGenerico < Pedido;

            public decimal SinRespaldo => Pedido > SaleDelGenerico ? Pedido - SaleDelGenerico : 0m;

            /// <summary>Si al final no queda nada que regresar, decirlo en vez de pedirlo.</summary>
            public bool HayQueAsentar => SaleDelGenerico > 0m && Entradas.Count > 0;

            public List<ConsumoGenerico> Entradas { get; } = [];

            public List<ConsumoGenerico> Capas { get; } = [];

            public List<string> Avisos { get; } = [];
        }
    }
}
