using IxriZo.Core.Compras;

namespace IxriZo.Core.Inventario
{
    /// <summary>
    /// El insumo que limita cuántas porciones salen de una receta.
    /// </summary>
    public readonly struct CuelloBotella
    {
        public CuelloBotella(int idArticulo, decimal existencia, decimal porPorcion, decimal porciones)
        {
            IdArticulo = idArticulo;
            Existencia = existencia;
            PorPorcion = porPorcion;
            Porciones = porciones;
        }

        public int IdArticulo { get; }

        /// <summary>La existencia leída del insumo, tal como llegó (puede ser negativa).</summary>
        public decimal Existencia { get; }

        /// <summary>Lo que consume una porción del platillo.</summary>
        public decimal PorPorcion { get; }

        /// <summary>Porciones que alcanza este insumo por sí solo.</summary>
        public decimal Porciones { get; }
    }

    /// <summary>
    /// Cuántas porciones de un platillo alcanzan y en qué estado queda.
    /// </summary>
    public readonly struct DisponibilidadPlatillo
    {
        public DisponibilidadPlatillo(
            int idArticulo,
            int porciones,
            EstadoDisponibilidad estado,
            CuelloBotella? limitante,
            IReadOnlyList<int>? sinExistencia,
            decimal costoPorcion,
            string? motivo)
        {
            IdArticulo = idArticulo;
            Porciones = porciones;
            Estado = estado;
            Limitante = limitante;
            SinExistencia = sinExistencia ?? Array.Empty<int>();
            CostoPorcion = costoPorcion;
            Motivo = motivo ?? string.Empty;
        }

        public int IdArticulo { get; }

        public int Porciones { get; }

        public EstadoDisponibilidad Estado { get; }

        public CuelloBotella? Limitante { get; }

        /// <summary>Los insumos de la receta de los que no llegó existencia.</summary>
        public IReadOnlyList<int> SinExistencia { get; }

        public decimal CostoPorcion { get; }

        public string Motivo { get; }
    }

    /// <summary>
    /// Cuántas porciones de un platillo alcanzan con la existencia de los
    /// insumos de su receta.
    ///
    /// Tres estados, no dos
    /// <para>
    /// "Se agota" no significa "se acabó": el artículo sigue en el sistema y se
    /// puede vender. Confundirlo es peor que no decir nada, porque el cajero
    /// deja de preguntarle al cliente y el wok sabe antes que el mostrador.
    /// <c>PorAgotarse</c> avisa sin esconder, y <c>Agotado</c> es el único que
    /// prohíbe la venta.
    /// </para>
    /// </summary>
    public static class ExistenciaTeorica
    {
        /// <summary>
        /// Hasta cuántas porciones restantes el platillo se avisa como por agotarse.
        /// Vive en un sitio solo y se le inyecta a quien lo use.
        /// </summary>
        public const int UmbralPorAgotarseDefault = 5;

