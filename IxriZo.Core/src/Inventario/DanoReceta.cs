using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Inventario
{
    /// <summary>
    /// Diagnóstico del daño acumulado en los artículos compuestos cuyas ventas salieron como el
    /// propio compuesto en vez de sus insumos, de modo que la receta nunca se descontó.
    ///
    /// El resultado es una COTA DEL DAÑO, no una receta de reparación: se calcula con la receta de
    /// HOY sobre ventas de entonces. Se corrige con un conteo físico de los artículos y sus insumos,
    /// no reprocesando el histórico.
    /// </summary>
    public static class DanoReceta
    {
        /// <summary>Decimales con que se redondean las cantidades.</summary>
        public const int Decimales = 4;

        /// <summary>Ventas agregadas de un artículo compuesto.</summary>
        public readonly record struct VentaCompuesto(
            int    IdArticulo,
            string Nombre,
            decimal UnidadesVendidas,     // Σ de las unidades vendidas
            decimal SeDescontoASiMismo,    // unidades que salieron como el compuesto
            bool   TieneReceta,
            decimal ExistenciaActual);

        /// <summary>Insumo cuya salida no se registró, y por cuánto.</summary>
        public readonly record struct InsumoNoSalido(int IdArticulo, decimal Cantidad);

        /// <summary>
        /// Diagnóstico de UN artículo. Hay tres situaciones:
        /// <para>• <see cref="Diagnosticable"/> = sí y <see cref="EsCota"/> = sí: el artículo
        /// compuesto tiene rastro del defecto y la receta de hoy da los insumos que no salieron. Es una COTA.</para>
        /// <para>• <see cref="Diagnosticable"/> = sí y <see cref="EsCota"/> = no: sin rastro del
        /// defecto; sus ventas descontaron insumos, no el compuesto.</para>
        /// <para>• <see cref="Diagnosticable"/> = no: hoy no tiene receta capturada, así que no hay
        /// con qué calcular los insumos.</para>
        /// </summary>
        public readonly record struct DiagnosticoArticulo(
            int    IdArticulo,
            string Nombre,
            decimal UnidadesAfectadas,      // = SeDescontoASiMismo
            decimal ExistenciaActual,
            // parte de las unidades afectadas que explica la existencia negativa
            decimal ExplicadoDelNegativo,
            bool   EsCota,
            bool   Diagnosticable,
            string Motivo,
            IReadOnlyList<InsumoNoSalido> InsumosNoSalidos);

        /// <param name="Articulos">Todos los artículos revisados, con su diagnóstico.</param>
        /// <param name="ArticulosAfectados">Artículos con rastro del defecto y receta capturada.</param>
        /// <param name="ArticulosNoDiagnosticables">Artículos que hoy no tienen receta.</param>
        public readonly record struct DiagnosticoAlmacen(
            IReadOnlyList<DiagnosticoArticulo> Articulos,
            decimal UnidadesAfectadasTotal,
            int ArticulosAfectados,
            int ArticulosNoDiagnosticables,
            IReadOnlyList<InsumoNoSalido> InsumosNoSalidos,
            string Resumen);

        public static DiagnosticoAlmacen Diagnosticar(
            IEnumerable<VentaCompuesto> ventas,
            Func<int, IReadOnlyList<InsumoNoSalido>> receta)
        {
            var articulos = new List<DiagnosticoArticulo>();
            var insumos   = new Dictionary<int, decimal>();
            decimal unidades = 0m;
            int afectados = 0, noDiag = 0;

            // Ordering by id makes the list and the accumulated totals deterministic. A null
            // ventas is treated as empty, and duplicate ids are diagnosed and summed separately.
            foreach (var v in (ventas ?? Array.Empty<VentaCompuesto>()).OrderBy(v => v.IdArticulo))
            {
                // Affected units are clamped to [0, UnidadesVendidas]: a negative
                // SeDescontoASiMismo counts as 0, and more than was sold counts as the units sold.
                // Example: sold 10, self-discounted 12, q = 10.
                decimal q = Math.Max(0m, Math.Min(v.SeDescontoASiMismo, v.UnidadesVendidas));

                // Sin receta capturada no hay con qué calcular los insumos.
                if (!v.TieneReceta)
                {
                    noDiag++;
                    // An undiagnosable product still reports its q, but no ingredients and no
                    // explained part, because there is no recipe to compute them from.
                    articulos.Add(new DiagnosticoArticulo(v.IdArticulo, v.Nombre, q, v.ExistenciaActual, 0m,
                        EsCota: true, Diagnosticable: false,
                        Motivo: "No se puede diagnosticar: hoy no tiene receta capturada. Puede que nunca la haya tenido (y entonces está bien) o que se la borraran.",
                        InsumosNoSalidos: Array.Empty<InsumoNoSalido>()));
                    continue;
                }

                // With a recipe but q = 0, the product is healthy. It is not counted in afectados
                // or in unidades.
                if (q <= 0m)
                {
                    // Sin rastro del defecto: sus ventas descontaron los insumos.
                    articulos.Add(new DiagnosticoArticulo(v.IdArticulo, v.Nombre, 0m, v.ExistenciaActual, 0m,
                        EsCota: false, Diagnosticable: true,
                        Motivo: "Sin rastro del defecto: sus ventas descontaron insumos, no el compuesto.",
                        InsumosNoSalidos: Array.Empty<InsumoNoSalido>()));
                    continue;
                }

                // A null recipe counts as empty. The product is still counted as affected, even if
                // no ingredient results.
                var hijos = receta(v.IdArticulo) ?? Array.Empty<InsumoNoSalido>();
                var noSalieron = new List<InsumoNoSalido>();
                foreach (var h in hijos.OrderBy(h => h.IdArticulo))
                {
                    // Recipe lines with no valid id or a non-positive quantity would give a zero
                    // or negative shortfall, so they are skipped.
                    if (h.IdArticulo <= 0 || h.Cantidad <= 0m) continue;
                    // Each ingredient's missing amount is its per-unit recipe quantity times q,
                    // rounded to Decimales. Example: 0.25 per unit × q 3 = 0.75. A product too
                    // small to survive rounding is dropped.
                    decimal falta = Redondear(h.Cantidad * q);
                    if (falta <= 0m) continue;
                    noSalieron.Add(new InsumoNoSalido(h.IdArticulo, falta));
                    // The same ingredient can appear in several recipes, so its totals accumulate
                    // across products, and each running sum is rounded again to stay at Decimales.
                    insumos[h.IdArticulo] = insumos.TryGetValue(h.IdArticulo, out var ya)
                        ? Redondear(ya + falta) : falta;
                }

                // Only a negative stock can be explained, and never by more than q. Example: q =
                // 5, stock −8, explained 5; stock −3, explained 3; stock 2, explained 0.
                decimal explicado = v.ExistenciaActual < 0m
                    ? Math.Min(q, -v.ExistenciaActual) : 0m;

                // The total is rounded after each addition so it matches the sum of the rounded
                // per-product values.
                unidades = Redondear(unidades + q);
                afectados++;

                articulos.Add(new DiagnosticoArticulo(
                    v.IdArticulo, v.Nombre, q, v.ExistenciaActual, Redondear(explicado),
                    EsCota: true, Diagnosticable: true,
                    Motivo: $"{Cant(q)} unidades salieron como el compuesto en vez de sus insumos.",
                    InsumosNoSalidos: noSalieron));
            }

            // This gives one line per ingredient, ordered by id, which the summary then counts.
            var porInsumo = insumos
                .OrderBy(kv => kv.Key)
                .Where(kv => kv.Value > 0m)
                .Select(kv => new InsumoNoSalido(kv.Key, kv.Value))
                .ToList();

            return new DiagnosticoAlmacen(articulos, unidades, afectados, noDiag, porInsumo,
                Resumir(afectados, noDiag, unidades, porInsumo.Count));
        }

        private static string Resumir(int afectados, int noDiag, decimal unidades, int insumos)
        {
            // The all-clear message is used only when nothing is affected and nothing is
            // undiagnosable. If some products lack a recipe, the text falls through to the bound
            // and physical-count advice.
            if (afectados == 0 && noDiag == 0)
                return "Sin rastro del defecto en este almacén: no hace falta hacer nada.";

            string secuela = afectados == 0
                    ? "Sin rastro del defecto"
                    : $"{afectados} {(afectados == 1 ? "artículo compuesto" : "artículos compuestos")} " +
                      $"con rastro del defecto: {Cant(unidades)} unidades salieron como el compuesto en " +
                      $"vez de sus insumos, y {insumos} {(insumos == 1 ? "insumo" : "insumos")} nunca " +
                      "salieron del almacén.";

            if (noDiag > 0)
                secuela += $" Otros {noDiag} no se pueden diagnosticar porque hoy no tienen receta.";

            return secuela + " Es una COTA (se calcula con la receta de HOY sobre ventas de entonces). " +
                "Se corrige con un CONTEO FÍSICO de estos artículos y sus insumos, no reprocesando el " +
                "histórico: los costos están congelados y la receta de entonces no se conserva.";
        }

        /// <summary>
        /// Whole quantities print without decimals and fractional ones with four, using invariant
        /// culture so the separators do not depend on the machine. Example: 1234 → "1,234", 2.5 →
        /// "2.5000".
        /// </summary>
        private static string Cant(decimal q) => q == Math.Truncate(q)
            ? q.ToString("N0", CultureInfo.InvariantCulture)
            : q.ToString("N4", CultureInfo.InvariantCulture);

        /// <summary>
        /// AwayFromZero rounds midpoints up in magnitude instead of using banker's rounding.
        /// Example: 0.00005 → 0.0001.
        /// </summary>
        private static decimal Redondear(decimal q) => Math.Round(q, Decimales, MidpointRounding.AwayFromZero);
    }
}