        /// <summary>
        /// Cuántas porciones del artículo resuelve su existencia, o que no se puede
        /// saber.
        ///
        /// <para>
        /// <c>existencias</c> llega con todo el árbol: una lectura por artículo, no
        /// por platillo. Si algún insumo no aparece, el resultado no se inventa: queda
        /// en <c>Indeterminado</c> con la lista de los que faltaron.
        /// </para>
        /// </summary>
        public static DisponibilidadPlatillo Calcular(
            int idArticulo,
            IReadOnlyDictionary<int, ArticuloReceta> catalogo,
            IReadOnlyDictionary<int, IReadOnlyList<ComponenteReceta>> componentes,
            IReadOnlyDictionary<int, decimal> existencias,
            IReadOnlyDictionary<int, decimal>? costoUnitario = null,
            int umbralPorAgotarse = UmbralPorAgotarseDefault)
        {
            if (existencias is null)
            {
                return new DisponibilidadPlatillo(
                    idArticulo, 0, EstadoDisponibilidad.Indeterminado, null,
                    [], 0m, "No se recibieron existencias.");
            }

            PlanExplosion plan = RecetaExplosion.Explotar(idArticulo, 1m, catalogo, componentes);

            // Sin receta el artículo es él mismo su materia prima.
            if (!plan.Exploto)
            {
                decimal propia = existencias.TryGetValue(idArticulo, out decimal x) ? x : 0m;
                // A negative or zero stock gives 0 portions, and a fractional stock rounds down:
                // 7.9 units covers 7 portions.
                int n = propia <= 0m ? 0 : (int)Math.Floor(propia);

                return new DisponibilidadPlatillo(
                    idArticulo, n, EstadoDisponibilidad.SinReceta, null, [], 0m,
                    "El artículo no tiene receta: su existencia es la propia.");
            }

            // The recipe exploded but produced no consumption lines, so there is nothing to divide
            // by and no count can be stated.
            if (plan.Consumos.Count == 0)
            {
                return new DisponibilidadPlatillo(
                    idArticulo, 0, EstadoDisponibilidad.Indeterminado, null, [], 0m,
                    "La receta no consume nada: revísela.");
            }

            // La receta la parte la que más aprieta, a igualdad de porciones todas se van juntas.
            decimal mejor = decimal.MaxValue;
            CuelloBotella? limitante = null;
            List<int> sinExistencia = [];

            foreach (ConsumoReceta c in plan.Consumos)
            {
                // Zero or negative quantities are skipped so they never divide by zero; if every
                // line is skipped, mejor stays at MaxValue and is caught below.
                if (c.Cantidad <= 0m)
                {
                    continue;
                }

                if (!existencias.TryGetValue(c.IdArticulo, out decimal disponible))
                {
                    // Sin lectura de stock no hay nada que medir: no se inventa un 0.
                    sinExistencia.Add(c.IdArticulo);
                    continue;
                }

                // Negative stock is clamped to zero for the division, but the limiting ingredient
                // still records the raw reading, so the message can show the real negative figure.
                decimal disp = disponible > 0m ? disponible : 0m;
                // For example, 2.5 kg on hand at 0.3 kg per portion gives 8.33 portions for this
                // ingredient alone.
                decimal porciones = disp / c.Cantidad;

                // Menor, y a igual aquí se queda el primero: la receta manda el orden.
                if (porciones < mejor)
                {
                    mejor = porciones;
                    limitante = new CuelloBotella(c.IdArticulo, disponible, c.Cantidad, porciones);
                }
            }

            decimal costoPorcion = 0m;
            IReadOnlyList<int> sinCosto = [];

            // Costing only runs when unit costs are supplied; otherwise the cost per portion stays
            // 0.
            if (costoUnitario is not null)
            {
                (costoPorcion, sinCosto) = RecetaExplosion.Costear(plan, costoUnitario);
            }

            if (sinExistencia.Count > 0)
            {
                // With some readings missing, the floor of the best partial result is still
                // reported as an estimate, but the state stays Indeterminado so no one relies on
                // it.
                int estimado = mejor == decimal.MaxValue ? 0 : (int)Math.Floor(mejor);

                return new DisponibilidadPlatillo(
                    idArticulo, estimado, EstadoDisponibilidad.Indeterminado,
                    limitante, sinExistencia, costoPorcion,
                    $"Falta la existencia de {sinExistencia.Count} insumo(s): el dato no se puede afirmar.");
            }

            // This is reached only when every line had a zero or negative quantity and none was
            // missing, because a missing line would have returned above.
            if (mejor == decimal.MaxValue)
            {
                // Solo hay cantidades en cero: no hay división válida y decir "cero
                // porciones" sí es afirmar algo que no consta.
                return new DisponibilidadPlatillo(
                    idArticulo, 0, EstadoDisponibilidad.Indeterminado,
                    null, sinExistencia, costoPorcion,
                    "Ningún insumo de la receta consume cantidad.");
            }

            // Se redondea hacia ABAJO: avisa de menos en vez de prometer un platillo
            // que no se puede sacar.
            int porciones2 = (int)Math.Floor(mejor);

            // Defensive: disp is never negative, so the floor should not go below zero.
            if (porciones2 < 0)
            {
                porciones2 = 0;
            }

            // With the default threshold of 5: 0 portions is Agotado, 1 to 5 is PorAgotarse, and 6
            // or more is Disponible.
            EstadoDisponibilidad estado = porciones2 <= 0
                ? EstadoDisponibilidad.Agotado
                : porciones2 <= umbralPorAgotarse
                    ? EstadoDisponibilidad.PorAgotarse
                    : EstadoDisponibilidad.Disponible;

            // The Disponible state carries an empty reason, and only the two warning states
            // explain themselves.
            string motivo = estado switch
            {
                EstadoDisponibilidad.Agotado =>
                    limitante is { } a0
                        ? $"No alcanza: falta el insumo {a0.IdArticulo} (hay {a0.Existencia}, se necesitan {a0.PorPorcion} por porción)."
                        : "No alcanza.",
                EstadoDisponibilidad.PorAgotarse =>
                    limitante is { } a1
                        ? $"Quedan {porciones2}: lo limita el insumo {a1.IdArticulo}."
                        : $"Quedan {porciones2}.",
                _ => string.Empty,
            };

            return new DisponibilidadPlatillo(
                idArticulo, porciones2, estado, limitante, sinExistencia, costoPorcion, motivo);
        }

        /// <summary>
        /// La disponibilidad de cada platillo de una orden, descontando antes de la
        /// existencia lo que consumen los demás platillos de la misma orden.
        /// </summary>
        public static IReadOnlyDictionary<int, DisponibilidadPlatillo> CalcularConPlan(
            IReadOnlyDictionary<int, int> plan,
            IReadOnlyDictionary<int, ArticuloReceta> catalogo,
            IReadOnlyDictionary<int, IReadOnlyList<ComponenteReceta>> componentes,
            IReadOnlyDictionary<int, decimal> existencias,
            int umbralPorAgotarse = UmbralPorAgotarseDefault)
        {
            Dictionary<int, DisponibilidadPlatillo> resultado = [];

            if (plan is null || existencias is null)
            {
                return resultado;
            }

            // Orden por clave: el resultado no depende de cómo entró la lista.
            List<int> ids = [.. plan.Keys];
            ids.Sort();

            foreach (int idArticulo in ids)
            {
                // Each dish starts from a fresh copy of the stock, so deductions for one dish
                // never leak into another dish's calculation.
                Dictionary<int, decimal> restante = new(existencias.ToDictionary(p => p.Key, p => p.Value));

                // Only the other dishes' quantities are deducted; the dish itself is measured
                // against what remains, with its own quantity ignored.
                foreach (int otro in ids)
                {
                    if (otro == idArticulo)
                    {
                        continue;
                    }

                    int pedido = plan[otro];

                    // Lines with zero or negative quantity consume nothing and are ignored.
                    if (pedido <= 0)
                    {
                        continue;
                    }

                    PlanExplosion aguas = RecetaExplosion.Explotar(otro, pedido, catalogo, componentes);

                    // A dish without a recipe deducts nothing here, even though in Calcular it
                    // uses its own stock.
                    if (!aguas.Exploto)
                    {
                        continue;
                    }

                    // En negativo, no en cero: al artículo en el que pensábamos hay que
                    // decirle la verdad (sale sin existencia) aunque comparta hojas con
                    // esta comanda; cortar el saldo en cero escondería ese "no".
                    foreach (ConsumoReceta h in aguas.Consumos)
                    {
                        // Ingredients with no stock reading stay absent, so Calcular still reports
                        // them as missing instead of treating them as zero.
                        if (restante.TryGetValue(h.IdArticulo, out decimal disponible))
                        {
                            restante[h.IdArticulo] = disponible - h.Cantidad;
                        }
                    }
                }

                // No unit costs are passed, so the cost per portion in this result is always 0.
                resultado[idArticulo] = Calcular(
                    idArticulo, catalogo, componentes, restante,
                    umbralPorAgotarse: umbralPorAgotarse);
            }

            return resultado;
        }
    }
}
